/*
 * Keeps each aircraft's custom DCS commands in a JSON file and in a case-insensitive in-memory
 * cache. LoadForAircraft reads a file at most once until the cache entry is invalidated, and hands
 * out copies of the cached list. SaveForAircraft writes the file and then replaces the cache
 * entry. AddOrUpdate and Remove run load, change and save under one lock, so the three steps do
 * not interleave with other calls. ToLibraryCommand maps a stored entry onto the library's
 * DcsCommand type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace HangarControl.Services.DCS.AircraftLibrary
{
    /// <summary>
    /// Persists user-defined ("custom") DCS commands per aircraft.
    /// Files live under %APPDATA%\HangarControl\DCS\CustomCommands\{AircraftId}.json.
    /// </summary>
    public static class CustomDcsCommandStore
    {
        /// <summary>
        /// Guards the cache and all file reads and writes. C# lock is re-entrant, so AddOrUpdate
        /// and Remove can call LoadForAircraft and SaveForAircraft while already holding it.
        /// </summary>
        private static readonly object _lock = new();
        private static readonly Dictionary<string, List<CustomDcsCommandEntry>> _cache =
            new(StringComparer.OrdinalIgnoreCase);

        public sealed class CustomDcsCommandEntry
        {
            public string Id { get; set; } = "";
            public string DisplayName { get; set; } = "";
            public string Category { get; set; } = "Custom";
            public int DeviceId { get; set; }
            public int CommandCode { get; set; }
            public string ControlType { get; set; } = "momentary";
            public float PressValue { get; set; } = 1.0f;
            public float ReleaseValue { get; set; }
            /// <summary>
            /// When false, ToLibraryCommand sets ReleaseValue to float.NaN instead of copying
            /// ReleaseValue.
            /// </summary>
            public bool HasRelease { get; set; } = true;
            public string? Description { get; set; }
        }

        /// <summary>
        /// Root object of each JSON file. AircraftId is written on save but never read back.
        /// </summary>
        private sealed class FileShape
        {
            public string AircraftId { get; set; } = "";
            public List<CustomDcsCommandEntry> Commands { get; set; } = new();
        }

        private static string RootPath()
        {
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "HangarControl", "DCS", "CustomCommands");
            Directory.CreateDirectory(root);
            return root;
        }

        private static string GetFilePath(string aircraftId)
        {
            var safe = SanitizeFileName(aircraftId);
            return Path.Combine(RootPath(), $"{safe}.json");
        }

        private static string SanitizeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "Unknown";
            var invalid = Path.GetInvalidFileNameChars();
            // Each invalid file-name character becomes an underscore, so "F/A-18C" is stored as
            // "F_A-18C.json".
            var cleaned = new string(name.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
            return string.IsNullOrWhiteSpace(cleaned) ? "Unknown" : cleaned.Trim();
        }

        public static List<CustomDcsCommandEntry> LoadForAircraft(string aircraftId)
        {
            if (string.IsNullOrWhiteSpace(aircraftId)) return new();
            lock (_lock)
            {
                // The copy keeps callers from adding or removing cached items, but the entry
                // objects themselves are shared with the cache.
                if (_cache.TryGetValue(aircraftId, out var cached))
                    return new List<CustomDcsCommandEntry>(cached);

                var path = GetFilePath(aircraftId);
                // A missing file is cached as empty. A file created later is not seen until the
                // cache entry is invalidated.
                if (!File.Exists(path))
                {
                    var empty = new List<CustomDcsCommandEntry>();
                    _cache[aircraftId] = empty;
                    return new List<CustomDcsCommandEntry>(empty);
                }

                try
                {
                    var json = File.ReadAllText(path);
                    // Case-insensitive matching lets both "commands" and "Commands" bind to the
                    // list.
                    var shape = JsonSerializer.Deserialize<FileShape>(json, new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });
                    // A file holding the JSON literal null, or lacking a commands array, yields an
                    // empty list.
                    var list = shape?.Commands ?? new List<CustomDcsCommandEntry>();
                    _cache[aircraftId] = list;
                    return new List<CustomDcsCommandEntry>(list);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // A file that cannot be read is not cached, so a later save cannot overwrite it.
                    throw;
                }
                catch
                {
                    // An unparsable file is cached as empty. It is not retried until
                    // InvalidateCache or InvalidateAll.
                    var empty = new List<CustomDcsCommandEntry>();
                    _cache[aircraftId] = empty;
                    return new List<CustomDcsCommandEntry>(empty);
                }
            }
        }

        public static void SaveForAircraft(string aircraftId, List<CustomDcsCommandEntry> commands)
        {
            if (string.IsNullOrWhiteSpace(aircraftId)) return;
            lock (_lock)
            {
                var path = GetFilePath(aircraftId);
                var shape = new FileShape
                {
                    AircraftId = aircraftId,
                    Commands = commands ?? new List<CustomDcsCommandEntry>()
                };
                var json = JsonSerializer.Serialize(shape, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                // If the write throws, the exception propagates before the cache line below runs,
                // so the cache keeps its previous contents.
                File.WriteAllText(path, json);
                // The cache holds the caller's list object itself, not a copy, so later changes
                // the caller makes to that list show up in loads.
                _cache[aircraftId] = commands ?? new List<CustomDcsCommandEntry>();
            }
        }

        public static void AddOrUpdate(string aircraftId, CustomDcsCommandEntry entry)
        {
            lock (_lock)
            {
                var list = LoadForAircraft(aircraftId);
                // Ids are compared case-insensitively. Only the first match is replaced; with
                // "abc" already stored, an entry with Id "ABC" replaces it.
                var idx = list.FindIndex(c => string.Equals(c.Id, entry.Id, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0) list[idx] = entry;
                else list.Add(entry);
                SaveForAircraft(aircraftId, list);
            }
        }

        public static bool Remove(string aircraftId, string commandId)
        {
            lock (_lock)
            {
                var list = LoadForAircraft(aircraftId);
                // Every entry with a matching id is removed, duplicates included. The file is
                // rewritten only when the count is above zero.
                var removed = list.RemoveAll(c => string.Equals(c.Id, commandId, StringComparison.OrdinalIgnoreCase));
                if (removed > 0) SaveForAircraft(aircraftId, list);
                return removed > 0;
            }
        }

        public static bool IsCustomCommand(string aircraftId, string commandId)
        {
            // Takes no lock of its own; LoadForAircraft locks for the read.
            var list = LoadForAircraft(aircraftId);
            return list.Any(c => string.Equals(c.Id, commandId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Convert a stored custom command into a <see cref="DcsCommand"/>.
        /// </summary>
        public static DcsCommand ToLibraryCommand(CustomDcsCommandEntry entry)
        {
            // A blank or whitespace Category falls back to "Custom". Other fields are copied
            // unchanged.
            return new DcsCommand
            {
                Id = entry.Id,
                DisplayName = entry.DisplayName,
                Category = string.IsNullOrWhiteSpace(entry.Category) ? "Custom" : entry.Category,
                DeviceId = entry.DeviceId,
                CommandCode = entry.CommandCode,
                ControlType = entry.ControlType,
                PressValue = entry.PressValue,
                ReleaseValue = entry.HasRelease ? entry.ReleaseValue : float.NaN,
                Description = entry.Description
            };
        }

        /// <summary>Drops the in-memory cache for an aircraft.</summary>
        public static void InvalidateCache(string aircraftId)
        {
            // The next LoadForAircraft for this id reads the file from disk again.
            lock (_lock) _cache.Remove(aircraftId);
        }

        /// <summary>Drops the entire custom-command cache.</summary>
        public static void InvalidateAll()
        {
            lock (_lock) _cache.Clear();
        }

        public static List<string> GetAllAircraftWithCustomCommands()
        {
            var root = RootPath();
            if (!Directory.Exists(root)) return new List<string>();
            // Returns sanitized file names, not the ids passed to SaveForAircraft, so "F/A-18C" is
            // listed as "F_A-18C".
            return Directory.GetFiles(root, "*.json")
                .Select(Path.GetFileNameWithoutExtension)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .ToList()!;
        }
    }
}
