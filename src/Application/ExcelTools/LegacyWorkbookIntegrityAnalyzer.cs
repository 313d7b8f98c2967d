/*
 * Diagnoses a legacy binary .xls workbook for integrity problems and returns a
 * WorkbookIntegrityAnalysis holding a list of issues and coverage results. It opens the compound
 * container, locates and reads the workbook stream, parses it into a LegacyWorkbookModel, and then
 * runs a fixed sequence of threshold and consistency checks on that model. A failure at any of the
 * first three steps (container, stream lookup, stream read) ends the run at once with a false
 * result and a single Failed "PackageRead" coverage entry. Every later check only appends issues
 * through Add, so one run can report several problems together.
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
    /// Stateless, so one instance can analyze any number of files; every call builds its own issue
    /// list.
    /// </summary>
    internal sealed class LegacyWorkbookIntegrityAnalyzer
    {
        /// <summary>
        /// Convenience overload that runs the full analysis with no cancellation.
        /// </summary>
        public WorkbookIntegrityAnalysis Analyze(string filePath)
        {
            return Analyze(filePath, CancellationToken.None);
        }

        /// <summary>
        /// 诊断 OLE 复合文档形式的 .xls（BIFF5/BIFF8）工作簿完整性。
        /// 检查容器结构、工作簿流记录、工作表名称、定义名称、外部引用、使用区域、样式数量、
        /// 未知记录比例与共享字符串富文本格式段顺序；只读取，不修改源文件。
        /// </summary>
        public WorkbookIntegrityAnalysis Analyze(string filePath, CancellationToken cancellationToken)
        {
            // Issues are appended in the order the checks run, and that order is the order callers
            // receive them in.
            var issues = new List<WorkbookIntegrityIssue>();
            // The token is checked only here, before the file is opened; once the checks start, a
            // run always completes.
            cancellationToken.ThrowIfCancellationRequested();
            // Container-level issues use the bare file name as their location, while
            // workbook-level issues use the literal "Workbook".
            var file = Path.GetFileName(filePath);
            LegacyCompoundFileDocument document;
            string reason;
            // When the container cannot be opened at all, the reader's reason text becomes the
            // issue message and no further checks run.
            if (!LegacyCompoundFileReader.TryOpen(filePath, out document, out reason))
            {
                Add(issues, "CFB_STRUCTURE_ISSUES", "文件格式", DiagnosticSeverity.Critical, file,
                    "OLE 复合文档无法读取: " + reason,
                    "保留原文件并创建副本；如文件有密码，应由文件所有者先解密副本，再使用本功能诊断和修复。");
                return new WorkbookIntegrityAnalysis(false, "无法读取的 OLE 复合文档", issues,
                    new[] { new WorkbookCoverageResult("PackageRead", WorkbookCoverageStatus.Failed, "OLE 复合容器无法读取", string.Empty) });
            }

            // Structural defects the reader could work past are only warnings, and analysis
            // continues with whatever streams remain readable.
            foreach (var structureIssue in document.StructureIssues)
            {
                Add(issues, "CFB_STRUCTURE_ISSUES", "包结构", DiagnosticSeverity.Warning, file,
                    structureIssue,
                    "优先从备份恢复；若其余流可读取，可在修复副本中重建容器后验证。");
            }

            // BIFF8 files name the stream "Workbook" and BIFF5 files name it "Book", so the newer
            // name is tried first.
            var workbookStream = document.FindStream("Workbook") ?? document.FindStream("Book");
            if (workbookStream == null)
            {
                Add(issues, "XLS_MISSING_WORKBOOK_STREAM", "包结构", DiagnosticSeverity.Critical, file,
                    "OLE 复合文档中缺少 Workbook/Book 工作簿流，无法解析工作表内容。",
                    "从备份恢复工作簿流；如果文件实际为其他格式（模板、加载项或加密容器），请确认文件类型后重试。");
                return new WorkbookIntegrityAnalysis(false, "缺少工作簿流的 OLE 复合文档", issues,
                    new[] { new WorkbookCoverageResult("PackageRead", WorkbookCoverageStatus.Failed, "缺少工作簿流，内容未读取", string.Empty) });
            }

            // A null result means the stream's sector chain could not be followed. This is handled
            // separately from a stream that is missing.
            var workbookBytes = document.ReadStream(workbookStream);
            if (workbookBytes == null)
            {
                Add(issues, "XLS_RECORD_STREAM_CORRUPT", "包结构", DiagnosticSeverity.Critical, "Workbook",
                    "工作簿流扇区链损坏，无法读取完整内容。",
                    "保留原文件并从备份恢复；不要用修复工具覆盖源文件。");
                return new WorkbookIntegrityAnalysis(false, "工作簿流不可读取", issues,
                    new[] { new WorkbookCoverageResult("PackageRead", WorkbookCoverageStatus.Failed, "工作簿流损坏，内容未读取", string.Empty) });
            }

            var readIssues = new List<string>();
            var workbook = LegacyWorkbookReader.Read(workbookBytes, readIssues);
            // Version 0 does not stop the run; the remaining checks still inspect whatever the
            // reader managed to collect.
            if (workbook.BiffVersion == 0)
            {
                Add(issues, "XLS_UNSUPPORTED_VERSION", "文件格式", DiagnosticSeverity.Warning, "Workbook",
                    "工作簿流不是受支持的 BIFF5/BIFF8 记录流（旧版 .xls 或内容损坏）。",
                    "保留原文件；如为 BIFF2/3/4 旧版格式，建议先使用 Excel 打开并另存为 .xls 后再诊断。");
            }
            // Each reader-reported problem becomes its own warning, so one damaged stream can
            // produce several entries here.
            foreach (var readIssue in readIssues)
            {
                Add(issues, "XLS_RECORD_STREAM_CORRUPT", "包结构", DiagnosticSeverity.Warning, "Workbook",
                    readIssue,
                    "优先从备份恢复；若其余子流可读取，可在修复副本中重建工作簿流后验证。");
            }

            // Any version other than 5 or at least 8, for example 0 or 7, gets the generic legacy
            // label.
            var format = workbook.BiffVersion >= 8 ? "BIFF8 二进制工作簿 (.xls)"
                : workbook.BiffVersion == 5 ? "BIFF5 二进制工作簿 (.xls)" : "旧版二进制工作簿";

            var sheetNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Names are grouped case-insensitively, so "Data" and "DATA" collide, and empty names
            // are left out. Each duplicated name yields one issue no matter how many sheets share
            // it.
            foreach (var duplicate in workbook.Sheets.GroupBy(sheet => sheet.Name, StringComparer.OrdinalIgnoreCase).Where(group => !string.IsNullOrEmpty(group.Key) && group.Count() > 1))
            {
                Add(issues, "DUPLICATE_SHEET_NAME", "工作簿结构", DiagnosticSeverity.Critical, "Workbook",
                    "工作表名称重复: " + duplicate.Key,
                    "为重复工作表设置唯一名称，并检查公式与定义名称引用。");
            }
            foreach (var sheet in workbook.Sheets)
            {
                if (!string.IsNullOrEmpty(sheet.Name)) sheetNames.Add(sheet.Name);
            }
            // An empty sheet list is an Error, but it does not end the analysis.
            if (workbook.Sheets.Count == 0)
            {
                Add(issues, "NO_WORKSHEETS", "工作簿结构", DiagnosticSeverity.Error, "Workbook",
                    "工作簿不包含可识别的工作表记录。",
                    "优先从备份恢复；如存在可恢复的工作表子流，由本功能在修复副本中重建工作簿目录并另存新文件。");
            }

            // The test is strictly greater than, so exactly 5,000 names is not reported.
            if (workbook.DefinedNames.Count > 5000)
            {
                Add(issues, "EXCESSIVE_DEFINED_NAMES", "定义名称", DiagnosticSeverity.Warning, "Workbook",
                    "检测到 " + workbook.DefinedNames.Count.ToString("N0", CultureInfo.InvariantCulture) + " 个定义名称，数量异常，可能显著拖慢打开并放大元数据损坏风险。",
                    "保留原文件；由本功能在修复副本中扫描名称消费者，只清理可证明未使用的冗余名称，再另存为新的 .xls。");
            }
            var brokenNames = workbook.DefinedNames.Count(name => name.HasRefError);
            if (brokenNames > 0)
            {
                // Severity escalates only past 100 broken names: 100 gives Warning and 101 gives
                // Error.
                Add(issues, "BROKEN_DEFINED_NAMES", "定义名称", brokenNames > 100 ? DiagnosticSeverity.Error : DiagnosticSeverity.Warning, "Workbook",
                    "有 " + brokenNames.ToString("N0", CultureInfo.InvariantCulture) + " 个定义名称包含 #REF!，说明其引用对象已经丢失。",
                    "由本功能在修复副本中删除确认无消费者的 #REF! 名称；仍被公式使用的名称必须先重建引用或要求用户确认有损处理。");
            }
            var invalidNames = workbook.DefinedNames.Where(name => !name.IsValid).Select(name => name.Name).ToList();
            if (invalidNames.Count > 0)
            {
                // At most the first five invalid names are quoted as examples, in reader order.
                var examples = string.Join("、", invalidNames.Take(5).Select(name => "“" + name + "”"));
                Add(issues, "INVALID_DEFINED_NAMES", "定义名称", DiagnosticSeverity.Error, "Workbook",
                    "有 " + invalidNames.Count.ToString("N0", CultureInfo.InvariantCulture) + " 个名称不符合 Excel 命名规则" + (examples.Length == 0 ? "。" : "，例如 " + examples + "。")
                        + " Office 可能因此修复或丢弃工作簿流中的记录。",
                    "由本功能在修复副本中删除无消费者的非法名称；被引用的名称应改为合法唯一名称并同步引用。不得删除工作表子流。");
            }

            // Only supbooks whose Kind is 1 are counted. Self-references and other kinds are
            // ignored.
            var externalSources = workbook.Supbooks.Count(supbook => supbook.IsExternalFile);
            if (externalSources > 0)
            {
                Add(issues, "EXTERNAL_LINKS", "性能", DiagnosticSeverity.Warning, "Workbook",
                    "检测到 " + externalSources.ToString(CultureInfo.InvariantCulture) + " 个外部文件引用，失效网络路径会使打开过程长时间等待。",
                    "由本功能扫描外部公式消费者；存在缓存结果时可固化为当前值并完整断链，没有缓存值或存在不可固化消费者时停止自动修复并列出阻断位置。");
            }

            // Iterates the parsed sheet substreams rather than the sheet directory, and uses each
            // substream's own name as the issue location.
            foreach (var sheet in workbook.SheetData)
            {
                // Declared bounds are 1-based, so 60000 means row 60,000 and 200 means column 200.
                // The issue fires only when 1 to 10,000 cells were read. A sheet with no readable
                // cells, or a denser sheet, is never reported here.
                if (sheet.DeclaredLastRow >= 60000 || sheet.DeclaredLastColumn >= 200)
                {
                    if (sheet.Cells.Count <= 10000 && sheet.Cells.Count > 0)
                    {
                        Add(issues, "INFLATED_USED_RANGE", "性能", DiagnosticSeverity.Warning, sheet.Name,
                            "工作表使用区域声明为 " + sheet.DimensionRef + "，但实际存储单元格不多；无效尾部格式可能把使用区域扩展到接近末行或末列。",
                            "在副本中定位真实数据末行/末列，删除其后的整行和整列（不是只清除内容），保存、关闭并重新打开验证。");
                    }
                }
            }

            // Strictly more than 20,000 XF records is required before this warns.
            if (workbook.XfCount > 20000)
            {
                Add(issues, "EXCESSIVE_CELL_STYLES", "样式", DiagnosticSeverity.Warning, "Workbook",
                    "检测到 " + workbook.XfCount.ToString("N0", CultureInfo.InvariantCulture) + " 个单元格样式，接近 Excel 样式上限并会拖慢打开。",
                    "优先合并完全相同样式并清理无消费者样式；不会按视觉近似程度猜测合并。");
            }
            // Both byte counts are checked for zero first, so the division is never by zero. The
            // ratio must exceed 30%, so 3,000 of 10,000 bytes passes silently while 3,001
            // triggers.
            if (workbook.TotalRecordBytes > 0 && workbook.UnknownRecordBytes > 0
                && (double)workbook.UnknownRecordBytes / workbook.TotalRecordBytes > 0.30)
            {
                // The percentage uses integer division and truncates: 3,001 of 10,000 bytes
                // triggers the check but is shown as 30%.
                Add(issues, "UNKNOWN_RECORD_RATIO", "诊断范围", DiagnosticSeverity.Information, "Workbook",
                    "工作簿流中有 " + (workbook.UnknownRecordBytes * 100L / workbook.TotalRecordBytes).ToString() + "% 的记录属于未知类型，可能由非 Microsoft 工具写入；本功能会保留这些记录。",
                    "保留原文件；对未知记录不做修改，避免破坏兼容性。");
            }

            if (workbook.RichTextRunOrderViolationCount > 0)
            {
                // The reported count and the example list are read separately, and the example is
                // omitted when the list is empty. For a first violation (12, 3, 4, 9), the text
                // cites string #12, run 3, falling from 9 to 4.
                var firstViolation = workbook.RichTextRunViolations.Count > 0 ? workbook.RichTextRunViolations[0] : null;
                var example = firstViolation == null ? string.Empty
                    : "（例：字符串 #" + firstViolation.StringIndex.ToString(CultureInfo.InvariantCulture) + " 第 " + firstViolation.RunIndex.ToString(CultureInfo.InvariantCulture) + " 段的字符索引由 "
                        + firstViolation.PreviousCharIndex.ToString(CultureInfo.InvariantCulture) + " 回落到 " + firstViolation.CharIndex.ToString(CultureInfo.InvariantCulture) + "）";
                Add(issues, "XLS_SHARED_STRING_RICH_RUN_ORDER", "共享字符串", DiagnosticSeverity.Error, "Workbook",
                    "共享字符串表中有 " + workbook.RichTextRunOrderViolationCount.ToString("N0", CultureInfo.InvariantCulture) + " 处富文本格式段的字符索引不是非降序" + example
                        + "。Excel 载入富文本时会因此拒绝整个工作簿（普通打开与修复打开均失败），而只读取单元格数据的库仍能读出内容。",
                    "保留原文件；不要用数据提取或有损重建代替修复。该结构属于等长字段范围，修复动作需通过文件级能力与保真验证门槛后才会开启。");
            }

            // Added unconditionally, so every analysis that reaches this point carries at least
            // this one issue.
            Add(issues, "XLS_REPAIR_SCOPE_LIMITED", "修复可用性", DiagnosticSeverity.Warning, "Workbook",
                "本版本对 .xls 只修复已登记的已证明规则类别（见上方具体问题）：已完成的检查范围见下方覆盖结果，未覆盖的特性按“未检查”计，不视为已通过；本次诊断未发现问题的检查项同样不代表该结构可被无损修复。",
                "优先使用上方问题对应的修复动作，动作会带计划期冻结参数并逐文件通过文件级能力判定与全量保真比较；未覆盖的问题请保留原文件，不要用数据提取或有损重建代替修复。");

            // Returns true on every path that reaches here, whatever the severity of the issues
            // found. BIFF coverage is always marked Complete and OOXML coverage is always marked
            // Unsupported.
            return new WorkbookIntegrityAnalysis(true, format, issues, new[]
            {
                new WorkbookCoverageResult("BIFF 记录流检查", WorkbookCoverageStatus.Complete, string.Empty, "工作簿流、记录、定义名称与样式检查完成"),
                new WorkbookCoverageResult("OOXML 部件级诊断", WorkbookCoverageStatus.Unsupported, "旧版 BIFF 容器没有 OOXML XML 部件", string.Empty)
            });
        }

        /// <summary>
        /// Single place where issues are built, keeping argument order consistent across all the
        /// checks.
        /// </summary>
        private static void Add(IList<WorkbookIntegrityIssue> issues, string code, string category, DiagnosticSeverity severity, string location, string problem, string recommendation)
        {
            issues.Add(new WorkbookIntegrityIssue(code, category, severity, location, problem, recommendation));
        }
    }
}
