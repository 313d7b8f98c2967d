/*
 * Drives the COM entry point by method name through reflection, the way Excel calls it, and checks
 * the lifecycle object behind it. The first test connects to an Excel Application that has a
 * one-sheet workbook. It then reads the ribbon XML, checks the routed button ids, loads the
 * ribbon, fires one button's onAction callback and shuts the add-in down. The other two tests
 * build AddInLifecycle directly from a runtime factory, a bootstrap logger and a message sink.
 * They check refusals, single creation, the one-command-at-a-time gate and the faulted state.
 * RibbonObjectProxy supplies the Office ribbon interfaces and answers only the Id getter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Xml.Linq;
using TalveVia.Abstractions;
using TalveVia.ComAddIn;
using TalveVia.Domain.Common;
using TalveVia.Infrastructure.Paths;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace TalveVia.Tests
{
    /// <summary>The add-in's start, driven by name as Excel drives it, over the Excel stand-in.</summary>
    [Collection("AppData")]
    public sealed class AddInStartTests
    {
        /// <summary>
        /// The interop enums and the Office ribbon interfaces are looked up by name in this
        /// assembly, so the arguments passed match the parameter types of the add-in's own methods.
        /// </summary>
        private static readonly Assembly AddIn = typeof(ComEntryPoint).Assembly;

        [Fact]
        public void ExcelStartsTheAddInLoadsItsRibbonClicksAButtonAndShutsItDown()
        {
            var excel = new Excel.Application();
            var book = excel.Workbooks.Add();
            book.Worksheets[1].Name = "Data";
            Array custom = new object[0];
            // Created from its full type name rather than with new; it is still cast to
            // ComEntryPoint further down so that State can be read.
            object addIn = Activator.CreateInstance(AddIn.GetType("TalveVia.ComAddIn.ComEntryPoint"));

            // The connect mode is boxed as the add-in's own ext_ConnectMode (value 1) because
            // InvokeMember matches argument types. The add-in object itself is passed as the
            // instance argument, and custom is an empty array.
            Call(addIn, "OnConnection", excel, Enum.ToObject(AddIn.GetType("Extensibility.ext_ConnectMode"), 1), addIn, custom);
            Call(addIn, "OnStartupComplete", custom);
            Assert.Equal(AddInState.Connected, ((ComEntryPoint)addIn).State);
            // Connecting is expected to have created the log file at the path PathProvider
            // computes.
            Assert.True(File.Exists(new PathProvider().LogFilePath));

            // GetCustomUI is asked for the workbook ribbon and must return well-formed XML,
            // otherwise XDocument.Parse throws.
            var ribbon = XDocument.Parse((string)Call(addIn, "GetCustomUI", "Microsoft.Excel.Workbook"));
            var routed = new[]
            {
                "btnOpenConf", "btnOpenLogFile", "btnManageComAddIns", "btnCheckForUpdates", "btnFormulaAbsolute", "btnFormulaRelative",
                "btnFormulaAbsRowRelCol", "btnFormulaRelRowAbsCol", "btnMergeBooks", "btnFormulaWrapper", "btnListWorksheetNames", "btnInspectHiddenContent"
            };
            // Assert.Subset takes the ribbon's ids as the superset. Every routed id must therefore
            // appear in the XML, while extra ids in the XML are allowed.
            Assert.Subset(new HashSet<string>(ribbon.Descendants().Select(e => (string)e.Attribute("id")).Where(id => id != null)), new HashSet<string>(routed));
            // The ribbon UI proxy has no control id, so every call made on it returns null.
            Call(addIn, "Ribbon_Load", Proxy("Microsoft.Office.Core.IRibbonUI", null));

            // The callback name is read from the button's onAction attribute, so the test follows
            // whatever method the XML routes to. Single fails if the id is absent or appears
            // twice.
            string onAction = (string)ribbon.Descendants().Single(e => (string)e.Attribute("id") == "btnListWorksheetNames").Attribute("onAction");
            // The control proxy answers get_Id with the button id, which is how the shared
            // callback tells which button was clicked.
            Call(addIn, onAction, Proxy("Microsoft.Office.Core.IRibbonControl", "btnListWorksheetNames"));
            // Listing sheet names opens a second workbook, which becomes active. Its B2 holds the
            // first sheet's name, Data.
            Assert.Equal(2, excel.Workbooks.Count);
            Assert.Equal("Data", Convert.ToString(excel.ActiveWorkbook.Worksheets[1].Range["B2"].Value2));

            // Shutdown follows Excel's order: OnBeginShutdown first, then OnDisconnection with
            // disconnect mode value 0, after which State must read Disconnected.
            Call(addIn, "OnBeginShutdown", custom);
            Call(addIn, "OnDisconnection", Enum.ToObject(AddIn.GetType("Extensibility.ext_DisconnectMode"), 0), custom);
            Assert.Equal(AddInState.Disconnected, ((ComEntryPoint)addIn).State);
        }

        [Fact]
        public void LifecycleRefusesCommandsOutsideAConnectionAndWhileAnotherRuns()
        {
            var refusals = new List<string>();
            var runtime = new FakeRuntime();
            int created = 0;
            // The factory counts its calls and always hands back the same runtime, and the second
            // delegate returns null. Any message the lifecycle sends to its last delegate lands in
            // refusals.
            var lifecycle = new AddInLifecycle((app, dispatcher) => { created++; return runtime; }, () => null, new FakeBootstrapLogger(), refusals.Add);

            // Before Connect there is no runtime, so the command is refused through the last
            // delegate and never reaches ExecuteExcelTool.
            lifecycle.ExecuteSafe("btnListWorksheetNames", r => r.ExecuteExcelTool("btnListWorksheetNames"));
            Assert.Single(refusals);

            // A second Connect while already connected must neither build nor start another
            // runtime, so created stays 1 and Start runs once.
            lifecycle.Connect(new object(), true);
            lifecycle.Connect(new object(), true);
            Assert.Equal(1, created);
            Assert.Equal(AddInState.Connected, lifecycle.State);
            Assert.Equal(1, runtime.Started);

            // FakeRuntime throws UserFacingException for this id. The lifecycle is expected to
            // turn it into a Warn on the runtime's notifier instead of letting it escape.
            lifecycle.ExecuteSafe("btnUnknown", r => r.ExecuteExcelTool("btnUnknown"));
            // A command started inside another command's action hits the busy warning.
            // btnFormulaWrapper therefore never runs, and since the outer action does nothing
            // else, Executed stays empty.
            lifecycle.ExecuteSafe("btnMergeBooks", r => lifecycle.ExecuteSafe("btnFormulaWrapper", inner => inner.ExecuteExcelTool("btnFormulaWrapper")));
            Assert.Equal(new[] { "Warn:未知的 Excel 工具命令: btnUnknown", "Warn:另一项 TalveVia 操作正在执行，请稍后重试。" }, runtime.Messages);
            Assert.Empty(runtime.Executed);

            // Disconnect must dispose the runtime. The command sent afterwards is refused again,
            // which makes two refusals in total.
            lifecycle.Disconnect();
            Assert.True(runtime.Disposed);
            lifecycle.ExecuteSafe("btnListWorksheetNames", r => r.ExecuteExcelTool("btnListWorksheetNames"));
            Assert.Equal(2, refusals.Count);
            Assert.Empty(runtime.Executed);

            // A failing end-of-command log write still reopens the gate for the next command.
            var failingLog = new FakeRuntime { FailingLogEntry = "Ribbon 命令结束" };
            var bootstrap = new FakeBootstrapLogger();
            // FailingLogEntry makes the runtime's log Info throw IOException only for that exact
            // message, so only the end-of-command log write fails.
            var second = new AddInLifecycle((app, dispatcher) => failingLog, () => null, bootstrap, refusals.Add);
            second.Connect(new object(), true);
            second.ExecuteSafe("btnListWorksheetNames", r => r.ExecuteExcelTool("btnListWorksheetNames"));
            second.ExecuteSafe("btnListWorksheetNames", r => r.ExecuteExcelTool("btnListWorksheetNames"));
            // Both commands ran, which shows the gate reopened after the first. The test expects
            // one bootstrap entry for each failed log write.
            Assert.Equal(2, failingLog.Executed.Count);
            Assert.Equal(2, bootstrap.Entries.Count);
        }

        [Fact]
        public void AFailingRuntimeFactoryLeavesTheAddInFaultedAndWritesTheBootstrapLog()
        {
            var bootstrap = new FakeBootstrapLogger();
            var shown = new List<string>();
            // The factory throws, so Connect must catch the exception rather than let it reach the
            // caller.
            var lifecycle = new AddInLifecycle((app, dispatcher) => { throw new InvalidOperationException("boom"); }, () => null, bootstrap, shown.Add);

            lifecycle.Connect(new object(), false);

            // Three outcomes are expected: the Faulted state, the exception text in the bootstrap
            // log, and exactly one message shown to the user.
            Assert.Equal(AddInState.Faulted, lifecycle.State);
            Assert.Contains(bootstrap.Entries, entry => entry.Contains("boom"));
            Assert.Single(shown);
        }

        /// <summary>
        /// Late-bound call of a public instance method by name; InvokeMember picks the overload
        /// from the runtime argument types, and an exception thrown by the target comes back
        /// wrapped in TargetInvocationException.
        /// </summary>
        private static object Call(object target, string name, params object[] arguments)
        {
            return target.GetType().InvokeMember(name, BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, null, target, arguments);
        }

        private static object Proxy(string interfaceName, string controlId)
        {
            // Builds a transparent proxy that implements the named interface from the add-in
            // assembly; controlId is what its Id property returns.
            return new RibbonObjectProxy(AddIn.GetType(interfaceName), controlId).GetTransparentProxy();
        }

        /// <summary>
        /// A RealProxy implements an interface without any class behind it: every member call on
        /// the transparent proxy arrives in Invoke as a message.
        /// </summary>
        private sealed class RibbonObjectProxy : RealProxy
        {
            private readonly string _controlId;

            public RibbonObjectProxy(Type interfaceType, string controlId)
                : base(interfaceType)
            {
                _controlId = controlId;
            }

            public override IMessage Invoke(IMessage message)
            {
                var call = (IMethodCallMessage)message;
                // Only the Id getter has an answer; every other method or property returns null,
                // and the ReturnMessage carries no out arguments.
                return new ReturnMessage(call.MethodName == "get_Id" ? _controlId : null, null, 0, call.LogicalCallContext, call);
            }
        }

        private sealed class FakeBootstrapLogger : IBootstrapLogger
        {
            public List<string> Entries { get; } = new List<string>();

            /// <summary>
            /// Each entry is the operation, a bar, then the exception message; the faulted-start
            /// test searches these entries for the exception text.
            /// </summary>
            public void Error(string operation, Exception exception) => Entries.Add(operation + " | " + exception.Message);
        }

        /// <summary>A runtime whose tools only record; an unknown id is refused as the real runtime refuses it.</summary>
        private sealed class FakeRuntime : IAddInRuntime, IUserNotifier, ILogService
        {
            /// <summary>
            /// Notifier calls in call order, each prefixed with its level, for example "Warn:".
            /// </summary>
            public List<string> Messages { get; } = new List<string>();
            /// <summary>
            /// Ids that ExecuteExcelTool accepted; refused and unknown ids never appear here.
            /// </summary>
            public List<string> Executed { get; } = new List<string>();
            public int Started { get; private set; }
            public bool Disposed { get; private set; }
            /// <summary>
            /// The runtime serves as its own log service and notifier, so the lifecycle's log
            /// writes and user messages all land on this object.
            /// </summary>
            public ILogService LogService => this;
            public IUserNotifier Notifier => this;
            public string ExcelVersion => "16.0";
            public void Start() => Started++;
            public void BeginShutdown() { }
            public void OpenConfigFile() { }
            public void OpenLogFile() { }
            public void ManageComAddIns() { }
            public void CheckForUpdates() { }

            public void ExecuteExcelTool(string commandId)
            {
                if (commandId == "btnUnknown")
                {
                    throw new UserFacingException("未知的 Excel 工具命令: " + commandId);
                }
                Executed.Add(commandId);
            }

            public void Dispose() => Disposed = true;
            public void Info(string message, string title = "提示") => Messages.Add("Info:" + message);
            public void Warn(string message, string title = "警告") => Messages.Add("Warn:" + message);
            public void Error(string message, string title = "错误") => Messages.Add("Error:" + message);
            public string FailingLogEntry { get; set; }
            /// <summary>
            /// Throws only when the message equals FailingLogEntry; while that property is null, no
            /// non-null message matches and every write succeeds.
            /// </summary>
            public void Info(string message, IDictionary<string, object> context = null)
            {
                if (message == FailingLogEntry)
                {
                    throw new IOException("磁盘已满");
                }
            }
            public void Warn(string message, IDictionary<string, object> context = null) { }
            public void Error(string message, Exception exception = null, IDictionary<string, object> context = null) { }
        }
    }
}
