/*
 * Drives the add-in manager end to end against real keys and values under HKEY_CURRENT_USER and an
 * Excel.Application instance, checking both what the service reports and what the registry holds
 * afterwards. Each test writes its own uniquely named keys or values first, then creates the
 * Application and the service through CreateService, because a key added after the Application
 * exists is unknown to the session. ProgIds and paths are compared without case. Each test removes
 * what it wrote in a finally block, so a failed assertion leaves nothing behind.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using TalveVia.Application.AddIns;
using TalveVia.Domain.Common;
using TalveVia.Infrastructure.Excel;
using TalveVia.Infrastructure.Registry;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

// Several classes add and delete keys under Excel's Addins key while the stand-in's Application
// lists them; Mono's registry throws when a key goes away during that listing, so classes run
// one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalveVia.Tests
{
    /// <summary>
    /// The add-in manager as RuntimeCompositionRoot joins it: the registry stores and the Excel
    /// gateways over the stand-in. Mono's registry returns key names in lower case.
    /// </summary>
    public sealed class AddInManagementTests
    {
        /// <summary>
        /// Excel's COM add-in registrations, one subkey per ProgId, relative to HKEY_CURRENT_USER.
        /// </summary>
        private const string AddInsPath = @"Software\Microsoft\Office\Excel\Addins";
        /// <summary>
        /// Holds the OPEN values that reference file add-ins; the file test writes one here so the
        /// service can report it as a removable user reference.
        /// </summary>
        private const string OptionsPath = @"Software\Microsoft\Office\16.0\Excel\Options";

        /// <summary>
        /// Builds the same graph as the runtime: two registration stores and two gateways sharing
        /// the given Excel instance, with the file add-in store keyed by that instance's Version.
        /// Pass the Application the test created so the service sees the same session.
        /// </summary>
        private static ComAddInManagementService CreateService(Excel.Application excel)
        {
            return new ComAddInManagementService(
                new WindowsComAddInRegistrationStore(),
                new ExcelComAddInSessionGateway(excel),
                new ExcelFileAddInGateway(excel),
                new WindowsExcelFileAddInRegistrationStore(excel.Version),
                "TalveVia.ExcelAddIn");
        }

        /// <summary>
        /// CreateSubKey opens the key or creates it when absent, so even checks that only read
        /// leave the path in place; callers must dispose the returned key.
        /// </summary>
        private static RegistryKey UserKey(string path)
        {
            return Registry.CurrentUser.CreateSubKey(path);
        }

        [Fact]
        public async Task ComAddInLoadBehaviorIsChangedRestoredAndStaleRegistrationRemoved()
        {
            // A fresh GUID suffix keeps each ProgId unique, so a key left by another run cannot
            // match.
            string listed = "TalveViaTest.Listed" + Guid.NewGuid().ToString("N");
            string stale = "TalveViaTest.Stale" + Guid.NewGuid().ToString("N");
            try
            {
                // Written before the Application is created so the session lists this ProgId and
                // reports it as connected.
                using (var key = UserKey(AddInsPath + "\\" + listed))
                {
                    key.SetValue("FriendlyName", "测试加载项");
                    key.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
                }
                var service = CreateService(new Excel.Application());

                var catalog = await service.LoadCatalogAsync(null, CancellationToken.None);
                // Matched without case because Mono's registry returns the key name in lower case.
                var item = catalog.ComAddIns.Single(entry => string.Equals(entry.Registration.ProgId, listed, StringComparison.OrdinalIgnoreCase));
                Assert.Equal("测试加载项", item.DisplayName);
                Assert.Equal(3, item.Registration.UserLoadBehavior);
                Assert.True(item.IsConnected);

                // 8 is accepted and stored; 2 is refused with a UserFacingException and the value
                // stays 8, so a rejected call must leave the registry unchanged.
                service.SetLoadBehavior(listed, 8);
                Assert.Equal(8, UserLoadBehavior(service, listed));
                Assert.Throws<UserFacingException>(() => service.SetLoadBehavior(listed, 2));
                Assert.Equal(8, UserLoadBehavior(service, listed));

                // The key is the user's own (not created by TalveVia), so only the override goes.
                service.RestoreInstalledDefault(listed);
                // Null means no user LoadBehavior is left, while the friendly name read back next
                // shows the key itself was kept.
                Assert.Null(UserLoadBehavior(service, listed));
                Assert.Equal("测试加载项", service.GetAddIns().Single(entry => string.Equals(entry.Registration.ProgId, listed, StringComparison.OrdinalIgnoreCase)).DisplayName);

                // Registered after Excel read its list, so the session does not know it.
                UserKey(AddInsPath + "\\" + stale).Dispose();
                // A registration the running session still lists is refused; only the one Excel
                // never loaded may be deleted.
                Assert.Throws<UserFacingException>(() => service.RemoveInvalidUserRegistration(listed));
                service.RemoveInvalidUserRegistration(stale);
                using (var addIns = Registry.CurrentUser.OpenSubKey(AddInsPath))
                {
                    Assert.Contains(listed, addIns.GetSubKeyNames(), StringComparer.OrdinalIgnoreCase);
                    Assert.DoesNotContain(stale, addIns.GetSubKeyNames(), StringComparer.OrdinalIgnoreCase);
                }
            }
            finally
            {
                // Passing false makes deletion silent for an absent key, so cleanup works even if
                // the test failed before creating it.
                using (var addIns = UserKey(AddInsPath))
                {
                    addIns.DeleteSubKeyTree(listed, false);
                    addIns.DeleteSubKeyTree(stale, false);
                }
            }
        }

        /// <summary>
        /// Reads through the synchronous GetAddIns, so each call sees the registry as it is now;
        /// Single throws if the ProgId is absent or listed twice.
        /// </summary>
        private static int? UserLoadBehavior(ComAddInManagementService service, string progId)
        {
            return service.GetAddIns().Single(entry => string.Equals(entry.Registration.ProgId, progId, StringComparison.OrdinalIgnoreCase)).Registration.UserLoadBehavior;
        }

        [Fact]
        public void FileAddInsCarryTheirOpenReferencesAndCanBeInstalled()
        {
            // A unique temporary folder holds the two add-in files, which contain only short text.
            string folder = Path.Combine(Path.GetTempPath(), "talvevia-addins-" + Guid.NewGuid().ToString("N"));
            string referenced = Path.Combine(folder, "referenced.xlam");
            string unreferenced = Path.Combine(folder, "unreferenced.xla");
            // The TickCount suffix gives an OPEN value name that is unlikely to clash with
            // existing OPEN entries; its data is the /R prefix and a quoted path.
            string openValue = "OPEN" + Environment.TickCount;
            Directory.CreateDirectory(folder);
            try
            {
                File.WriteAllText(referenced, "xlam");
                File.WriteAllText(unreferenced, "xla");
                using (var options = UserKey(OptionsPath))
                {
                    options.SetValue(openValue, "/R \"" + referenced + "\"");
                }
                var excel = new Excel.Application();
                // Both files are added to the session, but only referenced has an OPEN value, so
                // HasRemovableUserReference differs between them.
                excel.AddIns.Add(referenced);
                excel.AddIns.Add(unreferenced);
                var service = CreateService(excel);

                var items = service.GetFileAddIns();
                Assert.True(items.Single(entry => entry.FullName == referenced).HasRemovableUserReference);
                Assert.False(items.Single(entry => entry.FullName == unreferenced).HasRemovableUserReference);
                Assert.False(items.Single(entry => entry.FullName == referenced).IsInstalled);

                // Passing the path in upper case checks that the service finds file add-ins by
                // path without case.
                service.SetFileAddInInstalled(referenced.ToUpperInvariant(), true);
                Assert.True(service.GetFileAddIns().Single(entry => entry.FullName == referenced).IsInstalled);

                // Only a disabled add-in whose file is gone may lose its reference.
                service.SetFileAddInInstalled(referenced, false);
                // Refused while the file still exists; once it is deleted, the same call removes
                // the OPEN value, which is checked directly in the registry below.
                Assert.Throws<UserFacingException>(() => service.RemoveMissingFileAddInRegistration(referenced));
                File.Delete(referenced);
                service.RemoveMissingFileAddInRegistration(referenced);
                using (var options = UserKey(OptionsPath))
                {
                    Assert.Null(options.GetValue(openValue));
                }
            }
            finally
            {
                using (var options = UserKey(OptionsPath))
                {
                    // false skips the missing-value exception, since a passing run has already
                    // removed the value.
                    options.DeleteValue(openValue, false);
                }
                // The recursive delete clears the folder whether or not referenced.xlam was
                // already deleted.
                Directory.Delete(folder, true);
            }
        }
    }
}
