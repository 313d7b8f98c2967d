/*
 * Keeps a fixed, code-keyed registry of repair rules for legacy binary workbooks; the only rule
 * declared is the shared-string rich-run repair. BuildContracts turns each action of a repair plan
 * into a RepairChangeContract. For each action it looks up the declaration, parses every action
 * parameter with TryParseFrozenValues, and stores each raw parameter and each allowed change
 * (rendered by Serialize) as keyed frozen entries. Along the way it narrows "sst." changes to the
 * target strings. Parse reads the Serialize format back. An unknown code or any malformed
 * parameter makes BuildContracts return null instead of a partial list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalveVia.Domain.ExcelTools;

namespace TalveVia.Application.ExcelTools
{
    /// <summary>
    /// 旧版二进制工作簿修复规则的注册目录。规则代码、版本、允许写入范围和不可变约束在这里集中声明。
    /// </summary>
    internal static class LegacyRepairRuleCatalog
    {
        public const string RepairSharedStringRunOrder = "REPAIR_LEGACY_SHARED_STRING_RUN_ORDER";

        /// <summary>
        /// Frozen parameter keys are this prefix plus the rule code and the parameter position,
        /// e.g. "legacy-values:REPAIR_LEGACY_SHARED_STRING_RUN_ORDER:0".
        /// </summary>
        public const string FrozenValuePrefix = "legacy-values:";

        /// <summary>
        /// Lookup uses ordinal comparison, so rule codes are case-sensitive. Allowed changes are
        /// declared with MaxCount -1 and an empty Target; BuildContracts supplies the target per
        /// action.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, LegacyRuleDeclaration> Rules =
            new Dictionary<string, LegacyRuleDeclaration>(StringComparer.Ordinal)
            {
                [RepairSharedStringRunOrder] = new LegacyRuleDeclaration(
                    code: RepairSharedStringRunOrder,
                    version: "1.0",
                    summary: "把共享字符串富文本格式段的字符索引恢复为非降序（等长字段修正，不改变字符串文本、公式、样式与打印设置）",
                    writeSet: new[] { "Workbook" },
                    allowedChanges: new[]
                    {
                        new LegacyAllowedChange("field", LegacyWorkbookReader.SstId, "sst.richRun.charIndex", -1, string.Empty,
                            "Excel 载入富文本时要求 rgRun 的 ich 字段非降序；实验证明等长修正该字段即可恢复普通打开"),
                        new LegacyAllowedChange("field", LegacyWorkbookReader.SstId, "sst.richRun.fontIndex", -1, string.Empty,
                            "与 ich 同段写入的字体编号；只允许写回合法编号（跳过索引 4、上界为字体记录数）")
                    },
                    preservedInvariants: new[]
                    {
                        "stream-set", "record-order", "record-lengths", "untouched-bytes-identical",
                        "sst.text-unchanged", "sst.string-count-unchanged", "xf-font-format-unchanged",
                        "cell-values-unchanged", "formula-bytes-unchanged", "layout-records-unchanged",
                        "names-unchanged", "objects-unchanged", "unknown-records-unchanged"
                    },
                    postconditions: new[]
                    {
                        "sst.richRun.ichMonotonic", "sst.richRun.fontIndexValid"
                    })
            };

        public static bool IsRegistered(string code)
        {
            // Null or empty codes are rejected before the lookup, because the dictionary throws on
            // a null key.
            return !string.IsNullOrEmpty(code) && Rules.ContainsKey(code);
        }

        public static LegacyRuleDeclaration Get(string code)
        {
            // A null code is mapped to the empty string so that TryGetValue cannot throw.
            // Unregistered codes return null, and BuildContracts treats that as failure.
            return Rules.TryGetValue(code ?? string.Empty, out LegacyRuleDeclaration declaration)
                ? declaration
                : null;
        }

        public static IEnumerable<string> RegisteredCodes => Rules.Keys;

        /// <summary>
        /// 解析冻结旧值参数 "string#{编号}@sibling#{编号}=i:f,i:f,…"，返回目标编号、相邻编号与原值序列。
        /// </summary>
        public static bool TryParseFrozenValues(string parameter,
            out int targetString,
            out int siblingString,
            out List<KeyValuePair<int, int>> runs)
        {
            // The outputs are reset first, so a false return leaves both numbers at -1. Runs may
            // already hold pairs parsed before the failing part, so callers must ignore it on
            // false.
            targetString = -1;
            siblingString = -1;
            runs = new List<KeyValuePair<int, int>>();
            if (string.IsNullOrEmpty(parameter))
            {
                return false;
            }

            // '=' is located with its first occurrence. Requiring equals to be at or after the
            // sibling marker rejects both a missing '=' (-1) and an '=' that appears before
            // "@sibling#".
            int separator = parameter.IndexOf("@sibling#", StringComparison.Ordinal);
            int equals = parameter.IndexOf('=');
            if (!parameter.StartsWith("string#", StringComparison.Ordinal) || separator < 0 || equals < separator)
            {
                return false;
            }

            // Example: in "string#12@sibling#13=0:5,4:6" the separator is at 9, so the target is
            // Substring(7, 2) = "12". The equals sign is at 20, so the sibling is Substring(18, 2)
            // = "13". The runs are (0,5) and (4,6).
            if (!int.TryParse(parameter.Substring("string#".Length, separator - "string#".Length),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out int target))
            {
                return false;
            }

            if (!int.TryParse(parameter.Substring(separator + "@sibling#".Length, equals - separator - "@sibling#".Length),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out int sibling))
            {
                return false;
            }

            // Each comma part must be "charIndex:fontIndex". A trailing comma yields an empty
            // part, whose colon index is -1, and ":5" has its colon at 0; both cases fail the
            // whole parameter.
            foreach (string part in parameter.Substring(equals + 1).Split(','))
            {
                int colon = part.IndexOf(':');
                if (colon <= 0)
                {
                    return false;
                }

                if (!int.TryParse(part.Substring(0, colon), NumberStyles.Integer, CultureInfo.InvariantCulture, out int charIndex))
                {
                    return false;
                }

                if (!int.TryParse(part.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int fontIndex))
                {
                    return false;
                }

                runs.Add(new KeyValuePair<int, int>(charIndex, fontIndex));
            }

            if (runs.Count == 0)
            {
                return false;
            }

            // The target and sibling are published only after every run has parsed, so a false
            // result never exposes half-read numbers.
            targetString = target;
            siblingString = sibling;
            return true;
        }

        /// <summary>
        /// 把实际动作展开为签名前写定的修复合同：冻结旧值参数、写入范围、允许的记录级变更和后置条件。
        /// 目标字符串编号是计算结果而非外部请求，因此只有调用方显式约束（<paramref name="targets"/>）时才与计算结果比对。
        /// </summary>
        public static IReadOnlyList<RepairChangeContract> BuildContracts(WorkbookRepairPlan plan,
            string inputSha256,
            IEnumerable<string> targets = null)
        {
            // Null and empty caller targets are dropped. If none remain, each action falls back to
            // the targets it computes from its own parameters.
            List<string> expectedTargets = (targets ?? Enumerable.Empty<string>())
                .Where(item => !string.IsNullOrEmpty(item))
                .ToList();
            // An empty plan yields an empty list, which stays distinguishable from the null that
            // signals an unknown code or a bad parameter.
            if (plan == null || plan.Actions.Count == 0)
            {
                return new List<RepairChangeContract>().AsReadOnly();
            }

            List<RepairChangeContract> result = new List<RepairChangeContract>();
            foreach (WorkbookRepairAction action in plan.Actions)
            {
                LegacyRuleDeclaration declaration = Get(action.Code);
                if (declaration == null)
                {
                    return null;
                }

                // The write set is the declared parts followed by the action's affected parts,
                // without de-duplication; an action listing "Workbook" therefore yields it twice.
                List<string> writeSet = new List<string>(declaration.WriteSet);
                writeSet.AddRange(action.AffectedParts ?? Enumerable.Empty<string>());
                List<KeyValuePair<string, string>> frozenEntries = new List<KeyValuePair<string, string>>();
                List<string> computedTargets = new List<string>();
                // Every parameter must parse. Its position becomes part of the frozen key, so
                // parameter order is preserved in the contract.
                for (int index = 0; index < action.Parameters.Count; index++)
                {
                    string parameter = action.Parameters[index];
                    if (!TryParseFrozenValues(parameter, out int target, out int sibling, out List<KeyValuePair<int, int>> runs))
                    {
                        return null;
                    }

                    frozenEntries.Add(new KeyValuePair<string, string>(
                        FrozenValuePrefix + declaration.Code + ":" + index.ToString(CultureInfo.InvariantCulture), parameter));
                    // Computed targets are de-duplicated in first-seen order. For example,
                    // parameters for strings 12, 12 and 30 give "string#12" and "string#30".
                    string targetString = "string#" + target.ToString(CultureInfo.InvariantCulture);
                    if (!computedTargets.Contains(targetString, StringComparer.Ordinal))
                    {
                        computedTargets.Add(targetString);
                    }
                }

                // Explicit caller targets replace the computed list outright, and the same caller
                // list is reused for every action in the plan.
                List<string> actionTargets = expectedTargets;
                if (expectedTargets.Count == 0)
                {
                    actionTargets = computedTargets;
                }

                for (int changeIndex = 0; changeIndex < declaration.AllowedChanges.Count; changeIndex++)
                {
                    LegacyAllowedChange change = declaration.AllowedChanges[changeIndex];
                    // Only fields starting with "sst." are narrowed. Their Target becomes the
                    // targets joined by "|", e.g. "string#12|string#30"; other changes, or any
                    // change when there are no targets, keep the declared values.
                    LegacyAllowedChange effective = actionTargets.Count == 0 || !change.Field.StartsWith("sst.", StringComparison.Ordinal)
                        ? change
                        : new LegacyAllowedChange(change.Kind, change.RecordId, change.Field, change.MaxCount,
                            string.Join("|", actionTargets), change.Justification);
                    // Allowed changes are frozen under "legacy-change:{code}:{changeIndex}", in
                    // declaration order, next to the "legacy-values" parameter entries.
                    frozenEntries.Add(new KeyValuePair<string, string>(
                        "legacy-change:" + declaration.Code + ":" + changeIndex.ToString(CultureInfo.InvariantCulture),
                        Serialize(effective)));
                }

                // The single "Workbook" part and the six BIFF category names are the same for
                // every action, whatever its declaration. A null input hash is stored as an empty
                // string.
                result.Add(new RepairChangeContract(
                    declaration.Code,
                    declaration.Version,
                    inputSha256 ?? string.Empty,
                    new[] { "Workbook" },
                    writeSet,
                    frozenEntries,
                    declaration.PreservedInvariants,
                    new[] { "BIFF-Records", "BIFF-SharedStrings", "BIFF-Styles", "BIFF-Layout", "BIFF-Cells", "BIFF-Container" },
                    declaration.Postconditions));
            }

            return result.AsReadOnly();
        }

        internal static string Serialize(LegacyAllowedChange change)
        {
            string kind = change.Kind;
            // RecordId is written as "0x" plus four upper-case hex digits, the form that Parse
            // requires to read it back.
            string record = "0x" + change.RecordId.ToString("X4", CultureInfo.InvariantCulture);
            string field = change.Field;
            string max = change.MaxCount.ToString(CultureInfo.InvariantCulture);
            string target = change.Target;
            // Justification is not serialized, so Parse returns it empty. Values are written
            // unescaped, which means a value containing ';' cannot be read back intact.
            return "kind=" + kind + ";record=" + record + ";field=" + field + ";max=" + max + ";target=" + target;
        }

        /// <summary>
        /// Parts without '=', or with an empty name, are skipped, and unknown names are ignored. A
        /// name that repeats keeps its last value.
        /// </summary>
        internal static LegacyAllowedChange Parse(string serialized)
        {
            if (string.IsNullOrEmpty(serialized))
            {
                return null;
            }

            string kind = string.Empty;
            string field = string.Empty;
            string target = string.Empty;
            ushort recordId = 0;
            int maxCount = -1;
            foreach (string part in serialized.Split(';'))
            {
                int equals = part.IndexOf('=');
                if (equals <= 0)
                {
                    continue;
                }

                string name = part.Substring(0, equals);
                string value = part.Substring(equals + 1);
                if (name == "kind")
                {
                    kind = value;
                }
                else if (name == "field")
                {
                    field = value;
                }
                else if (name == "target")
                {
                    target = value;
                }
                else if (name == "max")
                {
                    // If "max" is absent, maxCount stays -1. If it is present but unparsable,
                    // TryParse resets maxCount to 0.
                    int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out maxCount);
                }
                else if (name == "record" && value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                         && ushort.TryParse(value.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ushort parsedRecord))
                {
                    recordId = parsedRecord;
                }
            }

            // Kind and field are the only required parts; a string missing either one yields null
            // rather than a partial change.
            if (string.IsNullOrEmpty(kind) || string.IsNullOrEmpty(field))
            {
                return null;
            }

            return new LegacyAllowedChange(kind, recordId, field, maxCount, target, string.Empty);
        }

        internal sealed class LegacyRuleDeclaration
        {
            public LegacyRuleDeclaration(string code,
                string version,
                string summary,
                IEnumerable<string> writeSet,
                IEnumerable<LegacyAllowedChange> allowedChanges,
                IEnumerable<string> preservedInvariants,
                IEnumerable<string> postconditions)
            {
                Code = code ?? string.Empty;
                Version = version ?? string.Empty;
                Summary = summary ?? string.Empty;
                // ToList takes a snapshot, so later edits to the caller's arrays do not alter the
                // declaration. Null inputs become empty lists.
                WriteSet = (writeSet ?? Enumerable.Empty<string>()).ToList().AsReadOnly();
                AllowedChanges = (allowedChanges ?? Enumerable.Empty<LegacyAllowedChange>()).ToList().AsReadOnly();
                PreservedInvariants = (preservedInvariants ?? Enumerable.Empty<string>()).ToList().AsReadOnly();
                Postconditions = (postconditions ?? Enumerable.Empty<string>()).ToList().AsReadOnly();
            }

            public string Code { get; }

            public string Version { get; }

            public string Summary { get; }

            public IReadOnlyList<string> WriteSet { get; }

            public IReadOnlyList<LegacyAllowedChange> AllowedChanges { get; }

            public IReadOnlyList<string> PreservedInvariants { get; }

            public IReadOnlyList<string> Postconditions { get; }
        }

        internal sealed class LegacyAllowedChange
        {
            /// <summary>
            /// Null strings are stored as empty. MaxCount is stored unchecked; the catalog declares
            /// it as -1, and Parse can produce 0 when the serialized value is unreadable.
            /// </summary>
            public LegacyAllowedChange(string kind, ushort recordId, string field, int maxCount, string target, string justification)
            {
                Kind = kind ?? string.Empty;
                RecordId = recordId;
                Field = field ?? string.Empty;
                MaxCount = maxCount;
                Target = target ?? string.Empty;
                Justification = justification ?? string.Empty;
            }

            public string Kind { get; }

            public ushort RecordId { get; }

            public string Field { get; }

            public int MaxCount { get; }

            public string Target { get; }

            public string Justification { get; }
        }
    }
}
