/*
 * Tracks the add-in's connection state and owns the single IAddInRuntime that the COM callbacks
 * share. Connect builds the runtime from the two factories and sets the state to Connected.
 * CompleteStartup starts the runtime at most once per connection, called either from Connect or
 * later by the host. BeginShutdown and then Disconnect stop new commands, dispose the runtime and
 * clear the ribbon. Reads and writes of _runtime, _ribbon, _state and _startupCompleted happen
 * under _sync, while calls into the runtime happen outside the lock. ExecuteSafe runs ribbon
 * commands one at a time; failures that occur with no runtime go to the bootstrap logger and
 * notifier.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Threading;
using TalveVia.Abstractions;

namespace TalveVia.ComAddIn
{
    internal sealed class AddInLifecycle
    {
        /// <summary>
        /// Connect calls this with the Excel application object and a dispatcher freshly made by
        /// _dispatcherFactory, so both factories run again on every connect attempt.
        /// </summary>
        private readonly Func<object, IExcelUiDispatcher, IAddInRuntime> _runtimeFactory;
        private readonly Func<IExcelUiDispatcher> _dispatcherFactory;
        private readonly IBootstrapLogger _bootstrapLogger;
        /// <summary>
        /// Shows a message when no runtime notifier exists. ExecuteSafe uses it before a
        /// connection, and a failed Connect uses it to point the user at the bootstrap log.
        /// </summary>
        private readonly Action<string> _bootstrapNotifier;
        /// <summary>
        /// Guards _runtime, _ribbon, _state and _startupCompleted. It is never held while runtime
        /// or ribbon methods run.
        /// </summary>
        private readonly object _sync = new object();
        private IAddInRuntime _runtime;
        private Microsoft.Office.Core.IRibbonUI _ribbon;
        private AddInState _state;
        /// <summary>
        /// Makes Start run at most once per connection. Connect resets it to false and
        /// CompleteStartup sets it under the lock.
        /// </summary>
        private bool _startupCompleted;
        /// <summary>
        /// Holds the exact dispatcher instance that was subscribed, so the unsubscribe removes the
        /// handler from that instance.
        /// </summary>
        private Dispatcher _uiDispatcher;
        private bool _unhandledExceptionLoggingRegistered;
        /// <summary>
        /// Set to 0 when idle and 1 while a ribbon command runs. Only ExecuteSafe changes it,
        /// through Interlocked and Volatile, without taking _sync.
        /// </summary>
        private int _commandGate;

        public AddInLifecycle(
            Func<object, IExcelUiDispatcher, IAddInRuntime> runtimeFactory,
            Func<IExcelUiDispatcher> dispatcherFactory,
            IBootstrapLogger bootstrapLogger,
            Action<string> bootstrapNotifier)
        {
            _runtimeFactory = runtimeFactory ?? throw new ArgumentNullException("runtimeFactory");
            _dispatcherFactory = dispatcherFactory ?? throw new ArgumentNullException("dispatcherFactory");
            _bootstrapLogger = bootstrapLogger ?? throw new ArgumentNullException("bootstrapLogger");
            _bootstrapNotifier = bootstrapNotifier ?? throw new ArgumentNullException("bootstrapNotifier");
        }

        public AddInState State
        {
            get
            {
                lock (_sync)
                {
                    return _state;
                }
            }
        }

        /// <summary>
        /// When startupAlreadyComplete is true, Connect calls CompleteStartup itself instead of
        /// waiting for a later host callback.
        /// </summary>
        public void Connect(object application, bool startupAlreadyComplete, string connectMode = null)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            lock (_sync)
            {
                // Only a new or disconnected instance may connect. A call while Connecting,
                // Connected, Disconnecting or Faulted returns with no effect, so a Faulted
                // instance must go through Disconnect before it can reconnect.
                if (_state != AddInState.NotInitialized && _state != AddInState.Disconnected)
                {
                    return;
                }
                // Set before the lock is released, so a concurrent Connect sees Connecting and
                // backs out while the factories run unlocked.
                _state = AddInState.Connecting;
            }

            IAddInRuntime runtime = null;
            try
            {
                // If either factory throws, runtime is still null, so the catch only marks the
                // state Faulted and reports; it has nothing to dispose.
                runtime = _runtimeFactory(application, _dispatcherFactory());
                lock (_sync)
                {
                    _runtime = runtime;
                    _state = AddInState.Connected;
                    // Reset here so a reconnect after Disconnect starts the new runtime again.
                    _startupCompleted = false;
                }

                // Subscribes on the dispatcher of the thread that runs Connect.
                RegisterUnhandledExceptionLogging();
                stopwatch.Stop();
                runtime.LogService.Info(
                    "COM OnConnection 完成",
                    LifecycleContext("OnConnection", connectMode, stopwatch, runtime.ExcelVersion));
                if (startupAlreadyComplete)
                {
                    CompleteStartup();
                }
            }
            catch (Exception exception)
            {
                // Runs through TryStep so that a failure in Dispose is logged and does not hide
                // the original exception, which is reported below.
                if (runtime != null)
                {
                    TryStep("连接失败后的 Runtime 清理", delegate { runtime.Dispose(); });
                }
                lock (_sync)
                {
                    // ExecuteSafe refuses commands while the state is Faulted. Only Disconnect
                    // moves the state back to one that Connect accepts.
                    _state = AddInState.Faulted;
                }
                // notify is true, so the user also sees the message that points at the bootstrap
                // log.
                ReportBootstrapFailure("COM OnConnection", exception, true);
            }
        }

        public void CompleteStartup()
        {
            IAddInRuntime runtime;
            lock (_sync)
            {
                // Returns if startup already ran or the state is not Connected, for example after
                // a failed Connect or once shutdown has begun. The flag is set inside the lock, so
                // two callers cannot both start the runtime.
                if (_startupCompleted || _state != AddInState.Connected)
                {
                    return;
                }
                _startupCompleted = true;
                runtime = _runtime;
            }

            try
            {
                runtime.Start();
                // Invalidated after Start so the ribbon re-queries once the runtime is ready. If
                // no ribbon is attached yet, this does nothing and AttachRibbon invalidates it
                // later.
                InvalidateRibbon();
            }
            catch (Exception exception)
            {
                runtime.LogService.Error("COM OnStartupComplete 失败", exception);
                runtime.Notifier.Error("插件初始化失败，请查看日志后重试。", "TalveVia Add-in");
                // The runtime stops taking commands but is not disposed here; Disconnect disposes
                // it. The Faulted state makes ExecuteSafe refuse commands.
                runtime.BeginShutdown();
                lock (_sync)
                {
                    _state = AddInState.Faulted;
                }
            }
        }

        public void AddInsUpdated()
        {
            IAddInRuntime runtime = GetRuntime();
            if (runtime != null)
            {
                runtime.LogService.Info("COM OnAddInsUpdate");
            }
        }

        public void BeginShutdown()
        {
            IAddInRuntime runtime;
            lock (_sync)
            {
                // Repeat calls do nothing, including the call Disconnect makes after the host has
                // already called OnBeginShutdown.
                if (_state == AddInState.Disconnecting || _state == AddInState.Disconnected)
                {
                    return;
                }
                // Any other state, including NotInitialized and Faulted, moves to Disconnecting.
                // With no runtime present, only the state changes.
                _state = AddInState.Disconnecting;
                runtime = _runtime;
            }
            if (runtime != null)
            {
                TryStep("停止接收新命令", delegate { runtime.BeginShutdown(); });
            }
        }

        public void Disconnect(string disconnectMode = null)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            // Commands are refused before anything is disposed. If shutdown has already begun,
            // this call returns at once.
            BeginShutdown();
            IAddInRuntime runtime;
            lock (_sync)
            {
                runtime = _runtime;
            }
            if (runtime != null)
            {
                // ElapsedMs here covers only the BeginShutdown step, because the stopwatch is
                // still running.
                runtime.LogService.Info(
                    "COM OnDisconnection 开始",
                    LifecycleContext("OnDisconnection", disconnectMode, stopwatch, runtime.ExcelVersion));
            }

            // Each cleanup step goes through TryStep, so one failing step does not skip the steps
            // after it.
            TryStep("解除未处理异常记录", delegate { UnregisterUnhandledExceptionLogging(); });
            if (runtime != null)
            {
                TryStep("释放 Runtime", delegate { runtime.Dispose(); });
            }
            // References and state are cleared even if an earlier step failed, which lets Connect
            // run again.
            lock (_sync)
            {
                _runtime = null;
                _ribbon = null;
                _state = AddInState.Disconnected;
            }
            stopwatch.Stop();
            // Elapsed time is measured from entry. For example, a disconnect that takes 2.5
            // seconds writes an entry with the elapsed time as the message. The entry goes to the
            // bootstrap log because the runtime has been disposed and cleared by this point.
            if (stopwatch.Elapsed > TimeSpan.FromSeconds(2))
            {
                _bootstrapLogger.Error("COM OnDisconnection 超过 2 秒门限", new TimeoutException(stopwatch.Elapsed.ToString()));
            }
        }

        /// <summary>
        /// Stores the ribbon for later invalidation, then invalidates at once so the controls
        /// refresh if the runtime has already started.
        /// </summary>
        public void AttachRibbon(Microsoft.Office.Core.IRibbonUI ribbon)
        {
            lock (_sync)
            {
                _ribbon = ribbon;
            }
            InvalidateRibbon();
        }

        public void ExecuteSafe(string commandId, Action<IAddInRuntime> command)
        {
            // A null command is ignored without any message.
            if (command == null)
            {
                return;
            }
            IAddInRuntime runtime = GetRuntime();
            // Needs both a runtime and the Connected state. Connecting, Faulted and Disconnecting
            // all get the bootstrap notifier's message instead.
            if (runtime == null || State != AddInState.Connected)
            {
                _bootstrapNotifier("插件尚未初始化完成，请稍后重试。");
                return;
            }
            // Only the caller that swaps the gate from 0 to 1 proceeds. An overlapping caller gets
            // a warning and returns without touching the gate.
            if (Interlocked.CompareExchange(ref _commandGate, 1, 0) != 0)
            {
                runtime.Notifier.Warn("另一项 TalveVia 操作正在执行，请稍后重试。", "警告");
                return;
            }

            Stopwatch stopwatch = Stopwatch.StartNew();
            // A new 32-hex-digit id ("N" format) links the start, error and end log entries of
            // this one run.
            string correlationId = Guid.NewGuid().ToString("N");
            string outcome = "Success";
            try
            {
                runtime.LogService.Info("Ribbon 命令开始", CommandContext(commandId, correlationId, "Started", stopwatch, runtime.ExcelVersion));
                command(runtime);
            }
            catch (TalveVia.Domain.Common.UserFacingException userException)
            {
                // UserFacingException marks an expected failure. It is logged as a warning and its
                // own message is shown to the user.
                outcome = "UserError";
                runtime.LogService.Warn("用户可见异常: " + userException.Message, CommandContext(commandId, correlationId, outcome, stopwatch, runtime.ExcelVersion));
                runtime.Notifier.Warn(userException.Message, "警告");
            }
            catch (Exception exception)
            {
                // Any other exception is logged with its details, and the user sees only a generic
                // failure message.
                outcome = "UnhandledError";
                runtime.LogService.Error("Ribbon 命令发生未处理异常", exception, CommandContext(commandId, correlationId, outcome, stopwatch, runtime.ExcelVersion));
                runtime.Notifier.Error("操作失败，请查看日志后重试。", "错误");
            }
            finally
            {
                stopwatch.Stop();
                // The end entry has its own try, so a logging failure goes to the bootstrap log
                // instead of escaping. The inner finally reopens the gate even then; without it,
                // every later command would be refused.
                try
                {
                    runtime.LogService.Info("Ribbon 命令结束", CommandContext(commandId, correlationId, outcome, stopwatch, runtime.ExcelVersion));
                }
                catch (Exception exception)
                {
                    _bootstrapLogger.Error("Ribbon 命令结束日志写入失败", exception);
                }
                finally
                {
                    Volatile.Write(ref _commandGate, 0);
                }
            }
        }

        /// <summary>
        /// Receives exceptions caught at the COM boundary. It uses the runtime log when a runtime
        /// exists, otherwise the bootstrap log with notify false, so no message box appears.
        /// </summary>
        public void BoundaryFailure(string operation, Exception exception)
        {
            IAddInRuntime runtime = GetRuntime();
            if (runtime != null)
            {
                runtime.LogService.Error(operation + " 越过 COM 边界前已拦截", exception);
            }
            else
            {
                ReportBootstrapFailure(operation, exception, false);
            }
        }

        private IAddInRuntime GetRuntime()
        {
            lock (_sync)
            {
                return _runtime;
            }
        }

        private void RegisterUnhandledExceptionLogging()
        {
            // Disconnect clears this flag, so each connection subscribes exactly once.
            if (_unhandledExceptionLoggingRegistered)
            {
                return;
            }
            _uiDispatcher = Dispatcher.CurrentDispatcher;
            _uiDispatcher.UnhandledException += UiDispatcher_UnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            _unhandledExceptionLoggingRegistered = true;
        }

        private void UnregisterUnhandledExceptionLogging()
        {
            if (!_unhandledExceptionLoggingRegistered)
            {
                return;
            }
            if (_uiDispatcher != null)
            {
                _uiDispatcher.UnhandledException -= UiDispatcher_UnhandledException;
                _uiDispatcher = null;
            }
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
            _unhandledExceptionLoggingRegistered = false;
        }

        private void UiDispatcher_UnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            BoundaryFailure("WPF UI 线程未处理异常", e.Exception);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject may be something other than an Exception. It is wrapped, with its
            // string form, so BoundaryFailure always receives an Exception.
            Exception exception = e.ExceptionObject as Exception ?? new Exception("CLR 未处理异常对象: " + Convert.ToString(e.ExceptionObject));
            BoundaryFailure(e.IsTerminating ? "CLR 终止性未处理异常" : "CLR 未处理异常", exception);
        }

        private void InvalidateRibbon()
        {
            // The reference is copied under the lock, and the COM call is made outside it.
            Microsoft.Office.Core.IRibbonUI ribbon;
            lock (_sync)
            {
                ribbon = _ribbon;
            }
            if (ribbon == null)
            {
                return;
            }
            try
            {
                ribbon.Invalidate();
            }
            catch (Exception exception)
            {
                // An exception from Invalidate is logged and not rethrown, so neither
                // CompleteStartup nor AttachRibbon fails because of it.
                BoundaryFailure("Ribbon Invalidate", exception);
            }
        }

        /// <summary>
        /// Runs one cleanup step and sends any exception to BoundaryFailure, so the caller can go
        /// on to its next step.
        /// </summary>
        private void TryStep(string operation, Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                BoundaryFailure(operation, exception);
            }
        }

        private void ReportBootstrapFailure(string operation, Exception exception, bool notify)
        {
            _bootstrapLogger.Error(operation, exception);
            if (notify)
            {
                _bootstrapNotifier("插件初始化失败，请查看临时目录 TalveVia\\bootstrap.log。");
            }
        }

        /// <summary>
        /// ElapsedMs is read when this is called. Connect stops the stopwatch first, so its value
        /// is the whole connect time.
        /// </summary>
        private static IDictionary<string, object> LifecycleContext(string callback, string mode, Stopwatch stopwatch, string excelVersion)
        {
            return RuntimeContext(excelVersion, new Dictionary<string, object>
            {
                { "Callback", callback ?? string.Empty },
                { "CallbackMode", mode ?? string.Empty },
                { "ElapsedMs", stopwatch.ElapsedMilliseconds }
            });
        }

        /// <summary>
        /// In ExecuteSafe the Started entry carries an ElapsedMs near zero, and the final entry
        /// carries the full time after Stop.
        /// </summary>
        private static IDictionary<string, object> CommandContext(string commandId, string correlationId, string outcome, Stopwatch stopwatch, string excelVersion)
        {
            return RuntimeContext(excelVersion, new Dictionary<string, object>
            {
                { "CommandId", commandId ?? string.Empty },
                { "CorrelationId", correlationId ?? string.Empty },
                { "Outcome", outcome ?? string.Empty },
                { "ElapsedMs", stopwatch.ElapsedMilliseconds }
            });
        }

        /// <summary>
        /// Prefers the assembly file's FileVersion. If reading it fails or it is blank, falls back
        /// to the assembly version. This runs again on every log context built.
        /// </summary>
        private static string ProductVersionText()
        {
            try
            {
                string fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(
                    typeof(AddInLifecycle).Assembly.Location).FileVersion;
                if (!string.IsNullOrWhiteSpace(fileVersion))
                {
                    return fileVersion;
                }
            }
            catch
            {
            }
            return typeof(AddInLifecycle).Assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// Fills the given dictionary in place and returns it. These keys overwrite any entries of
        /// the same name already there.
        /// </summary>
        private static IDictionary<string, object> RuntimeContext(string excelVersion, IDictionary<string, object> context)
        {
            context["ProductVersion"] = ProductVersionText();
            context["ProgId"] = "TalveVia.ExcelAddIn";
            context["Clsid"] = "67035DCF-3A3C-486D-BE81-2EDA5A8FC7CB";
            context["ExcelVersion"] = excelVersion ?? string.Empty;
            context["ProcessId"] = System.Diagnostics.Process.GetCurrentProcess().Id;
            context["ThreadId"] = Thread.CurrentThread.ManagedThreadId;
            context["ApartmentState"] = Thread.CurrentThread.GetApartmentState().ToString();
            context["ClrVersion"] = Environment.Version.ToString();
            context["WindowsVersion"] = Environment.OSVersion.VersionString;
            context["Is64BitProcess"] = Environment.Is64BitProcess;
            return context;
        }
    }
}
