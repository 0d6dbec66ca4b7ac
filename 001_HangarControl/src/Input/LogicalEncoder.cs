using System.Diagnostics;
using System.Text.Json.Serialization;

namespace HangarControl.Input;

/// <summary>
/// JSON-serializable settings for one enrolled rotary encoder.
/// </summary>
public sealed class EncoderBinding
{
    [JsonPropertyName("cw")]
    public int CwButton { get; set; }

    [JsonPropertyName("ccw")]
    public int CcwButton { get; set; }

    [JsonPropertyName("push")]
    public int? PushButton { get; set; }

    [JsonPropertyName("deviceId")]
    public string DeviceId { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    /// <summary>
    /// These defaults differ from LogicalEncoder's own, which are PulsesPerDetent 1 and
    /// MinPulseSpacing 1 ms.
    /// </summary>
    [JsonPropertyName("pulsesPerDetent")]
    public int PulsesPerDetent { get; set; } = 2;

    [JsonPropertyName("fastMultiplier")]
    public int FastMultiplier { get; set; } = 4;

    [JsonPropertyName("accelMs")]
    public int AccelWindowMs { get; set; } = 120;

    [JsonPropertyName("minPulseMs")]
    public int MinPulseMs { get; set; } = 4;
}

/// <summary>
/// One physical rotary encoder mapped to LOGICAL CW/CCW buttons, each encoder with its own
/// detent/acceleration tuning.
///
/// This class is <b>pure</b> — does not touch HID, does not touch WPF, does not touch the
/// network. Given a button-down event and a timestamp it emits either a <see cref="Stepped"/>
/// or <see cref="Pressed"/> event.
/// </summary>
public sealed class LogicalEncoder
{
    /// <summary>
    /// How many physical pulses emit one logical step. Default is 1.
    /// </summary>
    public int PulsesPerDetent { get; set; } = 1;

    /// <summary>
    /// Step multiplier applied when the user is spinning quickly. Set to 1
    /// to disable fast-step acceleration for this encoder.
    /// </summary>
    public int FastMultiplier { get; set; } = 4;

    /// <summary>
    /// How recently we must have seen the previous step for the current one to be treated as
    /// "fast".
    /// </summary>
    public TimeSpan AccelWindow { get; set; } = TimeSpan.FromMilliseconds(120);

    public string DeviceId { get; }
    public int CwButton { get; }
    public int CcwButton { get; }
    /// <summary>
    /// Null means the encoder has no push button. Comparisons against it are then always false, so
    /// Pressed and Released never fire.
    /// </summary>
    public int? PushButton { get; }

    /// <summary>
    /// Minimum interval between accepted button presses; closer presses are dropped as bounce.
    /// </summary>
    public TimeSpan MinPulseSpacing { get; set; } = TimeSpan.FromMilliseconds(1);

    public event Action<int>? Stepped;      // signed delta: +1 = CW, -1 = CCW
    public event Action? Pressed;
    public event Action? Released;

    public string SpeedVariable { get; set; }

    /// <summary>
    /// When true, a burst (Pulses &gt; 1) on <c>CwButton</c> / <c>CcwButton</c> passed to
    /// <see cref="OnBurst"/> is folded into one Stepped event, counting one detent for every
    /// <see cref="PulsesPerDetent"/> pulses.
    /// </summary>
    public bool EnableCwCcwBurstTranslation { get; set; }
    public bool ManagedByRuntime { get; set; }
    public bool ExactPulses { get; set; }
    public bool IsBravoTrimWheel { get; set; }
    public bool IsDap500Knob { get; set; }

    public LogicalEncoder(string deviceId, int cwButton, int ccwButton, int? pushButton = null)
    {
        DeviceId = deviceId;
        CwButton = cwButton;
        CcwButton = ccwButton;
        PushButton = pushButton;
    }

    /// <summary>
    /// Called from the joystick poll loop when an encoder button's state changes. Debounces
    /// via <see cref="MinPulseSpacing"/> and accumulates pulses into detents per
    /// <see cref="PulsesPerDetent"/>. Emits at most one event per call.
    /// </summary>
    public void OnButtonChanged(int buttonIndex, bool isDown, long timestampTicks)
    {
        if (!isDown)
        {
            // Releases bypass the debounce; only the push button reports them.
            if (buttonIndex == PushButton) Released?.Invoke();
            return;
        }

        // Min-pulse filter: drop bounces on very fast rotation.
        var lastTicks = Interlocked.Read(ref _lastPulseTicks);
        // One timestamp is shared by all three buttons, so a press on any of them within
        // MinPulseSpacing of the last accepted press is dropped. Dropped presses don't move the
        // timestamp, so a bounce train can't extend the window.
        if (timestampTicks - lastTicks < MinPulseSpacing.TotalSeconds * Stopwatch.Frequency) return;
        Interlocked.Exchange(ref _lastPulseTicks, timestampTicks);

        if (buttonIndex == CwButton)
        {
            var newVal = Interlocked.Increment(ref _cwPulseBucket);
            // The bucket keeps leftover pulses. With PulsesPerDetent 2, the first press only fills
            // it, and the second emits a step and empties it.
            if (newVal >= PulsesPerDetent)
            {
                Interlocked.Add(ref _cwPulseBucket, -PulsesPerDetent);
                EmitStep(baseDelta: +1, nowTicks: timestampTicks);
            }
        }
        else if (buttonIndex == CcwButton)
        {
            var newVal = Interlocked.Increment(ref _ccwPulseBucket);
            if (newVal >= PulsesPerDetent)
            {
                Interlocked.Add(ref _ccwPulseBucket, -PulsesPerDetent);
                EmitStep(baseDelta: -1, nowTicks: timestampTicks);
            }
        }
        else if (buttonIndex == PushButton)
        {
            Pressed?.Invoke();
        }
    }

    /// <summary>
    /// Accepts a burst report from an encoder that emits multiple transitions in a single HID
    /// report (Pulses &gt; 1). When <see cref="EnableCwCcwBurstTranslation"/> is set the pulses
    /// are added to the bucket and whole detents are emitted as one signed Stepped event.
    /// </summary>
    public void OnBurst(int buttonIndex, int pulses, long nowTicks)
    {
        if (pulses <= 0) return;

        // Bursts skip the MinPulseSpacing filter. With translation off, CW/CCW bursts raise
        // nothing.
        if (EnableCwCcwBurstTranslation && buttonIndex == CwButton)
        {
            var total = Interlocked.Add(ref _cwPulseBucket, pulses);
            // Example: bucket 1 plus a 5-pulse burst gives 6. With PulsesPerDetent 2 that is 3
            // detents, the bucket returns to 0, and Stepped gets +3 (+12 if fast).
            var detents = total / PulsesPerDetent;
            if (detents > 0)
            {
                Interlocked.Add(ref _cwPulseBucket, -(detents * PulsesPerDetent));
                EmitStep(baseDelta: +detents, nowTicks: nowTicks);
            }
            return;
        }

        if (EnableCwCcwBurstTranslation && buttonIndex == CcwButton)
        {
            var total = Interlocked.Add(ref _ccwPulseBucket, pulses);
            var detents = total / PulsesPerDetent;
            if (detents > 0)
            {
                Interlocked.Add(ref _ccwPulseBucket, -(detents * PulsesPerDetent));
                EmitStep(baseDelta: -detents, nowTicks: nowTicks);
            }
            return;
        }

        // The push button emits one Pressed per pulse.
        if (buttonIndex == PushButton)
        {
            for (var i = 0; i < pulses; i++) Pressed?.Invoke();
        }
    }

    private long _lastPulseTicks;
    private volatile int _cwPulseBucket;
    private volatile int _ccwPulseBucket;
    private volatile int _recentStepCount;
    private long _lastStepTicks;

    private void EmitStep(int baseDelta, long nowTicks)
    {
        // A step counts as fast when the previous one came within AccelWindow.
        var prevTicks = Interlocked.Read(ref _lastStepTicks);
        // Timestamps here are Stopwatch ticks. The first step ever has no predecessor and is never
        // fast. Example: at 10,000,000 ticks per second, a 1,000,000-tick gap is 100 ms, which is
        // within 120 ms, so a CW detent emits +4.
        var elapsedMs = prevTicks == 0
            ? double.MaxValue
            : (nowTicks - prevTicks) * 1000.0 / Stopwatch.Frequency;
        var fastBurst = elapsedMs <= AccelWindow.TotalMilliseconds;

        var delta = fastBurst ? baseDelta * FastMultiplier : baseDelta;
        if (fastBurst)
            Interlocked.Increment(ref _recentStepCount);
        else
            _recentStepCount = 1;
        Interlocked.Exchange(ref _lastStepTicks, nowTicks);

        // Handlers run synchronously on the caller's thread.
        Stepped?.Invoke(delta);
    }
}
