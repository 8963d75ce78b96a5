/*
 * Reads the version of the running process's executable, but only when that file is named
 * ProjectCenter.exe and exists. Otherwise it returns null. The file version is preferred, the
 * product version is the fallback, and null is returned when both are zero.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace AddInManager.Classes
{
    /// <summary>
    /// Reads the version of the current ProjectCenter host.
    /// </summary>
    public static class ProjectCenterHostVersion
    {
        public static Version TryGet()
        {
            string exePath = GetProjectCenterExePath();
            if (string.IsNullOrEmpty(exePath))
            {
                return null;
            }

            // Reached only for an existing ProjectCenter.exe path.
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(exePath);
            return ToVersion(info);
        }

        private static string GetProjectCenterExePath()
        {
            string path = null;

            // Reading MainModule can throw. The exception is swallowed, and
            // Application.ExecutablePath is used instead.
            try
            {
                path = Process.GetCurrentProcess().MainModule.FileName;
            }
            catch (Exception)
            {
                path = null;
            }

            if (string.IsNullOrEmpty(path))
            {
                path = Application.ExecutablePath;
            }

            // The name check is case-insensitive. Any other executable name gives null, so the
            // manager reports no host version.
            if (string.IsNullOrEmpty(path) ||
                !string.Equals(Path.GetFileName(path), "ProjectCenter.exe", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return File.Exists(path) ? path : null;
        }

        private static Version ToVersion(FileVersionInfo info)
        {
            if (info.FileMajorPart > 0 || info.FileMinorPart > 0)
            {
                return new Version(
                    info.FileMajorPart,
                    info.FileMinorPart,
                    Math.Max(info.FileBuildPart, 0),
                    Math.Max(info.FilePrivatePart, 0));
            }

            if (info.ProductMajorPart > 0 || info.ProductMinorPart > 0)
            {
                return new Version(
                    info.ProductMajorPart,
                    info.ProductMinorPart,
                    Math.Max(info.ProductBuildPart, 0),
                    Math.Max(info.ProductPrivatePart, 0));
            }

            return null;
        }
    }
}
