/*
 * Holds the sim events the pickers show: it reads them once from a JSON file, caches them in
 * memory, and grows the list from two import formats. GetAll loads lazily under a lock, and Reload
 * drops the cache and loads again. Both importers turn their input into SimEvent entries and pass
 * them to Save, which merges them with what the catalog holds, skips names already present and
 * writes the user file. Save does not touch the cache, so once the catalog has been loaded, GetAll
 * keeps returning the earlier list until Reload. Load and both importers catch the exceptions they
 * meet and report them as an empty list or a false result.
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
    /// The MSFS events (K: events, and RPN presets imported from files) the pickers list.
    ///
    /// File location: %APPDATA%\HangarControl\simconnect-events.json
    /// Fallback when missing: bundled Data\simconnect-events.json
    /// An import writes the user file, starting from what the catalog holds, so the bundled
    /// events stay listed.
    /// </summary>
    public static class SimEventCatalog
    {
        private static readonly object _lock = new();
        /// <summary>
        /// Null until the first GetAll, and again after Reload clears it. Once set, every GetAll
        /// returns this same list object, including the empty one left by a failed load.
        /// </summary>
        private static List<SimEvent>? _cache;
        private static readonly JsonSerializerOptions s_opts = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

        /// <summary>Catalog entry shape (the JSON file schema).</summary>
        public sealed class SimEvent
        {
            public string Name { get; set; } = "";
            public string Title { get; set; } = "";
            public string Category { get; set; } = "";
            public string? Notes { get; set; }
            public string? Aircraft { get; set; }
            public int? DefaultData { get; set; }
            /// <summary>
            /// Entries whose JSON has no Source keep "Core"; the importers set "HubHop" or
            /// "InputEvents".
            /// </summary>
            public string Source { get; set; } = "Core";
        }

        /// <summary>
        /// Returns the cached list itself, not a copy. The lock makes a single Load fill the cache
        /// when several threads ask at once.
        /// </summary>
        public static IReadOnlyList<SimEvent> GetAll()
        {
            lock (_lock)
                return _cache ??= Load();
        }

        public static void Reload()
        {
            // Clearing and reloading use two separate lock sections, so another thread's GetAll in
            // between may do the load itself; either way, one fresh list ends up cached.
            lock (_lock) { _cache = null; }
            GetAll();
        }

        public static SimEvent? FindByName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            var n = name.Trim();
            // Exact match on the trimmed name, ignoring case. Load keeps duplicates, so when the
            // file holds a name twice, the first one in category-then-name order wins.
            return GetAll().FirstOrDefault(e => string.Equals(e.Name, n, StringComparison.OrdinalIgnoreCase));
        }

        private static (string user, string bundled) Paths() => (
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HangarControl", "simconnect-events.json"),
            Path.Combine(AppContext.BaseDirectory, "Data", "simconnect-events.json"));

        private static List<SimEvent> Load()
        {
            var (user, bundled) = Paths();
            // The bundled file is read only while the user file is absent; once an import has
            // written the user file, that file alone is the catalog.
            var path = File.Exists(user) ? user : bundled;
            try
            {
                if (!File.Exists(path)) return new List<SimEvent>();
                var list = JsonSerializer.Deserialize<List<SimEvent>>(File.ReadAllText(path), s_opts) ?? new List<SimEvent>();
                // Entries with blank names are dropped and the rest are sorted by category and
                // then by name, both ignoring case.
                return list.Where(e => !string.IsNullOrWhiteSpace(e.Name))
                           .OrderBy(e => e.Category, StringComparer.OrdinalIgnoreCase)
                           .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                           .ToList();
            }
            catch (Exception ex)
            {
                HcLog.Trace(nameof(SimEventCatalog), $"[SimEventCatalog] Failed to load {path}: {ex.Message}");
                return new List<SimEvent>();
            }
        }

        /// <summary>
        /// Imports presets exported from HubHop: a JSON array of objects, or CSV with a header row.
        /// Each preset's code becomes the event name (RPN goes to the bridge when fired) and its
        /// label the title. enableByDefault is kept for the caller: the catalog lists every entry.
        /// </summary>
        public static (bool ok, string message, string savedTo) ImportHubHop(string path, bool enableByDefault)
        {
            try
            {
                // Only the extension picks the parser: anything not ending in .csv is read as
                // JSON. A JSON root that is not an array gives no rows, which Save reports as
                // nothing new.
                var rows = path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) ? ReadCsv(path) : ReadJsonRows(path);
                var added = rows
                    .Where(r => !string.IsNullOrWhiteSpace(Get(r, "code")))
                    .Select(r => new SimEvent
                    {
                        Name = Get(r, "code").Trim(),
                        Title = Get(r, "label"),
                        Category = FirstNonBlank(Get(r, "system"), Get(r, "vendor"), "HubHop"),
                        Aircraft = NullIfBlank(Get(r, "aircraft")),
                        Notes = NullIfBlank(Get(r, "description")),
                        Source = "HubHop",
                    });
                return Save(added, "HubHop");
            }
            catch (Exception ex)
            {
                return (false, ex.Message, "");
            }
        }

        /// <summary>
        /// Imports an input event list: one event per line, the name first on the line. Blank lines
        /// and lines starting with '#' or "//" are skipped.
        /// </summary>
        public static (bool ok, string message, string savedTo) ImportInputEvents(string path, bool enableByDefault)
        {
            try
            {
                // The name is the text before the first space, tab, comma or semicolon, so
                // "FLAPS_UP, 0 ; note" gives "FLAPS_UP". A line made only of separators, such as
                // ",", splits into nothing, so [0] throws and the whole import returns false with
                // that message.
                var added = File.ReadAllLines(path)
                    .Select(l => l.Trim())
                    .Where(l => l.Length > 0 && !l.StartsWith("#") && !l.StartsWith("//"))
                    .Select(l => l.Split(new[] { ' ', '\t', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)[0])
                    .Select(n => new SimEvent { Name = n, Title = n, Category = "Input Events", Source = "InputEvents" });
                return Save(added, "input events");
            }
            catch (Exception ex)
            {
                return (false, ex.Message, "");
            }
        }

        private static (bool ok, string message, string savedTo) Save(IEnumerable<SimEvent> incoming, string what)
        {
            var (user, _) = Paths();
            lock (_lock)
            {
                // Works on a copy of the cached list, or of a fresh Load that is not cached, so
                // the cached list is never changed here.
                var current = (_cache ?? Load()).ToList();
                var known = new HashSet<string>(current.Select(e => e.Name), StringComparer.OrdinalIgnoreCase);
                int count = 0;
                foreach (var e in incoming)
                {
                    // The set starts with the existing names and grows with each added one,
                    // ignoring case. An incoming name already in the catalog, or repeated in the
                    // same file, is skipped, and the first occurrence wins.
                    if (!known.Add(e.Name)) continue;
                    current.Add(e);
                    count++;
                }
                // When nothing is new, no file is written and the result is false, e.g. when the
                // same file is imported twice.
                if (count == 0)
                    return (false, $"No new {what} found in the file.", "");
                Directory.CreateDirectory(Path.GetDirectoryName(user)!);
                // New entries are appended after the existing ones; Load sorts them the next time
                // it reads the file.
                AtomicFile.WriteAllText(user, JsonSerializer.Serialize(current, s_opts));
                return (true, $"Imported {count} {what}.", user);
            }
        }

        private static List<Dictionary<string, string>> ReadJsonRows(string path)
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var rows = new List<Dictionary<string, string>>();
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return rows;
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in item.EnumerateObject())
                    row[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? "" : p.Value.ToString();
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>Plain CSV: a header row, fields split on commas, double quotes around a field allowed.</summary>
        private static List<Dictionary<string, string>> ReadCsv(string path)
        {
            // Blank lines are dropped before the header is taken, so the first non-blank line is
            // the header. Each record must sit on one line, because a quoted line break is not
            // joined to the next line.
            var lines = File.ReadAllLines(path).Where(l => l.Trim().Length > 0).ToList();
            var rows = new List<Dictionary<string, string>>();
            if (lines.Count == 0) return rows;
            var header = SplitCsv(lines[0]);
            foreach (var line in lines.Skip(1))
            {
                var fields = SplitCsv(line);
                var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Fields past the header's count are dropped. A short line leaves its later
                // columns absent, and Get reads them as "".
                for (int i = 0; i < header.Count && i < fields.Count; i++)
                    row[header[i]] = fields[i];
                rows.Add(row);
            }
            return rows;
        }

        private static List<string> SplitCsv(string line)
        {
            var fields = new List<string>();
            var sb = new System.Text.StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                // Quotes switch quoted mode and are not kept; a doubled quote inside quotes adds
                // one literal quote. E.g. a, "b,c" ,"say ""hi""" splits into a, then b,c, then say
                // "hi".
                if (c == '"')
                {
                    if (quoted && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                    else quoted = !quoted;
                }
                else if (c == ',' && !quoted) { fields.Add(sb.ToString().Trim()); sb.Clear(); }
                else sb.Append(c);
            }
            // The last field is always added, so a line ending in a comma yields a trailing empty
            // field.
            fields.Add(sb.ToString().Trim());
            return fields;
        }

        private static string Get(Dictionary<string, string> row, string key) =>
            row.TryGetValue(key, out var v) ? v ?? "" : "";

        private static string? NullIfBlank(string s) => string.IsNullOrWhiteSpace(s) ? null : s;

        /// <summary>
        /// Returns "" only when every value is blank; ImportHubHop passes "HubHop" as its last
        /// value, and that is never blank.
        /// </summary>
        private static string FirstNonBlank(params string[] values) =>
            values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";
    }
}
