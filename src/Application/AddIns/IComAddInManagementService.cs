using System;
using System.Collections.Generic;
using TalveVia.Domain.AddIns;

namespace TalveVia.Application.AddIns;

public interface IComAddInManagementService
{
    /// <summary>
    /// Synchronous reads; LoadCatalogAsync returns both lists in one catalog.
    /// </summary>
    IReadOnlyList<ComAddInInfo> GetAddIns();
    IReadOnlyList<ExcelFileAddInInfo> GetFileAddIns();

    /// <summary>
    /// Reads registry and Excel session data together while awaiting rather
    /// than blocking the UI thread. The registry read is still synchronous
    /// I/O, so it is deliberately offloaded instead of merely wrapped in a
    /// completed task.
    /// </summary>
    System.Threading.Tasks.Task<AddInCatalog> LoadCatalogAsync(IProgress<string> progress, System.Threading.CancellationToken cancellationToken);
    /// <summary>
    /// loadBehavior must be 0, 3 or 8, matching ComAddInLoadMode.
    /// </summary>
    void SetLoadBehavior(string progId, int loadBehavior);
    void RestoreInstalledDefault(string progId);
    void RemoveInvalidUserRegistration(string progId);
    void SetFileAddInInstalled(string fullName, bool installed);
    void RemoveMissingFileAddInRegistration(string fullName);
}
