using System;

namespace TalveVia.Abstractions;

/// <summary>
/// Marshals non-Excel user interactions onto the owning Excel UI thread.
/// </summary>
public interface IExcelUiDispatcher
{
    /// <summary>
    /// Queues the action and returns without waiting for it to run.
    /// </summary>
    void BeginInvoke(Action action);
}
