/*
 * Turns a WorkbookDiagnosticReport into display state for a WPF report view: formatted sizes and
 * percentages, findings grouped into fixed sections with navigation anchors, and selectable repair
 * options. Option changes go through one PropertyChanged handler, which keeps options that share
 * an exclusive group code from being selected together. The repair workflow is driven from outside
 * in order: BeginRepair, then any number of ShowRepairProgress calls, then either ShowRepairResult
 * or ReturnToSelection. Most status properties are computed getters over Result, _isRepairing and
 * _repairFailureMessage, so each workflow method raises change notifications for them by hand. The
 * smaller view models turn report parts into display strings once, at construction.
 */
using TalveVia.Infrastructure.UI.Wpf.Base;
using TalveVia.Domain.ExcelTools;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace TalveVia.Infrastructure.UI.Wpf.ViewModels
{
    public sealed class WorkbookDiagnosticReportViewModel : ViewModelBase
    {
        /// <summary>
        /// Package overhead counts as elevated only when it is at least 1 MiB and at least 10% of
        /// the total. Example: 1 MiB of an 8 MiB file is 12.5% and qualifies, but 2 MiB of 40 MiB
        /// is 5% and does not.
        /// </summary>
        private const long ElevatedPackageOverheadMinimumBytes = 1024L * 1024L;
        private const double ElevatedPackageOverheadMinimumPercentage = 10.0;

        private SizeCategoryViewModel _selectedSizeCategory;
        /// <summary>
        /// Re-entrancy guard: RepairOptionPropertyChanged sets it while clearing conflicting
        /// options, so the nested IsSelected events it triggers return early.
        /// </summary>
        private bool _updatingRepairSelection;
        private bool _isRepairing;
        /// <summary>
        /// Null or whitespace means no failure; BeginRepair and ShowRepairResult reset it to empty,
        /// and ReturnToSelection sets it to the caller's message.
        /// </summary>
        private string _repairFailureMessage;

        /// <summary>
        /// Shared with the workflow methods, and WorkflowStatusDetail shows its Message while a
        /// repair is running.
        /// </summary>
        public ProgressViewModel Progress { get; } =
            new ProgressViewModel("修复副本", "正在准备修复副本...");

        public WorkbookDiagnosticReportViewModel(WorkbookDiagnosticReport report)
        {
            // A null report is replaced by a placeholder, so the members below read Report without
            // null checks.
            Report = report ?? new WorkbookDiagnosticReport(
                string.Empty,
                null,
                null);
            WorkbookName = string.IsNullOrEmpty(Report.WorkbookName)
                ? "(未命名)"
                : Report.WorkbookName;
            TotalSize = FormatBytes(Report.SizeAnalysis.TotalBytes);
            PackageOverhead = FormatBytes(Report.SizeAnalysis.PackageOverheadBytes);
            // Overhead share of the total, or 0 when the total is not positive. Example: 1048576
            // of 8388608 bytes gives 12.5, shown as "12.5%".
            PackageOverheadPercentage = Report.SizeAnalysis.TotalBytes > 0
                ? Report.SizeAnalysis.PackageOverheadBytes * 100.0
                / Report.SizeAnalysis.TotalBytes
                : 0;
            PackageOverheadPercentageText = PackageOverheadPercentage.ToString("0.0") + "%";
            SizeNotice = Report.SizeAnalysis.Notice;
            SizeCategories = new ObservableCollection<SizeCategoryViewModel>(
                Report.SizeAnalysis.Categories.Select(category =>
                    new SizeCategoryViewModel(
                        category,
                        Report.SizeAnalysis.TotalBytes)));
            SizeParts = new ObservableCollection<PackagePartViewModel>();
            HiddenIssues = new ObservableCollection<HiddenContentIssueViewModel>(
                Report.HiddenContent.Issues.Select(issue =>
                    new HiddenContentIssueViewModel(issue)));
            // Only checks that were partially covered become notices.
            CoverageNotices = new ObservableCollection<CoverageNoticeViewModel>(
                Report.IntegrityAnalysis.Coverage
                    .Where(item => item.IsPartiallyCovered)
                    .Select(item => new CoverageNoticeViewModel(item)));
            DiagnosticItems = new ObservableCollection<DiagnosticItemViewModel>(
                Report.DiagnosticItems.Select(item =>
                    new DiagnosticItemViewModel(item)));
            // Subscribes before any defaults are applied, so every later selection change,
            // including user clicks, passes through the conflict handler.
            foreach (DiagnosticRepairOptionViewModel option in DiagnosticItems
                .SelectMany(item => item.RepairOptions))
            {
                option.PropertyChanged += RepairOptionPropertyChanged;
            }
            // Applies default selections greedily in document order: an option is skipped if it
            // conflicts with one already selected. Example: if defaults A and B share a group
            // code, A is selected and B stays off.
            foreach (DiagnosticRepairOptionViewModel option in DiagnosticItems
                .SelectMany(item => item.RepairOptions)
                .Where(item => item.Source.Action.DefaultSelected))
            {
                bool conflicts = SelectedOptions.Any(selected =>
                    Conflicts(selected, option));
                if (!conflicts)
                    option.IsSelected = true;
            }

            string[] knownCategories = { "定义名称", "外部链接", "包结构", "样式", "性能" };
            // Builds six groups, one per known category in array order plus a final catch-all. The
            // indexes 0 to 5 below depend on that order. Category matching is exact, ordinal and
            // case-sensitive, so a category that differs only in case lands in the catch-all
            // group.
            var groups = knownCategories
                .Select(category => new
                {
                    Category = category,
                    Items = DiagnosticItems.Where(item => item.Category == category).ToList()
                })
                .Concat(new[]
                {
                    new
                    {
                        Category = "其他发现",
                        Items = DiagnosticItems
                            .Where(item => !knownCategories.Contains(item.Category))
                            .ToList()
                    }
                })
                .ToList();
            DefinedNameItems = AsReadOnly(groups[0].Items);
            ExternalLinkItems = AsReadOnly(groups[1].Items);
            PackageItems = AsReadOnly(groups[2].Items);
            StyleItems = AsReadOnly(groups[3].Items);
            PerformanceItems = AsReadOnly(groups[4].Items);
            OtherItems = AsReadOnly(groups[5].Items);
            // Each section anchor is visible only when its section has content, except the size
            // anchor, which is always shown.
            Anchors = new ObservableCollection<WorkbookDiagnosticAnchorViewModel>
            {
                CreateAnchor(
                    "defined-names",
                    "AnchorDefinedNames",
                    "定义名称",
                    DefinedNameItems.Count > 0),
                CreateAnchor(
                    "external-links",
                    "AnchorExternalLinks",
                    "外部链接",
                    ExternalLinkItems.Count > 0),
                CreateAnchor(
                    "package",
                    "AnchorPackage",
                    "包结构",
                    PackageItems.Count > 0),
                CreateAnchor(
                    "styles",
                    "AnchorStyles",
                    "样式",
                    StyleItems.Count > 0),
                CreateAnchor(
                    "performance",
                    "AnchorPerformance",
                    "性能",
                    PerformanceItems.Count > 0),
                CreateAnchor(
                    "other",
                    "AnchorOther",
                    "其他发现",
                    OtherItems.Count > 0),
                CreateAnchor(
                    "hidden",
                    "AnchorHidden",
                    "隐藏内容",
                    Report.HiddenContent.HasIssues),
                CreateAnchor("size", "AnchorSize", "体积占用", true)
            };

            // Selects the first category so that SizeParts is filled when the view opens.
            if (SizeCategories.Count > 0)
                SelectedSizeCategory = SizeCategories[0];
        }

        public WorkbookDiagnosticReport Report { get; }
        public string WorkbookName { get; }
        public string TotalSize { get; }
        public string PackageOverhead { get; }
        public double PackageOverheadPercentage { get; }
        public string PackageOverheadPercentageText { get; }
        /// <summary>
        /// Requires a detailed size analysis as well as both thresholds.
        /// </summary>
        public bool IsPackageOverheadElevated =>
            Report.SizeAnalysis.IsDetailed
            && Report.SizeAnalysis.PackageOverheadBytes >= ElevatedPackageOverheadMinimumBytes
            && PackageOverheadPercentage >= ElevatedPackageOverheadMinimumPercentage;
        public string PackageOverheadStatus =>
            IsPackageOverheadElevated ? "占比偏高" : "正常范围";
        public string PackageOverheadDetail =>
            IsPackageOverheadElevated
                ? "容器目录与文件头占用明显偏高，可能存在异常数量的包记录；修复前需要结合包结构进一步确认。"
                : "由 ZIP 目录、文件头和路径记录构成，不属于工作表内容，通常无需处理。";
        public string SizeNotice { get; }
        public bool HasDetailedSizeAnalysis => Report.SizeAnalysis.IsDetailed;
        public bool HasHiddenIssues => Report.HiddenContent.HasIssues;
        public bool IsExternalFile => Report.IsExternalFile;
        public string SourceDescription =>
            Report.IsExternalFile
                ? "离线文件诊断（未调用 Office）"
                : "当前文档只读快照诊断";
        /// <summary>
        /// Adds warning-severity hidden issues, integrity problems, and one more if package
        /// overhead is elevated. Informational hidden issues are not counted.
        /// </summary>
        public int WarningCount => Report.HiddenContent.Issues.Count(issue =>
                issue.Severity == HiddenContentSeverity.Warning)
            + Report.IntegrityAnalysis.ProblemCount
            + (IsPackageOverheadElevated ? 1 : 0);
        public bool CanRepair => Report.RepairPlan != null && Report.RepairPlan.CanRepair;
        /// <summary>
        /// Repair is blocked once a result exists; ReturnToSelection does not clear Result.
        /// </summary>
        public bool CanExecuteRepair =>
            SelectedRepairActionCount > 0 && !IsRepairing && !HasRepairResult;
        /// <summary>
        /// Enumerates the option tree on each read, so the UI sees the new count only after a
        /// notification is raised.
        /// </summary>
        public int SelectedRepairActionCount => SelectedOptions.Count();
        public ObservableCollection<SizeCategoryViewModel> SizeCategories { get; }
        public ObservableCollection<PackagePartViewModel> SizeParts { get; }
        public ObservableCollection<HiddenContentIssueViewModel> HiddenIssues { get; }
        public ObservableCollection<CoverageNoticeViewModel> CoverageNotices { get; }
        public bool HasIncompleteCoverage =>
            Report.IntegrityAnalysis.HasIncompleteCoverage;
        public ObservableCollection<DiagnosticItemViewModel> DiagnosticItems { get; }
        public ObservableCollection<WorkbookDiagnosticAnchorViewModel> Anchors { get; }
        public IReadOnlyList<DiagnosticItemViewModel> DefinedNameItems { get; }
        public IReadOnlyList<DiagnosticItemViewModel> ExternalLinkItems { get; }
        public IReadOnlyList<DiagnosticItemViewModel> PackageItems { get; }
        public IReadOnlyList<DiagnosticItemViewModel> StyleItems { get; }
        public IReadOnlyList<DiagnosticItemViewModel> PerformanceItems { get; }
        public IReadOnlyList<DiagnosticItemViewModel> OtherItems { get; }
        public bool HasNoDiagnosticFindings =>
            DiagnosticItems.Count == 0
            && !HasHiddenIssues
            && !IsPackageOverheadElevated;
        /// <summary>
        /// Lazy query over all items' options; each enumeration reflects the current IsSelected
        /// flags.
        /// </summary>
        public IEnumerable<DiagnosticRepairOptionViewModel> SelectedOptions =>
            DiagnosticItems
                .SelectMany(item => item.RepairOptions)
                .Where(option => option.IsSelected);
        public WorkbookRepairResultViewModel Result { get; private set; }
        public bool IsRepairing => _isRepairing;
        public bool HasRepairResult => Result != null;
        public bool HasRepairFailure => !string.IsNullOrWhiteSpace(_repairFailureMessage);
        public bool HasSuccessfulRepairResult => Result != null && Result.IsSuccess;
        public bool HasFailedRepairResult =>
            Result != null
            && Result.Result != null
            && Result.Result.Status == WorkbookRepairStatus.Failed;
        /// <summary>
        /// True when a result exists and is not a success, but its status is not Failed, or the
        /// inner result is null.
        /// </summary>
        public bool HasValidationFailure =>
            Result != null && !Result.IsSuccess && !HasFailedRepairResult;
        public string RepairFailureMessage => _repairFailureMessage ?? string.Empty;
        /// <summary>
        /// Checks run in priority order: a running repair wins, then any failure, then success,
        /// then a validation shortfall, then the default.
        /// </summary>
        public string WorkflowStatusText
        {
            get
            {
                if (IsRepairing)
                    return "正在修复副本";
                if (HasRepairFailure || HasFailedRepairResult)
                    return "修复失败";
                if (HasSuccessfulRepairResult)
                    return "修复完成 · 离线验证通过";
                if (HasValidationFailure)
                    return "修复完成 · 仍需关注";
                return "诊断完成";
            }
        }
        public string WorkflowStatusDetail
        {
            get
            {
                if (IsRepairing)
                    return Progress.Message;
                if (HasRepairFailure)
                    return RepairFailureMessage;
                if (HasSuccessfulRepairResult)
                    return Result.Message;
                if (HasValidationFailure || HasFailedRepairResult)
                    return Result.Message;
                return SourceStatusText;
            }
        }
        /// <summary>
        /// Returns null for external files, so in that case WorkflowStatusDetail falls back to
        /// null.
        /// </summary>
        public string SourceStatusText =>
            Report.IsExternalFile
                ? null
                : "诊断基于当前文档的只读快照";

        /// <summary>
        /// Clears any earlier result and failure and locks every option against changes. It then
        /// raises notifications for every computed status property that depends on these fields.
        /// </summary>
        public void BeginRepair()
        {
            Result = null;
            _repairFailureMessage = string.Empty;
            Progress.SetProgress("正在准备修复副本...");
            _isRepairing = true;
            foreach (DiagnosticRepairOptionViewModel option
                in DiagnosticItems.SelectMany(item => item.RepairOptions))
            {
                option.CanSelect = false;
            }
            OnPropertyChanged(nameof(Result));
            OnPropertyChanged(nameof(IsRepairing));
            OnPropertyChanged(nameof(HasRepairResult));
            OnPropertyChanged(nameof(HasRepairFailure));
            OnPropertyChanged(nameof(RepairFailureMessage));
            OnPropertyChanged(nameof(HasSuccessfulRepairResult));
            OnPropertyChanged(nameof(HasFailedRepairResult));
            OnPropertyChanged(nameof(HasValidationFailure));
            OnPropertyChanged(nameof(WorkflowStatusText));
            OnPropertyChanged(nameof(WorkflowStatusDetail));
            OnPropertyChanged(nameof(CanExecuteRepair));
        }

        /// <summary>
        /// WorkflowStatusDetail reads Progress.Message while repairing, so it has to be refreshed
        /// after each progress update.
        /// </summary>
        public void ShowRepairProgress(string message)
        {
            Progress.SetProgress(message);
            OnPropertyChanged(nameof(WorkflowStatusDetail));
        }

        public void ShowRepairProgress(string message, int current, int total)
        {
            Progress.SetProgress(message, current, total);
            OnPropertyChanged(nameof(WorkflowStatusDetail));
        }

        /// <summary>
        /// Maps the outcome back onto the items and options, then leaves the repairing state.
        /// Options are not re-enabled here, and CanExecuteRepair turns false because a result now
        /// exists.
        /// </summary>
        public void ShowRepairResult(WorkbookRepairResult result)
        {
            _repairFailureMessage = string.Empty;
            Result = new WorkbookRepairResultViewModel(result);
            foreach (DiagnosticItemViewModel item in DiagnosticItems)
            {
                // Finds the first validation entry whose id matches the item's id, ignoring case.
                // When there is no match, or no result or validation, null is passed on.
                WorkbookDiagnosticValidationResult itemResult = result?.Validation?
                    .DiagnosticResults
                    .FirstOrDefault(candidate => string.Equals(
                        candidate.DiagnosticItemId,
                        item.Source.Id,
                        StringComparison.OrdinalIgnoreCase));
                item.ApplyRepairResult(itemResult);
                foreach (DiagnosticRepairOptionViewModel option in item.RepairOptions)
                {
                    // Matches action results to options by code, ignoring case; the first match
                    // wins.
                    WorkbookRepairActionResult actionResult = result?.ActionResults
                        .FirstOrDefault(candidate => string.Equals(
                            candidate.Code,
                            option.Code,
                            StringComparison.OrdinalIgnoreCase));
                    option.ApplyRepairResult(actionResult);
                }
            }
            _isRepairing = false;
            OnPropertyChanged(nameof(Result));
            OnPropertyChanged(nameof(IsRepairing));
            OnPropertyChanged(nameof(HasRepairResult));
            OnPropertyChanged(nameof(HasRepairFailure));
            OnPropertyChanged(nameof(RepairFailureMessage));
            OnPropertyChanged(nameof(HasSuccessfulRepairResult));
            OnPropertyChanged(nameof(HasFailedRepairResult));
            OnPropertyChanged(nameof(HasValidationFailure));
            OnPropertyChanged(nameof(WorkflowStatusText));
            OnPropertyChanged(nameof(WorkflowStatusDetail));
            OnPropertyChanged(nameof(CanExecuteRepair));
        }

        /// <summary>
        /// Returns to option selection after an aborted or failed repair. It records the message,
        /// resets the progress text and unlocks the options. Result is left untouched.
        /// </summary>
        public void ReturnToSelection(string message)
        {
            _repairFailureMessage = message ?? string.Empty;
            Progress.SetProgress("正在准备修复副本...");
            _isRepairing = false;
            foreach (DiagnosticRepairOptionViewModel option
                in DiagnosticItems.SelectMany(item => item.RepairOptions))
            {
                option.CanSelect = true;
            }
            OnPropertyChanged(nameof(IsRepairing));
            OnPropertyChanged(nameof(HasRepairFailure));
            OnPropertyChanged(nameof(RepairFailureMessage));
            OnPropertyChanged(nameof(WorkflowStatusText));
            OnPropertyChanged(nameof(WorkflowStatusDetail));
            OnPropertyChanged(nameof(CanExecuteRepair));
        }
        public SizeCategoryViewModel SelectedSizeCategory
        {
            get => _selectedSizeCategory;
            set
            {
                // If SetProperty reports no change, the parts list is not rebuilt.
                if (!SetProperty(ref _selectedSizeCategory, value))
                    return;
                RefreshSizeParts();
            }
        }

        /// <summary>
        /// Rebuilds the whole parts list for the current category. Percentages are taken against
        /// the workbook total, not the category total.
        /// </summary>
        private void RefreshSizeParts()
        {
            SizeParts.Clear();
            if (SelectedSizeCategory == null)
                return;
            foreach (WorkbookPackagePart part in SelectedSizeCategory.Source.Parts)
                SizeParts.Add(new PackagePartViewModel(part, Report.SizeAnalysis.TotalBytes));
        }

        /// <summary>
        /// Returns null when the report has no plan. Otherwise the codes of the currently selected
        /// options are passed to SelectActions.
        /// </summary>
        public WorkbookRepairPlan CreateSelectedPlan()
        {
            if (Report.RepairPlan == null)
                return null;
            return Report.RepairPlan.SelectActions(SelectedOptions.Select(
                option => option.Code));
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the unit reaches GB. Negative input
        /// counts as 0. Examples: 500 gives "500 B", 1536 gives "1.5 KB", and 5 TiB gives "5120.0
        /// GB".
        /// </summary>
        internal static string FormatBytes(long bytes)
        {
            long value = Math.Max(0, bytes);
            string[] units = { "B", "KB", "MB", "GB" };
            int index = 0;
            double number = value;
            while (number >= 1024 && index < units.Length - 1)
            {
                number /= 1024;
                index++;
            }
            return number.ToString(index == 0 ? "0" : "0.0")
                + " "
                + units[index];
        }

        /// <summary>
        /// Only IsSelected changes matter here, and events raised while conflicts are being cleared
        /// are ignored. Deselecting still falls through to the count and CanExecuteRepair
        /// notifications.
        /// </summary>
        private void RepairOptionPropertyChanged(
            object sender,
            PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(DiagnosticRepairOptionViewModel.IsSelected)
                || _updatingRepairSelection)
            {
                return;
            }
            DiagnosticRepairOptionViewModel selected = sender
                as DiagnosticRepairOptionViewModel;
            if (selected != null && selected.IsSelected)
            {
                // The flag is set before clearing other options, because each other.IsSelected =
                // false raises this handler again. The finally block resets the flag even if a
                // setter throws.
                _updatingRepairSelection = true;
                try
                {
                    foreach (DiagnosticRepairOptionViewModel other in DiagnosticItems
                        .SelectMany(item => item.RepairOptions)
                        .Where(option => !ReferenceEquals(option, selected)
                            && option.IsSelected
                            && Conflicts(option, selected)))
                    {
                        other.IsSelected = false;
                    }
                }
                finally
                {
                    _updatingRepairSelection = false;
                }
            }
            OnPropertyChanged(nameof(SelectedRepairActionCount));
            OnPropertyChanged(nameof(CanExecuteRepair));
        }

        /// <summary>
        /// Two options conflict when they share any exclusive group code, ignoring case. For
        /// example, {"A","B"} and {"b"} conflict. An option with no group codes conflicts with
        /// nothing.
        /// </summary>
        private static bool Conflicts(
            DiagnosticRepairOptionViewModel left,
            DiagnosticRepairOptionViewModel right)
        {
            return left.Source.ExclusiveGroupCodes.Intersect(
                right.Source.ExclusiveGroupCodes,
                StringComparer.OrdinalIgnoreCase).Any();
        }

        private static IReadOnlyList<DiagnosticItemViewModel> AsReadOnly(
            IEnumerable<DiagnosticItemViewModel> items)
        {
            // Copies the list, so the section lists do not change if DiagnosticItems changes
            // later.
            return items.ToList().AsReadOnly();
        }

        private static WorkbookDiagnosticAnchorViewModel CreateAnchor(
            string key,
            string targetName,
            string title,
            bool isVisible)
        {
            return new WorkbookDiagnosticAnchorViewModel(
                key,
                targetName,
                title,
                isVisible);
        }
    }

    /// <summary>
    /// Display values for one size category. Its percentage uses the category's compressed bytes
    /// against the workbook total, or 0 when the total is not positive.
    /// </summary>
    public sealed class SizeCategoryViewModel
    {
        public SizeCategoryViewModel(
            WorkbookSizeCategory source,
            long totalBytes)
        {
            Source = source;
            Name = source.Name;
            Size = WorkbookDiagnosticReportViewModel.FormatBytes(
                source.CompressedBytes);
            Percentage = totalBytes > 0
                ? source.CompressedBytes * 100.0 / totalBytes
                : 0;
            PercentageText = Percentage.ToString("0.0") + "%";
            PartCount = source.Parts.Count;
        }

        public WorkbookSizeCategory Source { get; }
        public string Name { get; }
        public string Size { get; }
        public double Percentage { get; }
        public string PercentageText { get; }
        public int PartCount { get; }
    }

    /// <summary>
    /// Display values for one package part. An empty owner gets a default label, and the percentage
    /// uses compressed bytes against the workbook total.
    /// </summary>
    public sealed class PackagePartViewModel
    {
        public PackagePartViewModel(WorkbookPackagePart part, long totalBytes)
        {
            PartName = part.PartName;
            Owner = string.IsNullOrEmpty(part.Owner) ? "工作簿" : part.Owner;
            CompressedSize = WorkbookDiagnosticReportViewModel.FormatBytes(
                part.CompressedBytes);
            UncompressedSize = WorkbookDiagnosticReportViewModel.FormatBytes(
                part.UncompressedBytes);
            Percentage = totalBytes > 0
                ? part.CompressedBytes * 100.0 / totalBytes
                : 0;
            PercentageText = Percentage.ToString("0.0") + "%";
        }

        public string PartName { get; }
        public string Owner { get; }
        public string CompressedSize { get; }
        public string UncompressedSize { get; }
        public double Percentage { get; }
        public string PercentageText { get; }
    }


    /// <summary>
    /// Copies the check name, reason and checked scope of one partially covered check. HasScope is
    /// true when the scope text is not blank.
    /// </summary>
    public sealed class CoverageNoticeViewModel
    {
        public CoverageNoticeViewModel(WorkbookCoverageResult source)
        {
            CheckName = source.CheckName;
            Reason = source.Reason;
            Scope = source.CheckedScope;
        }

        public string CheckName { get; }
        public string Reason { get; }
        public string Scope { get; }
        public bool HasScope => !string.IsNullOrWhiteSpace(Scope);
    }

    /// <summary>
    /// Severity becomes one of two labels: Warning maps to one, and every other severity maps to
    /// the other.
    /// </summary>
    public sealed class HiddenContentIssueViewModel
    {
        public HiddenContentIssueViewModel(HiddenContentIssue issue)
        {
            Location = issue.Location;
            Detail = issue.Detail;
            Severity = issue.Severity == HiddenContentSeverity.Warning
                ? "需关注"
                : "信息";
        }

        public string Location { get; }
        public string Detail { get; }
        public string Severity { get; }
    }

    /// <summary>
    /// Null strings are replaced by empty ones, so bindings never receive null. Visibility is fixed
    /// at construction.
    /// </summary>
    public sealed class WorkbookDiagnosticAnchorViewModel
    {
        public WorkbookDiagnosticAnchorViewModel(
            string key,
            string targetName,
            string title,
            bool isVisible)
        {
            Key = key ?? string.Empty;
            TargetName = targetName ?? string.Empty;
            Title = title ?? string.Empty;
            IsVisible = isVisible;
        }

        public string Key { get; }
        public string TargetName { get; }
        public string Title { get; }
        public bool IsVisible { get; }
    }
}
