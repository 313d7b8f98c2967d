/*
 * Finds and deletes current-user registry values that point at one file add-in, searching the
 * version-specific Add-in Manager and Options keys. Add-in Manager entries are matched by their
 * value name, which is itself a path. Options entries named OPEN… are matched by a path that
 * TryExtractOpenPath parses out of their data. HasUserReference and RemoveUserReferences share
 * FindReferences, and every comparison runs both sides through NormalizePath first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using TalveVia.Application.AddIns;
using TalveVia.Domain.Common;
using Microsoft.Win32;

namespace TalveVia.Infrastructure.Registry
{
    public sealed class WindowsExcelFileAddInRegistrationStore : IExcelFileAddInRegistrationStore
    {
        private readonly string _optionsPath;
        private readonly string _managerPath;
        private readonly RegistryView _view;

        public WindowsExcelFileAddInRegistrationStore(string excelVersion)
        {
            // For example, "16.0.12345.1000" gives key paths under 16.0, "15.0" gives 15.0, and
            // anything unparsable falls back to 16.0.
            var major = NormalizeMajorVersion(excelVersion);
            _optionsPath = @"Software\Microsoft\Office\" + major + @"\Excel\Options";
            _managerPath = @"Software\Microsoft\Office\" + major + @"\Excel\Add-in Manager";
            _view = Environment.Is64BitProcess ? RegistryView.Registry64 : RegistryView.Registry32;
        }

        public bool HasUserReference(string fullName)
        {
            return FindReferences(fullName).Count > 0;
        }

        public void RemoveUserReferences(string fullName)
        {
            try
            {
                // Grouped by key path so each key is opened for writing once, however many of its
                // values match.
                foreach (var group in FindReferences(fullName).GroupBy(item => item.KeyPath, StringComparer.OrdinalIgnoreCase))
                {
                    using (var hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, _view))
                    using (var key = hkcu.OpenSubKey(group.Key, true))
                    {
                        // A key removed since the search is skipped, and DeleteValue with false
                        // ignores values that are already gone.
                        if (key == null)
                        {
                            continue;
                        }

                        foreach (var reference in group)
                        {
                            key.DeleteValue(reference.ValueName, false);
                        }
                    }
                }
            }
            catch (UnauthorizedAccessException exception)
            {
                throw new UserFacingException("没有权限清理该 Excel 文件加载项的当前用户引用。", exception);
            }
            catch (SecurityException exception)
            {
                throw new UserFacingException("安全策略阻止清理该 Excel 文件加载项引用。", exception);
            }
        }

        private IReadOnlyList<RegistryReference> FindReferences(string fullName)
        {
            var result = new List<RegistryReference>();
            var target = NormalizePath(fullName);
            // A blank name normalizes to empty and matches nothing, so both public methods treat
            // it as having no references.
            if (string.IsNullOrEmpty(target))
            {
                return result;
            }

            using (var hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, _view))
            {
                using (var manager = hkcu.OpenSubKey(_managerPath, false))
                {
                    if (manager != null)
                    {
                        foreach (var valueName in manager.GetValueNames())
                        {
                            // Here the value name, not its data, holds the add-in path.
                            if (PathsEqual(valueName, target))
                            {
                                result.Add(new RegistryReference(_managerPath, valueName));
                            }
                        }
                    }
                }

                using (var options = hkcu.OpenSubKey(_optionsPath, false))
                {
                    if (options != null)
                    {
                        // Picks names such as OPEN, OPEN1 or OPEN2, ignoring case.
                        foreach (var valueName in options.GetValueNames().Where(item => item.StartsWith("OPEN", StringComparison.OrdinalIgnoreCase)))
                        {
                            string openPath;
                            // A missing value converts to empty text, which TryExtractOpenPath
                            // rejects.
                            if (TryExtractOpenPath(Convert.ToString(options.GetValue(valueName)), out openPath) && PathsEqual(openPath, target))
                            {
                                result.Add(new RegistryReference(_optionsPath, valueName));
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Parses one OPEN value. Blank text, or text starting with /A, gives false. A quoted path
        /// wins, so /R "C:\Lib\a.xlam" yields C:\Lib\a.xlam. Otherwise a leading switch is dropped
        /// up to the first space, so /R C:\My Files\a.xla yields C:\My Files\a.xla. The result
        /// counts only with an .xla, .xlam or .xll extension, and path may hold text even when
        /// false is returned.
        /// </summary>
        public static bool TryExtractOpenPath(string value, out string path)
        {
            path = string.Empty;
            var remaining = (value ?? string.Empty).Trim();
            if (remaining.Length == 0 || remaining.StartsWith("/A", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var quoteStart = remaining.IndexOf('"');
            if (quoteStart >= 0)
            {
                var quoteEnd = remaining.IndexOf('"', quoteStart + 1);
                // Covers both a missing closing quote, where IndexOf gives -1, and an empty pair
                // of quotes.
                if (quoteEnd <= quoteStart + 1)
                {
                    return false;
                }

                path = remaining.Substring(quoteStart + 1, quoteEnd - quoteStart - 1);
                return IsFileAddInPath(path);
            }

            if (remaining.StartsWith("/", StringComparison.Ordinal))
            {
                var separator = remaining.IndexOf(' ');
                // A switch with nothing after it leaves no path.
                if (separator < 0)
                {
                    return false;
                }

                remaining = remaining.Substring(separator + 1).Trim();
            }

            path = remaining.Trim('"');
            return IsFileAddInPath(path);
        }

        private static bool IsFileAddInPath(string path)
        {
            var extension = System.IO.Path.GetExtension(path ?? string.Empty);
            return string.Equals(extension, ".xla", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(extension, ".xlam", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(extension, ".xll", StringComparison.OrdinalIgnoreCase);
        }

        private static bool PathsEqual(string candidate, string normalizedTarget)
        {
            return string.Equals(
                NormalizePath(candidate),
                normalizedTarget,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// For example, a quoted "C:\AddIns\..\Lib\a.xll" becomes C:\Lib\a.xll. Quotes and spaces
        /// are trimmed, environment references are expanded, relative parts resolve against the
        /// current directory, and a trailing separator is dropped. If GetFullPath throws, the
        /// expanded text is used as it is.
        /// </summary>
        private static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            var expanded = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
            try
            {
                return System.IO.Path.GetFullPath(expanded).TrimEnd(System.IO.Path.DirectorySeparatorChar);
            }
            catch
            {
                return expanded.TrimEnd(System.IO.Path.DirectorySeparatorChar);
            }
        }

        private static string NormalizeMajorVersion(string excelVersion)
        {
            Version parsed;
            if (Version.TryParse(excelVersion, out parsed) && parsed.Major > 0)
            {
                // Only the major part is kept, so every build of one major version maps to the
                // same keys.
                return parsed.Major.ToString(CultureInfo.InvariantCulture) + ".0";
            }

            return "16.0";
        }

        /// <summary>
        /// Names one matching value by its key path under the current-user hive and its value name,
        /// ready for deletion.
        /// </summary>
        private sealed class RegistryReference
        {
            public RegistryReference(string keyPath, string valueName)
            {
                KeyPath = keyPath;
                ValueName = valueName;
            }

            public string KeyPath { get; private set; }

            public string ValueName { get; private set; }
        }
    }
}
