/*
 * Loads a JSON list of third-party simulator events once, keeps it in a static cache, and hands
 * the same list to every caller of GetAll. LoadInternal picks the per-user catalog when that file
 * exists and the bundled copy otherwise. TryRead parses it and drops entries that IsValidEntry
 * rejects, and the remaining entries are sorted by Source then Name. IsValidEntry also fills a
 * blank Category, Title or Notes from the entry's other fields, so entries come out of loading
 * already completed. Reload empties the cache and loads again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Services.SimConnect
{
    /// <summary>
    /// Third-party aircraft custom events loaded from an external JSON catalog.
    /// 
    /// The catalog file contains custom L:Vars, H:Events, K:Events, and Binary Variables
    /// from third-party aircraft developers. It is loaded on demand and cached.
    /// 
    /// File location: %APPDATA%\HangarControl\catalog\hc_events_custom.json
    /// Fallback when missing: bundled Data\hc_events_custom.json
    /// </summary>
    public static class CustomEventsCatalog
    {
        /// <summary>
        /// Guards _cache so that concurrent first calls to GetAll read the file only once.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Null means not loaded yet; after a load it holds the sorted list, which is empty when no
        /// file exists or reading failed.
        /// </summary>
        private static List<CustomEventEntry>? _cache;
        /// <summary>
        /// Case-insensitive matching lets JSON keys such as "name" or "NAME" bind to the entry
        /// properties.
        /// </summary>
        private static readonly JsonSerializerOptions s_opts = new()
        {
            PropertyNameCaseInsensitive = true,
        };

        /// <summary>
        /// Gets all custom events from the external catalog.
        /// </summary>
        public static IReadOnlyList<CustomEventEntry> GetAll()
        {
            lock (_lock)
            {
                if (_cache == null)
                {
                    _cache = LoadInternal();
                }
                // Callers get the cached list itself, typed read-only, so they share one instance
                // until Reload replaces it.
                return _cache;
            }
        }

        /// <summary>
        /// Reloads the catalog (clears cache, forces re-read).
        /// </summary>
        public static void Reload()
        {
            lock (_lock) { _cache = null; }
            GetAll();
        }

        private static List<CustomEventEntry> LoadInternal()
        {
            var results = new List<CustomEventEntry>();
            var (appDataPath, bundledPath) = GetCatalogPaths();

            // Only one file is read: if the per-user file exists but fails to parse, the bundled
            // file is not tried and the catalog is empty.
            if (File.Exists(appDataPath))
                TryRead(appDataPath, ref results);
            else if (File.Exists(bundledPath))
                TryRead(bundledPath, ref results);

            // Ordering ignores case, so "pmdg" and "PMDG" sources sort together, with names
            // alphabetical within each source.
            results = results.OrderBy(e => e.Source, StringComparer.OrdinalIgnoreCase)
                             .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                             .ToList();

            return results;
        }

        private static void TryRead(string path, ref List<CustomEventEntry> dst)
        {
            // Any open or parse error is logged and swallowed; because AddRange runs last, a
            // failing file adds nothing to dst.
            try
            {
                using var fs = File.OpenRead(path);
                var entries = JsonSerializer.Deserialize<List<CustomEventEntry>>(fs, s_opts);
                if (entries != null && entries.Count > 0)
                {
                    // This filter also completes each kept entry, since IsValidEntry fills missing
                    // fields as a side effect.
                    var valid = entries.Where(e => IsValidEntry(e)).ToList();
                    if (valid.Count < entries.Count)
                    {
                        HcLog.Trace(nameof(CustomEventsCatalog), $"[CustomEventsCatalog] Filtered {entries.Count - valid.Count} invalid entries from {path}");
                    }
                    dst.AddRange(valid);
                }
            }
            catch (Exception ex)
            {
                HcLog.Trace(nameof(CustomEventsCatalog), $"[CustomEventsCatalog] Failed to load {path}: {ex.Message}");
            }
        }

        private static bool IsValidEntry(CustomEventEntry entry)
        {
            // Rejects null or blank names and one-character names; a null Name from the JSON is
            // caught here before any indexing.
            if (string.IsNullOrWhiteSpace(entry.Name) || entry.Name.Length < 2)
                return false;

            // The length can only be exactly two here, so names like "1A" are dropped.
            if (entry.Name.Length <= 2 && char.IsDigit(entry.Name[0]))
                return false;

            // Drops names that begin with a digit followed by an underscore, such as "3_FLAPS".
            if (entry.Name.Length > 2 && char.IsDigit(entry.Name[0]) && entry.Name[1] == '_')
                return false;

            if (string.IsNullOrWhiteSpace(entry.Category))
                entry.Category = DeriveCategory(entry);

            if (string.IsNullOrWhiteSpace(entry.Title))
                entry.Title = DeriveTitleFromName(entry.Name);

            if (string.IsNullOrWhiteSpace(entry.Notes))
                entry.Notes = "Type: " + entry.Type + " | Source: " + entry.Source;

            return true;
        }

        private static string DeriveCategory(CustomEventEntry entry)
        {
            // Vendor matches are checked before the length rule, so a long Source containing
            // "PMDG" still maps to "PMDG Aircraft"; an unmatched Source of up to 30 characters
            // becomes the category itself.
            if (!string.IsNullOrWhiteSpace(entry.Source))
            {
                if (entry.Source.Contains("PMDG", StringComparison.OrdinalIgnoreCase))
                    return "PMDG Aircraft";
                if (entry.Source.Contains("A32NX", StringComparison.OrdinalIgnoreCase) ||
                    entry.Source.Contains("FlyByWire", StringComparison.OrdinalIgnoreCase))
                    return "FlyByWire A320";
                if (entry.Source.Contains("iniBuilds", StringComparison.OrdinalIgnoreCase))
                    return "iniBuilds Aircraft";
                if (entry.Source.Length <= 30)
                    return entry.Source;
            }
            // Without a usable Source the Type decides; matching is case-sensitive, so "l" falls
            // to "Custom Events".
            return entry.Type switch
            {
                "L" => "L:Vars",
                "H" => "H:Events",
                "K" => "SimConnect Events",
                "B" => "Binary Variables",
                _ => "Custom Events"
            };
        }

        private static string DeriveTitleFromName(string name)
        {
            var rawPart = name;
            // Strips a one-letter prefix and colon. Example: "L:APU_START_SW" gives
            // "APU_START_SW", whose words become "Apu Start SW", since only words of at most two
            // characters that are already uppercase keep their case.
            if (name.Length > 2 && name[1] == ':')
                rawPart = name[2..];

            var words = rawPart.Split('_', StringSplitOptions.RemoveEmptyEntries)
                .Select(w =>
                {
                    if (w.Length <= 2 && w == w.ToUpperInvariant())
                        return w;
                    return char.ToUpperInvariant(w[0]) + w[1..].ToLowerInvariant();
                });
            return string.Join(" ", words);
        }

        private static (string appData, string bundled) GetCatalogPaths()
        {
            var appDataRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "HangarControl",
                "catalog");
            var appDataPath = Path.Combine(appDataRoot, "hc_events_custom.json");

            var appDir = AppContext.BaseDirectory;
            var bundledPath = Path.Combine(appDir, "Data", "hc_events_custom.json");

            return (appDataPath, bundledPath);
        }

        /// <summary>
        /// Catalog entry shape (must match JSON file schema).
        /// </summary>
        public sealed class CustomEventEntry
        {
            public string Name { get; set; } = "";
            public string Source { get; set; } = "";
            public string Type { get; set; } = "";
            public string Code { get; set; } = "";
            public string Category { get; set; } = "";
            public string Title { get; set; } = "";
            public string Notes { get; set; } = "";
        }
    }
}
