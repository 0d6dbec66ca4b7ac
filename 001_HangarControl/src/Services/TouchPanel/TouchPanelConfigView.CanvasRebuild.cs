/*
 * Rebuilds the touch panel designer canvas from the current page's layers and widgets, and
 * supplies the pasting and preview images that feed into it. PasteWidget adds deserialized copies
 * to the current page and then redraws. AddSvgImagePreview and EnsureWebViewSnapshot start
 * asynchronous renders that store their results in caches and call RebuildCanvas when a result
 * arrives, so later calls with the same inputs find the cached bitmap. In-flight sets keep a
 * pending render from being started twice, and OnClosed disposes the renderer that those callbacks
 * check before redrawing.
 */
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using ModernWpf;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Grid = System.Windows.Controls.Grid;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DragEventArgs = System.Windows.DragEventArgs;
using Image = System.Windows.Controls.Image;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using WebSocket = System.Net.WebSockets.ClientWebSocket;
using Path = System.IO.Path;
using System.Windows.Forms;
using Application = System.Windows.Application;

namespace HangarControl.Services.TouchPanel
{
    public partial class TouchPanelConfigView : Window
    {
        private void PasteWidget()
        {
            // Returns without touching the selection when nothing has been copied.
            if (_copiedWidgetsJson == null || _copiedWidgetsJson.Count == 0) return;
            var page = GetCurrentPage();
            if (page == null) return;
            
            // The 20-unit offset applies only when pasting into the same panel and page the copy
            // came from, so a copied widget at X=100, Y=50 lands at 120, 70 instead of exactly on
            // top of its source; pasting anywhere else keeps the original coordinates.
            double offset = (_copiedFromPage.HasValue && _copiedFromPage.Value.panelId == _config.Id && _copiedFromPage.Value.pageId == page.Id) ? 20 : 0;

            _selectedWidgets.Clear();
            TouchPanelWidget lastPasted = null;

            foreach (var json in _copiedWidgetsJson)
            {
                var w = JsonSerializer.Deserialize<TouchPanelWidget>(json, _json);
                if (w == null) continue;
                // Each copy gets a fresh Id and goes onto the active layer, whatever layer the
                // source widget was on.
                w.Id = Guid.NewGuid();
                w.LayerId = _activeLayerId;
                w.X += offset;
                w.Y += offset;
                page.Widgets.Add(w);
                _selectedWidgets.Add(w);
                lastPasted = w;
            }
            
            // Reached with null when every entry failed to deserialize; the selection is then
            // empty and no redraw happens.
            if (lastPasted == null) return;

            _selectedWidget = lastPasted;
            RebuildCanvas();
            UpdatePropsPanel();
            PushLiveUpdate();
        }

        /// <summary>
        /// Decodes PNG bytes into a frozen WPF bitmap, optionally making magenta-like pixels
        /// transparent, and returns null if any step throws.
        /// </summary>
        private static BitmapImage PngToDesignerBitmap(byte[] png, bool keyMagenta)
        {
            try
            {
                var bytes = png;
                if (keyMagenta)
                {
                    using var ms = new System.IO.MemoryStream(png);
                    using var src = new System.Drawing.Bitmap(ms);
                    var w = src.Width;
                    var h = src.Height;
                    // Redrawing into 32bpp ARGB with SourceCopy gives a known 4-byte pixel layout,
                    // and it copies the source alpha instead of blending it over the empty target.
                    using (var bgr = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                    {
                        using (var g = System.Drawing.Graphics.FromImage(bgr))
                        {
                            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                            g.DrawImage(src, new System.Drawing.Rectangle(0, 0, w, h));
                        }

                        var data = bgr.LockBits(new System.Drawing.Rectangle(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                        try
                        {
                            int stride = Math.Abs(data.Stride);
                            int n = stride * h;
                            var buf = new byte[n];
                            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, buf, 0, n);
                            // In memory each Format32bppArgb pixel is stored as B, G, R, A. A
                            // pixel counts as magenta when red and blue are above 180 and green is
                            // below 90, so (255, 0, 255) becomes fully transparent while (200,
                            // 100, 200) is kept.
                            for (int i = 0; i + 3 < n; i += 4)
                            {
                                byte b = buf[i];
                                byte gC = buf[i + 1];
                                byte r = buf[i + 2];
                                if (r > 180 && b > 180 && gC < 90)
                                    buf[i + 3] = 0;
                            }
                            System.Runtime.InteropServices.Marshal.Copy(buf, 0, data.Scan0, n);
                        }
                        finally
                        {
                            bgr.UnlockBits(data);
                        }

                        using var outMs = new System.IO.MemoryStream();
                        bgr.Save(outMs, System.Drawing.Imaging.ImageFormat.Png);
                        bytes = outMs.ToArray();
                    }
                }

                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole stream during EndInit, and freezing makes the bitmap
                // read-only so it can be cached and shared.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = new MemoryStream(bytes);
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Adds an Image to the widget content at once and fills it from the exact cache entry if
        /// there is one. Otherwise it shows any older render of the same file and schedules a
        /// headless render of the SVG wrapped in an HTML page.
        /// </summary>
        private void AddSvgImagePreview(Grid content, string assetPath, double w, double h, string fit, Geometry clip)
        {
            // Sizes are rounded and clamped to at least 1 pixel, so a width of 0.4 renders at 1.
            int pw = Math.Max(1, (int)Math.Round(w));
            int ph = Math.Max(1, (int)Math.Round(h));
            
            long stamp = 0;
            // The file's write time is part of the key, so editing the SVG yields a new key and a
            // new render; if the time can't be read the stamp stays 0.
            try { stamp = System.IO.File.GetLastWriteTimeUtc(assetPath).Ticks; } catch { }
            string cacheKey = $"svgimg|{assetPath}|{pw}x{ph}|{fit}|{stamp}";

            var svgImage = new Image
            {
                Stretch = System.Windows.Media.Stretch.Fill,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                Clip = clip
            };
            content.Children.Add(svgImage);

            if (_gaugeBitmapCache.TryGetValue(cacheKey, out var cached))
            {
                svgImage.Source = cached;
                return;
            }

            // If we have a stale/prior snapshot of this asset (e.g. from a previous layout or resolution), show it instantly while we re-render
            string prefix = "svgimg|" + assetPath + "|";
            // Matches any cached render of this path regardless of size, fit or stamp, and takes
            // the first such key in enumeration order; the trailing separator in the prefix keeps
            // a path from matching a longer path that starts the same way.
            string staleKey = _gaugeBitmapCache.Keys.FirstOrDefault(k => k.StartsWith(prefix, StringComparison.Ordinal));
            if (staleKey != null)
            {
                svgImage.Source = _gaugeBitmapCache[staleKey];
            }

            // HashSet.Add returns false when this exact key is already rendering, so repeated
            // rebuilds during a render queue nothing new and the Image keeps the stale or empty
            // source.
            if (!_gaugeRendersInFlight.Add(cacheKey)) return;

            // Load the raw SVG content
            string rawSvg;
            try
            {
                rawSvg = File.ReadAllText(assetPath);
            }
            catch
            {
                _gaugeRendersInFlight.Remove(cacheKey);
                return;
            }

            // Any fit other than contain or cover becomes fill, so only those three values reach
            // the CSS object-fit rule.
            string safeFit = (fit == "contain" || fit == "cover") ? fit : "fill";
            // The SVG is embedded as a base64 data URI in an img element so that object-fit can
            // scale it to the page size.
            string html = "<!DOCTYPE html><html><head><meta charset=\"UTF-8\"><style>" +
                          "html,body{margin:0;padding:0;width:100%;height:100%;overflow:hidden;background:transparent;}" +
                          $"img{{display:block;width:100%;height:100%;object-fit:{safeFit};}}" +
                          "</style></head><body>" +
                          "<img src=\"data:image/svg+xml;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(rawSvg)) + "\">" +
                          "</body></html>";

            // Runs at Background priority on the UI thread. When the render returns null, no cache
            // entry is written and the finally block clears the in-flight key, so the next call
            // for this key tries again.
            _ = this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(async () =>
            {
                try
                {
                    var png = await _gaugeRenderer.RenderPngAsync(html, pw, ph, transparentBackground: true, timeout: TimeSpan.FromSeconds(8));
                    var frame = png != null ? PngToDesignerBitmap(png, keyMagenta: false) : null;
                    if (frame == null) return;

                    _gaugeBitmapCache[cacheKey] = frame;
                    _gaugeRendersInFlight.Remove(cacheKey);
                    // The renderer may have been disposed by OnClosed while the render was
                    // awaited, and no redraw is attempted then.
                    if (!_gaugeRenderer.IsDisposed)
                        RebuildCanvas();
                }
                catch { }
                finally { _gaugeRendersInFlight.Remove(cacheKey); }
            }));
        }

        /// <summary>
        /// Single entry point for redraws, used by the paste and async render paths alike.
        /// </summary>
        private void RebuildCanvas()
        {
            RebuildCanvasCore();
        }

        protected override void OnClosed(EventArgs e)
        {
            try
            {
                // Iterates a copy of the list, and each disposal error is swallowed so that the
                // remaining browsers are still disposed.
                foreach (var wb in _activeGaugeWebBrowsers.ToList())
                {
                    try { wb.Dispose(); } catch { }
                }
                _activeGaugeWebBrowsers.Clear();
                _gaugeRendersInFlight.Clear();
                _gaugeRenderer.Dispose();
            }
            catch { }
            // Runs even if cleanup threw, because the surrounding catch swallows the error.
            base.OnClosed(e);
        }

        /// <summary>
        /// Clears and redraws everything: the canvas background, then for each visible layer in
        /// ascending ZIndex order its tint rectangle and its widgets, then the grid lines. Children
        /// added later draw on top, so higher layers and the grid cover lower ones.
        /// </summary>
        private void RebuildCanvasCore()
        {
            _designCanvas.Children.Clear();
            const int pad = 0;
            int cw = _config.Width;
            int ch = _config.Height;

            _designCanvas.Width = cw;
            _designCanvas.Height = ch;
            // An invalid or null color string falls back to the window background brush.
            try { _designCanvas.Background = new System.Windows.Media.SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(_config.BackgroundColor)); }
            catch { _designCanvas.Background = BgWindow; }
            _canvasBorder.Background = BgWindow;

            var curPage = GetCurrentPage();
            if (curPage == null) return;
            curPage.EnsureDefaultLayer();

            foreach (var layer in curPage.Layers.OrderBy(l => l.ZIndex).ToList())
            {
                if (!layer.Visible) continue;

                // No tint rectangle is drawn for an empty color, "transparent" or "none"; a string
                // that fails to parse is skipped by the catch.
                if (!string.IsNullOrEmpty(layer.DesignerColor) && layer.DesignerColor != "transparent" && layer.DesignerColor != "none")
                {
                    try
                    {
                        var bgRect = new System.Windows.Shapes.Rectangle
                        {
                            Width = _config.Width,
                            Height = _config.Height,
                            Fill = new System.Windows.Media.SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(layer.DesignerColor)),
                            IsHitTestVisible = false
                        };
                        System.Windows.Controls.Canvas.SetLeft(bgRect, pad);
                        System.Windows.Controls.Canvas.SetTop(bgRect, pad);
                        _designCanvas.Children.Add(bgRect);
                    }
                    catch { }
                }

                bool isActive = layer.Id == _activeLayerId;
                // Widgets whose LayerId matches no layer on the page are never drawn.
                var layerWidgets = curPage.Widgets.Where(w => w.LayerId == layer.Id).ToList();
                foreach (var w in layerWidgets)
                {
                    var el = CreateDesignerWidget(w);
                    Canvas.SetLeft(el, w.X + pad);
                    Canvas.SetTop(el, w.Y + pad);
                    if (layer.Opacity < 1.0) el.Opacity = layer.Opacity;
                    // Only widgets on the active, unlocked layer take mouse input; the rest stay
                    // visible but can't be clicked.
                    if (layer.Locked || !isActive) el.IsHitTestVisible = false;
                    _designCanvas.Children.Add(el);
                }
            }

            if (_chkShowGrid.IsChecked == true)
            {
                // Non-numeric text falls back to 4 rows and 6 columns, and values below 1 are
                // raised to 1.
                int rows = int.TryParse(_txtGridRows.Text, out var r) ? Math.Max(1, r) : 4;
                int cols = int.TryParse(_txtGridCols.Text, out var c) ? Math.Max(1, c) : 6;
                double cellW = (double)_config.Width / cols;
                double cellH = (double)_config.Height / rows;

                Color gridColor;
                try
                {
                    var baseColor = (Color)System.Windows.Media.ColorConverter.ConvertFromString(_config.BackgroundColor ?? "#000000");
                    // Weighted brightness from 0 to 255 using integer division: white gives 255,
                    // which is above 128, so the grid lines are black at alpha 80; black gives 0,
                    // so the lines are white.
                    double brightness = (baseColor.R * 299 + baseColor.G * 587 + baseColor.B * 114) / 1000;
                    gridColor = brightness > 128 ? Color.FromArgb(80, 0, 0, 0) : Color.FromArgb(80, 255, 255, 255);
                }
                catch { gridColor = Color.FromArgb(80, 255, 255, 255); }

                var gridBrush = new System.Windows.Media.SolidColorBrush(gridColor);
                // Draws only the interior boundaries, so 6 columns give 5 vertical lines; on an
                // 800-wide panel they are about 133.33 apart.
                for (int i = 1; i < cols; i++)
                {
                    var line = new System.Windows.Shapes.Line { X1 = pad + i * cellW, Y1 = pad, X2 = pad + i * cellW, Y2 = pad + _config.Height, Stroke = gridBrush, StrokeThickness = 0.5, IsHitTestVisible = false };
                    _designCanvas.Children.Add(line);
                }
                for (int i = 1; i < rows; i++)
                {
                    var line = new System.Windows.Shapes.Line { X1 = pad, Y1 = pad + i * cellH, X2 = pad + _config.Width, Y2 = pad + i * cellH, Stroke = gridBrush, StrokeThickness = 0.5, IsHitTestVisible = false };
                    _designCanvas.Children.Add(line);
                }
            }
        }
        /// <summary>
        /// Returns at once when the URL is empty, already captured, still in its retry wait or
        /// already being captured. A successful capture is cached and triggers a redraw, while a
        /// null result or an exception schedules the next attempt 3 seconds later.
        /// </summary>
        private async void EnsureWebViewSnapshot(string wvUrl)
        {
            if (string.IsNullOrEmpty(wvUrl)) return;
            if (_webViewSnapshotCache.ContainsKey(wvUrl)) return;
            if (_webViewSnapshotNextRetry.TryGetValue(wvUrl, out var next) && DateTime.UtcNow < next) return;
            if (!_webViewSnapshotsInFlight.Add(wvUrl)) return;

            try
            {
                var snap = await GlassOutSnapshot.CaptureAsync(wvUrl, TimeSpan.FromSeconds(6));
                if (snap != null)
                {
                    _webViewSnapshotCache[wvUrl] = snap;
                    _webViewSnapshotNextRetry.Remove(wvUrl);
                    RebuildCanvas();
                }
                else
                {
                    // Nothing is cached on failure, so the URL is tried again once the retry time
                    // has passed.
                    _webViewSnapshotNextRetry[wvUrl] = DateTime.UtcNow.AddSeconds(3);
                }
            }
            catch
            {
                _webViewSnapshotNextRetry[wvUrl] = DateTime.UtcNow.AddSeconds(3);
            }
            finally
            {
                _webViewSnapshotsInFlight.Remove(wvUrl);
            }
        }
    }
}
