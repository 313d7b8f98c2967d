/*
 * Collects workbook paths and a worksheet locator (a position counted from 1, or a name) for
 * merging books. Files arrive through the injected picker or AddFiles and are deduplicated without
 * regard to case. Every edit to the list or the locator inputs runs UpdateValidation, which sets
 * ValidationMessage and asks WPF to requery commands. MergeCommand is enabled only while that
 * message is empty. Merge builds MergeBooksOptions into Result and raises CloseRequested(true).
 * Cancel raises it with false and leaves Result null.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using TalveVia.Abstractions;
using TalveVia.Domain.ExcelTools;
using TalveVia.Infrastructure.UI.Wpf.Base;

namespace TalveVia.Infrastructure.UI.Wpf.ViewModels
{
    public sealed class MergeBooksViewModel : ViewModelBase
    {
        private readonly IExcelFilePicker _filePicker;
        private string _validationMessage;
        private string _selectedFilePath;
        /// <summary>
        /// Defaults to position "1", so validation passes as soon as one file is present.
        /// </summary>
        private bool _isLocateByPosition = true;
        private string _worksheetPositionText = "1";
        private string _worksheetName = string.Empty;
        /// <summary>
        /// Starts true to match the empty collection.
        /// </summary>
        private bool _isFileListEmpty = true;

        public MergeBooksViewModel(IExcelFilePicker filePicker)
        {
            if (filePicker == null) throw new ArgumentNullException("filePicker");

            _filePicker = filePicker;
            FilePaths = new ObservableCollection<string>();
            SelectFilesCommand = new RelayCommand(SelectFiles);
            RemoveSelectedCommand = new RelayCommand(RemoveSelected, CanRemoveSelected);
            ClearFilesCommand = new RelayCommand(ClearFiles, CanClearFiles);
            MergeCommand = new RelayCommand(Merge, CanMerge);
            CancelCommand = new RelayCommand(Cancel);
            // Run once so the "select files" message shows and MergeCommand starts disabled.
            UpdateValidation();
        }

        public event EventHandler<DialogCloseRequestedEventArgs> CloseRequested;

        public ObservableCollection<string> FilePaths { get; private set; }

        public ICommand SelectFilesCommand { get; private set; }

        public ICommand RemoveSelectedCommand { get; private set; }

        public ICommand ClearFilesCommand { get; private set; }

        public ICommand MergeCommand { get; private set; }

        public ICommand CancelCommand { get; private set; }

        public bool IsLocateByPosition
        {
            get { return _isLocateByPosition; }
            set
            {
                // IsLocateByName is derived from the same field, so both are notified along with
                // revalidation.
                if (SetProperty(ref _isLocateByPosition, value, "IsLocateByPosition"))
                {
                    OnPropertyChanged("IsLocateByName");
                    UpdateValidation();
                }
            }
        }

        public bool IsLocateByName
        {
            get { return !_isLocateByPosition; }
            // A false assignment is ignored; only setting this side true switches mode, so two
            // opposing bindings cannot undo each other.
            set { if (value) IsLocateByPosition = false; }
        }

        public string WorksheetPositionText
        {
            get { return _worksheetPositionText; }
            set { if (SetProperty(ref _worksheetPositionText, value, "WorksheetPositionText")) UpdateValidation(); }
        }

        public string WorksheetName
        {
            get { return _worksheetName; }
            set { if (SetProperty(ref _worksheetName, value, "WorksheetName")) UpdateValidation(); }
        }

        public string SelectedFilePath
        {
            get { return _selectedFilePath; }
            // Requery so RemoveSelectedCommand re-evaluates CanRemoveSelected for the new
            // selection.
            set { if (SetProperty(ref _selectedFilePath, value, "SelectedFilePath")) CommandManager.InvalidateRequerySuggested(); }
        }

        public string FileCountText
        {
            get { return "已选择 " + FilePaths.Count.ToString(CultureInfo.InvariantCulture) + " 个文件"; }
        }

        public bool IsFileListEmpty
        {
            get { return _isFileListEmpty; }
            private set { SetProperty(ref _isFileListEmpty, value, "IsFileListEmpty"); }
        }

        public string ValidationMessage
        {
            get { return _validationMessage; }
            private set { SetProperty(ref _validationMessage, value, "ValidationMessage"); }
        }

        public MergeBooksOptions Result { get; private set; }

        private void SelectFiles()
        {
            string[] files;
            if (!_filePicker.TryPickExcelFiles(out files)) return;
            AddFiles(files);
        }

        public void AddFiles(IEnumerable<string> filePaths)
        {
            // Seeding the set with the current list makes duplicates, both existing ones and
            // repeats within the input, drop out; "C:\a.xlsx" and "c:\A.XLSX" count as one. A null
            // filePaths throws from Where.
            var existing = new HashSet<string>(FilePaths, StringComparer.OrdinalIgnoreCase);
            foreach (var path in filePaths.Where(path => !string.IsNullOrWhiteSpace(path)))
            {
                if (!existing.Add(path)) continue;
                FilePaths.Add(path);
            }
            // Refreshed even when nothing was added, which is harmless.
            OnPropertyChanged("FileCountText");
            IsFileListEmpty = FilePaths.Count == 0;
            UpdateValidation();
        }

        private bool CanRemoveSelected()
        {
            return !string.IsNullOrEmpty(SelectedFilePath);
        }

        private void RemoveSelected()
        {
            // Collection.Remove uses default case-sensitive equality and returns false when the
            // path is absent, in which case nothing else changes.
            if (FilePaths.Remove(SelectedFilePath))
            {
                SelectedFilePath = null;
                OnPropertyChanged("FileCountText");
                IsFileListEmpty = FilePaths.Count == 0;
                UpdateValidation();
            }
        }

        private bool CanClearFiles()
        {
            return FilePaths.Count > 0;
        }

        private void ClearFiles()
        {
            FilePaths.Clear();
            SelectedFilePath = null;
            OnPropertyChanged("FileCountText");
            IsFileListEmpty = true;
            UpdateValidation();
        }

        private bool CanMerge()
        {
            return string.IsNullOrEmpty(ValidationMessage);
        }

        private void Merge()
        {
            int position;
            // NumberStyles.None rejects signs, spaces and group separators, matching
            // IsValidWorksheetPosition. The parse result is ignored, and text that does not parse
            // leaves position at 0, as in name mode with unparsable text.
            int.TryParse(WorksheetPositionText, NumberStyles.None, CultureInfo.InvariantCulture, out position);
            Result = new MergeBooksOptions(
                FilePaths.ToArray(),
                IsLocateByPosition ? MergeWorksheetLocator.Position : MergeWorksheetLocator.Name,
                position,
                WorksheetName.Trim());
            RequestClose(true);
        }

        private void Cancel()
        {
            RequestClose(false);
        }

        private void UpdateValidation()
        {
            // Checks run in order and the first failure wins, so an empty list masks locator
            // errors.
            if (FilePaths.Count == 0)
            {
                ValidationMessage = "请先选择至少一个 Excel 文件。";
            }
            else if (IsLocateByPosition && !IsValidWorksheetPosition())
            {
                ValidationMessage = "工作表位置请输入大于 0 的整数。";
            }
            else if (IsLocateByName && string.IsNullOrWhiteSpace(WorksheetName))
            {
                ValidationMessage = "请输入要合并的工作表名称。";
            }
            else
            {
                ValidationMessage = string.Empty;
            }
            // Re-evaluates CanMerge and the other command guards after any state change.
            CommandManager.InvalidateRequerySuggested();
        }

        private bool IsValidWorksheetPosition()
        {
            int position;
            // "0" parses but fails the > 0 test; "3" passes; "1,000" and "+2" fail to parse under
            // NumberStyles.None.
            return int.TryParse(WorksheetPositionText, NumberStyles.None, CultureInfo.InvariantCulture, out position) &&
                position > 0;
        }

        private void RequestClose(bool? dialogResult)
        {
            var handler = CloseRequested;
            if (handler != null) handler(this, new DialogCloseRequestedEventArgs(dialogResult));
        }
    }
}
