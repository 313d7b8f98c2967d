using TalveVia.Domain.ExcelTools;

namespace TalveVia.Application.ExcelTools;

/// <summary>
/// Converts references in a formula to the requested reference mode.
/// </summary>
public interface IFormulaReferenceTransformer
{
    /// <summary>
    /// mode decides which row and column parts of each reference are absolute.
    /// </summary>
    FormulaTransformationResult Transform(
        FormulaConversionUnit unit,
        FormulaReferenceMode mode);
}
