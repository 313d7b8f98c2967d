/*
 * Lists Excel file add-ins, sets one's installed state by full name, and refreshes the list.
 */
using System.Collections.Generic;
using TalveVia.Domain.AddIns;

namespace TalveVia.Application.AddIns;

public interface IExcelFileAddInGateway
{
    IReadOnlyList<ExcelFileAddInInfo> ReadAll();
    void SetInstalled(string fullName, bool installed);
    void Refresh();
}
