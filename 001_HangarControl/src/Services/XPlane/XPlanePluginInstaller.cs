/*
 * Copies the bundled plugin package into an X-Plane install's Resources\plugins folder, then asks
 * XPlaneService to suppress the mouse prompt. InstallOrUpdate checks the path, picks the first
 * existing source folder and hands the recursive copy to CopyTree. A missing source is tolerated
 * only when the plugin binary is already installed.
 */
using System;
using System.IO;
using System.Linq;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;

namespace HangarControl.Services.XPlane
{
    public static class XPlanePluginInstaller
    {
        private const string PackageName = "HangarControl Xplane";
        /// <summary>
        /// This path is relative to the package folder, and its file is the only sign of an
        /// existing install when no source is found.
        /// </summary>
        private const string PluginRelPath = "win_x64\\HangarControl.xpl";

        public static void InstallOrUpdate(string xplanePath)
        {
            if (string.IsNullOrWhiteSpace(xplanePath))
                throw new ArgumentException("X-Plane path is empty.", nameof(xplanePath));
            if (!Directory.Exists(xplanePath))
                throw new DirectoryNotFoundException($"X-Plane folder does not exist: {xplanePath}");

            App.Logger?.LogVerbose("XPlanePluginInstaller", "XPLINST-001", $"Installing plugin to: {xplanePath}");

            // Target: <X-Plane>\Resources\plugins\HangarControl Xplane\
            var pluginsDir = Path.Combine(xplanePath, "Resources", "plugins");
            if (!Directory.Exists(pluginsDir))
                throw new DirectoryNotFoundException("X-Plane Resources\\plugins folder not found. Make sure you selected the X-Plane 12 root folder.");

            var targetPkg = Path.Combine(pluginsDir, PackageName);
            var targetXpl = Path.Combine(targetPkg, PluginRelPath);

            // Source: <AppDir>\Assets\HangarControl Xplane
            var appDir = AppContext.BaseDirectory;
            // The candidates are tried in order: next to the executable, then three and then four
            // levels up the directory tree.
            var sourceCandidates = new[]
            {
                Path.Combine(appDir, "Assets", PackageName),
                Path.GetFullPath(Path.Combine(appDir, "..", "..", "..", "Assets", PackageName)),
                Path.GetFullPath(Path.Combine(appDir, "..", "..", "..", "..", "Assets", PackageName)),
            };

            var sourceDir = sourceCandidates.FirstOrDefault(Directory.Exists);
            if (sourceDir == null)
            {
                // If source is missing but target already has the plugin, there is nothing to do
                if (File.Exists(targetXpl))
                    return;
                throw new DirectoryNotFoundException("X-Plane plugin assets not found in output.");
            }

            // Existing target files are overwritten and extra ones are left in place, so rerunning
            // this updates an install.
            CopyTree(sourceDir, targetPkg);
            App.Logger?.LogVerbose("XPlanePluginInstaller", "XPLINST-004", $"X-Plane plugin installed successfully to {targetPkg}");

            // This runs only after a copy; the early return for an already installed plugin skips
            // it.
            XPlaneService.SuppressMouseDialogue();
            App.Logger?.LogVerbose("XPlanePluginInstaller", "XPLINST-005", "X-Plane preferences updated to suppress yoke prompts");
        }

        private static void CopyTree(string src, string dst)
        {
            Directory.CreateDirectory(dst);

            // Creating each subfolder first keeps empty source folders, which the file loop alone
            // would never create.
            foreach (var dir in Directory.EnumerateDirectories(src, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(src, dir);
                Directory.CreateDirectory(Path.Combine(dst, rel));
            }

            foreach (var file in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(src, file);
                var outPath = Path.Combine(dst, rel);
                var outDir = Path.GetDirectoryName(outPath);
                if (!string.IsNullOrEmpty(outDir))
                    Directory.CreateDirectory(outDir);

                // A file that cannot be overwritten makes File.Copy throw, leaving the files
                // copied before it in place.
                File.Copy(file, outPath, true);
            }
        }
    }
}
