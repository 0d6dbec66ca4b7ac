using System.IO;
using DCSExportManager.Models;

namespace DCSExportManager.Services;

/// <summary>
/// Adds and removes the small viewport-assignment block that DCS needs for
/// aircraft displays to be exported to a viewport.
///
/// This is the only place the app edits a file that belongs to the game. Every
/// block it writes - and only a block it wrote - is removed when the user asks.
/// </summary>
public static class FilePatcher
{
    // ---- Constants
    //
    // These comment lines are written only by this app, never to remove the
    // game's own code. Changing either one would orphan every recorded edit.
    private const string BlockStartTag = "-- [DCSExportManager:PATCH START]";
    private const string BlockEndTag = "-- [DCSExportManager:PATCH END]";
    // ---- Constants

    // ---- Data and locations

    private static readonly string AppFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DCSExportManager");
    /// <summary>
    /// Edit records sit in the app's own folder, outside the game install, so that a game update
    /// can wipe a block without wiping the record that reveals it.
    /// </summary>
    private static readonly string StoreFile = Path.Combine(AppFolder, "file_patches.json");
    /// <summary>
    /// Each install gets its own subfolder here, named by InstallFolderKey.
    /// </summary>
    private static readonly string BackupRoot = Path.Combine(AppFolder, "PatchBackups");

    /// <summary>Where the app stored the original of a file before its first edit.</summary>
    public static string BackupFolder => BackupRoot;
    // ---- Data and locations

    // =====================================================================
    //  Install detection
    // =====================================================================

    public static bool IsValidInstallPath(string path)
    {
        // Null, empty or whitespace paths are rejected before touching the disk. A folder counts
        // as an install only if it holds Mods\aircraft.
        if (string.IsNullOrWhiteSpace(path)) return false;
        // Any exception while checking the path means not an install.
        try { return Directory.Exists(Path.Combine(path, "Mods", "aircraft")); }
        catch { return false; }
    }

    /// <summary>Finds a DCS install: the registry first, then the Steam library.
    /// Returns null when it cannot be found.</summary>
    public static string? DetectInstallPath()
    {
        // The keys are tried in this order and the first valid path wins, so the release key beats
        // OpenBeta.
        foreach (var key in new[] { @"Software\Eagle Dynamics\DCS World", @"Software\Eagle Dynamics\DCS World OpenBeta" })
        {
            try
            {
                using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(key);
                // A registry path that no longer holds an install falls through to the next
                // source.
                if (k?.GetValue("Path") is string p && IsValidInstallPath(p)) return p;
            }
            catch { }
        }
        try
        {
            // Only the default library under Steam's own install folder is checked, read from the
            // 32-bit registry view.
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Valve\Steam");
            if (k?.GetValue("InstallPath") is string steam)
            {
                var p = Path.Combine(steam, "steamapps", "common", "DCSWorld");
                if (IsValidInstallPath(p)) return p;
            }
        }
        catch { }
        return null;
    }

    // =====================================================================
    //  Queries
    // =====================================================================

    /// <summary>State of one display's edit. Only the files that actually exist on this
    /// install are counted.</summary>
    public static PatchState GetState(string installPath, ExportableDisplay display)
    {
        // "No edit available" is checked before the install path, so it is reported even without
        // an install.
        if (display.PatchFiles.Count == 0) return PatchState.NoPatchAvailable;
        if (!IsValidInstallPath(installPath)) return PatchState.NoInstallPath;

        // Files absent on this install are ignored, so a module missing one file can still read as
        // Applied.
        var existing = display.PatchFiles
            .Select(rel => FullPath(installPath, rel))
            .Where(File.Exists)
            .ToList();
        if (existing.Count == 0) return PatchState.FileMissing;

        // Every existing file must carry our block for this view.
        if (existing.All(f => HasOurBlock(f, display.ViewportName))) return PatchState.Applied;

        // A block is missing. If the records say we wrote one here, it has been wiped.
        var records = LoadRecords();
        // One record for this view on any of these files on this install is enough to report Wiped;
        // a record of another view sharing the file does not count.
        var ourLedgerContains = display.PatchFiles.Any(rel =>
            records.Any(r => Matches(r, installPath, rel) && r.ViewportName == display.ViewportName));
        return ourLedgerContains ? PatchState.Wiped : PatchState.NotApplied;
    }

    /// <summary>Everything the app recorded applying whose block is now missing from its file.</summary>
    public static List<PatchRecord> GetWiped(string installPath)
    {
        if (!IsValidInstallPath(installPath)) return new();
        return LoadRecords()
            .Where(r => string.Equals(r.InstallPath, Normalize(installPath), StringComparison.OrdinalIgnoreCase))
            .Where(r => {
                var path = FullPath(installPath, r.RelativePath);
                // A file that no longer exists is not reported as wiped; only an existing file
                // that lacks its header is.
                return File.Exists(path) && !HasOurBlock(path, r.ViewportName);
            })
            .ToList();
    }

    /// <summary>True if the app has recorded applying any edit on any install.</summary>
    public static bool HasAnyRecords() => LoadRecords().Count > 0;

    // =====================================================================
    //  Apply and remove
    // =====================================================================

    /// <summary>Applies this display's edit and returns a note of what was done.</summary>
    public static string Apply(string installPath, ExportableDisplay display)
    {
        if (display.PatchFiles.Count == 0)
            return $"{display.DisplayName}: nothing the app can edit for this one.";

        var done = new List<string>();
        var records = LoadRecords();
        // This counts already-applied files too, so "No file was changed" appears only when every
        // file was missing.
        int changed = 0;

        try
        {
            foreach (var rel in display.PatchFiles)
            {
                var path = FullPath(installPath, rel);
                if (!File.Exists(path)) { done.Add($"Not found, skipped: {rel}"); continue; }

                // A block of ours for this view is already there.
                if (HasOurBlock(path, display.ViewportName))
                {
                    done.Add($"Already applied: {rel}");
                    // Record replaces any entry for the same install and file, so this never
                    // duplicates a record.
                    Record(records, installPath, rel, display.ViewportName);   // repair a lost record
                    changed++;
                    continue;
                }

                var file = LuaTextFile.Load(path);
                // The backup is taken only when no marker of ours is present. It then holds the
                // file as it was before our edits. After a wipe, it is refreshed with the updated
                // game file.
                var wasStock = !file.Lines.Any(IsOurLine);
                if (wasStock) Backup(installPath, rel, path);

                // This also removes a block written for a different viewport, so a file holds at
                // most one of our blocks. Applying a second display to a shared file replaces the
                // first display's block.
                RemoveOurBlocks(file);                         // leave no spare copy behind

                InsertBlock(file, display.ViewportName);
                file.Save(path);
                Record(records, installPath, rel, display.ViewportName);
                done.Add($"Applied: {rel}");
                changed++;
            }
        }
        finally
        {
            SaveRecords(records);   // the loop can stop at any file - always record what was done
        }

        if (changed == 0)
            done.Add("No file was changed. Is this module installed?");

        return string.Join("\n", done);
    }

    /// <summary>Removes only the blocks this app wrote, and reports what it did.</summary>
    public static string Remove(string installPath, ExportableDisplay display)
    {
        var done = new List<string>();
        var records = LoadRecords();

        foreach (var rel in display.PatchFiles)
        {
            var path = FullPath(installPath, rel);
            // The record is dropped even when the file is gone or holds no block.
            records.RemoveAll(r => Matches(r, installPath, rel));
            if (!File.Exists(path)) continue;

            var file = LuaTextFile.Load(path);
            // The file is saved only if a block was actually removed.
            if (RemoveOurBlocks(file))
            {
                file.Save(path);
                done.Add($"Removed: {rel}");
            }
        }

        SaveRecords(records);
        return done.Count > 0 ? string.Join("\n", done) : "Nothing of ours was in those files.";
    }

    /// <summary>
    /// Removes every edit the app has recorded against this install, whether or not the
    /// display is still selected.
    /// </summary>
    public static string RemoveAll(string installPath)
    {
        // An invalid path leaves every record in place.
        if (!IsValidInstallPath(installPath)) return "";

        var records = LoadRecords();
        // This is a separate list, so entries can be removed from records during the loop.
        var mine = records
            .Where(r => string.Equals(r.InstallPath, Normalize(installPath), StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (mine.Count == 0) return "";

        var done = new List<string>();
        foreach (var record in mine)
        {
            var path = FullPath(installPath, record.RelativePath);
            try
            {
                if (File.Exists(path))
                {
                    var file = LuaTextFile.Load(path);
                    if (RemoveOurBlocks(file))
                    {
                        file.Save(path);
                        done.Add($"Removed file edit: {record.RelativePath}");
                    }
                }
                // Reached when the file was missing, held no block, or was saved; in each case
                // nothing is left to undo.
                records.Remove(record);
            }
            catch (Exception ex)
            {
                // Keep the record if the file could not be fixed, so the next launch
                // still knows there is something to undo.
                done.Add($"Could not undo {record.RelativePath}: {ex.Message}");
            }
        }
        SaveRecords(records);
        return string.Join("\n", done);
    }

    // =====================================================================
    //  The mechanism
    // =====================================================================

    private static void InsertBlock(LuaTextFile file, string viewportName)
    {
        // New lines reuse the first line ending found in the file. An empty file, or one whose
        // lines have no ending, gets CRLF.
        var eol = file.Lines.Select(LuaTextFile.Ending).FirstOrDefault(e => e.Length > 0) ?? "\r\n";

        // The viewport name is passed as given.
        var block = new List<string>
        {
            LuaTextFile.FromUtf8($"{BlockStartTag} {viewportName}") + eol,
            LuaTextFile.FromUtf8("dofile(LockOn_Options.common_script_path..\"ViewportHandling.lua\")") + eol,
            LuaTextFile.FromUtf8($"try_find_assigned_viewport(\"{viewportName}\")") + eol,
            LuaTextFile.FromUtf8(BlockEndTag) + eol,
        };

        // Our top-level call has to run, so it goes ahead of a trailing `return`. Only
        // a trailing return counts.
        var index = file.Lines.Count;
        for (int i = file.Lines.Count - 1; i >= 0; i--)
        {
            var body = LuaTextFile.Body(file.Lines[i]).Trim();
            if (body.Length == 0 || body.StartsWith("--")) continue;   // blank or comment: keep looking
            // "return", "return x" and "return(x)" count as returns; "returnValue = x" does not.
            // The block goes right above the return, so comments after it stay below.
            if (body == "return" || body.StartsWith("return ") || body.StartsWith("return(")) index = i;
            break;   // the last real line is either the trailing return or not a return at all
        }

        // An empty file needs no fix: the block simply becomes its whole content.
        if (index == file.Lines.Count && file.Lines.Count > 0)
        {
            // Our block goes at the end of the file. If the file's last line ends without a
            // line break, the block's first tag would be attached to that line.
            var last = file.Lines[^1];
            if (LuaTextFile.Ending(last).Length == 0)
                file.Lines[^1] = last + eol;
        }

        file.Lines.InsertRange(index, block);
    }

    /// <summary>Removes every block that carries our start marker, up to its end marker.</summary>
    private static bool RemoveOurBlocks(LuaTextFile file)
    {
        bool changed = false;
        while (true)
        {
            // Any start marker matches, whatever viewport follows it.
            var start = file.Lines.FindIndex(l => l.Contains(BlockStartTag));
            if (start < 0) break;
            // The search starts at the start marker, so an end marker earlier in the file is never
            // paired with it.
            var end = file.Lines.FindIndex(start, l => l.Contains(BlockEndTag));
            // Only the start line is removed, and the block's other lines remain.
            if (end < 0) end = start;          // half-written file: at least clear our own line

            file.Lines.RemoveRange(start, end - start + 1);
            changed = true;
        }
        return changed;
    }

    private static bool IsOurLine(string line) => line.Contains(BlockStartTag) || line.Contains(BlockEndTag);

    /// <summary>True only when the file holds the exact header line this app writes for
    /// this viewport, not just the generic start marker.</summary>
    private static bool HasOurBlock(string fullPath, string viewportName)
    {
        // An unreadable file counts as having no block, so callers never see the exception.
        try
        {
            // Only trailing whitespace is ignored; leading spaces or another viewport name fail
            // the match.
            var header = $"{BlockStartTag} {viewportName}";
            foreach (var line in File.ReadLines(fullPath))
                if (line.TrimEnd() == header) return true;
        }
        catch { }
        return false;
    }

    // ---- One copy of each game file

    private static void Backup(string installPath, string rel, string full)
    {
        // One copy of a file is kept, and it is kept per install.
        try
        {
            var dest = Path.Combine(BackupRoot, InstallFolderKey(installPath), rel.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(full, dest, overwrite: true);
        }
        catch { /* a backup failing is not a reason to refuse to edit */ }
    }

    // ---- Records, kept in the app's own data folder

    private static List<PatchRecord> LoadRecords() => SafeJson.Read(StoreFile, () => new List<PatchRecord>());

    private static void SaveRecords(List<PatchRecord> records) => SafeJson.Write(StoreFile, records);

    private static void Record(List<PatchRecord> records, string installPath, string rel, string viewportName)
    {
        // There is at most one record per install and file, and the latest viewport wins.
        records.RemoveAll(r => Matches(r, installPath, rel));
        records.Add(new PatchRecord
        {
            InstallPath  = Normalize(installPath),
            RelativePath = rel,
            ViewportName = viewportName,
            AppliedUtc   = DateTime.UtcNow,
        });
    }

    private static bool Matches(PatchRecord r, string installPath, string rel) =>
        string.Equals(r.InstallPath, Normalize(installPath), StringComparison.OrdinalIgnoreCase) &&
        string.Equals(r.RelativePath, rel, StringComparison.OrdinalIgnoreCase);

    private static string FullPath(string installPath, string rel) =>
        Path.Combine(installPath, rel.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// Trimming the separator makes "C:\DCS\" and "C:\DCS" the same key. A relative path is
    /// resolved against the current directory.
    /// </summary>
    private static string Normalize(string path) => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>A readable, unambiguous backup folder name per install.</summary>
    private static string InstallFolderKey(string installPath)
    {
        var norm = Normalize(installPath);
        var name = Path.GetFileName(norm);
        // FNV-1a over the canonical path. `string.GetHashCode` is randomised per
        // process, so it would give the same install a different folder every launch.
        uint h = 2166136261;
        // The path is uppercased to agree with the case-insensitive matching used elsewhere. The
        // multiply wraps silently in C#'s default unchecked context.
        foreach (var ch in norm.ToUpperInvariant()) { h ^= ch; h *= 16777619; }

        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        // For example, an install folder "DCSWorld" gives "DCSWorld_" followed by eight uppercase
        // hex digits.
        return $"{name}_{h:X8}";
    }
}
