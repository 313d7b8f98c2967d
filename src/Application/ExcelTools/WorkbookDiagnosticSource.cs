/*
 * Describes the workbook file a diagnostic opens. FromFile wraps a file the user picked, in place,
 * as external, and never deletes it. FromOwnedSnapshot wraps a temporary copy, keeping the
 * user-facing name and original path, and deletes that copy on Dispose. Every path is made
 * absolute at construction.
 */
using System;
using System.IO;
using System.Threading;

namespace TalveVia.Application.ExcelTools
{
    public sealed class WorkbookDiagnosticSource : IDisposable
    {
        private readonly bool _ownsWorkingPath;
        /// <summary>
        /// Starts at 0 and is set to 1 atomically by the first Dispose, so repeated or concurrent
        /// calls try the deletion at most once.
        /// </summary>
        private int _disposed;

        private WorkbookDiagnosticSource(
            string workingPath,
            string displayName,
            string originalPath,
            bool isExternalFile,
            bool ownsWorkingPath)
        {
            if (string.IsNullOrWhiteSpace(workingPath))
            {
                throw new ArgumentException("诊断源路径不能为空。", nameof(workingPath));
            }
            WorkingPath = Path.GetFullPath(workingPath);
            // A blank display name falls back to the working file's own name.
            DisplayName = string.IsNullOrWhiteSpace(displayName)
                ? Path.GetFileName(WorkingPath)
                : displayName;
            // A null original path is stored as empty, so readers never see null.
            OriginalPath = originalPath ?? string.Empty;
            IsExternalFile = isExternalFile;
            _ownsWorkingPath = ownsWorkingPath;
        }

        /// <summary>供 Excel COM 打开的完整文件路径。</summary>
        public string WorkingPath { get; }

        /// <summary>用户可见的文件名。临时副本不会把内部文件名暴露给用户。</summary>
        public string DisplayName { get; }

        /// <summary>诊断对象的原始路径。</summary>
        public string OriginalPath { get; }

        public bool IsExternalFile { get; }

        public static WorkbookDiagnosticSource FromFile(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("未选择要诊断的文件。", nameof(filePath));
            }
            var fullPath = Path.GetFullPath(filePath);
            return new WorkbookDiagnosticSource(fullPath, Path.GetFileName(fullPath), fullPath, true, false);
        }

        public static WorkbookDiagnosticSource FromOwnedSnapshot(string snapshotPath, string displayName, string originalPath)
        {
            return new WorkbookDiagnosticSource(snapshotPath, displayName, originalPath, false, true);
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0 || !_ownsWorkingPath)
            {
                return;
            }
            try
            {
                if (File.Exists(WorkingPath))
                {
                    var attributes = File.GetAttributes(WorkingPath);
                    // The read-only flag is cleared first because File.Delete fails on read-only
                    // files.
                    if ((attributes & FileAttributes.ReadOnly) != 0)
                    {
                        File.SetAttributes(WorkingPath, attributes & ~FileAttributes.ReadOnly);
                    }
                    File.Delete(WorkingPath);
                }
            }
            catch
            {
                // 临时副本属于诊断期资源；不要用清理失败掩盖诊断结论
            }
        }
    }
}
