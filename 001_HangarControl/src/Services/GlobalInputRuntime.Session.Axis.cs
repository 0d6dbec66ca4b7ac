/*
 * Converts a physical axis reading, given in percent, into simulator or vJoy output, and also
 * turns axis movement into one-shot actions. For a streaming axis the reading passes in a fixed
 * order through segment range remapping, segment inversion, dead zones, a neutral-point shift,
 * binding inversion, flats, curvature and saturation, and trim mapping. It is then quantized to
 * 0..16383 so repeated values can be dropped before the call is routed to one sender. Directional,
 * threshold and range segments instead compare the current reading with the previous one, using
 * latches keyed by axis and segment fingerprint to avoid refiring. Keyboard chords pressed this
 * way are released later by DrainAxisReleaseQueue, which shares _axisReleaseQueue with other code
 * under _seqQueueGate and must be called periodically with the current tick count. TacPadRefresh
 * rebuilds its rules when the bridge generation or device path changes, and reports the bound
 * controls at most every 500 ms.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HangarControl.Diagnostics;
using HangarControl.Diagnostics.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Input;
using HangarControl.Services.VJoy;

namespace HangarControl.Services;

public sealed partial class GlobalInputRuntime
{
    private sealed partial class Session
    {
        /// <summary>
        /// Segment (seg) and binding (ab) settings are read by reflection using property names, so
        /// a missing property quietly takes the default shown at each read. The order of stages
        /// matters: the neutral shift works on the uninverted position, and flats are applied after
        /// inversion.
        /// </summary>
        private void ProcessStreamingAxis(
            object seg,
            ButtonBindingStore.ActionSpec action,
            object? ab,
            int axisIndex,
            double pct,
            long nowTicks)
        {
            // An axis aimed at an LVAR/AVAR/BVAR whose decoded name is in _suppressedAxisVars is
            // dropped completely. The prefix test avoids decoding other events, and if decoding
            // fails the value is still processed.
            if (_suppressedAxisVars.Count > 0 &&
                action.SimEvent is not null &&
                (action.SimEvent.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase) ||
                 action.SimEvent.StartsWith("AVAR:", StringComparison.OrdinalIgnoreCase) ||
                 action.SimEvent.StartsWith("BVAR:", StringComparison.OrdinalIgnoreCase)))
            {
                if (SimConnect.LVarActionCodec.TryDecode(action.SimEvent, out var dec) &&
                    _suppressedAxisVars.Contains(dec.Name))
                    return;
            }

            // With no AxisRange there is no range restriction, no segment inversion, no sim
            // reverse and no custom output range.
            var ar = seg.GetType().GetProperty("AxisRange")?.GetValue(seg);
            if (ar is not null)
            {
                var arT = ar.GetType();
                // A missing UseFullRange counts as true, which means no restriction.
                var useFull = Convert.ToBoolean(arT.GetProperty("UseFullRange")?.GetValue(ar) ?? true);
                if (!useFull)
                {
                    var arFrom = Convert.ToDouble(arT.GetProperty("FromPercent")?.GetValue(ar) ?? 0.0);
                    var arTo = Convert.ToDouble(arT.GetProperty("ToPercent")?.GetValue(ar) ?? 100.0);
                    // A reading outside the segment's range returns before anything is sent, so
                    // _lastAxisIntSent keeps the last value that was sent.
                    if (pct < arFrom || pct > arTo)
                    {
                        if (GlobalInputRuntime._logAxisEvents && App.Logger is { } lSkp)
                            lSkp.LogVerbose(GlobalInputRuntime.MODULE_ID, "GIR-AXIS-SKIP",
                                $"Axis[{axisIndex}] SKIP: pct={pct:F2}% outside range [{arFrom:F1}%-{arTo:F1}%]");
                        return;
                    }
                    // This stretches the segment range across 0..100. For a range of 20–80, a
                    // reading of 35 becomes (35-20)/60*100 = 25. If From equals To, pct is left
                    // unchanged.
                    var rngLen = arTo - arFrom;
                    if (rngLen > 0.001)
                    {
                        pct = (pct - arFrom) / rngLen * 100.0;
                        pct = Math.Clamp(pct, 0.0, 100.0);
                        if (GlobalInputRuntime._logAxisEvents && App.Logger is { } lRm)
                            lRm.LogVerbose(GlobalInputRuntime.MODULE_ID, "GIR-AXIS-REMAP",
                                $"Axis[{axisIndex}] REMAPPED: physical [{arFrom:F1}%-{arTo:F1}%] -> logical pct={pct:F2}%");
                    }
                }
            }

            var normalized = pct / 100.0;

            if (GlobalInputRuntime._logAxisEvents && App.Logger is { } lRaw)
                lRaw.LogVerbose(GlobalInputRuntime.MODULE_ID, "GIR-AXIS-RAW",
                    $"Axis[{axisIndex}] RAW: pct={pct:F2}% norm={normalized:F4} event={action.SimEvent}");

            // Segment inversion mirrors the already remapped percent. If reflection throws, the
            // error is traced and processing goes on without inversion.
            var segInvert = false;
            try
            {
                if (ar is not null)
                {
                    var segInvProp = ar.GetType().GetProperty("InvertSegment");
                    if (segInvProp is not null)
                        segInvert = Convert.ToBoolean(segInvProp.GetValue(ar) ?? false);
                }
                if (segInvert)
                {
                    pct = 100.0 - pct;
                    normalized = pct / 100.0;
                }
            }
            catch (Exception ex)
            {
                HcLog.Trace(GlobalInputRuntime.MODULE_ID, $"[GIR-SEG-INV] Axis[{axisIndex}] ERROR: {ex.Message}");
            }

            // These defaults apply when there is no binding: no inversion, no dead zone,
            // saturation 1.0 (full), linear curvature at 50, and neutral at the center.
            var invert = false;
            var dzMinPct = 0.0;
            var dzMaxPct = 0.0;
            var satXPct = 1.0;
            var satYPct = 1.0;
            var curvPct = 50.0;
            var isNeutralZone = false;
            var neutralPrc = 50.0;
            List<(double center, double width)>? flats = null;

            if (ab is not null)
            {
                var abT = ab.GetType();
                invert = Convert.ToBoolean(abT.GetProperty("Invert")?.GetValue(ab) ?? false);
                dzMinPct = Convert.ToDouble(abT.GetProperty("DeadZoneMinPct")?.GetValue(ab) ?? 0.0);
                // When DeadZoneMaxPct is missing it falls back to the minimum, which makes the
                // dead zone symmetric.
                dzMaxPct = Convert.ToDouble(abT.GetProperty("DeadZoneMaxPct")?.GetValue(ab) ?? dzMinPct);
                satXPct = Convert.ToDouble(abT.GetProperty("SaturationXPercent")?.GetValue(ab) ?? 100.0) / 100.0;
                satYPct = Convert.ToDouble(abT.GetProperty("SaturationYPercent")?.GetValue(ab) ?? 100.0) / 100.0;
                curvPct = Convert.ToDouble(abT.GetProperty("CurvaturePercent")?.GetValue(ab) ?? 50.0);
                neutralPrc = Convert.ToDouble(abT.GetProperty("NeutralZonePercent")?.GetValue(ab) ?? 50.0);
                // A zero or negative neutral percent falls back to the center, 50.
                if (neutralPrc <= 0) neutralPrc = 50.0;

                // Flats with zero or negative width are dropped. An empty result becomes null, so
                // ApplyFlats is skipped.
                var flatsObj = abT.GetProperty("Flats")?.GetValue(ab) as System.Collections.IEnumerable;
                if (flatsObj is not null)
                {
                    flats = new List<(double center, double width)>();
                    foreach (var flatItem in flatsObj)
                    {
                        if (flatItem is null) continue;
                        var fT = flatItem.GetType();
                        var c = Convert.ToDouble(fT.GetProperty("CenterPercent")?.GetValue(flatItem) ?? 0.0);
                        var w = Convert.ToDouble(fT.GetProperty("WidthPercent")?.GetValue(flatItem) ?? 0.0);
                        if (w > 0.0) flats.Add((c, w));
                    }
                    if (flats.Count == 0) flats = null;
                }
            }

            // A dead zone is symmetric only when min and max are equal and non-zero.
            var symmetricDz = Math.Abs(dzMinPct - dzMaxPct) < 0.0001 && (dzMinPct > 0.0 || dzMaxPct > 0.0);
            isNeutralZone = LooksCenteredSimEvent(action.SimEvent);

            // The axis is treated as centered if its dead zone is symmetric, if _decidedCenter is
            // set for this axis index, or if the event looks centered. A slider binding cancels
            // this unless the event itself looks centered.
            var isSymmetric = (symmetricDz || _decidedCenter[axisIndex]) || isNeutralZone;
            if (ab is AxisBindingStore.AxisBinding bSlider && bSlider.IsSlider == true)
            {
                if (!isNeutralZone) isSymmetric = false;
            }

            // These targets are used only on the non-symmetric path. For an AxisBinding they come
            // from SliderDeadZones; otherwise they are the minimum dead zone and zero.
            var targetMinPct = dzMinPct;
            var targetMaxPct = 0.0;

            if (ab is AxisBindingStore.AxisBinding aBount)
            {
                var (minZ, maxZ) = AxisBindingStore.SliderDeadZones(aBount);
                targetMinPct = minZ;
                targetMaxPct = maxZ;
            }

            // Any event containing BRAKE always takes the one-ended (slider) path.
            if (action.SimEvent is not null &&
                action.SimEvent.IndexOf("BRAKE", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                isSymmetric = false;
                dzMaxPct = 0.0;
            }

            // A centered dead zone of total width dzMaxEffective sits around 0.5. With 10%, the
            // band is 0.45–0.55: an input of 0.30 gives 0.30/0.45*0.5 ≈ 0.333, 0.70 gives
            // 0.5+(0.15/0.45)*0.5 ≈ 0.667, and 0.52 gives 0.5. A width of 100% or more pins the
            // output at 0.5.
            var dzMaxEffective = Math.Max(dzMinPct, dzMaxPct) / 100.0;
            if (isSymmetric)
            {
                var dzHalfHeight = dzMaxEffective * 0.5;
                if (dzHalfHeight >= 0.5)
                {
                    normalized = 0.5;
                }
                else if (dzHalfHeight > 0.0)
                {
                    var midpoint = 0.5;
                    var lowerBound = midpoint - dzHalfHeight;
                    var upperBound = midpoint + dzHalfHeight;

                    if (normalized < lowerBound)
                    {
                        normalized = lowerBound <= 0.0 ? 0.0 : (normalized / lowerBound) * midpoint;
                    }
                    else if (normalized > upperBound)
                    {
                        var range = Math.Max(0.0001, 1.0 - upperBound);
                        normalized = midpoint + ((normalized - upperBound) / range) * (1.0 - midpoint);
                    }
                    else
                    {
                        normalized = midpoint;
                    }
                }
            }
            else
            {
                normalized = AxisMath.ApplySliderDeadZones(normalized, targetMinPct, targetMaxPct);
            }

            // The neutral shift applies to non-slider bindings, to a missing binding, and to
            // sliders whose event looks centered.
            var applyNeutralLogic = !(ab is AxisBindingStore.AxisBinding aFlag && aFlag.IsSlider == true) || isNeutralZone;

            var neutralNorm = neutralPrc / 100.0;
            // The configured neutral point is moved to 0.5 by piecewise scaling. With neutral at
            // 40%, an input of 0.2 gives 0.25 and 0.7 gives 0.5+(0.3/0.6)*0.5 = 0.75. Values
            // within 0.001 of center skip this step.
            if (applyNeutralLogic && Math.Abs(neutralNorm - 0.5) > 0.001)
            {
                if (neutralNorm <= 0.0)
                {
                    normalized = normalized <= 0.0 ? 0.5 : Math.Clamp(normalized, 0.5, 1.0);
                }
                else if (neutralNorm >= 1.0)
                {
                    normalized = normalized >= 1.0 ? 0.5 : Math.Clamp(normalized, 0.0, 0.5);
                }
                else
                {
                    if (normalized < neutralNorm)
                    {
                        normalized = (normalized / neutralNorm) * 0.5;
                    }
                    else if (normalized > neutralNorm)
                    {
                        normalized = 0.5 + ((normalized - neutralNorm) / Math.Max(0.0001, 1.0 - neutralNorm)) * 0.5;
                    }
                    else
                    {
                        normalized = 0.5;
                    }
                }
            }

            if (invert)
            {
                normalized = 1.0 - normalized;
                if (GlobalInputRuntime._logAxisEvents && App.Logger is { } lInv)
                    lInv.LogVerbose(GlobalInputRuntime.MODULE_ID, "GIR-AXIS-INVERT",
                        $"Axis[{axisIndex}] INVERTED by axis binding: norm now={normalized:F4}");
            }

            // Flats run after inversion, so flat centers refer to the inverted value.
            if (flats is { Count: > 0 })
            {
                normalized = AxisMath.ApplyFlats(normalized, flats);
            }

            // On the centered path, satX clips symmetrically and rescales. With satX 0.8, an input
            // of 0.95 gives sym 0.9, which is clamped to 0.8 and scaled back to 1.0. After the
            // curve, satY pulls the output toward center: with satY 0.5, an output of 1.0 becomes
            // 0.75.
            if (isSymmetric)
            {
                var sym = normalized * 2.0 - 1.0;
                if (satXPct < 0.999)
                {
                    var maxS = Math.Max(0.0001, satXPct);
                    sym = Math.Clamp(sym, -maxS, maxS) / maxS;
                }
                normalized = (sym + 1.0) / 2.0;

                normalized = ParametricSigmoid01(normalized, curvPct);

                if (satYPct < 0.999)
                {
                    sym = normalized * 2.0 - 1.0;
                    sym *= satYPct;
                    normalized = (sym + 1.0) / 2.0;
                }
            }
            else
            {
                // On the one-ended path, the curve comes first. The result is then clamped to
                // [1-satX, satY] and stretched back to 0..1. With satX 0.9 and satY 0.8, the
                // bounds are 0.1–0.8, so 0.45 becomes 0.35/0.7 = 0.5. The defaults of 1.0 leave
                // the value unchanged.
                normalized = ParametricSigmoid01(normalized, curvPct);

                var minBound = 1.0 - satXPct;
                var maxBound = satYPct;
                if (normalized < minBound) normalized = minBound;
                if (normalized > maxBound) normalized = maxBound;

                normalized = (normalized - minBound) / Math.Max(0.0001, (maxBound - minBound));
            }
            normalized = Services.ControlBindings.TrimSyncRuntime.MapTrimAxis(axisIndex, action.SimEvent, normalized);
            // Quantizing to the 16383 scale is used only for duplicate detection and the log;
            // every sender receives the double. For example, 0.5 gives 8191.5, and Math.Round's
            // default to-even rounding turns that into 8192.
            var intVal = (int)Math.Round(normalized * 16383.0);

            // The cap on AXIS_ brake events changes intVal only, so a value at the top end counts
            // as a duplicate of 16380.
            if (action.SimEvent is not null &&
                action.SimEvent.StartsWith("AXIS_", StringComparison.OrdinalIgnoreCase) &&
                action.SimEvent.IndexOf("BRAKE", StringComparison.OrdinalIgnoreCase) >= 0 &&
                intVal > 16380)
            {
                const int maxNotchableInt = 16380;
                intVal = maxNotchableInt;
            }

            var isVJoy = action.Kind == ButtonBindingStore.ActionKind.VJoyAxis;
            // The duplicate key pairs the axis index with the vJoy device and axis id, or
            // otherwise with the event string (empty when null).
            var intKey = (axisIndex, isVJoy ? $"VJOY|{action.VJoyDeviceId}|{action.VJoyAxisId}" : action.SimEvent ?? "");

            // The first reading for a simulator target only records the value and sends nothing;
            // vJoy targets send on their first reading too. After that, a value equal to the last
            // one after quantization is not sent again.
            if (!_lastAxisIntSent.TryGetValue(intKey, out var lastInt))
            {
                _lastAxisIntSent[intKey] = intVal;
                if (!isVJoy) return; // First event only records state
            }
            else if (lastInt == intVal)
            {
                return;
            }
            _lastAxisIntSent[intKey] = intVal;

            // The owner is kept active only when a new value actually goes out.
            _owner.KeepActive();

            var useSimReverse = false;
            if (ar is not null)
            {
                useSimReverse = Convert.ToBoolean(ar.GetType().GetProperty("UseReverse")?.GetValue(ar) ?? false);
            }

            string? customRpn = null;
            if (ab is not null)
            {
                customRpn = ab.GetType().GetProperty("RpnExpression")?.GetValue(ab) as string;
            }

            double? outMin = null, outMax = null;
            if (ar is not null)
            {
                // These use `as double?`, so a property of any other numeric type reads as null
                // and is treated as no custom range.
                outMin = ar.GetType().GetProperty("OutputMin")?.GetValue(ar) as double?;
                outMax = ar.GetType().GetProperty("OutputMax")?.GetValue(ar) as double?;
            }

            var outputIsPercent = false;
            if (ar is not null)
            {
                outputIsPercent = Convert.ToBoolean(ar.GetType().GetProperty("OutputAsPercent")?.GetValue(ar) ?? false);
            }

            // In percent mode, OutputMin/Max map the value into [lo, hi], swapping them if
            // reversed, and then the range is cleared so later senders use their default range.
            // For example, min 20 and max 60 with 0.5 gives 0.4.
            if (outputIsPercent)
            {
                if (outMin.HasValue || outMax.HasValue)
                {
                    var lo = Math.Clamp((outMin ?? 0.0) / 100.0, 0.0, 1.0);
                    var hi = Math.Clamp((outMax ?? 100.0) / 100.0, 0.0, 1.0);
                    if (hi < lo)
                    {
                        var tSwap = hi;
                        hi = lo;
                        lo = tSwap;
                    }

                    normalized = Math.Clamp(lo + (hi - lo) * Math.Clamp(normalized, 0.0, 1.0), 0.0, 1.0);
                    outMin = outMax = null;
                }
            }

            // Exactly one sender is used, chosen in this order: vJoy, custom RPN, X-Plane dataref,
            // DCS, B: events, custom output range, then the default. This means an RPN expression
            // takes precedence over every kind except vJoy.
            if (isVJoy)
            {
                VJoyService.Instance.SetAxisNormalized(
                    action.VJoyDeviceId,
                    (VJoyAxis)action.VJoyAxisId,
                    normalized);
            }
            else if (!string.IsNullOrWhiteSpace(customRpn))
            {
                ActionExecutor.SendRpnAxisValue(customRpn!, normalized);
            }
            else if (action.Kind == ButtonBindingStore.ActionKind.XPlaneDataRef)
            {
                ActionExecutor.SendXPlaneAxisValue(
                    action.SimEvent,
                    normalized,
                    0.0,
                    100.0);
            }
            else if (action.Kind == ButtonBindingStore.ActionKind.DcsCommand)
            {
                ActionExecutor.SendAxisValue(action.SimEvent, normalized, 0.0, 100.0, false);
            }
            else if (action.SimEvent is not null && action.SimEvent.StartsWith("B:", StringComparison.OrdinalIgnoreCase))
            {
                ActionExecutor.SendBEventAxisValue(action.SimEvent, normalized, outMin, outMax);
            }
            else if (outMin.HasValue || outMax.HasValue)
            {
                ActionExecutor.SendAxisValueCustomRange(action.SimEvent, normalized, outMin, outMax, useSimReverse);
            }
            else
            {
                ActionExecutor.SendAxisValue(action.SimEvent, normalized, 0.0, 100.0, useSimReverse);
            }

            if (GlobalInputRuntime._logAxisEvents && App.Logger is { } lSend)
                lSend.LogVerbose(GlobalInputRuntime.MODULE_ID, "GIR-AXIS-SEND",
                    $"Axis[{axisIndex}] SEND: event={action.SimEvent} norm={normalized:F4} range=[0.0%-100.0%] int16383={intVal}");
        }

        /// <summary>
        /// A move of at least 1 percent from _lastAxisPct sends ForwardValue when the axis moves up
        /// or BackwardValue when it moves down. Nothing is sent when there is no previous reading
        /// (NaN) or no value for that direction. The new ActionSpec copies only the kind, the event
        /// and the data.
        /// </summary>
        private void ProcessDirectionalAxis(
            object seg, Type st, ButtonBindingStore.ActionSpec action,
            int axisIndex, double pct, long nowTicks)
        {
            var lastPct = _lastAxisPct[axisIndex];
            if (double.IsNaN(lastPct)) return;

            var delta = pct - lastPct;
            if (Math.Abs(delta) < 1.0) return;

            var fwdVal = st.GetProperty("ForwardValue")?.GetValue(seg) as double?;
            var bwdVal = st.GetProperty("BackwardValue")?.GetValue(seg) as double?;

            double? targetData = null;
            if (delta > 0.0 && fwdVal.HasValue) targetData = fwdVal.Value;
            else if (delta < 0.0 && bwdVal.HasValue) targetData = bwdVal.Value;

            if (targetData.HasValue)
            {
                var dirAction = new ButtonBindingStore.ActionSpec
                {
                    Kind = action.Kind,
                    SimEvent = action.SimEvent,
                    SimData = targetData.Value
                };
                ActionExecutor.Execute(dirAction);

                if (GlobalInputRuntime._logAxisEvents && App.Logger is { } lDir)
                    lDir.LogVerbose(GlobalInputRuntime.MODULE_ID, "GIR-AXIS-DIR",
                        $"Axis[{axisIndex}] DIRECTIONAL: delta={delta:F2} event={action.SimEvent} data={targetData}");
            }
        }

        /// <summary>
        /// UseRange chooses between the window logic and the single-threshold logic. A missing
        /// UseRange means threshold.
        /// </summary>
        private void ProcessThresholdOrRangeSegment(
            object seg, Type st, ButtonBindingStore.ActionSpec action,
            int axisIndex, double pct, double prevPct, long nowTicks, long axisShortBurstTicks)
        {
            var useRange = Convert.ToBoolean(st.GetProperty("UseRange")?.GetValue(seg) ?? false);
            if (useRange)
            {
                ProcessRangeSegment(seg, st, action, axisIndex, pct, prevPct, nowTicks, axisShortBurstTicks);
            }
            else
            {
                ProcessThresholdSegment(seg, st, action, axisIndex, pct, prevPct, nowTicks, axisShortBurstTicks);
            }
        }

        /// <summary>
        /// From/To (under either property name) are swapped if reversed and clamped to 0..100.
        /// Direction "Up" fires when entering from below, "Down" when entering from above, and
        /// "Both" in either case; any other value never fires.
        /// </summary>
        private void ProcessRangeSegment(
            object seg, Type st, ButtonBindingStore.ActionSpec action,
            int axisIndex, double pct, double prevPct, long nowTicks, long axisShortBurstTicks)
        {
            var fromProp = st.GetProperty("FromPercent") ?? st.GetProperty("From");
            var toProp = st.GetProperty("ToPercent") ?? st.GetProperty("To");
            
            var fromPct = Convert.ToDouble(fromProp?.GetValue(seg) ?? 0.0);
            var toPct = Convert.ToDouble(toProp?.GetValue(seg) ?? 100.0);
            double hysteresis = 0.0;
            var hystProp = st.GetProperty("HysteresisPercent") ?? st.GetProperty("Hysteresis");
            if (hystProp != null) hysteresis = Convert.ToDouble(hystProp.GetValue(seg) ?? 0.0);

            // Ensure from <= to
            if (toPct < fromPct)
            {
                var tmp = fromPct;
                fromPct = toPct;
                toPct = tmp;
            }

            fromPct = Math.Clamp(fromPct, 0.0, 100.0);
            toPct = Math.Clamp(toPct, 0.0, 100.0);

            var direction = st.GetProperty("Direction")?.GetValue(seg)?.ToString() ?? "Both";
            var shouldFireEntering = direction.Equals("Up", StringComparison.OrdinalIgnoreCase) || 
                                     direction.Equals("Both", StringComparison.OrdinalIgnoreCase);
            var shouldFireLeaving = direction.Equals("Down", StringComparison.OrdinalIgnoreCase) || 
                                    direction.Equals("Both", StringComparison.OrdinalIgnoreCase);


            // The latch is kept per axis and per segment fingerprint. Firing into the window sets
            // it, and it clears only once the reading leaves the window widened by hysteresis.
            // With a window of 40–60 and hysteresis 5, firing at 45 keeps it latched until the
            // reading goes below 35 or above 65.
            if (!_rangeLatch.TryGetValue(axisIndex, out var latchPerSegment))
            {
                latchPerSegment = new Dictionary<int, bool>();
                _rangeLatch[axisIndex] = latchPerSegment;
            }

            var fingerprint = SegmentFingerprint(seg);
            var wasInRange = latchPerSegment.TryGetValue(fingerprint, out var wasIn) && wasIn;
            
            var isInRange = pct >= fromPct && pct <= toPct;
            
            var releaseFromPct = Math.Max(0.0, fromPct - hysteresis);
            var releaseToPct = Math.Min(100.0, toPct + hysteresis);
            var isInHysteresisRange = pct >= releaseFromPct && pct <= releaseToPct;

            // When prevPct is NaN (the first reading), starting inside the window fires at once
            // for any enabled direction.
            var initialized = double.IsNaN(prevPct);

            var firedEnter = shouldFireEntering && (initialized || prevPct < fromPct) && isInRange;
            var firedLeave = shouldFireLeaving && (initialized || prevPct > toPct) && isInRange;

            // Cross Enter
            var crossEnter = shouldFireEntering && !initialized && prevPct < fromPct && pct > toPct;
            // Cross Leave
            var crossLeave = shouldFireLeaving && !initialized && prevPct > toPct && pct < fromPct;

            if (!wasInRange && (firedEnter || firedLeave))
            {
                FireAxisAction(action, nowTicks, axisShortBurstTicks);
                latchPerSegment[fingerprint] = true;
            }
            else if (!wasInRange && (crossEnter || crossLeave))
            {
                FireAxisAction(action, nowTicks, axisShortBurstTicks);
                latchPerSegment[fingerprint] = false;
            }
            else if (wasInRange && !isInHysteresisRange)
            {
                // Clear latch only when fully outside the range + hysteresis buffer
                latchPerSegment[fingerprint] = false;
            }
        }

        /// <summary>
        /// An Up crossing goes from below the threshold to at or above it; a Down crossing is the
        /// mirror image. With hysteresis, each firing latches both directions: the up latch clears
        /// below thr-h and the down latch clears above thr+h. With thr 50 and h 5, after an up fire
        /// at 50 a down fire needs the reading to go above 55 and then back to 50 or lower. With
        /// zero hysteresis, every crossing fires.
        /// </summary>
        private void ProcessThresholdSegment(
            object seg, Type st, ButtonBindingStore.ActionSpec action,
            int axisIndex, double pct, double prevPct, long nowTicks, long axisShortBurstTicks)
        {
            double thrPct = 0.0;
            var thrProp = st.GetProperty("ThresholdPercent") ?? st.GetProperty("Threshold");
            if (thrProp != null) thrPct = Convert.ToDouble(thrProp.GetValue(seg) ?? 0.0);
            
            var direction = st.GetProperty("Direction")?.GetValue(seg)?.ToString() ?? "Both";
            var fireUp = direction.Equals("Up", StringComparison.OrdinalIgnoreCase) ||
                         direction.Equals("Both", StringComparison.OrdinalIgnoreCase);
            var fireDown = direction.Equals("Down", StringComparison.OrdinalIgnoreCase) ||
                           direction.Equals("Both", StringComparison.OrdinalIgnoreCase);

            double hysteresis = 0.0;
            var hystProp = st.GetProperty("HysteresisPercent") ?? st.GetProperty("Hysteresis");
            if (hystProp != null) hysteresis = Math.Max(0.0, Convert.ToDouble(hystProp.GetValue(seg) ?? 0.0));

            var fingerprint = SegmentFingerprint(seg);
            var upKey = (axisIndex, fingerprint, true);
            var downKey = (axisIndex, fingerprint, false);

            // Latches are cleared before the NaN check, so the first reading can already release
            // them.
            if (pct < thrPct - hysteresis) _thresholdLatch.Remove(upKey);
            if (pct > thrPct + hysteresis) _thresholdLatch.Remove(downKey);

            if (double.IsNaN(prevPct)) return;

            if (fireUp && prevPct < thrPct && pct >= thrPct && !_thresholdLatch.Contains(upKey))
            {
                FireAxisAction(action, nowTicks, axisShortBurstTicks);
                if (hysteresis > 0.0)
                {
                    _thresholdLatch.Add(upKey);
                    _thresholdLatch.Add(downKey);
                }
            }

            if (fireDown && prevPct > thrPct && pct <= thrPct && !_thresholdLatch.Contains(downKey))
            {
                FireAxisAction(action, nowTicks, axisShortBurstTicks);
                if (hysteresis > 0.0)
                {
                    _thresholdLatch.Add(upKey);
                    _thresholdLatch.Add(downKey);
                }
            }
        }

        /// <summary>
        /// EvaluateAction may replace the action or return null to suppress it. A keyboard chord is
        /// pulsed; anything else is executed, and DCS pulse commands also get an automatic release
        /// after the short delay.
        /// </summary>
        private void FireAxisAction(
            ButtonBindingStore.ActionSpec? action, 
            long nowTicks, 
            long shortBurstTicks)
        {
            if (action == null) return;
            action = EvaluateAction(action, _deviceId, -1, 0);
            if (action == null) 
                return;

            _owner.KeepActive();

            if (action.Kind == ButtonBindingStore.ActionKind.Keyboard &&
                !string.IsNullOrWhiteSpace(action.KeyboardChord))
            {
                PulseAxisChord(action.KeyboardChord!, nowTicks, shortBurstTicks);
            }
            else
            {
                ActionExecutor.Execute(action);
                if (action.Kind == ButtonBindingStore.ActionKind.DcsCommand &&
                    !string.IsNullOrWhiteSpace(action.SimEvent) &&
                    action.DcsPulse)
                {
                    ScheduleDcsAutoRelease(action.SimEvent, ReleaseAfterShortDelayMs);
                }
            }
        }

        /// <summary>
        /// The release is scheduled burstTicks after now. If the press throws, nothing is queued,
        /// so no release is sent for a chord that never went down.
        /// </summary>
        private void PulseAxisChord(string chord, long nowTicks, long burstTicks)
        {
            if (string.IsNullOrWhiteSpace(chord)) return;
            try
            {
                KeyboardSender.PressChord(chord);
            }
            catch
            {
                return;
            }

            lock (_seqQueueGate)
            {
                _axisReleaseQueue.Add((chord, nowTicks + burstTicks));
            }
        }

        /// <summary>
        /// Sorting by due time lets the loop release every due entry from the front. A release that
        /// throws is still removed and is not retried.
        /// </summary>
        private void DrainAxisReleaseQueue(long nowTicks)
        {
            lock (_seqQueueGate)
            {
                if (_axisReleaseQueue.Count > 1)
                    _axisReleaseQueue.Sort((a, b) => a.dueTicks.CompareTo(b.dueTicks));

                while (_axisReleaseQueue.Count > 0 && nowTicks >= _axisReleaseQueue[0].dueTicks)
                {
                    try { KeyboardSender.ReleaseChord(_axisReleaseQueue[0].chord); } catch { }
                    _axisReleaseQueue.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// Due entries are pressed in due order, and each gets a release scheduled
        /// _shortBurstTicksConst later. Processing stops at the first entry that is not yet due.
        /// Failed entries are removed along with the rest in a single RemoveRange.
        /// </summary>
        private void DrainDelayedPressQueue(long nowTicks)
        {
            if (_delayedPressQueue.Count == 0) return;

            if (_delayedPressQueue.Count > 1)
            {
                _delayedPressQueue.Sort((a, b) => a.dueTicks.CompareTo(b.dueTicks));
            }

            var processed = 0;
            while (processed < _delayedPressQueue.Count && nowTicks >= _delayedPressQueue[processed].dueTicks)
            {
                var chord = _delayedPressQueue[processed].chord;
                try
                {
                    SendChordDebounced(chord, nowTicks, null);
                    
                    lock (_seqQueueGate)
                    {
                        _axisReleaseQueue.Add((chord, nowTicks + _shortBurstTicksConst));
                    }
                }
                catch { }

                processed++;
            }

            if (processed > 0)
            {
                _delayedPressQueue.RemoveRange(0, processed);
            }
        }

        /// <summary>
        /// Rules are fetched again only when the bridge generation or the device interface path
        /// changes. Setting the next report time to zero makes the report run on this same call.
        /// </summary>
        private void TacPadRefresh(long nowTicks)
        {
            var bridge = TacPad.TacPadBridge.Instance;

            var gen = bridge.Generation;
            var path = _reader.InterfacePath;

            if (gen != _tpGeneration || !string.Equals(path, _tpPath, StringComparison.Ordinal))
            {
                _tpGeneration = gen;
                _tpPath       = path;
                
                var sid = _reader.HardwareId;
                _tpRules = bridge.RulesFor(_deviceId, path, sid?.VendorId ?? -1, sid?.ProductId ?? -1, _reader.DeviceName);
                _tpNextReportTicks = 0;
            }
            
            _tpActive = _tpRules is not null && bridge.Suppressing;

            // Without rules the handover set is emptied and nothing is reported.
            if (_tpRules is null && _tpHandover.Count > 0)
                _tpHandover = new HashSet<int>();

            if (_tpRules is null || nowTicks < _tpNextReportTicks)
                return;
            // Reports are throttled to one every 500 ms.
            _tpNextReportTicks = nowTicks + MsToTicks(500);

            var handover = new HashSet<int>();
            foreach (var c in _tpRules.Controls)
            {
                switch (c.Kind)
                {
                    case TacPad.TacPadBridge.ControlKind.Button:
                        if (IsHandoverSlot(c.Index)) handover.Add(c.Index);
                        break;
                    
                    // Hat slots follow the physical buttons, eight per hat: slot = _tpPhysCount +
                    // hat*8 + direction. With 32 physical buttons, hat 1 direction 2 is slot 42.
                    // Only hats 0–3 and directions in HatMask are checked.
                    case TacPad.TacPadBridge.ControlKind.Hat:
                        var hi = c.Index;
                        if (hi >= 0 && hi < 4 && _tpPhysCount > 0)
                        {
                            var baseIdx = _tpPhysCount + c.Index * 8;
                            for (var d = 0; d < 8; d++)
                                if ((TacPad.TacPadBridge.HatDirMask(d) & c.HatMask) != 0
                                    && IsHandoverSlot(baseIdx + d))
                                    handover.Add(baseIdx + d);
                        }
                        break;
                }
            }
            _tpHandover = handover;

            // Reported controls are those not marked Never, not handed over, and with a binding.
            // Axis controls count, and any other kind never does.
            var configured = new HashSet<string>(StringComparer.Ordinal);
            foreach (var c in _tpRules.Controls)
            {
                if (c.Never || IsHandoverControl(c, handover))
                    continue;
                
                var has = c.Kind switch
                {
                    TacPad.TacPadBridge.ControlKind.Button => HasButtonBinding(c.Index),
                    TacPad.TacPadBridge.ControlKind.Hat    => HasHatBinding(c.Index, c.HatMask),
                    TacPad.TacPadBridge.ControlKind.Axis   => HasAxisBinding(c.Index),
                    _                                      => false,
                };
                if (has) configured.Add(c.Id);
            }
            
            bridge.ReportShared(_deviceId, configured);
        }
    }
}
