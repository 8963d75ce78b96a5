/*
 * Turns a catalog XML fetched from a configurable address into AddInCatalogItem records and
 * derives each add-in's download address. LoadCatalog reads the URL from settings, downloads the
 * text as UTF-8 and passes it to ParseCatalog, which finds entry elements by name anywhere in the
 * tree and otherwise falls back to the root's children. ParseItem fills each field from the first
 * accepted attribute or child-element name, matched case-insensitively, and entries without an ID,
 * name or title are dropped. ResolveDownloadUrl prefers the item's own DownloadUrl and otherwise
 * builds a .zip address beside the catalog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using ProjectCenter.Shared.Classes;

namespace AddInManager.Classes
{
    /// <summary>
    /// Ein AddIn-Eintrag aus der Katalog-XML.
    /// </summary>
    public class AddInCatalogItem
    {
        /// <summary>
        /// Properties filled by ParseItem are never null. A missing value becomes string.Empty,
        /// because ReadValue returns that.
        /// </summary>
        public string ID                { get; set; }
        public string Titel             { get; set; }
        public string AddInName         { get; set; }
        /// <summary>
        /// False when the value is missing or not recognised by ParsePublic.
        /// </summary>
        public bool   Public            { get; set; }
        public string Description       { get; set; }
        /// <summary>
        /// Kept as raw text and not parsed as a date.
        /// </summary>
        public string Update_Date       { get; set; }

        // Optionale Felder — werden genutzt, wenn der Katalog sie liefert.
        public string DownloadUrl       { get; set; }
        /// <summary>
        /// Both version bounds are kept as raw text and are not compared anywhere in this class.
        /// </summary>
        public string PrcMinVersion     { get; set; }
        public string PrcMaxVersion     { get; set; }

        public AddInCatalogItem()
        {
        }
    }

    public static class AddInCatalogService
    {
        // Standard-URL der Katalog-XML.
        public const string DefaultCatalogUrl = "https://kis.dalberix.de/setups/addins/addincatalog.xml";

        /// <summary>
        /// Liefert die aktuell konfigurierte Katalog-URL aus den Add-in-spezifischen Einstellungen.
        /// Fällt auf die hinterlegte Konstante zurück, falls noch nichts gespeichert wurde.
        /// </summary>
        public static string GetCatalogUrl()
        {
            return CSettings.GetStringValue("AddInCatalogUrl", "AddIn Manager", DefaultCatalogUrl,
                                            "Add-in-Katalog URL", null, "AddIn Manager", false, false);
        }

        /// <summary>
        /// Liefert die DownloadUrl eines Katalogeintrags. Liegt keine direkte URL vor,
        /// wird sie aus der Katalog-URL abgeleitet: gleicher Ordner, Dateiname "{AddInName}.zip".
        /// </summary>
        public static string ResolveDownloadUrl(AddInCatalogItem item)
        {
            // A direct URL from the item wins, trimmed of surrounding whitespace.
            if (item != null && !string.IsNullOrWhiteSpace(item.DownloadUrl))
                return item.DownloadUrl.Trim();

            string catalogUrl = GetCatalogUrl();
            // A URL with no slash yields an empty result. Otherwise the folder part is kept up to
            // and including the last slash.
            int slash = catalogUrl.LastIndexOf('/');
            if (slash < 0) return string.Empty;

            string folder = catalogUrl.Substring(0, slash + 1);
            string fileStem = item == null ? string.Empty : item.AddInName;
            // When AddInName is blank, the ID is used as the file stem.
            if (string.IsNullOrWhiteSpace(fileStem) && item != null)
                fileStem = item.ID;

            if (string.IsNullOrWhiteSpace(fileStem))
                return string.Empty;

            // Any folder part and extension are dropped, so a stem "Tools\Foo.dll" gives folder +
            // "Foo.zip".
            string stem = Path.GetFileNameWithoutExtension(fileStem);
            return folder + stem + ".zip";
        }

        /// <summary>
        /// Laedt die XML von der konfigurierten Adresse und liefert alle gefundenen Eintraege.
        /// Wirft eine InvalidOperationException, wenn keine URL hinterlegt ist; Netzwerk- und
        /// XML-Fehler werden an den Aufrufer weitergereicht.
        /// </summary>
        public static List<AddInCatalogItem> LoadCatalog()
        {
            string catalogUrl = GetCatalogUrl();

            if (string.IsNullOrWhiteSpace(catalogUrl))
                throw new InvalidOperationException("Es ist keine URL für den Add-in-Katalog hinterlegt.");

            // TLS 1.2 zusaetzlich zulassen.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            using (WebClient client = new WebClient())
            {
                // Sets the encoding the client uses to turn the downloaded bytes into text.
                client.Encoding = Encoding.UTF8;
                string xml = client.DownloadString(catalogUrl);
                return ParseCatalog(xml);
            }
        }

        /// <summary>
        /// Sucht Katalogeintraege in einem XML-Text anhand der fachlichen Elementnamen, nicht der Wurzel.
        /// </summary>
        public static List<AddInCatalogItem> ParseCatalog(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
                throw new InvalidOperationException("Die Katalog-XML enthält keine Daten.");

            // Malformed text makes Parse throw, and the exception propagates to the caller.
            XDocument document = XDocument.Parse(xml);

            // Descendants matches entries at any depth. Comparing only LocalName ignores XML
            // namespaces.
            var candidateElements = document.Descendants()
                .Where(element => IsAddInElement(element.Name.LocalName))
                .ToList();

            // Falls keine passenden Elemente vorkommen: die direkten Kinder
            // der Wurzel als Eintraege behandeln.
            if (!candidateElements.Any() && document.Root != null)
                candidateElements = document.Root.Elements().ToList();

            // Entries whose ID, AddInName and Titel are all blank are discarded. This also filters
            // out unrelated root children picked up by the fallback.
            return candidateElements
                .Select(ParseItem)
                .Where(item => !string.IsNullOrWhiteSpace(item.ID) ||
                               !string.IsNullOrWhiteSpace(item.AddInName) ||
                               !string.IsNullOrWhiteSpace(item.Titel))
                .ToList();
        }

        private static bool IsAddInElement(string name)
        {
            return string.Equals(name, "AddIn", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "Add-in", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "AddInCatalogItem", StringComparison.OrdinalIgnoreCase);
        }

        private static AddInCatalogItem ParseItem(XElement element)
        {
            return new AddInCatalogItem
            {
                ID                = ReadValue(element, "ID", "Id", "GUID", "Guid"),
                Titel             = ReadValue(element, "Titel", "Title"),
                AddInName         = ReadValue(element, "AddInName", "Add-inName", "AddIn_Name",
                                                       "Add-in Name", "Name"),
                Public            = ParsePublic(ReadValue(element, "Public")),
                Description       = ReadValue(element, "Description", "Beschreibung"),
                Update_Date       = ReadValue(element, "Update_Date", "UpdateDate", "Aktualisiert"),
                DownloadUrl       = ReadValue(element, "DownloadUrl", "Url", "Download", "FileUrl"),
                PrcMinVersion     = ReadValue(element, "PrcMinVersion"),
                PrcMaxVersion     = ReadValue(element, "PrcMaxVersion")
            };
        }

        private static string ReadValue(XElement element, params string[] names)
        {
            foreach (string name in names)
            {
                // Names are tried in the given order, and for each name the attribute is checked
                // before the child element. An element with attribute Title="A" and child Titel
                // "B" therefore yields "B", because "Titel" is tried first.
                XAttribute attribute = element.Attributes()
                    .FirstOrDefault(item => string.Equals(item.Name.LocalName, name,
                                                          StringComparison.OrdinalIgnoreCase));
                // Whitespace-only values are skipped, so the next candidate name is tried.
                if (attribute != null && !string.IsNullOrWhiteSpace(attribute.Value))
                    return attribute.Value.Trim();

                XElement child = element.Elements()
                    .FirstOrDefault(item => string.Equals(item.Name.LocalName, name,
                                                          StringComparison.OrdinalIgnoreCase));
                // XElement.Value concatenates all text inside the child, including nested
                // elements.
                if (child != null && !string.IsNullOrWhiteSpace(child.Value))
                    return child.Value.Trim();
            }

            return string.Empty;
        }

        private static bool ParsePublic(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            bool boolValue;
            // Accepts "true" or "false" in any letter case.
            if (bool.TryParse(value, out boolValue))
                return boolValue;

            int intValue;
            // "0" gives false, and any other integer such as "2" or "-1" gives true.
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out intValue))
                return intValue != 0;

            // Only "ja" or "yes" (case-insensitive) count as true. Any other text, such as "nein",
            // gives false.
            return string.Equals(value, "ja", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
        }
    }
}
