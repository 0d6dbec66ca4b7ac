using System;
using System.IO;
using System.Linq;
using SkiaSharp;

namespace HangarControl.Services.StreamDeck;

/// <summary>
/// IconLibrary - Generates toggle switch icons for Stream Deck buttons.
/// </summary>
public partial class IconLibrary
{
    /// <summary>
    /// Created once at type initialization and shared by every caller, so the drawing methods must
    /// not keep per-call state on the instance.
    /// </summary>
    public static IconLibrary Instance { get; } = new IconLibrary();

    /// <summary>
    /// Draws a 3-position rocker with vertically stacked cells; the active cell
    /// is lit in the given color.
    /// </summary>
    private void DrawThreePosRockerV(SKCanvas canvas, float size, float margin, IconRenderOptions options, string color, int pos)
    {
        DrawMilPlate(canvas, size, margin);
        // The plate sits size*0.055 inside the margin; at size 72 that adds about 3.96 px on each
        // side.
        float plateInset = margin + size * 0.055f;
        SKRect plate = new SKRect(plateInset, plateInset, size - plateInset, size - plateInset);
        // Each cell takes a third of the plate height. The insets below leave about 1 px above and
        // below each cell, so neighbours are separated by about 2 px at size 72.
        float cellH = plate.Height / 3f;
        // The state flag only dims or brightens the lit cell's alpha; which cell is lit comes from
        // pos alone.
        bool on = options.ShowStateIndicator;

        // Recessed window.
        using (var recess = new SKPaint { IsAntialias = true, Color = Hx("#0a0c0e") })
        {
            // The dark recess is filled first so the gaps between cells show through as dark
            // seams.
            canvas.DrawRoundRect(plate, size * 0.045f, size * 0.045f, recess);
        }

        for (int i = 0; i < 3; i++)
        {
            SKRect cell = new SKRect(plate.Left + size * 0.022f, plate.Top + i * cellH + size * 0.014f,
                plate.Right - size * 0.022f, plate.Top + (i + 1) * cellH - size * 0.014f);
            // A pos outside 0–2 matches no cell, so all three are drawn unlit.
            bool active = i == pos;
            if (active)
            {
                // The blurred glow goes down before the solid fill so the halo shows only around
                // the cell's edges.
                using (var glow = new SKPaint { IsAntialias = true, Color = Hx(color).WithAlpha((byte)(on ? 180 : 80)), MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, size * 0.055f) })
                {
                    canvas.DrawRoundRect(cell, size * 0.03f, size * 0.03f, glow);
                }
                using (var fill = new SKPaint { IsAntialias = true, Shader = SKShader.CreateLinearGradient(new SKPoint(cell.Left, cell.Top), new SKPoint(cell.Left, cell.Bottom), new[] { Hx(color).WithAlpha((byte)(on ? 255 : 150)), Hx(color).WithAlpha((byte)(on ? 185 : 95)) }, SKShaderTileMode.Clamp) })
                {
                    canvas.DrawRoundRect(cell, size * 0.03f, size * 0.03f, fill);
                }
            }
            else
            {
                using (var fill = new SKPaint { IsAntialias = true, Shader = SKShader.CreateLinearGradient(new SKPoint(cell.Left, cell.Top), new SKPoint(cell.Left, cell.Bottom), new[] { Hx("#2a2e32"), Hx("#16191b") }, SKShaderTileMode.Clamp) })
                {
                    canvas.DrawRoundRect(cell, size * 0.03f, size * 0.03f, fill);
                }
            }
            // Legend: grey glyph, dark glyph on the active cell.
            SKColor legend = active ? Hx("#000000").WithAlpha(200) : Hx("#7d848a");
            // The outer cells take glyph codes 0 and 2, and the middle takes 1, the same middle
            // code as the horizontal rocker.
            DrawDirectionGlyph(canvas, size, cell.MidX, cell.MidY, size * 0.075f, i == 0 ? 0 : (i == 2 ? 2 : 1), legend);
        }
        // The border is stroked last so it covers the rounded edges of the cells and the recess.
        using (var border = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = Hx("#4d5257"), StrokeWidth = size * 0.018f })
        {
            canvas.DrawRoundRect(plate, size * 0.045f, size * 0.045f, border);
        }
    }

    private void DrawThreePosRockerH(SKCanvas canvas, float size, float margin, IconRenderOptions options, string color, int pos)
    {
        DrawMilPlate(canvas, size, margin);
        float plateInset = margin + size * 0.055f;
        SKRect plate = new SKRect(plateInset, plateInset, size - plateInset, size - plateInset);
        // Same layout as the vertical rocker turned on its side: three columns with the same
        // insets swapped between axes.
        float cellW = plate.Width / 3f;
        bool on = options.ShowStateIndicator;

        using (var recess = new SKPaint { IsAntialias = true, Color = Hx("#0a0c0e") })
        {
            canvas.DrawRoundRect(plate, size * 0.045f, size * 0.045f, recess);
        }

        for (int i = 0; i < 3; i++)
        {
            SKRect cell = new SKRect(plate.Left + i * cellW + size * 0.014f, plate.Top + size * 0.022f,
                plate.Left + (i + 1) * cellW - size * 0.014f, plate.Bottom - size * 0.022f);
            bool active = i == pos;
            if (active)
            {
                using (var glow = new SKPaint { IsAntialias = true, Color = Hx(color).WithAlpha((byte)(on ? 180 : 80)), MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, size * 0.055f) })
                {
                    canvas.DrawRoundRect(cell, size * 0.03f, size * 0.03f, glow);
                }
                // Unlike the vertical rocker, this gradient runs corner to corner, from top-left
                // to bottom-right.
                using (var fill = new SKPaint { IsAntialias = true, Shader = SKShader.CreateLinearGradient(new SKPoint(cell.Left, cell.Top), new SKPoint(cell.Right, cell.Bottom), new[] { Hx(color).WithAlpha((byte)(on ? 255 : 150)), Hx(color).WithAlpha((byte)(on ? 185 : 95)) }, SKShaderTileMode.Clamp) })
                {
                    canvas.DrawRoundRect(cell, size * 0.03f, size * 0.03f, fill);
                }
            }
            else
            {
                using (var fill = new SKPaint { IsAntialias = true, Shader = SKShader.CreateLinearGradient(new SKPoint(cell.Left, cell.Top), new SKPoint(cell.Right, cell.Bottom), new[] { Hx("#2a2e32"), Hx("#16191b") }, SKShaderTileMode.Clamp) })
                {
                    canvas.DrawRoundRect(cell, size * 0.03f, size * 0.03f, fill);
                }
            }
            SKColor legend = active ? Hx("#000000").WithAlpha(200) : Hx("#7d848a");
            // The outer columns use glyph codes 3 and 4, and the middle keeps code 1.
            DrawDirectionGlyph(canvas, size, cell.MidX, cell.MidY, size * 0.07f, i == 0 ? 3 : (i == 2 ? 4 : 1), legend);
        }
        using (var border = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = Hx("#4d5257"), StrokeWidth = size * 0.018f })
        {
            canvas.DrawRoundRect(plate, size * 0.045f, size * 0.045f, border);
        }
    }

    // =========================================================================
    // 3-position rotary knob — fixed detents at -150/-90/-30 degrees.
    // =========================================================================
    private void DrawThreePosRotary(SKCanvas canvas, float size, float margin, IconRenderOptions options, string color, int pos)
    {
        DrawMilPlate(canvas, size, margin);
        DrawMilScrews(canvas, size, margin);
        // The dial centre sits slightly below the middle, at 52% of size, which leaves room above
        // it for the tick ring.
        float cx = size * 0.50f, cy = size * 0.52f;
        float arcR = size * 0.36f;          // detent ticks ring
        float dialR = size * 0.225f;        // embossed dial disc
        bool on = options.ShowStateIndicator;

        // Fixed detent ticks: -150, -90, -30.
        for (int i = 0; i < 3; i++)
        {
            // Skia's y axis points down, so -90° is straight up, -150° is upper-left and -30° is
            // upper-right. Detents are 60° apart.
            double deg = -150 + 60 * i;
            double r = Math.PI / 180.0 * deg;
            // Ticks span from 80% to 100% of arcR. At size 72, arcR is 25.92, so a tick runs from
            // about 20.7 px to 25.9 px out from the centre.
            float ix = cx + (float)Math.Cos(r) * arcR * 0.8f, iy = cy + (float)Math.Sin(r) * arcR * 0.8f;
            float ox = cx + (float)Math.Cos(r) * arcR, oy = cy + (float)Math.Sin(r) * arcR;
            bool active = i == pos;
            if (active)
            {
                // The blurred copy of the active tick is drawn under the sharp tick to give it a
                // glow.
                using (SKPaint glow = new SKPaint { IsAntialias = true, Color = Hx(color).WithAlpha(on ? (byte)180 : (byte)90), MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, size * 0.05f) })
                    canvas.DrawLine(ix, iy, ox, oy, glow);
            }
            using (var tickPaint = new SKPaint { IsAntialias = true, Color = active ? Hx(color).WithAlpha(on ? (byte)255 : (byte)175) : Hx("#565c61"), StrokeWidth = size * (active ? 0.030f : 0.020f), StrokeCap = SKStrokeCap.Round })
                canvas.DrawLine(ix, iy, ox, oy, tickPaint);
        }

        // The dial itself: embossed disc, radial knurling, and the active pointer.
        using (var shadow = new SKPaint { IsAntialias = true, Color = Hx("#000000").WithAlpha(170), MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, size * 0.045f) })
            canvas.DrawCircle(cx, cy + size * 0.018f, dialR, shadow);
        using (var fill = new SKPaint { IsAntialias = true, Shader = SKShader.CreateLinearGradient(new SKPoint(cx, cy - dialR), new SKPoint(cx, cy + dialR), new[] { Hx("#4a5055"), Hx("#1c1f22") }, SKShaderTileMode.Clamp) })
            canvas.DrawCircle(cx, cy, dialR, fill);
        using (var knurl = new SKPaint { IsAntialias = true, Color = Hx("#0e1012"), StrokeWidth = size * 0.014f, StrokeCap = SKStrokeCap.Round })
        {
            // There are 18 knurl lines at 20° steps, covering the full 360°. They run along the
            // outer 20% of the dial radius.
            for (int s = 0; s < 18; s++)
            {
                double a = Math.PI / 180.0 * (s * 20);
                float x0 = cx + (float)Math.Cos(a) * dialR * 0.8f, y0 = cy + (float)Math.Sin(a) * dialR * 0.8f;
                float x1 = cx + (float)Math.Cos(a) * dialR, y1 = cy + (float)Math.Sin(a) * dialR;
                canvas.DrawLine(x0, y0, x1, y1, knurl);
            }
        }
        // This uses the same angle formula as the detent ticks, so the pointer lines up with the
        // lit tick. Change both together.
        double ptr = Math.PI / 180.0 * (-150 + 60 * pos);
        using (var pointer = new SKPaint { IsAntialias = true, Color = Hx(color).WithAlpha(on ? (byte)255 : (byte)185), StrokeWidth = size * 0.032f, StrokeCap = SKStrokeCap.Round })
        {
            canvas.DrawLine(cx, cy, cx + (float)Math.Cos(ptr) * dialR * 0.88f, cy + (float)Math.Sin(ptr) * dialR * 0.88f, pointer);
        }
        using (var ringStroke = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = Hx("#0a0c0e"), StrokeWidth = size * 0.012f })
            canvas.DrawCircle(cx, cy, dialR, ringStroke);
    }

    // =========================================================================
    // 3-position slide switch — a badge travels a horizontal track to one of
    // three detents.
    // =========================================================================
    private void DrawThreePosSlide(SKCanvas canvas, float size, float margin, IconRenderOptions options, string color, int pos)
    {
        DrawMilPlate(canvas, size, margin);
        DrawMilScrews(canvas, size, margin);
        // The track is vertically centred at 46% of size with a height of 24% of size, which is
        // 17.28 px at size 72. Its ends are rounded by half the height.
        float cy = size * 0.46f, trackH = size * 0.24f;
        SKRect track = new SKRect(margin + size * 0.13f, cy - trackH / 2f, size - margin - size * 0.13f, cy + trackH / 2f);

        // Recessed track well (dark, with tooth lines).
        float radius = trackH / 2f;
        bool on = options.ShowStateIndicator;
        using (var well = new SKPaint { IsAntialias = true, Shader = SKShader.CreateLinearGradient(new SKPoint(track.Left, track.Top), new SKPoint(track.Left, track.Bottom), new[] { Hx("#08090b"), Hx("#212528") }, SKShaderTileMode.Clamp) })
            canvas.DrawRoundRect(track, radius, radius, well);

        // The end notches sit 0.62*trackH inside the track ends, about 10.7 px at size 72. The
        // badge's half-width is only 0.43*trackH, so the badge stays inside the rounded ends.
        float x0 = track.Left + trackH * 0.62f, x1 = track.Right - trackH * 0.62f;
        for (int i = 0; i < 3; i++)
        {
            float nx = x0 + (x1 - x0) * (i / 2f);
            using var tick = new SKPaint { IsAntialias = true, Color = Hx("#000000").WithAlpha(170), StrokeWidth = size * 0.014f, StrokeCap = SKStrokeCap.Round };
            canvas.DrawLine(nx, track.Top + trackH * 0.22f, nx, track.Bottom - trackH * 0.22f, tick);
        }

        // The sliding badge.
        float bw = trackH * 0.86f, bh = trackH * 1.24f;
        // This is the same interpolation as the notches: pos 0 puts the badge at x0, pos 1 at the
        // midpoint and pos 2 at x1, so the badge always lands on a notch.
        float bc = x0 + (x1 - x0) * (pos / 2f);
        // The badge is 1.24 times the track height, so it overhangs the track by 0.12*trackH above
        // and below.
        SKRect badge = new SKRect(bc - bw / 2f, cy - bh / 2f, bc + bw / 2f, cy + bh / 2f);
        // A blurred black shadow under the badge lifts it off the track well.
        using (var badgeGlow = new SKPaint { IsAntialias = true, Color = Hx("#000000").WithAlpha(180), MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, size * 0.035f) })
            canvas.DrawRoundRect(badge, size * 0.03f, size * 0.03f, badgeGlow);

        using (var badgeFill = new SKPaint { IsAntialias = true, Shader = SKShader.CreateLinearGradient(new SKPoint(badge.Left, badge.Top), new SKPoint(badge.Left, badge.Bottom), new[] { Hx("#cfd5da"), Hx("#7c8288"), Hx("#41474c") }, new[] { 0f, 0.45f, 1f }, SKShaderTileMode.Clamp) })
            canvas.DrawRoundRect(badge, size * 0.03f, size * 0.03f, badgeFill);

        using (var grip = new SKPaint { IsAntialias = true, Color = Hx("#22262a").WithAlpha(190), StrokeWidth = size * 0.012f, StrokeCap = SKStrokeCap.Round })
        {
            for (int i = -1; i <= 1; i++)
            {
                // Three grip lines are drawn at the badge centre and at ±24% of the badge width.
                float gx = bc + i * bw * 0.24f;
                canvas.DrawLine(gx, badge.Top + bh * 0.22f, gx, badge.Bottom - bh * 0.22f, grip);
            }
        }
        using (var ringStroke = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = Hx("#0d0f11"), StrokeWidth = size * 0.012f })
            canvas.DrawRoundRect(badge, size * 0.03f, size * 0.03f, ringStroke);

        // Position ticks.
        DrawPosTicksHorizontal(canvas, size, margin, pos, color, on);
    }

    /// <summary>
    /// Draws a guarded toggle switch: a red guard arc over the lever when off,
    /// the lever, and a label.
    /// </summary>
    private void DrawGuardedSwitch(SKCanvas canvas, float size, float margin, IconRenderOptions options, string color, string label)
    {
        // In this method every offset and stroke width except the label size is in absolute pixels
        // and does not scale with size.
        float centerX = size / 2, centerY = size / 2;

        // Switch body
        using (var bg = new SKPaint { IsAntialias = true, Color = SKColor.Parse("#1a1a1a") })
            canvas.DrawRoundRect(new SKRect(margin, margin, size - margin, size - margin), 4, 4, bg);

        // Guard bar
        bool isOn = options.ShowStateIndicator;
        // The guard arc is drawn only in the off state, so an on switch shows the lever without
        // its guard.
        if (!isOn)
        {
            // A start angle of 180° with a 180° sweep draws the upper half of the oval, from left
            // across the top to right.
            using (var guard = new SKPaint { IsAntialias = true, Color = SKColor.Parse("#ff0000"), Style = SKPaintStyle.Stroke, StrokeWidth = 3 })
                canvas.DrawArc(new SKRect(centerX - 20, centerY - 25, centerX + 20, centerY + 15), 180, 180, false, guard);
        }

        // Toggle lever
        float leverY = isOn ? centerY - 10 : centerY + 10;
        // The lever knob is 10 px above centre when on and 10 px below when off. It takes the
        // state color only when on.
        using (var lever = new SKPaint { IsAntialias = true, Color = isOn ? SKColor.Parse(color) : SKColor.Parse("#666666") })
        {
            canvas.DrawCircle(centerX, leverY, 6, lever);
            // DrawRect takes x, y, width and height here, so the stem is 4 px wide and 15 px tall,
            // hanging down from the knob centre.
            canvas.DrawRect(centerX - 2, leverY, 4, 15, lever);
        }

        // Label
        using (var text = new SKPaint { Color = SKColor.Parse("#cccccc"), TextSize = size * 0.12f, IsAntialias = true, TextAlign = SKTextAlign.Center, Typeface = SKTypeface.FromFamilyName("Arial", weight: SKFontStyleWeight.Bold, width: SKFontStyleWidth.Normal, slant: SKFontStyleSlant.Upright) })
            canvas.DrawText(label, centerX, size - margin - 8, text);
    }

    /// <summary>
    /// Draws a placeholder for unknown/unimplemented icons
    /// </summary>
    private void DrawPlaceholder(SKCanvas canvas, float size, float margin, string iconId)
    {
        using var paint = new SKPaint { Color = SKColor.Parse("#333333"), IsAntialias = true };
        // The third and fourth arguments are width and height, so subtracting margin twice leaves
        // an equal margin on every side.
        canvas.DrawRect(margin, margin, size - margin * 2, size - margin * 2, paint);
    }

    /// <summary>
    /// Renders a blank dark-charcoal PNG of the given size as a fallback icon.
    /// </summary>
    private byte[] RenderPlaceholder(int width, int height)
    {
        // The surface uses the platform's default color type, and the whole area is cleared to the
        // fallback color.
        using var surface = SKSurface.Create(new SKImageInfo(width, height));
        var canvas = surface.Canvas;
        canvas.Clear(SKColor.Parse("#1a1a1a"));

        using var image = surface.Snapshot();
        // PNG is lossless, so the fallback image comes out exactly as drawn.
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    // ===== USER ICON LIBRARY =====

    // Path to user icon library folder
    private static readonly string UserIconsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HangarControl", "UserIcons");

}

/// <summary>
/// Defines an icon in the library with its metadata.
/// </summary>
public class IconDefinition
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public IconCategory Category { get; set; }
    /// <summary>
    /// When set, this overrides the enum name in DisplayCategory. An empty string still counts as
    /// set, because ?? only falls back on null.
    /// </summary>
    public string? CategoryName { get; set; }
    public IconShape Shape { get; set; }
    
    /// <summary>
    /// Number of positions this switch has (2 for ON/OFF, 3 for 3-way, etc.)
    /// Rotary switches typically have more positions (0-10 = 11 positions)
    /// </summary>
    public int PositionCount { get; set; } = 1;
    
    /// <summary>
    /// Whether this icon supports showing ON/OFF state indicator
    /// </summary>
    public bool SupportsStateIndicator { get; set; }
    
    /// <summary>
    /// Preferred quadrant for the state indicator (used when user doesn't specify)
    /// </summary>
    public IndicatorPosition DefaultIndicatorPosition { get; set; }
    
    /// <summary>
    /// SimVar name if this is for a simulator event (e.g., "Battery Master Switch")
    /// </summary>
    public string? DefaultSimVar { get; set; }
    
    /// <summary>
    /// Suggested SimVar units (e.g., "Bool", "Enum", "Number")
    /// </summary>
    public string? DefaultSimVarUnits { get; set; }

    /// <summary>
    /// Display name for the category (handles both built-in and custom categories)
    /// </summary>
    public string DisplayCategory => CategoryName ?? Category.ToString();
}

/// <summary>
/// Options for rendering an icon.
/// </summary>
public class IconRenderOptions
{
    /// <summary>
    /// At 72 px, the size-relative factors in the drawing methods give the pixel figures quoted in
    /// their comments.
    /// </summary>
    public int Size { get; set; } = 72;
    public string BackgroundColor { get; set; } = "#1a1a1a";  // Dark background
    public string IconColor { get; set; } = "#ffffff";        // White icon
    public string StateColor { get; set; } = "#00ff00";       // Green for ON state
    public string LabelColor { get; set; } = "#ffffff";       // White label text
    
    /// <summary>
    /// Whether to show the ON/OFF state indicator
    /// </summary>
    public bool ShowStateIndicator { get; set; }
    
    /// <summary>
    /// Which position of the switch is currently active (0-based index).
    /// For 2-position switches: 0=OFF, 1=ON
    /// For 3-position switches: 0=left, 1=center, 2=right
    /// For rotary: 0=OFF, 1-9=positions, 10=MAX
    /// </summary>
    public int? Position { get; set; }
    
    /// <summary>
    /// Where to show the state indicator on the icon
    /// </summary>
    public IndicatorPosition IndicatorPosition { get; set; }
    
    /// <summary>
    /// Text overlay to display on the icon (e.g., "ON", "OFF", FMOD events)
    /// </summary>
    public string? LabelOverlay { get; set; }
    
    /// <summary>
    /// Custom label text for "ON" state. If not set, uses ExecuteCalculator output or "ON" as default.
    /// Used with complex ExecuteCalculator codes that produce non-standard values.
    /// </summary>
    public string? OnText { get; set; }
    
    /// <summary>
    /// Custom label text for "OFF" state. If not set, uses ExecuteCalculator output or "OFF" as default.
    /// Used with complex ExecuteCalculator codes that produce non-standard values.
    /// </summary>
    public string? OffText { get; set; }
    
    /// <summary>
    /// Skip cache lookup/save.
    /// </summary>
    public bool NoCache { get; set; }
}
