/*
 * Hosts the COM add-in manager view model and ties it to the window's lifetime. Loading starts
 * when the window is shown, and pending loading is cancelled when it closes. The view model closes
 * the window by raising CloseRequested. It asks for removal confirmation through ConfirmRemoval,
 * which it receives as a callback.
 */
using System.Windows;
using TalveVia.Application.AddIns;
using TalveVia.Infrastructure.UI.Wpf.ViewModels;

namespace TalveVia.Infrastructure.UI.Wpf
{
    public partial class ComAddInManagerWindow : TalveViaWindow
    {
        public ComAddInManagerWindow(IComAddInManagementService service)
        {
            InitializeComponent();

            var viewModel = new ComAddInManagerViewModel(service, ConfirmRemoval);
            viewModel.CloseRequested += ViewModel_CloseRequested;
            DataContext = viewModel;
            Loaded += Window_Loaded;
            Closed += Window_Closed;
        }

        /// <summary>
        /// The event signature forces async void, so an exception from RefreshAsync surfaces on the
        /// dispatcher rather than to a caller.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is ComAddInManagerViewModel viewModel)
            {
                await viewModel.RefreshAsync();
            }
        }

        private void Window_Closed(object sender, System.EventArgs e)
        {
            if (DataContext is ComAddInManagerViewModel viewModel)
            {
                viewModel.CancelLoading();
            }
        }

        private void ViewModel_CloseRequested(object sender, System.EventArgs e)
        {
            Close();
        }

        private bool ConfirmRemoval(ComAddInRowViewModel item)
        {
            // File add-ins are identified by path and registered ones by ProgID, so both the
            // wording and the identity label switch on IsFileAddIn.
            string type = item.IsFileAddIn
                ? "当前用户 Excel 文件加载项引用"
                : "当前用户 Excel Addins 注册项";
            string identityLabel = item.IsFileAddIn ? "文件路径：" : "ProgID：";
            string message = "将永久删除“" + item.DisplayName + "”的" + type + "。" +
                System.Environment.NewLine +
                System.Environment.NewLine +
                identityLabel + item.Identity +
                System.Environment.NewLine +
                System.Environment.NewLine +
                "此操作不会删除插件文件" + (item.IsFileAddIn ? "。" : "或 COM 类注册。") +
                "是否继续？";

            // The default result is No, so pressing Enter without choosing keeps the entry; only
            // Yes returns true, and passing this window as owner keeps the box above it.
            return MessageBox.Show(
                this,
                message,
                "确认清理失效加载项",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) == MessageBoxResult.Yes;
        }
    }
}
