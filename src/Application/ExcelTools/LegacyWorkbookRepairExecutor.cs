/*
 * Repairs a legacy BIFF workbook held in an OLE compound file while leaving cell content in place.
 * Apply first runs any shared-string run-order repairs through LegacyWorkbookBinaryEditor, using
 * parameters frozen at planning time. It then reads the Workbook or Book stream into a
 * LegacyWorkbookModel, and BuildPlan turns the remaining action codes into an EditPlan.
 * RebuildWorkbookStream measures and then writes a new record sequence, calling MutatePayload on
 * each kept record, and RewriteWorkbook writes every stream back into the file. All steps share
 * one result list, and the first failure appends an entry and ends the run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using TalveVia.Domain.ExcelTools;

namespace TalveVia.Application.ExcelTools
{
    /// <summary>
    /// Implements both executor interfaces. The two shorter Apply overloads forward to the
    /// four-argument one, so all behaviour lives there.
    /// </summary>
    internal sealed class LegacyWorkbookRepairExecutor : IWorkbookRepairExecutor, IWorkbookRepairExecutor2
    {
        /// <summary>
        /// BuildPlan fills these decisions once from the parsed model; every pass of
        /// RebuildWorkbookStream and the payload helpers then reads them without changing them. The
        /// collections start empty, so an action that was not requested, or that found nothing,
        /// leaves its maps empty and the patch helpers treat every index as unmapped.
        /// </summary>
        private sealed class EditPlan
        {
            /// <summary>
            /// Set only when at least one defined name is to be dropped.
            /// </summary>
            public bool RequiresNamePrune;
            /// <summary>
            /// Set only when at least one external-file SUPBOOK is to be dropped; it also gates the
            /// EXTERNSHEET rebuild in MutatePayload.
            /// </summary>
            public bool RequiresExternalLinkPrune;
            public bool NormalizeStyles;
            public bool RequiresLegacyStructureNormalization;
            /// <summary>
            /// Sheet names, matched by name against model.SheetData when a DIMENSIONS record is
            /// reached inside a sheet.
            /// </summary>
            public List<string> TrimmableSheetNames = new List<string>();
            /// <summary>
            /// Zero-based positions in model.DefinedNames, matched in RebuildWorkbookStream against
            /// a running count of NAME records.
            /// </summary>
            public HashSet<int> NameDropIndexes = new HashSet<int>();
            /// <summary>
            /// Maps an old zero-based name position to its new position, for surviving names only;
            /// with four names and position 1 dropped it maps 0 to 0, 2 to 1 and 3 to 2.
            /// </summary>
            public Dictionary<int, int> NameIndexRemap = new Dictionary<int, int>();
            /// <summary>
            /// Keyed by LegacySupbook.Index, which the rebuild compares with a running count of
            /// SUPBOOK records.
            /// </summary>
            public HashSet<int> SupbookDropIndexes = new HashSet<int>();
            /// <summary>
            /// Maps an old extern-sheet index to its new index, or to -1 when the entry's SUPBOOK
            /// is dropped; once link pruning is planned, every entry has a value.
            /// </summary>
            public Dictionary<int, int> IxtiRemap = new Dictionary<int, int>();
            /// <summary>
            /// Supbook index of each surviving extern-sheet entry, in new index order.
            /// </summary>
            public List<int> ExternSheetSupbooks = new List<int>();
        }

        /// <summary>
        /// Forwards with no analysis and a token that never cancels.
        /// </summary>
        public IReadOnlyList<WorkbookRepairActionResult> Apply(string filePath, IEnumerable<WorkbookRepairAction> actions)
        {
            return Apply(filePath, actions, null, CancellationToken.None);
        }

        /// <summary>
        /// Forwards the analysis with a token that never cancels.
        /// </summary>
        public IReadOnlyList<WorkbookRepairActionResult> Apply(
            string filePath,
            IEnumerable<WorkbookRepairAction> actions,
            OpenXmlWorkbookRepairAnalysis workbookAnalysis)
        {
            return Apply(filePath, actions, workbookAnalysis, CancellationToken.None);
        }

        public IReadOnlyList<WorkbookRepairActionResult> Apply(
            string filePath,
            IEnumerable<WorkbookRepairAction> actions,
            OpenXmlWorkbookRepairAnalysis workbookAnalysis,
            CancellationToken cancellationToken)
        {
            // The actions are copied to a list once, so a lazy sequence is enumerated only here; a
            // null sequence counts as empty.
            List<WorkbookRepairAction> requested = (actions ?? Enumerable.Empty<WorkbookRepairAction>()).ToList();
            List<WorkbookRepairActionResult> results = new List<WorkbookRepairActionResult>();
            // Cancellation is checked directly only here; the token is also handed to the
            // shared-string editor.
            cancellationToken.ThrowIfCancellationRequested();

            // With nothing requested, no file is opened and the result list is empty.
            if (requested.Count == 0)
            {
                return results.AsReadOnly();
            }

            // Shared-string run-order repairs are applied first and on their own, from the values
            // frozen at planning time rather than anything read from the file now.
            List<WorkbookRepairAction> repairs = requested
                .Where(action => action.Code == "REPAIR_LEGACY_SHARED_STRING_RUN_ORDER")
                .ToList();
            if (repairs.Count > 0)
            {
                // Plans from every matching action are gathered into one list, so several actions
                // become one edit.
                List<LegacySharedStringRunOrderRule.StringRepairPlan> stringPlans =
                    new List<LegacySharedStringRunOrderRule.StringRepairPlan>();
                foreach (WorkbookRepairAction action in repairs)
                {
                    // Each parameter string of each action becomes one string plan. A single
                    // unparsable string rejects the whole batch before the editor is called, so
                    // the good parameters parsed before it are not applied either.
                    foreach (string raw in action.Parameters)
                    {
                        int stringIndex;
                        int siblingIndex;
                        List<KeyValuePair<int, int>> runs;
                        if (!LegacyRepairRuleCatalog.TryParseFrozenValues(raw, out stringIndex, out siblingIndex, out runs))
                        {
                            results.Add(new WorkbookRepairActionResult(
                                "LEGACY_EDIT_FAILED",
                                false,
                                "冻结参数无法解析：" + raw));
                            return results.AsReadOnly();
                        }

                        // The parsed pairs become the runs of the plan, in the order they were
                        // frozen.
                        stringPlans.Add(new LegacySharedStringRunOrderRule.StringRepairPlan(
                            stringIndex,
                            siblingIndex,
                            runs.Select(pair => new LegacySharedStringRunOrderRule.LegacyRunValue(
                                pair.Key,
                                pair.Value)).ToList().AsReadOnly(),
                            "来自计划期冻结值"));
                    }
                }

                // Actions that exist but carry no parameters are refused rather than treated as
                // having nothing to do.
                if (stringPlans.Count == 0)
                {
                    results.Add(new WorkbookRepairActionResult(
                        "LEGACY_EDIT_FAILED",
                        false,
                        "动作缺少计划期冻结参数，拒绝执行。"));
                    return results.AsReadOnly();
                }

                // All plans go to the editor in one call and produce a single result entry,
                // whether it succeeds or fails.
                LegacyWorkbookBinaryEditor.EditResult editResult = LegacyWorkbookBinaryEditor.ApplySharedStringRunOrder(
                    filePath,
                    stringPlans,
                    cancellationToken);
                results.Add(editResult.Succeeded
                    ? new WorkbookRepairActionResult(
                        "REPAIR_LEGACY_SHARED_STRING_RUN_ORDER",
                        true,
                        "已按要求恢复 " + stringPlans.Count.ToString(CultureInfo.InvariantCulture) +
                        " 条字符串的富文本格式段顺序，改写 " + editResult.ChangedBytes.ToString(CultureInfo.InvariantCulture) + " 字节。")
                    : new WorkbookRepairActionResult("LEGACY_EDIT_FAILED", false, editResult.Error));

                // A failed string edit stops the run before any record-level edit is attempted.
                if (!editResult.Succeeded)
                {
                    return results.AsReadOnly();
                }
            }

            string error;
            LegacyCompoundFileDocument document;
            // The compound file is opened even when every request was a string repair. A file that
            // cannot be read then adds a failure entry after the string success entry.
            if (!LegacyCompoundFileReader.TryOpen(filePath, out document, out error))
            {
                results.Add(new WorkbookRepairActionResult("LEGACY_EDIT_FAILED", false, "OLE 复合文档无法读取: " + error));
                return results.AsReadOnly();
            }

            // The stream named Workbook is tried first, then Book.
            CompoundStreamInfo workbookStream = document.FindStream("Workbook") ?? document.FindStream("Book");
            if (workbookStream == null)
            {
                results.Add(new WorkbookRepairActionResult("LEGACY_EDIT_FAILED", false, "缺少工作簿流。"));
                return results.AsReadOnly();
            }

            byte[] original = document.ReadStream(workbookStream);
            if (original == null)
            {
                results.Add(new WorkbookRepairActionResult("LEGACY_EDIT_FAILED", false, "工作簿流无法读取。"));
                return results.AsReadOnly();
            }

            List<string> warnings = new List<string>();
            // Parse warnings are gathered here but are not copied into the results.
            LegacyWorkbookModel model = LegacyWorkbookReader.Read(original, warnings);
            // A BIFF version of 0, or a model with no sheets, is treated as an unparsable stream.
            if (model.BiffVersion == 0 || model.Sheets.Count == 0)
            {
                results.Add(new WorkbookRepairActionResult("LEGACY_EDIT_FAILED", false, "工作簿流无法解析。"));
                return results.AsReadOnly();
            }

            // Only the presence of this stream name is checked; a match blocks defined-name
            // pruning in BuildPlan.
            bool hasVba = document.FindStream("_VBA_PROJECT_CUR") != null;

            // From here on only the other codes matter, so the string repair code is never checked
            // against the catalog.
            List<WorkbookRepairAction> editable = requested
                .Where(action => action.Code != "REPAIR_LEGACY_SHARED_STRING_RUN_ORDER")
                .ToList();
            if (editable.Count == 0)
            {
                return results.AsReadOnly();
            }

            // Any code the rule catalog does not know rejects the whole remaining batch, so known
            // actions in the same request are not applied either. Each unknown code is listed
            // once, compared by ordinal.
            List<string> unknownActions = editable
                .Where(action => LegacyRepairRuleCatalog.Get(action.Code) == null)
                .Select(action => action.Code)
                .Distinct(StringComparer.Ordinal)
                .ToList();
            if (unknownActions.Count > 0)
            {
                results.Add(new WorkbookRepairActionResult(
                    "LEGACY_ACTION_NOT_FIDELITY_REPAIR",
                    false,
                    "以下动作不属于保真修复，已拒绝执行：" + string.Join("、", unknownActions) +
                    "。这些历史动作会删除或重写内容/格式/布局，不能进入保真修复链。"));
                return results.AsReadOnly();
            }

            // A plan with nothing to do returns without rewriting the file. A requested action
            // that found nothing to change therefore leaves no entry in the results.
            EditPlan plan = BuildPlan(model, editable, hasVba);
            if (!plan.RequiresNamePrune
                && !plan.RequiresExternalLinkPrune
                && plan.TrimmableSheetNames.Count == 0
                && !plan.NormalizeStyles
                && !plan.RequiresLegacyStructureNormalization)
            {
                return results.AsReadOnly();
            }

            // Per-action success entries are appended inside the rebuild, before the file is
            // written.
            byte[] newStream = RebuildWorkbookStream(original, model, plan, results);
            if (newStream == null)
            {
                results.Add(new WorkbookRepairActionResult("LEGACY_EDIT_FAILED", false, "记录级编辑失败。"));
                return results.AsReadOnly();
            }

            // If writing fails, the success entries from the rebuild stay in the list and this
            // failure follows them.
            if (!RewriteWorkbook(filePath, document, workbookStream, newStream, out error))
            {
                results.Add(new WorkbookRepairActionResult("LEGACY_EDIT_FAILED", false, "容器重建失败: " + error));
                return results.AsReadOnly();
            }

            return results.AsReadOnly();
        }

        /// <summary>
        /// Each action code is tested only for presence: repeated codes count once, and their
        /// parameters are not read.
        /// </summary>
        private static EditPlan BuildPlan(
            LegacyWorkbookModel model,
            IReadOnlyList<WorkbookRepairAction> requested,
            bool hasVba)
        {
            EditPlan plan = new EditPlan();
            bool wantNames = requested.Any(action => action.Code == "PRUNE_UNUSED_DEFINED_NAMES");
            bool wantLinks = requested.Any(action => action.Code == "PRUNE_UNUSED_EXTERNAL_LINKS");
            bool wantDim = requested.Any(action => action.Code == "TRIM_INFLATED_USED_RANGE");
            bool wantStyle = requested.Any(action => action.Code == "NORMALIZE_INVALID_CELL_STYLE_REFERENCES");

            // Names are pruned only when every formula was parsed, no VBA stream exists and no
            // formula uses an external-name reference. Otherwise no name is dropped, even if the
            // consumer scan found unused ones.
            if (wantNames && model.AllFormulasParsed && !hasVba && !LegacyWorkbookConsumerAnalysis.HasNameXReferences(model))
            {
                ISet<int> referenced = LegacyWorkbookConsumerAnalysis.CollectReferencedNameIndexes(model);
                for (int i = 0; i < model.DefinedNames.Count; i++)
                {
                    LegacyDefinedName name = model.DefinedNames[i];
                    // Built-in, sheet-scoped and empty-named definitions are always kept, as is
                    // any position the consumer scan reported.
                    if (name.IsBuiltIn || name.IsSheetScoped || name.Name.Length == 0 || referenced.Contains(i))
                    {
                        continue;
                    }
                    plan.NameDropIndexes.Add(i);
                }

                // Survivors are renumbered densely in their original order, which matches where
                // their NAME records land once the dropped ones are removed.
                if (plan.NameDropIndexes.Count > 0)
                {
                    plan.RequiresNamePrune = true;
                    int next = 0;
                    for (int i = 0; i < model.DefinedNames.Count; i++)
                    {
                        if (plan.NameDropIndexes.Contains(i))
                        {
                            continue;
                        }
                        plan.NameIndexRemap[i] = next++;
                    }
                }
            }

            // Link pruning needs every formula parsed but, unlike name pruning, does not check for
            // VBA.
            if (wantLinks && model.AllFormulasParsed)
            {
                ISet<int> referencedExterns = LegacyWorkbookConsumerAnalysis.CollectReferencedExternIndexes(model);
                HashSet<int> usedSupbooks = new HashSet<int>();
                // A SUPBOOK counts as used when a referenced extern-sheet entry points at it; an
                // entry that nothing references does not keep its SUPBOOK.
                for (int i = 0; i < model.ExternSheetEntries.Count; i++)
                {
                    if (referencedExterns.Contains(i))
                    {
                        usedSupbooks.Add(model.ExternSheetEntries[i].SupbookIndex);
                    }
                }

                // Only external-file SUPBOOKs can be dropped; any other SUPBOOK is kept even when
                // unused.
                foreach (LegacySupbook supbook in model.Supbooks.Where(supbook => supbook.IsExternalFile && !usedSupbooks.Contains(supbook.Index)))
                {
                    plan.SupbookDropIndexes.Add(supbook.Index);
                }

                if (plan.SupbookDropIndexes.Count > 0)
                {
                    plan.RequiresExternalLinkPrune = true;
                    // Extern-sheet entries are renumbered densely over those whose SUPBOOK is
                    // kept. Take entries on supbooks 0, 1 and 0 with supbook 1 dropped: the map is
                    // 0 to 0, 1 to -1 and 2 to 1.
                    HashSet<int> keep = new HashSet<int>(
                        model.Supbooks.Where(supbook => !plan.SupbookDropIndexes.Contains(supbook.Index)).Select(supbook => supbook.Index).ToList());
                    int next = 0;
                    Dictionary<int, int> oldToNew = new Dictionary<int, int>();
                    for (int i = 0; i < model.ExternSheetEntries.Count; i++)
                    {
                        LegacyExternSheetEntry entry = model.ExternSheetEntries[i];
                        if (keep.Contains(entry.SupbookIndex))
                        {
                            oldToNew[i] = next++;
                        }
                        else
                        {
                            oldToNew[i] = -1;
                        }
                    }
                    plan.IxtiRemap = oldToNew;
                    // The index-aware filter keeps exactly the entries that got a new index, in
                    // old order.
                    plan.ExternSheetSupbooks = model.ExternSheetEntries
                        .Where((entry, ixti) => oldToNew.ContainsKey(ixti) && oldToNew[ixti] >= 0)
                        .Select(entry => entry.SupbookIndex)
                        .ToList();
                }
            }

            if (wantDim)
            {
                // A sheet qualifies for trimming only when all of these hold: it has between 1 and
                // 10000 cells, it declares a last row of at least 60000 or a last column of at
                // least 200, and it has no merged ranges, embedded objects or notes. A sheet
                // declaring row 65000 with 300 cells passes; one declaring row 500 and column 20
                // does not.
                foreach (LegacySheetData sheet in model.SheetData)
                {
                    if (sheet.Cells.Count == 0 || sheet.Cells.Count > 10000)
                    {
                        continue;
                    }
                    if (sheet.DeclaredLastRow < 60000 && sheet.DeclaredLastColumn < 200)
                    {
                        continue;
                    }
                    if (sheet.MergedRangeCount > 0 || sheet.EmbeddedObjectCount > 0 || sheet.NoteCount > 0)
                    {
                        continue;
                    }
                    plan.TrimmableSheetNames.Add(sheet.Name);
                }
            }

            // Style normalization is planned only when the model knows its XF count and some cell
            // points at or past it; with 20 XFs, a cell with style index 20 triggers it.
            if (wantStyle && model.XfCount > 0)
            {
                plan.NormalizeStyles = model.SheetData.Any(sheet => sheet.Cells.Any(cell => cell.StyleIndex >= model.XfCount));
            }

            // Structure normalization is planned whenever it is requested, with no check against
            // the model.
            plan.RequiresLegacyStructureNormalization =
                requested.Any(action => action.Code == "NORMALIZE_LEGACY_BINARY_STRUCTURE");

            return plan;
        }

        /// <summary>
        /// Runs three passes over model.Records: mark the dropped records, compute where each kept
        /// record lands, then write the bytes. The second and third passes must skip, insert and
        /// mutate identically, because the third pass writes offsets from the second into
        /// BOUNDSHEET records.
        /// </summary>
        private static byte[] RebuildWorkbookStream(
            byte[] original,
            LegacyWorkbookModel model,
            EditPlan plan,
            IList<WorkbookRepairActionResult> results)
        {
            IReadOnlyList<LegacyBiffLogicalRecord> records = model.Records;
            HashSet<int> droppedRecords = new HashSet<int>();
            int nameIndex = 0;
            int supbookIndex = 0;
            // recordIndex always equals i, so records[recordIndex - 1] below is the record just
            // before this one.
            int recordIndex = 0;
            for (int i = 0; i < records.Count; i++)
            {
                LegacyBiffLogicalRecord record = records[i];
                if (record.Id == LegacyWorkbookReader.NameId)
                {
                    // nameIndex counts NAME records in stream order and supbookIndex counts SUPBOOK
                    // records, so DefinedNames and Supbook.Index must follow the same record order for
                    // the drop sets to hit the right records.
                    if (plan.NameDropIndexes.Contains(nameIndex))
                    {
                        droppedRecords.Add(recordIndex);
                    }
                    nameIndex++;
                }
                else if (record.Id == LegacyWorkbookReader.SupbookId)
                {
                    if (plan.SupbookDropIndexes.Contains(supbookIndex))
                    {
                        droppedRecords.Add(recordIndex);
                    }
                    supbookIndex++;
                }
                if (plan.RequiresLegacyStructureNormalization)
                {
                    // Structure normalization drops every SUPBOOK and EXTERNSHEET record in substream 0,
                    // whatever the prune plan says. One generated pair is written back in their
                    // place before the first defined-name record, or before the EOF of substream 0
                    // when there is none.
                    if (record.SubstreamIndex == 0 && (record.Id == LegacyWorkbookReader.SupbookId || record.Id == LegacyWorkbookReader.ExternSheetId))
                    {
                        droppedRecords.Add(recordIndex);
                    }
                }

                if (plan.RequiresLegacyStructureNormalization)
                {
                    // A STRING record or record 255 is kept only when the record before it is a FORMULA
                    // whose cached-result byte at offset 6 is 0, 1 or 2. Kinds 1 and 2 pair with the
                    // cache reset in MutatePayload, which clears that byte when no such record follows.
                    if (record.Id == LegacyWorkbookReader.StringId || record.Id == 255)
                    {
                        // The first record has no predecessor and is never dropped by this rule.
                        if (recordIndex > 0)
                        {
                            LegacyBiffLogicalRecord prev = records[recordIndex - 1];
                            if (prev.Id != LegacyWorkbookReader.FormulaId || prev.Data.Length < 14 || (prev.Data[6] != 0 && prev.Data[6] != 1 && prev.Data[6] != 2))
                            {
                                droppedRecords.Add(recordIndex);
                            }
                        }
                    }
                }

                recordIndex++;
            }

            // Keys are original stream offsets; values are offsets in the new stream, counting any
            // generated pair written before the record.
            Dictionary<int, int> oldOffsetToNew = new Dictionary<int, int>();
            int currentSheetIndex = -1;
            // A BOF whose offset matches a sheet's StreamOffset sets the current sheet, and any
            // EOF clears it. This tracking runs before the drop check, so dropped records still
            // move the state. MutatePayload indexes model.SheetData by the position found in
            // model.Sheets, so the two lists must line up.
            List<int> sheetOffsets = model.Sheets.Select(sheet => (int)sheet.StreamOffset).ToList();
            int newPosition = 0;
            bool internalSupbookWritten = false;
            for (int i = 0; i < records.Count; i++)
            {
                LegacyBiffLogicalRecord record = records[i];
                if (record.IsBof)
                {
                    int sheetIndex = sheetOffsets.IndexOf(record.StreamOffset);
                    if (sheetIndex >= 0)
                    {
                        currentSheetIndex = sheetIndex;
                    }
                }
                if (record.IsEof)
                {
                    currentSheetIndex = -1;
                }
                if (droppedRecords.Contains(i))
                {
                    continue;
                }

                if (plan.RequiresLegacyStructureNormalization && !internalSupbookWritten && record.SubstreamIndex == 0 && (record.Id == LegacyWorkbookReader.NameId || record.IsEof))
                {
                    // This is the size of the generated pair: the SUPBOOK record is a 4-byte header
                    // plus 4 bytes, and the EXTERNSHEET record is a 4-byte header, a 2-byte count and 6
                    // bytes per entry. With 3 extern-sheet entries this is 8 + 6 + 18 = 32 bytes.
                    newPosition += 8 + 6 + model.ExternSheetEntries.Count * 6;
                    internalSupbookWritten = true;
                }

                // A record that follows the generated pair maps to the position after the pair.
                oldOffsetToNew[record.StreamOffset] = newPosition;
                // MutatePayload is called here only for the new payload length; the next pass
                // rebuilds the bytes.
                byte[] payload = MutatePayload(record, i, model, plan, currentSheetIndex);
                // Each record and each CONTINUE piece adds a 4-byte header to its payload length.
                newPosition += 4 + payload.Length;
                foreach (byte[] continuation in record.Continues)
                {
                    newPosition += 4 + continuation.Length;
                }
            }

            // The writing pass starts from the same sheet state as the measuring pass.
            List<byte> builder = new List<byte>();
            currentSheetIndex = -1;
            bool internalSupbookDone = false;
            for (int i = 0; i < records.Count; i++)
            {
                LegacyBiffLogicalRecord record = records[i];
                if (record.IsBof)
                {
                    int sheetIndex = sheetOffsets.IndexOf(record.StreamOffset);
                    if (sheetIndex >= 0)
                    {
                        currentSheetIndex = sheetIndex;
                    }
                }
                if (record.IsEof)
                {
                    currentSheetIndex = -1;
                }
                if (droppedRecords.Contains(i))
                {
                    continue;
                }

                // Same condition as in the measuring pass. If substream 0 has no NAME record,
                // the pair is inserted before its EOF in both passes.
                if (plan.RequiresLegacyStructureNormalization && !internalSupbookDone && record.SubstreamIndex == 0 && (record.Id == LegacyWorkbookReader.NameId || record.IsEof))
                {
                    AppendInternalSupbook(builder, model);
                    internalSupbookDone = true;
                }

                byte[] payload = MutatePayload(record, i, model, plan, currentSheetIndex);
                // A BOUNDSHEET record holds an absolute stream offset as a uint32 at payload offset 0.
                // Drops and insertions shift every later record, so the offset is replaced with
                // its new position. The payload is cloned before writing so the model's bytes stay
                // untouched.
                if (record.Id == LegacyWorkbookReader.BoundSheetId && payload.Length >= 8)
                {
                    int streamOffset = (int)LegacyBiffRecordReader.ReadUInt32(payload, 0);
                    int mapped;
                    // When the offset is not in the map, or did not move, the payload is written
                    // without cloning.
                    if (oldOffsetToNew.TryGetValue(streamOffset, out mapped) && mapped != streamOffset)
                    {
                        payload = (byte[])payload.Clone();
                        WriteUInt32(payload, 0, (uint)mapped);
                    }
                }

                // Continuation pieces are written unchanged as record id 60, right after their
                // record.
                AppendRecord(builder, record.Id, payload);
                foreach (byte[] continuation in record.Continues)
                {
                    AppendRecord(builder, 60, continuation);
                }
            }

            // One success entry is added for each action that produced an edit; actions that found
            // nothing add none.
            if (plan.NameDropIndexes.Count > 0)
            {
                results.Add(new WorkbookRepairActionResult(
                    "PRUNE_UNUSED_DEFINED_NAMES",
                    true,
                    "已移除 " + plan.NameDropIndexes.Count + " 个经消费者扫描确认未使用的定义名称。"));
            }
            if (plan.SupbookDropIndexes.Count > 0)
            {
                results.Add(new WorkbookRepairActionResult(
                    "PRUNE_UNUSED_EXTERNAL_LINKS",
                    true,
                    "已移除 " + plan.SupbookDropIndexes.Count + " 条无消费者外部文件引用，并重新编号保留链接的公式索引；公式和工作表缓存值保持不变。"));
            }
            if (plan.TrimmableSheetNames.Count > 0)
            {
                results.Add(new WorkbookRepairActionResult(
                    "TRIM_INFLATED_USED_RANGE",
                    true,
                    "已重写 " + plan.TrimmableSheetNames.Count + " 张工作表的使用范围声明，未删除任何单元格。"));
            }
            if (plan.NormalizeStyles)
            {
                results.Add(new WorkbookRepairActionResult(
                    "NORMALIZE_INVALID_CELL_STYLE_REFERENCES",
                    true,
                    "已将越界的样式索引回退到默认样式。"));
            }
            if (plan.RequiresLegacyStructureNormalization)
            {
                results.Add(new WorkbookRepairActionResult(
                    "NORMALIZE_LEGACY_BINARY_STRUCTURE",
                    true,
                    "已规范化遗留二进制工作簿结构：重写外部引用条目、重置缺少 STRING 记录的字符串缓存、按标准布局重写 MULBLANK 记录。"));
            }

            return builder.ToArray();
        }

        /// <summary>
        /// Writes the generated SUPBOOK and EXTERNSHEET pair; its length must equal what the
        /// measuring pass added. The SUPBOOK header carries id 0x01AE and length 4, followed by the
        /// sheet count as a uint16 and two fixed bytes. The EXTERNSHEET header carries id 0x0017
        /// and length 2 + 6n, followed by n and the entries; with 3 entries the length field is 20.
        /// </summary>
        private static void AppendInternalSupbook(List<byte> builder, LegacyWorkbookModel model)
        {
            ushort sheetCount = (ushort)model.Sheets.Count;
            builder.Add(0xAE);
            builder.Add(0x01);
            builder.Add(0x04);
            builder.Add(0x00);
            builder.Add((byte)(sheetCount & 0xFF));
            builder.Add((byte)(sheetCount >> 8));
            builder.Add(0x01);
            builder.Add(0x04);

            int externN = model.ExternSheetEntries.Count;
            builder.Add(0x17);
            builder.Add(0x00);
            builder.Add((byte)((2 + externN * 6) & 0xFF));
            builder.Add((byte)((2 + externN * 6) >> 8));
            builder.Add((byte)(externN & 0xFF));
            builder.Add((byte)(externN >> 8));
            for (int i = 0; i < externN; i++)
            {
                LegacyExternSheetEntry entry = model.ExternSheetEntries[i];
                // Every entry points at supbook 0, the record just written. The entries keep their
                // original order and count, so formula extern indexes need no renumbering, as
                // PatchFormulaReferences assumes.
                builder.Add(0x00);
                builder.Add(0x00);
                int first = entry.FirstSheetIndex;
                int last = entry.LastSheetIndex;
                // Both 0xFFFF and 0xFFFE become 0, and when sheets exist each bound is capped at
                // the last sheet; with 2 sheets, a first of 0xFFFE and a last of 5 become 0 and 1.
                if (first == 0xFFFF || first == 0xFFFE)
                {
                    first = 0;
                }
                if (last == 0xFFFF || last == 0xFFFE)
                {
                    last = 0;
                }
                if (model.Sheets.Count > 0)
                {
                    first = Math.Min(first, model.Sheets.Count - 1);
                    last = Math.Min(last, model.Sheets.Count - 1);
                }
                builder.Add((byte)(first & 0xFF));
                builder.Add((byte)(first >> 8));
                builder.Add((byte)(last & 0xFF));
                builder.Add((byte)(last >> 8));
            }
        }

        /// <summary>
        /// Returns the payload to write for one record, or the record's own Data when nothing
        /// applies. The branches are tried in order and the first match returns, so a record gets
        /// at most one kind of change. Both the measuring and writing passes call this, so its
        /// result must not depend on which pass asks.
        /// </summary>
        private static byte[] MutatePayload(
            LegacyBiffLogicalRecord record,
            int recordIndex,
            LegacyWorkbookModel model,
            EditPlan plan,
            int currentSheetIndex)
        {
            // EXTERNSHEET is rebuilt from the model and the plan, not copied entry by entry from
            // its old bytes.
            if (record.Id == LegacyWorkbookReader.ExternSheetId && plan.RequiresExternalLinkPrune)
            {
                return BuildExternSheetPayload(record.Data, model, plan);
            }
            // A trimmable sheet's DIMENSIONS record is replaced only while the current sheet is
            // inside that sheet's BOF/EOF range.
            if (record.Id == LegacyWorkbookReader.DimensionsId
                && currentSheetIndex >= 0
                && plan.TrimmableSheetNames.Contains(model.SheetData[currentSheetIndex].Name))
            {
                return BuildDimensionPayload(record.Data, model, model.SheetData[currentSheetIndex]);
            }
            if (record.Id == LegacyWorkbookReader.FormulaId)
            {
                // The tokens of a FORMULA record start at byte 22, with their length at byte 20.
                // When a reference changes, the patched copy is returned and the cache reset below
                // is not applied to it.
                byte[] patched = PatchFormulaReferences(record.Data, 22, plan);
                if (patched != null)
                {
                    return patched;
                }
                // Bytes 6 to 13 hold the cached result. Kinds 1 and 2 are cleared to zero when the
                // next record is neither a STRING record nor record 255.
                if (plan.RequiresLegacyStructureNormalization && record.Data.Length >= 14)
                {
                    byte kind = record.Data[6];
                    if (kind == 1 || kind == 2)
                    {
                        bool hasString = recordIndex + 1 < model.Records.Count
                            && (model.Records[recordIndex + 1].Id == LegacyWorkbookReader.StringId
                                || model.Records[recordIndex + 1].Id == 255);
                        if (!hasString)
                        {
                            byte[] clearedPayload = (byte[])record.Data.Clone();
                            // The clone keeps the model's bytes untouched; all eight cache bytes
                            // are zeroed, including the kind byte.
                            for (int i = 6; i < 14; i++)
                            {
                                clearedPayload[i] = 0;
                            }
                            return clearedPayload;
                        }
                    }
                }
                return record.Data;
            }
            // MULBLANK layout is rewritten only under structure normalization; a payload that
            // RewriteMulBlank declines is kept as it is.
            if (record.Id == LegacyWorkbookReader.MulBlankId && plan.RequiresLegacyStructureNormalization)
            {
                byte[] rewritten = RewriteMulBlank(record.Data);
                if (rewritten != null)
                {
                    return rewritten;
                }
                return record.Data;
            }
            // Every NAME and data-validation record goes through reference patching. The helpers
            // return null when nothing changed, and the original bytes are kept.
            if (record.Id == LegacyWorkbookReader.NameId)
            {
                byte[] patched = PatchNameDefinitionReferences(record.Data, model, plan);
                if (patched != null)
                {
                    return patched;
                }
                return record.Data;
            }
            if (record.Id == LegacyWorkbookReader.DataValidationId)
            {
                byte[] patched = PatchDataValidationReferences(record.Data, model, plan);
                if (patched != null)
                {
                    return patched;
                }
                return record.Data;
            }
            // Style normalization is the fallback for cell and ROW records that no earlier branch
            // claimed.
            if (plan.NormalizeStyles && IsCellRecord(record.Id))
            {
                return NormalizeStyleIndexes(record.Data, record.Id, model.XfCount);
            }
            return record.Data;
        }

        /// <summary>
        /// Expands a MULBLANK payload with 2-byte slots into one with 6-byte slots. Each XF index
        /// is copied into the first two bytes of its slot and the other four bytes stay zero.
        /// Payloads under 8 bytes, with an odd body, or with a body length that is also a multiple
        /// of 6 are left alone. A 10-byte payload has a 4-byte body and so 2 slots; the result is 6
        /// + 12 = 18 bytes, with the XFs at offsets 4 and 10.
        /// </summary>
        private static byte[] RewriteMulBlank(byte[] payload)
        {
            if (payload.Length < 8)
            {
                return null;
            }
            if ((payload.Length - 6) % 2 != 0)
            {
                return null;
            }
            if ((payload.Length - 6) % 6 == 0)
            {
                return null;
            }

            int total = (payload.Length - 6) / 2;
            byte[] rewritten = new byte[6 + total * 6];
            // The 4-byte head is copied as is, and the input's last two bytes close the output.
            Array.Copy(payload, 0, rewritten, 0, 4);
            for (int i = 0; i < total; i++)
            {
                rewritten[4 + i * 6] = payload[4 + i * 2];
                rewritten[5 + i * 6] = payload[5 + i * 2];
            }
            rewritten[rewritten.Length - 2] = payload[payload.Length - 2];
            rewritten[rewritten.Length - 1] = payload[payload.Length - 1];
            return rewritten;
        }

        /// <summary>
        /// Rewrites defined-name and extern-sheet indexes in the token array at formulaOffset,
        /// whose uint16 length sits in the two bytes before it. Returns a patched clone, or null in
        /// five cases: the payload is too short, the length is 0, the array runs past the end, the
        /// tokenizer cannot read the whole array, or no field changed.
        /// </summary>
        private static byte[] PatchFormulaReferences(byte[] payload, int formulaOffset, EditPlan plan)
        {
            if (payload.Length < formulaOffset + 2)
            {
                return null;
            }
            ushort formulaLength = LegacyBiffRecordReader.ReadUInt16(payload, formulaOffset - 2);
            if (formulaLength <= 0 || formulaOffset + formulaLength > payload.Length)
            {
                return null;
            }
            byte[] formula = new byte[formulaLength];
            Array.Copy(payload, formulaOffset, formula, 0, formulaLength);
            LegacyFormulaTokenResult tokens = LegacyFormulaTokenReader.Parse(formula);
            if (!tokens.Complete)
            {
                return null;
            }

            byte[] result = (byte[])payload.Clone();
            bool changed = false;
            foreach (LegacyFormulaToken token in tokens.Tokens)
            {
                if (token.IsDefinedNameReference)
                {
                    // Token name indexes are 1-based while the remap is 0-based. A token holding 3
                    // is position 2; if 2 maps to 1, the field is written as 2. Names absent from
                    // the remap, which is all of them when no prune is planned, are left alone.
                    int zeroBased = token.NameIndex - 1;
                    if (zeroBased >= 0)
                    {
                        int mapped;
                        if (plan.NameIndexRemap.TryGetValue(zeroBased, out mapped))
                        {
                            // The index field starts right after the token's own byte; four bytes
                            // are compared and written as one little-endian value.
                            int fieldOffset = formulaOffset + token.Offset + 1;
                            int newValue = mapped + 1;
                            if (ReadUInt32(result, fieldOffset) != unchecked((uint)newValue))
                            {
                                WriteUInt32(result, fieldOffset, unchecked((uint)newValue));
                                changed = true;
                            }
                        }
                    }
                }

                // Structure normalization writes every extern-sheet entry back in original order,
                // so extern indexes are left as they are then.
                if (token.IsExternalReference && token.ExternalIndex >= 0 && !plan.RequiresLegacyStructureNormalization)
                {
                    int mapped;
                    // The two bytes after the token byte hold the extern index; with the map 0 to
                    // 0, 1 to -1 and 2 to 1, an index of 2 is rewritten to 1.
                    if (plan.IxtiRemap.TryGetValue(token.ExternalIndex, out mapped))
                    {
                        int fieldOffset = formulaOffset + token.Offset + 1;
                        if (LegacyBiffRecordReader.ReadUInt16(result, fieldOffset) != mapped)
                        {
                            WriteUInt16(result, fieldOffset, unchecked((ushort)mapped));
                            changed = true;
                        }
                    }
                }
            }

            // Null rather than an identical copy tells callers to keep their own bytes.
            if (!changed)
            {
                return null;
            }
            return result;
        }

        /// <summary>
        /// Finds the definition formula inside a NAME payload and patches it with
        /// PatchFormulaReferences. The name length comes from byte 3 and the formula length from
        /// byte 4. In BIFF8 with at least 15 bytes, bit 0 of byte 14 selects two bytes per
        /// character and the text starts at 15; otherwise the text starts at 14 with one byte per
        /// character. A 5-character BIFF8 name with that bit clear puts the formula at 20; with the
        /// bit set, at 25.
        /// </summary>
        private static byte[] PatchNameDefinitionReferences(byte[] payload, LegacyWorkbookModel model, EditPlan plan)
        {
            if (payload.Length < 8)
            {
                return null;
            }
            byte nameLength = payload[3];
            ushort formulaLength = LegacyBiffRecordReader.ReadUInt16(payload, 4);
            int characterBytes;
            if (model.BiffVersion >= 8 && payload.Length >= 15)
            {
                characterBytes = (payload[14] & 0x01) != 0 ? nameLength * 2 : nameLength;
            }
            else
            {
                characterBytes = nameLength;
            }
            int formulaOffset = (model.BiffVersion >= 8 && payload.Length >= 15 ? 15 : 14) + characterBytes;
            // Null, and so no change, when there is no formula or it would run past the payload.
            if (formulaLength <= 0 || (formulaOffset + formulaLength) > payload.Length)
            {
                return null;
            }

            // The formula length is held at byte 4, so the tokens are patched in a copy that
            // carries that length just before them.
            byte[] buffer = new byte[2 + formulaLength];
            WriteUInt16(buffer, 0, formulaLength);
            Array.Copy(payload, formulaOffset, buffer, 2, formulaLength);
            byte[] patched = PatchFormulaReferences(buffer, 2, plan);
            if (patched == null)
            {
                return null;
            }
            byte[] result = (byte[])payload.Clone();
            // Only the token bytes are copied back; the rest of the record is the clone of the
            // original.
            Array.Copy(patched, 2, result, formulaOffset, formulaLength);
            return result;
        }

        /// <summary>
        /// Patches the two formula blocks of a data-validation payload, which start at byte 26 in
        /// BIFF8 and 24 otherwise. Each block is a uint32 byte length followed by length-prefixed
        /// token arrays that must fill it exactly. A formula that overruns its block or the
        /// payload, or a block that does not end on its boundary, leaves the whole record unchanged
        /// and discards any patches already made.
        /// </summary>
        private static byte[] PatchDataValidationReferences(byte[] payload, LegacyWorkbookModel model, EditPlan plan)
        {
            int offset = model.BiffVersion >= 8 ? 26 : 24;
            if (payload.Length < offset + 4)
            {
                return null;
            }
            int position = offset;
            bool changed = false;
            byte[] result = (byte[])payload.Clone();
            // If fewer than 4 bytes remain for the second block, it is skipped and only the first
            // counts.
            for (int pass = 0; pass < 2; pass++)
            {
                if (position + 4 > result.Length)
                {
                    break;
                }
                int blockLength = (int)LegacyBiffRecordReader.ReadUInt32(result, position);
                position += 4;
                int end = position + blockLength;
                while (position + 2 <= Math.Min(end, result.Length))
                {
                    ushort length = LegacyBiffRecordReader.ReadUInt16(result, position);
                    int formulaOffset = position + 2;
                    position += 2;
                    if (formulaOffset + length > result.Length || formulaOffset + length > end)
                    {
                        return null;
                    }
                    if (length > 0)
                    {
                        // PatchFormulaReferences reads the same length field at formulaOffset - 2
                        // and keeps the payload size, so position stays valid after result is
                        // replaced.
                        byte[] patched = PatchFormulaReferences(result, formulaOffset, plan);
                        if (patched != null)
                        {
                            result = patched;
                            changed = true;
                        }
                    }
                    position += length;
                }
                if (position != end)
                {
                    return null;
                }
            }

            if (!changed)
            {
                return null;
            }
            return result;
        }

        /// <summary>
        /// Reads four bytes little-endian, lowest byte first; WriteUInt32 below is its inverse.
        /// </summary>
        private static uint ReadUInt32(byte[] data, int offset)
        {
            return (uint)data[offset]
                | ((uint)data[offset + 1] << 8)
                | ((uint)data[offset + 2] << 16)
                | ((uint)data[offset + 3] << 24);
        }

        private static void WriteUInt32(byte[] data, int offset, uint value)
        {
            data[offset] = unchecked((byte)(value & 0xFF));
            data[offset + 1] = unchecked((byte)((value >> 8) & 0xFF));
            data[offset + 2] = unchecked((byte)((value >> 16) & 0xFF));
            data[offset + 3] = unchecked((byte)((value >> 24) & 0xFF));
        }

        /// <summary>
        /// Record ids whose payload carries an XF index that NormalizeStyleIndexes can reset; ROW
        /// is included even though it is not a cell.
        /// </summary>
        private static bool IsCellRecord(ushort id)
        {
            switch (id)
            {
                case LegacyWorkbookReader.FormulaId: // FORMULA
                case LegacyWorkbookReader.MulRkId: // MULRK
                case LegacyWorkbookReader.MulBlankId: // MULBLANK
                case LegacyWorkbookReader.RStringId: // RSTRING
                case LegacyWorkbookReader.LabelSstId: // LABELSST
                case LegacyWorkbookReader.BlankId: // BLANK
                case LegacyWorkbookReader.NumberId: // NUMBER
                case LegacyWorkbookReader.LabelBiff5Id: // LABEL
                case LegacyWorkbookReader.BoolErrId: // BOOLERR
                case LegacyWorkbookReader.RowId: // ROW
                case LegacyWorkbookReader.RkId: // RK
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Resets any XF index at or above xfCount to 0. Record 520 keeps it at offset 16. Records
        /// 189 and 190 keep one in each 6-byte or 2-byte slot after a 4-byte head, and other cell
        /// records keep it at offset 4. Payloads too short for the field are returned unchanged.
        /// </summary>
        private static byte[] NormalizeStyleIndexes(byte[] payload, ushort recordId, int xfCount)
        {
            // Without a known XF count there is no bound to compare with, so the input array
            // itself is returned.
            if (xfCount <= 0)
            {
                return payload;
            }
            // The clone is returned even when no index changed.
            byte[] result = (byte[])payload.Clone();
            if (recordId == LegacyWorkbookReader.RowId)
            {
                if (result.Length >= 18)
                {
                    if (LegacyBiffRecordReader.ReadUInt16(result, 16) >= xfCount)
                    {
                        WriteUInt16(result, 16, 0);
                    }
                }
            }
            else if (recordId == LegacyWorkbookReader.MulRkId || recordId == LegacyWorkbookReader.MulBlankId)
            {
                if (result.Length >= 8)
                {
                    // MULRK slots are 6 bytes and MULBLANK slots 2. A 20-byte MULRK payload holds
                    // (20 - 6) / 6 = 2 slots, at offsets 4 and 10.
                    int slotSize = recordId == LegacyWorkbookReader.MulBlankId ? 2 : 6;
                    // The 6 bytes subtracted are the 4-byte head and the 2 bytes at the end of the
                    // payload.
                    int total = (result.Length - 6) / slotSize;
                    for (int i = 0; i < total; i++)
                    {
                        int offset = 4 + i * slotSize;
                        if (offset + slotSize > result.Length)
                        {
                            break;
                        }
                        if (LegacyBiffRecordReader.ReadUInt16(result, offset) >= xfCount)
                        {
                            WriteUInt16(result, offset, 0);
                        }
                    }
                }
            }
            else
            {
                if (result.Length >= 6 && LegacyBiffRecordReader.ReadUInt16(result, 4) >= xfCount)
                {
                    WriteUInt16(result, 4, 0);
                }
            }
            return result;
        }

        /// <summary>
        /// Rebuilds the EXTERNSHEET payload from the model: a uint16 count, then three uint16
        /// values for each entry that IxtiRemap keeps, in original order. Each supbook index is
        /// lowered by the number of dropped supbook indexes below it. With supbooks 0 to 3 and 1
        /// dropped, an entry on supbook 2 is written as 1, and one on supbook 0 keeps 0.
        /// </summary>
        private static byte[] BuildExternSheetPayload(byte[] payload, LegacyWorkbookModel model, EditPlan plan)
        {
            int entrySize = model.BiffVersion >= 8 ? 6 : 8;
            List<byte> survivors = new List<byte>();
            int kept = 0;
            for (int i = 0; i < model.ExternSheetEntries.Count; i++)
            {
                int newIndex;
                if (!plan.IxtiRemap.TryGetValue(i, out newIndex) || newIndex < 0)
                {
                    continue;
                }
                LegacyExternSheetEntry entry = model.ExternSheetEntries[i];
                // entrySize drives only this bounds check against the old payload, and the first
                // entry that would not fit there stops the loop; the values written come from the
                // model.
                if (2 + i * entrySize + 6 > payload.Length)
                {
                    break;
                }
                AppendUInt16(survivors, unchecked((ushort)(entry.SupbookIndex - plan.SupbookDropIndexes.Count(index => index < entry.SupbookIndex))));
                AppendUInt16(survivors, unchecked((ushort)entry.FirstSheetIndex));
                AppendUInt16(survivors, unchecked((ushort)entry.LastSheetIndex));
                kept++;
            }
            byte[] rebuiltData = new byte[2 + survivors.Count];
            WriteUInt16(rebuiltData, 0, unchecked((ushort)kept));
            survivors.CopyTo(rebuiltData, 2);
            return rebuiltData;
        }

        /// <summary>
        /// Builds a fresh DIMENSIONS payload from the highest row and column among the sheet's
        /// cells, each at least 1, with both first bounds 0; the incoming bytes are not read.
        /// BuildPlan marks only sheets that have cells, so Max always has values. A sheet whose
        /// highest cell is at row 120, column 7 gets 120 and 7.
        /// </summary>
        private static byte[] BuildDimensionPayload(byte[] payload, LegacyWorkbookModel model, LegacySheetData sheet)
        {
            int observedRows = Math.Max(1, sheet.Cells.Max(cell => cell.Row));
            int observedColumns = Math.Max(1, sheet.Cells.Max(cell => cell.Column));
            if (model.BiffVersion >= 8)
            {
                // BIFF8 uses 32-bit row fields and ends with two zero bytes, giving 14 bytes;
                // earlier versions use four 16-bit fields, giving 10.
                byte[] biff8Payload = new byte[14];
                WriteUInt32(biff8Payload, 0, 0);
                WriteUInt32(biff8Payload, 4, unchecked((uint)observedRows));
                WriteUInt16(biff8Payload, 8, 0);
                WriteUInt16(biff8Payload, 10, unchecked((ushort)observedColumns));
                return biff8Payload;
            }
            byte[] biff5Payload = new byte[10];
            WriteUInt16(biff5Payload, 0, 0);
            WriteUInt16(biff5Payload, 2, unchecked((ushort)observedRows));
            WriteUInt16(biff5Payload, 4, 0);
            WriteUInt16(biff5Payload, 6, unchecked((ushort)observedColumns));
            return biff5Payload;
        }

        /// <summary>
        /// Writes the 4-byte header, record id then payload length, both little-endian, before the
        /// payload.
        /// </summary>
        private static void AppendRecord(List<byte> builder, ushort id, byte[] payload)
        {
            AppendUInt16(builder, id);
            AppendUInt16(builder, unchecked((ushort)payload.Length));
            builder.AddRange(payload);
        }

        private static void AppendUInt16(List<byte> builder, ushort value)
        {
            builder.Add(unchecked((byte)(value & 0xFF)));
            builder.Add(unchecked((byte)((value >> 8) & 0xFF)));
        }

        /// <summary>
        /// Little-endian, matching AppendUInt16, but written in place into an existing array.
        /// </summary>
        private static void WriteUInt16(byte[] data, int offset, ushort value)
        {
            data[offset] = unchecked((byte)(value & 0xFF));
            data[offset + 1] = unchecked((byte)((value >> 8) & 0xFF));
        }

        /// <summary>
        /// Writes every stream of the container back through LegacyCompoundFileWriter, with the
        /// workbook stream replaced by the rebuilt bytes and every other stream copied as read. A
        /// container with any storage entry is refused before anything is written, and so is one
        /// with a stream that cannot be read. An exception from reading or writing becomes a false
        /// return carrying its message.
        /// </summary>
        private static bool RewriteWorkbook(
            string filePath,
            LegacyCompoundFileDocument document,
            CompoundStreamInfo workbookStream,
            byte[] newStream,
            out string error)
        {
            error = string.Empty;
            try
            {
                if (document.Streams.Any(stream => stream.ObjectType == CompoundObjectType.Storage))
                {
                    error = "容器包含存储型目录项，无法安全重建。";
                    return false;
                }

                List<CompoundStreamInput> inputs = new List<CompoundStreamInput>();
                foreach (CompoundStreamInfo stream in document.Streams)
                {
                    if (stream.ObjectType != CompoundObjectType.Stream)
                    {
                        continue;
                    }
                    // The workbook stream is matched by name through IsSameStreamName and keeps
                    // its original directory entry.
                    if (LegacyCompoundFileReader.IsSameStreamName(stream.Name, workbookStream.Name))
                    {
                        inputs.Add(new CompoundStreamInput(stream.Name, newStream, stream.DirectoryEntry));
                    }
                    else
                    {
                        // Every other stream is read fully into memory before writing starts.
                        byte[] data = document.ReadStream(stream);
                        if (data == null)
                        {
                            error = "无法读取流 " + stream.Name;
                            return false;
                        }
                        inputs.Add(new CompoundStreamInput(stream.Name, data, stream.DirectoryEntry));
                    }
                }

                // The original document is passed to the writer together with the new stream list.
                LegacyCompoundFileWriter.Write(filePath, inputs, document);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }
}
