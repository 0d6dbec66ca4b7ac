/*
 * Keeps a per-user gauge library on disk, where each gauge is a subfolder named by its id that
 * holds gauge.html and manifest.json, next to a table of built-in seeds looked up by id ignoring
 * case. Every lookup by id checks the seeds first and only falls back to the folder of that name,
 * so a folder whose name matches a seed id is read as the seed. SeedDefaultsIfNeeded brings the
 * seed folders in line with the seeds by comparing content hashes and deletes retired seed
 * folders. ImportGauge copies an HTML file into a new, unique folder with a generated manifest,
 * and SetScreenCutout edits one key of an imported gauge's manifest. Inputs read from user
 * manifests are cached per id under _userManifestGate, checked against the file's write time and
 * rechecked after UserManifestRecheck has passed.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;

namespace HangarControl.Services.TouchPanel
{
    public static partial class GaugeLibraryStore
    {
        private const string MODULE_ID = "GaugeLibraryStore";
        /// <summary>
        /// Filled on first use. It is marked volatile so that a thread seeing the reference also
        /// sees the fully filled table.
        /// </summary>
        private static volatile Dictionary<string, GaugeSeed> _builtInById;
        private static Dictionary<string, List<GaugeUserPreset>> _presetCache;

        /// <summary>
        /// Creates the folder on demand, so callers can list it or combine paths under it without
        /// their own existence check; each call touches the file system.
        /// </summary>
        public static string LibraryDir()
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "HangarControl", "gauge-library");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// The table is filled completely before it is assigned, so readers never see a half-built
        /// dictionary. A later seed with the same id, ignoring case, replaces an earlier one.
        /// </summary>
        private static Dictionary<string, GaugeSeed> BuiltInById()
        {
            if (_builtInById == null)
            {
                var table = new Dictionary<string, GaugeSeed>(StringComparer.OrdinalIgnoreCase);
                foreach (var seed in GetBuiltInGauges())
                    table[seed.Id] = seed;
                _builtInById = table;
            }
            return _builtInById;
        }

        private static GaugeSeed GetBuiltInSeed(string gaugeId)
        {
            // A null key would make TryGetValue throw, so null and empty ids are answered with
            // null first.
            if (string.IsNullOrEmpty(gaugeId)) return null;
            GaugeSeed seed;
            return BuiltInById().TryGetValue(gaugeId, out seed) ? seed : null;
        }

        public static bool IsBuiltInGauge(string gaugeId)
        {
            return GetBuiltInSeed(gaugeId) != null;
        }

        /// <summary>
        /// Lists only what is on disk, except when the library folder cannot be read. The id comes
        /// from the folder name, and results are sorted by category (null counts as empty) and then
        /// by name.
        /// </summary>
        public static List<GaugeManifest> ListAll()
        {
            var result = new List<GaugeManifest>();
            string[] dirs;
            try
            {
                dirs = Directory.GetDirectories(LibraryDir());
            }
            catch (Exception e1) when (e1 is IOException || e1 is UnauthorizedAccessException)
            {
                // The listing is tried once more. If it fails again, the built-in seeds are listed
                // instead, and any seed whose manifest build throws is left out.
                try { dirs = Directory.GetDirectories(LibraryDir()); }
                catch (Exception e2) when (e2 is IOException || e2 is UnauthorizedAccessException)
                {
                    if (_log != null)
                        _log.LogWarning(MODULE_ID, "GLS-LIST-W", $"Gauge library folder could not be read, showing built in gauges only: {e2.Message}");
                    foreach (var seed in BuiltInById().Values)
                    {
                        try
                        {
                            var m = BuildSeedManifest(seed);
                            m.Id = seed.Id;
                            result.Add(m);
                        }
                        catch
                        { }
                    }
                    return result.OrderBy(g => g.Category ?? "").ThenBy(g => g.Name).ToList();
                }
            }
            foreach (var dir in dirs)
            {
                string manifestPath = Path.Combine(dir, "manifest.json");
                // Folders without a manifest.json, such as the presets folder, are skipped.
                if (!File.Exists(manifestPath)) continue;
                try
                {
                    var text = File.ReadAllText(manifestPath);
                    var m = JsonSerializer.Deserialize<GaugeManifest>(text, Json);
                    // A manifest that is the JSON literal null deserializes to null and is
                    // skipped. Parse errors are logged and skipped too, so one bad manifest does
                    // not hide the others.
                    if (m == null) continue;
                    // The folder name replaces any id stored in the JSON, so a gauge's id always
                    // names the folder it was loaded from.
                    m.Id = Path.GetFileName(dir);
                    result.Add(m);
                }
                catch (Exception ex)
                {
                    if (_log != null) _log.LogVerbose(MODULE_ID, "GLS-LIST-E", $"Failed to load manifest from {dir}: {ex.Message}");
                }
            }
            return result.OrderBy(g => g.Category ?? "").ThenBy(g => g.Name).ToList();
        }

        public static GaugeManifest GetManifest(string gaugeId)
        {
            return GetManifest(gaugeId, null);
        }

        /// <summary>
        /// The variant only affects built-in seeds; user gauges have one manifest. A missing file
        /// and an unreadable or invalid file both return null.
        /// </summary>
        public static GaugeManifest GetManifest(string gaugeId, string variant)
        {
            if (string.IsNullOrEmpty(gaugeId)) return null;
            var seed = GetBuiltInSeed(gaugeId);
            if (seed != null)
            {
                var built = BuildSeedManifest(seed, variant);
                built.Id = gaugeId;
                return built;
            }
            string manifestPath = Path.Combine(LibraryDir(), gaugeId, "manifest.json");
            if (!File.Exists(manifestPath)) return null;
            try
            {
                var text = File.ReadAllText(manifestPath);
                var m = JsonSerializer.Deserialize<GaugeManifest>(text, Json);
                if (m != null) m.Id = gaugeId;
                return m;
            }
            catch { return null; }
        }

        public static List<GaugeInput> GetSeedInputs(string gaugeId)
        {
            return GetSeedInputs(gaugeId, null);
        }

        /// <summary>
        /// Returns null for ids that are not built in. Any exception while resolving the variant
        /// also becomes null, so callers cannot tell a failure apart from a user gauge.
        /// </summary>
        public static List<GaugeInput> GetSeedInputs(string gaugeId, string variant)
        {
            try
            {
                var seed = GetBuiltInSeed(gaugeId);
                return seed == null ? null : ResolveVariantInputs(seed, variant);
            }
            catch { return null; }
        }

        public static GaugeInput FindSeedInput(string gaugeId, string setter)
        {
            return FindSeedInput(gaugeId, setter, null);
        }

        public static GaugeInput FindSeedInput(string gaugeId, string setter, string variant)
        {
            try
            {
                var seed = GetBuiltInSeed(gaugeId);
                if (seed == null) return null;
                // Returns the first input of the resolved variant whose Setter equals the given
                // one, ignoring case.
                return ResolveVariantInputs(seed, variant).FirstOrDefault(i => string.Equals(i.Setter, setter, StringComparison.OrdinalIgnoreCase));
            }
            catch { return null; }
        }

        /// <summary>
        /// Works in layers. A cache entry checked within UserManifestRecheck is returned without
        /// touching disk. Otherwise the file's write time is read, and an unchanged write time
        /// reuses the cached inputs. Only a changed file is parsed again. The gate is released
        /// during file access, so two callers may both parse the same file and the later store
        /// wins.
        /// </summary>
        private static List<GaugeInput> GetUserManifestInputs(string gaugeId)
        {
            if (string.IsNullOrEmpty(gaugeId)) return null;
            string manifestPath = Path.Combine(LibraryDir(), gaugeId, "manifest.json");
            // Taken once, so the freshness test and the stamps written below use the same instant.
            DateTime now = DateTime.UtcNow;

            lock (_userManifestGate)
            {
                UserManifestCacheEntry fresh;
                if (_userManifestCache.TryGetValue(gaugeId, out fresh) && now - fresh.CheckedUtc < UserManifestRecheck)
                    return fresh.Inputs;
            }

            DateTime written;
            try
            {
                // A missing file returns null but leaves any cached entry in place.
                if (!File.Exists(manifestPath)) return null;
                written = File.GetLastWriteTimeUtc(manifestPath);
            }
            catch { return null; }

            lock (_userManifestGate)
            {
                UserManifestCacheEntry hit;
                // Example: the entry was stored with write time T and the file still reports T, so
                // CheckedUtc moves to now and the next recheck window starts from this call.
                if (_userManifestCache.TryGetValue(gaugeId, out hit) && hit.WriteTimeUtc == written)
                {
                    hit.CheckedUtc = now;
                    return hit.Inputs;
                }
            }

            List<GaugeInput> inputs = null;
            try
            {
                var text = File.ReadAllText(manifestPath);
                var manifest = JsonSerializer.Deserialize<GaugeManifest>(text, Json);
                // A manifest without inputs, or the JSON null, caches an empty list. This keeps
                // "no inputs" apart from null, which means no manifest.
                inputs = manifest?.Inputs ?? new List<GaugeInput>();
            }
            catch (Exception ex)
            {
                if (_log != null)
                    _log.LogVerbose(MODULE_ID, "GLS-UMAN-E", $"Manifest for {gaugeId} could not be read: {ex.Message}");
                // If the file cannot be read or parsed, for example while it is being written, the
                // last good inputs are returned and CheckedUtc is restamped. WriteTimeUtc stays
                // the same, so after the window the changed write time forces another parse.
                lock (_userManifestGate)
                {
                    UserManifestCacheEntry last;
                    if (_userManifestCache.TryGetValue(gaugeId, out last))
                    {
                        last.CheckedUtc = now;
                        return last.Inputs;
                    }
                }
                return null;
            }

            lock (_userManifestGate)
            {
                _userManifestCache[gaugeId] = new UserManifestCacheEntry
                {
                    WriteTimeUtc = written,
                    CheckedUtc = now,
                    Inputs = inputs
                };
            }
            return inputs;
        }

        /// <summary>
        /// Built-in ids get the seed inputs for the variant. Other ids get the cached user-manifest
        /// inputs, where the variant plays no part.
        /// </summary>
        public static List<GaugeInput> GetDefaultInputs(string gaugeId, string variant)
        {
            if (string.IsNullOrEmpty(gaugeId)) return null;
            return IsBuiltInGauge(gaugeId) ? GetSeedInputs(gaugeId, variant) : GetUserManifestInputs(gaugeId);
        }

        public static GaugeInput FindDefaultInput(string gaugeId, string setter, string variant)
        {
            // An empty setter can never match, so it returns null before any lookup or disk
            // access.
            if (string.IsNullOrEmpty(setter)) return null;
            var inputs = GetDefaultInputs(gaugeId, variant);
            if (inputs == null) return null;
            return inputs.FirstOrDefault(i => string.Equals(i.Setter, setter, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Both checks require a non-blank WriteEvent, and the VarType is compared ignoring case.
        /// </summary>
        public static bool IsLVarWithWriteEvent(GaugeInput defaultInput)
        {
            return defaultInput != null
                && string.Equals(defaultInput.VarType, "lvar", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(defaultInput.WriteEvent);
        }

        public static bool IsHcVarWithWriteEvent(GaugeInput defaultInput)
        {
            return defaultInput != null
                && string.Equals(defaultInput.VarType, "hcvar", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(defaultInput.WriteEvent);
        }

        /// <summary>
        /// IsCustom has three states. An explicit true or false decides. When it is unset, only
        /// rows of built-in gauges follow the default. A missing row counts as following the
        /// default.
        /// </summary>
        public static bool RowFollowsDefault(string gaugeId, GaugeInputBinding row)
        {
            if (row == null) return true;
            if (row.IsCustom == true) return false;
            if (row.IsCustom == false) return true;
            return IsBuiltInGauge(gaugeId);
        }

        /// <summary>
        /// Reports whether a binding row comes from a variant other than the selected one. Rows
        /// that match the selected variant's inputs are never stale. When the variant is neither
        /// empty nor the first name, a match in the base seed.Inputs counts as stale. Otherwise
        /// each other variant from index 1 onward is checked. Example: names [A, B] with variant B,
        /// where the row matches seed.Inputs but not B's inputs, gives true. Seeds without
        /// variants, and any exception, give false.
        /// </summary>
        public static bool IsStaleVariantRow(string gaugeId, string variant, string setter, string varType, string variable)
        {
            if (string.IsNullOrEmpty(gaugeId) || string.IsNullOrEmpty(setter)) return false;
            try
            {
                var seed = GetBuiltInSeed(gaugeId);
                if (seed == null) return false;
                var names = VariantNames(seed);
                if (names.Count == 0) return false;
                // A null type is treated as "simvar" and a null variable as empty before matching.
                string type = varType ?? "simvar";
                string name = variable ?? "";
                if (HasMatch(ResolveVariantInputs(seed, variant), setter, type, name)) return false;
                if (!(string.IsNullOrEmpty(variant) || string.Equals(variant, names[0], StringComparison.OrdinalIgnoreCase))
                    && HasMatch(seed.Inputs, setter, type, name))
                    return true;
                for (int g = 1; g < names.Count; g++)
                {
                    // The selected variant was already checked above, so it is skipped here.
                    if (string.Equals(names[g], variant, StringComparison.OrdinalIgnoreCase)) continue;
                    if (HasMatch(ResolveVariantInputs(seed, names[g]), setter, type, name))
                        return true;
                }
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the HTML after StripControls, and null for missing or unreadable files.
        /// GetRawHtml below returns it unstripped.
        /// </summary>
        public static string GetGaugeHtml(string gaugeId)
        {
            if (string.IsNullOrEmpty(gaugeId)) return null;
            var seed = GetBuiltInSeed(gaugeId);
            if (seed != null) return StripControls(seed.Html);
            string htmlPath = Path.Combine(LibraryDir(), gaugeId, "gauge.html");
            if (!File.Exists(htmlPath)) return null;
            try { return StripControls(File.ReadAllText(htmlPath)); }
            catch { return null; }
        }

        public static string GetRawHtml(string gaugeId)
        {
            // Unlike GetGaugeHtml, there is no id check here, and read errors reach the caller.
            var seed = GetBuiltInSeed(gaugeId);
            if (seed != null) return seed.Html;
            string htmlPath = Path.Combine(LibraryDir(), gaugeId, "gauge.html");
            return File.Exists(htmlPath) ? File.ReadAllText(htmlPath) : null;
        }

        public static string ImportGauge(string htmlFilePath, string name = null)
        {
            // The id is lowercased, each character outside a-z, 0-9, '-' and '_' becomes '-', and
            // dashes are trimmed from the ends. Example: "My Gauge (v2)" becomes "my-gauge--v2-"
            // and then "my-gauge--v2".
            string idBase = (name ?? Path.GetFileNameWithoutExtension(htmlFilePath)).ToLowerInvariant();
            string id = System.Text.RegularExpressions.Regex.Replace(idBase, @"[^a-z0-9\-_]", "-").Trim(new[] { '-' });
            if (string.IsNullOrEmpty(id)) id = "gauge";
            // The source is read before any folder is created, so a missing or locked file leaves
            // the library unchanged.
            byte[] rawSource = ReadSourceShared(htmlFilePath);
            string libDir = LibraryDir();
            string unique = id;
            int n = 2;
            // Example: if "gauge" and "gauge-2" already exist, the loop settles on "gauge-3".
            while (Directory.Exists(Path.Combine(libDir, unique)))
            {
                unique = id + "-" + n;
                n++;
            }
            id = unique;

            string dir = Path.Combine(libDir, id);
            Directory.CreateDirectory(dir);

            string gaugeHtmlPath = Path.Combine(dir, "gauge.html");
            FileOps.ClearReadOnly(gaugeHtmlPath);
            // The raw bytes are written, so the stored file keeps the source's exact encoding and
            // byte order mark.
            File.WriteAllBytes(gaugeHtmlPath, rawSource);

            string html;
            // The text is decoded as UTF-8, with byte order mark detection, only so that setter
            // functions can be detected.
            using (var reader = new StreamReader(new MemoryStream(rawSource), System.Text.Encoding.UTF8, true))
                html = reader.ReadToEnd();
            var inputs = DetectSetterFunctions(html);
            var manifest = new GaugeManifest
            {
                Id = id,
                Name = name ?? Path.GetFileNameWithoutExtension(htmlFilePath),
                Description = "",
                Author = "",
                Category = "Custom",
                Inputs = inputs
            };

            var mJson = JsonSerializer.Serialize(manifest, Json);
            File.WriteAllText(Path.Combine(dir, "manifest.json"), mJson);
            if (_log != null) _log.LogVerbose(MODULE_ID, "GLS-IMP", $"Imported gauge '{manifest.Name}' as {id} with {inputs.Count} detected inputs");
            return id;
        }

        /// <summary>
        /// Opens the file while letting others read, write and delete it, so a file held open by an
        /// editor can still be copied. There are up to four attempts with a 250 ms pause after each
        /// locked failure. A missing file or folder is rethrown at once because retrying cannot
        /// help. Errors that are not IOExceptions, such as access denial, also pass straight out.
        /// </summary>
        private static byte[] ReadSourceShared(string path)
        {
            IOException lastLock = null;
            for (int attempt = 0; attempt < 4; attempt++)
            {
                try
                {
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                        FileShare.Read | FileShare.Write | FileShare.Delete))
                    using (var ms = new MemoryStream())
                    {
                        fs.CopyTo(ms);
                        return ms.ToArray();
                    }
                }
                catch (FileNotFoundException) { throw; }
                catch (DirectoryNotFoundException) { throw; }
                catch (IOException ioe)
                {
                    lastLock = ioe;
                    System.Threading.Thread.Sleep(250);
                }
            }
            if (_log != null)
                _log.LogWarning(MODULE_ID, "GLS-IMP-LOCKED",
                    $"Gauge import could not read '{path}': {lastLock?.Message}");
            // The last lock error is kept as the inner exception behind the readable message.
            throw new IOException(
                "\"" + Path.GetFileName(path) + "\" is locked by another program. " +
                "Close the program that has it open and import it again.",
                lastLock);
        }

        /// <summary>
        /// Copies only the top-level files of the gauge folder, replacing same-named files in the
        /// target. A gauge without a folder is silently skipped.
        /// </summary>
        public static void ExportGauge(string gaugeId, string targetDir)
        {
            string srcDir = Path.Combine(LibraryDir(), gaugeId);
            if (!Directory.Exists(srcDir)) return;
            if (!Directory.Exists(targetDir)) Directory.CreateDirectory(targetDir);
            foreach (var file in Directory.GetFiles(srcDir))
                FileOps.CopyOverwrite(file, Path.Combine(targetDir, Path.GetFileName(file)));
        }

        /// <summary>
        /// Deletes the whole folder. A failure is only logged, so callers cannot tell whether it
        /// worked. Deleting a seed folder is undone by the next SeedDefaultsIfNeeded, which
        /// recreates missing seed files.
        /// </summary>
        public static void DeleteGauge(string gaugeId)
        {
            string dir = Path.Combine(LibraryDir(), gaugeId);
            if (Directory.Exists(dir))
            {
                try { Directory.Delete(dir, true); }
                catch (Exception ex) { if (_log != null) _log.LogVerbose(MODULE_ID, "GLS-DEL-E", $"Delete failed: {ex.Message}"); }
            }
        }

        /// <summary>
        /// Serializes the whole object over any existing manifest.json. An empty Id writes nothing.
        /// </summary>
        public static void SaveManifest(GaugeManifest manifest)
        {
            if (string.IsNullOrEmpty(manifest.Id)) return;
            string dir = Path.Combine(LibraryDir(), manifest.Id);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            var mJson = JsonSerializer.Serialize(manifest, Json);
            File.WriteAllText(Path.Combine(dir, "manifest.json"), mJson);
        }
        /// <summary>
        /// Only imported gauges qualify, and a null cutout removes the setting. The manifest is
        /// edited as a JSON node, so the file's other keys stay as they are.
        /// </summary>
        public static bool SetScreenCutout(string gaugeId, GaugeScreenCutout cutout, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(gaugeId) || IsBuiltInGauge(gaugeId))
            {
                error = "Only gauges you imported have a screen cutout setting.";
                return false;
            }
            // A null result from ToPercent means the edges do not form a valid area, and the file
            // is left untouched.
            if (cutout != null && cutout.ToPercent() == null)
            {
                error = "Those edges do not describe a screen area inside the gauge. Each edge is 0 to 100, and Right must be more than Left, Bottom more than Top.";
                return false;
            }

            string manifestPath = Path.Combine(LibraryDir(), gaugeId, "manifest.json");
            System.Text.Json.Nodes.JsonObject root;
            try
            {
                if (!File.Exists(manifestPath))
                {
                    error = "This gauge's manifest.json is missing.";
                    return false;
                }
                // A manifest whose root is not an object, such as an array, is turned into a
                // JsonException so that one handler covers it.
                root = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(manifestPath)) as System.Text.Json.Nodes.JsonObject
                       ?? throw new System.Text.Json.JsonException("The manifest is not a JSON object.");
            }
            catch (Exception e) when (e is System.Text.Json.JsonException || e is IOException || e is UnauthorizedAccessException)
            {
                error = "This gauge's manifest.json could not be read, so it was left as it is.\n\n" + e.Message;
                return false;
            }

            var pretty = new JsonSerializerOptions { WriteIndented = true };

            if (cutout == null)
            {
                // Removing a cutout that is not there counts as success and does not rewrite the
                // file.
                if (!root.ContainsKey("screenCutout")) return true;
                root.Remove("screenCutout");
            }
            else
            {
                // Each edge is rounded to two decimals, for example 12.3456 becomes 12.35.
                var node = new System.Text.Json.Nodes.JsonObject
                {
                    ["left"] = Math.Round(cutout.Left, 2),
                    ["right"] = Math.Round(cutout.Right, 2),
                    ["top"] = Math.Round(cutout.Top, 2),
                    ["bottom"] = Math.Round(cutout.Bottom, 2),
                };
                // The view box size is written only when both dimensions are positive; otherwise
                // both are left out.
                if (cutout.ViewBoxWidth > 0 && cutout.ViewBoxHeight > 0)
                {
                    node["viewBoxWidth"] = cutout.ViewBoxWidth;
                    node["viewBoxHeight"] = cutout.ViewBoxHeight;
                }
                root["screenCutout"] = node;
            }

            string text = root.ToJsonString(pretty);

            // Makes three tries in all. The first two failures pause for 150 ms, and the third is
            // reported. The read-only flag is cleared before each write.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    FileOps.ClearReadOnly(manifestPath);
                    File.WriteAllText(manifestPath, text);
                    break;
                }
                catch (Exception e) when ((e is IOException || e is UnauthorizedAccessException) && attempt < 2)
                {
                    System.Threading.Thread.Sleep(150);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    error = "This gauge's manifest.json could not be saved.\n\n" + e.Message;
                    return false;
                }
            }
            _log?.LogVerbose(MODULE_ID, "GLS-CUT", cutout == null
                ? $"Screen cutout removed from {gaugeId}"
                : $"Screen cutout for {gaugeId} set to L{cutout.Left} R{cutout.Right} T{cutout.Top} B{cutout.Bottom}");
            return true;
        }

        /// <summary>
        /// For each seed, hashes its HTML and serialized manifest joined by a control character and
        /// compares that with the same hash of the files on disk. The separator means text moving
        /// between the two files still changes the hash. Missing or unreadable files count as
        /// added, and a different hash counts as refreshed; both rebuild the folder, so edits made
        /// inside seed folders are overwritten.
        /// </summary>
        public static void SeedDefaultsIfNeeded()
        {
            string dir = LibraryDir();
            try
            {
                var seeds = GetBuiltInGauges();
                var builtInIds = new HashSet<string>(seeds.Select(s => s.Id), StringComparer.OrdinalIgnoreCase);

                int added = 0, refreshed = 0, removed = 0;
                foreach (var seed in seeds)
                {
                    string gaugeDir = Path.Combine(dir, seed.Id);
                    string htmlPath = Path.Combine(gaugeDir, "gauge.html");
                    string manifestPath = Path.Combine(gaugeDir, "manifest.json");

                    string manifestJson = JsonSerializer.Serialize(BuildSeedManifest(seed), Json);
                    string expectedHash = ComputeContentHash(seed.Html + "\u0001" + manifestJson);
                    string onDiskHash = null;
                    try
                    {
                        if (File.Exists(htmlPath) && File.Exists(manifestPath))
                            onDiskHash = ComputeContentHash(File.ReadAllText(htmlPath) + "\u0001" + File.ReadAllText(manifestPath));
                    }
                    catch { }

                    if (onDiskHash == null)
                    {
                        if (Directory.Exists(gaugeDir)) { try { Directory.Delete(gaugeDir, true); } catch { } }
                        Directory.CreateDirectory(gaugeDir);
                        WriteSeedGauge(gaugeDir, seed);
                        added++;
                    }
                    else if (!string.Equals(expectedHash, onDiskHash, StringComparison.Ordinal))
                    {
                        try { Directory.Delete(gaugeDir, true); } catch { }
                        Directory.CreateDirectory(gaugeDir);
                        WriteSeedGauge(gaugeDir, seed);
                        refreshed++;
                        if (_log != null) _log.LogVerbose(MODULE_ID, "GLS-SEED-UPD", $"Refreshed built-in gauge: {seed.Id}");
                    }
                }

                try
                {
                    // Removes folders that are no longer seeds but whose manifest Author matches
                    // the built-in author string, ignoring case. ImportGauge writes an empty
                    // Author, so imported gauges are kept. Errors for one folder are swallowed so
                    // the others are still processed.
                    foreach (var subDir in Directory.GetDirectories(dir))
                    {
                        string id = Path.GetFileName(subDir);
                        if (builtInIds.Contains(id)) continue;
                        string mp = Path.Combine(subDir, "manifest.json");
                        if (!File.Exists(mp)) continue;
                        try
                        {
                            var m = JsonSerializer.Deserialize<GaugeManifest>(File.ReadAllText(mp), Json);
                            if (!string.Equals(m?.Author, "HangarControl", StringComparison.OrdinalIgnoreCase)) continue;
                            Directory.Delete(subDir, true);
                            removed++;
                            if (_log != null) _log.LogVerbose(MODULE_ID, "GLS-SEED-RM", $"Removed retired built-in gauge: {id}");
                        }
                        catch { }
                    }
                }
                catch { }
                if (_log != null) _log.LogVerbose(MODULE_ID, "GLS-SEED-OK", $"Gauge library sync: {added} added, {refreshed} refreshed, {removed} removed");
            }
            catch (Exception ex)
            {
                // Any failure of the whole sync is logged as a warning rather than thrown, so the
                // caller continues.
                if (_log != null) _log.LogWarning(MODULE_ID, "GLS-SEED-E", $"Gauge library sync failed: {ex.Message}");
            }
        }

        private static string PresetsDir()
        {
            // The presets folder sits among the gauge folders. ListAll skips it because it holds
            // no manifest.json.
            string dir = Path.Combine(LibraryDir(), "presets");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return dir;
        }

        private static string PresetFile(string gaugeId)
        {
            // Each character that is invalid in file names becomes '_', for example "a:b" maps to
            // "a_b.json".
            string safe = gaugeId;
            foreach (char c in Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '_');
            return Path.Combine(PresetsDir(), safe + ".json");
        }

        private const string FipCategory = "Flight Instrument Panel";

        public const string FipDcsSet = "DCS";

        private const int SEED_VERSION = 87;
    }
}
