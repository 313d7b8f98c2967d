/*
 * Measures how an OOXML spreadsheet package's bytes divide among its zip entries, grouping each
 * file entry into a display category and tagging it with the sheets that reach it. The path entry
 * point sends legacy BIFF files to LegacyWorkbookSizeAnalyzer, opens everything else as a zip, and
 * turns read failures into an unavailable result. The archive overload first maps every .rels part
 * to its targets, then walks breadth-first from each sheet named in xl/workbook.xml to collect
 * owners, and finally builds one record per entry and sums them per category. Every part name
 * passes through NormalizePartName, and lookups ignore case, so relationship targets and zip entry
 * names meet on the same keys.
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
    internal sealed class OpenXmlPackageSizeAnalyzer
    {
        /// <summary>
        /// SpreadsheetML main namespace, used to find the sheet elements in xl/workbook.xml.
        /// </summary>
        private static readonly XNamespace SpreadsheetNamespace = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        /// <summary>
        /// Namespace of the r:id attribute on a sheet element, which names the workbook
        /// relationship pointing at the sheet part.
        /// </summary>
        private static readonly XNamespace OfficeRelationshipNamespace = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private static readonly XNamespace PackageRelationshipNamespace = "http://schemas.openxmlformats.org/package/2006/relationships";

        public WorkbookSizeAnalysis Analyze(string filePath)
        {
            return Analyze(filePath, CancellationToken.None);
        }

        /// <summary>
        /// A null, empty or missing path gives an unavailable result with zero bytes; otherwise the
        /// byte total is the file length on disk. OperationCanceledException is not caught, so
        /// cancellation reaches the caller.
        /// </summary>
        public WorkbookSizeAnalysis Analyze(string filePath, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                return WorkbookSizeAnalysis.Unavailable(0L, "找不到用于体积分析的工作簿快照。");
            }

            long totalBytes = new FileInfo(filePath).Length;
            // The format is detected before any zip opening, so BIFF files reach the legacy
            // analyzer rather than the InvalidDataException branch.
            var format = WorkbookFileFormatDetector.Detect(filePath);
            if (format == WorkbookContainerKind.LegacyBiff)
            {
                return LegacySizeAnalyze(filePath, cancellationToken);
            }

            try
            {
                // The archive is disposed when this block exits, so everything the result needs is
                // read from the entries inside it.
                using (var archive = ZipFile.OpenRead(filePath))
                {
                    return Analyze(archive, totalBytes, cancellationToken);
                }
            }
            catch (InvalidDataException)
            {
                return WorkbookSizeAnalysis.Unavailable(totalBytes, "当前文件不是可读取的 OOXML 包；旧版、加密或损坏的工作簿暂不支持组成部分分析。");
            }
            catch (XmlException exception)
            {
                return WorkbookSizeAnalysis.Unavailable(totalBytes, "工作簿包结构无法解析: " + exception.Message);
            }
            catch (IOException exception)
            {
                return WorkbookSizeAnalysis.Unavailable(totalBytes, "无法读取工作簿快照: " + exception.Message);
            }
            catch (UnauthorizedAccessException exception)
            {
                return WorkbookSizeAnalysis.Unavailable(totalBytes, "无法访问工作簿快照: " + exception.Message);
            }
        }

        internal WorkbookSizeAnalysis Analyze(ZipArchive archive, long totalBytes)
        {
            return Analyze(archive, totalBytes, CancellationToken.None);
        }

        /// <summary>
        /// Owners are built first because CreatePart looks up each part name in that map. Entries
        /// with an empty Name are directory entries, so only files become parts. The package total
        /// is the sum of compressed entry sizes; zip headers and the central directory are not
        /// included, so it is normally below totalBytes.
        /// </summary>
        internal WorkbookSizeAnalysis Analyze(ZipArchive archive, long totalBytes, CancellationToken cancellationToken)
        {
            var owners = BuildPartOwners(archive, cancellationToken);
            var parts = new List<WorkbookPackagePart>();
            var entries = archive.Entries.Where(entry => !string.IsNullOrEmpty(entry.Name)).ToList();
            for (int i = 0; i < entries.Count; i++)
            {
                // The token is polled at i = 0, 4096, 8192 and so on, once per 4096 entries.
                if ((i & 4095) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }

                parts.Add(CreatePart(entries[i], owners));
            }
            // Categories and the parts inside each one are sorted by compressed bytes, largest
            // first.
            var categories = parts
                .GroupBy(part => part.Category)
                .Select(group => new WorkbookSizeCategory(
                    group.Key,
                    group.Sum(part => part.CompressedBytes),
                    group.Sum(part => part.UncompressedBytes),
                    group.OrderByDescending(part => part.CompressedBytes)))
                .OrderByDescending(category => category.CompressedBytes)
                .ToList();

            return new WorkbookSizeAnalysis(
                totalBytes,
                parts.Sum(part => part.CompressedBytes),
                true,
                string.Empty,
                categories);
        }

        /// <summary>
        /// A part reached from several sheets lists their names sorted and joined with '、'; a part
        /// no sheet reaches gets an empty owner text.
        /// </summary>
        private static WorkbookPackagePart CreatePart(ZipArchiveEntry entry, IDictionary<string, HashSet<string>> owners)
        {
            string partName = NormalizePartName(entry.FullName);
            HashSet<string> sheetOwners;
            string ownerText = owners.TryGetValue(partName, out sheetOwners)
                ? string.Join("、", sheetOwners.OrderBy(name => name))
                : string.Empty;
            return new WorkbookPackagePart(
                partName,
                Classify(partName),
                ownerText,
                entry.CompressedLength,
                entry.Length);
        }

        /// <summary>
        /// Returns an empty map when xl/workbook.xml is absent. Example: a sheet with name="Sales"
        /// and r:id="rId1", where workbook.xml.rels maps rId1 to worksheets/sheet1.xml, resolves to
        /// xl/worksheets/sheet1.xml, and every part reachable from that part gets the owner Sales.
        /// </summary>
        private static IDictionary<string, HashSet<string>> BuildPartOwners(ZipArchive archive, CancellationToken cancellationToken)
        {
            var owners = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            var relationships = ReadRelationships(archive, cancellationToken);
            var workbookEntry = FindEntry(archive, "xl/workbook.xml");
            if (workbookEntry == null)
            {
                return owners;
            }

            XDocument workbook;
            using (var stream = workbookEntry.Open())
            {
                workbook = XDocument.Load(stream);
            }

            // Without workbook relationships the map is empty, so every sheet is skipped and no
            // owners are recorded.
            var workbookRelationships = relationships.ContainsKey("xl/workbook.xml")
                ? relationships["xl/workbook.xml"]
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var sheetElements = workbook.Descendants(SpreadsheetNamespace + "sheet").ToList();
            for (int i = 0; i < sheetElements.Count; i++)
            {
                if ((i & 1023) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }

                var sheet = sheetElements[i];
                string sheetName = (string)sheet.Attribute("name") ?? string.Empty;
                string relId = (string)sheet.Attribute(OfficeRelationshipNamespace + "id") ?? string.Empty;
                string rootPart;
                // Sheets that have no name, or whose r:id has no internal relationship, are
                // skipped.
                if (string.IsNullOrEmpty(sheetName) ||
                    !workbookRelationships.TryGetValue(relId, out rootPart))
                {
                    continue;
                }

                AttributeOwner(owners, relationships, rootPart, sheetName, cancellationToken);
            }

            return owners;
        }

        /// <summary>
        /// Walks breadth-first from rootPart over the relationship map and adds owner to every part
        /// it reaches, the root included. The visited set stops cycles within one walk. A part
        /// reached from two sheets collects both names. A target with no relationships of its own
        /// ends its branch.
        /// </summary>
        private static void AttributeOwner(
            IDictionary<string, HashSet<string>> owners,
            IDictionary<string, Dictionary<string, string>> relationships,
            string rootPart,
            string owner,
            CancellationToken cancellationToken)
        {
            var queue = new Queue<string>();
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int iteration = 0;
            queue.Enqueue(rootPart);
            while (queue.Count > 0)
            {
                // The counter is tested before it is incremented, so the first dequeue polls the
                // token, and after that every 1024th does.
                if ((iteration++ & 1023) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }

                string part = queue.Dequeue();
                // Targets are enqueued without checking visited, so duplicates are dropped here.
                if (!visited.Add(part))
                {
                    continue;
                }

                HashSet<string> partOwners;
                if (!owners.TryGetValue(part, out partOwners))
                {
                    // This set uses the default case-sensitive comparer, so sheet names that
                    // differ only in case stay separate.
                    partOwners = new HashSet<string>();
                    owners[part] = partOwners;
                }
                partOwners.Add(owner);

                Dictionary<string, string> partRelationships;
                if (!relationships.TryGetValue(part, out partRelationships))
                {
                    continue;
                }

                foreach (var target in partRelationships.Values)
                {
                    queue.Enqueue(target);
                }
            }
        }

        /// <summary>
        /// Maps each source part to a dictionary from relationship Id to resolved target. The
        /// package-level _rels/.rels maps to the empty-string source. A .rels entry outside a _rels
        /// folder is ignored. Within one part, a repeated Id keeps its last target.
        /// </summary>
        private static IDictionary<string, Dictionary<string, string>> ReadRelationships(
            ZipArchive archive,
            CancellationToken cancellationToken)
        {
            var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            var entries = archive.Entries
                .Where(item => item.FullName.EndsWith(".rels", StringComparison.OrdinalIgnoreCase))
                .ToList();
            for (int index = 0; index < entries.Count; index++)
            {
                if ((index & 255) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }

                var entry = entries[index];
                string sourcePart = GetRelationshipSourcePart(entry.FullName);
                if (sourcePart == null)
                {
                    continue;
                }

                XDocument document;
                using (var stream = entry.Open())
                {
                    document = XDocument.Load(stream);
                }

                var targets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var relationship in document.Descendants(PackageRelationshipNamespace + "Relationship"))
                {
                    // External targets point outside the zip, so they are never graph nodes.
                    if (string.Equals((string)relationship.Attribute("TargetMode"), "External", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    string id = (string)relationship.Attribute("Id") ?? string.Empty;
                    string target = (string)relationship.Attribute("Target") ?? string.Empty;
                    if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(target))
                    {
                        targets[id] = ResolveTarget(sourcePart, target);
                    }
                }

                result[sourcePart] = targets;
            }

            return result;
        }

        /// <summary>
        /// Returns an empty string for the package rels and null for names that are not
        /// relationship parts. Example: for xl/worksheets/_rels/sheet1.xml.rels the match is at
        /// index 13, the prefix is xl/worksheets/ and the name is sheet1.xml, giving
        /// xl/worksheets/sheet1.xml. A top-level _rels/foo.rels has no leading slash before _rels,
        /// so it yields null.
        /// </summary>
        private static string GetRelationshipSourcePart(string relationshipPart)
        {
            string normalized = NormalizePartName(relationshipPart);
            if (string.Equals(normalized, "_rels/.rels", StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            int index = normalized.LastIndexOf("/_rels/", StringComparison.OrdinalIgnoreCase);
            if (index < 0 || !normalized.EndsWith(".rels", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            string prefix = normalized.Substring(0, index + 1);
            string name = normalized.Substring(index + "/_rels/".Length, normalized.Length - index - "/_rels/".Length - ".rels".Length);
            return prefix + name;
        }

        /// <summary>
        /// Backslashes and percent escapes are normalized first. A target beginning with '/' is
        /// package-absolute; any other target is relative to the source part's folder. Example:
        /// source xl/worksheets/sheet1.xml with target ../drawings/drawing1.xml gives
        /// xl/drawings/drawing1.xml. The package source is empty and has no folder.
        /// </summary>
        private static string ResolveTarget(string sourcePart, string target)
        {
            string decodedTarget = Uri.UnescapeDataString(target.Replace('\\', '/'));
            string baseDirectory = string.Empty;
            int slash = sourcePart.LastIndexOf('/');
            if (slash >= 0)
            {
                baseDirectory = sourcePart.Substring(0, slash + 1);
            }

            return NormalizePartName(decodedTarget.StartsWith("/", StringComparison.Ordinal)
                ? decodedTarget
                : baseDirectory + decodedTarget);
        }

        /// <summary>
        /// Null yields an empty string. Empty and '.' segments are dropped, and each '..' removes
        /// the previous segment; a '..' at the root is ignored. Example:
        /// /xl//./charts/../media/image1.png becomes xl/media/image1.png.
        /// </summary>
        private static string NormalizePartName(string value)
        {
            var parts = new List<string>();
            foreach (var part in (value ?? string.Empty).Replace('\\', '/').TrimStart('/').Split(new[] { '/' }))
            {
                if (part == "..")
                {
                    if (parts.Count > 0)
                    {
                        parts.RemoveAt(parts.Count - 1);
                    }
                }
                else if (!string.IsNullOrEmpty(part) && part != ".")
                {
                    parts.Add(part);
                }
            }
            return string.Join("/", parts);
        }

        /// <summary>
        /// Scans every entry in turn; if names repeat, the first match wins.
        /// </summary>
        private static ZipArchiveEntry FindEntry(ZipArchive archive, string partName)
        {
            return archive.Entries.FirstOrDefault(entry =>
                string.Equals(NormalizePartName(entry.FullName), partName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Runs outside the try in Analyze, so exceptions from the legacy analyzer reach the caller
        /// unmapped; the token is checked only once.
        /// </summary>
        private static WorkbookSizeAnalysis LegacySizeAnalyze(string filePath, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return new LegacyWorkbookSizeAnalyzer().Analyze(filePath);
        }

        /// <summary>
        /// The leading '/' lets root-level names match segment tests, and lowercasing makes the
        /// tests ignore case. The first matching rule wins. For example,
        /// xl/worksheets/_rels/sheet1.xml.rels counts as sheet data, and
        /// xl/drawings/_rels/drawing1.xml.rels counts as charts and drawings.
        /// </summary>
        private static string Classify(string partName)
        {
            string value = "/" + partName.ToLowerInvariant();
            if (value.Contains("/xl/worksheets/")) return "工作表数据";
            if (value.Contains("/xl/media/")) return "图片媒体";
            if (value.Contains("/xl/pivotcache/")) return "数据透视缓存";
            if (value.Contains("/xl/embeddings/") || value.Contains("/xl/activex/")) return "嵌入对象/控件";
            if (value.Contains("/xl/charts/") || value.Contains("/xl/drawings/") || value.Contains("/xl/chartsheets/")) return "图表与绘图";
            if (value.EndsWith("/xl/sharedstrings.xml")) return "共享字符串";
            if (value.EndsWith("/xl/styles.xml") || value.Contains("/xl/theme/")) return "样式与主题";
            // '/comments' has no trailing slash, so it also matches files such as
            // xl/comments1.xml.
            if (value.Contains("/comments") || value.Contains("/threadedcomments/") || value.Contains("/persons/")) return "批注与讨论";
            if (value.Contains("/xl/externallinks/")) return "外部链接";
            if (value.Contains("/xl/model/") || value.Contains("/xl/powerpivot/")) return "数据模型";
            if (value.Contains("/connections") || value.Contains("/querytables/") || value.Contains("/xl/tables/")) return "查询、连接与表";
            if (value.EndsWith("/xl/vbaproject.bin") || value.Contains("/xl/macrosheets/")) return "VBA 与宏";
            if (value.StartsWith("/docprops/") || value.Contains("/customxml/")) return "文档元数据";
            if (value.StartsWith("/xl/") || value.StartsWith("/_rels/") || value.EndsWith("[content_types].xml")) return "工作簿结构";
            return "其他";
        }
    }
}
