/*
 * Draws a vector preview of a StreamDeck key or encoder LCD from a StreamDeckKeyConfig plus
 * simulated values, and maps clicks back to the value or label that was drawn there. OnRender
 * scales a fixed native canvas (512x512 for a key, 200x100 for the LCD) to fit the control, then
 * hands off to RenderKey or RenderLcd. Those draw the background, icon, border, main label and
 * value rows through the shared DrawAnchored helper. As they go, they record each drawn text's
 * bounds in _lcdHitRegions, which HitTestLcd later searches using points from ToNativeCoords. The
 * value text for each row comes from caller-supplied resolved text, a ValueAliases bucket, or
 * numeric formatting with {value}/{digit} tokens, in that order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using HangarControl.Services.StreamDeck;

namespace HangarControl.Views.StreamDeck
{
    /// <summary>
    /// Native WPF preview of a StreamDeck key (512px canvas) or encoder LCD
    /// (200x100 canvas), drawn as vectors and scaled to fit the control.
    /// Positions and icon sizes in the config are percentages of the canvas.
    /// </summary>
    public sealed class StreamDeckKeyPreview : System.Windows.FrameworkElement
    {
        /// <summary>
        /// Settings being drawn; when null, each render draws a default-constructed
        /// StreamDeckKeyConfig.
        /// </summary>
        public HangarControl.Services.StreamDeck.StreamDeckKeyConfig? Config { get; set; }
        /// <summary>
        /// Chooses between the on and off label text and colour on a key.
        /// </summary>
        public bool StateOn { get; set; }
        /// <summary>
        /// Selects the 200x100 LCD canvas and RenderLcd instead of the 512x512 key canvas and
        /// RenderKey; it also changes the mapping in ToNativeCoords.
        /// </summary>
        public bool IsEncoder { get; set; }
        /// <summary>
        /// Drawn only when non-null and the config's IconId is not "none" (compared
        /// case-insensitively).
        /// </summary>
        public ImageSource? IconImage { get; set; }
        /// <summary>
        /// Raw values matched to Config.StackVars by index; a missing list or an index past its end
        /// counts as no value.
        /// </summary>
        public IReadOnlyList<double?>? StackValues { get; set; }
        /// <summary>Per-stack-row label override. When non-null and the row is in range,
        /// it replaces the item's static label and the {label} token.</summary>
        public IReadOnlyList<string>? StackLabels { get; set; }

        /// <summary>Resolved text for {value:N} (file: name and/or enum bucket match).</summary>
        public IReadOnlyList<string>? StackValueTexts { get; set; }

        /// <summary>LCD slot numeric values (editor simulator), parallel to
        /// Config.Slots — drives ValueAliases buckets and LCD slot enums.</summary>
        public IReadOnlyList<double?>? SlotValues { get; set; }

        /// <summary>Resolved text for an LCD slot's {value}.</summary>
        public IReadOnlyList<string>? SlotValueTexts { get; set; }

        /// <summary>
        /// Drawn on the LCD only, in orange, right-aligned in the top-right corner.
        /// </summary>
        public string? ActiveBranchName { get; set; }

        /// <summary>
        /// Side length, in native units, of the square key canvas that every key coordinate refers
        /// to.
        /// </summary>
        private const double KeyCanvas = 512.0;
        private const double KeyBase = 144.0;      // native logical image size per key
        /// <summary>
        /// Config font sizes and offsets for keys are given in 144-unit logical space and
        /// multiplied by this factor; e.g. a font size of 20 becomes round(71.1) = 71 px.
        /// </summary>
        private const double KeyPx = KeyCanvas / KeyBase; // 3.5555... physical px per logical unit
        /// <summary>
        /// The encoder LCD works in its own pixels (scale 1.0), so LCD font sizes and positions are
        /// used without conversion.
        /// </summary>
        private const double LcdWidth = 200.0;
        private const double LcdHeight = 100.0;
        /// <summary>
        /// Internal marker for a line break inside value text, set by MarkBreaks from the literal
        /// two-character sequence backslash-n. Value text is split only on this marker, so real
        /// newline characters inside it do not start new lines.
        /// </summary>
        private const char LineBreak = '\u2028';

        // Encoder LCD region hit rects (pixel-time click-through to live vars).
        private readonly List<(Rect Rect, int SlotIndex, bool IsLabel)> _lcdHitRegions = new();

        /// <summary>
        /// Matches any {value...} or {digit...} token with whatever follows up to the closing
        /// brace; used to strip tokens when a row has no variable to show.
        /// </summary>
        private static readonly Regex NoValueTokenRegex = new(@"\{(value|digit)[^}]*\}", RegexOptions.IgnoreCase);
        /// <summary>
        /// Captures n in {digit:n}, the 1-based position of a digit to show.
        /// </summary>
        private static readonly Regex DigitTokenRegex = new(@"\{digit:(\d+)\}", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Matches {value}, {value:}, {value:000} and similar, capturing the run of zeros that sets
        /// the minimum integer width.
        /// </summary>
        private static readonly Regex PaddingTokenRegex = new(@"\{value:?(0+)?\}", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Accepts the same token shapes as PaddingTokenRegex but without a capture group; used to
        /// find the token that gets replaced.
        /// </summary>
        private static readonly Regex ValueTokenRegex = new(@"\{value:?0*\}", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Horizontal anchor for text; DrawAnchored turns it into how far the text is shifted left
        /// of the given x.
        /// </summary>
        private enum TextAnchor
        {
            Middle = 0,
            End = 1,
            Start = 2,
        }

        /// <summary>
        /// The properties are plain auto-properties with no change notification, so after changing
        /// them callers must call this to get a new OnRender.
        /// </summary>
        public void Refresh() => InvalidateVisual();

        /// <summary>
        /// Returns the slot or stack index, and whether a label or value was hit, for a point in
        /// native canvas units (as from ToNativeCoords). Regions come from the most recent render,
        /// and each is grown by pad on every side. The list is walked backwards so that text drawn
        /// later, which sits on top, wins where regions overlap.
        /// </summary>
        public (int SlotIndex, bool IsLabel)? HitTestLcd(Point native, double pad = 6)
        {
            for (var i = _lcdHitRegions.Count - 1; i >= 0; i--)
            {
                var r = _lcdHitRegions[i].Rect;
                // Empty rects come from DrawAnchored being given empty text; skipping them also
                // avoids Inflate, which WPF does not allow on Rect.Empty.
                if (r.IsEmpty) continue;
                r.Inflate(pad, pad);
                if (r.Contains(native)) return (_lcdHitRegions[i].SlotIndex, _lcdHitRegions[i].IsLabel);
            }
            return null;
        }

        /// <summary>
        /// Reverses the fit-and-centre mapping that OnRender applies. Example: an encoder in a
        /// 300x100 control gives size = min(1.5, 1.0) = 1 and offX = 50, so control point (50, 0)
        /// maps to native (0, 0). Points in the letterbox margins return null.
        /// </summary>
        public Point? ToNativeCoords(Point p)
        {
            // Here "scaled" holds the canvas width and "canvasD" its height, the same as in
            // OnRender.
            double scaled = IsEncoder ? LcdWidth : KeyCanvas;
            double canvasD = IsEncoder ? LcdHeight : KeyCanvas;
            if (ActualWidth <= 0 || ActualHeight <= 0) return null;
            double size = Math.Min(ActualWidth / scaled, ActualHeight / canvasD);
            if (size <= 0) return null;
            double offX = (ActualWidth - scaled * size) / 2;
            double offY = (ActualHeight - canvasD * size) / 2;
            double x = (p.X - offX) / size;
            double y = (p.Y - offY) / size;
            if (x < 0 || y < 0 || x > scaled || y > canvasD) return null;
            return new Point(x, y);
        }

        /// <summary>
        /// Renders the whole preview inside three pushed states: a centring translate, a uniform
        /// scale, and a clip to the native canvas. Because the scale is pushed inside the
        /// translate, native point p appears at p*size + offset.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            double scaled = IsEncoder ? LcdWidth : KeyCanvas;
            double canvasD = IsEncoder ? LcdHeight : KeyCanvas;
            if (ActualWidth <= 0 || ActualHeight <= 0) return;
            // Uniform scale, using the tighter of the two axes so the whole canvas fits; e.g. a
            // 256x400 control showing a key gets size 0.5.
            double size = Math.Min(ActualWidth / scaled, ActualHeight / canvasD);
            double offX = (ActualWidth - scaled * size) / 2;
            double offY = (ActualHeight - canvasD * size) / 2;
            dc.PushTransform(new TranslateTransform(offX, offY));
            dc.PushTransform(new ScaleTransform(size, size));
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, scaled, canvasD)));
            try
            {
                if (IsEncoder)
                    RenderLcd(dc);
                else
                    RenderKey(dc);
            }
            catch
            {
                // Never let a bad config crash the UI — the preview stops drawing instead.
            }
            finally
            {
                // One Pop for each Push (clip, scale, translate); running them in finally keeps
                // the DrawingContext balanced even if rendering threw partway.
                dc.Pop();
                dc.Pop();
                dc.Pop();
            }
        }

        // ---------- Key (StreamDeckKeyPreviewElement.vue) ----------

        private void RenderKey(DrawingContext dc)
        {
            // Hit regions are rebuilt from scratch on each render, so HitTestLcd only ever sees
            // the latest layout. On a key, only stack-variable text is added.
            _lcdHitRegions.Clear();
            var s = Config ?? new StreamDeckKeyConfig();
            var bg = ParseBrush(s.BgColor, Colors.Black);
            dc.DrawRectangle(bg, null, new Rect(0, 0, KeyCanvas, KeyCanvas));

            // Icon layer: size and visual center are percentages of the key.
            double iw = Clamp(s.IconWidth ?? 80, 0, 100) / 100;
            // Icon size and centre are percentages clamped to 0..100 and stored as fractions; the
            // defaults give an icon 80% of the key, centred.
            double ih = Clamp(s.IconHeight ?? 80, 0, 100) / 100;
            double ix = Clamp(s.IconX ?? 50, 0, 100) / 100;
            double iy = Clamp(s.IconY ?? 50, 0, 100) / 100;
            if (IconImage != null && !string.Equals(s.IconId, "none", StringComparison.OrdinalIgnoreCase))
            {
                // With the defaults: width = floor(512*0.8) = 409 and x = floor(256 - 204.5) = 51,
                // so the icon spans about 51..460.
                double wPx = Math.Floor(KeyCanvas * iw);
                double hPx = Math.Floor(KeyCanvas * ih);
                double xPx = Math.Floor(KeyCanvas * ix - wPx / 2.0);
                double yPx = Math.Floor(KeyCanvas * iy - hPx / 2.0);
                dc.DrawImage(IconImage, new Rect(xPx, yPx, wPx, hPx));
            }

            // The border is drawn after the icon so it sits on top of it, and its width and inset
            // are converted from logical units.
            DrawBorder(dc, s, KeyCanvas, KeyCanvas, scale: KeyPx);

            // ---- Label overlay (logical sizes → ×3.556) ----
            string labelRaw = StateOn ? s.LabelOnText ?? "" : s.LabelOffText ?? "";
            // Config text stores line breaks as the literal backslash-n sequence; here they become
            // real newlines, which SplitLines breaks on.
            string labelText = labelRaw.Replace("\\n", "\n");
            string labelFamily = FirstNonEmpty(s.LabelFont, "Arial");
            double labelSizeLogical = s.LabelFontSize ?? 32;
            // Example: the default 32 logical becomes round(113.8) = 114 px; the result never
            // drops below 6 px.
            double labelSizePx = Math.Max(6, Math.Round(labelSizeLogical * KeyPx));
            string labelWeight = FirstNonEmpty(s.LabelFontWeight, "normal");
            // The state-specific colour wins, then the shared LabelColor, then white.
            string labelOnColor = FirstNonEmpty(s.LabelOnColor, s.LabelColor, "#FFFFFF");
            string labelOffColor = FirstNonEmpty(s.LabelOffColor, s.LabelColor, "#FFFFFF");
            var labelBrush = ParseBrush(StateOn ? labelOnColor : labelOffColor, Colors.White);
            string labelPos = FirstNonEmpty(s.LabelPosition, "bottom").Trim().ToLowerInvariant();
            // Edge margin of 10 logical units, round(35.56) = 36 px, used both for the label
            // position and as the stack-variable margin.
            double defaultLabelY = Math.Round(10 * KeyPx);     // 35.555...
            // The label's vertical centre. With 114 px text a bottom label sits at floor(512 - 36
            // - 57) = 419, a top label at floor(36 + 57) = 93, and a centre label at 256.
            double labelTextY = Math.Floor(KeyCanvas - defaultLabelY - labelSizePx / 2.0);
            if (labelPos == "top") labelTextY = Math.Floor(defaultLabelY + labelSizePx / 2.0);
            if (labelPos == "center") labelTextY = Math.Floor(256.0);
            bool renderLabel = labelPos != "none" && !string.IsNullOrWhiteSpace(labelText);
            // Line count feeds only the reserved bottom space; it defaults to 1 when there is no
            // label.
            int labelLineCount = !string.IsNullOrEmpty(labelText) && labelPos != "none" ? SplitLines(labelText).Length : 1;
            // Height kept clear below the stack variables when the label is at the bottom: one
            // line of 114 px text reserves round(136.8) + 36 = 173 px. It is 0 for other positions
            // or a blank label.
            double labelReservedBottom = (labelPos == "bottom" && renderLabel)
                ? Math.Round(labelSizePx * 1.2) * labelLineCount + defaultLabelY
                : 0;

            // A custom position replaces the position keyword for drawing the label itself, but
            // stack layout in RenderStackVars still uses labelTextY and labelReservedBottom from
            // the keyword.
            bool labelHasCustomPos = s.LabelX.HasValue || s.LabelY.HasValue;
            double labelPosX = Math.Floor(KeyCanvas / 2.0);
            double labelPosY = labelTextY;
            if (labelHasCustomPos)
            {
                labelPosX = Math.Floor(KeyCanvas * (Clamp(s.LabelX ?? 50, 0, 100) / 100));
                labelPosY = Math.Floor(KeyCanvas * (Clamp(s.LabelY ?? 50, 0, 100) / 100));
            }
            if (labelPos != "none" && !string.IsNullOrEmpty(labelText))
            {
                var labelLines = SplitLines(labelText);
                if (labelLines.Length == 1)
                {
                    DrawCentered(dc, labelLines[0], labelFamily, labelSizePx, labelWeight, labelBrush, labelPosX, labelPosY);
                }
                else
                {
                    double lineH = Math.Round(labelSizePx * 1.2);
                    // Multi-line labels are centred as a block: the first line moves up by half
                    // the total spacing between lines, e.g. two lines of 137 px spacing start 68.5
                    // above labelPosY.
                    double yStart = labelPosY - (lineH * (labelLines.Length - 1)) / 2.0;
                    for (int li = 0; li < labelLines.Length; li++)
                        DrawCentered(dc, labelLines[li], labelFamily, labelSizePx, labelWeight, labelBrush, labelPosX, Math.Floor(yStart + li * lineH));
                }
            }

            // Stack rows are drawn last, so they are painted over the icon and the label.
            RenderStackVars(dc, s, labelPos, labelText, labelTextY, labelSizePx, defaultLabelY, labelReservedBottom, labelFamily, labelWeight, labelBrush);
        }

        /// <summary>
        /// Lays out the enabled StackVars rows as text on the key. Rows with an X or Y are drawn at
        /// that point and do not move the layout cursor. Other rows are stacked downwards from just
        /// under a top or centre label, or upwards from the bottom margin when the label is at the
        /// bottom or absent. Once a line would pass the margin, that row and all later rows are
        /// dropped.
        /// </summary>
        private void RenderStackVars(DrawingContext dc, StreamDeckKeyConfig s, string labelPos, string label, double textY, double labelFontSize, double margin, double reservedBottom, string labelFont, string labelWeight, Brush labelBrush)
        {
            var stack = s.StackVars;
            if (stack == null || stack.Count == 0) return;

            // Only a top or centre label pushes rows downwards; a bottom label instead shrinks the
            // space through reservedBottom.
            bool hasLabel = labelPos != "none" && !string.IsNullOrWhiteSpace(label) && (labelPos == "top" || labelPos == "center");
            // Example: a top label at 93 with 114 px text starts the cursor at floor(93 + 57 + 36)
            // = 186. With a one-line bottom label it starts at 512 - 36 - 173 = 303, and with no
            // label at 476.
            double cursor = hasLabel
                ? Math.Floor(textY + Math.Floor(labelFontSize / 2.0) + margin)
                : Math.Floor(KeyCanvas - margin - reservedBottom);

            for (int idx = 0; idx < stack.Count; idx++)
            {
                var item = stack[idx];
                // Disabled rows keep their index, so idx still lines up with StackValues,
                // StackLabels and StackValueTexts.
                if (item == null || !item.Enabled) continue;

                string family = FirstNonEmpty(item.Font, labelFont);
                string weight = FirstNonEmpty(item.FontWeight, labelWeight);
                var brush = string.IsNullOrWhiteSpace(item.Color) ? labelBrush : ParseBrush(item.Color, Colors.White);
                const double minFontPx = 6;
                // A font size of 20 logical gives 71 px, and line height is round(71*1.15) = 82 px
                // (never below 8).
                double fontSizePx = Math.Max(minFontPx, Math.Round((item.FontSize ?? 20) * KeyPx));
                double lineHeight = Math.Max(8, Math.Round(fontSizePx * 1.15));
                // OffsetY shifts where a line is drawn but not the cursor, so it does not change
                // where the rows that follow are placed.
                double offsetY = Math.Round((item.OffsetY ?? 0) * KeyPx);

                double? rawValue = StackValues != null && idx < StackValues.Count ? StackValues[idx] : null;
                // A non-empty override here takes priority over the item's own Label (see
                // replacementLabel below).
                string labelText = StackLabels != null && idx < StackLabels.Count ? (StackLabels[idx] ?? "") : "";
                string format = MarkBreaks(!string.IsNullOrEmpty(item.Format) ? item.Format! : "{value}");
                int defaultDecimals = item.Decimals ?? GetDefaultDecimals(item.SimVar);
                string? renderedValueText = StackValueTexts != null && idx < StackValueTexts.Count ? StackValueTexts[idx] : null;
                string? aliasText = ResolveValueAlias(item.ValueAliases, rawValue);
                bool hasSimVar = !string.IsNullOrWhiteSpace(item.SimVar);
                // Value text is chosen in this order: caller-resolved text, then the nearest
                // ValueAliases label, then numeric formatting if a SimVar is set. With none of
                // these, the {value}/{digit} tokens are removed and the rest of the format is
                // kept.
                string liveFormatted = !string.IsNullOrEmpty(renderedValueText) ? ReplaceFirstValueToken(format, renderedValueText)
                    : aliasText != null ? ReplaceFirstValueToken(format, aliasText)
                    : hasSimVar ? FormatValueWithPadding(format, rawValue, defaultDecimals)
                    : NoValueTokenRegex.Replace(format, "");

                string replacementLabel = !string.IsNullOrEmpty(labelText) ? labelText : (item.Label ?? "");
                string labelReplacement = replacementLabel.Replace("\\n", "\n");

                const double lblDefaultX = 50;
                const double lblDefaultY = 50;
                bool hasLabelCoords = item.LabelX.HasValue || item.LabelY.HasValue;

                // {label} and {index} are substituted after the value, so the text used in their
                // place is never read as a value token.
                liveFormatted = liveFormatted.Replace("{label}", labelReplacement);
                liveFormatted = liveFormatted.Replace("{index}", idx.ToString(CultureInfo.InvariantCulture));
                if (!string.IsNullOrEmpty(item.Prefix))
                    liveFormatted = MarkBreaks(item.Prefix) + liveFormatted;
                if (!string.IsNullOrEmpty(item.Suffix))
                    liveFormatted += MarkBreaks(item.Suffix);
                // A row with no variable and no text of its own falls back to showing its label
                // inline, unless that label is being drawn separately at LabelX/LabelY.
                if (!hasSimVar && string.IsNullOrWhiteSpace(liveFormatted) && !hasLabelCoords)
                    liveFormatted = labelReplacement;

                // Separately positioned label.
                if (hasLabelCoords && !string.IsNullOrEmpty(labelReplacement))
                {
                    double lx0 = Math.Floor(KeyCanvas * (Clamp(item.LabelX ?? lblDefaultX, 0, 100) / 100));
                    double ly0 = Math.Floor(KeyCanvas * (Clamp(item.LabelY ?? lblDefaultY, 0, 100) / 100));
                    double lblFontSizePx = item.LabelFontSize.HasValue
                        ? Math.Max(minFontPx, Math.Round(item.LabelFontSize.Value * KeyPx))
                        : Math.Max(6, Math.Round(fontSizePx * 0.6));
                    var lblBrush = string.IsNullOrWhiteSpace(item.LabelColor) ? brush : ParseBrush(item.LabelColor, Colors.White);
                    var lblLines = SplitLines(labelReplacement);
                    double lblLineH = Math.Round(lblFontSizePx * 1.2);
                    double firstTY = ly0 - (lblLineH * (lblLines.Length - 1)) / 2.0;
                    for (int li = 0; li < lblLines.Length; li++)
                    {
                        var lblRect = DrawAnchored(dc, lblLines[li], family, lblFontSizePx, "normal", lblBrush, lx0, Math.Floor(firstTY + li * lblLineH), AnchorOf(item.LabelAlign));
                        _lcdHitRegions.Add((lblRect, idx, true));
                    }
                }

                if (!string.IsNullOrEmpty(liveFormatted))
                {
                    // Real newlines, which can come in through {label}, are flattened to spaces;
                    // only the marker set by MarkBreaks from the literal backslash-n splits lines.
                    liveFormatted = liveFormatted.Replace("\n", ' '.ToString());
                    var lines = liveFormatted.Split(LineBreak);
                    // custom-pos text-only branch: anchored at item.X/Y centered.
                    if (item.X != null || item.Y != null)
                    {
                        double cx = Math.Floor(KeyCanvas * (Clamp(item.X ?? 50, 0, 100) / 100));
                        double cy = Math.Floor(KeyCanvas * (Clamp(item.Y ?? 50, 0, 100) / 100));
                        double cy0 = cy - (lineHeight * (lines.Length - 1)) / 2.0;
                        for (int ci = 0; ci < lines.Length; ci++)
                        {
                            var r = DrawAnchored(dc, lines[ci], family, fontSizePx, weight, brush, cx, Math.Floor(cy0 + ci * lineHeight), AnchorOf(item.Align));
                            _lcdHitRegions.Add((r, idx, false));
                        }
                        // A custom-positioned row does not take part in the stacked layout, so it
                        // skips the cursor and overflow handling.
                        continue;
                    }

                    bool overflow = false;
                    if (hasLabel)
                    {
                        for (int li = 0; li < lines.Length && !overflow; li++)
                        {
                            // Each line advances half its height before drawing and half after, so
                            // the cursor lands on the line's centre. Floor then Ceiling adds up to
                            // exactly lineHeight for odd heights too.
                            cursor += Math.Floor(lineHeight / 2.0);
                            // The check is made before drawing, so a line whose centre would fall
                            // past 512 - margin is not drawn at all.
                            if (cursor > KeyCanvas - margin) { overflow = true; break; }
                            var r = DrawCentered(dc, lines[li], family, fontSizePx, weight, brush, Math.Floor(KeyCanvas / 2.0), cursor + offsetY);
                            _lcdHitRegions.Add((r, idx, false));
                            cursor += Math.Ceiling(lineHeight / 2.0);
                        }
                    }
                    else
                    {
                        // When stacking upwards the lines are taken last to first, so a multi-line
                        // row still reads top to bottom.
                        for (int li = lines.Length - 1; li >= 0 && !overflow; li--)
                        {
                            cursor -= Math.Floor(lineHeight / 2.0);
                            if (cursor < margin) { overflow = true; break; }
                            var r = DrawCentered(dc, lines[li], family, fontSizePx, weight, brush, Math.Floor(KeyCanvas / 2.0), cursor + offsetY);
                            _lcdHitRegions.Add((r, idx, false));
                            cursor -= Math.Ceiling(lineHeight / 2.0);
                        }
                    }
                    // The first overflow ends the whole layout, including any custom-positioned
                    // rows that come later in the list.
                    if (overflow) break;
                }
            }
        }

        // ---------- LCD (StreamDeckLcdPreviewElement.vue) ----------

        private void RenderLcd(DrawingContext dc)
        {
            _lcdHitRegions.Clear();
            var s = Config ?? new StreamDeckKeyConfig();
            var bg = ParseBrush(s.BgColor, Colors.Black);
            dc.DrawRectangle(bg, null, new Rect(0, 0, LcdWidth, LcdHeight));

            // Icon layer: size and visual center are percentages of the LCD.
            double iw = Clamp(s.IconWidth ?? 80, 0, LcdHeight) / LcdHeight;
            double ih = Clamp(s.IconHeight ?? 80, 0, LcdHeight) / LcdHeight;
            double ix = Clamp(s.IconX ?? 50, 0, LcdHeight) / LcdHeight;
            double iy = Clamp(s.IconY ?? 50, 0, LcdHeight) / LcdHeight;
            if (IconImage != null && !string.Equals(s.IconId, "none", StringComparison.OrdinalIgnoreCase))
            {
                double w = Math.Floor(LcdWidth * iw);
                double h2 = Math.Floor(LcdHeight * ih);
                double x = Math.Floor(LcdWidth * ix - w / 2.0);
                double y = Math.Floor(LcdHeight * iy - h2 / 2.0);
                dc.DrawImage(IconImage, new Rect(x, y, w, h2));
            }

            DrawBorder(dc, s, LcdWidth, LcdHeight, scale: 1.0);

            // Single LCD label
            if (!string.Equals(FirstNonEmpty(s.ShowLabel, "true"), "false", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(s.LcdLabelText))
            {
                string labelText = s.LcdLabelText.Replace("\\n", "\n");
                string labelFamily = FirstNonEmpty(s.Font, "Arial");
                // LCD sizes are already in LCD pixels, so they are used without conversion but
                // never go below 8.
                double labelSize = Math.Max(8, s.FontSize ?? 16);
                string labelWeight = FirstNonEmpty(s.FontWeight, "normal");
                var labelBrush = ParseBrush(FirstNonEmpty(s.FontColor, "#FFFFFF"), Colors.White);
                // The default centre is the middle of the LCD, (100, 50); custom coordinates are
                // clamped to the LCD bounds.
                double labelCX = Clamp(s.LabelX ?? LcdWidth / 2, 0, LcdWidth);
                double labelCY = Clamp(s.LabelY ?? 50, 0, LcdHeight);
                var labelLines = SplitLines(labelText);
                if (labelLines.Length == 1)
                {
                    DrawCentered(dc, labelLines[0], labelFamily, labelSize, labelWeight, labelBrush, labelCX, labelCY);
                }
                else
                {
                    double lineH = Math.Round(labelSize * 1.2);
                    double yStart = labelCY - (lineH * (labelLines.Length - 1)) / 2.0;
                    for (int li = 0; li < labelLines.Length; li++)
                        DrawCentered(dc, labelLines[li], labelFamily, labelSize, labelWeight, labelBrush, labelCX, Math.Floor(yStart + li * lineH));
                }
            }

            // Active branch name, top right
            if (!string.IsNullOrEmpty(ActiveBranchName))
            {
                // Anchored at its right end 4 px in from the right edge, with its centre 11 px
                // from the top.
                DrawAnchored(dc, ActiveBranchName, "Arial", 11,
                    "bold", ParseBrush("#FFA500", Colors.Orange), LcdWidth - 4, 11, TextAnchor.End);
            }

            // Values
            var slots = s.Slots;
            // Slots take priority. Only when there are none are the stack variables turned into
            // slots, carrying over their enabled flag, variable, label, format, decimals and font
            // settings; positions, prefixes and aliases are not copied, so these slots use the
            // default layout.
            if (slots == null || slots.Count == 0)
            {
                if (s.StackVars != null && s.StackVars.Count > 0)
                {
                    // fall back to the stack vars if no slot data is present
                    slots = s.StackVars.Select(it => new StreamDeckLcdSlot { Enabled = it.Enabled, SimVar = it.SimVar, Units = it.Units, Label = it.Label, Format = it.Format, Decimals = it.Decimals, Font = it.Font, FontSize = it.FontSize, FontWeight = it.FontWeight, Color = it.Color }).ToList();
                }
            }
            // A null list here means neither slots nor stack variables exist; an empty list simply
            // draws nothing in the loop below.
            if (slots == null) return;

            for (int idx = 0; idx < slots.Count; idx++)
            {
                var slot = slots[idx];
                // Skipped slots keep their index, so idx still lines up with SlotValues and
                // SlotValueTexts and with the default vertical spacing.
                if (slot == null || !slot.Enabled)
                    continue;

                string slotFamily = FirstNonEmpty(slot.Font, "Arial");
                double slotSize = Math.Max(8, slot.FontSize ?? 20);
                string slotWeight = FirstNonEmpty(slot.FontWeight, "normal");
                var slotBrush = ParseBrush(FirstNonEmpty(slot.Color, "#FFFFFF"), Colors.White);
                double slotX = Clamp(slot.X ?? LcdWidth / 2, 0, LcdWidth);
                // Default rows are 25 px apart: slot 0 at y=25, slot 1 at 50, slot 2 at 75, slot 3
                // at 100; any later slots are clamped to 100.
                double slotY = Clamp(slot.Y ?? 25 + (idx * 25), 0, LcdHeight);

                int dec = slot.Decimals ?? GetDefaultDecimals(slot.SimVar);
                string fmt = MarkBreaks(!string.IsNullOrEmpty(slot.Format) ? slot.Format! : "{value}");
                double? rawVal = SlotValues != null && idx < SlotValues.Count ? SlotValues[idx] : null;
                string? plainText = SlotValueTexts != null && idx < SlotValueTexts.Count ? SlotValueTexts[idx] : null;
                string? aliasText = ResolveValueAlias(slot.ValueAliases, rawVal);
                string liveFormatted;
                // Same order of precedence as for key stack rows, except that resolved text is
                // only inserted when the format has a {value} token; otherwise the format is shown
                // unchanged.
                if (!string.IsNullOrEmpty(plainText))
                    liveFormatted = ValueTokenRegex.IsMatch(fmt) ? ReplaceFirstValueToken(fmt, plainText) : fmt;
                else if (aliasText != null)
                    liveFormatted = ReplaceFirstValueToken(fmt, aliasText);
                else if (!string.IsNullOrWhiteSpace(slot.SimVar))
                    liveFormatted = FormatValueWithPadding(fmt, rawVal, dec);
                else
                    liveFormatted = NoValueTokenRegex.Replace(fmt, "");
                if (!string.IsNullOrEmpty(slot.Prefix))
                    liveFormatted = MarkBreaks(slot.Prefix) + liveFormatted;
                if (!string.IsNullOrEmpty(slot.Suffix))
                    liveFormatted += MarkBreaks(slot.Suffix);

                {
                    // Each slot's label is drawn separately, by default 16 px above its value (but
                    // at least y=4) and in 60% of the value font size; e.g. slot 0 puts a 12 px
                    // label at y=9.
                    string label = (slot.Label ?? "").Replace("\\n", "\n");
                    if (!string.IsNullOrEmpty(label))
                    {
                        double labelSize = slot.LabelFontSize ?? Math.Max(8, Math.Floor(slotSize * 0.6));
                        var lblBrush = string.IsNullOrWhiteSpace(slot.LabelColor) ? slotBrush : ParseBrush(slot.LabelColor, Colors.White);
                        double lx = Clamp(slot.LabelX ?? slotX, 0, LcdWidth);
                        double ly = Clamp(slot.LabelY ?? Math.Max(4, slotY - 16), 0, LcdHeight);
                        var labelLines = SplitLines(label);
                        if (labelLines.Length == 1)
                        {
                            var lblRect = DrawAnchored(dc, labelLines[0], slotFamily, labelSize, "normal", lblBrush, lx, ly, AnchorOf(slot.LabelAlign));
                            _lcdHitRegions.Add((lblRect, idx, true));
                        }
                        else
                        {
                            double lblLineH = Math.Round(labelSize * 1.2);
                            double lblY0 = ly - (lblLineH * (labelLines.Length - 1)) / 2.0;
                            for (int li = 0; li < labelLines.Length; li++)
                            {
                                var lblRect = DrawAnchored(dc, labelLines[li], slotFamily, labelSize, "normal", lblBrush, lx, Math.Floor(lblY0 + li * lblLineH), AnchorOf(slot.LabelAlign));
                                _lcdHitRegions.Add((lblRect, idx, true));
                            }
                        }
                    }
                }

                // Only the MarkBreaks marker splits value lines; they are spaced 1.2x the font
                // size and centred as a block on slotY.
                var lines = liveFormatted.Split(LineBreak);
                double lh = Math.Round(slotSize * 1.2);
                double y0 = slotY - (lh * (lines.Length - 1)) / 2.0;
                for (int li = 0; li < lines.Length; li++)
                {
                    var r = DrawAnchored(dc, lines[li], slotFamily, slotSize, slotWeight, slotBrush, slotX, Math.Floor(y0 + li * lh), AnchorOf(slot.Align));
                    _lcdHitRegions.Add((r, idx, false));
                }
            }
        }

        // ---------- Shared helpers ----------

        /// <summary>Turns literal "\n" sequences into the LCD line-break marker.</summary>
        private static string MarkBreaks(string? s)
            => (s ?? "").Replace("\\n", LineBreak.ToString());

        /// <summary>
        /// "left" and "right" (trimmed, case-insensitive) pick Start and End; anything else,
        /// including null or "center", gives Middle.
        /// </summary>
        private static TextAnchor AnchorOf(string? align)
            => (align ?? "").Trim().ToLowerInvariant() switch
            {
                "left" => TextAnchor.Start,
                "right" => TextAnchor.End,
                _ => TextAnchor.Middle,
            };

        /// <summary>
        /// Shorthand for centring text on x; the text is also vertically centred on y.
        /// </summary>
        private Rect DrawCentered(DrawingContext dc, string text, string family, double size, string weight, Brush brush, double x, double y)
            => DrawAnchored(dc, text, family, size, weight, brush, x, y, TextAnchor.Middle);

        /// <summary>
        /// Draws one line so that y is its vertical centre and x is its left edge, right edge or
        /// middle, according to anchor. The returned bounds are in the same native units as the
        /// drawing and are what the hit regions store. Empty text draws nothing and returns
        /// Rect.Empty.
        /// </summary>
        private Rect DrawAnchored(DrawingContext dc, string text, string family, double size, string weight, Brush brush, double x, double y, TextAnchor anchor)
        {
            if (string.IsNullOrEmpty(text)) return Rect.Empty;
            var ft = new FormattedText(
                text,
                CultureInfo.InvariantCulture,
                System.Windows.FlowDirection.LeftToRight,
                new Typeface(new FontFamily(family), FontStyles.Normal, ParseWeight(weight), FontStretches.Normal),
                size,
                brush,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);

            double dx = anchor switch
            {
                TextAnchor.Start => 0,
                TextAnchor.End => ft.Width,
                _ => ft.Width / 2.0
            };
            var origin = new Point(x - dx, y - ft.Height / 2.0);
            dc.DrawText(ft, origin);
            return new Rect(origin, new Size(ft.Width, ft.Height));
        }

        /// <summary>
        /// Maps CSS-style weight names and a few numeric weights to WPF weights; blank or unlisted
        /// values fall back to Normal.
        /// </summary>
        private static FontWeight ParseWeight(string weight)
        {
            if (string.IsNullOrWhiteSpace(weight)) return FontWeights.Normal;
            return weight.Trim().ToLowerInvariant() switch
            {
                "bold" => FontWeights.Bold,
                "600" or "semibold" => FontWeights.SemiBold,
                "500" or "medium" => FontWeights.Medium,
                "300" or "light" => FontWeights.Light,
                "thin" or "100" => FontWeights.Thin,
                _ => FontWeights.Normal,
            };
        }

        /// <summary>
        /// \r\n and lone \r are turned into \n first, so text from any platform splits into the
        /// same lines.
        /// </summary>
        private static string[] SplitLines(string text)
            => text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');

        /// <summary>
        /// Accepts anything ColorConverter understands, such as "#RRGGBB", "#AARRGGBB" or named
        /// colours. Blank input or a failed parse gives the fallback colour instead. Returned
        /// brushes are frozen, so they cannot be changed later and can be shared.
        /// </summary>
        private static Brush ParseBrush(string? hex, Color fallback)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(hex))
                {
                    var c = (Color)ColorConverter.ConvertFromString(hex.Trim())!;
                    var b = new SolidColorBrush(c);
                    b.Freeze();
                    return b;
                }
            }
            catch { /* fall through */ }
            var fb = new SolidColorBrush(fallback);
            fb.Freeze();
            return fb;
        }

        /// <summary>
        /// Limits n to the range min..max; e.g. Clamp(150, 0, 100) is 100.
        /// </summary>
        private static double Clamp(double n, double min, double max) => Math.Max(min, Math.Min(max, n));

        /// <summary>
        /// Draws the enabled border edges with the configured width and inset,
        /// scaled to the canvas.
        /// </summary>
        private static void DrawBorder(DrawingContext dc, StreamDeckKeyConfig s, double w, double h, double scale)
        {
            bool t = s.BorderTop ?? false;
            bool b = s.BorderBottom ?? false;
            bool l = s.BorderLeft ?? false;
            bool r = s.BorderRight ?? false;
            if (!t && !b && !l && !r) return;

            var brush = ParseBrush(FirstNonEmpty(s.BorderColor, "#FFFFFF"), Colors.White);
            const double width = 4, inset = 0;
            // Width is clamped to 1..40 logical units before scaling and never ends up under 1 px;
            // inset is clamped to 0..40.
            double bw = Math.Max(1, Math.Round(Clamp(s.BorderWidth ?? width, 1, 40) * scale));
            double bi = Math.Round(Clamp(s.BorderInset ?? inset, 0, 40) * scale);
            double left = l ? bi : 0;
            double right = r ? w - bi : w;
            double top = t ? bi : 0;
            double bottom = b ? h - bi : h;

            if (t) dc.DrawRectangle(brush, null, new Rect(left, bi, Math.Max(0, right - left), bw));
            if (b) dc.DrawRectangle(brush, null, new Rect(left, h - bi - bw, Math.Max(0, right - left), bw));
            if (l) dc.DrawRectangle(brush, null, new Rect(bi, top, bw, Math.Max(0, bottom - top)));
            if (r) dc.DrawRectangle(brush, null, new Rect(w - bi - bw, top, bw, Math.Max(0, bottom - top)));
        }

        /// <summary>
        /// Whitespace-only values are skipped like null ones; if nothing qualifies the result is
        /// "", which callers avoid by passing a literal as the last argument.
        /// </summary>
        private static string FirstNonEmpty(params string?[] values)
        {
            foreach (var v in values)
                if (!string.IsNullOrWhiteSpace(v)) return v!;
            return "";
        }

        /// <summary>
        /// When decimals is unset, fall back to a default that matches the
        /// variable's display precision (frequencies = 3, everything else = 0).
        /// </summary>
        private static int GetDefaultDecimals(string? simVar)
        {
            if (string.IsNullOrEmpty(simVar)) return 0;
            var v = simVar.ToUpperInvariant();
            if (v.Contains("COM ACTIVE") || v.Contains("COM STANDBY") || v.Contains("COM1") || v.Contains("COM2") || v.Contains("COM3") ||
                v.Contains("NAV ACTIVE") || v.Contains("NAV STANDBY") || v.Contains("NAV1") || v.Contains("NAV2") ||
                v.Contains("ADF ACTIVE") || v.Contains("ADF STANDBY") || v.Contains("ADF1") || v.Contains("ADF2") ||
                v.Contains("FREQUENCY"))
                return 3;
            return 0;
        }

        // ---- {value:N} texts + ValueAliases buckets ----

        private static List<(double Value, string Label)> ParseValueAliases(string? spec)
        {
            var list = new List<(double Value, string Label)>();
            if (string.IsNullOrWhiteSpace(spec)) return list;
            foreach (var part in Regex.Split(spec, @"[,\n;]+"))
            {
                int eq = part.IndexOf('=');
                if (eq < 0) continue;
                var k = part[..eq].Trim();
                var lab = part[(eq + 1)..].Trim();
                if (k.Length == 0 || lab.Length == 0) continue;
                if (double.TryParse(k, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                    list.Add((v, lab));
            }
            return list;
        }

        /// <summary>
        /// Returns the label whose key is closest to the value. Example: with "0=OFF,1=ON", 0.8
        /// gives "ON", while 0.5 is equally far from both and gives "OFF" because OrderBy keeps
        /// list order for ties. Returns null when there is no value or no valid pair.
        /// </summary>
        private static string? ResolveValueAlias(string? spec, double? rawVal)
        {
            if (!rawVal.HasValue) return null;
            var pairs = ParseValueAliases(spec);
            if (pairs.Count == 0) return null;
            // Nearest alias wins; ties keep list order.
            return pairs.OrderBy(p => Math.Abs(p.Value - rawVal.Value)).ThenBy(p => 0).First().Label;
        }
        /// <summary>Replaces the first {value[:0]...} occurrence without interpreting $ as regex group ref.</summary>
        private static string ReplaceFirstValueToken(string format, string replacement)
        {
            // Use one-time MatchEvaluator replacement to avoid $ semantics.
            return ValueTokenRegex.Replace(format, _ => replacement, 1);
        }

        /// <summary>
        /// Fills the first {digit:n} or {value[:0...]} token: {digit:n} picks the
        /// n-th digit of the integer magnitude, {value} uses the given decimals and
        /// zero-pads the integer part to the number of zeros in the token.
        /// </summary>
        private static string FormatValueWithPadding(string format, double? rawVal, int decimals)
        {
            // An empty format is treated as plain {value}.
            if (string.IsNullOrEmpty(format)) format = "{value}";

            // {digit:n} — single digit of the magnitude.
            var dm = DigitTokenRegex.Match(format);
            if (dm.Success)
            {
                // With no value, only the first {digit:n} token becomes "-".
                if (!rawVal.HasValue) return DigitTokenRegex.Replace(format, "-", 1);
                // Uses the integer part of the absolute value: 1234.7 gives "1234", so {digit:2}
                // shows "2". A position past the last digit shows nothing.
                string digits = Math.Floor(Math.Abs(rawVal.Value)).ToString("F0", CultureInfo.InvariantCulture);
                int idx = int.Parse(dm.Groups[1].Value, CultureInfo.InvariantCulture) - 1;
                string ch = (idx >= 0 && idx < digits.Length) ? digits[idx].ToString() : "";
                return DigitTokenRegex.Replace(format, _ => ch, 1);
            }

            var pm = PaddingTokenRegex.Match(format);
            if (!pm.Success) return format; // no {value}/{digit} token

            // zeros is null for plain {value}, so no padding is applied.
            string? zeros = pm.Groups[1].Success ? pm.Groups[1].Value : null;
            // Without a value the token renders as "---".
            string textRepl = "---";
            if (rawVal.HasValue)
            {
                double vVal = rawVal.Value;
                // Formats with fixed decimals in invariant culture; a negative decimals count is
                // treated as 0.
                string s = vVal.ToString("F" + Math.Max(0, decimals).ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                if (!string.IsNullOrEmpty(zeros))
                {
                    int target = zeros.Length;
                    bool neg = vVal < 0;
                    // The sign is taken off before padding and put back afterwards: -7.2 with one
                    // decimal and {value:000} becomes "-007.2". Integer parts already longer than
                    // the zero count are left as they are.
                    string abs = neg ? s[1..] : s;
                    var parts = abs.Split('.');
                    string intPart = parts[0].PadLeft(target, '0');
                    s = (neg ? "-" : "") + intPart + (parts.Length > 1 ? "." + parts[1] : "");
                }
                textRepl = s;
            }
            // The padded or "---" text goes through ReplaceFirstValueToken, so any later {value}
            // tokens stay in the output unchanged.
            return ReplaceFirstValueToken(format, textRepl);
        }
    }
}
