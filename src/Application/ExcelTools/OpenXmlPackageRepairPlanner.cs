/*
 * Builds a list of proposed repair actions for a workbook file without modifying it. Legacy binary
 * workbooks are handed to a separate planner. Zip-based packages are opened read-only once, and a
 * content snapshot is captured. A series of independent detectors then inspects package members,
 * relationships, defined names, styles, worksheets and legacy VML controls. Each detector that
 * finds something adds one action carrying a code, two display texts, a risk level, the affected
 * part names and, for some actions, flags that keep it unselected until the user chooses it. The
 * shared part-document cache lets detectors reuse parsed XML instead of re-reading entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using TalveVia.Domain.ExcelTools;

namespace TalveVia.Application.ExcelTools
{
    /// <summary>
    /// Builds non-destructive repair plans for OOXML workbook packages.
    /// </summary>
    public sealed class OpenXmlPackageRepairPlanner
    {
        /// <summary>
        /// Namespace of `&lt;Relationship&gt;` elements in .rels parts; relationship lookups and
        /// the ActiveX scan match elements by this full name, not by local name alone.
        /// </summary>
        private static readonly XNamespace PackageRelationships = "http://schemas.openxmlformats.org/package/2006/relationships";
        /// <summary>
        /// A legacy VML control shape id counts as well formed only when it is exactly `_x0000_s`
        /// followed by one or more digits, for example `_x0000_s1025`; `_x0000_s` alone or
        /// `_x0000_s 1025` fails.
        /// </summary>
        private static readonly Regex LegacyControlShapeIdPattern = new Regex("^_x0000_s[0-9]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Distance in rows or columns beyond the content bounds that counts as "distant"
        /// formatting. It is also reused as the cap on how many invalid style locations are listed
        /// in one action.
        /// </summary>
        internal const int DistantFormattingThreshold = 20;
        /// <summary>
        /// Defined-name and external-link analysis from the most recent zip-package plan; set
        /// before most actions are built and left unchanged when the legacy path or the fallback
        /// path is taken.
        /// </summary>
        internal OpenXmlWorkbookRepairAnalysis LastAnalysis { get; private set; }

        /// <summary>
        /// Convenience overload that plans without cancellation support.
        /// </summary>
        public WorkbookRepairPlan Create(string filePath)
        {
            return Create(filePath, CancellationToken.None);
        }

        /// <summary>
        /// Legacy files return the legacy planner's plan directly. Zip packages are planned inside
        /// a try block, and any read, zip, XML or access failure yields a plan with no actions
        /// rather than an exception.
        /// </summary>
        public WorkbookRepairPlan Create(string filePath, CancellationToken cancellationToken)
        {
            // Checked once on entry; the nested overload checks again only inside the defined-name
            // analysis, which receives the token.
            cancellationToken.ThrowIfCancellationRequested();
            // Format detection runs before any zip access, so a BIFF file never reaches
            // `ZipFile.OpenRead`, which would reject it.
            if (WorkbookFileFormatDetector.Detect(filePath) == WorkbookContainerKind.LegacyBiff)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Only rules enabled by `ProvenRulesOnly` are considered for legacy files.
                return new LegacyWorkbookRepairPlanner(LegacyRepairEnablement.ProvenRulesOnly)
                    .Create(filePath);
            }
            // Stays empty on the fallback path, so a failed zip plan always reports no actions.
            var actions = new List<WorkbookRepairAction>();
            // Declared outside the try block so a snapshot captured before a later failure can
            // still be returned by the catch path.
            WorkbookContentSnapshot fallbackSnapshot = null;
            try
            {
                // The archive is disposed when the nested Create returns, so every detector must
                // finish reading entries before that point.
                using (var archive = ZipFile.OpenRead(filePath))
                {
                    var cache = new OpenXmlPartDocumentCache(archive);
                    // The snapshot is captured from the already-open archive and cache, so the
                    // file is not opened a second time.
                    fallbackSnapshot = new OpenXmlWorkbookContentSnapshotter().Capture(filePath, archive, cache);
                    return Create(filePath, archive, cache, fallbackSnapshot, cancellationToken);
                }
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is IOException ||
                ex is XmlException || ex is UnauthorizedAccessException)
            {
                // When opening the zip itself failed, no snapshot exists yet. The snapshotter is
                // then asked to capture from the path alone.
                if (fallbackSnapshot == null)
                    fallbackSnapshot = new OpenXmlWorkbookContentSnapshotter().Capture(filePath);
            }

            // Reached only through the catch block; a successful plan returns from inside the
            // using block.
            return new WorkbookRepairPlan(Path.GetFullPath(filePath), fallbackSnapshot, actions);
        }

        /// <summary>
        /// Core planner that works on an archive the caller has already opened. The caller keeps
        /// ownership of the archive and cache, and they must stay open for the whole call. Actions
        /// are appended in a fixed order, and that order is the order of the returned list.
        /// </summary>
        internal WorkbookRepairPlan Create(
            string filePath,
            ZipArchive archive,
            OpenXmlPartDocumentCache cache,
            WorkbookContentSnapshot snapshot,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // Created before the null checks so the unreadable-package branch can return an empty
            // list.
            var actions = new List<WorkbookRepairAction>();
            if (archive == null) throw new ArgumentNullException("archive");
            if (cache == null) throw new ArgumentNullException("cache");
            // A null snapshot is captured here so direct internal callers do not need to supply
            // one.
            if (snapshot == null)
                snapshot = new OpenXmlWorkbookContentSnapshotter().Capture(filePath, archive, cache);
            // When the snapshotter marks the package unreadable, no detector runs and the plan has
            // zero actions.
            if (!snapshot.PackageReadable)
                return new WorkbookRepairPlan(filePath, snapshot, actions);

            // Only exact, provenly identical package members are removed.  This
            // eliminates an ordinal/case-insensitive ambiguity without deleting
            // or rewriting displayable workbook content.
            var duplicateParts = FindIdenticalDuplicateParts(archive);
            // Each listed part is a normalized path whose copies all hash the same; paths whose
            // copies differ are not included.
            if (duplicateParts.Count > 0)
            {
                actions.Add(new WorkbookRepairAction(
                    "REMOVE_IDENTICAL_DUPLICATE_PART",
                    "移除完全相同的重复部件",
                    "同一路径存在多份字节完全相同的部件；保留一份即可消除 Office 的不确定读取行为，不改变工作簿内容。",
                    WorkbookRepairRiskLevel.Lossless,
                    duplicateParts));
            }

            // Each item has the form `rels-part#Id`, for example
            // `xl/_rels/workbook.xml.rels#rId9`.
            var unusedRelationships = FindUnreferencedBrokenRelationships(archive, cache);
            if (unusedRelationships.Count > 0)
            {
                actions.Add(new WorkbookRepairAction(
                    "REMOVE_UNREFERENCED_BROKEN_RELATIONSHIP",
                    "移除未被引用的无效关系",
                    "关系目标为空或不存在，并且源 XML 没有引用该关系 ID；删除这类孤立关系不会移除可访问内容。",
                    WorkbookRepairRiskLevel.Lossless,
                    unusedRelationships));
            }

            // Analyze all workbook-scoped definitions once.  The renderer is
            // not consulted: only proven broken/unused workbook names are
            // separated from valid, referenced and built-in definitions.
            var analysis = OpenXmlWorkbookRepairAnalysis.Create(archive, cache, cancellationToken);
            // Stored before the name and link actions are built, so callers can read the per-name
            // details behind each count in the texts below.
            LastAnalysis = analysis;

            // Broken names are selectable by default, while unused names (next block) are marked
            // not eligible and not selected.
            if (analysis.BrokenDefinedNameKeys.Count > 0)
            {
                actions.Add(new WorkbookRepairAction(
                    "PRUNE_BROKEN_DEFINED_NAMES",
                    "清理损坏或非法的定义名称",
                    "已扫描工作表、图表、数据验证和表格公式；将删除 " + analysis.BrokenDefinedNameKeys.Count +
                    " 个含 Excel 错误值或命名非法的无消费者名称。保留被引用名称和有效内置名称。",
                    WorkbookRepairRiskLevel.LowRisk,
                    new[] { "xl/workbook.xml" }));
            }

            if (analysis.UnusedDefinedNameKeys.Count > 0)
            {
                actions.Add(new WorkbookRepairAction(
                    "PRUNE_UNUSED_DEFINED_NAMES",
                    "清理未使用的定义名称",
                    "检测到 " + analysis.UnusedDefinedNameKeys.Count +
                    " 个未被任何公式、图表、数据验证或表格引用的冗余名称。执行后仅删除这些无消费者名称；该动作默认不勾选，请确认后选择。",
                    WorkbookRepairRiskLevel.LowRisk,
                    new[] { "xl/workbook.xml" },
                    isEligible: false,
                    selectedByDefault: false));
            }

            // Renaming also touches formula consumers. For that reason the affected list contains
            // a descriptive entry alongside the workbook part, not just part paths.
            if (analysis.InvalidDefinedNamesToRename.Count > 0)
            {
                actions.Add(new WorkbookRepairAction(
                    "RENAME_REFERENCED_INVALID_DEFINED_NAMES",
                    "修正被引用的非法定义名称",
                    "将 " + analysis.InvalidDefinedNamesToRename.Count +
                    " 个仍有公式消费者的非法名称改为合法唯一名称，并同步更新公式引用。",
                    WorkbookRepairRiskLevel.LowRisk,
                    new[] { "xl/workbook.xml", "公式消费者" }));
            }

            // The affected list is the unused link parts followed by the workbook part and its
            // relationships part.
            if (analysis.UnusedExternalLinkIndexes.Count > 0)
            {
                actions.Add(new WorkbookRepairAction(
                    "PRUNE_UNUSED_EXTERNAL_LINKS",
                    "移除无消费者的外部链接",
                    "已扫描工作表、图表、数据验证、表格公式和保留的定义名称；将移除 " +
                    analysis.UnusedExternalLinkIndexes.Count + " 条无消费者链接及其缓存部件，并同步删除仅引用这些链接的无消费者定义名称，再重新编号保留链接的公式索引。外部公式和当前单元格缓存值不变。",
                    WorkbookRepairRiskLevel.LowRisk,
                    analysis.UnusedExternalLinkParts.Concat(new[] { "xl/workbook.xml", "xl/_rels/workbook.xml.rels" })));
            }

            // Both trailing arguments take the same flag, `HasReferencedInvalidExternalLinkCache`.
            // The affected list is the referenced link parts followed by the external formula cell
            // locations.
            if (analysis.CanDetachExternalLinks)
            {
                actions.Add(new WorkbookRepairAction(
                    "DETACH_EXTERNAL_LINKS_PRESERVE_CACHED_VALUES",
                    "固化外部公式并完整断开链接",
                    "将 " + analysis.ExternalFormulaCells.Count + " 个具有缓存结果的外部公式固化为当前值，并移除引用这些链接的定义名称、外部引用、关系和 " + analysis.ReferencedExternalLinkParts.Count + " 个有消费者引用的外部链接部件。内部公式不变；无消费者的外部链接请另行勾选\"移除无消费者的外部链接\"一并清理。",
                    WorkbookRepairRiskLevel.ValuePreserving,
                    analysis.ReferencedExternalLinkParts.Concat(analysis.ExternalFormulaCells),
                    analysis.HasReferencedInvalidExternalLinkCache,
                    analysis.HasReferencedInvalidExternalLinkCache));
            }

            // Remove validation rules that reference invalid external links.
            if (analysis.BrokenExternalValidationParts.Count > 0)
            {
                actions.Add(new WorkbookRepairAction(
                    "REMOVE_BROKEN_EXTERNAL_VALIDATIONS",
                    "移除引用失效外部链接的数据验证",
                    "检测到 " + analysis.BrokenExternalValidationParts.Count + " 张工作表的\u0020数据验证（下拉列表）引用已失效的外部链接目标（#REF!）。将删除这些失效的数据验证规则，不改变任何单元格数据；清理后剩余外部公式均可安全固化为缓存值。",
                    WorkbookRepairRiskLevel.LowRisk,
                    analysis.BrokenExternalValidationParts));
            }

            // Returns an empty list whenever the workbook has a far-reaching defined name.
            // Otherwise it lists sheets that pass every guard in CanSafelyTrimWorksheet.
            var trimmableWorksheets = FindSafelyTrimmableWorksheets(archive, cache);
            if (trimmableWorksheets.Count > 0)
            {
                actions.Add(new WorkbookRepairAction(
                    "TRIM_INFLATED_USED_RANGE",
                    "裁剪工作表空白尾部格式",
                    "检测到 " + trimmableWorksheets.Count + " 张工作表的使用区域被空白尾部单元格或错误 dimension 声明放大。仅在不存在范围消费者时，移除真实内容边界之外的空白单元格并重写 dimension；该动作可能改变空白区域格式，必须显式确认。不会删除含值或公式的单元格。",
                    WorkbookRepairRiskLevel.HighRisk,
                    trimmableWorksheets,
                    isEligible: false,
                    selectedByDefault: false));
            }
            // Looked up case-insensitively after path normalization, so `XL/calcChain.xml` also
            // matches.
            var calculationChain = FindEntry(archive, "xl/calcChain.xml");
            // Only parts whose uncompressed length exceeds 10 × 1024 × 1024 = 10,485,760 bytes are
            // offered for removal; a smaller chain produces no action.
            if (calculationChain != null && calculationChain.Length > 10 * 1024 * 1024)
            {
                actions.Add(new WorkbookRepairAction(
                    "REMOVE_CALCULATION_CHAIN",
                    "清理异常膨胀的计算链",
                    "删除可由 Excel 根据现有公式重新生成的超大 calcChain 部件及其关系，并在工作簿中标记下次打开时执行完整重算。工作表公式和缓存值不变。",
                    WorkbookRepairRiskLevel.LowRisk,
                    new[] { "xl/calcChain.xml", "xl/_rels/workbook.xml.rels", "xl/workbook.xml" }));
            }

            // Computed once and read by the three style-cleanup actions and the invalid-reference
            // action below.
            var cellStyleAnalysis = OpenXmlCellStyleAnalysis.Create(archive, cache);

            var mismatchedCounts = FindStyleCountMismatches(archive);
            if (mismatchedCounts.Count > 0)
            {
                actions.Add(new WorkbookRepairAction(
                    "REWRITE_STYLE_COUNTS",
                    "纠正样式区块计数",
                    "检测到 " + mismatchedCounts.Count +
                    " 个样式区块的 count 与实际子项数量不一致。将只重写计数属性，不改变任何样式定义或引用。",
                    WorkbookRepairRiskLevel.Lossless,
                    mismatchedCounts));
            }

            // totalComponents counts every font, fill and border child. dupCount counts each child
            // whose serialized XML was already seen in its own collection.
            int dupCount, totalComponents;
            dupCount = CountDuplicateStyleComponents(archive, out totalComponents);
            // Offered when there are at least 100 duplicates, or when there is at least one
            // duplicate among more than 1000 components. For example, 50 duplicates in 800
            // components yields no action, while 1 duplicate in 1200 components does.
            if (dupCount >= 100 || (totalComponents > 1000 && dupCount > 0))
            {
                actions.Add(new WorkbookRepairAction(
                    "DEDUPLICATE_STYLE_COMPONENTS",
                    "合并完全相同的样式组成",
                    "检测到 " + totalComponents + " 个字体、填充和边框定义，其中 " + dupCount +
                    " 个 XML 结构完全相同。将合并重复项并同步重映射 cellXfs 与 cellStyleXfs 引用。",
                    WorkbookRepairRiskLevel.LowRisk,
                    new[] { "xl/styles.xml" }));
            }

            if (cellStyleAnalysis.ShouldOfferDuplicateCleanup)
            {
                actions.Add(new WorkbookRepairAction(
                    "DEDUPLICATE_CELL_STYLES",
                    "合并完全相同的单元格样式",
                    "检测到 " + cellStyleAnalysis.TotalStyles + " 个 cellXfs，其中 " +
                    cellStyleAnalysis.DuplicateStyles + " 个与更早样式结构完全相同。将合并这些重复项，并同步重映射工作表的单元格、行和列样式索引；不合并仅视觉近似的样式。",
                    WorkbookRepairRiskLevel.LowRisk,
                    new[] { "xl/styles.xml", "xl/worksheets/" }));
            }

            if (cellStyleAnalysis.ShouldOfferUnusedCleanup)
            {
                actions.Add(new WorkbookRepairAction(
                    "PRUNE_UNUSED_CELL_STYLES",
                    "清理未使用的单元格样式",
                    "检测到 " + cellStyleAnalysis.UnusedStyles +
                    " 个没有被任何单元格、行或列引用的 cellXfs。将保留默认样式和全部有效引用样式，删除未使用项并同步重映射索引。",
                    WorkbookRepairRiskLevel.LowRisk,
                    new[] { "xl/styles.xml", "xl/worksheets/" }));
            }

            if (cellStyleAnalysis.ShouldOfferNamedStyleCleanup)
            {
                actions.Add(new WorkbookRepairAction(
                    "PRUNE_UNUSED_NAMED_STYLES",
                    "清理未使用的命名样式",
                    "检测到 " + cellStyleAnalysis.TotalNamedStyles + " 个命名样式，其中 " +
                    cellStyleAnalysis.UnusedNamedStyles + " 个自定义样式没有被任何 cellXf 消费。将保留全部内置样式、Normal 样式和有消费者的自定义样式，并同步压缩 cellStyleXfs 索引。",
                    WorkbookRepairRiskLevel.LowRisk,
                    new[] { "xl/styles.xml" }));
            }

            // Both conditions must hold; invalid references with no cellXfs at all produce no
            // action.
            if (cellStyleAnalysis.InvalidReferences > 0 && cellStyleAnalysis.TotalStyles > 0)
            {
                actions.Add(new WorkbookRepairAction(
                    "NORMALIZE_INVALID_CELL_STYLE_REFERENCES",
                    "修正无效的样式索引",
                    "检测到 " + cellStyleAnalysis.InvalidReferences +
                    " 个无法解析或越界的工作表样式索引或样式组成引用。执行后这些引用将回退到默认样式或默认组成，可能改变对应区域的外观。",
                    WorkbookRepairRiskLevel.HighRisk,
                    cellStyleAnalysis.InvalidReferenceLocations.Take(DistantFormattingThreshold),
                    isEligible: false,
                    selectedByDefault: false));
            }

            var invalidCopies = FindInvalidPageSetupCopies(archive, cache);
            if (invalidCopies.Count > 0)
            {
                actions.Add(new WorkbookRepairAction(
                    "NORMALIZE_INVALID_PAGE_SETUP_COPIES",
                    "修正无效的打印份数",
                    "检测到 " + invalidCopies.Count +
                    " 张工作表的 pageSetup.copies 小于 1 或无法解析。将其修正为 1，其他页面设置不变。",
                    WorkbookRepairRiskLevel.LowRisk,
                    invalidCopies));
            }

            // Computed before the null check on analysis so the list is available to both the
            // bounds step and the action.
            var distantWorksheets = FindDistantFormattingWorksheets(archive, cache);
            if (analysis != null)
                analysis.SetDistantFormattingBounds(CollectDistantFormattingBounds(cache, distantWorksheets));
            if (distantWorksheets.Count > 0)
            {
                actions.Add(new WorkbookRepairAction(
                    "TRIM_DISTANT_FORMATTING",
                    "清理远离数据的格式残留并压缩使用区域",
                    "检测到 " + distantWorksheets.Count +
                    " 张工作表的使用区域被远离实际数据的空格式单元格放大。将仅删除边界外空白单元格并重写 dimension，不修改列定义、行跨度或条件格式；该动作可能改变空白区域格式，必须显式确认。",
                    WorkbookRepairRiskLevel.HighRisk,
                    distantWorksheets,
                    isEligible: false,
                    selectedByDefault: false));
            }

            // The list is empty unless at least one VML part contains an invalid OLE shape. When
            // it is not empty, it also includes every related ActiveX, relationship, drawing and
            // content-type part.
            var invalidControls = FindInvalidLegacyControlShapes(archive, cache);
            if (invalidControls.Count > 0)
            {
                actions.Add(new WorkbookRepairAction(
                    "REMOVE_INVALID_LEGACY_CONTROLS",
                    "移除无效的旧版 ActiveX 控件",
                    "检测到旧版绘图 VML 中的无效控件形状（形状 ID 含空格或不符合规范且标记为 OLE 对象），Office 会直接拒绝打开该工作簿。将删除这些形状，并同步移除关联的 ActiveX 部件、关系、内容类型声明和绘图占位形状；公式和单元格内容保持不变。",
                    WorkbookRepairRiskLevel.LowRisk,
                    invalidControls));
            }

            // The returned path is made absolute here, while the archive-based detectors work with
            // the path only through the archive.
            return new WorkbookRepairPlan(Path.GetFullPath(filePath), snapshot, actions);
        }


        /// <summary>
        /// Groups file entries by normalized path, ignoring case, and reports a path only when it
        /// has two or more copies and every copy has the same SHA-256 digest. For example,
        /// `xl/styles.xml` and `XL\styles.xml` with identical bytes give one result,
        /// `xl/styles.xml`. Copies that differ in content are left out entirely, so they are never
        /// listed for removal.
        /// </summary>
        internal static IReadOnlyList<string> FindIdenticalDuplicateParts(ZipArchive archive)
        {
            var identical = new List<string>();
            foreach (var group in archive.Entries
                     .Where(entry => !string.IsNullOrEmpty(entry.Name))
                     .GroupBy(entry => Normalize(entry.FullName), StringComparer.OrdinalIgnoreCase)
                     .Where(group => group.Count() > 1))
            {
                // Each copy is fully decompressed and hashed, so the cost grows with the size of
                // the duplicated parts.
                if (group.Select(ComputeEntryHash).Distinct(StringComparer.Ordinal).Count() == 1)
                {
                    identical.Add(group.Key);
                }
            }
            return identical.AsReadOnly();
        }

        /// <summary>
        /// Finds internal relationships that point nowhere and whose Id is never used by their
        /// source part. All normalized entry paths go into a case-insensitive set, and each .rels
        /// part is matched back to its source. A relationship is reported when its target is blank
        /// or resolves to a missing path, its Id is non-empty, and no relationship-namespace
        /// attribute in the source carries that Id. Package-level rels, missing sources and non-XML
        /// sources are skipped. Without a cache, a malformed part raises XmlException to the
        /// caller.
        /// </summary>
        internal static IReadOnlyList<string> FindUnreferencedBrokenRelationships(ZipArchive archive, OpenXmlPartDocumentCache cache = null)
        {
            var byTarget = new HashSet<string>(
                archive.Entries.Select(entry => Normalize(entry.FullName)),
                StringComparer.OrdinalIgnoreCase);
            var broken = new List<string>();
            foreach (var rels in archive.Entries.Where(entry =>
                entry.FullName.EndsWith(".rels", StringComparison.OrdinalIgnoreCase)))
            {
                var source = RelationshipSource(rels.FullName);
                if (string.IsNullOrEmpty(source)) continue;
                var sourceEntry = FindEntry(archive, source);
                if (sourceEntry == null || !IsXml(sourceEntry.FullName)) continue;
                var sourceDocument = LoadCached(sourceEntry, cache);
                if (sourceDocument == null) continue;
                var document = LoadCached(rels, cache);
                if (document == null) continue;
                foreach (var relationship in document.Descendants(PackageRelationships + "Relationship"))
                {
                    // External targets are URLs or files outside the package, so their absence
                    // from the archive says nothing about whether they are broken.
                    if (string.Equals((string)relationship.Attribute("TargetMode"), "External",
                        StringComparison.OrdinalIgnoreCase)) continue;
                    var id = (string)relationship.Attribute("Id") ?? string.Empty;
                    var target = (string)relationship.Attribute("Target") ?? string.Empty;
                    // A missing target alone is not enough. For example, an `rId3` pointing at a
                    // deleted drawing is kept while the sheet still has `r:id="rId3"`.
                    if ((string.IsNullOrWhiteSpace(target) || !byTarget.Contains(ResolveTarget(source, target))) &&
                        id.Length > 0 && !SourceReferencesRelationship(sourceDocument, id))
                        broken.Add(Normalize(rels.FullName) + "#" + id);
                }
            }
            return broken.AsReadOnly();
        }

        /// <summary>
        /// Uses the shared cache when one is given, and otherwise parses the entry fresh on every
        /// call.
        /// </summary>
        internal static XDocument LoadCached(ZipArchiveEntry entry, OpenXmlPartDocumentCache cache)
            => cache == null ? LoadXml(entry) : cache.Load(entry);

        /// <summary>
        /// For example, `r:id="rId2"` in the officeDocument relationships namespace counts as a use
        /// of rId2, but a plain `id="rId2"` or a text node containing rId2 does not. Matching is
        /// ordinal, so `RID2` does not match `rId2`.
        /// </summary>
        internal static bool SourceReferencesRelationship(XDocument source, string id)
        {
            // Relationship IDs are declared by office relationship namespaces.
            // They must not count as consumers when they merely look like an ID.
            return source.Root != null && source.Root.DescendantsAndSelf().Attributes()
                       .Any(attribute => string.Equals(attribute.Value, id, StringComparison.Ordinal) &&
                           attribute.Name.NamespaceName.IndexOf("relationships", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Returns worksheet parts whose inflated dimension could be shrunk to the real content
        /// bounds. Sheets that fail to parse are skipped silently.
        /// </summary>
        internal static IReadOnlyList<string> FindSafelyTrimmableWorksheets(ZipArchive archive, OpenXmlPartDocumentCache cache = null)
        {
            // A defined print/template range can reference cells beyond the
            // logical content range on any worksheet.  Do not offer an
            // aggressive range trim while any such workbook-scoped contract
            // exists; other auditable cleanup remains separately selectable.
            var workbook = FindEntry(archive, "xl/workbook.xml");
            if (workbook != null)
            {
                var workbookDocument = LoadCached(workbook, cache);
                if (workbookDocument != null && HasPrintOrTemplateRangeNames(workbookDocument))
                    return new List<string>().AsReadOnly();
            }

            var worksheets = new List<string>();
            // Any `.xml` entry under `xl/worksheets/` is scanned, including nested folders, while
            // `.rels` files there are excluded by the extension check.
            foreach (var entry in archive.Entries.Where(item =>
                Normalize(item.FullName).StartsWith("xl/worksheets/", StringComparison.OrdinalIgnoreCase) &&
                item.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
            {
                XDocument document;
                try
                {
                    document = LoadCached(entry, cache);
                }
                catch
                {
                    continue;
                }
                string trimmedDimension;
                // The computed dimension is discarded; only the yes/no outcome is used for
                // planning.
                if (document != null && CanSafelyTrimWorksheet(document, out trimmedDimension))
                    worksheets.Add(Normalize(entry.FullName));
            }
            return worksheets.AsReadOnly();
        }

        /// <summary>
        /// Returns true when any defined name (not only print areas) reaches a row of at least
        /// 500000 or a column of at least 10000. Only the text after the last `!` is tokenized on
        /// commas and spaces, and only the end point after `:` of each token is tested. For
        /// example, `Sheet1!$A$1:$XFD$1` yields `XFD$1`, which is column 16384, so the result is
        /// true.
        /// </summary>
        internal static bool HasPrintOrTemplateRangeNames(XDocument workbook)
        {
            if (workbook == null || workbook.Root == null) return false;
            // Genuine print areas and print titles can intentionally address
            // coordinates outside a logical dimension, including columns
            // beyond XFD.  Preserve the entire book's used range for such data
            // rather than claiming to remove trailing cells.
            foreach (var definition in workbook.Descendants().Where(item => item.Name.LocalName == "definedName"))
            {
                var value = definition.Value ?? string.Empty;
                // Names without a sheet qualifier, such as constants or purely relative formulas,
                // are not inspected.
                if (value.Length == 0 || value.IndexOf('!') < 0) continue;
                foreach (var token in value.Substring(value.LastIndexOf('!') + 1).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Trim removes only leading and trailing `$`, quote and double-quote
                    // characters. An inner `$`, as in `XFD$1`, is handled later by
                    // TryParseCellReference.
                    var endpoint = (token.Split(':').LastOrDefault() ?? string.Empty).Trim('$', '\'', '"');
                    if (HasOutOfBoundReference(endpoint)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tests one end point in three forms, in this order: cell reference, bare row number, then
        /// bare column letters. Any other shape counts as in range.
        /// </summary>
        private static bool HasOutOfBoundReference(string endpoint)
        {
            if (string.IsNullOrEmpty(endpoint)) return false;
            int row, column;
            // `B600000` returns true because of its row, `ZZZ1` returns true because of its column
            // (18278), and `Z100` returns false.
            if (TryParseCellReference(endpoint, out row, out column)) return row >= 500000 || column >= 10000;
            int numericRow;
            // Handles whole-row ranges such as `$1:$1048576`, whose end point is 1048576 and
            // therefore at least 500000.
            if (int.TryParse(endpoint.TrimStart('$'), out numericRow)) return numericRow >= 500000;
            // Column-only ranges may target the intentionally empty XFD tail.
            var text = endpoint.TrimStart('$');
            if (text.Length > 0 && text.All(char.IsLetter))
            {
                var number = 0;
                // Column letters are read in base 26 with A=1. For example, `XFD` = 24·676 + 6·26
                // + 4 = 16384.
                foreach (var character in text) number = number * 26 + (char.ToUpperInvariant(character) - 'A' + 1);
                return number >= 10000;
            }
            return false;
        }

        /// <summary>
        /// Decides whether a sheet's dimension can be shrunk, and outputs the new range. The last
        /// point of the declared dimension must be at least row 500000 or column 10000. The sheet
        /// must have no blocking range consumers and at most 10000 `&lt;c&gt;` elements, and every
        /// content cell needs a parseable address. Rows and blank cells beyond the content that
        /// carry anything besides the listed bookkeeping attributes also block the trim. For
        /// example, content at A1 and C5 plus a styled blank at D900000 with dimension `A1:D900000`
        /// gives `A1:C5`.
        /// </summary>
        internal static bool CanSafelyTrimWorksheet(XDocument worksheet, out string trimmedDimension)
        {
            trimmedDimension = string.Empty;
            if (worksheet == null || worksheet.Root == null) return false;
            var dimension = worksheet.Descendants().FirstOrDefault(item => item.Name.LocalName == "dimension");
            var original = (dimension == null ? string.Empty : (string)dimension.Attribute("ref")) ?? string.Empty;
            int dimensionRow, dimensionColumn;
            // A missing dimension or a modest one such as `A1:Z499999` returns false immediately,
            // so ordinary sheets are never trimmed.
            if (!TryParseCellReference(original.Split(':').LastOrDefault(), out dimensionRow, out dimensionColumn) || (dimensionRow < 500000 && dimensionColumn < 10000)) return false;
            // This is a real guard, not a heuristic label.  If another range
            // consumer exists, it may intentionally point outside content.
            var blockers = new HashSet<string>(new[] {
                "cols", "mergeCells", "hyperlinks", "dataValidations", "conditionalFormatting",
                "autoFilter", "drawing", "legacyDrawing", "legacyDrawingHF", "tableParts",
                "oleObjects", "controls", "sheetProtection", "extLst" }, StringComparer.OrdinalIgnoreCase);
            // The search covers all descendants, so a blocker nested anywhere (for example inside
            // extLst) disqualifies the sheet.
            if (worksheet.Root.Descendants().Any(item => blockers.Contains(item.Name.LocalName))) return false;
            // Guard against corrupt local dimensions before materializing
            // and scanning an enormous list of candidate cell elements.
            var cells = worksheet.Root.Descendants().Where(item => item.Name.LocalName == "c").ToList();
            // The cell count is checked before filtering by content, so the limit bounds all later
            // passes.
            if (cells.Count > 10000) return false;
            var content = cells.Where(HasCellContent).ToList();
            if (content.Count == 0) return false;
            var references = content.Select(item => ParseCellReference((string)item.Attribute("r")))
                .Where(item => item != null).ToList();
            // If any content cell lacks a parseable `r`, the true content bounds are unknown, so
            // the trim is refused.
            if (references.Count != content.Count) return false;
            var maxRow = references.Max(item => item.Item1);
            var maxColumn = references.Max(item => item.Item2);
            // Office and WPS also address repeated blank rows (for example
            // 5:6366) far beyond the logical content range.  Those definitions
            // intentionally create more visible rows than any actual cell.
            // Reject them as range consumers; do not rewrite a real content row.
            foreach (var rowElement in worksheet.Root.Descendants().Where(item => item.Name.LocalName == "row"))
            {
                int definedRow;
                if (int.TryParse((string)rowElement.Attribute("r"), out definedRow) && definedRow > maxRow)
                {
                    // For example, `<row r="6366" spans="1:3"/>` is tolerated, but adding `ht` or
                    // `customFormat` makes it a range consumer and blocks the trim.
                    if (rowElement.Attributes().Any(attribute =>
                        attribute.Name.LocalName != "r" && attribute.Name.LocalName != "spans"))
                        return false;
                }
            }
            // Formatting, protection, or an alternate value can sit beyond the
            // content range.
            foreach (var unreferenced in cells.Where(item => !HasCellContent(item)))
            {
                var unreferencedPosition = ParseCellReference((string)unreferenced.Attribute("r"));
                // Any blank cell without a parseable address blocks the trim, wherever it sits.
                if (unreferencedPosition == null) return false;
                // A blank beyond the bounds may carry only `r`, `s` and `t`. Anything else, such
                // as `cm` or `vm`, blocks the trim.
                if ((unreferencedPosition.Item1 > maxRow || unreferencedPosition.Item2 > maxColumn) &&
                    unreferenced.Attributes().Any(attribute =>
                        attribute.Name.LocalName != "r" && attribute.Name.LocalName != "s" && attribute.Name.LocalName != "t"))
                    return false;
            }
            // Content cells plus blank cells inside the content rectangle. The minimum can
            // therefore be a styled blank above or left of the first value, while the maximum
            // always equals the content maximum.
            var formatted = cells
                .Select(item => new { Cell = item, Position = ParseCellReference((string)item.Attribute("r")) })
                .Where(item => item.Position != null && (HasCellContent(item.Cell) ||
                    (item.Position.Item1 <= maxRow && item.Position.Item2 <= maxColumn)))
                .Select(item => item.Position)
                .ToList();
            if (formatted.Count == 0) return false;
            trimmedDimension = FormatRange(
                formatted.Min(item => item.Item1), formatted.Min(item => item.Item2),
                formatted.Max(item => item.Item1), formatted.Max(item => item.Item2));
            // Returns false when the recomputed range equals the declared one (ignoring case), so
            // nothing would change.
            return !string.Equals(original, trimmedDimension, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Counts cellXfs entries whose serialized XML repeats an earlier entry: three identical
        /// `&lt;xf&gt;` elements give 2. Attribute order and whitespace are part of the comparison,
        /// so reordered but equivalent entries count as distinct. A missing or unparsable styles
        /// part returns 0 with a total of 0.
        /// </summary>
        internal static int CountDuplicateCellStyles(ZipArchive archive, out int totalCellStyles)
        {
            totalCellStyles = 0;
            var styles = FindEntry(archive, "xl/styles.xml");
            if (styles == null) return 0;
            XDocument document;
            try
            {
                document = LoadXml(styles);
            }
            catch
            {
                return 0;
            }

            // Takes the first cellXfs anywhere in the document, not necessarily a direct child of
            // the root.
            var cellXfs = document.Descendants()
                .FirstOrDefault(item => item.Name.LocalName == "cellXfs");
            if (cellXfs == null) return 0;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            int duplicates = 0;
            foreach (var xf in cellXfs.Elements())
            {
                totalCellStyles++;
                if (!seen.Add(xf.ToString(SaveOptions.DisableFormatting))) duplicates++;
            }
            return duplicates;
        }

        /// <summary>
        /// Checks only direct children of the styles root against the listed container names. A
        /// container is reported when its `count` is missing, non-numeric or different from its
        /// number of child elements, for example `xl/styles.xml#fonts (3→4)`. A missing count uses
        /// a fixed label in place of the number.
        /// </summary>
        internal static IReadOnlyList<string> FindStyleCountMismatches(ZipArchive archive)
        {
            var mismatches = new List<string>();
            var entry = FindEntry(archive, "xl/styles.xml");
            if (entry == null) return mismatches.AsReadOnly();
            XDocument document;
            // A styles part that cannot be read or parsed yields no mismatches rather than an
            // error.
            try { document = LoadXml(entry); } catch { return mismatches.AsReadOnly(); }

            var containers = new HashSet<string>(new[] {
                "numFmts", "fonts", "fills", "borders", "cellStyleXfs", "cellXfs",
                "cellStyles", "dxfs", "tableStyles" }, StringComparer.Ordinal);
            foreach (var container in (document.Root == null ? Enumerable.Empty<XElement>() : document.Root.Elements())
                         .Where(item => containers.Contains(item.Name.LocalName)))
            {
                int expected;
                var actual = container.Elements().Count();
                if (!int.TryParse((string)container.Attribute("count"), out expected) || expected != actual)
                    mismatches.Add("xl/styles.xml#" + container.Name.LocalName + " (" + ((string)container.Attribute("count") ?? "缺失") + "→" + actual + ")");
            }
            return mismatches.AsReadOnly();
        }

        /// <summary>
        /// Counts repeated fonts, fills and borders, each compared only within its own collection.
        /// `total` sums all their children. For example, fonts [a, a, b] and fills [c, c] give 2
        /// duplicates out of 5. The first descendant with each name is used, and serialized XML
        /// (including whitespace preserved at load) is compared ordinally.
        /// </summary>
        internal static int CountDuplicateStyleComponents(ZipArchive archive, out int total)
        {
            total = 0;
            var entry = FindEntry(archive, "xl/styles.xml");
            if (entry == null) return 0;
            XDocument document;
            try { document = LoadXml(entry); } catch { return 0; }
            int duplicates = 0;
            string[] names = { "fonts", "fills", "borders" };
            foreach (var name in names)
            {
                var collection = document.Descendants().FirstOrDefault(item => item.Name.LocalName == name);
                if (collection == null) continue;
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var component in collection.Elements())
                {
                    total++;
                    if (!seen.Add(component.ToString(SaveOptions.DisableFormatting))) duplicates++;
                }
            }
            return duplicates;
        }

        /// <summary>
        /// Flags worksheet parts where any `pageSetup` has a `copies` attribute that is `0`,
        /// negative or not an integer, such as `-1` or `two`. A missing `copies` attribute is not
        /// flagged.
        /// </summary>
        internal static IReadOnlyList<string> FindInvalidPageSetupCopies(ZipArchive archive, OpenXmlPartDocumentCache cache = null)
        {
            var affected = new List<string>();
            foreach (var entry in archive.Entries.Where(item =>
                Normalize(item.FullName).StartsWith("xl/worksheets/", StringComparison.OrdinalIgnoreCase) &&
                item.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
            {
                XDocument document;
                try { document = LoadCached(entry, cache); } catch { continue; }
                if (document != null && document.Descendants()
                    .Where(item => item.Name.LocalName == "pageSetup")
                    .Attributes("copies")
                    .Any(attribute =>
                    {
                        int copies;
                        return !int.TryParse(attribute.Value, out copies) || copies < 1;
                    }))
                    affected.Add(Normalize(entry.FullName));
            }
            return affected.AsReadOnly();
        }

        /// <summary>
        /// Runs in two stages. First it finds VML parts containing an invalid OLE control shape,
        /// and returns an empty list if there are none. Otherwise it adds every `xl/activeX` entry,
        /// worksheet relationship parts with a control relationship, drawing parts whose `cNvPr`
        /// name contains `Host Control` or `ActiveX`, and the content-types part when ActiveX
        /// entries exist. Duplicates are removed ignoring case.
        /// </summary>
        internal static IReadOnlyList<string> FindInvalidLegacyControlShapes(ZipArchive archive, OpenXmlPartDocumentCache cache = null)
        {
            var affected = new List<string>();
            var invalidVmlParts = new List<string>();

            foreach (var entry in archive.Entries.Where(item => item.FullName.EndsWith(".vml", StringComparison.OrdinalIgnoreCase)))
            {
                XDocument document;
                try { document = LoadCached(entry, cache); } catch { continue; }
                if (document != null && document.Descendants().Any(IsInvalidLegacyControlShape))
                    invalidVmlParts.Add(Normalize(entry.FullName));
            }
            if (invalidVmlParts.Count == 0) return affected.AsReadOnly();

            affected.AddRange(invalidVmlParts);
            // The prefix test has no trailing slash, so it matches both `xl/activeX/` and any path
            // beginning `xl/activeX`, including its rels subfolder.
            affected.AddRange(archive.Entries
                .Where(entry => Normalize(entry.FullName).StartsWith("xl/activeX", StringComparison.OrdinalIgnoreCase))
                .Select(entry => Normalize(entry.FullName)));

            // Worksheet rels live under `xl/worksheets/_rels/`, so the worksheets prefix covers
            // them; a control type is recognised by the suffix `/control`.
            foreach (var entry in archive.Entries.Where(entry => entry.FullName.EndsWith(".rels", StringComparison.OrdinalIgnoreCase) &&
                                                                 Normalize(entry.FullName).StartsWith("xl/worksheets/", StringComparison.OrdinalIgnoreCase)))
            {
                XDocument document;
                try { document = LoadCached(entry, cache); } catch { continue; }
                if (document != null && document.Descendants(PackageRelationships + "Relationship")
                    .Any(item => ((string)item.Attribute("Type") ?? string.Empty).EndsWith("/control", StringComparison.OrdinalIgnoreCase)))
                    affected.Add(Normalize(entry.FullName));
            }

            foreach (var entry in archive.Entries.Where(item => Normalize(item.FullName).StartsWith("xl/drawings/", StringComparison.OrdinalIgnoreCase) &&
                                                                item.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
            {
                XDocument document;
                try { document = LoadCached(entry, cache); } catch { continue; }
                if (document != null && document.Descendants().Any(item =>
                    item.Name.LocalName == "cNvPr" &&
                    (((string)item.Attribute("name") ?? string.Empty).IndexOf("Host Control", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     ((string)item.Attribute("name") ?? string.Empty).IndexOf("ActiveX", StringComparison.OrdinalIgnoreCase) >= 0)))
                    affected.Add(Normalize(entry.FullName));
            }

            // The content-types part is listed only when ActiveX entries exist, since removing
            // them changes its declarations.
            if (archive.Entries.Any(entry => Normalize(entry.FullName).StartsWith("xl/activeX", StringComparison.OrdinalIgnoreCase)))
                affected.Add("[Content_Types].xml");
            return affected.Distinct(StringComparer.OrdinalIgnoreCase).ToList().AsReadOnly();
        }

        /// <summary>
        /// Reports whether formatting lies beyond the content bounds by more than the threshold.
        /// Bounds come from cells holding a formula, value or inline string. The check then looks,
        /// in order, at blank cells, the dimension end, each conditional-formatting range end and
        /// column definitions. A sheet with no content cells returns false. With content in rows
        /// 30–50 and a threshold of 20, a blank styled cell at row 71 or row 9 triggers, while rows
        /// 10 and 70 do not.
        /// </summary>
        internal static bool HasDistantFormatting(XDocument worksheet, int distanceThreshold = DistantFormattingThreshold)
        {
            if (worksheet == null || worksheet.Root == null) return false;
            var cells = worksheet.Descendants().Where(item => item.Name.LocalName == "c").ToList();
            var contentCells = cells.Where(HasCellContent)
                .Select(item => ParseCellReference((string)item.Attribute("r") ?? string.Empty))
                .Where(item => item != null)
                .ToList();
            if (contentCells.Count == 0) return false;

            var contentMinRow = contentCells.Min(item => item.Item1);
            var contentMaxRow = contentCells.Max(item => item.Item1);
            var contentMinColumn = contentCells.Min(item => item.Item2);
            var contentMaxColumn = contentCells.Max(item => item.Item2);

            foreach (var cell in cells)
            {
                if (HasCellContent(cell)) continue;
                var position = ParseCellReference((string)cell.Attribute("r") ?? string.Empty);
                if (position == null) continue;
                // Blank cells are the only test that also looks before the content start; the
                // dimension, conditional-formatting and column tests below look only past the
                // maximum.
                if (position.Item1 > contentMaxRow + distanceThreshold ||
                    position.Item2 > contentMaxColumn + distanceThreshold ||
                    position.Item1 < contentMinRow - distanceThreshold ||
                    position.Item2 < contentMinColumn - distanceThreshold) return true;
            }

            var dimension = worksheet.Descendants().FirstOrDefault(item => item.Name.LocalName == "dimension");
            var dimensionEnd = dimension == null ? string.Empty : (((string)dimension.Attribute("ref") ?? string.Empty)
                            .Split(':').LastOrDefault() ?? string.Empty);
            int dimensionRow;
            int dimensionColumn;
            // Only the end of the dimension is tested; for example, with content through row 50,
            // `A1:C71` triggers and `A1:C70` does not.
            if (TryParseCellReference(dimensionEnd, out dimensionRow, out dimensionColumn) &&
                (dimensionRow > contentMaxRow + distanceThreshold || dimensionColumn > contentMaxColumn + distanceThreshold))
                return true;

            foreach (var conditionalFormatting in worksheet.Descendants().Where(item => item.Name.LocalName == "conditionalFormatting"))
            {
                foreach (var segment in ((string)conditionalFormatting.Attribute("sqref") ?? string.Empty)
                    .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int row;
                    int column;
                    if (TryParseCellReference(segment.Split(':').LastOrDefault() ?? string.Empty, out row, out column) &&
                        (row > contentMaxRow + distanceThreshold || column > contentMaxColumn + distanceThreshold))
                        return true;
                }
            }

            foreach (var column in worksheet.Descendants().Where(item => item.Name.LocalName == "col"))
            {
                int minimum;
                int maximum;
                // A `<col>` span reaching far right triggers. For example, with content through
                // column E (5), `min="1" max="16384"` exceeds 25 and counts.
                if (int.TryParse((string)column.Attribute("min") ?? string.Empty, out minimum) &&
                    int.TryParse((string)column.Attribute("max") ?? string.Empty, out maximum) &&
                    (maximum > contentMaxColumn + distanceThreshold ||
                     minimum > contentMaxColumn + distanceThreshold)) return true;
            }

            return false;
        }

        /// <summary>
        /// Lists worksheet parts with distant formatting. Large parts are judged only from
        /// aggregate facts already held by the cache. A large part without such facts is skipped
        /// rather than parsed. Smaller parts are loaded and passed to HasDistantFormatting. The
        /// result is always empty when a defined name reaches far rows or columns.
        /// </summary>
        internal static IReadOnlyList<string> FindDistantFormattingWorksheets(ZipArchive archive, OpenXmlPartDocumentCache cache = null)
        {
            // Formatting outside the explicit range can be intentionally used
            // by print or template contracts; preserve those deliberately.
            var workbook = FindEntry(archive, "xl/workbook.xml");
            if (workbook != null)
            {
                var workbookDocument = LoadCached(workbook, cache);
                if (workbookDocument != null && HasPrintOrTemplateRangeNames(workbookDocument))
                    return new List<string>().AsReadOnly();
            }
            var affected = new List<string>();
            foreach (var entry in archive.Entries.Where(item =>
                Normalize(item.FullName).StartsWith("xl/worksheets/", StringComparison.OrdinalIgnoreCase) &&
                item.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
            {
                var partName = Normalize(entry.FullName);
                if (cache != null && cache.IsLargePart(entry))
                {
                    // Large sheets consume only the aggregate span facts.
                    OpenXmlDistantFormattingScanner.Facts facts;
                    // Both the facts lookup and the check are keyed by the normalized part name,
                    // and the check runs only as a delegate handed to the cache.
                    if (cache.TryGetDistantFormattingFacts(partName, out facts) &&
                        cache.GetDistantFormatting(partName, () => OpenXmlDistantFormattingScanner.HasDistantFormatting(
                            entry, facts, DistantFormattingThreshold)))
                        affected.Add(partName);
                    continue;
                }
                XDocument document;
                try { document = LoadCached(entry, cache); } catch { continue; }
                if (document == null) continue;
                // Without a cache the check runs directly; with one, the cache receives the same
                // check as a delegate under the part name.
                if (cache != null ? cache.GetDistantFormatting(partName, () => HasDistantFormatting(document, DistantFormattingThreshold)) :
                    HasDistantFormatting(document, DistantFormattingThreshold)) affected.Add(partName);
            }
            return affected.AsReadOnly();
        }

        /// <summary>
        /// Maps each listed part to its bounds, but only when the cache holds scanner facts that
        /// report content. Parts without such facts are omitted, and a null list or cache gives an
        /// empty map. Keys are compared ignoring case.
        /// </summary>
        internal static IReadOnlyDictionary<string, DistantFormattingBounds> CollectDistantFormattingBounds(
            OpenXmlPartDocumentCache cache, IEnumerable<string> partNames)
        {
            var result = new Dictionary<string, DistantFormattingBounds>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in partNames ?? Enumerable.Empty<string>())
            {
                OpenXmlDistantFormattingScanner.Facts facts;
                if (cache != null && cache.TryGetDistantFormattingFacts(name, out facts) && facts.HasContent)
                    result[name] = facts.ToBounds();
            }
            return result;
        }

        /// <summary>
        /// An element is invalid only if it is named `shape` (any namespace), has an `ole`
        /// attribute equal to `t` or `true` ignoring case, and has an id that contains a space or
        /// does not match the pattern. A shape with no `ole` attribute, or with `ole="f"`, is
        /// always accepted.
        /// </summary>
        internal static bool IsInvalidLegacyControlShape(XElement shape)
        {
            if (shape == null || shape.Name.LocalName != "shape") return false;
            var id = (string)shape.Attribute("id") ?? string.Empty;
            var ole = shape.Attributes().FirstOrDefault(attribute => attribute.Name.LocalName == "ole");
            // Both t and true mean an OLE application object for Excel VML.
            return ole != null &&
                (string.Equals(ole.Value, "t", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(ole.Value, "true", StringComparison.OrdinalIgnoreCase)) &&
                (id.IndexOf(' ') >= 0 || !LegacyControlShapeIdPattern.IsMatch(id));
        }

        /// <summary>
        /// A cell counts as content when it has a formula, a value or an inline string child. A
        /// cell with only a style attribute is blank.
        /// </summary>
        private static bool HasCellContent(XElement cell)
        {
            return cell.Elements().Any(item =>
                item.Name.LocalName == "f" || item.Name.LocalName == "v" || item.Name.LocalName == "is");
        }

        /// <summary>
        /// Wraps the parser for LINQ use; null means the text is not a valid A1 address.
        /// </summary>
        private static Tuple<int, int> ParseCellReference(string value)
        {
            int row, column;
            return TryParseCellReference(value, out row, out column) ? Tuple.Create(row, column) : null;
        }

        /// <summary>
        /// Parses A1-style text into a 1-based row and column. For example, `$AB$12` gives column
        /// 28 and row 12. Text needs at least one letter and a positive integer row, so `12`, `AB`
        /// and `A0` all fail. Trailing text after the digits makes the row parse fail.
        /// </summary>
        internal static bool TryParseCellReference(string value, out int row, out int column)
        {
            row = 0;
            column = 0;
            if (string.IsNullOrEmpty(value)) return false;

            // OOXML stores absolute references with $ markers: $A$1.  Skip
            // them before the column letters and before the row number.
            int index = 0;
            while (index < value.Length && value[index] == '$') index++;
            for (; index < value.Length && char.IsLetter(value[index]); index++)
                column = column * 26 + (char.ToUpperInvariant(value[index]) - 'A' + 1);
            while (index < value.Length && value[index] == '$') index++;
            return column > 0 && int.TryParse(value.Substring(index), out row) && row > 0;
        }

        /// <summary>
        /// A single-cell range collapses to one address, for example (3,2,3,2) gives `B3` rather
        /// than `B3:B3`.
        /// </summary>
        private static string FormatRange(int minRow, int minColumn, int maxRow, int maxColumn)
        {
            var start = FormatCellReference(minRow, minColumn);
            var end = FormatCellReference(maxRow, maxColumn);
            return string.Equals(start, end, StringComparison.Ordinal) ? start : start + ":" + end;
        }

        /// <summary>
        /// Converts a 1-based column to letters by bijective base-26. For example, column 28: 27 %
        /// 26 = 1 gives `B`, then 27 / 26 = 1, then 0 gives `A`, so the result is `AB12` for row
        /// 12.
        /// </summary>
        private static string FormatCellReference(int row, int column)
        {
            var letters = string.Empty;
            for (; column > 0; column /= 26)
            {
                column -= 1;
                letters = ((char)('A' + column % 26)) + letters;
            }
            return letters + row;
        }

        /// <summary>
        /// Parses one entry with DTDs prohibited, so a DOCTYPE raises XmlException, and with no
        /// external resolution. Whitespace is preserved, so it takes part in the serialized-XML
        /// comparisons.
        /// </summary>
        internal static XDocument LoadXml(ZipArchiveEntry entry)
        {
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            };
            using (var stream = entry.Open())
            using (var reader = XmlReader.Create(stream, settings))
            {
                return XDocument.Load(reader, LoadOptions.PreserveWhitespace);
            }
        }

        /// <summary>
        /// Linear search comparing normalized paths ignoring case; when duplicates exist, the first
        /// one in archive order is returned.
        /// </summary>
        internal static ZipArchiveEntry FindEntry(ZipArchive archive, string name)
        {
            return archive.Entries.FirstOrDefault(entry =>
                string.Equals(Normalize(entry.FullName), Normalize(name), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Maps a .rels path to the part it describes. For example,
        /// `xl/worksheets/_rels/sheet1.xml.rels` gives `xl/worksheets/sheet1.xml`. The
        /// package-level `_rels/.rels` and paths without a `/_rels/` segment give an empty string.
        /// </summary>
        internal static string RelationshipSource(string relationshipPart)
        {
            var normalized = Normalize(relationshipPart);
            if (string.Equals(normalized, "_rels/.rels", StringComparison.OrdinalIgnoreCase)) return string.Empty;
            var marker = normalized.LastIndexOf("/_rels/", StringComparison.OrdinalIgnoreCase);
            return marker < 0 ? string.Empty : normalized.Substring(0, marker + 1) + normalized
                .Substring(marker + "/_rels/".Length, normalized.Length - marker - "/_rels/".Length - ".rels".Length);
        }

        /// <summary>
        /// Resolves a relationship target against its source's folder. For example, source
        /// `xl/worksheets/sheet1.xml` with `../drawings/d1.xml` gives `xl/drawings/d1.xml`, while
        /// `/xl/styles.xml` is taken from the package root. Backslashes become slashes and
        /// percent-escapes are decoded before normalizing.
        /// </summary>
        internal static string ResolveTarget(string sourcePart, string target)
        {
            if (string.IsNullOrWhiteSpace(target)) return string.Empty;
            var unescaped = Uri.UnescapeDataString(target.Replace('\\', '/'));
            var slash = sourcePart.LastIndexOf('/');
            var sourceDirectory = slash < 0 ? string.Empty : sourcePart.Substring(0, slash + 1);
            return Normalize(unescaped.StartsWith("/", StringComparison.Ordinal) ? unescaped : sourceDirectory + unescaped);
        }

        /// <summary>
        /// Produces a slash-separated path without leading slashes, empty segments or `.` segments,
        /// and applies `..` to the preceding segment. For example,
        /// `/xl//./worksheets/../styles.xml` gives `xl/styles.xml`. A `..` with nothing before it
        /// is dropped, so paths never climb above the root.
        /// </summary>
        internal static string Normalize(string value)
        {
            var segments = new List<string>();
            foreach (var raw in (value ?? string.Empty).Replace('\\', '/').TrimStart('/').Split('/'))
            {
                if (raw == "..")
                {
                    if (segments.Count > 0) segments.RemoveAt(segments.Count - 1);
                }
                else if (raw.Length > 0 && raw != ".") segments.Add(raw);
            }
            return string.Join("/", segments);
        }

        /// <summary>
        /// Hashes the decompressed bytes with SHA-256 and returns Base64 text, so copies compare by
        /// content regardless of how they were compressed.
        /// </summary>
        private static string ComputeEntryHash(ZipArchiveEntry entry)
        {
            using (var stream = entry.Open())
            using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(stream));
        }

        /// <summary>
        /// Both extensions are accepted because a relationship's source can itself be a .rels part.
        /// </summary>
        private static bool IsXml(string name)
        {
            return name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ||
                   name.EndsWith(".rels", StringComparison.OrdinalIgnoreCase);
        }
    }
}
