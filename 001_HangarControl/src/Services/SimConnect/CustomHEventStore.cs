/*
 * Keeps a per-aircraft list of user-defined H:Events in one JSON file per aircraft title, with an
 * in-memory cache keyed by title ignoring case. LoadForAircraft fills the cache from disk and
 * hands out copies of the list, SaveForAircraft writes the file and replaces the cached list, and
 * InvalidateCache makes the next load read the file again. A title whose file failed to parse is
 * remembered in _unreadable, and saving for it throws while that file still exists. Export and
 * import work on any path and leave the cache untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using HangarControl.Services;

namespace HangarControl.Services.SimConnect
{
    /// <summary>
    /// Per-aircraft custom H:Event persistence.
    /// Stores user-defined events in %Documents%\HangarControl\CustomHEvents\{AircraftTitle}.json
    /// </summary>
    public static class CustomHEventStore
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// Keyed by the raw title while file names use the sanitized title, so two titles that
        /// sanitize alike share one file but get separate cache entries.
        /// </summary>
        private static readonly Dictionary<string, List<CustomHEvent>> _cache = new(StringComparer.OrdinalIgnoreCase);
        // Titles whose file could not be read at the last load; a list built from that load is not written over the file.
        private static readonly HashSet<string> _unreadable = new(StringComparer.OrdinalIgnoreCase);

        public sealed class CustomHEvent
        {
            public string Name { get; set; } = "";
            public string Description { get; set; } = "";
            public string Category { get; set; } = "Custom";
        }

        private sealed class FileShape
        {
            public string AircraftTitle { get; set; } = "";
            public List<CustomHEvent> Events { get; set; } = new();
        }

        private static string CustomHEventsRootPath()
            => StoragePaths.UserDocumentsFolder("CustomHEvents");

        private static string GetFilePath(string aircraftTitle)
        {
            var sanitized = SanitizeFileName(aircraftTitle);
            return Path.Combine(CustomHEventsRootPath(), sanitized + ".json");
        }

        private static string SanitizeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "Unknown";
            var invalid = Path.GetInvalidFileNameChars();
            // Each character invalid in a file name becomes an underscore, then surrounding spaces
            // are trimmed; for example "A320/Neo" becomes "A320_Neo", and a result that is blank
            // maps to "Unknown".
            var sanitized = new string(name.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
            return string.IsNullOrWhiteSpace(sanitized) ? "Unknown" : sanitized;
        }

        public static List<CustomHEvent> LoadForAircraft(string aircraftTitle)
        {
            if (string.IsNullOrWhiteSpace(aircraftTitle))
                return new List<CustomHEvent>();

            lock (_lock)
            {
                if (_cache.TryGetValue(aircraftTitle, out var cached))
                    return new List<CustomHEvent>(cached);

                var filePath = GetFilePath(aircraftTitle);
                if (!File.Exists(filePath))
                {
                    var empty = new List<CustomHEvent>();
                    // A missing file is cached as empty, so later loads skip the disk until
                    // InvalidateCache or SaveForAircraft runs.
                    _cache[aircraftTitle] = empty;
                    return new List<CustomHEvent>(empty);
                }

                try
                {
                    var json = File.ReadAllText(filePath);
                    var parsed = JsonSerializer.Deserialize<FileShape>(json, new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true,
                        WriteIndented = true
                    });
                    // A file holding JSON null or no Events property yields an empty list.
                    var events = parsed?.Events ?? new List<CustomHEvent>();
                    // A successful parse clears any earlier read failure, which lifts the save
                    // block for this title.
                    _unreadable.Remove(aircraftTitle);
                    _cache[aircraftTitle] = events;
                    return new List<CustomHEvent>(events);
                }
                catch
                {
                    // Not cached, so the next load reads the file again.
                    _unreadable.Add(aircraftTitle);
                    return new List<CustomHEvent>();
                }
            }
        }

        public static void SaveForAircraft(string aircraftTitle, List<CustomHEvent> events)
        {
            if (string.IsNullOrWhiteSpace(aircraftTitle)) return;
            lock (_lock)
            {
                var filePath = GetFilePath(aircraftTitle);
                // Saving is refused only while the unreadable file is still on disk; once it has
                // been deleted, the write goes ahead.
                if (_unreadable.Contains(aircraftTitle) && File.Exists(filePath))
                    throw new IOException("The stored custom H:Events could not be read, so they were not written over.");
                var shape = new FileShape
                {
                    AircraftTitle = aircraftTitle,
                    Events = events ?? new List<CustomHEvent>()
                };
                var json = JsonSerializer.Serialize(shape, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(filePath, json);
                // The cache takes the caller's list instance itself, not a copy.
                _cache[aircraftTitle] = events ?? new List<CustomHEvent>();
            }
        }

        public static void ExportToFile(string aircraftTitle, List<CustomHEvent> events, string filePath)
        {
            var shape = new FileShape { AircraftTitle = aircraftTitle, Events = events ?? new List<CustomHEvent>() };
            var json = JsonSerializer.Serialize(shape, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(filePath, json);
        }

        public static (bool ok, string message, List<CustomHEvent>? events) ImportFromFile(string filePath)
        {
            try
            {
                var json = File.ReadAllText(filePath);
                var parsed = JsonSerializer.Deserialize<FileShape>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // An import with zero events counts as a failure, and the success message names
                // the aircraft title stored in the file.
                if (parsed == null || parsed.Events == null || parsed.Events.Count == 0)
                    return (false, "File contains no events", null);
                return (true, $"Loaded {parsed.Events.Count} event(s) for {parsed.AircraftTitle}", parsed.Events);
            }
            catch (Exception ex)
            {
                return (false, "Failed to read file: " + ex.Message, null);
            }
        }

        public static void InvalidateCache(string aircraftTitle)
        {
            lock (_lock)
            {
                _cache.Remove(aircraftTitle);
            }
        }

        public static List<string> GetAllAircraftWithCustomEvents()
        {
            var root = CustomHEventsRootPath();
            if (!Directory.Exists(root))
                return new List<string>();

            // Returns sanitized file names rather than the original titles, and lists a file even
            // when its event list is empty.
            return Directory.GetFiles(root, "*.json")
                .Select(Path.GetFileNameWithoutExtension)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .ToList();
        }
    }
}
