/*
 * Builds one list of COM add-ins by joining the registration store's entries with the states that
 * the running Excel session reports, and can also list Excel file add-ins with a flag for whether
 * the user has a reference to them. Every edit first runs guard checks, such as a non-blank ProgID
 * that is not this add-in's own, then changes the store or gateway, then asks the matching gateway
 * to refresh. The file add-in gateway and its registration store are optional. Without the
 * gateway, file listing returns an empty array and the file edits throw UserFacingException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalveVia.Domain.AddIns;
using TalveVia.Domain.Common;

namespace TalveVia.Application.AddIns;

/// <summary>
/// Synchronizes registration data and live Excel addin state without leaking
/// registry or COM automation details into the UI.
/// </summary>
public sealed class ComAddInManagementService : IComAddInManagementService
{
    /// <summary>
    /// Only the integer forms of Disabled, LoadAtStartup and LoadOnDemand (0, 3 and 8) pass
    /// SetLoadBehavior, so a request for 2 is rejected before anything is written.
    /// </summary>
    private static readonly int[] EditableLoadBehaviors =
    {
        (int)ComAddInLoadMode.Disabled,
        (int)ComAddInLoadMode.LoadAtStartup,
        (int)ComAddInLoadMode.LoadOnDemand
    };

    private readonly IComAddInRegistrationStore _registrationStore;
    private readonly IExcelComAddInSessionGateway _sessionGateway;
    private readonly IExcelFileAddInGateway _fileAddInGateway;
    private readonly IExcelFileAddInRegistrationStore _fileAddInRegistrationStore;
    /// <summary>
    /// Null becomes an empty string. Every comparison against this value ignores case.
    /// </summary>
    private readonly string _currentProgId;

    /// <summary>
    /// Passes null for both file add-in collaborators, which turns off the file add-in listing and
    /// editing.
    /// </summary>
    public ComAddInManagementService(
        IComAddInRegistrationStore registrationStore,
        IExcelComAddInSessionGateway sessionGateway,
        string currentProgId)
        : this(registrationStore, sessionGateway, null, null, currentProgId)
    {
    }

    public ComAddInManagementService(
        IComAddInRegistrationStore registrationStore,
        IExcelComAddInSessionGateway sessionGateway,
        IExcelFileAddInGateway fileAddInGateway,
        IExcelFileAddInRegistrationStore fileAddInRegistrationStore,
        string currentProgId)
    {
        // The two COM collaborators are required. The file add-in gateway and store are kept even
        // when null, and every method checks them before use.
        _registrationStore = registrationStore ?? throw new ArgumentNullException(nameof(registrationStore));
        _sessionGateway = sessionGateway ?? throw new ArgumentNullException(nameof(sessionGateway));
        _fileAddInGateway = fileAddInGateway;
        _fileAddInRegistrationStore = fileAddInRegistrationStore;
        _currentProgId = currentProgId ?? string.Empty;
    }

    public IReadOnlyList<ComAddInInfo> GetAddIns()
    {
        return MergeAddIns(_sessionGateway.ReadAll(), _registrationStore.ReadAll());
    }

    public IReadOnlyList<ExcelFileAddInInfo> GetFileAddIns()
    {
        // With a gateway but no registration store, ResolveFileAddInReferences hands the items
        // back unchanged.
        return _fileAddInGateway == null
            ? Array.Empty<ExcelFileAddInInfo>()
            : ResolveFileAddInReferences(_fileAddInGateway.ReadAll());
    }

    /// <summary>
    /// Starts the registry read on the thread pool first, so it overlaps the session read and the
    /// file add-in read that run on the calling thread. It then awaits the registry result. The
    /// token only stops Task.Run from starting if it is already cancelled; after that, cancellation
    /// is noticed only at the two ThrowIfCancellationRequested checks.
    /// </summary>
    public async System.Threading.Tasks.Task<AddInCatalog> LoadCatalogAsync(IProgress<string> progress, System.Threading.CancellationToken cancellationToken)
    {
        if (progress == null)
        {
            // A null progress sink becomes a no-op, so the Report calls below never need null
            // checks.
            progress = new Progress<string>(_ => { });
        }

        progress.Report("正在读取注册表（HKLM / HKCU）…");
        var registrationTask = System.Threading.Tasks.Task.Run(() => _registrationStore.ReadAll(), cancellationToken);
        progress.Report("正在读取 Excel 会话中的加载项…");
        var sessions = _sessionGateway.ReadAll();
        IReadOnlyList<ExcelFileAddInInfo> fileAddIns = _fileAddInGateway?.ReadAll() ?? Array.Empty<ExcelFileAddInInfo>();
        var registrations = await registrationTask;
        cancellationToken.ThrowIfCancellationRequested();
        progress.Report("正在核对文件加载项注册引用…");
        // Reference resolution, which queries the store once per item, runs on the thread pool
        // only when there are file add-ins and a store. Otherwise the items are returned as the
        // gateway read them.
        if (fileAddIns.Count > 0 && _fileAddInRegistrationStore != null)
        {
            fileAddIns = await System.Threading.Tasks.Task.Run(() => ResolveFileAddInReferences(fileAddIns), cancellationToken);
        }
        cancellationToken.ThrowIfCancellationRequested();
        progress.Report("正在整理加载项列表…");
        return new AddInCatalog(MergeAddIns(sessions, registrations), fileAddIns);
    }

    /// <summary>
    /// Session states with a blank ProgID are dropped. Duplicate ProgIDs, compared without case,
    /// keep their first state. Example: registrations A and B, with session states for B and C,
    /// yield A with no state, B with its state, then a placeholder for C.
    /// </summary>
    private IReadOnlyList<ComAddInInfo> MergeAddIns(
        IEnumerable<ComAddInSessionState> sessionStates,
        IReadOnlyList<ComAddInRegistration> registrations)
    {
        var sessionByProgId = sessionStates
            .Where(item => !string.IsNullOrWhiteSpace(item.ProgId))
            .GroupBy(item => item.ProgId!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        var items = new List<ComAddInInfo>();
        // Registered add-ins come first, sorted by friendly name and then ProgID with the default
        // comparer. Session-only add-ins follow, sorted by ProgID.
        foreach (var registration in registrations.OrderBy(item => item.FriendlyName).ThenBy(item => item.ProgId))
        {
            sessionByProgId.TryGetValue(registration.ProgId, out var state);
            items.Add(new ComAddInInfo(
                registration,
                state,
                string.Equals(registration.ProgId, _currentProgId, StringComparison.OrdinalIgnoreCase)));
            // Removing the matched state leaves only unregistered session states for the second
            // loop. A second registration with the same ProgID therefore gets a null state.
            sessionByProgId.Remove(registration.ProgId);
        }
        foreach (var state in sessionByProgId.Values.OrderBy(item => item.ProgId))
        {
            // A session-only add-in gets a synthetic registration: its ProgID fills the first two
            // values, both hives are marked absent, no load behavior is set, and it is flagged
            // incomplete with a diagnostic message.
            var placeholder = new ComAddInRegistration(
                state.ProgId!,
                state.ProgId!,
                state.Description,
                string.Empty,
                machineRegistrationExists: false,
                userRegistrationExists: false,
                machineLoadBehavior: null,
                userLoadBehavior: null,
                registrationComplete: false,
                registrationDiagnostic: "Excel 当前能够识别该加载项，但未找到当前架构下的 Addins 注册项。");
            items.Add(new ComAddInInfo(
                placeholder,
                state,
                string.Equals(state.ProgId, _currentProgId, StringComparison.OrdinalIgnoreCase)));
        }

        return items;
    }

    private IReadOnlyList<ExcelFileAddInInfo> ResolveFileAddInReferences(IReadOnlyList<ExcelFileAddInInfo> items)
    {
        if (_fileAddInRegistrationStore == null)
        {
            return items;
        }

        // ToArray materializes the results, so each item's reference check runs once here and not
        // every time the list is enumerated.
        return items
            .Select(item => item.WithRemovableUserReference(_fileAddInRegistrationStore.HasUserReference(item.FullName)))
            .ToArray();
    }

    public void SetLoadBehavior(string progId, int loadBehavior)
    {
        // The guard runs before the range check, so a blank ProgID or this add-in's own ProgID is
        // rejected whatever value is passed.
        EnsureEditable(progId);
        if (!EditableLoadBehaviors.Contains(loadBehavior))
        {
            throw new UserFacingException("不支持的加载行为。请选择“不自动加载”、“Excel 启动时加载”或“按需加载”。");
        }

        // Only the user-level load behavior is written. The machine-level value stays as
        // installed.
        _registrationStore.SetUserLoadBehavior(progId, loadBehavior);
        _sessionGateway.Refresh();
    }

    public void RestoreInstalledDefault(string progId)
    {
        EnsureEditable(progId);
        // Removing the user-level override lets the machine-level load behavior apply again.
        _registrationStore.RemoveUserLoadBehavior(progId);
        _sessionGateway.Refresh();
    }

    public void RemoveInvalidUserRegistration(string progId)
    {
        EnsureEditable(progId);
        // Reads the store again rather than relying on an earlier list, so the checks below see
        // the current registration state.
        var registration = _registrationStore.ReadAll()
            .FirstOrDefault(item => string.Equals(item.ProgId, progId, StringComparison.OrdinalIgnoreCase));
        // All three checks must pass in this order: a user registration exists, no machine
        // registration exists, and the Excel session does not report the ProgID.
        if (registration == null || !registration.UserRegistrationExists)
        {
            throw new UserFacingException("未找到可清理的当前用户 Excel 加载项注册。");
        }
        if (registration.MachineRegistrationExists)
        {
            throw new UserFacingException("该加载项具有机器级安装注册，请通过 Windows“已安装的应用”或原安装程序卸载。");
        }
        if (_sessionGateway.ReadAll().Any(item => string.Equals(item.ProgId, progId, StringComparison.OrdinalIgnoreCase)))
        {
            throw new UserFacingException("Excel 当前仍能识别该加载项，不能将它作为失效注册项清理。");
        }

        _registrationStore.RemoveUserRegistration(registration.ProgId);
        _sessionGateway.Refresh();
    }

    public void SetFileAddInInstalled(string fullName, bool installed)
    {
        if (_fileAddInGateway == null)
        {
            throw new UserFacingException("当前 Excel 会话不支持管理文件加载项。");
        }

        // The lookup by full name ignores case. The gateway's own spelling of the name is then
        // passed to SetInstalled.
        var item = _fileAddInGateway.ReadAll().FirstOrDefault(candidate =>
            string.Equals(candidate.FullName, fullName, StringComparison.OrdinalIgnoreCase));
        if (item == null)
        {
            throw new UserFacingException("没有找到指定的 Excel 文件加载项。请重新扫描。");
        }
        if (!item.CanChangeInstalled)
        {
            throw new UserFacingException($"该加载项当前不能启用或禁用：{item.Diagnostic}");
        }

        _fileAddInGateway.SetInstalled(item.FullName, installed);
        _fileAddInGateway.Refresh();
    }

    public void RemoveMissingFileAddInRegistration(string fullName)
    {
        if (_fileAddInGateway == null || _fileAddInRegistrationStore == null)
        {
            throw new UserFacingException("当前环境不支持清理文件加载项引用。");
        }

        // Goes through GetFileAddIns, which applies the store's user-reference check, rather than
        // reading the gateway directly as SetFileAddInInstalled does. CanRemoveRegistration is
        // then tested on that result.
        var item = GetFileAddIns().FirstOrDefault(candidate =>
            string.Equals(candidate.FullName, fullName, StringComparison.OrdinalIgnoreCase));
        if (item == null)
        {
            throw new UserFacingException("没有找到指定的 Excel 文件加载项。请重新扫描。");
        }
        if (!item.CanRemoveRegistration)
        {
            throw new UserFacingException("只能清理已禁用、文件缺失且能精确定位的当前用户加载项引用。");
        }

        _fileAddInRegistrationStore.RemoveUserReferences(item.FullName);
        _fileAddInGateway.Refresh();
    }

    /// <summary>
    /// Rejects a blank ProgID, and rejects this add-in's own ProgID without regard to case. The
    /// latter keeps the user from disabling it from a page that would then be out of reach.
    /// </summary>
    private void EnsureEditable(string progId)
    {
        if (string.IsNullOrWhiteSpace(progId))
        {
            throw new UserFacingException("加载项 ProgID 为空，无法修改。");
        }
        if (string.Equals(progId, _currentProgId, StringComparison.OrdinalIgnoreCase))
        {
            throw new UserFacingException("不能从当前页面停用 TalveVia，否则下次将无法从此处恢复。请使用 Excel 自带的 COM 加载项管理界面。");
        }
    }
}
