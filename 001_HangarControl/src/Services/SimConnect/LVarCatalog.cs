/*
 * Keeps a catalog of L: variable names read from JSON files, one file per aircraft key.
 * SetCurrentAircraftKey picks the key and drops the cache. GetAllNamesForCurrentAircraft then
 * lazily loads the user-folder file, or the app Data file when no user file exists, filtering
 * every entry through IsPlainLVarName and sorting it case-insensitively. MergeAndSave adds names
 * to that list and rewrites the user file through a temporary file. GetAllNames instead unions
 * every JSON file in both folders and bypasses the cache; _aircraftKey and _cache are only touched
 * under _lock.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HangarControl.Services.SimConnect
{
    public static class LVarCatalog
    {
        /// <summary>
        /// Guards the key, the cache and LastSources, since loads and saves both resolve their file
        /// paths from _aircraftKey.
        /// </summary>
        readonly static object _lock = new();
        static readonly JsonSerializerOptions s_opts = new() { WriteIndented = true };

        /// <summary>
        /// True if <paramref name="name"/> is a bare variable name: no type marker (B:, A:, K:, H:, L:, E:, O:, P:, Z:),
        /// no surrounding parentheses or '>' and no whitespace, parentheses or angle brackets inside.
        /// </summary>
        public static bool IsPlainLVarName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;

            var t = name.Trim();
            int s = 0, e = t.Length;
            // Leading '(' or '>' and trailing ')' are stripped only so a wrapped marker can be
            // spotted; any stripped character then fails the length check below. Example:
            // "(L:FOO)" yields "L:FOO" and fails on the marker, while "(FOO)" yields "FOO", length
            // 3 against 5, and fails there.
            while (s < e && (t[s] == '(' || t[s] == '>'))
                s++;
            while (e > s && t[e - 1] == ')')
                e--;
            // Input made only of wrappers, such as "((" or ">)", leaves nothing between s and e.
            if (e <= s)
                return false;

            var inner = t.Substring(s, e - s).TrimStart();
            if (inner.StartsWith("B:", StringComparison.OrdinalIgnoreCase)
                || inner.StartsWith("A:", StringComparison.OrdinalIgnoreCase)
                || inner.StartsWith("K:", StringComparison.OrdinalIgnoreCase)
                || inner.StartsWith("H:", StringComparison.OrdinalIgnoreCase)
                || inner.StartsWith("L:", StringComparison.OrdinalIgnoreCase)
                || inner.StartsWith("E:", StringComparison.OrdinalIgnoreCase)
                || inner.StartsWith("O:", StringComparison.OrdinalIgnoreCase)
                || inner.StartsWith("P:", StringComparison.OrdinalIgnoreCase)
                || inner.StartsWith("Z:", StringComparison.OrdinalIgnoreCase))
                return false;

            // Differs whenever a wrapper was stripped or whitespace followed an opening wrapper,
            // so wrapped names are rejected even without a marker.
            if (inner.Length != t.Length)
                return false;

            // Rejects interior spaces and brackets, e.g. "FOO BAR" or "A<B".
            foreach (var ch in inner)
            {
                if (char.IsWhiteSpace(ch) || ch == '(' || ch == ')' || ch == '>' || ch == '<')
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Paths read by the latest LoadInternal, plus "(ERROR: ...)" entries for files that
        /// failed; replaced as a whole on each load.
        /// </summary>
        public static IReadOnlyList<string> LastSources { get; private set; } = Array.Empty<string>();

        /// <summary>
        /// Unlike LoadInternal, this drops invalid names at read time and swallows any IO or JSON
        /// error, so one bad file only leaves its names out of the union.
        /// </summary>
        static void LoadFromFile(string path, HashSet<string> destination)
        {
            try
            {
                using var fs = File.OpenRead(path);
                var data = JsonSerializer.Deserialize<FileShape>(fs);
                if (data?.lvars == null)
                    return;
                foreach (var raw in data.lvars)
                {
                    if (string.IsNullOrWhiteSpace(raw))
                        continue;
                    var trimmed = raw.Trim();
                    // A leading L: is removed only for validation; the name is stored as written,
                    // so "L:FOO" and bare "FOO" both pass and stay separate entries.
                    var core = trimmed.StartsWith("L:", StringComparison.OrdinalIgnoreCase)
                        ? trimmed.Substring(2)
                        : trimmed;
                    if (!IsPlainLVarName(core))
                        continue;
                    destination.Add(trimmed);
                }
            }
            catch { }
        }

        static string? _aircraftKey; // e.g. "B350_TWIN_BONANZA"
        static List<string>? _cache;

        public static void SetCurrentAircraftKey(string? aircraftKey)
        {
            lock (_lock)
            {
                // A blank key becomes null, which CurrentPaths maps to global.json; other keys
                // lose invalid file-name characters.
                _aircraftKey = string.IsNullOrWhiteSpace(aircraftKey) ? null : SanitizeKey(aircraftKey);
                _cache = null; // force reload for the new airframe
            }
            // Intentionally no eager reload — loads are lazy and triggered by GetAllNamesForCurrentAircraft().
        }

        /// <summary>LVAR list for the selected aircraft file only (user file, else app-folder file).</summary>
        public static IReadOnlyList<string> GetAllNamesForCurrentAircraft()
        {
            lock (_lock)
            {
                // Built once per key; callers all receive this same list instance until the cache
                // is reset.
                if (_cache == null)
                    _cache = LoadInternal();
                return _cache;
            }
        }

        /// <summary>User catalog + app folder JSON, all aircraft (global pick list).</summary>
        public static IReadOnlyList<string> GetAllNames()
        {
            // Case-insensitive, and the user folder is read first, so "L:Foo" there keeps its
            // casing over a later "l:foo" from the app folder.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var appData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "HangarControl", "catalog", "lvars");
            var appAssets = Path.Combine(AppContext.BaseDirectory, "Data", "lvars");
            if (Directory.Exists(appData))
            {
                foreach (var f in Directory.GetFiles(appData, "*.json"))
                    LoadFromFile(f, set);
            }
            if (Directory.Exists(appAssets))
            {
                foreach (var f in Directory.GetFiles(appAssets, "*.json"))
                    LoadFromFile(f, set);
            }

            return set.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Clears the cached list for the current aircraft and reloads it from disk.</summary>
        public static void ReloadForCurrentAircraft()
        {
            // The cache is cleared under the lock, then the getter takes the lock again to rebuild
            // it at once.
            lock (_lock) { _cache = null; }
            _ = GetAllNamesForCurrentAircraft();
        }


        public static void MergeAndSave(IEnumerable<string> names)
        {
            // Validates the part after an optional L:; null entries fail IsPlainLVarName and are
            // dropped.
            MergeAndSaveCore((names ?? Enumerable.Empty<string>()).Where(n => IsPlainLVarName(n?.StartsWith("L:", StringComparison.OrdinalIgnoreCase) == true ? n.Substring(2) : n)));
        }

        static void MergeAndSaveCore(IEnumerable<string> names)
        {
            // Only names carrying an L: marker survive, so a bare "FOO" that passed MergeAndSave's
            // check is discarded here.
            var incoming = (names ?? Enumerable.Empty<string>())
                .Select(n => (n ?? "").Trim())
                .Where(n => n.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Nothing valid to add means no file write and no cache change.
            if (incoming.Count == 0) return;

            lock (_lock)
            {
                // Reads disk rather than _cache; when only the app file exists, its names are
                // copied into the new user file along with the additions.
                var current = LoadInternal();
                current.AddRange(incoming);
                var final = current.Distinct(StringComparer.OrdinalIgnoreCase)
                                   .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                                   .ToList();
                // Save resolves its path from _aircraftKey, so it runs inside the lock to target
                // the same file LoadInternal just read.
                Save(final);
                _cache = final;
            }
        }

        //───────────────────────────────────────────────────────────────
        // Internal IO
        //───────────────────────────────────────────────────────────────
        static List<string> LoadInternal()
        {
            var sources = new List<string>();
            var acc     = new List<string>();

            var (userPath, appPath) = CurrentPaths();

            // Creates the user folder even on a pure read, ready for a later Save.
            EnsureFolder();

            // The user file fully replaces the app file rather than merging with it; when neither
            // exists the list is empty.
            if (File.Exists(userPath)) TryRead(userPath, ref acc, sources);
            else if (File.Exists(appPath)) TryRead(appPath, ref acc, sources);

            // Example: ["L:b", " L:A", "l:a"] trims, drops "l:a" as a case-insensitive duplicate
            // of "L:A", and sorts to ["L:A", "L:b"].
            acc = acc.Where(n => !string.IsNullOrWhiteSpace(n))
                     .Select(n => n.Trim())
                     .Where(n => IsPlainLVarName(n.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ? n.Substring(2) : n))
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                     .ToList();

            LastSources = sources;
            return acc;
        }

        static void TryRead(string path, ref List<string> dst, List<string> sources)
        {
            try
            {
                using var fs = File.OpenRead(path);
                var data = JsonSerializer.Deserialize<FileShape>(fs);
                // A file with an empty or missing lvars array is not added to sources.
                if (data?.lvars != null && data.lvars.Count > 0)
                {
                    dst.AddRange(data.lvars);
                    sources.Add(path);
                }
            }
            catch (Exception ex)
            {
                // Errors are reported through LastSources instead of thrown, so a bad user file
                // yields an empty list without falling back to the app file.
                sources.Add($"{path} (ERROR: {ex.Message})");
            }
        }

        static void Save(List<string> list)
        {
            var shape = new FileShape
            {
                meta = new FileShape.Meta
                {
                    generated = DateTime.UtcNow.ToString("o"),
                    aircraft  = _aircraftKey ?? "GLOBAL",
                    source    = "HangarControl (merged)"
                },
                lvars = list
            };

            var json = JsonSerializer.Serialize(shape, s_opts);
            var (primary, _) = CurrentPaths();
            var dir  = Path.GetDirectoryName(primary);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            SafeWriteAllText(primary, json);
        }

        static void SafeWriteAllText(string path, string contents)
        {
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, contents);
            // File.Replace throws FileNotFoundException when the target does not exist yet, so the
            // first save moves the temp file into place instead.
            try { File.Replace(tmp, path, null); }
            catch (FileNotFoundException) { File.Move(tmp, path); }
        }

        // Returns (userPath, appPath) for the CURRENT aircraft.
        static (string userPath, string appPath) CurrentPaths()
        {
            // One file per aircraft key ("global" when no aircraft is selected), in the user
            // catalog folder and in the app's Data folder.
            var userRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "HangarControl", "catalog", "lvars");
            var appRoot = Path.Combine(AppContext.BaseDirectory, "Data", "lvars");

            // Example: key "B350_TWIN_BONANZA" resolves to B350_TWIN_BONANZA.json under both
            // roots.
            var key = (_aircraftKey ?? "global") + ".json";
            return (Path.Combine(userRoot, key), Path.Combine(appRoot, key));
        }

        static void EnsureFolder()
        {
            var (userPath, _) = CurrentPaths();
            var dir = Path.GetDirectoryName(userPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        }

        static string SanitizeKey(string t)
        {
            var bad = Path.GetInvalidFileNameChars();
            // Example: "B350/TWIN" becomes "B350TWIN"; a key made only of invalid characters
            // becomes "unknown".
            var clean = new string(t.Where(c => !bad.Contains(c)).ToArray()).Trim();
            return string.IsNullOrEmpty(clean) ? "unknown" : clean;
        }

        // JSON shape for saved catalogs
        private sealed class FileShape
        {
            public Meta meta { get; set; } = new();
            /// <summary>
            /// Lowercase names match the JSON keys, since deserialization uses default options,
            /// which match property names case-sensitively.
            /// </summary>
            public List<string> lvars { get; set; } = new();

            public sealed class Meta
            {
                public string? generated { get; set; }
                public string? aircraft  { get; set; }
                public string? source    { get; set; }
            }
        }
    }
}
