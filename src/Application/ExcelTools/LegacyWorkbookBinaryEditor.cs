/*
 * Writes repaired rich-text run values back into a legacy compound-file workbook.
 * ApplySharedStringRunOrder opens the container, parses its workbook stream into logical records
 * and re-parses each SST record. It then patches the run bytes of those records in place through
 * LegacySharedStringRunOrderRule.Apply. When any byte changed, Rebuild serializes all records back
 * into a stream, and the whole container is rewritten with every stream, replacing only the
 * workbook stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace TalveVia.Application.ExcelTools
{
    /// <summary>记录主体（段 0）或其 CONTINUE 载荷中的字节坐标。</summary>
    internal sealed class PayloadCoordinate
    {
        public PayloadCoordinate(int segment, int offset)
        {
            Segment = segment;
            Offset = offset;
        }

        public int Segment { get; }
        public int Offset { get; }
    }

    internal static class LegacyWorkbookStreamRewriter
    {
        /// <summary>
        /// Each record is written as a 4-byte little-endian id/length header followed by its
        /// payload, then each continuation as a 0x003C record. Apply only overwrites bytes, so
        /// payload lengths and split points stay as they were read.
        /// </summary>
        public static byte[] Rebuild(IReadOnlyList<LegacyBiffLogicalRecord> records)
        {
            var result = new MemoryStream();
            foreach (var record in records)
            {
                WriteRecord(result, record.Id, record.Data);
                foreach (var continuation in record.Continues) WriteRecord(result, 0x003C, continuation);
            }
            return result.ToArray();
        }

        private static void WriteRecord(Stream stream, ushort id, byte[] payload)
        {
            payload = payload ?? new byte[0];
            // The header stores the length in 16 bits, so larger payloads cannot be written.
            if (payload.Length > 0xFFFF) throw new InvalidDataException("记录长度超出 BIFF 上限。");
            stream.WriteByte((byte)(id & 0xFF));
            stream.WriteByte((byte)(id >> 8));
            stream.WriteByte((byte)(payload.Length & 0xFF));
            stream.WriteByte((byte)(payload.Length >> 8));
            stream.Write(payload, 0, payload.Length);
        }
    }

    internal static class LegacyWorkbookBinaryEditor
    {
        public static IReadOnlyList<LegacyBiffLogicalRecord> ReadRecords(string filePath, out LegacyCompoundFileDocument document, out string error)
        {
            document = null;
            error = string.Empty;
            if (!LegacyCompoundFileReader.TryOpen(filePath, out document, out error)) return null;
            // The "Workbook" stream is looked up first, then "Book".
            var stream = document.FindStream("Workbook") ?? document.FindStream("Book");
            if (stream == null) { error = "缺少 Workbook/Book 工作簿流。"; return null; }
            byte[] bytes = document.ReadStream(stream);
            if (bytes == null) { error = "工作簿流无法读取。"; return null; }
            // Parse issues from record reading are collected into a throwaway list and not
            // returned.
            return LegacyBiffRecordReader.Read(bytes, new List<string>());
        }

        public static EditResult ApplySharedStringRunOrder(string filePath, IReadOnlyList<LegacySharedStringRunOrderRule.StringRepairPlan> plans, CancellationToken cancellationToken)
        {
            // An empty plan list succeeds without opening the file.
            if (plans == null || plans.Count == 0) return new EditResult(true, 0, string.Empty);
            cancellationToken.ThrowIfCancellationRequested();
            LegacyCompoundFileDocument document;
            string error;
            var records = ReadRecords(filePath, out document, out error);
            if (records == null) return new EditResult(false, 0, error);
            int changedBytes = 0;
            foreach (var record in records.Where(item => item.Id == LegacyWorkbookReader.SstId))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var strings = LegacySharedStringReader.ReadStrings(record, new List<string>());
                try
                {
                    // Plans are matched only by index, so with several SST records a plan applies
                    // to each one that has enough strings.
                    var ownPlans = plans.Where(plan => plan.StringIndex < strings.Count).ToArray();
                    if (ownPlans.Length == 0) continue;
                    changedBytes += LegacySharedStringRunOrderRule.Apply(record, ownPlans,
                        index => index < strings.Count ? strings[index] : null);
                }
                catch (InvalidOperationException exception)
                {
                    return new EditResult(false, changedBytes, exception.Message);
                }
            }
            // When no byte differs, the file is left untouched and success is returned.
            if (changedBytes == 0) return new EditResult(true, 0, string.Empty);
            cancellationToken.ThrowIfCancellationRequested();
            var workbookStream = document.FindStream("Workbook") ?? document.FindStream("Book");
            byte[] rebuilt = LegacyWorkbookStreamRewriter.Rebuild(records);
            var replacements = new List<CompoundStreamInput>();
            // Every stream is read back and passed to the writer; the workbook stream is found by
            // ordinal name comparison and gets the rebuilt bytes.
            foreach (var storage in document.Streams)
            {
                if (storage.ObjectType != CompoundObjectType.Stream) continue;
                replacements.Add(new CompoundStreamInput(storage.Name,
                    string.Equals(storage.Name, workbookStream.Name, StringComparison.Ordinal) ? rebuilt : document.ReadStream(storage),
                    storage.DirectoryEntry));
            }
            // Only I/O, access and invalid-data exceptions turn into a failed result; any other
            // exception propagates.
            try { LegacyCompoundFileWriter.Write(filePath, replacements, document); }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is InvalidDataException)
                { return new EditResult(false, changedBytes, "容器写回失败: " + exception.Message); }
            return new EditResult(true, changedBytes, string.Empty);
        }

        internal sealed class EditResult
        {
            public EditResult(bool succeeded, int changedBytes, string error)
            {
                Succeeded = succeeded;
                ChangedBytes = changedBytes;
                Error = error ?? string.Empty;
            }

            public bool Succeeded { get; }
            public int ChangedBytes { get; }
            public string Error { get; }
        }
    }
}
