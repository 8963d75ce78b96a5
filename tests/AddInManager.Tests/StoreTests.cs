/*
 * Tests the stores that persist install records and unlocked IDs in the sandbox data folder. It
 * also tests AddInStatusFile, which derives their file paths and an installation key from the
 * add-ins folder. Records are written through the static Upsert and Add methods and read back with
 * Load, and the overloads taking an explicit path and legacy path check that an old legacy file is
 * migrated.
 */
using System;
using System.IO;
using System.Linq;
using AddInManager.Classes;
using Xunit;

namespace AddInManager.Tests
{
    public class StoreTests : SandboxTest
    {
        [Fact]
        public void UpsertKeepsTheStoredIdAndNameAndReplacesTheDate()
        {
            // The second call, with another ID but the same name without ".dll", updates this
            // record: ID and name stay, the date is replaced and the install date becomes today.
            // Its empty file list and omitted URL leave the stored values.
            AddInInstallStore.Upsert("id-1", "AddInA.dll", "01.01.2026", new[] { "AddInA.dll", "a/b.txt" }, "http://x/a.zip");
            AddInInstallStore.Upsert("id-2", "AddInA", "02.02.2026", new string[0]);
            InstalledAddInRecord record = AddInInstallStore.Load().Single();
            Assert.Equal("id-1", record.ID);
            Assert.Equal("AddInA.dll", record.AddInName);
            Assert.Equal("02.02.2026", record.Update_Date);
            Assert.Equal(DateTime.Today, record.InstalledDate);
            // Stored file paths use the platform separator.
            Assert.Equal(new[] { "AddInA.dll", Path.Combine("a", "b.txt") }, record.Files);
            Assert.Equal("http://x/a.zip", record.DownloadUrl);

            // Matched by ID with a null name; a non-empty file list replaces the files and an
            // empty URL replaces the URL.
            AddInInstallStore.Upsert("id-1", null, "03.03.2026", new[] { "AddInA.dll" }, string.Empty);
            record = AddInInstallStore.Load().Single();
            Assert.Equal(new[] { "AddInA.dll" }, record.Files);
            Assert.Equal(string.Empty, record.DownloadUrl);
        }

        [Fact]
        public void RemoveAndOtherAddInsFilesMatchByNameOrId()
        {
            AddInInstallStore.Upsert("id-1", "AddInA.dll", "", new[] { "AddInA.dll", "Gemeinsam.dll" });
            // Both records list a shared file whose name differs only in case.
            AddInInstallStore.Upsert("{A972A705-7575-4C62-904D-5F1D8A52A2B6}", "AddInB.dll", "", new[] { "AddInB.dll", "gemeinsam.DLL" });

            // Asked by name without ".dll" and with a null ID, the result holds only the other
            // record's files, the case-differing copy included.
            Assert.Equal(new[] { "AddInB.dll", "gemeinsam.DLL" }, AddInInstallStore.GetFilesOwnedByOtherAddIns(null, "AddInA").OrderBy(file => file));
            // The braced upper-case ID is found by its plain lower-case form, leaving only AddInA.
            AddInInstallStore.Remove("a972a705-7575-4c62-904d-5f1d8a52a2b6", null);
            Assert.Equal("AddInA.dll", AddInInstallStore.Load().Single().AddInName);
        }

        [Theory]
        [InlineData("/lib/x.dll", "lib/x.dll")]
        [InlineData(" a/b.txt ", "a/b.txt")]
        [InlineData("../x.dll", "")]
        [InlineData("a/./x.dll", "")]
        [InlineData(" ", "")]
        public void NormalizeRelativePathKeepsOnlyPlainRelativePaths(string path, string expected)
        {
            // Expected values are written with "/" and converted to the platform separator. A
            // leading slash and surrounding spaces are stripped, while any "." or ".." segment or
            // a blank path gives "".
            Assert.Equal(expected.Replace('/', Path.DirectorySeparatorChar), AddInInstallStore.NormalizeRelativePath(path));
        }

        [Fact]
        public void TheLegacyFileIsMigratedOnce()
        {
            string legacy = AddInStatusFile.GetLegacyPath(DataFolder, AddInInstallStore.BaseFileName);
            // The per-installation path for key "key", beside the legacy path that has no key.
            string path = AddInStatusFile.GetPath(DataFolder, AddInInstallStore.BaseFileName, "key");
            // The legacy file holds one record with an unparsable InstalledDate and one empty
            // AddIn element.
            File.WriteAllText(legacy, "<InstalledAddIns><AddIn><ID>alt</ID><InstalledDate>kaputt</InstalledDate></AddIn><AddIn/></InstalledAddIns>");

            // Only the record with an ID survives, its bad date reads as default, and the legacy
            // file is deleted after migration.
            InstalledAddInRecord record = AddInInstallStore.Load(path, legacy).Single();
            Assert.Equal("alt", record.ID);
            Assert.Equal(default(DateTime), record.InstalledDate);
            Assert.False(File.Exists(legacy));

            // A legacy file written again is ignored once the new file exists.
            File.WriteAllText(legacy, "<InstalledAddIns><AddIn><ID>neu</ID></AddIn></InstalledAddIns>");
            Assert.Equal("alt", AddInInstallStore.Load(path, legacy).Single().ID);
        }

        [Fact]
        public void UnlockStoreAddsOnlyNewIdsAndMigratesTheLegacyFile()
        {
            string legacy = AddInStatusFile.GetLegacyPath(DataFolder, AddInUnlockStore.BaseFileName);
            string path = AddInStatusFile.GetPath(DataFolder, AddInUnlockStore.BaseFileName, "key");
            // The legacy file holds a braced upper-case ID and a blank one.
            File.WriteAllText(legacy, "<UnlockedAddIns><ID>{A972A705-7575-4C62-904D-5F1D8A52A2B6}</ID><ID> </ID></UnlockedAddIns>");

            // A blank ID is refused, and the migrated ID in lower-case plain form is refused as a
            // duplicate; by then the legacy file is gone.
            Assert.False(AddInUnlockStore.Add(" ", path, legacy));
            Assert.False(AddInUnlockStore.Add("a972a705-7575-4c62-904d-5f1d8a52a2b6", path, legacy));
            Assert.False(File.Exists(legacy));
            Assert.True(AddInUnlockStore.Add("privat", path, legacy));
            // IDs come back without braces, in lower case and in insertion order, with the blank
            // legacy entry dropped.
            Assert.Equal(new[] { "a972a705-7575-4c62-904d-5f1d8a52a2b6", "privat" }, AddInUnlockStore.Load(path, legacy));
        }

        [Fact]
        public void TheInstallationKeyIsTheSameForOneFolderSpelledDifferently()
        {
            string folder = Path.Combine(DataFolder, "AddIns");
            string key = AddInStatusFile.GetInstallationKey(folder);

            Assert.Equal(8, key.Length);
            // The key has eight characters and stays the same for a path with a ".." segment,
            // other casing and a trailing separator; another folder gives another key.
            Assert.Equal(key, AddInStatusFile.GetInstallationKey(Path.Combine(DataFolder, "x", "..", "ADDINS") + Path.DirectorySeparatorChar));
            Assert.NotEqual(key, AddInStatusFile.GetInstallationKey(Path.Combine(DataFolder, "AddIns2")));
        }
    }
}
