/*
 * Persists the list of installed add-ins as one XML file per installation and answers lookups
 * against it. Every public operation re-reads the whole file through Load, changes the list in
 * memory and writes it all back through Save, so no state is kept between calls. The first Load
 * that finds only the older shared file moves it to the per-installation path. Records are matched
 * by normalized file name or by ID. Each record keeps an ordered list of relative file paths with
 * no duplicates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace AddInManager.Classes
{
    public static class AddInInstallStore
    {
        /// <summary>
        /// Used both as the base of the store's file name and as the name of the XML root element.
        /// </summary>
        public const string BaseFileName = "InstalledAddIns";

        public static string GetStorePath()
        {
            return AddInStatusFile.GetPath(BaseFileName);
        }

        public static List<InstalledAddInRecord> Load()
        {
            return Load(GetStorePath(), AddInStatusFile.GetLegacyPath(BaseFileName));
        }

        public static List<InstalledAddInRecord> Load(string path, string legacyPath)
        {
            // Migration runs only when the new file is missing and the legacy file exists. The
            // legacy file is read, written to the new path and then deleted. A failed delete
            // leaves it in place, but it is not read again while the new file exists.
            if (!File.Exists(path) && File.Exists(legacyPath))
            {
                Save(Read(legacyPath), path);
                AddInStatusFile.TryDelete(legacyPath);
            }

            // A missing file yields an empty list. Invalid XML still throws from XDocument.Load.
            return File.Exists(path) ? Read(path) : new List<InstalledAddInRecord>();
        }

        public static void Save(List<InstalledAddInRecord> records)
        {
            Save(records, GetStorePath());
        }

        public static void Save(List<InstalledAddInRecord> records, string path)
        {
            // InstalledDate is written as yyyy-MM-dd with the invariant culture so TryParseDate
            // can read it back with an exact format. Null strings become empty elements, and Files
            // is cleaned again on every write.
            var document = new XDocument(
                new XElement(BaseFileName,
                    records.Select(record => new XElement("AddIn",
                        new XElement("ID", record.ID ?? string.Empty),
                        new XElement("AddInName", record.AddInName ?? string.Empty),
                        new XElement("InstalledDate", record.InstalledDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                        new XElement("Update_Date", record.Update_Date ?? string.Empty),
                        new XElement("DownloadUrl", record.DownloadUrl ?? string.Empty),
                        new XElement("Files", NormalizeFiles(record.Files).Select(file => new XElement("File", file)))))));
            AddInStatusFile.Save(document, path);
        }

        private static List<InstalledAddInRecord> Read(string path)
        {
            var document = XDocument.Load(path);
            // Descendants finds AddIn elements at any depth. Entries that have neither a name nor
            // an ID are dropped.
            return document.Descendants("AddIn")
                .Select(ParseRecord)
                .Where(record => !string.IsNullOrWhiteSpace(record.AddInName) || !string.IsNullOrWhiteSpace(record.ID))
                .ToList();
        }

        public static void Upsert(string id, string addInName, string catalogUpdateDate, IEnumerable<string> files = null, string downloadUrl = null)
        {
            var records = Load();
            var record = Find(records, id, addInName);
            var fileList = NormalizeFiles(files);

            if (record == null)
            {
                records.Add(new InstalledAddInRecord
                {
                    ID = id,
                    AddInName = addInName,
                    InstalledDate = DateTime.Today,
                    Update_Date = catalogUpdateDate,
                    DownloadUrl = downloadUrl ?? string.Empty,
                    Files = fileList
                });
            }
            else
            {
                // An existing ID or name is kept and only filled in when blank, so a record found
                // by name keeps its stored ID. The update date is always replaced with the
                // catalogue value.
                record.ID = string.IsNullOrWhiteSpace(record.ID) ? id : record.ID;
                record.AddInName = string.IsNullOrWhiteSpace(record.AddInName) ? addInName : record.AddInName;
                record.Update_Date = catalogUpdateDate;
                // A null downloadUrl leaves the stored URL unchanged, while an empty string clears
                // it.
                if (downloadUrl != null)
                {
                    record.DownloadUrl = downloadUrl;
                }

                // A record whose stored date could not be parsed has default(DateTime), so it gets
                // today's date here.
                if (record.InstalledDate == default(DateTime))
                {
                    record.InstalledDate = DateTime.Today;
                }

                // A null or empty file list keeps the files already stored instead of erasing
                // them.
                if (fileList.Count > 0)
                {
                    record.Files = fileList;
                }
            }

            Save(records);
        }

        public static List<string> GetInstalledFiles(string id, string addInName)
        {
            var record = Find(Load(), id, addInName);
            return record == null ? new List<string>() : NormalizeFiles(record.Files);
        }

        /// <summary>
        /// Returns the union of the files of all other records, compared ignoring case. The given
        /// add-in is excluded by the same Matches rule that Find and Remove use.
        /// </summary>
        public static HashSet<string> GetFilesOwnedByOtherAddIns(string id, string addInName)
        {
            var owned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var record in Load())
            {
                if (!Matches(record, id, addInName))
                {
                    owned.UnionWith(NormalizeFiles(record.Files));
                }
            }

            return owned;
        }

        public static void Remove(string id, string addInName)
        {
            var records = Load();
            records.RemoveAll(record => Matches(record, id, addInName));
            Save(records);
        }

        public static InstalledAddInRecord Find(IEnumerable<InstalledAddInRecord> records, string id, string addInName)
        {
            return records.FirstOrDefault(record => Matches(record, id, addInName));
        }

        /// <summary>
        /// Names are compared first, after both are normalized to a file name ending in .dll, so
        /// "Foo" matches "Foo.dll". If either name is blank, the result falls to the ID comparison.
        /// </summary>
        private static bool Matches(InstalledAddInRecord record, string id, string addInName)
        {
            var storedName = AddInListBuilder.NormalizeFileName(record.AddInName);
            var name = AddInListBuilder.NormalizeFileName(addInName);
            if (!string.IsNullOrWhiteSpace(storedName) && !string.IsNullOrWhiteSpace(name)
                && string.Equals(storedName, name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return AddInId.EqualsId(record.ID, id);
        }

        private static InstalledAddInRecord ParseRecord(XElement element)
        {
            // The return value is ignored. A missing or unparseable date leaves installedDate at
            // default(DateTime), which Upsert and the list builder treat as having no date.
            AddInListBuilder.TryParseDate((string)element.Element("InstalledDate") ?? string.Empty, out DateTime installedDate);
            return new InstalledAddInRecord
            {
                ID = (string)element.Element("ID") ?? string.Empty,
                AddInName = (string)element.Element("AddInName") ?? string.Empty,
                InstalledDate = installedDate,
                Update_Date = (string)element.Element("Update_Date") ?? string.Empty,
                DownloadUrl = (string)element.Element("DownloadUrl") ?? string.Empty,
                Files = ParseFiles(element)
            };
        }

        private static List<string> ParseFiles(XElement element)
        {
            XElement files = element.Element("Files");
            if (files == null)
            {
                return new List<string>();
            }

            return NormalizeFiles(files.Elements("File").Select(file => (string)file));
        }

        /// <summary>
        /// Keeps the first spelling of each path, in order, and drops later duplicates (ignoring
        /// case) and anything NormalizeRelativePath rejects. For example, on Windows "a/b.dll",
        /// "A\B.dll" and "../x" give just "a\b.dll".
        /// </summary>
        public static List<string> NormalizeFiles(IEnumerable<string> files)
        {
            var result = new List<string>();
            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (files == null)
            {
                return result;
            }

            foreach (var file in files)
            {
                var normalized = NormalizeRelativePath(file);
                if (!string.IsNullOrWhiteSpace(normalized) && known.Add(normalized))
                {
                    result.Add(normalized);
                }
            }

            return result;
        }

        public static string NormalizeRelativePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            // Forward slashes become the platform separator and leading separators are stripped,
            // so "/lib/x.dll" becomes "lib\x.dll". A path that is still rooted, such as one with a
            // drive letter, or that has a "." or ".." segment becomes empty. This means only plain
            // relative paths are stored.
            string normalized = path.Trim().Replace('/', Path.DirectorySeparatorChar);
            normalized = normalized.TrimStart(Path.DirectorySeparatorChar);
            if (string.IsNullOrWhiteSpace(normalized)
                || Path.IsPathRooted(normalized)
                || normalized.Split(Path.DirectorySeparatorChar).Any(part => part == ".." || part == "."))
            {
                return string.Empty;
            }

            return normalized;
        }
    }
}
