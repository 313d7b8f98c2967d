/*
 * Builds a repair plan for a legacy binary workbook that declares at most one action, restoring
 * the run order of shared-string rich text. The action is declared only when the capability
 * evaluation allows its action code and the run-order analysis reports that it can apply. Create
 * takes the content snapshot first, then evaluates capability, then reads the BIFF records,
 * gathers shared strings from every SST record and analyzes them. The planner keeps the outcome of
 * its latest Create in Capability, Analysis and LastError, so callers read those after Create
 * returns.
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
    /// 为遗留二进制 Excel 构造受限修复计划。
    /// 仅当能力合同授权共享字符串富文本格式段顺序修复、且分析可应用时才声明该动作；
    /// 其余情况计划不含动作。
    /// </summary>
    internal sealed class LegacyWorkbookRepairPlanner
    {
        /// <summary>
        /// Passed to LegacyWorkbookRepairCapability.Evaluate on each Create; the parameterless
        /// constructor supplies LegacyRepairEnablement.Disabled.
        /// </summary>
        private readonly LegacyRepairEnablement _enablement;

        public LegacyWorkbookRepairPlanner()
            : this(LegacyRepairEnablement.Disabled)
        {
        }

        /// <summary>
        /// Assigned only in Create's failure branches: unreadable records, analysis blockers, or an
        /// analysis that finds nothing to repair.
        /// </summary>
        internal string LastError { get; private set; } = string.Empty;

        /// <summary>
        /// Replaced on each Create and set back to null when the records cannot be read, so readers
        /// must allow null after Create.
        /// </summary>
        internal LegacyWorkbookRepairCapability Capability { get; private set; }

        /// <summary>
        /// Assigned only when Create reaches the analysis step; otherwise it keeps its earlier
        /// value.
        /// </summary>
        internal LegacySharedStringRunOrderRule.AnalysisResult Analysis { get; private set; }

        public LegacyWorkbookRepairPlanner(LegacyRepairEnablement enablement)
        {
            _enablement = enablement;
        }

        /// <summary>
        /// 为遗留二进制 Excel 构造受限修复计划。记录读取失败、分析存在阻断项或
        /// 未找到可修复的格式段时，不声明任何动作并记录 LastError。
        /// </summary>
        public WorkbookRepairPlan Create(string filePath)
        {
            // Captured before any capability or record check, so the returned plan carries a
            // snapshot even when it declares no action.
            WorkbookContentSnapshot snapshot =
                new LegacyWorkbookContentSnapshotter().Capture(filePath);

            List<WorkbookRepairAction> actions = new List<WorkbookRepairAction>();
            Capability = LegacyWorkbookRepairCapability.Evaluate(filePath, _enablement);
            if (Capability.AllowedActionCodes.Contains(
                "REPAIR_LEGACY_SHARED_STRING_RUN_ORDER",
                StringComparer.Ordinal))
            {
                // Records are read only once the capability allows the action. The compound
                // document output is discarded and only the records are used.
                IReadOnlyList<LegacyBiffLogicalRecord> records =
                    LegacyWorkbookBinaryEditor.ReadRecords(
                        filePath, out LegacyCompoundFileDocument _, out string capabilityError);
                if (records == null)
                {
                    Capability = null;
                    LastError = capabilityError;
                }
                else
                {
                    // Strings from every SST record are flattened in record order into one list,
                    // so the analysis sees them as a single sequence.
                    List<LegacySharedString> sharedStrings = records
                        .Where(item => item.Id == LegacyWorkbookReader.SstId)
                        .SelectMany(item => LegacySharedStringReader.ReadStrings(
                            item, new List<string>()))
                        .ToList();
                    LegacySharedStringRunOrderRule.AnalysisResult analysis =
                        LegacySharedStringRunOrderRule.Analyze(sharedStrings);
                    Analysis = analysis;
                    if (analysis.CanApply)
                    {
                        // Each plan becomes one readable change entry. For example, StringIndex 5,
                        // SiblingIndex 2 and frozen runs (char 0, font 3) and (char 4, font 7)
                        // give "string#5@sibling#2=0:3,4:7". Invariant culture keeps the digits
                        // the same under any machine locale.
                        List<string> representativeChanges = analysis.Plans
                            .Select(plan => "string#"
                                + plan.StringIndex.ToString(CultureInfo.InvariantCulture)
                                + "@sibling#"
                                + plan.SiblingIndex.ToString(CultureInfo.InvariantCulture)
                                + "="
                                + string.Join(",", plan.FrozenRuns.Select(run =>
                                    run.CharIndex.ToString(CultureInfo.InvariantCulture)
                                    + ":" + run.FontIndex.ToString(CultureInfo.InvariantCulture))))
                            .ToList();
                        // 低风险：索引与长度的等长字段改写，不改文本、公式、样式或打印设置。
                        actions.Add(new WorkbookRepairAction(
                            "REPAIR_LEGACY_SHARED_STRING_RUN_ORDER",
                            "恢复共享字符串富文本格式段顺序",
                            "把字符索引非降序的富文本格式段恢复为同型完好字符串的格式段（等长字段修正，不改变文本、公式、样式与打印设置）。",
                            WorkbookRepairRiskLevel.LowRisk,
                            new[] { "Workbook" },
                            representativeChanges,
                            changesVisibleContent: true,
                            changesFormulaResults: true));
                    }
                    else if (analysis.Blockers.Count > 0)
                    {
                        LastError = string.Join("；", analysis.Blockers);
                    }
                    else
                    {
                        // Reached when the capability allowed the action but the analysis has
                        // neither applicable plans nor blockers; the plan then declares no action.
                        LastError = "分析未找到可修复的富文本格式段（与诊断结果不一致），已阻断该规则。";
                    }
                }
            }

            // The path is made absolute. The actions list is empty in every branch except
            // CanApply.
            return new WorkbookRepairPlan(
                Path.GetFullPath(filePath),
                snapshot,
                actions,
                WorkbookFormatKind.LegacyBinary);
        }

        /// <summary>
        /// 模型中潜伏的结构缺陷：会让 Excel 拒绝打开、或使公式/链接引用错位。
        /// </summary>
        private static bool HasLegacyStructureDefects(LegacyWorkbookModel model)
        {
            // FORMULA records whose data is at least 14 bytes and whose byte 6 is 1 or 2. The
            // three tests here are the same predicates that BuildLegacyStructureDescription
            // counts, so detection and description agree.
            if (model.Records.Any(record =>
                record.Id == LegacyWorkbookReader.FormulaId && record.Data.Length >= 14
                && (record.Data[6] == 1 || record.Data[6] == 2)))
            {
                return true;
            }

            // Flags an extern-sheet entry whose first or last sheet index is 0xFFFE or above.
            if (model.ExternSheetEntries.Any(entry =>
                entry.FirstSheetIndex >= 0xFFFE || entry.LastSheetIndex >= 0xFFFE))
            {
                return true;
            }

            // Flags a MULBLANK record whose data length, less 6, is even but not a multiple of 6.
            // For example, 8 bytes leaves 2 and is flagged, 10 leaves 4 and is flagged, and 12
            // leaves 6 and passes.
            if (model.Records.Any(record =>
                record.Id == LegacyWorkbookReader.MulBlankId
                && record.Data.Length >= 8
                && (record.Data.Length - 6) % 2 == 0
                && (record.Data.Length - 6) % 6 != 0))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Lists only the defect kinds whose count is above zero, joined with a full-width
        /// semicolon. With no defects it still returns the fixed prefix and suffix around an empty
        /// list.
        /// </summary>
        private static string BuildLegacyStructureDescription(LegacyWorkbookModel model)
        {
            List<string> defects = new List<string>();
            int missingStrings = model.Records.Count(record =>
                record.Id == LegacyWorkbookReader.FormulaId && record.Data.Length >= 14
                && (record.Data[6] == 1 || record.Data[6] == 2));
            if (missingStrings > 0)
            {
                defects.Add(missingStrings + " 个公式的字符串缓存缺少对应 STRING 记录（将重置其缓存值，公式文本与重算结果不变）");
            }

            int badExternSheet = model.ExternSheetEntries.Count(entry =>
                entry.FirstSheetIndex >= 0xFFFE || entry.LastSheetIndex >= 0xFFFE);
            if (badExternSheet > 0)
            {
                defects.Add(badExternSheet + " 个外部引用条目包含非法工作表索引（将重写为内部引用并夹紧索引）");
            }

            int badMulBlanks = model.Records.Count(record =>
                record.Id == LegacyWorkbookReader.MulBlankId
                && record.Data.Length >= 8
                && (record.Data.Length - 6) % 2 == 0
                && (record.Data.Length - 6) % 6 != 0);
            if (badMulBlanks > 0)
            {
                defects.Add(badMulBlanks + " 个 MULBLANK 记录使用非标准条目长度（将按标准布局重写）");
            }

            return "检测到遗留二进制工作簿的结构缺陷："
                + string.Join("；", defects)
                + "。规范化后 Microsoft Excel 更有可能直接打开该文件。";
        }

        /// <summary>
        /// 判断复合文档是否包含 VBA 工程流。
        /// </summary>
        private static bool HasVbaProject(string filePath)
        {
            // A file that cannot be opened as a compound document is reported as having no VBA
            // project, not as a failure.
            if (!LegacyCompoundFileReader.TryOpen(filePath, out LegacyCompoundFileDocument document, out _))
            {
                return false;
            }

            return document.FindStream("_VBA_PROJECT_CUR") != null;
        }

        /// <summary>
        /// 打开复合文档并读取 Workbook/Book 流的模型；任一步失败时返回 null。
        /// </summary>
        internal static LegacyWorkbookModel OpenModel(string filePath)
        {
            if (!LegacyCompoundFileReader.TryOpen(filePath, out LegacyCompoundFileDocument document, out _))
            {
                return null;
            }

            // Prefers the Workbook stream and falls back to Book.
            CompoundStreamInfo stream = document.FindStream("Workbook") ?? document.FindStream("Book");
            if (stream == null)
            {
                return null;
            }

            byte[] bytes = document.ReadStream(stream);
            if (bytes == null)
            {
                return null;
            }

            // Reader diagnostics go into a local list and are dropped, so callers get only the
            // returned model.
            List<string> diagnostics = new List<string>();
            return LegacyWorkbookReader.Read(bytes, diagnostics);
        }
    }
}
