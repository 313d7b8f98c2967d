/*
 * Decides whether this assembly file is the one registered for one per-user COM class. It does so
 * by comparing the registry CodeBase with the location of the loaded assembly.
 */
using System;
using System.Reflection;
using Microsoft.Win32;

namespace TalveVia.ComAddIn
{
    /// <summary>
    /// 只有在 Excel 当前正在加载本开发程序集时才显示调试标识，避免污染正式安装的标签名。
    /// </summary>
    internal static class DevelopmentInstance
    {
        public static bool IsCurrent()
        {
            try
            {
                // Only the current-user hive is read. A missing key, a missing value or any
                // registry error gives false.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\CLSID\{8F92B269-3F89-4A84-A521-B55C5CE40D2F}\InprocServer32"))
                {
                    if (key == null)
                    {
                        return false;
                    }

                    return MatchesCurrentAssembly(key.GetValue("CodeBase") as string);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool MatchesCurrentAssembly(string codeBase)
        {
            if (string.IsNullOrWhiteSpace(codeBase))
            {
                return false;
            }
            try
            {
                string currentPath = typeof(DevelopmentInstance).Assembly.Location;
                if (string.IsNullOrEmpty(currentPath))
                {
                    return false;
                }
                // CodeBase is parsed as a URI and turned into a local path, then compared with the
                // assembly path ignoring case. A value that is not a valid URI gives false.
                return string.Equals(new Uri(codeBase).LocalPath, currentPath, StringComparison.OrdinalIgnoreCase);
            }
            catch (UriFormatException)
            {
                return false;
            }
        }
    }
}
