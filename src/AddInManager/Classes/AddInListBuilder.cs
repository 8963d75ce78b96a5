/*
 * Builds the rows of the add-in list by merging three sources: catalogue entries, install records
 * and the DLLs in the AddIns folder beside the executable. Entries for the manager itself are
 * dropped. The rest are grouped by product, and each group gets one package chosen for the host
 * version. That package's local file is found, and its status comes from compatibility, presence
 * on disk, the install record, and the update dates or download URLs. Local DLLs that no shown
 * group claimed are added afterwards as manual rows. The class also holds the file-name, date and
 * filter helpers the stores use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Runtime.InteropServices;

namespace AddInManager.Classes
{
    public static class AddInListBuilder
    {
        /// <summary>
        /// Tried in order with the invariant culture before falling back to culture-aware parsing.
        /// yyyy-MM-dd matches what AddInInstallStore writes.
        /// </summary>
        private static readonly string[] DateFormats =
        {
            "dd.MM.yyyy",
            "d.M.yyyy",
            "yyyy-MM-dd",
            "yyyy-MM-ddTHH:mm:ss",
            "dd/MM/yyyy"
        };

        /// <summary>
        /// Checked as prefixes, ignoring case, by IsInfrastructureAssembly. A match makes
        /// IsAddInAssemblyFile reject the file.
        /// </summary>
        private static readonly string[] InfrastructurePrefixes =
        {
            "DevExpress.",
            "CefSharp",
            "Newtonsoft.",
            "System.",
            "Microsoft.",
            "PresentationCore",
            "PresentationFramework",
            "WindowsBase"
        };

        public static string GetAddInsFolder()
        {
            // Resolved against the application base directory, so the folder differs between
            // installations, and so does the installation key derived from it.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AddIns");
        }

        /// <summary>
        /// True when the ID, name or title contains "AddInManager", when the file name does, or
        /// when the ID equals this assembly's GUID. Build and FindPrivateById use this to keep the
        /// manager out of the list.
        /// </summary>
        public static bool IsManagerAddIn(string id, string addInName, string titel)
        {
            return ContainsManagerToken(id)
                || ContainsManagerToken(addInName)
                || ContainsManagerToken(titel)
                || IsManagerFile(addInName)
                || AddInId.EqualsId(id, GetManagerAddInId());
        }

        public static string GetManagerAddInId()
        {
            object[] attributes = typeof(AddInListBuilder).Assembly.GetCustomAttributes(typeof(GuidAttribute), false);
            return attributes.Length == 0 ? string.Empty : AddInId.Normalize(((GuidAttribute)attributes[0]).Value);
        }

        public static bool IsManagerFile(string fileName)
        {
            return ContainsManagerToken(Path.GetFileNameWithoutExtension(fileName ?? string.Empty));
        }

        /// <summary>
        /// A file counts as an add-in only if its base name starts with "AddIn", it is not the
        /// manager, and it does not start with an infrastructure prefix. AddInReports.dll passes;
        /// AddInManager.dll and Foo.dll do not.
        /// </summary>
        public static bool IsAddInAssemblyFile(string fileName)
        {
            string baseName = Path.GetFileNameWithoutExtension(fileName ?? string.Empty);
            if (string.IsNullOrWhiteSpace(baseName) || IsManagerFile(fileName) || IsInfrastructureAssembly(baseName))
            {
                return false;
            }

            return baseName.StartsWith("AddIn", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Trims the name, strips any directory and appends .dll unless it is already there. So
        /// "Reports", " Reports.dll " and "sub\Reports" all give "Reports.dll". This is the key
        /// into the local-file dictionary.
        /// </summary>
        public static string NormalizeFileName(string addInName)
        {
            if (string.IsNullOrWhiteSpace(addInName))
            {
                return string.Empty;
            }

            string fileName = Path.GetFileName(addInName.Trim());
            if (!fileName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            {
                fileName += ".dll";
            }

            return fileName;
        }

        public static bool TryParseDate(string value, out DateTime date)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                date = default(DateTime);
                return false;
            }

            // The exact formats are tried first on the trimmed value, so day-first strings such as
            // dd.MM.yyyy are read day-first. Next comes general parsing with de-DE, then with the
            // invariant culture. If all three fail, the method returns false with date at
            // default(DateTime).
            if (DateTime.TryParseExact(value.Trim(), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                return true;
            }

            if (DateTime.TryParse(value, CultureInfo.GetCultureInfo("de-DE"), DateTimeStyles.None, out date))
            {
                return true;
            }

            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }

        public static List<AddInListItem> Build(IEnumerable<AddInCatalogItem> catalog, IEnumerable<InstalledAddInRecord> installed, IEnumerable<string> unlockedIds = null, Version hostVersion = null)
        {
            // Null sources become empty. Null catalogue entries and the manager's own entry are
            // removed before grouping.
            var catalogItems = (catalog ?? Enumerable.Empty<AddInCatalogItem>())
                .Where(item => item != null && !IsManagerAddIn(item.ID, item.AddInName, item.Titel))
                .ToList();
            var installedItems = (installed ?? Enumerable.Empty<InstalledAddInRecord>()).ToList();
            var unlocked = (unlockedIds ?? Enumerable.Empty<string>()).ToList();
            var localFiles = GetLocalAddInFiles();
            var result = new List<AddInListItem>();
            var matchedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // SelectPackage picks the package for hostVersion. A null result is treated as no
            // compatible package, so the group's first entry is used for naming and lookups, and
            // the row becomes Incompatible.
            foreach (var group in GroupByProduct(catalogItems))
            {
                var package = AddInCompatibility.SelectPackage(group, hostVersion);
                var packageOrFirst = package ?? group[0];
                var fileName = FindInstalledFileName(group, package, localFiles);
                bool fileExists = LocalFileExists(fileName, localFiles);
                var record = AddInInstallStore.Find(installedItems, packageOrFirst.ID, packageOrFirst.AddInName);
                // With a compatible package, only that package's visibility counts. Without one,
                // the group is shown if any entry would be.
                bool isVisible = package != null
                    ? IsCatalogItemVisible(package, unlocked, record, fileExists)
                    : group.Any(item => IsCatalogItemVisible(item, unlocked, record, fileExists));
                if (!isVisible)
                {
                    continue;
                }

                // Files claimed here, and by RememberGroupFiles for every entry of the group, are
                // skipped by the manual-row loop below. This keeps another package's DLL of the
                // same product from being listed again.
                if (fileExists)
                {
                    matchedFiles.Add(fileName);
                }

                RememberGroupFiles(group, localFiles, matchedFiles);
                result.Add(CreateCatalogItem(packageOrFirst, package != null, fileExists, fileName, record, localFiles));
            }

            // Each remaining local add-in DLL becomes a Manual row, with its file name (without
            // extension) as ID and title.
            foreach (var local in localFiles)
            {
                if (matchedFiles.Contains(local.Key))
                {
                    continue;
                }

                result.Add(new AddInListItem
                {
                    ID = Path.GetFileNameWithoutExtension(local.Key),
                    Titel = Path.GetFileNameWithoutExtension(local.Key),
                    AddInName = local.Key,
                    Description = "Manuell hinzugefügt.",
                    Status = AddInStatus.Manual,
                    IsFromCatalog = false,
                    FileExists = true,
                    FilePath = local.Value
                });
            }

            return result;
        }

        public static bool IsCatalogItemVisible(AddInCatalogItem catalogItem, IEnumerable<string> unlockedIds, InstalledAddInRecord installedRecord, bool fileExists)
        {
            if (catalogItem == null)
            {
                return false;
            }

            // An entry is visible if it is public, unlocked by ID, or already present through an
            // install record or a local file.
            return catalogItem.Public
                || AddInId.Contains(unlockedIds, catalogItem.ID)
                || (installedRecord != null || fileExists);
        }

        public static AddInCatalogItem FindPrivateById(IEnumerable<AddInCatalogItem> catalog, string id)
        {
            return (catalog ?? Enumerable.Empty<AddInCatalogItem>()).FirstOrDefault(item =>
                item != null
                && !item.Public
                && AddInId.EqualsId(item.ID, id)
                && !IsManagerAddIn(item.ID, item.AddInName, item.Titel));
        }

        public static AddInStatus StatusForInstalledPackage(string catalogUpdateDate, string installedUpdateDate, string catalogDownloadUrl, string installedDownloadUrl)
        {
            // Returns UpdateAvailable when the catalogue date is later than the installed one or
            // the download URLs differ. Equal dates with a changed URL still count as an update.
            if (IsUpdateAvailable(catalogUpdateDate, installedUpdateDate) || IsDifferentPackage(catalogDownloadUrl, installedDownloadUrl))
            {
                return AddInStatus.UpdateAvailable;
            }

            return AddInStatus.Current;
        }

        public static bool IsDifferentPackage(string catalogDownloadUrl, string installedDownloadUrl)
        {
            // A blank URL on either side never signals a different package. Otherwise the trimmed
            // URLs are compared ignoring case.
            if (string.IsNullOrWhiteSpace(catalogDownloadUrl) || string.IsNullOrWhiteSpace(installedDownloadUrl))
            {
                return false;
            }

            return !string.Equals(catalogDownloadUrl.Trim(), installedDownloadUrl.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static List<List<AddInCatalogItem>> GroupByProduct(List<AddInCatalogItem> items)
        {
            var groups = new List<List<AddInCatalogItem>>();
            var byProduct = new Dictionary<string, List<AddInCatalogItem>>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in items)
            {
                string key = ProductKey(item);
                if (!byProduct.TryGetValue(key, out var group))
                {
                    group = new List<AddInCatalogItem>();
                    byProduct[key] = group;
                    groups.Add(group);
                }

                group.Add(item);
            }

            return groups;
        }

        private static string ProductKey(AddInCatalogItem item)
        {
            string id = AddInId.Normalize(item.ID);
            if (!string.IsNullOrWhiteSpace(id))
            {
                return "id:" + id;
            }

            string fileName = NormalizeFileName(item.AddInName);
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                return "name:" + fileName;
            }

            // An entry with neither ID nor name gets a fresh unique key, so it forms its own group
            // and is never merged with another.
            return "item:" + Guid.NewGuid().ToString("N");
        }

        private static string FindInstalledFileName(List<AddInCatalogItem> group, AddInCatalogItem package, Dictionary<string, string> localFiles)
        {
            // Prefers the chosen package's file name. If that file is missing, the first other
            // group entry whose file exists is used. If none is on disk, the preferred name is
            // returned.
            string defaultName = NormalizeFileName((package ?? group[0]).AddInName);
            if (LocalFileExists(defaultName, localFiles))
            {
                return defaultName;
            }

            foreach (var item in group)
            {
                string name = NormalizeFileName(item.AddInName);
                if (LocalFileExists(name, localFiles))
                {
                    return name;
                }
            }

            return defaultName;
        }

        private static void RememberGroupFiles(List<AddInCatalogItem> group, Dictionary<string, string> localFiles, HashSet<string> matchedFiles)
        {
            foreach (var item in group)
            {
                string name = NormalizeFileName(item.AddInName);
                if (LocalFileExists(name, localFiles))
                {
                    matchedFiles.Add(name);
                }
            }
        }

        private static bool LocalFileExists(string fileName, Dictionary<string, string> localFiles)
        {
            return !string.IsNullOrWhiteSpace(fileName) && localFiles.ContainsKey(fileName);
        }

        private static AddInListItem CreateCatalogItem(AddInCatalogItem catalogItem, bool compatible, bool fileExists, string fileName, InstalledAddInRecord record, Dictionary<string, string> localFiles)
        {
            // For incompatible rows, the catalogue date and download URL are blanked. FilePath is
            // set only when the file exists. InstalledDate stays null when there is no record or
            // its date is the default.
            var item = new AddInListItem
            {
                ID = catalogItem.ID,
                Titel = string.IsNullOrWhiteSpace(catalogItem.Titel) ? catalogItem.AddInName : catalogItem.Titel,
                AddInName = fileName,
                Description = catalogItem.Description,
                CatalogUpdateDate = compatible ? catalogItem.Update_Date : string.Empty,
                DownloadUrl = compatible ? catalogItem.DownloadUrl : string.Empty,
                IsFromCatalog = true,
                FileExists = fileExists,
                FilePath = fileExists && localFiles.ContainsKey(fileName) ? localFiles[fileName] : null,
                InstalledDate = record != null && record.InstalledDate != default(DateTime) ? (DateTime?)record.InstalledDate : null
            };

            // The checks run in order: incompatible first, then a missing file, then a present
            // file with no install record, which counts as manual. Only a compatible, present and
            // recorded package is compared by date and URL.
            if (!compatible)
            {
                item.Status = AddInStatus.Incompatible;
                return item;
            }

            if (!fileExists)
            {
                item.Status = AddInStatus.NotInstalled;
                return item;
            }

            if (record == null)
            {
                item.Status = AddInStatus.Manual;
                if (string.IsNullOrWhiteSpace(item.Description))
                {
                    item.Description = "Manuell hinzugefügt.";
                }

                return item;
            }

            item.Status = StatusForInstalledPackage(catalogItem.Update_Date, record.Update_Date, catalogItem.DownloadUrl, record.DownloadUrl);
            return item;
        }

        public static bool IsUpdateAvailable(string catalogUpdateDate, string installedUpdateDate)
        {
            // An unparseable catalogue date never signals an update. A valid catalogue date with a
            // missing or unparseable installed date always does. Dates are compared by day only.
            if (!TryParseDate(catalogUpdateDate, out DateTime catalogDate))
            {
                return false;
            }

            if (!TryParseDate(installedUpdateDate, out DateTime installedDate))
            {
                return true;
            }

            return catalogDate.Date > installedDate.Date;
        }

        private static Dictionary<string, string> GetLocalAddInFiles()
        {
            string folder = GetAddInsFolder();
            if (!Directory.Exists(folder))
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            // Keys are file names compared ignoring case, and values are full paths. Only the top
            // folder is searched.
            return Directory.GetFiles(folder, "*.dll")
                .Where(path => IsAddInAssemblyFile(Path.GetFileName(path)))
                .ToDictionary(path => Path.GetFileName(path), path => path, StringComparer.OrdinalIgnoreCase);
        }

        private static bool IsInfrastructureAssembly(string assemblyName)
        {
            if (string.IsNullOrWhiteSpace(assemblyName))
            {
                return false;
            }

            foreach (var prefix in InfrastructurePrefixes)
            {
                if (assemblyName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A substring test that ignores case, so "MyAddInManagerTools" also matches.
        /// </summary>
        private static bool ContainsManagerToken(string value)
        {
            return !string.IsNullOrWhiteSpace(value)
                && value.IndexOf("AddInManager", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
