/*
 * Reads COM add-in registrations from the Addins key in both the machine and current-user hives
 * through one registry view. Each ProgID becomes a ComAddInRegistration whose text prefers the
 * user copy, whose load behaviours are kept per hive, and whose health comes from the manifest or
 * from the COM class chain. The write methods touch only the current-user hive.
 * SetUserLoadBehavior adds a per-user override and tags keys it creates with CreatedMarker,
 * RemoveUserLoadBehavior uses that tag to decide what to delete, and RemoveUserRegistration
 * removes user-only registrations. Permission and policy errors from the writes become
 * UserFacingException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using TalveVia.Application.AddIns;
using TalveVia.Domain.AddIns;
using TalveVia.Domain.Common;
using Microsoft.Win32;

namespace TalveVia.Infrastructure.Registry
{
    public sealed class WindowsComAddInRegistrationStore : IComAddInRegistrationStore
    {
        private const string AddInsPath = @"Software\Microsoft\Office\Excel\Addins";
        /// <summary>
        /// DWORD 1 is written only into user keys that SetUserLoadBehavior created itself; keys
        /// that existed before that call never get it.
        /// </summary>
        private const string CreatedMarker = "TalveViaCreatedOverride";

        /// <summary>
        /// The default constructor picks the 64-bit view in a 64-bit process and the 32-bit view
        /// otherwise, and both hives are read through this same view.
        /// </summary>
        private readonly RegistryView _view;
        private readonly WindowsComAddInManifestInspector _manifestInspector;

        public WindowsComAddInRegistrationStore()
            : this(Environment.Is64BitProcess ? RegistryView.Registry64 : RegistryView.Registry32)
        {
        }

        internal WindowsComAddInRegistrationStore(RegistryView view)
        {
            _view = view;
            _manifestInspector = new WindowsComAddInManifestInspector();
        }

        public IReadOnlyList<ComAddInRegistration> ReadAll()
        {
            // Case-insensitive, so a ProgID registered in both hives, even with different casing,
            // yields a single entry.
            var progIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddProgIds(RegistryHive.LocalMachine, progIds);
            AddProgIds(RegistryHive.CurrentUser, progIds);
            // Sorted by display name in current-culture order without case, with the ProgID
            // breaking ties.
            return progIds.Select(ReadRegistration)
                .OrderBy(item => item.FriendlyName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(item => item.ProgId, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        public void SetUserLoadBehavior(string progId, int loadBehavior)
        {
            ValidateProgId(progId);
            try
            {
                using (var hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, _view))
                using (var addins = hkcu.CreateSubKey(AddInsPath, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    // CreateSubKey above also creates the user Addins key when it is missing, so
                    // null here means it could not be opened for writing.
                    if (addins == null)
                    {
                        throw new UnauthorizedAccessException("无法打开当前用户 Excel 加载项注册表项。");
                    }

                    // Checked before CreateSubKey, because that call opens an existing key just as
                    // it creates a new one and leaves no way to tell them apart afterwards.
                    var existing = false;
                    using (var current = addins.OpenSubKey(progId, false))
                    {
                        existing = current != null;
                    }

                    using (var target = addins.CreateSubKey(progId, RegistryKeyPermissionCheck.ReadWriteSubTree))
                    {
                        if (target == null)
                        {
                            throw new UnauthorizedAccessException("无法创建加载项的用户设置。");
                        }

                        if (!existing)
                        {
                            // The machine's FriendlyName and Description are copied because
                            // ReadRegistration prefers user text, so the new key keeps the
                            // displayed name unchanged; with no machine key nothing is copied.
                            var machine = ReadAddInValues(RegistryHive.LocalMachine, progId);
                            CopyTextValue(machine, target, "FriendlyName");
                            CopyTextValue(machine, target, "Description");
                            target.SetValue(CreatedMarker, 1, RegistryValueKind.DWord);
                        }

                        // Written on new and existing keys alike; for a key that already existed,
                        // this is the only change.
                        target.SetValue("LoadBehavior", loadBehavior, RegistryValueKind.DWord);
                    }
                }
            }
            catch (UnauthorizedAccessException exception)
            {
                throw new UserFacingException("没有权限保存该加载项的用户加载设置。", exception);
            }
            catch (SecurityException exception)
            {
                throw new UserFacingException("安全策略阻止保存该加载项的用户加载设置。", exception);
            }
        }

        public void RemoveUserLoadBehavior(string progId)
        {
            ValidateProgId(progId);
            try
            {
                using (var hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, _view))
                using (var addins = hkcu.OpenSubKey(AddInsPath, true))
                {
                    if (addins == null)
                    {
                        return;
                    }

                    // The key is deleted only after the target handle has been closed by its using
                    // block.
                    var deleteKey = false;
                    using (var target = addins.OpenSubKey(progId, true))
                    {
                        if (target == null)
                        {
                            return;
                        }

                        // Only a marker that converts to exactly 1 counts; a missing or
                        // unconvertible marker leaves the key's other values alone.
                        var createdByTalveVia = ConvertToNullableInt(target.GetValue(CreatedMarker)) == 1;
                        // Passing false makes each delete a no-op when the value is absent.
                        target.DeleteValue("LoadBehavior", false);
                        if (createdByTalveVia)
                        {
                            target.DeleteValue(CreatedMarker, false);
                            target.DeleteValue("FriendlyName", false);
                            target.DeleteValue("Description", false);
                            // The key is removed only if nothing else remains, so values or
                            // subkeys added after the override was created are kept.
                            deleteKey = target.GetValueNames().Length == 0 && target.GetSubKeyNames().Length == 0;
                        }
                    }

                    if (deleteKey)
                    {
                        addins.DeleteSubKey(progId, false);
                    }
                }
            }
            catch (UnauthorizedAccessException exception)
            {
                throw new UserFacingException("没有权限恢复该加载项的安装默认设置。", exception);
            }
            catch (SecurityException exception)
            {
                throw new UserFacingException("安全策略阻止恢复该加载项的安装默认设置。", exception);
            }
        }

        public void RemoveUserRegistration(string progId)
        {
            ValidateProgId(progId);
            try
            {
                // Any machine-level registration blocks the cleanup; this UserFacingException is
                // not one of the types caught below, so it reaches the caller unchanged.
                var machine = ReadAddInValues(RegistryHive.LocalMachine, progId);
                if (machine != null)
                {
                    throw new UserFacingException("该加载项具有机器级安装注册，不能直接清理当前用户注册项。");
                }

                using (var hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, _view))
                using (var addins = hkcu.OpenSubKey(AddInsPath, true))
                {
                    // Finding nothing to remove counts as success, not as an error.
                    if (addins == null || ReadAddInValues(RegistryHive.CurrentUser, progId) == null)
                    {
                        return;
                    }

                    // Removes the whole user key including its subkeys; false suppresses the error
                    // if the key has vanished since the check.
                    addins.DeleteSubKeyTree(progId, false);
                }
            }
            catch (UnauthorizedAccessException exception)
            {
                throw new UserFacingException("没有权限清理该加载项的当前用户注册项。", exception);
            }
            catch (SecurityException exception)
            {
                throw new UserFacingException("安全策略阻止清理该加载项的当前用户注册项。", exception);
            }
        }

        private ComAddInRegistration ReadRegistration(string progId)
        {
            var machine = ReadAddInValues(RegistryHive.LocalMachine, progId);
            var user = ReadAddInValues(RegistryHive.CurrentUser, progId);
            // Falls back from the user value to the machine value, then to the ProgID for the name
            // and to empty text for the description; for example, a ProgID with only a machine
            // FriendlyName shows that machine name.
            var friendlyName = ReadText(user, "FriendlyName") ?? ReadText(machine, "FriendlyName") ?? progId;
            var description = ReadText(user, "Description") ?? ReadText(machine, "Description") ?? string.Empty;
            // Load behaviours are not merged: each hive's value is reported separately and is null
            // when it is absent or not convertible to int.
            var machineLoadBehavior = ReadInt(machine, "LoadBehavior");
            var userLoadBehavior = ReadInt(user, "LoadBehavior");

            var manifest = _manifestInspector.Inspect(ReadText(machine, "Manifest"), ReadText(user, "Manifest"));
            bool comOk;
            string comDiagnostic;
            // When a manifest is present, the manifest decides: a local file must exist (null
            // counts as missing), while web or network-share references pass without a check, and any
            // other kind fails. Without a manifest, the ProgID to CLSID to server chain is
            // checked.
            if (manifest.HasManifest)
            {
                comDiagnostic = manifest.Diagnostic;
                comOk = manifest.Kind == ComAddInManifestKind.LocalFile
                    ? manifest.LocalFileExists == true
                    : manifest.Kind == ComAddInManifestKind.Web || manifest.Kind == ComAddInManifestKind.NetworkShare;
            }
            else
            {
                comOk = CheckComRegistration(progId, out comDiagnostic);
            }

            return new ComAddInRegistration(
                progId,
                friendlyName,
                description,
                _view == RegistryView.Registry64 ? "64 位" : "32 位",
                machine != null,
                user != null,
                machineLoadBehavior,
                userLoadBehavior,
                manifest,
                comOk,
                comDiagnostic);
        }

        private void AddProgIds(RegistryHive hive, ISet<string> target)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(hive, _view))
            using (var addins = baseKey.OpenSubKey(AddInsPath, false))
            {
                if (addins == null)
                {
                    return;
                }

                foreach (var name in addins.GetSubKeyNames())
                {
                    // Blank subkey names are skipped so they never become ProgIDs.
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        target.Add(name);
                    }
                }
            }
        }

        private IDictionary<string, object> ReadAddInValues(RegistryHive hive, string progId)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(hive, _view))
            using (var key = baseKey.OpenSubKey(AddInsPath + "\\" + progId, false))
            {
                // Null means the key is absent from this hive. Otherwise all values come back with
                // %VAR% references left unexpanded, and their names are matched without regard to
                // case.
                return key == null
                    ? null
                    : key.GetValueNames().ToDictionary(
                        name => name,
                        name => key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames),
                        StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Follows ProgID to CLSID to server: a CLSID default value must exist, and then either
        /// InprocServer32 or LocalServer32 must have a default value. The server file itself is not
        /// checked, and the diagnostic is set on every return path.
        /// </summary>
        private bool CheckComRegistration(string progId, out string diagnostic)
        {
            var clsid = ReadClassDefault(@"Software\Classes\" + progId + @"\CLSID");
            if (string.IsNullOrWhiteSpace(clsid))
            {
                diagnostic = "缺少 ProgID 到 CLSID 的 COM 注册映射。";
                return false;
            }

            var inproc = ReadClassDefault(@"Software\Classes\CLSID\" + clsid + @"\InprocServer32");
            var local = ReadClassDefault(@"Software\Classes\CLSID\" + clsid + @"\LocalServer32");
            if (string.IsNullOrWhiteSpace(inproc) && string.IsNullOrWhiteSpace(local))
            {
                diagnostic = "缺少 CLSID 的 InprocServer32 或 LocalServer32 注册。";
                return false;
            }

            diagnostic = "COM 注册链完整。";
            return true;
        }

        private string ReadClassDefault(string path)
        {
            // The user hive is tried before the machine hive, so a per-user class registration
            // wins over the machine one.
            foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            {
                using (var baseKey = RegistryKey.OpenBaseKey(hive, _view))
                using (var key = baseKey.OpenSubKey(path, false))
                {
                    // A missing key, or a default value that is empty or whitespace, counts as
                    // absent; a value that is found is trimmed.
                    var value = key == null ? null : Convert.ToString(key.GetValue(null), CultureInfo.InvariantCulture);
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value.Trim();
                    }
                }
            }

            return null;
        }

        private static void CopyTextValue(IDictionary<string, object> source, RegistryKey target, string name)
        {
            var value = ReadText(source, name);
            // Only non-empty text is written, and always as REG_SZ, even when the source was an
            // expandable string.
            if (!string.IsNullOrEmpty(value))
            {
                target.SetValue(name, value, RegistryValueKind.String);
            }
        }

        private static string ReadText(IDictionary<string, object> values, string name)
        {
            object value;
            return values != null && values.TryGetValue(name, out value) && value != null
                ? Convert.ToString(value, CultureInfo.InvariantCulture)
                : null;
        }

        /// <summary>
        /// A missing dictionary, a missing value and unconvertible data all give null.
        /// </summary>
        private static int? ReadInt(IDictionary<string, object> values, string name)
        {
            object value;
            return values != null && values.TryGetValue(name, out value) ? ConvertToNullableInt(value) : null;
        }

        private static int? ConvertToNullableInt(object value)
        {
            if (value == null)
            {
                return null;
            }

            try
            {
                // Registry DWORDs already arrive as int. A numeric string such as "3" converts to
                // 3, while text like "abc" or a QWORD beyond int range throws and yields null.
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Blank names and any backslash are rejected, so progId can only name a direct child of
        /// the Addins key and never a deeper path.
        /// </summary>
        private static void ValidateProgId(string progId)
        {
            if (string.IsNullOrWhiteSpace(progId) || progId.IndexOf('\\') >= 0)
            {
                throw new UserFacingException("加载项 ProgID 无效，无法修改注册表设置。");
            }
        }
    }
}
