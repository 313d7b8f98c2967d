/*
 * Puts an Excel application into a quiet batch mode for a while and puts it back on Dispose. Enter
 * records the calculation mode, screen updating and event handling, plus display alerts and the
 * status bar when asked. It then turns off events, screen updating and automatic calculation, and
 * also display alerts if those were recorded. Callers hold the scope in a using block around their
 * Excel work. Dispose writes each recorded value back and logs any write that fails instead of
 * throwing, so the remaining writes are still attempted.
 */
namespace TalveVia.Infrastructure.Excel;

using System;
using TalveVia.Abstractions;
using Microsoft.Office.Interop.Excel;

internal sealed class ExcelApplicationStateScope : IDisposable
{
    private readonly Application _application;
    private readonly ILogService _logService;
    private readonly XlCalculation _calculation;
    private readonly bool _screenUpdating;
    private readonly bool _enableEvents;
    /// <summary>
    /// Null when it was not requested or when reading it failed; in either case DisplayAlerts is
    /// neither changed nor restored.
    /// </summary>
    private readonly bool? _displayAlerts;
    private readonly object _statusBar;
    private bool _disposed;

    private ExcelApplicationStateScope(
        Application application,
        ILogService logService,
        bool captureDisplayAlerts,
        bool captureStatusBar)
    {
        _application = application ?? throw new ArgumentNullException(nameof(application));
        _logService = logService ?? throw new ArgumentNullException(nameof(logService));
        // These reads run before the try, so a failure here throws before Excel has been changed.
        _calculation = application.Calculation;
        _screenUpdating = application.ScreenUpdating;
        _enableEvents = application.EnableEvents;
        _displayAlerts = captureDisplayAlerts ? ReadDisplayAlerts() : null;
        _statusBar = captureStatusBar ? ReadStatusBar() : null;

        try
        {
            application.EnableEvents = false;
            application.ScreenUpdating = false;
            application.Calculation = XlCalculation.xlCalculationManual;
            if (_displayAlerts.HasValue)
                application.DisplayAlerts = false;
        }
        catch
        {
            // Restores everything recorded, including values not yet changed, and then rethrows,
            // so a partial switch is rolled back before the error reaches the caller.
            Dispose();
            throw;
        }
    }

    private bool? ReadDisplayAlerts()
    {
        try { return _application.DisplayAlerts; }
        catch { return null; }
    }

    private object ReadStatusBar()
    {
        try { return _application.StatusBar; }
        catch { return null; }
    }

    public static ExcelApplicationStateScope Enter(
        Application application,
        ILogService logService,
        bool captureDisplayAlerts = false,
        bool captureStatusBar = false)
    {
        return new ExcelApplicationStateScope(
            application,
            logService,
            captureDisplayAlerts,
            captureStatusBar);
    }

    public void Dispose()
    {
        // The flag is set before restoring, so any later call does nothing.
        if (_disposed) return;
        _disposed = true;
        if (_displayAlerts.HasValue)
            Restore(nameof(Application.DisplayAlerts), () => _application.DisplayAlerts = _displayAlerts.Value);
        Restore(nameof(Application.Calculation), () => _application.Calculation = _calculation);
        Restore(nameof(Application.EnableEvents), () => _application.EnableEvents = _enableEvents);
        Restore(nameof(Application.ScreenUpdating), () => _application.ScreenUpdating = _screenUpdating);
        // Null when it was not requested or could not be read, and then the status bar is left as
        // it is.
        if (_statusBar != null)
            Restore(nameof(Application.StatusBar), () => _application.StatusBar = _statusBar);
    }

    private void Restore(string stateName, Action restore)
    {
        try
        {
            restore();
        }
        catch (Exception error)
        {
            _logService.Error("恢复 Excel 状态失败：" + stateName, error);
        }
    }
}
