/*
 * Describes one file-based Excel add-in as a snapshot of independent facts, and derives from them
 * what the panel may do and which status text to show. IsInstalled and FileExists are kept apart,
 * and FileExists uses null for an unknown file state, which each derived property handles by its
 * own rule. Instances are immutable. WithRemovableUserReference is the only way to get a variant,
 * and it changes just that one flag.
 */
using Microsoft.Win32;

namespace TalveVia.Domain.AddIns
{
    /// <summary>旧 XLL 加载项；IsInstalled 是 Excel 状态，FileExists 是路径状态，二者永不混写。</summary>
    public sealed class ExcelFileAddInInfo
    {
        public ExcelFileAddInInfo(
            string name,
            string fullName,
            ExcelFileAddInKind kind,
            bool isInstalled,
            bool isOpen,
            bool isNetworkLocation,
            bool? fileExists,
            ExcelFileAddInArchitecture architecture,
            bool architectureCompatible,
            bool hasRemovableUserReference,
            string diagnostic,
            string accessError)
        {
            Name = name ?? string.Empty;
            FullName = fullName ?? string.Empty;
            Kind = kind;
            IsInstalled = isInstalled;
            IsOpen = isOpen;
            IsNetworkLocation = isNetworkLocation;
            FileExists = fileExists;
            Architecture = architecture;
            ArchitectureCompatible = architectureCompatible;
            HasRemovableUserReference = hasRemovableUserReference;
            Diagnostic = diagnostic ?? string.Empty;
            AccessError = accessError ?? string.Empty;
        }

        public string Name { get; private set; }
        public string FullName { get; private set; }
        public ExcelFileAddInKind Kind { get; private set; }
        public bool IsInstalled { get; private set; }
        public bool IsOpen { get; private set; }
        public bool IsNetworkLocation { get; private set; }
        public bool? FileExists { get; private set; }
        public ExcelFileAddInArchitecture Architecture { get; private set; }
        public bool ArchitectureCompatible { get; private set; }
        public bool HasRemovableUserReference { get; private set; }
        public string Diagnostic { get; private set; }
        public string AccessError { get; private set; }

        /// <summary>
        /// Uses the same condition as IsHealthy: no access error, the file not known to be missing,
        /// and a compatible architecture. An unknown FileExists (null) does not block the change.
        /// </summary>
        public bool CanChangeInstalled =>
            string.IsNullOrEmpty(AccessError) && FileExists != false && ArchitectureCompatible;

        /// <summary>
        /// Stricter than the health checks: the file must be definitely missing (false, not null),
        /// the add-in must not be installed, and a removable user reference must be present.
        /// </summary>
        public bool CanRemoveRegistration =>
            !IsInstalled && FileExists == false && HasRemovableUserReference;

        public bool IsHealthy =>
            string.IsNullOrEmpty(AccessError) && FileExists != false && ArchitectureCompatible;

        public string HealthText
        {
            get
            {
                // Order matters. An access error hides the file and architecture facts, and a
                // missing file is reported before an architecture mismatch.
                if (!string.IsNullOrEmpty(AccessError)) return "状态未知";
                if (FileExists == false) return "文件缺失";
                if (!ArchitectureCompatible) return "位数不兼容";
                return IsInstalled ? "已启用" : "未启用";
            }
        }

        /// <summary>只收窄删除条件，不把其他身份推断为“安全”。</summary>
        public ExcelFileAddInInfo WithRemovableUserReference(bool hasReference)
        {
            return new ExcelFileAddInInfo(
                Name, FullName, Kind, IsInstalled, IsOpen, IsNetworkLocation, FileExists,
                Architecture, ArchitectureCompatible, hasReference, Diagnostic, AccessError);
        }
    }
}
