/*
 * Holds the integrity check of one workbook package: whether the package could be read, the issues
 * found, and per check how much of its scope was covered. Issue and coverage sequences are copied
 * into read-only lists at construction, with null taken as empty. The derived properties recount
 * from those lists on each read, so they always match the stored issues and coverage.
 */
using System.Collections.Generic;
using System.Linq;

namespace TalveVia.Domain.ExcelTools
{
    public sealed class WorkbookIntegrityAnalysis
    {
        public WorkbookIntegrityAnalysis(
            bool packageReadable,
            string format,
            IEnumerable<WorkbookIntegrityIssue> issues,
            IEnumerable<WorkbookCoverageResult> coverage)
        {
            PackageReadable = packageReadable;
            Issues = (issues ?? Enumerable.Empty<WorkbookIntegrityIssue>()).ToList().AsReadOnly();
            Coverage = (coverage ?? Enumerable.Empty<WorkbookCoverageResult>()).ToList().AsReadOnly();
        }

        /// <summary>
        /// Stored exactly as passed; it is not derived from the issues, so an unreadable package
        /// can still have zero problems.
        /// </summary>
        public bool PackageReadable { get; }
        public IReadOnlyList<WorkbookIntegrityIssue> Issues { get; }
        public IReadOnlyList<WorkbookCoverageResult> Coverage { get; }

        /// <summary>Information findings are notes, not problems; warnings and worse count.</summary>
        public int ProblemCount => Issues.Count(issue => issue.Severity >= DiagnosticSeverity.Warning);
        /// <summary>
        /// One Partial or Failed entry is enough to make this true; an analysis with no coverage
        /// entries reports false.
        /// </summary>
        public bool HasIncompleteCoverage => Coverage.Any(item => item.IsPartiallyCovered);
    }

    /// <summary>
    /// One finding with every string normalized to empty; ProblemCount counts it only when its
    /// Severity compares at or above Warning.
    /// </summary>
    public sealed class WorkbookIntegrityIssue
    {
        public WorkbookIntegrityIssue(
            string code,
            string category,
            DiagnosticSeverity severity,
            string location,
            string problem,
            string recommendation)
        {
            Code = code ?? string.Empty;
            Category = category ?? string.Empty;
            Severity = severity;
            Location = location ?? string.Empty;
            Problem = problem ?? string.Empty;
            Recommendation = recommendation ?? string.Empty;
        }

        public string Code { get; }
        public string Category { get; }
        public DiagnosticSeverity Severity { get; }
        public string Location { get; }
        public string Problem { get; }
        public string Recommendation { get; }
    }

    /// <summary>
    /// The outcome of one named check; null strings become empty, and Status alone decides
    /// IsPartiallyCovered.
    /// </summary>
    public sealed class WorkbookCoverageResult
    {
        public WorkbookCoverageResult(string checkName, WorkbookCoverageStatus status, string reason, string checkedScope)
        {
            CheckName = checkName ?? string.Empty;
            Status = status;
            Reason = reason ?? string.Empty;
            CheckedScope = checkedScope ?? string.Empty;
        }

        public string CheckName { get; }
        public WorkbookCoverageStatus Status { get; }
        public string Reason { get; }
        public string CheckedScope { get; }

        /// <summary>A failed check covered nothing of its scope, so it counts as partial too.</summary>
        public bool IsPartiallyCovered => Status == WorkbookCoverageStatus.Partial || Status == WorkbookCoverageStatus.Failed;
    }
}
