/*
 * Shows the add-in catalog from the server, unlocks private entries by code, and queues installs,
 * updates or uninstalls. When the form is shown and on every refresh, the catalog is fetched into
 * _catalog. BindAddInList then merges it with the stored install and unlock records and the host
 * version into one row control per entry. Row buttons lead to PrepareAndRestart, which stages the
 * change in a pending folder and opens the restart dialog with a callback that updates the install
 * store. Once the user confirms, it exits the application. Rows are resized to the host panel's
 * width whenever that panel resizes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using BaseAssembly.BaseClasses;
using DevExpress.Images;
using DevExpress.Utils;
using DevExpress.XtraBars;
using DevExpress.XtraBars.Ribbon;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraSplashScreen;
using ProjectCenter.Shared.Classes;
using AddInManager.Classes;
using AddInManager.UserControls;

namespace AddInManager.Forms
{
    /// <summary>
    /// Add-in-Liste (Ribbon + TabControl). Die Liste stammt vom KIS-Server.
    /// Installationen, Updates und Deinstallationen verlangen einen ProjectCenter-Neustart.
    /// </summary>
    public class frmAddInManager : RibbonForm
    {
        private IContainer components;
        private RibbonControl ribbonControl;
        private BarButtonItem btnRefreshList;
        private BarButtonItem btnOpenAddInFolder;
        private BarEditItem txtUnlockCode;
        private RepositoryItemTextEdit riUnlockCode;
        private BarButtonItem btnUnlockAddIn;
        private RibbonPage rpActions;
        private RibbonPageGroup rpgActions;
        private RibbonPageGroup rpgUnlock;
        private TabControl tabAddIns;
        private TabPage tabPageAddIns;
        private Panel pnlHost;
        private FlowLayoutPanel pnlList;
        private Label lblEmpty;

        /// <summary>
        /// Holds the most recently loaded catalog, or an empty list after a failed load. Unlock
        /// lookups search only this list, so a code can only match entries from the last load.
        /// </summary>
        private List<AddInCatalogItem> _catalog = new List<AddInCatalogItem>();

        public frmAddInManager()
        {
            InitializeComponent();
            // Must run after InitializeComponent, because it sets glyphs on buttons created there.
            AssignRibbonIcons();
        }

        /// <summary>
        /// 32x32-Icons aus dem DevExpress-Icon-Pack.
        /// </summary>
        private void AssignRibbonIcons()
        {
            btnRefreshList.LargeGlyph = ImageResourceCache.Default.GetImage("images/actions/refresh_32x32.png");
            btnOpenAddInFolder.LargeGlyph = ImageResourceCache.Default.GetImage("images/actions/open2_32x32.png");
            btnUnlockAddIn.LargeGlyph = ImageResourceCache.Default.GetImage("images/actions/download_32x32.png");
        }

        private void frmAddInManager_Shown(object sender, EventArgs e)
        {
            // Loading in Shown rather than in the constructor lets the window appear before the
            // blocking server call starts.
            LoadCatalogFromServer();
        }

        private void LoadCatalogFromServer()
        {
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                _catalog = AddInCatalogService.LoadCatalog();
            }
            catch (Exception ex)
            {
                // Resetting to an empty list drops entries from any earlier load, so neither the
                // list nor unlock lookups use stale data.
                _catalog = new List<AddInCatalogItem>();
                CLogger.LogException(ex);
                Common.showMessageBox("Der Add-in-Katalog konnte nicht vom KIS-Server geladen werden." + Environment.NewLine + Environment.NewLine + ex.Message, MessageBoxIcon.Error);
            }
            finally
            {
                // Binding in finally runs after a failure too, so an empty list still shows the
                // hint label.
                BindAddInList();
                Cursor.Current = Cursors.Default;
            }
        }

        private void BindAddInList()
        {
            // The install and unlock stores are read again on every bind, so a code unlocked a
            // moment ago shows up at once.
            var items = AddInListBuilder.Build(_catalog, AddInInstallStore.Load(), AddInUnlockStore.Load(), ProjectCenterHostVersion.TryGet());

            // Suspending layout avoids a relayout of the flow panel for every row added.
            pnlList.SuspendLayout();
            // Disposing releases the old rows' handles; it also takes each row out of the list.
            for (int i = pnlList.Controls.Count - 1; i >= 0; i--)
            {
                pnlList.Controls[i].Dispose();
            }
            pnlList.Controls.Clear();
            foreach (var item in items)
            {
                var row = new ucAddInItem();
                row.Width = GetRowWidth();
                row.Bind(item, false);
                row.InstallClicked += AddInRow_InstallClicked;
                row.UpdateClicked += AddInRow_UpdateClicked;
                row.UninstallClicked += AddInRow_UninstallClicked;
                pnlList.Controls.Add(row);
            }
            pnlList.ResumeLayout();

            // lblEmpty is docked Fill in the same host panel as the list, and bringing it to the
            // front places it above the list panel whenever it is visible.
            lblEmpty.Visible = items.Count == 0;
            lblEmpty.BringToFront();
        }

        private int GetRowWidth()
        {
            // Leaves an 8 px margin and subtracts the scrollbar width when one shows, never going
            // below 720. Example: a width of 966 with a 17 px scrollbar gives 966 − 8 − 17 = 941.
            // A width of 600 gives 592, which is raised to 720.
            int width = pnlHost.ClientSize.Width - 8;
            if (pnlHost.VerticalScroll.Visible)
            {
                width -= SystemInformation.VerticalScrollBarWidth;
            }

            return Math.Max(width, 720);
        }

        private void ResizeRows()
        {
            // Applies the same width to every existing row, so all rows stay aligned after the
            // host resizes.
            int width = GetRowWidth();
            foreach (Control control in pnlList.Controls)
            {
                control.Width = width;
            }
        }

        private void pnlHost_Resize(object sender, EventArgs e)
        {
            ResizeRows();
        }

        private void btnRefreshList_ItemClick(object sender, ItemClickEventArgs e)
        {
            LoadCatalogFromServer();
        }

        private void btnUnlockAddIn_ItemClick(object sender, ItemClickEventArgs e)
        {
            UnlockAddInFromInput();
        }

        /// <summary>
        /// Enter im Freischaltcode-Feld löst wie der Button die Freischaltung aus.
        /// </summary>
        private void riUnlockCode_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter triggers unlocking; every other key reaches the editor as usual.
            if (e.KeyCode != Keys.Return)
            {
                return;
            }

            // Marking the key handled and suppressing it stops the Enter press from being
            // processed any further.
            e.Handled = true;
            e.SuppressKeyPress = true;
            UnlockAddInFromInput();
        }

        /// <summary>
        /// Wertet den eingegebenen Freischaltcode aus: Treffer für ein privates Add-in
        /// werden gespeichert und erscheinen danach in der Liste.
        /// </summary>
        private void UnlockAddInFromInput()
        {
            // PostEditor commits text still being typed into EditValue. Without it, pressing Enter
            // or clicking the button during editing could read the previous value.
            var editLink = ribbonControl.Manager != null ? ribbonControl.Manager.ActiveEditItemLink : null;
            editLink?.PostEditor();

            // Convert.ToString turns a null EditValue into an empty string, which the whitespace
            // check then rejects.
            string code = Convert.ToString(txtUnlockCode.EditValue);
            if (string.IsNullOrWhiteSpace(code))
            {
                Common.showMessageBox("Bitte geben Sie einen Freischaltcode ein.", MessageBoxIcon.Warning);
                return;
            }

            // Looks the code up among private entries of _catalog; null means no entry matched.
            var match = AddInListBuilder.FindPrivateById(_catalog, code);
            if (match == null)
            {
                Common.showMessageBox("Kein privates Add-in mit diesem Freischaltcode gefunden.", MessageBoxIcon.Warning);
                return;
            }

            // The unlock is stored by the entry's ID, and the list is rebuilt so the entry appears
            // before the confirmation message.
            AddInUnlockStore.Add(match.ID);
            txtUnlockCode.EditValue = null;
            BindAddInList();

            // Falls back to AddInName when the title is blank.
            string name = !string.IsNullOrWhiteSpace(match.Titel) ? match.Titel : match.AddInName;
            Common.showMessageBox("Das Add-in \"" + name + "\" wurde freigeschaltet und wird in der Liste angezeigt.", MessageBoxIcon.Information);
        }

        private void btnOpenAddInFolder_ItemClick(object sender, ItemClickEventArgs e)
        {
            // The folder is created first if missing, so the shell always opens an existing
            // folder.
            string addInsFolder = AddInListBuilder.GetAddInsFolder();
            if (!Directory.Exists(addInsFolder))
            {
                Directory.CreateDirectory(addInsFolder);
            }

            System.Diagnostics.Process.Start(addInsFolder);
        }

        private void AddInRow_InstallClicked(object sender, EventArgs e)
        {
            var row = sender as ucAddInItem;
            if (row?.Item == null)
            {
                return;
            }

            // Install and update both pass uninstall=false and therefore take the same preparation
            // path.
            PrepareAndRestart(row.Item, false);
        }

        private void AddInRow_UpdateClicked(object sender, EventArgs e)
        {
            var row = sender as ucAddInItem;
            if (row?.Item == null)
            {
                return;
            }

            PrepareAndRestart(row.Item, false);
        }

        private void AddInRow_UninstallClicked(object sender, EventArgs e)
        {
            var row = sender as ucAddInItem;
            var item = row?.Item;
            if (item == null)
            {
                return;
            }

            // The manager's own entry cannot be uninstalled from here; the click is ignored
            // without a message.
            if (AddInListBuilder.IsManagerAddIn(item.ID, item.AddInName, item.Titel))
            {
                return;
            }

            if (Common.showMessageBoxYesNo("Möchten Sie \"" + item.Titel + "\" wirklich deinstallieren?", MessageBoxIcon.Question, MessageBoxButtons.YesNo) != DialogResult.Yes)
            {
                return;
            }

            PrepareAndRestart(item, true);
        }

        private void PrepareAndRestart(AddInListItem item, bool uninstall)
        {
            // Starts as an empty list inside the try and stays empty for an uninstall; the store
            // callback reads it later.
            List<string> packageFiles;
            // Stays false if any step throws, so a failed preparation never exits the application.
            bool confirmed = false;

            Cursor.Current = Cursors.WaitCursor;
            try
            {
                packageFiles = new List<string>();
                string pendingFolder;
                if (uninstall)
                {
                    // An uninstall needs no download, so it shows no wait form.
                    pendingFolder = AddInInstaller.PrepareUninstall(item);
                }
                else
                {
                    // Download + Temp-Entpacken: kurz sichtbarer Wartedialog.
                    SplashScreenManager.ShowDefaultWaitForm(this, false, false, "Add-in wird vorbereitet", "Herunterladen und Entpacken ...");
                    try
                    {
                        pendingFolder = AddInInstaller.PrepareInstallOrUpdate(item, out packageFiles);
                    }
                    finally
                    {
                        // Closing in finally keeps the wait form from staying open when the
                        // download or extraction throws; the exception then reaches the outer
                        // catch.
                        SplashScreenManager.CloseDefaultWaitForm();
                    }
                }

                // The callback captures item, uninstall and packageFiles. It removes the install
                // record, or upserts it with the catalog update date, package files and download
                // URL.
                using (var frm = new frmRestartRequired(pendingFolder, () =>
                {
                    if (uninstall)
                    {
                        AddInInstallStore.Remove(item.ID, item.AddInName);
                    }
                    else
                    {
                        AddInInstallStore.Upsert(item.ID, item.AddInName, item.CatalogUpdateDate, packageFiles, item.DownloadUrl);
                    }
                }))
                {
                    confirmed = frm.ShowDialog(this) == DialogResult.OK;
                }
            }
            catch (Exception ex)
            {
                // Any failure in preparation or in the dialog is logged and shown, and confirmed
                // stays false.
                CLogger.LogException(ex);
                Common.ShowErrorMessage(uninstall
                    ? "Das Add-in konnte nicht für die Deinstallation vorbereitet werden."
                    : "Das Add-in konnte nicht heruntergeladen oder für die Installation vorbereitet werden.", ex);
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }

            if (confirmed)
            {
                // BeginInvoke queues the exit until this handler and the closed dialog have
                // returned, instead of exiting from inside the click handler.
                BeginInvoke(new Action(ExitApplication));
            }
        }

        /// <summary>
        /// Beendet die Anwendung; schlägt der Aufruf mit einer InvalidOperationException
        /// fehl, wird der Fehler protokolliert und bis zu dreimal erneut versucht.
        /// </summary>
        private static void ExitApplication()
        {
            // Makes at most three calls and returns after the first one that does not throw.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    Application.Exit();
                    return;
                }
                catch (InvalidOperationException cex)
                {
                    CLogger.LogException(cex);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets up a ribbon with one page holding two groups; item ids run from 1 to 4, with
        /// MaxItemId set to 5. pnlHost scrolls and holds pnlList, which is docked to the top, sizes
        /// itself and stacks rows top to bottom without wrapping, so the host's scrollbar handles
        /// long lists. lblEmpty fills the same host and starts out hidden.
        /// </summary>
        private void InitializeComponent()
        {
            this.ribbonControl = new RibbonControl();
            this.btnRefreshList = new BarButtonItem();
            this.btnOpenAddInFolder = new BarButtonItem();
            this.txtUnlockCode = new BarEditItem();
            this.riUnlockCode = new RepositoryItemTextEdit();
            this.btnUnlockAddIn = new BarButtonItem();
            this.rpActions = new RibbonPage();
            this.rpgActions = new RibbonPageGroup();
            this.rpgUnlock = new RibbonPageGroup();
            this.tabAddIns = new TabControl();
            this.tabPageAddIns = new TabPage();
            this.pnlHost = new Panel();
            this.pnlList = new FlowLayoutPanel();
            this.lblEmpty = new Label();
            ((ISupportInitialize)(this.ribbonControl)).BeginInit();
            ((ISupportInitialize)(this.riUnlockCode)).BeginInit();
            this.tabAddIns.SuspendLayout();
            this.tabPageAddIns.SuspendLayout();
            this.pnlHost.SuspendLayout();
            this.SuspendLayout();
            //
            // ribbonControl
            //
            this.ribbonControl.ExpandCollapseItem.Id = 0;
            this.ribbonControl.Items.AddRange(new BarItem[] {
                this.ribbonControl.ExpandCollapseItem,
                this.btnRefreshList,
                this.btnOpenAddInFolder,
                this.txtUnlockCode,
                this.btnUnlockAddIn});
            this.ribbonControl.Location = new Point(0, 0);
            this.ribbonControl.MaxItemId = 5;
            this.ribbonControl.Name = "ribbonControl";
            this.ribbonControl.Pages.AddRange(new RibbonPage[] {
                this.rpActions});
            this.ribbonControl.RepositoryItems.AddRange(new RepositoryItem[] {
                this.riUnlockCode});
            this.ribbonControl.RibbonStyle = RibbonControlStyle.Office2010;
            this.ribbonControl.ShowApplicationButton = DefaultBoolean.False;
            this.ribbonControl.Size = new Size(980, 141);
            //
            // btnRefreshList
            //
            this.btnRefreshList.Caption = "Liste aktualisieren";
            this.btnRefreshList.Id = 1;
            this.btnRefreshList.Name = "btnRefreshList";
            this.btnRefreshList.RibbonStyle = RibbonItemStyles.Large;
            this.btnRefreshList.ItemClick += new ItemClickEventHandler(this.btnRefreshList_ItemClick);
            //
            // btnOpenAddInFolder
            //
            this.btnOpenAddInFolder.Caption = "Add-in Ordner öffnen";
            this.btnOpenAddInFolder.Id = 2;
            this.btnOpenAddInFolder.Name = "btnOpenAddInFolder";
            this.btnOpenAddInFolder.RibbonStyle = RibbonItemStyles.Large;
            this.btnOpenAddInFolder.ItemClick += new ItemClickEventHandler(this.btnOpenAddInFolder_ItemClick);
            //
            // riUnlockCode
            //
            this.riUnlockCode.AutoHeight = false;
            this.riUnlockCode.Name = "riUnlockCode";
            this.riUnlockCode.NullText = "(Freischaltcode)";
            this.riUnlockCode.KeyDown += new KeyEventHandler(this.riUnlockCode_KeyDown);
            //
            // txtUnlockCode
            //
            this.txtUnlockCode.Caption = "Add-in freischalten";
            this.txtUnlockCode.Edit = this.riUnlockCode;
            this.txtUnlockCode.EditWidth = 180;
            this.txtUnlockCode.Id = 3;
            this.txtUnlockCode.Name = "txtUnlockCode";
            //
            // btnUnlockAddIn
            //
            this.btnUnlockAddIn.Caption = "Freischalten";
            this.btnUnlockAddIn.Id = 4;
            this.btnUnlockAddIn.Name = "btnUnlockAddIn";
            this.btnUnlockAddIn.RibbonStyle = RibbonItemStyles.Large;
            this.btnUnlockAddIn.ItemClick += new ItemClickEventHandler(this.btnUnlockAddIn_ItemClick);
            //
            // rpActions
            //
            this.rpActions.Groups.AddRange(new RibbonPageGroup[] {
                this.rpgActions,
                this.rpgUnlock});
            this.rpActions.Name = "rpActions";
            this.rpActions.Text = "Aktionen";
            //
            // rpgActions
            //
            this.rpgActions.CaptionButtonVisible = DefaultBoolean.False;
            this.rpgActions.ItemLinks.Add(this.btnRefreshList);
            this.rpgActions.ItemLinks.Add(this.btnOpenAddInFolder);
            this.rpgActions.Name = "rpgActions";
            this.rpgActions.Text = "Aktionen";
            //
            // rpgUnlock
            //
            this.rpgUnlock.CaptionButtonVisible = DefaultBoolean.False;
            this.rpgUnlock.ItemLinks.Add(this.txtUnlockCode);
            this.rpgUnlock.ItemLinks.Add(this.btnUnlockAddIn);
            this.rpgUnlock.Name = "rpgUnlock";
            this.rpgUnlock.Text = "Add-in freischalten";
            //
            // tabAddIns
            //
            this.tabAddIns.Controls.Add(this.tabPageAddIns);
            this.tabAddIns.Dock = DockStyle.Fill;
            this.tabAddIns.Location = new Point(0, 141);
            this.tabAddIns.Name = "tabAddIns";
            this.tabAddIns.SelectedIndex = 0;
            this.tabAddIns.Size = new Size(980, 519);
            this.tabAddIns.TabIndex = 1;
            //
            // tabPageAddIns
            //
            this.tabPageAddIns.BackColor = Color.WhiteSmoke;
            this.tabPageAddIns.Controls.Add(this.pnlHost);
            this.tabPageAddIns.Location = new Point(4, 22);
            this.tabPageAddIns.Name = "tabPageAddIns";
            this.tabPageAddIns.Padding = new Padding(3);
            this.tabPageAddIns.Size = new Size(972, 493);
            this.tabPageAddIns.TabIndex = 0;
            this.tabPageAddIns.Text = "Add-ins";
            //
            // pnlHost
            //
            this.pnlHost.AutoScroll = true;
            this.pnlHost.BackColor = Color.White;
            this.pnlHost.Controls.Add(this.lblEmpty);
            this.pnlHost.Controls.Add(this.pnlList);
            this.pnlHost.Dock = DockStyle.Fill;
            this.pnlHost.Location = new Point(3, 3);
            this.pnlHost.Name = "pnlHost";
            this.pnlHost.Size = new Size(966, 487);
            this.pnlHost.TabIndex = 0;
            this.pnlHost.Resize += new EventHandler(this.pnlHost_Resize);
            //
            // pnlList
            //
            this.pnlList.AutoSize = true;
            this.pnlList.Dock = DockStyle.Top;
            this.pnlList.FlowDirection = FlowDirection.TopDown;
            this.pnlList.Location = new Point(0, 0);
            this.pnlList.Name = "pnlList";
            this.pnlList.Size = new Size(966, 0);
            this.pnlList.TabIndex = 0;
            this.pnlList.WrapContents = false;
            //
            // lblEmpty
            //
            this.lblEmpty.Dock = DockStyle.Fill;
            this.lblEmpty.Font = new Font("Segoe UI", 9F, FontStyle.Italic);
            this.lblEmpty.ForeColor = Color.Gray;
            this.lblEmpty.Location = new Point(0, 0);
            this.lblEmpty.Name = "lblEmpty";
            this.lblEmpty.Size = new Size(966, 487);
            this.lblEmpty.TabIndex = 1;
            this.lblEmpty.Text = "Aktualisieren Sie die Liste über \"Liste aktualisieren\", um sich Add-ins hier anzeigen zu lassen.";
            this.lblEmpty.TextAlign = ContentAlignment.MiddleCenter;
            this.lblEmpty.Visible = false;
            //
            // frmAddInManager
            //
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(980, 660);
            this.Controls.Add(this.tabAddIns);
            this.Controls.Add(this.ribbonControl);
            this.MinimumSize = new Size(720, 480);
            this.Name = "frmAddInManager";
            this.Ribbon = this.ribbonControl;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Add-in Manager";
            this.Shown += new EventHandler(this.frmAddInManager_Shown);
            ((ISupportInitialize)(this.ribbonControl)).EndInit();
            ((ISupportInitialize)(this.riUnlockCode)).EndInit();
            this.tabAddIns.ResumeLayout(false);
            this.tabPageAddIns.ResumeLayout(false);
            this.pnlHost.ResumeLayout(false);
            this.pnlHost.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
