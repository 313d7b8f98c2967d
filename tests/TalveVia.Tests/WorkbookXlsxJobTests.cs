using System;
using System.IO;
using System.Linq;
using System.Threading;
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
            var directory = Path.Combine(Path.GetTempPath(), "TalveViaTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "book.xlsx");
            var workbook = new XSSFWorkbook();
            workbook.CreateSheet("Data").CreateRow(0).CreateCell(0).SetCellValue("hello");
            workbook.CreateSheet("Secret");
            workbook.SetSheetHidden(1, SheetState.Hidden);
            var name = workbook.CreateName();
            name.NameName = "Broken";
            name.RefersToFormula = "#REF!";
            using (var stream = File.Create(path)) workbook.Write(stream);
            return path;
        }

        private static WorkbookDiagnosticReport Diagnose(string path)
        {
            return new WorkbookOfflineDiagnosisRunner().Diagnose(path, null, path, false, null, CancellationToken.None);
        }

        [Fact]
        public void DiagnosisOfXlsxReportsHiddenSheetAndBrokenName()
        {
            var report = Diagnose(WriteWorkbook());

            Assert.Contains(report.HiddenContent.Issues, issue => issue.Category == "隐藏工作表" && issue.Location == "Secret");
            Assert.Contains(report.IntegrityAnalysis.Issues, issue => issue.Code == "BROKEN_DEFINED_NAMES");
            Assert.Equal(new[] { "PRUNE_BROKEN_DEFINED_NAMES" }, report.RepairPlan.Actions.Select(action => action.Code));
        }

        [Fact]
        public void RepairOfXlsxDropsTheBrokenNameInACopy()
        {
            var path = WriteWorkbook();
            var report = Diagnose(path);
            var output = Path.Combine(Path.GetDirectoryName(path), "repaired.xlsx");

            var result = WorkbookRepairService.CreateWithProvenLegacyRepairRules(null).Repair(report.RepairPlan, report, output, null);

            Assert.Equal(WorkbookRepairStatus.Succeeded, result.Status);
            Assert.True(result.Validation.Passed, result.Validation.Detail);
            using (var stream = File.OpenRead(output))
            {
                var repaired = new XSSFWorkbook(stream);
                Assert.Equal(0, repaired.NumberOfNames);
                Assert.Equal("hello", repaired.GetSheet("Data").GetRow(0).GetCell(0).StringCellValue);
                Assert.True(repaired.IsSheetHidden(1));
            }
            Assert.DoesNotContain(Diagnose(output).IntegrityAnalysis.Issues, issue => issue.Code == "BROKEN_DEFINED_NAMES");
        }
    }
}
