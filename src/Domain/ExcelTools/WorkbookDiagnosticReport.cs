/*
 * Immutable result types for a workbook diagnosis. A report gathers the hidden-content, size and
 * integrity analyses, an optional repair plan and the diagnostic items. Each item carries its
 * deduplicated locations and its repair options, and a validation result records the outcome for
 * one item by its Id. Every constructor turns null strings into empty strings and null sequences
 * into read-only lists built with ToList, so the caller's collection is copied once and later
 * changes to it do not show through. The objects expose getters only, with no shared state and no
 * required call order.
 */
using System.Collections.Generic;
using System.Linq;

namespace TalveVia.Domain.ExcelTools
{
    /// <summary>
    /// Hidden content, size and integrity analysis are never null, so readers need no checks;
    /// the repair plan may be.
    /// </summary>
    public sealed class WorkbookDiagnosticReport
    {
        /// <summary>An empty report with nothing analysed.</summary>
        public WorkbookDiagnosticReport(string workbookName, string sourcePath, string originalPath)
            : this(workbookName, sourcePath, false, null, null, null, null, null, originalPath)
        {
        }

        /// <summary>
        /// Null analyses are replaced by placeholders instead of being kept, which is what lets the
        /// report promise non-null hidden content, size and integrity members.
        /// </summary>
        public WorkbookDiagnosticReport(
            string workbookName,
            string sourcePath,
            bool isExternalFile,
            HiddenContentReport hiddenContent,
            WorkbookSizeAnalysis sizeAnalysis,
            WorkbookIntegrityAnalysis integrityAnalysis,
            WorkbookRepairPlan repairPlan,
            IEnumerable<WorkbookDiagnosticItem> diagnosticItems,
            string originalPath)
        {
            WorkbookName = workbookName ?? string.Empty;
            SourcePath = sourcePath ?? string.Empty;
            IsExternalFile = isExternalFile;
            // WorkbookName is assigned first so the placeholder hidden-content report is built
            // with the already normalized name; a null workbookName gives a placeholder named with
            // an empty string.
            HiddenContent = hiddenContent ?? new HiddenContentReport(WorkbookName);
            // The placeholder size analysis comes from Unavailable with 0 and an empty string.
            SizeAnalysis = sizeAnalysis ?? WorkbookSizeAnalysis.Unavailable(0L, string.Empty);
            // The placeholder has PackageReadable false and empty issue and coverage lists, so
            // ProblemCount reads 0 and HasIncompleteCoverage reads false.
            IntegrityAnalysis = integrityAnalysis ?? new WorkbookIntegrityAnalysis(false, string.Empty, null, null);
            // Stored as given; the short constructor passes null here every time, so a report
            // built that way never has a repair plan.
            RepairPlan = repairPlan;
            // ToList runs a lazy query once here, so reading DiagnosticItems later never
            // re-evaluates the caller's sequence.
            DiagnosticItems = (diagnosticItems ?? Enumerable.Empty<WorkbookDiagnosticItem>()).ToList().AsReadOnly();
            OriginalPath = originalPath ?? string.Empty;
        }

        public string WorkbookName { get; }
        public string SourcePath { get; }
        public bool IsExternalFile { get; }
        public HiddenContentReport HiddenContent { get; }
        public WorkbookSizeAnalysis SizeAnalysis { get; }
        public WorkbookIntegrityAnalysis IntegrityAnalysis { get; }
        public WorkbookRepairPlan RepairPlan { get; }
        public IReadOnlyList<WorkbookDiagnosticItem> DiagnosticItems { get; }
        public string OriginalPath { get; }
    }

    public sealed class WorkbookDiagnosticItem
    {
        /// <summary>
        /// One finding shown to the user, with its automatic repair state; each string falls back
        /// to empty when null.
        /// </summary>
        public WorkbookDiagnosticItem(
            string id,
            string code,
            string category,
            DiagnosticSeverity severity,
            string problem,
            IEnumerable<string> locations,
            string manualRecommendation,
            WorkbookAutoRepairAvailability availability,
            string unavailableReason,
            IEnumerable<WorkbookRepairOption> repairOptions,
            IEnumerable<WorkbookIntegrityIssue> issues)
        {
            Id = id ?? string.Empty;
            Code = code ?? string.Empty;
            Category = category ?? string.Empty;
            Severity = severity;
            Problem = problem ?? string.Empty;
            // Locations come from issues and affected parts together, so blanks and repeats are
            // dropped.
            Locations = (locations ?? Enumerable.Empty<string>())
                .Where(location => !string.IsNullOrWhiteSpace(location))
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .ToList()
                .AsReadOnly();
            ManualRecommendation = manualRecommendation ?? string.Empty;
            Availability = availability;
            UnavailableReason = unavailableReason ?? string.Empty;
            // Options keep the order they are given in; a null argument yields an empty list.
            RepairOptions = (repairOptions ?? Enumerable.Empty<WorkbookRepairOption>()).ToList().AsReadOnly();
        }

        public string Id { get; }
        public string Code { get; }
        public string Category { get; }
        public DiagnosticSeverity Severity { get; }
        public string Problem { get; }
        public IReadOnlyList<string> Locations { get; }
        public string ManualRecommendation { get; }
        public WorkbookAutoRepairAvailability Availability { get; }
        public string UnavailableReason { get; }
        public IReadOnlyList<WorkbookRepairOption> RepairOptions { get; }
        /// <summary>
        /// Both conditions are needed. An item marked Available whose repairOptions was null or
        /// empty still reports false, and an item with options reports false unless marked
        /// Available.
        /// </summary>
        public bool CanAutoRepair => Availability == WorkbookAutoRepairAvailability.Available && RepairOptions.Count > 0;
    }

    /// <summary>
    /// One entry of a repair validation's DiagnosticResults, matched to a diagnostic item by
    /// DiagnosticItemId; the Id and Detail are empty rather than null when not given.
    /// </summary>
    public sealed class WorkbookDiagnosticValidationResult
    {
        public WorkbookDiagnosticValidationResult(
            string diagnosticItemId,
            string code,
            string problem,
            WorkbookDiagnosticValidationStatus status,
            string detail)
        {
            DiagnosticItemId = diagnosticItemId ?? string.Empty;
            Status = status;
            Detail = detail ?? string.Empty;
        }

        public string DiagnosticItemId { get; }
        public WorkbookDiagnosticValidationStatus Status { get; }
        public string Detail { get; }
    }
}
