// Stands in for Excel and its interop assembly (Microsoft.Office.Interop.Excel): a plain in-memory
// Excel application whose workbooks are ClosedXML workbooks. It has only the members the add-in calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlCalculation
    {
        xlCalculationAutomatic = -4105,
        xlCalculationManual = -4135
    }

    public enum XlSheetVisibility
    {
        xlSheetVisible = -1,
        xlSheetHidden = 0,
        xlSheetVeryHidden = 2
    }

    public enum XlCellType
    {
        xlCellTypeFormulas = -4123,
        xlCellTypeConstants = 2
    }

    public enum XlWBATemplate
    {
        xlWBATWorksheet = -4167
    }

    public sealed class Application
    {
        public Application()
        {
            Workbooks = new Workbooks(this);
            COMAddIns.Update();
        }

        public Workbooks Workbooks { get; }

        /// <summary>
        /// Null when no workbook is open.
        /// </summary>
        public Workbook ActiveWorkbook { get; internal set; }

        /// <summary>
        /// The active workbook's selection; A1 of its first sheet until something else is selected.
        /// </summary>
        public object Selection => ActiveWorkbook == null ? null : ActiveWorkbook.SelectedRange ?? ActiveWorkbook.Worksheets[1].Range["A1"];

        public bool DisplayAlerts { get; set; } = true;

        public bool ScreenUpdating { get; set; } = true;

        public bool EnableEvents { get; set; } = true;

        public XlCalculation Calculation { get; set; } = XlCalculation.xlCalculationAutomatic;

        public object StatusBar { get; set; } = false;

        public string Version => "16.0";

        /// <summary>
        /// There is no Excel window, so there is no handle.
        /// </summary>
        public int Hwnd => 0;

        public AddIns AddIns { get; } = new AddIns();

        public Microsoft.Office.Core.COMAddIns COMAddIns { get; } = new Microsoft.Office.Core.COMAddIns();

        /// <summary>
        /// Null when the ranges do not overlap; only the first two ranges are intersected.
        /// </summary>
        public Range Intersect(Range Arg1, Range Arg2, object Arg3 = null, object Arg4 = null, object Arg5 = null, object Arg6 = null,
            object Arg7 = null, object Arg8 = null, object Arg9 = null, object Arg10 = null, object Arg11 = null, object Arg12 = null,
            object Arg13 = null, object Arg14 = null, object Arg15 = null, object Arg16 = null, object Arg17 = null, object Arg18 = null,
            object Arg19 = null, object Arg20 = null, object Arg21 = null, object Arg22 = null, object Arg23 = null, object Arg24 = null,
            object Arg25 = null, object Arg26 = null, object Arg27 = null, object Arg28 = null, object Arg29 = null, object Arg30 = null)
        {
            return Arg1.Intersect(Arg2);
        }

        internal static COMException Error(string message, Exception inner = null)
        {
            return inner == null ? new COMException(message, unchecked((int)0x800A03EC)) : new COMException(message, inner);
        }

        /// <summary>
        /// An omitted COM argument arrives as null or Type.Missing.
        /// </summary>
        internal static bool IsMissing(object argument)
        {
            return argument == null || argument is System.Reflection.Missing;
        }
    }

    public sealed class Workbooks : IEnumerable
    {
        private readonly Application _application;
        internal readonly List<Workbook> Items = new List<Workbook>();

        internal Workbooks(Application application)
        {
            _application = application;
        }

        public int Count => Items.Count;

        /// <summary>
        /// A file path gives a new unsaved workbook based on that file ("Report.xlsx" gives
        /// "Report1"); anything else gives a new workbook with one empty sheet.
        /// </summary>
        public Workbook Add(object Template = null)
        {
            if (Template is string path)
            {
                return Register(new Workbook(_application, Load(path), UnusedName(Path.GetFileNameWithoutExtension(path)), string.Empty));
            }

            var book = new XLWorkbook();
            book.AddWorksheet("Sheet1");
            return Register(new Workbook(_application, book, UnusedName("Book"), string.Empty));
        }

        /// <summary>
        /// A file that is already open is activated and returned as the same object.
        /// </summary>
        public Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null, object Format = null, object Password = null,
            object WriteResPassword = null, object IgnoreReadOnlyRecommended = null, object Origin = null, object Delimiter = null,
            object Editable = null, object Notify = null, object Converter = null, object AddToMru = null, object Local = null, object CorruptLoad = null)
        {
            var fullPath = Path.GetFullPath(Filename);
            var open = Items.FirstOrDefault(workbook => string.Equals(workbook.FullName, fullPath, StringComparison.OrdinalIgnoreCase));
            if (open != null)
            {
                open.Activate();
                return open;
            }

            return Register(new Workbook(_application, Load(fullPath), Path.GetFileName(fullPath), Path.GetDirectoryName(fullPath)));
        }

        public IEnumerator GetEnumerator()
        {
            return Items.ToList().GetEnumerator();
        }

        private static XLWorkbook Load(string path)
        {
            if (!File.Exists(path))
            {
                throw Application.Error("找不到文件: " + path);
            }

            try
            {
                return new XLWorkbook(path);
            }
            catch (Exception exception)
            {
                throw Application.Error("无法打开文件: " + path, exception);
            }
        }

        private string UnusedName(string baseName)
        {
            var number = 1;
            while (Items.Any(workbook => string.Equals(workbook.Name, baseName + number, StringComparison.OrdinalIgnoreCase)))
            {
                number++;
            }

            return baseName + number;
        }

        private Workbook Register(Workbook workbook)
        {
            Items.Add(workbook);
            workbook.Activate();
            return workbook;
        }
    }

    public sealed class Workbook
    {
        internal readonly XLWorkbook Book;
        private readonly Dictionary<IXLWorksheet, Worksheet> _sheets = new Dictionary<IXLWorksheet, Worksheet>();

        internal Workbook(Application application, XLWorkbook book, string name, string path)
        {
            Application = application;
            Book = book;
            Name = name;
            Path = path;
            Worksheets = new Sheets(this);
        }

        public Application Application { get; }

        public string Name { get; }

        /// <summary>
        /// Empty while the workbook is unsaved.
        /// </summary>
        public string Path { get; }

        /// <summary>
        /// The bare name while the workbook is unsaved.
        /// </summary>
        public string FullName => Path.Length == 0 ? Name : System.IO.Path.Combine(Path, Name);

        public Sheets Worksheets { get; }

        public Names Names { get; } = new Names();

        public Styles Styles { get; } = new Styles();

        public Connections Connections { get; } = new Connections();

        public Microsoft.Office.Core.CustomXMLParts CustomXMLParts { get; } = new Microsoft.Office.Core.CustomXMLParts();

        /// <summary>
        /// The stand-in keeps no VBA project.
        /// </summary>
        public object VBProject => null;

        internal Range SelectedRange { get; set; }

        public void Activate()
        {
            Application.ActiveWorkbook = this;
        }

        /// <summary>
        /// Closes without saving; the add-in only closes its own copies with SaveChanges false.
        /// </summary>
        public void Close(object SaveChanges = null)
        {
            Application.Workbooks.Items.Remove(this);
            if (Application.ActiveWorkbook == this)
            {
                Application.ActiveWorkbook = Application.Workbooks.Items.LastOrDefault();
            }
        }

        /// <summary>
        /// Writes the workbook to the file and leaves its name and path as they are.
        /// </summary>
        public void SaveCopyAs(object Filename)
        {
            try
            {
                Book.SaveAs((string)Filename);
            }
            catch (Exception exception)
            {
                throw Application.Error("无法保存文件: " + Filename, exception);
            }
        }

        /// <summary>
        /// One Worksheet object per sheet, so the same sheet is always the same object.
        /// </summary>
        internal Worksheet Wrap(IXLWorksheet sheet)
        {
            if (!_sheets.TryGetValue(sheet, out var worksheet))
            {
                worksheet = new Worksheet(this, sheet);
                _sheets.Add(sheet, worksheet);
            }

            return worksheet;
        }
    }

    public sealed class Sheets : IEnumerable
    {
        private readonly Workbook _workbook;

        internal Sheets(Workbook workbook)
        {
            _workbook = workbook;
        }

        public int Count => _workbook.Book.Worksheets.Count;

        /// <summary>
        /// 1-based.
        /// </summary>
        public Worksheet this[object Index] => Items().ElementAtOrDefault(Convert.ToInt32(Index) - 1) ?? throw Application.Error("下标越界: " + Index);

        public IEnumerator GetEnumerator()
        {
            return Items().GetEnumerator();
        }

        private List<Worksheet> Items()
        {
            return _workbook.Book.Worksheets.OrderBy(sheet => sheet.Position).Select(_workbook.Wrap).ToList();
        }
    }

    public sealed class Worksheet
    {
        internal readonly IXLWorksheet Sheet;
        internal readonly Workbook Workbook;

        internal Worksheet(Workbook workbook, IXLWorksheet sheet)
        {
            Workbook = workbook;
            Sheet = sheet;
        }

        public Application Application => Workbook.Application;

        /// <summary>
        /// An invalid or duplicate name throws.
        /// </summary>
        public string Name
        {
            get => Sheet.Name;
            set
            {
                try
                {
                    Sheet.Name = value;
                }
                catch (ArgumentException exception)
                {
                    throw Application.Error(exception.Message, exception);
                }
            }
        }

        public XlSheetVisibility Visible
        {
            get => Sheet.Visibility == XLWorksheetVisibility.Hidden ? XlSheetVisibility.xlSheetHidden
                : Sheet.Visibility == XLWorksheetVisibility.VeryHidden ? XlSheetVisibility.xlSheetVeryHidden
                : XlSheetVisibility.xlSheetVisible;
            set => Sheet.Visibility = value == XlSheetVisibility.xlSheetHidden ? XLWorksheetVisibility.Hidden
                : value == XlSheetVisibility.xlSheetVeryHidden ? XLWorksheetVisibility.VeryHidden
                : XLWorksheetVisibility.Visible;
        }

        /// <summary>
        /// Range[Cell1, Cell2]: an address such as "A1", "A1:C3" or "A1,C3", or two corners
        /// (addresses or ranges) of one rectangle.
        /// </summary>
        public RangeIndexer Range => new RangeIndexer((cell1, cell2) => Microsoft.Office.Interop.Excel.Range.FromCorners(this, cell1, cell2));

        /// <summary>
        /// The bounding box of the cells with content; A1 on an empty sheet.
        /// </summary>
        public Range UsedRange
        {
            get
            {
                var used = Sheet.RangeUsed(XLCellsUsedOptions.Contents);
                return used == null
                    ? Range["A1"]
                    : new Range(this, used.RangeAddress.FirstAddress.RowNumber, used.RangeAddress.FirstAddress.ColumnNumber,
                        used.RangeAddress.LastAddress.RowNumber, used.RangeAddress.LastAddress.ColumnNumber);
            }
        }

        public Names Names { get; } = new Names();

        public Shapes Shapes { get; } = new Shapes();

        public object OLEObjects(object Index = null)
        {
            return new OLEObjects();
        }

        /// <summary>
        /// The last visible sheet of a workbook cannot be deleted.
        /// </summary>
        public void Delete()
        {
            if (Workbook.Worksheets.Cast<Worksheet>().All(sheet => sheet == this || sheet.Visible != XlSheetVisibility.xlSheetVisible))
            {
                throw Application.Error("工作簿至少需要包含一个可见工作表。");
            }

            Sheet.Delete();
        }

        /// <summary>
        /// Copies the sheet before or after a sheet of any open workbook; a name already used
        /// there gets a " (2)" suffix.
        /// </summary>
        public void Copy(object Before = null, object After = null)
        {
            var anchor = (Application.IsMissing(After) ? Before : After) as Worksheet
                ?? throw Application.Error("复制工作表需要 Before 或 After 参数。");
            var target = anchor.Workbook;
            var name = Sheet.Name;
            for (var number = 2; target.Book.Worksheets.Contains(name); number++)
            {
                var suffix = " (" + number + ")";
                name = Sheet.Name.Substring(0, Math.Min(Sheet.Name.Length, 31 - suffix.Length)) + suffix;
            }

            Sheet.CopyTo(target.Book, name, anchor.Sheet.Position + (Application.IsMissing(After) ? 0 : 1));
            target.Activate();
        }
    }
}
