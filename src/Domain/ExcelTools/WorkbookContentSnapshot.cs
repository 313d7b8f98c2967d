/*
 * Immutable record of a workbook's content at one moment. It holds the source file's size and
 * SHA-256, whether the package could be read, a notice, and counts and hashes for each worksheet.
 * Null strings become empty and the worksheets are copied into a read-only list, so no property is
 * null. An empty hash can come from a default or from a null or empty argument alike.
 */
using System.Collections.Generic;
using System.Linq;

namespace TalveVia.Domain.ExcelTools
{
    public sealed class WorkbookContentSnapshot
    {
        public WorkbookContentSnapshot(
            long sourceBytes,
            string sourceSha256,
            bool packageReadable,
            string notice,
            IEnumerable<WorksheetContentSnapshot> worksheets)
        {
            SourceBytes = sourceBytes;
            SourceSha256 = sourceSha256 ?? string.Empty;
            // Stored as given; nothing ties it to the worksheet list or the hashes.
            PackageReadable = packageReadable;
            Notice = notice ?? string.Empty;
            Worksheets = (worksheets ?? Enumerable.Empty<WorksheetContentSnapshot>()).ToList().AsReadOnly();
        }

        public long SourceBytes { get; }
        public string SourceSha256 { get; }
        public bool PackageReadable { get; }
        public string Notice { get; }
        public IReadOnlyList<WorksheetContentSnapshot> Worksheets { get; }
    }

    public sealed class WorksheetContentSnapshot
    {
        /// <summary>
        /// The value, data, visible-data and layout hashes are optional and default to empty
        /// strings.
        /// </summary>
        public WorksheetContentSnapshot(
            string name,
            string partName,
            string dimension,
            int storedCellCount,
            int contentCellCount,
            int formulaCellCount,
            int mergedRangeCount,
            string contentSha256,
            string valueSha256 = "",
            string dataSha256 = "",
            string visibleDataSha256 = "",
            string layoutSha256 = "")
        {
            Name = name ?? string.Empty;
            PartName = partName ?? string.Empty;
            Dimension = dimension ?? string.Empty;
            // Counts are stored unchecked. Nothing enforces an order among the stored, content and
            // formula counts.
            StoredCellCount = storedCellCount;
            ContentCellCount = contentCellCount;
            FormulaCellCount = formulaCellCount;
            MergedRangeCount = mergedRangeCount;
            ContentSha256 = contentSha256 ?? string.Empty;
            ValueSha256 = valueSha256 ?? string.Empty;
            DataSha256 = dataSha256 ?? string.Empty;
            VisibleDataSha256 = visibleDataSha256 ?? string.Empty;
            LayoutSha256 = layoutSha256 ?? string.Empty;
        }

        public string Name { get; }
        public string PartName { get; }
        public string Dimension { get; }
        public int StoredCellCount { get; }
        public int ContentCellCount { get; }
        public int FormulaCellCount { get; }
        public int MergedRangeCount { get; }
        public string ContentSha256 { get; }
        public string ValueSha256 { get; }
        public string DataSha256 { get; }
        public string VisibleDataSha256 { get; }
        public string LayoutSha256 { get; }
    }
}
