/*
 * Applies a sequence of repair actions to the workbook package at a file path and returns the
 * action results.
 */
using System.Collections.Generic;
using TalveVia.Domain.ExcelTools;

namespace TalveVia.Application.ExcelTools;

public interface IOpenXmlPackageEditor
{
    IReadOnlyList<WorkbookRepairActionResult> Apply(
        string filePath,
        IEnumerable<WorkbookRepairAction> actions);
}
