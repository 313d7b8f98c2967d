using System;
using System.IO;
using System.Threading;
using TalveVia.Abstractions;
using TalveVia.Domain.ExcelTools;
using Excel = Microsoft.Office.Interop.Excel;

namespace TalveVia.Application.ExcelTools
{
    /// <summary>
    /// Diagnoses a workbook offline: the open workbook is first copied to a file, so the diagnosis
    /// never touches the live document.
    /// </summary>
    internal sealed class WorkbookDiagnosticInspector
    {
        private readonly WorkbookOfflineDiagnosisRunner _runner = new WorkbookOfflineDiagnosisRunner();

        /// <summary>
        /// Saves a copy of the workbook under the temp folder, keeping its extension (".xlsx" for
        /// an unsaved workbook); the returned source deletes the copy when disposed.
        /// </summary>
        public WorkbookDiagnosticSource CreateCurrentWorkbookSource(Excel.Workbook workbook)
        {
            var extension = Path.GetExtension(workbook.Name);
            var directory = Path.Combine(Path.GetTempPath(), "TalveVia", "Diagnostics");
            Directory.CreateDirectory(directory);
            var snapshotPath = Path.Combine(directory, Guid.NewGuid().ToString("N") + (string.IsNullOrEmpty(extension) ? ".xlsx" : extension));
            workbook.SaveCopyAs(snapshotPath);
            return WorkbookDiagnosticSource.FromOwnedSnapshot(snapshotPath, workbook.Name, string.IsNullOrEmpty(workbook.Path) ? string.Empty : workbook.FullName);
        }

        public WorkbookDiagnosticReport Inspect(WorkbookDiagnosticSource source, IProgressScope progress, CancellationToken cancellationToken)
        {
            return _runner.Diagnose(source.WorkingPath, source.DisplayName, source.OriginalPath, source.IsExternalFile, progress, cancellationToken);
        }
    }
}
