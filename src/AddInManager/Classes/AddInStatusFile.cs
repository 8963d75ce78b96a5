/*
 * Provides the paths and the write routine for the manager's small XML status files. Each file
 * lives in an AddInManager folder under the folder returned by AppInfo.GetPrcAppDataFolder. Its
 * name carries a suffix derived from a hash of the AddIns folder path, so separate installations
 * keep separate files. Writes go to a temporary file that then replaces the target or is moved
 * into place.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace AddInManager.Classes
{
    public static class AddInStatusFile
    {
        /// <summary>
        /// Number of hex characters in the installation key, which comes from the first four hash
        /// bytes.
        /// </summary>
        private const int KeyLength = 8;

        public static string GetPath(string baseName)
        {
            return GetPath(GetFolder(), baseName, GetInstallationKey(AddInListBuilder.GetAddInsFolder()));
        }

        public static string GetLegacyPath(string baseName)
        {
            return GetLegacyPath(GetFolder(), baseName);
        }

        public static string GetPath(string folder, string baseName, string installationKey)
        {
            return Path.Combine(folder, baseName + "_" + installationKey + ".xml");
        }

        public static string GetLegacyPath(string folder, string baseName)
        {
            return Path.Combine(folder, baseName + ".xml");
        }

        public static string GetInstallationKey(string addInsFolder)
        {
            if (string.IsNullOrWhiteSpace(addInsFolder))
            {
                throw new ArgumentException("Der Add-in-Ordner darf nicht leer sein.", "addInsFolder");
            }

            // The folder is normalized first, so "C:\App\AddIns\" and "c:\app\addins" give the
            // same key.
            byte[] hash = ComputeHash(Encoding.UTF8.GetBytes(NormalizeFolder(addInsFolder)));
            var result = new StringBuilder(KeyLength);
            int index = 0;
            // Each byte adds two hex digits, so bytes 0 to 3 are used and the key has 8
            // characters.
            while (result.Length < KeyLength)
            {
                result.Append(hash[index].ToString("x2"));
                index++;
            }

            return result.ToString();
        }

        public static string NormalizeFolder(string folder)
        {
            // Uses the full path with trailing separators removed, upper-cased invariantly, so
            // different casings and relative forms of one folder compare equal.
            return Path.GetFullPath(folder.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant();
        }

        public static void Save(XDocument document, string path)
        {
            // The document is written to path.tmp first. File.Replace swaps it in when a target
            // exists; otherwise it is moved into place. The target changes only after the whole
            // document has been written.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temporaryPath = path + ".tmp";
            document.Save(temporaryPath);
            if (File.Exists(path))
            {
                File.Replace(temporaryPath, path, null);
            }
            else
            {
                File.Move(temporaryPath, path);
            }
        }

        /// <summary>
        /// Only IO and access errors are ignored. The stores call this after migrating, so a
        /// leftover legacy file does not stop loading.
        /// </summary>
        public static void TryDelete(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        private static byte[] ComputeHash(byte[] data)
        {
            // If creating MD5 throws InvalidOperationException, SHA-256 is used instead. That
            // gives a different key, and so a different file name, for the same folder.
            try
            {
                using (var md5 = new MD5CryptoServiceProvider())
                {
                    return md5.ComputeHash(data);
                }
            }
            catch (InvalidOperationException)
            {
                using (var sha256 = new SHA256CryptoServiceProvider())
                {
                    return sha256.ComputeHash(data);
                }
            }
        }

        private static string GetFolder()
        {
            return Path.Combine(ProjectCenter.Shared.AppInfo.GetPrcAppDataFolder(), "AddInManager");
        }
    }
}
