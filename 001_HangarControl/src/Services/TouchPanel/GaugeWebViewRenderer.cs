using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using HangarControl.Diagnostics.Interfaces;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace HangarControl.Services.TouchPanel
{
    /// <summary>
    /// Draws a gauge page to a PNG for the designer: one WebView2 in a hidden window placed off every
    /// screen (as FipPageRenderer does), loaded with the page, given a moment to run its script and
    /// captured. Renders run one at a time on the thread that made the renderer (the UI thread).
    /// </summary>
    public sealed class GaugeWebViewRenderer : IDisposable
    {
        private const string MODULE_ID = "GaugeWebViewRenderer";
        private static readonly ILogService? _log = App.Logger;

        private readonly SemaphoreSlim _gate = new(1, 1);
        private Window? _host;
        private WebView2? _web;

        public bool IsDisposed { get; private set; }

        /// <summary>The page as PNG at width × height, or null when WebView2 can't draw it in time.</summary>
        public async Task<byte[]?> RenderPngAsync(string html, int width, int height, bool transparentBackground, TimeSpan timeout)
        {
            if (IsDisposed || width <= 0 || height <= 0) return null;
            await _gate.WaitAsync();
            try
            {
                if (IsDisposed) return null;
                var web = await EnsureViewAsync();
                if (web?.CoreWebView2 == null) return null;
                web.Width = width;
                web.Height = height;
                web.DefaultBackgroundColor = transparentBackground ? System.Drawing.Color.Transparent : System.Drawing.Color.White;

                var loaded = new TaskCompletionSource<bool>();
                void OnDone(object? s, CoreWebView2NavigationCompletedEventArgs e) => loaded.TrySetResult(e.IsSuccess);
                web.CoreWebView2.NavigationCompleted += OnDone;
                try
                {
                    web.CoreWebView2.NavigateToString(html);
                    var first = await Task.WhenAny(loaded.Task, Task.Delay(timeout));
                    if (first != loaded.Task || !loaded.Task.Result) return null;
                }
                finally { web.CoreWebView2.NavigationCompleted -= OnDone; }

                // Gauge scripts draw on load and animate toward their first value.
                await Task.Delay(400);
                if (IsDisposed) return null;
                using var ms = new MemoryStream();
                await web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, ms);
                return ms.ToArray();
            }
            catch (Exception ex)
            {
                _log?.LogVerbose(MODULE_ID, "GWR-E001", $"Gauge preview could not be drawn: {ex.Message}");
                return null;
            }
            finally { _gate.Release(); }
        }

        private async Task<WebView2?> EnsureViewAsync()
        {
            if (_web != null) return _web;
            try
            {
                string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HangarControl", "WebView2Gauges");
                Directory.CreateDirectory(data);
                var env = await CoreWebView2Environment.CreateAsync(null, data);
                var web = new WebView2();
                _host = HangarControl.Helpers.OffscreenHostWindow.Show("HangarControl gauge renderer", web);
                await web.EnsureCoreWebView2Async(env);
                _web = web;
                return web;
            }
            catch (WebView2RuntimeNotFoundException)
            {
                _log?.LogWarning(MODULE_ID, "GWR-W001", "The Microsoft WebView2 Runtime isn't installed, so gauge previews can't be drawn.");
                return null;
            }
        }

        public void Dispose()
        {
            if (IsDisposed) return;
            IsDisposed = true;
            try { _web?.Dispose(); } catch { }
            try { _host?.Close(); } catch { }
            _web = null;
            _host = null;
        }
    }
}
