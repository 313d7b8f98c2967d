/*
 * Builds a content baseline for a workbook file: a SHA-256 of the raw file, then, for OOXML
 * packages, one snapshot per worksheet with cell counts, merged-range count, dimension ref, up to
 * four cell-field hashes and a hash of the non-cell markup. Capture opens the zip and CaptureCore
 * maps each workbook <sheet> through the workbook relationships to its part; CaptureWorksheet then
 * loads small parts as XDocument and streams large ones, as the shared OpenXmlPartDocumentCache
 * decides. The optional projection chooses the cell hashes: null computes all four, None computes
 * none, and any other value computes only its own. Every cell hash uses the same framing, a 4-byte
 * little-endian length and then the UTF-8 bytes of each field in a fixed order, so the in-memory
 * and streaming paths build their digests in the same way. The cache is shared by all sheets of
 * one capture and also receives the distant-formatting facts gathered while streaming.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using TalveVia.Domain.ExcelTools;

namespace TalveVia.Application.ExcelTools
{
    /// <summary>
    /// Holds no per-instance state; every member works only on its arguments and the static
    /// namespace constants.
    /// </summary>
    public sealed class OpenXmlWorkbookContentSnapshotter
    {
        /// <summary>
        /// SpreadsheetML main namespace; the DOM lookups for sheet, c, f, v, is, dimension and
        /// mergeCell all qualify names with it, so elements in another namespace are not counted.
        /// </summary>
        private static readonly XNamespace Spreadsheet =
            XNamespace.Get("http://schemas.openxmlformats.org/spreadsheetml/2006/main");

        /// <summary>
        /// Namespace of the r:id attribute on each workbook &lt;sheet&gt;, which names the
        /// relationship pointing to that sheet's part.
        /// </summary>
        private static readonly XNamespace OfficeRelationships =
            XNamespace.Get("http://schemas.openxmlformats.org/officeDocument/2006/relationships");

        /// <summary>
        /// Namespace of the &lt;Relationship&gt; elements inside the workbook's .rels part.
        /// </summary>
        private static readonly XNamespace PackageRelationships =
            XNamespace.Get("http://schemas.openxmlformats.org/package/2006/relationships");

        /// <summary>
        /// A null projection makes the worksheet capture compute all four cell hashes.
        /// </summary>
        public WorkbookContentSnapshot Capture(string filePath)
        {
            return Capture(filePath, null);
        }

        /// <summary>
        /// Opens and disposes the package itself; IO, access, zip and XML failures come back as
        /// snapshots carrying a message instead of exceptions.
        /// </summary>
        public WorkbookContentSnapshot Capture(
            string filePath, WorksheetFingerprintProjection? projection)
        {
            // A blank path and a missing file are reported the same way, with zero length and an
            // empty hash, before any stream is opened.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return new WorkbookContentSnapshot(0L, string.Empty, false,
                    "找不到用于建立内容基线的文件。", null);

            var file = new FileInfo(filePath);
            string sha256;
            try
            {
                // The hash covers raw file bytes, so it changes on any byte change, such as a
                // recompressed package, even when every worksheet fingerprint stays equal.
                sha256 = ComputeFileSha256(filePath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return new WorkbookContentSnapshot(file.Length, string.Empty, false,
                    "无法计算源文件哈希: " + ex.Message, null);
            }

            // Binary .xls files go to the legacy snapshotter, which is given only the path, so
            // their snapshot does not come from CaptureCore.
            if (WorkbookFileFormatDetector.Detect(filePath) == WorkbookContainerKind.LegacyBiff)
            {
                return new LegacyWorkbookContentSnapshotter().Capture(filePath);
            }

            try
            {
                // The archive and the cache built on it live only inside this block, so
                // CaptureCore must finish all reading before it returns.
                using (ZipArchive archive = ZipFile.OpenRead(filePath))
                {
                    // One cache per archive: it loads parts as XDocument, reports which parts are
                    // large and receives the distant formatting facts.
                    var cache = new OpenXmlPartDocumentCache(archive);
                    return CaptureCore(file.Length, sha256, archive, cache, projection);
                }
            }
            catch (Exception ex)
                when (ex is InvalidDataException || ex is IOException ||
                      ex is XmlException || ex is UnauthorizedAccessException)
            {
                // Unlike the hash failure above, the file hash is kept because it was already
                // computed.
                return new WorkbookContentSnapshot(file.Length, sha256, false,
                    "无法建立 OOXML 内容基线: " + ex.Message, null);
            }
        }

        /// <summary>
        /// For callers that already hold an open archive and cache; both stay owned by the caller
        /// and are not disposed here.
        /// </summary>
        internal WorkbookContentSnapshot Capture(string filePath, ZipArchive archive,
            OpenXmlPartDocumentCache cache)
        {
            return Capture(filePath, archive, cache, null);
        }

        /// <summary>
        /// Only this path passes a token down; it is checked before each sheet and inside the cell
        /// walker, and cancellation surfaces as OperationCanceledException because nothing here
        /// catches it.
        /// </summary>
        internal WorkbookContentSnapshot Capture(
            string filePath, ZipArchive archive, OpenXmlPartDocumentCache cache,
            WorksheetFingerprintProjection? projection,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            var file = new FileInfo(filePath);
            string sha256;
            try
            {
                // The hash is read from the file on disk, not from the archive, so it reflects the
                // file as it is at this moment.
                sha256 = ComputeFileSha256(filePath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return new WorkbookContentSnapshot(file.Length, string.Empty, false,
                    "无法计算源文件哈希: " + ex.Message, null);
            }

            return CaptureCore(file.Length, sha256, archive, cache, projection, cancellationToken);
        }

        /// <summary>
        /// Shared body of both capture paths; archive and cache are dereferenced without checks, so
        /// callers must pass non-null values.
        /// </summary>
        private static WorkbookContentSnapshot CaptureCore(long totalBytes, string? fileHash,
            ZipArchive? archive, OpenXmlPartDocumentCache? cache,
            WorksheetFingerprintProjection? projection,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // Entry names are compared after normalization and without regard to case, so an entry
            // stored as XL/Workbook.xml is still found.
            ZipArchiveEntry? workbookEntry = FindEntry(archive!, "xl/workbook.xml");
            ZipArchiveEntry? relationsEntry = FindEntry(archive!, "xl/_rels/workbook.xml.rels");
            // Without the workbook part or its relationships, sheets cannot be mapped to parts, so
            // there is no worksheet list; this outcome passes true as the third argument, unlike
            // the exception paths.
            if (workbookEntry == null || relationsEntry == null)
                return new WorkbookContentSnapshot(totalBytes, fileHash, true,
                    "当前格式没有可读取的 XML 工作簿目录，未建立工作表内容指纹。", null);

            XDocument workbook = cache!.Load(workbookEntry)!;
            // Maps relationship id to a package-root part path, e.g. rId1 to
            // xl/worksheets/sheet1.xml.
            IDictionary<string, string> relations = ReadWorkbookRelationships(relationsEntry, cache);
            var snapshots = new List<WorksheetContentSnapshot>();

            // Sheets are taken in workbook.xml order, so the list keeps the stored tab order minus
            // any skipped sheets.
            foreach (XElement sheet in workbook.Descendants(Spreadsheet + "sheet"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                string name = (string?)sheet.Attribute("name") ?? string.Empty;
                string relationId = (string?)sheet.Attribute(OfficeRelationships + "id") ?? string.Empty;
                string partName;
                // A sheet whose r:id is missing, external or absent from the relationships is left
                // out silently rather than recorded as empty.
                if (!relations.TryGetValue(relationId, out partName))
                    continue;
                // A relationship to a part the zip does not contain is skipped as well, so the
                // list can be shorter than the sheet count.
                ZipArchiveEntry? partEntry = FindEntry(archive!, partName);
                if (partEntry == null)
                    continue;

                snapshots.Add(CaptureWorksheet(name, partName, partEntry, cache, projection, cancellationToken));
            }

            return new WorkbookContentSnapshot(totalBytes, fileHash, true,
                string.Empty, snapshots);
        }

        /// <summary>
        /// Read and Delete sharing lets other processes keep or open the file for writing or
        /// deletion while it is hashed; the result is 64 lowercase hex characters.
        /// </summary>
        public static string ComputeFileSha256(string filePath)
        {
            using (var stream = File.Open(filePath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            using (SHA256 sha = SHA256.Create())
                return ToHex(sha.ComputeHash(stream));
        }

        /// <summary>
        /// Chooses an in-memory or a streaming pass; both fill the same snapshot fields, so callers
        /// need not know which one ran.
        /// </summary>
        private static WorksheetContentSnapshot CaptureWorksheet(string name, string partName,
            ZipArchiveEntry entry, OpenXmlPartDocumentCache? cache,
            WorksheetFingerprintProjection? projection,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // Large parts are never loaded as XDocument; the streaming path reads the entry twice
            // instead, once for layout and once for cells.
            if (cache != null && cache.IsLargePart(entry))
                return CaptureWorksheetStreaming(name, partName, entry, cache,
                    projection, cancellationToken);

            XDocument document = cache!.Load(entry)!;
            // A part the cache cannot load yields zero counts and empty hashes rather than failing
            // the whole workbook.
            if (document == null)
                return new WorksheetContentSnapshot(name, partName, string.Empty,
                    0, 0, 0, 0, string.Empty, string.Empty, string.Empty, string.Empty,
                    string.Empty);

            // Materialized once because the helpers and cells.Count all use it; stored cells
            // include empty ones such as <c r="A1" s="3"/>.
            List<XElement> cells = document.Descendants(Spreadsheet + "c").ToList();
            int formulaCells = 0;
            int contentCells = 0;
            string contentHash = string.Empty;
            string valueHash = string.Empty;
            string dataHash = string.Empty;
            string visibleDataHash = string.Empty;
            // Null computes all four hashes in one loop, None only counts, and any other value
            // computes just its own hash and leaves the other three empty.
            if (!projection.HasValue)
            {
                CaptureAllProjections(cells, ref formulaCells, ref contentCells,
                    out contentHash, out valueHash, out dataHash, out visibleDataHash);
            }
            else if (projection.Value != WorksheetFingerprintProjection.None)
            {
                CaptureSingleProjection(cells, ref formulaCells, ref contentCells,
                    projection.Value, out contentHash, out valueHash, out dataHash,
                    out visibleDataHash);
            }
            else
            {
                CountCells(cells, ref formulaCells, ref contentCells);
            }

            // Only the first <dimension> ref is kept, the same rule the streaming path applies in
            // OnDimensionRef.
            string dimension = document.Descendants(Spreadsheet + "dimension")
                .Select(item => (string?)item.Attribute("ref"))
                .FirstOrDefault() ?? string.Empty;
            // Counts <mergeCell> entries, i.e. merged ranges, not the cells they cover.
            int mergedRanges = document.Descendants(Spreadsheet + "mergeCell").Count();

            return new WorksheetContentSnapshot(name,
                partName,
                dimension,
                cells.Count,
                contentCells,
                formulaCells,
                mergedRanges,
                contentHash,
                valueHash,
                dataHash,
                visibleDataHash,
                CaptureWorksheetLayout(document));
        }

        /// <summary>
        /// Counting rule shared by every path: &lt;f&gt;, &lt;v&gt; or &lt;is&gt; makes a content
        /// cell, and only &lt;f&gt; makes a formula cell; a cell with &lt;f&gt; and &lt;v&gt;
        /// counts in both.
        /// </summary>
        private static void CountCells(IReadOnlyList<XElement> cells,
            ref int formulaCount, ref int contentCount)
        {
            foreach (XElement cell in cells)
            {
                XElement formula = cell.Element(Spreadsheet + "f");
                XElement value = cell.Element(Spreadsheet + "v");
                XElement inline = cell.Element(Spreadsheet + "is");
                if (formula != null) formulaCount++;
                if (formula != null || value != null || inline != null) contentCount++;
            }
        }

        /// <summary>
        /// Fills the same fields as CaptureWorksheet from a forward-only walk, feeding each cell to
        /// the hashers as it passes, and also gathers distant-formatting facts that the in-memory
        /// path does not collect.
        /// </summary>
        private static WorksheetContentSnapshot CaptureWorksheetStreaming(
            string name, string partName, ZipArchiveEntry entry,
            OpenXmlPartDocumentCache? cache, WorksheetFingerprintProjection? projection,
            CancellationToken cancellationToken)
        {
            // A hasher exists only for a requested projection; with None no hasher is created and
            // all four hashes end up empty.
            var contentHasher = !projection.HasValue ||
                                projection.Value == WorksheetFingerprintProjection.Content
                ? new StreamFingerprintHasher() : null;
            var valueHasher = !projection.HasValue ||
                              projection.Value == WorksheetFingerprintProjection.Value
                ? new StreamFingerprintHasher() : null;
            var dataHasher = !projection.HasValue ||
                             projection.Value == WorksheetFingerprintProjection.Data
                ? new StreamFingerprintHasher() : null;
            var visibleDataHasher = !projection.HasValue ||
                                    projection.Value == WorksheetFingerprintProjection.VisibleData
                ? new StreamFingerprintHasher() : null;
            // Layout is hashed in its own pass over the entry before the cell walk.
            string layoutHash = CaptureWorksheetLayoutStreaming(entry);
            int storedCells = 0, contentCells = 0, formulaCells = 0, mergedRanges = 0;
            string dimension = string.Empty;
            // Type and style arrive at OnCellStart but are used at OnCellEnd, so they are carried
            // across the cell here; this works because cells do not nest.
            string? currentCellType = null;
            string? currentCellStyle = null;
            var distantFacts = new OpenXmlDistantFormattingScanner.Facts();
            OpenXmlWorksheetCellWalker.Walk(entry, new WorksheetCellWalkHandlers
            {
                OnCellStart = (cellReference, type, style) =>
                {
                    // Every <c> counts, empty ones included, matching cells.Count in the in-memory
                    // path.
                    storedCells++;
                    currentCellType = type;
                    currentCellStyle = style;
                },
                OnCellEnd = (hasFormula, hasValue, hasInline, formula, value, inline,
                             cellReference) =>
                {
                    bool isContentCell = hasFormula || hasValue || hasInline;
                    if (hasFormula) formulaCells++;
                    if (isContentCell) contentCells++;
                    int distantRow, distantColumn;
                    // Only cells with a parseable reference inform the distant facts; a cell
                    // without r, or with a malformed one, is still counted and hashed with that
                    // reference as given.
                    if (cellReference != null &&
                        OpenXmlPackageRepairPlanner.TryParseCellReference(
                            cellReference, out distantRow, out distantColumn))
                    {
                        if (isContentCell)
                            distantFacts.NoteContentCell(distantRow, distantColumn);
                        else
                            distantFacts.NoteParseableEmptyCell();
                    }

                    // Field order and include flags match CaptureAllProjections, so each hasher
                    // frames the same fields in the same order as the in-memory hash for its
                    // projection.
                    contentHasher?.FeedCell(
                        cellReference, currentCellType, currentCellStyle,
                        formula, value, inline, includeStyle: true, includeFormula: true);
                    valueHasher?.FeedCell(
                        cellReference, currentCellType, currentCellStyle,
                        formula, value, inline, includeStyle: true, includeFormula: false);
                    // Data and visible-data hashes skip cells without content, so adding or
                    // removing empty styled cells moves only the content and value hashes.
                    if (isContentCell)
                    {
                        dataHasher?.FeedCell(
                            cellReference, currentCellType, currentCellStyle,
                            formula, value, inline,
                            includeStyle: false, includeFormula: true);
                        visibleDataHasher?.FeedCell(
                            cellReference, currentCellType, currentCellStyle,
                            formula, value, inline, includeStyle: false,
                            includeFormula: false);
                    }
                },
                OnMergeCell = () => mergedRanges++,
                OnDimensionRef = item =>
                {
                    // Keeps the first dimension ref for the snapshot, while every ref still goes
                    // to the distant facts.
                    if (dimension.Length == 0) dimension = item ?? string.Empty;
                    distantFacts.NoteDimensionRef(item);
                },
                OnColumnRange = distantFacts.NoteColumnRange,
                OnStyleReference = distantFacts.NoteStyleReference,
                OnConditionalRanges = distantFacts.NoteConditionalRanges,
                OnProtectedOrRangeStructure = distantFacts.NoteProtectedOrRangeStructure
            }, cancellationToken);
            // The facts leave this method only through the cache, keyed by the part path.
            if (cache != null)
                cache.StoreDistantFormattingFacts(partName, distantFacts);

            // Complete must run before the Dispose calls below, since a disposed hash object no
            // longer yields its digest.
            var result = new WorksheetContentSnapshot(name, partName, dimension,
                storedCells, contentCells, formulaCells, mergedRanges,
                contentHasher?.Complete() ?? string.Empty,
                valueHasher?.Complete() ?? string.Empty,
                dataHasher?.Complete() ?? string.Empty,
                visibleDataHasher?.Complete() ?? string.Empty,
                layoutHash);
            contentHasher?.Dispose();
            valueHasher?.Dispose();
            dataHasher?.Dispose();
            visibleDataHasher?.Dispose();
            return result;
        }

        /// <summary>
        /// Hashes the sheet markup with every &lt;c&gt; subtree removed, so sheet settings,
        /// &lt;row&gt; attributes, columns and merges move this hash while cell fields do not.
        /// </summary>
        private static string CaptureWorksheetLayout(XDocument? document)
        {
            if (document == null || document.Root == null)
                return string.Empty;

            var builder = new StringBuilder();
            AppendLayoutElement(document.Root, builder);
            return ComputeSha256(builder.ToString());
        }

        /// <summary>
        /// Tokens: E|namespace|name; opens an element, A|namespace|name|value; is each attribute,
        /// T|text; is each non-blank text node, X; closes it; for &lt;cols&gt;&lt;col min="1"
        /// width="9"/&gt;&lt;/cols&gt; in namespace N this gives
        /// E|N|cols;E|N|col;A||min|1;A||width|9;X;X;.
        /// </summary>
        private static void AppendLayoutElement(XElement? element, StringBuilder builder)
        {
            // Skipping <c> drops the whole cell, including formula and value, which belong to the
            // cell hashes instead.
            if (element == null || element.Name.LocalName == "c")
                return;

            builder.Append("E|").Append(element.Name.NamespaceName).Append('|')
                .Append(element.Name.LocalName).Append(';');
            // The ref of <dimension> is left out because it changes whenever the used range
            // changes; ordinal sorting by namespace then name makes attribute order in the file
            // irrelevant.
            foreach (XAttribute attribute in element.Attributes()
                .Where(item => element.Name.LocalName != "dimension" ||
                               item.Name.LocalName != "ref")
                .OrderBy(item => item.Name.NamespaceName, StringComparer.Ordinal)
                .ThenBy(item => item.Name.LocalName, StringComparer.Ordinal))
            {
                builder.Append("A|").Append(attribute.Name.NamespaceName).Append('|')
                    .Append(attribute.Name.LocalName).Append('|').Append(attribute.Value)
                    .Append(';');
            }

            foreach (XNode node in element.Nodes())
            {
                // Whitespace-only text is dropped, so reindenting the XML does not change the
                // hash.
                if (node is XElement child)
                    AppendLayoutElement(child, builder);
                else if (node is XText text && !string.IsNullOrWhiteSpace(text.Value))
                    builder.Append("T|").Append(text.Value).Append(';');
            }
            builder.Append("X;");
        }

        /// <summary>
        /// Forward-only counterpart of AppendLayoutElement for large parts, writing the same token
        /// format without building a DOM.
        /// </summary>
        private static string CaptureWorksheetLayoutStreaming(ZipArchiveEntry entry)
        {
            var builder = new StringBuilder();
            // DTDs are refused and no resolver is set, so a part containing a DOCTYPE throws
            // XmlException instead of being processed.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersFromEntities = 0
            };
            using (Stream stream = entry.Open())
            using (XmlReader reader = XmlReader.Create(stream, settings))
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (reader.LocalName == "c")
                        {
                            // Reading to the cell's end tag moves past the whole cell subtree,
                            // matching the in-memory layout that ignores <c> elements.
                            if (!reader.IsEmptyElement)
                            {
                                // Depth of the cell's start tag; its end tag is reported at the
                                // same depth, which ends the skip loop.
                                int cellDepth = reader.Depth;
                                while (reader.Read() &&
                                       !(reader.NodeType == XmlNodeType.EndElement &&
                                         reader.Depth == cellDepth))
                                {
                                }
                            }
                            // No X; is written for a skipped cell, matching the in-memory path,
                            // which writes nothing at all for <c>.
                            continue;
                        }

                        builder.Append("E|").Append(reader.NamespaceURI).Append('|')
                            .Append(reader.LocalName).Append(';');
                        // Attributes are gathered first so they can be sorted as in the DOM path,
                        // since the reader yields them in document order.
                        var attributes = new List<Tuple<string, string, string>>();
                        if (reader.HasAttributes)
                        {
                            for (int index = 0; index < reader.AttributeCount; index++)
                            {
                                reader.MoveToAttribute(index);
                                // LINQ to XML names the default namespace declaration "xmlns"
                                // with no namespace, so it is named the same way here.
                                attributes.Add(Tuple.Create(
                                    reader.Prefix.Length == 0 && reader.LocalName == "xmlns" ? string.Empty : reader.NamespaceURI,
                                    reader.LocalName, reader.Value));
                            }
                            // Returns to the element so that reader.LocalName in the lazy filter
                            // below and IsEmptyElement refer to the element, not the last
                            // attribute.
                            reader.MoveToElement();
                        }
                        // Drops a no-namespace ref on <dimension>, for the same reason as in
                        // AppendLayoutElement.
                        foreach (Tuple<string, string, string> attribute in attributes
                            .Where(item => reader.LocalName != "dimension" ||
                                           item.Item2 != "ref" ||
                                           item.Item1.Length != 0)
                            .OrderBy(item => item.Item1, StringComparer.Ordinal)
                            .ThenBy(item => item.Item2, StringComparer.Ordinal))
                        {
                            builder.Append("A|").Append(attribute.Item1).Append('|')
                                .Append(attribute.Item2).Append('|').Append(attribute.Item3)
                                .Append(';');
                        }
                        // An empty element produces no EndElement node, so its closing token is
                        // written here.
                        if (reader.IsEmptyElement)
                            builder.Append("X;");
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                        builder.Append("X;");
                    else if (reader.NodeType == XmlNodeType.Text ||
                             reader.NodeType == XmlNodeType.CDATA)
                    {
                        // CDATA is included because LINQ to XML treats CDATA as a text node, so
                        // the in-memory path includes it too.
                        if (!string.IsNullOrWhiteSpace(reader.Value))
                            builder.Append("T|").Append(reader.Value).Append(';');
                    }
                }
            }
            return ComputeSha256(builder.ToString());
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of a string; null hashes the same as an empty string.
        /// </summary>
        private static string ComputeSha256(string value)
        {
            using (SHA256 sha = SHA256.Create())
                return ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty)));
        }

        /// <summary>
        /// Incremental SHA-256 behind a 1 MiB staging buffer, so many small fields need few
        /// TransformBlock calls; each field is framed as in the static Feed below.
        /// </summary>
        private sealed class StreamFingerprintHasher : IDisposable
        {
            private readonly SHA256 _hash = SHA256.Create();
            private readonly byte[] _buffer = new byte[1024 * 1024];
            /// <summary>
            /// Bytes staged in _buffer and not yet hashed.
            /// </summary>
            private int _length;

            public void FeedCell(string? reference, string? type, string? style,
                string? formula, string? value, string? inline,
                bool includeStyle, bool includeFormula)
            {
                // Style and formula are the only optional fields; an omitted field writes nothing,
                // not even a zero length, the same as the static FeedCell.
                Feed(reference);
                Feed(type);
                if (includeStyle) Feed(style);
                if (includeFormula) Feed(formula);
                Feed(value);
                Feed(inline);
            }

            private void Feed(string? value)
            {
                // Null and empty both write a zero length and no bytes, so a missing attribute and
                // an empty one hash alike.
                if (string.IsNullOrEmpty(value))
                {
                    WriteLength(0);
                    return;
                }

                int byteCount = Encoding.UTF8.GetByteCount(value);
                WriteLength(byteCount);
                // Flushing first keeps the field's bytes contiguous; the digest depends only on
                // the byte sequence, so where flushes fall does not change it.
                if (_length + byteCount > _buffer.Length)
                    Flush();
                Encoding.UTF8.GetBytes(value, 0, value.Length, _buffer, _length);
                _length += byteCount;
            }

            /// <summary>
            /// Little-endian length: 300 is written as 0x2C, 0x01, 0, 0.
            /// </summary>
            private void WriteLength(int count)
            {
                if (_length + 4 > _buffer.Length)
                    Flush();
                _buffer[_length] = (byte)count;
                _buffer[_length + 1] = (byte)(count >> 8);
                _buffer[_length + 2] = (byte)(count >> 16);
                _buffer[_length + 3] = (byte)(count >> 24);
                _length += 4;
            }

            private void Flush()
            {
                // Nothing staged means nothing to hash.
                if (_length == 0)
                    return;
                _hash.TransformBlock(_buffer, 0, _length, _buffer, 0);
                _length = 0;
            }

            /// <summary>
            /// Hashes what is still staged, then finalizes; call once, as the digest is fixed after
            /// the final block.
            /// </summary>
            public string Complete()
            {
                Flush();
                _hash.TransformFinalBlock(new byte[0], 0, 0);
                return ToHex(_hash.Hash);
            }

            public void Dispose() => _hash.Dispose();
        }

        /// <summary>
        /// Same cell loop as CaptureAllProjections with a single hash object; only the out value
        /// for the chosen projection receives the digest.
        /// </summary>
        private static void CaptureSingleProjection(IReadOnlyList<XElement> cells,
            ref int formulaCount, ref int contentCount,
            WorksheetFingerprintProjection projection,
            out string contentHash, out string valueHash,
            out string dataHash, out string visibleDataHash)
        {
            // All outs start empty, so a projection outside the four cases, such as None, still
            // leaves them assigned.
            contentHash = string.Empty;
            valueHash = string.Empty;
            dataHash = string.Empty;
            visibleDataHash = string.Empty;
            using (SHA256 stream = SHA256.Create())
            {
                byte[] lengthBuffer = new byte[4];
                // Scratch space for Encode; fields over 8 KiB of UTF-8 get their own array
                // instead.
                byte[] transformBuffer = new byte[1024 * 8];
                foreach (XElement cell in cells)
                {
                    XElement formulaElement = cell.Element(Spreadsheet + "f");
                    XElement valueElement = cell.Element(Spreadsheet + "v");
                    XElement inlineElement = cell.Element(Spreadsheet + "is");
                    if (formulaElement != null) formulaCount++;
                    bool isContentCell = formulaElement != null ||
                        valueElement != null || inlineElement != null;
                    if (isContentCell) contentCount++;

                    string? reference = (string?)cell.Attribute("r");
                    string? type = (string?)cell.Attribute("t");
                    string? style = (string?)cell.Attribute("s");
                    string? formula = formulaElement?.Value;
                    string? value = valueElement?.Value;
                    string? inline = inlineElement?.Value;
                    // Flags are includeStyle then includeFormula: Content keeps both, Value drops
                    // the formula, Data drops the style, VisibleData drops both, and the last two
                    // also skip cells without content.
                    switch (projection)
                    {
                        case WorksheetFingerprintProjection.Content:
                            FeedCell(stream, reference, type, style,
                                formula, value, inline, true, true,
                                transformBuffer, lengthBuffer);
                            break;
                        case WorksheetFingerprintProjection.Value:
                            FeedCell(stream, reference, type, style,
                                formula, value, inline, true, false,
                                transformBuffer, lengthBuffer);
                            break;
                        case WorksheetFingerprintProjection.Data:
                            if (isContentCell)
                                FeedCell(stream, reference, type, style,
                                    formula, value, inline, false, true,
                                    transformBuffer, lengthBuffer);
                            break;
                        case WorksheetFingerprintProjection.VisibleData:
                            if (isContentCell)
                                FeedCell(stream, reference, type, style,
                                    formula, value, inline, false, false,
                                    transformBuffer, lengthBuffer);
                            break;
                    }
                }
                // An empty final block completes the digest so Hash can be read.
                stream.TransformFinalBlock(new byte[0], 0, 0);
                string result = ToHex(stream.Hash);
                switch (projection)
                {
                    case WorksheetFingerprintProjection.Content:
                        contentHash = result;
                        break;
                    case WorksheetFingerprintProjection.Value:
                        valueHash = result;
                        break;
                    case WorksheetFingerprintProjection.Data:
                        dataHash = result;
                        break;
                    case WorksheetFingerprintProjection.VisibleData:
                        visibleDataHash = result;
                        break;
                }
            }
        }

        /// <summary>
        /// Computes all four digests in one pass, encoding each field once and feeding it to every
        /// hash that includes it; the per-hash field lists equal FeedCell with the matching flags.
        /// </summary>
        private static void CaptureAllProjections(IReadOnlyList<XElement> cells,
            ref int formulaCount, ref int contentCount,
            out string contentHash, out string valueHash,
            out string dataHash, out string visibleDataHash)
        {
            using (SHA256 contentStream = SHA256.Create())
            using (SHA256 valueStream = SHA256.Create())
            using (SHA256 dataStream = SHA256.Create())
            using (SHA256 visibleDataStream = SHA256.Create())
            {
                byte[] lengthBuffer = new byte[4];
                byte[] transformBuffer = new byte[1024 * 8];
                foreach (XElement cell in cells)
                {
                    XElement formulaElement = cell.Element(Spreadsheet + "f");
                    XElement valueElement = cell.Element(Spreadsheet + "v");
                    XElement inlineElement = cell.Element(Spreadsheet + "is");
                    if (formulaElement != null) formulaCount++;
                    if (formulaElement != null || valueElement != null ||
                        inlineElement != null) contentCount++;
                    bool isContentCell = formulaElement != null || valueElement != null ||
                        inlineElement != null;

                    string? reference = (string?)cell.Attribute("r");
                    string? type = (string?)cell.Attribute("t");
                    string? style = (string?)cell.Attribute("s");
                    string? formula = formulaElement?.Value;
                    string? value = valueElement?.Value;
                    string? inline = inlineElement?.Value;

                    // Encode may reuse transformBuffer, so every Feed of a field must run before
                    // the next field is encoded.
                    int byteCount;

                    byte[] buffer = Encode(reference, transformBuffer, out byteCount);
                    Feed(contentStream, buffer, byteCount, lengthBuffer);
                    Feed(valueStream, buffer, byteCount, lengthBuffer);
                    if (isContentCell)
                    {
                        Feed(dataStream, buffer, byteCount, lengthBuffer);
                        Feed(visibleDataStream, buffer, byteCount, lengthBuffer);
                    }

                    buffer = Encode(type, transformBuffer, out byteCount);
                    Feed(contentStream, buffer, byteCount, lengthBuffer);
                    Feed(valueStream, buffer, byteCount, lengthBuffer);
                    if (isContentCell)
                    {
                        Feed(dataStream, buffer, byteCount, lengthBuffer);
                        Feed(visibleDataStream, buffer, byteCount, lengthBuffer);
                    }

                    // Style goes only to the content and value hashes.
                    buffer = Encode(style, transformBuffer, out byteCount);
                    Feed(contentStream, buffer, byteCount, lengthBuffer);
                    Feed(valueStream, buffer, byteCount, lengthBuffer);

                    // Formula goes only to the content hash and, for content cells, the data hash.
                    buffer = Encode(formula, transformBuffer, out byteCount);
                    Feed(contentStream, buffer, byteCount, lengthBuffer);
                    if (isContentCell) Feed(dataStream, buffer, byteCount, lengthBuffer);

                    buffer = Encode(value, transformBuffer, out byteCount);
                    Feed(contentStream, buffer, byteCount, lengthBuffer);
                    Feed(valueStream, buffer, byteCount, lengthBuffer);
                    if (isContentCell)
                    {
                        Feed(dataStream, buffer, byteCount, lengthBuffer);
                        Feed(visibleDataStream, buffer, byteCount, lengthBuffer);
                    }

                    buffer = Encode(inline, transformBuffer, out byteCount);
                    Feed(contentStream, buffer, byteCount, lengthBuffer);
                    Feed(valueStream, buffer, byteCount, lengthBuffer);
                    if (isContentCell)
                    {
                        Feed(dataStream, buffer, byteCount, lengthBuffer);
                        Feed(visibleDataStream, buffer, byteCount, lengthBuffer);
                    }
                }
                contentStream.TransformFinalBlock(new byte[0], 0, 0);
                valueStream.TransformFinalBlock(new byte[0], 0, 0);
                dataStream.TransformFinalBlock(new byte[0], 0, 0);
                visibleDataStream.TransformFinalBlock(new byte[0], 0, 0);
                contentHash = ToHex(contentStream.Hash);
                valueHash = ToHex(valueStream.Hash);
                dataHash = ToHex(dataStream.Hash);
                visibleDataHash = ToHex(visibleDataStream.Hash);
            }
        }

        /// <summary>
        /// Builds the id-to-part map for workbook.xml: ids compare without case, a later duplicate
        /// id replaces an earlier one, and entries with no id, no target or an External target mode
        /// are dropped.
        /// </summary>
        private static IDictionary<string, string> ReadWorkbookRelationships(ZipArchiveEntry entry, OpenXmlPartDocumentCache? cache)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            XDocument? document = cache!.Load(entry);
            if (document == null) return result;
            foreach (XElement relation in document.Descendants(PackageRelationships + "Relationship"))
            {
                string id = (string?)relation.Attribute("Id") ?? string.Empty;
                string target = (string?)relation.Attribute("Target") ?? string.Empty;
                if (id.Length == 0 || target.Length == 0 ||
                    string.Equals((string?)relation.Attribute("TargetMode"), "External",
                        StringComparison.OrdinalIgnoreCase))
                    continue;
                // Targets are relative to the workbook part: worksheets/sheet1.xml becomes
                // xl/worksheets/sheet1.xml, and /xl/worksheets/sheet2.xml becomes
                // xl/worksheets/sheet2.xml.
                result[id] = ResolveTarget("xl/workbook.xml", target);
            }
            return result;
        }

        /// <summary>
        /// Feeds one cell in the fixed order reference, type, style, formula, value, inline,
        /// omitting style or formula when its flag is false.
        /// </summary>
        private static void FeedCell(HashAlgorithm stream, string? reference,
            string? type, string? style, string? formula, string? value, string? inline,
            bool includeStyle, bool includeFormula,
            byte[] transformBuffer, byte[] lengthBuffer)
        {
            FeedOne(stream, reference, transformBuffer, lengthBuffer);
            FeedOne(stream, type, transformBuffer, lengthBuffer);
            if (includeStyle) FeedOne(stream, style, transformBuffer, lengthBuffer);
            if (includeFormula) FeedOne(stream, formula, transformBuffer, lengthBuffer);
            FeedOne(stream, value, transformBuffer, lengthBuffer);
            FeedOne(stream, inline, transformBuffer, lengthBuffer);
        }

        private static void FeedOne(HashAlgorithm stream, string? value,
            byte[] transformBuffer, byte[] lengthBuffer)
        {
            int byteCount;
            byte[] buffer = Encode(value, transformBuffer, out byteCount);
            Feed(stream, buffer, byteCount, lengthBuffer);
        }

        /// <summary>
        /// Returns the shared buffer when the text fits, else a new array; callers must use
        /// byteCount rather than the array length, because the shared buffer holds stale bytes past
        /// it.
        /// </summary>
        private static byte[] Encode(string? value, byte[] transformBuffer, out int byteCount)
        {
            string text = value ?? string.Empty;
            byteCount = Encoding.UTF8.GetByteCount(text);
            if (byteCount <= transformBuffer.Length)
            {
                Encoding.UTF8.GetBytes(text, 0, text.Length, transformBuffer, 0);
                return transformBuffer;
            }
            byte[] large = Encoding.UTF8.GetBytes(text);
            byteCount = large.Length;
            return large;
        }

        /// <summary>
        /// The length prefix keeps field boundaries apart: ("ab","c") hashes as 02 00 00 00 a b 01
        /// 00 00 00 c, unlike ("a","bc").
        /// </summary>
        private static void Feed(HashAlgorithm hash, byte[] bytes, int byteCount,
            byte[] lengthBuffer)
        {
            lengthBuffer[0] = (byte)byteCount;
            lengthBuffer[1] = (byte)(byteCount >> 8);
            lengthBuffer[2] = (byte)(byteCount >> 16);
            lengthBuffer[3] = (byte)(byteCount >> 24);
            hash.TransformBlock(lengthBuffer, 0, 4, lengthBuffer, 0);
            // A zero-length field adds only its prefix.
            if (byteCount > 0) hash.TransformBlock(bytes, 0, byteCount, bytes, 0);
        }

        /// <summary>
        /// Linear scan per lookup; entry names are normalized, so backslashes, a leading slash or
        /// ./.. segments in the zip still match, and the first case-insensitive match wins.
        /// </summary>
        private static ZipArchiveEntry? FindEntry(ZipArchive archive, string partName)
         => archive.Entries.FirstOrDefault(entry => string.Equals(
                Normalize(entry.FullName), partName, StringComparison.OrdinalIgnoreCase));

        private static string ResolveTarget(string sourcePart, string target)
        {
            // Percent escapes are decoded, so a target sheet%201.xml matches an entry named sheet
            // 1.xml.
            string path = System.Uri.UnescapeDataString(target.Replace('\\', '/'));
            int slash = sourcePart.LastIndexOf('/');
            // Directory of the source part with its trailing slash, xl/ for xl/workbook.xml.
            string directory = slash < 0 ? string.Empty : sourcePart.Substring(0, slash + 1);
            // A leading slash means relative to the package root; Normalize then strips that
            // slash.
            return Normalize(path.StartsWith("/", StringComparison.Ordinal) ? path : directory + path);
        }

        /// <summary>
        /// Yields slash-separated segments with no leading slash, dropping empty and . segments and
        /// letting .. remove the previous one; a .. at the root is ignored, so xl/../../a.xml
        /// becomes a.xml.
        /// </summary>
        private static string Normalize(string value)
        {
            var parts = new List<string>();
            foreach (string part in (value ?? string.Empty).Replace('\\', '/').TrimStart('/').Split('/'))
                if (part == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
                else if (part.Length > 0 && part != ".") parts.Add(part);
            return string.Join("/", parts);
        }

        /// <summary>
        /// Two lowercase hex digits per byte, so a SHA-256 digest becomes 64 characters; null gives
        /// an empty string.
        /// </summary>
        private static string ToHex(byte[] bytes)
        {
            return string.Concat((bytes ?? new byte[0]).Select(value => value.ToString("x2", CultureInfo.InvariantCulture)));
        }
    }
}
