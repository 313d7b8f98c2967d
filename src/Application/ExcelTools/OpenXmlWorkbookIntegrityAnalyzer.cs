/*
 * Diagnoses a workbook file for damage by reading it directly, without starting a spreadsheet
 * program. It checks in order that the file exists and can be opened, then reads the first eight
 * bytes. An OLE compound file is handed to the legacy analyzer or reported as encrypted or
 * unrecognised. Anything else is opened as a ZIP package, and a series of package-, XML-, style-
 * and sheet-level checks add their findings to one shared issue list. One part-document cache is
 * shared by those checks and is read afterwards to build the coverage report, so the checks must
 * run before the coverage is built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using TalveVia.Domain.ExcelTools;

namespace TalveVia.Application.ExcelTools
{
    /// <summary>
    /// 直接解析 OOXML ZIP 包，检查常见损坏模式，不启动 Excel 或 WPS。
    /// </summary>
    public sealed class OpenXmlWorkbookIntegrityAnalyzer
    {
        /// <summary>
        /// One gibibyte (1,073,741,824 bytes), the limit for the summed uncompressed size of all
        /// entries. FormatBytes also switches from MB to GB output at this same value.
        /// </summary>
        private const long LargeUncompressedPackageBytes = 1024L * 1024L * 1024L;
        /// <summary>
        /// 100 MiB per XML part. Parts above this are reported as LARGE_XML_PART and are not loaded
        /// in the main loop. The styles checks and the dxfId scan also skip parts above this size.
        /// </summary>
        private const long LargeXmlPartBytes = 100L * 1024L * 1024L;
        /// <summary>
        /// Relationship elements are matched only in this namespace, so relationship files written
        /// in another namespace yield no relationships to check.
        /// </summary>
        private static readonly XNamespace PackageRelationships = "http://schemas.openxmlformats.org/package/2006/relationships";
        /// <summary>
        /// sheet, definedName, dimension, c and dataValidation are matched by full name in this
        /// namespace. The advanced style checks match by local name instead.
        /// </summary>
        private static readonly XNamespace Spreadsheet = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        /// <summary>
        /// Each literal is searched as a case-insensitive substring of a defined name's text, so
        /// "Sheet1!#REF!$A$1" counts as broken because it contains "#REF!".
        /// </summary>
        private static readonly string[] DefinedNameErrorLiterals = new string[]
        {
            "#REF!",
            "#N/A",
            "#VALUE!",
            "#NAME?",
            "#DIV/0!",
            "#NULL!",
            "#NUM!"
        };
        /// <summary>
        /// Matches a bracketed run of digits such as "[1]", the index form an external workbook
        /// takes inside a formula. It is used together with a "#REF!" test to spot data validation
        /// sources that point into a lost external workbook.
        /// </summary>
        private static readonly Regex ExternalReferencePattern = new Regex(
            @"\[[0-9]+\]",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Runs the full analysis with no way to cancel it.
        /// </summary>
        public WorkbookIntegrityAnalysis Analyze(string filePath)
        {
            return Analyze(filePath, System.Threading.CancellationToken.None);
        }

        /// <summary>
        /// Each early exit returns a result whose flag is false, holding one Failed or Partial
        /// coverage row and the single issue that explains why the package could not be examined.
        /// Cancellation is not caught here and reaches the caller as an OperationCanceledException.
        /// </summary>
        public WorkbookIntegrityAnalysis Analyze(string filePath, System.Threading.CancellationToken cancellationToken)
        {
            var issues = new List<WorkbookIntegrityIssue>();
            cancellationToken.ThrowIfCancellationRequested();
            // A null, blank or missing path all lead to the same result. The raw path, which may
            // be null, becomes the issue location.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                Add(issues, "FILE_NOT_FOUND", "文件访问", DiagnosticSeverity.Critical, filePath,
                    "找不到目标文件。", "确认文件路径、网络位置和访问权限后重新诊断。");
                return new WorkbookIntegrityAnalysis(false, "文件不可访问", issues, new[]
                {
                    new WorkbookCoverageResult("PackageRead", WorkbookCoverageStatus.Failed, "文件不存在", string.Empty)
                });
            }

            // A single Read may return fewer than eight bytes for a short file. The unfilled bytes
            // stay zero, so the signature test fails and the file goes on to the ZIP path.
            var header = new byte[8];
            try
            {
                // Sharing ReadWrite and Delete lets the header be read while another process holds
                // the file open for writing.
                using (var fileStream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    fileStream.Read(header, 0, header.Length);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Add(issues, "FILE_READ_FAILED", "文件访问", DiagnosticSeverity.Critical, filePath,
                    "无法读取文件: " + ex.Message, "复制到本地可写目录、解除占用或补充读取权限后重试。");
                return new WorkbookIntegrityAnalysis(false, "文件不可读取", issues, new[]
                {
                    new WorkbookCoverageResult("PackageRead", WorkbookCoverageStatus.Failed, "文件访问失败", string.Empty)
                });
            }

            // Tests the eight-byte OLE compound file signature. A match means the content is not a
            // ZIP package, whatever the file's extension says.
            if (IsCompoundFile(header))
            {
                // The detector opens the compound file again to tell the kinds apart. Only
                // LegacyBiff leads to further content checks.
                switch (WorkbookFileFormatDetector.DetectCompoundFile(filePath))
                {
                    case WorkbookContainerKind.LegacyBiff:
                        cancellationToken.ThrowIfCancellationRequested();
                        // The legacy analyzer's result is returned unchanged, so none of the OOXML
                        // checks below run for BIFF workbooks.
                        return new LegacyWorkbookIntegrityAnalyzer().Analyze(filePath, cancellationToken);
                    case WorkbookContainerKind.EncryptedLegacyOle:
                        // Reported as Critical because the FILEPASS record means the record
                        // streams cannot be read without decryption.
                        Add(issues, "ENCRYPTED_WORKBOOK", "文件格式", DiagnosticSeverity.Critical, Path.GetFileName(filePath),
                            "工作簿已加密（记录流含 FILEPASS），无法离线读取内容。",
                            "本功能不绕过文件加密。请由文件所有者先解密副本，再使用本功能诊断和修复。");
                        return new WorkbookIntegrityAnalysis(false, "加密的 OLE 工作簿", issues, new[]
                        {
                            new WorkbookCoverageResult("PackageRead", WorkbookCoverageStatus.Failed, "工作簿已加密，内容未读取", string.Empty)
                        });
                    // Covers every other container kind the detector may return. It is only a
                    // Warning because the container could not be identified, not proven damaged.
                    default:
                        Add(issues, "LEGACY_OR_ENCRYPTED", "文件格式", DiagnosticSeverity.Warning, Path.GetFileName(filePath),
                            "文件使用 OLE 复合格式，可能是旧版 .xls、加密工作簿，或扩展名与内容不一致；无法执行 OOXML 部件级诊断。",
                            "本功能暂不自动修改旧版或加密容器。请保留原文件；如文件有密码，应由文件所有者先解密副本，再使用本功能诊断和修复。");
                        return new WorkbookIntegrityAnalysis(false, "OLE 复合文档（旧版或加密）", issues, new[]
                        {
                            new WorkbookCoverageResult("PackageRead", WorkbookCoverageStatus.Failed, "无法识别的 OLE 复合容器，内容未读取", string.Empty)
                        });
                }
            }

            try
            {
                // ZipFile.OpenRead throws InvalidDataException when the central directory cannot
                // be found or read. That includes non-ZIP content, which ends up reported as
                // ZIP_CORRUPT.
                using (var archive = ZipFile.OpenRead(filePath))
                {
                    // The cache is created once per archive and passed both to AnalyzePackage and
                    // to BuildCoverage. This lets the coverage rows reflect which parts were found
                    // large and how much of the budget the loads used.
                    var cache = new OpenXmlPartDocumentCache(archive);
                    AnalyzePackage(archive, issues, cache, cancellationToken);
                    var coverage = BuildCoverage(archive, cache, cancellationToken);
                    // The flag is true whenever the package was opened and analysed, however
                    // severe the issues found. Only the early exits pass false.
                    return new WorkbookIntegrityAnalysis(true, "OOXML 工作簿", issues, coverage);
                }
            }
            catch (InvalidDataException ex)
            {
                // Reached when opening the archive fails, or when reading an entry throws outside
                // the per-part catch blocks.
                Add(issues, "ZIP_CORRUPT", "包结构", DiagnosticSeverity.Critical, Path.GetFileName(filePath),
                    "ZIP/OOXML 容器损坏，无法完整读取: " + ex.Message, "保留原文件并创建修复副本；由本功能重建 ZIP 中央目录，隔离确认损坏的部件，再完成结构和内容验证。");
                return new WorkbookIntegrityAnalysis(false, "损坏或非 OOXML 文件", issues, new[]
                {
                    new WorkbookCoverageResult("PackageRead", WorkbookCoverageStatus.Failed, "ZIP 容器损坏", string.Empty)
                });
            }
            catch (IOException ex)
            {
                // File-level I/O failures while opening or reading the ZIP. Per-part IOExceptions
                // are mostly caught inside the individual checks.
                Add(issues, "PACKAGE_READ_FAILED", "文件访问", DiagnosticSeverity.Critical, Path.GetFileName(filePath),
                    "读取 OOXML 包失败: " + ex.Message, "解除文件占用或复制到本地目录后重试。");
                return new WorkbookIntegrityAnalysis(false, "OOXML 包读取失败", issues, new[]
                {
                    new WorkbookCoverageResult("PackageRead", WorkbookCoverageStatus.Failed, "文件访问失败", string.Empty)
                });
            }
            catch (AnalysisBudgetExceededException ex)
            {
                // Issues collected before the budget ran out stay in the list. The coverage holds
                // a single Partial row, so nothing after the stopping point is presented as
                // checked.
                Add(issues, "ANALYSIS_BUDGET_EXCEEDED", "资源预算", DiagnosticSeverity.Warning, Path.GetFileName(filePath),
                    ex.Message, "减少文档规模或放宽任务级预算后重试；未检查内容不会被当作已验证。");
                return new WorkbookIntegrityAnalysis(false, "OOXML 包（预算受限）", issues, new[]
                {
                    new WorkbookCoverageResult("DOM语义检查", WorkbookCoverageStatus.Partial, ex.Message, string.Empty)
                });
            }
        }

        /// <summary>
        /// Builds the coverage rows in a fixed order: large parts, then the overflow summary, then
        /// the budget row, then either the Complete DOM row or none, and always the
        /// package-structure row last.
        /// </summary>
        private static IReadOnlyList<WorkbookCoverageResult> BuildCoverage(
            ZipArchive archive,
            OpenXmlPartDocumentCache cache,
            System.Threading.CancellationToken cancellationToken)
        {
            var items = new List<WorkbookCoverageResult>();
            // Entries with an empty Name are directory entries (FullName ending in '/') and are
            // skipped. Sorting ignores case, so the listed parts are the same on every run.
            var largeParts = archive.Entries
                .Where(entry => !string.IsNullOrEmpty(entry.Name) && cache.IsLargePart(entry))
                .Select(entry => Normalize(entry.FullName))
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Only the first 20 large parts get their own row, for example 23 large parts give 20
            // rows plus one summary row saying 3 more were skipped.
            foreach (var name in largeParts.Take(20))
            {
                items.Add(new WorkbookCoverageResult(
                    "部件级 DOM 语义检查",
                    WorkbookCoverageStatus.Partial,
                    "大部件跳过 DOM 语义检查: " + name,
                    name));
            }

            if (largeParts.Count > 20)
            {
                items.Add(new WorkbookCoverageResult(
                    "部件级 DOM 语义检查",
                    WorkbookCoverageStatus.Partial,
                    "另有 " + (largeParts.Count - 20) + " 个大部件同样跳过 DOM 语义检查",
                    "流式或指纹路径"));
            }

            // The snapshot is read after all checks have run, so its counters include every load
            // the checks made through this cache.
            var snapshot = cache.GetBudgetSnapshot();
            // Any single counter above its budget, whether DOM bytes, DOM entry count or elapsed
            // milliseconds, marks the whole task as partially covered.
            if (snapshot.TotalDomBytes > snapshot.TotalDomBudgetBytes
                || snapshot.DomEntryCount > snapshot.DomEntryBudget
                || snapshot.ElapsedMs > snapshot.AnalysisTimeBudgetMs)
            {
                items.Add(new WorkbookCoverageResult(
                    "任务级资源预算",
                    WorkbookCoverageStatus.Partial,
                    "任务级累计预算受限: DOM 解压 " + snapshot.TotalDomBytes + "/" + snapshot.TotalDomBudgetBytes + " 字节; "
                        + "部件 " + snapshot.DomEntryCount + "/" + snapshot.DomEntryBudget + "; "
                        + "用时 " + snapshot.ElapsedMs + " ms/" + snapshot.AnalysisTimeBudgetMs + " ms",
                    "超限后未继续读取的部件不会被当作已验证"));
            }

            // The Complete DOM row appears only when no part was large and no budget was exceeded.
            // Any Partial row above replaces it.
            if (items.Count == 0)
            {
                items.Add(new WorkbookCoverageResult(
                    "DOM语义检查",
                    WorkbookCoverageStatus.Complete,
                    string.Empty,
                    "全部 XML 部件完成 DOM 语义检查"));
            }
            // The ZIP-entry and relationship checks run in full regardless of budget, so this row
            // is always Complete.
            items.Add(new WorkbookCoverageResult(
                "包结构与关系检查",
                WorkbookCoverageStatus.Complete,
                string.Empty,
                "全部 ZIP 条目与关系目标"));
            return items;
        }

        /// <summary>
        /// Entry point for callers that already hold an open archive and cache. It runs without
        /// cancellation.
        /// </summary>
        internal WorkbookIntegrityAnalysis Analyze(string filePath, ZipArchive archive, OpenXmlPartDocumentCache cache)
        {
            return Analyze(filePath, archive, cache, System.Threading.CancellationToken.None);
        }

        /// <summary>
        /// Unlike the public path, this overload skips the file checks and the header sniffing and
        /// catches no exceptions. ZIP, I/O and budget errors reach the caller directly.
        /// </summary>
        internal WorkbookIntegrityAnalysis Analyze(
            string filePath,
            ZipArchive archive,
            OpenXmlPartDocumentCache cache,
            System.Threading.CancellationToken cancellationToken)
        {
            if (archive == null) throw new ArgumentNullException("archive");
            if (cache == null) throw new ArgumentNullException("cache");
            var issues = new List<WorkbookIntegrityIssue>();
            AnalyzePackage(archive, issues, cache, cancellationToken);
            return new WorkbookIntegrityAnalysis(true, "OOXML 工作簿", issues, BuildCoverage(archive, cache, cancellationToken));
        }

        /// <summary>
        /// Runs the package-level checks first, then the per-part loop, then the workbook-wide
        /// checks in a fixed sequence. Every check appends to the same issue list and does not stop
        /// the others.
        /// </summary>
        private static void AnalyzePackage(
            ZipArchive archive,
            IList<WorkbookIntegrityIssue> issues,
            OpenXmlPartDocumentCache cache,
            System.Threading.CancellationToken cancellationToken)
        {
            // Directory entries are excluded. Every later step, including the size totals and
            // AnalyzePerformanceParts, works from this filtered list.
            var all = archive.Entries.Where(entry => !string.IsNullOrEmpty(entry.Name)).ToList();
            for (var entryIndex = 0; entryIndex < all.Count; entryIndex++)
            {
                // The expression is zero at indexes 0, 4096, 8192 and so on, so cancellation is
                // observed once per 4,096 entries before any grouping work starts.
                if ((entryIndex & 4095) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }
            // Grouping uses the normalised name and ignores case, so "xl/Workbook.xml" and
            // "/xl/workbook.xml" land in the same group and count as duplicates.
            var duplicateGroups = all
                .GroupBy(entry => Normalize(entry.FullName), StringComparer.OrdinalIgnoreCase)
                .ToList();
            // This case-insensitive set of normalised names answers every later "does this part
            // exist" question, both for the required parts and for relationship targets.
            var names = new HashSet<string>(duplicateGroups.Select(group => group.Key), StringComparer.OrdinalIgnoreCase);
            foreach (var group in duplicateGroups.Where(group => group.Count() > 1))
            {
                Add(issues, "DUPLICATE_PART", "包结构", DiagnosticSeverity.Critical, group.Key,
                    "包内存在同名部件 " + group.Count().ToString(CultureInfo.InvariantCulture) + " 份，Office 可能拒绝打开或读取到不确定内容。",
                    "使用副本重建 OOXML 包，只保留经确认正确的一份部件，并同步检查内容类型和关系引用。");
            }

            // Require adds a MISSING_REQUIRED_PART issue only when the exact normalised name is
            // absent from the set.
            Require(names, issues, "[Content_Types].xml", "缺少内容类型清单，Office 无法识别包内各部件。",
                "从同类型空白工作簿重建 [Content_Types].xml，并按实际部件补齐 Override/Default 声明。");
            Require(names, issues, "_rels/.rels", "缺少包级关系文件，Office 无法定位主文档。",
                "重建 _rels/.rels，使 officeDocument 关系指向 xl/workbook.xml。");
            // When both workbook.xml and workbook.bin are present, only the .xlsb information
            // issue is reported.
            var hasXlsxWorkbook = names.Contains("xl/workbook.xml");
            var hasXlsbWorkbook = names.Contains("xl/workbook.bin");
            if (!hasXlsxWorkbook && !hasXlsbWorkbook)
            {
                Add(issues, "MISSING_REQUIRED_PART", "包结构", DiagnosticSeverity.Critical, "xl/workbook.xml / xl/workbook.bin",
                    "缺少工作簿主部件。",
                    "从备份恢复工作簿主部件；如果现有部件足以确定性重建，则由本功能在修复副本中重建工作簿目录。");
            }
            else if (hasXlsbWorkbook)
            {
                Add(issues, "BINARY_WORKBOOK_LIMITED", "诊断范围", DiagnosticSeverity.Information, "xl/workbook.bin",
                    "这是二进制 .xlsb 工作簿；已检查 ZIP、关系和部件完整性，但当前无法对二进制记录做 XML 级语义检查。",
                    "当前版本只提供容器级诊断；在二进制记录修复器完成前，不对该部件执行自动修改。");
            }
            // Math.Max clamps any negative length to zero before summing, so one odd entry cannot
            // pull the totals below zero.
            var totalUncompressed = all.Sum(entry => Math.Max(0L, entry.Length));
            var totalCompressed = all.Sum(entry => Math.Max(0L, entry.CompressedLength));
            // Warns on more than one gibibyte uncompressed, or on an expansion ratio above 200.
            // For example, 300 MB of content stored in 1 MB gives a ratio of 300 and is reported.
            // The ratio is skipped when nothing was compressed.
            if (totalUncompressed > LargeUncompressedPackageBytes
                || (totalCompressed > 0 && totalUncompressed / Math.Max(1d, totalCompressed) > 200))
            {
                Add(issues, "PACKAGE_EXPANSION", "性能与安全", DiagnosticSeverity.Warning, "整个工作簿",
                    "包解压后约 " + FormatBytes(totalUncompressed) + "，压缩展开比例较高，可能导致打开耗时长或触发 Office 安全限制。",
                    "在副本中删除无效的大范围格式、冗余图片/缓存和异常膨胀部件，再另存为新文件。");
            }

            var xmlEntryIndex = 0;
            foreach (var entry in all)
            {
                // Post-increment tests the index before counting, so cancellation is checked at
                // entries 0, 1024, 2048 and so on.
                if ((xmlEntryIndex++ & 1023) == 0) cancellationToken.ThrowIfCancellationRequested();
                // An oversized XML part is reported once and then skipped, so it is never loaded
                // into a DOM here.
                if (entry.Length > LargeXmlPartBytes && IsXml(entry.FullName))
                {
                    Add(issues, "LARGE_XML_PART", "性能", DiagnosticSeverity.Warning, Normalize(entry.FullName),
                        "单个 XML 部件解压后达到 " + FormatBytes(entry.Length) + "，可能显著拖慢 Office 解析。",
                        "查看体积占用确认归属；清理工作表尾部无效单元格/格式、冗余样式或缓存后另存为新文件。");
                    continue;
                }

                // Binary parts such as images or .bin records are not parsed.
                if (!IsXml(entry.FullName)) continue;
                XDocument document;
                // Parse, decompression and read failures become MALFORMED_XML, and the loop moves
                // on. A null document from the cache is skipped without an issue.
                try { document = cache.Load(entry); }
                catch (Exception ex) when (ex is XmlException || ex is InvalidDataException || ex is IOException)
                {
                    Add(issues, "MALFORMED_XML", "XML 内容", DiagnosticSeverity.Critical, Normalize(entry.FullName),
                        "XML 部件无法解析: " + ex.Message, "从备份恢复该部件，或由本功能在修复副本中重写可恢复 XML、隔离无引用的损坏部件；关键部件不可恢复时停止修复。");
                    continue;
                }
                if (document == null) continue;
                // .rels parts get the relationship checks and worksheet parts get the dimension
                // check. Other XML parts are only checked for parsing here.
                if (entry.FullName.EndsWith(".rels", StringComparison.OrdinalIgnoreCase))
                {
                    AnalyzeRelationships(entry.FullName, document, names, issues);
                }
                else if (Normalize(entry.FullName).StartsWith("xl/worksheets/", StringComparison.OrdinalIgnoreCase))
                {
                    AnalyzeWorksheetDimension(entry.FullName, document, issues);
                }
            }
            // These checks each locate their own parts again. AnalyzeWorkbook reparses
            // workbook.xml without the cache, and AnalyzeExternalLinkCaches streams its parts
            // directly.
            AnalyzeWorkbook(archive, issues, cancellationToken);
            AnalyzeStyles(archive, issues, cache, cancellationToken);
            AnalyzeAdvancedStyles(archive, issues, cache, cancellationToken);
            AnalyzePageSetup(archive, issues, cache);
            AnalyzeExternalLinkCaches(archive, issues);
            AnalyzePerformanceParts(all, issues);
            AnalyzeLegacyControlShapes(archive, issues, cache);
            AnalyzeExternalValidationSources(archive, issues, cache);
            AnalyzeDistantFormatting(archive, issues, cache);
        }

        /// <summary>
        /// Checks one relationship part. It reports duplicate Ids, then empty targets, then
        /// internal targets that do not resolve to an existing part.
        /// </summary>
        private static void AnalyzeRelationships(
            string relationshipPart,
            XDocument document,
            ISet<string> names,
            IList<WorkbookIntegrityIssue> issues)
        {
            var relationships = document.Descendants(PackageRelationships + "Relationship").ToList();
            // Ids are compared ignoring case. Relationships without an Id fall into the empty key,
            // which is excluded, so they are never reported as duplicates.
            foreach (var duplicate in relationships.GroupBy(item => (string)item.Attribute("Id") ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .Where(group => !string.IsNullOrEmpty(group.Key) && group.Count() > 1))
            {
                Add(issues, "DUPLICATE_RELATIONSHIP_ID", "关系引用", DiagnosticSeverity.Critical,
                    Normalize(relationshipPart), "关系 ID “" + duplicate.Key + "” 重复。",
                    "删除或重编号重复关系，并同步修改源 XML 中对应的 r:id 引用。");
            }

            // The owning part is derived from the .rels path, and relative targets are resolved
            // against that part's folder.
            var source = RelationshipSource(relationshipPart);
            foreach (var relationship in relationships)
            {
                // External targets such as URLs or file paths lie outside the package and cannot
                // be checked against the entry names.
                if (string.Equals((string)relationship.Attribute("TargetMode"), "External", StringComparison.OrdinalIgnoreCase)) continue;
                var target = (string)relationship.Attribute("Target");
                if (string.IsNullOrWhiteSpace(target))
                {
                    Add(issues, "EMPTY_RELATIONSHIP_TARGET", "关系引用", DiagnosticSeverity.Error,
                        Normalize(relationshipPart) + "#" + ((string)relationship.Attribute("Id") ?? string.Empty), "存在空的关系目标。",
                        "删除无效关系，或补回它应指向的包部件。");
                    continue;
                }

                // For example, source "xl/workbook.xml" with target "worksheets/sheet1.xml" gives
                // "xl/worksheets/sheet1.xml", and "/xl/styles.xml" resolves from the root to
                // "xl/styles.xml".
                var resolved = ResolveTarget(source, target);
                if (!names.Contains(resolved))
                {
                    Add(issues, "MISSING_RELATIONSHIP_TARGET", "关系引用", DiagnosticSeverity.Error,
                        Normalize(relationshipPart) + "#" + ((string)relationship.Attribute("Id") ?? string.Empty),
                        "关系目标不存在: " + resolved,
                        "从备份恢复缺失部件；若该对象已无用途，删除关系及源 XML 中对应引用后再验证工作簿。");
                }
            }
        }

        /// <summary>
        /// Reports duplicate sheet names and a workbook with no sheets, then runs the defined-name
        /// checks on the same parsed document. Nothing happens when there is no workbook.xml.
        /// </summary>
        private static void AnalyzeWorkbook(
            ZipArchive archive,
            IList<WorkbookIntegrityIssue> issues,
            System.Threading.CancellationToken cancellationToken)
        {
            var entry = Find(archive, "xl/workbook.xml");
            if (entry == null) return;
            // Parse and read failures are swallowed here, because a malformed workbook.xml was
            // already reported as MALFORMED_XML.
            try
            {
                // Parsed directly from the entry rather than through the cache, so this load is
                // not counted against the cache's budget.
                var workbook = LoadXml(entry);
                var sheets = workbook.Descendants(Spreadsheet + "sheet").ToList();
                // Sheet names are compared ignoring case, so "Data" and "DATA" are reported as a
                // duplicate. Sheets without a name are ignored.
                foreach (var duplicate in sheets.GroupBy(sheet => (string)sheet.Attribute("name") ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .Where(group => !string.IsNullOrEmpty(group.Key) && group.Count() > 1))
                {
                    Add(issues, "DUPLICATE_SHEET_NAME", "工作簿结构", DiagnosticSeverity.Critical, "xl/workbook.xml",
                        "工作表名称重复: " + duplicate.Key,
                        "为重复工作表设置唯一名称，并检查公式与定义名称引用。");
                }
                cancellationToken.ThrowIfCancellationRequested();
                // Zero sheet elements also covers a workbook.xml that parsed but was written in a
                // different namespace.
                if (sheets.Count == 0)
                {
                    Add(issues, "NO_WORKSHEETS", "工作簿结构", DiagnosticSeverity.Error, "xl/workbook.xml",
                        "工作簿不包含可识别的工作表记录。", "优先从备份恢复；如存在可恢复的工作表部件，由本功能在修复副本中重建工作簿目录并另存新文件。");
                }
                AnalyzeDefinedNames(workbook, issues);
            }
            catch (Exception ex) when (ex is XmlException || ex is InvalidDataException || ex is IOException) { }
        }

        /// <summary>
        /// Runs three independent defined-name checks, on count, on error literals in the text and
        /// on name syntax. Each reports at most one summary issue.
        /// </summary>
        private static void AnalyzeDefinedNames(XDocument workbook, IList<WorkbookIntegrityIssue> issues)
        {
            var names = workbook.Descendants(Spreadsheet + "definedName").ToList();
            // More than 5,000 definedName elements is flagged regardless of their content.
            if (names.Count > 5000)
            {
                Add(issues, "EXCESSIVE_DEFINED_NAMES", "定义名称", DiagnosticSeverity.Warning, "xl/workbook.xml",
                    "检测到 " + names.Count.ToString("N0", CultureInfo.InvariantCulture) + " 个定义名称，数量异常，可能显著拖慢打开并放大元数据损坏风险。",
                    "保留原文件；由本功能在修复副本中扫描名称消费者，只清理可证明未使用的冗余名称，再另存为新的 .xlsx。");
            }

            // Tests each name's element text, the formula, rather than its name attribute.
            var brokenReferences = names.Where(item => IsBrokenDefinedNameExpression(item.Value)).ToList();
            if (brokenReferences.Count > 0)
            {
                // Severity rises from Warning to Error once more than 100 names are broken.
                Add(issues, "BROKEN_DEFINED_NAMES", "定义名称",
                    brokenReferences.Count > 100 ? DiagnosticSeverity.Error : DiagnosticSeverity.Warning,
                    "xl/workbook.xml",
                    "有 " + brokenReferences.Count.ToString("N0", CultureInfo.InvariantCulture)
                    + " 个定义名称包含 Excel 错误值（如 #REF! 或 #N/A），说明其引用或计算结果已经失效。",
                    "由本功能在修复副本中删除确认无消费者的错误定义名称；仍被公式、图表或打印区域使用的名称必须先重建引用或要求用户确认有损处理。");
            }

            // A definedName without a name attribute becomes an empty string, which
            // IsValidDefinedName rejects, so it is counted as invalid.
            var invalidNames = names
                .Select(item => (string)item.Attribute("name") ?? string.Empty)
                .Where(name => !IsValidDefinedName(name))
                .ToList();
            if (invalidNames.Count > 0)
            {
                // At most five quoted examples are shown in the message, while the count covers
                // every invalid name.
                var examples = string.Join("、", invalidNames.Take(5).Select(name => "“" + name + "”"));
                Add(issues, "INVALID_DEFINED_NAMES", "定义名称", DiagnosticSeverity.Error, "xl/workbook.xml",
                    "有 " + invalidNames.Count.ToString("N0", CultureInfo.InvariantCulture)
                    + " 个名称不符合 Excel 命名规则" + (examples.Length == 0 ? "。" : "，例如 " + examples + "。")
                    + "Office 可能因此修复或丢弃 workbook.xml 中的记录。",
                    "由本功能在修复副本中删除无消费者的非法名称；被引用的名称应改为合法唯一名称并同步引用。不得删除 sheets 或工作表部件。");
            }
        }

        /// <summary>
        /// Exposes the same naming rule to repair code so that diagnosis and repair agree on which
        /// names are illegal.
        /// </summary>
        internal static bool IsValidDefinedNameForRepair(string name)
        {
            return IsValidDefinedName(name);
        }

        /// <summary>
        /// Null or empty text is never broken. Otherwise the text is broken if it contains any
        /// listed error literal, ignoring case.
        /// </summary>
        internal static bool IsBrokenDefinedNameExpression(string expression)
        {
            return !string.IsNullOrEmpty(expression)
                && DefinedNameErrorLiterals.Any(literal => expression.IndexOf(literal, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// The rule takes 1–255 characters. The first must be a letter, '_' or '\', and the rest
        /// letters, digits, '_' or '.'. It rejects "R" and "C", and rejects text that reads as a
        /// cell reference inside the 1,048,576 × 16,384 grid.
        /// </summary>
        private static bool IsValidDefinedName(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Length > 255) return false;
            if (!char.IsLetter(name[0]) && name[0] != '_' && name[0] != '\\') return false;
            for (var index = 1; index < name.Length; index++)
            {
                var value = name[index];
                if (!char.IsLetterOrDigit(value) && value != '_' && value != '.') return false;
            }
            if (string.Equals(name, "R", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "C", StringComparison.OrdinalIgnoreCase)) return false;
            int row, column;
            // "AB12" parses as row 12, column 28 and is rejected. "XFE1" is column 16,385, outside
            // the grid, so it is accepted. "Tax" has no digits, fails to parse, and is accepted.
            // '$' never reaches the parser because the character loop rejects it first.
            return !TryParseCellReference(name, out row, out column) || row > 1048576 || column > 16384;
        }

        /// <summary>
        /// Passes the style counting to OpenXmlCellStyleAnalysis and turns its totals and flags
        /// into issues. Nothing runs when styles.xml is missing or larger than the XML part limit.
        /// </summary>
        private static void AnalyzeStyles(
            ZipArchive archive,
            IList<WorkbookIntegrityIssue> issues,
            OpenXmlPartDocumentCache cache,
            System.Threading.CancellationToken cancellationToken)
        {
            var entry = Find(archive, "xl/styles.xml");
            if (entry == null || entry.Length > LargeXmlPartBytes) return;
            try
            {
                var analysis = OpenXmlCellStyleAnalysis.Create(archive, cache);
                // Fixed limits apply here, 50,000 cell formats and 1,000 named styles. The
                // duplicate, unused and named-style cleanup flags are decided by the analysis
                // object itself.
                if (analysis.TotalStyles > 50000)
                {
                    Add(issues, "EXCESSIVE_CELL_STYLES", "样式", DiagnosticSeverity.Warning, "xl/styles.xml",
                        "检测到 " + analysis.TotalStyles.ToString("N0", CultureInfo.InvariantCulture)
                        + " 个单元格样式，接近 Excel 样式上限并会拖慢打开。",
                        "优先合并完全相同样式并清理无消费者样式；不会按视觉近似程度猜测合并。 ");
                }
                if (analysis.ShouldOfferDuplicateCleanup)
                {
                    Add(issues, "DUPLICATE_CELL_STYLES", "样式", DiagnosticSeverity.Warning, "xl/styles.xml",
                        "检测到 " + analysis.DuplicateStyles.ToString("N0", CultureInfo.InvariantCulture)
                        + " 个 XML 结构完全相同的重复单元格样式。",
                        "可无损合并完全相同的 cellXfs，并同步重映射单元格、行和列样式索引。");
                }
                if (analysis.ShouldOfferUnusedCleanup)
                {
                    Add(issues, "UNUSED_CELL_STYLES", "样式", DiagnosticSeverity.Warning, "xl/styles.xml",
                        "检测到 " + analysis.UnusedStyles.ToString("N0", CultureInfo.InvariantCulture)
                        + " 个未被单元格、行或列引用的单元格样式。",
                        "可保留默认样式和全部有效引用样式，删除未使用项并重映射索引。");
                }
                if (analysis.TotalNamedStyles > 1000)
                {
                    Add(issues, "EXCESSIVE_NAMED_STYLES", "样式", DiagnosticSeverity.Warning, "xl/styles.xml",
                        "检测到 " + analysis.TotalNamedStyles.ToString("N0", CultureInfo.InvariantCulture)
                        + " 个命名样式，过大的样式库会增加文件体积并拖慢样式加载和界面响应。",
                        "保留内置样式、Normal 样式和有 cellXf 消费者的自定义样式，清理无消费者的命名样式。");
                }
                if (analysis.ShouldOfferNamedStyleCleanup)
                {
                    Add(issues, "UNUSED_NAMED_STYLES", "样式", DiagnosticSeverity.Warning, "xl/styles.xml",
                        "检测到 " + analysis.UnusedNamedStyles.ToString("N0", CultureInfo.InvariantCulture)
                        + " 个无 cellXf 消费者的自定义命名样式；其基础样式中有 "
                        + analysis.DuplicateNamedStyleBases.ToString("N0", CultureInfo.InvariantCulture)
                        + " 个完全重复项。",
                        "可保留全部内置及有消费者的命名样式，并同步压缩 cellStyleXfs 索引。");
                }
                if (analysis.InvalidReferences > 0)
                {
                    // The issue points to the first recorded location of an invalid reference, or
                    // to the worksheets folder when none was recorded.
                    Add(issues, "INVALID_CELL_STYLE_REFERENCES", "样式",
                        DiagnosticSeverity.Error,
                        analysis.InvalidReferenceLocations.FirstOrDefault() ?? "xl/worksheets/",
                        "检测到 " + analysis.InvalidReferences.ToString("N0", CultureInfo.InvariantCulture)
                        + " 个无效样式索引或样式组成引用，Office 可能修复或拒绝加载相关工作表。",
                        "可将无效引用回退到默认样式或默认组成；该操作可能改变外观，需单独确认后执行。");
                }
            }
            catch (Exception ex) when (ex is XmlException || ex is InvalidDataException || ex is IOException)
            {
            }
        }

        /// <summary>
        /// Checks styles.xml for count mismatches, duplicate fonts, fills and borders, undeclared
        /// custom number formats, named-style problems and out-of-range dxfId values anywhere in
        /// the package.
        /// </summary>
        private static void AnalyzeAdvancedStyles(
            ZipArchive archive,
            IList<WorkbookIntegrityIssue> issues,
            OpenXmlPartDocumentCache cache,
            System.Threading.CancellationToken cancellationToken)
        {
            var stylesEntry = Find(archive, "xl/styles.xml");
            if (stylesEntry == null || stylesEntry.Length > LargeXmlPartBytes) return;
            XDocument styles;
            // Any load failure or null document ends these checks silently. A parse error in
            // styles.xml was already reported by the main loop.
            try { styles = cache.Load(stylesEntry); }
            catch { return; }
            if (styles == null) return;

            // Counting is done by the repair planner so that the issue matches what a repair would
            // rewrite.
            var countMismatches = OpenXmlPackageRepairPlanner.FindStyleCountMismatches(archive);
            if (countMismatches.Count > 0)
            {
                Add(issues, "STYLE_COUNT_MISMATCH", "样式", DiagnosticSeverity.Warning, "xl/styles.xml",
                    "检测到 " + countMismatches.Count + " 个样式区块的 count 与实际子项数量不一致。",
                    "可根据实际 XML 子项数量重写 count；该操作不改变样式内容。");
            }
            int totalComponents;
            var duplicateComponentCount = OpenXmlPackageRepairPlanner.CountDuplicateStyleComponents(
                archive, out totalComponents);
            // The issue is reported at 100 or more duplicates, or at any duplicate once there are
            // more than 1,000 fonts, fills and borders in total, duplicates included.
            if (duplicateComponentCount >= 100 || (totalComponents > 1000 && duplicateComponentCount > 0))
            {
                Add(issues, "DUPLICATE_STYLE_COMPONENTS", "样式", DiagnosticSeverity.Warning, "xl/styles.xml",
                    "检测到 " + duplicateComponentCount.ToString("N0", CultureInfo.InvariantCulture)
                    + " 个完全相同的字体、填充或边框定义。",
                    "可按完整 XML 结构合并重复组成，并同步重映射 cellXfs 与 cellStyleXfs 引用。");
            }

            // Only numFmt IDs of 164 or more are collected as declared custom formats. IDs below
            // 164 are treated as built-in and are never checked. Unparsable IDs map to -1 and are
            // dropped.
            var customFormats = new HashSet<int>(styles.Descendants()
                .Where(item => item.Name.LocalName == "numFmt")
                .Select(item => { int id; return int.TryParse((string)item.Attribute("numFmtId"), out id) ? id : -1; })
                .Where(id => id >= 164));
            // Every xf element is checked regardless of which section it sits in. For example, an
            // xf with numFmtId="170" when only 164 and 165 are declared counts once. Unparsable
            // IDs are not counted.
            var invalidFormats = styles.Descendants()
                .Where(item => item.Name.LocalName == "xf")
                .Attributes("numFmtId")
                .Count(attribute => int.TryParse(attribute.Value, out var id)
                    && id >= 164 && !customFormats.Contains(id));
            if (invalidFormats > 0)
            {
                Add(issues, "INVALID_CUSTOM_NUMBER_FORMAT_REFERENCES", "样式", DiagnosticSeverity.Error, "xl/styles.xml",
                    "检测到 " + invalidFormats + " 个引用不存在自定义数字格式的 xf。",
                    "需要确认期望显示格式后再回退到常规格式或重建 numFmt；该操作可能改变显示结果，不默认修复。");
            }

            // Only the first cellStyleXfs block is measured. When it is missing, baseCount is 0
            // and every named style's xfId falls out of range.
            var cellStyleXfs = styles.Descendants().FirstOrDefault(item => item.Name.LocalName == "cellStyleXfs");
            var baseCount = cellStyleXfs == null
                ? 0
                : cellStyleXfs.Elements().Count(item => item.Name.LocalName == "xf");
            var namedStyles = styles.Descendants().Where(item => item.Name.LocalName == "cellStyle").ToList();
            // This counts groups of clashing names rather than elements, so three styles named
            // "Good" add 1. Names are compared ignoring case and empty names are excluded.
            var duplicateNames = namedStyles
                .GroupBy(item => (string)item.Attribute("name") ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .Count(group => group.Key.Length > 0 && group.Count() > 1);
            if (duplicateNames > 0)
            {
                Add(issues, "DUPLICATE_NAMED_STYLE_NAMES", "样式", DiagnosticSeverity.Error, "xl/styles.xml",
                    "检测到 " + duplicateNames + " 组名称重复的命名样式。",
                    "结构完全相同的同名项可以合并；同名但定义不同的样式必须由用户确认保留或重命名。");
            }
            // A missing or unparsable xfId, or one outside 0 to baseCount−1, is invalid. For
            // example, with 3 base xfs, xfId="3" is counted.
            var invalidStyles = namedStyles.Count(item =>
            {
                int xfId;
                return !int.TryParse((string)item.Attribute("xfId"), out xfId) || xfId < 0 || xfId >= baseCount;
            });
            if (invalidStyles > 0)
            {
                Add(issues, "INVALID_NAMED_STYLE_REFERENCES", "样式", DiagnosticSeverity.Error, "xl/styles.xml",
                    "检测到 " + invalidStyles + " 个命名样式引用了不存在的 cellStyleXf。",
                    "无消费者的自定义项可以删除；内置或有消费者的项目需要重建基础样式，不默认修复。");
            }

            // With no dxfs block the count is 0, so every dxfId found anywhere counts as invalid.
            var dxfs = styles.Descendants().FirstOrDefault(item => item.Name.LocalName == "dxfs");
            var dxfCount = dxfs == null ? 0 : dxfs.Elements().Count(item => item.Name.LocalName == "dxf");
            var invalidDxfs = 0;
            var dxfEntryIndex = 0;
            // Scans every XML and .rels part within the size limit, styles.xml included, and
            // counts each dxfId attribute that is unparsable or outside 0 to dxfCount−1. Parts
            // that fail to load are skipped.
            foreach (var xmlEntry in archive.Entries.Where(item => IsXml(item.FullName) && item.Length <= LargeXmlPartBytes).ToList())
            {
                if ((dxfEntryIndex++ & 1023) == 0) cancellationToken.ThrowIfCancellationRequested();
                XDocument document;
                try { document = cache.Load(xmlEntry); }
                catch { continue; }
                if (document == null) continue;
                invalidDxfs += document.Descendants().Attributes("dxfId").Count(attribute =>
                    !int.TryParse(attribute.Value, out var id) || id < 0 || id >= dxfCount);
            }
            if (invalidDxfs > 0)
            {
                Add(issues, "INVALID_DXF_REFERENCES", "样式", DiagnosticSeverity.Error, "条件格式/表格样式",
                    "检测到 " + invalidDxfs + " 个无法解析或超出 dxfs 范围的 dxfId。",
                    "需要按消费者类型重建或移除差异格式引用；可能改变条件格式和表格外观，不默认修复。");
            }
        }

        /// <summary>
        /// Uses the repair planner's list of sheets whose pageSetup copies value is below 1 or
        /// unparsable. The first sheet in that list becomes the issue location.
        /// </summary>
        private static void AnalyzePageSetup(
            ZipArchive archive,
            IList<WorkbookIntegrityIssue> issues,
            OpenXmlPartDocumentCache cache)
        {
            var invalidSheets = OpenXmlPackageRepairPlanner.FindInvalidPageSetupCopies(archive, cache);
            if (invalidSheets.Count > 0)
            {
                Add(issues, "INVALID_PAGE_SETUP_COPIES", "工作表结构", DiagnosticSeverity.Error,
                    invalidSheets[0], "检测到 " + invalidSheets.Count + " 张工作表的打印份数小于 1 或无法解析，不符合 Office 约束。",
                    "可将 pageSetup.copies 修正为 1，其他打印设置保持不变。");
            }
        }

        /// <summary>
        /// Flags a sheet whose declared dimension reaches row 500,000 or column 10,000 while it
        /// stores at most 10,000 cells. A missing or unparsable ref is ignored.
        /// </summary>
        private static void AnalyzeWorksheetDimension(
            string partName,
            XDocument document,
            IList<WorkbookIntegrityIssue> issues)
        {
            var dimension = document.Descendants(Spreadsheet + "dimension")
                .Select(item => (string)item.Attribute("ref"))
                .FirstOrDefault();
            if (string.IsNullOrWhiteSpace(dimension)) return;
            int row, column;
            // Only the end cell of the range is used, so "A1:XFD1048576" gives column 16,384 and
            // row 1,048,576. A single-cell ref is parsed as it is.
            if (!TryParseCellReference(dimension.Split(':').Last(), out row, out column)) return;

            // 只探查至多上限+1 个单元格即可判断存储是否稀疏，避免枚举全部单元格。
            var storedCells = document.Descendants(Spreadsheet + "c").Take(10001).Count();
            // For example, a dimension of "A1:C600000" with 50 stored cells is flagged because the
            // row passes 500,000 while the stored count stays under the cap.
            if ((row >= 500000 || column >= 10000) && storedCells <= 10000)
            {
                Add(issues, "INFLATED_USED_RANGE", "性能", DiagnosticSeverity.Warning, Normalize(partName),
                    "工作表使用区域声明为 " + dimension + "，但实际存储单元格不多；无效尾部格式可能把使用区域扩展到接近末行或末列。",
                    "在副本中定位真实数据末行/末列，删除其后的整行和整列（不是只清除内容），保存、关闭并重新打开验证。");
            }
        }

        /// <summary>
        /// Parses "$A$1"-style references into a 1-based column and row. Letters build the column
        /// in base 26, so "XFD" = (24×26+6)×26+4 = 16,384. The remaining text must be plain digits
        /// and give a row above 0.
        /// </summary>
        private static bool TryParseCellReference(string value, out int row, out int column)
        {
            row = 0;
            column = 0;
            if (string.IsNullOrEmpty(value)) return false;
            var index = 0;
            while (index < value.Length && value[index] == '$') index++;
            while (index < value.Length && char.IsLetter(value[index]))
            {
                // After this guard the column is at most 1,000,000, so the next step yields at
                // most 26,000,026 and the checked multiply cannot overflow. Longer letter runs
                // return false instead of throwing.
                if (column > 1000000) return false;
                column = checked(column * 26 + (char.ToUpperInvariant(value[index]) - 'A' + 1));
                index++;
            }
            while (index < value.Length && value[index] == '$') index++;
            int parsedRow;
            // The text must contain at least one letter and only digits after it.
            // NumberStyles.None rejects signs and spaces, and "AB" with no row fails because the
            // remaining text is empty.
            if (column == 0 || !int.TryParse(value.Substring(index), NumberStyles.None, CultureInfo.InvariantCulture, out parsedRow))
                return false;
            row = parsedRow;
            return row > 0;
        }

        /// <summary>
        /// Counts external link parts and checks the size of calcChain.xml, using the already
        /// filtered entry list.
        /// </summary>
        private static void AnalyzePerformanceParts(IEnumerable<ZipArchiveEntry> entries, IList<WorkbookIntegrityIssue> issues)
        {
            var list = entries.ToList();
            // Only .xml files under the externalLinks folder are counted. Their .rels files end in
            // .rels and are excluded.
            var externalLinks = list.Count(entry => Normalize(entry.FullName).StartsWith("xl/externalLinks/", StringComparison.OrdinalIgnoreCase)
                && entry.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
            if (externalLinks > 0)
            {
                Add(issues, "EXTERNAL_LINKS", "性能", DiagnosticSeverity.Warning, "xl/externalLinks",
                    "检测到 " + externalLinks.ToString(CultureInfo.InvariantCulture) + " 个外部链接部件，失效网络路径会使打开过程长时间等待。",
                    "由本功能扫描外部公式消费者；存在缓存结果时可固化为当前值并完整断链，没有缓存值或存在不可固化消费者时停止自动修复并列出阻断位置。");
            }

            var calcChain = list.FirstOrDefault(entry => string.Equals(
                Normalize(entry.FullName), "xl/calcChain.xml", StringComparison.OrdinalIgnoreCase));
            // A calcChain larger than 10 MiB is reported.
            if (calcChain != null && calcChain.Length > 10L * 1024L * 1024L)
            {
                Add(issues, "LARGE_CALC_CHAIN", "性能", DiagnosticSeverity.Warning, "xl/calcChain.xml",
                    "公式计算链较大，Office 打开时可能耗时解析或重建。",
                    "由本功能在修复副本中删除计算链部件及对应关系，并设置 fullCalcOnLoad；Excel 会在用户下次打开时根据现有公式重新计算。");
            }
        }

        /// <summary>
        /// Counts external-link sheet names longer than 31 characters across all externalLink parts
        /// and reports them as one issue, with at most five sample parts.
        /// </summary>
        private static void AnalyzeExternalLinkCaches(
            ZipArchive archive,
            IList<WorkbookIntegrityIssue> issues)
        {
            var invalidNames = 0;
            var sampleParts = new List<string>();
            // The "externalLink" prefix and the .xml ending together leave out the _rels subfolder
            // and relationship files.
            foreach (var entry in archive.Entries.Where(item =>
                Normalize(item.FullName).StartsWith("xl/externalLinks/externalLink", StringComparison.OrdinalIgnoreCase)
                && item.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
            {
                var count = CountInvalidSheetNames(entry);
                if (count == 0) continue;
                invalidNames += count;
                if (sampleParts.Count < 5) sampleParts.Add(Normalize(entry.FullName));
            }
            if (invalidNames > 0)
            {
                Add(issues, "INVALID_EXTERNAL_LINK_CACHE", "外部链接",
                    DiagnosticSeverity.Error, string.Join("、", sampleParts),
                    "外部链接缓存中有 " + invalidNames.ToString("N0", CultureInfo.InvariantCulture)
                    + " 个工作表名称超过 Excel 的 31 字符上限；Office 严格校验时可能修复或丢弃相关记录。",
                    "由本功能扫描外部公式及缓存值：无依赖缓存可直接清理；需要断链时先将可用缓存结果固化为值，再同步删除外部引用、关系、部件和内容类型。只生成新文件，不覆盖原文件。");
            }
        }

        /// <summary>
        /// Streams the part instead of building a DOM, so this check has no size limit and does not
        /// use the cache.
        /// </summary>
        private static int CountInvalidSheetNames(ZipArchiveEntry entry)
        {
            var invalid = 0;
            try
            {
                // Prohibiting DTDs makes any DOCTYPE raise XmlException. That exception, like read
                // failures, is caught below, and the count reached so far is returned.
                var settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersFromEntities = 0
                };
                using (var stream = entry.Open())
                using (var reader = XmlReader.Create(stream, settings))
                {
                    while (reader.Read())
                    {
                        if (reader.NodeType != XmlNodeType.Element || reader.LocalName != "sheetName") continue;
                        var value = reader.GetAttribute("val");
                        // Only sheetName elements with a val attribute longer than 31 characters
                        // are counted. A missing val is ignored.
                        if (value != null && value.Length > 31) invalid++;
                    }
                }
            }
            catch (Exception ex) when (ex is XmlException || ex is InvalidDataException || ex is IOException)
            {
            }
            return invalid;
        }

        /// <summary>
        /// Counts VML shapes that the repair planner's predicate marks as invalid legacy controls,
        /// and reports all of them as a single issue naming up to five drawing parts.
        /// </summary>
        private static void AnalyzeLegacyControlShapes(
            ZipArchive archive,
            IList<WorkbookIntegrityIssue> issues,
            OpenXmlPartDocumentCache cache)
        {
            var samples = new List<string>();
            var invalidCount = 0;
            // Every .vml entry is loaded through the cache, regardless of folder. Load failures
            // and null documents are skipped.
            foreach (var entry in archive.Entries.Where(item =>
                item.FullName.EndsWith(".vml", StringComparison.OrdinalIgnoreCase)))
            {
                XDocument document;
                try { document = cache.Load(entry); }
                catch { continue; }
                if (document == null) continue;
                var count = document.Descendants().Count(OpenXmlPackageRepairPlanner.IsInvalidLegacyControlShape);
                if (count == 0) continue;
                invalidCount += count;
                if (samples.Count < 5) samples.Add(Normalize(entry.FullName));
            }
            if (invalidCount == 0) return;

            Add(issues, "INVALID_LEGACY_CONTROL_SHAPES", "旧版控件", DiagnosticSeverity.Error,
                string.Join("、", samples),
                "旧版绘图 VML 中存在 " + invalidCount.ToString("N0", CultureInfo.InvariantCulture)
                + " 个无效控件形状（形状 ID 含空格或不符合规范且标记为 OLE 对象），Office 会直接拒绝打开该工作簿。",
                "由本功能在修复副本中删除这些无效控件形状，并同步移除关联的 ActiveX 部件、关系、内容类型声明和绘图占位形状；其余内容和公式保持不变。");
        }

        /// <summary>
        /// Counts data validation rules whose formula1 or formula2 contains both an external index
        /// like "[1]" and "#REF!". For example, "[1]Lists!#REF!" matches but "Lists!#REF!" does
        /// not. Each rule counts once.
        /// </summary>
        private static void AnalyzeExternalValidationSources(
            ZipArchive archive,
            IList<WorkbookIntegrityIssue> issues,
            OpenXmlPartDocumentCache cache)
        {
            var samples = new List<string>();
            var hits = 0;
            foreach (var entry in archive.Entries.Where(item =>
                Normalize(item.FullName).StartsWith("xl/worksheets/", StringComparison.OrdinalIgnoreCase)
                && item.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
            {
                XDocument document;
                try { document = cache.Load(entry); }
                catch { continue; }
                if (document == null) continue;
                var affected = document.Descendants(Spreadsheet + "dataValidation")
                    .Count(validation => validation.Descendants().Any(item =>
                        (item.Name.LocalName == "formula1" || item.Name.LocalName == "formula2")
                        && ExternalReferencePattern.IsMatch(item.Value)
                        && item.Value.IndexOf("#REF!", StringComparison.OrdinalIgnoreCase) >= 0));
                if (affected == 0) continue;
                hits += affected;
                if (samples.Count < 5) samples.Add(Normalize(entry.FullName));
            }
            if (hits == 0) return;

            Add(issues, "BROKEN_EXTERNAL_VALIDATION_SOURCES", "数据验证",
                DiagnosticSeverity.Warning, string.Join("、", samples),
                "有 " + hits.ToString("N0", CultureInfo.InvariantCulture)
                + " 条数据验证（下拉列表）规则引用已失效的外部链接目标（#REF!），打开时下拉源无法解析，并会阻止外部链接的安全断链。",
                "由本功能在修复副本中删除这些失效的数据验证规则（不改变任何单元格数据），再对全部具有缓存值的外部公式执行固化断链。");
        }

        /// <summary>
        /// Checks every worksheet part for formatting far beyond its data. Large parts use streamed
        /// facts and the others a loaded DOM, and both paths use the repair planner's threshold and
        /// store the result in the cache per part name.
        /// </summary>
        private static void AnalyzeDistantFormatting(
            ZipArchive archive,
            IList<WorkbookIntegrityIssue> issues,
            OpenXmlPartDocumentCache cache)
        {
            var samples = new List<string>();
            foreach (var entry in archive.Entries.Where(item =>
                Normalize(item.FullName).StartsWith("xl/worksheets/", StringComparison.OrdinalIgnoreCase)
                && item.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
            {
                XDocument document;
                var entryName = entry.FullName;
                var normalized = Normalize(entryName);
                // 超大部件不做全量载入，改走流式提取的摘要，
                // 并以修复器同源的判定复核。
                if (cache != null && cache.IsLargePart(entry))
                {
                    OpenXmlDistantFormattingScanner.Facts facts;
                    // Facts already extracted for this part are reused. Otherwise the part is
                    // scanned, and a failed scan skips the sheet.
                    if (!cache.TryGetDistantFormattingFacts(normalized, out facts))
                    {
                        try { facts = OpenXmlDistantFormattingScanner.ScanFacts(entry); }
                        catch { continue; }
                    }
                    // GetDistantFormatting runs before the sample-count test, so every sheet's
                    // result is computed and cached even after five samples have been collected.
                    if (cache.GetDistantFormatting(normalized, () =>
                            OpenXmlDistantFormattingScanner.HasDistantFormatting(entry, facts, OpenXmlPackageRepairPlanner.DistantFormattingThreshold))
                        && samples.Count < 5) samples.Add(normalized);
                    continue;
                }
                try { document = cache.Load(entry); }
                catch { continue; }
                if (document == null) continue;
                if (cache.GetDistantFormatting(normalized, () =>
                        OpenXmlPackageRepairPlanner.HasDistantFormatting(document, OpenXmlPackageRepairPlanner.DistantFormattingThreshold))
                    && samples.Count < 5) samples.Add(normalized);
            }
            if (samples.Count == 0) return;
            Add(issues, "DISTANT_FORMATTING_RESIDUE", "性能", DiagnosticSeverity.Warning,
                string.Join("、", samples),
                "这些工作表的 使用区域 被远离实际数据的格式残留放大（如 XFD 末列的空格式单元格、整列条件格式），Excel 会按数千万单元格维护范围，打开和操作明显卡顿。",
                "由本功能在修复副本中删除真实数据边界之外的空白格式单元格、重写使用区域声明并收缩超界条件格式范围；不影响任何有内容的单元格。");
        }

        /// <summary>
        /// Parses an entry into a DOM with DTDs prohibited and no resolver. A DOCTYPE raises
        /// XmlException. It is used here only for workbook.xml.
        /// </summary>
        private static XDocument LoadXml(ZipArchiveEntry entry)
        {
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersFromEntities = 0
            };
            using (var stream = entry.Open())
            using (var reader = XmlReader.Create(stream, settings))
            {
                return XDocument.Load(reader, LoadOptions.None);
            }
        }

        /// <summary>
        /// Adds a Critical MISSING_REQUIRED_PART issue when the normalised part name is not in the
        /// set.
        /// </summary>
        private static void Require(ISet<string> names, IList<WorkbookIntegrityIssue> issues, string part, string problem, string recommendation)
        {
            if (!names.Contains(part)) Add(issues, "MISSING_REQUIRED_PART", "包结构", DiagnosticSeverity.Critical, part, problem, recommendation);
        }

        /// <summary>
        /// A linear scan comparing normalised names, ignoring case. When names are duplicated, the
        /// first matching entry in archive order is returned.
        /// </summary>
        private static ZipArchiveEntry Find(ZipArchive archive, string name)
        {
            return archive.Entries.FirstOrDefault(entry => string.Equals(Normalize(entry.FullName), name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Relationship parts count as XML so that they are parsed and checked in the main loop.
        /// </summary>
        private static bool IsXml(string name)
        {
            return name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".rels", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsCompoundFile(byte[] value)
        {
            return value.Length >= 8 && value[0] == 0xD0 && value[1] == 0xCF && value[2] == 0x11 && value[3] == 0xE0
                && value[4] == 0xA1 && value[5] == 0xB1 && value[6] == 0x1A && value[7] == 0xE1;
        }

        /// <summary>
        /// Maps a .rels path to its source part. For example, "xl/_rels/workbook.xml.rels" gives
        /// "xl/" plus the 12 characters from index 9, "workbook.xml". The root "_rels/.rels" and
        /// paths without "/_rels/" give an empty source, so their targets resolve from the root.
        /// </summary>
        private static string RelationshipSource(string relationshipPart)
        {
            var normalized = Normalize(relationshipPart);
            if (string.Equals(normalized, "_rels/.rels", StringComparison.OrdinalIgnoreCase)) return string.Empty;
            var marker = normalized.LastIndexOf("/_rels/", StringComparison.OrdinalIgnoreCase);
            if (marker < 0) return string.Empty;
            return normalized.Substring(0, marker + 1) + normalized.Substring(marker + "/_rels/".Length, normalized.Length - marker - "/_rels/".Length - 5);
        }

        /// <summary>
        /// Turns backslashes into '/', unescapes sequences like %20, and joins relative targets to
        /// the source part's folder. For example, "../drawings/drawing1.xml" from
        /// "xl/worksheets/sheet1.xml" becomes "xl/drawings/drawing1.xml".
        /// </summary>
        private static string ResolveTarget(string sourcePart, string target)
        {
            var value = Uri.UnescapeDataString(target.Replace('\\', '/'));
            var slash = sourcePart.LastIndexOf('/');
            var directory = slash < 0 ? string.Empty : sourcePart.Substring(0, slash + 1);
            return Normalize(value.StartsWith("/", StringComparison.Ordinal) ? value : directory + value);
        }

        /// <summary>
        /// Builds the canonical part name. Null becomes empty, '\' becomes '/', leading slashes and
        /// empty or "." segments are dropped, and ".." removes the previous segment. A ".." past
        /// the root is ignored, so "/xl//./a/../b.xml" gives "xl/b.xml".
        /// </summary>
        private static string Normalize(string value)
        {
            var parts = new List<string>();
            foreach (var part in (value ?? string.Empty).Replace('\\', '/').TrimStart('/').Split('/'))
            {
                if (part == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); continue; }
                if (!string.IsNullOrEmpty(part) && part != ".") parts.Add(part);
            }
            return string.Join("/", parts);
        }

        /// <summary>
        /// Uses binary units with one decimal place, for example 1,610,612,736 bytes gives "1.5 GB"
        /// and 157,286,400 gives "150.0 MB".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            return bytes >= LargeUncompressedPackageBytes
                ? (bytes / 1024d / 1024d / 1024d).ToString("0.0", CultureInfo.InvariantCulture) + " GB"
                : (bytes / 1024d / 1024d).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        }

        /// <summary>
        /// Appends an issue without removing duplicates, so calling a check twice reports its
        /// findings twice.
        /// </summary>
        private static void Add(IList<WorkbookIntegrityIssue> issues, string code, string category, DiagnosticSeverity severity, string location, string problem, string recommendation)
        {
            issues.Add(new WorkbookIntegrityIssue(code, category, severity, location, problem, recommendation));
        }
    }
}
