/*
 * Builds one diagnostic report for a workbook file on disk by running three analyzers in turn: a
 * structure and integrity analyzer, a package size analyzer, and a hidden-content inspector. The
 * path is first classified by container kind, and legacy BIFF files are analysed by path alone.
 * Every other file is opened as a zip archive, and that archive plus one shared part cache feed
 * all three analyzers. If reading the package fails with an invalid-data, XML, IO or access error,
 * the code falls back to path-only analysis. That fallback report has no hidden-content result and
 * may have no size result. Cancellation is checked after every step, and progress messages go to
 * an optional scope.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Xml;
using TalveVia.Abstractions;
using TalveVia.Domain.ExcelTools;

namespace TalveVia.Application.ExcelTools
{
    /// <summary>
    /// Stateless apart from the three analyzers, which are created once in the constructor and
    /// reused by every Diagnose call.
    /// </summary>
    public sealed class WorkbookOfflineDiagnosisRunner
    {
        private readonly OpenXmlPackageSizeAnalyzer _sizeAnalyzer;
        private readonly WorkbookAnalyzer _workbookAnalyzer;
        private readonly OpenXmlHiddenContentInspector _offlineHiddenContentInspector;

        public WorkbookOfflineDiagnosisRunner()
        {
            _sizeAnalyzer = new OpenXmlPackageSizeAnalyzer();
            _workbookAnalyzer = new WorkbookAnalyzer();
            _offlineHiddenContentInspector = new OpenXmlHiddenContentInspector();
        }

        /// <summary>
        /// Throws ArgumentException for a null or blank path and OperationCanceledException at any
        /// checkpoint once the token is cancelled. Errors outside the four caught types propagate
        /// to the caller. progress may be null.
        /// </summary>
        public WorkbookDiagnosticReport Diagnose(
            string filePath,
            string displayName,
            string originalPath,
            bool isExternalFile,
            IProgressScope progress,
            CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("诊断文件路径不能为空。", nameof(filePath));
            }

            // Relative paths are resolved against the current directory, so the report and all
            // analyzers see the same absolute path.
            string workbookFullPath = Path.GetFullPath(filePath);

            ReportProgress(progress, "正在读取文件基本信息...");
            cancellationToken.ThrowIfCancellationRequested();

            ReportProgress(progress, "正在检查文件结构与打开性能风险...");
            cancellationToken.ThrowIfCancellationRequested();

            WorkbookContainerKind containerKind = WorkbookFileFormatDetector.Detect(workbookFullPath);
            // A legacy BIFF file is not a zip package, so it is sent down a separate path-based
            // branch that uses the quick analysis instead of the archive overload.
            if (containerKind == WorkbookContainerKind.LegacyBiff)
            {
                WorkbookAnalysisContext legacyAnalysis = _workbookAnalyzer.AnalyzeQuick(workbookFullPath, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                ReportProgress(progress, "正在分析文档体积构成...");
                WorkbookSizeAnalysis legacySizeAnalysis = _sizeAnalyzer.Analyze(workbookFullPath, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                ReportProgress(progress, "正在离线扫描隐藏内容...");
                HiddenContentReport legacyHiddenContent = _offlineHiddenContentInspector.Inspect(
                    workbookFullPath,
                    displayName ?? Path.GetFileName(workbookFullPath),
                    cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                return BuildReport(workbookFullPath, displayName, originalPath, isExternalFile, legacyHiddenContent, legacySizeAnalysis, legacyAnalysis);
            }
            try
            {
                // The catch below covers failures anywhere in this block, including XML parse
                // errors raised by the analyzers, not only a zip that will not open.
                ZipArchive archive = ZipFile.OpenRead(workbookFullPath);
                try
                {
                    // The cache wraps this archive, so it must not be used after the finally block
                    // disposes the archive.
                    OpenXmlPartDocumentCache archiveCache = new OpenXmlPartDocumentCache(archive);

                    WorkbookAnalysisContext analysis = _workbookAnalyzer.Analyze(
                        workbookFullPath,
                        archive,
                        archiveCache,
                        WorksheetFingerprintProjection.None,
                        cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();

                    ReportProgress(progress, "正在分析文档体积构成...");
                    // The archive alone does not supply the file's total length, so the byte
                    // length of the whole file is read separately through FileInfo.
                    WorkbookSizeAnalysis sizeAnalysis = _sizeAnalyzer.Analyze(archive, new FileInfo(workbookFullPath).Length, cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();

                    // 离线隐藏内容扫描复用同一份 OPC 缓存。
                    ReportProgress(progress, "正在离线扫描隐藏内容...");
                    HiddenContentReport hiddenContent = _offlineHiddenContentInspector.Inspect(archive, archiveCache, displayName ?? Path.GetFileName(workbookFullPath), cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();

                    return BuildReport(workbookFullPath, displayName, originalPath, isExternalFile, hiddenContent, sizeAnalysis, analysis);
                }
                finally
                {
                    if (archive != null) archive.Dispose();
                }
            }
            catch (Exception ex) when (
                ex is InvalidDataException ||
                ex is XmlException ||
                ex is IOException ||
                ex is UnauthorizedAccessException)
            {
                // 统一诊断入口在 OPEN XML 打开失败时必须降级，而不能把检测链直接打断。

                cancellationToken.ThrowIfCancellationRequested();

                // The fallback analyses by path only, because the archive from the try block is
                // already disposed or was never opened.
                WorkbookAnalysisContext analysis = _workbookAnalyzer.Analyze(
                    workbookFullPath,
                    cancellationToken);

                cancellationToken.ThrowIfCancellationRequested();

                // Stays null if size analysis fails, so a fallback report can carry null for both
                // the size and hidden-content results.
                WorkbookSizeAnalysis sizeAnalysis = null;
                try
                {
                    sizeAnalysis = _sizeAnalyzer.Analyze(workbookFullPath, cancellationToken);
                }
                catch (Exception sizeEx) when (
                    sizeEx is InvalidDataException ||
                    sizeEx is XmlException ||
                    sizeEx is IOException ||
                    sizeEx is UnauthorizedAccessException)
                {
                    // 大小分析是 OPEN XML 降级文档的"锦上添花"信息。
                    // 失败时不应让整个统一诊断前功尽弃。
                }

                cancellationToken.ThrowIfCancellationRequested();

                return BuildReport(workbookFullPath, displayName, originalPath, isExternalFile, null, sizeAnalysis, analysis);
            }
        }

        /// <summary>
        /// Throws if no analysis context was produced. Otherwise it copies the integrity analysis,
        /// repair plan and diagnostic items out of the context and places originalPath last.
        /// </summary>
        private static WorkbookDiagnosticReport BuildReport(
            string filePath,
            string displayName,
            string originalPath,
            bool isExternalFile,
            HiddenContentReport hiddenContent,
            WorkbookSizeAnalysis sizeAnalysis,
            WorkbookAnalysisContext analysis)
        {
            if (analysis == null) throw new InvalidOperationException("统一诊断未能生成分析上下文。");

            return new WorkbookDiagnosticReport(
                displayName ?? Path.GetFileName(filePath),
                filePath,
                isExternalFile,
                hiddenContent,
                sizeAnalysis,
                analysis.IntegrityAnalysis,
                analysis.RepairPlan,
                analysis.DiagnosticItems,
                originalPath);
        }

        private static void ReportProgress(IProgressScope progress, string message)
        {
            if (progress != null) progress.Update(message);
        }
    }
}
