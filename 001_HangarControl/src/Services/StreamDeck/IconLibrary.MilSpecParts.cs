/*
 * Draws Stream Deck key faces with SkiaSharp: an adjustment key with a glowing symbol, an
 * LCD-style key with a state bar and a label that shrinks to fit, and two military-style keys
 * built from shared pieces. DrawMilToggle and DrawMilLeverLock each draw the plate, then the
 * screws, then a handle, then the bushing last, which hides the handle base. Where a handle is
 * tilted, the canvas is rotated around the pivot with Save/Translate/RotateDegrees and put back
 * with Restore. options.ShowStateIndicator is the on/off input: it sets the handle angle, the
 * glow, and the bar and text colors. The small helpers clean up colors and map a 1-based Position
 * onto a detent index.
 */
using SkiaSharp;
using System;
using System.Linq;
using System.Xml.Serialization;


namespace HangarControl.Services.StreamDeck
{
    public partial class IconLibrary
    {
        /// <summary>
        /// Draws the layers from back to front: gradient plate, border in the given color at alpha
        /// 120, solid symbol, blurred copy of the symbol, then the optional label. The color string
        /// goes straight to SKColor.Parse. Each paint is disposed as soon as its layer is drawn.
        /// </summary>
        private void DrawAdjustmentButton(SKCanvas canvas, float size, float margin, IconRenderOptions options, string color, string symbol, string label)
        {
            // Centre of the square key, for example size 72 gives cx = cy = 36.
            float cx = size / 2f;
            float cy = size / 2f;

            // Dark background with subtle gradient
            var bgRect = new SKRect(margin, margin, size - margin, size - margin);
            using (var bgPaint = new SKPaint
            {
                IsAntialias = true,
                Shader = SKShader.CreateLinearGradient(
                    new SKPoint(margin, margin),
                    new SKPoint(size - margin, size - margin),
                    new SKColor[] { SKColor.Parse("#1a1a1a"), SKColor.Parse("#0d0d0d") },
                    SKShaderTileMode.Clamp)
            })
            {
                canvas.DrawRoundRect(bgRect, 6, 6, bgPaint);
            }

            // Subtle border
            using (var borderPaint = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                Color = SKColor.Parse(color).WithAlpha(120),
                StrokeWidth = 2
            })
            {
                canvas.DrawRoundRect(bgRect, 6, 6, borderPaint);
            }

            // Main symbol in bold + glow
            using (var paint = new SKPaint
            {
                Color = SKColor.Parse(color),
                TextSize = size * 0.55f,
                IsAntialias = true,
                TextAlign = SKTextAlign.Center,
                Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyleWeight.Bold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright),
                FakeBoldText = true
            })
            {
                // DrawText places the baseline at y, so moving it down by 0.18 × size centres a
                // glyph that is 0.55 × size tall. For size 72 the baseline is 36 + 12.96 = 48.96.
                canvas.DrawText(symbol, cx, cy + size * 0.18f, paint);

                // Outer glow
                using (var glowPaint = new SKPaint
                {
                    Color = SKColor.Parse(color).WithAlpha(60),
                    TextSize = size * 0.55f,
                    IsAntialias = true,
                    TextAlign = SKTextAlign.Center,
                    Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyleWeight.Bold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright),
                    MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 6)
                })
                {
                    // The blurred copy is drawn after the solid symbol, so the alpha-60 halo lies
                    // on top of it and softens its edges as well as spreading outward.
                    canvas.DrawText(symbol, cx, cy + size * 0.18f, glowPaint);
                }

                // Label below with subtle styling
                if (!string.IsNullOrEmpty(label))
                {
                    using (var labelPaint = new SKPaint
                    {
                        Color = SKColor.Parse("#999999"),
                        TextSize = size * 0.12f,
                        IsAntialias = true,
                        TextAlign = SKTextAlign.Center,
                        Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyleWeight.SemiBold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright)
                    })
                    {
                        // The label baseline is 8 units above the inner bottom edge. For size 72
                        // and margin 4 that is y = 60, with a text size of 8.64.
                        canvas.DrawText(label, cx, size - margin - 8, labelPaint);
                    }
                }
            }
        }

        /// <summary>
        /// Draws a rectangular key: an LCD panel in the top 70 %, a state bar inside it, and a
        /// centred label under the bar. With width 144 and height 0, height becomes 72, margin 5.76
        /// and lcdBottom 50.4.
        /// </summary>
        private void DrawLcdCompositeButton(SKCanvas canvas, float width, float height, IconRenderOptions options, string color, string label)
        {
            // Adjust height if not specified
            if (height <= 0)
            {
                height = width * 0.5f;
            }

            // The margin scales with width only, so wide keys get proportionally larger insets on
            // every side, vertical ones included.
            float margin = width * 0.04f;
            float cornerRadius = 4;

            // LCD display area (top 70% of button)
            float lcdBottom = height * 0.7f;

            // LCD background - lighter gray for better contrast
            var lcdArea = new SKRect(margin, margin, width - margin, lcdBottom);
            using (var lcdPaint = new SKPaint
            {
                IsAntialias = true,
                Shader = SKShader.CreateLinearGradient(
                    new SKPoint(lcdArea.MidX, lcdArea.Top),
                    new SKPoint(lcdArea.MidX, lcdArea.Bottom),
                    new SKColor[] { SKColor.Parse("#262626"), SKColor.Parse("#111111") },
                    SKShaderTileMode.Clamp)
            })
            {
                canvas.DrawRoundRect(lcdArea, cornerRadius, cornerRadius, lcdPaint);
            }

            // LCD border
            using (var borderPaint = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1,
                Color = SKColor.Parse("#404040")
            })
            {
                canvas.DrawRoundRect(lcdArea, cornerRadius, cornerRadius, borderPaint);
            }

            // State indicator bar at the top of the LCD
            float stateBarHeight = height * 0.16f;
            // The bar is inset 0.6 margin from each side and 0.4 margin from the LCD top, and its
            // height is 16 % of the key height. For 144 × 72 it spans y = 8.064 to 19.584.
            var stateArea = new SKRect(lcdArea.Left + margin * 0.6f, lcdArea.Top + margin * 0.4f, lcdArea.Right - margin * 0.6f, lcdArea.Top + margin * 0.4f + stateBarHeight);

            // State color for indicator (rounded rect positioned inside LCD)
            var stateColor = SKColor.Parse(options.StateColor ?? color);
            // A non-null options.StateColor overrides color for the bar, the glows and the active
            // text. Otherwise the key color is used.
            var offStateColor = SKColor.Parse("#050505"); // Nearly black when off

            // Draw state indicator bar (contained within LCD)
            if (options.ShowStateIndicator)
            {
                using (var stateBarPaint = new SKPaint
                {
                    IsAntialias = true,
                    Color = stateColor
                })
                {
                    canvas.DrawRoundRect(stateArea, 2.5f, 2.5f, stateBarPaint);
                }
                // Add glow effect for active state
                using (var glowPaint = new SKPaint
                {
                    IsAntialias = true,
                    Color = stateColor.WithAlpha(80),
                    MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 6)
                })
                {
                    // The blurred copy is painted after the solid bar, so it spreads the color
                    // past the bar edges.
                    canvas.DrawRoundRect(stateArea, 2.5f, 2.5f, glowPaint);
                }
            }
            else
            {
                // Inactive state - very dark (nearly off)
                using (var offPaint = new SKPaint
                {
                    IsAntialias = true,
                    Color = offStateColor
                })
                {
                    canvas.DrawRoundRect(stateArea, 2.5f, 2.5f, offPaint);
                }
            }

            // Label text below the state bar
            using (var textPaint = new SKPaint
            {
                IsAntialias = true,
                TextAlign = SKTextAlign.Center,
                Typeface = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Normal)
            })
            {
                // Text color: state color when active, gray when inactive
                var lcdValidColor = options.ShowStateIndicator ? stateColor : SKColor.Parse("#C0C0C0");
                textPaint.Color = lcdValidColor;

                // Shrink the text so it fits the available width
                float baseTextSize = height * 0.32f;
                textPaint.TextSize = baseTextSize;
                // Text is measured at the base size of 0.32 × height. Width grows linearly with
                // text size, so scaling by maxTextWidth / textWidth makes it fit exactly. Example:
                // for width 144 the limit is 120.96, so a label measuring 150 at size 23.04 drops
                // to about 18.58. The textWidth > 0 test prevents a divide by zero.
                float textWidth = textPaint.MeasureText(label);
                float maxTextWidth = width - margin * 4;
                if (textWidth > maxTextWidth && textWidth > 0)
                {
                    textPaint.TextSize = baseTextSize * (maxTextWidth / textWidth);
                }

                // Center vertically between the state bar and the LCD bottom
                var metrics = textPaint.FontMetrics;
                float textTop = stateArea.Bottom + margin * 0.6f;
                float textBottom = lcdArea.Bottom - margin * 0.7f;
                // In Skia font metrics Ascent is negative and Descent positive, so subtracting
                // half their sum moves the baseline until the glyph box is centred on the
                // midpoint. For 144 × 72 the span is 23.04 to 46.368, so the midpoint is 34.704.
                float textY = (textTop + textBottom) / 2f - (metrics.Ascent + metrics.Descent) / 2f;
                canvas.DrawText(label, width / 2f, textY, textPaint);
            }

            // LCD bottom border accent
            float accentY = lcdBottom + height * 0.04f;
            if (accentY < height)
            {
                using (var accentPaint = new SKPaint
                {
                    IsAntialias = true,
                    Color = SKColor.Parse("#202020"),
                    StrokeWidth = 1
                })
                {
                    canvas.DrawLine(lcdArea.Left + margin * 0.2f, accentY, lcdArea.Right - margin * 0.2f, accentY, accentPaint);
                }
            }

            // Subtle inner glow when active
            if (options.ShowStateIndicator)
            {
                // This wide alpha-40 blur is drawn last, so the tint covers the whole LCD,
                // including the bar and the label already drawn.
                using (var glowPaint = new SKPaint
                {
                    IsAntialias = true,
                    Color = stateColor.WithAlpha(40),
                    MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 10)
                })
                {
                    canvas.DrawRoundRect(lcdArea, cornerRadius, cornerRadius, glowPaint);
                }
            }
        }

        // Helper for quick SKColor parsing
        private static SKColor Hx(string hex) => SKColor.Parse(hex);

        // Trims whitespace, maps "transparent"/"none" to the supplied value and
        // falls back when the value does not parse as a color.
        private static string SafeColor(string value, string transparentValue, string fallback)
        {
            string s = value?.Trim();
            if (string.IsNullOrEmpty(s)) return fallback;
            if (string.Equals(s, "transparent", StringComparison.OrdinalIgnoreCase)
                || string.Equals(s, "none", StringComparison.OrdinalIgnoreCase))
                return transparentValue;
            // Parsing only tests the value. The trimmed input string is returned unchanged, not a
            // normalized form. For example, " none " returns transparentValue, and an unparsable
            // value returns fallback.
            try { SKColor.Parse(s); return s; } catch { return fallback; }
        }

        // Accent color: the icon color when set, otherwise white.
        private static string AccentOf(IconRenderOptions options)
        {
            // A value that is only whitespace counts as unset, so white is returned.
            if (!string.IsNullOrWhiteSpace(options.IconColor)) return options.IconColor;
            return "#FFFFFF";
        }

        // How many detents (POS positions) this icon/category has.
        public int GetPositionCount(string id)
        {
            if (string.IsNullOrEmpty(id)) return 1;
            var icon = GetIcon(ResolveIconId(id) ?? id);
            if (icon != null && icon.PositionCount >= 1) return icon.PositionCount;
            return 1;
        }

        // 0-based detent index from the 1-based Position, clamped to the icon's range.
        private static int PosIndex(IconRenderOptions options, int detents)
        {
            // A null Position counts as 1, and the value is clamped to 1..detents before
            // converting to 0-based. With 3 detents, Position 5 gives index 2 and Position 0 gives
            // index 0.
            int p = options.Position ?? 1;
            if (p < 1) p = 1;
            if (p > detents) p = detents;
            return p - 1;
        }

        // ------------------------------------------------------------
        // Military shared styling helpers
        // ------------------------------------------------------------

        // Dark powder-coated bezel plate shared by every Swiss toggle variant.
        private void DrawMilPlate(SKCanvas canvas, float size, float margin)
        {
            // The plate uses the same margin inset as the other keys, and its corner radius is 6 %
            // of the size.
            var plate = new SKRect(margin, margin, size - margin, size - margin);
            float radius = size * 0.06f;

            using (var p = new SKPaint
            {
                IsAntialias = true,
                Shader = SKShader.CreateLinearGradient(
                    new SKPoint(margin, margin),
                    new SKPoint(size - margin, size - margin),
                    new SKColor[] { Hx("#3c4044"), Hx("#26292c"), Hx("#15181a") },
                    new float[] { 0f, 0.55f, 1f },
                    SKShaderTileMode.Clamp)
            })
            {
                canvas.DrawRoundRect(plate, radius, radius, p);
            }

            // Faint brushed-metal grain lines
            using (var grain = new SKPaint { IsAntialias = false, Color = Hx("#ffffff").WithAlpha(9), StrokeWidth = size * 0.008f })
            {
                // Lines start 2 % of the size inside the margin and repeat every 3.5 % of the
                // size. For size 72 the step is 2.52 units, which gives about 26 lines.
                for (float y = margin + size * 0.02f; y < size - margin; y += size * 0.035f)
                {
                    canvas.DrawLine(margin + size * 0.02f, y, size - margin - size * 0.02f, y, grain);
                }
            }

            // Bezel ring
            using (var bezel = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                Color = Hx("#5c6165"),
                StrokeWidth = size * 0.014f
            })
            {
                // The ring is stroked after the grain, so it covers the ends of the grain lines at
                // the plate edge.
                canvas.DrawRoundRect(plate, radius, radius, bezel);
            }
        }

        // Slotted screws in the four corners.
        private void DrawMilScrews(SKCanvas canvas, float size, float margin)
        {
            // Two x values and two y values give the four corner screws, each inset 7.5 % of the
            // size from the plate corner. For size 72 and margin 4 that is 9.4 and 62.6.
            float inset = margin + size * 0.075f;
            float r = size * 0.03f;
            float[] cxs = { inset, size - inset };
            float[] cys = { inset, size - inset };
            foreach (float sx in cxs)
            {
                foreach (float sy in cys)
                {
                    using (var head = new SKPaint
                    {
                        IsAntialias = true,
                        Shader = SKShader.CreateRadialGradient(
                            new SKPoint(sx - r * 0.35f, sy - r * 0.35f), r * 1.8f,
                            new SKColor[] { Hx("#9aa0a6"), Hx("#383c40") }, null,
                            SKShaderTileMode.Clamp)
                    })
                    {
                        canvas.DrawCircle(sx, sy, r, head);
                    }
                    using (var slot = new SKPaint { IsAntialias = true, Color = Hx("#14161a"), StrokeWidth = size * 0.01f })
                    {
                        // The slot is a single 45° line through the head centre, running from
                        // top-left to bottom-right.
                        canvas.DrawLine(sx - r * 0.62f, sy - r * 0.62f, sx + r * 0.62f, sy + r * 0.62f, slot);
                    }
                }
            }
        }

        // Worn metal pivot bushing at the handle base.
        private void DrawMilBushing(SKCanvas canvas, float size, float cx, float cy)
        {
            // Builds a hexagon whose vertices sit at -30°, 30°, 90° and so on. The y values are
            // squashed to 60 %, so the nut looks seen at an angle. Vertex 0 is at (cx + 0.866 r,
            // cy − 0.3 r).
            float r = size * 0.115f;
            using (var path = new SKPath())
            {
                for (int i = 0; i < 6; i++)
                {
                    double a = Math.PI / 180.0 * (60d * i - 30d);
                    float x = cx + r * (float)Math.Cos(a);
                    float y = cy + r * (float)Math.Sin(a) * 0.6f;
                    if (i == 0) path.MoveTo(x, y);
                    else path.LineTo(x, y);
                }
                path.Close();
                // The gradient covers only the squashed height, cy ± 0.6 r, so the full
                // light-to-dark range falls across the nut.
                using (var p = new SKPaint
                {
                    IsAntialias = true,
                    Shader = SKShader.CreateLinearGradient(
                        new SKPoint(cx, cy - r * 0.6f), new SKPoint(cx, cy + r * 0.6f),
                        new SKColor[] { Hx("#767c81"), Hx("#2b2f33") },
                        null, SKShaderTileMode.Clamp)
                })
                {
                    canvas.DrawPath(path, p);
                }
                using (var edge = new SKPaint
                {
                    IsAntialias = true,
                    Style = SKPaintStyle.Stroke,
                    Color = Hx("#131518"),
                    StrokeWidth = size * 0.01f
                })
                {
                    canvas.DrawPath(path, edge);
                }
            }
        }

        // Side-view metal toggle handle (chamfered body + notched grip + status ball).
        // angleDeg is clockwise from straight-up.
        private void DrawBatHandle(SKCanvas canvas, float size, float cx, float cy, float angleDeg, float length, string tipColor, bool lit)
        {
            // After the translate and rotate, the pivot is the origin and the handle points along
            // −y. The Restore at the end must pair with this Save, or every later draw would stay
            // rotated.
            canvas.Save();
            canvas.Translate(cx, cy);
            canvas.RotateDegrees(angleDeg);

            // For size 72, hw = 6.48 and tw = 4.032, so the body tapers from 12.96 wide at the
            // base to about 8.06 at the tip.
            float hw = size * 0.09f;          // base half-width
            float tw = size * 0.056f;         // chamfered tip half-width

            // Subtle shadow under the handle
            using (var shadow = new SKPaint
            {
                IsAntialias = true,
                Color = Hx("#000000").WithAlpha(140),
                MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, size * 0.03f)
            })
            {
                // The blurred shadow runs from the pivot to the tip at 60 % of the base
                // half-width, under the body drawn next.
                canvas.DrawRect(new SKRect(-hw * 0.6f, -length, hw * 0.6f, 0), shadow);
            }

            using (var path = new SKPath())
            {
                // The body starts 0.02 of the size below the pivot, so the bushing drawn
                // afterwards hides the base. Across the base the body is 2 * hw wide, and across the
                // tip it is 2 * tw wide.
                path.MoveTo(-hw, size * 0.02f);
                path.LineTo(-tw, -length);
                path.LineTo(tw, -length);
                path.LineTo(hw, size * 0.02f);
                path.Close();

                using (var metal = new SKPaint
                {
                    IsAntialias = true,
                    Shader = SKShader.CreateLinearGradient(
                        new SKPoint(-hw, 0), new SKPoint(hw, 0),
                        new SKColor[] { Hx("#63696e"), Hx("#dfe4e8"), Hx("#565c61") },
                        new float[] { 0f, 0.38f, 1f },
                        SKShaderTileMode.Clamp)
                })
                {
                    canvas.DrawPath(path, metal);
                }
            }

            // Notched grip marks fanning down the body
            using (var groove = new SKPaint
            {
                IsAntialias = true,
                Color = Hx("#262a2d").WithAlpha(150),
                StrokeWidth = size * 0.009f
            })
            {
                for (int i = 1; i <= 3; i++)
                {
                    // The three grooves sit at 53 %, 64 % and 75 % of the length from the pivot.
                    // For length 21.6 that is y = −11.45, −13.82 and −16.2.
                    float t = -length * (0.42f + i * 0.11f);
                    float w = tw * 0.62f;
                    canvas.DrawLine(-w, t, w, t, groove);
                }
            }

            // Status ball at the tip
            if (lit)
            {
                using (var glow = new SKPaint
                {
                    IsAntialias = true,
                    Color = Hx(tipColor).WithAlpha(150),
                    MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, size * 0.055f)
                })
                {
                    canvas.DrawCircle(0, -length, tw * 1.05f, glow);
                }
            }
            using (var ball = new SKPaint
            {
                IsAntialias = true,
                Shader = SKShader.CreateRadialGradient(
                    new SKPoint(-tw * 0.3f, -length - tw * 0.3f),
                    tw * 1.7f,
                    new SKColor[] { Hx("#f2f6f9"), Hx(tipColor) },
                    null, SKShaderTileMode.Clamp)
            })
            {
                canvas.DrawCircle(0, -length, tw * 0.88f, ball);
            }
            using (var ballEdge = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                Color = Hx("#101214").WithAlpha(190),
                StrokeWidth = size * 0.009f
            })
            {
                canvas.DrawCircle(0, -length, tw * 0.88f, ballEdge);
            }

            canvas.Restore();
        }

        // Looking-into-the-pit handle: small round end cap + pivot boss + status dot.
        // Drawn around the notional pivot at (cx, cy). lit == ball/status active.
        private void DrawBatHandleHeadOn(SKCanvas canvas, float size, float cx, float cy, string tipColor, bool lit)
        {
            // Draws with no rotation, at absolute canvas coordinates. The cap radius is 7 % of the
            // size, and the shadow is shifted slightly down.
            float cap = size * 0.07f;

            // Subtle shadow under the whole pivot assembly
            using (var shadow = new SKPaint
            {
                IsAntialias = true,
                Color = Hx("#000000").WithAlpha(150),
                MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, size * 0.035f)
            })
            {
                canvas.DrawCircle(cx, cy + size * 0.015f, cap * 1.15f, shadow);
            }

            // Colored bloom behind the whole pivot when lit
            if (lit)
            {
                using (var glow = new SKPaint
                {
                    IsAntialias = true,
                    Color = Hx(tipColor).WithAlpha(140),
                    MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, size * 0.055f)
                })
                {
                    canvas.DrawCircle(cx, cy, cap * 1.3f, glow);
                }
            }

            // Metal end cap
            using (var ball = new SKPaint
            {
                IsAntialias = true,
                Shader = SKShader.CreateRadialGradient(
                    new SKPoint(cx - cap * 0.3f, cy - cap * 0.3f),
                    cap * 2.0f,
                    new SKColor[] { Hx("#e6ebef"), Hx("#4e545a") },
                    null, SKShaderTileMode.Clamp)
            })
            {
                canvas.DrawCircle(cx, cy, cap, ball);
            }

            // Center status dot in the state color
            using (var dot = new SKPaint { IsAntialias = true, Color = Hx(tipColor).WithAlpha(220) })
            {
                canvas.DrawCircle(cx, cy, cap * 0.52f, dot);
            }

            using (var ballEdge = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                Color = Hx("#101214"),
                StrokeWidth = size * 0.01f
            })
            {
                canvas.DrawCircle(cx, cy, cap, ballEdge);
            }
        }

        // Three dim detent dots stacked vertically on the right (OFF/ON/EMERG).
        // activeIndex: 0=top,1=middle,2=bottom. lit colors the active dot.
        private void DrawPosTicksVertical(SKCanvas canvas, float size, float margin, int activeIndex, string color, bool lit)
        {
            // The dots are spaced evenly at t = 0, 0.5 and 1 between topY and bottomY. For size 72
            // and margin 4: x = 61.88, y = 18.4, 36 and 53.6. An activeIndex outside 0..2 leaves
            // every dot inactive.
            float x = size - margin - size * 0.085f;
            float topY = margin + size * 0.20f;
            float bottomY = size - margin - size * 0.20f;
            float r = size * 0.030f;

            for (int i = 0; i < 3; i++)
            {
                float t = i / 2f;
                float y = topY + (bottomY - topY) * t;
                DrawDetentDot(canvas, size, x, y, r, color, i == activeIndex, lit);
            }
        }

        // Three detent dots in a row along the bottom edge.
        // activeIndex: 0=left,1=middle,2=right. lit colors the active dot.
        private void DrawPosTicksHorizontal(SKCanvas canvas, float size, float margin, int activeIndex, string color, bool lit)
        {
            // Mirrors the vertical layout on the bottom edge: for size 72 and margin 4 the dots
            // are at x = 18.4, 36 and 53.6, with y = 61.88.
            float startX = margin + size * 0.20f;
            float endX = size - margin - size * 0.20f;
            float y = size - margin - size * 0.085f;
            float r = size * 0.030f;

            for (int i = 0; i < 3; i++)
            {
                float t = i / 2f;
                float x = startX + (endX - startX) * t;
                DrawDetentDot(canvas, size, x, y, r, color, i == activeIndex, lit);
            }
        }

        // Single detent dot. Active: state-colored fill + halo. Inactive: dark
        // recessed dot with a dim ring.
        private void DrawDetentDot(SKCanvas canvas, float size, float x, float y, float r, string color, bool active, bool lit)
        {
            // An active dot gets a blurred halo and then a solid fill. lit sets the alpha pair:
            // 190/255 when lit, 90/165 when not.
            if (active)
            {
                using (var halo = new SKPaint
                {
                    IsAntialias = true,
                    Color = Hx(color).WithAlpha(lit ? (byte)190 : (byte)90),
                    MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, size * 0.045f)
                })
                {
                    canvas.DrawCircle(x, y, r * 1.6f, halo);
                }
                using (var fill = new SKPaint
                {
                    IsAntialias = true,
                    Color = Hx(color).WithAlpha(lit ? (byte)255 : (byte)165)
                })
                {
                    canvas.DrawCircle(x, y, r, fill);
                }
            }
            else
            {
                // Inactive dots ignore both color and lit: a fixed dark fill with a thin gray
                // ring.
                using (var fill = new SKPaint { IsAntialias = true, Color = Hx("#0f1113") })
                {
                    canvas.DrawCircle(x, y, r, fill);
                }
                using (var ring = new SKPaint
                {
                    IsAntialias = true,
                    Style = SKPaintStyle.Stroke,
                    Color = Hx("#3d4145"),
                    StrokeWidth = size * 0.008f
                })
                {
                    canvas.DrawCircle(x, y, r, ring);
                }
            }
        }

        // Slim chevron-style direction glyph.
        // kind: 0=up, 2=down, 3=left, 4=right; anything else draws a flat bar.
        private void DrawDirectionGlyph(SKCanvas canvas, float size, float cx, float cy, float extent, int kind, SKColor color)
        {
            // For up and down, extent is the half-width and half of it the half-height. Left and
            // right swap those axes. Kind 1, like any other unlisted value, falls through to the
            // flat bar. Round caps and joins make the two strokes meet cleanly at the apex.
            using (var p = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                Color = color,
                StrokeWidth = size * 0.022f,
                StrokeCap = SKStrokeCap.Round,
                StrokeJoin = SKStrokeJoin.Round
            })
            {
                switch (kind)
                {
                    case 0: // up chevron
                        canvas.DrawLine(cx - extent, cy + extent * 0.5f, cx, cy - extent * 0.5f, p);
                        canvas.DrawLine(cx, cy - extent * 0.5f, cx + extent, cy + extent * 0.5f, p);
                        break;
                    case 2: // down chevron
                        canvas.DrawLine(cx - extent, cy - extent * 0.5f, cx, cy + extent * 0.5f, p);
                        canvas.DrawLine(cx, cy + extent * 0.5f, cx + extent, cy - extent * 0.5f, p);
                        break;
                    case 3: // left chevron
                        canvas.DrawLine(cx + extent * 0.5f, cy - extent, cx - extent * 0.5f, cy, p);
                        canvas.DrawLine(cx - extent * 0.5f, cy, cx + extent * 0.5f, cy + extent, p);
                        break;
                    case 4: // right chevron
                        canvas.DrawLine(cx - extent * 0.5f, cy - extent, cx + extent * 0.5f, cy, p);
                        canvas.DrawLine(cx + extent * 0.5f, cy, cx - extent * 0.5f, cy + extent, p);
                        break;
                    default: // flat bar
                        canvas.DrawLine(cx - extent, cy, cx + extent, cy, p);
                        break;
                }
            }
        }

        // ------------------------------------------------------------
        // Swiss-style toggle key
        // ------------------------------------------------------------
        private void DrawMilToggle(SKCanvas canvas, float size, float margin, IconRenderOptions options, string color)
        {
            // Draw order matters: the plate and screws go first, the handle next, and the bushing
            // last, so it covers the handle base.
            DrawMilPlate(canvas, size, margin);
            DrawMilScrews(canvas, size, margin);

            // The pivot sits slightly below centre, and the handle length is 30 % of the size.
            float pivotX = size * 0.50f;
            float pivotY = size * 0.54f;
            float length = size * 0.30f;

            bool active = options.ShowStateIndicator;
            // Rotation is clockwise from up. −16° tilts the handle just left of straight up for
            // active. 196° points it down, 16° past vertical toward the left, for inactive.
            DrawBatHandle(canvas, size, pivotX, pivotY, active ? -16f : 196f, length, color, active);
            DrawMilBushing(canvas, size, pivotX, pivotY);
        }

        // Mechanical lever lock: handle with a gated-notch block, pointing up
        // when active and down when inactive.
        private void DrawMilLeverLock(SKCanvas canvas, float size, float margin, IconRenderOptions options, string color)
        {
            DrawMilPlate(canvas, size, margin);
            DrawMilScrews(canvas, size, margin);

            float pivotX = size * 0.50f;
            float pivotY = size * 0.56f;
            float length = size * 0.32f;

            bool lit = options.ShowStateIndicator;
            // Same up/down angles as DrawMilToggle, so the two key types read alike.
            float angle = lit ? -16f : 196f;

            DrawBatHandle(canvas, size, pivotX, pivotY, angle, length, color, lit);

            // Gated-notch gate block at the tip
            canvas.Save();
            // The pivot transform is applied again with the same angle, so the gate block stays
            // aligned with the handle already drawn.
            canvas.Translate(pivotX, pivotY);
            canvas.RotateDegrees(angle);

            // The block is centred on the handle axis and is 0.15 × size wide. It starts at 62 %
            // of the length from the pivot and extends 0.075 × size back toward the pivot.
            var gate = new SKRect(
                -size * 0.075f, -length * 0.62f,
                size * 0.075f, -length * 0.62f + size * 0.075f);
            using (var gatePaint = new SKPaint
            {
                IsAntialias = true,
                Shader = SKShader.CreateLinearGradient(
                    new SKPoint(gate.Left, 0), new SKPoint(gate.Right, 0),
                    new SKColor[] { Hx("#4d5358"), Hx("#c9ced3"), Hx("#41474c") },
                    new float[] { 0f, 0.42f, 1f },
                    SKShaderTileMode.Clamp)
            })
            {
                canvas.DrawRoundRect(gate, size * 0.018f, size * 0.018f, gatePaint);
            }
            using (var gateEdge = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                Color = Hx("#141619"),
                StrokeWidth = size * 0.009f
            })
            {
                canvas.DrawRoundRect(gate, size * 0.018f, size * 0.018f, gateEdge);
            }

            canvas.Restore();

            // The bushing is drawn after the handle and gate so it covers the handle base at the
            // pivot.
            DrawMilBushing(canvas, size, pivotX, pivotY);
        }

    } // class IconLibrary
} // namespace
