/*
 * Backs the add-in manager window: it loads COM and file add-ins as row view models, tracks
 * selection and unsaved edits, and turns the Save and Remove commands into service calls. Each
 * change that succeeds ends in RefreshAsync, which rebuilds the rows. Every refresh owns a
 * cancellation token source; cancelling it marks that run as superseded, so its result and
 * messages are dropped. IsLoading gates HasChanges and CanRemoveSelected and raises both
 * notifications whenever it flips.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using TalveVia.Application.AddIns;
using TalveVia.Infrastructure.UI.Wpf.Base;

namespace TalveVia.Infrastructure.UI.Wpf.ViewModels
{
    /// <summary>
    /// State of the add-in manager: the COM and file add-in rows, saving the changed rows and
    /// removing invalid registrations. Every change re-reads the catalog, so the rows always show
    /// what the registry and Excel report.
    /// </summary>
    public sealed class ComAddInManagerViewModel : ViewModelBase
    {
        private readonly IComAddInManagementService _service;
        /// <summary>
        /// Asked before every removal; false ends the removal with no service call.
        /// </summary>
        private readonly Func<ComAddInRowViewModel, bool> _confirmRemoval;
        /// <summary>
        /// Source of the refresh currently counted as in flight; null when none is.
        /// </summary>
        private CancellationTokenSource _loadingCts;
        private ComAddInRowViewModel _selectedAddIn;
        private string _statusText = string.Empty;
        private bool _isLoading;

        public ComAddInManagerViewModel(IComAddInManagementService service, Func<ComAddInRowViewModel, bool> confirmRemoval)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));
            _confirmRemoval = confirmRemoval ?? throw new ArgumentNullException(nameof(confirmRemoval));
            AddIns = new ObservableCollection<ComAddInRowViewModel>();
            RefreshCommand = new RelayCommand(async () => await RefreshAsync());
            // Save and RemoveSelected are async void, so executing these commands returns before
            // the service calls and the reload finish.
            SaveCommand = new RelayCommand(Save);
            RemoveCommand = new RelayCommand(RemoveSelected);
            CloseCommand = new RelayCommand(() => CloseRequested?.Invoke(this, EventArgs.Empty));
        }

        public event EventHandler CloseRequested;

        /// <summary>COM add-ins first, then file add-ins, in catalog order.</summary>
        public ObservableCollection<ComAddInRowViewModel> AddIns { get; private set; }

        public ICommand RefreshCommand { get; private set; }

        public ICommand SaveCommand { get; private set; }

        public ICommand RemoveCommand { get; private set; }

        public ICommand CloseCommand { get; private set; }

        public ComAddInRowViewModel SelectedAddIn
        {
            get { return _selectedAddIn; }
            // CanRemoveSelected depends on the selection, so its notification is raised whenever
            // the selection actually changes.
            set { if (SetProperty(ref _selectedAddIn, value, "SelectedAddIn")) OnPropertyChanged("CanRemoveSelected"); }
        }

        public bool CanRemoveSelected
        {
            get { return !_isLoading && _selectedAddIn != null && _selectedAddIn.CanRemoveRegistration; }
        }

        /// <summary>True while any row holds a choice that differs from the stored state.</summary>
        public bool HasChanges
        {
            get { return !_isLoading && AddIns.Any(row => row.IsDirty); }
        }

        public bool IsLoading
        {
            get { return _isLoading; }
            private set
            {
                if (SetProperty(ref _isLoading, value, "IsLoading"))
                {
                    OnPropertyChanged("HasChanges");
                    OnPropertyChanged("CanRemoveSelected");
                }
            }
        }

        public string StatusText
        {
            get { return _statusText; }
            private set { SetProperty(ref _statusText, value, "StatusText"); }
        }

        /// <summary>
        /// Replaces the rows with a fresh catalog. A refresh started meanwhile, or CancelLoading,
        /// discards this one's result; a failed read keeps the old rows and shows the reason.
        /// </summary>
        public async Task RefreshAsync()
        {
            // Cancelling the earlier run first makes its continuation see its own cancelled token
            // and leave the rows alone.
            CancelLoading();
            var cts = new CancellationTokenSource();
            _loadingCts = cts;
            IsLoading = true;
            try
            {
                var catalog = await _service.LoadCatalogAsync(new Progress<string>(message =>
                {
                    // Messages from a cancelled run are dropped, so a superseded refresh cannot
                    // overwrite the status of the current one.
                    if (!cts.IsCancellationRequested) StatusText = message;
                }), cts.Token);
                // Checked after the await because CancelLoading or a newer refresh may have
                // cancelled this run while the catalog loaded, even when the service returned
                // normally.
                if (cts.IsCancellationRequested) return;

                // Handlers come off the old rows before they are cleared, so discarded rows no
                // longer raise HasChanges.
                foreach (var row in AddIns) row.Changed -= Row_Changed;
                AddIns.Clear();
                foreach (var row in catalog.ComAddIns.Select(info => new ComAddInRowViewModel(info))
                    .Concat(catalog.FileAddIns.Select(info => new ComAddInRowViewModel(info))))
                {
                    row.Changed += Row_Changed;
                    AddIns.Add(row);
                }
                SelectedAddIn = null;
                StatusText = "共 " + catalog.ComAddIns.Count.ToString(CultureInfo.InvariantCulture) +
                    " 个 COM 加载项、" + catalog.FileAddIns.Count.ToString(CultureInfo.InvariantCulture) + " 个文件加载项。";
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                // A failure is shown only for the run that is still current; a cancelled run's
                // error stays hidden.
                if (!cts.IsCancellationRequested) StatusText = "读取加载项失败：" + exception.Message;
            }
            finally
            {
                // Only the latest refresh clears the loading state.
                if (ReferenceEquals(_loadingCts, cts))
                {
                    // When CancelLoading or a newer refresh has replaced the field, this older run
                    // leaves IsLoading to them: CancelLoading has already set it false and a newer
                    // run still needs it true.
                    _loadingCts = null;
                    IsLoading = false;
                }
                cts.Dispose();
            }
        }

        public void CancelLoading()
        {
            var cts = _loadingCts;
            if (cts == null) return;
            // The field is cleared before Cancel so the cancelled run's finally block sees it is
            // no longer current.
            _loadingCts = null;
            cts.Cancel();
            IsLoading = false;
        }

        private void Row_Changed(object sender, EventArgs e)
        {
            OnPropertyChanged("HasChanges");
        }

        /// <summary>
        /// Saves each changed row on its own, so one refused row does not hold back the others,
        /// then reloads the catalog. The first failure is shown after the reload.
        /// </summary>
        private async void Save()
        {
            string failure = null;
            foreach (var row in AddIns.Where(item => item.IsDirty).ToArray())
            {
                try
                {
                    if (row.IsFileAddIn)
                    {
                        // A selected value of 1 installs the file add-in; any other value,
                        // including none, uninstalls it.
                        _service.SetFileAddInInstalled(row.Identity, row.SelectedUserLoadBehavior == 1);
                    }
                    else if (row.SelectedUserLoadBehavior.HasValue)
                    {
                        _service.SetLoadBehavior(row.Identity, row.SelectedUserLoadBehavior.Value);
                    }
                    else
                    {
                        // No user value means the installed default applies again.
                        _service.RestoreInstalledDefault(row.Identity);
                    }
                }
                catch (Exception exception)
                {
                    // Only the first failure is kept, but later failures are still caught so every
                    // remaining dirty row is attempted.
                    if (failure == null) failure = "“" + row.DisplayName + "”保存失败：" + exception.Message;
                }
            }

            // The failure is shown after the reload because RefreshAsync sets the status to the
            // counts; a save failure also replaces any reload message.
            await RefreshAsync();
            if (failure != null) StatusText = failure;
        }

        private async void RemoveSelected()
        {
            var row = SelectedAddIn;
            // The confirmation is asked only for a selected, removable row; declining returns
            // without a service call.
            if (row == null || !row.CanRemoveRegistration || !_confirmRemoval(row)) return;
            try
            {
                if (row.IsFileAddIn)
                {
                    _service.RemoveMissingFileAddInRegistration(row.Identity);
                }
                else
                {
                    _service.RemoveInvalidUserRegistration(row.Identity);
                }
            }
            catch (Exception exception)
            {
                // A failed removal returns without reloading, so the rows stay as they were and
                // this message stays visible.
                StatusText = "“" + row.DisplayName + "”清理失败：" + exception.Message;
                return;
            }

            await RefreshAsync();
        }
    }
}
