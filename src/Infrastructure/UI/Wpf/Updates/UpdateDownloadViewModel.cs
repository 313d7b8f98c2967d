/*
 * Holds the display state for the download progress dialog. It starts indeterminate with a
 * connecting message. UpdateProgress turns each progress report into a percentage, byte text and
 * status line. ShowOutcome writes the final status and, for failures, a detail message. Whether
 * that detail text is blank drives HasDetail. Every setter goes through SetProperty, so bindings
 * refresh only on real changes.
 */
namespace TalveVia.Infrastructure.UI.Wpf.Updates;

using TalveVia.Application.Updates;
using TalveVia.Infrastructure.UI.Wpf.Base;

/// <summary>
/// 下载进度弹窗的 ViewModel。
/// 负责格式化下载进度文本和状态，避免 XAML 中的转换器。
/// </summary>
public sealed class UpdateDownloadViewModel : ViewModelBase
{
    string _statusText;
    double _progressValue;
    string _progressText = string.Empty;
    string _percentageText = string.Empty;
    /// <summary>
    /// True at start so the bar animates before the first progress report arrives.
    /// </summary>
    bool _isIndeterminate = true;
    string _detailText = string.Empty;
    bool _hasDetail;

    public UpdateDownloadViewModel(string versionText)
    {
        // Title is set once here and raises no change notification.
        Title = $"正在下载更新 {versionText}";
        _statusText = "正在连接更新服务器…";
    }

    /// <summary>窗口标题（含版本号）。</summary>
    public string Title { get; private set; }

    /// <summary>当前操作步骤的简短描述。</summary>
    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    /// <summary>进度百分比（0-100）。仅在 <see cref="IsIndeterminate"/> 为 false 时有效。</summary>
    public double ProgressValue
    {
        get => _progressValue;
        set => SetProperty(ref _progressValue, value);
    }

    /// <summary>进度文本，如："2.3 MB / 5.1 MB"。</summary>
    public string ProgressText
    {
        get => _progressText;
        set => SetProperty(ref _progressText, value);
    }

    /// <summary>百分比值，如 "45%"，为空时不显示。</summary>
    public string PercentageText
    {
        get => _percentageText;
        set => SetProperty(ref _percentageText, value);
    }

    /// <summary>true 表示不确定进度（服务器未返回文件大小）。</summary>
    public bool IsIndeterminate
    {
        get => _isIndeterminate;
        set => SetProperty(ref _isIndeterminate, value);
    }

    /// <summary>
    /// 补充说明（例如校验失败或下载中断时的提示文本）。
    /// 通过 <see cref="HasDetail"/> 控制提示区域的可见性。
    /// </summary>
    public string DetailText
    {
        get => _detailText;
        set
        {
            // HasDetail is recomputed only when DetailText actually changes; a whitespace-only
            // message counts as no detail.
            if (SetProperty(ref _detailText, value))
            {
                HasDetail = !string.IsNullOrWhiteSpace(value);
            }
        }
    }

    /// <summary>补充说明是否有内容。</summary>
    public bool HasDetail
    {
        get => _hasDetail;
        set => SetProperty(ref _hasDetail, value);
    }

    /// <summary>
    /// 更新进度显示（由下载进度回调调用）。
    /// 计算进度百分比、文本和状态步骤。
    /// </summary>
    public void UpdateProgress(DownloadProgressInfo info)
    {
        // A zero or negative total means the size is unknown; it is clamped to 0 and switches the
        // bar to indeterminate.
        var total = info.TotalBytes > 0 ? info.TotalBytes : 0;
        IsIndeterminate = total <= 0;

        // Example: 2,411,725 of 5,347,737 bytes gives 45.098, PercentageText "45%" and
        // ProgressText "2.3 MB / 5.1 MB". With an unknown total, the text reads "x MB / 0 MB".
        ProgressValue = total > 0 ? info.BytesReceived * 100.0 / total : 0;
        ProgressText = $"{FormatBytes(info.BytesReceived)} / {FormatBytes(total)}";
        // The "0" format rounds to a whole percent and reads the value just assigned above.
        PercentageText = total > 0 ? $"{ProgressValue:0}%" : string.Empty;
        StatusText = "正在下载安装包…";
    }

    /// <summary>显示下载结果。</summary>
    public void ShowOutcome(UpdateDownloadOutcome outcome)
    {
        // The default branch handles Failed and any other kind not listed.
        switch (outcome.Kind)
        {
            case UpdateDownloadKind.Succeeded:
                StatusText = "下载完成，校验通过";
                break;
            case UpdateDownloadKind.Cancelled:
                StatusText = "下载已取消";
                break;
            default: // Failed
                StatusText = "下载未完成";
                // Only failures show detail. Succeeded and Cancelled leave DetailText unchanged.
                DetailText = outcome.Message;
                break;
        }
    }

    /// <summary>
    /// 将字节数格式化为 MB 字符串。
    /// 不足 100 MB 时保留 1 位小数。
    /// </summary>
    static string FormatBytes(long bytes)
    {
        // Zero or negative counts format as "0 MB".
        if (bytes <= 0) return "0 MB";
        var mb = bytes / (1024.0 * 1024.0);
        // The threshold is tested before rounding. Example: 150 MB prints "150 MB", but 99.96 MB
        // takes the one-decimal branch and prints "100.0 MB".
        return mb >= 100 ? $"{mb:0} MB" : $"{mb:0.0} MB";
    }
}
