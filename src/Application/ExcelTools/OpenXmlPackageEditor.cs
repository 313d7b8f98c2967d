/*
 * Applies workbook repair actions directly to an .xlsx zip package. Apply opens the file once in
 * update mode and sends each WorkbookRepairAction, by its Code, to a matching private routine. It
 * returns one WorkbookRepairActionResult per action, in input order. Most routines load a single
 * XML part as an XDocument, change it, and write it back through RewriteXmlEntry, which deletes
 * the entry and re-creates it under the same name. Large parts are instead copied node by node
 * through XmlReader and XmlWriter into a temporary file, which then replaces the entry. Every
 * action sees the edits made by the actions before it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Threading;
using System.Globalization;
using TalveVia.Domain.ExcelTools;

namespace TalveVia.Application.ExcelTools
{
    /// <summary>
    /// The only instance state is LargePartThresholdBytes. Every routine below is static and
    /// receives the open ZipArchive, so nothing is kept between calls to Apply.
    /// </summary>
    public sealed class OpenXmlPackageEditor : IOpenXmlPackageEditor, IWorkbookRepairExecutor, IWorkbookRepairExecutor2
    {
        /// <summary>
        /// Namespace of package relationship parts (*.rels). Relationship elements are found by
        /// this expanded name, so a rels part written in another namespace yields no matches.
        /// </summary>
        private static readonly XNamespace PackageRelationships = "http://schemas.openxmlformats.org/package/2006/relationships";
        /// <summary>
        /// SpreadsheetML main namespace, used to query workbook, worksheet and styles elements by
        /// full name. Several style routines match by local name only instead.
        /// </summary>
        private static readonly XNamespace Spreadsheet = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        /// <summary>
        /// Namespace of [Content_Types].xml, whose Override elements are removed by
        /// RemoveContentTypeOverrides.
        /// </summary>
        private static readonly XNamespace ContentTypes = "http://schemas.openxmlformats.org/package/2006/content-types";
        /// <summary>
        /// Matches a bracketed run of decimal digits, such as the "[2]" in "[2]Sheet1!A1".
        /// Detecting, collecting and renumbering external-link indexes in formulas and defined
        /// names all rest on this one pattern. A formula with no match is treated as local.
        /// </summary>
        private static readonly Regex ExternalReference = new Regex(@"\[[0-9]+\]", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Local names of elements whose text is formula text, compared case-insensitively. The
        /// streaming rewriters and the index collector treat only these elements as formulas, so
        /// formula text in any other element is neither scanned nor changed.
        /// </summary>
        private static readonly HashSet<string> StreamingFormulaElements = new HashSet<string>(
            new[] { "f", "formula", "formula1", "formula2", "calculatedColumnFormula", "totalsRowFormula" },
            StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Uncompressed size above which Apply lists a part in largePartNames. Only the detach
        /// action uses that list to choose its streaming path; the rename, link-pruning and
        /// distant-formatting paths ask the part cache instead.
        /// </summary>
        internal long LargePartThresholdBytes { get; set; } = OpenXmlPartDocumentCache.DefaultLargePartThresholdBytes;

        /// <summary>
        /// Runs the actions with no precomputed analysis and no cancellation. The main overload
        /// builds an analysis only when a listed action needs one.
        /// </summary>
        public IReadOnlyList<WorkbookRepairActionResult> Apply(string filePath, IEnumerable<WorkbookRepairAction> actions)
        {
            return Apply(filePath, actions, null, CancellationToken.None);
        }

        /// <summary>
        /// Same as the main overload, but without cancellation. A non-null analysis is used as
        /// given and is not rebuilt.
        /// </summary>
        public IReadOnlyList<WorkbookRepairActionResult> Apply(
            string filePath,
            IEnumerable<WorkbookRepairAction> actions,
            OpenXmlWorkbookRepairAnalysis workbookAnalysis)
        {
            return Apply(filePath, actions, workbookAnalysis, CancellationToken.None);
        }

        /// <summary>
        /// Runs every action against one archive opened for update and returns the results in
        /// action order. An unknown code produces a failed result, not an exception. An exception
        /// thrown by a routine, such as a missing cached value during detaching, propagates and
        /// ends the whole call.
        /// </summary>
        public IReadOnlyList<WorkbookRepairActionResult> Apply(
            string filePath,
            IEnumerable<WorkbookRepairAction> actions,
            OpenXmlWorkbookRepairAnalysis workbookAnalysis,
            CancellationToken cancellationToken)
        {
            var results = new List<WorkbookRepairActionResult>();
            // Cancellation is checked before the archive is opened and before each action, never
            // inside one, so an action that has started always runs to its end.
            cancellationToken.ThrowIfCancellationRequested();
            // All edits accumulate in this update-mode archive and are written to the file when it
            // is disposed at the end of the using block. Disposal also happens when an action
            // throws, so edits made by earlier actions are still written.
            using (var archive = ZipFile.Open(filePath, ZipArchiveMode.Update))
            {
                // One document cache serves the whole run. It is handed to the analysis and to the
                // rename, link-pruning and distant-formatting routines, whose large-part decisions
                // come from its IsLargePart check.
                var packageCache = new OpenXmlPartDocumentCache(archive, null, null, null, null);
                // A null action sequence is treated as empty and gives an empty result list.
                // Materialising the list lets it be scanned for analysis needs first and iterated
                // afterwards.
                var actionList = actions == null ? new List<WorkbookRepairAction>() : actions.ToList();
                // Measured once, from uncompressed entry lengths, before any action runs. A part
                // that an earlier action shrinks or grows keeps its original classification. Names
                // are normalized and compared case-insensitively.
                var largePartNames = new HashSet<string>(
                    archive.Entries
                        .Where(entry => entry.Length > LargePartThresholdBytes)
                        .Select(entry => OpenXmlPackageRepairPlanner.Normalize(entry.FullName)),
                    StringComparer.OrdinalIgnoreCase);
                // 只有定义名称和外部链接篇章会从跨部件扫描中获益；
                // 普通修复不会支付这一次性扫描开销。
                var needsWorkbookAnalysis = actionList.Any(action =>
                    action.Code == "PRUNE_BROKEN_DEFINED_NAMES" ||
                    action.Code == "PRUNE_UNUSED_DEFINED_NAMES" ||
                    action.Code == "RENAME_REFERENCED_INVALID_DEFINED_NAMES" ||
                    action.Code == "PRUNE_UNUSED_EXTERNAL_LINKS");
                // A caller-supplied analysis is used as is. The PRUNE and RENAME branches below
                // dereference it without a null check, which is why it is built here for exactly
                // those codes. The detach and distant-formatting branches accept a null analysis.
                if (workbookAnalysis == null && needsWorkbookAnalysis)
                {
                    workbookAnalysis = OpenXmlWorkbookRepairAnalysis.Create(archive, packageCache, cancellationToken);
                }

                // Actions run strictly in list order on the same archive, so a later action sees
                // parts rewritten by earlier ones. An action listed twice runs twice.
                foreach (var action in actionList)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (action.Code == "REMOVE_IDENTICAL_DUPLICATE_PART")
                    {
                        // The success flag is true only when at least one duplicate entry was
                        // deleted.
                        var removed = RemoveIdenticalDuplicates(archive, action.AffectedParts);
                        results.Add(new WorkbookRepairActionResult(action.Code, removed > 0, "已移除 " + removed + " 个完全相同的重复部件。"));
                    }
                    else if (action.Code == "REMOVE_UNREFERENCED_BROKEN_RELATIONSHIP")
                    {
                        var removed = RemoveBrokenRelationships(archive, action.AffectedParts);
                        results.Add(new WorkbookRepairActionResult(action.Code, removed > 0, "已移除 " + removed + " 个未被引用的无效关系。"));
                    }
                    else if (action.Code == "PRUNE_BROKEN_DEFINED_NAMES")
                    {
                        // Keys come from the analysis as it stood before this run's actions; they
                        // are not re-derived from the current workbook.
                        var removed = PruneDefinedNames(archive, workbookAnalysis.BrokenDefinedNameKeys);
                        results.Add(new WorkbookRepairActionResult(action.Code, removed > 0, "已移除 " + removed + " 个损坏（#REF!）或命名非法的无消费者定义名称。"));
                    }
                    else if (action.Code == "PRUNE_UNUSED_DEFINED_NAMES")
                    {
                        var removed = PruneDefinedNames(archive, workbookAnalysis.UnusedDefinedNameKeys);
                        results.Add(new WorkbookRepairActionResult(action.Code, removed > 0, "已移除 " + removed + " 个经消费者扫描确认未使用的定义名称。"));
                    }
                    else if (action.Code == "RENAME_REFERENCED_INVALID_DEFINED_NAMES")
                    {
                        // The reported count is the number of names renamed, not the number of
                        // formulas rewritten.
                        var renamed = RenameReferencedInvalidDefinedNames(archive, packageCache, workbookAnalysis);
                        results.Add(new WorkbookRepairActionResult(action.Code, renamed > 0, "已修正 " + renamed + " 个被引用的非法定义名称并同步公式消费者。"));
                    }
                    else if (action.Code == "PRUNE_UNUSED_EXTERNAL_LINKS")
                    {
                        // removed counts the dropped externalReference entries. The remapped and
                        // removedNames counts come back through out parameters for the message.
                        var removed = PruneUnusedExternalLinks(archive, packageCache, workbookAnalysis, out var remapped, out var removedNames);
                        results.Add(new WorkbookRepairActionResult(action.Code, removed > 0, "已移除 " + removed + " 条无消费者外部链接和 " + removedNames + " 个仅引用这些链接的定义名称，并重新编号 " + remapped + " 个公式引用；公式和工作表缓存值保持不变。"));
                    }
                    else if (action.Code == "DETACH_EXTERNAL_LINKS_PRESERVE_CACHED_VALUES")
                    {
                        // Success depends on whether any external-link part was deleted, not on
                        // how many formulas were turned into values.
                        DetachExternalLinks(archive, workbookAnalysis, largePartNames, out var formulas, out var parts);
                        results.Add(new WorkbookRepairActionResult(action.Code, parts > 0, "已将 " + formulas + " 个外部公式固化为缓存值，并移除 " + parts + " 个外部链接部件。"));
                    }
                    else if (action.Code == "REMOVE_BROKEN_EXTERNAL_VALIDATIONS")
                    {
                        var removed = RemoveBrokenExternalValidations(archive);
                        // When nothing was removed, the action still counts as repaired if a fresh
                        // scan finds no broken validation left, for example after an earlier
                        // detach has already removed them.
                        var repaired = removed > 0 || CountBrokenExternalValidations(archive) == 0;
                        results.Add(new WorkbookRepairActionResult(action.Code, repaired, "已移除 " + removed + " 条引用失效外部链接的数据验证规则。"));
                    }
                    else if (action.Code == "TRIM_INFLATED_USED_RANGE")
                    {
                        // The return value counts rewritten sheets; trimmedCells totals the blank
                        // cells removed across them.
                        var trimmed = TrimInflatedUsedRanges(archive, action.AffectedParts, out var trimmedCells);
                        results.Add(new WorkbookRepairActionResult(action.Code, trimmed > 0, "已重写 " + trimmed + " 张工作表的使用区域，并移除真实内容边界之外的 " + trimmedCells + " 个空白单元格。"));
                    }
                    else if (action.Code == "TRIM_DISTANT_FORMATTING")
                    {
                        var trimmed = TrimDistantFormatting(archive, packageCache, workbookAnalysis, action.AffectedParts);
                        results.Add(new WorkbookRepairActionResult(action.Code, trimmed > 0, "已压缩 " + trimmed + " 张工作表的 使用区域（删除远距空白格式、重写维度并收缩超界条件格式）。"));
                    }
                    else if (action.Code == "REMOVE_CALCULATION_CHAIN")
                    {
                        // Returns false only when no calcChain part exists.
                        var removed = RemoveCalculationChain(archive);
                        results.Add(new WorkbookRepairActionResult(action.Code, removed, removed ? "已移除异常膨胀的计算链，并标记工作簿在下次打开时执行完整重算。" : "未找到可移除的计算链部件。"));
                    }
                    else if (action.Code == "DEDUPLICATE_CELL_STYLES")
                    {
                        var removed = DeduplicateCellStyles(archive, out var remapped);
                        // Re-analysing the styles after the merge lets an action with nothing left
                        // to merge still report success, as long as duplicate cleanup is no longer
                        // offered.
                        var repaired = removed > 0 || !OpenXmlCellStyleAnalysis.Create(archive, null).ShouldOfferDuplicateCleanup;
                        results.Add(new WorkbookRepairActionResult(action.Code, repaired, "已合并 " + removed + " 个完全相同的 cellXfs，并重映射 " + remapped + " 个工作表样式引用。"));
                    }
                    else if (action.Code == "PRUNE_UNUSED_CELL_STYLES")
                    {
                        var removed = PruneUnusedCellStyles(archive, out var remapped);
                        var repaired = removed > 0 || !OpenXmlCellStyleAnalysis.Create(archive, null).ShouldOfferUnusedCleanup;
                        results.Add(new WorkbookRepairActionResult(action.Code, repaired, "已清理 " + removed + " 个未使用的 cellXfs，并重映射 " + remapped + " 个工作表样式引用。"));
                    }
                    else if (action.Code == "PRUNE_UNUSED_NAMED_STYLES")
                    {
                        var namedRemoved = PruneUnusedNamedStyles(archive, out var baseRemoved);
                        // 用再次分析而不是差值判断修复是否可验收：即使本次在此前的部分修复之后无需删除
                        // ——之前的步骤已先消除了可清理的差集——只要残留的未消费样式未超出门限就不能终止。
                        var repaired = namedRemoved > 0 || !OpenXmlCellStyleAnalysis.Create(archive, null).ShouldOfferNamedStyleCleanup;
                        results.Add(new WorkbookRepairActionResult(action.Code, repaired, "已清理 " + namedRemoved + " 个无消费者的自定义命名样式，并移除 " + baseRemoved + " 个不再使用的 cellStyleXfs。"));
                    }
                    else if (action.Code == "REWRITE_STYLE_COUNTS")
                    {
                        var rewritten = RewriteStyleCounts(archive);
                        // A run that rewrote nothing still succeeds when the planner finds no
                        // count mismatch remaining.
                        var repaired = rewritten > 0 || OpenXmlPackageRepairPlanner.FindStyleCountMismatches(archive).Count == 0;
                        results.Add(new WorkbookRepairActionResult(action.Code, repaired, "已纠正 " + rewritten + " 个样式区块的 count。"));
                    }
                    else if (action.Code == "DEDUPLICATE_STYLE_COMPONENTS")
                    {
                        var removed = DeduplicateStyleComponents(archive, out var remapped);
                        var repaired = removed > 0 || OpenXmlPackageRepairPlanner.CountDuplicateStyleComponents(archive, out _) == 0;
                        results.Add(new WorkbookRepairActionResult(action.Code, repaired, "已合并 " + removed + " 个完全相同的字体、填充或边框，并重映射 " + remapped + " 个 xf 引用。"));
                    }
                    else if (action.Code == "NORMALIZE_INVALID_CELL_STYLE_REFERENCES")
                    {
                        // Success means at least one attribute was reset to index 0.
                        var normalized = NormalizeInvalidCellStyleReferences(archive);
                        results.Add(new WorkbookRepairActionResult(action.Code, normalized > 0, "已将 " + normalized + " 个无效样式索引回退到默认样式。"));
                    }
                    else if (action.Code == "NORMALIZE_INVALID_PAGE_SETUP_COPIES")
                    {
                        var normalized = NormalizeInvalidPageSetupCopies(archive, action.AffectedParts);
                        results.Add(new WorkbookRepairActionResult(action.Code, normalized > 0, "已将 " + normalized + " 张工作表的打印份数修正为 1。"));
                    }
                    else if (action.Code == "REMOVE_INVALID_LEGACY_CONTROLS")
                    {
                        var removed = RemoveInvalidLegacyControls(archive);
                        results.Add(new WorkbookRepairActionResult(action.Code, removed > 0, "已移除 " + removed + " 个无效旧版控件相关项（VML 控件形状、ActiveX 部件与关系、内容类型声明和绘图占位形状）。"));
                    }
                    else
                    {
                        // An unknown code produces a failed result and does not stop the remaining
                        // actions.
                        results.Add(new WorkbookRepairActionResult(action.Code, false, "当前包编辑器不支持该动作。"));
                    }

                    // 每个动作取得的缓存文档只存活到该动作结束；后续写入和门禁都会重新读取确认后的包内容。
                    packageCache.Clear();
                }
            }

            // Results are returned read-only, one per action, in the order the actions ran.
            return results.AsReadOnly();
        }

        /// <summary>
        /// For each requested part name, finds every zip entry whose normalized name matches it,
        /// since one zip can hold several entries with the same name. Deletes all but the first and
        /// returns how many were deleted.
        /// </summary>
        private static int RemoveIdenticalDuplicates(ZipArchive archive, IEnumerable<string> partNames)
        {
            var removed = 0;
            // Requested names are de-duplicated case-insensitively, so a name listed twice is
            // processed once.
            foreach (var partName in partNames.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var matches = archive.Entries
                    .Where(entry => string.Equals(OpenXmlPackageRepairPlanner.Normalize(entry.FullName), partName, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // With fewer than two matching entries there is nothing to remove.
                if (matches.Count < 2)
                {
                    continue;
                }

                // The first entry is the one kept. Every other copy is read fully into memory and
                // compared byte for byte; if even one differs, the whole group is left untouched,
                // so only exact copies are deleted.
                var content = ReadBytes(matches[0]);
                if (!matches.Skip(1).Any(entry => !content.SequenceEqual(ReadBytes(entry))))
                {
                    foreach (var duplicate in matches.Skip(1).ToList())
                    {
                        duplicate.Delete();
                        removed++;
                    }
                }
            }

            return removed;
        }

        /// <summary>
        /// Each reference has the form "&lt;rels part&gt;#&lt;relationship Id&gt;", for example
        /// "xl/_rels/workbook.xml.rels#rId7". ParseReference drops malformed references. References
        /// are grouped by rels part so that each part is loaded and rewritten once.
        /// </summary>
        private static int RemoveBrokenRelationships(ZipArchive archive, IEnumerable<string> references)
        {
            var removed = 0;
            foreach (var group in references.Select(ParseReference).Where(item => item != null)
                         .GroupBy(item => item.Item1, StringComparer.OrdinalIgnoreCase))
            {
                // A rels part that can no longer be found is skipped.
                var entry = OpenXmlPackageRepairPlanner.FindEntry(archive, group.Key);
                if (entry == null)
                {
                    continue;
                }

                var document = OpenXmlPackageRepairPlanner.LoadXml(entry);
                // Ids are compared ordinally, so "rId7" does not match "RID7".
                var ids = new HashSet<string>(group.Select(item => item.Item2), StringComparer.Ordinal);
                var relationships = document.Descendants(PackageRelationships + "Relationship")
                    .Where(item => ids.Contains((string)item.Attribute("Id") ?? string.Empty))
                    .ToList();
                foreach (var relationship in relationships)
                {
                    relationship.Remove();
                    removed++;
                }

                // The part is rewritten only when at least one relationship was removed.
                if (relationships.Count > 0)
                {
                    RewriteXmlEntry(archive, entry, document);
                }
            }

            return removed;
        }

        /// <summary>
        /// Removes every definedName whose key, as produced by
        /// OpenXmlWorkbookRepairAnalysis.DefinedNameKey, is in keys. Drops definedNames containers
        /// left empty and returns the number of names removed.
        /// </summary>
        private static int PruneDefinedNames(ZipArchive archive, IEnumerable<string> keys)
        {
            // Null or empty keys return 0 without opening the workbook.
            var targets = new HashSet<string>(keys ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            if (targets.Count == 0)
            {
                return 0;
            }

            var entry = OpenXmlPackageRepairPlanner.FindEntry(archive, "xl/workbook.xml");
            if (entry == null)
            {
                return 0;
            }

            var workbook = OpenXmlPackageRepairPlanner.LoadXml(entry);
            // Keys are compared ordinally, so they must match the analysis key format exactly,
            // including case.
            var removedDefinitions = workbook.Descendants(Spreadsheet + "definedName")
                .Where(item => targets.Contains(OpenXmlWorkbookRepairAnalysis.DefinedNameKey(item)))
                .ToList();
            foreach (var item in removedDefinitions)
            {
                item.Remove();
            }

            // 已确认两侧无消费者，直接删除仅保存这些定义的空 definedNames 容器。
            foreach (var container in workbook.Descendants(Spreadsheet + "definedNames").Where(item => !item.Elements().Any()).ToList())
            {
                container.Remove();
            }

            // Empty containers removed above are saved only together with a removed definition.
            // When nothing was removed, the workbook entry is not rewritten.
            if (removedDefinitions.Count > 0)
            {
                RewriteXmlEntry(archive, entry, workbook);
            }

            return removedDefinitions.Count;
        }

        /// <summary>
        /// Renames invalid defined names that formulas still use. Applies the analysis rename map
        /// to the workbook's definedName elements and their formula text, then to formula text in
        /// every other XML part except the external-link parts. Returns the number of names in the
        /// applied map.
        /// </summary>
        private static int RenameReferencedInvalidDefinedNames(
            ZipArchive archive,
            OpenXmlPartDocumentCache cache,
            OpenXmlWorkbookRepairAnalysis analysis)
        {
            // With nothing to rename, the method returns before loading the workbook.
            if (analysis.InvalidDefinedNamesToRename.Count == 0)
            {
                return 0;
            }

            var workbookEntry = OpenXmlPackageRepairPlanner.FindEntry(archive, "xl/workbook.xml");
            if (workbookEntry == null)
            {
                return 0;
            }

            // Loaded through the cache, so a document the analysis already parsed can be reused.
            var workbook = OpenXmlPackageRepairPlanner.LoadCached(workbookEntry, cache);
            // 映射和已写入工作簿的名称都由规范化规划产生；
            // 此处只消费规划结果，避免编辑器与写入前校验之间的策略漂移。
            var targets = new HashSet<string>(
                analysis.InvalidDefinedNamesToRename,
                StringComparer.OrdinalIgnoreCase);
            // Only map entries whose key is one of the names to rename are applied. Keys compare
            // case-insensitively, so an entry for "My_Name" also applies to a definedName written
            // "my_name".
            var replacements = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (analysis.DefinedNameRenameMap != null)
            {
                foreach (var pair in analysis.DefinedNameRenameMap)
                {
                    if (targets.Contains(pair.Key))
                    {
                        replacements[pair.Key] = pair.Value;
                    }
                }
            }
            else
            {
                // 仅用于测试和兼容自行构造的旧分析对象；
                // 完整分析在引用扫描后已经携带跨工作表统一的映射。
                foreach (var pair in BuildLocalRenameMap(workbook, targets))
                {
                    replacements[pair.Key] = pair.Value;
                }
            }

            // An empty map leaves the package untouched.
            if (replacements.Count == 0)
            {
                return 0;
            }
            // A definedName is renamed if its own name is a key. Its formula text then has every
            // key replaced in turn, because one name's formula can refer to another name being
            // renamed.
            foreach (var definition in workbook.Descendants(Spreadsheet + "definedName"))
            {
                var name = (string)definition.Attribute("name") ?? string.Empty;
                if (replacements.TryGetValue(name, out var replacement))
                {
                    definition.SetAttributeValue("name", replacement);
                }

                var formula = definition.Value;
                foreach (var pair in replacements)
                {
                    formula = OpenXmlWorkbookRepairAnalysis.ReplaceDefinedName(formula, pair.Key, pair.Value);
                }

                definition.Value = formula;
            }

            // Once the map is non-empty, the workbook is rewritten unconditionally, even if no
            // text actually changed.
            RewriteXmlEntry(archive, workbookEntry, workbook);

            var formulaElements = new HashSet<string>(
                new[] { "f", "formula", "formula1", "formula2", "calculatedColumnFormula", "totalsRowFormula" },
                StringComparer.OrdinalIgnoreCase);
            // Scans every other .xml part, which covers worksheets, tables and any other part
            // holding formula elements. The workbook was handled above, and externalLinks parts
            // are left as they are. The list is materialised first because rewriting parts changes
            // archive.Entries.
            foreach (var entry in archive.Entries
                         .Where(item => item.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                         .Where(item => !string.Equals(OpenXmlPackageRepairPlanner.Normalize(item.FullName), "xl/workbook.xml", StringComparison.OrdinalIgnoreCase))
                         .Where(item => !OpenXmlPackageRepairPlanner.Normalize(item.FullName).StartsWith("xl/externalLinks/", StringComparison.OrdinalIgnoreCase))
                         .ToList())
            {
                // Parts the cache reports as large are rewritten by streaming with the same
                // replacement chain, so they are never loaded into a full XDocument.
                if (cache != null && cache.IsLargePart(entry))
                {
                    RewriteFormulaTextStreaming(archive, entry, value =>
                    {
                        foreach (var pair in replacements)
                        {
                            value = OpenXmlWorkbookRepairAnalysis.ReplaceDefinedName(value, pair.Key, pair.Value);
                        }

                        return value;
                    });
                    continue;
                }

                XDocument document;
                // A part that fails to parse, or that the cache returns as null, is skipped
                // without failing the action.
                try
                {
                    document = OpenXmlPackageRepairPlanner.LoadCached(entry, cache);
                }
                catch
                {
                    continue;
                }

                if (document == null)
                {
                    continue;
                }

                var changed = false;
                // Only leaf formula elements are edited, so a container that has child elements is
                // never overwritten with its concatenated text.
                foreach (var formulaElement in document.Descendants()
                             .Where(item => formulaElements.Contains(item.Name.LocalName) && !item.HasElements))
                {
                    var original = formulaElement.Value;
                    var replacement = original;
                    foreach (var pair in replacements)
                    {
                        replacement = OpenXmlWorkbookRepairAnalysis.ReplaceDefinedName(replacement, pair.Key, pair.Value);
                    }

                    if (!string.Equals(replacement, original, StringComparison.Ordinal))
                    {
                        formulaElement.Value = replacement;
                        changed = true;
                    }
                }

                if (changed)
                {
                    RewriteXmlEntry(archive, entry, document);
                }
            }

            // The return value counts renamed names, whatever the number of formulas that actually
            // changed.
            return replacements.Count;
        }

        /// <summary>
        /// Fallback map built directly from the workbook, for analyses that carry no rename map.
        /// Null or empty input gives an empty map. Keys are case-insensitive, so a later pair from
        /// the builder overwrites an earlier one whose key differs only in case.
        /// </summary>
        private static Dictionary<string, string> BuildLocalRenameMap(XDocument workbook, ISet<string> targets)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (workbook == null || targets == null || targets.Count == 0)
            {
                return map;
            }

            foreach (var pair in OpenXmlWorkbookRepairAnalysis.BuildDefinedNameRenameMap(
                         workbook,
                         targets.ToList()))
            {
                map[pair.Key] = pair.Value;
            }

            return map;
        }

        /// <summary>
        /// Removes externalReference entries whose target part the analysis marked unused, and the
        /// defined names that used them. Renumbers the surviving [n] indexes in the workbook and in
        /// parts listed as external-reference consumers. Then deletes the link parts, their rels
        /// parts and their content-type overrides. Returns the number of references removed.
        /// </summary>
        private static int PruneUnusedExternalLinks(
            ZipArchive archive,
            OpenXmlPartDocumentCache cache,
            OpenXmlWorkbookRepairAnalysis workbookAnalysis,
            out int remappedFormulaCount,
            out int removedNameCount)
        {
            remappedFormulaCount = 0;
            removedNameCount = 0;
            // The index list, and later the part list, both come from the analysis. An empty index
            // list ends the method here with every count at 0.
            if (workbookAnalysis.UnusedExternalLinkIndexes.Count == 0)
            {
                return 0;
            }

            var workbookEntry = OpenXmlPackageRepairPlanner.FindEntry(archive, "xl/workbook.xml");
            var relationshipsEntry = OpenXmlPackageRepairPlanner.FindEntry(archive, "xl/_rels/workbook.xml.rels");
            // Without both the workbook and its rels part nothing can be resolved, so the package
            // is left untouched.
            if (workbookEntry == null || relationshipsEntry == null)
            {
                return 0;
            }

            var workbook = OpenXmlPackageRepairPlanner.LoadXml(workbookEntry);
            var relationships = OpenXmlPackageRepairPlanner.LoadXml(relationshipsEntry);
            if (workbook == null || relationships == null)
            {
                return 0;
            }

            // Document order gives each externalReference its 1-based index: the first is [1], the
            // second [2], and so on.
            var externalReferences = workbook.Descendants(Spreadsheet + "externalReference").ToList();
            // 只在重排编号之前按真实部件目标判断“未使用”；编号从 1 开始。
            // TargetMode、相对路径歧义和元素顺序都不会被当成消费者。
            var unusedParts = new HashSet<string>(workbookAnalysis.UnusedExternalLinkParts ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            // Maps each original index to its resolved target part. An index with no resolvable
            // target is never removed.
            var targetsByIndex = OpenXmlWorkbookRepairAnalysis.ReadExternalLinkTargetsByIndex(archive, externalReferences);
            var removedOriginalIndexes = new HashSet<int>();
            for (var originalIndex = 1; originalIndex <= externalReferences.Count; originalIndex++)
            {
                if (targetsByIndex.TryGetValue(originalIndex, out var target) && unusedParts.Contains(OpenXmlPackageRepairPlanner.Normalize(target)))
                {
                    removedOriginalIndexes.Add(originalIndex);
                }
            }
            if (removedOriginalIndexes.Count == 0)
            {
                return 0;
            }

            // Surviving indexes are renumbered densely, in order. With three references and [2]
            // removed, indexMap is {1→1, 3→2}: "[3]Book!A1" becomes "[2]Book!A1" and [1] stays as
            // it is.
            var indexMap = new Dictionary<int, int>();
            var nextIndex = 1;
            for (var originalIndex = 1; originalIndex <= externalReferences.Count; originalIndex++)
            {
                if (!removedOriginalIndexes.Contains(originalIndex))
                {
                    indexMap[originalIndex] = nextIndex++;
                }
            }

            // Relationship Ids of the removed references, collected so that their rels entries and
            // target parts can be deleted.
            var removedIds = new HashSet<string>(StringComparer.Ordinal);
            // Walking backwards keeps the positions of references not yet visited stable while
            // elements are removed, so index + 1 still equals the original index.
            for (var index = externalReferences.Count - 1; index >= 0; index--)
            {
                if (removedOriginalIndexes.Contains(index + 1))
                {
                    // The attribute is matched by local name "id", so the prefixed
                    // relationship-namespace attribute is found without naming its namespace. A
                    // reference without one contributes an empty Id, which matches no
                    // relationship.
                    removedIds.Add((string)externalReferences[index].Attributes().FirstOrDefault(attribute => attribute.Name.LocalName == "id") ?? string.Empty);
                    externalReferences[index].Remove();
                }
            }

            // Must run before the remap below. It tests original indexes, and after renumbering, a
            // name that used [3] would read [2] and be removed by mistake.
            removedNameCount = RemoveDefinedNamesReferencingIndexes(workbook, removedOriginalIndexes);
            foreach (var empty in workbook.Descendants(Spreadsheet + "externalReferences").Where(item => !item.Elements().Any()).ToList())
            {
                empty.Remove();
            }

            // Targets are resolved relative to xl/workbook.xml before the relationships are
            // removed, so the part paths are still known when the parts are deleted at the end.
            var removedTargets = relationships.Descendants(PackageRelationships + "Relationship")
                .Where(item => removedIds.Contains((string)item.Attribute("Id") ?? string.Empty))
                .Select(item => OpenXmlPackageRepairPlanner.ResolveTarget("xl/workbook.xml", (string)item.Attribute("Target") ?? string.Empty))
                .Where(item => item.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            foreach (var relationship in relationships.Descendants(PackageRelationships + "Relationship")
                         .Where(item => removedIds.Contains((string)item.Attribute("Id") ?? string.Empty))
                         .ToList())
            {
                relationship.Remove();
            }

            // Defined names left in the workbook are renumbered with the same map as sheet
            // formulas, and then both workbook parts are written.
            remappedFormulaCount += RemapExternalReferenceIndexes(workbook, indexMap);
            RewriteXmlEntry(archive, workbookEntry, workbook);
            RewriteXmlEntry(archive, relationshipsEntry, relationships);

            // 仅重映射外部链接的公式消费者。外部链接部件移除便已删除其自身的外部定义，不能为编号连续性误改它们。
            var remapParts = new HashSet<string>(workbookAnalysis.ExternalReferenceParts ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            // Consumers are limited to parts the analysis recorded as holding external references,
            // excluding the workbook and the external-link parts themselves.
            foreach (var entry in archive.Entries
                         .Where(item => item.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                         .Where(item => !string.Equals(OpenXmlPackageRepairPlanner.Normalize(item.FullName), "xl/workbook.xml", StringComparison.OrdinalIgnoreCase))
                         .Where(item => !OpenXmlPackageRepairPlanner.Normalize(item.FullName).StartsWith("xl/externalLinks/", StringComparison.OrdinalIgnoreCase))
                         .Where(item => remapParts.Contains(OpenXmlPackageRepairPlanner.Normalize(item.FullName)))
                         .ToList())
            {
                if (cache != null && cache.IsLargePart(entry))
                {
                    // Large consumers are rewritten by streaming. An [n] whose index is not in the
                    // map, either because it was removed or because it does not parse, is left as
                    // written.
                    remappedFormulaCount += RewriteFormulaTextStreaming(archive, entry, value =>
                        ExternalReference.Replace(value, match =>
                            int.TryParse(
                                match.Value.Trim('[', ']'),
                                out var originalIndex) &&
                            indexMap.TryGetValue(originalIndex, out var mappedIndex)
                                ? "[" + mappedIndex + "]"
                                : match.Value));
                    continue;
                }

                XDocument document;
                try
                {
                    document = OpenXmlPackageRepairPlanner.LoadXml(entry);
                }
                catch
                {
                    continue;
                }

                if (document == null)
                {
                    continue;
                }

                // Only parts with at least one changed formula are rewritten.
                var remapped = RemapExternalReferenceIndexes(document, indexMap);
                if (remapped != 0)
                {
                    remappedFormulaCount += remapped;
                    RewriteXmlEntry(archive, entry, document);
                }
            }

            // PartName values in content-type overrides are absolute, hence the leading slash
            // added to each target.
            RemoveContentTypeOverrides(archive, removedTargets.Select(part => "/" + part));
            foreach (var target in removedTargets)
            {
                var part = OpenXmlPackageRepairPlanner.FindEntry(archive, target);
                part?.Delete();
                // Derives the part's own rels path: "xl/externalLinks/externalLink2.xml" gives
                // "xl/externalLinks/_rels/externalLink2.xml.rels". A name with no slash gives
                // "_rels/<name>.rels".
                var separator = target.LastIndexOf('/');
                var relPart = (separator < 0 ? string.Empty : target.Substring(0, separator + 1)) +
                              "_rels/" + target.Substring(separator + 1) + ".rels";
                OpenXmlPackageRepairPlanner.FindEntry(archive, relPart)?.Delete();
            }

            // Reports the number of references removed. This can be smaller than the analysis list
            // when some indexes had no matching target.
            return removedOriginalIndexes.Count;
        }

        /// <summary>
        /// Removes every definedName whose text contains a bracketed index from removedIndexes,
        /// drops definedNames containers left empty, and returns the count. The regex captures the
        /// whole number: with {2} removed, "[2]Rates!A1" goes and "[12]Rates!A1" stays.
        /// </summary>
        private static int RemoveDefinedNamesReferencingIndexes(XDocument workbook, ISet<int> removedIndexes)
        {
            if (removedIndexes.Count == 0)
            {
                return 0;
            }

            var removed = workbook.Descendants(Spreadsheet + "definedName")
                .Where(item =>
                {
                    var value = item.Value ?? string.Empty;
                    // Text with no '[' cannot contain an external index, so the regex is not run
                    // on it.
                    if (value.IndexOf('[') < 0)
                    {
                        return false;
                    }

                    foreach (Match match in ExternalReference.Matches(value))
                    {
                        if (int.TryParse(match.Value.Trim('[', ']'), out var index) && removedIndexes.Contains(index))
                        {
                            return true;
                        }
                    }

                    return false;
                })
                .ToList();
            foreach (var item in removed)
            {
                item.Remove();
            }

            // 保持 workbook 结构有效；只删除 definedName 因本次断链而耗尽的容器。
            foreach (var container in workbook.Descendants(Spreadsheet + "definedNames").Where(item => !item.Elements().Any()).ToList())
            {
                container.Remove();
            }

            return removed.Count;
        }

        /// <summary>
        /// Applies mutate to the text of every leaf formula element in a part without loading the
        /// part into an XDocument. A first, read-only pass counts the leaves whose text would
        /// change. Only when that count is non-zero does a second pass copy the part node by node
        /// into a temp file with the mutated text, and that file replaces the entry. Returns the
        /// first-pass count.
        /// </summary>
        private static int RewriteFormulaTextStreaming(
            ZipArchive archive,
            ZipArchiveEntry entry,
            Func<string, string> mutate)
        {
            // DTDs are refused and entity expansion is capped at zero characters, so a part cannot
            // declare entities that grow during the read.
            var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersFromEntities = 0 };
            var changed = 0;
            using (var input = entry.Open())
            using (var reader = XmlReader.Create(input, readerSettings))
            {
                // An empty part has nothing to change.
                if (!reader.Read())
                {
                    return 0;
                }

                bool advanced;
                do
                {
                    advanced = true;
                    if (reader.NodeType == XmlNodeType.Element &&
                        StreamingFormulaElements.Contains(reader.LocalName))
                    {
                        // XNode.ReadFrom leaves the reader on the node after the end
                        // tag. Clearing advanced makes the loop condition skip its Read; an extra
                        // Read would step over a sibling, such as the next formula element.
                        var element = (XElement)XNode.ReadFrom(reader);
                        // DescendantsAndSelf also counts a formula element that is itself a leaf.
                        // mutate is called here only for the comparison, and its result is
                        // discarded.
                        foreach (var leaf in element.DescendantsAndSelf()
                                     .Where(item => StreamingFormulaElements.Contains(item.Name.LocalName) && !item.HasElements))
                        {
                            if (!string.Equals(mutate(leaf.Value), leaf.Value, StringComparison.Ordinal))
                            {
                                changed++;
                            }
                        }

                        advanced = false;
                    }
                }
                while (!advanced || reader.Read());
            }

            // No leaf would change, so the entry is not rewritten.
            if (changed == 0)
            {
                return 0;
            }

            // The copy has no XML declaration and no BOM. CloseOutput is false because the
            // FileStream is disposed by its own using block.
            var writerSettings = new XmlWriterSettings
            {
                OmitXmlDeclaration = true,
                Indent = false,
                Encoding = new UTF8Encoding(false),
                CloseOutput = false
            };
            // Each call writes to a fresh GUID-named file under a shared folder in the system temp
            // path. The finally block deletes it whether or not the copy succeeded.
            var tempDirectory = Path.Combine(Path.GetTempPath(), "TalveVia");
            Directory.CreateDirectory(tempDirectory);
            var tempPath = Path.Combine(tempDirectory, "StreamingEdit-" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                using (var input = entry.Open())
                using (var reader = XmlReader.Create(input, readerSettings))
                using (var output = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
                using (var writer = XmlWriter.Create(output, writerSettings))
                {
                    if (!reader.Read())
                    {
                        return 0;
                    }

                    bool advanced;
                    do
                    {
                        // XNode.ReadFrom 已把读取器移到下一节点时不再调用 Read。
                        advanced = true;
                        // Only elements, end tags, text, CDATA, whitespace and comments are
                        // written; other node kinds reaching this switch are passed over.
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                var local = reader.LocalName;
                                var formula = StreamingFormulaElements.Contains(local);
                                // The start tag is rebuilt with its original prefix and namespace,
                                // so the copy keeps the source's namespace layout.
                                writer.WriteStartElement(reader.Prefix, local, reader.NamespaceURI);
                                WriteElementAttributes(reader, writer);
                                // An empty element such as <f/> is closed at once, and the loop
                                // reads on normally.
                                if (reader.IsEmptyElement)
                                {
                                    writer.WriteEndElement();
                                }
                                else if (formula)
                                {
                                    // ReadFrom consumes the formula element through its end tag.
                                    // The start tag written above is therefore closed here by
                                    // WriteEndElement, and the loop must skip its next Read.
                                    var element = (XElement)XNode.ReadFrom(reader);
                                    if (!element.HasElements)
                                    {
                                        writer.WriteString(mutate(element.Value));
                                    }
                                    else
                                    {
                                        // For a formula element with child elements, only its leaf
                                        // formula descendants are changed, and its child nodes are
                                        // written inside the start tag that is already open.
                                        foreach (var leaf in element.Descendants()
                                                     .Where(item => StreamingFormulaElements.Contains(item.Name.LocalName) && !item.HasElements)
                                                     .ToList())
                                        {
                                            leaf.Value = mutate(leaf.Value);
                                        }

                                        foreach (var node in element.Nodes())
                                        {
                                            node.WriteTo(writer);
                                        }
                                    }

                                    writer.WriteEndElement();
                                    advanced = false;
                                }
                                break;
                            case XmlNodeType.EndElement:
                                writer.WriteEndElement();
                                break;
                            case XmlNodeType.Text:
                                writer.WriteString(reader.Value);
                                break;
                            case XmlNodeType.CDATA:
                                writer.WriteCData(reader.Value);
                                break;
                            case XmlNodeType.Whitespace:
                            case XmlNodeType.SignificantWhitespace:
                                writer.WriteWhitespace(reader.Value);
                                break;
                            case XmlNodeType.Comment:
                                writer.WriteComment(reader.Value);
                                break;
                        }
                    }
                    while (!advanced || reader.Read());
                }

                // The entry is replaced only after every using block has flushed and closed the
                // temp file.
                ReplaceEntryFromTempFile(archive, entry, tempPath);
                return changed;
            }
            finally
            {
                try
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch
                {
                    // 临时文件清理不能覆盖原始修复结果。
                }
            }
        }

        /// <summary>
        /// Swaps an entry's content for a file's bytes. The old entry is deleted first, so the new
        /// entry created under the same full name is the only one with that name.
        /// </summary>
        private static void ReplaceEntryFromTempFile(ZipArchive archive, ZipArchiveEntry entry, string sourcePath)
        {
            var fullName = entry.FullName;
            entry.Delete();
            var replacement = archive.CreateEntry(fullName, CompressionLevel.Optimal);
            using (var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read))
            using (var destination = replacement.Open())
            {
                source.CopyTo(destination);
            }
        }

        /// <summary>
        /// Copies the attributes of the element the reader is on. Namespace declarations are
        /// re-emitted explicitly, so the writer does not have to infer them: xmlns:r="…" is written
        /// with the prefix "r", and a bare xmlns with the empty prefix.
        /// </summary>
        private static void WriteElementAttributes(XmlReader reader, XmlWriter writer)
        {
            if (!reader.HasAttributes)
            {
                return;
            }

            for (var index = 0; index < reader.AttributeCount; index++)
            {
                reader.MoveToAttribute(index);
                if (string.Equals(reader.NamespaceURI, "http://www.w3.org/2000/xmlns/", StringComparison.Ordinal))
                {
                    var prefix = reader.LocalName == "xmlns" ? string.Empty : reader.LocalName;
                    writer.WriteAttributeString("xmlns", prefix, reader.NamespaceURI, reader.Value);
                    continue;
                }

                writer.WriteAttributeString(reader.Prefix, reader.LocalName, reader.NamespaceURI, reader.Value);
            }
            // Returns the reader to the element so callers can still test IsEmptyElement and
            // continue from the right node.
            reader.MoveToElement();
        }

        /// <summary>
        /// Streams a large worksheet into a temp file while making these changes: removes blank
        /// cells far from bounds, resets the dimension ref to bounds, and clamps row spans and
        /// column definitions that run far past bounds.MaxColumn. It also truncates or drops
        /// conditional-formatting ranges. The entry is replaced only if something changed, and the
        /// return value says whether it was.
        /// </summary>
        private static bool TrimDistantFormattingStreaming(
            ZipArchive archive,
            ZipArchiveEntry entry,
            DistantFormattingBounds bounds)
        {
            var readerSettings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersFromEntities = 0
            };
            var writerSettings = new XmlWriterSettings
            {
                OmitXmlDeclaration = true,
                Indent = false,
                Encoding = new UTF8Encoding(false),
                CloseOutput = false
            };

            var tempDirectory = Path.Combine(Path.GetTempPath(), "TalveVia");
            Directory.CreateDirectory(tempDirectory);
            var tempPath = Path.Combine(tempDirectory, "DistantTrim-" + Guid.NewGuid().ToString("N") + ".xml");
            var changed = false;
            try
            {
                using (var input = entry.Open())
                using (var reader = XmlReader.Create(input, readerSettings))
                using (var output = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
                using (var writer = XmlWriter.Create(output, writerSettings))
                {
                    if (!reader.Read())
                    {
                        return false;
                    }

                    bool advanced;
                    do
                    {
                        advanced = true;
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                var local = reader.LocalName;
                                if (local == "c")
                                {
                                    // HandleCell returns true when it consumed the whole cell with
                                    // ReadOuterXml, in which case the loop must not Read again.
                                    advanced = !HandleCell(reader, writer, bounds, OpenXmlPackageRepairPlanner.DistantFormattingThreshold, ref changed);
                                }
                                else if (local == "dimension")
                                {
                                    // 与门禁及编辑器口径保持同一口径：只以真正承载内容、公式、缓存值的
                                    // 单元格为准，不得把格式标记推高的 used-range 当成 ref 的目标。
                                    var target = EditorFormatRange(
                                        bounds.MinRow,
                                        bounds.MinColumn,
                                        bounds.MaxRow,
                                        bounds.MaxColumn);
                                    var current = reader.GetAttribute("ref") ?? string.Empty;
                                    // The dimension is always rewritten with the target ref, even
                                    // when it already matched; changed is set only when the value
                                    // really differs.
                                    WriteStartElementWithAttribute(reader, writer, "ref", target);
                                    if (!string.Equals(current, target, StringComparison.OrdinalIgnoreCase))
                                    {
                                        changed = true;
                                    }

                                    // A non-empty dimension element keeps its end tag, which the
                                    // EndElement case writes later.
                                    CloseIfEmpty(reader, writer);
                                }
                                else if (local == "row")
                                {
                                    // 行号语义与单元格记录保持一致；只清除远超真实内容右边界的行跨度，
                                    // 不引用可能同样异常高的 used-range 右边界。
                                    var spans = reader.GetAttribute("spans");
                                    // With bounds.MaxColumn 6 and threshold T, spans "1:16384"
                                    // exceeds 6 + T and becomes "1:6". A span ending at or below 6
                                    // + T is copied unchanged.
                                    if (!string.IsNullOrEmpty(spans) && MaxSpanColumn(spans) > bounds.MaxColumn + OpenXmlPackageRepairPlanner.DistantFormattingThreshold)
                                    {
                                        WriteStartElementWithAttribute(
                                            reader,
                                            writer,
                                            "spans",
                                            "1:" + bounds.MaxColumn.ToString(CultureInfo.InvariantCulture));
                                        changed = true;
                                        CloseIfEmpty(reader, writer);
                                    }
                                    else
                                    {
                                        WriteGenericStart(reader, writer);
                                    }
                                }
                                else if (local == "col")
                                {
                                    // 列定义整段落在真实边界之外时删除，否则只收缩其上界。
                                    if (int.TryParse(reader.GetAttribute("min"), out var minCol)
                                        && int.TryParse(reader.GetAttribute("max"), out var maxCol))
                                    {
                                        // With bounds.MaxColumn 10 and threshold T, a col whose
                                        // min exceeds 10 + T lies wholly beyond and is removed.
                                        // <col min="3" max="16384"> has its max cut to 10. <col
                                        // min="12" max="16384"> is cut to Math.Max(12, 10) = 12.
                                        // Definitions without a numeric min and max are copied as
                                        // is.
                                        if (minCol > bounds.MaxColumn + OpenXmlPackageRepairPlanner.DistantFormattingThreshold)
                                        {
                                            changed = true;
                                            // For a non-empty col, Skip moves past its end tag, so
                                            // the loop must not Read again.
                                            advanced = !SkipElement(reader);
                                            break;
                                        }

                                        if (maxCol > bounds.MaxColumn + OpenXmlPackageRepairPlanner.DistantFormattingThreshold)
                                        {
                                            WriteStartElementWithAttribute(
                                                reader,
                                                writer,
                                                "max",
                                                Math.Max(minCol, bounds.MaxColumn).ToString(CultureInfo.InvariantCulture));
                                            changed = true;
                                            CloseIfEmpty(reader, writer);
                                            break;
                                        }
                                    }

                                    WriteGenericStart(reader, writer);
                                }
                                else if (local == "conditionalFormatting")
                                {
                                    // Each space-separated sqref range is truncated on its own,
                                    // and ranges that start beyond the threshold are dropped.
                                    var sqref = reader.GetAttribute("sqref") ?? string.Empty;
                                    var retained = new List<string>();
                                    foreach (var range in sqref.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                                    {
                                        var truncated = EditorTruncateRange(
                                            range,
                                            bounds.MinRow,
                                            bounds.MinColumn,
                                            bounds.MaxRow,
                                            bounds.MaxColumn,
                                            OpenXmlPackageRepairPlanner.DistantFormattingThreshold);
                                        if (truncated != null)
                                        {
                                            retained.Add(truncated);
                                        }
                                    }

                                    // With no range left, the whole conditionalFormatting element,
                                    // rules included, is left out of the output.
                                    if (retained.Count == 0)
                                    {
                                        changed = true;
                                        advanced = !SkipElement(reader);
                                    }
                                    else
                                    {
                                        var joined = string.Join(" ", retained);
                                        // sqref is compared ordinally, so a difference in case or
                                        // spacing alone also counts as a change.
                                        if (!string.Equals(sqref, joined, StringComparison.Ordinal))
                                        {
                                            WriteStartElementWithAttribute(reader, writer, "sqref", joined);
                                            changed = true;
                                            CloseIfEmpty(reader, writer);
                                        }
                                        else
                                        {
                                            WriteGenericStart(reader, writer);
                                        }
                                    }
                                }
                                else
                                {
                                    WriteGenericStart(reader, writer);
                                }
                                break;
                            case XmlNodeType.EndElement:
                                writer.WriteEndElement();
                                break;
                            case XmlNodeType.Text:
                                writer.WriteString(reader.Value);
                                break;
                            case XmlNodeType.CDATA:
                                writer.WriteCData(reader.Value);
                                break;
                            case XmlNodeType.Whitespace:
                            case XmlNodeType.SignificantWhitespace:
                                writer.WriteWhitespace(reader.Value);
                                break;
                            case XmlNodeType.Comment:
                                writer.WriteComment(reader.Value);
                                break;
                        }
                    }
                    while (!advanced || reader.Read());
                }

                // When nothing changed, the finally block discards the temp file and the entry
                // stays as it was.
                if (!changed)
                {
                    return false;
                }

                ReplaceEntryFromTempFile(archive, entry, tempPath);
                return true;
            }
            finally
            {
                try
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch
                {
                    // 清理临时文件不能影响已经提交的修复结果。
                }
            }
        }

        /// <summary>
        /// Copies or drops one &lt;c&gt; element. A cell is kept when its r reference is missing or
        /// unparsable, or when it lies within distanceThreshold of bounds on every side. A
        /// non-empty cell is also kept when its markup shows formula, value or inline-string
        /// content. Returns true when the reader was advanced past the cell.
        /// </summary>
        private static bool HandleCell(
            XmlReader reader,
            XmlWriter writer,
            DistantFormattingBounds bounds,
            int distanceThreshold,
            ref bool changed)
        {
            int row, column;
            var parsed = OpenXmlPackageRepairPlanner.TryParseCellReference(reader.GetAttribute("r"), out row, out column);
            // Distance counts on both sides. With bound rows 5 to 40 and threshold T, cells in
            // rows 5 - T and 40 + T are still within. An unparsable r counts as within, so that
            // cell is always copied.
            var within = !parsed
                         || (row >= bounds.MinRow - distanceThreshold &&
                            row <= bounds.MaxRow + distanceThreshold &&
                            column >= bounds.MinColumn - distanceThreshold &&
                            column <= bounds.MaxColumn + distanceThreshold);

            // An empty <c/> carries no content, so outside the bounds it is dropped with no
            // further checks. Returning false lets the loop Read past it.
            if (reader.IsEmptyElement)
            {
                if (within)
                {
                    writer.WriteStartElement(reader.Prefix, reader.LocalName, reader.NamespaceURI);
                    WriteElementAttributes(reader, writer);
                    writer.WriteEndElement();
                }
                else
                {
                    changed = true;
                }

                return false;
            }

            // The whole cell is read as text, which moves the reader to the next node. The cell
            // can then be inspected and written back verbatim with WriteRaw.
            var outer = reader.ReadOuterXml();
            if (within || HasCellContentMarkup(outer))
            {
                writer.WriteRaw(outer);
            }
            else
            {
                changed = true;
            }

            return true;
        }

        /// <summary>
        /// A substring test on the cell's serialized markup: any occurrence of "&lt;f", "&lt;v" or
        /// "&lt;is" counts as content, so every child tag starting with those characters keeps the
        /// cell.
        /// </summary>
        private static bool HasCellContentMarkup(string markup)
        {
            return markup.IndexOf("<f", StringComparison.Ordinal) >= 0 ||
                   markup.IndexOf("<v", StringComparison.Ordinal) >= 0 ||
                   markup.IndexOf("<is", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Returns the largest upper bound among space-separated "min:max" spans; "1:5 8:300" gives
        /// 300. Pieces that do not parse are ignored, and an empty string gives 0.
        /// </summary>
        private static int MaxSpanColumn(string spans)
        {
            var max = 0;
            foreach (var range in spans.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var upper = range.Split(':').LastOrDefault() ?? string.Empty;
                if (int.TryParse(upper, out var value) && value > max)
                {
                    max = value;
                }
            }

            return max;
        }

        /// <summary>
        /// Closes an element at once when the source tag was self-closing. Otherwise the EndElement
        /// case closes it later.
        /// </summary>
        private static void CloseIfEmpty(XmlReader reader, XmlWriter writer)
        {
            if (reader.IsEmptyElement)
            {
                writer.WriteEndElement();
            }
        }

        // Skip() 已把读取器移到下一节点时返回 true，外层循环据此不再调用 Read()。
        private static bool SkipElement(XmlReader reader)
        {
            // A self-closing element is left for the loop's own Read.
            if (reader.IsEmptyElement)
            {
                return false;
            }

            reader.Skip();
            return true;
        }

        private static void WriteGenericStart(XmlReader reader, XmlWriter writer)
        {
            writer.WriteStartElement(reader.Prefix, reader.LocalName, reader.NamespaceURI);
            WriteElementAttributes(reader, writer);
            CloseIfEmpty(reader, writer);
        }

        // 逐个复制属性并显式重建命名空间声明，保证目标属性只写入一次。
        private static void WriteStartElementWithAttribute(
            XmlReader reader,
            XmlWriter writer,
            string attributeName,
            string attributeValue)
        {
            writer.WriteStartElement(reader.Prefix, reader.LocalName, reader.NamespaceURI);
            var written = false;
            if (reader.HasAttributes)
            {
                for (var index = 0; index < reader.AttributeCount; index++)
                {
                    reader.MoveToAttribute(index);
                    if (string.Equals(reader.NamespaceURI, "http://www.w3.org/2000/xmlns/", StringComparison.Ordinal))
                    {
                        var prefix = reader.LocalName == "xmlns" ? string.Empty : reader.LocalName;
                        writer.WriteAttributeString("xmlns", prefix, reader.NamespaceURI, reader.Value);
                        continue;
                    }

                    // The target attribute is replaced only when it has no namespace; a namespaced
                    // attribute with the same local name is copied as is.
                    if (reader.NamespaceURI.Length == 0 && string.Equals(reader.LocalName, attributeName, StringComparison.Ordinal))
                    {
                        writer.WriteAttributeString(reader.LocalName, attributeValue);
                        written = true;
                        continue;
                    }

                    writer.WriteAttributeString(reader.Prefix, reader.LocalName, reader.NamespaceURI, reader.Value);
                }

                reader.MoveToElement();
            }

            // If the element lacked the attribute, it is appended after the copied ones; a
            // <dimension> without ref gains one this way.
            if (!written)
            {
                writer.WriteAttributeString(attributeName, attributeValue);
            }
        }

        /// <summary>
        /// Renumbers [n] indexes in the text of leaf formula and definedName elements through
        /// indexMap, and returns how many elements changed. With {1→1, 3→2}, "[3]A!B1+[1]C!D1"
        /// becomes "[2]A!B1+[1]C!D1". An index absent from the map is kept.
        /// </summary>
        private static int RemapExternalReferenceIndexes(XDocument document, IDictionary<int, int> indexMap)
        {
            var count = 0;
            // definedName 也会引用外链；它们保存在 workbook.xml 中，必须与工作表公式使用同一映射，
            // 否则删除外链后会留下指向新索引的陈旧定义。
            foreach (var reference in document.Descendants()
                         .Where(item => item.Name.LocalName == "f" ||
                                        item.Name.LocalName == "formula" ||
                                        item.Name.LocalName == "formula1" ||
                                        item.Name.LocalName == "formula2" ||
                                        item.Name.LocalName == "calculatedColumnFormula" ||
                                        item.Name.LocalName == "totalsRowFormula" ||
                                        item.Name.LocalName == "definedName")
                         .Where(item => !item.HasElements))
            {
                var remapped = ExternalReference.Replace(reference.Value, match =>
                    int.TryParse(match.Value.Trim('[', ']'), out var originalIndex) && indexMap.TryGetValue(originalIndex, out var mappedIndex)
                        ? "[" + mappedIndex + "]"
                        : match.Value);
                if (!string.Equals(remapped, reference.Value, StringComparison.Ordinal))
                {
                    reference.Value = remapped;
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Turns external formulas into plain cached values. Collects every [n] still used
        /// anywhere, then removes external formula elements, and shared-formula children of
        /// external masters, from the candidate worksheets. Removes the externalReference entries
        /// for the collected indexes and every defined name holding any index, then deletes those
        /// link parts, orphaned link parts and the calculation chain.
        /// </summary>
        private static void DetachExternalLinks(
            ZipArchive archive,
            OpenXmlWorkbookRepairAnalysis workbookAnalysis,
            ISet<string> largePartNames,
            out int formulaCount,
            out int partCount)
        {
            // Referenced indexes are collected before any formula is removed, because removal
            // erases the very [n] text that shows which links were in use.
            formulaCount = 0;
            // 收集工作簿定义名称和各部件公式中引用的外部链接编号 [n]。
            var referencedExternalLinkIndexes = CollectReferencedExternalLinkIndexes(archive);
            // 规划器已按单元格记录分析过规范化后的缓存公式；只处理扫描器指出的部件，
            // 普通人工公式仍由下面的保守分支排除在外。
            var formulaParts = workbookAnalysis == null
                ? null
                : new HashSet<string>(
                    workbookAnalysis.ExternalFormulaCells.Select(item =>
                    {
                        // Analysis cell keys have the form "<part>#<cell>". Only the part before
                        // '#' is kept; a key without '#' is used whole.
                        var marker = item.IndexOf('#');
                        return OpenXmlPackageRepairPlanner.Normalize(marker < 0 ? item : item.Substring(0, marker));
                    }),
                    StringComparer.OrdinalIgnoreCase);
            // Without an analysis every worksheet is a candidate; with one, only the parts named
            // by its formula cells are.
            var candidateParts = formulaParts == null
                ? new HashSet<string>(
                    WorksheetEntries(archive)
                        .Select(item => OpenXmlPackageRepairPlanner.Normalize(item.FullName)),
                    StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(formulaParts, StringComparer.OrdinalIgnoreCase);
            if (workbookAnalysis != null)
            {
                // Sheets holding broken external validations are candidates too, so their large
                // copies go through the streaming path, which also removes those validations.
                candidateParts.UnionWith(workbookAnalysis.BrokenExternalValidationParts);
            }

            // Only candidates that Apply listed as large are streamed.
            var largeParts = new HashSet<string>(
                (largePartNames ?? new HashSet<string>()).Where(candidateParts.Contains),
                StringComparer.OrdinalIgnoreCase);
            // Without an analysis it is unknown whether broken validations exist, so the DOM
            // removal runs over every worksheet except the large candidates.
            if (workbookAnalysis == null || workbookAnalysis.BrokenExternalValidationParts.Count > 0)
            {
                // 失效验证引用的外链即将移除；大型部件中的验证由流式断链一并处理。
                RemoveBrokenExternalValidations(archive, largeParts);
            }

            foreach (var entry in WorksheetEntries(archive)
                         .Where(item => candidateParts.Contains(OpenXmlPackageRepairPlanner.Normalize(item.FullName)))
                         .ToList())
            {
                if (largeParts.Contains(OpenXmlPackageRepairPlanner.Normalize(entry.FullName)))
                {
                    formulaCount += DetachExternalLinksStreaming(archive, entry);
                    continue;
                }

                var document = OpenXmlPackageRepairPlanner.LoadXml(entry);
                // t="shared" 的子公式标记可省略外链，但其 si 编号仍指向携带缓存结果的主公式。
                // 同一主公式的 si 就是该共享组的统一 ID，不依赖引用顺序。
                var externalSharedIds = new HashSet<string>(
                    document.Descendants(Spreadsheet + "f").Where(item => item.Value.Length > 0 && ExternalReference.IsMatch(item.Value)
                                                                         && string.Equals((string)item.Attribute("t"), "shared", StringComparison.OrdinalIgnoreCase))
                        .Select(item => (string)item.Attribute("si") ?? string.Empty),
                    StringComparer.Ordinal);
                // Selects formulas whose text contains [n], plus empty shared-formula children
                // whose si belongs to an external master. For example, a master <f t="shared"
                // si="4">[1]S!A1</f> and a child <f t="shared" si="4"/> are both removed.
                var formulas = document.Descendants(Spreadsheet + "f")
                    .Where(item => ExternalReference.IsMatch(item.Value) ||
                                   (item.Value.Length == 0
                                    && string.Equals((string)item.Attribute("t"), "shared", StringComparison.OrdinalIgnoreCase)
                                    && externalSharedIds.Contains((string)item.Attribute("si") ?? string.Empty)))
                    .ToList();
                // 缓存值是本次安全断链的必要前提，绝不能为了让保存通过而降级。
                if (formulas.Any(item => item.Parent == null || item.Parent.Element(Spreadsheet + "v") == null))
                {
                    throw new InvalidDataException("外部公式缺少可固化的缓存值，已停止断链。");
                }

                // Removing only the <f> leaves the cell's <v>, so the cell keeps its last computed
                // value as a constant.
                foreach (var formula in formulas)
                {
                    formula.Remove();
                }

                if (formulas.Count > 0)
                {
                    formulaCount += formulas.Count;
                    RewriteXmlEntry(archive, entry, document);
                }
            }

            var removedRelationshipIds = new HashSet<string>(StringComparer.Ordinal);
            // Removes the externalReference entries whose 1-based index is in the referenced set,
            // and collects their relationship Ids into removedRelationshipIds.
            var consumerExternalLinkParts = RemoveConsumerExternalLinkParts(
                archive,
                referencedExternalLinkIndexes,
                removedRelationshipIds);
            // Only externalLink relationships whose Ids were collected above are removed; all
            // others stay.
            RemoveRelationshipsByType(archive, "xl/_rels/workbook.xml.rels", "/externalLink", removedRelationshipIds);
            // The calcChain relationship is removed unconditionally, since xl/calcChain.xml is
            // deleted below together with the link parts.
            RemoveRelationshipsByType(archive, "xl/_rels/workbook.xml.rels", "/calcChain");
            // Read after the references were removed, so it holds only the targets of references
            // still in the workbook.
            var survivingExternalLinkTargets = CollectSurvivingExternalLinkTargets(archive);
            // Orphans are externalLinks parts, other than rels parts, that no remaining reference
            // points to.
            var orphanExternalLinkParts = archive.Entries
                .Where(item =>
                {
                    var normalized = OpenXmlPackageRepairPlanner.Normalize(item.FullName);
                    return normalized.StartsWith("xl/externalLinks/", StringComparison.OrdinalIgnoreCase)
                           && normalized.IndexOf("/_rels/", StringComparison.OrdinalIgnoreCase) < 0
                           && !item.FullName.EndsWith(".rels", StringComparison.OrdinalIgnoreCase)
                           && !survivingExternalLinkTargets.Contains(normalized);
                })
                .Select(item => OpenXmlPackageRepairPlanner.Normalize(item.FullName))
                .ToList();
            var deletedParts = consumerExternalLinkParts
                .Concat(orphanExternalLinkParts)
                .Concat(new[] { "xl/calcChain.xml" })
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            RemoveContentTypeOverrides(archive, deletedParts.Select(part => "/" + part));
            // partCount counts link parts only. calcChain is deleted but not counted, and Apply's
            // success flag depends on this count.
            partCount = consumerExternalLinkParts.Count + orphanExternalLinkParts.Count;
            foreach (var part in deletedParts)
            {
                var entry = OpenXmlPackageRepairPlanner.FindEntry(archive, part);
                entry?.Delete();
                var separator = part.LastIndexOf('/');
                var relPart = (separator < 0 ? string.Empty : part.Substring(0, separator + 1)) +
                              "_rels/" + part.Substring(separator + 1) + ".rels";
                OpenXmlPackageRepairPlanner.FindEntry(archive, relPart)?.Delete();
            }
        }

        /// <summary>
        /// Returns the normalized target part of each externalReference still in the workbook. If
        /// the workbook is absent, fails to parse or loads as null, the set is empty, and every
        /// externalLinks part then counts as orphaned.
        /// </summary>
        private static HashSet<string> CollectSurvivingExternalLinkTargets(ZipArchive archive)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var workbookEntry = OpenXmlPackageRepairPlanner.FindEntry(archive, "xl/workbook.xml");
            if (workbookEntry == null)
            {
                return result;
            }

            XDocument workbook;
            try
            {
                workbook = OpenXmlPackageRepairPlanner.LoadXml(workbookEntry);
            }
            catch
            {
                return result;
            }

            if (workbook == null)
            {
                return result;
            }

            // 仍保留的 externalReference 所指向的部件不能当作孤立部件删除。
            var targetsByIndex = OpenXmlWorkbookRepairAnalysis.ReadExternalLinkTargetsByIndex(
                archive,
                workbook.Descendants(Spreadsheet + "externalReference").ToList());
            foreach (var pair in targetsByIndex)
            {
                result.Add(pair.Value);
            }

            return result;
        }

        /// <summary>
        /// Collects every positive [n] index used in defined names and in the formula elements of
        /// any XML part other than the external-link parts. Parts that fail to read are skipped and
        /// contribute nothing.
        /// </summary>
        private static HashSet<int> CollectReferencedExternalLinkIndexes(ZipArchive archive)
        {
            var result = new HashSet<int>();
            // 工作表可能很大，公式以 XmlReader 流式读取，避免构建完整 XDocument。
            var readerSettings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersFromEntities = 0
            };
            foreach (var entry in archive.Entries
                         .Where(item => item.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                         .ToList())
            {
                var normalized = OpenXmlPackageRepairPlanner.Normalize(entry.FullName);
                if (string.Equals(normalized, "xl/workbook.xml", StringComparison.OrdinalIgnoreCase))
                {
                    // 定义名称也可能引用外链，工作簿单独以 XDocument 读取。
                    XDocument workbookDocument;
                    try
                    {
                        workbookDocument = OpenXmlPackageRepairPlanner.LoadXml(entry);
                    }
                    catch
                    {
                        continue;
                    }

                    if (workbookDocument != null)
                    {
                        foreach (var definedName in workbookDocument.Descendants(Spreadsheet + "definedName"))
                        {
                            AddExternalReferenceIndexes(definedName.Value, result);
                        }
                    }
                    continue;
                }

                // External-link parts hold their own cached sheet data and are not consumers.
                if (normalized.StartsWith("xl/externalLinks/", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    using (var input = entry.Open())
                    using (var reader = XmlReader.Create(input, readerSettings))
                    {
                        // continue here leaves the using blocks, which disposes the reader, and
                        // moves on to the next entry.
                        if (!reader.Read()) continue;
                        bool advanced;
                        do
                        {
                            advanced = true;
                            if (reader.NodeType == XmlNodeType.Element && StreamingFormulaElements.Contains(reader.LocalName))
                            {
                                // ReadFrom leaves the reader after the element, so the loop skips
                                // its Read, the same way RewriteFormulaTextStreaming does.
                                AddExternalReferenceIndexes(((XElement)XNode.ReadFrom(reader)).Value, result);
                                advanced = false;
                            }
                        }
                        while (!advanced || reader.Read());
                    }
                }
                catch
                {
                }
            }

            return result;
        }

        /// <summary>
        /// Adds each bracketed index above zero: "[0]A!B1+[2]C!D1" adds only 2. A null formula adds
        /// nothing, and a number too large for int is ignored.
        /// </summary>
        private static void AddExternalReferenceIndexes(string formula, ISet<int> result)
        {
            foreach (Match match in ExternalReference.Matches(formula ?? string.Empty))
            {
                if (int.TryParse(match.Value.Trim('[', ']'), out var index) && index > 0)
                {
                    result.Add(index);
                }
            }
        }

        /// <summary>
        /// Removes externalReference entries whose 1-based index is in referencedIndexes and
        /// records their relationship Ids in removedIds. Then removes every definedName whose text
        /// holds any [n] and drops an emptied externalReferences container. Returns the distinct
        /// target parts of the removed references.
        /// </summary>
        private static IReadOnlyList<string> RemoveConsumerExternalLinkParts(
            ZipArchive archive,
            ISet<int> referencedIndexes,
            ISet<string> removedIds)
        {
            var workbookEntry = OpenXmlPackageRepairPlanner.FindEntry(archive, "xl/workbook.xml");
            if (workbookEntry == null)
            {
                return new List<string>().AsReadOnly();
            }

            var workbook = OpenXmlPackageRepairPlanner.LoadXml(workbookEntry);
            var externalReferences = workbook.Descendants(Spreadsheet + "externalReference").ToList();
            // 删除引用索引 N 后，后续 externalReference 会前移；因此必须按原始索引选择要删除的部件事实。
            var targetsByIndex = OpenXmlWorkbookRepairAnalysis.ReadExternalLinkTargetsByIndex(archive, externalReferences);
            var removedTargets = new List<string>();
            var removed = false;
            // 从后向前删除，避免下标左移后误删相邻链接。
            for (var index = externalReferences.Count - 1; index >= 0; index--)
            {
                if (!referencedIndexes.Contains(index + 1))
                {
                    continue;
                }

                var relationshipId = (string)externalReferences[index].Attributes()
                    .FirstOrDefault(attribute => attribute.Name.LocalName == "id") ?? string.Empty;
                // A reference without an Id is still removed, but no relationship or target is
                // recorded for it.
                if (relationshipId.Length > 0)
                {
                    removedIds.Add(relationshipId);
                    if (targetsByIndex.TryGetValue(index + 1, out var target) && target.Length > 0)
                    {
                        removedTargets.Add(target);
                    }
                }

                externalReferences[index].Remove();
                removed = true;
            }

            // definedName 的值本身就是原始公式字符串；直接删除含外链引用的名称，
            // 以免工作簿定义名称经过序列化后仍指向一个不再存在的部件。
            var definitions = workbook.Descendants(Spreadsheet + "definedName")
                .Where(item => ExternalReference.IsMatch(item.Value))
                .ToList();
            // Every definedName holding any [n] is removed, not only those that use the removed
            // indexes.
            foreach (var definition in definitions)
            {
                definition.Remove();
            }

            foreach (var empty in workbook.Descendants(Spreadsheet + "externalReferences").Where(item => !item.Elements().Any()).ToList())
            {
                empty.Remove();
            }

            // The workbook is written only when a reference or a definition was actually removed.
            if (removed || definitions.Count > 0)
            {
                RewriteXmlEntry(archive, workbookEntry, workbook);
            }

            return removedTargets.Distinct(StringComparer.OrdinalIgnoreCase).ToList().AsReadOnly();
        }

        /// <summary>
        /// Streaming counterpart of the DOM detach, for one large worksheet. A first pass records
        /// the si of shared formulas whose master text holds [n]. A second pass copies the part to
        /// a temp file, materialising each &lt;c&gt; and each &lt;dataValidations&gt; block as a
        /// small XElement so external formulas and broken validations can be dropped. Returns the
        /// number of formula elements removed.
        /// </summary>
        private static int DetachExternalLinksStreaming(ZipArchive archive, ZipArchiveEntry entry)
        {
            var sharedExternalIds = new HashSet<string>(StringComparer.Ordinal);
            var readerSettings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersFromEntities = 0
            };
            using (var input = entry.Open())
            using (var scanner = XmlReader.Create(input, readerSettings))
            {
                while (scanner.Read())
                {
                    if (scanner.NodeType != XmlNodeType.Element || scanner.LocalName != "f") continue;
                    var shared = string.Equals(scanner.GetAttribute("t"), "shared", StringComparison.OrdinalIgnoreCase);
                    var sharedId = scanner.GetAttribute("si") ?? string.Empty;
                    // ReadElementContentAsString reads the element's text and moves past its end
                    // tag.
                    var text = scanner.ReadElementContentAsString();
                    // Only shared masters whose text has an external index are recorded, keyed by
                    // their si value.
                    if (shared && ExternalReference.IsMatch(text)) sharedExternalIds.Add(sharedId);
                }
            }

            var writerSettings = new XmlWriterSettings
            {
                OmitXmlDeclaration = true,
                Indent = false,
                Encoding = new UTF8Encoding(false),
                CloseOutput = false
            };
            var tempDirectory = Path.Combine(Path.GetTempPath(), "TalveVia");
            Directory.CreateDirectory(tempDirectory);
            var tempPath = Path.Combine(tempDirectory, "DetachExternal-" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                var detachedCount = 0;
                var changed = false;
                using (var input = entry.Open())
                using (var reader = XmlReader.Create(input, readerSettings))
                using (var output = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
                using (var writer = XmlWriter.Create(output, writerSettings))
                {
                    if (!reader.Read()) return 0;
                    do
                    {
                        // advanced is false when a branch has already moved the reader with
                        // ReadOuterXml. The check at the end of the loop then skips Read.
                        var advanced = true;
                        if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "c")
                        {
                            // 必须使用 ReadOuterXml 的完整元素路径，避免 ReadSubtree 改写前进关系；
                            // 物化的单元格非常小。
                            var cell = XElement.Parse(reader.ReadOuterXml(), LoadOptions.PreserveWhitespace);
                            var cachedFormulas = cell.Elements().Where(item =>
                                item.Name.LocalName == "f" &&
                                (ExternalReference.IsMatch(item.Value) ||
                                 (item.Value.Length == 0 &&
                                  string.Equals((string)item.Attribute("t"), "shared", StringComparison.OrdinalIgnoreCase) &&
                                  sharedExternalIds.Contains((string)item.Attribute("si") ?? string.Empty)))).ToList();
                            // A cell with external formulas must hold a <v>. Throwing stops the
                            // action, and through Apply the whole run, before this part is
                            // replaced.
                            if (cachedFormulas.Count > 0)
                            {
                                if (!cell.Elements().Any(item => item.Name.LocalName == "v"))
                                {
                                    throw new InvalidDataException("外部公式缺少可固化的缓存值，已停止断链。");
                                }

                                foreach (var formula in cachedFormulas)
                                {
                                    formula.Remove();
                                }

                                detachedCount += cachedFormulas.Count;
                                changed = true;
                            }

                            // The cell is written back whether or not it changed, as raw markup
                            // with formatting disabled.
                            writer.WriteRaw(cell.ToString(SaveOptions.DisableFormatting));
                            advanced = false;
                            // continue jumps to the while (true) test without reading, because
                            // ReadOuterXml already moved the reader to the next node.
                            continue;
                        }

                        if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "dataValidations")
                        {
                            var block = XElement.Parse(reader.ReadOuterXml(), LoadOptions.PreserveWhitespace);
                            // A validation is broken when a formula1 or formula2 holds both an [n]
                            // index and #REF!.
                            var brokenValidations = block.Elements()
                                .Where(validation => validation.Name.LocalName == "dataValidation"
                                                     && validation.Descendants().Any(item =>
                                                         (item.Name.LocalName == "formula1" || item.Name.LocalName == "formula2")
                                                         && ExternalReference.IsMatch(item.Value)
                                                         && item.Value.IndexOf("#REF!", StringComparison.OrdinalIgnoreCase) >= 0))
                                .ToList();
                            if (brokenValidations.Count > 0)
                            {
                                foreach (var validation in brokenValidations)
                                {
                                    validation.Remove();
                                }

                                changed = true;
                                // count is reset to the number of validations that remain.
                                block.SetAttributeValue("count", block.Elements().Count(item => item.Name.LocalName == "dataValidation"));
                            }

                            // A block left with no validations is omitted entirely rather than
                            // written empty.
                            if (block.Elements().Any(item => item.Name.LocalName == "dataValidation"))
                            {
                                writer.WriteRaw(block.ToString(SaveOptions.DisableFormatting));
                            }

                            advanced = false;
                            continue;
                        }

                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                WriteGenericStart(reader, writer);
                                break;
                            case XmlNodeType.EndElement:
                                writer.WriteEndElement();
                                break;
                            case XmlNodeType.Text:
                                writer.WriteString(reader.Value);
                                break;
                            case XmlNodeType.CDATA:
                                writer.WriteCData(reader.Value);
                                break;
                            case XmlNodeType.Whitespace:
                            case XmlNodeType.SignificantWhitespace:
                                writer.WriteWhitespace(reader.Value);
                                break;
                            case XmlNodeType.Comment:
                                writer.WriteComment(reader.Value);
                                break;
                        }

                        // The loop ends when Read reports the end of the part.
                        if (advanced && !reader.Read()) break;
                    }
                    while (true);
                }

                // Without a change, the temp file is discarded and the entry stays as it was.
                if (changed)
                {
                    ReplaceEntryFromTempFile(archive, entry, tempPath);
                }

                return detachedCount;
            }
            finally { try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { } }
        }

        /// <summary>
        /// Removes broken external validations from worksheets using the DOM; a validation is
        /// broken when a formula1 or formula2 holds both [n] and #REF!. Parts in excludedParts are
        /// skipped, and parts that fail to parse are skipped too. Emptied dataValidations
        /// containers are dropped. Returns the number of validations removed.
        /// </summary>
        private static int RemoveBrokenExternalValidations(ZipArchive archive, ISet<string> excludedParts = null)
        {
            var removed = 0;
            foreach (var entry in WorksheetEntries(archive))
            {
                if (excludedParts != null && excludedParts.Contains(OpenXmlPackageRepairPlanner.Normalize(entry.FullName)))
                {
                    continue;
                }

                XDocument document;
                try { document = OpenXmlPackageRepairPlanner.LoadXml(entry); }
                catch { continue; }

                var validations = document.Descendants(Spreadsheet + "dataValidation")
                    .Where(validation => validation.Descendants().Any(item =>
                        (item.Name.LocalName == "formula1" || item.Name.LocalName == "formula2") &&
                        ExternalReference.IsMatch(item.Value) &&
                        item.Value.IndexOf("#REF!", StringComparison.OrdinalIgnoreCase) >= 0))
                    .ToList();
                // Parts without a broken validation are not rewritten.
                if (validations.Count == 0) continue;
                foreach (var validation in validations) validation.Remove();
                foreach (var container in document.Descendants(Spreadsheet + "dataValidations").Where(item => !item.Elements().Any()).ToList()) container.Remove();
                RewriteXmlEntry(archive, entry, document);
                removed += validations.Count;
            }

            return removed;
        }

        /// <summary>
        /// Counts broken external validations with the same test as the removal, without changing
        /// anything. Apply uses it to accept a run that found nothing to remove.
        /// </summary>
        internal static int CountBrokenExternalValidations(ZipArchive archive)
        {
            var count = 0;
            foreach (var entry in WorksheetEntries(archive))
            {
                XDocument document;
                try { document = OpenXmlPackageRepairPlanner.LoadXml(entry); }
                catch { continue; }
                count += document.Descendants(Spreadsheet + "dataValidation").Count(validation =>
                    validation.Descendants().Any(item =>
                        (item.Name.LocalName == "formula1" || item.Name.LocalName == "formula2") &&
                        ExternalReference.IsMatch(item.Value) &&
                        item.Value.IndexOf("#REF!", StringComparison.OrdinalIgnoreCase) >= 0));
            }

            return count;
        }

        /// <summary>
        /// For each listed worksheet the planner accepts for trimming, removes cells with no f, v
        /// or is whose row or column lies past the end of the accepted range, then writes that
        /// range as the dimension ref. Returns the number of sheets rewritten, and the total cells
        /// removed through removedCells.
        /// </summary>
        private static int TrimInflatedUsedRanges(ZipArchive archive, IEnumerable<string> partNames, out int removedCells)
        {
            removedCells = 0;
            var trimmed = 0;
            foreach (var partName in (partNames ?? Enumerable.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var entry = OpenXmlPackageRepairPlanner.FindEntry(archive, partName);
                if (entry == null)
                {
                    continue;
                }

                var document = OpenXmlPackageRepairPlanner.LoadXml(entry);
                // The last corner of the accepted range gives the limits. "A1:F20" yields maxRow
                // 20 and maxColumn 6, so a blank C25 or G3 is removed while a blank C20 stays.
                if (!OpenXmlPackageRepairPlanner.CanSafelyTrimWorksheet(document, out var originalRange)
                    || !TryParseCellReference(originalRange.Split(':').Last(), out var maxRow, out var maxColumn))
                {
                    continue;
                }

                var outOfRange = document.Descendants(Spreadsheet + "c")
                    .Where(cell =>
                    {
                        if (cell.Elements().Any(child => child.Name == Spreadsheet + "f" || child.Name == Spreadsheet + "v" || child.Name == Spreadsheet + "is"))
                        {
                            return false;
                        }
                        return TryParseCellReference((string)cell.Attribute("r"), out var row, out var column)
                               && (row > maxRow || column > maxColumn);
                    })
                    .ToList();
                foreach (var cell in outOfRange) cell.Remove();
                removedCells += outOfRange.Count;

                var dimension = document.Descendants(Spreadsheet + "dimension").FirstOrDefault();
                // A missing dimension is added as the first child of the root.
                if (dimension == null && document.Root != null)
                {
                    dimension = new XElement(Spreadsheet + "dimension");
                    document.Root.AddFirst(dimension);
                }

                dimension?.SetAttributeValue("ref", originalRange);
                // Every accepted sheet is rewritten and counted, even when no cell was removed.
                RewriteXmlEntry(archive, entry, document);
                trimmed++;
            }

            return trimmed;
        }

        // 删除真实内容边界之外的空白格式单元格，随后重写维度、行跨度、列定义和超出边界的条件格式；
        // 不把可能异常膨胀的 used-range 当成保留依据。
        private static int TrimDistantFormatting(
            ZipArchive archive,
            OpenXmlPartDocumentCache cache,
            OpenXmlWorkbookRepairAnalysis analysis,
            IEnumerable<string> partNames)
        {
            var trimmed = 0;
            foreach (var partName in (partNames ?? Enumerable.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var entry = OpenXmlPackageRepairPlanner.FindEntry(archive, partName);
                if (entry == null)
                {
                    continue;
                }

                // Large parts use the analysis bounds when it has bounds for this part name,
                // otherwise bounds from a fresh streaming scan. A part with no content cells is
                // left unchanged.
                if (cache != null && cache.IsLargePart(entry))
                {
                    DistantFormattingBounds bounds = null;
                    analysis?.DistantFormattingBounds.TryGetValue(partName, out bounds);
                    if (bounds == null)
                    {
                        // 分析未提供边界时在此补做一次流式扫描。
                        var scanned = OpenXmlDistantFormattingScanner.ScanFacts(entry, CancellationToken.None);
                        if (!scanned.HasContent)
                        {
                            continue;
                        }
                        bounds = scanned.ToBounds();
                    }
                    if (TrimDistantFormattingStreaming(archive, entry, bounds))
                    {
                        trimmed++;
                    }

                    continue;
                }

                XDocument document;
                try
                {
                    document = OpenXmlPackageRepairPlanner.LoadXml(entry);
                }
                catch
                {
                    continue;
                }

                // A small part is rewritten only when the planner still detects distant formatting
                // and the rewrite actually changed something.
                if (!OpenXmlPackageRepairPlanner.HasDistantFormatting(document, OpenXmlPackageRepairPlanner.DistantFormattingThreshold)
                    || !RewriteDistantFormatting(document))
                {
                    continue;
                }

                RewriteXmlEntry(archive, entry, document);
                trimmed++;
            }

            return trimmed;
        }

        /// <summary>
        /// In-memory version of the streaming trim. Bounds come from cells that have f, v or is.
        /// Blank cells lying more than DistantFormattingThreshold outside those bounds on any side
        /// are removed, and then the dimension, row spans, column definitions and conditional
        /// formats are adjusted. Returns whether anything changed.
        /// </summary>
        private static bool RewriteDistantFormatting(XDocument document)
        {
            if (document == null || document.Root == null)
            {
                return false;
            }

            var cells = document.Descendants(Spreadsheet + "c").ToList();
            var contentCells = cells
                .Where(EditorHasCellContent)
                .Select(item => EditorParseCellReference((string)item.Attribute("r") ?? string.Empty))
                .Where(item => item != null)
                .ToList();
            // A sheet with no content cells has no bounds and is left unchanged.
            if (contentCells.Count == 0)
            {
                return false;
            }

            var maxRow = contentCells.Max(item => item.Item1);
            var maxColumn = contentCells.Max(item => item.Item2);
            var minRow = contentCells.Min(item => item.Item1);
            var minColumn = contentCells.Min(item => item.Item2);
            var changed = false;

            foreach (var cell in cells.Where(item => !EditorHasCellContent(item)).ToList())
            {
                var reference = EditorParseCellReference((string)cell.Attribute("r") ?? string.Empty);
                if (reference == null)
                {
                    continue;
                }

                // With content spanning B2:D10 and threshold T, a blank cell in row 10 + T + 1, or
                // in column 4 + T + 1, is removed, while one in row 10 + T stays.
                if (reference.Item1 > maxRow + OpenXmlPackageRepairPlanner.DistantFormattingThreshold ||
                    reference.Item2 > maxColumn + OpenXmlPackageRepairPlanner.DistantFormattingThreshold ||
                    reference.Item1 < minRow - OpenXmlPackageRepairPlanner.DistantFormattingThreshold ||
                    reference.Item2 < minColumn - OpenXmlPackageRepairPlanner.DistantFormattingThreshold)
                {
                    cell.Remove();
                    changed = true;
                }
            }

            // The dimension becomes exactly the content range, such as "B2:D10", or a single cell
            // like "C3" when content occupies one cell. A missing dimension is not added.
            var rangeReference = EditorFormatRange(minRow, minColumn, maxRow, maxColumn);
            var dimension = document.Descendants(Spreadsheet + "dimension").FirstOrDefault();
            if (dimension != null && !string.Equals((string)dimension.Attribute("ref"), rangeReference, StringComparison.OrdinalIgnoreCase))
            {
                dimension.SetAttributeValue("ref", rangeReference);
                changed = true;
            }

            foreach (var row in document.Descendants(Spreadsheet + "row"))
            {
                var spans = (string)row.Attribute("spans") ?? string.Empty;
                if (spans.Length > 0 && MaxSpanColumn(spans) > maxColumn + OpenXmlPackageRepairPlanner.DistantFormattingThreshold)
                {
                    // Spans are reset to start at column 1, not at minColumn.
                    row.SetAttributeValue("spans", "1:" + maxColumn);
                    changed = true;
                }
            }

            foreach (var column in document.Descendants(Spreadsheet + "col").ToList())
            {
                if (int.TryParse((string)column.Attribute("min") ?? string.Empty, out var minCol) &&
                    int.TryParse((string)column.Attribute("max") ?? string.Empty, out var maxCol))
                {
                    if (minCol > maxColumn + OpenXmlPackageRepairPlanner.DistantFormattingThreshold)
                    {
                        column.Remove();
                        changed = true;
                    }
                    else if (maxCol > maxColumn + OpenXmlPackageRepairPlanner.DistantFormattingThreshold)
                    {
                        // As in the streaming path, max is cut to maxColumn but never below min.
                        column.SetAttributeValue("max", Math.Max(minCol, maxColumn));
                        changed = true;
                    }
                }
            }

            foreach (var conditional in document.Descendants(Spreadsheet + "conditionalFormatting").ToList())
            {
                var ranges = new List<string>();
                foreach (var range in ((string)conditional.Attribute("sqref") ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var truncated = EditorTruncateRange(range, minRow, minColumn, maxRow, maxColumn, OpenXmlPackageRepairPlanner.DistantFormattingThreshold);
                    if (truncated != null)
                    {
                        ranges.Add(truncated);
                    }
                }

                if (ranges.Count == 0)
                {
                    conditional.Remove();
                    changed = true;
                }
                else
                {
                    // 完整保留仍有效的条件格式区间，只截断延伸到真实内容以外的一侧。
                    var joined = string.Join(" ", ranges);
                    if (!string.Equals((string)conditional.Attribute("sqref") ?? string.Empty, joined, StringComparison.Ordinal))
                    {
                        conditional.SetAttributeValue("sqref", joined);
                        changed = true;
                    }
                }
            }

            return changed;
        }

        /// <summary>
        /// Clips one A1-style range to the content limits. Returns null when either corner cannot
        /// be parsed, or when the start lies beyond maxRow or maxColumn plus the threshold;
        /// otherwise the end is pulled back to the content limit, but never before the start. With
        /// maxRow 100 and maxColumn 5, "A1:Z5000" gives "A1:E100" and "C2" stays "C2".
        /// </summary>
        private static string EditorTruncateRange(string range, int minRow, int minColumn, int maxRow, int maxColumn, int distanceThreshold)
        {
            var bounds = range.Split(':');
            var start = EditorParseCellReference(bounds[0]);
            if (start == null)
            {
                return null;
            }

            var end = bounds.Length > 1 ? EditorParseCellReference(bounds[1]) : start;
            if (end == null)
            {
                return null;
            }

            int r1 = start.Item1, c1 = start.Item2, r2 = end.Item1, c2 = end.Item2;
            if (r1 > maxRow + distanceThreshold ||
                c1 > maxColumn + distanceThreshold)
            {
                return null;
            }

            // A start past the limit but within the threshold keeps only its start line. With
            // maxRow 100, "A110:A500" gives "A110" when 110 is within 100 + T.
            var clampedEndRow = Math.Min(r2, Math.Max(r1, maxRow));
            var clampedEndColumn = Math.Min(c2, Math.Max(c1, maxColumn));
            // Reached only when the range is written end before start: "C5:A1" gives null.
            if (clampedEndRow < r1 || clampedEndColumn < c1)
            {
                return null;
            }

            return clampedEndRow == r1 && clampedEndColumn == c1 ? EditorFormatCell(r1, c1) : EditorFormatCell(r1, c1) + ":" + EditorFormatCell(clampedEndRow, clampedEndColumn);
        }

        /// <summary>
        /// Content means a child f, v or is element, matched by local name in any namespace.
        /// </summary>
        private static bool EditorHasCellContent(XElement cell)
        {
            return cell.Elements().Any(item => item.Name.LocalName == "f" || item.Name.LocalName == "v" || item.Name.LocalName == "is");
        }

        /// <summary>
        /// Returns null when the reference cannot be parsed.
        /// </summary>
        private static Tuple<int, int> EditorParseCellReference(string value)
        {
            return TryParseCellReference(value, out var row, out var column) ? Tuple.Create(row, column) : null;
        }

        /// <summary>
        /// Corners "A1" and "C3" give "A1:C3"; identical corners give a single cell such as "B2".
        /// </summary>
        private static string EditorFormatRange(int minRow, int minColumn, int maxRow, int maxColumn)
        {
            var start = EditorFormatCell(minRow, minColumn);
            var end = EditorFormatCell(maxRow, maxColumn);
            return string.Equals(start, end, StringComparison.Ordinal) ? start : start + ":" + end;
        }

        /// <summary>
        /// Builds A1 notation in bijective base 26. Column 28 becomes 27, giving 'B', and then 0,
        /// giving 'A', so the result is "AB" followed by the row. A column of 0 or less yields only
        /// the row digits.
        /// </summary>
        private static string EditorFormatCell(int row, int column)
        {
            var name = string.Empty;
            while (column > 0)
            {
                column--;
                name = ((char)('A' + column % 26)) + name;
                column /= 26;
            }

            return name + row;
        }

        /// <summary>
        /// Deletes xl/calcChain.xml along with its workbook relationship and content-type override,
        /// then sets fullCalcOnLoad and forceFullCalc on calcPr. Returns true whenever the part
        /// existed, even if the workbook part is absent.
        /// </summary>
        private static bool RemoveCalculationChain(ZipArchive archive)
        {
            var entry = OpenXmlPackageRepairPlanner.FindEntry(archive, "xl/calcChain.xml");
            if (entry == null)
            {
                return false;
            }

            // CalcChain 仅是计算提示；删除后需标记完整重算，避免旧公式结果与新计算顺序不一致。
            entry.Delete();
            RemoveRelationshipsByType(archive, "xl/_rels/workbook.xml.rels", "/calcChain");
            RemoveContentTypeOverrides(archive, new[] { "/xl/calcChain.xml" });

            var workbookEntry = OpenXmlPackageRepairPlanner.FindEntry(archive, "xl/workbook.xml");
            if (workbookEntry != null)
            {
                var workbook = OpenXmlPackageRepairPlanner.LoadXml(workbookEntry);
                var calcPr = workbook.Descendants(Spreadsheet + "calcPr").FirstOrDefault();
                if (calcPr == null && workbook.Root != null)
                {
                    calcPr = new XElement(Spreadsheet + "calcPr");
                    // A new calcPr is placed after the last of sheets, functionGroups,
                    // externalReferences or definedNames, following the workbook's SpreadsheetML
                    // child order. With none of those present it goes first.
                    var insertAfter = workbook.Root.Elements().LastOrDefault(item =>
                        item.Name == Spreadsheet + "sheets" ||
                        item.Name == Spreadsheet + "functionGroups" ||
                        item.Name == Spreadsheet + "externalReferences" ||
                        item.Name == Spreadsheet + "definedNames");
                    if (insertAfter != null)
                    {
                        insertAfter.AddAfterSelf(calcPr);
                    }
                    else
                    {
                        workbook.Root.AddFirst(calcPr);
                    }
                }

                if (calcPr != null)
                {
                    calcPr.SetAttributeValue("fullCalcOnLoad", "1");
                    calcPr.SetAttributeValue("forceFullCalc", "1");
                    RewriteXmlEntry(archive, workbookEntry, workbook);
                }
            }

            return true;
        }

        /// <summary>
        /// Merges identical cellXfs entries, keeping the first of each, and remaps worksheet style
        /// indexes to the merged positions. xfs [A, B, A, C] become [A, B, C] with map {0→0, 1→1,
        /// 2→0, 3→2}. The method returns 1 and reports, through remappedReferences, how many
        /// worksheet attributes changed.
        /// </summary>
        private static int DeduplicateCellStyles(ZipArchive archive, out int remappedReferences)
        {
            remappedReferences = 0;
            var stylesEntry = OpenXmlPackageRepairPlanner.FindEntry(archive, "xl/styles.xml");
            if (stylesEntry == null)
            {
                return 0;
            }

            var document = OpenXmlPackageRepairPlanner.LoadXml(stylesEntry);
            var cellXfs = document.Descendants(Spreadsheet + "cellXfs").FirstOrDefault();
            if (cellXfs == null)
            {
                return 0;
            }

            var original = cellXfs.Elements(Spreadsheet + "xf").ToList();
            var seen = new Dictionary<string, int>(StringComparer.Ordinal);
            var indexMap = new Dictionary<int, int>();
            var unique = new List<XElement>();
            for (var index = 0; index < original.Count; index++)
            {
                // Identity is the serialized XML with formatting disabled, so any difference in
                // the markup, attribute order included, makes two xfs distinct.
                var content = original[index].ToString(SaveOptions.DisableFormatting);
                if (!seen.TryGetValue(content, out var mapped))
                {
                    mapped = unique.Count;
                    seen[content] = mapped;
                    // Copies are kept because the originals are removed from the container below.
                    unique.Add(new XElement(original[index]));
                }

                indexMap[index] = mapped;
            }

            // With no duplicates, styles.xml and the worksheets are left untouched.
            if (unique.Count == original.Count)
            {
                return 0;
            }

            cellXfs.Elements(Spreadsheet + "xf").Remove();
            foreach (var item in unique)
            {
                cellXfs.Add(item);
            }
            cellXfs.SetAttributeValue("count", unique.Count);
            RewriteXmlEntry(archive, stylesEntry, document);
            // Worksheets are remapped after styles.xml is written. Only worksheet attributes
            // accepted by IsStyleReference are renumbered.
            remappedReferences = RemapCellStyleReferences(archive, indexMap);

            return original.Count - unique.Count;
        }

        // 以样式分析得到的实际引用为准保留 cellXfs（索引 0 始终保留），随后重映射工作表中的样式引用。
        private static int PruneUnusedCellStyles(ZipArchive archive, out int remappedReferences)
        {
            remappedReferences = 0;
            // Used indexes come from a fresh analysis of the current package, so remaps made by
            // earlier actions are already reflected.
            var analysis = OpenXmlCellStyleAnalysis.Create(archive, null);
            var stylesEntry = OpenXmlPackageRepairPlanner.FindEntry(archive, "xl/styles.xml");
            if (stylesEntry == null || analysis.TotalStyles == 0)
            {
                return 0;
            }

            var document = OpenXmlPackageRepairPlanner.LoadXml(stylesEntry);
            var cellXfs = document.Descendants(Spreadsheet + "cellXfs").FirstOrDefault();
            if (cellXfs == null)
            {
                return 0;
            }

            // 在原地删除任何元素之前先复制它们。下面会在不丢弃可保留的 cellXfs 时重建容器。
            var original = cellXfs.Elements(Spreadsheet + "xf").ToList();
            // Indexes outside the current cellXfs count are ignored. Five xfs with used indexes
            // {0, 3} keep two, giving map {0→0, 3→1} and 3 removed.
            var keep = new HashSet<int>(
                analysis.UsedIndexes.Where(index => index >= 0 && index < original.Count)) { 0 };
            var indexMap = new Dictionary<int, int>();
            var retained = new List<XElement>();
            for (var index = 0; index < original.Count; index++)
            {
                if (!keep.Contains(index))
                {
                    continue;
                }

                indexMap[index] = retained.Count;
                retained.Add(new XElement(original[index]));
            }

            var removed = original.Count - retained.Count;
            if (removed <= 0)
            {
                return 0;
            }

            cellXfs.Elements(Spreadsheet + "xf").Remove();
            foreach (var item in retained)
            {
                cellXfs.Add(item);
            }
            cellXfs.SetAttributeValue("count", retained.Count);
            RewriteXmlEntry(archive, stylesEntry, document);
            // Worksheet references to kept styles are renumbered. The returned count is the number
            // of xfs removed.
            remappedReferences = RemapCellStyleReferences(archive, indexMap);
            return removed;
        }

        // 把 xf 中越界的字体、填充、边框和基样式引用，以及工作表中不存在的 cellXfs 引用规范化到索引 0。
        private static int NormalizeInvalidCellStyleReferences(ZipArchive archive)
        {
            // TotalStyles and the invalid-reference count are taken before any change; TotalStyles
            // is also the limit for the worksheet pass below.
            var analysis = OpenXmlCellStyleAnalysis.Create(archive, null);
            if (analysis.TotalStyles <= 0 || analysis.InvalidReferences <= 0)
            {
                return 0;
            }

            var normalized = 0;
            var stylesEntry = OpenXmlPackageRepairPlanner.FindEntry(archive, "xl/styles.xml");
            if (stylesEntry != null)
            {
                var document = OpenXmlPackageRepairPlanner.LoadXml(stylesEntry);
                var cellXfs = document.Descendants().FirstOrDefault(item => item.Name.LocalName == "cellXfs");
                if (cellXfs != null)
                {
                    var containers = new Dictionary<string, int>(StringComparer.Ordinal)
                    {
                        { "fontId", CountStyleChildren(document, "fonts", "font") },
                        { "fillId", CountStyleChildren(document, "fills", "fill") },
                        { "borderId", CountStyleChildren(document, "borders", "border") },
                        // 每个单元格格式最终都需要一个合法的基样式。回退不触及 numFmtId，
                        // 因此日期、数值或百分比格式不会发生变化。
                        { "xfId", CountStyleChildren(document, "cellStyleXfs", "xf") }
                    };
                    // Each xf attribute is checked against the size of its container. With 3
                    // fonts, fontId="7", "-1" or "x" becomes "0", while fontId="2" stays. An
                    // attribute whose container is absent or empty is left unchanged.
                    foreach (var xf in cellXfs.Elements(Spreadsheet + "xf"))
                    {
                        foreach (var pair in containers)
                        {
                            var attribute = xf.Attribute(pair.Key);
                            if (attribute == null || pair.Value <= 0)
                            {
                                continue;
                            }

                            if (!int.TryParse(attribute.Value, out var value) || value < 0 || value >= pair.Value)
                            {
                                attribute.Value = "0";
                                normalized++;
                            }
                        }
                    }

                    if (normalized > 0)
                    {
                        RewriteXmlEntry(archive, stylesEntry, document);
                    }
                }
            }

            foreach (var entry in WorksheetEntries(archive))
            {
                var document = OpenXmlPackageRepairPlanner.LoadXml(entry);
                var changed = 0;
                // Worksheet style references that are not numeric, or that fall outside 0 to
                // TotalStyles - 1, are reset to 0, the default cell style.
                foreach (var attribute in document.Descendants().SelectMany(item => item.Attributes())
                             .Where(OpenXmlCellStyleAnalysis.IsStyleReference))
                {
                    if (!int.TryParse(attribute.Value, out var index) || index < 0 || index >= analysis.TotalStyles)
                    {
                        attribute.Value = "0";
                        changed++;
                    }
                }

                if (changed > 0)
                {
                    normalized += changed;
                    RewriteXmlEntry(archive, entry, document);
                }
            }

            return normalized;
        }

        // 移除没有 cellXfs 引用的非内置命名样式，再清理不再被引用的 cellStyleXfs 并重映射 xfId；
        // 内置样式和 Normal 始终保留。
        private static int PruneUnusedNamedStyles(ZipArchive archive, out int removedBaseStyles)
        {
            removedBaseStyles = 0;
            var stylesEntry = OpenXmlPackageRepairPlanner.FindEntry(archive, "xl/styles.xml");
            if (stylesEntry == null)
            {
                return 0;
            }

            var document = OpenXmlPackageRepairPlanner.LoadXml(stylesEntry);
            var cellXfs = document.Descendants().FirstOrDefault(item => item.Name.LocalName == "cellXfs");
            var cellStyleXfs = document.Descendants().FirstOrDefault(item => item.Name.LocalName == "cellStyleXfs");
            var cellStyles = document.Descendants().FirstOrDefault(item => item.Name.LocalName == "cellStyles");
            // Without cellStyleXfs or cellStyles there is nothing to prune. cellXfs may be absent,
            // in which case no base style counts as used.
            if (cellStyleXfs == null || cellStyles == null)
            {
                return 0;
            }

            var original = cellStyleXfs.Elements(Spreadsheet + "xf").ToList();
            var used = new HashSet<int>();
            // used collects the in-range xfId values that cellXfs entries reference.
            foreach (var xf in cellXfs?.Elements(Spreadsheet + "xf") ?? Enumerable.Empty<XElement>())
            {
                if (int.TryParse((string)xf.Attribute("xfId"), out var index) && index >= 0 && index < original.Count)
                {
                    used.Add(index);
                }
            }

            var removedNames = 0;
            foreach (var entry in cellStyles.Elements(Spreadsheet + "cellStyle").ToList())
            {
                var name = (string)entry.Attribute("name") ?? string.Empty;
                // A cellStyle is removed only when all of these hold: it has no builtinId, it is
                // not named Normal, and it points to a valid base index that no cellXfs entry
                // uses. A cellStyle with an unparsable or out-of-range xfId is kept.
                if (entry.Attribute("builtinId") != null
                    || string.Equals(name, "Normal", StringComparison.OrdinalIgnoreCase)
                    || !int.TryParse((string)entry.Attribute("xfId"), out var xfIndex)
                    || xfIndex < 0 || xfIndex >= original.Count || used.Contains(xfIndex))
                {
                    continue;
                }

                entry.Remove();
                removedNames++;
            }

            // If no named style was removed, cellStyleXfs is left exactly as it is, even when
            // unreferenced base styles exist.
            if (removedNames == 0)
            {
                return 0;
            }

            // Base styles still kept are those used by cellXfs, those named by the remaining
            // cellStyles, and index 0.
            var keep = new HashSet<int>(used);
            foreach (var entry in cellStyles.Elements(Spreadsheet + "cellStyle"))
            {
                if (int.TryParse((string)entry.Attribute("xfId"), out var xfIndex) && xfIndex >= 0 && xfIndex < original.Count)
                {
                    keep.Add(xfIndex);
                }
            }

            if (original.Count > 0)
            {
                keep.Add(0);
            }

            // Suppose there are 4 base xfs, cellXfs use 0 and 2, and the only removed cellStyle
            // pointed at 3. If no remaining cellStyle uses 1, keep is {0, 2}, the map is {0→0,
            // 2→1}, and removedBaseStyles is 2.
            var indexMap = new Dictionary<int, int>();
            var retained = new List<XElement>();
            for (var index = 0; index < original.Count; index++)
            {
                if (!keep.Contains(index))
                {
                    continue;
                }

                indexMap[index] = retained.Count;
                retained.Add(new XElement(original[index]));
            }

            // xfId values in both cellStyles and cellXfs are renumbered through the map; values
            // not in it are left as written.
            foreach (var attribute in cellStyles.Elements(Spreadsheet + "cellStyle").Attributes("xfId")
                         .Concat(cellXfs == null ? Enumerable.Empty<XAttribute>() : cellXfs.Elements(Spreadsheet + "xf").Attributes("xfId")))
            {
                if (int.TryParse(attribute.Value, out var oldIndex) && indexMap.TryGetValue(oldIndex, out var newIndex))
                {
                    attribute.Value = newIndex.ToString();
                }
            }

            removedBaseStyles = original.Count - retained.Count;
            cellStyleXfs.Elements(Spreadsheet + "xf").Remove();
            foreach (var item in retained)
            {
                cellStyleXfs.Add(item);
            }
            cellStyleXfs.SetAttributeValue("count", retained.Count);
            // Both count attributes are rewritten to match the elements actually present.
            cellStyles.SetAttributeValue("count", cellStyles.Elements(Spreadsheet + "cellStyle").Count());
            RewriteXmlEntry(archive, stylesEntry, document);
            return removedNames;
        }

        /// <summary>
        /// Counts the direct children with the given local name inside the first element named
        /// containerName anywhere in the document. Returns 0 when the container is absent.
        /// </summary>
        private static int CountStyleChildren(XDocument document, string containerName, string childName)
        {
            var container = document.Descendants().FirstOrDefault(item => item.Name.LocalName == containerName);
            return container?.Elements().Count(item => item.Name.LocalName == childName) ?? 0;
        }

        /// <summary>
        /// Resets the count attribute of each listed top-level styles container to its actual
        /// number of child elements; fonts count="5" holding 3 fonts becomes "3". A missing or
        /// non-numeric count is written as well. Returns the number of containers changed.
        /// </summary>
        private static int RewriteStyleCounts(ZipArchive archive)
        {
            var stylesEntry = OpenXmlPackageRepairPlanner.FindEntry(archive, "xl/styles.xml");
            if (stylesEntry == null)
            {
                return 0;
            }

            var document = OpenXmlPackageRepairPlanner.LoadXml(stylesEntry);
            var namedContainers = new HashSet<string>(
                new[] { "numFmts", "fonts", "fills", "borders", "cellStyleXfs", "cellXfs", "cellStyles", "dxfs", "tableStyles" },
                StringComparer.Ordinal);
            var rewritten = 0;
            foreach (var container in document.Root == null ? Enumerable.Empty<XElement>() : document.Root.Elements().Where(item => namedContainers.Contains(item.Name.LocalName)))
            {
                // All child elements are counted, whatever their names.
                var actual = container.Elements().Count();
                if (!int.TryParse((string)container.Attribute("count"), out var declared) || declared != actual)
                {
                    container.SetAttributeValue("count", actual);
                    rewritten++;
                }
            }

            if (rewritten > 0)
            {
                RewriteXmlEntry(archive, stylesEntry, document);
            }

            return rewritten;
        }

        /// <summary>
        /// Merges identical font, fill and border entries, keeping the first occurrence. Renumbers
        /// the matching fontId, fillId or borderId on every xf element in styles.xml, in cellXfs
        /// and cellStyleXfs alike. Returns the number of entries removed; remappedReferences counts
        /// the attributes whose value changed.
        /// </summary>
        private static int DeduplicateStyleComponents(ZipArchive archive, out int remappedReferences)
        {
            remappedReferences = 0;
            var stylesEntry = OpenXmlPackageRepairPlanner.FindEntry(archive, "xl/styles.xml");
            if (stylesEntry == null)
            {
                return 0;
            }

            var document = OpenXmlPackageRepairPlanner.LoadXml(stylesEntry);
            var removed = 0;
            var components = new[]
            {
                Tuple.Create("fonts", "fontId"),
                Tuple.Create("fills", "fillId"),
                Tuple.Create("borders", "borderId")
            };

            foreach (var component in components)
            {
                // The first element with the container's local name is used.
                var container = document.Descendants().FirstOrDefault(item => item.Name.LocalName == component.Item1);
                if (container == null)
                {
                    continue;
                }

                var original = container.Elements().ToList();
                var contentMap = new Dictionary<string, int>(StringComparer.Ordinal);
                var indexMap = new Dictionary<int, int>();
                var unique = new List<XElement>();
                for (var index = 0; index < original.Count; index++)
                {
                    var content = original[index].ToString(SaveOptions.DisableFormatting);
                    if (!contentMap.TryGetValue(content, out var mapped))
                    {
                        mapped = unique.Count;
                        contentMap[content] = mapped;
                        unique.Add(new XElement(original[index]));
                    }

                    indexMap[index] = mapped;
                }

                if (unique.Count == original.Count)
                {
                    continue;
                }

                // References are remapped before the container is rebuilt. The map goes from old
                // to new position: fonts [F0, F1, F0] give {0→0, 1→1, 2→0}, so fontId="2" becomes
                // "0".
                foreach (var xf in document.Descendants().Where(item => item.Name.LocalName == "xf"))
                {
                    foreach (var attribute in xf.Attributes(component.Item2))
                    {
                        // Indexes not in the map, such as out-of-range ones, are left as written.
                        if (int.TryParse(attribute.Value, out var oldIndex) && indexMap.TryGetValue(oldIndex, out var newIndex) && oldIndex != newIndex)
                        {
                            attribute.Value = newIndex.ToString();
                            remappedReferences++;
                        }
                    }
                }

                removed += original.Count - unique.Count;
                container.Elements().Remove();
                foreach (var item in unique)
                {
                    container.Add(item);
                }
                container.SetAttributeValue("count", unique.Count);
            }

            // styles.xml is written once, after all three component kinds are processed.
            if (removed > 0)
            {
                RewriteXmlEntry(archive, stylesEntry, document);
            }

            return removed;
        }

        /// <summary>
        /// For each listed worksheet, sets pageSetup copies to 1 where the value is non-numeric or
        /// below 1, such as "0" or "-3". Returns the number of worksheets changed, not the number
        /// of attributes.
        /// </summary>
        private static int NormalizeInvalidPageSetupCopies(ZipArchive archive, IEnumerable<string> partNames)
        {
            var normalized = 0;
            foreach (var partName in (partNames ?? Enumerable.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var entry = OpenXmlPackageRepairPlanner.FindEntry(archive, partName);
                if (entry == null)
                {
                    continue;
                }

                var document = OpenXmlPackageRepairPlanner.LoadXml(entry);
                var changed = 0;
                foreach (var attribute in document.Descendants().Where(item => item.Name.LocalName == "pageSetup")
                             .SelectMany(item => item.Attributes("copies")))
                {
                    if (!int.TryParse(attribute.Value, out var value) || value < 1)
                    {
                        attribute.Value = "1";
                        changed++;
                    }
                }

                if (changed != 0)
                {
                    RewriteXmlEntry(archive, entry, document);
                    normalized++;
                }
            }

            return normalized;
        }

        /// <summary>
        /// Removes legacy control pieces in order: invalid VML shapes, drawing AlternateContent
        /// blocks that name a host control or ActiveX, all parts under xl/activeX, worksheet
        /// control relationships, worksheet controls whose relationship is gone, and finally the
        /// activeX content-type overrides. The returned total adds these different kinds of item
        /// together.
        /// </summary>
        private static int RemoveInvalidLegacyControls(ZipArchive archive)
        {
            var removed = 0;

            // 移除 VML 中判定为无效的旧版控件形状。
            foreach (var vml in archive.Entries
                         .Where(item => item.FullName.EndsWith(".vml", StringComparison.OrdinalIgnoreCase)).ToList())
            {
                XDocument document;
                try { document = OpenXmlPackageRepairPlanner.LoadXml(vml); }
                catch { continue; }

                // Whether a shape is invalid is decided by the planner's
                // IsInvalidLegacyControlShape test.
                var shapes = document.Descendants().Where(OpenXmlPackageRepairPlanner.IsInvalidLegacyControlShape).ToList();
                if (shapes.Count == 0) continue;

                foreach (var shape in shapes) shape.Remove();
                RewriteXmlEntry(archive, vml, document);
                removed += shapes.Count;
            }

            // 绘图中由控件替代内容组成的 AlternateContent 块必须整体删除。
            foreach (var drawing in archive.Entries
                         .Where(item => OpenXmlPackageRepairPlanner.Normalize(item.FullName).StartsWith("xl/drawings/", StringComparison.OrdinalIgnoreCase)
                                        && item.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)).ToList())
            {
                XDocument document;
                try { document = OpenXmlPackageRepairPlanner.LoadXml(drawing); }
                catch { continue; }

                // A block is dropped when any cNvPr inside it has a name containing "Host Control"
                // or "ActiveX", compared case-insensitively.
                var controlBlocks = document.Descendants()
                    .Where(item => item.Name.LocalName == "AlternateContent")
                    .Where(block => block.Descendants().Any(child => child.Name.LocalName == "cNvPr"
                                                                     && (((string)child.Attribute("name") ?? string.Empty).IndexOf("Host Control", StringComparison.OrdinalIgnoreCase) >= 0
                                                                         || ((string)child.Attribute("name") ?? string.Empty).IndexOf("ActiveX", StringComparison.OrdinalIgnoreCase) >= 0)))
                    .ToList();
                if (controlBlocks.Count == 0) continue;

                foreach (var block in controlBlocks) block.Remove();
                RewriteXmlEntry(archive, drawing, document);
                removed += controlBlocks.Count;
            }

            // 删除 ActiveX 部件，随后清理工作表中的控件关系和内容类型声明。
            foreach (var entry in archive.Entries
                         .Where(entry => OpenXmlPackageRepairPlanner.Normalize(entry.FullName).StartsWith("xl/activeX", StringComparison.OrdinalIgnoreCase)).ToList())
            {
                // Every part whose normalized name starts with xl/activeX is deleted, whether or
                // not anything still references it.
                entry.Delete();
                removed++;
            }

            foreach (var relationshipEntry in archive.Entries
                         .Where(item => item.FullName.EndsWith(".rels", StringComparison.OrdinalIgnoreCase)
                                        && OpenXmlPackageRepairPlanner.Normalize(item.FullName).StartsWith("xl/worksheets/", StringComparison.OrdinalIgnoreCase)).ToList())
            {
                XDocument relationships;
                try { relationships = OpenXmlPackageRepairPlanner.LoadXml(relationshipEntry); }
                catch { continue; }

                // Every control relationship in worksheet rels parts is removed, not only broken
                // ones. This is what makes the controls invalid for the next step.
                var controlRelationships = relationships.Descendants(PackageRelationships + "Relationship")
                    .Where(item => ((string)item.Attribute("Type") ?? string.Empty).EndsWith("/control", StringComparison.OrdinalIgnoreCase)).ToList();
                if (controlRelationships.Count == 0) continue;
                foreach (var relationship in controlRelationships) relationship.Remove();
                RewriteXmlEntry(archive, relationshipEntry, relationships);
                removed += controlRelationships.Count;
            }

            // Must follow the relationship removal. With the control relationships gone, control
            // elements that pointed to them now fail the Id check.
            removed += RemoveOrphanedWorksheetControls(archive);

            // The trailing slash makes this a prefix match, so every override under /xl/activeX/
            // is removed.
            RemoveContentTypeOverrides(archive, new[] { "/xl/activeX/" });

            return removed;
        }

        /// <summary>
        /// Removes control elements whose relationship id is not among the worksheet's remaining
        /// relationship Ids, and returns how many were removed.
        /// </summary>
        private static int RemoveOrphanedWorksheetControls(ZipArchive archive)
        {
            var removedControls = 0;
            foreach (var worksheetEntry in archive.Entries
                         .Where(item => OpenXmlPackageRepairPlanner.Normalize(item.FullName).StartsWith("xl/worksheets/", StringComparison.OrdinalIgnoreCase)
                                        && item.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)).ToList())
            {
                // The rels path is built from the worksheet's file name only: sheet3.xml gives
                // xl/worksheets/_rels/sheet3.xml.rels.
                var relationshipEntry = OpenXmlPackageRepairPlanner.FindEntry(
                    archive,
                    "xl/worksheets/_rels/" + worksheetEntry.Name + ".rels");
                var validIds = new HashSet<string>(StringComparer.Ordinal);
                // With no rels part, every control counts as invalid. A rels part that fails to
                // parse causes the sheet to be skipped.
                if (relationshipEntry != null)
                {
                    XDocument relationships;
                    try { relationships = OpenXmlPackageRepairPlanner.LoadXml(relationshipEntry); }
                    catch { continue; }
                    foreach (var relationship in relationships.Descendants(PackageRelationships + "Relationship"))
                    {
                        var id = (string)relationship.Attribute("Id") ?? string.Empty;
                        if (id.Length > 0) validIds.Add(id);
                    }
                }

                XDocument document;
                try { document = OpenXmlPackageRepairPlanner.LoadXml(worksheetEntry); }
                catch { continue; }

                var changed = false;
                foreach (var controls in document.Descendants(Spreadsheet + "controls").ToList())
                {
                    var allControls = controls.Descendants(Spreadsheet + "control").ToList();
                    if (allControls.Count == 0) continue;
                    var invalid = allControls.Where(item =>
                    {
                        // The id is matched by local name, so the prefixed relationship attribute
                        // is found. A control without one is invalid.
                        var id = item.Attributes().FirstOrDefault(attribute => attribute.Name.LocalName == "id");
                        return !validIds.Contains(id == null ? string.Empty : id.Value);
                    }).ToList();
                    if (invalid.Count == 0) continue;

                    // When every control is invalid, the whole controls element is removed.
                    if (invalid.Count == allControls.Count)
                    {
                        controls.Remove();
                        removedControls += invalid.Count;
                        changed = true;
                        continue;
                    }

                    foreach (var control in invalid) control.Remove();
                    removedControls += invalid.Count;
                    changed = true;
                    // 保留扩展列表中剩余的真实包含项；空的替换链不应保留。
                    foreach (var replacement in controls.Descendants().Where(item => item.Name.LocalName == "AlternateContent").ToList())
                    {
                        // An AlternateContent left without any control is removed as well.
                        if (!replacement.Descendants(Spreadsheet + "control").Any()) replacement.Remove();
                    }
                }

                if (changed) RewriteXmlEntry(archive, worksheetEntry, document);
            }

            return removedControls;
        }

        /// <summary>
        /// Applies an old-to-new cellXfs index map to every worksheet attribute that
        /// IsStyleReference accepts, and rewrites only the sheets that changed. Returns the number
        /// of attributes changed.
        /// </summary>
        private static int RemapCellStyleReferences(ZipArchive archive, IDictionary<int, int> indexMap)
        {
            var remapped = 0;
            foreach (var entry in WorksheetEntries(archive))
            {
                var document = OpenXmlPackageRepairPlanner.LoadXml(entry);
                var changed = 0;
                foreach (var reference in document.Descendants().SelectMany(item => item.Attributes())
                             .Where(OpenXmlCellStyleAnalysis.IsStyleReference))
                {
                    if (int.TryParse(reference.Value, out var oldIndex) && indexMap.TryGetValue(oldIndex, out var newIndex) && oldIndex != newIndex)
                    {
                        reference.Value = newIndex.ToString();
                        changed++;
                    }
                }

                if (changed != 0)
                {
                    remapped += changed;
                    RewriteXmlEntry(archive, entry, document);
                }
            }

            return remapped;
        }

        /// <summary>
        /// Entries under xl/worksheets/ whose file name ends in .xml; rels parts end in .rels and
        /// are therefore excluded.
        /// </summary>
        private static List<ZipArchiveEntry> WorksheetEntries(ZipArchive archive)
        {
            return archive.Entries
                .Where(item => OpenXmlPackageRepairPlanner.Normalize(item.FullName).StartsWith("xl/worksheets/", StringComparison.OrdinalIgnoreCase)
                               && item.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        /// <summary>
        /// Parses an A1 reference with optional $ signs: "$AB$12" gives column 28 (A = 1, then 1 ×
        /// 26 + 2) and row 12. Returns false for null or empty input, input with no letters, or a
        /// row that is not a positive integer.
        /// </summary>
        private static bool TryParseCellReference(string value, out int row, out int column)
        {
            row = 0;
            column = 0;
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            var index = 0;
            while (index < value.Length && value[index] == '$')
            {
                index++;
            }

            while (index < value.Length && char.IsLetter(value[index]))
            {
                // Letters of either case count, and each one shifts the previous column value up
                // one base-26 place.
                column = column * 26 + (char.ToUpperInvariant(value[index]) - 'A' + 1);
                index++;
            }

            while (index < value.Length && value[index] == '$')
            {
                index++;
            }

            // The rest of the text must be the row number, so "A1:B2" fails because of the text
            // after the row.
            return column > 0 && int.TryParse(value.Substring(index), out row) && row > 0;
        }

        /// <summary>
        /// Removes the relationships in one rels part whose Type ends with typeSuffix, compared
        /// case-insensitively. When ids is given, only relationships whose Id is in it are removed.
        /// The part is rewritten only when something was removed.
        /// </summary>
        private static void RemoveRelationshipsByType(ZipArchive archive, string partName, string typeSuffix, ISet<string> ids = null)
        {
            var entry = OpenXmlPackageRepairPlanner.FindEntry(archive, partName);
            if (entry == null)
            {
                return;
            }

            var document = OpenXmlPackageRepairPlanner.LoadXml(entry);
            var removed = document.Descendants(PackageRelationships + "Relationship")
                .Where(item => ((string)item.Attribute("Type") ?? string.Empty).EndsWith(typeSuffix, StringComparison.OrdinalIgnoreCase)
                               && (ids == null || ids.Contains((string)item.Attribute("Id") ?? string.Empty)))
                .ToList();
            foreach (var item in removed)
            {
                item.Remove();
            }

            if (removed.Count > 0)
            {
                RewriteXmlEntry(archive, entry, document);
            }
        }

        /// <summary>
        /// Removes Override entries from [Content_Types].xml. A prefix ending in '/' matches every
        /// PartName that starts with it; any other value must equal the PartName. Both comparisons
        /// are case-insensitive.
        /// </summary>
        private static void RemoveContentTypeOverrides(ZipArchive archive, IEnumerable<string> prefixes)
        {
            var entry = OpenXmlPackageRepairPlanner.FindEntry(archive, "[Content_Types].xml");
            if (entry == null)
            {
                return;
            }

            var document = OpenXmlPackageRepairPlanner.LoadXml(entry);
            var values = prefixes.ToList();
            var removed = document.Descendants(ContentTypes + "Override")
                .Where(item =>
                {
                    var name = (string)item.Attribute("PartName") ?? string.Empty;
                    return values.Any(prefix => prefix.EndsWith("/", StringComparison.Ordinal)
                        ? name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                        : string.Equals(name, prefix, StringComparison.OrdinalIgnoreCase));
                })
                .ToList();
            foreach (var item in removed)
            {
                item.Remove();
            }

            if (removed.Count > 0)
            {
                RewriteXmlEntry(archive, entry, document);
            }
        }

        /// <summary>
        /// Splits "part#id" at the last '#': "xl/_rels/workbook.xml.rels#rId3" gives
        /// ("xl/_rels/workbook.xml.rels", "rId3"). Null, no '#', a leading '#' or a trailing '#'
        /// all give null.
        /// </summary>
        private static Tuple<string, string> ParseReference(string value)
        {
            var hash = (value ?? string.Empty).LastIndexOf('#');
            if (hash <= 0 || hash == value.Length - 1)
            {
                return null;
            }

            return Tuple.Create(value.Substring(0, hash), value.Substring(hash + 1));
        }

        /// <summary>
        /// Reads a whole entry into memory, for the byte-for-byte duplicate comparison.
        /// </summary>
        private static byte[] ReadBytes(ZipArchiveEntry entry)
        {
            using (var stream = entry.Open())
            using (var result = new MemoryStream())
            {
                stream.CopyTo(result);
                return result.ToArray();
            }
        }

        /// <summary>
        /// Writes a document back into the package by deleting the entry and creating a new one
        /// with the same name, so there is never a second entry under that name. The output is
        /// unindented UTF-8 without a BOM.
        /// </summary>
        private static void RewriteXmlEntry(ZipArchive archive, ZipArchiveEntry entry, XDocument document)
        {
            var name = entry.FullName;
            entry.Delete();
            using (var stream = archive.CreateEntry(name, CompressionLevel.Optimal).Open())
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                // DisableFormatting writes the document's whitespace as it is and adds no
                // indentation.
                document.Save(writer, SaveOptions.DisableFormatting);
            }
        }
    }
}
