/*
 * Builds the services behind IAddInRuntime and the runtime that owns them. Create builds logging
 * first, then configuration, notification, the Excel connection, dialogs, Excel tools, add-in
 * management and the update pipeline. It passes the same log service and UI dispatcher down the
 * chain, and if any step throws it disposes what it has made and rethrows. AddInRuntime holds
 * these services and checks two interlocked flags before each command. On Dispose it stops
 * commands, disposes the window service and the Excel context, and disposes the log last.
 */
using System;
using System.Threading;
using System.Windows.Threading;
using TalveVia.Application.AddIns;
using TalveVia.Application.ExcelTools;
using TalveVia.Application.Settings;
using TalveVia.Application.Updates;
using TalveVia.Abstractions;
using TalveVia.Domain.Common;
using TalveVia.Infrastructure.Config;
using TalveVia.Infrastructure.Logging;
using TalveVia.Infrastructure.Paths;
using TalveVia.Infrastructure.Registry;
using TalveVia.Infrastructure.UI;
using TalveVia.Infrastructure.UI.Wpf;
using TalveVia.ComAddIn.Updates;
using TalveVia.ExcelInterop.Composition;

namespace TalveVia.ComAddIn
{
    internal static class RuntimeCompositionRoot
    {
        /// <summary>
        /// Passed to UpdateCoordinator together with AutoCheckInterval. This is the delay before
        /// the first automatic check; the interval is the time between checks.
        /// </summary>
        private static readonly TimeSpan AutoCheckStartupDelay = TimeSpan.FromSeconds(20);
        private static readonly TimeSpan AutoCheckInterval = TimeSpan.FromHours(24);
        /// <summary>
        /// Limits how long UpdateDownloader may spend on one installer download.
        /// </summary>
        private static readonly TimeSpan InstallerDownloadTimeout = TimeSpan.FromHours(1);

        public static IAddInRuntime Create(object excelApplication, IExcelUiDispatcher uiDispatcher)
        {
            if (uiDispatcher == null)
            {
                throw new ArgumentNullException("uiDispatcher");
            }

            PathProvider paths = new PathProvider();
            // Declared before the try so the catch can dispose whichever of these three were
            // created before the failure.
            ILogService logService = null;
            ExcelApplicationContext excelContext = null;
            WpfWindowDialogService windowDialog = null;
            try
            {
                logService = new SerilogLogService(paths);
                IConfigStore configStore = new XmlConfigStore(paths, logService);
                IUserNotifier notifier = new WindowsUserNotifier(logService);
                excelContext = ExcelApplicationContext.Connect(excelApplication);
                IExcelFilePicker excelFilePicker = new WindowsExcelFilePicker();
                // The delegate reads MainWindowHandle each time the dialog service calls it, not
                // once at construction.
                windowDialog = new WpfWindowDialogService(
                    delegate { return excelContext.MainWindowHandle; },
                    excelFilePicker);
                SettingsService settings = new SettingsService(configStore, paths, logService);
                IWorkbookRepairRunner workbookRepairRunner = WorkbookRepairService.CreateWithProvenLegacyRepairRules(logService);
                IExcelToolsService excelTools = excelContext.CreateExcelTools(
                    windowDialog,
                    logService,
                    notifier,
                    uiDispatcher,
                    workbookRepairRunner);
                ComAddInManagementService addInManager = new ComAddInManagementService(
                    new WindowsComAddInRegistrationStore(),
                    excelContext.CreateComAddInSessionGateway(),
                    excelContext.CreateFileAddInGateway(),
                    new WindowsExcelFileAddInRegistrationStore(excelContext.ExcelVersion),
                    "TalveVia.ExcelAddIn");
                // Read once per runtime, logged, then passed to UpdateService.
                System.Version localProductVersion = LocalProductVersion.Read(logService);
                logService.Info("产品版本加载完成 | ProductVersion=" + localProductVersion);
                UpdateService updateService = new UpdateService(
                    logService,
                    "https://update.example/talvevia/latest.json",
                    localProductVersion,
                    settings);
                UpdateDownloader updateDownloader = new UpdateDownloader(
                    logService,
                    paths.UpdateDownloadDirectoryPath,
                    InstallerDownloadTimeout);
                UpdateInstallerLauncher installerLauncher = new UpdateInstallerLauncher(logService);
                UpdateCoordinator updateCoordinator = new UpdateCoordinator(
                    uiDispatcher,
                    windowDialog,
                    notifier,
                    logService,
                    updateService,
                    updateDownloader,
                    installerLauncher,
                    AutoCheckInterval,
                    AutoCheckStartupDelay);
                // windowDialog is passed as windowLifetime and excelContext as excelLifetime.
                // AddInRuntime requires windowLifetime to also be an IWindowDialogService.
                return new AddInRuntime(
                    notifier,
                    logService,
                    settings,
                    excelTools,
                    addInManager,
                    windowDialog,
                    excelContext,
                    excelContext.ExcelVersion,
                    updateCoordinator);
            }
            catch
            {
                // Disposes in reverse order of creation, then rethrows the original exception for
                // Connect to handle.
                if (windowDialog != null)
                {
                    windowDialog.Dispose();
                }
                if (excelContext != null)
                {
                    excelContext.Dispose();
                }
                if (logService != null)
                {
                    logService.Dispose();
                }
                throw;
            }
        }
    }

    /// <summary>
    /// Owns the services that Create builds. _acceptingCommands and _disposed are 0/1 flags changed
    /// only through Interlocked, so each transition happens at most once.
    /// </summary>
    internal sealed class AddInRuntime : IAddInRuntime, IDisposable
    {
        private readonly SettingsService _settings;
        private readonly IExcelToolsService _excelTools;
        private readonly IComAddInManagementService _addInManager;
        private readonly IWindowDialogService _windowDialog;
        private readonly UpdateCoordinator _updateCoordinator;
        private readonly IDisposable _windowLifetime;
        private readonly IDisposable _excelLifetime;
        private int _disposed;
        /// <summary>
        /// Starts at 1. BeginShutdown sets it to 0, and nothing sets it back.
        /// </summary>
        private int _acceptingCommands = 1;

        public AddInRuntime(
            IUserNotifier notifier,
            ILogService logService,
            SettingsService settings,
            IExcelToolsService excelTools,
            IComAddInManagementService addInManager,
            IDisposable windowLifetime,
            IDisposable excelLifetime,
            string excelVersion,
            UpdateCoordinator updateCoordinator)
        {
            Notifier = notifier ?? throw new ArgumentNullException("notifier");
            LogService = logService ?? throw new ArgumentNullException("logService");
            _settings = settings ?? throw new ArgumentNullException("settings");
            _excelTools = excelTools ?? throw new ArgumentNullException("excelTools");
            _addInManager = addInManager ?? throw new ArgumentNullException("addInManager");
            _windowLifetime = windowLifetime ?? throw new ArgumentNullException("windowLifetime");
            // The same object serves as both the window lifetime and the dialog service, so
            // Dispose closes the windows this service opened.
            _windowDialog = windowLifetime as IWindowDialogService;
            if (_windowDialog == null)
            {
                throw new ArgumentException("窗口生命周期对象必须实现 IWindowDialogService。", "windowLifetime");
            }
            _excelLifetime = excelLifetime ?? throw new ArgumentNullException("excelLifetime");
            ExcelVersion = excelVersion ?? string.Empty;
            _updateCoordinator = updateCoordinator ?? throw new ArgumentNullException("updateCoordinator");
        }

        public ILogService LogService { get; private set; }

        public IUserNotifier Notifier { get; private set; }

        public string ExcelVersion { get; private set; }

        /// <summary>
        /// Throws UserFacingException if shutdown has begun. A failure to start the update check is
        /// only logged, so Start still succeeds.
        /// </summary>
        public void Start()
        {
            ThrowIfUnavailable();
            _settings.EnsureLoaded();
            LogService.Info("classic COM Add-in runtime 已启动");
            StartAutoUpdateCheck();
        }

        public void BeginShutdown()
        {
            // Only the caller that swaps 1 to 0 runs the body, so the lifecycle's call and the
            // later call from Dispose stop the coordinator and the Excel tools once.
            if (Interlocked.Exchange(ref _acceptingCommands, 0) == 1)
            {
                LogService.Info("classic COM Add-in runtime 开始关闭，不再接受新命令");
                try
                {
                    // A failure here is logged, so the Excel tools are still told to shut down.
                    _updateCoordinator.Dispose();
                }
                catch (Exception exception)
                {
                    LogService.Error("释放更新协调器失败", exception);
                }
                _excelTools.BeginShutdown();
            }
        }

        public void OpenConfigFile()
        {
            ThrowIfUnavailable();
            _settings.OpenConfigFile();
        }

        public void OpenLogFile()
        {
            ThrowIfUnavailable();
            _settings.OpenLogFile();
        }

        public void ManageComAddIns()
        {
            ThrowIfUnavailable();
            _windowDialog.ShowComAddInManager(_addInManager);
        }

        public void CheckForUpdates()
        {
            ThrowIfUnavailable();
            _updateCoordinator.CheckForUpdates();
        }

        /// <summary>
        /// Formula-reference ids are tried first through the mapper, then the remaining ids are
        /// matched exactly and case-sensitively. Any other id raises UserFacingException, which
        /// ExecuteSafe shows as a warning.
        /// </summary>
        public void ExecuteExcelTool(string commandId)
        {
            ThrowIfUnavailable();
            TalveVia.Domain.ExcelTools.FormulaReferenceMode formulaReferenceMode;
            if (FormulaReferenceCommandMapper.TryMap(commandId, out formulaReferenceMode))
            {
                _excelTools.ConvertFormulaType(formulaReferenceMode);
                return;
            }
            if (commandId == "btnMergeBooks")
            {
                _excelTools.MergeBooks();
                return;
            }
            if (commandId == "btnFormulaWrapper")
            {
                _excelTools.ApplyFormulaWrapper();
                return;
            }
            if (commandId == "btnListWorksheetNames")
            {
                _excelTools.ListWorksheetNames();
                return;
            }
            if (commandId == "btnInspectHiddenContent")
            {
                _excelTools.DiagnoseWorkbook();
                return;
            }
            throw new UserFacingException("未知的 Excel 工具命令: " + commandId);
        }

        public void Dispose()
        {
            // Only the first call disposes; any later call returns at once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            // Stops commands before anything is disposed, so a command that starts during disposal
            // fails in ThrowIfUnavailable.
            BeginShutdown();
            try
            {
                _windowLifetime.Dispose();
            }
            catch (Exception exception)
            {
                LogService.Error("关闭 Add-in 窗口失败", exception);
            }
            try
            {
                _excelLifetime.Dispose();
            }
            catch (Exception exception)
            {
                LogService.Error("释放 Excel 上下文失败", exception);
            }
            // Disposed last, and outside any try, so the two failures above can still be logged.
            LogService.Dispose();
        }

        private void ThrowIfUnavailable()
        {
            // Both flags are checked, so commands are refused as soon as shutdown begins, even
            // before Dispose runs.
            if (Volatile.Read(ref _acceptingCommands) == 0 || Volatile.Read(ref _disposed) != 0)
            {
                throw new UserFacingException("插件正在关闭，无法执行新命令。");
            }
        }

        private void StartAutoUpdateCheck()
        {
            try
            {
                // A failure is logged rather than thrown, so the runtime works without automatic
                // update checks.
                _updateCoordinator.StartAutoCheck();
            }
            catch (Exception exception)
            {
                LogService.Error("启动自动更新检查失败", exception);
            }
        }
    }
}
