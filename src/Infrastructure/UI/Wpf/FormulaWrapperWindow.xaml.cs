/*
 * Dialog for formula wrapping options, built from defaults and the formula and value cell counts.
 * The view model reports the outcome through CloseRequested, which becomes DialogResult; callers
 * read Result afterwards.
 */
using System.Windows;
using TalveVia.Domain.ExcelTools;
using TalveVia.Infrastructure.UI.Wpf.ViewModels;

namespace TalveVia.Infrastructure.UI.Wpf
{
    public partial class FormulaWrapperWindow : TalveViaWindow
    {
        private readonly FormulaWrapperViewModel _viewModel;

        public FormulaWrapperWindow(FormulaWrapperOptions defaults, int formulaCellCount, int valueCellCount)
        {
            _viewModel = new FormulaWrapperViewModel(defaults, formulaCellCount, valueCellCount);
            _viewModel.CloseRequested += OnCloseRequested;
            // DataContext is set before InitializeComponent so bindings find the view model as the
            // XAML loads.
            DataContext = _viewModel;

            InitializeComponent();
        }

        public FormulaWrapperOptions Result => _viewModel.Result;

        private void OnCloseRequested(object sender, DialogCloseRequestedEventArgs e)
        {
            DialogResult = e.DialogResult;
        }
    }
}
