using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using HangarControl.Diagnostics.Interfaces;

namespace HangarControl.Services.TouchPanel;

/// <summary>
/// Shares one touch panel between installations as a single .hcpanel file — the panel
/// document, the icons and background images of its widgets, and the custom gauges any
/// of its gauge widgets use.
/// </summary>
public static class TouchPanelShareService
{
    public const string FileExtension = ".hcpanel";
    public const string FileFilter = "HangarControl Touch Panel (*.hcpanel)|*.hcpanel";

    private static readonly ILogService? _log = App.Logger;
    private const string MODULE_ID = "TouchPanelShare";
    /// <summary>
    /// Import refuses files whose manifest carries a higher number than this.
    /// </summary>
    private const int FORMAT_VERSION = 1;

    /// <summary>
    /// Export and import share these options; changing the naming policy or enum handling would
    /// stop older files from reading back.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>Header of the file — enough to show what is inside without reading the panel.</summary>
    public sealed class PanelFileManifest
    {
        public int FormatVersion { get; set; }
        public string PanelName { get; set; } = "";
        public DateTime ExportedUtc { get; set; }
        public List<string> Assets { get; set; } = new();
        public List<string> Gauges { get; set; } = new();
    }

    /// <summary>What an import produced, for logging and for the toast that follows.</summary>
    public sealed class ImportResult
    {
        public TouchPanelConfig Panel { get; set; } = new();
        public List<string> Notes { get; } = new();
    }

    /// <summary>Every asset file a panel's widgets point at, by file name.</summary>
    public static void CollectAssetReferences(TouchPanelConfig panel, HashSet<string> assets)
    {
        if (panel.Pages == null) return;
        foreach (var page in panel.Pages)
        {
            if (page.Widgets == null) continue;
            foreach (var w in page.Widgets)
            {
                AddAsset(assets, w.IconAssetOn);
                AddAsset(assets, w.IconAssetOff);
                AddAsset(assets, w.ImageAsset);
                if (w.WatchStates != null)
                    foreach (var rule in w.WatchStates) AddAsset(assets, rule.IconAsset);
            }
        }
    }

    private static void AddAsset(HashSet<string> assets, string? name)
    {
        // Only the file name is kept, so references that differ only in directory collapse into
        // one asset, stored flat under the assets/ prefix.
        if (!string.IsNullOrWhiteSpace(name)) assets.Add(Path.GetFileName(name));
    }

    /// <summary>The ids of the custom gauges a panel's widgets point at.</summary>
    private static HashSet<string> CollectCustomGauges(TouchPanelConfig panel)
    {
        var gauges = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var libDir = GaugeLibraryStore.LibraryDir();
        foreach (var w in panel.Pages?.SelectMany(p => p.Widgets ?? new List<TouchPanelWidget>())
                              ?? Enumerable.Empty<TouchPanelWidget>())
        {
            var id = w.GaugeId;
            if (string.IsNullOrWhiteSpace(id) || GaugeLibraryStore.IsBuiltInGauge(id)) continue;
            if (Directory.Exists(Path.Combine(libDir, id))) gauges.Add(id);
        }
        return gauges;
    }

    /// <summary>Writes the panel document, its assets and its custom gauges to a file.</summary>
    public static void Export(TouchPanelConfig panel, string filePath)
    {
        var assets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        CollectAssetReferences(panel, assets);
        var gauges = CollectCustomGauges(panel);

        var manifest = new PanelFileManifest
        {
            FormatVersion = FORMAT_VERSION,
            PanelName = panel.Name,
            ExportedUtc = DateTime.UtcNow,
        };

        // The archive is written to a side file and moved over the target only once complete, so a
        // failure part-way never replaces an earlier file at filePath with a broken one.
        var tempPath = filePath + ".tmp";
        try
        {
            using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                WriteText(zip, "panel.json", JsonSerializer.Serialize(panel, Json));

                var assetsDir = TouchPanelStore.AssetsDir();
                foreach (var name in assets)
                {
                    var path = Path.Combine(assetsDir, name);
                    // A referenced asset missing on disk is skipped and left out of the manifest
                    // instead of failing the export.
                    if (!File.Exists(path)) continue;
                    zip.CreateEntryFromFile(path, AssetPrefix + name);
                    manifest.Assets.Add(name);
                }

                var libDir = GaugeLibraryStore.LibraryDir();
                foreach (var id in gauges)
                {
                    var dir = Path.Combine(libDir, id);
                    // Only the top level of the gauge folder is exported; subfolders are not
                    // included.
                    foreach (var file in Directory.GetFiles(dir))
                        zip.CreateEntryFromFile(file, GaugePrefix + id + "/" + Path.GetFileName(file));
                    manifest.Gauges.Add(id);
                }

                // Written last because Assets and Gauges are only filled while files are added, so
                // the manifest lists what the archive really holds.
                WriteText(zip, "manifest.json", JsonSerializer.Serialize(manifest, Json));
            }
            // This runs after both using blocks have closed, because the zip's central directory
            // is only written when the archive is disposed; moving earlier would publish an
            // unreadable file.
            File.Move(tempPath, filePath, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file is gone, so this only cleans up after a
            // failure; its own errors are swallowed so they cannot hide the exception that caused
            // it.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
        }

        _log?.LogVerbose(MODULE_ID, "TPSH-EXP", $"Exported '{panel.Name}' to {filePath} ({manifest.Assets.Count} assets, {manifest.Gauges.Count} custom gauges)");
    }

    /// <summary>
    /// Reads a panel file and turns it into a new panel — fresh IDs, a fresh port, and
    /// assets/gauges that do not collide with what is already installed. Throws when the
    /// file is not a panel file, or was written by a newer HangarControl.
    /// </summary>
    public static ImportResult Import(string filePath)
    {
        ZipArchive zip;
        // Only a non-zip file is reworded; a missing or locked file still throws its own
        // exception.
        try { zip = ZipFile.OpenRead(filePath); }
        catch (InvalidDataException) { throw new InvalidDataException("This file is not a HangarControl touch panel."); }

        using (zip)
        {
            var manifestEntry = zip.GetEntry("manifest.json");
            var panelEntry = zip.GetEntry("panel.json");
            if (manifestEntry == null || panelEntry == null)
                throw new InvalidDataException("This file is not a HangarControl touch panel.");

            PanelFileManifest? manifest;
            TouchPanelConfig? panel;
            try
            {
                manifest = JsonSerializer.Deserialize<PanelFileManifest>(ReadText(manifestEntry), Json);
                panel = JsonSerializer.Deserialize<TouchPanelConfig>(ReadText(panelEntry), Json);
            }
            catch (JsonException) { throw new InvalidDataException("This file is not a HangarControl touch panel."); }
            if (manifest == null || panel == null) throw new InvalidDataException("This file is not a HangarControl touch panel.");
            // Files from this or an older format version are accepted; a manifest without the
            // field reads as 0 and passes.
            if (manifest.FormatVersion > FORMAT_VERSION)
                throw new InvalidDataException("This panel was exported by a newer version of HangarControl. Update HangarControl to import it.");

            panel.Pages ??= new();
            var result = new ImportResult { Panel = panel };

            // Assets first, so the widgets imported below can point at them. An asset
            // already installed under the same name is kept as-is.
            var assetsDir = TouchPanelStore.AssetsDir();
            foreach (var entry in zip.Entries)
            {
                if (!entry.FullName.StartsWith(AssetPrefix, StringComparison.Ordinal)) continue;
                var name = SafeFileName(entry.Name);
                if (name == null) continue;
                var path = Path.Combine(assetsDir, name);
                if (File.Exists(path)) continue;
                entry.ExtractToFile(path);
            }

            // Gauges are installed before the panel is sanitized, since sanitizing needs the map
            // to repoint widget gauge ids.
            var gaugeMap = ImportGauges(zip, result);
            SanitizeForImport(panel, gaugeMap, result);

            _log?.LogVerbose(MODULE_ID, "TPSH-IMP", $"Imported '{panel.Name}' from {filePath} as {panel.Id} on port {panel.Port}");
            return result;
        }
    }

    /// <summary>
    /// Installs a file's custom gauges. Returns old gauge id → the id the gauge is
    /// installed under — the same id when nothing collides. A collision with a
    /// *different* gauge under the same id is resolved by giving the new one a suffix,
    /// since silently overwriting a gauge another panel uses would be the worse surprise.
    /// </summary>
    private static Dictionary<string, string> ImportGauges(ZipArchive zip, ImportResult result)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var libDir = GaugeLibraryStore.LibraryDir();

        var groups = zip.Entries
            .Where(e => e.FullName.StartsWith(GaugePrefix, StringComparison.Ordinal)
                        && !string.IsNullOrEmpty(e.Name))
            .GroupBy(e => e.FullName.Substring(GaugePrefix.Length).Split('/')[0],
                     StringComparer.OrdinalIgnoreCase);

        foreach (var group in groups)
        {
            var rawId = group.Key;
            // Example: "My Gauge!" becomes "my-gauge-", then "my-gauge" after trimming. The map
            // stays keyed by rawId because widgets still hold the id as written in the file.
            var id = SafeGaugeId(rawId);
            if (id == null) continue;
            // A skipped built-in gets no map entry, so widgets keep pointing at the installed
            // built-in.
            if (GaugeLibraryStore.IsBuiltInGauge(id)) continue;      // never overwrite a built-in

            var files = group
                .Select(e => (entry: e, name: SafeFileName(e.Name)))
                .Where(f => f.name != null)
                .ToList();

            var gaugeEntry = files.FirstOrDefault(
                f => string.Equals(f.name, "gauge.html", StringComparison.OrdinalIgnoreCase)).entry;

            var targetId = id;
            var existing = Path.Combine(libDir, id);
            if (Directory.Exists(existing))
            {
                // Identical gauge.html means the same gauge: nothing is extracted and the
                // installed copy is reused.
                if (SameGaugeHtml(existing, gaugeEntry)) { map[rawId] = id; continue; }
                // Example: "altimeter" taken gives "altimeter-2", then "altimeter-3" and so on.
                targetId = UniqueGaugeId(libDir, id);
                result.Notes.Add($"A different gauge called '{id}' is already installed, so the one in this panel was added as '{targetId}'.");
            }

            var destDir = Path.Combine(libDir, targetId);
            Directory.CreateDirectory(destDir);
            foreach (var (entry, name) in files)
                entry.ExtractToFile(Path.Combine(destDir, name!), overwrite: true);

            // The gauge's own manifest names the folder it thinks it lives in.
            if (!string.Equals(targetId, id, StringComparison.OrdinalIgnoreCase))
                RewriteGaugeManifestId(destDir, targetId);

            map[rawId] = targetId;
        }
        return map;
    }

    /// <summary>
    /// Gives the imported panel an identity of its own: a new ID, a free port, and no
    /// auto-start — so importing never opens a window or a browser without being asked.
    /// </summary>
    private static void SanitizeForImport(TouchPanelConfig panel,
                                          Dictionary<string, string> gaugeMap,
                                          ImportResult result)
    {
        panel.Id = Guid.NewGuid();
        panel.Port = TouchPanelStore.GetNextPort();
        panel.Name = UniqueName(panel.Name);
        // Imported panels start disabled, so the new port is not opened until the user turns the
        // panel on.
        panel.Enabled = false;
        panel.AutoOpenBrowser = false;
        panel.AutoOpenLocalWindow = false;
        // The sender's window placement refers to their monitors, so all of it is reset.
        panel.LocalWindowMonitorIndex = 0;
        panel.LocalWindowX = 0;
        panel.LocalWindowY = 0;
        panel.LocalWindowWidth = 0;
        panel.LocalWindowHeight = 0;
        panel.LocalWindowMaximized = false;

        var droppedLinks = 0;
        foreach (var page in panel.Pages)
        {
            page.Id = Guid.NewGuid();
            page.Layers ??= new();
            page.Widgets ??= new();

            var layerMap = new Dictionary<Guid, Guid>();
            foreach (var layer in page.Layers)
            {
                var oldId = layer.Id;
                layer.Id = Guid.NewGuid();
                layerMap[oldId] = layer.Id;
            }

            foreach (var w in page.Widgets)
            {
                w.Id = Guid.NewGuid();
                // A widget whose layer id matches no layer on its page keeps its old id unchanged.
                if (layerMap.TryGetValue(w.LayerId, out var newLayer)) w.LayerId = newLayer;
                if (!string.IsNullOrEmpty(w.GaugeId)
                    && gaugeMap.TryGetValue(w.GaugeId, out var newGauge))
                    w.GaugeId = newGauge;

                // A panel link is the IDs of another panel. Kept as-is it either does
                // nothing or jumps to an unrelated panel on the receiver's installation.
                if (w.PanelNavTargetId != null)
                {
                    droppedLinks++;
                    w.PanelNavTargetId = null;
                }
            }

            // Runs after the widgets are remapped, with Layers already non-null.
            page.EnsureDefaultLayer();
        }

        if (droppedLinks > 0)
            result.Notes.Add(droppedLinks == 1
                ? "1 button linked to another panel that is not part of this file. The link was cleared, so point it at one of your panels."
                : $"{droppedLinks} buttons linked to other panels that are not part of this file. Their links were cleared, so point them at your own panels.");
    }

    /// <summary>A file name for the export dialog, built from the panel's own name.</summary>
    public static string SuggestedFileName(string panelName)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // RemoveEmptyEntries collapses runs of invalid characters, e.g. "A/:B" gives "A_B".
        var safe = string.Join("_", (panelName ?? "")
            .Split(invalid, StringSplitOptions.RemoveEmptyEntries)).Trim();
        // A name made only of invalid characters or spaces falls back to "TouchPanel.hcpanel".
        if (string.IsNullOrEmpty(safe)) safe = "TouchPanel";
        return safe + FileExtension;
    }

    /// <summary>"Name", "Name (2)", "Name (3)"… — the first one not already taken.</summary>
    internal static string UniqueName(string name)
    {
        // Names are compared case-insensitively, so "radio" counts as taken when "Radio" exists.
        // The loop ends because the set of names is finite.
        if (string.IsNullOrWhiteSpace(name)) name = "Imported Panel";
        var existing = new HashSet<string>(
            TouchPanelStore.LoadAllGlobal().Select(p => p.Name),
            StringComparer.OrdinalIgnoreCase);
        if (!existing.Contains(name)) return name;
        for (var n = 2; ; n++)
        {
            var candidate = $"{name} ({n})";
            if (!existing.Contains(candidate)) return candidate;
        }
    }

    private static string UniqueGaugeId(string libDir, string id)
    {
        for (var n = 2; ; n++)
        {
            var candidate = $"{id}-{n}";
            if (!Directory.Exists(Path.Combine(libDir, candidate))) return candidate;
        }
    }

    private static bool SameGaugeHtml(string existingDir, ZipArchiveEntry? entry)
    {
        var existing = Path.Combine(existingDir, "gauge.html");
        // An archive gauge without gauge.html counts as matching, so the installed gauge is
        // reused.
        if (entry == null) return true;
        if (!File.Exists(existing)) return false;
        using var src = entry.Open();
        using var ms = new MemoryStream();
        src.CopyTo(ms);
        // Both files are compared byte for byte, fully in memory.
        return ms.ToArray().SequenceEqual(File.ReadAllBytes(existing));
    }

    private static void RewriteGaugeManifestId(string dir, string newId)
    {
        var path = Path.Combine(dir, "manifest.json");
        if (!File.Exists(path)) return;
        try
        {
            var manifest = JsonSerializer.Deserialize<GaugeManifest>(File.ReadAllText(path), Json);
            if (manifest == null) return;
            manifest.Id = newId;
            GaugeLibraryStore.SaveManifest(manifest);
        }
        catch (Exception ex)
        {
            // A failed rewrite is only logged; the gauge stays installed under its new folder
            // name.
            _log?.LogVerbose(MODULE_ID, "TPSH-GID-E", $"Could not rewrite gauge manifest id to {newId}: {ex.Message}");
        }
    }

    /// <summary>
    /// An archive entry name without any directory part — a name carrying its own path
    /// would extract outside the folder it is meant for. Null for a name that is empty,
    /// "." or ".." or holds a bad character.
    /// </summary>
    private static string? SafeFileName(string name)
    {
        var leaf = Path.GetFileName(name);
        if (string.IsNullOrWhiteSpace(leaf) || leaf == "." || leaf == "..") return null;
        // Rejects names with characters the file system refuses, which would otherwise throw
        // during extraction.
        if (leaf.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
        return leaf;
    }

    private static string? SafeGaugeId(string raw)
    {
        var id = Regex.Replace(raw.ToLowerInvariant(), @"[^a-z0-9\-_]", "-").Trim('-');
        return string.IsNullOrEmpty(id) ? null : id;
    }

    private static void WriteText(ZipArchive zip, string entryName, string text)
    {
        // Disposing the writer closes the entry stream; in Create mode the next entry cannot be
        // created while this one is open.
        using var writer = new StreamWriter(zip.CreateEntry(entryName).Open());
        writer.Write(text);
    }

    private static string ReadText(ZipArchiveEntry entry)
    {
        using var reader = new StreamReader(entry.Open());
        return reader.ReadToEnd();
    }

    private const string ManifestEntry = "manifest.json";
    private const string PanelEntry = "panel.json";
    private const string AssetPrefix = "assets/";
    private const string GaugePrefix = "gauges/";
}
