/*
 * Declares the ribbon handle that Ribbon_Load receives; Invalidate asks Office to query the
 * callbacks for the add-in's controls again.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    [TypeIdentifier]
    [Guid("000C03A7-0000-0000-C000-000000000046")]
    [ComImport]
    public interface IRibbonUI
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1)]
        void Invalidate();
    }
}
