/*
 * Works out the installed product version and logs why it falls back when the file version cannot
 * be used.
 */
using System;
using System.Diagnostics;
using TalveVia.Abstractions;

namespace TalveVia.ComAddIn.Updates
{
    internal static class LocalProductVersion
    {
        /// <summary>
        /// 读取已安装载荷的产品版本。优先读取 FileVersion，
        /// 缺失或无效时回退到程序集版本。
        /// </summary>
        public static Version Read(ILogService logService)
        {
            try
            {
                var versionInfo = FileVersionInfo.GetVersionInfo(typeof(LocalProductVersion).Assembly.Location);
                // A value such as "1.2" also parses, giving a two-part Version, while text such as
                // "1.2.3-beta" fails TryParse and falls through to the warning.
                if (!string.IsNullOrWhiteSpace(versionInfo.FileVersion)
                    && Version.TryParse(versionInfo.FileVersion, out var fileVersion))
                {
                    return fileVersion;
                }

                logService.Warn("程序集文件版本缺失或无效，回退到程序集版本 | FileVersion=" + versionInfo.FileVersion, null);
            }
            catch (Exception exception)
            {
                // Any exception while reading the file version is logged, and the method still
                // returns a version.
                logService.Error("读取产品版本失败，回退到程序集版本", exception, null);
            }

            return typeof(LocalProductVersion).Assembly.GetName().Version ?? new Version(1, 0, 0, 0);
        }
    }
}
