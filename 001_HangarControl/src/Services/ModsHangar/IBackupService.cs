using System.Collections.Generic;

namespace HangarControl.Services.ModsHangar;

/// <summary>
/// Set IDs come from CreateBackupSet and are passed back with the same backupDir in later calls.
/// The single-item calls back up, restore or discard one relative path inside an existing set.
/// </summary>
public interface IBackupService
{
    /// <summary>
    /// Creates a new backup set for the given container.
    /// Returns the backup set ID.
    /// </summary>
    string CreateBackupSet(string profileId, string containerId, string containerName, string backupDir, IEnumerable<string> targetFiles);

    /// <summary>
    /// Restores a backup set. Returns true if successful.
    /// </summary>
    bool RestoreBackupSet(string backupSetId, string backupDir);

    /// <summary>
    /// Prunes old backup sets, keeping the most recent N.
    /// </summary>
    void PruneOldBackups(string backupDir, string containerId, int keepCount);

    /// <summary>
    /// Backs up a single target file that is about to be modified/deleted.
    /// </summary>
    void BackupSingleItem(string backupSetId, string backupDir, string targetPath, string relativePath);

    /// <summary>
    /// Restores a single item from a backup set.
    /// </summary>
    bool RestoreSingleItem(string backupSetId, string backupDir, string targetPath, string relativePath);

    /// <summary>
    /// Discards a single item from a backup set (removes unchanged item).
    /// </summary>
    void DiscardSingleItem(string backupSetId, string backupDir, string relativePath);
}
