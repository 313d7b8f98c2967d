/*
 * Builds a fingerprint snapshot of a legacy Excel workbook file. It hashes the whole file and
 * every OLE stream, then parses the Workbook or Book stream with LegacyWorkbookReader. From that
 * parse it records SHA-256 fingerprints of each BIFF record, sheet, defined name, style, layout,
 * object, stored cell and shared string. Capture is the only way to build a snapshot, and it
 * returns early with a Failed coverage item when the container, the workbook stream or the BIFF
 * version cannot be read. Serialize flattens part of the snapshot into key=value lines in a fixed
 * order, and SnapshotSha256 hashes that text so two snapshots can be compared by one value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TalveVia.Application.ExcelTools
{
    /// <summary>
    /// 工作簿的忠实度快照：文件、OLE 流、记录、工作表、名称、样式、字符串、单元格、布局与对象的指纹。
    /// </summary>
    internal sealed class LegacyWorkbookFidelitySnapshot
    {
        /// <summary>
        /// Private, so every instance comes from Capture, which fills the properties through their
        /// private setters.
        /// </summary>
        private LegacyWorkbookFidelitySnapshot()
        {
        }

        /// <summary>
        /// Holds the absolute path from Path.GetFullPath, so a relative argument is resolved
        /// against the current directory before any read.
        /// </summary>
        public string FilePath { get; private set; } = string.Empty;

        public long FileSize { get; private set; }

        /// <summary>
        /// Lowercase hex SHA-256 of the raw file bytes; it is set even when the container cannot be
        /// opened.
        /// </summary>
        public string FileSha256 { get; private set; } = string.Empty;

        /// <summary>
        /// Stays 0 when the OLE container fails to open, because Capture returns before copying it.
        /// </summary>
        public int SectorSize { get; private set; }

        /// <summary>
        /// 0 means the reader found no BIFF5/BIFF8 record stream, and Capture then stops without
        /// filling records, sheets or cells.
        /// </summary>
        public int BiffVersion { get; private set; }

        public bool IsEncrypted { get; private set; }

        /// <summary>
        /// Set when any stream name contains "VBA" in any letter case, so names containing
        /// "_VBA_PROJECT" also match.
        /// </summary>
        public bool HasVba { get; private set; }

        public int FontCount { get; private set; }

        public int XfCount { get; private set; }

        public int SharedStringCount { get; private set; }

        /// <summary>
        /// Copied from the reader; when above zero, Capture adds a RichTextRunOrder coverage item
        /// with Problem status.
        /// </summary>
        public int RichTextRunOrderViolationCount { get; private set; }

        public int UnknownRecordCount { get; private set; }

        public long UnknownRecordBytes { get; private set; }

        /// <summary>
        /// Each list defaults to an empty read-only list, so the early returns in Capture leave
        /// empty collections rather than null.
        /// </summary>
        public IReadOnlyList<LegacyStreamFingerprint> Streams { get; private set; }
            = new List<LegacyStreamFingerprint>().AsReadOnly();

        /// <summary>
        /// One entry per model record, kept in the reader's record order with a per-identity
        /// occurrence number.
        /// </summary>
        public IReadOnlyList<LegacyRecordFingerprint> Records { get; private set; }
            = new List<LegacyRecordFingerprint>().AsReadOnly();

        public IReadOnlyList<LegacySheetFingerprint> Sheets { get; private set; }
            = new List<LegacySheetFingerprint>().AsReadOnly();

        public IReadOnlyList<LegacyNameFingerprint> Names { get; private set; }
            = new List<LegacyNameFingerprint>().AsReadOnly();

        public IReadOnlyList<LegacyStyleFingerprint> Styles { get; private set; }
            = new List<LegacyStyleFingerprint>().AsReadOnly();

        public IReadOnlyList<LegacyStringFingerprint> Strings { get; private set; }
            = new List<LegacyStringFingerprint>().AsReadOnly();

        public IReadOnlyList<LegacyCellFingerprint> Cells { get; private set; }
            = new List<LegacyCellFingerprint>().AsReadOnly();

        public IReadOnlyList<LegacyLayoutFingerprint> Layout { get; private set; }
            = new List<LegacyLayoutFingerprint>().AsReadOnly();

        public IReadOnlyList<LegacyObjectFingerprint> Objects { get; private set; }
            = new List<LegacyObjectFingerprint>().AsReadOnly();

        /// <summary>
        /// One item per captured area with its status and a Chinese message; on an early return it
        /// holds only the single Failed item.
        /// </summary>
        public IReadOnlyList<LegacyCoverageItem> Coverage { get; private set; }
            = new List<LegacyCoverageItem>().AsReadOnly();

        /// <summary>
        /// The SST payload followed by each of its CONTINUE payloads, all tagged with the SST
        /// record's stream offset and a part number of 0 for the record and 1, 2, … for the
        /// continuations.
        /// </summary>
        public IReadOnlyList<LegacySstPayloadSegment> SstSegments { get; private set; }
            = new List<LegacySstPayloadSegment>().AsReadOnly();

        public IReadOnlyList<LegacyRichTextRunViolation> RichTextRunViolations { get; private set; }
            = new List<LegacyRichTextRunViolation>().AsReadOnly();

        /// <summary>
        /// Maps a BIFF record id to a category string, and several ids share one category. Capture
        /// routes records by these exact strings and by the "cell-" and "layout" prefixes, so
        /// renaming a category moves records into a different fingerprint list. Ids not listed
        /// return "unknown".
        /// </summary>
        internal static string ClassifyRecord(ushort recordId)
        {
            switch (recordId)
            {
                case 0x00FC: return "sst";
                case 0x00E0: return "xf";
                case 0x0031: return "font";
                case 0x041E: return "format";
                case 0x0293: return "style";
                case 0x0018: return "name";
                case 0x0085: return "boundsheet";
                case 0x0006: return "formula";
                case 0x04BC: return "shared-formula";
                case 0x0221: return "array-formula";
                case 0x00FD: return "cell-label";
                case 0x0204: return "cell-label";
                case 0x0203: return "cell-number";
                case 0x027E: return "cell-rk";
                case 0x00BD: return "cell-mulrk";
                case 0x0201: return "cell-blank";
                case 0x00BE: return "cell-mulblank";
                case 0x0205: return "cell-boolerr";
                case 0x0207: return "cell-string";
                case 0x00A1: return "layout-setup";
                case 0x0014: return "layout-header";
                case 0x0015: return "layout-footer";
                case 0x0026: return "layout-margin";
                case 0x0027: return "layout-margin";
                case 0x0028: return "layout-margin";
                case 0x0029: return "layout-margin";
                case 0x002A: return "layout-printflags";
                case 0x002B: return "layout-printflags";
                case 0x0083: return "layout-printflags";
                case 0x0084: return "layout-printflags";
                case 0x007D: return "layout-column";
                case 0x0208: return "layout-row";
                case 0x0225: return "layout-row";
                case 0x0055: return "layout-column";
                case 0x0099: return "layout-column";
                case 0x00E5: return "layout-merge";
                case 0x001A: return "layout-break";
                case 0x001B: return "layout-break";
                case 0x023E: return "layout-window";
                case 0x00A0: return "layout-window";
                case 0x005D: return "object";
                case 0x00EC: return "object";
                case 0x00EB: return "object";
                case 0x01B8: return "hyperlink";
                case 0x01B1: return "conditional-format";
                case 0x01B0: return "conditional-format";
                case 0x01BE: return "data-validation";
                case 0x01BC: return "data-validation";
                case 0x001C: return "note";
                case 0x01B6: return "note";
                case 0x0042: return "header";
                case 0x0022: return "header";
                case 0x0809: return "substream";
                case 0x000A: return "substream";
                case 0x003C: return "continue";
                case 0x0017: return "extern-sheet";
                case 0x01AE: return "supbook";
                case 0x0223: return "extern-name";
                default: return "unknown";
            }
        }

        /// <summary>
        /// 捕获工作簿流的忠实度快照。容器本身不可读时返回只含失败覆盖项的快照。
        /// </summary>
        public static LegacyWorkbookFidelitySnapshot Capture(string filePath)
        {
            // FilePath is resolved first so that the file read and TryOpen both use the same
            // absolute path.
            var snapshot = new LegacyWorkbookFidelitySnapshot { FilePath = System.IO.Path.GetFullPath(filePath) };
            // Loads the whole file into memory to hash it, and I/O exceptions from
            // File.ReadAllBytes propagate to the caller.
            var fileBytes = System.IO.File.ReadAllBytes(snapshot.FilePath);
            snapshot.FileSize = fileBytes.Length;
            snapshot.FileSha256 = ComputeSha256(fileBytes);

            LegacyCompoundFileDocument document;
            string problem;
            // The container is opened again by path instead of from fileBytes. On failure, only
            // the path, size and file hash are filled in.
            if (!LegacyCompoundFileReader.TryOpen(snapshot.FilePath, out document, out problem))
            {
                snapshot.Coverage = new List<LegacyCoverageItem>
                {
                    new LegacyCoverageItem("Container", LegacyCoverageStatus.Failed, "OLE 复合文档无法读取: " + problem)
                }.AsReadOnly();
                return snapshot;
            }

            snapshot.SectorSize = document.SectorSize;
            var streams = new List<LegacyStreamFingerprint>();
            // Only entries whose ObjectType is Stream are hashed, so storages are skipped. A null
            // read counts as an empty stream with size 0.
            foreach (var item in document.Streams.Where(item => item.ObjectType == CompoundObjectType.Stream))
            {
                var data = document.ReadStream(item) ?? new byte[0];
                streams.Add(new LegacyStreamFingerprint(item.Name, data.Length, ComputeSha256(data)));
            }

            snapshot.Streams = streams.AsReadOnly();
            snapshot.HasVba = streams.Any(item => item.Name.IndexOf("_VBA_PROJECT", StringComparison.OrdinalIgnoreCase) >= 0
                                                  || item.Name.IndexOf("VBA", StringComparison.OrdinalIgnoreCase) >= 0);

            // "Workbook" is tried first and "Book" only when it is absent.
            var workbookStream = document.FindStream("Workbook") ?? document.FindStream("Book");
            var coverage = new List<LegacyCoverageItem>();
            if (workbookStream == null)
            {
                coverage.Add(new LegacyCoverageItem("Workbook-stream", LegacyCoverageStatus.Failed, "缺少 Workbook/Book 工作簿流。"));
                snapshot.Coverage = coverage.AsReadOnly();
                return snapshot;
            }

            var workbookBytes = document.ReadStream(workbookStream) ?? new byte[0];
            var diagnostics = new List<string>();
            var model = LegacyWorkbookReader.Read(workbookBytes, diagnostics);
            snapshot.BiffVersion = model.BiffVersion;
            snapshot.IsEncrypted = model.IsEncrypted;
            snapshot.FontCount = model.FontCount;
            snapshot.XfCount = model.XfCount;
            snapshot.SharedStringCount = model.SharedStringCount;
            snapshot.RichTextRunOrderViolationCount = model.RichTextRunOrderViolationCount;
            snapshot.RichTextRunViolations = model.RichTextRunViolations;
            snapshot.UnknownRecordCount = model.UnknownRecordCount;
            snapshot.UnknownRecordBytes = model.UnknownRecordBytes;
            // The counts copied just above stay on the snapshot, but no record-level data is
            // captured for an unrecognized stream.
            if (model.BiffVersion == 0)
            {
                coverage.Add(new LegacyCoverageItem("Record-stream", LegacyCoverageStatus.Failed, "工作簿流不是受支持的 BIFF5/BIFF8 记录流。"));
                snapshot.Coverage = coverage.AsReadOnly();
                return snapshot;
            }

            // —— 按记录身份（子流号 + 记录号）记录原始字节指纹 ——
            var sheetNames = model.Sheets.Select((sheet, index) => new { index, sheet.Name })
                .ToDictionary(item => item.index, item => item.Name);
            // Records get identity keys of the form "substream:ID in hex". The counter makes the
            // first record with a given key occurrence 0, the next one 1, and so on.
            var recordFingerprints = new List<LegacyRecordFingerprint>();
            var occurrences = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var record in model.Records)
            {
                var identity = record.SubstreamIndex.ToString(CultureInfo.InvariantCulture) + ":" + record.Id.ToString("X4", CultureInfo.InvariantCulture);
                int occurrence;
                // TryGetValue leaves occurrence at 0 for an unseen key. For example, the third
                // 0x0208 record in substream 2 gets key "2:0208" and occurrence 2.
                occurrences.TryGetValue(identity, out occurrence);
                occurrences[identity] = occurrence + 1;
                var kind = ClassifyRecord(record.Id);
                var item = new LegacyRecordFingerprint(record.SubstreamIndex, record.StreamOffset, record.Id, occurrence,
                    record.Data.Length, record.Continues.Count, ComputeSha256(record.Data), kind);
                // For cell-kind records with at least 4 payload bytes, the first two little-endian
                // words are read as zero-based row and column. Substream N maps to sheet N-1, so
                // substream 0 has no sheet name and falls back to "substream0". For example, row 0
                // and column 27 in the first sheet give "Sheet1!AB1".
                if (kind.StartsWith("cell-", StringComparison.Ordinal) && record.Data.Length >= 4)
                {
                    var row = LegacyBiffRecordReader.ReadUInt16(record.Data, 0);
                    var column = LegacyBiffRecordReader.ReadUInt16(record.Data, 2);
                    string sheetName;
                    item.Location = (sheetNames.TryGetValue(record.SubstreamIndex - 1, out sheetName) ? sheetName : "substream" + record.SubstreamIndex.ToString(CultureInfo.InvariantCulture))
                        + "!" + ColumnName(column) + (row + 1).ToString(CultureInfo.InvariantCulture);
                }

                recordFingerprints.Add(item);
            }

            snapshot.Records = recordFingerprints.AsReadOnly();
            // Record-stream is reported as Complete once every model record has a fingerprint,
            // including unknown ones.
            coverage.Add(new LegacyCoverageItem(
                "Record-stream",
                LegacyCoverageStatus.Complete,
                model.Records.Count.ToString("N0", CultureInfo.InvariantCulture) + " 条记录，" + model.UnknownRecordCount.ToString("N0", CultureInfo.InvariantCulture) + " 条未识别类型（保留原字节）"));

            // Index is the position in model.Sheets, which is the same key used by sheetNames
            // above.
            snapshot.Sheets = model.Sheets.Select((sheet, index) => new LegacySheetFingerprint(
                index, sheet.Name, sheet.Type, sheet.HiddenState, sheet.StreamOffset)).ToList().AsReadOnly();
            // A null definition formula is hashed as an empty array, so it cannot be told apart
            // from an empty formula.
            snapshot.Names = model.DefinedNames.Select((name, index) => new LegacyNameFingerprint(
                index, name.Name, name.IsHidden, name.IsBuiltIn, name.IsSheetScoped, name.IsValid, name.HasRefError,
                ComputeSha256(name.DefinitionFormula ?? new byte[0]))).ToList().AsReadOnly();

            // —— 样式类记录（XF / FONT / FORMAT / STYLE）、布局类记录与对象类记录的指纹 ——
            var styleFingerprints = new List<LegacyStyleFingerprint>();
            var layoutFingerprints = new List<LegacyLayoutFingerprint>();
            var objectFingerprints = new List<LegacyObjectFingerprint>();
            var cellFingerprints = new List<LegacyCellFingerprint>();
            // Holds the same index-to-name mapping as sheetNames, built from the snapshot's sheet
            // fingerprints for SheetNameOf.
            var sheetNameMap = snapshot.Sheets.ToDictionary(item => item.Index, item => item.Name);
            // Second pass over the records. Each record lands in at most one of the style, layout
            // or object lists according to its kind. Cell fingerprints are not built here; they
            // come from model.SheetData below.
            foreach (var record in model.Records)
            {
                var kind = ClassifyRecord(record.Id);
                if (kind == "xf" || kind == "font" || kind == "format" || kind == "style")
                {
                    styleFingerprints.Add(new LegacyStyleFingerprint(kind, record.SubstreamIndex, record.StreamOffset,
                        DescribeStyle(kind, record.Data), ComputeSha256(record.Data)));
                }
                else if (kind.StartsWith("layout", StringComparison.Ordinal))
                {
                    // SheetNameOf labels substream 0 as "Workbook", unlike the "substream0"
                    // fallback used for cell locations.
                    layoutFingerprints.Add(new LegacyLayoutFingerprint(record.SubstreamIndex, SheetNameOf(sheetNameMap, model, record.SubstreamIndex),
                        kind, record.Id, record.StreamOffset, record.Data.Length, ComputeSha256(record.Data)));
                }
                else if (kind == "object" || kind == "hyperlink" || kind == "conditional-format" || kind == "data-validation" || kind == "note")
                {
                    objectFingerprints.Add(new LegacyObjectFingerprint(kind, record.SubstreamIndex, record.Id, record.StreamOffset,
                        record.Data.Length, ComputeSha256(record.Data)));
                }
            }

            snapshot.Styles = styleFingerprints.AsReadOnly();
            snapshot.Layout = layoutFingerprints.AsReadOnly();
            snapshot.Objects = objectFingerprints.AsReadOnly();
            // The XF and font figures come from the model's counters, while the last figure counts
            // every XF, FONT, FORMAT and STYLE fingerprint, so the numbers need not agree.
            coverage.Add(new LegacyCoverageItem("Styles", LegacyCoverageStatus.Complete,
                "XF " + model.XfCount.ToString("N0", CultureInfo.InvariantCulture)
                + "、字体 " + model.FontCount.ToString("N0", CultureInfo.InvariantCulture)
                + "、样式类记录 " + styleFingerprints.Count.ToString("N0", CultureInfo.InvariantCulture)));
            coverage.Add(new LegacyCoverageItem("Layout", LegacyCoverageStatus.Complete,
                "布局类记录 " + layoutFingerprints.Count.ToString("N0", CultureInfo.InvariantCulture) + "（打印设置、页边距、页眉页脚、行列、合并、分页、窗口）"));
            coverage.Add(new LegacyCoverageItem("Objects", LegacyCoverageStatus.Complete,
                "对象/链接/条件格式/数据验证/批注类记录 " + objectFingerprints.Count.ToString("N0", CultureInfo.InvariantCulture)));

            // —— 单元格存储位置与原始字节哈希 ——
            foreach (var sheet in model.SheetData)
            {
                // Cells come from the reader's per-sheet data rather than from raw records.
                // Missing formula or cached-value bytes are hashed as empty arrays.
                foreach (var cell in sheet.Cells)
                {
                    cellFingerprints.Add(new LegacyCellFingerprint(
                        sheet.Index, sheet.Name, cell.Row, cell.Column, cell.RecordId, cell.StyleIndex,
                        cell.HasFormula,
                        ComputeSha256(cell.FormulaBytes ?? new byte[0]),
                        ComputeSha256(cell.CachedValueBytes ?? new byte[0])));
                }
            }

            snapshot.Cells = cellFingerprints.AsReadOnly();
            coverage.Add(new LegacyCoverageItem("Cells", LegacyCoverageStatus.Complete,
                cellFingerprints.Count.ToString("N0", CultureInfo.InvariantCulture) + " 个存储单元格（含公式字节与缓存值字节）"));

            // —— 共享字符串表按 SST/CONTINUE 记录边界切分的载荷段与字符串指纹 ——
            var stringFingerprints = new List<LegacyStringFingerprint>();
            var problems = new List<string>();
            var sstSegments = new List<LegacySstPayloadSegment>();
            // Every record with the reader's SST id is handled here. With no such record, the
            // strings and segments stay empty and SharedStrings is still reported as Complete.
            foreach (var record in model.Records.Where(item => item.Id == LegacyWorkbookReader.SstId))
            {
                // Clone gives each segment its own byte array, so later changes to the model's
                // record buffers do not show through.
                sstSegments.Add(new LegacySstPayloadSegment(record.StreamOffset, 0, (byte[])record.Data.Clone()));
                for (var i = 0; i < record.Continues.Count; i++)
                {
                    sstSegments.Add(new LegacySstPayloadSegment(record.StreamOffset, i + 1, (byte[])record.Continues[i].Clone()));
                }

                // ReadStrings appends any parse problems to the shared problems list, which
                // decides the SharedStrings status below.
                foreach (var item in LegacySharedStringReader.ReadStrings(record, problems))
                {
                    // The text is hashed as UTF-16LE bytes from Encoding.Unicode, so this value
                    // fingerprints the decoded string and not its stored encoding.
                    stringFingerprints.Add(new LegacyStringFingerprint(item.Index,
                        ComputeSha256(System.Text.Encoding.Unicode.GetBytes(item.Text)),
                        item.CharCount, item.HasRichText, item.Runs.Count,
                        LegacySharedStringReader.DescribeRuns(item), item.ExtendedLength));
                }
            }

            // Only the first three problems go into the message, joined with a full-width
            // semicolon. Together with the check below, exactly one SharedStrings item is added.
            if (problems.Count > 0)
            {
                coverage.Add(new LegacyCoverageItem("SharedStrings", LegacyCoverageStatus.Partial, string.Join("；", problems.Take(3))));
            }

            snapshot.Strings = stringFingerprints.AsReadOnly();
            snapshot.SstSegments = sstSegments.AsReadOnly();
            if (problems.Count == 0)
            {
                coverage.Add(new LegacyCoverageItem("SharedStrings", LegacyCoverageStatus.Complete,
                    snapshot.Strings.Count.ToString("N0", CultureInfo.InvariantCulture) + " 条唯一字符串（"
                    + snapshot.Strings.Count(item => item.HasRichText).ToString("N0", CultureInfo.InvariantCulture) + " 条富文本），按 CONTINUE 记录边界切分"));
            }

            if (snapshot.RichTextRunOrderViolationCount > 0)
            {
                coverage.Add(new LegacyCoverageItem("RichTextRunOrder", LegacyCoverageStatus.Problem,
                    snapshot.RichTextRunOrderViolationCount.ToString("N0", CultureInfo.InvariantCulture) + " 处富文本格式段字符索引非降序：Excel 会拒绝打开该工作簿"));
            }

            if (snapshot.UnknownRecordCount > 0)
            {
                coverage.Add(new LegacyCoverageItem("UnknownRecords", LegacyCoverageStatus.Partial,
                    snapshot.UnknownRecordCount.ToString("N0", CultureInfo.InvariantCulture) + " 条记录类型未识别：保留原字节，其内部引用不被证明"));
            }

            // The break means only the first record with more than 500 CONTINUE parts is reported,
            // however many qualify.
            foreach (var record in model.Records.Where(item => item.Continues.Count > 500))
            {
                coverage.Add(new LegacyCoverageItem("LongContinueChain", LegacyCoverageStatus.Partial,
                    "记录 0x" + record.Id.ToString("X4", CultureInfo.InvariantCulture) + " 带 " + record.Continues.Count.ToString("N0", CultureInfo.InvariantCulture) + " 条 CONTINUE 子记录"));
                break;
            }

            snapshot.Coverage = coverage.AsReadOnly();
            return snapshot;
        }

        /// <summary>
        /// Converts a zero-based column index into letters using bijective base 26. For example, 0
        /// gives "A" and 25 gives "Z". For 27, 27 % 26 gives 'B', and the next value, 27 / 26 − 1 =
        /// 0, gives 'A', so the result is "AB". A negative input skips the loop and returns an
        /// empty string.
        /// </summary>
        internal static string ColumnName(int column)
        {
            var name = string.Empty;
            for (var value = column; value >= 0; value = value / 26 - 1)
            {
                name = ((char)('A' + value % 26)).ToString() + name;
            }

            return name;
        }

        /// <summary>
        /// Substream 0 or lower is the workbook globals. Substream N otherwise names sheet N-1, and
        /// "sheet#N" is used when no such sheet exists.
        /// </summary>
        private static string SheetNameOf(IDictionary<int, string> names, LegacyWorkbookModel model, int substreamIndex)
        {
            if (substreamIndex <= 0)
            {
                return "Workbook";
            }

            string name;
            return names.TryGetValue(substreamIndex - 1, out name) ? name : "sheet#" + substreamIndex.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds a short readable descriptor from little-endian words at the start of a style
        /// record. For XF, the third word defaults to 0 when the payload is shorter than 6 bytes,
        /// and its bit 2 is reported; for example, 0x0004 gives style=1 and 0x0001 gives style=0.
        /// FONT needs 16 bytes even though only the first 4 are read. Any other kind, or a payload
        /// too short, yields "len=N".
        /// </summary>
        private static string DescribeStyle(string kind, byte[] data)
        {
            if (kind == "xf" && data.Length >= 4)
            {
                var font = (ushort)(data[0] | (data[1] << 8));
                var format = (ushort)(data[2] | (data[3] << 8));
                var attribute = data.Length >= 6 ? (ushort)(data[4] | (data[5] << 8)) : (ushort)0;
                return "font=" + font.ToString(CultureInfo.InvariantCulture)
                    + ";format=" + format.ToString(CultureInfo.InvariantCulture)
                    + ";style=" + ((attribute >> 2) & 1).ToString(CultureInfo.InvariantCulture);
            }

            if (kind == "font" && data.Length >= 16)
            {
                var height = (ushort)(data[0] | (data[1] << 8));
                var options = (ushort)(data[2] | (data[3] << 8));
                return "height=" + height.ToString(CultureInfo.InvariantCulture) + ";options=" + options.ToString("X4", CultureInfo.InvariantCulture);
            }

            if (kind == "format" && data.Length >= 2)
            {
                return "ifmt=" + ((ushort)(data[0] | (data[1] << 8))).ToString(CultureInfo.InvariantCulture);
            }

            if (kind == "style" && data.Length >= 4)
            {
                return "ixfe=" + ((ushort)(data[0] | (data[1] << 8))).ToString(CultureInfo.InvariantCulture) + ";builtin=" + data[2].ToString(CultureInfo.InvariantCulture);
            }

            return "len=" + data.Length.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Recomputed on every access by hashing the UTF-8 bytes of Serialize, so it reflects only
        /// the fields written there.
        /// </summary>
        public string SnapshotSha256
        {
            get { return ComputeSha256(Encoding.UTF8.GetBytes(Serialize())); }
        }

        /// <summary>
        /// Writes one newline-terminated line per item in a fixed order: header values, streams,
        /// sheets, names, styles, strings, cells, layout, objects, then records. Reordering the
        /// sections or changing any format changes SnapshotSha256. File path, sector size,
        /// encryption, VBA, coverage, SST segments, and record kind, location and lengths are not
        /// written.
        /// </summary>
        public string Serialize()
        {
            var builder = new StringBuilder();
            builder.Append("file=").Append(FileSha256).Append('\n');
            builder.Append("size=").Append(FileSize.ToString(CultureInfo.InvariantCulture)).Append('\n');
            builder.Append("biff=").Append(BiffVersion.ToString(CultureInfo.InvariantCulture)).Append('\n');
            builder.Append("richRunViolations=").Append(RichTextRunOrderViolationCount.ToString(CultureInfo.InvariantCulture)).Append('\n');
            foreach (var stream in Streams)
            {
                builder.Append("stream=").Append(stream.Name).Append('|').Append(stream.Size.ToString(CultureInfo.InvariantCulture)).Append('|').Append(stream.Sha256).Append('\n');
            }

            foreach (var sheet in Sheets)
            {
                builder.Append("sheet=").Append(sheet.Index.ToString(CultureInfo.InvariantCulture)).Append('|').Append(sheet.Name).Append('|').Append(sheet.Type.ToString(CultureInfo.InvariantCulture)).Append('|').Append(sheet.HiddenState.ToString(CultureInfo.InvariantCulture)).Append('\n');
            }

            foreach (var name in Names)
            {
                builder.Append("name=").Append(name.Index.ToString(CultureInfo.InvariantCulture)).Append('|').Append(name.Name).Append('|').Append(name.BuiltIn ? "1" : "0").Append('|').Append(name.FormulaSha256).Append('\n');
            }

            foreach (var item in Styles)
            {
                builder.Append("style=").Append(item.Kind).Append('|').Append(item.Descriptor).Append('|').Append(item.RawSha256).Append('\n');
            }

            foreach (var item in Strings)
            {
                builder.Append("string=").Append(item.Index.ToString(CultureInfo.InvariantCulture)).Append('|').Append(item.TextSha256).Append('|').Append(item.Runs).Append('\n');
            }

            foreach (var cell in Cells)
            {
                builder.Append("cell=").Append(cell.SheetIndex.ToString(CultureInfo.InvariantCulture)).Append('|').Append(cell.Row.ToString(CultureInfo.InvariantCulture)).Append(',').Append(cell.Column.ToString(CultureInfo.InvariantCulture))
                    .Append('|').Append(cell.RecordId.ToString("X4", CultureInfo.InvariantCulture)).Append('|').Append(cell.StyleIndex.ToString(CultureInfo.InvariantCulture)).Append('|').Append(cell.FormulaSha256).Append('|').Append(cell.CachedValueSha256).Append('\n');
            }

            foreach (var item in Layout)
            {
                builder.Append("layout=").Append(item.SheetName).Append('|').Append(item.Kind).Append('|').Append(item.StreamOffset.ToString(CultureInfo.InvariantCulture)).Append('|').Append(item.RawSha256).Append('\n');
            }

            foreach (var item in Objects)
            {
                builder.Append("object=").Append(item.Kind).Append('|').Append(item.SubstreamIndex.ToString(CultureInfo.InvariantCulture)).Append('|').Append(item.StreamOffset.ToString(CultureInfo.InvariantCulture)).Append('|').Append(item.RawSha256).Append('\n');
            }

            foreach (var record in Records)
            {
                // Each record line includes its stream offset, so a record that moves within the
                // stream changes the output even if its payload is unchanged.
                builder.Append("record=").Append(record.SubstreamIndex.ToString(CultureInfo.InvariantCulture)).Append('|').Append(record.StreamOffset.ToString(CultureInfo.InvariantCulture)).Append('|').Append(record.RecordId.ToString("X4", CultureInfo.InvariantCulture))
                    .Append('|').Append(record.Occurrence.ToString(CultureInfo.InvariantCulture)).Append('|').Append(record.PayloadSha256).Append('\n');
            }

            return builder.ToString();
        }

        /// <summary>
        /// Treats null as an empty array and returns the digest as 64 lowercase hex characters.
        /// Every hash in the snapshot uses this format, which is what makes them comparable.
        /// </summary>
        internal static string ComputeSha256(byte[] data)
        {
            if (data == null)
            {
                data = new byte[0];
            }

            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(data);
                var builder = new StringBuilder(hash.Length * 2);
                foreach (var value in hash)
                {
                    builder.Append(value.ToString("x2", CultureInfo.InvariantCulture));
                }

                return builder.ToString();
            }
        }
    }

    /// <summary>
    /// Immutable name, size and hash of one OLE stream. Null name or hash is stored as an empty
    /// string.
    /// </summary>
    internal sealed class LegacyStreamFingerprint
    {
        public LegacyStreamFingerprint(string name, int size, string sha256)
        {
            Name = name ?? string.Empty;
            Size = size;
            Sha256 = sha256 ?? string.Empty;
        }

        public string Name { get; }

        public int Size { get; }

        public string Sha256 { get; }
    }

    /// <summary>
    /// Identifies one BIFF record by substream, id and occurrence, with its offset, payload length,
    /// CONTINUE count, payload hash and category. Location is the only settable member, and Capture
    /// fills it only for cell-kind records.
    /// </summary>
    internal sealed class LegacyRecordFingerprint
    {
        public LegacyRecordFingerprint(int substreamIndex, int streamOffset, ushort recordId, int occurrence,
            int payloadLength, int continuationCount, string payloadSha256, string kind)
        {
            SubstreamIndex = substreamIndex;
            StreamOffset = streamOffset;
            RecordId = recordId;
            Occurrence = occurrence;
            PayloadLength = payloadLength;
            ContinuationCount = continuationCount;
            PayloadSha256 = payloadSha256 ?? string.Empty;
            Kind = kind ?? string.Empty;
        }

        public int SubstreamIndex { get; }

        public int StreamOffset { get; }

        public ushort RecordId { get; }

        public int Occurrence { get; }

        public int PayloadLength { get; }

        public int ContinuationCount { get; }

        public string PayloadSha256 { get; }

        public string Kind { get; }

        public string Location { get; set; } = string.Empty;

        public string Identity
        {
            get { return IdentityOf(SubstreamIndex, RecordId, Occurrence); }
        }

        /// <summary>
        /// Produces text such as "substream2/0x0208#2" from the same three parts Capture counts
        /// with, where occurrence is zero-based per substream and id.
        /// </summary>
        public static string IdentityOf(int substreamIndex, ushort recordId, int occurrence)
        {
            return "substream" + substreamIndex.ToString(CultureInfo.InvariantCulture) + "/0x" + recordId.ToString("X4", CultureInfo.InvariantCulture) + "#" + occurrence.ToString(CultureInfo.InvariantCulture);
        }
    }
}
