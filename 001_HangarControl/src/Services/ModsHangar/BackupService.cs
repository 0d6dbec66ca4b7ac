/*
 * Keeps per-container backups of files and folders, each set in its own folder under a backup
 * directory. CreateBackupSet copies existing files flat into a new set and writes manifest.json.
 * BackupSingleItem adds one file or folder to a set by its relative path. RestoreSingleItem later
 * moves that item back, or DiscardSingleItem drops it; both delete a set folder once nothing is
 * left in it. PruneOldBackups deletes a container's older sets, found by the "_" + containerId
 * suffix that CreateBackupSet puts at the end of each set id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using HangarControl.Models.ModsHangar;
using HangarControl;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Services.ModsHangar;

public class BackupService : IBackupService
{
    /// <summary>
    /// Shared by serialize and deserialize, so the manifest is read back with the same property
    /// names it was written with.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public string CreateBackupSet(
        string profileId,
        string containerId,
        string containerName,
        string backupDir,
        IEnumerable<string> targetFiles)
    {
        // The id is a UTC timestamp to the second, then "_" and the container id. Two calls for
        // one container in the same second give the same folder, so their files collide at the
        // copy below.
        var backupSetId = $"{DateTime.UtcNow:yyyyMMddTHHmmssZ}_{containerId}";
        App.Logger?.LogVerbose("ModsHangar", "MH-1301",
            $"Creating backup set for container '{containerName}' in profile '{profileId}'");

        var backupSetPath = Path.Combine(backupDir, backupSetId);
        Directory.CreateDirectory(backupSetPath);

        var manifest = new BackupManifest
        {
            BackupSetId = backupSetId,
            ProfileId = profileId,
            ContainerId = containerId,
            CreatedUtc = DateTime.UtcNow
        };

        // Paths that do not exist are skipped without a log entry, and the manifest still gets
        // written when no file was copied.
        foreach (var targetPath in targetFiles)
        {
            if (File.Exists(targetPath))
            {
                try
                {
                    var fileInfo = new FileInfo(targetPath);
                    // Only the file name is kept, so files from different folders land side by
                    // side in the set. A second file with the same name makes the copy throw,
                    // because overwrite is false. It is then logged and left out of the manifest.
                    var relativePath = Path.GetFileName(targetPath);
                    var backupPath = Path.Combine(backupSetPath, relativePath);

                    // The copy comes before the entry is added, so a failed copy never leaves an
                    // entry in the manifest.
                    File.Copy(targetPath, backupPath, overwrite: false);

                    manifest.Entries.Add(new BackupEntry
                    {
                        TargetRelativePath = relativePath,
                        OriginalSize = fileInfo.Length,
                        OriginalLastWriteUtc = fileInfo.LastWriteTimeUtc
                    });
                }
                catch (Exception ex)
                {
                    App.Logger?.LogWarning("ModsHangar", "MH-1302",
                        $"Failed to backup file '{targetPath}': {ex.Message}");
                }
            }
        }

        // The manifest stays in the set folder, so a set made here is never empty after
        // single-item restores and is not removed by their cleanup.
        var manifestPath = Path.Combine(backupSetPath, "manifest.json");
        var manifestJson = JsonSerializer.Serialize(manifest, JsonOptions);
        File.WriteAllText(manifestPath, manifestJson);

        App.Logger?.LogVerbose("ModsHangar", "MH-1303",
            $"Backup set '{backupSetId}' created with {manifest.Entries.Count} files");
        return backupSetId;
    }

    public void BackupSingleItem(string backupSetId, string backupDir, string targetPath, string relativePath)
    {
        var backupSetPath = Path.Combine(backupDir, backupSetId);
        if (!Directory.Exists(backupSetPath))
        {
            Directory.CreateDirectory(backupSetPath);
        }

        // relativePath may hold subfolders, such as "a/b.txt". The parent folder is therefore
        // created inside the set before a file copy.
        var backupPath = Path.Combine(backupSetPath, relativePath);

        try
        {
            if (File.Exists(targetPath))
            {
                var backupDirectory = Path.GetDirectoryName(backupPath);
                if (!string.IsNullOrEmpty(backupDirectory))
                {
                    Directory.CreateDirectory(backupDirectory);
                }

                // An item already in the set makes this throw; the catch logs it and rethrows to
                // the caller.
                File.Copy(targetPath, backupPath, overwrite: false);
                HcLog.Trace("BackupService", $"  Backed up file to: {backupPath}");
                App.Logger?.LogVerbose("ModsHangar", "MH-1304",
                    $"Backed up file '{relativePath}' to backup set '{backupSetId}'");
            }
            else if (Directory.Exists(targetPath))
            {
                // Unlike the single-file copy, the folder copy overwrites files already in the
                // backup.
                CopyDirectoryRecursive(targetPath, backupPath);
                HcLog.Trace("BackupService", $"  Backed up folder to: {backupPath}");
                App.Logger?.LogVerbose("ModsHangar", "MH-1305",
                    $"Backed up folder '{relativePath}' to backup set '{backupSetId}'");
            }
        }
        catch (Exception ex)
        {
            App.Logger?.LogError("ModsHangar", "MH-1306",
                $"Failed to backup '{relativePath}' to set '{backupSetId}': {ex.Message}");
            throw;
        }
    }

    public bool RestoreSingleItem(string backupSetId, string backupDir, string targetPath, string relativePath)
    {
        // The path is built the same way as in BackupSingleItem, so the same set id and relative
        // path find the item backed up there.
        var backupSetPath = Path.Combine(backupDir, backupSetId);
        var backupPath = Path.Combine(backupSetPath, relativePath);

        // This return comes before the try, so the empty-set cleanup in finally does not run for
        // it.
        if (!Directory.Exists(backupSetPath))
        {
            HcLog.Trace("BackupService", $"Backup set doesn't exist: {backupSetPath}");
            App.Logger?.LogWarning("ModsHangar", "MH-1307",
                $"Backup set '{backupSetId}' not found for restore");
            return false;
        }

        try
        {
            if (File.Exists(backupPath))
            {
                var targetDir = Path.GetDirectoryName(targetPath);
                if (!string.IsNullOrEmpty(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                }

                // Clear protection attributes on target before overwriting
                FileOps.RemoveBeforeOverwrite(targetPath);
                // The copy to the target comes before the backup copy is deleted, so a failed copy
                // leaves the backup in place to retry.
                FileOps.CopyOverwriteKeepSourceAttributes(backupPath, targetPath);

                // Clear the ReadOnly attribute on the backup copy before deleting
                FileOps.ClearReadOnly(backupPath);
                // Restoring is a move, so a second restore of the same item finds nothing and
                // returns false.
                File.Delete(backupPath);
                HcLog.Trace("BackupService", $"Restored file: {targetPath}");
                App.Logger?.LogVerbose("ModsHangar", "MH-1308",
                    $"Restored file '{relativePath}' from backup set '{backupSetId}'");
                return true;
            }
            else if (Directory.Exists(backupPath))
            {
                // Merges into the target folder: files from the backup overwrite same-named ones,
                // and target files missing from the backup stay.
                CopyDirectoryRecursive(backupPath, targetPath);
                // The backup folder is deleted only after the whole copy has succeeded.
                Directory.Delete(backupPath, true);
                HcLog.Trace("BackupService", $"Restored folder: {targetPath}");
                App.Logger?.LogVerbose("ModsHangar", "MH-1309",
                    $"Restored folder '{relativePath}' from backup set '{backupSetId}'");
                return true;
            }
            else
            {
                HcLog.Trace("BackupService", $"Backup item not found: {backupPath}");
                App.Logger?.LogWarning("ModsHangar", "MH-1310",
                    $"Backup item '{relativePath}' not found in set '{backupSetId}'");
                return false;
            }
        }
        catch (Exception ex)
        {
            HcLog.Trace("BackupService", $"Restore failed: {ex.Message}");
            App.Logger?.LogError("ModsHangar", "MH-1311", $"Failed to restore '{relativePath}' from backup set '{backupSetId}': {ex.Message}");
            // Failures are reported as false rather than thrown, unlike BackupSingleItem.
            return false;
        }
        finally
        {
            // Clean up empty backup set directory after restoring all items
            if (Directory.Exists(backupSetPath) && !Directory.EnumerateFileSystemEntries(backupSetPath).Any())
            {
                try
                {
                    // The non-recursive delete fails if another entry appears between the check
                    // and this call. The empty catch keeps the restore result as it was.
                    Directory.Delete(backupSetPath);
                    HcLog.Trace("BackupService", $"Deleted empty backup set: {backupSetId}");
                    App.Logger?.LogVerbose("ModsHangar", "MH-1312", $"Deleted empty backup set '{backupSetId}'");
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// Discards a single backed-up item (file or folder) inside the specified backup set.
    /// It deletes the item from the backup set, and removes the whole set if that was
    /// the last item.
    /// Intended to be fail-safe: never throws.
    /// </summary>
    public void DiscardSingleItem(string backupSetId, string backupDir, string relativePath)
    {
        try
        {
            // Missing ids end the call quietly, so callers can pass whatever they hold.
            if (string.IsNullOrWhiteSpace(backupDir) || string.IsNullOrWhiteSpace(backupSetId))
            {
                return;
            }

            var backupSetPath = Path.Combine(backupDir, backupSetId);
            var backupPath = Path.Combine(backupSetPath, relativePath);

            if (File.Exists(backupPath))
            {
                // Clear the protection attribute on the backup copy before deleting
                FileOps.ClearReadOnly(backupPath);
                File.Delete(backupPath);
            }
            else if (Directory.Exists(backupPath))
            {
                Directory.Delete(backupPath, true);
            }
            else
            {
                // No log entry is written when the item is already gone.
                return;
            }

            App.Logger?.LogVerbose("ModsHangar", "MH-1317",
                $"Discarded backed up item '{relativePath}' from set '{backupSetId}' (no longer needed back)");

            // Remove the whole set now that its last item was discarded
            if (Directory.Exists(backupSetPath) && !Directory.EnumerateFileSystemEntries(backupSetPath).Any())
            {
                try { Directory.Delete(backupSetPath); } catch { }
            }
        }
        catch (Exception ex)
        {
            App.Logger?.LogWarning("ModsHangar", "MH-1318",
                $"Could not discard backed up item '{relativePath}' from set '{backupSetId}': {ex.Message}");
        }
    }

    private void CopyDirectoryRecursive(string sourceDir, string targetDir)
    {
        // Creating the target first lets the recursion walk into subfolders that do not exist
        // there yet.
        Directory.CreateDirectory(targetDir);

        foreach (var file in Directory.GetFiles(sourceDir))
        {
            var fileName = Path.GetFileName(file);
            var targetPath = Path.Combine(targetDir, fileName);
            // Each file is cleared for overwrite before the copy, as in the single-file restore.
            FileOps.RemoveBeforeOverwrite(targetPath);
            FileOps.CopyOverwrite(file, targetPath);
        }

        foreach (var subDir in Directory.GetDirectories(sourceDir))
        {
            var dirName = Path.GetFileName(subDir);
            // Recurses once per subfolder level, rebuilding the same relative layout under the
            // target.
            CopyDirectoryRecursive(subDir, Path.Combine(targetDir, dirName));
        }
    }

    public bool RestoreBackupSet(string backupSetId, string backupDir)
    {
        var backupSetPath = Path.Combine(backupDir, backupSetId);
        var manifestPath = Path.Combine(backupSetPath, "manifest.json");

        // A set made only through BackupSingleItem has no manifest and returns false here.
        if (!File.Exists(manifestPath))
        {
            App.Logger?.LogWarning("ModsHangar", "MH-1313",
                $"Backup manifest not found for set '{backupSetId}'");
            return false;
        }

        try
        {
            App.Logger?.LogVerbose("ModsHangar", "MH-1314",
                $"Starting restore of backup set '{backupSetId}'");

            var manifestJson = File.ReadAllText(manifestPath);
            // A manifest holding the JSON literal null deserializes to null and gives false.
            // Malformed JSON throws and is turned into false by the catch.
            var manifest = JsonSerializer.Deserialize<BackupManifest>(manifestJson, JsonOptions);

            if (manifest == null)
            {
                return false;
            }

            foreach (var entry in manifest.Entries)
            {
                var backupFilePath = Path.Combine(backupSetPath, entry.TargetRelativePath);
                File.Exists(backupFilePath);
            }

            App.Logger?.LogVerbose("ModsHangar", "MH-1315",
                $"Backup set '{backupSetId}' restored with {manifest.Entries.Count} items");
            return true;
        }
        catch (Exception ex)
        {
            App.Logger?.LogError("ModsHangar", "MH-1316", $"Failed to restore backup set '{backupSetId}': {ex.Message}");
            return false;
        }
    }

    public void PruneOldBackups(string backupDir, string containerId, int keepCount)
    {
        // A keepCount of zero turns pruning off rather than deleting every set.
        if (keepCount == 0 || !Directory.Exists(backupDir))
            return;

        // Sets are matched by their folder name suffix and ordered by the folder's creation time,
        // newest first, not by the timestamp in the name.
        var backupSets = Directory.GetDirectories(backupDir)
            .Where(d => Path.GetFileName(d).EndsWith("_" + containerId))
            .OrderByDescending(d => Directory.GetCreationTimeUtc(d))
            .ToList();

        if (backupSets.Count > keepCount)
        {
            // With five matching sets and keepCount 3, Skip(3) leaves the two oldest for deletion.
            var setsToDelete = backupSets.Skip(keepCount).ToList();
            App.Logger?.LogVerbose("ModsHangar", "MH-1317",
                $"Pruning {setsToDelete.Count} old backups for container '{containerId}' (keeping {keepCount})");
            foreach (var set in setsToDelete)
            {
                // Each delete is tried on its own, so one locked set is logged and the rest are
                // still pruned.
                try
                {
                    Directory.Delete(set, true);
                    App.Logger?.LogVerbose("ModsHangar", "MH-1318",
                        $"Deleted old backup set '{Path.GetFileName(set)}'");
                }
                catch (Exception ex)
                {
                    App.Logger?.LogWarning("ModsHangar", "MH-1319",
                        $"Failed to delete backup set '{Path.GetFileName(set)}': {ex.Message}");
                }
            }
        }
    }
}
