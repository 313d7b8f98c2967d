/*
 * Reads the string table of a legacy binary workbook (an SST record plus its CONTINUE payloads)
 * into shared strings with rich-text format runs. It also finds and repairs runs whose character
 * indexes go backwards. ReadStrings walks the byte segments with a cursor and records the segment
 * and offset of every byte of each run's character and font index. Analyze takes the parsed
 * strings and, for each damaged one, looks for the nearest earlier string of the same shape and
 * copies its run values into a plan. Apply must get strings parsed from the same record it writes
 * to, because it overwrites the recorded byte positions in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TalveVia.Application.ExcelTools
{
    internal static class LegacySharedStringRunOrderRule
    {
        public const string Code = "REPAIR_LEGACY_SHARED_STRING_RUN_ORDER";
        public const string RuleVersion = "1.0";

        /// <summary>
        /// Works in two passes: it first gathers every rich string whose run character indexes
        /// decrease somewhere, then searches backwards for a reference string for each one.
        /// strings[candidateIndex] assumes each item's Index equals its list position, as
        /// ReadStrings assigns it.
        /// </summary>
        public static AnalysisResult Analyze(IReadOnlyList<LegacySharedString> strings)
        {
            var plans = new List<StringRepairPlan>();
            var blockers = new List<string>();
            // An empty result has no plans, so its CanApply is false.
            if (strings == null || strings.Count == 0) return new AnalysisResult(plans, blockers);

            var affected = new List<LegacySharedString>();
            foreach (var item in strings)
            {
                if (!item.HasRichText || item.Runs.Count == 0) continue;
                // previous starts at -1 so the first run is never compared; equal indexes pass and
                // only a strict decrease counts, e.g. runs 0,5,3 are flagged at 3.
                int previous = -1;
                bool regression = false;
                foreach (var run in item.Runs)
                {
                    if (previous >= 0 && run.CharIndex < previous) { regression = true; break; }
                    previous = run.CharIndex;
                }
                if (regression) affected.Add(item);
            }

            foreach (var target in affected)
            {
                // For runs 0,5,3,8 this is 2, so only runs 0 and 1 must match the reference
                // exactly.
                int firstViolation = FirstViolationIndex(target);
                StringRepairPlan match = null;
                // The nearest preceding usable string wins, and strings after the target are never
                // considered.
                for (int candidateIndex = target.Index - 1; candidateIndex >= 0; candidateIndex--)
                {
                    var candidate = strings[candidateIndex];
                    if (!IsUsableSibling(target, candidate, firstViolation)) continue;
                    // Run values are copied into new LegacyRunValue objects, so the plan keeps
                    // these numbers whatever later happens to the candidate's run objects.
                    var frozen = candidate.Runs.Select(run => new LegacyRunValue(run.CharIndex, run.FontIndex)).ToList().AsReadOnly();
                    match = new StringRepairPlan(target.Index, candidate.Index, frozen,
                        "参考字符串 #" + candidate.Index.ToString(CultureInfo.InvariantCulture)
                        + " 与目标串字符数、格式段数量一致且前缀逐段相同");
                    break;
                }
                // One target without a reference adds a blocker, which makes CanApply false for
                // the whole result even when other plans exist.
                if (match == null) blockers.Add("字符串 #" + target.Index.ToString(CultureInfo.InvariantCulture)
                    + " 的格式段字符索引非降序，但找不到同型完好参考串；本规则不使用推测值。");
                else plans.Add(match);
            }

            return new AnalysisResult(plans, blockers);
        }

        /// <summary>
        /// A reference must be rich text, have the same character count, run count and
        /// extended-data length, and its own runs must never decrease.
        /// </summary>
        private static bool IsUsableSibling(LegacySharedString target, LegacySharedString candidate, int firstViolation)
        {
            if (candidate == null || !candidate.HasRichText) return false;
            if (candidate.CharCount != target.CharCount) return false;
            if (candidate.Runs.Count != target.Runs.Count) return false;
            if (candidate.ExtendedLength != target.ExtendedLength) return false;
            int previous = -1;
            foreach (var run in candidate.Runs)
            {
                if (previous >= 0 && run.CharIndex < previous) return false;
                previous = run.CharIndex;
            }
            // 第一处违例之前的格式段视为未损坏，目标串与参考串在该范围内
            // 必须完全一致。
            for (int index = 0; index < firstViolation && index < target.Runs.Count; index++)
            {
                // For example, target runs (0,1),(5,2),(3,1) with firstViolation 2 match a
                // candidate (0,1),(5,2),(7,3); runs from index 2 on are not compared and take the
                // candidate's values.
                if (target.Runs[index].CharIndex != candidate.Runs[index].CharIndex) return false;
                if (target.Runs[index].FontIndex != candidate.Runs[index].FontIndex) return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the position of the first run whose character index is below its predecessor's,
        /// or Runs.Count when the runs never decrease.
        /// </summary>
        private static int FirstViolationIndex(LegacySharedString item)
        {
            int previous = -1;
            for (int index = 0; index < item.Runs.Count; index++)
            {
                var run = item.Runs[index];
                if (previous >= 0 && run.CharIndex < previous) return index;
                previous = run.CharIndex;
            }
            return item.Runs.Count;
        }

        /// <summary>按冻结计划改写 SST 记录；执行期发现不一致时抛出异常。</summary>
        public static int Apply(LegacyBiffLogicalRecord sstRecord, IReadOnlyList<StringRepairPlan> plans, Func<int, LegacySharedString> stringResolver)
        {
            // A null record or plan list changes nothing; the return value counts bytes whose
            // value actually differed, not runs or strings.
            if (sstRecord == null || plans == null) return 0;
            int changed = 0;
            foreach (var plan in plans)
            {
                var target = stringResolver(plan.StringIndex);
                if (target == null) throw new InvalidOperationException("执行期无法定位字符串 #" + plan.StringIndex.ToString(CultureInfo.InvariantCulture) + "。");
                // Earlier plans in this loop have already been written into the record's buffers
                // when this throws.
                if (target.Runs.Count != plan.FrozenRuns.Count)
                    throw new InvalidOperationException("字符串 #" + plan.StringIndex.ToString(CultureInfo.InvariantCulture)
                        + " 的格式段数量在执行期与冻结计划不一致，拒绝写入。");
                for (int index = 0; index < plan.FrozenRuns.Count; index++)
                {
                    var run = target.Runs[index];
                    var frozen = plan.FrozenRuns[index];
                    // The casts keep the values, because the frozen values come from 16-bit reads
                    // in ReadStrings.
                    changed += WriteUInt16(sstRecord, run.CharIndexCoordinates, (ushort)frozen.CharIndex);
                    changed += WriteUInt16(sstRecord, run.FontIndexCoordinates, (ushort)frozen.FontIndex);
                }
            }
            return changed;
        }

        /// <summary>
        /// coordinates holds one entry per byte, low byte first, so a value split across a CONTINUE
        /// boundary is written to two different buffers. Segment 0 is the record body and segment n
        /// is Continues[n-1]. For example, value 0x0103 is written as bytes 03 then 01, and
        /// rewriting bytes that already hold these values returns 0.
        /// </summary>
        private static int WriteUInt16(LegacyBiffLogicalRecord record, IReadOnlyList<PayloadCoordinate> coordinates, ushort value)
        {
            byte[] expected = new[] { (byte)(value & 0xFF), (byte)(value >> 8) };
            int changed = 0;
            for (int index = 0; index < coordinates.Count; index++)
            {
                var coordinate = coordinates[index];
                byte[] buffer = coordinate.Segment == 0 ? record.Data : record.Continues[coordinate.Segment - 1];
                if (buffer[coordinate.Offset] != expected[index]) changed++;
                buffer[coordinate.Offset] = expected[index];
            }
            return changed;
        }

        internal sealed class StringRepairPlan
        {
            public StringRepairPlan(int stringIndex, int siblingIndex, IReadOnlyList<LegacyRunValue> frozenRuns, string reason)
            {
                StringIndex = stringIndex;
                SiblingIndex = siblingIndex;
                // A null run list becomes an empty list, so Apply then rejects any target that has
                // runs.
                FrozenRuns = frozenRuns ?? new List<LegacyRunValue>().AsReadOnly();
                Reason = reason ?? string.Empty;
            }

            public int StringIndex { get; }
            public int SiblingIndex { get; }
            public IReadOnlyList<LegacyRunValue> FrozenRuns { get; }
            public string Reason { get; }
        }

        internal sealed class LegacyRunValue
        {
            public LegacyRunValue(int charIndex, int fontIndex) { CharIndex = charIndex; FontIndex = fontIndex; }
            public int CharIndex { get; }
            public int FontIndex { get; }
        }

        internal sealed class AnalysisResult
        {
            public AnalysisResult(IReadOnlyList<StringRepairPlan> plans, IReadOnlyList<string> blockers)
            {
                Plans = plans ?? new List<StringRepairPlan>().AsReadOnly();
                Blockers = blockers ?? new List<string>().AsReadOnly();
            }

            public IReadOnlyList<StringRepairPlan> Plans { get; }
            public IReadOnlyList<string> Blockers { get; }
            /// <summary>
            /// Applying needs no blockers and at least one plan.
            /// </summary>
            public bool CanApply { get { return Blockers.Count == 0 && Plans.Count > 0; } }
        }
    }

    internal static class LegacySharedStringReader
    {
        /// <summary>
        /// A fontCount of 0 or less rejects every index, and a negative index is always rejected.
        /// Otherwise 0–3 are accepted whatever fontCount is, 4 never is, and values above 4 pass
        /// up to fontCount inclusive. With fontCount 6, the indices 0–3, 5 and 6 pass.
        /// </summary>
        internal static bool IsValidRichRunFontIndex(int fontIndex, int fontCount)
        {
            if (fontCount <= 0) return false;
            if (fontIndex < 0) return false;
            if (fontIndex <= 3) return true;
            if (fontIndex == 4) return false;
            return fontIndex <= fontCount;
        }
        /// <summary>
        /// Issues are only reported when an issues list is given; either way, reading stops at the
        /// first string whose header or character data runs out.
        /// </summary>
        public static IReadOnlyList<LegacySharedString> ReadStrings(LegacyBiffLogicalRecord record, IList<string> issues)
        {
            var result = new List<LegacySharedString>();
            // The unique-string count sits at offset 4 and the first string starts at offset 8, so
            // a body shorter than 8 bytes cannot be read.
            if (record == null || record.Data.Length < 8)
            {
                if (issues != null) issues.Add("SST 记录过短，未读取共享字符串。");
                return result.AsReadOnly();
            }

            var segments = new List<byte[]> { record.Data };
            if (record.Continues != null) segments.AddRange(record.Continues);
            // A count above int.MaxValue wraps to a negative int in this unchecked cast and ends
            // reading at the next line.
            int count = (int)LegacyBiffRecordReader.ReadUInt32(record.Data, 4);
            if (count <= 0) return result.AsReadOnly();
            var cursor = new SharedStringCursor(segments);
            if (!cursor.TryAdvance(8)) return result.AsReadOnly();
            for (int stringIndex = 0; stringIndex < count; stringIndex++)
            {
                ushort charCount;
                byte flags;
                if (!cursor.TryReadUInt16(out charCount) || !cursor.TryReadByte(out flags))
                {
                    if (issues == null) break;
                    issues.Add("SST 在字符串 #" + stringIndex.ToString(CultureInfo.InvariantCulture) + " 处提前结束。");
                    break;
                }
                // Header flags: bit 0x01 means two-byte characters, 0x04 means a 32-bit
                // extended-data length follows, and 0x08 means a 16-bit run count follows. The run
                // count is read before the extended length.
                bool highByte = (flags & 0x01) != 0;
                bool extended = (flags & 0x04) != 0;
                bool rich = (flags & 0x08) != 0;
                int formatCount = 0;
                if (rich)
                {
                    ushort parsedRunCount;
                    if (!cursor.TryReadUInt16(out parsedRunCount))
                    {
                        if (issues == null) break;
                        issues.Add("SST 在字符串 #" + stringIndex.ToString(CultureInfo.InvariantCulture) + " 的格式段计数处提前结束。");
                        break;
                    }
                    formatCount = parsedRunCount;
                }
                int extendedLength = 0;
                if (extended)
                {
                    uint parsedLength;
                    if (!cursor.TryReadUInt32(out parsedLength) || parsedLength > int.MaxValue)
                    {
                        if (issues == null) break;
                        issues.Add("SST 在字符串 #" + stringIndex.ToString(CultureInfo.InvariantCulture) + " 的扩展数据长度处提前结束。");
                        break;
                    }
                    extendedLength = (int)parsedLength;
                }
                var text = new StringBuilder(charCount);
                int remaining = charCount;
                bool invalidCharacter = false;
                while (remaining > 0)
                {
                    byte flagNow;
                    // Each CONTINUE segment that resumes character data starts with a fresh option
                    // byte, so a string can switch width mid-way. For example, 10 characters with
                    // 4 one-byte units left in the body are read as 4 bytes, then option byte 0x01
                    // and 6 two-byte units from the next segment.
                    if (cursor.AtSegmentEnd)
                    {
                        if (!cursor.TryMoveToNextSegment()) { invalidCharacter = true; break; }
                        if (!cursor.TryReadByte(out flagNow)) { invalidCharacter = true; break; }
                        highByte = (flagNow & 0x01) != 0;
                    }
                    int unitBytes = highByte ? 2 : 1;
                    // With one byte left and two-byte units this is 0, and the branch below moves
                    // to the next segment without reading a character.
                    int unitsAvailable = cursor.RemainingBytesInSegment / unitBytes;
                    if (unitsAvailable <= 0)
                    {
                        // CONTINUE 重新声明头字节后，字符块之间允许夹着空的续接段。
                        if (!cursor.TryMoveToNextSegment()) { invalidCharacter = true; break; }
                        if (!cursor.TryReadByte(out flagNow)) { invalidCharacter = true; break; }
                        highByte = (flagNow & 0x01) != 0;
                        continue;
                    }
                    int unitsToRead = Math.Min(unitsAvailable, remaining);
                    text.Append(cursor.ReadChars(unitsToRead, highByte));
                    remaining -= unitsToRead;
                }
                if (invalidCharacter)
                {
                    if (issues == null) break;
                    issues.Add("SST 在字符串 #" + stringIndex.ToString(CultureInfo.InvariantCulture) + " 的字符数据处提前结束。");
                    break;
                }
                // highByte here is the width in effect after the last segment switch, which can
                // differ from the header's flag.
                var item = new LegacySharedString(stringIndex, text.ToString(), highByte, rich, extendedLength);
                for (int index = 0; index < formatCount; index++)
                {
                    // Runs do not get a new option byte at a segment start; the cursor just moves
                    // on, and each byte's coordinate records which segment it came from.
                    if (cursor.AtSegmentEnd && !cursor.TryMoveToNextSegment())
                    {
                        if (issues == null) break;
                        issues.Add("SST 在字符串 #" + stringIndex.ToString(CultureInfo.InvariantCulture) + " 的格式段处提前结束。");
                        break;
                    }
                    IReadOnlyList<PayloadCoordinate> charIndexPosition;
                    IReadOnlyList<PayloadCoordinate> fontIndexPosition;
                    ushort charIndex, fontIndex;
                    if (!cursor.TryReadUInt16WithCoordinates(out charIndex, out charIndexPosition)
                        || !cursor.TryReadUInt16WithCoordinates(out fontIndex, out fontIndexPosition)) break;
                    item.Runs.Add(new LegacySharedStringRun(charIndex, fontIndex, charIndexPosition, fontIndexPosition));
                }
                // This check only reports; out-of-range runs stay in the string, and at most the
                // first offending run of each string is reported.
                foreach (var run in item.Runs)
                    if (run.CharIndex >= item.CharCount || run.FontIndex > 32767)
                    {
                        if (issues == null) break;
                        issues.Add("SST 字符串 #" + stringIndex.ToString(CultureInfo.InvariantCulture)
                            + " 的格式段取值超出合理范围（ich=" + run.CharIndex.ToString(CultureInfo.InvariantCulture)
                            + ", ifnt=" + run.FontIndex.ToString(CultureInfo.InvariantCulture)
                            + "，字符数 " + item.CharCount.ToString(CultureInfo.InvariantCulture)
                            + "）：CONTINUE 切分点可能非法或记录已损坏。");
                        break;
                    }
                // The extended data is skipped unread; if it is cut short the string is still kept
                // before reading stops.
                if (extendedLength > 0 && !cursor.TryAdvance(extendedLength))
                {
                    if (issues != null) issues.Add("SST 在字符串 #" + stringIndex.ToString(CultureInfo.InvariantCulture) + " 的扩展数据处提前结束。");
                    result.Add(item);
                    break;
                }
                result.Add(item);
            }
            return result.AsReadOnly();
        }

        /// <summary>
        /// Counts every decrease, not every affected string, and keeps counting after maxStored
        /// details are stored. Runs 0,5,3,2 give a count of 2 (5→3 and 3→2), because previous moves
        /// on to the lower value after each violation.
        /// </summary>
        public static int CountRichRunOrderViolations(IReadOnlyList<LegacySharedString> strings, int maxStored, IList<LegacyRichTextRunViolation> violations)
        {
            int count = 0;
            if (strings == null) return 0;
            foreach (var item in strings)
            {
                int previous = -1;
                for (int index = 0; index < item.Runs.Count; index++)
                {
                    var run = item.Runs[index];
                    if (previous >= 0 && run.CharIndex < previous)
                    {
                        count++;
                        if (violations != null && violations.Count < maxStored) violations.Add(new LegacyRichTextRunViolation(item.Index, index, run.CharIndex, previous));
                    }
                    previous = run.CharIndex;
                }
            }
            return count;
        }

        /// <summary>
        /// Produces pairs of the form "charIndex:fontIndex" joined by commas, e.g. "0:1,5:2".
        /// </summary>
        public static string DescribeRuns(LegacySharedString item)
        {
            if (item == null || item.Runs.Count == 0) return string.Empty;
            var builder = new StringBuilder();
            foreach (var run in item.Runs)
            {
                if (builder.Length > 0) builder.Append(',');
                builder.Append(run.CharIndex.ToString(CultureInfo.InvariantCulture)).Append(':').Append(run.FontIndex.ToString(CultureInfo.InvariantCulture));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Moves through the segment list with an index and offset, and any read that reaches the
        /// end of a segment carries on at offset 0 of the next one. It never reads option bytes
        /// itself; ReadStrings handles them.
        /// </summary>
        private sealed class SharedStringCursor
        {
            private readonly IList<byte[]> _segments;
            private int _segmentIndex;
            private int _offset;

            public SharedStringCursor(IList<byte[]> segments) { _segments = segments; }
            /// <summary>
            /// Also true once every segment has been used up.
            /// </summary>
            public bool AtSegmentEnd { get { return _segmentIndex >= _segments.Count || _offset >= _segments[_segmentIndex].Length; } }

            public int RemainingBytesInSegment
            {
                get
                {
                    if (_segmentIndex >= _segments.Count) return 0;
                    return _segments[_segmentIndex].Length - _offset;
                }
            }

            /// <summary>
            /// Once it moves past the last segment, the cursor stays there and all later reads
            /// fail.
            /// </summary>
            public bool TryMoveToNextSegment() { _segmentIndex++; _offset = 0; return _segmentIndex < _segments.Count; }

            /// <summary>
            /// Skips bytes across segment boundaries, e.g. advancing 8 over a 5-byte remainder
            /// takes 5 here and 3 from the next segment.
            /// </summary>
            public bool TryAdvance(int count)
            {
                while (count > 0)
                {
                    if (AtSegmentEnd && !TryMoveToNextSegment()) return false;
                    int step = Math.Min(RemainingBytesInSegment, count);
                    _offset += step;
                    count -= step;
                }
                return true;
            }

            public bool TryReadByte(out byte value)
            {
                value = 0;
                if (AtSegmentEnd && !TryMoveToNextSegment()) return false;
                value = _segments[_segmentIndex][_offset++];
                return true;
            }

            public bool TryReadUInt16(out ushort value)
            {
                value = 0;
                byte low, high;
                if (!TryReadByte(out low) || !TryReadByte(out high)) return false;
                value = (ushort)(low | (high << 8));
                return true;
            }

            /// <summary>
            /// On success coordinates holds two entries, low byte then high; on failure it is empty
            /// even if one byte was consumed.
            /// </summary>
            public bool TryReadUInt16WithCoordinates(out ushort value, out IReadOnlyList<PayloadCoordinate> coordinates)
            {
                value = 0;
                coordinates = new List<PayloadCoordinate>().AsReadOnly();
                var collected = new List<PayloadCoordinate>(2);
                byte low;
                if (!TryReadByteWithCoordinate(out low, collected)) return false;
                byte high;
                if (!TryReadByteWithCoordinate(out high, collected)) return false;
                value = (ushort)(low | (high << 8));
                coordinates = collected.AsReadOnly();
                return true;
            }

            private bool TryReadByteWithCoordinate(out byte value, IList<PayloadCoordinate> coordinates)
            {
                value = 0;
                if (AtSegmentEnd && !TryMoveToNextSegment()) return false;
                coordinates.Add(new PayloadCoordinate(_segmentIndex, _offset));
                value = _segments[_segmentIndex][_offset++];
                return true;
            }

            public bool TryReadUInt32(out uint value)
            {
                value = 0;
                byte b0, b1, b2, b3;
                if (!TryReadByte(out b0) || !TryReadByte(out b1) || !TryReadByte(out b2) || !TryReadByte(out b3)) return false;
                value = (uint)b0 | ((uint)b1 << 8) | ((uint)b2 << 16) | ((uint)b3 << 24);
                return true;
            }

            /// <summary>
            /// ReadStrings keeps count within the current segment. Two-byte units become UTF-16
            /// code units as they are, and one-byte units map to U+0000–U+00FF.
            /// </summary>
            public string ReadChars(int count, bool highByte)
            {
                var text = new StringBuilder(count);
                for (int index = 0; index < count; index++)
                {
                    if (AtSegmentEnd && !TryMoveToNextSegment()) break;
                    if (highByte)
                    {
                        byte low, high;
                        if (!TryReadByte(out low) || !TryReadByte(out high)) break;
                        text.Append((char)(low | (high << 8)));
                    }
                    else
                    {
                        byte value;
                        if (!TryReadByte(out value)) break;
                        text.Append((char)value);
                    }
                }
                return text.ToString();
            }
        }
    }
}
