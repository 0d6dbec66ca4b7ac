using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Services.SimConnect;

/// <summary>
/// Autopilot bug knobs print one APBUG line per detent, so a fast knob turn lands as
/// many quick routes through this class. Each bug is driven by its <c>_SET</c> event
/// with a computed value, so several clicks collapse into a single SET on the
/// final value.
/// Whatever cannot be modelled safely (a bug whose value has no SimVar reading yet, or an
/// aircraft that runs its own autopilot code) goes out as one plain click per
/// detent.
/// The target is worked out in the thread of the click that arrives with count>1,
/// the burst head.
/// </summary>
internal static class ApBugBurst
{
    // count is the total number of identical detent lines the drain already read
    // (including the one being handled now); 1 means an ordinary single click
    [ThreadStatic] private static int t_count;

    // labels already handled inside the current burst
    [ThreadStatic] private static HashSet<string>? t_done;

    private sealed class BugSpec
    {
        public string SetEvent = "";
        public string Var = "";
        public string Units = "";
        public double Step = 1;

        // when the step lives in a SimVar (the altitude knob steps by the
        // autopilot's altitude increment), read it from the sim
        public string? StepVar;
        public bool Wrap360;
        public double Min = double.MinValue;
        public double Max = double.MaxValue;

        // optimistic target: the value the sim will hold once the clicks queued so
        // far have been processed. Lives no longer than ExpectWindowTicks of
        // consecutive clicks.
        public double Expect;
        /// <summary>
        /// Zero means Expect has never been set.
        /// </summary>
        public long ExpectTicks;
        public int LastDir;

        // true when Expect was last written by a SET computed here; false when it
        // was only stepped along by a plain click
        public bool LastWasSet;
        /// <summary>
        /// Guards Expect, ExpectTicks, LastDir and LastWasSet, which several threads update.
        /// </summary>
        public readonly object Gate = new();
    }

    /// <summary>
    /// 30 seconds.
    /// </summary>
    private static readonly long NoteEveryTicks = Stopwatch.Frequency * 30; // at most one note per reason this often

    // aircraft whose own autopilot does not obey the _SET events - the knob clicks
    // go out as plain clicks
    private static readonly string[] OwnAutopilotMarks =
    {
        "PMDG", "FENIX", "FLYBYWIRE", "FBW", "A32NX", "A380X", "INIBUILDS", "HEADWIND",
        "787", "747", "LEONARDO", "MADDOG", "JUSTFLIGHT", "JUST FLIGHT", "AEROSOFT", "CRJ", "BLACKSQUARE",
    };

    private static readonly Dictionary<string, long> _lastNoteTicks = new(System.StringComparer.Ordinal);

    private static readonly HashSet<string> _subscribed = new(System.StringComparer.OrdinalIgnoreCase);

    private static readonly BugSpec Heading = new()
    {
        SetEvent = "HEADING_BUG_SET",
        Var = "AUTOPILOT HEADING LOCK DIR",
        Units = "degrees",
        Wrap360 = true,
    };

    private static readonly BugSpec Obs1 = new()
    {
        SetEvent = "VOR1_SET",
        Var = "NAV OBS:1",
        Units = "degrees",
        Wrap360 = true,
    };

    private static readonly BugSpec Obs2 = new()
    {
        SetEvent = "VOR2_SET",
        Var = "NAV OBS:2",
        Units = "degrees",
        Wrap360 = true,
    };

    private static readonly BugSpec Altitude = new()
    {
        SetEvent = "AP_ALT_VAR_SET_ENGLISH",
        Var = "AUTOPILOT ALTITUDE LOCK VAR",
        Units = "feet",
        Step = 100,
        StepVar = "AUTOPILOT ALTITUDE INCREMENT",
        Min = 0,
        Max = 99900,
    };

    private static readonly BugSpec Speed = new()
    {
        SetEvent = "AP_SPD_VAR_SET",
        Var = "AUTOPILOT AIRSPEED HOLD VAR",
        Units = "knots",
        Min = 0,
        Max = 999,
    };

    private static readonly Dictionary<string, (BugSpec Spec, int Dir)> Map = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["HEADING_BUG_INC"] = (Heading, 1),
        ["HEADING_BUG_DEC"] = (Heading, -1),
        ["VOR1_OBI_INC"] = (Obs1, 1),
        ["VOR1_OBI_DEC"] = (Obs1, -1),
        ["VOR2_OBI_INC"] = (Obs2, 1),
        ["VOR2_OBI_DEC"] = (Obs2, -1),
        ["AP_ALT_VAR_INC"] = (Altitude, 1),
        ["AP_ALT_VAR_DEC"] = (Altitude, -1),
        ["AP_SPD_VAR_INC"] = (Speed, 1),
        ["AP_SPD_VAR_DEC"] = (Speed, -1),
    };

    // how long after the last knob line an Expect value is still trusted
    private static readonly long ExpectWindowTicks = Stopwatch.Frequency * 6 / 10;

    // tighter window within which a single click in the same direction counts as
    // a rapid follow-up of the previous one
    private static readonly long RapidClickTicks = Stopwatch.Frequency * 12 / 100;

    /// <summary>
    /// Marks the current thread as processing a burst of <paramref name="count"/>
    /// identical knob lines.
    /// </summary>
    public static Scope Repeat(int count)
    {
        if (count <= 1)
            return new Scope(false, 0, null);

        // Saves the outer count and done set so that disposing restores them when scopes nest. A
        // fresh done set keeps labels from an outer burst from being absorbed here.
        var scope = new Scope(true, t_count, t_done);
        t_count = count;
        t_done = null;
        return scope;
    }

    /// <summary>
    /// Drives a knob-bug click through its _SET event for the computed (or rapid)
    /// step count. Returns false when the click is not modelled safely and must go
    /// out as plain clicks.
    /// </summary>
    public static bool TryHandle(string cleanName, int data)
    {
        if (string.IsNullOrEmpty(cleanName) || !Map.TryGetValue(cleanName.Trim(), out var map))
            return false;
        // Clicks carrying any other data value go out as plain clicks.
        if (data != 0 && data != 1)
            return false;

        var spec = map.Spec;
        var dir = map.Dir;
        // Zero means no burst scope is open on this thread, so the line counts as a single click.
        var count = t_count == 0 ? 1 : t_count;

        // Single clicks run the same aircraft and Mach checks inside TryRapidClick.
        if (count > 1 && UsesOwnAutopilot())
        {
            Note("own", cleanName.Trim() + ": this aircraft runs its own autopilot (" + AircraftText() + "), so fast knob turns go out as plain clicks");
            return false;
        }

        if (count > 1 && ReferenceEquals(spec, Speed) && InMachMode())
        {
            Note("mach", cleanName.Trim() + ": speed is in Mach, so fast knob turns go out as plain clicks");
            return false;
        }

        if (count <= 1)
        {
            // a single click right behind a previous one in the same direction
            // is sent as a SET computed from the expected value
            if (TryRapidClick(spec, dir, out var inlineTarget))
            {
                // The _SET events take an integer, so the target is rounded first.
                var inlineRounded = (int)System.Math.Round(inlineTarget);
                try
                {
                    SimConnectService.SendEvent(spec.SetEvent, inlineRounded);
                    HcLog.Trace("ApBugBurst", $"[APBUG] {cleanName.Trim()} fast click -> {spec.SetEvent} {inlineRounded}");
                }
                catch (System.Exception ex)
                {
                    HcLog.Trace("ApBugBurst", $"[APBUG] {spec.SetEvent} failed: {ex.Message}");
                }
                return true;
            }

            // The plain click still goes out (false is returned). This only advances Expect so
            // that a rapid follow-up can be computed.
            NoteSingle(spec, dir);
            return false;
        }

        var label = cleanName.Trim().ToUpperInvariant();

        // a label that repeats inside a burst is absorbed: its effect is already in
        // the target the first one computed
        if (t_done != null && t_done.Contains(label))
            return true;

        if (!TryComputeTarget(spec, dir * count, out var target))
        {
            Note("nolive-burst", $"{cleanName.Trim()} x{count}: {spec.Var} has no reading yet, sent as {count} plain clicks");
            return false;
        }

        (t_done ??= new HashSet<string>()).Add(label);
        var rounded = (int)System.Math.Round(target);

        try
        {
            SimConnectService.SendEvent(spec.SetEvent, rounded);
            HcLog.Trace("ApBugBurst", $"[APBUG] {label} x{count} -> {spec.SetEvent} {rounded}");
        }
        catch (System.Exception ex)
        {
            HcLog.Trace("ApBugBurst", $"[APBUG] {spec.SetEvent} failed: {ex.Message}");
        }

        return true;
    }

    private static void Note(string reason, string message)
    {
        var now = Stopwatch.GetTimestamp();
        lock (_lastNoteTicks)
        {
            // Rate-limited per reason key. "own" and "mach" are each shared by two different
            // messages.
            if (_lastNoteTicks.TryGetValue(reason, out var last) && now - last < NoteEveryTicks)
                return;
            _lastNoteTicks[reason] = now;
        }

        try { App.Logger?.LogInfo("ApBugBurst", "APBUG-100", message); } catch { }
    }

    private static string AircraftText()
    {
        try
        {
            var id = SimConnectService.Instance.LastIdentity;
            return id == null ? "unknown" : $"{id.Title} / {id.AtcType} / {id.AtcModel}";
        }
        catch { return "unknown"; }
    }

    private static bool UsesOwnAutopilot()
    {
        try
        {
            var id = SimConnectService.Instance.LastIdentity;
            if (id == null)
                return false;

            // The marks are uppercase and matched as plain substrings, so "787" or "CRJ" anywhere
            // in the title, type or model matches.
            var text = $"{id.Title} {id.AtcType} {id.AtcModel}".ToUpperInvariant();
            foreach (var mark in OwnAutopilotMarks)
            {
                if (text.Contains(mark, System.StringComparison.Ordinal))
                    return true;
            }
        }
        catch { }
        return false;
    }

    // the speed bug is only modelled in knots, so the Mach mode var is watched
    private static bool InMachMode()
    {
        try
        {
            var reader = SimConnectService.Instance.SimVarReader;
            if (reader.TryGetValue("AUTOPILOT MANAGED SPEED IN MACH", "bool", out var mach))
                return mach >= 0.5;
            // The first call only starts the subscription and treats speed as knots until a
            // reading arrives.
            _ = reader.SubscribeAsync("AUTOPILOT MANAGED SPEED IN MACH", "bool");
        }
        catch { }
        return false;
    }

    private static void NoteSingle(BugSpec spec, int dir)
    {
        EnsureSubscribed(spec);
        lock (spec.Gate)
        {
            var now = Stopwatch.GetTimestamp();

            // step the optimistic target too, so a following click computes from
            // where this one lands, not from a readback that has not caught up yet
            var step = StepOf(spec);
            // Inside the window Expect keeps stepping without a readback, because the sim may not
            // have caught up with the earlier clicks.
            if (spec.ExpectTicks != 0 && now - spec.ExpectTicks < ExpectWindowTicks)
            {
                spec.Expect = Normalize(spec, spec.Expect + dir * step);
                spec.ExpectTicks = now;
                spec.LastDir = dir;
                spec.LastWasSet = false;
                return;
            }

            if (TryReadLive(spec, out var live))
            {
                spec.Expect = Normalize(spec, live + dir * step);
                spec.ExpectTicks = now;
                spec.LastDir = dir;
                spec.LastWasSet = false;
                return;
            }

            // Expect stays unset (ticks 0), so TryRapidClick declines the next click.
            Note("nolive", "Knob click on " + spec.Var + ": no reading of it from the sim yet, so fast clicks right after this one go out as plain clicks");
        }
    }

    private static bool TryRapidClick(BugSpec spec, int dir, out double target)
    {
        target = 0;
        lock (spec.Gate)
        {
            var now = Stopwatch.GetTimestamp();
            // This check runs under the lock, but the aircraft and Mach checks run outside it.
            // Another thread may move Expect in between, so the same check is repeated before the
            // value is used.
            if (spec.ExpectTicks == 0 || now - spec.ExpectTicks > RapidClickTicks || spec.LastDir != dir)
                return false;
        }

        if (UsesOwnAutopilot())
        {
            Note("own", $"Fast clicks on {spec.Var}: this aircraft runs its own autopilot ({AircraftText()}), so they go out as plain clicks");
            return false;
        }

        if (ReferenceEquals(spec, Speed) && InMachMode())
        {
            Note("mach", "Fast clicks on the speed knob: speed is in Mach, so they go out as plain clicks");
            return false;
        }

        lock (spec.Gate)
        {
            var now = Stopwatch.GetTimestamp();
            // This repeats the test from the first lock block, because the state may have changed
            // while the lock was released.
            if (spec.ExpectTicks == 0 || now - spec.ExpectTicks > RapidClickTicks || spec.LastDir != dir)
                return false;

            var step = StepOf(spec);
            var value = Normalize(spec, spec.Expect + dir * step);

            // coarse-stepped bugs snap onto their step grid
            if (!spec.Wrap360 && step >= 10)
                value = Normalize(spec, System.Math.Round(value / step) * step);

            spec.Expect = value;
            spec.ExpectTicks = now;
            spec.LastDir = dir;
            spec.LastWasSet = true;
            target = value;
            return true;
        }
    }

    private static bool TryComputeTarget(BugSpec spec, int signedSteps, out double target)
    {
        target = 0;
        EnsureSubscribed(spec);
        lock (spec.Gate)
        {
            var now = Stopwatch.GetTimestamp();
            double baseValue;
            var dir = System.Math.Sign(signedSteps);
            var liveOk = TryReadLive(spec, out var live);

            if (spec.ExpectTicks != 0 && now - spec.ExpectTicks < ExpectWindowTicks)
            {
                baseValue = spec.Expect;
                // Jump to the readback only when Expect came from plain clicks in the same
                // direction and the sim is already past it. After a SET computed here, the
                // readback may still show the old value, so Expect wins.
                if (liveOk && !spec.LastWasSet && spec.LastDir == dir && IsAhead(spec, live, baseValue, dir))
                    baseValue = live;
            }
            else if (liveOk)
                baseValue = live;
            else
                return false;

            var step = StepOf(spec);
            target = Normalize(spec, baseValue + signedSteps * step);
            // Snapping can overshoot the limits, hence the second Normalize. Example: increment
            // 1000, target clamped to 99900, 99.9 rounds to 100, giving 100000, which clamps back
            // to 99900.
            if (!spec.Wrap360 && step >= 10)
                target = System.Math.Round(target / step) * step;
            target = Normalize(spec, target);

            spec.Expect = target;
            spec.ExpectTicks = now;
            spec.LastDir = dir;
            spec.LastWasSet = true;
            return true;
        }
    }

    private static bool TryReadLive(BugSpec spec, out double value)
    {
        value = 0;
        try
        {
            var reader = SimConnectService.Instance.SimVarReader;
            return reader != null && reader.TryGetValue(spec.Var, spec.Units, out value);
        }
        catch { return false; }
    }

    // whether a readback is already beyond the expected value in the click direction
    private static bool IsAhead(BugSpec spec, double a, double b, int dir)
    {
        var delta = a - b;
        if (spec.Wrap360)
        {
            // Folds the difference into the range -180 to below 180, so a crossing of north counts
            // as a small step. Example: readback 5, expected 355 gives -350, then 190, then 10, so
            // it is 10 degrees ahead when turning right.
            delta = ((delta % 360) + 540) % 360 - 180;
        }

        // The readback has to lead by more than half a unit. Smaller gaps count as rounding, not
        // as the sim having moved further.
        return delta * dir > 0.5;
    }

    // most knob bugs step by a fixed amount; the altitude bug's step follows the
    // autopilot's increment and is re-read each time
    private static double StepOf(BugSpec spec)
    {
        if (spec.StepVar != null)
        {
            try
            {
                var reader = SimConnectService.Instance.SimVarReader;
                // A value below 1 (including an unread zero) falls back to the fixed Step of 100.
                if (reader != null && reader.TryGetValue(spec.StepVar, spec.Units, out var live) && live >= 1)
                    return live;
            }
            catch { }
        }

        return spec.Step;
    }

    private static double Normalize(BugSpec spec, double v)
    {
        if (spec.Wrap360)
        {
            // C# % keeps the sign of the left operand: -10 % 360 is -10, which the next step turns
            // into 350.
            v %= 360;
            if (v < 0)
                v += 360;
            // A value such as 359.6 would round to 360 when sent, so it is sent as 0.
            if (System.Math.Round(v) >= 360)
                v = 0;
            return v;
        }

        return System.Math.Clamp(v, spec.Min, spec.Max);
    }

    private static void EnsureSubscribed(BugSpec spec)
    {
        Subscribe(spec.Var, spec.Units);
        if (spec.StepVar != null)
            Subscribe(spec.StepVar, spec.Units);
    }

    private static void Subscribe(string name, string units)
    {
        // one subscription per SimVar; a failed subscribe is forgotten so the
        // next call retries it
        var key = name + "|" + units;
        lock (_subscribed)
        {
            // The key is added before the subscribe finishes, so concurrent callers do not
            // subscribe twice.
            if (!_subscribed.Add(key)) // already have (or have asked for) this one
                return;
        }

        // Fire and forget: the caller does not wait, so the first lookup after a new subscription
        // usually finds no reading.
        _ = Task.Run(async () =>
        {
            try
            {
                var reader = SimConnectService.Instance.SimVarReader;
                if (reader == null || !await reader.SubscribeAsync(name, units).ConfigureAwait(false))
                {
                    lock (_subscribed) _subscribed.Remove(key);
                    return;
                }

                // ask for a readback right away instead of waiting for the next poll
                reader.TriggerImmediateUpdate();
            }
            catch
            {
                lock (_subscribed) _subscribed.Remove(key);
            }
        });
    }

    /// <summary>RAII handle for the current thread's burst count.</summary>
    public readonly struct Scope : System.IDisposable
    {
        private readonly bool _active;
        private readonly int _prevCount;
        private readonly HashSet<string>? _prevDone;

        internal Scope(bool active, int prevCount, HashSet<string>? prevDone)
        {
            _active = active;
            _prevCount = prevCount;
            _prevDone = prevDone;
        }

        public void Dispose()
        {
            // A scope made for a count of 1 or less never touched the thread state.
            if (!_active)
                return;
            t_count = _prevCount;
            t_done = _prevDone;
        }
    }
}
