/*
 * Hooks the add-in into the host's main-window lifecycle. AddIn_LoadMdiMain checks the host
 * version and, only if it passes, stores the application object and marks the add-in active.
 * AddIn_ShowMdiMain then adds a ribbon group with one button to the main window, and a click on it
 * opens the manager form modally. AddIn_ShowMdiMain reads PrcApp, so it relies on the load
 * callback having run first. The remaining host callbacks do nothing, and the data source hook
 * hands its input back unchanged.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using BaseAssembly.BaseClasses;
using DevExpress.Images;
using DevExpress.XtraBars;
using DevExpress.XtraBars.Ribbon;
using ProjectCenter.FA_Addon;
using AddInManager.Classes;
using AddInManager.Forms;

namespace AddInManager
{
    public class AddinMain : IPrcAddOn
    {
        /// <summary>
        /// Set only by AddIn_LoadMdiMain after a successful version check, so it stays null on an
        /// unsupported host.
        /// </summary>
        public static PrcApplication PrcApp;
        /// <summary>
        /// False until the version check passes; it gates AddIn_ShowMdiMain so an unsupported host
        /// gets no ribbon button.
        /// </summary>
        private bool _active;

        public void AddIn_BeforeLogin()
        {
        }

        public void AddIn_LoadMdiMain(PrcApplication app)
        {
            // Returning here leaves both PrcApp and _active unset, which keeps every later
            // callback inert.
            if (!IsSupportedPrcVersion())
            {
                return;
            }

            _active = true;
            PrcApp = app;
        }

        public void AddIn_ShowMdiMain()
        {
            // Without this guard the casts below would dereference a null PrcApp on an unsupported
            // host.
            if (!_active)
                return;

            // The group goes onto Pages[0], the first ribbon page; the casts assume MdiMain is a
            // frmMDIBaseSimple and throw InvalidCastException otherwise.
            var ribbonGroupAddIns = new RibbonPageGroup("AddIn Manager");
            ((frmMDIBaseSimple)PrcApp.MdiMain).rcMDIBase.Pages[0].Groups.Add(ribbonGroupAddIns);

            BarButtonItem mmButton = ((frmMDIBaseSimple)PrcApp.MdiMain).rcMDIBase.Items.CreateButton("AddInManager");
            mmButton.Caption = "AddIn Manager";
            mmButton.LargeGlyph = ImageResourceCache.Default.GetImage("images/dashboards/initialstate_32x32.png");
            // Taking the id from the ribbon's bar manager keeps it from colliding with ids of
            // items already in the ribbon.
            mmButton.Id = ((frmMDIBaseSimple)PrcApp.MdiMain).rcMDIBase.Manager.GetNewItemId();
            mmButton.ItemClick += MMButton_ItemClick;
            ribbonGroupAddIns.ItemLinks.Add(mmButton);
        }

        private void MMButton_ItemClick(object sender, ItemClickEventArgs e)
        {
            // Each click builds a fresh form, which is disposed when the modal dialog closes.
            using (var frm = new frmAddInManager())
            {
                frm.StartPosition = FormStartPosition.CenterScreen;
                frm.ShowDialog();
            }
        }

        public bool AddIn_ClosingMdiMain() => false;

        public void AddIn_ShowProjectDetailsForm(ProjectCenter.frmProjectDetails PDFrm)
        {
        }

        public void AddIn_WindowsMessage(Message m)
        {
        }

        public void AddIn_ExecutedAction(string ActionName, string ActionParam)
        {
        }

        public void AddIn_Shutdown()
        {
        }

        public void AddIn_ShowOfferForm(ConstructionManagement.frmOffers OFFrm)
        {
        }

        public void AddIn_ImportedGDVMessages(List<string> projectIds)
        {
        }

        public void AddIn_ShowForm(Form PrcForm)
        {
        }

        /// <summary>
        /// Passing the data source through unchanged means this add-in never alters host data.
        /// </summary>
        public object Add_In_DataSourceExtension(object DataSource, string DatasourceName)
        {
            return DataSource;
        }

        /// <summary>
        /// Prueft die ProjectCenter-Version gegen die Kompatibilitaet dieser
        /// Add-In-Variante. Ist sie inkompatibel (zu alt oder zu neu), bleibt
        /// das Add-In inaktiv.
        /// </summary>
        private static bool IsSupportedPrcVersion()
        {
            var prcVersion = global::AddInManager.Classes.ProjectCenterHostVersion.TryGet();
            var compatibility = global::AddInManager.Classes.AddInVariant.Compatibility;
            // Only TooOld and TooNew deactivate the add-in; Unknown and any other result count as
            // supported.
            var support = compatibility.Evaluate(prcVersion);

            if (support == global::AddInManager.Classes.HostSupport.TooOld)
            {
                LogInfo("ProjectCenter " + prcVersion + " ist älter als die Mindestversion " + compatibility.MinimumPrcVersion + ". Das Add-In bleibt inaktiv.");
                return false;
            }

            if (support == global::AddInManager.Classes.HostSupport.TooNew)
            {
                // The message states the supported range as from MinimumPrcVersion up to, but not
                // including, MaximumPrcVersionExclusive, followed by the variant's hint text.
                LogInfo("ProjectCenter " + prcVersion + " wird von dieser Add-In-Variante nicht unterstützt (ab " + compatibility.MinimumPrcVersion + " bis unter " + compatibility.MaximumPrcVersionExclusive + ")." + global::AddInManager.Classes.AddInVariant.TooNewHint + " Das Add-In bleibt inaktiv.");
                return false;
            }

            if (support == global::AddInManager.Classes.HostSupport.Unknown)
            {
                LogInfo("Die Version von ProjectCenter ist nicht ermittelbar. Das Add-In läuft weiter.");
                return true;
            }

            return true;
        }

        /// <summary>
        /// Writes a debug log line tagged with the add-in prefix.
        /// </summary>
        private static void LogInfo(string message)
        {
            try
            {
                ProjectCenter.Shared.Classes.CLogger.LogDebugMessage("[AddInManager] " + message);
            }
            catch
            {
                // Das Logging darf das Add-In-Loading niemals blockieren.
            }
        }
    }
}
