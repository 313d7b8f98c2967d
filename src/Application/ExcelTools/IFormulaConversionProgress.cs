using System;

namespace TalveVia.Application.ExcelTools;

/// <summary>
/// Application-scoped progress port for formula mutation. It intentionally
/// excludes Excel and Windows types.
/// </summary>
public interface IFormulaConversionProgress : IDisposable
{
    /// <summary>
    /// Cancellation is cooperative: the caller polls this flag.
    /// </summary>
    bool IsCancellationRequested { get; }
    void Report(string phase, int current, int total);
}
