/*
 * Reads input reports from one encoder-panel HID device on a dedicated background thread and turns
 * them into rotation and push events. Start opens the stream and launches ReadLoop, which blocks
 * on HidStream.Read and hands each report to ProcessReport. Stop clears the running flag and
 * closes the stream to release that blocking read. ProcessReport decodes the 2-bit direction pairs
 * of bytes 3 and 2 for each encoder and applies debounce. It asks GetAcceleratedCount how many
 * steps to emit and raises EncoderStep that many times, then compares byte 1's push bits with
 * stored button state to raise EncoderPush; all events are raised on the read thread.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using HidSharp;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Services.DedicatedEncoders;

/// <summary>
/// USB HID reader for dedicated encoder panels (RoteAir Type-1 and Type-2).
///
/// Reads input reports directly via HidStream.Read() on a background thread.
/// 
/// Report format: byte 0 = report ID, byte 1 = push bits, byte 2 = inner rings, byte 3 = outer rings.
/// Encoder N occupies bits (N*2) and (N*2+1) of bytes 2 and 3.
/// Bit pair: 01 = CW, any other non-zero value = CCW.
/// </summary>
public sealed class DedicatedEncoderDevice : IDisposable
{
    private const string MODULE_ID = nameof(DedicatedEncoderDevice);

    /// <summary>
    /// Captured once from App.Logger when the type initializes; every use is null-checked, so
    /// logging is skipped if it was unset at that moment.
    /// </summary>
    private static readonly Diagnostics.Interfaces.ILogService _logger = App.Logger;

    private readonly HidDevice _hidDevice;
    private HidStream? _stream;
    private Thread? _readThread;
    /// <summary>
    /// Volatile because Stop writes it on the caller's thread while ReadLoop polls it on the read
    /// thread.
    /// </summary>
    private volatile bool _running;
    private bool _disposed;

    // Button state
    private bool[] _buttonState = Array.Empty<bool>();
    private bool[] _prevButtonState = Array.Empty<bool>();
    private int[] _pulseAccum = Array.Empty<int>();
    private long _lastPulseTime;
    /// <summary>
    /// These windows are converted to Stopwatch ticks through TicksPerMs in ProcessReport; a step
    /// arriving within the window after the last accepted one is ignored.
    /// </summary>
    private const int DEBOUNCE_MS = 50;                // main debounce for regular rotors
    private const int ROTAIR_DEBOUNCE_MS = 15;         // shorter debounce for RoteAir wheels

    public string DeviceId { get; }
    public string DisplayName { get; }
    public DedicatedEncoderRegistry.EncoderDefinition Definition { get; }

    /// <summary>
    /// Guards the read-compare-write of _buttonState entries in ProcessReport's push handling.
    /// </summary>
    private readonly object _stateLock = new();
    /// <summary>
    /// In the normal path this is indexed by ring (encoder*2 outer, encoder*2+1 inner); in the
    /// named-panel path it is indexed by encoder number 0–3, so both rings share one timestamp
    /// there.
    /// </summary>
    private readonly long[] _lastStepTime = new long[8]; // per-ring timestamps for debounce

    // Velocity-based acceleration
    private readonly long[][] _stepHistory = new long[8][];
    /// <summary>
    /// _stepHistory is a ring buffer of the last ACCEL_HISTORY_SIZE step timestamps for each of 8
    /// rings (4 encoders × 2), allocated in the constructor; _stepHistoryIdx is the next slot to
    /// overwrite per ring.
    /// </summary>
    private readonly int[] _stepHistoryIdx = new int[8];
    private const int ACCEL_HISTORY_SIZE = 4;
    /// <summary>
    /// Compared against the average gap over the last three intervals, not against a single gap.
    /// </summary>
    private const int ACCEL_THRESHOLD_MS = 60;      // <60ms between steps = fast
    /// <summary>Whether encoder detent acceleration is enabled.</summary>
    public bool AccelerationEnabled { get; set; } = true;
    /// <summary>Multiplier applied when acceleration triggers.</summary>
    public int AccelerationMultiplier { get; set; } = 3;

    /// <summary>
    /// Raised once per emitted step on the read thread, so an accelerated click produces
    /// AccelerationMultiplier identical calls in a row.
    /// </summary>
    public event Action<DedicatedEncoderDevice, int, int, bool>? EncoderStep;    // (sender, electricalIdx, direction, isInner)
    public event Action<DedicatedEncoderDevice, int, bool>?      EncoderPush;     // (sender, electricalIdx, pressed)

    public DedicatedEncoderDevice(HidDevice hidDevice, DedicatedEncoderRegistry.EncoderDefinition definition)
    {
        _hidDevice = hidDevice;
        Definition  = definition;
        DisplayName = definition.Name;
        // Example: vendor 0x16D0 with product 4751 (0x128F) gives "ded:16D0:128F".
        DeviceId    = $"ded:{hidDevice.VendorID:X4}:{hidDevice.ProductID:X4}";

        // Button count from layout
        int maxBtn = 0;
        // The arrays are sized from the largest index used anywhere in the layout; negative inner
        // and push entries mean the part is absent and are skipped, while outer indices are always
        // counted.
        foreach (var (cwOuter, ccwOuter, cwInner, ccwInner, pushInner) in definition.ButtonLayout)
        {
            maxBtn = Math.Max(maxBtn, cwOuter);
            maxBtn = Math.Max(maxBtn, ccwOuter);
            if (cwInner >= 0) maxBtn = Math.Max(maxBtn, cwInner);
            if (ccwInner >= 0) maxBtn = Math.Max(maxBtn, ccwInner);
            if (pushInner >= 0) maxBtn = Math.Max(maxBtn, pushInner);
        }
        // With the registry layouts the largest index is 19, giving 20 slots.
        int buttonCount = maxBtn + 1;
        _buttonState     = new bool[buttonCount];
        _prevButtonState = new bool[buttonCount];
        _pulseAccum      = new int[buttonCount];
        for (int i = 0; i < 8; i++) _stepHistory[i] = new long[ACCEL_HISTORY_SIZE];

        if (_logger != null)
            _logger.LogVerbose(MODULE_ID, "DED-001",
                    $"Created dedicated encoder device: {DisplayName} ({buttonCount} buttons)");
    }

    public void Start()
    {
        // A second Start while the read thread is running does nothing.
        if (_running) return;

        try
        {
            HcLog.Trace(MODULE_ID, $"[DED-ENC] Opening HID stream for {DisplayName}");

            // A failed open becomes an exception so the catch below logs it and rethrows to the
            // caller; _running is still false then, so Start can be retried.
            if (!_hidDevice.TryOpen(out _stream))
                throw new Exception($"Failed to open HID device: {DisplayName}");

            // An infinite timeout makes Read block until a report arrives, so the loop does not
            // spin; Stop depends on closing the stream to break out of it.
            _stream.ReadTimeout = Timeout.Infinite;
            // Set before the thread starts so ReadLoop's while condition holds on its first check.
            _running = true;

            // A background thread does not keep the process alive on exit.
            _readThread = new Thread(ReadLoop)
            {
                IsBackground = true,
                Name = $"DedEnc-{Definition.Name}",
                Priority = ThreadPriority.AboveNormal
            };
            _readThread.Start();

            if (_logger != null) _logger.LogVerbose(MODULE_ID, "DED-002", $"Started: {DisplayName}");
            HcLog.Trace(MODULE_ID, $"[DED-ENC] Started: {DisplayName}");
        }
        catch (Exception ex)
        {
            if (_logger != null) _logger.LogError(MODULE_ID, "DED-E001", $"Failed to start: {DisplayName}", ex);
            HcLog.Trace(MODULE_ID, $"[DED-ENC] Failed to start: {ex.Message}");
            throw;
        }
    }

    public void Stop()
    {
        if (!_running) return;
        // Cleared first, so an exception thrown out of Read by the closing stream lands in
        // ReadLoop's !_running filter and ends the loop instead of counting as a failure.
        _running = false;
        // Waits at most 500 ms; a thread still blocked in Read ends once the stream is closed
        // below.
        _readThread?.Join(500);

        try
        {
            _stream?.Close(); // unblock the Read() call
            _stream = null;
        }
        catch { }

        if (_logger != null) _logger.LogVerbose(MODULE_ID, "DED-003", $"Stopped: {DisplayName}");
        HcLog.Trace(MODULE_ID, $"[DED-ENC] Stopped: {DisplayName}");
    }

    private void ReadLoop()
    {
        HcLog.Trace(MODULE_ID, $"[DED-ENC] Read loop started for {DisplayName}");
        // Sized to the device's largest input report and reused for every read; ProcessReport only
        // looks at the first read bytes.
        byte[] buf = new byte[_hidDevice.GetMaxInputReportLength()];
        // Counts consecutive exceptions; any successful non-empty read resets it to zero.
        int readFailures = 0;

        while (_running)
        {
            try
            {
                // A null stream means the loop gave up earlier or Stop already cleared it.
                if (_stream == null) break;
                int read;
                try { read = _stream.Read(buf, 0, buf.Length); }
                catch (TimeoutException) { continue; } // blocking read shouldn't timeout, but provision anyway

                // Zero-length reads are skipped and leave the failure count as it is.
                if (read <= 0) continue;
                readFailures = 0;

                ProcessReport(buf, read);
            }
            catch (Exception ex) when (_running)
            {
                readFailures++;
                HcLog.Trace(MODULE_ID, $"[DED-ENC] Read error ({readFailures}): {ex.Message}");
                // The eleventh consecutive exception (count above 10) gives up: the stream is
                // closed and _running cleared, so the device stays stopped until Start is called
                // again.
                if (readFailures > 10)
                {
                    if (_logger != null) _logger.LogError(MODULE_ID, "DED-E002", $"Too many consecutive errors for {DisplayName}, stopping", ex);
                    try { _stream?.Close(); } catch { }
                    _stream = null;
                    _running = false;
                    break;
                }
                // Pause 10 ms before the next attempt.
                Thread.Sleep(10);
            }
            catch (Exception) when (!_running)
            {
                break; // stream closed by Stop
            }
        }

        HcLog.Trace(MODULE_ID, $"[DED-ENC] Read loop ended for {DisplayName}");
    }

    // HID input report layout as used here:
    //
    // Byte 0:  Report ID
    // Byte 1:  Encoder push buttons — 1 bit per encoder (bit N = encoder N), 1 = pressed.
    // Byte 2:  Inner ring direction — 2 bits per encoder, LSB-first
    //             (encoder 0 = bits[1:0], encoder 1 = bits[3:2], etc.)
    // Byte 3:  Outer ring direction — same 2-bit layout as byte 2.
    //             Bit pair: 01 = CW, any other non-zero value = CCW, 00 = no movement.
    //
    // In RoteAir mode an outer step takes precedence over an inner step in the same report.

    private void ProcessReport(byte[] data, int length)
    {
        // Reports shorter than 4 bytes lack the outer-ring byte and are dropped whole, push bits
        // included.
        if (length < 4) return;

        byte core      = data[3];  // byte 3: outer ring direction bits
        byte inner     = data[2];  // byte 2: inner ring direction bits
        // Definitions whose name contains either spelling, compared case-insensitively, take the
        // first branch below; all others use the per-ring path.
        bool isMaster(string name) => name.IndexOf("RoteAir", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("RotAIR", StringComparison.OrdinalIgnoreCase) >= 0; 
        
        // go through both rings for each encoder
        for (int enc = 0; enc < 4 && enc < Definition.EncoderCount; enc++)
        {
            // At most four encoders are scanned because each direction byte holds four 2-bit
            // pairs. Example: enc 2 gives halfByte 4 and bitMask 0x30; an outer byte of 0x10
            // yields pair 1 (CW), while 0x20 or 0x30 yield 2 or 3 (CCW).
            int halfByte      = enc * 2;
            int bitMask       = 3 << halfByte;   // the two bits of this encoder
            long now = Stopwatch.GetTimestamp();
            bool isG1000 = isMaster(Definition.Name);
            // Example: with a 10 MHz Stopwatch, TicksPerMs is 10,000, so 15 ms is 150,000 ticks
            // and 50 ms is 500,000.
            long debounceTicks = (isG1000 ? ROTAIR_DEBOUNCE_MS : DEBOUNCE_MS) * TicksPerMs;
            if (isMaster(Definition.Name))
                {
                    
                    // One timestamp per encoder: a step on either ring blocks both rings of that
                    // encoder for the window, and at most one step per encoder is taken from a
                    // report.
                    if (now - _lastStepTime[enc] <= debounceTicks) { /* debounced */ }
                    else 
                    {    
                        // The outer pair is tested first and the inner pair is read only when the
                        // outer pair is 00, so a report with both set yields only the outer step.
                        int cwCore = (core & bitMask) >> halfByte;
                        if (cwCore != 0)
                        {
                            _lastStepTime[enc] = now;
                            int direction = cwCore == 0x01 ? 1 : -1;
                            // Acceleration history stays per ring (enc*2 outer, enc*2+1 inner)
                            // even though debounce here is per encoder.
                            int count     = GetAcceleratedCount(enc * 2, now);
                            HcLog.Trace(MODULE_ID, $"[DED-ENC] {DisplayName}" + $" Enc{enc} Outer {(direction>0?"CW":"CCW")} x{count}");
                            for (int s = 0; s < count; s++)
                                EncoderStep?.Invoke(this, enc, direction, false);
                        }
                        else
                        {
                            int cwInner = (inner & bitMask) >> halfByte;
                            if (cwInner != 0)
                            {
                                _lastStepTime[enc] = now;
                                int direction = cwInner == 0x01 ? 1 : -1;
                                int count     = GetAcceleratedCount(enc * 2 + 1, now);
                                HcLog.Trace(MODULE_ID, $"[DED-ENC] {DisplayName}" + $" Enc{enc} Inner {(direction>0?"CW":"CCW")} x{count}");
                                for (int s = 0; s < count; s++)
                                    EncoderStep?.Invoke(this, enc, direction, true);
                            }
                        }
                    }
                }
            else // normal encoders
            {
                    int ringIdxOuter = enc * 2;
                    int cwCore = (core & bitMask) >> halfByte;
                // Each ring debounces on its own here, so an outer and an inner step in the same
                // report both fire.
                if (cwCore != 0 && now - _lastStepTime[ringIdxOuter] > debounceTicks)
                {  
                    _lastStepTime[ringIdxOuter] = now;

                    int direction = cwCore == 0x01 ? 1 : -1;
                    int count     = GetAcceleratedCount(ringIdxOuter, now);
                    HcLog.Trace(MODULE_ID, $"[DED-ENC] {DisplayName}" + $" Enc{enc} Outer {(direction>0?"CW":"CCW")} x{count}");
                    for (int s = 0; s < count; s++)
                        EncoderStep?.Invoke(this, enc, direction, false);
                }

                int ringIdxInner = enc * 2 + 1;
                int cwInner = (inner & bitMask) >> halfByte;
                if (cwInner != 0 && now - _lastStepTime[ringIdxInner] > debounceTicks)
                {
                    _lastStepTime[ringIdxInner] = now;

                    int direction = cwInner == 0x01 ? 1 : -1;
                    int count     = GetAcceleratedCount(ringIdxInner, now);
                    HcLog.Trace(MODULE_ID, $"[DED-ENC] {DisplayName}" + $" Enc{enc} Inner {(direction>0?"CW":"CCW")} x{count}");
                    for (int s = 0; s < count; s++)
                        EncoderStep?.Invoke(this, enc, direction, true);
                }           
            }
        }

        if (length >= 2)
        {
            byte byte1 = data[1];

            // Now parse push buttons from byte 1 (1 bit per encoder)
            for (int e = 0; e < 4 && e < Definition.EncoderCount; e++)
            {
                // ButtonLayout needs an entry for each encoder scanned; an out-of-range index
                // would throw on the read thread, where ReadLoop counts it as a read error.
                var layout = Definition.ButtonLayout[e];
                if (layout.pushInner >= 0)
                {
                    // Example: byte 1 = 0x05 means encoders 0 and 2 are held.
                    bool pushInner = (byte1 & (1 << e)) != 0;
                    bool changed;
                    // The state swap happens under _stateLock and the event is raised after
                    // leaving it. Only transitions fire: a bit held across many reports gives one
                    // DOWN, then one UP when it clears.
                    lock (_stateLock)
                    {
                        bool old = _buttonState[layout.pushInner];
                        _buttonState[layout.pushInner] = pushInner;
                        changed = pushInner != old;
                    }
                    if (changed)
                    {
                        HcLog.Trace(MODULE_ID, $"[DED-ENC] {DisplayName} Enc{e} Push {(pushInner ? "DOWN" : "UP")} [byte1=0x{byte1:X2}]");
                        EncoderPush?.Invoke(this, e, pushInner);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns 1 step (no accel) or multiplier (fast detent click).
    /// Tracks velocity across a sliding window of recent events.
    /// </summary>
    private int GetAcceleratedCount(int ringIdx, long now)
    {
        // With acceleration off, the step is not recorded in the history.
        if (!AccelerationEnabled) return 1;

        var history = _stepHistory[ringIdx];
        int idx     = _stepHistoryIdx[ringIdx];

        // Stores now in the current slot, then advances it; after the write, slot (idx+1)%4 holds
        // the oldest of the four timestamps, three intervals back.
        history[idx] = now;
        _stepHistoryIdx[ringIdx] = (idx + 1) % ACCEL_HISTORY_SIZE;

        // Compare current time to the oldest entry (3 steps ago)
        // If the average gap is < threshold, we're spinning fast
        long prevIdx = history[(idx + 1) % ACCEL_HISTORY_SIZE];
        // A zero slot means fewer than four steps have been recorded on this ring, so the first
        // three steps never accelerate.
        if (prevIdx == 0) return 1; // not enough history yet

        long elapsedTicks = now - prevIdx;
        // Example: steps at 0, 40, 80 and 120 ms give 120/3 = 40 ms on average, below 60, so
        // AccelerationMultiplier is returned; at 0, 70, 140 and 210 ms the average is 70 and the
        // result is 1.
        long elapsedMs    = elapsedTicks / 3 / TicksPerMs; // 3 steps ago
        return (elapsedMs < ACCEL_THRESHOLD_MS) ? AccelerationMultiplier : 1;
    }

    /// <summary>
    /// Derives button states from the HID input report.
    /// Button bits are read starting 3 bytes before the end of the report.
    /// </summary>
    private void ParseButtonsFromReport(byte[] data, int length)
    {
        int bitsOffset;
        if (length >= 8)
        {
            // Bits are read from the last three bytes of the report, so at most 24 buttons are
            // decoded.
            bitsOffset = length - 3;
        }
        else
        {
            bitsOffset = Math.Max(0, length - 3);
        }

        for (int i = 0; i < _buttonState.Length && i < 24; i++)
        {
            // Example: with a 5-byte report bitsOffset is 2, so button 10 is bit 2 of byte 3; a
            // byte index at or beyond length leaves that button's previous state unchanged.
            int byteIdx = bitsOffset + (i / 8);
            int bitIdx  = i % 8;
            if (byteIdx < length)
                _buttonState[i] = (data[byteIdx] & (1 << bitIdx)) != 0;
        }
    }

    private void ProcessEncoderEvents(long nowTicks)
    {
        // For each layout row, any positive pulse count is zeroed and replayed as that many
        // EncoderStep events, in the order outer CW, outer CCW, then inner CW and CCW when those
        // indices exist.
        for (int e = 0; e < Definition.ButtonLayout.Length; e++)
        {
            var layout = Definition.ButtonLayout[e];

            // Outer CW
            int accum = _pulseAccum[layout.cwOuter];
            if (accum > 0)
            {
                _pulseAccum[layout.cwOuter] = 0;
                HcLog.Trace(MODULE_ID, $"[DED-ENC] {DisplayName} Enc{e} Outer CW x{accum}");
                for (int s = 0; s < accum; s++)
                    EncoderStep?.Invoke(this, e, +1, false);
            }

            // Outer CCW
            accum = _pulseAccum[layout.ccwOuter];
            if (accum > 0)
            {
                _pulseAccum[layout.ccwOuter] = 0;
                HcLog.Trace(MODULE_ID, $"[DED-ENC] {DisplayName} Enc{e} Outer CCW x{accum}");
                for (int s = 0; s < accum; s++)
                    EncoderStep?.Invoke(this, e, -1, false);
            }

            if (layout.cwInner >= 0)
            {
                accum = _pulseAccum[layout.cwInner];
                if (accum > 0)
                {
                    _pulseAccum[layout.cwInner] = 0;
                    HcLog.Trace(MODULE_ID, $"[DED-ENC] {DisplayName} Enc{e} Inner CW x{accum}");
                    for (int s = 0; s < accum; s++)
                        EncoderStep?.Invoke(this, e, +1, true);
                }
            }

            if (layout.ccwInner >= 0)
            {
                accum = _pulseAccum[layout.ccwInner];
                if (accum > 0)
                {
                    _pulseAccum[layout.ccwInner] = 0;
                    HcLog.Trace(MODULE_ID, $"[DED-ENC] {DisplayName} Enc{e} Inner CCW x{accum}");
                    for (int s = 0; s < accum; s++)
                        EncoderStep?.Invoke(this, e, -1, true);
                }
            }

            if (layout.pushInner >= 0)
            {
                bool pushDown = _buttonState[layout.pushInner];
                bool prev = _prevButtonState[layout.pushInner];
                if (pushDown != prev)
                {
                    HcLog.Trace(MODULE_ID, $"[DED-ENC] {DisplayName} Enc{e} Push {(pushDown ? "DOWN" : "UP")}");
                    EncoderPush?.Invoke(this, e, pushDown);
                }
            }
        }
    }

    public void Dispose()
    {
        // Repeat calls return here; Stop itself also returns early when the device is not running.
        if (_disposed) return;
        _disposed = true;
        Stop();
    }

    /// <summary>
    /// Declared last but only read from instance methods, which run after all static initializers.
    /// </summary>
    private static readonly long TicksPerMs = Stopwatch.Frequency / 1000;
}
