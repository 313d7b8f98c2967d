/*
 * Checks, after a repair has been written, that the workbook package still opens and that each
 * planned repair action took effect, and returns a pass or fail result with reasons.
 * ValidateTargeted opens the zip once and builds one part-document cache that is shared by the
 * package check and by every action check. ValidatePackage checks the required root parts, parses
 * a chosen set of parts as XML and confirms that their relationship targets exist.
 * CheckActionResolved then reruns the matching detector for each action code on the repaired
 * package. I/O, zip and XML failures are turned into an unreadable-package result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using TalveVia.Domain.ExcelTools;

namespace TalveVia.Application.ExcelTools
{
    /// <summary>
    /// Immutable outcome of one validation run; FailureReason is computed once in the constructor
    /// from the other two values.
    /// </summary>
    internal sealed class WorkbookRepairValidationResult
    {
        public WorkbookRepairValidationResult(bool packageReadable, IReadOnlyList<string> unresolvedActions)
        {
            PackageReadable = packageReadable;
            // A null list becomes an empty read-only list, so Count and string.Join can be used
            // without null checks.
            UnresolvedActions = unresolvedActions ?? new List<string>().AsReadOnly();
            // An unreadable package always reports the fixed message, even when unresolved actions
            // were also recorded. Otherwise the reasons are joined with "; ", for example "A: x;
            // B: y", or the reason is empty when nothing is unresolved.
            FailureReason = packageReadable
                ? (UnresolvedActions.Count == 0 ? string.Empty : string.Join("; ", UnresolvedActions))
                : "受影响部件或关系无法读取。";
        }

        public bool PackageReadable { get; }
        public IReadOnlyList<string> UnresolvedActions { get; }
        public string FailureReason { get; }
        /// <summary>
        /// Both conditions must hold; a readable package with even one unresolved action does not
        /// pass.
        /// </summary>
        public bool Passed { get { return PackageReadable && UnresolvedActions.Count == 0; } }
    }

    internal sealed class WorkbookRepairValidator
    {
        /// <summary>
        /// Namespace for Relationship elements in .rels parts, used by the DOM path of relationship
        /// checking.
        /// </summary>
        private static readonly XNamespace PackageRelationships = "http://schemas.openxmlformats.org/package/2006/relationships";
        /// <summary>
        /// SpreadsheetML main namespace, used to find definedName and externalReference elements in
        /// the workbook part.
        /// </summary>
        private static readonly XNamespace Spreadsheet = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

        /// <summary>
        /// Collects one "Code: message" string per action that still looks unresolved, in plan
        /// order.
        /// </summary>
        public WorkbookRepairValidationResult ValidateTargeted(
            string filePath,
            WorkbookRepairPlan plan,
            OpenXmlWorkbookRepairAnalysis analysis)
        {
            var unresolved = new List<string>();
            bool packageReadable = false;
            try
            {
                using (var archive = ZipFile.OpenRead(filePath))
                {
                    // One cache for the whole run, so a part loaded by one action check can be
                    // reused by the next instead of being parsed again.
                    var cache = new OpenXmlPartDocumentCache(archive);
                    // The action checks still run after a failed package check, so the result can
                    // carry both an unreadable package and the action reasons.
                    packageReadable = ValidatePackage(archive, cache, plan, analysis);
                    foreach (var action in plan.Actions)
                    {
                        string error = CheckActionResolved(archive, cache, action, analysis);
                        if (error != null)
                        {
                            unresolved.Add(action.Code + ": " + error);
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is IOException || ex is XmlException || ex is UnauthorizedAccessException)
            {
                // Covers a failure anywhere inside the using block, including during the action
                // loop after packageReadable had already been set to true. Exceptions of other
                // types are not caught here and propagate to the caller.
                packageReadable = false;
                unresolved.Add("PACKAGE: " + ex.Message);
            }
            return new WorkbookRepairValidationResult(packageReadable, unresolved);
        }

        private static bool ValidatePackage(
            ZipArchive archive,
            OpenXmlPartDocumentCache cache,
            WorkbookRepairPlan plan,
            OpenXmlWorkbookRepairAnalysis analysis)
        {
            // Entries with an empty Name are directory entries and are left out, so only real
            // files count as existing parts; lookups ignore case.
            var names = new HashSet<string>(archive.Entries.Where(entry => !string.IsNullOrEmpty(entry.Name)).Select(entry => OpenXmlPackageRepairPlanner.Normalize(entry.FullName)), StringComparer.OrdinalIgnoreCase);
            // The package needs the content-types part, the root relationships part and a workbook
            // part in either XML or binary form.
            if (!names.Contains("[Content_Types].xml") || !names.Contains("_rels/.rels") || (!names.Contains("xl/workbook.xml") && !names.Contains("xl/workbook.bin")))
            {
                return false;
            }
            // Only the parts touched by the plan, plus a fixed core, are checked in depth; other
            // parts are not parsed here.
            var validationParts = GetValidationParts(archive, plan, analysis);
            // With DTD processing prohibited and no resolver, any DOCTYPE raises an XmlException,
            // which the catch below treats as an unreadable part.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersFromEntities = 0 };
            // Names in the validation set that have no matching entry are skipped without failing.
            foreach (var entry in archive.Entries.Where(entry => validationParts.Contains(OpenXmlPackageRepairPlanner.Normalize(entry.FullName))))
            {
                try
                {
                    using (var stream = entry.Open())
                    using (var reader = XmlReader.Create(stream, settings))
                    {
                        // Reading to the end only proves the part is well-formed XML; the content
                        // is not interpreted.
                        while (reader.Read())
                        {
                        }
                    }
                }
                catch (Exception ex) when (ex is XmlException || ex is InvalidDataException || ex is IOException)
                {
                    return false;
                }
            }
            // A second pass over the same parts that checks the targets of each relationships part
            // among them; ToList takes a snapshot of the matching entries before the loop runs.
            foreach (var rels in archive.Entries.Where(entry => validationParts.Contains(OpenXmlPackageRepairPlanner.Normalize(entry.FullName)) && entry.FullName.EndsWith(".rels", StringComparison.OrdinalIgnoreCase)).ToList())
            {
                string source = OpenXmlPackageRepairPlanner.RelationshipSource(rels.FullName);
                // A relationships part whose source part name comes back empty is parsed above but
                // its targets are not checked.
                if (!string.IsNullOrEmpty(source) && !ValidateRelationshipsStreaming(rels, source, names))
                {
                    return false;
                }
            }
            return true;
        }

        private static bool ValidateRelationshipsStreaming(ZipArchiveEntry entry, string sourcePart, ISet<string> names)
        {
            if (entry == null)
            {
                return false;
            }
            long declaredLength;
            try
            {
                // Entry.Length can throw InvalidOperationException; treating the length as 0 then
                // sends the entry down the small-part DOM path.
                declaredLength = entry.Length;
            }
            catch (InvalidOperationException)
            {
                declaredLength = 0;
            }
            // 小型关系表继续使用既有的 DOM 读取；大型关系表则使用无 DTD/XXE 的流式校验， 避免修复校验阶段重新实体化大文件。
            if (declaredLength <= OpenXmlPartDocumentCache.DefaultLargePartThresholdBytes)
            {
                // Any load failure, or a null document, counts as unresolvable rather than being
                // thrown.
                XDocument document;
                try { document = OpenXmlPackageRepairPlanner.LoadXml(entry); }
                catch { return false; }
                if (document == null) { return false; }
                // The first relationship that cannot be resolved fails the whole part.
                foreach (XElement relationship in document.Descendants(PackageRelationships + "Relationship"))
                {
                    if (!IsResolvableRelationship(relationship, sourcePart, names))
                    {
                        return false;
                    }
                }
                return true;
            }

            // Same reader settings as the well-formedness pass, so a DOCTYPE in a large part also
            // ends in the catch and a false result.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersFromEntities = 0 };
            try
            {
                using (Stream stream = entry.Open())
                using (var reader = XmlReader.Create(stream, settings))
                {
                    while (reader.Read())
                    {
                        // Matches Relationship by local name in any namespace, unlike the DOM
                        // path, which requires the package-relationships namespace.
                        if (reader.NodeType != XmlNodeType.Element || reader.LocalName != "Relationship")
                        {
                            continue;
                        }
                        string id = reader.GetAttribute("Id") ?? string.Empty;
                        string type = reader.GetAttribute("Type") ?? string.Empty;
                        string targetMode = reader.GetAttribute("TargetMode") ?? string.Empty;
                        string target = reader.GetAttribute("Target") ?? string.Empty;
                        // External targets point outside the package, so they are not looked up in
                        // the entry set.
                        if (string.Equals(targetMode, "External", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        // Stricter than IsResolvableRelationship: internal relationships here also
                        // need non-blank Id and Type attributes, not just a Target.
                        if (string.IsNullOrWhiteSpace(target) || string.IsNullOrWhiteSpace(type) || string.IsNullOrWhiteSpace(id))
                        {
                            return false;
                        }
                        // The target is resolved against the source part, and the result must
                        // exactly match, ignoring case, an existing file entry.
                        string targetName = OpenXmlPackageRepairPlanner.ResolveTarget(sourcePart, target);
                        if (targetName.Length == 0 || !names.Contains(targetName))
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
            catch { return false; }
        }

        private static bool IsResolvableRelationship(XElement relationship, string sourcePart, ISet<string> names)
        {
            if (relationship == null)
            {
                return false;
            }
            // An external relationship counts as resolvable without looking at its Target.
            if (string.Equals((string)relationship.Attribute("TargetMode"), "External", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            string target = (string)relationship.Attribute("Target");
            if (string.IsNullOrWhiteSpace(target))
            {
                return false;
            }
            string resolved = OpenXmlPackageRepairPlanner.ResolveTarget(sourcePart, target);
            // An empty resolution is treated as unresolvable rather than as a lookup of an empty
            // name.
            return resolved.Length > 0 && names.Contains(resolved);
        }

        private static HashSet<string> GetValidationParts(
            ZipArchive archive,
            WorkbookRepairPlan plan,
            OpenXmlWorkbookRepairAnalysis analysis)
        {
            // The core parts are always validated, whatever the plan contains.
            var parts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "[Content_Types].xml", "_rels/.rels", "xl/workbook.xml", "xl/_rels/workbook.xml.rels"
            };
            foreach (var action in plan.Actions)
            {
                foreach (string part in action.AffectedParts ?? Enumerable.Empty<string>())
                {
                    string normalized = OpenXmlPackageRepairPlanner.Normalize(part);
                    // Affected-part names that normalize to empty or contain '#' are skipped and
                    // add no relationships part.
                    if (normalized.Length != 0 && normalized.IndexOf('#') < 0)
                    {
                        parts.Add(normalized);
                        AddRelationshipPart(parts, normalized);
                    }
                }
            }
            if (analysis != null)
            {
                // Parts with external references are added without the empty and '#' filter
                // applied to affected parts.
                foreach (string part in analysis.ExternalReferenceParts ?? Enumerable.Empty<string>())
                {
                    string normalized = OpenXmlPackageRepairPlanner.Normalize(part);
                    parts.Add(normalized);
                    AddRelationshipPart(parts, normalized);
                }
            }
            // Adds every existing .rels entry whose source part is already selected, and every
            // .rels entry whose source name comes back empty.
            foreach (var entry in archive.Entries.Where(item => item.FullName.EndsWith(".rels", StringComparison.OrdinalIgnoreCase)))
            {
                string source = OpenXmlPackageRepairPlanner.RelationshipSource(entry.FullName);
                if (source.Length == 0 || parts.Contains(source))
                {
                    parts.Add(OpenXmlPackageRepairPlanner.Normalize(entry.FullName));
                }
            }
            return parts;
        }

        private static void AddRelationshipPart(ISet<string> parts, string partName)
        {
            string normalized = OpenXmlPackageRepairPlanner.Normalize(partName);
            // Splits the name at the last slash to build the relationships part beside it; for
            // example, "xl/worksheets/sheet1.xml" gives "xl/worksheets/_rels/sheet1.xml.rels", and
            // "book.xml" with no slash gives "_rels/book.xml.rels".
            int slash = normalized.LastIndexOf('/');
            string folder = slash < 0 ? string.Empty : normalized.Substring(0, slash + 1);
            string file = slash < 0 ? normalized : normalized.Substring(slash + 1);
            parts.Add(folder + "_rels/" + file + ".rels");
        }

        private static string CheckActionResolved(
            ZipArchive archive,
            OpenXmlPartDocumentCache cache,
            WorkbookRepairAction action,
            OpenXmlWorkbookRepairAnalysis analysis)
        {
            // Each case runs its detector again on the repaired package and returns a message if
            // the problem is still found, or null if it is gone. Unrecognised codes fall through
            // to null and are treated as resolved.
            switch (action.Code)
            {
                case "REMOVE_UNREFERENCED_BROKEN_RELATIONSHIP":
                    var broken = OpenXmlPackageRepairPlanner.FindUnreferencedBrokenRelationships(archive, cache);
                    // Unresolved only if one of this action's own affected parts is still reported
                    // as broken; other broken relationships do not count.
                    return action.AffectedParts.Any(part => broken.Contains(part, StringComparer.OrdinalIgnoreCase)) ? "仍存在未被引用的无效关系。" : null;
                case "PRUNE_BROKEN_DEFINED_NAMES":
                case "PRUNE_UNUSED_DEFINED_NAMES":
                case "RENAME_REFERENCED_INVALID_DEFINED_NAMES":
                {
                    var workbook = LoadWorkbook(archive, cache);
                    if (workbook == null) { return "无法读取工作簿目录。"; }
                    if (action.Code == "RENAME_REFERENCED_INVALID_DEFINED_NAMES")
                    {
                        var names = workbook.Descendants(Spreadsheet + "definedName").Select(item => (string)item.Attribute("name") ?? string.Empty).ToList();
                        // Compares plain name attributes, ignoring case, against the names the
                        // analysis planned to rename; the first one still present is reported.
                        string stillInvalid = analysis.InvalidDefinedNamesToRename.Intersect(names, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
                        return stillInvalid == null ? null : "定义名称仍存在: " + stillInvalid;
                    }
                    else
                    {
                        // The prune codes compare ordinally on keys built by DefinedNameKey, not
                        // on bare names, against the broken or unused key set taken from the
                        // pre-repair analysis.
                        var currentKeys = new HashSet<string>(
                            workbook.Descendants(Spreadsheet + "definedName").Select(OpenXmlWorkbookRepairAnalysis.DefinedNameKey),
                            StringComparer.Ordinal);
                        IEnumerable<string> targetKeys = action.Code == "PRUNE_BROKEN_DEFINED_NAMES"
                            ? analysis.BrokenDefinedNameKeys
                            : analysis.UnusedDefinedNameKeys;
                        return targetKeys.FirstOrDefault(key => currentKeys.Contains(key)) == null ? null : "定义名称仍存在。";
                    }
                }
                case "PRUNE_UNUSED_EXTERNAL_LINKS":
                {
                    if (LoadWorkbook(archive, cache) == null) { return "无法读取工作簿目录。"; }
                    // Only entries under xl/externalLinks/ are considered; for example, two
                    // planned parts still present produce a message giving the count 2.
                    var remainingParts = archive.Entries.Select(entry => OpenXmlPackageRepairPlanner.Normalize(entry.FullName))
                        .Where(part => part.StartsWith("xl/externalLinks/", StringComparison.OrdinalIgnoreCase)).ToList();
                    var remaining = analysis.UnusedExternalLinkParts.Where(part => remainingParts.Contains(part, StringComparer.OrdinalIgnoreCase)).ToList();
                    return remaining.Count == 0 ? null : "仍存在 " + remaining.Count + " 个应删除的外部链接部件。";
                }
                case "DETACH_EXTERNAL_LINKS_PRESERVE_CACHED_VALUES":
                {
                    var workbook = LoadWorkbook(archive, cache);
                    if (workbook == null) { return "无法读取工作簿目录。"; }
                    var refs = workbook.Descendants(Spreadsheet + "externalReference").ToList();
                    // Every external reference still listed in the workbook must point at an entry
                    // that exists in the package.
                    foreach (var target in OpenXmlWorkbookRepairAnalysis.ReadExternalLinkTargetsByIndex(archive, refs))
                    {
                        if (OpenXmlPackageRepairPlanner.FindEntry(archive, target.Value) == null)
                        {
                            return "仍存在指向缺失外部链接部件的引用。";
                        }
                    }
                    // A fresh analysis of the repaired package must find no external reference
                    // parts and no formulas or names that still use them.
                    var current = OpenXmlWorkbookRepairAnalysis.Create(archive, cache);
                    return current.ExternalReferenceParts.Count == 0 && current.UnsafeExternalConsumers.Count == 0
                        ? null : "仍存在引用外部链接的公式或名称。";
                }
                case "REMOVE_BROKEN_EXTERNAL_VALIDATIONS":
                    return OpenXmlPackageEditor.CountBrokenExternalValidations(archive) == 0 ? null : "仍存在引用失效外部链接的数据验证。";
                case "TRIM_INFLATED_USED_RANGE":
                {
                    // Affected sheets that are missing or fail to load are skipped; the first
                    // sheet that could still be trimmed fails the check.
                    foreach (string part in action.AffectedParts)
                    {
                        var entry = OpenXmlPackageRepairPlanner.FindEntry(archive, part);
                        // A part that is no longer in the package cannot keep the problem.
                        if (entry == null) { continue; }
                        XDocument document;
                        try { document = OpenXmlPackageRepairPlanner.LoadCached(entry, cache); }
                        catch { continue; }
                        string reference;
                        if (document != null && OpenXmlPackageRepairPlanner.CanSafelyTrimWorksheet(document, out reference))
                        {
                            return "使用区域仍可裁剪: " + part;
                        }
                    }
                    return null;
                }
                case "REMOVE_CALCULATION_CHAIN":
                    return OpenXmlPackageRepairPlanner.FindEntry(archive, "xl/calcChain.xml") == null ? null : "计算链部件仍存在。";
                case "TRIM_DISTANT_FORMATTING":
                {
                    foreach (string part in action.AffectedParts)
                    {
                        var entry = OpenXmlPackageRepairPlanner.FindEntry(archive, part);
                        if (entry == null) { continue; }
                        // Large parts are checked by streaming scanner facts instead of being
                        // loaded into a DOM; both paths use the same distance threshold.
                        if (cache != null && cache.IsLargePart(entry))
                        {
                            OpenXmlDistantFormattingScanner.Facts facts = OpenXmlDistantFormattingScanner.ScanFacts(entry);
                            if (OpenXmlDistantFormattingScanner.HasDistantFormatting(entry, facts, OpenXmlPackageRepairPlanner.DistantFormattingThreshold))
                            {
                                return "远距格式残留仍存在: " + part;
                            }
                            continue;
                        }
                        XDocument document;
                        try { document = OpenXmlPackageRepairPlanner.LoadCached(entry, cache); }
                        catch { continue; }
                        if (document != null && OpenXmlPackageRepairPlanner.HasDistantFormatting(document, OpenXmlPackageRepairPlanner.DistantFormattingThreshold))
                        {
                            return "远距格式残留仍存在: " + part;
                        }
                    }
                    return null;
                }
                case "REWRITE_STYLE_COUNTS":
                    return OpenXmlPackageRepairPlanner.FindStyleCountMismatches(archive).Count == 0 ? null : "样式区块计数仍不一致。";
                case "DEDUPLICATE_CELL_STYLES":
                case "PRUNE_UNUSED_CELL_STYLES":
                case "PRUNE_UNUSED_NAMED_STYLES":
                case "NORMALIZE_INVALID_CELL_STYLE_REFERENCES":
                case "DEDUPLICATE_STYLE_COMPONENTS":
                {
                    // One fresh style analysis serves all five codes; each code checks only its
                    // own condition.
                    var current = OpenXmlCellStyleAnalysis.Create(archive, cache);
                    if (action.Code == "DEDUPLICATE_CELL_STYLES" && current.ShouldOfferDuplicateCleanup) { return "仍存在可合并的重复单元格样式。"; }
                    if (action.Code == "PRUNE_UNUSED_CELL_STYLES" && current.ShouldOfferUnusedCleanup) { return "仍存在未使用的单元格样式。"; }
                    if (action.Code == "PRUNE_UNUSED_NAMED_STYLES" && current.ShouldOfferNamedStyleCleanup) { return "仍存在未使用的命名样式。"; }
                    if (action.Code == "NORMALIZE_INVALID_CELL_STYLE_REFERENCES" && current.InvalidReferences > 0) { return "仍存在无效样式引用。"; }
                    int components;
                    // The component count comes from the return value; the out value is not used
                    // here.
                    if (action.Code == "DEDUPLICATE_STYLE_COMPONENTS" && OpenXmlPackageRepairPlanner.CountDuplicateStyleComponents(archive, out components) > 0) { return "仍存在重复样式组成。"; }
                    return null;
                }
                case "NORMALIZE_INVALID_PAGE_SETUP_COPIES":
                    return OpenXmlPackageRepairPlanner.FindInvalidPageSetupCopies(archive, cache).Count == 0 ? null : "仍存在无效打印份数。";
                case "REMOVE_INVALID_LEGACY_CONTROLS":
                    return OpenXmlPackageRepairPlanner.FindInvalidLegacyControlShapes(archive, cache).Count == 0 ? null : "仍存在无效旧版控件形状。";
                case "REMOVE_IDENTICAL_DUPLICATE_PART":
                    var duplicates = OpenXmlPackageRepairPlanner.FindIdenticalDuplicateParts(archive);
                    // As with broken relationships, only this action's own affected parts are
                    // compared against the detected duplicates, ignoring case.
                    return action.AffectedParts.Any(part => duplicates.Contains(part, StringComparer.OrdinalIgnoreCase)) ? "仍存在完全相同的重复部件。" : null;
            }
            return null;
        }

        private static XDocument LoadWorkbook(ZipArchive archive, OpenXmlPartDocumentCache cache)
        {
            // Only the XML workbook part is looked up, so a package with only xl/workbook.bin
            // makes the name and external-link checks report that the workbook cannot be read.
            var entry = OpenXmlPackageRepairPlanner.FindEntry(archive, "xl/workbook.xml");
            if (entry == null)
            {
                return null;
            }
            // Load failures become null so that callers report an unreadable workbook instead of
            // aborting the whole validation.
            try { return OpenXmlPackageRepairPlanner.LoadCached(entry, cache); }
            catch { return null; }
        }
    }
}
