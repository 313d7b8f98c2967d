/*
 * Runs a content snapshot, an integrity analysis and repair planning for one workbook against a
 * single read-only ZIP archive and shared part cache. Each phase is timed, and the results are
 * bundled into a WorkbookAnalysisContext, which also derives the diagnostic item list. The
 * snapshot is taken first because the repair planner consumes it, and the planner's LastAnalysis
 * is read only after Create returns. Legacy binary files, and archives that fail to open or read,
 * fall back to the analyzers' path-based overloads, which take no snapshot and record no timings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Xml;

namespace TalveVia.Application.ExcelTools {
    /// <summary>
    /// Milliseconds per phase, measured with one Stopwatch restarted between phases; values stay 0
    /// in contexts built on a fallback path.
    /// </summary>
    internal sealed class WorkbookAnalysisPhaseTimings {
        public long SnapshotMs { get; set; }
        public long IntegrityMs { get; set; }
        public long PlanningMs { get; set; }

        /// <summary>
        /// Produces a single-line summary such as "SnapshotMs=12; IntegrityMs=30; PlanningMs=45".
        /// </summary>
        public string Format() {
            return "SnapshotMs=" + SnapshotMs + "; IntegrityMs=" + IntegrityMs + "; PlanningMs=" + PlanningMs;
        }
    }

    /// <summary>
    /// 一次性工作簿分析成果。
    /// 所有启动 UI 与值槽判定从这里读取同一份结果,避免同一文件被反复锁定和解析。
    /// </summary>
    public sealed class WorkbookAnalysisContext {
        internal WorkbookAnalysisContext(
            Domain.ExcelTools.WorkbookIntegrityAnalysis integrityAnalysis,
            Domain.ExcelTools.WorkbookRepairPlan repairPlan,
            OpenXmlWorkbookRepairAnalysis repairAnalysis = null,
            WorkbookAnalysisPhaseTimings phaseTimings = null) {

            // The integrity result is required, while the repair plan and repair analysis are
            // stored as given. Missing timings are replaced by an all-zero instance, so
            // PhaseTimings is never null.
            IntegrityAnalysis = integrityAnalysis ??
                throw new ArgumentNullException(nameof(integrityAnalysis));
            RepairPlan = repairPlan;
            RepairAnalysis = repairAnalysis;
            PhaseTimings = phaseTimings ?? new WorkbookAnalysisPhaseTimings();
            // Diagnostic items are built once, here, from the stored results, and every later
            // reader gets that same list.
            DiagnosticItems = WorkbookDiagnosticItemBuilder.Build(IntegrityAnalysis, RepairPlan);
        }

        public Domain.ExcelTools.WorkbookIntegrityAnalysis IntegrityAnalysis { get; }
        public Domain.ExcelTools.WorkbookRepairPlan RepairPlan { get; }
        public System.Collections.Generic.IReadOnlyList<Domain.ExcelTools.WorkbookDiagnosticItem> DiagnosticItems { get; }
        internal OpenXmlWorkbookRepairAnalysis RepairAnalysis { get; }
        internal WorkbookAnalysisPhaseTimings PhaseTimings { get; }
    }

    /// <summary>
    /// 工作簿分析协调器。
    /// 它把损坏探测和修复规划的两次打开合并为一次只读上下文,但保留两个子分析各自的领域语义。
    /// </summary>
    public sealed class WorkbookAnalyzer {
        public WorkbookAnalysisContext Analyze(string filePath) {
            return Analyze(filePath, CancellationToken.None);
        }

        public WorkbookAnalysisContext Analyze(string filePath, CancellationToken cancellationToken) {
            return AnalyzeCore(filePath, null, cancellationToken);
        }

        public WorkbookAnalysisContext AnalyzeQuick(string filePath) {
            return AnalyzeQuick(filePath, CancellationToken.None);
        }

        /// <summary>
        /// This is the same pipeline as Analyze, except that the snapshotter receives
        /// WorksheetFingerprintProjection.None where Analyze passes null.
        /// </summary>
        public WorkbookAnalysisContext AnalyzeQuick(string filePath, CancellationToken cancellationToken) {
            return AnalyzeCore(
                filePath,
                Domain.ExcelTools.WorksheetFingerprintProjection.None,
                cancellationToken);
        }

        /// <summary>
        /// Overload for callers that already hold an open archive and cache; they keep ownership,
        /// and nothing is disposed here. There is no fallback, so archive, XML and budget
        /// exceptions reach the caller.
        /// </summary>
        internal WorkbookAnalysisContext Analyze(
            string filePath,
            ZipArchive archive,
            OpenXmlPartDocumentCache cache,
            Domain.ExcelTools.WorksheetFingerprintProjection? projection,
            CancellationToken cancellationToken = default(CancellationToken)) {

            var integrityAnalyzer = new OpenXmlWorkbookIntegrityAnalyzer();
            var repairPlanner = new OpenXmlPackageRepairPlanner();
            var timings = new WorkbookAnalysisPhaseTimings();
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var snapshot = new OpenXmlWorkbookContentSnapshotter()
                .Capture(filePath, archive, cache, projection, cancellationToken);
            stopwatch.Stop();
            timings.SnapshotMs = stopwatch.ElapsedMilliseconds;
            stopwatch.Restart();
            var integrity = integrityAnalyzer.Analyze(filePath, archive, cache, cancellationToken);
            stopwatch.Stop();
            timings.IntegrityMs = stopwatch.ElapsedMilliseconds;
            stopwatch.Restart();
            var repairPlan = repairPlanner.Create(filePath, archive, cache, snapshot, cancellationToken);
            stopwatch.Stop();
            timings.PlanningMs = stopwatch.ElapsedMilliseconds;
            return new WorkbookAnalysisContext(
                integrity,
                repairPlan,
                repairPlanner.LastAnalysis,
                timings);
        }

        private WorkbookAnalysisContext AnalyzeCore(
            string filePath,
            Domain.ExcelTools.WorksheetFingerprintProjection? projection,
            CancellationToken cancellationToken) {
            var integrityAnalyzer = new OpenXmlWorkbookIntegrityAnalyzer();
            var repairPlanner = new OpenXmlPackageRepairPlanner();

            // Cancellation is checked before the file is touched, so a cancelled request never
            // opens it.
            cancellationToken.ThrowIfCancellationRequested();
            if (WorkbookFileFormatDetector.Detect(filePath) ==
                WorkbookContainerKind.LegacyBiff) {
                // 旧版二进制工作簿不是 ZIP 容器，不走共享归档的分析路径。
                return new WorkbookAnalysisContext(
                    integrityAnalyzer.Analyze(filePath, cancellationToken),
                    repairPlanner.Create(filePath, cancellationToken));
            }

            try {
                // The archive stays open across all three phases and is disposed when the context
                // is returned or an exception leaves the block.
                using (var archive = ZipFile.OpenRead(filePath)) {
                    // 快照、损坏探测与修复规划共用同一个归档和部件缓存。
                    var cache = new OpenXmlPartDocumentCache(archive);
                    var timings = new WorkbookAnalysisPhaseTimings();
                    var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                    var snapshot = new OpenXmlWorkbookContentSnapshotter()
                        .Capture(filePath, archive, cache, projection, cancellationToken);
                    stopwatch.Stop();
                    timings.SnapshotMs = stopwatch.ElapsedMilliseconds;
                    // Restart zeroes the elapsed time, so each field holds only its own phase.
                    stopwatch.Restart();
                    var integrity = integrityAnalyzer.Analyze(filePath, archive, cache, cancellationToken);
                    stopwatch.Stop();
                    timings.IntegrityMs = stopwatch.ElapsedMilliseconds;
                    stopwatch.Restart();
                    var repairPlan = repairPlanner.Create(
                        filePath,
                        archive,
                        cache,
                        snapshot,
                        cancellationToken);
                    stopwatch.Stop();
                    timings.PlanningMs = stopwatch.ElapsedMilliseconds;
                    // LastAnalysis is read after Create, so it holds what this Create call
                    // produced.
                    return new WorkbookAnalysisContext(integrity, repairPlan, repairPlanner.LastAnalysis, timings);
                }
            } catch (Exception ex) when (
                ex is InvalidDataException ||
                ex is IOException ||
                ex is XmlException ||
                ex is UnauthorizedAccessException ||
                ex is AnalysisBudgetExceededException) {
                // A pending cancellation takes precedence over the fallback and surfaces as
                // OperationCanceledException. Only the listed exception types reach the fallback,
                // whose context has no timings, so PhaseTimings reports zeros.
                cancellationToken.ThrowIfCancellationRequested();
                // ZIP 容器本身可能正是损坏本身。此时不能中止诊断，
                // 改由分析器按文件路径各自分析，给出领域发现。
                // 读取预算耗尽亦按同样方式处理。
                return new WorkbookAnalysisContext(
                    integrityAnalyzer.Analyze(filePath, cancellationToken),
                    repairPlanner.Create(filePath, cancellationToken),
                    repairPlanner.LastAnalysis);
            }
        }
    }
}
