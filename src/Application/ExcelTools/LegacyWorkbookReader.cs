/*
 * Parses a legacy binary (BIFF5/BIFF8) workbook stream into a LegacyWorkbookModel. Read first
 * splits the bytes into logical records through LegacyBiffRecordReader and takes the BIFF version
 * from the first BOF. It then walks the globals substream, collecting sheets, defined names,
 * SUPBOOK and EXTERNSHEET entries, shared-string run checks, the code page and counters, in stream
 * order. Next it groups the later BOF..EOF substreams, matches each BOUNDSHEET entry to one, and
 * parses that sheet's cells, hidden rows and columns, merges, drawings and data validations.
 * BiffVersion and StringEncoding are stored on the model first and then read by the later parsers,
 * and any problems are appended to the optional issues list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TalveVia.Application.ExcelTools
{
    /// <summary>
    /// Every member is static and keeps no state between calls, so all results travel through the
    /// model, the lists passed in and the issues list.
    /// </summary>
    internal static class LegacyWorkbookReader
    {
        /// <summary>
        /// Record type identifiers that are compared with each logical record's Id in the globals
        /// and sheet switches below.
        /// </summary>
        public const ushort BoundSheetId = 0x0085;
        public const ushort NameId = 0x0018;
        public const ushort SupbookId = 0x01AE;
        public const ushort ExternSheetId = 0x0017;
        public const ushort SstId = 0x00FC;
        public const ushort CodePageId = 0x0042;
        public const ushort FilePassId = 0x002F;
        public const ushort PasswordId = 0x0013;
        public const ushort FontId = 0x0031;
        public const ushort XfId = 0x00E0;
        public const ushort XfBiff5Id = 0x0001;
        public const ushort FormatId = 0x001E;
        public const ushort StyleRecordId = 0x0293;
        public const ushort ExternNameId = 0x01A2;
        public const ushort BofId = 0x0809;
        public const ushort EofId = 0x000A;
        public const ushort FormulaId = 0x0006;
        public const ushort StringId = 0x0207;
        public const ushort LabelSstId = 0x00FD;
        public const ushort NumberId = 0x0203;
        public const ushort RkId = 0x027E;
        public const ushort MulRkId = 0x00BD;
        public const ushort BlankId = 0x0201;
        public const ushort MulBlankId = 0x00BE;
        public const ushort BoolErrId = 0x0205;
        public const ushort LabelBiff5Id = 0x0204;
        public const ushort RStringId = 0x00D6;
        public const ushort RowId = 0x0208;
        public const ushort ColInfoId = 0x007D;
        public const ushort DimensionsId = 0x0200;
        public const ushort MergeCellsId = 0x00E5;
        public const ushort ObjId = 0x005D;
        public const ushort MsodrawingId = 0x00EC;
        public const ushort MsodrawingGroupId = 0x00EB;
        public const ushort NoteId = 0x001C;
        public const ushort DataValidationId = 0x01B5;
        public const ushort DataValidationsId = 0x01B7;
        public const ushort DvalId = 0x01B2;
        public const ushort ShrFmlaId = 0x04BC;
        /// <summary>
        /// CONTINUE records are skipped in both switches and are neither parsed nor counted as
        /// unknown.
        /// </summary>
        private const ushort ContinueId = 0x003C;
        /// <summary>
        /// Upper bound handed to LegacySharedStringReader for how many rich-text violation samples
        /// are kept in the list; it does not bound the stored count itself.
        /// </summary>
        private const int MaxStoredRichTextViolations = 200;

        /// <summary>
        /// Never returns null. On a short stream, or one with no usable BOF, the model comes back
        /// holding only what was set before the early return, with an explanatory message added to
        /// issues when a list was given.
        /// </summary>
        public static LegacyWorkbookModel Read(byte[] workbookStream, IList<string> issues)
        {
            var model = new LegacyWorkbookModel();
            // Anything shorter than 8 bytes is rejected before record splitting. Every write to
            // issues is guarded because callers may pass null.
            if (workbookStream == null || workbookStream.Length < 8)
            {
                if (issues != null) issues.Add("工作簿流为空或过短，无法解析。");
                return model;
            }

            // The raw record list is stored on the model before any validation, so it is available
            // even when the BOF check below fails.
            IReadOnlyList<LegacyBiffLogicalRecord> records = LegacyBiffRecordReader.Read(workbookStream, issues);
            model.Records = records;

            // Sums the size of every record in the stream, including the sheet substreams, not
            // just the globals.
            foreach (LegacyBiffLogicalRecord record in records) model.TotalRecordBytes += record.TotalBytes;

            LegacyBiffLogicalRecord firstBof = FindFirstBof(records);
            // The BOF must carry at least 4 data bytes. Otherwise there is no version to read and
            // no sheets are parsed.
            if (firstBof == null || firstBof.Data.Length < 4)
            {
                if (issues != null) issues.Add("工作簿流缺少全局 BOF 记录，记录流可能损坏。");
                return model;
            }
            // A BOF version of 0x0600 gives 8 and 0x0500 gives 5; anything else gives 0. Every
            // later check is BiffVersion >= 8, so a version of 0 takes the BIFF5 layouts.
            model.BiffVersion = firstBof.BofVersion == 0x0600 ? 8 : firstBof.BofVersion == 0x0500 ? 5 : 0;

            var sheets = new List<LegacySheetInfo>();
            var names = new List<LegacyDefinedName>();
            var supbooks = new List<LegacySupbook>();
            var externSheetEntries = new List<LegacyExternSheetEntry>();
            int unknownCount = 0;
            long unknownBytes = 0;
            var richTextViolations = new List<LegacyRichTextRunViolation>();
            int richTextViolationCount = 0;
            // Handles globals records in stream order. This matters because CODEPAGE changes
            // model.StringEncoding, which the BOUNDSHEET and NAME parsers read as they are
            // reached.
            foreach (LegacyBiffLogicalRecord record in records)
            {
                // Index 0 marks the globals substream. Records from sheet substreams are handled
                // later through GroupSubstreams.
                if (record.SubstreamIndex != 0) continue;
                switch (record.Id)
                {
                    case EofId:
                    case ContinueId:
                    case BofId:
                        break;
                    case BoundSheetId:
                        ParseBoundSheet(record, model, sheets, issues);
                        break;
                    case NameId:
                        ParseName(record, model, names);
                        break;
                    case SupbookId:
                        ParseSupbook(record, model, supbooks);
                        break;
                    case ExternSheetId:
                        ParseExternSheet(record, model, externSheetEntries);
                        break;
                    case SstId:
                        // The first u32 of SST is stored only when at least 8 bytes are present.
                        // If several SST records appear, the last one sets both the count and the
                        // violation total.
                        if (record.Data.Length >= 8) model.SharedStringCount = (int)LegacyBiffRecordReader.ReadUInt32(record.Data, 0);
                        richTextViolationCount = ScanSharedStringRichRuns(record, richTextViolations);
                        break;
                    case FontId:
                        model.FontCount++;
                        break;
                    case CodePageId:
                        if (record.Data.Length >= 2)
                        {
                            model.CodePage = LegacyBiffRecordReader.ReadUInt16(record.Data, 0);
                            // Only records after this one see the new encoding. Earlier BOUNDSHEET
                            // or NAME records keep whatever encoding the model already held.
                            model.StringEncoding = ResolveEncoding(model.CodePage);
                        }
                        break;
                    case FilePassId:
                        model.IsEncrypted = true;
                        break;
                    case PasswordId:
                        model.IsProtected = true;
                        break;
                    case XfId:
                    case XfBiff5Id:
                        model.XfCount++;
                        break;
                    default:
                        // Records that fall through the explicit cases count as unknown only when
                        // they are also absent from IsKnownGlobalsRecord. Those records are
                        // counted but never parsed.
                        if (!IsKnownGlobalsRecord(record.Id))
                        {
                            unknownCount++;
                            unknownBytes += record.TotalBytes;
                        }
                        break;
                }
            }

            // Each collection is exposed as a read-only wrapper over the list built above.
            model.Sheets = sheets.AsReadOnly();
            model.DefinedNames = names.AsReadOnly();
            model.Supbooks = supbooks.AsReadOnly();
            model.ExternSheetEntries = externSheetEntries.AsReadOnly();
            model.UnknownRecordCount = unknownCount;
            model.UnknownRecordBytes = unknownBytes;
            model.RichTextRunOrderViolationCount = richTextViolationCount;
            model.RichTextRunViolations = richTextViolations.AsReadOnly();

            var sheetsData = new List<LegacySheetData>();
            var substreams = GroupSubstreams(records);
            bool allFormulasParsed = true;
            // Each BOUNDSHEET entry yields exactly one LegacySheetData, in BOUNDSHEET order, even
            // when no substream can be found for it.
            for (int i = 0; i < sheets.Count; i++)
            {
                LegacySheetInfo sheetInfo = sheets[i];
                LegacyBiffLogicalRecord sheetBof = null;
                IReadOnlyList<LegacyBiffLogicalRecord> sheetRecords = null;
                foreach (KeyValuePair<LegacyBiffLogicalRecord, IReadOnlyList<LegacyBiffLogicalRecord>> substream in substreams)
                {
                    // The main match is the substream whose BOF sits at the stream offset that the
                    // BOUNDSHEET record declared. BOFs with version 0 are excluded from this
                    // match.
                    if (substream.Key.BofVersion != 0 && substream.Key.StreamOffset == (int)sheetInfo.StreamOffset)
                    {
                        sheetBof = substream.Key;
                        sheetRecords = substream.Value;
                        break;
                    }
                }
                // When no offset matches, the i-th grouped substream is used by position. This
                // fallback does not check the BOF version.
                if (sheetBof == null && i < substreams.Count)
                {
                    sheetBof = substreams[i].Key;
                    sheetRecords = substreams[i].Value;
                }
                // With no records, ParseSheet returns only the name, the index and a SubstreamType
                // of 0.
                if (sheetRecords == null) sheetRecords = new List<LegacyBiffLogicalRecord>().AsReadOnly();
                LegacySheetData sheetData = ParseSheet(sheetInfo, sheetBof, sheetRecords, model, issues);
                sheetsData.Add(sheetData);
                // One sheet with an unparsed formula or data validation marks the whole workbook
                // as not fully parsed.
                if (!sheetData.FormulasParsed) allFormulasParsed = false;
            }
            model.SheetData = sheetsData.AsReadOnly();
            model.AllFormulasParsed = allFormulasParsed;

            return model;
        }

        /// <summary>
        /// The first BOF counts only if every record before it has SubstreamIndex -1. The first
        /// record with any other index ends the search with null.
        /// </summary>
        private static LegacyBiffLogicalRecord FindFirstBof(IReadOnlyList<LegacyBiffLogicalRecord> records)
        {
            foreach (LegacyBiffLogicalRecord record in records)
            {
                if (record.IsBof) return record;
                if (record.SubstreamIndex != -1) return null;
            }
            return null;
        }

        /// <summary>
        /// Builds one group per sheet-level BOF (SubstreamIndex &gt;= 1). Each group holds the
        /// records from that BOF through the next EOF, and both ends are included. Records outside
        /// any group are dropped.
        /// </summary>
        private static List<KeyValuePair<LegacyBiffLogicalRecord, IReadOnlyList<LegacyBiffLogicalRecord>>> GroupSubstreams(IReadOnlyList<LegacyBiffLogicalRecord> records)
        {
            var groups = new List<KeyValuePair<LegacyBiffLogicalRecord, IReadOnlyList<LegacyBiffLogicalRecord>>>();
            LegacyBiffLogicalRecord current = null;
            var currentRecords = new List<LegacyBiffLogicalRecord>();
            foreach (LegacyBiffLogicalRecord record in records)
            {
                if (record.IsBof && record.SubstreamIndex >= 1)
                {
                    // A new BOF that arrives before the previous group's EOF closes the previous
                    // group as it stands, so each group ends either at its EOF or at the next
                    // sheet BOF.
                    if (current != null) groups.Add(new KeyValuePair<LegacyBiffLogicalRecord, IReadOnlyList<LegacyBiffLogicalRecord>>(current, currentRecords.AsReadOnly()));
                    current = record;
                    currentRecords = new List<LegacyBiffLogicalRecord> { record };
                }
                else if (current != null)
                {
                    currentRecords.Add(record);
                    if (record.IsEof)
                    {
                        groups.Add(new KeyValuePair<LegacyBiffLogicalRecord, IReadOnlyList<LegacyBiffLogicalRecord>>(current, currentRecords.AsReadOnly()));
                        current = null;
                        currentRecords = new List<LegacyBiffLogicalRecord>();
                    }
                }
            }
            // A substream still open at the end of the stream is kept, even though it has no EOF.
            if (current != null) groups.Add(new KeyValuePair<LegacyBiffLogicalRecord, IReadOnlyList<LegacyBiffLogicalRecord>>(current, currentRecords.AsReadOnly()));
            return groups;
        }

        /// <summary>
        /// Reads the substream offset, the hidden-state and type flags, and the sheet name. Records
        /// shorter than 8 bytes are ignored, so no sheet is added for them.
        /// </summary>
        private static void ParseBoundSheet(LegacyBiffLogicalRecord record, LegacyWorkbookModel model, IList<LegacySheetInfo> sheets, IList<string> issues)
        {
            byte[] data = record.Data;
            if (data.Length < 8) return;
            uint offset = LegacyBiffRecordReader.ReadUInt32(data, 0);
            ushort grbit = LegacyBiffRecordReader.ReadUInt16(data, 4);
            // The low two bits give the hidden state and the high byte gives the sheet type. The
            // name length byte counts characters, not bytes.
            int hiddenState = grbit & 0x03;
            int type = grbit >> 8;
            byte nameLength = data[6];
            string name;
            // BIFF8 keeps a Unicode flag byte at 7 and starts the name at 8. Other versions start
            // the name at 7 in the model's code page.
            if (model.BiffVersion >= 8 && data.Length >= 8)
            {
                byte unicodeFlag = data[7];
                name = ReadUnicodeString(data, 8, nameLength, unicodeFlag, model.StringEncoding);
            }
            else
            {
                // The byte count is clamped to the record end. For example, nameLength 10 in a
                // 12-byte record decodes only 5 bytes.
                name = model.StringEncoding.GetString(data, 7, Math.Min(nameLength, data.Length - 7));
            }
            // The index is the sheet's position among BOUNDSHEET records. ParseSheet later copies
            // it into LegacySheetData.Index.
            sheets.Add(new LegacySheetInfo(name, type, hiddenState, offset, sheets.Count));
        }

        /// <summary>
        /// Decodes one NAME record into a LegacyDefinedName. Records shorter than 8 bytes, or whose
        /// name runs past the data, add nothing.
        /// </summary>
        private static void ParseName(LegacyBiffLogicalRecord record, LegacyWorkbookModel model, IList<LegacyDefinedName> names)
        {
            byte[] data = record.Data;
            if (data.Length < 8) return;
            ushort grbit = LegacyBiffRecordReader.ReadUInt16(data, 0);
            // lch is the name length in characters, and cce is the byte length of the formula that
            // follows the name.
            byte lch = data[3];
            ushort cce = LegacyBiffRecordReader.ReadUInt16(data, 4);
            string name;
            int nameStart;
            int nameBytes;
            // When BiffVersion is 0, or a BIFF8 record is under 15 bytes, the BIFF5 branch below
            // reads the name from offset 14.
            if (model.BiffVersion >= 8 && data.Length >= 15)
            {
                // In BIFF8 the option byte is at 14 and the name starts at 15. BIFF5 records have
                // the same 14-byte header and put the name straight after it, with no option byte.
                nameStart = 15;
                byte unicodeFlag = data[14];
                nameBytes = (unicodeFlag & 0x01) != 0 ? lch * 2 : lch;
                if (nameStart + nameBytes > data.Length) return;
                name = (unicodeFlag & 0x01) != 0
                    ? Encoding.Unicode.GetString(data, nameStart, nameBytes)
                    : ResolveCompressedEncoding(model.StringEncoding).GetString(data, nameStart, nameBytes);
            }
            else
            {
                nameStart = 14;
                nameBytes = lch;
                if (nameStart + nameBytes > data.Length) return;
                name = model.StringEncoding.GetString(data, nameStart, nameBytes);
            }

            // Bit 0x20 marks a built-in name. Its stored character is mapped to an _xlnm name, and
            // the name is exempt from the validity check below.
            bool builtIn = (grbit & 0x20) != 0;
            string resolvedName = builtIn ? ResolveBuiltInName(name) : name;

            int formulaOffset = nameStart + nameBytes;
            byte[] formulaBytes = new byte[0];
            // A formula that overruns the record leaves formulaBytes empty, but the name is still
            // added.
            if (formulaOffset + cce <= data.Length)
            {
                formulaBytes = new byte[cce];
                Array.Copy(data, formulaOffset, formulaBytes, 0, cce);
            }

            bool hidden = (grbit & 0x01) != 0;
            // Counts as sheet-scoped only in BIFF8, when the u32 at offset 8 is nonzero.
            bool sheetScoped = model.BiffVersion >= 8 && data.Length >= 12
                && LegacyBiffRecordReader.ReadUInt32(data, 8) != 0;
            bool refError = IsRefErrorFormula(formulaBytes);
            // A user name is checked with the Open XML repair rules, so the flag reflects whether
            // the name would be accepted on conversion.
            bool valid = builtIn || OpenXmlWorkbookIntegrityAnalyzer.IsValidDefinedNameForRepair(resolvedName);

            names.Add(new LegacyDefinedName(resolvedName, hidden, builtIn, refError, valid, formulaBytes, sheetScoped));
        }

        // 内建名称 NAME 记录把 lch=1 的 _xlnm.Builtin_0x01 这类字面值存成单字符（chKey 如 0x01、0x06）。
        private static string ResolveBuiltInName(string storedName)
        {
            // Only the first stored character decides the result, and any characters after it are
            // ignored.
            if (string.IsNullOrEmpty(storedName)) return "_xlnm.Builtin_Unknown";
            switch (storedName[0])
            {
                case '\x00': return "_xlnm.Consolidate_Area";
                case '\x01': return "_xlnm.Auto_Open";
                case '\x02': return "_xlnm.Auto_Close";
                case '\x03': return "_xlnm.Extract";
                case '\x04': return "_xlnm.Database";
                case '\x05': return "_xlnm.Criteria";
                case '\x06': return "_xlnm.Print_Area";
                case '\x07': return "_xlnm.Print_Titles";
                case '\x08': return "_xlnm.Recorder";
                case '\x09': return "_xlnm.Data_Form";
                case '\x0A': return "_xlnm.Auto_Activate";
                case '\x0B': return "_xlnm.Auto_Deactivate";
                case '\x0C': return "_xlnm.Sheet_Title";
                case '\x0D': return "_xlnm._FilterDatabase";
                // Unlisted characters are kept as two-digit hex. For example, a stored 0x0E gives
                // "_xlnm.Builtin_0x0E".
                default: return "_xlnm.Builtin_0x" + ((int)storedName[0]).ToString("X2", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Decodes the SST strings and counts rich-text runs that are out of order. Samples are
        /// appended to violations up to MaxStoredRichTextViolations.
        /// </summary>
        private static int ScanSharedStringRichRuns(LegacyBiffLogicalRecord record, IList<LegacyRichTextRunViolation> violations)
        {
            // null is passed for issues, so decoding problems found here are not reported.
            var strings = LegacySharedStringReader.ReadStrings(record, null);
            return LegacySharedStringReader.CountRichRunOrderViolations(strings, MaxStoredRichTextViolations, violations);
        }

        /// <summary>
        /// Classifies SUPBOOK records by position. Kind 0 is the workbook itself, or a record with
        /// a zero sheet count; kind 1 is an external workbook with its path; kind 2 is the add-in
        /// form. Records shorter than 3 bytes are skipped.
        /// </summary>
        private static void ParseSupbook(LegacyBiffLogicalRecord record, LegacyWorkbookModel model, IList<LegacySupbook> supbooks)
        {
            byte[] data = record.Data;
            if (data.Length < 3) return;
            ushort sheetCount = LegacyBiffRecordReader.ReadUInt16(data, 0);
            int supbookIndex = supbooks.Count;
            // A zero sheet count is stored as kind 0 with no path, regardless of what follows.
            if (sheetCount == 0)
            {
                supbooks.Add(new LegacySupbook(supbookIndex, 0, string.Empty, 0));
                return;
            }
            // The u16 after the sheet count is 0x0401 for the workbook's own SUPBOOK and 0x3A01
            // for add-in functions; any other value is the character count of an external
            // workbook's path, whose option byte follows.
            ushort marker = data.Length >= 4 ? LegacyBiffRecordReader.ReadUInt16(data, 2) : (ushort)0;
            // Any other marker is treated as a path length, with the option byte at 4 and the text
            // at 5. For example, marker 12 and flag 0 read 12 single-byte characters. A 3- or
            // 4-byte record cannot reach this branch and falls to kind 0.
            if (marker != 0x0401 && marker != 0x3A01 && data.Length >= 5)
            {
                string url = ReadUnicodeString(data, 5, marker, data[4], model.StringEncoding);
                supbooks.Add(new LegacySupbook(supbookIndex, 1, url, sheetCount));
            }
            else
            {
                // The kind is 2 for the add-in marker and 0 otherwise, including a record too
                // short to hold a path.
                supbooks.Add(new LegacySupbook(supbookIndex, marker == 0x3A01 ? 2 : 0, string.Empty, sheetCount));
            }
        }

        /// <summary>
        /// Appends one entry per EXTERNSHEET item. It stops at the first item whose 6 bytes do not
        /// fit, so a truncated record yields only its complete leading items.
        /// </summary>
        private static void ParseExternSheet(LegacyBiffLogicalRecord record, LegacyWorkbookModel model, IList<LegacyExternSheetEntry> entries)
        {
            byte[] data = record.Data;
            if (data.Length < 2) return;
            ushort count = LegacyBiffRecordReader.ReadUInt16(data, 0);
            // Items are 6 bytes in BIFF8 and 8 bytes otherwise. Only the first three u16 fields of
            // each item are read, so the extra 2 bytes of the longer form are skipped.
            int itemSize = model.BiffVersion >= 8 ? 6 : 8;
            for (int i = 0; i < count; i++)
            {
                int offset = 2 + i * itemSize;
                if (offset + 6 > data.Length) return;
                ushort supbookIndex = LegacyBiffRecordReader.ReadUInt16(data, offset);
                ushort firstSheet = LegacyBiffRecordReader.ReadUInt16(data, offset + 2);
                ushort lastSheet = LegacyBiffRecordReader.ReadUInt16(data, offset + 4);
                entries.Add(new LegacyExternSheetEntry(supbookIndex, firstSheet, lastSheet));
            }
        }

        /// <summary>
        /// Walks one sheet substream. It counts cells and sheet features, and checks each formula's
        /// tokens and each data validation. Formula failures are written both to this sheet's
        /// result and to the shared model counters.
        /// </summary>
        private static LegacySheetData ParseSheet(LegacySheetInfo sheet, LegacyBiffLogicalRecord sheetBof, IReadOnlyList<LegacyBiffLogicalRecord> records, LegacyWorkbookModel model, IList<string> issues)
        {
            // A missing BOF gives SubstreamType 0, as happens with the empty record list built in
            // Read.
            var data = new LegacySheetData { Name = sheet.Name, Index = sheet.Index, SubstreamType = sheetBof == null ? 0 : sheetBof.BofSubstreamType };
            var cells = new List<LegacyCell>();
            int unknownCount = 0;
            int hiddenRows = 0;
            int hiddenCols = 0;
            int hiddenRowCells = 0;
            int hiddenRowFormulas = 0;
            var hiddenRowIndexes = new HashSet<int>();
            bool formulasParsed = true;
            // Each failing formula overwrites this, so it ends up holding the opcode of the last
            // failure in this sheet.
            int firstFailedOpcode = -1;

            foreach (LegacyBiffLogicalRecord record in records)
            {
                switch (record.Id)
                {
                    case DimensionsId:
                        ParseDimensions(record, model, data);
                        break;
                    case RowId:
                        // Each ROW record with bit 0x0020 (fDyZero) of its option flags at offset 12
                        // set adds one. Shorter records are ignored.
                        if (record.Data.Length >= 16)
                        {
                            ushort rowFlags = LegacyBiffRecordReader.ReadUInt16(record.Data, 12);
                            if ((rowFlags & 0x0020) != 0)
                            {
                                hiddenRows++;
                                // The stored row index is the 0-based value from the record. Cells
                                // use 1-based rows, which is why a -1 appears in the count after
                                // the loop.
                                hiddenRowIndexes.Add(LegacyBiffRecordReader.ReadUInt16(record.Data, 0));
                            }
                        }
                        break;
                    case ColInfoId:
                        if (record.Data.Length >= 10)
                        {
                            ushort colFlags = LegacyBiffRecordReader.ReadUInt16(record.Data, 8);
                            // Bit 0x0001 counts COLINFO records, not columns, so a hidden range
                            // A:J still adds just one.
                            if ((colFlags & 0x0001) != 0) hiddenCols++;
                        }
                        break;
                    case FormulaId:
                        LegacyCell cell = ParseFormulaCell(record, model);
                        if (cell != null)
                        {
                            cells.Add(cell);
                            // The hidden-row set is still being filled at this point, so only
                            // formulas after their ROW record count. The cell count after the loop
                            // uses the complete set.
                            if (IsRowHidden(record, hiddenRowIndexes) && cell.HasFormula) hiddenRowFormulas++;
                            // A formula whose bytes overran its record arrives with an empty
                            // array, so it is not parsed and not counted as failed.
                            if (cell.FormulaBytes.Length > 0)
                            {
                                var result = LegacyFormulaTokenReader.Parse(cell.FormulaBytes);
                                if (!result.Complete)
                                {
                                    // The model is shared by all sheets, so this keeps the first
                                    // failure in the whole workbook.
                                    if (model.FirstFailedFormulaBytes == null) model.FirstFailedFormulaBytes = cell.FormulaBytes;
                                    if (model.FailedFormulaSamples.Count < 10)
                                    {
                                        string sample = string.Join(" ", cell.FormulaBytes.Select(b => b.ToString("X2")));
                                        if (!model.FailedFormulaSamples.Contains(sample))
                                            model.FailedFormulaSamples = model.FailedFormulaSamples.Concat(new[] { sample }).ToList().AsReadOnly();
                                    }
                                    model.FailedFormulaCount++;
                                    formulasParsed = false;
                                    firstFailedOpcode = result.FailedOpcode;
                                }
                            }
                        }
                        break;
                    case LabelSstId:
                        // The value offset passed to AddCell is where the stored value bytes
                        // start. Everything from that offset to the record end is kept.
                        AddCell(cells, record, 6, false, null, new byte[0]);
                        break;
                    case NumberId:
                        AddCell(cells, record, 6, false, null, new byte[0]);
                        break;
                    case RkId:
                        AddCell(cells, record, 6, false, null, new byte[0]);
                        break;
                    case MulRkId:
                        ParseMulRk(cells, record);
                        break;
                    case MulBlankId:
                        ParseMulBlank(cells, record);
                        break;
                    case BlankId:
                        AddCell(cells, record, 4, false, null, new byte[0]);
                        break;
                    case BoolErrId:
                        AddCell(cells, record, 6, false, null, new byte[0]);
                        break;
                    case RStringId:
                    case LabelBiff5Id:
                        AddCell(cells, record, 8, false, null, new byte[0]);
                        break;
                    case MergeCellsId:
                        // Adds the range count from the first u16 of each MERGECELLS record, so
                        // several records add up.
                        if (record.Data.Length >= 2) data.MergedRangeCount += LegacyBiffRecordReader.ReadUInt16(record.Data, 0);
                        break;
                    case ObjId:
                        data.EmbeddedObjectCount++;
                        break;
                    case MsodrawingId:
                        data.HasDrawing = true;
                        break;
                    case NoteId:
                        data.NoteCount++;
                        break;
                    case DataValidationId:
                        // formulasParsed is cleared in two cases: a token block fails to parse
                        // (through the ref argument), or the record's layout is rejected (through
                        // the false return).
                        if (!ParseDataValidation(record, model, null, ref formulasParsed))
                        {
                            formulasParsed = false;
                        }
                        break;
                    case EofId:
                    case ContinueId:
                    // These records are expected in a sheet, so they are skipped without being
                    // counted as unknown.
                    case StringId:
                    case ShrFmlaId:
                    case BofId:
                        break;
                    default:
                        unknownCount++;
                        break;
                }
            }

            // Counts every parsed cell whose row is in the hidden set. For example, hidden record
            // row 4 matches cells with Row 5.
            hiddenRowCells = cells.Count(c => hiddenRowIndexes.Contains(c.Row - 1));
            data.Cells = cells.AsReadOnly();
            data.UnknownRecordCount = unknownCount;
            data.HiddenRowCount = hiddenRows;
            data.HiddenColumnRangeCount = hiddenCols;
            data.HiddenRowCellCount = hiddenRowCells;
            data.HiddenRowFormulaCount = hiddenRowFormulas;
            data.FormulasParsed = formulasParsed;
            // Each sheet with a failure overwrites the model value, so the last failing sheet
            // decides it.
            if (!formulasParsed) model.FailedFormulaOpcode = firstFailedOpcode;

            return data;
        }

        /// <summary>
        /// DIMENSIONS stores the first row and column as 0-based inclusive values and the last ones
        /// as 0-based exclusive values. Adding 1 to the first pair gives 1-based bounds. For
        /// example, rows 0..10 and columns 0..3 become "A1:C10".
        /// </summary>
        private static void ParseDimensions(LegacyBiffLogicalRecord record, LegacyWorkbookModel model, LegacySheetData data)
        {
            int firstRow;
            int lastRow;
            int firstCol;
            int lastCol;
            if (model.BiffVersion >= 8)
            {
                if (record.Data.Length < 14) return;
                firstRow = (int)LegacyBiffRecordReader.ReadUInt32(record.Data, 0) + 1;
                lastRow = (int)LegacyBiffRecordReader.ReadUInt32(record.Data, 4);
                firstCol = LegacyBiffRecordReader.ReadUInt16(record.Data, 8) + 1;
                lastCol = LegacyBiffRecordReader.ReadUInt16(record.Data, 10);
            }
            else
            {
                if (record.Data.Length < 10) return;
                firstRow = LegacyBiffRecordReader.ReadUInt16(record.Data, 0) + 1;
                lastRow = LegacyBiffRecordReader.ReadUInt16(record.Data, 2);
                firstCol = LegacyBiffRecordReader.ReadUInt16(record.Data, 4) + 1;
                lastCol = LegacyBiffRecordReader.ReadUInt16(record.Data, 6);
            }
            data.DeclaredFirstRow = firstRow;
            data.DeclaredLastRow = lastRow;
            data.DeclaredFirstColumn = firstCol;
            data.DeclaredLastColumn = lastCol;
            // An empty sheet stores 0..0, which gives a first row of 1 and a last row of 0, so no
            // DimensionRef is set.
            if (firstRow <= lastRow && firstCol <= lastCol)
            {
                data.DimensionRef = ToCellReference(firstRow, firstCol) + ":" + ToCellReference(lastRow, lastCol);
            }
        }

        /// <summary>
        /// Returns null for records under 22 bytes. The cached result is bytes 6..13, cce is at 20
        /// and the tokens start at 22.
        /// </summary>
        private static LegacyCell ParseFormulaCell(LegacyBiffLogicalRecord record, LegacyWorkbookModel model)
        {
            byte[] data = record.Data;
            if (data.Length < 22) return null;
            int row = LegacyBiffRecordReader.ReadUInt16(data, 0) + 1;
            int col = LegacyBiffRecordReader.ReadUInt16(data, 2) + 1;
            ushort xfIndex = LegacyBiffRecordReader.ReadUInt16(data, 4);
            ushort cce = LegacyBiffRecordReader.ReadUInt16(data, 20);
            byte[] formulaBytes = new byte[0];
            // A cce that runs past the record leaves the token bytes empty, but the cell is still
            // created as a formula cell.
            if (22 + cce <= data.Length)
            {
                formulaBytes = new byte[cce];
                Array.Copy(data, 22, formulaBytes, 0, cce);
            }
            byte[] cachedValue = new byte[8];
            Array.Copy(data, 6, cachedValue, 0, 8);
            return new LegacyCell(row, col, FormulaId, xfIndex, true, formulaBytes, cachedValue);
        }

        /// <summary>
        /// Builds one cell with a 1-based row and column from the first 4 bytes. The xf index is -1
        /// when the record has no bytes 4..5.
        /// </summary>
        private static void AddCell(List<LegacyCell> cells, LegacyBiffLogicalRecord record, int valueOffset, bool hasFormula, byte[] formulaBytes, byte[] cachedValueBytes)
        {
            byte[] data = record.Data;
            if (data.Length < 4) return;
            int row = LegacyBiffRecordReader.ReadUInt16(data, 0) + 1;
            int col = LegacyBiffRecordReader.ReadUInt16(data, 2) + 1;
            int xfIndex = data.Length >= 6 ? LegacyBiffRecordReader.ReadUInt16(data, 4) : -1;
            byte[] value = new byte[0];
            // When valueOffset is at or past the record end, the value stays empty instead of
            // failing.
            if (valueOffset + 1 <= data.Length)
            {
                value = new byte[data.Length - valueOffset];
                Array.Copy(data, valueOffset, value, 0, value.Length);
            }
            cells.Add(new LegacyCell(row, col, record.Id, xfIndex, hasFormula, formulaBytes, value));
        }

        /// <summary>
        /// Expands a MULRK record into one cell per 6-byte entry. Each entry is a u16 xf followed
        /// by a 4-byte RK value.
        /// </summary>
        private static void ParseMulRk(List<LegacyCell> cells, LegacyBiffLogicalRecord record)
        {
            byte[] data = record.Data;
            if (data.Length < 8) return;
            int row = LegacyBiffRecordReader.ReadUInt16(data, 0) + 1;
            ushort firstCol = LegacyBiffRecordReader.ReadUInt16(data, 2);
            // Six bytes are kept back for the row, the first column and the trailing last column.
            // For example, 18 bytes give (18-6)/6 = 2 entries, at offsets 4 and 10.
            int count = (data.Length - 6) / 6;
            for (int i = 0; i < count; i++)
            {
                int entryOffset = 4 + i * 6;
                if (entryOffset + 6 > data.Length) break;
                ushort xf = LegacyBiffRecordReader.ReadUInt16(data, entryOffset);
                byte[] rk = new byte[4];
                Array.Copy(data, entryOffset + 2, rk, 0, 4);
                // firstCol is 0-based, so entry i lands in 1-based column firstCol + i + 1.
                cells.Add(new LegacyCell(row, firstCol + i + 1, MulRkId, xf, false, null, rk));
            }
        }

        private static void ParseMulBlank(List<LegacyCell> cells, LegacyBiffLogicalRecord record)
        {
            byte[] data = record.Data;
            if (data.Length < 8) return;
            int row = LegacyBiffRecordReader.ReadUInt16(data, 0) + 1;
            ushort firstCol = LegacyBiffRecordReader.ReadUInt16(data, 2);
            // The layout is a 4-byte row and column, then 2-byte xf entries, then 2 trailing bytes.
            // A length of 12 gives 3 entries.
            int entrySize = 2;
            int count = (data.Length - 6) / entrySize;
            for (int i = 0; i < count; i++)
            {
                int entryOffset = 4 + i * entrySize;
                if (entryOffset + entrySize > data.Length) break;
                ushort xf = LegacyBiffRecordReader.ReadUInt16(data, entryOffset);
                // Blank cells carry only their xf index, so the stored value is empty.
                cells.Add(new LegacyCell(row, firstCol + i + 1, MulBlankId, xf, false, null, new byte[0]));
            }
        }

        /// <summary>
        /// Walks the two formula parts that follow the DV header. Each part is a u32 byte length
        /// followed by u16-length-prefixed token blocks, and each block is parsed. A block that
        /// overruns, or a part that does not end exactly at its length, makes the method return
        /// false.
        /// </summary>
        private static bool ParseDataValidation(LegacyBiffLogicalRecord record, LegacyWorkbookModel model, List<byte[]> formulaBuffers, ref bool formulasParsed)
        {
            byte[] data = record.Data;
            // The header is 26 bytes in BIFF8 and 24 otherwise. Records too short to hold the
            // first length are accepted as true without any check.
            int headerSize = model.BiffVersion >= 8 ? 26 : 24;
            if (data.Length < headerSize + 4) return true;
            int offset = headerSize;

            for (int part = 0; part < 2; part++)
            {
                if (offset + 4 > data.Length) break;
                // A length of 2^31 or more becomes negative here, so the loop never runs and the
                // end check below returns false.
                int cchFormula = (int)LegacyBiffRecordReader.ReadUInt32(data, offset);
                offset += 4;
                int formulaEnd = offset + cchFormula;
                // For example, a part of length 5 holds one block, a 2-byte length of 3 plus 3
                // token bytes, and ends exactly at its end.
                while (offset + 2 <= Math.Min(formulaEnd, data.Length))
                {
                    ushort ptgLen = LegacyBiffRecordReader.ReadUInt16(data, offset);
                    offset += 2;
                    if (offset + ptgLen > data.Length || offset + ptgLen > formulaEnd) return false;
                    if (ptgLen > 0)
                    {
                        byte[] ptgBytes = new byte[ptgLen];
                        Array.Copy(data, offset, ptgBytes, 0, ptgLen);
                        var formulaResult = LegacyFormulaTokenReader.Parse(ptgBytes);
                        if (!formulaResult.Complete) formulasParsed = false;
                        // The only caller passes null, so token blocks are checked and not kept.
                        if (formulaBuffers != null) formulaBuffers.Add(ptgBytes);
                    }
                    offset += ptgLen;
                }
                if (offset != formulaEnd) return false;
            }
            return true;
        }

        /// <summary>
        /// Compares the record's raw 0-based row with the indexes gathered so far from ROW records.
        /// </summary>
        private static bool IsRowHidden(LegacyBiffLogicalRecord record, HashSet<int> hiddenRowIndexes)
        {
            return record.Data.Length >= 2 && hiddenRowIndexes.Contains(LegacyBiffRecordReader.ReadUInt16(record.Data, 0));
        }

        /// <summary>
        /// Parses the formula and reports a reference error on the first matching token. A match is
        /// either opcode 0x1C with 0x17 as the next byte, or any of the six opcodes in each group
        /// below.
        /// </summary>
        private static bool IsRefErrorFormula(byte[] formula)
        {
            var result = LegacyFormulaTokenReader.Parse(formula);
            foreach (var token in result.Tokens)
            {
                if (token.Opcode == 0x1C)
                {
                    // The byte after the token's opcode is its operand, which the check needs, so
                    // the bounds test guards against a token at the end.
                    if (token.Offset + 1 < formula.Length && formula[token.Offset + 1] == 0x17) return true;
                }
                else if (token.Opcode == 0x2A || token.Opcode == 0x4A || token.Opcode == 0x6A
                    || token.Opcode == 0x3C || token.Opcode == 0x5C || token.Opcode == 0x7C)
                {
                    return true;
                }
                else if (token.Opcode == 0x2B || token.Opcode == 0x4B || token.Opcode == 0x6B
                    || token.Opcode == 0x3D || token.Opcode == 0x5D || token.Opcode == 0x7D)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Bit 0 of grbit selects two-byte UTF-16LE characters. Otherwise each character is one
        /// byte in the compressed encoding. A zero count or an offset outside the data gives an
        /// empty string.
        /// </summary>
        private static string ReadUnicodeString(byte[] data, int offset, int cch, int grbit, Encoding encoding)
        {
            if (offset < 0 || cch <= 0 || offset >= data.Length) return string.Empty;
            int bytesNeeded = (grbit & 0x01) != 0 ? cch * 2 : cch;
            // Reads are clamped to the data. For example, 5 UTF-16 characters need 10 bytes, but
            // only the 7 that remain are decoded.
            int available = Math.Min(bytesNeeded, data.Length - offset);
            if (available <= 0) return string.Empty;
            if ((grbit & 0x01) != 0) return Encoding.Unicode.GetString(data, offset, available);
            return ResolveCompressedEncoding(encoding).GetString(data, offset, available);
        }

        private static Encoding ResolveCompressedEncoding(Encoding encoding)
        {
            Encoding e = encoding ?? Encoding.UTF8;
            // Compressed text is one byte per character, so a UTF-16 code page (1200 or 1201)
            // cannot decode it and 1252 is used instead. A null encoding becomes UTF-8.
            if (e.CodePage == 1200 || e.CodePage == 1201) return Encoding.GetEncoding(1252);
            return e;
        }

        internal static Encoding ResolveEncoding(int codePage)
        {
            // Code page 0 is treated the same as 1200 and returns little-endian UTF-16.
            if (codePage == 1200 || codePage == 0) return Encoding.Unicode;
            if (codePage == 1201) return Encoding.BigEndianUnicode;
            if (codePage == 65001) return Encoding.UTF8;
            // Any code page that Encoding.GetEncoding rejects falls back to UTF-8 instead of
            // throwing.
            try { return Encoding.GetEncoding(codePage); } catch { return Encoding.UTF8; }
        }

        /// <summary>
        /// Turns a 1-based row and column into an A1 reference using bijective base 26. For
        /// example, column 28 gives remainder 1 ('B'), then column 1 gives 'A', so row 5 becomes
        /// "AB5". Column 0 or below gives no letters.
        /// </summary>
        internal static string ToCellReference(int row, int column)
        {
            string letters = string.Empty;
            for (int c = column; c > 0; c = (c - 1) / 26)
            {
                int remainder = (c - 1) % 26;
                letters = ((char)('A' + remainder)).ToString() + letters;
            }
            return letters + row.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// IDs listed here are treated as expected globals records. Any other ID that Read does not
        /// handle explicitly adds to the model's unknown record count and bytes.
        /// </summary>
        private static bool IsKnownGlobalsRecord(ushort id)
        {
            switch (id)
            {
                case 0x0009: case 0x000A: case 0x000C: case 0x000D: case 0x000E:
                case 0x000F: case 0x0010: case 0x0011: case 0x0012: case 0x0014:
                case 0x0015: case 0x0016: case 0x0019: case 0x001A: case 0x001C:
                case 0x001E: case 0x0022: case 0x0023: case 0x0024: case 0x0025:
                case 0x0026: case 0x002F: case 0x003C: case 0x0042: case 0x0043:
                case 0x005D: case 0x0063: case 0x008C: case 0x0099: case 0x00A1:
                case 0x00D3: case 0x00E0: case 0x00EB: case 0x00EC: case 0x00FC:
                case 0x01A2: case 0x01AE: case 0x01B2: case 0x01B5: case 0x01B7:
                case 0x01B9: case 0x01C0: case 0x0200: case 0x0201: case 0x0203:
                case 0x0205: case 0x0208: case 0x020B: case 0x0225: case 0x0293:
                case 0x0809:
                    return true;
                default:
                    return false;
            }
        }
    }
}
