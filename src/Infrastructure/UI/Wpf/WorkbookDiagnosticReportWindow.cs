/*
 * Shows a workbook diagnosis report, lets the user pick repair options, runs the repair on a
 * thread-pool task, and then offers to save or open the repaired file. RepairButton_Click asks for
 * the needed confirmations, builds an output path, and starts the repair. It then hands off
 * through DispatchRepairCompletion to CompleteRepair on the window's dispatcher thread. The
 * window, the running task and the close logic share _repairCts, _backgroundRepair,
 * _shutdownClosing and _currentResult. InputLease holds the diagnostic source owner and disposes
 * it only after the window has closed and no repair task is running. Closing during a repair
 * either hides the window, with the repair going on in the background, or is refused. Shutdown
 * bypasses both.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TalveVia.Abstractions;
using TalveVia.Application.ExcelTools;
using TalveVia.Domain.ExcelTools;
using TalveVia.Infrastructure.UI.Wpf.ViewModels;
using TalveVia.Infrastructure.Windows;

namespace TalveVia.Infrastructure.UI.Wpf
{
    public partial class WorkbookDiagnosticReportWindow : TalveViaWindow, IWorkbookDiagnosticReportWindow
    {
        private readonly WorkbookDiagnosticReportViewModel _viewModel;
        private readonly ILogService _log;
        private readonly IExcelFilePicker _filePicker;
        /// <summary>
        /// Called with the output path after this window closes; its bool result is not read here.
        /// </summary>
        private readonly Func<string, bool> _openRepairFile;
        private readonly IWorkbookRepairRunner _repairRunner;
        private readonly WorkbookRepairArtifactStore _artifactStore;
        private readonly InputLease _inputLease;
        /// <summary>
        /// Set only when a repair completes without fault or cancellation; the save, open and
        /// folder buttons check it.
        /// </summary>
        private WorkbookRepairResult _currentResult;
        /// <summary>
        /// Computed when a repair starts and offered to the save picker as the suggested source
        /// name.
        /// </summary>
        private string _displaySourcePath;
        /// <summary>
        /// Set when the user hides the window during a repair; CompleteRepair reads and clears it
        /// to show the window again.
        /// </summary>
        private bool _backgroundRepair;
        /// <summary>
        /// Set by CloseForShutdown; it skips the close prompt, the cancel in OnClosed, and
        /// reshowing after completion.
        /// </summary>
        private bool _shutdownClosing;
        /// <summary>
        /// Token source of the running repair, or null when idle. ReleaseTaskLease clears it
        /// atomically, and CancelRepair works on a local copy.
        /// </summary>
        private CancellationTokenSource _repairCts;

        public WorkbookDiagnosticReportWindow(
            WorkbookDiagnosticReport report,
            IDisposable diagnosticSourceOwner,
            ILogService log,
            IExcelFilePicker filePicker,
            Func<string, bool> openRepairFile,
            IWorkbookRepairRunner repairRunner)
        {
            _viewModel = new WorkbookDiagnosticReportViewModel(report);
            _log = log;
            _filePicker = filePicker;
            _openRepairFile = openRepairFile;
            // Only the repair runner is required here; the log is null-checked at each use.
            _repairRunner = repairRunner ?? throw new ArgumentNullException(nameof(repairRunner));
            _artifactStore = new WorkbookRepairArtifactStore
            {
                SameFileIdentity = WindowsFilePathIdentity.IsSameFile
            };
            // The lease takes over disposal of diagnosticSourceOwner.
            _inputLease = new InputLease(diagnosticSourceOwner);
            DataContext = _viewModel;
            InitializeComponent();
        }

        event EventHandler IWorkbookDiagnosticReportWindow.Closed
        {
            add { Closed += value; }
            remove { Closed -= value; }
        }

        public void ShowOrActivate()
        {
            if (IsVisible)
            {
                // A minimized window is restored first, or Activate would leave it minimized.
                if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
                Activate();
                return;
            }

            try
            {
                // WPF throws InvalidOperationException when Show is called on a window that has
                // already closed; that case is ignored, so the call does nothing.
                Show();
            }
            catch (System.InvalidOperationException)
            {
            }
        }

        public void CloseForShutdown()
        {
            // The flag is set before Close so OnClosing does not prompt. The repair is cancelled
            // here directly, because OnClosed skips cancelling during shutdown.
            _shutdownClosing = true;
            CancelRepair();
            Close();
        }

        private void CancelRepair()
        {
            var cts = _repairCts;
            if (cts == null) return;
            // CompleteRepair may already have disposed this source before the field is cleared, so
            // a disposed-source error is ignored.
            try { cts.Cancel(); }
            catch (System.ObjectDisposedException) { }
        }

        private void NavigationList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = NavigationList.SelectedItem as WorkbookDiagnosticAnchorViewModel;
            if (selected == null) return;
            var target = FindName(selected.TargetName) as FrameworkElement;
            if (target == null) return;
            var content = ContentScroll.Content as FrameworkElement;
            if (content == null) return;
            // Places the target relative to the scroll content and leaves a 12-pixel margin above
            // it, clamped at 0. For example, a target at Y=8 gives max(0, -4) = 0.
            var position = target.TranslatePoint(new System.Windows.Point(0, 0), content);
            ContentScroll.ScrollToVerticalOffset(System.Math.Max(0, position.Y - 12));
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) { Close(); }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // During a repair, Yes hides the window and marks the repair as background, while No
            // refuses the close. Either way the repair keeps running.
            if (_viewModel.IsRepairing && !_shutdownClosing)
            {
                if (MessageBox.Show(this,
                        "修复仍在执行。是否转到后台继续？修复完成后会自动重新显示本窗口。",
                        "修复进行中",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    _backgroundRepair = true;
                    e.Cancel = true;
                    Hide();
                    return;
                }

                e.Cancel = true;
                return;
            }

            base.OnClosing(e);
        }

        protected override void OnClosed(System.EventArgs e)
        {
            if (!_shutdownClosing && _viewModel.IsRepairing)
            {
                CancelRepair();
            }
            // Drops the window's hold on the source owner. The owner is disposed now if no repair
            // task holds it, or later when the task releases.
            _inputLease.ReleaseWindow();
            base.OnClosed(e);
        }

        private void RepairButton_Click(object sender, RoutedEventArgs e)
        {
            var plan = _viewModel.CreateSelectedPlan();
            if (plan == null || !plan.CanRepair) return;
            // The checks run in order: a changed source file, then high-risk options, then
            // value-preserving options. Any answer other than Yes returns before any state
            // changes.
            if (SourceChangedSinceDiagnosis(plan))
            {
                var stale = MessageBox.Show(
                    this,
                    "源文件在诊断后已发生变化，继续修复可能基于过时的诊断结果。建议重新诊断。是否仍要尝试修复？",
                    "源文件已变化",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                if (stale != MessageBoxResult.Yes) return;
            }
            if (_viewModel.SelectedOptions.Any(option => option.IsHighRisk))
            {
                var confirm = MessageBox.Show(this, "所选方案包含高风险修复。该操作可能改变无法完全验证的工作簿内容，是否仍要执行？", "高风险修复二次确认", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (confirm != MessageBoxResult.Yes) return;
            }
            if (_viewModel.SelectedOptions.Any(option => option.IsValuePreserving))
            {
                var confirm = MessageBox.Show(this, "所选方案会将外部公式替换为当前缓存值。修复后这些单元格不再随外部源文件更新，但当前显示值会被保留。是否继续？", "确认公式固化", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (confirm != MessageBoxResult.Yes) return;
            }

            _displaySourcePath = GetDisplaySourcePath(plan);
            var outputPath = _artifactStore.CreateOutputPath(_displaySourcePath,
                _viewModel.Report.OriginalPath,
                _viewModel.Report.SourcePath);
            // Progress reports from the worker reach the view model through the dispatcher and
            // stop once the scope is disposed.
            var progress = new WindowProgressScope(_viewModel, Dispatcher);
            var cts = new CancellationTokenSource();
            // Stored before the task starts so CancelRepair can reach it at once.
            _repairCts = cts;
            _viewModel.BeginRepair();
            // Taken before the task starts, so closing the window mid-repair cannot dispose the
            // source the runner still uses.
            _inputLease.AcquireTask();
            // The token is passed both to the runner and to StartNew, so a cancel before start
            // yields a canceled task without calling the runner. The continuation has no token and
            // no filter, so it runs for every outcome, on a pool thread.
            Task.Factory
                .StartNew(
                    () => _repairRunner.Repair(
                        plan,
                        _viewModel.Report,
                        outputPath,
                        progress,
                        WorkbookValidationMode.TargetedWithFallback,
                        cts.Token),
                    cts.Token,
                    TaskCreationOptions.None,
                    TaskScheduler.Default)
                .ContinueWith(task => DispatchRepairCompletion(task, progress, cts),
                    CancellationToken.None,
                    TaskContinuationOptions.None,
                    TaskScheduler.Default);
        }

        private void DispatchRepairCompletion(
            Task<WorkbookRepairResult> task,
            IProgressScope progress,
            CancellationTokenSource cts)
        {
            try
            {
                // The outcome is handled on the window's thread. If queueing fails, the lease is
                // released here, since CompleteRepair's finally will never run.
                Dispatcher.BeginInvoke((Action)(() => CompleteRepair(task, progress, cts)));
            }
            catch (System.Exception ex)
            {
                if (_log != null) _log.Error("修复完成后无法回到窗口线程，已释放任务资源。", ex);
                ReleaseTaskLease();
            }
        }

        /// <summary>
        /// Returns true only when a hash was recorded, the source still exists, and its current
        /// hash differs, ignoring case. Missing data, a missing file or any error gives false, so
        /// no warning is shown.
        /// </summary>
        private static bool SourceChangedSinceDiagnosis(WorkbookRepairPlan plan)
        {
            var snapshot = plan.SourceSnapshot;
            if (snapshot == null || string.IsNullOrEmpty(snapshot.SourceSha256)
                || string.IsNullOrEmpty(plan.SourcePath)) return false;
            try
            {
                if (!File.Exists(plan.SourcePath)) return false;
                var current = OpenXmlWorkbookContentSnapshotter.ComputeFileSha256(plan.SourcePath);
                return !string.Equals(current, snapshot.SourceSha256,
                    System.StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private void CompleteRepair(Task<WorkbookRepairResult> task, IProgressScope progress, CancellationTokenSource cts)
        {
            try
            {
                // Disposing progress first drops progress updates that are already queued, so they
                // cannot overwrite the result view.
                progress.Dispose();
                try { cts.Dispose(); } catch (System.ObjectDisposedException) { }
                var wasBackgroundRepair = _backgroundRepair;
                _backgroundRepair = false;
                // Four outcomes are handled: a faulted task, a canceled task, a result marked
                // Cancelled, and success. Only success sets _currentResult.
                if (task.IsFaulted)
                {
                    // GetBaseException unwraps the task's AggregateException to the underlying
                    // error.
                    var error = task.Exception?.GetBaseException()
                                ?? new System.InvalidOperationException("离线修复失败。");
                    if (_log != null) _log.Error("工作簿修复失败。", error);
                    _viewModel.ReturnToSelection("修复失败");
                    if (IsVisible || !_shutdownClosing)
                        MessageBox.Show(this, "修复失败：" + error.Message, "修复失败", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else if (task.IsCanceled)
                {
                    if (_log != null) _log.Info("工作簿修复已取消（任务在启动前或执行中取消）。");
                    _viewModel.ReturnToSelection("已取消");
                    if (!_shutdownClosing && IsVisible)
                        MessageBox.Show(this, "修复已取消，未生成修复文件。", "已取消", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else if (task.Result.Status == WorkbookRepairStatus.Cancelled)
                {
                    if (_log != null) _log.Info("工作簿修复已取消。");
                    _viewModel.ReturnToSelection("已取消");
                    if (!_shutdownClosing && IsVisible)
                        MessageBox.Show(this, "修复已取消，未生成修复文件。", "已取消", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    _currentResult = task.Result;
                    _viewModel.ShowRepairResult(_currentResult);
                }

                // A window hidden for a background repair is shown again once the repair ends,
                // unless shutting down.
                if (wasBackgroundRepair && !_shutdownClosing)
                    ShowOrActivate();
            }
            finally
            {
                // Runs even if a message box or view-model call throws, so the source owner can
                // still be disposed.
                ReleaseTaskLease();
            }
        }

        private void ReleaseTaskLease()
        {
            _inputLease.ReleaseTask();
            // Clearing the field makes a later CancelRepair a no-op.
            Interlocked.Exchange(ref _repairCts, null);
        }

        private void ResultSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Does nothing unless a repair succeeded and its output file is still on disk.
                if (_currentResult == null || _currentResult.Status != WorkbookRepairStatus.Succeeded || !File.Exists(_currentResult.OutputPath)) return;
                string target;
                if (!_filePicker.TryPickRepairOutput(_displaySourcePath, out target)) return;
                _artifactStore.SaveAs(_currentResult.OutputPath, target);
                MessageBox.Show(this, "修复文件已保存。", "保存完成", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(this, "无法保存修复文件：" + ex.Message, "保存失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ResultOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            if (_currentResult == null || string.IsNullOrEmpty(_currentResult.OutputPath) || !File.Exists(_currentResult.OutputPath)) return;
            // The /select, switch opens the folder with the file highlighted. The path is quoted
            // so spaces survive.
            Process.Start("explorer.exe", "/select,\"" + _currentResult.OutputPath + "\"");
        }

        private void ResultOpenFile_Click(object sender, RoutedEventArgs e)
        {
            if (_currentResult == null || _currentResult.Status != WorkbookRepairStatus.Succeeded || !File.Exists(_currentResult.OutputPath)) return;
            try
            {
                var outputPath = _currentResult.OutputPath;
                // Closing first releases the window's lease. Queuing the open at Background
                // priority lets the close finish before the file is handed to _openRepairFile.
                Close();
                Dispatcher.BeginInvoke((Action)(() => _openRepairFile(outputPath)),
                    DispatcherPriority.Background);
            }
            catch (System.Exception ex)
            {
                if (_log != null) _log.Error("打开修复文件失败。", ex);
                MessageBox.Show(this, "无法打开修复文件。修复结果仍保留在缓存中，您可以重试打开或先保存文件。", "打开失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private string GetDisplaySourcePath(WorkbookRepairPlan plan)
        {
            // Prefers OriginalPath, then SourcePath, then WorkbookName, and adds the source's
            // extension when none is present. For example, blank paths, the name Budget and a plan
            // source of x.xlsx give Budget.xlsx.
            var source = !string.IsNullOrWhiteSpace(_viewModel.Report.OriginalPath) ? _viewModel.Report.OriginalPath : _viewModel.Report.SourcePath;
            var name = !string.IsNullOrWhiteSpace(source) ? source : _viewModel.Report.WorkbookName;
            if (string.IsNullOrWhiteSpace(Path.GetExtension(name))) name += Path.GetExtension(plan.SourcePath);
            return name;
        }

        /// <summary>
        /// A two-part reference count on the source owner: a window lease that starts at 1 and a
        /// count of running repair tasks. The owner is disposed once, when both reach zero. A null
        /// owner starts as disposed, so every call does nothing.
        /// </summary>
        private sealed class InputLease
        {
            private readonly IDisposable _owner;
            private int _windowLease;
            private int _taskLease;
            private int _disposed;

            public InputLease(IDisposable owner)
            {
                _owner = owner;
                _windowLease = owner != null ? 1 : 0;
                _disposed = owner == null ? 1 : 0;
            }

            public void AcquireTask()
            {
                if (Volatile.Read(ref _disposed) != 0) return;
                Interlocked.Increment(ref _taskLease);
            }

            public void ReleaseTask()
            {
                if (Volatile.Read(ref _disposed) != 0) return;
                // Only the release that brings the count to zero goes on to try disposal.
                if (Interlocked.Decrement(ref _taskLease) > 0) return;
                TryDisposeWhenIdle();
            }

            public void ReleaseWindow()
            {
                if (Volatile.Read(ref _disposed) != 0) return;
                Interlocked.Exchange(ref _windowLease, 0);
                TryDisposeWhenIdle();
            }

            private void TryDisposeWhenIdle()
            {
                if (Volatile.Read(ref _windowLease) != 0) return;
                if (Volatile.Read(ref _taskLease) > 0) return;
                // The atomic swap makes Dispose run once even if a task release and a window
                // release race. Errors from Dispose are swallowed.
                if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
                try { _owner.Dispose(); }
                catch { }
            }
        }

        /// <summary>
        /// Forwards the runner's progress to the view model on the dispatcher thread until it is
        /// disposed.
        /// </summary>
        private sealed class WindowProgressScope : IProgressScope
        {
            private readonly WorkbookDiagnosticReportViewModel _viewModel;
            private readonly Dispatcher _dispatcher;
            private int _disposed;

            public WindowProgressScope(WorkbookDiagnosticReportViewModel viewModel, Dispatcher dispatcher)
            { _viewModel = viewModel; _dispatcher = dispatcher; }

            public void Update(string message)
            {
                Dispatch(update => update.ShowRepairProgress(message));
            }

            public void Update(string message, int current, int total)
            {
                Dispatch(update => update.ShowRepairProgress(message, current, total));
            }

            public void Dispose() { Interlocked.Exchange(ref _disposed, 1); }

            private void Dispatch(System.Action<WorkbookDiagnosticReportViewModel> update)
            {
                if (Volatile.Read(ref _disposed) != 0) return;
                if (_dispatcher.CheckAccess()) { update(_viewModel); return; }
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    // The disposed flag is checked again here, because an update queued before
                    // Dispose may run after it.
                    if (Volatile.Read(ref _disposed) == 0) update(_viewModel);
                }));
            }
        }
    }
}
