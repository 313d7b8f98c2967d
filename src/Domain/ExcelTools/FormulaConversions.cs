/*
 * Vocabulary for formula reference conversion: target reference modes, display dialects, formula
 * kinds, outcome statuses and issue-code strings. FormulaConversionStatus has every
 * FormulaMutationStatus member plus NoFormulas, but in a different order. Their implicit integer
 * values therefore differ from Cancelled onward, so map the statuses by name, not by casting.
 */
using System;

namespace TalveVia.Domain.ExcelTools;

/// <summary>
/// Each mode fixes whether the row and the column references are absolute. The two mixed modes make
/// one absolute and the other relative.
/// </summary>
public enum FormulaReferenceMode
{
    Absolute,
    Relative,
    AbsoluteRowRelativeColumn,
    RelativeRowAbsoluteColumn
}

/// <summary>
/// Canonical display-formula dialects. Array variants are distinct because
/// Excel exposes a top-left formula without the resulting array braces, so
/// saving one of those strings as an ordinary scalar formula is wrong.
/// </summary>
public enum FormulaDialect
{
    A1,
    Formula2A1,
    ArrayA1
}

/// <summary>
/// The kinds of formula a conversion unit can hold, from an ordinary scalar through dynamic array
/// anchors and legacy arrays to data tables.
/// </summary>
public enum FormulaKind
{
    Scalar,
    DynamicArrayAnchor,
    LegacyArray,
    DataTable
}

/// <summary>
/// Plain Failed and Cancelled are kept apart from outcomes where a rollback ran, and from a
/// rollback that did not finish.
/// </summary>
public enum FormulaConversionStatus
{
    Succeeded,
    NoFormulas,
    Cancelled,
    CancelledAndRolledBack,
    Rejected,
    Failed,
    FailedAndRolledBack,
    FailedAndRollbackIncomplete
}

/// <summary>Structured outcomes for a transactional worksheet mutation.</summary>
public enum FormulaMutationStatus
{
    Succeeded,
    Cancelled,
    CancelledAndRolledBack,
    Rejected,
    Failed,
    FailedAndRolledBack,
    FailedAndRollbackIncomplete
}

/// <summary>
/// Issue codes are plain uppercase strings, so compare them by value with these constants.
/// </summary>
public static class FormulaConversionIssueCodes
{
    public const string NoActiveWorkbook = "NO_ACTIVE_WORKBOOK";
    public const string SelectionIsNotRange = "SELECTION_IS_NOT_RANGE";
    public const string SelectionReadFailed = "SELECTION_READ_FAILED";
    public const string ProtectedRange = "PROTECTED_RANGE";
    public const string InvalidFormula = "INVALID_FORMULA";
    public const string FormulaTooLongForNativeConverter = "FORMULA_TOO_LONG_FOR_NATIVE_CONVERTER";
    public const string UnsupportedFormulaKind = "UNSUPPORTED_FORMULA_KIND";
    public const string ConflictingFormulaUnit = "CONFLICTING_FORMULA_UNIT";
    public const string NativeConversionFailed = "NATIVE_CONVERSION_FAILED";
    public const string ParsedConversionFailed = "PARSED_CONVERSION_FAILED";
    public const string OperationCancelled = "OPERATION_CANCELLED";
    public const string SourceFormulaChanged = "SOURCE_FORMULA_CHANGED";
    public const string WriteFailed = "WRITE_FAILED";
    public const string ConvertedFormulaValidationFailed = "CONVERTED_FORMULA_VALIDATION_FAILED";
    public const string RollbackFailed = "ROLLBACK_FAILED";
    public const string RollbackValidationFailed = "ROLLBACK_VALIDATION_FAILED";
}
