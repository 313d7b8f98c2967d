/*
 * Dialog for choosing workbooks to merge, which takes files through the view model's picker or by
 * drag and drop. A drag is accepted only if every path is an existing Excel file. The feedback
 * highlights the overlay while the list is empty, and the list box otherwise. Invalid drags and
 * leaving the window restore the brushes and texts captured at construction. A drop resets them
 * before passing the paths to AddFiles.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using TalveVia.Abstractions;
using TalveVia.Domain.ExcelTools;
using TalveVia.Infrastructure.UI.Wpf.ViewModels;

namespace TalveVia.Infrastructure.UI.Wpf
{
    public partial class MergeBooksWindow : TalveViaWindow
    {
        private const string DefaultDropHintText = "可拖入多个 Excel 文件（.xlsx、.xlsm、.xltx、.xltm、.xlsb、.xls）";
        private const string DefaultOverlayText = "将 Excel 文件拖到此处快速添加";
        private const string RejectedDropHintText = "仅支持 Excel 文件（.xlsx、.xlsm、.xltx、.xltm、.xlsb、.xls），不支持文件夹";

        private readonly MergeBooksViewModel _viewModel;
        private readonly Brush _listIdleBorderBrush;
        private readonly Brush _listIdleBackground;
        private readonly Brush _listActiveBorderBrush;
        private readonly Brush _listActiveBackground;
        private readonly Brush _overlayIdleStroke;
        private readonly Brush _overlayIdleFill;
        private readonly Brush _overlayActiveStroke;
        private readonly Brush _overlayActiveFill;

        public MergeBooksWindow(IExcelFilePicker filePicker)
        {
            _viewModel = new MergeBooksViewModel(filePicker);
            _viewModel.CloseRequested += OnCloseRequested;
            DataContext = _viewModel;

            InitializeComponent();
            // The idle brushes are captured after InitializeComponent so a reset restores the XAML
            // values. The active brushes come from the theme merged by TalveViaWindow.
            _listIdleBorderBrush = FileListBox.BorderBrush;
            _listIdleBackground = FileListBox.Background;
            _overlayIdleStroke = DropZoneOverlayRect.Stroke;
            _overlayIdleFill = DropZoneOverlayRect.Fill;
            // These keys must exist in the merged theme, or FindResource throws and the window
            // cannot be constructed.
            _listActiveBorderBrush = (Brush)FindResource("TalveVia.Brush.Accent");
            _listActiveBackground = (Brush)FindResource("TalveVia.Brush.AccentSubtle");
            _overlayActiveStroke = _listActiveBorderBrush;
            _overlayActiveFill = _listActiveBackground;
        }

        public MergeBooksOptions Result => _viewModel.Result;

        private void OnCloseRequested(object sender, DialogCloseRequestedEventArgs e)
        {
            DialogResult = e.DialogResult;
        }

        private void Window_DragOver(object sender, DragEventArgs e)
        {
            string[] paths = ExcelFileDrop.GetFileDropPaths(e.Data);
            // One folder or non-Excel file rejects the whole drag, e.g. two .xlsx files plus a
            // .txt file gives DragDropEffects.None.
            bool allValid = paths != null && paths.Length > 0 &&
                Enumerable.All(paths, ExcelFileDrop.IsExcelFilePath);

            e.Effects = allValid ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
            UpdateDropVisuals(allValid, paths);
        }

        private void Window_DragLeave(object sender, DragEventArgs e)
        {
            Point position = e.GetPosition(this);
            // DragLeave also reaches the window as the pointer crosses between child elements.
            // Resetting only when the point lies outside 0..ActualWidth or 0..ActualHeight keeps
            // the highlight while the drag stays inside.
            if (position.X < 0 || position.Y < 0 || position.X >= ActualWidth || position.Y >= ActualHeight)
            {
                ResetDropVisuals();
            }
        }

        private void Window_Drop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            // Visuals are reset before validation so a rejected drop does not leave the highlight
            // behind.
            ResetDropVisuals();

            string[] paths = ExcelFileDrop.GetFileDropPaths(e.Data);
            // Validation repeats here because the result computed in DragOver is not stored.
            if (paths == null || paths.Length == 0 || !Enumerable.All(paths, ExcelFileDrop.IsExcelFilePath))
            {
                return;
            }

            _viewModel.AddFiles(paths);
        }

        private void UpdateDropVisuals(bool allValid, string[] paths)
        {
            if (!allValid)
            {
                FileListBox.BorderBrush = _listIdleBorderBrush;
                FileListBox.Background = _listIdleBackground;
                DropZoneOverlayRect.Stroke = _overlayIdleStroke;
                DropZoneOverlayRect.Fill = _overlayIdleFill;
                DropZoneOverlayText.Text = DefaultOverlayText;
                // An empty payload keeps the default hint, while a payload with rejected paths
                // switches to the hint that lists supported formats and excludes folders.
                DropHintText.Text = paths == null || paths.Length == 0
                    ? DefaultDropHintText
                    : RejectedDropHintText;
                return;
            }

            if (_viewModel.IsFileListEmpty)
            {
                DropZoneOverlayRect.Stroke = _overlayActiveStroke;
                DropZoneOverlayRect.Fill = _overlayActiveFill;
                // The text names a single file or counts several, e.g. three paths give 松开以添加这 3
                // 个文件; the invariant culture fixes the number format.
                DropZoneOverlayText.Text = paths.Length == 1
                    ? "松开以添加：" + Path.GetFileName(paths[0])
                    : "松开以添加这 " + paths.Length.ToString(CultureInfo.InvariantCulture) + " 个文件";
                return;
            }

            // With entries already listed, the list box and the hint line carry the feedback
            // instead of the overlay.
            FileListBox.BorderBrush = _listActiveBorderBrush;
            FileListBox.Background = _listActiveBackground;
            DropHintText.Text = paths.Length == 1
                ? "松开以添加：" + Path.GetFileName(paths[0])
                : "松开以添加这 " + paths.Length.ToString(CultureInfo.InvariantCulture) + " 个文件";
        }

        private void ResetDropVisuals()
        {
            FileListBox.BorderBrush = _listIdleBorderBrush;
            FileListBox.Background = _listIdleBackground;
            DropZoneOverlayRect.Stroke = _overlayIdleStroke;
            DropZoneOverlayRect.Fill = _overlayIdleFill;
            DropZoneOverlayText.Text = DefaultOverlayText;
            DropHintText.Text = DefaultDropHintText;
        }
    }
}
