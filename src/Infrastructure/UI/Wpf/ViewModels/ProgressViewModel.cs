/*
 * Bindable state for a progress window: title, message, a current/total pair and an indeterminate
 * flag, plus percentage and count texts derived from them. The SetProgress overloads update these
 * together. The message-only overload resets to indeterminate with both counts at zero. The
 * counted overload clamps negative counts to zero and treats a total of zero or less as
 * indeterminate.
 */
using TalveVia.Infrastructure.UI.Wpf.Base;

namespace TalveVia.Infrastructure.UI.Wpf.ViewModels
{
    public sealed class ProgressViewModel : ViewModelBase
    {
        private string _message;
        private int _current;
        private int _total;
        /// <summary>
        /// Starts indeterminate until a counted SetProgress supplies a positive total.
        /// </summary>
        private bool _isIndeterminate = true;

        public ProgressViewModel(string title, string message)
        {
            Title = title ?? string.Empty;
            _message = message ?? string.Empty;
        }

        public string Title { get; private set; }

        public string Message
        {
            get { return _message; }
            set { SetProperty(ref _message, value, "Message"); }
        }

        public int Current
        {
            get { return _current; }
            set
            {
                // The derived values read both Current and Total, so they are notified when either
                // one changes.
                if (SetProperty(ref _current, value, "Current"))
                {
                    OnPropertyChanged("ProgressText");
                    OnPropertyChanged("ProgressPercentageText");
                    OnPropertyChanged("ProgressValue");
                }
            }
        }

        public int Total
        {
            get { return _total; }
            set
            {
                if (SetProperty(ref _total, value, "Total"))
                {
                    OnPropertyChanged("ProgressText");
                    OnPropertyChanged("ProgressPercentageText");
                    OnPropertyChanged("ProgressValue");
                }
            }
        }

        public bool IsIndeterminate
        {
            get { return _isIndeterminate; }
            set { SetProperty(ref _isIndeterminate, value, "IsIndeterminate"); }
        }

        public double ProgressValue
        {
            // A total of zero or less gives 0 instead of dividing by zero; 3 of 8 gives 37.5.
            // Current is not capped, so it can exceed 100.
            get { return Total <= 0 ? 0 : Current * 100.0 / Total; }
        }

        public string ProgressText
        {
            get { return Total <= 0 ? string.Empty : Current + " / " + Total; }
        }

        public string ProgressPercentageText
        {
            // The "0" format rounds to a whole number, so 37.5 shows as "38%".
            get { return Total <= 0 ? string.Empty : ProgressValue.ToString("0") + "%"; }
        }

        public void SetProgress(string message)
        {
            Message = message;
            IsIndeterminate = true;
            Current = 0;
            Total = 0;
        }

        public void SetProgress(string message, int current, int total)
        {
            Message = message;
            // Negative inputs become 0, so a negative total also ends up indeterminate with empty
            // texts.
            IsIndeterminate = total <= 0;
            Current = current < 0 ? 0 : current;
            Total = total < 0 ? 0 : total;
        }
    }
}
