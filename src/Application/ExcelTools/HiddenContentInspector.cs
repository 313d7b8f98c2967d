/*
 * Scans an Excel workbook through COM interop for content a user may not see. This covers hidden
 * or very hidden sheets, hidden or reserved defined names, hidden and custom styles, connections,
 * Custom XML parts, VBA components, hidden or TextBox OLE controls, and shapes that are hidden or
 * carry alternative text or titles. Findings go into one HiddenContentReport, each with Warning or
 * Info severity. Inspect runs the workbook-level stages first and then walks each worksheet. Each
 * stage is wrapped in Measure for timing logs and in Safe, so a failing COM read becomes an Info
 * entry instead of ending the scan. Progress goes to an optional IProgressScope and is thinned out
 * by ShouldReportProgress.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using Microsoft.Office.Interop.Excel;
using TalveVia.Abstractions;
using TalveVia.Domain.ExcelTools;
using Excel = Microsoft.Office.Interop.Excel;

namespace TalveVia.Application.ExcelTools
{
    /// <summary>
    /// Holds no state besides the optional logger, so each Inspect call builds and returns its own
    /// report.
    /// </summary>
    internal class HiddenContentInspector
    {
        /// <summary>
        /// Optional; when null, every LogPerformance call returns without logging.
        /// </summary>
        private readonly ILogService _log;

        /// <summary>
        /// Chains to the logging constructor with null, so no timing lines are written.
        /// </summary>
        public HiddenContentInspector()
            : this(null)
        {
        }

        public HiddenContentInspector(ILogService log)
        {
            _log = log;
        }

        public HiddenContentReport Inspect(Workbook workbook)
        {
            // The cast selects the IProgressScope overload, because a bare null would be ambiguous
            // between it and the Action<string> overload.
            return Inspect(workbook, (IProgressScope)null);
        }

        public HiddenContentReport Inspect(Workbook workbook, Action<string> progress)
        {
            // Wraps a plain callback in an adapter; a null callback stays null, so no updates are
            // sent.
            return Inspect(workbook, progress == null ? null : new ActionProgressScope(progress));
        }

        public HiddenContentReport Inspect(Workbook workbook, IProgressScope progress)
        {
            // Started before the null check, but it is only logged when a workbook is present.
            Stopwatch totalStopwatch = Stopwatch.StartNew();
            var report = new HiddenContentReport(workbook == null ? string.Empty : workbook.Name);
            if (workbook == null)
            {
                // With no workbook the result is a one-entry report holding a Warning, not an
                // exception.
                report.Add("工作簿", string.Empty, "当前没有活跃工作簿。", HiddenContentSeverity.Warning);
                return report;
            }

            LogPerformance("Start", totalStopwatch, "Workbook=" + workbook.Name);

            ReportProgress(progress, "正在扫描工作簿定义名称...");
            // Stages run in this order: names, styles, connections, Custom XML, VBA, then
            // worksheets. Report entries therefore appear in the same order.
            Measure("WorkbookNames", "Workbook=" + workbook.Name, () =>
                InspectWorkbookNames(workbook, report, progress));
            ReportProgress(progress, "正在扫描样式...");
            Measure("Styles", "Workbook=" + workbook.Name, () =>
                InspectStyles(workbook, report, progress));
            ReportProgress(progress, "正在扫描外部连接...");
            Measure("Connections", "Workbook=" + workbook.Name, () =>
                InspectWorkbookConnections(workbook, report, progress));
            ReportProgress(progress, "正在扫描 Custom XML...");
            Measure("CustomXml", "Workbook=" + workbook.Name, () =>
                InspectCustomXmlParts(workbook, report, progress));
            ReportProgress(progress, "正在扫描 VBA 项目...");
            Measure("VbaProject", "Workbook=" + workbook.Name, () =>
                InspectVbaProject(workbook, report, progress));
            // No stage message is sent here; InspectWorksheets reports each sheet with its index
            // and total instead.
            Measure("Worksheets", "Workbook=" + workbook.Name, () =>
                InspectWorksheets(workbook, report, progress));
            ReportProgress(progress, "正在生成报告...");

            totalStopwatch.Stop();
            // The Warning and Info counts each take a separate pass over Issues.
            LogPerformance("Total", totalStopwatch,
                "Workbook=" + workbook.Name +
                "; Issues=" + report.Issues.Count +
                "; Warnings=" + CountIssues(report, HiddenContentSeverity.Warning) +
                "; Info=" + CountIssues(report, HiddenContentSeverity.Info));

            return report;
        }

        private void InspectWorksheets(Workbook workbook, HiddenContentReport report, IProgressScope progress)
        {
            int index = 0;
            int totalWorksheets = workbook.Worksheets.Count;
            foreach (Excel.Worksheet worksheet in workbook.Worksheets)
            {
                index++;
                // Read once per sheet and passed to both the OLE stage and the shape stage. A
                // failed read gives 0, which makes the OLE stage skip the sheet and sets the shape
                // loop's progress total to 0.
                int shapeCount = ReadInt(() => worksheet.Shapes.Count);
                string worksheetName = ReadString(() => worksheet.Name);
                ReportProgress(progress, "正在扫描工作表: " + worksheetName, index, totalWorksheets);
                Measure("Worksheet", "Worksheet=" + worksheetName + "; Index=" + index + "; Total=" + totalWorksheets + "; ShapeCount=" + shapeCount, () =>
                {
                    Safe(report, "工作表", worksheet.Name, () =>
                    {
                        // Hidden and VeryHidden are distinct values of Visible, so a sheet gets at
                        // most one visibility entry.
                        if (worksheet.Visible == XlSheetVisibility.xlSheetHidden)
                        {
                            report.Add("隐藏工作表", worksheet.Name, "Hidden 工作表", HiddenContentSeverity.Warning);
                        }
                        else if (worksheet.Visible == XlSheetVisibility.xlSheetVeryHidden)
                        {
                            report.Add("隐藏工作表", worksheet.Name, "VeryHidden 工作表", HiddenContentSeverity.Warning);
                        }

                        // These stages run inside the sheet's Safe. If reading Visible throws, the
                        // sheet gets one "unable to read" entry and its names, OLE controls and
                        // shapes are not scanned.
                        ReportProgress(progress, "正在扫描定义名称: " + worksheetName);
                        Measure("WorksheetNames", "Worksheet=" + worksheetName, () =>
                            InspectWorksheetNames(worksheet, report, progress));
                        ReportProgress(progress, "正在扫描 OLE/ActiveX 控件: " + worksheetName);
                        Measure("OleObjects", "Worksheet=" + worksheetName + "; ShapeCount=" + shapeCount, () =>
                            InspectOleObjects(worksheet, shapeCount, report, progress));
                        ReportProgress(progress, "正在扫描 Shapes/AlternativeText: " + worksheetName);
                        Measure("Shapes", "Worksheet=" + worksheetName + "; ShapeCount=" + shapeCount, () =>
                            InspectShapes(worksheet, shapeCount, report, progress));
                    });
                });
            }
        }

        private void InspectWorkbookNames(Workbook workbook, HiddenContentReport report, IProgressScope progress)
        {
            Safe(report, "定义名称", "工作簿", () =>
            {
                int index = 0;
                int total = workbook.Names.Count;
                LogPerformance("WorkbookNames.Count", "Total=" + total);
                foreach (Name name in workbook.Names)
                {
                    index++;
                    ReportProgress(progress, "正在扫描工作簿定义名称", index, total);
                    // Each name is checked inside its own Safe, so one unreadable name does not
                    // stop the loop.
                    InspectName(name, "工作簿", report);
                }
            });
        }

        private void InspectWorksheetNames(Excel.Worksheet worksheet, HiddenContentReport report, IProgressScope progress)
        {
            Safe(report, "定义名称", worksheet.Name, () =>
            {
                int index = 0;
                // Worksheet.Names holds the names scoped to this sheet; they are reported with the
                // sheet name as their location.
                int total = worksheet.Names.Count;
                LogPerformance("WorksheetNames.Count", "Worksheet=" + worksheet.Name + "; Total=" + total);
                foreach (Name name in worksheet.Names)
                {
                    index++;
                    ReportProgress(progress, "正在扫描定义名称: " + worksheet.Name, index, total);
                    InspectName(name, worksheet.Name, report);
                }
            });
        }

        private void InspectName(Name name, string scope, HiddenContentReport report)
        {
            Safe(report, "定义名称", scope, () =>
            {
                string value = name.Name;
                // The hidden check is tested first, so a hidden reserved name such as
                // _FilterDatabase gets one Warning and no extra Info. Convert.ToBoolean turns a
                // null Visible into false, so such a name counts as hidden.
                if (IsFalse(name.Visible))
                {
                    report.Add("定义名称", scope, "隐藏名称: " + value, HiddenContentSeverity.Warning);
                }
                else if (LooksLikeSystemName(value))
                {
                    report.Add("定义名称", scope, "系统/保留名称: " + value, HiddenContentSeverity.Info);
                }
            });
        }

        private void InspectStyles(Workbook workbook, HiddenContentReport report, IProgressScope progress)
        {
            Safe(report, "样式", "工作簿", () =>
            {
                int custom = 0;
                int index = 0;
                int total = workbook.Styles.Count;
                // Probed once on the first style. If Visible cannot be read there, no per-style
                // hidden check is attempted for any style.
                bool canReadVisible = CanReadStyleVisible(workbook);
                LogPerformance("Styles.Count", "Total=" + total);
                LogPerformance("Styles.VisibleSupport", "CanReadVisible=" + canReadVisible);
                foreach (Style style in workbook.Styles)
                {
                    index++;
                    ReportProgress(progress, "正在扫描样式", index, total);
                    // A BuiltIn value that converts to false, including null, counts the style as
                    // custom.
                    if (!IsTrue(style.BuiltIn))
                    {
                        custom++;
                    }

                    if (canReadVisible && IsStyleHidden(style))
                    {
                        report.Add("样式", "工作簿", "隐藏样式: " + style.Name, HiddenContentSeverity.Warning);
                    }
                }

                // Custom styles are summarised as one Info entry with their count, not one entry
                // per style.
                if (custom > 0)
                {
                    report.Add("样式", "工作簿", "自定义样式数量: " + custom, HiddenContentSeverity.Info);
                }
            });
        }

        private void InspectOleObjects(Excel.Worksheet worksheet, int shapeCount, HiddenContentReport report, IProgressScope progress)
        {
            Safe(report, "OLE/ActiveX 控件", worksheet.Name, () =>
            {
                // With no shapes the OLE query is skipped. The 0/0 update still passes
                // ShouldReportProgress, because a total of 0 always reports.
                if (shapeCount <= 0)
                {
                    LogPerformance("OleObjects.Skipped", "Worksheet=" + worksheet.Name + "; Reason=NoShapes");
                    ReportProgress(progress, "正在扫描 OLE/ActiveX 控件: " + worksheet.Name, 0, 0);
                    return;
                }

                dynamic oleObjects = worksheet.OLEObjects();
                int index = 0;
                // OLEObjects() is read late-bound, so Count arrives as an object and is converted
                // with the invariant culture.
                int oleCount = Convert.ToInt32(oleObjects.Count, CultureInfo.InvariantCulture);
                LogPerformance("OleObjects.Count", "Worksheet=" + worksheet.Name + "; Total=" + oleCount);
                foreach (Excel.OLEObject oleObject in oleObjects)
                {
                    index++;
                    ReportProgress(progress, "正在扫描 OLE/ActiveX 控件: " + worksheet.Name, index, oleCount);
                    string progId = ReadString(() => oleObject.progID);
                    string objectName = ReadString(() => oleObject.Name);
                    // Case-insensitive substring match on the ProgID. An unreadable ProgID becomes
                    // an empty string and never matches.
                    bool isTextBox = progId.IndexOf("TextBox", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool isHidden = IsFalse(oleObject.Visible);
                    // Visible controls are reported only when they are TextBoxes. For example, a
                    // hidden control with ProgID Forms.TextBox.1 yields "隐藏 OLE/ActiveX 控件,
                    // ProgID=Forms.TextBox.1, TextBox".
                    if (isHidden || isTextBox)
                    {
                        // The location uses the form Sheet!Object; if the name read fails, the
                        // location ends in "!".
                        string location = worksheet.Name + "!" + objectName;
                        string message = (isHidden ? "隐藏" : "可见") + " OLE/ActiveX 控件";
                        if (!string.IsNullOrEmpty(progId))
                        {
                            message += ", ProgID=" + progId;
                        }
                        if (isTextBox)
                        {
                            message += ", TextBox";
                        }
                        report.Add("OLE/ActiveX 控件", location, message, HiddenContentSeverity.Warning);
                    }
                }
            });
        }

        private void InspectShapes(Excel.Worksheet worksheet, int shapeCount, HiddenContentReport report, IProgressScope progress)
        {
            Safe(report, "Shapes/AlternativeText", worksheet.Name, () =>
            {
                int index = 0;
                // Reuses the count read in InspectWorksheets instead of querying Shapes.Count a
                // second time.
                int totalShapes = shapeCount;
                LogPerformance("Shapes.Count", "Worksheet=" + worksheet.Name + "; Total=" + totalShapes);
                foreach (Excel.Shape shape in worksheet.Shapes)
                {
                    index++;
                    ReportProgress(progress, "正在扫描 Shapes/AlternativeText: " + worksheet.Name, index, totalShapes);
                    string shapeName = ReadString(() => shape.Name);
                    string alternativeText = ReadString(() => shape.AlternativeText);
                    string title = ReadString(() => shape.Title);
                    // Only msoFalse counts as hidden, by direct comparison; other tri-state values
                    // are not reported.
                    if (shape.Visible == Microsoft.Office.Core.MsoTriState.msoFalse)
                    {
                        report.Add("Shapes/AlternativeText", worksheet.Name + "!" + shapeName, "隐藏 Shape", HiddenContentSeverity.Warning);
                    }

                    // A single shape can add up to three entries: hidden, alternative text and
                    // title.
                    if (!string.IsNullOrWhiteSpace(alternativeText))
                    {
                        // Text longer than 120 characters is cut to 120 and followed by "...", so
                        // a 130-character text shows as 123 characters.
                        report.Add("Shapes/AlternativeText", worksheet.Name + "!" + shapeName, "AlternativeText: " + Truncate(alternativeText, 120), HiddenContentSeverity.Warning);
                    }

                    if (!string.IsNullOrWhiteSpace(title))
                    {
                        report.Add("Shapes/AlternativeText", worksheet.Name + "!" + shapeName, "Title: " + Truncate(title, 120), HiddenContentSeverity.Info);
                    }
                }
            });
        }

        private void InspectWorkbookConnections(Workbook workbook, HiddenContentReport report, IProgressScope progress)
        {
            Safe(report, "外部连接", "工作簿", () =>
            {
                int index = 0;
                int total = workbook.Connections.Count;
                LogPerformance("Connections.Count", "Total=" + total);
                foreach (WorkbookConnection connection in workbook.Connections)
                {
                    index++;
                    ReportProgress(progress, "正在扫描外部连接", index, total);
                    // Every connection is listed as Info, without any filtering.
                    report.Add("外部连接", "工作簿", "连接: " + connection.Name, HiddenContentSeverity.Info);
                }
            });
        }

        private void InspectCustomXmlParts(Workbook workbook, HiddenContentReport report, IProgressScope progress)
        {
            Safe(report, "Custom XML", "工作簿", () =>
            {
                // A null CustomXMLParts collection counts as 0. The update passes count/count,
                // either 0/0 or n/n, which always gets through ShouldReportProgress.
                int count = workbook.CustomXMLParts != null ? workbook.CustomXMLParts.Count : 0;
                LogPerformance("CustomXml.Count", "Total=" + count);
                ReportProgress(progress, "正在扫描 Custom XML", count, count);
                if (count > 0)
                {
                    report.Add("Custom XML", "工作簿", "Custom XML Parts 数量: " + count, HiddenContentSeverity.Info);
                }
            });
        }

        private void InspectVbaProject(Workbook workbook, HiddenContentReport report, IProgressScope progress)
        {
            Safe(report, "VBA", "工作簿", () =>
            {
                // Workbook is bound late to reach VBProject. Any exception while reading it is
                // caught by Safe and becomes an Info "unable to read" entry.
                dynamic project = workbook;
                dynamic vbProject = project.VBProject;
                // Holds either the runtime Count or a boxed 0. It stays dynamic, so the progress
                // call and the > 0 test are resolved at runtime.
                dynamic count = vbProject != null ? vbProject.VBComponents.Count : 0;
                LogPerformance("VbaProject.Count", "Total=" + count);
                ReportProgress(progress, "正在扫描 VBA 组件", count, count);
                if (count > 0)
                {
                    report.Add("VBA", "工作簿", "VBA 组件数量: " + count, HiddenContentSeverity.Info);
                }
            });
        }

        private static bool LooksLikeSystemName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            // Uses substring matching, so forms such as _xlnm._FilterDatabase or Sheet1!Print_Area
            // also count as reserved.
            return name.IndexOf("_FilterDatabase", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("Print_Area", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("Print_Titles", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns true only when Visible can be read late-bound and is non-null; any binder or COM
        /// failure returns false.
        /// </summary>
        private static bool HasVisibleProperty(object value)
        {
            try
            {
                dynamic dynamicValue = value;
                object visible = dynamicValue.Visible;
                return visible != null;
            }
            catch
            {
                return false;
            }
        }

        private static bool CanReadStyleVisible(Workbook workbook)
        {
            try
            {
                // Styles is a 1-based COM collection, so [1] is the first style; an empty
                // collection returns false before indexing.
                if (workbook.Styles.Count <= 0)
                {
                    return false;
                }

                dynamic style = workbook.Styles[1];
                object visible = style.Visible;
                return visible != null;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsStyleHidden(Style style)
        {
            try
            {
                dynamic nativeStyle = style;
                // If Visible cannot be read for this style, it is treated as not hidden.
                return IsFalse(nativeStyle.Visible);
            }
            catch
            {
                return false;
            }
        }

        private static bool IsTrue(object value)
        {
            // Convert.ToBoolean maps null to false and any nonzero number to true (COM -1 gives
            // true), and parses "True" or "False". Other strings throw, which the enclosing Safe
            // catches.
            return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
        }

        private static bool IsFalse(object value)
        {
            return !IsTrue(value);
        }

        private static string ReadString(Func<string> read)
        {
            try
            {
                // Null results and exceptions both become an empty string, so callers can
                // concatenate and test without null checks.
                return read() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static int ReadInt(Func<int> read)
        {
            try
            {
                return read();
            }
            catch
            {
                // A failed read returns 0, which callers cannot tell apart from a real zero.
                return 0;
            }
        }

        private static string Truncate(string value, int maxLength)
        {
            // Null becomes an empty string; text at or under the limit is returned unchanged.
            if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
            {
                return value ?? string.Empty;
            }

            return value.Substring(0, maxLength) + "...";
        }

        private static void Safe(HiddenContentReport report, string category, string location, Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                // The failure is recorded as Info under the stage's category and location, and the
                // caller carries on with its next step.
                report.Add(category, location, "无法读取: " + exception.Message, HiddenContentSeverity.Info);
            }
        }

        private void Measure(string stage, string detail, Action action)
        {
            // The finally block logs the timing even when the action throws; the exception still
            // propagates to the caller.
            var stopwatch = Stopwatch.StartNew();
            try
            {
                action();
            }
            finally
            {
                stopwatch.Stop();
                LogPerformance(stage, stopwatch, detail);
            }
        }

        private void LogPerformance(string stage, Stopwatch stopwatch, string detail)
        {
            // Prefixes the detail with the elapsed milliseconds.
            LogPerformance(stage, "DurationMs=" + stopwatch.ElapsedMilliseconds + "; " + detail);
        }

        private void LogPerformance(string stage, string detail)
        {
            if (_log == null)
            {
                return;
            }

            _log.Info("隐藏内容探测性能 | Stage=" + stage + "; " + detail);
        }

        /// <summary>
        /// A linear pass that counts issues of one severity.
        /// </summary>
        private static int CountIssues(HiddenContentReport report, HiddenContentSeverity severity)
        {
            int count = 0;
            foreach (var issue in report.Issues)
            {
                if (issue.Severity == severity)
                {
                    count++;
                }
            }

            return count;
        }

        private static void ReportProgress(IProgressScope progress, string message)
        {
            if (progress != null)
            {
                progress.Update(message);
            }
        }

        private static void ReportProgress(IProgressScope progress, string message, int current, int total)
        {
            if (progress != null && ShouldReportProgress(current, total))
            {
                progress.Update(message, current, total);
            }
        }

        private static bool ShouldReportProgress(int current, int total)
        {
            // A total of zero or less means the count is unknown or empty, so the update is always
            // sent.
            if (total <= 0)
            {
                return true;
            }

            // The first and last items are always reported, so the bar starts and finishes
            // visibly.
            if (current <= 1 || current >= total)
            {
                return true;
            }

            // With total 500, updates fall at 1, 25, 50, and so on up to 500. With total 5000 they
            // fall at 1, 100, 200, and so on up to 5000.
            int interval = total > 1000 ? 100 : 25;
            return current % interval == 0;
        }

        /// <summary>
        /// Adapts an Action&lt;string&gt; to IProgressScope. Dispose does nothing because the
        /// adapter owns no resources.
        /// </summary>
        private sealed class ActionProgressScope : IProgressScope
        {
            private readonly Action<string> _progress;

            public ActionProgressScope(Action<string> progress)
            {
                _progress = progress;
            }

            public void Update(string message)
            {
                _progress(message);
            }

            public void Update(string message, int current, int total)
            {
                // Counted updates are flattened into one string, for example "message (3/10)".
                _progress(message + " (" + current + "/" + total + ")");
            }

            public void Dispose()
            {
            }
        }
    }
}
