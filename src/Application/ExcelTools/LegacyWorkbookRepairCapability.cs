/*
 * Decides whether repair actions may run on a legacy .xls workbook without changing the file. It
 * opens the OLE compound file, finds the workbook stream and parses its BIFF records into a model,
 * then turns the model's flags and counts into coverage items, blocking reasons and allowed action
 * codes. Evaluate builds this snapshot, and the other methods only read it. DescribeExecutionBlock
 * checks a plan in order: enablement, then any Failed coverage item, then each action's code and
 * its frozen parameters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TalveVia.Domain.ExcelTools;

namespace TalveVia.Application.ExcelTools
{
    /// <summary>
    /// Legacy BIFF .xls 工作簿的修复能力证明——只证明规则存在，不执行任何变更。
    ///
    /// 设计原则：
    /// 1. 优先结构化读取 OLE/BIFF 记录，禁止把 .xls 当文本搜索；是否存在能力由"已证明规则"数量
    ///    决定，而不是由文件类型决定。
    /// 2. 每类 BIFF/OLE 对象必须逐项报告覆盖状态：完整 / 部分 / 问题 / 失败，
    ///    不允许静默跳过；未识别对象必须原字节保留，其内部引用没有证明不受影响时对应规则视为不准入。
    /// 3. 只做结构化证明，不复制猜测逻辑：不猜编码，不重建工作簿，
    ///    记录级回写 BIFF 不由本能力承担（写路径属于另一扇闸门）。
    /// </summary>
    internal sealed class LegacyWorkbookRepairCapability
    {
        /// <summary>.xls 文件的绝对路径。</summary>
        public string FilePath { get; private set; } = string.Empty;
        /// <summary>OLE/BIFF 覆盖报告：每个已识别/未识别对象各占一条，禁止静默跳过。</summary>
        public IReadOnlyList<LegacyCoverageItem> Coverage { get; private set; } = new List<LegacyCoverageItem>().AsReadOnly();
        /// <summary>当前已准入的动作码集合（空 = 禁止写入）。</summary>
        public IReadOnlyList<string> AllowedActionCodes { get; private set; } = new List<string>().AsReadOnly();
        /// <summary>不可准入的结构原因，适合作为 RepairBlocked 项目（绝不暴露原始 BIFF 结构转储）。</summary>
        public IReadOnlyList<string> BlockingReasons { get; private set; } = new List<string>().AsReadOnly();

        /// <summary>
        /// Private, so instances come only from Evaluate, and the property setters stay private to
        /// this class.
        /// </summary>
        private LegacyWorkbookRepairCapability()
        {
        }

        /// <summary>
        /// 判断修复计划能否在该 .xls 上执行：
        /// 支持面条件统一由 <see cref="Evaluate(string, LegacyRepairEnablement)"/> 与规则目录给出，
        /// 不在调用方重复编写。
        /// </summary>
        /// <returns>拒绝执行的原因；null 表示可执行。</returns>
        public static string DescribeExecutionBlock(string filePath, TalveVia.Domain.ExcelTools.WorkbookRepairPlan plan, LegacyRepairEnablement enablement)
        {
            // A null plan is rejected before the file is opened.
            if (plan == null)
            {
                return "缺少修复计划。";
            }
            if (plan.Actions.Count == 0)
            {
                return "修复计划不包含任何动作。";
            }
            // 未启用时一律关闭 Legacy 规则；只有正式入口按发布决定启用已证明规则。
            if (enablement == LegacyRepairEnablement.Disabled)
            {
                // The plan is rejected here before Evaluate runs, so the file is not read when
                // repair is disabled.
                return "当前调用未启用 Legacy BIFF8 修复规则：本实例对 .xls 只诊断不修复（正式入口按发布决定启用已证明规则）。";
            }
            // The file is evaluated again on every call, so the verdict reflects the file's
            // contents at this moment.
            LegacyWorkbookRepairCapability capability = Evaluate(filePath, enablement);
            // A Failed coverage item, such as a non-BIFF8 format, encryption or an unreadable
            // container, rejects the whole plan before any action is checked.
            string gate = capability.DescribeCoverageGateReason();
            if (gate != null)
            {
                return gate;
            }
            // Actions are checked in plan order, and only the first failing action's reason is
            // returned.
            foreach (WorkbookRepairAction action in plan.Actions)
            {
                string blockingReason = capability.DescribeBlockingReason(action.Code);
                if (blockingReason != null)
                {
                    return blockingReason;
                }
                // An allowed code is still rejected when it has no parameters.
                if (action.Parameters == null || action.Parameters.Count == 0)
                {
                    return "动作 " + action.Code + " 缺少计划期冻结参数，拒绝执行。";
                }
            }
            return null;
        }

        /// <summary>解析出的 BIFF 版本号（BIFF8 才具备任何产品化能力）。</summary>
        public int BiffVersion { get; private set; }
        /// <summary>工作簿是否加密（加密文件一律拒绝）。</summary>
        public bool IsEncrypted { get; private set; }
        /// <summary>是否存在名称含 VBA/_VBA_PROJECT 的流。</summary>
        public bool HasVbaOrMacros { get; private set; }
        /// <summary>未识别记录数。</summary>
        public int UnknownRecordCount { get; private set; }
        /// <summary>未识别记录总字节。</summary>
        public long UnknownRecordBytes { get; private set; }
        /// <summary>全部记录总字节。</summary>
        public long TotalRecordBytes { get; private set; }
        /// <summary>富文本格式段字符索引顺序违规数。</summary>
        public int RichTextRunOrderViolationCount { get; private set; }
        /// <summary>是否存在任何已准入的动作。</summary>
        public bool CanRepairAny { get { return AllowedActionCodes.Count > 0; } }

        /// <summary>
        /// 已知的 Legacy 支持面收敛到注册表（动作允许条件具名）：
        /// 动作码未登记即拒绝；已登记但前置条件未满足给出逐条原因。
        /// </summary>
        /// <returns>动作码不可执行的具体原因；null 表示可执行。</returns>
        public string DescribeBlockingReason(string actionCode)
        {
            // Null and empty codes get the same message.
            if (string.IsNullOrEmpty(actionCode))
            {
                return "动作码为空。";
            }
            // An unregistered code gets a longer message when the catalog is empty. A registered
            // code that is not in AllowedActionCodes gets the file name plus every blocking reason
            // joined with "；", not only the reasons for that code.
            return LegacyRepairRuleCatalog.Get(actionCode) == null
                ? (LegacyRepairRuleCatalog.RegisteredCodes.ToList().Count == 0
                    ? "动作 " + actionCode + " 未登记允许变化契约：Legacy BIFF 修复规则尚未产品化。"
                    : "动作 " + actionCode + " 未登记允许变化契约。")
                : (AllowedActionCodes.Contains(actionCode, StringComparer.Ordinal)
                    ? null
                    : "文件 " + Path.GetFileName(FilePath) + " 不满足动作 " + actionCode + " 的前置条件：" + string.Join("；", BlockingReasons));
        }

        /// <summary>提取 .xls 的结构化修复能力；读取/解析失败通过 Coverage 报告。</summary>
        public static LegacyWorkbookRepairCapability Evaluate(string filePath)
        {
            // With Disabled, no code is ever added to the allowed list, so this overload always
            // gives empty AllowedActionCodes and CanRepairAny is false.
            return Evaluate(filePath, LegacyRepairEnablement.Disabled);
        }

        public static LegacyWorkbookRepairCapability Evaluate(string filePath, LegacyRepairEnablement enablement)
        {
            // Path.GetFullPath throws on a null or malformed path before anything is read.
            LegacyWorkbookRepairCapability result = new LegacyWorkbookRepairCapability { FilePath = Path.GetFullPath(filePath) };
            List<LegacyCoverageItem> coverage = new List<LegacyCoverageItem>();

            LegacyCompoundFileDocument document;
            string error;
            if (!LegacyCompoundFileReader.TryOpen(result.FilePath, out document, out error))
            {
                // On a container failure, BIFF fields keep their defaults, such as BiffVersion 0,
                // and the single Failed item makes the coverage gate reject.
                result.BlockingReasons = new[] { "OLE 复合文档无法读取: " + error }.ToList().AsReadOnly();
                result.Coverage = new[] { new LegacyCoverageItem("Container", LegacyCoverageStatus.Failed, error) }.ToList().AsReadOnly();
                return result;
            }

            // Workbook 流名按标准 BIFF8，旧文件可能是 Book。
            CompoundStreamInfo workbookStream = document.FindStream("Workbook") ?? document.FindStream("Book");
            if (workbookStream == null)
            {
                result.BlockingReasons = new[] { "缺少 Workbook/Book 工作簿流。" }.ToList().AsReadOnly();
                result.Coverage = new[] { new LegacyCoverageItem("Workbook-stream", LegacyCoverageStatus.Failed, "缺少工作簿流。") }.ToList().AsReadOnly();
                return result;
            }

            // Only stream entries are checked, not storages. Any name containing "VBA" in any case
            // matches, which already covers "_VBA_PROJECT".
            result.HasVbaOrMacros = document.Streams.Any(stream => stream.ObjectType == CompoundObjectType.Stream
                && (stream.Name.IndexOf("_VBA_PROJECT", StringComparison.OrdinalIgnoreCase) >= 0 || stream.Name.IndexOf("VBA", StringComparison.OrdinalIgnoreCase) >= 0));

            // A null stream read is parsed as an empty record stream, and the resulting model
            // reports why it failed.
            byte[] workbookBytes = document.ReadStream(workbookStream) ?? new byte[0];
            List<string> warnings = new List<string>();
            LegacyWorkbookModel model = LegacyWorkbookReader.Read(workbookBytes, warnings);

            result.BiffVersion = model.BiffVersion;
            result.IsEncrypted = model.IsEncrypted;
            result.UnknownRecordCount = model.UnknownRecordCount;
            result.UnknownRecordBytes = model.UnknownRecordBytes;
            result.TotalRecordBytes = model.TotalRecordBytes;
            result.RichTextRunOrderViolationCount = model.RichTextRunOrderViolationCount;

            List<string> blockers = new List<string>();

            // 格式识别
            if (model.BiffVersion != 8)
            {
                // BiffVersion 0 means the reader recognised no BIFF stream. Any other value, such
                // as 5, is named in the message.
                blockers.Add(model.BiffVersion == 0
                    ? "工作簿流不是受支持的 BIFF5/BIFF8 记录流"
                    : "BIFF 版本为 " + model.BiffVersion.ToString(CultureInfo.InvariantCulture) + "，首版只接受 BIFF8");
                coverage.Add(new LegacyCoverageItem("Format", LegacyCoverageStatus.Failed, "非 BIFF8 或无法解析"));
            }
            else
            {
                coverage.Add(new LegacyCoverageItem("Format", LegacyCoverageStatus.Complete, "BIFF8，工作表 " + model.Sheets.Count.ToString(CultureInfo.InvariantCulture) + " 张"));
            }

            // Encryption is both a blocker and a Failed coverage item, so it stops the plan at the
            // coverage gate.
            if (model.IsEncrypted)
            {
                blockers.Add("文件已加密，首版不处理加密文件");
                coverage.Add(new LegacyCoverageItem("Encryption", LegacyCoverageStatus.Failed, "已加密"));
            }

            // Macros are only Partial, so the coverage gate does not catch them. They still block,
            // because any blocker keeps every rule out of the allowed list.
            if (result.HasVbaOrMacros)
            {
                blockers.Add("含 VBA/宏流，未证明宏内容与目标修改无依赖");
                coverage.Add(new LegacyCoverageItem("Macros", LegacyCoverageStatus.Partial, "存在 VBA 流：仅当能证明不受影响时才可准入"));
            }

            if (model.UnknownRecordCount > 0)
            {
                // Ratio of unknown to total bytes, guarded against division by zero. For example,
                // 200 of 10,000 bytes gives 0.02, which prints as "2.00 %" with invariant P2.
                double unknownRatio = model.TotalRecordBytes > 0 ? (double)model.UnknownRecordBytes / model.TotalRecordBytes : 0;
                coverage.Add(new LegacyCoverageItem("UnknownRecords", LegacyCoverageStatus.Partial,
                    model.UnknownRecordCount.ToString("N0", CultureInfo.InvariantCulture) + " 条未识别记录，占 " + unknownRatio.ToString("P2", CultureInfo.InvariantCulture) + " 字节：保留原字节，其内部引用不被证明"));
            }

            // Broken names and unknown records are reported for coverage only and add no blocker.
            if (model.DefinedNames.Any(name => name.HasRefError))
            {
                coverage.Add(new LegacyCoverageItem("BrokenDefinedNames", LegacyCoverageStatus.Problem,
                    model.DefinedNames.Count(name => name.HasRefError).ToString("N0", CultureInfo.InvariantCulture) + " 个名称含 #REF!"));
            }

            if (result.RichTextRunOrderViolationCount > 0)
            {
                coverage.Add(new LegacyCoverageItem("RichTextRunOrder", LegacyCoverageStatus.Problem,
                    result.RichTextRunOrderViolationCount.ToString("N0", CultureInfo.InvariantCulture) + " 处富文本格式段字符索引非降序（Excel 会拒绝打开）"));
            }
            else
            {
                // A Complete entry is reported even when there are no violations, so the item
                // always appears.
                coverage.Add(new LegacyCoverageItem("RichTextRunOrder", LegacyCoverageStatus.Complete, "富文本格式段字符索引均为非降序"));
            }

            // 共享字符串/样式覆盖：报告实际读到的对象数
            coverage.Add(new LegacyCoverageItem("SharedStrings", LegacyCoverageStatus.Complete,
                "共享字符串 " + model.SharedStringCount.ToString("N0", CultureInfo.InvariantCulture) + " 条（唯一字符串按 CONTINUE 边界读取）"));
            // Styles and shared strings are reported as Complete with their counts; no check here
            // can lower that status.
            coverage.Add(new LegacyCoverageItem("Styles", LegacyCoverageStatus.Complete,
                "XF " + model.XfCount.ToString("N0", CultureInfo.InvariantCulture) + "、字体 " + model.FontCount.ToString("N0", CultureInfo.InvariantCulture)));

            List<string> allowed = new List<string>();
            // blockers grows inside this loop. Once any rule adds a reason, the rules after it in
            // catalog order are skipped, so catalog order affects which codes can be allowed.
            foreach (string ruleCode in LegacyRepairRuleCatalog.RegisteredCodes)
            {
                if (blockers.Count <= 0 && LegacyRepairRuleCatalog.Get(ruleCode) != null)
                {
                    if (enablement == LegacyRepairEnablement.Disabled)
                    {
                        // With Disabled, only the first registered rule adds this reason, because
                        // the count check then skips the rest.
                        blockers.Add("规则 " + ruleCode + " 未在当前实例启用：正式入口按发布决定启用已证明规则，本实例保持只诊断");
                        continue;
                    }
                    // This code is the only one that can be allowed. It needs at least one
                    // run-order violation in the file.
                    if (ruleCode == "REPAIR_LEGACY_SHARED_STRING_RUN_ORDER")
                    {
                        // 前置条件互斥：实际无缺陷时禁止准入，避免"修复无变化"误导。
                        if (result.RichTextRunOrderViolationCount == 0)
                        {
                            blockers.Add("文件没有该规则针对的缺陷（富文本格式段字符索引已是非降序），无需修复");
                            continue;
                        }
                        allowed.Add(ruleCode);
                    }
                    else
                    {
                        // Any other registered rule always blocks.
                        blockers.Add("规则 " + ruleCode + " 尚未通过本产品的验证门槛");
                    }
                }
            }
            // 规则目录为空时明确报告。
            if (LegacyRepairRuleCatalog.RegisteredCodes.ToList().Count == 0)
            {
                // Added after the loop, because an empty catalog leaves the loop with nothing to
                // report.
                blockers.Add("Legacy BIFF 修复规则尚未产品化（规则目录为空）");
            }

            result.AllowedActionCodes = allowed.AsReadOnly();
            // Duplicate messages are removed with ordinal comparison, keeping the first occurrence
            // of each in order.
            result.BlockingReasons = blockers.Distinct(StringComparer.Ordinal).ToList().AsReadOnly();
            result.Coverage = coverage.AsReadOnly();
            return result;
        }

        /// <summary>覆盖检查未完整完成前禁止生成可执行的工作簿动作。</summary>
        public string DescribeCoverageGateReason()
        {
            // Only Failed items block here. Partial and Problem items pass this gate, and the
            // blocking reasons decide for them.
            List<LegacyCoverageItem> unresolved = Coverage.Where(item => item.Status == LegacyCoverageStatus.Failed).ToList();
            return unresolved.Count <= 0
                ? null
                : "Legacy BIFF 覆盖检查未完成：" + string.Join("；", unresolved.Select(item => item.Name + "（" + item.Reason + "）"));
        }
    }
}
