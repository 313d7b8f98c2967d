namespace TalveVia.Domain.AddIns;

/// <summary>Classifies the file format of an Excel file add-in.</summary>
public enum ExcelFileAddInKind
{
    Xla,
    Xlam,
    Xll
}

/// <summary>
/// Describes XLL binary bitness. Workbook-based add-ins use NotApplicable.
/// </summary>
public enum ExcelFileAddInArchitecture
{
    NotApplicable,
    /// <summary>
    /// Unknown applies to an XLL whose bitness could not be read.
    /// </summary>
    Unknown,
    X86,
    X64
}
