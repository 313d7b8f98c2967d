namespace TalveVia.Application.ExcelTools
{
    public static class FormulaConversionProgress
    {
        /// <summary>
        /// Reports the phase and returns true when cancellation was requested. Without a progress
        /// object nothing is reported and the run is never cancelled.
        /// </summary>
        public static bool ReportAndCheck(IFormulaConversionProgress progress, string phase, int current, int total)
        {
            if (progress == null)
            {
                return false;
            }

            progress.Report(phase, current, total);
            return progress.IsCancellationRequested;
        }
    }
}
