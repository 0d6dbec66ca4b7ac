/*
 * Keeps two per-aircraft lists, custom B:Events and custom A: variables, as one JSON file per
 * aircraft title, each through its own generic AircraftListStore. The two static classes only
 * forward to their store. The store caches a title's list after the first read, hands out copies,
 * and on save rewrites the file and then the cache. Export and Import work on whatever path the
 * caller gives and leave the cache alone.
 */
using System.IO;
using System.Text.Json;

namespace HangarControl.Services.SimConnect
{
    /// <summary>Per-aircraft custom B:Events the user added (Documents\HangarControl\CustomBEvents\&lt;aircraft&gt;.json).</summary>
    public static class CustomBEventStore
    {
        public sealed class CustomBEvent
        {
            public string Name { get; set; } = "";
            public string Description { get; set; } = "";
            public string Category { get; set; } = "Custom";
        }

        /// <summary>
        /// The folder name is relative: FilePath resolves it under Documents\HangarControl through
        /// StoragePaths.UserDocumentsFolder, which creates the folder when it is missing.
        /// </summary>
        private static readonly AircraftListStore<CustomBEvent> Store = new("CustomBEvents");

        public static List<CustomBEvent> LoadForAircraft(string aircraftTitle) => Store.Load(aircraftTitle);
        public static void SaveForAircraft(string aircraftTitle, List<CustomBEvent> events) => Store.Save(aircraftTitle, events);
        public static void ExportToFile(string aircraftTitle, List<CustomBEvent> events, string filePath) => Store.Export(aircraftTitle, events, filePath);
        public static (bool ok, string message, List<CustomBEvent>? events) ImportFromFile(string filePath) => Store.Import(filePath);
    }

    /// <summary>Per-aircraft custom A: variables the user added (Documents\HangarControl\CustomAVars\&lt;aircraft&gt;.json).</summary>
    public static class CustomAVarStore
    {
        public sealed class CustomAVar
        {
            public string Name { get; set; } = "";
            public string Units { get; set; } = "number";
            public string Description { get; set; } = "";
            public string Category { get; set; } = "Custom";
        }

        private static readonly AircraftListStore<CustomAVar> Store = new("CustomAVars");

        public static List<CustomAVar> LoadForAircraft(string aircraftTitle) => Store.Load(aircraftTitle);
        public static void SaveForAircraft(string aircraftTitle, List<CustomAVar> vars) => Store.Save(aircraftTitle, vars);
    }

    /// <summary>
    /// A list kept per aircraft title in one JSON file each, cached after the first read, as
    /// <see cref="CustomHEventStore"/> keeps its H:Events.
    /// </summary>
    internal sealed class AircraftListStore<T>
    {
        /// <summary>
        /// The on-disk layout for every T, so A: variables are also stored under "Events". Load and
        /// Import never match on AircraftTitle: the file name picks the aircraft, and Import only
        /// puts the title in its message.
        /// </summary>
        private sealed class FileShape
        {
            public string AircraftTitle { get; set; } = "";
            public List<T> Events { get; set; } = new();
        }

        /// <summary>
        /// No naming policy is set, so files are written with the property names as declared, while
        /// reading ignores case.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
        private readonly object _lock = new();
        /// <summary>
        /// Keyed by title ignoring case, so "Plane A" and "plane a" share one cache entry.
        /// </summary>
        private readonly Dictionary<string, List<T>> _cache = new(StringComparer.OrdinalIgnoreCase);
        private readonly string _folder;

        public AircraftListStore(string folder) => _folder = folder;

        private string FilePath(string aircraftTitle)
        {
            // Each character a file name cannot hold becomes '_', and then the result is trimmed;
            // e.g. "My Plane: v2" becomes "My Plane_ v2.json".
            var invalid = Path.GetInvalidFileNameChars();
            var name = new string(aircraftTitle.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
            return Path.Combine(StoragePaths.UserDocumentsFolder(_folder), (name.Length == 0 ? "Unknown" : name) + ".json");
        }

        public List<T> Load(string aircraftTitle)
        {
            // A blank title gets a fresh empty list that is not cached; Save ignores blank titles
            // too.
            if (string.IsNullOrWhiteSpace(aircraftTitle)) return new List<T>();
            lock (_lock)
            {
                if (!_cache.TryGetValue(aircraftTitle, out var list))
                {
                    var path = FilePath(aircraftTitle);
                    // A missing file, a read or parse failure, and a file without Events all end
                    // as null here and become a cached empty list, so the file is not read again
                    // for this title until Save replaces the entry.
                    try { list = File.Exists(path) ? JsonSerializer.Deserialize<FileShape>(File.ReadAllText(path), Json)?.Events : null; }
                    catch (Exception) { list = null; }
                    _cache[aircraftTitle] = list ??= new List<T>();
                }
                // Callers get a new list, so adding or removing entries does not change the cache.
                // The items are the cached objects themselves, so editing an item's properties
                // does change them.
                return new List<T>(list);
            }
        }

        public void Save(string aircraftTitle, List<T> items)
        {
            if (string.IsNullOrWhiteSpace(aircraftTitle)) return;
            lock (_lock)
            {
                // The file is written before the cache is replaced. When the write throws, the
                // exception reaches the caller and the cache still holds the last saved list.
                Export(aircraftTitle, items, FilePath(aircraftTitle));
                _cache[aircraftTitle] = new List<T>(items ?? new List<T>());
            }
        }

        /// <summary>
        /// Overwrites any path with the whole list; a null list is written as an empty Events
        /// array. It takes no lock and does not touch the cache.
        /// </summary>
        public void Export(string aircraftTitle, List<T> items, string filePath) =>
            File.WriteAllText(filePath, JsonSerializer.Serialize(new FileShape { AircraftTitle = aircraftTitle, Events = items ?? new List<T>() }, Json));

        public (bool ok, string message, List<T>? items) Import(string filePath)
        {
            try
            {
                var parsed = JsonSerializer.Deserialize<FileShape>(File.ReadAllText(filePath), Json);
                // An empty Events array fails just like a missing one. Nothing is saved or cached
                // here; the caller decides what to do with the returned list.
                if (parsed?.Events == null || parsed.Events.Count == 0) return (false, "File contains no events", null);
                return (true, $"Loaded {parsed.Events.Count} event(s) for {parsed.AircraftTitle}", parsed.Events);
            }
            catch (Exception ex)
            {
                return (false, "Failed to read file: " + ex.Message, null);
            }
        }
    }
}
