using System.IO;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Services.ModsHangar;

/// <summary>
/// Replaces a container's copy of a package with a newer copy found in the Community folder.
/// Adopt makes the Community copy the live one in the repository and retires the
/// container's older folder.
///
/// <para>The container's old folder is never deleted: it is moved into a
/// <c>HangarControl Replaced Addons</c> folder at the root of its drive, renamed with its
/// version and a time stamp. A retired copy can be put back by moving its folder out and
/// renaming it as it was. The Community copy is moved when it is on the same drive; on
/// another drive it is copied, and the original is removed only after the new one is in
/// place. If a step fails, the earlier steps are undone where possible.</para>
/// </summary>
public static class CommunityCopyService
{
    /// <summary>Folder that holds retired copies.</summary>
    public const string ReplacedFolderName = "HangarControl Replaced Addons";

    /// <summary>
    /// Offers Adopt when the Community copy is versioned and differs from the container's.
    /// Versions are compared field by field where both parse as dotted numbers (so "1.10.2"
    /// is not behind "1.9"); when either doesn't parse, the copy is offered.
    /// </summary>
    public static bool IsWorthOffering(CommunityCopy c)
    {
        var theirs = (c.CommunityVersion ?? "").Trim();
        var mine = (c.ContainerVersion ?? "").Trim();
        // A Community copy with no version gives nothing to compare against, so it is never
        // offered.
        if (theirs.Length == 0) return false;
        if (mine.Length == 0) return true;            // theirs is versioned and ours isn't
        if (string.Equals(theirs, mine, StringComparison.OrdinalIgnoreCase)) return false;
        var a = ParseVersion(theirs);
        var b = ParseVersion(mine);
        // If either side fails to parse, the copy is offered. "1.10.2" against "1.9" gives
        // [1,10,2] against [1,9], and 10 > 9, so it is offered. "2.0" against "2" compares equal
        // and is not offered.
        return a == null || b == null || CompareParts(a, b) > 0;
    }

    /// <summary>
    /// True when a path is inside a folder HangarControl itself moved a retired copy into.
    /// </summary>
    public static bool IsInReplacedFolder(string path)
        => !string.IsNullOrEmpty(path) &&
           path.IndexOf(Path.DirectorySeparatorChar + ReplacedFolderName,
               StringComparison.OrdinalIgnoreCase) >= 0;

    // ------------------------------------------------------------------ adoption

    public sealed class AdoptResult
    {
        public CommunityCopy Copy { get; init; } = new();
        public bool Success { get; set; }

        /// <summary>Where the container's folder came to rest after the move.</summary>
        public string? OldCopyMovedTo { get; set; }

        public string? Error { get; set; }

        /// <summary>
        /// The new copy is in place but the old Community folder couldn't be removed
        /// (something had it open) — it is still in the Community folder as a second copy.
        /// Success is still true: the aircraft works.
        /// </summary>
        public bool CommunityCopyLeftBehind { get; set; }
    }

    /// <summary>
    /// Cancelling between items ends the task as cancelled, and the results gathered so far are not
    /// returned. Cancelling during a copy is caught inside AdoptOne and reported as that item's
    /// result.
    /// </summary>
    public static Task<List<AdoptResult>> AdoptAsync(
        IReadOnlyList<CommunityCopy> copies, IProgress<DeployProgress>? progress, CancellationToken ct)
        => Task.Run(() =>
        {
            var results = new List<AdoptResult>();
            for (int i = 0; i < copies.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var c = copies[i];
                progress?.Report(new DeployProgress
                {
                    Current = i + 1,
                    Total = copies.Count,
                    CurrentItem = c.TargetRelativePath,
                    Status = "Moving the newer copy into your repository...",
                });
                results.Add(AdoptOne(c, ct));
            }
            return results;
        }, ct);

    private static AdoptResult AdoptOne(CommunityCopy c, CancellationToken ct)
    {
        var result = new AdoptResult { Copy = c };
        // Trailing separators are trimmed so GetFileName and GetDirectoryName act on the folder
        // itself. Without this, "X:\Repo\Plane\" would give an empty name.
        var src = c.SourceAbsolutePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var dest = c.TargetAbsolutePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        try
        {
            // Re-check rather than trust the scan, which may be minutes old.
            if (!Directory.Exists(dest) || (File.GetAttributes(dest) & FileAttributes.ReparsePoint) != 0)
            {
                result.Error = "The Community copy is gone or is no longer its own folder.";
                return result;
            }
            if (!Directory.Exists(src))
            {
                result.Error = "The container's copy isn't in the repository any more.";
                return result;
            }

            var parent = Path.GetDirectoryName(src);
            var root = Path.GetPathRoot(src);
            // A folder at a drive root has no parent, so there is nowhere beside it to stage the
            // new copy.
            if (string.IsNullOrEmpty(parent) || string.IsNullOrEmpty(root))
            {
                result.Error = "The container's folder can't be replaced from where it is.";
                return result;
            }

            // Stage the new copy beside the container, then move the old container folder
            // aside. On the same volume the Community folder is simply moved; across
            // volumes it is copied instead and the Community folder removed after.
            bool sameVolume = string.Equals(
                Path.GetPathRoot(dest), root, StringComparison.OrdinalIgnoreCase);

            var name = Path.GetFileName(src);
            // The same stamp names both the staged folder and the retired folder, so the two can
            // be matched up afterwards.
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            // The staged folder sits beside the container's folder, so the later Move(staged, src)
            // never crosses volumes.
            var staged = Path.Combine(parent, name + ".hc-incoming-" + stamp);

            if (sameVolume)
            {
                // Directory.Move cannot cross volumes. This is why the copy branch exists.
                Directory.Move(dest, staged);
            }
            else
            {
                // A partial copy is removed before rethrowing. The Community folder has not been
                // touched at this point.
                try { CopyDirectory(dest, staged, ct); }
                catch
                {
                    TryDelete(staged);
                    throw;
                }
            }

            // An empty version adds no suffix, giving "Plane yyyyMMdd-HHmmss" rather than "Plane
            // 1.2 yyyyMMdd-HHmmss".
            var vsuffix = string.IsNullOrWhiteSpace(c.ContainerVersion) ? "" : " " + c.ContainerVersion;
            // The retired folder is on src's own drive, so moving the old copy there is a rename,
            // not a copy.
            var replacedRoot = Path.Combine(root, ReplacedFolderName);
            var retired = Path.Combine(replacedRoot, name + vsuffix + " " + stamp);
            try
            {
                Directory.CreateDirectory(replacedRoot);
                Directory.Move(src, retired);
            }
            catch
            {
                // Nothing has gone: put the staged copy back where it came from.
                if (sameVolume) TryMove(staged, dest);
                else TryDelete(staged);
                throw;
            }

            try
            {
                // The container path is free now because the old folder has already moved into the
                // retired folder.
                Directory.Move(staged, src);
            }
            catch
            {
                // The old copy goes back first, so the container path holds the original again
                // before the staged copy is returned or discarded.
                TryMove(retired, src);            // old copy back, if it can be
                if (sameVolume) TryMove(staged, dest);   // and the Community copy home
                else TryDelete(staged);
                throw;
            }

            // Success is set before the Community folder is removed, so a failed removal below
            // cannot turn into an error.
            result.Success = true;
            result.OldCopyMovedTo = retired;

            // Across volumes the Community copy was copied, not moved: remove it now. The
            // aircraft already works, so a failure here only leaves a duplicate behind.
            if (!sameVolume)
            {
                try { Directory.Delete(dest, recursive: true); }
                catch { result.CommunityCopyLeftBehind = true; }
            }

            var log = App.Logger;
            if (log != null)
            {
                log.LogInfo("ModsHangar", "MH-2401",
                    $"Updated '{c.TargetRelativePath}' in the repository from the Community copy " +
                    $"({c.ContainerVersion ?? "?"} -> {c.CommunityVersion ?? "?"}); old copy kept at '{retired}'" +
                    (result.CommunityCopyLeftBehind ? "; the Community copy could not be removed" : ""));
            }
        }
        catch (OperationCanceledException)
        {
            result.Error = "Cancelled.";
        }
        catch (Exception ex)
        {
            result.Error = ex.Message;
            App.Logger?.LogWarning("ModsHangar", "MH-2402",
                $"Could not update '{c.TargetRelativePath}' from the Community copy: {ex.Message}");
        }

        return result;
    }

    private static void CopyDirectory(string from, string to, CancellationToken ct)
    {
        Directory.CreateDirectory(to);
        // Directories are created first, empty ones included, so every file's parent folder exists
        // before File.Copy runs.
        foreach (var dir in Directory.EnumerateDirectories(from, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, dir)));
        }
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            File.Copy(file, Path.Combine(to, Path.GetRelativePath(from, file)), overwrite: false);
        }
    }

    private static void TryMove(string from, string to)
    {
        // The move is skipped when the source is gone or the target is occupied, so recovery never
        // overwrites a folder.
        try { if (Directory.Exists(from) && !Directory.Exists(to)) Directory.Move(from, to); }
        catch { /* recovery is best-effort; the caller rethrows the real error */ }
    }

    private static void TryDelete(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
        catch { }
    }

    // ------------------------------------------------------------------ versions

    private static int[]? ParseVersion(string v)
    {
        // "v1.2.3" gives [1,2,3]. Empty parts from "1..2" are skipped. "1.2-beta" fails on "beta"
        // and returns null, so that version is treated as unparseable.
        var parts = v.TrimStart('v', 'V').Split('.', '-', '_', ' ');
        var nums = new List<int>();
        foreach (var p in parts)
        {
            if (p.Length == 0) continue;
            if (!int.TryParse(p, out var n)) return null;
            nums.Add(n);
        }
        return nums.Count == 0 ? null : nums.ToArray();
    }

    private static int CompareParts(int[] a, int[] b)
    {
        int len = Math.Max(a.Length, b.Length);
        for (int i = 0; i < len; i++)
        {
            // Missing fields count as zero, so "1.2" equals "1.2.0".
            int x = i < a.Length ? a[i] : 0;
            int y = i < b.Length ? b[i] : 0;
            if (x != y) return x.CompareTo(y);
        }
        return 0;
    }
}
