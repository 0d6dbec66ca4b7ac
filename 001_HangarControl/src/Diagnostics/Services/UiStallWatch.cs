using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using HangarControl.Diagnostics.Models;

namespace HangarControl.Diagnostics.Services;

/// <summary>
/// Watchdog for the UI thread. A background thread posts a small job (record the active window)
/// to the Dispatcher at Input priority about once a second; when that job has not run after
/// 2 seconds the Dispatcher is not servicing input, which is what users experience as a hang,
/// alt-tab stall, or mouse freeze. The report names the window that was last in front, and Mark()
/// lets modules name the step that ran right before the freeze.
/// </summary>
internal static class UiStallWatch
{
    private static readonly TimeSpan CheckEvery = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan StallThreshold = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan IgnoreAfterWake = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan StartDelay = TimeSpan.FromSeconds(10);
    private const string Module = "WindowStallWatch";
    private const int MaxStallsLogged = 10;

    /// <summary>
    /// An int rather than a bool, so Interlocked.Exchange can make Start run once.
    /// </summary>
    private static int _started;
    private static volatile bool _stopped;
    private static long _lastStepTicks;
    private static long _wokeAtTicks;
    private static volatile string _activeWindow = "(none)";
    private static volatile string _lastStep = "(none)";

    public static void Start(Dispatcher dispatcher)
    {
        if (dispatcher == null)
        {
            return;
        }
        // Later calls do nothing. Stop does not reset this flag, so the watcher cannot be
        // restarted.
        if (Interlocked.Exchange(ref _started, 1) == 1)
        {
            return;
        }

        try
        {
            // The handler is never removed; it only stamps the resume time that ShouldReport
            // reads.
            SystemEvents.PowerModeChanged += (_, e) =>
            {
                if (e.Mode == PowerModes.Resume)
                {
                    Interlocked.Exchange(ref _wokeAtTicks, Stopwatch.GetTimestamp());
                }
            };
        }
        catch
        {
            // Power events are an optional refinement (resume suppression), not required.
        }

        // A background thread, so it never keeps the process alive at exit.
        var thread = new Thread(() => Run(dispatcher))
        {
            IsBackground = true,
            Name = "UiStallWatch",
            Priority = ThreadPriority.BelowNormal
        };
        thread.Start();
    }

    /// <summary>
    /// Takes effect only when the loop next checks the flag, which can be a second or more later.
    /// </summary>
    public static void Stop() => _stopped = true;

    /// <summary>
    /// Call just before work that can block the process.
    /// If a freeze follows, the log names this step as the last thing the app was doing.
    /// Single volatile writes only: never lock, never log from here.
    /// </summary>
    public static void Mark(string step)
    {
        _lastStep = step;
        Interlocked.Exchange(ref _lastStepTicks, Stopwatch.GetTimestamp());
    }

    private static void Run(Dispatcher dispatcher)
    {
        var stalls = 0;
        try
        {
            Thread.Sleep(StartDelay);
            while (!_stopped)
            {
                if (dispatcher.HasShutdownStarted)
                {
                    return;
                }

                // A new event for each probe; the catch around Set covers a job that runs only
                // after this event is disposed.
                using var answered = new ManualResetEventSlim(false);
                var issuedAt = Stopwatch.GetTimestamp();
                // Input priority means the job runs only once the Dispatcher is servicing
                // input-level work.
                dispatcher.BeginInvoke(DispatcherPriority.Input, (Action)(() =>
                {
                    try { _activeWindow = ActiveWindowName(); } catch { }
                    try { answered.Set(); } catch { }
                }));

                // On an answer the next probe goes out after CheckEvery, so probes are roughly one
                // second apart plus the response time.
                if (answered.Wait(StallThreshold))
                {
                    Thread.Sleep(CheckEvery);
                    continue;
                }

                if (!ShouldReport(dispatcher))
                {
                    // A suppressed stall is still waited out, so probes never pile up behind one
                    // freeze.
                    WaitForAnswer(answered, dispatcher);
                    continue;
                }

                stalls++;
                var window = _activeWindow;
                var step = _lastStep;
                // Time between the last Mark and the probe, for example Mark at 5.0 s and a probe
                // at 8.2 s give "3.2s before". A value of -1 (never marked) or a Mark after the
                // probe gives a negative number, and the suffix is left off.
                var stepAgo = Seconds(Interlocked.Read(ref _lastStepTicks), issuedAt);
                App.Logger?.LogWarning(
                    Module,
                    "UISW-001",
                    $"Window thread not responding for {StallThreshold.TotalSeconds:0}s. Window: {window}. " +
                    $"Last step: {step}" +
                    (stepAgo >= 0 ? $" ({stepAgo:0.0}s before)." : "."));

                // Stop or shutdown during a freeze ends the watcher without a "responding again"
                // entry.
                if (!WaitForAnswer(answered, dispatcher))
                {
                    return;
                }

                // The duration is counted from when the probe was issued, so it includes the 2 s
                // threshold.
                App.Logger?.LogWarning(
                    Module,
                    "UISW-002",
                    $"Window thread responding again after {Seconds(issuedAt, Stopwatch.GetTimestamp()):0.0}s. Window: {window}.");

                // At most 10 freezes are logged per session; after that the watcher thread ends.
                if (stalls >= MaxStallsLogged)
                {
                    App.Logger?.LogWarning(Module, "UISW-003", $"Freeze logging off for the rest of this session after {MaxStallsLogged} freezes.");
                    return;
                }

                Thread.Sleep(CheckEvery);
            }
        }
        catch
        {
            // best effort telemetry; never take the app down
        }
    }

    private static bool WaitForAnswer(ManualResetEventSlim answered, Dispatcher dispatcher)
    {
        while (!answered.Wait(CheckEvery))
        {
            if (_stopped || dispatcher.HasShutdownStarted)
            {
                return false;
            }
        }
        return true;
    }

    private static bool ShouldReport(Dispatcher dispatcher)
    {
        if (_stopped || dispatcher.HasShutdownStarted)
        {
            return false;
        }
        if (Debugger.IsAttached)
        {
            // Single-step freezes are the expected cost of debugging, not telemetry.
            return false;
        }
        var wokeAt = Interlocked.Read(ref _wokeAtTicks);
        // Freezes within 15 s after a resume are ignored; a zero stamp means no resume has been
        // seen.
        if (wokeAt != 0 && Seconds(wokeAt, Stopwatch.GetTimestamp()) < IgnoreAfterWake.TotalSeconds)
        {
            return false;
        }
        return true;
    }

    private static double Seconds(long fromTicks, long toTicks) =>
        fromTicks == 0 ? -1 : (toTicks - fromTicks) / (double)Stopwatch.Frequency;

    private static string ActiveWindowName()
    {
        var app = System.Windows.Application.Current;
        if (app == null)
        {
            return "(none)";
        }
        // app.Windows may only be read on the UI thread, which holds here because this runs inside
        // the Dispatcher job.
        foreach (Window window in app.Windows)
        {
            if (window.IsActive)
            {
                return string.IsNullOrWhiteSpace(window.Title)
                    ? window.GetType().Name
                    : $"{window.GetType().Name} \"{window.Title}\"";
            }
        }
        // None of the app's windows is active.
        return "(HangarControl not in front)";
    }
}
