using System;

namespace TalveVia.Abstractions;

/// <summary>
/// Reports progress of a long-running operation.
/// </summary>
public interface IProgressScope : IDisposable
{
    /// <summary>
    /// Message-only overload for phases without a known total.
    /// </summary>
    void Update(string message);

    /// <summary>
    /// Reports an explicit completed/total range.
    /// </summary>
    void Update(string message, int current, int total);
}
