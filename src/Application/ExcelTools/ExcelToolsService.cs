/*
 * Implements ribbon-driven Excel tools that act on the host Excel through COM interop: merging one
 * worksheet from each of several files into a new workbook, converting formula reference styles,
 * wrapping or clearing wrappers around formulas and values in the selection, listing sheet names
 * into a new workbook, and running workbook diagnosis. The wrapper path snapshots the selection,
 * filters it by the chosen options, then hands the changed cells to a transaction planner. The
 * planner writes block by block, and this code checks each block by reading it back and restores
 * it on failure. Diagnosis runs inspection on a thread-pool task and posts its completion back
 * through the UI dispatcher. Int fields used as atomic flags, the token source, the active
 * progress window and the report window list are shared between those threads. A shutdown flag,
 * once set, stops later completions from touching Excel.
 */
using TalveVia.Abstractions;
using TalveVia.Domain.Common;
using TalveVia.Domain.ExcelTools;
using TalveVia.Domain.Services;
using TalveVia.Infrastructure.Excel;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Excel = Microsoft.Office.Interop.Excel;

namespace TalveVia.Application.ExcelTools
{
    public partial class ExcelToolsService : IExcelToolsService
    {
        /// <summary>
        /// Upper bound on cells scanned across all areas of the selection, counted after each area
        /// is narrowed to the used range; CollectFormulaSnapshot throws a user-facing error once
        /// the running total passes it.
        /// </summary>
        private const long FormulaWrapperScanCellLimit = 5000000;
        /// <summary>
        /// Largest number of cells read in one Formula or Value2 call; ReadRectContentInto turns it
        /// into a row count per chunk using the rectangle's column count.
        /// </summary>
        private const long FormulaWrapperChunkCellLimit = 1000000;

        private readonly IExcelApplicationGateway _excel;

        private readonly IWindowDialogService _windowDialog;

        private readonly ILogService _logService;

        private readonly IUserNotifier _notifier;

        private readonly IExcelUiDispatcher _uiDispatcher;

        private readonly IWorkbookRepairRunner _repairRunner;

        /// <summary>
        /// Guards _reportWindows, which grows when a report opens and shrinks in the window's
        /// Closed handler; readers copy the list to an array under the lock and act on the copy
        /// outside it.
        /// </summary>
        private readonly object _reportWindowsSync = new object();
        private readonly List<IWorkbookDiagnosticReportWindow> _reportWindows = new List<IWorkbookDiagnosticReportWindow>();
        private readonly WorkbookDiagnosticInspector _workbookDiagnosticInspector;
        private readonly FormulaReferenceConversionService _formulaReferenceConversionService;
        /// <summary>
        /// Source owned by the running diagnosis; CompleteDiagnosticWorkflow disposes it, while
        /// ReleaseDiagnosticWorkflow only clears it once a report window has taken it over.
        /// </summary>
        private WorkbookDiagnosticSource _activeDiagnosticSource;
        private IWorkbookDiagnosticProgressWindow _activeProgress;
        /// <summary>
        /// Replaced at the start of each diagnosis and disposed by whichever completion path swaps
        /// it to null first; RequestDiagnosticStop may cancel it from a UI callback in the
        /// meantime.
        /// </summary>
        private CancellationTokenSource _diagnosticCts;
        /// <summary>
        /// These ints are flags read and written only through Interlocked or Volatile, because the
        /// UI thread, the stop and background callbacks and the worker continuation all touch them;
        /// 0 means clear and 1 means set. _isDiagnosingWorkbook admits one diagnosis at a time, and
        /// _shutdownRequested is never reset once set.
        /// </summary>
        private int _diagnosticStopRequested;
        private int _backgroundExecutionRequested;
        private int _isDiagnosingWorkbook;
        private int _shutdownRequested;

        /// <summary>
        /// 构造ExcelToolsService
        /// </summary>
        /// <param name="excel">Excel宿主</param>
        public ExcelToolsService(IExcelApplicationGateway excel, IWindowDialogService windowDialog, ILogService logService, IUserNotifier notifier, FormulaReferenceConversionService formulaReferenceConversionService, IExcelUiDispatcher uiDispatcher, IWorkbookRepairRunner repairRunner = null)
        {
            _excel = excel;
            _windowDialog = windowDialog;
            _logService = logService;
            _notifier = notifier;
            // Only this service and the UI dispatcher are null-checked here; repairRunner is
            // optional and is handed on to the report window as it is, possibly null.
            _formulaReferenceConversionService = formulaReferenceConversionService ?? throw new ArgumentNullException(nameof(formulaReferenceConversionService));
            _uiDispatcher = uiDispatcher ?? throw new ArgumentNullException(nameof(uiDispatcher));
            _repairRunner = repairRunner;
            // Created here rather than injected, so every diagnosis run by this service uses the
            // same inspector instance.
            _workbookDiagnosticInspector = new WorkbookDiagnosticInspector();
        }
        /// <summary>
        /// Copies one worksheet from each chosen file into a new workbook in file order and names
        /// each copy after its source file. A file that fails is logged, reported and skipped so
        /// the rest still merge, and the failure count is reported at the end. Excel's alert
        /// dialogs stay off for the whole run and are restored in the outer finally.
        /// </summary>
        public void MergeBooks()
        {
            // Cancelling the options dialog ends here, before any workbook is created.
            if (!this._windowDialog.TryGetMergeBooksOptions(out var options))
            {
                return;
            }

            var filesToMerge = options.FilePaths;
            var app = _excel.Application;
            var targetWorkbook = app.Workbooks.Add();
            // Seeded with the new workbook's own sheet names so a copied sheet never takes a name
            // already present; the set ignores case, as Excel sheet names do.
            var usedSheetNames = GetWorksheetNames(targetWorkbook);
            var originalDisplayAlerts = true;
            var displayAlertsChanged = false;

            try
            {
                // The original value is read inside the try and the flag is set only after that
                // read succeeds, so the finally restores DisplayAlerts only when there is a known
                // value to put back.
                originalDisplayAlerts = app.DisplayAlerts;
                displayAlertsChanged = true;
                app.DisplayAlerts = false;
                _logService.Info("开始合并工作簿，文件数: " + filesToMerge.Length.ToString(CultureInfo.InvariantCulture)
                    + "; 定位方式: " + options.Locator + "; 工作表位置: "
                    + options.WorksheetPosition.ToString(CultureInfo.InvariantCulture) + "; 工作表名称: " + options.WorksheetName);

                var failedCount = 0;
                for (var i = 0; i < filesToMerge.Length; i++)
                {
                    var filePath = filesToMerge[i];
                    Excel.Workbook sourceWorkbook = null;
                    var openedByUs = false;

                    try
                    {
                        // A file already open in Excel is reused and left open afterwards; only a
                        // workbook this loop opened itself is closed in the finally.
                        sourceWorkbook = FindOpenWorkbook(app, filePath);
                        if (sourceWorkbook == null)
                        {
                            _logService.Info($"合并工作簿: 打开源文件 | Index={i + 1}; FilePath={filePath}");
                            // Identities of all open workbooks are captured before Open so the
                            // result can be told apart from a workbook that was already open, for
                            // example under another spelling of the path. openedByUs is true only
                            // when the snapshot is complete and reports the returned identity as
                            // newly created; any doubt leaves the workbook open rather than
                            // closing one the user had.
                            var identitySnapshot = CaptureWorkbookIdentities(app);
                            sourceWorkbook = app.Workbooks.Open(filePath, 0, IgnoreReadOnlyRecommended: true);
                            openedByUs = identitySnapshot != null
                                && identitySnapshot.Complete
                                && identitySnapshot.WasNewlyCreated(GetWorkbookIdentity(sourceWorkbook));
                            _logService.Info($"合并工作簿: 打开返回 | Index={i + 1}; OpenedByUs={openedByUs}; Alias={(sourceWorkbook != null && !openedByUs ? "true" : "false")}");
                        }
                        else
                        {
                            _logService.Info($"合并工作簿: 复用已打开的工作簿 | Index={i + 1}; FilePath={filePath}");
                        }

                        var sourceSheet = GetSourceWorksheet(sourceWorkbook, options);
                        // Copy places the sheet after the current last sheet, so the new copy
                        // becomes the last sheet, which the next line picks up.
                        sourceSheet.Copy(After: (dynamic)targetWorkbook.Worksheets[targetWorkbook.Worksheets.Count]);
                        var newSheet = (dynamic)targetWorkbook.Worksheets[targetWorkbook.Worksheets.Count];
                        // The name comes from the source file name without its extension and is
                        // made unique by the policy against every name used so far.
                        var sanitized = WorksheetNamePolicy.CreateUniqueName(Path.GetFileNameWithoutExtension(sourceWorkbook.Name), usedSheetNames);
                        try
                        {
                            newSheet.Name = sanitized;
                        }
                        catch
                        {
                            // Copy 已向目标簿新增工作表，命名失败时必须删除该表，
                            // 否则目标簿里会留下多余的孤儿工作表。
                            try { newSheet.Delete(); }
                            catch (Exception rollbackError)
                            {
                                _logService.Error("合并工作簿: 清理命名失败的新增工作表失败 | FilePath=" + filePath, rollbackError);
                            }
                            // Rethrowing hands the naming failure to the per-file catch, so it
                            // counts as a failed file.
                            throw;
                        }

                        // Recorded only after the rename succeeded, so a sheet that was rolled
                        // back does not reserve its name.
                        usedSheetNames.Add(sanitized);
                        _logService.Info($"合并工作簿: 已复制首个工作表 | Index={i + 1}; SourceWorkbook={sourceWorkbook.Name}; SourceSheet={sourceSheet.Name}; TargetSheet={sanitized}");
                    }
                    catch (Exception workbookException)
                    {
                        // Per-file failures end here after logging and a warning, so one bad file
                        // does not stop the loop.
                        failedCount++;
                        _logService.Error($"合并工作簿: 源文件处理失败 | Index={i + 1}; FilePath={filePath}", workbookException);
                        // Surface which workbook failed and why instead of skipping silently.
                        _notifier?.Warn($"文件“{Path.GetFileName(filePath)}”{BuildMergeFailureReason(workbookException)}，已跳过该文件。", "警告");
                    }
                    finally
                    {
                        if (sourceWorkbook != null && openedByUs)
                        {
                            try
                            {
                                // False skips saving, so opening and copying never write back to
                                // the source file.
                                sourceWorkbook.Close(false);
                            }
                            catch (Exception closeException)
                            {
                                _logService.Error("合并工作簿: 关闭源文件失败 | FilePath=" + filePath, closeException);
                            }
                        }
                    }
                }

                // A partial failure still keeps the merged workbook; the user gets a second
                // warning with the total failed count on top of the per-file warnings.
                if (failedCount > 0)
                {
                    _logService.Info($"合并工作簿完成（部分失败），失败文件数: {failedCount.ToString(CultureInfo.InvariantCulture)}; 总文件数: {filesToMerge.Length.ToString(CultureInfo.InvariantCulture)}");
                    _notifier?.Warn($"有 {failedCount.ToString(CultureInfo.InvariantCulture)} 个文件合并失败，其余文件已合并。请查看日志确认失败原因。", "警告");
                }
                else
                {
                    _logService.Info("完成合并工作簿，文件数: " + filesToMerge.Length.ToString(CultureInfo.InvariantCulture));
                }
            }
            finally
            {
                try
                {
                    if (displayAlertsChanged)
                    {
                        app.DisplayAlerts = originalDisplayAlerts;
                    }
                }
                catch (Exception displayAlertsRestoreException)
                {
                    _logService.Error("恢复 Excel 的显示警告状态失败。", displayAlertsRestoreException);
                }
            }
        }

        /// <summary>
        /// Returns the open workbook whose full path equals filePath after NormalizePath on both
        /// sides, or null; a blank path returns null without enumerating.
        /// </summary>
        private static Excel.Workbook FindOpenWorkbook(Excel.Application app, string filePath)
        {
            var fullPath = NormalizePath(filePath);
            if (string.IsNullOrEmpty(fullPath))
            {
                return null;
            }

            foreach (Excel.Workbook workbook in app.Workbooks)
            {
                string openPath;
                try
                {
                    openPath = workbook.FullName;
                }
                catch
                {
                    // 尚未保存的工作簿没有 FullName，不可能匹配任何磁盘路径。
                    continue;
                }

                if (NormalizePath(openPath) == fullPath)
                {
                    return workbook;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds one deferred reader per open workbook and passes them to the ownership snapshot.
        /// If enumerating the workbooks throws, null is passed instead, and MergeBooks trusts the
        /// snapshot only when it reports Complete.
        /// </summary>
        private static WorkbookCloseOwnership.WorkbookIdentitySnapshot CaptureWorkbookIdentities(Excel.Application app)
        {
            List<Func<long>> identityReaders;
            try
            {
                identityReaders = new List<Func<long>>();
                foreach (Excel.Workbook workbook in app.Workbooks)
                {
                    // Copied into a local so each lambda reads its own workbook.
                    var captured = workbook;
                    identityReaders.Add(() => GetWorkbookIdentity(captured));
                }
            }
            catch
            {
                identityReaders = null;
            }

            return WorkbookCloseOwnership.CaptureSnapshot(identityReaders);
        }

        /// <summary>
        /// Uses the workbook's COM IUnknown pointer, as a number, as its identity; under COM
        /// identity rules every wrapper of the same Excel workbook yields the same IUnknown.
        /// Returns 0 for null input or any failure, so 0 means the identity is unknown.
        /// </summary>
        private static long GetWorkbookIdentity(Excel.Workbook workbook)
        {
            if (workbook == null)
            {
                return 0;
            }

            var iunknown = IntPtr.Zero;
            try
            {
                iunknown = System.Runtime.InteropServices.Marshal.GetIUnknownForObject(workbook);
                if (iunknown == IntPtr.Zero)
                {
                    return 0;
                }

                System.Runtime.InteropServices.Marshal.AddRef(iunknown);
                return iunknown.ToInt64();
            }
            catch
            {
                return 0;
            }
            finally
            {
                if (iunknown != IntPtr.Zero)
                {
                    try
                    {
                        System.Runtime.InteropServices.Marshal.Release(iunknown);
                    }
                    catch
                    {
                        // 读取身份的临时引用释放失败不影响合并流程。
                    }
                }
            }
        }

        /// <summary>
        /// Makes paths comparable: trims, resolves to a full path, drops trailing separators and
        /// upper-cases invariantly, so " c:\data\book.xlsx " and "C:\Data\Book.xlsx" compare equal.
        /// Relative paths resolve against the process's current directory. If GetFullPath throws,
        /// the trimmed upper-cased input is used; blank input gives an empty string.
        /// </summary>
        private static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            try
            {
                return Path.GetFullPath(path.Trim())
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    .ToUpperInvariant();
            }
            catch
            {
                return path.Trim().ToUpperInvariant();
            }
        }

        /// <summary>
        /// Only UserFacingException messages reach the user; for any other exception the text stays
        /// in the log and a generic reason is shown.
        /// </summary>
        private static string BuildMergeFailureReason(Exception exception)
        {
            var userFacing = exception as UserFacingException;
            return userFacing != null ? userFacing.Message : "打开或复制失败";
        }

        /// <summary>
        /// Picks the source sheet either by 1-based position or by name ignoring case, and throws
        /// UserFacingException when it is absent, which MergeBooks counts as a failed file.
        /// Example: position 3 in a workbook with 2 worksheets fails the range check.
        /// </summary>
        private static Excel.Worksheet GetSourceWorksheet(Excel.Workbook workbook, MergeBooksOptions options)
        {
            if (options.Locator == MergeWorksheetLocator.Position)
            {
                if (options.WorksheetPosition < 1 || options.WorksheetPosition > workbook.Worksheets.Count)
                {
                    throw new UserFacingException($"文件“{workbook.Name}”不包含第 {options.WorksheetPosition.ToString(CultureInfo.InvariantCulture)} 个工作表。");
                }

                // The COM collection index is 1-based, matching WorksheetPosition.
                return (dynamic)workbook.Worksheets[options.WorksheetPosition];
            }

            foreach (Excel.Worksheet worksheet in workbook.Worksheets)
            {
                if (string.Equals(worksheet.Name, options.WorksheetName, StringComparison.OrdinalIgnoreCase))
                {
                    return worksheet;
                }
            }

            throw new UserFacingException($"文件“{workbook.Name}”不包含名为“{options.WorksheetName}”的工作表。");
        }

        /// <summary>
        /// 公式引用方式转换 :「绝对」、「相对」、「混合」
        /// </summary>
        public void ConvertFormulaType(FormulaReferenceMode mode)
        {
            // The service calls ConfirmFormulaConversion with its plan before changing cells; the
            // returned status alone decides the message or error below.
            FormulaConversionResult result = _formulaReferenceConversionService.Convert(mode, ConfirmFormulaConversion);
            // Success and statuses that changed nothing or were undone end with a notice. Failed
            // transactions and unknown statuses throw so the user sees an error.
            switch (result.Status)
            {
                case FormulaConversionStatus.Succeeded:
                    _notifier?.Info("公式引用转换完成：已修改 " + result.ChangedCount.ToString(CultureInfo.InvariantCulture) + " 个公式，"
                        + result.UnchangedCount.ToString(CultureInfo.InvariantCulture) + " 个公式无需变化。", "提示");
                    break;
                case FormulaConversionStatus.NoFormulas:
                    _notifier?.Info("所选区域没有可转换的公式。", "提示");
                    break;
                case FormulaConversionStatus.Cancelled:
                    _notifier?.Info("操作已取消，未修改任何单元格。", "提示");
                    break;
                case FormulaConversionStatus.CancelledAndRolledBack:
                    _notifier?.Info("操作已取消，已恢复本次修改。", "提示");
                    break;
                case FormulaConversionStatus.Rejected:
                    // Shows only the first issue; a Rejected result must carry at least one issue
                    // or the index throws.
                    _notifier?.Warn("未修改任何单元格：" + result.Issues[0].Message + FormatIssueAddress(result.Issues[0]), "警告");
                    break;
                case FormulaConversionStatus.FailedAndRolledBack:
                    throw new UserFacingException("转换过程中发生错误，已恢复本次修改。");
                case FormulaConversionStatus.FailedAndRollbackIncomplete:
                    throw new UserFacingException("转换失败，部分单元格可能未能恢复。请立即检查工作表并查看日志。");
                default:
                    throw new UserFacingException("公式引用转换失败，未修改任何单元格。");
            }
        }

        /// <summary>
        /// The plan's total, changed and unchanged counts are shown so the user decides before any
        /// cell is written; the answer goes back to the service as it is.
        /// </summary>
        private bool ConfirmFormulaConversion(FormulaConversionPlan plan)
        {
            var prompt = "所选区域共有 " + plan.Items.Count.ToString(CultureInfo.InvariantCulture) + " 个公式：\n"
                + "将修改 " + plan.ChangedCount.ToString(CultureInfo.InvariantCulture) + " 个公式，"
                + plan.UnchangedCount.ToString(CultureInfo.InvariantCulture) + " 个公式无需变化。\n\n确定继续吗？";
            return _windowDialog.ConfirmOperation("确认公式引用转换", prompt);
        }

        /// <summary>
        /// Appends the address only when the issue carries one.
        /// </summary>
        private static string FormatIssueAddress(FormulaConversionIssue issue)
        {
            return string.IsNullOrEmpty(issue.Address) ? string.Empty : " 地址：" + issue.Address;
        }

        /// <summary>
        /// 公式包裹
        /// </summary>
        public void ApplyFormulaWrapper()
        {
            // The options dialog opens with a ROUND wrapper to two decimals as its default prefix
            // and suffix. The flow is snapshot, dialog, filter, write, notify, with a timing log
            // after each stage; the dialog stage includes the time the user spends in it.
            var defaultOptions = new FormulaWrapperOptions("=ROUND(", ",2)");
            var totalTimer = Stopwatch.StartNew();

            // 1. 收集选区快照并在弹窗前显示数量
            var snapshot = CollectFormulaSnapshot();
            // Null means there was nothing to process and the user has already been told; a
            // missing selection throws instead.
            if (snapshot == null)
            {
                return;
            }

            this._logService.Info("公式包裹计时 | 阶段=选区扫描完成 公式="
                + snapshot.FormulaCount.ToString(CultureInfo.InvariantCulture)
                + " 值=" + snapshot.ValueCount.ToString(CultureInfo.InvariantCulture)
                + " 累计=" + totalTimer.ElapsedMilliseconds.ToString() + "ms");

            // 2. 查询外部用户填写参数
            if (!_windowDialog.TryGetFormulaWrapperOptions(defaultOptions, snapshot.FormulaCount, snapshot.ValueCount, out var wrapperOptions))
            {
                this._logService.Info("公式包裹计时 | 阶段=选项对话框关闭 接受=False 累计=" + totalTimer.ElapsedMilliseconds.ToString() + "ms（含用户填写时间）");
                return;
            }

            this._logService.Info("公式包裹计时 | 阶段=选项对话框关闭 接受=True 累计=" + totalTimer.ElapsedMilliseconds.ToString() + "ms（含用户填写时间）");

            // 3. 匹配并过滤需要处理的数据
            var filteredChanges = FilterSnapshot(snapshot.Items, wrapperOptions);
            this._logService.Info("公式包裹计时 | 阶段=模板匹配完成 需处理=" + filteredChanges.Count.ToString(CultureInfo.InvariantCulture) + " 累计=" + totalTimer.ElapsedMilliseconds.ToString() + "ms");
            // No cell would change, so nothing is written and no finish notice is shown.
            if (filteredChanges.Count == 0)
            {
                return;
            }

            var operationVerb = wrapperOptions.Operation == FormulaWrapperOperation.Clear ? "清理" : "包裹";

            // 4. 处理 Excel 对象模型更改
            ApplyWrapperChanges(filteredChanges, operationVerb, totalTimer);

            // 5. 收尾通知
            var total = filteredChanges.Count;
            // Counts come from the changed cells, not the snapshot: with 10 selected cells of
            // which 4 already produce the same text, total is 6.
            var formulaCount = filteredChanges.Count(entry => entry.IsFormula);
            var valueCount = total - formulaCount;
            string finishMsg;
            if (wrapperOptions.Operation == FormulaWrapperOperation.Clear)
            {
                finishMsg = $"已成功{operationVerb}了{total.ToString(CultureInfo.InvariantCulture)}个单元格的包裹（其中{formulaCount.ToString(CultureInfo.InvariantCulture)}个公式、{valueCount.ToString(CultureInfo.InvariantCulture)}个值）。";
            }
            else
            {
                finishMsg = $"已成功{operationVerb}了{total.ToString(CultureInfo.InvariantCulture)}个单元格（其中{formulaCount.ToString(CultureInfo.InvariantCulture)}个公式、{valueCount.ToString(CultureInfo.InvariantCulture)}个值）。";
            }
            this._notifier?.Info(finishMsg, "提示");
        }

        /// <summary>
        /// 执行具体的 Excel 计算引擎挂起并批量写入更新
        /// </summary>
        private void ApplyWrapperChanges(List<FormulaWrapperCellSnapshot> changes, string verb, Stopwatch clock)
        {
            // The state scope encloses every write and rollback and is disposed both on success
            // and when a UserFacingException leaves the block.
            using (ExcelApplicationStateScope.Enter(_excel.Application, _logService))
            {
                this._logService.Info("公式包裹计时 | 阶段=切换手动计算完成 累计=" + clock.ElapsedMilliseconds.ToString() + "ms");

                // Execute receives the changed cells, a builder that turns one planned block into
                // a matrix, a writer for one block, null for its fourth argument and a callback
                // that restores one block; the outcome reports success, cells written, block
                // count, whether rollback succeeded and any restore failures.
                var outcome = FormulaWrapperTransactionPlanner.Execute(
                    changes,
                    block =>
                    {
                        // Copies the block's rows into a 0-based rectangular array, the shape a
                        // multi-cell Range.Formula write accepts.
                        var matrix = new object[block.RowCount, block.ColumnCount];
                        for (var row = 0; row < block.RowCount; row++)
                        {
                            var sourceRow = block.Rows[row];
                            for (var column = 0; column < block.ColumnCount; column++)
                            {
                                matrix[row, column] = sourceRow[column];
                            }
                        }

                        return matrix;
                    },
                    (block, matrix) =>
                    {
                        Excel.Range target = null;
                        try
                        {
                            // The range runs from the block's top-left cell to row Row+RowCount-1
                            // and column Column+ColumnCount-1; for Row 2, Column 3 and a 4 by 2
                            // block that is rows 2 to 5, columns 3 to 4. SheetKey is the worksheet
                            // stored by AddSnapshotItem.
                            target = ((Excel.Worksheet)block.SheetKey).Range[
                                FormulaWrapperTransactionPlanner.ToA1Address(block.Row, block.Column),
                                FormulaWrapperTransactionPlanner.ToA1Address(block.Row + block.RowCount - 1, block.Column + block.ColumnCount - 1)];
                            // One COM assignment writes the whole block; the readback that follows
                            // turns a silent mismatch into an exception so the planner treats the
                            // block as failed.
                            target.Formula = matrix;
                            VerifyBlockReadback(target, block, matrix);
                        }
                        finally
                        {
                            // Released in finally so the range's COM reference is dropped even
                            // when the write or the check throws.
                            Release(target);
                        }
                    },
                    null,
                    restoreBlock => RollBackOneBlock(restoreBlock));

                // On success both timing lines are logged and no exception leaves, so
                // ApplyFormulaWrapper goes on to its finish notice.
                if (outcome.Succeeded)
                {
                    this._logService.Info("公式包裹计时 | 阶段=写入公式完成 数量=" + changes.Count.ToString(CultureInfo.InvariantCulture)
                        + " 块数=" + outcome.RestoreBlockCount.ToString(CultureInfo.InvariantCulture)
                        + " 动词=" + verb + " 累计=" + clock.ElapsedMilliseconds.ToString() + "ms");
                    this._logService.Info("公式包裹计时 | 阶段=恢复状态完成 累计=" + clock.ElapsedMilliseconds.ToString() + "ms");
                    return;
                }

                // Cells the planner never wrote; for example 1,200 changes with 800 written leaves
                // 400.
                var unwrittenCount = changes.Count - outcome.WrittenCellCount;
                this._logService.Error("公式包裹计时 | 阶段=写入公式失败 已写入="
                    + outcome.WrittenCellCount.ToString(CultureInfo.InvariantCulture)
                    + " 剩余=" + unwrittenCount.ToString(CultureInfo.InvariantCulture)
                    + " 动词=" + verb
                    + "; 回滚=" + (outcome.RolledBack ? "成功" : "不完整/失败")
                    + (outcome.RestoreFailures.Count > 0 ? "; 回滚失败范围=" + string.Join(" | ", outcome.RestoreFailures) : string.Empty),
                    outcome.Failure);

                // A full rollback means the sheet is back to its prior state, so the message asks
                // for a retry; otherwise the user is told to check the sheet, with the unwritten
                // count when it is above zero.
                if (outcome.RolledBack)
                {
                    throw new UserFacingException($"执行{verb}时出错，已自动还原本次修改，未保留部分写入。请重试或缩小选区后再试。详细原因见日志。");
                }

                throw new UserFacingException(unwrittenCount > 0
                    ? $"执行{verb}时出错：已处理 {outcome.WrittenCellCount.ToString(CultureInfo.InvariantCulture)} 个单元格，还有 {unwrittenCount.ToString(CultureInfo.InvariantCulture)} 个未写入。自动还原未完全成功，请立即检查工作表并查看日志（未还原范围见日志）。"
                    : $"执行{verb}时出错，自动还原未完全成功，请检查结果并查看日志。");
            }
        }

        /// <summary>
        /// 写后读回验证: 回读矩阵只解释为公式或原值两者之一，绝不同时采信。
        /// </summary>
        private static void VerifyBlockReadback(Excel.Range target, FormulaWrapperWriteBlock block, object[,] matrix)
        {
            // Compares each written cell, after NormalizeFormulaText, with the Formula read back;
            // entries whose expected text is empty are not checked. Excel returns a 1-based array,
            // hence the +1 offsets. A mismatch throws InvalidOperationException, which the
            // COMException handler does not catch, so it reaches the planner; a read that fails or
            // is not an array, as for a single cell returning a scalar, skips the check.
            try
            {
                object[,] readBack;
                try
                {
                    readBack = target.Formula as object[,];
                }
                catch
                {
                    readBack = null;
                }

                if (readBack == null)
                {
                    return;
                }

                // Bounded by both the block and the returned array so a smaller array is never
                // indexed out of range.
                for (var row = 0; row < block.RowCount && row < readBack.GetLength(0); row++)
                {
                    for (var column = 0; column < block.ColumnCount && column < readBack.GetLength(1); column++)
                    {
                        var expected = FormulaWrapperTransactionPlanner.NormalizeFormulaText(Convert.ToString(matrix[row, column], CultureInfo.InvariantCulture));
                        var actual = FormulaWrapperTransactionPlanner.NormalizeFormulaText(Convert.ToString(readBack[row + 1, column + 1], CultureInfo.InvariantCulture));
                        if (!string.IsNullOrEmpty(expected) && !string.Equals(expected, actual, StringComparison.Ordinal))
                        {
                            throw new InvalidOperationException(
                                "写后读回不一致: " + ((Excel.Worksheet)block.SheetKey).Name + "!"
                                + FormulaWrapperTransactionPlanner.ToA1Address(block.Row + row, block.Column + column)
                                + " 预期=" + expected + " 实际=" + actual);
                        }
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // Excel may refuse to read back the written range; an unreadable range is not treated as an error.
            }
        }

        /// <summary>
        /// 收集选区内的公式与数值快照：每个区域先收窄到 UsedRange，所有区域扫描的单元格合计
        /// 不超过 FormulaWrapperScanCellLimit。返回 null 表示没有可包裹的内容，且已提示用户。
        /// </summary>
        private FormulaWrapperSnapshot CollectFormulaSnapshot()
        {
            // With no active workbook, or when the selection cannot be cast to a range, the user
            // is told to select cells by the exception below.
            Excel.Range selection;
            try
            {
                selection = _excel.ActiveWorkbook == null ? null : _excel.Selection;
            }
            catch (InvalidCastException)
            {
                selection = null;
            }

            if (selection == null)
            {
                throw new UserFacingException("请先选择需要处理的单元格区域。");
            }

            var snapshot = new FormulaWrapperSnapshot();
            long scannedCells = 0;
            // Each area of a multi-area selection is narrowed to the used range and then read
            // twice, once for formula cells and once for constants.
            foreach (Excel.Range area in selection.Areas)
            {
                var scanArea = IntersectWithUsedRange(area);
                if (scanArea == null)
                {
                    continue;
                }

                // Running total across areas, checked before the area that crosses the limit is
                // read. Example: areas of 3,000,000 and 2,500,000 cells; the first is read, the
                // second raises the total to 5,500,000 and throws.
                scannedCells += Convert.ToInt64(scanArea.Cells.CountLarge, CultureInfo.InvariantCulture);
                if (scannedCells > FormulaWrapperScanCellLimit)
                {
                    throw new UserFacingException("所选区域包含的单元格超过 " + FormulaWrapperScanCellLimit.ToString(CultureInfo.InvariantCulture) + " 个，请缩小选区后再试。");
                }

                ReadFormulaCellsInto(scanArea, snapshot);
                ReadConstantCellsInto(scanArea, snapshot);
            }

            // Nothing to wrap: the user is told here and null tells the caller to stop quietly.
            if (snapshot.Items.Count == 0)
            {
                _notifier?.Info("所选区域没有可处理的公式或值。", "提示");
                return null;
            }

            return snapshot;
        }

        /// <summary>
        /// SpecialCells results are often several areas; each is read as one rectangle.
        /// </summary>
        private static void ReadAreaContentInto(Excel.Range cells, FormulaWrapperSnapshot snapshot, bool isFormula)
        {
            // Each sub-rectangle's COM wrapper is released after reading, even when the read
            // throws.
            foreach (Excel.Range rect in cells.Areas)
            {
                try
                {
                    ReadRectContentInto(rect, snapshot, isFormula);
                }
                finally
                {
                    Release(rect);
                }
            }
        }

        /// <summary>
        /// 将扫描范围收窄到真正包含内容的子区域（交集 UsedRange）：绝大多数列选区
        /// 并不会填满整列，这一步把白扫的行数去掉。
        /// </summary>
        private static Excel.Range IntersectWithUsedRange(Excel.Range area)
        {
            // Application.Intersect returns null when the area and the used range share no cell,
            // and the caller then skips the area; any COM failure falls back to scanning the whole
            // area. Example: selecting column A on a sheet whose used range is A1:C100 scans only
            // A1:A100. The trailing Type.Missing values fill Intersect's unused optional
            // arguments, which interop requires.
            try
            {
                var used = area.Worksheet.UsedRange;
                try
                {
                    return area.Application.Intersect(
                        area, used,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                }
                finally
                {
                    Release(used);
                }
            }
            catch
            {
                return area;
            }
        }

        /// <summary>
        /// 读取区域内全部公式单元格：先用 SpecialCells 取出公式格，与原区域求交集后按块读取。
        /// </summary>
        private static void ReadFormulaCellsInto(Excel.Range area, FormulaWrapperSnapshot snapshot)
        {
            // A one-cell range is read directly, skipping the SpecialCells lookup below.
            if (IsSingleCell(area))
            {
                // 单格区域直接读取，不走 SpecialCells 枚举
                ReadSingleCellInto(area, snapshot, isFormula: true);
                return;
            }

            Excel.Range formulaCells = null;
            try
            {
                try
                {
                    // SpecialCells throws COMException when no cell of the type exists, which here
                    // simply means no formulas.
                    formulaCells = area.SpecialCells(Excel.XlCellType.xlCellTypeFormulas);
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    return;
                }

                // Keeps the result inside the scanned area; a null intersection means there is
                // nothing to read.
                formulaCells = TrimToArea(formulaCells, area);
                if (formulaCells == null)
                {
                    return;
                }

                ReadAreaContentInto(formulaCells, snapshot, true);
            }
            finally
            {
                // Released even on the early returns above; Release ignores null.
                Release(formulaCells);
            }
        }

        /// <summary>
        /// 读取区域内全部数值实体单元格。
        /// </summary>
        private static void ReadConstantCellsInto(Excel.Range area, FormulaWrapperSnapshot snapshot)
        {
            if (IsSingleCell(area))
            {
                ReadSingleCellInto(area, snapshot, isFormula: false);
                return;
            }

            Excel.Range constants = null;
            try
            {
                try
                {
                    constants = area.SpecialCells(Excel.XlCellType.xlCellTypeConstants);
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    // 区域内没有任何数值实体时 SpecialCells 会抛 COMException(0x800A03EC)
                    return;
                }

                constants = TrimToArea(constants, area);
                if (constants == null)
                {
                    return;
                }

                ReadAreaContentInto(constants, snapshot, false);
            }
            finally
            {
                Release(constants);
            }
        }

        /// <summary>
        /// CountLarge is used because Count can overflow on very large ranges; Convert copes with
        /// whichever numeric type COM returns.
        /// </summary>
        private static bool IsSingleCell(Excel.Range area)
        {
            return Convert.ToInt64(area.Cells.CountLarge, CultureInfo.InvariantCulture) == 1;
        }

        /// <summary>
        /// 将 SpecialCells 的结果与原区域再求一次交集；求交失败时沿用原结果。
        /// </summary>
        private static Excel.Range TrimToArea(Excel.Range candidates, Excel.Range area)
        {
            // When Intersect throws, the SpecialCells result is kept unchanged.
            try
            {
                return area.Application.Intersect(
                    candidates, area,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            }
            catch
            {
                return candidates;
            }
        }

        /// <summary>
        /// 选区恰为单个单元格：直接读 HasFormula 与 Formula/Value2，不触发 SpecialCells 枚举。
        /// </summary>
        private static void ReadSingleCellInto(Excel.Range area, FormulaWrapperSnapshot snapshot, bool isFormula)
        {
            // In the constants pass an empty cell has no formula and gets through, but its empty
            // text is dropped by AddSnapshotItem. A formula cell keeps its formula text as
            // original value too; a constant keeps Value2 so numbers and dates restore with their
            // type.
            var cell = area;
            var hasFormula = Convert.ToBoolean(cell.HasFormula, CultureInfo.InvariantCulture);
            if (hasFormula != isFormula)
            {
                return;
            }

            var content = isFormula ? cell.Formula : cell.Value2;
            AddSnapshotItem(snapshot, cell.Worksheet, cell.Row, cell.Column, Convert.ToString(content, CultureInfo.InvariantCulture), isFormula, content);
        }

        /// <summary>
        /// 按矩形块分段读取公式或值并填充快照，每段不超过 FormulaWrapperChunkCellLimit 个单元格。
        /// </summary>
        private static void ReadRectContentInto(Excel.Range rect, FormulaWrapperSnapshot snapshot, bool isFormula)
        {
            // Reads one rectangle in row chunks sized by FormulaWrapperChunkCellLimit and adds a
            // snapshot item for each non-empty cell, with absolute sheet row and column.
            var worksheet = rect.Worksheet;
            var rows = rect.Rows.Count;
            var columns = rect.Columns.Count;
            var firstRow = rect.Row;
            var firstColumn = rect.Column;

            // Example: 3 columns give 333,333 rows per chunk, so 700,000 rows are read as chunks
            // of 333,333, 333,333 and 33,334 at offsets 0, 333,333 and 666,666. Math.Max keeps at
            // least one row per chunk if columns ever exceed the limit.
            var rowsPerChunk = Math.Max(1, FormulaWrapperChunkCellLimit / columns);
            for (var offset = 0; offset < rows; offset += (int)rowsPerChunk)
            {
                var chunkRows = (int)Math.Min(rowsPerChunk, rows - offset);
                // 空单元格不进入快照。
                Excel.Range chunk = null;
                try
                {
                    // Offset moves down by offset rows from the rectangle's top-left, and Resize
                    // sets the chunk to chunkRows by columns.
                    chunk = rect.Offset[offset, 0].Resize[chunkRows, columns];
                    var content = isFormula ? chunk.Formula : chunk.Value2;
                    // A one-cell chunk returns a scalar, which the pattern test routes to the
                    // branch below.
                    if (!(content is object[,] matrix))
                    {
                        // 单个单元格返回的是标量而不是数组
                        var single = Convert.ToString(content, CultureInfo.InvariantCulture);
                        if (!string.IsNullOrEmpty(single))
                        {
                            AddSnapshotItem(snapshot, worksheet, firstRow + offset, firstColumn, single, isFormula, content);
                        }

                        continue;
                    }

                    for (var row = 0; row < chunkRows; row++)
                    {
                        for (var column = 0; column < columns; column++)
                        {
                            var raw = matrix[row + 1, column + 1];
                            if (raw is null)
                            {
                                continue;
                            }

                            var text = Convert.ToString(raw, CultureInfo.InvariantCulture);
                            if (string.IsNullOrEmpty(text))
                            {
                                continue;
                            }

                            // Formula cells get no original value here; value cells keep the raw
                            // Value2 object so rollback can write back numbers, dates and booleans
                            // with their original type.
                            AddSnapshotItem(snapshot, worksheet, firstRow + offset + row, firstColumn + column, text, isFormula, isFormula ? null : raw);
                        }
                    }
                }
                finally
                {
                    Release(chunk);
                }
            }
        }

        /// <summary>
        /// Every item starts with Content and OriginalContent equal; FilterSnapshot later replaces
        /// only Content. Empty content is dropped, so the counts cover non-empty cells only.
        /// </summary>
        private static void AddSnapshotItem(FormulaWrapperSnapshot snapshot, Excel.Worksheet worksheet, int row, int column, string content, bool isFormula, object originalValue = null)
        {
            if (string.IsNullOrEmpty(content))
            {
                return;
            }

            snapshot.Items.Add(new FormulaWrapperCellSnapshot
            {
                SheetKey = worksheet,
                Row = row,
                Column = column,
                Content = content,
                OriginalContent = content,
                OriginalValue = originalValue,
                IsFormula = isFormula
            });
            if (isFormula)
            {
                snapshot.FormulaCount++;
            }
            else
            {
                snapshot.ValueCount++;
            }
        }

        /// <summary>
        /// Mutable holder filled by the readers; the two counts are shown in the options dialog and
        /// Items is filtered afterwards.
        /// </summary>
        private sealed class FormulaWrapperSnapshot
        {
            public int FormulaCount;
            public int ValueCount;
            public List<FormulaWrapperCellSnapshot> Items = new List<FormulaWrapperCellSnapshot>();
        }

        /// <summary>
        /// 按照提交的选项从缓存数据中执行匹配和计算，产生最终发送给 Excel 的 Formula 文本。
        /// </summary>
        private static List<FormulaWrapperCellSnapshot> FilterSnapshot(List<FormulaWrapperCellSnapshot> snapshot, FormulaWrapperOptions options)
        {
            // Keeps only entries the policy wants for their kind (formula or value) and whose text
            // actually changes, updating them in place, so returned items carry the new text in
            // Content and the old text in OriginalContent.
            var filteredChanges = new List<FormulaWrapperCellSnapshot>();
            foreach (var entry in snapshot)
            {
                if (!FormulaWrapperPolicy.ShouldWrap(entry.IsFormula, options))
                {
                    continue;
                }

                // 首次匹配记录原文，供失败回滚使用
                if (string.IsNullOrEmpty(entry.OriginalContent))
                {
                    entry.OriginalContent = entry.Content;
                }

                var newFormula = FormulaWrapperPolicy.Apply(entry.Content, options);
                // Ordinal comparison: an entry whose text the policy leaves identical, case
                // included, is excluded and will not be written.
                if (!string.Equals(newFormula, entry.Content, StringComparison.Ordinal))
                {
                    entry.Content = newFormula;
                    filteredChanges.Add(entry);
                }
            }
            return filteredChanges;
        }

        /// <summary>
        /// 回滚同一写入块内被改过的单元格：公式格写回写入前的公式原文，值格写回
        /// 写入前的原值（原值可能是数值/日期等非文本类型，按类型分两次写回）。
        /// </summary>
        private static IReadOnlyList<string> RollBackOneBlock(FormulaWrapperRestoreBlock block)
        {
            // Never throws: any failure becomes a "Sheet!Address:message" entry and readback
            // mismatches are added too, so an empty list means the block was restored. Null
            // entries in Originals are skipped.
            var failures = new List<string>();
            Excel.Range target = null;
            try
            {
                target = ((Excel.Worksheet)block.SheetKey).Range[
                    FormulaWrapperTransactionPlanner.ToA1Address(block.Row, block.Column),
                    FormulaWrapperTransactionPlanner.ToA1Address(block.Row + block.Originals.GetLength(0) - 1, block.Column + block.Originals.GetLength(1) - 1)];

                // Formula originals and value originals go into separate matrices so stored values
                // are written back through Value2 as objects, not as formula text.
                var restoreFormula = new object[block.Originals.GetLength(0), block.Originals.GetLength(1)];
                var restoreValue = new object[block.Originals.GetLength(0), block.Originals.GetLength(1)];
                for (var row = 0; row < block.Originals.GetLength(0); row++)
                {
                    for (var column = 0; column < block.Originals.GetLength(1); column++)
                    {
                        var original = block.Originals[row, column];
                        if (original is null)
                        {
                            continue;
                        }

                        if (original.IsFormula)
                        {
                            restoreFormula[row, column] = original.OriginalContent;
                        }
                        else
                        {
                            restoreValue[row, column] = original.OriginalValue;
                        }
                    }
                }

                // 一块选区最多两次整块 COM 写（公式格一次、值格一次）
                if (HasAnyValue(restoreFormula))
                {
                    target.Formula = restoreFormula;
                }
                if (HasAnyValue(restoreValue))
                {
                    target.Value2 = restoreValue;
                }

                var readBackFailures = VerifyRestoreReadback(target, block);
                if (readBackFailures.Count > 0)
                {
                    failures.AddRange(readBackFailures);
                }
            }
            catch (Exception ex)
            {
                failures.Add($"{((Excel.Worksheet)block.SheetKey).Name}!{FormulaWrapperTransactionPlanner.ToA1Address(block.Row, block.Column)}:{ex.Message}");
            }
            finally
            {
                Release(target);
            }

            return failures.AsReadOnly();
        }

        /// <summary>
        /// Returns true at the first non-null entry; a matrix with no entries returns false.
        /// </summary>
        private static bool HasAnyValue(object[,] matrix)
        {
            for (var row = 0; row < matrix.GetLength(0); row++)
            {
                for (var column = 0; column < matrix.GetLength(1); column++)
                {
                    if (matrix[row, column] != null)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Reads Formula and Value2 once each for the block and compares with the originals:
        /// formulas after NormalizeFormulaText, values through ValueEquals. If either read is not
        /// an array, as with a one-cell block where Excel returns a scalar, cells of that kind go
        /// unchecked; a COMException skips the whole check. Returns one label per mismatch.
        /// </summary>
        private static IReadOnlyList<string> VerifyRestoreReadback(Excel.Range target, FormulaWrapperRestoreBlock block)
        {
            var failures = new List<string>();
            try
            {
                var formulaBack = target.Formula as object[,];
                var valueBack = target.Value2 as object[,];
                for (var row = 0; row < block.Originals.GetLength(0); row++)
                {
                    for (var column = 0; column < block.Originals.GetLength(1); column++)
                    {
                        var original = block.Originals[row, column];
                        if (original is null)
                        {
                            continue;
                        }

                        var label = ((Excel.Worksheet)block.SheetKey).Name + "!" + FormulaWrapperTransactionPlanner.ToA1Address(block.Row + row, block.Column + column);
                        if (original.IsFormula)
                        {
                            if (formulaBack != null)
                            {
                                var restored = FormulaWrapperTransactionPlanner.NormalizeFormulaText(Convert.ToString(formulaBack[row + 1, column + 1], CultureInfo.InvariantCulture));
                                if (!string.Equals(restored, FormulaWrapperTransactionPlanner.NormalizeFormulaText(original.OriginalContent), StringComparison.Ordinal))
                                {
                                    failures.Add(label + " 恢复读回不符（公式）");
                                }
                            }
                        }
                        else if (valueBack != null)
                        {
                            var expected = original.OriginalValue;
                            var actual = valueBack[row + 1, column + 1];
                            if (!FormulaWrapperTransactionPlanner.ValueEquals(expected, actual))
                            {
                                failures.Add(label + " 恢复读回不符（值 "
                                    + Convert.ToString(expected, CultureInfo.InvariantCulture) + " ≠ "
                                    + Convert.ToString(actual, CultureInfo.InvariantCulture) + "）");
                            }
                        }
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // Excel 可能拒绝读回该区域，此时不做读回校验
            }

            return failures;
        }

        /// <summary>
        /// Only runtime COM wrappers are released, so null and plain .NET objects pass through.
        /// ReleaseComObject drops the wrapper's reference, so callers must not use the object
        /// afterwards.
        /// </summary>
        private static void Release(object value)
        {
            if (value is not null && System.Runtime.InteropServices.Marshal.IsComObject(value))
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(value);
            }
        }

        /// <summary>
        /// 获取当前激活工作簿中所有工作表的名称。
        /// </summary>
        public void ListWorksheetNames()
        {
            // Lists every worksheet of the active workbook with its visibility in a new workbook:
            // a header row, then one row per sheet with a 1-based number, the name and a label.
            // Example: 3 worksheets fill A1:C4 in one Value2 write. Chart sheets are not in
            // Worksheets and are not listed.
            Excel.Workbook activeWorkbook = null;
            try
            {
                // A COMException while reading the active workbook is treated the same as having
                // none.
                activeWorkbook = _excel.ActiveWorkbook;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                activeWorkbook = null;
            }

            if (activeWorkbook is null)
            {
                throw new UserFacingException("没有激活的工作簿，无法获取工作表名称。");
            }

            var names = new List<string>();
            var visibilityLabels = new List<string>();
            var nonVisibleCount = 0;
            foreach (Excel.Worksheet worksheet in activeWorkbook.Worksheets)
            {
                names.Add(worksheet.Name);
                var label = DescribeSheetVisibility(worksheet.Visible);
                visibilityLabels.Add(label);
                // Every label other than the visible one counts as non-visible, unknown values
                // included.
                if (label != "可见")
                {
                    nonVisibleCount++;
                }
            }

            if (names.Count == 0)
            {
                throw new UserFacingException("当前工作簿不含任何工作表，无法列出工作表名称。");
            }

            var sourceWorkbookName = activeWorkbook.Name;
            // xlWBATWorksheet creates a workbook with a single worksheet, the one written below.
            var targetWorkbook = _excel.Application.Workbooks.Add(Excel.XlWBATemplate.xlWBATWorksheet);
            try
            {
                Excel.Worksheet targetSheet = targetWorkbook.Worksheets[1];
                var output = new object[names.Count + 1, 3];
                output[0, 0] = "序号";
                output[0, 1] = "工作表名称";
                output[0, 2] = "可见性";
                for (var i = 0; i < names.Count; i++)
                {
                    output[i + 1, 0] = i + 1;
                    output[i + 1, 1] = names[i];
                    output[i + 1, 2] = visibilityLabels[i];
                }

                // The header is bolded through its own range, released straight away.
                var headerRange = targetSheet.Range["A1", "C1"];
                headerRange.Font.Bold = true;
                Release(headerRange);
                var writeRange = targetSheet.Range["A1", "C" + (names.Count + 1).ToString(CultureInfo.InvariantCulture)];
                writeRange.Value2 = output;
                writeRange.Columns.AutoFit();
                Release(writeRange);
            }
            catch
            {
                // On a write failure the half-filled workbook is closed without saving and the
                // error is rethrown; a failure to close is only logged so it does not replace the
                // original error.
                try
                {
                    targetWorkbook.Close(false);
                }
                catch (Exception closeError)
                {
                    _logService.Error("工作表名称: 关闭写入失败的新工作簿失败。", closeError);
                }
                throw;
            }

            _logService.Info($"工作表名称: 已写入新工作簿 | 源工作簿={sourceWorkbookName}; 工作表数={names.Count.ToString(CultureInfo.InvariantCulture)}; 非可见数={nonVisibleCount.ToString(CultureInfo.InvariantCulture)}");
        }

        /// <summary>
        /// Maps the three known visibility values to labels; any other value is shown with its
        /// integer code.
        /// </summary>
        private static string DescribeSheetVisibility(Excel.XlSheetVisibility visibility)
        {
            switch (visibility)
            {
                case Excel.XlSheetVisibility.xlSheetVisible:
                    return "可见";
                case Excel.XlSheetVisibility.xlSheetHidden:
                    return "隐藏";
                case Excel.XlSheetVisibility.xlSheetVeryHidden:
                    return "深度隐藏";
                default:
                    return "未知(" + ((int)visibility).ToString(CultureInfo.InvariantCulture) + ")";
            }
        }

        /// <summary>
        /// A ribbon click either brings an existing progress or report window forward, does
        /// nothing, or starts a new run, as the policy decides. A run gets a fresh token source,
        /// asks for a source, shows progress and hands off to StartDiagnosis, after which
        /// CompleteDiagnosticWorkflow or ReleaseDiagnosticWorkflow clears the busy flag. Any
        /// exception before the hand-off resets state and is rethrown.
        /// </summary>
        public void DiagnoseWorkbook()
        {
            if (Volatile.Read(ref _shutdownRequested) != 0)
            {
                throw new UserFacingException("插件正在关闭，无法启动文档诊断。");
            }

            var hasDiagnosticWorkflow = Volatile.Read(ref _isDiagnosingWorkbook) != 0;
            var hasReportWindow = HasOpenReportWindows();
            var hasProgressWindow = Volatile.Read(ref _activeProgress) != null;
            var ribbonAction = WorkbookDiagnosticRibbonPolicy.Decide(hasDiagnosticWorkflow, hasReportWindow, hasProgressWindow);
            if (ribbonAction == WorkbookDiagnosticRibbonAction.ActivateProgress)
            {
                Volatile.Read(ref _activeProgress)?.TryActivate();
                return;
            }

            if (ribbonAction == WorkbookDiagnosticRibbonAction.ActivateReport)
            {
                ActivateMostRecentReportWindow();
                return;
            }

            if (ribbonAction == WorkbookDiagnosticRibbonAction.NoOp)
            {
                return;
            }

            // Atomic 0 to 1 switch; a caller that loses sees 1 and returns without touching the
            // run in progress.
            if (Interlocked.CompareExchange(ref _isDiagnosingWorkbook, 1, 0) != 0)
            {
                return;
            }

            try
            {
                // A token source left over from an earlier run is disposed after the swap.
                var diagnosticCts = Interlocked.Exchange(ref _diagnosticCts, new CancellationTokenSource());
                diagnosticCts?.Dispose();
                var activeWorkbook = _excel.ActiveWorkbook;
                // An empty path means the user chose the active workbook; cancelling the dialog
                // resets state and returns.
                if (!_windowDialog.TryGetWorkbookDiagnosticSource(activeWorkbook != null, out var selectedFilePath))
                {
                    CompleteDiagnosticWorkflow();
                    return;
                }

                WorkbookDiagnosticSource source;
                IWorkbookDiagnosticProgressWindow progress;
                if (string.IsNullOrEmpty(selectedFilePath))
                {
                    // For the active workbook the progress window is shown first and reports the
                    // snapshot step; if creating the snapshot fails, the window is disposed here
                    // before the outer catch resets state.
                    var workbookName = activeWorkbook.Name;
                    progress = _windowDialog.ShowWorkbookDiagnosticProgress(workbookName, RequestDiagnosticStop, NotifyBackgroundExecution);
                    try
                    {
                        progress.Update("正在创建当前文档的只读诊断快照...");
                        source = _workbookDiagnosticInspector.CreateCurrentWorkbookSource(activeWorkbook);
                    }
                    catch
                    {
                        progress.Dispose();
                        throw;
                    }
                }
                else
                {
                    source = WorkbookDiagnosticSource.FromFile(selectedFilePath);
                    progress = _windowDialog.ShowWorkbookDiagnosticProgress(source.DisplayName, RequestDiagnosticStop, NotifyBackgroundExecution);
                }

                // Stored so CompleteDiagnosticWorkflow can dispose it when the run fails or stops.
                _activeDiagnosticSource = source;
                StartDiagnosis(source, progress);
            }
            catch
            {
                CompleteDiagnosticWorkflow();
                throw;
            }
        }

        /// <summary>
        /// Publishes the progress window as active, runs the inspection on the thread pool with the
        /// run's token, and adds a continuation that always runs and posts the outcome to the UI
        /// thread. If the token is already cancelled when StartNew runs, the task ends cancelled
        /// without calling Inspect.
        /// </summary>
        private void StartDiagnosis(WorkbookDiagnosticSource source, IWorkbookDiagnosticProgressWindow progress)
        {
            Interlocked.Exchange(ref _activeProgress, progress);
            var displayName = source.DisplayName;
            var diagnosticCts = Volatile.Read(ref _diagnosticCts);
            var token = diagnosticCts != null ? diagnosticCts.Token : CancellationToken.None;
            Task<WorkbookDiagnosticReport> task = Task.Factory.StartNew(
                () =>
                {
                    var inspectionStopwatch = Stopwatch.StartNew();
                    try
                    {
                        return _workbookDiagnosticInspector.Inspect(source, progress, token);
                    }
                    finally
                    {
                        inspectionStopwatch.Stop();
                        // Whether this counts as cancelled for the log depends only on the token,
                        // not on how Inspect returned.
                        if (token.IsCancellationRequested)
                        {
                            _logService.Info(
                                "离线文档诊断已取消 | File=" + displayName + "; ElapsedMs=" + inspectionStopwatch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            _logService.Info(
                                "离线文档诊断完成 | File=" + displayName + "; ElapsedMs=" + inspectionStopwatch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture));
                        }
                    }
                },
                token,
                TaskCreationOptions.None,
                TaskScheduler.Default);

            // Checks run in order: a stop wins even over a result or a faulted task; then
            // shutdown, then a faulted task, and only then the report.
            task.ContinueWith(workTask =>
            {
                DispatchOfflineCompletion(progress, () =>
                {
                    // The continuation's own window is passed as fallback so it is disposed even
                    // if the field was already cleared.
                    DisposeActiveProgress(progress);
                    if (workTask.IsCanceled || Volatile.Read(ref _diagnosticStopRequested) != 0)
                    {
                        _logService.Info("文档诊断已停止。");
                        _notifier?.Info("已停止文档诊断。", "提示");
                        CompleteDiagnosticWorkflow();
                        return;
                    }

                    if (Volatile.Read(ref _shutdownRequested) != 0)
                    {
                        CompleteDiagnosticWorkflow();
                        return;
                    }

                    if (workTask.IsFaulted)
                    {
                        HandleDiagnosticWorkflowFailure(workTask.Exception?.GetBaseException() ?? new InvalidOperationException("离线诊断失败。"));
                        return;
                    }

                    // Result is read only after cancellation and faulting were ruled out, so it
                    // does not throw here.
                    ContinueDiagnosticWorkflow(workTask.Result, source);
                });
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }

        /// <summary>
        /// Opens the report window for a finished run and hands the source to it, or ends the run
        /// when shutdown has begun; a failure while opening is logged, reported and resets state.
        /// </summary>
        private void ContinueDiagnosticWorkflow(WorkbookDiagnosticReport report, WorkbookDiagnosticSource source)
        {
            try
            {
                if (Volatile.Read(ref _shutdownRequested) != 0)
                {
                    CompleteDiagnosticWorkflow();
                    return;
                }

                // Reads and clears the background flag in one step: if the user sent the run to
                // the background the swap returns 1 and the report opens without taking focus;
                // otherwise it returns 0 and restoreForeground is true.
                var restoreForeground = Interlocked.CompareExchange(ref _backgroundExecutionRequested, 0, 1) != 1;
                var window = _windowDialog.ShowWorkbookDiagnosticReport(
                    report,
                    source,
                    _logService,
                    null,
                    OpenRepairFile,
                    restoreForeground,
                    _repairRunner);
                // Tracked before the workflow is released, so a ribbon click from then on finds
                // the report window.
                TrackReportWindow(window);
                // The report window now owns the diagnostic source, so release the
                // workflow without disposing the source here.
                ReleaseDiagnosticWorkflow();
            }
            catch (Exception exception)
            {
                HandleDiagnosticWorkflowFailure(exception);
            }
        }

        private bool HasOpenReportWindows()
        {
            lock (_reportWindowsSync)
            {
                return _reportWindows.Count > 0;
            }
        }

        /// <summary>
        /// The most recently added window is activated, outside the lock, from a copy taken under
        /// it.
        /// </summary>
        private void ActivateMostRecentReportWindow()
        {
            IWorkbookDiagnosticReportWindow[] windows;
            lock (_reportWindowsSync)
            {
                windows = _reportWindows.ToArray();
            }

            if (windows.Length == 0)
            {
                return;
            }

            windows[windows.Length - 1].ShowOrActivate();
        }

        /// <summary>
        /// The Closed handler is attached before the window joins the list; null windows are
        /// ignored.
        /// </summary>
        private void TrackReportWindow(IWorkbookDiagnosticReportWindow window)
        {
            if (window == null)
            {
                return;
            }

            window.Closed += ReportWindow_Closed;
            lock (_reportWindowsSync)
            {
                _reportWindows.Add(window);
            }
        }

        /// <summary>
        /// Unsubscribes so the closed window keeps no reference back to this service, then removes
        /// it from the list.
        /// </summary>
        private void ReportWindow_Closed(object sender, EventArgs e)
        {
            var window = sender as IWorkbookDiagnosticReportWindow;
            if (window == null)
            {
                return;
            }

            window.Closed -= ReportWindow_Closed;
            lock (_reportWindowsSync)
            {
                _reportWindows.Remove(window);
            }
        }

        /// <summary>
        /// Callback for the report window: brings an already open copy of the repaired file
        /// forward, otherwise opens it from template and falls back to a direct open on
        /// COMException. Any failure, a missing file included, is logged and reported, and false is
        /// returned instead of throwing.
        /// </summary>
        private bool OpenRepairFile(string outputPath)
        {
            try
            {
                if (!File.Exists(outputPath))
                {
                    throw new InvalidOperationException("修复结果文件不存在。");
                }

                var repairedWorkbook = _excel.FindOpenWorkbook(outputPath);
                if (repairedWorkbook != null)
                {
                    repairedWorkbook.Activate();
                    return true;
                }

                try
                {
                    _excel.OpenWorkbookFromTemplate(outputPath);
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    // Fall back to opening the file directly.
                    _excel.OpenWorkbook(outputPath);
                }
                return true;
            }
            catch (Exception exception)
            {
                _logService.Error("打开修复文件失败。", exception);
                _notifier?.Error("无法打开修复文件。修复结果仍保留在缓存中，您可以重试打开或先保存文件。", "错误");
                return false;
            }
        }

        /// <summary>
        /// Logs the full exception, shows the user a generic message and resets all run state.
        /// </summary>
        private void HandleDiagnosticWorkflowFailure(Exception exception)
        {
            _logService.Error("文档诊断或修复发生异常。", exception);
            _notifier?.Error("操作失败，请查看日志后重试。", "错误");
            CompleteDiagnosticWorkflow();
        }

        /// <summary>
        /// Each field is swapped to null before it is disposed, so concurrent callers dispose it at
        /// most once; the busy flag is cleared last, so a run started after it sees the other
        /// fields already reset.
        /// </summary>
        private void CompleteDiagnosticWorkflow()
        {
            DisposeActiveProgress();
            var source = Interlocked.Exchange(ref _activeDiagnosticSource, null);
            source?.Dispose();
            var diagnosticCts = Interlocked.Exchange(ref _diagnosticCts, null);
            diagnosticCts?.Dispose();
            Interlocked.Exchange(ref _diagnosticStopRequested, 0);
            Interlocked.Exchange(ref _backgroundExecutionRequested, 0);
            Interlocked.Exchange(ref _isDiagnosingWorkbook, 0);
        }

        /// <summary>
        /// Same steps as CompleteDiagnosticWorkflow except that the source is only dropped, not
        /// disposed, because the report window now uses it.
        /// </summary>
        private void ReleaseDiagnosticWorkflow()
        {
            DisposeActiveProgress();
            Interlocked.Exchange(ref _activeDiagnosticSource, null);
            var diagnosticCts = Interlocked.Exchange(ref _diagnosticCts, null);
            if (diagnosticCts != null)
            {
                diagnosticCts.Dispose();
            }

            Interlocked.Exchange(ref _diagnosticStopRequested, 0);
            Interlocked.Exchange(ref _backgroundExecutionRequested, 0);
            Interlocked.Exchange(ref _isDiagnosingWorkbook, 0);
        }

        /// <summary>
        /// The flag is set before Cancel so the continuation reports a stop even if Inspect
        /// finished before noticing the token.
        /// </summary>
        private void RequestDiagnosticStop()
        {
            Interlocked.Exchange(ref _diagnosticStopRequested, 1);
            var diagnosticCts = Volatile.Read(ref _diagnosticCts);
            if (diagnosticCts != null)
            {
                try
                {
                    diagnosticCts.Cancel();
                }
                catch (ObjectDisposedException)
                {
                    // The worker finished and released the token source before the
                    // UI stop callback was processed.
                }
            }
        }

        /// <summary>
        /// Only sets the flag; ContinueDiagnosticWorkflow reads it to open the report without
        /// taking focus.
        /// </summary>
        private void NotifyBackgroundExecution()
        {
            Interlocked.Exchange(ref _backgroundExecutionRequested, 1);
            _logService.Info("文档诊断转入后台执行，进度窗口已最小化。");
        }

        /// <summary>
        /// Runs once; later calls return at once. Progress and report windows close now, and
        /// continuations still pending see the flag and skip all Excel work.
        /// </summary>
        public void BeginShutdown()
        {
            if (Interlocked.Exchange(ref _shutdownRequested, 1) != 0)
            {
                return;
            }

            DisposeActiveProgress();
            CloseAllReportWindows();
            _logService.Info("Excel 工具服务已收到关闭请求；离线任务完成后不再回到 Excel 对象模型。");
        }

        /// <summary>
        /// Works on a copy because each window's Closed handler removes it from the list; one close
        /// failure is logged and the loop continues.
        /// </summary>
        private void CloseAllReportWindows()
        {
            IWorkbookDiagnosticReportWindow[] windows;
            lock (_reportWindowsSync)
            {
                windows = _reportWindows.ToArray();
            }

            foreach (var window in windows)
            {
                try
                {
                    window.CloseForShutdown();
                }
                catch (Exception exception)
                {
                    _logService.Error("关闭诊断报告窗口失败。", exception);
                }
            }
        }

        /// <summary>
        /// Called on the thread-pool continuation. After shutdown it cleans up in place without the
        /// UI thread; otherwise it posts the completion, and if posting throws it logs and cleans
        /// up here so the busy flag does not stay set.
        /// </summary>
        private void DispatchOfflineCompletion(IProgressScope progress, Action completion)
        {
            if (Volatile.Read(ref _shutdownRequested) != 0)
            {
                DisposeActiveProgress(progress);
                CompleteDiagnosticWorkflow();
                return;
            }

            try
            {
                _uiDispatcher.BeginInvoke(completion);
            }
            catch (Exception exception)
            {
                _logService.Error("离线任务完成后无法投递到 Excel UI 线程。", exception);
                DisposeActiveProgress(progress);
                CompleteDiagnosticWorkflow();
            }
        }

        /// <summary>
        /// Interlocked.Exchange lets only one caller take the active window; fallback covers
        /// callers whose window was already swapped out, so it still gets disposed.
        /// </summary>
        private void DisposeActiveProgress(IProgressScope fallback = null)
        {
            var progress = Interlocked.Exchange(ref _activeProgress, null) as IProgressScope ?? fallback;
            if (progress != null)
            {
                progress.Dispose();
            }
        }

        /// <summary>
        /// Case-insensitive set of the workbook's worksheet names, used by MergeBooks to keep new
        /// sheet names unique.
        /// </summary>
        private static ISet<string> GetWorksheetNames(Excel.Workbook workbook)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Excel.Worksheet worksheet in workbook.Worksheets)
            {
                names.Add(worksheet.Name);
            }

            return names;
        }

    }
}
