/*
 * Decides whether two paths name the same file by opening each one and comparing the volume serial
 * number and 64-bit file index reported for the handle. Different spellings of one file, or hard
 * links to it, therefore match. A blank path, a missing path or one that cannot be opened gives
 * false.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TalveVia.Infrastructure.Windows
{
    public static class WindowsFilePathIdentity
    {
        private const uint GenericRead = 0x80000000;
        /// <summary>
        /// Read, write and delete sharing combined (1 + 2 + 4), so other processes' open handles
        /// with those accesses do not make this open fail.
        /// </summary>
        private const uint ShareReadWriteDelete = 0x00000007;
        private const uint OpenExisting = 3;
        /// <summary>
        /// Backup semantics lets CreateFile open directory handles too, so directory paths can be
        /// compared as well.
        /// </summary>
        private const uint FileFlagBackupSemantics = 0x02000000;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(
            string fileName,
            uint desiredAccess,
            uint shareMode,
            IntPtr securityAttributes,
            uint creationDisposition,
            uint flagsAndAttributes,
            IntPtr templateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(
            SafeFileHandle file,
            out BY_HANDLE_FILE_INFORMATION info);

        public static bool IsSameFile(string first, string second)
        {
            if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
            {
                return false;
            }

            // Short-circuits, so the second path is not opened when the first cannot be read.
            return TryReadIdentity(first, out BY_HANDLE_FILE_INFORMATION firstInfo)
                && TryReadIdentity(second, out BY_HANDLE_FILE_INFORMATION secondInfo)
                && firstInfo.VolumeSerialNumber == secondInfo.VolumeSerialNumber
                && firstInfo.FileIndexHigh == secondInfo.FileIndexHigh
                && firstInfo.FileIndexLow == secondInfo.FileIndexLow;
        }

        private static bool TryReadIdentity(string path, out BY_HANDLE_FILE_INFORMATION info)
        {
            info = default;

            try
            {
                using (SafeFileHandle handle = CreateFile(
                    path,
                    GenericRead,
                    ShareReadWriteDelete,
                    IntPtr.Zero,
                    OpenExisting,
                    FileFlagBackupSemantics,
                    IntPtr.Zero))
                {
                    // An invalid handle, e.g. for a missing file, returns false without querying;
                    // the using block closes the handle either way.
                    return !handle.IsInvalid && GetFileInformationByHandle(handle, out info);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Pack = 4 keeps each long time field on a 4-byte boundary like the native FILETIME pairs,
        /// so CreationTime sits at offset 4 rather than 8 and later fields line up.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct BY_HANDLE_FILE_INFORMATION
        {
            public uint FileAttributes;
            public long CreationTime;
            public long LastAccessTime;
            public long LastWriteTime;
            public uint VolumeSerialNumber;
            public uint FileSizeHigh;
            public uint FileSizeLow;
            public uint NumberOfLinks;
            public uint FileIndexHigh;
            public uint FileIndexLow;
        }
    }
}
