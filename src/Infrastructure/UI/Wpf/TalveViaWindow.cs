/*
 * Base class for the application's dialogs that sets a shared font, sizing and placement, merges
 * the theme dictionary, and closes the window on Escape.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace TalveVia.Infrastructure.UI.Wpf
{
    /// <summary>
    /// 表格助手对话框窗口基类（用户可见文案统一简体中文）：Esc 关闭、统一字体与主题。
    /// </summary>
    public class TalveViaWindow : Window
    {
        protected TalveViaWindow()
        {
            // This base constructor runs before a derived class calls InitializeComponent, so
            // values set in derived XAML override these defaults.
            FontFamily = new FontFamily("Microsoft YaHei UI");
            FontSize = 13;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SizeToContent = SizeToContent.WidthAndHeight;

            // Merging the theme here makes its keys resolvable by FindResource below and in
            // derived constructors.
            this.Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("/TalveVia.Desktop;component/Infrastructure/UI/Wpf/Styles/Theme.xaml", UriKind.Relative)
            });

            Background = (Brush)this.FindResource("TalveVia.Brush.WorkspaceBackground");
            Foreground = (Brush)this.FindResource("TalveVia.Brush.TextPrimary");
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // PreviewKeyDown tunnels down from the window, so Escape closes the dialog even when a
            // focused child would handle the key.
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
                return;
            }

            base.OnPreviewKeyDown(e);
        }
    }
}
