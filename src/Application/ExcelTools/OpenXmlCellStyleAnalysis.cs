/*
 * Measures cell-format bloat in an Excel package by reading the styles part and then every
 * worksheet part. From the styles part it counts cellXfs entries and exact duplicates, and checks
 * each entry's font, fill, border and parent indexes against the sizes of the matching lists. It
 * also counts named styles whose base format no cell format points to. It then gathers the cell,
 * row and column style indexes used in the worksheets and records any that are out of range or not
 * numeric, keeping at most 100 location strings across both passes. The threshold properties turn
 * these counts into cleanup offers.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace TalveVia.Application.ExcelTools
{
    /// <summary>
    /// Read-only excessive-style assessment.  It deliberately does not decide
    /// whether a style is harmless.
    /// </summary>
    internal sealed class OpenXmlCellStyleAnalysis
    {
        /// <summary>
        /// Copies the used index set and the invalid locations into new collections, using empty
        /// ones when null is passed, so later changes by the caller cannot alter the result.
        /// </summary>
        private OpenXmlCellStyleAnalysis(int totalStyles, int duplicateStyles,
            ISet<int> usedIndexes,
            int invalidReferences, IEnumerable<string> invalidLocations,
            int totalNamedStyles, int unusedNamedStyles, int duplicateNamedStyleBases)
        {
            TotalStyles = totalStyles;
            DuplicateStyles = duplicateStyles;
            UsedIndexes = new HashSet<int>(usedIndexes ?? new HashSet<int>());
            InvalidReferences = invalidReferences;
            InvalidReferenceLocations = (invalidLocations ?? Enumerable.Empty<string>()).ToList().AsReadOnly();
            TotalNamedStyles = totalNamedStyles;
            UnusedNamedStyles = unusedNamedStyles;
            DuplicateNamedStyleBases = duplicateNamedStyleBases;
        }

        public int TotalStyles { get; }
        public int DuplicateStyles { get; }
        public ISet<int> UsedIndexes { get; }
        public int InvalidReferences { get; }
        public IReadOnlyList<string> InvalidReferenceLocations { get; }
        public int TotalNamedStyles { get; }
        public int UnusedNamedStyles { get; }
        public int DuplicateNamedStyleBases { get; }
        /// <summary>
        /// Subtracts only used indexes inside 0..TotalStyles-1, and always treats format 0 as used.
        /// For example, with 10 formats and used {0, 3, 12}, this gives 10 - 2 - 0 = 8; with used
        /// {3}, it gives 10 - 1 - 1 = 8. The result is clamped at zero.
        /// </summary>
        public int UnusedStyles
        {
            get
            {
                return Math.Max(0, TotalStyles
                    - UsedIndexes.Count(index => index >= 0 && index < TotalStyles)
                    - (UsedIndexes.Contains(0) ? 0 : Math.Min(1, TotalStyles)));
            }
        }

        /// <summary>
        /// Requires at least one duplicate and either more than 50000 formats, or at least 100
        /// duplicates making up a tenth of all formats. For example, 150 duplicates qualify among
        /// 1500 formats but not among 1501. The long multiplication keeps the product from
        /// overflowing.
        /// </summary>
        public bool ShouldOfferDuplicateCleanup
        {
            get { return DuplicateStyles > 0 && (TotalStyles > 50000 || (DuplicateStyles >= 100 && DuplicateStyles * 10L >= TotalStyles)); }
        }

        /// <summary>
        /// Uses the same shape as the duplicate rule but needs a fifth instead of a tenth. For
        /// example, 100 unused formats out of 500 qualify, because 500 &gt;= 500.
        /// </summary>
        public bool ShouldOfferUnusedCleanup
        {
            get { return UnusedStyles > 0 && (TotalStyles > 50000 || (UnusedStyles >= 100 && UnusedStyles * 5L >= TotalStyles)); }
        }

        public bool ShouldOfferNamedStyleCleanup
        {
            // Needs at least 100 unused named styles in every case, plus either more than 1000
            // named styles or an unused share of at least a fifth.
            get { return UnusedNamedStyles >= 100 && (TotalNamedStyles > 1000 || UnusedNamedStyles * 5L >= TotalNamedStyles); }
        }

        /// <summary>
        /// Runs the styles pass first because its format count sets the valid range for the
        /// worksheet pass. The cache is optional; without it, the large-part path is skipped and
        /// every worksheet is loaded as XML.
        /// </summary>
        public static OpenXmlCellStyleAnalysis Create(ZipArchive archive,
            OpenXmlPartDocumentCache cache = null)
        {
            int total = 0, duplicates = 0, invalid = 0;
            var invalidLocations = new List<string>();
            int namedTotal = 0, unusedNamed = 0, duplicateNamed = 0;
            ZipArchiveEntry stylesEntry = OpenXmlPackageRepairPlanner.FindEntry(archive, "xl/styles.xml");
            if (stylesEntry != null)
            {
                try
                {
                    XDocument document = OpenXmlPackageRepairPlanner.LoadCached(stylesEntry, cache);
                    if (document != null)
                    {
                        // Finds the element by local name, so any namespace prefix matches. Only
                        // the first cellXfs in the document is used.
                        XElement cellXfs = document.Descendants().FirstOrDefault(item => item.Name.LocalName == "cellXfs");
                        var signatures = new HashSet<string>(StringComparer.Ordinal);
                        if (cellXfs != null)
                        {
                            var formats = cellXfs.Elements().Where(item => item.Name.LocalName == "xf").ToList();
                            foreach (XElement xf in formats)
                            {
                                total++;
                                // The signature is the whole xf serialized without whitespace, so
                                // only exact matches count as duplicates. Formats that differ just
                                // in attribute order are treated as distinct.
                                string signature = xf.ToString(SaveOptions.DisableFormatting);
                                if (!signatures.Add(signature)) { duplicates++; }
                            }
                            // Maps each reference attribute to the number of entries in its target
                            // list. A missing list yields 0, and the check below then skips that
                            // attribute.
                            var xmlMaximums = new Dictionary<string, int>(StringComparer.Ordinal)
                            {
                                { "fontId", CountChildren(document, "fonts", "font") },
                                { "fillId", CountChildren(document, "fills", "fill") },
                                { "borderId", CountChildren(document, "borders", "border") },
                                { "xfId", CountChildren(document, "cellStyleXfs", "xf") }
                            };
                            for (int i = 0; i < formats.Count; i++)
                            {
                                foreach (var item in xmlMaximums)
                                {
                                    XAttribute attribute = formats[i].Attribute(item.Key);
                                    if (attribute == null || item.Value <= 0) { continue; }
                                    int referenced;
                                    // With 3 fonts, fontId values "3", "-1" or "abc" are each
                                    // counted invalid, while "2" passes. One xf can add up to four
                                    // invalid references.
                                    if (!int.TryParse(attribute.Value, out referenced) || referenced < 0 || referenced >= item.Value)
                                    {
                                        invalid++;
                                        if (invalidLocations.Count < 100)
                                        {
                                            invalidLocations.Add("xl/styles.xml · cellXfs/xf[" + i + "]@" + item.Key + "=" + attribute.Value);
                                        }
                                    }
                                }
                            }
                        }

                        XElement cellStyleXfs = document.Descendants().FirstOrDefault(item => item.Name.LocalName == "cellStyleXfs");
                        XElement cellStyles = document.Descendants().FirstOrDefault(item => item.Name.LocalName == "cellStyles");
                        var styleBases = cellStyleXfs == null ? new List<XElement>() : cellStyleXfs.Elements().Where(item => item.Name.LocalName == "xf").ToList();
                        var styleBaseSignatures = new HashSet<string>(StringComparer.Ordinal);
                        foreach (XElement styleBase in styleBases)
                        {
                            // Counts repeated cellStyleXfs entries, not repeated cellStyle names.
                            if (!styleBaseSignatures.Add(styleBase.ToString(SaveOptions.DisableFormatting))) { duplicateNamed++; }
                        }
                        var usedBases = new HashSet<int>();
                        if (cellXfs != null)
                        {
                            foreach (XElement xf in cellXfs.Elements().Where(item => item.Name.LocalName == "xf"))
                            {
                                int parentId;
                                // A base format counts as used when any cell format's xfId points
                                // inside the cellStyleXfs list. A missing attribute casts to null,
                                // so TryParse fails and nothing is added.
                                if (int.TryParse((string)xf.Attribute("xfId"), out parentId)
                                    && parentId >= 0 && parentId < styleBases.Count) { usedBases.Add(parentId); }
                            }
                        }
                        if (cellStyles != null)
                        {
                            var namedStyles = cellStyles.Elements().Where(item => item.Name.LocalName == "cellStyle").ToList();
                            namedTotal = namedStyles.Count;
                            foreach (XElement namedStyle in namedStyles)
                            {
                                int baseId;
                                string name = (string)namedStyle.Attribute("name") ?? string.Empty;
                                // Built-in styles, and any style named Normal in any letter case,
                                // are never counted as unused.
                                bool builtIn = namedStyle.Attribute("builtinId") != null ||
                                    string.Equals(name, "Normal", StringComparison.OrdinalIgnoreCase);
                                // Named styles with a missing, non-numeric or out-of-range xfId
                                // are not counted as unused either. Only styles whose valid base
                                // is unreferenced are counted.
                                if (!builtIn && int.TryParse((string)namedStyle.Attribute("xfId"), out baseId)
                                    && baseId >= 0 && baseId < styleBases.Count && !usedBases.Contains(baseId))
                                {
                                    unusedNamed++;
                                }
                            }
                        }
                    }
                }
                catch { }
            }

            // Any exception while reading the styles part is swallowed, keeping whatever counts
            // had been reached. If the part is absent or fails before cellXfs is counted, total
            // stays 0 and every worksheet style reference will be counted as invalid.
            var used = new HashSet<int>();
            // Selects parts whose normalized path starts with xl/worksheets/ and whose name ends
            // in .xml, both compared case-insensitively.
            foreach (ZipArchiveEntry entry in archive.Entries.Where(item =>
                OpenXmlPackageRepairPlanner.Normalize(item.FullName).StartsWith("xl/worksheets/", StringComparison.OrdinalIgnoreCase)
                && item.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
            {
                // Large parts are not loaded as XML. Their scanner facts are read from the cache
                // under the normalized part name, or scanned once and stored so later analyses
                // reuse them.
                if (cache != null && cache.IsLargePart(entry))
                {
                    try
                    {
                        OpenXmlDistantFormattingScanner.Facts facts;
                        if (!cache.TryGetDistantFormattingFacts(
                            OpenXmlPackageRepairPlanner.Normalize(entry.FullName), out facts))
                        {
                            facts = OpenXmlDistantFormattingScanner.ScanFacts(
                                entry, System.Threading.CancellationToken.None);
                            cache.StoreDistantFormattingFacts(
                                OpenXmlPackageRepairPlanner.Normalize(entry.FullName), facts);
                        }
                        foreach (string signature in facts.StyleReferences)
                        {
                            // Each reference string holds the element name before the first '='
                            // and the style index after it.
                            int separator = signature.IndexOf('=');
                            AddStyleReference(signature.Substring(separator + 1),
                                total, used, ref invalid, invalidLocations,
                                OpenXmlPackageRepairPlanner.Normalize(entry.FullName),
                                signature.Substring(0, separator));
                        }
                    }
                    catch { }
                    // Skips the XML load for a large part even when scanning failed, so that part
                    // then contributes no references at all.
                    continue;
                }
                XDocument document;
                // A worksheet that cannot be loaded is skipped and adds neither used nor invalid
                // references.
                try { document = OpenXmlPackageRepairPlanner.LoadCached(entry, cache); }
                catch { continue; }
                if (document == null) { continue; }
                foreach (XAttribute attribute in document.Descendants().Attributes().Where(IsStyleReference))
                {
                    int id;
                    // Applies the same rule as AddStyleReference: only integers from 0 to total-1
                    // are marked used, and everything else counts as invalid.
                    if (int.TryParse(attribute.Value, out id) && id >= 0 && id < total)
                    {
                        used.Add(id);
                    }
                    else
                    {
                        invalid++;
                        if (invalidLocations.Count < 100)
                        {
                            invalidLocations.Add(OpenXmlPackageRepairPlanner.Normalize(entry.FullName)
                                + " · " + Describe(attribute));
                        }
                    }
                }
            }
            return new OpenXmlCellStyleAnalysis(total, duplicates, used, invalid, invalidLocations,
                namedTotal, unusedNamed, duplicateNamed);
        }

        /// <summary>
        /// Handles references that come from scanner facts. The invalid counter is passed by
        /// reference so it accumulates in Create's running total, and the location cap of 100 is
        /// shared with the other passes.
        /// </summary>
        private static void AddStyleReference(string value, int total, ISet<int> used,
            ref int invalid, IList<string> locations, string partName, string elementName)
        {
            int id;
            if (int.TryParse(value, out id) && id >= 0 && id < total) { used.Add(id); return; }
            invalid++;
            if (locations.Count < 100) { locations.Add(partName + " · " + elementName + "@style=" + value); }
        }

        /// <summary>
        /// Counts only direct children of the first matching container, and returns 0 when the
        /// container is absent.
        /// </summary>
        private static int CountChildren(XDocument document, string containerName, string childName)
        {
            XElement container = document.Descendants().FirstOrDefault(item => item.Name.LocalName == containerName);
            return container == null ? 0 : container.Elements().Count(item => item.Name.LocalName == childName);
        }

        /// <summary>
        /// Recognizes three style references by local name: s on a cell, s on a row, and style on a
        /// column definition.
        /// </summary>
        internal static bool IsStyleReference(XAttribute attribute)
        {
            if (attribute == null || attribute.Parent == null) { return false; }
            return (attribute.Parent.Name.LocalName == "c" && attribute.Name.LocalName == "s")
                || (attribute.Parent.Name.LocalName == "row" && attribute.Name.LocalName == "s")
                || (attribute.Parent.Name.LocalName == "col" && attribute.Name.LocalName == "style");
        }

        /// <summary>
        /// A cell with r="B2" and s="9" is described as "c B2=9". An element without an r
        /// attribute, such as col, gives just "col=9".
        /// </summary>
        private static string Describe(XAttribute attribute)
        {
            string place = (string)attribute.Parent.Attribute("r");
            return attribute.Parent.Name.LocalName + (string.IsNullOrEmpty(place) ? string.Empty : " " + place)
                + "=" + attribute.Value;
        }
    }
}
