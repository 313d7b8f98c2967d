/*
 * Holds the fixed table of repair rules in which every action code must be looked up; the table is
 * built once, when the class is first used. Each RuleEntry gives a rule's family, risk level,
 * whether it starts selected, its exclusive groups, the facts it needs and the parts or areas it
 * writes. Get and IsRegistered look codes up case-insensitively. Get rejects an unregistered code
 * by throwing, while IsRegistered answers false. ValidateCatalogIntegrity is a separate check that
 * the static initializer does not run.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalveVia.Domain.ExcelTools
{
    /// <summary>文件清理的唯一修复规则目录；动作码必须在此显式注册。</summary>
    public static class WorkbookRepairRuleCatalog
    {
        public sealed class RuleEntry
        {
            /// <summary>
            /// Null arrays become empty, and entries that differ only in case are collapsed, so
            /// {"Package", "package"} keeps just the first.
            /// </summary>
            public RuleEntry(
                string code,
                string family,
                WorkbookRepairRiskLevel riskLevel,
                bool defaultSelected,
                string[] exclusiveGroupCodes,
                string[] requiredFacts,
                string[] writeSet)
            {
                Code = code ?? string.Empty;
                Family = family ?? string.Empty;
                RiskLevel = riskLevel;
                DefaultSelected = defaultSelected;
                ExclusiveGroupCodes = (exclusiveGroupCodes ?? new string[0]).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                RequiredFacts = (requiredFacts ?? new string[0]).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                WriteSet = (writeSet ?? new string[0]).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            }

            public string Code { get; }
            public string Family { get; }
            public WorkbookRepairRiskLevel RiskLevel { get; }
            public bool DefaultSelected { get; }
            public string[] ExclusiveGroupCodes { get; }
            public string[] RequiredFacts { get; }
            public string[] WriteSet { get; }
        }

        /// <summary>
        /// Built by the static initializer, so a failure in BuildCatalog surfaces as a
        /// TypeInitializationException the first time the class is touched.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, RuleEntry> Rules = BuildCatalog();

        /// <summary>
        /// Exposes the same dictionary, keyed case-insensitively by code.
        /// </summary>
        public static IReadOnlyDictionary<string, RuleEntry> All => Rules;

        public static RuleEntry Get(string code)
        {
            // Null is looked up as an empty string, which no rule uses, so null and unknown codes
            // both reach the exception. A different-case code such as "remove_calculation_chain"
            // still resolves.
            if (!Rules.TryGetValue(code ?? string.Empty, out RuleEntry entry))
            {
                // The message names the code, or <null> when none was given.
                throw new InvalidOperationException("未知修复动作码: " + (code ?? "<null>") + "。规则目录拒绝未注册的动作。");
            }

            return entry;
        }

        public static bool IsRegistered(string code)
        {
            // Checks null first because the dictionary's ContainsKey throws on a null key.
            return code != null && Rules.ContainsKey(code);
        }

        public static void ValidateCatalogIntegrity()
        {
            // Only checks that no exclusive group code is blank. It does not inspect the other
            // arrays or whether a group has more than one member.
            foreach (RuleEntry entry in Rules.Values)
            {
                foreach (string exclusiveGroup in entry.ExclusiveGroupCodes)
                {
                    if (string.IsNullOrWhiteSpace(exclusiveGroup))
                    {
                        // The error names the rule so that the offending entry can be found in
                        // BuildCatalog.
                        throw new InvalidOperationException("规则 " + entry.Code + " 声明了空互斥组。");
                    }
                }
            }
        }

        private static IReadOnlyDictionary<string, RuleEntry> BuildCatalog()
        {
            // Every HighRisk rule starts unselected, and so does the ValuePreserving detach rule.
            // The detach rule and REMOVE_BROKEN_EXTERNAL_VALIDATIONS are the only rules that
            // declare a group, and they share external-link-validation. REMOVE_CALCULATION_CHAIN,
            // for instance, needs only Package facts but writes four targets: calcChain, the
            // workbook relationships, workbook.xml and content types.
            var entries = new[]
            {
                new RuleEntry("REMOVE_IDENTICAL_DUPLICATE_PART", "Relationships", WorkbookRepairRiskLevel.Lossless, true, new string[0], new[] { "Package" }, new[] { "package" }),
                new RuleEntry("REMOVE_UNREFERENCED_BROKEN_RELATIONSHIP", "Relationships", WorkbookRepairRiskLevel.Lossless, true, new string[0], new[] { "Package" }, new[] { "package" }),
                new RuleEntry("PRUNE_BROKEN_DEFINED_NAMES", "DefinedNames", WorkbookRepairRiskLevel.LowRisk, true, new string[0], new[] { "DefinedNameConsumers" }, new[] { "xl/workbook.xml" }),
                new RuleEntry("PRUNE_UNUSED_DEFINED_NAMES", "DefinedNames", WorkbookRepairRiskLevel.LowRisk, false, new string[0], new[] { "DefinedNameConsumers" }, new[] { "xl/workbook.xml" }),
                new RuleEntry("RENAME_REFERENCED_INVALID_DEFINED_NAMES", "DefinedNames", WorkbookRepairRiskLevel.LowRisk, true, new string[0], new[] { "DefinedNameConsumers", "FormulaConsumers" }, new[] { "xl/workbook.xml", "公式消费者" }),
                new RuleEntry("PRUNE_UNUSED_EXTERNAL_LINKS", "ExternalLinks", WorkbookRepairRiskLevel.LowRisk, true, new string[0], new[] { "ExternalLinkConsumers" }, new[] { "xl/workbook.xml", "xl/_rels/workbook.xml.rels", "externalLinks", "contentTypes" }),
                new RuleEntry("DETACH_EXTERNAL_LINKS_PRESERVE_CACHED_VALUES", "ExternalLinks", WorkbookRepairRiskLevel.ValuePreserving, false, new[] { "external-link-validation" }, new[] { "ExternalLinkConsumers", "FormulaConsumers" }, new[] { "xl/workbook.xml", "xl/_rels/workbook.xml.rels", "externalLinks", "formulaCells", "contentTypes", "xl/calcChain.xml" }),
                new RuleEntry("REMOVE_BROKEN_EXTERNAL_VALIDATIONS", "ExternalLinks", WorkbookRepairRiskLevel.LowRisk, true, new[] { "external-link-validation" }, new[] { "ExternalLinkConsumers" }, new[] { "worksheets" }),
                new RuleEntry("TRIM_INFLATED_USED_RANGE", "WorksheetLayout", WorkbookRepairRiskLevel.HighRisk, false, new string[0], new[] { "UsedRangeFacts", "TemplateIntent" }, new[] { "worksheets" }),
                new RuleEntry("TRIM_DISTANT_FORMATTING", "WorksheetLayout", WorkbookRepairRiskLevel.HighRisk, false, new string[0], new[] { "UsedRangeFacts", "TemplateIntent" }, new[] { "worksheets" }),
                new RuleEntry("REMOVE_CALCULATION_CHAIN", "Relationships", WorkbookRepairRiskLevel.LowRisk, true, new string[0], new[] { "Package" }, new[] { "xl/calcChain.xml", "xl/_rels/workbook.xml.rels", "xl/workbook.xml", "contentTypes" }),
                new RuleEntry("DEDUPLICATE_CELL_STYLES", "Styles", WorkbookRepairRiskLevel.LowRisk, true, new string[0], new[] { "StyleFacts" }, new[] { "xl/styles.xml", "worksheets" }),
                new RuleEntry("PRUNE_UNUSED_CELL_STYLES", "Styles", WorkbookRepairRiskLevel.LowRisk, true, new string[0], new[] { "StyleFacts" }, new[] { "xl/styles.xml", "worksheets" }),
                new RuleEntry("PRUNE_UNUSED_NAMED_STYLES", "Styles", WorkbookRepairRiskLevel.LowRisk, true, new string[0], new[] { "StyleFacts" }, new[] { "xl/styles.xml" }),
                new RuleEntry("REWRITE_STYLE_COUNTS", "Styles", WorkbookRepairRiskLevel.Lossless, true, new string[0], new[] { "StyleFacts" }, new[] { "xl/styles.xml" }),
                new RuleEntry("DEDUPLICATE_STYLE_COMPONENTS", "Styles", WorkbookRepairRiskLevel.LowRisk, true, new string[0], new[] { "StyleFacts" }, new[] { "xl/styles.xml" }),
                new RuleEntry("NORMALIZE_INVALID_CELL_STYLE_REFERENCES", "Styles", WorkbookRepairRiskLevel.HighRisk, false, new string[0], new[] { "StyleFacts" }, new[] { "xl/styles.xml", "worksheets" }),
                new RuleEntry("NORMALIZE_INVALID_PAGE_SETUP_COPIES", "WorksheetLayout", WorkbookRepairRiskLevel.LowRisk, true, new string[0], new[] { "Package" }, new[] { "worksheets" }),
                new RuleEntry("REMOVE_INVALID_LEGACY_CONTROLS", "Controls", WorkbookRepairRiskLevel.LowRisk, true, new string[0], new[] { "Package" }, new[] { "controls", "contentTypes" }),
                new RuleEntry("REPAIR_LEGACY_SHARED_STRING_RUN_ORDER", "SharedStrings", WorkbookRepairRiskLevel.LowRisk, false, new string[0], new[] { "LegacySharedStrings", "Package" }, new[] { "Workbook" })
            };

            // Keys compare case-insensitively, so two codes that differ only in case count as
            // duplicates and stop the build.
            var catalog = entries.ToDictionary(entry => entry.Code, StringComparer.OrdinalIgnoreCase);
            if (catalog.Count != entries.Length)
            {
                throw new InvalidOperationException("规则目录包含重复动作码。");
            }

            // Returned through the read-only interface, so All offers callers no add or remove
            // methods.
            return catalog;
        }
    }
}
