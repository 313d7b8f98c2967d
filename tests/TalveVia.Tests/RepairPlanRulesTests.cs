/*
 * Checks the repair-plan domain rules on plain objects. It covers picking actions from a plan,
 * validating and ordering actions in WorkbookPlanCompiler, and which file extensions can be
 * repaired. It also covers the counts an integrity analysis derives, when a repair validation
 * passes and when a diagnostic item can repair itself. Action builds a low-risk action that uses
 * its code for its first three arguments and touches xl/styles.xml.
 */
using System;
using System.Linq;
using TalveVia.Domain.ExcelTools;
using Xunit;

namespace TalveVia.Tests
{
    public class RepairPlanRulesTests
    {
        private static WorkbookRepairAction Action(string code)
        {
            return new WorkbookRepairAction(code, code, code, WorkbookRepairRiskLevel.LowRisk, new[] { "xl/styles.xml" });
        }

        [Fact]
        public void SelectedPlanKeepsChosenActionsInPlanOrderAndItsSource()
        {
            var snapshot = new WorkbookContentSnapshot(1, "abc", true, null, null);
            var plan = new WorkbookRepairPlan("/tmp/a.xls", snapshot,
                new[] { Action("PRUNE_UNUSED_CELL_STYLES"), Action("REMOVE_CALCULATION_CHAIN"), Action("DEDUPLICATE_CELL_STYLES") },
                WorkbookFormatKind.LegacyBinary);

            // Selection matches codes ignoring case and keeps the plan's order, not the request's:
            // DEDUPLICATE still follows PRUNE, and REMOVE_CALCULATION_CHAIN, which was not asked
            // for, drops out.
            var selected = plan.SelectActions(new[] { "deduplicate_cell_styles", "PRUNE_UNUSED_CELL_STYLES" });

            Assert.Equal(new[] { "PRUNE_UNUSED_CELL_STYLES", "DEDUPLICATE_CELL_STYLES" }, selected.Actions.Select(a => a.Code));
            // The selected plan keeps the very same snapshot instance and the plan's format.
            Assert.Same(snapshot, selected.SourceSnapshot);
            Assert.Equal(WorkbookFormatKind.LegacyBinary, selected.Format);
            Assert.True(selected.CanRepair);
            // An empty selection yields a plan that cannot repair.
            Assert.False(plan.SelectActions(new string[0]).CanRepair);
        }

        [Fact]
        public void CompilerRefusesInvalidPlansAndOrdersActionsByCatalog()
        {
            // Three plans are refused: an unknown code, the same code twice in different case, and
            // the two external-link actions together.
            Assert.Throws<InvalidOperationException>(() => WorkbookPlanCompiler.ValidatePlan(new[] { Action("NOT_A_RULE") }));
            Assert.Throws<InvalidOperationException>(() => WorkbookPlanCompiler.ValidatePlan(
                new[] { Action("REMOVE_CALCULATION_CHAIN"), Action("remove_calculation_chain") }));
            Assert.Throws<InvalidOperationException>(() => WorkbookPlanCompiler.ValidatePlan(
                new[] { Action("DETACH_EXTERNAL_LINKS_PRESERVE_CACHED_VALUES"), Action("REMOVE_BROKEN_EXTERNAL_VALIDATIONS") }));

            // Order comes from the compiler's catalog, not the input: removing duplicate parts
            // first, then deduplicating styles, then pruning them.
            var ordered = WorkbookPlanCompiler.OrderActions(
                new[] { Action("PRUNE_UNUSED_CELL_STYLES"), Action("DEDUPLICATE_CELL_STYLES"), Action("REMOVE_IDENTICAL_DUPLICATE_PART") });
            Assert.Equal(new[] { "REMOVE_IDENTICAL_DUPLICATE_PART", "DEDUPLICATE_CELL_STYLES", "PRUNE_UNUSED_CELL_STYLES" }, ordered.Select(a => a.Code));
        }

        [Fact]
        public void OnlyOpenXmlPackagesAreRepairable()
        {
            // The extension check ignores case, so .XLSX passes, while .xlsb throws.
            WorkbookFormatCapabilities.AssertRepairEnabled(".XLSX", "test");
            Assert.Throws<InvalidOperationException>(() => WorkbookFormatCapabilities.AssertRepairEnabled(".xlsb", "test"));
        }

        [Fact]
        public void ProblemsAndCoverageGapsAreCountedFromSeverityAndStatus()
        {
            var analysis = new WorkbookIntegrityAnalysis(true, "xls",
                new[]
                {
                    new WorkbookIntegrityIssue("A", "c", DiagnosticSeverity.Information, null, "p", "r"),
                    new WorkbookIntegrityIssue("B", "c", DiagnosticSeverity.Warning, "Workbook", "p", "r"),
                    new WorkbookIntegrityIssue("C", "c", DiagnosticSeverity.Critical, "Workbook", "p", "r")
                },
                new[] { new WorkbookCoverageResult("OOXML", WorkbookCoverageStatus.Unsupported, "", "") });
            // ProblemCount counts the Warning and Critical issues, 2 of 3, but not the Information
            // one. An Unsupported coverage result does not make coverage incomplete, but a Failed
            // one does, even with no issues (null).
            Assert.Equal(2, analysis.ProblemCount);
            Assert.False(analysis.HasIncompleteCoverage);
            Assert.True(new WorkbookIntegrityAnalysis(false, "", null,
                new[] { new WorkbookCoverageResult("PackageRead", WorkbookCoverageStatus.Failed, "", "") }).HasIncompleteCoverage);
        }

        [Fact]
        public void ValidationPassesOnlyWhenEveryCheckHolds()
        {
            // Passed needs all five flags true; the counts 3 and 1 are the same in every case, so
            // only the flags decide.
            Assert.True(new WorkbookRepairValidation(true, true, true, true, true, 3, 1, "").Passed);
            Assert.False(new WorkbookRepairValidation(true, true, true, true, false, 3, 1, "").Passed);
            Assert.False(new WorkbookRepairValidation(false, true, true, true, true, 3, 1, "").Passed);
        }

        [Fact]
        public void ItemCanAutoRepairOnlyWhenAvailableWithOptions()
        {
            var option = new WorkbookRepairOption(Action("REMOVE_CALCULATION_CHAIN"));
            // Locations drops null and any entry that repeats another regardless of case, keeping
            // the first spelling: a, null, A, b gives a, b.
            var repairable = new WorkbookDiagnosticItem("i", "c", "cat", DiagnosticSeverity.Warning, "p",
                new[] { "a", null, "A", "b" }, "", WorkbookAutoRepairAvailability.Available, "", new[] { option }, null);
            var manual = new WorkbookDiagnosticItem("i", "c", "cat", DiagnosticSeverity.Warning, "p",
                null, "", WorkbookAutoRepairAvailability.Unavailable, "", new[] { option }, null);
            // Both items carry an option, but only the one marked Available can repair itself.
            Assert.True(repairable.CanAutoRepair);
            Assert.Equal(new[] { "a", "b" }, repairable.Locations);
            Assert.False(manual.CanAutoRepair);
        }
    }
}
