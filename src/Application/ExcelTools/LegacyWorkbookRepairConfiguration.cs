/*
 * Internal classifications for legacy workbook repair: coverage outcomes, detected container
 * kinds, kinds of XML change, and how widely automatic repair is enabled.
 */
using TalveVia.Domain.ExcelTools;

namespace TalveVia.Application.ExcelTools;

internal enum LegacyCoverageStatus
{
    Complete,
    Partial,
    Problem,
    Failed
}

internal enum WorkbookContainerKind
{
    Unknown,
    Ooxml,
    LegacyBiff,
    EncryptedLegacyOle,
    UnknownOle
}

internal enum XmlChangeKind
{
    ElementRemoved,
    ElementAdded,
    AttributeAdded,
    AttributeRemoved,
    AttributeChanged,
    TextChanged
}

/// <summary>
/// Controls the production breadth of high-confidence technical automatic
/// repairs.
/// </summary>
internal enum LegacyRepairEnablement
{
    Disabled,
    ProvenRulesOnly
}

/// <summary>
/// Production is a const, so its value is compiled into every caller in the assembly. Changing it
/// takes a rebuild, not a runtime setting.
/// </summary>
internal static class LegacyRepairReleasePolicy
{
    internal const LegacyRepairEnablement Production =
        LegacyRepairEnablement.ProvenRulesOnly;
}
