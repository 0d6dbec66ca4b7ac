using System.IO;
using System.IO.Compression;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;

namespace HangarControl.Diagnostics.Services;

/// <summary>
/// Cleans up logs left by older builds:
/// <list type="number">
/// <item><description>Old module log folders (holding only <c>yyyy-MM</c> month folders with log files) under the
/// logging path are removed; their files still within retention are first kept in <c>legacy-logs.zip</c>.</description></item>
/// <item><description>The pre-module standalone log folder (<c>%LOCALAPPDATA%\NortaLin\HangarControl\logs</c>)
/// and old <c>support_bundle_*.zip</c> files are cleaned up.</description></item>
/// <item><description>The <c>Outbox</c> folder is never touched.</description></item>
/// </list>
/// </summary>
public static class LogMigration
{
    private const string LegacyArchiveName = "legacy-logs.zip";

    public static void RunInBackground(ILogService logger, LoggingSettings settings)
    {
        _ = Task.Run(async () =>
        {
            // Give startup a head start before touching the disk.
            await Task.Delay(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
            // At most 60 one-second polls, so the disk is touched no later than about 70 s after
            // launch.
            for (var i = 0; i < 60 && !logger.IsStorageReady; i++)
            {
                await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
            }
            // If storage never became ready, the whole cleanup is skipped for this launch and
            // nothing is archived or deleted.
            if (!logger.IsStorageReady)
            {
                return;
            }
            try
            {
                Run(logger, settings);
            }
            catch (Exception ex)
            {
                // Any exception from the cleanup is logged here and never reaches the caller,
                // because the task is fire-and-forget.
                logger.LogWarning("Logging", "LOG-MIGRATE-FAIL", "Legacy log cleanup did not complete", ex);
            }
        });
    }

    /// <summary>
    /// A rotated name such as "app.log.1" has the extension ".1", so names containing ".log." or
    /// ".jsonl." also count.
    /// </summary>
    private static bool IsLogFile(FileInfo f) =>
        f.Extension.Equals(".log", StringComparison.OrdinalIgnoreCase)
        || f.Extension.Equals(".jsonl", StringComparison.OrdinalIgnoreCase)
        || f.Name.Contains(".log.", StringComparison.OrdinalIgnoreCase)
        || f.Name.Contains(".jsonl.", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This matches only the shape "yyyy-MM" (four digits, dash, two digits); the digits are not
    /// checked as a real month.
    /// </summary>
    private static bool IsMonthFolderName(string name) =>
        name.Length == 7 && name[4] == '-' && name.Take(4).All(char.IsDigit) && name.Skip(5).All(char.IsDigit);

    /// <summary>
    /// True only when every subfolder is a month folder with no nested folders and only log files,
    /// every top-level file is a log file, and at least one month folder holds a file. An empty
    /// folder gives false.
    /// </summary>
    internal static bool LooksLikeLegacyModuleFolder(string dir)
    {
        try
        {
            var di = new DirectoryInfo(dir);
            var sawLogContent = false;
            foreach (var sub in di.GetDirectories())
            {
                if (!IsMonthFolderName(sub.Name))
                {
                    return false;
                }
                if (sub.GetDirectories().Length > 0)
                {
                    return false;
                }
                var files = sub.GetFiles();
                if (files.Any(f => !IsLogFile(f)))
                {
                    return false;
                }
                if (files.Length > 0)
                {
                    sawLogContent = true;
                }
            }
            if (di.GetFiles().Any(f => !IsLogFile(f)))
            {
                return false;
            }
            // Only a folder with actual log files in its month folders qualifies.
            return sawLogContent;
        }
        catch
        {
            // An unreadable folder counts as not legacy, so it is never deleted.
            return false;
        }
    }

    // A user pointing the logging path at their profile root (or the default HangarControl folder)
    // would otherwise get their profiles and hangars swept away as "legacy" content.
    // One marker hit is enough.
    private static bool RootLooksLikeUserData(string root)
    {
        try
        {
            if (File.Exists(Path.Combine(root, "Profiles", "index.json")))
            {
                return true;
            }
            if (File.Exists(Path.Combine(root, "index.json")))
            {
                return true;
            }
            if (Directory.Exists(Path.Combine(root, "Hangers")))
            {
                return true;
            }
            if (Directory.Exists(Path.Combine(root, "Profiles")))
            {
                return true;
            }
            // Only the root is normalised with GetFullPath; both sides lose trailing separators
            // and are compared case-insensitively.
            var defaultRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal), "HangarControl");
            if (string.Equals(
                    Path.GetFullPath(root).TrimEnd('\\', '/'),
                    defaultRoot.TrimEnd('\\', '/'),
                    StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        catch
        {
            // Unreadable markers: proceed; the per-folder check below is still in force.
        }
        return false;
    }

    /// <summary>
    /// The order is fixed: collect the recent files from every source, archive them, and only then
    /// delete. An archive failure returns before any deletion.
    /// </summary>
    public static void Run(ILogService logger, LoggingSettings settings)
    {
        var removedFolders = 0;
        var deletedFiles = 0;
        var archivedFiles = 0;
        long freedBytes = 0;

        // The result always lies between 7 and 30. For example, RetentionDays 3 gives 7, 14 gives
        // 14 and 45 gives 30.
        var retainDays = Math.Clamp(Math.Max(settings.RetentionDays, 7), 1, 30);
        // Log files written at or after this instant go into the archive; older ones are only
        // deleted.
        var cutoffUtc = DateTime.UtcNow.AddDays(-retainDays);

        // Everything kept alive in the archive, gathered before any folder is removed.
        var keepers = new List<(FileInfo File, string EntryName)>();

        var loggingRoot = logger.LogDirectory;
        // Only folders that prove themselves: a shared "Logs" folder can hold other modules'
        // files, so *.log / *.jsonl / date-named folders there are not ours to pick up.
        var legacyRoots = new List<string>();

        // 1) An older build's sibling folders under the logging path.
        //    Guarded: a user can also point the logging path at their profile root, and then its
        //    sibling folders are NOT old logs. A folder only counts when it looks like a module's
        //    log folder, and the log root itself must not look like user data.
        if (Directory.Exists(loggingRoot) && !RootLooksLikeUserData(loggingRoot))
        {
            // Only the direct children of the logging root are examined.
            foreach (var child in Directory.GetDirectories(loggingRoot))
            {
                // "Outbox" holds the queued reports and is never an old log folder.
                // Explicit here on top of the folder check: report payloads are the one thing
                // this task must never delete.
                if (string.Equals(Path.GetFileName(child), "Outbox", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Each skipped folder is logged at verbose level, so a left-alone folder can be
                // traced.
                if (!LooksLikeLegacyModuleFolder(child))
                {
                    logger.LogVerbose("Logging", "LOG-MIGRATE-SKIP", $"Left alone, not an old log folder: {child}");
                    continue;
                }

                legacyRoots.Add(child);
            }

            foreach (var root in legacyRoots)
            {
                FileInfo[] all;
                try
                {
                    all = new DirectoryInfo(root).GetFiles("*", SearchOption.AllDirectories);
                }
                catch
                {
                    continue;
                }
                foreach (var fi in all)
                {
                    if (!IsLogFile(fi))
                    {
                        continue;
                    }
                    if (fi.LastWriteTimeUtc >= cutoffUtc)
                    {
                        // The entry name is relative to the logging root and uses '/', for example
                        // "ModA/yyyy-MM/app.log". A stable name is what lets a later run recognise
                        // an entry it already has.
                        keepers.Add((fi, Path.GetRelativePath(loggingRoot, fi.FullName).Replace('\\', '/')));
                    }
                }
            }
        }
        else if (Directory.Exists(loggingRoot))
        {
            logger.LogWarning(
                "Logging",
                "LOG-MIGRATE-ROOT",
                $"Old log cleanup skipped: the logging folder {loggingRoot} holds other HangarControl data");
        }

        // 2) The pre-module standalone log folder.
        string? standaloneLogsDir = null;
        try
        {
            var standalone = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "NortaLin", "HangarControl", "logs");
            if (Directory.Exists(standalone))
            {
                standaloneLogsDir = standalone;
                foreach (var fi in new DirectoryInfo(standalone).GetFiles("*", SearchOption.AllDirectories))
                {
                    if (!IsLogFile(fi))
                    {
                        continue;
                    }
                    if (fi.LastWriteTimeUtc >= cutoffUtc)
                    {
                        // The "appdata-logs/" prefix keeps standalone entries apart from
                        // module-folder entries with the same relative path.
                        keepers.Add((fi, "appdata-logs/" + Path.GetRelativePath(standalone, fi.FullName).Replace('\\', '/')));
                    }
                }
            }
        }
        catch
        {
            // best effort
        }

        // Archive retained files before dropping any source, so a failed archive never loses history.
        if (keepers.Count > 0 && Directory.Exists(loggingRoot))
        {
            var archivePath = Path.Combine(loggingRoot, LegacyArchiveName);
            // The zip is built in a .tmp file and swapped in by Move, so an interrupted run leaves
            // the existing archive as it was.
            var workingPath = archivePath + ".tmp";
            try
            {
                // Build fresh each run: a stale .tmp from an aborted run must not leak old entries.
                try
                {
                    if (File.Exists(workingPath))
                    {
                        File.Delete(workingPath);
                    }
                }
                catch
                {
                    // The copy below overwrites the file.
                }

                if (File.Exists(archivePath))
                {
                    // Starting from a copy of the current archive lets Update mode keep earlier
                    // runs' entries.
                    File.Copy(archivePath, workingPath, overwrite: true);
                }
                using (var zip = ZipFile.Open(workingPath, File.Exists(workingPath) ? ZipArchiveMode.Update : ZipArchiveMode.Create))
                {
                    foreach (var (file, entryName) in keepers)
                    {
                        // Entries are matched by name only, so a file already archived is not
                        // refreshed even if it has grown since.
                        if (zip.GetEntry(entryName) != null)
                        {
                            continue; // already archived on a previous run
                        }
                        zip.CreateEntryFromFile(file.FullName, entryName, CompressionLevel.Optimal);
                        archivedFiles++;
                    }
                }
                // The previous archive is replaced only after the zip has been fully written and
                // disposed.
                File.Move(workingPath, archivePath, overwrite: true);
            }
            catch (Exception ex)
            {
                // Nothing has been deleted yet; leave every source in place and retry on the next launch.
                try
                {
                    if (File.Exists(workingPath))
                    {
                        File.Delete(workingPath);
                    }
                }
                catch
                {
                    // working file swept next run by the build-fresh step
                }
                logger.LogWarning("Logging", "LOG-MIGRATE-ZIP", "Could not archive the old logs, so they were left in place. The cleanup runs again next launch", ex);
                // Returning here also skips the folder removal, the support bundle sweep and the
                // standalone folder removal.
                return;
            }
        }

        // 3) Remove the legacy folders now that their recent content lives in the archive.
        if (Directory.Exists(loggingRoot) && legacyRoots.Count > 0)
        {
            foreach (var root in legacyRoots)
            {
                try
                {
                    var di = new DirectoryInfo(root);
                    // Files are deleted one by one so a locked file is skipped instead of aborting
                    // the whole folder.
                    foreach (var fi in di.GetFiles("*", SearchOption.AllDirectories))
                    {
                        try
                        {
                            var length = fi.Length;
                            fi.Delete();
                            freedBytes += length;
                            deletedFiles++;
                        }
                        catch
                        {
                            // best effort: a file held by a live handle is skipped
                        }
                    }
                    // If any file survived, the recursive delete throws and the folder stays until
                    // the next launch.
                    di.Delete(true);
                    removedFolders++;
                }
                catch (Exception ex)
                {
                    logger.LogVerbose("Logging", "LOG-MIGRATE-DIR", $"Could not remove old log folder {Path.GetFileName(root)}: {ex.Message}");
                }
            }
        }

        // 4) Stale support bundles left by an older build in the root.
        if (Directory.Exists(loggingRoot))
        {
            try
            {
                // Only bundles at the top level of the logging root are matched.
                foreach (var path in Directory.EnumerateFiles(loggingRoot, "support_bundle_*.zip"))
                {
                    var fi = new FileInfo(path);
                    // Bundles younger than 7 days are kept whatever the retention setting is.
                    if (fi.LastWriteTimeUtc >= DateTime.UtcNow.AddDays(-7))
                    {
                        continue;
                    }
                    try
                    {
                        var length = fi.Length;
                        fi.Delete();
                        freedBytes += length;
                        deletedFiles++;
                    }
                    catch
                    {
                        // best effort
                    }
                }
            }
            catch
            {
                // best effort
            }
        }

        // The old standalone folder goes too; its recent files are in the archive.
        if (standaloneLogsDir != null && (keepers.Count == 0 || Directory.Exists(loggingRoot)))
        {
            try
            {
                var di = new DirectoryInfo(standaloneLogsDir);
                foreach (var fi in di.GetFiles("*", SearchOption.AllDirectories))
                {
                    try
                    {
                        var length = fi.Length;
                        fi.Delete();
                        freedBytes += length;
                        deletedFiles++;
                    }
                    catch
                    {
                        // best effort
                    }
                }
                di.Delete(true);
                removedFolders++;
            }
            catch (Exception ex)
            {
                logger.LogVerbose("Logging", "LOG-MIGRATE-OLD", $"Could not remove old standalone log folder: {ex.Message}");
            }
        }

        // The summary is written only when something changed. For example, 5,242,880 freed bytes
        // shows as "5.0 MB".
        if (removedFolders > 0 || deletedFiles > 0 || archivedFiles > 0)
        {
            logger.LogInfo(
                "Logging",
                "LOG-MIGRATE",
                $"Cleaned up old logs: removed {removedFolders} folder(s), deleted {deletedFiles} file(s), " +
                $"archived {archivedFiles} recent file(s) to {LegacyArchiveName}, freed {freedBytes / 1024.0 / 1024.0:F1} MB");
        }
    }
}
