/*
 * Wraps one Excel Application instance to expose its active workbook and selection and to create,
 * find or open workbooks by path. FindOpenWorkbook and OpenWorkbook both turn the given path into
 * a full path first, so a relative path is resolved against the process's current directory.
 */
namespace TalveVia.Infrastructure.Excel;

using System;
using System.IO;
using TalveVia.Abstractions;
using Microsoft.Office.Interop.Excel;

public class ExcelApplicationGateway : IExcelApplicationGateway
{
    private readonly Application _application;

    public ExcelApplicationGateway(Application application)
    {
        this._application = application;
    }

    public Application Application => this._application;

    public Workbook ActiveWorkbook => this._application.ActiveWorkbook;

    /// <summary>
    /// The cast fails when the current selection is something other than a cell range.
    /// </summary>
    public Microsoft.Office.Interop.Excel.Range Selection => (Range)_application.Selection;

    public Workbook OpenWorkbookFromTemplate(string filePath) => _application.Workbooks.Add(filePath);

    public Workbook FindOpenWorkbook(string filePath)
    {
        var fullPath = Path.GetFullPath(filePath);
        foreach (Workbook workbook in _application.Workbooks)
        {
            string name, directory;
            try
            {
                directory = workbook.Path;
                name = workbook.Name;
            }
            catch { continue; }
            // A workbook that was never saved has an empty Path, so its bare name is resolved
            // against the current directory before the case-insensitive comparison.
            var candidate = string.IsNullOrEmpty(directory) ? name : Path.Combine(directory, name);
            if (string.Equals(Path.GetFullPath(candidate), fullPath, StringComparison.OrdinalIgnoreCase))
                return workbook;
        }
        return null;
    }

    public Workbook OpenWorkbook(string filePath) =>
        _application.Workbooks.Open(Path.GetFullPath(filePath), Type.Missing, Type.Missing, Type.Missing,
            Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
            Type.Missing, Type.Missing, Type.Missing, Type.Missing);
}
