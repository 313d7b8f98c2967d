/*
 * Stores AppConfig as XML at the path from IPathProvider and remembers the last loaded or saved
 * instance in _current. Load turns every failure into a default config. A missing file gets a
 * default written through Save. A read that throws moves the bad file aside as a timestamped .bak,
 * logs the error and writes a fresh default. Save wraps write errors in UserFacingException, and
 * Open relies on Save to create the file before handing the path to the shell.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;
using TalveVia.Abstractions;
using TalveVia.Domain.Common;
using TalveVia.Domain.Configuration;

namespace TalveVia.Infrastructure.Config
{
    public class XmlConfigStore : IConfigStore
    {
        /// <summary>
        /// Built once and shared by every instance, since the same serializer serves Load, Save and
        /// the recovery write.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(AppConfig));

        private readonly IPathProvider _pathProvider;
        private readonly ILogService _logService;
        /// <summary>
        /// Last config produced by Load or written by Save; it is null before either has set it,
        /// and Open covers that case with a fresh default.
        /// </summary>
        private AppConfig _current;

        public XmlConfigStore(IPathProvider pathProvider, ILogService logService)
        {
            _pathProvider = pathProvider;
            _logService = logService;
        }

        public AppConfig Load()
        {
            try
            {
                // Throws InvalidOperationException when the path has no directory part, and that
                // lands in the catch below like any other failure.
                EnsureParentDirectory();
                if (!File.Exists(_pathProvider.ConfigFilePath))
                {
                    _current = CreateDefault();
                    // If Save throws here it is caught below like a read failure, so a write error
                    // on first run still ends in a returned default.
                    Save(_current);
                    return _current;
                }

                using (var stream = File.OpenRead(_pathProvider.ConfigFilePath))
                {
                    _current = (AppConfig)Serializer.Deserialize(stream) ?? CreateDefault();
                }

                return _current;
            }
            catch (Exception exception)
            {
                // The move has to come before the default is written, because
                // TryPersistRecoveredDefault truncates the file at the original path.
                var backupPath = TryBackupInvalidConfig();
                _logService.Error(
                    string.IsNullOrEmpty(backupPath)
                        ? "读取配置失败，回退默认配置；无法创建损坏文件备份"
                        : "读取配置失败，已备份损坏文件并回退默认配置 | Backup=" + backupPath,
                    exception);
                _current = CreateDefault();
                // Errors here are only logged, so Load still returns the in-memory default when
                // the disk stays unwritable.
                TryPersistRecoveredDefault();
                return _current;
            }
        }

        public void Save(AppConfig config)
        {
            try
            {
                EnsureParentDirectory();
                config = config ?? CreateDefault();
                using (var stream = File.Create(_pathProvider.ConfigFilePath))
                {
                    Serializer.Serialize(stream, config);
                }

                // Set only after the file is fully written, so a failed save keeps the previous
                // value.
                _current = config;
            }
            catch (Exception exception)
            {
                _logService.Error("保存配置失败", exception);
                throw new UserFacingException("保存配置失败，请检查文件权限。", exception);
            }
        }

        public void Open()
        {
            if (!File.Exists(_pathProvider.ConfigFilePath))
            {
                Save(_current ?? CreateDefault());
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = _pathProvider.ConfigFilePath,
                UseShellExecute = true
            });
        }

        private AppConfig CreateDefault()
        {
            return new AppConfig();
        }

        private string TryBackupInvalidConfig()
        {
            try
            {
                if (!File.Exists(_pathProvider.ConfigFilePath))
                {
                    return null;
                }

                // The config path plus .corrupt-, the UTC time to the millisecond and .bak, so
                // backups from separate failures get separate names; the move leaves no file at
                // the original path.
                var backupPath = _pathProvider.ConfigFilePath + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".bak";
                File.Move(_pathProvider.ConfigFilePath, backupPath);
                return backupPath;
            }
            catch (Exception exception)
            {
                _logService.Error("备份损坏配置文件失败", exception);
                return null;
            }
        }

        private void TryPersistRecoveredDefault()
        {
            try
            {
                using (var stream = File.Create(_pathProvider.ConfigFilePath))
                {
                    Serializer.Serialize(stream, _current);
                }
            }
            catch (Exception exception)
            {
                _logService.Error("写入恢复后的默认配置失败", exception);
            }
        }

        private void EnsureParentDirectory()
        {
            var directory = Path.GetDirectoryName(_pathProvider.ConfigFilePath);
            if (string.IsNullOrWhiteSpace(directory))
            {
                throw new InvalidOperationException("配置路径无效。");
            }

            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }
    }
}
