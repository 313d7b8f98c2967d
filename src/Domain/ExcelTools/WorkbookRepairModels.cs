/*
 * Declares the shared vocabulary for workbook repair: string codes naming repair actions, plus
 * enums for the follow-up action, risk level, outcome status, validation mode and worksheet
 * fingerprint projection. The types hold no state and no logic, only names and values.
 */
namespace TalveVia.Domain.ExcelTools
{
    /// <summary>
    /// Each code is a const string equal to its member name in upper snake case, so its value is
    /// compiled into every caller; changing a value changes what those callers compare against or
    /// store.
    /// </summary>
    public static class WorkbookRepairActionCodes
    {
        public const string RemoveIdenticalDuplicatePart = "REMOVE_IDENTICAL_DUPLICATE_PART";
        public const string RemoveUnreferencedBrokenRelationship = "REMOVE_UNREFERENCED_BROKEN_RELATIONSHIP";
        public const string PruneBrokenDefinedNames = "PRUNE_BROKEN_DEFINED_NAMES";
        public const string PruneUnusedDefinedNames = "PRUNE_UNUSED_DEFINED_NAMES";
        public const string RenameReferencedInvalidDefinedNames = "RENAME_REFERENCED_INVALID_DEFINED_NAMES";
        public const string PruneUnusedExternalLinks = "PRUNE_UNUSED_EXTERNAL_LINKS";
        public const string DetachExternalLinksPreserveCachedValues = "DETACH_EXTERNAL_LINKS_PRESERVE_CACHED_VALUES";
        public const string RemoveBrokenExternalValidations = "REMOVE_BROKEN_EXTERNAL_VALIDATIONS";
        public const string TrimInflatedUsedRange = "TRIM_INFLATED_USED_RANGE";
        public const string TrimDistantFormatting = "TRIM_DISTANT_FORMATTING";
        public const string RemoveCalculationChain = "REMOVE_CALCULATION_CHAIN";
        public const string DeduplicateCellStyles = "DEDUPLICATE_CELL_STYLES";
        public const string PruneUnusedCellStyles = "PRUNE_UNUSED_CELL_STYLES";
        public const string PruneUnusedNamedStyles = "PRUNE_UNUSED_NAMED_STYLES";
        public const string RewriteStyleCounts = "REWRITE_STYLE_COUNTS";
        public const string DeduplicateStyleComponents = "DEDUPLICATE_STYLE_COMPONENTS";
        public const string NormalizeInvalidCellStyleReferences = "NORMALIZE_INVALID_CELL_STYLE_REFERENCES";
        public const string NormalizeInvalidPageSetupCopies = "NORMALIZE_INVALID_PAGE_SETUP_COPIES";
        public const string RemoveInvalidLegacyControls = "REMOVE_INVALID_LEGACY_CONTROLS";
        public const string NormalizeLegacyBinaryStructure = "NORMALIZE_LEGACY_BINARY_STRUCTURE";
        public const string RepairLegacySharedStringRunOrder = "REPAIR_LEGACY_SHARED_STRING_RUN_ORDER";
    }

    public enum WorkbookRepairResultAction
    {
        Close,
        OpenFile
    }

    /// <summary>
    /// Members take the implicit values 0 to 3 in declared order, so numeric comparison ranks
    /// Lossless lowest and HighRisk highest; inserting a member in the middle shifts every later
    /// value.
    /// </summary>
    public enum WorkbookRepairRiskLevel
    {
        Lossless,
        LowRisk,
        ValuePreserving,
        HighRisk
    }

    /// <summary>
    /// NotStarted has the implicit value 0, so default(WorkbookRepairStatus) and any unset field
    /// read as NotStarted.
    /// </summary>
    public enum WorkbookRepairStatus
    {
        NotStarted,
        Succeeded,
        ValidationFailed,
        Failed,
        Cancelled
    }

    public enum WorkbookValidationMode
    {
        Full,
        TargetedWithFallback
    }

    public enum WorksheetFingerprintProjection
    {
        Content,
        Value,
        Data,
        VisibleData,
        None
    }
}
