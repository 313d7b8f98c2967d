/*
 * Holds the size breakdown of a workbook package for display: the totals, optional per-category
 * figures, and the parts behind each category. Constructors clamp negative byte counts to zero and
 * copy input sequences into read-only lists, treating null as empty. No constructor checks that
 * the category or part sizes add up to the totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalveVia.Domain.ExcelTools
{
    /// <summary>文件清理页展示的压缩包体积构成事实，不改变候选或 changeset。</summary>
    public sealed class WorkbookSizeAnalysis
    {
        public WorkbookSizeAnalysis(long totalBytes, long packagePayloadBytes, bool isDetailed, string notice, IEnumerable<WorkbookSizeCategory> categories)
        {
            TotalBytes = Math.Max(0L, totalBytes);
            PackagePayloadBytes = Math.Max(0L, packagePayloadBytes);
            IsDetailed = isDetailed;
            Notice = notice ?? string.Empty;
            Categories = (categories ?? Enumerable.Empty<WorkbookSizeCategory>()).ToList().AsReadOnly();
        }

        public long TotalBytes { get; }
        /// <summary>
        /// With TotalBytes 10,000 and PackagePayloadBytes 9,200, PackageOverheadBytes is 800. A
        /// payload above the total gives 0 rather than a negative value.
        /// </summary>
        public long PackagePayloadBytes { get; }

        /// <summary>文件头、目录、压缩结构和文件系统元数据的剩余体积。</summary>
        public long PackageOverheadBytes => Math.Max(0L, TotalBytes - PackagePayloadBytes);
        public bool IsDetailed { get; }
        public string Notice { get; }
        public IReadOnlyList<WorkbookSizeCategory> Categories { get; }

        /// <summary>
        /// Used when no breakdown exists. The payload is zero, so PackageOverheadBytes equals the
        /// whole total, and there are no categories.
        /// </summary>
        public static WorkbookSizeAnalysis Unavailable(long totalBytes, string notice)
        {
            return new WorkbookSizeAnalysis(totalBytes, 0L, false, notice, null);
        }
    }

    public sealed class WorkbookSizeCategory
    {
        /// <summary>
        /// Compressed and uncompressed sizes are stored independently, and nothing ties them to the
        /// sizes of Parts.
        /// </summary>
        public WorkbookSizeCategory(string name, long compressedBytes, long uncompressedBytes, IEnumerable<WorkbookPackagePart> parts)
        {
            Name = name ?? string.Empty;
            CompressedBytes = Math.Max(0L, compressedBytes);
            UncompressedBytes = Math.Max(0L, uncompressedBytes);
            Parts = (parts ?? Enumerable.Empty<WorkbookPackagePart>()).ToList().AsReadOnly();
        }

        public string Name { get; }
        public long CompressedBytes { get; }
        public long UncompressedBytes { get; }
        public IReadOnlyList<WorkbookPackagePart> Parts { get; }
    }

    public sealed class WorkbookPackagePart
    {
        public WorkbookPackagePart(string partName, string category, string owner, long compressedBytes, long uncompressedBytes)
        {
            PartName = partName ?? string.Empty;
            Category = category ?? string.Empty;
            Owner = owner ?? string.Empty;
            CompressedBytes = Math.Max(0L, compressedBytes);
            UncompressedBytes = Math.Max(0L, uncompressedBytes);
        }

        public string PartName { get; }
        public string Category { get; }
        public string Owner { get; }
        public long CompressedBytes { get; }
        public long UncompressedBytes { get; }
    }
}
