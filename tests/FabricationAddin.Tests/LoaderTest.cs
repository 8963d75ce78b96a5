/*
 * Provides the shared fixtures for the loader tests: a minimal IExternalApplication, the classes
 * that manifests point at, and a base class. The base class gives each test its own folder, writes
 * manifests, wraps Load and formats its failures. Because the loader's state is static, Dispose
 * unloads all add-ins and parallel test runs are turned off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using FabricationAddin;
using Xunit;

// The loader keeps its add-ins in static fields.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FabricationAddin.Tests
{
    public interface IExternalApplication
    {
        void Execute();
        void Terminate();
    }

    /// <summary>
    /// Calls is static because the loader creates its own instances, and each test reads the record
    /// afterwards; the base constructor clears it.
    /// </summary>
    public class GoodAddin : IExternalApplication
    {
        public static readonly List<string> Calls = new List<string>();

        public void Execute()
        {
            Calls.Add("Execute " + Thread.CurrentThread.GetApartmentState());
        }

        public void Terminate()
        {
            Calls.Add("Terminate");
        }
    }

    /// <summary>
    /// Listing the interface again maps IExternalApplication.Execute to this throwing method. The
    /// new keyword alone would only hide the base method from calls made through the class.
    /// </summary>
    public class ThrowingAddin : GoodAddin, IExternalApplication
    {
        public new void Execute()
        {
            throw new InvalidOperationException("kaputt");
        }
    }

    public class PlainClass
    {
        public void Execute()
        {
        }
    }

    /// <summary>
    /// Gives each test an empty per-user add-in folder (ApplicationData is read from
    /// XDG_CONFIG_HOME under Mono) and manifests that point at classes of this assembly.
    /// </summary>
    public abstract class LoaderTest : IDisposable
    {
        protected static readonly string TestAssembly = typeof(GoodAddin).Assembly.Location;
        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, which makes the folder unique for
        /// each test instance.
        /// </summary>
        protected readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "fabtest-" + Guid.NewGuid().ToString("N"));
        protected readonly string UserFolder;

        protected LoaderTest()
        {
            // This must come before the folder path is read below, so that ApplicationData
            // resolves inside ConfigFolder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigFolder);
            UserFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "Fabrication", "Addins", "2027");
            Directory.CreateDirectory(UserFolder);
            GoodAddin.Calls.Clear();
        }

        public void Dispose()
        {
            // Add-ins are unloaded before the folder is deleted, so no add-in from this test
            // reaches the next one; the delete is recursive.
            ManagedAddInManager.UnloadAllAddins();
            Directory.Delete(ConfigFolder, true);
        }

        /// <summary>
        /// A null assembly writes the test assembly's path, while string.Empty omits the Assembly
        /// element. A null class name omits FullClassName. For example, ("A", null, "x") writes a
        /// manifest with an Assembly element but no class.
        /// </summary>
        protected void Manifest(string name, string fullClassName, string addinId, string assembly = null, string type = "ExternalApplication")
        {
            File.WriteAllText(Path.Combine(UserFolder, name + ".addin"),
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<AddIn Type=\"" + type + "\">\n" +
                "  <Name>" + name + "</Name>\n" +
                (assembly == string.Empty ? string.Empty : "  <Assembly>" + (assembly ?? TestAssembly) + "</Assembly>\n") +
                (fullClassName == null ? string.Empty : "  <FullClassName>" + fullClassName + "</FullClassName>\n") +
                "  <AddInId>" + addinId + "</AddInId>\n  <VendorId>TEST</VendorId>\n  <VendorDescription>Test vendor</VendorDescription>\n</AddIn>\n");
        }

        protected static Dictionary<AddIn, Exception> Load(out bool loaded)
        {
            Dictionary<AddIn, Exception> loadExceptions = null;
            loaded = ManagedAddInManager.Load(ref loadExceptions);
            // Load may leave the dictionary null; an empty one keeps the callers free of null
            // checks.
            return loadExceptions ?? new Dictionary<AddIn, Exception>();
        }

        protected static string Describe(Dictionary<AddIn, Exception> loadExceptions)
        {
            var lines = new List<string>();
            foreach (KeyValuePair<AddIn, Exception> failed in loadExceptions)
                lines.Add(failed.Key.Name + ": " + failed.Value.GetType().Name);
            // Ordinal sorting makes the output independent of dictionary order, so "Missing"
            // always comes before "Plain".
            lines.Sort(StringComparer.Ordinal);
            return string.Join("; ", lines);
        }
    }
}
