/*
 * Appends one line per failure to bootstrap.log in a TalveVia folder under the temp path. Each
 * line holds a round-trip timestamp, the operation and the full exception text.
 */
using System;
using System.IO;

namespace TalveVia.ComAddIn
{
    /// <summary>
    /// 仅供尚未能创建正式日志服务的启动边界使用；正常日志由 Serilog 服务统一输出。
    /// </summary>
    internal sealed class BootstrapLogger : IBootstrapLogger
    {
        public void Error(string operation, Exception exception)
        {
            string content = DateTimeOffset.Now.ToString("O") + " | " + operation + " | " + exception + Environment.NewLine;
            // Errors creating the folder or writing the file are swallowed, so Error never throws
            // to its caller.
            try
            {
                string directory = Path.Combine(Path.GetTempPath(), "TalveVia");
                Directory.CreateDirectory(directory);
                File.AppendAllText(Path.Combine(directory, "bootstrap.log"), content);
            }
            catch
            {
            }
        }
    }
}
