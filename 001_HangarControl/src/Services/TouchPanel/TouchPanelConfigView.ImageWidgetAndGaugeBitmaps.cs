/*
 * Handles part of the touch panel designer window: selecting image widgets and starting drags on
 * them, rendering gauge previews into bitmaps, adding resize handles, and building zone shape
 * buttons. A gauge preview first goes through _gaugeRenderer as a PNG. If that yields nothing, it
 * falls back to an off-screen WinForms WebBrowser. After the page loads and a 500 ms delay,
 * SnapshotGaugeBrowser draws the page, optionally keys magenta to transparent, and hands a PNG
 * stream to StoreGaugeBitmap on the UI thread. _gaugeBitmapCache holds finished bitmaps by key.
 * _gaugeRendersInFlight loses a key once a bitmap is stored or a step fails.
 * _activeGaugeWebBrowsers tracks fallback browsers until they are disposed.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using HangarControl.Services.Remote;

namespace HangarControl.Services.TouchPanel
{
    public partial class TouchPanelConfigView : Window
    {
        // ===== Image widget: click / ctrl-click selection and drag start =====

        private void OnImageWidgetMouseDown(TouchPanelWidget widget, Border imgBorder, MouseButtonEventArgs e)
        {
            // A double-click opens the widget editor and returns before any selection change or
            // drag starts.
            if (e.ClickCount == 2)
            {
                EditWidget(widget);
                e.Handled = true;
                return;
            }

            // Ctrl state is read from RemotePointer. A Ctrl-click only toggles membership in the
            // multi-selection and never starts a drag.
            bool ctrl = (RemotePointer.Modifiers & ModifierKeys.Control) != 0;
            bool alreadySelected = _selectedWidgets.Contains(widget);
            if (ctrl)
            {
                if (alreadySelected)
                {
                    _selectedWidgets.Remove(widget);
                    // If the removed widget was the primary selection, the first remaining widget
                    // becomes primary, or null when the set is now empty.
                    if (ReferenceEquals(_selectedWidget, widget))
                        _selectedWidget = _selectedWidgets.Count > 0 ? _selectedWidgets.First() : null;
                }
                else
                {
                    _selectedWidgets.Add(widget);
                    _selectedWidget = widget;
                }
                // The canvas and properties panel are rebuilt so they show the new selection.
                RebuildCanvas();
                UpdatePropsPanel();
                e.Handled = true;
                return;
            }

            // A plain click on an unselected widget replaces the whole selection. A plain click on
            // a widget that is already selected keeps the multi-selection intact, so the whole
            // group is captured for dragging below.
            if (!alreadySelected)
            {
                _selectedWidgets.Clear();
                _selectedWidgets.Add(widget);
                _selectedWidget = widget;
                RebuildCanvas();
                UpdatePropsPanel();
            }

            // Drag state records the pointer position on the design canvas and the X/Y of the
            // clicked widget and of every selected widget at the moment of the press.
            _isDragging = true;
            _isResizing = false;
            _dragElement = imgBorder;
            _dragStart = RemotePointer.GetPosition(e, _designCanvas);
            _dragOrigX = widget.X;
            _dragOrigY = widget.Y;
            _multiDragOrigins = _selectedWidgets.Select(w => (w, w.X, w.Y)).ToList();
            // Capturing on the canvas sends later mouse events to the canvas even when the pointer
            // leaves the image border.
            _designCanvas.CaptureMouse();
            e.Handled = true;
        }

        // ===== Gauge preview rendering =====

        private async void RenderGaugeBitmap(string fullHtml, int width, int height, bool keyTransparent, string cacheKey)
        {
            try
            {
                // The renderer gets an 8-second timeout. A null PNG, a failed bitmap conversion or
                // any exception all fall through to the WebBrowser fallback below.
                var png = await _gaugeRenderer.RenderPngAsync(fullHtml, width, height, false, TimeSpan.FromSeconds(8));
                if (png != null)
                {
                    var bmp = PngToDesignerBitmap(png, keyTransparent);
                    if (bmp != null)
                    {
                        _gaugeBitmapCache[cacheKey] = bmp;
                        _gaugeRendersInFlight.Remove(cacheKey);
                        // The canvas is only rebuilt if the renderer has not been disposed
                        // meanwhile.
                        if (!_gaugeRenderer.IsDisposed) RebuildCanvas();
                        return;
                    }
                }
            }
            catch { }

            // A disposed renderer skips the fallback and just clears the in-flight key.
            if (_gaugeRenderer.IsDisposed)
            {
                _gaugeRendersInFlight.Remove(cacheKey);
                return;
            }

            // Fallback: snapshot the gauge with an off-screen WebBrowser
            try
            {
                var wb = new System.Windows.Forms.WebBrowser { Width = width, Height = height, ScrollBarsEnabled = false, ScriptErrorsSuppressed = true };
                // The browser stays in _activeGaugeWebBrowsers until the snapshot finishes or
                // fails, and is then removed and disposed.
                _activeGaugeWebBrowsers.Add(wb);
                wb.DocumentCompleted += (s, ev) =>
                {
                    try
                    {
                        // A one-shot 500 ms WinForms timer delays the snapshot after
                        // DocumentCompleted. It stops and disposes itself on its first tick.
                        var timer = new System.Windows.Forms.Timer { Interval = 500 };
                        timer.Tick += (ts, te) =>
                        {
                            timer.Stop();
                            timer.Dispose();
                            SnapshotGaugeBrowser(wb, width, height, keyTransparent, cacheKey);
                        };
                        timer.Start();
                    }
                    catch
                    {
                        _gaugeRendersInFlight.Remove(cacheKey);
                        _activeGaugeWebBrowsers.Remove(wb);
                        try { wb.Dispose(); } catch { }
                    }
                };
                // Assigning DocumentText starts the load that later raises DocumentCompleted.
                wb.DocumentText = fullHtml;
            }
            catch
            {
                // If the browser cannot be created or loaded, only the in-flight key is cleared.
                _gaugeRendersInFlight.Remove(cacheKey);
            }
        }

        private void SnapshotGaugeBrowser(System.Windows.Forms.WebBrowser wb, int width, int height, bool keyTransparent, string cacheKey)
        {
            try
            {
                using (var shot = new System.Drawing.Bitmap(width, height))
                {
                    wb.DrawToBitmap(shot, new System.Drawing.Rectangle(0, 0, width, height));
                    if (keyTransparent)
                    {
                        using (var keyed = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                        {
                            // Both bitmaps are locked as 32bpp ARGB, so each pixel takes four
                            // bytes in memory in the order blue, green, red, alpha.
                            var srcData = shot.LockBits(new System.Drawing.Rectangle(0, 0, width, height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                            var dstData = keyed.LockBits(new System.Drawing.Rectangle(0, 0, width, height), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                            try
                            {
                                // Math.Abs covers a negative stride. Both bitmaps have the same
                                // size and format, so the same byte count is copied back into the
                                // destination.
                                int length = Math.Abs(srcData.Stride) * height;
                                byte[] pixels = new byte[length];
                                Marshal.Copy(srcData.Scan0, pixels, 0, length);
                                // Each 4-byte pixel is tested in turn. For example, B=200, G=40,
                                // R=220 gets alpha 0, while B=200, G=100, R=220 keeps its alpha
                                // because green is not below 90.
                                for (int i = 0; i + 3 < length; i += 4)
                                {
                                    byte blue = pixels[i];
                                    byte green = pixels[i + 1];
                                    // Magenta key colour becomes fully transparent
                                    if (pixels[i + 2] > 180 && blue > 180 && green < 90)
                                        pixels[i + 3] = 0;
                                }
                                Marshal.Copy(pixels, 0, dstData.Scan0, length);
                            }
                            finally
                            {
                                shot.UnlockBits(srcData);
                                keyed.UnlockBits(dstData);
                            }
                            using (var ms2 = new MemoryStream())
                            {
                                keyed.Save(ms2, System.Drawing.Imaging.ImageFormat.Png);
                                ms2.Position = 0;
                                // The browser is released before the hand-off to the UI thread.
                                _activeGaugeWebBrowsers.Remove(wb);
                                wb.Dispose();
                                // Dispatcher.Invoke runs synchronously, so StoreGaugeBitmap reads
                                // the stream before the using block disposes it.
                                Dispatcher.Invoke(() => StoreGaugeBitmap(ms2, cacheKey));
                                return;
                            }
                        }
                    }

                    // Without keying, the raw snapshot is encoded to PNG unchanged.
                    _activeGaugeWebBrowsers.Remove(wb);
                    wb.Dispose();
                    using (var ms = new MemoryStream())
                    {
                        shot.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        ms.Position = 0;
                        Dispatcher.Invoke(() => StoreGaugeBitmap(ms, cacheKey));
                    }
                }
            }
            catch
            {
                // Any failure while drawing or encoding clears the in-flight key and releases the
                // browser.
                _gaugeRendersInFlight.Remove(cacheKey);
                _activeGaugeWebBrowsers.Remove(wb);
                wb.Dispose();
            }
        }

        private void StoreGaugeBitmap(Stream stream, string cacheKey)
        {
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad makes EndInit read the whole stream, so the caller may dispose the stream
            // afterwards. Freeze makes the image immutable and usable from any thread.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = stream;
            img.EndInit();
            img.Freeze();
            _gaugeBitmapCache[cacheKey] = img;
            _gaugeRendersInFlight.Remove(cacheKey);
            // The rebuild picks up the newly cached bitmap.
            RebuildCanvas();
        }

        // ===== Resize handles for the selected widget =====

        private void AddEdgeHandle(TouchPanelWidget widget, Border border, double x, double y, double w, double h, Cursor cur, string edge)
        {
            // Strips with zero or negative width or height are not added.
            if (w <= 0 || h <= 0) return;
            // The transparent fill keeps the strip hit-testable while it stays invisible. The
            // "resize" tag marks it as a handle.
            var strip = new System.Windows.Shapes.Rectangle { Width = w, Height = h, Fill = Brushes.Transparent, Cursor = cur, Tag = "resize" };
            Canvas.SetLeft(strip, x);
            Canvas.SetTop(strip, y);
            // The edge name passed here tells StartEdgeResize which side is being dragged.
            strip.MouseLeftButtonDown += (s, e) => StartEdgeResize(e, widget, border, edge);
            _designCanvas.Children.Add(strip);
        }

        private void AddCornerHandle(TouchPanelWidget widget, Border border, int cornerSize, double x, double y, Cursor cur, string edge)
        {
            // Corner handles are visible accent-coloured squares and have no size check, unlike
            // edge strips.
            var handle = new System.Windows.Shapes.Rectangle { Width = cornerSize, Height = cornerSize, Fill = Accent, Cursor = cur, RadiusX = 3, RadiusY = 3, Tag = "resize", Opacity = 0.9 };
            Canvas.SetLeft(handle, x);
            Canvas.SetTop(handle, y);
            handle.MouseLeftButtonDown += (s, e) => StartEdgeResize(e, widget, border, edge);
            _designCanvas.Children.Add(handle);
        }

        // ===== Zone shape selector =====

        private Button MakeZoneShapeButton(TouchPanelWidget w, string label, string value)
        {
            // The comparison ignores case, so the button whose value matches the widget's current
            // ZoneShape is drawn with the accent colour.
            bool active = string.Equals(w.ZoneShape, value, StringComparison.OrdinalIgnoreCase);
            var btn = new Button { Content = label, MinWidth = 80, Height = 26, Margin = new Thickness(0, 0, 6, 0) };
            btn.Background = active ? Accent : HangarControl.Helpers.ThemePalette.Bg(48, 48, 48);
            btn.Foreground = active ? Brushes.White : FgNormal;
            btn.BorderBrush = active ? Accent : BdInput;
            btn.BorderThickness = new Thickness(1);
            btn.Cursor = Cursors.Hand;
            btn.Padding = new Thickness(10, 2, 10, 2);
            btn.Click += (_, __) =>
            {
                // Clicking sets the shape, then redraws the canvas, pushes a live update and
                // refreshes the properties panel.
                w.ZoneShape = value;
                RebuildCanvas();
                PushLiveUpdate();
                UpdatePropsPanel();
            };
            return btn;
        }
    }
}
