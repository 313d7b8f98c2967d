/*
 * Modal prompt for an available update. The constructor fills the texts from the manifest and the
 * current version. Each button handler records a choice in Choice before setting DialogResult,
 * which closes the dialog. If the window is closed another way, Choice keeps its default value.
 */
namespace TalveVia.Infrastructure.UI.Wpf.Updates;

using System;
using System.Windows;
using TalveVia.Domain.Updates;
using TalveVia.Infrastructure.UI.Wpf;

/// <summary>
/// 发现新版本的模态弹窗。
/// 用户可选择"下载并更新"（返回 <see cref="UpdateUserChoice.Update"/>）
/// 或"稍后提醒"（返回 <see cref="UpdateUserChoice.Later"/>）。
/// </summary>
public partial class UpdateAvailableWindow : TalveViaWindow
{
    /// <summary>用户选择的操作。</summary>
    public UpdateUserChoice Choice { get; private set; }

    /// <summary>
    /// 构造更新弹窗。
    /// </summary>
    /// <param name="manifest">服务器清单。</param>
    /// <param name="currentVersion">当前运行的版本。</param>
    public UpdateAvailableWindow(UpdateManifest manifest, string currentVersion)
    {
        // Checked before InitializeComponent so nothing is built for an invalid call.
        if (manifest == null) throw new ArgumentNullException(nameof(manifest));

        // The named text elements used below exist only after this call.
        InitializeComponent();

        TitleText.Text = $"发现新版本 TalveVia {manifest.VersionText}";
        CurrentVersionText.Text = $"当前版本：{currentVersion}";

        // A blank publish date hides the line instead of showing an empty label.
        if (string.IsNullOrWhiteSpace(manifest.PublishedAt))
        {
            PublishedAtText.Visibility = Visibility.Collapsed;
        }
        else
        {
            PublishedAtText.Text = $"发布日期：{manifest.PublishedAt}";
        }

        // A placeholder replaces blank release notes so the notes area is never empty.
        ReleaseNotesText.Text = string.IsNullOrWhiteSpace(manifest.ReleaseNotes)
            ? "（本次更新未提供说明）"
            : manifest.ReleaseNotes;
    }

    /// <summary>「下载并更新」按钮点击。</summary>
    private void OnUpdate(object sender, RoutedEventArgs e)
    {
        Choice = UpdateUserChoice.Update;
        // Choice is set before DialogResult, so it is already final when ShowDialog returns to the
        // caller.
        DialogResult = true;
    }

    /// <summary>「稍后提醒」按钮点击。</summary>
    private void OnLater(object sender, RoutedEventArgs e)
    {
        Choice = UpdateUserChoice.Later;
        DialogResult = false;
    }
}
