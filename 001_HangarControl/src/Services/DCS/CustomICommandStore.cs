/*
 * Keeps a process-wide, lock-guarded cache of custom iCommand name-to-code pairs, backed by a JSON
 * file in the user's application data folder. The first call to Load, Resolve, AddOrUpdate or
 * Remove reads the file into the cache, or writes a seed file if there is none. Later calls work
 * from memory until Invalidate clears the cache. AddOrUpdate and Remove build a new dictionary,
 * rewrite the whole file, and only then swap the new dictionary into the cache. Lookups are
 * ordinal, so names are case sensitive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using HangarControl.Diagnostics.Models;

namespace HangarControl.Services.DCS
{
    /// <summary>
    /// Resolves icommand names from a JSON file kept alongside other user-driven configuration (ie %AppData%/HangarControl/DCS/CustomICommands.json).
    /// </summary>
    public static class CustomICommandStore
    {
        private const string MODULE_ID = "DcsControl";

        /// <summary>
        /// Guards every read and replacement of _cache. Resolve, AddOrUpdate and Remove call Load
        /// while already holding it, which works because C# locks are re-entrant on the same
        /// thread.
        /// </summary>
        private static readonly object _lock = new();

        /// <summary>
        /// Null means not loaded yet; Invalidate sets it back to null so the next call re-reads the
        /// file.
        /// </summary>
        private static Dictionary<string, int>? _cache;

        private static string GetFilePath()
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "HangarControl", "DCS");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "CustomICommands.json");
        }

        public static Dictionary<string, int> Load()
        {
            lock (_lock)
            {
                if (_cache != null) {
                    // Callers get a copy, so changes they make to the returned dictionary never
                    // reach the cache.
                    return new Dictionary<string, int>(_cache, StringComparer.Ordinal);
                }

                var path = GetFilePath();

                if (!File.Exists(path)) {
                    _cache = new Dictionary<string, int>(StringComparer.Ordinal);
                    // The cache is set before the seed write, so a failed seed still leaves an
                    // empty, loaded cache.
                    TryWriteSeedFile(path);
                    return new Dictionary<string, int>(_cache, StringComparer.Ordinal);
                }

                try
                {
                    var json = File.ReadAllText(path);
                    // Top-level properties other than Commands, such as the seed's _comment and
                    // _example strings, have no matching member and are skipped during
                    // deserialization.
                    var doc = JsonSerializer.Deserialize<FileShape>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    // Entries are copied into an ordinal dictionary and blank names are dropped,
                    // so {"": 5, "Foo": 7} loads as just Foo → 7.
                    var dict = new Dictionary<string, int>(StringComparer.Ordinal);
                    if (doc?.Commands != null)
                    {
                        foreach (var kv in doc.Commands)
                        {
                            if (!string.IsNullOrWhiteSpace(kv.Key)) {
                                dict[kv.Key] = kv.Value;
                            }
                        }
                    }
                    _cache = dict;
                    return new Dictionary<string, int>(_cache, StringComparer.Ordinal);
                }
                catch (Exception ex)
                {
                    App.Logger?.LogWarning(MODULE_ID, "DCS-330",
                        $"Could not read the custom iCommand file, so custom names will not resolve: {ex.Message}");
                    // On malformed JSON or an I/O error the cache becomes empty rather than
                    // staying null, so the bad file is not re-read on every lookup until
                    // Invalidate.
                    _cache = new Dictionary<string, int>(StringComparer.Ordinal);
                    return new Dictionary<string, int>(_cache, StringComparer.Ordinal);
                }
            }
        }

        public static int? Resolve(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) {
                return null;
            }

            lock (_lock)
            {
                if (_cache == null) {
                    Load();
                }

                return _cache!.TryGetValue(name, out var code) ? code : null;
            }
        }

        public static void AddOrUpdate(string name, int code)
        {
            if (string.IsNullOrWhiteSpace(name)) {
                return;
            }

            lock (_lock)
            {
                if (_cache == null) {
                    Load();
                }

                // Copy plus the new entry; an existing name has its code overwritten.
                var current = new Dictionary<string, int>(_cache!, StringComparer.Ordinal) { [name] = code };
                var json = JsonSerializer.Serialize(new FileShape { Commands = current }, new JsonSerializerOptions { WriteIndented = true });
                // If the write throws, the exception reaches the caller and _cache is left
                // unchanged, so memory still matches the file.
                File.WriteAllText(GetFilePath(), json);
                _cache = current;
            }
        }

        /// <summary>Removes a custom name. Returns true if anything was removed.</summary>
        public static bool Remove(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) {
                return false;
            }

            lock (_lock)
            {
                if (_cache == null) {
                    Load();
                }

                var current = new Dictionary<string, int>(_cache!, StringComparer.Ordinal);
                // When the name is absent, this returns false without rewriting the file.
                if (!current.Remove(name)) {
                    return false;
                }

                var json = JsonSerializer.Serialize(new FileShape { Commands = current }, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(GetFilePath(), json);
                _cache = current;
                return true;
            }
        }

        public static void Invalidate()
        {
            lock (_lock) {
                _cache = null;
            }
        }

        private static void TryWriteSeedFile(string path)
        {
            try
            {
                // The seed has an empty Commands object, so loading it yields no entries.
                const string seed = "{\r\n  \"_comment\": \"Add DCS iCommand names and their numeric codes here. Names are case sensitive. Restart HangarControl or reconnect to DCS after editing.\",\r\n  \"_example\": \"\\\"iCommandViewPitCameraMoveUp\\\": 1234\",\r\n  \"Commands\": {}\r\n}\r\n";
                File.WriteAllText(path, seed);
            }
            catch {
                // Not worth failing over; the user can always create the file by hand.
            }
        }

        /// <summary>
        /// Shape of the JSON document; only the Commands object carries data.
        /// </summary>
        private sealed class FileShape
        {
            public Dictionary<string, int> Commands { get; set; } = new();
        }
    }
}
