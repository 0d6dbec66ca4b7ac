using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;
using HangarControl.Helpers;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace HangarControl.Services.LogitechFip;

/// <summary>
/// Renders web pages into Touch Panel buttons. A hidden WPF host window holds one <see cref="WebView2"/> per page, whose frames arrive through the
/// DevTools screencast. When the screencast stays silent the page is captured on a timer instead. Every frame is decoded to RGBA by SkiaSharp
/// and handed to the page's callback.
/// </summary>
internal sealed class FipPageRenderer : IDisposable
{
    private const string MODULE_ID = nameof(FipPageRenderer);
    private readonly ConcurrentDictionary<Guid, Page> _pages = new();
    private readonly object _gate = new();
    private static readonly ILogService? _log = App.Logger;

    //when Page.screencastFrame has been silent this long and we are still on the page, Chromium isn't sending any. Switched to CapturePreviewAsync
    //per tick, at an independent PollMs cadence.
    private const int ScreencastGraceMs = 3000;
    private const int PollMs = 100;

    //WebView2 kills its renderer now and then and CoreWebView2ProcessFailed is handled by restarting the page. Without a cap a page
    //can be killed faster than it boots and could spin forever. Restart only when the count for the current window is under MaxRestartsPerWindow.
    private const int MaxRestartsPerWindow = 3;
    private const int RestartWindowMs = 60000;

    //Its own STA thread with a Dispatcher. Web pages can take a long time to come up.
    private Thread _thread = null!;
    private Dispatcher _ui = null!;

    private Window _host = null!;
    private StackPanel _stack = null!;
    private Task<bool> _ready = null!;

    //the environment everything was built from. The WebView2 browser gets closed now and then when user data is locked and must be rebuilt (BrowserGone),
    //starting again from the old object would just fail at once.
    private CoreWebView2Environment _env = null!;

    //why WebView2 won't start
    public string Problem { get; private set; } = "";

    private volatile bool _disposed;

    public void Open(Guid id, string url, int width, int height, Action<int, int, byte[]> onFrame)
    {
        // Reopening an id first tears down the view already open under it.
        Close(id);
        Page page = new() { Id = id, Url = url, W = width, H = height, OnFrame = onFrame };
        _pages[id] = page;
        EnsureThread()?.InvokeAsync(() => Start(page));
    }

    public void Close(Guid id)
    {
        // TryRemove makes a second Close for the same id a no-op.
        if (!_pages.TryRemove(id, out Page? page)) return;
        page.Closed = true;
        // If the thread never started there is nothing to tear down.
        _ui?.InvokeAsync(() => Teardown(page));
    }

    private Dispatcher? EnsureThread()
    {
        lock (_gate)
        {
            // After Dispose no thread is created. Open still registers the page but never starts
            // it.
            if (_disposed) return null;
            if (_ui is not null) return _ui;
            ManualResetEventSlim started = new(false);
            _thread = new Thread(() =>
            {
                _ui = Dispatcher.CurrentDispatcher;
                started.Set();
                Dispatcher.Run();
            }) { IsBackground = true, Name = "FIP page renderer" };
            // WPF windows and WebView2 require an STA thread.
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
            // If the thread has not set _ui within 5000 ms, this returns null and Open starts
            // nothing.
            started.Wait(5000);
            return _ui;
        }
    }

    /// <summary>
    /// Runs only on the renderer thread. A false result stays cached, so later pages return at once
    /// until BrowserGone clears it.
    /// </summary>
    private Task<bool> Ready() => _ready ??= Init();

    private async Task<bool> Init()
    {
        try
        {
            string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HangarControl", "WebView2Fip");
            Directory.CreateDirectory(data);
            //no compositor throttling and no occlusion throttling: those are what slow a page the OS thinks is hidden down to running only on frame requests,
            //which is exactly what Page.startScreencast then never gets.
            CoreWebView2EnvironmentOptions opts = new("--disable-features=CalculateNativeWinOcclusion --disable-backgrounding-occluded-windows --disable-renderer-backgrounding --disable-background-timer-throttling");
            _env = await CoreWebView2Environment.CreateAsync(null, data, opts);
            // After BrowserGone only the environment is rebuilt. The hidden window and stack
            // already exist and are reused, and views are added to them again.
            if (_host is not null && _stack is not null)
            {
                Problem = "";
                return true;
            }
            // Views sit side by side, and the window sizes to them, so each view gets its full
            // size.
            _stack = new StackPanel { Orientation = Orientation.Horizontal };
            // The window is shown but placed far left of the whole virtual screen, so no monitor
            // displays it; the surface only draws what is on screen.
            _host = HangarControl.Helpers.OffscreenHostWindow.Show("HangarControl FIP renderer", _stack);
            Problem = "";
            return true;
        }
        catch (WebView2RuntimeNotFoundException)
        {
            Problem = "The Microsoft WebView2 Runtime isn't installed, so Touch Panel pages can't be drawn. Install it from Microsoft, then restart HangarControl.";
            _log?.LogWarning(MODULE_ID, "FIPP-W001", Problem);
            return false;
        }
        catch (Exception ex)
        {
            Problem = $"Touch Panel pages can't be drawn: {ex.Message}";
            _log?.LogError(MODULE_ID, "FIPP-E001", "FIP page renderer could not start", ex);
            return false;
        }
    }

    private async Task Start(Page page)
    {
        try
        {
            if (!await Ready() || page.Closed || _stack is null || _env is null) return;
            // Kept in a local because BrowserGone can null _env during the awaits below.
            CoreWebView2Environment env = _env;
            WebView2 web = new() { Width = page.W, Height = page.H };
            page.Web = web;
            // BrowserGone compares this with _env to ignore reports from views built on an earlier
            // environment.
            page.Env = env;
            _stack.Children.Add(web);
            await web.EnsureCoreWebView2Async(env);
            // The await gives Close or Restart time to run. If the page was closed or already
            // holds a newer view, this view is abandoned instead of being wired up.
            if (page.Closed || !ReferenceEquals(page.Web, web)) return;
            CoreWebView2 core = web.CoreWebView2;
            page.FailedHandler = (_, e) => OnProcessFailed(page, e);
            core.ProcessFailed += page.FailedHandler;
            try
            {
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsZoomControlEnabled = false;
                core.Settings.AreBrowserAcceleratorKeysEnabled = false;
                core.Settings.AreHostObjectsAllowed = false;
            }
            catch { /* not supported in this runtime version */ }
            //the view at exactly our size: no viewport scrollbars, and fonts sized like on a real panel
            await core.CallDevToolsProtocolMethodAsync("Emulation.setDeviceMetricsOverride",
                JsonSerializer.Serialize(new { width = page.W, height = page.H, deviceScaleFactor = 1, mobile = false }));
            page.Receiver = core.GetDevToolsProtocolEventReceiver("Page.screencastFrame");
            page.Handler = (_, e) => OnScreencast(page, e.ParameterObjectAsJson);
            page.Receiver.DevToolsProtocolEventReceived += page.Handler;
            core.Navigate(page.Url);
            await core.CallDevToolsProtocolMethodAsync("Page.startScreencast",
                JsonSerializer.Serialize(new { format = "png", maxWidth = page.W, maxHeight = page.H, everyNthFrame = 1 }));
            HcLog.Trace(MODULE_ID, $"[FIP-WV] drawing {page.Url} at {page.W}x{page.H}");
            // The grace period counts from when the screencast was requested.
            page.LastFrame = Environment.TickCount64;
            // Checks once a second for a silent screencast.
            page.Watch = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000) };
            page.Watch.Tick += (_, _) => Watch(page);
            page.Watch.Start();
        }
        catch (Exception ex)
        {
            _log?.LogWarning(MODULE_ID, "FIPP-W002", $"FIP page {page.Url}: {ex.Message}");
            HcLog.Trace(MODULE_ID, $"[FIP-WV] {page.Url} failed: {ex.Message}");
        }
    }

    //switches the page to periodic captures once the screencast has been silent for ScreencastGraceMs. A live page keeps sending
    //frames and never reaches it.
    private void Watch(Page page)
    {
        if (page.Closed || page.Polling) return;
        if (Environment.TickCount64 - page.LastFrame < ScreencastGraceMs) return;
        page.Polling = true;
        // From here the same timer ticks every 100 ms and also runs Capture. Watch keeps being
        // called but returns at the Polling check.
        page.Watch.Interval = TimeSpan.FromMilliseconds(PollMs);
        page.Watch.Tick += async (_, _) => await Capture(page);
        HcLog.Trace(MODULE_ID, $"[FIP-WV] {page.Url}: no screencast, capturing instead");
    }

    private async Task Capture(Page page)
    {
        // Busy stays 1 from here until Deliver's finally clears it, so a capture and a screencast
        // frame never decode at the same time.
        if (page.Closed || page.Restarting || Interlocked.Exchange(ref page.Busy, 1) == 1) return;
        try
        {
            CoreWebView2? core = page.Web?.CoreWebView2;
            if (core is null)
            {
                Volatile.Write(ref page.Busy, 0);
                return;
            }
            using MemoryStream ms = new();
            await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, ms);
            byte[] png = ms.ToArray();
            _ = Task.Run(() => Deliver(page, png));
        }
        catch (InvalidOperationException ex) when (ex.Message.IndexOf("no longer valid", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            Volatile.Write(ref page.Busy, 0);
            BrowserGone(page, $"capture: {ex.Message}");
        }
        catch
        {
            Volatile.Write(ref page.Busy, 0);
        }
    }

    private void OnProcessFailed(Page page, CoreWebView2ProcessFailedEventArgs e)
    {
        CoreWebView2ProcessFailedKind kind = e.ProcessFailedKind;
        if (_log is not null) _log.LogWarning(MODULE_ID, "FIPP-W005", $"FIP page {page.Url}: WebView2 {kind} ({e.Reason}, exit code {e.ExitCode})");
        switch (kind)
        {
            case CoreWebView2ProcessFailedKind.RenderProcessExited:
            case CoreWebView2ProcessFailedKind.RenderProcessUnresponsive:
                // Only this page's renderer died, so only this page is restarted.
                break;
            case CoreWebView2ProcessFailedKind.BrowserProcessExited:
                //user data locked past the timeout, so WebView2 shut the browser down. The environment is the thing that is dead now,
                //so there is no reason to start the page again on top of it.
                BrowserGone(page, kind.ToString());
                return;
            default:
                return; //frame, gpu or utility process, the page's own renderer is unaffected
        }
        Restart(page, kind.ToString());
    }

    //The browser went under, so the environment holds nothing worth keeping. This drops it so Ready builds a new one and every page
    //gets built again. Only a page built on the current environment triggers this, so a late report from a page on an earlier one
    //doesn't restart everything again.
    private void BrowserGone(Page page, string why)
    {
        if (_disposed || page.Env is null || !ReferenceEquals(page.Env, _env)) return;
        // Clearing both makes the next Ready() call run Init again. Every restarted page then
        // awaits that one shared task.
        _env = null!;
        _ready = null!;
        foreach (Page p in _pages.Values) Restart(p, why);
    }

    private void Restart(Page page, string why)
    {
        if (page.Closed || page.Restarting || _disposed) return;
        //only the page still registered under this id is worth restarting. A page closed after the first failure shouldn't come back up.
        if (!_pages.TryGetValue(page.Id, out Page? current) || current != page) return;
        long now = Environment.TickCount64;
        // The window opens at the first restart and lasts 60000 ms. For example, restarts at 0 s,
        // 10 s and 20 s count 1 to 3. A fourth before 60 s gives 4, which is over 3, and the page
        // is torn down. After 60 s the count starts again.
        if (now - page.RestartWindowStart > RestartWindowMs)
        {
            page.RestartWindowStart = now;
            page.RecentRestarts = 0;
        }
        if (++page.RecentRestarts > MaxRestartsPerWindow)
        {
            _log?.LogWarning(MODULE_ID, "FIPP-W006", $"FIP page {page.Url}: WebView2 keeps failing ({why}), stopped drawing it. Reopen the page or restart HangarControl to try again");
            // The page stays registered but has no view until it is reopened.
            Teardown(page);
            return;
        }
        _log?.LogInfo(MODULE_ID, "FIPP-101", $"FIP page {page.Url}: restarting after WebView2 failure ({why})");
        page.Restarting = true;
        Teardown(page);
        // Resetting Polling lets the new view start in screencast mode. Clearing Busy keeps a
        // frame lost with the old view from blocking delivery forever.
        page.Polling = false;
        Volatile.Write(ref page.Busy, 0);
        page.Restarting = false;
        // Not awaited. Start catches its own exceptions.
        Start(page);
    }

    //Chromium only sends the next frame once the previous one is acknowledged, so every frame is acknowledged at once,
    //also one that is dropped because Deliver is still busy with the last.
    private void OnScreencast(Page page, string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            // The ack has to echo this id back.
            int session = root.GetProperty("sessionId").GetInt32();
            // The ack goes out before the Busy check, so dropped frames are acknowledged too. The
            // continuation runs only on a fault and reads the exception so it is never left
            // unobserved.
            _ = page.Web?.CoreWebView2?.CallDevToolsProtocolMethodAsync("Page.screencastFrameAck",
                JsonSerializer.Serialize(new { sessionId = session })).ContinueWith(
                    t => { _ = t.Exception; },
                    CancellationToken.None,
                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            // This is stamped even when the frame is dropped below, so a busy decoder never makes
            // Watch think the screencast has stopped.
            page.LastFrame = Environment.TickCount64;
            if (page.Closed || Interlocked.Exchange(ref page.Busy, 1) == 1) return;
            // A missing or null data field becomes an empty array, which Deliver drops.
            byte[] png = Convert.FromBase64String(root.GetProperty("data").GetString() ?? "");
            //the decode runs off this thread: CoreWebView2 delivers on the page's UI thread, which would stall it.
            Task.Run(() => Deliver(page, png));
        }
        catch (Exception ex)
        {
            _log?.LogWarning(MODULE_ID, "FIPP-W003", $"FIP page frame: {ex.Message}");
        }
    }

    private static void Deliver(Page page, byte[] png)
    {
        try
        {
            using SKCodec codec = SKCodec.Create(new MemoryStream(png));
            // A null codec, for example from empty data, drops the frame. The finally still clears
            // Busy.
            if (codec is null) return;
            SKImageInfo info = new(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
            using SKBitmap bitmap = new(info);
            SKCodecResult result = codec.GetPixels(info, bitmap.GetPixels());
            // IncompleteInput still delivers whatever rows were decoded.
            if (result is not SKCodecResult.Success and not SKCodecResult.IncompleteInput) return;
            // For example, 256x256 gives 256*256*4 = 262144 bytes.
            int len = info.Width * info.Height * 4;
            // The buffer only grows and is reused. The callback gets the same array every frame,
            // and after a shrink it may hold more bytes than width*height*4.
            if (page.Rgba.Length < len) page.Rgba = new byte[len];
            bitmap.GetPixelSpan()[..len].CopyTo(page.Rgba);
            // Closed is checked so no frame reaches the caller after Close.
            if (!page.Closed) page.OnFrame(info.Width, info.Height, page.Rgba);
        }
        catch (Exception ex)
        {
            _log?.LogWarning(MODULE_ID, "FIPP-W004", $"FIP page picture: {ex.Message}");
        }
        finally
        {
            // Busy is always cleared, whichever way decoding ended.
            Volatile.Write(ref page.Busy, 0);
        }
    }

    private void Teardown(Page page)
    {
        try
        {
            page.Watch?.Stop();
            page.Watch = null!;
            try { if (page.Receiver is not null && page.Handler is not null) page.Receiver.DevToolsProtocolEventReceived -= page.Handler; } catch { /* environment already gone */ }
            page.Receiver = null!;
            page.Handler = null!;
            try
            {
                if (page.FailedHandler is not null)
                {
                    CoreWebView2? core = page.Web?.CoreWebView2;
                    if (core is not null) core.ProcessFailed -= page.FailedHandler;
                }
            }
            catch { /* environment already gone */ }
            page.FailedHandler = null!;
            if (page.Web is not null)
            {
                // Removing the view lets the host window shrink to the remaining views.
                _stack?.Children.Remove(page.Web);
                page.Web.Dispose();
            }
        }
        catch { /* already gone */ }
        page.Web = null!;
    }

    public void Dispose()
    {
        Dispatcher? ui;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            ui = _ui;
        }
        // Marking every page closed stops timers and decodes still in flight from delivering.
        foreach (Guid id in _pages.Keys)
            if (_pages.TryRemove(id, out var page)) page.Closed = true;
        if (ui is null) return;
        //the UI thread's own WebView2 instances can't be closed from this one
        ui.InvokeAsync(() =>
        {
            try
            {
                // Each view is disposed on its own thread before the window closes.
                if (_stack is not null) foreach (object child in _stack.Children) (child as IDisposable)?.Dispose();
                _host?.Close();
            }
            catch { /* already gone */ }
            // This ends Dispatcher.Run, which lets the renderer thread exit.
            ui.InvokeShutdown();
        });
    }

    private sealed class Page
    {
        public Guid Id;
        public int W, H;
        public Action<int, int, byte[]> OnFrame = (_, _, _) => { };
        public WebView2? Web;
        public CoreWebView2DevToolsProtocolEventReceiver? Receiver;
        public EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs>? Handler;
        public DispatcherTimer? Watch;
        public long LastFrame;
        public bool Polling;
        //ack loop and capture both call Deliver, which must stay one at a time because it reuses the RGBA buffer.
        public int Busy;
        public byte[] Rgba = Array.Empty<byte>();
        public string Url = "";
        //set when the page is closed, so work still in flight for it stops
        public bool Closed;
        //the handler hooked on Web.CoreWebView2, kept so Teardown can unhook it before the view is disposed
        public EventHandler<CoreWebView2ProcessFailedEventArgs>? FailedHandler;
        //avoids reacting while the page is still being stood up after a restart.
        public bool Restarting;
        public int RecentRestarts;
        public long RestartWindowStart;
        //env this page's WebView2 was built from, so a closed browser can be told from one that never got going
        public CoreWebView2Environment? Env;
    }
}
