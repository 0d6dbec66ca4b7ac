/*
 * Runs the per-device polling pipeline and turns each raw axis reading into bound outputs. Poll
 * takes a snapshot from the reader. The first snapshot primes the session, and a 600 ms grace
 * window then delays the one-time switch sync. On every later poll it refreshes the ignored-button
 * set, resolves the active button and axis layer scopes, and then runs axes, the release and
 * delayed-press queues, and buttons, in that order. ProcessAxes normalizes each axis to 0–100
 * percent, finds its binding in the active scope or an inherited one, and hands each segment to
 * ProcessAxisSegment. ProcessAxisSegment routes the segment to mouse, reverse-thrust, reverser,
 * streaming, directional or threshold handling. CollectAxisToggles and ProcessAxes both read the
 * scope ids that Poll sets.
 */
using System;
using System.Collections.Generic;
using HangarControl.Diagnostics.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Hardware;
using HangarControl.Services.TacPad;

namespace HangarControl.Services;

public sealed partial class GlobalInputRuntime
{
    #region Session

    // Per-device polling session: owns one DirectInputReader and the live state for its buttons, axes and POVs.
    private sealed partial class Session : IDisposable
    {
        /// <summary>
        /// Decides whether two action specs describe the same action. Kinds must match first.
        /// Keyboard actions compare trimmed chords and toggle-flag actions compare flag names, both
        /// case-insensitively. Every other kind, Mouse included, is compared only on SimEvent,
        /// SimData, HcVarName, HcVarValue and FlagName.
        /// </summary>
        private static bool SameAction(HangarControl.Services.ControlBindings.ButtonBindingStore.ActionSpec a, HangarControl.Services.ControlBindings.ButtonBindingStore.ActionSpec r)
        {
            if (a.Kind != r.Kind) return false;
            if (a.Kind == HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.Keyboard)
            {
                // Trimming goes through ?. so two null chords match, and " Ctrl+A " matches
                // "ctrl+a". A null chord does not match a whitespace chord, because the trimmed ""
                // is not equal to null.
                return string.Equals(a.KeyboardChord?.Trim(), r.KeyboardChord?.Trim(), StringComparison.OrdinalIgnoreCase);
            }
            if (a.Kind == HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.ToggleFlag)
            {
                return string.Equals(a.FlagName, r.FlagName, StringComparison.OrdinalIgnoreCase);
            }
            // SimData and HcVarValue are compared with Nullable.Equals, so two nulls count as
            // equal and a null never equals a value.
            return string.Equals(a.SimEvent?.Trim(), r.SimEvent?.Trim(), StringComparison.OrdinalIgnoreCase) 
                && Nullable.Equals(a.SimData, r.SimData) 
                && string.Equals(a.HcVarName, r.HcVarName, StringComparison.OrdinalIgnoreCase)
                && Nullable.Equals(a.HcVarValue, r.HcVarValue)
                && string.Equals(a.FlagName, r.FlagName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Appends one toggle entry per axis that has a keyboard or button toggle, searching the
        /// active axis scope before the inherited scopes. The caller's list is not cleared, so
        /// entries add to whatever it already holds.
        /// </summary>
        internal void CollectAxisToggles(List<GlobalInputRuntime.AxisToggleBinding> into)
        {
            var checkId = _activeAxisScopedId;
            // The active scope comes first so that its bindings take precedence over inherited
            // ones for the same source index.
            var scopeIds = new List<Guid>(1 + _inheritanceAxisScopedIds.Length) { checkId };
            scopeIds.AddRange(_inheritanceAxisScopedIds);

            var seen = new System.Collections.Generic.HashSet<int>();
            foreach (var scopedId in scopeIds)
            {
                foreach (var binding in _axisStore.LoadAll(scopedId))
                {
                    // The index is marked as seen before the Cleared check. A cleared binding in
                    // the active layer therefore still hides any inherited binding for that axis
                    // instead of letting it through.
                    if (!seen.Add(binding.SourceIndex)) continue;
                    if (binding.Cleared) continue;

                    // A toggle needs either a non-blank chord, or both a button device id and a
                    // button index.
                    bool hasKeyboard = !string.IsNullOrWhiteSpace(binding.ToggleKeyboardChord);
                    bool hasButton = binding.ToggleDeviceId.HasValue && binding.ToggleButtonIndex.HasValue;

                    if (hasKeyboard || hasButton)
                    {
                        // AxisDeviceId is always the active scoped id, even when the binding was
                        // found in an inherited scope.
                        into.Add(new GlobalInputRuntime.AxisToggleBinding
                        {
                            AxisDeviceId = checkId,
                            AxisIndex = binding.SourceIndex,
                            KeyboardChord = binding.ToggleKeyboardChord,
                            ButtonDeviceId = binding.ToggleDeviceId,
                            ButtonIndex = binding.ToggleButtonIndex
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Converts the stored percent to a 0–1 fraction. For example, 75.0 becomes 0.75. An index
        /// outside the array returns 0, and a slot holding NaN yields NaN.
        /// </summary>
        public double GetAxisValueInternal(int axisIndex)
        {
            if (axisIndex >= 0 && axisIndex < _lastAxisPct.Length)
                return _lastAxisPct[axisIndex] / 100.0;
            return 0.0;
        }

        public void Poll(Guid activeProfileId)
        {
            try
            {
                var snap = _reader.Poll();
                // A null snapshot ends the poll before priming, timing or any processing.
                if (snap == null) return;

                // The first real snapshot only primes the session. Nothing is processed on that
                // poll.
                if (!_primed)
                {
                    Prime();
                    return;
                }

                // The grace clock starts on the first poll after priming, not inside Prime itself.
                if (!_graceAnchored)
                {
                    _graceAnchored = true;
                    _primeCompletedTicks = System.Diagnostics.Stopwatch.GetTimestamp();
                }

                long now = System.Diagnostics.Stopwatch.GetTimestamp();

                // Elapsed ticks are converted to milliseconds. With a Frequency of 10,000,000,
                // 6,000,000 elapsed ticks gives 600 ms, so the sync runs. The flag is cleared
                // before the call, so a sync that throws is not retried.
                if (_switchSyncPending
                    && (now - _primeCompletedTicks) * 1000.0 / System.Diagnostics.Stopwatch.Frequency >= 600.0)
                {
                    _switchSyncPending = false;
                    try { SyncSwitches(activeProfileId, now); }
                    catch (Exception ex) { HcLog.Trace(MODULE_ID, $"[SYNC] Switch sync failed: {ex.Message}"); }
                }

                // Retry-queue failures are logged and do not stop the rest of the poll.
                try { ProcessRetryQueue(now); } catch (Exception ex) { HcLog.Trace(MODULE_ID, $"[Session] Retry queue processing failed: {ex.Message}"); }

                // The ignored-button set is reloaded at most every 2000 ms. After a failed read
                // the old set stays in use and the next attempt waits 5000 ms.
                if (now >= _nextIgnoredRefreshTicks)
                {
                    try
                    {
                        _ignoredButtons = _ignoredStore.GetIgnoredButtons(_deviceId, activeProfileId);
                        _nextIgnoredRefreshTicks = now + MsToTicks(2000);
                    }
                    catch (Exception ex)
                    {
                        // On DB error, keep the last known state but backoff
                        HcLog.Trace(MODULE_ID, $"[Session] Ignored buttons refresh failed: {ex.Message}");
                        _nextIgnoredRefreshTicks = now + MsToTicks(5000);
                    }
                }

                // Both scopes are resolved on every poll, so a layer switch takes effect on the
                // next poll.
                _activeButtonScopedId = DeviceLayerGate.ResolveButtonScopedId(_layerDeviceKey, _baseScopedId);
                _activeAxisScopedId = DeviceLayerGate.ResolveAxisScopedId(_layerDeviceKey, _baseScopedId);

                var activeLayer = DeviceLayerGate.GetActiveLayer(_layerDeviceKey);
                // Fall-through only counts for a non-default layer. It stays false when there is
                // no active layer or the layer is the default.
                bool currentFallThrough = activeLayer != null && !activeLayer.IsDefault && activeLayer.FallThroughToDefault;
                // Inheritance is rebuilt before any recompile below, so the compile and the axis
                // lookups see the new inherited scope list.
                if ((_activeButtonScopedId != _lastResolvedButtonScopedId
                    || _activeAxisScopedId != _lastResolvedAxisScopedId
                    || currentFallThrough != _lastFallThrough))
                    RebuildLayerAwareInheritance();

                // This handles a fall-through flip that leaves the button scope unchanged. When
                // the scope also changed, the next block recompiles, so bindings are not compiled
                // twice in one poll.
                if (currentFallThrough != _lastFallThrough && _activeButtonScopedId == _lastResolvedButtonScopedId)
                {
                    EndAllHolds(resetButtons: false);
                    CompileAllBindings(activeProfileId);
                }

                // Re-resolve and re-compile when the device's active layer actually changes (user switched layers).
                if (_activeButtonScopedId != _lastResolvedButtonScopedId)
                {
                    HcLog.Trace(MODULE_ID, $"[Session] Layer changed for buttons: {_lastResolvedButtonScopedId:D} -> {_activeButtonScopedId:D}");
                    // The last-resolved id is updated before compiling, so a compile failure does
                    // not retrigger this block on every poll.
                    _lastResolvedButtonScopedId = _activeButtonScopedId;
                    EndAllHolds(resetButtons: false);
                    CompileAllBindings(activeProfileId);
                }

                if (_activeAxisScopedId != _lastResolvedAxisScopedId)
                {
                    HcLog.Trace(MODULE_ID, $"[Session] Layer changed for axes: {_lastResolvedAxisScopedId:D} -> {_activeAxisScopedId:D}");
                    _lastResolvedAxisScopedId = _activeAxisScopedId;
                    // An axis layer change only rebuilds the toggle registry. ProcessAxes looks
                    // axis bindings up on every poll from the current scope.
                    GlobalInputRuntime.RebuildAxisToggleRegistry();
                }

                // Precedence gate: a device overridden by another device's layer doesn't run its own buttons/axes.
                bool buttonsAllowed = DeviceLayerGate.ShouldProcessButtons(_layerDeviceKey);
                bool axesAllowed = DeviceLayerGate.ShouldProcessAxes(_layerDeviceKey);

                // A refresh failure clears _tpActive, so ProcessAxes stops skipping TacPad-owned
                // axes instead of acting on stale rules.
                try { TacPadRefresh(now); }
                catch (Exception ex) { _tpActive = false; HcLog.Trace(MODULE_ID, $"[Session] TacPad shared controls refresh failed: {ex.Message}"); }

                // Axes first, then the queues, then buttons.
                try { if (axesAllowed) ProcessAxes(snap, activeProfileId, now); }
                catch (Exception ex) { HcLog.Trace(MODULE_ID, $"[Session] Axis processing failed: {ex.Message}"); }

                // Drained even when ProcessAxes returned early; own try/catch so a failure never aborts the button pipeline below.
                try { DrainAxisReleaseQueue(now); }
                catch (Exception ex) { HcLog.Trace(MODULE_ID, $"[Session] Axis release queue drain failed: {ex.Message}"); }

                // Delayed button-presses are drained even while this device's buttons are blocked.
                try { DrainDelayedPressQueue(now); }
                catch (Exception ex) { HcLog.Trace(MODULE_ID, $"[Session] Delayed press queue drain failed: {ex.Message}"); }

                try
                {
                    if (buttonsAllowed)
                    {
                        // Each POV takes 8 slots, and at most 4 POVs are counted. For example, 32
                        // buttons and 2 POVs give 32 + 16 = 48 slots.
                        int svcBtns = snap.Buttons?.Length ?? 0;
                        int svcPovs = Math.Max(0, Math.Min(4, snap.Povs?.Length ?? 0));
                        int svcTotal = svcBtns + svcPovs * 8;
                        // The state arrays are rebuilt only when the slot count changes, such as
                        // when the reported button count changes.
                        if (_prev.Length != svcTotal) InitializeArrays(svcTotal);
                        if (_burstsScratch.Length != svcBtns) _burstsScratch = new int[svcBtns];
                        ProcessButtons(snap, activeProfileId, now);
                        _buttonsBlockedByLayer = false;
                    }
                    else
                    {
                        // Holds are ended, with a button reset, only on the first blocked poll.
                        // Later blocked polls skip this.
                        if (!_buttonsBlockedByLayer)
                        {
                            _buttonsBlockedByLayer = true;
                            EndAllHolds(resetButtons: true);
                        }
                        // Every blocked poll releases any keyboard chord still recorded as held. A
                        // failed release is ignored, and the slot is cleared anyway.
                        for (int i = 0; i < _heldKeyboardChord.Length; i++)
                        {
                            if (_heldKeyboardChord[i] == null) continue;
                            try { HangarControl.Services.Input.KeyboardSender.ReleaseChord(_heldKeyboardChord[i]); } catch { }
                            _heldKeyboardChord[i] = null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Button errors are logged and the poll continues. The outer catch is reserved
                    // for failures outside these inner blocks.
                    HcLog.Trace(MODULE_ID, $"[Session] Button processing failed: {ex.Message}");
                    var log = _owner._logger;
                    if (log != null) log.LogError(MODULE_ID, "GIR-E500", $"Button processing error for device {_deviceId}", ex);
                }
            }
            catch (Exception ex)
            {
                // Catches anything the inner blocks let through, such as a reader failure, so one
                // device's error never stops polling as a whole.
                HcLog.Trace(MODULE_ID, $"[Session] Poll failed completely for device {_deviceId}: {ex.Message}");
                var log = _owner._logger;
                if (log != null) log.LogError(MODULE_ID, "GIR-E501", $"Critical poll failure for device {_deviceId}", ex);
            }
        }

        private void ProcessAxes(DeviceSnapshot snap, Guid activeProfileId, long nowTicks)
        {
            var axes = snap.Axes;
            // With no axes, _lastAxisPct and the axis events stay as they were.
            if (axes == null || axes.Length == 0) return;

            long axisShortBurstTicks = _shortBurstTicksConst;
            // The per-axis arrays are sized before any indexing by axis number below.
            EnsureAxisArrays(axes.Length);

            var checkId = _activeAxisScopedId;

            for (int i = 0; i < axes.Length; i++)
            {
                int rawValue = axes[i];
                double pct;

                // Calibration applies only when its min and max differ. For example, min 1000, max
                // 3000 and raw 2500 give 75%, or 25% when inverted. Raw values outside the range
                // are clamped to 0 or 100.
                if (_calibrationCache.TryGetValue(i, out var cal) && cal.Max != cal.Min)
                {
                    pct = (rawValue - cal.Min) * 100.0 / (cal.Max - cal.Min);
                    pct = Math.Clamp(pct, 0.0, 100.0);
                    if (cal.Invert) pct = 100.0 - pct;

                    if (_logAxisEvents)
                    {
                        var log = App.Logger;
                        if (log != null) log.LogVerbose(MODULE_ID, "GIR-AXIS-CAL", $"Axis[{i}] CALIBRATED: raw={rawValue} min={cal.Min} max={cal.Max} invert={cal.Invert} -> pct={pct:F2}%");
                    }
                }
                else
                {
                    // Without calibration, the driver's effective range is used when its max
                    // exceeds its min. Otherwise a negative raw value selects the signed 16-bit
                    // range and a non-negative one the 0–65535 range, decided sample by sample.
                    int configMin = 0;
                    int configMax = 0xFFFF;
                    var effectiveRanges = _reader.EffectiveAxisRanges;
                    if (effectiveRanges != null && effectiveRanges.TryGetValue(i, out var configRange) && configRange.Item2 > configRange.Item1)
                    {
                        configMin = configRange.Item1;
                        configMax = configRange.Item2;
                    }
                    else if (rawValue < 0)
                    {
                        configMin = -32768;
                        configMax = 32767;
                    }

                    rawValue = Math.Clamp(rawValue, configMin, configMax);
                    // Example on the signed range: raw -16384 gives (−16384 + 32768) × 100 / 65535
                    // ≈ 25.0%.
                    pct = (rawValue - configMin) * (100.0 / (configMax - configMin));

                    if (_logAxisEvents)
                    {
                        var log = App.Logger;
                        if (log != null) log.LogVerbose(MODULE_ID, "GIR-AXIS-NOCAL", $"Axis[{i}] NO CALIBRATION: raw={rawValue} -> pct={pct:F2}%");
                    }
                }

                // Negative-range detection: a negative raw value, or a driver-reported negative logical minimum, marks the axis as bipolar.
                if (axes[i] < 0)
                {
                    _sawNegative[i] = true;
                }
                else if (!_decidedCenter[i] && !_sawNegative[i]
                         && _reader.NativeAxisRanges.TryGetValue(i, out var nativeRange) && nativeRange.Item1 < 0)
                {
                    _sawNegative[i] = true;
                }

                double centerSample = pct / 100.0;
                // Counts frames whose value lies strictly between 45% and 55%. Once ConfirmFrames
                // such frames accumulate, or a negative value has been seen, the axis is decided
                // as centered, and nothing here clears that decision.
                if (centerSample > 0.45 && centerSample < 0.55)
                    _centerEvidence[i]++;

                if (_sawNegative[i] || _centerEvidence[i] >= ConfirmFrames)
                    _decidedCenter[i] = true;

                // Disabled and TacPad-owned axes skip the rest after center detection. Their
                // _lastAxisPct keeps its old value and no AxisMoved event is raised.
                if (IsAxisDisabled(checkId, i)) continue;

                if (_tpActive && _tpRules != null && _tpRules.Axes.Contains(i)) continue;

                // The binding comes from the active scope first, then from the first inherited
                // scope that has one for this index.
                var ab = _axisStore.Load(checkId, i);
                if (ab == null && _inheritanceAxisScopedIds.Length > 0)
                {
                    // Default-layer fall-through: the layer has no axis binding for this index, so use an inherited one.
                    for (int k = 0; k < _inheritanceAxisScopedIds.Length; k++)
                    {
                        ab = _axisStore.Load(_inheritanceAxisScopedIds[k], i);
                        if (ab != null) break;
                    }
                }
                // Segments and RpnExpression are read by reflection, so a binding without these
                // properties counts as having no segments.
                var segments = ab?.GetType().GetProperty("Segments")?.GetValue(ab) as System.Collections.ICollection;

                if (segments != null && segments.Count > 0)
                {
                    foreach (var seg in segments)
                    {
                        ProcessAxisSegment(seg, ab, i, pct, nowTicks, axisShortBurstTicks);
                    }
                }

                if (segments == null || segments.Count == 0)
                {
                    if (ab != null)
                    {
                        // RPN axis: guarded on the last sent value so an unmoving axis doesn't repeat identical pushes.
                        string rpn = ab.GetType().GetProperty("RpnExpression")?.GetValue(ab) as string;
                        // An RPN axis is used only when the binding has no segments.
                        if (!string.IsNullOrWhiteSpace(rpn))
                        {
                            double normalized = pct / 100.0;
                            // The 0–1 value is scaled to 0–16383. At 50%, 8191.5 rounds
                            // half-to-even to 8192.
                            int intVal = (int)Math.Round(normalized * 16383.0);
                            var rpnKey = (i, rpn);
                            // The first value for an axis and expression pair is only recorded,
                            // not sent. Like an unchanged value, it continues the loop, which also
                            // skips the pct update and the AxisMoved event.
                            if (!_lastAxisIntSent.TryGetValue(rpnKey, out int prevInt))
                            {
                                _lastAxisIntSent[rpnKey] = intVal;
                                continue;
                            }
                            if (prevInt == intVal) continue;
                            _lastAxisIntSent[rpnKey] = intVal;
                            ActionExecutor.SendRpnAxisValue(rpn, normalized);
                        }
                    }
                }

                _lastAxisPct[i] = pct;
                // The stored percent is the normalized value before any binding invert. Exceptions
                // from AxisMoved subscribers are swallowed so they cannot stop the loop.
                try { GlobalInputRuntime.AxisMoved?.Invoke(_deviceId, i, pct / 100.0); } catch { }
            }
        }

        private void ProcessAxisSegment(object seg, object ab, int axisIndex, double pct, long nowTicks, long axisShortBurstTicks)
        {
            if (seg == null) return;
            var segType = seg.GetType();
            var action = segType.GetProperty("Action")?.GetValue(seg) as HangarControl.Services.ControlBindings.ButtonBindingStore.ActionSpec;
            // A segment is skipped when it has no action, a keyboard action has no chord, a
            // reverse-thrust action has no profile JSON, or a vJoy axis has device 0. Any kind
            // other than Keyboard, Mouse, ReverseThrust or VJoyAxis is also skipped without a
            // SimEvent.
            if (action == null 
                || (action.Kind == HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.Keyboard && string.IsNullOrWhiteSpace(action.KeyboardChord))
                || (action.Kind == HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.ReverseThrust && string.IsNullOrWhiteSpace(action.ReverseThrustProfileJson))
                || (action.Kind == HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.VJoyAxis && action.VJoyDeviceId == 0)
                || (action.Kind != HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.Keyboard && action.Kind != HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.Mouse && action.Kind != HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.ReverseThrust && action.Kind != HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.VJoyAxis && string.IsNullOrWhiteSpace(action.SimEvent)))
            {
                return;
            }

            // Mouse output: this path only forwards the current pct each poll.
            if (action.Kind == HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.Mouse)
            {
                // Only move actions are fed. The key combines the device id and axis index, and
                // invert comes from the typed binding.
                if (!HangarControl.Services.ControlBindings.MouseOutputService.IsMove(action.MouseAction)) return;
                bool mouseInvert = ab is HangarControl.Services.ControlBindings.AxisBindingStore.AxisBinding axisBinding && axisBinding.Invert;
                HangarControl.Services.ControlBindings.MouseOutputService.FeedAxis($"{_deviceId:N}#{axisIndex}", action.MouseAction, pct, mouseInvert, action.MouseDeadZonePct, action.MouseSpeed);
                return;
            }

            // Reverse-thrust axis is region-driven: it engages when the axis enters the configured region and
            // disengages when it leaves, tracked per axis in _reverseEngagedAxes.
            if (action.Kind == HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.ReverseThrust)
            {
                // A profile that fails to parse leaves the engaged state untouched.
                var profile = HangarControl.Services.ControlBindings.ReverseThrustProfile.FromJson(action.ReverseThrustProfileJson);
                if (profile == null) return;

                bool inRegion = true;
                // The segment's own UseRange takes priority over AxisRange. With neither set, the
                // whole axis counts as the region, so the reverser engages on the first poll.
                bool useRange = Convert.ToBoolean(segType.GetProperty("UseRange")?.GetValue(seg) ?? false);
                if (useRange)
                {
                    double from = Convert.ToDouble(segType.GetProperty("FromPercent")?.GetValue(seg) ?? 0.0);
                    double to = Convert.ToDouble(segType.GetProperty("ToPercent")?.GetValue(seg) ?? 100.0);
                    inRegion = pct >= from && pct <= to;
                }
                else
                {
                    var axisRange = segType.GetProperty("AxisRange")?.GetValue(seg);
                    if (axisRange != null)
                    {
                        var arType = axisRange.GetType();
                        bool useFullRange = Convert.ToBoolean(arType.GetProperty("UseFullRange")?.GetValue(axisRange) ?? true);
                        if (!useFullRange)
                        {
                            double from = Convert.ToDouble(arType.GetProperty("FromPercent")?.GetValue(axisRange) ?? 0.0);
                            double to = Convert.ToDouble(arType.GetProperty("ToPercent")?.GetValue(axisRange) ?? 100.0);
                            inRegion = pct >= from && pct <= to;
                        }
                    }
                }

                // Only transitions act. With a 0–10% region, moving from 12% to 5% engages, and
                // moving back to 12% disengages. Values in between repeat nothing.
                bool wasEngaged = _reverseEngagedAxes.Contains(axisIndex);
                string reverserKey = $"{_deviceId:N}#axis{axisIndex}";

                if (inRegion && !wasEngaged)
                {
                    HcLog.Trace(MODULE_ID, $"[GIR-RT] Axis[{axisIndex}] ENTERING reverse zone at {pct:F1}%");
                    _reverseEngagedAxes.Add(axisIndex);
                    HangarControl.Services.ControlBindings.ReverseThrustRuntime.EngageAsync(profile, reverserKey);
                }
                else if (!inRegion && wasEngaged)
                {
                    HcLog.Trace(MODULE_ID, $"[GIR-RT] Axis[{axisIndex}] LEAVING reverse zone at {pct:F1}%");
                    _reverseEngagedAxes.Remove(axisIndex);
                    HangarControl.Services.ControlBindings.ReverseThrustRuntime.DisengageAsync(profile, reverserKey);
                }
                return;
            }

            var useAxisValue = Convert.ToBoolean(segType.GetProperty("UseAxisValue")?.GetValue(seg) ?? false);

            if (useAxisValue)
            {
                // While the reverser owns the lever it returns true, including when the value is
                // unchanged, and the normal thrust path below is skipped.
                if (TryDriveReverser(ab, action, axisIndex, pct)) return;
            }

            // While reverse thrust is active, any sim event whose name contains THROTTLE is
            // dropped, so normal thrust is not sent alongside it.
            if (ReverseThrustRuntime.IsReverseActive
                && action.SimEvent != null
                && action.SimEvent.IndexOf("THROTTLE", StringComparison.OrdinalIgnoreCase) >= 0)
                return;

            // For these streaming kinds, a partial AxisRange acts as a gate. Outside it, nothing
            // is sent for this segment.
            if (useAxisValue && (action.Kind == HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.SimConnect || action.Kind == HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.XPlaneDataRef || action.Kind == HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.DcsCommand || action.Kind == HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.VJoyAxis))
            {
                var axisRange = segType.GetProperty("AxisRange")?.GetValue(seg);
                if (axisRange != null)
                {
                    var arType = axisRange.GetType();
                    bool useFullRange = Convert.ToBoolean(arType.GetProperty("UseFullRange")?.GetValue(axisRange) ?? true);
                    if (!useFullRange)
                    {
                        double fromPct = Convert.ToDouble(arType.GetProperty("FromPercent")?.GetValue(axisRange) ?? 0.0);
                        double toPct = Convert.ToDouble(arType.GetProperty("ToPercent")?.GetValue(axisRange) ?? 100.0);
                        if (pct < fromPct || pct > toPct) return;
                    }
                }
                ProcessStreamingAxis(seg, action, ab, axisIndex, pct, nowTicks);
                return;
            }

            var useDirectionalValues = Convert.ToBoolean(segType.GetProperty("UseDirectionalValues")?.GetValue(seg) ?? false);
            // Directional values apply only to SimConnect actions. Other kinds fall through to
            // threshold handling.
            if (useDirectionalValues && action.Kind == HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.SimConnect)
            {
                ProcessDirectionalAxis(seg, segType, action, axisIndex, pct, nowTicks);
                return;
            }

            // Invert flips both the current and the previous percent, so crossings are judged in
            // one orientation. For example, 30 and 40 become 70 and 60, and a NaN previous value
            // stays NaN.
            bool invert = false;
            if (ab != null)
            {
                invert = Convert.ToBoolean(ab.GetType().GetProperty("Invert")?.GetValue(ab) ?? false);
                if (invert) pct = 100.0 - pct;
            }
            double lastPct = _lastAxisPct[axisIndex];
            if (invert && !double.IsNaN(lastPct)) lastPct = 100.0 - lastPct;

            ProcessThresholdOrRangeSegment(seg, segType, action, axisIndex, pct, lastPct, nowTicks, axisShortBurstTicks);
        }

        // Reverser axis: while the bound reverser button is held, the mapped axis value goes to the reverse throttle event
        // instead of the thrust event. Returns true when the reverser owned the lever this poll.
        private bool TryDriveReverser(object ab, HangarControl.Services.ControlBindings.ButtonBindingStore.ActionSpec action, int axisIndex, double pct)
        {
            // Requires a typed axis binding with both a reverser device and a reverser button
            // index, and a SimConnect action.
            if (ab is not HangarControl.Services.ControlBindings.AxisBindingStore.AxisBinding axis
                || axis.ReverserDeviceId == null || axis.ReverserButtonIndex == null)
                return false;
            if (action.Kind != HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.SimConnect) return false;
            // A null result means the thrust event has no reverse counterpart, so the normal path
            // handles it.
            var revEvent = ReverseThrottleEvent(action.SimEvent);
            if (revEvent == null) return false;
            if (!IsButtonHeld(axis.ReverserDeviceId.Value, axis.ReverserButtonIndex.Value)) return false; // reverser not engaged — normal thrust below.

            // t is the lever fraction clamped to 0–1 and flipped when the binding is inverted.
            double t = Math.Clamp(pct / 100.0, 0, 1);
            if (axis.Invert) t = 1 - t;
            // Zero resolves to the 100% default.
            double maxPct = axis.ReverserMaxPercent > 0 ? Math.Min(axis.ReverserMaxPercent, 100.0) : 100.0;
            // The limit is capped at 100%, and any value of zero or below means 100%. For example,
            // pct 80 with a limit of 50 passes 0.8 × 50 / 100 = 0.4 to ReverseData.
            int data = ReverseData(t * maxPct / 100.0);
            var revKey = $"{_deviceId:N}#{axisIndex}#{revEvent}";
            // The entry lives in a shared static dictionary keyed by device, axis and event. The
            // button info is set only when the entry is created, and LastSent prevents duplicate
            // sends.
            var act = GlobalInputRuntime._activeReversers.GetOrAdd(revKey, _ => new GlobalInputRuntime.ActiveReverser { ButtonDeviceId = axis.ReverserDeviceId.Value, ButtonIndex = axis.ReverserButtonIndex.Value, Event = revEvent });
            if (act.LastSent == data) return true; // unchanged — nothing to send.
            act.LastSent = data;
            // KeepActive is called before each reverse value is sent, but only when the value
            // actually changed.
            _owner.KeepActive();
            ActionExecutor.SendThrottleRaw(revEvent, data);
            if (GlobalInputRuntime._logAxisEvents)
            {
                var log = App.Logger;
                if (log != null) log.LogVerbose(MODULE_ID, "GIR-REV", $"Axis[{axisIndex}] reverser: {revEvent} pct={pct:F1} amount={t:F3} data={data}");
            }
            return true;
        }
    }

    #endregion
}
