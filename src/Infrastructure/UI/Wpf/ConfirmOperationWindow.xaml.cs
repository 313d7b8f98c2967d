/*
 * Yes/no confirmation dialog with a title, a message and an optional caption. The button handlers
 * set DialogResult, which closes a window opened with ShowDialog and returns that value to the
 * caller.
 */
using System.Windows;
using System.Windows.Controls;

namespace TalveVia.Infrastructure.UI.Wpf
{
    public partial class ConfirmOperationWindow : TalveViaWindow
    {
        public ConfirmOperationWindow(string title, string message)
            : this(title, message, null)
        {
        }

        public ConfirmOperationWindow(string title, string message, string caption)
        {
            Title = title;
            InitializeComponent();
            MessageText.Text = message;

            // A null or empty caption leaves whatever CaptionText the XAML defines.
            if (!string.IsNullOrEmpty(caption))
            {
                CaptionText.Text = caption;
            }
        }

        private void OnConfirm(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
