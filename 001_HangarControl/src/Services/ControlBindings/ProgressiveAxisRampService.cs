using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace HangarControl.Services.ControlBindings;

/// <summary>
/// Manages time-based axis ramping for progressive buttons. Handles smooth ramp-up from 0 to a
/// target value, with configurable ramp durations, release modes (snap-to-zero, hold, or ramp-down),
/// and multi-button tracking.
/// </summary>
public static class ProgressiveAxisRampService
{
    private const string MODULE_ID = "ProgressiveAxisRamp";

    /// <summary>
    /// State for a single active ramp: tracks when it started, the current value, target, and mode.
    /// </summary>
    private sealed class ActiveRamp
    {
        public string RampId { get; set; } = "";
        public string TargetEvent { get; set; } = "";
        public int RampUpMs { get; set; }        // milliseconds to ramp 0 → max
        public double MaxValue { get; set; }     // target axis value (0..1)
        public ReleaseMode Release { get; set; }
        public int RampDownMs { get; set; }      // ramp-down duration if configured
        public double CurrentValue { get; set; }
        public double StartValue { get; set; }   // value the current ramp-up starts from
        public bool IsRampingUp { get; set; } = true;
        public bool IsRampingDown { get; set; }
        public bool IsStopped { get; set; }
        public long StartTicks { get; set; }     // for elapsed-time calculations
        public long ReleaseTicks { get; set; }   // for ramp-down calculations
        public double ValueAtRelease { get; set; }
    }

    /// <summary>
    /// Release behavior when user releases the button.
    /// </summary>
    public enum ReleaseMode
    {
        SnapToZero,  // instant drop to 0
        Hold,        // keep the current value
        RampDown,    // gradually ramp down to 0
    }

    /// <summary>
    /// Holds one ramp per rampId. A fresh start replaces the entry for that id.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ActiveRamp> _activeRamps = new();
    private static readonly object _timerLock = new();
    private static Timer? _tickTimer;
    /// <summary>
    /// A 0/1 flag flipped with Interlocked, so only one caller creates or disposes the timer.
    /// </summary>
    private static int _timerRunning = 0;
    private const int TickIntervalMs = 16;  // ~60 Hz update rate for smooth ramping

    /// <summary>
    /// Start a progressive ramp-up from 0 to <paramref name="maxValue"/> over the specified duration.
    /// If a ramp with the same ID is already active, reuses it or starts a new one (depending on state).
    /// </summary>
    public static void StartRamp(
        string rampId,
        string targetEvent,
        int rampUpMs,
        double maxValue,
        ReleaseMode releaseMode,
        int rampDownMs)
    {
        if (string.IsNullOrWhiteSpace(rampId) || string.IsNullOrWhiteSpace(targetEvent))
            return;

        App.Logger?.LogVerbose(MODULE_ID, "PAR-001", $"StartRamp: id={rampId} target={targetEvent} rampUp={rampUpMs}ms max={maxValue:F2} release={releaseMode} rampDown={rampDownMs}ms");

        // If same button triggers again while ramping up, continue without resetting
        if (_activeRamps.TryGetValue(rampId, out var existingRamp))
        {
            if (existingRamp.IsRampingDown)
            {
                // Button was released but now pressed again — reverse back to ramping up
                existingRamp.IsRampingDown = false;
                existingRamp.IsRampingUp = true;
                existingRamp.IsStopped = false;
                // Ramp-up resumes from the partly decayed value, and the full RampUpMs spans
                // StartValue→MaxValue. Example: current 0.4, max 1.0, 1000 ms gives 0.7 at 500 ms.
                existingRamp.StartValue = existingRamp.CurrentValue;  // capture from current
                existingRamp.StartTicks = Stopwatch.GetTimestamp();
                App.Logger?.LogVerbose(MODULE_ID, "PAR-002", $"Reversed ramp-down to ramp-up: id={rampId} currentValue={existingRamp.CurrentValue:F3}");
                return;
            }
            else if (existingRamp.IsRampingUp)
            {
                // Already ramping up — don't reset
                return;
            }
            else if (!existingRamp.IsStopped)
            {
                // Continuing from where it was → restart
                existingRamp.IsRampingUp = true;
                existingRamp.StartValue = existingRamp.CurrentValue;
                existingRamp.StartTicks = Stopwatch.GetTimestamp();
                return;
            }
        }

        // Fresh start
        var ramp = new ActiveRamp
        {
            RampId = rampId,
            TargetEvent = targetEvent,
            RampUpMs = Math.Max(50, rampUpMs),
            MaxValue = Math.Clamp(maxValue, 0.01, 1.0),
            Release = releaseMode,
            RampDownMs = Math.Max(50, rampDownMs),
            CurrentValue = 0,
            StartValue = 0,
            IsRampingUp = true,
            IsRampingDown = false,
            IsStopped = false,
            StartTicks = Stopwatch.GetTimestamp(),
        };

        // The indexer overwrites any stopped entry with this id. Clamping to at least 50 ms keeps
        // the tick's elapsed/duration division off zero, and MaxValue stays within 0.01..1.0.
        _activeRamps[rampId] = ramp;
        EnsureTimerRunning();
    }

    /// <summary>
    /// Release a ramp according to its release mode.
    /// </summary>
    public static void StopRamp(string rampId)
    {
        if (string.IsNullOrWhiteSpace(rampId))
            return;

        if (!_activeRamps.TryGetValue(rampId, out var ramp))
            return;

        App.Logger?.LogVerbose(MODULE_ID, "PAR-010", $"StopRamp: id={rampId} currentValue={ramp.CurrentValue:F3} releaseMode={ramp.Release}");

        // Clearing IsRampingUp stops the tick from raising the value. ValueAtRelease is the level
        // ramp-down decays from.
        ramp.IsRampingUp = false;
        ramp.ValueAtRelease = ramp.CurrentValue;
        ramp.ReleaseTicks = Stopwatch.GetTimestamp();

        switch (ramp.Release)
        {
            case ReleaseMode.SnapToZero:
                // Immediately drop to 0 and remove from active ramps
                ramp.CurrentValue = 0;
                ramp.IsStopped = true;
                SendAxisValue(ramp.TargetEvent, 0.0);
                // Snap and Hold leave tracking at once. The timer stops when this was the last
                // ramp.
                _activeRamps.TryRemove(rampId, out _);
                StopTimerIfIdle();
                break;

            case ReleaseMode.Hold:
                // Keep current value and remove from tracking
                SendAxisValue(ramp.TargetEvent, ramp.CurrentValue);
                ramp.IsStopped = true;
                _activeRamps.TryRemove(rampId, out _);
                StopTimerIfIdle();
                break;

            // The entry stays tracked, so the tick decays it from ValueAtRelease to 0 over
            // RampDownMs.
            case ReleaseMode.RampDown:
                // Gradually ramp down to 0
                ramp.IsRampingDown = true;
                ramp.IsStopped = false;
                // Keep in _activeRamps; timer will handle the decay
                break;
        }
    }

    /// <summary>
    /// Stop all active ramps (e.g., when a device disconnects).
    /// </summary>
    public static void StopAllRamps()
    {
        foreach (var kvp in _activeRamps)
        {
            try
            {
                SendAxisValue(kvp.Value.TargetEvent, 0.0);
            }
            catch { }
        }
        // Cleared only after every target was sent 0. One failing send does not skip the rest.
        _activeRamps.Clear();
        StopTimerIfIdle();
    }

    /// <summary>
    /// Ensure the background timer is running (only one app-wide timer).
    /// </summary>
    private static void EnsureTimerRunning()
    {
        // Only the 0→1 transition creates a timer. A due time of 0 makes the first tick run
        // immediately.
        lock (_timerLock)
        {
            if (Interlocked.CompareExchange(ref _timerRunning, 1, 0) == 0)
            {
                _tickTimer?.Dispose();
                _tickTimer = new Timer(OnTick, null, 0, TickIntervalMs);
            }
        }
    }

    /// <summary>
    /// Stop the timer if no ramps are active.
    /// </summary>
    private static void StopTimerIfIdle()
    {
        lock (_timerLock)
        {
            // Only the 1→0 transition disposes the timer, so a concurrent stop cannot dispose it
            // twice.
            if (_activeRamps.IsEmpty && Interlocked.CompareExchange(ref _timerRunning, 0, 1) == 1)
            {
                _tickTimer?.Dispose();
                _tickTimer = null;
            }
        }
    }

    /// <summary>
    /// Called ~60 Hz by the background timer. Updates all active ramps and sends axis values.
    /// </summary>
    private static void OnTick(object? state)
    {
        if (_activeRamps.IsEmpty)
        {
            StopTimerIfIdle();
            return;
        }

        var nowTicks = Stopwatch.GetTimestamp();
        var tickFrequency = Stopwatch.Frequency;

        // ConcurrentDictionary enumeration tolerates the TryRemove below and concurrent starts and
        // stops.
        foreach (var kvp in _activeRamps)
        {
            var ramp = kvp.Value;

            try
            {
                if (ramp.IsStopped)
                    continue;

                if (ramp.IsRampingUp)
                {
                    // Compute elapsed milliseconds since ramp started
                    var elapsedTicks = nowTicks - ramp.StartTicks;
                    var elapsedMs = (double)elapsedTicks / tickFrequency * 1000.0;
                    // Example: RampUpMs 500, 250 ms elapsed, start 0, max 0.8 gives progress 0.5
                    // and value 0.4.
                    var progress = Math.Clamp(elapsedMs / ramp.RampUpMs, 0.0, 1.0);

                    // Linear ramp from StartValue to MaxValue
                    var newValue = ramp.StartValue + (ramp.MaxValue - ramp.StartValue) * progress;
                    ramp.CurrentValue = Math.Clamp(newValue, 0.0, ramp.MaxValue);

                    // Send axis value
                    SendAxisValue(ramp.TargetEvent, ramp.CurrentValue);

                    // Check if ramp-up is complete
                    if (progress >= 1.0)
                    {
                        // With both flags false and not stopped, later ticks skip this ramp. It
                        // still keeps the timer alive until StopRamp.
                        ramp.CurrentValue = ramp.MaxValue;  // ensure exact max
                        ramp.IsRampingUp = false;
                    }
                }
                else if (ramp.IsRampingDown)
                {
                    // Compute elapsed milliseconds since release
                    var elapsedTicks = nowTicks - ramp.ReleaseTicks;
                    var elapsedMs = (double)elapsedTicks / tickFrequency * 1000.0;
                    var progress = Math.Clamp(elapsedMs / ramp.RampDownMs, 0.0, 1.0);

                    // Linear ramp from ValueAtRelease to 0
                    var newValue = ramp.ValueAtRelease * (1.0 - progress);
                    ramp.CurrentValue = Math.Clamp(newValue, 0.0, ramp.MaxValue);

                    // Send axis value
                    SendAxisValue(ramp.TargetEvent, ramp.CurrentValue);

                    // Check if ramp-down is complete
                    if (ramp.CurrentValue <= 0.001)  // 0.1% threshold
                    {
                        ramp.CurrentValue = 0.0;
                        SendAxisValue(ramp.TargetEvent, 0.0);
                        ramp.IsRampingDown = false;
                        ramp.IsStopped = true;
                        _activeRamps.TryRemove(kvp.Key, out _);
                    }
                }
            }
            catch (Exception ex)
            {
                App.Logger?.LogError(MODULE_ID, "PAR-E100", $"Error in ramp tick for {ramp.RampId}: {ex.Message}", ex);
            }
        }

        // Stop timer if all ramps have finished
        StopTimerIfIdle();
    }

    /// <summary>
    /// Send a normalized axis value (0..1) through ActionExecutor.
    /// </summary>
    private static void SendAxisValue(string targetEvent, double normalized01)
    {
        try
        {
            ActionExecutor.SendAxisValue(targetEvent, normalized01);
        }
        catch (Exception ex)
        {
            // Send failures are only traced, so one bad event cannot break the tick loop.
            HcLog.Trace(MODULE_ID, $"[ProgressiveAxisRamp] Failed to send axis value: {ex.Message}");
        }
    }
}
