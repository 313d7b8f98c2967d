/*
 * Scans a workbook for content a user would not see in the grid and turns the findings into a
 * HiddenContentReport of category, location, message and severity entries. The file-path entry
 * point sends legacy binary workbooks to a separate inspector and opens everything else as a zip
 * package. Read failures become a single info entry rather than an exception.
 * OpenXmlHiddenContentAnalysis does the package reading: it parses workbook.xml, maps sheet
 * relationship ids to worksheet parts, loads each part through the shared part cache, and counts
 * hidden rows, columns, names, drawing objects and special parts by path. The inspector only
 * formats those counts, so the analysis is built before any report text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using TalveVia.Domain.ExcelTools;

namespace TalveVia.Application.ExcelTools
{
    /// <summary>
    /// Holds no state; each Inspect call builds a fresh report, so one instance can be reused.
    /// </summary>
    internal sealed class OpenXmlHiddenContentInspector
    {
        /// <summary>
        /// Convenience overload that cannot be cancelled.
        /// </summary>
        public HiddenContentReport Inspect(string filePath, string displayName = null)
        {
            return Inspect(filePath, displayName, CancellationToken.None);
        }

        public HiddenContentReport Inspect(string filePath, string displayName, CancellationToken cancellationToken)
        {
            // The report root is the display name when one is given, otherwise the file name, e.g.
            // "C:\data\Book1.xlsx" gives "Book1.xlsx"; a null path becomes an empty name instead
            // of throwing here.
            string rootName = string.IsNullOrWhiteSpace(displayName) ? Path.GetFileName(filePath ?? string.Empty) : displayName;
            HiddenContentReport report = new HiddenContentReport(rootName);

            // Legacy binary workbooks are not zip packages, so they never reach ZipFile.OpenRead;
            // cancellation is checked once before the handoff because the legacy inspector takes
            // no token.
            if (WorkbookFileFormatDetector.Detect(filePath) == WorkbookContainerKind.LegacyBiff)
            {
                cancellationToken.ThrowIfCancellationRequested();
                return new LegacyHiddenContentInspector().Inspect(filePath, rootName);
            }

            try
            {
                // The archive and the cache built over it live only inside this using block, so
                // the analysis must finish before the archive is disposed.
                using (ZipArchive archive = ZipFile.OpenRead(filePath))
                {
                    return Inspect(archive,
                        new OpenXmlPartDocumentCache(archive),
                        rootName,
                        cancellationToken);
                }
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is IOException || ex is XmlException || ex is UnauthorizedAccessException)
            {
                // Only zip, I/O, XML and access errors become an info entry on the otherwise empty
                // report; OperationCanceledException and any other exception still reach the
                // caller.
                report.Add("探测范围", rootName, "无法离线读取隐藏内容: " + ex.Message, HiddenContentSeverity.Info);
            }

            // Reached only after the catch above ran; the successful path returns from inside the
            // using block.
            return report;
        }

        internal HiddenContentReport Inspect(ZipArchive archive, OpenXmlPartDocumentCache cache, string displayName)
        {
            return Inspect(archive, cache, displayName, CancellationToken.None);
        }

        /// <summary>
        /// Builds the report from an archive that is already open, so a caller holding its own
        /// archive and cache can reuse parts it has already parsed.
        /// </summary>
        internal HiddenContentReport Inspect(
            ZipArchive archive,
            OpenXmlPartDocumentCache cache,
            string displayName,
            CancellationToken cancellationToken)
        {
            string rootName = string.IsNullOrWhiteSpace(displayName) ? "未命名工作簿" : displayName;
            HiddenContentReport report = new HiddenContentReport(rootName);
            // All package reading, including the cancellation checks, happens here; the steps
            // below only translate counts into entries.
            OpenXmlHiddenContentAnalysis analysis = OpenXmlHiddenContentAnalysis.Create(
                archive, cache, cancellationToken);

                // Without xl/workbook.xml the sheet and name lists stay empty, so this entry
                // explains why no sheet findings follow; the part counts below are still reported.
                if (!analysis.HasWorkbookXml)
                {
                    report.Add("探测范围", rootName,
                        "当前格式不包含可读取的 workbook.xml；二进制工作簿的隐藏状态需要专用解析器。",
                        HiddenContentSeverity.Info);
                }

                foreach (HiddenWorksheetInfo worksheet in analysis.HiddenWorksheets)
                {
                    // A negative cell count marks a hidden worksheet whose XML was not loaded, so
                    // only its part size is shown, e.g. 2,500,000 bytes formats as "2.4 MB".
                    string scale = worksheet.StoredCellCount < 0
                        ? $"工作表部件超过离线扫描阈值，未统计单元格与公式；部件 {FormatBytes(worksheet.UncompressedBytes)}。"
                        : $"存储单元格 {worksheet.StoredCellCount} 个，公式 {worksheet.FormulaCount} 个，部件 {FormatBytes(worksheet.UncompressedBytes)}。";
                    report.Add("隐藏工作表", worksheet.Name,
                        $"{(worksheet.IsVeryHidden ? "VeryHidden" : "Hidden")} 工作表；{scale}",
                        HiddenContentSeverity.Warning);
                }
                // Grid items exist for every loaded worksheet, hidden or not, so only sheets with
                // at least one hidden row or hidden column range are reported.
                foreach (WorksheetHiddenGridInfo grid in analysis.WorksheetGridItems.Where(item => item.HiddenRowCount > 0 || item.HiddenColumnRangeCount > 0))
                {
                    report.Add("隐藏行列", grid.Name,
                        $"隐藏行 {grid.HiddenRowCount} 个，隐藏列区间 {grid.HiddenColumnRangeCount} 个；隐藏行内存储单元格 {grid.HiddenRowCellCount} 个、公式 {grid.HiddenRowFormulaCount} 个。",
                        HiddenContentSeverity.Info);
                }
                // Hidden defined names are counted across the whole workbook part, so the location
                // is that part rather than a sheet.
                if (analysis.HiddenDefinedNameCount > 0)
                {
                    report.Add("隐藏名称", "xl/workbook.xml", $"检测到 {analysis.HiddenDefinedNameCount} 个隐藏定义名称；是否可删除仍需结合公式消费者判断。", HiddenContentSeverity.Warning);
                }
                // Each summary is added only for a positive count; hidden objects, comments and
                // embedded objects take the default warning severity, while Custom XML and
                // connections pass info explicitly.
                AddPartSummary(report, "隐藏对象", "绘图/VML", analysis.HiddenDrawingObjectCount, "个显式隐藏对象");
                AddPartSummary(report, "批注与备注", "工作簿", analysis.CommentPartCount, "个批注或线程批注部件");
                AddPartSummary(report, "嵌入对象", "工作簿", analysis.EmbeddedObjectPartCount, "个 OLE/嵌入对象部件");
                AddPartSummary(report, "Custom XML", "工作簿", analysis.CustomXmlPartCount, "个 Custom XML 部件", HiddenContentSeverity.Info);
                AddPartSummary(report, "外部连接", "工作簿", analysis.ConnectionPartCount, "个连接定义部件", HiddenContentSeverity.Info);
                // VBA presence is a yes/no check on one exact part path.
                if (analysis.HasVbaProject)
                {
                    report.Add("VBA", "xl/vbaProject.bin", "工作簿包含 VBA 项目；离线诊断只确认部件存在，不解释宏语义。", HiddenContentSeverity.Info);
                }

            return report;
        }

        /// <summary>
        /// Zero or negative counts add nothing; the message is the count immediately followed by
        /// the suffix.
        /// </summary>
        private static void AddPartSummary(HiddenContentReport report, string category, string location, int count, string suffix, HiddenContentSeverity severity = HiddenContentSeverity.Warning)
        {
            if (count > 0)
            {
                report.Add(category, location, $"检测到 {count}{suffix}。", severity);
            }
        }

        /// <summary>
        /// Uses 1024-based units with one decimal: 512 gives "512 B", 1536 gives "1.5 KB",
        /// 3,145,728 gives "3.0 MB"; the decimal separator follows the current culture.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1024 * 1024) return (bytes / 1024d).ToString("0.0") + " KB";
            return (bytes / 1024d / 1024d).ToString("0.0") + " MB";
        }

    }

    /// <summary>
    /// Holds the counts gathered from one package; only Create sets them, and the list properties
    /// start empty, so a package without a workbook part still yields usable empty lists.
    /// </summary>
    internal sealed class OpenXmlHiddenContentAnalysis
    {
        private static readonly XNamespace Spreadsheet = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private static readonly XNamespace PackageRelationships = "http://schemas.openxmlformats.org/package/2006/relationships";

        public bool HasWorkbookXml { get; private set; }
        public IReadOnlyList<HiddenWorksheetInfo> HiddenWorksheets { get; private set; } = new List<HiddenWorksheetInfo>().AsReadOnly();
        public IReadOnlyList<WorksheetHiddenGridInfo> WorksheetGridItems { get; private set; } = new List<WorksheetHiddenGridInfo>().AsReadOnly();
        public int HiddenDefinedNameCount { get; private set; }
        public int HiddenDrawingObjectCount { get; private set; }
        public int CommentPartCount { get; private set; }
        public int EmbeddedObjectPartCount { get; private set; }
        public int CustomXmlPartCount { get; private set; }
        public int ConnectionPartCount { get; private set; }
        public bool HasVbaProject { get; private set; }

        public static OpenXmlHiddenContentAnalysis Create(ZipArchive archive)
        {
            return Create(archive, null);
        }

        internal static OpenXmlHiddenContentAnalysis Create(
            ZipArchive archive,
            OpenXmlPartDocumentCache cache)
        {
            return Create(archive, cache, CancellationToken.None);
        }

        /// <summary>
        /// Reads the workbook part first, then each related worksheet, then counts drawing,
        /// comment, embedding, Custom XML, connection and VBA parts over all archive entries.
        /// Errors in one worksheet are skipped for that sheet, but errors from loading workbook.xml
        /// or its relationships are not caught here.
        /// </summary>
        internal static OpenXmlHiddenContentAnalysis Create(
            ZipArchive archive,
            OpenXmlPartDocumentCache cache,
            CancellationToken cancellationToken)
        {
            OpenXmlHiddenContentAnalysis analysis = new OpenXmlHiddenContentAnalysis();

            ZipArchiveEntry workbook = OpenXmlPackageRepairPlanner.FindEntry(archive, "xl/workbook.xml");
            if (workbook != null)
            {
                analysis.HasWorkbookXml = true;
                XDocument document = OpenXmlPackageRepairPlanner.LoadCached(workbook, cache);
                // A defined name counts only when its hidden attribute is "1" or "true" in any
                // case; a missing attribute counts as visible.
                analysis.HiddenDefinedNameCount = document.Descendants(Spreadsheet + "definedName")
                    .Count(item => IsTrue((string)item.Attribute("hidden")));
                // Maps relationship id to resolved worksheet path; a sheet whose id has no
                // worksheet relationship is skipped below.
                Dictionary<string, string> targets = ReadWorksheetTargets(
                    archive, cache, cancellationToken);
                List<HiddenWorksheetInfo> hiddenWorksheets = new List<HiddenWorksheetInfo>();
                List<WorksheetHiddenGridInfo> gridItems = new List<WorksheetHiddenGridInfo>();
                List<XElement> sheets = document.Descendants(Spreadsheet + "sheet").ToList();
                for (int sheetIndex = 0; sheetIndex < sheets.Count; sheetIndex++)
                {
                    // Checks cancellation at indexes 0, 256, 512 and so on, keeping the check
                    // cheap for workbooks with many sheets.
                    if ((sheetIndex & 255) == 0) cancellationToken.ThrowIfCancellationRequested();
                    XElement sheet = sheets[sheetIndex];
                    string name = (string)sheet.Attribute("name") ?? string.Empty;
                    // The relationship id is matched by local name "id" in any namespace, taking
                    // the first such attribute.
                    string relationshipId = (string)sheet.Attributes().FirstOrDefault(attribute => attribute.Name.LocalName == "id") ?? string.Empty;
                    if (!targets.TryGetValue(relationshipId, out string target)) continue;
                    ZipArchiveEntry part = OpenXmlPackageRepairPlanner.FindEntry(archive, target);
                    // A sheet whose target part is missing from the archive is left out of both
                    // lists.
                    if (part == null) continue;
                    string state = (string)sheet.Attribute("state") ?? string.Empty;
                    // State is compared ignoring case; any other value, or none, means the sheet
                    // is not hidden, but its rows and columns are still scanned.
                    bool worksheetHidden = string.Equals(state, "hidden", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(state, "veryHidden", StringComparison.OrdinalIgnoreCase);
                    XDocument worksheet;
                    // A worksheet that throws while loading is skipped entirely, so it appears in
                    // neither the hidden-sheet list nor the grid list.
                    try { worksheet = OpenXmlPackageRepairPlanner.LoadCached(part, cache); }
                    catch { continue; }
                    // A null document leaves the cells uncounted; a hidden sheet is still listed
                    // with -1 counts, so the inspector reports only its uncompressed size taken
                    // from the zip entry.
                    if (worksheet == null)
                    {
                        if (worksheetHidden)
                        {
                            hiddenWorksheets.Add(new HiddenWorksheetInfo(
                                name,
                                target,
                                string.Equals(state, "veryHidden", StringComparison.OrdinalIgnoreCase),
                                -1,
                                -1,
                                part.Length));
                        }
                        continue;
                    }
                    // A row is hidden when its hidden attribute is true; its stored cells and
                    // formulas are then counted from its c and f descendants.
                    List<XElement> hiddenRows = worksheet.Descendants(Spreadsheet + "row")
                        .Where(item => IsTrue((string)item.Attribute("hidden"))).ToList();
                    // Each col element covers a min–max range, so this figure counts hidden
                    // ranges, not columns: one col with min 2 and max 5 adds 1.
                    WorksheetHiddenGridInfo grid = new WorksheetHiddenGridInfo(
                        name,
                        target,
                        hiddenRows.Count,
                        worksheet.Descendants(Spreadsheet + "col").Count(item => IsTrue((string)item.Attribute("hidden"))),
                        hiddenRows.Sum(item => item.Descendants(Spreadsheet + "c").Count()),
                        hiddenRows.Sum(item => item.Descendants(Spreadsheet + "f").Count()));
                    gridItems.Add(grid);
                    // Hidden sheets also get whole-sheet totals of every stored c and f element.
                    if (worksheetHidden)
                    {
                        hiddenWorksheets.Add(new HiddenWorksheetInfo(
                            name,
                            target,
                            string.Equals(state, "veryHidden", StringComparison.OrdinalIgnoreCase),
                            worksheet.Descendants(Spreadsheet + "c").Count(),
                            worksheet.Descendants(Spreadsheet + "f").Count(),
                            part.Length));
                    }
                }
                analysis.HiddenWorksheets = hiddenWorksheets.AsReadOnly();
                analysis.WorksheetGridItems = gridItems.AsReadOnly();
            }

            // These counts run even without a workbook part, matching entries by normalized path,
            // so every matching part counts whether or not any relationship points to it.
            analysis.HiddenDrawingObjectCount = CountHiddenDrawingObjects(
                archive, cache, cancellationToken);
            // The "xl/comments" prefix has no slash, so it matches numbered parts such as
            // xl/comments1.xml; threaded comments are matched as a folder.
            analysis.CommentPartCount = archive.Entries.Count(item =>
                OpenXmlPackageRepairPlanner.Normalize(item.FullName).StartsWith("xl/comments", StringComparison.OrdinalIgnoreCase)
                || OpenXmlPackageRepairPlanner.Normalize(item.FullName).StartsWith("xl/threadedComments/", StringComparison.OrdinalIgnoreCase));
            analysis.EmbeddedObjectPartCount = archive.Entries.Count(item =>
                OpenXmlPackageRepairPlanner.Normalize(item.FullName).StartsWith("xl/embeddings/", StringComparison.OrdinalIgnoreCase)
                || OpenXmlPackageRepairPlanner.Normalize(item.FullName).StartsWith("xl/activeX/", StringComparison.OrdinalIgnoreCase));
            analysis.CustomXmlPartCount = archive.Entries.Count(item =>
                OpenXmlPackageRepairPlanner.Normalize(item.FullName).StartsWith("customXml/", StringComparison.OrdinalIgnoreCase));
            analysis.ConnectionPartCount = archive.Entries.Count(item =>
                string.Equals(OpenXmlPackageRepairPlanner.Normalize(item.FullName), "xl/connections.xml", StringComparison.OrdinalIgnoreCase));
            // True when an entry normalizes to exactly xl/vbaProject.bin, ignoring case.
            analysis.HasVbaProject = archive.Entries.Any(item =>
                string.Equals(OpenXmlPackageRepairPlanner.Normalize(item.FullName), "xl/vbaProject.bin", StringComparison.OrdinalIgnoreCase));

            return analysis;
        }

        /// <summary>
        /// Returns an ordinal-keyed map from relationship Id to worksheet path, empty when the
        /// workbook relationships part is absent; only relationships whose Type ends in
        /// "/worksheet" are kept, and a repeated Id keeps the last target.
        /// </summary>
        private static Dictionary<string, string> ReadWorksheetTargets(
            ZipArchive archive,
            OpenXmlPartDocumentCache cache,
            CancellationToken cancellationToken)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.Ordinal);
            ZipArchiveEntry relationships = OpenXmlPackageRepairPlanner.FindEntry(archive, "xl/_rels/workbook.xml.rels");
            if (relationships == null) return result;
            List<XElement> relationshipItems = OpenXmlPackageRepairPlanner.LoadCached(
                relationships, cache).Descendants(PackageRelationships + "Relationship").ToList();
            for (int index = 0; index < relationshipItems.Count; index++)
            {
                if ((index & 255) == 0) cancellationToken.ThrowIfCancellationRequested();
                XElement item = relationshipItems[index];
                if (((string)item.Attribute("Type") ?? string.Empty).EndsWith("/worksheet", StringComparison.OrdinalIgnoreCase))
                {
                    string id = (string)item.Attribute("Id") ?? string.Empty;
                    // Targets are resolved against xl/workbook.xml, the part that owns these
                    // relationships.
                    result[id] = OpenXmlPackageRepairPlanner.ResolveTarget("xl/workbook.xml", (string)item.Attribute("Target") ?? string.Empty);
                }
            }
            return result;
        }

        /// <summary>
        /// Sums hidden elements across every .xml or .vml part under xl/drawings/; an element
        /// counts when its hidden attribute is true or its style contains "visibility:hidden" or
        /// "display:none" as a case-insensitive substring, and a part that fails to load adds
        /// nothing.
        /// </summary>
        private static int CountHiddenDrawingObjects(
            ZipArchive archive,
            OpenXmlPartDocumentCache cache,
            CancellationToken cancellationToken)
        {
            int result = 0;
            // The folder test uses the normalized name, while the extension test uses the raw
            // entry name.
            List<ZipArchiveEntry> drawings = archive.Entries.Where(item =>
                OpenXmlPackageRepairPlanner.Normalize(item.FullName).StartsWith("xl/drawings/", StringComparison.OrdinalIgnoreCase)
                && (item.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
                    || item.FullName.EndsWith(".vml", StringComparison.OrdinalIgnoreCase))).ToList();
            for (int index = 0; index < drawings.Count; index++)
            {
                if ((index & 255) == 0) cancellationToken.ThrowIfCancellationRequested();
                ZipArchiveEntry drawing = drawings[index];
                try
                {
                    XDocument document = OpenXmlPackageRepairPlanner.LoadCached(drawing, cache);
                    result += document.Descendants().Count(item =>
                        IsTrue((string)item.Attribute("hidden"))
                        || ((string)item.Attribute("style") ?? string.Empty).IndexOf("visibility:hidden", StringComparison.OrdinalIgnoreCase) >= 0
                        || ((string)item.Attribute("style") ?? string.Empty).IndexOf("display:none", StringComparison.OrdinalIgnoreCase) >= 0);
                }
                catch
                {
                    // 损坏的绘图部件不得中断隐藏内容扫描。
                }
            }
            return result;
        }

        /// <summary>
        /// Accepts "1" or "true" in any case; null, "0", "false" and every other value are false.
        /// </summary>
        private static bool IsTrue(string value)
        {
            return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Describes one hidden sheet; StoredCellCount and FormulaCount are -1 when the sheet XML was
    /// not loaded, and UncompressedBytes is the zip entry's uncompressed length.
    /// </summary>
    internal sealed class HiddenWorksheetInfo
    {
        public HiddenWorksheetInfo(string name, string partName, bool isVeryHidden, int storedCellCount, int formulaCount, long uncompressedBytes)
        {
            Name = name;
            PartName = partName;
            IsVeryHidden = isVeryHidden;
            StoredCellCount = storedCellCount;
            FormulaCount = formulaCount;
            UncompressedBytes = uncompressedBytes;
        }

        public string Name { get; }
        public string PartName { get; }
        public bool IsVeryHidden { get; }
        public int StoredCellCount { get; }
        public int FormulaCount { get; }
        public long UncompressedBytes { get; }
    }

    /// <summary>
    /// Per-sheet hidden row and column figures, built for every loaded worksheet whether or not the
    /// sheet itself is hidden.
    /// </summary>
    internal sealed class WorksheetHiddenGridInfo
    {
        public WorksheetHiddenGridInfo(string name, string partName, int hiddenRowCount, int hiddenColumnRangeCount, int hiddenRowCellCount, int hiddenRowFormulaCount)
        {
            Name = name;
            PartName = partName;
            HiddenRowCount = hiddenRowCount;
            HiddenColumnRangeCount = hiddenColumnRangeCount;
            HiddenRowCellCount = hiddenRowCellCount;
            HiddenRowFormulaCount = hiddenRowFormulaCount;
        }

        public string Name { get; }
        public string PartName { get; }
        public int HiddenRowCount { get; }
        public int HiddenColumnRangeCount { get; }
        public int HiddenRowCellCount { get; }
        public int HiddenRowFormulaCount { get; }
    }
}
