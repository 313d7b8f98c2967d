/*
 * Fetches the remote update manifest, parses it and compares its version with the running one. It
 * also tracks when checks happened so automatic checks can be spaced out. The last-check time
 * lives in SettingsService: ShouldAutoCheck reads it and RecordCheckPerformed writes it.
 * CheckForUpdates turns every outcome, including timeouts and network or parse errors, into an
 * UpdateCheckResult instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TalveVia.Abstractions;
using TalveVia.Application.Settings;
using TalveVia.Domain.Updates;

namespace TalveVia.Application.Updates
{
    /// <summary>
    /// Remote update check and automatic-check throttling. UI marshalling and Excel coordination
    /// live in <see cref="UpdateCoordinator"/>; this class only fetches/validates the manifest.
    /// </summary>
    public sealed class UpdateService
    {
        public const string DefaultManifestUrl = "https://update.example/talvevia/latest.json";

        /// <summary>
        /// Limit on the manifest request; when it passes, the wait in FetchManifestJson ends with
        /// OperationCanceledException.
        /// </summary>
        private static readonly TimeSpan ManifestTimeout = TimeSpan.FromSeconds(15);

        private readonly ILogService _logService;
        private readonly string _manifestUrl;
        private readonly Version _currentVersion;
        private readonly SettingsService _settings;

        public UpdateService(ILogService logService, string manifestUrl, Version currentVersion, SettingsService settings)
        {
            _logService = logService ?? throw new ArgumentNullException(nameof(logService));
            // A blank URL falls back to DefaultManifestUrl.
            _manifestUrl = String.IsNullOrWhiteSpace(manifestUrl) ? DefaultManifestUrl : manifestUrl;
            _currentVersion = currentVersion ?? throw new ArgumentNullException(nameof(currentVersion));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        /// <summary>
        /// True when no check was ever recorded or at least interval has passed since the last one.
        /// With a 24-hour interval, a check 23 hours ago gives false. A recorded time in the future
        /// gives a negative difference and also false.
        /// </summary>
        public bool ShouldAutoCheck(TimeSpan interval)
        {
            DateTime? last = _settings.GetLastUpdateCheckUtc();
            if (!last.HasValue)
            {
                return true;
            }

            return DateTime.UtcNow - last.Value >= interval;
        }

        /// <summary>
        /// Saving errors are logged and swallowed so a failure to store the time never breaks the
        /// check flow.
        /// </summary>
        public void RecordCheckPerformed()
        {
            try
            {
                _settings.SetLastUpdateCheckUtc(DateTime.UtcNow);
            }
            catch (Exception ex)
            {
                _logService.Error("保存更新检查时间失败", ex);
            }
        }

        public UpdateCheckResult CheckForUpdates()
        {
            try
            {
                _logService.Info("开始检查更新 | CurrentVersion=" + _currentVersion);

                string json = FetchManifestJson();
                UpdateManifest manifest;
                string error;
                if (!UpdateManifest.TryParse(json, out manifest, out error))
                {
                    _logService.Warn("更新清单无效: " + error);
                    return UpdateCheckResult.Failed("更新清单无效。");
                }

                // An equal version counts as up to date; only a strictly newer remote version
                // offers an update.
                if (manifest.Version <= _currentVersion)
                {
                    _logService.Info("当前已是最新版本 | RemoteVersion=" + manifest.Version);
                    return UpdateCheckResult.UpToDate(_currentVersion.ToString());
                }

                _logService.Info("发现新版本 | RemoteVersion=" + manifest.Version);
                return UpdateCheckResult.Available(manifest, _currentVersion.ToString());
            }
            catch (OperationCanceledException)
            {
                // Raised by the timed wait in FetchManifestJson when the manifest does not arrive
                // within ManifestTimeout.
                _logService.Warn("检查更新超时");
                return UpdateCheckResult.Failed("检查更新超时，请稍后重试。");
            }
            catch (Exception ex)
            {
                _logService.Error("检查更新失败", ex, new Dictionary<string, object>
                {
                    { "ManifestUrl", _manifestUrl },
                });
                return UpdateCheckResult.Failed("检查更新失败，请稍后重试。");
            }
        }

        private string FetchManifestJson()
        {
            // WebClient has no per-request timeout knob; bound the wait with a CTS.
            using (var client = new WebClient())
            {
                // The response bytes are decoded as UTF-8 before parsing.
                client.Encoding = Encoding.UTF8;
                Task<string> task = client.DownloadStringTaskAsync(_manifestUrl);
                using (var cts = new CancellationTokenSource(ManifestTimeout))
                {
                    task.Wait(cts.Token);
                }

                // Result is read only after Wait returned normally, so the download has finished;
                // a failed download throws from Wait first.
                return task.Result;
            }
        }
    }
}
