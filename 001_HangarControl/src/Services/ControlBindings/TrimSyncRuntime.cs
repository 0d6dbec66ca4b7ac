/*
 * Remaps trim-axis values so that a physical wheel and the sim's own trim stay in step:
 * MapTrimAxis adds a per-channel offset to each incoming value, while a 50 ms timer reads the
 * sim's trim variables and decides when to learn from them or re-anchor that offset. Each channel
 * is keyed by axis index and event and guarded by its own lock, because MapTrimAxis runs on the
 * caller's thread and OnTick on the timer's. Once the wheel and the sim reading have both been
 * still long enough, the tick either stores a (wheel output, sim reading) pair or, if the reading
 * has drifted from the last baseline, calls TakeUp to shift the offset. Stored pairs are fitted
 * against a few reading-to-output models plus an interpolated correction, and are loaded per
 * aircraft and event from a JSON file and saved back in the background. Nothing is remapped until
 * Start has run, and Stop discards all channel state.
 */
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using HangarControl.Services.SimConnect;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace HangarControl.Services.ControlBindings;

/// <summary>
/// While running, <see cref="MapTrimAxis"/> offsets a trim axis value by whatever the trim has been moved away
/// from the wheel position without the wheel. When the sim's trim reading moves on its own, the offset is taken
/// up so the output follows the sim again, and moving the wheel carries on from there. How the sim's trim reading
/// relates to the value sent is learned per aircraft and trim event, and kept on disk.
/// </summary>
public static class TrimSyncRuntime
{
    private const string MODULE_ID = "TrimSyncRT";

    /// <summary>
    /// Timer period; the millisecond thresholds below are compared against stopwatch ticks
    /// converted by ElapsedMs.
    /// </summary>
    private const int TickMs = 50;
    private const long StaleChannelMs = 5000;
    private const long EnsureSubscribeMs = 2000;
    private const long WheelRestMs = 500;
    private const long SimSettleMs = 300;
    private const long FreshMs = 1500;
    /// <summary>
    /// Norm changes at or below this are treated as input noise rather than wheel movement.
    /// </summary>
    private const double WheelMoveEps = 0.002;
    private const double SimMoveEps = 0.002;
    private const double DriftTolerance = 0.005;
    private const double OffsetEps = 0.0005;
    private const int MaxPairs = 40;
    private const double PairMergeOut = 0.01;
    private const double NotFollowingSpread = 0.15;
    private const double RejectError = 0.03;
    private const double FitMean = 0.01;
    private const double FitMax = 0.02;
    private const int RejectsBeforeRelearn = 3;

    private const string ElevEx1Var = "ELEVATOR TRIM PCT EX1";
    private const string ElevPctVar = "ELEVATOR TRIM PCT";
    private const string ElevUpLimitVar = "ELEVATOR TRIM UP LIMIT";
    private const string ElevDownLimitVar = "ELEVATOR TRIM DOWN LIMIT";
    private const string AileronPctVar = "AILERON TRIM PCT";
    private const string RudderPctVar = "RUDDER TRIM PCT";
    private const string PctUnits = "percent over 100";

    private static Timer? _timer;
    private static volatile bool _running;

    /// <summary>
    /// A sim reading is either a normalised "EX1" value or a signed percent; a field the sim did
    /// not provide stays NaN, so aileron and rudder readings only ever carry Pct.
    /// </summary>
    private struct Reading
    {
        public double Ex1;
        public double Pct;
        public static Reading None => new Reading { Ex1 = double.NaN, Pct = double.NaN };
    }

    /// <summary>
    /// Inverse turns one reading plus the elevator up and down limits into a 0..1 output; UsesEx1
    /// picks which reading field it takes, and NeedsLimits excludes the model unless LimitsDiffer
    /// holds.
    /// </summary>
    private sealed class Model
    {
        public string Name = "";
        public bool UsesEx1;
        public bool NeedsLimits;
        public Func<double, double, double, double> Inverse = (r, up, dn) => r;
    }

    /// <summary>
    /// Clears any leftover channel and subscription state and resets the elevator limits before the
    /// timer starts.
    /// </summary>
    public static void Start()
    {
        if (_running) return;
        _running = true;
        _channels.Clear();
        _subEnsureTicks.Clear();
        _elevUp = _elevDown = double.NaN;
        _timer = new Timer(OnTick, null, TickMs, TickMs);
        App.Logger?.LogVerbose(MODULE_ID, "TS-001", "TrimSyncRuntime started");
    }

    public static void Stop()
    {
        if (!_running) return;
        _running = false;
        try { _timer?.Change(Timeout.Infinite, Timeout.Infinite); } catch { }
        try { _timer?.Dispose(); } catch { }
        _timer = null;
        _channels.Clear();
        _subEnsureTicks.Clear();
        App.Logger?.LogVerbose(MODULE_ID, "TS-002", "TrimSyncRuntime stopped");
    }

    /// <summary>
    /// Returns norm unchanged when not running, when the event is not a recognised trim event, or
    /// if anything throws, so a failure never blocks the axis.
    /// </summary>
    public static double MapTrimAxis(int axisIndex, string? simEvent, double norm)
    {
        if (!_running)
            return norm;

        try
        {
            if (!TryResolveTrimAxis(simEvent, out var axis))
                return norm;

            // The same physical axis bound to two different events gets two independent channels.
            var key = axisIndex + "|" + simEvent;
            var ch = _channels.GetOrAdd(key, k => new Channel { Key = k });
            var now = Stopwatch.GetTimestamp();

            lock (ch.Gate)
            {
                ch.SimEvent = simEvent ?? "";
                ch.Axis = axis;
                ch.LastGateTicks = now;

                // On first sight the offset is set from the current sim reading so the output
                // starts where the sim's trim already is; if no fresh reading exists yet, OnTick
                // does this later through PendingPickup.
                if (!ch.Seen)
                {
                    ch.Seen = true;
                    ch.Hold = false;
                    ch.LatestNorm = norm;
                    ch.LastWheelMoveTicks = now;
                    if (TryRead(axis, out var sim, out _))
                    {
                        SwitchTable(ch, CurrentAircraft());
                        TakeUp(ch, sim, "picked up");
                        // TakeUp sets Hold whenever an earlier value was returned; on first pickup
                        // the computed offset is applied immediately instead.
                        ch.Hold = false;
                        ch.PendingPickup = false;
                    }
                    else
                    {
                        ch.PendingPickup = true;
                    }
                }
                else if (double.IsNaN(ch.LatestNorm) || Math.Abs(norm - ch.LatestNorm) > WheelMoveEps)
                {
                    // A real wheel move releases any Hold and clears PairTaken and HasBaseline, so
                    // once wheel and sim settle the tick learns a new pair before it checks for
                    // drift again.
                    ch.LastWheelMoveTicks = now;
                    ch.LatestNorm = norm;
                    ch.Hold = false;
                    ch.PairTaken = false;
                    ch.HasBaseline = false;
                    ch.PendingPickup = false;
                }

                // While held, the value already sent is repeated, so the sim keeps the trim it
                // moved to on its own; the new offset only shows once the wheel moves.
                if (ch.Hold && !double.IsNaN(ch.LastReturned))
                    return ch.LastReturned;

                // Clamping also shrinks the offset by the excess: norm 0.8 with offset 0.3 outputs
                // 1.0 and leaves offset 0.2, so turning the wheel back reduces the output at once.
                var outNorm = norm + ch.Offset;
                if (outNorm > 1.0)
                {
                    ch.Offset = 1.0 - norm;
                    outNorm = 1.0;
                }
                else if (outNorm < 0.0)
                {
                    ch.Offset = -norm;
                    outNorm = 0.0;
                }
                // Offsets under 0.05% snap to zero so the output becomes the plain clamped wheel
                // value.
                if (Math.Abs(ch.Offset) < OffsetEps)
                {
                    ch.Offset = 0;
                    outNorm = Math.Clamp(norm, 0.0, 1.0);
                }
                ch.LastOutNorm = outNorm;
                ch.LastReturned = outNorm;
                return outNorm;
            }
        }
        catch
        {
            return norm;
        }
    }

    /// <summary>
    /// Sets the offset so that the current wheel position maps to the output the sim reading
    /// implies: target 0.62 with the wheel at 0.5 gives offset 0.12. An unknown wheel position is
    /// taken as 0.5.
    /// </summary>
    private static void TakeUp(Channel ch, Reading sim, string why)
    {
        if (!TrySimToOut(ch, sim, out var target, out var model))
            return;
        var wheel = double.IsNaN(ch.LatestNorm) ? 0.5 : ch.LatestNorm;
        var newOff = target - wheel;
        if (Math.Abs(newOff) < OffsetEps)
            newOff = 0;
        var old = ch.Offset;
        ch.Offset = newOff;
        ch.LastOutNorm = target;
        // Marks this reading as the baseline and as already accounted for, so the tick neither
        // learns a pair from it nor treats it as drift.
        ch.Hold = !double.IsNaN(ch.LastReturned);
        ch.HasBaseline = true;
        ch.Baseline = sim;
        ch.PairTaken = true;
        if (Math.Abs(old - newOff) >= OffsetEps)
            App.Logger?.LogVerbose(MODULE_ID, "TS-010",
                $"{ch.SimEvent} {why}: wheel={wheel * 100:F1}% sim ex1={sim.Ex1:F4} pct={sim.Pct:F4} -> {target * 100:F1}% offset={newOff * 100:F1}% ({model.Name}, {ch.Pairs.Count} learned)");
    }

    /// <summary>
    /// Runs on the timer thread every 50 ms, removing stale channels, keeping subscriptions alive,
    /// and for each channel deciding between pickup, learning a pair and taking up drift.
    /// </summary>
    private static void OnTick(object? state)
    {
        if (!_running) return;

        try
        {
            bool connected;
            try { connected = SimConnectService.Instance.IsConnected; } catch { connected = false; }

            var now = Stopwatch.GetTimestamp();

            // Channels that MapTrimAxis has not touched for 5 s are dropped; a fresh one is
            // created on the next call.
            foreach (var kv in _channels)
                if (ElapsedMs(kv.Value.LastGateTicks, now) > StaleChannelMs)
                    _channels.TryRemove(kv.Key, out _);

            // While disconnected every channel is reset to unseen, so the first value after
            // reconnecting picks up the sim's trim again.
            if (!connected)
            {
                foreach (var kv in _channels)
                {
                    var ch = kv.Value;
                    lock (ch.Gate) ResetSim(ch);
                }
                _elevUp = _elevDown = double.NaN;
                return;
            }

            EnsureSubscribed(ElevPctVar, PctUnits, now);
            EnsureSubscribed(AileronPctVar, PctUnits, now);
            EnsureSubscribed(RudderPctVar, PctUnits, now);
            // The EX1 and limit variables are needed only for elevator channels, so they are
            // subscribed only after one has been used.
            if (_channels.Values.Any(c => c.Axis == Axis.Elevator && c.Seen))
            {
                EnsureSubscribed(ElevEx1Var, PctUnits, now);
                EnsureSubscribed(ElevUpLimitVar, "degrees", now);
                EnsureSubscribed(ElevDownLimitVar, "degrees", now);
                ReadElevatorLimits();
            }

            var aircraft = CurrentAircraft();

            foreach (var kv in _channels)
            {
                var ch = kv.Value;
                lock (ch.Gate)
                {
                    if (!ch.Seen) continue;

                    if (!TryRead(ch.Axis, out var s, out var stampUtc))
                        continue;
                    var ageMs = (DateTime.UtcNow - stampUtc).TotalMilliseconds;
                    if (ageMs > FreshMs)
                        continue;

                    SwitchTable(ch, aircraft);
                    // Only a new sample timestamp counts as a new read, so the same cached sample
                    // seen on later ticks does not extend how long the reading looks stable.
                    if (stampUtc != ch.SimStampUtc)
                    {
                        ch.SimStampUtc = stampUtc;
                        // Backdates the read to when the sample arrived: a sample 200 ms old is
                        // stamped 200 ms before now.
                        var arrivalTicks = now - (long)(Math.Max(0, ageMs) * Stopwatch.Frequency / 1000.0);
                        if (!ch.HasSim || Differs(s, ch.Sim))
                        {
                            ch.Sim = s;
                            ch.HasSim = true;
                            ch.SimChangedTicks = arrivalTicks;
                        }

                        ch.SimLastReadTicks = arrivalTicks;
                    }

                    if (ch.PendingPickup)
                    {
                        ch.PendingPickup = false;
                        TakeUp(ch, s, "picked up");
                        continue;
                    }

                    if (double.IsNaN(ch.LastOutNorm))
                        continue;

                    // Gives the wheel 500 ms to rest before any sim reading is trusted.
                    if (ElapsedMs(ch.LastWheelMoveTicks, now) < WheelRestMs)
                        continue;
                    // The reading must have stayed unchanged for 300 ms between its last change
                    // and its latest arrival.
                    if (ElapsedMs(ch.SimChangedTicks, ch.SimLastReadTicks) < SimSettleMs)
                        continue;
                    // The latest sample must have arrived at least 500 ms after the last wheel
                    // move, so it reflects the sim's answer to that move and not an earlier state.
                    if (ElapsedMs(ch.LastWheelMoveTicks, ch.SimLastReadTicks) < WheelRestMs)
                        continue;

                    // The first settled reading after a wheel move is learned as a pair rather
                    // than checked for drift.
                    if (!ch.PairTaken)
                    {
                        OnWheelRested(ch);
                        continue;
                    }

                    if (!ch.HasBaseline)
                        continue;
                    var model = PickModel(ch, ch.Sim);
                    if (model == null)
                        continue;
                    // When the stored pairs show the reading staying put while the wheel moved,
                    // drift cannot be judged, so the baseline just follows the reading and no
                    // pickup happens.
                    if (NotFollowing(ch, model))
                    {
                        if (!ch.LoggedNotFollowing)
                        {
                            ch.LoggedNotFollowing = true;
                            App.Logger?.LogInfo(MODULE_ID, "TS-020",
                                $"{ch.SimEvent}: the sim's trim reading doesn't move when the wheel does; not picking up on this aircraft");
                        }
                        ch.Baseline = ch.Sim;
                        continue;
                    }
                    if (!TrySimToOut(ch, ch.Sim, out var origin, out _) ||
                        !TrySimToOut(ch, ch.Baseline, out var orig, out _))
                        continue;
                    // Drift is measured in output space, converting both current and baseline
                    // readings; a change of 0.5% or less is ignored.
                    if (Math.Abs(origin - orig) <= DriftTolerance)
                        continue;
                    TakeUp(ch, ch.Sim, "trim moved without the wheel, picked up");
                }
            }
        }
        catch (Exception ex)
        {
            App.Logger?.LogVerbose(MODULE_ID, "TS-E001", $"Trim sync tick failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Records the settled (output, reading) pair, unless it contradicts what has been learned, in
    /// which case the sim is assumed to have moved the trim itself.
    /// </summary>
    private static void OnWheelRested(Channel ch)
    {
        var np = new Pair { Out = ch.LastOutNorm, Ex1 = ch.Sim.Ex1, Pct = ch.Sim.Pct };

        var model = PickModel(ch, ch.Sim);
        // A disagreement is considered only once at least two usable points exist and the
        // prediction is off by more than 3%.
        if (model != null && UsablePoints(model, ch.Pairs).Count >= 2 && !NotFollowing(ch, model) &&
            TrySimToOut(ch, ch.Sim, out var predicted, out _) &&
            Math.Abs(predicted - ch.LastOutNorm) > RejectError)
        {
            var withNew = new List<Pair>(ch.Pairs) { np };
            // If no available model could fit the old pairs plus the new one within a 1% mean and
            // 2% worst error, the new pair is treated as an outlier.
            var some = AvailableModels(ch.Sim)
                .Any(m => Fit(m, withNew, out var mean, out var mx) && mean < FitMean && mx < FitMax);
            if (!some)
            {
                // The first two outliers in a row are taken up as sim-side trim moves; the third
                // clears the table and the pair starts a fresh one.
                ch.Rejects++;
                if (ch.Rejects < RejectsBeforeRelearn)
                {
                    TakeUp(ch, ch.Sim, "trim moved right after the wheel, picked up");
                    return;
                }

                App.Logger?.LogVerbose(MODULE_ID, "TS-031",
                    $"{ch.SimEvent}: learned trim mapping keeps disagreeing, relearning");
                ch.Pairs.Clear();
            }
        }
        // Any accepted pair ends a run of outliers.
        ch.Rejects = 0;

        ch.PairTaken = true;
        ch.HasBaseline = true;
        ch.Baseline = ch.Sim;

        AddPair(ch, np);
        var key = ch.TableKey;
        // The save gets its own copy because the channel's list keeps changing under its lock
        // while the save runs on the thread pool.
        var copy = ch.Pairs.ToList();
        Task.Run(() => SavePairs(key, copy));
    }

    /// <summary>
    /// Returns a channel to its never-seen state and drops its loaded table, so SwitchTable reloads
    /// it from disk when the channel is next read.
    /// </summary>
    private static void ResetSim(Channel ch)
    {
        ch.Seen = false;
        ch.PendingPickup = false;
        ch.Offset = 0;
        ch.Hold = false;
        ch.HasBaseline = false;
        ch.PairTaken = false;
        ch.Rejects = 0;
        ch.LastOutNorm = double.NaN;
        ch.LastReturned = double.NaN;
        ch.HasSim = false;
        ch.Sim = Reading.None;
        ch.SimStampUtc = DateTime.MinValue;
        ch.TableKey = "";
        ch.Pairs = new List<Pair>();
    }

    /// <summary>
    /// Turns EX1 into degrees between -dn and +up: with up 10 and dn 5, r 0 gives -5 and r 1 gives
    /// 10.
    /// </summary>
    private static double DegFromEx1(double r, double up, double dn)
        => Math.Clamp(r, 0.0, 1.0) * (up + dn) - dn;

    /// <summary>
    /// Candidate mappings from a reading back to output, tried in this order; when up equals dn the
    /// three limit-based ones all reduce to r, which is why LimitsDiffer gates them.
    /// </summary>
    private static readonly Model[] Models =
    {
        new Model { Name = "linear", UsesEx1 = true,
            Inverse = (r, up, dn) => Math.Clamp(r, 0.0, 1.0) },
        new Model { Name = "pct", UsesEx1 = false,
            Inverse = (r, up, dn) => Math.Clamp((r + 1.0) * 0.5, 0.0, 1.0) },
        new Model { Name = "neutral", UsesEx1 = true, NeedsLimits = true,
            Inverse = (r, up, dn) =>
            {
                // n is the EX1 value at zero degrees; each side is stretched so n maps to 0.5.
                // With up 10 and dn 5, n is 1/3, so r 1/3 gives 0.5 and r 1 gives 1.
                var n = dn / (up + dn);
                r = Math.Clamp(r, 0.0, 1.0);
                return r < n ? r / (2.0 * n) : 0.5 + (r - n) / (2.0 * (1.0 - n));
            } },
        new Model { Name = "neutral-max", UsesEx1 = true, NeedsLimits = true,
            Inverse = (r, up, dn) => Math.Clamp((DegFromEx1(r, up, dn) / Math.Max(up, dn) + 1.0) * 0.5, 0.0, 1.0) },
        new Model { Name = "neutral-min", UsesEx1 = true, NeedsLimits = true,
            Inverse = (r, up, dn) => Math.Clamp((DegFromEx1(r, up, dn) / Math.Min(up, dn) + 1.0) * 0.5, 0.0, 1.0) },
    };

    /// <summary>
    /// An empty result makes the table key start with "|", which LoadPairs and SavePairs treat as
    /// not persisted.
    /// </summary>
    private static string CurrentAircraft()
    {
        try
        {
            return SimConnectService.Instance.LoadedAircraftFile ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Loads the aircraft-and-event table when the key changes; rejects and the not-following log
    /// flag reset with it, since both belong to the old table.
    /// </summary>
    private static void SwitchTable(Channel ch, string aircraft)
    {
        var key = aircraft + "|" + ch.SimEvent.Trim().ToUpperInvariant();
        if (string.Equals(key, ch.TableKey, StringComparison.Ordinal))
            return;
        ch.TableKey = key;
        ch.Pairs = LoadPairs(key);
        ch.Rejects = 0;
        ch.LoggedNotFollowing = false;
    }

    /// <summary>
    /// Both limits must be known and above 0.01 degrees and differ by more than 0.01 degrees.
    /// </summary>
    private static bool LimitsDiffer
        => !double.IsNaN(_elevUp) && !double.IsNaN(_elevDown) &&
           _elevUp > 0.01 && _elevDown > 0.01 && Math.Abs(_elevUp - _elevDown) > 0.01;

    private static double ReadingFor(Model m, Reading r) => m.UsesEx1 ? r.Ex1 : r.Pct;
    private static double ReadingFor(Model m, Pair p) => m.UsesEx1 ? p.Ex1 : p.Pct;

    private static double Inverse(Model m, double reading) => m.Inverse(reading, _elevUp, _elevDown);

    /// <summary>
    /// A model is skipped when the reading it needs is missing, so aileron and rudder only ever get
    /// the "pct" model.
    /// </summary>
    private static IEnumerable<Model> AvailableModels(Reading r)
    {
        foreach (var m in Models)
        {
            if (double.IsNaN(ReadingFor(m, r)))
                continue;
            if (m.NeedsLimits && !LimitsDiffer)
                continue;
            yield return m;
        }
    }

    /// <summary>
    /// Drops pairs at the reading's end stops, then every pair whose reading matches another's
    /// within 0.002 while their outputs differ by more than 0.01; both pairs of such a clash are
    /// dropped.
    /// </summary>
    private static List<Pair> UsablePoints(Model m, List<Pair> pairs)
    {
        var pts = pairs.Where(p => !double.IsNaN(ReadingFor(m, p)) && !AtEnd(p)).ToList();
        return pts.Where(p => !pts.Any(q => Math.Abs(ReadingFor(m, q) - ReadingFor(m, p)) <= 0.002 &&
                                            Math.Abs(q.Out - p.Out) > 0.01)).ToList();
    }

    /// <summary>
    /// At an end stop the reading saturates, so many wheel positions share one reading and the pair
    /// says nothing about the mapping.
    /// </summary>
    private static bool AtEnd(Pair p)
    {
        if (double.IsNaN(p.Ex1))
            return !double.IsNaN(p.Pct) && Math.Abs(p.Pct) >= 0.998;
        return p.Ex1 <= 0.002 || p.Ex1 >= 0.998;
    }

    /// <summary>
    /// Scores a model by the absolute error between its inverse and the recorded outputs; false
    /// when no usable points remain.
    /// </summary>
    private static bool Fit(Model m, List<Pair> pairs, out double mean, out double max)
    {
        mean = max = 0;
        var pts = UsablePoints(m, pairs);
        if (pts.Count == 0)
            return false;
        var sum = 0.0;
        foreach (var p in pts)
        {
            var err = Math.Abs(Inverse(m, ReadingFor(m, p)) - p.Out);
            sum += err;
            if (err > max)
                max = err;
        }

        mean = sum / pts.Count;
        return true;
    }

    /// <summary>
    /// The first available model is the fallback when nothing fits; a later one wins only if its
    /// mean error is lower by more than 0.0001, so ties favour the earlier model. Null only when no
    /// model is available.
    /// </summary>
    private static Model? PickModel(Channel ch, Reading r)
    {
        Model? best = null;
        var bestMean = double.MaxValue;
        foreach (var m in AvailableModels(r))
        {
            best ??= m;
            if (Fit(m, ch.Pairs, out var mean, out _) && mean < bestMean - 0.0001)
            {
                bestMean = mean;
                best = m;
            }
        }

        return best;
    }

    /// <summary>
    /// Detects a reading that never moves: wheel outputs 0.2 and 0.6 with identical readings give
    /// an output spread of 0.4 against a reading spread of 0, so this returns true.
    /// </summary>
    private static bool NotFollowing(Channel ch, Model m)
    {
        var pts = ch.Pairs.Where(p => !double.IsNaN(ReadingFor(m, p))).ToList();
        if (pts.Count < 2)
            return false;
        var freeSpread = pts.Max(p => p.Out) - pts.Min(p => p.Out);
        var readingSpread = pts.Max(p => ReadingFor(m, p)) - pts.Min(p => ReadingFor(m, p));
        return freeSpread >= NotFollowingSpread && readingSpread <= 0.004;
    }

    /// <summary>
    /// Converts a reading to output through the picked model, then adds a correction interpolated
    /// from the learned pairs' residuals.
    /// </summary>
    private static bool TrySimToOut(Channel ch, Reading r, out double outNorm, out Model model)
    {
        outNorm = double.NaN;
        model = Models[0];
        var m = PickModel(ch, r);
        if (m == null)
            return false;
        model = m;
        var basePos = Inverse(m, ReadingFor(m, r));
        // With a reading that does not follow the wheel the residuals are meaningless, so the bare
        // model value is returned.
        if (NotFollowing(ch, m))
        {
            outNorm = basePos;
            return true;
        }

        var e = new List<(double word, double delta)>();
        foreach (var p in UsablePoints(m, ch.Pairs))
        {
            var b = Inverse(m, ReadingFor(m, p));
            e.Add((b, p.Out - b));
        }

        e = e.OrderBy(x => x.word).ToList();
        var corr = 0.0;
        if (e.Count > 0)
        {
            // Zero corrections are anchored at 0 and 1 when no pair lies there. One pair at base
            // 0.4 with delta 0.05 gives a correction of 0.025 at base 0.2 and also at base 0.7.
            if (e[0].word > 0.001)
                e.Insert(0, (0.0, 0.0));
            if (e[^1].word < 0.999)
                e.Add((1.0, 0.0));
            for (var i = 0; i < e.Count - 1; i++)
            {
                var lo = e[i];
                var hi = e[i + 1];
                if (basePos < lo.word || basePos > hi.word)
                    continue;
                // A zero-width segment, from two points at the same base, takes the lower point's
                // delta instead of dividing by zero.
                corr = hi.word - lo.word < 1e-9
                    ? lo.delta
                    : lo.delta + (basePos - lo.word) / (hi.word - lo.word) * (hi.delta - lo.delta);
                break;
            }
        }

        outNorm = Math.Clamp(basePos + corr, 0.0, 1.0);
        return true;
    }

    /// <summary>
    /// The new pair replaces any pair within 1% of its output, and the list stays sorted by Out.
    /// </summary>
    private static void AddPair(Channel ch, Pair np)
    {
        if (double.IsNaN(np.Out) || (double.IsNaN(np.Ex1) && double.IsNaN(np.Pct)))
            return;
        var pairs = ch.Pairs;
        pairs.RemoveAll(x => Math.Abs(x.Out - np.Out) < PairMergeOut);
        var i = pairs.FindIndex(x => x.Out > np.Out);
        pairs.Insert(i < 0 ? pairs.Count : i, np);
        // Above 40 pairs the interior point closest to a neighbour is dropped, thinning the
        // densest region; the first and last points and the new pair are never dropped.
        while (pairs.Count > MaxPairs)
        {
            var drop = -1;
            var closest = double.MaxValue;
            for (var j = 1; j < pairs.Count - 1; j++)
            {
                if (pairs[j].Out == np.Out)
                    continue;
                var d = Math.Min(pairs[j].Out - pairs[j - 1].Out, pairs[j + 1].Out - pairs[j].Out);
                if (d < closest)
                {
                    closest = d;
                    drop = j;
                }
            }

            if (drop < 0)
                break;
            pairs.RemoveAt(drop);
        }

        App.Logger?.LogVerbose(MODULE_ID, "TS-030",
            $"{ch.SimEvent}: learned wheel {np.Out * 100:F1}% reads ex1={np.Ex1:F4} pct={np.Pct:F4} ({pairs.Count} points, {PickModel(ch, ch.Sim)?.Name ?? "?"})");
    }

    /// <summary>
    /// Two readings differ when a field is present in one and missing in the other, or moved by
    /// more than 0.002.
    /// </summary>
    private static bool Differs(Reading a, Reading b)
    {
        bool D(double x, double y) => double.IsNaN(x) != double.IsNaN(y) || (!double.IsNaN(x) && Math.Abs(x - y) > SimMoveEps);
        return D(a.Ex1, b.Ex1) || D(a.Pct, b.Pct);
    }

    /// <summary>
    /// Elevator success needs either EX1 or percent; the stamp is the newer of the two, so a fresh
    /// percent keeps a pair of readings current.
    /// </summary>
    private static bool TryRead(Axis axis, out Reading r, out DateTime stampUtc)
    {
        r = Reading.None;
        stampUtc = DateTime.MinValue;
        var ok = false;
        if (axis == Axis.Elevator)
        {
            if (TryReadVar(ElevEx1Var, PctUnits, out var e, out var t))
            {
                r.Ex1 = e;
                stampUtc = t;
                ok = true;
            }

            if (TryReadVar(ElevPctVar, PctUnits, out var p, out var tp))
            {
                r.Pct = p;
                if (tp > stampUtc) stampUtc = tp;
                ok = true;
            }
        }
        else
        {
            var v = axis == Axis.Aileron ? AileronPctVar : RudderPctVar;
            if (TryReadVar(v, PctUnits, out var p, out var t))
            {
                r.Pct = p;
                stampUtc = t;
                ok = true;
            }
        }

        return ok;
    }

    /// <summary>
    /// Samples older than 1.5 s, NaN or infinite are rejected, so a channel only acts on live data.
    /// </summary>
    private static bool TryReadVar(string name, string units, out double v, out DateTime stampUtc)
    {
        if (!SimConnectService.Instance.SimVarReader.TryGetValueWithTime(name, units, out v, out stampUtc))
            return false;
        if ((DateTime.UtcNow - stampUtc).TotalMilliseconds > FreshMs)
            return false;
        return !double.IsNaN(v) && !double.IsInfinity(v);
    }

    /// <summary>
    /// Limits are kept as absolute degrees and the previous value stays when a read fails.
    /// </summary>
    private static void ReadElevatorLimits()
    {
        var r = SimConnectService.Instance.SimVarReader;
        if (r.TryGetValueWithTime(ElevUpLimitVar, "degrees", out var up, out _) && !double.IsNaN(up))
            _elevUp = Math.Abs(up);
        if (r.TryGetValueWithTime(ElevDownLimitVar, "degrees", out var dn, out _) && !double.IsNaN(dn))
            _elevDown = Math.Abs(dn);
    }

    /// <summary>
    /// Accepts an optional "B:" prefix and needs "TRIM" in the name; ELEV is checked before AILERON
    /// and RUDDER, so a name containing several resolves to the first match.
    /// </summary>
    private static bool TryResolveTrimAxis(string? simEvent, out Axis axis)
    {
        axis = Axis.Elevator;
        if (string.IsNullOrWhiteSpace(simEvent))
            return false;

        var s = simEvent.Trim();
        if (s.StartsWith("B:", StringComparison.OrdinalIgnoreCase))
            s = s.Substring(2).Trim();

        var u = s.ToUpperInvariant();
        if (!u.Contains("TRIM"))
            return false;

        if (u.Contains("ELEV"))
        {
            axis = Axis.Elevator;
            return true;
        }

        if (u.Contains("AILERON"))
        {
            axis = Axis.Aileron;
            return true;
        }

        if (u.Contains("RUDDER"))
        {
            axis = Axis.Rudder;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Channels by axis index and event, and the last subscribe time per variable and unit pair.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Channel> _channels = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, long> _subEnsureTicks = new(StringComparer.Ordinal);
    private static double _elevUp = double.NaN;
    private static double _elevDown = double.NaN;

    /// <summary>
    /// Re-subscribes each variable at most once every 2 s per name and units.
    /// </summary>
    private static void EnsureSubscribed(string name, string units, long now)
    {
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(units))
            return;
        // The control character separates name from units so the combined key cannot be confused
        // with another pair.
        var k = name + "\u0001" + units;
        if (_subEnsureTicks.TryGetValue(k, out var last) && ElapsedMs(last, now) < EnsureSubscribeMs)
            return;
        _subEnsureTicks[k] = now;
        SimConnectService.Instance.SimVarReader.SubscribeAsync(name, units);
    }

    private static double ElapsedMs(long fromTicks, long nowTicks)
        => (nowTicks - fromTicks) * 1000.0 / Stopwatch.Frequency;

    private enum Axis { Elevator, Aileron, Rudder }

    /// <summary>
    /// The folder is created on every access so the first save cannot fail for lack of it.
    /// </summary>
    private static string FilePath
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HangarControl");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "trim_sync.json");
        }
    }

    /// <summary>
    /// Whole file contents cached after the first load; every access goes through s_fileLock.
    /// </summary>
    private static Dictionary<string, List<StoredPair>>? s_file;

    /// <summary>
    /// An unreadable file leaves an empty cache, which is kept, so the file is not read again and
    /// the next save rewrites it from the cache.
    /// </summary>
    private static Dictionary<string, List<StoredPair>> EnsureFile()
    {
        if (s_file != null)
            return s_file;
        var file = new Dictionary<string, List<StoredPair>>(StringComparer.Ordinal);
        try
        {
            var path = FilePath;
            if (File.Exists(path))
            {
                var dict = JsonSerializer.Deserialize<Dictionary<string, List<StoredPair>>>(File.ReadAllText(path));
                if (dict != null)
                    foreach (var kv in dict)
                        if (kv.Value != null)
                            file[kv.Key] = kv.Value;
            }
        }
        catch (Exception ex)
        {
            App.Logger?.LogVerbose(MODULE_ID, "TS-E010", $"Couldn't read trim_sync.json, starting fresh: {ex.Message}");
        }

        s_file = file;
        return file;
    }

    /// <summary>
    /// On-disk form of a pair; a missing reading is written as null and turned back into NaN on
    /// load.
    /// </summary>
    public sealed class StoredPair
    {
        public double Out { get; set; }
        public double? Ex1 { get; set; }
        public double? Pct { get; set; }
    }

    private struct Pair
    {
        public double Out;
        public double Ex1;
        public double Pct;
    }

    /// <summary>
    /// Entries without an output or without any reading are skipped, and the rest come back sorted
    /// by Out as AddPair expects.
    /// </summary>
    private static List<Pair> LoadPairs(string tableKey)
    {
        if (tableKey.StartsWith("|", StringComparison.Ordinal))
            return new List<Pair>();
        lock (s_fileLock)
        {
            if (!EnsureFile().TryGetValue(tableKey, out var stored) || stored == null)
                return new List<Pair>();
            return stored
                .Where(s => s != null && 
                            !double.IsNaN(s.Out) && (s.Ex1.HasValue || s.Pct.HasValue))
                .OrderBy(s => s.Out)
                .Select(s => new Pair
                {
                    Out = s.Out,
                    Ex1 = s.Ex1 ?? double.NaN,
                    Pct = s.Pct ?? double.NaN
                })
                .ToList();
        }
    }

    /// <summary>
    /// Rewrites the whole file with every cached table, not just this one.
    /// </summary>
    private static void SavePairs(string tableKey, List<Pair> pairs)
    {
        if (tableKey.StartsWith("|", StringComparison.Ordinal))
            return;
        lock (s_fileLock)
        {
            try
            {
                var file = EnsureFile();
                file[tableKey] = pairs.Select(p => new StoredPair
                {
                    Out = p.Out,
                    Ex1 = double.IsNaN(p.Ex1) ? null : p.Ex1,
                    Pct = double.IsNaN(p.Pct) ? null : p.Pct
                }).ToList();
                AtomicFile.WriteAllText(FilePath,
                    JsonSerializer.Serialize(file, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex)
            {
                App.Logger?.LogVerbose(MODULE_ID, "TS-E011", $"Couldn't save trim_sync.json: {ex.Message}");
            }
        }
    }

    private static readonly object s_fileLock = new();

    /// <summary>
    /// All fields are guarded by Gate, because MapTrimAxis and OnTick run on different threads.
    /// </summary>
    private sealed class Channel
    {
        public readonly object Gate = new();
        public string Key = "";
        public string SimEvent = "";
        public Axis Axis;

        /// <summary>
        /// Seen and PendingPickup track first contact; LastGateTicks drives the 5 s stale removal;
        /// LatestNorm is the raw wheel value, LastOutNorm the output for it, and LastReturned what
        /// Hold repeats.
        /// </summary>
        public bool Seen;
        public bool PendingPickup;
        public long LastGateTicks;
        public long LastWheelMoveTicks;
        public double LatestNorm = double.NaN;
        public double Offset;
        public double LastOutNorm = double.NaN;
        public double LastReturned = double.NaN;
        public bool Hold;

        /// <summary>
        /// Baseline is the reading drift is measured from; PairTaken means the current wheel rest
        /// has already been learned or taken up.
        /// </summary>
        public bool HasBaseline;
        public bool PairTaken;
        public int Rejects;
        public bool LoggedNotFollowing;
        public Reading Baseline = Reading.None;
        public bool HasSim;
        public Reading Sim = Reading.None;
        public DateTime SimStampUtc = DateTime.MinValue;
        public long SimChangedTicks;
        public long SimLastReadTicks;
        public string TableKey = "";
        public List<Pair> Pairs = new();
    }
}
