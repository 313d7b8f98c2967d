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
            var viewModel = new FormulaWrapperViewModel(new FormulaWrapperOptions("=ROUND(", ",2)"), 3, 0);
            bool? closedWith = null;
            viewModel.CloseRequested += (sender, e) => closedWith = e.DialogResult;
            Assert.Equal("=ROUND(A1+B1,2)", viewModel.Preview);

            viewModel.WrapperPrefix = "=IFERROR(";
            viewModel.WrapperSuffix = ",0)";
            viewModel.WrapValuesOnly = true;
            // No value cell is selected, so the value-only scope has nothing to wrap.
            Assert.False(viewModel.CanExecute);
            viewModel.WrapFormulasOnly = true;
            Assert.False(viewModel.WrapValuesOnly);
            Assert.True(viewModel.CanExecute);
            Assert.False(new FormulaWrapperViewModel(null, 0, 0).CanExecute);

            viewModel.AddCommand.Execute(null);
            Assert.True(closedWith);
            var options = viewModel.Result;
            Assert.Equal(FormulaWrapperOperation.Apply, options.Operation);
            Assert.Equal(FormulaWrapperScope.FormulasOnly, options.Scope);
            Assert.Equal("=IFERROR(A1,0)", FormulaWrapperPolicy.Apply("=A1", options));

            viewModel.ClearCommand.Execute(null);
            Assert.Equal("=A1", FormulaWrapperPolicy.Apply("=IFERROR(A1,0)", viewModel.Result));
        }

        [Fact]
        public async Task AddInManagerLoadsRegistryRowsSavesALoadBehaviorAndRemovesOnlyAfterConfirmation()
        {
            string progId = "TalveViaWpfTest.AddIn" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string keyPath = @"Software\Microsoft\Office\Excel\Addins\" + progId;
            using (var key = Registry.CurrentUser.CreateSubKey(keyPath))
            {
                key.SetValue("FriendlyName", "测试加载项");
                key.SetValue("LoadBehavior", 3);
            }

            try
            {
                var service = new ComAddInManagementService(
                    new WindowsComAddInRegistrationStore(),
                    new ExcelComAddInSessionGateway(new Microsoft.Office.Interop.Excel.Application()),
                    "TalveVia.ExcelAddIn");
                bool confirm = false;
                var viewModel = new ComAddInManagerViewModel(service, row => confirm);
                Func<ComAddInRowViewModel> findRow = () => viewModel.AddIns.SingleOrDefault(row =>
                    string.Equals(row.Identity, progId, StringComparison.OrdinalIgnoreCase));

                await viewModel.RefreshAsync();
                Assert.Equal(3, findRow().SelectedUserLoadBehavior);
                Assert.False(viewModel.HasChanges);

                findRow().SelectedUserLoadBehavior = 8;
                Assert.True(viewModel.HasChanges);
                viewModel.SaveCommand.Execute(null);
                await viewModel.RefreshAsync();
                Assert.Equal(8, findRow().SelectedUserLoadBehavior);
                Assert.False(viewModel.HasChanges);

                // Registered for the current user only and unknown to Excel, so it is invalid.
                viewModel.SelectedAddIn = findRow();
                Assert.True(viewModel.CanRemoveSelected);
                viewModel.RemoveCommand.Execute(null);
                await viewModel.RefreshAsync();
                Assert.NotNull(findRow());

                confirm = true;
                viewModel.SelectedAddIn = findRow();
                viewModel.RemoveCommand.Execute(null);
                await viewModel.RefreshAsync();
                Assert.Null(findRow());
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(keyPath, false);
            }
        }

        [Fact]
        public void ReportViewModelGroupsTheItemsOfAnOfflineDiagnosis()
        {
            string path = Path.Combine(Path.GetTempPath(), "talvevia-wpf-" + Guid.NewGuid().ToString("N") + ".xlsx");
            WriteWorkbookWithBrokenNames(path);
            try
            {
                var report = new WorkbookOfflineDiagnosisRunner().Diagnose(path, "名称.xlsx", path, true, null, CancellationToken.None);
                var viewModel = new WorkbookDiagnosticReportViewModel(report);

                Assert.Equal("名称.xlsx", viewModel.WorkbookName);
                Assert.Equal("离线文件诊断（未调用 Office）", viewModel.SourceDescription);
                var broken = viewModel.DefinedNameItems.Single(item => item.Code == "BROKEN_DEFINED_NAMES");
                var invalid = viewModel.DefinedNameItems.Single(item => item.Code == "INVALID_DEFINED_NAMES");
                // Warning reads "needs attention" and Error reads "error".
                Assert.Equal("需关注", broken.Severity);
                Assert.Equal("错误", invalid.Severity);
                Assert.True(viewModel.Anchors.Single(anchor => anchor.TargetName == "AnchorDefinedNames").IsVisible);
                Assert.False(viewModel.Anchors.Single(anchor => anchor.TargetName == "AnchorStyles").IsVisible);
                Assert.Equal(viewModel.DiagnosticItems.Count, viewModel.DefinedNameItems.Count + viewModel.ExternalLinkItems.Count
                    + viewModel.PackageItems.Count + viewModel.StyleItems.Count + viewModel.PerformanceItems.Count + viewModel.OtherItems.Count);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void UiDispatcherRunsTheActionOnItsDispatcherThread()
        {
            Dispatcher dispatcher = null;
            var frame = new DispatcherFrame();
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                dispatcher = Dispatcher.CurrentDispatcher;
                ready.Set();
                Dispatcher.PushFrame(frame);
            });
            thread.IsBackground = true;
            thread.Start();
            Assert.True(ready.Wait(5000));

            int ranOn = 0;
            var ran = new ManualResetEventSlim();
            new WpfUiDispatcher(dispatcher).BeginInvoke(() =>
            {
                ranOn = Thread.CurrentThread.ManagedThreadId;
                frame.Continue = false;
                ran.Set();
            });

            Assert.True(ran.Wait(5000));
            Assert.Equal(thread.ManagedThreadId, ranOn);
        }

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
                    "<definedNames><definedName name=\"Broken\">#REF!</definedName><definedName name=\"1bad\">Sheet1!$A$1</definedName></definedNames>" +
                    "</workbook>");
                Add(archive, "xl/_rels/workbook.xml.rels",
                    "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                    "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/>" +
                    "</Relationships>");
                Add(archive, "xl/worksheets/sheet1.xml",
                    "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData><row r=\"1\"><c r=\"A1\"><v>1</v></c></row></sheetData></worksheet>");
            }
        }

        private static void Add(ZipArchive archive, string name, string content)
        {
            using (var writer = new StreamWriter(archive.CreateEntry(name).Open(), new UTF8Encoding(false)))
            {
                writer.Write(content);
            }
        }
    }
}
