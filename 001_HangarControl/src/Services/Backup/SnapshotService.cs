/*
 * Creates, lists, restores and prunes content-addressed snapshots of chosen folders and files.
 * Creation enumerates the selected paths, hashes each file and stores only content the store
 * lacks, then writes the snapshot's metadata last. Progress goes out through one SnapshotProgress
 * object that is updated in place. Settings decide whether a new snapshot is refused, or older
 * ones are deleted, when the count, age or size limits are reached. Deleting removes the metadata
 * folder and then the blobs no remaining snapshot lists, and restoring writes each file back to
 * its recorded path and checks its hash again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using HangarControl.Diagnostics.Services;
using HangarControl.Models;

namespace HangarControl.Services
{
    /// <summary>
    /// Snapshots of folders and files: each file's content is stored once in a shared store under
    /// its SHA-256 (gzip-compressed unless it is already a compressed format), and each snapshot
    /// keeps a list of paths and hashes, so unchanged files cost nothing in later snapshots.
    /// Layout under the snapshot folder: snapshot-settings.json, store/ab/abcd…[.gz],
    /// snapshots/&lt;id&gt;/snapshot.json.
    /// </summary>
    public class SnapshotService
    {
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
        /// <summary>
        /// Extensions whose content gains little from gzip; when SkipCompressedFiles is set, these
        /// are stored raw even in a compressed snapshot. The set ignores case, so .PNG matches.
        /// </summary>
        private static readonly HashSet<string> AlreadyCompressed = new(StringComparer.OrdinalIgnoreCase)
        {
            ".zip", ".7z", ".rar", ".gz", ".cab", ".jpg", ".jpeg", ".png", ".dds", ".ktx2", ".mp3", ".ogg", ".wav", ".mp4", ".fsarchive"
        };

        /// <summary>
        /// Every path is recomputed from StoragePaths on each access.
        /// </summary>
        private static string Root => StoragePaths.SnapshotRootPath();
        private static string SettingsFile => Path.Combine(Root, "snapshot-settings.json");
        private static string StoreFolder => Path.Combine(Root, "store");
        private static string SnapshotsFolder => Path.Combine(Root, "snapshots");

        /// <summary>
        /// A missing or unreadable file yields defaults. Built-in presets never come from the file:
        /// any stored ones are removed and the current built-ins are put at the front.
        /// StorageLocation is set to the root on every load.
        /// </summary>
        public SnapshotSettings LoadSettings()
        {
            SnapshotSettings? settings = null;
            try
            {
                if (File.Exists(SettingsFile))
                    settings = JsonSerializer.Deserialize<SnapshotSettings>(File.ReadAllText(SettingsFile), JsonOptions);
            }
            catch (Exception ex)
            {
                HcLog.Trace(nameof(SnapshotService), $"Snapshot settings unreadable, using defaults: {ex.Message}");
            }
            settings ??= new SnapshotSettings();
            settings.Presets.RemoveAll(p => p.IsBuiltIn);
            settings.Presets.InsertRange(0, BuiltInPresets());
            settings.StorageLocation = Root;
            return settings;
        }

        public void SaveSettings(SnapshotSettings settings)
        {
            Directory.CreateDirectory(Root);
            // The JSON round trip makes a deep copy, so removing the built-in presets before
            // writing leaves the caller's object untouched.
            var copy = JsonSerializer.Deserialize<SnapshotSettings>(JsonSerializer.Serialize(settings, JsonOptions), JsonOptions)!;
            copy.Presets.RemoveAll(p => p.IsBuiltIn);
            File.WriteAllText(SettingsFile, JsonSerializer.Serialize(copy, JsonOptions));
        }

        /// <summary>
        /// A folder getter that throws gives an empty path, and such entries are filtered out.
        /// RecursionDepth -1 means FilesIn has no depth limit.
        /// </summary>
        private static IEnumerable<SnapshotPreset> BuiltInPresets()
        {
            SnapshotDirectory Dir(Func<string> path, string name)
            {
                string p;
                try { p = path(); } catch { p = ""; }
                return new SnapshotDirectory { Path = p, DisplayName = name, RecursionDepth = -1 };
            }
            yield return new SnapshotPreset
            {
                Name = "HangarControl Configuration",
                Description = "Control binding profiles, calibration, App Hangar and device layouts",
                IsBuiltIn = true,
                Directories = new List<SnapshotDirectory>
                {
                    Dir(StoragePaths.ProfilesRootPath, "Profiles"),
                    Dir(StoragePaths.CalibrationRootPath, "Calibration"),
                    Dir(StoragePaths.AppHangarRootPath, "App Hangar"),
                    Dir(StoragePaths.DeviceLayoutsRootPath, "Device Layouts")
                }.Where(d => d.Path.Length > 0).ToList()
            };
        }

        /// <summary>
        /// Walks the same enumeration a snapshot would. The stored-size estimate is the raw total,
        /// with neither deduplication nor compression taken into account.
        /// </summary>
        public SnapshotEstimate EstimateSnapshot(List<SnapshotDirectory> directories)
        {
            var estimate = new SnapshotEstimate();
            foreach (var file in EnumerateFiles(directories))
            {
                estimate.FileCount++;
                estimate.TotalBytes += new FileInfo(file).Length;
            }
            estimate.EstimatedStoredBytes = estimate.TotalBytes;
            return estimate;
        }

        /// <summary>
        /// Subfolders whose snapshot.json cannot be read are traced and skipped. The result is
        /// newest first, which GetSnapshotsBeyondLimits relies on.
        /// </summary>
        public List<SnapshotMetadata> ListSnapshots()
        {
            var result = new List<SnapshotMetadata>();
            if (!Directory.Exists(SnapshotsFolder))
                return result;
            foreach (var dir in Directory.GetDirectories(SnapshotsFolder))
            {
                try
                {
                    var meta = JsonSerializer.Deserialize<SnapshotMetadata>(File.ReadAllText(Path.Combine(dir, "snapshot.json")), JsonOptions);
                    if (meta != null) result.Add(meta);
                }
                catch (Exception ex)
                {
                    HcLog.Trace(nameof(SnapshotService), $"Skipping unreadable snapshot '{dir}': {ex.Message}");
                }
            }
            return result.OrderByDescending(s => s.CreatedUtc).ToList();
        }

        /// <summary>
        /// The work runs on the thread pool. The token is checked before the start and between
        /// files. After a cancellation, blobs already written stay in the store, but no
        /// snapshot.json exists, so ListSnapshots does not show the run.
        /// </summary>
        public Task<SnapshotMetadata> CreateSnapshotAsync(string name, string description, List<SnapshotDirectory> directories,
            bool compress, string? presetName = null, IProgress<SnapshotProgress>? progress = null, CancellationToken cancellationToken = default)
        {
            return Task.Run(() =>
            {
                var settings = LoadSettings();
                // PreventNew asks for room for one more snapshot. With MaxSnapshotCount 5 and five
                // snapshots, Skip(4) returns one, so creation is refused.
                if (settings.CleanupBehavior == CleanupBehavior.PreventNew && GetSnapshotsBeyondLimits(settings, 1).Count > 0)
                    throw new InvalidOperationException("The snapshot limits set in Snapshot Settings are reached. Delete older snapshots or raise the limits first.");

                // The same report object is changed and reported again at each step, so a handler
                // that keeps it will see later values.
                var report = new SnapshotProgress { Phase = SnapshotPhase.Scanning };
                progress?.Report(report);
                var files = EnumerateFiles(directories).ToList();
                report.TotalFiles = files.Count;

                var meta = new SnapshotMetadata
                {
                    Id = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..6]}",
                    Name = name,
                    Description = description,
                    PresetName = presetName,
                    CreatedUtc = DateTime.UtcNow,
                    Compressed = compress,
                    Directories = directories.Select(d => new SnapshotDirectory { Path = d.Path, DisplayName = d.DisplayName, IsFile = d.IsFile, RecursionDepth = d.RecursionDepth }).ToList()
                };
                // Hashes already counted for this snapshot, so content shared by several files
                // adds its stored size only once.
                var storedHashes = new HashSet<string>();
                foreach (var file in files)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    report.CurrentFile = file;
                    report.Phase = SnapshotPhase.Hashing;
                    progress?.Report(report);

                    var info = new FileInfo(file);
                    var hash = HashFile(file);
                    // Content already stored, by this snapshot or an earlier one, is not written
                    // again. The compress choice applies only to new blobs, so an existing blob
                    // keeps its earlier form.
                    if (BlobPath(hash) == null)
                    {
                        report.Phase = compress ? SnapshotPhase.Compressing : SnapshotPhase.Copying;
                        progress?.Report(report);
                        StoreBlob(file, hash, compress && !(settings.SkipCompressedFiles && AlreadyCompressed.Contains(info.Extension)));
                    }
                    if (storedHashes.Add(hash))
                        meta.CompressedSizeBytes += new FileInfo(BlobPath(hash)!).Length;
                    meta.Files.Add(new SnapshotFileEntry { Path = file, Hash = hash, Size = info.Length, LastWriteUtc = info.LastWriteTimeUtc });
                    meta.TotalSizeBytes += info.Length;
                    report.FilesProcessed++;
                }
                meta.FileCount = meta.Files.Count;

                // Verification checks only that each blob file exists, not its content.
                report.Phase = SnapshotPhase.Verifying;
                progress?.Report(report);
                foreach (var hash in storedHashes)
                    if (BlobPath(hash) == null)
                        throw new IOException($"Stored copy {hash} is missing after writing it.");

                var folder = Path.Combine(SnapshotsFolder, meta.Id);
                Directory.CreateDirectory(folder);
                // snapshot.json is written after all blobs, so a snapshot is listed only once its
                // content is in the store.
                File.WriteAllText(Path.Combine(folder, "snapshot.json"), JsonSerializer.Serialize(meta, JsonOptions));
                HcLog.Info(nameof(SnapshotService), "SNAP-001", $"Snapshot '{name}' created: {meta.FileCount} files, {meta.CompressedSizeBytes} bytes stored");

                // Pruning happens after the write and never removes the snapshot just made, even
                // when that snapshot alone breaks a limit.
                if (settings.CleanupBehavior == CleanupBehavior.DeleteOldest)
                    foreach (var old in GetSnapshotsBeyondLimits(settings, 0).Where(s => s.Id != meta.Id))
                        DeleteSnapshot(old);

                report.Phase = SnapshotPhase.Complete;
                progress?.Report(report);
                return meta;
            }, cancellationToken);
        }

        /// <summary>
        /// The oldest snapshots that break the count, age or size limit, taking room for
        /// `adding` more snapshots into account.
        /// </summary>
        public List<SnapshotMetadata> GetSnapshotsBeyondLimits(SnapshotSettings settings, int adding)
        {
            var all = ListSnapshots(); // newest first
            var beyond = new List<SnapshotMetadata>();
            // The age limit marks every snapshot older than MaxAgeDays days, whatever adding is.
            if (settings.MaxAgeDays > 0)
                beyond.AddRange(all.Where(s => s.CreatedUtc < DateTime.UtcNow.AddDays(-settings.MaxAgeDays)));
            // The count limit keeps the newest MaxSnapshotCount minus adding: with limit 5 and
            // adding 1, the four newest are kept and the fifth and older are marked.
            if (settings.MaxSnapshotCount > 0)
                beyond.AddRange(all.Skip(Math.Max(0, settings.MaxSnapshotCount - adding)));
            // Sizes add up from newest to oldest, and each snapshot at which the total exceeds the
            // limit is marked (or reaches it, when adding). With limit 100 and sizes 40, 50, 30,
            // only the third is marked, at a total of 120.
            if (settings.MaxStorageSizeBytes > 0)
            {
                long size = 0;
                foreach (var s in all)
                {
                    size += s.CompressedSizeBytes;
                    if (size > settings.MaxStorageSizeBytes || (adding > 0 && size >= settings.MaxStorageSizeBytes))
                        beyond.Add(s);
                }
            }
            // Distinct drops snapshots marked by more than one limit. The result is oldest first,
            // so DeleteOldest removes the oldest first.
            return beyond.Distinct().OrderBy(s => s.CreatedUtc).ToList();
        }

        public void DeleteSnapshot(SnapshotMetadata snapshot)
        {
            // The metadata folder goes first, so the ListSnapshots call below sees only the
            // remaining snapshots.
            var folder = Path.Combine(SnapshotsFolder, snapshot.Id);
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);

            // Stored copies no other snapshot refers to are removed.
            var inUse = new HashSet<string>(ListSnapshots().SelectMany(s => s.Files).Select(f => f.Hash));
            foreach (var hash in snapshot.Files.Select(f => f.Hash).Distinct())
            {
                var blob = BlobPath(hash);
                if (blob != null && !inUse.Contains(hash))
                    File.Delete(blob);
            }
            HcLog.Info(nameof(SnapshotService), "SNAP-002", $"Snapshot '{snapshot.Name}' deleted");
        }

        /// <summary>
        /// Writes every file of the snapshot back to its original path and checks its hash.
        /// </summary>
        public Task RestoreSnapshotAsync(SnapshotMetadata snapshot, IProgress<SnapshotProgress>? progress = null, CancellationToken cancellationToken = default)
        {
            // Missing blobs are checked for every file before anything is written, so a gap in the
            // store aborts the restore without touching any target.
            return Task.Run(() =>
            {
                var report = new SnapshotProgress { RestorePhase = RestorePhase.Preparing, TotalFiles = snapshot.Files.Count };
                progress?.Report(report);
                var missing = snapshot.Files.Where(f => BlobPath(f.Hash) == null).Select(f => f.Path).ToList();
                if (missing.Count > 0)
                    throw new IOException($"The snapshot store lacks {missing.Count} file(s), first: {missing[0]}");

                foreach (var file in snapshot.Files)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    report.CurrentFile = file.Path;
                    var blob = BlobPath(file.Hash)!;
                    report.RestorePhase = blob.EndsWith(".gz") ? RestorePhase.Decompressing : RestorePhase.Copying;
                    progress?.Report(report);

                    // The target folder is created if needed, and the existing file goes through
                    // FileOps.RemoveBeforeOverwrite before a new one is written.
                    Directory.CreateDirectory(Path.GetDirectoryName(file.Path)!);
                    FileOps.RemoveBeforeOverwrite(file.Path);
                    using (var input = OpenBlob(blob))
                    using (var output = File.Create(file.Path))
                        input.CopyTo(output);
                    // Writing sets the modification time to now, so the recorded time is put back
                    // afterwards.
                    File.SetLastWriteTimeUtc(file.Path, file.LastWriteUtc);

                    report.RestorePhase = RestorePhase.Verifying;
                    // A mismatch stops the restore; files before it are already restored and those
                    // after it are untouched.
                    if (HashFile(file.Path) != file.Hash)
                        throw new IOException($"'{file.Path}' does not match the snapshot after restoring it.");
                    report.FilesProcessed++;
                    progress?.Report(report);
                }
                report.RestorePhase = RestorePhase.Complete;
                progress?.Report(report);
                HcLog.Info(nameof(SnapshotService), "SNAP-003", $"Snapshot '{snapshot.Name}' restored: {snapshot.Files.Count} files");
            }, cancellationToken);
        }

        /// <summary>
        /// Paths are made absolute and deduplicated ignoring case across all entries, so a file
        /// reached through two selected folders is listed once. Missing paths are skipped. The
        /// enumeration is lazy, and CreateSnapshotAsync turns it into a list before hashing.
        /// </summary>
        private static IEnumerable<string> EnumerateFiles(IEnumerable<SnapshotDirectory> directories)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var dir in directories)
            {
                if (dir.IsFile)
                {
                    if (File.Exists(dir.Path) && seen.Add(Path.GetFullPath(dir.Path)))
                        yield return Path.GetFullPath(dir.Path);
                    continue;
                }
                if (!Directory.Exists(dir.Path))
                    continue;
                foreach (var file in FilesIn(Path.GetFullPath(dir.Path), dir.RecursionDepth))
                    if (seen.Add(file))
                        yield return file;
            }
        }

        /// <summary>
        /// Depth counts folder levels below this one: 0 lists only this folder's files, and 1 adds
        /// one level of subfolders. A negative depth stays -1 and has no limit. A folder that
        /// denies access yields nothing, and subfolders that are reparse points are not followed.
        /// </summary>
        private static IEnumerable<string> FilesIn(string folder, int depth)
        {
            string[] files, subfolders;
            try
            {
                files = Directory.GetFiles(folder);
                subfolders = depth == 0 ? Array.Empty<string>() : Directory.GetDirectories(folder);
            }
            catch (UnauthorizedAccessException)
            {
                yield break;
            }
            foreach (var f in files)
                yield return f;
            foreach (var sub in subfolders)
            {
                if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) != 0)
                    continue;
                foreach (var f in FilesIn(sub, depth < 0 ? -1 : depth - 1))
                    yield return f;
            }
        }

        /// <summary>
        /// Gives the lower-case hex SHA-256, 64 characters long; its first two characters name the
        /// store subfolder.
        /// </summary>
        private static string HashFile(string path)
        {
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }

        /// <summary>
        /// A raw blob is preferred over a .gz one with the same hash; null means the content is not
        /// stored.
        /// </summary>
        private static string? BlobPath(string hash)
        {
            var raw = Path.Combine(StoreFolder, hash[..2], hash);
            if (File.Exists(raw)) return raw;
            return File.Exists(raw + ".gz") ? raw + ".gz" : null;
        }

        /// <summary>
        /// The blob is written to a .tmp file and then moved into place, so a file under its final
        /// name is complete. The gzip and file streams are closed before the move, so all data is
        /// flushed.
        /// </summary>
        private static void StoreBlob(string file, string hash, bool compress)
        {
            var target = Path.Combine(StoreFolder, hash[..2], hash) + (compress ? ".gz" : "");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            var temp = target + ".tmp";
            using (var input = File.OpenRead(file))
            using (var output = File.Create(temp))
            {
                if (compress)
                {
                    using var gzip = new GZipStream(output, CompressionLevel.Optimal);
                    input.CopyTo(gzip);
                }
                else
                {
                    input.CopyTo(output);
                }
            }
            File.Move(temp, target, true);
        }

        /// <summary>
        /// The caller disposes the returned stream; disposing the GZipStream also closes the file
        /// beneath it.
        /// </summary>
        private static Stream OpenBlob(string blob)
        {
            var stream = File.OpenRead(blob);
            return blob.EndsWith(".gz") ? new GZipStream(stream, CompressionMode.Decompress) : stream;
        }
    }
}
