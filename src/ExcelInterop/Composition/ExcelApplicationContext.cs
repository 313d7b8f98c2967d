/*
 * Wraps a host Excel application, received as a plain object, and builds the gateways and services
 * that act on it. Connect is the only way in: it casts the object and refuses anything that is not
 * an Excel Application. Each Create method hands the same held application to fresh gateways, so
 * those calls belong before Dispose, which clears the field and releases the COM reference.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using TalveVia.Abstractions;
using TalveVia.Application.AddIns;
using TalveVia.Application.ExcelTools;
using TalveVia.Infrastructure.Excel;
using Excel = Microsoft.Office.Interop.Excel;

namespace TalveVia.ExcelInterop.Composition
{
    /// <summary>
    /// Holds the host Excel application for one connection and builds the services that work on
    /// it.
    /// </summary>
    public sealed class ExcelApplicationContext : IDisposable
    {
        private Excel.Application _application;

        private ExcelApplicationContext(Excel.Application application)
        {
            _application = application;
            // The version string is read once here, so ExcelVersion stays readable after Dispose
            // has released the application.
            ExcelVersion = application.Version;
        }

        /// <summary>
        /// Excel's version string, such as "16.0".
        /// </summary>
        public string ExcelVersion { get; }

        /// <summary>
        /// Excel's main window, the owner of the add-in's dialogs.
        /// </summary>
        public IntPtr MainWindowHandle => new IntPtr(_application.Hwnd);

        /// <summary>
        /// The as-cast yields null for null and for any non-Excel object alike, so both fail here
        /// with ArgumentException instead of failing later inside a gateway.
        /// </summary>
        public static ExcelApplicationContext Connect(object excelApplication)
        {
            var application = excelApplication as Excel.Application;
            if (application == null)
            {
                throw new ArgumentException("宿主对象不是 Excel 应用程序。", nameof(excelApplication));
            }

            return new ExcelApplicationContext(application);
        }

        public IExcelToolsService CreateExcelTools(
            IWindowDialogService windowDialog,
            ILogService logService,
            IUserNotifier notifier,
            IExcelUiDispatcher uiDispatcher,
            IWorkbookRepairRunner repairRunner)
        {
            var excel = new ExcelApplicationGateway(_application);
            // One selection gateway is shared: the conversion service and the mutation transaction
            // both receive it, so cells kept by its last selection read are the ones later writes
            // resolve against.
            var selection = new ExcelFormulaSelectionGateway(excel, logService);
            var formulaReferenceConversion = new FormulaReferenceConversionService(
                selection,
                new ConversionPlanBuilder(new A1FormulaReferenceTransformer()),
                new FormulaMutationTransaction(selection, logService),
                logService);
            return new ExcelToolsService(excel, windowDialog, logService, notifier, formulaReferenceConversion, uiDispatcher, repairRunner);
        }

        public IExcelComAddInSessionGateway CreateComAddInSessionGateway()
        {
            return new ExcelComAddInSessionGateway(_application);
        }

        public IExcelFileAddInGateway CreateFileAddInGateway()
        {
            return new ExcelFileAddInGateway(_application);
        }

        /// <summary>
        /// Releases this add-in's reference to the host application; Excel itself keeps running.
        /// </summary>
        public void Dispose()
        {
            // Interlocked.Exchange lets only one Dispose call, even a concurrent one, take the
            // reference; any later call sees null and releases nothing, so the COM reference is
            // released at most once.
            var application = Interlocked.Exchange(ref _application, null);
            if (application != null && Marshal.IsComObject(application))
            {
                Marshal.ReleaseComObject(application);
            }
        }
    }
}
