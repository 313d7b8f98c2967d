/*
 * Office calls GetCustomUI with a ribbon id and expects the custom UI XML back as a BSTR string,
 * the same kind of text that RibbonResource.Read returns.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    [TypeIdentifier]
    [Guid("000C0396-0000-0000-C000-000000000046")]
    [ComImport]
    public interface IRibbonExtensibility
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetCustomUI([In][MarshalAs(UnmanagedType.BStr)] string RibbonID);
    }
}
