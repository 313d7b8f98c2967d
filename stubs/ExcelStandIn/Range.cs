// Stands in for Excel's Range (Microsoft.Office.Interop.Excel): one or more rectangular areas of a
// worksheet, read and written through the ClosedXML cells behind it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// Gives C# the call shape of Excel's indexed properties (Range[a, b], Offset[r, c], Resize[r, c]).
    /// </summary>
    public sealed class RangeIndexer
    {
        private readonly Func<object, object, Range> _get;

        internal RangeIndexer(Func<object, object, Range> get)
        {
            _get = get;
        }

        public Range this[object First, object Second = null] => _get(First, Second);
    }

    public sealed class Range
    {
        private enum Counting
        {
            Cells,
            Rows,
            Columns
        }

        private readonly List<int[]> _areas;
        private readonly Counting _counting;

        internal Range(Worksheet worksheet, int firstRow, int firstColumn, int lastRow, int lastColumn)
            : this(worksheet, new List<int[]> { new[] { firstRow, firstColumn, lastRow, lastColumn } }, Counting.Cells)
        {
        }

        private Range(Worksheet worksheet, List<int[]> areas, Counting counting)
        {
            Worksheet = worksheet;
            _areas = areas;
            _counting = counting;
        }

        public Worksheet Worksheet { get; }

        public Application Application => Worksheet.Application;

        public int Row => _areas[0][0];

        public int Column => _areas[0][1];

        public Range Cells => new Range(Worksheet, _areas, Counting.Cells);

        public Range Rows => new Range(Worksheet, _areas, Counting.Rows);

        public Range Columns => new Range(Worksheet, _areas, Counting.Columns);

        /// <summary>
        /// Rows and Columns count those of the first area; Cells counts every cell.
        /// </summary>
        public int Count => _counting == Counting.Rows ? RowCount(_areas[0])
            : _counting == Counting.Columns ? ColumnCount(_areas[0])
            : (int)_areas.Sum(area => (long)RowCount(area) * ColumnCount(area));

        public object CountLarge => _areas.Sum(area => (long)RowCount(area) * ColumnCount(area));

        public Areas Areas => new Areas(_areas.Select(area => new Range(Worksheet, new List<int[]> { area }, Counting.Cells)).ToList());

        public RangeIndexer Offset => new RangeIndexer((rows, columns) => new Range(
            Worksheet,
            _areas.Select(area => new[] { area[0] + Convert.ToInt32(rows), area[1] + Convert.ToInt32(columns), area[2] + Convert.ToInt32(rows), area[3] + Convert.ToInt32(columns) }).ToList(),
            Counting.Cells));

        public RangeIndexer Resize => new RangeIndexer((rows, columns) => new Range(
            Worksheet,
            Row,
            Column,
            Row + Convert.ToInt32(rows) - 1,
            Column + Convert.ToInt32(columns) - 1));

        public Font Font => new Font(this);

        /// <summary>
        /// True when every cell holds a formula, false when none does, null when mixed.
        /// </summary>
        public object HasFormula
        {
            get
            {
                var flags = EachCell().Select(cell => cell.HasFormula).Distinct().ToList();
                return flags.Count == 1 ? (object)flags[0] : null;
            }
        }

        /// <summary>
        /// One cell reads as a scalar, more cells as a 1-based array of the first area. Writes take
        /// a scalar for every cell or an array laid over each area; text is parsed as typed input.
        /// </summary>
        public object Formula
        {
            get => Read(ReadFormula);
            set => Write(value);
        }

        public object Value2
        {
            get => Read(ReadValue2);
            set => Write(value);
        }

        /// <summary>
        /// Throws when no cell matches. On a single cell it searches the whole used range, as Excel
        /// does.
        /// </summary>
        public Range SpecialCells(XlCellType Type, object Value = null)
        {
            // The Value argument is ignored in this stub, so every match of the type is returned;
            // Excel uses it to narrow the matches to numbers, text, logicals or errors. Each
            // matching cell also becomes its own area here, while Excel joins adjacent cells into
            // larger areas, so Areas and the area order can differ.
            var scope = Convert.ToInt64(CountLarge) == 1 ? Worksheet.UsedRange : this;
            var matches = Worksheet.Sheet.CellsUsed(XLCellsUsedOptions.Contents)
                .Where(cell => cell.HasFormula == (Type == XlCellType.xlCellTypeFormulas) && scope.Contains(cell))
                .Select(cell => new[] { cell.Address.RowNumber, cell.Address.ColumnNumber, cell.Address.RowNumber, cell.Address.ColumnNumber })
                .ToList();
            if (matches.Count == 0)
            {
                throw Application.Error("没有找到单元格。");
            }

            return new Range(Worksheet, matches, Counting.Cells);
        }

        /// <summary>
        /// Fits the widths of this range's columns to the range's own cells.
        /// </summary>
        public object AutoFit()
        {
            foreach (var area in _areas)
            {
                for (var column = area[1]; column <= area[3]; column++)
                {
                    Worksheet.Sheet.Column(column).AdjustToContents(area[0], area[2]);
                }
            }

            return true;
        }

        public object Select()
        {
            // This stub never checks that the sheet is active and does not activate it. Excel
            // throws when Select is called on a range of a sheet that is not active.
            Worksheet.Workbook.SelectedRange = this;
            Worksheet.Workbook.Activate();
            return true;
        }

        internal Range Intersect(Range other)
        {
            if (other.Worksheet != Worksheet)
            {
                throw Application.Error("区域不在同一工作表上。");
            }

            var overlaps = new List<int[]>();
            foreach (var area in _areas)
            {
                foreach (var otherArea in other._areas)
                {
                    var overlap = new[] { Math.Max(area[0], otherArea[0]), Math.Max(area[1], otherArea[1]), Math.Min(area[2], otherArea[2]), Math.Min(area[3], otherArea[3]) };
                    if (overlap[0] <= overlap[2] && overlap[1] <= overlap[3])
                    {
                        overlaps.Add(overlap);
                    }
                }
            }

            return overlaps.Count == 0 ? null : new Range(Worksheet, overlaps, Counting.Cells);
        }

        internal static Range FromCorners(Worksheet worksheet, object cell1, object cell2)
        {
            var first = cell1 as Range ?? Parse(worksheet, (string)cell1);
            if (Application.IsMissing(cell2))
            {
                return first;
            }

            var second = cell2 as Range ?? Parse(worksheet, (string)cell2);
            var all = first._areas.Concat(second._areas).ToList();
            return new Range(worksheet, all.Min(area => area[0]), all.Min(area => area[1]), all.Max(area => area[2]), all.Max(area => area[3]));
        }

        internal IEnumerable<IXLCell> EachCell()
        {
            foreach (var area in _areas)
            {
                for (var row = area[0]; row <= area[2]; row++)
                {
                    for (var column = area[1]; column <= area[3]; column++)
                    {
                        yield return Worksheet.Sheet.Cell(row, column);
                    }
                }
            }
        }

        private static Range Parse(Worksheet worksheet, string address)
        {
            var areas = new List<int[]>();
            foreach (var part in address.Split(','))
            {
                var range = worksheet.Sheet.Range(part.Trim()).RangeAddress;
                areas.Add(new[] { range.FirstAddress.RowNumber, range.FirstAddress.ColumnNumber, range.LastAddress.RowNumber, range.LastAddress.ColumnNumber });
            }

            return new Range(worksheet, areas, Counting.Cells);
        }

        private static int RowCount(int[] area)
        {
            return area[2] - area[0] + 1;
        }

        private static int ColumnCount(int[] area)
        {
            return area[3] - area[1] + 1;
        }

        private bool Contains(IXLCell cell)
        {
            return _areas.Any(area => cell.Address.RowNumber >= area[0] && cell.Address.RowNumber <= area[2]
                && cell.Address.ColumnNumber >= area[1] && cell.Address.ColumnNumber <= area[3]);
        }

        private object Read(Func<IXLCell, object> read)
        {
            var area = _areas[0];
            if (RowCount(area) == 1 && ColumnCount(area) == 1)
            {
                return read(Worksheet.Sheet.Cell(area[0], area[1]));
            }

            var values = (object[,])Array.CreateInstance(typeof(object), new[] { RowCount(area), ColumnCount(area) }, new[] { 1, 1 });
            for (var row = area[0]; row <= area[2]; row++)
            {
                for (var column = area[1]; column <= area[3]; column++)
                {
                    values[row - area[0] + 1, column - area[1] + 1] = read(Worksheet.Sheet.Cell(row, column));
                }
            }

            return values;
        }

        private void Write(object value)
        {
            // Cells that lie beyond the bounds of a two-dimensional array are left as they were in
            // this stub, unlike Excel, which fills them with #N/A. A one-dimensional array writes
            // nothing here, whereas Excel lays it out as a row.
            var array = value as Array;
            foreach (var area in _areas)
            {
                for (var row = 0; row < RowCount(area); row++)
                {
                    for (var column = 0; column < ColumnCount(area); column++)
                    {
                        var cell = Worksheet.Sheet.Cell(area[0] + row, area[1] + column);
                        if (array == null)
                        {
                            WriteTyped(cell, value);
                        }
                        else if (array.Rank == 2 && row < array.GetLength(0) && column < array.GetLength(1))
                        {
                            WriteTyped(cell, array.GetValue(array.GetLowerBound(0) + row, array.GetLowerBound(1) + column));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Text starting with "=" becomes a formula, numeric text a number, TRUE/FALSE a logical;
        /// null or empty text clears the cell.
        /// </summary>
        private static void WriteTyped(IXLCell cell, object value)
        {
            var text = value as string;
            if (Application.IsMissing(value) || text == string.Empty)
            {
                cell.Clear(XLClearOptions.Contents);
            }
            else if (text != null && text.Length > 1 && text[0] == '=')
            {
                cell.FormulaA1 = text.Substring(1);
            }
            else if (text != null)
            {
                // Text is read with the invariant culture in this stub and becomes only a number,
                // a logical or text. Excel reads typed input with the user's locale and also turns
                // date, time and percent text such as "50%" into numbers.
                cell.Value = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number
                    : bool.TryParse(text, out var logical) ? logical
                    : (XLCellValue)text;
            }
            else if (value is bool logical)
            {
                cell.Value = logical;
            }
            else
            {
                cell.Value = value is DateTime date ? date.ToOADate() : Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
        }

        private static object ReadFormula(IXLCell cell)
        {
            if (cell.HasFormula)
            {
                return "=" + cell.FormulaA1;
            }

            var value = ReadValue2(cell);
            return value is bool logical ? (logical ? "TRUE" : "FALSE") : cell.Value.IsError ? cell.Value.ToString() : Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>
        /// Numbers, dates and times read as double, errors as Excel's error codes, empty cells as
        /// null.
        /// </summary>
        private static object ReadValue2(IXLCell cell)
        {
            var value = cell.Value;
            if (value.IsBlank)
            {
                return null;
            }

            if (value.IsUnifiedNumber)
            {
                return value.GetUnifiedNumber();
            }

            if (value.IsError)
            {
                var error = value.GetError();
                var code = error == XLError.NullValue ? 2000 : error == XLError.DivisionByZero ? 2007 : error == XLError.IncompatibleValue ? 2015
                    : error == XLError.CellReference ? 2023 : error == XLError.NameNotRecognized ? 2029 : error == XLError.NumberInvalid ? 2036 : 2042;
                return unchecked((int)0x800A0000) + code;
            }

            return value.IsBoolean ? (object)value.GetBoolean() : value.GetText();
        }
    }

    public sealed class Areas : IEnumerable
    {
        private readonly List<Range> _items;

        internal Areas(List<Range> items)
        {
            _items = items;
        }

        public IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }

    public sealed class Font
    {
        private readonly Range _range;

        internal Font(Range range)
        {
            _range = range;
        }

        public object Bold
        {
            set
            {
                foreach (var cell in _range.EachCell())
                {
                    cell.Style.Font.Bold = Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                }
            }
        }
    }
}
