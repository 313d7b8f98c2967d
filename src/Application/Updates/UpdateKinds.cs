/*
 * Outcomes of an update check and of an update download.
 */
using TalveVia.Domain.Updates;

namespace TalveVia.Application.Updates;

public enum UpdateCheckKind
{
    UpToDate,
    UpdateAvailable,
    Failed
}

public enum UpdateDownloadKind
{
    Succeeded,
    Cancelled,
    Failed
}
