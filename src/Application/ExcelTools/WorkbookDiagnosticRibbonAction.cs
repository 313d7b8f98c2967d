/*
 * What a ribbon press does for diagnosis: start a new run, bring the progress or report window
 * forward, or nothing.
 */
namespace TalveVia.Application.ExcelTools;

public enum WorkbookDiagnosticRibbonAction
{
    StartNew,
    ActivateProgress,
    ActivateReport,
    NoOp
}
