/*
 * Compares a legacy binary workbook before and after repair and returns the reasons the repaired
 * file must not be published; an empty list means no undeclared change was found. Verify first
 * turns each plan action's frozen contract into allowed-change entries and frozen rich-run values,
 * then captures a snapshot of each file. A fixed series of checks then writes into one shared
 * violations list: streams, raw records, sheets, names, styles, shared strings, SST bytes, cells,
 * layout, objects and postconditions. Each check consults the declarations through IsDeclared or
 * IsFieldDeclared, and several cap their own messages. Order matters because VerifyRecords runs
 * its record-order check only while the list is still empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace TalveVia.Application.ExcelTools
{
    /// <summary>
    /// 旧式二进制工作簿保真验证器。
    /// 以修复前工作簿为基线，依据修复计划/契约声明的允许变化逐项比对
    /// 原始 BIFF 记录、共享字符串、工作表布局、对象与名称，
    /// 任何未声明的结构变化都会登记为 violation 并拒绝发布。
    /// </summary>
    internal static class LegacyWorkbookFidelityValidator
    {
        /// <summary>
        /// Returns an empty list immediately when the plan is null or not a legacy binary plan, so
        /// such plans pass without any comparison. Otherwise problems with the files or contracts
        /// end the run early. Format problems are added but the checks continue.
        /// </summary>
        public static IReadOnlyList<string> Verify(string beforePath, string afterPath, TalveVia.Domain.ExcelTools.WorkbookRepairPlan plan, IReadOnlyList<TalveVia.Domain.ExcelTools.RepairChangeContract> contracts)
        {
            var violations = new List<string>();
            if (plan == null || plan.Format != TalveVia.Domain.ExcelTools.WorkbookFormatKind.LegacyBinary) return violations.AsReadOnly();
            // An empty path, a null path and a path that does not exist are all treated the same
            // way: one message, and no snapshots are taken.
            if (string.IsNullOrEmpty(beforePath) || string.IsNullOrEmpty(afterPath) || !File.Exists(beforePath) || !File.Exists(afterPath))
            {
                violations.Add("LEGACY: 修复前/后文件缺失，无法执行保真验证。");
                return violations.AsReadOnly();
            }
            List<LegacyRepairRuleCatalog.LegacyAllowedChange> declared;
            List<KeyValuePair<string, string>> frozenValues;
            // The list is still empty at this point, so a non-zero count afterwards means only
            // contract or declaration problems. Those stop the run before either file is parsed.
            declared = CollectDeclarations(plan, contracts, beforePath, violations, out frozenValues);
            if (violations.Count > 0) return violations.AsReadOnly();
            LegacyWorkbookFidelitySnapshot before = LegacyWorkbookFidelitySnapshot.Capture(beforePath);
            LegacyWorkbookFidelitySnapshot after = LegacyWorkbookFidelitySnapshot.Capture(afterPath);
            // A BiffVersion of 0 is treated as a stream that could not be read. No further
            // comparison is attempted because every later check depends on parsed content.
            if (before.BiffVersion == 0 || after.BiffVersion == 0)
            {
                violations.Add("LEGACY: 修复前或修复后的工作簿流无法解析（BIFF 版本识别失败）。");
                return violations.AsReadOnly();
            }
            // A version or encryption mismatch is recorded but does not stop the run, so the
            // detailed checks below still add their own findings.
            if (before.BiffVersion != after.BiffVersion) violations.Add("LEGACY/结构: BIFF 版本由 " + before.BiffVersion.ToString(CultureInfo.InvariantCulture) + " 变为 " + after.BiffVersion.ToString(CultureInfo.InvariantCulture) + "。");
            if (before.IsEncrypted != after.IsEncrypted) violations.Add("LEGACY/结构: 加密状态发生变化。");
            // These checks share one list. VerifyRecords skips its order comparison if anything
            // was added before it, so moving a check above or below it changes which messages
            // appear.
            VerifyCoverage(before, declared, violations);
            VerifyStreams(before, after, declared, violations);
            VerifyRecords(before, after, declared, violations);
            VerifySheets(before, after, declared, violations);
            VerifyNames(before, after, declared, violations);
            VerifyStyles(before, after, declared, violations);
            VerifyStrings(before, after, declared, frozenValues, violations);
            VerifySharedStringByteConfinement(before, after, frozenValues, violations);
            VerifyCells(before, after, declared, violations);
            VerifyLayout(before, after, declared, violations);
            VerifyObjects(before, after, declared, violations);
            VerifyPostconditions(after, declared, violations);
            return violations.AsReadOnly();
        }

        /// <summary>
        /// Each plan action must pass five gates in turn: it has a catalog rule, it has a contract
        /// with the same action code (the first match is used), the rule versions are equal, any
        /// input hash it carries matches the before file, and its WriteSet names the Workbook
        /// stream. An action that fails a gate adds one message and contributes nothing, but the
        /// remaining actions are still processed. ExpectedTransform entries become frozen values or
        /// parsed changes depending on their key prefix.
        /// </summary>
        private static List<LegacyRepairRuleCatalog.LegacyAllowedChange> CollectDeclarations(TalveVia.Domain.ExcelTools.WorkbookRepairPlan plan, IReadOnlyList<TalveVia.Domain.ExcelTools.RepairChangeContract> contracts, string beforePath, IList<string> violations, out List<KeyValuePair<string, string>> frozenValues)
        {
            frozenValues = new List<KeyValuePair<string, string>>();
            var result = new List<LegacyRepairRuleCatalog.LegacyAllowedChange>();
            // With no actions, both lists stay empty and the file is not read. Later, an empty
            // declaration list makes any change to the Workbook stream a violation.
            if (plan.Actions.Count == 0) return result;
            // The hash of the whole before file is computed once and compared against every
            // contract's binding.
            string beforeSha = LegacyWorkbookFidelitySnapshot.ComputeSha256(File.ReadAllBytes(beforePath));
            foreach (var action in plan.Actions)
            {
                var rule = LegacyRepairRuleCatalog.Get(action.Code);
                if (rule == null)
                {
                    violations.Add("LEGACY/契约: 动作 " + action.Code + " 没有登记允许变化契约，拒绝发布。");
                    continue;
                }
                // A null contracts list makes every action fail this gate.
                var contract = contracts == null ? null : contracts.FirstOrDefault(item => string.Equals(item.ActionCode, action.Code, StringComparison.Ordinal));
                if (contract == null)
                {
                    violations.Add("LEGACY/契约: 动作 " + action.Code + " 缺少冻结契约（执行前未冻结或契约丢失），拒绝发布。");
                    continue;
                }
                if (!string.Equals(contract.RuleVersion, rule.Version, StringComparison.Ordinal))
                {
                    violations.Add("LEGACY/契约: 动作 " + action.Code + " 的契约规则版本 " + contract.RuleVersion + " 与当前规则版本 " + rule.Version + " 不一致，拒绝发布。");
                    continue;
                }
                // An empty InputSha256 means the contract is not bound to an input, and the hash
                // check is skipped. The comparison ignores case so that upper- and lower-case hex
                // both match.
                if (!string.IsNullOrEmpty(contract.InputSha256) && !string.Equals(contract.InputSha256, beforeSha, StringComparison.OrdinalIgnoreCase))
                {
                    violations.Add("LEGACY/契约: 动作 " + action.Code + " 的契约绑定输入哈希与当前源文件不一致，拒绝发布。");
                    continue;
                }
                if (!contract.WriteSet.Contains("Workbook", StringComparer.OrdinalIgnoreCase))
                {
                    violations.Add("LEGACY/契约: 动作 " + action.Code + " 的契约未授权写出 Workbook 流，拒绝发布。");
                    continue;
                }
                foreach (var entry in contract.ExpectedTransform)
                {
                    // Values under "legacy-values:" keys are kept as raw strings paired with the
                    // action code. VerifyStrings and VerifySharedStringByteConfinement parse them
                    // later. Keys with neither prefix are ignored.
                    if (entry.Key.StartsWith("legacy-values:", StringComparison.Ordinal))
                    {
                        frozenValues.Add(new KeyValuePair<string, string>(action.Code, entry.Value));
                        continue;
                    }
                    if (!entry.Key.StartsWith("legacy-change:", StringComparison.Ordinal)) continue;
                    LegacyRepairRuleCatalog.LegacyAllowedChange change;
                    change = LegacyRepairRuleCatalog.Parse(entry.Value);
                    if (change == null)
                    {
                        violations.Add("LEGACY/契约: 动作 " + action.Code + " 的允许变化条目无法解析：" + entry.Value);
                        continue;
                    }
                    result.Add(change);
                }
            }
            return result;
        }

        /// <summary>
        /// Matches on record id and field only and ignores any Target. One such declaration
        /// therefore covers every record with that id.
        /// </summary>
        private static bool IsFieldDeclared(IReadOnlyList<LegacyRepairRuleCatalog.LegacyAllowedChange> declared, ushort recordId, string field)
        {
            return declared.Any(change => change.RecordId == recordId && string.Equals(change.Field, field, StringComparison.Ordinal));
        }

        /// <summary>
        /// A change with an empty Target matches any target. Otherwise the Target is a
        /// '|'-separated list of exact ordinal matches, and a null target is compared as "".
        /// Example: the Target "string#3|string#5" matches "string#5" but not "string#35".
        /// </summary>
        private static bool IsDeclared(IReadOnlyList<LegacyRepairRuleCatalog.LegacyAllowedChange> declared, ushort recordId, string field, string target)
        {
            foreach (var change in declared)
            {
                if (change.RecordId != recordId || !string.Equals(change.Field, field, StringComparison.Ordinal)) continue;
                if (!string.IsNullOrEmpty(change.Target) && !change.Target.Split('|').Contains(target ?? string.Empty, StringComparer.Ordinal)) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only the before snapshot's coverage is checked, and declarations cannot excuse a failed
        /// entry. Each entry marked Failed adds one message.
        /// </summary>
        private static void VerifyCoverage(LegacyWorkbookFidelitySnapshot before, IReadOnlyList<LegacyRepairRuleCatalog.LegacyAllowedChange> declared, IList<string> violations)
        {
            foreach (var entry in before.Coverage.Where(entry => entry.Status == LegacyCoverageStatus.Failed))
            {
                violations.Add("LEGACY/覆盖: " + entry.Name + " 未能完成检查（" + entry.Reason + "），不允许基于未检查内容发布。");
            }
        }

        /// <summary>
        /// Streams are matched by name without regard to case, and missing and added streams are
        /// always reported. When a stream's hash differs, the Workbook or Book stream is accepted
        /// if at least one change is declared, and the record-level checks handle it. Any other
        /// stream that differs is always a violation.
        /// </summary>
        private static void VerifyStreams(LegacyWorkbookFidelitySnapshot before, LegacyWorkbookFidelitySnapshot after, IReadOnlyList<LegacyRepairRuleCatalog.LegacyAllowedChange> declared, IList<string> violations)
        {
            var beforeMap = before.Streams.ToDictionary(item => item.Name, item => item, StringComparer.OrdinalIgnoreCase);
            var afterMap = after.Streams.ToDictionary(item => item.Name, item => item, StringComparer.OrdinalIgnoreCase);
            foreach (var name in beforeMap.Keys)
            {
                if (!afterMap.ContainsKey(name)) violations.Add("LEGACY/流: 流 " + name + " 在修复结果中缺失。");
            }
            foreach (var name in afterMap.Keys)
            {
                if (!beforeMap.ContainsKey(name)) violations.Add("LEGACY/流: 修复结果新增了流 " + name + "。");
            }
            foreach (var pair in beforeMap)
            {
                LegacyStreamFingerprint afterPair;
                // Streams that are missing were already reported in the loops above, and streams
                // with the same hash need nothing more.
                if (!afterMap.TryGetValue(pair.Key, out afterPair) || string.Equals(pair.Value.Sha256, afterPair.Sha256, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(pair.Key, "Workbook", StringComparison.OrdinalIgnoreCase) || string.Equals(pair.Key, "Book", StringComparison.OrdinalIgnoreCase))
                {
                    // Workbook 流的整体哈希不同是预期现象（续接分块重新分配、字段替换），由记录级比对承担。
                    if (declared.Count == 0) violations.Add("LEGACY/流: 流 " + pair.Key + " 发生变化，但所选动作未声明任何允许变化。");
                }
                else
                {
                    violations.Add("LEGACY/流: 非写出集的流 " + pair.Key + " 内容发生变化（未声明修改）。");
                }
            }
        }

        /// <summary>
        /// Records are matched by Identity. Duplicate identities make ToDictionary throw instead of
        /// adding a message. A payload length change and a change in CONTINUE count are always
        /// violations, whatever is declared. A payload hash change is accepted only when the field
        /// that FieldOf gives for the record's kind is declared for its record id.
        /// </summary>
        private static void VerifyRecords(LegacyWorkbookFidelitySnapshot before, LegacyWorkbookFidelitySnapshot after, IReadOnlyList<LegacyRepairRuleCatalog.LegacyAllowedChange> declared, IList<string> violations)
        {
            var beforeMap = before.Records.ToDictionary(item => item.Identity, item => item, StringComparer.Ordinal);
            var afterMap = after.Records.ToDictionary(item => item.Identity, item => item, StringComparer.Ordinal);
            foreach (var pair in beforeMap)
            {
                LegacyRecordFingerprint afterRecord;
                if (!afterMap.TryGetValue(pair.Key, out afterRecord))
                {
                    // A removed record needs a "record-remove" declaration targeting its identity.
                    // An inserted record, checked in the afterMap loop below, likewise needs "record-insert".
                    if (!IsDeclared(declared, pair.Value.RecordId, "record-remove", pair.Value.Identity))
                    {
                        violations.Add("LEGACY/记录: 原始记录 " + pair.Value.Identity + "（流偏移 " + pair.Value.StreamOffset.ToString(CultureInfo.InvariantCulture) + "，" + pair.Value.Kind + "）在修复结果中缺失。");
                    }
                    continue;
                }
                // Length is compared before the hash so that a resized record gets one message,
                // not two.
                if (pair.Value.PayloadLength != afterRecord.PayloadLength)
                {
                    violations.Add("LEGACY/记录: " + pair.Value.Identity + " 长度由 " + pair.Value.PayloadLength.ToString(CultureInfo.InvariantCulture) + " 变为 " + afterRecord.PayloadLength.ToString(CultureInfo.InvariantCulture) + "（长度变化必须建立显式重定位表，本版本不允许）。");
                    continue;
                }
                if (pair.Value.ContinuationCount != afterRecord.ContinuationCount)
                {
                    violations.Add("LEGACY/记录: " + pair.Value.Identity + " 的 CONTINUE 子记录数由 " + pair.Value.ContinuationCount.ToString(CultureInfo.InvariantCulture) + " 变为 " + afterRecord.ContinuationCount.ToString(CultureInfo.InvariantCulture) + "（续接分块变化）。");
                    continue;
                }
                // Because IsFieldDeclared ignores Target, declaring the field for one record of an
                // id allows hash changes in every record of that id.
                if (!string.Equals(pair.Value.PayloadSha256, afterRecord.PayloadSha256, StringComparison.OrdinalIgnoreCase))
                {
                    if (!IsFieldDeclared(declared, pair.Value.RecordId, FieldOf(pair.Value.Kind)))
                    {
                        // Records without a Location get a shorter message that names only the
                        // kind.
                        string location = !string.IsNullOrEmpty(pair.Value.Location) ? "（" + pair.Value.Location + "，" + pair.Value.Kind + " 值/语义字节变化）" : "，" + pair.Value.Kind;
                        violations.Add("LEGACY/记录: " + pair.Value.Identity + "（流偏移 " + pair.Value.StreamOffset.ToString(CultureInfo.InvariantCulture) + location + "）负载发生变化，但没有对应的允许变化声明。");
                    }
                }
            }
            // Identities that exist only in the repaired file are insertions, and each needs a
            // "record-insert" declaration whose target covers that identity.
            foreach (var key in afterMap.Keys)
            {
                if (beforeMap.ContainsKey(key)) continue;
                LegacyRecordFingerprint inserted = afterMap[key];
                if (!IsDeclared(declared, inserted.RecordId, "record-insert", key))
                {
                    violations.Add("LEGACY/记录: 修复结果新增了原始记录 " + key + "（流偏移 " + inserted.StreamOffset.ToString(CultureInfo.InvariantCulture) + "，" + inserted.Kind + "）。");
                }
            }
            // This runs only when the record counts match and no check so far has added anything.
            // It compares identity and stream offset position by position and reports the first
            // mismatch only. Example: if the records at positions 2 and 3 swapped places, one
            // message names position 2's offset.
            if (before.Records.Count == after.Records.Count && violations.Count == 0)
            {
                // 记录插入/删除会改变父流哈希与长度；这里只比较等长场景下的顺序一致性。
                for (int index = 0; index < before.Records.Count && index < after.Records.Count; index++)
                {
                    if (!string.Equals(before.Records[index].Identity, after.Records[index].Identity, StringComparison.Ordinal) || before.Records[index].StreamOffset != after.Records[index].StreamOffset)
                    {
                        violations.Add("LEGACY/记录: 记录顺序在偏移 " + before.Records[index].StreamOffset.ToString(CultureInfo.InvariantCulture) + " 处发生变化（原 " + before.Records[index].Identity + "，新 " + after.Records[index].Identity + "）。");
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Maps a record kind to the declaration field that excuses a payload change. For example,
        /// a kind starting with "layout" maps to "layout.record", and one starting with "cell-"
        /// maps to "cell.value". An unmatched kind is returned unchanged. "sst" maps only to the
        /// charIndex field, so a fontIndex declaration alone does not excuse an SST payload hash
        /// change here.
        /// </summary>
        private static string FieldOf(string kind)
        {
            switch (kind)
            {
                case "sst": return "sst.richRun.charIndex";
                case "name": return "name.definition";
                case "font":
                case "xf":
                case "format":
                case "style":
                    return "style.definition";
                case "formula": return "cell.formula";
                default:
                    if (kind.StartsWith("layout", StringComparison.Ordinal)) return "layout.record";
                    if (kind.StartsWith("cell-", StringComparison.Ordinal)) return "cell.value";
                    return kind;
            }
        }

        /// <summary>
        /// Declarations are not consulted. Sheets are paired by position, not by name. A count
        /// mismatch returns at once, because pairing by position would be meaningless. Otherwise
        /// name, type, hidden state and substream offset must all be identical.
        /// </summary>
        private static void VerifySheets(LegacyWorkbookFidelitySnapshot before, LegacyWorkbookFidelitySnapshot after, IReadOnlyList<LegacyRepairRuleCatalog.LegacyAllowedChange> declared, IList<string> violations)
        {
            if (before.Sheets.Count != after.Sheets.Count)
            {
                violations.Add("LEGACY/结构: 工作表数量由 " + before.Sheets.Count.ToString(CultureInfo.InvariantCulture) + " 变为 " + after.Sheets.Count.ToString(CultureInfo.InvariantCulture) + "。");
                return;
            }
            for (int index = 0; index < before.Sheets.Count; index++)
            {
                var left = before.Sheets[index];
                var right = after.Sheets[index];
                if (!string.Equals(left.Name, right.Name, StringComparison.Ordinal)) violations.Add("LEGACY/结构: 工作表 #" + index.ToString(CultureInfo.InvariantCulture) + " 名称变化（" + left.Name + " → " + right.Name + "）。");
                if (left.Type != right.Type) violations.Add("LEGACY/结构: 工作表 " + left.Name + " 类型变化。");
                if (left.HiddenState != right.HiddenState) violations.Add("LEGACY/结构: 工作表 " + left.Name + " 可见性变化。");
                if (left.StreamOffset != right.StreamOffset) violations.Add("LEGACY/结构: 工作表 " + left.Name + " 子流偏移变化（" + left.StreamOffset.ToString(CultureInfo.InvariantCulture) + " → " + right.StreamOffset.ToString(CultureInfo.InvariantCulture) + "）。");
            }
        }

        /// <summary>
        /// A count mismatch is reported, but the names they have in common are still compared by
        /// position. A change in the name text or in its formula hash is accepted only with a
        /// name.definition declaration on the name record id whose target is "name#" plus the
        /// position, such as "name#0".
        /// </summary>
        private static void VerifyNames(LegacyWorkbookFidelitySnapshot before, LegacyWorkbookFidelitySnapshot after, IReadOnlyList<LegacyRepairRuleCatalog.LegacyAllowedChange> declared, IList<string> violations)
        {
            if (before.Names.Count != after.Names.Count) violations.Add("LEGACY/名称: 定义名称数量由 " + before.Names.Count.ToString(CultureInfo.InvariantCulture) + " 变为 " + after.Names.Count.ToString(CultureInfo.InvariantCulture) + "。");
            int limit = Math.Min(before.Names.Count, after.Names.Count);
            for (int index = 0; index < limit; index++)
            {
                var left = before.Names[index];
                var right = after.Names[index];
                if (!string.Equals(left.Name, right.Name, StringComparison.Ordinal) && !IsDeclared(declared, LegacyWorkbookReader.NameId, "name.definition", "name#" + index.ToString(CultureInfo.InvariantCulture))) violations.Add("LEGACY/名称: 名称 #" + index.ToString(CultureInfo.InvariantCulture) + " 由 “" + left.Name + "” 变为 “" + right.Name + "”（未声明）。");
                if (!string.Equals(left.FormulaSha256, right.FormulaSha256, StringComparison.OrdinalIgnoreCase) && !IsDeclared(declared, LegacyWorkbookReader.NameId, "name.definition", "name#" + index.ToString(CultureInfo.InvariantCulture))) violations.Add("LEGACY/名称: 名称 “" + left.Name + "” 的定义公式字节变化（未声明）。");
            }
        }

        /// <summary>
        /// Style entries are keyed by kind, substream index and stream offset, such as "xf@0@512",
        /// and that same key is the declaration target. A style missing from the repaired file is
        /// never accepted. Styles present only in the repaired file are not reported by this
        /// method.
        /// </summary>
        private static void VerifyStyles(LegacyWorkbookFidelitySnapshot before, LegacyWorkbookFidelitySnapshot after, IReadOnlyList<LegacyRepairRuleCatalog.LegacyAllowedChange> declared, IList<string> violations)
        {
            var beforeMap = before.Styles.ToDictionary(item => item.Kind + "@" + item.SubstreamIndex.ToString(CultureInfo.InvariantCulture) + "@" + item.StreamOffset.ToString(CultureInfo.InvariantCulture), item => item, StringComparer.Ordinal);
            var afterMap = after.Styles.ToDictionary(item => item.Kind + "@" + item.SubstreamIndex.ToString(CultureInfo.InvariantCulture) + "@" + item.StreamOffset.ToString(CultureInfo.InvariantCulture), item => item, StringComparer.Ordinal);
            foreach (var pair in beforeMap)
            {
                LegacyStyleFingerprint afterStyle;
                if (!afterMap.TryGetValue(pair.Key, out afterStyle))
                {
                    violations.Add("LEGACY/样式: " + pair.Value.Kind + " 记录（流偏移 " + pair.Value.StreamOffset.ToString(CultureInfo.InvariantCulture) + "）缺失。");
                    continue;
                }
                if (!string.Equals(pair.Value.RawSha256, afterStyle.RawSha256, StringComparison.OrdinalIgnoreCase))
                {
                    if (!IsDeclared(declared, RecordIdOf(pair.Value.Kind), "style.definition", pair.Key)) violations.Add("LEGACY/样式: " + pair.Value.Kind + " 记录（流偏移 " + pair.Value.StreamOffset.ToString(CultureInfo.InvariantCulture) + "）内容变化：" + pair.Value.Descriptor + " → " + afterStyle.Descriptor + "（未声明）。");
                }
            }
        }

        /// <summary>
        /// Gives the record id used to match style.definition declarations. A kind not listed gets
        /// 0, which only matches a declaration whose RecordId is 0.
        /// </summary>
        private static ushort RecordIdOf(string kind)
        {
            switch (kind)
            {
                case "xf": return LegacyWorkbookReader.XfId;
                case "font": return LegacyWorkbookReader.FontId;
                case "format": return 0x041E;
                case "style": return LegacyWorkbookReader.StyleRecordId;
                default: return 0;
            }
        }

        /// <summary>
        /// Strings are compared by position up to the shorter count. A change in text hash,
        /// character count or extended-data length is always a violation. Rich-run changes go
        /// through two separate gates: the frozen-value check, when a frozen value exists for the
        /// string, and a declaration check on "string#" plus the index.
        /// </summary>
        private static void VerifyStrings(LegacyWorkbookFidelitySnapshot before, LegacyWorkbookFidelitySnapshot after, IReadOnlyList<LegacyRepairRuleCatalog.LegacyAllowedChange> declared, IList<KeyValuePair<string, string>> frozenValues, IList<string> violations)
        {
            if (before.Strings.Count != after.Strings.Count) violations.Add("LEGACY/共享字符串: 唯一字符串数量由 " + before.Strings.Count.ToString(CultureInfo.InvariantCulture) + " 变为 " + after.Strings.Count.ToString(CultureInfo.InvariantCulture) + "。");
            int limit = Math.Min(before.Strings.Count, after.Strings.Count);
            for (int index = 0; index < limit; index++)
            {
                var left = before.Strings[index];
                var right = after.Strings[index];
                if (!string.Equals(left.TextSha256, right.TextSha256, StringComparison.OrdinalIgnoreCase))
                {
                    violations.Add("LEGACY/共享字符串: 字符串 #" + index.ToString(CultureInfo.InvariantCulture) + " 的文本内容发生变化（单元格索引不变也不能掩盖文本变化）。");
                }
                if (left.CharCount != right.CharCount || left.ExtendedLength != right.ExtendedLength)
                {
                    violations.Add("LEGACY/共享字符串: 字符串 #" + index.ToString(CultureInfo.InvariantCulture) + " 的字符数或扩展数据长度变化。");
                }
                string target = "string#" + index.ToString(CultureInfo.InvariantCulture);
                // Each frozen value's string index is read from character 7 up to the first '@'.
                // When nothing matches, FirstOrDefault yields a pair whose Value is null, and the
                // frozen branch is skipped.
                var frozen = frozenValues.FirstOrDefault(item => "string#" + item.Value.Substring(7, item.Value.IndexOf('@') - 7) == target);
                if (!string.Equals(left.Runs, right.Runs, StringComparison.Ordinal) && !string.IsNullOrEmpty(frozen.Value))
                {
                    int targetIndex;
                    int siblingIndex;
                    List<KeyValuePair<int, int>> frozenRuns;
                    // On a parse failure, continue also skips the declaration check below for this
                    // string, so only this message is added for it.
                    if (!LegacyRepairRuleCatalog.TryParseFrozenValues(frozen.Value, out targetIndex, out siblingIndex, out frozenRuns)) { violations.Add("LEGACY/契约: 冻结值无法解析：" + frozen.Value); continue; }
                    // Runs are stored as "char:font" pairs joined by commas, such as "0:1,5:2".
                    // Each pair is split into its two parts for comparison.
                    var written = right.Runs.Split(',').Select(item => item.Split(':')).ToList();
                    // A run-count mismatch likewise skips the sibling and declaration checks for
                    // this string.
                    if (written.Count != frozenRuns.Count) { violations.Add("LEGACY/共享字符串: 字符串 #" + index.ToString(CultureInfo.InvariantCulture) + " 的格式段数量与冻结值不一致。"); continue; }
                    for (int runIndex = 0; runIndex < frozenRuns.Count; runIndex++)
                    {
                        // Written values are compared as text against the frozen numbers in
                        // invariant decimal. For example, "5" matches 5, but "05" would not.
                        if (written[runIndex][0] != frozenRuns[runIndex].Key.ToString(CultureInfo.InvariantCulture) || written[runIndex][1] != frozenRuns[runIndex].Value.ToString(CultureInfo.InvariantCulture))
                        {
                            violations.Add("LEGACY/共享字符串: 字符串 #" + index.ToString(CultureInfo.InvariantCulture) + " 第 " + runIndex.ToString(CultureInfo.InvariantCulture) + " 段写入值与冻结值不一致（得到 " + string.Join(":", written[runIndex]) + "，冻结为 " + frozenRuns[runIndex].Key.ToString(CultureInfo.InvariantCulture) + ":" + frozenRuns[runIndex].Value.ToString(CultureInfo.InvariantCulture) + "）。");
                            // Only the first mismatching run is reported. The sibling check below
                            // still runs.
                            break;
                        }
                    }
                    // The sibling must be a valid index into the before strings. Otherwise the
                    // else branch reports it.
                    if (siblingIndex >= 0 && siblingIndex < before.Strings.Count)
                    {
                        var reference = before.Strings[siblingIndex];
                        // The reference string in the before file must be rich text, have the same
                        // character count as the repaired target, have as many runs as the frozen
                        // list, and have character indexes that never decrease.
                        if (!(reference.HasRichText && reference.CharCount == right.CharCount && reference.RunCount == frozenRuns.Count && IsNonDecreasing(reference.Runs))) violations.Add("LEGACY/共享字符串: 冻结值声明的参考串 #" + siblingIndex.ToString(CultureInfo.InvariantCulture) + " 在修复前不满足同型完好条件。");
                    }
                    else violations.Add("LEGACY/共享字符串: 冻结值声明的参考串索引无效（" + siblingIndex.ToString(CultureInfo.InvariantCulture) + "）。");
                }
                // This runs even when the frozen runs matched exactly, so a frozen repair still
                // needs a charIndex or fontIndex declaration targeting this string.
                if (!string.Equals(left.Runs, right.Runs, StringComparison.Ordinal))
                {
                    string runDelta = IsDeclared(declared, LegacyWorkbookReader.SstId, "sst.richRun.charIndex", target) || IsDeclared(declared, LegacyWorkbookReader.SstId, "sst.richRun.fontIndex", target)
                        ? string.Empty
                        : "（" + Describe(left.Runs) + " → " + Describe(right.Runs) + "），没有对应的允许变化声明";
                    if (!string.IsNullOrEmpty(runDelta)) violations.Add("LEGACY/共享字符串: 字符串 #" + index.ToString(CultureInfo.InvariantCulture) + " 的富文本格式段变化" + runDelta + "。");
                }
            }
        }

        /// <summary>
        /// 将共享字符串负载的二进制比对限定为冻结计划写入的格式段字节域：
        /// 任何其它字节的变化（文本字符、长度、扩展数据）都不能赦免。
        /// </summary>
        private static void VerifySharedStringByteConfinement(LegacyWorkbookFidelitySnapshot before, LegacyWorkbookFidelitySnapshot after, IList<KeyValuePair<string, string>> frozenValues, IList<string> violations)
        {
            // Nothing is confined when the contracts carried no frozen values. In that case the
            // SST bytes are covered only by the record and string checks.
            if (frozenValues == null || frozenValues.Count == 0) return;
            var beforeSegments = before.SstSegments;
            var afterSegments = after.SstSegments;
            // Positional byte comparison needs matching segment lists, so a different segment
            // count stops this check.
            if (beforeSegments.Count != afterSegments.Count) { violations.Add("LEGACY/字节限定: SST 负载段数量由 " + beforeSegments.Count.ToString(CultureInfo.InvariantCulture) + " 变为 " + afterSegments.Count.ToString(CultureInfo.InvariantCulture) + "。"); return; }
            var allowed = new HashSet<string>(StringComparer.Ordinal);
            var expected = new Dictionary<string, byte>(StringComparer.Ordinal);
            // The repaired SST records are rebuilt from their segments. A segment with index 0
            // starts a record, and later segments with the same record offset are added as
            // continuations in index order.
            var afterRecords = new List<LegacyBiffLogicalRecord>();
            foreach (var segment in afterSegments.Where(item => item.SegmentIndex == 0))
            {
                var record = new LegacyBiffLogicalRecord(LegacyWorkbookReader.SstId, segment.Payload, segment.RecordStreamOffset);
                foreach (var continuation in afterSegments.Where(item => item.RecordStreamOffset == segment.RecordStreamOffset && item.SegmentIndex > 0).OrderBy(item => item.SegmentIndex)) record.Continues.Add(continuation.Payload);
                afterRecords.Add(record);
            }
            // Each frozen value is applied to every rebuilt record whose strings include the
            // target index with the same number of runs. For each run, the byte coordinates of its
            // character index and font index become allowed, and each position expects the frozen
            // value in little-endian order. Example: a frozen run (300, 5) expects bytes 2C 01 for
            // the character index and 05 00 for the font index.
            foreach (var pair in frozenValues)
            {
                int targetIndex;
                int siblingIndex;
                List<KeyValuePair<int, int>> frozenRuns;
                // Frozen values that cannot be parsed are skipped here, and no bytes are allowed
                // for them.
                if (!LegacyRepairRuleCatalog.TryParseFrozenValues(pair.Value, out targetIndex, out siblingIndex, out frozenRuns)) continue;
                foreach (var record in afterRecords)
                {
                    var strings = LegacySharedStringReader.ReadStrings(record, new List<string>());
                    // A target index outside this record's strings, or a run count that differs
                    // from the frozen runs, silently contributes no allowed bytes. Any change at
                    // those bytes is then reported as undeclared.
                    if (targetIndex < 0 || targetIndex >= strings.Count) continue;
                    var target = strings[targetIndex];
                    if (target.Runs.Count != frozenRuns.Count) continue;
                    for (int runIndex = 0; runIndex < frozenRuns.Count; runIndex++)
                    {
                        var characterBytes = new byte[] { (byte)(frozenRuns[runIndex].Key & 0xFF), (byte)((frozenRuns[runIndex].Key >> 8) & 0xFF) };
                        var fontBytes = new byte[] { (byte)(frozenRuns[runIndex].Value & 0xFF), (byte)((frozenRuns[runIndex].Value >> 8) & 0xFF) };
                        // At most two coordinates are used per value, one for each byte of the
                        // 16-bit number. The coordinates let a value's bytes lie across a segment
                        // boundary.
                        for (int valueIndex = 0; valueIndex < target.Runs[runIndex].CharIndexCoordinates.Count && valueIndex < characterBytes.Length; valueIndex++)
                        {
                            string key = Key(record.StreamOffset, target.Runs[runIndex].CharIndexCoordinates[valueIndex]);
                            allowed.Add(key);
                            expected[key] = characterBytes[valueIndex];
                        }
                        for (int valueIndex = 0; valueIndex < target.Runs[runIndex].FontIndexCoordinates.Count && valueIndex < fontBytes.Length; valueIndex++)
                        {
                            string key = Key(record.StreamOffset, target.Runs[runIndex].FontIndexCoordinates[valueIndex]);
                            allowed.Add(key);
                            expected[key] = fontBytes[valueIndex];
                        }
                    }
                }
            }
            // The message cap of 10 is shared by both kinds of byte message in this method.
            int emitted = 0;
            for (int segmentIndex = 0; segmentIndex < beforeSegments.Count; segmentIndex++)
            {
                var bytesBefore = beforeSegments[segmentIndex];
                var bytesAfter = afterSegments[segmentIndex];
                // A payload length change in any segment stops the comparison, and later segments
                // are not examined.
                if (bytesBefore.Payload.Length != bytesAfter.Payload.Length) { violations.Add("LEGACY/字节限定: SST 负载段长度变化（段 " + segmentIndex.ToString(CultureInfo.InvariantCulture) + "）。"); return; }
                for (int offset = 0; offset < bytesBefore.Payload.Length; offset++)
                {
                    // Only bytes that differ are examined, so an allowed position that kept its
                    // old byte is not compared with the frozen byte.
                    if (bytesBefore.Payload[offset] == bytesAfter.Payload[offset]) continue;
                    // Byte keys are built from the before segment here but from the rebuilt repaired SST
                    // records in the loop above. A key only matches when the SST record and its continuations
                    // keep the same stream offset and segment numbering in both files.
                    string key = Key(bytesBefore.RecordStreamOffset, new PayloadCoordinate(bytesBefore.SegmentIndex, offset));
                    if (!allowed.Contains(key))
                    {
                        // Only the first 10 byte violations are added, but the counter keeps
                        // counting. Wrong frozen bytes, reported in the else branch below, share the same cap.
                        if (emitted++ < 10) violations.Add("LEGACY/字节限定: SST 在段 " + segmentIndex.ToString(CultureInfo.InvariantCulture) + " 偏移 " + offset.ToString(CultureInfo.InvariantCulture) + " 处的字节发生变化，但不在冻结计划声明的格式段字段内（原 " + bytesBefore.Payload[offset].ToString("X2", CultureInfo.InvariantCulture) + " → " + bytesAfter.Payload[offset].ToString("X2", CultureInfo.InvariantCulture) + "）。");
                    }
                    else
                    {
                        byte frozenValue;
                        // The byte changed at an allowed position, so it must equal the frozen
                        // byte expected there.
                        if (expected.TryGetValue(key, out frozenValue) && bytesAfter.Payload[offset] != frozenValue) { if (emitted++ < 10) violations.Add("LEGACY/字节限定: SST 偏移 " + offset.ToString(CultureInfo.InvariantCulture) + " 写入值 " + bytesAfter.Payload[offset].ToString("X2", CultureInfo.InvariantCulture) + " 与冻结值 " + frozenValue.ToString("X2", CultureInfo.InvariantCulture) + " 不一致。"); }
                    }
                }
            }
        }

        /// <summary>
        /// Builds "recordOffset:segment:offset". For example, a record at 2048, segment 1, payload
        /// offset 17 gives "2048:1:17".
        /// </summary>
        private static string Key(int recordStreamOffset, PayloadCoordinate coordinate)
        {
            return recordStreamOffset.ToString(CultureInfo.InvariantCulture) + ":" + coordinate.Segment.ToString(CultureInfo.InvariantCulture) + ":" + coordinate.Offset.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the character-index half of each "char:font" pair. Text that is empty or null
        /// counts as ordered, a malformed pair counts as not ordered, and equal neighbours are
        /// allowed. Example: "0:1,4:2,4:3" gives true, and "5:1,3:2" gives false.
        /// </summary>
        private static bool IsNonDecreasing(string runs)
        {
            if (string.IsNullOrEmpty(runs)) return true;
            int previous = -1;
            foreach (var part in runs.Split(','))
            {
                int separator = part.IndexOf(':');
                if (separator <= 0) return false;
                int value;
                if (!int.TryParse(part.Substring(0, separator), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) return false;
                if (previous >= 0 && value < previous) return false;
                previous = value;
            }
            return true;
        }

        private static string Describe(string runs)
        {
            return string.IsNullOrEmpty(runs) ? "无格式段" : runs;
        }

        /// <summary>
        /// Cells are keyed by "sheet!row,column", such as "0!12,3". No declaration is consulted, so
        /// any missing, added or retyped cell is a violation, as is any change in style index,
        /// cached value bytes or formula bytes. A record type change skips that cell's other
        /// comparisons. One cap of 20 covers all cell messages.
        /// </summary>
        private static void VerifyCells(LegacyWorkbookFidelitySnapshot before, LegacyWorkbookFidelitySnapshot after, IReadOnlyList<LegacyRepairRuleCatalog.LegacyAllowedChange> declared, IList<string> violations)
        {
            var beforeMap = before.Cells.ToDictionary(item => item.SheetIndex.ToString(CultureInfo.InvariantCulture) + "!" + item.Row.ToString(CultureInfo.InvariantCulture) + "," + item.Column.ToString(CultureInfo.InvariantCulture), item => item, StringComparer.Ordinal);
            var afterMap = after.Cells.ToDictionary(item => item.SheetIndex.ToString(CultureInfo.InvariantCulture) + "!" + item.Row.ToString(CultureInfo.InvariantCulture) + "," + item.Column.ToString(CultureInfo.InvariantCulture), item => item, StringComparer.Ordinal);
            int emitted = 0;
            foreach (var pair in beforeMap)
            {
                LegacyCellFingerprint afterCell;
                if (!afterMap.TryGetValue(pair.Key, out afterCell))
                {
                    if (emitted++ < 20) violations.Add("LEGACY/单元格: " + pair.Value.Address + " 在修复结果中缺失。");
                    continue;
                }
                var left = pair.Value;
                var right = afterCell;
                if (left.RecordId != right.RecordId)
                {
                    if (emitted++ < 20) violations.Add("LEGACY/单元格: " + left.Address + " 的记录类型由 0x" + left.RecordId.ToString("X4", CultureInfo.InvariantCulture) + " 变为 0x" + right.RecordId.ToString("X4", CultureInfo.InvariantCulture) + "。");
                    continue;
                }
                if (left.StyleIndex != right.StyleIndex)
                {
                    if (emitted++ < 20) violations.Add("LEGACY/单元格: " + left.Address + " 的样式索引由 " + left.StyleIndex.ToString(CultureInfo.InvariantCulture) + " 变为 " + right.StyleIndex.ToString(CultureInfo.InvariantCulture) + "（未声明）。");
                }
                if (!string.Equals(left.CachedValueSha256, right.CachedValueSha256, StringComparison.OrdinalIgnoreCase))
                {
                    if (emitted++ < 20) violations.Add("LEGACY/单元格: " + left.Address + " 的存储值字节变化（不使用数据提取实验的容差）。");
                }
                if (!string.Equals(left.FormulaSha256, right.FormulaSha256, StringComparison.OrdinalIgnoreCase))
                {
                    if (emitted++ < 20) violations.Add("LEGACY/单元格: " + left.Address + " 的公式 token 字节变化（缓存值相同也不能证明公式未变）。");
                }
            }
            foreach (var key in afterMap.Keys)
            {
                if (!beforeMap.ContainsKey(key) && emitted++ < 20) violations.Add("LEGACY/单元格: 修复结果新增了单元格 " + afterMap[key].Address + "。");
            }
        }

        /// <summary>
        /// Layout entries are keyed by "SheetName|Kind|StreamOffset", and that key is also the
        /// target a layout.record declaration must list to excuse a hash change. Missing and added
        /// layout records are never excused. All layout messages share one cap of 20.
        /// </summary>
        private static void VerifyLayout(LegacyWorkbookFidelitySnapshot before, LegacyWorkbookFidelitySnapshot after, IReadOnlyList<LegacyRepairRuleCatalog.LegacyAllowedChange> declared, IList<string> violations)
        {
            var beforeMap = before.Layout.ToDictionary(item => item.SheetName + "|" + item.Kind + "|" + item.StreamOffset.ToString(CultureInfo.InvariantCulture), item => item, StringComparer.Ordinal);
            var afterMap = after.Layout.ToDictionary(item => item.SheetName + "|" + item.Kind + "|" + item.StreamOffset.ToString(CultureInfo.InvariantCulture), item => item, StringComparer.Ordinal);
            int emitted = 0;
            foreach (var pair in beforeMap)
            {
                LegacyLayoutFingerprint afterLayout;
                if (!afterMap.TryGetValue(pair.Key, out afterLayout))
                {
                    if (emitted++ < 20) violations.Add("LEGACY/布局: 工作表 " + pair.Value.SheetName + " 的 " + pair.Value.Kind + " 记录（流偏移 " + pair.Value.StreamOffset.ToString(CultureInfo.InvariantCulture) + "）缺失。");
                    continue;
                }
                if (!string.Equals(pair.Value.RawSha256, afterLayout.RawSha256, StringComparison.OrdinalIgnoreCase))
                {
                    if (!IsDeclared(declared, pair.Value.RecordId, "layout.record", pair.Key))
                    {
                        if (emitted++ < 20) violations.Add("LEGACY/布局: 工作表 " + pair.Value.SheetName + " 的 " + pair.Value.Kind + " 记录变化（打印区域/标题/页面设置/行列尺寸/分页等属于受保护布局）。");
                    }
                }
            }
            foreach (var key in afterMap.Keys)
            {
                if (!beforeMap.ContainsKey(key) && emitted++ < 20) violations.Add("LEGACY/布局: 修复结果新增了布局记录 " + afterMap[key].Kind + "（工作表 " + afterMap[key].SheetName + "）。");
            }
        }

        /// <summary>
        /// Objects are keyed by "Kind|SubstreamIndex|StreamOffset". Unlike the other checks, the
        /// declaration field that excuses a hash change is the object's own Kind, and its target is
        /// this key. Missing and added objects are never excused, and all object messages share one
        /// cap of 20.
        /// </summary>
        private static void VerifyObjects(LegacyWorkbookFidelitySnapshot before, LegacyWorkbookFidelitySnapshot after, IReadOnlyList<LegacyRepairRuleCatalog.LegacyAllowedChange> declared, IList<string> violations)
        {
            var beforeMap = before.Objects.ToDictionary(item => item.Kind + "|" + item.SubstreamIndex.ToString(CultureInfo.InvariantCulture) + "|" + item.StreamOffset.ToString(CultureInfo.InvariantCulture), item => item, StringComparer.Ordinal);
            var afterMap = after.Objects.ToDictionary(item => item.Kind + "|" + item.SubstreamIndex.ToString(CultureInfo.InvariantCulture) + "|" + item.StreamOffset.ToString(CultureInfo.InvariantCulture), item => item, StringComparer.Ordinal);
            int emitted = 0;
            foreach (var pair in beforeMap)
            {
                LegacyObjectFingerprint afterObject;
                if (!afterMap.TryGetValue(pair.Key, out afterObject))
                {
                    if (emitted++ < 20) violations.Add("LEGACY/对象: " + pair.Value.Kind + " 记录（流偏移 " + pair.Value.StreamOffset.ToString(CultureInfo.InvariantCulture) + "）缺失。");
                    continue;
                }
                if (!string.Equals(pair.Value.RawSha256, afterObject.RawSha256, StringComparison.OrdinalIgnoreCase))
                {
                    if (!IsDeclared(declared, pair.Value.RecordId, pair.Value.Kind, pair.Key))
                    {
                        if (emitted++ < 20) violations.Add("LEGACY/对象: " + pair.Value.Kind + " 记录（流偏移 " + pair.Value.StreamOffset.ToString(CultureInfo.InvariantCulture) + "）内容变化（未声明）。");
                    }
                }
            }
            foreach (var key in afterMap.Keys)
            {
                if (!beforeMap.ContainsKey(key) && emitted++ < 20) violations.Add("LEGACY/对象: 修复结果新增了 " + afterMap[key].Kind + " 记录。");
            }
        }

        /// <summary>
        /// Checks only the repaired snapshot, and only when something is declared. A charIndex
        /// declaration requires that no rich-text run order inversion remains. One message is
        /// added, naming the first inversion if the snapshot lists one.
        /// </summary>
        private static void VerifyPostconditions(LegacyWorkbookFidelitySnapshot after, IReadOnlyList<LegacyRepairRuleCatalog.LegacyAllowedChange> declared, IList<string> violations)
        {
            if (declared.Count == 0) return;
            if (declared.Any(item => item.Field == "sst.richRun.charIndex") && after.RichTextRunOrderViolationCount > 0)
            {
                var inversion = after.RichTextRunViolations.Count > 0 ? after.RichTextRunViolations[0] : null;
                string detail = inversion != null ? "（字符串 #" + inversion.StringIndex.ToString(CultureInfo.InvariantCulture) + " 第 " + inversion.RunIndex.ToString(CultureInfo.InvariantCulture) + " 段）" : string.Empty;
                violations.Add("LEGACY/后置条件: 修复结果仍存在 " + after.RichTextRunOrderViolationCount.ToString(CultureInfo.InvariantCulture) + " 处富文本格式段字符索引非降序" + detail + "：Excel 仍会拒绝打开。");
            }
            // Distinct makes the font check run once even when several actions declare the same
            // field. It adds at most 10 messages.
            foreach (var field in declared.Select(item => item.Field).Distinct(StringComparer.Ordinal))
            {
                if (field == "sst.richRun.fontIndex")
                {
                    foreach (var issue in ValidateRichRunFontIndexes(after).Take(10)) violations.Add(issue);
                }
            }
        }

        /// <summary>
        /// Evaluated lazily, so the caller's Take(10) stops the scan after ten issues. Only rich
        /// strings are checked. The font index is the text after the first ':' in each pair.
        /// Malformed pairs are skipped here rather than reported, and whether an index is valid is
        /// decided by IsValidRichRunFontIndex against the snapshot's FontCount.
        /// </summary>
        private static IEnumerable<string> ValidateRichRunFontIndexes(LegacyWorkbookFidelitySnapshot snapshot)
        {
            int fontCount = snapshot.FontCount;
            foreach (var item in snapshot.Strings.Where(entry => entry.HasRichText))
            {
                if (string.IsNullOrEmpty(item.Runs)) continue;
                foreach (var part in item.Runs.Split(','))
                {
                    int separator = part.IndexOf(':');
                    if (separator <= 0) continue;
                    int fontIndex;
                    if (!int.TryParse(part.Substring(separator + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out fontIndex)) continue;
                    if (!LegacySharedStringReader.IsValidRichRunFontIndex(fontIndex, fontCount)) yield return "LEGACY/字体编号: 字符串 #" + item.Index.ToString(CultureInfo.InvariantCulture) + " 的格式段字体编号 " + fontIndex.ToString(CultureInfo.InvariantCulture) + " 不在 Excel 编号空间内（跳过索引 4，上界为字体记录数 " + fontCount.ToString(CultureInfo.InvariantCulture) + "）。";
                }
            }
        }
    }
}
