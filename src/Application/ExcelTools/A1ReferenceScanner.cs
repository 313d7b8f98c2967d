/*
 * Rewrites each A1-style reference in a formula so its '$' markers follow a chosen
 * FormulaReferenceMode, and counts the reference endpoints it rewrote. Transform walks the text
 * once. It copies double-quoted strings, single-quoted names and bracketed parts unchanged. At
 * each position that follows a non-identifier character it asks TryReadReference for a cell, a
 * cell range, a column range or a row range. The readers TryReadCell, TryReadColumn and TryReadRow
 * return ReferenceEndpoint values that record where they stop, and ReferenceToken joins one or two
 * of them for formatting. Failures come back as A1ReferenceScanResult values rather than
 * exceptions.
 */
using System;
using System.Text;
using TalveVia.Domain.ExcelTools;

namespace TalveVia.Application.ExcelTools
{
    public sealed class A1ReferenceScanner
    {
        /// <summary>
        /// Highest column number accepted: ColumnNumber("XFD") is 16384, so "XFE" (16385) is read
        /// as a plain name and left alone.
        /// </summary>
        private const int MaximumColumn = 16384;
        /// <summary>
        /// Highest row number accepted; a row such as 1048577 makes the reader fail, so that text
        /// is copied unchanged.
        /// </summary>
        private const int MaximumRow = 1048576;

        /// <summary>
        /// Returns a failure for null, empty or any text not starting with '='. Otherwise it
        /// returns the rewritten formula and the number of endpoints, counting a single cell as 1
        /// and a range as 2. For example "=SUM(a1:$B$2)" with Absolute gives "=SUM($A$1:$B$2)" and
        /// a count of 2, while "SUM" itself is copied because no row digits follow it.
        /// </summary>
        public A1ReferenceScanResult Transform(string formula, FormulaReferenceMode mode)
        {
            if (String.IsNullOrEmpty(formula) || formula[0] != '=')
            {
                return A1ReferenceScanResult.Failure("公式为空或不是有效的 A1 公式。");
            }

            // The extra 16 characters give room for '$' markers the chosen mode may add before the
            // builder has to grow.
            var builder = new StringBuilder(formula.Length + 16);
            int count = 0;
            int i = 0;
            while (i < formula.Length)
            {
                char character = formula[i];
                // Quoted text is copied whole, so a reference-like word inside a string constant
                // is never rewritten; an unclosed quote fails the whole transform.
                if (character == '"')
                {
                    if (!TryFindDoubleQuotedEnd(formula, i, out int literalEnd))
                    {
                        return A1ReferenceScanResult.Failure("公式包含未闭合的字符串常量。");
                    }

                    builder.Append(formula, i, literalEnd - i);
                    i = literalEnd;
                    continue;
                }

                // Single-quoted names are copied as written, including doubled '' escapes, so
                // nothing inside them is scanned for references.
                if (character == '\'')
                {
                    if (!TryFindSingleQuotedEnd(formula, i, out int identifierEnd))
                    {
                        return A1ReferenceScanResult.Failure("公式包含未闭合的单引号限定符。");
                    }

                    builder.Append(formula, i, identifierEnd - i);
                    i = identifierEnd;
                    continue;
                }

                // Bracketed parts, including nested ones, are copied as written up to the matching
                // ']'.
                if (character == '[')
                {
                    if (!TryFindBracketedEnd(formula, i, out int bracketEnd))
                    {
                        return A1ReferenceScanResult.Failure("公式包含未闭合的方括号结构。");
                    }

                    builder.Append(formula, i, bracketEnd - i);
                    i = bracketEnd;
                    continue;
                }

                // A reference may only begin after a non-identifier character, which keeps the
                // "E1" in "1E10" from being read as a cell; index 0 is the '=' itself and never
                // starts one.
                if (IsStartBoundary(formula, i) && TryReadReference(formula, i, out ReferenceToken token))
                {
                    // Advancing to token.End skips the rest of the reference, so none of its
                    // characters is scanned again.
                    builder.Append(token.Format(mode));
                    i = token.End;
                    count += token.EndpointCount;
                    continue;
                }

                // No reference starts here, so one character is copied and the scan moves on by
                // one; this covers operators, numbers and the letters inside longer names.
                builder.Append(character);
                i++;
            }

            return A1ReferenceScanResult.Success(builder.ToString(), count);
        }

        /// <summary>
        /// Tries, in order, a cell or cell range, a column range such as A:C, and a row range such
        /// as 1:5. A lone column or lone row is never a reference, and every match must be followed
        /// by an end boundary.
        /// </summary>
        private static bool TryReadReference(string formula, int start, out ReferenceToken token)
        {
            token = null;
            if (TryReadCell(formula, start, out ReferenceEndpoint first))
            {
                int cursor = first.End;
                // A ':' followed by a second cell makes a range, which must itself end at a
                // boundary; if it does not, the method fails outright without trying the column or
                // row forms.
                if (cursor < formula.Length
                    && formula[cursor] == ':'
                    && TryReadCell(formula, cursor + 1, out ReferenceEndpoint second))
                {
                    if (IsEndBoundary(formula, second.End))
                    {
                        token = new ReferenceToken(first, second, second.End);
                        return true;
                    }

                    return false;
                }

                // When ':' is not followed by a cell, as in "A1:B", the first cell stands alone
                // because ':' counts as an end boundary, and Transform then copies ":B" as text.
                if (IsEndBoundary(formula, cursor))
                {
                    token = new ReferenceToken(first, null, cursor);
                    return true;
                }
            }

            // Reached when no cell matched or a lone cell was not followed by a boundary. An
            // example is "LOG10(", where the '(' marks a function name. The column and row ranges
            // are then tried, and both fail for such text.
            if (TryReadColumn(formula, start, out ReferenceEndpoint firstColumn)
                && firstColumn.End < formula.Length
                && formula[firstColumn.End] == ':'
                && TryReadColumn(formula, firstColumn.End + 1, out ReferenceEndpoint secondColumn)
                && IsEndBoundary(formula, secondColumn.End))
            {
                token = new ReferenceToken(firstColumn, secondColumn, secondColumn.End);
                return true;
            }

            // Row ranges start with a digit 1-9, so "=SUM(1:3)" in Absolute mode becomes
            // "=SUM($1:$3)"; a number such as in "1+2" fails because no ':' follows it.
            if (TryReadRow(formula, start, out ReferenceEndpoint firstRow)
                && firstRow.End < formula.Length
                && formula[firstRow.End] == ':'
                && TryReadRow(formula, firstRow.End + 1, out ReferenceEndpoint secondRow)
                && IsEndBoundary(formula, secondRow.End))
            {
                token = new ReferenceToken(firstRow, secondRow, secondRow.End);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads column letters, an optional '$' and a run of digits. The row must start with 1-9,
        /// so "A0" and "A01" are rejected. All following digits are taken, so the row limit is
        /// checked on the full number, and End lands just past the last digit.
        /// </summary>
        private static bool TryReadCell(string text, int start, out ReferenceEndpoint endpoint)
        {
            endpoint = null;
            if (!TryReadColumn(text, start, out ReferenceEndpoint column))
            {
                return false;
            }

            int cursor = column.End;
            bool absoluteRow = cursor < text.Length && text[cursor] == '$';
            if (absoluteRow)
            {
                cursor++;
            }

            int rowStart = cursor;
            if (cursor >= text.Length || text[cursor] < '1' || text[cursor] > '9')
            {
                return false;
            }

            while (cursor < text.Length && Char.IsDigit(text[cursor]))
            {
                cursor++;
            }

            // Int32.TryParse also fails when the digit run overflows an int, which rejects the
            // cell just as a row above MaximumRow does.
            if (!Int32.TryParse(text.Substring(rowStart, cursor - rowStart), out int number) || number > MaximumRow)
            {
                return false;
            }

            endpoint = ReferenceEndpoint.Cell(column.ColumnText, text.Substring(rowStart, cursor - rowStart), column.ColumnAbsolute, absoluteRow, cursor);
            return true;
        }

        /// <summary>
        /// Reads an optional '$' and one to three ASCII letters in either case; the letters are
        /// kept as typed and upper-cased only when formatted.
        /// </summary>
        private static bool TryReadColumn(string text, int start, out ReferenceEndpoint endpoint)
        {
            endpoint = null;
            int cursor = start;
            bool absolute = cursor < text.Length && text[cursor] == '$';
            if (absolute)
            {
                cursor++;
            }

            int letterStart = cursor;
            while (cursor < text.Length && IsAsciiLetter(text[cursor]) && cursor - letterStart < 3)
            {
                cursor++;
            }

            // Failing when a fourth letter follows means the whole letter run must be the column,
            // so "SUMX" is never cut into "SUM" plus text.
            if (cursor == letterStart || (cursor < text.Length && IsAsciiLetter(text[cursor])))
            {
                return false;
            }

            string column = text.Substring(letterStart, cursor - letterStart);
            // Columns past MaximumColumn are treated as names, not references.
            if (ColumnNumber(column) > MaximumColumn)
            {
                return false;
            }

            endpoint = ReferenceEndpoint.Column(column, absolute, cursor);
            return true;
        }

        /// <summary>
        /// Same digit rules as the row part of TryReadCell, but with no column; used only for the
        /// two ends of a row range.
        /// </summary>
        private static bool TryReadRow(string text, int start, out ReferenceEndpoint endpoint)
        {
            endpoint = null;
            int cursor = start;
            bool absolute = cursor < text.Length && text[cursor] == '$';
            if (absolute)
            {
                cursor++;
            }

            int digitStart = cursor;
            if (cursor >= text.Length || text[cursor] < '1' || text[cursor] > '9')
            {
                return false;
            }

            while (cursor < text.Length && Char.IsDigit(text[cursor]))
            {
                cursor++;
            }

            if (!Int32.TryParse(text.Substring(digitStart, cursor - digitStart), out int number) || number > MaximumRow)
            {
                return false;
            }

            endpoint = ReferenceEndpoint.Row(text.Substring(digitStart, cursor - digitStart), absolute, cursor);
            return true;
        }

        /// <summary>
        /// Returns the index just past the closing quote. A doubled quote inside the string is an
        /// escape and is skipped, so scanning continues to the real closing quote. When none is
        /// found, end is the text length and the result is false.
        /// </summary>
        private static bool TryFindDoubleQuotedEnd(string text, int start, out int end)
        {
            for (int cursor = start + 1; cursor < text.Length; cursor++)
            {
                if (text[cursor] == '"')
                {
                    if (cursor + 1 < text.Length && text[cursor + 1] == '"')
                    {
                        cursor++;
                        continue;
                    }

                    end = cursor + 1;
                    return true;
                }
            }

            end = text.Length;
            return false;
        }

        /// <summary>
        /// Same scan as TryFindDoubleQuotedEnd but for single quotes, where '' is an escaped quote
        /// within the name.
        /// </summary>
        private static bool TryFindSingleQuotedEnd(string text, int start, out int end)
        {
            for (int cursor = start + 1; cursor < text.Length; cursor++)
            {
                if (text[cursor] == '\'')
                {
                    if (cursor + 1 < text.Length && text[cursor + 1] == '\'')
                    {
                        cursor++;
                        continue;
                    }

                    end = cursor + 1;
                    return true;
                }
            }

            end = text.Length;
            return false;
        }

        /// <summary>
        /// Counts depth from the opening '[', so nested brackets such as [[a]] close only at the
        /// outer ']'; returns false when the text ends while still inside.
        /// </summary>
        private static bool TryFindBracketedEnd(string text, int start, out int end)
        {
            int depth = 0;
            for (int cursor = start; cursor < text.Length; cursor++)
            {
                if (text[cursor] == '[')
                {
                    depth++;
                }
                else if (text[cursor] == ']')
                {
                    depth--;
                    if (depth == 0)
                    {
                        end = cursor + 1;
                        return true;
                    }
                }
            }

            end = text.Length;
            return false;
        }

        /// <summary>
        /// Index 0 always counts as a boundary, which also keeps the check from reading before the
        /// start of the string.
        /// </summary>
        private static bool IsStartBoundary(string text, int index)
        {
            return index == 0 || !IsIdentifierCharacter(text[index - 1]);
        }

        /// <summary>
        /// The end of the text is a boundary. A following '!' means the text was a sheet name: in
        /// "A1!B2" only B2 is rewritten. A following '(' means a function name, and a '$' or an
        /// identifier character means the match is part of something longer. All of these reject
        /// the match.
        /// </summary>
        private static bool IsEndBoundary(string text, int index)
        {
            if (index >= text.Length)
            {
                return true;
            }

            char next = text[index];
            return next != '!' && next != '$' && next != '(' && !IsIdentifierCharacter(next);
        }

        /// <summary>
        /// Letters and digits in any script, plus '_', '.' and '\', count as part of a name for
        /// both boundary checks.
        /// </summary>
        private static bool IsIdentifierCharacter(char value)
        {
            return Char.IsLetterOrDigit(value) || value == '_' || value == '.' || value == '\\';
        }

        private static bool IsAsciiLetter(char value)
        {
            return (value >= 'A' && value <= 'Z') || (value >= 'a' && value <= 'z');
        }

        /// <summary>
        /// Base-26 value with A as 1, ignoring case. For example "XFD" gives 24*676 + 6*26 + 4 =
        /// 16384. Inputs are at most three letters, so the sum stays small.
        /// </summary>
        private static int ColumnNumber(string text)
        {
            int value = 0;
            for (int index = 0; index < text.Length; index++)
            {
                value = (value * 26) + (Char.ToUpperInvariant(text[index]) - 'A' + 1);
            }

            return value;
        }

        /// <summary>
        /// One reference as found in the text: a single endpoint, or two joined by ':' when _second
        /// is set. End is the index right after the whole reference.
        /// </summary>
        private sealed class ReferenceToken
        {
            private readonly ReferenceEndpoint _first;
            private readonly ReferenceEndpoint _second;

            public ReferenceToken(ReferenceEndpoint first, ReferenceEndpoint second, int end)
            {
                _first = first;
                _second = second;
                End = end;
            }

            public int End { get; }

            public int EndpointCount => _second == null ? 1 : 2;

            public string Format(FormulaReferenceMode mode)
            {
                return _second == null ? _first.Format(mode) : _first.Format(mode) + ":" + _second.Format(mode);
            }
        }

        private enum EndpointKind
        {
            Cell,
            Column,
            Row
        }

        /// <summary>
        /// One side of a reference. A Cell endpoint carries both column and row text, a Column
        /// endpoint only column text and a Row endpoint only row text, with the other left null;
        /// Format reads only the fields its Kind fills. End is the text index just after this
        /// endpoint.
        /// </summary>
        private sealed class ReferenceEndpoint
        {
            private ReferenceEndpoint(EndpointKind kind, string columnText, string rowText, bool columnAbsolute, bool rowAbsolute, int end)
            {
                Kind = kind;
                ColumnText = columnText;
                RowText = rowText;
                ColumnAbsolute = columnAbsolute;
                RowAbsolute = rowAbsolute;
                End = end;
            }

            public EndpointKind Kind { get; }

            public string ColumnText { get; }

            public string RowText { get; }

            public bool ColumnAbsolute { get; }

            public bool RowAbsolute { get; }

            public int End { get; }

            public static ReferenceEndpoint Cell(string column, string row, bool columnAbsolute, bool rowAbsolute, int end)
                => new ReferenceEndpoint(EndpointKind.Cell, column, row, columnAbsolute, rowAbsolute, end);

            public static ReferenceEndpoint Column(string column, bool absolute, int end)
                => new ReferenceEndpoint(EndpointKind.Column, column, null, absolute, false, end);

            public static ReferenceEndpoint Row(string row, bool absolute, int end)
                => new ReferenceEndpoint(EndpointKind.Row, null, row, false, absolute, end);

            /// <summary>
            /// The output depends only on the mode; the original '$' markers are dropped. For
            /// example, "$a$1" with RelativeRowAbsoluteColumn becomes "$A1". Absolute marks both
            /// the column and the row, AbsoluteRowRelativeColumn only the row, and Relative, or any
            /// other value, gives a fully relative reference.
            /// </summary>
            public string Format(FormulaReferenceMode mode)
            {
                bool addColumn = mode == FormulaReferenceMode.Absolute
                    || mode == FormulaReferenceMode.RelativeRowAbsoluteColumn;
                bool addRow = mode == FormulaReferenceMode.Absolute
                    || mode == FormulaReferenceMode.AbsoluteRowRelativeColumn;

                if (Kind == EndpointKind.Column)
                {
                    return (addColumn ? "$" : String.Empty) + ColumnText.ToUpperInvariant();
                }

                if (Kind == EndpointKind.Row)
                {
                    return (addRow ? "$" : String.Empty) + RowText;
                }

                return (addColumn ? "$" : String.Empty)
                    + ColumnText.ToUpperInvariant()
                    + (addRow ? "$" : String.Empty)
                    + RowText;
            }
        }
    }

    /// <summary>
    /// Formula and Error are never null: a failure has an empty Formula and a count of 0, and a
    /// success has an empty Error.
    /// </summary>
    public sealed class A1ReferenceScanResult
    {
        private A1ReferenceScanResult(bool succeeded, string formula, int referenceCount, string error)
        {
            Succeeded = succeeded;
            Formula = formula ?? String.Empty;
            ReferenceCount = referenceCount;
            Error = error ?? String.Empty;
        }

        public bool Succeeded { get; }

        public string Formula { get; }

        public int ReferenceCount { get; }

        public string Error { get; }

        public static A1ReferenceScanResult Success(string formula, int referenceCount)
            => new A1ReferenceScanResult(true, formula, referenceCount, null);

        public static A1ReferenceScanResult Failure(string error)
            => new A1ReferenceScanResult(false, null, 0, error);
    }
}
