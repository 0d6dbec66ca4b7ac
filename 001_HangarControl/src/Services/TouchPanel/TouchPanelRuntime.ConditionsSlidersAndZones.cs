/*
 * Handles touch-panel widget input: resets per-widget input trackers, evaluates guard-condition
 * trees, turns slider steps and values into actions or axis values, and routes physical button
 * presses to engaged zone widgets. Engaging a zone records it in `_engagedZones`, marks it as its
 * panel's armed zone and updates `_lastArmedPanel`, all under `_zoneLock`. It then rebuilds the
 * device claims passed to `GlobalInputRuntime`. Slider steps and `StepArmedZone` use the armed
 * zone's directional commands when one is armed. `OnPhysicalButton` fires the matching zone
 * actions, repeated by `ZoneAccelSteps` when presses arrive quickly. Widgets are always looked up
 * by id on the panel's current page, so widgets on other pages are not found.
 */
using System;
using System.Collections.Concurrent;
using HangarControl.Diagnostics.Interfaces;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.SimConnect;

namespace HangarControl.Services.TouchPanel
{
    public sealed partial class TouchPanelRuntime : IDisposable
    {
        // Reset trackers for widgets in a single panel (panelId != null) or all panels (null).
        // Releases any armed hold + disposes timers. Called on client disconnect so reconnects
        // start fresh.
        private void ResetInputStates(Guid? panelId)
        {
            // The filter assumes input-state keys for a panel begin with its GUID in "D" format
            // followed by "|"; a null prefix matches every key.
            var prefix = panelId.HasValue ? panelId.Value.ToString("D") + "|" : null;
            // ToArray takes a fixed snapshot, so entries can be removed inside the loop without
            // changing what is visited.
            foreach (var kv in _inputStates.ToArray())
            {
                if (prefix != null && !kv.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    continue;
                HeldSnapshot snap;
                lock (kv.Value.Gate)
                {
                    // The held snapshot, timer disposal and tap-tick reset happen together under
                    // the widget's gate, so no other thread sees a half-reset tracker.
                    snap = TakeHeldLocked(kv.Value);
                    try { kv.Value.DoubleTapTimer?.Dispose(); } catch { }
                    kv.Value.DoubleTapTimer = null;
                    kv.Value.LastTapReleaseTicks = 0;
                }
                // The held release runs after the gate is released, so the release work does not
                // execute under the widget lock; its exceptions are swallowed so one widget cannot
                // stop the reset of the rest.
                try { ReleaseHeld(snap); } catch { }
                _inputStates.TryRemove(kv.Key, out _);
            }
        }

        // Stopwatch ticks are not milliseconds — convert for thresholds.
        private static double TicksToMs(long ticks)
            => (double)ticks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;

        /// <summary>
        /// GetOrAdd hands every caller for the same panel and widget the single stored state, even
        /// if the factory runs more than once under contention.
        /// </summary>
        private WidgetInputState GetOrCreateInputState(Guid panelId, string widgetId)
            => _inputStates.GetOrAdd(InputKey(panelId, widgetId), _ => new WidgetInputState());

        private bool EvaluateGuardCondition(ButtonBindingStore.ConditionSpec condition)
        {
            // Evaluation starts at depth 0; a null condition yields false.
            return EvaluateConditionTree(condition, 0);
        }

        /// <summary>
        /// Nested evaluation tree of guard conditions. The <paramref name="depth"/>
        /// cap makes a malformed or cyclic tree terminate.
        /// </summary>
        private bool EvaluateConditionTree(ButtonBindingStore.ConditionSpec condition, int depth)
        {
            // Depths 0 through 16 are evaluated, so a tree up to 17 levels deep works; anything
            // deeper, or a cycle, evaluates to false at that point.
            if (condition == null || depth > 16)
                return false;
            var children = condition.SubConditions;
            // Logical-group node: a node with no Flag/LVar/Device of its own only
            // groups its SubConditions. With PerConditionLogic each child's
            // LogicOperator joins it to the running result, left to right; otherwise
            // the node's own LogicOperator picks any-child-true or all-children-true.
            if (condition.Flag == null && condition.LVar == null && condition.DeviceId == null)
            {
                // An empty group passes, so a guard with no real conditions never blocks.
                if (children == null || children.Count == 0)
                    return true;
                bool anyChildTrue = false;
                bool allChildrenTrue = true;
                bool leftToRightTrue = false;
                // `first` stays true if every child is null, and the group then passes like an
                // empty one.
                bool first = true;
                foreach (var c in children)
                {
                    if (c == null) continue;
                    // Group nodes evaluate every child with no short-circuit, so any subscriptions
                    // made during evaluation happen for all children.
                    bool v = EvaluateConditionTree(c, depth + 1);
                    anyChildTrue |= v;
                    allChildrenTrue &= v;
                    if (first)
                    {
                        leftToRightTrue = v;
                        first = false;
                    }
                    else
                    {
                        // The first child's own operator is ignored; for children A=true, B=false
                        // (And), C=true (Or) the result is (true && false) || true = true, applied
                        // strictly left to right with no precedence.
                        leftToRightTrue = (c.LogicOperator == ButtonBindingStore.ConditionSpec.LogicOp.And)
                            ? (leftToRightTrue && v)
                            : (leftToRightTrue || v);
                    }
                }
                // Reached only when all children were null.
                if (first)
                    return true;
                if (condition.PerConditionLogic)
                    return leftToRightTrue;
                // The group's Negate flag is not consulted on this path; only leaf nodes apply
                // Negate.
                return condition.LogicOperator == ButtonBindingStore.ConditionSpec.LogicOp.And
                    ? allChildrenTrue
                    : anyChildTrue;
            }
            // A leaf reaches here with at least one of Flag, LVar or DeviceId set, and
            // EvaluatePrimaryCondition checks them in that order.
            bool result = EvaluatePrimaryCondition(condition);
            // Negate flips only the node's own primary result, before it is combined with the
            // children.
            if (condition.Negate)
                result = !result;
            if (children == null || children.Count == 0)
                return result;
            // In left-to-right mode the node's own result is the starting value, and each child is
            // evaluated only if it can change the running value.
            if (condition.PerConditionLogic)
            {
                var agg = result;
                foreach (var c in children)
                {
                    if (c == null) continue;
                    if (c.LogicOperator == ButtonBindingStore.ConditionSpec.LogicOp.And)
                    {
                        // An And child is evaluated only while the running value is true, and an
                        // Or child only while it is false; for own=false, B (And) and C=true (Or),
                        // B is skipped and the result is true.
                        if (agg) agg = EvaluateConditionTree(c, depth + 1);
                    }
                    else
                    {
                        if (!agg) agg = EvaluateConditionTree(c, depth + 1);
                    }
                }
                return agg;
            }
            // Without PerConditionLogic the node's own operator joins its result with all
            // children, and the children's operators are ignored.
            if (condition.LogicOperator == ButtonBindingStore.ConditionSpec.LogicOp.And)
            {
                if (!result) return false;
                foreach (var c in children)
                {
                    if (c != null && !EvaluateConditionTree(c, depth + 1))
                        return false;
                }
                return true;
            }
            else // Or
            {
                // The own result short-circuits: a true own result under Or skips every child.
                if (result) return true;
                foreach (var c in children)
                {
                    if (c != null && EvaluateConditionTree(c, depth + 1))
                        return true;
                }
                return false;
            }
        }

        private bool EvaluatePrimaryCondition(ButtonBindingStore.ConditionSpec condition)
        {
            try
            {
                // Flag wins over LVar and DeviceId when several are set.
                if (condition.Flag != null)
                {
                    var expected = condition.Flag.ExpectedValue;
                    var actual = FlagRuntimeService.Instance.GetFlagState(condition.Flag.Name);
                    return actual == expected;
                }
                else if (condition.LVar != null)
                {
                    // LVar names can be prefixed with "HC:" (HangarControl variable),
                    // "FLAG:" (flag encoding), "A:" (SimConnect SimVar) or "DCS:"
                    // (DCS argument or LoGet value). Bare names fall through to the
                    // normal MSFS LVar cache.
                    // Strip optional "L:" prefix the editor may include.
                    string raw = condition.LVar.Name ?? "";
                    double value;
                    if (raw.StartsWith("HC:", StringComparison.OrdinalIgnoreCase))
                    {
                        // "HC:" names are trimmed after the prefix, so "HC: Foo" reads "Foo".
                        value = HcVariableRuntime.Instance.Get(raw.Substring(3).Trim());
                    }
                    else if (raw.StartsWith("FLAG:", StringComparison.OrdinalIgnoreCase))
                    {
                        // "FLAG:Name:Set" / "FLAG:Name:Clear" — resolve to the flag state directly.
                        var parts = raw.Split(':');
                        // Exactly three colon-separated parts are required, so a name containing
                        // an extra colon fails the condition.
                        if (parts.Length != 3) return false;
                        // Any third part other than "Set" counts as wanting the flag clear;
                        // "FLAG:Gear:Clear" passes only while the flag is not set.
                        var wantsSet = parts[2].Equals("Set", StringComparison.OrdinalIgnoreCase);
                        var isSet = FlagRuntimeService.Instance.GetFlagState(parts[1]);
                        return wantsSet == isSet;
                    }
                    else if (raw.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
                    {
                        var simName = raw.Substring(2).Trim();
                        var svc = SimConnectService.Instance;
                        // Without a live SimConnect link, SimVar conditions fail rather than pass.
                        if (svc == null || !svc.IsConnected) return false;
                        // The SimVar is subscribed before reading, so a value not yet received
                        // makes TryGetValue fail and the condition is false until data arrives.
                        EnsureSimVarSubscribed(simName, "number");
                        if (!svc.SimVarReader.TryGetValue(simName, "number", out var v)) return false;
                        value = v;
                    }
                    else if (raw.StartsWith("DCS:", StringComparison.OrdinalIgnoreCase))
                    {
                        var dcs = Services.DCS.DcsControlService.Instance;
                        if (!dcs.IsConnected) return false;
                        var spec = raw.Substring(4);
                        // A numeric spec such as "DCS:123" reads argument 123; any other text is
                        // treated as a LoGet name; both default to 0 when no value is held.
                        if (int.TryParse(spec, out var dcsArgIndex))
                        {
                            EnsureDcsArgSubscribed(dcsArgIndex);
                            value = dcs.GetArgumentValue(dcsArgIndex, 0f);
                        }
                        else
                        {
                            EnsureDcsLoGetSubscribed(spec);
                            value = dcs.GetLoGetValue(spec, 0f);
                        }
                    }
                    else
                    {
                        // Only the MSFS LVar path treats a first read as a pass; HC, A and DCS
                        // values are compared immediately.
                        var name = raw.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ? raw.Substring(2) : raw;
                        // First-hit: subscribe + return true to avoid false-veto on stale 0
                        var isFirstHit = !_lvarCache.ContainsKey(name);
                        if (isFirstHit)
                        {
                            ReadLVarCached(name);  // subscribes + queues async fetch
                            return true;           // allow on first hit; cache will populate
                        }
                        value = ReadLVarCached(name);
                    }

                    // Eq and Ne use a 0.001 tolerance, so 1.0004 equals 1; an unrecognised
                    // operator passes.
                    return condition.LVar.Op switch
                    {
                        ButtonBindingStore.ConditionSpec.CompareOp.Eq => Math.Abs(value - condition.LVar.Value) < 0.001,
                        ButtonBindingStore.ConditionSpec.CompareOp.Ne => Math.Abs(value - condition.LVar.Value) >= 0.001,
                        ButtonBindingStore.ConditionSpec.CompareOp.Gt => value > condition.LVar.Value,
                        ButtonBindingStore.ConditionSpec.CompareOp.Lt => value < condition.LVar.Value,
                        ButtonBindingStore.ConditionSpec.CompareOp.Ge => value >= condition.LVar.Value,
                        ButtonBindingStore.ConditionSpec.CompareOp.Le => value <= condition.LVar.Value,
                        _ => true
                    };
                }
                // Device checks go through a fresh spec holding only DeviceId, ButtonIndex and
                // RequireHeld, so this node's Negate and sub-conditions are left to the caller.
                return GlobalInputRuntime.PassesGate(new ButtonBindingStore.ConditionSpec
                    {
                        DeviceId = condition.DeviceId,
                        ButtonIndex = condition.ButtonIndex,
                        RequireHeld = condition.RequireHeld
                    }, Guid.Empty, "Touch Panel condition");
            }
            catch (Exception ex)
            {
                if (_log != null)
                    _log.LogVerbose(MODULE_ID, "TPR-GUARD-E", $"Guard eval error: {ex.Message}");
                // Any exception makes the check return true, so an evaluation error lets the
                // guarded action proceed; the error is logged only when a log is present.
                return true;
            }
        }

        private void OnSliderStep(Guid panelId, string widgetId, int dir)
        {
            if (!_panels.TryGetValue(panelId, out var panel)) return;
            var page = GetCurrentPage(panel);
            if (page == null) return;
            // The slider is matched by its id string on the current page only; a stale id from
            // another page is ignored.
            var widget = page.Widgets.FirstOrDefault(w => w.Id.ToString() == widgetId);
            if (widget == null || widget.Type != WidgetType.Slider) return;
            // A null action, meaning no armed zone command and no matching inc/dec action, makes
            // the step a no-op.
            var action = ResolveSliderStepAction(panelId, widget, dir);
            if (action == null) return;
            if (_log != null) _log.LogVerbose(MODULE_ID, "TPR-SLIDE", $"Slider step: {widgetId} dir={dir}");
            int unused = 0;
            // The step runs as a single press; the counter passed by ref is not read afterwards.
            ExecuteAction(action, PressMode.Single, null, null, ref unused, null, null, panelId);
            RefocusSimIfNeeded(panelId);
        }

        private void OnSliderValue(Guid panelId, string widgetId, double value)
        {
            if (!_panels.TryGetValue(panelId, out var panel)) return;
            var page = GetCurrentPage(panel);
            if (page == null) return;
            var widget = page.Widgets.FirstOrDefault(w => w.Id.ToString() == widgetId);
            if (widget == null || widget.Type != WidgetType.Slider) return;
            var axisEvent = ResolveSliderAxisEvent(panelId, widget);
            if (string.IsNullOrEmpty(axisEvent)) return;
            // The value is clamped to 0..1 before sending, so 1.3 becomes 1 and -0.2 becomes 0.
            if (value < 0) value = 0;
            if (value > 1) value = 1;
            ActionExecutor.SendAxisValue(axisEvent, value);
        }

        private ButtonBindingStore.ActionSpec ResolveSliderStepAction(Guid panelId, TouchPanelWidget widget, int dir)
        {
            if (widget.SliderUseArmedTarget)
            {
                // A dir of 0 counts as clockwise/increment, as does any positive dir.
                var armed = ResolveArmedZoneAction(panelId, dir >= 0 ? "cw" : "ccw");
                if (armed != null) return armed;
            }
            // Falls back to the slider's own actions when no armed zone command exists.
            return dir >= 0 ? widget.SliderIncAction : widget.SliderDecAction;
        }

        private ButtonBindingStore.ActionSpec ResolveArmedZoneAction(Guid panelId, string direction)
        {
            string zoneWidgetId;
            lock (_zoneLock)
            {
                // Only the armed id is read under the lock; the widget lookup after it runs
                // unlocked against the current page.
                if (!_armedZoneByPanel.TryGetValue(panelId, out zoneWidgetId) || string.IsNullOrEmpty(zoneWidgetId))
                    return null;
            }
            if (!_panels.TryGetValue(panelId, out var panel)) return null;
            var page = GetCurrentPage(panel);
            var widget = page?.Widgets.FirstOrDefault(w => w.Id.ToString() == zoneWidgetId);
            if (widget?.ZoneActions == null) return null;
            var actions = widget.ZoneActions.Where(a => a.Command != null).ToList();
            if (actions.Count == 0) return null;
            // Direction strings are matched case-insensitively; only actions with a Command take
            // part.
            var matching = actions.FirstOrDefault(a => string.Equals(a.Direction, direction, StringComparison.OrdinalIgnoreCase));
            if (matching != null) return matching.Command;
            // Without a direction match, "cw" takes the first command-bearing action and any other
            // direction takes the second if one exists; for two actions without directions, cw
            // gives actions[0] and ccw gives actions[1].
            if (string.Equals(direction, "cw", StringComparison.OrdinalIgnoreCase)) return actions[0].Command;
            return actions.Count > 1 ? actions[1].Command : null;
        }

        private TouchPanelWidget ResolveArmedGroupButton(Guid panelId, TouchPanelWidget slider)
        {
            // Both the armed-target option and a non-blank follow group are required before the
            // panel's armed button is consulted.
            if (!slider.SliderUseArmedTarget || string.IsNullOrWhiteSpace(slider.SliderFollowGroup))
                return null;
            if (!_panels.TryGetValue(panelId, out var panel))
                return null;
            // ArmedByGroup maps a group name to the armed widget's id; an empty id counts as
            // nothing armed.
            if (!panel.ArmedByGroup.TryGetValue(slider.SliderFollowGroup, out var armedId) || string.IsNullOrEmpty(armedId))
                return null;
            var page = GetCurrentPage(panel);
            if (page == null)
                return null;
            return page.Widgets.FirstOrDefault(w => w.Id.ToString() == armedId);
        }

        private string ResolveSliderAxisEvent(Guid panelId, TouchPanelWidget widget)
        {
            var armed = ResolveArmedGroupButton(panelId, widget);
            // The armed button's axis event overrides the slider's own only when it is non-blank.
            if (armed != null && !string.IsNullOrWhiteSpace(armed.ArmedAxisEvent))
                return armed.ArmedAxisEvent;
            return widget.SliderAxisEvent;
        }

        public bool StepArmedZone(int dir)
        {
            Guid panelId;
            lock (_zoneLock)
            {
                // Steps go to the panel that most recently engaged a zone, not to a specific
                // client.
                if (_lastArmedPanel == Guid.Empty) return false;
                panelId = _lastArmedPanel;
            }
            // A dir of 0 performs no action but still reports true.
            if (dir != 0)
            {
                var action = ResolveArmedZoneAction(panelId, dir > 0 ? "cw" : "ccw");
                if (action != null)
                {
                    int unused = 0;
                    ExecuteAction(action, PressMode.Single, null, null, ref unused, null, null, panelId);
                }
            }
            // True means a panel had an armed zone, not that an action was found or ran.
            return true;
        }

        private int ZoneAccelSteps(TouchPanelWidget widget, ZoneAction act, int steps)
        {
            // Step counts below 1 are raised to 1, so the result is always at least 1.
            if (steps < 1) steps = 1;
            // History is recorded only when acceleration is enabled for the widget.
            if (!widget.ZoneAcceleration) return steps;
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            long oldest;
            lock (_zoneAccelLock)
            {
                // Each zone action id has its own ring buffer of timestamps and its own write
                // index.
                if (!_zoneAccelHistory.TryGetValue(act.Id, out var arr))
                {
                    arr = new long[ZONE_ACCEL_HISTORY];
                    _zoneAccelHistory[act.Id] = arr;
                }
                if (!_zoneAccelIdx.TryGetValue(act.Id, out var idx))
                    idx = 0;
                // The newest timestamp overwrites the slot after the previous write, and the index
                // then moves on to the slot that will be overwritten next.
                arr[idx] = now;
                idx = (idx + 1) % ZONE_ACCEL_HISTORY;
                _zoneAccelIdx[act.Id] = idx;
                // arr[idx] is now the oldest of the last 4 calls.
                oldest = arr[idx];
            }
            // A zero oldest slot means the buffer has not yet filled, so early presses are never
            // accelerated.
            if (oldest == 0) return steps;
            double elapsedMs = (now - oldest) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            // The span across the stored timestamps is divided by 3 to give the average gap; a 120
            // ms span gives 40 ms per press.
            double avgMs = elapsedMs / 3.0;
            if (avgMs >= ZONE_ACCEL_THRESHOLD_MS) return steps;  // Key-repeat interval ≥60ms — run as configured.
            // The multiplier is clamped to 2..10, so 15 becomes 10 and 1 becomes 2, and the result
            // never drops below the requested steps.
            return Math.Max(steps, Math.Clamp(widget.ZoneAccelMultiplier, 2, 10));
        }

        private void OnFocusTaken(Guid panelId, string clientId)
        {
            foreach (var kv in _panels)
            {
                var panel = kv.Value;
                var server = panel.Server;
                if (server != null)
                {
                    // Only the panel where focus was taken passes the taking client's id as the
                    // exception; every other panel passes null.
                    var except = kv.Key == panelId ? clientId : null;
                    // Sends are fire-and-forget on the thread pool, so this handler returns at
                    // once and a failed send is only logged.
                    _ = Task.Run(async () =>
                    {
                        try { await server.SendReleaseFocusAsync(except); }
                        catch (Exception ex)
                        {
                            if (_log != null) _log.LogVerbose(MODULE_ID, "TPR-FOCUS", $"Release focus send failed: {ex.Message}");
                        }
                    });
                }
            }
        }

        private void OnZoneEngage(Guid panelId, string widgetId, bool engaged)
        {
            lock (_zoneLock)
            {
                // A panel's set is created on first engage and kept even once it empties.
                if (!_engagedZones.TryGetValue(panelId, out var set))
                {
                    set = new HashSet<string>();
                    _engagedZones[panelId] = set;
                }
                if (engaged)
                    set.Add(widgetId);
                else
                    set.Remove(widgetId);
                // The newest engage becomes the armed zone; releasing a zone that is not armed
                // leaves the armed zone unchanged.
                if (engaged)
                    _armedZoneByPanel[panelId] = widgetId;
                else if (_armedZoneByPanel.TryGetValue(panelId, out var armedId) && armedId == widgetId)
                {
                    // When the armed zone is released, the last element the set enumerates becomes
                    // armed, or the panel's entry is removed if no zones remain engaged.
                    if (set.Count > 0)
                        _armedZoneByPanel[panelId] = set.Last();
                    else
                        _armedZoneByPanel.Remove(panelId);
                }
                // Engaging always makes this panel the last armed; releasing moves it to another
                // panel with an armed zone, or to Guid.Empty when none is left.
                if (engaged)
                    _lastArmedPanel = panelId;
                else if (_lastArmedPanel == panelId && !_armedZoneByPanel.ContainsKey(panelId))
                    _lastArmedPanel = _armedZoneByPanel.Count > 0 ? _armedZoneByPanel.Keys.Last() : Guid.Empty;
                if (_log != null) _log.LogVerbose(MODULE_ID, "TPR-ZONE", $"Zone {(engaged ? "engaged" : "released")}: panel={panelId} widget={widgetId} (active: {set.Count})");
                // Claims are rebuilt while still holding `_zoneLock`, so they match the engaged
                // sets just updated.
                RebuildZoneClaims();
            }
            // Refocus runs after the lock is released.
            RefocusSimIfNeeded(panelId);
        }

        private void RebuildZoneClaims()
        {
            // The whole claim list is rebuilt from every engaged zone each time and handed over as
            // one set.
            var claims = new List<(string deviceId, string token)>();
            foreach (var kv in _engagedZones)
            {
                if (!_panels.TryGetValue(kv.Key, out var panel)) continue;
                var page = GetCurrentPage(panel);
                if (page == null) continue;
                foreach (var wid in kv.Value)
                {
                    var widget = page.Widgets.FirstOrDefault(w => w.Id.ToString() == wid);
                    if (widget?.ZoneActions == null) continue;
                    foreach (var za in widget.ZoneActions)
                    {
                        if (string.IsNullOrEmpty(za.DeviceId)) continue;
                        // An explicit InputToken wins; otherwise a non-negative ButtonIndex
                        // becomes the token, so index 3 gives "3" and -1 gives no claim.
                        var token = !string.IsNullOrEmpty(za.InputToken) ? za.InputToken
                            : za.ButtonIndex >= 0 ? za.ButtonIndex.ToString() : null;
                        if (token != null) claims.Add((za.DeviceId, token));
                    }
                }
            }
            // Claims come from every zone action with a device and token, whether or not it has a
            // Command.
            GlobalInputRuntime.SetZoneClaims(claims);
        }

        private void OnPhysicalButton(Guid deviceId, int buttonIndex, bool isDown)
        {
            // Engaged pairs are copied under the lock, so actions run without holding `_zoneLock`.
            List<(Guid panelId, string widgetId)> engaged = new();
            lock (_zoneLock)
            {
                // With no engaged zones, physical buttons are ignored here entirely.
                if (_engagedZones.Count == 0) return;
                foreach (var kv in _engagedZones)
                    foreach (var wid in kv.Value)
                        engaged.Add((kv.Key, wid));
            }
            if (engaged.Count == 0) return;
            string devStr = deviceId.ToString();
            foreach (var (panelId, widgetId) in engaged)
            {
                if (!_panels.TryGetValue(panelId, out var panel)) continue;
                var page = GetCurrentPage(panel);
                var widget = page?.Widgets.FirstOrDefault(w => w.Id.ToString() == widgetId);
                if (widget?.ZoneActions == null) continue;
                string armedId;
                // The armed id is reread per pair under a brief lock, because engagement can
                // change while earlier actions run.
                lock (_zoneLock) _armedZoneByPanel.TryGetValue(panelId, out armedId);
                if (!string.IsNullOrEmpty(armedId) && armedId != widgetId)
                {
                    var armedWidget = page?.Widgets.FirstOrDefault(w => w.Id.ToString() == armedId);
                    // When another zone on the same panel is armed, the helper decides whether
                    // this source is skipped for this zone; deviceId and buttonIndex are passed by
                    // ref.
                    if (IgnoreZoneSourceWhileArmedElsewhere(armedWidget, ref deviceId, ref buttonIndex)) continue;
                }
                bool matched = false;
                foreach (var za in widget.ZoneActions)
                {
                    if (za.Command == null) continue;
                    // An action fires only on the edge it names: OnPress true matches a press,
                    // false matches a release; the device id is compared case-insensitively, and
                    // every matching action fires.
                    if (za.ButtonIndex == buttonIndex && string.Equals(za.DeviceId, devStr, StringComparison.OrdinalIgnoreCase)
                        && (isDown == za.OnPress))
                    {
                        matched = true;
                        if (_log != null) _log.LogVerbose(MODULE_ID, "TPR-ZONE-ACT", $"Zone action fired: widget {widgetId} button {buttonIndex} {(isDown ? "press" : "release")} -> {za.Command.Kind} {za.Command.SimEvent ?? za.Command.KeyboardChord ?? "(none)"}");
                        // One physical event asks for one step, which acceleration may raise.
                        int steps = ZoneAccelSteps(widget, za, 1);
                        // The burst scope covers all repeats of this one matched action and ends
                        // after its loop.
                        using var burst = ApBugBurst.Repeat(steps);
                        for (int rep = 0; rep < steps; rep++)
                        {
                            // Each repeat's failure is logged and the remaining repeats still run.
                            try { ActionExecutor.Execute(za.Command); }
                            catch (Exception ex)
                            {
                                if (_log != null) _log.LogVerbose(MODULE_ID, "TPR-ZONE-ACT", $"Zone action error: {ex.Message}");
                            }
                        }
                    }
                }
                // When nothing matched, the log lists every action's device, button and press edge
                // so the mismatch can be seen.
                if (!matched && _log != null)
                {
                    _log.LogVerbose(MODULE_ID, "TPR-ZONE-MISS",
                        $"Zone {widgetId} is engaged but no action matched device {devStr} button {buttonIndex} on {(isDown ? "press" : "release")}. " +
                        $"Actions present: {string.Join(", ", widget.ZoneActions.Select(a => $"[dev {a.DeviceId} btn {a.ButtonIndex} onPress {a.OnPress}]"))}");
                }
            }
        }
    }
}
