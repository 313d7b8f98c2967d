/*
 * Display models for workbook diagnostics. DiagnosticItemViewModel copies a diagnostic item into
 * display strings and wraps each repair option in a DiagnosticRepairOptionViewModel. Both classes
 * store repair results in private fields through ApplyRepairResult, then raise notifications by
 * hand for the read-only properties built on those fields. WorkbookRepairResultViewModel is built
 * once from a repair result and does not derive from ViewModelBase, so it raises no notifications.
 * Severity, risk and status values map to labels through switch expressions whose fallbacks cover
 * every unlisted value.
 */
namespace TalveVia.Infrastructure.UI.Wpf.ViewModels;

using System.Collections.ObjectModel;
using System.Linq;
using TalveVia.Domain.ExcelTools;
using TalveVia.Infrastructure.UI.Wpf.Base;

/// <summary>诊断项展示模型。</summary>
public sealed class DiagnosticItemViewModel : ViewModelBase
{
    /// <summary>
    /// Null until the first ApplyRepairResult, which keeps HasRepairResult false.
    /// </summary>
    private string _repairStatus;
    private string _repairDetail;

    /// <summary>
    /// 构造诊断项展示模型。
    /// </summary>
    public DiagnosticItemViewModel(WorkbookDiagnosticItem source)
    {
        // source must not be null; its members are read directly here.
        Source = source;
        Code = source.Code;
        Severity = GetSeverityText(source.Severity);
        Problem = source.Problem;
        // Example: eight locations A1 to A8 give "A1、A2、A3、A4、A5、A6 等 8 项". Six or fewer are all
        // joined, with no suffix.
        Locations = string.Join("、", source.Locations.Take(6)) + (source.Locations.Count > 6 ? $" 等 {source.Locations.Count} 项" : string.Empty);
        ManualRecommendation = source.ManualRecommendation;
        UnavailableReason = source.UnavailableReason;
        // Builds one option model per source option, in source order; the collection is created
        // only here.
        RepairOptions = new ObservableCollection<DiagnosticRepairOptionViewModel>(
            source.RepairOptions.Select(option => new DiagnosticRepairOptionViewModel(option)));
    }

    /// <summary>原始诊断信息。</summary>
    public WorkbookDiagnosticItem Source { get; }
    /// <summary>问题分类。</summary>
    public string Category => Source.Category;
    /// <summary>问题代码。</summary>
    public string Code { get; }
    /// <summary>严重程度文本。</summary>
    public string Severity { get; }
    /// <summary>问题描述。</summary>
    public string Problem { get; }
    /// <summary>位置摘要文本。</summary>
    public string Locations { get; }
    /// <summary>人工建议文本。</summary>
    public string ManualRecommendation { get; }
    /// <summary>不可修复原因文本。</summary>
    public string UnavailableReason { get; }
    /// <summary>可用修复方案集合。</summary>
    public ObservableCollection<DiagnosticRepairOptionViewModel> RepairOptions { get; }
    /// <summary>是否可按当前方案修复。</summary>
    public bool CanAutoRepair => Source.CanAutoRepair;
    /// <summary>是否存在人工处理建议。</summary>
    public bool HasManualRecommendation => !string.IsNullOrWhiteSpace(ManualRecommendation);
    /// <summary>是否存在不可修复原因。</summary>
    public bool HasUnavailableReason => !string.IsNullOrWhiteSpace(UnavailableReason);
    /// <summary>是否已有修复结果。</summary>
    public bool HasRepairResult => !string.IsNullOrEmpty(_repairStatus);
    /// <summary>修复结果文本。</summary>
    public string RepairStatus => _repairStatus;
    /// <summary>修复结果详情。</summary>
    public string RepairDetail => _repairDetail;

    /// <summary>设置最近一次修复后的复检结果。</summary>
    public void ApplyRepairResult(WorkbookDiagnosticValidationResult result)
    {
        // A null result leaves any earlier repair result on display.
        if (result == null) return;
        // Any status other than Resolved or ExpectedResidual is shown as still present.
        _repairStatus = result.Status switch
        {
            WorkbookDiagnosticValidationStatus.Resolved => "已解决",
            WorkbookDiagnosticValidationStatus.ExpectedResidual => "部分处理",
            _ => "仍存在",
        };
        // The detail is stored as given, with no blank check.
        _repairDetail = result.Detail;
        // These three properties are getters over private fields, so WPF learns of the change only
        // through these manual notifications.
        OnPropertyChanged(nameof(RepairStatus));
        OnPropertyChanged(nameof(RepairDetail));
        OnPropertyChanged(nameof(HasRepairResult));
    }

    /// <summary>格式化严重程度文本。</summary>
    internal static string GetSeverityText(DiagnosticSeverity severity) => severity switch
    {
        DiagnosticSeverity.Critical => "严重",
        DiagnosticSeverity.Error => "错误",
        DiagnosticSeverity.Warning => "需关注",
        _ => "信息",
    };
}
/// <summary>诊断修复方案展示模型。</summary>
public sealed class DiagnosticRepairOptionViewModel : ViewModelBase
{
    private bool _isSelected;
    private string _resultStatus;
    private string _resultDetail;
    /// <summary>
    /// Starts true; only the setter changes it.
    /// </summary>
    private bool _canSelect = true;

    /// <summary>
    /// 构造诊断修复方案展示模型。
    /// </summary>
    public DiagnosticRepairOptionViewModel(WorkbookRepairOption source)
    {
        // source must not be null. IsHighRisk and IsValuePreserving re-read Source.Action on every
        // access.
        Source = source;
        Code = source.Action.Code;
        Title = source.Action.Title;
        Description = source.Action.Description;
        // HighRisk and any unlisted level both fall through to the "高风险" label.
        Risk = FormatRiskText(source.Action.RiskLevel);
        IsRecommended = source.Action.IsRecommended;
    }

    /// <summary>原始修复方案。</summary>
    public WorkbookRepairOption Source { get; }
    /// <summary>方案代码。</summary>
    public string Code { get; }
    /// <summary>方案标题。</summary>
    public string Title { get; }
    /// <summary>方案说明。</summary>
    public string Description { get; }
    /// <summary>风险等级文本。</summary>
    public string Risk { get; }
    /// <summary>是否为推荐方案。</summary>
    public bool IsRecommended { get; }
    /// <summary>是否存在高风险。</summary>
    public bool IsHighRisk => Source.Action.RiskLevel == WorkbookRepairRiskLevel.HighRisk;
    /// <summary>是否含可保值有损风险。</summary>
    public bool IsValuePreserving => Source.Action.RiskLevel == WorkbookRepairRiskLevel.ValuePreserving;

    /// <summary>是否被选中执行。</summary>
    public bool IsSelected
    {
        get => _isSelected;
        // Notifies through SetProperty, so two-way bindings such as a check box stay in sync.
        set => SetProperty(ref _isSelected, value);
    }

    /// <summary>是否允许选择。</summary>
    public bool CanSelect
    {
        get => _canSelect;
        set => SetProperty(ref _canSelect, value);
    }
    /// <summary>是否已有执行结果。</summary>
    public bool HasResult => !string.IsNullOrEmpty(_resultStatus);
    /// <summary>执行结果文本。</summary>
    public string ResultStatus => _resultStatus;
    /// <summary>执行结果详情。</summary>
    public string ResultDetail => _resultDetail;

    /// <summary>应用本次修复执行结果。</summary>
    public void ApplyRepairResult(WorkbookRepairActionResult result)
    {
        // A null result keeps the previous result text.
        if (result == null) return;
        // Any result with Applied false shows "未应用", whatever its detail says.
        _resultStatus = result.Applied ? "已执行" : "未应用";
        _resultDetail = result.Detail;
        // The result getters have no setters, so each change is announced by hand, as in
        // DiagnosticItemViewModel.
        OnPropertyChanged(nameof(ResultStatus));
        OnPropertyChanged(nameof(ResultDetail));
        OnPropertyChanged(nameof(HasResult));
    }

    /// <summary>
    /// 格式化风险等级文本。
    /// </summary>
    static string FormatRiskText(WorkbookRepairRiskLevel risk) => risk switch
    {
        WorkbookRepairRiskLevel.Lossless => "无损",
        WorkbookRepairRiskLevel.LowRisk => "低风险",
        WorkbookRepairRiskLevel.ValuePreserving => "有损可保值",
        _ => "高风险",
    };
}

/// <summary>诊断修复后的离线验证展示模型。</summary>
public sealed class WorkbookRepairResultViewModel
{
    /// <summary>
    /// 构造诊断修复结果展示模型。
    /// </summary>
    public WorkbookRepairResultViewModel(WorkbookRepairResult result)
    {
        Result = result;
        // Only Succeeded counts as success. A null result gives IsSuccess false and the title
        // "修复未完成".
        IsSuccess = result != null && result.Status == WorkbookRepairStatus.Succeeded;
        // ValidationFailed is tested first to give it its own title; it is not Succeeded, so
        // IsSuccess stays false. Every other non-success status shows "修复未完成".
        Title = result != null && result.Status == WorkbookRepairStatus.ValidationFailed
            ? "修复完成，但离线验证失败"
            : IsSuccess ? "修复完成，离线验证通过" : "修复未完成";
        // A fallback message stands in when there is no result.
        Message = result != null ? result.Message : "没有修复结果。";
        // An empty path makes HasOutput false.
        OutputPath = result != null ? result.OutputPath : string.Empty;
        // A result with no Validation object gives an empty detail instead of null.
        ValidationDetail = result != null && result.Validation != null ? result.Validation.Detail : string.Empty;
    }

    /// <summary>原始修复结果。</summary>
    public WorkbookRepairResult Result { get; }
    /// <summary>是否离线验证通过。</summary>
    public bool IsSuccess { get; }
    /// <summary>结果标题。</summary>
    public string Title { get; }
    /// <summary>结果摘要。</summary>
    public string Message { get; }
    /// <summary>修复文件路径。</summary>
    public string OutputPath { get; }
    /// <summary>验证详情。</summary>
    public string ValidationDetail { get; }
    /// <summary>是否已经生成副本。</summary>
    public bool HasOutput => !string.IsNullOrEmpty(OutputPath);
}
