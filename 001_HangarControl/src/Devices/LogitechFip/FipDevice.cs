using System;
using System.Collections.Concurrent;
using System.Threading;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Devices.LogitechFip;

/// One connected Flight Instrument Panel, wrapping its handle into DirectOutput.dll.
public sealed class FipDevice
{
    public const int Width = 320;
    public const int Height = 240;
    /// <summary>
    /// 320 × 240 pixels at 3 bytes each is 230,400 bytes; every frame buffer here is this size.
    /// </summary>
    public const int FrameBytes = Width * Height * 3;
    public const int LedCount = 6;

    /// Module name for our log lines and traces.
    private const string MODULE_ID = "LogitechFipDevice";
    /// <summary>
    /// Driver pages are 0 to 2, and all page arithmetic below is modulo this.
    /// </summary>
    private const uint DriverPages = 3;
    /// Least time between two pictures.
    private const int MinFrameMs = 40;
    /// The picture goes out again this often even when nothing changed.
    private const int RefreshMs = 5000;
    /// Least time between two logged errors.
    private const int ErrorLogMs = 300000;
    /// What the driver answers when a page isn't the active one.
    private const uint E_PAGENOTACTIVE = 0xFF040001;
    // How many pictures on each panel get traced in full.
    private const int MaxPictureTraces = 3;

    /// <summary>
    /// Read once when this class is first used; if App.Logger is still null then, this class never
    /// logs warnings.
    /// </summary>
    private static readonly ILogService _log = App.Logger;

    /// The start kicks, in milliseconds after the writer starts.
    private static readonly int[] StartKicksMs = { 1500, 4000 };

    private readonly DirectOutputNative _native;
    // Held as fields so the garbage collector can't collect them while the driver still
    // calls back through them.
    private readonly DirectOutputNative.PageChange _pageCallback;
    private readonly DirectOutputNative.SoftButtonChange _buttonCallback;
    /// An image shown over whatever is staged until _overrideUntil.
    private readonly byte[] _override = new byte[FrameBytes];
    /// <summary>
    /// A TickCount64 deadline; at 0 the override has always already expired.
    /// </summary>
    private long _overrideUntil;

    private readonly object _gate = new();
    /// What the loop is asked to show next, and what it will restore once the override expires
    private readonly byte[] _staged = new byte[FrameBytes];
    /// What the writer hands to the driver, copied out under the lock
    private readonly byte[] _sending = new byte[FrameBytes];
    /// What's currently on the panel - the comparison for the next send
    private readonly byte[] _shown = new byte[FrameBytes];
    /// <summary>
    /// Starts true so the writer's first pass sends a picture even if nothing has been staged yet.
    /// </summary>
    private bool _resend = true;
    private readonly bool[] _ledsWanted = new bool[LedCount];
    private readonly bool[] _ledsSent = new bool[LedCount];
    /// <summary>
    /// Starts true so the first pass sets every LED, since what the panel shows before then isn't
    /// known.
    /// </summary>
    private bool _ledsUnknown = true;
    private uint _activePage;
    private readonly AutoResetEvent _wake = new(false);
    private Thread _writer;
    private Thread _reader;
    private volatile bool _stopping;
    private readonly BlockingCollection<Action> _input = new();
    private bool _onOurPage = true;
    private bool _heardFromDriver;
    private int _bringForwardTries;
    private long _addingUntil;
    private int _picturesTraced;
    // Last seen state of every control on this panel - the driver reports the whole group
    // together, and what came in last is how one control's own change is told apart.
    private uint _lastButtons;
    private long _lastErrorLog;
    /// After a detach (cable pulled) the handle is already invalid, so the LEDs aren't
    /// switched off on the way out.
    private volatile bool _gone;

    internal nint Handle { get; }
    public string Serial { get; }
    internal FipDevice(DirectOutputNative native, nint handle, string serial)
    {
        _native = native;
        Handle = handle;
        Serial = serial;
        _pageCallback = OnPage;
        _buttonCallback = OnButtons;
    }

    public event Action<string, bool> ControlChanged;
    public event Action<int> PageNavigated;

    internal void Start()
    {
        // Callbacks go in before the pages are added, so the page changes the adding fires reach
        // OnPage inside the 500 ms window.
        _native.RegisterPageCallback(Handle, _pageCallback);
        _native.RegisterSoftButtonCallback(Handle, _buttonCallback);
        // Adding the pages fires page-change callbacks; those are not navigation.
        lock (_gate) _addingUntil = Environment.TickCount64 + 500;
        AddPages(active: 0);
        _writer = new Thread(WriteLoop) { IsBackground = true, Name = "FIP output " + Serial };
        _reader = new Thread(ReadLoop) { IsBackground = true, Name = "FIP input " + Serial };
        _writer.Start();
        _reader.Start();
    }

    internal void Stop(bool removed)
    {
        _gone = removed;
        _stopping = true;
        _wake.Set();
        try { _input.CompleteAdding(); } catch { }
        // Waits up to a second so the LED switch-off at the end of WriteLoop can run. The reader
        // isn't joined; it ends once its queued work drains.
        try { _writer?.Join(1000); } catch { }
    }

    public void Show(byte[] frame)
    {
        lock (_gate)
        {
            // Same image again - nothing new.
            if (frame.AsSpan().SequenceEqual(_staged)) return;
            Buffer.BlockCopy(frame, 0, _staged, 0, FrameBytes);
        }
        _wake.Set();
    }

    /// Shows an image for this long over whatever is normally shown, and then lets that
    /// through again.
    public void ShowFor(byte[] frame, int milliseconds)
    {
        lock (_gate)
        {
            Buffer.BlockCopy(frame, 0, _override, 0, FrameBytes);
            // Zero or fewer milliseconds leave the deadline already past, so the image is never
            // shown.
            _overrideUntil = Environment.TickCount64 + milliseconds;
        }
        _wake.Set();
    }

    public void SetLeds(bool[] leds)
    {
        bool changed = false;
        lock (_gate)
        {
            // leds needs at least LedCount entries.
            for (int i = 0; i < LedCount; i++)
            {
                if (_ledsWanted[i] != leds[i]) changed = true;
                _ledsWanted[i] = leds[i];
            }
        }
        if (changed) _wake.Set();
    }

    public void CopyShown(byte[] target)
    {
        lock (_gate) Buffer.BlockCopy(_shown, 0, target, 0, FrameBytes);
    }

    private void WriteLoop()
    {
        // Even when nothing changes the picture goes out again every RefreshMs, and never
        // two pictures closer than MinFrameMs.
        long lastSentAt = 0;
        // Until the driver reports a page, the pages are added again at each start kick.
        long startedAt = Environment.TickCount64;
        int startKick = 0;
        var ledSent = new bool[LedCount];
        while (!_stopping)
        {
            int wait = RefreshMs;
            bool unseen;
            lock (_gate) unseen = !_heardFromDriver;
            // Each kick fires once, in order, at 1500 and then 4000 ms after the writer started,
            // and only while no page report has arrived.
            if (unseen && startKick < StartKicksMs.Length)
            {
                long kickIn = startedAt + StartKicksMs[startKick] - Environment.TickCount64;
                if (kickIn <= 0)
                {
                    startKick++;
                    uint kickPage;
                    lock (_gate) kickPage = _activePage;
                    ReAddPages(kickPage, $"no page shown {StartKicksMs[startKick - 1]} ms after start");
                    continue;
                }
                wait = (int)Math.Min(wait, kickIn);
            }
            lock (_gate)
            {
                long overrideLeft = _overrideUntil - Environment.TickCount64;
                // The extra 5 ms wakes the loop just after the override ends, so the staged
                // picture returns without waiting for a refresh; 1200 ms left waits 1205 ms.
                if (overrideLeft > 0) wait = (int)Math.Min(overrideLeft + 5, wait);
            }
            _wake.WaitOne(wait);
            if (_stopping) break;
            // Last send at 1000, now 1025: sleeps 15 ms, so sends stay at least 40 ms apart.
            long behind = lastSentAt + MinFrameMs - Environment.TickCount64;
            if (behind > 0) Thread.Sleep((int)behind);
            uint page;
            bool sendFrame;
            bool ledsSync;
            lock (_gate)
            {
                page = _activePage;
                // The override wins while it lasts.
                byte[] frame = Environment.TickCount64 < _overrideUntil ? _override : _staged;
                sendFrame = _resend || !frame.AsSpan().SequenceEqual(_shown)
                    || Environment.TickCount64 - lastSentAt >= RefreshMs;
                if (sendFrame) Buffer.BlockCopy(frame, 0, _sending, 0, FrameBytes);
                // _shown is updated before SetImage runs, so a refused picture still counts as
                // shown until the next forced send or refresh.
                if (sendFrame) Buffer.BlockCopy(frame, 0, _shown, 0, FrameBytes);
                _resend = false;
                ledsSync = _ledsUnknown;
                _ledsUnknown = false;
                // Snapshot the LEDs too, so the picture and the lights go out as one step.
                Array.Copy(_ledsWanted, ledSent, LedCount);
            }
            try
            {
                if (sendFrame)
                {
                    lastSentAt = Environment.TickCount64;
                    uint picture = _native.SetImage(Handle, page, FrameBytes, _sending);
                    // _picturesTraced is only used on the writer thread, so it needs no lock.
                    if (_picturesTraced < MaxPictureTraces)
                    {
                        _picturesTraced++;
                        Trace($"FIP {Serial} picture on page {page}: 0x{picture:X8}");
                    }
                    // Refused means that page is sitting in the background - bring the page
                    // back up rather than only nagging about it.
                    if (picture == E_PAGENOTACTIVE) BringForwardIfNeverShown(page);
                    else Note(picture, "picture");
                }
                for (int i = 0; i < LedCount; i++)
                {
                    // SetLed takes a page, so after a page change or re-add, ledsSync sends all
                    // six again.
                    if (ledsSync || ledSent[i] != _ledsSent[i])
                    {
                        // The driver numbers LEDs from 1.
                        Note(_native.SetLed(Handle, page, (uint)(i + 1), ledSent[i] ? 1u : 0u),
                            "LED");
                        _ledsSent[i] = ledSent[i];
                    }
                }
            }
            catch (Exception ex)
            {
                LogOccasionally("Write failed on FIP " + Serial + ": " + ex.Message);
            }
        }

        // LEDs off when the panel stops - unless the cable is already out (detach), where
        // every call is against a dead handle.
        if (!_gone)
        {
            try
            {
                uint page;
                lock (_gate) page = _activePage;
                for (uint led = 1; led <= LedCount; led++) _native.SetLed(Handle, page, led, 0);
            }
            catch { }
        }
    }

    private static string PageName(uint p) => "HangarControl " + p.ToString();

    private void AddPages(uint active)
    {
        for (uint offset = 1; offset <= DriverPages; offset++)
        {
            // Adds the active page last; with active 1 the order is 2, 0, 1.
            uint page = (active + offset) % DriverPages;
            bool isActive = page == active;
            uint added = _native.AddPage(Handle, page, PageName(page), isActive ? 1u : 0u);
            Trace($"FIP {Serial} added page {page}{(isActive ? " as active" : "")}: 0x{added:X8}");
        }
    }

    /// A picture was refused before the driver ever reported a page: add the pages again,
    /// up to three tries. Once the driver has reported a page it is the one switching the
    /// active page, and this would start a fight with it.
    private void BringForwardIfNeverShown(uint page)
    {
        lock (_gate)
        {
            // At most three tries over the device's lifetime, since _bringForwardTries is never
            // reset.
            if (_heardFromDriver || !_onOurPage || _bringForwardTries >= 3) return;
            _bringForwardTries++;
        }
        ReAddPages(page, "picture refused, page not up");
    }

    /// Removes all pages and adds them again with the given one active, then has the
    /// picture and the LEDs sent again.
    private void ReAddPages(uint active, string why)
    {
        lock (_gate)
        {
            _resend = true;
            _ledsUnknown = true;
            // Our own syncs fire page-change callbacks; without a grace window those would
            // be navigation as far as the rest of this code is concerned.
            _addingUntil = Environment.TickCount64 + 500;
        }
        try
        {
            // All three pages come off first so that AddPages can make the requested one active.
            for (uint p = 0; p < DriverPages; p++) _native.RemovePage(Handle, p);
            AddPages(active);
        }
        catch (Exception ex)
        {
            LogOccasionally("FIP " + Serial + " could not bring its page up: " + ex.Message);
        }
        Trace($"FIP {Serial} {why}: added the pages again with page {active} active");
        lock (_gate)
        {
            _onOurPage = true;
            _resend = true;
        }
        // This runs on the writer thread, so the next picture goes out at least 150 ms after the
        // pages are added again.
        Thread.Sleep(150);
        _wake.Set();
    }

    private static void Trace(string message) => HcLog.Trace(MODULE_ID, "[FIP] " + message);

    /// Logs a refusal other than page-not-active, rate-limited.
    private void Note(uint result, string what)
    {
        if (result == 0 || result == E_PAGENOTACTIVE) return;
        LogOccasionally($"FIP {Serial} refused a {what} (0x{result:X8})");
    }

    /// One sample every five minutes rather than every loss.
    private void LogOccasionally(string message)
    {
        long now = Environment.TickCount64;
        // A zero _lastErrorLog means nothing has been logged yet, so the first message always goes
        // out.
        if (_lastErrorLog != 0 && now - _lastErrorLog < ErrorLogMs) return;
        _lastErrorLog = now;
        _log?.LogWarning(MODULE_ID, "FIPD-W001", message);
    }

    /// <summary>
    /// Masks into the driver's control word; the value 1 isn't mapped, so changes there are
    /// ignored.
    /// </summary>
    private static readonly (uint bit, string name, bool rotary)[] Bits =
    {
        (32u, "S1", false),
        (64u, "S2", false),
        (128u, "S3", false),
        (256u, "S4", false),
        (512u, "S5", false),
        (1024u, "S6", false),
        (2u, "RightCW", true),
        (4u, "RightCCW", true),
        (8u, "LeftCW", true),
        (16u, "LeftCCW", true),
    };

    private void ReadLoop()
    {
        try
        {
            foreach (var work in _input.GetConsumingEnumerable())
            {
                try { work(); }
                catch (Exception ex)
                {
                    // One item failing - a handler that throws, usually - is not worth
                    // killing the loop for, and nothing else in here catches it on its behalf.
                    _log?.LogWarning(MODULE_ID, "FIPD-W002", $"FIP {Serial} input: {ex.Message}");
                }
            }
        }
        catch (ObjectDisposedException) { }
    }

    /// Called on the driver's own thread; does nothing except hand the work to ReadLoop.
    private void Post(Action work)
    {
        // Once Stop has completed adding, work is dropped; the check and Add can still interleave
        // with Stop, which the catch absorbs.
        try { if (!_input.IsAddingCompleted) _input.Add(work); }
        catch (InvalidOperationException) { }
    }

    private void OnPage(nint device, uint page, byte active, nint context)
    {
        // Page numbers from 3 up aren't among the pages added here and are ignored.
        if (page >= DriverPages) return;
        int navigateBy;
        lock (_gate)
        {
            if (active == 0)
            {
                // Only our own page losing active means anything.
                if (page == _activePage) _onOurPage = false;
                return;
            }
            // Page changes fired by our own adding of pages aren't navigation.
            bool syncing = Environment.TickCount64 < _addingUntil;
            // Before the driver has been heard from, or when our page comes back, this is a
            // sync and not navigation.
            bool switched = syncing || !_heardFromDriver
                            || (!_onOurPage && page == _activePage);
            _onOurPage = true;
            if (!syncing) _heardFromDriver = true;
            // Already on this page outside a sync: nothing changes.
            if (page == _activePage && !switched) return;
            // The next page is +1, any other is -1; a sync doesn't navigate the app.
            navigateBy = switched ? 0
                : (page + DriverPages - _activePage) % DriverPages == 1 ? 1 : -1;
            _activePage = page;
            _resend = true;
            _ledsUnknown = true;
        }
        _wake.Set();
        // Off the driver's thread.
        if (navigateBy != 0) Post(() => PageNavigated?.Invoke(navigateBy));
    }

    private void OnButtons(nint device, uint buttons, nint context)
    {
        uint diff;
        lock (_gate)
        {
            // XOR leaves only the bits that changed since the last report; the first report is
            // compared with 0.
            diff = buttons ^ _lastButtons;
            _lastButtons = buttons;
        }
        if (diff == 0) return;
        // Posted, not handled on the driver's thread. Rotaries report only their steps.
        foreach (var (bit, name, rotary) in Bits)
        {
            if ((diff & bit) == 0) continue;
            bool pressed = (buttons & bit) != 0;
            // A knob bit falling back to 0 isn't a step, so only the rising edge is posted, always
            // as pressed.
            if (rotary && !pressed) continue;
            // name and pressed are fresh locals on each pass, so every posted action keeps its own
            // values.
            Post(() => ControlChanged?.Invoke(name, pressed));
        }
    }
}
