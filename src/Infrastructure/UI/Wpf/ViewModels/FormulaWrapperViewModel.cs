/*
 * Backs a dialog that wraps selected cells with a prefix and suffix. The dialog receives formula
 * and value cell counts from an earlier scan, and those counts stay fixed afterwards. Two mutually
 * exclusive flags narrow the scope, and each flag change recomputes ScanStatusText and CanExecute.
 * Preview runs the current prefix and suffix through FormulaWrapperPolicy on the sample "=A1+B1".
 * Add or Clear records the operation and then raises CloseRequested with true. The caller then
 * reads Result, which bundles prefix, suffix, operation and scope.
 */
using System;
using System.Globalization;
using System.Windows.Input;
using TalveVia.Domain.ExcelTools;
using TalveVia.Infrastructure.UI.Wpf.Base;

namespace TalveVia.Infrastructure.UI.Wpf.ViewModels
{
    public sealed class FormulaWrapperViewModel : ViewModelBase
    {
        private string _wrapperPrefix;
        private string _wrapperSuffix;
        private FormulaWrapperOperation _operation;
        private bool _wrapFormulasOnly;
        private bool _wrapValuesOnly;

        public FormulaWrapperViewModel(FormulaWrapperOptions defaults, int formulaCellCount, int valueCellCount)
        {
            // With null defaults both parts start empty; scope starts as All because both flags
            // are false.
            _wrapperPrefix = defaults != null ? defaults.WrapperPrefix : string.Empty;
            _wrapperSuffix = defaults != null ? defaults.WrapperSuffix : string.Empty;
            FormulaCellCount = formulaCellCount;
            ValueCellCount = valueCellCount;
            // Computed once here because the counts never change after construction.
            UpdateScanStatusText();
            AddCommand = new RelayCommand(Add);
            ClearCommand = new RelayCommand(Clear);
        }

        public event EventHandler<DialogCloseRequestedEventArgs> CloseRequested;

        public int FormulaCellCount { get; private set; }

        public int ValueCellCount { get; private set; }

        public bool WrapFormulasOnly
        {
            get { return _wrapFormulasOnly; }
            set
            {
                if (_wrapFormulasOnly == value) return;
                _wrapFormulasOnly = value;
                OnPropertyChanged("WrapFormulasOnly");
                if (value)
                {
                    // Writing the other field directly, rather than through its setter, avoids
                    // re-entering the setter. Setting a flag to false leaves the other alone, so
                    // both false means All.
                    _wrapValuesOnly = false;
                    OnPropertyChanged("WrapValuesOnly");
                }
                UpdateStatus();
            }
        }

        public bool WrapValuesOnly
        {
            get { return _wrapValuesOnly; }
            set
            {
                if (_wrapValuesOnly == value) return;
                _wrapValuesOnly = value;
                OnPropertyChanged("WrapValuesOnly");
                if (value)
                {
                    _wrapFormulasOnly = false;
                    OnPropertyChanged("WrapFormulasOnly");
                }
                UpdateStatus();
            }
        }

        public bool CanExecute
        {
            get
            {
                // Enabled only when the chosen scope has cells, e.g. 0 formulas and 5 values with
                // formulas-only gives false.
                if (_wrapFormulasOnly) return FormulaCellCount > 0;
                if (_wrapValuesOnly) return ValueCellCount > 0;
                return FormulaCellCount + ValueCellCount > 0;
            }
        }

        public string ScanStatusText { get; private set; }

        private void UpdateStatus()
        {
            UpdateScanStatusText();
            OnPropertyChanged("CanExecute");
        }

        private void UpdateScanStatusText()
        {
            var contentCellCount = FormulaCellCount + ValueCellCount;
            // Example: 3 formulas and 2 values with no flag give "已选中5个单元格，其中3个公式、2个值".
            if (contentCellCount == 0)
            {
                ScanStatusText = "当前没有选中包含内容的单元格";
            }
            else if (_wrapFormulasOnly)
            {
                ScanStatusText = "已选中" + FormulaCellCount.ToString(CultureInfo.InvariantCulture) + "个公式";
            }
            else if (_wrapValuesOnly)
            {
                ScanStatusText = "已选中" + ValueCellCount.ToString(CultureInfo.InvariantCulture) + "个值";
            }
            else
            {
                ScanStatusText = "已选中" + contentCellCount.ToString(CultureInfo.InvariantCulture) +
                    "个单元格，其中" + FormulaCellCount.ToString(CultureInfo.InvariantCulture) +
                    "个公式、" + ValueCellCount.ToString(CultureInfo.InvariantCulture) + "个值";
            }

            OnPropertyChanged("ScanStatusText");
        }

        public string WrapperPrefix
        {
            get { return _wrapperPrefix; }
            // Preview depends on both parts, so it is notified whenever either one changes.
            set { if (SetProperty(ref _wrapperPrefix, value, "WrapperPrefix")) OnPropertyChanged("Preview"); }
        }

        public string WrapperSuffix
        {
            get { return _wrapperSuffix; }
            set { if (SetProperty(ref _wrapperSuffix, value, "WrapperSuffix")) OnPropertyChanged("Preview"); }
        }

        public string Preview
        {
            get { return FormulaWrapperPolicy.Apply("=A1+B1", new FormulaWrapperOptions(WrapperPrefix, WrapperSuffix)); }
        }

        public FormulaWrapperOptions Result
        {
            // _operation holds its default until Add or Clear sets it, so Result is meaningful
            // only after CloseRequested.
            get { return new FormulaWrapperOptions(WrapperPrefix, WrapperSuffix, _operation, CurrentScope); }
        }

        private FormulaWrapperScope CurrentScope
        {
            get
            {
                if (_wrapFormulasOnly) return FormulaWrapperScope.FormulasOnly;
                if (_wrapValuesOnly) return FormulaWrapperScope.ValuesOnly;
                return FormulaWrapperScope.All;
            }
        }

        public ICommand AddCommand { get; private set; }

        public ICommand ClearCommand { get; private set; }

        private void Add()
        {
            // The operation is set before closing so close handlers that read Result see it.
            _operation = FormulaWrapperOperation.Apply;
            RequestClose(true);
        }

        private void Clear()
        {
            _operation = FormulaWrapperOperation.Clear;
            RequestClose(true);
        }

        private void RequestClose(bool? dialogResult)
        {
            // Copying the delegate to a local keeps the null check and the call on the same
            // instance.
            var handler = CloseRequested;
            if (handler != null) handler(this, new DialogCloseRequestedEventArgs(dialogResult));
        }
    }
}
