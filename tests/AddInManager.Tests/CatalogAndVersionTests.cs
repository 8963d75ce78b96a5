/*
 * Uses xUnit to check how the catalog parser reads add-in entries and their fields from XML, and
 * how download URLs are chosen. Further tests cover how version bounds decide an item's
 * compatibility, which package variant is picked for a host, and how a host range rates a host
 * version. A last test covers how add-in ids are normalized and compared. Each test calls the
 * static services directly on literal XML or fresh AddInCatalogItem objects, so no test shares
 * state with another.
 */
using System;
using System.Linq;
using System.Xml;
using AddInManager.Classes;
using Xunit;

namespace AddInManager.Tests
{
    public class CatalogTests
    {
        [Fact]
        public void ParseCatalogFindsEntriesByNameAtAnyDepthElseTakesTheRootsChildren()
        {
            // Entries are the elements named Add-in or AddInCatalogItem at any depth. Sonstiges is
            // therefore dropped, and a, nested in Gruppe, comes before b.
            var nested = AddInCatalogService.ParseCatalog("<Katalog><Gruppe><Add-in ID=\"a\"/><Sonstiges ID=\"x\"/></Gruppe><AddInCatalogItem ID=\"b\"/></Katalog>");
            Assert.Equal(new[] { "a", "b" }, nested.Select(item => item.ID));

            // No element here has an entry name, so the root's children are read instead. Only two
            // results are expected, which shows that the Leer child with no known field is not
            // among them. The second Eintrag takes Titel B from its Title attribute and has an
            // empty AddInName.
            var children = AddInCatalogService.ParseCatalog("<Katalog><Eintrag><Name>AddInA</Name></Eintrag><Leer Farbe=\"rot\"/><Eintrag Title=\"B\"/></Katalog>");
            Assert.Equal(new[] { "AddInA", string.Empty }, children.Select(item => item.AddInName));
            Assert.Equal("B", children[1].Titel);
        }

        [Fact]
        public void ParseItemTakesTheAttributeBeforeTheChildTheNamesInOrderAndSkipsBlankValues()
        {
            // Name order outranks the attribute-before-child rule. Titel is looked for before
            // Title, so the trimmed Titel child gives B over the Title attribute A. The blank ID
            // attribute is skipped in favour of the Id child. AddInName takes the attribute over
            // the child, and the blank Description adds nothing to Text.
            var item = AddInCatalogService.ParseCatalog(
                "<AddIn Title=\"A\" ID=\" \" AddInName=\"attribut.dll\">" +
                "<Titel> B </Titel><Id>id1</Id><AddInName>kind.dll</AddInName><Beschreibung>Text</Beschreibung><Description> </Description></AddIn>").Single();

            Assert.Equal("B", item.Titel);
            Assert.Equal("id1", item.ID);
            Assert.Equal("attribut.dll", item.AddInName);
            Assert.Equal("Text", item.Description);
        }

        /// <summary>
        /// Numbers count as true when nonzero (2 is true, 0 is false). Words are compared without
        /// case (False, Ja, yes). Any other text, such as nein or an empty value, gives false.
        /// </summary>
        [Theory]
        [InlineData("true", true)]
        [InlineData("False", false)]
        [InlineData("2", true)]
        [InlineData("0", false)]
        [InlineData("Ja", true)]
        [InlineData("yes", true)]
        [InlineData("nein", false)]
        [InlineData("", false)]
        public void PublicIsReadFromBooleansIntegersAndJaYes(string value, bool expected)
        {
            Assert.Equal(expected, AddInCatalogService.ParseCatalog("<AddIn ID=\"a\" Public=\"" + value + "\"/>").Single().Public);
        }

        [Fact]
        public void EmptyOrMalformedXmlThrows()
        {
            // Blank input throws InvalidOperationException rather than an XmlException, while an
            // unclosed tag throws XmlException.
            Assert.Throws<InvalidOperationException>(() => AddInCatalogService.ParseCatalog(" "));
            Assert.Throws<XmlException>(() => AddInCatalogService.ParseCatalog("<AddIn>"));
        }

        [Fact]
        public void ResolveDownloadUrlPrefersTheDirectUrlElseBuildsAZipBesideTheCatalog()
        {
            // A direct DownloadUrl is trimmed and used as it is. Otherwise the AddInName's file
            // name, without folder or extension, becomes a zip under CatalogServer.Root, so
            // Tools/Foo.dll gives Foo.zip. A blank name falls back to the ID, and with neither the
            // result is empty.
            Assert.Equal("http://x/a.zip", AddInCatalogService.ResolveDownloadUrl(new AddInCatalogItem { DownloadUrl = " http://x/a.zip ", AddInName = "B.dll" }));
            Assert.Equal(CatalogServer.Root + "Foo.zip", AddInCatalogService.ResolveDownloadUrl(new AddInCatalogItem { AddInName = "Tools/Foo.dll", ID = "id" }));
            Assert.Equal(CatalogServer.Root + "id.zip", AddInCatalogService.ResolveDownloadUrl(new AddInCatalogItem { AddInName = " ", ID = "id" }));
            Assert.Equal(string.Empty, AddInCatalogService.ResolveDownloadUrl(new AddInCatalogItem()));
        }
    }

    public class VersionTests
    {
        [Theory]
        [InlineData("abc", "", "5.3", false)]
        [InlineData("", "5.x", "5.3", false)]
        [InlineData("", "", null, true)]
        [InlineData("5.3", "", null, false)]
        [InlineData("5.3", "5.4", "5.3", true)]
        [InlineData("5.3", "5.4", "5.3.9.9", true)]
        [InlineData("5.3", "5.4", "5.2.9", false)]
        [InlineData("5.3", "5.4", "5.4", false)]
        public void IsCompatibleTakesAnInclusiveMinimumAndAnExclusiveMaximum(string min, string max, string host, bool expected)
        {
            var item = new AddInCatalogItem { PrcMinVersion = min, PrcMaxVersion = max };
            Assert.Equal(expected, AddInCompatibility.IsCompatible(item, host == null ? null : new Version(host)));
        }

        [Fact]
        public void SelectPackageTakesTheMostSpecificCompatibleVariant()
        {
            var open = new AddInCatalogItem { ID = "open" };
            var from52 = new AddInCatalogItem { ID = "from52", PrcMinVersion = "5.2" };
            var wide = new AddInCatalogItem { ID = "wide", PrcMinVersion = "5.3", PrcMaxVersion = "5.6" };
            var narrow = new AddInCatalogItem { ID = "narrow", PrcMinVersion = "5.3", PrcMaxVersion = "5.4" };
            var newer = new AddInCatalogItem { ID = "newer", PrcMinVersion = "5.4" };
            var variants = new[] { open, wide, narrow, from52, newer };

            // At 5.3.1 open, from52, wide and narrow fit, and narrow wins. At 5.4 narrow drops out
            // by its exclusive maximum, and newer wins over wide. Both results match ranking by
            // the highest minimum, then the lowest maximum. With a null host only the unbounded
            // open fits, and newer alone at 5.3 gives null.
            Assert.Same(narrow, AddInCompatibility.SelectPackage(variants, new Version(5, 3, 1)));
            Assert.Same(newer, AddInCompatibility.SelectPackage(variants, new Version(5, 4)));
            Assert.Same(open, AddInCompatibility.SelectPackage(variants, null));
            Assert.Null(AddInCompatibility.SelectPackage(new[] { newer }, new Version(5, 3)));
        }

        [Theory]
        [InlineData(null, HostSupport.Unknown)]
        [InlineData("5.2.9", HostSupport.TooOld)]
        [InlineData("5.3", HostSupport.Supported)]
        [InlineData("5.3.99", HostSupport.Supported)]
        [InlineData("5.4", HostSupport.TooNew)]
        public void HostCompatibilityEvaluatesTheHostVersionAgainstItsRange(string host, HostSupport expected)
        {
            // Prc53 covers 5.3 up to but not including 5.4, so 5.2.9 is too old, 5.3.99 is
            // supported and 5.4 is too new. A missing version gives Unknown.
            Assert.Equal(expected, HostCompatibility.Prc53.Evaluate(host == null ? null : new Version(host)));
        }

        [Fact]
        public void IdsAreComparedWithoutBracesAndCase()
        {
            // Normalize trims, drops braces and lowercases a GUID, while a non-GUID such as
            // Kein-Guid keeps its case once the braces are gone. EqualsId ignores braces and case,
            // but blank ids never match, not even each other.
            Assert.Equal("a972a705-7575-4c62-904d-5f1d8a52a2b6", AddInId.Normalize(" {A972A705-7575-4C62-904D-5F1D8A52A2B6} "));
            Assert.Equal("Kein-Guid", AddInId.Normalize("{Kein-Guid}"));
            Assert.True(AddInId.EqualsId("{A972A705-7575-4C62-904D-5F1D8A52A2B6}", "a972a705-7575-4c62-904d-5f1d8a52a2b6"));
            Assert.True(AddInId.EqualsId("Kein-Guid", "kein-guid"));
            Assert.False(AddInId.EqualsId(" ", " "));
            Assert.False(AddInId.EqualsId("a", "b"));
        }
    }
}
