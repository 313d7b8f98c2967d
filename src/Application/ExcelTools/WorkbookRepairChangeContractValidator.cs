/*
 * Checks that a repaired workbook package differs from its source only in the ways its repair plan
 * allows, and returns each difference it finds as a message string. Legacy binary workbooks go to
 * a separate validator. For zip packages, Verify first pairs any approved contracts with the plan.
 * It then compares formula texts under the approved rewrites and builds a write set of parts the
 * plan may touch. Parts outside that set must match byte for byte, and each XML change inside it
 * must pass a per-part list of approval predicates. BuildContracts creates the per-action
 * contracts that a later Verify call checks against the plan and the source hash.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using TalveVia.Domain.ExcelTools;

namespace TalveVia.Application.ExcelTools
{
    /// <summary>
    /// Every member is static and keeps no state between calls. Each verification builds its sets,
    /// maps and approval closures as locals, so concurrent calls share nothing but the readonly
    /// fields below.
    /// </summary>
    internal sealed class WorkbookRepairChangeContractValidator
    {
        /// <summary>
        /// Matches a bracketed decimal index such as "[2]" inside formula text. That index is taken
        /// as the 1-based position of an externalReference in the source workbook, which is how
        /// WorkbookFacts numbers them. For "[1]Sheet1!A1" the match is "[1]".
        /// </summary>
        private static readonly Regex ExternalReference = new Regex(@"\[[0-9]+\]", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Local names of elements whose text is formula text. VerifyWriteSetInternalContent skips
        /// text changes inside these elements, because VerifyFormulaContract already checks formula
        /// text cell by cell. The lookup ignores case.
        /// </summary>
        private static readonly HashSet<string> FormulaElementNames = new HashSet<string>(new[]
        {
            "f",
            "formula",
            "formula1",
            "formula2",
            "calculatedColumnFormula",
            "totalsRowFormula",
            "definedName"
        }, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// XML parts whose uncompressed length is above this value are not parsed or diffed in
        /// VerifyWriteSetInternalContent. For such parts only the existence checks and the formula
        /// check apply.
        /// </summary>
        private static readonly long LargePartThresholdBytes = OpenXmlPartDocumentCache.DefaultLargePartThresholdBytes;

        public WorkbookRepairChangeContractValidator()
        {
        }

        /// <summary>
        /// Runs the same checks as the overload below, with no contract list, so the contract
        /// binding step is skipped.
        /// </summary>
        public static IReadOnlyList<string> Verify(
            string beforePath,
            string afterPath,
            WorkbookRepairPlan plan,
            OpenXmlWorkbookRepairAnalysis analysis,
            CancellationToken cancellationToken = default)
        {
            return Verify(beforePath, afterPath, plan, analysis, (IReadOnlyList<RepairChangeContract>)null, cancellationToken);
        }

        /// <summary>
        /// Returns an empty list when the repaired package is accepted. Otherwise each entry
        /// describes one disallowed difference. A null plan gives an empty list without opening
        /// either file.
        /// </summary>
        public static IReadOnlyList<string> Verify(
            string beforePath,
            string afterPath,
            WorkbookRepairPlan plan,
            OpenXmlWorkbookRepairAnalysis analysis,
            IReadOnlyList<RepairChangeContract> contracts,
            CancellationToken cancellationToken = default)
        {
            if (plan == null)
            {
                return new List<string>().AsReadOnly();
            }

            // Legacy binary workbooks are not zip packages, so every remaining check is handed to
            // the legacy validator along with the contracts.
            if (plan.Format == WorkbookFormatKind.LegacyBinary)
            {
                return LegacyWorkbookFidelityValidator.Verify(beforePath, afterPath, plan, contracts);
            }

            var violations = new List<string>();
            if (contracts != null)
            {
                // Binding problems are recorded first and do not stop the package checks, so one
                // result can hold both kinds of message.
                VerifyContractBinding(beforePath, plan, contracts, violations);
            }

            // Only the listed exception types are caught and turned into a single PACKAGE message.
            // Messages gathered before the failure are kept. Cancellation and any other exception
            // propagate to the caller.
            try
            {
                using (var beforeArchive = ZipFile.OpenRead(beforePath))
                using (var afterArchive = ZipFile.OpenRead(afterPath))
                {
                    // The source formula snapshot is read once. The formula check uses it as its
                    // baseline, and ComputeWriteSet uses it to find which parts hold formulas.
                    var beforeTexts = OpenXmlWorkbookRepairAnalysis.ReadFormulaCellTexts(beforeArchive, cancellationToken);
                    // The write set is derived from the plan and the source archive only. The
                    // repaired archive never widens what the later steps allow.
                    VerifyFormulaContract(beforeArchive, afterArchive, plan, analysis, beforeTexts, violations, cancellationToken);
                    var writeSet = ComputeWriteSet(beforeArchive, plan, beforeTexts, analysis);
                    // Outside-set parts are checked before inside-set parts. The two steps see
                    // disjoint sets of names, so their order only affects the order of messages.
                    VerifyPartsOutsideWriteSet(beforeArchive, afterArchive, writeSet, violations, cancellationToken);
                    VerifyWriteSetInternalContent(beforeArchive, afterArchive, plan, analysis, writeSet, violations, cancellationToken);
                }
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is IOException || ex is XmlException || ex is UnauthorizedAccessException)
            {
                violations.Add("PACKAGE: " + ex.Message);
            }

            // The mutable list is returned typed as read-only. An empty list means no violation.
            return violations;
        }

        /// <summary>
        /// Returns an empty list for a null plan or a plan with no actions. Returns null, not an
        /// empty list, when an action code is not in the rule catalog or when an action that needs
        /// analysis facts has none. Callers must tell these two outcomes apart.
        /// </summary>
        public static IReadOnlyList<RepairChangeContract> BuildContracts(WorkbookRepairPlan plan, OpenXmlWorkbookRepairAnalysis analysis)
        {
            if (plan == null || plan.Actions.Count == 0)
            {
                return new List<RepairChangeContract>().AsReadOnly();
            }

            if (plan.Format == WorkbookFormatKind.LegacyBinary)
            {
                // A missing source snapshot gives an empty input hash. VerifyContractBinding skips
                // the staleness check when the hash is empty.
                var legacyInput = plan.SourceSnapshot == null ? string.Empty : plan.SourceSnapshot.SourceSha256;
                return LegacyRepairRuleCatalog.BuildContracts(plan, legacyInput, null);
            }

            var contracts = new List<RepairChangeContract>();
            var inputSha256 = plan.SourceSnapshot == null ? string.Empty : plan.SourceSnapshot.SourceSha256;
            // One contract is created per action, in plan order. VerifyContractBinding later pairs
            // contract i with action i by position.
            foreach (var action in plan.Actions)
            {
                if (!WorkbookRepairRuleCatalog.IsRegistered(action.Code))
                {
                    // A single unknown code discards every contract built so far.
                    return null;
                }
                var rule = WorkbookRepairRuleCatalog.Get(action.Code);
                // These five codes depend on analysis facts such as rename maps, unused link
                // indexes or names to remove. Without analysis no contract can state its allowed
                // mutations.
                if ((action.Code == "RENAME_REFERENCED_INVALID_DEFINED_NAMES"
                    || action.Code == "PRUNE_UNUSED_EXTERNAL_LINKS"
                    || action.Code == "DETACH_EXTERNAL_LINKS_PRESERVE_CACHED_VALUES"
                    || action.Code == "PRUNE_BROKEN_DEFINED_NAMES"
                    || action.Code == "PRUNE_UNUSED_DEFINED_NAMES") && analysis == null)
                {
                    return null;
                }

                // The write set is the catalog's fixed tokens plus the parts the action names.
                // Duplicates that differ only in case are dropped when the contract is built.
                var writeSet = new List<string>(rule.WriteSet);
                writeSet.AddRange(action.AffectedParts ?? Enumerable.Empty<string>());
                var allowedMutations = new List<KeyValuePair<string, string>>();
                // The same analysis-derived mutations go into every contract, whatever the action.
                // For example, a rename map {OldName → NewName} and unused index 3 give
                // ("rename:OldName", "NewName") and ("unused-link-index:3", "").
                if (analysis != null)
                {
                    foreach (var pair in analysis.DefinedNameRenameMap)
                    {
                        allowedMutations.Add(new KeyValuePair<string, string>("rename:" + pair.Key, pair.Value));
                    }

                    foreach (var index in analysis.UnusedExternalLinkIndexes)
                    {
                        allowedMutations.Add(new KeyValuePair<string, string>("unused-link-index:" + index.ToString(), string.Empty));
                    }
                }

                // The rule version "1.0" must equal the literal that VerifyContractBinding checks.
                // RequiredFacts fills two argument positions. The third-from-last argument lists
                // fixed categories the repair must keep. The last argument is the action code,
                // followed by ":" and the title when there is one.
                contracts.Add(new RepairChangeContract(
                    action.Code,
                    "1.0",
                    inputSha256,
                    rule.RequiredFacts,
                    writeSet.Distinct(StringComparer.OrdinalIgnoreCase),
                    allowedMutations,
                    new[] { "formula-text-except-approved-map", "cached-values", "workbook-properties", "unknown-parts" },
                    rule.RequiredFacts,
                    string.IsNullOrEmpty(action.Title) ? new[] { action.Code } : new[] { action.Code + ":" + action.Title }));
            }

            return contracts.AsReadOnly();
        }

        /// <summary>
        /// Checks that each approved contract still matches the plan and the source file. Results
        /// go into the shared violations collection.
        /// </summary>
        private static void VerifyContractBinding(string beforePath, WorkbookRepairPlan plan, IReadOnlyList<RepairChangeContract> contracts, ICollection<string> violations)
        {
            // A null or empty contract list checks nothing, so passing an empty list behaves like
            // passing no contracts.
            if (contracts == null || contracts.Count == 0)
            {
                return;
            }

            // With unequal counts, pairing by index would compare unrelated entries, so one
            // message is recorded and the per-contract checks are skipped.
            if (contracts.Count != plan.Actions.Count)
            {
                violations.Add("批准契约与计划动作数不一致：" + contracts.Count.ToString() + " 契约对 " + plan.Actions.Count.ToString() + " 个动作。");
                return;
            }

            // The source hash is computed once from the file on disk. It is compared with each
            // contract's recorded hash without regard to case, which tolerates a different hex
            // letter case.
            var expectedInput = OpenXmlWorkbookContentSnapshotter.ComputeFileSha256(beforePath);
            for (var index = 0; index < contracts.Count; index++)
            {
                var contract = contracts[index];
                var action = plan.Actions[index];
                // Pairing is positional. Contracts [A, B] against actions [B, A] record two
                // mismatches even though the same codes appear in both.
                if (!string.Equals(contract.ActionCode, action.Code, StringComparison.OrdinalIgnoreCase))
                {
                    violations.Add("契约动作码与计划不一致: " + contract.ActionCode + " ≠ " + action.Code);
                }

                // The version must be exactly "1.0", compared by ordinal. No range of versions is
                // accepted.
                if (!string.Equals(contract.RuleVersion, "1.0", StringComparison.Ordinal))
                {
                    violations.Add("契约规则版本与当前验证器不一致: " + contract.RuleVersion);
                }

                // A contract with an empty input hash skips this check. A non-empty hash that
                // differs shows the plan was made for a different source file.
                if (!string.IsNullOrEmpty(contract.InputSha256) && !string.Equals(contract.InputSha256, expectedInput, StringComparison.OrdinalIgnoreCase))
                {
                    violations.Add("契约输入哈希与源码不一致（计划过期）: " + contract.ActionCode);
                }
            }
        }

        /// <summary>
        /// Checks formula text. Each action adds text transforms, which map a source formula to the
        /// text it may have after the repair, and removal predicates, which name source formulas
        /// that may disappear. Each source formula is then matched to one repaired formula with the
        /// same identity key. Repaired formulas left unmatched count as new formulas.
        /// </summary>
        private static void VerifyFormulaContract(
            ZipArchive beforeArchive,
            ZipArchive afterArchive,
            WorkbookRepairPlan plan,
            OpenXmlWorkbookRepairAnalysis analysis,
            IReadOnlyList<OpenXmlWorkbookRepairAnalysis.FormulaCellTextSnapshot> beforeTexts,
            ICollection<string> violations,
            CancellationToken cancellationToken)
        {
            // Transforms from all actions are applied to every source formula, in plan order,
            // whichever part the formula lives in.
            var transforms = new List<Func<string, string>>();
            var removals = new List<Func<OpenXmlWorkbookRepairAnalysis.FormulaCellTextSnapshot, bool>>();
            // Collects the old names from the rename map. When this set is non-empty the rename
            // logic also takes part in key matching.
            var renameKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Shared across actions. The removal predicate added for link pruning reads this set
            // when it is evaluated, which happens after the action loop ends.
            var removedLinkIndexes = new HashSet<int>();

            foreach (var action in plan.Actions)
            {
                // These two sets are created fresh for each action, so the closures added for one
                // action capture only that action's cells and parts.
                var detachCells = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var brokenValidationParts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // If one of these actions has no analysis, the approved rewrite cannot be known. A
                // message is recorded and the action adds no transform, so its changes show up as
                // mismatches.
                if ((action.Code == "RENAME_REFERENCED_INVALID_DEFINED_NAMES"
                    || action.Code == "PRUNE_UNUSED_EXTERNAL_LINKS"
                    || action.Code == "DETACH_EXTERNAL_LINKS_PRESERVE_CACHED_VALUES") && analysis == null)
                {
                    violations.Add("缺少 " + action.Code + " 的分析覆盖，无法验证批准映射，拒绝自动修复。");
                    continue;
                }

                // For name pruning, a workbook-level defined name may vanish only if analysis
                // lists it for removal. With no analysis nothing is added, so any removal is
                // reported.
                if (action.Code == "PRUNE_BROKEN_DEFINED_NAMES" || action.Code == "PRUNE_UNUSED_DEFINED_NAMES")
                {
                    if (analysis != null && analysis.DefinedNamesToRemove.Count > 0)
                    {
                        var removedNames = new HashSet<string>(analysis.DefinedNamesToRemove, StringComparer.OrdinalIgnoreCase);
                        // NameOf strips the leading '#' from the snapshot's cell reference. The
                        // name is compared without regard to case.
                        removals.Add(item => IsWorkbookDefinedName(item) && removedNames.Contains(NameOf(item)));
                    }
                }

                // The rename map is copied into a list so the closure replays the pairs in a fixed
                // order. An empty map adds no transform and no keys.
                if (action.Code == "RENAME_REFERENCED_INVALID_DEFINED_NAMES")
                {
                    var pairs = analysis.DefinedNameRenameMap.ToList();
                    if (pairs.Count == 0)
                    {
                        continue;
                    }

                    foreach (var pair in pairs)
                    {
                        renameKeys.Add(pair.Key);
                    }

                    // The pairs are applied one after another to the same string, so each
                    // replacement sees text already rewritten by earlier pairs.
                    transforms.Add(value =>
                    {
                        var current = value;
                        foreach (var pair in pairs)
                        {
                            current = OpenXmlWorkbookRepairAnalysis.ReplaceDefinedName(current, pair.Key, pair.Value);
                        }

                        return current;
                    });
                    // A rename only rewrites text. It adds no removal, so a renamed formula must
                    // still be matched under some key.
                    continue;
                }

                // Link pruning removes external references and renumbers the ones that remain.
                // Formulas must show the new numbers, and defined names that point at removed
                // links may vanish.
                if (action.Code == "PRUNE_UNUSED_EXTERNAL_LINKS")
                {
                    // See BuildExternalLinkIndexRenumberMap. With unused {2} out of 3 links the
                    // map is 1→1 and 3→2.
                    var indexMap = BuildExternalLinkIndexRenumberMap(beforeArchive, analysis);
                    foreach (var removedIndex in analysis.UnusedExternalLinkIndexes)
                    {
                        removedLinkIndexes.Add(removedIndex);
                    }

                    // Each "[n]" is rewritten through the map. An index that is missing from the
                    // map, such as a removed one, is left as it was. With map {1→1, 3→2},
                    // "[3]Data!A1" is expected as "[2]Data!A1".
                    if (indexMap.Count > 0)
                    {
                        transforms.Add(value => ExternalReference.Replace(value, match =>
                        {
                            int original;
                            return int.TryParse(match.Value.Trim('[', ']'), out original) && indexMap.TryGetValue(original, out var renumbered)
                                ? "[" + renumbered.ToString() + "]"
                                : match.Value;
                        }));
                    }

                    // Only workbook-level defined names may vanish for a removed index. A cell
                    // formula that still refers to a removed index must be matched like any other.
                    removals.Add(item => IsWorkbookDefinedName(item) && ReferencesAnyIndex(item.Formula, removedLinkIndexes));
                    continue;
                }

                // Detaching keeps cached values and drops external formulas. Analysis gives
                // "part#cell" markers, and each is stored as normalized part, unit separator,
                // cell. That is the same shape the predicate below builds from a snapshot. A
                // marker with no '#' is ignored.
                if (action.Code == "DETACH_EXTERNAL_LINKS_PRESERVE_CACHED_VALUES")
                {
                    foreach (var marker in analysis.ExternalFormulaCells)
                    {
                        var separator = marker.IndexOf('#');
                        if (separator >= 0)
                        {
                            detachCells.Add(OpenXmlPackageRepairPlanner.Normalize(marker.Substring(0, separator)) + "\x1f" + marker.Substring(separator + 1));
                        }
                    }

                    // Validation parts named by analysis as holding broken external validations.
                    // Their validation formulas may disappear.
                    foreach (var part in analysis.BrokenExternalValidationParts)
                    {
                        brokenValidationParts.Add(OpenXmlPackageRepairPlanner.Normalize(part));
                    }

                    // Validation formulas carry cell references that start with "#validation".
                    // They may vanish only from parts listed above.
                    removals.Add(item => item.CellReference.StartsWith("#validation", StringComparison.Ordinal)
                        && brokenValidationParts.Contains(item.PartName));
                    // A cell formula may vanish only if analysis named that exact part and cell.
                    removals.Add(item => !IsWorkbookDefinedName(item)
                        && detachCells.Contains(item.PartName + "\x1f" + item.CellReference));
                    // Any workbook-level defined name with a bracketed index may vanish, whichever
                    // link the index points to.
                    removals.Add(item => IsWorkbookDefinedName(item) && ExternalReference.IsMatch(item.Formula));
                    continue;
                }

                // This action takes its parts from the plan action itself rather than from
                // analysis. It allows only validation formulas in those parts to vanish.
                if (action.Code == "REMOVE_BROKEN_EXTERNAL_VALIDATIONS")
                {
                    foreach (var part in action.AffectedParts ?? Enumerable.Empty<string>())
                    {
                        brokenValidationParts.Add(OpenXmlPackageRepairPlanner.Normalize(part));
                    }

                    removals.Add(item => item.CellReference.StartsWith("#validation", StringComparison.Ordinal)
                        && brokenValidationParts.Contains(item.PartName));
                }
            }

            // Repaired formulas are grouped by identity key. TryConsumeMatching removes each match
            // from its list, so each repaired formula satisfies at most one source formula.
            // Several formulas under one key are handled as a multiset.
            var afterByKey = OpenXmlWorkbookRepairAnalysis.ReadFormulaCellTexts(afterArchive, cancellationToken)
                .GroupBy(item => item.IdentityKey, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.Ordinal);

            foreach (var before in beforeTexts)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Example: with a rename transform and a renumber transform, a source formula is
                // expected after both have run, in plan order.
                var transformed = before.Formula;
                foreach (var t in transforms)
                {
                    transformed = t(transformed);
                }

                // A renamed defined name has a new identity key, so the predicted new key is tried
                // first and the original key second.
                var identityKey = AdjustKeyForRename(before, renameKeys, analysis);
                string actual;
                // The operators short-circuit, so removal predicates run only when neither key
                // gives an exact text match. When both lookups fail, the reported actual text
                // comes from the lookup under the original key.
                var matched = TryConsumeMatching(afterByKey, identityKey, transformed, out actual)
                              || TryConsumeMatching(afterByKey, before.IdentityKey, transformed, out actual)
                              || removals.Any(predicate => predicate(before));
                if (!matched)
                {
                    // An empty actual text means no repaired formula exists under the original
                    // key, so the message says the formula was removed. Otherwise it says the text
                    // changed. The message shows the original text, the approved text and, when
                    // present, the actual text.
                    var kind = string.IsNullOrEmpty(actual) ? "公式在修复后被移除但动作不允许移除" : "公式文本变化超出批准映射";
                    violations.Add(kind + ": " + Describe(before.PartName, before.CellReference) + " 原=" + before.Formula + " 批准=" + transformed + (string.IsNullOrEmpty(actual) ? string.Empty : " 实际=" + actual));
                }
            }

            // Whatever is still unconsumed was not produced from any source formula. One message
            // is recorded per key, showing only the first leftover formula.
            foreach (var leftover in afterByKey)
            {
                if (leftover.Value.Count > 0)
                {
                    violations.Add("修复后出现未预声明的新公式: " + DescribeFromKey(leftover.Key) + " 公式=" + leftover.Value[0].Formula);
                }
            }
        }

        /// <summary>
        /// Looks for a candidate whose text equals the expected text exactly, by ordinal, and
        /// removes the first one found. On a miss, actual is set to the first candidate's text, or
        /// to empty when the key has no candidates left, so the caller can word its message.
        /// </summary>
        private static bool TryConsumeMatching(
            IDictionary<string, List<OpenXmlWorkbookRepairAnalysis.FormulaCellTextSnapshot>> afterByKey,
            string identityKey,
            string expected,
            out string actual)
        {
            List<OpenXmlWorkbookRepairAnalysis.FormulaCellTextSnapshot> candidates;
            if (!afterByKey.TryGetValue(identityKey, out candidates) || candidates.Count == 0)
            {
                actual = string.Empty;
                return false;
            }

            for (var index = 0; index < candidates.Count; index++)
            {
                if (string.Equals(candidates[index].Formula, expected, StringComparison.Ordinal))
                {
                    candidates.RemoveAt(index);
                    actual = expected;
                    return true;
                }
            }

            actual = candidates[0].Formula;
            return false;
        }

        /// <summary>
        /// Turns an identity key of the form part, unit separator, cell back into readable text.
        /// Example: "xl/worksheets/sheet1.xml", separator, "B2" gives
        /// "xl/worksheets/sheet1.xml#B2". A key with no separator is returned unchanged.
        /// </summary>
        private static string DescribeFromKey(string identityKey)
        {
            var separator = identityKey.IndexOf('\x1f');
            if (separator < 0)
            {
                return identityKey;
            }

            var part = identityKey.Substring(0, separator);
            var cell = identityKey.Substring(separator + 1);
            // Cell references that start with '#' belong to defined names or validations. They are
            // shown by part only, because "part##Name" would read poorly.
            if (!string.IsNullOrEmpty(cell)
                && (cell.StartsWith("#", StringComparison.Ordinal) || cell.StartsWith("#validation", StringComparison.Ordinal)))
            {
                return part;
            }

            return part + "#" + cell;
        }

        /// <summary>
        /// Predicts the key a renamed workbook defined name has after repair. Example: a snapshot
        /// with reference "#OldName" and map entry OldName→NewName gives "xl/workbook.xml",
        /// separator, "#NewName". Every other formula keeps its original key.
        /// </summary>
        private static string AdjustKeyForRename(OpenXmlWorkbookRepairAnalysis.FormulaCellTextSnapshot before, ISet<string> renameKeys, OpenXmlWorkbookRepairAnalysis analysis)
        {
            // Only workbook-level defined names can be renamed, and only when analysis holds a
            // non-empty rename map.
            if (!IsWorkbookDefinedName(before) || analysis == null || analysis.DefinedNameRenameMap.Count == 0)
            {
                return before.IdentityKey;
            }

            var name = before.CellReference.Length > 1 ? before.CellReference.Substring(1) : string.Empty;
            string newName;
            // The map lookup uses whatever comparer the analysis built the map with. A name with
            // no entry keeps its own key.
            return analysis.DefinedNameRenameMap.TryGetValue(name, out newName)
                ? before.PartName + "\x1f#" + newName
                : before.IdentityKey;
        }

        /// <summary>
        /// A snapshot is a workbook-level defined name when it comes from xl/workbook.xml and its
        /// reference starts with '#'. The part name is compared without regard to case.
        /// </summary>
        private static bool IsWorkbookDefinedName(OpenXmlWorkbookRepairAnalysis.FormulaCellTextSnapshot item)
        {
            return string.Equals(item.PartName, "xl/workbook.xml", StringComparison.OrdinalIgnoreCase) && item.CellReference.StartsWith("#", StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the text after the leading '#'. A reference that is only "#" gives an empty
        /// name.
        /// </summary>
        private static string NameOf(OpenXmlWorkbookRepairAnalysis.FormulaCellTextSnapshot item)
        {
            return item.CellReference.Length > 1 ? item.CellReference.Substring(1) : string.Empty;
        }

        /// <summary>
        /// True when any "[n]" in the formula parses to an index in the set. An empty set or empty
        /// formula gives false without running the regex.
        /// </summary>
        private static bool ReferencesAnyIndex(string formula, ISet<int> indexes)
        {
            if (indexes.Count == 0 || string.IsNullOrEmpty(formula))
            {
                return false;
            }

            foreach (Match match in ExternalReference.Matches(formula))
            {
                int index;
                if (int.TryParse(match.Value.Trim('[', ']'), out index) && indexes.Contains(index))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Maps old external link indexes to new ones after the unused links are dropped. It
        /// assumes the indexes run 1..total, where total is the referenced count plus the unused
        /// count. Example: total 4 with unused {2, 3} gives 1→1 and 4→2. Removed indexes get no
        /// entry.
        /// </summary>
        private static IReadOnlyDictionary<int, int> BuildExternalLinkIndexRenumberMap(ZipArchive archive, OpenXmlWorkbookRepairAnalysis analysis)
        {
            var map = new Dictionary<int, int>();
            if (analysis == null)
            {
                return map;
            }

            // No analysis or no links gives an empty map, and the caller then adds no renumber
            // transform.
            var total = analysis.ReferencedExternalLinkIndexes.Count + analysis.UnusedExternalLinkIndexes.Count;
            if (total == 0)
            {
                return map;
            }

            var removed = new HashSet<int>(analysis.UnusedExternalLinkIndexes);
            var next = 1;
            for (var index = 1; index <= total; index++)
            {
                if (removed.Contains(index))
                {
                    continue;
                }

                map[index] = next++;
            }

            return map;
        }

        /// <summary>
        /// Builds the set of package parts the plan may change. It includes each action's named
        /// parts, the parts behind the catalog's write tokens, and every formula-bearing part for
        /// actions that rewrite formulas. It then adds the relationships part of each one. Example:
        /// "xl/worksheets/sheet1.xml" also admits "xl/worksheets/_rels/sheet1.xml.rels".
        /// </summary>
        private static HashSet<string> ComputeWriteSet(ZipArchive archive, WorkbookRepairPlan plan, IReadOnlyList<OpenXmlWorkbookRepairAnalysis.FormulaCellTextSnapshot> beforeTexts, OpenXmlWorkbookRepairAnalysis analysis)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Parts that hold at least one formula, not counting the workbook part. Defined names
            // live there, and it is admitted separately through catalog tokens.
            var formulaParts = new HashSet<string>(beforeTexts
                .Select(item => item.PartName)
                .Where(name => !name.StartsWith("xl/workbook.xml", StringComparison.OrdinalIgnoreCase)), StringComparer.OrdinalIgnoreCase);

            // Named parts are added even for an action whose code is not in the catalog. Only the
            // catalog expansion below is skipped for such an action.
            foreach (var action in plan.Actions)
            {
                foreach (var affected in action.AffectedParts ?? Enumerable.Empty<string>())
                {
                    ExpandAffectedPart(result, affected, archive, formulaParts);
                }

                if (!WorkbookRepairRuleCatalog.IsRegistered(action.Code))
                {
                    continue;
                }

                var rule = WorkbookRepairRuleCatalog.Get(action.Code);
                foreach (var token in rule.WriteSet)
                {
                    ExpandCatalogToken(result, action, token, archive, formulaParts);
                }

                // These actions rewrite formula text, or drop formulas, across sheets, so every
                // formula-bearing part must be writable.
                if (action.Code == "RENAME_REFERENCED_INVALID_DEFINED_NAMES"
                    || action.Code == "PRUNE_UNUSED_EXTERNAL_LINKS"
                    || action.Code == "DETACH_EXTERNAL_LINKS_PRESERVE_CACHED_VALUES")
                {
                    result.UnionWith(formulaParts);
                }
            }

            // Iterates over a copy of the set, so the relationships parts added here do not get
            // relationships parts of their own. A name with no slash maps to "_rels/name.rels".
            var relsChildren = new List<string>();
            foreach (var part in result.ToList())
            {
                var slash = part.LastIndexOf('/');
                var parent = slash < 0 ? string.Empty : part.Substring(0, slash + 1);
                var leaf = slash < 0 ? part : part.Substring(slash + 1);
                relsChildren.Add(parent + "_rels/" + leaf + ".rels");
            }

            result.UnionWith(relsChildren);
            return result;
        }

        /// <summary>
        /// Turns one affected-part string into package part names. Backslashes become slashes and a
        /// leading slash is dropped. The text is cut at the first '#' and then at the first '·'.
        /// Example: "xl/worksheets/sheet2.xml#A1" gives "xl/worksheets/sheet2.xml".
        /// </summary>
        private static void ExpandAffectedPart(HashSet<string> result, string affected, ZipArchive archive, ISet<string> formulaParts)
        {
            var raw = (affected ?? string.Empty).Replace('\\', '/').TrimStart('/');
            foreach (var terminator in new[] { '#', '·' })
            {
                var hit = raw.IndexOf(terminator);
                if (hit >= 0)
                {
                    raw = raw.Substring(0, hit);
                }
            }

            raw = raw.Trim();
            if (raw.Length == 0)
            {
                return;
            }

            // A trailing slash marks a folder. Every archive entry whose normalized name starts
            // with it is added, compared without regard to case.
            if (raw.EndsWith("/", StringComparison.Ordinal))
            {
                foreach (var entry in archive.Entries)
                {
                    var normalized = OpenXmlPackageRepairPlanner.Normalize(entry.FullName);
                    if (normalized.StartsWith(raw, StringComparison.OrdinalIgnoreCase))
                    {
                        result.Add(normalized);
                    }
                }

                return;
            }

            // A single name is normalized before use. If normalizing leaves nothing, nothing is
            // added.
            var single = OpenXmlPackageRepairPlanner.Normalize(raw);
            if (single.Length == 0)
            {
                return;
            }

            // This literal token stands for every formula-bearing part and expands to the same set
            // as the "formulaCells" catalog token.
            if (string.Equals(single, "公式消费者", StringComparison.OrdinalIgnoreCase))
            {
                result.UnionWith(formulaParts);
                return;
            }

            result.Add(single);
        }

        /// <summary>
        /// Expands one catalog write token. Fixed part names are added as they are, and group
        /// tokens expand against the source archive. A token with no case here adds nothing.
        /// </summary>
        private static void ExpandCatalogToken(HashSet<string> result, WorkbookRepairAction action, string token, ZipArchive archive, ISet<string> formulaParts)
        {
            switch (token)
            {
                case "xl/workbook.xml":
                case "xl/_rels/workbook.xml.rels":
                case "xl/calcChain.xml":
                case "xl/styles.xml":
                    result.Add(token);
                    break;
                // The catalog token maps to the package's content types part.
                case "contentTypes":
                    result.Add("[Content_Types].xml");
                    break;
                case "formulaCells":
                case "公式消费者":
                    result.UnionWith(formulaParts);
                    break;
                // Only entries whose leaf name ends in .xml count. The action's named parts narrow
                // the result whenever it names any.
                case "worksheets":
                    AddPrefixed(result, action, archive, "xl/worksheets/", entry => entry.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
                    break;
                // Relationships entries are left out here; ComputeWriteSet adds them later. The
                // named-part filter applies only to link pruning, so other actions admit every
                // external link part.
                case "externalLinks":
                    AddPrefixed(result, action, archive, "xl/externalLinks/", entry => !entry.FullName.EndsWith(".rels", StringComparison.OrdinalIgnoreCase), action.Code == "PRUNE_UNUSED_EXTERNAL_LINKS");
                    break;
                case "controls":
                    AddControls(result, action, archive);
                    break;
            }
        }

        /// <summary>
        /// Adds source entries under a prefix that pass the predicate. When filtering is on and the
        /// action names parts, an entry must equal one of those scopes. When the action names no
        /// parts, every matching entry qualifies.
        /// </summary>
        private static void AddPrefixed(HashSet<string> result, WorkbookRepairAction action, ZipArchive archive, string prefix, Func<ZipArchiveEntry, bool> predicate, bool filterByAffected = true)
        {
            var affectedScopes = new HashSet<string>(
                (action.AffectedParts ?? Enumerable.Empty<string>()).Select(ScopePartOf),
                StringComparer.OrdinalIgnoreCase);
            foreach (var entry in archive.Entries)
            {
                var name = OpenXmlPackageRepairPlanner.Normalize(entry.FullName);
                if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!predicate(entry))
                {
                    continue;
                }

                if (filterByAffected && affectedScopes.Count > 0 && !affectedScopes.Contains(name))
                {
                    continue;
                }

                result.Add(name);
            }
        }

        /// <summary>
        /// Admits the parts that legacy-control removal can touch: ActiveX parts, drawing XML,
        /// worksheet relationships, worksheet XML and any VML file.
        /// </summary>
        private static void AddControls(HashSet<string> result, WorkbookRepairAction action, ZipArchive archive)
        {
            var affectedScopes = new HashSet<string>(
                (action.AffectedParts ?? Enumerable.Empty<string>()).Select(ScopePartOf),
                StringComparer.OrdinalIgnoreCase);
            foreach (var entry in archive.Entries)
            {
                var name = OpenXmlPackageRepairPlanner.Normalize(entry.FullName);
                var matches =
                    name.StartsWith("xl/activeX/", StringComparison.OrdinalIgnoreCase)
                    || (name.StartsWith("xl/drawings/", StringComparison.OrdinalIgnoreCase) && name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    || (name.StartsWith("xl/worksheets/_rels/", StringComparison.OrdinalIgnoreCase) && name.EndsWith(".rels", StringComparison.OrdinalIgnoreCase))
                    || (name.StartsWith("xl/worksheets/", StringComparison.OrdinalIgnoreCase) && name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) && !name.StartsWith("xl/worksheets/_rels/", StringComparison.OrdinalIgnoreCase))
                    || name.EndsWith(".vml", StringComparison.OrdinalIgnoreCase);
                if (!matches)
                {
                    continue;
                }

                // When the action names parts, drawings and VML files must be named to qualify.
                // ActiveX parts and anything under xl/worksheets/, which includes its _rels
                // folder, qualify anyway.
                if (affectedScopes.Count == 0
                    || affectedScopes.Contains(name)
                    || name.StartsWith("xl/activeX/", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("xl/worksheets/", StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(name);
                }
            }
        }

        /// <summary>
        /// Every source part outside the write set must still exist and have identical content. A
        /// repaired part outside the set that did not exist in the source is reported as new. Names
        /// are normalized and compared without regard to case.
        /// </summary>
        private static void VerifyPartsOutsideWriteSet(ZipArchive beforeArchive, ZipArchive afterArchive, HashSet<string> writeSet, ICollection<string> violations, CancellationToken cancellationToken)
        {
            // Normalized names of every repaired entry, used to spot source parts that
            // disappeared.
            var outsideSet = new HashSet<string>(afterArchive.Entries.Select(entry => OpenXmlPackageRepairPlanner.Normalize(entry.FullName)), StringComparer.OrdinalIgnoreCase);
            foreach (var entry in beforeArchive.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var name = OpenXmlPackageRepairPlanner.Normalize(entry.FullName);
                if (writeSet.Contains(name))
                {
                    continue;
                }

                if (!outsideSet.Contains(name))
                {
                    violations.Add("非写入集部件在修复后消失: " + name);
                    continue;
                }

                var other = afterArchive.Entries.FirstOrDefault(candidate => string.Equals(OpenXmlPackageRepairPlanner.Normalize(candidate.FullName), name, StringComparison.OrdinalIgnoreCase));
                // Opening a zip entry yields its decompressed data, so a part that was only
                // recompressed still matches.
                if (other != null && !ContentHashMatches(entry, other))
                {
                    violations.Add("非写入集部件内容发生变化: " + name);
                }
            }

            // The second pass catches parts that appear only in the repaired package and are not
            // covered by the write set.
            foreach (var entry in afterArchive.Entries)
            {
                var name = OpenXmlPackageRepairPlanner.Normalize(entry.FullName);
                if (writeSet.Contains(name))
                {
                    continue;
                }

                if (beforeArchive.Entries.Any(candidate => string.Equals(OpenXmlPackageRepairPlanner.Normalize(candidate.FullName), name, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                violations.Add("出现未预声明的新部件: " + name);
            }
        }

        /// <summary>
        /// Checks write-set parts in detail. A removed part must be an approved removal, a non-XML
        /// part must match byte for byte, and each XML change must satisfy a predicate built for
        /// that part. A write-set part that exists only after repair is reported, so the write set
        /// allows edits and approved removals but never additions.
        /// </summary>
        private static void VerifyWriteSetInternalContent(ZipArchive beforeArchive, ZipArchive afterArchive, WorkbookRepairPlan plan, OpenXmlWorkbookRepairAnalysis analysis, HashSet<string> writeSet, ICollection<string> violations, CancellationToken cancellationToken)
        {
            if (writeSet.Count == 0)
            {
                return;
            }

            // The helpers below read facts from the source archive and the plan once. Every part
            // checked in the loop then shares them.
            var afterNames = new HashSet<string>(afterArchive.Entries.Select(entry => OpenXmlPackageRepairPlanner.Normalize(entry.FullName)), StringComparer.OrdinalIgnoreCase);
            var facts = new WorkbookFacts(beforeArchive, analysis);
            // Starts from the indexes that link pruning may drop, then widens it below for
            // detaching.
            var authorizedRemovedLinkIndexes = BuildAuthorizedExternalReferenceIndexes(plan, analysis);
            var hasDetachAction = plan.Actions.Any(action => action.Code == "DETACH_EXTERNAL_LINKS_PRESERVE_CACHED_VALUES");
            if (hasDetachAction)
            {
                // Detaching drops every external reference that any source formula or defined name
                // uses, so all of those indexes become authorized.
                authorizedRemovedLinkIndexes.UnionWith(CollectReferencedExternalLinkIndexes(beforeArchive, cancellationToken));
            }

            // Holds "/"-prefixed part names, with folder prefixes ending in "/". This is the
            // PartName form used in [Content_Types].xml overrides.
            var removedContentParts = ComputeRemovedContentParts(beforeArchive, analysis, authorizedRemovedLinkIndexes, plan, cancellationToken);
            var styleRemap = BuildStyleRemapTable(beforeArchive, plan, violations);
            var expectedStyleOps = BuildExpectedStyleOps(beforeArchive, plan, violations);

            foreach (var beforeEntry in beforeArchive.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var partName = OpenXmlPackageRepairPlanner.Normalize(beforeEntry.FullName);
                if (!writeSet.Contains(partName))
                {
                    continue;
                }

                // A write-set part missing after repair is allowed only when the plan removes that
                // part or its owner.
                if (!afterNames.Contains(partName))
                {
                    if (!IsApprovedEntryRemoval(partName, plan, analysis, removedContentParts, beforeArchive))
                    {
                        violations.Add("写入集部件被删除但动作未声明: " + partName);
                    }

                    continue;
                }

                var afterEntry = afterArchive.Entries.FirstOrDefault(candidate => string.Equals(OpenXmlPackageRepairPlanner.Normalize(candidate.FullName), partName, StringComparison.OrdinalIgnoreCase));
                if (afterEntry == null)
                {
                    continue;
                }

                // Parts that are not XML cannot be diffed, so any change in their decompressed
                // bytes is a violation.
                if (!IsXmlPart(beforeEntry))
                {
                    if (!ContentHashMatches(beforeEntry, afterEntry))
                    {
                        violations.Add("写入集部件内容发生变化: " + partName);
                    }

                    continue;
                }

                // The diff runs only for XML parts at or below the threshold. Larger parts get no
                // content check here.
                if (beforeEntry.Length <= LargePartThresholdBytes)
                {
                    XDocument beforeDoc;
                    XDocument afterDoc;
                    try
                    {
                        // If either side fails to parse, one message is recorded and the part's
                        // diff is skipped.
                        beforeDoc = OpenXmlPackageRepairPlanner.LoadXml(beforeEntry);
                        afterDoc = OpenXmlPackageRepairPlanner.LoadXml(afterEntry);
                    }
                    catch (XmlException ex)
                    {
                        violations.Add("写入集部件无法解析: " + partName + " (" + ex.Message + ")");
                        continue;
                    }

                    // A null document from the loader skips the part without a message.
                    if (beforeDoc == null || afterDoc == null)
                    {
                        continue;
                    }

                    // Approval predicates are chosen by part kind. A change is accepted when any
                    // predicate returns true.
                    var approved = new List<Func<XmlChange, bool>>();
                    if (string.Equals(partName, "xl/workbook.xml", StringComparison.OrdinalIgnoreCase))
                    {
                        BuildWorkbookApprovals(beforeDoc, afterDoc, plan, analysis, facts, authorizedRemovedLinkIndexes, approved);
                    }
                    else if (partName.EndsWith(".rels", StringComparison.OrdinalIgnoreCase))
                    {
                        BuildRelsApprovals(beforeDoc, afterDoc, partName, plan, analysis, facts, authorizedRemovedLinkIndexes, approved);
                    }
                    else if (string.Equals(partName, "[Content_Types].xml", StringComparison.OrdinalIgnoreCase))
                    {
                        BuildContentTypeApprovals(beforeDoc, afterDoc, removedContentParts, approved);
                    }
                    else if (string.Equals(partName, "xl/styles.xml", StringComparison.OrdinalIgnoreCase))
                    {
                        // Style changes must equal, field for field, one of the changes predicted
                        // by replaying the style actions on a copy of the source styles.
                        approved.Add(change => expectedStyleOps.Any(expected => ExpectedMatches(expected, change)));
                    }
                    else if (partName.StartsWith("xl/worksheets/", StringComparison.OrdinalIgnoreCase))
                    {
                        BuildWorksheetApprovals(beforeDoc, afterDoc, partName, plan, analysis, styleRemap, authorizedRemovedLinkIndexes, afterArchive, approved);
                    }
                    else
                    {
                        BuildGenericApprovals(beforeDoc, afterDoc, partName, plan, approved);
                    }

                    // The key attributes let the diff match elements by identity, such as a cell's
                    // r, rather than by position alone.
                    var keyAttributes = KeyAttributesFor(partName);
                    foreach (var change in PackageXmlChangeScanner.Diff(beforeDoc, afterDoc, keyAttributes))
                    {
                        // Only text changes inside formula elements are skipped here. Adding or
                        // removing a formula element still needs an approval.
                        if (IsFormulaTextChange(change))
                        {
                            continue;
                        }

                        if (!approved.Any(predicate => predicate(change)))
                        {
                            violations.Add("写入集部件包含未批准的变化: " + partName + " " + change);
                        }
                    }
                }
            }

            // Source and repaired names are both normalized, so a part whose name only changed
            // case counts as existing in both.
            foreach (var afterEntry in afterArchive.Entries)
            {
                var partName = OpenXmlPackageRepairPlanner.Normalize(afterEntry.FullName);
                if (!writeSet.Contains(partName))
                {
                    continue;
                }

                if (beforeArchive.Entries.Any(candidate => string.Equals(OpenXmlPackageRepairPlanner.Normalize(candidate.FullName), partName, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                violations.Add("写入集部件在修复后新增: " + partName);
            }
        }

        /// <summary>
        /// Decides by the raw entry name's extension (.xml, .rels or .vml), ignoring case.
        /// </summary>
        private static bool IsXmlPart(ZipArchiveEntry entry)
        {
            var name = entry.FullName;
            return name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(".rels", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(".vml", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True for a text change whose innermost element is a formula element. For a path ending
        /// "/row/c/f", the last segment "f" is checked. A path with no slash is checked whole.
        /// </summary>
        private static bool IsFormulaTextChange(XmlChange change)
        {
            if (change.Kind != XmlChangeKind.TextChanged)
            {
                return false;
            }

            var slash = change.Path.LastIndexOf('/');
            var parent = slash < 0 ? change.Path : change.Path.Substring(slash + 1);
            return FormulaElementNames.Contains(parent);
        }

        /// <summary>
        /// Chooses, per part kind, which attribute identifies each element in the diff. For
        /// definedName the composite "name#localSheetId" is given. DefinedNamePartOf later takes
        /// the text before the unit separator from keys of that kind.
        /// </summary>
        private static IDictionary<string, string> KeyAttributesFor(string partName)
        {
            if (string.Equals(partName, "xl/workbook.xml", StringComparison.OrdinalIgnoreCase))
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { "definedName", "name#localSheetId" },
                    { "externalReference", "id" },
                    { "sheet", "name" }
                };
            }

            // In relationships parts, each Relationship is identified by its Id.
            if (partName.EndsWith(".rels", StringComparison.OrdinalIgnoreCase))
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { "Relationship", "Id" }
                };
            }

            if (string.Equals(partName, "[Content_Types].xml", StringComparison.OrdinalIgnoreCase))
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { "Override", "PartName" },
                    { "Default", "Extension" }
                };
            }

            if (partName.StartsWith("xl/worksheets/", StringComparison.OrdinalIgnoreCase))
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { "c", "r" },
                    { "row", "r" },
                    { "col", "min" },
                    { "dataValidation", "sqref" },
                    { "conditionalFormatting", "sqref" },
                    { "control", "id" }
                };
            }

            // Every other part, including xl/styles.xml, uses this combined table.
            // BuildExpectedStyleOps asks for the styles keys through this same method, so expected
            // and actual style diffs are keyed alike.
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "definedName", "name#localSheetId" },
                { "cellStyle", "name" },
                { "sheet", "name" },
                { "Relationship", "Id" },
                { "Override", "PartName" },
                { "c", "r" },
                { "row", "r" },
                { "col", "min" },
                { "dataValidation", "sqref" },
                { "conditionalFormatting", "sqref" },
                { "control", "id" },
                { "shape", "id" }
            };
        }

        /// <summary>
        /// Approves workbook.xml changes. These are removing authorized defined names and external
        /// references, removing their container elements, renaming names that are in the rename
        /// map, and, with calculation-chain removal, setting full-recalculation flags on calcPr.
        /// </summary>
        private static void BuildWorkbookApprovals(XDocument beforeDoc, XDocument afterDoc, WorkbookRepairPlan plan, OpenXmlWorkbookRepairAnalysis analysis, WorkbookFacts facts, HashSet<int> authorizedRemovedLinkIndexes, List<Func<XmlChange, bool>> approved)
        {
            var codes = new HashSet<string>(plan.Actions.Select(action => action.Code), StringComparer.OrdinalIgnoreCase);
            var removedNames = BuildAuthorizedDefinedNameRemovals(plan, analysis, beforeDoc, authorizedRemovedLinkIndexes);
            // Turns authorized link indexes into relationship ids through their position in the
            // source workbook. Example: authorized {2} with references [rId5, rId6] gives {rId6}.
            var removedIds = new HashSet<string>(
                facts.ExternalReferences.Where(item => authorizedRemovedLinkIndexes.Contains(item.Index)).Select(item => item.Id),
                StringComparer.Ordinal);
            var removesCalculationChain = codes.Contains("REMOVE_CALCULATION_CHAIN");

            // Only the name part of the composite key is compared, ignoring case, so a listed name
            // is approved whatever its sheet scope.
            approved.Add(change => IsElementRemoval(change, "definedName") && removedNames.Contains(DefinedNamePartOf(change.Key)));
            approved.Add(change => IsElementRemoval(change, "externalReference") && removedIds.Contains(change.Key ?? string.Empty));
            // Removing the definedNames or externalReferences container is approved whenever a
            // workbook part is checked, whatever codes the plan holds.
            approved.Add(change => IsElementRemoval(change, "definedNames") || IsElementRemoval(change, "externalReferences"));
            // A definedName name attribute may change when its old value is one of the names being
            // renamed.
            approved.Add(change => change.Kind == XmlChangeKind.AttributeChanged
                && change.Path.EndsWith("/definedName", StringComparison.Ordinal)
                && string.Equals(change.AttributeName, "name", StringComparison.Ordinal)
                && facts.RenamedDefinedNames.Contains(change.OldValue ?? string.Empty));

            if (removesCalculationChain)
            {
                // Covers adding the calcPr element (no attribute name) and adding or changing
                // fullCalcOnLoad or forceFullCalc. The new value must be null or "1".
                approved.Add(change =>
                    (change.Kind == XmlChangeKind.ElementAdded || change.Kind == XmlChangeKind.AttributeAdded || change.Kind == XmlChangeKind.AttributeChanged)
                    && change.Path.EndsWith("/calcPr", StringComparison.Ordinal)
                    && (change.AttributeName == null || change.AttributeName == "fullCalcOnLoad" || change.AttributeName == "forceFullCalc")
                    && (change.NewValue == null || change.NewValue == "1"));
            }
        }

        /// <summary>
        /// Returns the key text before the unit separator, or the whole key when there is no
        /// separator. A null or empty key gives an empty string.
        /// </summary>
        private static string DefinedNamePartOf(string compositeKey)
        {
            if (string.IsNullOrEmpty(compositeKey))
            {
                return string.Empty;
            }

            var separator = compositeKey.IndexOf('\x1f');
            return separator >= 0 ? compositeKey.Substring(0, separator) : compositeKey;
        }

        /// <summary>
        /// Approves worksheet changes for each plan code. Page-setup fixes are limited to sheets
        /// the plan names, or to all sheets when it names none. Every other approval applies to any
        /// worksheet part in the write set.
        /// </summary>
        private static void BuildWorksheetApprovals(
            XDocument beforeDoc,
            XDocument afterDoc,
            string partName,
            WorkbookRepairPlan plan,
            OpenXmlWorkbookRepairAnalysis analysis,
            StyleIndexMap styleRemap,
            HashSet<int> authorizedRemovedLinkIndexes,
            ZipArchive afterArchive,
            List<Func<XmlChange, bool>> approved)
        {
            var codes = new HashSet<string>(plan.Actions.Select(action => action.Code), StringComparer.OrdinalIgnoreCase);
            // ScopePartOf turns each affected entry into a bare part name, so "sheet1.xml#A1"
            // still scopes to sheet1.xml.
            var affected = new HashSet<string>(
                plan.Actions.SelectMany(action => action.AffectedParts ?? Enumerable.Empty<string>()).Select(ScopePartOf),
                StringComparer.OrdinalIgnoreCase);
            var isScoped = affected.Count == 0 || affected.Contains(partName);
            // Child cells of a shared formula hold only its si attribute. Recording the si of
            // masters whose text has an external index lets those child formulas be approved too.
            var sharedExternalIds = BuildSharedExternalIds(beforeDoc);

            // Only copies changed to "1" from a value that is not a positive integer is approved.
            // An old "0" or "abc" passes; an old "2" does not.
            if (isScoped && codes.Contains("NORMALIZE_INVALID_PAGE_SETUP_COPIES"))
            {
                approved.Add(change =>
                    change.Kind == XmlChangeKind.AttributeChanged
                    && string.Equals(change.AttributeName, "copies", StringComparison.Ordinal)
                    && change.Path.EndsWith("/pageSetup", StringComparison.Ordinal)
                    && string.Equals(change.NewValue, "1", StringComparison.Ordinal)
                    && !TryParseCount(change.OldValue));
            }

            // Removed validations must show external and broken markers, and a container removal
            // is approved by name.
            if (codes.Contains("REMOVE_BROKEN_EXTERNAL_VALIDATIONS"))
            {
                approved.Add(change => IsBrokenDataValidationRemoval(change, beforeDoc));
                approved.Add(change => IsEmptyContainerRemoval(change, "dataValidations"));
            }

            // Detaching may remove external formulas from cells that keep a cached value, remove
            // broken validations, and set the dataValidations count to the number left in the
            // repaired sheet.
            if (codes.Contains("DETACH_EXTERNAL_LINKS_PRESERVE_CACHED_VALUES"))
            {
                approved.Add(change => IsDetachedFormulaRemoval(change, beforeDoc, sharedExternalIds));
                approved.Add(change => IsBrokenDataValidationRemoval(change, beforeDoc));
                approved.Add(change => IsEmptyContainerRemoval(change, "dataValidations"));
                approved.Add(change => change.Kind == XmlChangeKind.AttributeChanged
                    && string.Equals(change.AttributeName, "count", StringComparison.Ordinal)
                    && change.Path.EndsWith("/dataValidations", StringComparison.Ordinal)
                    && string.Equals(change.NewValue, CountDataValidations(afterDoc).ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal));
            }

            if (codes.Contains("TRIM_INFLATED_USED_RANGE") || codes.Contains("TRIM_DISTANT_FORMATTING"))
            {
                // Content bounds come from cells holding a formula, value or inline string. Cells
                // that carry only style do not widen them.
                var bounds = DeriveContentBounds(beforeDoc);
                // Inflated-range trimming uses no margin. Trimming distant formatting keeps the
                // planner's margin around the content.
                var threshold = codes.Contains("TRIM_DISTANT_FORMATTING") ? OpenXmlPackageRepairPlanner.DistantFormattingThreshold : 0;
                // Example: bounds (2, 1, 10, 4) give "A2:D10". A sheet with no content gives "A1".
                var trimmed = FormatRange(bounds.Item1, bounds.Item2, bounds.Item3, bounds.Item4);

                approved.Add(change => IsTrimmedCellRemoval(change, beforeDoc, bounds, threshold));
                approved.Add(change => IsDimensionRefChange(change, trimmed));
                // Span rewrites always compare against the planner's margin, even when the
                // trimming margin above is 0.
                approved.Add(change => IsRowSpansChange(change, bounds.Item3));
                approved.Add(change => IsColumnClampChange(change, beforeDoc, bounds.Item3, threshold));
                approved.Add(change => IsConditionalFormattingClamp(change, beforeDoc, bounds, threshold));
            }

            // Style reference approvals are added when a remap exists or invalid references are
            // being normalized, whatever other codes the plan holds.
            if (styleRemap.CellStyleRemap.Count > 0 || styleRemap.NormalizeInvalidStyleReferences)
            {
                var normalize = styleRemap.NormalizeInvalidStyleReferences;
                var styleTotal = styleRemap.StyleTotal;
                approved.Add(change => IsStyleReferenceChange(change, styleRemap.CellStyleRemap, normalize, styleTotal));
            }

            if (codes.Contains("REMOVE_INVALID_LEGACY_CONTROLS"))
            {
                // Relationship ids that survive in the repaired sheet's relationships part. A
                // control whose id is not among them counts as orphaned.
                var survivingRelationshipIds = ReadSurvivingRelationshipIds(afterArchive, partName);
                approved.Add(change => IsOrphanedControlRemoval(change, beforeDoc, survivingRelationshipIds));
                approved.Add(change => IsEmptyContainerRemoval(change, "controls"));
                approved.Add(change => IsOrphanedAlternateContentRemoval(change, beforeDoc, survivingRelationshipIds));
            }
        }

        /// <summary>
        /// Reads the Relationship Ids from the repaired archive's relationships part for the given
        /// sheet. A missing or unparsable part gives an empty set, and then every control on that
        /// sheet counts as orphaned.
        /// </summary>
        private static HashSet<string> ReadSurvivingRelationshipIds(ZipArchive afterArchive, string worksheetPartName)
        {
            var result = new HashSet<string>(StringComparer.Ordinal);
            if (afterArchive == null)
            {
                return result;
            }

            // Example: "xl/worksheets/sheet1.xml" resolves to
            // "xl/worksheets/_rels/sheet1.xml.rels".
            var slash = worksheetPartName.LastIndexOf('/');
            var leaf = slash < 0 ? worksheetPartName : worksheetPartName.Substring(slash + 1);
            var parent = slash < 0 ? string.Empty : worksheetPartName.Substring(0, slash + 1);
            var relsEntry = OpenXmlPackageRepairPlanner.FindEntry(afterArchive, parent + "_rels/" + leaf + ".rels");
            if (relsEntry == null)
            {
                return result;
            }

            XDocument rels;
            try
            {
                rels = OpenXmlPackageRepairPlanner.LoadXml(relsEntry);
            }
            catch (XmlException)
            {
                return result;
            }

            foreach (var relationship in rels.Descendants().Where(item => item.Name.LocalName == "Relationship"))
            {
                var id = (string)relationship.Attributes().FirstOrDefault(attribute => attribute.Name.LocalName == "Id");
                if (!string.IsNullOrEmpty(id))
                {
                    result.Add(id);
                }
            }

            return result;
        }

        /// <summary>
        /// Cuts an affected-part string the same way ExpandAffectedPart does and normalizes it,
        /// giving a name comparable with normalized entry names.
        /// </summary>
        private static string ScopePartOf(string affected)
        {
            var raw = (affected ?? string.Empty).Replace('\\', '/').TrimStart('/');
            foreach (var terminator in new[] { '#', '·' })
            {
                var hit = raw.IndexOf(terminator);
                if (hit >= 0)
                {
                    raw = raw.Substring(0, hit);
                }
            }

            return OpenXmlPackageRepairPlanner.Normalize(raw.Trim());
        }

        /// <summary>
        /// True only for an invariant-culture integer of at least 1. Empty, negative, zero or
        /// non-numeric text gives false.
        /// </summary>
        private static bool TryParseCount(string value)
        {
            int parsed;
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) && parsed >= 1;
        }

        /// <summary>
        /// Collects si values of shared formulas whose own text has a bracketed external index. A
        /// master without si adds an empty string.
        /// </summary>
        private static HashSet<string> BuildSharedExternalIds(XDocument sheet)
        {
            var ids = new HashSet<string>(StringComparer.Ordinal);
            if (sheet == null || sheet.Root == null)
            {
                return ids;
            }

            foreach (var formula in sheet.Descendants().Where(item => item.Name.LocalName == "f"))
            {
                if (string.Equals((string)formula.Attribute("t"), "shared", StringComparison.OrdinalIgnoreCase)
                    && ExternalReference.IsMatch(formula.Value))
                {
                    ids.Add((string)formula.Attribute("si") ?? string.Empty);
                }
            }

            return ids;
        }

        /// <summary>
        /// Approves removal of a dataValidation element that, in the source, has a formula1 or
        /// formula2 containing both a bracketed external index and "#REF!".
        /// </summary>
        private static bool IsBrokenDataValidationRemoval(XmlChange change, XDocument beforeDoc)
        {
            if (change.Kind != XmlChangeKind.ElementRemoved)
            {
                return false;
            }

            var slash = change.Path.LastIndexOf('/');
            if (!string.Equals(slash < 0 ? change.Path : change.Path.Substring(slash + 1), "dataValidation", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The removed element is found in the source by its sqref key or by position, since it
            // no longer exists after repair.
            var removed = FindByKeyOrSibling(beforeDoc, change, "sqref");
            if (removed == null)
            {
                return false;
            }

            return removed.Descendants().Any(item =>
                (item.Name.LocalName == "formula1" || item.Name.LocalName == "formula2")
                && ExternalReference.IsMatch(item.Value)
                && item.Value.IndexOf("#REF!", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Matches an element removal by its leaf name alone.
        /// </summary>
        private static bool IsEmptyContainerRemoval(XmlChange change, string containerName)
        {
            if (change.Kind != XmlChangeKind.ElementRemoved)
            {
                return false;
            }

            var slash = change.Path.LastIndexOf('/');
            return string.Equals(slash < 0 ? change.Path : change.Path.Substring(slash + 1), containerName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Approves removing the n-th formula element of a source cell. The cell must also hold a
        /// cached value, and the formula must either carry an external index or belong to a shared
        /// group whose master does.
        /// </summary>
        private static bool IsDetachedFormulaRemoval(XmlChange change, XDocument beforeDoc, ISet<string> sharedExternalIds)
        {
            if (change.Kind != XmlChangeKind.ElementRemoved)
            {
                return false;
            }

            if (!change.Path.EndsWith("/c/f", StringComparison.Ordinal))
            {
                return false;
            }

            // For a formula the diff's parent key is the owning cell's r value.
            var cell = FindCellByReference(beforeDoc, change.ParentKey);
            if (cell == null)
            {
                return false;
            }

            var formulas = cell.Elements().Where(item => item.Name.LocalName == "f").ToList();
            if (change.Ordinal < 0 || change.Ordinal >= formulas.Count)
            {
                return false;
            }

            // The source cell must have a v element, so the value shown after detaching already
            // existed.
            if (cell.Elements().All(item => item.Name.LocalName != "v"))
            {
                return false;
            }

            var formula = formulas[change.Ordinal];
            if (ExternalReference.IsMatch(formula.Value))
            {
                return true;
            }

            if (string.Equals((string)formula.Attribute("t"), "shared", StringComparison.OrdinalIgnoreCase))
            {
                return sharedExternalIds.Contains((string)formula.Attribute("si") ?? string.Empty);
            }

            return false;
        }

        /// <summary>
        /// Returns the first c element anywhere in the sheet whose r equals the reference, ignoring
        /// case. A null sheet or empty reference gives null.
        /// </summary>
        private static XElement FindCellByReference(XDocument sheet, string cellReference)
        {
            if (sheet == null || sheet.Root == null || string.IsNullOrEmpty(cellReference))
            {
                return null;
            }

            return sheet.Descendants().FirstOrDefault(item =>
                item.Name.LocalName == "c" && string.Equals((string)item.Attribute("r"), cellReference, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Counts every dataValidation descendant, used as the expected new count attribute.
        /// </summary>
        private static int CountDataValidations(XDocument sheet)
        {
            if (sheet == null || sheet.Root == null)
            {
                return 0;
            }

            return sheet.Descendants().Count(item => item.Name.LocalName == "dataValidation");
        }

        /// <summary>
        /// Returns the minimum row, minimum column, maximum row and maximum column of cells with
        /// content. Example: content only in B3 and D7 gives (3, 2, 7, 4).
        /// </summary>
        private static Tuple<int, int, int, int> DeriveContentBounds(XDocument sheet)
        {
            var cells = new List<Tuple<int, int>>();
            if (sheet != null && sheet.Root != null)
            {
                foreach (var cell in sheet.Descendants().Where(item => item.Name.LocalName == "c" && HasCellContent(item)))
                {
                    int row;
                    int column;
                    if (TryParseCellReference((string)cell.Attribute("r"), out row, out column))
                    {
                        cells.Add(Tuple.Create(row, column));
                    }
                }
            }

            // An empty sheet is treated as if it held only A1.
            if (cells.Count == 0)
            {
                return Tuple.Create(1, 1, 1, 1);
            }

            return Tuple.Create(
                cells.Min(item => item.Item1),
                cells.Min(item => item.Item2),
                cells.Max(item => item.Item1),
                cells.Max(item => item.Item2));
        }

        /// <summary>
        /// A cell counts as holding content when it has a formula, a value or an inline string
        /// child.
        /// </summary>
        private static bool HasCellContent(XElement cell)
        {
            return cell.Elements().Any(item => item.Name.LocalName == "f" || item.Name.LocalName == "v" || item.Name.LocalName == "is");
        }

        /// <summary>
        /// Approves removing an empty cell outside the content bounds widened by the margin. With
        /// bounds ending at row 10 and margin 0, an empty cell in row 11 qualifies. With a positive
        /// margin, cells before the bounds by more than the margin also qualify.
        /// </summary>
        private static bool IsTrimmedCellRemoval(XmlChange change, XDocument beforeDoc, Tuple<int, int, int, int> bounds, int threshold)
        {
            if (change.Kind != XmlChangeKind.ElementRemoved)
            {
                return false;
            }

            if (!change.Path.EndsWith("/c", StringComparison.Ordinal))
            {
                return false;
            }

            // The removed cell is found in the source by the change's key, falling back to its
            // parent key.
            var removed = FindByRef(beforeDoc, change.ParentKey, change.Key);
            if (removed == null || HasCellContent(removed))
            {
                return false;
            }

            int row;
            int column;
            if (!TryParseCellReference((string)removed.Attribute("r"), out row, out column))
            {
                return false;
            }

            return row > bounds.Item3 + threshold || column > bounds.Item4 + threshold
                || (threshold > 0 && (row < bounds.Item1 - threshold || column < bounds.Item2 - threshold));
        }

        /// <summary>
        /// Looks up a source cell by r, preferring the key and falling back to the parent key.
        /// Returns null when both are empty.
        /// </summary>
        private static XElement FindByRef(XDocument sheet, string parentKey, string key)
        {
            if (sheet == null || sheet.Root == null)
            {
                return null;
            }

            if (!string.IsNullOrEmpty(key))
            {
                return sheet.Descendants().FirstOrDefault(item => item.Name.LocalName == "c" && string.Equals((string)item.Attribute("r"), key, StringComparison.OrdinalIgnoreCase));
            }

            if (string.IsNullOrEmpty(parentKey))
            {
                return null;
            }

            return sheet.Descendants().FirstOrDefault(item => item.Name.LocalName == "c" && string.Equals((string)item.Attribute("r"), parentKey, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Approves a dimension ref change whose new value equals the trimmed range, ignoring case.
        /// </summary>
        private static bool IsDimensionRefChange(XmlChange change, string expected)
        {
            return change.Kind == XmlChangeKind.AttributeChanged
                && string.Equals(change.AttributeName, "ref", StringComparison.Ordinal)
                && change.Path.EndsWith("/dimension", StringComparison.Ordinal)
                && string.Equals(change.NewValue, expected, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Approves rewriting a row's spans to "1:maxColumn" when the old spans reached past
        /// maxColumn by more than the planner's margin.
        /// </summary>
        private static bool IsRowSpansChange(XmlChange change, int maxColumn)
        {
            if (change.Kind != XmlChangeKind.AttributeChanged || !string.Equals(change.AttributeName, "spans", StringComparison.Ordinal) || !change.Path.EndsWith("/row", StringComparison.Ordinal))
            {
                return false;
            }

            return string.Equals(change.NewValue, "1:" + maxColumn.ToString(), StringComparison.Ordinal)
                && MaxSpanColumn(change.OldValue) > maxColumn + OpenXmlPackageRepairPlanner.DistantFormattingThreshold;
        }

        /// <summary>
        /// Returns the largest end column in a space-separated spans list, using the text after the
        /// last ':' in each item. Example: "1:3 5:9" gives 9. Empty or unparsable text gives 0.
        /// </summary>
        private static int MaxSpanColumn(string spans)
        {
            var max = 0;
            foreach (var part in (spans ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int parsed;
                if (int.TryParse((part.Split(':').LastOrDefault() ?? string.Empty), out parsed) && parsed > max)
                {
                    max = parsed;
                }
            }

            return max;
        }

        /// <summary>
        /// Approves col changes past the content. A col whose min is beyond the limit may be
        /// removed, and a col whose max is beyond it may have max set to the larger of min and
        /// maxColumn. Example: min 2, max 16384, maxColumn 4, margin 0 gives a new max of "4".
        /// </summary>
        private static bool IsColumnClampChange(XmlChange change, XDocument beforeDoc, int maxColumn, int threshold)
        {
            // The test looks for "/col" anywhere in the path.
            if (change.Path.IndexOf("/col", StringComparison.Ordinal) < 0)
            {
                return false;
            }

            var before = FindByKeyOrSibling(beforeDoc, change, "min");
            if (before == null)
            {
                return false;
            }

            int min;
            int max;
            if (!int.TryParse((string)before.Attribute("min"), out min) || !int.TryParse((string)before.Attribute("max"), out max))
            {
                return false;
            }

            if (change.Kind == XmlChangeKind.ElementRemoved)
            {
                return min > maxColumn + threshold;
            }

            return (change.Kind == XmlChangeKind.AttributeChanged
                        && string.Equals(change.AttributeName, "max", StringComparison.Ordinal)
                        && string.Equals(change.NewValue, Math.Max(min, maxColumn).ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
                        && max > maxColumn + threshold;
        }

        /// <summary>
        /// Approves conditional-formatting trims. A block may be removed when every range in its
        /// sqref falls wholly outside the bounds, and an sqref may be rewritten to the truncated
        /// ranges joined by single spaces, in their original order.
        /// </summary>
        private static bool IsConditionalFormattingClamp(XmlChange change, XDocument beforeDoc, Tuple<int, int, int, int> bounds, int threshold)
        {
            if (change.Path.IndexOf("/conditionalFormatting", StringComparison.Ordinal) < 0)
            {
                return false;
            }

            var before = FindByKeyOrSibling(beforeDoc, change, "sqref");
            if (before == null)
            {
                return false;
            }

            var ranges = ((string)before.Attribute("sqref") ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (change.Kind == XmlChangeKind.ElementRemoved)
            {
                // An empty sqref never approves removal, because ranges.Count must be positive.
                return ranges.Count > 0 && ranges.All(range => TruncateRange(range, bounds, threshold) == null);
            }

            if (change.Kind != XmlChangeKind.AttributeChanged || !string.Equals(change.AttributeName, "sqref", StringComparison.Ordinal))
            {
                return false;
            }

            var truncated = ranges.Select(range => TruncateRange(range, bounds, threshold)).Where(range => range != null).ToList();
            var expected = string.Join(" ", truncated);
            return string.Equals(expected, change.NewValue, StringComparison.Ordinal);
        }

        /// <summary>
        /// Clamps one range to the content bounds. Example: bounds ending at (10, 4) with margin 0
        /// turn "B2:Z500" into "B2:D10". A range starting beyond the bounds plus the margin, or one
        /// that cannot be parsed, gives null.
        /// </summary>
        private static string TruncateRange(string range, Tuple<int, int, int, int> bounds, int threshold)
        {
            var parts = range.Split(':');
            var start = ParseCellReference(parts[0]);
            if (start == null)
            {
                return null;
            }

            var end = parts.Length > 1 ? ParseCellReference(parts[1]) : start;
            if (end == null)
            {
                return null;
            }

            if (start.Item1 > bounds.Item3 + threshold || start.Item2 > bounds.Item4 + threshold)
            {
                return null;
            }

            // The end never moves before the start or beyond its own original value, so a single
            // cell such as "C5" stays "C5".
            var clampedEndRow = Math.Min(end.Item1, Math.Max(start.Item1, bounds.Item3));
            var clampedEndColumn = Math.Min(end.Item2, Math.Max(start.Item2, bounds.Item4));
            if (clampedEndRow < start.Item1 || clampedEndColumn < start.Item2)
            {
                return null;
            }

            return FormatRange(start.Item1, start.Item2, clampedEndRow, clampedEndColumn);
        }

        /// <summary>
        /// Approves changing a style index on c@s, row@s or col@style. When the old index is in the
        /// remap, the new value must be its target. Example: remap {5→2} approves "5"→"2".
        /// </summary>
        private static bool IsStyleReferenceChange(XmlChange change, IReadOnlyDictionary<int, int> remap, bool normalizeInvalid, int styleTotal)
        {
            if (change.Kind != XmlChangeKind.AttributeChanged)
            {
                return false;
            }

            var parent = ParentName(change.Path);
            if (!(parent == "c" && change.AttributeName == "s")
                && !(parent == "row" && change.AttributeName == "s")
                && !(parent == "col" && change.AttributeName == "style"))
            {
                return false;
            }

            int oldIndex;
            int newIndex;
            if (int.TryParse(change.OldValue, out oldIndex) && remap.TryGetValue(oldIndex, out newIndex))
            {
                return string.Equals(change.NewValue, newIndex.ToString(), StringComparison.Ordinal);
            }

            // Otherwise normalization may set the index to "0" only when the old value is not an
            // integer, is negative, or is at or beyond the cellXfs count. A count of 0 disables
            // the upper check.
            var outOfRange = !int.TryParse(change.OldValue, out oldIndex) || oldIndex < 0 || (styleTotal > 0 && oldIndex >= styleTotal);
            return normalizeInvalid && string.Equals(change.NewValue, "0", StringComparison.Ordinal) && outOfRange;
        }

        private static string ParentName(string path)
        {
            var slash = path.LastIndexOf('/');
            return slash >= 0 ? path.Substring(slash + 1) : string.Empty;
        }

        /// <summary>
        /// Approves removing a control element whose id attribute, matched by local name in any
        /// namespace, is not among the relationship ids that survive in the repaired sheet.
        /// </summary>
        private static bool IsOrphanedControlRemoval(XmlChange change, XDocument beforeDoc, ISet<string> survivingRelationshipIds)
        {
            if (change.Kind != XmlChangeKind.ElementRemoved)
            {
                return false;
            }

            if (!change.Path.EndsWith("/control", StringComparison.Ordinal))
            {
                return false;
            }

            if (beforeDoc == null || beforeDoc.Root == null)
            {
                return false;
            }

            // The removed control is found in the source by its id key or by position.
            var removed = FindByKeyOrSibling(beforeDoc, change, "id");
            if (removed == null)
            {
                return false;
            }

            var idValue = (string)removed.Attributes().FirstOrDefault(attribute => attribute.Name.LocalName == "id") ?? string.Empty;
            return !survivingRelationshipIds.Contains(idValue);
        }

        /// <summary>
        /// A wrapper directly inside controls may go only when every control it wraps lost its
        /// relationship, as the repair removes it; a wrapper with no control qualifies too.
        /// </summary>
        private static bool IsOrphanedAlternateContentRemoval(XmlChange change, XDocument beforeDoc, ISet<string> survivingRelationshipIds)
        {
            // Only removals of an AlternateContent directly under controls are considered.
            if (change.Kind != XmlChangeKind.ElementRemoved
                || !change.Path.EndsWith("/controls/AlternateContent", StringComparison.Ordinal)
                || beforeDoc == null || beforeDoc.Root == null)
            {
                return false;
            }

            // Uses the first controls element that has an AlternateContent at the change's
            // position. The position is counted among that element's AlternateContent children.
            var block = beforeDoc.Descendants().Where(item => item.Name.LocalName == "controls")
                .Select(controls => controls.Elements().Where(item => item.Name.LocalName == "AlternateContent").ElementAtOrDefault(change.Ordinal))
                .FirstOrDefault(item => item != null);
            // Control ids are read by the local name "id", as in IsOrphanedControlRemoval.
            return block != null && block.Descendants().Where(item => item.Name.LocalName == "control")
                .All(control => !survivingRelationshipIds.Contains((string)control.Attributes().FirstOrDefault(attribute => attribute.Name.LocalName == "id") ?? string.Empty));
        }

        /// <summary>
        /// Returns the first element in document order that has exactly ordinal same-named earlier
        /// siblings. Example: ordinal 0 finds the first element of that name that leads its sibling
        /// group. A negative ordinal gives null.
        /// </summary>
        private static XElement FindSiblingByOrdinal(XDocument document, string leafName, int ordinal)
        {
            if (document == null || document.Root == null || ordinal < 0)
            {
                return null;
            }

            foreach (var candidate in document.Descendants().Where(item => string.Equals(item.Name.LocalName, leafName, StringComparison.OrdinalIgnoreCase)))
            {
                var siblings = candidate.ElementsBeforeSelf().Count(item => string.Equals(item.Name.LocalName, leafName, StringComparison.OrdinalIgnoreCase));
                if (siblings == ordinal)
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Finds the source element a change refers to, trying three ways in order. First, a parent
        /// whose r equals the parent key, taking the leaf child at the ordinal. Second, any leaf
        /// element whose key attribute equals the key. Third, the leaf element at the ordinal in
        /// document order.
        /// </summary>
        private static XElement FindByKeyOrSibling(XDocument document, XmlChange change, string keyAttribute)
        {
            if (document == null || document.Root == null)
            {
                return null;
            }

            // Parent lookup compares r without regard to case and needs the parent to actually
            // hold a child with the leaf name.
            if (!string.IsNullOrEmpty(change.ParentKey) && change.ParentKey.Length > 0)
            {
                var leaf = change.Path.Substring(change.Path.LastIndexOf('/') + 1);
                var parent = document.Descendants().FirstOrDefault(item =>
                    string.Equals((string)item.Attributes().FirstOrDefault(attribute => attribute.Name.LocalName == "r"), change.ParentKey, StringComparison.OrdinalIgnoreCase)
                    && item.Elements().Any(child => child.Name.LocalName == leaf));
                if (parent != null)
                {
                    var siblings = parent.Elements().Where(item => string.Equals(item.Name.LocalName, leaf, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (change.Ordinal >= 0 && change.Ordinal < siblings.Count)
                    {
                        return siblings[change.Ordinal];
                    }
                }
            }

            // The key comparison here is ordinal, unlike the parent lookup above.
            if (!string.IsNullOrEmpty(change.Key))
            {
                var leaf = change.Path.Substring(change.Path.LastIndexOf('/') + 1);
                var match = document.Descendants().Where(item => string.Equals(item.Name.LocalName, leaf, StringComparison.OrdinalIgnoreCase)).FirstOrDefault(item =>
                    string.Equals((string)item.Attributes().FirstOrDefault(attribute => attribute.Name.LocalName == keyAttribute), change.Key, StringComparison.Ordinal));
                if (match != null)
                {
                    return match;
                }
            }

            // The last fallback counts across the whole document, not within one parent.
            if (change.Ordinal >= 0)
            {
                var leaf = change.Path.Substring(change.Path.LastIndexOf('/') + 1);
                var siblings = document.Descendants().Where(item => string.Equals(item.Name.LocalName, leaf, StringComparison.OrdinalIgnoreCase)).ToList();
                if (change.Ordinal < siblings.Count)
                {
                    return siblings[change.Ordinal];
                }
            }

            return null;
        }

        /// <summary>
        /// Approves changes in other parts only for legacy-control removal. That covers VML shapes
        /// the planner judges invalid and drawing AlternateContent blocks whose cNvPr name mentions
        /// a host control or ActiveX.
        /// </summary>
        private static void BuildGenericApprovals(XDocument beforeDoc, XDocument afterDoc, string partName, WorkbookRepairPlan plan, List<Func<XmlChange, bool>> approved)
        {
            var codes = new HashSet<string>(plan.Actions.Select(action => action.Code), StringComparer.OrdinalIgnoreCase);
            if (!codes.Contains("REMOVE_INVALID_LEGACY_CONTROLS"))
            {
                return;
            }

            // A VML shape removal must carry a key that names a shape id present in the source.
            if (partName.EndsWith(".vml", StringComparison.OrdinalIgnoreCase))
            {
                approved.Add(change =>
                {
                    if (change.Kind == XmlChangeKind.ElementRemoved && !string.IsNullOrEmpty(change.Key))
                    {
                        var shape = beforeDoc.Descendants().FirstOrDefault(item => item.Name.LocalName == "shape" && string.Equals((string)item.Attribute("id"), change.Key, StringComparison.Ordinal));
                        if (shape != null)
                        {
                            return OpenXmlPackageRepairPlanner.IsInvalidLegacyControlShape(shape);
                        }
                    }

                    return false;
                });
            }

            // Drawing removals are matched by position among AlternateContent elements.
            if (partName.StartsWith("xl/drawings/", StringComparison.OrdinalIgnoreCase))
            {
                approved.Add(change =>
                {
                    if (change.Kind == XmlChangeKind.ElementRemoved)
                    {
                        var before = FindSiblingByOrdinal(beforeDoc, "AlternateContent", change.Ordinal);
                        if (before != null)
                        {
                            // Names are searched for the two markers as substrings, ignoring case.
                            return before.Descendants().Any(child => child.Name.LocalName == "cNvPr" && (
                                ((string)child.Attribute("name") ?? string.Empty).IndexOf("Host Control", StringComparison.OrdinalIgnoreCase) >= 0
                                || ((string)child.Attribute("name") ?? string.Empty).IndexOf("ActiveX", StringComparison.OrdinalIgnoreCase) >= 0));
                        }
                    }

                    return false;
                });
            }
        }

        /// <summary>
        /// Parses references such as "$AB$12". Leading and middle '$' signs are skipped and letters
        /// are read as a bijective base-26 column, so A=1 and AB=1×26+2=28. The row must be a
        /// positive integer. "A0", "12" and empty text give false.
        /// </summary>
        private static bool TryParseCellReference(string value, out int row, out int column)
        {
            row = 0;
            column = 0;
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            var index = 0;
            while (index < value.Length && value[index] == '$')
            {
                index++;
            }

            while (index < value.Length && char.IsLetter(value[index]))
            {
                column = column * 26 + (char.ToUpperInvariant(value[index]) - 'A' + 1);
                index++;
            }

            while (index < value.Length && value[index] == '$')
            {
                index++;
            }

            return column > 0 && int.TryParse(value.Substring(index), out row) && row > 0;
        }

        /// <summary>
        /// Returns a (row, column) tuple, or null when parsing fails.
        /// </summary>
        private static Tuple<int, int> ParseCellReference(string value)
        {
            int row;
            int column;
            return TryParseCellReference(value, out row, out column) ? Tuple.Create(row, column) : null;
        }

        /// <summary>
        /// Writes a column number as letters. Example: 28 becomes 27, whose remainder 1 gives 'B',
        /// then 27/26 = 1 becomes 0, giving 'A', so the result is "AB" followed by the row.
        /// </summary>
        private static string FormatCell(int row, int column)
        {
            var letters = string.Empty;
            while (column > 0)
            {
                column--;
                letters = ((char)('A' + (column % 26))).ToString() + letters;
                column /= 26;
            }

            return letters + row.ToString();
        }

        /// <summary>
        /// A range whose corners coincide collapses to one cell, so (1, 1, 1, 1) gives "A1".
        /// </summary>
        private static string FormatRange(int minRow, int minColumn, int maxRow, int maxColumn)
        {
            var start = FormatCell(minRow, minColumn);
            var end = FormatCell(maxRow, maxColumn);
            return string.Equals(start, end, StringComparison.Ordinal) ? start : start + ":" + end;
        }

        /// <summary>
        /// Compares SHA-256 digests of the two entries' decompressed streams.
        /// </summary>
        private static bool ContentHashMatches(ZipArchiveEntry before, ZipArchiveEntry after)
        {
            using (var beforeStream = before.Open())
            using (var afterStream = after.Open())
            using (var beforeSha = System.Security.Cryptography.SHA256.Create())
            using (var afterSha = System.Security.Cryptography.SHA256.Create())
            {
                var beforeHash = beforeSha.ComputeHash(beforeStream);
                var afterHash = afterSha.ComputeHash(afterStream);
                return beforeHash.SequenceEqual(afterHash);
            }
        }

        /// <summary>
        /// Formats a location for messages. Defined names, whose references start with '#', and
        /// empty references show the part alone. Validation references and cells show
        /// "part#reference".
        /// </summary>
        private static string Describe(string partName, string cellReference)
        {
            return string.IsNullOrEmpty(cellReference) || cellReference.StartsWith("#", StringComparison.Ordinal) && !cellReference.StartsWith("#validation", StringComparison.Ordinal)
                ? partName
                : partName + "#" + cellReference;
        }

        /// <summary>
        /// Collects the unused link indexes from analysis once per link-pruning action. Without
        /// analysis the set stays empty.
        /// </summary>
        private static HashSet<int> BuildAuthorizedExternalReferenceIndexes(WorkbookRepairPlan plan, OpenXmlWorkbookRepairAnalysis analysis)
        {
            var indexes = new HashSet<int>();
            foreach (var action in plan.Actions)
            {
                if (action.Code == "PRUNE_UNUSED_EXTERNAL_LINKS" && analysis != null)
                {
                    indexes.UnionWith(analysis.UnusedExternalLinkIndexes);
                }
            }

            return indexes;
        }

        /// <summary>
        /// Gathers every external index used in the source package. Defined names are read from the
        /// workbook part, and formula elements are streamed from other XML parts outside
        /// xl/externalLinks/. A part that fails to load or read keeps whatever indexes were
        /// collected before the failure.
        /// </summary>
        private static HashSet<int> CollectReferencedExternalLinkIndexes(ZipArchive archive, CancellationToken cancellationToken)
        {
            var result = new HashSet<int>();
            // DTDs are prohibited and no resolver is set, so a part that declares a DTD raises an
            // exception. The catch below swallows it, and that part adds nothing.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersFromEntities = 0
            };
            // The entry list is copied before the loop. Only names ending in .xml are scanned, so
            // .rels and .vml parts are skipped.
            foreach (var entry in archive.Entries.Where(item => item.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)).ToList())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var normalized = OpenXmlPackageRepairPlanner.Normalize(entry.FullName);
                if (string.Equals(normalized, "xl/workbook.xml", StringComparison.OrdinalIgnoreCase))
                {
                    XDocument workbook;
                    try
                    {
                        workbook = OpenXmlPackageRepairPlanner.LoadXml(entry);
                    }
                    catch
                    {
                        continue;
                    }

                    if (workbook == null || workbook.Root == null)
                    {
                        continue;
                    }

                    foreach (var definedName in workbook.Descendants().Where(item => item.Name.LocalName == "definedName"))
                    {
                        AddExternalReferenceIndexes(definedName.Value, result);
                    }
                }
                else if (!normalized.StartsWith("xl/externalLinks/", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        using (var stream = entry.Open())
                        using (var reader = XmlReader.Create(stream, settings))
                        {
                            if (!reader.Read())
                            {
                                continue;
                            }

                            do
                            {
                                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "f")
                                {
                                    AddExternalReferenceIndexes(reader.ReadElementContentAsString(), result);
                                }
                            }
                            while (reader.Read());
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Adds every positive bracketed index in the formula. "[0]" and non-numeric text are
        /// ignored, and null counts as empty.
        /// </summary>
        private static void AddExternalReferenceIndexes(string formula, ISet<int> result)
        {
            foreach (Match match in ExternalReference.Matches(formula ?? string.Empty))
            {
                int index;
                if (int.TryParse(match.Value.Trim('[', ']'), out index) && index > 0)
                {
                    result.Add(index);
                }
            }
        }

        /// <summary>
        /// Approves relationship removals. These are the ids of authorized external references in
        /// any part, all external-link and calc-chain relationships for link and chain actions, ids
        /// named by broken-relationship actions for this part, and control relationships on sheet
        /// relationships parts.
        /// </summary>
        private static void BuildRelsApprovals(XDocument beforeDoc, XDocument afterDoc, string partName, WorkbookRepairPlan plan, OpenXmlWorkbookRepairAnalysis analysis, WorkbookFacts facts, HashSet<int> authorizedRemovedLinkIndexes, List<Func<XmlChange, bool>> approved)
        {
            var codes = new HashSet<string>(plan.Actions.Select(action => action.Code), StringComparer.OrdinalIgnoreCase);
            // The predicate added just below reads this set when it runs. Ids added later in this
            // method are therefore approved too.
            var removedIds = new HashSet<string>(
                facts.ExternalReferences.Where(item => authorizedRemovedLinkIndexes.Contains(item.Index)).Select(item => item.Id),
                StringComparer.Ordinal);
            approved.Add(change => IsRelationshipRemoval(change, beforeDoc, string.Empty) && removedIds.Contains(change.Key ?? string.Empty));
            if (codes.Contains("PRUNE_UNUSED_EXTERNAL_LINKS") || codes.Contains("DETACH_EXTERNAL_LINKS_PRESERVE_CACHED_VALUES") || codes.Contains("REMOVE_CALCULATION_CHAIN"))
            {
                // A type matches when it ends with the suffix, ignoring case.
                approved.Add(change => IsRelationshipRemoval(change, beforeDoc, "/externalLink") || IsRelationshipRemoval(change, beforeDoc, "/calcChain"));
            }

            foreach (var action in plan.Actions)
            {
                if (action.Code != "REMOVE_UNREFERENCED_BROKEN_RELATIONSHIP")
                {
                    continue;
                }

                foreach (var affected in action.AffectedParts ?? Enumerable.Empty<string>())
                {
                    // Example: affected "xl/_rels/workbook.xml.rels#rId9" while checking that part
                    // adds "rId9". A '#' at the start or the end adds nothing.
                    var hash = (affected ?? string.Empty).LastIndexOf('#');
                    if (hash > 0 && hash != affected.Length - 1 && string.Equals(OpenXmlPackageRepairPlanner.Normalize(affected.Substring(0, hash)), partName, StringComparison.OrdinalIgnoreCase))
                    {
                        removedIds.Add(affected.Substring(hash + 1));
                    }
                }
            }

            if (codes.Contains("REMOVE_INVALID_LEGACY_CONTROLS") && partName.StartsWith("xl/worksheets/_rels/", StringComparison.OrdinalIgnoreCase))
            {
                approved.Add(change => IsRelationshipRemoval(change, beforeDoc, "/control"));
            }
        }

        /// <summary>
        /// True for a Relationship removal. With an empty suffix any such removal qualifies.
        /// Otherwise the source relationship is found by Id, or else by position among all
        /// Relationship elements, and its Type must end with the suffix.
        /// </summary>
        private static bool IsRelationshipRemoval(XmlChange change, XDocument beforeDoc, string typeSuffix)
        {
            if (change.Kind != XmlChangeKind.ElementRemoved)
            {
                return false;
            }

            var slash = change.Path.LastIndexOf('/');
            if (!string.Equals(slash < 0 ? change.Path : change.Path.Substring(slash + 1), "Relationship", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (string.IsNullOrEmpty(typeSuffix))
            {
                return true;
            }

            if (beforeDoc == null || beforeDoc.Root == null)
            {
                return false;
            }

            var relationships = beforeDoc.Descendants().Where(item => item.Name.LocalName == "Relationship").ToList();
            if (change.Key != null && change.Key.Length > 0)
            {
                var match = relationships.FirstOrDefault(item => string.Equals((string)item.Attributes().FirstOrDefault(attribute => attribute.Name.LocalName == "Id"), change.Key, StringComparison.Ordinal));
                if (match != null)
                {
                    return (TypeOf(match) ?? string.Empty).EndsWith(typeSuffix, StringComparison.OrdinalIgnoreCase);
                }
            }

            if (change.Ordinal >= 0 && change.Ordinal < relationships.Count)
            {
                return (TypeOf(relationships[change.Ordinal]) ?? string.Empty).EndsWith(typeSuffix, StringComparison.OrdinalIgnoreCase);
            }

            return false;

            string TypeOf(XElement element)
            {
                return (string)element.Attributes().FirstOrDefault(attribute => attribute.Name.LocalName == "Type");
            }
        }

        /// <summary>
        /// Approves removing a content-type Override whose PartName equals a removed part, or
        /// starts with a removed folder prefix ending in '/'. Example: "/xl/activeX/" approves
        /// "/xl/activeX/activeX1.xml".
        /// </summary>
        private static void BuildContentTypeApprovals(XDocument beforeDoc, XDocument afterDoc, HashSet<string> contentRemovalParts, List<Func<XmlChange, bool>> approved)
        {
            approved.Add(change => IsElementRemoval(change, "Override")
                && contentRemovalParts.Any(prefix => prefix.EndsWith("/", StringComparison.Ordinal)
                    ? (change.Key ?? string.Empty).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    : string.Equals(change.Key, prefix, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Matches an element removal by its leaf name, ignoring case.
        /// </summary>
        private static bool IsElementRemoval(XmlChange change, string elementName)
        {
            if (change.Kind != XmlChangeKind.ElementRemoved)
            {
                return false;
            }

            var slash = change.Path.LastIndexOf('/');
            return string.Equals(slash < 0 ? change.Path : change.Path.Substring(slash + 1), elementName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Collects defined names that may be removed. That covers names listed by analysis for
        /// name pruning, every name with an external index for detaching, and names that use a
        /// removed index for link pruning. A definedName without a name attribute adds an empty
        /// string.
        /// </summary>
        private static HashSet<string> BuildAuthorizedDefinedNameRemovals(WorkbookRepairPlan plan, OpenXmlWorkbookRepairAnalysis analysis, XDocument beforeDoc, HashSet<int> removedIndexes)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var action in plan.Actions)
            {
                if (action.Code == "PRUNE_BROKEN_DEFINED_NAMES" || action.Code == "PRUNE_UNUSED_DEFINED_NAMES")
                {
                    if (analysis != null)
                    {
                        result.UnionWith(analysis.DefinedNamesToRemove);
                    }
                }

                if (action.Code == "DETACH_EXTERNAL_LINKS_PRESERVE_CACHED_VALUES" || action.Code == "PRUNE_UNUSED_EXTERNAL_LINKS")
                {
                    // Detaching matches any external index. Pruning matches only the indexes being
                    // removed.
                    Func<string, bool> isExternal = action.Code == "DETACH_EXTERNAL_LINKS_PRESERVE_CACHED_VALUES"
                        ? (Func<string, bool>)(value => ExternalReference.IsMatch(value ?? string.Empty))
                        : value => ReferencesAnyIndex(value ?? string.Empty, removedIndexes);
                    if (beforeDoc != null && beforeDoc.Root != null)
                    {
                        foreach (var definedName in beforeDoc.Descendants().Where(item => item.Name.LocalName == "definedName"))
                        {
                            if (isExternal(definedName.Value))
                            {
                                result.Add((string)definedName.Attributes().FirstOrDefault(attribute => attribute.Name.LocalName == "name") ?? string.Empty);
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Lists the parts that may be deleted, each prefixed with '/'; entries ending in '/' stand
        /// for folders. For detaching, the link targets of removed indexes are listed along with
        /// any other non-relationships external-link part that no kept reference targets. The
        /// calculation chain is always listed for detaching.
        /// </summary>
        private static HashSet<string> ComputeRemovedContentParts(ZipArchive beforeArchive, OpenXmlWorkbookRepairAnalysis analysis, HashSet<int> removedIndexesForDetach, WorkbookRepairPlan plan, CancellationToken cancellationToken)
        {
            var parts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var codes = new HashSet<string>(plan.Actions.Select(action => action.Code), StringComparer.OrdinalIgnoreCase);
            if (codes.Contains("PRUNE_UNUSED_EXTERNAL_LINKS") && analysis != null)
            {
                // Unused link parts come from analysis and get the same '/' prefix.
                parts.UnionWith(analysis.UnusedExternalLinkParts.Select(part => "/" + OpenXmlPackageRepairPlanner.Normalize(part)));
            }

            if (codes.Contains("REMOVE_CALCULATION_CHAIN"))
            {
                parts.Add("/xl/calcChain.xml");
            }

            if (codes.Contains("REMOVE_INVALID_LEGACY_CONTROLS"))
            {
                parts.Add("/xl/activeX/");
            }

            if (codes.Contains("DETACH_EXTERNAL_LINKS_PRESERVE_CACHED_VALUES"))
            {
                var workbookEntry = OpenXmlPackageRepairPlanner.FindEntry(beforeArchive, "xl/workbook.xml");
                if (workbookEntry != null)
                {
                    try
                    {
                        var workbook = OpenXmlPackageRepairPlanner.LoadXml(workbookEntry);
                        var references = workbook == null ? new List<XElement>() : workbook.Descendants().Where(item => item.Name.LocalName == "externalReference").ToList();
                        // Resolves each externalReference to its link part by position, giving
                        // pairs of index and target.
                        var targets = OpenXmlWorkbookRepairAnalysis.ReadExternalLinkTargetsByIndex(beforeArchive, references);
                        var referencedTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var pair in targets)
                        {
                            if (removedIndexesForDetach.Contains(pair.Key))
                            {
                                parts.Add("/" + OpenXmlPackageRepairPlanner.Normalize(pair.Value));
                            }
                            else
                            {
                                referencedTargets.Add(OpenXmlPackageRepairPlanner.Normalize(pair.Value));
                            }
                        }

                        // External-link parts that no kept reference points to are also removable,
                        // which covers link parts no reference lists.
                        foreach (var entry in beforeArchive.Entries)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            var normalized = OpenXmlPackageRepairPlanner.Normalize(entry.FullName);
                            if (!normalized.StartsWith("xl/externalLinks/", StringComparison.OrdinalIgnoreCase)
                                || normalized.IndexOf("/_rels/", StringComparison.OrdinalIgnoreCase) >= 0
                                || entry.FullName.EndsWith(".rels", StringComparison.OrdinalIgnoreCase)
                                || referencedTargets.Contains(normalized))
                            {
                                continue;
                            }

                            parts.Add("/" + normalized);
                        }
                    }
                    catch (XmlException)
                    {
                    }
                }

                // Added even when the workbook part is missing or fails to parse.
                parts.Add("/xl/calcChain.xml");
            }

            return parts;
        }

        /// <summary>
        /// Decides whether a write-set part may be missing after repair. The part must be listed as
        /// removed, fall under the ActiveX folder or a removed folder during control removal, or be
        /// named by a duplicate-part action. A relationships part also qualifies when its owner
        /// part qualifies.
        /// </summary>
        private static bool IsApprovedEntryRemoval(string partName, WorkbookRepairPlan plan, OpenXmlWorkbookRepairAnalysis analysis, HashSet<string> contentRemovalParts, ZipArchive beforeArchive)
        {
            var codes = new HashSet<string>(plan.Actions.Select(action => action.Code), StringComparer.OrdinalIgnoreCase);
            if (contentRemovalParts.Contains("/" + partName))
            {
                return true;
            }

            if (codes.Contains("REMOVE_INVALID_LEGACY_CONTROLS")
                && (partName.StartsWith("xl/activeX", StringComparison.OrdinalIgnoreCase)
                    || contentRemovalParts.Any(prefix => prefix.EndsWith("/", StringComparison.Ordinal) && ("/" + partName).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))))
            {
                return true;
            }

            if (codes.Contains("REMOVE_IDENTICAL_DUPLICATE_PART"))
            {
                // Only the first duplicate-part action's named parts are used.
                var duplicateParts = plan.Actions.FirstOrDefault(action => action.Code == "REMOVE_IDENTICAL_DUPLICATE_PART")?.AffectedParts;
                var normalizedDuplicates = new HashSet<string>(
                    (duplicateParts ?? Enumerable.Empty<string>()).Select(part => OpenXmlPackageRepairPlanner.Normalize(part)),
                    StringComparer.OrdinalIgnoreCase);
                if (normalizedDuplicates.Contains(partName))
                {
                    return true;
                }
            }

            // Example: "xl/externalLinks/_rels/externalLink1.xml.rels" maps to the owner
            // "xl/externalLinks/externalLink1.xml". A name starting with "_rels/" has no owner, so
            // it is not checked this way.
            var relsIndex = partName.IndexOf("/_rels/", StringComparison.OrdinalIgnoreCase);
            if (relsIndex > 0 && partName.EndsWith(".rels", StringComparison.OrdinalIgnoreCase))
            {
                var ownerPart = partName.Substring(0, relsIndex + 1)
                    + partName.Substring(relsIndex + "/_rels/".Length, partName.Length - relsIndex - "/_rels/".Length - ".rels".Length);
                if (IsApprovedEntryRemoval(ownerPart, plan, analysis, contentRemovalParts, beforeArchive))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds the map from original cellXfs indexes to final indexes, following the compiler's
        /// action order, and records whether invalid references are being normalized. A missing or
        /// unparsable styles part, or one with no cellXfs, gives an empty map.
        /// </summary>
        private static StyleIndexMap BuildStyleRemapTable(ZipArchive beforeArchive, WorkbookRepairPlan plan, ICollection<string> violations)
        {
            var result = new StyleIndexMap();
            var stylesEntry = OpenXmlPackageRepairPlanner.FindEntry(beforeArchive, "xl/styles.xml");
            if (stylesEntry == null)
            {
                return result;
            }

            XDocument beforeStyles;
            try
            {
                beforeStyles = OpenXmlPackageRepairPlanner.LoadXml(stylesEntry);
            }
            catch
            {
                return result;
            }

            var cellXfs = beforeStyles == null || beforeStyles.Root == null ? null : beforeStyles.Descendants().FirstOrDefault(item => item.Name.LocalName == "cellXfs");
            if (cellXfs == null)
            {
                return result;
            }

            // The source cellXfs count is the upper bound used when IsStyleReferenceChange tests
            // whether an index is out of range.
            result.StyleTotal = cellXfs.Elements().Count();
            foreach (var action in WorkbookPlanCompiler.OrderActions(plan.Actions))
            {
                if (action.Code == "DEDUPLICATE_CELL_STYLES")
                {
                    result.CellStyleRemap = BuildDeduplicateRemap(cellXfs);
                }
                else if (action.Code == "PRUNE_UNUSED_CELL_STYLES")
                {
                    // Used indexes are read from the source archive, then translated through any
                    // deduplication map already built.
                    var previousUsed = OpenXmlCellStyleAnalysis.Create(beforeArchive, null).UsedIndexes.ToList();
                    result.CellStyleRemap = BuildPruneRemap(cellXfs, previousUsed, result.CellStyleRemap);
                }
                else if (action.Code == "NORMALIZE_INVALID_CELL_STYLE_REFERENCES")
                {
                    result.NormalizeInvalidStyleReferences = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Maps each xf to the position of the first xf with identical serialized text. Example:
        /// xfs [A, B, A, C] give {0→0, 1→1, 2→0, 3→2}.
        /// </summary>
        private static Dictionary<int, int> BuildDeduplicateRemap(XElement cellXfs)
        {
            var kept = new Dictionary<string, int>(StringComparer.Ordinal);
            var result = new Dictionary<int, int>();
            var originals = cellXfs.Elements().ToList();
            for (var index = 0; index < originals.Count; index++)
            {
                // Two xfs count as identical only when their unformatted XML, including attribute
                // order, is the same.
                var key = originals[index].ToString(SaveOptions.DisableFormatting);
                int target;
                if (!kept.TryGetValue(key, out target))
                {
                    target = kept.Count;
                    kept[key] = target;
                }

                result[index] = target;
            }

            return result;
        }

        /// <summary>
        /// Keeps index 0 and the used indexes within range, then renumbers the kept ones densely.
        /// After deduplication the used set is first mapped into deduplicated indexes. Example:
        /// dedup {0→0, 1→1, 2→0, 3→2} with used {2, 3} keeps {0, 2}, and composing gives {0→0, 2→0,
        /// 3→1}. Index 1 is dropped.
        /// </summary>
        private static Dictionary<int, int> BuildPruneRemap(XElement cellXfs, IReadOnlyList<int> usedIndexes, IReadOnlyDictionary<int, int> previousMap)
        {
            var originals = cellXfs.Elements().ToList();
            // Index 0 is always kept, even when no cell uses it.
            var retained = new HashSet<int>(usedIndexes.Where(index => index >= 0 && index < originals.Count)) { 0 };
            if (previousMap.Count > 0)
            {
                retained = new HashSet<int>(retained.Select(index => previousMap.ContainsKey(index) ? previousMap[index] : index)) { 0 };
            }

            var result = new Dictionary<int, int>();
            var next = 0;
            for (var index = 0; index < originals.Count; index++)
            {
                if (retained.Contains(index))
                {
                    result[index] = next;
                    next++;
                }
            }

            if (previousMap.Count > 0)
            {
                // Keys the result by original indexes by passing them through the dedup map first.
                var composed = new Dictionary<int, int>();
                foreach (var pair in previousMap)
                {
                    int mapped;
                    if (result.TryGetValue(pair.Value, out mapped))
                    {
                        composed[pair.Key] = mapped;
                    }
                }

                return composed;
            }

            return result;
        }

        /// <summary>
        /// Predicts the exact styles.xml changes. It replays the plan's style actions, in compiler
        /// order, on a copy of the source styles and diffs the copy against the source. With no
        /// style action, or no loadable styles part, the list is empty and every styles change is
        /// rejected.
        /// </summary>
        private static IReadOnlyList<XmlChange> BuildExpectedStyleOps(ZipArchive beforeArchive, WorkbookRepairPlan plan, ICollection<string> violations)
        {
            if (plan.Actions.Count(action => action.Code == "REWRITE_STYLE_COUNTS" || action.Code == "DEDUPLICATE_CELL_STYLES" || action.Code == "PRUNE_UNUSED_CELL_STYLES" || action.Code == "PRUNE_UNUSED_NAMED_STYLES" || action.Code == "DEDUPLICATE_STYLE_COMPONENTS" || action.Code == "NORMALIZE_INVALID_CELL_STYLE_REFERENCES") == 0)
            {
                return new List<XmlChange>().AsReadOnly();
            }

            var stylesEntry = OpenXmlPackageRepairPlanner.FindEntry(beforeArchive, "xl/styles.xml");
            if (stylesEntry == null)
            {
                return new List<XmlChange>().AsReadOnly();
            }

            XDocument beforeStyles;
            try
            {
                beforeStyles = OpenXmlPackageRepairPlanner.LoadXml(stylesEntry);
            }
            catch
            {
                return new List<XmlChange>().AsReadOnly();
            }

            // Copying the document leaves the source as a clean baseline for the final diff.
            var expected = new XDocument(beforeStyles);
            // Tracks the deduplication remap so a later prune interprets used indexes in the
            // deduplicated numbering.
            var runningMap = new Dictionary<int, int>();
            foreach (var action in WorkbookPlanCompiler.OrderActions(plan.Actions))
            {
                if (action.Code == "REWRITE_STYLE_COUNTS")
                {
                    ApplyRewriteStyleCounts(expected);
                }
                else if (action.Code == "DEDUPLICATE_CELL_STYLES")
                {
                    runningMap = CombineStyleMap(runningMap, ApplyDeduplicateCellStyles(expected));
                }
                else if (action.Code == "PRUNE_UNUSED_CELL_STYLES")
                {
                    // Used indexes come from the source cells and are translated through the remap
                    // so far.
                    var normalizedUsed = OpenXmlCellStyleAnalysis.Create(beforeArchive, null).UsedIndexes.Select(index => runningMap.ContainsKey(index) ? runningMap[index] : index).ToList();
                    ApplyPruneUnusedCellStyles(expected, normalizedUsed);
                }
                else if (action.Code == "PRUNE_UNUSED_NAMED_STYLES")
                {
                    ApplyPruneUnusedNamedStyles(expected);
                }
                else if (action.Code == "DEDUPLICATE_STYLE_COMPONENTS")
                {
                    ApplyDeduplicateStyleComponents(expected);
                }
                else if (action.Code == "NORMALIZE_INVALID_CELL_STYLE_REFERENCES")
                {
                    ApplyNormalizeCellStyleReferences(expected);
                }
            }

            // Uses the same key table as the actual styles diff, so ExpectedMatches compares
            // changes keyed the same way.
            return PackageXmlChangeScanner.Diff(beforeStyles, expected, KeyAttributesFor("xl/styles.xml"));
        }

        /// <summary>
        /// Composes two index maps. Previous targets are passed through next, and keys found only
        /// in next are added as they are. Example: previous {3→1} and next {1→0} give {3→0, 1→0}.
        /// </summary>
        private static Dictionary<int, int> CombineStyleMap(IReadOnlyDictionary<int, int> previous, IReadOnlyDictionary<int, int> next)
        {
            var result = new Dictionary<int, int>();
            foreach (var pair in previous)
            {
                int mapped;
                result[pair.Key] = next.TryGetValue(pair.Value, out mapped) ? mapped : pair.Value;
            }

            foreach (var pair in next)
            {
                if (!result.ContainsKey(pair.Key))
                {
                    result[pair.Key] = pair.Value;
                }
            }

            return result;
        }

        /// <summary>
        /// Replaces cellXfs with copies of the first occurrence of each distinct xf, sets count,
        /// and returns the old-to-new map. A styles part without cellXfs returns an empty map and
        /// changes nothing.
        /// </summary>
        private static Dictionary<int, int> ApplyDeduplicateCellStyles(XDocument styles)
        {
            var cellXfs = styles.Descendants().FirstOrDefault(item => item.Name.LocalName == "cellXfs");
            var remap = new Dictionary<int, int>();
            if (cellXfs == null)
            {
                return remap;
            }

            var kept = new Dictionary<string, int>(StringComparer.Ordinal);
            var unique = new List<XElement>();
            var existing = cellXfs.Elements().ToList();
            for (var index = 0; index < existing.Count; index++)
            {
                var key = existing[index].ToString(SaveOptions.DisableFormatting);
                int target;
                if (!kept.TryGetValue(key, out target))
                {
                    target = unique.Count;
                    kept[key] = target;
                    unique.Add(new XElement(existing[index]));
                }

                remap[index] = target;
            }

            // The old children are removed only after the copies are made, so the copies are
            // unaffected.
            cellXfs.Elements().Remove();
            foreach (var item in unique)
            {
                cellXfs.Add(item);
            }

            cellXfs.SetAttributeValue("count", unique.Count);
            return remap;
        }

        /// <summary>
        /// Two changes match only when kind, path, key, parent key, ordinal, attribute and both
        /// values are all equal, with null treated as empty.
        /// </summary>
        private static bool ExpectedMatches(XmlChange expected, XmlChange actual)
        {
            return expected.Kind == actual.Kind
                   && string.Equals(expected.Path, actual.Path, StringComparison.Ordinal)
                   && string.Equals(expected.Key ?? string.Empty, actual.Key ?? string.Empty, StringComparison.Ordinal)
                   && string.Equals(expected.ParentKey ?? string.Empty, actual.ParentKey ?? string.Empty, StringComparison.Ordinal)
                   && expected.Ordinal == actual.Ordinal
                   && string.Equals(expected.AttributeName ?? string.Empty, actual.AttributeName ?? string.Empty, StringComparison.Ordinal)
                   && string.Equals(expected.OldValue ?? string.Empty, actual.OldValue ?? string.Empty, StringComparison.Ordinal)
                   && string.Equals(expected.NewValue ?? string.Empty, actual.NewValue ?? string.Empty, StringComparison.Ordinal);
        }

        /// <summary>
        /// Sets count to the actual number of children on each listed collection that is a direct
        /// child of the styles root.
        /// </summary>
        private static void ApplyRewriteStyleCounts(XDocument styles)
        {
            var collectionNames = new HashSet<string>(new[] { "numFmts", "fonts", "fills", "borders", "cellStyleXfs", "cellXfs", "cellStyles", "dxfs", "tableStyles" }, StringComparer.Ordinal);
            if (styles.Root == null)
            {
                return;
            }

            foreach (var collection in styles.Root.Elements().Where(item => collectionNames.Contains(item.Name.LocalName)))
            {
                collection.SetAttributeValue("count", collection.Elements().Count());
            }
        }

        /// <summary>
        /// Keeps index 0 and the used xfs in original order and sets count. Cell references are not
        /// renumbered here, since BuildStyleRemapTable predicts those separately.
        /// </summary>
        private static void ApplyPruneUnusedCellStyles(XDocument styles, IReadOnlyList<int> usedIndexes)
        {
            var cellXfs = styles.Descendants().FirstOrDefault(item => item.Name.LocalName == "cellXfs");
            if (cellXfs == null)
            {
                return;
            }

            var existing = cellXfs.Elements().ToList();
            var retained = new HashSet<int>(usedIndexes.Where(index => index >= 0 && index < existing.Count));
            // Index 0 stays whatever the usage data says.
            retained.Add(0);
            var kept = new List<XElement>();
            for (var index = 0; index < existing.Count; index++)
            {
                if (!retained.Contains(index))
                {
                    continue;
                }

                kept.Add(new XElement(existing[index]));
            }

            cellXfs.Elements().Remove();
            foreach (var item in kept)
            {
                cellXfs.Add(item);
            }

            cellXfs.SetAttributeValue("count", kept.Count);
        }

        /// <summary>
        /// Drops custom cellStyle entries whose xfId no cellXfs entry uses; built-in ones and
        /// "Normal" are kept. It then compacts cellStyleXfs to index 0, the cellXfs references and
        /// the remaining cellStyles references, renumbering xfId in both lists. Missing
        /// cellStyleXfs or cellStyles changes nothing.
        /// </summary>
        private static void ApplyPruneUnusedNamedStyles(XDocument styles)
        {
            var cellStyleXfs = styles.Descendants().FirstOrDefault(item => item.Name.LocalName == "cellStyleXfs");
            var cellXfs = styles.Descendants().FirstOrDefault(item => item.Name.LocalName == "cellXfs");
            var cellStyles = styles.Descendants().FirstOrDefault(item => item.Name.LocalName == "cellStyles");
            if (cellStyleXfs == null || cellStyles == null)
            {
                return;
            }

            var styleXfs = cellStyleXfs.Elements().ToList();
            var retained = new HashSet<int>();
            if (cellXfs != null)
            {
                foreach (var formatting in cellXfs.Elements())
                {
                    int xid;
                    if (int.TryParse((string)formatting.Attribute("xfId"), out xid))
                    {
                        retained.Add(xid);
                    }
                }
            }

            // The list is copied so elements can be removed while iterating.
            foreach (var cellStyle in cellStyles.Elements().ToList())
            {
                var name = (string)cellStyle.Attribute("name") ?? string.Empty;
                int referencedXf;
                if (cellStyle.Attribute("builtinId") == null
                    && !string.Equals(name, "Normal", StringComparison.OrdinalIgnoreCase)
                    && int.TryParse((string)cellStyle.Attribute("xfId"), out referencedXf)
                    && !retained.Contains(referencedXf))
                {
                    cellStyle.Remove();
                }
            }

            // Retention is computed after the removals, so a dropped style's record is kept only
            // when something else still uses it.
            retained.Add(0);
            foreach (var cellStyle in cellStyles.Elements())
            {
                int xid;
                if (int.TryParse((string)cellStyle.Attribute("xfId"), out xid))
                {
                    retained.Add(xid);
                }
            }

            // Example: keeping {0, 2} out of three records maps 0→0 and 2→1.
            var indexMap = new Dictionary<int, int>();
            var retainedStyleXfs = new List<XElement>();
            for (var index = 0; index < styleXfs.Count; index++)
            {
                if (!retained.Contains(index))
                {
                    continue;
                }

                indexMap[index] = retainedStyleXfs.Count;
                retainedStyleXfs.Add(new XElement(styleXfs[index]));
            }

            // References to dropped records are left unchanged, because they have no entry in the
            // map.
            foreach (var attribute in cellStyles.Elements().Attributes("xfId").Concat(cellXfs == null ? Enumerable.Empty<XAttribute>() : cellXfs.Elements().Attributes("xfId")))
            {
                int formerReference;
                int newReference;
                if (int.TryParse(attribute.Value, out formerReference) && indexMap.TryGetValue(formerReference, out newReference))
                {
                    attribute.Value = newReference.ToString();
                }
            }

            cellStyleXfs.Elements().Remove();
            foreach (var item in retainedStyleXfs)
            {
                cellStyleXfs.Add(item);
            }

            cellStyleXfs.SetAttributeValue("count", retainedStyleXfs.Count);
            cellStyles.SetAttributeValue("count", cellStyles.Elements().Count());
        }

        /// <summary>
        /// Deduplicates fonts, fills and borders by serialized text and points the matching id
        /// attribute of every xf element, in any collection, at the kept copy. Example: fonts [F0,
        /// F1, F0] give {2→0}, so fontId "2" becomes "0" and count becomes 2.
        /// </summary>
        private static void ApplyDeduplicateStyleComponents(XDocument styles)
        {
            var containers = new[] { Tuple.Create("fonts", "fontId"), Tuple.Create("fills", "fillId"), Tuple.Create("borders", "borderId") };
            for (var containerIndex = 0; containerIndex < containers.Length; containerIndex++)
            {
                var component = containers[containerIndex];
                var container = styles.Descendants().FirstOrDefault(item => item.Name.LocalName == component.Item1);
                if (container == null)
                {
                    continue;
                }

                var components = container.Elements().ToList();
                var kept = new Dictionary<string, int>(StringComparer.Ordinal);
                var map = new Dictionary<int, int>();
                var unique = new List<XElement>();
                for (var index = 0; index < components.Count; index++)
                {
                    var key = components[index].ToString(SaveOptions.DisableFormatting);
                    int target;
                    if (!kept.TryGetValue(key, out target))
                    {
                        target = unique.Count;
                        kept[key] = target;
                        unique.Add(new XElement(components[index]));
                    }

                    map[index] = target;
                }

                // A collection with no duplicates is left untouched, including its count
                // attribute.
                if (unique.Count == components.Count)
                {
                    continue;
                }

                // Only ids that actually change are rewritten, so unchanged attributes produce no
                // diff entries.
                foreach (var attribute in styles.Descendants().Where(item => item.Name.LocalName == "xf").Attributes(component.Item2))
                {
                    int former;
                    int renumbered;
                    if (int.TryParse(attribute.Value, out former) && map.TryGetValue(former, out renumbered) && former != renumbered)
                    {
                        attribute.Value = renumbered.ToString();
                    }
                }

                container.Elements().Remove();
                foreach (var item in unique)
                {
                    container.Add(item);
                }

                container.SetAttributeValue("count", unique.Count);
            }
        }

        /// <summary>
        /// In cellXfs entries, sets each fontId, fillId, borderId or xfId that is non-numeric,
        /// negative or beyond its collection's size to "0". Example: with three fonts, fontId "7"
        /// becomes "0".
        /// </summary>
        private static void ApplyNormalizeCellStyleReferences(XDocument styles)
        {
            var counts = new Dictionary<string, int>(StringComparer.Ordinal)
            {
                { "fontId", CountChildrenOf(styles, "fonts") },
                { "fillId", CountChildrenOf(styles, "fills") },
                { "borderId", CountChildrenOf(styles, "borders") },
                { "xfId", CountChildrenOf(styles, "cellStyleXfs") }
            };
            foreach (var container in styles.Descendants().Where(item => item.Name.LocalName == "cellXfs"))
            {
                foreach (var xf in container.Elements())
                {
                    foreach (var component in counts)
                    {
                        var attribute = xf.Attribute(component.Key);
                        // A missing attribute, or a collection with no children, is left alone,
                        // because "0" would itself be out of range there.
                        if (attribute == null || component.Value <= 0)
                        {
                            continue;
                        }

                        int value;
                        if (!int.TryParse(attribute.Value, out value) || value < 0 || value >= component.Value)
                        {
                            attribute.Value = "0";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Counts the children of the first element with that name, or returns 0 when there is
        /// none.
        /// </summary>
        private static int CountChildrenOf(XDocument styles, string containerName)
        {
            var container = styles.Descendants().FirstOrDefault(item => item.Name.LocalName == containerName);
            return container == null ? 0 : container.Elements().Count();
        }

        /// <summary>
        /// Facts about the source workbook shared by the approval builders. It holds
        /// externalReference positions with their relationship ids and the names being renamed. If
        /// the workbook part is missing or unparsable, the facts stay empty and id-based approvals
        /// match nothing.
        /// </summary>
        private sealed class WorkbookFacts
        {
            public List<ExternalReferenceSnapshot> ExternalReferences = new List<ExternalReferenceSnapshot>();
            public HashSet<string> RenamedDefinedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            public WorkbookFacts(ZipArchive beforeArchive, OpenXmlWorkbookRepairAnalysis analysis)
            {
                var workbookEntry = OpenXmlPackageRepairPlanner.FindEntry(beforeArchive, "xl/workbook.xml");
                if (workbookEntry == null)
                {
                    return;
                }

                XDocument workbook;
                try
                {
                    workbook = OpenXmlPackageRepairPlanner.LoadXml(workbookEntry);
                }
                catch
                {
                    return;
                }

                if (workbook == null || workbook.Root == null)
                {
                    return;
                }

                var references = workbook.Descendants().Where(item => item.Name.LocalName == "externalReference").ToList();
                for (var index = 0; index < references.Count; index++)
                {
                    var id = (string)references[index].Attributes().FirstOrDefault(attribute => attribute.Name.LocalName == "id");
                    // The index is 1-based so it lines up with the bracketed indexes in the
                    // authorized sets. A reference without an id gets an empty string.
                    ExternalReferences.Add(new ExternalReferenceSnapshot { Index = index + 1, Id = id ?? string.Empty });
                }

                // Rename sources come only from analysis, so without analysis no name attribute
                // change is approved.
                if (analysis != null)
                {
                    foreach (var pair in analysis.DefinedNameRenameMap)
                    {
                        RenamedDefinedNames.Add(pair.Key);
                    }
                }
            }
        }

        /// <summary>
        /// One externalReference's 1-based position and relationship id in the source workbook.
        /// </summary>
        private sealed class ExternalReferenceSnapshot
        {
            public int Index;
            public string Id;
        }

        /// <summary>
        /// The result of BuildStyleRemapTable. An empty map means no index moves. A StyleTotal of 0
        /// means the count is unknown and turns off the upper bound in the out-of-range test.
        /// </summary>
        private sealed class StyleIndexMap
        {
            public bool NormalizeInvalidStyleReferences;
            public int StyleTotal;
            public Dictionary<int, int> CellStyleRemap = new Dictionary<int, int>();
        }
    }
}
