/*
 * Draws web pages off screen for VR panels and hands back their pixels. All WebView2 work runs on
 * one background STA dispatcher thread that EnsureThread makes on first use. Each Tab gets its own
 * WebView2 in a horizontal StackPanel of a hidden window, and every tab shares one environment
 * made by Init. Start sizes the page, navigates and starts a PNG screencast; OnScreencast hands
 * each frame to Deliver on the thread pool, which decodes it to RGBA and calls the tab's OnFrame.
 * After a browser exit every tab is torn down, and Ensure builds the environment again and
 * restarts the tabs still registered.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using HangarControl.Diagnostics.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using SkiaSharp;

namespace HangarControl.Services.VR;

// Draws each VR panel's page off screen, the way FipPageRenderer draws FIP pages: one WebView2
// per tab in a hidden window on its own STA thread, frames from the DevTools screencast decoded
// to RGBA, and mouse events handed to the page through DevTools input.
public sealed class VrRenderer : IDisposable
{
    private const string MODULE_ID = "VrRenderer";
    /// <summary>
    /// May be null; every log call below uses ?. for that reason.
    /// </summary>
    private static readonly HangarControl.Diagnostics.Interfaces.ILogService? _log = App.Logger;

    /// <summary>
    /// Tabs by panel id; concurrent because Open and Close run on callers' threads while the
    /// renderer thread walks the values.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Tab> _tabs = new();
    private readonly object _gate = new();
    private Dispatcher? _ui;
    private Window? _host;
    private StackPanel? _stack;
    private CoreWebView2Environment? _env;
    /// <summary>
    /// Cached Init task; Ensure sets it back to null so a lost environment is created again.
    /// </summary>
    private Task<bool>? _ready;
    /// <summary>
    /// Volatile because it is read without the lock inside work queued on the renderer thread.
    /// </summary>
    private volatile bool _disposed;

    // Why pages cannot be drawn, or empty.
    public string Problem { get; private set; } = "";

    /// <summary>
    /// One page's state, written from the caller on Open, from the renderer thread and from the
    /// decode task.
    /// </summary>
    public sealed class Tab
    {
        internal Guid Id;
        internal string Url = "";
        internal int W, H;
        internal Action<int, int, byte[]> OnFrame = (_, _, _) => { };
        internal Func<bool> IsVisible = () => true;
        internal WebView2? Web;
        internal CoreWebView2DevToolsProtocolEventReceiver? Receiver;
        /// <summary>
        /// 0 when idle, 1 while a frame is decoding; set with Interlocked in OnScreencast and
        /// cleared by Deliver.
        /// </summary>
        internal int Busy;
        /// <summary>
        /// Reused for every frame and only grows, so it may be longer than width*height*4, and a
        /// later frame overwrites what OnFrame was given.
        /// </summary>
        internal byte[] Rgba = Array.Empty<byte>();
        internal volatile bool Closed;
        internal Dispatcher? Ui;

        // True once the page is loaded and can take mouse events.
        public bool Connected { get; internal set; }

        // One DevTools Input.dispatchMouseEvent; the JSON carries its parameters.
        public Task SendMouse(JsonObject mouseEvent)
        {
            // Ui is read once, so the check and the call use the same dispatcher.
            var ui = Ui;
            if (!Connected || Closed || ui == null) return Task.CompletedTask;
            string json = mouseEvent.ToJsonString();
            // Runs on the renderer thread, which owns the WebView2; Unwrap makes the returned task
            // finish when the DevTools call does.
            return ui.InvokeAsync(async () =>
            {
                var core = Web?.CoreWebView2;
                if (core != null) await core.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent", json);
            }).Task.Unwrap();
        }
    }

    /// <summary>
    /// Any tab with the same id is closed first. The tab is returned at once and loads later on the
    /// renderer thread; after Dispose EnsureThread gives null and nothing starts.
    /// </summary>
    public Tab Open(Guid id, string url, int width, int height, Action<int, int, byte[]> onFrame, Func<bool> isVisible)
    {
        Close(id);
        var tab = new Tab { Id = id, Url = url, W = width, H = height, OnFrame = onFrame, IsVisible = isVisible };
        _tabs[id] = tab;
        var ui = EnsureThread();
        tab.Ui = ui;
        ui?.InvokeAsync(() => Start(tab));
        return tab;
    }

    public void Close(Guid id)
    {
        // An unknown id does nothing, so a second Close of the same id is a no-op.
        if (!_tabs.TryRemove(id, out var tab)) return;
        // The flags are set before the queued teardown so that a Start, screencast or decode
        // already under way sees the tab as closed.
        tab.Closed = true;
        tab.Connected = false;
        _ui?.InvokeAsync(() => Teardown(tab));
    }

    // Keeps the renderer up: a browser that went away is built again with its tabs.
    public void Ensure()
    {
        var ui = EnsureThread();
        ui?.InvokeAsync(async () =>
        {
            // A non-null _env means the browser is still up.
            if (_env != null || _disposed) return;
            _ready = null;
            if (!await Ready()) return;
            foreach (var tab in _tabs.Values)
                if (tab.Web == null && !tab.Closed) await Start(tab);
        });
    }

    private Dispatcher? EnsureThread()
    {
        lock (_gate)
        {
            // After Dispose no thread is made and callers get null.
            if (_disposed) return null;
            if (_ui != null) return _ui;
            var started = new ManualResetEventSlim(false);
            var thread = new Thread(() =>
            {
                // Creates this thread's dispatcher; Dispatcher.Run below then pumps it until
                // InvokeShutdown.
                _ui = Dispatcher.CurrentDispatcher;
                started.Set();
                Dispatcher.Run();
            }) { IsBackground = true, Name = "HangarControl VR renderer" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Waits up to five seconds; if the thread is not up by then, this returns null.
            started.Wait(5000);
            return _ui;
        }
    }

    /// <summary>
    /// Every caller shares one Init; a failed Init stays cached as false until Ensure clears it.
    /// </summary>
    private Task<bool> Ready() => _ready ??= Init();

    private async Task<bool> Init()
    {
        try
        {
            string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HangarControl", "WebView2Vr");
            Directory.CreateDirectory(data);
            // No occlusion or background throttling: the host window is never seen on a monitor.
            var opts = new CoreWebView2EnvironmentOptions("--disable-features=CalculateNativeWinOcclusion --disable-backgrounding-occluded-windows --disable-renderer-backgrounding --disable-background-timer-throttling");
            // A null browser folder uses the installed runtime; user data gets its own folder
            // under LocalApplicationData.
            _env = await CoreWebView2Environment.CreateAsync(null, data, opts);
            // The hidden window outlives a browser restart and is made only once.
            if (_host == null)
            {
                _stack = new StackPanel { Orientation = Orientation.Horizontal };
                _host = HangarControl.Helpers.OffscreenHostWindow.Show("HangarControl VR renderer", _stack);
            }
            Problem = "";
            return true;
        }
        catch (WebView2RuntimeNotFoundException)
        {
            Problem = "The Microsoft WebView2 Runtime isn't installed, so VR panels can't be drawn. Install it from Microsoft, then restart HangarControl.";
            _log?.LogWarning(MODULE_ID, "VRR-W001", Problem);
            return false;
        }
        catch (Exception ex)
        {
            Problem = "VR panels can't be drawn: " + ex.Message;
            _log?.LogError(MODULE_ID, "VRR-E001", "VR renderer could not start", ex);
            return false;
        }
    }

    private async Task Start(Tab tab)
    {
        try
        {
            // The first call awaits Init; returns quietly if it failed (Problem holds why) or the
            // tab was closed meanwhile.
            if (!await Ready() || tab.Closed || _stack == null || _env == null) return;
            var web = new WebView2 { Width = tab.W, Height = tab.H };
            tab.Web = web;
            _stack.Children.Add(web);
            await web.EnsureCoreWebView2Async(_env);
            // A Teardown or another Start may have cleared or replaced tab.Web during the await;
            // this run then stops.
            if (tab.Closed || !ReferenceEquals(tab.Web, web)) return;
            var core = web.CoreWebView2;
            core.ProcessFailed += (_, e) =>
            {
                // Only a browser exit resets everything; other process failures are left alone
                // here.
                if (e.ProcessFailedKind != CoreWebView2ProcessFailedKind.BrowserProcessExited) return;
                // The browser is gone: Ensure builds it again on the next tick.
                _env = null;
                // Teardown leaves the tabs in _tabs, unlike Close, so Ensure starts them again.
                foreach (var t in _tabs.Values) Teardown(t);
            };
            // Lays the page out at the panel's pixel size with scale 1, whatever the host window's
            // size.
            await core.CallDevToolsProtocolMethodAsync("Emulation.setDeviceMetricsOverride",
                JsonSerializer.Serialize(new { width = tab.W, height = tab.H, deviceScaleFactor = 1, mobile = false }));
            tab.Receiver = core.GetDevToolsProtocolEventReceiver("Page.screencastFrame");
            tab.Receiver.DevToolsProtocolEventReceived += (_, e) => OnScreencast(tab, e.ParameterObjectAsJson);
            // Follows the last navigation: a failed load turns mouse input off for the tab.
            core.NavigationCompleted += (_, e) => tab.Connected = e.IsSuccess && !tab.Closed;
            core.Navigate(tab.Url);
            // maxWidth and maxHeight keep frames at most the panel's size.
            await core.CallDevToolsProtocolMethodAsync("Page.startScreencast",
                JsonSerializer.Serialize(new { format = "png", maxWidth = tab.W, maxHeight = tab.H, everyNthFrame = 1 }));
            HcLog.Trace(MODULE_ID, $"[VR-WV] drawing {tab.Url} at {tab.W}x{tab.H}");
        }
        catch (Exception ex)
        {
            _log?.LogWarning(MODULE_ID, "VRR-W002", $"VR page {tab.Url}: {ex.Message}");
        }
    }

    // Every frame is acknowledged at once, so Chromium keeps sending; frames of a hidden panel,
    // and frames that arrive while the last is still decoding, are dropped.
    private void OnScreencast(Tab tab, string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            int session = root.GetProperty("sessionId").GetInt32();
            _ = tab.Web?.CoreWebView2?.CallDevToolsProtocolMethodAsync("Page.screencastFrameAck",
                JsonSerializer.Serialize(new { sessionId = session }));
            // Exchange stores 1 and returns the old value; an old 1 means a decode is running, so
            // this frame is dropped.
            if (tab.Closed || !tab.IsVisible() || Interlocked.Exchange(ref tab.Busy, 1) == 1) return;
            byte[] png = Convert.FromBase64String(root.GetProperty("data").GetString() ?? "");
            // Decoding runs on the thread pool, keeping the renderer thread free for DevTools
            // events.
            Task.Run(() => Deliver(tab, png));
        }
        catch (Exception ex)
        {
            _log?.LogWarning(MODULE_ID, "VRR-W003", $"VR page frame: {ex.Message}");
        }
    }

    private static void Deliver(Tab tab, byte[] png)
    {
        try
        {
            // A null codec means the data is not a readable image; the frame is skipped.
            using var codec = SKCodec.Create(new MemoryStream(png));
            if (codec == null) return;
            // Decoded straight into unpremultiplied RGBA, 4 bytes per pixel.
            var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
            using var bitmap = new SKBitmap(info);
            var result = codec.GetPixels(info, bitmap.GetPixels());
            // IncompleteInput still delivers the part that decoded; any other failure drops the
            // frame.
            if (result is not SKCodecResult.Success and not SKCodecResult.IncompleteInput) return;
            // e.g. 800x600 gives 800*600*4 = 1,920,000 bytes.
            int len = info.Width * info.Height * 4;
            if (tab.Rgba.Length < len) tab.Rgba = new byte[len];
            bitmap.GetPixelSpan()[..len].CopyTo(tab.Rgba);
            // Closed is checked again, since Close may have run while this frame decoded.
            if (!tab.Closed) tab.OnFrame(info.Width, info.Height, tab.Rgba);
        }
        catch (Exception ex)
        {
            _log?.LogWarning(MODULE_ID, "VRR-W004", $"VR page picture: {ex.Message}");
        }
        finally
        {
            // Cleared even after a failure, so the next frame can be decoded.
            Volatile.Write(ref tab.Busy, 0);
        }
    }

    /// <summary>
    /// Runs on the renderer thread. The tab stays registered, so Ensure can restart it unless it is
    /// Closed.
    /// </summary>
    private void Teardown(Tab tab)
    {
        tab.Connected = false;
        try
        {
            if (tab.Web != null)
            {
                _stack?.Children.Remove(tab.Web);
                tab.Web.Dispose();
            }
        }
        catch { /* already gone */ }
        tab.Web = null;
        tab.Receiver = null;
    }

    /// <summary>
    /// Marks disposed under the lock so EnsureThread makes no new thread, drops every tab, then on
    /// the renderer thread disposes the controls, closes the window and shuts the dispatcher down,
    /// ending that thread.
    /// </summary>
    public void Dispose()
    {
        Dispatcher? ui;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            ui = _ui;
        }
        foreach (var id in _tabs.Keys)
            if (_tabs.TryRemove(id, out var tab)) { tab.Closed = true; tab.Connected = false; }
        if (ui == null) return;
        ui.InvokeAsync(() =>
        {
            try
            {
                // Disposes every control still in the panel, whichever tab it belonged to.
                if (_stack != null) foreach (object child in _stack.Children) (child as IDisposable)?.Dispose();
                _host?.Close();
            }
            catch { /* already gone */ }
            ui.InvokeShutdown();
        });
    }
}
