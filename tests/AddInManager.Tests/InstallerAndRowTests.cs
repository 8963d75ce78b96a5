/*
 * Tests the installer, which turns an AddInListItem into a batch script on disk, and the
 * ucAddInItem row control. InstallerTests call AddInInstaller.PrepareInstallOrUpdate or
 * PrepareUninstall inside a fresh sandbox, sometimes with a CatalogServer running. They read the
 * returned script path to check refusals, staged downloads and batch quoting. RowTests bind an
 * item to a new row and read its private controls by reflection, to check which badge and buttons
 * each status shows and which event the action button raises.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AddInManager.Classes;
using AddInManager.UserControls;
using DevExpress.XtraEditors;
using Xunit;

namespace AddInManager.Tests
{
    public class InstallerTests : SandboxTest
    {
        /// <summary>
        /// Returns the text of the script whose path PrepareInstallOrUpdate returns and discards
        /// the file list it reports; tests that expect a refusal never get as far as the read.
        /// </summary>
        private static string Install(AddInListItem item)
        {
            return File.ReadAllText(AddInInstaller.PrepareInstallOrUpdate(item, out _));
        }

        [Fact]
        public void AnIncompatibleItemOrOneWithoutUrlIsRefused()
        {
            // Both refusals surface as InvalidOperationException. The first is the Incompatible
            // status; the second item has neither a name nor a URL, and its message names the
            // missing download URL.
            var incompatible = Assert.Throws<InvalidOperationException>(() => Install(new AddInListItem { AddInName = "AddInA.dll", Status = AddInStatus.Incompatible }));
            Assert.Contains("nicht kompatibel", incompatible.Message);
            var noUrl = Assert.Throws<InvalidOperationException>(() => Install(new AddInListItem { Status = AddInStatus.NotInstalled }));
            Assert.Contains("keine Download-URL", noUrl.Message);
        }

        [Fact]
        public void AZipEntryLeavingTheStagingFolderIsRefused()
        {
            using (var server = new CatalogServer())
            {
                // The package holds a second entry whose relative path climbs two levels out of
                // the staging folder, so the whole install must be refused with that path quoted
                // in the message.
                server.Files["AddInA.zip"] = CatalogServer.Zip("AddInA.dll", "../../ausserhalb.txt");
                var ex = Assert.Throws<InvalidOperationException>(() => Install(new AddInListItem { AddInName = "AddInA.dll", Status = AddInStatus.NotInstalled }));
                Assert.Contains("ungültigen Dateipfad: ../../ausserhalb.txt", ex.Message);
            }
        }

        [Fact]
        public void TheDllIsDownloadedWhenTheZipIsMissing()
        {
            using (var server = new CatalogServer())
            {
                // Only the bare DLL is served, and the zip request gets the server's 404. The DLL
                // is reported as the single file and lands byte for byte in the "extract" folder
                // beside the batch; the name "AddInB" gains ".dll".
                server.Files["AddInB.dll"] = new byte[] { 1, 2, 3 };
                string batch = AddInInstaller.PrepareInstallOrUpdate(new AddInListItem { ID = "b", AddInName = "AddInB", Status = AddInStatus.NotInstalled }, out var files);

                Assert.Equal(new[] { "AddInB.dll" }, files);
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(batch), "extract", "AddInB.dll")));
            }
        }

        [Fact]
        public void UninstallWithoutRecordDeletesTheDll()
        {
            // No install record exists for "c", so the script removes only the add-in's DLL,
            // guarded by "if exist", and removes no folder.
            string script = File.ReadAllText(AddInInstaller.PrepareUninstall(new AddInListItem { ID = "c", AddInName = "AddInC", Titel = "C" }));

            Assert.Contains("if exist \"" + Path.Combine(AddInsFolder, "AddInC.dll") + "\" del /F /Q", script);
            Assert.DoesNotContain("rmdir", script);
        }

        [Fact]
        public void BatchTextAndPathsAreQuoted()
        {
            // The recorded file name contains a percent sign, which cmd would otherwise read as
            // the start of a variable reference.
            AddInInstallStore.Upsert("d", "AddInD.dll", "", new[] { "100%.txt" });
            string script = File.ReadAllText(AddInInstaller.PrepareUninstall(new AddInListItem { ID = "d", AddInName = "AddInD.dll", Titel = "50% & mehr (neu) <x|y^>" }));

            // In echo text each % doubles and &, (, ), <, |, ^ and > each get a caret in front.
            // For example "<x|y^>" becomes "^<x^|y^^^>": the caret turns into "^^" and the closing
            // > into "^>".
            Assert.Contains("echo  ProjectCenter - Add-in 50%% ^& mehr ^(neu^) ^<x^|y^^^> wird deinstalliert", script);
            // Inside the quoted del path only the percent sign is escaped, so "100%.txt" becomes
            // "100%%.txt".
            Assert.Contains("del /F /Q \"" + Path.Combine(AddInsFolder, "100%%.txt") + "\"", script);
        }
    }

    public class RowTests
    {
        /// <summary>
        /// Builds a 900-pixel-wide row bound to a minimal item; only the status, the file's
        /// presence and the expansion vary between tests.
        /// </summary>
        private static ucAddInItem Row(AddInStatus status, bool fileExists = true, bool expanded = false)
        {
            var row = new ucAddInItem { Width = 900 };
            row.Bind(new AddInListItem { Titel = "T", Status = status, FileExists = fileExists, InstalledDate = new DateTime(2026, 12, 3) }, expanded);
            return row;
        }

        private static Control Field(ucAddInItem row, string name)
        {
            // Reads a private field of ucAddInItem by name; if the field is renamed, GetField
            // returns null and the test fails with a NullReferenceException.
            return (Control)typeof(ucAddInItem).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(row);
        }

        [Theory]
        [InlineData(AddInStatus.NotInstalled, null, "Installieren")]
        [InlineData(AddInStatus.UpdateAvailable, "Update verfügbar", "Aktualisieren")]
        [InlineData(AddInStatus.Current, "Aktuell", null)]
        [InlineData(AddInStatus.Manual, "Manuell installiert", null)]
        [InlineData(AddInStatus.Incompatible, "nicht kompatibel", null)]
        public void BadgeAndActionFollowTheStatus(AddInStatus status, string badge, string action)
        {
            ucAddInItem row = Row(status);
            Control lblBadge = Field(row, "lblBadge");
            Control btnAction = Field(row, "btnAction");

            // A hidden control counts as null, so a null badge or action in the data means the
            // control must be invisible, not just empty.
            Assert.Equal(badge, lblBadge.Visible ? lblBadge.Text : null);
            Assert.Equal(action, btnAction.Visible ? btnAction.Text : null);
        }

        [Theory]
        [InlineData(AddInStatus.Current, true, true)]
        [InlineData(AddInStatus.Manual, true, true)]
        [InlineData(AddInStatus.NotInstalled, true, false)]
        [InlineData(AddInStatus.Current, false, false)]
        public void TheTrashButtonNeedsTheFileAndAnInstalledStatus(AddInStatus status, bool fileExists, bool visible)
        {
            // The uninstall button needs both an existing file and the Current or Manual status; a
            // Current row whose file is missing hides it.
            Assert.Equal(visible, Field(Row(status, fileExists), "btnUninstall").Visible);
        }

        [Fact]
        public void AManualRowShowsNoInstallDate()
        {
            // Expanded, a Current row shows its install date while a Manual row hides it and shows
            // a fixed description instead.
            Assert.True(Field(Row(AddInStatus.Current, expanded: true), "lblInstalled").Visible);
            Assert.False(Field(Row(AddInStatus.Manual, expanded: true), "lblInstalled").Visible);
            Assert.Equal("Manuell hinzugefügt.", Field(Row(AddInStatus.Manual, expanded: true), "lblDescription").Text);
        }

        [Theory]
        [InlineData(AddInStatus.NotInstalled, "Install")]
        [InlineData(AddInStatus.UpdateAvailable, "Update")]
        [InlineData(AddInStatus.Current, "")]
        [InlineData(AddInStatus.Manual, "")]
        public void TheActionRaisesInstallOrUpdateByStatusOnly(AddInStatus status, string expected)
        {
            ucAddInItem row = Row(status);
            // Collects the name of each handler that fires, so "" means neither event fired and
            // "InstallUpdate" would mean both did.
            string raised = string.Empty;
            row.InstallClicked += (sender, e) => raised += "Install";
            row.UpdateClicked += (sender, e) => raised += "Update";

            // RaiseClick reaches OnClick even though the button is hidden for Current and Manual
            // rows, so this checks the status rule itself, not the button's visibility.
            Ui.RaiseClick(Field(row, "btnAction"));

            Assert.Equal(expected, raised);
        }
    }
}
