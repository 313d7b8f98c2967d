/*
 * Helpers for drag-and-drop handlers that pull file paths out of a drop payload and accept only
 * existing files with an Excel extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace TalveVia.Infrastructure.UI.Wpf
{
    internal static class ExcelFileDrop
    {
        internal static readonly HashSet<string> SupportedExtensions =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ".xlsx",
                ".xlsm",
                ".xltx",
                ".xltm",
                ".xlsb",
                ".xls"
            };

        internal static string[] GetFileDropPaths(IDataObject data)
        {
            if (data == null || !data.GetDataPresent(DataFormats.FileDrop))
            {
                return null;
            }

            // The as cast yields null when the FileDrop data is not a string array, so callers see
            // null for both absent and unexpected data.
            return data.GetData(DataFormats.FileDrop) as string[];
        }

        internal static bool IsExcelFilePath(string path)
        {
            // Directories fail even if named like book.xlsx; the extension match ignores case, so
            // BOOK.XLSX passes, but only the last extension counts, so book.xlsx.bak fails.
            return !string.IsNullOrWhiteSpace(path)
                && !Directory.Exists(path)
                && File.Exists(path)
                && SupportedExtensions.Contains(Path.GetExtension(path));
        }
    }
}
