using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows.Threading;
using HangarControl.Services;
using HangarControl.Services.TouchPanel;

namespace HangarControl.Services.VR;

// Puts the panels into the VR cockpit.
//
// Each running touch panel that is switched on for VR gets a slot and a renderer tab of its
// own. The tab's frames go into the slot's shared memory. The OpenXR layer picks them up there
// and draws them where the panel's settings place them. The layer writes the hand pointer back
// (hover, presses, wheel, grab moves), and that is passed on to the tab as mouse events.
// Turning VR on installs the layer and turning it off removes it. Commands arrive as text lines
// over UDP on the loopback address.
public sealed class VrOverlayService : IDisposable
{
    public static VrOverlayService Instance { get; } = new();

    private static readonly HangarControl.Diagnostics.Interfaces.ILogService _log = App.Logger;

    private const string MODULE_ID = "VrOverlay";
    /// <summary>
    /// Senders of commands use this port, so changing it cuts them off.
    /// </summary>
    public const int CommandUdpPort = 34393;

    private readonly object _gate = new();
    private readonly Dictionary<Guid, Session> _sessions = new();
    private readonly VrMouse _mouse;
    private readonly VrRenderer _renderer = new();
    private VrShare? _share;
    private System.Threading.Timer? _tick;
    private Thread? _pointerThread;
    private volatile bool _pointerRun;
    private UdpClient? _udp;
    private int _adminCheck;
    private Guid _mousePanel = Guid.Empty;
    private bool _disposed;

    public VrSettings Settings { get; private set; } = new();
    public string Problem { get; private set; } = "";
    public string PlaceNote { get; private set; } = "";
    // Fires when anything the tab should show has changed (sessions, on/off, a notice).
    // Raised from whichever thread did the change, so whoever listens marshals itself.
    public event Action? Changed;

    private VrOverlayService()
    {
        _mouse = new VrMouse(MouseTarget);
        // A notice is shown only when the mouse turns off with a reason.
        _mouse.Changed += (on, note) => { if (!on && note != null) SetNote(note); Raise(); };
    }

    public void Start()
    {
        // Start runs only once; later calls do nothing.
        if (_started) return;
        _started = true;
        Settings = VrSettings.Load();
        // Once a second: heartbeat, renderer check and frame rates.
        _tick = new System.Threading.Timer(_ => Tick(), null, 1000, 1000);
        StartCommands();
        if (Settings.Enabled) Apply(true);
    }
    private bool _started;

    // ----- Global switch -----

    public bool Enabled => Settings.Enabled;
    public bool MouseOn => _mouse.Grabbed;

    public void SetEnabled(bool on)
    {
        if (Settings.Enabled == on) return;
        Settings.Enabled = on;
        Settings.Save();
        Apply(on);
    }

    // Called again when panels come and go while VR is on, so this stays true without the
    // user flicking the switch twice.
    public void Reapply()
    {
        if (Settings.Enabled) Apply(true);
        else Raise();
    }

    private void Apply(bool enable)
    {
        if (enable)
        {
            if (_share == null)
            {
                try { _share = new VrShare(); }
                catch (Exception ex)
                {
                    _log?.LogError(MODULE_ID, "VRO-E001", "VR shared memory could not be created", ex);
                    SetProblem("VR shared memory could not be created: " + ex.Message);
                    return;
                }
            }

            // Write the failure reason as well, otherwise VR is ON and empty with no hint at all.
            var p = VrLayerInstaller.Install();
            PushGlobal();
            StartPointerThread();
            SetProblem(p ?? VrLayerInstaller.AdminProblem());
            // If the running panels cannot be read, syncing with none closes every session.
            try { SyncPanels(TouchPanelRuntime.Instance.GetRunningPanelConfigs()); }
            catch { SyncPanels(new List<HangarControl.Services.TouchPanel.TouchPanelConfig>()); }
        }
        else
        {
            // The mouse is released before the sessions it may point into are closed.
            _mouse.Release("VR is off");
            SyncPanels(new List<TouchPanelConfig>());
            VrLayerInstaller.Remove();
            SetProblem("");
        }
        Raise();
    }

    // ----- Panels -----

    // The panels that exist are the panels that are actually running: each gets its own
    // renderer tab and a slot. Added and removed here as panels start and stop.
    // `running` is the list of touch panels that are running now.
    public void SyncPanels(IReadOnlyList<TouchPanelConfig> running)
    {
        if (!_started) return;
        lock (_gate)
        {
            var wanted = new HashSet<Guid>();
            // With VR off or no shared memory, nothing is wanted, so every session is closed
            // below.
            if (Settings.Enabled && _share != null)
                foreach (var cfg in running)
                    if (Settings.Panels.TryGetValue(cfg.Id, out var s) && s.Enabled)
                    {
                        wanted.Add(cfg.Id);
                        if (_sessions.TryGetValue(cfg.Id, out var existing))
                        {
                            // A new name alone keeps the running tab.
                            existing.Name = cfg.Name;
                            // A new port or canvas size needs a new tab.
                            bool sized = existing.Port != cfg.Port || existing.CanvasW != cfg.Width || existing.CanvasH != cfg.Height;
                            existing.Port = cfg.Port; existing.CanvasW = cfg.Width; existing.CanvasH = cfg.Height;
                            if (sized) RestartTab(existing, s);
                            continue;
                        }
                        // A panel left out here gets a slot on a later SyncPanels once one is
                        // freed.
                        if (_sessions.Count >= 8)
                        {
                            _log?.LogWarning(MODULE_ID, "VRO-W001", $"VR: no slot left for '{cfg.Name}' ({8} panels at most)");
                            continue;
                        }
                        // This takes the lowest slot no session holds. It always finds one because
                        // the count was checked to be below 8 just above.
                        int slot = Enumerable.Range(0, 8).First(i => _sessions.Values.All(x => x.Slot != i));
                        var session = new Session { Id = cfg.Id, Name = cfg.Name, Port = cfg.Port, CanvasW = cfg.Width, CanvasH = cfg.Height, Slot = slot };
                        _sessions[cfg.Id] = session;
                        // The slot is cleared first so the layer does not show what its previous
                        // panel left there.
                        _share.ClearSlot(slot);
                        LaunchTab(session, s);
                        PushPlacement(session, s);
                        _log?.LogInfo(MODULE_ID, "VRO-002", $"VR panel '{cfg.Name}' on slot {slot}");
                    }
            // The keys are copied because CloseSession removes from _sessions.
            foreach (var id in _sessions.Keys.ToList())
                if (!wanted.Contains(id)) CloseSession(id);
        }
        Raise();
    }

    private void CloseSession(Guid id)
    {
        if (!_sessions.Remove(id, out var s)) return;
        _renderer.Close(id);
        s.Tab = null;
        _share?.ClearSlot(s.Slot);
        _log?.LogInfo(MODULE_ID, "VRO-003", $"VR panel '{s.Name}' taken down");
    }

    // The panel's own page on its local port, marked with the VR session id.
    private static string PanelUrl(Session s)
        => $"http://127.0.0.1:{s.Port}/?hcvr={s.Id:N}&nodraw=1";

    private void LaunchTab(Session s, VrPanelSettings p)
    {
        var (fw, fh) = p.FrameSize(s.CanvasW, s.CanvasH);
        s.FrameW = fw; s.FrameH = fh;
        var id = s.Id;
        s.Tab = _renderer.Open(
            id,
            PanelUrl(s),
            fw,
            fh,
            (w, h, rgba) => OnFrame(id, w, h, rgba),
            () => Settings.Enabled && Settings.ShowAll && (Settings.Panels.TryGetValue(id, out var q) && q.Visible));
    }

    private void RestartTab(Session s, VrPanelSettings p)
    {
        _renderer.Close(s.Id);
        // Zeroing LastW/LastH stops WriteScaled from writing the old size's frame into the slot
        // before the new tab sends its first frame.
        lock (s.FrameGate) s.LastW = s.LastH = 0;
        LaunchTab(s, p);
    }

    // A rendered frame arrives from the renderer. Only the panel's own frame lock is held
    // while the frame is copied and written to shared memory.
    private void OnFrame(Guid id, int w, int h, byte[] rgba)
    {
        Session? s;
        // A frame that arrives after its session was closed is dropped.
        lock (_gate) { if (!_sessions.TryGetValue(id, out s)) return; }
        // _share is read once, so Dispose setting it to null during this call does not matter.
        var share = _share;
        if (share == null) return;
        int len = w * h * 4;
        // A buffer shorter than w * h * 4 bytes is dropped.
        if (rgba.Length < len) return;
        lock (s.FrameGate)
        {
            // The buffer is reused unless the frame size changed.
            if (s.LastFrame.Length != len) s.LastFrame = new byte[len];
            Buffer.BlockCopy(rgba, 0, s.LastFrame, 0, len);
            s.LastW = w; s.LastH = h;
            WriteScaled(s, share);
        }
        Interlocked.Increment(ref s.FramesThisSecond);
    }

    private void WriteScaled(Session s, VrShare share)
    {
        int len = s.LastW * s.LastH * 4;
        if (len == 0 || s.LastFrame.Length < len) return;
        int op = Settings.Panels.TryGetValue(s.Id, out var p) ? Math.Clamp(p.Opacity, 20, 100) : 100;
        // At full opacity the original is written directly, with no copy.
        if (op >= 100) { share.WriteFrame(s.Slot, s.LastW, s.LastH, s.LastFrame); return; }
        if (s.Scaled.Length != len) s.Scaled = new byte[len];
        Buffer.BlockCopy(s.LastFrame, 0, s.Scaled, 0, len);
        // Scales only the alpha byte of each RGBA pixel. For example, alpha 200 at opacity 60
        // becomes 200 * 60 / 100 = 120. The work is done on the copy in Scaled, so LastFrame keeps
        // the full alpha and a later opacity change scales from the original, not from an already
        // faded frame.
        for (int i = 3; i < len; i += 4) s.Scaled[i] = (byte)(s.Scaled[i] * op / 100);
        share.WriteFrame(s.Slot, s.LastW, s.LastH, s.Scaled);
    }

    private void PushPlacement(Session s, VrPanelSettings p)
    {
        var share = _share;
        if (share == null) return;
        bool show = Settings.Enabled && Settings.ShowAll && p.Visible;
        // Tilt and rotate go out with their sign flipped. PlaceWhereLooking and grab moves store
        // the negated pitch and roll, so the layer gets back the angle it reported.
        share.SetPlacement(s.Slot, show, p.Eye, p.Anchor, p.WidthMeters,
            p.OffsetX, p.OffsetY, p.Distance, p.TurnDeg, -p.TiltDeg, -p.RotateDeg, p.Interactive);
    }

    private void PushGlobal()
    {
        var share = _share;
        if (share == null) return;
        uint flags = 0;
        // These bit values are written into shared memory for the layer, so each must stay at its
        // value.
        if (Settings.ShowAll) flags |= 1;
        if (Settings.Controllers) flags |= 2;
        if (Settings.Cursor) flags |= 4;
        if (Settings.BlockSimInput) flags |= 8;
        if (Settings.GrabMoves) flags |= 16;
        // The cursor size goes from millimetres to metres, for example 8 mm becomes 0.008.
        share.SetGlobal(flags, Settings.PointerHands, Settings.CursorMm / 1000f, Settings.ReachMeters);
    }

    private void PushAll()
    {
        lock (_gate)
        {
            PushGlobal();
            foreach (var s in _sessions.Values)
                if (Settings.Panels.TryGetValue(s.Id, out var p)) PushPlacement(s, p);
        }
        if (_mouse.Grabbed && MouseTarget() == null) _mouse.Release("the VR panels are hidden");
    }

    /// <summary>
    /// A clone is returned, so callers cannot change the live settings outside the lock.
    /// </summary>
    public VrPanelSettings GetPanel(Guid id) { lock (_gate) return Settings.Panel(id).Clone(); }

    public void ChangePanel(Guid id, Action<VrPanelSettings> change)
    {
        VrPanelSettings p;
        bool wasOn;
        lock (_gate)
        {
            p = Settings.Panel(id);
            wasOn = p.Enabled;
            // The old values are compared after Clamp. A change that Clamp pushes back to the same
            // size or opacity does not restart the tab or rewrite the frame.
            int oldSize = p.SizePx, oldOpacity = p.Opacity;
            change(p);
            p.Clamp();
            bool resized = p.SizePx != oldSize;
            bool opacityChanged = p.Opacity != oldOpacity;
            SaveSoon();
            if (_sessions.TryGetValue(id, out var s))
            {
                // A new size needs a new tab at the new frame size.
                if (resized) RestartTab(s, p);
                PushPlacement(s, p);
                if (opacityChanged && _share != null)
                    lock (s.FrameGate) WriteScaled(s, _share);
            }
        }
        if (p.Enabled != wasOn)
        {
            // On, or off: the running set changed, so the sessions follow here, whether or
            // not the tab is open.
            try { SyncPanels(TouchPanelRuntime.Instance.GetRunningPanelConfigs()); }
            catch { SyncPanels(new List<TouchPanelConfig>()); }
        }
        // A hidden panel cannot keep the pointer.
        if (_mouse.Grabbed && MouseTarget() == null) _mouse.Release("the VR panel is hidden");
        Raise();
    }

    // Changes one setting of the global part.
    public void ChangeGlobal(Action<VrSettings> change)
    {
        // The old state is read before the change, so a change that flips Enabled goes through the
        // full Apply instead of only a push.
        bool wasOn = Settings.Enabled;
        lock (_gate)
        {
            change(Settings);
            Settings.Clamp();
            Settings.Save();
        }
        if (Settings.Enabled != wasOn) Apply(Settings.Enabled);
        else PushAll();
        Raise();
    }

    public void ShowAll(bool on) => ChangeGlobal(s => s.ShowAll = on);
    public void ToggleAll() => ChangeGlobal(s => s.ShowAll = !s.ShowAll);

    public IReadOnlyList<(Guid Id, string Name, int Fps, bool Visible)> RunningPanels()
    {
        lock (_gate)
            return _sessions.Values.OrderBy(s => s.Slot)
                .Select(s => (s.Id, s.Name, s.Fps, Settings.Panels.TryGetValue(s.Id, out var p) && p.Visible))
                .ToList();
    }

    public int PanelFps(Guid id) { lock (_gate) return _sessions.TryGetValue(id, out var s) ? s.Fps : 0; }
    public bool IsPanelRunning(Guid id) { lock (_gate) return _sessions.ContainsKey(id); }

    // ----- Placing it in the cockpit -----

    // Asks the VR layer where the user is looking now, puts the panel there and switches it
    // to a fixed spot. After this it no longer moves because they look somewhere else.
    public void PlaceWhereLooking(Guid id)
    {
        var share = _share;
        Session? s;
        lock (_gate) _sessions.TryGetValue(id, out s);
        if (share == null || s == null || !Settings.Enabled)
        {
            SetNote("Turn VR on and show the panel first.");
            return;
        }
        int slot = s.Slot;
        // The request number is matched by TryPlaceResult, so an answer to an earlier place
        // request does not count. 60 tries of 50 ms make the three seconds.
        uint request = share.RequestPlace(slot);
        SetNote("Placing…");
        // The VR layer answers through shared memory; wait for it up to three seconds.
        _ = Task.Run(async () =>
        {
            for (int i = 0; i < 60; i++)
            {
                await Task.Delay(50).ConfigureAwait(false);
                if (share.TryPlaceResult(slot, request, out float x, out float y, out float z, out float yaw, out float pitch))
                {
                    ChangePanel(id, q =>
                    {
                        q.Anchor = 1;
                        q.Visible = true;
                        // The layer's z is negative in front of the user, and Distance is kept
                        // positive. For example, z = -0.7 is stored as Distance 0.7. Anchor 1 is
                        // the fixed spot, as in the "fixed" command.
                        q.OffsetX = x; q.OffsetY = y; q.Distance = -z;
                        q.TurnDeg = yaw; q.TiltDeg = -pitch; q.RotateDeg = 0;
                    });
                    _log?.LogInfo(MODULE_ID, "VRO-004",
                        $"VR panel placed where you look: {x:0.00} {y:0.00} {z:0.00} m, turn {yaw:0}, tilt {-pitch:0}");
                    SetNote("Placed. It stays there, fixed in the cockpit. Fine tune it below, or grab it with a hand controller.");
                    return;
                }
            }
            _log?.LogWarning(MODULE_ID, "VRO-W002", "Place where I'm looking: no answer from the VR layer (sim not running in VR, or the sim still has the old layer)");
            SetNote("No answer from the sim. This works while you're in the cockpit in VR. If the sim was already running when HangarControl updated, restart it once.");
        });
    }

    public void Nudge(Guid id, float right, float up, float away, float tilt, float turn, float rotate, float wider)
    {
        ChangePanel(id, p => {
            p.OffsetX += right; p.OffsetY += up; p.Distance += away;
            p.TiltDeg += tilt; p.TurnDeg += turn; p.RotateDeg += rotate; p.WidthMeters += wider;
        });
    }

    // ----- Mouse -----

    public void ToggleMouse(string? panelName = null)
    {
        // The name is only used when the mouse is being grabbed. A name matching no panel keeps
        // the previous choice.
        if (!_mouse.Grabbed && panelName != null)
        {
            var id = FindPanel(panelName);
            if (id != null) _mousePanel = id.Value;
        }
        _mouse.Toggle();
    }

    private VrMouse.Target? MouseTarget()
    {
        if (!Settings.Enabled || !Settings.ShowAll) return null;
        Session? s = null;
        lock (_gate)
        {
            // The panel chosen for the mouse wins while it is visible and interactive. Otherwise
            // the lowest slot that is usable is used.
            if (_mousePanel != Guid.Empty && _sessions.TryGetValue(_mousePanel, out var m) && Usable(m)) s = m;
            s ??= _sessions.Values.OrderBy(x => x.Slot).FirstOrDefault(Usable);
        }
        var tab = s?.Tab;
        if (s == null || tab is not { Connected: true }) return null;
        int slot = s.Slot;
        return new VrMouse.Target(s.FrameW, s.FrameH, tab.SendMouse,
            // The cursor is drawn by the VR layer from shared memory.
            (x, y, on) => _share?.SetCursor(slot, on, (float)x, (float)y));
        bool Usable(Session x) => Settings.Panels.TryGetValue(x.Id, out var q) && q.Visible && q.Interactive;
    }

    // ----- The hand pointer -----

    // Reads every panel's hand pointer state from the VR layer (hover, presses, wheel, grab
    // moves) and passes it on to that panel's tab. On its own thread, every 8 ms.
    private void StartPointerThread()
    {
        // Only one pointer thread is ever started. While VR is off it idles instead of stopping.
        if (_pointerThread != null) return;
        _pointerRun = true;
        _pointerThread = new Thread(PointerLoop) { IsBackground = true, Name = "HangarControl VR hands" };
        _pointerThread.Start();
    }

    private void PointerLoop()
    {
        while (_pointerRun && !_disposed)
        {
            try
            {
                // The sleep comes first so that the `continue` below still waits 8 ms and the loop
                // never spins while VR is off.
                Thread.Sleep(8);
                var share = _share;
                if (share == null || !Settings.Enabled) continue;
                List<Session> sessions;
                // Pumping works on a snapshot outside _gate because PumpPointer calls ChangePanel,
                // which takes _gate itself.
                lock (_gate) sessions = _sessions.Values.ToList();
                foreach (var s in sessions) PumpPointer(s, share);
            }
            catch (Exception ex)
            {
                _log?.LogWarning(MODULE_ID, "VRO-W003", $"VR hands: {ex.Message}");
                // After an error the loop waits half a second, so a repeating fault does not flood
                // the log.
                Thread.Sleep(500);
            }
        }
    }

    private void PumpPointer(Session s, VrShare share)
    {
        var ps = share.ReadPointer(s.Slot);
        // A new panel's stored presses are old, not something to act on now.
        if (!s.HaveCounts)
        {
            // Taking the counters as they stand now means presses, moves and scrolls stored before
            // this panel was seen are not replayed.
            s.HaveCounts = true;
            s.LastDown = ps.PressDownCount;
            s.LastUp = ps.PressUpCount;
            s.LastMoveSeq = ps.MoveSeq;
            s.LastScroll = ps.ScrollAccum;
        }
        // A grab move: the layer has already moved the panel. Its spot goes into the settings,
        // then the move is acknowledged.
        if (ps.MoveSeq != s.LastMoveSeq)
        {
            s.LastMoveSeq = ps.MoveSeq;
            // A move with non-finite values is not stored, but it is still acknowledged below so
            // the layer does not keep reporting it.
            if (float.IsFinite(ps.MoveX) && float.IsFinite(ps.MoveY) && float.IsFinite(ps.MoveZ))
                ChangePanel(s.Id, q =>
                {
                    // A moved panel stays where it was put, fixed in the cockpit.
                    q.Anchor = 1;
                    q.OffsetX = ps.MoveX; q.OffsetY = ps.MoveY;
                    q.Distance = -ps.MoveZ;
                    q.TurnDeg = ps.MoveYawDeg; q.TiltDeg = -ps.MovePitchDeg; q.RotateDeg = -ps.MoveRollDeg;
                });
            // The acknowledgment comes after the settings change.
            share.AckMove(s.Slot, ps.MoveSeq);
        }
        // While the mouse is grabbed, only grab moves are handled here; hover, presses and wheel
        // from the hands are not passed on.
        if (_mouse.Grabbed) return;
        var tab = s.Tab;
        if (tab is not { Connected: true }) return;

        // Hover: a move is sent when the pointer has moved half a pixel or more. Which hand's
        // position is used follows the layer's hover and press bits.
        if (ps.HoverFlags != 0)
        {
            // The right hand is used when it hovers, unless only the left one is pressed. For
            // example, with both hands hovering and only the left pressed, the left position is
            // used.
            bool right = (ps.HoverFlags & 2) != 0 && ((ps.Pressed & 1) == 0 || (ps.Pressed & 2) != 0);
            double nx = right ? ps.HoverRightX : ps.HoverLeftX;
            double ny = right ? ps.HoverRightY : ps.HoverLeftY;
            if (!s.Hovering || Math.Abs(nx - s.MouseX) >= 0.5 || Math.Abs(ny - s.MouseY) >= 0.5)
            {
                s.MouseX = nx; s.MouseY = ny;
                // During a press the move carries the left button as held, so the page sees a
                // drag.
                _ = tab.SendMouse(MouseJson("mouseMoved", s, s.PressedDown ? "left" : "none", s.PressedDown ? 1 : 0, 0));
            }
            s.Hovering = true;
        }
        else if (s.Hovering)
        {
            // Leaving sends nothing. The next hover always sends a move, even at the same spot.
            s.Hovering = false;
        }
        // A press is sent at the position it was made at; the button stays down until the
        // release arrives.
        if (ps.PressDownCount != s.LastDown)
        {
            s.LastDown = ps.PressDownCount;
            if (float.IsFinite(ps.PressX) && float.IsFinite(ps.PressY))
            { s.MouseX = ps.PressX; s.MouseY = ps.PressY; }
            // A second press while the button is already down only moves the position; no second
            // mousePressed is sent.
            if (!s.PressedDown)
            {
                s.PressedDown = true;
                _ = PressBurst(tab, s);
            }
        }
        if (ps.PressUpCount != s.LastUp)
        {
            s.LastUp = ps.PressUpCount;
            if (s.PressedDown)
            {
                s.PressedDown = false;
                _ = tab.SendMouse(MouseJson("mouseReleased", s, "left", 0, 1));
            }
        }
        // Wheel: whole notches go out as one event; less than a notch waits until more follows.
        float dNotches = ps.ScrollAccum - s.LastScroll;
        // A positive notch count scrolls with a negative deltaY. For example, an accumulated 1.4
        // notches goes out as deltaY -100, and LastScroll takes the whole 1.4, so the rounded-off
        // part is not carried over. A change of 0.7 waits.
        if (Math.Abs(dNotches) >= 1f && float.IsFinite(dNotches))
        {
            s.LastScroll = ps.ScrollAccum;
            var wheel = MouseJson("mouseWheel", s, "none", s.PressedDown ? 1 : 0, 0);
            wheel["deltaX"] = 0;
            wheel["deltaY"] = -Math.Round(dNotches) * 100.0;
            _ = tab.SendMouse(wheel);
        }
    }

    // A press is a move to the spot followed by the press itself, sent in that order.
    private static Task PressBurst(VrRenderer.Tab tab, Session s)
    {
        return press();
        async Task press()
        {
            await tab.SendMouse(MouseJson("mouseMoved", s, "none", 0, 0)).ConfigureAwait(false);
            await tab.SendMouse(MouseJson("mousePressed", s, "left", 1, 1)).ConfigureAwait(false);
        }
    }

    // Positions are in the panel's own pixels, never below zero.
    private static JsonObject MouseJson(string type, Session s, string button, int buttons, int clickCount)
    {
        var j = new JsonObject
        {
            ["type"] = type,
            ["x"] = Math.Round(Math.Max(0, s.MouseX), 1),
            ["y"] = Math.Round(Math.Max(0, s.MouseY), 1),
            ["button"] = button,
            ["buttons"] = buttons,
            ["pointerType"] = "mouse",
        };
        // Only press and release carry a clickCount.
        if (clickCount > 0) j["clickCount"] = clickCount;
        return j;
    }

    // ----- Tick -----

    private void Tick()
    {
        if (_disposed) return;
        try
        {
            _share?.Heartbeat();
            // Keep the renderer up while VR is on.
            if (Settings.Enabled) _renderer.Ensure();
            bool changed = false;
            lock (_gate)
                foreach (var s in _sessions.Values)
                {
                    // Reading and zeroing in one step gives the frames counted since the last
                    // tick.
                    int f = Interlocked.Exchange(ref s.FramesThisSecond, 0);
                    if (f != s.Fps) { s.Fps = f; changed = true; }
                }
            // The installation can finish a moment after VR was switched on (it waits for
            // administrator approval), so an empty or administrator notice is looked at again.
            if (Settings.Enabled && (++_adminCheck % 5) == 0 && (Problem.Length == 0 || Problem.Contains("administrator") || Problem.Contains("admin")))
                SetProblem(_renderer.Problem.Length > 0 ? _renderer.Problem : VrLayerInstaller.AdminProblem());
            if (changed) Raise();
        }
        catch (Exception ex) { _log?.LogWarning(MODULE_ID, "VRO-W004", $"VR tick: {ex.Message}"); }
    }

    // Placement is saved a moment after the last change, so dragging in the tab is not a
    // write for every single move.
    private void SaveSoon()
    {
        if (_disposed) return;
        _saveTimer ??= new System.Threading.Timer(_ =>
        {
            try { lock (_gate) Settings.Save(); } catch { }
        }, null, Timeout.Infinite, Timeout.Infinite);
        // Each change restarts the 400 ms countdown on the same timer, so a burst of changes saves
        // once, 400 ms after the last one.
        _saveTimer.Change(400, Timeout.Infinite);
    }
    private System.Threading.Timer? _saveTimer;

    // ----- State for the tab -----

    private void SetProblem(string p)
    {
        // The same notice is not logged or raised twice.
        if (p == Problem) return;
        Problem = p;
        if (p.Length > 0) _log?.LogWarning(MODULE_ID, "VRO-W005", "VR: " + p);
        Raise();
    }
    private void SetNote(string note) { PlaceNote = note; Raise(); }

    private void Raise()
    {
        // A failing listener must not break the caller that raised the change.
        try { Changed?.Invoke(); }
        catch (Exception ex) { _log?.LogError(MODULE_ID, "VRO-E002", "VR listener failed", ex); }
    }

    // ----- Commands -----

    private void StartCommands()
    {
        try
        {
            // The socket is bound to loopback only, so only local programs can send commands.
            _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, CommandUdpPort));
            _ = Task.Run(ReceiveLoop);
            _log?.LogInfo(MODULE_ID, "VRO-005", $"Listening for VR commands on 127.0.0.1:{CommandUdpPort}");
        }
        catch (Exception ex)
        {
            _log?.LogWarning(MODULE_ID, "VRO-W006", $"VR commands: port {CommandUdpPort} could not be opened ({ex.Message})");
        }
    }

    private async Task ReceiveLoop()
    {
        UdpClient? udp = _udp;
        if (udp == null) return;
        while (!_disposed)
        {
            UdpReceiveResult r;
            try { r = await udp.ReceiveAsync().ConfigureAwait(false); }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { continue; }
            catch (Exception) { return; }
            string text;
            try { text = Encoding.UTF8.GetString(r.Buffer); } catch { continue; }
            // One datagram may carry several commands, one per line. Trim also removes a trailing
            // carriage return.
            foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                try { Command(line.Trim()); }
                catch (Exception ex)
                { _log?.LogWarning(MODULE_ID, "VRO-W007", $"VR command '{line.Trim()}': {ex.Message}"); }
        }
    }

    // Accepts plain names and hangarControl/vr forms. A panel target may be any part of its name.
    public bool Command(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return false;

        string? target = null;
        int at = line.IndexOf('@');
        // A trailing "@name" targets one panel, as in "moveUp 10 @radio". Without it, the command
        // goes to every running panel.
        if (at >= 0) { target = line[(at + 1)..].Trim(); line = line[..at].Trim(); }

        string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return false;
        string cmd = parts[0];
        // "vr moveUp" and "hangarControl moveUp" work the same as "moveUp".
        if (cmd.Equals("hangarcontrol", StringComparison.OrdinalIgnoreCase) ||
            cmd.Equals("vr", StringComparison.OrdinalIgnoreCase))
        {
            if (parts.Length < 2) return false;
            parts = parts[1..];
            cmd = parts[0];
        }

        string? arg = parts.Length > 1 ? parts[1] : null;
        // The invariant culture makes "2.5" parse in any locale. A missing or unparsable number
        // becomes NaN, and the default step is used.
        float num = arg != null && float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : float.NaN;
        var ids = Targets(target);
        _log?.LogVerbose(MODULE_ID, "VRO-006", $"VR command: {line}{(target != null ? " @" + target : "")}");

        // Numbers are centimetres and the settings hold metres. "moveUp 10" moves 0.10 m; with no
        // number it moves 0.05 m.
        float Step(float fallback) => float.IsFinite(num) ? num / 100f : fallback / 100f;
        float Deg(float fallback) => float.IsFinite(num) ? num : fallback;

        switch (cmd.ToLowerInvariant())
        {
            case "vron":  SetEnabled(true);  return true;
            case "vroff": SetEnabled(false); return true;
            // Without a target this switches the global ShowAll. With a target it sets that
            // panel's Visible. An unknown target changes nothing but still returns true.
            case "show":  if (target == null) ShowAll(true); else Each(ids, s => s.Visible = true); return true;
            case "hide":  if (target == null) ShowAll(false); else Each(ids, s => s.Visible = false); return true;
            case "toggle": if (target == null) ToggleAll(); else Each(ids, s => s.Visible = !s.Visible); return true;
            case "mouse": ToggleMouse(target); return true;
            case "place": foreach (var id in ids) PlaceWhereLooking(id); return true;
            // Distance is checked after Clamp. Anything under 0.15 m becomes 0.7 m so a
            // head-following panel is not placed right at the eyes.
            case "followhead": Each(ids, s => { s.Anchor = 0; s.Clamp(); if (s.Distance < 0.15f) s.Distance = 0.7f; }); return true;
            case "fixed": Each(ids, s => s.Anchor = 1); return true;
            // Opacity steps by 15. ChangePanel's Clamp keeps it within range.
            case "seethrough": Each(ids, s => s.Opacity -= 15); return true;
            case "solid": Each(ids, s => s.Opacity += 15); return true;

            case "eye":
                int eye = (arg?.ToLowerInvariant()) switch
                { "left" => 1, "right" => 2, "both" => 0, _ => -1 };
                if (eye < 0) return false;
                Each(ids, s => s.Eye = eye);
                return true;
            case "moveup": Each(ids, s => s.OffsetY += Step(5)); return true;
            case "movedown": Each(ids, s => s.OffsetY -= Step(5)); return true;
            case "moveleft": Each(ids, s => s.OffsetX -= Step(5)); return true;
            case "moveright": Each(ids, s => s.OffsetX += Step(5)); return true;
            case "closer": Each(ids, s => s.Distance -= Step(5)); return true;
            case "farther":
            case "further": Each(ids, s => s.Distance += Step(5)); return true;
            case "tiltback": Each(ids, s => s.TiltDeg += Deg(10)); return true;
            case "tiltforward": Each(ids, s => s.TiltDeg -= Deg(10)); return true;
            case "turnleft": Each(ids, s => s.TurnDeg -= Deg(10)); return true;
            case "turnright": Each(ids, s => s.TurnDeg += Deg(10)); return true;
            case "rotateleft": Each(ids, s => s.RotateDeg -= Deg(10)); return true;
            case "rotateright": Each(ids, s => s.RotateDeg += Deg(10)); return true;
            case "bigger": Each(ids, s => s.WidthMeters += Step(3)); return true;
            case "smaller": Each(ids, s => s.WidthMeters -= Step(3)); return true;
            case "level": Each(ids, s => s.Spot("level")); return true;
            case "spot":
                if (arg == null) return false;
                bool known = true;
                // This returns false if any panel rejects the spot name. With no panels it returns
                // true.
                Each(ids, s => { if (!s.Spot(arg)) known = false; });
                return known;
            default: return false;
        }
    }

    private List<Guid> Targets(string? panelName)
    {
        lock (_gate)
        {
            if (panelName == null) return _sessions.Values.OrderBy(s => s.Slot).Select(s => s.Id).ToList();
            Guid? id = FindPanel(panelName);
            return id != null ? new List<Guid> { id.Value } : new List<Guid>();
        }
    }

    private Guid? FindPanel(string name)
    {
        lock (_gate)
        {
            // An exact name beats a part of a name. Among partial matches, the first one found
            // wins.
            var hit = _sessions.Values.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? _sessions.Values.FirstOrDefault(s => s.Name.Contains(name, StringComparison.OrdinalIgnoreCase));
            return hit?.Id;
        }
    }

    private void Each(List<Guid> ids, Action<VrPanelSettings> change)
    {
        foreach (var id in ids) ChangePanel(id, change);
    }

    // ----- Teardown -----

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The loops are stopped before anything they use is disposed. The shared memory goes last
        // and is set to null so late callers see none.
        _pointerRun = false;
        _tick?.Dispose();
        _saveTimer?.Dispose();
        if (_started)
        {
            try { lock (_gate) Settings.Save(); }
            catch { }
        }
        try { _udp?.Dispose(); } catch { }
        _mouse.Dispose();
        _renderer.Dispose();
        try { _share?.Dispose(); } catch { }
        _share = null;
    }

    private sealed class Session
    {
        public Guid Id;
        public int Port, CanvasW, CanvasH, Slot;
        public VrRenderer.Tab? Tab;
        public string Name = "";
        public int FrameW, FrameH, LastW, LastH;
        public readonly object FrameGate = new();
        public byte[] LastFrame = Array.Empty<byte>(), Scaled = Array.Empty<byte>();
        public int FramesThisSecond, Fps;
        // The layer's counters as last seen; a new panel takes the current ones as its start.
        public bool HaveCounts;
        public uint LastDown, LastUp, LastMoveSeq;
        public float LastScroll;
        // Where the pointer is over the panel, in the panel's own pixels (-1,-1 until the
        // layer has reported it over this panel).
        public double MouseX = -1, MouseY = -1;
        // Whether the pointer is over the panel, and whether its button is down: the hover
        // follows the position, the press only when it changes.
        public bool Hovering, PressedDown;
    }

    // ----- Commands, for people and programs working with it by hand -----

    // One command per element: the name as typed, then a short note on what it does.
    public static readonly (string Command, string Detail)[] AllCommands =
    {
        ("vrOn", "Turn VR panels on"),
        ("vrOff", "Turn VR panels off"),
        ("show", "Show the VR panels"),
        ("hide", "Hide the VR panels"),
        ("toggle", "Show or hide the VR panels"),
        ("mouse", "Mouse on the VR panel, or back to the sim"),
        ("place", "Put the panel where I'm looking"),
        ("followHead", "The panel follows my head"),
        ("fixed", "The panel stays in the cockpit"),
        ("seeThrough", "Panel more see through"),
        ("solid", "Panel more solid"),
        ("eye left|right|both", "Which eye the panel is in"),
        ("moveUp|moveDown|moveLeft|moveRight|closer|farther [cm]", "Move the panel (5 cm unless a number is given)"),
        ("tiltBack|tiltForward|turnLeft|turnRight|rotateLeft|rotateRight [degrees]", "Angle the panel (10 degrees unless a number is given)"),
        ("bigger|smaller [cm]", "Panel size (3 cm unless a number is given)"),
        ("level", "Take all the angle off the panel"),
        ("spot straightAhead|lowerCorner|leftKnee|rightKnee|belowInstruments|leftSide|rightSide", "Quick spots"),
    };
}
