/*
 * Drives the add-in manager end to end through its forms. Each test seeds local DLLs or install
 * records in an empty sandbox, then shows frmAddInManager against a local CatalogServer, so the
 * form's load sees that state. The tests click buttons by caption and read back the rows, the
 * dialogs answered by DialogAnswerer, and the newest ApplyAddIn.bat written under the temp folder.
 * One test loads the add-in into a bare MDI host form and checks the ribbon group and button it
 * adds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using AddInManager.Classes;
using AddInManager.Forms;
using AddInManager.UserControls;
using BaseAssembly.BaseClasses;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using ProjectCenter.FA_Addon;
using TestSupport;
using Xunit;

namespace AddInManager.Tests
{
    /// <summary>
    /// One test for each job of the add-in manager, through the forms as the host shows them.
    /// </summary>
    public class JobTests : SandboxTest
    {
        /// <summary>
        /// The two catalog IDs used by name below: the public reports entry and the private entry
        /// that the unlock test enters.
        /// </summary>
        private const string ReportsId = "{a972a705-7575-4c62-904d-5f1d8a52a2b6}";
        /// <summary>
        /// Written without braces in lower case; the unlock test types it braced and upper-cased,
        /// and the store is expected to hold it in this form.
        /// </summary>
        private const string PrivateId = "9a7226c6-7f64-4787-a1f5-2da28f05d1ee";

        /// <summary>
        /// Four entries: a public one, a private one that stays off the list until unlocked, one
        /// carrying a PrcMinVersion element, and one named Verwaltung.dll that the listing test
        /// expects not to see.
        /// </summary>
        private static readonly string SampleCatalog = CatalogServer.Catalog(
            CatalogServer.Entry(ReportsId, "Berichte", "AddInReports.dll"),
            CatalogServer.Entry(PrivateId, "Privat", "AddInPrivate.dll", false),
            CatalogServer.Entry("{259eb4d1-3915-4df5-a816-f4918e6b0052}", "Alt", "AddInLegacy.dll", extra: "<PrcMinVersion>5.3</PrcMinVersion>"),
            CatalogServer.Entry("{46c00650-b738-450e-87c7-d541c9469bd3}", "Verwaltung", "Verwaltung.dll"));

        /// <summary>
        /// Kept so Dispose can close the last shown form; ShowManager replaces it.
        /// </summary>
        private frmAddInManager mForm;

        public override void Dispose()
        {
            // The form is disposed before base.Dispose deletes the sandbox folders it may still
            // use.
            mForm?.Dispose();
            base.Dispose();
        }

        private frmAddInManager ShowManager()
        {
            // DoEvents after Show lets the work queued by showing, such as the catalog load, run
            // before the test continues.
            mForm = new frmAddInManager();
            mForm.Show();
            Application.DoEvents();
            return mForm;
        }

        private List<AddInListItem> Rows()
        {
            // Reads the bound item of each row control in control-tree order, so the list reflects
            // the most recent load.
            return Ui.All(mForm).OfType<ucAddInItem>().Select(row => row.Item).ToList();
        }

        private void Click(string caption)
        {
            // Finds the first plain WinForms Button with this caption; DoEvents then runs whatever
            // the click queued.
            Ui.Find<Button>(mForm, caption).PerformClick();
            Application.DoEvents();
        }

        [Fact]
        public void ShowMdiMainAddsGroupAndButtonToTheHostRibbon()
        {
            // A bare host form and its application wrapper; the add-in is called in host order,
            // LoadMdiMain first and then ShowMdiMain.
            var main = new frmMDIBaseSimple();
            var addIn = new AddinMain();
            addIn.AddIn_LoadMdiMain(new PrcApplication(main));
            addIn.AddIn_ShowMdiMain();

            var group = main.rcMDIBase.Pages[0].Groups.Single();
            Assert.Equal("AddIn Manager", group.Text);
            var button = Assert.IsType<BarButtonItem>(group.ItemLinks.Single());
            Assert.Equal("AddIn Manager", button.Caption);
            // Exactly one Button with this caption in the control tree and one ribbon item with
            // the button's Id show the entry was added only once.
            Assert.Equal(1, Ui.All(main).OfType<Button>().Count(control => control.Text == "AddIn Manager"));
            Assert.Equal(1, main.rcMDIBase.Items.Count(item => item.Id == button.Id));
            // The add-in does not veto closing, and it hands the data source for "Projekte" back
            // as the same object.
            Assert.False(addIn.AddIn_ClosingMdiMain());
            var data = new object();
            Assert.Same(data, addIn.Add_In_DataSourceExtension(data, "Projekte"));
            // The host log in the sandbox data folder must contain "nicht ermittelbar", written
            // during the calls above.
            Assert.Contains("nicht ermittelbar", File.ReadAllText(Path.Combine(DataFolder, "ProjectCenter", "ProjectCenter.log")));
        }

        [Fact]
        public void ShownLoadsTheCatalogAndListsOneRowPerProduct()
        {
            // A local DLL without a catalog entry; it is expected as a Manual row titled with its
            // file name minus the extension.
            PutLocalFile("AddInLocal.dll");
            // The server runs only while the form loads, so the assertions below read what that
            // load produced.
            using (new CatalogServer(SampleCatalog))
                ShowManager();

            var rows = Rows();
            // The private entry and Verwaltung are absent; Alt, whose entry carries PrcMinVersion
            // 5.3, is listed as Incompatible.
            Assert.Equal(new[] { "Berichte", "Alt", "AddInLocal" }, rows.Select(row => row.Titel));
            Assert.Equal("NotInstalled Incompatible Manual", string.Join(" ", rows.Select(row => row.Status)));
            Assert.True(Ui.Find<SimpleButton>(mForm, "Installieren").Visible);
            Assert.Contains(Ui.All(mForm).OfType<Label>(), label => label.Text == "nicht kompatibel" && label.Visible);
        }

        [Fact]
        public void UnreachableCatalogShowsTheErrorAndTheHint()
        {
            // No CatalogServer runs here, so the catalog request fails; the one dialog that
            // results is answered OK.
            using (var dialogs = new DialogAnswerer(form => DialogResult.OK))
            {
                ShowManager();
                Assert.StartsWith("ProjectCenter: Der Add-in-Katalog konnte nicht", Assert.Single(dialogs.Seen));
            }

            Assert.Empty(Rows());
            // With no rows, the hint pointing at the "Liste aktualisieren" button is visible.
            Assert.True(Ui.Find<Label>(mForm, "Aktualisieren Sie die Liste über \"Liste aktualisieren\", um sich Add-ins hier anzeigen zu lassen.").Visible);
        }

        [Fact]
        public void RefreshReloadsTheCatalog()
        {
            using (var server = new CatalogServer(SampleCatalog))
            {
                ShowManager();
                // The catalog is replaced while the form stays open, so the refresh click must
                // fetch it again rather than reuse the first load.
                server.Files["addincatalog.xml"] = Encoding.UTF8.GetBytes(CatalogServer.Catalog(CatalogServer.Entry("{313282a1-c185-411d-a3b7-8f56dc1a23ab}", "Neu", "AddInNeu.dll")));
                Click("Liste aktualisieren");
            }

            Assert.Equal("Neu", Rows().Single().Titel);
        }

        [Fact]
        public void OpenFolderCreatesTheAddInsFolder()
        {
            using (new CatalogServer(SampleCatalog))
                ShowManager();

            // Mono cannot shell-open a folder, so here the click may end with the shell's error.
            Record.Exception(() => Ui.Find<Button>(mForm, "Add-in Ordner öffnen").PerformClick());
            // The sandbox deleted this folder beforehand, so its existence proves the click
            // created it even when the shell call failed.
            Assert.True(Directory.Exists(AddInsFolder));
        }

        [Fact]
        public void UnlockWarnsForEmptyAndUnknownCodesAndStoresAPrivateId()
        {
            using (new CatalogServer(SampleCatalog))
            using (var dialogs = new DialogAnswerer(form => DialogResult.OK))
            {
                ShowManager();
                // The form has exactly one TextBox, the unlock code field; Single throws if that
                // changes.
                TextBox code = Ui.All(mForm).OfType<TextBox>().Single();
                mForm.Activate();
                // Three attempts in order: empty, an unknown code, and the private ID braced and
                // upper-cased. Each raises one dialog, which is answered OK.
                foreach (string text in new[] { string.Empty, "unbekannt", "{" + PrivateId.ToUpperInvariant() + "}" })
                {
                    // Typing needs the focus; the message box before took it.
                    code.Focus();
                    code.Text = text;
                    Click("Freischalten");
                }

                Assert.Equal(new[]
                {
                    "ProjectCenter: Bitte geben Sie einen Freischaltcode ein.",
                    "ProjectCenter: Kein privates Add-in mit diesem Freischaltcode gefunden.",
                    "ProjectCenter: Das Add-in \"Privat\" wurde freigeschaltet und wird in der Liste angezeigt."
                }, dialogs.Seen);
            }

            // The store holds the ID without braces and in lower case, exactly as PrivateId is
            // written.
            Assert.Equal(new[] { PrivateId }, AddInUnlockStore.Load());
            // After the unlock the list is rebuilt and now contains the private row.
            Assert.Contains(Rows(), row => row.Titel == "Privat");
        }

        private string InstallThroughTheRow(string caption, Func<Form, DialogResult> answer, out List<string> seen)
        {
            // The start time, less one second of slack for timestamp precision, decides which
            // batch files count as written by this click.
            DateTime started = DateTime.Now;
            using (var dialogs = new DialogAnswerer(answer))
            {
                // Single requires exactly one visible SimpleButton with the caption, so the seeded
                // data must give one row offering this action.
                Ui.All(mForm).OfType<SimpleButton>().Single(button => button.Visible && button.Text == caption).PerformClick();
                seen = dialogs.Seen;
            }

            // Batches sit in subfolders of the temp AddInManager folder; the latest one written
            // since the click is taken, so scripts left by earlier tests don't match.
            return new DirectoryInfo(Path.Combine(Path.GetTempPath(), "AddInManager")).GetFiles("ApplyAddIn.bat", SearchOption.AllDirectories)
                .Where(file => file.LastWriteTime >= started.AddSeconds(-1)).OrderBy(file => file.LastWriteTime).Last().FullName;
        }

        [Fact]
        public void InstallDownloadsStagesWritesTheBatchAndAsksForTheRestart()
        {
            using (var server = new CatalogServer(SampleCatalog))
            {
                // The package nests a file in a subfolder, to show that staging keeps the folder
                // structure.
                server.Files["AddInReports.zip"] = CatalogServer.Zip("AddInReports.dll", "Vorlagen/Bericht.txt");
                ShowManager();
                // Cancel on the restart dialog leaves the written batch on disk for inspection.
                string batch = InstallThroughTheRow("Installieren", form => DialogResult.Cancel, out List<string> seen);

                Assert.Equal(new[] { "ProjectCenter neu starten: " }, seen);
                // The script copies the whole extract folder recursively into the add-ins folder
                // with xcopy.
                Assert.Contains("xcopy /E /Y /I \"" + Path.Combine(Path.GetDirectoryName(batch), "extract") + "\\*\" \"" + AddInsFolder + "\\\"", File.ReadAllText(batch));
                Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(batch), "extract", "Vorlagen", "Bericht.txt")));
            }
        }

        [Fact]
        public void UpdateDeletesTheOldVersionsFilesThatTheNewPackageLacks()
        {
            PutLocalFile("AddInReports.dll");
            // The old version recorded alt.txt and geteilt.txt; the other record below also lists
            // geteilt.txt.
            AddInInstallStore.Upsert(ReportsId, "AddInReports.dll", "01.01.2026", new[] { "AddInReports.dll", "alt.txt", "geteilt.txt" });
            AddInInstallStore.Upsert("other", "AddInOther.dll", "01.01.2026", new[] { "AddInOther.dll", "geteilt.txt" });
            using (var server = new CatalogServer(SampleCatalog))
            {
                server.Files["AddInReports.zip"] = CatalogServer.Zip("AddInReports.dll");
                ShowManager();
                // The recorded update date is older than the catalog's, so the row offers an
                // update.
                Assert.Equal(AddInStatus.UpdateAvailable, Rows().First().Status);
                string script = File.ReadAllText(InstallThroughTheRow("Aktualisieren", form => DialogResult.Cancel, out _));

                // alt.txt is missing from the new package and owned by no other add-in, so it is
                // deleted; geteilt.txt is kept because the other record lists it.
                Assert.Contains("del /F /Q \"" + Path.Combine(AddInsFolder, "alt.txt") + "\"", script);
                Assert.DoesNotContain("geteilt.txt", script);
                // The DLL is part of the new package, so no line pairs its path with goto failed.
                Assert.DoesNotContain("AddInReports.dll\" goto failed", script);
            }
        }

        [Fact]
        public void UninstallAsksThenDeletesTheRecordedFilesAndEmptiedFolders()
        {
            PutLocalFile("AddInReports.dll");
            // The recorded date equals the catalog's, so the row is Current, and one recorded file
            // sits in a subfolder.
            AddInInstallStore.Upsert(ReportsId, "AddInReports.dll", "01.12.2026", new[] { "AddInReports.dll", "Vorlagen/Bericht.txt", "geteilt.txt" });
            AddInInstallStore.Upsert("other", "AddInOther.dll", "01.01.2026", new[] { "geteilt.txt" });
            using (new CatalogServer(SampleCatalog))
            {
                ShowManager();
                Assert.Equal(AddInStatus.Current, Rows().First().Status);
                // Yes confirms the uninstall and Cancel declines the restart in
                // frmRestartRequired, so the script stays on disk.
                string script = File.ReadAllText(InstallThroughTheRow("Deinstallieren", form => form is frmRestartRequired ? DialogResult.Cancel : DialogResult.Yes, out List<string> seen));

                Assert.Equal(new[] { "ProjectCenter: Möchten Sie \"Berichte\" wirklich deinstallieren?", "ProjectCenter neu starten: " }, seen);
                Assert.Contains("del /F /Q \"" + Path.Combine(AddInsFolder, "AddInReports.dll") + "\"", script);
                Assert.Contains("del /F /Q \"" + Path.Combine(AddInsFolder, "Vorlagen", "Bericht.txt") + "\"", script);
                // Vorlagen, emptied by deleting its file, is removed; geteilt.txt, also recorded
                // by the other add-in, is not touched.
                Assert.Contains("rmdir \"" + Path.Combine(AddInsFolder, "Vorlagen") + "\"", script);
                Assert.DoesNotContain("geteilt.txt", script);
            }
        }

        [Fact]
        public void ArrowAndTitleToggleDescriptionAndInstallDate()
        {
            // A bare row on its own form, outside the manager; Bind gets no expanded argument, and
            // the arrow click below must show the details.
            var row = new ucAddInItem { Width = 900 };
            row.Bind(new AddInListItem { Titel = "Berichte", Description = "Beschreibung", Status = AddInStatus.Current, FileExists = true, InstalledDate = new DateTime(2026, 12, 3) });
            var form = new Form();
            form.Controls.Add(row);
            form.Show();
            Label description = Ui.Find<Label>(row, "Beschreibung");
            Label installed = Ui.Find<Label>(row, "Installiert: 03.12.2026");
            // Measured before expanding, because expanding must make the row taller.
            int collapsedHeight = row.Height;

            Ui.Find<Button>(row, "▶").PerformClick();
            Assert.True(description.Visible && installed.Visible);
            Assert.True(row.Height > collapsedHeight);

            // A Label has no PerformClick, so the title click is raised through OnClick and must
            // collapse the details again.
            Ui.RaiseClick(Ui.Find<Label>(row, "Berichte"));
            Assert.False(description.Visible || installed.Visible);
            form.Dispose();
        }
    }
}
