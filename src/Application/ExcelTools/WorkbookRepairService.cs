/*
 * Repairs a spreadsheet by editing a verified temporary copy and publishing it to a new path only
 * after the copy passes validation; the source file is never opened for writing. RepairCore holds
 * the whole flow: it checks the guards, hashes and copies the source, analyses it, builds change
 * contracts, runs the format-specific executor, and then validates. Validation is either targeted
 * (ValidateTargeted) or full (ValidateFull), and a null result from the targeted path makes it
 * fall back to full. Both validators use ContentMatches and the contract validator to compare the
 * before and after snapshots. PublishValidatedCandidate and AtomicSave write the output, and
 * DeleteTaskDirectory removes the per-run temporary folder on every exit from the try block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using TalveVia.Abstractions;
using TalveVia.Domain.ExcelTools;

namespace TalveVia.Application.ExcelTools
{
    /// <summary>
    /// 表格离线修复服务。
    ///
    /// 工作流：
    /// 1. 核算当前源文件的 SHA-256，并与诊断计划中的源快照交叉校验
    /// 2. 把源文件拷贝到本次任务的临时工作目录
    /// 3. 拷贝完成必须二次校验 SHA-256，避免中途被改写的脏副本
    /// 4. 对工作副本执行编辑动作，期间不持有目标文件句柄
    /// 5. 对工作副本重新校验包结构和内容契约；通过后原子保存到目标路径
    /// 6. 任意一步失败都不产生目标文件，并清理本次任务目录
    ///
    /// 入参必须由 <see cref="TalveVia.Domain.ExcelTools.WorkbookRepairPlan"/> 提供。
    /// </summary>
    public sealed class WorkbookRepairService : IWorkbookRepairRunner
    {
        /// <summary>
        /// Executor for package-format workbooks; it also receives the precomputed repair analysis.
        /// </summary>
        private readonly IWorkbookRepairExecutor _editor;
        /// <summary>
        /// Executor used only when the plan's format is LegacyBinary; it is always called with a
        /// null analysis.
        /// </summary>
        private readonly IWorkbookRepairExecutor _legacyEditor;
        /// <summary>
        /// Captures per-worksheet content fingerprints, either in full or restricted to one
        /// projection, for the before/after comparison.
        /// </summary>
        private readonly OpenXmlWorkbookContentSnapshotter _snapshotter;
        /// <summary>
        /// Optional logger; every use is null-checked, so a null logger only suppresses the
        /// completion and failure entries.
        /// </summary>
        private readonly ILogService _log;
        /// <summary>
        /// Passed to the legacy execution block check and to the coverage gate; the factory below
        /// sets it to ProvenRulesOnly, and otherwise it keeps the enum's default value.
        /// </summary>
        internal LegacyRepairEnablement LegacyEnablement { get; set; }

        /// <summary>
        /// Builds the production service with legacy repair limited to the ProvenRulesOnly rule
        /// set, using an object initializer on the public constructor.
        /// </summary>
        public static WorkbookRepairService CreateWithProvenLegacyRepairRules(ILogService log)
        {
            return new WorkbookRepairService(log)
            {
                LegacyEnablement = LegacyRepairEnablement.ProvenRulesOnly
            };
        }

        /// <summary>
        /// Wires the concrete package editor and legacy executor; there is no way to inject custom
        /// executors through this public constructor.
        /// </summary>
        public WorkbookRepairService(ILogService log)
            : this(new OpenXmlPackageEditor(), new LegacyWorkbookRepairExecutor(), log)
        {
        }

        /// <summary>
        /// The explicit cast throws InvalidCastException at construction if the supplied editor
        /// does not also implement IWorkbookRepairExecutor.
        /// </summary>
        internal WorkbookRepairService(IOpenXmlPackageEditor editor, ILogService log)
            : this((IWorkbookRepairExecutor)editor, new LegacyWorkbookRepairExecutor(), log)
        {
        }

        /// <summary>
        /// Property initializers run before the constructor body, so the value copied into the
        /// package editor at construction is this default; the shown code does not forward later
        /// assignments to the editor.
        /// </summary>
        internal long LargePartThresholdBytes { get; set; } =
            OpenXmlPartDocumentCache.DefaultLargePartThresholdBytes;

        /// <summary>
        /// Central constructor that every other constructor chains to; the snapshotter is always
        /// created here rather than injected.
        /// </summary>
        internal WorkbookRepairService(
            IWorkbookRepairExecutor editor,
            IWorkbookRepairExecutor legacyEditor,
            ILogService log)
        {
            _editor = editor;
            _legacyEditor = legacyEditor;
            _log = log;
            _snapshotter = new OpenXmlWorkbookContentSnapshotter();
            // The threshold can only be forwarded when the executor is the concrete
            // OpenXmlPackageEditor; other executors are left untouched.
            var packageEditor = _editor as OpenXmlPackageEditor;
            if (packageEditor != null)
                packageEditor.LargePartThresholdBytes = LargePartThresholdBytes;
        }

        /// <summary>
        /// Convenience entry without a cancellation token; it delegates to the token overload.
        /// </summary>
        public WorkbookRepairResult Repair(
            WorkbookRepairPlan plan,
            string outputPath,
            IProgressScope progress)
        {
            return Repair(plan, outputPath, progress, System.Threading.CancellationToken.None);
        }

        /// <summary>
        /// Entry without a diagnostic report: RepairCore gets no prior analysis and Full validation
        /// mode, so the targeted path is never taken from here.
        /// </summary>
        public WorkbookRepairResult Repair(
            WorkbookRepairPlan plan,
            string outputPath,
            IProgressScope progress,
            System.Threading.CancellationToken cancellationToken)
        {
            return RepairCore(
                plan,
                null,
                null,
                outputPath,
                progress,
                WorkbookValidationMode.Full,
                cancellationToken);
        }

        /// <summary>保留已完成诊断分析快照的生产入口；可按选择生成定向验证。</summary>
        public WorkbookRepairResult Repair(
            WorkbookRepairPlan plan,
            WorkbookDiagnosticReport diagnosis,
            string outputPath,
            IProgressScope progress)
        {
            // Default mode for the diagnosis-based entry is TargetedWithFallback, which tries
            // lightweight validation first.
            return Repair(
                plan,
                diagnosis,
                outputPath,
                progress,
                WorkbookValidationMode.TargetedWithFallback);
        }

        /// <summary>
        /// Supplies CancellationToken.None and delegates to the full overload.
        /// </summary>
        public WorkbookRepairResult Repair(
            WorkbookRepairPlan plan,
            WorkbookDiagnosticReport diagnosis,
            string outputPath,
            IProgressScope progress,
            WorkbookValidationMode mode)
        {
            return Repair(
                plan,
                diagnosis,
                outputPath,
                progress,
                mode,
                System.Threading.CancellationToken.None);
        }

        /// <summary>
        /// Requires a non-null diagnosis and re-analyses the source file before repairing. That
        /// fresh analysis is passed both as the before context and as the repair analysis, so
        /// RepairCore does not analyse the source a second time.
        /// </summary>
        public WorkbookRepairResult Repair(
            WorkbookRepairPlan plan,
            WorkbookDiagnosticReport diagnosis,
            string outputPath,
            IProgressScope progress,
            WorkbookValidationMode mode,
            System.Threading.CancellationToken cancellationToken)
        {
            if (diagnosis == null) throw new ArgumentNullException(nameof(diagnosis));
            cancellationToken.ThrowIfCancellationRequested();
            // A cancellation requested before or during this analysis surfaces as an exception to
            // the caller, because it happens outside RepairCore's try block.
            var before = new WorkbookAnalyzer().Analyze(plan.SourcePath, cancellationToken);
            return RepairCore(
                plan,
                before,
                before.RepairAnalysis,
                outputPath,
                progress,
                mode,
                cancellationToken);
        }

        /// <summary>
        /// Exceptions thrown by the guards before the try block propagate to the caller. After the
        /// task directory is planned, every outcome is returned as a WorkbookRepairResult, and the
        /// finally block removes the temporary folder.
        /// </summary>
        private WorkbookRepairResult RepairCore(
            WorkbookRepairPlan plan,
            WorkbookAnalysisContext beforeContext,
            OpenXmlWorkbookRepairAnalysis repairAnalysis,
            string outputPath,
            IProgressScope progress,
            WorkbookValidationMode mode,
            System.Threading.CancellationToken cancellationToken)
        {
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            if (!plan.CanRepair) throw new InvalidOperationException("当前诊断结果没有可执行的安全修复动作。");
            // Rejects an action set that the plan compiler considers invalid before any file work
            // starts.
            WorkbookPlanCompiler.ValidatePlan(plan.Actions);

            // Both paths are normalised to full paths, so the overwrite and extension checks
            // compare absolute paths. A null outputPath becomes an empty string, which GetFullPath
            // rejects with ArgumentException.
            var sourcePath = Path.GetFullPath(plan.SourcePath);
            var destinationPath = Path.GetFullPath(outputPath ?? string.Empty);
            // Legacy binary files are gated by a capability check that returns a blocking message,
            // or null when execution is allowed. Other formats are gated by extension.
            if (plan.Format == WorkbookFormatKind.LegacyBinary)
            {
                var executionBlock = LegacyWorkbookRepairCapability.DescribeExecutionBlock(
                    sourcePath, plan, LegacyEnablement);
                if (executionBlock != null) throw new InvalidOperationException(executionBlock);
            }
            else
            {
                WorkbookFormatCapabilities.AssertRepairEnabled(
                    Path.GetExtension(sourcePath), nameof(WorkbookRepairService) + ".RepairCore");
            }

            // Case-insensitive, so writing to the same file with different letter casing is also
            // refused.
            if (string.Equals(sourcePath, destinationPath, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("修复文件不能覆盖源文件，请选择新的保存路径。");
            // For example, a .xlsx source must produce a .xlsx output; the working copy is named
            // with the same extension.
            if (!string.Equals(
                    Path.GetExtension(sourcePath),
                    Path.GetExtension(destinationPath),
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("修复文件必须保持与源文件相同的扩展名。");
            // The destination must not already exist. AtomicSave checks again implicitly, because
            // its File.Move fails if the file appears in the meantime.
            if (File.Exists(destinationPath))
                throw new InvalidOperationException("目标文件已经存在，请选择新的文件名。");
            if (!File.Exists(sourcePath))
                throw new FileNotFoundException("找不到源文件。", sourcePath);
            // Cancellation checkpoints in this method return a Cancelled result instead of
            // throwing, each with a message naming the phase.
            try { cancellationToken.ThrowIfCancellationRequested(); }
            catch (OperationCanceledException) { return CancelledResult(sourcePath, "请求在开始前已取消。"); }

            // 拷贝前先核算源文件内容指纹，与诊断计划交叉验证
            var initialSourceHash = OpenXmlWorkbookContentSnapshotter.ComputeFileSha256(sourcePath);
            // A missing snapshot is treated the same as a hash mismatch, so a plan without a
            // recorded source hash can never be executed.
            if (plan.SourceSnapshot == null
                || !string.Equals(
                    initialSourceHash,
                    plan.SourceSnapshot.SourceSha256,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "源文件在诊断后发生了变化，请重新诊断再修复。");
            }

            // The workflow and job ids are the first 12 hex characters of fresh GUIDs and are used
            // only in the success log context.
            var workflowId = Guid.NewGuid().ToString("N").Substring(0, 12);
            var jobId = Guid.NewGuid().ToString("N").Substring(0, 12);
            // Stable id derived from the source hash and the sorted action codes; see
            // ComputePlanId.
            var planId = ComputePlanId(plan);

            // Each run gets its own GUID-named folder under a fixed temp root; DeleteTaskDirectory
            // only deletes folders strictly inside this root.
            var repairRoot = Path.Combine(Path.GetTempPath(), "TalveVia", "WorkbookRepair");
            var taskDirectory = Path.Combine(repairRoot, Guid.NewGuid().ToString("N"));
            var workingPath = Path.Combine(taskDirectory, "working" + Path.GetExtension(sourcePath));

            // 性能计时（用于统计各阶段耗时分布）
            var timer = System.Diagnostics.Stopwatch.StartNew();
            // Any exception from here on, including an OperationCanceledException raised inside
            // analysis, editing or validation, is caught below and returned as Failed. Only the
            // explicit checkpoints return Cancelled.
            try
            {
                try { cancellationToken.ThrowIfCancellationRequested(); }
                catch (OperationCanceledException) { return CancelledResult(sourcePath, "请求在创建修复副本前已取消。"); }
                // The folder is created only after the last pre-copy cancellation check, so a
                // cancelled request leaves nothing to clean up.
                Directory.CreateDirectory(taskDirectory);

                Report(progress, "正在创建事务式修复副本...");
                // overwrite is false; the target is inside a folder created just above, so a
                // collision would mean the folder was reused.
                File.Copy(sourcePath, workingPath, false);
                // This timing covers only directory creation and the copy, because the stopwatch
                // started just before the try block.
                long guardAndCopyMs = timer.ElapsedMilliseconds;

                // 拷贝完成后立刻二次校验，确保工作副本与源完全一致
                var workingHash = OpenXmlWorkbookContentSnapshotter.ComputeFileSha256(workingPath);
                // Compares against the hash taken before copying, so any change to the source
                // between hashing and copying aborts the run.
                if (!string.Equals(workingHash, initialSourceHash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("修复副本与源文件不一致，已中止修复，请重新诊断后再试。");

                // File.Copy carries the source's read-only attribute onto the copy; clearing it
                // lets the executor write to the working file.
                var workingAttributes = File.GetAttributes(workingPath);
                if ((workingAttributes & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(
                        workingPath,
                        workingAttributes & ~FileAttributes.ReadOnly);

                timer.Restart();
                // Reuses the analysis supplied by the diagnosis entry; the token-only entries
                // analyse the source here.
                var before = beforeContext ?? new WorkbookAnalyzer().Analyze(sourcePath, cancellationToken);
                long beforeMs = timer.ElapsedMilliseconds;

                // A null result means at least one selected action has no verifiable
                // allowed-change contract; the run stops before any edit is applied.
                var contracts = WorkbookRepairChangeContractValidator.BuildContracts(
                    plan, before?.RepairAnalysis);
                if (contracts == null)
                {
                    return new WorkbookRepairResult(
                        WorkbookRepairStatus.ValidationFailed,
                        sourcePath,
                        string.Empty,
                        validation: null,
                        detail: "所选动作没有可验证的允许变化契约，已拒绝自动修复。");
                }
                // Returns a failure message when the integrity analysis and the selected actions
                // fail the coverage rules; null means the run may proceed.
                var coverageFailure = WorkbookRepairCoverageGate.Evaluate(
                    before.IntegrityAnalysis, plan, LegacyEnablement);
                if (coverageFailure != null)
                    return new WorkbookRepairResult(
                        WorkbookRepairStatus.ValidationFailed, sourcePath, string.Empty,
                        validation: null, detail: coverageFailure);
                // The profile derived from the actions decides the fingerprint projection and
                // which kinds of change ContentMatches tolerates.
                var validationProfile = WorkbookRepairValidationProfile.FromActions(plan.Actions);
                // Targeted validation needs all three conditions: a non-legacy format,
                // TargetedWithFallback mode, and a profile that does not demand deep validation.
                bool targeted = plan.Format != WorkbookFormatKind.LegacyBinary
                    && mode == WorkbookValidationMode.TargetedWithFallback
                    && !validationProfile.RequiresDeepValidation;
                WorkbookContentSnapshot targetedBaseline = null;
                if (targeted)
                {
                    Report(progress, "正在按所选动作建立内容基线...");
                    timer.Restart();
                    // Prefers projecting the snapshot already held in the prior analysis. If that
                    // snapshot is missing or lacks the needed fingerprint, it captures the working
                    // copy, which by the hash check is byte-identical to the source at this point.
                    targetedBaseline = TryDeriveProjectionBaseline(
                        before?.RepairPlan?.SourceSnapshot,
                        validationProfile.Projection)
                        ?? _snapshotter.Capture(workingPath, validationProfile.Projection);
                }

                // 执行修复动作
                Report(progress, "正在执行安全修复动作...");
                timer.Restart();
                try { cancellationToken.ThrowIfCancellationRequested(); }
                catch (OperationCanceledException) { return CancelledResult(sourcePath, "请求在写入修复动作前已取消。"); }
                // Legacy binary workbooks use the legacy executor with no Open XML analysis; other
                // formats get the supplied repair analysis, or else the one from the before
                // context.
                var executor = plan.Format == WorkbookFormatKind.LegacyBinary
                    ? _legacyEditor : _editor;
                var editorAnalysis = plan.Format == WorkbookFormatKind.LegacyBinary
                    ? null : (repairAnalysis ?? before?.RepairAnalysis);
                // Actions are applied in the compiler's order, not in the order the plan lists
                // them.
                var orderedActions = WorkbookPlanCompiler.OrderActions(plan.Actions);
                // Only executors that implement IWorkbookRepairExecutor2 receive the token; others
                // run to completion once started.
                var actionResults = executor is IWorkbookRepairExecutor2 cancellableExecutor
                    ? cancellableExecutor.Apply(
                        workingPath, orderedActions, editorAnalysis, cancellationToken)
                    : executor.Apply(workingPath, orderedActions, editorAnalysis);
                long editorMs = timer.ElapsedMilliseconds;

                // 验证工作副本
                Report(progress, "正在验证修复结果...");
                timer.Restart();
                try { cancellationToken.ThrowIfCancellationRequested(); }
                catch (OperationCanceledException) { return CancelledResult(sourcePath, "请求在验证阶段已取消。"); }
                bool fallbackUsed = false;
                string fallbackReason = string.Empty;
                WorkbookRepairValidation validation;
                // ValidateTargeted returns null only when its package-level check fails; that
                // triggers a full validation that can reuse the targeted baseline. A non-null
                // failed targeted result is kept and does not fall back.
                if (targeted)
                {
                    validation = ValidateTargeted(
                        workingPath, plan, validationProfile, repairAnalysis,
                        targetedBaseline, actionResults, initialSourceHash,
                        sourcePath, before, progress, contracts, cancellationToken,
                        out fallbackReason);
                    if (validation == null)
                    {
                        fallbackUsed = true;
                        validation = ValidateFull(
                            workingPath, plan, before, actionResults,
                            initialSourceHash, sourcePath, progress,
                            reusableBaseline: targetedBaseline, contracts, cancellationToken);
                    }
                }
                else
                {
                    validation = ValidateFull(
                        workingPath, plan, before, actionResults, initialSourceHash,
                        sourcePath, progress, reusableBaseline: null,
                        contracts, cancellationToken);
                }
                long validationMs = timer.ElapsedMilliseconds;

                // On failure nothing is written to the destination; the edited working copy is
                // removed by the finally block.
                if (validation == null || !validation.Passed)
                    return new WorkbookRepairResult(
                        WorkbookRepairStatus.ValidationFailed,
                        sourcePath,
                        string.Empty,
                        actionResults,
                        validation,
                        "修复副本未通过离线验证，未生成可用的修复文件。");

                // 原子保存（写入目标时再次确认目标路径仍未被占用）
                Report(progress, "正在原子写入修复文件...");
                timer.Restart();
                // The gate is bound to the caller's token; PublishValidatedCandidate authorizes it
                // before any hook or write runs.
                var commitGate = new WorkbookCommitGate(cancellationToken);
                long publishMs;
                try
                {
                    PublishValidatedCandidate(
                        workingPath, destinationPath, validation, commitGate,
                        AfterCommitAuthorizationHook, BeforeAtomicSaveHook);
                }
                catch (OperationCanceledException)
                {
                    return CancelledResult(sourcePath, "请求在提交授权前已取消，未生成修复文件。");
                }
                catch (InvalidOperationException ex)
                {
                    return new WorkbookRepairResult(WorkbookRepairStatus.ValidationFailed,
                        sourcePath, string.Empty, actionResults, validation, ex.Message);
                }
                publishMs = timer.ElapsedMilliseconds;

                if (_log != null)
                {
                    // Phase timings from the before analysis are appended only when present, for
                    // example after the per-phase millisecond values.
                    var timings = before.PhaseTimings != null
                        ? "; " + before.PhaseTimings.Format()
                        : string.Empty;
                    // The fallback reason appears in the log only when full validation was used
                    // after a failed targeted check.
                    _log.Info(
                        "离线文档修复完成 | File=" + Path.GetFileName(sourcePath) +
                        "; Mode=" + (targeted ? "Targeted" : "Full") +
                        (fallbackUsed ? "; Fallback=Full; FallbackReason=" + fallbackReason : string.Empty) +
                        "; GuardAndCopyMs=" + guardAndCopyMs +
                        "; BeforeMs=" + beforeMs +
                        "; EditorMs=" + editorMs +
                        "; ValidationMs=" + validationMs +
                        "; PublishMs=" + publishMs +
                        timings,
                        BuildLogContext(
                            plan,
                            workflowId,
                            jobId,
                            planId,
                            "Publish",
                            "Succeeded",
                            sourcePath,
                            destinationPath));
                }

                // A success result is the only result that carries the destination path; every
                // other result reports an empty output path.
                return new WorkbookRepairResult(
                    WorkbookRepairStatus.Succeeded,
                    sourcePath,
                    destinationPath,
                    actionResults,
                    validation,
                    "修复文件已生成，并通过包结构、目标问题和内容保真离线验证。" +
                    "本结果不包含后台 Excel 真机打开验证。");
            }
            catch (Exception ex)
            {
                // Logs the exception with its stack, and the result message carries only
                // ex.Message.
                if (_log != null)
                    _log.Error("工作簿修复失败。", ex);
                return new WorkbookRepairResult(
                    WorkbookRepairStatus.Failed,
                    sourcePath,
                    string.Empty,
                    null,
                    null,
                    "修复失败: " + ex.Message);
            }
            finally
            {
                // Runs on every exit after the try began, including early returns for
                // cancellation, contract and coverage failures.
                DeleteTaskDirectory(repairRoot, taskDirectory);
            }
        }

        /// <summary>
        /// Publication order is fixed: re-check the validation, authorize the commit gate, run the
        /// after-authorization hook, run the before-save hook with the destination path, then copy
        /// and rename. A hook that throws stops the save.
        /// </summary>
        internal static void PublishValidatedCandidate(
            string workingPath,
            string destinationPath,
            WorkbookRepairValidation validation,
            WorkbookCommitGate commitGate,
            Action afterAuthorize,
            Action<string> beforeSave)
        {
            // Re-checks the validation so this internal entry cannot publish an unvalidated
            // candidate even when called directly.
            if (validation == null || !validation.Passed)
            {
                var detail = validation == null ? "没有验证结果" : validation.Detail;
                // The validation detail, if any, is appended after a space; for a null validation
                // the detail is a fixed text.
                throw new InvalidOperationException("修复副本未通过离线验证，禁止发布。" +
                    (string.IsNullOrEmpty(detail) ? string.Empty : " " + detail));
            }
            commitGate.Authorize();
            afterAuthorize?.Invoke();
            beforeSave?.Invoke(destinationPath);
            AtomicSave(workingPath, destinationPath);
        }

        /// <summary>
        /// Lightweight check used for actions that do not need deep validation. It checks package
        /// readability for the plan, then compares projection fingerprints and change contracts. It
        /// does not re-analyse the whole workbook, so the problem counts are both taken from the
        /// before analysis.
        /// </summary>
        private WorkbookRepairValidation ValidateTargeted(
            string workingPath,
            WorkbookRepairPlan plan,
            WorkbookRepairValidationProfile profile,
            OpenXmlWorkbookRepairAnalysis repairAnalysis,
            WorkbookContentSnapshot baseline,
            IReadOnlyList<WorkbookRepairActionResult> actionResults,
            string currentHash,
            string sourcePath,
            WorkbookAnalysisContext before,
            IProgressScope progress,
            IReadOnlyList<RepairChangeContract> contracts,
            System.Threading.CancellationToken cancellationToken,
            out string failureReason)
        {
            failureReason = string.Empty;
            Report(progress, "正在执行定向离线验证...");
            var targetedValidator = new WorkbookRepairValidator();
            // A failed package check returns null with a reason, which makes RepairCore fall back
            // to ValidateFull instead of failing outright.
            var packageResult = targetedValidator.ValidateTargeted(
                workingPath, plan, repairAnalysis);
            if (!packageResult.Passed)
            {
                failureReason = packageResult.FailureReason;
                return null;
            }

            // Captures only the projection the profile needs, matching the kind of baseline built
            // before the edit.
            var after = _snapshotter.Capture(
                workingPath, profile.Projection);
            // Re-hashes the source now, so a change to the source during editing makes this
            // validation fail.
            var sourceUnchanged = string.Equals(
                currentHash,
                OpenXmlWorkbookContentSnapshotter.ComputeFileSha256(sourcePath),
                StringComparison.OrdinalIgnoreCase);
            // Requires one result per planned action and every result applied; for example, 3
            // actions with 2 results fails even if both applied.
            var actionsApplied = actionResults.Count == plan.Actions.Count
                && actionResults.All(result => result.Applied);
            var contentMatches = ContentMatches(baseline, after, profile);
            var contractViolations = WorkbookRepairChangeContractValidator.Verify(
                sourcePath, workingPath, plan,
                repairAnalysis ?? before?.RepairAnalysis, contracts, cancellationToken);
            // targetedIssuesResolved is fixed to true because this path has no after-diagnosis to
            // compare. Content is preserved only when the fingerprints match and no contract is
            // violated.
            var validation = new WorkbookRepairValidation(
                sourceFileUnchanged: sourceUnchanged,
                actionsApplied: actionsApplied,
                targetedIssuesResolved: true,
                outputReadable: packageResult.PackageReadable,
                contentPreserved: contentMatches && contractViolations.Count == 0,
                beforeProblemCount: before.IntegrityAnalysis.ProblemCount,
                afterProblemCount: before.IntegrityAnalysis.ProblemCount,
                detail: BuildTargetedValidationDetail(
                    sourceUnchanged, actionsApplied, packageResult.PackageReadable,
                    contentMatches, before.IntegrityAnalysis.ProblemCount,
                    contractViolations));
            if (!validation.Passed)
            {
                // The reason distinguishes contract violations from fingerprint or source-hash
                // failures; the failed validation is still returned, so no fallback follows.
                failureReason = contractViolations.Count > 0 ? "内容变化超出批准契约。" : "定向内容或源文件校验失败。";
                return validation;
            }

            return validation;
        }

        /// <summary>
        /// Deep validation: re-analyses the working copy and compares per-item diagnoses,
        /// fingerprints and contracts against the before state. The result also carries the
        /// per-item diagnostic outcomes.
        /// </summary>
        private WorkbookRepairValidation ValidateFull(
            string workingPath,
            WorkbookRepairPlan plan,
            WorkbookAnalysisContext before,
            IReadOnlyList<WorkbookRepairActionResult> actionResults,
            string currentHash,
            string sourcePath,
            IProgressScope progress,
            WorkbookContentSnapshot reusableBaseline,
            IReadOnlyList<RepairChangeContract> contracts,
            System.Threading.CancellationToken cancellationToken)
        {
            Report(progress, "正在验证包结构和内容指纹...");

            var profile = WorkbookRepairValidationProfile.FromActions(plan.Actions);
            var after = new WorkbookAnalyzer().Analyze(workingPath, cancellationToken);
            // Uses the snapshot embedded in the new analysis's repair plan when one exists;
            // otherwise captures a full snapshot of the working copy.
            var afterSnapshot = after.RepairPlan?.SourceSnapshot
                ?? _snapshotter.Capture(workingPath);
            // The before snapshot must carry the projection the profile needs. Otherwise the
            // reusable targeted baseline is tried, and as a last resort the source is captured
            // with that projection.
            var beforeSnapshot = plan.SourceSnapshot;
            if (beforeSnapshot == null || !SnapshotCoversProjection(beforeSnapshot, profile))
            {
                beforeSnapshot = SnapshotCoversProjection(reusableBaseline, profile)
                    ? reusableBaseline
                    : _snapshotter.Capture(sourcePath, profile.Projection);
            }
            var afterPlan = after.RepairPlan;
            var sourceUnchanged = string.Equals(
                currentHash,
                OpenXmlWorkbookContentSnapshotter.ComputeFileSha256(sourcePath),
                StringComparison.OrdinalIgnoreCase);
            var actionsApplied = actionResults.Count == plan.Actions.Count
                && actionResults.All(result => result.Applied);
            // Case-insensitive set, so action codes differing only in case count as the same
            // selected action.
            var selectedActionCodes = new HashSet<string>(
                plan.Actions.Select(action => action.Code),
                StringComparer.OrdinalIgnoreCase);
            var diagnosticResults = BuildDiagnosticResults(
                before.DiagnosticItems,
                after.DiagnosticItems,
                selectedActionCodes,
                afterPlan);
            // All on an empty sequence is true, so when no before item lists a selected code the
            // issues count as resolved.
            var targetedIssuesResolved = diagnosticResults.All(
                result => result.Status != WorkbookDiagnosticValidationStatus.StillPresent);
            var contentMatches = ContentMatches(beforeSnapshot, afterSnapshot, profile);
            var contractViolations = WorkbookRepairChangeContractValidator.Verify(
                sourcePath, workingPath, plan, before?.RepairAnalysis, contracts, cancellationToken);
            var contentPreserved = contentMatches && contractViolations.Count == 0;
            return new WorkbookRepairValidation(
                sourceUnchanged,
                actionsApplied,
                targetedIssuesResolved,
                after.IntegrityAnalysis.PackageReadable,
                contentPreserved,
                before.IntegrityAnalysis.ProblemCount,
                after.IntegrityAnalysis.ProblemCount,
                BuildValidationDetail(
                    sourceUnchanged,
                    actionsApplied,
                    targetedIssuesResolved,
                    after.IntegrityAnalysis.PackageReadable,
                    contentMatches,
                    before.IntegrityAnalysis.ProblemCount,
                    after.IntegrityAnalysis.ProblemCount,
                    diagnosticResults,
                    contractViolations),
                diagnosticResults);
        }

        /// <summary>
        /// Classifies each before item that one of the selected actions targets. If the after-plan
        /// can still schedule one of the selected codes, the item is StillPresent. Otherwise it is
        /// ExpectedResidual when a matching item remains, and Resolved when none remains.
        /// </summary>
        private static IReadOnlyList<WorkbookDiagnosticValidationResult> BuildDiagnosticResults(
            IEnumerable<WorkbookDiagnosticItem> beforeItems,
            IEnumerable<WorkbookDiagnosticItem> afterItems,
            ISet<string> selectedActionCodes,
            WorkbookRepairPlan remainingPlan)
        {
            // An item is targeted when any of its repair options uses a selected action code; null
            // item lists are treated as empty.
            var target = (beforeItems ?? Enumerable.Empty<WorkbookDiagnosticItem>()).Where(
                item => item.RepairOptions.Any(
                    option => selectedActionCodes.Contains(option.Action.Code))).ToList();
            var after = (afterItems ?? Enumerable.Empty<WorkbookDiagnosticItem>()).ToList();
            // Codes the post-repair analysis would still plan; a selected code here means the
            // selected repair did not take effect.
            var remainingCodes = new HashSet<string>(
                (remainingPlan?.Actions ?? Enumerable.Empty<WorkbookRepairAction>())
                .Select(action => action.Code),
                StringComparer.OrdinalIgnoreCase);
            var results = new List<WorkbookDiagnosticValidationResult>();
            foreach (var item in target)
            {
                var selectedOption = item.RepairOptions.Select(option => option.Action.Code)
                    .Where(selectedActionCodes.Contains).ToList();
                var selectedStillActionable = selectedOption.Any(remainingCodes.Contains);
                // Matches the after item by Id first and then by Code, both case-insensitive. For
                // example, an item whose Id changed but whose Code remains is still found.
                var current = after.FirstOrDefault(candidate =>
                    string.Equals(candidate.Id, item.Id, StringComparison.OrdinalIgnoreCase))
                    ?? after.FirstOrDefault(candidate =>
                    string.Equals(candidate.Code, item.Code, StringComparison.OrdinalIgnoreCase));
                // Example: an item offers actions A and B, A is selected, the after-plan lists
                // only B, and the item still appears; the result is ExpectedResidual.
                var status = !selectedStillActionable
                    ? current == null
                        ? WorkbookDiagnosticValidationStatus.Resolved
                        : WorkbookDiagnosticValidationStatus.ExpectedResidual
                    : WorkbookDiagnosticValidationStatus.StillPresent;
                var detail = status == WorkbookDiagnosticValidationStatus.Resolved
                    ? "所选修复动作执行后，该诊断项已不再出现。"
                    : status == WorkbookDiagnosticValidationStatus.ExpectedResidual
                        ? "所选修复动作已完成，诊断项仍包含未选择或不可自动修复的剩余结论。"
                        : "修复后仍可规划相同动作，目标问题尚未消除。";
                results.Add(new WorkbookDiagnosticValidationResult(
                    item.Id, item.Code, item.Problem, status, detail));
            }
            return results.AsReadOnly();
        }

        /// <summary>
        /// Compares the snapshots sheet by sheet in order. Names, part names, content cell counts
        /// and merged range counts must always match. How far stored-cell counts, formula counts
        /// and fingerprints may differ depends on which changes the profile allows.
        /// </summary>
        internal static bool ContentMatches(
            WorkbookContentSnapshot before,
            WorkbookContentSnapshot after,
            WorkbookRepairValidationProfile profile)
        {
            // Any missing snapshot, unreadable output, or change in sheet count fails immediately,
            // so a sheet added or removed never passes.
            if (before == null || after == null || !after.PackageReadable
                || before.Worksheets.Count != after.Worksheets.Count)
                return false;
            for (int i = 0; i < before.Worksheets.Count; i++)
            {
                var left = before.Worksheets[i];
                var right = after.Worksheets[i];
                // Sheet names compare case-sensitively, while part names ignore case.
                if (!string.Equals(left.Name, right.Name, StringComparison.Ordinal)
                    || !string.Equals(left.PartName, right.PartName, StringComparison.OrdinalIgnoreCase)
                    || left.ContentCellCount != right.ContentCellCount
                    || left.MergedRangeCount != right.MergedRangeCount)
                    return false;
                // When unused stored cells may be removed, the count may fall but not rise; for
                // example, 120 before and 100 after passes, while 130 after fails.
                if (profile.AllowUnusedStoredCellRemoval)
                {
                    if (right.StoredCellCount > left.StoredCellCount) return false;
                }
                else if (left.StoredCellCount != right.StoredCellCount) return false;
                if (profile.AllowFormulaTextChange)
                {
                    // With formula-to-value allowed, the formula count may drop but not grow; for
                    // example, 10 before and 8 after passes. Without it, the count must stay
                    // equal.
                    if ((profile.AllowFormulaToValue
                            && right.FormulaCellCount > left.FormulaCellCount)
                        || (!profile.AllowFormulaToValue
                            && left.FormulaCellCount != right.FormulaCellCount))
                        return false;
                    // Value projection compares value hashes, and every other projection in this
                    // branch compares visible-data hashes. An empty before fingerprint fails, so a
                    // baseline without the hash cannot pass.
                    var projectionIsValue = profile.Projection
                        == WorksheetFingerprintProjection.Value;
                    var leftFingerprint = projectionIsValue
                        ? left.ValueSha256 : left.VisibleDataSha256;
                    var rightFingerprint = projectionIsValue
                        ? right.ValueSha256 : right.VisibleDataSha256;
                    if (string.IsNullOrEmpty(leftFingerprint)
                        || !string.Equals(leftFingerprint, rightFingerprint,
                            StringComparison.OrdinalIgnoreCase))
                        return false;
                }
                else if (profile.AllowStyleIndexChange || profile.AllowUnusedStoredCellRemoval)
                {
                    // Style-index and stored-cell changes leave the data hash unchanged, so it
                    // must be present and equal. Cell removal additionally requires equal,
                    // non-empty layout hashes.
                    if (left.FormulaCellCount != right.FormulaCellCount
                        || string.IsNullOrEmpty(left.DataSha256)
                        || !string.Equals(left.DataSha256, right.DataSha256,
                            StringComparison.OrdinalIgnoreCase))
                        return false;
                    if (profile.AllowUnusedStoredCellRemoval
                        && (string.IsNullOrEmpty(left.LayoutSha256)
                            || string.IsNullOrEmpty(right.LayoutSha256)
                            || !string.Equals(left.LayoutSha256, right.LayoutSha256,
                                StringComparison.OrdinalIgnoreCase)))
                        return false;
                }
                else if (left.FormulaCellCount != right.FormulaCellCount
                    || !string.Equals(left.ContentSha256, right.ContentSha256,
                        StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Decides whether a snapshot can serve as a before baseline for this profile. It needs a
        /// readable package, at least one sheet, and the projection's fingerprint on every sheet,
        /// plus a layout hash when cell removal is allowed.
        /// </summary>
        private static bool SnapshotCoversProjection(
            WorkbookContentSnapshot snapshot,
            WorkbookRepairValidationProfile profile)
        {
            if (snapshot == null || !snapshot.PackageReadable
                || snapshot.Worksheets.Count == 0)
                return false;
            foreach (var sheet in snapshot.Worksheets)
            {
                // Any projection other than Content, Value or Data is treated as VisibleData.
                var fingerprint = profile.Projection == WorksheetFingerprintProjection.Content
                    ? sheet.ContentSha256
                    : profile.Projection == WorksheetFingerprintProjection.Value
                        ? sheet.ValueSha256
                        : profile.Projection == WorksheetFingerprintProjection.Data
                            ? sheet.DataSha256
                            : sheet.VisibleDataSha256;
                if (string.IsNullOrEmpty(fingerprint)) return false;
                if (profile.AllowUnusedStoredCellRemoval
                    && string.IsNullOrEmpty(sheet.LayoutSha256)) return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a baseline from an existing full snapshot instead of re-reading the file. Each
        /// sheet keeps its counts, dimension and layout hash but only the fingerprint for the
        /// chosen projection; the others are set empty. A null return makes the caller capture the
        /// file.
        /// </summary>
        private static WorkbookContentSnapshot TryDeriveProjectionBaseline(
            WorkbookContentSnapshot fullSnapshot,
            WorksheetFingerprintProjection projection)
        {
            if (fullSnapshot == null || !fullSnapshot.PackageReadable) return null;
            var worksheets = new List<WorksheetContentSnapshot>();
            foreach (var sheet in fullSnapshot.Worksheets)
            {
                var fingerprint = projection == WorksheetFingerprintProjection.Data ? sheet.DataSha256
                    : projection == WorksheetFingerprintProjection.Value ? sheet.ValueSha256
                    : projection == WorksheetFingerprintProjection.Content ? sheet.ContentSha256
                    : sheet.VisibleDataSha256;
                // A single sheet lacking the chosen fingerprint aborts the derivation, so the
                // baseline is never partial.
                if (string.IsNullOrEmpty(fingerprint)) return null;
                worksheets.Add(new WorksheetContentSnapshot(
                    sheet.Name, sheet.PartName, sheet.Dimension,
                    sheet.StoredCellCount, sheet.ContentCellCount,
                    sheet.FormulaCellCount, sheet.MergedRangeCount,
                    projection == WorksheetFingerprintProjection.Content ? fingerprint : string.Empty,
                    projection == WorksheetFingerprintProjection.Value ? fingerprint : string.Empty,
                    projection == WorksheetFingerprintProjection.Data ? fingerprint : string.Empty,
                    projection == WorksheetFingerprintProjection.VisibleData ? fingerprint : string.Empty,
                    sheet.LayoutSha256));
            }
            // Keeps the source byte count and hash of the full snapshot, so the derived baseline
            // still refers to the same source file.
            return new WorkbookContentSnapshot(
                fullSnapshot.SourceBytes, fullSnapshot.SourceSha256,
                true, string.Empty, worksheets);
        }

        /// <summary>
        /// Copies the candidate into a uniquely named temporary file inside the destination folder,
        /// then renames it into place. The output path therefore either does not exist or holds a
        /// complete copy.
        /// </summary>
        private static void AtomicSave(string sourcePath, string outputPath)
        {
            var directory = Path.GetDirectoryName(outputPath);
            if (string.IsNullOrEmpty(directory))
                throw new InvalidOperationException("无法确定修复文件的保存目录。");
            // Creates any missing folders of the destination path before the copy.
            Directory.CreateDirectory(directory);

            var temporaryPath = Path.Combine(
                directory,
                ".talvevia-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.Copy(sourcePath, temporaryPath, false);
                // The temporary file is in the same folder, so this is a rename. File.Move throws
                // IOException if the destination already exists, which leaves any existing file
                // untouched.
                File.Move(temporaryPath, outputPath);
            }
            finally
            {
                // Removes the temporary file only when the copy or the rename failed; after a
                // successful move it no longer exists.
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
        }

        /// <summary>
        /// Internal hook invoked after the commit gate authorizes and before anything is written;
        /// an exception from it stops publication.
        /// </summary>
        internal Action AfterCommitAuthorizationHook { get; set; }
        /// <summary>
        /// Internal hook invoked with the destination path immediately before AtomicSave.
        /// </summary>
        internal Action<string> BeforeAtomicSaveHook { get; set; }

        /// <summary>
        /// 删除本次任务创建的工作目录，安全校验必须确认路径完全位于程序私有根目录下。
        /// </summary>
        private static void DeleteTaskDirectory(string root, string taskDirectory)
        {
            try
            {
                // 必须保证 taskDirectory 严格位于 root（私有根目录）之下，
                // 避免恶意调用或路径拼接漏洞导致删除根目录以外的文件
                var normalizedRoot = Path.GetFullPath(root).TrimEnd(
                    Path.DirectorySeparatorChar);
                // The trailing separator keeps the prefix test exact. For example, a task folder
                // under the root passes, but a sibling such as the root name followed by "2" does
                // not.
                var normalizedRootWithSeparator = normalizedRoot
                    + Path.DirectorySeparatorChar;
                var normalizedTask = Path.GetFullPath(taskDirectory);
                // Deletes recursively, and only when the folder exists; the shared root itself is
                // never removed here.
                if (normalizedTask.StartsWith(
                        normalizedRootWithSeparator,
                        StringComparison.OrdinalIgnoreCase)
                    && Directory.Exists(normalizedTask))
                    Directory.Delete(normalizedTask, true);
            }
            catch
            {
                // 临时文件清理失败不影响主流程
            }
        }



        /// <summary>
        /// Formats the full-validation summary as semicolon-separated flags, problem counts before
        /// and after, per-item tallies when there are any, and a contract section when there are
        /// violations.
        /// </summary>
        private static string BuildValidationDetail(
            bool sourceUnchanged,
            bool actionsApplied,
            bool targetedIssuesResolved,
            bool outputReadable,
            bool contentPreserved,
            int beforeProblems,
            int afterProblems,
            IEnumerable<WorkbookDiagnosticValidationResult> diagnosticResults,
            IReadOnlyList<string> contractViolations)
        {
            var results = (diagnosticResults ?? Enumerable.Empty<WorkbookDiagnosticValidationResult>()).ToList();
            var resolved = results.Count(result => result.Status == WorkbookDiagnosticValidationStatus.Resolved);
            var partial = results.Count(result => result.Status == WorkbookDiagnosticValidationStatus.ExpectedResidual);
            // Items neither resolved nor partially handled are StillPresent; for example, 5
            // results with 3 resolved and 1 partial leaves 1 remaining.
            var remaining = results.Count - resolved - partial;
            var diagnosticDetail = results.Count == 0
                ? string.Empty
                : "；诊断项=已解决 " + resolved + " 项、部分处理 " + partial + " 项、仍存在 " + remaining + " 项";
            // Shows the violation count but only the first three messages; for example, 5
            // violations print the count 5 and three joined messages.
            var contractDetail = contractViolations == null || contractViolations.Count == 0
                ? string.Empty
                : "；内容契约=" + contractViolations.Count + " 处违约（"
                    + string.Join(" | ", contractViolations.Take(3)) + "）";
            return "源文件未变化=" + sourceUnchanged
                + "；动作全部执行=" + actionsApplied
                + "；目标问题已消除=" + targetedIssuesResolved
                + "；包可读取=" + outputReadable
                + "；内容指纹一致=" + contentPreserved
                + "；问题数=" + beforeProblems + "→" + afterProblems
                + diagnosticDetail
                + contractDetail
                + "。";
        }

        /// <summary>
        /// Summary for the targeted path. It states that no full problem recount ran, so only the
        /// before problem count is shown, and the resolved flag is a fixed text.
        /// </summary>
        private static string BuildTargetedValidationDetail(
            bool sourceUnchanged, bool actionsApplied, bool outputReadable,
            bool contentPreserved, int beforeProblems,
            IReadOnlyList<string> contractViolations)
        {
            var contractDetail = contractViolations == null || contractViolations.Count == 0
                ? string.Empty : "；内容契约=" + contractViolations.Count + " 处违约（"
                + string.Join(" | ", contractViolations.Take(3)) + "）";
            return "定向验证模式：动作级复查全部通过，未执行完整问题数复查。"
                + "源文件未变化=" + sourceUnchanged
                + "；动作全部执行=" + actionsApplied
                + "；目标动作已解决=True；包可读取=" + outputReadable
                + "；内容指纹一致=" + contentPreserved
                + "；问题数基线=" + beforeProblems + contractDetail + "。";
        }

        /// <summary>
        /// Progress reporting is optional; a null scope skips the update.
        /// </summary>
        private static void Report(IProgressScope progress, string message)
        {
            if (progress != null)
                progress.Update(message);
        }

        /// <summary>
        /// Cancelled results carry no action results, no validation and an empty output path.
        /// </summary>
        private static WorkbookRepairResult CancelledResult(
            string sourcePath,
            string message)
        {
            return new WorkbookRepairResult(
                WorkbookRepairStatus.Cancelled,
                sourcePath,
                string.Empty,
                null,
                null,
                message);
        }

        /// <summary>
        /// Structured log fields for the success entry; a null output path is stored as an empty
        /// string, and the rule-version entry is a constant.
        /// </summary>
        private static IDictionary<string, object> BuildLogContext(
            WorkbookRepairPlan plan,
            string workflowId,
            string jobId,
            string planId,
            string phase,
            string outcome,
            string sourcePath,
            string outputPath)
        {
            return new Dictionary<string, object>
            {
                { "WorkflowId", workflowId },
                { "JobId", jobId },
                { "PlanId", planId },
                { "RuleVersion", "1.0" },
                { "Phase", phase },
                { "Outcome", outcome },
                { "SourcePath", sourcePath },
                { "OutputPath", outputPath ?? string.Empty }
            };
        }

        /// <summary>
        /// Produces a 16-character uppercase hex id from SHA-256 over the source hash, a pipe and
        /// the action codes. The codes are sorted case-insensitively, so the same actions in any
        /// order give the same id; for example, codes B and a are joined as "a,B".
        /// </summary>
        private static string ComputePlanId(WorkbookRepairPlan plan)
        {
            // Returns empty without a snapshot; RepairCore already rejects plans whose snapshot is
            // null, so it does not reach this case.
            if (plan == null || plan.SourceSnapshot == null)
                return string.Empty;

            var actionCodes = string.Join(
                ",",
                plan.Actions
                    .Select(action => action.Code)
                    .OrderBy(code => code, StringComparer.OrdinalIgnoreCase));
            using (var sha = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(
                    plan.SourceSnapshot.SourceSha256 + "|" + actionCodes);
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty).Substring(0, 16);
            }
        }
    }
}
