/*
 * Copies every embedded JSON resource under the HangarControl.Data.DCS. prefix into the per-user
 * AircraftLibrary folder, overwriting existing copies on each run. A manifest file records which
 * names were deployed last time. On the next run, a library file is deleted only when that
 * manifest lists it and the current build no longer embeds it, so files the user added are left
 * alone. The new set of names then replaces the manifest. Failures are logged and swallowed, so
 * deployment never throws to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace HangarControl.Services.DCS
{
    /// <summary>
    /// Deploys the bundled per-aircraft button/switch definitions to the user's AircraftLibrary folder.
    /// </summary>
    public static class DcsAircraftLibraryDeployer
    {
        private static readonly string LibraryFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "HangarControl", "DCS", "AircraftLibrary");

        private static readonly string ManifestPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "HangarControl", "DCS", "deployed-aircraft.manifest");

        /// <summary>
        /// Stripped from each resource name to get the target file name, e.g.
        /// HangarControl.Data.DCS.Sample.json becomes Sample.json.
        /// </summary>
        private const string ResourcePrefix = "HangarControl.Data.DCS.";

        public static void EnsureDeployed()
        {
            try
            {
                Directory.CreateDirectory(LibraryFolder);

                var assembly = Assembly.GetExecutingAssembly();
                // The prefix and the .json suffix are matched case-insensitively; other embedded
                // resources are ignored.
                var jsonResources = assembly.GetManifestResourceNames()
                    .Where(n => n.StartsWith(ResourcePrefix, StringComparison.OrdinalIgnoreCase)
                             && n.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                Diagnostics.Services.HcLog.Trace(nameof(DcsAircraftLibraryDeployer), $"[DcsAircraftLib] Deploying {jsonResources.Count} embedded aircraft definitions");

                var deployedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var resourceName in jsonResources)
                {
                    var fileName = resourceName[ResourcePrefix.Length..];
                    // The name is recorded before the write is attempted. A resource that fails to
                    // deploy therefore still counts as current, so its old copy is not deleted and
                    // it stays in the manifest.
                    deployedFiles.Add(fileName);
                    DeployResource(assembly, resourceName);
                }

                var priorManifest = ReadManifest();
                // An empty or missing manifest, as on a first run, means no deletions, since there
                // is no record of which files were deployed before.
                if (priorManifest.Count > 0)
                {
                    // Only top-level *.json files are checked; subfolders are not searched.
                    foreach (var target in Directory.GetFiles(LibraryFolder, "*.json"))
                    {
                        var name = Path.GetFileName(target);
                        if (deployedFiles.Contains(name)) {
                            continue;
                        }

                        // Files the manifest never listed are treated as the user's own and are
                        // kept.
                        if (!priorManifest.Contains(name)) {
                            continue;
                        }

                        // A failed delete is logged and the loop continues with the next file.
                        try { File.Delete(target); }
                        catch (Exception ex)
                        {
                            Diagnostics.Services.HcLog.Trace(nameof(DcsAircraftLibraryDeployer), $"[DcsAircraftLib] Failed to delete orphan {name}: {ex.Message}");
                        }
                    }
                }

                // Written even if some resources failed, so the manifest names the full embedded
                // set of this run.
                WriteManifest(deployedFiles);

                Diagnostics.Services.HcLog.Trace(nameof(DcsAircraftLibraryDeployer), $"[DcsAircraftLib] Deployment complete — {jsonResources.Count} files written");
            }
            catch (Exception ex)
            {
                Diagnostics.Services.HcLog.Trace(nameof(DcsAircraftLibraryDeployer), $"[DcsAircraftLib] Deployment failed: {ex.Message}");
                App.Logger?.LogWarning("DcsAircraftLib", "DCS-LIB-DEPLOY-001",
                    $"Aircraft library deployment failed: {ex.Message}");
            }
        }

        private static void DeployResource(Assembly assembly, string resourceName)
        {
            try
            {
                var fileName = resourceName[ResourcePrefix.Length..];
                var targetPath = Path.Combine(LibraryFolder, fileName);

                // A null stream is logged and the resource skipped, leaving any existing file in
                // place.
                using var stream = assembly.GetManifestResourceStream(resourceName);
                if (stream == null)
                {
                    Diagnostics.Services.HcLog.Trace(nameof(DcsAircraftLibraryDeployer), $"[DcsAircraftLib] Failed to read resource: {resourceName}");
                    return;
                }

                using var reader = new StreamReader(stream);
                // The file is written whole, replacing any file of the same name, including one
                // the user edited.
                File.WriteAllText(targetPath, reader.ReadToEnd());
                Diagnostics.Services.HcLog.Trace(nameof(DcsAircraftLibraryDeployer), $"[DcsAircraftLib] Deployed: {fileName}");
            }
            catch (Exception ex)
            {
                Diagnostics.Services.HcLog.Trace(nameof(DcsAircraftLibraryDeployer), $"[DcsAircraftLib] Failed to deploy {resourceName}: {ex.Message}");
            }
        }

        private static HashSet<string> ReadManifest()
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(ManifestPath)) {
                    return result;
                }

                foreach (var line in File.ReadAllLines(ManifestPath))
                {
                    var t = line.Trim();
                    // Blank lines are skipped and names trimmed; an unreadable manifest returns an
                    // empty set, which turns off orphan deletion for this run.
                    if (t.Length > 0) {
                        result.Add(t);
                    }
                }
            }
            catch (Exception ex)
            {
                Diagnostics.Services.HcLog.Trace(nameof(DcsAircraftLibraryDeployer), $"[DcsAircraftLib] Manifest read failed: {ex.Message}");
            }
            return result;
        }

        private static void WriteManifest(IEnumerable<string> fileNames)
        {
            try
            {
                // One file name per line, sorted case-insensitively.
                var text = string.Join(Environment.NewLine, fileNames.OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
                AtomicFile.WriteAllText(ManifestPath, text);
            }
            catch (Exception ex)
            {
                Diagnostics.Services.HcLog.Trace(nameof(DcsAircraftLibraryDeployer), $"[DcsAircraftLib] Manifest write failed: {ex.Message}");
            }
        }
    }
}
