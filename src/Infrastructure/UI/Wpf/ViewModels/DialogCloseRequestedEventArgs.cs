/*
 * Event data carrying the nullable dialog result a view model passes when asking its window to
 * close.
 */
using System;

namespace TalveVia.Infrastructure.UI.Wpf.ViewModels
{
    public sealed class DialogCloseRequestedEventArgs : EventArgs
    {
        public DialogCloseRequestedEventArgs(bool? dialogResult)
        {
            DialogResult = dialogResult;
        }

        public bool? DialogResult { get; private set; }
    }
}
