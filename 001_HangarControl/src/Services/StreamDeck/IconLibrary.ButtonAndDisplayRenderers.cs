/*
 * Paints the faces of square Stream Deck keys onto a SkiaSharp canvas: generic indicator and
 * display backgrounds, several push-button and switch styles, and a digital gauge. Every method
 * takes the canvas, the side length size (used for both axes), an inset margin and the render
 * options, and draws its layers back to front. Each later call covers the earlier ones, so
 * borders, scanlines and accents end up on top. Lit versus dark appearance is chosen only by
 * options.ShowStateIndicator, and the gauge reads its value text from options.LabelOverlay. The
 * methods share no state, and each SKPaint is created and disposed inside its own using block.
 * Colors arrive as strings and go through SKColor.Parse, which throws on text it cannot read.
 */
using System;
using System.Collections.Concurrent;
using SkiaSharp;

namespace HangarControl.Services.StreamDeck
{
    /// <summary>
    /// Streamdeck icon library
    /// </summary>
    public partial class IconLibrary
    {
        #region Generic Renderers
        
        /// <summary>
        /// Draws a round indicator lamp centered in the key. The layers go background plate, bezel
        /// ring, lamp (lit or dim), then the rounded border, which is drawn last so it stays crisp
        /// over everything. Only ShowStateIndicator decides whether color is used; when it is false
        /// the color string is never parsed.
        /// </summary>
        private void DrawGenericIndicator(SKCanvas canvas, float size, float margin, IconRenderOptions options, string color)
        {
            // The key is treated as square, so the center is size/2 on both axes; with size 72
            // that is (36, 36).
            float centerX = size / 2;
            float centerY = size / 2;
            
            // Black background with subtle border
            using (var blackPaint = new SKPaint
            {
                Color = SKColor.Parse("#0a0a0a"),
                IsAntialias = true
            })
            {
                // Fills the inset square from margin to size - margin with 4 px rounded corners;
                // with size 72 and margin 4 that is the rectangle (4, 4)-(68, 68).
                canvas.DrawRoundRect(new SKRect(margin, margin, size - margin, size - margin), 4, 4, blackPaint);
            }
            
            // Outer bezel ring
            float indicatorRadius = size * 0.3f;
            using (var bezelPaint = new SKPaint
            {
                Color = SKColor.Parse("#1a1a1a"),
                IsAntialias = true
            })
            {
                // The bezel radius is a fixed 4 px larger than the lamp, so it shows as a dark
                // ring around it. At size 72 the lamp radius is 21.6 and the bezel radius is 25.6;
                // the 4 px does not scale with size.
                canvas.DrawCircle(centerX, centerY, indicatorRadius + 4, bezelPaint);
            }
            
            // The lit branch draws three circles in order: a blurred glow, the solid lamp over it,
            // and a white highlight. The solid circle hides the center of the blur, so the glow
            // only shows as a halo beyond the lamp edge.
            if (options.ShowStateIndicator)
            {
                // Indicator light with glow
                using (var glowPaint = new SKPaint
                {
                    Color = SKColor.Parse(color),
                    IsAntialias = true,
                    MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 10)
                })
                {
                    // The blur mask with sigma 10 spreads the circle's color outward past
                    // indicatorRadius, which produces the halo.
                    canvas.DrawCircle(centerX, centerY, indicatorRadius, glowPaint);
                }
                
                // Indicator circle
                using (var indicatorPaint = new SKPaint
                {
                    Color = SKColor.Parse(color).WithAlpha(230),
                    IsAntialias = true
                })
                {
                    // Alpha 230 of 255 leaves the lamp slightly translucent, so a little of the
                    // glow underneath still tints it.
                    canvas.DrawCircle(centerX, centerY, indicatorRadius, indicatorPaint);
                }
                
                // Inner highlight
                using (var highlightPaint = new SKPaint
                {
                    Color = SKColor.Parse("#ffffff").WithAlpha(120),
                    IsAntialias = true
                })
                {
                    // The highlight is shifted up and left by a quarter radius and has 0.35 of the
                    // radius. At size 72 it is a 7.56 px circle centered at (30.6, 30.6). Its
                    // center lies about 7.6 px from the lamp center, and 7.6 + 7.56 is under 21.6,
                    // so it stays inside the lamp.
                    canvas.DrawCircle(centerX - indicatorRadius * 0.25f, centerY - indicatorRadius * 0.25f, 
                        indicatorRadius * 0.35f, highlightPaint);
                }
            }
            else
            {
                // Dim indicator
                using (var dimPaint = new SKPaint
                {
                    Color = SKColor.Parse("#0d0d0d"),
                    IsAntialias = true
                })
                {
                    // The unlit lamp is a near-black disc with no glow and no highlight. It is
                    // darker than the #1a1a1a bezel, so the ring still outlines it.
                    canvas.DrawCircle(centerX, centerY, indicatorRadius, dimPaint);
                }
            }
            
            // Border
            using (var borderPaint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                Color = SKColor.Parse("#404040"),
                StrokeWidth = 2,
                IsAntialias = true
            })
            {
                // The stroke is centered on the path, so the 2 px border lies 1 px inside and 1 px
                // outside the plate edge. It reuses the plate's rectangle and 4 px radii, so it
                // traces the plate exactly.
                canvas.DrawRoundRect(new SKRect(margin, margin, size - margin, size - margin), 4, 4, borderPaint);
            }
        }
        
        /// <summary>
        /// Draws an empty screen-like frame: a gradient background, a colored outer frame, L-shaped
        /// corner brackets and faint scanlines. It does not read options, and frameColor is parsed
        /// once for each of the two frame paints, each with its own alpha.
        /// </summary>
        private void DrawGenericDisplay(SKCanvas canvas, float size, float margin, IconRenderOptions options, string frameColor)
        {
            // One rectangle is shared by the background and the outer frame, so the stroke sits
            // exactly on the fill edge.
            var bgRect = new SKRect(margin, margin, size - margin, size - margin);
            
            // Pure black background with subtle gradient
            using (var bgPaint = new SKPaint
            {
                IsAntialias = true,
                Shader = SKShader.CreateLinearGradient(
                    new SKPoint(margin, margin),
                    new SKPoint(size - margin, size - margin),
                    new[] { SKColor.Parse("#0a0a0a"), SKColor.Parse("#000000") },
                    SKShaderTileMode.Clamp)
            })
            {
                // The gradient runs diagonally from #0a0a0a at the top-left corner to pure black
                // at the bottom-right; Clamp holds the end colors beyond those two points.
                canvas.DrawRoundRect(bgRect, 4, 4, bgPaint);
            }
            
            // Double frame effect
            using (var outerFramePaint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                Color = SKColor.Parse(frameColor).WithAlpha(180),
                StrokeWidth = 2.5f,
                IsAntialias = true
            })
            {
                // The outer frame is a 2.5 px stroke of frameColor at alpha 180 along the
                // background edge.
                canvas.DrawRoundRect(bgRect, 4, 4, outerFramePaint);
            }
            
            // Inner frame
            using (var innerFramePaint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                Color = SKColor.Parse(frameColor).WithAlpha(120),
                StrokeWidth = 1.5f,
                IsAntialias = true
            })
            {
                // The bracket arm length scales with the key at 0.12 of size, so it is 8.64 px at
                // size 72. Each corner gets two lines that start at a point inset 2 px from the
                // margin and run along the two edges that meet there.
                float cornerSize = size * 0.12f;
                
                // Top left
                canvas.DrawLine(margin + 2, margin + 2, margin + 2 + cornerSize, margin + 2, innerFramePaint);
                canvas.DrawLine(margin + 2, margin + 2, margin + 2, margin + 2 + cornerSize, innerFramePaint);
                
                // Top right
                canvas.DrawLine(size - margin - 2 - cornerSize, margin + 2, size - margin - 2, margin + 2, innerFramePaint);
                canvas.DrawLine(size - margin - 2, margin + 2, size - margin - 2, margin + 2 + cornerSize, innerFramePaint);
                
                // Bottom left
                canvas.DrawLine(margin + 2, size - margin - 2 - cornerSize, margin + 2, size - margin - 2, innerFramePaint);
                canvas.DrawLine(margin + 2, size - margin - 2, margin + 2 + cornerSize, size - margin - 2, innerFramePaint);
                
                // Bottom right
                canvas.DrawLine(size - margin - 2, size - margin - 2 - cornerSize, size - margin - 2, size - margin - 2, innerFramePaint);
                // The bottom-right pair ends both lines at (size - margin - 2, size - margin - 2),
                // mirroring the top-left start point.
                canvas.DrawLine(size - margin - 2 - cornerSize, size - margin - 2, size - margin - 2, size - margin - 2, innerFramePaint);
            }
            
            // Scanline effect
            using (var scanlinePaint = new SKPaint
            {
                IsAntialias = false,
                Color = SKColor.Parse("#ffffff").WithAlpha(3),
                StrokeWidth = 1
            })
            {
                // Scanlines start 2 px inside the top margin and step every 4 px while y < size -
                // margin. At size 72 and margin 4 that gives y = 6, 10, …, 66, which is 16 lines.
                // Alpha 3 makes each line barely visible, and anti-aliasing is off so the 1 px
                // lines are not smeared across rows.
                for (float y = margin + 2; y < size - margin; y += 4)
                {
                    // Each line spans the inner width and stops 2 px short of both side margins.
                    canvas.DrawLine(margin + 2, y, size - margin - 2, y, scanlinePaint);
                }
            }
        }
        
        #endregion
        
        #region Switch/Button Renderers
        
        /// <summary>
        /// Draws a push button with a separate lamp strip near the top and the label below it. The
        /// strip glows in color when ShowStateIndicator is true and is near-black otherwise. The
        /// label is white when lit and grey when not.
        /// </summary>
        private void DrawAirbusPushButton(SKCanvas canvas, float size, float margin, IconRenderOptions options, string color, string label)
        {
            var buttonRect = new SKRect(margin, margin, size - margin, size - margin);
            
            // Button body with subtle raised effect
            using (var bodyPaint = new SKPaint
            {
                IsAntialias = true,
                Shader = SKShader.CreateLinearGradient(
                    new SKPoint(margin, margin),
                    new SKPoint(size - margin, size - margin),
                    new[] { SKColor.Parse("#2a2a2a"), SKColor.Parse("#1a1a1a") },
                    SKShaderTileMode.Clamp)
            })
            {
                // The body uses a diagonal gradient from #2a2a2a to #1a1a1a with 6 px corners, so
                // the upper-left edge is lighter.
                canvas.DrawRoundRect(buttonRect, 6, 6, bodyPaint);
            }
            
            // Indicator panel
            var indicatorPanel = new SKRect(margin + 8, margin + 6, size - margin - 8, margin + 26);
            
            // The lamp strip uses fixed pixel offsets rather than fractions of size. It is inset 8
            // px from each side, starts 6 px below the top margin and is 20 px tall. At size 72
            // and margin 4 it spans (12, 10)-(64, 30).
            if (options.ShowStateIndicator)
            {
                using (var indicatorPaint = new SKPaint
                {
                    IsAntialias = true,
                    Color = SKColor.Parse(color),
                    MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 4)
                })
                {
                    // Only the blurred paint is drawn, with no solid layer on top, so the whole
                    // strip appears as a soft glowing patch with blur sigma 4.
                    canvas.DrawRoundRect(indicatorPanel, 3, 3, indicatorPaint);
                }
            }
            else
            {
                using (var dimPaint = new SKPaint
                {
                    IsAntialias = true,
                    Color = SKColor.Parse("#0a0a0a")
                })
                {
                    // The dark strip uses the same rectangle and radius as the lit one, so the
                    // layout does not shift between states.
                    canvas.DrawRoundRect(indicatorPanel, 3, 3, dimPaint);
                }
            }
            
            // Label
            using (var textPaint = new SKPaint
            {
                Color = options.ShowStateIndicator ? SKColor.Parse("#ffffff") : SKColor.Parse("#666666"),
                TextSize = size * 0.16f,
                IsAntialias = true,
                TextAlign = SKTextAlign.Center,
                Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyleWeight.Bold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright),
                FakeBoldText = true
            })
            {
                // The label is center-aligned at x = size/2, with its baseline 10 px below center.
                // At size 72 the baseline is y = 46 with an 11.52 px font. Nothing here measures
                // or shrinks the text.
                canvas.DrawText(label, size / 2, size / 2 + 10, textPaint);
            }
        }
        
        /// <summary>
        /// Draws a push button whose whole face lights up in color when ShowStateIndicator is true,
        /// instead of the separate lamp strip used by DrawAirbusPushButton. The layers are the face
        /// (glow plus solid, or a dark fill), then the border, then the label.
        /// </summary>
        private void DrawBoeingPushButton(SKCanvas canvas, float size, float margin, IconRenderOptions options, string color, string label)
        {
            var buttonRect = new SKRect(margin, margin, size - margin, size - margin);
            
            // Entire button lights up with high contrast
            if (options.ShowStateIndicator)
            {
                // Outer glow
                using (var glowPaint = new SKPaint
                {
                    IsAntialias = true,
                    Color = SKColor.Parse(color),
                    MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 8)
                })
                {
                    // The blurred pass (sigma 8) bleeds outside buttonRect to form a halo; the
                    // solid face drawn next covers its interior.
                    canvas.DrawRoundRect(buttonRect, 8, 8, glowPaint);
                }
                
                // Button face
                using (var buttonPaint = new SKPaint
                {
                    IsAntialias = true,
                    Color = SKColor.Parse(color).WithAlpha(200)
                })
                {
                    // Alpha 200 on the face lets the blurred glow beneath tint it slightly.
                    canvas.DrawRoundRect(buttonRect, 8, 8, buttonPaint);
                }
            }
            else
            {
                // Dim button
                using (var buttonPaint = new SKPaint
                {
                    IsAntialias = true,
                    Color = SKColor.Parse("#1a1a1a")
                })
                {
                    // The dark state has no glow, only a #1a1a1a fill, and the color string is not
                    // parsed.
                    canvas.DrawRoundRect(buttonRect, 8, 8, buttonPaint);
                }
            }
            
            // Border
            using (var borderPaint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                Color = SKColor.Parse("#404040"),
                StrokeWidth = 2,
                IsAntialias = true
            })
            {
                // The border is drawn after the face, so the 2 px grey outline stays visible over
                // the glow in the lit state.
                canvas.DrawRoundRect(buttonRect, 8, 8, borderPaint);
            }
            
            // Label
            using (var textPaint = new SKPaint
            {
                Color = options.ShowStateIndicator ? SKColor.Parse("#000000") : SKColor.Parse("#666666"),
                TextSize = size * 0.14f,
                IsAntialias = true,
                TextAlign = SKTextAlign.Center,
                Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyleWeight.Bold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright),
                FakeBoldText = true
            })
            {
                // Lit text is black so it stands out against the colored face; unlit text is grey.
                // The baseline is size/2 + 5, which is 41 at size 72, with a 10.08 px font.
                canvas.DrawText(label, size / 2, size / 2 + 5, textPaint);
            }
        }
        
        /// <summary>
        /// Draws a toggle lever: a dark housing below center and a round knob with a stem, whose
        /// position shows the state. Most offsets here are fixed pixels (the housing is 24 by 30
        /// and the knob radius is 8), so only the label font scales with size.
        /// </summary>
        private void DrawToggleSwitch(SKCanvas canvas, float size, float margin, IconRenderOptions options, string color, string label)
        {
            float centerX = size / 2;
            float centerY = size / 2;
            
            // Black background
            using (var bgPaint = new SKPaint
            {
                Color = SKColor.Parse("#1a1a1a"),
                IsAntialias = true
            })
            {
                canvas.DrawRoundRect(new SKRect(margin, margin, size - margin, size - margin), 4, 4, bgPaint);
            }
            
            // Switch housing
            using (var housingPaint = new SKPaint
            {
                Color = SKColor.Parse("#2a2a2a"),
                IsAntialias = true
            })
            {
                // This DrawRect overload takes x, y, width and height. The housing is 24 px wide,
                // centered horizontally, and runs from 5 px above center to 25 px below it. At
                // size 72 that is (24, 31)-(48, 61).
                canvas.DrawRect(centerX - 12, centerY - 5, 24, 30, housingPaint);
            }
            
            // Switch position
            float switchY = options.ShowStateIndicator ? centerY - 15 : centerY + 15;
            
            // switchY puts the knob 15 px above center when lit and 15 px below when not; at size
            // 72 that is y = 21 or y = 51.
            using (var switchPaint = new SKPaint
            {
                Color = SKColor.Parse(color),
                IsAntialias = true
            })
            {
                // The knob is an 8 px radius circle at switchY, drawn in the given color over the
                // housing.
                canvas.DrawCircle(centerX, switchY, 8, switchPaint);
                // The stem starts at the knob center, and its height is centerY - switchY + 5. In
                // the lit case at size 72 it is 6 px wide and 20 px tall (y from 21 to 41),
                // reaching down into the housing.
                canvas.DrawRect(centerX - 3, switchY, 6, centerY - switchY + 5, switchPaint);
            }
            
            // Label
            using (var textPaint = new SKPaint
            {
                Color = SKColor.Parse("#cccccc"),
                TextSize = size * 0.12f,
                IsAntialias = true,
                TextAlign = SKTextAlign.Center,
                Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyleWeight.Bold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright)
            })
            {
                // The label is centered with its baseline 10 px above the bottom margin. At size
                // 72 and margin 4 that is y = 58, with an 8.64 px font.
                canvas.DrawText(label, centerX, size - margin - 10, textPaint);
            }
        }
        
        /// <summary>
        /// Draws a horizontal rocker: a housing bar across the middle, with the label at the top of
        /// the key. When lit, the left half of the bar is filled with color and marked ON. When not
        /// lit, only an OFF mark appears on the right.
        /// </summary>
        private void DrawRockerSwitch(SKCanvas canvas, float size, float margin, IconRenderOptions options, string color, string label)
        {
            float centerX = size / 2;
            float centerY = size / 2;
            
            // Black background
            using (var bgPaint = new SKPaint
            {
                IsAntialias = true,
                Color = SKColor.Parse("#1a1a1a")
            })
            {
                canvas.DrawRoundRect(new SKRect(margin, margin, size - margin, size - margin), 4, 4, bgPaint);
            }
            
            // Switch housing
            var housingRect = new SKRect(margin + 10, centerY - 15, size - margin - 10, centerY + 15);
            // The housing is inset 10 px from each side margin and is 30 px tall, centered
            // vertically. At size 72 and margin 4 it spans (14, 21)-(58, 51).
            using (var housingPaint = new SKPaint
            {
                IsAntialias = true,
                Color = SKColor.Parse("#2a2a2a")
            })
            {
                canvas.DrawRoundRect(housingRect, 4, 4, housingPaint);
            }
            
            // Rocker state
            if (options.ShowStateIndicator)
            {
                // Left side lit
                var litRect = new SKRect(margin + 10, centerY - 15, centerX, centerY + 15);
                using (var litPaint = new SKPaint
                {
                    IsAntialias = true,
                    Color = SKColor.Parse(color)
                })
                {
                    // The lit half reuses the housing's left edge and height and ends at centerX.
                    // It is drawn with square corners, so it does not follow the housing's 4 px
                    // rounding.
                    canvas.DrawRect(litRect, litPaint);
                }
                
                // ON text
                using (var onPaint = new SKPaint
                {
                    Color = SKColor.Parse("#000000"),
                    TextSize = size * 0.12f,
                    IsAntialias = true,
                    TextAlign = SKTextAlign.Center,
                    Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyleWeight.Bold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright)
                })
                {
                    // ON is centered 12 px left of center, inside the lit half, in black for
                    // contrast. The baseline centerY + 4 puts the text near the middle of the 30
                    // px bar.
                    canvas.DrawText("ON", centerX - 12, centerY + 4, onPaint);
                }
            }
            else
            {
                // OFF text
                using (var offPaint = new SKPaint
                {
                    Color = SKColor.Parse("#666666"),
                    TextSize = size * 0.12f,
                    IsAntialias = true,
                    TextAlign = SKTextAlign.Center,
                    Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyleWeight.Bold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright)
                })
                {
                    // OFF is placed 12 px right of center, on the unlit half, in grey. In this
                    // state nothing is filled with color, so the color argument is never parsed.
                    canvas.DrawText("OFF", centerX + 12, centerY + 4, offPaint);
                }
            }
            
            // Label
            using (var labelPaint = new SKPaint
            {
                Color = SKColor.Parse("#cccccc"),
                TextSize = size * 0.1f,
                IsAntialias = true,
                TextAlign = SKTextAlign.Center,
                Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyleWeight.Normal, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright)
            })
            {
                // The label sits at the top, with its baseline at margin + 15. At size 72 that is
                // 19, with a 7.2 px regular-weight font, above the housing that starts at centerY
                // - 15.
                canvas.DrawText(label, centerX, margin + 15, labelPaint);
            }
        }
        
        /// <summary>
        /// Draws a rocker that fills the whole key, split into a left ON half and a right OFF half
        /// by a center divider. The active half is filled: colored with a glow when
        /// ShowStateIndicator is true, dark grey when not. Both words are drawn in either state;
        /// the active word is bold and the other is #333333. The label and finally the border are
        /// drawn on top.
        /// </summary>
        private void DrawFullRockerSwitch(SKCanvas canvas, float size, float margin, IconRenderOptions options, string color, string label)
        {
            float centerX = size / 2;
            float centerY = size / 2;
            
            // Black background
            var bgRect = new SKRect(margin, margin, size - margin, size - margin);
            using (var bgPaint = new SKPaint
            {
                IsAntialias = true,
                Shader = SKShader.CreateLinearGradient(
                    new SKPoint(margin, margin),
                    new SKPoint(size - margin, size - margin),
                    new[] { SKColor.Parse("#1a1a1a"), SKColor.Parse("#0d0d0d") },
                    SKShaderTileMode.Clamp)
            })
            {
                // The background gradient runs diagonally from #1a1a1a to #0d0d0d. bgRect is kept
                // for the final border, so both share 6 px corners.
                canvas.DrawRoundRect(bgRect, 6, 6, bgPaint);
            }
            
            // Center divider
            using (var dividerPaint = new SKPaint
            {
                IsAntialias = true,
                Color = SKColor.Parse("#000000"),
                StrokeWidth = 2
            })
            {
                // The divider is a 2 px black vertical line at centerX, inset 5 px from the top
                // and bottom margins. It is drawn before the halves, and each half stops 2 px
                // short of centerX, so the line stays visible between them.
                canvas.DrawLine(centerX, margin + 5, centerX, size - margin - 5, dividerPaint);
            }
            
            // Switch state
            if (options.ShowStateIndicator)
            {
                // ON state
                var rockerRect = new SKRect(margin + 3, margin + 3, centerX - 2, size - margin - 3);
                
                // The lit half spans from 3 px inside the left, top and bottom margins to 2 px
                // left of center; at size 72 and margin 4 that is (7, 7)-(34, 65). The blurred
                // pass (sigma 6) forms the halo, and the solid pass at alpha 200 then covers its
                // inside.
                using (var glowPaint = new SKPaint
                {
                    IsAntialias = true,
                    Color = SKColor.Parse(color),
                    MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 6)
                })
                {
                    canvas.DrawRoundRect(rockerRect, 4, 4, glowPaint);
                }
                
                using (var lensPaint = new SKPaint
                {
                    IsAntialias = true,
                    Color = SKColor.Parse(color).WithAlpha(200)
                })
                {
                    canvas.DrawRoundRect(rockerRect, 4, 4, lensPaint);
                }
                
                // ON text
                using (var onPaint = new SKPaint
                {
                    Color = SKColor.Parse("#000000"),
                    TextSize = size * 0.16f,
                    IsAntialias = true,
                    TextAlign = SKTextAlign.Center,
                    Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyleWeight.Bold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright),
                    FakeBoldText = true
                })
                {
                    // Each word's x position is the midpoint of its half: (margin + centerX)/2 and
                    // (centerX + size - margin)/2, which are 20 and 52 at size 72 and margin 4.
                    // The baseline centerY/2 + 18 equals size/4 + 18, so it is 36 at size 72.
                    canvas.DrawText("ON", (margin + centerX) / 2, centerY / 2 + 18, onPaint);
                }
                
                // OFF text
                using (var offPaint = new SKPaint
                {
                    Color = SKColor.Parse("#333333"),
                    TextSize = size * 0.16f,
                    IsAntialias = true,
                    TextAlign = SKTextAlign.Center,
                    Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyleWeight.Bold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright)
                })
                {
                    // In the lit state, OFF is drawn in #333333 and not bold on the unfilled right
                    // half, so it reads as inactive.
                    canvas.DrawText("OFF", (centerX + size - margin) / 2, centerY / 2 + 18, offPaint);
                }
            }
            else
            {
                // OFF state
                var rockerRect = new SKRect(centerX + 2, margin + 3, size - margin - 3, size - margin - 3);
                
                // The unlit state fills the right half instead, mirroring the lit rectangle from 2
                // px right of center to 3 px inside the right margin. There is no glow, and the
                // color argument is not used.
                using (var lensPaint = new SKPaint
                {
                    IsAntialias = true,
                    Color = SKColor.Parse("#2a2a2a")
                })
                {
                    canvas.DrawRoundRect(rockerRect, 4, 4, lensPaint);
                }
                
                // OFF text (lit)
                using (var offPaint = new SKPaint
                {
                    Color = SKColor.Parse("#999999"),
                    TextSize = size * 0.16f,
                    IsAntialias = true,
                    TextAlign = SKTextAlign.Center,
                    Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyleWeight.Bold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright),
                    FakeBoldText = true
                })
                {
                    // OFF is bold #999999 to mark the active state. Its position matches the lit
                    // branch's OFF, so neither word moves between states.
                    canvas.DrawText("OFF", (centerX + size - margin) / 2, centerY / 2 + 18, offPaint);
                }
                
                // ON text (dim)
                using (var onPaint = new SKPaint
                {
                    Color = SKColor.Parse("#333333"),
                    TextSize = size * 0.16f,
                    IsAntialias = true,
                    TextAlign = SKTextAlign.Center,
                    Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyleWeight.Bold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright)
                })
                {
                    // ON is dimmed to #333333 and not bold, mirroring how the lit branch draws
                    // OFF.
                    canvas.DrawText("ON", (margin + centerX) / 2, centerY / 2 + 18, onPaint);
                }
            }
            
            // Label / function name
            using (var labelPaint = new SKPaint
            {
                Color = SKColor.Parse("#ffffff"),
                TextSize = size * 0.13f,
                IsAntialias = true,
                TextAlign = SKTextAlign.Center,
                Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyleWeight.Bold, SKFontStyleWidth.Condensed, SKFontStyleSlant.Upright),
                FakeBoldText = true
            })
            {
                // The label is centered at centerX, across the divider and both halves, with its
                // baseline 8 px above the bottom margin. At size 72 that is y = 60, in a condensed
                // bold 9.36 px font.
                canvas.DrawText(label, centerX, size - margin - 8, labelPaint);
            }
            
            // Border
            using (var borderPaint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                Color = SKColor.Parse("#404040"),
                StrokeWidth = 2,
                IsAntialias = true
            })
            {
                // The border is drawn last, so its 2 px grey stroke covers the edges of the glow
                // and of the filled half.
                canvas.DrawRoundRect(bgRect, 6, 6, borderPaint);
            }
        }
        
        #endregion
        
        #region Display Renderers
        
        /// <summary>
        /// Draws a numeric readout: a dark bezel with a faint colored border, a grey label at the
        /// top, the large value text in displayColor, an optional raised suffix to the right of
        /// center, and optional units near the bottom. Scanlines and corner accents then go over
        /// everything. The value text is not a parameter; it comes from options.LabelOverlay.
        /// </summary>
        private void DrawModernDigitalGauge(SKCanvas canvas, float size, float margin, IconRenderOptions options, 
            string displayColor, string label, string units, string suffix)
        {
            float centerX = size / 2;
            float centerY = size / 2;
            
            // Pure black bezel
            var bezelRect = new SKRect(margin, margin, size - margin, size - margin);
            using (var bezelPaint = new SKPaint
            {
                IsAntialias = true,
                Shader = SKShader.CreateLinearGradient(
                    new SKPoint(margin, margin),
                    new SKPoint(size - margin, size - margin),
                    new[] { SKColor.Parse("#0a0a0a"), SKColor.Parse("#000000") },
                    SKShaderTileMode.Clamp)
            })
            {
                // The bezel gradient and its 4 px corners match the background of
                // DrawGenericDisplay.
                canvas.DrawRoundRect(bezelRect, 4, 4, bezelPaint);
            }
            
            // Subtle border
            using (var borderPaint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                Color = SKColor.Parse(displayColor).WithAlpha(60),
                StrokeWidth = 1.5f,
                IsAntialias = true
            })
            {
                // The border uses displayColor at alpha 60, so it tints the edge much more faintly
                // than the value text does.
                canvas.DrawRoundRect(bezelRect, 4, 4, borderPaint);
            }
            
            // Label at top
            using (var labelPaint = new SKPaint
            {
                Color = SKColor.Parse("#666666"),
                TextSize = size * 0.13f,
                IsAntialias = true,
                TextAlign = SKTextAlign.Center,
                Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyleWeight.SemiBold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright)
            })
            {
                // The label baseline is margin + 0.18·size: 16.96 at size 72 and margin 4, in a
                // 9.36 px semibold grey font.
                canvas.DrawText(label, centerX, margin + size * 0.18f, labelPaint);
            }
            
            // Digital value display
            string displayText = options.LabelOverlay ?? "";
            
            // The value font is Consolas bold at 0.3·size (21.6 px at size 72), with FakeBoldText
            // adding more weight. The ?? above turns a null overlay into an empty string, which
            // draws nothing.
            using (var valuePaint = new SKPaint
            {
                Color = SKColor.Parse(displayColor),
                TextSize = size * 0.3f,
                IsAntialias = true,
                TextAlign = SKTextAlign.Center,
                Typeface = SKTypeface.FromFamilyName("Consolas", SKFontStyleWeight.Bold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright),
                FakeBoldText = true
            })
            {
                // The centered value's baseline is 0.1·size below center, which is 43.2 at size
                // 72. Nothing measures the text, so its width depends only on its length and the
                // font.
                canvas.DrawText(displayText, centerX, centerY + size * 0.1f, valuePaint);
            }
            
            // Suffix
            if (suffix != null)
            {
                // Only a null suffix is skipped; an empty string still reaches DrawText and draws
                // nothing. Units, by contrast, are checked with IsNullOrEmpty.
                using (var suffixPaint = new SKPaint
                {
                    Color = SKColor.Parse(displayColor).WithAlpha(200),
                    TextSize = size * 0.16f,
                    IsAntialias = true,
                    TextAlign = SKTextAlign.Left,
                    Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyleWeight.Bold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright)
                })
                {
                    // The suffix is left-aligned from centerX + 0.25·size, with its baseline
                    // 0.05·size above center, so it sits raised to the right of the value. At size
                    // 72 it starts at x = 54 with baseline 32.4 and an 11.52 px font.
                    canvas.DrawText(suffix, centerX + size * 0.25f, centerY - size * 0.05f, suffixPaint);
                }
            }
            
            // Units
            if (!string.IsNullOrEmpty(units))
            {
                using (var unitsPaint = new SKPaint
                {
                    Color = SKColor.Parse("#999999"),
                    TextSize = size * 0.11f,
                    IsAntialias = true,
                    TextAlign = SKTextAlign.Center,
                    Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyleWeight.Normal, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright)
                })
                {
                    // Units are centered with their baseline 0.12·size above the bottom margin:
                    // 59.36 at size 72 and margin 4, in a grey 7.92 px font.
                    canvas.DrawText(units, centerX, size - margin - size * 0.12f, unitsPaint);
                }
            }
            
            // Subtle scanlines for display effect
            using (var scanlinePaint = new SKPaint
            {
                IsAntialias = false,
                Color = SKColor.Parse("#ffffff").WithAlpha(3),
                StrokeWidth = 1
            })
            {
                // Scanlines are drawn after all the text, so the alpha 3 white lines pass over the
                // label and value too. The spacing matches DrawGenericDisplay: every 4 px from
                // margin + 2 while y stays below size - margin.
                for (float y = margin + 2; y < size - margin; y += 4)
                {
                    canvas.DrawLine(margin + 2, y, size - margin - 2, y, scanlinePaint);
                }
            }
            
            // Corner accent
            using (var cornerPaint = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                Color = SKColor.Parse(displayColor).WithAlpha(80),
                StrokeWidth = 1.5f
            })
            {
                // The accent arms use a fixed 8 px constant rather than a fraction of size. Each
                // arm starts 2 px inside the margin and ends at margin + cornerLen, so its visible
                // length is 6 px. The right and bottom arms mirror this, running from size -
                // margin - cornerLen to size - margin - 2.
                const float cornerLen = 8f;
                
                // Top left
                canvas.DrawLine(margin + 2, margin + 2, margin + cornerLen, margin + 2, cornerPaint);
                canvas.DrawLine(margin + 2, margin + 2, margin + 2, margin + cornerLen, cornerPaint);
                
                // Top right
                canvas.DrawLine(size - margin - cornerLen, margin + 2, size - margin - 2, margin + 2, cornerPaint);
                canvas.DrawLine(size - margin - 2, margin + 2, size - margin - 2, margin + cornerLen, cornerPaint);
                
                // Bottom left
                canvas.DrawLine(margin + 2, size - margin - cornerLen, margin + 2, size - margin - 2, cornerPaint);
                canvas.DrawLine(margin + 2, size - margin - 2, margin + cornerLen, size - margin - 2, cornerPaint);
                
                // Bottom right
                canvas.DrawLine(size - margin - 2, size - margin - cornerLen, size - margin - 2, size - margin - 2, cornerPaint);
                // The bottom-right pair closes the four corners; all eight lines share the same
                // 1.5 px stroke of displayColor at alpha 80.
                canvas.DrawLine(size - margin - cornerLen, size - margin - 2, size - margin - 2, size - margin - 2, cornerPaint);
            }
        }
        
        #endregion
    }
}
