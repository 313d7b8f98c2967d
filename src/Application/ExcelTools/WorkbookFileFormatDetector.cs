/*
 * Classifies a workbook file by its first eight bytes. A ZIP local-header signature means an Open
 * XML package. The compound-file signature leads to opening the file and reading its workbook
 * stream, which is reported as encrypted when a FilePass record comes before EOF and as plain BIFF
 * otherwise. Compound files without a usable stream are UnknownOle, and missing, unreadable or
 * unrecognised files are Unknown.
 */
using System;
using System.IO;

namespace TalveVia.Application.ExcelTools
{
    internal static class WorkbookFileFormatDetector
    {
        public static WorkbookContainerKind Detect(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return WorkbookContainerKind.Unknown;
            }

            // The buffer starts zeroed, so for a file shorter than eight bytes the unread bytes
            // stay zero and neither signature matches.
            var header = new byte[8];
            try
            {
                // The wide sharing flags let the header be read while another process holds the
                // file open for writing or deletion.
                using (var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    stream.Read(header, 0, header.Length);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return WorkbookContainerKind.Unknown;
            }

            if (header.Length >= 4
                && header[0] == (byte)'P'
                && header[1] == (byte)'K'
                && (header[2] == 0x03 || header[2] == 0x05 || header[2] == 0x07)
                && header[3] == 0x04)
            {
                // OOXML 工作簿、模板、宏和加载项都是受支持的 Open XML SpreadsheetML 包。
                return WorkbookContainerKind.Ooxml;
            }

            return IsCompoundFile(header) ? DetectCompoundFile(filePath) : WorkbookContainerKind.Unknown;
        }

        internal static WorkbookContainerKind DetectCompoundFile(string filePath)
        {
            LegacyCompoundFileDocument document;
            string detail;
            if (!LegacyCompoundFileReader.TryOpen(filePath, out document, out detail))
            {
                return WorkbookContainerKind.UnknownOle;
            }

            // The stream named "Workbook" is preferred, and "Book" is tried only when it is
            // absent.
            CompoundStreamInfo workbook = document.FindStream("Workbook") ?? document.FindStream("Book");
            if (workbook == null)
            {
                return WorkbookContainerKind.UnknownOle;
            }

            var streamBytes = document.ReadStream(workbook);
            // A stream too short to hold even a couple of record headers is not treated as a
            // workbook.
            if (streamBytes == null || streamBytes.Length < 8)
            {
                return WorkbookContainerKind.UnknownOle;
            }
            return HasFilePassRecord(streamBytes)
                ? WorkbookContainerKind.EncryptedLegacyOle
                : WorkbookContainerKind.LegacyBiff;
        }

        private static bool HasFilePassRecord(byte[] workbookStream)
        {
            const int FilePassRecordId = 0x002F;
            const int EofRecordId = 0x000A;
            const int MaximumScan = 16384;

            // Only the first 16384 bytes are scanned, so a FilePass record placed later is not
            // found and the file is reported as plain BIFF.
            int limit = Math.Min(workbookStream.Length, MaximumScan);
            int offset = 0;
            while (offset + 4 <= limit)
            {
                // Each record starts with a little-endian 2-byte id and 2-byte body length. For
                // example, the bytes 09 08 10 00 give id 0x0809 and length 16, so the next record
                // begins 20 bytes later.
                ushort recordId = (ushort)(workbookStream[offset] | (workbookStream[offset + 1] << 8));
                ushort length = (ushort)(workbookStream[offset + 2] | (workbookStream[offset + 3] << 8));
                if (recordId == FilePassRecordId)
                {
                    return true;
                }
                if (recordId == EofRecordId)
                {
                    return false;
                }
                offset += 4 + length;
                // A record whose id and length are both zero ends the scan, since it would only
                // advance over zeroed bytes four at a time.
                if (length == 0 && recordId == 0)
                {
                    return false;
                }
            }
            return false;
        }

        private static bool IsCompoundFile(byte[] value)
        {
            return value.Length >= 8
                && value[0] == 0xD0 && value[1] == 0xCF && value[2] == 0x11 && value[3] == 0xE0
                && value[4] == 0xA1 && value[5] == 0xB1 && value[6] == 0x1A && value[7] == 0xE1;
        }
    }
}
