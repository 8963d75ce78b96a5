/*
 * Checks the loader's rules at their edges. It covers where a bare assembly file name resolves,
 * manifests that lack an assembly or class, duplicate ids, classes that are not found, and when
 * Load returns false. It also covers bounds on indexes for Execute, FindAddinFile and RemoveAddin,
 * and which names the assembly resolver answers for.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using FabricationAddin.Exceptions;
using FabricationCore;
using Xunit;

namespace FabricationAddin.Tests
{
    public class RuleTests : LoaderTest
    {
        [Fact]
        public void AnAssemblyGivenByFileNameResolvesBesideTheManifest()
        {
            // "Beside.dll" is only a file name and no such file exists. Its failure reveals the
            // path the loader built from the manifest's folder.
            Manifest("Beside", typeof(GoodAddin).FullName, "id-beside", "Beside.dll");
            Manifest("Absolute", typeof(GoodAddin).FullName, "id-absolute");

            var loadExceptions = Load(out _);

            Assert.Equal(Path.Combine(UserFolder, "Beside.dll"), loadExceptions.Keys.Single().AssemblyFile);
            Assert.Equal(new[] { TestAssembly }, ManagedAddInManager.EnumerateAssembly());
        }

        [Fact]
        public void AManifestWithoutAssemblyOrClassYieldsNoAddin()
        {
            // string.Empty drops the Assembly element, and null drops the FullClassName element.
            Manifest("NoAssembly", typeof(GoodAddin).FullName, "id-1", string.Empty);
            Manifest("NoClass", null, "id-2");

            var loadExceptions = Load(out bool loaded);

            // Such manifests give neither an add-in nor an exception, and with nothing loaded,
            // Load returns false.
            Assert.False(loaded);
            Assert.Empty(loadExceptions);
            Assert.Equal(0, ManagedAddInManager.AddinCount());
        }

        [Fact]
        public void TheHealthCheckReportsDuplicateIdsAndMissingClasses()
        {
            Manifest("First", typeof(GoodAddin).FullName, "same-id");
            // Two manifests share one id: one is kept and the other is reported as a duplicate.
            // Which one is kept is not asserted.
            Manifest("Second", typeof(GoodAddin).FullName, "same-id");
            Manifest("NoSuchClass", "FabricationAddin.Tests.Nothing", "id-nothing");

            var loadExceptions = Load(out bool loaded);

            Assert.True(loaded);
            Assert.Equal(1, ManagedAddInManager.AddinCount());
            Assert.Equal(2, loadExceptions.Count);
            Assert.Single(loadExceptions.Values.OfType<FabricationAPIDuplicateIDException>());
            // The only other failure must belong to the manifest whose class does not exist.
            Assert.Equal("NoSuchClass", loadExceptions.Single(pair => !(pair.Value is FabricationAPIDuplicateIDException)).Key.Name);
        }

        [Fact]
        public void LoadIsFalseWhenNoAddinPasses()
        {
            Manifest("Plain", typeof(PlainClass).FullName, "id-plain");

            var loadExceptions = Load(out bool loaded);

            // Load returns false when its only add-in fails the checks, even though an exception
            // was recorded.
            Assert.False(loaded);
            Assert.False(ManagedAddInManager.AddinsLoaded());
            Assert.IsType<FabricationAPIBadFormatException>(loadExceptions.Values.Single());
        }

        [Fact]
        public void ExecuteRefusesAnIndexOutOfRangeAndReturnsTheAddinsException()
        {
            Manifest("Throwing", typeof(ThrowingAddin).FullName, "id-throwing");
            Load(out _);
            Exception ex = null;

            // With one add-in, both 1 and -1 are out of range: Execute returns false and leaves ex
            // untouched, and the overload without ex returns 0.
            Assert.False(ManagedAddInManager.Execute(1, ref ex));
            Assert.False(ManagedAddInManager.Execute(-1, ref ex));
            Assert.Null(ex);
            Assert.Equal(0, ManagedAddInManager.Execute(1));

            Assert.False(ManagedAddInManager.Execute(0, ref ex));
            // The add-in's exception arrives wrapped in TargetInvocationException, as a reflection
            // call wraps it, with the original inside.
            Assert.IsType<InvalidOperationException>(Assert.IsType<TargetInvocationException>(ex).InnerException);
            Assert.Empty(GoodAddin.Calls);
        }

        [Fact]
        public void ListAndRemovalIgnoreUnknownIdsAndIndexes()
        {
            Manifest("Good", typeof(GoodAddin).FullName, "id-good");
            Load(out _);

            // Unknown ids give -1, out-of-range indexes give null, and removals at such indexes
            // are ignored, so the count stays 1.
            Assert.Equal(-1, ManagedAddInManager.LocateAddin("id-other"));
            Assert.Null(ManagedAddInManager.FindAddinFile(1));
            Assert.Null(ManagedAddInManager.FindAddinFile(-1));
            ManagedAddInManager.RemoveAddin(1);
            ManagedAddInManager.RemoveAddin(-1);
            Assert.Equal(1, ManagedAddInManager.AddinCount());
        }

        [Fact]
        public void TheResolverAnswersOnlyForItsNamesWhoseFileExists()
        {
            // The file exists, but Other is not one of the resolver's names, so the handler
            // returns null.
            File.WriteAllText(Path.Combine(ConfigFolder, "Other.dll"), "not loaded");
            Assert.True(ManagedAssemblyResolver.Initialise(ConfigFolder));
            try
            {
                Assert.Null(ManagedAssemblyResolver.ResolveEventHandler(null, new ResolveEventArgs("Other, Version=1.0.0.0")));
                // FabricationCoreUI is one of its names, but no such file is in the folder, so the
                // handler still returns null.
                Assert.Null(ManagedAssemblyResolver.ResolveEventHandler(null, new ResolveEventArgs("FabricationCoreUI, Version=1.0.0.0")));
            }
            finally
            {
                // Detaching in finally keeps the static handler from reaching later tests when an
                // assertion fails.
                ManagedAssemblyResolver.UnInitialise();
            }
        }
    }
}
