using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Threading;
using System.Xml;

namespace TalveVia.Application.ExcelTools
{
    /// <summary>
    /// Reports worksheet formatting stored far (more than the threshold) from real content.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The coarse signals (dimension end, column ranges, conditional-format ranges)
    /// can only prove that no distant formatting exists when all of them are clean.
    /// Formatting residue on empty cells alone is invisible to them, so
    /// HasDistantFormatting falls back to a per-empty-cell scan when the part holds
    /// parseable empty cells.
    /// </para>
    /// </remarks>
    internal static class OpenXmlDistantFormattingScanner
    {
        /// <summary>Aggregated facts for one worksheet part (no per-cell formatting references).</summary>
        internal sealed class Facts
        {
            public bool HasContent { get; private set; }
            public int MaxRow { get; private set; }
            public int MaxColumn { get; private set; }
            /// <summary>
            /// Minimums start at int.MaxValue and maximums at 0, so the first content cell sets all
            /// four. They keep these start values while HasContent is false.
            /// </summary>
            public int MinRow { get; private set; } = int.MaxValue;
            public int MinColumn { get; private set; } = int.MaxValue;
            public string DimensionRef { get; private set; } = string.Empty;
            public List<System.Collections.Generic.KeyValuePair<int, int>> Columns { get; } = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, int>>();
            public System.Collections.Generic.HashSet<string> StyleReferences { get; } = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            public List<string> ConditionalRanges { get; } = new System.Collections.Generic.List<string>();
            public bool HasProtectedOrRangeStructure { get; private set; }

            /// <summary>
            /// Only parseable cells without content are counted, and a non-zero count is what
            /// triggers the second cell walk.
            /// </summary>
            public long ParseableEmptyCellCount { get; private set; }

            public void NoteContentCell(int row, int column)
            {
                HasContent = true;
                if (row < MinRow) MinRow = row;
                if (row > MaxRow) MaxRow = row;
                if (column < MinColumn) MinColumn = column;
                if (column > MaxColumn) MaxColumn = column;
            }

            public void NoteParseableEmptyCell()
            {
                ParseableEmptyCellCount++;
            }

            public void NoteDimensionRef(string value)
            {
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }
                // Only the first non-empty dimension ref is kept; later ones are ignored.
                if (DimensionRef.Length == 0)
                {
                    DimensionRef = value;
                }
            }

            public void NoteColumnRange(int min, int max)
            {
                Columns.Add(new System.Collections.Generic.KeyValuePair<int, int>(min, max));
            }

            /// <summary>
            /// Entries are keyed as name=value, so repeated references collapse into one and empty
            /// values are dropped.
            /// </summary>
            public void NoteStyleReference(string elementName, string value)
            {
                if (!string.IsNullOrEmpty(value))
                {
                    StyleReferences.Add(elementName + "=" + value);
                }
            }

            public void NoteConditionalRanges(string sqref)
            {
                if (string.IsNullOrEmpty(sqref))
                {
                    return;
                }
                // An sqref may hold several space-separated ranges, each stored alone, so "A1:B2
                // D5" gives two entries.
                foreach (string token in sqref.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    ConditionalRanges.Add(token);
                }
            }

            public void NoteProtectedOrRangeStructure()
            {
                HasProtectedOrRangeStructure = true;
            }

            public DistantFormattingBounds ToBounds()
            {
                return new DistantFormattingBounds(MinRow, MaxRow, MinColumn, MaxColumn);
            }
        }

        /// <summary>
        /// Scans a worksheet part and returns summary facts. Never parses cell VALUES.
        /// </summary>
        internal static Facts ScanFacts(ZipArchiveEntry entry, CancellationToken cancellationToken = default(CancellationToken))
        {
            Facts facts = new Facts();
            OpenXmlWorksheetCellWalker.Walk(entry, new WorksheetCellWalkHandlers
            {
                // A formula, value or inline string marks a content cell; any other
                // parseable cell is counted as empty for the later per-cell check.
                OnCellEnd = (hasFormula, hasValue, hasInline, formulaText, valueText, inlineText, cellReference) =>
                {
                    // Cells with no reference, or with one that does not parse, are neither
                    // content nor empty, so they never move the bounds or the count.
                    if (cellReference == null)
                    {
                        return;
                    }
                    int row;
                    int column;
                    if (!OpenXmlPackageRepairPlanner.TryParseCellReference(
                        cellReference, out row, out column))
                    {
                        return;
                    }
                    bool hasContent = hasFormula || hasValue || hasInline;
                    if (hasContent)
                    {
                        facts.NoteContentCell(row, column);
                    }
                    else
                    {
                        facts.NoteParseableEmptyCell();
                    }
                },
                OnDimensionRef = value =>
                {
                    facts.NoteDimensionRef(value);
                },
                OnColumnRange = (min, max) =>
                {
                    facts.NoteColumnRange(min, max);
                },
                OnStyleReference = (elementName, value) =>
                {
                    facts.NoteStyleReference(elementName, value);
                },
                OnRowSpans = value =>
                {
                    facts.NoteProtectedOrRangeStructure();
                },
                OnConditionalRanges = sqref =>
                {
                    facts.NoteConditionalRanges(sqref);
                },
                OnProtectedOrRangeStructure = () =>
                {
                    facts.NoteProtectedOrRangeStructure();
                }
            }, cancellationToken);
            return facts;
        }

        /// <summary>
        /// True if residue metadata or a parseable empty cell lies more than
        /// distanceThreshold rows/columns outside the real content extent.
        /// </summary>
        internal static bool HasDistantFormatting(ZipArchiveEntry entry, Facts facts, int distanceThreshold = OpenXmlPackageRepairPlanner.DistantFormattingThreshold)
        {
            // A sheet with no content cell has no extent to measure from, so it reports false even
            // when formatted empty cells exist.
            if (facts == null || !facts.HasContent)
            {
                return false;
            }

            // The metadata check runs first, and any hit returns without walking the cells again.
            if (FactsIndicateResidue(facts, distanceThreshold))
            {
                return true;
            }

            // Only pay the extra cell scan when there are parseable empty cells.
            if (facts.ParseableEmptyCellCount == 0)
            {
                return false;
            }

            // Walks the part a second time, this time against the bounds gathered by ScanFacts.
            return HasOffendingEmptyCell(entry, facts.ToBounds(), distanceThreshold);
        }

        /// <summary>
        /// True if residue metadata lives beyond the real content bounds:
        /// the worksheet dimension end, any column range, or any conditional-
        /// format range end more than threshold past maxRow/maxCol.
        /// </summary>
        internal static bool FactsIndicateResidue(Facts facts, int distanceThreshold)
        {
            if (facts == null || !facts.HasContent)
            {
                return false;
            }

            // Only the end of the dimension ref is compared. A single-cell ref is its own end, and
            // an empty or unparseable ref is skipped. With MaxRow 100 and threshold 20, end row
            // 121 is residue but 120 is not.
            string[] dimensionParts = (facts.DimensionRef ?? string.Empty).Split(new char[] { ':' });
            string dimensionEnd = dimensionParts[dimensionParts.Length - 1];
            int dimRow;
            int dimColumn;
            if (OpenXmlPackageRepairPlanner.TryParseCellReference(dimensionEnd, out dimRow, out dimColumn))
            {
                if (dimRow > facts.MaxRow + distanceThreshold || dimColumn > facts.MaxColumn + distanceThreshold)
                {
                    return true;
                }
            }

            // Both ends of a column range are tested against MaxColumn, so a range beginning or
            // ending past it counts; ranges below the content never do.
            foreach (System.Collections.Generic.KeyValuePair<int, int> range in facts.Columns)
            {
                if (range.Key > facts.MaxColumn + distanceThreshold
                    || range.Value > facts.MaxColumn + distanceThreshold)
                {
                    return true;
                }
            }

            // Conditional ranges are tested only at their end and only above the content, never
            // below MinRow or MinColumn.
            foreach (string range in facts.ConditionalRanges)
            {
                string[] parts = range.Split(new char[] { ':' });
                string end = parts[parts.Length - 1];
                int rangeRow;
                int rangeColumn;
                if (OpenXmlPackageRepairPlanner.TryParseCellReference(end, out rangeRow, out rangeColumn))
                {
                    if (rangeRow > facts.MaxRow + distanceThreshold || rangeColumn > facts.MaxColumn + distanceThreshold)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Scans cells and reports true if any EMPTY parseable cell lies more than
        /// the threshold outside the content bounds.
        /// </summary>
        private static bool HasOffendingEmptyCell(ZipArchiveEntry entry, DistantFormattingBounds bounds, int distanceThreshold)
        {
            bool offending = false;
            OpenXmlWorksheetCellWalker.Walk(entry, new WorksheetCellWalkHandlers
            {
                OnCellEnd = (hasFormula, hasValue, hasInline, formulaText, valueText, inlineText, cellReference) =>
                {
                    // Once a hit is found, later cells are ignored.
                    if (offending || hasFormula || hasValue || hasInline || cellReference == null)
                    {
                        return;
                    }
                    int row, column;
                    if (!OpenXmlPackageRepairPlanner.TryParseCellReference(cellReference, out row, out column))
                    {
                        return;
                    }
                    // Only empty parseable cells far outside real content are suspicious.
                    if (row > bounds.MaxRow + distanceThreshold || column > bounds.MaxColumn + distanceThreshold
                        || row < bounds.MinRow - distanceThreshold || column < bounds.MinColumn - distanceThreshold)
                    {
                        // Unlike the metadata checks, this also flags cells before the content
                        // start. With MinRow 50 and threshold 20, an empty cell in row 29 is
                        // flagged.
                        offending = true;
                    }
                }
            });
            return offending;
        }
    }

    /// <summary>Content extent used to judge distant empty cells.</summary>
    internal sealed class DistantFormattingBounds
    {
        public DistantFormattingBounds(int minRow, int maxRow, int minColumn, int maxColumn)
        {
            MinRow = minRow;
            MaxRow = maxRow;
            MinColumn = minColumn;
            MaxColumn = maxColumn;
        }

        public int MinRow { get; }
        public int MaxRow { get; }
        public int MinColumn { get; }
        public int MaxColumn { get; }

        public bool HasContent
        {
            get { return MaxRow > 0 && MaxColumn > 0; }
        }
    }
}
