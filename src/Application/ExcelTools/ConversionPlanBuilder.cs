/*
 * Turns a batch of formula snapshots into a conversion plan for one reference mode. Units are
 * first deduplicated by StableId, ignoring case. A repeat that differs from the first snapshot is
 * recorded as a conflict, and an identical repeat is dropped without comment. Each remaining unit
 * goes through the injected transformer, with progress reported before each unit and once more at
 * the end. A plan is returned only when no conflict or transform issue was collected; otherwise
 * all issues are returned together, and a cancellation replaces them with a single cancellation
 * issue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalveVia.Domain.ExcelTools;

namespace TalveVia.Application.ExcelTools
{
    public sealed class ConversionPlanBuilder
    {
        private readonly IFormulaReferenceTransformer _transformer;

        public ConversionPlanBuilder(IFormulaReferenceTransformer transformer)
        {
            _transformer = transformer ?? throw new ArgumentNullException(nameof(transformer));
        }

        public FormulaPlanBuildResult Build(
            IEnumerable<FormulaConversionUnit> units,
            FormulaReferenceMode mode,
            IFormulaConversionProgress progress = null)
        {
            // Keyed by StableId ignoring case, so ids differing only in letter case count as one
            // unit. The first snapshot seen is kept, and later ones are only compared against it.
            var seen = new Dictionary<string, FormulaConversionUnit>(StringComparer.OrdinalIgnoreCase);
            var uniqueUnits = new List<FormulaConversionUnit>();
            var issues = new List<FormulaConversionIssue>();

            // A null sequence is treated as empty, which leads to a successful plan with no items.
            foreach (var unit in units ?? new FormulaConversionUnit[0])
            {
                if (seen.TryGetValue(unit.StableId, out var existing))
                {
                    // Kind, dialect, anchor address and formula text must all match the kept
                    // snapshot; any difference adds a conflict issue at the repeat's address.
                    if (!Equivalent(existing, unit))
                    {
                        issues.Add(new FormulaConversionIssue(
                            "CONFLICTING_FORMULA_UNIT",
                            "同一公式区域出现了互相冲突的快照。",
                            unit.Address));
                    }

                    // The repeat is skipped whether or not it conflicts, so no StableId is
                    // transformed twice.
                    continue;
                }

                seen.Add(unit.StableId, unit);
                uniqueUnits.Add(unit);
            }

            var planItems = new List<FormulaConversionPlanItem>();
            for (int index = 0; index < uniqueUnits.Count; index++)
            {
                // Reports index of count before each unit. A true result aborts at once and
                // discards any issues gathered so far.
                if (FormulaConversionProgress.ReportAndCheck(
                    progress,
                    "正在分析公式引用",
                    index,
                    uniqueUnits.Count))
                {
                    return FormulaPlanBuildResult.Failure(
                        new[] { new FormulaConversionIssue("OPERATION_CANCELLED", "操作已取消。") });
                }

                var unit = uniqueUnits[index];
                var transformed = _transformer.Transform(unit, mode);
                // Transform failures are collected rather than returned at once, so a single pass
                // reports every failing unit.
                if (!transformed.Succeeded)
                {
                    issues.Add(transformed.Issue);
                    continue;
                }

                planItems.Add(new FormulaConversionPlanItem(unit, transformed.Formula));
            }

            // The closing report at count of count marks completion and gives one last chance to
            // cancel, including the 0 of 0 case when there were no units.
            if (FormulaConversionProgress.ReportAndCheck(
                progress,
                "正在分析公式引用",
                uniqueUnits.Count,
                uniqueUnits.Count))
            {
                return FormulaPlanBuildResult.Failure(
                    new[] { new FormulaConversionIssue("OPERATION_CANCELLED", "操作已取消。") });
            }

            // Conflicts found during deduplication also block the plan here, even when the first
            // snapshot of that id transformed without trouble.
            return issues.Count == 0
                ? FormulaPlanBuildResult.Success(new FormulaConversionPlan(mode, planItems))
                : FormulaPlanBuildResult.Failure(issues);
        }

        /// <summary>
        /// The unit's own Address is not compared. The anchor address is compared ignoring case,
        /// and the formula text is compared exactly (ordinal).
        /// </summary>
        private static bool Equivalent(FormulaConversionUnit left, FormulaConversionUnit right)
        {
            return left.Kind == right.Kind &&
                left.Dialect == right.Dialect &&
                string.Equals(left.AnchorAddress, right.AnchorAddress, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(left.OriginalFormula, right.OriginalFormula, StringComparison.Ordinal);
        }
    }
}
