/*
 * Immutable records that describe the parts of a legacy workbook: sheets, defined names, styles,
 * shared strings, cells, layout records, embedded objects, segments of the string table payload,
 * and coverage results. Each constructor takes every value at once and keeps it in a get-only
 * property, so an instance cannot change after it is built. Every constructor replaces a null
 * string argument with an empty string, so readers can compare or concatenate properties without
 * null checks. The cell record is the only one here that derives a value: it builds a
 * sheet-qualified address on demand.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace TalveVia.Application.ExcelTools
{
    /// <summary>
    /// One worksheet entry; its stream offset is unsigned, while the other records here store
    /// offsets as signed integers.
    /// </summary>
    internal sealed class LegacySheetFingerprint
    {
        public LegacySheetFingerprint(int index, string name, int type, int hiddenState, uint streamOffset)
        {
            Index = index; Name = name ?? ""; Type = type; HiddenState = hiddenState; StreamOffset = streamOffset;
        }

        public int Index { get; }
        public string Name { get; }
        public int Type { get; }
        public int HiddenState { get; }
        public uint StreamOffset { get; }
    }

    /// <summary>
    /// One defined name; the formula is kept only as a hash string, so two names can be compared
    /// but the formula text cannot be read back.
    /// </summary>
    internal sealed class LegacyNameFingerprint
    {
        public LegacyNameFingerprint(int index, string name, bool hidden, bool builtIn, bool sheetScoped, bool valid, bool hasRefError, string formulaSha256)
        {
            Index = index; Name = name ?? ""; Hidden = hidden; BuiltIn = builtIn; SheetScoped = sheetScoped; Valid = valid;
            HasRefError = hasRefError; FormulaSha256 = formulaSha256 ?? "";
        }

        public int Index { get; }
        public string Name { get; }
        public bool Hidden { get; }
        public bool BuiltIn { get; }
        public bool SheetScoped { get; }
        public bool Valid { get; }
        public bool HasRefError { get; }
        public string FormulaSha256 { get; }
    }

    /// <summary>
    /// A style record tied to a substream and an offset; its descriptor and raw hash default to
    /// empty when not supplied.
    /// </summary>
    internal sealed class LegacyStyleFingerprint
    {
        public LegacyStyleFingerprint(string kind, int substreamIndex, int streamOffset, string descriptor, string rawSha256)
        {
            Kind = kind ?? ""; SubstreamIndex = substreamIndex; StreamOffset = streamOffset; Descriptor = descriptor ?? ""; RawSha256 = rawSha256 ?? "";
        }

        public string Kind { get; }
        public int SubstreamIndex { get; }
        public int StreamOffset { get; }
        public string Descriptor { get; }
        public string RawSha256 { get; }
    }

    /// <summary>
    /// A shared string entry, holding the text as a hash plus its length, run count and run
    /// description.
    /// </summary>
    internal sealed class LegacyStringFingerprint
    {
        public LegacyStringFingerprint(int index, string textSha256, int charCount, bool hasRichText, int runCount, string runs, int extendedLength)
        {
            Index = index; TextSha256 = textSha256 ?? ""; CharCount = charCount; HasRichText = hasRichText;
            RunCount = runCount; Runs = runs ?? ""; ExtendedLength = extendedLength;
        }

        public int Index { get; }
        public string TextSha256 { get; }
        public int CharCount { get; }
        public bool HasRichText { get; }
        public int RunCount { get; }
        public string Runs { get; }
        public int ExtendedLength { get; }
    }

    /// <summary>
    /// One cell, identified by sheet, row and column, with hashes of its formula and cached value.
    /// </summary>
    internal sealed class LegacyCellFingerprint
    {
        public LegacyCellFingerprint(int sheetIndex, string sheetName, int row, int column, ushort recordId, int styleIndex, bool hasFormula, string formulaSha256, string cachedValueSha256)
        {
            SheetIndex = sheetIndex; SheetName = sheetName ?? ""; Row = row; Column = column; RecordId = recordId;
            StyleIndex = styleIndex; HasFormula = hasFormula; FormulaSha256 = formulaSha256 ?? ""; CachedValueSha256 = cachedValueSha256 ?? "";
        }

        public int SheetIndex { get; }
        public string SheetName { get; }
        public int Row { get; }
        public int Column { get; }
        public ushort RecordId { get; }
        public int StyleIndex { get; }
        public bool HasFormula { get; }
        public string FormulaSha256 { get; }
        public string CachedValueSha256 { get; }
        /// <summary>
        /// Built on each read from the sheet name, the column name and the row number. ColumnName
        /// is passed Column minus one: for Column 3, Row 7 and sheet Data the result is Data, then
        /// an exclamation mark, then the name for index 2, then 7. The invariant culture keeps the
        /// row digits the same under any locale.
        /// </summary>
        public string Address { get { return SheetName + "!" + LegacyWorkbookFidelitySnapshot.ColumnName(Column - 1) + Row.ToString(CultureInfo.InvariantCulture); } }
    }

    /// <summary>
    /// A layout record located by substream, offset and payload length, with a hash of its raw
    /// bytes.
    /// </summary>
    internal sealed class LegacyLayoutFingerprint
    {
        public LegacyLayoutFingerprint(int substreamIndex, string sheetName, string kind, ushort recordId, int streamOffset, int payloadLength, string rawSha256)
        {
            SubstreamIndex = substreamIndex; SheetName = sheetName ?? ""; Kind = kind ?? ""; RecordId = recordId;
            StreamOffset = streamOffset; PayloadLength = payloadLength; RawSha256 = rawSha256 ?? "";
        }

        public int SubstreamIndex { get; }
        public string SheetName { get; }
        public string Kind { get; }
        public ushort RecordId { get; }
        public int StreamOffset { get; }
        public int PayloadLength { get; }
        public string RawSha256 { get; }
    }

    /// <summary>
    /// An object record holding the same locating fields as a layout record, but without a sheet
    /// name.
    /// </summary>
    internal sealed class LegacyObjectFingerprint
    {
        public LegacyObjectFingerprint(string kind, int substreamIndex, ushort recordId, int streamOffset, int payloadLength, string rawSha256)
        {
            Kind = kind ?? ""; SubstreamIndex = substreamIndex; RecordId = recordId; StreamOffset = streamOffset;
            PayloadLength = payloadLength; RawSha256 = rawSha256 ?? "";
        }

        public string Kind { get; }
        public int SubstreamIndex { get; }
        public ushort RecordId { get; }
        public int StreamOffset { get; }
        public int PayloadLength { get; }
        public string RawSha256 { get; }
    }

    /// <summary>
    /// One piece of the string table payload, ordered by the record's stream offset and a segment
    /// index within it.
    /// </summary>
    internal sealed class LegacySstPayloadSegment
    {
        public LegacySstPayloadSegment(int recordStreamOffset, int segmentIndex, byte[] payload)
        {
            // A null payload becomes an empty array. A non-null array is stored by reference, so
            // later changes made by the caller show through Payload.
            RecordStreamOffset = recordStreamOffset; SegmentIndex = segmentIndex; Payload = payload ?? new byte[0];
        }

        public int RecordStreamOffset { get; }
        public int SegmentIndex { get; }
        public byte[] Payload { get; }
    }

    /// <summary>
    /// A named coverage result that pairs a status with a reason, which defaults to empty when
    /// null.
    /// </summary>
    internal sealed class LegacyCoverageItem
    {
        public LegacyCoverageItem(string name, LegacyCoverageStatus status, string reason)
        {
            Name = name ?? ""; Status = status; Reason = reason ?? "";
        }

        public string Name { get; }
        public LegacyCoverageStatus Status { get; }
        public string Reason { get; }
    }
}
