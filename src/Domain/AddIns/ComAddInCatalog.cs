/*
 * Models a COM add-in as two separate sets of facts: what the registry says and what the running
 * Excel session reports. ComAddInInfo merges them into display text and the permissions a panel
 * may offer. ComAddInManifestRegistration and ComAddInRegistration each hold a machine-level value
 * and a current-user value, and resolve them with user-first precedence. The session is optional,
 * and a null session means Excel did not report the add-in. All these types keep raw values as
 * given and turn null strings into empty ones, so derived properties test for empty or blank text
 * rather than null.
 */
using System;

namespace TalveVia.Domain.AddIns
{
    /// <summary>Office 注册的语言无关物理状态；坏值保留给诊断展示，绝不映射成可用状态。</summary>
    public sealed class ComAddInManifestRegistration
    {
        public ComAddInManifestRegistration(
            string machineValue,
            string userValue,
            string location,
            ComAddInManifestKind kind,
            bool usesLocalInstall,
            bool? localFileExists,
            string diagnostic)
        {
            MachineValue = machineValue ?? string.Empty;
            UserValue = userValue ?? string.Empty;
            Location = location ?? string.Empty;
            Kind = kind;
            UsesLocalInstall = usesLocalInstall;
            LocalFileExists = localFileExists;
            Diagnostic = diagnostic ?? string.Empty;
        }

        public string MachineValue { get; private set; }
        public string UserValue { get; private set; }
        public string Location { get; private set; }
        public ComAddInManifestKind Kind { get; private set; }
        public bool UsesLocalInstall { get; private set; }
        public bool? LocalFileExists { get; private set; }
        public string Diagnostic { get; private set; }
        /// <summary>
        /// Blank or whitespace counts as absent, so a user value of "  " falls back to the machine
        /// value. HasManifest is true only if the chosen value is non-blank.
        /// </summary>
        public bool HasManifest => !string.IsNullOrWhiteSpace(EffectiveValue);
        public string EffectiveValue => string.IsNullOrWhiteSpace(UserValue) ? MachineValue : UserValue;

        /// <summary>
        /// Uses the same user-then-machine order as EffectiveValue, so Source is None exactly when
        /// HasManifest is false.
        /// </summary>
        public ComAddInManifestSource Source
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(UserValue)) return ComAddInManifestSource.CurrentUser;
                return string.IsNullOrWhiteSpace(MachineValue) ? ComAddInManifestSource.None : ComAddInManifestSource.Machine;
            }
        }

        /// <summary>
        /// Blank values, Kind None and a null LocalFileExists give HasManifest false and Source
        /// None.
        /// </summary>
        public static ComAddInManifestRegistration Empty()
        {
            return new ComAddInManifestRegistration(string.Empty, string.Empty, string.Empty, ComAddInManifestKind.None, false, null, string.Empty);
        }
    }

    /// <summary>COM 加载项的注册事实；只读面板保留异常原值，不把任意数值映射成“行为 0”。</summary>
    public sealed class ComAddInRegistration
    {
        /// <summary>
        /// Chains to the full constructor with ComAddInManifestRegistration.Empty() as the
        /// manifest.
        /// </summary>
        public ComAddInRegistration(
            string progId,
            string friendlyName,
            string description,
            string registryView,
            bool machineRegistrationExists,
            bool userRegistrationExists,
            int? machineLoadBehavior,
            int? userLoadBehavior,
            bool registrationComplete,
            string registrationDiagnostic)
            : this(progId, friendlyName, description, registryView,
                machineRegistrationExists, userRegistrationExists,
                machineLoadBehavior, userLoadBehavior,
                ComAddInManifestRegistration.Empty(), registrationComplete, registrationDiagnostic)
        {
        }

        public ComAddInRegistration(
            string progId,
            string friendlyName,
            string description,
            string registryView,
            bool machineRegistrationExists,
            bool userRegistrationExists,
            int? machineLoadBehavior,
            int? userLoadBehavior,
            ComAddInManifestRegistration manifest,
            bool registrationComplete,
            string registrationDiagnostic)
        {
            ProgId = progId ?? string.Empty;
            FriendlyName = friendlyName ?? string.Empty;
            Description = description ?? string.Empty;
            RegistryView = registryView ?? string.Empty;
            MachineRegistrationExists = machineRegistrationExists;
            UserRegistrationExists = userRegistrationExists;
            MachineLoadBehavior = machineLoadBehavior;
            UserLoadBehavior = userLoadBehavior;
            // A null manifest is replaced by Empty(), so Manifest is never null and HealthText can
            // read Manifest.HasManifest without a check.
            Manifest = manifest ?? ComAddInManifestRegistration.Empty();
            RegistrationComplete = registrationComplete;
            RegistrationDiagnostic = registrationDiagnostic ?? string.Empty;
        }

        public string ProgId { get; private set; }
        public string FriendlyName { get; private set; }
        public string Description { get; private set; }
        public string RegistryView { get; private set; }
        public bool MachineRegistrationExists { get; private set; }
        public bool UserRegistrationExists { get; private set; }
        public int? MachineLoadBehavior { get; private set; }
        public int? UserLoadBehavior { get; private set; }
        public ComAddInManifestRegistration Manifest { get; private set; }
        public bool RegistrationComplete { get; private set; }
        public string RegistrationDiagnostic { get; private set; }

        /// <summary>当前用户项有值时优先，否则回退到机器项。</summary>
        public int? EffectiveLoadBehavior => UserLoadBehavior ?? MachineLoadBehavior;
    }

    /// <summary>当前 Excel 进程中的暂时状态；不得写入注册表。</summary>
    public sealed class ComAddInSessionState
    {
        /// <summary>
        /// HealthText treats any non-empty AccessError as an unknown state, whatever IsConnected
        /// says.
        /// </summary>
        public ComAddInSessionState(string progId, string description, bool isConnected, string accessError)
        {
            ProgId = progId ?? string.Empty;
            Description = description ?? string.Empty;
            IsConnected = isConnected;
            AccessError = accessError ?? string.Empty;
        }

        public string ProgId { get; private set; }
        public string Description { get; private set; }
        public bool IsConnected { get; private set; }
        public string AccessError { get; private set; }
    }

    public sealed class ComAddInInfo
    {
        /// <summary>
        /// Only the registration is required. The session may be null, and IsRecognizedByExcel and
        /// IsConnected both read a null session as not recognized and not connected.
        /// </summary>
        public ComAddInInfo(ComAddInRegistration registration, ComAddInSessionState session, bool isCurrentAddIn)
        {
            if (registration == null) throw new ArgumentNullException("registration");
            Registration = registration;
            Session = session;
            IsCurrentAddIn = isCurrentAddIn;
        }

        public ComAddInRegistration Registration { get; private set; }
        public ComAddInSessionState Session { get; private set; }
        public bool IsCurrentAddIn { get; private set; }
        public bool IsRecognizedByExcel => Session != null;
        public bool IsConnected => Session != null && Session.IsConnected;
        /// <summary>
        /// The current add-in can never have its load behavior changed, and an empty RegistryView
        /// also blocks the change.
        /// </summary>
        public bool CanChangeLoadBehavior => !IsCurrentAddIn && !string.IsNullOrEmpty(Registration.RegistryView);

        /// <summary>只允许删除未被应用使用的旧用户注册，不能降低机器级加载项。</summary>
        public bool CanRemoveUserRegistration =>
            !IsCurrentAddIn && Registration.UserRegistrationExists && !Registration.MachineRegistrationExists
            && !IsRecognizedByExcel;

        public string DisplayName => string.IsNullOrWhiteSpace(Registration.FriendlyName)
            ? Registration.ProgId : Registration.FriendlyName;

        /// <summary>
        /// Checks in a fixed order: the live session first, then manifest problems, then
        /// registration completeness. For example, with no session, a LocalFile manifest whose
        /// LocalFileExists is null and RegistrationComplete true, neither manifest branch fires and
        /// the result is "Excel 未识别".
        /// </summary>
        public string HealthText
        {
            get
            {
                if (IsRecognizedByExcel)
                {
                    // An access error outranks the connection flag, so a session with an error
                    // reports an unknown state.
                    if (!string.IsNullOrEmpty(Session.AccessError)) return "状态未知";
                    return IsConnected ? "已连接" : "当前未连接";
                }
                if (Registration.Manifest.HasManifest)
                {
                    // Only a definite false counts as missing; a null LocalFileExists falls
                    // through to the later checks.
                    if (Registration.Manifest.Kind == ComAddInManifestKind.LocalFile
                        && Registration.Manifest.LocalFileExists == false)
                    {
                        return "清单缺失";
                    }
                    if (Registration.Manifest.Kind == ComAddInManifestKind.Unknown) return "清单异常";
                }
                // With no session and no manifest problem, the text depends only on
                // RegistrationComplete.
                return Registration.RegistrationComplete ? "Excel 未识别" : "注册异常";
            }
        }
    }
}
