/*
 * Declares the runtime contract behind the add-in: logging, notification, the Excel version, start
 * and shutdown, and the commands the ribbon forwards. It also declares a small logger that records
 * only an operation name and an exception.
 */
using System;
using TalveVia.Abstractions;
using Extensibility;

namespace TalveVia.ComAddIn
{
    internal interface IAddInRuntime : IDisposable
    {
        ILogService LogService { get; }

        IUserNotifier Notifier { get; }

        string ExcelVersion { get; }

        void Start();

        void BeginShutdown();

        void OpenConfigFile();

        void OpenLogFile();

        void ManageComAddIns();

        void CheckForUpdates();

        void ExecuteExcelTool(string commandId);
    }

    internal interface IBootstrapLogger
    {
        void Error(string operation, Exception exception);
    }
}
