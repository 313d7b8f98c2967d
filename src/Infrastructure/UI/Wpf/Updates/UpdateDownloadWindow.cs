/*
 * Modal dialog that runs the downloader on a background task once the window has loaded. It pushes
 * progress into the view model and marshals the final outcome back to the UI thread. Success
 * stores InstallerPath and closes with true; cancellation closes with false. A failure keeps the
 * window open and swaps in a Close button. Closing the window by any route cancels the shared
 * token and sets _closed, so a late completion is ignored.
 */
namespace TalveVia.Infrastructure.UI.Wpf.Updates;

using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TalveVia.Application.Updates;
using TalveVia.Domain.Updates;
using TalveVia.Infrastructure.UI.Wpf;

/// <summary>
/// 下载进度模态弹窗。
/// 以非阻塞方式执行 <see cref="UpdateDownloader"/>，将进度实时推送到
/// <see cref="UpdateDownloadViewModel"/>，用户可随时取消。
/// </summary>
public partial class UpdateDownloadWindow : TalveViaWindow
{
    readonly UpdateManifest _manifest;
    readonly UpdateDownloader _downloader;
    /// <summary>
    /// One token source is shared by the Cancel button and the window-closed handler.
    /// </summary>
    readonly CancellationTokenSource _cts = new CancellationTokenSource();
    readonly UpdateDownloadViewModel _viewModel;
    /// <summary>
    /// Set when the window closes; Complete checks it so no outcome is applied to a closed window.
    /// </summary>
    bool _closed;

    /// <summary>安装包路径（仅在下载成功完成时有效）。</summary>
    public string InstallerPath { get; private set; }

    /// <summary>
    /// 构造下载弹窗。
    /// </summary>
    /// <param name="manifest">服务器清单。</param>
    /// <param name="downloader">下载协调器。</param>
    public UpdateDownloadWindow(UpdateManifest manifest, UpdateDownloader downloader)
    {
        _manifest = manifest ?? throw new ArgumentNullException(nameof(manifest));
        _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));

        InitializeComponent();

        _viewModel = new UpdateDownloadViewModel(manifest.VersionText);
        DataContext = _viewModel;

        // 窗口 Loaded 后才启动异步下载，避免主线程阻塞启动。
        Loaded += OnLoaded;
        Closed += OnWindowClosed;
    }

    void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing first ensures the download starts only once, even if Loaded is raised
        // again.
        Loaded -= OnLoaded;

        // Progress<T> captures the synchronization context of the UI thread it is created on, so
        // UpdateProgress runs on the UI thread.
        var progress = new Progress<DownloadProgressInfo>(info =>
        {
            _viewModel.UpdateProgress(info);
        });

        // The synchronous DownloadAndVerify runs off the UI thread. The continuation runs whether
        // the task succeeds or faults, on a pool thread, so it must go through the Dispatcher.
        Task.Factory.StartNew(
            () => _downloader.DownloadAndVerify(_manifest, progress, _cts.Token)).ContinueWith(completed =>
        {
            try
            {
                // Queues Complete on the UI thread; an exception from queuing is swallowed.
                Dispatcher.BeginInvoke((Action)(() => Complete(completed)));
            }
            catch
            {
                // 宿主正在退出时安全忽略。
            }
        });
    }

    void Complete(Task<UpdateDownloadOutcome> completed)
    {
        // The user already closed the window, so there is nothing to update and DialogResult must
        // not be set.
        if (_closed)
        {
            return;
        }

        // 下载器抛出意外异常时按失败处理。
        var outcome = completed.IsFaulted
            ? UpdateDownloadOutcome.Failed("下载过程中发生意外错误。")
            : completed.Result;

        // The status is written before branching, so a failure stays visible in the still-open
        // window.
        _viewModel.ShowOutcome(outcome);

        switch (outcome.Kind)
        {
            case UpdateDownloadKind.Succeeded:
                InstallerPath = outcome.InstallerPath;
                // InstallerPath is assigned before DialogResult closes the window, so the caller
                // can read it after ShowDialog.
                DialogResult = true;
                break;
            case UpdateDownloadKind.Cancelled:
                // After the user presses Cancel, the window actually closes here, once the
                // downloader reports Cancelled.
                DialogResult = false;
                break;
            default:
                // 失败：切换按钮显示，让用户看到错误后手动关闭。
                CancelButton.Visibility = Visibility.Collapsed;
                // The window stays open; only the Close button's handler ends it with false.
                CloseButton.Visibility = Visibility.Visible;
                break;
        }
    }

    void OnCancel(object sender, RoutedEventArgs e)
    {
        _viewModel.StatusText = "正在取消…";
        // Only signals cancellation; the window stays open until the downloader returns and
        // Complete handles the Cancelled outcome.
        _cts.Cancel();
    }

    void OnClose(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    void OnWindowClosed(object sender, EventArgs e)
    {
        _closed = true;
        // Stops the background download when the window closes by any route, including the
        // title-bar close.
        _cts.Cancel();
    }
}
