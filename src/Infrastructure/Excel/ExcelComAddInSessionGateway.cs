/*
 * Reads Excel's COM add-in collection into session states that hold the ProgId, description,
 * loaded flag and any read error, and can ask Excel to refresh that collection. A failure is
 * recorded against its add-in and does not stop the scan.
 */
namespace TalveVia.Infrastructure.Excel;

using System;
using System.Collections.Generic;
using TalveVia.Application.AddIns;
using TalveVia.Domain.AddIns;
using Microsoft.Office.Interop.Excel;

public sealed class ExcelComAddInSessionGateway : IExcelComAddInSessionGateway
{
    private readonly Application _application;
    
    public ExcelComAddInSessionGateway(Application application)
    {
        _application = application ?? throw new ArgumentNullException(nameof(application));
    }
    
    public IReadOnlyList<ComAddInSessionState> ReadAll()
    {
        var result = new List<ComAddInSessionState>();
        var addIns = _application.COMAddIns;
        var count = addIns.Count;
        for (var index = 1; index <= count; index++)
        {
            Microsoft.Office.Core.COMAddIn addIn = null;
            string progId = null;
            try
            {
                // The collection is 1-based, and Item takes its index as a boxed object passed by
                // reference.
                object oneBasedIndex = index;
                addIn = addIns.Item(ref oneBasedIndex);
                progId = addIn.ProgId;
                var description = ReadSafely(() => addIn.Description);
                string error = null;
                var loaded = false;
                // A Connect failure becomes the entry's error, and loaded stays false.
                try { loaded = addIn.Connect; }
                catch (Exception ex) { error = ex.Message; }
                if (!string.IsNullOrWhiteSpace(progId))
                    result.Add(new ComAddInSessionState(progId, description, loaded, error));
            }
            catch (Exception ex)
            {
                // If the ProgId was read before the failure, the entry is still added with an
                // empty description. If the failure came before the ProgId was read, the add-in is
                // dropped.
                if (!string.IsNullOrWhiteSpace(progId))
                    result.Add(new ComAddInSessionState(progId, string.Empty, false, ex.Message));
            }
        }
        return result;
    }
    
    public void Refresh()
    {
        _application.COMAddIns.Update();
    }
    
    private static string ReadSafely(Func<string> read)
    {
        try { return read() ?? string.Empty; }
        catch (Exception) { return string.Empty; }
    }
}
