/*
 * Reads JSON event catalogs from disk into lists and turns B-event tokens into their reading form.
 * H-events come from one JSON file per aircraft in a directory, while sim events and B-events come
 * from a single catalog file each. For sim and B-events, a settings override path is tried first,
 * then a fixed list of candidate paths in order, stopping at the first file that parses. Read and
 * parse errors are caught and ignored, so a missing or broken file gives an empty list instead of
 * an exception. Paths are re-read from current settings on every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace SimMonitor.Services
{
    /// <summary>
    /// B-event (cockpit binding) tokens may carry an action suffix such as <c>_Set</c> or <c>_Toggle</c>.
    /// <see cref="ReadName"/> gives the token without that suffix.
    /// </summary>
    internal static class BEventNames
    {
        /// <summary>
        /// Checked in this order and only the first match is removed, so "Light_On_Off" loses only
        /// "_Off" and becomes "Light_On". Matching is case-sensitive, unlike the "B:" prefix check.
        /// </summary>
        private static readonly string[] BindingSuffixes =
        {
            "_Set", "_Inc", "_Dec", "_Toggle", "_Push", "_Release", "_On", "_Off"
        };

        /// <summary>Strip a leading <c>B:</c> prefix and any known binding action suffix.</summary>
        public static string ReadName(string name)
        {
            // Null input becomes empty and ends up as "". Example: " B:Gear_Toggle " trims, loses
            // the prefix and returns "Gear".
            string n = (name ?? string.Empty).Trim();
            if (n.StartsWith("B:", StringComparison.OrdinalIgnoreCase))
                n = n.Substring(2).Trim();

            // A single pass with no repeat, so a token with two stacked suffixes keeps the inner
            // one.
            foreach (string suffix in BindingSuffixes)
            {
                // Require a non-empty stem so a bare "_Set" doesn't collapse to "".
                if (n.Length > suffix.Length && n.EndsWith(suffix, StringComparison.Ordinal))
                    return n.Substring(0, n.Length - suffix.Length);
            }
            return n;
        }

        /// <summary>True when the token carries a binding-action suffix and so differs from
        /// its reading form.</summary>
        public static bool IsBinding(string name)
        {
            string n = (name ?? string.Empty).Trim();
            if (n.StartsWith("B:", StringComparison.OrdinalIgnoreCase))
                n = n.Substring(2).Trim();
            // The comparison uses the prefix-stripped token, so "B:Flaps_Inc" gives "Flaps"
            // against "Flaps_Inc" and returns true. A bare "_Set" reads as itself, so it returns
            // false.
            return !string.Equals(ReadName(n), n, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Loads event catalogs from the configured paths and the Hangar Control installation.
    /// </summary>
    public static class CatalogManager
    {
        /// <summary>
        /// A property, not a cached field, so each loader call sees the settings as they are at
        /// that moment.
        /// </summary>
        private static SimMonitorSettings Settings => SettingsManager.Current;

        /// <summary>
        /// Shared by every loader: property names match in any case, and JSON comments and trailing
        /// commas are accepted.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        public class HEventCatalog
        {
            public string? AircraftTitle { get; set; }
            public List<HEventEntry>? Events { get; set; }
        }

        public class HEventEntry
        {
            public string Name { get; set; } = "";
            public string? Description { get; set; }
            public string? Category { get; set; }
            public string? Aircraft { get; set; }
        }

        public class SimEventEntry
        {
            public string Name { get; set; } = "";
            public string? Title { get; set; }
            public string? Category { get; set; }
            public string? Kind { get; set; }
            public string? Notes { get; set; }
            public string? Aircraft { get; set; }
            public string? Source { get; set; }
            public string? DefaultData { get; set; }
        }

        public class BEventCatalog
        {
            public BEventMeta? Meta { get; set; }
            /// <summary>
            /// The JSON key is fixed as "bevents", while the other members map by name without
            /// regard to case.
            /// </summary>
            [System.Text.Json.Serialization.JsonPropertyName("bevents")]
            public List<BEventEntry>? BEvents { get; set; }
        }

        public class BEventMeta
        {
            public string? Generated { get; set; }
            public string? Source { get; set; }
        }

        public class BEventEntry
        {
            public string Name { get; set; } = "";
            public string? Description { get; set; }
            public string? Category { get; set; }
        }

        /// <summary>
        /// Lists aircraft title names with a generated H-Event catalog in HEventsPath.
        /// </summary>
        public static List<string> GetAvailableHEventAircraft()
        {
            var result = new List<string>();
            string dir = Settings.HEventsPath;

            // A missing directory returns an empty list instead of throwing.
            if (!Directory.Exists(dir)) return result;

            // Only the top level of the directory is searched, and the file name without ".json"
            // is taken as the aircraft title that LoadHEvents expects.
            foreach (string file in Directory.GetFiles(dir, "*.json"))
            {
                // Each aircraft title has a matching JSON file.
                string title = Path.GetFileNameWithoutExtension(file);
                result.Add(title);
            }

            return result;
        }

        public static List<HEventEntry> LoadHEvents(string aircraftTitle)
        {
            // The title is used directly as the file name, so it must match a name returned by
            // GetAvailableHEventAircraft.
            string file = Path.Combine(Settings.HEventsPath, aircraftTitle + ".json");
            var result = new List<HEventEntry>();

            if (!File.Exists(file)) return result;

            // Any read or parse error leaves the list empty, with no partial result.
            try
            {
                string json = File.ReadAllText(file);
                var catalog = JsonSerializer.Deserialize<HEventCatalog>(json, JsonOptions);
                if (catalog?.Events != null)
                    result.AddRange(catalog.Events);
            }
            catch (Exception)
            {
            }

            return result;
        }

        public static List<HEventEntry> LoadAllHEvents()
        {
            var result = new List<HEventEntry>();
            foreach (string aircraft in GetAvailableHEventAircraft())
            {
                var events = LoadHEvents(aircraft);
                foreach (var evt in events)
                {
                    // Replaces whatever Aircraft value the file held with the file-derived title,
                    // changing the loaded entry objects themselves.
                    evt.Aircraft = aircraft;
                    result.Add(evt);
                }
            }
            return result;
        }

        public static List<SimEventEntry> LoadSimEvents()
        {
            var result = new List<SimEventEntry>();
            string? overridePath = Settings.SimEventsCatalogPathOverride;
            // The override is used only when it is set and the file exists. Otherwise, or when it
            // fails to parse, the search falls back to the candidates.
            if (!string.IsNullOrWhiteSpace(overridePath) && File.Exists(overridePath))
            {
                try
                {
                    string json = File.ReadAllText(overridePath!);
                    var entries = JsonSerializer.Deserialize<List<SimEventEntry>>(json, JsonOptions);
                    // Returned as is, so a parsed empty array counts as success and the candidates
                    // are skipped. A JSON literal null falls through to them.
                    if (entries != null) return entries;
                }
                catch (Exception) { }
            }

            // Tried in this order: the app's Data subfolder, then the roaming application data
            // folder, then the app folder itself.
            var candidates = new[]
            {
                Path.Combine(Settings.HangarControlAppFolder, "Data", "simconnect-events.json"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HangarControl", "simconnect-events.json"),
                Path.Combine(Settings.HangarControlAppFolder, "simconnect-events.json")
            };

            foreach (string file in candidates)
            {
                if (!File.Exists(file)) continue;
                try
                {
                    string json = File.ReadAllText(file);
                    var entries = JsonSerializer.Deserialize<List<SimEventEntry>>(json, JsonOptions);
                    // A parse failure or null result moves on to the next candidate. The first
                    // non-null list, even an empty one, ends the search.
                    if (entries != null)
                    {
                        result.AddRange(entries);
                        break;
                    }
                }
                catch (Exception) { }
            }
            return result;
        }

        public static List<BEventEntry> LoadBEventsCatalog()
        {
            var result = new List<BEventEntry>();
            string? overridePath = Settings.BEventsCatalogPathOverride;
            if (!string.IsNullOrWhiteSpace(overridePath) && File.Exists(overridePath))
            {
                try
                {
                    string json = File.ReadAllText(overridePath!);
                    var catalog = JsonSerializer.Deserialize<BEventCatalog>(json, JsonOptions);
                    // As with sim events, a non-null list from the override wins even when it is
                    // empty, and a failure falls back to the configured paths.
                    if (catalog?.BEvents != null) return catalog.BEvents;
                }
                catch (Exception) { }
            }

            // The primary path comes before the fallback, and only the first file whose "bevents"
            // list parses as non-null is used.
            string[] candidates =
            {
                Settings.BEventsCatalogPath,
                Settings.BEventsCatalogPathFallback
            };

            foreach (string file in candidates)
            {
                if (File.Exists(file))
                {
                    try
                    {
                        string json = File.ReadAllText(file);
                        var catalog = JsonSerializer.Deserialize<BEventCatalog>(json, JsonOptions);
                        if (catalog?.BEvents != null)
                        {
                            result.AddRange(catalog.BEvents);
                            break;
                        }
                    }
                    catch (Exception) { }
                }
            }
            // Empty when no source gave a usable list.
            return result;
        }
    }
}
