/*
 * Loads OOXML part DOMs from one open zip archive on demand and caches them by normalized part
 * name. Before each load it enforces three cumulative budgets: declared uncompressed bytes, number
 * of loaded parts, and time since construction, throwing AnalysisBudgetExceededException before a
 * load that would exceed them. Parts declared above the per-entry threshold are never parsed but
 * are counted. Two further caches keyed by part name hold distant-formatting results, and
 * Invalidate or Clear drop a part from all three caches so that it is reloaded and recomputed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Xml.Linq;

namespace TalveVia.Application.ExcelTools
{
    /// <summary>
    /// 按需加载并缓存 OOXML 部件 DOM。体积分析只需枚举条目即可，
    /// 不应在分析一开始就将整个工作簿的所有 XML 部件展开到内存。
    /// </summary>
    internal sealed class OpenXmlPartDocumentCache
    {
        /// <summary>
        /// 32 * 1024 * 1024 = 33,554,432 bytes per part.
        /// </summary>
        internal static readonly long DefaultLargePartThresholdBytes = 32L * 1024L * 1024L;
        /// <summary>
        /// 512 * 1024 * 1024 = 536,870,912 bytes over all loaded parts.
        /// </summary>
        internal static readonly long DefaultTotalDomBudgetBytes = 512L * 1024L * 1024L;
        internal const int DefaultDomEntryBudget = 20000;
        internal static readonly TimeSpan DefaultAnalysisTimeBudget = TimeSpan.FromMinutes(10);
        private readonly ZipArchive _archive;
        private readonly Dictionary<string, XDocument> _documents =
            new Dictionary<string, XDocument>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys are used exactly as given, but Invalidate removes only the normalized name, so a
        /// value stored under a name that Normalize would change survives invalidation.
        /// </summary>
        private readonly Dictionary<string, bool> _distantFormatting =
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, OpenXmlDistantFormattingScanner.Facts> _distantFormattingFacts =
            new Dictionary<string, OpenXmlDistantFormattingScanner.Facts>(StringComparer.OrdinalIgnoreCase);
        private readonly long _maxEntryBytes;
        private readonly long _maxTotalDomBytes;
        private readonly int _maxDomEntries;
        private readonly TimeSpan _maxAnalysisTime;
        /// <summary>
        /// Starts at construction, so the time budget covers the whole life of this instance.
        /// </summary>
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        private readonly object _sync = new object();
        /// <summary>
        /// This is the sum of declared entry lengths of loaded parts, not the memory the DOMs use.
        /// </summary>
        private long _totalDomBytes;
        private int _domEntryCount;
        private int _largePartCount;

        /// <summary>
        /// A null argument takes its default. A budget of zero makes domEntryBudget reject every
        /// load; a maxEntryBytes of zero treats every non-empty part as large.
        /// </summary>
        public OpenXmlPartDocumentCache(
            ZipArchive archive,
            long? maxEntryBytes = null,
            long? totalDomBudgetBytes = null,
            int? domEntryBudget = null,
            TimeSpan? analysisTimeBudget = null)
        {
            _archive = archive ?? throw new ArgumentNullException("archive");
            _maxEntryBytes = maxEntryBytes ?? DefaultLargePartThresholdBytes;
            _maxTotalDomBytes = totalDomBudgetBytes ?? DefaultTotalDomBudgetBytes;
            _maxDomEntries = domEntryBudget ?? DefaultDomEntryBudget;
            _maxAnalysisTime = analysisTimeBudget ?? DefaultAnalysisTimeBudget;
        }

        /// <summary>
        /// 获取当前预算消耗快照（只读），用于在报告中如实披露预算消耗情况。
        /// </summary>
        internal BudgetSnapshot GetBudgetSnapshot()
        {
            lock (_sync)
            {
                return new BudgetSnapshot
                {
                    TotalDomBytes = _totalDomBytes,
                    DomEntryCount = _domEntryCount,
                    LargePartCount = _largePartCount,
                    ElapsedMs = _stopwatch.ElapsedMilliseconds,
                    TotalDomBudgetBytes = _maxTotalDomBytes,
                    DomEntryBudget = _maxDomEntries,
                    AnalysisTimeBudgetMs = (long)_maxAnalysisTime.TotalMilliseconds
                };
            }
        }

        /// <summary>供客户端登记只计大小、不解析 XML 的超预算部件，保证报告中的计数与体积展示一致。</summary>
        internal void RecordLargePart(ZipArchiveEntry entry)
        {
            if (entry == null)
            {
                return;
            }

            // Only the count changes: no bytes are added and nothing is cached.
            lock (_sync)
            {
                _largePartCount++;
            }
        }

        /// <summary>
        /// Tests run in the order bytes, count, time. The byte test is strictly greater than, so
        /// with 500 MiB used a 12 MiB part fits and a 13 MiB part throws. The count test uses
        /// &gt;=, so a budget of 20000 allows exactly 20000 loads. Time is checked only when a load
        /// is attempted.
        /// </summary>
        private void CheckBudget(long incomingBytes)
        {
            lock (_sync)
            {
                if (_totalDomBytes + incomingBytes > _maxTotalDomBytes)
                {
                    throw new AnalysisBudgetExceededException(
                        "任务级 DOM 解压量预算超限（累计 " + (_totalDomBytes + incomingBytes) +
                        " / " + _maxTotalDomBytes + " 字节），已停止读取超大包。");
                }

                if (_domEntryCount >= _maxDomEntries)
                {
                    throw new AnalysisBudgetExceededException(
                        "任务级部件条目预算超限（" + _domEntryCount + " / " + _maxDomEntries + " 个 DOM 部件），已停止读取。");
                }

                if (_stopwatch.Elapsed > _maxAnalysisTime)
                {
                    throw new AnalysisBudgetExceededException(
                        "任务级分析时间预算超限（" + (long)_stopwatch.Elapsed.TotalMilliseconds +
                        " ms / " + (long)_maxAnalysisTime.TotalMilliseconds + " ms）。");
                }
            }
        }

        /// <summary>
        /// Uses the same strict threshold as Load; a length that cannot be read counts as not
        /// large.
        /// </summary>
        public bool IsLargePart(ZipArchiveEntry entry)
        {
            if (entry == null)
            {
                return false;
            }

            try
            {
                return entry.Length > _maxEntryBytes;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// A cached DOM is returned without any budget check. An unreadable length counts as 0
        /// bytes, but the part still uses an entry slot. Large parts are not cached, so every call
        /// for one counts again.
        /// </summary>
        public XDocument Load(ZipArchiveEntry entry)
        {
            if (entry == null)
            {
                return null;
            }

            string normalized = OpenXmlPackageRepairPlanner.Normalize(entry.FullName);
            XDocument document;
            if (_documents.TryGetValue(normalized, out document))
            {
                return document;
            }

            long declaredLength;
            try
            {
                declaredLength = entry.Length;
            }
            catch (InvalidOperationException)
            {
                declaredLength = 0L;
            }

            if (declaredLength > _maxEntryBytes)
            {
                // 大部件：不加载、不放入缓存，只计数。
                lock (_sync) { _largePartCount++; }
                return null;
            }

            // 装载前先检查累计预算，防止多个大部件叠加把内存或 CPU 耗尽。
            CheckBudget(declaredLength);
            // If LoadXml throws, the cache and the counters stay unchanged.
            document = OpenXmlPackageRepairPlanner.LoadXml(entry);
            lock (_sync)
            {
                _documents[normalized] = document;
                _domEntryCount++;
                _totalDomBytes += declaredLength;
            }
            return document;
        }

        /// <summary>
        /// compute runs only when no value is cached; if it throws, nothing is stored.
        /// </summary>
        internal bool GetDistantFormatting(string partName, Func<bool> compute)
        {
            bool value;
            if (_distantFormatting.TryGetValue(partName, out value))
            {
                return value;
            }

            value = compute();
            _distantFormatting[partName] = value;
            return value;
        }

        internal void StoreDistantFormattingFacts(string partName, OpenXmlDistantFormattingScanner.Facts facts)
        {
            if (facts != null)
            {
                _distantFormattingFacts[partName] = facts;
            }
        }

        internal bool TryGetDistantFormattingFacts(string partName, out OpenXmlDistantFormattingScanner.Facts facts)
        {
            return _distantFormattingFacts.TryGetValue(partName, out facts);
        }

        /// <summary>
        /// Budget counters are not reduced, so reloading an invalidated part consumes bytes and an
        /// entry slot again.
        /// </summary>
        internal void Invalidate(string partName)
        {
            string normalized = OpenXmlPackageRepairPlanner.Normalize(partName);
            _documents.Remove(normalized);
            _distantFormatting.Remove(normalized);
            _distantFormattingFacts.Remove(normalized);
        }

        internal void Clear()
        {
            _documents.Clear();
            _distantFormatting.Clear();
            _distantFormattingFacts.Clear();
        }

        /// <summary>
        /// Holds values copied under the lock; later loads do not change a snapshot.
        /// </summary>
        internal sealed class BudgetSnapshot
        {
            public long TotalDomBytes;
            public int DomEntryCount;
            public int LargePartCount;
            public long ElapsedMs;
            public long TotalDomBudgetBytes;
            public int DomEntryBudget;
            public long AnalysisTimeBudgetMs;
        }
    }
}
