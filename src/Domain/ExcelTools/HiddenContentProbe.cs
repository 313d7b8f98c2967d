/*
 * Collects hidden-content findings for one workbook and renders them as a Chinese-language text
 * report. HiddenContentReport builds up issues through Add. The formatter groups them by category,
 * caps the lines printed per category, and closes with a fixed note.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TalveVia.Domain.ExcelTools
{
    public class HiddenContentIssue
    {
        public HiddenContentIssue(
            string category,
            string location,
            string detail,
            HiddenContentSeverity severity)
        {
            Category = category ?? string.Empty;
            Location = location ?? string.Empty;
            Detail = detail ?? string.Empty;
            Severity = severity;
        }

        public string Category { get; }
        public string Location { get; }
        public string Detail { get; }
        public HiddenContentSeverity Severity { get; }
    }

    public class HiddenContentReport
    {
        /// <summary>
        /// Grows only through Add. Issues exposes this same list as read-only rather than a copy.
        /// </summary>
        private readonly List<HiddenContentIssue> _issues = new List<HiddenContentIssue>();

        public HiddenContentReport(string workbookName)
        {
            WorkbookName = workbookName ?? string.Empty;
        }

        public string WorkbookName { get; }
        public IReadOnlyList<HiddenContentIssue> Issues => _issues;
        public bool HasIssues => _issues.Count > 0;

        /// <summary>
        /// Severity defaults to Warning when not given.
        /// </summary>
        public void Add(
            string category,
            string location,
            string detail,
            HiddenContentSeverity severity = HiddenContentSeverity.Warning)
        {
            _issues.Add(new HiddenContentIssue(category, location, detail, severity));
        }
    }

    public static class HiddenContentReportFormatter
    {
        /// <summary>
        /// The cap applies per category, not to the report as a whole.
        /// </summary>
        private const int MaxDisplayedIssues = 80;

        public static string Format(HiddenContentReport report)
        {
            var builder = new StringBuilder();
            builder.AppendLine("隐藏内容探测报告");
            // A blank workbook name is shown with a placeholder label.
            builder.AppendLine("工作簿: " + (string.IsNullOrEmpty(report.WorkbookName) ? "(未命名)" : report.WorkbookName));
            builder.AppendLine("发现项目: " + report.Issues.Count);
            builder.AppendLine();

            // With no issues, the report is the header plus a single line, and the closing note is
            // not added.
            if (!report.HasIssues)
            {
                builder.AppendLine("未发现当前探测范围内的隐藏内容。");
                return builder.ToString();
            }

            // GroupBy keeps categories in the order they first appear, and issues in the order
            // they were added.
            foreach (var group in report.Issues.GroupBy(issue => issue.Category))
            {
                builder.AppendLine("[" + group.Key + "] " + group.Count());
                foreach (var issue in group.Take(MaxDisplayedIssues))
                {
                    builder.Append(" - ");
                    if (!string.IsNullOrEmpty(issue.Location))
                    {
                        builder.Append(issue.Location);
                        builder.Append(": ");
                    }
                    builder.AppendLine(issue.Detail);
                }

                // For example, a category with 95 issues prints the first 80 and then one line
                // saying 15 were omitted.
                if (group.Count() > MaxDisplayedIssues)
                {
                    builder.AppendLine(" - 其余 " + (group.Count() - MaxDisplayedIssues) + " 项已省略。");
                }

                builder.AppendLine();
            }

            builder.AppendLine("说明: 诊断过程只读；支持的处理项需在修复方案中由用户选择后应用到独立副本。");
            return builder.ToString();
        }
    }
}
