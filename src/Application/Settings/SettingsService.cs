/*
 * Holds the application's AppConfig, loaded on demand from IConfigStore, and exposes the last
 * update-check time plus shortcuts that open the config and log files. The config is cached after
 * the first load, and EnsureLoaded reloads it and replaces the cached copy. Writes change the
 * cached object and then save it whole.
 */
using System;
using System.Diagnostics;
using System.IO;
using TalveVia.Abstractions;
using TalveVia.Domain.Configuration;

namespace TalveVia.Application.Settings
{
    public class SettingsService
    {
        private readonly IConfigStore _configStore;
        private readonly IPathProvider _pathProvider;
        private readonly ILogService _logService;
        private AppConfig _config = null;
        public SettingsService(IConfigStore configStore, IPathProvider pathProvider, ILogService logService)
        {
            _configStore = configStore;
            _pathProvider = pathProvider;
            _logService = logService;
        }

        /// <summary>
        /// Always reloads, discarding any in-memory copy, even if one was already loaded.
        /// </summary>
        public void EnsureLoaded()
        {
            _config = _configStore.Load();
        }

        public DateTime? GetLastUpdateCheckUtc()
        {
            return CurrentConfig().LastUpdateCheckUtc;
        }

        /// <summary>
        /// The cached config is changed before Save, so later reads see the new time even if saving
        /// throws.
        /// </summary>
        public void SetLastUpdateCheckUtc(DateTime utc)
        {
            AppConfig config = CurrentConfig();
            config.LastUpdateCheckUtc = utc;
            _configStore.Save(config);
        }

        public void OpenConfigFile()
        {
            _configStore.Open();
            _logService.Info("打开配置文件");
        }

        /// <summary>
        /// Creates the log directory and an empty log file when they are missing, so the shell has
        /// a file to open; it then opens the file with its associated program.
        /// </summary>
        public void OpenLogFile()
        {
            if (!File.Exists(_pathProvider.LogFilePath))
            {
                Directory.CreateDirectory(_pathProvider.LogDirectoryPath);
                File.WriteAllText(_pathProvider.LogFilePath, String.Empty);
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = _pathProvider.LogFilePath,
                UseShellExecute = true
            });
        }

        private AppConfig CurrentConfig()
        {
            if (_config == null)
            {
                _config = _configStore.Load();
            }

            return _config;
        }
    }
}
