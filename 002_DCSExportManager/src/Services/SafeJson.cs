using System.IO;
using System.Text.Json;

namespace DCSExportManager.Services;

/// <summary>
/// Read and Write share the {path}.tmp, {path}.bak and {path}.corrupt siblings, so nothing else
/// should use those names.
/// </summary>
public static class SafeJson
{
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    /// <summary>
    /// Reads a JSON file. If it can't be read, the last-known-good copy ({path}.bak) is used,
    /// and only when that fails too the empty value.
    ///
    /// A damaged file is copied aside to {path}.corrupt so what was lost can still be looked at.
    /// </summary>
    public static T Read<T>(string path, Func<T> empty)
    {
        if (TryRead(path, out T? value)) return value!;

        var backup = path + ".bak";
        // A missing file is not damage, so it gets no .corrupt snapshot.
        var damaged = File.Exists(path);

        if (TryRead(backup, out T? recovered))
        {
            // The broken file is copied aside now, because the next Write replaces it.
            if (damaged) Snapshot(path);
            return recovered!;
        }

        if (damaged) Snapshot(path);    // nothing valid left: keep a copy of whatever this was
        return empty();
    }

    /// <summary>
    /// Writes a JSON file as write-new-then-swap, so a crash or a locked file costs you the
    /// change rather than the whole file.
    ///
    /// A plain File.WriteAllText opens with truncate, so a crash in that window leaves a file
    /// that is shorter than the old one and no longer parses.
    ///
    /// The previous good copy survives as {path}.bak, which is what <see cref="Read{T}"/>
    /// recovers from.
    /// </summary>
    public static void Write<T>(string path, T value)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        var json = JsonSerializer.Serialize(value, WriteOptions);
        var temp = path + ".tmp";
        var backup = path + ".bak";

        // Attempts 0 and 1 retry after 150 ms; a third failure takes the in-place fallback.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                // The whole file exists before this path is touched, so it is never half
                // written - only (possibly) missing.
                File.WriteAllText(temp, json);

                if (File.Exists(path))
                {
                    // Keep the good copy, but only when it is one: backing up a damaged file
                    // would overwrite the last good backup with the same damage.
                    if (TryRead<object>(path, out _)) File.Replace(temp, path, backup, true);
                    else File.Replace(temp, path, null, true);
                }
                else
                {
                    // On a first save there is no old copy, so no .bak is made.
                    File.Move(temp, path);
                }
            }
            // A file held open elsewhere can surface as either exception; both are worth a short
            // wait and another try.
            catch (Exception ex) when (attempt < 2 && ex is IOException or UnauthorizedAccessException)
            {
                Thread.Sleep(150);
                continue;
            }
            catch when (attempt >= 2)
            {
                // Still failing: fall back to writing in place rather than losing the save, and
                // clear the unfinished temp file.
                File.WriteAllText(path, json);
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            }
            // Reached after a success or the fallback; only the retry catch loops.
            break;
        }
    }

    // Any read or parse error counts as unreadable, and so does a file that deserializes to
    // null, because the callers all expect a non-null value.
    private static bool TryRead<T>(string path, out T? value)
    {
        value = default;
        try
        {
            if (!File.Exists(path)) return false;
            var json = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(json)) return false;   // 0 bytes is as broken as unparseable
            value = JsonSerializer.Deserialize<T>(json);
            return value is not null;
        }
        catch { return false; }
    }

    private static void Snapshot(string path)
    {
        // Overwrites, so only the most recent damaged copy is kept; failures are ignored.
        try { File.Copy(path, path + ".corrupt", true); }
        catch { }
    }
}
