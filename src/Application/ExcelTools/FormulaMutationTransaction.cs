/*
 * Writes a plan's changed formulas through the selection gateway as an all-or-nothing change.
 * Inside one gateway update scope, it first re-reads every changed cell to confirm it still holds
 * the planned original formula. It then writes each converted formula and reads it back to verify
 * it. An exception, a cancellation or a failed verification restores the originals already
 * written, in reverse order, checks each restore, and reports whether that rollback completed.
 * Mismatches are logged as lengths and short SHA-256 fingerprints rather than formula text, and
 * the update scope is disposed on every path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TalveVia.Abstractions;
using TalveVia.Domain.ExcelTools;

namespace TalveVia.Application.ExcelTools
{
    public sealed class FormulaMutationTransaction : IFormulaMutationTransaction
    {
        /// <summary>
        /// Raised only inside Execute when a read-back differs from the written formula. It carries
        /// the planned issue and both texts to the catch block, which reports the issue and logs
        /// fingerprints of the two formulas.
        /// </summary>
        private sealed class FormulaVerificationException : Exception
        {
            public FormulaVerificationException(
                FormulaConversionIssue issue,
                FormulaConversionUnit unit,
                string expected,
                string actual) : base(issue.Message)
            {
                Issue = issue;
                Unit = unit;
                Expected = expected;
                Actual = actual;
            }

            public FormulaConversionIssue Issue { get; }
            public FormulaConversionUnit Unit { get; }
            public string Expected { get; }
            public string Actual { get; }
        }

        private readonly IFormulaSelectionGateway _gateway;
        private readonly ILogService _logService;

        public FormulaMutationTransaction(IFormulaSelectionGateway gateway, ILogService logService)
        {
            _gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
            _logService = logService ?? throw new ArgumentNullException(nameof(logService));
        }

        public FormulaMutationResult Execute(FormulaConversionPlan plan, IFormulaConversionProgress progress = null)
        {
            if (plan == null)
            {
                throw new ArgumentNullException(nameof(plan));
            }

            // Only items whose conversion alters the formula are written; unchanged items never
            // touch the workbook.
            var changedItems = plan.Items.Where(item => item.Changed).ToList();
            if (changedItems.Count == 0)
            {
                // Nothing to write counts as success with zero changes, and no update scope is
                // opened.
                return new FormulaMutationResult(FormulaMutationStatus.Succeeded, 0, null);
            }

            // Declared outside try so that finally can dispose whatever BeginUpdate returned. It
            // stays null if BeginUpdate itself throws, in which case nothing is disposed.
            IDisposable suspension = null;
            // Each item is recorded before its write, so an item whose write threw part-way is
            // still restored during rollback.
            var attempted = new List<FormulaConversionPlanItem>();
            try
            {
                suspension = _gateway.BeginUpdate();

                // The source check runs inside the update scope but before any write, so a stale
                // plan is rejected with nothing to roll back.
                var sourceIssues = ValidateSources(changedItems, progress);
                if (sourceIssues.Count > 0)
                {
                    // Cancellation takes priority: if the cancel issue is among the source issues,
                    // the status is Cancelled even when mismatches were also found before the
                    // cancel.
                    return sourceIssues.Any(issue => issue.Code == "OPERATION_CANCELLED")
                        ? new FormulaMutationResult(FormulaMutationStatus.Cancelled, 0, sourceIssues)
                        : new FormulaMutationResult(FormulaMutationStatus.Rejected, 0, sourceIssues);
                }

                for (int index = 0; index < changedItems.Count; index++)
                {
                    if (FormulaConversionProgress.ReportAndCheck(
                        progress,
                        "正在写入并验证公式",
                        index,
                        changedItems.Count))
                    {
                        // Thrown rather than returned so the catch block rolls back the writes
                        // made in earlier iterations.
                        throw new OperationCanceledException("公式引用转换已由用户取消。");
                    }

                    var item = changedItems[index];
                    attempted.Add(item);
                    _gateway.WriteFormula(item.Unit, item.ConvertedFormula);

                    // The read-back catches a stored formula that differs from what was written.
                    // FormulaEquals also accepts texts the gateway judges equivalent.
                    string storedFormula = _gateway.ReadFormula(item.Unit);
                    if (!FormulaEquals(item.Unit, item.ConvertedFormula, storedFormula))
                    {
                        throw new FormulaVerificationException(
                            new FormulaConversionIssue(
                                "CONVERTED_FORMULA_VALIDATION_FAILED",
                                "写回后的公式与转换计划不一致。",
                                item.Unit.Address),
                            item.Unit,
                            item.ConvertedFormula,
                            storedFormula);
                    }
                }

                // The result of this final report is ignored. Once every write has been verified,
                // a late cancel no longer undoes them.
                FormulaConversionProgress.ReportAndCheck(
                    progress,
                    "正在写入并验证公式",
                    changedItems.Count,
                    changedItems.Count);
                return new FormulaMutationResult(
                    FormulaMutationStatus.Succeeded,
                    changedItems.Count,
                    null);
            }
            catch (Exception exception)
            {
                var issues = new List<FormulaConversionIssue>();
                var verificationFailure = exception as FormulaVerificationException;
                // Cancellation is checked first, so it outranks both the verification issue and
                // the generic write failure. Any other exception becomes WRITE_FAILED at the last
                // attempted address, which is the item being written or verified. The address is
                // null when the failure came before any write, for example from BeginUpdate.
                bool cancelled = exception is OperationCanceledException;
                issues.Add(cancelled
                    ? new FormulaConversionIssue("OPERATION_CANCELLED", "操作已取消。")
                    : verificationFailure?.Issue ??
                      new FormulaConversionIssue(
                          "WRITE_FAILED",
                          "写入转换后的公式失败。",
                          attempted.Count > 0 ? attempted[attempted.Count - 1].Unit.Address : null,
                          exception));

                // Rollback appends its own issues to the same list, so the result holds the
                // triggering failure first and any restore problems after it.
                bool rollbackComplete = RollBack(attempted, issues);
                var context = new Dictionary<string, object>
                {
                    ["AttemptedCount"] = attempted.Count,
                    ["RollbackComplete"] = rollbackComplete,
                };
                if (verificationFailure != null)
                {
                    AddVerificationContext(
                        context,
                        verificationFailure.Unit,
                        verificationFailure.Expected,
                        verificationFailure.Actual);
                }

                if (cancelled)
                {
                    _logService.Info("公式引用转换已取消。", context);
                }
                else
                {
                    _logService.Error("公式引用转换事务失败。", exception, context);
                }

                // With no attempted writes the workbook was never changed, so the status is plain
                // Cancelled or Failed. The rollback flag is always true here because the list was
                // empty.
                if (attempted.Count == 0)
                {
                    return new FormulaMutationResult(
                        cancelled ? FormulaMutationStatus.Cancelled : FormulaMutationStatus.Failed,
                        0,
                        issues);
                }

                // The written count is zero on every failure path. A cancelled run whose rollback
                // was incomplete reports FailedAndRollbackIncomplete, the same status a failed run
                // gets.
                return new FormulaMutationResult(
                    cancelled
                        ? (rollbackComplete ? FormulaMutationStatus.CancelledAndRolledBack : FormulaMutationStatus.FailedAndRollbackIncomplete)
                        : (rollbackComplete ? FormulaMutationStatus.FailedAndRolledBack : FormulaMutationStatus.FailedAndRollbackIncomplete),
                    0,
                    issues);
            }
            finally
            {
                // Dispose errors are logged and swallowed so they cannot replace the result
                // already produced by the try or catch block.
                if (suspension != null)
                {
                    try
                    {
                        suspension.Dispose();
                    }
                    catch (Exception exception)
                    {
                        _logService.Error("释放公式引用转换的 Excel 状态保护范围失败。", exception);
                    }
                }
            }
        }

        /// <summary>
        /// Compares each item's current cell formula with the snapshot taken when the plan was
        /// built. It adds one issue per mismatch or unreadable cell rather than stopping at the
        /// first. A cancel appends the cancel issue and stops the loop, keeping any mismatches
        /// already found.
        /// </summary>
        private List<FormulaConversionIssue> ValidateSources(
            IReadOnlyList<FormulaConversionPlanItem> items,
            IFormulaConversionProgress progress)
        {
            var issues = new List<FormulaConversionIssue>();
            for (int index = 0; index < items.Count; index++)
            {
                if (FormulaConversionProgress.ReportAndCheck(
                    progress,
                    "正在验证公式快照",
                    index,
                    items.Count))
                {
                    issues.Add(new FormulaConversionIssue("OPERATION_CANCELLED", "操作已取消。"));
                    break;
                }

                var item = items[index];
                try
                {
                    string current = _gateway.ReadFormula(item.Unit);
                    if (!FormulaEquals(item.Unit, item.Unit.OriginalFormula, current))
                    {
                        issues.Add(new FormulaConversionIssue(
                            "SOURCE_FORMULA_CHANGED",
                            "公式在生成转换计划后发生了变化。",
                            item.Unit.Address));
                    }
                }
                catch (Exception exception)
                {
                    // A read failure is reported under the same code as a change, because the
                    // snapshot can no longer be confirmed.
                    issues.Add(new FormulaConversionIssue(
                        "SOURCE_FORMULA_CHANGED",
                        "无法确认公式仍与转换计划一致。",
                        item.Unit.Address,
                        exception));
                }
            }

            // The closing report runs only when every source matched, giving one last chance to
            // cancel before any write.
            if (issues.Count == 0 &&
                FormulaConversionProgress.ReportAndCheck(
                    progress,
                    "正在验证公式快照",
                    items.Count,
                    items.Count))
            {
                issues.Add(new FormulaConversionIssue("OPERATION_CANCELLED", "操作已取消。"));
            }

            return issues;
        }

        /// <summary>
        /// Restores originals from the last attempted item to the first, undoing writes in reverse
        /// order. It continues past failures so that as many cells as possible are restored.
        /// Returns false if any restore threw or read back differently, and each such item adds an
        /// issue. Example: with three attempted items where the second restore throws, items three
        /// and one are still restored and the result is false.
        /// </summary>
        private bool RollBack(
            IReadOnlyList<FormulaConversionPlanItem> attempted,
            ICollection<FormulaConversionIssue> issues)
        {
            bool complete = true;

            for (int index = attempted.Count - 1; index >= 0; index--)
            {
                var item = attempted[index];
                try
                {
                    _gateway.WriteFormula(item.Unit, item.Unit.OriginalFormula);
                    string restored = _gateway.ReadFormula(item.Unit);
                    if (!FormulaEquals(item.Unit, item.Unit.OriginalFormula, restored))
                    {
                        complete = false;
                        issues.Add(new FormulaConversionIssue(
                            "ROLLBACK_VALIDATION_FAILED",
                            "恢复后的公式与原公式不一致。",
                            item.Unit.Address));

                        var context = new Dictionary<string, object>();
                        AddVerificationContext(
                            context,
                            item.Unit,
                            item.Unit.OriginalFormula,
                            restored);
                        _logService.Warn("公式引用转换回滚校验未通过。", context);
                    }
                }
                catch (Exception exception)
                {
                    complete = false;
                    issues.Add(new FormulaConversionIssue(
                        "ROLLBACK_FAILED",
                        "恢复原公式失败。",
                        item.Unit.Address,
                        exception));
                    _logService.Error(
                        "公式引用转换回滚失败。",
                        exception,
                        new Dictionary<string, object> { ["Address"] = item.Unit.Address });
                }
            }

            return complete;
        }

        /// <summary>
        /// Tries an exact ordinal match first, treating null and empty as equal. The gateway's
        /// equivalence check is called only when the texts differ.
        /// </summary>
        private bool FormulaEquals(FormulaConversionUnit unit, string expected, string actual)
        {
            if (string.Equals(expected ?? string.Empty, actual ?? string.Empty, StringComparison.Ordinal))
            {
                return true;
            }

            return _gateway.AreFormulasEquivalent(unit, expected, actual);
        }

        /// <summary>
        /// Records where the mismatch happened and the shape of both formulas, never the text
        /// itself. A null formula has length 0 and the same fingerprint as an empty one.
        /// </summary>
        private static void AddVerificationContext(
            IDictionary<string, object> context,
            FormulaConversionUnit unit,
            string expected,
            string actual)
        {
            context["Address"] = unit.Address;
            context["FormulaKind"] = unit.Kind.ToString();
            context["FormulaDialect"] = unit.Dialect.ToString();
            context["ExpectedLength"] = expected?.Length ?? 0;
            context["ActualLength"] = actual?.Length ?? 0;
            context["ExpectedFingerprint"] = Fingerprint(expected);
            context["ActualFingerprint"] = Fingerprint(actual);
        }

        /// <summary>
        /// Hashes the formula's UTF-8 bytes with SHA-256 and keeps the first 8 of the 32 hash
        /// bytes. BitConverter gives them as hyphen-separated uppercase hex, and removing the
        /// hyphens leaves 16 characters.
        /// </summary>
        private static string Fingerprint(string formula)
        {
            using (var sha = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(formula ?? string.Empty);
                return BitConverter.ToString(sha.ComputeHash(bytes), 0, 8).Replace("-", string.Empty);
            }
        }
    }
}
