/*
 * Reads the COM add-in states of the running Excel session and refreshes them.
 */
using System.Collections.Generic;
using TalveVia.Domain.AddIns;

namespace TalveVia.Application.AddIns;

public interface IExcelComAddInSessionGateway
{
    IReadOnlyList<ComAddInSessionState> ReadAll();
    void Refresh();
}
