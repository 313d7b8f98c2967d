/*
 * Severity, validation, auto-repair availability, format and coverage classifications for workbook
 * diagnostics. No member has an explicit value, so each enum numbers its members from 0 in
 * declaration order, and DiagnosticSeverity rises from Information to Critical.
 */
namespace TalveVia.Domain.ExcelTools;

public enum HiddenContentSeverity
{
    Info,
    Warning
}

public enum DiagnosticSeverity
{
    Information,
    Warning,
    Error,
    Critical
}

public enum WorkbookDiagnosticValidationStatus
{
    Resolved,
    ExpectedResidual,
    StillPresent
}

public enum WorkbookAutoRepairAvailability
{
    Available,
    Unavailable,
    Unsupported
}

public enum WorkbookFormatKind
{
    Ooxml,
    LegacyBinary
}

public enum WorkbookCoverageStatus
{
    Complete,
    Partial,
    Skipped,
    Unsupported,
    Failed
}
