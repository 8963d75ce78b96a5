/*
 * Tests AddInListBuilder.Build and its date parser. Build merges catalog entries, install records,
 * unlocked IDs and the DLLs found in the add-ins folder into ordered rows, each with a status. The
 * helpers create short catalog items and records, and local DLLs are placed in the sandbox before
 * Build runs. Describe flattens the rows into "name=status" text, so one assertion checks both the
 * order and the statuses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AddInManager.Classes;
using Xunit;

namespace AddInManager.Tests
{
    public class ListBuilderTests : SandboxTest
    {
        /// <summary>
        /// Defaults: public, no URL and no minimum host version; the title equals the name, which
        /// is given without ".dll".
        /// </summary>
        private static AddInCatalogItem Item(string id, string name, bool isPublic = true, string date = "01.12.2026", string url = null, string min = null)
        {
            return new AddInCatalogItem { ID = id, AddInName = name, Titel = name, Public = isPublic, Update_Date = date, DownloadUrl = url, PrcMinVersion = min };
        }

        /// <summary>
        /// Records carry names with ".dll", an empty URL unless given, and one fixed install date.
        /// </summary>
        private static InstalledAddInRecord Record(string id, string name, string date = "01.12.2026", string url = "")
        {
            return new InstalledAddInRecord { ID = id, AddInName = name, Update_Date = date, DownloadUrl = url, InstalledDate = new DateTime(2026, 12, 2) };
        }

        private static string Describe(IEnumerable<AddInListItem> rows)
        {
            // Produces, for example, "AddInNew.dll=NotInstalled, AddInOld.dll=UpdateAvailable".
            return string.Join(", ", rows.Select(row => row.AddInName + "=" + row.Status));
        }

        [Fact]
        public void BuildGivesEachRowItsStatus()
        {
            // DLLs present locally; AddInNew and AddInFuture have none.
            foreach (string file in new[] { "AddInOld.dll", "AddInMoved.dll", "AddInCurrent.dll", "AddInManual.dll" })
                PutLocalFile(file);
            var catalog = new[]
            {
                Item("new", "AddInNew"),
                Item("old", "AddInOld"),
                Item("moved", "AddInMoved", url: "http://x/neu.zip"),
                Item("current", "AddInCurrent", url: "http://x/current.zip"),
                Item("manual", "AddInManual"),
                Item("future", "AddInFuture", min: "9.0")
            };
            // The "moved" record matches the catalog date but has another URL; "current" has the
            // same date in ISO form and the URL in other case with a trailing space.
            var installed = new[]
            {
                Record("old", "AddInOld.dll", "30.11.2026"),
                Record("moved", "AddInMoved.dll", url: "http://x/alt.zip"),
                Record("current", "AddInCurrent.dll", "2026-12-01", "HTTP://X/current.zip ")
            };

            // Host version 5.3 and no unlocked IDs.
            var rows = AddInListBuilder.Build(catalog, installed, null, new Version(5, 3));

            // Rows follow catalog order and names gain ".dll". An older date or a changed URL
            // means an update, while differences only of case and spacing don't. A DLL without a
            // record is Manual, and a minimum of 9.0 above host 5.3 is Incompatible.
            Assert.Equal("AddInNew.dll=NotInstalled, AddInOld.dll=UpdateAvailable, AddInMoved.dll=UpdateAvailable, AddInCurrent.dll=Current, " +
                         "AddInManual.dll=Manual, AddInFuture.dll=Incompatible", Describe(rows));
            // The install date comes only from a record, so the first row, which has none, has no
            // date.
            Assert.Equal(new DateTime(2026, 12, 2), rows[3].InstalledDate);
            Assert.Null(rows[0].InstalledDate);
        }

        [Fact]
        public void PrivateEntriesShowWhenUnlockedInstalledOrPresent()
        {
            PutLocalFile("AddInPresent.dll");
            var catalog = new[]
            {
                Item("hidden", "AddInHidden", false),
                Item("{A972A705-7575-4C62-904D-5F1D8A52A2B6}", "AddInUnlocked", false),
                Item("recorded", "AddInRecorded", false),
                Item("present", "AddInPresent", false)
            };

            // The unlocked ID is given without braces and in lower case, yet it matches the braced
            // upper-case catalog ID.
            var rows = AddInListBuilder.Build(catalog, new[] { Record("recorded", "AddInRecorded.dll") }, new[] { "a972a705-7575-4c62-904d-5f1d8a52a2b6" });

            // The hidden entry is dropped; a private entry shows when unlocked, when recorded
            // (NotInstalled without its file) or when its DLL is present (Manual).
            Assert.Equal("AddInUnlocked.dll=NotInstalled, AddInRecorded.dll=NotInstalled, AddInPresent.dll=Manual", Describe(rows));
        }

        [Fact]
        public void TheManagerAndAGroupsOtherPackageAreNotListedAndOtherLocalAddInsAreManual()
        {
            // Only AddInTool54 and AddInLocal of these local files are expected in the result.
            foreach (string file in new[] { "AddInTool54.dll", "AddInLocal.dll", "AddInManagerTools.dll", "DevExpress.AddIn.dll", "Hilfe.dll" })
                PutLocalFile(file);
            var catalog = new[]
            {
                Item("mgr", "MyAddInManager"),
                Item(AddInListBuilder.GetManagerAddInId().ToUpperInvariant(), "Verwaltung"),
                new AddInCatalogItem { ID = "tool", AddInName = "AddInTool53", Titel = "Werkzeug", Public = true, PrcMinVersion = "5.3", PrcMaxVersion = "5.4" },
                new AddInCatalogItem { ID = "tool", AddInName = "AddInTool54", Titel = "Werkzeug", Public = true, PrcMinVersion = "5.4" }
            };

            var rows = AddInListBuilder.Build(catalog, null, null, new Version(5, 3));

            // With host 5.3, the tool row is the package whose DLL is present, marked Manual and
            // titled from the catalog.
            Assert.Equal("AddInTool54.dll=Manual, AddInLocal.dll=Manual", Describe(rows));
            Assert.Equal("Werkzeug", rows[0].Titel);
            // A row without a catalog entry takes its title from the file name minus ".dll".
            Assert.Equal("AddInLocal", rows[1].Titel);
        }

        [Theory]
        [InlineData("03.12.2026")]
        [InlineData("3.12.2026")]
        [InlineData("2026-12-03")]
        [InlineData("2026-12-03T10:20:30")]
        [InlineData("03/12/2026")]
        [InlineData("3. Dezember 2026")]
        public void TryParseDateReadsTheCatalogsFormatsDayFirst(string text)
        {
            Assert.True(AddInListBuilder.TryParseDate(text, out DateTime date));
            // Only the date part is compared, because the ISO form with a time keeps that time.
            Assert.Equal(new DateTime(2026, 12, 3), date.Date);
        }

        [Fact]
        public void TryParseDateRejectsOtherText()
        {
            Assert.False(AddInListBuilder.TryParseDate("bald", out DateTime date));
            // On failure the out value is left at default(DateTime).
            Assert.Equal(default(DateTime), date);
        }
    }
}
