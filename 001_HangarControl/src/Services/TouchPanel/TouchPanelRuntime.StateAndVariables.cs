/*
 * Resolves the variable a touch-panel widget is bound to into a number by dispatching on the
 * binding's type and name prefix. The sources are SimConnect sim variables, L- and B-variables
 * fetched through a throttled bridge cache, PMDG aliases and values, flags, HC variables and DCS
 * exports. Each read subscribes its source on first use and records it in a tracking set, so later
 * reads skip the subscribe call. The tracking sets are cleared when a connection comes up again,
 * on DCS mission start and on DCS disconnect, which forces the next read to subscribe again. The
 * nested types hold the per-panel, per-widget and per-press state that the other parts of the
 * runtime work on.
 */
using HangarControl.Services.TouchPanel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Xml.Linq;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.DCS;
using HangarControl.Services.Input;
using HangarControl.Services.SimConnect;

namespace HangarControl.Services.TouchPanel;

public sealed partial class TouchPanelRuntime : IDisposable
{
    /// <summary>
    /// Taken from App.Logger when the type initializes; every call below uses ?. so a null logger
    /// only silences logging.
    /// </summary>
    private static readonly ILogService _log = App.Logger;

    /// <summary>
    /// Single shared runtime, created eagerly with the type.
    /// </summary>
    public static TouchPanelRuntime Instance { get; } = new();

    /// <summary>
    /// Shared serializer settings: camelCase property names, enums written as strings, null
    /// properties omitted when writing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    // Cached set of local interface addresses and the time it was taken.
    private static readonly object _localAddrLock = new();
    /// <summary>
    /// Address strings compare ignoring case.
    /// </summary>
    private static HashSet<string> _localAddrs = new(StringComparer.OrdinalIgnoreCase);
    private static DateTime _localAddrsAt = DateTime.MinValue;

    /// <summary>
    /// Runtime record for one panel, pairing its configuration with its server, the current page
    /// and several per-widget caches.
    /// </summary>
    private class PanelInstance
    {
        public TouchPanelConfig       Config        { get; set; }
        public TouchPanelServer       Server        { get; set; }
        public int                    CurrentPage   { get; set; }
        public long                   NextLayerEvalTicks { get; set; }
        public double?                LastPageVarValue { get; set; }
        public string                 LastPageVarName  { get; set; }
        /// <summary>
        /// Concurrent dictionaries allow reads and writes from several threads without an outer
        /// lock.
        /// </summary>
        public ConcurrentDictionary<string, WidgetTrackedState> TrackedState { get; set; } = new();
        public ConcurrentDictionary<string, bool> LayerVisibility { get; set; } = new();
        /// <summary>
        /// Group keys compare ignoring case, so "Left" and "left" name the same group.
        /// </summary>
        public ConcurrentDictionary<string, string> ArmedByGroup { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Last values recorded for one widget; Rotation is nullable so "not set" stays distinct from
    /// 0.
    /// </summary>
    private class WidgetTrackedState
    {
        public bool       IsActive      { get; set; }
        public string     DisplayValue  { get; set; }
        public string     BgColor       { get; set; }
        public string     TextColor     { get; set; }
        public string     BorderColor   { get; set; }
        public string     StateId       { get; set; }
        public double?    Rotation      { get; set; }
        public double     OffsetX       { get; set; } = 0;
        public double     OffsetY       { get; set; } = 0;
        public Dictionary<string, double>                  LastGaugeValues     { get; set; }
        public Dictionary<string, string>                  LastGaugeTextValues { get; set; }
        public List<DisplayValueState>                     LastDisplayValues   { get; set; }
    }

    /// <summary>
    /// Immutable bundle of everything one press can run: a single action, the mode, a sequence,
    /// step actions, a gate condition and optional toggle ON/OFF sequences, which default to null.
    /// </summary>
    private readonly struct PressSlot
    {
        public readonly ButtonBindingStore.ActionSpec Single;
        public readonly int Mode;
        public readonly List<ButtonBindingStore.SequenceStep> Sequence;
        public readonly List<ButtonBindingStore.ActionSpec> Steps;
        public readonly ButtonBindingStore.ConditionSpec Gate;
        public readonly List<ButtonBindingStore.SequenceStep> ToggleOn;
        public readonly List<ButtonBindingStore.SequenceStep> ToggleOff;

        public PressSlot(
            ButtonBindingStore.ActionSpec single,
            int mode,
            List<ButtonBindingStore.SequenceStep> sequence,
            List<ButtonBindingStore.ActionSpec> steps,
            ButtonBindingStore.ConditionSpec gate,
            List<ButtonBindingStore.SequenceStep> toggleOn = null,
            List<ButtonBindingStore.SequenceStep> toggleOff = null)
        {
            Single = single;
            Mode = mode;
            Sequence = sequence;
            Steps = steps;
            Gate = gate;
            ToggleOn = toggleOn;
            ToggleOff = toggleOff;
        }

        /// Mode=Toggle carrying non-empty ON/OFF sequences.
        public bool HasToggleSequences => Mode == PressMode.Toggle && ((ToggleOn?.Count ?? 0) > 0 || (ToggleOff?.Count ?? 0) > 0);

        /// <summary>
        /// A Toggle slot that carries only ON/OFF lists still counts as bound, even when
        /// SlotHasAction finds nothing in Single, Sequence or Steps.
        /// </summary>
        public bool HasAction => SlotHasAction(Single, Sequence, Steps) || HasToggleSequences;
    }

    // Per-zone input state machine.
    private sealed class WidgetInputState
    {
        /// <summary>
        /// Lock object for this zone's mutable fields.
        /// </summary>
        public readonly object Gate = new object();
        public long PressStartTicks;
        public bool IsPressed;
        public bool LongFired;
        public bool HoldStarted;
        public System.Threading.Timer LongTimer;
        public System.Threading.Timer HoldTimer;
        public System.Threading.Timer DoubleTapTimer;

        public bool ShortFiredOnPress;

        /// <summary>
        /// Five slots indexed by step mode; OnDcsSpawned resets only the slots whose StepModeUsed
        /// flag is set.
        /// </summary>
        public readonly int[] StepIndex = new int[5];
        public readonly bool[] StepModeUsed = new bool[5];

        public bool DoubleTapFired;
        public long LastTapReleaseTicks;
        public int PressGeneration;

        public readonly List<string> HeldChords = new();

        /// <summary>
        /// LatchedAt, the Stopwatch time the button went down, is stored per held vJoy button
        /// together with its device and button ids.
        /// </summary>
        public readonly List<(uint DeviceId, uint ButtonId, long LatchedAt)> HeldVJoy = new();

        public readonly List<string> PendingDcsRelease = new();

        public readonly List<ButtonBindingStore.ActionSpec> HoldBegun = new();

        /// <summary>
        /// Disposes the long-press and hold timers, ignores any dispose exception and nulls the
        /// fields, so a later null check sees no timer. The double-tap timer is left alone.
        /// </summary>
        public void StopPressTimers()
        {
            try { LongTimer?.Dispose(); } catch { } LongTimer = null;
            try { HoldTimer?.Dispose(); } catch { } HoldTimer = null;
        }
    }

    /// <summary>
    /// Holds the same four kinds of held items as WidgetInputState (chords, vJoy buttons, DCS
    /// releases, begun hold actions) in separate lists.
    /// </summary>
    private sealed class HeldSnapshot
    {
        public readonly List<string> Chords = new();
        public readonly List<(uint DeviceId, uint ButtonId, long LatchedAt)> VJoy = new();
        public readonly List<string> Dcs = new();
        public readonly List<ButtonBindingStore.ActionSpec> HoldBegun = new();
    }

    /// <summary>
    /// Returns null for types that have no readable value (toggle, hevent, B-event triggers), for
    /// an empty variable, when the needed service is disconnected, and on any exception. For
    /// example, type "LVAR" with "L:ABC" becomes kind "lvar", tries the PMDG alias "ABC", then
    /// reads "ABC" from the bridge cache.
    /// </summary>
    private double? ReadVariableValue(string type, string variable, string units)
    {
        if (string.IsNullOrEmpty(variable)) return null;
        try
        {
            // A null type gives a null kind, which matches no case label and so takes the default
            // branch.
            string kind = type?.ToLowerInvariant();
            switch (kind)
            {
                case "toggle":
                    return null;

                case "bevent":
                case "bvar":
                    // A B-event trigger only warms the bridge; any other name is a
                    // B-variable and is read like one.
                    if (kind == "bevent" && HangarControl.Services.SimConnect.HcLVarBridge.IsBEventTriggerName(variable))
                    {
                        WarmBridgeForGauges();
                        return null;
                    }
                    // Auto-prepend "B:" if the user typed a bare name.
                    {
                        // "Foo" becomes "B:Foo". "b:Foo" is kept as is because the prefix check
                        // ignores case.
                        string bvarName = variable.Trim();
                        if (!bvarName.StartsWith("B:", StringComparison.OrdinalIgnoreCase))
                            bvarName = "B:" + bvarName;
                        return ReadLVarCached(bvarName);
                    }

                case "lvar":
                    // PMDG cross-version aliases are resolved first.
                    {
                        // The alias lookup and the cache read strip "L:" the same way, so
                        // L-variables are cached under bare names, while B-variables keep their
                        // "B:" prefix as the cache key.
                        string aliasBare = variable.StartsWith("L:", StringComparison.OrdinalIgnoreCase)
                            ? variable.Substring(2) : variable;
                        if (SimConnectService.TryReadPmdgLVarAlias(aliasBare, out double aliasValue, out _))
                        {
                            return aliasValue;
                        }
                    }

                    {
                        string bare = variable.StartsWith("L:", StringComparison.OrdinalIgnoreCase)
                            ? variable.Substring(2) : variable;
                        return ReadLVarCached(bare);
                    }

                case "hevent":
                    // H-events have no value to read; the call only warms the bridge.
                    WarmBridgeForGauges();
                    return null;

                // "FLAG:NAME" or a bare name reads stored flag state (0/1).
                case "flag":
                    {
                        // "FLAG:GEAR" becomes "GEAR"; the stored bool is returned as 1 or 0.
                        string flagName = variable.StartsWith("FLAG:", StringComparison.OrdinalIgnoreCase)
                            ? variable.Substring(5) : variable;
                        return ControlBindings.FlagRuntimeService.Instance.GetFlagState(flagName) ? 1d : 0d;
                    }

                // Reads the mirrored HC variable registry value.
                case "hcvar":
                    // Passed through unchanged, with no prefix stripping.
                    return ControlBindings.HcVariableRuntime.Instance.Get(variable);

                // "DCS:id" or a bare id reads a DCS export argument (numeric) or
                // LoGet value (name). Null when DCS isn't connected.
                case "dcsarg":
                    {
                        // "DCS:123" parses as an export argument id, while "DCS:IAS" does not and
                        // is read as a LoGet name. The connection check comes first, so nothing is
                        // subscribed while DCS is down.
                        string argId = variable.StartsWith("DCS:", StringComparison.OrdinalIgnoreCase)
                            ? variable.Substring(4) : variable;
                        var svc = DcsControlService.Instance;
                        if (!svc.IsConnected) return null;
                        if (int.TryParse(argId, out int id))
                        {
                            EnsureDcsArgSubscribed(id);
                            return svc.GetArgumentValue(id);
                        }
                        EnsureDcsLoGetSubscribed(argId);
                        return svc.GetLoGetValue(argId);
                    }

                // "DCS:name" or a bare name reads a DCS LoGet value.
                case "dcsloget":
                    {
                        string logetName = variable.StartsWith("DCS:", StringComparison.OrdinalIgnoreCase)
                            ? variable.Substring(4) : variable;
                        var svc = DcsControlService.Instance;
                        if (!svc.IsConnected) return null;
                        EnsureDcsLoGetSubscribed(logetName);
                        return svc.GetLoGetValue(logetName);
                    }

                // Covers "sim", a null type and any unknown type. The prefix checks run in order
                // B:, PMDG:, DCS:, and only a name matching none of them reaches SimConnect.
                default:
                    // Auto-detect "B:", "PMDG:" and "DCS:" prefixes even when type is sim
                    if (variable.StartsWith("B:", StringComparison.OrdinalIgnoreCase))
                        return ReadLVarCached(variable.Trim());

                    if (variable.StartsWith("PMDG:", StringComparison.OrdinalIgnoreCase))
                    {
                        if (SimConnectService.TryReadPmdgValue(variable, out double pmdgValue))
                            return pmdgValue;
                        return null;
                    }

                    if (variable.StartsWith("DCS:", StringComparison.OrdinalIgnoreCase))
                    {
                        string argName = variable.Substring(4);
                        var svc = DcsControlService.Instance;
                        if (!svc.IsConnected) return null;
                        if (int.TryParse(argName, out int id))
                        {
                            EnsureDcsArgSubscribed(id);
                            return svc.GetArgumentValue(id);
                        }
                        EnsureDcsLoGetSubscribed(argName);
                        return svc.GetLoGetValue(argName);
                    }

                    // "A:AIRSPEED INDICATED" is read as "AIRSPEED INDICATED"; a "K:" prefix is
                    // removed the same way.
                    string simVarName = variable;
                    if (variable.StartsWith("A:", StringComparison.OrdinalIgnoreCase) ||
                        variable.StartsWith("K:", StringComparison.OrdinalIgnoreCase))
                    {
                        simVarName = variable.Substring(2);
                    }

                    var service = SimConnectService.Instance;
                    if (service == null || !service.IsConnected)
                        return null;

                    // Empty units fall back to "number", and "freq" or "frequency" map to "MHz".
                    // The resolved units are also part of the subscription key.
                    string readUnits = string.IsNullOrEmpty(units) ? "number" : units;
                    // Frequencies are read in MHz
                    if (readUnits.Equals("freq", StringComparison.OrdinalIgnoreCase) ||
                        readUnits.Equals("frequency", StringComparison.OrdinalIgnoreCase))
                        readUnits = "MHz";

                    // Subscription happens before the read. When the reader has no value yet,
                    // TryGetValue returns false and the result is null.
                    EnsureSimVarSubscribed(simVarName, readUnits);

                    if (service.SimVarReader.TryGetValue(simVarName, readUnits, out double simValue))
                        return simValue;
                    return null;
            }
        }
        catch (Exception ex)
        {
            // Any failure is logged at verbose level and becomes a null value.
            _log?.LogVerbose(MODULE_ID, "TPR-RV-E001",
                $"ReadVariable error ({type}:{variable}): {ex.Message}");
            return null;
        }
    }

    // ── Subscription guards + DCS event handlers ────────────────────────────

    /// Lazy-subscribes a DCS export arg on first read. Tracking is reset on
    /// reconnect, mission start and disconnect.
    private void EnsureDcsArgSubscribed(int argId)
    {
        var svc = DcsControlService.Instance;
        if (!svc.IsConnected) return;

        lock (_dcsSubscriptionLock)
        {
            // A false flag means this is the first use or that a disconnect happened. Both sets
            // are emptied so that entries from the previous session cannot block a new subscribe.
            if (!_lastDcsConnectedState)
            {
                _subscribedDcsArgs.Clear();
                _subscribedDcsLoGets.Clear();
                _lastDcsConnectedState = true;
            }
            // Only the caller that adds the id goes on to subscribe; repeated reads return here.
            if (_subscribedDcsArgs.Contains(argId)) return;
            _subscribedDcsArgs.Add(argId);
        }
        // Called outside the lock, so the service call doesn't hold up other readers.
        svc.Subscribe(argId);
        _log?.LogVerbose(MODULE_ID, "TPR-DCS-SUB", $"Subscribed to DCS arg: {argId}");
    }

    /// Reads a DCS cockpit-text export, lazy-subscribed like a numeric export.
    /// Returns false when the bound name isn't a text export so the numeric
    /// read path runs instead.
    private bool TryReadDcsText(string variable, out string text)
    {
        text = null;
        if (!DcsExportCatalog.IsText(variable)) return false;

        string name = variable.Trim();
        if (name.StartsWith("DCS:", StringComparison.OrdinalIgnoreCase))
            name = name.Substring(4).Trim();

        // Resolve to the catalog's key so casing differences still match.
        name = DcsExportCatalog.GetByKey(name)?.Key ?? name;

        var svc = DcsControlService.Instance;
        if (!svc.IsConnected)
        {
            // Not connected: blank text, but still a text export.
            text = null;
            // Returning true with null text keeps the caller off the numeric path for a text
            // export.
            return true;
        }

        EnsureDcsLoGetSubscribed(name);
        text = svc.GetLoGetText(name);
        return true;
    }

    /// Lazy-subscribes a DCS LoGet name to the live-value table on first read.
    private void EnsureDcsLoGetSubscribed(string name)
    {
        var svc = DcsControlService.Instance;
        if (!svc.IsConnected) return;

        lock (_dcsSubscriptionLock)
        {
            // Same reset rule as EnsureDcsArgSubscribed, shared through the one lock and flag.
            if (!_lastDcsConnectedState)
            {
                _subscribedDcsArgs.Clear();
                _subscribedDcsLoGets.Clear();
                _lastDcsConnectedState = true;
            }
            if (_subscribedDcsLoGets.Contains(name)) return;
            _subscribedDcsLoGets.Add(name);
        }
        svc.SubscribeLoGet(name);
        _log?.LogVerbose(MODULE_ID, "TPR-DCS-LOGET", $"Subscribed to DCS LoGet: {name}");
    }

    /// <summary>
    /// Never waits on the bridge. It returns the last cached value right away and, when the name is
    /// due and no fetch is running, starts a background fetch. The refresh interval grows with the
    /// number of polled names: with 40 names and a rate of 20 reads per second, each name is due
    /// every 2000 ms unless LVarMinRefreshMs is larger.
    /// </summary>
    private double ReadLVarCached(string name)
    {
        // On a miss, cached stays 0, so a name never fetched reads 0 rather than null.
        _lvarCache.TryGetValue(name, out double cached);

        long now = Stopwatch.GetTimestamp();
        if (_lvarNextRead.TryGetValue(name, out long nextRead) && now < nextRead)
            return cached;

        // The pending map is the in-flight guard, so at most one fetch per name runs at a time.
        if (_lvarPending.TryAdd(name, 0))
        {
            long stopwatchFrequency = Stopwatch.Frequency;

            // Prune stale entries about once a second (Interlocked guard avoids full lock).
            if (now - Interlocked.Read(ref _lvarLastPruneTicks) > stopwatchFrequency)
            {
                Interlocked.Exchange(ref _lvarLastPruneTicks, now);
                long threshold = now - LVarStaleAfterMs * stopwatchFrequency / 1000L;
                foreach (var kv in _lvarNextRead)
                {
                    if (kv.Value < threshold && !_lvarPending.ContainsKey(kv.Key))
                        _lvarNextRead.TryRemove(kv.Key, out _);
                }
            }

            // Math.Max(1, ...) keeps the interval above zero when no names are tracked yet.
            double intervalMs = Math.Max(LVarMinRefreshMs, Math.Max(1, _lvarNextRead.Count) * 1000.0 / LVarReadsPerSecond);
            // Converts milliseconds to Stopwatch ticks, the unit that now and the stored due times
            // use.
            _lvarNextRead[name] = now + (long)(intervalMs * Stopwatch.Frequency / 1000.0);
            // Fire-and-forget fetch. A failure leaves the old cached value, and the finally block
            // clears the pending mark so the next due read can try again.
            _ = Task.Run(async () =>
            {
                try
                {
                    double val = await BridgeService.GetAsync(name);
                    _lvarCache[name] = val;
                }
                catch { }
                finally { _lvarPending.TryRemove(name, out _); }
            });
        }

        return cached;
    }

    /// After a write, move the watched variable's next cache refresh to ~200 ms
    /// from now so reads converge quickly. Only entries already being polled
    /// are touched.
    private void RefreshWatchSoon(TouchPanelWidget widget)
    {
        // Empty or whitespace watch names do nothing.
        var watch = widget.WatchVariable?.Trim();
        if (string.IsNullOrEmpty(watch)) return;
        long kick = Stopwatch.GetTimestamp() + (long)(LVarAfterPressMs * Stopwatch.Frequency / 1000.0);
        string bare = watch.StartsWith("L:", StringComparison.OrdinalIgnoreCase)
            ? watch.Substring(2) : watch;
        // Tries every key ReadVariableValue may have cached under. "L:ABC" gives "L:ABC", "ABC"
        // and "B:L:ABC"; "B:X" gives "B:X" twice.
        string[] keys = { watch, bare, watch.StartsWith("B:", StringComparison.OrdinalIgnoreCase)
            ? watch : "B:" + watch };
        // Only existing keys are moved, so a name that is not being polled is never added.
        foreach (string k in keys)
            if (_lvarNextRead.ContainsKey(k)) _lvarNextRead[k] = kick;
    }

    /// <summary>
    /// Skips null entries and returns null instead of an empty list when none are left. Each state
    /// copies the layout fields, starts with an empty Value and turns Id into a string.
    /// </summary>
    private System.Collections.Generic.List<DisplayValueState> BuildInitialDisplayValues(TouchPanelWidget w)
    {
        var dvs = w.GetEffectiveDisplayValues().Where(dv => dv != null).ToList();
        if (dvs.Count == 0) return null;
        return dvs.Select(dv => new DisplayValueState
        {
            Id          = dv.Id.ToString(),
            Label       = dv.Label,
            LabelFontSize = dv.LabelFontSize,
            LabelColor  = dv.LabelColor,
            LabelOffsetX = dv.LabelOffsetX,
            LabelOffsetY = dv.LabelOffsetY,
            Value       = string.Empty,
            FontSize    = dv.FontSize,
            Color       = dv.Color,
            FontFamily  = dv.FontFamily,
            OffsetX     = dv.OffsetX,
            OffsetY     = dv.OffsetY,
            Align       = dv.Align
        }).ToList();
    }

    /// <summary>
    /// Each handler is removed before it is added, so repeated calls never register it twice. A
    /// failure here is only logged.
    /// </summary>
    private void HookDcsEvents()
    {
        try
        {
            var svc = DcsControlService.Instance;
            svc.MissionStarted -= OnDcsMissionStarted;
            svc.MissionStarted += OnDcsMissionStarted;
            svc.Spawned -= OnDcsSpawned;
            svc.Spawned += OnDcsSpawned;
            svc.Disconnected -= OnDcsDisconnected;
            svc.Disconnected += OnDcsDisconnected;
        }
        catch (Exception ex)
        {
            _log?.LogVerbose(MODULE_ID, "TPR-DCS-HOOK", $"DCS event hook failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Unsubscribes all DCS event handlers.
    /// </summary>
    private void UnhookDcsEvents()
    {
        try
        {
            var svc = DcsControlService.Instance;
            svc.MissionStarted -= OnDcsMissionStarted;
            svc.Spawned       -= OnDcsSpawned;
            svc.Disconnected  -= OnDcsDisconnected;
        }
        catch { }
    }

    /// <summary>
    /// Unlike a disconnect, this keeps _lastDcsConnectedState true; the sets are emptied so each
    /// next read subscribes again.
    /// </summary>
    private void OnDcsMissionStarted(object sender, EventArgs e)
    {
        // Flush the subscription tracking so readers re-subscribe on their next read.
        lock (_dcsSubscriptionLock)
        {
            _subscribedDcsArgs.Clear();
            _subscribedDcsLoGets.Clear();
        }
        _log?.LogVerbose(MODULE_ID, "TPR-DCS-RESET", "DCS mission started — cleared subscription tracking");
    }

    /// <summary>
    /// Walks every input state and sends only the step slots marked as used back to index 0,
    /// clearing their flags.
    /// </summary>
    private void OnDcsSpawned(object sender, string aircraft)
    {
        // Reset committed step widgets to their first step; untouched ones stay as they are.
        foreach (var st in _inputStates.Values)
        {
            for (int m = 0; m < st.StepModeUsed.Length; m++)
            {
                if (st.StepModeUsed[m]) { st.StepIndex[m] = 0; st.StepModeUsed[m] = false; }
            }
        }
        _log?.LogVerbose(MODULE_ID, "TPR-DCS-SPAWN", $"DCS spawn ({aircraft}) - Step widgets back to their first step");
    }

    /// <summary>
    /// Setting the flag false makes the first Ensure call after reconnecting clear the sets again.
    /// </summary>
    private void OnDcsDisconnected(object sender, EventArgs e)
    {
        lock (_dcsSubscriptionLock)
        {
            _lastDcsConnectedState = false;
            _subscribedDcsArgs.Clear();
            _subscribedDcsLoGets.Clear();
        }
        _log?.LogVerbose(MODULE_ID, "TPR-DCS-DISC", "DCS disconnected — cleared subscription tracking");
    }

    /// <summary>
    /// Keys by name and units, so one variable read in two units is subscribed twice. While
    /// disconnected, the key is still recorded and no subscribe is made; the set is cleared on the
    /// next connect, so those keys don't block subscribing.
    /// </summary>
    private void EnsureSimVarSubscribed(string varName, string units)
    {
        string subscriptionKey = varName + "|" + units;
        var    svc   = SimConnectService.Instance;
        bool   conn  = svc?.IsConnected ?? false;
        lock (_subscriptionLock)
        {
            // Connection just established — clear the tracked set so every widget
            // immediately re-subscribes against the new SimConnect session.
            if (conn && !_lastSimConnectState)
            {
                _subscribedSimVars.Clear();
                try { svc!.SimVarReader.InvalidateAllRegistrations(); } catch { }
            }
            _lastSimConnectState = conn;
            // Already tracked this session — no need to re-subscribe.
            if (_subscribedSimVars.Contains(subscriptionKey)) return;
            _subscribedSimVars.Add(subscriptionKey);
        }
        if (!conn) return;
        // Blocks the calling thread until the subscribe completes.
        try { svc!.SimVarReader.SubscribeAsync(varName, units).GetAwaiter().GetResult(); }
        catch (Exception ex)
        {
            _log?.LogVerbose(MODULE_ID, "TPR-SUB-E001", $"SimVar subscribe failed ({varName}): {ex.Message}");
            // Drop from tracked set so the next read retries.
            lock (_subscriptionLock) { _subscribedSimVars.Remove(subscriptionKey); }
        }
    }
}
