/*
 * Prepares an install, update or uninstall of an add-in as a batch script, and returns the
 * script's path. Install downloads the package into a fresh temp folder, lists its files and
 * extracts it to a staging folder. The script it writes waits for the current process to exit and
 * force-kills it after 20 polls; at 50 polls it gives up with no changes. It then copies the
 * staged files into the Add-ins folder and deletes files the previous install recorded that the
 * new package lacks. The uninstall script deletes this add-in's recorded files instead of copying.
 * In both cases files recorded for other add-ins are never deleted, and the script restarts the
 * host at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace AddInManager.Classes
{
    /// <summary>
    /// Installs Add-ins while ProjectCenter is closed.
    /// The downloaded package is extracted into Add-ins and the manager restarts the host.
    /// </summary>
    public static class AddInInstaller
    {
        /// <summary>
        /// Counts one-second polls in the generated wait loop: at 20 the host is killed once, and
        /// at 50 the script stops without changing anything.
        /// </summary>
        private const int ForceCloseAfterSeconds = 20;
        private const int GiveUpCloseAfterSeconds = 50;

        /// <summary>
        /// Steps run in order: validate, resolve URL, download, list files (an empty list throws),
        /// stage, read previously recorded files, write the script. packageFiles comes from the
        /// archive listing, not from the staging folder.
        /// </summary>
        public static string PrepareInstallOrUpdate(AddInListItem item, out List<string> packageFiles)
        {
            if (item == null)
            {
                throw new InvalidOperationException("Es wurde kein Add-in ausgewählt.");
            }

            if (item.Status == AddInStatus.Incompatible)
            {
                throw new InvalidOperationException("Dieses Add-in ist mit der installierten ProjectCenter-Version nicht kompatibel.");
            }

            string downloadUrl = ResolveDownloadUrl(item);
            if (string.IsNullOrWhiteSpace(downloadUrl))
            {
                throw new InvalidOperationException("Für dieses Add-in ist keine Download-URL hinterlegt.");
            }

            // Each call gets a new folder under the temp path, and nothing here deletes it.
            string workFolder = CreateWorkFolder(item);
            string downloadedFile = DownloadAddIn(downloadUrl, workFolder, item.AddInName);
            packageFiles = ListPackageFiles(downloadedFile, item.AddInName);
            if (packageFiles.Count == 0)
            {
                throw new InvalidOperationException("Das heruntergeladene Add-in enthält keine Dateien.");
            }

            string stagingFolder = StagePackage(downloadedFile, workFolder, item.AddInName);
            // The recorded files of the current install are used to work out which files the new
            // package no longer contains.
            List<string> previousFiles = AddInInstallStore.GetInstalledFiles(item.ID, item.AddInName);

            return CreateInstallBatch(item, stagingFolder, workFolder, packageFiles, previousFiles);
        }

        public static string PrepareUninstall(AddInListItem item)
        {
            if (item == null)
            {
                throw new InvalidOperationException("Es wurde kein Add-in ausgewählt.");
            }

            string workFolder = CreateWorkFolder(item);
            List<string> files = GetFilesToUninstall(item);
            return CreateUninstallBatch(item, workFolder, files);
        }

        private static string ResolveDownloadUrl(AddInListItem item)
        {
            // The item's own URL wins. Otherwise the catalog service resolves one from ID and
            // name, with DownloadUrl blank in the temporary catalog item.
            if (!string.IsNullOrWhiteSpace(item.DownloadUrl))
            {
                return item.DownloadUrl.Trim();
            }

            var catalogItem = new AddInCatalogItem
            {
                ID = item.ID,
                AddInName = item.AddInName,
                DownloadUrl = item.DownloadUrl
            };

            return AddInCatalogService.ResolveDownloadUrl(catalogItem);
        }

        private static string CreateWorkFolder(AddInListItem item)
        {
            string root = Path.Combine(
                Path.GetTempPath(),
                "AddInManager",
                Guid.NewGuid().ToString("N"));

            Directory.CreateDirectory(root);
            return root;
        }

        private static string DownloadAddIn(string downloadUrl, string workFolder, string addInName)
        {
            // The OR adds TLS 1.2 to the enabled protocols without removing others. The setting
            // applies process-wide.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            // The file name comes from the URL path, so a query string is ignored. A path ending
            // in a slash gives an empty name, and the add-in name plus ".zip" is used instead.
            string fileName = Path.GetFileName(new Uri(downloadUrl).AbsolutePath);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                fileName = Path.GetFileNameWithoutExtension(addInName) + ".zip";
            }

            string targetPath = Path.Combine(workFolder, fileName);

            using (var webClient = new WebClient())
            {
                try
                {
                    webClient.DownloadFile(downloadUrl, targetPath);
                }
                catch (Exception)
                {
                    // Any failure of a .zip download is retried as the same URL with ".dll". If
                    // that also fails, throw rethrows the first exception unchanged.
                    if (!TryDownloadFallbackDll(webClient, downloadUrl, workFolder, addInName, out targetPath))
                    {
                        throw;
                    }
                }
            }

            // Catches a download that produced no file or an empty file.
            if (!File.Exists(targetPath) || new FileInfo(targetPath).Length == 0)
            {
                throw new InvalidOperationException("Der Download des Add-ins ist fehlgeschlagen.");
            }

            return targetPath;
        }

        private static bool TryDownloadFallbackDll(WebClient client, string downloadUrl, string workFolder, string addInName, out string targetPath)
        {
            targetPath = null;
            if (!downloadUrl.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string dllName = AddInListBuilder.NormalizeFileName(addInName);
            // Replaces the last four characters ".zip" with ".dll". The file is saved under the
            // normalized add-in file name, the same name StagePackage copies a non-zip download
            // to.
            string fallbackUrl = downloadUrl.Substring(0, downloadUrl.Length - 4) + ".dll";
            targetPath = Path.Combine(workFolder, dllName);

            try
            {
                client.DownloadFile(fallbackUrl, targetPath);
                return File.Exists(targetPath) && new FileInfo(targetPath).Length > 0;
            }
            catch
            {
                return false;
            }
        }

        private static string StagePackage(string downloadedFile, string workFolder, string addInName)
        {
            string stagingFolder = Path.Combine(workFolder, "extract");
            Directory.CreateDirectory(stagingFolder);

            // The choice rests on the downloaded file's extension: a .zip is extracted, and
            // anything else, such as the fallback DLL, is copied under the normalized add-in name.
            if (downloadedFile.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                ExtractZip(downloadedFile, stagingFolder);
            }
            else
            {
                File.Copy(
                    downloadedFile,
                    Path.Combine(stagingFolder, AddInListBuilder.NormalizeFileName(addInName)),
                    true);
            }

            return stagingFolder;
        }

        private static void ExtractZip(string zipPath, string targetFolder)
        {
            // The trailing separator stops the prefix check from accepting a sibling folder such
            // as "extract2".
            string rootFullPath = Path.GetFullPath(targetFolder)
                .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

            using (FileStream stream = File.OpenRead(zipPath))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Directory entries have an empty Name and are skipped. Their folders are
                    // created when a file inside them is written.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        continue;
                    }

                    // An entry whose path resolves outside the staging root, for example through
                    // ".." or an absolute path, aborts staging with an exception.
                    string destinationPath = Path.GetFullPath(Path.Combine(rootFullPath, entry.FullName));
                    if (!destinationPath.StartsWith(rootFullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("Das Add-in-Paket enthält einen ungültigen Dateipfad: " + entry.FullName);
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
                    using (Stream input = entry.Open())
                    using (FileStream output = File.Create(destinationPath))
                    {
                        input.CopyTo(output);
                    }
                }
            }
        }

        private static string CreateInstallBatch(
            AddInListItem item,
            string stagingFolder,
            string workFolder,
            List<string> packageFiles,
            List<string> previousFiles)
        {
            string addInsFolder = AddInListBuilder.GetAddInsFolder();
            string batchPath = Path.Combine(workFolder, "ApplyAddIn.bat");

            var script = new StringBuilder();
            AppendHeader(script, "Add-in " + GetDisplayName(item) + " wird installiert");
            AppendCloseAndWait(script);
            script.AppendLine("echo.");
            AppendEcho(script, "Kopiere Dateien nach " + addInsFolder + " ...");
            // xcopy /E also copies subfolders, /Y overwrites without asking, and /I treats the
            // target as a folder. "errorlevel 1" matches any code of 1 or more.
            script.AppendLine("if not exist " + QuoteForBatch(addInsFolder) + " mkdir " + QuoteForBatch(addInsFolder));
            script.AppendLine("xcopy /E /Y /I " + QuoteForBatch(stagingFolder + "\\*") + " " + QuoteForBatch(addInsFolder + "\\"));
            script.AppendLine("if errorlevel 1 goto failed");
            // Deletion runs after the copy and only touches files missing from the new package, so
            // files present in both survive.
            AppendDeleteFiles(script, addInsFolder, GetObsoleteFiles(item, previousFiles, packageFiles), "Entferne veraltete Dateien ...");
            AppendFinish(script, "Installation abgeschlossen.");

            // Written in Encoding.Default, which is the code page the header's chcp line selects.
            File.WriteAllText(batchPath, script.ToString(), Encoding.Default);
            return batchPath;
        }

        private static string CreateUninstallBatch(AddInListItem item, string workFolder, List<string> files)
        {
            string addInsFolder = AddInListBuilder.GetAddInsFolder();
            string batchPath = Path.Combine(workFolder, "ApplyAddIn.bat");

            var script = new StringBuilder();
            AppendHeader(script, "Add-in " + GetDisplayName(item) + " wird deinstalliert");
            AppendCloseAndWait(script);
            // Uninstall copies nothing; it only removes recorded files that no other add-in
            // claims.
            AppendDeleteFiles(script, addInsFolder, GetFilesOwnedByAddIn(item, files), "Entferne Add-in-Dateien ...");
            AppendFinish(script, "Deinstallation abgeschlossen.");

            File.WriteAllText(batchPath, script.ToString(), Encoding.Default);
            return batchPath;
        }

        private static string GetDisplayName(AddInListItem item)
        {
            if (!string.IsNullOrWhiteSpace(item.Titel))
            {
                return item.Titel;
            }

            return item.AddInName;
        }

        /// <summary>
        /// Produces the same names that StagePackage puts into staging: the zip entries, or the
        /// single normalized DLL name.
        /// </summary>
        private static List<string> ListPackageFiles(string downloadedFile, string addInName)
        {
            if (downloadedFile.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                return ListZipFiles(downloadedFile);
            }

            return AddInInstallStore.NormalizeFiles(new[] { AddInListBuilder.NormalizeFileName(addInName) });
        }

        private static List<string> ListZipFiles(string zipPath)
        {
            var files = new List<string>();

            using (FileStream stream = File.OpenRead(zipPath))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Skips directory entries by the same rule ExtractZip uses, so the list
                    // matches the extracted files.
                    if (!string.IsNullOrEmpty(entry.Name))
                    {
                        files.Add(entry.FullName);
                    }
                }
            }

            return AddInInstallStore.NormalizeFiles(files);
        }

        /// <summary>
        /// When the install store has no recorded files, only the normalized DLL name of the add-in
        /// is removed.
        /// </summary>
        private static List<string> GetFilesToUninstall(AddInListItem item)
        {
            List<string> files = AddInInstallStore.GetInstalledFiles(item.ID, item.AddInName);
            if (files.Count > 0)
            {
                return files;
            }

            return AddInInstallStore.NormalizeFiles(new[] { AddInListBuilder.NormalizeFileName(item.AddInName) });
        }

        /// <summary>
        /// Case-insensitive set difference of previous minus package files, then filtered by
        /// ownership. Example: previous {A.dll, B.dll} and package {A.dll} leave B.dll, unless
        /// another add-in owns it.
        /// </summary>
        private static List<string> GetObsoleteFiles(
            AddInListItem item,
            List<string> previousFiles,
            List<string> packageFiles)
        {
            var current = new HashSet<string>(packageFiles ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            var obsolete = new List<string>();

            foreach (string previousFile in previousFiles ?? new List<string>())
            {
                if (!current.Contains(previousFile))
                {
                    obsolete.Add(previousFile);
                }
            }

            return GetFilesOwnedByAddIn(item, obsolete);
        }

        private static List<string> GetFilesOwnedByAddIn(AddInListItem item, List<string> files)
        {
            // Files recorded for other add-ins are kept, even if this add-in's list names them
            // too.
            HashSet<string> protectedFiles = AddInInstallStore.GetFilesOwnedByOtherAddIns(item.ID, item.AddInName);
            var result = new List<string>();

            foreach (string file in AddInInstallStore.NormalizeFiles(files))
            {
                if (!protectedFiles.Contains(file))
                {
                    result.Add(file);
                }
            }

            return result;
        }

        private static void AppendDeleteFiles(StringBuilder script, string addInsFolder, List<string> files, string message)
        {
            if (files == null || files.Count == 0)
            {
                return;
            }

            script.AppendLine("echo.");
            AppendEcho(script, message);

            var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string file in files)
            {
                string target = QuoteForBatch(Path.Combine(addInsFolder, file));
                // If a file still exists after del, for example because it is locked, the script
                // jumps to the failure block.
                script.AppendLine("if exist " + target + " del /F /Q " + target);
                script.AppendLine("if exist " + target + " goto failed");

                // Collects every ancestor folder of the relative path. For example, "sub\a\x.dll"
                // adds "sub\a" and "sub".
                string directory = Path.GetDirectoryName(file);
                while (!string.IsNullOrWhiteSpace(directory))
                {
                    directories.Add(directory);
                    directory = Path.GetDirectoryName(directory);
                }
            }

            // Longest paths first, so child folders go before their parents. rmdir without /S only
            // removes empty folders, so folders with other content stay.
            foreach (string directory in directories.OrderByDescending(path => path.Length))
            {
                string target = QuoteForBatch(Path.Combine(addInsFolder, directory));
                script.AppendLine("if exist " + target + " rmdir " + target);
            }
        }

        private static void AppendHeader(StringBuilder script, string headline)
        {
            script.AppendLine("@echo off");
            // Match the console code page to the .NET Default (ANSI) encoding of this file,
            // so the umlauts are displayed correctly.
            script.AppendLine("chcp " + Encoding.Default.CodePage + " >nul");
            // setlocal keeps the waited counter from leaking outside the script.
            script.AppendLine("setlocal");
            script.AppendLine("title " + EscapeForBatchText("ProjectCenter - " + headline));
            AppendEcho(script, "==============================================================");
            AppendEcho(script, " ProjectCenter - " + headline);
            AppendEcho(script, " Bitte dieses Fenster nicht schließen.");
            AppendEcho(script, "==============================================================");
            script.AppendLine("echo.");
        }

        private static void AppendCloseAndWait(StringBuilder script)
        {
            // The script waits for this process's own PID to disappear.
            int processId = Process.GetCurrentProcess().Id;
            AppendEcho(script, "Warte, bis ProjectCenter beendet ist ...");
            script.AppendLine("set /a waited=0");
            script.AppendLine(":wait_exit");
            // find sets errorlevel 1 when the PID is not in the tasklist output, which means the
            // process has exited.
            script.AppendLine("tasklist /FI \"PID eq " + processId + "\" | find \"" + processId + "\" >nul");
            script.AppendLine("if errorlevel 1 goto exited");
            // After ~20 s the host is assumed to be hung and is force-closed so installation continues.
            script.AppendLine("if %waited% EQU " + ForceCloseAfterSeconds + " echo ProjectCenter reagiert nicht und wird zwangsweise beendet ...");
            script.AppendLine("if %waited% EQU " + ForceCloseAfterSeconds + " taskkill /PID " + processId + " /F >nul 2>&1");
            script.AppendLine("if %waited% GEQ " + GiveUpCloseAfterSeconds + " goto close_failed");
            script.AppendLine("set /a waited+=1");
            script.AppendLine("timeout /t 1 /nobreak >nul");
            script.AppendLine("goto wait_exit");
            script.AppendLine(":exited");
            script.AppendLine("timeout /t 1 /nobreak >nul");
            AppendEcho(script, "ProjectCenter wurde beendet.");
        }

        /// <summary>
        /// There are three endings. Success restarts the host and exits 0 after a 5-second timeout.
        /// failed pauses, restarts and exits 1. close_failed pauses and exits 1 without restarting,
        /// since the host never closed.
        /// </summary>
        private static void AppendFinish(StringBuilder script, string completedMessage)
        {
            script.AppendLine("echo.");
            AppendEcho(script, completedMessage + " ProjectCenter wird neu gestartet ...");
            AppendRestart(script);
            script.AppendLine("timeout /t 5");
            script.AppendLine("exit /b 0");

            script.AppendLine(":failed");
            script.AppendLine("echo.");
            AppendEcho(script, "FEHLER: Der Vorgang konnte nicht vollständig abgeschlossen werden.");
            AppendEcho(script, "Bitte prüfen Sie die Meldungen oben. ProjectCenter wird anschließend neu gestartet.");
            script.AppendLine("pause");
            AppendRestart(script);
            script.AppendLine("exit /b 1");

            script.AppendLine(":close_failed");
            script.AppendLine("echo.");
            AppendEcho(script, "FEHLER: ProjectCenter konnte nicht beendet werden. Es wurden keine Änderungen vorgenommen.");
            script.AppendLine("pause");
            script.AppendLine("exit /b 1");
        }

        private static void AppendRestart(StringBuilder script)
        {
            string projectCenterPath = Application.ExecutablePath;
            // The empty quoted "" is the window title start expects, so the quoted path is not
            // taken as the title. The executable is launched through explorer.exe.
            script.AppendLine("start \"\" explorer.exe " + QuoteForBatch(projectCenterPath));
        }

        /// <summary>
        /// Rejects invalid path characters, doubles % so the batch file does not expand variables,
        /// and wraps the path in quotes for spaces. Example: C:\A%B becomes "C:\A%%B".
        /// </summary>
        private static string QuoteForBatch(string path)
        {
            string input = path ?? string.Empty;
            if (input.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                throw new InvalidOperationException("Ungültiger Dateipfad: " + input);
            }

            return "\"" + input.Replace("%", "%%") + "\"";
        }

        private static void AppendEcho(StringBuilder script, string text)
        {
            script.AppendLine("echo " + EscapeForBatchText(text));
        }

        /// <summary>
        /// Doubles % and puts a caret before each of ^ &amp; | &lt; &gt; ( ), so echo and title
        /// print them literally. Example: "A&amp;B (1)" becomes "A^&amp;B ^(1^)".
        /// </summary>
        private static string EscapeForBatchText(string text)
        {
            var builder = new StringBuilder();
            string input = text ?? string.Empty;

            for (int i = 0; i < input.Length; i++)
            {
                char current = input[i];
                if (current == '%')
                {
                    builder.Append("%%");
                    continue;
                }

                if ("^&|<>()".IndexOf(current) >= 0)
                {
                    builder.Append('^');
                }

                builder.Append(current);
            }

            return builder.ToString();
        }
    }
}
