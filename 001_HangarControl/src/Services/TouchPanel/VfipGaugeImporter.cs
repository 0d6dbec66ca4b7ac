/*
 * Converts FIP gauge definitions into library gauges, where each definition is a Gauge.xml with
 * its pictures, found in a zip (searched a few levels deep through nested zips) or in a loose
 * folder. Each gauge becomes a self-contained HTML canvas page plus a JSON manifest. Import sends
 * each path to WalkZip or ImportLooseXml. Both build a list of lazily read entries and pass it to
 * ImportFromEntries, which parses every Gauge root and calls BuildAndSave once per gauge.
 * BuildAndSave uses one Builder per gauge to collect pictures as data URIs and to number
 * variables, and Compile turns expressions into RPN token arrays whose variable tokens index that
 * numbering. The model is serialized into the page beside the embedded JavaScript renderer, and
 * SaveGauge writes the result into a folder it either reuses or picks fresh, while failures
 * collect in a VfipImportResult as readable text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using HangarControl.Diagnostics.Interfaces;

namespace HangarControl.Services.TouchPanel;

/// <summary>
/// Imports gauges from the vFIP instrument panel.
///
/// A FIP gauge is a folder holding a Gauge.xml file and its pictures, often under 1024/.
/// vFIP ships them as zips, and the zips usually nest (a download wrapper holding the
/// gauge zip). The import opens anything inside.
///
/// Each gauge is converted to a self-contained HTML gauge. The values go into the model as
/// compiled RPN, so the canvas runs the FIP calculator itself.
/// </summary>
public static class VfipGaugeImporter
{
    /// <summary>
    /// Module name passed with every log line written here.
    /// </summary>
    const string MODULE_ID = "VfipGaugeImporter";

    /// <summary>The Source tag that marks a gauge's folder as vFIP (GaugeManifest.Source).</summary>
    public const string SourceTag = "vfip";

    /// <summary>The FIP bezel size. The screen is 320x240 at 80,22; the two knobs sit in the
    /// lower corners.</summary>
    public const int BezelWidth = 420;
    /// <summary>
    /// These also become the manifest's default size. The renderer script repeats 420x330 and the
    /// 80,22 320x240 screen rectangle as literals, so a change here needs the same change in the
    /// script.
    /// </summary>
    public const int BezelHeight = 330;

    /// <summary>Look setting: 0 draws the FIP bezel, 1 draws the gauge screen alone.</summary>
    public const string LookKey = "look";

    /// <summary>
    /// Nesting limit for WalkZip. The outer zip is depth 0, and recursion happens only while depth
    /// is below 4, so zips up to four levels in are opened and anything deeper is not searched.
    /// </summary>
    const int MaxDepth = 4;
    /// <summary>
    /// 64 MiB (64 * 1024 * 1024). Entries whose declared length is larger are skipped before any of
    /// their bytes are read.
    /// </summary>
    const long MaxEntryBytes = 67108864L;

    /// <summary>
    /// May be null; every use goes through ?. so logging is optional.
    /// </summary>
    static readonly ILogService _log = App.Logger;

    /// <summary>The controls every converted gauge carries, in FIP terms: the six S buttons
    /// and both knobs' turns.</summary>
    public static readonly string[] Controls =
        { "S1", "S2", "S3", "S4", "S5", "S6", "LeftCCW", "LeftCW", "RightCCW", "RightCW" };

    /// <summary>
    /// Invariant culture for every number parsed or formatted, so a locale with decimal commas
    /// can't change how "1.5" parses or how setter names are built.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Whether a manifest came from a vFIP import.</summary>
    public static bool IsVfip(GaugeManifest m)
        => m != null && string.Equals(m.Source, SourceTag, StringComparison.OrdinalIgnoreCase);

    // ---- Import ----

    /// <summary>Import the given zips or loose .xml files. Gauges that already came from the
    /// same source are updated in place; anything unreadable is reported, not thrown.</summary>
    public static VfipImportResult Import(IEnumerable<string> paths)
    {
        // One result collects outcomes across all paths, so a failure in one path doesn't stop the
        // others.
        var result = new VfipImportResult();
        foreach (var path in paths)
        {
            try
            {
                // Any extension other than .xml is treated as a zip; a file that isn't one fails
                // with InvalidDataException and is reported through PlainReason.
                if (string.Equals(Path.GetExtension(path), ".xml", StringComparison.OrdinalIgnoreCase))
                    ImportLooseXml(path, result);
                else
                    WalkZip(ReadShared(path), Path.GetFileName(path), 0, result);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // Only IO, access and bad-zip exceptions are turned into a Failed line here; other
                // exception types leave Import.
                result.Failed.Add($"{Path.GetFileName(path)}: {PlainReason(ex)}");
            }
        }

        _log?.LogVerbose(MODULE_ID, "VFIP-IMP",
            $"vFIP import: {result.Imported.Count} gauges ({result.Updated} updated), {result.Failed.Count} failed");
        return result;
    }

    /// <summary>A reason worth showing a user (the default exception messages are English
    /// technical phrases).</summary>
    static string PlainReason(Exception ex) => ex switch
    {
        InvalidDataException _ => "it isn't a zip file, or the zip is damaged",
        UnauthorizedAccessException _ => "Windows wouldn't let HangarControl read it",
        _ => ex.Message,
    };

    /// <summary>Reads a file the way Explorer does: readable by others, still being copied.</summary>
    static byte[] ReadShared(string path)
    {
        // Four attempts, each followed by a 250 ms sleep on failure, so a file still held by a
        // copy gets about a second to be released. Missing files or folders are rethrown at once
        // because retrying can't help, and any other IOException is retried.
        const int tries = 4;
        IOException last = null;
        for (int i = 0; i < tries; i++)
        {
            try
            {
                // Sharing ReadWrite and Delete lets the open succeed while another process still
                // holds the file for writing or deleting.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                using var memory = new MemoryStream();
                stream.CopyTo(memory);
                return memory.ToArray();
            }
            catch (FileNotFoundException) { throw; }
            catch (DirectoryNotFoundException) { throw; }
            catch (IOException ex) { last = ex; Thread.Sleep(250); }
        }
        // The message is worded as the tail of "name: reason", because Import puts the file name
        // in front of it.
        throw new IOException("it's locked by another program. Close that program and import it again.", last);
    }

    /// <summary>
    /// Opens an archive held in memory, imports any gauges at this level, then descends into zips
    /// inside it; every outcome goes into result and nothing is returned.
    /// </summary>
    static void WalkZip(byte[] zipBytes, string label, int depth, VfipImportResult result)
    {
        // The Read lambdas below capture the zip entries, so they only work while this archive is
        // open. The using lasts to the end of the method, which covers both ImportFromEntries and
        // the nested reads.
        using var zip = new ZipArchive(new MemoryStream(zipBytes), ZipArchiveMode.Read);
        var entries = new List<Entry>();
        foreach (var e in zip.Entries)
        {
            // An empty Name marks a directory entry.
            if (string.IsNullOrEmpty(e.Name) || e.Length > MaxEntryBytes)
                continue;
            // Paths are normalized to forward slashes with no leading slash, so the "1024/" and
            // folder-prefix lookups in ImportFromEntries match.
            entries.Add(new Entry
            {
                Path = e.FullName.Replace('\\', '/').TrimStart('/'),
                Read = () =>
                {
                    using var s = e.Open();
                    using var m = new MemoryStream();
                    s.CopyTo(m);
                    return m.ToArray();
                },
            });
        }

        // Counts gauge definitions at this level. Each nested zip that opens also adds one, even
        // if it holds no gauge, so the "no FIP gauges" message only appears for an outer zip with
        // neither a gauge nor a readable nested zip.
        int here = ImportFromEntries(entries, label, result);

        // vFIP packs gauges inside zips inside a download wrapper. Recurse, bounded.
        if (depth < MaxDepth)
        {
            // Nested zips are taken from the same entry list; their bytes are read only at this
            // point.
            foreach (var nested in entries.Where(x => x.Path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)))
            {
                var name = Path.GetFileName(nested.Path);
                // A damaged nested zip is recorded and its siblings are still walked; other
                // exceptions from the nested read propagate to Import's filter.
                try
                {
                    WalkZip(nested.Read(), name, depth + 1, result);
                    here++;
                }
                catch (InvalidDataException)
                {
                    result.Failed.Add($"{name}: the zip is damaged");
                }
            }
        }

        // Only the outer zip reports emptiness; an empty nested level adds no message.
        if (here == 0 && depth == 0)
            result.Failed.Add($"{label}: no FIP gauges in it");
    }

    /// <summary>A loose Gauge.xml (vFIP ships it alongside the zip): its folder is the source.</summary>
    static void ImportLooseXml(string xmlPath, VfipImportResult result)
    {
        // The picked file's folder is the source; a root path gives "".
        string folder = Path.GetDirectoryName(xmlPath) ?? "";
        var entries = new List<Entry>();

        // Adds each file directly in dir, without recursing, under a prefix that mirrors a zip's
        // layout. Reading goes to disk through ReadShared only when an entry's bytes are asked
        // for.
        void addAll(string dir, string prefix)
        {
            if (!Directory.Exists(dir))
                return;
            foreach (var file in Directory.GetFiles(dir))
            {
                var path = prefix + Path.GetFileName(file);
                entries.Add(new Entry { Path = path, Read = () => ReadShared(file) });
            }
        }

        addAll(folder, "");
        // Mirrors the 1024 subfolder so loadPicture's "1024/" lookup works for loose files as it
        // does inside zips.
        addAll(Path.Combine(folder, "1024"), "1024/");
        // Only the picked .xml counts; any other .xml in the folder is left out.
        entries.RemoveAll(e => e.Path.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(e.Path, Path.GetFileName(xmlPath), StringComparison.OrdinalIgnoreCase));

        // Zero means the picked file had no parseable Gauge root; a gauge that parsed but failed
        // to build is counted and reported separately.
        if (ImportFromEntries(entries, Path.GetFileName(xmlPath), result) == 0)
            result.Failed.Add($"{Path.GetFileName(xmlPath)}: it isn't a FIP gauge file");
    }

    /// <summary>Finds every Gauge.xml among the entries and builds those. Returns how many
    /// gauge definitions there were (built or not).</summary>
    static int ImportFromEntries(List<Entry> entries, string label, VfipImportResult result)
    {
        // Counts every Gauge root, including ones whose build fails later, so callers can tell
        // "not a gauge" apart from "a gauge that failed".
        int found = 0;
        // Case-insensitive path index; if two entries share a path, the later one wins.
        var byPath = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in entries)
            byPath[e.Path] = e;

        // Every .xml is tried, so one archive can yield several gauges.
        foreach (var xml in entries.Where(x => x.Path.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
        {
            XDocument doc;
            // XML that won't load is skipped silently, since any .xml in an archive may be
            // something other than a gauge.
            try
            {
                using var s = new MemoryStream(xml.Read());
                doc = XDocument.Load(s);
            }
            catch (Exception) { continue; }
            // The root is matched by local name, so a namespaced Gauge root is accepted too.
            if (doc.Root == null || doc.Root.Name.LocalName != "Gauge")
                continue;
            found++;

            // Folder prefix with a trailing slash: "A/B/Gauge.xml" gives "A/B/", and a top-level
            // file gives "".
            string dir = xml.Path.Contains('/')
                ? xml.Path.Substring(0, xml.Path.LastIndexOf('/') + 1)
                : "";
            // The display name, which SaveGauge also uses to derive the folder; it falls back to
            // the XML file name without extension.
            string piece = (string)doc.Root.Attribute("Name") ?? Path.GetFileNameWithoutExtension(xml.Path);

            // BuildAndSave gets two callbacks scoped to this gauge's folder. loadPicture fetches
            // bytes for a named picture, and names lists picture file names under the folder for
            // pattern frames. Only pictures that are actually referenced get read.
            try
            {
                (string gaugeId, bool isUpdate) = BuildAndSave(doc.Root, piece,
                    loadPicture: file =>
                    {
                        // Null means "missing" to Builder.Picture, which then remembers the name
                        // as absent.
                        if (string.IsNullOrWhiteSpace(file))
                            return null;
                        // Example: "needle.png" in gauge folder "A/" is tried as
                        // "A/1024/needle.png", then "A/needle.png", then the first entry anywhere
                        // below "A/" whose file name is needle.png.
                        file = file.Replace('\\', '/').TrimStart('/');
                        // The 1024 folder first, then the gauge's own folder, then any picture of
                        // the same name below it.
                        if (byPath.TryGetValue(dir + "1024/" + file, out var e) || byPath.TryGetValue(dir + file, out e))
                            return e.Read();
                        // The fallback compares bare file names, so a folder part in the reference
                        // that doesn't match the archive layout still finds the picture.
                        var bare = Path.GetFileName(file);
                        return entries.FirstOrDefault(z => z.Path.StartsWith(dir, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(Path.GetFileName(z.Path), bare, StringComparison.OrdinalIgnoreCase))?.Read();
                    },
                    names: () => entries
                        .Where(z => z.Path.StartsWith(dir, StringComparison.OrdinalIgnoreCase) && IsPicture(z.Path))
                        .Select(z => Path.GetFileName(z.Path))
                        .Distinct(StringComparer.OrdinalIgnoreCase));

                // Records the folder id SaveGauge chose, together with the display name.
                result.Imported.Add((gaugeId, piece));
                if (isUpdate)
                    result.Updated++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or InvalidOperationException)
            {
                // The user sees the raw exception message, unlike the PlainReason path; the log
                // gets the full exception.
                result.Failed.Add($"{piece}: {ex.Message}");
                _log?.LogWarning(MODULE_ID, "VFIP-IMP-E", $"vFIP gauge '{piece}' from {label} failed: {ex}");
            }
        }
        return found;
    }

    // ---- Conversion ----

    /// <summary>Builds the gauge and saves it as its own library gauge (or as an update of one
    /// that already came from the same vFIP gauge). Returns the folder it saved under and
    /// whether an existing gauge was updated.</summary>
    static (string dir, bool updated) BuildAndSave(XElement root, string name,
        Func<string, byte[]> loadPicture, Func<IEnumerable<string>> names)
    {
        // A fresh Builder per gauge, so variable indices and picture keys are local to this
        // gauge's model.
        var b = new Builder { Load = loadPicture, Names = names };

        var els = new JsonArray();
        // Canvas size of the gauge; 0 means not yet known.
        double w = 0, h = 0;

        // Only direct Image and Element children become nodes, in document order, which is the
        // renderer's draw order (later ones paint on top).
        foreach (var child in root.Elements())
        {
            JsonObject node = null;
            switch (child.Name.LocalName)
            {
                case "Image":
                    // The size comes from the first top-level Image whose ImageSizes gives a
                    // positive width; later Images are checked only while w is still 0.
                    if (w == 0)
                        (w, h) = Sizes(child);
                    // A top-level Image has no Position, Rotate or Shift, so it is drawn at 0,0
                    // offset by its axis.
                    node = ElementNode(child, null, null, null, b);
                    break;
                case "Element":
                    // An Element wraps an Image plus optional Position, Rotate and Shift, each
                    // passed as null when absent.
                    node = ElementNode(child.Element("Image"), child.Element("Position"),
                        child.Element("Rotate"), child.Element("Shift"), b);
                    break;
            }
            if (node != null)
                els.Add(node);
        }

        // No node survived, meaning no static picture was found and no dynamic pattern existed;
        // the FormatException becomes this gauge's Failed line.
        if (els.Count == 0)
            throw new FormatException("its pictures are missing from the zip");
        // The fallback equals the FIP screen size.
        if (w <= 0 || h <= 0) { w = 320; h = 240; }

        // Frames named only by pattern (VALUE0.png .. ): every picture the pattern can
        // name is offered.
        foreach (var (pre, post) in b.DynamicPatterns)
            b.AddPatternPictures(pre, post);

        // ---- Inputs & the knobs' manual bindings ----
        var manual = new Dictionary<string, (string Event, bool Repeat)>(StringComparer.OrdinalIgnoreCase);
        // The first Mouse element maps to the right knob and the second to the left; any further
        // Mouse elements are ignored.
        var mice = root.Elements("Mouse").ToList();
        for (int m = 0; m < mice.Count && m < 2; m++)
        {
            string side = m == 0 ? "Right" : "Left";
            // Each Area with a click event is sorted by cursor: "down" or "left" gives CCW, "up"
            // or "right" gives CW, and any other cursor gives no turn and is skipped.
            foreach (var area in mice[m].Descendants("Area"))
            {
                var click = area.Element("Click");
                var evt = CleanEvent((string)click?.Attribute("Event"));
                if (evt == null)
                    continue;
                // Example: Type "DownArrow" becomes "downarrow", which contains "down", so the
                // area binds the CCW turn.
                string cursor = ((string)area.Element("Cursor")?.Attribute("Type") ?? "").ToLowerInvariant();
                // Only Repeat="Yes", in any case, counts as repeating; a missing attribute means
                // no repeat.
                bool repeat = string.Equals((string)click.Attribute("Repeat"), "Yes", StringComparison.OrdinalIgnoreCase);
                string turn = (cursor.Contains("down") || cursor.Contains("left")) ? "CCW"
                    : (cursor.Contains("up") || cursor.Contains("right")) ? "CW" : null;
                // The first area found for each side and direction wins.
                if (turn != null && !manual.ContainsKey(side + turn))
                    manual[side + turn] = (evt, repeat);
            }
        }
        // GaugeSettings buttons: BoundTo names the knob and direction, the event is the command.
        var gs = root.Element("GaugeSettings");
        // Button bindings only fill controls the mouse areas left open, so mouse bindings take
        // priority. The S1..S6 buttons can only be bound here.
        foreach (var btn in gs?.Element("Buttons")?.Elements("Button") ?? Enumerable.Empty<XElement>())
        {
            // ControlFor gives null for names it can't classify, and those buttons are skipped.
            var key = ControlFor((string)btn.Attribute("BoundTo") ?? "");
            var evt = CleanEvent((string)btn.Attribute("Event"));
            // Knob turns bound by a button are marked repeating; S buttons are marked not
            // repeating, though only knob entries are read later.
            if (key != null && evt != null && !manual.ContainsKey(key))
                manual[key] = (evt, key.EndsWith("CW") || key.EndsWith("CCW"));
        }

        // ---- Model ----
        var vars = new JsonArray();
        // One model entry per variable, in Builder order. "s" is the global setter the renderer
        // defines ("setVfipV" plus the index). "d" marks degree units, so 360 is stored as 0 and
        // easing takes the short way round. "m" turns on easing toward each new value; the first
        // value and any unsmoothed value apply at once.
        for (int i = 0; i < b.Vars.Count; i++)
        {
            var v = b.Vars[i];
            vars.Add(new JsonObject
            {
                ["s"] = "setVfipV" + i.ToString(Inv),
                ["d"] = string.Equals(v.Units, "degrees", StringComparison.OrdinalIgnoreCase),
                ["m"] = v.Smooth,
            });
        }
        // One flag per knob direction. It is true unless a mouse binding had Repeat other than
        // "Yes". The renderer starts repeating a held knob after 420 ms, every 110 ms, unless the
        // flag is exactly false.
        var rep = new JsonObject();
        foreach (var c in Controls)
        {
            if (!c.StartsWith("S"))
                rep[c] = !manual.TryGetValue(c, out var mb) || mb.Repeat;
        }

        // Short keys because the renderer reads them by these names; "img" maps each lower-cased
        // picture file name to its data URI, and elements refer to pictures by those keys.
        var model = new JsonObject
        {
            ["w"] = w,
            ["h"] = h,
            ["els"] = els,
            ["vars"] = vars,
            ["rep"] = rep,
            ["img"] = new JsonObject(b.Pictures.Select(kv =>
                KeyValuePair.Create(kv.Key, (JsonNode)JsonValue.Create(kv.Value)))),
        };
        // Relaxed escaping leaves characters like < and & as they are. The "</" replacement
        // therefore keeps a "</script>" inside any string from closing the script block, and "<\/"
        // still reads back as "</" in JSON.
        string json = model.ToJsonString(new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
        }).Replace("</", "<\\/");

        // The renderer draws only when something marked the canvas dirty, fitting the layout with
        // devicePixelRatio. It draws the bezel unless HC_SETTINGS.look is 1, evaluates each
        // element's RPN for its frame, rotation and shift, and sends a control by calling
        // writeValue("vfip" + control, 1) when the host defines writeValue, the same name
        // SetterFor builds.
        string html = "<div id=\"vfipRoot\" style=\"position:relative;width:100%;height:100%;\">"
            + "<canvas id=\"vfipCanvas\" style=\"position:absolute;left:0;top:0;width:100%;height:100%;"
            + "touch-action:none;display:block;\"></canvas></div>\n"
            + "<script>\nwindow.HC_NO_LERP=true;\nwindow.__vfipModel=" + json + ";\n</script>\n"
            + "<script>\n" + RendererJs + "\n</script>";

        // ---- Manifest ----
        var inputs = new List<GaugeInput>();
        // Variable inputs come first and in model order, so input i carries setter setVfipVi; the
        // range is fixed at 0 to 100.
        for (int i = 0; i < b.Vars.Count; i++)
        {
            var v = b.Vars[i];
            // The label appends units in parentheses unless they are "number". L variables become
            // lvar, and the other accepted prefixes (A, E, P) become simvar.
            inputs.Add(new GaugeInput
            {
                Setter = "setVfipV" + i.ToString(Inv),
                Label = Readable(v.Name) + (v.Units.Equals("number", StringComparison.OrdinalIgnoreCase) ? "" : $" ({v.Units})"),
                VarType = v.Prefix == "L" ? "lvar" : "simvar",
                Variable = v.Name,
                Units = v.Units,
                Min = 0,
                Max = 100,
            });
        }
        // Every control gets an input even when unbound, with a null WriteEvent in that case;
        // fipControls lists only bound ones.
        var fipControls = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in Controls)
        {
            // When unbound, mb stays default and its Event is null.
            manual.TryGetValue(c, out var mb);
            inputs.Add(new GaugeInput
            {
                Setter = SetterFor(c),
                Label = ControlLabel(c),
                VarType = "simvar",
                Variable = "",
                Units = "number",
                WriteEvent = mb.Event,
                WriteValue = 0,
                Min = 0,
                Max = 1,
            });
            if (mb.Event != null)
                fipControls[c] = mb.Event;
        }

        // An empty author, or one equal to "HangarControl" in any case, is replaced with "vFIP
        // import".
        string author = ((string)gs?.Element("Author"))?.Trim();
        if (string.IsNullOrEmpty(author) || author.Equals("HangarControl", StringComparison.OrdinalIgnoreCase))
            author = "vFIP import";
        // Only the first ": " is rewritten, so "Engines: Piston" ends as "vFIP: Engines - Piston";
        // a category starting with ": " is left alone because colon must be above 0.
        string category = ((string)gs?.Element("Category"))?.Trim();
        if (!string.IsNullOrEmpty(category))
        {
            int colon = category.IndexOf(": ", StringComparison.Ordinal);
            if (colon > 0)
                category = category.Substring(0, colon) + " - " + category.Substring(colon + 2);
        }

        // Name and Category here are also what SaveGauge compares to decide which existing folder
        // to update.
        var manifest = new GaugeManifest
        {
            Name = name,
            Description = ((string)gs?.Element("Description"))?.Trim(),
            Author = author,
            Category = string.IsNullOrEmpty(category) ? "vFIP" : "vFIP: " + category,
            DefaultWidth = BezelWidth,
            DefaultHeight = BezelHeight,
            Inputs = inputs,
            Source = SourceTag,
            FipControls = fipControls,
            Settings = new List<GaugeSetting>
            {
                new GaugeSetting
                {
                    // The renderer reads this key from HC_SETTINGS; any value but 1 draws the
                    // bezel.
                    Key = LookKey,
                    Label = "Look",
                    Group = "vFIP",
                    Default = 0,
                    Min = 0,
                    Max = 1,
                    Step = 1,
                    Options = new List<string> { "FIP bezel", "Screen only" },
                    Hint = "Screen only fills the widget with the gauge. Its knobs are then the bottom corners.",
                },
            },
        };

        // Returns the folder id and whether an existing gauge was overwritten.
        return SaveGauge(manifest, name, html);
    }

    /// <summary>A human label from a sim variable name.</summary>
    static string Readable(string simName)
    {
        // Example: "ENGINE_RPM" gives "ENGINE RPM"; a name made only of underscores or spaces
        // comes back unchanged.
        string s = simName.Replace('_', ' ').Trim();
        return s.Length == 0 ? simName : s;
    }

    /// <summary>The label shown for a FIP control.</summary>
    static string ControlLabel(string c) => c switch
    {
        "LeftCW" => "Left knob, clockwise",
        "LeftCCW" => "Left knob, counterclockwise",
        "RightCW" => "Right knob, clockwise",
        "RightCCW" => "Right knob, counterclockwise",
        _ => c + " button",
    };

    /// <summary>The library folder name for a gauge name.</summary>
    static string Slug(string s)
    {
        // Example: "Fuel Flow (L/R)" gives "fuel-flow-l-r"; non-ASCII letters become dashes as
        // well.
        string x = Regex.Replace(s.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        // The cut at 80 is trimmed again so it can't leave a trailing dash, and an empty result
        // falls back to "gauge".
        if (x.Length > 80)
            x = x.Substring(0, 80).Trim('-');
        return x.Length == 0 ? "gauge" : x;
    }

    /// <summary>Writes the gauge into the library. A gauge that already came from the same
    /// vFIP gauge (same source, same name, same category) is updated in place under its
    /// folder; otherwise a fresh "vfip-" prefixed folder is chosen.</summary>
    static (string dir, bool updated) SaveGauge(GaugeManifest manifest, string identity, string html)
    {
        string root = GaugeLibraryStore.LibraryDir();
        string baseName = "vfip-" + Slug(identity);
        string dirName = baseName;
        bool updated = false;
        // Probes "vfip-slug", then "vfip-slug-2", "-3" and so on. It stops at the first free name,
        // or at an existing folder whose manifest is vFIP with the same Name and Category
        // (ordinal, case-sensitive), which is then overwritten. A folder held by any other gauge
        // is passed over, so names that slug alike get separate folders.
        for (int n = 2; Directory.Exists(Path.Combine(root, dirName)); n++)
        {
            var existing = GaugeLibraryStore.GetManifest(dirName);
            if (IsVfip(existing)
                && string.Equals(existing.Name, manifest.Name, StringComparison.Ordinal)
                && string.Equals(existing.Category, manifest.Category, StringComparison.Ordinal))
            {
                updated = true;
                break;
            }
            dirName = baseName + "-" + n.ToString(Inv);
        }

        string destination = Path.Combine(root, dirName);
        // Harmless when the folder already exists, as in the update case.
        Directory.CreateDirectory(destination);
        // The manifest id is the folder name.
        manifest.Id = dirName;

        string htmlPath = Path.Combine(destination, "gauge.html");
        string manifestPath = Path.Combine(destination, "manifest.json");

        // Both files are overwritten on update; any other files already in the folder are left in
        // place.
        WriteWithRetry(htmlPath, html);
        WriteWithRetry(manifestPath, JsonSerializer.Serialize(manifest, ManifestJson));

        _log?.LogVerbose(MODULE_ID, "VFIP-SAVE", $"{(updated ? "Updated" : "Imported")} vFIP gauge '{manifest.Name}' as {dirName}");
        return (dirName, updated);
    }

    static void WriteWithRetry(string path, string text)
    {
        // Four attempts with 200 ms pauses. When attempt reaches 3 the filter no longer matches,
        // so the last exception propagates to ImportFromEntries' catch.
        for (int attempt = 0;; attempt++)
        {
            try
            {
                FileOps.ClearReadOnly(path);
                // UTF-8 without a byte order mark.
                File.WriteAllText(path, text, new UTF8Encoding(false));
                return;
            }
            catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && attempt < 3)
            {
                Thread.Sleep(200);
            }
        }
    }

    // ---- Expressions: the vFIP / FSUIPC calculator as compiled RPN ----
    //
    // Every variable reference becomes a variable token the interpreter reads; numbers become
    // numbers and everything else stays as a lower-case word. Writes (`(>K:...:NUMBER)` and the
    // like) become a pop, because animations only read.

    /// <summary>Compile one FIP/FSUIPC expression to its RPN token list. Variable references
    /// `(L:NAME)` `(A:NAME,Units)` become indexed variables; writes become a pop; everything
    /// else passes through as text for the interpreter.</summary>
    static JsonArray Compile(string rpn, Builder b, bool smooth)
    {
        // An empty token list evaluates to 0 in the renderer.
        var tokens = new JsonArray();
        if (string.IsNullOrWhiteSpace(rpn))
            return tokens;

        // A value read must never carry a write along: `var xx dup (>L:VAR:NUMBER) / 16.777216`
        // dups the register count and *stores* it in VAR, so writes are replaced by a pop and
        // the dup survives into the arithmetic.
        string cleaned = WriteRef.Replace(rpn, " p ");

        // Cuts out each variable read: the text between matches is kept, and each match becomes
        // the marker plus the variable's index, padded with spaces so it splits as a token of its
        // own. For example, "(A:AIRSPEED INDICATED, knots) 2 *" becomes a variable token for index
        // 0, then 2, then *.
        var parts = new List<string>();
        int start = 0;
        foreach (Match m in VarRef.Matches(cleaned))
        {
            parts.Add(cleaned.Substring(start, m.Index - start));
            // Group 1 is the prefix letter, 2 the name and 3 the optional units. Var returns -1
            // for prefixes other than A, L, E and P; that still becomes a variable token, and the
            // renderer reads a negative index as 0.
            int v = b.Var(m.Groups[1].Value, m.Groups[2].Value,
                m.Groups[3].Success ? m.Groups[3].Value : "", smooth);
            parts.Add($" {VarToken}{v.ToString(Inv)} ");
            start = m.Index + m.Length;
        }
        parts.Add(cleaned.Substring(start));
        cleaned = string.Concat(parts);

        // Brackets attach to their word in the source; split them so each is a token of its own.
        cleaned = Regex.Replace(cleaned, @"(if\{|els\{|\})", " $1 ");

        // A marker token becomes {"v": N}, a finite number stays a number, and anything else,
        // including "NaN" or "Infinity", is lower-cased so it matches the renderer's lower-case
        // operator names; unknown words are ignored there.
        foreach (var raw in cleaned.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (raw[0] == VarToken)
                tokens.Add(new JsonObject { ["v"] = int.Parse(raw.Substring(1), Inv) });
            else if (double.TryParse(raw, NumberStyles.Float, Inv, out double num) && double.IsFinite(num))
                tokens.Add(num);
            else
                tokens.Add(raw.ToLowerInvariant());
        }
        // The renderer runs these tokens on a stack and takes the top as the result, or 0 if the
        // stack is empty or the result is non-finite. Division by zero gives 0, if{ pops its
        // condition, and s/sp/l words store and load registers shared by all expressions of the
        // gauge.
        return tokens;
    }

    /// <summary>
    /// Null for a missing attribute or for text that, once trimmed, isn't a finite number.
    /// </summary>
    static double? Num(XAttribute a)
    {
        if (a == null || !double.TryParse(a.Value.Trim(), NumberStyles.Float, Inv, out double v) || !double.IsFinite(v))
            return null;
        return v;
    }

    /// <summary>
    /// "t" holds the tokens; "mn" and "mx", when present, clamp the evaluated result in the
    /// renderer before it is used.
    /// </summary>
    static JsonObject ValueNode(XElement value, Builder b, bool smooth)
    {
        var node = new JsonObject { ["t"] = Compile(value.Value, b, smooth) };
        double? mn = Num(value.Attribute("Minimum"));
        double? mx = Num(value.Attribute("Maximum"));
        if (mn.HasValue) node["mn"] = mn.Value;
        if (mx.HasValue) node["mx"] = mx.Value;
        return node;
    }

    /// <summary>Picture size: from its ImageSizes attribute when present, else learned from the
    /// frame itself at load time (0,0).</summary>
    static (double w, double h) Sizes(XElement image)
    {
        // Only the first two comma parts are used, so "64,128" gives 64 by 128. A missing,
        // unparsable or non-positive part gives 0, and the renderer then uses the picture's
        // natural size for that side.
        var s = (string)image.Attribute("ImageSizes");
        if (string.IsNullOrWhiteSpace(s))
            return (0, 0);
        var parts = s.Split(',');
        if (parts.Length < 2)
            return (0, 0);
        double.TryParse(parts[0].Trim(), NumberStyles.Float, Inv, out double w);
        double.TryParse(parts[1].Trim(), NumberStyles.Float, Inv, out double h);
        return (w > 0 ? w : 0, h > 0 ? h : 0);
    }

    /// <summary>PointsTo direction as a degree offset (East 0, South 90, West 180, North -90).
    /// It is subtracted from the angles of a nonlinearity table.</summary>
    static double PointsToOffset(string pointsTo) => (pointsTo ?? "East").Trim().ToLowerInvariant() switch
    {
        "south" => 90,
        "west" => 180,
        "north" => -90,
        _ => 0,
    };

    /// <summary>One element -> its canvas node. Every value carries its expression.</summary>
    static JsonObject ElementNode(XElement image, XElement position, XElement rotate, XElement shift, Builder b)
    {
        // An Element without an Image is dropped.
        if (image == null)
            return null;

        string file = (string)image.Attribute("Name");
        string dynamic = (string)image.Attribute("Dynamic");
        // Loads and registers the static picture now; false if it can't be found.
        bool hasPicture = b.Picture(file);

        // Missing Position means 0,0. Axis is the pivot inside the picture: the renderer places
        // the picture at position minus axis and rotates and shifts around the position.
        double px = Num(position?.Attribute("X")) ?? 0;
        double py = Num(position?.Attribute("Y")) ?? 0;
        var axis = image.Element("Axis");
        double ax = Num(axis?.Attribute("X")) ?? 0;
        double ay = Num(axis?.Attribute("Y")) ?? 0;
        var (w, h) = Sizes(image);

        // "n" is null when the static picture is missing, so only a dynamic frame can be drawn.
        var el = new JsonObject
        {
            ["n"] = hasPicture ? Path.GetFileName(file.Replace('\\', '/')).ToLowerInvariant() : null,
            ["w"] = w,
            ["h"] = h,
            ["px"] = px,
            ["py"] = py,
            ["ax"] = ax,
            ["ay"] = ay,
        };

        // The element survives if its static picture exists or it has a {VALUE} pattern with a
        // Value expression.
        bool keep = hasPicture;

        // `Dynamic` is either a literal frame or a file name pattern built around {VALUE}:
        // the frame is picked per render from the element's Value expression.
        if (!string.IsNullOrWhiteSpace(dynamic) && dynamic.Contains("{VALUE}", StringComparison.OrdinalIgnoreCase))
        {
            var dyn = image.Element("Value");
            if (dyn != null)
            {
                // Example: "frames\Digit{VALUE}.png" gives pre "Digit" and post ".png". The
                // renderer then looks up "digit" + the value + ".png", so 3 finds "digit3.png". A
                // value like 2.5 asks for "digit2.5.png", and if that isn't among the pictures the
                // static one is drawn instead.
                string dynFile = Path.GetFileName(dynamic.Replace('\\', '/'));
                int at = dynFile.IndexOf("{VALUE}", StringComparison.OrdinalIgnoreCase);
                string pre = dynFile.Substring(0, at);
                string post = dynFile.Substring(at + "{VALUE}".Length);
                el["dp"] = pre.ToLowerInvariant();
                el["ds"] = post.ToLowerInvariant();
                // Frame values are registered unsmoothed so frames switch at once. If the same
                // variable also drives a rotation or shift, Var marks it smoothed and the frame
                // then eases too.
                el["v"] = ValueNode(dyn, b, false);
                // Kept in its original case; AddPatternPictures compares without case.
                b.DynamicPatterns.Add((pre, post));
                keep = true;
            }
        }
        if (!keep)
            return null;

        if (rotate != null)
        {
            var rv = rotate.Element("Value");
            if (rv != null)
            {
                // Without a table the renderer rotates by the clamped value in radians; with one
                // it rotates by the interpolated angle minus the PointsTo offset, in degrees.
                var rotNode = ValueNode(rv, b, smooth: true);
                var nl = rotate.Element("Nonlinearity");
                var items = nl?.Elements("Item").ToList();
                // Items missing Value, X or Y are dropped. Each angle is measured from the
                // element's position in screen coordinates (y down), so with position 100,100, a
                // point at 150,100 is 0 and a point at 100,150 is 90. The points are then sorted
                // by value for interpolation.
                if (items != null && items.Count > 0)
                {
                    // Nonlinearity pairs values with points; each point's angle is taken around
                    // the element's position.
                    var pts = items
                        .Select(i => (V: Num(i.Attribute("Value")), X: Num(i.Attribute("X")), Y: Num(i.Attribute("Y"))))
                        .Where(t => t.V.HasValue && t.X.HasValue && t.Y.HasValue)
                        .Select(t => (t.V.Value, Deg: Math.Atan2(t.Y.Value - py, t.X.Value - px) * 180 / Math.PI))
                        .OrderBy(t => t.Value)
                        .ToList();
                    if (pts.Count > 0)
                    {
                        var arr = new JsonArray();
                        double prev = double.NaN;
                        // Unwraps each angle to within 180 of the one before so interpolation
                        // takes the short way: 170 followed by -170 becomes 170 and 190, and
                        // halfway lands on 180 rather than 0.
                        foreach (var (v, raw) in pts)
                        {
                            double deg = raw;
                            if (!double.IsNaN(prev))
                            {
                                while (deg - prev > 180) deg -= 360;
                                while (deg - prev < -180) deg += 360;
                            }
                            prev = deg;
                            // Each pair is [value, degrees], with degrees rounded to four
                            // decimals.
                            arr.Add(new JsonArray(v, Math.Round(deg, 4)));
                        }
                        if (arr.Count > 0)
                        {
                            rotNode["tb"] = arr;
                            // The offset turns the picture's drawn direction into east. A needle
                            // drawn pointing north (-90) at table angle 0 is rotated by 90
                            // clockwise, so it ends pointing east.
                            rotNode["o"] = PointsToOffset((string)image.Attribute("PointsTo"));
                        }
                    }
                }
                el["r"] = rotNode;
            }
        }

        if (shift != null)
        {
            var sv = shift.Element("Value");
            if (sv != null)
            {
                // The renderer moves the picture by value times Scale.X to the right and by value
                // times Scale.Y upward. A value of 10 with Scale 0,2 moves it 20 up, and a missing
                // Scale means no movement.
                var shNode = ValueNode(sv, b, smooth: true);
                var sc = shift.Element("Scale");
                shNode["x"] = Num(sc?.Attribute("X")) ?? 0;
                shNode["y"] = Num(sc?.Attribute("Y")) ?? 0;
                el["s"] = shNode;
            }
        }

        return el;
    }

    // ---- Mouse areas <-> knob buttons ----

    /// <summary>The command a click names, `K:` prefix dropped; null when there is none.</summary>
    static string CleanEvent(string evt)
    {
        // " K:AP_MASTER " gives "AP_MASTER"; "K:" alone or whitespace gives null.
        if (string.IsNullOrWhiteSpace(evt))
            return null;
        evt = evt.Trim();
        if (evt.StartsWith("K:", StringComparison.OrdinalIgnoreCase))
            evt = evt.Substring(2).Trim();
        return evt.Length == 0 ? null : evt;
    }

    /// <summary>Which knob/direction a FIP button is bound to (`BoundTo`), named by what it
    /// does rather than its slot number: `VFIP_LEFTDIAL_COUNTERCLOCKWISE`. Returns S1..S6,
    /// or Left/Right plus CW/CCW for the knobs.</summary>
    static string ControlFor(string boundTo)
    {
        // S buttons are checked first. "BUTTON_S3" or "BUTTONS3" gives "S3", while "BUTTON_S12"
        // doesn't match because \b requires no further digit.
        string s = boundTo.ToUpperInvariant();
        var m = Regex.Match(s, @"BUTTON_?S([1-6])\b");
        if (m.Success)
            return "S" + m.Groups[1].Value;

        // If both sides appear in the name, right wins.
        bool right = s.Contains("RIGHTDIAL") || s.Contains("DIAL_RIGHT") || s.Contains("RIGHT_DIAL")
            || s.Contains("RIGHTKNOB") || s.Contains("RIGHT_KNOB");
        bool left = s.Contains("LEFTDIAL") || s.Contains("DIAL_LEFT") || s.Contains("LEFT_DIAL")
            || s.Contains("LEFTKNOB") || s.Contains("LEFT_KNOB");
        string side = right ? "Right" : left ? "Left" : null;

        string dir = null;
        // The counterclockwise words are tested first because "COUNTERCLOCKWISE" also contains
        // "CLOCKWISE"; "VFIP_LEFTDIAL_COUNTERCLOCKWISE" gives LeftCCW.
        if (s.Contains("COUNTER") || s.Contains("ANTI") || s.Contains("CCW")) dir = "CCW";
        else if (s.Contains("CLOCKWISE") || s.EndsWith("_CW") || s.Contains("_CW_")) dir = "CW";

        // Both a side and a direction are needed; otherwise the button is left unbound.
        return side != null && dir != null ? side + dir : null;
    }

    // ---- Pictures ----

    static bool IsPicture(string path)
    {
        // Only these extensions are offered as pattern frames.
        string e = Path.GetExtension(path).ToLowerInvariant();
        return e is ".png" or ".jpg" or ".jpeg" or ".bmp" or ".gif";
    }

    /// <summary>The setter name of a FIP control input.</summary>
    public static string SetterFor(string control) => SourceTag + control;

    /// <summary>A variable read: `(X:NAME)` or `(X:NAME, units)`.</summary>
    static readonly Regex VarRef = new(
        @"\(\s*([A-Za-z])\s*:\s*([^,()]+?)\s*(?:,\s*([^()]*?))?\s*\)",
        RegexOptions.Compiled);

    /// <summary>Bracketed writes (>K:… and friends): replaced before compiling, since the model
    /// is read-only.</summary>
    static readonly Regex WriteRef = new(@"\(\s*>[^)]*\)", RegexOptions.Compiled);

    /// <summary>Marker for a numeric token that stands for a declared variable; the placeholder
    /// arrives as &lt;marker&gt;N.</summary>
    const char VarToken = '\u0001';

    /// <summary>
    /// Manifest output is indented and camelCase, with null properties left out, such as a null
    /// Description or an unbound control's WriteEvent.
    /// </summary>
    static readonly JsonSerializerOptions ManifestJson = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Path is relative to the archive root or the loose folder. Read fetches bytes on every call
    /// with no caching, so an entry read twice is read twice.
    /// </summary>
    sealed class Entry
    {
        public string Path = "";
        public Func<byte[]> Read = () => Array.Empty<byte>();
    }

    /// <summary>
    /// One declared input variable; its position in Builder.Vars fixes its setter name.
    /// </summary>
    sealed class VarDef
    {
        /// <summary>
        /// The dedupe key: prefix, name (upper-cased except for L variables) and units in lower
        /// case.
        /// </summary>
        public string Key = "";
        public string Prefix = "";
        public string Name = "";
        public string Units = "number";
        /// <summary>
        /// Becomes true once any use asks for smoothing and stays true.
        /// </summary>
        public bool Smooth;
    }

    /// <summary>
    /// Per-gauge state shared by ElementNode, Compile and BuildAndSave while one gauge is
    /// converted.
    /// </summary>
    sealed class Builder
    {
        public readonly List<VarDef> Vars = new();
        /// <summary>
        /// Maps each Key to its position in Vars; positions never change once given, since setter
        /// names and compiled tokens depend on them.
        /// </summary>
        readonly Dictionary<string, int> _index = new(StringComparer.Ordinal);
        public readonly Dictionary<string, string> Pictures = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Remembers names that failed so Load isn't called again for them.
        /// </summary>
        public readonly HashSet<string> MissingPictures = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Load and Names are supplied by BuildAndSave; the defaults find nothing.
        /// </summary>
        public Func<string, byte[]> Load = _ => null;
        public Func<IEnumerable<string>> Names = () => Array.Empty<string>();
        /// <summary>
        /// Can hold the same pattern twice; AddPatternPictures then runs twice, and Picture ignores
        /// repeats.
        /// </summary>
        public readonly List<(string Pre, string Post)> DynamicPatterns = new();

        /// <summary>
        /// Requires at least one character between pre and post, so "digit.png" isn't taken for
        /// pattern "digit"/".png". "digit7.png" and also "digit_bg.png" both qualify and get
        /// registered.
        /// </summary>
        public void AddPatternPictures(string pre, string post)
        {
            foreach (var name in Names())
            {
                if (name.Length < pre.Length + post.Length + 1)
                    continue;
                if (!name.StartsWith(pre, StringComparison.OrdinalIgnoreCase)
                    || !name.EndsWith(post, StringComparison.OrdinalIgnoreCase))
                    continue;
                Picture(name);
            }
        }

        /// <summary>Registers a declared input variable and returns its index.</summary>
        public int Var(string prefix, string name, string units, bool smooth)
        {
            // Any prefix other than A, L, E or P gives -1 and registers nothing.
            prefix = prefix.ToUpperInvariant();
            if (prefix != "A" && prefix != "L" && prefix != "E" && prefix != "P")
                return -1;

            name = name.Trim();
            units = string.IsNullOrWhiteSpace(units) ? "number" : units.Trim();
            // "(A:Airspeed Indicated, Knots)" gives "A:AIRSPEED INDICATED|knots", while
            // "(L:MyVar)" gives "L:MyVar|number", so L names are case-sensitive and A names are
            // not. The stored Name keeps the case of the first occurrence.
            string key = prefix + ":" + (prefix == "L" ? name : name.ToUpperInvariant()) + "|" + units.ToLowerInvariant();
            if (_index.TryGetValue(key, out int existing))
            {
                // A later smoothed use upgrades an existing variable; an unsmoothed use never
                // downgrades it.
                if (smooth) Vars[existing].Smooth = true;
                return existing;
            }

            // The new index is the list position, starting at 0.
            Vars.Add(new VarDef { Key = key, Prefix = prefix, Name = name, Units = units, Smooth = smooth });
            _index[key] = Vars.Count - 1;
            return Vars.Count - 1;
        }

        /// <summary>Adds a picture's bytes once, as a data URI keyed by its file name.</summary>
        public bool Picture(string file)
        {
            // Pictures are keyed by lower-cased file name without folders. Two pictures with the
            // same name in different folders share a key, and the first one loaded wins.
            if (string.IsNullOrWhiteSpace(file))
                return false;
            string f = Path.GetFileName(file.Replace('\\', '/')).ToLowerInvariant();
            if (Pictures.ContainsKey(f))
                return true;
            if (MissingPictures.Contains(f))
                return false;

            // Load gets the original reference, so its folder part still guides the lookup.
            byte[] bytes = Load(file);
            if (bytes == null || bytes.Length == 0)
            {
                MissingPictures.Add(f);
                return false;
            }
            // Stored as a data URI, which is what the renderer assigns to each image's src.
            Pictures[f] = "data:" + Mime(f) + ";base64," + Convert.ToBase64String(bytes);
            return true;
        }

        /// <summary>
        /// Any extension not listed, including a missing one, is labelled PNG.
        /// </summary>
        static string Mime(string file) => Path.GetExtension(file).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".bmp" => "image/bmp",
            ".gif" => "image/gif",
            _ => "image/png",
        };
    }

    // ---- The renderer ----

    /// <summary>The gauge code, static. Values arrive as `setVfipV0(n)` etc (inputs map in that
    /// order); expression tokens are RPN with `{v:N}` variable tokens.</summary>
    const string RendererJs = @"(function(){
var M=window.__vfipModel;if(!M)return;
var S=window.HC_SETTINGS||{};var bezel=S.look!==1;
var cv=document.getElementById('vfipCanvas');var cx=cv.getContext('2d');
var GW=M.w,GH=M.h,BW=420,BH=330,SX=80,SY=22,SW=320,SH=240;
var LW=bezel?BW:GW,LH=bezel?BH:GH;
var dirty=true,hover=false,knobA={Left:0,Right:0},flash={},sDown=-1;
var KN=bezel?{Left:{x:120,y:296,r:26},Right:{x:360,y:296,r:26}}
            :{Left:{x:GW*0.12,y:GH*0.84,r:Math.min(GW,GH)*0.12},Right:{x:GW*0.88,y:GH*0.84,r:Math.min(GW,GH)*0.12}};
var IM={};
function img(n){if(!n)return null;var k=(''+n).toLowerCase();if(IM.hasOwnProperty(k))return IM[k];var src=M.img[k];
  if(!src){IM[k]=null;return null;}var i=new Image();i.onload=function(){dirty=true;};i.src=src;IM[k]=i;return i;}
for(var pk in M.img){if(M.img.hasOwnProperty(pk))img(pk);}
var V=[],T=[],seen=[];
function mkSet(i,d,m){return function(v){v=+v;if(!isFinite(v))return;if(d&&v===360)v=0;T[i]=v;if(!m||!seen[i]){V[i]=v;seen[i]=true;}dirty=true;};}
for(var vi=0;vi<M.vars.length;vi++){V[vi]=0;T[vi]=0;var vd=M.vars[vi];window[vd.s]=mkSet(vi,vd.d,vd.m);}
function prep(e){if(!e||e.c)return;var t=e.t,st=[],c={},m={};
  for(var i=0;i<t.length;i++){var x=t[i];if(x==='if{'||x==='els{')st.push(i);else if(x==='}'){var o=st.pop();if(o!==undefined){c[o]=i;m[i]=o;}}}
  e.c=c;e.m=m;}
var R=[];
function ev(e){if(!e||!e.t||!e.t.length)return 0;prep(e);var t=e.t,c=e.c,mt=e.m,s=[],i=0,n=t.length,a,b,x,k,o;
  function p(){var v=s.pop();return v===undefined?0:v;}
  while(i<n){x=t[i];
    if(typeof x==='number'){s.push(x);i++;continue;}
    if(typeof x==='object'){s.push(x.v>=0?V[x.v]:0);i++;continue;}
    switch(x){
    case '+':b=p();a=p();s.push(a+b);break;
    case '-':b=p();a=p();s.push(a-b);break;
    case '*':b=p();a=p();s.push(a*b);break;
    case '/':case 'div':b=p();a=p();s.push(b===0?0:a/b);break;
    case '%':b=p();a=p();s.push(b===0?0:a-b*Math.floor(a/b));break;
    case 'neg':s.push(-p());break;
    case 'abs':s.push(Math.abs(p()));break;
    case 'flr':case 'floor':s.push(Math.floor(p()));break;
    case 'ceil':s.push(Math.ceil(p()));break;
    case 'near':case 'rnd':s.push(Math.round(p()));break;
    case 'int':a=p();s.push(a<0?Math.ceil(a):Math.floor(a));break;
    case 'sqr':a=p();s.push(a*a);break;
    case 'sqrt':s.push(Math.sqrt(Math.max(0,p())));break;
    case 'pow':b=p();a=p();s.push(Math.pow(a,b));break;
    case 'exp':s.push(Math.exp(p()));break;
    case 'log':case 'ln':a=p();s.push(a>0?Math.log(a):0);break;
    case 'sin':s.push(Math.sin(p()));break;
    case 'cos':s.push(Math.cos(p()));break;
    case 'tan':s.push(Math.tan(p()));break;
    case 'asin':s.push(Math.asin(Math.max(-1,Math.min(1,p()))));break;
    case 'acos':s.push(Math.acos(Math.max(-1,Math.min(1,p()))));break;
    case 'atan':s.push(Math.atan(p()));break;
    case 'atg2':case 'atan2':b=p();a=p();s.push(Math.atan2(a,b));break;
    case 'min':b=p();a=p();s.push(Math.min(a,b));break;
    case 'max':b=p();a=p();s.push(Math.max(a,b));break;
    case 'pi':s.push(Math.PI);break;
    case 'dnor':case 'd360':a=p();s.push(((a%360)+360)%360);break;
    case 'rnor':a=p();s.push(((a%(2*Math.PI))+2*Math.PI)%(2*Math.PI));break;
    case 'rddg':s.push(p()*180/Math.PI);break;
    case 'dgrd':s.push(p()*Math.PI/180);break;
    case 'rng':b=p();a=p();k=p();s.push(k>=a&&k<=b?1:0);break;
    case '==':case 'eq':b=p();a=p();s.push(a==b?1:0);break;
    case '!=':case 'ne':b=p();a=p();s.push(a!=b?1:0);break;
    case '<':case 'lt':b=p();a=p();s.push(a<b?1:0);break;
    case '>':case 'gt':b=p();a=p();s.push(a>b?1:0);break;
    case '<=':case 'le':b=p();a=p();s.push(a<=b?1:0);break;
    case '>=':case 'ge':b=p();a=p();s.push(a>=b?1:0);break;
    case 'and':case '&&':b=p();a=p();s.push(a&&b?1:0);break;
    case 'or':case '||':b=p();a=p();s.push(a||b?1:0);break;
    case 'not':case '!':s.push(p()?0:1);break;
    case '&':b=p();a=p();s.push(a&b);break;
    case '|':b=p();a=p();s.push(a|b);break;
    case '^':b=p();a=p();s.push(a^b);break;
    case '~':s.push(~p());break;
    case 'd':a=p();s.push(a);s.push(a);break;
    case 'r':b=p();a=p();s.push(b);s.push(a);break;
    case 'p':p();break;
    case 'c':s.length=0;break;
    case 'quit':i=n;continue;
    case 'if{':a=p();if(!a){k=c[i];if(k===undefined){i=n;continue;}i=(t[k+1]==='els{')?k+2:k+1;continue;}break;
    case '}':o=mt[i];if(o!==undefined&&t[o]==='if{'&&t[i+1]==='els{'){k=c[i+1];i=(k===undefined)?n:k+1;continue;}break;
    case 'els{':break;
    default:
      if(/^sp\d+$/.test(x)){R[+x.substr(2)]=p();}
      else if(/^s\d+$/.test(x)){a=p();R[+x.substr(1)]=a;s.push(a);}
      else if(/^l\d+$/.test(x)){a=R[+x.substr(1)];s.push(a===undefined?0:a);}
      break;}
    i++;}
  var r=s.length?s[s.length-1]:0;return isFinite(r)?r:0;}
function cl(v,e){if(e.mn!==undefined&&v<e.mn)v=e.mn;if(e.mx!==undefined&&v>e.mx)v=e.mx;return v;}
function interp(tb,v){if(v<=tb[0][0])return tb[0][1];var l=tb.length-1;if(v>=tb[l][0])return tb[l][1];
  for(var i=1;i<=l;i++){if(v<=tb[i][0]){var a=tb[i-1],b=tb[i],f=b[0]===a[0]?0:(v-a[0])/(b[0]-a[0]);return a[1]+(b[1]-a[1])*f;}}return tb[l][1];}
function drawEl(el){var im=img(el.n);
  if(el.v){var dv=cl(ev(el.v),el.v);var di=img(el.dp+String(dv)+el.ds);if(di)im=di;}
  if(!im||!im.complete||!im.naturalWidth)return;
  var w=el.w||im.naturalWidth,h=el.h||im.naturalHeight;
  if(!el.r&&!el.s){cx.drawImage(im,el.px-el.ax,el.py-el.ay,w,h);return;}
  cx.save();cx.translate(el.px,el.py);
  if(el.r){var rv=cl(ev(el.r),el.r);cx.rotate(el.r.tb?(interp(el.r.tb,rv)-(el.r.o||0))*Math.PI/180:rv);}
  if(el.s){var sv=cl(ev(el.s),el.s);cx.translate(sv*(el.s.x||0),-sv*(el.s.y||0));}
  cx.drawImage(im,-el.ax,-el.ay,w,h);cx.restore();}
function rr(x,y,w,h,r){cx.beginPath();cx.moveTo(x+r,y);cx.lineTo(x+w-r,y);cx.arcTo(x+w,y,x+w,y+r,r);cx.lineTo(x+w,y+h-r);
  cx.arcTo(x+w,y+h,x+w-r,y+h,r);cx.lineTo(x+r,y+h);cx.arcTo(x,y+h,x,y+h-r,r);cx.lineTo(x,y+r);cx.arcTo(x,y,x+r,y,r);cx.closePath();}
function sBtn(i){return {x:22,y:SY+i*40+7,w:44,h:26};}
function drawBezel(){var g=cx.createLinearGradient(0,0,0,BH);g.addColorStop(0,'#33363c');g.addColorStop(1,'#141619');
  rr(1,1,BW-2,BH-2,18);cx.fillStyle=g;cx.fill();cx.lineWidth=2;cx.strokeStyle='#050506';cx.stroke();
  rr(SX-6,SY-6,SW+12,SH+12,6);cx.fillStyle='#050506';cx.fill();cx.strokeStyle='#4a4e55';cx.lineWidth=1;cx.stroke();
  cx.font='bold 11px Segoe UI,Arial,sans-serif';cx.textAlign='center';cx.textBaseline='middle';
  for(var i=0;i<6;i++){var b=sBtn(i);rr(b.x,b.y,b.w,b.h,5);cx.fillStyle=sDown===i?'#C04000':'#1c1e22';cx.fill();
    cx.strokeStyle='#55595f';cx.stroke();cx.fillStyle=sDown===i?'#fff':'#a3a9b0';cx.fillText('S'+(i+1),b.x+b.w/2,b.y+b.h/2+0.5);}}
function drawKnob(side){var k=KN[side],a=knobA[side]*Math.PI/180,r=k.r;
  if(!bezel){if(!hover)return;cx.globalAlpha=0.55;}
  cx.save();cx.translate(k.x,k.y);
  var g=cx.createRadialGradient(-r*0.3,-r*0.4,r*0.1,0,0,r);g.addColorStop(0,'#5b6068');g.addColorStop(1,'#1a1c20');
  cx.beginPath();cx.arc(0,0,r,0,Math.PI*2);cx.fillStyle=g;cx.fill();cx.lineWidth=2;cx.strokeStyle=flash[side]?'#C04000':'#08090a';cx.stroke();
  cx.rotate(a);cx.strokeStyle='#2b2e33';cx.lineWidth=1.5;
  for(var i=0;i<24;i++){var t=i*Math.PI/12;cx.beginPath();cx.moveTo(Math.cos(t)*(r-5),Math.sin(t)*(r-5));cx.lineTo(Math.cos(t)*(r-1),Math.sin(t)*(r-1));cx.stroke();}
  cx.strokeStyle='#e8e8e8';cx.lineWidth=3;cx.lineCap='round';cx.beginPath();cx.moveTo(0,-r*0.25);cx.lineTo(0,-r*0.78);cx.stroke();
  cx.restore();
  if(bezel){cx.fillStyle='#7d838b';cx.font='bold 12px Segoe UI,Arial,sans-serif';cx.textAlign='center';cx.textBaseline='middle';
    cx.fillText('↺',k.x-r-14,k.y);cx.fillText('↻',k.x+r+14,k.y);}
  cx.globalAlpha=1;}
var view={k:1,ox:0,oy:0};
function size(){var dpr=window.devicePixelRatio||1,w=cv.clientWidth||LW,h=cv.clientHeight||LH;
  var pw=Math.max(1,Math.round(w*dpr)),ph=Math.max(1,Math.round(h*dpr));
  if(cv.width!==pw||cv.height!==ph){cv.width=pw;cv.height=ph;dirty=true;}
  var k=Math.min(w/LW,h/LH);view.k=k;view.ox=(w-LW*k)/2;view.oy=(h-LH*k)/2;view.dpr=dpr;}
function draw(){size();var d=view.dpr;cx.setTransform(1,0,0,1,0,0);cx.clearRect(0,0,cv.width,cv.height);
  cx.setTransform(d*view.k,0,0,d*view.k,d*view.ox,d*view.oy);
  if(bezel)drawBezel();
  var sx=bezel?SX:0,sy=bezel?SY:0,sw=bezel?SW:GW,sh=bezel?SH:GH,f=Math.min(sw/GW,sh/GH);
  cx.save();cx.beginPath();cx.rect(sx,sy,sw,sh);cx.clip();cx.fillStyle='#000';cx.fillRect(sx,sy,sw,sh);
  cx.translate(sx+(sw-GW*f)/2,sy+(sh-GH*f)/2);cx.scale(f,f);
  for(var i=0;i<M.els.length;i++){try{drawEl(M.els[i]);}catch(er){}}
  cx.restore();
  drawKnob('Left');drawKnob('Right');}
var lastT=0;
function frame(t){requestAnimationFrame(frame);var dt=lastT?Math.min(0.25,(t-lastT)/1000):0.016;lastT=t;
  for(var i=0;i<M.vars.length;i++){if(V[i]===T[i])continue;var d=T[i]-V[i];
    if(M.vars[i].d)d=((d%360)+540)%360-180;
    if(Math.abs(d)<0.0005){V[i]=T[i];}else{V[i]+=d*(1-Math.exp(-dt/0.08));}dirty=true;}
  var w=cv.clientWidth,h=cv.clientHeight;if(w!==view.cw||h!==view.ch){view.cw=w;view.ch=h;dirty=true;}
  if(dirty){dirty=false;draw();}}
function send(c){try{if(typeof writeValue==='function')writeValue('vfip'+c,1);}catch(e){}}
function turn(side,cw){send(side+(cw?'CW':'CCW'));knobA[side]+=cw?15:-15;flash[side]=1;dirty=true;
  setTimeout(function(){flash[side]=0;dirty=true;},120);}
function pt(e){var b=cv.getBoundingClientRect();return {x:(e.clientX-b.left-view.ox)/view.k,y:(e.clientY-b.top-view.oy)/view.k};}
function hit(p){for(var s in KN){var k=KN[s],dx=p.x-k.x,dy=p.y-k.y,rr2=bezel?k.r+14:k.r*1.6;if(dx*dx+dy*dy<=rr2*rr2)return {knob:s};}
  if(bezel)for(var i=0;i<6;i++){var b=sBtn(i);if(p.x>=b.x-4&&p.x<=b.x+b.w+4&&p.y>=b.y-6&&p.y<=b.y+b.h+6)return {s:i};}return null;}
var act=null;
function stop(){if(!act)return;if(act.tm)clearTimeout(act.tm);if(act.iv)clearInterval(act.iv);}
cv.addEventListener('pointerdown',function(e){var p=pt(e),h=hit(p);if(!h)return;e.preventDefault();stop();
  try{cv.setPointerCapture(e.pointerId);}catch(x){}
  if(h.s!==undefined){sDown=h.s;dirty=true;send('S'+(h.s+1));act={s:h.s};return;}
  var k=KN[h.knob],cw=p.x>=k.x;act={knob:h.knob,cw:cw,x:p.x,y:p.y,a:Math.atan2(p.y-k.y,p.x-k.x),acc:0,drag:false,rep:false};
  var a0=act,rc=M.rep[h.knob+(cw?'CW':'CCW')]!==false;
  if(rc)a0.tm=setTimeout(function(){if(act!==a0||a0.drag)return;a0.rep=true;turn(a0.knob,a0.cw);
    a0.iv=setInterval(function(){if(act===a0&&!a0.drag)turn(a0.knob,a0.cw);},110);},420);});
cv.addEventListener('pointermove',function(e){var p=pt(e);
  if(!act||!act.knob){var hv=!!hit(p)||!bezel;if(hv!==hover){hover=hv;if(!bezel)dirty=true;}return;}
  var k=KN[act.knob];
  if(!act.drag){var dx=p.x-act.x,dy=p.y-act.y;if(dx*dx+dy*dy<36||act.rep)return;act.drag=true;if(act.tm)clearTimeout(act.tm);}
  var a=Math.atan2(p.y-k.y,p.x-k.x),d=a-act.a;if(d>Math.PI)d-=2*Math.PI;if(d<-Math.PI)d+=2*Math.PI;act.a=a;act.acc+=d*180/Math.PI;
  while(act.acc>=20){act.acc-=20;turn(act.knob,true);}while(act.acc<=-20){act.acc+=20;turn(act.knob,false);}});
function up(){if(!act)return;stop();if(act.knob&&!act.drag&&!act.rep)turn(act.knob,act.cw);if(act.s!==undefined){sDown=-1;dirty=true;}act=null;}
cv.addEventListener('pointerup',up);cv.addEventListener('pointercancel',function(){stop();if(act&&act.s!==undefined){sDown=-1;dirty=true;}act=null;});
cv.addEventListener('pointerleave',function(){if(!bezel&&hover){hover=false;dirty=true;}});
cv.addEventListener('pointerenter',function(){if(!bezel){hover=true;dirty=true;}});
cv.addEventListener('wheel',function(e){var h=hit(pt(e));if(!h||!h.knob)return;e.preventDefault();turn(h.knob,e.deltaY<0);},{passive:false});
requestAnimationFrame(frame);
})();";
}

/// <summary>Result of a widget import.</summary>
public sealed class VfipImportResult
{
    /// <summary>Number of existing widgets that were updated in place.</summary>
    public int Updated { get; set; }

    /// <summary>(gauge id, name) for each gauge that was imported or updated.</summary>
    public System.Collections.Generic.List<(string Id, string Name)> Imported { get; } = new();

    /// <summary>Display names that blocked the import.</summary>
    public System.Collections.Generic.List<string> Failed { get; } = new();
}
