/*
 * Immutable result and plan types for formula conversion. A selection yields units, a
 * transformation turns one unit's formula into new text or an issue, plan items pair a unit with
 * its converted text, and the plan-build, mutation and overall conversion results report status,
 * counts and issues. Constructors turn null strings into empty strings and copy sequences into
 * read-only lists, so these properties are never null. The factories decide which fields are set:
 * a failed plan build has no plan, and a selection or transformation failure must carry a non-null
 * issue.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalveVia.Domain.ExcelTools
{
    /// <summary>
    /// Describes one problem found during conversion. Code, message and address default to empty
    /// strings, while Exception stays null when none is given.
    /// </summary>
    public sealed class FormulaConversionIssue
    {
        public FormulaConversionIssue(string code, string message, string address = null, Exception exception = null)
        {
            Code = code ?? string.Empty;
            Message = message ?? string.Empty;
            Address = address ?? string.Empty;
            Exception = exception;
        }

        public string Code { get; }
        public string Message { get; }
        public string Address { get; }
        public Exception Exception { get; }
    }

    public sealed class FormulaConversionPlanItem
    {
        public FormulaConversionPlanItem(FormulaConversionUnit unit, string convertedFormula)
        {
            Unit = unit ?? throw new ArgumentNullException(nameof(unit));
            ConvertedFormula = convertedFormula ?? string.Empty;
        }

        public FormulaConversionUnit Unit { get; }
        public string ConvertedFormula { get; }
        /// <summary>
        /// Uses an ordinal comparison, so a change only in letter case, such as "=sum(A1)" to
        /// "=SUM(A1)", counts as changed. A null on either side has already become an empty string,
        /// so null against null counts as unchanged.
        /// </summary>
        public bool Changed => !string.Equals(Unit.OriginalFormula, ConvertedFormula, StringComparison.Ordinal);
    }

    public sealed class FormulaConversionPlan
    {
        public FormulaConversionPlan(
            FormulaReferenceMode mode,
            IEnumerable<FormulaConversionPlanItem> items)
        {
            Mode = mode;
            // The items are copied into a list here, so later changes to the caller's sequence do
            // not reach the plan.
            Items = (items ?? Enumerable.Empty<FormulaConversionPlanItem>()).ToList().AsReadOnly();
        }

        public FormulaReferenceMode Mode { get; }
        public IReadOnlyList<FormulaConversionPlanItem> Items { get; }
        /// <summary>
        /// Re-counts Items on every access. UnchangedCount is derived from it: for example, 10
        /// items with 3 changed gives 7.
        /// </summary>
        public int ChangedCount => Items.Count(item => item.Changed);
        public int UnchangedCount => Items.Count - ChangedCount;
    }

    public sealed class FormulaPlanBuildResult
    {
        /// <summary>
        /// Private, so instances come only from Success or Failure.
        /// </summary>
        private FormulaPlanBuildResult(
            FormulaConversionPlan plan,
            IEnumerable<FormulaConversionIssue> issues)
        {
            Plan = plan;
            Issues = (issues ?? Enumerable.Empty<FormulaConversionIssue>()).ToList().AsReadOnly();
        }

        public FormulaConversionPlan Plan { get; }
        public IReadOnlyList<FormulaConversionIssue> Issues { get; }
        /// <summary>
        /// Needs both a plan and no issues. Failure always stores a null plan, so it reports false
        /// even when given an empty or null issue list.
        /// </summary>
        public bool Succeeded => Plan != null && Issues.Count == 0;

        public static FormulaPlanBuildResult Success(FormulaConversionPlan plan)
        {
            return new FormulaPlanBuildResult(plan ?? throw new ArgumentNullException(nameof(plan)), null);
        }

        public static FormulaPlanBuildResult Failure(IEnumerable<FormulaConversionIssue> issues)
        {
            return new FormulaPlanBuildResult(null, issues);
        }
    }

    public sealed class FormulaMutationResult
    {
        public FormulaMutationResult(
            FormulaMutationStatus status,
            int writtenCount,
            IEnumerable<FormulaConversionIssue> issues = null)
        {
            Status = status;
            WrittenCount = writtenCount;
            Issues = (issues ?? Enumerable.Empty<FormulaConversionIssue>()).ToList().AsReadOnly();
        }

        public FormulaMutationStatus Status { get; }
        public int WrittenCount { get; }
        public IReadOnlyList<FormulaConversionIssue> Issues { get; }
        /// <summary>
        /// Only the Succeeded status counts. WrittenCount is stored as given and is not checked
        /// against the status.
        /// </summary>
        public bool Succeeded => Status == FormulaMutationStatus.Succeeded;
    }

    public sealed class FormulaConversionResult
    {
        public FormulaConversionResult(
            FormulaConversionStatus status,
            int formulaCount,
            int changedCount,
            int unchangedCount,
            IEnumerable<FormulaConversionIssue> issues = null,
            IDictionary<FormulaKind, int> kindCounts = null)
        {
            Status = status;
            FormulaCount = formulaCount;
            ChangedCount = changedCount;
            UnchangedCount = unchangedCount;
            Issues = (issues ?? Enumerable.Empty<FormulaConversionIssue>()).ToList().AsReadOnly();
            // The counts are copied into a new dictionary, so later edits to the caller's
            // dictionary do not show up in the result.
            KindCounts = new Dictionary<FormulaKind, int>(kindCounts ?? new Dictionary<FormulaKind, int>());
        }

        public FormulaConversionStatus Status { get; }
        public int FormulaCount { get; }
        public int ChangedCount { get; }
        public int UnchangedCount { get; }
        public IReadOnlyList<FormulaConversionIssue> Issues { get; }
        public IReadOnlyDictionary<FormulaKind, int> KindCounts { get; }
        /// <summary>
        /// NoFormulas counts as success even though nothing was converted.
        /// </summary>
        public bool Succeeded => Status == FormulaConversionStatus.Succeeded || Status == FormulaConversionStatus.NoFormulas;
        /// <summary>
        /// Includes FailedAndRollbackIncomplete. A caller that needs to know whether everything was
        /// restored must test RollbackComplete, which leaves that status out.
        /// </summary>
        public bool RolledBack => Status == FormulaConversionStatus.CancelledAndRolledBack
            || Status == FormulaConversionStatus.FailedAndRolledBack
            || Status == FormulaConversionStatus.FailedAndRollbackIncomplete;
        public bool RollbackComplete => Status == FormulaConversionStatus.CancelledAndRolledBack
            || Status == FormulaConversionStatus.FailedAndRolledBack;
    }

    public sealed class FormulaSelectionResult
    {
        private FormulaSelectionResult(
            IEnumerable<FormulaConversionUnit> units,
            FormulaConversionIssue issue)
        {
            Units = (units ?? Enumerable.Empty<FormulaConversionUnit>()).ToList().AsReadOnly();
            Issue = issue;
        }

        public IReadOnlyList<FormulaConversionUnit> Units { get; }
        public FormulaConversionIssue Issue { get; }
        /// <summary>
        /// Success with no units still succeeds. Only a stored issue marks failure.
        /// </summary>
        public bool Succeeded => Issue == null;

        public static FormulaSelectionResult Success(IEnumerable<FormulaConversionUnit> units)
        {
            return new FormulaSelectionResult(units, null);
        }

        public static FormulaSelectionResult Failure(FormulaConversionIssue issue)
        {
            return new FormulaSelectionResult(null, issue ?? throw new ArgumentNullException(nameof(issue)));
        }
    }

    public sealed class FormulaTransformationResult
    {
        private FormulaTransformationResult(
            string formula,
            FormulaConversionIssue issue)
        {
            // A failure stores an empty formula, so Formula is never null.
            Formula = formula ?? string.Empty;
            Issue = issue;
        }

        public string Formula { get; }
        public FormulaConversionIssue Issue { get; }
        public bool Succeeded => Issue == null;

        public static FormulaTransformationResult Success(string formula)
        {
            return new FormulaTransformationResult(formula, null);
        }

        public static FormulaTransformationResult Failure(FormulaConversionIssue issue)
        {
            return new FormulaTransformationResult(null, issue ?? throw new ArgumentNullException(nameof(issue)));
        }
    }
}
