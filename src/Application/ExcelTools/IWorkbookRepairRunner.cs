/*
 * Runs a repair plan against its diagnostic report and writes to an output path. It takes optional
 * progress, a validation mode and a cancellation token.
 */
using TalveVia.Abstractions;
using TalveVia.Domain.ExcelTools;
using System.Threading;

namespace TalveVia.Application.ExcelTools;

public interface IWorkbookRepairRunner
{
    WorkbookRepairResult Repair(
        WorkbookRepairPlan plan,
        WorkbookDiagnosticReport report,
        string outputPath,
        IProgressScope? progress,
        WorkbookValidationMode mode,
        CancellationToken cancellationToken);
}
