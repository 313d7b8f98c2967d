/*
 * Shows modal message boxes at three severities. After each box closes, it logs how long the call
 * blocked, but only when a log service was supplied. The public methods differ only in default
 * title, icon and the method tag passed to Show.
 */
using System.Diagnostics;
using TalveVia.Abstractions;

namespace TalveVia.Infrastructure.UI
{
    /// <summary>
    /// Windows 系统用户消息提示服务。
    /// </summary>
    public class WindowsUserNotifier : IUserNotifier
    {
        private readonly ILogService _logService;

        /// <summary>
        /// With this constructor _logService stays null, so Show skips logging.
        /// </summary>
        public WindowsUserNotifier()
        {
        }

        public WindowsUserNotifier(ILogService logService)
        {
            _logService = logService;
        }

        public void Info(string message, string title = "提示")
        {
            Show(message, title, System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Information, "Info");
        }

        public void Warn(string message, string title = "警告")
        {
            Show(message, title, System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Warning, "Warn");
        }

        public void Error(string message, string title = "错误")
        {
            Show(message, title, System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Error, "Error");
        }

        private void Show(
            string message,
            string title,
            System.Windows.Forms.MessageBoxButtons buttons,
            System.Windows.Forms.MessageBoxIcon icon,
            string method)
        {
            // MessageBox.Show blocks until the box is dismissed, so the elapsed time covers the
            // user's reading and clicking, not only display.
            var stopwatch = Stopwatch.StartNew();
            System.Windows.Forms.MessageBox.Show(message, title, buttons, icon);
            stopwatch.Stop();

            if (_logService != null)
            {
                _logService.Info(
                    "用户通知弹窗已关闭 | 方法=" + method +
                    " 调用耗时=" + stopwatch.ElapsedMilliseconds + "ms（含等待用户点击时间）",
                    null);
            }
        }
    }
}
