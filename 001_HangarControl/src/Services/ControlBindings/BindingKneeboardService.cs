using System.IO;
using System.Text.RegularExpressions;
using SkiaSharp;
using HangarControl.Diagnostics.Interfaces;

namespace HangarControl.Services.ControlBindings;

/// <summary>
/// Builds kneeboard pages from saved bindings: one cheat-sheet per device, and one per layer
/// when a device uses more than one. Pages are rendered from the same rows the Bindings grid shows.
/// </summary>
/// <remarks>
/// Pages sent to DCS go to:
/// <code>
///   &lt;DCS Saved Games folder&gt;\Kneeboard\&lt;aircraft folder&gt;\*.png   when an aircraft folder is given
///   &lt;DCS Saved Games folder&gt;\Kneeboard\*.png                     otherwise
/// </code>
/// </remarks>
public static class BindingKneeboardService
{
    private const string MODULE_ID = "BindingKneeboard";

    /// <summary>Rendered page size in pixels.</summary>
    public const int PageWidth = 1200;
    public const int PageHeight = 1600;

    // Universal (aircraft-independent) DCS command/axis tables for naming universal or
    // unrecognised controls. Loaded once, on first use, and kept for the process's life.
    private static List<HangarControl.Services.DCS.AircraftLibrary.DcsCommand> _universalCommands;
    private static List<HangarControl.Services.DCS.AircraftLibrary.DcsAxis> _universalAxes;

    // Page layout constants, in rendered pixels.
    private const float Margin = 56f;
    private const float BodyTop = 200f;
    /// <summary>
    /// 1600 - 96 = 1504 px; the footer rule and text are placed relative to this.
    /// </summary>
    private const float BodyBottom = PageHeight - 96f;
    private const float LeftX = Margin + 14f;     // controller control name
    private const float LeftW = 350f;             // ...and how wide it wraps
    /// <summary>
    /// The left column spans 70 to 420 px, clear of the right column starting at 444.
    /// </summary>
    private const float RightX = 444f;            // binding + action column
    private const float RightW = 686f;
    private const float TagW = 150f;              // press type badge width
    private const float RowPad = 12f;             // space above and below a row's text
    private const int MaxActionLines = 3;         // wrap a long action before ellipsizing

    /// <summary>The distinct devices bound in a set of rows, A to Z.</summary>
    public static List<string> DeviceNames(IEnumerable<BindingListService.BindingRow> rows)
        => rows.Where(IsControlRow).Select(r => r.DeviceName).Distinct(StringComparer.OrdinalIgnoreCase)
               .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Rows that are an actual control an action is bound to (not an LED or Display output).</summary>
    private static bool IsControlRow(BindingListService.BindingRow r)
        => !(r.Control ?? "").StartsWith("LED:", StringComparison.OrdinalIgnoreCase)
           && !(r.Control ?? "").StartsWith("Display:", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Turns bindings into sheets: one per device, and one per layer when the device actually has
    /// more than one layer in use.
    /// </summary>
    public static List<Sheet> BuildSheets(IList<BindingListService.BindingRow> rows, Options o)
    {
        var sheets = new List<Sheet>();

        // Each row keeps its original position i, which later orders layers and unsorted controls
        // by first appearance and fixes the line order inside an entry.
        var kept = rows.Select((r, i) => (r, i))
                       .Where(x => IsControlRow(x.r))
                       .Where(x => o.Devices == null || o.Devices.Contains(x.r.DeviceName))
                       .Where(x => o.IncludeAxes || (x.r.AxisEvent == null && !(x.r.ControlBase ?? "").StartsWith("Axis ", StringComparison.Ordinal)))
                       .ToList();

        foreach (var dev in kept.GroupBy(x => x.r.DeviceName, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        foreach (var lay in dev.GroupBy(x => x.r.Layer ?? "Default", StringComparer.OrdinalIgnoreCase)
                               .OrderBy(g => !string.Equals(g.Key, "Default", StringComparison.OrdinalIgnoreCase) ? 1 : 0)   // Default first
                               .ThenBy(g => g.Min(x => x.i)))
        {
            // Devices group case-insensitively, so the title uses the spelling of the group's
            // first row.
            var sheet = new Sheet { Device = dev.First().r.DeviceName, Layer = lay.Key };
            // Rows sharing a sort index and base control become one entry; rows with a negative
            // SortIndex go after the sorted ones, in first-seen order.
            foreach (var grp in lay.GroupBy(x => (Index: x.r.SortIndex, Control: string.IsNullOrEmpty(x.r.ControlBase) ? x.r.Control : x.r.ControlBase))
                                   .OrderBy(g => g.Key.Index < 0 ? 1 : 0)
                                   .ThenBy(g => g.Key.Index < 0 ? g.Min(x => x.i) : g.Key.Index))
            {
                var members = grp.OrderBy(x => x.i).Select(x => x.r).ToList();
                var entry = new Entry
                {
                    Control = ShortLabel(grp.Key.Control),
                    Name = members.Select(x => x.UserName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)),
                };
                // Only a lone row with an empty or "Short" press type goes untagged; once tagged,
                // every line in the entry gets a badge column, so the action text lines up.
                entry.Tagged = !(members.Count == 1 && (members[0].PressType is "" or "Short"));
                foreach (var r in members)
                {
                    var text = ActionText(r, o.DcsAircraft);
                    if (string.IsNullOrWhiteSpace(text)) continue;
                    entry.Lines.Add(new Line { Tag = entry.Tagged ? PressTag(r.PressType) : "", Text = text });
                }
                // Entries with no printable action, and then sheets with no entries, are left out
                // rather than printed blank.
                if (entry.Lines.Count > 0) sheet.Entries.Add(entry);
            }
            if (sheet.Entries.Count > 0) sheets.Add(sheet);
        }
        return sheets;
    }

    /// <summary>Tag shown against a binding's press type.</summary>
    private static string PressTag(string press)
    {
        var p = press ?? "";
        var paren = p.IndexOf(" (", StringComparison.Ordinal);
        // Only a " (" after the first character splits off the detail, so "Long (Step Cycle)"
        // gives kind "Long" and the tag "Long cycle".
        var kind = paren > 0 ? p[..paren] : p;
        var tag = kind switch
        {
            "" or "Short" or "Legacy" => "Press",
            "Double Tap" => "Double",
            var k => k
        };
        // The cycle suffix is checked against the whole press type, including the part in
        // brackets.
        return p.Contains("Step Cycle", StringComparison.Ordinal) ? tag + " cycle" : tag;
    }

    // ---- Naming -------------------------------------------------------------

    private static readonly Regex AxisLabel = new(@"^Axis (\d+) \((.+)\)$", RegexOptions.Compiled);
    private static readonly Regex PovLabel  = new(@"^POV(\d+) (.)$", RegexOptions.Compiled);
    private static readonly Regex DevCode   = new(@"\s*\(Dev \d+, Code \d+\)$", RegexOptions.Compiled);
    private static readonly Regex PlainEvent = new(@"^[A-Z0-9_]+$", RegexOptions.Compiled);

    /// <summary>Short control tag for its own column ("POV1 ↑" becomes "Hat 1 Up").</summary>
    public static string ShortLabel(string label)
    {
        label = (label ?? "").Trim();
        var m = PovLabel.Match(label);
        if (m.Success)
        {
            // An arrow not in this table is printed as it came.
            string dir = m.Groups[2].Value switch
            {
                "↑" => "Up", "↗" => "Up Right", "→" => "Right", "↘" => "Down Right",
                "↓" => "Down", "↙" => "Down Left", "←" => "Left", "↖" => "Up Left",
                var d => d
            };
            return $"Hat {m.Groups[1].Value} {dir}";
        }
        m = AxisLabel.Match(label);
        // "Axis 3 (X Rotation)" becomes "Axis X Rotation"; a name already starting with "Axis" or
        // "Slider" is kept as it is, so no doubled "Axis".
        if (m.Success) { var nm = m.Groups[2].Value; return nm.StartsWith("Axis", StringComparison.Ordinal) || nm.StartsWith("Slider", StringComparison.Ordinal) ? nm : $"Axis {nm}"; }
        return Clean(label);
    }

    /// <summary>
    /// The action a binding's row reads as, in words: the row's own user description if it has
    /// one, otherwise its bound actions' plain wording, then its axis event's DCS name or raw
    /// event reading, and the row's raw action text as a last resort.
    /// </summary>
    public static string ActionText(BindingListService.BindingRow r, string dcsAircraft)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(r.UserDescription)) return Clean(r.UserDescription.Trim());
            if (r.Specs is { Count: > 0 })
                return string.Join(r.SpecJoiner, r.Specs.Select(s => SpecText(s, dcsAircraft)).Where(t => t.Length > 0));
            // Reached only when there are no specs and no user description.
            if (!string.IsNullOrWhiteSpace(r.AxisEvent)) return DcsName(r.AxisEvent, dcsAircraft) ?? EventText(r.AxisEvent);
        }
        catch (Exception ex)
        {
            App.Logger?.LogVerbose(MODULE_ID, "BKB-W001", $"Plain name for '{r.Action}' not worked out: {ex.Message}");
        }
        // Also the fallback when working out a name throws, so a lookup failure never stops a
        // sheet from being built.
        return Clean(r.Action ?? "");
    }

    /// <summary>One bound action's own plain wording: its optional name, its DCS command table
    /// wording, or its old raw event reading as a last resort; plus "(+N more)" for a chain.</summary>
    private static string SpecText(ButtonBindingStore.ActionSpec s, string dcsAircraft)
    {
        var text = s.Kind switch
        {
            // A SimConnect event with a SimData value (and no source variable) shows that value,
            // so rows sending the same event with different values read differently.
            ButtonBindingStore.ActionKind.SimConnect
                => !string.IsNullOrWhiteSpace(s.DisplayName)
                    ? StripDevCode(s.DisplayName)
                    : EventText(s.SimEvent ?? "") + (s.SimData is { } d && string.IsNullOrWhiteSpace(s.SimDataSourceVar) ? $" ({d})" : ""),
            ButtonBindingStore.ActionKind.DcsCommand
                => !string.IsNullOrWhiteSpace(s.DisplayName)
                    ? StripDevCode(s.DisplayName)
                    : DcsName(s.SimEvent ?? "", dcsAircraft) ?? EventText(s.SimEvent ?? ""),
            _ => null
        };
        // Kinds other than SimConnect and DcsCommand use the spec's own display text.
        if (text == null) return Clean(s.ToDisplay());
        // Null entries and entries of kind None are not counted, so "Gear Up" with two real
        // chained actions reads "Gear Up (+2 more)".
        int chained = (s.ChainedActions?.Count(a => a != null && a.Kind != ButtonBindingStore.ActionKind.None)) ?? 0;
        return chained > 0 ? $"{text} (+{chained} more)" : text;
    }

    /// <summary>Drops a trailing "(Dev 4, Code 23)" from an action's display name and tidies
    /// the result like any other printed text.</summary>
    private static string StripDevCode(string s) => Clean(DevCode.Replace(s.Trim(), ""));

    /// <summary>A bare, spaced-out reading of a control id ("UFC_1" becomes "UFC 1").</summary>
    private static string EventText(string ev)
    {
        ev = (ev ?? "").Trim();
        if (ev.StartsWith("K:", StringComparison.OrdinalIgnoreCase)) ev = ev[2..];
        // Underscores become spaces only for all-caps ids: "K:GEAR_TOGGLE" reads "GEAR TOGGLE",
        // while a mixed-case id keeps its underscores.
        if (PlainEvent.IsMatch(ev)) ev = ev.Replace('_', ' ');
        return Clean(ev);
    }

    /// <summary>An action id (SimConnect event, DCS device command or DCS axis) run through the
    /// DCS Aircraft Library's tables, both the chosen aircraft's and the universal ones;
    /// <c>null</c> when nothing in them matches, which then falls back to <see cref="EventText"/>.</summary>
    private static string DcsName(string id, string aircraft)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        // Look the id up both as given and with a "DCS_AXIS:" or "MPOS:" prefix stripped.
        var stripped = id;
        foreach (var prefix in new[] { "DCS_AXIS:", "MPOS:" })
            if (stripped.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) stripped = stripped[prefix.Length..];
        try
        {
            if (!string.IsNullOrWhiteSpace(aircraft))
            {
                var lib = Services.DCS.AircraftLibrary.AircraftLibraryService.Instance;
                // Commands are tried by the id as given, then by the stripped id; the aircraft's
                // axes below are tried only by the stripped id.
                var cmd = lib.GetCommand(aircraft, id) ?? (stripped != id ? lib.GetCommand(aircraft, stripped) : null);
                if (cmd is not null && !string.IsNullOrWhiteSpace(cmd.DisplayName)) return Clean(cmd.DisplayName);
                var ax = lib.GetAxis(aircraft, stripped);
                if (ax is not null && !string.IsNullOrWhiteSpace(ax.DisplayName)) return Clean(ax.DisplayName);
            }
            // The universal tables are consulted even when no aircraft is chosen, after the
            // aircraft's own tables when one is.
            _universalCommands ??= Services.DCS.AircraftLibrary.AircraftLibraryService.GetUniversalCommands();
            _universalAxes ??= Services.DCS.AircraftLibrary.AircraftLibraryService.GetUniversalAxes();
            var uc = _universalCommands.FirstOrDefault(c => c.Id.Equals(id, StringComparison.OrdinalIgnoreCase) || c.Id.Equals(stripped, StringComparison.OrdinalIgnoreCase));
            if (uc is not null && !string.IsNullOrWhiteSpace(uc.DisplayName)) return Clean(uc.DisplayName);
            var ua = _universalAxes.FirstOrDefault(a => a.Id.Equals(id, StringComparison.OrdinalIgnoreCase) || a.Id.Equals(stripped, StringComparison.OrdinalIgnoreCase));
            if (ua is not null && !string.IsNullOrWhiteSpace(ua.DisplayName)) return Clean(ua.DisplayName);
        }
        catch (Exception ex)
        {
            App.Logger?.LogVerbose(MODULE_ID, "BKB-W002", $"DCS library lookup for '{id}' failed: {ex.Message}");
        }
        // Null here tells callers to fall back to EventText.
        return null;
    }

    /// <summary>Near-ASCII so the text renders with the font's own glyphs.</summary>
    private static string Clean(string s) => (s ?? "")
        .Replace("→", ">").Replace("←", "<").Replace("↑", "Up").Replace("↓", "Down")
        .Replace("↗", "Up Right").Replace("↘", "Down Right").Replace("↙", "Down Left").Replace("↖", "Up Left")
        .Replace("\r", " ").Replace("\n", " ").Replace("\t", " ");

    // ---- Wrapping -----------------------------------------------------------

    private static float LineH(SKPaint p) => p.TextSize * 1.28f;

    /// <summary>Greedy word-wrap to <paramref name="width"/> px, at most <paramref name="maxLines"/>
    /// lines; anything left over rides on the last line with an ellipsis.</summary>
    private static List<string> Wrap(string text, SKPaint p, float width, int maxLines)
    {
        var lines = new List<string>();
        var words = (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var cur = "";
        int i = 0;
        while (i < words.Length)
        {
            var test = cur.Length == 0 ? words[i] : cur + " " + words[i];
            if (p.MeasureText(test) <= width) { cur = test; i++; continue; }
            if (cur.Length == 0)
            {   // a single word wider than the column: break it on a character
                int fit = (int)p.BreakText(words[i], width);
                // BreakText can return 0 when not even one character fits; forcing at least one
                // character makes every pass consume input, so the loop cannot spin forever.
                if (fit < 1) fit = 1;
                cur = words[i][..fit];
                words[i] = words[i][fit..];
            }
            lines.Add(cur);
            cur = "";
            if (lines.Count == maxLines) break;
        }
        // cur is non-empty here only when the words ran out before the line limit.
        if (cur.Length > 0 && lines.Count < maxLines) lines.Add(cur);
        else if (i < words.Length && lines.Count > 0)           // ran out of lines: overflow goes on the last one
            lines[^1] = Ellipsize(lines[^1] + " " + string.Join(" ", words.Skip(i)), p, width);
        return lines;
    }

    private static string Ellipsize(string s, SKPaint p, float width)
    {
        if (p.MeasureText(s) <= width) return s;
        while (s.Length > 1 && p.MeasureText(s + "…") > width) s = s[..^1];
        return s.TrimEnd() + "…";
    }

    /// <summary>Height one entry's block needs: whichever column is longer, plus breathing room.</summary>
    private static Measured Measure(Entry e, Ink ink)
    {
        var m = new Measured
        {
            Control = Ellipsize(e.Control, ink.Ctrl, LeftW),
            Name = string.IsNullOrWhiteSpace(e.Name) ? [] : Wrap(Clean(e.Name), ink.Name, LeftW, 2)
        };
        // A tagged entry gives up the badge column: 686 - 150 = 536 px for the action text.
        var w = e.Tagged ? RightW - TagW : RightW;
        foreach (var l in e.Lines) m.Lines.Add((l.Tag, Wrap(l.Text, ink.Action, w, MaxActionLines)));
        // Example: one control line and no name gives 31 × 1.28 = 39.68 px; one action line gives
        // 30 × 1.28 = 38.4 px, so the row is 39.68 + 2 × 12 = 63.68 px tall.
        float left = LineH(ink.Ctrl) + m.Name.Count * LineH(ink.Name);
        // The 6 px gap between consecutive actions must match the ry += 6f step in Draw, or the
        // stripe height and the drawn text drift apart.
        float right = m.Lines.Sum(l => Math.Max(1, l.lines.Count) * LineH(ink.Action)) + Math.Max(0, m.Lines.Count - 1) * 6f;
        m.Height = Math.Max(left, right) + 2 * RowPad;
        return m;
    }

    /// <summary>Breaks sheets into pages, never mid-entry, and numbers the parts.</summary>
    public static List<Page> Paginate(List<Sheet> sheets, Options o)
    {
        var pages = new List<Page>();
        using var ink = new Ink(o.Dark);
        foreach (var sheet in sheets)
        {
            int first = pages.Count, start = 0;
            float y = BodyTop;
            for (int i = 0; i < sheet.Entries.Count; i++)
            {
                float h = Measure(sheet.Entries[i], ink).Height;
                // The i > start test lets an entry taller than the whole body (1504 - 200 = 1304
                // px) sit alone on its own page instead of producing an empty page before it.
                if (y + h > BodyBottom && i > start) { pages.Add(new Page { Sheet = sheet, First = start, Count = i - start }); start = i; y = BodyTop; }
                y += h;
            }
            if (start < sheet.Entries.Count) pages.Add(new Page { Sheet = sheet, First = start, Count = sheet.Entries.Count - start });
            var total = pages.Count - first;
            // Part and Parts count pages within one sheet; the footer's page numbers count the
            // whole run.
            for (int p = first; p < pages.Count; p++) { pages[p].Part = p - first + 1; pages[p].Parts = total; }
        }
        return pages;
    }

    // ---- Drawing ------------------------------------------------------------

    private static void Draw(SKCanvas c, Page page, int number, int total, Options o)
    {
        using var ink = new Ink(o.Dark);
        c.Clear(ink.Bg);

        // Header: device name, then layer / profile / aircraft / part.
        string head = Ellipsize(Clean(page.Sheet.Device), ink.Title, PageWidth - 2 * Margin);
        c.DrawText(head, Margin, 106f, ink.Title);
        var subs = new List<string>();
        if (!string.Equals(page.Sheet.Layer, "Default", StringComparison.OrdinalIgnoreCase)) subs.Add("Layer: " + page.Sheet.Layer);
        if (!string.IsNullOrWhiteSpace(o.ProfileName)) subs.Add("Profile: " + o.ProfileName);
        if (!string.IsNullOrWhiteSpace(o.DcsAircraftName)) subs.Add(o.DcsAircraftName);
        if (page.Parts > 1) subs.Add($"part {page.Part} of {page.Parts}");
        c.DrawText(Ellipsize(Clean(string.Join("   ·   ", subs)), ink.Sub, PageWidth - 2 * Margin), Margin, 152f, ink.Sub);
        ink.Fill.Color = ink.Accent;
        c.DrawRect(Margin, 174f, PageWidth - 2 * Margin, 4f, ink.Fill);

        float y = BodyTop;
        for (int k = 0; k < page.Count; k++)
        {
            var e = page.Sheet.Entries[page.First + k];
            var m = Measure(e, ink);
            // Every second row gets a stripe, restarting on each page.
            if (k % 2 == 1) { ink.Fill.Color = ink.Stripe; c.DrawRect(Margin, y, PageWidth - 2 * Margin, m.Height, ink.Fill); }

            // Left: physical control, then what it is called on the device (the name wraps to two lines).
            float lx = y + RowPad + ink.Ctrl.TextSize;
            c.DrawText(m.Control, LeftX, lx, ink.Ctrl);
            // Moves from the control's baseline to the first name line's baseline, keeping the
            // control's full line height.
            lx += LineH(ink.Ctrl) - ink.Ctrl.TextSize + ink.Name.TextSize;
            foreach (var line in m.Name) { c.DrawText(line, LeftX, lx, ink.Name); lx += LineH(ink.Name); }

            // Right: optional press tag badge, then action.
            float rx = RightX, ry = y + RowPad + ink.Action.TextSize;
            foreach (var (tag, lines) in m.Lines)
            {
                float tx = rx;
                if (e.Tagged)
                {
                    var badgeText = Ellipsize(tag.ToUpperInvariant(), ink.Tag, TagW - 12f);
                    // The badge is drawn 2 px above the action's baseline to sit visually level
                    // with its smaller text.
                    c.DrawText(badgeText, rx, ry - 2f, ink.Tag);
                    tx = rx + TagW;
                }
                foreach (var line in lines) { c.DrawText(line, tx, ry, ink.Action); ry += LineH(ink.Action); }
                ry += 6f;
            }
            y += m.Height;
        }

        // Footer.
        ink.Fill.Color = ink.Rule;
        c.DrawRect(Margin, BodyBottom + 18f, PageWidth - 2 * Margin, 2f, ink.Fill);
        c.DrawText("HangarControl", Margin, BodyBottom + 54f, ink.Foot);
        var right = $"Page {number} of {total}";
        c.DrawText(right, PageWidth - Margin - ink.Foot.MeasureText(right), BodyBottom + 54f, ink.Foot);
    }

    /// <summary>One page as a PNG.</summary>
    public static byte[] RenderPng(Page page, int number, int total, Options o)
    {
        using var surface = SKSurface.Create(new SKImageInfo(PageWidth, PageHeight, SKColorType.Rgba8888, SKAlphaType.Premul));
        Draw(surface.Canvas, page, number, total, o);
        // Flushes pending drawing before the snapshot is taken.
        surface.Canvas.Flush();
        using var img = surface.Snapshot();
        using var data = img.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>All pages in one PDF.</summary>
    public static byte[] RenderPdf(List<Page> pages, Options o)
    {
        using var ms = new MemoryStream();
        using (var wstream = new SKManagedWStream(ms))
        using (var doc = SKDocument.CreatePdf(wstream))
        {
            for (int i = 0; i < pages.Count; i++)
            {
                // PDF points are half the pixel size: a 600×800 point page.
                var size = new SKSize(PageWidth * 0.5f, PageHeight * 0.5f)     // PDF points: half the pixel size
                    ;
                var canvas = doc.BeginPage(size.Width, size.Height);
                // Draw works in pixel coordinates; scaling by half maps the 1200×1600 layout onto
                // the 600×800 point PDF page.
                canvas.Scale(0.5f);
                Draw(canvas, pages[i], i + 1, pages.Count, o);
                doc.EndPage();
            }
            // The document is closed, and the using block disposes the wrapping stream, before the
            // MemoryStream is read, so the PDF is complete when ToArray runs.
            doc.Close();
        }
        return ms.ToArray();
    }

    // ---- Files and DCS ------------------------------------------------------

    /// <summary>Makes a profile name safe to use as a file or folder name, keeping spaces and case.</summary>
    public static string SafeName(string name, int max = 50)
    {
        foreach (var bad in Path.GetInvalidFileNameChars()) name = name.Replace(bad, '_');
        // Leading and trailing dots are trimmed along with spaces, since Windows strips trailing
        // dots from names.
        name = name.Trim().Trim('.');
        // A name that is empty after cleaning falls back to "Profile".
        if (name.Length == 0) name = "Profile";
        return name.Length <= max ? name : name[..max].Trim();
    }

    private static string FilePrefix(string profile) => "HC - " + SafeName(profile, 40) + " - ";

    private static void ClearOld(string dir, string prefix)
    {
        try
        {
            if (!Directory.Exists(dir)) return;
            foreach (var f in Directory.GetFiles(dir, prefix + "*.png"))
                try { File.Delete(f); } catch { /* a page still open in DCS */ }
        }
        catch { }
    }

    /// <summary>
    /// Writes every page as a PNG plus one PDF of the lot into <paramref name="folder"/>.
    /// Replaces only this profile's own pages there, so a folder shared with other kneeboards survives.
    /// </summary>
    public static List<string> SaveToFolder(string folder, List<Page> pages, Options o)
    {
        Directory.CreateDirectory(folder);
        var prefix = FilePrefix(o.ProfileName);
        // Old pages are removed before writing, so a run with fewer pages than last time leaves no
        // stale ones.
        ClearOld(folder, prefix);

        var written = new List<string>();
        for (int i = 0; i < pages.Count; i++)
        {
            var page = pages[i];
            var stem = page.Sheet.Device + (string.Equals(page.Sheet.Layer, "Default", StringComparison.OrdinalIgnoreCase) ? "" : " - " + page.Sheet.Layer)
                       + (page.Parts > 1 ? $" ({page.Part})" : "");
            // The two-digit index keeps files in page order when sorted by name.
            var file = Path.Combine(folder, $"{prefix}{i + 1:00} - {SafeName(stem, 60)}.png");
            File.WriteAllBytes(file, RenderPng(page, i + 1, pages.Count, o));
            written.Add(file);
        }
        var pdf = Path.Combine(folder, prefix + "Bindings.pdf");
        File.WriteAllBytes(pdf, RenderPdf(pages, o));
        written.Add(pdf);
        App.Logger?.LogInfo(MODULE_ID, "BKB-001", $"Kneeboard pages for '{o.ProfileName}' saved to {folder} ({pages.Count} pages)");
        return written;
    }

    /// <summary>The DCS Saved Games folder(s) HangarControl knows about, the configured one first.</summary>
    public static List<string> DcsSavedGamesFolders()
    {
        var found = new List<string>();
        void Add(string p)
        {
            if (string.IsNullOrWhiteSpace(p)) return;
            try
            {
                var fullPath = Path.GetFullPath(p.Trim());
                // Full paths are compared case-insensitively so the same folder is not listed
                // twice.
                if (Directory.Exists(fullPath) && !found.Contains(fullPath, StringComparer.OrdinalIgnoreCase)) found.Add(fullPath);
            }
            catch { }
        }
        try { Add(new SettingsStore().LoadSimPaths().DcsSavedGamesPath); } catch { }
        // Auto-detection is tried only when the configured path is missing or does not exist.
        if (found.Count == 0)
            try { Add(Services.DCS.DcsPluginDeploymentService.AutoDetectSavedGamesPath()); } catch { }
        // Also the release and open beta sibling folders, where installed.
        foreach (var p in found.ToList())
            try
            {
                var root = Path.GetDirectoryName(p);
                if (root is null) continue;
                foreach (var variant in new[] { "DCS", "DCS.openbeta" })
                {
                    var dir = Path.Combine(root, variant);
                    // A sibling counts only when it has a Config folder, a sign that the simulator
                    // has used it.
                    if (Directory.Exists(Path.Combine(dir, "Config"))) Add(dir);
                }
            }
            catch { }
        return found;
    }

    /// <summary>
    /// Writes the pages as PNGs into every known DCS Saved Games <c>Kneeboard</c> folder. When
    /// <paramref name="aircraftFolder"/> is a valid folder name the pages go there, else straight into Kneeboard.
    /// Failures are logged and returned, never thrown, so the picker can report them.
    /// </summary>
    public static (List<string> written, string error) SendToDcs(List<Page> pages, Options o, string aircraftFolder)
    {
        var saved = DcsSavedGamesFolders();
        if (saved.Count == 0)
            return ([], "No DCS Saved Games folder was found. Set it in Settings (DCS World) first.");

        // A folder name that fails the pattern sends pages straight into Kneeboard, with no error.
        var folder = !string.IsNullOrWhiteSpace(aircraftFolder) && AircraftFolder.IsMatch(aircraftFolder) ? aircraftFolder.Trim() : "";
        var prefix = FilePrefix(o.ProfileName);
        var pngs = new List<byte[]>();
        // Pages are rendered once and the same bytes go to every Saved Games folder.
        for (int i = 0; i < pages.Count; i++) pngs.Add(RenderPng(pages[i], i + 1, pages.Count, o));

        var written = new List<string>();
        string error = null;
        foreach (var root in saved)
            try
            {
                var kneeboard = Path.Combine(root, "Kneeboard");
                var dir = folder.Length > 0 ? Path.Combine(kneeboard, folder) : kneeboard;
                Directory.CreateDirectory(dir);
                // The Kneeboard root is cleared every time so pages from an earlier send without
                // an aircraft folder do not linger beside the new ones.
                ClearOld(kneeboard, prefix);                 // root, in case folder changed since
                if (dir != kneeboard) ClearOld(dir, prefix);
                for (int i = 0; i < pngs.Count; i++)
                    File.WriteAllBytes(Path.Combine(dir, $"{prefix}{i + 1:00}.png"), pngs[i]);
                written.Add(dir);
            }
            catch (Exception ex) { error = "Not written to " + root + ": " + ex.Message; App.Logger?.LogWarning(MODULE_ID, "BKB-W010", $"Kneeboard pages not written to DCS: {error}"); }

        if (written.Count > 0)
            App.Logger?.LogInfo(MODULE_ID, "BKB-010", $"Kneeboard pages for '{o.ProfileName}' sent to DCS ({(folder.Length > 0 ? folder : "every aircraft")}): {string.Join(", ", written)}");
        return (written, written.Count == 0 ? error : null);
    }

    /// <summary>Where TacPad reads its documents: <c>Documents\TacPad\Documents</c>.</summary>
    public static string TacPadDocumentsFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "TacPad", "Documents");

    /// <summary>True when TacPad's own folder is there.</summary>
    public static bool TacPadPresent()
    {
        try
        {
            // Either the Documents folder or the roaming AppData folder counts as TacPad being
            // installed.
            return Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "TacPad"))
                || Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TacPad"));
        }
        catch { return false; }
    }

    /// <summary>
    /// Writes the pages as one PDF into a HangarControl folder under TacPad's documents folder
    /// and returns the file written.
    /// </summary>
    public static string SendToTacPad(List<Page> pages, Options o)
    {
        var folder = Path.Combine(TacPadDocumentsFolder, "HangarControl");
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, SafeName(o.ProfileName, 60) + " bindings.pdf");
        // Write to a temp file and swap it in, so TacPad reading it at that moment never
        // sees a half-written PDF.
        var tmp = file + ".tmp";
        File.WriteAllBytes(tmp, RenderPdf(pages, o));
        // Move with overwrite replaces any earlier PDF for this profile in one step.
        File.Move(tmp, file, overwrite: true);
        App.Logger?.LogInfo(MODULE_ID, "BKB-020", $"Kneeboard PDF for '{o.ProfileName}' sent to TacPad: {file}");
        return file;
    }

    /// <summary>
    /// One to 60 letters, digits, underscores, dots, hyphens or spaces; no slashes or drive colons.
    /// </summary>
    private static readonly Regex AircraftFolder = new(@"^[A-Za-z0-9_.\- ]{1,60}$", RegexOptions.Compiled);

    // ---- Types --------------------------------------------------------------

    /// <summary>What to put on the pages and how they look.</summary>
    public sealed class Options
    {
        public bool Dark { get; set; }
        public string DcsAircraft { get; set; }
        public string DcsAircraftName { get; set; }
        public HashSet<string> Devices { get; set; }
        public string ProfileName { get; set; } = "";
        public bool IncludeAxes { get; set; } = true;
    }

    /// <summary>One action bound to a control, with its press type tag.</summary>
    public sealed class Line
    {
        public string Tag { get; init; } = "";
        public string Text { get; init; } = "";
    }

    /// <summary>One physical control and everything bound to it.</summary>
    public sealed class Entry
    {
        public string Name { get; init; }
        public bool Tagged { get; set; }
        public string Control { get; init; } = "";
        public List<Line> Lines { get; } = new();
    }

    /// <summary>One device (and layer) worth of entries.</summary>
    public sealed class Sheet
    {
        public string Device { get; init; } = "";
        public string Layer { get; init; } = "Default";
        public List<Entry> Entries { get; } = new();
    }

    /// <summary>A run of a sheet's entries that fits on one page.</summary>
    public sealed class Page
    {
        public Sheet Sheet { get; init; }
        /// <summary>
        /// First and Count index into the sheet's Entries; Part and Parts are filled in by
        /// Paginate.
        /// </summary>
        public int First { get; init; }
        public int Count { get; init; }
        public int Part { get; set; }
        public int Parts { get; set; }
    }

    /// <summary>Colours and paints for one render, light or dark.</summary>
    private sealed class Ink : IDisposable
    {
        public readonly SKColor Bg;
        public readonly SKColor Text;
        public readonly SKColor Muted;
        public readonly SKColor Accent;
        public readonly SKColor Stripe;
        public readonly SKColor Rule;
        public readonly SKPaint Title;
        public readonly SKPaint Sub;
        public readonly SKPaint Ctrl;
        public readonly SKPaint Name;
        public readonly SKPaint Action;
        public readonly SKPaint Tag;
        public readonly SKPaint Foot;
        public readonly SKPaint Fill;

        /// <summary>
        /// Typefaces are shared by every Ink and created once; Dispose frees only the paints.
        /// </summary>
        private static SKTypeface _regular;
        private static SKTypeface _bold;

        public Ink(bool dark)
        {
            Bg = dark ? new SKColor(18, 20, 23) : SKColors.White;
            Text = dark ? new SKColor(236, 238, 240) : new SKColor(20, 20, 20);
            Muted = dark ? new SKColor(154, 164, 174) : new SKColor(95, 102, 109);
            Accent = dark ? new SKColor(92, 168, 255) : new SKColor(26, 95, 200);
            Stripe = dark ? new SKColor(28, 32, 38) : new SKColor(240, 242, 245);
            Rule = dark ? new SKColor(51, 58, 68) : new SKColor(200, 205, 211);

            var regular = Face(SKFontStyleWeight.Normal);
            var bold = Face(SKFontStyleWeight.Bold);
            Title = Paint(bold, 52f, Text);
            Sub = Paint(regular, 26f, Muted);
            Ctrl = Paint(bold, 31f, Text);
            Name = Paint(regular, 25f, Muted);
            Action = Paint(regular, 30f, Text);
            Tag = Paint(bold, 24f, Accent);
            Foot = Paint(regular, 22f, Muted);
            Fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        }

        private static SKTypeface Face(SKFontStyleWeight weight)
            => weight == SKFontStyleWeight.Bold ? _bold ??= MakeFace(weight) : _regular ??= MakeFace(weight);

        /// <summary>
        /// Falls back to Arial, then the platform default, when a family is not installed.
        /// </summary>
        private static SKTypeface MakeFace(SKFontStyleWeight weight)
            => SKTypeface.FromFamilyName("Segoe UI", weight, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright)
               ?? SKTypeface.FromFamilyName("Arial", weight, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright)
               ?? SKTypeface.Default;

        private static SKPaint Paint(SKTypeface face, float size, SKColor color)
            => new SKPaint { Typeface = face, TextSize = size, Color = color, IsAntialias = true, SubpixelText = true };

        public void Dispose()
        {
            foreach (var p in new[] { Title, Sub, Ctrl, Name, Action, Tag, Foot, Fill }) p.Dispose();
        }
    }

    /// <summary>An entry's wrapped text and the height it needs.</summary>
    private sealed class Measured
    {
        public float Height;
        public string Control = "";
        public List<string> Name = new();
        public List<(string tag, List<string> lines)> Lines = new();
    }
}
