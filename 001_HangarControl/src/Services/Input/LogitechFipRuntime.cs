using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using HangarControl.Devices.LogitechFip;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.LogitechFip;
using HangarControl.Services.LogitechSwitchPanel;

namespace HangarControl.Services.Input;

/// <summary>
/// Drives the configured Logitech FIP panels. Each panel runs its pages (Touch Panel, screen
/// region, image, clock, PC stats), painted on the host and sent to the panel as a frame;
/// Touch Panel pages are loaded in a shared off-screen renderer and shown as a picture.
/// </summary>
public sealed class LogitechFipRuntime
{
    public static LogitechFipRuntime Instance { get; } = new();

    private static readonly HangarControl.Diagnostics.Interfaces.ILogService _log = App.Logger;

    private const string MODULE_ID = "LogitechFipRuntime";

    private readonly object _gate = new();
    private readonly Dictionary<string, PanelRun> _runs = new(System.StringComparer.OrdinalIgnoreCase);
    private bool _hooked;
    private Guid _profileId = Guid.Empty;

    private LogitechFipRuntime()
    {
    }

    /// <summary>
    /// The profile the FIPs are running for, or Guid.Empty.
    /// </summary>
    public Guid ActiveProfileId { get { lock (_gate) return _profileId; } }

    /// <summary>Starts the FIPs for a profile and puts up whatever is configured right now.</summary>
    public void StartForProfile(Guid profileId)
    {
        // Always follow the services engine, so the FIPs keep up with the profile it runs.
        FollowServices();
        try
        {
            FipManager.Instance.EnsureStarted();
            lock (_gate)
            {
                // DevicesChanged is only subscribed once, however often a profile is started.
                if (!_hooked) { FipManager.Instance.DevicesChanged += OnDevicesChanged; _hooked = true; }
                // For the same profile the runs are kept and Reconcile just re-applies the setup
                // to them.
                if (_profileId != profileId) StopRuns();
                _profileId = profileId;
                Reconcile();
            }
        }
        catch (Exception ex) { _log?.LogError(MODULE_ID, "FIPR-E001", "FIPs could not be started for the profile", ex); }
    }

    /// <summary>
    /// Checks the services engine every two seconds, so the FIPs follow the profile it runs
    /// instead of waiting for the profile to change.
    /// </summary>
    public void FollowServices()
    {
        lock (_gate)
        {
            // The timer is created only once; the first check comes two seconds after the first
            // call.
            _follow ??= new Timer(_ => Follow(), null, 2000, 2000);
        }
    }

    // A different running profile restarts the FIPs for it - or, with none running, the
    // panels go back to showing their number. A mismatch is only acted on the second time in a row.
    private Timer? _follow;
    private int _following;
    private int _mismatches;

    private void Follow()
    {
        // One at a time - a switch of several seconds must not pile up the next.
        if (Interlocked.Exchange(ref _following, 1) == 1) return;
        try
        {
            var engine = GlobalInputRuntime.Instance;
            // Services that aren't running count as no profile, which stops the FIPs.
            var running = engine.IsRunning ? engine.ActiveProfileId : Guid.Empty;
            Guid owned;
            lock (_gate)
            {
                owned = _profileId;
            }

            // Any tick where the profiles match resets the count.
            if (running == owned) { _mismatches = 0; return; }
            if (++_mismatches < 2) return;
            _mismatches = 0;

            _log?.LogInfo(MODULE_ID, "FIPR-101",
                running == Guid.Empty
                    ? "Services stopped: FIPs back to their number"
                    : $"FIPs following the running profile {running:D}");
            if (running == Guid.Empty) Stop();
            else StartForProfile(running);
        }
        catch (Exception ex)
        {
            _log?.LogWarning(MODULE_ID, "FIPR-W005", $"FIP follow: {ex.Message}");
        }
        finally
        {
            Volatile.Write(ref _following, 0);
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            StopRuns();
            _profileId = Guid.Empty;
            ShowIdleOnFree();
        }

        // The renderer is disposed only after the runs have been disposed, since disposing a run
        // closes its tabs through this renderer; _gate is released before _rendererGate is taken.
        lock (_rendererGate)
        {
            _renderer?.Dispose();
            _renderer = null;
        }
    }

    /// <summary>Runs when a panel's configuration is saved, to put its pages up.</summary>
    public void ReloadConfigurations()
    {
        lock (_gate)
        {
            // With no profile running, a saved configuration only refreshes the idle pictures.
            if (_profileId != Guid.Empty) { Reconcile(); return; }
            ShowIdleOnFree();
        }
    }

    /// <summary>Numbers the panels so a row can be matched to the one on the desk.</summary>
    public void IdentifyAll()
    {
        var devices = FipManager.Instance.Devices;
        var panels = LogitechFipStore.PanelsFor(devices.Select(d => d.Serial));
        using var painter = new FipPainter();
        var frame = new byte[230400];
        foreach (var device in devices)
        {
            var panel = panels[device.Serial];
            painter.DrawIdentify(panel.Number, panel.Name);
            painter.CopyFrame(frame);
            device.ShowFor(frame, 5000);
        }
    }

    private void OnDevicesChanged()
    {
        lock (_gate)
        {
            // A panel added or removed is picked up at once; with no profile the panels only show
            // idle pictures.
            if (_profileId != Guid.Empty) { Reconcile(); return; }
            ShowIdleOnFree();
        }
    }

    private void StopRuns()
    {
        foreach (var run in _runs.Values) run.Dispose();
        _runs.Clear();
    }

    private void Reconcile()
    {
        var state = new LogitechFipStore().Load(_profileId);
        var devices = FipManager.Instance.Devices;
        var panels = LogitechFipStore.PanelsFor(devices.Select(d => d.Serial));

        // Finish with the panels that have gone.
        foreach (var serial in _runs.Keys.ToList())
        {
            var run = _runs[serial];
            var device = devices.FirstOrDefault(d => string.Equals(d.Serial, serial, StringComparison.OrdinalIgnoreCase));
            var wanted = device is not null && IsEnabled(state, serial);
            // A run is also replaced when its serial is still present but the FipDevice object
            // differs; the old run's handlers and thread belong to the old object.
            if (device is null || !wanted || !ReferenceEquals(run.Device, device))
            {
                run.Dispose();
                _runs.Remove(serial);
            }
        }

        foreach (var device in devices)
        {
            if (!IsEnabled(state, device.Serial)) continue;
            // An enabled panel with no saved setup still gets a run, with a default FipSetup.
            state.Panels.TryGetValue(device.Serial, out var setup);
            setup ??= new FipSetup();

            if (!_runs.TryGetValue(device.Serial, out var run))
            {
                run = new PanelRun(this, device);
                _runs[device.Serial] = run;
                // The setup is applied before the thread starts, so its first paint already has
                // the pages.
                run.Apply(setup, panels[device.Serial]);
                run.Start();
            }
            else
            {
                // An existing run keeps its thread; only its configuration is swapped.
                run.Apply(setup, panels[device.Serial]);
            }
        }

        // Any panel left without a run still shows the counter.
        ShowIdle(devices, panels);

        _log?.LogVerbose(MODULE_ID, "FIPR-100", $"FIP runtime: {_runs.Count} of {devices.Count} FIP(s) active");
    }

    private static bool IsEnabled(LogitechFipStore.State state, string serial)
    {
        // EnabledDevices holds provider ids, not serials, so the serial is turned into one first.
        var id = LogitechFipProvider.IdFor(serial);
        // Only the panels the profile ticked are run.
        return state.EnabledDevices.Any(d => string.Equals(d, id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Shows the idle picture on the panels that have nothing driving them.</summary>
    private void ShowIdleOnFree()
    {
        var devices = FipManager.Instance.Devices;
        ShowIdle(devices, LogitechFipStore.PanelsFor(devices.Select(d => d.Serial)));
    }

    /// <summary>Shows each panel without a run its number and name.</summary>
    private void ShowIdle(List<FipDevice> devices, Dictionary<string, FipPanelInfo> panels)
    {
        using var painter = new FipPainter();
        var frame = new byte[230400];
        foreach (var device in devices)
        {
            // Panels with a run are left alone; their own thread paints them.
            if (_runs.ContainsKey(device.Serial)) continue;
            var panel = panels[device.Serial];
            painter.DrawIdle(panel.Number, panel.Name, panel.Rotation);
            painter.CopyFrame(frame);
            device.Show(frame);
            // The button LEDs go dark, or the last profile's would stay lit.
            device.SetLeds(new bool[6]);
        }
    }

    // The touch renderer is shared across the panels and started on first use - pages
    // without a Touch Panel shouldn't all ask for a headless browser.
    private readonly object _rendererGate = new();
    private FipPageRenderer? _renderer;

    private bool OpenTab(Guid id, string url, int width, int height, Action<int, int, byte[]> onFrame)
    {
        lock (_rendererGate)
        {
            if (_renderer is null) _renderer = new FipPageRenderer();
            _renderer.Open(id, url, width, height, onFrame);
            return true;
        }
    }

    private void CloseTab(Guid id)
    {
        lock (_rendererGate) _renderer?.Close(id);
    }

    private string RendererProblem
    {
        // An empty string means no problem, including before the renderer has been created.
        get { lock (_rendererGate) return _renderer?.Problem ?? ""; }
    }

    private sealed class TouchView
    {
        public bool Tab;
        public int Port;
        public int CanvasW;
        public int CanvasH;
        public SkiaSharp.SKBitmap? Bitmap;
        public long LastWanted;
        public bool SaidWaiting;
        /// <summary>
        /// The Said flags make each trace message appear at most once per view.
        /// </summary>
        public bool SaidProblem;
        public bool SaidFirstFrame;
        public readonly object Gate = new();
    }

    /// <summary>One panel being driven: its own thread, painter and copy of the configuration.</summary>
    private sealed class PanelRun : IDisposable
    {
        private const int ConditionMs = 250;

        // A tab nobody has looked at for a minute is closed.
        private const int TabIdleMs = 60_000;

        private readonly LogitechFipRuntime _owner;
        public FipDevice Device { get; }

        private readonly object _state = new();
        private readonly AutoResetEvent _wake = new(false);
        private readonly byte[] _frame = new byte[230400];
        private int _index;
        /// <summary>
        /// Page to go back to when a warning clears; -1 in _warningIndex means no warning is up.
        /// </summary>
        private int _returnIndex;
        private volatile bool _stop;
        private bool _baselined;
        private int _imageIndex;
        private float _imageScroll;
        private string? _imageKey;
        private Thread? _thread;
        /// <summary>
        /// Starts dirty so the loop paints as soon as it starts.
        /// </summary>
        private int _dirty = 1;

        // CPU needs two readings a time apart, and the first one has nothing to be a time apart from.
        private long _cpuIdle, _cpuTotal;
        private double _cpuPercent;

        // Touch Panel tabs, one renderer view per page id.
        private readonly Dictionary<Guid, TouchView> _touch = new();
        /// <summary>
        /// Last value per page; a page with no entry counts as false.
        /// </summary>
        private readonly Dictionary<Guid, bool> _lastCondition = new();
        /// <summary>
        /// Concurrent because presses, releases and Dispose can run on different threads.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _heldChords = new(System.StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<Guid, SkiaSharp.SKBitmap> _imageCache = new();
        private string? _imageLoadedPath;

        // The panel's conditions, parsed once per configuration rather than on every evaluation.
        private Dictionary<Guid, ButtonBindingStore.ConditionSpec?> _autoConditions = new();
        private Dictionary<string, ButtonBindingStore.ConditionSpec?> _ledConditions = new();
        private List<FipPage> _pages = new();
        private FipPanelInfo _info = new();
        private int _warningIndex = -1;
        private List<string> _imageFiles = new();

        public PanelRun(LogitechFipRuntime owner, FipDevice device)
        {
            _owner = owner;
            Device = device;
            device.ControlChanged += OnControl;
            device.PageNavigated += OnPageNav;
        }

        public void Start()
        {
            _thread = new Thread(Loop) { IsBackground = true, Name = "FIP screen " + Device.Serial };
            _thread.Start();
        }

        public void Apply(FipSetup setup, FipPanelInfo info)
        {
            var conditions = new Dictionary<Guid, ButtonBindingStore.ConditionSpec?>();
            var ledConditions = new Dictionary<string, ButtonBindingStore.ConditionSpec?>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var page in setup.Pages)
            {
                // Pages with auto-show off or no variable get null and are never evaluated.
                conditions[page.Id] = page.AutoShow == FipAutoShow.Off || string.IsNullOrWhiteSpace(page.AutoVariable)
                    ? null
                    : DeviceLayerStore.ParseCondition(page.AutoVariable, page.AutoOperator, page.AutoValue);

                // Subscribe the sim variable so it is there to be read.
                WatchVariable(page.AutoVariable);

                foreach (var (control, look) in page.Looks)
                {
                    if (look.LedMode != FipLedMode.Condition || string.IsNullOrWhiteSpace(look.LedVariable)) continue;
                    // The key is page id plus control, so the same button can have a different LED
                    // rule on each page.
                    ledConditions[$"{page.Id:N}|{control}"] = DeviceLayerStore.ParseCondition(
                        look.LedVariable, look.LedOperator, look.LedValue);
                    WatchVariable(look.LedVariable);
                }
            }

            lock (_state)
            {
                var current = _index >= 0 && _index < _pages.Count ? _pages[_index].Id : (Guid?)null;
                var warning = _warningIndex >= 0 && _warningIndex < _pages.Count ? _pages[_warningIndex].Id : (Guid?)null;
                var backTo = _returnIndex >= 0 && _returnIndex < _pages.Count ? _pages[_returnIndex].Id : (Guid?)null;

                // Close the views of pages that are no longer a Touch Panel page for the same panel.
                foreach (var id in _touch.Keys.ToList())
                {
                    var page = setup.Pages.FirstOrDefault(p => p.Id == id);
                    var view = _pages.FirstOrDefault(p => p.Id == id);
                    // The old page with the same id is compared, so a tab is closed when its page
                    // was deleted, stopped being a Touch Panel page, or now points at a different
                    // Touch Panel.
                    if (page is null || page.Kind != FipPageKind.TouchPanel || view is null || view.TouchPanelId != page.TouchPanelId)
                        CloseTouch(id);
                }

                _pages = setup.Pages;
                _info = info;
                _autoConditions = conditions;
                _ledConditions = ledConditions;
                // The current, warning and return pages are found again by id, so a reload keeps
                // the same page up even when pages were added or reordered; a page that has gone
                // falls back to the given index.
                _index = IndexOf(current, 0);
                _warningIndex = IndexOf(warning, -1);
                _returnIndex = IndexOf(backTo, 0);
                // Clearing the key makes the next image paint list the files again and restart at
                // the first picture.
                _imageKey = null; // reload the picture
            }
            MarkDirty();
        }

        private int IndexOf(Guid? id, int fallback)
        {
            // With no id, or an id no longer found, a fallback past the end becomes 0, or -1 when
            // there are no pages. For example, fallback 0 with zero pages gives -1; the warning's
            // fallback of -1 stays -1.
            if (id is null) return fallback >= _pages.Count ? _pages.Count > 0 ? 0 : -1 : fallback;
            var found = _pages.FindIndex(p => p.Id == id.Value);
            return found >= 0 ? found : fallback >= _pages.Count ? _pages.Count > 0 ? 0 : -1 : fallback;
        }

        private static void WatchVariable(string variable)
        {
            if (string.IsNullOrWhiteSpace(variable)) return;
            // Only variables starting with "A:" are subscribed, without the prefix and trimmed;
            // the returned task is not awaited and errors are ignored.
            if (!variable.StartsWith("A:", System.StringComparison.OrdinalIgnoreCase)) return;
            try
            {
                _ = SimConnect.SimConnectService.Instance.SimVarReader.SubscribeAsync(
                    variable[2..].Trim(), "number");
            }
            catch { }
        }

        private void MarkDirty()
        {
            Interlocked.Exchange(ref _dirty, 1);
            _wake.Set();
        }

        private void Loop()
        {
            using var painter = new FipPainter();
            long nextConditions = 0, nextPaint = 0;
            while (!_stop)
            {
                var now = Environment.TickCount64;
                try
                {
                    if (now >= nextConditions)
                    {
                        EvaluateConditions();
                        UpdateLeds(now);
                        RetireTabs(now);
                        nextConditions = now + ConditionMs;
                    }

                    if (Interlocked.Exchange(ref _dirty, 0) == 1 || now >= nextPaint)
                    {
                        var wantedDelay = Paint(painter, now);
                        // The next paint is timed from after the paint, so a slow grab or draw
                        // doesn't eat into the interval.
                        nextPaint = Environment.TickCount64 + wantedDelay;
                    }
                }
                catch (Exception ex)
                {
                    _log?.LogWarning(MODULE_ID, "FIPR-W002", $"FIP {Device.Serial}: {ex.Message}");
                    // After a failure the panel isn't repainted for a second, so a repeating error
                    // doesn't spin the loop.
                    nextPaint = Environment.TickCount64 + 1000;
                }

                // The wait is capped at ConditionMs so conditions and LEDs keep their pace, and
                // MarkDirty's event cuts it short for an early repaint.
                var sleep = Math.Min(nextConditions, nextPaint) - Environment.TickCount64;
                if (sleep > 0) _wake.WaitOne((int)Math.Min(sleep, ConditionMs));
            }
        }

        /// <summary>Paints the current page and sends it; returns how long it is happy with before the next.</summary>
        private int Paint(FipPainter painter, long now)
        {
            FipPage? page;
            FipPanelInfo info;
            bool inWarning;
            lock (_state)
            {
                page = _index >= 0 && _index < _pages.Count ? _pages[_index] : null;
                info = _info;
                // Warning mode only applies while the warning page is the one on screen.
                inWarning = _warningIndex >= 0 && _warningIndex == _index;
            }

            painter.Clear();
            var interval = 1000;

            if (page is null)
            {
                // A run with no pages shows the idle picture instead of a blank screen.
                painter.DrawIdle(info.Number, string.IsNullOrWhiteSpace(info.Name) ? "No pages set up" : info.Name, info.Rotation);
            }
            else
            {
                switch (page.Kind)
                {
                    case FipPageKind.TouchPanel:
                        DrawTouch(painter, page, info, now);
                        break;
                    case FipPageKind.ScreenRegion:
                        DrawRegion(painter, page, info);
                        // 1 to 25 frames a second gives 1000 ms down to 40 ms between grabs.
                        interval = 1000 / Math.Clamp(page.RegionFps, 1, 25);
                        break;
                    case FipPageKind.Image:
                        DrawImage(painter, page, info);
                        break;
                    case FipPageKind.Clock:
                        painter.DrawClock(DateTime.Now, DateTime.UtcNow, info.Rotation);
                        interval = ConditionMs; // the seconds move
                        break;
                    case FipPageKind.PcStats:
                        DrawStats(painter, info);
                        break;
                }

                if (page.ShowLabels)
                {
                    // A bound button without a label stays unlabelled. A page shortcut button only gets
                    // its page name when it has nothing bound of its own - a button doing a real job
                    // already says what it is.
                    var labels = new Dictionary<int, string>();
                    for (var i = 0; i < 6; i++)
                    {
                        var control = "S" + (i + 1);
                        if (page.Looks.TryGetValue(control, out var look) && !string.IsNullOrWhiteSpace(look.Label))
                            labels[i] = look.Label;
                        else if (!page.Bindings.ContainsKey(control))
                        {
                            var nav = PageOnButton(control);
                            if (nav is not null) labels[i] = nav.Name;
                        }
                    }
                    if (labels.Count > 0) painter.DrawButtonLabels(labels);
                }
            }

            if (inWarning)
            {
                // Flashing keeps the panel drawing on its own schedule too, not only on change.
                if (now % 1000 < 500) painter.DrawWarningBorder();
                // Repainting every 250 ms makes the border change on each half-second.
                interval = Math.Min(interval, ConditionMs);
            }

            painter.CopyFrame(_frame);
            Device.Show(_frame);
            return interval;
        }

        /// <summary>
        /// A Touch Panel page is the page the running Touch Panel serves, loaded as a tab in the
        /// shared off-screen renderer and shown as a picture.
        /// </summary>
        private void DrawTouch(FipPainter painter, FipPage page, FipPanelInfo info, long now)
        {
            var panel = page.TouchPanelId is Guid id
                ? TouchPanel.TouchPanelRuntime.Instance.GetRunningPanelConfigs().FirstOrDefault(c => c.Id == id)
                : null;
            if (panel is null)
            {
                painter.DrawMessage(page.Name, page.TouchPanelId is null
                    ? "Pick a Touch Panel for this page."
                    : "This Touch Panel isn't running in this profile.", info.Rotation);
                return;
            }

            TouchView view;
            lock (_state)
            {
                if (!_touch.TryGetValue(page.Id, out view!))
                {
                    view = new TouchView();
                    _touch[page.Id] = view;
                }
            }
            // Marks the tab as in use so RetireTabs leaves it open.
            view.LastWanted = now;

            // The same canvas the editor designs on, drawn at least 800 wide.
            var canvasW = Math.Max(16, panel.Width + panel.CanvasMargin * 2);
            var canvasH = Math.Max(16, panel.Height + panel.CanvasMargin * 2);
            // Narrow canvases are scaled up to 800 wide, wider ones stay at scale 1. For example,
            // a 400x300 panel with margin 10 makes a 420x320 canvas, scale about 1.905, and an
            // 800x610 frame.
            var render = Math.Max(1.0, 800.0 / canvasW);
            var frameW = (int)Math.Round(canvasW * render);
            var frameH = (int)Math.Round(canvasH * render);

            // The Touch Panel's web server can start a little after the panel does; the tab is
            // opened once it is up.
            var live = TouchPanel.TouchPanelRuntime.Instance.IsPanelServerRunning(panel.Id);
            if (!live && !view.SaidWaiting)
            {
                view.SaidWaiting = true;
                HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[FIP-TP] {Device.Serial} '{page.Name}': waiting for Touch Panel '{panel.Name}' to start on port {panel.Port}");
            }
            // A tab is reopened when the Touch Panel moved to another port or the frame size
            // changed, but only while its server is up.
            if ((!view.Tab || view.Port != panel.Port || view.CanvasW != frameW || view.CanvasH != frameH) && live)
            {
                view.Port = panel.Port;
                view.CanvasW = frameW;
                view.CanvasH = frameH;
                // The lambda takes this view object, so frames from the tab go to it and not to
                // whatever _touch holds later.
                var capture = view;
                var url = $"http://localhost:{panel.Port}/?hcvr={page.Id:N}&nodraw=1";
                HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[FIP-TP] {Device.Serial} '{page.Name}': opening {url} at {frameW}x{frameH}");
                view.Tab = _owner.OpenTab(page.Id, url, frameW, frameH, (w, h, rgba) => OnTouchFrame(capture, w, h, rgba));
            }

            // The frame callback can replace or dispose the bitmap, so it is only drawn while its
            // gate is held.
            lock (view.Gate)
            {
                if (view.Bitmap is not null)
                {
                    painter.DrawPicture(view.Bitmap, null, info.Rotation);
                    return;
                }
            }
            var problem = _owner.RendererProblem;
            if (problem.Length > 0 && !view.SaidProblem)
            {
                view.SaidProblem = true;
                HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[FIP-TP] renderer problem: {problem}");
            }
            // Until the first frame comes, the page shows "Loading..." or the renderer's problem.
            painter.DrawMessage(page.Name, string.IsNullOrEmpty(problem) ? "Loading..." : problem, info.Rotation);
        }

        private void OnTouchFrame(TouchView view, int width, int height, byte[] rgba)
        {
            if (!view.SaidFirstFrame)
            {
                view.SaidFirstFrame = true;
                HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[FIP-TP] {Device.Serial}: first picture {width}x{height}");
            }
            lock (view.Gate)
            {
                if (view.Bitmap is null || view.Bitmap.Width != width || view.Bitmap.Height != height)
                {
                    view.Bitmap?.Dispose();
                    view.Bitmap = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(width, height, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Unpremul));
                }
                // rgba must hold at least width × height × 4 bytes; the bitmap is only recreated
                // when the size changes.
                Marshal.Copy(rgba, 0, view.Bitmap.GetPixels(), width * height * 4);
            }
            MarkDirty();
        }

        /// <summary>Tabs nobody has looked at for a while are put away.</summary>
        private void RetireTabs(long now)
        {
            lock (_state)
            {
                var keep = _index >= 0 && _index < _pages.Count ? _pages[_index].Id : Guid.Empty;
                foreach (var (id, view) in _touch.ToList())
                {
                    if (id == keep || !view.Tab) continue;
                    // The page on screen never has its tab retired. A retired view keeps its last
                    // picture, which is shown until DrawTouch opens the tab again.
                    if (now - view.LastWanted <= TabIdleMs) continue;
                    _owner.CloseTab(id);
                    view.Tab = false;
                }
            }
        }

        private void CloseTouch(Guid id)
        {
            // Runs under _state from Apply and Dispose; the bitmap is also freed under its own
            // gate, away from a frame being written.
            if (!_touch.Remove(id, out var view)) return;
            _owner.CloseTab(id);
            lock (view.Gate)
            {
                view.Bitmap?.Dispose();
                view.Bitmap = null;
            }
        }

        /// <summary>A region of the desktop, grabbed and shown. Almost any gauge is one of these.</summary>
        private void DrawRegion(FipPainter painter, FipPage page, FipPanelInfo info)
        {
            if (page.RegionWidth <= 0 || page.RegionHeight <= 0)
            {
                painter.DrawMessage(page.Name, "Pick a part of the screen for this page.", info.Rotation);
                return;
            }

            using var grab = new System.Drawing.Bitmap(page.RegionWidth, page.RegionHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = System.Drawing.Graphics.FromImage(grab))
                g.CopyFromScreen(page.RegionX, page.RegionY, 0, 0, new System.Drawing.Size(page.RegionWidth, page.RegionHeight));

            // Format32bppArgb is BGRA in memory, so the rows copy straight into a BGRA bitmap.
            var locked = grab.LockBits(new System.Drawing.Rectangle(0, 0, page.RegionWidth, page.RegionHeight),
                System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                using var bitmap = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(
                    page.RegionWidth, page.RegionHeight, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Opaque));
                // Rows are copied one at a time because the grab's Stride and the SKBitmap's
                // RowBytes need not be equal; only width × 4 bytes per row are pixels, for example
                // 400 bytes for a 100-pixel region.
                var row = new byte[page.RegionWidth * 4];
                for (var y = 0; y < page.RegionHeight; y++)
                {
                    Marshal.Copy(locked.Scan0 + y * locked.Stride, row, 0, row.Length);
                    Marshal.Copy(row, 0, bitmap.GetPixels() + y * bitmap.RowBytes, row.Length);
                }
                painter.DrawPicture(bitmap, null, info.Rotation);
            }
            finally
            {
                grab.UnlockBits(locked);
            }
        }

        /// <summary>One picture, or a folder of them with two dials to move through them.</summary>
        private void DrawImage(FipPainter painter, FipPage page, FipPanelInfo info)
        {
            SkiaSharp.SKBitmap? image;
            float scroll;
            lock (_state)
            {
                // Back to the first picture when the page or its path changes.
                if (_imageKey != page.Id.ToString("N") + page.ImagePath)
                {
                    // The key is page id plus path, so a change to either resets the index, scroll
                    // and file list.
                    _imageKey = page.Id.ToString("N") + page.ImagePath;
                    _imageIndex = 0;
                    _imageScroll = 0;
                    _imageFiles = FindImages(page.ImagePath);
                }
                // The index is clamped because the folder may hold fewer files than before.
                image = LoadImage(page.Id, _imageFiles.Count > 0 ? _imageFiles[Math.Clamp(_imageIndex, 0, _imageFiles.Count - 1)] : null);
                scroll = _imageScroll;
            }
            if (image is null)
            {
                painter.DrawMessage(page.Name, "Pick an image or a folder of images for this page.", info.Rotation);
                return;
            }

            // A picture taller than the panel's shape is shown a window at a time and scrolled.
            var (windowW, windowH) = FipPainter.UsableSize(info.Rotation);
            // The visible height is the image width times the window's aspect ratio. For example,
            // a 200x100 window on a 1000x3000 image shows 500 rows, and the scroll is kept between
            // 0 and 2500.
            var viewH = image.Width * (float)windowH / windowW;
            if (viewH >= image.Height)
            {
                painter.DrawPicture(image, null, info.Rotation);
                return;
            }
            var maxY = image.Height - viewH;
            scroll = Math.Clamp(scroll, 0, maxY);
            // The clamped scroll is written back so dial turns past either end don't pile up.
            lock (_state) _imageScroll = scroll;
            painter.DrawPicture(image, new SkiaSharp.SKRect(0, scroll, image.Width, scroll + viewH), info.Rotation);
        }

        /// <summary>Decodes the picture off disk on demand, so a big folder of pictures doesn't sit in memory.</summary>
        private SkiaSharp.SKBitmap? LoadImage(Guid pageId, string? path)
        {
            // The path is checked too because the cache key is the page alone; moving through a
            // folder changes the path on the same page.
            if (path == _imageLoadedPath && _imageCache.TryGetValue(pageId, out var known)) return known;

            // One at a time - decoded bitmaps accumulate otherwise.
            foreach (var old in _imageCache.Values) old?.Dispose();
            _imageCache.Clear();
            _imageLoadedPath = path;

            SkiaSharp.SKBitmap? decoded = null;
            try { if (path is not null) decoded = SkiaSharp.SKBitmap.Decode(path); }
            catch (Exception ex) { _log?.LogWarning(MODULE_ID, "FIPR-W003", $"FIP image: {ex.Message}"); }
            // A failed decode is cached as null, so the same path isn't decoded again on every
            // paint until it changes.
            _imageCache[pageId] = decoded;
            return decoded;
        }

        private static List<string> FindImages(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return new List<string>();
            try
            {
                if (System.IO.File.Exists(path)) return new List<string> { path };
                if (System.IO.Directory.Exists(path))
                    return System.IO.Directory.GetFiles(path)
                        .Where(f => new[] { ".png", ".jpg", ".jpeg", ".bmp" }.Contains(System.IO.Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
                        .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                        .ToList();
            }
            catch { }
            return new List<string>();
        }

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetSystemTimes(out FileTime idle, out FileTime kernel, out FileTime user);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

        private struct FileTime
        {
            public uint Low, High;
            /// <summary>
            /// Joins the two 32-bit halves into one 64-bit count.
            /// </summary>
            public long Value => ((long)High << 32) | Low;
        }
        private struct MEMORYSTATUSEX
        {
            public uint dwLength, dwMemoryLoad;
            public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
        }

        private void DrawStats(FipPainter painter, FipPanelInfo info)
        {
            if (GetSystemTimes(out var idle, out var kernel, out var user))
            {
                var i = idle.Value;
                var total = kernel.Value + user.Value;
                var di = i - _cpuIdle;
                var dt = total - _cpuTotal;
                // Busy share is (total − idle) / total over the time between two readings. For
                // example, 1000 ticks with 250 idle gives 75%. Until the second reading the value
                // stays 0.
                if (_cpuTotal != 0 && dt > 0) _cpuPercent = Math.Clamp(100.0 * (dt - di) / dt, 0, 100);
                _cpuIdle = i;
                _cpuTotal = total;
            }
            // dwLength has to be set to the struct size before the call.
            var ms = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            double totalGb = 0, usedGb = 0, load = 0;
            if (GlobalMemoryStatusEx(ref ms))
            {
                // 1073741824 bytes per GiB, so 17179869184 bytes shows as 16.0.
                totalGb = ms.ullTotalPhys / 1073741824.0;
                usedGb = (ms.ullTotalPhys - ms.ullAvailPhys) / 1073741824.0;
                load = ms.dwMemoryLoad;
            }
            painter.DrawPcStats(_cpuPercent, load, usedGb, totalGb, info.Rotation);
        }

        // Pages that turn themselves up when their condition becomes true; a warning page
        // also goes away again when it turns false.
        private void EvaluateConditions()
        {
            List<FipPage> pages;
            Dictionary<Guid, ButtonBindingStore.ConditionSpec?> conditions;
            lock (_state)
            {
                // The lists are taken under the lock and evaluated outside it; Apply replaces them
                // with new objects rather than changing them in place.
                pages = _pages;
                conditions = _autoConditions;
            }

            for (var i = 0; i < pages.Count; i++)
            {
                var page = pages[i];
                // Pages with auto-show off or with no parsed condition are skipped.
                if (page.AutoShow == FipAutoShow.Off || !conditions.TryGetValue(page.Id, out var spec) || spec is null) continue;
                bool value;
                // A condition that throws is skipped without touching its last value, so it can
                // still trigger once it reads again.
                try { value = DeviceLayerGate.EvaluateCondition(spec); }
                catch { continue; }

                _lastCondition.TryGetValue(page.Id, out var last);
                _lastCondition[page.Id] = value;

                // Only the change to true turns the page, and not on the first reading unless it
                // is a warning - a panel that opens with the condition already true stays put.
                if (value && !last)
                {
                    // The first pass only records a baseline for ordinary pages, but a warning
                    // whose condition is already true is raised straight away.
                    if (_baselined || page.AutoShow == FipAutoShow.Warning)
                    {
                        lock (_state)
                        {
                            // The pages can have been replaced while the condition was read.
                            if (i >= _pages.Count || !ReferenceEquals(_pages[i], page)) continue;
                            if (page.AutoShow == FipAutoShow.Warning)
                            {
                                // The return page is only taken when no warning is up, so a second
                                // warning still goes back to the page shown before the first.
                                if (_warningIndex < 0) _returnIndex = _index;
                                _warningIndex = i;
                            }
                            _index = i;
                        }
                        ResetPageState();
                    }
                }
                else if (!value && last && page.AutoShow == FipAutoShow.Warning)
                {
                    lock (_state)
                    {
                        // Only the warning that is currently up clears itself; a false condition
                        // on another warning page changes nothing.
                        if (_warningIndex == i)
                        {
                            _warningIndex = -1;
                            _index = _returnIndex >= 0 && _returnIndex < _pages.Count ? _returnIndex : 0;
                        }
                    }
                    ResetPageState();
                }
            }
            _baselined = true;
        }

        /// <summary>The page a shortcut button turns to, or none.</summary>
        private FipPage? PageOnButton(string control)
        {
            lock (_state)
                return _pages.FirstOrDefault(p => string.Equals(p.Button, control, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>A page turned to starts at the top of its picture.</summary>
        private void ResetPageState()
        {
            lock (_state) _imageScroll = 0;
            MarkDirty();
        }

        /// <summary>
        /// The button LEDs of the page on screen - or all flashing together while a warning page is up.
        /// </summary>
        private void UpdateLeds(long now)
        {
            var leds = new bool[6];
            FipPage? page;
            bool warning;
            Dictionary<string, ButtonBindingStore.ConditionSpec?> conditions;
            lock (_state)
            {
                page = _index >= 0 && _index < _pages.Count ? _pages[_index] : null;
                warning = _warningIndex >= 0 && _warningIndex == _index;
                conditions = _ledConditions;
            }
            if (warning)
            {
                // All six LEDs flash together during a warning, whatever the page's own rules.
                var on = now % 1000 < 500;
                for (var i = 0; i < leds.Length; i++) leds[i] = on;
            }
            else if (page is not null)
            {
                for (var i = 0; i < leds.Length; i++)
                {
                    var control = "S" + (i + 1);
                    page.Looks.TryGetValue(control, out var look);
                    leds[i] = (look?.LedMode ?? FipLedMode.WhenBound) switch
                    {
                        FipLedMode.On => true,
                        FipLedMode.Off => false,
                        FipLedMode.Condition =>
                            conditions.TryGetValue($"{page.Id:N}|{control}", out var spec) && spec is not null &&
                            SafeEvaluate(spec),
                        _ => page.Bindings.ContainsKey(control) || PageOnButton(control) is not null,
                    };
                }
            }

            Device.SetLeds(leds);
        }

        private static bool SafeEvaluate(ButtonBindingStore.ConditionSpec spec)
        {
            // A condition that throws leaves the LED off.
            try { return DeviceLayerGate.EvaluateCondition(spec); }
            catch { return false; }
        }

        private void OnPageNav(int delta)
        {
            lock (_state)
            {
                if (_pages.Count == 0) return;
                // Any page turn while a warning is up dismisses it and goes back to the saved
                // page; the turn's direction is ignored.
                if (_warningIndex >= 0) { _index = _returnIndex >= 0 && _returnIndex < _pages.Count ? _returnIndex : 0; _warningIndex = -1; }
                else _index = (_index + delta + _pages.Count) % _pages.Count;
            }
            ResetPageState();
        }

        private void OnControl(string control, bool pressed)
        {
            if (!pressed)
            {
                // A chord held with the button is let go with it.
                if (_heldChords.TryRemove(control, out var chord))
                {
                    try { KeyboardSender.ReleaseChord(chord); }
                    catch (Exception ex) { _log?.LogWarning(MODULE_ID, "FIPR-W004", $"Held key release failed: {ex.Message}"); }
                }
                return;
            }

            FipPage? page;
            lock (_state)
            {
                // Pressing a button on a warning page acknowledges it: back to the page that was
                // up, and the press does nothing else.
                if (_warningIndex >= 0 && _warningIndex == _index && control.StartsWith("S", StringComparison.Ordinal))
                {
                    _index = _returnIndex >= 0 && _returnIndex < _pages.Count ? _returnIndex : 0;
                    _warningIndex = -1;
                    page = null;
                }
                else page = _index >= 0 && _index < _pages.Count ? _pages[_index] : null;
            }
            // After an acknowledgment, or with no page, only a repaint is needed.
            if (page is null) { ResetPageState(); return; }

            // A button the page doesn't bind turns to the page that has it as its shortcut.
            if (!page.Bindings.ContainsKey(control) && control.StartsWith("S", StringComparison.Ordinal))
            {
                bool changed = false;
                lock (_state)
                {
                    var to = _pages.FindIndex(p => string.Equals(p.Button, control, StringComparison.OrdinalIgnoreCase));
                    if (to >= 0 && to != _index) { _index = to; changed = true; }
                }
                if (changed) ResetPageState();
                return;
            }
            if (page.Bindings.TryGetValue(control, out var binding))
            {
                // A plain keyboard chord set to hold is pressed here and released when the
                // button is let go; anything else runs as a normal binding.
                if (binding.KeyboardHold
                    && binding.ActionType == (int)HangarControl.Views.ControlBindings.ActionType.Keyboard
                    && !string.IsNullOrEmpty(binding.KeyboardChord)
                    && !binding.HasSequence && !binding.HasStepActions && !binding.HasConditionals)
                {
                    // A hold chord whose gate doesn't pass goes on to ExecuteBinding like any
                    // other binding.
                    if (binding.Gate is null
                        || GlobalInputRuntime.PassesGate(binding.Gate, Guid.Empty, "Logitech FIP"))
                    {
                        KeyboardSender.PressChord(binding.KeyboardChord);
                        // Recorded per control so the matching release lets go of this chord.
                        _heldChords[control] = binding.KeyboardChord;
                        return;
                    }
                }
                LogitechSwitchPanelRuntime.Instance.ExecuteBinding(binding);
                return;
            }
            // Only controls the page leaves unbound drive the image dials.
            if (page.Kind == FipPageKind.Image) ImageKnob(control);
        }

        /// <summary>The left dial steps through the pictures in a folder, the right dial scrolls the one shown.</summary>
        private void ImageKnob(string control)
        {
            lock (_state)
            {
                if (control == "LeftCW" || control == "LeftCCW")
                {
                    if (_imageFiles.Count == 0) return;
                    // The left dial wraps around the folder, and a new picture starts at its top.
                    _imageIndex = (_imageIndex + (control == "LeftCW" ? 1 : -1) + _imageFiles.Count) % _imageFiles.Count;
                    _imageScroll = 0;
                }
                else if (control == "RightCW") _imageScroll += 40;
                else if (control == "RightCCW") _imageScroll -= 40;
                else return;
            }
            MarkDirty();
        }

        public void Dispose()
        {
            // The flag is set and the event signalled so the loop leaves its wait; the join is
            // limited to 1.5 seconds.
            _stop = true;
            // Handlers are removed before the chords are released, so a late press can't add a
            // held chord afterwards.
            Device.ControlChanged -= OnControl;
            Device.PageNavigated -= OnPageNav;
            _wake.Set();
            try { _thread?.Join(1500); } catch { }

            // Chords still held are let go, or they would stay down.
            foreach (var control in _heldChords.Keys.ToList())
                if (_heldChords.TryRemove(control, out var held))
                    try { KeyboardSender.ReleaseChord(held); } catch { }

            // Close the Touch Panel tabs and free the pictures.
            lock (_state)
            {
                foreach (var id in _touch.Keys.ToList()) CloseTouch(id);
                foreach (var bitmap in _imageCache.Values) bitmap?.Dispose();
                _imageCache.Clear();
            }
        }
    }
}
