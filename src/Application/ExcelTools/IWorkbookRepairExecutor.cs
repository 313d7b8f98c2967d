/*
 * Contract for applying repair actions to a workbook at a file path and returning per-action
 * results. One overload also takes a prior OpenXml repair analysis. The derived interface adds a
 * cancellable form of that overload, so callers holding only the base type have no way to pass a
 * token.
 */
using System.Collections.Generic;
using System.Threading;
using TalveVia.Domain.ExcelTools;

namespace TalveVia.Application.ExcelTools;

public interface IWorkbookRepairExecutor
{
    IReadOnlyList<WorkbookRepairActionResult> Apply(
        string filePath,
        IEnumerable<WorkbookRepairAction> actions);

    IReadOnlyList<WorkbookRepairActionResult> Apply(
        string filePath,
        IEnumerable<WorkbookRepairAction> actions,
        OpenXmlWorkbookRepairAnalysis workbookAnalysis);
}

/// <summary>
/// Extends IWorkbookRepairExecutor with a cancellable repair pass.
/// </summary>
public interface IWorkbookRepairExecutor2 : IWorkbookRepairExecutor
{
    /// <summary>
    /// A type that implements this interface must also provide both base overloads, which have no
    /// token.
    /// </summary>
    IReadOnlyList<WorkbookRepairActionResult> Apply(
        string filePath,
        IEnumerable<WorkbookRepairAction> actions,
        OpenXmlWorkbookRepairAnalysis workbookAnalysis,
        CancellationToken cancellationToken);
}
