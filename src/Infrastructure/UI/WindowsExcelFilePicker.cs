/*
 * Wraps the Windows Forms open and save dialogs behind IExcelFilePicker. Each method returns true
 * only when the user confirms with OK, and hands back paths through out parameters that are null
 * otherwise. Both open pickers filter on the same six Excel extensions with an all-files fallback.
 * The save picker builds its filter, suggested name and starting folder from the source workbook
 * path.
 */
using System;
using System.IO;
using System.Windows.Forms;
using TalveVia.Abstractions;

namespace TalveVia.Infrastructure.UI
{
    /// <summary>
    /// Windows 系统文件对话框选择服务。
    /// </summary>
    public class WindowsExcelFilePicker : IExcelFilePicker
    {
        /// <summary>
        /// 打开系统标准的多文件选择对话框（带文件类型限制）。
        /// </summary>
        /// <param name="filePaths">用户选中的文件路径数组。</param>
        /// <returns>用户是否确认选择。</returns>
        public bool TryPickExcelFiles(out string[] filePaths)
        {
            using (var dlg = new OpenFileDialog())
            {
                // Filter entries are description|pattern pairs separated by pipes; FilterIndex is
                // 1-based, so 1 preselects the Excel entry rather than all files.
                dlg.Filter = "Excel 文件 (*.xlsx;*.xlsm;*.xltx;*.xltm;*.xlsb;*.xls)|*.xlsx;*.xlsm;*.xltx;*.xltm;*.xlsb;*.xls|所有文件 (*.*)|*.*";
                dlg.FilterIndex = 1;
                // RestoreDirectory puts the process current directory back after the user
                // navigates elsewhere in the dialog.
                dlg.RestoreDirectory = true;
                dlg.Multiselect = true;
                
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    filePaths = dlg.FileNames;
                    return true;
                }
            }

            // Reached on Cancel or any non-OK result, so callers must check the return value
            // before using the array.
            filePaths = null;
            return false;
        }

        /// <summary>
        /// 打开系统标准的单文件选择对话框（用于 excel-fix 修复诊断）。
        /// </summary>
        public bool TryPickExcelFile(out string filePath)
        {
            // Unlike the multi-file picker, this dialog comes from CreateDialog, which also sets a
            // title and CheckFileExists.
            using (OpenFileDialog dlg = CreateDialog())
            {
                dlg.Multiselect = false;
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    filePath = dlg.FileName;
                    return true;
                }
            }

            filePath = null;
            return false;
        }

        /// <summary>
        /// 为修复副本选择保存路径（<b>不修改</b>用户文件）。
        /// </summary>
        public bool TryPickRepairOutput(string sourcePath, out string filePath)
        {
            // GetExtension keeps the leading dot, so report.xlsx yields .xlsx and the filter reads
            // "(*.xlsx)|*.xlsx"; a source without an extension gives an empty string here.
            string extension = Path.GetExtension(sourcePath);
            string baseName = Path.GetFileNameWithoutExtension(sourcePath);

            using (var dlg = new SaveFileDialog())
            {
                dlg.Title = "保存修复后的 Excel 文档";
                dlg.Filter = "Excel 文档 (*" + extension + ")|*" + extension + "|所有文件 (*.*)|*.*";
                dlg.DefaultExt = extension;
                dlg.AddExtension = true;
                dlg.OverwritePrompt = true;
                // The suggested name differs from the source, e.g. report.xlsx becomes report_已修复_
                // plus the local yyyyMMdd_HHmmss stamp plus .xlsx, so the original is not the
                // default target.
                dlg.FileName = baseName + "_已修复_" +
                               DateTime.Now.ToString("yyyyMMdd_HHmmss") + extension;

                string directory = Path.GetDirectoryName(sourcePath);
                // GetDirectoryName can return null or empty for a root or a bare file name; in
                // that case, or when the folder is gone, the dialog keeps its own starting folder.
                if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
                {
                    dlg.InitialDirectory = directory;
                }

                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    filePath = dlg.FileName;
                    return true;
                }
            }

            filePath = null;
            return false;
        }

        private static OpenFileDialog CreateDialog()
        {
            return new OpenFileDialog
            {
                Title = "选择要诊断的 Excel 文档",
                Filter = "Excel 文档 (*.xlsx;*.xlsm;*.xltx;*.xltm;*.xlsb;*.xls)|*.xlsx;*.xlsm;*.xltx;*.xltm;*.xlsb;*.xls|所有文件 (*.*)|*.*",
                FilterIndex = 1,
                RestoreDirectory = true,
                CheckFileExists = true
            };
        }
    }
}
