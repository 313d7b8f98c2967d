/*
 * Tests that settings and logging write real files inside a temporary application-data folder.
 * AppDataFolder points XDG_CONFIG_HOME at a fresh temp directory for the life of the "AppData"
 * collection and puts the previous value back on Dispose. Each test class in that collection
 * builds its PathProvider only after the variable is set, and the constructor checks that the
 * config path lies inside that folder. One test checks that the config file is created with
 * defaults and keeps a UTC check time across a new store. The other checks that the log file
 * exists and holds the context and exception text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using TalveVia.Application.Settings;
using TalveVia.Infrastructure.Config;
using TalveVia.Infrastructure.Logging;
using TalveVia.Infrastructure.Paths;
using Xunit;

namespace TalveVia.Tests
{
    /// <summary>
    /// PathProvider reads the application-data folder, which Mono takes from XDG_CONFIG_HOME; the
    /// tests that use it share one temporary folder and run one at a time.
    /// </summary>
    public sealed class AppDataFolder : IDisposable
    {
        /// <summary>
        /// Captured before the constructor overwrites the variable, so Dispose can put it back; if
        /// it was unset this is null, and setting null removes the variable again.
        /// </summary>
        private readonly string _previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public AppDataFolder()
        {
            // The "N" format gives 32 hex digits without dashes, so separate runs never share a
            // folder name.
            Root = Path.Combine(Path.GetTempPath(), "talvevia-appdata-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
        }

        public string Root { get; }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previous);
            // Recursive delete also removes the config, log and download files the tests left
            // behind.
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// xUnit creates one AppDataFolder for every class marked [Collection("AppData")] and runs
    /// those classes one after another, which the process-wide environment variable requires.
    /// </summary>
    [CollectionDefinition("AppData")]
    public sealed class AppDataCollection : ICollectionFixture<AppDataFolder>
    {
    }

    [Collection("AppData")]
    public sealed class SettingsAndLogTests
    {
        /// <summary>
        /// Field initializers run when xUnit creates the test class, after the fixture has set
        /// XDG_CONFIG_HOME, so these paths resolve inside the temporary folder.
        /// </summary>
        private readonly PathProvider _paths = new PathProvider();

        public SettingsAndLogTests(AppDataFolder folder)
        {
            // Stops the test before it can touch a real profile if the paths were resolved
            // elsewhere.
            Assert.StartsWith(folder.Root, _paths.ConfigFilePath);
        }

        [Fact]
        public void ConfigFileIsCreatedWithDefaultsAndKeepsTheLastCheckTime()
        {
            // Starting with no config file exercises the create-with-defaults path; File.Delete
            // does not throw when the file is absent.
            File.Delete(_paths.ConfigFilePath);
            var checkedAt = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            using (var log = new SerilogLogService(_paths))
            {
                var settings = new SettingsService(new XmlConfigStore(_paths, log), _paths, log);
                // A new file has no stored check time, yet reading it is enough to create the file
                // on disk.
                Assert.Null(settings.GetLastUpdateCheckUtc());
                Assert.True(File.Exists(_paths.ConfigFilePath));

                settings.SetLastUpdateCheckUtc(checkedAt);
                // A second store and service read the file again, so the equality proves the value
                // was persisted and not only kept in memory.
                var reloaded = new SettingsService(new XmlConfigStore(_paths, log), _paths, log);
                Assert.Equal(checkedAt, reloaded.GetLastUpdateCheckUtc());
                // DateTime equality ignores Kind, so the Kind must be checked on its own.
                Assert.Equal(DateTimeKind.Utc, reloaded.GetLastUpdateCheckUtc().Value.Kind);
            }
        }

        [Fact]
        public void LogFileIsWrittenWithContextAndCreatedBeforeOpening()
        {
            // Removing the whole log directory checks that OpenLogFile creates both the directory
            // and the file.
            if (Directory.Exists(_paths.LogDirectoryPath))
            {
                Directory.Delete(_paths.LogDirectoryPath, true);
            }
            using (var log = new SerilogLogService(_paths))
            {
                var settings = new SettingsService(new XmlConfigStore(_paths, log), _paths, log);
                // Under Mono the shell open of a document throws Win32Exception (Access denied) after the file exists.
                try
                {
                    settings.OpenLogFile();
                }
                catch (Win32Exception)
                {
                }
                // This holds whether or not the shell open threw.
                Assert.True(File.Exists(_paths.LogFilePath));

                // The context is expected back as compact JSON: the strings quoted, the long
                // written as 12 and the bool as lowercase true.
                log.Info("Ribbon 命令结束", new Dictionary<string, object>
                {
                    { "CommandId", "btnOpenLogFile" },
                    { "Outcome", "Succeeded" },
                    { "ElapsedMs", 12L },
                    { "Is64BitProcess", true },
                });
                log.Error("Ribbon 命令发生未处理异常", new InvalidOperationException("测试异常"));
            }

            string text;
            // ReadWrite sharing lets the open succeed even if a writer still holds the file.
            using (var stream = File.Open(_paths.LogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                text = reader.ReadToEnd();
            }
            // The bracketed level tag, the message and the opening brace of the context object are
            // expected on the same line.
            Assert.Contains("[INF] Ribbon 命令结束 {", text);
            Assert.Contains("\"CommandId\":\"btnOpenLogFile\"", text);
            Assert.Contains("\"Outcome\":\"Succeeded\"", text);
            Assert.Contains("\"ElapsedMs\":12", text);
            Assert.Contains("\"Is64BitProcess\":true", text);
            Assert.Contains("[ERR] Ribbon 命令发生未处理异常", text);
            Assert.Contains("System.InvalidOperationException: 测试异常", text);
        }
    }
}
