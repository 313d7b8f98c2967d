/*
 * Tests the WPF layer against real collaborators. They cover the formula-wrapper view model
 * turning the user's choices into options, and the COM add-in manager view model reading and
 * writing Excel add-in keys under HKCU through a running Excel instance. They also cover the
 * report view model grouping the results of an offline diagnosis of a hand-built .xlsx, and
 * WpfUiDispatcher running an action on its dispatcher's thread. The registry keys and temporary
 * workbook are removed in finally blocks even when an assert fails.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Win32;
using TalveVia.Application.AddIns;
using TalveVia.Application.ExcelTools;
using TalveVia.Domain.ExcelTools;
using TalveVia.Infrastructure.Excel;
using TalveVia.Infrastructure.Registry;
using TalveVia.Infrastructure.UI.Wpf;
using TalveVia.Infrastructure.UI.Wpf.ViewModels;
using Xunit;

namespace TalveVia.Tests
{
    public class WpfLayerTests
    {
        [Fact]
        public void FormulaWrapperChoicesBecomeOptionsAndAnEmptyScopeIsRefused()
        {
            // Defaults "=ROUND(" and ",2)" with 3 formula cells and 0 value cells; the preview
            // wraps the sample "A1+B1" as "=ROUND(" + "A1+B1" + ",2)".
            var viewModel = new FormulaWrapperViewModel(new FormulaWrapperOptions("=ROUND(", ",2)"), 3, 0);
            bool? closedWith = null;
            // Captures the DialogResult the view model asks its window to close with.
            viewModel.CloseRequested += (sender, e) => closedWith = e.DialogResult;
            Assert.Equal("=ROUND(A1+B1,2)", viewModel.Preview);

            viewModel.WrapperPrefix = "=IFERROR(";
            viewModel.WrapperSuffix = ",0)";
            viewModel.WrapValuesOnly = true;
            // No value cell is selected, so the value-only scope has nothing to wrap.
            Assert.False(viewModel.CanExecute);
            // The two scopes exclude each other: choosing formulas only clears values only.
            viewModel.WrapFormulasOnly = true;
            Assert.False(viewModel.WrapValuesOnly);
            Assert.True(viewModel.CanExecute);
            // With no defaults and no selected cells there is nothing to wrap.
            Assert.False(new FormulaWrapperViewModel(null, 0, 0).CanExecute);

            // Add closes the window with true and leaves Apply options in Result.
            viewModel.AddCommand.Execute(null);
            Assert.True(closedWith);
            var options = viewModel.Result;
            Assert.Equal(FormulaWrapperOperation.Apply, options.Operation);
            Assert.Equal(FormulaWrapperScope.FormulasOnly, options.Scope);
            // "=A1" drops its "=" and is wrapped: "=IFERROR(" + "A1" + ",0)".
            Assert.Equal("=IFERROR(A1,0)", FormulaWrapperPolicy.Apply("=A1", options));

            // Clear gives options that remove the same prefix and suffix again.
            viewModel.ClearCommand.Execute(null);
            Assert.Equal("=A1", FormulaWrapperPolicy.Apply("=IFERROR(A1,0)", viewModel.Result));
        }

        [Fact]
        public async Task AddInManagerLoadsRegistryRowsSavesALoadBehaviorAndRemovesOnlyAfterConfirmation()
        {
            // Eight hex characters keep these keys apart from real or leftover ones.
            string suffix = Guid.NewGuid().ToString("N").Substring(0, 8);
            string kept = "TalveViaWpfTest.Kept" + suffix;
            string invalid = "TalveViaWpfTest.Invalid" + suffix;
            // Each subkey under this HKCU path is one add-in registration named by its ProgID.
            const string AddInsPath = @"Software\Microsoft\Office\Excel\Addins\";
            using (var key = Registry.CurrentUser.CreateSubKey(AddInsPath + kept))
            {
                key.SetValue("FriendlyName", "测试加载项");
                // The manager reads this DWORD back as the row's selected load behavior.
                key.SetValue("LoadBehavior", 3);
            }

            try
            {
                // Starts a real Excel process, so Excel's own list of loaded add-ins can be
                // compared with the registry.
                var service = new ComAddInManagementService(
                    new WindowsComAddInRegistrationStore(),
                    new ExcelComAddInSessionGateway(new Microsoft.Office.Interop.Excel.Application()),
                    "TalveVia.ExcelAddIn");
                bool confirm = false;
                // The callback reads confirm on every call, so setting it later changes the
                // answer.
                var viewModel = new ComAddInManagerViewModel(service, row => confirm);
                Func<string, ComAddInRowViewModel> findRow = progId => viewModel.AddIns.SingleOrDefault(row =>
                    string.Equals(row.Identity, progId, StringComparison.OrdinalIgnoreCase));

                await viewModel.RefreshAsync();
                Assert.Equal(3, findRow(kept).SelectedUserLoadBehavior);
                Assert.False(viewModel.HasChanges);
                // Editing a row makes the view model dirty; Save writes the registry, and the
                // refresh reads it back, so 8 shows the value was stored.
                findRow(kept).SelectedUserLoadBehavior = 8;
                Assert.True(viewModel.HasChanges);
                viewModel.SaveCommand.Execute(null);
                await viewModel.RefreshAsync();
                Assert.Equal(8, findRow(kept).SelectedUserLoadBehavior);
                Assert.False(viewModel.HasChanges);

                // Registered after Excel read its add-ins, so Excel does not know it: invalid.
                Registry.CurrentUser.CreateSubKey(AddInsPath + invalid).Dispose();
                await viewModel.RefreshAsync();
                viewModel.SelectedAddIn = findRow(invalid);
                Assert.True(viewModel.CanRemoveSelected);
                // confirm is still false, so the removal is declined and the row survives the
                // refresh.
                viewModel.RemoveCommand.Execute(null);
                await viewModel.RefreshAsync();
                Assert.NotNull(findRow(invalid));

                confirm = true;
                viewModel.SelectedAddIn = findRow(invalid);
                viewModel.RemoveCommand.Execute(null);
                await viewModel.RefreshAsync();
                Assert.Null(findRow(invalid));
            }
            finally
            {
                // false means no exception when the key is already gone; this runs even after a
                // failed assert.
                Registry.CurrentUser.DeleteSubKeyTree(AddInsPath + kept, false);
                Registry.CurrentUser.DeleteSubKeyTree(AddInsPath + invalid, false);
            }
        }

        [Fact]
        public void ReportViewModelGroupsTheItemsOfAnOfflineDiagnosis()
        {
            // A random name, so separate runs never collide.
            string path = Path.Combine(Path.GetTempPath(), "talvevia-wpf-" + Guid.NewGuid().ToString("N") + ".xlsx");
            WriteWorkbookWithBrokenNames(path);
            try
            {
                var report = new WorkbookOfflineDiagnosisRunner().Diagnose(path, "名称.xlsx", path, true, null, CancellationToken.None);
                var viewModel = new WorkbookDiagnosticReportViewModel(report);
                Assert.Equal("名称.xlsx", viewModel.WorkbookName);
                Assert.Equal("离线文件诊断（未调用 Office）", viewModel.SourceDescription);
                // The broken name is a Warning, shown as "needs attention"; the missing relationship
                // target is an Error.
                Assert.Equal("需关注", viewModel.DefinedNameItems.Single().Severity);
                Assert.Equal("错误", viewModel.PackageItems.Single().Severity);
                Assert.Empty(viewModel.StyleItems);
                // Exactly these three anchors are visible, in this order; with no style items
                // there is no style anchor.
                Assert.Equal(new[] { "AnchorDefinedNames", "AnchorPackage", "AnchorSize" },
                    viewModel.Anchors.Where(anchor => anchor.IsVisible).Select(anchor => anchor.TargetName));
                Assert.True(viewModel.CanExecuteRepair);
                // The plan holds the same action codes as the selected options, with order
                // ignored.
                Assert.Equal(
                    viewModel.SelectedOptions.Select(option => option.Code).OrderBy(code => code),
                    viewModel.CreateSelectedPlan().Actions.Select(action => action.Code).OrderBy(code => code));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void UiDispatcherRunsTheActionOnItsDispatcherThread()
        {
            // A background thread runs its own dispatcher loop through PushFrame; ready is set
            // once its dispatcher has been captured.
            Dispatcher dispatcher = null;
            var frame = new DispatcherFrame();
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                dispatcher = Dispatcher.CurrentDispatcher;
                ready.Set();
                Dispatcher.PushFrame(frame);
            });
            // Background, so a loop that never ends cannot keep the test process alive.
            thread.IsBackground = true;
            thread.Start();
            Assert.True(ready.Wait(5000));

            int ranOn = 0;
            var ran = new ManualResetEventSlim();
            new WpfUiDispatcher(dispatcher).BeginInvoke(() =>
            {
                ranOn = Thread.CurrentThread.ManagedThreadId;
                // Setting Continue to false ends PushFrame and lets the thread exit.
                frame.Continue = false;
                ran.Set();
            });

            Assert.True(ran.Wait(5000));
            Assert.Equal(thread.ManagedThreadId, ranOn);
        }

        /// <summary>
        /// Builds a minimal .xlsx by hand: one sheet, a defined name whose formula is #REF!, and a
        /// workbook relationship to styles.xml with no such part in the archive, which are the two
        /// faults the report test expects.
        /// </summary>
        private static void WriteWorkbookWithBrokenNames(string path)
        {
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                Add(archive, "[Content_Types].xml",
                    "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                    "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                    "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                    "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
                    "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>" +
                    "</Types>");
                Add(archive, "_rels/.rels",
                    "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                    "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/>" +
                    "</Relationships>");
                Add(archive, "xl/workbook.xml",
                    "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">" +
                    "<sheets><sheet name=\"Sheet1\" sheetId=\"1\" r:id=\"rId1\"/></sheets>" +
                    "<definedNames><definedName name=\"Broken\">#REF!</definedName></definedNames>" +
                    "</workbook>");
                // rId2 targets styles.xml, which is never added, so the package has a relationship
                // with a missing target.
                Add(archive, "xl/_rels/workbook.xml.rels",
                    "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                    "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/>" +
                    "<Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/>" +
                    "</Relationships>");
                Add(archive, "xl/worksheets/sheet1.xml",
                    "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData><row r=\"1\"><c r=\"A1\"><v>1</v></c></row></sheetData></worksheet>");
            }
        }

        private static void Add(ZipArchive archive, string name, string content)
        {
            // UTF8Encoding(false) writes no byte-order mark, so each entry starts with the XML;
            // disposing the writer closes the entry stream, and in Create mode the archive allows
            // only one open entry at a time.
            using (var writer = new StreamWriter(archive.CreateEntry(name).Open(), new UTF8Encoding(false)))
            {
                writer.Write(content);
            }
        }
    }
}
