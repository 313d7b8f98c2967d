/*
 * Keeps repaired workbook outputs in per-call batch folders under a root directory, by default
 * under the user's local application data. CreateOutputPath first purges old batch folders and
 * then creates a new dated, GUID-named folder. It also records, in an in-memory dictionary guarded
 * by a lock, which source paths that output must never overwrite. SaveAs copies a registered
 * output to a chosen destination only if the extension matches and the destination is none of
 * those protected paths. That is checked by full-path text and, when SameFileIdentity is set, by
 * file identity. Records exist only in this instance, so an instance can save only outputs it
 * created itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace TalveVia.Application.ExcelTools
{
    public sealed class WorkbookRepairArtifactStore
    {
        private readonly string _rootDirectory;

        /// <summary>
        /// Optional callback given (destination, protectedPath) that returns true when both name
        /// the same physical file. When null, only the path-text comparison guards saves, and any
        /// exception it throws makes the save refuse.
        /// </summary>
        public Func<string, string, bool> SameFileIdentity { get; set; }

        public WorkbookRepairArtifactStore()
            : this(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TalveVia",
                "RepairResults"))
        {
        }

        /// <summary>
        /// Keyed by the exact path string CreateOutputPath returned, compared case-insensitively,
        /// and never pruned when old folders are deleted.
        /// </summary>
        private readonly Dictionary<string, ArtifactRecord> _artifacts = new Dictionary<string, ArtifactRecord>(StringComparer.OrdinalIgnoreCase);
        private readonly object _sync = new object();

        public WorkbookRepairArtifactStore(string rootDirectory)
        {
            if (string.IsNullOrWhiteSpace(rootDirectory))
            {
                throw new ArgumentException("修复结果缓存目录不能为空。", nameof(rootDirectory));
            }

            _rootDirectory = Path.GetFullPath(rootDirectory);
        }

        /// <summary>
        /// Creates the batch folder but not the file. The path looks like
        /// &lt;root&gt;\&lt;yyyyMMdd&gt;\&lt;32 hex
        /// digits&gt;\&lt;name&gt;_已修复_&lt;yyyyMMdd_HHmmss&gt;&lt;ext&gt;, and the caller must
        /// write the repaired workbook there.
        /// </summary>
        public string CreateOutputPath(string sourcePath, string originalPath = null, string workingPath = null)
        {
            // Runs on every call with a seven-day limit, so files from earlier sessions disappear
            // once their date folder ages out.
            CleanupExpired(TimeSpan.FromDays(7));

            string batchDirectory = Path.Combine(
                _rootDirectory,
                DateTime.Now.ToString("yyyyMMdd"),
                Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(batchDirectory);

            string extension = Path.GetExtension(sourcePath);
            string baseName = Path.GetFileNameWithoutExtension(sourcePath);
            // A null sourcePath gives a null base name and extension, which become "workbook" with
            // no extension.
            string safeName = SanitizeFileName(baseName);
            string outputPath = Path.Combine(
                batchDirectory,
                safeName + "_已修复_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + extension);

            lock (_sync)
            {
                _artifacts[outputPath] = CreateRecord(outputPath, sourcePath, originalPath, workingPath);
            }

            return outputPath;
        }

        private ArtifactRecord CreateRecord(string cachedPath, string sourcePath, string originalPath, string workingPath)
        {
            var protectedPaths = new List<string>();
            AddProtectedPath(protectedPaths, sourcePath);
            AddProtectedPath(protectedPaths, originalPath);
            AddProtectedPath(protectedPaths, workingPath);
            return new ArtifactRecord(cachedPath, protectedPaths);
        }

        /// <summary>
        /// Stores full paths without duplicates, ignoring case; blank paths and paths GetFullPath
        /// rejects are silently skipped.
        /// </summary>
        private void AddProtectedPath(List<string> protectedPaths, string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                string fullPath = Path.GetFullPath(path);
                if (!protectedPaths.Contains(fullPath, StringComparer.OrdinalIgnoreCase))
                    protectedPaths.Add(fullPath);
            }
            catch
            {
                // 路径无效时忽略该保护路径。
            }
        }

        public void SaveAs(string cachedPath, string destinationPath)
        {
            SaveAsInternal(cachedPath, destinationPath, null);
        }

        public void SaveAs(string cachedPath, string destinationPath, string protectedSourcePath)
        {
            SaveAsInternal(cachedPath, destinationPath, protectedSourcePath);
        }

        private void SaveAsInternal(string cachedPath, string destinationPath, string extraProtectedPath)
        {
            // Existence is checked before the record, so a registered output whose folder was
            // already cleaned up reports FileNotFoundException.
            if (string.IsNullOrWhiteSpace(cachedPath) || !File.Exists(cachedPath))
            {
                throw new FileNotFoundException("找不到修复结果缓存文件或产物记录。", cachedPath);
            }

            ArtifactRecord record;
            lock (_sync)
            {
                // The lookup uses cachedPath as given, not normalised, so callers must pass back
                // the string CreateOutputPath returned.
                if (!_artifacts.TryGetValue(cachedPath, out record))
                {
                    throw new InvalidOperationException("该修复结果没有关联的产物保护记录，请重新生成修复文件后再保存。");
                }
            }

            string source = Path.GetFullPath(cachedPath);
            string destination = Path.GetFullPath(destinationPath);
            // Saving onto the cached file itself returns without copying anything.
            if (StringComparer.OrdinalIgnoreCase.Equals(source, destination)) return;

            // Compared ignoring case, so .XLSX to .xlsx is allowed but .xlsx to .xlsm is refused.
            if (!StringComparer.OrdinalIgnoreCase.Equals(Path.GetExtension(source), Path.GetExtension(destination)))
            {
                throw new InvalidOperationException("保存文件必须保持修复结果的扩展名。");
            }

            string directory = Path.GetDirectoryName(destination);
            // For example a destination that is a drive root has no parent directory.
            if (string.IsNullOrEmpty(directory)) throw new InvalidOperationException("无法确定保存目录。");
            Directory.CreateDirectory(directory);

            // A copy, so the extra protected path applies to this save only and the stored record
            // stays unchanged.
            var protectedPaths = new List<string>(record.ProtectedPaths);
            if (!string.IsNullOrWhiteSpace(extraProtectedPath))
            {
                AddProtectedPath(protectedPaths, extraProtectedPath);
            }
            RejectIfProtected(destination, protectedPaths);

            // 先把修复结果以临时名复制到目标目录，再用 File.Replace 以临时文件替换目标。
            string tempDestination = Path.Combine(
                directory,
                ".talvevia-save-" + Guid.NewGuid().ToString("N") + ".tmp");

            try
            {
                // The GUID name in the destination folder keeps this copy from clashing, and
                // overwrite=false makes any clash throw instead of clobbering.
                File.Copy(source, tempDestination, false);

                if (File.Exists(destination))
                {
                    // replaceBackup=null 表示不保留备份。
                    File.Replace(tempDestination, destination, null, true);
                }
                else
                {
                    // Move is used only when no destination exists, because File.Replace requires
                    // an existing file to replace.
                    File.Move(tempDestination, destination);
                }
            }
            finally
            {
                // 无论成败都把临时文件清掉，避免残留。
                if (File.Exists(tempDestination))
                {
                    // After a successful Replace or Move the temporary name no longer exists, so
                    // this deletion only runs when a step failed.
                    File.Delete(tempDestination);
                }
            }
        }


        /// <summary>
        /// Every protected path is first compared as text, and only then are the existing ones
        /// passed to the identity callback; this second pass can catch hard links or aliases that
        /// differ in spelling.
        /// </summary>
        private void RejectIfProtected(string destination, IReadOnlyList<string> protectedPaths)
        {
            foreach (string protectedPath in protectedPaths)
            {
                if (StringComparer.OrdinalIgnoreCase.Equals(destination, protectedPath))
                {
                    throw new InvalidOperationException("不能把修复结果保存到修复前的源文件或其快照上。请选择其他保存位置；原文件保持不变。");
                }
            }

            if (SameFileIdentity == null) return;
            foreach (string protectedPath in protectedPaths)
            {
                // Protected paths that no longer exist cannot share identity with the destination
                // and are skipped.
                if (!File.Exists(protectedPath)) continue;
                bool sameFile;
                try { sameFile = SameFileIdentity(destination, protectedPath); }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("无法验证目标文件与源文件的关系，已拒绝保存。请确认目标不是原文件或其别名后重试。", ex);
                }
                if (sameFile)
                {
                    throw new InvalidOperationException("保存目标与修复前的源文件是同一文件（或硬链接/别名），已拒绝覆盖。原文件保持不变。");
                }
            }
        }

        /// <summary>
        /// Only the top-level folders under the root, which are the date folders, are judged by
        /// their own last-write time in UTC and deleted recursively. For example, with seven days,
        /// a folder last written eight days ago goes, batch folders and all. Errors are swallowed
        /// per folder.
        /// </summary>
        public void CleanupExpired(TimeSpan maximumAge)
        {
            if (!Directory.Exists(_rootDirectory)) return;
            DateTime cutoff = DateTime.UtcNow.Subtract(maximumAge);

            foreach (string directory in Directory.GetDirectories(_rootDirectory))
            {
                try
                {
                    if (Directory.GetLastWriteTimeUtc(directory) < cutoff)
                        Directory.Delete(directory, true);
                }
                catch
                {
                    // 结果缓存目录可能尚被其他进程打开，清理失败不能影响主流程。
                }
            }
        }

        /// <summary>
        /// Each character invalid in file names becomes '_', for example "a:b" gives "a_b". A null
        /// or blank result becomes "workbook".
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            string safe = value ?? "workbook";
            foreach (char invalChar in Path.GetInvalidFileNameChars())
                safe = safe.Replace(invalChar, '_');
            return string.IsNullOrWhiteSpace(safe) ? "workbook" : safe;
        }

        /// <summary>
        /// Holds the paths that a save of one cached output must refuse to overwrite.
        /// </summary>
        private sealed class ArtifactRecord
        {
            public ArtifactRecord(string cachedPath, IReadOnlyList<string> protectedPaths)
            {
                CachedPath = cachedPath;
                ProtectedPaths = protectedPaths;
            }

            public string CachedPath { get; }
            public IReadOnlyList<string> ProtectedPaths { get; }
        }
    }
}
