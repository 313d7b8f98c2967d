using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TalveVia.Domain.Services
{
    /// <summary>
    /// One captured cell of a formula wrapper run. SheetKey is the worksheet object the cell
    /// belongs to; Row and Column are 1-based.
    /// </summary>
    public sealed class FormulaWrapperCellSnapshot
    {
        public object SheetKey { get; set; }
        public int Row { get; set; }
        public int Column { get; set; }
        public string Content { get; set; }
        public string OriginalContent { get; set; }
        public object OriginalValue { get; set; }
        public bool IsFormula { get; set; }
    }

    /// <summary>
    /// A rectangle of one sheet written in one go; Rows[row][column] is the text for that position.
    /// </summary>
    public sealed class FormulaWrapperWriteBlock
    {
        public FormulaWrapperWriteBlock(object sheetKey, int row, int column, IReadOnlyList<string[]> rows)
        {
            SheetKey = sheetKey;
            Row = row;
            Column = column;
            Rows = rows;
        }

        public object SheetKey { get; }
        public int Row { get; }
        public int Column { get; }
        public int RowCount => Rows.Count;
        public int ColumnCount => Rows[0].Length;
        public IReadOnlyList<string[]> Rows { get; }
    }

    /// <summary>
    /// The captured cells of one written block, 0-based over the block.
    /// </summary>
    public sealed class FormulaWrapperRestoreBlock
    {
        public FormulaWrapperRestoreBlock(object sheetKey, int row, int column, FormulaWrapperCellSnapshot[,] originals)
        {
            SheetKey = sheetKey;
            Row = row;
            Column = column;
            Originals = originals;
        }

        public object SheetKey { get; }
        public int Row { get; }
        public int Column { get; }
        public FormulaWrapperCellSnapshot[,] Originals { get; }
    }

    public sealed class FormulaWrapperTransactionOutcome
    {
        public FormulaWrapperTransactionOutcome(int restoreBlockCount, int writtenCellCount, Exception failure, IReadOnlyList<string> restoreFailures)
        {
            RestoreBlockCount = restoreBlockCount;
            WrittenCellCount = writtenCellCount;
            Failure = failure;
            RestoreFailures = restoreFailures;
        }

        public bool Succeeded => Failure == null;
        public int RestoreBlockCount { get; }
        public int WrittenCellCount { get; }
        /// <summary>
        /// True when a failed run was restored without any restore failure.
        /// </summary>
        public bool RolledBack => Failure != null && RestoreFailures.Count == 0;
        public IReadOnlyList<string> RestoreFailures { get; }
        public Exception Failure { get; }
    }

    public static class FormulaWrapperTransactionPlanner
    {
        /// <summary>
        /// Cuts the changes into rectangles of one sheet and one kind (formula or value) that hold
        /// only changed cells, writes them in order, and on the first failure restores every block
        /// touched so far, newest first, including the one that failed.
        /// </summary>
        public static FormulaWrapperTransactionOutcome Execute(
            List<FormulaWrapperCellSnapshot> changes,
            Func<FormulaWrapperWriteBlock, object[,]> buildMatrix,
            Action<FormulaWrapperWriteBlock, object[,]> write,
            Action<int, int> progress,
            Func<FormulaWrapperRestoreBlock, IReadOnlyList<string>> restore)
        {
            var blocks = CutBlocks(changes);
            var touched = new List<FormulaWrapperCellSnapshot[,]>();
            var written = 0;
            foreach (var block in blocks)
            {
                var writeBlock = new FormulaWrapperWriteBlock(
                    block[0, 0].SheetKey,
                    block[0, 0].Row,
                    block[0, 0].Column,
                    Enumerable.Range(0, block.GetLength(0))
                        .Select(row => Enumerable.Range(0, block.GetLength(1)).Select(column => block[row, column].Content).ToArray())
                        .ToList());
                touched.Add(block);
                try
                {
                    write(writeBlock, buildMatrix(writeBlock));
                }
                catch (Exception exception)
                {
                    return new FormulaWrapperTransactionOutcome(touched.Count, written, exception, RestoreAll(touched, restore));
                }

                written += block.Length;
                progress?.Invoke(written, changes.Count);
            }

            return new FormulaWrapperTransactionOutcome(touched.Count, written, null, new string[0]);
        }

        /// <summary>
        /// (3, 2) gives "B3".
        /// </summary>
        public static string ToA1Address(int row, int column)
        {
            var letters = string.Empty;
            for (var rest = column; rest > 0; rest = (rest - 1) / 26)
            {
                letters = (char)('A' + ((rest - 1) % 26)) + letters;
            }

            return letters + row.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Trims the text and upper-cases everything outside string literals, since Excel returns
        /// function names and references in upper case. Null gives an empty string.
        /// </summary>
        public static string NormalizeFormulaText(string formula)
        {
            var text = (formula ?? string.Empty).Trim();
            var builder = new StringBuilder(text.Length);
            var inLiteral = false;
            foreach (var character in text)
            {
                if (character == '"')
                {
                    inLiteral = !inLiteral;
                }

                builder.Append(inLiteral ? character : char.ToUpperInvariant(character));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Numbers compare by value whatever their type; anything else compares with Equals.
        /// </summary>
        public static bool ValueEquals(object expected, object actual)
        {
            if (IsNumber(expected) && IsNumber(actual))
            {
                return Convert.ToDouble(expected, CultureInfo.InvariantCulture) == Convert.ToDouble(actual, CultureInfo.InvariantCulture);
            }

            return Equals(expected, actual);
        }

        private static bool IsNumber(object value)
        {
            return value is double || value is float || value is decimal || value is int || value is long || value is short || value is byte;
        }

        /// <summary>
        /// Runs of adjacent cells in a row become rectangles by stacking runs with the same columns
        /// on consecutive rows.
        /// </summary>
        private static List<FormulaWrapperCellSnapshot[,]> CutBlocks(List<FormulaWrapperCellSnapshot> changes)
        {
            var blocks = new List<FormulaWrapperCellSnapshot[,]>();
            foreach (var group in changes.GroupBy(change => Tuple.Create(change.SheetKey, change.IsFormula)))
            {
                var runs = new List<List<FormulaWrapperCellSnapshot>>();
                foreach (var cell in group.OrderBy(change => change.Row).ThenBy(change => change.Column))
                {
                    var last = runs.LastOrDefault()?.Last();
                    if (last != null && last.Row == cell.Row && last.Column + 1 == cell.Column)
                    {
                        runs[runs.Count - 1].Add(cell);
                    }
                    else
                    {
                        runs.Add(new List<FormulaWrapperCellSnapshot> { cell });
                    }
                }

                // The open stack for each column span is the one whose last run may continue.
                var stacks = new List<List<List<FormulaWrapperCellSnapshot>>>();
                var open = new Dictionary<Tuple<int, int>, List<List<FormulaWrapperCellSnapshot>>>();
                foreach (var run in runs)
                {
                    var span = Tuple.Create(run[0].Column, run.Count);
                    if (open.TryGetValue(span, out var stack) && stack.Last()[0].Row + 1 == run[0].Row)
                    {
                        stack.Add(run);
                        continue;
                    }

                    stack = new List<List<FormulaWrapperCellSnapshot>> { run };
                    stacks.Add(stack);
                    open[span] = stack;
                }

                foreach (var stack in stacks)
                {
                    var block = new FormulaWrapperCellSnapshot[stack.Count, stack[0].Count];
                    for (var row = 0; row < stack.Count; row++)
                    {
                        for (var column = 0; column < stack[0].Count; column++)
                        {
                            block[row, column] = stack[row][column];
                        }
                    }

                    blocks.Add(block);
                }
            }

            return blocks;
        }

        private static IReadOnlyList<string> RestoreAll(List<FormulaWrapperCellSnapshot[,]> touched, Func<FormulaWrapperRestoreBlock, IReadOnlyList<string>> restore)
        {
            var failures = new List<string>();
            for (var index = touched.Count - 1; index >= 0; index--)
            {
                var block = touched[index];
                var first = block[0, 0];
                try
                {
                    failures.AddRange(restore(new FormulaWrapperRestoreBlock(first.SheetKey, first.Row, first.Column, block)));
                }
                catch (Exception exception)
                {
                    failures.Add(ToA1Address(first.Row, first.Column) + ":" + exception.Message);
                }
            }

            return failures;
        }
    }
}
