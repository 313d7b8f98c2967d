/*
 * Carries update-check outcomes and download progress as immutable values. DownloadProgressInfo
 * pairs received and total byte counts. UpdateCheckResult can only be built through its three
 * factories, and each factory decides which fields are filled for its kind of outcome.
 */
using TalveVia.Domain.Common;
using TalveVia.Domain.Updates;

namespace TalveVia.Application.Updates
{
    public sealed class DownloadProgressInfo
    {
        public DownloadProgressInfo(long bytesReceived, long totalBytes)
        {
            BytesReceived = bytesReceived;
            TotalBytes = totalBytes;
        }

        public long BytesReceived { get; private set; }
        public long TotalBytes { get; private set; }
    }

    public sealed class UpdateCheckResult
    {
        /// <summary>
        /// Private so that every result comes from a factory. Null texts become empty strings, so
        /// readers never need a null check on CurrentVersionText or ErrorMessage.
        /// </summary>
        private UpdateCheckResult(UpdateCheckKind kind, UpdateManifest manifest, string currentVersionText, string errorMessage)
        {
            Kind = kind;
            Manifest = manifest;
            CurrentVersionText = currentVersionText ?? string.Empty;
            ErrorMessage = errorMessage ?? string.Empty;
        }

        public UpdateCheckKind Kind { get; private set; }
        public UpdateManifest Manifest { get; private set; }
        public string CurrentVersionText { get; private set; }
        public string ErrorMessage { get; private set; }

        public static UpdateCheckResult UpToDate(string currentVersionText)
        {
            return new UpdateCheckResult(UpdateCheckKind.UpToDate, null, currentVersionText, null);
        }

        public static UpdateCheckResult Available(UpdateManifest manifest, string currentVersionText)
        {
            return new UpdateCheckResult(UpdateCheckKind.UpdateAvailable, manifest, currentVersionText, null);
        }

        /// <summary>
        /// A failure carries no manifest and an empty version text.
        /// </summary>
        public static UpdateCheckResult Failed(string errorMessage)
        {
            return new UpdateCheckResult(UpdateCheckKind.Failed, null, null, errorMessage);
        }
    }

}
