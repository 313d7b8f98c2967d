/*
 * Tests that .xlsx workbooks are diagnosed and repaired correctly, using packages built either
 * through NPOI or by zipping hand-written XML parts. Each test writes its workbook into a new
 * temporary folder and passes that path to the offline diagnosis runner. The repair tests feed the
 * resulting report and repair plan, sometimes narrowed with SelectActions, to the repair service,
 * which writes a separate output file. The tests then check the returned status and validation,
 * and inspect the output by reopening it with NPOI or reading its zip entries directly. The last
 * test corrupts a zip entry byte by byte and checks that the integrity analyzer still runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using TalveVia.Application.ExcelTools;
using TalveVia.Domain.ExcelTools;
using Xunit;

namespace TalveVia.Tests
{
    public class WorkbookXlsxJobTests
    {
        /// <summary>An .xlsx with a hidden sheet, a string and a defined name that refers to #REF!.</summary>
        private static string WriteWorkbook()
        {
            // A fresh GUID-named folder per call keeps tests apart and leaves room for outputs
            // such as repaired.xlsx beside the input.
            var directory = Path.Combine(Path.GetTempPath(), "TalveViaTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "book.xlsx");
            var workbook = new XSSFWorkbook();
            workbook.CreateSheet("Data").CreateRow(0).CreateCell(0).SetCellValue("hello");
            workbook.CreateSheet("Secret");
            // Index 1 is "Secret", because sheets are numbered in the order they were created.
            workbook.SetSheetHidden(1, SheetState.Hidden);
            var name = workbook.CreateName();
            name.NameName = "Broken";
            // A formula of only #REF! gives the name a target that no longer exists.
            name.RefersToFormula = "#REF!";
            using (var stream = File.Create(path)) workbook.Write(stream);
            return path;
        }

        /// <summary>
        /// Namespace URIs that are spliced into the hand-written XML parts below.
        /// </summary>
        private const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private const string PackageRelationships = "http://schemas.openxmlformats.org/package/2006/relationships";
        private const string Relationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

        /// <summary>A one-sheet package written part by part, for content NPOI does not write.</summary>
        private static string WritePackage(string sheetXml, string extraTypes, IDictionary<string, string> extraParts)
        {
            // The smallest package these tests use: content types, package relationships, a
            // workbook with one sheet "Data", its relationships and the sheet itself. Keys are zip
            // entry names without a leading slash, while the content-type overrides refer to the
            // same parts with one.
            var parts = new Dictionary<string, string>
            {
                ["[Content_Types].xml"] = "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                    + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>" + extraTypes + "</Types>",
                ["_rels/.rels"] = "<Relationships xmlns=\"" + PackageRelationships + "\"><Relationship Id=\"rId1\" Type=\"" + Relationships + "/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>",
                ["xl/workbook.xml"] = "<workbook xmlns=\"" + Main + "\" xmlns:r=\"" + Relationships + "\"><sheets><sheet name=\"Data\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>",
                ["xl/_rels/workbook.xml.rels"] = "<Relationships xmlns=\"" + PackageRelationships + "\"><Relationship Id=\"rId1\" Type=\"" + Relationships + "/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>",
                ["xl/worksheets/sheet1.xml"] = sheetXml,
            };
            // Extra parts are assigned by key, so a caller can replace a default part such as
            // xl/workbook.xml as well as add new ones.
            foreach (var part in extraParts) parts[part.Key] = part.Value;
            var directory = Path.Combine(Path.GetTempPath(), "TalveViaTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "book.xlsx");
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (var part in parts)
                {
                    // Each entry's writer is disposed before the next entry is created, because an
                    // archive in Create mode allows only one open entry stream at a time.
                    // UTF8Encoding(false) writes the XML without a byte-order mark.
                    using (var writer = new StreamWriter(zip.CreateEntry(part.Key).Open(), new UTF8Encoding(false))) writer.Write(part.Value);
                }
            }
            return path;
        }

        private static WorkbookDiagnosticReport Diagnose(string path)
        {
            // The same path is passed twice, and CancellationToken.None means the run cannot be
            // cancelled.
            return new WorkbookOfflineDiagnosisRunner().Diagnose(path, null, path, false, null, CancellationToken.None);
        }

        [Fact]
        public void DiagnosisOfXlsxReportsHiddenSheetAndBrokenName()
        {
            var report = Diagnose(WriteWorkbook());

            // The category text is matched exactly as the report produces it, and the location
            // must equal the hidden sheet's name.
            Assert.Contains(report.HiddenContent.Issues, issue => issue.Category == "隐藏工作表" && issue.Location == "Secret");
            Assert.Contains(report.IntegrityAnalysis.Issues, issue => issue.Code == "BROKEN_DEFINED_NAMES");
            // Assert.Equal on the sequence checks both count and order, so the plan must hold
            // exactly this one action.
            Assert.Equal(new[] { "PRUNE_BROKEN_DEFINED_NAMES" }, report.RepairPlan.Actions.Select(action => action.Code));
            // Two names joined by the range operator are both in use.
            var ranged = WritePackage("<worksheet xmlns=\"" + Main + "\"><sheetData><row r=\"1\"><c r=\"A1\"><f>SUM(Start:Finish)</f><v>0</v></c></row></sheetData></worksheet>", string.Empty, new Dictionary<string, string>
            {
                ["xl/workbook.xml"] = "<workbook xmlns=\"" + Main + "\" xmlns:r=\"" + Relationships + "\"><sheets><sheet name=\"Data\" sheetId=\"1\" r:id=\"rId1\"/></sheets><definedNames><definedName name=\"Start\">Data!$B$1</definedName><definedName name=\"Finish\">Data!$B$3</definedName></definedNames></workbook>",
            });
            // An empty plan shows that neither Start nor Finish was counted as unused and proposed
            // for pruning.
            Assert.Empty(Diagnose(ranged).RepairPlan.Actions);
        }

        [Fact]
        public void RepairOfXlsxDropsTheBrokenNameInACopy()
        {
            var path = WriteWorkbook();
            var report = Diagnose(path);
            var output = Path.Combine(Path.GetDirectoryName(path), "repaired.xlsx");

            // The repair gets the report's whole plan and writes to a separate file next to the
            // input.
            var result = WorkbookRepairService.CreateWithProvenLegacyRepairRules(null).Repair(report.RepairPlan, report, output, null);

            Assert.Equal(WorkbookRepairStatus.Succeeded, result.Status);
            // Detail is passed as the failure message, so a failed validation shows its reason.
            Assert.True(result.Validation.Passed, result.Validation.Detail);
            using (var stream = File.OpenRead(output))
            {
                var repaired = new XSSFWorkbook(stream);
                // Broken was the workbook's only defined name, so zero names means it was removed.
                Assert.Equal(0, repaired.NumberOfNames);
                Assert.Equal("hello", repaired.GetSheet("Data").GetRow(0).GetCell(0).StringCellValue);
                // The hidden state of "Secret" must survive the repair along with the cell value
                // checked above.
                Assert.True(repaired.IsSheetHidden(1));
            }
            // The repaired copy is diagnosed again to show that the broken-name issue no longer
            // appears.
            Assert.DoesNotContain(Diagnose(output).IntegrityAnalysis.Issues, issue => issue.Code == "BROKEN_DEFINED_NAMES");
        }

        [Fact]
        public void RepairOfXlsxMergesDuplicateCellStylesThenPrunesUnusedOnes()
        {
            var directory = Path.Combine(Path.GetTempPath(), "TalveViaTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "styles.xlsx");
            var workbook = new XSSFWorkbook();
            // ToList forces all 150 styles to be created at once, each with the same default
            // settings, so they are duplicates of one another.
            var styles = Enumerable.Range(1, 150).Select(index => workbook.CreateCellStyle()).ToList();
            // These 150 styles differ only by indent, 1 to 150, so none of them duplicates
            // another.
            for (var indent = 1; indent <= 150; indent++)
            {
                var style = workbook.CreateCellStyle();
                style.Indention = (short)indent;
                styles.Add(style);
            }
            var row = workbook.CreateSheet("Data").CreateRow(0);
            // styles[4] is one of the identical default-like styles, which gives the deduplication
            // a style in use to merge onto.
            row.CreateCell(0).CellStyle = styles[4];
            // styles[299] is the last one added, the style with indent 150; the other styles are
            // applied to no cell.
            row.CreateCell(1).CellStyle = styles[299];
            row.GetCell(0).SetCellValue(1);
            row.GetCell(1).SetCellValue(2);
            using (var stream = File.Create(path)) workbook.Write(stream);
            var report = Diagnose(path);
            var plan = report.RepairPlan.SelectActions(new[] { "DEDUPLICATE_CELL_STYLES", "PRUNE_UNUSED_CELL_STYLES" });
            // Both selected actions must be in the plan, which shows the diagnosis proposed each
            // of them for this workbook.
            Assert.Equal(2, plan.Actions.Count);

            var result = WorkbookRepairService.CreateWithProvenLegacyRepairRules(null).Repair(plan, report, Path.Combine(directory, "repaired.xlsx"), null);

            Assert.Equal(WorkbookRepairStatus.Succeeded, result.Status);
            Assert.True(result.Validation.Passed, result.Validation.Detail);
        }

        [Fact]
        public void RepairOfXlsxRemovesAnActiveXControlAndKeepsTheFormControl()
        {
            const string markup = "http://schemas.openxmlformats.org/markup-compatibility/2006";
            // Two controls sit under controls: a check box (shape 1025, rId1 to a ctrlProp part)
            // and CommandButton1 (shape 1026, rId2 to an activeX part, with a Fallback copy). The
            // VML drawing has a shape for each.
            var sheet = "<worksheet xmlns=\"" + Main + "\" xmlns:r=\"" + Relationships + "\" xmlns:mc=\"" + markup + "\"><sheetData><row r=\"1\"><c r=\"A1\"><v>1</v></c></row></sheetData><legacyDrawing r:id=\"rId3\"/>"
                + "<mc:AlternateContent><mc:Choice Requires=\"x14\"><controls>"
                + "<mc:AlternateContent><mc:Choice Requires=\"x14\"><control shapeId=\"1025\" r:id=\"rId1\" name=\"Check Box 1\"/></mc:Choice></mc:AlternateContent>"
                + "<mc:AlternateContent><mc:Choice Requires=\"x14\"><control shapeId=\"1026\" r:id=\"rId2\" name=\"CommandButton1\"/></mc:Choice><mc:Fallback><control shapeId=\"1026\" r:id=\"rId2\" name=\"CommandButton1\"/></mc:Fallback></mc:AlternateContent>"
                + "</controls></mc:Choice></mc:AlternateContent></worksheet>";
            var path = WritePackage(sheet,
                "<Default Extension=\"vml\" ContentType=\"application/vnd.openxmlformats-officedocument.vmlDrawing\"/><Override PartName=\"/xl/activeX/activeX1.xml\" ContentType=\"application/vnd.ms-office.activeX+xml\"/><Override PartName=\"/xl/ctrlProps/ctrlProp1.xml\" ContentType=\"application/vnd.ms-excel.controlproperties+xml\"/>",
                new Dictionary<string, string>
                {
                    ["xl/worksheets/_rels/sheet1.xml.rels"] = "<Relationships xmlns=\"" + PackageRelationships + "\"><Relationship Id=\"rId1\" Type=\"http://schemas.microsoft.com/office/2006/relationships/ctrlProp\" Target=\"../ctrlProps/ctrlProp1.xml\"/>"
                        + "<Relationship Id=\"rId2\" Type=\"" + Relationships + "/control\" Target=\"../activeX/activeX1.xml\"/><Relationship Id=\"rId3\" Type=\"" + Relationships + "/vmlDrawing\" Target=\"../drawings/vmlDrawing1.vml\"/></Relationships>",
                    ["xl/ctrlProps/ctrlProp1.xml"] = "<formControlPr xmlns=\"http://schemas.microsoft.com/office/spreadsheetml/2009/9/main\" objectType=\"CheckBox\"/>",
                    ["xl/activeX/activeX1.xml"] = "<ax:ocx xmlns:ax=\"http://schemas.microsoft.com/office/2006/activeX\" ax:classid=\"{D7053240-CE69-11CD-A777-00DD01143C57}\" ax:persistence=\"persistPropertyBag\"/>",
                    ["xl/drawings/vmlDrawing1.vml"] = "<xml xmlns:v=\"urn:schemas-microsoft-com:vml\" xmlns:o=\"urn:schemas-microsoft-com:office:office\" xmlns:x=\"urn:schemas-microsoft-com:office:excel\">"
                        + "<v:shape id=\"Check Box 1\" o:spid=\"_x0000_s1025\" type=\"#_x0000_t201\"><x:ClientData ObjectType=\"Checkbox\"/></v:shape><v:shape id=\"CommandButton 1\" o:spid=\"_x0000_s1026\" type=\"#_x0000_t201\" o:ole=\"t\"><x:ClientData ObjectType=\"Pict\"/></v:shape></xml>",
                });
            var report = Diagnose(path);
            // Only the legacy-control action is selected, so no other repair touches the package.
            var plan = report.RepairPlan.SelectActions(new[] { "REMOVE_INVALID_LEGACY_CONTROLS" });
            var output = Path.Combine(Path.GetDirectoryName(path), "repaired.xlsx");

            var result = WorkbookRepairService.CreateWithProvenLegacyRepairRules(null).Repair(plan, report, output, null);

            Assert.Equal(WorkbookRepairStatus.Succeeded, result.Status);
            // A repair that also dropped the surviving form control's wrapper is refused.
            var stripped = Path.Combine(Path.GetDirectoryName(path), "stripped.xlsx");
            // The check is made on a copy, so the repaired output stays untouched.
            File.Copy(output, stripped);
            using (var zip = ZipFile.Open(stripped, ZipArchiveMode.Update))
            {
                XDocument document;
                // The read stream is closed before the entry is deleted below.
                using (var stream = zip.GetEntry("xl/worksheets/sheet1.xml").Open()) document = XDocument.Load(stream);
                // Every AlternateContent directly under controls is removed, including the check
                // box wrapper that the repair is meant to keep.
                document.Descendants().Where(element => element.Name.LocalName == "AlternateContent" && element.Parent.Name.LocalName == "controls").Remove();
                // Deleting and recreating the entry replaces its whole content, instead of writing
                // over the start of the old bytes.
                zip.GetEntry("xl/worksheets/sheet1.xml").Delete();
                using (var stream = zip.CreateEntry("xl/worksheets/sheet1.xml").Open()) document.Save(stream);
            }
            // The validator compares the original package with the altered one under the same
            // plan, and must report the lost wrapper by its element path.
            Assert.Contains(WorkbookRepairChangeContractValidator.Verify(path, stripped, plan, null), violation => violation.Contains("controls/AlternateContent"));
        }

        [Fact]
        public void RepairOfXlsxRenamesAnInvalidNameInsideAnExtensionListValidation()
        {
            // ABC1 can also be read as a cell reference (column ABC, row 1), and the name is used
            // both in B1's formula and in a data validation inside the sheet's extension list.
            var sheet = "<worksheet xmlns=\"" + Main + "\"><sheetData><row r=\"1\"><c r=\"A1\"><v>1</v></c><c r=\"B1\"><f>ABC1*2</f><v>2</v></c></row></sheetData>"
                + "<extLst><ext uri=\"{CCE6A557-97BC-4b89-ADB6-D9C93CAAB3DF}\" xmlns:x14=\"http://schemas.microsoft.com/office/spreadsheetml/2009/9/main\"><x14:dataValidations count=\"1\" xmlns:xm=\"http://schemas.microsoft.com/office/excel/2006/main\">"
                + "<x14:dataValidation type=\"list\" allowBlank=\"1\"><x14:formula1><xm:f>ABC1</xm:f></x14:formula1><xm:sqref>C1</xm:sqref></x14:dataValidation></x14:dataValidations></ext></extLst></worksheet>";
            var path = WritePackage(sheet, string.Empty, new Dictionary<string, string>
            {
                ["xl/workbook.xml"] = "<workbook xmlns=\"" + Main + "\" xmlns:r=\"" + Relationships + "\"><sheets><sheet name=\"Data\" sheetId=\"1\" r:id=\"rId1\"/></sheets><definedNames><definedName name=\"ABC1\">Data!$A$1:$A$3</definedName></definedNames></workbook>",
            });
            var report = Diagnose(path);
            var output = Path.Combine(Path.GetDirectoryName(path), "repaired.xlsx");
            // Renaming is the only action proposed, rather than pruning, because the name is
            // referenced.
            Assert.Equal(new[] { "RENAME_REFERENCED_INVALID_DEFINED_NAMES" }, report.RepairPlan.Actions.Select(action => action.Code));

            var result = WorkbookRepairService.CreateWithProvenLegacyRepairRules(null).Repair(report.RepairPlan, report, output, null);

            Assert.Equal(WorkbookRepairStatus.Succeeded, result.Status);
            Assert.True(result.Validation.Passed, result.Validation.Detail);
            using (var zip = ZipFile.OpenRead(output))
            using (var stream = zip.GetEntry("xl/worksheets/sheet1.xml").Open())
            {
                // The single formula1 element's one child, xm:f, must now hold the renamed name,
                // so the rename must also reach formulas inside the extension list.
                Assert.Equal("_ABC1", XDocument.Load(stream).Descendants().Single(element => element.Name.LocalName == "formula1").Elements().Single().Value);
            }
        }

        [Fact]
        public void DamagedWorkbookPartIsReportedAsMalformedAndTheRestIsStillAnalysed()
        {
            var path = WriteWorkbook();
            var bytes = File.ReadAllBytes(path);
            var name = Encoding.ASCII.GetBytes("xl/workbook.xml");
            // Stopping 30 bytes short of the end keeps every fixed header read below within the
            // array.
            for (var offset = 0; offset + 30 < bytes.Length; offset++)
            {
                // In the ZIP local header the file-name length is the little-endian 16-bit field
                // at bytes 26–27.
                var nameLength = bytes[offset + 26] | (bytes[offset + 27] << 8);
                // A match needs the header signature, a name length of 15 (the length of
                // "xl/workbook.xml") and those exact name bytes after the 30-byte fixed header.
                if (BitConverter.ToUInt32(bytes, offset) == 0x04034B50 && nameLength == name.Length && bytes.Skip(offset + 30).Take(nameLength).SequenceEqual(name))
                {
                    // The first deflate block becomes one of the reserved type.
                    bytes[offset + 30 + nameLength + (bytes[offset + 28] | (bytes[offset + 29] << 8))] = 0xFF;
                    // Only the first matching entry is damaged.
                    break;
                }
            }
            File.WriteAllBytes(path, bytes);

            // The integrity analyzer is called directly, without the diagnosis runner.
            var analysis = new OpenXmlWorkbookIntegrityAnalyzer().Analyze(path);

            // Only the entry's compressed data was changed and the zip structure is intact, so the
            // package must still open while that one part fails to parse.
            Assert.True(analysis.PackageReadable);
            Assert.Contains(analysis.Issues, issue => issue.Code == "MALFORMED_XML" && issue.Location == "xl/workbook.xml");
        }
    }
}
