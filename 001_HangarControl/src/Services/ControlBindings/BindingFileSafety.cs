using System.Collections.Concurrent;
using System.IO;
using System.Text;

namespace HangarControl.Services.ControlBindings;

/// <summary>A binding file exists but could not be opened even after retrying.</summary>
/// <remarks>
/// Still an <see cref="IOException"/> subtype, so a catch-all treats it exactly as a plain
/// I/O failure.
/// </remarks>
public sealed class BindingFileUnreadableException : IOException
{
    public BindingFileUnreadableException(string? message, Exception? inner = null) : base(message, inner)
    {
    }
}

/// <summary>
/// What a file looks like from the outside: existence, size, timestamp.
/// Lets "the file changed" become a value comparison instead of a second opening of the file.
/// </summary>
public readonly struct BindingFileStamp : IEquatable<BindingFileStamp>
{
    /// <summary>Whether this stamp was ever taken. A default struct knows nothing.</summary>
    public bool Known { get; }
    public bool Exists { get; }
    public long Length { get; }
    public long WriteTicksUtc { get; }

    private BindingFileStamp(bool known, bool exists, long length, long writeTicksUtc)
        => (Known, Exists, Length, WriteTicksUtc) = (known, exists, length, writeTicksUtc);

    /// <summary>
    /// Never throws. A failure yields default, whose Known is false, so it never equals a stamp
    /// that was actually taken.
    /// </summary>
    public static BindingFileStamp Read(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
                return new BindingFileStamp(known: true, exists: false, 0, 0);
            // Only size and write time are compared, so a rewrite that keeps both counts as
            // unchanged.
            return new BindingFileStamp(known: true, exists: true, info.Length, info.LastWriteTimeUtc.Ticks);
        }
        catch
        {
            // Unreadable metadata is not a verdict on the file - a later read figures it out.
            return default;
        }
    }

    public bool Equals(BindingFileStamp other)
        => Known == other.Known && Exists == other.Exists
        && Length == other.Length && WriteTicksUtc == other.WriteTicksUtc;

    public override bool Equals(object? obj) => obj is BindingFileStamp other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Known, Exists, Length, WriteTicksUtc);
}

/// <summary>
/// Keeps binding files readable and intact.
///
/// - <see cref="ReadText"/> retries on sharing violations; a file that still never opens raises
///   a typed failure the caller can tell apart from "the file is genuinely not there".
///
/// - <see cref="WriteText"/> writes a sibling, rotates a copy of the previous file, and swaps,
///   falling back to an in-place write when the swap cannot be done.
///
/// - <see cref="Load{T}"/> restores a damaged file from its last good copy (in memory, then the
///   <c>.bak</c> on disk) instead of failing, and sets the damaged copy aside.
/// </summary>
public static class BindingFileSafety
{
    public sealed class Notice
    {
        public NoticeKind Kind { get; init; }
        public string Label { get; init; } = "bindings";
        public string FilePath { get; init; } = string.Empty;

        /// <summary>Where the damaged copy went. Only set for the restore notices.</summary>
        public string? SetAsidePath { get; init; }
    }

    /// <summary>
    /// Both properties null means no file, or a damaged file that started empty. Json is the exact
    /// text that parsed, fit to pass back as lastGoodJson.
    /// </summary>
    public sealed class LoadResult<T> where T : class
    {
        public T? Value { get; init; }
        public string? Json { get; init; }
    }

    /// <summary>What was attempted and could not.</summary>
    public enum NoticeKind
    {
        /// <summary>Could not be saved after retrying - likely held open by another program.</summary>
        SaveFailed,
        /// <summary>Refused a save - kept the old file.</summary>
        SaveRefused,
        /// <summary>Found damaged and put back from its last good copy.</summary>
        RestoredFromGoodCopy,
        /// <summary>Found damaged with no good copy to put back - set aside and started empty.</summary>
        DamagedNoGoodCopy,
    }

    /// <summary>
    /// The sibling copy of the previous file that each rotating save keeps.
    /// </summary>
    public static string BackupPath(string path) => path + ".bak";

    /// <summary>
    /// A notice raised before anyone had connected is replayed to the first connection, not lost:
    /// otherwise a recovery during startup would announce nothing, ever.
    /// </summary>
    public static void Subscribe(Action<Notice>? handler)
    {
        if (handler is null)
            return;

        List<Notice> held;
        lock (s_noticeLock)
        {
            s_handlers.Add(handler);
            // Held notices go to the first subscriber only and are then cleared. Later subscribers
            // get only new notices.
            held = new List<Notice>(s_pending);
            s_pending.Clear();
        }

        foreach (var notice in held)
        {
            // A throwing handler does not stop the rest of the replay.
            try { handler(notice); }
            catch { }
        }
    }

    public static void Raise(NoticeKind kind, string label, string filePath, string? setAsidePath = null)
    {
        var notice = new Notice { Kind = kind, Label = label, FilePath = filePath, SetAsidePath = setAsidePath };

        List<Action<Notice>> handlers;
        lock (s_noticeLock)
        {
            // Throttled per kind and file: a file that stays bad would otherwise announce itself
            // on every single read.
            string noticeKey = kind + "|" + filePath;
            long now = Environment.TickCount64;
            if (s_lastNoticeTicks.TryGetValue(noticeKey, out long noticeLast)
                && now - noticeLast < NoticeThrottleMs)
                return;
            // Stamped before the handler check, so a held notice also counts against the window. A
            // throttled notice is dropped, not held: the same kind and file raised 10 s later is
            // lost, while 31 s later it is delivered.
            s_lastNoticeTicks[noticeKey] = now;

            if (s_handlers.Count == 0)
            {
                s_pending.Add(notice);
                return;
            }

            // Copied so the handlers run outside the lock and can subscribe or raise in turn.
            handlers = new List<Action<Notice>>(s_handlers);
        }

        foreach (var handler in handlers)
        {
            try { handler(notice); }
            catch { }
        }
    }

    public static void LogThrottled(string eventId, string key, string message)
    {
        try
        {
            long now = Environment.TickCount64;
            // Throttled on key alone; eventId plays no part. A failure to log is swallowed.
            if (s_lastLogTicks.TryGetValue(key, out long last) && now - last < LogThrottleMs)
                return;
            s_lastLogTicks[key] = now;
            App.Logger?.LogError("ControlBindings", eventId, message);
        }
        catch
        {
        }
    }

    private static readonly object s_noticeLock = new();
    private static readonly List<Action<Notice>> s_handlers = new();
    private static readonly List<Notice> s_pending = new();
    private static readonly Dictionary<string, long> s_lastNoticeTicks = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One log line per key per throttle window, so a locked file does not flood the log.
    /// </summary>
    private static readonly ConcurrentDictionary<string, long> s_lastLogTicks = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Once a save to a path fails, the next ones to that path within a short window try only
    /// once instead of paying for the whole retry sequence again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, long> s_writeFailedAtTicks = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Failed-save fast-fail window.</summary>
    private const int WriteFailFastWindowMs = 3000;

    private const int NoticeThrottleMs = 30 * 1000;
    private const int LogThrottleMs = 30 * 1000;

    /// <summary>
    /// Backs off and tries again. A sharing violation usually means whoever holds the file is
    /// writing it for a moment, and a short wait is the right response. Four attempts over
    /// roughly a quarter of a second.
    /// </summary>
    private const int ReadAttempts = 4;

    private const int WriteAttempts = 4;

    public static string ReadText(string path)
    {
        Exception? last = null;
        for (int attempt = 0; attempt < ReadAttempts; attempt++)
        {
            try
            {
                // Null, not a throw, for "not there": every caller already treats that as
                // its own empty case, and the retry below must not spin on it.
                if (!File.Exists(path))
                    return null!;
                return File.ReadAllText(path);
            }
            catch (FileNotFoundException)
            {
                // The file or its folder vanishing between the check and the read also counts as
                // not there.
                return null!;
            }
            catch (DirectoryNotFoundException)
            {
                return null!;
            }
            catch (Exception ex)
            {
                // Every other failure is retried too, not only sharing violations; access denial
                // is one example.
                last = ex;
                // Sleeps 40, 80 and 120 ms, 240 ms in all, with no sleep after the last attempt.
                if (attempt < ReadAttempts - 1)
                    Thread.Sleep(40 * (attempt + 1));
            }
        }

        // The message and the inner exception come from the last attempt only.
        throw new BindingFileUnreadableException(
            $"'{Path.GetFileName(path)}' exists but could not be read: {last?.Message}", last);
    }

    /// <summary>
    /// Reads the file, turns the text into data, and - if that works - hands back both.
    ///
    /// A missing file is an empty result. A file that still does not parse after retrying is
    /// damaged: it is set aside and restored from the last good copy, or deleted when there is
    /// none.
    /// </summary>
    public static LoadResult<T> Load<T>(
        string path,
        string label,
        Func<string, T?> parse,
        string? lastGoodJson)
        where T : class
    {
        Exception? parseError = null;

        // Two more tries after the first, past a file that is genuinely mid-write.
        for (int attempt = 0; attempt < ParseAttempts; attempt++)
        {
            // A file that exists but cannot be opened throws out of Load from here, so a locked
            // file is never treated as damaged.
            string? text = ReadText(path);
            if (text is null)
                // The file is not there. Never acquired is not damaged - no notice, nothing to
                // restore.
                return new LoadResult<T>();

            try
            {
                var value = parse(text);
                if (value is not null)
                    return new LoadResult<T> { Value = value, Json = text };

                // A parser that returns null counts as a failed parse and is retried like one.
                parseError = new InvalidDataException("the file holds no data");
            }
            catch (Exception ex)
            {
                parseError = ex;
            }

            // Three attempts with 150 ms between them, so at most 300 ms of waiting.
            if (attempt < ParseAttempts - 1)
                Thread.Sleep(ParseRetryDelayMs);
        }

        // Reached only when the file was read every time and never parsed.
        return Recover<T>(path, label, parse, lastGoodJson, parseError);
    }

    private static LoadResult<T> Recover<T>(
        string path,
        string label,
        Func<string, T?> parse,
        string? lastGoodJson,
        Exception? parseError)
        where T : class
    {
        // The damaged copy goes aside BEFORE anything else - a restore writes this path.
        string fileName = Path.GetFileName(path);
        string? setAside = SetAside(path);
        if (setAside is null)
            // Cannot be set aside means cannot be put back right either: leave it in place and
            // report the read as failed.
            throw new BindingFileUnreadableException(
                $"'{fileName}' is damaged and could not be set aside: {parseError?.Message}", parseError);

        App.Logger?.LogError("ControlBindings", "CB-1430",
            $"'{fileName}' is damaged ({parseError?.Message}). Kept a copy at '{setAside}'.");

        T? restored = default;
        string? restoredJson = null;
        string source = string.Empty;

        if (lastGoodJson is not null)
        {
            try
            {
                // A throwing parse of the memory copy is swallowed, so the backup still gets its
                // try.
                var value = parse(lastGoodJson);
                if (value is not null)
                {
                    restored = value;
                    restoredJson = lastGoodJson;
                    source = "memory";
                }
            }
            catch
            {
                restored = default;
            }
        }

        if (restored is null)
        {
            // Nothing usable in memory - try the backup on disk.
            try
            {
                // An unreadable backup throws here and is caught below, which counts as having no
                // backup.
                string? onDisk = ReadText(BackupPath(path));
                if (onDisk is not null)
                {
                    var value = parse(onDisk);
                    if (value is not null)
                    {
                        restored = value;
                        restoredJson = onDisk;
                        source = ".bak";
                    }
                }
            }
            catch
            {
                restored = default;
            }
        }

        if (restored is not null && restoredJson is not null)
        {
            // Without rotating the backup: the file that would be rotated into it is the
            // damaged one, and it must not replace a good copy.
            if (!WriteText(path, restoredJson, rotateBackup: false))
                // The good copy read fine and still would not go back; report the read as failed
                // rather than leave every caller on the damaged bytes.
                throw new BindingFileUnreadableException(
                    $"'{fileName}' is damaged and the good copy could not be put back yet.");

            App.Logger?.LogWarning("ControlBindings", "CB-1431",
                $"'{fileName}' restored from last good copy ({source}).");
            // Throttled per kind and file: a second restore of the same file within 30 s announces
            // nothing.
            Raise(NoticeKind.RestoredFromGoodCopy, label, path, setAside);

            return new LoadResult<T> { Value = restored, Json = restoredJson };
        }

        // Nothing to restore. Leaving a file that cannot be parsed means every future attempt
        // and every save against it fails the same way - deleting it turns that into the
        // "no file" path.
        try
        {
            // File.Delete does not throw for a file that is already gone. The set-aside copy stays
            // on disk.
            File.Delete(path);
        }
        catch (Exception moveEx)
        {
            throw new BindingFileUnreadableException(
                $"'{fileName}' is damaged and could not be cleared: {moveEx.Message}", moveEx);
        }

        App.Logger?.LogError("ControlBindings", "CB-1432",
            $"'{fileName}' was damaged with no good copy to restore. Starting empty.");
        Raise(NoticeKind.DamagedNoGoodCopy, label, path, setAside);

        // The same empty result as a missing file, so the caller starts empty.
        return new LoadResult<T>();
    }

    /// <summary>
    /// Copies the damaged file aside under a timestamped name and returns where it went.
    ///
    /// Timestamped rather than overwritten, so a second damage does not destroy the first copy.
    /// </summary>
    private static string? SetAside(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
                return null;

            // One copy per DISTINCT damaged content, not one per read. Keying on size +
            // timestamp makes the second sighting of the same break a no-op, while a GENUINELY
            // changed file still gets its own copy.
            string stampKey = path + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks;
            // If the remembered copy has since been deleted, a new one is made.
            if (s_setAsideThisSession.TryGetValue(stampKey, out string? existing)
                && File.Exists(existing))
                return existing;

            string stamped = $"{path}.corrupt-{DateTime.Now:yyyyMMdd-HHmmss}";
            string aside = stamped;
            // A second damaged copy within the same second gets a numbered name of its own.
            for (int n = 1; File.Exists(aside); n++)
                aside = $"{stamped}-{n}";
            // Copy rather than move: the original stays in place until a restore or a delete
            // replaces it.
            File.Copy(path, aside, overwrite: true);
            s_setAsideThisSession[stampKey] = aside;
            return aside;
        }
        catch
        {
            // Null makes Recover leave the damaged file in place and throw.
            return null;
        }
    }

    /// <summary>A damaged copy remembered against its size and timestamp, so re-reads of the same break sort only once.</summary>
    private static readonly ConcurrentDictionary<string, string> s_setAsideThisSession = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Writes the text under the path and reports whether it made it.
    ///
    /// A save that cannot land must be REPORTED as failed, not just logged: its caller has
    /// already replaced in-memory state and would otherwise take an old file for a saved one.
    /// </summary>
    public static bool WriteText(string path, string text, bool rotateBackup = true)
    {
        // These sibling names are fixed. A temp file left over from an earlier failed save is
        // overwritten by the next attempt.
        string temp = path + ".tmp";
        string backup = BackupPath(path);

        Exception? last = null;
        int attempts = WriteAttempts;
        // A file that failed to save a moment ago gets a single attempt, so a file that stays
        // locked does not make every save sleep through the whole retry sequence.
        if (s_writeFailedAtTicks.TryGetValue(path, out long failedAt)
            && Environment.TickCount64 - failedAt < WriteFailFastWindowMs)
            attempts = 1;

        for (int attempt = 0; attempt < attempts; attempt++)
        {
            try
            {
                // The full text lands in the sibling before the real file is touched, so a failure
                // here leaves the real file as it was.
                File.WriteAllText(temp, text);

                if (!File.Exists(path))
                {
                    // File.Move throws when the target has appeared in the meantime. The next
                    // attempt then takes the replace path.
                    File.Move(temp, path);
                }
                else if (rotateBackup)
                {
                    // The fallback runs only while both files still exist. Otherwise the failure
                    // goes to the outer retry.
                    try
                    {
                        // The old file becomes the backup, replacing the previous .bak.
                        File.Replace(temp, path, backup, ignoreMetadataErrors: true);
                    }
                    catch when (File.Exists(temp) && File.Exists(path))
                    {
                        // Some file systems veto the backup leg (ACLs, policies) - the swap
                        // itself is what keeps the write atomic, so the rotation must not be
                        // allowed to hold up the save it was meant to insure.
                        File.Replace(temp, path, null);
                    }
                }
                else
                {
                    File.Replace(temp, path, null);
                }

                // A success ends the fast-fail window for this path.
                s_writeFailedAtTicks.TryRemove(path, out _);
                return true;
            }
            catch (Exception ex)
            {
                last = ex;
                // Sleeps 60, 120 and 180 ms, 360 ms in all. A path inside its fast-fail window
                // gets one attempt and no sleep.
                if (attempt < attempts - 1)
                    Thread.Sleep(60 * (attempt + 1));
            }
        }

        // The swap could not be done. An in-place rewrite only needs write access to the file,
        // so it goes last.
        try
        {
            // Reached after every attempt has failed, including the single fast-fail attempt.
            if (rotateBackup && File.Exists(path))
            {
                // Copy to a spare, then move it over the backup.
                try
                {
                    // The copy goes to a spare first, so an interrupted copy never leaves a
                    // half-written .bak.
                    string spare = backup + ".tmp";
                    File.Copy(path, spare, overwrite: true);
                    File.Move(spare, backup, overwrite: true);
                }
                catch
                {
                    // Best-effort generation - the in-place write below does not need it.
                }
            }

            // If this throws, the temp file stays and the save is reported as failed.
            WriteInPlace(path, text);

            try
            {
                if (File.Exists(temp))
                    File.Delete(temp);
            }
            catch
            {
            }

            s_writeFailedAtTicks.TryRemove(path, out _);
            return true;
        }
        catch (Exception ex)
        {
            last = ex;
        }

        // Starts the 3 s fast-fail window for this path. The log line is throttled per path.
        s_writeFailedAtTicks[path] = Environment.TickCount64;
        LogThrottled("CB-1433",
            $"write|{path}",
            $"Could not save '{Path.GetFileName(path)}': {last?.Message}");
        // The caller's in-memory state is now newer than the file on disk.
        return false;
    }

    /// <summary>
    /// Writes the text into the file itself, never leaving the name without content.
    ///
    /// <c>File.WriteAllText</c> truncates first: the moment of the open is the moment the name
    /// stops naming a document. Opening with <c>FileMode.OpenOrCreate</c> and truncating only
    /// AFTER the new content is down turns that window into a length update, and
    /// <c>FileShare.Read</c> keeps every sharing reader well clear of it. The one thing left
    /// that can still interrupt it - the machine dying mid-write - is what the replace-based
    /// path above exists to survive, and it is still the first thing every save tries.
    /// </summary>
    private static void WriteInPlace(string path, string text)
    {
        // UTF-8 without a byte order mark.
        static byte[] Encode(string content) => new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(content);
        byte[] bytes = Encode(text);

        using var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
        // Old 60 bytes, new 140: the length grows to 140 before writing. Old 100, new 60: the
        // first 60 bytes are overwritten, then the length drops to 60.
        if (bytes.Length > stream.Length)
            stream.SetLength(bytes.Length);
        stream.Position = 0;
        stream.Write(bytes, 0, bytes.Length);
        stream.SetLength(bytes.Length);
        // Pushes the bytes past the OS cache before the stream closes.
        stream.Flush(flushToDisk: true);
    }

    private const int ParseAttempts = 3;
    private const int ParseRetryDelayMs = 150;
}
