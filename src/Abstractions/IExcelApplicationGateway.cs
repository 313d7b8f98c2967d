namespace TalveVia.Abstractions;

using Microsoft.Office.Interop.Excel;

/// <summary>
/// The host Excel application as the Excel tools reach it.
/// </summary>
public interface IExcelApplicationGateway
{
    Application Application { get; }

    Workbook ActiveWorkbook { get; }

    Range Selection { get; }

    Workbook OpenWorkbookFromTemplate(string filePath);

    Workbook FindOpenWorkbook(string filePath);

    Workbook OpenWorkbook(string filePath);
}
