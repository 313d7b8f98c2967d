/*
 * Runs the update check end to end with real services against a local server. An HttpListener on a
 * free loopback port serves whatever bytes _files holds for the requested path. Run wires an
 * UpdateCoordinator to test doubles for the dispatcher, the dialog and the notifier. Each test
 * puts a manifest, and sometimes an installer, into _files, runs one manual check with a scripted
 * user answer, and then checks the recorded messages, what the dialog saw of the offer and the
 * download, and the files left on disk. Manifest hashes the installer bytes it is given, so a test
 * can make the served file match or not match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TalveVia.Abstractions;
using TalveVia.Application.AddIns;
using TalveVia.Application.ExcelTools;
using TalveVia.Application.Settings;
using TalveVia.Application.Updates;
using TalveVia.Domain.ExcelTools;
using TalveVia.Domain.Updates;
using TalveVia.Infrastructure.Config;
using TalveVia.Infrastructure.Logging;
using TalveVia.Infrastructure.Paths;
using Xunit;

namespace TalveVia.Tests
{
    /// <summary>
    /// The update flow as RuntimeCompositionRoot joins it, with the manifest served by an
    /// HttpListener on 127.0.0.1 instead of the production address.
    /// </summary>
    [Collection("AppData")]
    public sealed class UpdateTests : IDisposable
    {
        private static readonly Version CurrentVersion = new Version(1, 0, 0, 0);
        /// <summary>
        /// Keyed by the request path without its leading slash, such as "latest.json" or the
        /// installer name; the test thread writes it and the server thread reads it.
        /// </summary>
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _baseUrl;
        private readonly PathProvider _paths = new PathProvider();
        private readonly SerilogLogService _log;
        /// <summary>
        /// A unique name for each test instance; Dispose deletes the file with this name from the
        /// download directory.
        /// </summary>
        private readonly string _installerName = "TalveVia-Setup-" + Guid.NewGuid().ToString("N") + ".exe";

        public UpdateTests(AppDataFolder folder)
        {
            // Binding port 0 lets the OS choose a free port; the probe is stopped so the
            // HttpListener can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // HttpListener prefixes must end with a slash.
            _baseUrl = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(_baseUrl);
            _listener.Start();
            // Serve blocks in GetContext, so it runs on a pool thread for as long as the listener
            // is open.
            Task.Run(() => Serve());
            // Without a config file no check time is stored, so each test starts with an automatic
            // check due.
            File.Delete(_paths.ConfigFilePath);
            _log = new SerilogLogService(_paths);
        }

        public void Dispose()
        {
            // Closing the listener makes the pending GetContext throw, and that ends Serve.
            _listener.Close();
            _log.Dispose();
            File.Delete(Path.Combine(_paths.UpdateDownloadDirectoryPath, _installerName));
        }

        [Fact]
        public void UpToDateManifestIsReportedAndThrottlesTheNextAutomaticCheck()
        {
            // No check has been recorded yet, so a 24-hour interval allows an automatic check.
            Assert.True(NewUpdateService().ShouldAutoCheck(TimeSpan.FromHours(24)));
            // The version equals CurrentVersion, so the installer is never fetched and its empty
            // hash input does not matter.
            _files["latest.json"] = Manifest("1.0.0.0", new byte[0]);

            var run = Run(UpdateUserChoice.Later);

            // An up-to-date manual check gives exactly one Info message and never calls
            // ShowUpdateAvailable.
            Assert.Equal(new[] { "Info:当前已是最新版本 1.0.0.0。" }, run.Notifier.Messages);
            Assert.Null(run.Dialog.OfferedVersion);
            // The check time went through the config file: a fresh store reads it back.
            Assert.False(NewUpdateService().ShouldAutoCheck(TimeSpan.FromHours(24)));
            // A one-tick interval has already passed since the stored time, so the same stored
            // value allows a check again.
            Assert.True(NewUpdateService().ShouldAutoCheck(TimeSpan.FromTicks(1)));
        }

        [Fact]
        public void NewerVersionIsDownloadedVerifiedAndHandedToTheInstaller()
        {
            byte[] installer = Encoding.ASCII.GetBytes("installer bytes");
            // Served under the same name that the manifest URL points at.
            _files[_installerName] = installer;
            _files["latest.json"] = Manifest("1.2.0.0", installer);

            var run = Run(UpdateUserChoice.Update);

            Assert.Equal("1.2.0.0", run.Dialog.OfferedVersion);
            Assert.Equal(UpdateDownloadKind.Succeeded, run.Dialog.Download.Kind);
            // The file on disk has exactly the bytes the server sent.
            Assert.Equal(installer, File.ReadAllBytes(run.Dialog.Download.InstallerPath));
            Assert.True(run.Dialog.Confirmed);
            // Mono has no elevation or shell association for an .exe here, so the launcher reports
            // its own start failure; a missing file would give another message.
            Assert.Equal(new[] { "Warn:无法启动更新安装程序，请稍后手动运行下载的安装包。" }, run.Notifier.Messages);
        }

        [Fact]
        public void HashMismatchIsRefusedAndTheFileRemoved()
        {
            // The served bytes differ from the bytes the manifest was hashed from, so the SHA-256
            // comparison fails.
            _files[_installerName] = Encoding.ASCII.GetBytes("tampered bytes");
            _files["latest.json"] = Manifest("1.2.0.0", Encoding.ASCII.GetBytes("installer bytes"));

            var run = Run(UpdateUserChoice.Update);

            Assert.Equal(UpdateDownloadKind.Failed, run.Dialog.Download.Kind);
            Assert.Equal("安装包校验失败（SHA-256 不匹配），已中止安装。", run.Dialog.Download.Message);
            // The failed download leaves no installer file behind.
            Assert.False(File.Exists(Path.Combine(_paths.UpdateDownloadDirectoryPath, _installerName)));
            Assert.False(run.Dialog.Confirmed);
            // The failure reaches the user only through the download outcome the dialog received;
            // the notifier records nothing.
            Assert.Empty(run.Notifier.Messages);
        }

        [Fact]
        public void InvalidManifestIsReported()
        {
            // A manifest with only a two-part version and no url or sha256.
            _files["latest.json"] = Encoding.UTF8.GetBytes("{\"version\":\"1.2\"}");

            var run = Run(UpdateUserChoice.Update);

            Assert.Equal(new[] { "Warn:更新清单无效。" }, run.Notifier.Messages);
            Assert.Null(run.Dialog.OfferedVersion);
            // A rejected manifest stores no check time, so an automatic check is still due.
            Assert.True(NewUpdateService().ShouldAutoCheck(TimeSpan.FromHours(24)));

            // The installer must come over http(s), not from a file path.
            _files["latest.json"] = Encoding.UTF8.GetBytes("{\"version\":\"1.2.0.0\",\"url\":\"file:///tmp/setup.exe\",\"sha256\":\"" + new string('0', 64) + "\"}");
            Assert.Equal(new[] { "Warn:更新清单无效。" }, Run(UpdateUserChoice.Update).Notifier.Messages);
        }

        private byte[] Manifest(string version, byte[] installer)
        {
            string sha256;
            using (var sha = SHA256.Create())
            {
                // BitConverter gives uppercase pairs with dashes ("AB-CD-..."); removing the
                // dashes and lowercasing leaves 64 hex characters.
                sha256 = BitConverter.ToString(sha.ComputeHash(installer)).Replace("-", string.Empty).ToLowerInvariant();
            }
            // The url points at the local listener and the installer name, so a download goes
            // through Serve.
            return Encoding.UTF8.GetBytes("{\"version\":\"" + version + "\",\"url\":\"" + _baseUrl + _installerName
                + "\",\"sha256\":\"" + sha256 + "\",\"releaseNotes\":\"修复\"}");
        }

        /// <summary>
        /// Each call reads the config file through a new store, so it sees only what has been
        /// persisted.
        /// </summary>
        private UpdateService NewUpdateService()
        {
            var settings = new SettingsService(new XmlConfigStore(_paths, _log), _paths, _log);
            return new UpdateService(_log, _baseUrl + "latest.json", CurrentVersion, settings);
        }

        /// <summary>Runs one manual check (the ribbon button) and waits for its UI step.</summary>
        private RunResult Run(UpdateUserChoice choice)
        {
            var result = new RunResult(choice);
            var coordinator = new UpdateCoordinator(
                result.Dispatcher,
                result.Dialog,
                result.Notifier,
                _log,
                NewUpdateService(),
                new UpdateDownloader(_log, _paths.UpdateDownloadDirectoryPath, TimeSpan.FromSeconds(30)),
                new UpdateInstallerLauncher(_log),
                TimeSpan.FromHours(24),
                TimeSpan.FromSeconds(20));
            using (coordinator)
            {
                // The check posts its UI step through the dispatcher; waiting on Done for up to 30
                // seconds makes the asserts run after that step, and the coordinator is disposed
                // only after the wait.
                coordinator.CheckForUpdates();
                Assert.True(result.Dispatcher.Done.Wait(TimeSpan.FromSeconds(30)));
            }
            return result;
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                byte[] body;
                // TryGetValue leaves body null for an unknown path, which gives a 404 with an
                // empty body.
                context.Response.StatusCode = _files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out body) ? 200 : 404;
                context.Response.OutputStream.Write(body ?? new byte[0], 0, body?.Length ?? 0);
                // Closing the response sends it and ends this request, so the loop can take the
                // next one.
                context.Response.Close();
            }
        }

        private sealed class RunResult
        {
            public RunResult(UpdateUserChoice choice)
            {
                Dialog = new AnsweringDialog(choice);
            }

            public InlineDispatcher Dispatcher { get; } = new InlineDispatcher();
            public AnsweringDialog Dialog { get; }
            public RecordingNotifier Notifier { get; } = new RecordingNotifier();
        }

        /// <summary>Runs the UI step on the calling thread and signals when it has finished.</summary>
        private sealed class InlineDispatcher : IExcelUiDispatcher
        {
            public ManualResetEventSlim Done { get; } = new ManualResetEventSlim();

            /// <summary>
            /// The action runs at once on the calling thread; if it throws, Done is never set and
            /// Run's wait fails after 30 seconds.
            /// </summary>
            public void BeginInvoke(Action action)
            {
                action();
                Done.Set();
            }
        }

        private sealed class RecordingNotifier : IUserNotifier
        {
            public List<string> Messages { get; } = new List<string>();

            public void Info(string message, string title = "提示") => Messages.Add("Info:" + message);

            public void Warn(string message, string title = "警告") => Messages.Add("Warn:" + message);

            public void Error(string message, string title = "错误") => Messages.Add("Error:" + message);
        }

        /// <summary>Answers the update prompts as the user would; the download runs as the window runs it.</summary>
        private sealed class AnsweringDialog : IWindowDialogService
        {
            private readonly UpdateUserChoice _choice;

            public AnsweringDialog(UpdateUserChoice choice)
            {
                _choice = choice;
            }

            public string OfferedVersion { get; private set; }

            public UpdateDownloadOutcome Download { get; private set; }

            public bool Confirmed { get; private set; }

            /// <summary>
            /// OfferedVersion stays null unless an update is offered, and the tests use that to
            /// tell whether an offer was made.
            /// </summary>
            public UpdateUserChoice ShowUpdateAvailable(UpdateManifest manifest, string currentVersion)
            {
                OfferedVersion = manifest.VersionText;
                return _choice;
            }

            public bool TryDownloadUpdate(UpdateManifest manifest, UpdateDownloader downloader, out string installerPath)
            {
                // With no progress reporter and no cancellation the download runs to completion on
                // the calling thread.
                Download = downloader.DownloadAndVerify(manifest, null, CancellationToken.None);
                installerPath = Download.InstallerPath;
                return Download.Kind == UpdateDownloadKind.Succeeded;
            }

            /// <summary>
            /// Records that the install confirmation was asked, and always agrees.
            /// </summary>
            public bool ConfirmOperation(string title, string message, string caption = null)
            {
                Confirmed = true;
                return true;
            }

            /// <summary>
            /// The update flow does not use these members; throwing makes any unexpected call fail
            /// the test.
            /// </summary>
            public bool TryGetFormulaWrapperOptions(FormulaWrapperOptions defaults, int formulaCellCount, int valueCellCount, out FormulaWrapperOptions options) => throw new NotSupportedException();

            public bool TryGetMergeBooksOptions(out MergeBooksOptions options) => throw new NotSupportedException();

            public bool TryGetWorkbookDiagnosticSource(bool hasActiveWorkbook, out string filePath) => throw new NotSupportedException();

            public IWorkbookDiagnosticProgressWindow ShowWorkbookDiagnosticProgress(string workbookName, Action onStopRequested, Action onBackgroundRequested) => throw new NotSupportedException();

            public IWorkbookDiagnosticReportWindow ShowWorkbookDiagnosticReport(WorkbookDiagnosticReport report, IDisposable diagnosticSourceOwner, ILogService log, IExcelFilePicker filePicker, Func<string, bool> openRepairFile, bool activateOnShow, IWorkbookRepairRunner repairRunner = null) => throw new NotSupportedException();

            public void ShowComAddInManager(IComAddInManagementService service) => throw new NotSupportedException();
        }
    }
}
