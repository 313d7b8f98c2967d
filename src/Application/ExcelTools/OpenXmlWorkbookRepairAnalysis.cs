/*
 * Decides which workbook defined names can be removed or renamed and whether external workbook
 * links can be detached, by reading every formula in an Open XML spreadsheet package. Create loads
 * xl/workbook.xml and gathers formula consumers from the other XML parts, streaming parts the
 * cache reports as large and loading the rest as documents. It then keeps every defined name those
 * formulas reach, directly or through other kept names, and derives the read-only result
 * properties from that kept set. External references of the form [n] are matched against the
 * workbook's externalReference list and its relationship targets. ReadFormulaCellTexts separately
 * builds a per-part snapshot of formula text, keyed by cell reference, validation range or
 * sequence number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace TalveVia.Application.ExcelTools
{
    /// <summary>
    /// Safety analysis for workbook-level cleanup of defined names and external links.
    /// </summary>
    public sealed class OpenXmlWorkbookRepairAnalysis
    {
        /// <summary>
        /// Main SpreadsheetML namespace for workbook, cell and validation names on the document
        /// paths; the streaming readers compare local names only.
        /// </summary>
        private static readonly XNamespace Spreadsheet = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        /// <summary>
        /// Namespace of the package relationships part, read to resolve each externalReference to
        /// its target part.
        /// </summary>
        private static readonly XNamespace PackageRelationships = "http://schemas.openxmlformats.org/package/2006/relationships";
        /// <summary>
        /// Matches an external workbook index such as [1] in "[1]Sheet1!A1"; the digits give the
        /// 1-based position in the workbook's externalReference list.
        /// </summary>
        private static readonly Regex ExternalReference = new Regex(@"\[[0-9]+\]", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Local names of elements whose text is formula text. Both readers compare only the local
        /// name, so these match in any namespace and, given the comparer, in any letter case.
        /// </summary>
        private static readonly HashSet<string> FormulaElements = new HashSet<string>(
            new[] { "f", "formula", "formula1", "formula2", "calculatedColumnFormula", "totalsRowFormula" },
            StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Characters that make masking necessary; an expression containing none of them is
        /// searched exactly as written.
        /// </summary>
        private static readonly char[] MaskedLiteralCharacters = { '\'', '"', '[', ']' };

        /// <summary>
        /// Passes a null cache, so no part is ever streamed: IsLargePart is consulted only when a
        /// cache is supplied, and every part is loaded with LoadXml.
        /// </summary>
        public static OpenXmlWorkbookRepairAnalysis Create(ZipArchive archive)
        {
            return Create(archive, null, CancellationToken.None);
        }

        /// <summary>
        /// Order matters here: the kept set must be complete before any result list is derived from
        /// it, and the external index scan reads both the consumers and the kept names'
        /// expressions.
        /// </summary>
        internal static OpenXmlWorkbookRepairAnalysis Create(
            ZipArchive archive,
            OpenXmlPartDocumentCache cache,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            var result = new OpenXmlWorkbookRepairAnalysis();
            var workbookEntry = OpenXmlPackageRepairPlanner.FindEntry(archive, "xl/workbook.xml");
            // A package without xl/workbook.xml returns an analysis whose lists are all empty,
            // whose counts are zero and whose CanDetachExternalLinks is false.
            if (workbookEntry == null) return result;

            var workbook = OpenXmlPackageRepairPlanner.LoadXml(workbookEntry);
            var definedNames = workbook.Descendants(Spreadsheet + "definedName").ToList();
            // ToList runs the lazy reader once, because consumers is enumerated several times
            // below; a cancellation thrown while reading surfaces from this call.
            var consumers = ReadFormulaConsumers(archive, cache, cancellationToken).ToList();
            var retained = new HashSet<XElement>();
            // Grouping is case-insensitive, so every definedName element sharing a name, such as
            // sheet-local copies with different localSheetId values, is kept or dropped together.
            // A missing name attribute groups under the empty string.
            var namesByIdentifier = definedNames
                .GroupBy(item => (string)item.Attribute("name") ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.OrdinalIgnoreCase);
            // Names made only of name characters can be found by tokenizing an expression. Any
            // other name, for example one containing a space, needs a substring search and is
            // bucketed by its first character so whole buckets can be skipped. The empty name
            // lands under '\0' and never matches, because ContainsDefinedName rejects an empty
            // name.
            var tokenIdentifiers = new HashSet<string>(
                namesByIdentifier.Keys.Where(IsTokenIdentifier),
                StringComparer.OrdinalIgnoreCase);
            var nonTokenIdentifiersByFirstChar = namesByIdentifier.Keys
                .Where(item => !IsTokenIdentifier(item))
                .GroupBy(item => item.Length == 0 ? '\0' : item[0])
                .ToDictionary(group => group.Key, group => group.ToList());
            // Work queue for the transitive closure: the expression of each newly kept name is
            // scanned later for further names.
            var pending = new Queue<XElement>();

            // HashSet.Add returns false for an element already kept, so each element is queued at
            // most once and a cycle such as A referring to B referring to A terminates.
            Action<XElement> retainElement = item =>
            {
                if (retained.Add(item)) pending.Enqueue(item);
            };
            // Tokens that are not defined names, such as A1, SUM or a sheet name, find no group
            // and are ignored.
            Action<string> retainIdentifier = identifier =>
            {
                List<XElement> elements;
                if (!namesByIdentifier.TryGetValue(identifier, out elements)) return;
                foreach (var element in elements) retainElement(element);
            };

            // Built-in names with the _xlnm. prefix are kept without any reference unless
            // IsBrokenDefinedNameExpression reports their expression as broken; a broken built-in
            // is kept only if some formula or kept name reaches it.
            foreach (var item in definedNames)
            {
                string name = (string)item.Attribute("name") ?? string.Empty;
                if (name.StartsWith("_xlnm.", StringComparison.OrdinalIgnoreCase)
                    && !OpenXmlWorkbookIntegrityAnalyzer.IsBrokenDefinedNameExpression(item.Value))
                    retainElement(item);
            }

            // Seeds the closure from worksheet and other part formulas; a token may be returned
            // several times, and the kept set absorbs the duplicates.
            foreach (var consumer in consumers)
            {
                foreach (string name in FindReferencedIdentifiers(consumer.Expression, tokenIdentifiers, nonTokenIdentifiersByFirstChar))
                    retainIdentifier(name);
            }

            // Drains the queue, and names kept here may queue more. For example, a cell using
            // Total, Total referring to Rate and Rate referring to Base keeps all three names.
            while (pending.Count > 0)
            {
                foreach (string name in FindReferencedIdentifiers(pending.Dequeue().Value, tokenIdentifiers, nonTokenIdentifiersByFirstChar))
                    retainIdentifier(name);
            }

            // From here on the kept set is final, and each property below is computed from it.
            result.DefinedNameCount = definedNames.Count;
            result.DefinedNamesToRemove = definedNames.Where(item => !retained.Contains(item))
                .Select(item => (string)item.Attribute("name") ?? string.Empty).ToList().AsReadOnly();
            // Counts unkept elements whose expression is broken; an element that is both broken
            // and invalidly named is counted here and again in InvalidDefinedNamesToRemove.
            result.BrokenDefinedNamesToRemove = definedNames.Count(item =>
                !retained.Contains(item) && OpenXmlWorkbookIntegrityAnalyzer.IsBrokenDefinedNameExpression(item.Value));
            result.InvalidDefinedNamesToRemove = definedNames.Count(item =>
                !retained.Contains(item)
                && !OpenXmlWorkbookIntegrityAnalyzer.IsValidDefinedNameForRepair((string)item.Attribute("name") ?? string.Empty));
            // Each unkept element falls in exactly one of BrokenDefinedNameKeys or
            // UnusedDefinedNameKeys. The first takes those with a broken expression or an invalid
            // name, the second the rest; both use DefinedNameKey, so same-named sheet-local
            // elements stay distinct.
            result.BrokenDefinedNameKeys = definedNames.Where(item =>
                !retained.Contains(item)
                && (OpenXmlWorkbookIntegrityAnalyzer.IsBrokenDefinedNameExpression(item.Value)
                    || !OpenXmlWorkbookIntegrityAnalyzer.IsValidDefinedNameForRepair((string)item.Attribute("name") ?? string.Empty)))
                .Select(DefinedNameKey)
                .ToList()
                .AsReadOnly();
            result.UnusedDefinedNameKeys = definedNames.Where(item =>
                    !retained.Contains(item)
                    && !OpenXmlWorkbookIntegrityAnalyzer.IsBrokenDefinedNameExpression(item.Value)
                    && OpenXmlWorkbookIntegrityAnalyzer.IsValidDefinedNameForRepair((string)item.Attribute("name") ?? string.Empty))
                .Select(DefinedNameKey)
                .ToList()
                .AsReadOnly();
            // Only kept names with invalid identifiers are renamed. A name carried by more than
            // one kept element, compared case-insensitively, is left out of this list entirely, so
            // none of its elements gets a rename entry.
            result.InvalidDefinedNamesToRename = retained
                .Select(item => (string)item.Attribute("name") ?? string.Empty)
                .Where(item => !OpenXmlWorkbookIntegrityAnalyzer.IsValidDefinedNameForRepair(item))
                .GroupBy(item => item, StringComparer.OrdinalIgnoreCase)
                .Where(group => group.Count() == 1)
                .Select(group => group.Key)
                .ToList()
                .AsReadOnly();
            // The rename map covers exactly the names listed just above; names are reserved from
            // every definedName in the workbook, kept or not.
            result.DefinedNameRenameMap = BuildDefinedNameRenameMap(workbook, result.InvalidDefinedNamesToRename);

            // Lists every entry under xl/externalLinks/, relationship parts included, while the
            // cache list below keeps only externalLink*.xml entries.
            result.ExternalLinkParts = archive.Entries
                .Where(entry => OpenXmlPackageRepairPlanner.Normalize(entry.FullName).StartsWith("xl/externalLinks/", StringComparison.OrdinalIgnoreCase))
                .Select(entry => OpenXmlPackageRepairPlanner.Normalize(entry.FullName))
                .ToList()
                .AsReadOnly();
            var externalLinkCacheEntries = archive.Entries.Where(entry =>
                OpenXmlPackageRepairPlanner.Normalize(entry.FullName).StartsWith("xl/externalLinks/externalLink", StringComparison.OrdinalIgnoreCase)
                && entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)).ToList();
            result.ExternalLinkCacheParts = externalLinkCacheEntries
                .Select(entry => OpenXmlPackageRepairPlanner.Normalize(entry.FullName))
                .ToList()
                .AsReadOnly();
            // Each cache part is opened and scanned once more here; a part that throws while being
            // read is counted as valid.
            result.InvalidExternalLinkCacheParts = externalLinkCacheEntries.Where(HasInvalidExternalLinkCache)
                .Select(entry => OpenXmlPackageRepairPlanner.Normalize(entry.FullName))
                .ToList()
                .AsReadOnly();
            // For example, a cell "=[2]Sheet1!A1" and a kept name "[1]Prices!B2" give {1, 2}.
            // "[0]" fails the index > 0 test, and an index too long for int fails TryParse; both
            // are dropped.
            var referencedIndexes = new HashSet<int>();
            foreach (string expression in consumers.Select(item => item.Expression).Concat(retained.Select(item => item.Value)))
            {
                foreach (Match match in ExternalReference.Matches(expression ?? string.Empty))
                {
                    int index;
                    if (int.TryParse(match.Value.Trim('[', ']'), out index) && index > 0) referencedIndexes.Add(index);
                }
            }
            // Sorted ascending so callers receive indexes in a stable order.
            result.ReferencedExternalLinkIndexes = referencedIndexes.OrderBy(index => index).ToList().AsReadOnly();
            var externalReferences = workbook.Descendants(Spreadsheet + "externalReference").ToList();
            // Positions follow externalReference order: with three references and referenced {1,
            // 3}, unused is {2}. A referenced index above the count stays in
            // ReferencedExternalLinkIndexes but has no target below.
            result.UnusedExternalLinkIndexes = Enumerable.Range(1, externalReferences.Count)
                .Where(index => !referencedIndexes.Contains(index)).ToList().AsReadOnly();
            // Indexes whose relationship is missing get no target, so the part lists can be
            // shorter than the index lists.
            var targetsByIndex = ReadExternalLinkTargetsByIndex(archive, externalReferences);
            // Distinct removes duplicates when two references resolve to the same part.
            result.ReferencedExternalLinkParts = result.ReferencedExternalLinkIndexes
                .Where(targetsByIndex.ContainsKey)
                .Select(index => targetsByIndex[index])
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList()
                .AsReadOnly();
            result.UnusedExternalLinkParts = result.UnusedExternalLinkIndexes
                .Where(targetsByIndex.ContainsKey)
                .Select(index => targetsByIndex[index])
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList()
                .AsReadOnly();
            // Becomes true when any referenced link's target is an invalid cache part; an invalid
            // cache behind an unused link leaves it false.
            result.HasReferencedInvalidExternalLinkCache = referencedIndexes
                .Where(targetsByIndex.ContainsKey)
                .Select(index => targetsByIndex[index])
                .Any(part => result.InvalidExternalLinkCacheParts.Contains(part, StringComparer.OrdinalIgnoreCase));

            // Classifies each consumer whose expression holds an external index into exactly one
            // of three lists.
            var external = new List<string>();
            var externalCells = new List<string>();
            var brokenExternalValidationParts = new List<string>();
            foreach (var consumer in consumers.Where(item => ExternalReference.IsMatch(item.Expression)))
            {
                // A worksheet cell with a cached v value goes to ExternalFormulaCells as
                // part#reference. A data validation formula that already contains #REF! goes to
                // BrokenExternalValidationParts. Any other consumer is unsafe and blocks
                // CanDetachExternalLinks.
                if (consumer.IsWorksheetCell && consumer.HasCachedValue)
                    externalCells.Add(consumer.PartName + "#" + consumer.CellReference);
                else if (consumer.IsDataValidation
                    && consumer.Expression.IndexOf("#REF!", StringComparison.OrdinalIgnoreCase) >= 0)
                    brokenExternalValidationParts.Add(consumer.PartName);
                else external.Add(consumer.PartName + (consumer.CellReference.Length > 0 ? "#" + consumer.CellReference : string.Empty));
            }
            // Kept names that point at an external workbook are also unsafe and are reported as
            // xl/workbook.xml#name.
            foreach (var item in retained.Where(item => ExternalReference.IsMatch(item.Value)))
                external.Add("xl/workbook.xml#" + ((string)item.Attribute("name") ?? string.Empty));
            result.ExternalFormulaCells = externalCells.AsReadOnly();
            result.BrokenExternalValidationParts = brokenExternalValidationParts.Distinct(StringComparer.OrdinalIgnoreCase).ToList().AsReadOnly();
            result.UnsafeExternalConsumers = external.Distinct(StringComparer.OrdinalIgnoreCase).ToList().AsReadOnly();
            // Every part holding at least one external consumer, whatever list that consumer was
            // classified into.
            result.ExternalReferenceParts = consumers.Where(item => ExternalReference.IsMatch(item.Expression))
                .Select(item => item.PartName).Distinct(StringComparer.OrdinalIgnoreCase).ToList().AsReadOnly();
            return result;
        }

        /// <summary>
        /// Each property keeps its empty default until Create assigns it; only Create and
        /// SetDistantFormattingBounds write them.
        /// </summary>
        public int DefinedNameCount { get; private set; }
        public IReadOnlyList<string> DefinedNamesToRemove { get; private set; } = new List<string>().AsReadOnly();
        public int BrokenDefinedNamesToRemove { get; private set; }
        internal IReadOnlyList<string> BrokenDefinedNameKeys { get; private set; } = new List<string>().AsReadOnly();
        internal IReadOnlyList<string> UnusedDefinedNameKeys { get; private set; } = new List<string>().AsReadOnly();
        public int InvalidDefinedNamesToRemove { get; private set; }
        public IReadOnlyList<string> InvalidDefinedNamesToRename { get; private set; } = new List<string>().AsReadOnly();
        /// <summary>
        /// Maps each invalid kept name, case-insensitively, to the unique replacement chosen by
        /// BuildDefinedNameRenameMap.
        /// </summary>
        internal IReadOnlyDictionary<string, string> DefinedNameRenameMap { get; private set; }
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public IReadOnlyList<string> ExternalLinkParts { get; private set; } = new List<string>().AsReadOnly();
        public IReadOnlyList<string> ExternalLinkCacheParts { get; private set; } = new List<string>().AsReadOnly();
        public IReadOnlyList<string> InvalidExternalLinkCacheParts { get; private set; } = new List<string>().AsReadOnly();
        public bool HasReferencedInvalidExternalLinkCache { get; private set; }
        public IReadOnlyList<int> ReferencedExternalLinkIndexes { get; private set; } = new List<int>().AsReadOnly();
        public IReadOnlyList<string> ReferencedExternalLinkParts { get; private set; } = new List<string>().AsReadOnly();
        public IReadOnlyList<int> UnusedExternalLinkIndexes { get; private set; } = new List<int>().AsReadOnly();
        public IReadOnlyList<string> UnusedExternalLinkParts { get; private set; } = new List<string>().AsReadOnly();
        public IReadOnlyList<string> ExternalFormulaCells { get; private set; } = new List<string>().AsReadOnly();
        public IReadOnlyList<string> BrokenExternalValidationParts { get; private set; } = new List<string>().AsReadOnly();
        public IReadOnlyList<string> UnsafeExternalConsumers { get; private set; } = new List<string>().AsReadOnly();
        public IReadOnlyList<string> ExternalReferenceParts { get; private set; } = new List<string>().AsReadOnly();
        /// <summary>
        /// Create never fills this; it stays empty until SetDistantFormattingBounds supplies a map.
        /// </summary>
        internal IReadOnlyDictionary<string, DistantFormattingBounds> DistantFormattingBounds { get; private set; }
            = new Dictionary<string, DistantFormattingBounds>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Detaching requires link parts to exist, at least one referenced index and no unsafe
        /// consumer, so a workbook whose links are all unused reports false.
        /// </summary>
        public bool CanDetachExternalLinks
        {
            get
            {
                return ExternalLinkParts.Count > 0
                    && ReferencedExternalLinkIndexes.Count > 0
                    && UnsafeExternalConsumers.Count == 0;
            }
        }

        internal void SetDistantFormattingBounds(IReadOnlyDictionary<string, DistantFormattingBounds> bounds)
        {
            // A null argument leaves the current map in place.
            if (bounds != null) DistantFormattingBounds = bounds;
        }

        /// <summary>
        /// Reports whether an external-link cache part has a sheetName whose val is longer than 31
        /// characters, the sheet-name limit Excel enforces. DTDs are prohibited and no resolver is
        /// used, and any exception while opening or reading yields false.
        /// </summary>
        private static bool HasInvalidExternalLinkCache(ZipArchiveEntry entry)
        {
            try
            {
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
                        if (reader.NodeType != XmlNodeType.Element || reader.LocalName != "sheetName") continue;
                        string value = reader.GetAttribute("val");
                        if (value != null && value.Length > 31) return true;
                    }
                }
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Maps each 1-based externalReference position to the part its relationship targets,
        /// resolved relative to xl/workbook.xml. The id attribute is found by local name, so r:id
        /// matches under any prefix. A missing relationships part gives an empty map, and a
        /// reference whose id has no relationship gets no entry. A duplicate relationship Id makes
        /// ToDictionary throw an ArgumentException to the caller.
        /// </summary>
        internal static Dictionary<int, string> ReadExternalLinkTargetsByIndex(
            ZipArchive archive,
            IList<XElement> references)
        {
            var result = new Dictionary<int, string>();
            var relationshipEntry = OpenXmlPackageRepairPlanner.FindEntry(archive, "xl/_rels/workbook.xml.rels");
            if (relationshipEntry == null) return result;
            var relationships = OpenXmlPackageRepairPlanner.LoadXml(relationshipEntry)
                .Descendants(PackageRelationships + "Relationship")
                .ToDictionary(item => (string)item.Attribute("Id") ?? string.Empty,
                    item => (string)item.Attribute("Target") ?? string.Empty, StringComparer.Ordinal);
            for (int i = 0; i < references.Count; i++)
            {
                string id = (string)references[i].Attributes().FirstOrDefault(attribute => attribute.Name.LocalName == "id") ?? string.Empty;
                string target;
                if (relationships.TryGetValue(id, out target))
                    result[i + 1] = OpenXmlPackageRepairPlanner.ResolveTarget("xl/workbook.xml", target);
            }
            return result;
        }

        /// <summary>
        /// Lazily yields one consumer for each non-empty formula element in every XML part except
        /// the workbook and external-link parts. A part that fails to load or loads as null is
        /// skipped without notice.
        /// </summary>
        private static IEnumerable<FormulaConsumer> ReadFormulaConsumers(
            ZipArchive archive,
            OpenXmlPartDocumentCache cache,
            CancellationToken cancellationToken)
        {
            foreach (var entry in archive.Entries.Where(item => item.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
            {
                // Checked once per part; the streaming path also checks inside the part.
                cancellationToken.ThrowIfCancellationRequested();
                string partName = OpenXmlPackageRepairPlanner.Normalize(entry.FullName);
                // Defined names in workbook.xml are read by Create itself, and external-link parts
                // hold cached external data rather than formulas that use it.
                if (string.Equals(partName, "xl/workbook.xml", StringComparison.OrdinalIgnoreCase)
                    || partName.StartsWith("xl/externalLinks/", StringComparison.OrdinalIgnoreCase)) continue;
                // Large parts are streamed through XmlReader instead of being loaded as documents.
                if (cache != null && cache.IsLargePart(entry))
                {
                    foreach (var consumer in ReadFormulaConsumersStreaming(entry, partName, cancellationToken))
                        yield return consumer;
                    continue;
                }
                XDocument document;
                try
                {
                    document = cache != null ? cache.Load(entry) : OpenXmlPackageRepairPlanner.LoadXml(entry);
                }
                catch { continue; }
                if (document == null) continue;

                // Empty formula elements are skipped here, and empty shared followers are handled
                // after this loop.
                foreach (var node in document.Descendants().Where(item => FormulaElements.Contains(item.Name.LocalName) && item.Value.Length > 0))
                {
                    XElement cell = null;
                    bool dataValidation = false;
                    // Walks up to the nearest c or dataValidation ancestor, whichever comes first,
                    // so a formula inside a cell is never also marked as validation.
                    for (var current = node.Parent; current != null; current = current.Parent)
                    {
                        if (current.Name == Spreadsheet + "c") { cell = current; break; }
                        if (current.Name == Spreadsheet + "dataValidation") { dataValidation = true; break; }
                    }
                    // A c outside xl/worksheets/ still supplies its reference and cached-value
                    // state, but the consumer does not count as a worksheet cell.
                    yield return new FormulaConsumer
                    {
                        PartName = partName,
                        Expression = node.Value,
                        IsWorksheetCell = partName.StartsWith("xl/worksheets/", StringComparison.OrdinalIgnoreCase) && cell != null,
                        CellReference = cell == null ? string.Empty : (string)cell.Attribute("r") ?? string.Empty,
                        HasCachedValue = cell != null && cell.Element(Spreadsheet + "v") != null,
                        IsDataValidation = dataValidation
                    };
                }
                // Shared worksheet formulas may store text only in the leader f
                // element. Collect shared leaders that reference external workbooks,
                // then emit an inherited formula for every empty follower.
                if (partName.StartsWith("xl/worksheets/", StringComparison.OrdinalIgnoreCase))
                {
                    // Collects only leaders whose text holds an external index, so followers of
                    // internal shared formulas add no consumer. When several leaders share an si,
                    // the first in document order supplies the text, and a missing si groups under
                    // the empty string.
                    var externalShared = document.Descendants(Spreadsheet + "f")
                        .Where(item => item.Value.Length > 0
                            && string.Equals((string)item.Attribute("t"), "shared", StringComparison.OrdinalIgnoreCase)
                            && ExternalReference.IsMatch(item.Value))
                        .GroupBy(item => (string)item.Attribute("si") ?? string.Empty, StringComparer.Ordinal)
                        .ToDictionary(group => group.Key, group => group.First().Value, StringComparer.Ordinal);
                    // For example, a leader with si="0" and text "[1]S!A1" in B2 plus empty
                    // followers in B3 and B4 yields two more consumers, for B3 and B4, each
                    // carrying the leader's text.
                    foreach (var follower in document.Descendants(Spreadsheet + "f")
                        .Where(item => item.Value.Length == 0
                            && string.Equals((string)item.Attribute("t"), "shared", StringComparison.OrdinalIgnoreCase)))
                    {
                        string leaderFormula;
                        if (!externalShared.TryGetValue((string)follower.Attribute("si") ?? string.Empty, out leaderFormula)) continue;
                        // Cell context comes from the follower's direct parent only, with no
                        // ancestor walk.
                        XElement cell = follower.Parent;
                        yield return new FormulaConsumer
                        {
                            PartName = partName,
                            Expression = leaderFormula,
                            IsWorksheetCell = cell != null && cell.Name == Spreadsheet + "c",
                            CellReference = cell == null ? string.Empty : (string)cell.Attribute("r") ?? string.Empty,
                            HasCachedValue = cell != null && cell.Element(Spreadsheet + "v") != null,
                            IsDataValidation = false
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Holds an empty shared f found while streaming until its leader's text is known, which is
        /// only certain once the whole part has been read. The cell context is filled in when the
        /// enclosing cell closes, because a cached v can follow the f.
        /// </summary>
        private sealed class PendingSharedFollower
        {
            public PendingSharedFollower(string sharedId, bool isWorksheetCell, string cellReference, bool hasCachedValue)
            {
                SharedId = sharedId;
                IsWorksheetCell = isWorksheetCell;
                CellReference = cellReference;
                HasCachedValue = hasCachedValue;
            }
            public string SharedId { get; }
            public bool IsWorksheetCell { get; private set; }
            public string CellReference { get; private set; }
            public bool HasCachedValue { get; private set; }
            public void SetCellContext(bool isWorksheetCell, string cellReference, bool hasCachedValue)
            {
                IsWorksheetCell = isWorksheetCell;
                CellReference = cellReference;
                HasCachedValue = hasCachedValue;
            }
        }

        // Streams a single part with XmlReader instead of LINQ-to-XML. Element
        // names are matched by LocalName.
        private static IEnumerable<FormulaConsumer> ReadFormulaConsumersStreaming(
            ZipArchiveEntry entry,
            string partName,
            CancellationToken cancellationToken)
        {
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersFromEntities = 0
            };
            // Decides whether cell consumers count as worksheet cells, as the reference check on
            // the document path does.
            bool isWorksheet = partName.StartsWith("xl/worksheets/", StringComparison.OrdinalIgnoreCase);
            // Maps si to the text of its external leader; a later leader with the same si
            // overwrites an earlier one.
            var sharedLeaders = new Dictionary<string, string>(StringComparer.Ordinal);
            var pendingFollowers = new List<PendingSharedFollower>();
            using (Stream stream = entry.Open())
            using (XmlReader reader = XmlReader.Create(stream, settings))
            {
                // cellDepth counts the elements open from the outermost non-empty c down, c
                // included, and returns to 0 at that c's end tag. Formula texts and followers
                // found inside are buffered until then, because the cached value is known only
                // once the cell closes.
                bool inCell = false;
                int cellDepth = 0;
                int dataValidationDepth = 0;
                string cellReference = string.Empty;
                bool cellHasCachedValue = false;
                var cellConsumers = new List<string>();
                var cellFollowers = new List<PendingSharedFollower>();
                // A stream with no nodes yields nothing.
                if (!reader.Read()) yield break;
                int nodes = 0;
                bool advance;
                do
                {
                    // Checks cancellation at node 0, 4096, 8192 and so on; unchecked lets the
                    // counter wrap instead of throwing.
                    if ((unchecked(nodes++) & 4095) == 0) cancellationToken.ThrowIfCancellationRequested();
                    advance = true;
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        string local = reader.LocalName;
                        // An empty <c/> produces no end tag, so counting it would leave cellDepth
                        // unbalanced; it is ignored.
                        if (local == "c" && !reader.IsEmptyElement)
                        {
                            if (!inCell)
                            {
                                inCell = true;
                                cellDepth = 1;
                                cellReference = reader.GetAttribute("r") ?? string.Empty;
                                cellHasCachedValue = false;
                            }
                            else cellDepth++;
                        }
                        else if (local == "dataValidation")
                        {
                            // Counting nesting keeps the validation flag set until the outermost
                            // dataValidation closes.
                            dataValidationDepth++;
                        }
                        else if (inCell && cellDepth == 1 && local == "v")
                        {
                            cellHasCachedValue = true;
                            if (!reader.IsEmptyElement) cellDepth++;
                        }
                        else if (FormulaElements.Contains(local))
                        {
                            bool formulaInCell = inCell;
                            // Being inside a cell wins over being inside a validation, matching
                            // the ancestor walk on the document path.
                            bool formulaDataValidation = !formulaInCell && dataValidationDepth > 0;
                            bool isShared = string.Equals(reader.GetAttribute("t"), "shared", StringComparison.OrdinalIgnoreCase);
                            // A missing si becomes the empty string, so leaders and followers
                            // without si pair with each other.
                            string sharedId = reader.GetAttribute("si") ?? string.Empty;
                            // ReadElementText leaves the reader on the node after the
                            // end tag, so advance is cleared to keep the loop from calling Read
                            // and skipping that node. The formula's own end tag is consumed here,
                            // which keeps cellDepth balanced because its start tag never
                            // incremented it.
                            string formulaText = ReadElementText(reader);
                            advance = false;
                            if (formulaText.Length > 0)
                            {
                                // Records only f leaders holding an external index, the same
                                // filter the document path uses.
                                if (local == "f" && isShared && ExternalReference.IsMatch(formulaText))
                                    sharedLeaders[sharedId] = formulaText;
                                // Cell formulas wait for the cell to close; any other formula is
                                // emitted at once with no cell context.
                                if (formulaInCell) cellConsumers.Add(formulaText);
                                else yield return new FormulaConsumer
                                {
                                    PartName = partName,
                                    Expression = formulaText,
                                    IsWorksheetCell = false,
                                    CellReference = string.Empty,
                                    HasCachedValue = false,
                                    IsDataValidation = formulaDataValidation
                                };
                            }
                            else if (local == "f" && isShared)
                            {
                                if (formulaInCell)
                                    cellFollowers.Add(new PendingSharedFollower(sharedId, false, string.Empty, false));
                                else
                                    pendingFollowers.Add(new PendingSharedFollower(sharedId, false, string.Empty, false));
                            }
                        }
                        else if (inCell && !reader.IsEmptyElement) cellDepth++;
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        if (reader.LocalName == "dataValidation" && dataValidationDepth > 0) dataValidationDepth--;
                        if (inCell)
                        {
                            // Every end tag inside the cell lowers the depth, matching the
                            // increments made at the start tags.
                            cellDepth--;
                            if (cellDepth == 0)
                            {
                                // The cell has closed, so its cached-value flag is final and the
                                // buffered formulas can be emitted.
                                inCell = false;
                                foreach (string text in cellConsumers)
                                    yield return new FormulaConsumer
                                    {
                                        PartName = partName,
                                        Expression = text,
                                        IsWorksheetCell = isWorksheet,
                                        CellReference = cellReference,
                                        HasCachedValue = cellHasCachedValue,
                                        IsDataValidation = false
                                    };
                                cellConsumers.Clear();
                                // Followers take the closing cell's context and wait until the
                                // part ends, because their leader may not have been seen yet.
                                foreach (var follower in cellFollowers)
                                {
                                    follower.SetCellContext(isWorksheet, cellReference, cellHasCachedValue);
                                    pendingFollowers.Add(follower);
                                }
                                cellFollowers.Clear();
                            }
                        }
                    }
                } while (!advance || reader.Read());
            }
            // Runs after the whole part is read, so a leader that appears after its follower still
            // supplies the text. Followers whose si has no external leader are dropped, and these
            // consumers come after all others from the part.
            foreach (var follower in pendingFollowers)
            {
                string leaderFormula;
                if (!sharedLeaders.TryGetValue(follower.SharedId, out leaderFormula)) continue;
                yield return new FormulaConsumer
                {
                    PartName = partName,
                    Expression = leaderFormula,
                    IsWorksheetCell = follower.IsWorksheetCell,
                    CellReference = follower.CellReference,
                    HasCachedValue = follower.HasCachedValue,
                    IsDataValidation = false
                };
            }
        }

        // Reads text from the current element including its subtree.
        private static string ReadElementText(XmlReader reader)
        {
            // Concatenates Text, CDATA and SignificantWhitespace nodes from the element and all
            // its descendants, dropping markup, so <f>A1<x/>+B1</f> yields A1+B1.
            var result = new StringBuilder();
            using (XmlReader subtree = reader.ReadSubtree())
            {
                while (subtree.Read())
                    if (subtree.NodeType == XmlNodeType.Text || subtree.NodeType == XmlNodeType.CDATA || subtree.NodeType == XmlNodeType.SignificantWhitespace)
                        result.Append(subtree.Value);
                // Moves the outer reader past the element, leaving it on the node that follows.
                reader.Skip();
            }
            return result.ToString();
        }

        /// <summary>
        /// Finds a whole-word, case-insensitive match of name: no name character may touch either
        /// side, a following '(' marks a function call, and a preceding '#' rules the match out.
        /// For example, "Tax Rate" matches "=Tax Rate*2" but not "=MyTax Rate" or "=Tax Rate (1)".
        /// </summary>
        private static bool ContainsDefinedName(string expression, string name)
        {
            if (string.IsNullOrEmpty(expression) || string.IsNullOrEmpty(name)) return false;
            int index = 0;
            while ((index = expression.IndexOf(name, index, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                char before = index == 0 ? '\0' : expression[index - 1];
                int end = index + name.Length;
                char after = end >= expression.Length ? '\0' : expression[end];
                int next = end;
                while (next < expression.Length && char.IsWhiteSpace(expression[next])) next++;
                bool isFunction = next < expression.Length && expression[next] == '(';
                bool isRelativeReference = before == '#';
                if (!IsNameCharacter(before) && !IsNameCharacter(after) && !isFunction && !isRelativeReference) return true;
                // Advances by one character so overlapping occurrences are also tested.
                index++;
            }
            return false;
        }

        /// <summary>
        /// Yields the defined names an expression refers to, possibly more than once. It first
        /// tokenizes the masked text for names made only of name characters, then
        /// substring-searches for the others.
        /// </summary>
        private static IEnumerable<string> FindReferencedIdentifiers(
            string expression,
            ISet<string> tokenIdentifiers,
            IDictionary<char, List<string>> nonTokenIdentifiersByFirstChar)
        {
            if (string.IsNullOrEmpty(expression)) yield break;
            // The masked copy has the same length as the expression, so offsets in it mean the
            // same as in the original.
            string searchableExpression = MaskFormulaLiteralsAndQualifiers(expression);
            int index = 0;
            while (index < searchableExpression.Length)
            {
                // A token is a maximal run of name characters, so "$A$1" and "Sheet1.Total" are
                // single tokens.
                if (!IsNameCharacter(searchableExpression[index])) { index++; continue; }
                int start = index++;
                while (index < searchableExpression.Length && IsNameCharacter(searchableExpression[index])) index++;
                string token = searchableExpression.Substring(start, index - start);
                int next = index;
                while (next < searchableExpression.Length && char.IsWhiteSpace(searchableExpression[next])) next++;
                // Range/sheet qualifiers are not defined-name references. Without this
                // exclusion a sheet name such as Data could keep an unrelated defined name.
                int before = start - 1;
                while (before >= 0 && char.IsWhiteSpace(searchableExpression[before])) before--;
                // A token counts only when it is not preceded by '#' or ']', not followed by '(' or
                // '!', and not the first sheet of a sheet range, as Jan in "SUM(Jan:Dec!A1)". In
                // "SUM(Data!A1:Total)" only Total retains a name.
                int rangeEnd = next + 1;
                while (rangeEnd < searchableExpression.Length && IsNameCharacter(searchableExpression[rangeEnd])) rangeEnd++;
                bool isFirstSheet = next < searchableExpression.Length && searchableExpression[next] == ':'
                    && rangeEnd < searchableExpression.Length && searchableExpression[rangeEnd] == '!';
                if (tokenIdentifiers.Contains(token)
                    && (before < 0 || (searchableExpression[before] != '#' && searchableExpression[before] != ']'))
                    && (next >= searchableExpression.Length || (searchableExpression[next] != '(' && searchableExpression[next] != '!'))
                    && !isFirstSheet)
                    yield return token;
            }
            // The second phase substring-searches for names that tokenizing cannot find.
            if (nonTokenIdentifiersByFirstChar.Count == 0)
                yield break;
            // Builds a bitmap of the uppercased characters below 256 and a flag for any character
            // at or above it. For example, with buckets 'T' for "Tax Rate" and 'M' for "My Name",
            // "=A1*2" contains neither letter, so no search runs.
            var presentFirstCharacters = new bool[256];
            bool hasNonAscii = false;
            foreach (char value in searchableExpression)
            {
                char upper = char.ToUpperInvariant(value);
                if (value >= 256 || upper >= 256) hasNonAscii = true;
                else presentFirstCharacters[upper] = true;
            }
            foreach (var bucket in nonTokenIdentifiersByFirstChar)
            {
                char first = char.ToUpperInvariant(bucket.Key);
                if (first >= 256 ? !hasNonAscii : !presentFirstCharacters[first]) continue;
                foreach (string identifier in bucket.Value)
                    if (ContainsDefinedName(searchableExpression, identifier)) yield return identifier;
            }
        }

        // Bracket detection must ignore a '[' inside quoted text or the name
        // inside a workbook qualifier; otherwise a text such as '[' could make
        // an unrelated defined name look referenced. Replace such characters
        // with spaces to preserve offsets while preventing false positives.
        private static string MaskFormulaLiteralsAndQualifiers(string expression)
        {
            // Returns the input itself when nothing needs masking.
            if (string.IsNullOrEmpty(expression) || expression.IndexOfAny(MaskedLiteralCharacters) < 0) return expression;
            char[] characters = expression.ToCharArray();
            char ordinaryQuote = '\0';
            int qualifierDepth = 0;
            // Single scan with two modes. Inside ' or " quotes, every character through the
            // closing quote becomes a space, and a doubled quote counts as an escaped quote.
            // Inside brackets, nesting is counted and everything through the matching ']' is
            // blanked. For example, ='My Sheet'!A1&"x[y" keeps only =, !A1 and & visible. An
            // unterminated quote or bracket blanks the rest of the text.
            for (int i = 0; i < characters.Length; i++)
            {
                char value = characters[i];
                if (ordinaryQuote != '\0')
                {
                    characters[i] = ' ';
                    if (value == ordinaryQuote)
                    {
                        // A doubled quote stays inside the literal, so 'It''s' is masked as one
                        // quoted run.
                        if (i + 1 < characters.Length && characters[i + 1] == ordinaryQuote) characters[++i] = ' ';
                        else ordinaryQuote = '\0';
                    }
                }
                else if (qualifierDepth > 0)
                {
                    characters[i] = ' ';
                    if (value == '[') qualifierDepth++;
                    else if (value == ']') qualifierDepth--;
                }
                else if (value == '\'' || value == '"')
                {
                    ordinaryQuote = value;
                    characters[i] = ' ';
                }
                else if (value == '[')
                {
                    qualifierDepth = 1;
                    characters[i] = ' ';
                }
            }
            return new string(characters);
        }

        /// <summary>
        /// Empty names are never token identifiers; they fall into the first-character buckets
        /// under '\0'.
        /// </summary>
        private static bool IsTokenIdentifier(string identifier)
        {
            return !string.IsNullOrEmpty(identifier) && identifier.All(IsNameCharacter);
        }

        internal static string DefinedNameKey(XElement element)
        {
            string name = (string)element.Attribute("name") ?? string.Empty;
            string localSheet = (string)element.Attribute("localSheetId") ?? string.Empty;
            return name + "\u0001" + localSheet + "\u0001" + element.Value;
        }

        // Creates collision-free replacement names for invalid names which
        // remain referenced. Every existing defined-name identifier is reserved.
        internal static IReadOnlyDictionary<string, string> BuildDefinedNameRenameMap(
            XDocument workbook,
            IReadOnlyList<string> targets)
        {
            // Null or empty input gives an empty map rather than an error.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (workbook == null || targets == null || targets.Count == 0) return result;
            // Reserves every existing name, including the names being renamed, so no replacement
            // can equal any name already in the workbook.
            var used = new HashSet<string>(
                workbook.Descendants(Spreadsheet + "definedName").Select(item => (string)item.Attribute("name") ?? string.Empty),
                StringComparer.OrdinalIgnoreCase);
            foreach (string original in targets)
            {
                // Targets are compared case-insensitively, and a repeat keeps its first
                // replacement.
                if (result.ContainsKey(original)) continue;
                string replacement = CreateUniqueDefinedName(original, used);
                result[original] = replacement;
                // Reserving each replacement keeps later targets from colliding with it. For
                // example, "a b" and "a-b" both normalize to a_b; if a_b passes the validity
                // check, the second becomes a_b_repaired_1.
                used.Add(replacement);
            }
            return result;
        }

        // Deterministically derives a valid workbook defined-name identifier
        // from an invalid original token. Punctuation, '\\' included, becomes '_'
        // before the name start is checked, so a leading '\\' ends up as '_'.
        internal static string CreateUniqueDefinedName(string original, ISet<string> used)
        {
            // Every character other than a letter, digit, '_' or '.' becomes '_', so "1 bad"
            // becomes "1_bad" and then "_1_bad" after the start-character check.
            var normalized = new StringBuilder();
            string source = original ?? string.Empty;
            for (int index = 0; index < source.Length; index++)
            {
                char value = source[index];
                normalized.Append(char.IsLetterOrDigit(value) || value == '_' || value == '.' ? value : '_');
            }
            // An empty or null original yields _RepairedName.
            string candidate = normalized.Length == 0 ? "_RepairedName" : normalized.ToString();
            if (!char.IsLetter(candidate[0]) && candidate[0] != '_' && candidate[0] != '\\')
                candidate = "_" + candidate;
            // Truncation happens before any suffix is added, so a suffixed name can exceed 240
            // characters.
            if (candidate.Length > 240) candidate = candidate.Substring(0, 240);
            if (!OpenXmlWorkbookIntegrityAnalyzer.IsValidDefinedNameForRepair(candidate)) candidate = "_" + candidate;

            string basis = candidate;
            int suffix = 1;
            // Tries basis, then basis_repaired_1, basis_repaired_2 and so on, until a candidate is
            // unused and valid.
            while (used.Contains(candidate) || !OpenXmlWorkbookIntegrityAnalyzer.IsValidDefinedNameForRepair(candidate))
                candidate = basis + "_repaired_" + suffix++;
            return candidate;
        }

        /// <summary>
        /// Replaces each whole-word, case-insensitive occurrence using the boundary rules of
        /// ContainsDefinedName, with no masking first. For example, ("=1a+Sum1a+1a (2)", "1a",
        /// "_1a") gives "=_1a+Sum1a+1a (2)": the 1a in Sum1a touches 'm', and the last 1a is
        /// followed by '('.
        /// </summary>
        internal static string ReplaceDefinedName(string expression, string name, string replacement)
        {
            if (string.IsNullOrEmpty(expression) || string.IsNullOrEmpty(name)) return expression ?? string.Empty;
            string result = expression;
            int searchFrom = 0;
            while ((searchFrom = result.IndexOf(name, searchFrom, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                char before = searchFrom == 0 ? '\0' : result[searchFrom - 1];
                int end = searchFrom + name.Length;
                char after = end >= result.Length ? '\0' : result[end];
                int next = end;
                while (next < result.Length && char.IsWhiteSpace(result[next])) next++;
                if ((!IsNameCharacter(before) && !IsNameCharacter(after) && before != '#')
                    && (next >= result.Length || result[next] != '('))
                {
                    result = result.Substring(0, searchFrom) + replacement + result.Substring(end);
                    // Resuming after the inserted text stops the loop from matching inside a
                    // replacement that contains the name, as "_1a" contains "1a".
                    searchFrom += replacement.Length;
                    continue;
                }
                searchFrom++;
            }
            return result;
        }

        /// <summary>
        /// '$' and '\\' count as name characters, so absolute references and backslash-led names
        /// stay single tokens.
        /// </summary>
        private static bool IsNameCharacter(char value)
        {
            return char.IsLetterOrDigit(value) || value == '_' || value == '.' || value == '\\' || value == '$';
        }

        // Formula-bearing cell text per part, including workbook defined names.
        internal static IReadOnlyList<FormulaCellTextSnapshot> ReadFormulaCellTexts(
            ZipArchive archive,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // Defined names come first, keyed as "#" plus the name under xl/workbook.xml; if the
            // workbook fails to load, they are left out and the other parts are still read.
            var result = new List<FormulaCellTextSnapshot>();
            var workbookEntry = OpenXmlPackageRepairPlanner.FindEntry(archive, "xl/workbook.xml");
            if (workbookEntry != null)
            {
                try
                {
                    foreach (var item in OpenXmlPackageRepairPlanner.LoadXml(workbookEntry).Descendants(Spreadsheet + "definedName"))
                    {
                        string text = item.Value ?? string.Empty;
                        if (text.Length > 0)
                            result.Add(new FormulaCellTextSnapshot(
                                "xl/workbook.xml", "#" + ((string)item.Attribute("name") ?? string.Empty), text));
                    }
                }
                catch { }
            }
            foreach (var entry in archive.Entries.Where(item => item.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
            {
                cancellationToken.ThrowIfCancellationRequested();
                string partName = OpenXmlPackageRepairPlanner.Normalize(entry.FullName);
                if (string.Equals(partName, "xl/workbook.xml", StringComparison.OrdinalIgnoreCase)
                    || partName.StartsWith("xl/externalLinks/", StringComparison.OrdinalIgnoreCase)) continue;
                // Oversized parts are streamed through XmlReader.
                long entryLength;
                // ZipArchiveEntry.Length throws InvalidOperationException when the archive is
                // opened in Create mode; such a part is then treated as small and loaded.
                try { entryLength = entry.Length; }
                catch (InvalidOperationException) { entryLength = 0; }
                // Compares against the cache class's default threshold directly, so no cache
                // instance is needed here.
                if (entryLength > OpenXmlPartDocumentCache.DefaultLargePartThresholdBytes)
                {
                    ReadFormulaCellTextsStreaming(entry, partName, result, cancellationToken);
                    continue;
                }
                XDocument document;
                try { document = OpenXmlPackageRepairPlanner.LoadXml(entry); }
                catch { continue; }
                if (document == null) continue;
                // One sequence for all non-cell formulas in the part, whether or not they belong
                // to a validation.
                int validationIndex = 0;
                foreach (var node in document.Descendants().Where(item => FormulaElements.Contains(item.Name.LocalName) && item.Value.Length > 0))
                {
                    var cell = node.Parent;
                    // Only a direct c parent counts as a cell here; a formula deeper inside a cell
                    // goes to the ancestor search.
                    if (cell != null && cell.Name == Spreadsheet + "c")
                        result.Add(new FormulaCellTextSnapshot(partName, (string)cell.Attribute("r") ?? string.Empty, node.Value));
                    else
                    {
                        var validation = FindAncestor(node, Spreadsheet + "dataValidation");
                        if (validation != null)
                        {
                            // A validation without sqref falls back to the sequence number.
                            // formula1 and formula2 of one validation that has a sqref share a
                            // reference, and so share an IdentityKey.
                            string range = (string)validation.Attribute("sqref") ?? string.Empty;
                            result.Add(new FormulaCellTextSnapshot(
                                partName,
                                "#validation\u001F" + (range.Length > 0 ? range : validationIndex.ToString()),
                                node.Value));
                        }
                        else
                        {
                            result.Add(new FormulaCellTextSnapshot(
                                partName,
                                "#formula\u001F" + validationIndex.ToString(),
                                node.Value));
                        }
                        validationIndex++;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Searches ancestors only, never the element itself, and returns null at the root.
        /// </summary>
        private static XElement FindAncestor(XElement element, XName name)
        {
            for (var current = element.Parent; current != null; current = current.Parent)
                if (current.Name == name) return current;
            return null;
        }

        // Streams one oversized part for the formula-text snapshot. Cell formulas
        // key on their cell reference, dataValidation formulas on the sqref of the
        // outermost dataValidation, and other formulas on a sequence number.
        private static void ReadFormulaCellTextsStreaming(
            ZipArchiveEntry entry,
            string partName,
            ICollection<FormulaCellTextSnapshot> result,
            CancellationToken cancellationToken)
        {
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersFromEntities = 0
            };
            // Counts every non-empty formula read, cell formulas included.
            int standaloneIndex = 0;
            int nodes = 0;
            bool inCell = false;
            int cellDepth = 0;
            string cellReference = string.Empty;
            // Counts nested dataValidation elements; only the outermost one's sqref is remembered,
            // and it is cleared when that validation closes.
            int boundaryDepth = 0;
            string boundaryRange = string.Empty;
            using (Stream stream = entry.Open())
            using (XmlReader reader = XmlReader.Create(stream, settings))
            {
                if (!reader.Read()) return;
                bool advance;
                do
                {
                    if ((unchecked(nodes++) & 4095) == 0) cancellationToken.ThrowIfCancellationRequested();
                    advance = true;
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        string local = reader.LocalName;
                        if (local == "dataValidation")
                        {
                            boundaryDepth++;
                            if (boundaryDepth == 1) boundaryRange = reader.GetAttribute("sqref") ?? string.Empty;
                        }
                        else if (local == "c" && !reader.IsEmptyElement)
                        {
                            if (!inCell)
                            {
                                inCell = true;
                                cellDepth = 1;
                                cellReference = reader.GetAttribute("r") ?? string.Empty;
                            }
                            else cellDepth++;
                        }
                        else if (FormulaElements.Contains(local))
                        {
                            string text = ReadElementText(reader);
                            advance = false;
                            if (text.Length > 0)
                            {
                                // Being inside a cell wins over being inside a validation.
                                if (inCell) result.Add(new FormulaCellTextSnapshot(partName, cellReference, text));
                                else if (boundaryDepth > 0)
                                    result.Add(new FormulaCellTextSnapshot(
                                        partName,
                                        "#validation\u001F" + (boundaryRange.Length > 0 ? boundaryRange : standaloneIndex.ToString()),
                                        text));
                                else
                                    result.Add(new FormulaCellTextSnapshot(
                                        partName,
                                        "#formula\u001F" + standaloneIndex.ToString(),
                                        text));
                                standaloneIndex++;
                            }
                        }
                        else if (inCell && !reader.IsEmptyElement) cellDepth++;
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        if (reader.LocalName == "dataValidation" && boundaryDepth > 0)
                        {
                            boundaryDepth--;
                            if (boundaryDepth == 0) boundaryRange = string.Empty;
                        }
                        if (inCell)
                        {
                            cellDepth--;
                            if (cellDepth == 0)
                            {
                                inCell = false;
                                cellReference = string.Empty;
                            }
                        }
                    }
                } while (!advance || reader.Read());
            }
        }

        internal sealed class FormulaCellTextSnapshot
        {
            public FormulaCellTextSnapshot(string partName, string cellReference, string formula)
            {
                PartName = partName ?? string.Empty;
                CellReference = cellReference ?? string.Empty;
                Formula = formula ?? string.Empty;
            }
            public string PartName { get; }
            public string CellReference { get; }
            public string Formula { get; }
            public string IdentityKey { get { return PartName + "\u001F" + CellReference; } }
        }

        /// <summary>
        /// One formula occurrence produced by the two consumer readers. IsWorksheetCell and
        /// IsDataValidation are never both true in what those readers build, and CellReference is
        /// empty when no cell encloses the formula.
        /// </summary>
        private sealed class FormulaConsumer
        {
            public string PartName { get; set; }
            public string Expression { get; set; }
            public bool IsWorksheetCell { get; set; }
            public string CellReference { get; set; }
            public bool HasCachedValue { get; set; }
            public bool IsDataValidation { get; set; }
        }
    }
}
