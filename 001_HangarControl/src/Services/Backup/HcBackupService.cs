using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using HangarControl.Diagnostics.Services;
using HangarControl.Services.Caching;
using HangarControl.Services.Hardware;
using HangarControl.Services.ModsHangar;
using HangarControl.Services.Updates;

namespace HangarControl.Services.Backup
{
    /// <summary>
    /// One-click backup and restore of what HangarControl creates on this PC: custom profiles,
    /// device layouts, calibrations, the App Hangar, saved Mods Hangar installs, and the
    /// HangarControl settings under AppData.
    ///
    /// Restore is staged and then applied on the next launch, because the running app holds its
    /// profiles, logs and caches open. Staging does three things:
    ///   1. Copies the backup zip to LocalAppData\HangarControl\PendingRestore\.
    ///   2. Silently saves a full copy of the CURRENT setup to Documents\HangarControl\Backups
    ///      BEFORE anything is overwritten. This is what lets the user undo a bad restore.
    ///   3. Writes a marker file. On the next launch ApplyPendingRestore notices the marker,
    ///      unpacks the zip over the folders and records the outcome.
    ///
    /// A restore that is interrupted is reported as cancelled on the next launch rather than run
    /// again. The user's original backup file is never touched.
    /// </summary>
    public static class HcBackupService
    {
        private const string ManifestEntryName = "hc-backup-manifest.json";
        private const string FormatName = "HangarControlBackup";
        private const int CurrentFormatVersion = 1;

        // Relaunch handshake: the new instance waits for the previous one to release the single-instance
        // mutex. This argument carries that instance's process id so the replacement can watch IT rather than
        // every hangarcontrol.exe on the box.
        private const string RestartArgPrefix = "--hc-restart-after=";
        private const string SafetyPrefix = "Before-Restore-";
        private const int SafetyBackupsToKeep = 5;
        // Bounds how much we will hold in memory while rewriting restored JSON, so a crafted zip cannot exhaust RAM.
        private const long MaxRewriteBytes = 64L * 1024 * 1024;
        private const string DeviceHintsFileName = "device-hints.json";

        private static string DocumentsRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "HangarControl");
        private static string AppDataRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HangarControl");
        private static string LocalAppDataRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HangarControl");
        private static string UserProfileRoot => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        private static string PendingDir => Path.Combine(LocalAppDataRoot, "PendingRestore");
        private static string PendingZip => Path.Combine(PendingDir, "restore.zip");
        private static string PendingMarker => Path.Combine(PendingDir, "pending.json");
        private static string ApplyingMarker => Path.Combine(PendingDir, "applying.json");
        private static string ResultFile => Path.Combine(PendingDir, "result.json");

        public static string SafetyBackupFolder => Path.Combine(DocumentsRoot, "Backups");

        private static readonly JsonSerializerOptions s_json = new() { WriteIndented = true };

        // Settings keys whose folders are captured as their own roots.
        private static readonly string[] s_capturedPathKeys =
        {
            "ProfilesPath", "CalibrationPath", "AppHangarPath", "DeviceLayoutsPath", "ModsHangarPath", "MsfsConfigProfilesPath"
        };

        // Settings keys whose folders are not captured, but are still checked after a restore.
        private static readonly string[] s_uncapturedPathKeys = { "SnapshotPath", "DocumentationPath", "LoggingPath" };

        // ---------------------------------------------------------------------
        // What is captured, and what deliberately is not
        // ---------------------------------------------------------------------

        // Runtime files directly in the AppData root that are not configuration.
        private static readonly HashSet<string> s_appDataRootExcludes = new(StringComparer.OrdinalIgnoreCase)
        {
            "data_path_warning.flag", "usbpower_disabled_devices.txt", "device-hints.json"
        };

        // Folders under the Documents root that are skipped: logs, local device-state snapshots,
        // reference documentation that ships with the app, and earlier backups. None of them is
        // needed to reproduce a profile setup.
        private static readonly string[] s_documentsExcludedFolders = { "Logging", "Snapshots", "Documentation", "Backups" };

        /// <summary>
        /// Writes a backup zip from the current state of every HangarControl-owned folder.
        /// </summary>
        public static BackupManifest CreateBackup(string zipPath, IProgress<string>? progress = null, CancellationToken ct = default, bool includeLiveDevices = true)
        {
            if (string.IsNullOrWhiteSpace(zipPath))
                throw new ArgumentException("No backup file was chosen.", nameof(zipPath));

            string target = Path.GetFullPath(zipPath);
            string partial = target + ".partial";
            string docs = DocumentsRoot;
            string appData = AppDataRoot;

            var manifest = new BackupManifest
            {
                AppVersion = SafeAppVersion(),
                CreatedUtc = DateTime.UtcNow,
                MachineName = Environment.MachineName,
                UserProfile = UserProfileRoot,
                DocumentsRoot = docs,
                AppDataRoot = appData,
                LocalAppDataRoot = LocalAppDataRoot,
                Devices = includeLiveDevices ? CaptureDeviceHints() : new List<DeviceHint>(LoadDeviceHints())
            };

            var excluded = BuildExcludedFolders(docs);
            var roots = BuildRoots(docs, appData);
            var leftOut = new List<string>();

            string? targetDir = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(targetDir))
                Directory.CreateDirectory(targetDir);
            DeleteFile(partial);
            progress?.Report("Backing up...");

            try
            {
                using (FileStream stream = new(partial, FileMode.Create, FileAccess.Write, FileShare.None))
                using (ZipArchive zip = new(stream, ZipArchiveMode.Create))
                {
                    foreach (BackupRoot backupRoot in roots)
                    {
                        if (!Directory.Exists(backupRoot.SourcePath))
                            continue;

                        foreach (string file in EnumerateFilesSafe(backupRoot.SourcePath, excluded, leftOut))
                        {
                            ct.ThrowIfCancellationRequested();

                            // The target and the partial are never backed up, or the zip would end up containing an older copy of itself.
                            if (ShouldSkip(file, backupRoot, excluded, target, partial))
                                continue;

                            string relative = Path.GetRelativePath(backupRoot.SourcePath, file);
                            string entry = backupRoot.EntryPrefix + relative.Replace('\\', '/');

                            try
                            {
                                using FileStream source = new(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                                var info = new FileInfo(file);

                                ZipArchiveEntry zipEntry = zip.CreateEntry(entry, CompressionLevel.Optimal);
                                zipEntry.LastWriteTime = ClampZipTimestamp(info.LastWriteTime);

                                using (Stream inZip = zipEntry.Open())
                                    source.CopyTo(inZip);

                                backupRoot.FileCount++;
                                manifest.FileCount++;
                                manifest.TotalBytes += info.Length;

                                if (manifest.FileCount % 25 == 0)
                                    progress?.Report($"Backing up... {manifest.FileCount} files");
                            }
                            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                            {
                                // One locked file (a log being rotated, an open DLL) must not abort a
                                // backup that is otherwise intact. It is recorded, not swallowed.
                                manifest.SkippedFiles.Add(file);
                            }
                        }
                    }

                    manifest.Roots = roots;

                    ZipArchiveEntry manifestEntry = zip.CreateEntry(ManifestEntryName, CompressionLevel.Optimal);
                    using Stream manifestStream = manifestEntry.Open();
                    JsonSerializer.Serialize(manifestStream, manifest, s_json);
                }

                // Writing to a .partial first means a backup that dies half way cannot replace a good one.
                FileOps.ClearReadOnly(target);
                File.Move(partial, target, overwrite: true);
            }
            catch
            {
                DeleteFile(partial);
                throw;
            }

            App.Logger?.LogVerbose("HcBackupService", "BKP-001", $"Backup written: {target} ({manifest.FileCount} files, {manifest.SkippedFiles.Count} skipped)", null, null);
            if (leftOut.Count > 0)
                App.Logger?.LogVerbose("HcBackupService", "BKP-002", $"Left out {leftOut.Count} folders (mods, repositories, logs, backups): {string.Join(", ", leftOut.Take(5))}{(leftOut.Count > 5 ? ", ..." : "")}", null, null);

            progress?.Report($"Backed up {manifest.FileCount} files");
            return manifest;
        }

        // ---------------------------------------------------------------------
        // Roots
        // ---------------------------------------------------------------------

        /// <summary>
        /// The two fixed trees, plus one extra root for each user-chosen folder.
        ///
        /// A user-chosen folder is captured as its own root so a restore can remap it. On restore
        /// each extra root is remapped to this PC, or falls back to a Documents folder when that
        /// is not possible.
        /// </summary>
        private static List<BackupRoot> BuildRoots(string docs, string appData)
        {
            var roots = new List<BackupRoot>
            {
                new() { Key = "appdata", EntryPrefix = "appdata/", SourcePath = appData },
                new() { Key = "documents", EntryPrefix = "documents/", SourcePath = docs }
            };

            SettingsStore.Data? settings = null;
            try { settings = SettingsCache.Instance.GetMainSettings(); } catch { }

            if (settings == null)
                return roots;

            foreach (string key in s_capturedPathKeys)
            {
                if (string.IsNullOrWhiteSpace(GetSettingValue(settings, key)))
                    continue;

                string resolved;
                try { resolved = ResolveRelocatableRoot(key); } catch { continue; }
                if (string.IsNullOrWhiteSpace(resolved) || !Directory.Exists(resolved))
                    continue;

                // A root that sits inside another root is already captured by it, so adding it
                // separately would write the same files into the archive twice.
                if (roots.Any(r => IsUnder(resolved, r.SourcePath)) || roots.Any(r => IsUnder(r.SourcePath, resolved)))
                    continue;

                roots.Add(new BackupRoot { Key = "custom-" + key, EntryPrefix = "custom/" + key + "/", SourcePath = resolved, SettingKey = key });
            }

            return roots;
        }

        /// <summary>
        /// Folders that are never written into a backup: the fixed exclusions, the snapshot,
        /// logging and documentation roots wherever they live, and every folder that holds mod files.
        /// </summary>
        private static List<string> BuildExcludedFolders(string docs)
        {
            var list = s_documentsExcludedFolders.Select(f => Path.Combine(docs, f)).ToList();

            // Snapshot and logging folders can legitimately live outside the Documents root.
            try { list.Add(StoragePaths.SnapshotRootPath()); } catch { }
            try { list.Add(StoragePaths.LoggingRootPath()); } catch { }
            try { list.Add(StoragePaths.DocumentationRootPath()); } catch { }

            list.AddRange(ModFileFolders());
            RefreshKeptFolders();
            return list;
        }

        /// <summary>The folders a Mods Hangar install's files actually live in.</summary>
        private static List<string> ModFileFolders()
        {
            var list = new List<string>();

            void Add(string? path)
            {
                if (string.IsNullOrWhiteSpace(path))
                    return;
                try { list.Add(Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim()))); }
                catch { }
            }

            // The Community folder is where an enabled mod physically lives. Those files are large
            // and are left to be reinstalled or re-linked rather than backed up.
            try
            {
                SettingsStore.SimPaths sim = SettingsCache.Instance.GetSimPaths();
                Add(sim?.Msfs2020Community);
                Add(sim?.Msfs2024Community);
            }
            catch { }

            try
            {
                var store = new ModsHangarStore();
                foreach (HangarControl.Models.ModsHangar.Hangar hangar in store.LoadAllHangars())
                foreach (HangarControl.Models.ModsHangar.Profile profile in store.LoadProfilesForHangar(hangar))
                {
                    Add(profile.Paths?.Repository);
                    Add(profile.Paths?.Target);
                    Add(profile.Paths?.Backup);

                    try
                    {
                        foreach (HangarControl.Models.ModsHangar.Container c in store.LoadContainersForProfile(hangar, profile))
                        {
                            Add(c.Overrides?.Repository);
                            Add(c.Overrides?.Target);
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                HcLog.Trace("HcBackupService", $"[Backup] Mods Hangar folders could not be read: {ex.Message}");
            }

            // A mod folder that contains Documents or AppData would exclude all of HangarControl's
            // own data, so it is dropped from the list.
            list.RemoveAll(f => new[] { DocumentsRoot, AppDataRoot }.Any(r => IsUnder(r, f)));
            return list;
        }

        /// <summary>Folders that ARE captured even though they sit inside one of the excluded folders above.</summary>
        private static volatile string[] s_keptFolders = Array.Empty<string>();

        private static IReadOnlyList<string> KeptFolders() => s_keptFolders;

        /// <summary>The saved Hangars under the Mods Hangar root are kept even where the root itself is excluded.</summary>
        private static void RefreshKeptFolders()
        {
            try
            {
                string repo = Path.Combine(StoragePaths.ModsHangarRootPath(), "Hangars");
                s_keptFolders = new[] { repo };
            }
            catch
            {
                s_keptFolders = Array.Empty<string>();
            }
        }

        /// <summary>A rough size of what a backup would hold, before anything is written.</summary>
        public static long EstimateBackupBytes()
        {
            long total = 0;
            try
            {
                string docs = DocumentsRoot, appData = AppDataRoot;
                var excluded = BuildExcludedFolders(docs);

                foreach (BackupRoot r in BuildRoots(docs, appData))
                {
                    if (!Directory.Exists(r.SourcePath)) continue;
                    foreach (string f in EnumerateFilesSafe(r.SourcePath, excluded))
                    {
                        if (ShouldSkip(f, r, excluded, string.Empty, string.Empty)) continue;
                        try { total += new FileInfo(f).Length; } catch { }
                    }
                }
            }
            catch { }
            return total;
        }

        private static bool ShouldSkip(string file, BackupRoot root, List<string> excluded, string target, string partial)
        {
            if (SamePath(file, target) || SamePath(file, partial))
                return true;

            string ext = Path.GetExtension(file);
            if (ext.Equals(".tmp", StringComparison.OrdinalIgnoreCase) || ext.Equals(".partial", StringComparison.OrdinalIgnoreCase))
                return true;

            // Runtime files that are not configuration. Everything else under AppData is kept.
            if (root.Key == "appdata" && s_appDataRootExcludes.Contains(Path.GetFileName(file)))
            {
                // Only files directly in the AppData root, not a file of the same name deeper down.
                if (SamePath(Path.GetDirectoryName(file) ?? string.Empty, root.SourcePath))
                    return true;
            }

            foreach (string prefix in excluded)
            {
                if (IsUnder(file, prefix))
                    // Unless it is also under a folder that is kept.
                    return !KeptFolders().Any(k => IsUnder(file, k));
            }

            return false;
        }

        // Markers that say a folder belongs to something else rather than to HangarControl: a source checkout,
        // a mod that was replaced rather than installed, or an unarchived addon. A user's folder can be
        // enormous, so a folder matching any of these is left out wholesale instead of being opened.
        private static readonly HashSet<string> s_foreignFolderNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "HangarControl Replaced Addons", ".git", ".svn", ".hg", "node_modules", ".vs"
        };

        /// <summary>
        /// A folder that belongs to something other than HangarControl and is not opened.
        /// A folder that cannot be read is treated as HangarControl's.
        /// </summary>
        internal static bool IsLeftOutFolder(string dir)
        {
            try
            {
                if (s_foreignFolderNames.Contains(Path.GetFileName(dir.TrimEnd('\\', '/'))))
                    return true;
                if (File.Exists(Path.Combine(dir, "layout.json")) && File.Exists(Path.Combine(dir, "manifest.json")))
                    return true;
                if (File.Exists(Path.Combine(dir, "entry.lua")) || File.Exists(Path.Combine(dir, "description.lua")) ||
                    File.Exists(Path.Combine(dir, "acf.json")))
                    return true;
                return Directory.EnumerateFiles(dir, "mainmenu_*.lua").Any() ||
                       Directory.EnumerateFiles(dir, "*.acf").Any();
            }
            catch { return false; }
        }

        /// <summary>The folders that hold mod files themselves, which a backup leaves out.</summary>
        internal static List<string> GetModFileFolders() => ModFileFolders();

        private static List<string> EnumerateFilesSafe(string root, List<string> excluded, List<string>? leftOut = null)
        {
            var found = new List<string>();
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = false,
                IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.System
            };

            var pending = new Stack<string>();
            pending.Push(root);

            int folders = 0;
            while (pending.Count > 0 && folders++ < LargestFolderCount)
            {
                string dir = pending.Pop();

                // An excluded folder is not opened at all, unless a kept folder lies inside it or around it.
                if (!SamePath(dir, root) && excluded.Any(e => IsUnder(dir, e)) && !KeptFolders().Any(k => IsUnder(dir, k) || IsUnder(k, dir)))
                {
                    leftOut?.Add(dir);
                    continue;
                }

                // A folder recognised by its marker files as belonging to something else is not opened either.
                if (!SamePath(dir, root) &&
                    IsLeftOutFolder(dir) &&
                    !KeptFolders().Any(k => IsUnder(dir, k) || IsUnder(k, dir)))
                {
                    leftOut?.Add(dir);
                    continue;
                }

                try { found.AddRange(Directory.EnumerateFiles(dir, "*", options)); } catch { }
                try { foreach (string sub in Directory.EnumerateDirectories(dir, "*", options)) pending.Push(sub); } catch { }
            }
            return found;
        }

        // Bounds the folder walk so a very large or looping tree cannot keep it running forever.
        private const int LargestFolderCount = 200000;

        // ---------------------------------------------------------------------
        // Reading a backup and staging a restore
        // ---------------------------------------------------------------------

        /// <summary>Reads the manifest out of a backup zip without unpacking anything.</summary>
        public static BackupManifest ReadManifest(string zipPath)
        {
            ZipArchive zip;
            try
            {
                zip = ZipFile.OpenRead(zipPath);
            }
            catch (InvalidDataException)
            {
                throw new InvalidDataException("That file isn't a HangarControl backup, or it's damaged.");
            }

            using (zip)
            {
                return ReadManifest(zip) ?? throw new InvalidDataException("That file isn't a HangarControl backup, or it's damaged.");
            }
        }

        private static BackupManifest? ReadManifest(ZipArchive zip)
        {
            ZipArchiveEntry? entry = zip.GetEntry(ManifestEntryName);
            if (entry == null)
                return null;

            BackupManifest? manifest;
            try
            {
                using Stream s = entry.Open();
                manifest = JsonSerializer.Deserialize<BackupManifest>(s, s_json);
            }
            catch (JsonException)
            {
                return null;
            }

            if (manifest == null || !string.Equals(manifest.Format, FormatName, StringComparison.Ordinal))
                return null;

            if (manifest.FormatVersion > CurrentFormatVersion)
                throw new InvalidDataException("This backup was made by a newer version of HangarControl. Update HangarControl first, then restore it.");

            return manifest;
        }

        /// <summary>
        /// True when the backup was made by a HangarControl newer than this one.
        /// </summary>
        public static bool IsFromNewerVersion(BackupManifest manifest)
        {
            Version? theirs = ParseVersion(manifest.AppVersion);
            Version? ours = ParseVersion(SafeAppVersion());
            return theirs != null && ours != null && theirs > ours;
        }

        public static string StageRestore(string zipPath, IProgress<string>? progress = null)
        {
            // Validate before committing to a restart.
            ReadManifest(zipPath);

            Directory.CreateDirectory(PendingDir);
            DeleteFile(PendingMarker);
            DeleteFile(ApplyingMarker);
            DeleteFile(ResultFile);

            progress?.Report("Preparing restore...");
            FileOps.ClearReadOnly(PendingZip);
            File.Copy(zipPath, PendingZip, overwrite: true);
            FileOps.ClearReadOnly(PendingZip);

            string safety;
            try
            {
                progress?.Report("Saving a safety backup of your current setup...");
                Directory.CreateDirectory(SafetyBackupFolder);
                safety = Path.Combine(SafetyBackupFolder, $"{SafetyPrefix}{DateTime.Now:yyyy-MM-dd_HHmmss}.zip");
                CreateBackup(safety, includeLiveDevices: true);
                PruneSafetyBackups();
            }
            catch
            {
                DeleteFile(PendingZip);
                throw;
            }

            var pending = new PendingRestore
            {
                SourceZip = zipPath,
                SafetyBackupPath = safety,
                StagedUtc = DateTime.UtcNow
            };
            File.WriteAllText(PendingMarker, JsonSerializer.Serialize(pending, s_json));

            App.Logger?.LogVerbose("HcBackupService", "BKP-002", $"Restore staged from {zipPath}; safety backup {safety}", null, null);
            return safety;
        }

        /// <summary>
        /// Starts a replacement copy of the app, passing this process id so the new copy can wait
        /// for this one to exit.
        /// </summary>
        public static bool LaunchReplacementInstance()
        {
            try
            {
                string? exe = Environment.ProcessPath;
                if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
                    return false;

                Process.Start(new ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = RestartArgPrefix + Environment.ProcessId,
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(exe) ?? string.Empty
                });
                return true;
            }
            catch (Exception ex)
            {
                App.Logger?.LogWarning("HcBackupService", "BKP-W001", $"Could not relaunch: {ex.Message}", null, null);
                return false;
            }
        }

        /// <summary>
        /// Called by a relaunched instance. Waits for the previous instance to exit and then takes
        /// over the single-instance mutex.
        /// </summary>
        public static bool TryTakeOverFromRestart(string[]? args, System.Threading.Mutex? mutex)
        {
            if (mutex == null || args == null)
                return false;

            string? spec = args.FirstOrDefault(a => a != null && a.StartsWith(RestartArgPrefix, StringComparison.OrdinalIgnoreCase));

            // Wait on the instance that launched this one, by the process id it passed, rather than
            // on every process that happens to be named hangarcontrol.
            if (spec == null || !int.TryParse(spec.Substring(RestartArgPrefix.Length), out int oldProcessId))
                return false;

            try
            {
                using Process old = Process.GetProcessById(oldProcessId);
                using Process current = Process.GetCurrentProcess();
                if (string.Equals(old.ProcessName, current.ProcessName, StringComparison.OrdinalIgnoreCase))
                    old.WaitForExit(30000);
            }
            catch { }

            try
            {
                return mutex.WaitOne(TimeSpan.FromSeconds(15));
            }
            catch (AbandonedMutexException)
            {
                return true;
            }
            catch
            {
                return false;
            }
        }

        // ---------------------------------------------------------------------
        // Applying a staged restore (runs on the next launch, before any UI)
        // ---------------------------------------------------------------------

        /// <summary>
        /// Unpacks a staged backup over the live folders. If there is no marker this is a no-op,
        /// so it is safe to call always.
        ///
        /// Never leaves the user in a half-restored state silently: the outcome is written to disk
        /// for the next launch to pick up. A process killed part way leaves the .applying marker
        /// behind, and that is surfaced as an unsuccessful restore rather than ignored.
        /// </summary>
        public static void ApplyPendingRestore()
        {
            try
            {
                if (File.Exists(ApplyingMarker))
                {
                    var interrupted = ReadJsonFile<PendingRestore>(ApplyingMarker);
                    WriteOutcome(new RestoreOutcome
                    {
                        Success = false,
                        Message = "The last restore was interrupted before it finished, so it was cancelled. Some of your data may be partly restored. You can run the restore again, or restore the safety backup below to go back to how things were.",
                        SafetyBackupPath = interrupted?.SafetyBackupPath ?? string.Empty
                    });
                    DeleteFile(ApplyingMarker);
                    DeleteFile(PendingMarker);
                    DeleteFile(PendingZip);
                    return;
                }

                if (!File.Exists(PendingMarker))
                    return;

                PendingRestore pending = ReadJsonFile<PendingRestore>(PendingMarker) ?? new PendingRestore();

                if (!File.Exists(PendingZip))
                {
                    DeleteFile(PendingMarker);
                    return;
                }

                // A staged restore that carries no valid safety copy of the CURRENT data must not run:
                // ApplyZip overwrites the profiles, bindings and settings. The marker may name a file that
                // is missing, or none was ever recorded. In each case save a fresh copy now, in a separate
                // process. If that copy cannot be produced, the restore stops there.
                if (string.IsNullOrWhiteSpace(pending.SafetyBackupPath) || !File.Exists(pending.SafetyBackupPath))
                {
                    try
                    {
                        Directory.CreateDirectory(SafetyBackupFolder);
                        string fresh = Path.Combine(SafetyBackupFolder, $"{SafetyPrefix}{DateTime.Now:yyyy-MM-dd_HHmmss}.zip");

                        string? exe = Environment.ProcessPath;
                        if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
                            throw new InvalidOperationException("HangarControl.exe could not be found to save the safety copy.");

                        var helper = new ProcessStartInfo(exe);
                        helper.UseShellExecute = false;
                        helper.ArgumentList.Add("--undo-safety-backup");
                        helper.ArgumentList.Add(fresh);
                        using (Process proc = Process.Start(helper) ?? throw new InvalidOperationException("The safety copy could not be started."))
                        {
                            // A copy of a large setup can take a long time, so the wait is a long one.
                            if (!proc.WaitForExit(900000))
                            {
                                try { proc.Kill(); } catch { }
                                throw new TimeoutException("The safety copy took too long.");
                            }
                            if (proc.ExitCode != 0 || !File.Exists(fresh))
                                throw new IOException($"The safety copy failed (code {proc.ExitCode}).");
                        }
                        pending.SafetyBackupPath = fresh;
                        PruneSafetyBackups();
                    }
                    catch (Exception safetyEx)
                    {
                        HcLog.Trace("HcBackupService", $"[HcBackupService] Safety copy before the staged restore failed: {safetyEx}");
                        WriteOutcome(new RestoreOutcome
                        {
                            Success = false,
                            Message = "A safety copy of your current setup couldn't be saved, so your profiles, bindings and settings were not replaced. If this was Undo Last Update, the program itself is already back on the older version, still with your newer settings. To put the saved setup back, use Restore Backup and pick:\n" + (string.IsNullOrWhiteSpace(pending.SourceZip) ? "(the backup you chose)" : pending.SourceZip)
                        });
                        DeleteFile(PendingMarker);
                        DeleteFile(PendingZip);
                        return;
                    }
                }

                File.Move(PendingMarker, ApplyingMarker, overwrite: true);

                RestoreOutcome outcome;
                try
                {
                    outcome = ApplyZip(PendingZip);
                }
                catch (Exception ex)
                {
                    outcome = new RestoreOutcome
                    {
                        Success = false,
                        Message = "The restore could not be completed: " + ex.Message
                    };
                }

                outcome.SafetyBackupPath = pending.SafetyBackupPath;
                WriteOutcome(outcome);

                DeleteFile(ApplyingMarker);
                DeleteFile(PendingZip);
            }
            catch (Exception ex)
            {
                // Logged; whatever marker is left behind is handled on the next launch.
                HcLog.Trace("HcBackupService", $"[HcBackupService] ApplyPendingRestore failed: {ex}");
            }
        }

        private static RestoreOutcome ApplyZip(string zipPath)
        {
            using ZipArchive zip = ZipFile.OpenRead(zipPath);

            BackupManifest manifest = ReadManifest(zip) ?? throw new InvalidDataException("The staged file is not a HangarControl backup.");

            string newDocs = DocumentsRoot;
            string newAppData = AppDataRoot;

            var map = BuildPrefixMap(manifest, newDocs, newAppData, LocalAppDataRoot, UserProfileRoot);

            // The backed-up settings file records where each custom folder was, so it is read from
            // the zip before anything is extracted.
            JsonObject? backupSettings = ReadEntryJson(zip, "appdata/settings.json") as JsonObject;

            HashSet<string> reset = new(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> customRoots = new(StringComparer.Ordinal);

            foreach (BackupRoot root in manifest.Roots)
            {
                // Only a well-formed prefix can be matched against the entries.
                if (string.IsNullOrEmpty(root.EntryPrefix) || !root.EntryPrefix.EndsWith("/", StringComparison.Ordinal))
                    continue;

                string dest;

                if (root.Key == "appdata")
                {
                    dest = newAppData;
                }
                else if (root.Key == "documents")
                {
                    dest = newDocs;
                }
                else
                {
                    if (string.IsNullOrEmpty(root.SettingKey) || !s_capturedPathKeys.Contains(root.SettingKey, StringComparer.Ordinal))
                        continue;

                    string wanted = GetJsonString(backupSettings, root.SettingKey);
                    if (string.IsNullOrWhiteSpace(wanted))
                        wanted = root.SourcePath;

                    string remapped = RemapPath(wanted, map);

                    if (TryEnsureDirectory(remapped))
                    {
                        dest = remapped;
                    }
                    else
                    {
                        // The old PC's drive does not exist here, and the path cannot be remapped.
                        // Put the folder back in Documents\HangarControl under its default name, and
                        // let the settings fall back to that same location further down.
                        dest = Path.Combine(newDocs, DefaultFolderFor(root.SettingKey));
                        reset.Add(root.SettingKey);
                    }
                }

                Directory.CreateDirectory(dest);
                customRoots[root.EntryPrefix] = dest;
            }

            var prefixes = customRoots.Keys.OrderByDescending(k => k.Length).ToList();
            var restored = new List<string>();

            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                if (string.IsNullOrEmpty(entry.Name))
                    continue; // directory placeholder
                if (entry.FullName == ManifestEntryName)
                    continue;

                string full = entry.FullName.Replace('\\', '/');
                string? matched = prefixes.FirstOrDefault(p => full.StartsWith(p, StringComparison.Ordinal));
                if (matched == null)
                    continue;

                string? dest = SafeCombine(customRoots[matched], full.Substring(matched.Length));
                if (dest == null)
                    continue;

                ExtractWithRetry(entry, dest);
                restored.Add(dest);
            }

            // Rewrite old paths to new paths inside the restored text files.
            // Profiles and layouts are JSON full of absolute paths; leaving the old ones would
            // point every restored profile at folders that do not exist on this PC.
            if (map.Count > 0)
            {
                var rewriter = BuildRewriter(map);
                foreach (string file in restored)
                {
                    string ext = Path.GetExtension(file);
                    if (ext.Equals(".json", StringComparison.OrdinalIgnoreCase))
                        RewriteFile(file, rewriter);
                }
            }

            var outcome = new RestoreOutcome
            {
                Success = true,
                FilesRestored = restored.Count,
                BackupCreatedUtc = manifest.CreatedUtc,
                SourceMachine = manifest.MachineName,
                FromOtherPc = !string.Equals(manifest.MachineName, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
            };

            // Device hints are written back into the AppData root.
            WriteDeviceHints(newAppData, manifest.Devices);

            PatchSettingsFile(Path.Combine(newAppData, "settings.json"), reset, outcome.ResetPaths);

            return outcome;
        }

        /// <summary>
        /// Antivirus and the indexer sometimes hold a just-written file for a moment, which would
        /// otherwise abort the whole restore with an access error.
        /// </summary>
        private static void ExtractWithRetry(ZipArchiveEntry entry, string dest)
        {
            string? dir = Path.GetDirectoryName(dest);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    FileOps.ClearReadOnly(dest);
                    entry.ExtractToFile(dest, overwrite: true);
                    return;
                }
                catch (Exception ex) when (attempt < 2 && (ex is IOException || ex is UnauthorizedAccessException))
                {
                    System.Threading.Thread.Sleep(300 * (attempt + 1));
                }
            }
        }

        /// <summary>
        /// Fixes settings.json after it has been restored: custom paths that point at a drive this
        /// PC does not have, or that could not be recreated, are blanked, so HangarControl uses its
        /// default location instead of failing to write.
        /// </summary>
        private static void PatchSettingsFile(string settingsPath, HashSet<string> resetKeys, List<string> resetReport)
        {
            if (!File.Exists(settingsPath))
                return;

            JsonObject? root;
            try { root = JsonNode.Parse(File.ReadAllText(settingsPath)) as JsonObject; }
            catch { return; }
            if (root == null)
                return;

            bool changed = false;

            foreach (string key in s_capturedPathKeys.Concat(s_uncapturedPathKeys))
            {
                string existing = GetJsonString(root, key);
                if (string.IsNullOrWhiteSpace(existing))
                    continue;

                if (resetKeys.Contains(key) || !IsPathReachable(existing))
                {
                    root[key] = string.Empty;
                    changed = true;
                    resetReport.Add(FriendlyName(key) + ": " + existing);
                }
            }

            if (changed)
                File.WriteAllText(settingsPath, root.ToJsonString(s_json));
        }

        // ---------------------------------------------------------------------
        // Device hints (recognise a controller that has been replugged)
        // ---------------------------------------------------------------------

        private static List<DeviceHint> CaptureDeviceHints()
        {
            var byId = new Dictionary<Guid, DeviceHint>();

            try
            {
                var names = DevicePresenceCache.Instance.GetPresentDevicesWithNames();
                foreach (KeyValuePair<Guid, HardwareId> pair in DevicePresenceCache.Instance.GetPresentHardwareIds())
                {
                    if (pair.Key == Guid.Empty || pair.Value == null)
                        continue;

                    byId[pair.Key] = new DeviceHint
                    {
                        Id = pair.Key,
                        Name = names.TryGetValue(pair.Key, out string? n) ? n : string.Empty,
                        VendorId = pair.Value.VendorId,
                        ProductId = pair.Value.ProductId
                    };
                }
            }
            catch { }

            // Keep hints gathered by an earlier backup if the device is not plugged in right now,
            // so backing up twice on the same PC does not forget the old hardware.
            foreach (DeviceHint prior in LoadDeviceHints())
            {
                if (prior.Id != Guid.Empty && !byId.ContainsKey(prior.Id))
                    byId[prior.Id] = prior;
            }

            return byId.Values.ToList();
        }

        private static void WriteDeviceHints(string appDataRoot, List<DeviceHint> hints)
        {
            string path = Path.Combine(appDataRoot, DeviceHintsFileName);
            try
            {
                if (hints == null || hints.Count == 0)
                {
                    DeleteFile(path);
                    return;
                }
                Directory.CreateDirectory(appDataRoot);
                File.WriteAllText(path, JsonSerializer.Serialize(hints, s_json));
            }
            catch { }
        }

        /// <summary>The device hints saved in the live settings folder.</summary>
        public static IReadOnlyList<DeviceHint> LoadDeviceHints()
        {
            try
            {
                string path = Path.Combine(AppDataRoot, DeviceHintsFileName);
                if (!File.Exists(path))
                    return Array.Empty<DeviceHint>();
                return JsonSerializer.Deserialize<List<DeviceHint>>(File.ReadAllText(path), s_json)
                       ?? (IReadOnlyList<DeviceHint>)Array.Empty<DeviceHint>();
            }
            catch
            {
                return Array.Empty<DeviceHint>();
            }
        }

        // ---------------------------------------------------------------------
        // Result reporting
        // ---------------------------------------------------------------------

        /// <summary>Returns the outcome of the last staged restore, if one ran since the last launch.</summary>
        public static RestoreOutcome? ConsumeRestoreOutcome()
        {
            try
            {
                if (!File.Exists(ResultFile))
                    return null;

                var outcome = ReadJsonFile<RestoreOutcome>(ResultFile);
                DeleteFile(ResultFile);
                return outcome;
            }
            catch
            {
                DeleteFile(ResultFile);
                return null;
            }
        }

        public static string DescribeOutcome(RestoreOutcome o)
        {
            var sb = new System.Text.StringBuilder();

            if (o.Success)
            {
                sb.Append("Your backup has been restored.\n\n");

                if (!string.IsNullOrWhiteSpace(o.SourceMachine))
                    sb.Append($"Backup from: {o.SourceMachine}, {o.BackupCreatedUtc.ToLocalTime():g}\n");
                sb.Append($"Files restored: {o.FilesRestored}\n");

                if (o.ResetPaths.Count > 0)
                {
                    sb.Append("\nThese folders pointed at a drive this PC doesn't have, so they now use the default Documents\\HangarControl location:\n");
                    foreach (string p in o.ResetPaths)
                        sb.Append("    ").Append(p).Append('\n');
                }

                if (o.FromOtherPc)
                {
                    sb.Append("\nMoved to a new PC? Windows gives your controllers new IDs on every PC, so they may show as disconnected in your profiles. Go to Settings, Backup & Restore, and click Reconnect Devices to move your bindings onto the controllers plugged into this PC.\n");
                }
            }
            else
            {
                sb.Append(o.Message).Append('\n');
            }

            if (!string.IsNullOrWhiteSpace(o.SafetyBackupPath))
                sb.Append($"\nYour previous setup was saved to:\n{o.SafetyBackupPath}");

            return sb.ToString().TrimEnd();
        }

        private static void WriteOutcome(RestoreOutcome outcome)
        {
            try
            {
                Directory.CreateDirectory(PendingDir);
                File.WriteAllText(ResultFile, JsonSerializer.Serialize(outcome, s_json));
            }
            catch { }
        }

        // ---------------------------------------------------------------------
        // Path remapping
        // ---------------------------------------------------------------------

        /// <summary>
        /// Builds the old-root to new-root map, ordered longest first so a folder under Documents\HangarControl is remapped as itself rather than as part of \Users\Name.
        /// </summary>
        private static List<(string OldRoot, string NewRoot)> BuildPrefixMap(BackupManifest m, string newDocs, string newAppData, string newLocal, string newProfile)
        {
            var pairs = new List<(string OldRoot, string NewRoot)>();

            void Add(string oldPath, string newPath)
            {
                string o = NormalizeRoot(oldPath);
                string n = NormalizeRoot(newPath);
                if (o.Length == 0 || n.Length == 0 || string.Equals(o, n, StringComparison.OrdinalIgnoreCase))
                    return;
                if (pairs.Any(p => string.Equals(p.OldRoot, o, StringComparison.OrdinalIgnoreCase)))
                    return;
                pairs.Add((o, n));
            }

            Add(m.DocumentsRoot, newDocs);
            Add(m.AppDataRoot, newAppData);
            Add(m.LocalAppDataRoot, newLocal);
            Add(m.UserProfile, newProfile);

            return pairs.OrderByDescending(p => p.OldRoot.Length).ToList();
        }

        private static string RemapPath(string path, List<(string OldRoot, string NewRoot)> map)
        {
            string normalized = NormalizeRoot(path);

            foreach (var (oldRoot, newRoot) in map)
            {
                if (string.Equals(normalized, oldRoot, StringComparison.OrdinalIgnoreCase))
                    return newRoot;
                if (normalized.StartsWith(oldRoot + "\\", StringComparison.OrdinalIgnoreCase))
                    return newRoot + normalized.Substring(oldRoot.Length);
            }

            return normalized;
        }

        /// <summary>
        /// JSON serialises a path as C:\\Users\\Name; a plain string would as C:\Users\Name. Both spellings are replaced.
        /// </summary>
        private static PathRewriter BuildRewriter(List<(string OldRoot, string NewRoot)> map)
        {
            // Every distinct path value that appears, in each of its spellings, mapped to its replacement.
            var replacements = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            void AddForms(string oldEsc, string newEsc)
            {
                // Each form is matched only when followed by an escaped separator or the closing
                // quote, so a longer folder name that merely starts the same way is left alone.
                replacements.TryAdd(oldEsc + @"\\", newEsc + @"\\");
                replacements.TryAdd(oldEsc + "\"", newEsc + "\"");
            }

            void Seed(string old, string @new)
            {
                AddForms(JsonEncodedText.Encode(old).ToString(), JsonEncodedText.Encode(@new).ToString());
                AddForms(old.Replace(@"\", @"\\"), @new.Replace(@"\", @"\\"));
            }

            foreach (var (oldRoot, newRoot) in map)
                Seed(oldRoot, newRoot);

            string pattern = string.Join("|", replacements.Keys.OrderByDescending(k => k.Length).Select(Regex.Escape));
            var regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            return new PathRewriter { Pattern = regex, Replacements = replacements };
        }

        private static void RewriteFile(string file, PathRewriter rewriter)
        {
            try
            {
                var info = new FileInfo(file);
                if (!info.Exists || info.Length == 0 || info.Length > MaxRewriteBytes)
                    return;

                byte[] raw = File.ReadAllBytes(file);
                bool bom = raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF;
                var utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

                string text = utf8.GetString(raw, bom ? 3 : 0, raw.Length - (bom ? 3 : 0));
                if (!rewriter.Pattern.IsMatch(text))
                    return;

                string replaced = rewriter.Pattern.Replace(text, match =>
                    rewriter.Replacements.TryGetValue(match.Value, out string? r) ? r : match.Value);

                if (string.Equals(replaced, text, StringComparison.Ordinal))
                    return;

                byte[] output = utf8.GetBytes(replaced);
                using FileStream stream = new(file, FileMode.Create, FileAccess.Write, FileShare.None);
                if (bom)
                    stream.Write(new byte[] { 0xEF, 0xBB, 0xBF }, 0, 3);
                stream.Write(output, 0, output.Length);
            }
            catch (Exception ex)
            {
                HcLog.Trace("HcBackupService", $"[HcBackupService] Path rewrite skipped for {file}: {ex.Message}");
            }
        }

        private sealed class PathRewriter
        {
            public Regex Pattern = null!;
            public Dictionary<string, string> Replacements = null!;
        }

        // ---------------------------------------------------------------------
        // Settings paths
        // ---------------------------------------------------------------------

        private static string GetSettingValue(SettingsStore.Data s, string key) => key switch
        {
            "ProfilesPath" => s.ProfilesPath ?? string.Empty,
            "CalibrationPath" => s.CalibrationPath ?? string.Empty,
            "AppHangarPath" => s.AppHangarPath ?? string.Empty,
            "DeviceLayoutsPath" => s.DeviceLayoutsPath ?? string.Empty,
            "ModsHangarPath" => s.ModsHangarPath ?? string.Empty,
            "MsfsConfigProfilesPath" => s.MsfsConfigProfilesPath ?? string.Empty,
            _ => string.Empty
        };

        /// <summary>
        /// The path a user-chosen root resolves to on THIS PC, or an empty string for an unknown key.
        /// </summary>
        private static string ResolveRelocatableRoot(string key) => key switch
        {
            "ProfilesPath" => StoragePaths.ProfilesRootPath(),
            "CalibrationPath" => StoragePaths.CalibrationRootPath(),
            "AppHangarPath" => StoragePaths.AppHangarRootPath(),
            "DeviceLayoutsPath" => StoragePaths.DeviceLayoutsRootPath(),
            "ModsHangarPath" => StoragePaths.ModsHangarRootPath(),
            "MsfsConfigProfilesPath" => StoragePaths.MsfsConfigProfilesRootPath(),
            _ => string.Empty
        };

        private static string DefaultFolderFor(string key) => key switch
        {
            "ProfilesPath" => "Profiles",
            "CalibrationPath" => "Calibration",
            "AppHangarPath" => "AppHangar",
            "DeviceLayoutsPath" => "DeviceLayouts",
            "ModsHangarPath" => "ModsHangar",
            "MsfsConfigProfilesPath" => "MsfsConfigProfiles",
            "SnapshotPath" => "Snapshots",
            "DocumentationPath" => "Documentation",
            "LoggingPath" => "Logging",
            _ => "Restored"
        };

        private static string FriendlyName(string key) => key switch
        {
            "ProfilesPath" => "Profiles",
            "CalibrationPath" => "Calibration",
            "AppHangarPath" => "App Hangar",
            "DeviceLayoutsPath" => "Device Layouts",
            "ModsHangarPath" => "Mods Hangar",
            "MsfsConfigProfilesPath" => "MSFS Config Profiles",
            "SnapshotPath" => "Snapshots",
            "DocumentationPath" => "Documentation",
            "LoggingPath" => "Logging",
            _ => key
        };

        // ---------------------------------------------------------------------
        // Small helpers
        // ---------------------------------------------------------------------

        private static JsonNode? ReadEntryJson(ZipArchive zip, string entryName)
        {
            try
            {
                ZipArchiveEntry? e = zip.GetEntry(entryName);
                if (e == null)
                    return null;
                using Stream s = e.Open();
                return JsonNode.Parse(s);
            }
            catch
            {
                return null;
            }
        }

        private static string GetJsonString(JsonObject? obj, string key)
        {
            try
            {
                if (obj != null && obj.TryGetPropertyValue(key, out JsonNode? node) &&
                    node is JsonValue v && v.TryGetValue<string>(out string? s))
                    return s ?? string.Empty;
            }
            catch { }
            return string.Empty;
        }

        private static T? ReadJsonFile<T>(string path) where T : class
        {
            try
            {
                return JsonSerializer.Deserialize<T>(File.ReadAllText(path), s_json);
            }
            catch
            {
                return null;
            }
        }

        private static bool TryEnsureDirectory(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                    return false;

                if (!IsPathReachable(path))
                    return false;

                Directory.CreateDirectory(path);
                return Directory.Exists(path);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>A path whose drive is gone would otherwise fail silently at the first write.</summary>
        private static bool IsPathReachable(string path)
        {
            try
            {
                string root = Path.GetPathRoot(Path.GetFullPath(path)) ?? string.Empty;
                if (string.IsNullOrEmpty(root))
                    return false;
                if (root.StartsWith(@"\\", StringComparison.Ordinal))
                    return Directory.Exists(root);
                return new DriveInfo(root).IsReady;
            }
            catch
            {
                return false;
            }
        }

        private static string? SafeCombine(string root, string relative)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(relative))
                    return null;

                string combined = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));

                // A crafted zip entry of ..\..\Startup must not escape the folder being restored into.
                if (!IsUnder(combined, root) || SamePath(combined, root))
                    return null;

                return combined;
            }
            catch
            {
                return null;
            }
        }

        private static bool IsUnder(string candidate, string root)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(candidate) || string.IsNullOrWhiteSpace(root))
                    return false;

                string r = Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                string c = Path.GetFullPath(candidate).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                return c.StartsWith(r, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        // Compares full paths, so two spellings of the same folder match.
        private static bool SamePath(string a, string b)
        {
            try
            {
                return string.Equals(
                    Path.GetFullPath(a).TrimEnd('\\', '/'),
                    Path.GetFullPath(b).TrimEnd('\\', '/'),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private static string NormalizeRoot(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;
            try
            {
                return Path.GetFullPath(path.Trim()).TrimEnd('\\', '/');
            }
            catch
            {
                return path.Trim().TrimEnd('\\', '/');
            }
        }

        /// <summary>
        /// The zip format stores dates only from 1980 to 2107, so a file time outside that range is
        /// clamped rather than failing the backup.
        /// </summary>
        private static DateTimeOffset ClampZipTimestamp(DateTime local)
        {
            var floor = new DateTime(1980, 1, 2);
            var ceiling = new DateTime(2107, 12, 30);
            if (local < floor)
                local = floor;
            else if (local > ceiling)
                local = ceiling;
            return new DateTimeOffset(local);
        }

        private static void PruneSafetyBackups()
        {
            try
            {
                var dir = new DirectoryInfo(SafetyBackupFolder);
                foreach (FileInfo old in dir.GetFiles("Before-Restore-*.zip").OrderByDescending(f => f.CreationTimeUtc).Skip(SafetyBackupsToKeep).ToList())
                    DeleteFile(old.FullName);
            }
            catch { }
        }

        private static string SafeAppVersion()
        {
            try { return UpdateService.GetCurrentVersion(); }
            catch { return string.Empty; }
        }

        // The installer version carries a build stamp and sometimes a prerelease tag ("1.31.5", "1.31.5+build.1");
        // strip both before comparing so the result does not depend on how the build was labelled.
        private static Version? ParseVersion(string v)
        {
            if (string.IsNullOrWhiteSpace(v))
                return null;
            string core = v.Split('+', '-', ' ')[0];
            return Version.TryParse(core, out Version? parsed) ? parsed : null;
        }

        private static void DeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    FileOps.ClearReadOnly(path);
                    File.Delete(path);
                }
            }
            catch { }
        }

        // ---------------------------------------------------------------------
        // Data
        // ---------------------------------------------------------------------

        public sealed class BackupManifest
        {
            public DateTime CreatedUtc { get; set; }
            public int FileCount { get; set; }
            public long TotalBytes { get; set; }
            public string Format { get; set; } = FormatName;
            public int FormatVersion { get; set; } = CurrentFormatVersion;
            public string AppVersion { get; set; } = string.Empty;
            public string MachineName { get; set; } = string.Empty;
            public string UserProfile { get; set; } = string.Empty;
            public string DocumentsRoot { get; set; } = string.Empty;
            public string AppDataRoot { get; set; } = string.Empty;
            public string LocalAppDataRoot { get; set; } = string.Empty;
            public List<BackupRoot> Roots { get; set; } = new List<BackupRoot>();
            public List<string> SkippedFiles { get; set; } = new List<string>();
            public List<DeviceHint> Devices { get; set; } = new List<DeviceHint>();
        }

        public sealed class DeviceHint
        {
            public Guid Id { get; set; }
            public int VendorId { get; set; }
            public int ProductId { get; set; }
            public string Name { get; set; } = string.Empty;
        }

        public sealed class BackupRoot
        {
            public string? SettingKey { get; set; }
            public int FileCount { get; set; }
            public string Key { get; set; } = string.Empty;
            public string EntryPrefix { get; set; } = string.Empty;
            public string SourcePath { get; set; } = string.Empty;
        }

        public sealed class RestoreOutcome
        {
            public bool Success { get; set; }
            public int FilesRestored { get; set; }
            public DateTime BackupCreatedUtc { get; set; }
            public bool FromOtherPc { get; set; }
            public string Message { get; set; } = string.Empty;
            public string SafetyBackupPath { get; set; } = string.Empty;
            public string SourceMachine { get; set; } = string.Empty;
            public List<string> ResetPaths { get; set; } = new List<string>();
        }

        private sealed class PendingRestore
        {
            public DateTime StagedUtc { get; set; }
            public string SourceZip { get; set; } = string.Empty;
            public string SafetyBackupPath { get; set; } = string.Empty;
        }
    }
}
