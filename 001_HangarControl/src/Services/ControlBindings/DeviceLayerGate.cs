/*
 * Tracks which configured layer is active on each input device, and whether that device's button
 * and axis input should be handled at all. Every public query goes through GetOrRefresh. It
 * returns the cached entry while it is fresh. Otherwise it reloads the config once the reload
 * deadline has passed, skipping the reload when the store's file stamp is unchanged, then picks
 * the first enabled layer whose condition holds and updates the auto-cancel timer. Device entries
 * are shared under _cacheLock, while L-variable values are fetched on background tasks into a
 * separate cache under their own lock. When a timed layer outlives its deadline without
 * NotifyActivity, a reset value is written to a flag or HC variable on a background task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;
using HangarControl.Services;

namespace HangarControl.Services.ControlBindings;

public static class DeviceLayerGate
{
    /// <summary>
    /// Conditions are re-evaluated at most once per 250 ms per device; between evaluations, callers
    /// get the cached active layer.
    /// </summary>
    private const int EvalIntervalMs = 250;
    /// <summary>
    /// The store's file stamp is checked at most every 3 s per device.
    /// </summary>
    private const int ConfigReloadMs = 3000;

    private static readonly DeviceLayerStore _store = new();
    private static readonly object _cacheLock = new();
    /// <summary>
    /// Keys ignore case, so "Stick" and "stick" share one entry.
    /// </summary>
    private static readonly Dictionary<string, CachedDevice> _cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set once a reloaded config has an enabled layer with auto-cancel, and never cleared here;
    /// until then NotifyActivity returns at once. Volatile because refreshes write it and
    /// NotifyActivity reads it without a lock.
    /// </summary>
    private static volatile bool _activityTrackingEnabled;

    // LVar condition value cache — populated on background threads
    private static readonly Dictionary<string, double> _lvarCondCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Names whose fetch is in flight, so the same name is never queued twice at once.
    /// </summary>
    private static readonly HashSet<string> _lvarCondPending = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object _lvarCondCacheLock = new();

    /// <summary>
    /// Add returns false while a fetch for this name is pending, so no second fetch starts. On
    /// failure the cached value is left as it was, and the finally block always clears the pending
    /// mark so a later evaluation can retry.
    /// </summary>
    private static void ScheduleLVarCondRefresh(string varName)
    {
        lock (_lvarCondCacheLock) { if (!_lvarCondPending.Add(varName)) return; }
        _ = Task.Run(async () =>
        {
            try
            {
                var val = await BridgeService.GetAsync(varName).ConfigureAwait(false);
                lock (_lvarCondCacheLock) { _lvarCondCache[varName] = val; }
            }
            catch { }
            finally { lock (_lvarCondCacheLock) { _lvarCondPending.Remove(varName); } }
        });
    }

    /// <summary>
    /// Per-device state. Refreshing is set and cleared under _cacheLock so only one caller reloads
    /// and re-resolves an entry at a time; other callers get the current state meanwhile.
    /// </summary>
    private sealed class CachedDevice
    {
        public DeviceLayerStore.DeviceLayerConfig Config;
        /// <summary>
        /// Holds enabled layers only, with non-default layers first and default layers last, each
        /// group sorted by Order; null when the config has no layers.
        /// </summary>
        public List<(DeviceLayerStore.DeviceLayer Layer, ButtonBindingStore.ConditionSpec Condition)> ParsedLayers;
        public bool ConfigEnabled;
        public DeviceLayerStore.DeviceLayer ActiveLayer;
        /// <summary>
        /// Id of the layer whose timeout is running, or Guid.Empty when none; the deadline is in
        /// Stopwatch ticks.
        /// </summary>
        public Guid AutoCancelLayerId;
        public long AutoCancelDeadlineTicks;
        public long NextEvalTicks;
        public long NextConfigReloadTicks;
        public bool Refreshing;
        public BindingFileStamp ConfigStamp;
        /// <summary>
        /// True only when the last load succeeded with a known stamp; only then may an unchanged
        /// stamp skip the reload.
        /// </summary>
        public bool ConfigStampValid;
    }

    // Layer-scoped ID resolution

    public static Guid ResolveButtonScopedId(string deviceKey, Guid baseScopedId)
    {
        var cached = GetOrRefresh(deviceKey);
        // With no active layer the base ID is used unchanged.
        if (cached?.ActiveLayer == null) return baseScopedId;
        return DeviceLayerStore.GetLayerScopedId(baseScopedId, cached.ActiveLayer);
    }

    public static Guid ResolveAxisScopedId(string deviceKey, Guid baseScopedId)
    {
        var cached = GetOrRefresh(deviceKey);
        if (cached?.ActiveLayer == null) return baseScopedId;
        // A ButtonsOnly layer leaves axes on their base bindings.
        if (cached.ActiveLayer.Mode == DeviceLayerStore.LayerMode.ButtonsOnly) return baseScopedId;
        return DeviceLayerStore.GetLayerScopedId(baseScopedId, cached.ActiveLayer);
    }

    public static DeviceLayerStore.DeviceLayer? GetActiveLayer(string deviceKey)
    {
        return GetOrRefresh(deviceKey)?.ActiveLayer;
    }

    // Mode/condition routing

    public static bool ShouldProcessButtons(string deviceKey)
    {
        var cached = GetOrRefresh(deviceKey);
        // No config, or a disabled one, lets input through. If enabled layers exist but none
        // matched (for example, none is default and every condition is false), input is blocked.
        // If every layer is disabled, ParsedLayers is empty and input passes.
        if (cached?.Config == null || !cached.ConfigEnabled) return true;
        if (cached.ParsedLayers != null && cached.ParsedLayers.Count > 0 && cached.ActiveLayer == null)
            return false;
        return true;
    }

    public static bool ShouldProcessAxes(string deviceKey)
    {
        var cached = GetOrRefresh(deviceKey);
        if (cached?.Config == null || !cached.ConfigEnabled) return true;
        // Same rule as buttons; ButtonsOnly mode does not block axes here, it only affects ID
        // resolution.
        if (cached.ParsedLayers != null && cached.ParsedLayers.Count > 0 && cached.ActiveLayer == null)
            return false;
        return true;
    }

    // Auto-cancel feedback

    public static void InvalidateCache(string deviceKey = null)
    {
        lock (_cacheLock)
        {
            // A removed entry is rebuilt on the next query with a full load, since a new entry has
            // no valid stamp.
            if (deviceKey != null) _cache.Remove(deviceKey);
            else _cache.Clear();
        }
    }

    public static void NotifyActivity(string deviceKey)
    {
        // Cheap exit before taking the lock while no layer uses a timeout.
        if (!_activityTrackingEnabled) return;
        if (string.IsNullOrEmpty(deviceKey)) return;
        var now = Stopwatch.GetTimestamp();
        lock (_cacheLock)
        {
            // Restart the layer's timeout on any recognised binding activity of the owning device.
            if (_cache.TryGetValue(deviceKey, out var cached)
                && cached.AutoCancelLayerId != Guid.Empty
                && cached.ActiveLayer != null
                && cached.ActiveLayer.AutoCancelEnabled)
            {
                // Only extends an existing entry's timer. For example, AutoCancelSeconds 2.5 gives
                // 2500 ms, so the deadline moves to 2.5 s from now.
                cached.AutoCancelDeadlineTicks = now + MsToTicks((int)(cached.ActiveLayer.AutoCancelSeconds * 1000));
            }
        }
    }

    // Cache lookup / refresh

    private static CachedDevice GetOrRefresh(string deviceKey)
    {
        var now = Stopwatch.GetTimestamp();

        CachedDevice cached;
        bool needsReloadConfig;
        lock (_cacheLock)
        {
            if (_cache.TryGetValue(deviceKey, out cached))
            {
                // Another thread is refreshing this entry, so its current state is returned
                // instead of waiting.
                if (cached.Refreshing) return cached;
                needsReloadConfig = now >= cached.NextConfigReloadTicks;
                if (!needsReloadConfig && now < cached.NextEvalTicks)
                    return cached;
                // Deadlines are advanced before unlocking, so concurrent callers see a fresh entry
                // and return early.
                cached.Refreshing = true;
                if (needsReloadConfig) cached.NextConfigReloadTicks = now + MsToTicks(ConfigReloadMs);
                cached.NextEvalTicks = now + MsToTicks(EvalIntervalMs);
            }
            else
            {
                needsReloadConfig = true;
            }
        }

        if (cached != null)
        {
            try
            {
                // Reload and evaluation run outside the lock because they call the store and
                // runtime services; only the results are written under the lock.
                if (needsReloadConfig) ReloadConfig(cached, deviceKey, now);
                var resolved = ResolveLayer(cached);
                lock (_cacheLock)
                {
                    cached.ActiveLayer = resolved;
                    // A new timestamp is taken because the reload and evaluation took time.
                    UpdateAutoCancel(cached, resolved, Stopwatch.GetTimestamp());
                }
            }
            finally
            {
                // Cleared in finally; if it stayed set after an exception, the early return above
                // would freeze the entry.
                lock (_cacheLock) { cached.Refreshing = false; }
            }
            return cached;
        }

        // First query for this device: the entry is built without the lock. If another thread
        // inserted one meanwhile, that entry wins and this one is dropped.
        var newCached = new CachedDevice();
        ReloadConfig(newCached, deviceKey, now);
        var layer = ResolveLayer(newCached);
        lock (_cacheLock)
        {
            if (_cache.TryGetValue(deviceKey, out var existing)) return existing;
            newCached.ActiveLayer = layer;
            UpdateAutoCancel(newCached, layer, now);
            // NextConfigReloadTicks was already set by ReloadConfig.
            newCached.NextEvalTicks = now + MsToTicks(EvalIntervalMs);
            _cache[deviceKey] = newCached;
        }
        return newCached;
    }

    private static void ReloadConfig(CachedDevice cached, string deviceKey, long nowTicks)
    {
        try
        {
            var stamp = _store.ReadFileStamp();
            if (cached.ConfigStampValid && stamp.Known && stamp.Equals(cached.ConfigStamp)) // File did not change - skip reload
            {
                cached.NextConfigReloadTicks = nowTicks + MsToTicks(ConfigReloadMs);
                return;
            }

            var loaded = _store.TryLoadConfig(deviceKey, out var config);
            cached.ConfigStamp = stamp;
            // A failed load or an unknown stamp leaves this false, forcing a full load next time.
            cached.ConfigStampValid = loaded && stamp.Known;
            cached.Config = config;
            cached.ConfigEnabled = config?.Enabled ?? false;

            if (config != null && config.Layers.Count > 0)
            {
                // Example: A(Order 2), B(default, Order 0) and C(Order 1) sort as C, A, B, so
                // conditional layers are tried before the default.
                cached.ParsedLayers = config.Layers
                    .Where(l => l.Enabled)
                    .OrderBy(l => l.IsDefault ? 1 : 0)
                    .ThenBy(l => l.Order)
                    .Select(l => (Layer: l, Condition: DeviceLayerStore.ParseCondition(
                        l.ConditionVariable, l.ConditionOperator, l.ConditionValue)))
                    .ToList();
            }
            else
            {
                cached.ParsedLayers = null;
            }

            // One-way switch: nothing in this class turns tracking back off.
            if (!_activityTrackingEnabled && config != null)
            {
                var anyTimeout = config.Layers.Any(l => l.Enabled && l.AutoCancelEnabled);
                if (anyTimeout)
                    _activityTrackingEnabled = true;
            }
        }
        catch (Exception ex)
        {
            // The failure is only logged, and the deadline below still moves, so the next try
            // comes 3 s later.
            HcLog.Trace("DeviceLayerGate", $"[DeviceLayerGate] Config reload failed for {deviceKey}: {ex.Message}");
        }
        cached.NextConfigReloadTicks = nowTicks + MsToTicks(ConfigReloadMs);
    }

    private static DeviceLayerStore.DeviceLayer ResolveLayer(CachedDevice cached)
    {
        var layers = cached.ParsedLayers;
        // A disabled config yields no active layer even when its layers exist.
        if (layers == null || layers.Count == 0 || !cached.ConfigEnabled) return null;

        foreach (var (layer, condition) in layers)
        {
            if (condition == null)
            {
                // A layer without a condition is taken only if it is default; a non-default one
                // without a condition is never active.
                if (!layer.IsDefault) continue;
                return layer;
            }
            if (EvaluateCondition(condition))
                return layer;
        }
        return null;
    }

    private static void UpdateAutoCancel(CachedDevice cached, DeviceLayerStore.DeviceLayer active, long nowTicks)
    {
        // A timeout needs positive seconds plus a reset kind and name; otherwise tracking stops.
        if (active == null || !active.AutoCancelEnabled || !(active.AutoCancelSeconds > 0)
            || string.IsNullOrEmpty(active.AutoCancelResetKind) || string.IsNullOrWhiteSpace(active.AutoCancelResetName))
        {
            cached.AutoCancelLayerId = Guid.Empty;
            return;
        }
        // A newly active layer starts a fresh deadline instead of firing at once.
        if (cached.AutoCancelLayerId != active.Id)
        {
            cached.AutoCancelLayerId = active.Id;
            cached.AutoCancelDeadlineTicks = nowTicks + MsToTicks((int)(active.AutoCancelSeconds * 1000));
            return;
        }
        if (nowTicks < cached.AutoCancelDeadlineTicks)
            return;

        var kind = active.AutoCancelResetKind;
        var name = active.AutoCancelResetName;
        var val = active.AutoCancelResetValue;
        // Cleared before the reset runs. If the same layer is still chosen on the next evaluation,
        // the Id check above starts a new deadline.
        cached.AutoCancelLayerId = Guid.Empty;

        // The values are captured for the task, and a kind other than Flag or HcVar does nothing.
        // A flag is set true for any nonzero value.
        _ = Task.Run(() =>
        {
            try
            {
                if (kind.Equals("Flag", StringComparison.OrdinalIgnoreCase))
                    FlagRuntimeService.Instance.SetFlagState(name, val != 0);
                else if (kind.Equals("HcVar", StringComparison.OrdinalIgnoreCase))
                    HcVariableRuntime.Instance.Set(name, val);
            }
            catch (Exception ex)
            {
                HcLog.Trace("DeviceLayerGate", $"[DeviceLayerGate] Auto-cancel reset failed: {ex.Message}");
            }
        });
    }

    // Condition evaluation

    internal static bool EvaluateCondition(ButtonBindingStore.ConditionSpec condition)
    {
        // Tests the base condition by kind (flag, variable, or else held button), applies Negate,
        // then combines sub-conditions.
        try
        {
            bool result;
            if (condition.Flag != null)
            {
                var state = FlagRuntimeService.Instance.GetFlagState(condition.Flag.Name);
                result = state == condition.Flag.ExpectedValue;
            }
            else if (condition.LVar != null)
            {
                // The prefix picks the source: "HC:" reads an HC variable and "A:" reads a sim
                // variable in "number" units. Any other name is read from the L-variable cache,
                // with "L:" added when missing, so "FOO" becomes "L:FOO".
                var varName = condition.LVar.Name ?? "";
                double val = 0;
                if (varName.StartsWith("HC:", StringComparison.OrdinalIgnoreCase))
                {
                    var hcVarName = varName.Substring(3);
                    val = HcVariableRuntime.Instance.Get(hcVarName);
                }
                else if (varName.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
                {
                    var simVar = varName.Substring(2).Trim();
                    if (!SimConnect.SimConnectService.Instance.SimVarReader.TryGetValue(simVar, "number", out val))
                        val = 0;
                }
                else
                {
                    // Returns the last fetched value, or 0 before any fetch completes. Each
                    // evaluation schedules another fetch, so the value lags at least one
                    // evaluation behind.
                    var normalizedVarName = varName.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ? varName : "L:" + varName;
                    lock (_lvarCondCacheLock)
                    {
                        if (_lvarCondCache.TryGetValue(normalizedVarName, out var cachedVal))
                            val = cachedVal;
                    }
                    ScheduleLVarCondRefresh(normalizedVarName);
                }
                // Eq and Ne use a 0.001 tolerance: 1.0005 counts as equal to 1.
                result = condition.LVar.Op switch
                {
                    ButtonBindingStore.ConditionSpec.CompareOp.Eq => Math.Abs(val - condition.LVar.Value) < 0.001,
                    ButtonBindingStore.ConditionSpec.CompareOp.Ne => Math.Abs(val - condition.LVar.Value) >= 0.001,
                    ButtonBindingStore.ConditionSpec.CompareOp.Gt => val > condition.LVar.Value,
                    ButtonBindingStore.ConditionSpec.CompareOp.Lt => val < condition.LVar.Value,
                    ButtonBindingStore.ConditionSpec.CompareOp.Ge => val >= condition.LVar.Value,
                    ButtonBindingStore.ConditionSpec.CompareOp.Le => val <= condition.LVar.Value,
                    _ => false,
                };
            }
            else
            {
                var devId = condition.DeviceId ?? Guid.Empty;
                bool held;
                if (Keyboard.KeyboardConditionHelper.IsKeyboardDevice(devId))
                    held = Keyboard.KeyboardConditionHelper.IsKeyHeld(condition.ButtonIndex);
                else
                    held = GlobalInputRuntime.Instance.IsHeld(devId, condition.ButtonIndex);
                // With RequireHeld false, the test passes while the button is up.
                result = condition.RequireHeld ? held : !held;
            }

            // Negate flips only the base result, before sub-conditions are applied.
            if (condition.Negate)
                result = !result;

            if (condition.SubConditions is { Count: > 0 })
            {
                if (condition.PerConditionLogic)
                {
                    // Each sub is chained left to right with its own operator and no precedence,
                    // and is skipped when it cannot change the result. Example: base true, then Or
                    // X, then And Y: X is skipped and the result equals Y.
                    var running = result;
                    foreach (var sub in condition.SubConditions)
                    {
                        if (sub.LogicOperator == ButtonBindingStore.ConditionSpec.LogicOp.And)
                        { if (running) running = EvaluateCondition(sub); }
                        else
                        { if (!running) running = EvaluateCondition(sub); }
                    }
                    return running;
                }
                // Otherwise all subs use the parent's operator and evaluation stops at the first
                // decisive result.
                if (condition.LogicOperator == ButtonBindingStore.ConditionSpec.LogicOp.And)
                {
                    if (!result) return false;
                    foreach (var sub in condition.SubConditions)
                        if (!EvaluateCondition(sub)) return false;
                    return true;
                }
                else
                {
                    if (result) return true;
                    foreach (var sub in condition.SubConditions)
                        if (EvaluateCondition(sub)) return true;
                    return false;
                }
            }

            return result;
        }
        catch (Exception ex)
        {
            HcLog.Trace("DeviceLayerGate", $"[DeviceLayerGate] Condition eval failed: {ex.Message}");
        }
        // An exception counts as a met condition, so the layer being tested can become active.
        return true;
    }

    private static long MsToTicks(int ms)
    {
        // Example: at a Frequency of 10,000,000, 250 ms becomes 2,500,000 ticks.
        return (long)(ms * (Stopwatch.Frequency / 1000.0));
    }
}
