using System;
using System.Windows.Threading;
using TalveVia.Abstractions;

namespace TalveVia.Infrastructure.UI.Wpf
{
    /// <summary>
    /// Queues work on the dispatcher of Excel's UI thread, the thread that created the add-in.
    /// </summary>
    public sealed class WpfUiDispatcher : IExcelUiDispatcher
    {
        private readonly Dispatcher _dispatcher;

        public WpfUiDispatcher(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        }

        public void BeginInvoke(Action action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));

            DispatcherOperation operation = _dispatcher.BeginInvoke(DispatcherPriority.Normal, action);
            // A dispatcher that has shut down drops the action without throwing. Callers clean up
            // only when BeginInvoke throws, so an undelivered action is reported that way.
            if (operation.Status == DispatcherOperationStatus.Aborted)
            {
                throw new InvalidOperationException("Excel UI 线程已停止处理消息，操作未能投递。");
            }
        }
    }
}
