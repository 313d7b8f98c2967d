/*
 * Turns a set of confirmed repair actions into a validation profile. The profile states which
 * kinds of change the later check should tolerate, whether deep validation is required, and which
 * worksheet fingerprint projection to compare. Specific action codes set each tolerance flag, any
 * HighRisk action requires deep validation, and the projection is chosen from the flags alone.
 */
using System.Collections.Generic;
using System.Linq;

namespace TalveVia.Domain.ExcelTools
{
    /// <summary>由已确认动作派生的验证 / 差异契约；不属于任何候选模式。</summary>
    public sealed class WorkbookRepairValidationProfile
    {
        private WorkbookRepairValidationProfile(
            bool allowFormulaTextChange,
            bool allowFormulaToValue,
            bool allowStyleIndexChange,
            bool allowUnusedStoredCellRemoval,
            bool requiresDeepValidation,
            WorksheetFingerprintProjection projection)
        {
            AllowFormulaTextChange = allowFormulaTextChange;
            AllowFormulaToValue = allowFormulaToValue;
            AllowStyleIndexChange = allowStyleIndexChange;
            AllowUnusedStoredCellRemoval = allowUnusedStoredCellRemoval;
            RequiresDeepValidation = requiresDeepValidation;
            Projection = projection;
        }

        public bool AllowFormulaTextChange { get; }
        public bool AllowFormulaToValue { get; }
        public bool AllowStyleIndexChange { get; }
        public bool AllowUnusedStoredCellRemoval { get; }
        public bool RequiresDeepValidation { get; }
        public WorksheetFingerprintProjection Projection { get; }

        public static WorkbookRepairValidationProfile FromActions(IEnumerable<WorkbookRepairAction> actions)
        {
            // A null sequence is treated as no actions, which leaves every flag false and selects
            // the Content projection.
            List<WorkbookRepairAction> selected = (actions ?? Enumerable.Empty<WorkbookRepairAction>()).ToList();
            // Only the detach rule allows formulas to become values, and it also implies that
            // formula text may change.
            bool allowFormulaToValue = selected.Any(action => action.Code == "DETACH_EXTERNAL_LINKS_PRESERVE_CACHED_VALUES");
            bool allowFormulaTextChange = allowFormulaToValue || selected.Any(action =>
                action.Code == "RENAME_REFERENCED_INVALID_DEFINED_NAMES"
                || action.Code == "PRUNE_UNUSED_EXTERNAL_LINKS"
                || action.Code == "PRUNE_UNUSED_DEFINED_NAMES"
                || action.Code == "PRUNE_BROKEN_DEFINED_NAMES");
            // REWRITE_STYLE_COUNTS and DEDUPLICATE_STYLE_COMPONENTS are not listed, so on their
            // own they leave AllowStyleIndexChange false.
            bool allowStyleIndexChange = selected.Any(action =>
                action.Code == "DEDUPLICATE_CELL_STYLES"
                || action.Code == "PRUNE_UNUSED_CELL_STYLES"
                || action.Code == "PRUNE_UNUSED_NAMED_STYLES"
                || action.Code == "NORMALIZE_INVALID_CELL_STYLE_REFERENCES");
            bool allowUnusedStoredCellRemoval = selected.Any(action =>
                action.Code == "TRIM_INFLATED_USED_RANGE"
                || action.Code == "TRIM_DISTANT_FORMATTING");
            // Reads the risk level carried by each action, not the catalog entry for its code.
            bool requiresDeepValidation = selected.Any(action => action.RiskLevel == WorkbookRepairRiskLevel.HighRisk);

            WorksheetFingerprintProjection projection;
            // Example: PRUNE_BROKEN_DEFINED_NAMES alone gives Value. Adding
            // DEDUPLICATE_CELL_STYLES gives VisibleData. DEDUPLICATE_CELL_STYLES alone gives Data.
            // REWRITE_STYLE_COUNTS alone gives Content.
            if (allowFormulaTextChange && !allowStyleIndexChange && !allowUnusedStoredCellRemoval)
            {
                projection = WorksheetFingerprintProjection.Value;
            }
            else if (allowFormulaTextChange)
            {
                projection = WorksheetFingerprintProjection.VisibleData;
            }
            else if (allowStyleIndexChange || allowUnusedStoredCellRemoval)
            {
                projection = WorksheetFingerprintProjection.Data;
            }
            else
            {
                projection = WorksheetFingerprintProjection.Content;
            }

            return new WorkbookRepairValidationProfile(
                allowFormulaTextChange,
                allowFormulaToValue,
                allowStyleIndexChange,
                allowUnusedStoredCellRemoval,
                requiresDeepValidation,
                projection);
        }
    }
}
