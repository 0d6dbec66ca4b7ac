using System;
using System.Windows;
using System.Windows.Media;
using ModernWpf;

namespace HangarControl.Helpers
{
    /// <summary>
    /// Runtime brush factory that mirrors the legacy "gray" idiom
    /// (a gray value sets R=G=B) onto the active theme palette, so the
    /// hardcoded gray colors across the app follow the light/dark
    /// toggle instead of staying dark-only.
    ///
    /// Dark mode behavior is IDENTICAL to the raw colour.
    /// In light mode the roles map as follows:
    ///   Fg: foreground/text grays -> a dark text ramp
    ///   Bg: background fills      -> a light surface ramp
    ///   Line: subtle borders/rules
    ///   Ov: solid overlay scrims
    /// Saturated colours pass through unchanged, apart from a small whitelist.
    /// </summary>
    public static class ThemePalette
    {
        /// <summary>
        /// Brushes take the theme current when they are built; an existing brush does not follow a
        /// later theme change.
        /// </summary>
        public static bool IsLight => App.CurrentTheme == ApplicationTheme.Light;

        internal static void OnThemeChanged(ApplicationTheme theme)
        {
        }

        /// <summary>Generic role factory: gray m maps to a neutral palette entry.</summary>
        public static SolidColorBrush Fg(byte r, byte g, byte b) => Get('F', 255, r, g, b);
        public static SolidColorBrush Bg(byte r, byte g, byte b) => Get('B', 255, r, g, b);
        public static SolidColorBrush Line(byte r, byte g, byte b) => Get('L', 255, r, g, b);
        /// <summary>
        /// Only Ov keeps the caller's alpha; the other roles always produce opaque colours.
        /// </summary>
        public static SolidColorBrush Ov(byte a, byte r, byte g, byte b) => Get('O', a, r, g, b);

        public static SolidColorBrush Fg(byte gray) => Fg(gray, gray, gray);
        public static SolidColorBrush Bg(byte gray) => Bg(gray, gray, gray);
        public static SolidColorBrush Line(byte gray) => Line(gray, gray, gray);

        public static Color FgColor(byte r, byte g, byte b) => Map('F', Color.FromArgb(255, r, g, b));
        public static Color BgColor(byte r, byte g, byte b) => Map('B', Color.FromArgb(255, r, g, b));
        public static Color LineColor(byte r, byte g, byte b) => Map('L', Color.FromArgb(255, r, g, b));
        public static Color OvColor(byte a, byte r, byte g, byte b) => Map('O', Color.FromArgb(a, r, g, b));

        /// <summary>
        /// Pins an element to the dark theme and layers the dark palette over it.
        /// For the few surfaces that are always dark regardless of the app theme.
        /// </summary>
        public static void PinDark(FrameworkElement element)
        {
            // Each step has its own try, so a failed theme request still gets the dark palette
            // merged, and the other way round.
            try { ThemeManager.SetRequestedTheme(element, ElementTheme.Dark); } catch { /* never let theming throw */ }
            try
            {
                // Every call adds another dictionary instance, so pinning one element twice merges
                // the palette twice.
                element.Resources.MergedDictionaries.Add(new ResourceDictionary
                {
                    Source = new Uri("/HangarControl;component/Resources/Palette.Dark.xaml", UriKind.Relative)
                });
            }
            catch { /* resource lookup failure is harmless */ }
        }

        private static SolidColorBrush Get(char role, byte a, byte r, byte g, byte b)
            => new SolidColorBrush(Map(role, Color.FromArgb(a, r, g, b)));

        /// <summary>
        /// Core mapping (light mode only; dark mode returns the colour unchanged).
        ///   Whitelist: a few saturated orange tones map to darker equivalents.
        ///   Alpha: translucent whites become black at 80% of the source alpha;
        ///     other translucent colours pass through.
        ///   Saturated: pass through unchanged.
        ///   Neutral (R,G,B within 10): Fg maps light grays to dark text tints,
        ///     Bg/Ov and Line map dark grays to light tints by level.
        /// </summary>
        private static Color Map(char role, Color c)
        {
            // Dark mode returns every colour unchanged, including the whitelisted oranges.
            if (!IsLight) return c;

            // Whitelisted palette unification.
            int rgb = (c.R << 16) | (c.G << 8) | c.B;
            // Keys compare RGB only, so a translucent listed orange is remapped too and keeps its
            // alpha.
            int wl = rgb switch
            {
                0xC04000 => 0x974A26, // orange -> darker burnt orange on light
                0xD04500 or 0xD04800 or 0xE05000 => 0xA65434, // orange family
                0xA03500 or 0xA03800 => 0x7E3D1F, // muted orange
                0xB87020 => 0x9A6634, // amber
                _ => -1,
            };
            if (wl >= 0)
                return Color.FromArgb(c.A, (byte)(wl >> 16), (byte)(wl >> 8 & 0xFF), (byte)(wl & 0xFF));

            // Alpha-tinted whites: translucent light overlays (rgba(255,255,255,a)).
            // Preserve the alpha and invert the colour instead -
            // black at the same opacity keeps the designed decorative character.
            if (c.A < 255)
            {
                // Example: white at alpha 100 becomes black at alpha 80; the floor keeps the alpha
                // at 10 or more, so alpha 5 becomes 10.
                if (c.R == 255 && c.G == 255 && c.B == 255)
                    return Color.FromArgb((byte)Math.Max(10, c.A * 0.8), 0, 0, 0);
                // Tinted semi-transparent colors: keep the hue, let the app backdrop show through.
                return c;
            }

            byte max = Math.Max(c.R, Math.Max(c.G, c.B));
            byte min = Math.Min(c.R, Math.Min(c.G, c.B));
            // Neutral means the channel spread is at most 10: (40,44,50) counts as neutral,
            // (40,44,51) does not.
            bool neutral = max - min <= 10;

            if (!neutral) return c;

            // Integer mean, truncated: (40,44,50) gives 44.
            byte g = (byte)((c.R + c.G + c.B) / 3);

            // Example: gray 200 falls in the 192 band and becomes 0x262B30; grays below 80 are
            // kept as they are.
            if (role == 'F')
            {
                // Dark text grays stay as they are.
                if (g < 80) return c;
                // Fg ramp: map light grays into dark text tints.
                return Hex(g >= 224 ? 0x15181C :
                           g >= 192 ? 0x262B30 :
                           g >= 160 ? 0x383E44 :
                           g >= 136 ? 0x4A5057 :
                           g >= 112 ? 0x575E65 : 0x6C737A);
            }

            // Bg/Overlay: invert dark fills into light tints by level
            if (role == 'B' || role == 'O')
            {
                // Band limits are inclusive: gray 34 maps to 0xD3D6DA and gray 35 to 0xDEE1E4.
                if (g <= 176)
                    return Hex(g <= 20 ? 0xC8CCD1 :
                               g <= 34 ? 0xD3D6DA :
                               g <= 46 ? 0xDEE1E4 :
                               g <= 60 ? 0xCBCFD4 :
                               g <= 80 ? 0xBEC3C9 : 0xB1B7BE);
                return c; // light fills untouched
            }

            // Line: invert dark strokes into light borders
            if (g <= 176)
                return Hex(g <= 46 ? 0xB4BAC1 :
                           g <= 60 ? 0xA9B0B8 :
                           g <= 80 ? 0x9AA1A9 : 0x8A9199);
            // Reached for Line, or any other role character, when the gray level is above 176:
            // light strokes are kept.
            return c;
        }

        private static Color Hex(int rgb)
            => Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8 & 0xFF), (byte)(rgb & 0xFF));
    }
}
