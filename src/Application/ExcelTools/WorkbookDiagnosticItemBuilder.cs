/*
 * Turns integrity-analysis issues and repair-plan actions into the diagnostic items shown to the
 * user. The fixed definitions table is walked in order, and each definition claims the issues and
 * actions whose codes it lists. Two package-structure definitions are split by affected location
 * into a repairable item and a manual item. Issues no definition claims are then grouped by code,
 * and each leftover action becomes its own item. Build finally checks that no action code appears
 * in more than one repair option, so one repair is never offered twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalveVia.Domain.ExcelTools;

namespace TalveVia.Application.ExcelTools
{
    internal static class WorkbookDiagnosticItemBuilder
    {
        /// <summary>
        /// The order of rows here is the order of the defined items in the result. Each row gives
        /// an id, a code, a category, a title, the issue codes it claims and the action codes it
        /// claims.
        /// </summary>
        private static readonly IReadOnlyList<ItemDefinition> Definitions = new[]
        {
            Define("duplicate-parts", "DUPLICATE_PARTS", "包结构", "包内存在重复部件", new[] { "DUPLICATE_PART" }, new[] { "REMOVE_IDENTICAL_DUPLICATE_PART" }),
            Define("broken-relationships", "BROKEN_RELATIONSHIPS", "包结构", "包内存在无效关系", new[] { "EMPTY_RELATIONSHIP_TARGET", "MISSING_RELATIONSHIP_TARGET" }, new[] { "REMOVE_UNREFERENCED_BROKEN_RELATIONSHIP" }),
            Define("defined-names", "DEFINED_NAMES", "定义名称", "定义名称存在冗余、损坏或命名问题", new[] { "EXCESSIVE_DEFINED_NAMES", "BROKEN_DEFINED_NAMES", "INVALID_DEFINED_NAMES" }, new[] { "PRUNE_BROKEN_DEFINED_NAMES", "PRUNE_UNUSED_DEFINED_NAMES", "RENAME_REFERENCED_INVALID_DEFINED_NAMES" }),
            Define("external-links", "EXTERNAL_LINKS", "外部链接", "工作簿包含可清理或可断开的外部链接", new[] { "EXTERNAL_LINKS", "INVALID_EXTERNAL_LINK_CACHE", "BROKEN_EXTERNAL_VALIDATION_SOURCES" }, new[] { "PRUNE_UNUSED_EXTERNAL_LINKS", "DETACH_EXTERNAL_LINKS_PRESERVE_CACHED_VALUES", "REMOVE_BROKEN_EXTERNAL_VALIDATIONS" }),
            Define("used-range", "INFLATED_USED_RANGE", "性能", "工作表使用区域被空白尾部放大", new[] { "INFLATED_USED_RANGE" }, new[] { "TRIM_INFLATED_USED_RANGE" }),
            Define("distant-formatting", "DISTANT_FORMATTING_RESIDUE", "性能", "远离数据的格式残留放大了使用区域", new[] { "DISTANT_FORMATTING_RESIDUE" }, new[] { "TRIM_DISTANT_FORMATTING" }),
            Define("calculation-chain", "LARGE_CALC_CHAIN", "性能", "计算链异常膨胀", new[] { "LARGE_CALC_CHAIN" }, new[] { "REMOVE_CALCULATION_CHAIN" }),
            Define("cell-styles", "CELL_STYLES", "样式", "单元格样式存在重复、冗余或无效引用", new[] { "EXCESSIVE_CELL_STYLES", "DUPLICATE_CELL_STYLES", "UNUSED_CELL_STYLES", "INVALID_CELL_STYLE_REFERENCES" }, new[] { "DEDUPLICATE_CELL_STYLES", "PRUNE_UNUSED_CELL_STYLES", "NORMALIZE_INVALID_CELL_STYLE_REFERENCES" }),
            Define("named-styles", "NAMED_STYLES", "样式", "命名样式存在冗余", new[] { "EXCESSIVE_NAMED_STYLES", "UNUSED_NAMED_STYLES" }, new[] { "PRUNE_UNUSED_NAMED_STYLES" }),
            Define("style-structure", "STYLE_STRUCTURE", "样式", "样式组成或计数存在可规范化问题", new[] { "STYLE_COUNT_MISMATCH", "DUPLICATE_STYLE_COMPONENTS" }, new[] { "REWRITE_STYLE_COUNTS", "DEDUPLICATE_STYLE_COMPONENTS" }),
            Define("page-setup", "INVALID_PAGE_SETUP_COPIES", "包结构", "工作表打印份数无效", new[] { "INVALID_PAGE_SETUP_COPIES" }, new[] { "NORMALIZE_INVALID_PAGE_SETUP_COPIES" }),
            Define("legacy-controls", "INVALID_LEGACY_CONTROL_SHAPES", "包结构", "旧版控件结构无效", new[] { "INVALID_LEGACY_CONTROL_SHAPES" }, new[] { "REMOVE_INVALID_LEGACY_CONTROLS" })
        };

        public static IReadOnlyList<WorkbookDiagnosticItem> Build(WorkbookIntegrityAnalysis analysis, WorkbookRepairPlan plan)
        {
            // A null analysis or plan is treated as having no issues or no actions, so Build still
            // returns the items for the other side.
            var issues = (analysis == null ? Enumerable.Empty<WorkbookIntegrityIssue>() : analysis.Issues).ToList();
            var actions = (plan == null ? Enumerable.Empty<WorkbookRepairAction>() : plan.Actions).ToList();
            // Codes that have already been placed in an item, compared case-insensitively, so the
            // leftover passes below skip them.
            var assignedIssueCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var assignedActionCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<WorkbookDiagnosticItem>();

            foreach (var definition in Definitions)
            {
                var groupIssues = issues.Where(issue => definition.IssueCodes.Contains(issue.Code)).ToList();
                var groupActions = actions.Where(action => definition.ActionCodes.Contains(action.Code)).ToList();
                // A definition with nothing matching produces no item at all, not an empty one.
                if (groupIssues.Count == 0 && groupActions.Count == 0)
                {
                    continue;
                }
                // Only these two definitions go through AddScopedItems; every other definition
                // yields exactly one item holding all its matched issues and actions.
                if (definition.Id == "duplicate-parts" || definition.Id == "broken-relationships")
                {
                    AddScopedItems(result, definition, groupIssues, groupActions, plan);
                    foreach (var issue in groupIssues)
                    {
                        assignedIssueCodes.Add(issue.Code);
                    }
                    foreach (var action in groupActions)
                    {
                        assignedActionCodes.Add(action.Code);
                    }
                    continue;
                }
                foreach (var issue in groupIssues)
                {
                    assignedIssueCodes.Add(issue.Code);
                }
                foreach (var action in groupActions)
                {
                    assignedActionCodes.Add(action.Code);
                }
                result.Add(CreateItem(definition.Id, definition.Code, definition.Category, definition.Title, groupIssues, groupActions, plan));
            }

            // Leftover issues are grouped by code, ignoring case. The item takes its category and
            // title from the group's first issue, and its id from the code, so "FOO_BAR" gives
            // "diagnostic-foo-bar".
            foreach (var group in issues.Where(issue => !assignedIssueCodes.Contains(issue.Code)).GroupBy(issue => issue.Code, StringComparer.OrdinalIgnoreCase))
            {
                var grouped = group.ToList();
                result.Add(CreateItem(
                    "diagnostic-" + NormalizeId(group.Key),
                    group.Key,
                    grouped[0].Category,
                    grouped[0].Problem,
                    grouped,
                    null,
                    plan));
            }

            // Leftover actions are not grouped: each one gets its own item, with a fixed category
            // and the action's own title.
            foreach (var action in actions.Where(item => !assignedActionCodes.Contains(item.Code)))
            {
                result.Add(CreateItem(
                    "repair-" + NormalizeId(action.Code),
                    action.Code,
                    "修复建议",
                    action.Title,
                    null,
                    new[] { action },
                    plan));
            }

            // Counts each action code across the repair options of all items, including twice
            // within one item. For example, a plan holding two actions with the same code makes
            // this group's count 2, and Build throws.
            var duplicateAssignment = result
                .SelectMany(item => item.RepairOptions.Select(option => option.Action.Code))
                .GroupBy(code => code, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(group => group.Count() > 1);
            if (duplicateAssignment != null)
            {
                throw new InvalidOperationException("修复动作被分配给多个诊断项: " + duplicateAssignment.Key);
            }

            return result.AsReadOnly();
        }

        private static void AddScopedItems(ICollection<WorkbookDiagnosticItem> result, ItemDefinition definition, IList<WorkbookIntegrityIssue> issues, IList<WorkbookRepairAction> actions, WorkbookRepairPlan plan)
        {
            // A location counts as repairable when any action in the group lists it in
            // AffectedParts, compared case-insensitively. For example, an action touching
            // "/xl/a.xml" makes an issue located at "/XL/A.XML" repairable, while an issue at
            // another location goes to the manual item.
            var repairableLocations = new HashSet<string>(actions.SelectMany(action => action.AffectedParts), StringComparer.OrdinalIgnoreCase);
            var repairableIssues = issues.Where(issue => repairableLocations.Contains(issue.Location)).ToList();
            var manualIssues = issues.Where(issue => !repairableLocations.Contains(issue.Location)).ToList();

            // The repairable item is added whenever the group has actions, even if no issue
            // location matched. In that case its problem text is the title and its severity is
            // Warning.
            if (actions.Count > 0)
            {
                result.Add(CreateItem(
                    definition.Id + "-repairable",
                    definition.Code + "_REPAIRABLE",
                    definition.Category,
                    definition.Title,
                    repairableIssues,
                    actions,
                    plan));
            }
            // The manual item carries no actions, so CreateItem marks it as not automatically
            // repairable.
            if (manualIssues.Count > 0)
            {
                result.Add(CreateItem(
                    definition.Id + "-manual",
                    definition.Code + "_MANUAL",
                    definition.Category,
                    definition.Title,
                    manualIssues,
                    null,
                    plan));
            }
        }

        private static WorkbookDiagnosticItem CreateItem(
            string id,
            string code,
            string category,
            string title,
            IEnumerable<WorkbookIntegrityIssue> sourceIssues,
            IEnumerable<WorkbookRepairAction> sourceActions,
            WorkbookRepairPlan plan)
        {
            var issues = (sourceIssues ?? Enumerable.Empty<WorkbookIntegrityIssue>()).ToList();
            var actions = (sourceActions ?? Enumerable.Empty<WorkbookRepairAction>()).ToList();
            // Recommendations are joined with single spaces after dropping blank ones and exact
            // duplicates, so two issues that give the same advice show it once.
            var recommendations = string.Join(
                " ",
                issues.Select(issue => issue.Recommendation).Where(item => !string.IsNullOrWhiteSpace(item)).Distinct(StringComparer.Ordinal));
            // With no issues the title is the problem, and with one issue that issue's own problem
            // text is used. With three issues, for example, the result is the title followed by a
            // sentence stating the count 3.
            var problem = issues.Count == 0
                ? title
                : issues.Count == 1 ? issues[0].Problem : title + "，共发现 " + issues.Count.ToString() + " 类诊断结论。";
           // Each action is wrapped with its exclusive group codes, which tell which options
           // cannot be chosen together.
           var repairOptions = actions
                .Select(action => new WorkbookRepairOption(action, GetExclusiveGroups(action.Code)))
                .ToList();
            // Severity is the highest severity among the issues by enum order, or Warning when
            // there are none. Locations list issue locations and then action parts, and duplicates
            // are not removed. Auto-repair is available exactly when the item has at least one
            // action.
            return new WorkbookDiagnosticItem(
                id,
                code,
                category,
                issues.Count == 0 ? DiagnosticSeverity.Warning : issues.Max(issue => issue.Severity),
                problem,
                issues.Select(issue => issue.Location).Concat(actions.SelectMany(action => action.AffectedParts)),
                recommendations,
                actions.Count > 0 ? WorkbookAutoRepairAvailability.Available : WorkbookAutoRepairAvailability.Unavailable,
                string.Empty,
                repairOptions,
                issues);
        }


        /// <summary>
        /// A registered rule's exclusive groups take precedence. Only the one unregistered code
        /// named below gets a fallback group, and every other unregistered code gets none.
        /// </summary>
        private static IEnumerable<string> GetExclusiveGroups(string actionCode)
        {
            if (WorkbookRepairRuleCatalog.IsRegistered(actionCode))
            {
                return WorkbookRepairRuleCatalog.Get(actionCode).ExclusiveGroupCodes;
            }
            return actionCode == "PRUNE_UNUSED_EXTERNAL_LINKS"
                ? (IEnumerable<string>)new[] { "external-link-scope" }
                : Enumerable.Empty<string>();
        }
        private static ItemDefinition Define(
            string id,
            string code,
            string category,
            string title,
            IEnumerable<string> issueCodes,
            IEnumerable<string> actionCodes)
        {
            return new ItemDefinition(id, code, category, title, issueCodes, actionCodes);
        }

        /// <summary>
        /// Null becomes empty, then the value is lower-cased invariantly and underscores become
        /// hyphens. For example, "INVALID_DEFINED_NAMES" gives "invalid-defined-names".
        /// </summary>
        private static string NormalizeId(string value)
        {
            return (value ?? string.Empty).ToLowerInvariant().Replace('_', '-');
        }

        private sealed class ItemDefinition
        {
            public ItemDefinition(string id, string code, string category, string title, IEnumerable<string> issueCodes, IEnumerable<string> actionCodes)
            {
                Id = id;
                Code = code;
                Category = category;
                Title = title;
                // The code lists are copied into case-insensitive sets, so matching in Build
                // ignores the case of incoming codes.
                IssueCodes = new HashSet<string>(issueCodes, StringComparer.OrdinalIgnoreCase);
                ActionCodes = new HashSet<string>(actionCodes, StringComparer.OrdinalIgnoreCase);
            }
            public string Id { get; }
            public string Code { get; }
            public string Category { get; }
            public string Title { get; }
            public HashSet<string> IssueCodes { get; }
            public HashSet<string> ActionCodes { get; }
        }
    }
}
