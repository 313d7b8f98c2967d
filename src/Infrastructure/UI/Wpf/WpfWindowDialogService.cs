using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using TalveVia.Abstractions;
using TalveVia.Application.AddIns;
using TalveVia.Application.ExcelTools;
using TalveVia.Application.Updates;
using TalveVia.Domain.ExcelTools;
using TalveVia.Domain.Updates;
using TalveVia.Infrastructure.UI.Wpf.Updates;

namespace TalveVia.Infrastructure.UI.Wpf
{
    /// <summary>
    /// Shows the add-in's WPF windows, owned by Excel's main window. Creating the service touches
    /// no WPF type, so the runtime can be built where WPF is absent; only showing a window needs
    /// it. Calls arrive on Excel's UI thread.
    /// </summary>
    public sealed class WpfWindowDialogService : IWindowDialogService, IDisposable
    {
        private readonly Func<IntPtr> _ownerHandle;
        private readonly IExcelFilePicker _filePicker;
        private readonly object _sync = new object();
        /// <summary>
        /// Each window still open, with the call that closes it during shutdown. A window leaves
        /// the map when it closes.
        /// </summary>
        private readonly Dictionary<object, Action> _openWindows = new Dictionary<object, Action>();

        public WpfWindowDialogService(Func<IntPtr> ownerHandle, IExcelFilePicker filePicker)
        {
            _ownerHandle = ownerHandle ?? throw new ArgumentNullException(nameof(ownerHandle));
            _filePicker = filePicker ?? throw new ArgumentNullException(nameof(filePicker));
        }

        public bool TryGetFormulaWrapperOptions(FormulaWrapperOptions defaults, int formulaCellCount, int valueCellCount, out FormulaWrapperOptions options)
        {
            var window = new FormulaWrapperWindow(defaults, formulaCellCount, valueCellCount);
            // Add and Clear both close with true; the chosen operation is in the result.
            if (ShowDialog(window) == true)
            {
                options = window.Result;
                return true;
            }

            options = null;
            return false;
        }

        public bool ConfirmOperation(string title, string message, string? caption = null)
        {
            return ShowDialog(new ConfirmOperationWindow(title, message, caption)) == true;
        }

        public bool TryGetMergeBooksOptions(out MergeBooksOptions options)
        {
            var window = new MergeBooksWindow(_filePicker);
            if (ShowDialog(window) == true)
            {
                options = window.Result;
                return true;
            }

            options = null;
            return false;
        }

        /// <summary>
        /// An empty path selects the active workbook, which is offered only when one exists;
        /// otherwise the file picker opens directly.
        /// </summary>
        public bool TryGetWorkbookDiagnosticSource(bool hasActiveWorkbook, out string filePath)
        {
            if (hasActiveWorkbook)
            {
                var choice = MessageBox.Show(
                    "是否诊断当前文档？" + Environment.NewLine + Environment.NewLine +
                    "选择“是”诊断当前文档；选择“否”选择其他 Excel 文档进行离线诊断。",
                    "诊断 Excel 文档",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question,
                    MessageBoxResult.Yes);
                if (choice == MessageBoxResult.Yes)
                {
                    filePath = string.Empty;
                    return true;
                }
                if (choice != MessageBoxResult.No)
                {
                    filePath = null;
                    return false;
                }
            }

            return _filePicker.TryPickExcelFile(out filePath);
        }

        public IWorkbookDiagnosticProgressWindow ShowWorkbookDiagnosticProgress(string workbookName, Action onStopRequested, Action onBackgroundRequested)
        {
            var window = new WorkbookDiagnosticProgressWindow(workbookName, onStopRequested, onBackgroundRequested);
            SetOwner(window);
            // A user close only requests a stop, so shutdown closes it through CloseForShutdown.
            Track(window, window.CloseForShutdown);
            window.Show();
            return new ProgressWindowScope(window);
        }

        public IWorkbookDiagnosticReportWindow ShowWorkbookDiagnosticReport(
            WorkbookDiagnosticReport report,
            IDisposable? diagnosticSourceOwner,
            ILogService log,
            IExcelFilePicker filePicker,
            Func<string, bool> openRepairFile,
            bool activateOnShow,
            IWorkbookRepairRunner? repairRunner = null)
        {
            // The window saves repair copies through the picker, so the service's own picker
            // serves when the caller passes none.
            var window = new WorkbookDiagnosticReportWindow(
                report,
                diagnosticSourceOwner,
                log,
                filePicker ?? _filePicker,
                openRepairFile,
                repairRunner);
            SetOwner(window);
            Track(window, window.CloseForShutdown);
            // A run sent to the background shows its report without taking the focus.
            window.ShowActivated = activateOnShow;
            window.Show();
            return window;
        }

        public void ShowComAddInManager(IComAddInManagementService service)
        {
            ShowDialog(new ComAddInManagerWindow(service));
        }

        public UpdateUserChoice ShowUpdateAvailable(UpdateManifest manifest, string currentVersion)
        {
            var window = new UpdateAvailableWindow(manifest, currentVersion);
            // Only the update button closes with true. Esc or the title bar leave Choice unset,
            // which counts as later.
            return ShowDialog(window) == true ? window.Choice : UpdateUserChoice.Later;
        }

        public bool TryDownloadUpdate(UpdateManifest manifest, UpdateDownloader downloader, out string installerPath)
        {
            var window = new UpdateDownloadWindow(manifest, downloader);
            if (ShowDialog(window) == true)
            {
                installerPath = window.InstallerPath;
                return true;
            }

            installerPath = null;
            return false;
        }

        /// <summary>
        /// Closes the windows still open. The close calls are made outside the lock because each
        /// window's Closed handler takes it.
        /// </summary>
        public void Dispose()
        {
            Action[] closers;
            lock (_sync)
            {
                closers = _openWindows.Values.ToArray();
            }

            foreach (var close in closers)
            {
                close();
            }
        }

        private bool? ShowDialog(Window window)
        {
            SetOwner(window);
            Track(window, window.Close);
            return window.ShowDialog();
        }

        private void SetOwner(Window window)
        {
            IntPtr handle = _ownerHandle();
            if (handle != IntPtr.Zero)
            {
                new WindowInteropHelper(window).Owner = handle;
            }
        }

        private void Track(Window window, Action close)
        {
            lock (_sync)
            {
                _openWindows[window] = close;
            }

            window.Closed += delegate
            {
                lock (_sync)
                {
                    _openWindows.Remove(window);
                }
            };
        }

        /// <summary>
        /// Progress calls come from the diagnosis on a pool thread as well as from the UI thread,
        /// so each is passed to the window's own thread. Dispose closes the window once, however
        /// often it is called.
        /// </summary>
        private sealed class ProgressWindowScope : IWorkbookDiagnosticProgressWindow
        {
            private readonly WorkbookDiagnosticProgressWindow _window;
            private int _disposed;

            public ProgressWindowScope(WorkbookDiagnosticProgressWindow window)
            {
                _window = window;
            }

            public void Update(string message)
            {
                Invoke(() => _window.UpdateMessage(message));
            }

            public void Update(string message, int current, int total)
            {
                Invoke(() => _window.UpdateMessage(message, current, total));
            }

            public bool TryActivate()
            {
                if (Volatile.Read(ref _disposed) != 0 || !_window.IsVisible) return false;
                if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
                return _window.Activate();
            }

            public void Dispose()
            {
                if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
                Invoke(_window.CompleteAndClose);
            }

            private void Invoke(Action action)
            {
                if (_window.Dispatcher.CheckAccess())
                {
                    action();
                    return;
                }

                _window.Dispatcher.BeginInvoke(action);
            }
        }
    }
}
