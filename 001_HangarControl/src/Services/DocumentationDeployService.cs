using System;
using System.IO;
using System.Linq;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Services
{
    /// <summary>
    /// Deploys HangarControl documentation to user-writable storage.
    /// Copies from the app folder to the documentation root in user storage.
    /// </summary>
    public static class DocumentationDeployService
    {
        private const string DOC_SUBFOLDER = "Documentation";

        /// <summary>
        /// Deploys documentation files from app folder to user storage.
        /// Safe to call multiple times - only updates if files are newer.
        /// </summary>
        public static void DeployDocumentation()
        {
            // Any exception, from any file, ends the whole deploy: files after it are skipped and
            // only the warning is logged.
            try
            {
                // Source: app folder
                var sourcePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DOC_SUBFOLDER);

                // Target: documentation root in user storage
                var targetPath = StoragePaths.DocumentationRootPath();

                // Only builds that ship a Documentation folder next to the executable have
                // anything to deploy.
                if (!Directory.Exists(sourcePath))
                {
                    HcLog.Trace("DocumentationDeployService", $"[DocumentationDeploy] No documentation folder found at: {sourcePath}");
                    return;
                }

                // Get all documentation files
                var files = Directory.GetFiles(sourcePath, "*.*", SearchOption.AllDirectories)
                    .Where(f => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ||
                               f.EndsWith(".html", StringComparison.OrdinalIgnoreCase) ||
                               f.EndsWith(".htm", StringComparison.OrdinalIgnoreCase) ||
                               f.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
                    .ToArray();

                if (files.Length == 0)
                {
                    HcLog.Trace("DocumentationDeployService", "[DocumentationDeploy] No documentation files found in documentation folder");
                    return;
                }

                int deployed = 0;
                int skipped = 0;

                foreach (var sourceFile in files)
                {
                    // Keeping the path relative to the source root recreates the same subfolder
                    // layout under the target.
                    var relativePath = Path.GetRelativePath(sourcePath, sourceFile);
                    var targetFile = Path.Combine(targetPath, relativePath);
                    var targetDir = Path.GetDirectoryName(targetFile);

                    // Ensure target directory exists
                    if (!string.IsNullOrEmpty(targetDir))
                    {
                        Directory.CreateDirectory(targetDir);
                    }

                    // Check if we need to update (file doesn't exist or source is newer)
                    bool shouldCopy = !File.Exists(targetFile);
                    if (!shouldCopy)
                    {
                        // UTC times keep a time-zone or daylight-saving change from making
                        // unchanged files look newer.
                        var sourceTime = File.GetLastWriteTimeUtc(sourceFile);
                        var targetTime = File.GetLastWriteTimeUtc(targetFile);
                        // Equal times count as up to date; only a strictly newer source is copied.
                        shouldCopy = sourceTime > targetTime;
                    }

                    if (shouldCopy)
                    {
                        // A Windows file copy carries over the source's last-write time, so the
                        // next run finds the times equal and skips the file.
                        FileOps.CopyOverwrite(sourceFile, targetFile);
                        deployed++;
                        HcLog.Trace("DocumentationDeployService", $"[DocumentationDeploy] Deployed: {relativePath}");
                    }
                    else
                    {
                        skipped++;
                    }
                }

                HcLog.Trace("DocumentationDeployService", $"[DocumentationDeploy] Complete - Deployed: {deployed}, Skipped: {skipped}, Total: {files.Length}");
                App.Logger?.LogVerbose("Core", "DOC-001",
                    $"Documentation deployment complete: {deployed} deployed, {skipped} up-to-date");
            }
            catch (Exception ex)
            {
                HcLog.Trace("DocumentationDeployService", $"[DocumentationDeploy] ERROR: {ex.Message}");
                App.Logger?.LogWarning("Core", "DOC-E001", "Failed to deploy documentation", ex);
                // Don't crash the app - documentation deployment is non-critical
            }
        }
    }
}
