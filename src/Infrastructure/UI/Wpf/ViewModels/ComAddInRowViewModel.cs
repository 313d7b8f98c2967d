/*
 * Presents one add-in row to a WPF view: either a registered COM add-in (ComAddInInfo) or an Excel
 * file add-in (ExcelFileAddInInfo). Each constructor sets only one of Info and FileInfo, so
 * FileInfo being non-null picks the branch in every property. The user's pending load-behavior
 * pick lives in _selectedUserLoadBehavior. It starts equal to the source value, and IsDirty
 * compares it back against that value. Changing it raises Changed. For file add-ins the pick is
 * encoded as 1 (enabled) or 0 (disabled), so the same int? selection and dirty check serve both
 * kinds. LoadBehaviorChoice is the value/label pair behind the selectable options.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalveVia.Domain.AddIns;
using TalveVia.Infrastructure.UI.Wpf.Base;

namespace TalveVia.Infrastructure.UI.Wpf.ViewModels
{
    public sealed class ComAddInRowViewModel : ViewModelBase
    {
        /// <summary>
        /// Pending selection: for COM rows, null means "use the install default" and any other
        /// value is a user load-behavior code; for file rows, only 1 or 0.
        /// </summary>
        private int? _selectedUserLoadBehavior;

        public ComAddInRowViewModel(ComAddInInfo info)
        {
            if (info == null) throw new ArgumentNullException("info");

            Info = info;
            // Seeding from the current user value makes IsDirty start false.
            _selectedUserLoadBehavior = info.Registration.UserLoadBehavior;
            // The machine value only labels the "install default" entry; the user value is passed
            // so a nonstandard current value gets its own choice.
            LoadBehaviorChoices = BuildChoices(info.Registration.MachineLoadBehavior, info.Registration.UserLoadBehavior);
        }

        public ComAddInRowViewModel(ExcelFileAddInInfo info)
        {
            if (info == null) throw new ArgumentNullException("info");

            FileInfo = info;
            // A file add-in has only an installed/not-installed state, mapped to 1/0 so the 1/0
            // choices below and IsDirty line up with it.
            _selectedUserLoadBehavior = info.IsInstalled ? 1 : 0;
            LoadBehaviorChoices = new[]
            {
                new LoadBehaviorChoice(1, "启用"),
                new LoadBehaviorChoice(0, "禁用")
            };
        }

        public event EventHandler Changed;

        public ComAddInInfo Info { get; private set; }

        public ExcelFileAddInInfo FileInfo { get; private set; }

        public bool IsFileAddIn
        {
            // The single discriminator for every dual-source property below.
            get { return FileInfo != null; }
        }

        public string Identity
        {
            get { return IsFileAddIn ? FileInfo.FullName : Info.Registration.ProgId; }
        }

        public IReadOnlyList<LoadBehaviorChoice> LoadBehaviorChoices { get; private set; }

        public string DisplayName
        {
            get { return IsFileAddIn ? FileInfo.Name : Info.DisplayName; }
        }

        public string ProgId
        {
            get { return IsFileAddIn ? FileInfo.FullName : Info.Registration.ProgId; }
        }

        public string Description
        {
            get { return IsFileAddIn ? FileInfo.FullName : Info.Registration.Description; }
        }

        public string HealthText
        {
            get { return IsFileAddIn ? FileInfo.HealthText : Info.HealthText; }
        }

        public bool IsConnected
        {
            get { return IsFileAddIn ? FileInfo.IsInstalled : Info.IsConnected; }
        }

        public bool IsHealthy
        {
            // A COM row counts as healthy only when Excel recognizes it and the session reports no
            // access error; a null or empty error string counts as none.
            get { return IsFileAddIn ? FileInfo.IsHealthy : Info.IsRecognizedByExcel && string.IsNullOrEmpty(Info.Session.AccessError); }
        }

        public bool CanEdit
        {
            get { return IsFileAddIn ? FileInfo.CanChangeInstalled : Info.CanChangeLoadBehavior; }
        }

        public bool CanRemoveRegistration
        {
            get { return IsFileAddIn ? FileInfo.CanRemoveRegistration : Info.CanRemoveUserRegistration; }
        }

        public string RegistryView
        {
            get { return IsFileAddIn ? string.Empty : Info.Registration.RegistryView; }
        }

        public string RegistrationScopeText
        {
            get
            {
                // File rows report where the file lives; COM rows report which registration scopes
                // exist, with both scopes checked first so the combined label wins.
                if (IsFileAddIn) return FileInfo.IsNetworkLocation ? "网络位置" : "本地文件";
                if (Info.Registration.MachineRegistrationExists && Info.Registration.UserRegistrationExists) return "机器 + 当前用户";
                if (Info.Registration.MachineRegistrationExists) return "机器";
                if (Info.Registration.UserRegistrationExists) return "当前用户";
                return "未定位";
            }
        }

        public string RegistrationLocationText
        {
            get
            {
                if (IsFileAddIn) return FileInfo.FullName;
                // Appends the registry view with a separator only when it is non-blank, e.g. scope
                // "机器" and view "64" give "机器 · 64".
                return string.IsNullOrWhiteSpace(RegistryView)
                    ? RegistrationScopeText
                    : RegistrationScopeText + " · " + RegistryView;
            }
        }

        public string RegistrationDiagnostic
        {
            get { return IsFileAddIn ? FileInfo.Diagnostic : Info.Registration.RegistrationDiagnostic; }
        }

        public bool HasManifest
        {
            get { return !IsFileAddIn && Info.Registration.Manifest.HasManifest; }
        }

        public string ManifestText
        {
            get { return IsFileAddIn ? string.Empty : Info.Registration.Manifest.EffectiveValue; }
        }

        public string ManifestLocationText
        {
            get { return IsFileAddIn ? FileInfo.FullName : Info.Registration.Manifest.Location; }
        }

        public string ManifestLabelText
        {
            get
            {
                // File rows reuse the machine label.
                if (IsFileAddIn) return "Manifest · 机器";
                return Info.Registration.Manifest.Source == ComAddInManifestSource.CurrentUser
                    ? "Manifest · 当前用户"
                    : "Manifest · 机器";
            }
        }

        public string AddInTypeText
        {
            get
            {
                if (IsFileAddIn)
                {
                    // The suffix stays empty for any architecture other than X86 or X64. Any kind
                    // that is not Xll or Xlam falls to the XLA label, so Xlam with X64 yields
                    // "Excel XLAM 加载项 · x64".
                    var architecture = FileInfo.Architecture == ExcelFileAddInArchitecture.X86
                        ? " · x86"
                        : FileInfo.Architecture == ExcelFileAddInArchitecture.X64 ? " · x64" : string.Empty;
                    var kind = FileInfo.Kind == ExcelFileAddInKind.Xll
                        ? "XLL 原生加载项"
                        : FileInfo.Kind == ExcelFileAddInKind.Xlam ? "Excel XLAM 加载项" : "Excel XLA 加载项";
                    return kind + architecture;
                }

                var manifest = Info.Registration.Manifest;
                // With no manifest the row is a plain COM add-in; otherwise the label is picked by
                // manifest kind, and local files are split by whether they use a local install.
                if (!manifest.HasManifest) return "传统 COM";
                switch (manifest.Kind)
                {
                    case ComAddInManifestKind.LocalFile:
                        return manifest.UsesLocalInstall ? "VSTO · 本地安装" : "VSTO · 本地清单";
                    case ComAddInManifestKind.NetworkShare:
                        return "VSTO · 网络共享";
                    case ComAddInManifestKind.Web:
                        return "VSTO · Web 部署";
                    default:
                        return "VSTO · 未知位置";
                }
            }
        }

        public string CurrentStateText
        {
            get
            {
                // An open file is reported as open even when it is also installed.
                if (IsFileAddIn) return FileInfo.IsOpen ? "已打开" : (FileInfo.IsInstalled ? "已启用" : "未启用");
                return Info.IsConnected ? "已连接" : "未连接";
            }
        }

        public string InstalledBehaviorText
        {
            get { return IsFileAddIn ? "Excel 文件" : FormatLoadBehavior(Info.Registration.MachineLoadBehavior); }
        }

        public string UserBehaviorText
        {
            get
            {
                if (IsFileAddIn) return FileInfo.IsInstalled ? "启用" : "禁用";
                // A missing user value shows the install-default text, not "未设置", because the
                // install value then applies.
                return Info.Registration.UserLoadBehavior.HasValue
                    ? FormatLoadBehavior(Info.Registration.UserLoadBehavior)
                    : "使用安装默认";
            }
        }

        public string EffectiveBehaviorText
        {
            // File rows have no separate effective value, so the user text is reused.
            get { return IsFileAddIn ? UserBehaviorText : FormatLoadBehavior(Info.Registration.EffectiveLoadBehavior); }
        }

        public string LoadBehaviorSummaryText
        {
            get
            {
                if (IsFileAddIn) return FileInfo.IsInstalled ? "已启用 · 当前 Excel" : "未启用";
                // Checked first so a missing effective value never gets a scope suffix appended.
                if (!Info.Registration.EffectiveLoadBehavior.HasValue) return "未设置";
                return EffectiveBehaviorText + (Info.Registration.UserLoadBehavior.HasValue ? " · 当前用户" : " · 安装默认");
            }
        }

        public string EditHint
        {
            get
            {
                if (IsFileAddIn)
                {
                    if (!CanEdit) return "文件缺失、状态不可读或 XLL 位数不兼容，不能切换状态。";
                    return "保存后由当前 Excel 会话启用或禁用该文件加载项。";
                }

                // The self-protection check comes before CanEdit, so it wins even when an editable
                // registration exists.
                if (Info.IsCurrentAddIn) return "为避免失去管理入口，不能在此页面修改 TalveVia 自身。";
                return CanEdit
                    ? "修改保存到当前用户，不会改动系统安装注册。"
                    : "未找到可编辑的当前架构注册项。";
            }
        }

        public string CleanupHint
        {
            get
            {
                if (IsFileAddIn)
                {
                    if (FileInfo.IsInstalled) return "请先禁用该加载项，再清理失效引用。";
                    // FileExists is nullable: both true and null (unknown) block cleanup, and only
                    // a confirmed missing file goes on to the reference check.
                    if (FileInfo.FileExists != false) return "文件仍然存在，不会提供清理操作。";
                    return FileInfo.HasRemovableUserReference
                        ? "文件已缺失，可以清理精确匹配的当前用户 Excel 加载项引用；不会删除任何文件。"
                        : "未在当前用户 Add-in Manager 或 OPENn 设置中定位到可安全删除的引用。";
                }

                if (Info.IsCurrentAddIn) return "TalveVia 自身受到保护，不能从当前页面清理。";
                // Machine registrations are checked before user ones, so a row with both scopes is
                // never offered user-only cleanup text.
                if (Info.Registration.MachineRegistrationExists)
                {
                    return "这是机器级安装项；如需移除，请使用 Windows“已安装的应用”或原安装程序。";
                }
                if (!Info.Registration.UserRegistrationExists) return "没有可删除的当前用户注册项。";
                return Info.IsRecognizedByExcel
                    ? "Excel 当前仍能识别该加载项，不能将它作为失效项清理。"
                    : "该项仅注册于当前用户且 Excel 无法识别，可以清理其 Excel Addins 注册项。";
            }
        }

        public int? SelectedUserLoadBehavior
        {
            get { return _selectedUserLoadBehavior; }
            set
            {
                // SetProperty reports true only on a real change, so IsDirty notification and
                // Changed fire only then, not on re-assigning the same value.
                if (SetProperty(ref _selectedUserLoadBehavior, value, "SelectedUserLoadBehavior"))
                {
                    OnPropertyChanged("IsDirty");
                    var handler = Changed;
                    if (handler != null) handler(this, EventArgs.Empty);
                }
            }
        }

        public bool IsDirty
        {
            get
            {
                // Lifted nullable comparison: a null selection against a null user value is clean,
                // while null against 3 is dirty.
                return IsFileAddIn
                    ? SelectedUserLoadBehavior != (FileInfo.IsInstalled ? 1 : 0)
                    : SelectedUserLoadBehavior != Info.Registration.UserLoadBehavior;
            }
        }

        /// <summary>
        /// Builds four fixed entries: the install default (null, labelled with the machine value)
        /// and three enum modes. A fifth entry is added when the current user value is not a
        /// defined ComAddInLoadMode member. That entry carries the same int, so the row can show
        /// its real value without turning dirty.
        /// </summary>
        private static IReadOnlyList<LoadBehaviorChoice> BuildChoices(int? installed, int? currentUserBehavior)
        {
            var choices = new List<LoadBehaviorChoice>
            {
                new LoadBehaviorChoice(null, "使用安装默认（" + FormatLoadBehavior(installed) + "）"),
                new LoadBehaviorChoice((int)ComAddInLoadMode.Disabled, "不自动加载（0）"),
                new LoadBehaviorChoice((int)ComAddInLoadMode.LoadAtStartup, "Excel 启动时加载（3）"),
                new LoadBehaviorChoice((int)ComAddInLoadMode.LoadOnDemand, "按需加载（8）")
            };

            if (currentUserBehavior.HasValue && !Enum.IsDefined(typeof(ComAddInLoadMode), currentUserBehavior.Value))
            {
                choices.Add(new LoadBehaviorChoice(currentUserBehavior, "保持现有自定义值（" +
                    currentUserBehavior.Value.ToString(CultureInfo.InvariantCulture) + "）"));
            }
            return choices;
        }

        /// <summary>
        /// Maps known codes to labels; null gives "未设置", and any other number gives "自定义（n）" with
        /// invariant digits, e.g. 5 gives "自定义（5）".
        /// </summary>
        private static string FormatLoadBehavior(int? value)
        {
            if (!value.HasValue) return "未设置";
            switch (value.Value)
            {
                case 0: return "不自动加载（0）";
                case 1: return "已连接（1）";
                case 2: return "启动加载（2）";
                case 3: return "启动时加载（3）";
                case 8: return "按需加载（8）";
                case 9: return "已连接/按需（9）";
                case 16: return "首次连接（16）";
                default: return "自定义（" + value.Value.ToString(CultureInfo.InvariantCulture) + "）";
            }
        }
    }

    /// <summary>
    /// An immutable value/label pair; a null Value stands for the install-default choice.
    /// </summary>
    public sealed class LoadBehaviorChoice
    {
        public LoadBehaviorChoice(int? value, string displayName)
        {
            Value = value;
            DisplayName = displayName;
        }

        public int? Value { get; private set; }

        public string DisplayName { get; private set; }
    }
}
