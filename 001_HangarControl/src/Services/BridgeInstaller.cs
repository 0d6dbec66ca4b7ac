/*
 * Deploys a WASM bridge package from the app's Assets folder into a flight simulator's Community
 * folder, keeps it current and reports its state to the log. InstallOrUpdate is the one write
 * path. It finds the source, copies the tree, rebuilds layout.json from the copied .wasm and
 * writes a .hcver stamp holding the app version. For the 2024 package it then removes the legacy
 * hc-bridge and any copy in the twin Community folder. AutoUpdateInstalled and ProvisionOnFirstRun
 * read the saved paths from SettingsCache and reach InstallOrUpdate through wrappers that log and
 * swallow errors. ForeignPackageEntries decides whether a removal deletes a whole package folder
 * or only HangarControl's own files.
 */
using System.IO;
using System.Text.Json;
using HangarControl.Diagnostics.Models;

namespace HangarControl.Services;

/// <summary>
/// Holds no fields. All state lives on disk in the Community folders and in the paths that
/// SettingsCache returns.
/// </summary>
public static class BridgeInstaller
{
    /// <summary>
    /// Picks the package folder through PackageName: MSFS2020 maps to hc-bridge and any other value
    /// maps to hangarcontrol-2024. It also decides whether the 2024-only cleanup in InstallOrUpdate
    /// runs.
    /// </summary>
    public enum SimVersion { MSFS2020, MSFS2024 }

    /// <summary>
    /// Install or update the embedded WASM bridge (asset <c>hc-bridge</c>, or <c>hangarcontrol-2024</c> for MSFS 2024) into the sim&#39;s
    /// Community directory. For MSFS 2024, a legacy hc-bridge and a duplicate copy in the twin Community folder
    /// are removed after copying.
    ///
    /// <para>Source asset location is resolved in order:
    ///   1. AppContext.BaseDirectory\Assets\&lt;package&gt;
    ///   2. AppContext.BaseDirectory\..\..\..\Assets\&lt;package&gt;
    ///   3. AppContext.BaseDirectory\..\..\..\..\Assets\&lt;package&gt;</para>
    ///
    /// <para>Throws on copy failure (caller is expected to surface to the user). Missing source with an
    /// existing install is treated as already up to date and does not throw.</para>
    /// </summary>
    public static void InstallOrUpdate(string communityFolder, SimVersion simVersion)
    {
        // A blank or whitespace-only path is rejected before any disk access. A path that is set
        // but absent gets the separate exception below.
        if (string.IsNullOrWhiteSpace(communityFolder))
            throw new ArgumentException("Community folder path is empty.", nameof(communityFolder));

        if (!Directory.Exists(communityFolder))
            throw new DirectoryNotFoundException($"Community folder does not exist: {communityFolder}");

        // This mapping repeats PackageName. If the two ever differ, IsInstalled and NeedsRefresh
        // will look in a different folder from the one written here.
        string packageName = simVersion == SimVersion.MSFS2020 ? "hc-bridge" : "hangarcontrol-2024";
        App.Logger?.LogVerbose("BridgeInstaller", "BRINST-001",
            $"Installing {packageName} WASM to: {communityFolder} (path length: {communityFolder.Length})");

        string target = Path.Combine(communityFolder, packageName);
        string baseDir = AppContext.BaseDirectory;

        // Same order as FindSourceDir: the Assets folder beside the executable comes first, then
        // the Assets folders three and four directories above it, each normalised by GetFullPath.
        string[] sourceCandidates =
        [
            Path.Combine(baseDir, "Assets", packageName),
            Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "Assets", packageName)),
            Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "Assets", packageName))
        ];

        // The first existing candidate wins, so an Assets folder next to the executable shadows
        // any Assets folder higher up.
        string? source = sourceCandidates.FirstOrDefault(Directory.Exists);
        // A missing source is fatal only when nothing is installed. With a .wasm already present
        // the method returns quietly, and the existing copy stays as it is.
        if (source is null)
        {
            // No source assets: an existing install counts as up to date.
            if (IsInstalled(communityFolder, simVersion))
                return;
            throw new DirectoryNotFoundException(
                "Bridge assets not found in output. Expected one of:\n" + string.Join("\n", sourceCandidates));
        }

        // CopyTree writes the .wasm first, so a failure part-way can leave a new module beside an
        // old layout.json. The catch rebuilds the layout from whatever module is on disk, ignores
        // any error from that, and rethrows the original exception.
        try
        {
            CopyTree(source, target);
        }
        catch
        {
            // Keep layout.json consistent with whatever .wasm is on disk, then rethrow.
            try { RefreshLayoutJson(target); } catch { /* ignore */ }
            throw;
        }

        // layout.json is rebuilt from the deployed module's real size and write time instead of
        // trusting the copied file. The stamp is written only after the copy and the refresh both
        // succeed. If either throws, no new stamp is written, and NeedsRefresh sees a version
        // mismatch on the next pass.
        RefreshLayoutJson(target);
        WriteVersionStamp(target);

        // This runs only for the 2024 package, after its own copy has succeeded, so the folder
        // holds the new bridge before any other copy is removed.
        if (simVersion == SimVersion.MSFS2024)
        {
            // Legacy cleanup: older installers wrote "hc-bridge" into the 2024 Community folder.
            // Remove it unless this folder is also the saved MSFS 2020 Community path.
            string? saved2020 = null;
            // A failure here leaves saved2020 null. A blank saved path makes the condition below
            // true, so the legacy removal goes ahead.
            try { saved2020 = HangarControl.Services.Caching.SettingsCache.Instance.GetSimPaths().Msfs2020Community; }
            catch { /* paths not stored — be conservative */ }
            // Example: with communityFolder "D:\Sim\Community" and a saved 2020 path of
            // "D:\Sim\Community\", SamePath trims the trailing separator and reports a match.
            // hc-bridge is then treated as the 2020 bridge and kept.
            if (string.IsNullOrWhiteSpace(saved2020) || !SamePath(communityFolder, saved2020))
                RemoveLegacyBridge(communityFolder, "hc-bridge");
            // This runs whether or not a legacy package was found. It acts only when the folder is
            // named Community or Community2024.
            RemoveSibling2024Copy(communityFolder);
        }
    }

    /// <summary>When this folder is named Community or Community2024, remove HangarControl's 2024 bridge from the
    /// twin folder next to it so only one copy remains.</summary>
    private static void RemoveSibling2024Copy(string communityFolder)
    {
        // The whole body sits in one try. A failure is logged as a warning and never reaches the
        // caller, so a successful install is not reported as failed.
        try
        {
            if (string.IsNullOrWhiteSpace(communityFolder)) return;
            // Trailing separators are trimmed so that GetFileName returns the leaf. Example:
            // "D:\Packages\Community\" gives the leaf "Community", the twin leaf "Community2024"
            // and the parent "D:\Packages".
            string trimmed = communityFolder.TrimEnd('\\', '/');
            string leaf = Path.GetFileName(trimmed);
            string? twinLeaf;
            if (string.Equals(leaf, "Community", StringComparison.OrdinalIgnoreCase))
                twinLeaf = "Community2024";
            else if (string.Equals(leaf, "Community2024", StringComparison.OrdinalIgnoreCase))
                twinLeaf = "Community";
            else
                return;
            // The twin copy is removed only when this folder really holds the 2024 bridge, so the
            // simulator keeps at least one copy.
            if (!IsInstalled(communityFolder, SimVersion.MSFS2024)) return;

            string? parent = Path.GetDirectoryName(trimmed);
            if (string.IsNullOrEmpty(parent)) return;
            string twinPath = Path.Combine(parent, twinLeaf!);
            // This guards against the twin path resolving to this same folder. Without it, the
            // bridge just confirmed as installed would delete itself.
            if (SamePath(twinPath, communityFolder)) return;
            if (!IsInstalled(twinPath, SimVersion.MSFS2024)) return;

            // ForeignPackageEntries is called on twinPath, so it inspects the hangarcontrol-2024
            // folder inside the twin folder, which is the one about to be removed.
            string stray = Path.Combine(twinPath, PackageName(SimVersion.MSFS2024));
            // A foreign mod at the same package id must never be deleted wholesale - remove the files
            // HangarControl put there and leave the other mod in place.
            if (ForeignPackageEntries(twinPath, SimVersion.MSFS2024).Count > 0)
            {
                // Only these four files are deleted. Any other file, including another .wasm under
                // modules, stays in place.
                foreach (string ours in new[]
                {
                    Path.Combine(stray, "manifest.json"),
                    Path.Combine(stray, "layout.json"),
                    Path.Combine(stray, ".hcver"),
                    Path.Combine(stray, "modules", "HangarControlWasm2024.wasm"),
                })
                {
                    // The read-only flag is cleared because File.Delete refuses read-only files.
                    // Each file has its own try, so one failure does not stop the others.
                    try { if (File.Exists(ours)) { FileOps.ClearReadOnly(ours); File.Delete(ours); } } catch { /* best-effort */ }
                }
                try
                {
                    string modDir = Path.Combine(stray, "modules");
                    // Folders are removed bottom-up and only when empty. modules goes first so the
                    // package root can become empty. A single foreign entry keeps the root.
                    if (Directory.Exists(modDir) && !Directory.EnumerateFileSystemEntries(modDir).Any())
                        Directory.Delete(modDir);
                    if (Directory.Exists(stray) && !Directory.EnumerateFileSystemEntries(stray).Any())
                        Directory.Delete(stray);
                }
                catch { /* best effort */ }

                App.Logger?.LogInfo("BridgeInstaller", "BRINST-DUP-KEPT",
                    $"Removed HangarControl's files from the duplicate 2024 bridge in {twinPath} and left the other " +
                    "mod inside it");
                return;
            }
            // With no foreign entries, the whole package folder in the twin is deleted.
            FileOps.SafeDeleteDirectory(stray);
            App.Logger?.LogInfo("BridgeInstaller", "BRINST-DUP-OK",
                $"Removed duplicate 2024 bridge from {twinPath}; the one in {communityFolder} is the one MSFS 2024 should load");
        }
        catch (Exception ex)
        {
            App.Logger?.LogWarning("BridgeInstaller", "BRINST-DUP-ERR",
                $"Could not remove a duplicate 2024 bridge next to {communityFolder}: {ex.Message}");
        }
    }

    /// <summary>
    /// Refreshes every already-installed bridge copy (migrating a legacy 2024 hc-bridge first) and removes a
    /// duplicate 2024 copy. Returns the number of installs that were updated.
    /// </summary>
    public static int AutoUpdateInstalled()
    {
        // The count adds one per folder that migration or auto-update touched. It stays 0 if the
        // settings read throws.
        int refreshed = 0;
        try
        {
            var paths = HangarControl.Services.Caching.SettingsCache.Instance.GetSimPaths();
            // Migration is skipped when both sims share one folder, because an hc-bridge there is
            // the 2020 bridge. SamePath returns false when either path is blank, so a blank 2020
            // path still allows migration.
            if (!SamePath(paths.Msfs2024Community, paths.Msfs2020Community))
                refreshed += TryMigrateLegacy2024(paths.Msfs2024Community);
            // Migration runs first. A 2024 folder holding only the legacy package is not yet
            // IsInstalled for MSFS2024, so TryAutoUpdateOne alone would skip it.
            refreshed += TryAutoUpdateOne(paths.Msfs2020Community, SimVersion.MSFS2020);
            refreshed += TryAutoUpdateOne(paths.Msfs2024Community, SimVersion.MSFS2024);
            // This runs on every pass, even when nothing was refreshed. It catches a twin copy
            // left behind by a folder change.
            RemoveSibling2024Copy(paths.Msfs2024Community);
        }
        catch (Exception ex)
        {
            App.Logger?.LogWarning("BridgeInstaller", "BRINST-AUTO-ERR", $"WASM auto-update pass failed: {ex.Message}");
        }
        return refreshed;
    }

    /// <summary>
    /// First-run unattended bridge deploy. Only runs when the app has no saved Community path for
    /// a simulator (fresh install): once the folders are configured, this is a no-op.
    /// </summary>
    public static void ProvisionOnFirstRun()
    {
        try
        {
            var paths = HangarControl.Services.Caching.SettingsCache.Instance.GetSimPaths();
            if (paths == null)
                return;

            // A null path is treated like a blank one, which means never configured.
            string c2020 = paths.Msfs2020Community ?? "";
            string c2024 = paths.Msfs2024Community ?? "";
            // Only a blank means "never configured"; a non-blank path that we currently fail to detect
            // could still be valid, and provisioning a different path here would deploy a bridge into the wrong folder.
            bool need2020 = string.IsNullOrWhiteSpace(c2020);
            bool need2024 = string.IsNullOrWhiteSpace(c2024);
            if (!need2020 && !need2024)
                return;

            string found2020 = "";
            string found2024 = "";
            // Each detector runs in its own try. A throwing or non-existent 2020 result leaves
            // found2020 empty and does not stop the 2024 detection.
            if (need2020)
            {
                try
                {
                    string? p = MsfsPathDetector.DetectMsfs2020Community();
                    if (!string.IsNullOrWhiteSpace(p) && Directory.Exists(p))
                        found2020 = p;
                }
                catch { /* best effort */ }
            }
            if (need2024)
            {
                try
                {
                    string? p = MsfsPathDetector.DetectMsfs2024Community();
                    if (!string.IsNullOrWhiteSpace(p) && Directory.Exists(p))
                        found2024 = p;
                }
                catch { /* best effort */ }
            }

            // If neither sim was detected, nothing is installed and no settings are written.
            if (found2020.Length == 0 && found2024.Length == 0)
                return;

            if (found2020.Length > 0)
                TryFirstRunInstall(found2020, SimVersion.MSFS2020);
            // SamePath returns false when found2020 is empty, so the shared-folder skip only
            // happens when both detectors returned the same existing folder.
            if (found2024.Length > 0)
            {
                // 2020 and 2024 detectors can return the same folder; never overwrite an existing 2020 bridge with 2024.
                if (SamePath(found2020, found2024))
                {
                    App.Logger?.LogWarning("BridgeInstaller", "BRINST-PROV-SHARED",
                        "2020 and 2024 resolve to the same Community folder ('" + found2024 + "'). Skipping the automatic 2024 deploy so an existing 2020 bridge is not removed. Saving from Settings still deploys it.");
                }
                else
                    TryFirstRunInstall(found2024, SimVersion.MSFS2024);
            }

            // The detected paths are recorded here whether or not the deploys above succeeded or
            // were skipped. Only blank saved paths are filled in.
            PersistProvisionedPaths(found2020, found2024);
        }
        catch (Exception ex)
        {
            App.Logger?.LogWarning("BridgeInstaller", "BRINST-PROV-ERR", $"First-run provisioning skipped: {ex.Message}");
        }
    }

    /// <summary>Write provisioned paths on the UI thread when a dispatcher is available.</summary>
    private static void PersistProvisionedPaths(string found2020, string found2024)
    {
        // The saved paths are read again at write time and only blanks are filled. Example: saved
        // 2020 "" with found2020 "D:\C" becomes "D:\C", while a saved 2024 "E:\C24" stays even if
        // found2024 differs. This keeps a path saved meanwhile from Settings.
        void Write()
        {
            try
            {
                var current = HangarControl.Services.Caching.SettingsCache.Instance.GetSimPaths();
                if (current == null)
                    return;
                string c2020 = current.Msfs2020Community ?? "";
                string c2024 = current.Msfs2024Community ?? "";
                string new2020 = string.IsNullOrWhiteSpace(c2020) && found2020.Length > 0 ? found2020 : c2020;
                string new2024 = string.IsNullOrWhiteSpace(c2024) && found2024.Length > 0 ? found2024 : c2024;
                // If the compare finds neither value changed, the save is skipped.
                if (string.Equals(new2020, c2020, StringComparison.Ordinal)
                    && string.Equals(new2024, c2024, StringComparison.Ordinal))
                {
                    return;
                }
                // The X-Plane and DCS paths are passed back unchanged, since SaveSimPaths takes
                // all four at once.
                HangarControl.Services.Caching.SettingsCache.Instance.SaveSimPaths(
                    new2020, new2024, current.XPlane12Path ?? "", current.DcsSavedGamesPath ?? "");
                App.Logger?.LogVerbose("BridgeInstaller", "BRINST-PROV-OK",
                    $"First-run sim paths recorded: 2020='{new2020}' 2024='{new2024}'");
            }
            catch (Exception ex)
            {
                App.Logger?.LogWarning("BridgeInstaller", "BRINST-PROV-SAVE-ERR", $"Could not record first-run sim paths: {ex.Message}");
            }
        }

        try
        {
            // With no WPF application, or with its dispatcher shutting down, the write runs
            // directly on the calling thread.
            var disp = System.Windows.Application.Current?.Dispatcher;
            if (disp == null || disp.HasShutdownStarted || disp.HasShutdownFinished)
            {
                Write();
                return;
            }
            // On the UI thread the write runs synchronously. Otherwise InvokeAsync queues it at
            // Background priority and returns without waiting, so the settings may be saved after
            // this method has returned.
            if (disp.CheckAccess())
                Write();
            else
                disp.InvokeAsync(Write, System.Windows.Threading.DispatcherPriority.Background);
        }
        catch
        {
            // Any exception from the dispatcher calls falls back to a direct write on the current
            // thread.
            Write();
        }
    }

    /// <summary>
    /// Every check returns quietly, and any exception is logged as a warning. First-run
    /// provisioning never throws to its caller.
    /// </summary>
    private static void TryFirstRunInstall(string communityFolder, SimVersion simVersion)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(communityFolder))
                return;
            if (!Directory.Exists(communityFolder))
                return;
            // An existing bridge is left untouched here. Refreshing a stale copy is
            // AutoUpdateInstalled's job.
            if (IsInstalled(communityFolder, simVersion))
                return;
            // An unattended deploy must never write a bridge package into a folder MSFS does not read.
            // Nothing is lost - the next launch retries.
            if (!MsfsPathDetector.LooksLikePackagesFolder(communityFolder))
            {
                // LooksLikePackagesFolder decides this. Per the warning text, a folder without an
                // Official or StreamedPackages sibling is skipped.
                App.Logger?.LogWarning("BridgeInstaller", "BRINST-PROV-SUSPECT",
                    $"Skipping unattended {simVersion} deploy: '{communityFolder}' has no Official " +
                    "or StreamedPackages sibling, so it is probably not the folder MSFS reads.");
                return;
            }
            // This may still throw, for example when no source assets exist and nothing is
            // installed. The catch below turns that into a warning.
            InstallOrUpdate(communityFolder, simVersion);
            App.Logger?.LogVerbose("BridgeInstaller", "BRINST-PROV-INSTALL",
                $"Deployed {simVersion} bridge on first run to {communityFolder}");
        }
        catch (Exception ex)
        {
            App.Logger?.LogWarning("BridgeInstaller", "BRINST-PROV-INST-ERR",
                $"First-run bridge deploy skipped for {simVersion}: {ex.Message}");
        }
    }

    /// <summary>One Community folder's auto-update worker (no-op when not installed or already current).</summary>
    private static int TryAutoUpdateOne(string communityFolder, SimVersion simVersion)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(communityFolder)) return 0;
            if (!Directory.Exists(communityFolder)) return 0;
            if (!IsInstalled(communityFolder, simVersion)) return 0;
            // NeedsRefresh is the only staleness test. A matching module and stamp make the pass a
            // no-op for this folder.
            if (!NeedsRefresh(communityFolder, simVersion)) return 0;
            InstallOrUpdate(communityFolder, simVersion);
            App.Logger?.LogVerbose("BridgeInstaller", "BRINST-AUTO-OK",
                $"Auto-updated WASM bridge for {simVersion} at {communityFolder}");
            return 1;
        }
        catch (Exception ex)
        {
            App.Logger?.LogWarning("BridgeInstaller", "BRINST-AUTO-ONE",
                $"Auto-update skipped for {simVersion}: {ex.Message}");
            return 0;
        }
    }

    /// <summary>
    /// Migrate a 2024 Community folder that still carries the legacy `hc-bridge` package to hangarcontrol-2024.
    /// Runs before the regular auto-update.
    /// </summary>
    private static int TryMigrateLegacy2024(string communityFolder)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(communityFolder)) return 0;
            if (!Directory.Exists(communityFolder)) return 0;
            // The legacy install is recognised only by the exact file
            // hc-bridge/modules/hc-bridge.wasm, not by the folder alone.
            string legacyWasm = Path.Combine(communityFolder, "hc-bridge", "modules", "hc-bridge.wasm");
            if (!File.Exists(legacyWasm)) return 0;

            // InstallOrUpdate copies hangarcontrol-2024 and removes hc-bridge unless this folder is the saved 2020 path.
            InstallOrUpdate(communityFolder, SimVersion.MSFS2024);
            App.Logger?.LogVerbose("BridgeInstaller", "BRINST-MIGRATE-OK",
                $"Migrated legacy 2024 bridge to hangarcontrol-2024 at {communityFolder}");
            // Counts as one update, even though the removal of hc-bridge inside InstallOrUpdate is
            // best-effort and only logged.
            return 1;
        }
        catch (Exception ex)
        {
            App.Logger?.LogWarning("BridgeInstaller", "BRINST-MIGRATE-ERR",
                $"Legacy 2024 bridge migration skipped: {ex.Message}");
            return 0;
        }
    }

    /// <summary>
    /// Removes a legacy bridge package from the Community folder. When a foreign mod shares the package
    /// folder, only HangarControl's own files are deleted.
    /// </summary>
    private static void RemoveLegacyBridge(string communityFolder, string legacyPackageName)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(communityFolder)) return;
            string legacyPath = Path.Combine(communityFolder, legacyPackageName);
            string legacyWasm = Path.Combine(legacyPath, "modules", legacyPackageName + ".wasm");
            // Without the legacy module file this does nothing, even if a folder with that name
            // exists.
            if (!File.Exists(legacyWasm)) return;

            // A foreign mod that reuses our legacy package name must not lose its whole package.
            if (ForeignPackageEntries(communityFolder, SimVersion.MSFS2020).Count > 0)
            {
                foreach (string ours in new[]
                {
                    Path.Combine(legacyPath, "manifest.json"),
                    Path.Combine(legacyPath, "layout.json"),
                    Path.Combine(legacyPath, ".hcver"),
                    legacyWasm,
                })
                {
                    // The read-only flag is cleared before each delete. Failures on single files
                    // are ignored so the rest still go.
                    try { if (File.Exists(ours)) { FileOps.ClearReadOnly(ours); File.Delete(ours); } } catch { /* best-effort */ }
                }
                try
                {
                    string modDir = Path.Combine(legacyPath, "modules");
                    // The empty-only removals run bottom-up, so an emptied modules folder lets the
                    // package root be removed too.
                    if (Directory.Exists(modDir) && !Directory.EnumerateFileSystemEntries(modDir).Any())
                        Directory.Delete(modDir);
                    if (Directory.Exists(legacyPath) && !Directory.EnumerateFileSystemEntries(legacyPath).Any())
                        Directory.Delete(legacyPath);
                }
                catch { /* best effort */ }

                App.Logger?.LogInfo("BridgeInstaller", "BRINST-LEGACY-KEPT",
                    $"Removed HangarControl's own files from the legacy '{legacyPackageName}' bridge in {communityFolder} and left the other mod inside it");
                return;
            }

            // With no foreign entries, the whole legacy package folder is deleted.
            FileOps.SafeDeleteDirectory(legacyPath);
            App.Logger?.LogVerbose("BridgeInstaller", "BRINST-LEGACY-OK",
                $"Removed legacy '{legacyPackageName}' bridge from {communityFolder}");
        }
        catch (Exception ex)
        {
            App.Logger?.LogWarning("BridgeInstaller", "BRINST-LEGACY-ERR",
                $"Failed to remove legacy bridge '{legacyPackageName}': {ex.Message}");
        }
    }

    /// <summary>
    /// Two blank paths never count as the same folder. This is what lets callers pass unset
    /// settings safely.
    /// </summary>
    private static bool SamePath(string a, string b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        try
        {
            // GetFullPath resolves relative segments such as "..". Trailing separators are trimmed
            // and the compare ignores case, so "d:\x\" matches "D:\X". Invalid path characters
            // make GetFullPath throw, which yields false.
            string fa = Path.GetFullPath(a).TrimEnd('\\', '/');
            string fb = Path.GetFullPath(b).TrimEnd('\\', '/');
            return string.Equals(fa, fb, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    public static bool IsInstalled(string communityFolder, SimVersion simVersion)
    {
        if (string.IsNullOrWhiteSpace(communityFolder)) return false;
        string packageName = PackageName(simVersion);
        string modulesDir = Path.Combine(communityFolder, packageName, "modules");
        // Installed means at least one .wasm directly in modules. manifest.json and layout.json
        // are not required here; IsMissingPackageFiles checks those.
        return Directory.Exists(modulesDir) && Directory.EnumerateFiles(modulesDir, "*.wasm").Any();
    }

    public static bool NeedsRefresh(string communityFolder, SimVersion simVersion)
    {
        string packageName = PackageName(simVersion);
        string modulesDir = Path.Combine(communityFolder, packageName, "modules");
        // No module means nothing to refresh. A fresh install is never triggered from here.
        if (!Directory.Exists(modulesDir)) return false;
        string? installed = Directory.EnumerateFiles(modulesDir, "*.wasm").FirstOrDefault();
        if (installed is null) return false;
        // A missing manifest or layout forces a refresh even before the source is checked, so a
        // damaged package is repaired whenever assets exist.
        if (IsMissingPackageFiles(communityFolder, simVersion)) return true;

        // Without source assets nothing can be compared, so the install is treated as current.
        string? sourceDir = FindSourceDir(packageName);
        if (sourceDir is null) return false;
        string sourceModules = Path.Combine(sourceDir, "modules");
        if (!Directory.Exists(sourceModules)) return false;
        // Only the first .wasm found on each side is compared, which assumes one module per
        // package.
        string? source = Directory.EnumerateFiles(sourceModules, "*.wasm").FirstOrDefault();
        if (source is null) return false;

        var sourceInfo = new FileInfo(source);
        var installedInfo = new FileInfo(installed);
        // A size or UTC write-time difference marks the copy as stale. Both must match exactly to
        // get past this check.
        if (sourceInfo.Length != installedInfo.Length || sourceInfo.LastWriteTimeUtc != installedInfo.LastWriteTimeUtc)
            return true;

        // App version changed (e.g. layout.json/manifest fixes) but wasm is identical size/time?
        string stamp = Path.Combine(communityFolder, packageName, ".hcver");
        string installedVer = "";
        try { if (File.Exists(stamp)) installedVer = (File.ReadAllText(stamp) ?? "").Trim(); } catch { /* ignore */ }
        // Example: equal module size and time, stamp "1.2.0", current "1.3.0" gives true. A
        // missing stamp reads as "", which matches only when the current version is also "".
        return !string.Equals(installedVer, CurrentAppVersion(), StringComparison.Ordinal);
    }

    /// <summary>Community package exists but manifest or layout is missing.</summary>
    public static bool IsMissingPackageFiles(string communityFolder, SimVersion simVersion)
    {
        try
        {
            // Returns false when the bridge is not installed, so only a package with a module can
            // count as damaged. Any exception also gives false.
            if (!IsInstalled(communityFolder, simVersion)) return false;
            string packageName = PackageName(simVersion);
            string packageRoot = Path.Combine(communityFolder, packageName);
            return !File.Exists(Path.Combine(packageRoot, "manifest.json"))
                || !File.Exists(Path.Combine(packageRoot, "layout.json"));
        }
        catch { return false; }
    }

    /// <summary>
    /// Entries inside HangarControl's own package folder that are not part of our bridge - a README the
    /// other mod ships, its own subfolder, and so on. Their presence means any deletion must be file-level,
    /// never a whole-folder delete.
    /// Empty list = the folder is purely ours (or absent), the common case.
    /// </summary>
    public static IReadOnlyList<string> ForeignPackageEntries(string communityFolder, SimVersion simVersion)
    {
        var foreign = new List<string>();
        try
        {
            if (string.IsNullOrWhiteSpace(communityFolder)) return foreign;
            string packageName = PackageName(simVersion);
            string packageRoot = Path.Combine(communityFolder, packageName);
            if (!Directory.Exists(packageRoot)) return foreign;

            // "Ours" is the fixed bridge file set plus every top-level name in the source package.
            // Example: a root holding manifest.json, modules and README.txt reports ["README.txt"]
            // unless the source also has README.txt.
            var ours = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "manifest.json", "layout.json", "modules", ".hcver" };
            string? sourceDir = FindSourceDir(packageName);
            if (sourceDir != null)
            {
                foreach (string sPath in Directory.EnumerateFileSystemEntries(sourceDir))
                    ours.Add(Path.GetFileName(sPath));
            }
            // Only top-level names are compared, ignoring case. Extra files inside modules are not
            // reported.
            foreach (string iPath in Directory.EnumerateFileSystemEntries(packageRoot))
            {
                string name = Path.GetFileName(iPath);
                if (!ours.Contains(name))
                    foreign.Add(name);
            }
        }
        catch { /* best effort - an unreadable folder means no evidence of a foreign mod */ }
        return foreign;
    }

    /// <summary>
    /// The single mapping from sim to package folder name. InstallOrUpdate repeats it inline.
    /// </summary>
    private static string PackageName(SimVersion simVersion) => simVersion == SimVersion.MSFS2020 ? "hc-bridge" : "hangarcontrol-2024";

    /// <summary>
    /// Logs a snapshot of installed WASM bridges and whether a sim process is running, so support logs show
    /// e.g. a bridge deployed after the running sim started (not loaded until the sim is relaunched).
    /// </summary>
    public static void LogInstallState(string reason)
    {
        try
        {
            var paths = HangarControl.Services.Caching.SettingsCache.Instance.GetSimPaths();
            // The start time is read once and shared by both descriptions, so every "after the
            // running sim started" note uses the same reference.
            var simStart = RunningSimStartTime(out bool simRunning);
            var parts = new List<string>
            {
                DescribeInstall("MSFS 2020", paths?.Msfs2020Community, SimVersion.MSFS2020, simStart),
                DescribeInstall("MSFS 2024", paths?.Msfs2024Community, SimVersion.MSFS2024, simStart),
            };
            if (simRunning)
                parts.Add(simStart is { } t ? $"MSFS running since {t:yyyy-MM-dd HH:mm:ss}" : "MSFS running");
            App.Logger?.LogInfo("BridgeInstaller", "BRINST-STATE",
                $"WASM bridge check ({reason}): {string.Join(" | ", parts)}");
        }
        catch (Exception ex)
        {
            App.Logger?.LogWarning("BridgeInstaller", "BRINST-STATE-ERR",
                $"WASM bridge check ({reason}) failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds one log segment and stops at the first missing level: no path, no folder, then no
    /// package folder. Each level reached appends another comma-separated detail.
    /// </summary>
    private static string DescribeInstall(string label, string? communityFolder, SimVersion simVersion, DateTime? simStart)
    {
        if (string.IsNullOrWhiteSpace(communityFolder))
            return $"{label}: no Community folder set";
        var sb = new System.Text.StringBuilder();
        sb.Append($"{label}: Community '{communityFolder}'");
        try
        {
            if (!Directory.Exists(communityFolder))
            {
                sb.Append(" does not exist");
                return sb.ToString();
            }
            sb.Append(MsfsPathDetector.LooksLikePackagesFolder(communityFolder)
                ? " (next to Official)"
                : " (no Official or StreamedPackages folder next to it, so maybe not the folder MSFS reads)");

            string packageName = PackageName(simVersion);
            string packageRoot = Path.Combine(communityFolder, packageName);
            if (!Directory.Exists(packageRoot))
            {
                sb.Append($", {packageName} folder not there");
                return sb.ToString();
            }
            string manifest = Path.Combine(packageRoot, "manifest.json");
            string layout = Path.Combine(packageRoot, "layout.json");
            sb.Append($", {packageName} folder present, manifest.json {(File.Exists(manifest) ? "yes" : "missing")}");
            string? manifestVersion = ReadManifestVersion(manifest);
            if (!string.IsNullOrEmpty(manifestVersion))
                sb.Append($" (package_version {manifestVersion})");
            sb.Append($", layout.json {(File.Exists(layout) ? "yes" : "missing")}");
            string modulesDir = Path.Combine(packageRoot, "modules");
            string? wasm = Directory.Exists(modulesDir) ? Directory.EnumerateFiles(modulesDir, "*.wasm").FirstOrDefault() : null;
            if (wasm != null)
            {
                var info = new FileInfo(wasm);
                sb.Append($", module {Path.GetFileName(wasm)} ({info.Length} bytes)");
            }
            else
            {
                sb.Append(", no .wasm in modules");
            }
            // A non-empty list here means a removal of this package would be file-level only.
            var foreign = ForeignPackageEntries(communityFolder, simVersion);
            if (foreign.Count > 0)
                sb.Append($", not ours inside {packageName}: {string.Join(", ", foreign)}");
            string stampFile = Path.Combine(packageRoot, ".hcver");
            if (File.Exists(stampFile))
            {
                string stamp = "";
                try { stamp = (File.ReadAllText(stampFile) ?? "").Trim(); } catch { /* ignore */ }
                if (stamp.Length > 0) sb.Append($", deployed by HangarControl {stamp}");
            }
            if (File.Exists(layout))
            {
                // Both this and Process.StartTime are local times, so they compare directly.
                // Example: layout written at 14:05 and sim started at 13:50 gives the note that
                // the sim has not loaded this copy.
                DateTime deployed = File.GetLastWriteTime(layout);
                sb.Append($", last deployed {deployed:yyyy-MM-dd HH:mm:ss}");
                if (simStart.HasValue && deployed > simStart.Value)
                    sb.Append(" (after the running sim started, so the sim has not loaded this copy yet)");
            }
        }
        catch (Exception ex)
        {
            sb.Append($", could not be read: {ex.Message}");
        }
        return sb.ToString();
    }

    /// <summary>The installed manifest.json's package_version. Null if unreadable.</summary>
    private static string? ReadManifestVersion(string manifestPath)
    {
        try
        {
            if (!File.Exists(manifestPath)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(manifestPath));
            // Only a string package_version is returned. A numeric value, a missing property or
            // invalid JSON all give null.
            return doc.RootElement.TryGetProperty("package_version", out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() : null;
        }
        catch { return null; }
    }

    /// <summary>Earliest start time among running MSFS 2020 (FlightSimulator) or MSFS 2024 (FlightSimulator2024) processes.</summary>
    private static DateTime? RunningSimStartTime(out bool running)
    {
        // running turns true on any matching process, even when its StartTime throws, for example
        // when access is denied.
        running = false;
        DateTime? earliest = null;
        foreach (string name in new[] { "FlightSimulator", "FlightSimulator2024" })
        {
            System.Diagnostics.Process[] matches;
            try { matches = System.Diagnostics.Process.GetProcessesByName(name); }
            catch { continue; }
            foreach (var match in matches)
            {
                running = true;
                try
                {
                    // The earliest start time across both process names is kept. With several
                    // instances, a copy deployed after the first start is the one flagged.
                    DateTime started = match.StartTime;
                    if (earliest == null || started < earliest.Value) earliest = started;
                }
                catch { /* access denied */ }
                finally { match.Dispose(); }
            }
        }
        return earliest;
    }

    /// <summary>
    /// Same candidate order as InstallOrUpdate. Returns null when none exists, which NeedsRefresh
    /// and ForeignPackageEntries treat as no source.
    /// </summary>
    private static string? FindSourceDir(string packageName)
    {
        string baseDir = AppContext.BaseDirectory;
        string[] sourceCandidates =
        [
            Path.Combine(baseDir, "Assets", packageName),
            Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "Assets", packageName)),
            Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "Assets", packageName))
        ];
        return sourceCandidates.FirstOrDefault(Directory.Exists);
    }

    private static string CurrentAppVersion()
    {
        // A null result or an exception gives "". NeedsRefresh compares this string against the
        // .hcver stamp.
        try { return HangarControl.Services.Updates.UpdateService.GetCurrentVersion() ?? ""; }
        catch { return ""; }
    }

    private static void WriteVersionStamp(string packageRoot)
    {
        // A failed stamp write is ignored. The stamp then reads as old or "", so a later
        // NeedsRefresh will see a mismatch whenever the current version is non-empty.
        try { File.WriteAllText(Path.Combine(packageRoot, ".hcver"), CurrentAppVersion()); }
        catch { /* non-fatal */ }
    }

    /// <summary>
    /// Mirror <paramref name="src"/> into <paramref name="dst"/>: create the directory tree, then copy every file
    /// (overwrite), .wasm first and layout.json last. No purge of unrelated entries under <paramref name="dst"/>.
    /// </summary>
    private static void CopyTree(string src, string dst)
    {
        // Rank 0 is .wasm, 1 is any other file and 2 is layout.json. OrderBy is stable, so files
        // of equal rank keep their enumeration order. Example: manifest.json, layout.json,
        // modules\a.wasm copy as a.wasm, manifest.json, layout.json.
        static int CopyRank(string p)
        {
            if (p.EndsWith(".wasm", StringComparison.OrdinalIgnoreCase))
                return 0;
            if (string.Equals(Path.GetFileName(p), "layout.json", StringComparison.OrdinalIgnoreCase))
                return 2;
            return 1;
        }

        Directory.CreateDirectory(dst);

        // Every source subdirectory is created first, including empty ones, so the file loop never
        // meets a missing folder.
        foreach (string dir in Directory.EnumerateDirectories(src, "*", SearchOption.AllDirectories))
        {
            string rel = Path.GetRelativePath(src, dir);
            Directory.CreateDirectory(Path.Combine(dst, rel));
        }

        // ToList collects the full ordered list before any copy starts.
        var files = Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories)
            .OrderBy(CopyRank)
            .ToList();
        foreach (string file in files)
        {
            string rel = Path.GetRelativePath(src, file);
            string target = Path.Combine(dst, rel);
            // Creating the folder again is harmless, since CreateDirectory does nothing for an
            // existing folder.
            string? ddir = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(ddir))
                Directory.CreateDirectory(ddir);
            FileOps.CopyOverwrite(file, target);
        }
    }

    /// <summary>Rebuild the `content` array in layout.json so size/timestamp match the deployed module.
    /// Called after every copy/install.</summary>
    private static void RefreshLayoutJson(string packageRoot)
    {
        // Only the first .wasm in modules is listed. The content array always holds exactly one
        // entry, and any other package files are left out.
        string modulesDir = Path.Combine(packageRoot, "modules");
        string? wasm = null;
        if (Directory.Exists(modulesDir))
            wasm = Directory.GetFiles(modulesDir, "*.wasm").FirstOrDefault();
        // With no module the existing layout.json is left as it is, and no error is raised.
        if (wasm is null || !File.Exists(wasm)) return;

        string rel = Path.GetRelativePath(packageRoot, wasm);
        long size = new FileInfo(wasm).Length;
        // The date is the UTC write time as a Windows FILETIME value. Example: modules\a.wasm of
        // 1048576 bytes becomes path "modules/a.wasm" and size 1048576, with forward slashes
        // whatever the OS separator.
        long tick = File.GetLastWriteTimeUtc(wasm).ToFileTimeUtc();
        var payload = new
        {
            content = new[] { new { path = rel.Replace('\\', '/'), size = size, date = tick } },
        };
        string json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
        SafeWriteAllText(Path.Combine(packageRoot, "layout.json"), json);
    }

    /// <summary>Atomic replace through a temp file, using the long-path prefix for paths over 200 characters.</summary>
    private static void SafeWriteAllText(string path, string contents)
    {
        // The temp file sits next to the target, so Replace and Move stay on the same volume.
        string target = path;
        string tmp = path + ".tmp";
        // Paths over 200 characters get the \\?\ prefix on the full path, which lifts the classic
        // 260-character Windows limit. The temp path gets the same prefix.
        if (path.Length > 200 && !path.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            string fullPath = Path.GetFullPath(path);
            target = @"\\?\" + fullPath;
            tmp = @"\\?\" + Path.GetFullPath(path + ".tmp");
        }

        // The full content goes to the temp file first, so the target is only ever the old file or
        // the complete new one.
        File.WriteAllText(tmp, contents);
        try
        {
            // Replace is called with no backup file and with metadata errors ignored. Move is used
            // when no target exists yet.
            if (File.Exists(target))
                File.Replace(tmp, target, null, true);
            else
                File.Move(tmp, target);
        }
        catch (IOException ioEx) when (ioEx.Message.Contains("parameter") || ioEx.Message.Contains("Parameter"))
        {
            // This fallback runs only for an IOException whose message mentions "parameter": the
            // target is deleted and the temp file moved in. If that also fails, the temp file is
            // removed and the error rethrown.
            try
            {
                if (File.Exists(target)) File.Delete(target);
                File.Move(tmp, target);
            }
            catch
            {
                if (File.Exists(tmp)) File.Delete(tmp);
                throw;
            }
        }
        catch (FileNotFoundException)
        {
            // The target vanished between the Exists check and Replace, so a plain move puts the
            // temp file in place.
            File.Move(tmp, target);
        }
        catch
        {
            // Any other failure deletes the temp file before rethrowing, so no stray .tmp is left
            // behind.
            if (File.Exists(tmp)) File.Delete(tmp);
            throw;
        }
    }
}
