/*
 * Draws panel frames into a single 320×240 BGRA bitmap through one shared canvas. Each centred
 * slide saves the canvas, moves the origin to the panel centre (160, 120), rotates by the given
 * degrees, draws centre-aligned text and then restores. DrawIdle, DrawClock, DrawPcStats and
 * DrawIdentify clear the frame themselves. DrawPicture and DrawMessage draw over whatever is
 * already there, so the caller calls Clear first when it wants a blank frame. DrawButtonLabels,
 * DrawWarningBorder and DrawIdentify use plain, unrotated panel coordinates. CopyFrame then turns
 * the finished bitmap into bottom-up BGR bytes for the device.
 */
using HangarControl.Services.LogitechFip;
using SkiaSharp;

namespace HangarControl.Services.LogitechFip;

/// <summary>
/// Paints one 320×240 FIP frame. Content is drawn around the panel's
/// centre, turned by the panel's own rotation.
/// </summary>
public sealed class FipPainter : IDisposable
{
    private static readonly SKColor Accent = new(0xC0, 0x40, 0x00);
    /// <summary>
    /// These typefaces are static and shared by every painter, so Dispose does not release them.
    /// </summary>
    private static readonly SKTypeface Bold = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold);
    private static readonly SKTypeface Regular = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Normal);

    private readonly SKCanvas _canvas;
    /// <summary>
    /// Pixels are stored as B, G, R, A bytes, and CopyFrame depends on that order.
    /// </summary>
    private readonly SKBitmap _target = new(
        new SKImageInfo(320, 240, SKColorType.Bgra8888, SKAlphaType.Premul));
    private readonly SKPaint _image = new()
    {
        FilterQuality = SKFilterQuality.High,
        IsAntialias = true,
    };

    public FipPainter()
    {
        // Everything drawn lands in _target and stays there until the next Clear, so one frame can
        // be built from several calls.
        _canvas = new SKCanvas(_target);
    }

    public void Clear()
    {
        _canvas.Clear(SKColors.Black);
    }

    /// <summary>
    /// The area left for content once the panel is turned: a quarter
    /// turn swaps width and height.
    /// </summary>
    public static (int Width, int Height) UsableSize(int rotation)
    {
        // Any rotation that is not a multiple of 180 counts as turned. For example, 90 gives (240,
        // 320), and so does -90, because -90 % 180 is -90.
        if (rotation % 180 != 0)
        {
            return (240, 320);
        }

        return (320, 240);
    }

    public void DrawPicture(SKBitmap source, SKRect? part, int rotation)
    {
        (int usableWidth, int usableHeight) = UsableSize(rotation);
        SKRect area = part ?? new SKRect(0, 0, source.Width, source.Height);
        // An empty region returns here before the scale step, which would otherwise divide by
        // zero.
        if (area.Width <= 0 || area.Height <= 0)
        {
            return;
        }

        // Fit the region into the usable area, whole and centred,
        // keeping the image's aspect ratio.
        float scale = Math.Min(usableWidth / area.Width, usableHeight / area.Height);
        // Worked example: a 640×480 region at rotation 0 gives min(320/640, 240/480) = 0.5, so it
        // is drawn at 320×240. At rotation 90 the usable area is 240×320, giving a scale of 0.375
        // and a 240×180 picture.
        float width = area.Width * scale;
        float height = area.Height * scale;
        _canvas.Save();
        _canvas.Translate(160f, 120f);
        // Rotation happens after the translate, so the picture turns about the panel centre; the
        // destination rectangle is centred on that origin.
        _canvas.RotateDegrees(rotation);
        _canvas.DrawBitmap(
            source,
            area,
            new SKRect(-width / 2f, -height / 2f, width / 2f, height / 2f),
            _image);
        // Restore drops the translate and rotate, so later overlays draw in plain panel
        // coordinates again.
        _canvas.Restore();
    }

    public void DrawMessage(string title, string detail, int rotation)
    {
        (int usableWidth, int usableHeight) = UsableSize(rotation);
        _canvas.Save();
        _canvas.Translate(160f, 120f);
        _canvas.RotateDegrees(rotation);

        using SKPaint titleP = Text(20f, SKColors.White, Bold);
        using SKPaint detailP = Text(13f, new SKColor(0xAA, 0xB1, 0xB9), Regular);
        // A lone title sits on baseline 7, near the centre. When detail text follows, the title
        // moves up to -8. The title keeps an 8-pixel margin on each side.
        _canvas.DrawText(Fit(title, titleP, usableWidth - 16), 0, string.IsNullOrEmpty(detail) ? 7 : -8, titleP);

        if (!string.IsNullOrEmpty(detail))
        {
            List<string> lines = Wrap(detail, detailP, usableWidth - 20);
            float y = 16;
            foreach (string line in lines)
            {
                // Lines stop once the baseline passes half the usable height minus 4. At rotation
                // 0 that limit is 116, so baselines 16 through 101 fit (six lines). At rotation 90
                // the limit is 156, which fits nine lines.
                if (y > usableHeight / 2f - 4f)
                {
                    break;
                }

                _canvas.DrawText(line, 0, y, detailP);
                y += 17;
            }
        }

        _canvas.Restore();
    }

    /// <summary>
    /// The idle slide — the panel's own number and (optionally) a worked
    /// name, big enough to find the panel in a bay.
    /// </summary>
    public void DrawIdle(int number, string name, int rotation)
    {
        Clear();
        int usableWidth = UsableSize(rotation).Width;
        _canvas.Save();
        _canvas.Translate(160f, 120f);
        _canvas.RotateDegrees(rotation);

        using SKPaint num = Text(84, Accent, Bold);
        using SKPaint nameP = Text(15, SKColors.White, Regular);
        using SKPaint brand = Text(12, new SKColor(0x70, 0x78, 0x80), Regular);
        // The number is centred on x = 0; a baseline of 12 puts the large digits roughly at the
        // middle of the panel.
        _canvas.DrawText(number.ToString(), 0, 12, num);
        if (!string.IsNullOrWhiteSpace(name))
        {
            _canvas.DrawText(Fit(name, nameP, usableWidth - 16), 0, 48, nameP);
        }

        _canvas.DrawText("HangarControl", 0, 74, brand);
        _canvas.Restore();
    }

    /// <summary>The clock slide — local and UTC, tick by tick.</summary>
    public void DrawClock(DateTime local, DateTime utc, int rotation)
    {
        Clear();
        _canvas.Save();
        _canvas.Translate(160f, 120f);
        _canvas.RotateDegrees(rotation);

        using SKPaint big = Text(60, SKColors.White, Bold);
        using SKPaint sub = Text(26, new SKColor(0xAA, 0xB1, 0xB9), Regular);
        using SKPaint label = Text(14, Accent, Bold);
        _canvas.DrawText("LOCAL", 0, -62, label);
        _canvas.DrawText(local.ToString("HH:mm:ss"), 0, -8, big);
        _canvas.DrawText("UTC", 0, 34, label);
        _canvas.DrawText(utc.ToString("HH:mm:ss"), 0, 66, sub);
        _canvas.Restore();
    }

    /// <summary>The PC slide — CPU and memory load as two bars.</summary>
    public void DrawPcStats(double cpuPercent, double ramPercent, double ramUsedGb, double ramTotalGb, int rotation)
    {
        Clear();
        int usableWidth = UsableSize(rotation).Width;
        _canvas.Save();
        _canvas.Translate(160f, 120f);
        _canvas.RotateDegrees(rotation);

        // Bars are 280 pixels wide at rotation 0 and 200 at rotation 90, leaving 20 pixels on each
        // side.
        float barWidth = usableWidth - 40;
        // The tops are offsets from the centre: the CPU bar block starts 74 pixels above it and
        // the RAM block 10 below.
        Bar("CPU", $"{cpuPercent:0}%", cpuPercent, -74, barWidth);
        Bar("RAM", $"{ramUsedGb:0.0} / {ramTotalGb:0.0} GB", ramPercent, 10, barWidth);
        _canvas.Restore();
    }

    private void Bar(string name, string value, double percent, float top, float width)
    {
        using SKPaint nameP = Text(18, SKColors.White, Bold);
        nameP.TextAlign = SKTextAlign.Left;
        using SKPaint valueP = Text(18, new SKColor(0xAA, 0xB1, 0xB9), Regular);
        valueP.TextAlign = SKTextAlign.Right;
        _canvas.DrawText(name, -width / 2f, top + 16, nameP);
        _canvas.DrawText(value, width / 2f, top + 16, valueP);

        using SKPaint track = new()
        {
            Color = new SKColor(0x2B, 0x30, 0x38),
            IsAntialias = true,
        };
        using SKPaint fill = new()
        {
            Color = percent >= 90 ? SKColors.Red : Accent,
            IsAntialias = true,
        };
        // The grey track is always drawn in full. The fill turns red once the percentage reaches
        // 90.
        _canvas.DrawRoundRect(new SKRect(-width / 2f, top + 26, width / 2f, top + 50), 4, 4, track);
        // Worked example: 50% of a 280-pixel bar fills 140 pixels. A value of 0.3% gives 0.84,
        // which fails the check below, so no sliver is drawn.
        float filled = (float)(Math.Clamp(percent, 0, 100) / 100 * width);
        if (filled > 1)
        {
            _canvas.DrawRoundRect(new SKRect(-width / 2f, top + 26, -width / 2f + filled, top + 50), 4, 4, fill);
        }
    }

    /// <summary>
    /// Small labels along the left edge, one beside each soft button,
    /// keyed by the button's index from the top.
    /// </summary>
    public void DrawButtonLabels(IReadOnlyDictionary<int, string> labels)
    {
        using SKPaint text = Text(11, SKColors.White, Bold);
        text.TextAlign = SKTextAlign.Left;
        using SKPaint back = new()
        {
            Color = new SKColor(0, 0, 0, 0xAA),
        };

        foreach ((int index, string label) in labels)
        {
            // Index 0 sits at y = 20 and index 5 at y = 220, giving six rows 40 pixels apart down
            // the unrotated left edge.
            float y = 20 + index * 40;
            float width = text.MeasureText(label);
            // The backing box is translucent black, 8 pixels wider than the measured label.
            _canvas.DrawRect(new SKRect(0, y - 9, width + 8, y + 7), back);
            _canvas.DrawText(label, 3, y + 3, text);
        }
    }

    public void DrawWarningBorder()
    {
        using SKPaint border = new()
        {
            Color = SKColors.Red,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 10,
        };
        // The 10-pixel stroke is centred on a rectangle inset by 5, so it reaches exactly to the
        // frame edge.
        _canvas.DrawRect(new SKRect(5, 5, 315, 235), border);
    }

    /// <summary>
    /// The identify slide — the panel's number, large, on the accent colour.
    /// </summary>
    public void DrawIdentify(int number, string name)
    {
        // The accent fill replaces any earlier content. Text is then placed in unrotated
        // coordinates around x = 160.
        _canvas.Clear(Accent);
        using SKPaint num = Text(150, SKColors.White, Bold);
        using SKPaint nameP = Text(18, SKColors.White, Regular);
        _canvas.DrawText(number.ToString(), 160, 165, num);
        if (!string.IsNullOrWhiteSpace(name))
        {
            _canvas.DrawText(Fit(name, nameP, 304), 160, 220, nameP);
        }
    }

    /// <summary>
    /// Every text paint starts centre-aligned. Bar and DrawButtonLabels override the alignment
    /// where they need left or right edges.
    /// </summary>
    private static SKPaint Text(float size, SKColor color, SKTypeface face) => new()
    {
        TextSize = size,
        Color = color,
        Typeface = face,
        IsAntialias = true,
        TextAlign = SKTextAlign.Center,
    };

    private static string Fit(string text, SKPaint paint, float width)
    {
        if (paint.MeasureText(text) <= width)
        {
            return text;
        }

        // Characters are trimmed one at a time until the text plus "..." fits. Trimming stops at a
        // single character, so very narrow widths can still overflow.
        while (text.Length > 1 && paint.MeasureText(text + "...") > width)
        {
            text = text[..^1];
        }

        return text + "...";
    }

    private static List<string> Wrap(string text, SKPaint paint, float width)
    {
        var lines = new List<string>();
        string current = "";
        // Splitting drops empty entries, so repeated spaces collapse. A word wider than the limit
        // is not broken; it gets a line of its own.
        foreach (string word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string candidate = current.Length == 0 ? word : current + " " + word;
            if (current.Length > 0 && paint.MeasureText(candidate) > width)
            {
                lines.Add(current);
                current = word;
            }
            else
            {
                current = candidate;
            }
        }

        if (current.Length > 0)
        {
            lines.Add(current);
        }

        return lines;
    }

    /// <summary>
    /// Copies the finished frame as 320×240 pixels of BGR, three bytes
    /// each, bottom row first.
    /// </summary>
    public void CopyFrame(byte[] frame)
    {
        // Flushing completes any pending drawing before the bitmap's pixels are read.
        _canvas.Flush();
        ReadOnlySpan<byte> pixels = _target.GetPixelSpan();
        // Rows are addressed by RowBytes rather than 320 × 4, in case the bitmap pads its rows.
        int stride = _target.RowBytes;

        int dest = 0;
        // Starting at row 239 writes the frame bottom row first. The array needs at least 320 ×
        // 240 × 3 = 230,400 bytes, and each pixel's alpha byte is skipped.
        for (int y = 239; y >= 0; y--)
        {
            int source = y * stride;
            for (int x = 0; x < 320; x++)
            {
                frame[dest++] = pixels[source];       // B
                frame[dest++] = pixels[source + 1];   // G
                frame[dest++] = pixels[source + 2];   // R
                source += 4;
            }
        }
    }

    public void Dispose()
    {
        // The canvas is disposed before the bitmap it draws into.
        _canvas.Dispose();
        _target.Dispose();
        _image.Dispose();
    }
}
