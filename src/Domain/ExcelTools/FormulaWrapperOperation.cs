/*
 * Whether a formula wrapper is applied or cleared, and which cells it covers.
 */
namespace TalveVia.Domain.ExcelTools;

public enum FormulaWrapperOperation
{
    Apply,
    Clear
}

public enum FormulaWrapperScope
{
    All,
    FormulasOnly,
    ValuesOnly
}
