/*
 * Stand-in for the Fabrication host (not the real CAD program): its folder holds AddinManager.dll,
 * and its start does only the host's part: resolver, presence check, loading the add-ins, listing
 * and running them, unloading. An AddInId on the command line runs only that add-in.
 */
using System;
using System.Collections.Generic;
using FabricationAddin;
using FabricationCore;

namespace FabricationHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            ManagedAssemblyResolver.InitTLS();
            ManagedAssemblyResolver.Initialise(folder);
            Console.WriteLine("AddinManager.dll present: " + ManagedAddInManager.Exists(folder));

            Dictionary<AddIn, Exception> loadExceptions = null;
            Console.WriteLine("Add-ins loaded: " + ManagedAddInManager.Load(ref loadExceptions));
            foreach (KeyValuePair<AddIn, Exception> failed in loadExceptions ?? new Dictionary<AddIn, Exception>())
                Console.WriteLine("Load error: " + failed.Key.Name + ": " + failed.Value.GetType().Name + ": " + failed.Value.Message);
            Console.WriteLine("Names: " + string.Join(", ", ManagedAddInManager.Enumerate() ?? new List<string>()));
            Console.WriteLine("Assemblies: " + string.Join(", ", ManagedAddInManager.EnumerateAssembly() ?? new List<string>()));

            if (args.Length > 0)
            {
                int which = ManagedAddInManager.LocateAddin(args[0]);
                Console.WriteLine("Add-in " + args[0] + ": " + (which < 0 ? "not found" : "index " + which));
                if (which >= 0)
                    ManagedAddInThreadHelper.Instance().ExecuteAddIn(which);
            }
            else
            {
                for (int which = 0; which < ManagedAddInManager.AddinCount(); which++)
                    ManagedAddInThreadHelper.Instance().ExecuteAddIn(which);
            }

            ManagedAddInManager.UnloadAllAddins();
            ManagedAssemblyResolver.UnInitialise();
        }
    }
}
