/*
 * Keeps the set of unlocked add-in IDs in a per-installation XML file. It follows the install
 * store's pattern: load on demand, migrate the legacy file once, write the whole list back. IDs
 * are normalized through AddInId, blanks are dropped and duplicates are removed ignoring case,
 * both on reading and on saving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace AddInManager.Classes
{
    public static class AddInUnlockStore
    {
        public const string BaseFileName = "UnlockedAddIns";

        public static string GetStorePath()
        {
            return AddInStatusFile.GetPath(BaseFileName);
        }

        public static List<string> Load()
        {
            return Load(GetStorePath(), AddInStatusFile.GetLegacyPath(BaseFileName));
        }

        public static List<string> Load(string path, string legacyPath)
        {
            // A legacy file is copied to the per-installation path once and then deleted.
            if (!File.Exists(path) && File.Exists(legacyPath))
            {
                Save(Read(legacyPath), path);
                AddInStatusFile.TryDelete(legacyPath);
            }

            return File.Exists(path) ? Read(path) : new List<string>();
        }

        public static bool Add(string id)
        {
            return Add(id, GetStorePath(), AddInStatusFile.GetLegacyPath(BaseFileName));
        }

        /// <summary>
        /// Returns false, and writes nothing, when the ID is blank or already present. Otherwise
        /// the ID is appended and the whole list is saved.
        /// </summary>
        public static bool Add(string id, string path, string legacyPath)
        {
            string normalized = AddInId.Normalize(id);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }

            var ids = Load(path, legacyPath);
            if (AddInId.Contains(ids, normalized))
            {
                return false;
            }

            ids.Add(normalized);
            Save(ids, path);
            return true;
        }

        public static void Save(List<string> ids)
        {
            Save(ids, GetStorePath());
        }

        public static void Save(List<string> ids, string path)
        {
            // A null list saves an empty root element.
            var document = new XDocument(
                new XElement(BaseFileName,
                    (ids ?? new List<string>())
                        .Select(AddInId.Normalize)
                        .Where(id => !string.IsNullOrWhiteSpace(id))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Select(id => new XElement("ID", id))));
            AddInStatusFile.Save(document, path);
        }

        private static List<string> Read(string path)
        {
            var document = XDocument.Load(path);
            // Reading applies the same cleaning as saving, so a hand-edited file with blanks or
            // duplicates loads without them.
            return document.Descendants("ID")
                .Select(element => AddInId.Normalize((string)element))
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
}
