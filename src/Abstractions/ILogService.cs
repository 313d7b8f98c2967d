/*
 * Logging contract with info, warning and error levels. Each level takes an optional key-value
 * context, errors also take an exception, and the service is disposable.
 */
using System;
using System.Collections.Generic;

namespace TalveVia.Abstractions;

public interface ILogService : IDisposable
{
    void Info(string message, IDictionary<string, object>? context = null);
    void Warn(string message, IDictionary<string, object>? context = null);
    void Error(string message, Exception? exception = null, IDictionary<string, object>? context = null);
}
