using System;
using TalveVia.Domain.ExcelTools;

namespace TalveVia.Application.ExcelTools;

/// <summary>
/// Workbook automation contract for reading and writing selected formulas.
/// </summary>
public interface IFormulaSelectionGateway
{
    FormulaSelectionResult ReadSelection();
    /// <summary>
    /// Dispose the returned scope to end the batched update.
    /// </summary>
    IDisposable BeginUpdate();
    string ReadFormula(FormulaConversionUnit unit);
    /// <summary>
    /// Takes the unit, so equivalence is not plain string equality.
    /// </summary>
    bool AreFormulasEquivalent(FormulaConversionUnit unit, string expected, string actual);
    void WriteFormula(FormulaConversionUnit unit, string formula);
}
