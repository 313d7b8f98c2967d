/*
 * Shows a progress window for one workbook diagnosis run, with a stop button and a background
 * button that call actions supplied by the caller. Progress text flows from the caller through
 * UpdateMessage into the progress view model. A stop request is taken at most once: it disables
 * both buttons, shows a stopping message, runs the stop action, and blocks any later progress
 * text. If the user closes the window mid-run, the close is turned into a stop request and
 * cancelled. The caller ends the window through CompleteAndClose or CloseForShutdown.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using TalveVia.Abstractions;
using TalveVia.Infrastructure.UI.Wpf.ViewModels;

namespace TalveVia.Infrastructure.UI.Wpf
{
    public partial class WorkbookDiagnosticProgressWindow : TalveViaWindow
    {
        private readonly ProgressViewModel _viewModel;
        private readonly Action _stopAction;
        private readonly Action _backgroundAction;
        /// <summary>
        /// Set only by RequestStop and never cleared, so the stop action runs at most once.
        /// </summary>
        private bool _stopRequested;
        /// <summary>
        /// Set before Close by the caller-driven close methods, so OnClosing lets the close through
        /// instead of treating it as a stop request.
        /// </summary>
        private bool _finished;

        public WorkbookDiagnosticProgressWindow(
            string workbookName,
            Action stopAction,
            Action backgroundAction)
        {
            _viewModel = new ProgressViewModel(
                "正在诊断 Excel 文档",
                "准备诊断: " + (string.IsNullOrEmpty(workbookName) ? "(未命名)" : workbookName));
            _stopAction = stopAction;
            _backgroundAction = backgroundAction;
            DataContext = _viewModel;
            InitializeComponent();
        }

        public void UpdateMessage(string message)
        {
            // Once stopping, late progress reports are dropped so they cannot overwrite the
            // stopping message.
            if (_stopRequested) return;
            _viewModel.SetProgress(message);
        }

        public void UpdateMessage(string message, int current, int total)
        {
            if (_stopRequested) return;
            _viewModel.SetProgress(message, current, total);
        }

        public void CompleteAndClose()
        {
            _finished = true;
            Close();
        }

        public void CloseForShutdown()
        {
            _finished = true;
            Close();
        }

        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            RequestStop();
        }

        private void BackgroundButton_Click(object sender, RoutedEventArgs e)
        {
            _backgroundAction?.Invoke();
            // The run keeps going after this; the window is only minimized, not hidden or closed.
            WindowState = WindowState.Minimized;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (_finished || _stopRequested)
            {
                base.OnClosing(e);
                return;
            }

            // A user close during the run becomes a stop request and is cancelled. A second close
            // after that goes through, because _stopRequested is now true.
            RequestStop();
            e.Cancel = true;
        }

        private void RequestStop()
        {
            if (_stopRequested) return;
            // The flag is set before the stop action runs, so a reentrant stop or close returns at
            // the guard.
            _stopRequested = true;
            ShowStopping();
            _stopAction?.Invoke();
        }

        private void ShowStopping()
        {
            StopButton.IsEnabled = false;
            BackgroundButton.IsEnabled = false;
            _viewModel.SetProgress("正在停止诊断，请稍候...");
        }
    }
}
