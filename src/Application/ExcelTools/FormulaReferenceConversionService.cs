/*
 * Runs one complete formula reference conversion. It reads the current selection, builds a plan
 * with ConversionPlanBuilder, optionally asks the caller to confirm, then hands the plan to the
 * mutation transaction. Each stage can end the run early. Every exit except a cancellation during
 * planning writes a log entry with per-kind formula counts and elapsed time. When a factory is
 * supplied, one progress object is created per call, shared by the builder and the transaction,
 * and disposed at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using TalveVia.Abstractions;
using TalveVia.Domain.ExcelTools;

namespace TalveVia.Application.ExcelTools
{
    public sealed class FormulaReferenceConversionService
    {
        private readonly IFormulaSelectionGateway _selectionGateway;
        private readonly ConversionPlanBuilder _planBuilder;
        private readonly IFormulaMutationTransaction _transaction;
        private readonly ILogService _logService;
        /// <summary>
        /// Optional. When it is null, a null progress is passed to both the builder and the
        /// transaction.
        /// </summary>
        private readonly Func<IFormulaConversionProgress> _progressFactory;

        public FormulaReferenceConversionService(
            IFormulaSelectionGateway selectionGateway,
            ConversionPlanBuilder planBuilder,
            IFormulaMutationTransaction transaction,
            ILogService logService,
            Func<IFormulaConversionProgress> progressFactory = null)
        {
            _selectionGateway = selectionGateway ?? throw new ArgumentNullException(nameof(selectionGateway));
            _planBuilder = planBuilder ?? throw new ArgumentNullException(nameof(planBuilder));
            _transaction = transaction ?? throw new ArgumentNullException(nameof(transaction));
            _logService = logService ?? throw new ArgumentNullException(nameof(logService));
            _progressFactory = progressFactory;
        }

        public FormulaConversionResult Convert(
            FormulaReferenceMode mode,
            Func<FormulaConversionPlan, bool> confirm = null)
        {
            IFormulaConversionProgress progress = null;
            try
            {
                // Created inside try so the progress object is disposed even when conversion
                // throws. If the factory itself throws, progress stays null.
                progress = _progressFactory == null ? null : _progressFactory();
                return ConvertCore(mode, progress, confirm);
            }
            finally
            {
                progress?.Dispose();
            }
        }

        private FormulaConversionResult ConvertCore(
            FormulaReferenceMode mode,
            IFormulaConversionProgress progress,
            Func<FormulaConversionPlan, bool> confirm)
        {
            // Timing starts before the selection read. Each exit samples ElapsedMilliseconds, and
            // the timer is only stopped after the transaction returns.
            var totalTimer = Stopwatch.StartNew();
            var selected = _selectionGateway.ReadSelection();
            // A selection failure is logged and returned with zero counts and the gateway's single
            // issue.
            if (!selected.Succeeded)
            {
                LogRejected(mode, selected.Issue, totalTimer.ElapsedMilliseconds);
                return new FormulaConversionResult(
                    FormulaConversionStatus.Rejected,
                    0,
                    0,
                    0,
                    new[] { selected.Issue });
            }

            // An empty selection is not an error. It returns NoFormulas and logs an empty kind
            // breakdown.
            if (selected.Units.Count == 0)
            {
                _logService.Info(
                    "公式引用转换：所选区域没有公式。",
                    Context(mode, 0, 0, 0, new Dictionary<FormulaKind, int>(), 0, totalTimer.ElapsedMilliseconds));
                return new FormulaConversionResult(
                    FormulaConversionStatus.NoFormulas,
                    0,
                    0,
                    0);
            }

            // Counted over every selected unit before deduplication, so repeated StableIds add to
            // their kind each time. Example: two units of one kind and one of another give counts
            // 2 and 1.
            var kindCounts = CountKinds(selected.Units);
            var built = _planBuilder.Build(selected.Units, mode, progress);
            if (!built.Succeeded)
            {
                // A cancel during planning returns without logging. The formula count here is the
                // raw selection size, not the plan size.
                if (built.Issues.Any(issue => issue.Code == "OPERATION_CANCELLED"))
                {
                    return new FormulaConversionResult(
                        FormulaConversionStatus.Cancelled,
                        selected.Units.Count,
                        0,
                        0,
                        built.Issues,
                        kindCounts);
                }

                LogRejected(
                    mode,
                    built.Issues,
                    kindCounts,
                    totalTimer.ElapsedMilliseconds);
                return new FormulaConversionResult(
                    FormulaConversionStatus.Rejected,
                    selected.Units.Count,
                    0,
                    0,
                    built.Issues,
                    kindCounts);
            }

            var plan = built.Plan;
            // When no item changes, both the confirm callback and the transaction are skipped, and
            // the run is reported as success with zero changes.
            if (plan.ChangedCount == 0)
            {
                _logService.Info(
                    "公式引用转换：全部公式无需变化。",
                    Context(
                        mode,
                        plan.Items.Count,
                        0,
                        plan.UnchangedCount,
                        kindCounts,
                        0,
                        totalTimer.ElapsedMilliseconds));
                return new FormulaConversionResult(
                    FormulaConversionStatus.Succeeded,
                    plan.Items.Count,
                    0,
                    plan.UnchangedCount,
                    null,
                    kindCounts);
            }

            // A null confirm means proceed without asking. A false answer returns Cancelled before
            // anything is written.
            if (confirm != null && !confirm(plan))
            {
                _logService.Info(
                    "公式引用转换：操作前确认未通过，未执行任何修改。",
                    Context(
                        mode,
                        plan.Items.Count,
                        0,
                        plan.UnchangedCount,
                        kindCounts,
                        0,
                        totalTimer.ElapsedMilliseconds));
                return new FormulaConversionResult(
                    FormulaConversionStatus.Cancelled,
                    plan.Items.Count,
                    0,
                    plan.UnchangedCount,
                    null,
                    kindCounts);
            }

            // The same progress instance carries on from planning into source validation and
            // writing.
            var mutation = _transaction.Execute(plan, progress);
            totalTimer.Stop();

            if (mutation.Succeeded)
            {
                _logService.Info(
                    "公式引用转换完成。",
                    Context(
                        mode,
                        plan.Items.Count,
                        plan.ChangedCount,
                        plan.UnchangedCount,
                        kindCounts,
                        0,
                        totalTimer.ElapsedMilliseconds));
                return new FormulaConversionResult(
                    FormulaConversionStatus.Succeeded,
                    plan.Items.Count,
                    plan.ChangedCount,
                    plan.UnchangedCount,
                    null,
                    kindCounts);
            }

            var status = ToConversionStatus(mutation.Status);

            // ChangedCount is logged as zero, matching the zero written count the transaction
            // reports on every failure path.
            var logContext = Context(
                mode,
                plan.Items.Count,
                0,
                plan.UnchangedCount,
                kindCounts,
                mutation.Issues.Count,
                totalTimer.ElapsedMilliseconds);
            logContext["MutationStatus"] = mutation.Status.ToString();

            // Log level follows severity: cancellations are Info, a stale-source rejection is
            // Warn, and every other failure is Error.
            if (mutation.Status == FormulaMutationStatus.Cancelled ||
                mutation.Status == FormulaMutationStatus.CancelledAndRolledBack)
            {
                _logService.Info("公式引用转换已取消。", logContext);
            }
            else if (mutation.Status == FormulaMutationStatus.Rejected)
            {
                _logService.Warn("公式引用转换提交前校验未通过。", logContext);
            }
            else
            {
                // Attaches the first exception carried by any issue, such as a write or rollback
                // exception, or null when no issue carries one.
                _logService.Error(
                    "公式引用转换提交失败。",
                    mutation.Issues.Select(issue => issue.Exception).FirstOrDefault(exception => exception != null),
                    logContext);
            }

            return new FormulaConversionResult(
                status,
                plan.Items.Count,
                0,
                plan.UnchangedCount,
                mutation.Issues,
                kindCounts);
        }

        /// <summary>
        /// Wraps a single issue for the overload below with an empty kind breakdown, so the logged
        /// FormulaCount is zero.
        /// </summary>
        private void LogRejected(
            FormulaReferenceMode mode,
            FormulaConversionIssue issue,
            long elapsedMilliseconds)
        {
            LogRejected(
                mode,
                new[] { issue },
                new Dictionary<FormulaKind, int>(),
                elapsedMilliseconds);
        }

        /// <summary>
        /// Puts only the first issue's code, message and address in the entry; the total appears as
        /// IssueCount. It needs at least one issue, because issues[0] is read directly.
        /// FormulaCount is the sum of the kind counts, which is the raw selection size.
        /// </summary>
        private void LogRejected(
            FormulaReferenceMode mode,
            IReadOnlyList<FormulaConversionIssue> issues,
            IDictionary<FormulaKind, int> kindCounts,
            long elapsedMilliseconds)
        {
            FormulaConversionIssue first = issues[0];
            var context = Context(
                mode,
                kindCounts.Values.Sum(),
                0,
                0,
                kindCounts,
                issues.Count,
                elapsedMilliseconds);
            context["Address"] = first.Address;
            _logService.Warn(
                "公式引用转换预检未通过：" + first.Code + " | " + first.Message,
                context);
        }

        /// <summary>
        /// Maps each transaction status to the conversion status of the same name; any other value,
        /// including Failed, becomes Failed.
        /// </summary>
        private static FormulaConversionStatus ToConversionStatus(FormulaMutationStatus status)
        {
            switch (status)
            {
                case FormulaMutationStatus.Cancelled:
                    return FormulaConversionStatus.Cancelled;
                case FormulaMutationStatus.CancelledAndRolledBack:
                    return FormulaConversionStatus.CancelledAndRolledBack;
                case FormulaMutationStatus.Rejected:
                    return FormulaConversionStatus.Rejected;
                case FormulaMutationStatus.FailedAndRolledBack:
                    return FormulaConversionStatus.FailedAndRolledBack;
                case FormulaMutationStatus.FailedAndRollbackIncomplete:
                    return FormulaConversionStatus.FailedAndRollbackIncomplete;
                default:
                    return FormulaConversionStatus.Failed;
            }
        }

        private static IDictionary<FormulaKind, int> CountKinds(IEnumerable<FormulaConversionUnit> units)
        {
            return units
                .GroupBy(unit => unit.Kind)
                .ToDictionary(group => group.Key, group => group.Count());
        }

        /// <summary>
        /// Builds the flat property bag for log entries. Each kind count is added under "Kind."
        /// plus the enum name, and elapsed time is stored as an invariant-culture string rather
        /// than a number.
        /// </summary>
        private static IDictionary<string, object> Context(
            FormulaReferenceMode mode,
            int formulas,
            int changed,
            int unchanged,
            IDictionary<FormulaKind, int> kindCounts,
            int issueCount,
            long elapsedMilliseconds)
        {
            var context = new Dictionary<string, object>
            {
                ["Mode"] = mode.ToString(),
                ["FormulaCount"] = formulas,
                ["ChangedCount"] = changed,
                ["UnchangedCount"] = unchanged,
                ["IssueCount"] = issueCount,
                ["ElapsedMilliseconds"] = elapsedMilliseconds.ToString(CultureInfo.InvariantCulture),
            };
            foreach (var pair in kindCounts)
            {
                context["Kind." + pair.Key.ToString()] = pair.Value;
            }
            return context;
        }
    }
}
