/*
 * Runs the update flow on background tasks and posts every dialog and notice back through the UI
 * dispatcher. A check starts either from StartAutoCheck, which waits the startup delay and skips
 * when throttled, or from CheckForUpdates on user request. Both go through RunCheckCore, and a
 * found update continues in PromptUpdate on the UI thread. The _busy flag is taken before a check
 * and cleared when the flow ends, which for an available update is the end of PromptUpdate, so a
 * second flow cannot start meanwhile.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TalveVia.Abstractions;
using TalveVia.Domain.Updates;

namespace TalveVia.Application.Updates
{
    /// <summary>
    /// Orchestrates TalveVia updates: throttle check, remote check, UI interaction, download,
    /// integrity verification, and handing the verified installer to the silent installer.
    /// UI work is marshalled to the Excel main thread through <see cref="IExcelUiDispatcher"/>.
    /// </summary>
    public sealed class UpdateCoordinator : IDisposable
    {
        private readonly IExcelUiDispatcher _uiDispatcher;
        private readonly IWindowDialogService _windowDialog;
        private readonly IUserNotifier _notifier;
        private readonly ILogService _logService;
        private readonly UpdateService _updateService;
        private readonly UpdateDownloader _downloader;
        private readonly UpdateInstallerLauncher _launcher;
        private readonly TimeSpan _autoCheckInterval;
        private readonly TimeSpan _startupDelay;
        /// <summary>
        /// Cancelled by Dispose, which wakes the startup wait so a pending automatic check returns
        /// without checking.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// 0 when idle and 1 while a check or install flow runs; it is changed only through
        /// TryEnterBusy and LeaveBusy.
        /// </summary>
        private int _busy;

        public UpdateCoordinator(
            IExcelUiDispatcher uiDispatcher,
            IWindowDialogService windowDialog,
            IUserNotifier notifier,
            ILogService logService,
            UpdateService updateService,
            UpdateDownloader downloader,
            UpdateInstallerLauncher launcher,
            TimeSpan autoCheckInterval,
            TimeSpan startupDelay)
        {
            _uiDispatcher = uiDispatcher ?? throw new ArgumentNullException(nameof(uiDispatcher));
            _windowDialog = windowDialog ?? throw new ArgumentNullException(nameof(windowDialog));
            _notifier = notifier ?? throw new ArgumentNullException(nameof(notifier));
            _logService = logService ?? throw new ArgumentNullException(nameof(logService));
            _updateService = updateService ?? throw new ArgumentNullException(nameof(updateService));
            _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
            _launcher = launcher ?? throw new ArgumentNullException(nameof(launcher));
            // A zero or negative check interval becomes 24 hours, and a negative startup delay
            // becomes zero.
            _autoCheckInterval = autoCheckInterval <= TimeSpan.Zero ? TimeSpan.FromHours(24) : autoCheckInterval;
            _startupDelay = startupDelay < TimeSpan.Zero ? TimeSpan.Zero : startupDelay;
        }

        public void StartAutoCheck()
        {
            try
            {
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        // WaitOne returns true only if the token is cancelled within the delay, so
                        // Dispose during startup ends the task; after a full wait it returns false
                        // and the check goes on.
                        if (_cts.Token.WaitHandle.WaitOne(_startupDelay))
                        {
                            return;
                        }

                        if (!_updateService.ShouldAutoCheck(_autoCheckInterval))
                        {
                            _logService.Info("自动检查更新被节流跳过");
                            return;
                        }

                        // A manual check already running makes the automatic one skip quietly,
                        // with no warning.
                        if (!TryEnterBusy())
                        {
                            return;
                        }

                        RunCheckCore(manual: false);
                    }
                    catch (Exception ex)
                    {
                        _logService.Error("自动更新检查调度失败", ex);
                        LeaveBusy();
                    }
                }, _cts.Token, TaskCreationOptions.None, TaskScheduler.Default);
            }
            catch (Exception ex)
            {
                _logService.Error("启动自动更新检查失败", ex);
            }
        }

        /// <summary>
        /// Claims the busy flag on the calling thread, so a second request while a flow runs gets a
        /// warning at once instead of queueing.
        /// </summary>
        public void CheckForUpdates()
        {
            if (!TryEnterBusy())
            {
                _notifier.Warn("TalveVia 更新操作正在进行中，请稍候。", "警告");
                return;
            }

            try
            {
                // Scheduled with CancellationToken.None, so Dispose does not stop a check the user
                // asked for.
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        RunCheckCore(manual: true);
                    }
                    catch (Exception ex)
                    {
                        _logService.Error("手动更新检查调度失败", ex);
                        LeaveBusy();
                    }
                }, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
            }
            catch (Exception ex)
            {
                _logService.Error("启动手动更新检查失败", ex);
                LeaveBusy();
            }
        }

        public void Dispose()
        {
            try
            {
                // Cancel throws ObjectDisposedException once Dispose has already run; ignoring it
                // lets Dispose be called more than once.
                _cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }

            _cts.Dispose();
        }

        /// <summary>
        /// Runs on a background task. Only UpToDate and UpdateAvailable record the check time, so a
        /// failed check does not restart the throttle interval and the next start tries again.
        /// Messages reach the user only for manual checks, except the update prompt, which shows
        /// for both kinds.
        /// </summary>
        private void RunCheckCore(bool manual)
        {
            try
            {
                var result = _updateService.CheckForUpdates();
                switch (result.Kind)
                {
                    case UpdateCheckKind.UpToDate:
                        _updateService.RecordCheckPerformed();
                        if (manual)
                        {
                            DispatchUi(() => _notifier.Info("当前已是最新版本 " + result.CurrentVersionText + "。", "提示"));
                        }

                        LeaveBusy();
                        break;

                    case UpdateCheckKind.Failed:
                        if (manual)
                        {
                            DispatchUi(() => _notifier.Warn(result.ErrorMessage, "警告"));
                        }

                        LeaveBusy();
                        break;

                    // The busy flag stays held here; PromptUpdate clears it after the user's
                    // download and install steps finish.
                    case UpdateCheckKind.UpdateAvailable:
                        _updateService.RecordCheckPerformed();
                        DispatchUi(() => PromptUpdate(result));
                        break;
                }
            }
            catch (Exception ex)
            {
                _logService.Error("更新检查流程失败", ex);
                if (manual)
                {
                    DispatchUi(() => _notifier.Warn("检查更新失败，请稍后重试。", "警告"));
                }

                LeaveBusy();
            }
        }

        /// <summary>Runs on the UI thread.</summary>
        private void PromptUpdate(UpdateCheckResult result)
        {
            // Steps run in order and stop at the first refusal. First the user chooses to update,
            // then the dialog service downloads with the given downloader and returns the verified
            // installer path. Next the user confirms closing Excel, and last the launcher starts
            // the installer. Every early return still reaches the finally block.
            try
            {
                if (_windowDialog.ShowUpdateAvailable(result.Manifest, result.CurrentVersionText) != UpdateUserChoice.Update)
                {
                    _logService.Info("用户选择稍后提醒更新 | RemoteVersion=" + result.Manifest.VersionText);
                    return;
                }

                string installerPath;
                if (!_windowDialog.TryDownloadUpdate(result.Manifest, _downloader, out installerPath))
                {
                    _logService.Info("更新安装包未就绪（取消或失败） | RemoteVersion=" + result.Manifest.VersionText);
                    return;
                }

                if (!_windowDialog.ConfirmOperation(
                        "安装 TalveVia 更新",
                        "安装更新需要关闭 Excel。请先保存所有工作簿。\r\n\r\n安装程序启动后将等待 Excel 关闭并自动继续安装。",
                        "TalveVia 更新"))
                {
                    _logService.Info("用户取消安装更新 | RemoteVersion=" + result.Manifest.VersionText);
                    return;
                }

                string launchMessage;
                // A launch failure, including a declined elevation prompt, shows the launcher's
                // own message as a warning.
                if (!_launcher.TryLaunch(installerPath, result.Manifest.VersionText, out launchMessage))
                {
                    _notifier.Warn(launchMessage, "警告");
                }
            }
            catch (Exception ex)
            {
                _logService.Error("更新安装流程失败", ex);
                _notifier.Error("更新安装失败，请查看日志后重试。", "错误");
            }
            finally
            {
                // Clears the busy flag taken before the check, on every path out of the install
                // flow.
                LeaveBusy();
            }
        }

        private bool TryEnterBusy()
        {
            // Swaps 0 for 1 atomically, so when two callers race only one sees the old 0 and gets
            // true.
            return Interlocked.CompareExchange(ref _busy, 1, 0) == 0;
        }

        private void LeaveBusy()
        {
            // The volatile write makes the cleared flag visible to whichever thread next calls
            // TryEnterBusy.
            Volatile.Write(ref _busy, 0);
        }

        /// <summary>
        /// Posts the action without waiting for it; if posting throws, the error is only logged and
        /// the action does not run.
        /// </summary>
        private void DispatchUi(Action action)
        {
            try
            {
                _uiDispatcher.BeginInvoke(action);
            }
            catch (Exception ex)
            {
                _logService.Error("更新流程无法回到 UI 线程", ex);
            }
        }
    }
}
