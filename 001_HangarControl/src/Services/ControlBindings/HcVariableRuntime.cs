/*
 * Holds the current numeric value of each named custom variable and keeps variables that have a
 * source expression in step with live sim or DCS data. Definitions come from HcVariableStore:
 * loading them seeds values, drops definitions that have vanished, and starts or stops a
 * background timer depending on whether any definition has a source expression. Callers change
 * values through Set, Increment and Decrement, which apply the definition's limits and may show a
 * popup. The timer tick evaluates each followed expression and writes its clamped result. Source
 * lookups are asynchronous, so a first read subscribes or fetches and returns nothing, and later
 * ticks pick up the value once it has arrived.
 */
using HangarControl.Diagnostics.Services;
using HangarControl.Services.DCS;
using HangarControl.Services.SimConnect;
using HangarControl.Services.WingFlex;
using HangarControl.Views;

namespace HangarControl.Services.ControlBindings
{
    /// <summary>
    /// Single source of truth for all custom variable values.
    /// Thread-safe via ConcurrentDictionary.
    /// </summary>
    public class HcVariableRuntime
    {
        private static HcVariableRuntime? _instance;
        private static readonly object _lock = new();
        public static HcVariableRuntime Instance
        {
            // Lazily creates the single instance under a double-checked lock; the constructor
            // loads definitions, so the first access can already start the follow timer.
            get { if (_instance == null) lock (_lock) _instance ??= new HcVariableRuntime(); return _instance; }
        }

        private readonly HcVariableStore _store = new();
        /// <summary>
        /// Case-insensitive by name; it also holds names that have no definition, such as those
        /// created through Set or EnsureExists.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, double> _values =
            new(StringComparer.OrdinalIgnoreCase);
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, HcVariableStore.HcVariableDefinition> _definitions =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Snapshot of the definitions that have a source expression. It is replaced as a whole on
        /// load and read once per tick, so a tick never sees a half-built list.
        /// </summary>
        private volatile List<HcVariableStore.HcVariableDefinition> _followed = new();

        /// <summary>
        /// Last fetched value per LVar name, without the L: prefix and compared case-sensitively.
        /// Ticks read from here while ScheduleLVarRefresh fills it in the background.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, double> _lvarCache = new(StringComparer.Ordinal);
        private readonly HashSet<string> _lvarRefreshPending = new(StringComparer.Ordinal);
        private readonly object _lvarPendingLock = new();

        /// <summary>
        /// SimVar name plus units pairs already asked for, so each pair is subscribed once until
        /// the connection state changes or the subscription fails.
        /// </summary>
        private readonly HashSet<string> _simVarSubscribed = new(StringComparer.Ordinal);
        private readonly object _simVarSubLock = new();

        /// <summary>
        /// Per-variable tick count before which the follow timer skips re-evaluating that variable.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, long> _nextEvalTicks = new(StringComparer.OrdinalIgnoreCase);

        private System.Threading.Timer? _followTimer;
        /// <summary>
        /// Set to 1 while a tick runs; FollowTick swaps it with Interlocked so an overlapping timer
        /// callback returns at once.
        /// </summary>
        private int _followBusy;
        private readonly object _followTimerLock = new();
        private bool _lastSimConnected;

        private readonly HashSet<string> _dcsSubscribed = new(StringComparer.Ordinal);
        private readonly object _dcsSubLock = new();
        private bool _dcsEventsHooked;
        private bool _lastDcsConnected;

        // Matches a {B: operator not already prefixed with an L-var scope.
        private static readonly System.Text.RegularExpressions.Regex BVarRefPattern = new(
            @"\{\s*B:",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

        private HcVariableRuntime()
        {
            LoadDefinitions();
        }

        public void ReloadDefinitions() => LoadDefinitions();

        private void LoadDefinitions()
        {
            var defs = _store.LoadAll();
            // Only names that had a definition are candidates for removal, so values created
            // without a definition survive a reload.
            var oldNames = new HashSet<string>(_definitions.Keys, StringComparer.OrdinalIgnoreCase);
            var newNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var def in defs)
            {
                if (string.IsNullOrWhiteSpace(def.Name)) continue;
                newNames.Add(def.Name);
                // TryAdd keeps a value already held, so a reload does not reset a variable to its
                // default; only new names start at DefaultValue.
                _values.TryAdd(def.Name, def.DefaultValue);
                _definitions[def.Name] = def;
            }

            foreach (var old in oldNames)
            {
                if (newNames.Contains(old)) continue;
                _definitions.TryRemove(old, out _);
                _values.TryRemove(old, out _);
                _nextEvalTicks.TryRemove(old, out _);
            }

            HcLog.Trace("HcVariableRuntime", $"[HcVarRuntime] Loaded {defs.Count} variable definition(s)");
            // Only definitions with a source expression are followed; the timer is then created or
            // disposed to match.
            _followed = defs
                .Where(v => !string.IsNullOrWhiteSpace(v.SourceExpression))
                .ToList();
            UpdateFollowTimer();
        }

        /// <summary>
        /// Unknown names read as 0 rather than failing.
        /// </summary>
        public double Get(string name)
            => _values.TryGetValue(name, out var v) ? v : 0.0;

        public void Set(string name, double value)
        {
            // Limits come from the definition; with no definition the value is stored as given.
            _values[name] = ApplyLimits(name, value);
            HcLog.Trace("HcVariableRuntime", $"[HcVarRuntime] Set: {name} = {_values[name]}");
            AnnounceIfEnabled(name);
        }

        public void Increment(string name, double step, double? min = null, double? max = null)
        {
            var def = GetDefinition(name);
            double? effectiveMin = min ?? def?.MinValue;
            double? effectiveMax = max ?? def?.MaxValue;
            bool wrap = def?.WrapAround ?? true;

            // Only the upper bound is checked here. With min 1, max 3 and wrap on, 3 + 1 = 4
            // exceeds 3 and becomes 1; with wrap off it stays 3. A name with no definition wraps
            // by default, but only if a max was passed in.
            double ApplyStep(double existing)
            {
                var next = existing + step;
                if (effectiveMax.HasValue && next > effectiveMax.Value)
                    next = wrap ? (effectiveMin ?? 0) : effectiveMax.Value;
                return next;
            }

            // AddOrUpdate may call these delegates more than once under contention, which
            // ApplyStep tolerates because it only computes a number. A missing name steps from 0.
            _values.AddOrUpdate(name, _ => ApplyStep(0.0), (_, existing) => ApplyStep(existing));
            HcLog.Trace("HcVariableRuntime", $"[HcVarRuntime] Increment: {name} += {step} -> {_values[name]}");
            AnnounceIfEnabled(name);
        }

        public void Decrement(string name, double step, double? min = null, double? max = null)
        {
            var def = GetDefinition(name);
            double? effectiveMin = min ?? def?.MinValue;
            double? effectiveMax = max ?? def?.MaxValue;
            bool wrap = def?.WrapAround ?? true;

            // Only the lower bound is checked here. With min 0, max 359 and wrap on, 0 - 1 = -1
            // becomes 359; with no max, wrapping lands on 0.
            double ApplyStep(double existing)
            {
                var next = existing - step;
                if (effectiveMin.HasValue && next < effectiveMin.Value)
                    next = wrap ? (effectiveMax ?? 0) : effectiveMin.Value;
                return next;
            }

            _values.AddOrUpdate(name, _ => ApplyStep(0.0), (_, existing) => ApplyStep(existing));
            HcLog.Trace("HcVariableRuntime", $"[HcVarRuntime] Decrement: {name} -= {step} -> {_values[name]}");
            AnnounceIfEnabled(name);
        }

        private HcVariableStore.HcVariableDefinition? GetDefinition(string name)
            => _definitions.TryGetValue(name, out var d) ? d : null;

        private void AnnounceIfEnabled(string name)
        {
            // Failures in lookup, formatting or the popup are swallowed, so the value change that
            // triggered the announce still stands.
            try
            {
                var def = GetDefinition(name);
                if (def is null || !def.ShowPopup) return;
                var value = Get(name);
                var text = FormatFromDefinition(def, value);
                HcStatusPopup.ShowData(name, text, $"HCVAR:{name}");
            }
            catch { /* popup announce must never break variable logic */ }
        }

        private static string FormatFromDefinition(HcVariableStore.HcVariableDefinition def, double value)
        {
            // A non-plain display format wins over enum labels. Otherwise the first label within
            // 0.001 is used, so 0.9995 shows the label for 1. The final fallback formats with the
            // current culture, unlike HcValueFormatter's plain path.
            if (!HcValueFormatter.IsPlain(def.DisplayFormat))
                return HcValueFormatter.Format(def.DisplayFormat, value);
            var entries = def.EnumEntries;
            if (entries is { Count: > 0 })
            {
                var match = entries.FirstOrDefault(e => Math.Abs(e.Value - value) < 0.001);
                if (match is not null) return match.Label;
            }
            return value.ToString();
        }

        /// <summary>
        /// With min 0 and max 359, wrap on turns 360 into 0 and -1 into 359, while wrap off turns
        /// them into 359 and 0. When the opposite bound is missing, a wrapped value becomes 0.
        /// </summary>
        private double ApplyLimits(string name, double value)
        {
            var def = GetDefinition(name);
            if (def is null) return value;

            if (def.WrapAround)
            {
                if (def.MaxValue.HasValue && value > def.MaxValue.Value)
                    return def.MinValue ?? 0;
                if (def.MinValue.HasValue && value < def.MinValue.Value)
                    return def.MaxValue ?? 0;
            }
            else
            {
                if (def.MaxValue.HasValue && value > def.MaxValue.Value) return def.MaxValue.Value;
                if (def.MinValue.HasValue && value < def.MinValue.Value) return def.MinValue.Value;
            }
            return value;
        }

        /// <summary>
        /// Adds 0 only when the name is absent; an existing value is left alone.
        /// </summary>
        public void EnsureExists(string name)
            => _values.TryAdd(name, 0.0);

        public List<string> GetAllNames()
            => _values.Keys.OrderBy(k => k).ToList();

        /// <summary>
        /// Returns the live dictionary itself rather than a copy, so callers see later changes.
        /// </summary>
        public IReadOnlyDictionary<string, double> GetAll() => _values;

        /// <summary>Returns enum entries for the named variable, or null if no enum defined.</summary>
        public List<HcVariableStore.HcEnumEntry>? GetEnumEntries(string name)
        {
            // Empty lists are reported as null, so callers only check one case.
            var list = GetDefinition(name)?.EnumEntries;
            return list is { Count: > 0 } ? list : null;
        }

        /// <summary>Returns the display label for a value based on enum entries, or the raw number as string.</summary>
        public string FormatValue(string variableName, double value)
        {
            // Uses the same order as FormatFromDefinition: display format first, then an enum
            // label within 0.001, then the raw number.
            var fmt = GetDisplayFormat(variableName);
            if (!HcValueFormatter.IsPlain(fmt))
                return HcValueFormatter.Format(fmt, value);

            var entries = GetEnumEntries(variableName);
            if (entries != null)
            {
                var match = entries.FirstOrDefault(e => Math.Abs(e.Value - value) < 0.001);
                if (match != null) return match.Label;
            }
            return value.ToString();
        }

        public string? GetDisplayFormat(string name) => GetDefinition(name)?.DisplayFormat;

        /// <summary>
        /// True when the definition has a source expression, meaning the follow timer overwrites
        /// its value.
        /// </summary>
        public bool IsFollowed(string name)
            => !string.IsNullOrWhiteSpace(GetDefinition(name)?.SourceExpression);

        /// <summary>
        /// True when the variable has a formatted or enum display value
        /// (e.g. hhmmss or DayCycle labels) — not plain number.
        /// </summary>
        public bool HasDisplayText(string name)
        {
            if (!HcValueFormatter.IsPlain(GetDisplayFormat(name)))
                return true;
            return GetEnumEntries(name) != null;
        }

        // ------------------------------------------------------------------
        // Follow timer — polls SimVars and evaluates RPN expressions on a
        // background interval so SimVar variables track sim state live.
        // ------------------------------------------------------------------

        private void UpdateFollowTimer()
        {
            lock (_followTimerLock)
            {
                // The timer fires every 50 ms after a 200 ms delay, so 50 ms is the fastest any
                // variable can refresh; per-variable intervals are enforced in FollowTick. The ??=
                // keeps one timer across reloads.
                if (_followed.Count > 0)
                {
                    _followTimer ??= new System.Threading.Timer(
                        FollowTick, null, dueTime: 200, period: 50);
                }
                else if (_followTimer != null)
                {
                    _followTimer.Dispose();
                    _followTimer = null;
                }
            }
        }

        private void FollowTick(object? state)
        {
            if (Interlocked.Exchange(ref _followBusy, 1) == 1) return;
            try
            {
                // The field is read once, so a reload during the tick does not change the list
                // being walked.
                var tracked = _followed;
                if (tracked.Count == 0) return;

                var sc = SimConnectService.Instance;
                bool connected = sc != null && sc.IsConnected;
                if (connected != _lastSimConnected)
                {
                    // Sim connection state changed — force re-subscribe so a
                    // variable that was 0 at connection time recovers on its own
                    // once the sim data starts flowing.
                    lock (_simVarSubLock) { _simVarSubscribed.Clear(); }
                    _lastSimConnected = connected;
                }

                long now = Environment.TickCount64;
                foreach (var def in tracked)
                {
                    var expr = def.SourceExpression;
                    if (string.IsNullOrWhiteSpace(expr)) continue;

                    // Auto-prefix {B:Name} → {L:B:Name} so plain boolean vars
                    // resolve as LVars. Users no longer need to type L:B: manually.
                    if (expr.IndexOf("B:", StringComparison.OrdinalIgnoreCase) >= 0)
                        expr = BVarRefPattern.Replace(expr, "{L:B:");

                    // A value of 0 or less gives 250 ms, 20 gives 50 ms, and 1000 stays 1000 ms.
                    // The next due time is stored before evaluating, so an unresolved evaluation
                    // still waits a full interval before it is retried.
                    int interval = def.UpdateIntervalMs <= 0 ? 250 : Math.Max(50, def.UpdateIntervalMs);
                    if (_nextEvalTicks.TryGetValue(def.Name, out var next) && now < next) continue;
                    _nextEvalTicks[def.Name] = now + interval;

                    // If any source in the expression cannot be read yet, the whole result is
                    // discarded and the previous value kept, instead of computing with the 0
                    // placeholder.
                    bool resolved = true;
                    var result = DisplayExpressionEvaluator.Evaluate(expr, (type, name, units) =>
                    {
                        try
                        {
                            var v = ResolveSourceValue(type, name, units);
                            if (v is null)
                            {
                                resolved = false;
                                return 0.0;
                            }
                            return v.Value;
                        }
                        catch
                        {
                            resolved = false;
                            return 0.0;
                        }
                    });

                    if (!resolved || double.IsNaN(result) || double.IsInfinity(result))
                        continue;

                    // Followed values are clamped, never wrapped, and are written without a popup.
                    // A Set on a followed variable lasts only until the next resolved evaluation.
                    _values[def.Name] = ClampToRange(def, result);
                }
            }
            catch (Exception ex)
            {
                HcLog.Trace("HcVariableRuntime", $"[HcVarRuntime] Follow tick failed: {ex.Message}");
            }
            finally
            {
                // Released in finally, so a thrown tick does not block all later ticks.
                Interlocked.Exchange(ref _followBusy, 0);
            }
        }

        private static double ClampToRange(HcVariableStore.HcVariableDefinition def, double value)
        {
            if (def.MinValue.HasValue && value < def.MinValue.Value) return def.MinValue.Value;
            if (def.MaxValue.HasValue && value > def.MaxValue.Value) return def.MaxValue.Value;
            return value;
        }

        // Source type "DCS" reads DCS values (names like "DCS:29"); everything
        // else reads the sim (LVars or A: SimVars).
        private double? ResolveSourceValue(string sourceType, string name, string units)
        {
            // DCS sources are checked before the SimConnect gate, so they resolve without
            // SimConnect being configured.
            if (string.IsNullOrWhiteSpace(name)) return null;
            if (string.Equals(sourceType, "DCS", StringComparison.OrdinalIgnoreCase))
                return ResolveDcsValue(name);
            if (!ServiceGate.IsSimConnectConfigured) return null;

            if (string.Equals(sourceType, "LVar", StringComparison.OrdinalIgnoreCase))
            {
                var raw = name.Trim();
                if (raw.StartsWith("L:", StringComparison.OrdinalIgnoreCase)) raw = raw[2..];
                // The cached value from an earlier fetch is returned at once while a fresh fetch
                // runs; the first read of a name yields null until the bridge answers.
                ScheduleLVarRefresh(raw);
                return _lvarCache.TryGetValue(raw, out var lv) && !double.IsNaN(lv) && !double.IsInfinity(lv)
                    ? lv
                    : null;
            }

            var sc = SimConnectService.Instance;
            if (sc is null || !sc.IsConnected) return null;

            var varName = name.Trim();
            if (varName.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
                varName = varName[2..];

            // Missing units default to number; the same SimVar with different units is tracked as
            // a separate subscription.
            var u = string.IsNullOrWhiteSpace(units) ? "number" : units.Trim();

            if (sc.SimVarReader.TryGetValue(varName, u, out var v))
            {
                if (!double.IsNaN(v) && !double.IsInfinity(v))
                    return v;
                return null;
            }

            // On a miss the pair is subscribed in the background and null is returned; a later
            // tick reads the value once the reader holds it.
            EnsureSimVarSubscribed(sc, varName, u);
            return null;
        }

        /// <summary>Parses "DCS:29" / "DCS:167" / "DCS:CockpitLightingMode" / "DCS:LightsPwrOnOff"
        /// and reads the latest snapshot.
        /// DCS names → LoGet; numeric ids → cockpit arguments.</summary>
        private double? ResolveDcsValue(string rawKey)
        {
            if (!ServiceGate.IsDcsConfigured) return null;

            var id = rawKey.Trim();
            if (id.StartsWith("DCS:", StringComparison.OrdinalIgnoreCase))
                id = id[4..].Trim();
            if (id.Length == 0) return null;

            var dcs = DcsControlService.Instance;
            HookDcsEvents(dcs);
            // A change in connection state clears the subscription set, so everything is asked for
            // again after a reconnect.
            var connected = dcs.IsConnected;
            if (connected != _lastDcsConnected)
            {
                lock (_dcsSubLock) { _dcsSubscribed.Clear(); }
                _lastDcsConnected = connected;
            }

            // Subscription is meaningless before the mod has connected.
            if (!connected) return null;

            float v;
            // Whole-number ids are cockpit arguments, so DCS:29 subscribes arg:29; any other text
            // is a named export. The arg: and loget: prefixes keep the two kinds apart in the
            // subscription set.
            if (int.TryParse(id, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var argId))
            {
                EnsureDcsSubscribed($"arg:{argId}", () => dcs.Subscribe(new[] { argId }));
                v = dcs.GetArgumentValue(argId, float.NaN);
            }
            else
            {
                // Friendly name (e.g. "LightsPwrOnOff") → real LoGet key.
                var exportKey = DcsExportCatalog.GetByKey(id)?.Key ?? id;
                EnsureDcsSubscribed($"loget:{exportKey}", () => dcs.SubscribeLoGet(new[] { exportKey }));
                v = dcs.GetLoGetValue(exportKey, float.NaN);
            }

            // NaN is the default when nothing has arrived yet, so it maps to null and the tick
            // keeps the previous value.
            return float.IsNaN(v) || float.IsInfinity(v) ? null : v;
        }

        private void EnsureDcsSubscribed(string key, Action subscribe)
        {
            // The key is claimed under the lock before subscribing, so concurrent ticks ask only
            // once. A throwing subscribe releases the key so a later tick retries.
            lock (_dcsSubLock)
            {
                if (!_dcsSubscribed.Add(key)) return;
            }
            try
            {
                subscribe();
                HcLog.Trace("HcVariableRuntime", $"[HcVarRuntime] Asked DCS for {key}");
            }
            catch
            {
                lock (_dcsSubLock) { _dcsSubscribed.Remove(key); }
            }
        }

        private void HookDcsEvents(DcsControlService dcs)
        {
            // Double-checked so the handlers are attached only once for the lifetime of the
            // runtime.
            if (_dcsEventsHooked) return;
            lock (_dcsSubLock)
            {
                if (_dcsEventsHooked) return;
                _dcsEventsHooked = true;
            }

            // Disconnects and mission starts clear the set, so existing subscriptions are sent
            // again on the next read.
            dcs.Disconnected += (_, _) => { lock (_dcsSubLock) { _dcsSubscribed.Clear(); } };
            dcs.MissionStarted += (_, _) => { lock (_dcsSubLock) { _dcsSubscribed.Clear(); } };
        }

        private void EnsureSimVarSubscribed(SimConnectService sc, string varName, string units)
        {
            var key = varName + '\u0001' + units;
            lock (_simVarSubLock)
            {
                if (!_simVarSubscribed.Add(key)) return;
            }

            // The subscription is fire-and-forget; a failure removes the key so the next miss
            // tries again.
            _ = Task.Run(async () =>
            {
                try
                {
                    await sc.SimVarReader.SubscribeAsync(varName, units).ConfigureAwait(false);
                    sc.SimVarReader.TriggerImmediateUpdate();
                }
                catch
                {
                    lock (_simVarSubLock) { _simVarSubscribed.Remove(key); }
                }
            });
        }

        private void ScheduleLVarRefresh(string lvarName)
        {
            // At most one fetch per LVar runs at a time; ticks arriving while a fetch is in flight
            // just read the cache.
            lock (_lvarPendingLock)
            {
                if (_lvarRefreshPending.Contains(lvarName)) return;
                _lvarRefreshPending.Add(lvarName);
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    // A failed fetch leaves the previously cached value untouched.
                    var val = await BridgeService.GetAsync(lvarName).ConfigureAwait(false);
                    _lvarCache[lvarName] = val;
                }
                catch { }
                finally
                {
                    // Cleared in finally, so the next tick can start a new fetch whether or not
                    // this one succeeded.
                    lock (_lvarPendingLock) { _lvarRefreshPending.Remove(lvarName); }
                }
            });
        }
    }
}
