/*
 * Checks the legacy .xls pipeline layer by layer: the compound-file container reader and writer,
 * the BIFF record reader and rebuilder, the shared-string, workbook and formula-token parsers, and
 * on top of them the offline diagnosis runner and the repair service. Inputs are either workbooks
 * and containers produced by NPOI, sometimes with single bytes patched afterwards, or byte arrays
 * built by hand with Record and Bytes so every offset and length is known. Written files are read
 * back through NPOI or the reader under test and compared. Every file goes into its own temporary
 * directory from TempFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using NPOI.HSSF.UserModel;
using NPOI.POIFS.FileSystem;
using NPOI.SS.UserModel;
using TalveVia.Application.ExcelTools;
using Xunit;

namespace TalveVia.Tests
{
    public class LegacyXlsTests
    {
        /// <summary>
        /// A fresh GUID directory per call lets files in one test share a name without colliding.
        /// </summary>
        private static string TempFile(string name)
        {
            var directory = Path.Combine(Path.GetTempPath(), "TalveViaTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            return Path.Combine(directory, name);
        }

        private static void Save(IWorkbook workbook, string path)
        {
            using (var stream = File.Create(path)) workbook.Write(stream);
        }

        /// <summary>A compound file written by NPOI's own container writer.</summary>
        private static string WriteContainer(IDictionary<string, byte[]> streams, string storage = null)
        {
            // Each entry in streams becomes a root-level stream; when storage is set, a storage of
            // that name is added holding one stream, Inner, with the single byte 7.
            var path = TempFile("container.bin");
            var fileSystem = new POIFSFileSystem();
            foreach (var pair in streams) fileSystem.CreateDocument(new MemoryStream(pair.Value), pair.Key);
            if (storage != null) fileSystem.Root.CreateDirectory(storage).CreateDocument("Inner", new MemoryStream(new byte[] { 7 }));
            using (var stream = File.Create(path)) fileSystem.WriteFileSystem(stream);
            return path;
        }

        private static byte[] Bytes(int length, int seed)
        {
            // Each byte is index * 31 + seed truncated to a byte, so seed 1 gives 1, 32, 63, and
            // so on; different seeds give different content of the same length.
            return Enumerable.Range(0, length).Select(index => (byte)(index * 31 + seed)).ToArray();
        }

        private static byte[] Record(ushort id, params byte[] body)
        {
            // A BIFF record: a two-byte little-endian id, a two-byte little-endian body length,
            // then the body. Record(0x000A) is 0A 00 00 00, and a three-byte body gives a
            // seven-byte record.
            return new[] { (byte)id, (byte)(id >> 8), (byte)body.Length, (byte)(body.Length >> 8) }.Concat(body).ToArray();
        }

        [Fact]
        public void DiagnosisOfXlsReportsHiddenSheetHiddenRowAndStringCells()
        {
            // Data gets four stored cells (one each in rows 0 and 1, plus a number and a formula
            // in row 2) and Secret three blank cells, matching the StoredCellCount values 4 and 3
            // expected below.
            var workbook = new HSSFWorkbook();
            var data = workbook.CreateSheet("Data");
            data.CreateRow(0).CreateCell(0).SetCellValue("alpha");
            data.CreateRow(1).CreateCell(0).SetCellValue("beta");
            var hiddenRow = data.CreateRow(2);
            hiddenRow.CreateCell(0).SetCellValue(3);
            hiddenRow.CreateCell(1).SetCellFormula("A3*2");
            // Hides row 2, whose two cells and one formula are the hidden-row counts expected in
            // Data's detail.
            hiddenRow.ZeroHeight = true;
            // Three blank cells in a row are written as one MULBLANK record.
            var blanks = workbook.CreateSheet("Secret").CreateRow(0);
            for (int column = 0; column < 3; column++) blanks.CreateCell(column);
            // Sheet index 1 is Secret, which must be reported under the hidden-sheet category.
            workbook.SetSheetHidden(1, SheetState.Hidden);
            var path = TempFile("hidden.xls");
            Save(workbook, path);

            var report = new WorkbookOfflineDiagnosisRunner().Diagnose(path, null, path, false, null, CancellationToken.None);

            Assert.Contains(report.HiddenContent.Issues, issue => issue.Category == "隐藏工作表" && issue.Location == "Secret");
            // The detail reads one hidden row, zero hidden column ranges, and two stored cells
            // with one formula inside hidden rows.
            Assert.Contains(report.HiddenContent.Issues, issue => issue.Location == "Data" && issue.Detail == "隐藏行 1 个，隐藏列区间 0 个；隐藏行内存储单元格 2 个、公式 1 个。");
            var sheets = report.RepairPlan.SourceSnapshot.Worksheets;
            Assert.Equal(new[] { "Data", "Secret" }, sheets.Select(sheet => sheet.Name));
            Assert.Equal(4, sheets[0].StoredCellCount);
            Assert.Equal(3, sheets[1].StoredCellCount);
            // Every byte of the Workbook stream, the shared strings in the globals included, is counted.
            long streamBytes;
            // The Workbook stream's length is taken from NPOI's directory entry, independently of
            // the code under test.
            using (var stream = File.OpenRead(path)) streamBytes = ((DocumentEntry)new POIFSFileSystem(stream).Root.GetEntry("Workbook")).Size;
            // Parts whose names begin with Workbook must add up to exactly that length, so no
            // record bytes are lost or counted twice.
            Assert.Equal(streamBytes, report.SizeAnalysis.Categories.SelectMany(category => category.Parts).Where(part => part.PartName.StartsWith("Workbook")).Sum(part => part.CompressedBytes));
            // The workbook's own SUPBOOK is no external link.
            Assert.DoesNotContain(report.IntegrityAnalysis.Issues, issue => issue.Code == "EXTERNAL_LINKS");
            Assert.False(report.RepairPlan.CanRepair);
        }

        [Fact]
        public void RepairOfXlsRestoresRichTextRunOrderInACopy()
        {
            var workbook = new HSSFWorkbook();
            var sheet = workbook.CreateSheet("Data");
            var bold = workbook.CreateFont();
            bold.IsBold = true;
            for (int index = 0; index < 2; index++)
            {
                var text = new HSSFRichTextString("AlphaBeta" + (index + 1));
                // ApplyFont(2, 5, bold) yields two runs, bold from character 2 and font 0 from
                // character 5, stored as (2,bold),(5,0).
                text.ApplyFont(2, 5, bold);
                sheet.CreateRow(index).CreateCell(0).SetCellValue(text);
            }
            var path = TempFile("rich.xls");
            Save(workbook, path);
            // The second string's runs (2,bold),(5,0) become (2,bold),(1,0): out of order.
            var file = File.ReadAllBytes(path);
            // The pattern is the second string's characters followed by its two four-byte runs,
            // each a two-byte character index and a two-byte font index, with the bold font's
            // index in the low byte.
            var runs = Encoding.ASCII.GetBytes("AlphaBeta2").Concat(new byte[] { 2, 0, (byte)bold.Index, 0, 5, 0, 0, 0 }).ToArray();
            // Single requires exactly one match, so the patch cannot land on the first string,
            // whose text ends in 1.
            int at = Enumerable.Range(0, file.Length - runs.Length).Single(index => file.Skip(index).Take(runs.Length).SequenceEqual(runs));
            // runs.Length - 4 is 18 - 4 = 14, the low byte of the second run's character index,
            // which changes from 5 to 1.
            file[at + runs.Length - 4] = 1;
            File.WriteAllBytes(path, file);

            var report = new WorkbookOfflineDiagnosisRunner().Diagnose(path, null, path, false, null, CancellationToken.None);
            Assert.Contains(report.IntegrityAnalysis.Issues, issue => issue.Code == "XLS_SHARED_STRING_RICH_RUN_ORDER");
            Assert.Equal(new[] { "REPAIR_LEGACY_SHARED_STRING_RUN_ORDER" }, report.RepairPlan.Actions.Select(action => action.Code));

            var output = Path.Combine(Path.GetDirectoryName(path), "repaired.xls");
            // The plan holds only the run-order action, and the repair writes to a separate output
            // file.
            var result = WorkbookRepairService.CreateWithProvenLegacyRepairRules(null).Repair(report.RepairPlan, report, output, null);

            Assert.Equal(TalveVia.Domain.ExcelTools.WorkbookRepairStatus.Succeeded, result.Status);
            Assert.True(result.Validation.Passed, result.Validation.Detail);
            // The source must still hold exactly the patched bytes, so the repair left its input
            // untouched.
            Assert.Equal(file, File.ReadAllBytes(path));
            using (var stream = File.OpenRead(output))
            {
                var repaired = new HSSFWorkbook(stream);
                Assert.Equal(1, repaired.NumberOfSheets);
                Assert.Equal("Data", repaired.GetSheetName(0));
                for (int index = 0; index < 2; index++)
                {
                    var text = (HSSFRichTextString)repaired.GetSheetAt(0).GetRow(index).GetCell(0).RichStringCellValue;
                    Assert.Equal("AlphaBeta" + (index + 1), text.String);
                    // Both strings, including the one that was never patched, must come back with
                    // runs starting at 2 and 5.
                    Assert.Equal(new[] { 2, 5 }, Enumerable.Range(0, text.NumFormattingRuns).Select(text.GetIndexOfFormattingRun));
                }
            }
        }

        [Fact]
        public void ContainerStreamsAboveAndBelowTheMiniStreamCutoffReadAndWriteBack()
        {
            // 8 MB needs more FAT sectors than the header lists, so DIFAT sectors are written too.
            var streams = new Dictionary<string, byte[]> { { "Workbook", Bytes(8 << 20, 1) }, { "\u0005SummaryInformation", Bytes(100, 2) } };
            // 8 << 20 is 8,388,608 bytes, or 16,384 sectors of 512 bytes; at 128 entries per FAT
            // sector that needs 128 FAT sectors, more than the header's 109 slots. The 100-byte
            // stream stays below the cutoff and goes into the mini stream.
            var path = WriteContainer(streams);
            LegacyCompoundFileDocument document;
            string error;
            Assert.True(LegacyCompoundFileReader.TryOpen(path, out document, out error), error);
            Assert.Empty(document.StructureIssues);
            Assert.Equal(512, document.SectorSize);
            // FindStream matches without case, and the lookup below also finds a name that begins
            // with a leading control character when given the name without it.
            Assert.True(streams["Workbook"].SequenceEqual(document.ReadStream(document.FindStream("WORKBOOK"))));
            Assert.Equal(streams["\u0005SummaryInformation"], document.ReadStream(document.FindStream("SummaryInformation")));

            var copy = TempFile("copy.bin");
            var changed = Bytes(3000, 3);
            // Workbook is copied through unchanged while every other stream is replaced by 3000
            // bytes, still below the cutoff; each entry's DirectoryEntry and the source document
            // are passed along with the new bytes.
            LegacyCompoundFileWriter.Write(copy, document.Streams.Select(item => new CompoundStreamInput(item.Name,
                item.Name == "Workbook" ? document.ReadStream(item) : changed, item.DirectoryEntry)).ToList(), document);
            using (var stream = File.OpenRead(copy))
            {
                var written = new POIFSFileSystem(stream);
                // NPOI reads the copy as an independent check before the reader under test opens
                // it again.
                Assert.True(streams["Workbook"].SequenceEqual(NPOI.Util.IOUtils.ToByteArray(written.CreateDocumentInputStream("Workbook"))));
                Assert.Equal(changed, NPOI.Util.IOUtils.ToByteArray(written.CreateDocumentInputStream("\u0005SummaryInformation")));
            }
            Assert.True(LegacyCompoundFileReader.TryOpen(copy, out document, out error), error);
            Assert.Equal(changed, document.ReadStream(document.FindStream("\u0005SummaryInformation")));
        }

        [Fact]
        public void ContainerStoragesAreListedWithPathsAndNeverDroppedByTheWriter()
        {
            var path = WriteContainer(new Dictionary<string, byte[]> { { "Workbook", Bytes(10, 1) } }, "_VBA_PROJECT_CUR");
            LegacyCompoundFileDocument document;
            string error;
            Assert.True(LegacyCompoundFileReader.TryOpen(path, out document, out error), error);
            // FindStream also returns storages, which ObjectType tells apart from streams, and a
            // storage's children are addressed with a slash path.
            Assert.Equal(CompoundObjectType.Storage, document.FindStream("_VBA_PROJECT_CUR").ObjectType);
            Assert.Equal(new byte[] { 7 }, document.ReadStream(document.FindStream("_VBA_PROJECT_CUR/Inner")));
            // Only streams are passed, leaving out the storage and its child, so the writer must
            // refuse with InvalidDataException rather than write a file without them.
            var streams = document.Streams.Where(item => item.ObjectType == CompoundObjectType.Stream)
                .Select(item => new CompoundStreamInput(item.Name, document.ReadStream(item), item.DirectoryEntry)).ToList();
            Assert.Throws<InvalidDataException>(() => LegacyCompoundFileWriter.Write(path, streams, document));
        }

        [Fact]
        public void DamagedSectorChainIsReportedAndTheRestStaysReadable()
        {
            // At 5000 bytes Workbook is above the cutoff and lives in regular sectors chained
            // through the FAT, while the 100-byte Small lives in the mini stream, so damage to the
            // first chain must not reach the second.
            var streams = new Dictionary<string, byte[]> { { "Workbook", Bytes(5000, 1) }, { "Small", Bytes(100, 2) } };
            var path = WriteContainer(streams);
            LegacyCompoundFileDocument document;
            string error;
            Assert.True(LegacyCompoundFileReader.TryOpen(path, out document, out error), error);
            var file = File.ReadAllBytes(path);
            // Point the Workbook chain's first FAT entry past the end of the file.
            int fatOffset = (BitConverter.ToInt32(file, 0x4C) + 1) * 512 + document.FindStream("Workbook").StartSector * 4;
            BitConverter.GetBytes(0x00FFFFFF).CopyTo(file, fatOffset);
            File.WriteAllBytes(path, file);

            // Opening still succeeds: the broken chain becomes a structure issue naming Workbook
            // and a null ReadStream result, not a failure.
            Assert.True(LegacyCompoundFileReader.TryOpen(path, out document, out error), error);
            Assert.Contains(document.StructureIssues, issue => issue.Contains("Workbook"));
            Assert.Null(document.ReadStream(document.FindStream("Workbook")));
            Assert.Equal(streams["Small"], document.ReadStream(document.FindStream("Small")));
            // A path with no file behind it makes TryOpen return false.
            Assert.False(LegacyCompoundFileReader.TryOpen(TempFile("missing.xls"), out document, out error));
        }

        [Fact]
        public void RecordsKeepContinuePayloadsAndRebuildByteForByte()
        {
            var name = Encoding.ASCII.GetBytes("Chart1");
            var globals = Record(0x0809, 0x00, 0x06, 0x05, 0x00);
            // The SST's only string: count and flags in the first CONTINUE, characters (after
            // their re-declared flag byte) in the second.
            var sst = Record(0x00FC, 1, 0, 0, 0, 1, 0, 0, 0).Concat(Record(0x003C, 2, 0, 0)).Concat(Record(0x003C, 0, 0x61, 0x62)).ToArray();
            // 8 for the globals BOF, plus 18 for the sheet record (4 header, 8 fixed, 6 name
            // bytes), plus 26 for the SST (12 plus two 7-byte CONTINUEs), plus 4 for the end
            // record, gives 56: the offset of the sheet's BOF, which records[4].StreamOffset must
            // equal.
            int sheetOffset = globals.Length + 4 + 8 + name.Length + sst.Length + 4;
            // The sheet substream holds a second BOF before its end records; the sheet record's
            // bytes 0x01 and 0x02 are read back as HiddenState 1 and Type 2.
            var stream = globals
                .Concat(Record(0x0085, new byte[] { (byte)sheetOffset, 0, 0, 0, 0x01, 0x02, (byte)name.Length, 0 }.Concat(name).ToArray()))
                .Concat(sst).Concat(Record(0x000A))
                .Concat(Record(0x0809, 0x00, 0x06, 0x20, 0x00))
                .Concat(Record(0x0809, 0x00, 0x06, 0x20, 0x00)).Concat(Record(0x000A))
                .Concat(Record(0x000A)).ToArray();
            var issues = new List<string>();

            // Ten zero bytes after the last record must produce neither a record nor an issue.
            var records = LegacyBiffRecordReader.Read(stream.Concat(new byte[10]).ToArray(), issues);

            Assert.Empty(issues);
            Assert.Equal(new ushort[] { 0x0809, 0x0085, 0x00FC, 0x000A, 0x0809, 0x0809, 0x000A, 0x000A }, records.Select(record => record.Id));
            // The nested BOF keeps its sheet's number.
            Assert.Equal(new[] { 0, 0, 0, 0, 1, 1, 1, 1 }, records.Select(record => record.SubstreamIndex));
            // Each CONTINUE body is 3 bytes and is kept apart from the SST body, while TotalBytes
            // spans all three records, headers included.
            Assert.Equal(new[] { 3, 3 }, records[2].Continues.Select(item => item.Length));
            Assert.Equal(sst.Length, records[2].TotalBytes);
            Assert.Equal(sheetOffset, records[4].StreamOffset);
            // Rebuild must reproduce the input without the padding, byte for byte.
            Assert.Equal(stream, LegacyWorkbookStreamRewriter.Rebuild(records));
            // The characters come from the second CONTINUE, after its re-declared flag byte,
            // giving ab.
            Assert.Equal("ab", LegacySharedStringReader.ReadStrings(records[2], issues).Single().Text);
            var sheet = LegacyWorkbookReader.Read(stream, issues).Sheets.Single();
            Assert.Equal(2, sheet.Type);
            Assert.Equal(1, sheet.HiddenState);
            // A BIFF5 NAME has BIFF8's 14-byte header but no option byte, so "Rate" starts at 14.
            var biff5 = Record(0x0809, 0x00, 0x05, 0x05, 0x00)
                .Concat(Record(0x0018, new byte[] { 0, 0, 0, 4, 3, 0, 0, 0, 0, 0, 0, 0, 0, 0 }.Concat(Encoding.ASCII.GetBytes("Rate")).Concat(new byte[] { 0x1E, 5, 0 }).ToArray()))
                .Concat(Record(0x000A)).ToArray();
            var definedName = LegacyWorkbookReader.Read(biff5, issues).DefinedNames.Single();
            Assert.Equal("Rate", definedName.Name);
            Assert.Equal(new byte[] { 0x1E, 5, 0 }, definedName.DefinitionFormula);

            // A CONTINUE before any BOF gets SubstreamIndex -1, and the last three bytes are too
            // short for a record header. The shared issues list is still empty after every read
            // above, so this input accounts for its single entry.
            records = LegacyBiffRecordReader.Read(Record(0x003C, 1).Concat(Record(0x0203, 1, 2)).Concat(new byte[] { 0x06, 0x00, 0xFF }).ToArray(), issues);
            Assert.Equal(new ushort[] { 0x003C, 0x0203 }, records.Select(record => record.Id));
            Assert.Equal(-1, records[0].SubstreamIndex);
            Assert.Single(issues);
        }

        [Fact]
        public void FormulaTokensAreWalkedUntilAnUnknownOpcode()
        {
            // Each token's length fixes the next offset: PtgName 5, PtgRef3d 7, PtgStr 3 plus two
            // one-byte characters = 5, PtgAttr choose 4 plus two 2-byte jumps = 8, PtgNameX 7,
            // PtgAdd 1. That gives 0, 5, 12, 17, 25, 32 and puts the unknown byte at 33.
            var formula = new byte[]
            {
                0x23, 2, 0, 0, 0,               // PtgName, name #2
                0x5A, 1, 0, 4, 0, 2, 0,         // PtgRef3d (value class), ixti 1
                0x17, 2, 0, 0x61, 0x62,         // PtgStr "ab"
                0x19, 0x04, 1, 0, 4, 0, 8, 0,   // PtgAttr choose with two jumps
                0x39, 3, 0, 5, 0, 0, 0,         // PtgNameX: ixti 3, no NAME index of this workbook
                0x03,                           // PtgAdd
                0x2E, 0,                        // not a BIFF8 token
            };

            var result = LegacyFormulaTokenReader.Parse(formula);

            // Parsing stops at 0x2E without a token for it, yet the tokens read before it are
            // still returned.
            Assert.False(result.Complete);
            Assert.Equal(0x2E, result.FailedOpcode);
            Assert.Equal(new[] { 0, 5, 12, 17, 25, 32 }, result.Tokens.Select(token => token.Offset));
            // -1 marks a field a token does not have: only PtgName carries a NameIndex, and
            // PtgRef3d and PtgNameX carry their ixti as ExternalIndex.
            Assert.Equal(new[] { 2, -1, -1, -1, -1, -1 }, result.Tokens.Select(token => token.NameIndex));
            Assert.Equal(new[] { -1, 1, -1, -1, 3, -1 }, result.Tokens.Select(token => token.ExternalIndex));
            // Cutting at 33 ends right after PtgAdd, so the formula is complete; cutting at 4
            // leaves PtgName one byte short, so it is not.
            Assert.True(LegacyFormulaTokenReader.Parse(formula.Take(33).ToArray()).Complete);
            Assert.False(LegacyFormulaTokenReader.Parse(formula.Take(4).ToArray()).Complete);
        }
    }
}
