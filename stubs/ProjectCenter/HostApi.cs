/*
 * Stand-in for the host program ProjectCenter (not the real program): the add-in API that the add-in
 * manager calls, with only those members. Settings come from the host's appSettings
 * (ProjectCenter.exe.config), the log and the data folder lie under ApplicationData/ProjectCenter.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using DevExpress.XtraBars.Ribbon;

namespace ProjectCenter.FA_Addon
{
    /// <summary>
    /// The callbacks the host makes on each add-in, in the host's order.
    /// </summary>
    public interface IPrcAddOn
    {
        void AddIn_BeforeLogin();
        void AddIn_LoadMdiMain(PrcApplication app);
        void AddIn_ShowMdiMain();
        bool AddIn_ClosingMdiMain();
        void AddIn_ShowProjectDetailsForm(ProjectCenter.frmProjectDetails PDFrm);
        void AddIn_WindowsMessage(Message m);
        void AddIn_ExecutedAction(string ActionName, string ActionParam);
        void AddIn_Shutdown();
        void AddIn_ShowOfferForm(ConstructionManagement.frmOffers OFFrm);
        void AddIn_ImportedGDVMessages(List<string> projectIds);
        void AddIn_ShowForm(Form PrcForm);
        object Add_In_DataSourceExtension(object DataSource, string DatasourceName);
    }

    public class PrcApplication
    {
        public PrcApplication(Form mdiMain)
        {
            MdiMain = mdiMain;
        }

        /// <summary>
        /// The host's main window.
        /// </summary>
        public Form MdiMain { get; }
    }
}

namespace BaseAssembly.BaseClasses
{
    /// <summary>
    /// The host's main window: a ribbon form with one page.
    /// </summary>
    public class frmMDIBaseSimple : RibbonForm
    {
        public RibbonControl rcMDIBase;

        public frmMDIBaseSimple()
        {
            rcMDIBase = new RibbonControl();
            rcMDIBase.Items.Add(rcMDIBase.ExpandCollapseItem);
            rcMDIBase.MaxItemId = 1;
            rcMDIBase.Pages.Add(new RibbonPage { Name = "rpStart", Text = "Start" });
            Controls.Add(rcMDIBase);
            Ribbon = rcMDIBase;
            ClientSize = new System.Drawing.Size(1024, 640);
            StartPosition = FormStartPosition.CenterScreen;
            Text = "ProjectCenter";
        }
    }
}

namespace ProjectCenter
{
    public class frmProjectDetails : Form
    {
    }
}

namespace ConstructionManagement
{
    public class frmOffers : Form
    {
    }
}

namespace ProjectCenter.Shared
{
    public static class AppInfo
    {
        /// <summary>
        /// The host's per-user data folder, created when missing.
        /// </summary>
        public static string GetPrcAppDataFolder()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ProjectCenter");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}

namespace ProjectCenter.Shared.Classes
{
    public static class CLogger
    {
        public static void LogDebugMessage(string message)
        {
            Write("DEBUG", message);
        }

        public static void LogException(Exception ex)
        {
            Write("ERROR", ex.ToString());
        }

        private static void Write(string level, string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + level + " " + message + Environment.NewLine;
            File.AppendAllText(Path.Combine(AppInfo.GetPrcAppDataFolder(), "ProjectCenter.log"), line);
        }
    }

    public static class CSettings
    {
        /// <summary>
        /// The key's value from the host's appSettings, else the default. The host's settings
        /// dialog, which the remaining arguments describe, is not part of the stand-in.
        /// </summary>
        public static string GetStringValue(string key, string section, string defaultValue, string caption, object owner, string group, bool encrypted, bool global)
        {
            return ConfigurationManager.AppSettings[key] ?? defaultValue;
        }
    }

    public static class Common
    {
        public static DialogResult showMessageBox(string text, MessageBoxIcon icon)
        {
            return MessageBox.Show(text, "ProjectCenter", MessageBoxButtons.OK, icon);
        }

        public static DialogResult showMessageBoxYesNo(string text, MessageBoxIcon icon, MessageBoxButtons buttons)
        {
            return MessageBox.Show(text, "ProjectCenter", buttons, icon);
        }

        public static DialogResult ShowErrorMessage(string text, Exception ex)
        {
            return MessageBox.Show(text + Environment.NewLine + Environment.NewLine + ex.Message, "ProjectCenter", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
