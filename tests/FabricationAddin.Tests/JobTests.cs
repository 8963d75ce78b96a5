/*
 * Runs each public job of the add-in loader as the host would. Each test writes manifests into the
 * per-user folder through LoaderTest, calls Load, and then queries, runs or removes add-ins by
 * index or id. Calls recorded in GoodAddin.Calls show what ran and on which apartment. The error
 * test answers the modal error box with DialogAnswerer so that ExecuteAddIn can return. The
 * resolver test compiles marker assemblies into the config folder and loads them by simple name.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using FabricationAddin.Exceptions;
using FabricationCore;
using Microsoft.CSharp;
using TestSupport;
using Xunit;

namespace FabricationAddin.Tests
{
    /// <summary>
    /// One test for each job of the Fabrication loader, called as the host calls it.
    /// </summary>
    public class JobTests : LoaderTest
    {
        [Fact]
        public void ExistsTellsWhetherAddinManagerDllIsInTheFolder()
        {
            // The folder is passed with a trailing separator. The loader's own folder must report
            // true, and the fresh user folder, which holds no DLL, must report false.
            Assert.True(ManagedAddInManager.Exists(Path.GetDirectoryName(typeof(ManagedAddInManager).Assembly.Location) + Path.DirectorySeparatorChar));
            Assert.False(ManagedAddInManager.Exists(UserFolder + Path.DirectorySeparatorChar));
        }

        [Fact]
        public void LoadKeepsHealthyAddinsSkipsInternalOnesAndReturnsTheOthersExceptions()
        {
            Manifest("Good", typeof(GoodAddin).FullName, "id-good");
            // An InternalApplication manifest is skipped silently: it is neither loaded nor listed
            // among the exceptions.
            Manifest("Internal", typeof(GoodAddin).FullName, "id-internal", type: "InternalApplication");
            Manifest("Missing", typeof(GoodAddin).FullName, "id-missing", "Missing.dll");
            // PlainClass has an Execute method but does not implement IExternalApplication, so it
            // is reported as a bad format rather than loaded.
            Manifest("Plain", typeof(PlainClass).FullName, "id-plain");
            // This manifest is truncated XML. It must yield neither an add-in nor an entry in the
            // exceptions checked below.
            File.WriteAllText(Path.Combine(UserFolder, "Broken.addin"), "<AddIn Type=\"ExternalApplication\"><Name>Broken");

            var loadExceptions = Load(out bool loaded);

            Assert.True(loaded);
            // Describe sorts the entries, so dictionary order cannot change this string.
            Assert.Equal("Missing: FileNotFoundException; Plain: FabricationAPIBadFormatException", Describe(loadExceptions));
            Assert.Equal(new[] { "Good" }, ManagedAddInManager.Enumerate());
        }

        [Fact]
        public void ListsTheLoadedAddins()
        {
            Manifest("Good", typeof(GoodAddin).FullName, "id-good");
            Load(out _);

            Assert.Equal(1, ManagedAddInManager.AddinCount());
            Assert.True(ManagedAddInManager.AddinsLoaded());
            Assert.Equal(new[] { "Good" }, ManagedAddInManager.Enumerate());
            Assert.Equal(new[] { TestAssembly }, ManagedAddInManager.EnumerateAssembly());
            // With one add-in loaded, its id maps to index 0, and FindAddinFile at that index
            // returns the parsed manifest.
            int which = ManagedAddInManager.LocateAddin("id-good");
            Assert.Equal(0, which);
            Assert.Equal("Test vendor", ManagedAddInManager.FindAddinFile(which).VendorDescription);
        }

        [Fact]
        public void ExecuteAddInRunsExecuteOnAnStaThreadThenTerminate()
        {
            Manifest("Good", typeof(GoodAddin).FullName, "id-good");
            Load(out _);

            ManagedAddInThreadHelper.Instance().ExecuteAddIn(0);

            // GoodAddin records the apartment state, so "Execute STA" proves the call ran on an
            // STA thread, and Terminate follows it.
            Assert.Equal(new[] { "Execute STA", "Terminate" }, GoodAddin.Calls);
        }

        [Fact]
        public void AThrowingAddinGetsTheExecuteErrorMessage()
        {
            Manifest("Throwing", typeof(ThrowingAddin).FullName, "id-throwing");
            Load(out _);

            // Without an answerer, the modal error box would block ExecuteAddIn and the test would
            // hang.
            using (var dialogs = new DialogAnswerer(form => DialogResult.OK))
            {
                ManagedAddInThreadHelper.Instance().ExecuteAddIn(0);
                // Lines are joined with "\n", and there is no space after "Exception Type:".
                Assert.Equal(new[]
                {
                    "Addin Execute Error: Addin: Throwing\nPath: " + TestAssembly + "\nVendor: Test vendor\nClassName: " + typeof(ThrowingAddin).FullName +
                    "\nException Type:InvalidOperationException\nDetails: kaputt"
                }, dialogs.Seen);
            }

            // A failing Execute must not be followed by Terminate; ThrowingAddin throws before
            // recording anything.
            Assert.Empty(GoodAddin.Calls);
        }

        [Fact]
        public void RemoveAddinAndUnloadAllAddins()
        {
            Manifest("Good", typeof(GoodAddin).FullName, "id-good");
            Load(out _);

            ManagedAddInManager.RemoveAddin(0);
            ManagedAddInManager.UnloadAllAddins();

            Assert.Equal(0, ManagedAddInManager.AddinCount());
            // After both calls, the list is empty and an id that is no longer known maps to -1.
            Assert.Equal(-1, ManagedAddInManager.LocateAddin("id-good"));
        }

        [Fact]
        public void ResolverLoadsFabricationCoreAssembliesFromItsFolderUntilUnInitialise()
        {
            foreach (string name in new[] { "FabricationCoreDB", "FabricationCoreUI" })
            {
                var options = new CompilerParameters { OutputAssembly = Path.Combine(ConfigFolder, name + ".dll") };
                // CodeDom compiles a one-class assembly under each name in the folder the resolver
                // will be pointed at.
                CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(options, "public class Marker { }");
                Assert.Empty(results.Errors);
            }

            Assert.True(ManagedAssemblyResolver.Initialise(ConfigFolder));
            Assert.Equal(Path.Combine(ConfigFolder, "FabricationCoreDB.dll"), Assembly.Load("FabricationCoreDB").Location);
            ManagedAssemblyResolver.UnInitialise();
            // FabricationCoreUI is used here because it has not been loaded yet, so the result
            // shows only whether the handler is still attached.
            Assert.Throws<FileNotFoundException>(() => Assembly.Load("FabricationCoreUI"));

            ManagedAssemblyResolver.InitTLS();
            // InitTLS is expected to set this switch to false, which leaves the system default TLS
            // versions enabled.
            Assert.True(AppContext.TryGetSwitch("System.Net.DontEnableSystemDefaultTlsVersions", out bool disabled));
            Assert.False(disabled);
        }
    }
}
