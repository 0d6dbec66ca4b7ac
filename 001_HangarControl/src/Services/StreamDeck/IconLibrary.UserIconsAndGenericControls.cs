/*
 * Registers icon definitions in the shared `_icons` dictionary and draws icons onto SkiaSharp
 * canvases for StreamDeck keys. Small helpers add fixed-shape entries for multi-position, magneto
 * and combat switches, and a disk scan turns image files under `UserIconsFolder` into `user_*`
 * entries. For each user icon the scan also records the file path in `_userIconPaths` and may
 * record an older-style id in `_userIconIdAliases`. A PNG embedded in the assembly is kept as
 * bytes in `_brandIconPngBytes`. User and brand images are decoded again on each render and fitted
 * to the key, while push buttons, rockers and toggles are drawn from primitives. `ReloadUserIcons`
 * clears the user entries, their aliases and their `user_` render-cache entries under `_iconsLock`
 * and `_cacheLock`, then scans the folder again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;
using SkiaSharp;

namespace HangarControl.Services.StreamDeck
{
    /// <summary>
    /// Library of icons for StreamDeck key labeling.
    /// Provides a catalog of aviation switches and controls.
    /// </summary>
    public partial class IconLibrary
    {
        /// <summary>
        /// Registers a multi-position icon (OFF + N numbered positions).
        /// </summary>
        private void RegisterMultiPosIcon(string id, string name, int positionCount)
        {
            // Assigning through the indexer replaces any earlier definition with the same id
            // instead of throwing. The position count is stored exactly as passed, with no range
            // check.
            _icons[id] = new IconDefinition
            {
                Id = id,
                Name = name,
                Category = IconCategory.Generic,
                CategoryName = "Multi-Position Switches",
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                PositionCount = positionCount,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
        }

        /// <summary>
        /// Registers a magneto switch icon (OFF, R, L, BOTH, START).
        /// </summary>
        private void RegisterMagnetoIcon(string id, string name)
        {
            // `PositionCount` is fixed at 5, one for each position named in the summary. Unlike
            // the other helpers, this one files the icon under the Electrical category.
            _icons[id] = new IconDefinition
            {
                Id = id,
                Name = name,
                Category = IconCategory.Electrical,
                CategoryName = "Magnetos & Ignition",
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                PositionCount = 5,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
        }

        /// <summary>
        /// Registers a combat switch icon.
        /// </summary>
        private void RegisterCombatIcon(string id, string name)
        {
            // Unlike the two helpers above, this one sets no `PositionCount`, so the definition
            // keeps that property's default value.
            _icons[id] = new IconDefinition
            {
                Id = id,
                Name = name,
                Category = IconCategory.Generic,
                CategoryName = "Combat Switches",
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
        }
        #region User Icons (Custom)

        /// <summary>
        /// Loads user icons from the UserIcons folder and subfolders.
        /// Subfolders create categories, and their names are maintained.
        /// </summary>
        private void LoadUserIcons()
        {
            // One try block covers the whole scan. An exception, for example when a subfolder
            // can't be listed, stops the rest of the scan, but icons registered before it stay in
            // `_icons`. The failure is only traced.
            try
            {
                // A missing folder is created and the method returns with nothing registered,
                // because a folder that was just created holds no files. The next reload scans it.
                if (!Directory.Exists(UserIconsFolder))
                {
                    Directory.CreateDirectory(UserIconsFolder);
                    return;
                }

                // 1. Load icons directly in the UserIcons folder (root category)
                var rootFiles = Directory.GetFiles(UserIconsFolder, "*.*")
                    .Where(f => IsImageFile(f) && HasImageSignature(f));

                // The filter is lazy, so the extension test and the signature read run per file as
                // the loop pulls them. The `&&` makes sure only files with an image extension are
                // opened. This search covers only the top level, so subfolder files are not picked
                // up twice. Root files are registered before any subfolder, which gives them the
                // plain ids; same-named files found later get suffixes.
                foreach (var file in rootFiles)
                {
                    // Files placed directly in the root folder all go under the fixed category
                    // "User Icons".
                    RegisterUserIcon(file, "User Icons");
                }

                // 2. Load icons from subfolders (each subfolder is a category)
                var subfolders = Directory.GetDirectories(UserIconsFolder);
                foreach (var subfolder in subfolders)
                {
                    // On a directory path, `GetFileName` returns the last segment, which is the
                    // subfolder's own name.
                    var folderName = Path.GetFileName(subfolder);
                    // Format folder name for display
                    var categoryName = FormatCategoryName(folderName);

                    // Nested folders below a subfolder do not form categories of their own. For
                    // example, `UserIcons/boeing_747/overhead/apu.png` is filed under "Boeing
                    // 747".
                    var subfolderFiles = Directory.GetFiles(subfolder, "*.*", SearchOption.AllDirectories)
                        .Where(f => IsImageFile(f) && HasImageSignature(f));

                    foreach (var file in subfolderFiles)
                    {
                        RegisterUserIcon(file, categoryName);
                    }
                }
            }
            catch (Exception ex)
            {
                // The message text is appended only when tracing is enabled for this handle, so
                // formatting costs nothing otherwise. `HcLog.Trace` receives the handle in both
                // cases.
                var msgHandle = new TraceMessage(41, 1, "IconLibrary", out var msgEnabled);
                if (msgEnabled) { msgHandle.AppendLiteral("[IconLibrary] Failed to load user icons: "); msgHandle.AppendFormatted(ex.Message); }
                HcLog.Trace("IconLibrary", ref msgHandle);
            }
        }

        /// <summary>
        /// Registers a user icon in the library.
        /// </summary>
        private void RegisterUserIcon(string filePath, string categoryName)
        {
            try
            {
                // The extension is dropped before the id is built, so `gear.png` and `gear.jpg`
                // derive the same base id. Example: "My Switch-2.png" becomes "my_switch_2", then
                // "user_my_switch_2".
                var fileName = Path.GetFileNameWithoutExtension(filePath);
                var iconId = "user_" + SanitizeIconIdForPlugin(fileName);

                // Handle duplicate IDs by adding suffix.
                var baseId = iconId;
                var counter = 2;
                // The loop checks every id in `_icons`, not only user ones. Example: a root
                // `gear.png` takes "user_gear", a subfolder `gear.png` becomes "user_gear_2" and a
                // third becomes "user_gear_3".
                while (_icons.ContainsKey(iconId))
                {
                    iconId = $"{baseId}_{counter}";
                    counter++;
                }

                // Back-compat: preserve the old sanitiser's id so already-installed
                // plugin buttons still resolve.
                var legacyIconId = "user_" + SanitizeIconId(fileName);
                // An alias is added only when the legacy id differs from the final id, is not
                // itself a live icon id, and is not already aliased, so the first file wins.
                // Example: "A&B.png" becomes "user_a_b", while the legacy sanitiser drops '&' and
                // gives "user_ab", so "user_ab" maps to "user_a_b".
                if (!string.Equals(legacyIconId, iconId, StringComparison.Ordinal)
                    && !_icons.ContainsKey(legacyIconId)
                    && !_userIconIdAliases.ContainsKey(legacyIconId))
                {
                    _userIconIdAliases[legacyIconId] = iconId;
                }

                // Format display name
                var displayName = FormatIconName(fileName);

                // `ReloadUserIcons` relies on the `UserIcons` category set here to find the
                // entries it removes. User icons never show a state indicator.
                _icons[iconId] = new IconDefinition
                {
                    Id = iconId,
                    Name = displayName,
                    Category = IconCategory.UserIcons,
                    CategoryName = categoryName,
                    Shape = IconShape.Square,
                    SupportsStateIndicator = false
                };

                // The path is keyed by the final, possibly suffixed, id, which lets a render map
                // the id back to its file.
                _userIconPaths[iconId] = filePath;
            }
            catch (Exception ex)
            {
                // A failure here is traced and swallowed, so the caller's loop moves on to the
                // next file.
                var msgHandle = new TraceMessage(47, 2, "IconLibrary", out var msgEnabled);
                if (msgEnabled) { msgHandle.AppendLiteral("[IconLibrary] Failed to register user icon '"); msgHandle.AppendFormatted(filePath); msgHandle.AppendLiteral("': "); msgHandle.AppendFormatted(ex.Message); }
                HcLog.Trace("IconLibrary", ref msgHandle);
            }
        }

        /// <summary>
        /// Reloads user icons from disk.
        /// Evicts every `user_*` render cache entry.
        /// </summary>
        public void ReloadUserIcons()
        {
            // Holding `_iconsLock` for both the removal and the reload means no other holder of
            // that lock sees a half-emptied set. `_cacheLock` is taken inside it, so the locks are
            // acquired in the order icons first, then cache.
            lock (_iconsLock)
            {
                // Remove existing user icons
                var userIconIds = _icons
                    .Where(kvp => kvp.Value.Category == IconCategory.UserIcons)
                    .Select(kvp => kvp.Key)
                    .ToList();

                foreach (var id in userIconIds)
                {
                    _icons.Remove(id);
                }

                // Paths and aliases are cleared entirely because `LoadUserIcons` rebuilds both. A
                // leftover alias would point to a removed id.
                _userIconPaths.Clear();
                _userIconIdAliases.Clear();
                lock (_cacheLock)
                {
                    // Cached renders with keys starting "user_" are evicted so images changed on
                    // disk get drawn again. The keys are snapshotted with `ToList` for the same
                    // reason as above.
                    foreach (var key in _renderCache.Keys.Where(k => k.StartsWith("user_")).ToList())
                    {
                        _renderCache.Remove(key);
                    }
                }

                // Reload
                LoadUserIcons();
            }
        }

        /// <summary>
        /// Renders a user icon by resizing the loaded image.
        /// </summary>
        private void RenderUserIcon(SKCanvas canvas, string filePath, int size, IconRenderOptions options)
        {
            try
            {
                // The file is opened and decoded on every call; nothing is cached here. `Decode`
                // returns null for data it can't read, and then the canvas is left untouched.
                using var stream = File.OpenRead(filePath);
                using var bitmap = SKBitmap.Decode(stream);

                if (bitmap == null) return;

                // Calculate scaling to fit within size while maintaining aspect ratio
                var scaleX = (float)size / bitmap.Width;
                var scaleY = (float)size / bitmap.Height;
                // Taking the smaller scale makes the whole image fit. Example: a 144×72 image on a
                // key of size 72 gives scaleX 0.5 and scaleY 1, so scale is 0.5 and the image
                // draws at 72×36.
                var scale = Math.Min(scaleX, scaleY);

                var scaledWidth = bitmap.Width * scale;
                var scaledHeight = bitmap.Height * scale;

                // Center the image
                var x = (size - scaledWidth) / 2;
                // Continuing the example, x = (72 − 72)/2 = 0 and y = (72 − 36)/2 = 18, so the
                // image is centred with equal bands above and below.
                var y = (size - scaledHeight) / 2;

                var destRect = new SKRect(x, y, x + scaledWidth, y + scaledHeight);

                // High filter quality smooths images that are scaled down to key size.
                using var paint = new SKPaint
                {
                    IsAntialias = true,
                    FilterQuality = SKFilterQuality.High
                };

                canvas.DrawBitmap(bitmap, destRect, paint);
            }
            catch (Exception ex)
            {
                // I/O and decode exceptions are traced, and the canvas keeps whatever was drawn
                // before the failure.
                var msgHandle = new TraceMessage(45, 2, "IconLibrary", out var msgEnabled);
                if (msgEnabled) { msgHandle.AppendLiteral("[IconLibrary] Failed to render user icon '"); msgHandle.AppendFormatted(filePath); msgHandle.AppendLiteral("': "); msgHandle.AppendFormatted(ex.Message); }
                HcLog.Trace("IconLibrary", ref msgHandle);
            }
        }

        #endregion

        #region Brand Icons (HangarControl)

        /// <summary>
        /// The logo is registered only when its resource is found. The bytes are kept in memory
        /// under the same id and decoded again on each render. No `CategoryName` is set, unlike the
        /// helpers above.
        /// </summary>
        private void LoadBrandIcons()
        {
            try
            {
                // HangarControl app logo.
                var logoBytes = LoadEmbeddedPng("hc_logo.png");
                if (logoBytes != null)
                {
                    _icons["hc_logo"] = new IconDefinition
                    {
                        Id = "hc_logo",
                        Name = "HangarControl",
                        Category = IconCategory.Generic,
                        Shape = IconShape.Square,
                        SupportsStateIndicator = false
                    };
                    _brandIconPngBytes["hc_logo"] = logoBytes;
                }
            }
            catch (Exception ex)
            {
                var msgHandle = new TraceMessage(42, 1, "IconLibrary", out var msgEnabled);
                if (msgEnabled) { msgHandle.AppendLiteral("[IconLibrary] Failed to load brand icons: "); msgHandle.AppendFormatted(ex.Message); }
                HcLog.Trace("IconLibrary", ref msgHandle);
            }
        }

        /// <summary>
        /// Reads a PNG embedded in the HangarControl assembly. Matches the
        /// fully-qualified resource name by suffix so the path prefix doesn't
        /// need to be hardcoded here.
        /// </summary>
        private static byte[]? LoadEmbeddedPng(string fileName)
        {
            try
            {
                // The executing assembly is the one that contains this code, so the resource must
                // be embedded in it.
                var assembly = Assembly.GetExecutingAssembly();
                // Any resource name ending with the given text qualifies, ignoring case, and the
                // first such name in the returned list is used.
                var resourceName = assembly.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith(fileName, StringComparison.OrdinalIgnoreCase));
                if (resourceName == null) return null;

                using var stream = assembly.GetManifestResourceStream(resourceName);
                if (stream == null) return null;
                using var ms = new MemoryStream();
                stream.CopyTo(ms);
                return ms.ToArray();
            }
            catch
            {
                // Any exception yields null, which the caller treats the same as a missing
                // resource.
                return null;
            }
        }

        private void RenderBrandIcon(SKCanvas canvas, byte[] pngBytes, int size)
        {
            try
            {
                // The bytes are decoded on every call. A null result means they could not be read,
                // and nothing is drawn.
                using var bitmap = SKBitmap.Decode(pngBytes);
                if (bitmap == null) return;

                // Contain-fit: preserve aspect ratio, center on the key.
                var scale = Math.Min((float)size / bitmap.Width, (float)size / bitmap.Height);
                var scaledW = bitmap.Width * scale;
                var scaledH = bitmap.Height * scale;
                var x = (size - scaledW) / 2f;
                var y = (size - scaledH) / 2f;
                var destRect = new SKRect(x, y, x + scaledW, y + scaledH);

                using var paint = new SKPaint
                {
                    IsAntialias = true,
                    FilterQuality = SKFilterQuality.High
                };
                canvas.DrawBitmap(bitmap, destRect, paint);
            }
            catch (Exception ex)
            {
                var msgHandle = new TraceMessage(43, 1, "IconLibrary", out var msgEnabled);
                if (msgEnabled) { msgHandle.AppendLiteral("[IconLibrary] Failed to render brand icon: "); msgHandle.AppendFormatted(ex.Message); }
                HcLog.Trace("IconLibrary", ref msgHandle);
            }
        }

        #endregion
        #region Helper Methods

        private static bool IsImageFile(string path)
        {
            // Lower-casing makes the test ignore case, so "PHOTO.JPEG" passes. A file with no
            // extension yields an empty string and is rejected, as are formats other than these
            // four.
            var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
            return ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".bmp";
        }

        /// <summary>
        /// Verifies that a file starts with the expected magic bytes for its
        /// claimed image format. Used to skip truncated / zero-byte / wrong-
        /// format files before we try to decode them.
        /// </summary>
        private static bool HasImageSignature(string path)
        {
            try
            {
                // `FileShare.ReadWrite` lets the probe open files that another process still has
                // open for writing.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var header = new byte[4];
                // A read that returns fewer than three bytes rejects the file, so zero-byte and
                // very short files are skipped before any decode.
                if (fs.Read(header, 0, 4) < 3) return false;

                // PNG: 89 50 4E 47
                if (header[0] == 0x89 && header[1] == 0x50 && header[2] == 0x4E && header[3] == 0x47) return true;
                // JPEG: FF D8 FF
                if (header[0] == 0xFF && header[1] == 0xD8 && header[2] == 0xFF) return true;
                // BMP: 42 4D ("BM")
                if (header[0] == 0x42 && header[1] == 0x4D) return true;

                // The signature is not tied to the extension, so a `.png` file holding JPEG bytes
                // passes both checks.
                return false;
            }
            catch
            {
                // Files that can't be opened or read are treated as non-images rather than
                // stopping the scan.
                return false;
            }
        }

        private static string SanitizeIconId(string name)
        {
            // Spaces, hyphens and dots become underscores, and every other character that isn't a
            // letter or digit is dropped. `char.IsLetterOrDigit` accepts non-ASCII letters, so
            // "Café" stays "café". In this code the result is used only to compute the legacy
            // alias.
            return new string(name.ToLowerInvariant()
                .Replace(' ', '_')
                .Replace('-', '_')
                .Replace('.', '_')
                .Where(c => char.IsLetterOrDigit(c) || c == '_')
                .ToArray());
        }

        /// <summary>
        /// ASCII-only sanitiser for the user_ IconId: every character outside
        /// [a-z0-9_] after lower-casing becomes an underscore, so the id stays
        /// resolvable on the plugin side.
        /// </summary>
        private static string SanitizeIconIdForPlugin(string name)
        {
            // One output character is written per input character, so the length is kept. Example:
            // "Café" becomes "caf_", and "A&B" becomes "a_b".
            var lower = name.ToLowerInvariant();
            var sb = new System.Text.StringBuilder(lower.Length);
            foreach (var c in lower)
            {
                // Spaces, hyphens, dots and any non-ASCII letter all fall outside the kept set and
                // turn into underscores.
                var keep = (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_';
                sb.Append(keep ? c : '_');
            }
            return sb.ToString();
        }

        private static string FormatIconName(string fileName)
        {
            // Convert "my_awesome_switch" to "My Awesome Switch"
            var name = fileName.Replace('-', ' ').Replace('_', ' ');
            // Lower-casing first matters because `ToTitleCase` leaves all-uppercase words as they
            // are. Example: "APU-GEN" becomes "apu gen", then "Apu Gen". Because the current
            // culture is used, results can vary with system settings.
            return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(name.ToLowerInvariant());
        }

        /// <summary>
        /// Format category name from folder name
        /// Example: "my_panel_747" → "My Panel 747"
        /// </summary>
        private static string FormatCategoryName(string folderName)
        {
            // Convert underscores/hyphens to spaces and apply title case
            var name = folderName.Replace('-', ' ').Replace('_', ' ');
            // Folder names go through the same steps as icon names. Example: "BOEING_747" becomes
            // "boeing 747", then "Boeing 747".
            return CultureInfo.CurrentCulture.TextInfo
                .ToTitleCase(name.ToLowerInvariant());
        }

        #endregion
        #region Generic Controls Drawing Methods

        private void DrawGenericPushButton(SKCanvas canvas, float size, float margin, IconRenderOptions options, string color)
        {
            // The button fills the key, inset by the margin on every side.
            var buttonRect = new SKRect(margin, margin, size - margin, size - margin);

            // Button body
            if (options.ShowStateIndicator)
            {
                // Active state - illuminated
                using var glowPaint = new SKPaint
                {
                    IsAntialias = true,
                    Color = SKColor.Parse(color),
                    MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 8)
                };
                // The blurred glow is drawn first, so its soft edge spreads past the rectangle.
                // The body is then drawn over it at alpha 220 of 255. Reversing the order would
                // blur over the solid body.
                canvas.DrawRoundRect(buttonRect, 8, 8, glowPaint);

                using var bodyPaint = new SKPaint
                {
                    IsAntialias = true,
                    Color = SKColor.Parse(color).WithAlpha(220)
                };
                canvas.DrawRoundRect(buttonRect, 8, 8, bodyPaint);
            }
            else
            {
                // Inactive state - dark
                using var bodyPaint = new SKPaint
                {
                    IsAntialias = true,
                    Shader = SKShader.CreateLinearGradient(
                        new SKPoint(margin, margin),
                        new SKPoint(size - margin, size - margin),
                        new[] { SKColor.Parse("#2a2a2a"), SKColor.Parse("#1a1a1a") },
                        SKShaderTileMode.Clamp)
                };
                // The inactive state draws no glow and ignores `color`; a diagonal gradient runs
                // from lighter top-left to darker bottom-right.
                canvas.DrawRoundRect(buttonRect, 8, 8, bodyPaint);
            }

            // Border
            using var borderPaint = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                Color = SKColor.Parse("#404040"),
                StrokeWidth = 2
            };
            // The border is stroked last on both paths, so it stays on top of the glow and the
            // body.
            canvas.DrawRoundRect(buttonRect, 8, 8, borderPaint);
        }

        /// <summary>
        /// Both helpers return the option text trimmed, or "ON"/"OFF" when it is null, empty or
        /// whitespace. Example: "  MAX " becomes "MAX".
        /// </summary>
        private static string OnTxt(IconRenderOptions o)
            => string.IsNullOrWhiteSpace(o.OnText) ? "ON" : o.OnText.Trim();
        private static string OffTxt(IconRenderOptions o)
            => string.IsNullOrWhiteSpace(o.OffText) ? "OFF" : o.OffText.Trim();

        /// <summary>
        /// Draws text on a canvas, shrinking the font size via re-measure to
        /// fit inside <paramref name="maxWidth"/> when it would otherwise
        /// overflow. Caller owns the paint and keeps its original TextSize;
        /// we restore it afterwards so the same paint can be reused.
        /// </summary>
        private static void DrawFitText(SKCanvas canvas, string text, float maxWidth, float x, float y, SKPaint paint)
        {
            // The caller's text size is saved so it can be restored after drawing.
            var originalSize = paint.TextSize;
            var width = paint.MeasureText(text);
            // The size shrinks in proportion to the overflow. Example: TextSize 20, measured width
            // 100 and maxWidth 80 give 16. The `width > 0` guard prevents division by zero on
            // empty text. Text that already fits keeps its size and is never enlarged.
            if (width > maxWidth && width > 0)
            {
                paint.TextSize = originalSize * (maxWidth / width);
            }
            canvas.DrawText(text, x, y, paint);
            // Restoring the size leaves the caller's paint as it was, so it can be reused for the
            // next label.
            paint.TextSize = originalSize;
        }

        private void DrawGenericVerticalRocker(SKCanvas canvas, float size, float margin, IconRenderOptions options, string color)
        {
            // One centre point splits the key into the top ON half and the bottom OFF half.
            var centerX = size / 2;
            var centerY = size / 2;

            // Switch housing (dark background)
            var housingRect = new SKRect(margin, margin, size - margin, size - margin);

            using (var housingPaint = new SKPaint
            {
                IsAntialias = true,
                Shader = SKShader.CreateLinearGradient(
                    new SKPoint(margin, margin),
                    new SKPoint(size - margin, size - margin),
                    new[] { SKColor.Parse("#1a1a1a"), SKColor.Parse("#0d0d0d") },
                    SKShaderTileMode.Clamp)
            })
            {
                // The housing uses a dark diagonal gradient behind both halves.
                canvas.DrawRoundRect(housingRect, 6, 6, housingPaint);
            }

            // Toggle line (thin line through center)
            using (var linePaint = new SKPaint
            {
                IsAntialias = true,
                Color = SKColor.Parse("#000000"),
                StrokeWidth = 2
            })
            {
                // The divider runs horizontally through the centre and stops 5 pixels short of
                // each housing edge.
                canvas.DrawLine(margin + 5, centerY, size - margin - 5, centerY, linePaint);
            }

            // Whichever state is drawn, both labels appear; the lit half's label is bold and the
            // other is dim `#333333`.
            if (options.ShowStateIndicator)
            {
                // Top half illuminated
                var topRect = new SKRect(margin + 3, margin + 3, size - margin - 3, centerY - 2);

                using (var glowPaint = new SKPaint
                {
                    IsAntialias = true,
                    Color = SKColor.Parse(color),
                    MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 6)
                })
                {
                    // The same layering as the push button applies: a blurred glow (blur 6) goes
                    // under a body at alpha 200. Example: size 72 with margin 4 gives the lit
                    // rectangle (7, 7, 65, 34), inset 3 from the housing and stopping 2 above the
                    // centre.
                    canvas.DrawRoundRect(topRect, 4, 4, glowPaint);
                }

                using (var bodyPaint = new SKPaint
                {
                    IsAntialias = true,
                    Color = SKColor.Parse(color).WithAlpha(200)
                })
                {
                    canvas.DrawRoundRect(topRect, 4, 4, bodyPaint);
                }

                // Top half label
                using (var textPaint = new SKPaint
                {
                    Color = SKColor.Parse("#000000"),
                    TextSize = size * 0.16f,
                    IsAntialias = true,
                    TextAlign = SKTextAlign.Center,
                    Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyleWeight.Bold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright),
                    FakeBoldText = true
                })
                {
                    // The y value is the midpoint of the top half plus 6, because `DrawText`
                    // places the baseline at y. Example: size 72 with margin 4 gives (4 + 36)/2 +
                    // 6 = 26 and a text size of 11.52.
                    canvas.DrawText("ON", centerX, (margin + centerY) / 2 + 6, textPaint);
                }

                // Bottom half label unchanged
                using (var offPaint = new SKPaint
                {
                    Color = SKColor.Parse("#333333"),
                    TextSize = size * 0.16f,
                    IsAntialias = true,
                    TextAlign = SKTextAlign.Center,
                    Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyleWeight.Bold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright)
                })
                {
                    // The OFF baseline sits at the middle of the bottom half plus 6; for size 72
                    // with margin 4 that is (36 + 68)/2 + 6 = 58.
                    canvas.DrawText("OFF", centerX, (centerY + size - margin) / 2 + 6, offPaint);
                }
            }
            else
            {
                // Bottom half illuminated (inactive state)
                var bottomRect = new SKRect(margin + 3, centerY + 2, size - margin - 3, size - margin - 3);

                // In the inactive state the bottom half is filled flat dark grey with no glow, and
                // `color` is not used.
                using (var bodyPaint = new SKPaint
                {
                    IsAntialias = true,
                    Color = SKColor.Parse("#2a2a2a")
                })
                {
                    canvas.DrawRoundRect(bottomRect, 4, 4, bodyPaint);
                }

                // Bottom half label
                using (var textPaint = new SKPaint
                {
                    Color = SKColor.Parse("#999999"),
                    TextSize = size * 0.16f,
                    IsAntialias = true,
                    TextAlign = SKTextAlign.Center,
                    Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyleWeight.Bold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright),
                    FakeBoldText = true
                })
                {
                    // OFF is drawn bold in a lighter grey to mark it as the current position,
                    // while ON below it stays dim.
                    canvas.DrawText("OFF", centerX, (centerY + size - margin) / 2 + 6, textPaint);
                }

                using (var onPaint = new SKPaint
                {
                    Color = SKColor.Parse("#333333"),
                    TextSize = size * 0.16f,
                    IsAntialias = true,
                    TextAlign = SKTextAlign.Center,
                    Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyleWeight.Bold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright)
                })
                {
                    canvas.DrawText("ON", centerX, (margin + centerY) / 2 + 6, onPaint);
                }
            }

            // Border
            using var borderPaint = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                Color = SKColor.Parse("#404040"),
                StrokeWidth = 2
            };
            // The border is stroked last so it sits over both halves and the divider.
            canvas.DrawRoundRect(housingRect, 6, 6, borderPaint);
        }

        /// <summary>
        /// The horizontal rocker is the vertical rocker turned on its side: ON sits in the left
        /// half and OFF in the right, split by a vertical divider.
        /// </summary>
        private void DrawGenericHorizontalRocker(SKCanvas canvas, float size, float margin, IconRenderOptions options, string color)
        {
            var centerX = size / 2;
            var centerY = size / 2;

            // Switch housing
            var housingRect = new SKRect(margin, margin, size - margin, size - margin);

            using (var housingPaint = new SKPaint
            {
                IsAntialias = true,
                Shader = SKShader.CreateLinearGradient(
                    new SKPoint(margin, margin),
                    new SKPoint(size - margin, size - margin),
                    new[] { SKColor.Parse("#1a1a1a"), SKColor.Parse("#0d0d0d") },
                    SKShaderTileMode.Clamp)
            })
            {
                canvas.DrawRoundRect(housingRect, 6, 6, housingPaint);
            }

            // Toggle line
            using (var linePaint = new SKPaint
            {
                IsAntialias = true,
                Color = SKColor.Parse("#000000"),
                StrokeWidth = 2
            })
            {
                // The divider is vertical here and stops 5 pixels short of the top and bottom
                // edges of the housing.
                canvas.DrawLine(centerX, margin + 5, centerX, size - margin - 5, linePaint);
            }

            if (options.ShowStateIndicator)
            {
                // Left half illuminated (ON on left, OFF on right)
                var leftRect = new SKRect(margin + 3, margin + 3, centerX - 2, size - margin - 3);

                // Example: size 72 with margin 4 gives the lit left rectangle (7, 7, 34, 65),
                // which stops 2 left of the centre line.
                using (var glowPaint = new SKPaint
                {
                    IsAntialias = true,
                    Color = SKColor.Parse(color),
                    MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 6)
                })
                {
                    canvas.DrawRoundRect(leftRect, 4, 4, glowPaint);
                }

                using (var bodyPaint = new SKPaint
                {
                    IsAntialias = true,
                    Color = SKColor.Parse(color).WithAlpha(200)
                })
                {
                    canvas.DrawRoundRect(leftRect, 4, 4, bodyPaint);
                }

                // Left half label
                using (var textPaint = new SKPaint
                {
                    Color = SKColor.Parse("#000000"),
                    TextSize = size * 0.16f,
                    IsAntialias = true,
                    TextAlign = SKTextAlign.Center,
                    Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyleWeight.Bold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright),
                    FakeBoldText = true
                })
                {
                    // The label is centred at the middle of the left half. For size 72 with margin
                    // 4, x = 20 and the baseline is at centerY + 6 = 42.
                    canvas.DrawText("ON", (margin + centerX) / 2, centerY + 6, textPaint);
                }

                // Right half label
                using (var offPaint = new SKPaint
                {
                    Color = SKColor.Parse("#333333"),
                    TextSize = size * 0.16f,
                    IsAntialias = true,
                    TextAlign = SKTextAlign.Center,
                    Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyleWeight.Bold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright)
                })
                {
                    // The OFF label is centred at the middle of the right half, (36 + 68)/2 = 52
                    // for size 72 with margin 4, on the same baseline as ON.
                    canvas.DrawText("OFF", (centerX + size - margin) / 2, centerY + 6, offPaint);
                }
            }
            else
            {
                // Right half illuminated (inactive state)
                var rightRect = new SKRect(centerX + 2, margin + 3, size - margin - 3, size - margin - 3);

                // In the inactive state the right half is filled flat dark grey with no glow,
                // matching the vertical rocker's inactive half.
                using (var bodyPaint = new SKPaint
                {
                    IsAntialias = true,
                    Color = SKColor.Parse("#2a2a2a")
                })
                {
                    canvas.DrawRoundRect(rightRect, 4, 4, bodyPaint);
                }

                // Right half label (Inactive state)
                using (var textPaint = new SKPaint
                {
                    Color = SKColor.Parse("#999999"),
                    TextSize = size * 0.16f,
                    IsAntialias = true,
                    TextAlign = SKTextAlign.Center,
                    Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyleWeight.Bold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright),
                    FakeBoldText = true
                })
                {
                    canvas.DrawText("OFF", (centerX + size - margin) / 2, centerY + 6, textPaint);
                }

                // Left half label (Active state)
                using var onPaint = new SKPaint
                {
                    Color = SKColor.Parse("#333333"),
                    TextSize = size * 0.16f,
                    IsAntialias = true,
                    TextAlign = SKTextAlign.Center,
                    Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyleWeight.Bold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright)
                };
                {
                    // ON is drawn dim on the unlit left half, at the same position as in the
                    // active state.
                    canvas.DrawText("ON", (margin + centerX) / 2, centerY + 6, onPaint);
                }
            }

            // Border
            using var borderPaint = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                Color = SKColor.Parse("#404040"),
                StrokeWidth = 2
            };
            canvas.DrawRoundRect(housingRect, 6, 6, borderPaint);
        }

        private void DrawGenericToggle(SKCanvas canvas, float size, float margin, IconRenderOptions options, string color)
        {
            // The bar size, ball radius and offsets are fixed pixel values that don't scale with
            // `size`; only their position follows the centre of the key.
            var centerX = size / 2;
            var centerY = size / 2;

            // Draw housing
            using (var housingPaint = new SKPaint
            {
                IsAntialias = true,
                Color = SKColor.Parse("#1a1a1a")
            })
            {
                canvas.DrawRoundRect(new SKRect(margin, margin, size - margin, size - margin), 4, 4, housingPaint);
            }

            // Draw toggle bar (simple rectangle)
            using (var barPaint = new SKPaint
            {
                IsAntialias = true,
                Color = SKColor.Parse("#2a2a2a")
            })
            {
                // The bar spans 24 pixels across the centre and runs from 5 above centerY to 25
                // below it.
                canvas.DrawRect(centerX - 12, centerY - 5, 24, 30, barPaint);
            }

            // Draw ball (moves up/down based on state)
            var ballY = options.ShowStateIndicator ? centerY - 15 : centerY + 15;
            // The ball sits 15 pixels above the centre when the indicator is shown and 15 below
            // otherwise; it is filled with `color` in both states.
            using (var ballPaint = new SKPaint
            {
                IsAntialias = true,
                Color = SKColor.Parse(color)
            })
            {
                canvas.DrawCircle(centerX, ballY, 8, ballPaint);
                // The stem joins the ball to the bar. Example: at size 72 in the active state,
                // ballY = 21 and the height is 36 − 21 + 5 = 20, so the stem spans y 21 to 41 and
                // overlaps the bar top at 31.
                canvas.DrawRect(centerX - 3, ballY, 6, centerY - ballY + 5, ballPaint);
            }

            // Border
            using var borderPaint = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                Color = SKColor.Parse("#404040"),
                StrokeWidth = 2
            };
            // The border is stroked last, with the same corner radius as the housing, so it
            // outlines the whole toggle.
            canvas.DrawRoundRect(new SKRect(margin, margin, size - margin, size - margin), 4, 4, borderPaint);
        }

        #endregion
    }
}
