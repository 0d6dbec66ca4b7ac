using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace HangarControl.Services.TouchPanel
{
    /// <summary>
    /// Finds a bezel gauge's see-through screen: the gauge is drawn on a transparent background and
    /// the see-through area around its middle, when it is closed in by artwork, is the screen.
    /// </summary>
    public static class GaugeCutoutDetector
    {
        /// <summary>[left, right, top, bottom] in percent, or null when the gauge has no closed see-through middle.</summary>
        public static async Task<double[]?> DetectAsync(string gaugeId, double width, double height)
        {
            string? html = GaugeLibraryStore.GetGaugeHtml(gaugeId);
            if (html == null) return null;
            if (width <= 0 || height <= 0)
            {
                (width, height) = GaugeLibraryStore.GetGaugeNaturalSize(gaugeId);
                if (width <= 0 || height <= 0) (width, height) = (400, 300);
            }
            int w = (int)Math.Round(width), h = (int)Math.Round(height);
            string page = "<!DOCTYPE html><html><head><meta charset='utf-8'><script>function writeValue(){}</script>"
                + "<style>html,body{margin:0;padding:0;width:100%;height:100%;overflow:hidden;background:transparent}</style></head><body>"
                + GaugeLibraryStore.WithSettings(html, gaugeId, null) + "</body></html>";

            using var renderer = new GaugeWebViewRenderer();
            byte[]? png = await renderer.RenderPngAsync(page, w, h, transparentBackground: true, timeout: TimeSpan.FromSeconds(8));
            if (png == null) return null;

            var frame = BitmapDecoder.Create(new MemoryStream(png), BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
            var bgra = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
            int pw = bgra.PixelWidth, ph = bgra.PixelHeight;
            var px = new byte[pw * ph * 4];
            bgra.CopyPixels(px, pw * 4, 0);
            return FindHole(px, pw, ph);
        }

        /// <summary>Bounding box of the see-through pixels joined to the middle, when they don't reach the edge.</summary>
        private static double[]? FindHole(byte[] bgra, int w, int h)
        {
            bool Clear(int x, int y) => bgra[(y * w + x) * 4 + 3] < 16;
            int cx = w / 2, cy = h / 2;
            if (w == 0 || h == 0 || !Clear(cx, cy)) return null;
            var seen = new bool[w * h];
            var todo = new Stack<(int X, int Y)>();
            todo.Push((cx, cy));
            seen[cy * w + cx] = true;
            int left = cx, right = cx, top = cy, bottom = cy;
            while (todo.Count > 0)
            {
                var (x, y) = todo.Pop();
                if (x == 0 || y == 0 || x == w - 1 || y == h - 1) return null; // open to the outside: background, not a screen
                left = Math.Min(left, x); right = Math.Max(right, x);
                top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                foreach (var (nx, ny) in new[] { (x + 1, y), (x - 1, y), (x, y + 1), (x, y - 1) })
                {
                    if (seen[ny * w + nx] || !Clear(nx, ny)) continue;
                    seen[ny * w + nx] = true;
                    todo.Push((nx, ny));
                }
            }
            return new[] { left * 100.0 / w, (right + 1) * 100.0 / w, top * 100.0 / h, (bottom + 1) * 100.0 / h };
        }
    }
}
