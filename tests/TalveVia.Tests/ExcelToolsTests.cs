/*
 * Runs the tools service that ExcelApplicationContext.Connect builds against an Excel Application,
 * using workbooks that ClosedXML writes to disk and Excel then opens. Each test gets a fresh
 * temporary folder, removed in Dispose, and a fresh service. Its dialogs return preset answers and
 * record the diagnostic report, its notifier records messages with a level prefix, and its
 * dispatcher runs posted work at once. The tests cover listing sheets, converting formula
 * references, merging books, wrapping formulas with rollback, diagnosing a workbook and the file
 * add-in gateway.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ClosedXML.Excel;
using TalveVia.Abstractions;
using TalveVia.Application.AddIns;
using TalveVia.Application.ExcelTools;
using TalveVia.Application.Updates;
using TalveVia.Domain.AddIns;
using TalveVia.Domain.Common;
using TalveVia.Domain.ExcelTools;
using TalveVia.Domain.Updates;
using TalveVia.ExcelInterop.Composition;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace TalveVia.Tests
{
    /// <summary>
    /// The Excel tools as ExcelApplicationContext builds them, over the Excel stand-in.
    /// </summary>
    public sealed class ExcelToolsTests : IDisposable
    {
        /// <summary>
        /// A unique folder for each test instance keeps the tests' files apart; Dispose deletes it
        /// with everything in it.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "TalveViaExcelTests", Guid.NewGuid().ToString("N"));
        private readonly Excel.Application _excel = new Excel.Application();
        /// <summary>
        /// Done is shared with the notifier: a shown report or an Error message releases a wait on
        /// it, whichever comes first.
        /// </summary>
        private readonly Dialogs _dialogs = new Dialogs();
        private readonly Notifier _notifier;
        private readonly IExcelToolsService _tools;

        public ExcelToolsTests()
        {
            Directory.CreateDirectory(_directory);
            _notifier = new Notifier(_dialogs.Done);
            // InlineDispatcher makes any work the service posts to the UI run synchronously inside
            // the call, so the assertions can follow straight after it.
            _tools = ExcelApplicationContext.Connect(_excel).CreateExcelTools(_dialogs, new Log(), _notifier, new InlineDispatcher(), null);
        }

        public void Dispose()
        {
            Directory.Delete(_directory, true);
        }

        [Fact]
        public void ListWorksheetNamesWritesNumberNameAndVisibilityToANewWorkbook()
        {
            // Three sheets, one in each visibility state; ClosedXML writes the file and Excel
            // opens it.
            _excel.Workbooks.Open(WriteBook("list.xlsx", book =>
            {
                book.AddWorksheet("Data");
                book.AddWorksheet("Secret").Visibility = XLWorksheetVisibility.Hidden;
                book.AddWorksheet("Deep").Visibility = XLWorksheetVisibility.VeryHidden;
            }));

            _tools.ListWorksheetNames();

            // The list goes into a new workbook that becomes active. A1:C4 holds a header row plus
            // one row per sheet and is read back as a 2-D array.
            var listed = (object[,])_excel.ActiveWorkbook.Worksheets[1].Range["A1", "C4"].Value2;
            // Cast flattens the array row by row: the header first, then number, name and
            // visibility for each sheet. Numbers come back as doubles, such as 1.0.
            Assert.Equal(new object[] { "序号", "工作表名称", "可见性", 1.0, "Data", "可见", 2.0, "Secret", "隐藏", 3.0, "Deep", "深度隐藏" }, listed.Cast<object>());
        }

        [Fact]
        public void ConvertFormulaTypeRewritesTheSelectedReferencesInEachMode()
        {
            // Each mode gets its own cell holding the same mixed formula, along with the expected
            // result. Absolute, for example, gives every reference both dollar signs, while
            // Relative removes them all.
            var expected = new[]
            {
                Tuple.Create(FormulaReferenceMode.Absolute, "B1", "=$A$1+$B$2+$C$3+$D$4"),
                Tuple.Create(FormulaReferenceMode.Relative, "C1", "=A1+B2+C3+D4"),
                Tuple.Create(FormulaReferenceMode.AbsoluteRowRelativeColumn, "D1", "=A$1+B$2+C$3+D$4"),
                Tuple.Create(FormulaReferenceMode.RelativeRowAbsoluteColumn, "E1", "=$A1+$B2+$C3+$D4"),
            };
            var sheet = _excel.Workbooks.Open(WriteBook("convert.xlsx", book =>
            {
                var cells = book.AddWorksheet("S");
                cells.Cell("A1").Value = 1;
                foreach (var item in expected)
                {
                    // Every target cell starts with one relative, one fully absolute and two
                    // half-absolute references, so each mode has something to change.
                    cells.Cell(item.Item2).FormulaA1 = "A1+$B$2+C$3+$D4";
                }
            })).Worksheets[1];

            foreach (var item in expected)
            {
                // The value cell A1 is selected too and stays as it is.
                sheet.Range["A1," + item.Item2].Select();
                // The selection has two areas, A1 plus the target cell, so the tool must walk a
                // non-contiguous selection.
                _tools.ConvertFormulaType(item.Item1);
                Assert.Equal(item.Item3, sheet.Range[item.Item2].Formula);
            }

            Assert.Equal(1.0, sheet.Range["A1"].Value2);
            // One Info message per mode, each reporting exactly one changed formula, since A1
            // holds a value and not a formula.
            Assert.Equal(4, _notifier.Messages.Count(message => message.StartsWith("Info:公式引用转换完成：已修改 1 个公式")));
        }

        [Fact]
        public void ConvertFormulaTypeChangesNothingWhenDeclinedAndSaysWhenThereAreNoFormulas()
        {
            var sheet = _excel.Workbooks.Open(WriteBook("decline.xlsx", book =>
            {
                var cells = book.AddWorksheet("S");
                cells.Cell("A1").Value = 1;
                cells.Cell("A2").FormulaA1 = "A1*2";
            })).Worksheets[1];
            // ConfirmOperation now declines every confirmation.
            _dialogs.Confirm = false;

            // In the first call A2 has a formula, but the confirmation is declined, so nothing
            // changes. In the second call A1 holds only a value, and the tool reports that there
            // is nothing to convert.
            sheet.Range["A1:A2"].Select();
            _tools.ConvertFormulaType(FormulaReferenceMode.Absolute);
            sheet.Range["A1"].Select();
            _tools.ConvertFormulaType(FormulaReferenceMode.Absolute);

            Assert.Equal("=A1*2", sheet.Range["A2"].Formula);
            Assert.Equal(new[] { "Info:操作已取消，未修改任何单元格。", "Info:所选区域没有可转换的公式。" }, _notifier.Messages);
        }

        [Fact]
        public void MergeBooksCopiesTheChosenSheetOfEachFileAndWarnsAboutAFileWithoutIt()
        {
            // Both source files share this layout: Other first, then Target, whose A1 gets the
            // sheet count at that moment, which is 2.
            Action<XLWorkbook> withTarget = book =>
            {
                book.AddWorksheet("Other");
                book.AddWorksheet("Target").Cell("A1").Value = book.Worksheets.Count;
            };
            var first = WriteBook("sales.xlsx", withTarget);
            Directory.CreateDirectory(Path.Combine(_directory, "b"));
            // Same file name in another folder, so sheet names derived from the file name must
            // still come out distinct.
            var second = WriteBook(Path.Combine("b", "sales.xlsx"), withTarget);
            var missing = WriteBook("empty.xlsx", book => book.AddWorksheet("Other"));
            // The sheet is located by name, asked for as "target" against the sheet named Target,
            // so the match must ignore case; the middle file has no such sheet.
            _dialogs.MergeOptions = new MergeBooksOptions(new[] { first, missing, second }, MergeWorksheetLocator.Name, 0, "target");

            _tools.MergeBooks();

            var merged = _excel.ActiveWorkbook;
            var sheets = merged.Worksheets.Cast<Excel.Worksheet>().ToList();
            // The new workbook keeps its Sheet1 and gains one copy for each file that had the
            // sheet: 1 + 2 = 3. Each copy is named after its source file.
            Assert.Equal(3, sheets.Count);
            Assert.Equal("Sheet1", sheets[0].Name);
            Assert.StartsWith("sales", sheets[1].Name);
            Assert.StartsWith("sales", sheets[2].Name);
            Assert.NotEqual(sheets[1].Name, sheets[2].Name, StringComparer.OrdinalIgnoreCase);
            // The copy carries its cell content, so A1 reads 2.
            Assert.Equal(2.0, sheets[2].Range["A1"].Value2);
            // Exactly two messages: first one naming the file that lacked the sheet, then a Warn
            // summary counting one failed file.
            Assert.Equal(2, _notifier.Messages.Count);
            Assert.Contains("empty.xlsx", _notifier.Messages[0]);
            Assert.StartsWith("Warn:有 1 个文件合并失败", _notifier.Messages[1]);
            // Only the merged workbook is left open; the source files are not left open in Excel.
            Assert.Equal(new[] { merged }, _excel.Workbooks.Cast<Excel.Workbook>());
        }

        [Fact]
        public void FormulaWrapperWrapsFormulasAndValuesAndRemovesTheWrapAgain()
        {
            var sheet = _excel.Workbooks.Open(WriteBook("wrap.xlsx", book =>
            {
                var cells = book.AddWorksheet("S");
                cells.Cell("A1").Value = 1.234;
                cells.Cell("B1").Value = 5;
                cells.Cell("A2").FormulaA1 = "A1*2";
            })).Worksheets[1];
            sheet.Range["A1:B2"].Select();

            // No options are preset, so the dialog accepts the defaults, which wrap in
            // ROUND(...,2). The values become formulas, and the empty B2 stays empty.
            _tools.ApplyFormulaWrapper();
            // The Formula array is read row by row: A1, B1, A2, then B2.
            Assert.Equal(new object[] { "=ROUND(1.234,2)", "=ROUND(5,2)", "=ROUND(A1*2,2)", "" }, ((object[,])sheet.Range["A1:B2"].Formula).Cast<object>());

            // Clear strips the given prefix and suffix again; the values come back as numbers, so
            // 5 returns as 5.0.
            _dialogs.WrapperOptions = new FormulaWrapperOptions("=ROUND(", ",2)", FormulaWrapperOperation.Clear);
            _tools.ApplyFormulaWrapper();
            Assert.Equal(new object[] { 1.234, 5.0, "=A1*2" }, new[] { sheet.Range["A1"].Value2, sheet.Range["B1"].Value2, sheet.Range["A2"].Formula });
            // The wrap made formulas of the values, so removing it leaves formulas such as "=1.234".
            Assert.Equal(new[] { "Info:已成功包裹了3个单元格（其中1个公式、2个值）。", "Info:已成功清理了3个单元格的包裹（其中3个公式、0个值）。" }, _notifier.Messages);
        }

        [Fact]
        public void FormulaWrapperRestoresEveryBlockWhenAWriteFailsVerification()
        {
            var sheet = _excel.Workbooks.Open(WriteBook("rollback.xlsx", book =>
            {
                var cells = book.AddWorksheet("S");
                cells.Cell("A1").FormulaA1 = "B1*2";
                cells.Cell("B1").Value = 7;
                cells.Cell("C1").Value = 8;
            })).Worksheets[1];
            // The selection holds one formula cell and two value cells, so the wrap writes more
            // than one block.
            sheet.Range["A1:C1"].Select();
            // Excel reads "7e1" back as 70, so the value block fails its read-back.
            _dialogs.WrapperOptions = new FormulaWrapperOptions(string.Empty, "e1");

            // The exception must tell the user that the changes were restored. The formula cell is
            // checked as well as both values, so every block must be rolled back, not only the one
            // that failed.
            var error = Assert.Throws<UserFacingException>(() => _tools.ApplyFormulaWrapper());

            Assert.Contains("已自动还原", error.Message);
            Assert.Equal("=B1*2", sheet.Range["A1"].Formula);
            Assert.Equal(new object[] { 7.0, 8.0 }, ((object[,])sheet.Range["B1:C1"].Value2).Cast<object>());
        }

        [Fact]
        public void DiagnoseWorkbookReportsTheActiveWorkbooksHiddenSheet()
        {
            _excel.Workbooks.Open(WriteBook("diagnose.xlsx", book =>
            {
                book.AddWorksheet("Visible").Cell("A1").Value = 1;
                book.AddWorksheet("Secret").Visibility = XLWorksheetVisibility.Hidden;
            }));

            // Diagnosis may finish after this call returns, so the test waits on Done. The
            // 60-second cap keeps a hang from stalling the run.
            _tools.DiagnoseWorkbook();

            Assert.True(_dialogs.Done.Wait(TimeSpan.FromSeconds(60)));
            // No messages means the wait was released by the report and not by an Error.
            Assert.Empty(_notifier.Messages);
            Assert.Contains(_dialogs.Report.HiddenContent.Issues, issue => issue.Location.Contains("Secret"));
            Assert.Equal("diagnose.xlsx", _dialogs.Report.WorkbookName);
        }

        [Fact]
        public void FileAddInGatewayListsExcelsAddInsAndChangesOne()
        {
            // Three add-ins are registered, an .xlam, an .xll and a .txt, but only the .xlam file
            // is created on disk.
            var present = Path.Combine(_directory, "tools.xlam");
            File.WriteAllText(present, "x");
            _excel.AddIns.Add(present);
            _excel.AddIns.Add(Path.Combine(_directory, "gone.xll"));
            _excel.AddIns.Add(Path.Combine(_directory, "notes.txt"));
            var gateway = ExcelApplicationContext.Connect(_excel).CreateFileAddInGateway();

            // The path is passed in upper case, so the gateway must find the add-in while ignoring
            // case.
            gateway.SetInstalled(present.ToUpperInvariant(), true);
            var listed = gateway.ReadAll();

            // The .txt entry is left out of the list, while the .xll is still listed even though
            // its file does not exist.
            Assert.Equal(new[] { "tools.xlam", "gone.xll" }, listed.Select(item => item.Name));
            Assert.True(listed[0].IsInstalled && listed[0].IsOpen && listed[0].CanChangeInstalled);
            Assert.Equal(ExcelFileAddInKind.Xll, listed[1].Kind);
            Assert.False(listed[1].FileExists);
            Assert.False(listed[1].IsInstalled);
            // A path that Excel has not registered is refused with InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => gateway.SetInstalled(Path.Combine(_directory, "other.xlam"), true));
        }

        /// <summary>
        /// Writes a workbook to the test folder with ClosedXML and returns its full path. The name
        /// may include a subfolder, which must already exist.
        /// </summary>
        private string WriteBook(string name, Action<XLWorkbook> fill)
        {
            var path = Path.Combine(_directory, name);
            using (var book = new XLWorkbook())
            {
                fill(book);
                book.SaveAs(path);
            }

            return path;
        }

        /// <summary>
        /// Dialog answers come from public fields set by each test. The report dialog records the
        /// report, disposes the source owner it is given and signals Done.
        /// </summary>
        private sealed class Dialogs : IWindowDialogService
        {
            public bool Confirm = true;
            public MergeBooksOptions MergeOptions;
            public FormulaWrapperOptions WrapperOptions;
            public WorkbookDiagnosticReport Report;
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim();

            public bool TryGetFormulaWrapperOptions(FormulaWrapperOptions defaults, int formulaCellCount, int valueCellCount, out FormulaWrapperOptions options)
            {
                // Without preset options the service's defaults are accepted as they are.
                options = WrapperOptions ?? defaults;
                return true;
            }

            public bool ConfirmOperation(string title, string message, string caption = null) => Confirm;

            public bool TryGetMergeBooksOptions(out MergeBooksOptions options)
            {
                options = MergeOptions;
                return true;
            }

            public bool TryGetWorkbookDiagnosticSource(bool hasActiveWorkbook, out string filePath)
            {
                // The path stays empty, and success is reported only when a workbook is active.
                filePath = string.Empty;
                return hasActiveWorkbook;
            }

            public IWorkbookDiagnosticProgressWindow ShowWorkbookDiagnosticProgress(string workbookName, Action onStopRequested, Action onBackgroundRequested) => new Progress();

            public IWorkbookDiagnosticReportWindow ShowWorkbookDiagnosticReport(WorkbookDiagnosticReport report, IDisposable diagnosticSourceOwner, ILogService log, IExcelFilePicker filePicker,
                Func<string, bool> openRepairFile, bool activateOnShow, IWorkbookRepairRunner repairRunner = null)
            {
                Report = report;
                // No window is returned to keep the source owner, so it is disposed here before
                // Done is set.
                diagnosticSourceOwner.Dispose();
                Done.Set();
                return null;
            }

            /// <summary>
            /// Dialogs the tests never use throw, so any unexpected call fails the test.
            /// </summary>
            public void ShowComAddInManager(IComAddInManagementService service) => throw new NotSupportedException();

            public UpdateUserChoice ShowUpdateAvailable(UpdateManifest manifest, string currentVersion) => throw new NotSupportedException();

            public bool TryDownloadUpdate(UpdateManifest manifest, UpdateDownloader downloader, out string installerPath) => throw new NotSupportedException();
        }

        private sealed class Progress : IWorkbookDiagnosticProgressWindow
        {
            public bool TryActivate() => true;

            public void Update(string message)
            {
            }

            public void Update(string message, int current, int total)
            {
            }

            public void Dispose()
            {
            }
        }

        /// <summary>
        /// Error also sets the shared event, so a waiting diagnosis test wakes at once instead of
        /// running into its timeout.
        /// </summary>
        private sealed class Notifier : IUserNotifier
        {
            private readonly ManualResetEventSlim _failed;
            public readonly List<string> Messages = new List<string>();

            public Notifier(ManualResetEventSlim failed)
            {
                _failed = failed;
            }

            public void Info(string message, string title = "提示") => Messages.Add("Info:" + message);

            public void Warn(string message, string title = "警告") => Messages.Add("Warn:" + message);

            public void Error(string message, string title = "错误")
            {
                Messages.Add("Error:" + message);
                _failed.Set();
            }
        }

        private sealed class InlineDispatcher : IExcelUiDispatcher
        {
            /// <summary>
            /// Runs the action on the calling thread before returning.
            /// </summary>
            public void BeginInvoke(Action action) => action();
        }

        /// <summary>
        /// Discards every entry, so a log write can never fail a test.
        /// </summary>
        private sealed class Log : ILogService
        {
            public void Info(string message, IDictionary<string, object> context = null)
            {
            }

            public void Warn(string message, IDictionary<string, object> context = null)
            {
            }

            public void Error(string message, Exception exception = null, IDictionary<string, object> context = null)
            {
            }

            public void Dispose()
            {
            }
        }
    }
}
