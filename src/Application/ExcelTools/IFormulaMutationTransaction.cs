/*
 * Carries out a formula conversion plan and returns a mutation result. It takes an optional
 * progress sink that can also request cancellation.
 */
using TalveVia.Domain.ExcelTools;

namespace TalveVia.Application.ExcelTools;

public interface IFormulaMutationTransaction
{
    FormulaMutationResult Execute(
        FormulaConversionPlan plan,
        IFormulaConversionProgress? progress = null);
}
