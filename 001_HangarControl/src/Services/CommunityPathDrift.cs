using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using HangarControl.Diagnostics.Models;

namespace HangarControl.Services
{
    /// <summary>
    /// Watches for the Community folder that MSFS actually reads being a different folder
    /// than the one HangarControl has saved.
    ///
    /// What it does, and what it must never do:
    ///   * Notices a MOVED folder and asks — it never force-moves anyone's data.
    ///   * Stands down when the two sims share one folder.
    ///   * After a switch it installs the module into the NEW folder BEFORE saving the path, so
    ///     the path is never pointed at an empty folder, and a failed install says so.
    ///   * Asks once per folder pair; a declined pair is remembered.
    /// </summary>
    public static class CommunityPathDrift
    {
        private const string MODULE_ID = "CommunityDrift";
        private static readonly object _gate = new();
        private static Timer? _debounce;
        // Remembered for the whole session, whatever the answer was, so the same pair
        // is not asked about twice.
        private static readonly HashSet<string> _askedThisSession = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// 1 while a prompt loop is running, 0 otherwise. It is only changed through Interlocked.
        /// </summary>
        private static int _prompting;
        /// <summary>
        /// This counter only grows. See Prompt.
        /// </summary>
        private static int _waitRetries;

        /// <summary>
        /// The user accepted a switch. Subscribers use it to drop anything bound to the OLD
        /// folder.
        /// </summary>
        public static event Action<BridgeInstaller.SimVersion, string>? FolderSwitched;

        public sealed record Drift(
            BridgeInstaller.SimVersion Version,
            string Label,
            /// <summary>The Community folder HangarControl has saved (the old one).</summary>
            string Saved,
            /// <summary>The Community folder the sim reads add-ons from (the new one).</summary>
            string Live)
        {
            /// <summary>
            /// Paths go through Norm here, not Resolve, and the set and file compare keys ignoring
            /// case. For example "2024|C:\Games\Community|D:\MSFS\Community2024".
            /// </summary>
            internal string Key => (Version == BridgeInstaller.SimVersion.MSFS2024 ? "2024" : "2020")
                + "|" + Norm(Saved) + "|" + Norm(Live);
        }

        private static string DismissedFile =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "HangarControl", "community-drift-dismissed.txt");

        /// <summary>
        /// Ask for a check. Safe to call from anywhere, any number of times — they coalesce.
        /// </summary>
        public static void CheckSoon(string reason)
        {
            lock (_gate)
            {
                // Change restarts the two-second countdown on every call, so a burst of calls ends
                // in one RunCheck two seconds after the last of them, on a thread-pool thread.
                _debounce ??= new Timer(_ => RunCheck(), null, Timeout.Infinite, Timeout.Infinite);
                try { _debounce.Change(2000, Timeout.Infinite); } catch { }
            }
            App.Logger?.LogVerbose(MODULE_ID, "DRIFT-001", $"Community folder drift check queued ({reason})");
        }

        /// <summary>
        /// Compares one sim version's saved Community folder with where the sim really loads from.
        /// </summary>
        public static Drift? Find(BridgeInstaller.SimVersion version)
        {
            // Any exception in the check means no drift is reported.
            try
            {
                var paths = Services.Caching.SettingsCache.Instance.GetSimPaths();
                if (paths == null) return null;

                bool mine2024 = version == BridgeInstaller.SimVersion.MSFS2024;
                string saved = (mine2024 ? paths.Msfs2024Community : paths.Msfs2020Community) ?? "";
                string otherSaved = (mine2024 ? paths.Msfs2020Community : paths.Msfs2024Community) ?? "";
                // With nothing saved there is no old folder to compare against.
                if (string.IsNullOrWhiteSpace(saved)) return null;

                string live = mine2024 ? MsfsPathDetector.DetectMsfs2024Community()
                                       : MsfsPathDetector.DetectMsfs2020Community();
                // A detected folder that does not exist on disk is no evidence of a move.
                if (string.IsNullOrWhiteSpace(live) || !Directory.Exists(live)) return null;

                // Same folder. The normal case.
                if (SamePath(saved, live)) return null;
                // Only a folder that looks like a packages folder counts.
                if (!MsfsPathDetector.LooksLikePackagesFolder(live)) return null;
                // Two Community-named folders side by side under one parent are not a move.
                if (mine2024 && SameParent(saved, live) && IsCommunityName(saved) && IsCommunityName(live))
                    return null;

                // The detected folder is the other sim's saved folder: that is no evidence this
                // sim reads it, and it can never justify moving one sim's module into another.
                if (!string.IsNullOrWhiteSpace(otherSaved) && SamePath(otherSaved, live))
                    return null;

                string? shared = null;
                try
                {
                    shared = mine2024 ? MsfsPathDetector.DetectMsfs2020Community()
                                      : MsfsPathDetector.DetectMsfs2024Community();
                }
                catch { }
                // If detecting the other sim's folder throws, the result counts as not shared.
                if (!string.IsNullOrWhiteSpace(shared) && SamePath(shared, live))
                {
                    App.Logger?.LogInfo(MODULE_ID, "DRIFT-SHARED",
                        (mine2024 ? "MSFS 2024" : "MSFS 2020") + " and the other sim both load from '" + live +
                        "'. Not offering a switch; set it in Settings.");
                    return null;
                }

                return new Drift(version, mine2024 ? "MSFS 2024" : "MSFS 2020", saved, live);
            }
            catch (Exception ex)
            {
                App.Logger?.LogWarning(MODULE_ID, "DRIFT-ERR",
                    $"Drift check failed for {version}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Switches to the live folder: installs the module THERE first, and only then saves the
        /// path.
        ///
        /// Returns a user-facing summary that is explicit about what did happen and what did not.
        /// </summary>
        public static string Apply(Drift d)
        {
            string install;
            try
            {
                // The install is attempted and checked before the save. The path is saved either
                // way, and the returned text says whether the module got there.
                BridgeInstaller.InstallOrUpdate(d.Live, d.Version);
                bool copied = BridgeInstaller.IsInstalled(d.Live, d.Version);
                install = copied
                    ? $"Done. HangarControl now uses this {d.Label} Community folder and the module is " +
                      $"installed there:\n\n{d.Live}"
                    : $"HangarControl now uses this {d.Label} Community folder, but the module did not appear " +
                      $"there:\n\n{d.Live}\n\n" +
                      $"Open Settings, go to the MSFS section and press Save to try the install again.";
            }
            catch (Exception ex)
            {
                install =
                    $"HangarControl now uses this {d.Label} Community folder, but the module could not be copied there " +
                    $"({ex.Message}):\n\n{d.Live}\n\nOpen Settings, go to the MSFS section and press Save to try again.";
                App.Logger?.LogWarning(MODULE_ID, "DRIFT-INST-ERR",
                    $"Module install into {d.Live} failed: {ex.Message}");
            }

            try
            {
                var paths = Services.Caching.SettingsCache.Instance.GetSimPaths();
                bool mine2024 = d.Version == BridgeInstaller.SimVersion.MSFS2024;
                // All four paths are read back and passed unchanged except this version's
                // Community entry. If GetSimPaths returns null, the failure lands in the catch and
                // the save-failure message is returned.
                Services.Caching.SettingsCache.Instance.SaveSimPaths(
                    mine2024 ? (paths.Msfs2020Community ?? "") : d.Live,
                    mine2024 ? d.Live : (paths.Msfs2024Community ?? ""),
                    paths.XPlane12Path ?? "",
                    paths.DcsSavedGamesPath ?? "");
                App.Logger?.LogInfo(MODULE_ID, "DRIFT-SWITCHED",
                    $"{d.Label} Community folder switched from '{d.Saved}' to '{d.Live}' (MSFS reads from there).");
            }
            catch (Exception ex)
            {
                App.Logger?.LogWarning(MODULE_ID, "DRIFT-SAVE-ERR",
                    $"Could not save the new {d.Label} path: {ex.Message}");
                // This message replaces the install summary, so the install outcome is not
                // reported when the save fails.
                return
                    $"The new {d.Label} Community folder could not be saved ({ex.Message}). " +
                    $"Open Settings, go to the MSFS section, press Auto-Detect and Save.";
            }

            // Restart the watcher so the NEW folder is the one watched — see CommunityFolderWatcher.
            try { Services.SimConnect.CommunityFolderWatcher.Instance.Start(); } catch { }
            // Let subscribers drop whatever they had bound to the old folder.
            try { FolderSwitched?.Invoke(d.Version, d.Live); } catch { }
            // This is reached only after the path was saved.
            return install;
        }

        private static void RunCheck()
        {
            try
            {
                var found = new List<Drift>();
                // 2024 is checked first, so its prompt comes first.
                foreach (var v in new[] { BridgeInstaller.SimVersion.MSFS2024, BridgeInstaller.SimVersion.MSFS2020 })
                {
                    var d = Find(v);
                    if (d == null) continue;
                    if (IsDismissed(d.Key)) continue;
                    lock (_gate)
                    {
                        if (_askedThisSession.Contains(d.Key)) continue;
                    }
                    found.Add(d);
                }
                if (found.Count == 0) return;

                foreach (var d in found)
                {
                    App.Logger?.LogWarning(MODULE_ID, "DRIFT-FOUND",
                        $"{d.Label}: HangarControl has '{d.Saved}' saved but MSFS reads add-ons from '{d.Live}'.");
                }

                var disp = Application.Current?.Dispatcher;
                // During shutdown nothing is prompted. Because nothing was marked as asked, a
                // later run would still find these drifts.
                if (disp == null || disp.HasShutdownStarted || disp.HasShutdownFinished) return;
                // ApplicationIdle, so the prompt comes after startup work is done.
                disp.InvokeAsync(() => Prompt(found), DispatcherPriority.ApplicationIdle);
            }
            catch (Exception ex)
            {
                App.Logger?.LogWarning(MODULE_ID, "DRIFT-RUN-ERR", $"Drift check failed: {ex.Message}");
            }
        }

        private static void Prompt(List<Drift> drifts)
        {
            var owner = Application.Current?.MainWindow;
            // Wait until the main window is actually up, so the dialog has a visible owner.
            if (owner == null || !owner.IsLoaded || !owner.IsVisible)
            {
                // Check again a little later; capped so this cannot retry forever.
                if (Interlocked.Increment(ref _waitRetries) <= 30)
                    CheckSoon("waiting for the main window");
                return;
            }
            // Only one prompt loop runs at a time. A second Prompt arriving while this one is
            // still looping returns without marking its drifts as asked, so a later check finds
            // them again.
            if (Interlocked.Exchange(ref _prompting, 1) != 0) return;
            try
            {
                foreach (var d in drifts)
                {
                    lock (_gate)
                    {
                        // The pair is marked as asked before the re-check and the dialog, so it is
                        // not asked again this session even if it vanishes or the dialog throws.
                        if (!_askedThisSession.Add(d.Key)) continue;   // asked and answered this session
                    }
                    // Re-check: the user might have fixed it from Settings while we were deciding.
                    var now = Find(d.Version);
                    // A different pair means the folders changed again. It is skipped here and
                    // left for a later check, which builds the new key.
                    if (now == null || now.Key != d.Key) continue;

                    var choice = Views.CustomMessageBox.Show(
                        Helpers.DialogOwner.Top() ?? owner,
                        $"{d.Label} now loads its add-ons from this Community folder:\n\n{d.Live}\n\n" +
                        $"HangarControl still has the old one saved:\n\n{d.Saved}\n\n" +
                        $"So the HangarControl module is sitting where the sim no longer looks, and switches " +
                        $"that use L:Vars, H: events or B: events will not work.\n\n" +
                        $"Switch HangarControl to the new folder and install the module there?\n\n" +
                        $"If MSFS is running, restart it completely afterwards. It only loads the module while " +
                        $"starting up.",
                        "MSFS Community Folder Moved",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning);

                    // Any answer other than Yes, including closing the dialog, counts as a decline
                    // and is written to disk.
                    if (choice != MessageBoxResult.Yes)
                    {
                        // Remember THIS pair, so the prompt is gone, not just quiet for a session.
                        Dismiss(d.Key);
                        App.Logger?.LogInfo(MODULE_ID, "DRIFT-DECLINED",
                            $"{d.Label}: user kept '{d.Saved}' (MSFS reads '{d.Live}'). Not asking again for this pair.");
                        continue;
                    }

                    var result = Apply(d);
                    Views.CustomMessageBox.Show(
                        Helpers.DialogOwner.Top() ?? owner, result, "MSFS Community Folder",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            finally
            {
                Interlocked.Exchange(ref _prompting, 0);
            }
        }

        // ------------------------------------------------------------------
        // "Don't ask again", persisted. Keyed on version + both paths, so a NEW drift (the sim
        // moving again) is asked about afresh rather than inheriting an old answer.

        private static bool IsDismissed(string key)
        {
            try
            {
                // The file is re-read on every check. If it is missing or unreadable, nothing
                // counts as dismissed. Lines are trimmed and compared ignoring case.
                return File.Exists(DismissedFile) &&
                       File.ReadAllLines(DismissedFile).Any(l => string.Equals(l.Trim(), key, StringComparison.OrdinalIgnoreCase));
            }
            catch { return false; }
        }

        private static void Dismiss(string key)
        {
            try
            {
                var dir = Path.GetDirectoryName(DismissedFile)!;
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Appending may repeat a key, which is harmless because IsDismissed only needs one
                // match. If writing fails, the decline lasts only for this session, through
                // _askedThisSession.
                File.AppendAllLines(DismissedFile, new[] { key });
            }
            catch { }
        }

        private static bool IsCommunityName(string path)
        {
            var name = Path.GetFileName(path.TrimEnd('\\', '/'));
            return string.Equals(name, "Community", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Community2024", StringComparison.OrdinalIgnoreCase);
        }

        private static bool SameParent(string a, string b)
        {
            try
            {
                // Norm strips the trailing separator first. Without that, GetParent of
                // "C:\A\Community\" would be "C:\A\Community" rather than "C:\A".
                var pa = Directory.GetParent(Norm(a))?.FullName;
                var pb = Directory.GetParent(Norm(b))?.FullName;
                // GetParent returns null for a drive root; two null parents must not count as the same.
                return pa != null && pb != null && string.Equals(pa, pb, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        internal static bool SamePath(string a, string b)
        {
            try { return string.Equals(Resolve(a), Resolve(b), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        private static string Resolve(string p)
        {
            var full = Norm(p);
            try
            {
                // Following the chain to its final target makes a junction or symlink compare
                // equal to the folder it points at. Any failure falls back to the normalized path.
                var linked = new DirectoryInfo(full).ResolveLinkTarget(true);
                if (linked != null) return Norm(linked.FullName);
            }
            catch { }
            return full;
        }

        private static string Norm(string p)
        {
            if (string.IsNullOrWhiteSpace(p)) return "";
            // Example: "C:\Games\Community\" becomes "C:\Games\Community". If GetFullPath throws,
            // the trimmed raw text is used.
            try { return Path.GetFullPath(p).TrimEnd('\\', '/'); }
            catch { return p.Trim().TrimEnd('\\', '/'); }
        }
    }
}
