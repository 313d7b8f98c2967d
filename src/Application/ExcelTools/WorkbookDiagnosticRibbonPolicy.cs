/*
 * Chooses what the ribbon diagnostic command does. While a run is in progress it brings forward
 * the progress window if it can be activated, else the report window, else nothing. When idle it
 * shows an existing report or starts a new run.
 */
namespace TalveVia.Application.ExcelTools
{
    public static class WorkbookDiagnosticRibbonPolicy
    {
        public static WorkbookDiagnosticRibbonAction Decide(
            bool diagnosticRunning,
            bool hasReportWindow,
            bool progressActivatable)
        {
            if (diagnosticRunning)
            {
                if (progressActivatable)
                {
                    return WorkbookDiagnosticRibbonAction.ActivateProgress;
                }
                return hasReportWindow
                    ? WorkbookDiagnosticRibbonAction.ActivateReport
                    : WorkbookDiagnosticRibbonAction.NoOp;
            }

            return hasReportWindow
                ? WorkbookDiagnosticRibbonAction.ActivateReport
                : WorkbookDiagnosticRibbonAction.StartNew;
        }
    }
}
