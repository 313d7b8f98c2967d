/*
 * Declares the ribbon control that Office passes to callbacks; Id returns the control's id string
 * from the ribbon XML, marshalled as a BSTR.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    [TypeIdentifier]
    [Guid("000C0395-0000-0000-C000-000000000046")]
    [ComImport]
    public interface IRibbonControl
    {
        [DispId(1)]
        string Id { [DispId(1)] [MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)] get; }
    }
}
