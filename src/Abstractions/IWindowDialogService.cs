using System;
using TalveVia.Domain.Updates;

namespace TalveVia.Abstractions;

/// <summary>
/// Provider-agnostic UI surface.
/// </summary>
public interface IWindowDialogService
{
    /// <summary>
    /// The counts describe the target cells; defaults seeds the dialog's initial options.
    /// </summary>
    bool TryGetFormulaWrapperOptions(TalveVia.Domain.ExcelTools.FormulaWrapperOptions defaults, int formulaCellCount, int valueCellCount, out TalveVia.Domain.ExcelTools.FormulaWrapperOptions options);
    bool ConfirmOperation(string title, string message, string? caption = null);
    bool TryGetMergeBooksOptions(out TalveVia.Domain.ExcelTools.MergeBooksOptions options);
    bool TryGetWorkbookDiagnosticSource(bool hasActiveWorkbook, out string filePath);
    /// <summary>
    /// The callbacks are how the window asks the caller to stop the diagnosis or continue it in the
    /// background.
    /// </summary>
    IWorkbookDiagnosticProgressWindow ShowWorkbookDiagnosticProgress(string workbookName, Action onStopRequested, Action onBackgroundRequested);
    /// <summary>
    /// repairRunner is optional; openRepairFile takes a file path and returns a bool.
    /// </summary>
    IWorkbookDiagnosticReportWindow ShowWorkbookDiagnosticReport(
        TalveVia.Domain.ExcelTools.WorkbookDiagnosticReport report,
        IDisposable? diagnosticSourceOwner,
        ILogService log,
        IExcelFilePicker filePicker,
        Func<string, bool> openRepairFile,
        bool activateOnShow,
        TalveVia.Application.ExcelTools.IWorkbookRepairRunner? repairRunner = null);
    void ShowComAddInManager(TalveVia.Application.AddIns.IComAddInManagementService service);
    UpdateUserChoice ShowUpdateAvailable(UpdateManifest manifest, string currentVersion);
    /// <summary>
    /// Try pattern: installerPath is meaningful only when true is returned.
    /// </summary>
    bool TryDownloadUpdate(UpdateManifest manifest, TalveVia.Application.Updates.UpdateDownloader downloader, out string installerPath);
}

/// <summary>
/// Progress window of a workbook diagnosis that can be brought back to the
/// foreground.
/// </summary>
public interface IWorkbookDiagnosticProgressWindow : IProgressScope
{
    bool TryActivate();
}

public interface IWorkbookDiagnosticReportWindow
{
    event EventHandler? Closed;

    /// <summary>
    /// Shows a newly created window or brings the retained window to the
    /// foreground.
    /// </summary>
    void ShowOrActivate();

    /// <summary>Closes the retained UI during add-in shutdown.</summary>
    void CloseForShutdown();
}
