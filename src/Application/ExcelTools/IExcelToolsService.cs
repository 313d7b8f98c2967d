/*
 * Entry points for the workbook tools: merging books, converting formula reference types, wrapping
 * formulas, listing sheet names, diagnosing a workbook and beginning shutdown.
 */
using TalveVia.Domain.ExcelTools;

namespace TalveVia.Application.ExcelTools;

public interface IExcelToolsService
{
    void MergeBooks();

    void ConvertFormulaType(FormulaReferenceMode mode);

    void ApplyFormulaWrapper();

    void ListWorksheetNames();

    void DiagnoseWorkbook();

    void BeginShutdown();
}
