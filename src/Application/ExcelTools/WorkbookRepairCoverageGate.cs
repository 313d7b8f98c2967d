/*
 * Decides whether a workbook repair plan may be confirmed, returning a reason string to block it
 * or null to allow it. Legacy binary plans are judged by file-level capability alone. Other plans
 * are judged against the integrity analysis's partially covered checks. Each registered action is
 * tested against those checks according to the facts its catalog rule requires.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalveVia.Application.ExcelTools
{
    /// <summary>
    /// 修复确认相对于「当前覆盖」的覆盖有效性硬门禁（可测试下沉）。
    /// 统一按 legacy 挂起与规则注册表分派；注册了所选动作但语义覆盖不足必须禁用写入按钮。
    /// </summary>
    internal static class WorkbookRepairCoverageGate
    {
        /// <summary>
        /// 返回非空则说明必须禁用“确认修复”的原因；null 表示门禁通过。
        /// </summary>
        public static string Evaluate(
            TalveVia.Domain.ExcelTools.WorkbookIntegrityAnalysis integrity,
            TalveVia.Domain.ExcelTools.WorkbookRepairPlan plan)
        {
            // Callers without an enablement setting get the Disabled default.
            return Evaluate(integrity, plan, LegacyRepairEnablement.Disabled);
        }

        /// <summary>
        /// 门禁判定（可测试核心）。统一按规则注册表分派，不做枚举特判：
        /// Legacy 文件走文件级能力判定；已注册的所选动作在任务级预算超限、其受影响部件仅「部分覆盖」
        /// 或所需包结构读取失败时返回禁用原因；规则注册表未列出的动作不参与判定。
        /// </summary>
        public static string Evaluate(
            TalveVia.Domain.ExcelTools.WorkbookIntegrityAnalysis integrity,
            TalveVia.Domain.ExcelTools.WorkbookRepairPlan plan,
            LegacyRepairEnablement enablement)
        {
            // Legacy binary plans return here without looking at integrity coverage. Any exception
            // becomes a blocking reason rather than a pass.
            if (plan != null && plan.Format == TalveVia.Domain.ExcelTools.WorkbookFormatKind.LegacyBinary)
            {
                try { return LegacyWorkbookRepairCapability.Evaluate(plan.SourcePath, enablement).DescribeCoverageGateReason(); }
                catch (Exception ex) { return "Legacy 文件级能力判定失败：" + ex.Message; }
            }
            // With no analysis, no coverage entries or no plan, there is nothing to gate, so the
            // plan passes.
            if (integrity == null || integrity.Coverage.Count == 0 || plan == null) return null;
            var partiallyCovered = integrity.Coverage.Where(item => item.IsPartiallyCovered).ToList();
            if (partiallyCovered.Count == 0) return null;
            var jobBudgetTruncated = partiallyCovered.Any(item => item.CheckName.StartsWith("任务级资源预算", StringComparison.Ordinal));
            var packageReadFailed = partiallyCovered.Any(item => item.CheckName.StartsWith("包结构", StringComparison.Ordinal)
                                                                 || item.CheckName.StartsWith("PackageRead", StringComparison.Ordinal));
            // This is the union of every action's affected parts, not a per-action set. Null
            // AffectedParts lists count as empty, and matching is case-insensitive.
            var affectedScope = new HashSet<string>(
                plan.Actions.SelectMany(action => (IEnumerable<string>)action.AffectedParts ?? Enumerable.Empty<string>()).Select(ScopePartOf),
                StringComparer.OrdinalIgnoreCase);
            foreach (var action in plan.Actions)
            {
                var code = action.Code;
                // Empty codes and codes missing from the catalog are skipped, so they can never
                // block.
                if (string.IsNullOrEmpty(code) || !TalveVia.Domain.ExcelTools.WorkbookRepairRuleCatalog.IsRegistered(code)) continue;
                var rule = TalveVia.Domain.ExcelTools.WorkbookRepairRuleCatalog.Get(code);
                var requiresDomOrPackageFacts = rule.RequiredFacts.Any(fact => fact != "Package");
                // The budget check comes first, and the first failing action ends the loop. Later
                // actions are not examined once one fails.
                if (requiresDomOrPackageFacts && jobBudgetTruncated)
                    return "所选动作 " + rule.Code + " 需要的分析事实（" + string.Join(",", rule.RequiredFacts) + "）覆盖不完整：任务级读取预算已超限。";
                if (requiresDomOrPackageFacts)
                {
                    // Only DOM checks whose CheckedScope falls in the affected set count. Only the
                    // first match's reason is reported.
                    var incompleteScope = partiallyCovered
                        .Where(item => item.CheckName.StartsWith("部件级 DOM", StringComparison.Ordinal)
                                       && affectedScope.Contains(item.CheckedScope, StringComparer.OrdinalIgnoreCase))
                        .Take(1)
                        .ToList();
                    if (incompleteScope.Count > 0)
                        return "所选动作 " + rule.Code + " 需要分析的部件覆盖不完整：" + incompleteScope[0].Reason + "。该动作的受影响部件包含未完整检查的内容。";
                }
                // This check runs even when the DOM checks above passed.
                if (rule.RequiredFacts.Contains("Package") && packageReadFailed)
                    return "所选动作 " + rule.Code + " 需要的包结构检查覆盖不完整：包读取失败。";
            }
            return null;
        }

        private static string ScopePartOf(string affected)
        {
            // For example, "\xl\sheet1.xml#A1" becomes "xl/sheet1.xml" before the final
            // normalization. Text after the first "#" is cut, then text after the first "·".
            var part = (affected ?? string.Empty).Replace('\\', '/').TrimStart('/');
            foreach (var marker in new[] { "#", "·" })
            {
                var index = part.IndexOf(marker, StringComparison.Ordinal);
                if (index >= 0) part = part.Substring(0, index);
            }
            return OpenXmlPackageRepairPlanner.Normalize(part.Trim());
        }
    }
}
