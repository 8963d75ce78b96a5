/*
 * Stand-in for the host program ProjectCenter: its start does only the host's part for add-ins.
 * It creates the main window and loads each public IPrcAddOn class of the assemblies named on the
 * command line, then calls the add-in callbacks in the host's order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BaseAssembly.BaseClasses;
using ProjectCenter.FA_Addon;

namespace ProjectCenter
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            var mdiMain = new frmMDIBaseSimple();
            var app = new PrcApplication(mdiMain);
            List<IPrcAddOn> addIns = args
                .SelectMany(path => Assembly.LoadFrom(path).GetExportedTypes())
                .Where(type => type.IsClass && !type.IsAbstract && typeof(IPrcAddOn).IsAssignableFrom(type))
                .Select(type => (IPrcAddOn)Activator.CreateInstance(type))
                .ToList();

            addIns.ForEach(addIn => addIn.AddIn_BeforeLogin());
            addIns.ForEach(addIn => addIn.AddIn_LoadMdiMain(app));
            mdiMain.Shown += (sender, e) => addIns.ForEach(addIn => addIn.AddIn_ShowMdiMain());
            // An add-in that answers true keeps the main window open.
            mdiMain.FormClosing += (sender, e) => e.Cancel = addIns.Any(addIn => addIn.AddIn_ClosingMdiMain());
            Application.Run(mdiMain);
            addIns.ForEach(addIn => addIn.AddIn_Shutdown());
        }
    }
}
