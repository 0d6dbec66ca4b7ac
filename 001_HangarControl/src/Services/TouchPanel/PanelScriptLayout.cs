/*
 * Tidies the widgets on one layer of a touch-panel page by changing only their position, size and
 * font sizes. Tidy runs up to four passes in a fixed order (grow small controls, line up rows, fit
 * text, separate overlaps), each switched by Options. Every pass edits the same widget objects in
 * place and appends plain-language sentences to the shared notes list, using nameOf to name
 * widgets. Later passes see earlier results: rows are matched on grown sizes, and the overlap pass
 * handles widgets that text fitting widened or made taller. Text widths come from WPF
 * FormattedText in Segoe UI SemiBold, with a per-character estimate if that call throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace HangarControl.Services.TouchPanel
{
    // PanelScriptLayout — geometry-only layout pass for touch-panel pages.
    // Runs on the widgets of one layer (images are left alone):
    //   • grow too-small controls to the minimum touch size
    //   • line up groups of identical controls into even rows
    //   • make label / icon / text sizes fit what the widget can hold
    //   • nudge widgets off each other (smaller widget gives way)
    // It only moves, resizes and re-fonts widgets — never changes types, actions,
    // values, colours or anything about bindings.
    internal static class PanelScriptLayout
    {
        /// <summary>
        /// Pass switches read by Tidy; a fresh instance has all four passes on.
        /// </summary>
        public sealed class Options
        {
            public bool FitText = true;     // label text size / widths / wraps, icon + display captions
            public bool FixOverlaps = true; // unintended widget-on-widget overlaps
            public bool LineUp = true;      // row snapping, normalized sizes, even spacing
            public bool MinTouchSize = true;// grow controls to >= 44x44
        }

        private const double Gap = 6;      // breathing room kept between widgets
        private const double MinTouch = 44; // minimum touch target size
        private const double MinFont = 8;  // text never shrinks below this
        /// <summary>
        /// Line height as a multiple of font size, so a 14 px font takes 16.8 px per line in every
        /// height estimate here.
        /// </summary>
        private const double LineHeight = 1.2;

        /// <summary>
        /// Shared by every MeasureText call, so all widths are measured in the same face and
        /// weight.
        /// </summary>
        private static readonly Typeface LabelFace =
            new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

        /// <summary>
        /// panelW and panelH bound every move and resize; isTouchable chooses which controls pass 1
        /// may grow.
        /// </summary>
        public static void Tidy(TouchPanelPage page, Guid layerId, int panelW, int panelH,
            Options opt, List<string> notes, Func<TouchPanelWidget, string> nameOf,
            Func<TouchPanelWidget, bool> isTouchable)
        {
            // Images are filtered out here, so no pass moves them and the overlap pass never tests
            // against them.
            var items = page.Widgets.Where(w => w.LayerId == layerId && w.Type != WidgetType.Image).ToList();
            if (items.Count == 0) return;

            // The order matters: sizes are settled before rows are matched, and overlaps are
            // resolved last so they account for widened or taller widgets.
            if (opt.MinTouchSize) GrowSmallControls(items, panelW, panelH, notes, nameOf, isTouchable);
            if (opt.LineUp) LineUpRows(items, panelW, panelH, notes, nameOf);
            if (opt.FitText) FitAllText(items, panelW, panelH, notes, nameOf);
            if (opt.FixOverlaps) FixAllOverlaps(items, panelW, panelH, notes, nameOf);

            // Final clamp after all passes; icon widgets are then re-laid out even when FitText is
            // off, in which case only the icon geometry is recomputed.
            foreach (var w in items)
            {
                ClampInside(w, panelW, panelH);
                if (!string.IsNullOrEmpty(w.IconId)) LayoutIcon(w, opt.FitText);
            }
        }

        // Icon splits the widget: optional value label in the top strip, icon in a
        // recomputed middle box, caption at the bottom; icon size set to fit that box.
        public static void LayoutIcon(TouchPanelWidget w, bool fitText)
        {
            string caption = w.Label ?? "";
            // A missing font size counts as 12 for the caption.
            double fs = w.FontSize > 0 ? w.FontSize : 12;
            int captionLines = 1;
            if (fitText && caption.Length > 0)
            {
                // Shrinks in 0.5 steps toward MinFont until the caption fits the width less 2 px;
                // if it still does not fit at MinFont it wraps, with room reserved for at most two
                // lines.
                fs = FitFontToWidth(caption, fs, w.W - 2);
                if (MeasureText(caption, fs) > w.W - 2)
                    captionLines = Math.Min(2, WrapLines(caption, fs, w.W - 2));
                w.FontSize = fs;
            }
            if (!string.IsNullOrEmpty(w.TopLabel) && fitText)
                w.TopLabelFontSize = FitFontToWidth(w.TopLabel, w.TopLabelFontSize > 0 ? w.TopLabelFontSize : 10, w.W - 2);

            double capH = caption.Length > 0 ? fs * LineHeight * captionLines + 2 : 0;
            double valH = !string.IsNullOrEmpty(w.TopLabel) ? (w.TopLabelFontSize > 0 ? w.TopLabelFontSize : 10) * LineHeight + 2 : 0;
            // The 10 px floor keeps a positive icon box when the text strips use up the whole
            // height.
            double boxH = Math.Max(10, w.H - capH - valH);
            double side = Math.Max(10, Math.Min(w.W, boxH));

            // Worked example: an 80×100 widget with those two strips gives boxH 69.6 and side
            // 69.6, so width 87 %, height 69.6 %, offset 14 + 34.8 − 50 = −1.2.
            w.IconWidthPercent = Math.Round(side / w.W * 100, 2);
            w.IconHeightPercent = Math.Round(side / w.H * 100, 2);
            w.IconOffsetY = Math.Round(valH + boxH / 2 - w.H / 2, 1);
            if (caption.Length > 0) w.LabelVAlign = "bottom";
            // Scalable icons get the box side rounded up and clamped to 36..128 (70 in the
            // example); any other icon is fixed at 36.
            if (w.IconId != null && ScalesWithSize(w.IconId))
                w.IconSize = (int)Math.Clamp(Math.Ceiling(side), 36, 128);
            else
                w.IconSize = 36;
        }

        // Vector media icons scale cleanly with the rendered size.
        public static bool ScalesWithSize(string iconId)
            => iconId.StartsWith("mil_", StringComparison.Ordinal) ||
               iconId.StartsWith("pos3_", StringComparison.Ordinal) ||
               iconId.StartsWith("mag_switch", StringComparison.Ordinal);

        // ---------------- pass 1: grow small controls ----------------

        private static void GrowSmallControls(List<TouchPanelWidget> items, int pw, int ph,
            List<string> notes, Func<TouchPanelWidget, string> nameOf, Func<TouchPanelWidget, bool> isTouchable)
        {
            var grown = new List<string>();
            foreach (var w in items)
            {
                if (w.Type is WidgetType.Label or WidgetType.Display or WidgetType.Image) continue;
                if (!isTouchable(w)) continue;
                // A control is grown only when either side is under 44 px.
                if (w.W >= MinTouch && w.H >= MinTouch) continue;
                // Growth is around the centre: a 30×30 control at (100,100) becomes 44×44 at
                // (93,93) before clamping.
                double cx = w.X + w.W / 2, cy = w.Y + w.H / 2;
                w.W = Math.Max(w.W, MinTouch);
                w.H = Math.Max(w.H, MinTouch);
                w.X = cx - w.W / 2;
                w.Y = cy - w.H / 2;
                ClampInside(w, pw, ph); // a too-small edge slot stays inside the panel
                grown.Add(nameOf(w));
            }
            // One note for the whole pass, not one per widget.
            if (grown.Count > 0)
                notes.Add($"Made {Join(grown)} bigger so {(grown.Count == 1 ? "it is" : "they are")} at least {MinTouch:0} px, easy to hit with a finger.");
        }

        // ---------------- pass 2: line up rows of identical items ----------------

        private static void LineUpRows(List<TouchPanelWidget> items, int pw, int ph,
            List<string> notes, Func<TouchPanelWidget, string> nameOf)
        {
            // Controls: same kind + size, vertically centered on the same row.
            foreach (var group in items.Where(w => w.Type != WidgetType.Label).GroupBy(KindKey))
            {
                // Rows are formed separately inside each KindKey group, so only controls of the
                // same kind and similar size are snapped together.
                foreach (var row in Rows(group.ToList(), sizeMustMatch: true))
                {
                    // A single widget has nothing to line up with.
                    if (row.Count < 2) continue;
                    bool changed = false;
                    // Medians pull outliers to the majority: widths 60, 60, 70 all become 60.
                    double medW = Median(row.Select(w => w.W));
                    double medH = Median(row.Select(w => w.H));
                    double medCy = Median(row.Select(w => w.Y + w.H / 2));
                    foreach (var w in row)
                    {
                        // Each widget keeps its horizontal centre while its width changes.
                        double cx = w.X + w.W / 2;
                        // Shifts of 1 px or less do not count as a change, so rounding noise
                        // produces no note.
                        if (Math.Abs(w.W - medW) > 1 || Math.Abs(w.H - medH) > 1 ||
                            Math.Abs((w.Y + w.H / 2) - medCy) > 1) changed = true;
                        w.W = medW;
                        w.H = medH;
                        w.X = cx - medW / 2;
                        w.Y = medCy - medH / 2;
                    }
                    // Spacing is evened after sizes are normalized, because it works on centres.
                    if (EvenSpacing(row)) changed = true;
                    foreach (var w in row) ClampInside(w, pw, ph);
                    if (changed)
                        notes.Add("Lined up " + Join(row.OrderBy(w => w.X).Select(nameOf).ToList())
                            + ": same size, same height, even spacing.");
                }
            }
            // Labels: same vertical band, and one text size when they already share one.
            foreach (var row in Rows(items.Where(w => w.Type == WidgetType.Label).ToList(), sizeMustMatch: false))
            {
                if (row.Count < 2) continue;
                double medCy = Median(row.Select(w => w.Y + w.H / 2));
                double medFs = Median(row.Select(w => w.FontSize));
                // One size is applied only when every label is within 25 % of the median: 12, 14,
                // 14 become 14, while a 20 in that row stops the resize but not the vertical
                // alignment.
                bool sameFs = row.All(w => Math.Abs(w.FontSize - medFs) <= medFs * 0.25);
                bool changed = false;
                foreach (var w in row)
                {
                    // Labels are only moved vertically; their widths and X stay as they are.
                    if (Math.Abs((w.Y + w.H / 2) - medCy) > 1) { w.Y = medCy - w.H / 2; changed = true; }
                    if (sameFs && Math.Abs(w.FontSize - medFs) > 0.5) { w.FontSize = medFs; changed = true; }
                    ClampInside(w, pw, ph);
                }
                if (changed)
                    notes.Add("Lined up the labels " + Join(row.OrderBy(w => w.X).Select(nameOf).ToList())
                        + (sameFs ? " and gave them one text size" : "") + ".");
            }
        }

        // Controls count as the same kind when type, icon (ignoring its colour suffix) and slider mode match.
        private static string KindKey(TouchPanelWidget w)
        {
            string icon = "plain";
            if (!string.IsNullOrEmpty(w.IconId))
            {
                string id = w.IconId;
                // cut > 0 ignores a leading underscore; a trailing colour word is dropped, so
                // "lamp_red" and "lamp_green" both give "lamp".
                int cut = id.LastIndexOf('_');
                icon = cut > 0 && new[] { "white", "red", "green", "amber", "blue", "cyan", "magenta", "yellow" }.Contains(id.Substring(cut + 1))
                    ? id.Substring(0, cut)
                    : id;
            }
            // Slider mode is part of the key only for sliders; other types get an empty last
            // field.
            return $"{w.Type}|{icon}|{(w.Type == WidgetType.Slider ? w.SliderMode : "")}";
        }

        // Groups items into rows by vertical center; optionally requires similar size.
        private static List<List<TouchPanelWidget>> Rows(List<TouchPanelWidget> items, bool sizeMustMatch)
        {
            var rows = new List<List<TouchPanelWidget>>();
            // Greedy grouping in order of vertical centre: each widget joins the first existing
            // row that accepts it, or starts a new one.
            foreach (var w in items.OrderBy(w => w.Y + w.H / 2))
            {
                double cy = w.Y + w.H / 2;
                List<TouchPanelWidget>? home = null;
                foreach (var row in rows)
                {
                    // Compared against the row's average centre as it grows, with tolerance max(6,
                    // 30 % of the smaller height); 40 px heights give 12 px.
                    double rowCy = row.Average(r => r.Y + r.H / 2);
                    double rowH = Median(row.Select(r => r.H));
                    double rowW = Median(row.Select(r => r.W));
                    double tol = Math.Max(6, Math.Min(rowH, w.H) * 0.30);
                    if (Math.Abs(cy - rowCy) > tol) continue;
                    // Near measures against the larger value, so widths 40 and 56 match (16 ≤
                    // 16.8) but 40 and 60 do not.
                    if (sizeMustMatch && !(Near(w.W, rowW, 0.30) && Near(w.H, rowH, 0.30))) continue;
                    home = row;
                    break;
                }
                if (home == null) rows.Add(new List<TouchPanelWidget> { w });
                else home.Add(w);
            }
            return rows;
        }

        // Re-space a row (3+ widgets) so the gaps between them are all equal.
        private static bool EvenSpacing(List<TouchPanelWidget> row)
        {
            // Two widgets have only one gap, so there is nothing to even out.
            if (row.Count < 3) return false;
            var order = row.OrderBy(w => w.X + w.W / 2).ToList();
            var steps = new List<double>();
            for (int i = 1; i < order.Count; i++)
                steps.Add((order[i].X + order[i].W / 2) - (order[i - 1].X + order[i - 1].W / 2));
            double mean = steps.Average();
            // A step more than 20 % off the mean is treated as intentional grouping and left
            // alone.
            if (mean <= 0 || steps.Any(s => Math.Abs(s - mean) > mean * 0.20)) return false;
            // Already even to within 1 px: reports no change.
            if (steps.All(s => Math.Abs(s - mean) <= 1)) return false;
            // The first widget stays fixed and the total span is kept: centres 50, 150, 260 (mean
            // step 105) become 50, 155, 260.
            double x0 = order[0].X + order[0].W / 2;
            for (int i = 1; i < order.Count; i++)
                order[i].X = x0 + i * mean - order[i].W / 2;
            return true;
        }

        // ---------------- pass 3: text always fits what it lives in ----------------

        private static void FitAllText(List<TouchPanelWidget> items, int pw, int ph,
            List<string> notes, Func<TouchPanelWidget, string> nameOf)
        {
            var widened = new List<string>();
            var wrapped = new List<string>();
            var resized = new List<string>();

            foreach (var w in items)
            {
                string text = w.Label ?? "";
                if (text.Length == 0) continue;

                if (w.Type == WidgetType.Label)
                {
                    // Labels with no font size are measured at 14.
                    double fs = w.FontSize > 0 ? w.FontSize : 14;
                    // 8 px is added as padding to both the full-line and longest-word widths.
                    double full = MeasureText(text, fs) + 8;
                    double longest = LongestWord(text, fs) + 8;
                    if (full > w.W)
                    {
                        // Widening is allowed up to the larger of 1.6× or +60 px: 100 px may reach
                        // 160, 200 px may reach 320.
                        double widenMax = Math.Max(w.W * 1.6, w.W + 60);
                        if (full <= widenMax && full <= pw)
                        {
                            Widen(w, full, pw); widened.Add(nameOf(w));
                        }
                        else
                        {
                            // Otherwise the label is widened just enough for its longest word,
                            // then wrapped and shrunk 1 px at a time until it takes three lines or
                            // less, or reaches MinFont.
                            if (longest > w.W) Widen(w, Math.Min(longest, pw), pw);
                            int lines = WrapLines(text, fs, w.W - 8);
                            while (lines > 3 && fs > MinFont) { fs = Math.Max(MinFont, fs - 1); lines = WrapLines(text, fs, w.W - 8); }
                            // A label that had no font size gets 14 written here even if no
                            // shrinking took place.
                            if (fs != w.FontSize) { w.FontSize = fs; resized.Add(nameOf(w)); }
                            double needH = lines * fs * LineHeight + 4;
                            if (needH > w.H) Taller(w, needH, ph);
                            wrapped.Add(nameOf(w));
                        }
                    }
                    // Runs for every label, including ones that already fit their width, so a
                    // label too short for its wrapped lines is made taller.
                    double heightNeeded = WrapLines(text, fs, w.W - 8) * fs * LineHeight + 4;
                    if (w.H < heightNeeded) Taller(w, heightNeeded, ph);
                }
                else if (string.IsNullOrEmpty(w.IconId) && w.Type != WidgetType.Display && w.Type != WidgetType.Image)
                {
                    // Pure text controls (Button, Latch, Switch, Toggle...): never let a long word run off the edge.
                    double fs = w.FontSize > 0 ? w.FontSize : 14;
                    double startFs = fs;
                    // Shrinks until the longest word fits, the text takes at most two lines and
                    // those lines fit the height less 4 px, or MinFont is reached.
                    while (fs > MinFont && (LongestWord(text, fs) > w.W - 6 ||
                           WrapLines(text, fs, w.W - 6) > 2 ||
                           WrapLines(text, fs, w.W - 6) * fs * LineHeight > w.H - 4))
                        fs = Math.Max(MinFont, fs - 1);
                    // Only a shrink is written back; a control that fits keeps its stored size,
                    // even when that is 0.
                    if (fs < startFs) { w.FontSize = fs; resized.Add(nameOf(w)); }
                }
            }

            // Big number widget: its caption must always reach the widget's width.
            foreach (var d in items.Where(w => w.Type == WidgetType.Display && !string.IsNullOrEmpty(w.TopLabel)))
            {
                // Display captions only ever shrink; a TopLabelFontSize of 0 is measured at 10 but
                // nothing is written back.
                double fs = FitFontToWidth(d.TopLabel!, d.TopLabelFontSize > 0 ? d.TopLabelFontSize : 10, d.W - 4);
                if (fs < d.TopLabelFontSize) { d.TopLabelFontSize = fs; resized.Add(nameOf(d)); }
            }

            if (widened.Count > 0) notes.Add("Widened " + Join(widened) + " so the text isn't cut off.");
            if (wrapped.Count > 0) notes.Add("Put " + Join(wrapped) + " on more than one line so the text isn't cut off.");
            if (resized.Count > 0) notes.Add("Made the text smaller on " + Join(resized.Distinct().ToList()) + " so it fits.");
        }

        // Widen a widget around its center (stays where it is vertically, still in the panel).
        private static void Widen(TouchPanelWidget w, double newW, int pw)
        {
            // Width is capped at the panel width and the widget is then pushed back inside
            // whichever edge it crossed.
            double cx = w.X + w.W / 2;
            w.W = Math.Min(newW, pw);
            w.X = cx - w.W / 2;
            if (w.X < 0) w.X = 0;
            if (w.X + w.W > pw) w.X = pw - w.W;
        }

        /// <summary>
        /// Vertical counterpart of Widen: grows around the centre, capped at the panel height, then
        /// pushed back inside.
        /// </summary>
        private static void Taller(TouchPanelWidget w, double newH, int ph)
        {
            double cy = w.Y + w.H / 2;
            w.H = Math.Min(newH, ph);
            w.Y = cy - w.H / 2;
            if (w.Y < 0) w.Y = 0;
            if (w.Y + w.H > ph) w.Y = ph - w.H;
        }

        // ---------------- pass 4: unintended overlaps ----------------

        private static void FixAllOverlaps(List<TouchPanelWidget> items, int pw, int ph,
            List<string> notes, Func<TouchPanelWidget, string> nameOf)
        {
            // Starting positions are kept so each widget's net move can be reported once at the
            // end.
            var before = items.ToDictionary(w => w, w => (w.X, w.Y));
            var moved = new Dictionary<TouchPanelWidget, TouchPanelWidget>(); // mover -> widget it gave way to

            // Pairs closer than Gap count as overlapping; moving one widget can create new
            // clashes, so the sweep repeats, at most 12 times, stopping early after a clean pass.
            for (int pass = 0; pass < 12; pass++)
            {
                bool any = false;
                for (int i = 0; i < items.Count; i++)
                    for (int j = i + 1; j < items.Count; j++)
                    {
                        var a = items[i]; var b = items[j];
                        if (!Overlaps(a, b, Gap)) continue;
                        any = true;
                        var mover = PickMover(a, b);
                        var other = ReferenceEquals(mover, a) ? b : a;
                        MoveClear(mover, other, items, pw, ph);
                        // Only the first widget a mover gave way to is kept for the note.
                        if (!moved.ContainsKey(mover)) moved[mover] = other;
                    }
                if (!any) break;
            }

            foreach (var kv in before)
            {
                var w = kv.Key; var (ox, oy) = kv.Value;
                double dx = w.X - ox, dy = w.Y - oy;
                // Net moves under 1 px on both axes are not reported.
                if (Math.Abs(dx) < 1 && Math.Abs(dy) < 1) continue;
                // Only the larger axis is named in the note.
                string dir = Math.Abs(dx) >= Math.Abs(dy)
                    ? $"{(dx > 0 ? "right" : "left")} {Math.Abs(dx):0} px"
                    : $"{(dy > 0 ? "down" : "up")} {Math.Abs(dy):0} px";
                string avoid = moved.TryGetValue(w, out var other) ? $" so it doesn't sit on {nameOf(other)}" : "";
                notes.Add($"Moved {nameOf(w)} {dir}{avoid}.");
            }

            // Anything still overlapping has nowhere left to go without breaking its row/column job.
            var flagged = new HashSet<(TouchPanelWidget, TouchPanelWidget)>();
            for (int i = 0; i < items.Count; i++)
                for (int j = i + 1; j < items.Count; j++)
                    if (Overlaps(items[i], items[j], 0) && flagged.Add((items[i], items[j])))
                        notes.Add($"{nameOf(items[i])} still overlaps {nameOf(items[j])}. There wasn't room to move it; move one of them in the editor.");
        }

        // Labels are decorative: they always give way to controls. Among controls,
        // the smaller one moves so big buttons keep their place.
        private static TouchPanelWidget PickMover(TouchPanelWidget a, TouchPanelWidget b)
        {
            // Two labels skip the area test and fall through to the last rule.
            bool al = a.Type == WidgetType.Label, bl = b.Type == WidgetType.Label;
            if (al && !bl) return a;
            if (bl && !al) return b;
            if (!al && !bl)
            {
                double aa = a.W * a.H, ba = b.W * b.H;
                // Areas must differ by more than 10 % of the smaller one: 1936 vs 2200 px² differ
                // by 264 > 193.6, so the 44×44 control moves.
                if (Math.Abs(aa - ba) > Math.Min(aa, ba) * 0.10) return aa < ba ? a : b;
            }
            return b; // later in the list sits on top, so it yields
        }

        // Smallest shove (≥ gap) that clears the mover off the other widget AND off everything else.
        private static void MoveClear(TouchPanelWidget m, TouchPanelWidget o, List<TouchPanelWidget> all, int pw, int ph)
        {
            // Four candidate shoves place the mover fully left of, right of, above or below the
            // other widget with Gap between them; e.g. m at X 100, W 50 and o at X 120, W 60 give
            // dx −36 or +86.
            var cands = new[]
            {
                (o.X - Gap - (m.X + m.W), 0.0),
                (o.X + o.W + Gap - m.X, 0.0),
                (0.0, o.Y - Gap - (m.Y + m.H)),
                (0.0, o.Y + o.H + Gap - m.Y),
            };
            double best = double.MaxValue;
            var bestPos = (m.X, m.Y);
            foreach (var (dx, dy) in cands)
            {
                // Candidates are clamped into the panel, which can leave the mover still touching
                // o.
                double nx = Math.Clamp(m.X + dx, 0, Math.Max(0, pw - m.W));
                double ny = Math.Clamp(m.Y + dy, 0, Math.Max(0, ph - m.H));
                double moveDist = Math.Abs(nx - m.X) + Math.Abs(ny - m.Y);
                // Scoring is still touching o (100000), then 1000 per other widget hit, then
                // Manhattan distance, so clearing o wins first, then fewer new clashes, then the
                // shortest move; ties keep the earlier candidate.
                double penalty = OverlapsAt(nx, ny, m.W, m.H, o, Gap) ? 1e5 : 0; // may still touch o if squeezed
                foreach (var q in all)
                {
                    if (ReferenceEquals(q, m) || ReferenceEquals(q, o)) continue;
                    if (OverlapsAt(nx, ny, m.W, m.H, q, Gap)) penalty += 1e3;
                }
                double score = moveDist + penalty;
                if (score < best) { best = score; bestPos = (nx, ny); }
            }
            // A candidate is always chosen because best starts at double.MaxValue.
            m.X = Math.Round(bestPos.X, 1);
            m.Y = Math.Round(bestPos.Y, 1);
        }

        private static bool Overlaps(TouchPanelWidget a, TouchPanelWidget b, double gap)
            => OverlapsAt(a.X, a.Y, a.W, a.H, b, gap);

        /// <summary>
        /// Both boxes are widened by gap with a 0.5 px tolerance: with gap 6 a box ending at 100
        /// clashes with one starting at 105 but not at 106.
        /// </summary>
        private static bool OverlapsAt(double x, double y, double w, double h, TouchPanelWidget b, double gap)
            => x < b.X + b.W + gap - 0.5 && b.X < x + w + gap - 0.5
            && y < b.Y + b.H + gap - 0.5 && b.Y < y + h + gap - 0.5;

        // ---------------- text measuring (Segoe UI SemiBold metrics) ----------------

        public static double MeasureText(string text, double fontSize)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            try
            {
                var ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    LabelFace, fontSize, Brushes.Black, 1.0);
                // Trailing whitespace is included so a lone space has a width, which WrapLines
                // relies on.
                return ft.WidthIncludingTrailingWhitespace;
            }
            catch { return text.Length * fontSize * 0.62; }
        }

        /// <summary>
        /// Text with no words measures 0 through DefaultIfEmpty.
        /// </summary>
        private static double LongestWord(string text, double fs)
            => text.Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                   .Select(t => MeasureText(t, fs)).DefaultIfEmpty(0).Max();

        // Estimated line count when the text is wrapped to maxW (break-word wrap).
        public static int WrapLines(string text, double fs, double maxW)
        {
            // A width of 1 px or less returns 99, which no line limit accepts, so shrink loops run
            // down to MinFont.
            if (maxW <= 1) return 99;
            int lines = 0;
            foreach (var para in text.Split('\n'))
            {
                // Each newline-separated paragraph starts a new line, even when empty.
                lines++;
                double cur = 0;
                double spaceW = MeasureText(" ", fs);
                foreach (var word in para.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    double ww = MeasureText(word, fs);
                    // A word wider than the line is broken across ceil(ww/maxW) lines: 250 px at
                    // maxW 100 adds two lines and carries 50 px into the last one.
                    if (ww > maxW)
                    {
                        if (cur > 0) lines++;
                        lines += (int)Math.Ceiling(ww / maxW) - 1;
                        cur = ww % maxW;
                    }
                    else if (cur == 0) cur = ww;
                    else if (cur + spaceW + ww <= maxW) cur += spaceW + ww;
                    else { lines++; cur = ww; }
                }
            }
            return Math.Max(1, lines);
        }

        /// <summary>
        /// Steps down 0.5 at a time, never below MinFont; a size that starts below MinFont is
        /// returned unchanged apart from rounding.
        /// </summary>
        public static double FitFontToWidth(string text, double fs, double maxW)
        {
            while (fs > MinFont && MeasureText(text, fs) > maxW) fs = Math.Max(MinFont, fs - 0.5);
            return Math.Round(fs, 1);
        }

        // ---------------- small utils ----------------

        private static void ClampInside(TouchPanelWidget w, int pw, int ph)
        {
            // Size is capped first so the clamp range for X and Y never goes negative; all four
            // values end up rounded to 0.1 px.
            w.W = Math.Min(w.W, pw);
            w.H = Math.Min(w.H, ph);
            w.X = Math.Round(Math.Clamp(w.X, 0, pw - w.W), 1);
            w.Y = Math.Round(Math.Clamp(w.Y, 0, ph - w.H), 1);
            w.W = Math.Round(w.W, 1);
            w.H = Math.Round(w.H, 1);
        }

        private static bool Near(double a, double b, double frac) => Math.Abs(a - b) <= Math.Max(a, b) * frac;

        /// <summary>
        /// For an even count the two middle values are averaged; an empty input gives 0.
        /// </summary>
        private static double Median(IEnumerable<double> values)
        {
            var s = values.OrderBy(x => x).ToList();
            return s.Count == 0 ? 0 : s.Count % 2 == 1 ? s[s.Count / 2] : (s[s.Count / 2 - 1] + s[s.Count / 2]) / 2;
        }

        /// <summary>
        /// More than six names are shortened: eight names give the first five plus "and 3 more".
        /// </summary>
        private static string Join(List<string> names)
            => names.Count <= 6 ? string.Join(", ", names)
                                : string.Join(", ", names.Take(5)) + $" and {names.Count - 5} more";
    }
}
