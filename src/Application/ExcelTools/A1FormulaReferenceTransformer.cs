using TalveVia.Domain.ExcelTools;

namespace TalveVia.Application.ExcelTools
{
    /// <summary>
    /// Converts a formula's references with A1ReferenceScanner.
    /// </summary>
    public sealed class A1FormulaReferenceTransformer : IFormulaReferenceTransformer
    {
        private readonly A1ReferenceScanner _scanner = new A1ReferenceScanner();

        public FormulaTransformationResult Transform(FormulaConversionUnit unit, FormulaReferenceMode mode)
        {
            var scanned = _scanner.Transform(unit.OriginalFormula, mode);
            // The scanner's reference count is dropped. A failure keeps the scanner's message and
            // adds the unit's address.
            return scanned.Succeeded
                ? FormulaTransformationResult.Success(scanned.Formula)
                : FormulaTransformationResult.Failure(new FormulaConversionIssue(FormulaConversionIssueCodes.ParsedConversionFailed, scanned.Error, unit.Address));
        }
    }
}
