/*
 * Declares the standard COM add-in connection interface that Office calls, marked with
 * TypeIdentifier so the COM type is matched by its GUID instead of a referenced interop assembly.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Extensibility
{
    [TypeIdentifier]
    [ComImport]
    [Guid("B65AD801-ABAF-11D0-BB8B-00A0C90F2744")]
    public interface IDTExtensibility2
    {
        /// <summary>
        /// Office passes the host Application object and the add-in instance as IDispatch, together
        /// with a connect mode that tells when the load happened.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1)]
        void OnConnection([MarshalAs(UnmanagedType.IDispatch)][In] object Application, [In] ext_ConnectMode ConnectMode, [MarshalAs(UnmanagedType.IDispatch)][In] object AddInInst, [In] ref Array custom);


        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2)]
        void OnDisconnection([In] ext_DisconnectMode RemoveMode, [In] ref Array custom);


        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(3)]
        void OnAddInsUpdate([In] ref Array custom);


        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(4)]
        void OnStartupComplete([In] ref Array custom);


        /// <summary>
        /// Called as the host starts shutting down, before OnDisconnection.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(5)]
        void OnBeginShutdown([In] ref Array custom);
    }
}
