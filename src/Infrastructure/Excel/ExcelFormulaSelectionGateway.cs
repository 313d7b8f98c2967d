/*
 * Turns the formula cells of Excel's current selection into conversion units and lets callers read
 * back and rewrite each unit's cell. ReadSelection fills a map from each unit's StableId to its
 * own single-cell Range, and ReadFormula and WriteFormula resolve units through that map, so a
 * selection read must come first. BeginUpdate wraps a batch of writes in an application state
 * scope.
 */
namespace TalveVia.Infrastructure.Excel;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using TalveVia.Abstractions;
using TalveVia.Application.ExcelTools;
using TalveVia.Domain.ExcelTools;
using TalveVia.Domain.Services;
using Microsoft.Office.Interop.Excel;

/// <summary>
/// Reads the formulas of the current selection as conversion units and reads and writes them one
/// cell at a time. The cells of the last read selection are kept for the writes that follow.
/// </summary>
public sealed class ExcelFormulaSelectionGateway : IFormulaSelectionGateway
{
    private readonly IExcelApplicationGateway _excel;
    private readonly ILogService _logService;
    /// <summary>
    /// Keys compare without regard to case; entries live until the next ReadSelection clears them.
    /// </summary>
    private readonly Dictionary<string, Range> _cells = new Dictionary<string, Range>(StringComparer.OrdinalIgnoreCase);

    public ExcelFormulaSelectionGateway(IExcelApplicationGateway excel, ILogService logService)
    {
        _excel = excel ?? throw new ArgumentNullException(nameof(excel));
        _logService = logService ?? throw new ArgumentNullException(nameof(logService));
    }

    public FormulaSelectionResult ReadSelection()
    {
        // Cleared before anything else, so an early failure return leaves no cells from the
        // previous selection usable.
        _cells.Clear();
        try
        {
            var workbook = _excel.ActiveWorkbook;
            if (workbook == null)
            {
                return Failure(FormulaConversionIssueCodes.NoActiveWorkbook, "没有激活的工作簿。");
            }

            Range selection;
            try
            {
                // A selection that is not a cell range can surface as an InvalidCastException
                // here; it is handled like a null selection.
                selection = _excel.Selection;
            }
            catch (InvalidCastException)
            {
                selection = null;
            }

            if (selection == null)
            {
                return Failure(FormulaConversionIssueCodes.SelectionIsNotRange, "当前选中的不是单元格区域。");
            }

            var units = new List<FormulaConversionUnit>();
            // A multi-area selection such as A1:B2,D5 is read area by area, and each area in turn
            // by its formula sub-areas, so units come out in that order.
            foreach (Range area in selection.Areas)
            {
                foreach (Range formulas in FormulaAreas(area))
                {
                    ReadUnits(workbook.Name, formulas, units);
                }
            }

            return FormulaSelectionResult.Success(units);
        }
        catch (COMException exception)
        {
            return FormulaSelectionResult.Failure(new FormulaConversionIssue(FormulaConversionIssueCodes.SelectionReadFailed, "读取所选区域失败。", null, exception));
        }
    }

    public IDisposable BeginUpdate()
    {
        return ExcelApplicationStateScope.Enter(_excel.Application, _logService);
    }

    public string ReadFormula(FormulaConversionUnit unit)
    {
        return Convert.ToString(Cell(unit).Formula, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Excel gives back function names and references in its own letter case, so the texts are
    /// compared as the formula wrapper compares them.
    /// </summary>
    public bool AreFormulasEquivalent(FormulaConversionUnit unit, string expected, string actual)
    {
        return string.Equals(FormulaWrapperTransactionPlanner.NormalizeFormulaText(expected), FormulaWrapperTransactionPlanner.NormalizeFormulaText(actual), StringComparison.Ordinal);
    }

    public void WriteFormula(FormulaConversionUnit unit, string formula)
    {
        Cell(unit).Formula = formula;
    }

    /// <summary>
    /// SpecialCells on one cell would search the whole sheet, so a single cell is taken as it is.
    /// A range without formulas gives nothing.
    /// </summary>
    private static IEnumerable<Range> FormulaAreas(Range area)
    {
        if (Convert.ToInt64(area.Cells.CountLarge, CultureInfo.InvariantCulture) == 1)
        {
            return new[] { area };
        }

        try
        {
            var formulas = new List<Range>();
            foreach (Range formulaArea in area.SpecialCells(XlCellType.xlCellTypeFormulas).Areas)
            {
                formulas.Add(formulaArea);
            }

            return formulas;
        }
        catch (COMException)
        {
            // SpecialCells signals an area without formula cells by throwing COMException, which
            // is why the exception means an empty result here.
            return new Range[0];
        }
    }

    private void ReadUnits(string workbookName, Range area, List<FormulaConversionUnit> units)
    {
        // Formula gives a 1-based two-dimensional array for a multi-cell area and a single value
        // for one cell; the null check on matrix picks between them, hence the +1 offsets.
        var content = area.Formula;
        var matrix = content as object[,];
        var worksheet = area.Worksheet;
        for (var row = 0; row < area.Rows.Count; row++)
        {
            for (var column = 0; column < area.Columns.Count; column++)
            {
                var formula = Convert.ToString(matrix != null ? matrix[row + 1, column + 1] : content, CultureInfo.InvariantCulture);
                if (string.IsNullOrEmpty(formula) || formula[0] != '=')
                {
                    continue;
                }

                // Worked: for an area starting at row 3, column 2, offset (0, 0) gives B3 and
                // offset (1, 1) gives C4.
                var address = FormulaWrapperTransactionPlanner.ToA1Address(area.Row + row, area.Column + column);
                var unit = new FormulaConversionUnit(workbookName, worksheet.Name, address, address, FormulaKind.Scalar, FormulaDialect.A1, formula);
                units.Add(unit);
                // A repeated StableId overwrites the earlier entry, so only the last Range read
                // for it is kept.
                _cells[unit.StableId] = worksheet.Range[address];
            }
        }
    }

    private Range Cell(FormulaConversionUnit unit)
    {
        // A unit not produced by the latest ReadSelection fails here, naming its address, instead
        // of reaching any cell.
        if (!_cells.TryGetValue(unit.StableId, out var cell))
        {
            throw new InvalidOperationException("公式单元格不在当前读取的选区中：" + unit.Address);
        }

        return cell;
    }

    private static FormulaSelectionResult Failure(string code, string message)
    {
        return FormulaSelectionResult.Failure(new FormulaConversionIssue(code, message));
    }
}
