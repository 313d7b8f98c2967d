/*
 * Downloads the installer named in an UpdateManifest to a local folder and keeps it only if its
 * SHA-256 matches the manifest. DownloadAndVerify first removes any old file with the same name.
 * It then downloads with WebClient while forwarding progress, and waits under a token that
 * combines caller cancellation and the timeout. Last, it hashes the file and compares the result.
 * Most errors are reported through an UpdateDownloadOutcome rather than thrown, and each
 * non-success path deletes the file it was writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using TalveVia.Abstractions;
using TalveVia.Application.ExcelTools;
using TalveVia.Domain.Updates;

namespace TalveVia.Application.Updates
{
    /// <summary>
    /// Only a Succeeded outcome carries an InstallerPath; Cancelled and Failed carry a message for
    /// the user, and Message is never null.
    /// </summary>
    public sealed class UpdateDownloadOutcome
    {
        private UpdateDownloadOutcome(UpdateDownloadKind kind, string installerPath, string message)
        {
            Kind = kind;
            InstallerPath = installerPath;
            Message = message ?? string.Empty;
        }

        public UpdateDownloadKind Kind { get; private set; }

        public string InstallerPath { get; private set; }

        public string Message { get; private set; }

        public static UpdateDownloadOutcome Succeeded(string installerPath)
        {
            return new UpdateDownloadOutcome(UpdateDownloadKind.Succeeded, installerPath, null);
        }

        public static UpdateDownloadOutcome Cancelled(string message)
        {
            return new UpdateDownloadOutcome(UpdateDownloadKind.Cancelled, null, message);
        }

        public static UpdateDownloadOutcome Failed(string message)
        {
            return new UpdateDownloadOutcome(UpdateDownloadKind.Failed, null, message);
        }
    }

    /// <summary>Downloads the installer to a dedicated directory and verifies SHA-256 before success.</summary>
    public sealed class UpdateDownloader
    {
        private readonly ILogService _logService;
        private readonly string _downloadDirectory;
        private readonly TimeSpan _timeout;

        public UpdateDownloader(ILogService logService, string downloadDirectory, TimeSpan timeout)
        {
            _logService = logService ?? throw new ArgumentNullException(nameof(logService));
            // A blank directory falls back to TalveVia\Updates under the temp folder. A zero or
            // negative timeout becomes one hour.
            _downloadDirectory = String.IsNullOrWhiteSpace(downloadDirectory)
                ? Path.Combine(Path.GetTempPath(), "TalveVia", "Updates")
                : downloadDirectory;
            _timeout = timeout <= TimeSpan.Zero ? TimeSpan.FromHours(1) : timeout;
        }

        public UpdateDownloadOutcome DownloadAndVerify(
            UpdateManifest manifest,
            IProgress<DownloadProgressInfo> progress,
            CancellationToken cancellationToken)
        {
            if (manifest == null)
            {
                throw new ArgumentNullException(nameof(manifest));
            }

            // The target path is worked out before the try block so each cleanup path below can
            // delete it.
            string targetPath = Path.Combine(_downloadDirectory, ResolveFileName(manifest));
            try
            {
                Directory.CreateDirectory(_downloadDirectory);
                // An existing file of the same name is removed first, so a leftover from an
                // earlier download is never hashed as this one.
                if (File.Exists(targetPath))
                {
                    File.Delete(targetPath);
                }

                using (var client = new WebClient())
                {
                    // Progress is forwarded only when a reporter was passed, with the received and
                    // total byte counts taken directly from WebClient's event.
                    client.DownloadProgressChanged += (sender, args) =>
                    {
                        if (progress != null)
                        {
                            progress.Report(new DownloadProgressInfo(args.BytesReceived, args.TotalBytesToReceive));
                        }
                    };

                    Task task = client.DownloadFileTaskAsync(manifest.InstallerUrl, targetPath);
                    // The linked source cancels when either the caller's token fires or the
                    // timeout elapses, and task.Wait throws OperationCanceledException in both
                    // cases.
                    using (var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                    {
                        timeoutCts.CancelAfter(_timeout);
                        try
                        {
                            task.Wait(timeoutCts.Token);
                        }
                        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                        {
                            // The filter tells the two cases apart: if the caller's token is set
                            // the outcome is Cancelled, and otherwise the wait ran out and it is a
                            // timeout failure. A download error instead surfaces from Wait as an
                            // AggregateException and reaches the outer catch.
                            CancelDownload(client, task);
                            TryDelete(targetPath);
                            _logService.Info("更新安装包下载已取消");
                            return UpdateDownloadOutcome.Cancelled("下载已取消。");
                        }
                        catch (OperationCanceledException)
                        {
                            CancelDownload(client, task);
                            TryDelete(targetPath);
                            _logService.Warn("更新安装包下载超时");
                            return UpdateDownloadOutcome.Failed("下载超时，请检查网络后重试。");
                        }
                    }
                }

                string actualSha256;
                try
                {
                    // The file is hashed only after the download task has completed, so the whole
                    // file is on disk.
                    actualSha256 = OpenXmlWorkbookContentSnapshotter.ComputeFileSha256(targetPath);
                }
                catch (Exception ex)
                {
                    TryDelete(targetPath);
                    _logService.Error("计算安装包 SHA-256 失败", ex);
                    return UpdateDownloadOutcome.Failed("无法校验安装包完整性。");
                }

                // Letter case is ignored, so the manifest hash and the computed one may differ in
                // case and still match.
                if (!String.Equals(actualSha256, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    TryDelete(targetPath);
                    _logService.Error("安装包 SHA-256 校验失败", null, new Dictionary<string, object>
                    {
                        { "InstallerUrl", manifest.InstallerUrl.ToString() },
                        { "ExpectedSha256", manifest.Sha256 },
                        { "ActualSha256", actualSha256 },
                    });
                    return UpdateDownloadOutcome.Failed("安装包校验失败（SHA-256 不匹配），已中止安装。");
                }

                // Success is returned only after the hash matched, and the path handed back is the
                // file just verified.
                _logService.Info("更新安装包下载并校验通过 | Path=" + targetPath + " | Bytes=" + new FileInfo(targetPath).Length);
                return UpdateDownloadOutcome.Succeeded(targetPath);
            }
            catch (Exception ex)
            {
                TryDelete(targetPath);
                _logService.Error("更新安装包下载失败", ex, new Dictionary<string, object>
                {
                    { "InstallerUrl", manifest.InstallerUrl.ToString() },
                    { "TargetPath", targetPath },
                });
                return UpdateDownloadOutcome.Failed("下载失败，请检查网络后重试。");
            }
        }

        /// <summary>
        /// The name is the last segment of the URL path, so "/dl/setup.exe" gives "setup.exe". A
        /// path ending in "/" or a name with invalid characters falls back to
        /// "TalveVia-&lt;version&gt;.exe".
        /// </summary>
        private static string ResolveFileName(UpdateManifest manifest)
        {
            string fileName = Path.GetFileName(manifest.InstallerUrl.AbsolutePath);
            if (String.IsNullOrWhiteSpace(fileName) || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                fileName = "TalveVia-" + manifest.VersionText + ".exe";
            }

            return fileName;
        }

        /// <summary>
        /// Stops a running download and waits until it has finished, so the file is released.
        /// </summary>
        private static void CancelDownload(WebClient client, Task task)
        {
            // Waiting after CancelAsync lets the task end before TryDelete runs; the cancellation
            // or error it then ends with is ignored.
            client.CancelAsync();
            try
            {
                task.Wait();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Ignores every error, so cleanup never replaces the outcome being returned.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }
    }
}
