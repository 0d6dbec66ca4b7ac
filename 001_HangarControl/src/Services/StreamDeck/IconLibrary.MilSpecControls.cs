/*
 * Draws military-style panel control icons (guarded toggle, push button, rotary, annunciator lamp,
 * magneto selector, three-position toggle) onto a SkiaSharp canvas for Stream Deck keys. Every
 * method starts by calling DrawMilPlate, and then paints layers back to front, so later layers
 * cover earlier ones. ShowStateIndicator in the options picks lit or unlit colours, and the
 * position argument or options.Position picks which detent is shown. Each size and offset is a
 * fraction of size, so one icon scales to any key size. Paints are scoped in using blocks, and
 * every Save is matched by a Restore, so no clip or transform carries into later drawing.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json;
using SkiaSharp;

namespace HangarControl.Services.StreamDeck;

public partial class IconLibrary
{
    // ---- Mil-Spec Guarded Toggle --------------------------------------------
    // Striped metal guard over a bat handle. With the state indicator on, the
    // handle is up and lit red and the guard is raised; otherwise the handle is
    // down in grey and the guard covers it.
    private void DrawMilGuardedToggle(SKCanvas canvas, float size, float margin,
        IconRenderOptions options, string guardColor)
    {
        // The plate and screws go down first as the background, because each later layer paints
        // over what is already there.
        DrawMilPlate(canvas, size, margin);
        DrawMilScrews(canvas, size, margin);

        // The pivot sits two-thirds of the way down. This leaves room above it for the raised
        // guard and below it for the handle's base.
        var cx = size * 0.5f;
        var pivotY = size * 0.66f;
        var armUp = options.ShowStateIndicator;

        // The state picks the handle's angle, colour and lit flag together. The handle is drawn
        // before the bushing, so the bushing covers the handle's root at the pivot.
        DrawBatHandle(canvas, size, cx, pivotY, armUp ? -14f : 194f, size * 0.26f,
            armUp ? "#FF3B30" : "#8a9096", armUp);
        DrawMilBushing(canvas, size, cx, pivotY);

        // Guard geometry, traced at size 72 and margin 4. The width is 44.64. Raised, the guard is
        // 12.24 tall starting at y 7.6. Lowered, it is 36 tall starting at y 21.6 and ending at y
        // 57.6, so it covers the pivot at y 47.52 and the handle.
        var cw = size * 0.62f;
        var ch = armUp ? size * 0.17f : size * 0.50f;
        var gt = armUp ? margin + size * 0.05f : size * 0.30f;
        var gr = new SKRect(cx - cw / 2f, gt, cx + cw / 2f, gt + ch);
        var rad = size * 0.045f;

        // A blurred black copy of the guard shape is drawn first, so it shows as a soft shadow
        // around the guard once the solid fill goes on top.
        using (var sh = new SKPaint { IsAntialias = true, Color = Hx("#000000").WithAlpha(160), MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, size * 0.045f) })
            canvas.DrawRoundRect(gr, rad, rad, sh);

        // With null stop positions the three colours are spread evenly down the guard. The result
        // fades from the full guard colour to a translucent black at the bottom edge.
        using (var f = new SKPaint { IsAntialias = true, Shader = SKShader.CreateLinearGradient(
            new SKPoint(gr.Left, gr.Top), new SKPoint(gr.Left, gr.Bottom),
            new[] { Hx(guardColor), Hx(guardColor).WithAlpha(215), Hx("#000000").WithAlpha(120) },
            null, SKShaderTileMode.Clamp) })
            canvas.DrawRoundRect(gr, rad, rad, f);

        // The clip keeps the stripes inside the guard's rectangle. The Restore afterwards removes
        // the clip before the outline and hinge are drawn.
        canvas.Save();
        canvas.ClipRect(gr, SKClipOperation.Intersect, false);
        // Each stripe rises at 45° from the bottom edge to the top edge over a width of gr.Height.
        // Starting one height left of the guard and ending one height past it lets partial stripes
        // fill both corners. Stripes are spaced 0.11 × size apart.
        using (var stripe = new SKPaint { IsAntialias = true, Color = Hx("#000000").WithAlpha(90), StrokeWidth = size * 0.045f })
            for (var tx = gr.Left - gr.Height; tx < gr.Right + gr.Height; tx += size * 0.11f)
                canvas.DrawLine(tx, gr.Bottom, tx + gr.Height, gr.Top, stripe);
        canvas.Restore();

        // The outline is drawn after the stripes, so the stripe ends sit under a clean edge.
        using (var lip = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = Hx("#101214"), StrokeWidth = size * 0.014f })
            canvas.DrawRoundRect(gr, rad, rad, lip);

        // This draws the hinge bar centred on the guard's bottom edge, 84% of the guard's width
        // and 0.044 × size tall. Its gradient runs light to dark over just that band, so the bar
        // reads as a rounded barrel in both states.
        using (var hp = new SKPaint { IsAntialias = true, Shader = SKShader.CreateLinearGradient(
            new SKPoint(0, gr.Bottom - size * 0.02f), new SKPoint(0, gr.Bottom + size * 0.02f),
            new[] { Hx("#b8bec4"), Hx("#3a3f44") }, null, SKShaderTileMode.Clamp) })
            canvas.DrawRoundRect(new SKRect(cx - cw * 0.42f, gr.Bottom - size * 0.022f, cx + cw * 0.42f, gr.Bottom + size * 0.022f),
                size * 0.022f, size * 0.022f, hp);
    }

    // ---- Mil-Spec Momentary Push Button -------------------------------------
    // Flush recessed button; gasket ring + flood glow when lit.
    private void DrawMilPushButton(SKCanvas canvas, float size, float margin,
        IconRenderOptions options, string color)
    {
        // Size 72 gives a face radius of 22.32 and a cap radius of 16.92. The gap between them
        // shows as the dark recess around the cap.
        DrawMilPlate(canvas, size, margin);
        DrawMilScrews(canvas, size, margin);

        var cx = size * 0.5f;
        var cy = size * 0.5f;
        var faceR = size * 0.31f;
        var capR = size * 0.235f;
        var lit = options.ShowStateIndicator;

        // The recess gradient is darkest at the centre and lighter at the edge, which makes the
        // well look sunken.
        using (var recess = new SKPaint { IsAntialias = true, Shader = SKShader.CreateRadialGradient(
            new SKPoint(cx, cy), faceR,
            new[] { Hx("#0b0d0f"), Hx("#2a2e32") },
            null, SKShaderTileMode.Clamp) })
            canvas.DrawCircle(cx, cy, faceR, recess);

        using (var bezel = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = Hx("#6e747a"), StrokeWidth = size * 0.022f })
            canvas.DrawCircle(cx, cy, faceR, bezel);

        using (var grat = new SKPaint { IsAntialias = true, Color = Hx("#14171a"), StrokeWidth = size * 0.020f, StrokeCap = SKStrokeCap.Round })
        {
            // Eight short marks run from 0.9 to 1.1 of the face radius, so each one straddles the
            // bezel ring. Adding π/8 moves them to 22.5°, 67.5°, and so on, between the cardinal
            // directions.
            for (var k = 0; k < 8; k++)
            {
                var ang = Math.PI * 2 * k / 8 + Math.PI / 8;
                var r0 = (float)(Math.Cos(ang) * faceR * 0.9f) + cx;
                var r1 = (float)(Math.Sin(ang) * faceR * 0.9f) + cy;
                // Unlike r0 and r1, these two are offsets from the centre without cx and cy. The
                // centre is added back in the DrawLine call.
                var r2 = (float)(Math.Cos(ang) * faceR * 1.1f);
                var ro = (float)(Math.Sin(ang) * faceR * 1.1f);
                canvas.DrawLine(r0, r1, cx + r2, cy + ro, grat);
            }
        }

        // Only the lit state gets the blurred flood behind the cap. Both states end with the same
        // dark rim stroke drawn after the cap.
        if (lit)
        {
            using (var flood = new SKPaint { IsAntialias = true, Color = Hx(color).WithAlpha(190), MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, size * 0.085f) })
                canvas.DrawCircle(cx, cy, capR, flood);

            // The gradient centre is shifted up and left by 30% of the cap radius, which puts a
            // white hotspot toward the upper-left and fades to the cap colour.
            using (var face = new SKPaint { IsAntialias = true, Shader = SKShader.CreateRadialGradient(
                new SKPoint(cx - capR * 0.3f, cy - capR * 0.3f), capR * 1.9f,
                new[] { Hx("#ffffff"), Hx(color) }, null, SKShaderTileMode.Clamp) })
                canvas.DrawCircle(cx, cy, capR, face);
        }
        else
        {
            // Unlit, the cap keeps only a faint trace of its colour (alpha 70), fading to
            // near-black.
            using (var dull = new SKPaint { IsAntialias = true, Shader = SKShader.CreateRadialGradient(
                new SKPoint(cx - capR * 0.3f, cy - capR * 0.3f), capR * 2f,
                new[] { Hx(color).WithAlpha(70), Hx("#0e1012") }, null, SKShaderTileMode.Clamp) })
                canvas.DrawCircle(cx, cy, capR, dull);
        }

        using (var rim = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = Hx("#0a0c0e").WithAlpha(200), StrokeWidth = size * 0.012f })
            canvas.DrawCircle(cx, cy, capR, rim);
    }

    // ---- Mil-Spec Multi-Position Rotary Switch ------------------------------
    // 5 ticks spaced every 40°, knob-colored marker on the active tick.
    private void DrawMilRotary(SKCanvas canvas, float size, float margin,
        IconRenderOptions options, string color)
    {
        DrawMilPlate(canvas, size, margin);
        DrawMilScrews(canvas, size, margin);

        var cx = size * 0.5f;
        // The dial centre sits slightly below the middle, because the ticks only occupy the upper
        // half.
        var cy = size * 0.52f;
        var outerR = size * 0.36f;
        var knobR = size * 0.235f;
        var lit = options.ShowStateIndicator;

        // An explicit Position takes priority and is mapped through PosIndex with five slots.
        // Without one, the state indicator chooses between the last tick (4) and the first (0).
        var active = options.Position.HasValue ? PosIndex(options, 5) : (lit ? 4 : 0);
        for (var i = 0; i < 5; i++)
        {
            // Tick angles are -170°, -130°, -90°, -50° and -10°. On the y-down canvas, -90° points
            // straight up, so the five ticks fan across the top from just above nine o'clock to
            // just above three o'clock.
            var angDeg = -170d + 40 * i;
            var ang = Math.PI / 180 * angDeg;
            // Each tick runs from 82% of outerR out to outerR. At size 72 that is 21.3 to 25.9,
            // which lies outside the knob radius of 16.92, so the knob drawn later leaves the
            // ticks visible.
            var r0 = (float)(Math.Cos(ang) * outerR * 0.82f) + cx;
            var r1 = (float)(Math.Sin(ang) * outerR * 0.82f) + cy;
            var r2 = (float)(Math.Cos(ang) * outerR) + cx;
            var ro = (float)(Math.Sin(ang) * outerR) + cy;
            var isActive = i == active;
            using var t = new SKPaint { IsAntialias = true, Color = isActive ? Hx(color) : Hx("#5a6065"), StrokeWidth = size * (isActive ? 0.026f : 0.018f), StrokeCap = SKStrokeCap.Round };
            canvas.DrawLine(r0, r1, r2, ro, t);
            if (isActive)
            {
                // The glow is drawn after the active tick's solid line, so it sits over the line
                // as a coloured halo.
                using var glow = new SKPaint { IsAntialias = true, Color = Hx(color).WithAlpha(160), MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, size * 0.045f) };
                canvas.DrawLine(r0, r1, r2, ro, glow);
            }
        }

        // The shadow disc is offset 0.018 × size downward and drawn before the knob, so the shadow
        // only peeks out below it.
        using (var dropShadow = new SKPaint { IsAntialias = true, Color = Hx("#000000").WithAlpha(170), MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, size * 0.045f) })
            canvas.DrawCircle(cx, cy + size * 0.018f, knobR, dropShadow);

        using (var knob = new SKPaint { IsAntialias = true, Shader = SKShader.CreateLinearGradient(
            new SKPoint(cx, cy - knobR), new SKPoint(cx, cy + knobR),
            new[] { Hx("#4a5055"), Hx("#1c1f22") }, null, SKShaderTileMode.Clamp) })
            canvas.DrawCircle(cx, cy, knobR, knob);

        using (var grit = new SKPaint { IsAntialias = true, Color = Hx("#0e1012"), StrokeWidth = size * 0.014f, StrokeCap = SKStrokeCap.Round })
        {
            // Twenty grip marks run from 80% of the knob radius out to its edge, giving a knurled
            // rim.
            for (var k = 0; k < 20; k++)
            {
                var a = Math.PI * 2 * k / 20;
                var px = (float)(Math.Cos(a) * knobR * 0.8f) + cx;
                var py = (float)(Math.Sin(a) * knobR * 0.8f) + cy;
                var qx = (float)(Math.Cos(a) * knobR) + cx;
                var qy = (float)(Math.Sin(a) * knobR) + cy;
                canvas.DrawLine(px, py, qx, qy, grit);
            }
        }

        // The marker reuses the tick angle formula for the same index, so it points at the
        // highlighted tick. It reaches 86% of the knob radius, stopping inside the cap outline.
        var mAngDeg = -170d + 40 * active;
        var mAng = Math.PI / 180 * mAngDeg;
        using (var ind = new SKPaint { IsAntialias = true, Color = Hx(color), StrokeWidth = size * 0.030f, StrokeCap = SKStrokeCap.Round })
            canvas.DrawLine(cx, cy, (float)(Math.Cos(mAng) * knobR * 0.86f) + cx, (float)(Math.Sin(mAng) * knobR * 0.86f) + cy, ind);

        using (var cap = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = Hx("#0a0c0e"), StrokeWidth = size * 0.012f })
            canvas.DrawCircle(cx, cy, knobR, cap);
    }

    // ---- Mil-Spec Annunciator / Legend Lamp ---------------------------------
    // Lamp face with faint scanlines and a dark divider bar.
    private void DrawMilAnnunciator(SKCanvas canvas, float size, float margin,
        IconRenderOptions options, string color)
    {
        // Unlike the other icons here, this lamp draws no screws; the lamp face fills most of the
        // plate instead.
        DrawMilPlate(canvas, size, margin);

        // At size 72 and margin 4, the inset is 9.04, which gives a face from x 9.04 to 62.96 and
        // y 11.2 to 60.8. The extra 0.03 × size makes the face slightly shorter than it is wide.
        var inset = margin + size * 0.07f;
        var lr = new SKRect(inset, inset + size * 0.03f, size - inset, size - inset - size * 0.03f);
        var rad = size * 0.035f;
        var lit = options.ShowStateIndicator;

        if (lit)
        {
            // The blurred flood behind the face makes the lit lamp bleed colour past its edges.
            using (var flood = new SKPaint { IsAntialias = true, Color = Hx(color).WithAlpha(170), MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, size * 0.075f) })
                canvas.DrawRoundRect(lr, rad, rad, flood);

            using (var face = new SKPaint { IsAntialias = true, Shader = SKShader.CreateLinearGradient(
                new SKPoint(lr.Left, lr.Top), new SKPoint(lr.Left, lr.Bottom),
                new[] { Hx(color), Hx(color).WithAlpha(190) },
                null, SKShaderTileMode.Clamp) })
                canvas.DrawRoundRect(lr, rad, rad, face);
        }
        else
        {
            using (var face = new SKPaint { IsAntialias = true, Shader = SKShader.CreateLinearGradient(
                new SKPoint(lr.Left, lr.Top), new SKPoint(lr.Left, lr.Bottom),
                new[] { Hx("#2c3033"), Hx("#151719") },
                null, SKShaderTileMode.Clamp) })
                canvas.DrawRoundRect(lr, rad, rad, face);
        }

        // The scanlines are clipped to the face and drawn without antialiasing, which keeps them
        // as crisp one-pixel rules. Starting at the top, they repeat every 0.03 × size. They are
        // lighter when lit (alpha 45) than when dark (alpha 70).
        canvas.Save();
        canvas.ClipRect(lr, SKClipOperation.Intersect, false);
        using (var sl = new SKPaint { IsAntialias = false, Color = Hx("#000000").WithAlpha(lit ? (byte)45 : (byte)70), StrokeWidth = size * 0.008f })
            for (var ly = lr.Top; ly < lr.Bottom; ly += size * 0.03f)
                canvas.DrawLine(lr.Left, ly, lr.Right, ly, sl);
        canvas.Restore();

        // The divider sits on the face's vertical centre, inset 0.02 × size from each side, and is
        // stronger on the unlit lamp.
        using (var li = new SKPaint { IsAntialias = true, Color = Hx("#000000").WithAlpha(lit ? (byte)140 : (byte)190), StrokeWidth = size * 0.016f })
            canvas.DrawLine(lr.Left + size * 0.02f, lr.MidY, lr.Right - size * 0.02f, lr.MidY, li);

        // The outline is drawn last, so it covers the flood, scanline ends and divider tips along
        // the edge.
        using (var cap = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = Hx("#0a0c0e"), StrokeWidth = size * 0.02f })
            canvas.DrawRoundRect(lr, rad, rad, cap);
    }

    // ---- Mil-Spec MAGNETO Switch --------------------------------------------
    // Military magneto-style selector: centred knob with an indicator rail that
    // rotates to the current position over a scale of labelled positions.
    //   positions: 0=OFF, 1=R, 2=L (straight up), 3=BOTH, 4=START,
    //   spaced 36° apart; the selected position is amber, START red.
    private void DrawMagnetoSwitch(SKCanvas canvas, float size, float margin, IconRenderOptions options, string title, int pos)
    {
        // This converts an angle measured clockwise from straight up into the radians Math.Cos and
        // Math.Sin need on the y-down canvas. For example, 0° becomes -90°, giving (0, -1), which
        // is straight up, and 36° points up and to the right.
        static double ScreenRad(float degOffVertical)
            => Math.PI / 180.0 * (degOffVertical - 90.0);

        // Positions map to angles of -72°, -36°, 0°, 36° and 72°. Index 2 points straight up, and
        // each step is 36°.
        float AngleFor(int dx) => (dx - 2) * 36f;

        DrawMilPlate(canvas, size, margin);
        DrawMilScrews(canvas, size, margin);

        // The radii nest outward in this order: knob 0.175, rail 0.20 to 0.25, labels at 0.288,
        // scale arc at 0.35. Because of this, spokes, labels and arc never overlap the knob.
        var cx = size * 0.5f;
        var cy = size * 0.56f;
        var knobR = size * 0.175f;
        var railIn = size * 0.20f;
        var railOut = size * 0.25f;
        var labelR = size * 0.288f;
        var scaleR = size * 0.35f;

        var lit = options.ShowStateIndicator;
        var cream = Hx(lit ? "#F2F6F9" : "#C4CACF");
        var amber = Hx("#FFC24A");
        var red = Hx("#FF6B3D");

        var labels = new[] { "OFF", "R", "L", "BOTH", "START" };
        // Clamping keeps pos a valid index into labels and a valid angle for the indicator rail.
        if (pos < 0) pos = 0;
        if (pos > 4) pos = 4;

        // Short scale arc over the top of the dial with end ticks.
        using (var track = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = cream.WithAlpha(200), StrokeWidth = size * 0.012f, StrokeCap = SKStrokeCap.Round })
        {
            var arcR = new SKRect(cx - scaleR, cy - scaleR, cx + scaleR, cy + scaleR);
            // The arc starts at -126° and sweeps 72°, covering ±36° around straight up. That spans
            // positions R, L and BOTH, and the end ticks below mark the R and BOTH ends.
            canvas.DrawArc(arcR, -90f - 36f, 72f, false, track);
            for (var dx = -1; dx <= 1; dx += 2)
            {
                var th = ScreenRad(dx * 36f);
                canvas.DrawLine(cx + (float)Math.Cos(th) * scaleR, cy + (float)Math.Sin(th) * scaleR,
                    cx + (float)Math.Cos(th) * (scaleR - size * 0.048f), cy + (float)Math.Sin(th) * (scaleR - size * 0.048f), track);
            }
        }

        // Title (bold, paint-stencil weight) crowning the cylinder.
        var titleFont = SKTypeface.FromFamilyName("Arial", SKFontStyleWeight.Bold, SKFontStyleWidth.Condensed, SKFontStyleSlant.Upright);
        // At size 72 with cy 40.32, the title baseline lands at y 11.88, just above the scale arc.
        using (var tpaint = new SKPaint { IsAntialias = true, Color = cream, TextAlign = SKTextAlign.Center, TextSize = size * 0.105f, Typeface = titleFont })
            canvas.DrawText(title, cx, cy - scaleR - size * 0.045f, tpaint);

        // Position scale: each label is rotated to its own angle on the dial,
        // with a short spoke that is highlighted for the selected position.
        for (var i = 0; i < labels.Length; i++)
        {
            // Only the selected position is tinted, red for START (index 4) and amber otherwise.
            // The rest stay cream, which is brighter when the state indicator is on.
            var deg = AngleFor(i);
            var lit_i = i == pos;
            var tint = lit_i ? (i == 4 ? red : amber) : cream;
            var th = ScreenRad(deg);
            var outX = cx + (float)Math.Cos(th) * railOut;
            var outY = cy + (float)Math.Sin(th) * railOut;
            var inX = cx + (float)Math.Cos(th) * railIn;
            var inY = cy + (float)Math.Sin(th) * railIn;

            using (var arm = new SKPaint { IsAntialias = true, Color = tint, StrokeWidth = size * (lit_i ? 0.026f : 0.016f), StrokeCap = SKStrokeCap.Round })
            {
                // The glow is drawn under the spoke, so the solid line stays sharp on top of its
                // halo.
                if (lit_i)
                {
                    using (var glow = new SKPaint { IsAntialias = true, Color = tint.WithAlpha(lit ? (byte)190 : (byte)110), MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, size * 0.045f), StrokeWidth = size * 0.030f, StrokeCap = SKStrokeCap.Round })
                        canvas.DrawLine(inX, inY, outX, outY, glow);
                }
                canvas.DrawLine(inX, inY, outX, outY, arm);
            }

            // The canvas is moved to the dial centre and rotated to the label's angle, then the
            // text is drawn at (0, -labelR), so each label sits on its radius and leans with it.
            // Restore resets the transform before the next label.
            canvas.Save();
            canvas.Translate(cx, cy);
            canvas.RotateDegrees(deg);
            using (var lp = new SKPaint { IsAntialias = true, Color = tint, TextAlign = SKTextAlign.Center, TextSize = size * (lit_i ? 0.100f : 0.093f),
                Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyleWeight.SemiBold, SKFontStyleWidth.Condensed, SKFontStyleSlant.Upright) })
                canvas.DrawText(labels[i], 0, -labelR, lp);
            canvas.Restore();
        }

        // MAGNETO knob hub (center).
        using (var drop = new SKPaint { IsAntialias = true, Color = Hx("#000000").WithAlpha(180), MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, size * 0.045f) })
            canvas.DrawCircle(cx, cy + size * 0.02f, knobR * 1.06f, drop);
        // Bezel and shadow use 1.06 × knobR, so a thin metal ring shows around the hub.
        using (var bezel = new SKPaint { IsAntialias = true, Shader = SKShader.CreateLinearGradient(
            new SKPoint(cx, cy - knobR), new SKPoint(cx, cy + knobR),
            new[] { Hx("#6a7076"), Hx("#2a2e32") },
            null, SKShaderTileMode.Clamp) })
            canvas.DrawCircle(cx, cy, knobR * 1.06f, bezel);
        using (var hub = new SKPaint { IsAntialias = true, Shader = SKShader.CreateRadialGradient(
            new SKPoint(cx - knobR * 0.35f, cy - knobR * 0.4f), knobR * 2.1f,
            new[] { Hx("#3b4045"), Hx("#14171a") },
            null, SKShaderTileMode.Clamp) })
            canvas.DrawCircle(cx, cy, knobR, hub);
        // Twenty-eight knurl marks run from 86% of the hub radius to its edge.
        using (var grat = new SKPaint { IsAntialias = true, Color = Hx("#080a0c").WithAlpha(210), StrokeWidth = size * 0.011f, StrokeCap = SKStrokeCap.Butt })
            for (var k = 0; k < 28; k++)
            {
                var a = Math.PI * 2 * k / 28;
                canvas.DrawLine(cx + (float)Math.Cos(a) * knobR * 0.86f, cy + (float)Math.Sin(a) * knobR * 0.86f,
                    cx + (float)Math.Cos(a) * knobR, cy + (float)Math.Sin(a) * knobR, grat);
            }
        using (var rim = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = Hx("#0a0c0e"), StrokeWidth = size * 0.012f })
            canvas.DrawCircle(cx, cy, knobR, rim);

        // Sweep indicator rail (rotates from center).
        canvas.Save();
        canvas.Translate(cx, cy);
        // After this rotation, negative y points at the selected position. Everything until the
        // Restore is drawn in this rotated frame, so the rail, pad and lever turn together.
        canvas.RotateDegrees(AngleFor(pos));

        // The indicator colour follows the same rule as the labels: red for START, amber for the
        // other positions.
        var indColor = pos == 4 ? red : amber;
        using (var glow = new SKPaint { IsAntialias = true, Color = indColor.WithAlpha(lit ? (byte)170 : (byte)100), MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, size * 0.035f), StrokeWidth = size * 0.030f, StrokeCap = SKStrokeCap.Round })
            canvas.DrawLine(0, -knobR * 0.45f, 0, -knobR * 0.92f, glow);
        using (var rail = new SKPaint { IsAntialias = true, Color = indColor, StrokeWidth = size * 0.024f, StrokeCap = SKStrokeCap.Round })
            canvas.DrawLine(0, -knobR * 0.45f, 0, -knobR * 0.92f, rail);
        // The dark pad lies across the centre, perpendicular to the rail, 0.72 × knobR long, like
        // a slot in the hub.
        using (var pad = new SKPaint { IsAntialias = true, Color = Hx("#07080a") })
            canvas.DrawRoundRect(new SKRect(-knobR * 0.36f, -size * 0.019f, knobR * 0.36f, size * 0.019f), size * 0.013f, size * 0.013f, pad);

        // Finger lever extending past the cylinder with a knurled grip ball.
        var leverEnd = knobR + size * 0.12f;
        // The lever runs along positive y, opposite the rail, from 55% of the knob radius to
        // leverEnd. At size 72, leverEnd is 21.24. The three-stop gradient across its width gives
        // a bright off-centre highlight, so the lever looks round.
        using (var lever = new SKPaint { IsAntialias = true, Shader = SKShader.CreateLinearGradient(
            new SKPoint(-size * 0.022f, 0), new SKPoint(size * 0.022f, 0),
            new[] { Hx("#5c6267"), Hx("#cbd1d6"), Hx("#4e5459") }, new[] { 0f, 0.42f, 1f }, SKShaderTileMode.Clamp) })
            canvas.DrawRect(new SKRect(-size * 0.022f, knobR * 0.55f, size * 0.022f, leverEnd), lever);

        // The grip oval reaches 0.07 × size above leverEnd and 0.09 × size below it. Its shadow,
        // fill and outline all use the same rectangle.
        var gripR = new SKRect(-size * 0.078f, leverEnd - size * 0.07f, size * 0.078f, leverEnd + size * 0.09f);
        using (var ballShadow = new SKPaint { IsAntialias = true, Color = Hx("#000000").WithAlpha(170), MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, size * 0.030f) })
            canvas.DrawOval(gripR, ballShadow);
        using (var ball = new SKPaint { IsAntialias = true, Shader = SKShader.CreateLinearGradient(
            new SKPoint(gripR.Left, gripR.Top), new SKPoint(gripR.Right, gripR.Bottom),
            new[] { Hx("#d8dee3"), Hx("#8d9399"), Hx("#4a5055") }, new[] { 0f, 0.45f, 1f }, SKShaderTileMode.Clamp) })
            canvas.DrawOval(gripR, ball);
        using (var knurl = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = Hx("#0d0f11"), StrokeWidth = size * 0.011f })
            canvas.DrawOval(gripR, knurl);
        using (var nub = new SKPaint { IsAntialias = true, Color = Hx("#14171a") })
            canvas.DrawCircle(0, leverEnd + size * 0.026f, size * 0.026f, nub);

        // This pairs with the Save before the translation. It undoes the translation and rotation
        // so callers get the canvas back unchanged.
        canvas.Restore();
    }

    // ---- Three-position toggle -----------------------------------------------
    //   * Position 1 shows the bat handle head-on; 0 and 2 tilt it up or down.
    //   * Tick marks beside the handle show the selected position.
    private void DrawThreePosToggle(SKCanvas canvas, float size, float margin, IconRenderOptions options, string color, int pos)
    {
        DrawMilPlate(canvas, size, margin);
        DrawMilScrews(canvas, size, margin);

        // The pivot sits left of centre and slightly below the middle. pivotBlockR is used both
        // for the shield's height and as the handle length.
        var pivotX = size * 0.42f;
        var pivotY = size * 0.53f;
        var pivotBlockR = size * 0.29f;
        var lit = options.ShowStateIndicator;

        // At size 72, the dark shield spans x 24.12 to 36.36 and y 13.32 to 60.48, a slot behind
        // the handle's full travel.
        var shield = new SKRect(pivotX - size * 0.085f, pivotY - pivotBlockR - size * 0.055f,
            pivotX + size * 0.085f, pivotY + pivotBlockR + size * 0.02f);
        using (var sp = new SKPaint { IsAntialias = true, Color = Hx("#0a0c0e").WithAlpha(185) })
            canvas.DrawRoundRect(shield, size * 0.05f, size * 0.05f, sp);

        // Position 1 draws the bushing first and the head-on handle slightly above the pivot, so
        // the handle covers it. The tilted positions reverse that order, so the bushing covers the
        // handle's root.
        if (pos == 1)
        {
            DrawMilBushing(canvas, size, pivotX, pivotY);
            DrawBatHandleHeadOn(canvas, size, pivotX, pivotY - size * 0.035f, color, lit);
        }
        else
        {
            // Only pos 0 gets -16°. Every other value that reaches this branch, not just 2, gets
            // 196°.
            DrawBatHandle(canvas, size, pivotX, pivotY, pos == 0 ? -16f : 196f, pivotBlockR, color, lit);
            DrawMilBushing(canvas, size, pivotX, pivotY);
        }
        // The ticks are drawn last, so nothing covers the position marks.
        DrawPosTicksVertical(canvas, size, margin, pos, color, lit);
    }
}
