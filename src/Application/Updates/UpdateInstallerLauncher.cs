/*
 * Starts a downloaded installer through the shell with elevation requested and reports the result
 * as a bool plus a user message. TryLaunch checks that the file exists and starts it in its own
 * folder with an auto-update argument. It tells a declined elevation prompt apart from other start
 * errors by the native error code, and it does not wait for the installer to finish.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using TalveVia.Abstractions;

namespace TalveVia.Application.Updates
{
    /// <summary>
    /// Launches the verified installer elevated. Excel is NOT closed here — the UI asks the user,
    /// and the installer waits for Excel to close.
    /// </summary>
    public sealed class UpdateInstallerLauncher
    {
        /// <summary>
        /// Compared with Win32Exception.NativeErrorCode to recognise the cancelled case.
        /// </summary>
        private const int ErrorCancelled = 1223;

        private readonly ILogService _logService;

        public UpdateInstallerLauncher(ILogService logService)
        {
            _logService = logService ?? throw new ArgumentNullException(nameof(logService));
        }

        /// <summary>
        /// On success message is null; on any failure the result is false and message holds text
        /// for the user.
        /// </summary>
        public bool TryLaunch(string installerPath, string versionText, out string message)
        {
            if (String.IsNullOrWhiteSpace(installerPath) || !File.Exists(installerPath))
            {
                message = "更新安装包不存在，无法启动安装。";
                _logService.Error("更新安装包不存在", null, new Dictionary<string, object>
                {
                    { "InstallerPath", installerPath },
                });
                return false;
            }

            try
            {
                // The "runas" verb needs UseShellExecute and asks the shell to start the installer
                // elevated.
                var startInfo = new ProcessStartInfo
                {
                    FileName = installerPath,
                    Arguments = "/AutoUpdate=1",
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory = Path.GetDirectoryName(installerPath),
                };

                // The Process object is disposed at once without waiting; Start may return null,
                // which a using statement accepts.
                using (Process.Start(startInfo))
                {
                }

                _logService.Info("已启动更新安装程序 | Version=" + versionText + " | Path=" + installerPath);
                message = null;
                return true;
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
            {
                // User declined the UAC prompt.
                _logService.Info("用户拒绝 UAC 授权，未启动更新安装程序");
                message = "已取消更新安装。";
                return false;
            }
            catch (Exception ex)
            {
                _logService.Error("启动更新安装程序失败", ex, new Dictionary<string, object>
                {
                    { "InstallerPath", installerPath },
                    { "Version", versionText },
                });
                message = "无法启动更新安装程序，请稍后手动运行下载的安装包。";
                return false;
            }
        }
    }
}
