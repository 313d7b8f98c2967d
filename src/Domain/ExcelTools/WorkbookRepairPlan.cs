/*
 * Data carried through a workbook repair: a plan of actions for one source file, the actions with
 * their parameters and default selection, and the result of running them with per-action outcomes
 * and a validation of the output. Plans and actions are immutable, so narrowing a plan builds a
 * new plan instead of editing the action list. Null strings become empty and null sequences become
 * empty read-only lists copied at construction. The snapshot and the validation are stored as
 * given and may be null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalveVia.Domain.ExcelTools
{
    /// <summary>
    /// The actions planned for one source file. SelectActions keeps the source, snapshot and
    /// format, so the service can still verify the selected plan against the file.
    /// </summary>
    public sealed class WorkbookRepairPlan
    {
        /// <summary>
        /// Format is Ooxml when the caller omits it; the snapshot is stored without a null check.
        /// </summary>
        public WorkbookRepairPlan(
            string sourcePath,
            WorkbookContentSnapshot snapshot,
            IEnumerable<WorkbookRepairAction> actions,
            WorkbookFormatKind format = WorkbookFormatKind.Ooxml)
        {
            SourcePath = sourcePath ?? string.Empty;
            SourceSnapshot = snapshot;
            // The action order given here is the order SelectActions keeps.
            Actions = (actions ?? Enumerable.Empty<WorkbookRepairAction>()).ToList().AsReadOnly();
            Format = format;
        }

        public string SourcePath { get; }
        public WorkbookContentSnapshot SourceSnapshot { get; }
        public IReadOnlyList<WorkbookRepairAction> Actions { get; }
        public WorkbookFormatKind Format { get; }
        /// <summary>
        /// A plan with no actions, including one emptied by SelectActions, reports that it cannot
        /// repair.
        /// </summary>
        public bool CanRepair => Actions.Count > 0;

        /// <summary>Keeps the plan's actions whose codes are given (ignoring case), in plan order.</summary>
        public WorkbookRepairPlan SelectActions(IEnumerable<string> codes)
        {
            // Codes are matched ignoring case, codes not in the plan are skipped, and null selects
            // nothing. Example: for a plan with actions A, B, C and codes "c", "a", "x", the new
            // plan holds A then C.
            var selected = new HashSet<string>(codes ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            return new WorkbookRepairPlan(
                SourcePath,
                SourceSnapshot,
                Actions.Where(action => selected.Contains(action.Code)),
                Format);
        }
    }

    public sealed class WorkbookRepairAction
    {
        /// <summary>
        /// IsRecommended takes the isEligible value and DefaultSelected takes selectedByDefault;
        /// Parameters starts as an empty list so it is never null.
        /// </summary>
        public WorkbookRepairAction(
            string code,
            string title,
            string description,
            WorkbookRepairRiskLevel riskLevel,
            IEnumerable<string> affectedParts,
            bool isEligible = true,
            bool selectedByDefault = true)
        {
            Code = code ?? string.Empty;
            Title = title ?? string.Empty;
            Description = description ?? string.Empty;
            RiskLevel = riskLevel;
            AffectedParts = (affectedParts ?? Enumerable.Empty<string>()).ToList().AsReadOnly();
            Parameters = new List<string>().AsReadOnly();
            IsRecommended = isEligible;
            DefaultSelected = selectedByDefault;
        }

        /// <summary>
        /// Carries the frozen values a legacy rule needs. The rule catalog leaves these actions
        /// unselected by default.
        /// </summary>
        public WorkbookRepairAction(
            string code,
            string title,
            string description,
            WorkbookRepairRiskLevel riskLevel,
            IEnumerable<string> affectedParts,
            List<string> parameters,
            bool changesVisibleContent = false,
            bool changesFormulaResults = false)
            : this(code, title, description, riskLevel, affectedParts, true, false)
        {
            // This replaces the empty list set by the chained constructor, which also sets
            // IsRecommended true and DefaultSelected false. The list is copied, so later changes
            // to the caller's List do not reach the action.
            Parameters = (parameters ?? new List<string>()).ToList().AsReadOnly();
        }

        public string Code { get; }
        public string Title { get; }
        public string Description { get; }
        public WorkbookRepairRiskLevel RiskLevel { get; }
        public IReadOnlyList<string> AffectedParts { get; }
        public IReadOnlyList<string> Parameters { get; }
        public bool IsRecommended { get; }
        public bool DefaultSelected { get; }
    }

    /// <summary>
    /// Records whether one action, named by its code, was applied, with Detail empty rather than
    /// null.
    /// </summary>
    public sealed class WorkbookRepairActionResult
    {
        public WorkbookRepairActionResult(string code, bool applied, string detail)
        {
            Code = code ?? string.Empty;
            Applied = applied;
            Detail = detail ?? string.Empty;
        }

        public string Code { get; }
        public bool Applied { get; }
        public string Detail { get; }
    }

    public sealed class WorkbookRepairResult
    {
        /// <summary>
        /// The detail argument is kept as Message; Validation stays null when none is passed, so
        /// readers must check it.
        /// </summary>
        public WorkbookRepairResult(
            WorkbookRepairStatus status,
            string sourcePath,
            string outputPath,
            IReadOnlyList<WorkbookRepairActionResult> actionResults = null,
            WorkbookRepairValidation validation = null,
            string detail = null)
        {
            Status = status;
            OutputPath = outputPath ?? string.Empty;
            // Per-action results are copied in the order given, and are empty when null is passed.
            ActionResults = (actionResults ?? Enumerable.Empty<WorkbookRepairActionResult>()).ToList().AsReadOnly();
            Validation = validation;
            Message = detail ?? string.Empty;
        }

        public WorkbookRepairStatus Status { get; }
        public string OutputPath { get; }
        public IReadOnlyList<WorkbookRepairActionResult> ActionResults { get; }
        public WorkbookRepairValidation Validation { get; }
        public string Message { get; }
    }

    public sealed class WorkbookRepairValidation
    {
        public WorkbookRepairValidation(
            bool sourceFileUnchanged,
            bool actionsApplied,
            bool targetedIssuesResolved,
            bool outputReadable,
            bool contentPreserved,
            int beforeProblemCount,
            int afterProblemCount,
            string detail,
            IReadOnlyList<WorkbookDiagnosticValidationResult> diagnosticResults = null)
        {
            // The problem counts are part of the detail text only; the repaired copy is accepted
            // on the five checks.
            Passed = sourceFileUnchanged && actionsApplied && targetedIssuesResolved && outputReadable && contentPreserved;
            // Detail and DiagnosticResults default to empty, so readers need no null checks on
            // them.
            Detail = detail ?? string.Empty;
            DiagnosticResults = (diagnosticResults ?? Enumerable.Empty<WorkbookDiagnosticValidationResult>()).ToList().AsReadOnly();
        }

        /// <summary>
        /// There is no partial pass: four checks true and contentPreserved false still gives Passed
        /// false.
        /// </summary>
        public bool Passed { get; }
        public string Detail { get; }
        public IReadOnlyList<WorkbookDiagnosticValidationResult> DiagnosticResults { get; }
    }
}
