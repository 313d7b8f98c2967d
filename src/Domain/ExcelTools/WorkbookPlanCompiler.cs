using System;
using System.Collections.Generic;
using System.Linq;

namespace TalveVia.Domain.ExcelTools
{
    /// <summary>Checks a repair plan against the rule catalog and fixes the order its actions run in.</summary>
    public static class WorkbookPlanCompiler
    {
        /// <summary>
        /// Throws for an unregistered code, a code planned twice, or two actions of one exclusive
        /// group.
        /// </summary>
        public static IReadOnlyList<WorkbookRepairAction> ValidatePlan(IReadOnlyList<WorkbookRepairAction> actions)
        {
            var list = (actions ?? new WorkbookRepairAction[0]).ToList();
            var codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var groups = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var action in list)
            {
                var rule = WorkbookRepairRuleCatalog.Get(action.Code);
                if (!codes.Add(rule.Code))
                {
                    throw new InvalidOperationException("修复计划重复包含动作: " + rule.Code);
                }

                foreach (var group in rule.ExclusiveGroupCodes)
                {
                    if (groups.TryGetValue(group, out string other))
                    {
                        throw new InvalidOperationException("修复动作 " + other + " 与 " + rule.Code + " 互斥，不能同时执行。");
                    }

                    groups[group] = rule.Code;
                }
            }

            return list.AsReadOnly();
        }

        /// <summary>Actions run in the catalog's order; the sort is stable for codes outside it.</summary>
        public static IEnumerable<WorkbookRepairAction> OrderActions(IReadOnlyList<WorkbookRepairAction> actions)
        {
            var rank = WorkbookRepairRuleCatalog.All.Keys
                .Select((code, index) => new { code, index })
                .ToDictionary(item => item.code, item => item.index, StringComparer.OrdinalIgnoreCase);
            return (actions ?? new WorkbookRepairAction[0])
                .OrderBy(action => rank.TryGetValue(action.Code, out int index) ? index : int.MaxValue)
                .ToList();
        }
    }

    public static class WorkbookFormatCapabilities
    {
        /// <summary>The Open XML editor rewrites XML packages only; .xlsb records are not XML.</summary>
        private static readonly string[] RepairableExtensions = { ".xlsx", ".xlsm", ".xltx", ".xltm" };

        public static void AssertRepairEnabled(string extension, string caller)
        {
            if (!RepairableExtensions.Contains(extension ?? string.Empty, StringComparer.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("当前版本不支持修复 " + (string.IsNullOrEmpty(extension) ? "无扩展名" : extension) + " 文件（" + caller + "）。");
            }
        }
    }
}
