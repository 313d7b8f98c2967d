using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Windows.Threading;
using System.Xml.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelHost
{
    /// <summary>
    /// Does what Excel does for a COM add-in, and no more: opens the workbooks, creates the add-in
    /// by its ProgId, connects it, loads its ribbon, clicks the buttons named on the command line
    /// and shuts it down. Then it prints what a user would see in Excel.
    /// Usage: ExcelHost.exe book.xlsx [more.xlsx ...] [buttonId ...] [seconds]
    /// A whole number keeps Excel's message loop running that many seconds after the last click,
    /// so that the add-in's background work (the update check) can report.
    /// </summary>
    internal static class Program
    {
        private const string ProgId = "TalveVia.ExcelAddIn";

        [STAThread]
        private static int Main(string[] args)
        {
            var files = args.Where(arg => File.Exists(arg)).ToList();
            int seconds;
            var buttons = args.Where(arg => !files.Contains(arg) && !int.TryParse(arg, out seconds)).ToList();
            int waitSeconds = args.Where(arg => !files.Contains(arg) && int.TryParse(arg, out seconds)).Select(int.Parse).LastOrDefault();
            var excel = new Excel.Application();
            var opened = files.Select(file => excel.Workbooks.Open(Path.GetFullPath(file))).ToList();
            if (opened.Count > 0)
            {
                Excel.Workbook first = opened[0];
                first.Activate();
                Excel.Worksheet sheet = first.Worksheets[1];
                sheet.UsedRange.Select();
            }

            // COM activation: the class whose ProgId the registry names, from the add-in assembly.
            var addInAssembly = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TalveVia.Desktop.dll"));
            // The WPF window types can't load under Mono; the add-in class is among those that do.
            Type[] types;
            try
            {
                types = addInAssembly.GetTypes();
            }
            catch (ReflectionTypeLoadException exception)
            {
                types = exception.Types.Where(type => type != null).ToArray();
            }
            var addInType = types.Single(type =>
                type.GetCustomAttributes(typeof(ProgIdAttribute), false).Cast<ProgIdAttribute>().Any(attribute => attribute.Value == ProgId));
            object addIn = Activator.CreateInstance(addInType);

            Array custom = new object[0];
            Type connectMode = addInAssembly.GetType("Extensibility.ext_ConnectMode");
            Type disconnectMode = addInAssembly.GetType("Extensibility.ext_DisconnectMode");
            Call(addIn, "OnConnection", excel, Enum.ToObject(connectMode, 1), addIn, custom);
            Call(addIn, "OnStartupComplete", custom);
            var customUi = (string)Call(addIn, "GetCustomUI", "Microsoft.Excel.Workbook");
            if (customUi == null)
            {
                Console.Error.WriteLine("The add-in returned no ribbon.");
                return 1;
            }
            Call(addIn, "Ribbon_Load", Proxy(addInAssembly.GetType("Microsoft.Office.Core.IRibbonUI"), null));
            RunDispatcherQueue();

            var ribbon = XDocument.Parse(customUi);
            foreach (var id in buttons)
            {
                var button = ribbon.Descendants().FirstOrDefault(element => (string)element.Attribute("id") == id);
                if (button == null || button.Attribute("onAction") == null)
                {
                    Console.Error.WriteLine("No ribbon button " + id);
                    continue;
                }
                Console.WriteLine("Click " + id + " -> " + (string)button.Attribute("onAction"));
                Call(addIn, (string)button.Attribute("onAction"), Proxy(addInAssembly.GetType("Microsoft.Office.Core.IRibbonControl"), id));
                RunDispatcherQueue();
            }

            if (waitSeconds > 0)
            {
                RunDispatcherFor(TimeSpan.FromSeconds(waitSeconds));
            }

            Call(addIn, "OnBeginShutdown", custom);
            Call(addIn, "OnDisconnection", Enum.ToObject(disconnectMode, 0), custom);
            Print(excel);
            return 0;
        }

        /// <summary>Calls a member by name, as Excel's IDispatch does.</summary>
        private static object Call(object target, string name, params object[] arguments)
        {
            return target.GetType().InvokeMember(name, BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, null, target, arguments);
        }

        /// <summary>Excel's message loop: runs what the add-in queued on this thread's dispatcher.</summary>
        private static void RunDispatcherQueue()
        {
            var frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(state =>
            {
                frame.Continue = false;
                return null;
            }), null);
            Dispatcher.PushFrame(frame);
        }

        /// <summary>Excel's message loop while the user works: runs the dispatcher for the given time.</summary>
        private static void RunDispatcherFor(TimeSpan time)
        {
            var frame = new DispatcherFrame();
            var timer = new DispatcherTimer { Interval = time };
            timer.Tick += (sender, e) =>
            {
                timer.Stop();
                frame.Continue = false;
            };
            timer.Start();
            Dispatcher.PushFrame(frame);
        }

        private static object Proxy(Type interfaceType, string controlId)
        {
            return new RibbonObjectProxy(interfaceType, controlId).GetTransparentProxy();
        }

        private static void Print(Excel.Application excel)
        {
            foreach (Excel.Workbook workbook in excel.Workbooks)
            {
                Console.WriteLine("Workbook " + workbook.Name);
                foreach (Excel.Worksheet sheet in workbook.Worksheets)
                {
                    Console.WriteLine("  Sheet " + sheet.Name + " (" + sheet.Visible + ")");
                    Excel.Range used = sheet.UsedRange;
                    object formulas = used.Formula;
                    var cells = formulas as object[,] ?? new object[,] { { formulas } };
                    for (int row = cells.GetLowerBound(0); row <= cells.GetUpperBound(0); row++)
                    {
                        for (int column = cells.GetLowerBound(1); column <= cells.GetUpperBound(1); column++)
                        {
                            string text = Convert.ToString(cells[row, column]);
                            if (!string.IsNullOrEmpty(text))
                            {
                                int rowNumber = used.Row + row - cells.GetLowerBound(0);
                                int columnNumber = used.Column + column - cells.GetLowerBound(1);
                                Console.WriteLine("    " + ColumnName(columnNumber) + rowNumber + ": " + text);
                            }
                        }
                    }
                }
            }
        }

        private static string ColumnName(int column)
        {
            string name = string.Empty;
            for (; column > 0; column = (column - 1) / 26)
            {
                name = (char)('A' + (column - 1) % 26) + name;
            }
            return name;
        }

        /// <summary>
        /// The ribbon's IRibbonUI and IRibbonControl, as proxies of the add-in's own interface types:
        /// Invalidate does nothing here, and Id is the clicked button's id.
        /// </summary>
        private sealed class RibbonObjectProxy : RealProxy
        {
            private readonly string _controlId;

            public RibbonObjectProxy(Type interfaceType, string controlId)
                : base(interfaceType)
            {
                _controlId = controlId;
            }

            public override IMessage Invoke(IMessage message)
            {
                var call = (IMethodCallMessage)message;
                object result = call.MethodName == "get_Id" ? _controlId : null;
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
        }
    }
}
