using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.DCS;
using HangarControl.Services.Input;
using HangarControl.Services.VJoy;
using HangarControl.Services.XPlane;
#pragma warning disable CS0414

namespace HangarControl.Services
{
    /// <summary>
    /// Thin executor that forwards actions to existing services.
    /// Keeps device detection logic centralized in ControlBindings.
    /// </summary>
    public static partial class ActionExecutor
    {
        private const string MODULE_ID = "ActionExecutor";
        private const double AxisNoiseFloor01 = 0.004;

        // Brake hysteresis thresholds (in normalized 0..1)
        private const double BrakeReleaseThresh01 = 0.01; // snap to ZERO near absolute 0
        private const double BrakeEngageThresh01 = 0.03;  // ignore flicker above 0 but below engage

        // Optional fallback injected from SimConnectService to avoid a hard compile-time dependency here.
        private static Action<string, int>? s_simFallback; // (eventName, data)
        private const int MaxChainDepth = 8;

        // Delay before the key-up of a momentary chained DCS key.
        private const int ChainedDcsReleaseMs = 200;

        // Tap length for DCS keyboard/command steps separated by a chain delay.
        public const int DcsSequenceTapMs = 150;

        private const bool SyncHeadingBugUseEx1 = false;

        // Helper functions for axis control
        private static bool IsBrakeEvent(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            // This matches any name containing BRAKE, including parking brake names.
            return name.IndexOf("BRAKE", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void LogAxisSendThrottled(string eventName, string message)
        {
            if (string.IsNullOrWhiteSpace(eventName))
            {
                // Names that are blank bypass the per-name throttle and are always logged.
                _logger?.LogVerbose(MODULE_ID, "ACTEX-201", message);
                return;
            }

            long now = Stopwatch.GetTimestamp();
            long lastTicks = _axisLogAt.GetOrAdd(eventName, 0L);
            // A stored 0 means the name has never been logged, so its first send always logs.
            if (lastTicks != 0 && (now - lastTicks) < AxisLogMinPeriodTicks)
            {
                return;
            }

            _axisLogAt[eventName] = now;
            _logger?.LogVerbose(MODULE_ID, "ACTEX-201", message);
        }
        private static bool IsLeftBrake(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            var u = name.ToUpperInvariant();
            return u.Contains("LEFT") && u.Contains("BRAKE");
        }
        private static bool IsRightBrake(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            var u = name.ToUpperInvariant();
            return u.Contains("RIGHT") && u.Contains("BRAKE");
        }

        // Accept legacy/digital brake names and map to canonical axis names
        private static bool IsDigitalBrakeEvent(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            var u = name.Trim().ToUpperInvariant();
            // Only this check strips a K: prefix. NormalizeBrakeEventName compares the name
            // without stripping one.
            if (u.StartsWith("K:")) u = u.Substring(2);
            return u == "BRAKES" || u == "BRAKES_APPLY" ||
                   u == "BRAKES_LEFT" || u == "BRAKES_LEFT_SET" ||
                   u == "BRAKES_RIGHT" || u == "BRAKES_RIGHT_SET";
        }

        // Normalize brake event names to axis semantics where Asobo events exist
        private static string? NormalizeBrakeEventName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return name;
            var u = name.ToUpperInvariant().Trim();
            if (u == "BRAKES_LEFT" || u == "BRAKES_LEFT_SET") return "AXIS_LEFT_BRAKE_SET";
            if (u == "BRAKES_RIGHT" || u == "BRAKES_RIGHT_SET") return "AXIS_RIGHT_BRAKE_SET";
            if (u == "BRAKES" || u == "BRAKES_APPLY") return "AXIS_BRAKES_SET";
            // The original untrimmed name is returned when nothing matches. A null name passes
            // through as null.
            return name;
        }

        // Centralized axis policy decision based on event name.
        private static AxisPolicy GetAxisPolicyForEvent(string eventName)
        {
            string v = eventName?.ToUpperInvariant() ?? string.Empty;
            // A null or blank name yields Slider.
            if (string.IsNullOrWhiteSpace(v)) return AxisPolicy.Slider;  // Default for missing event name

            // Brake axes: true axis events OR the _AXIS_SET_EX1 variants.
            bool isBrakingAxis =
                (v.StartsWith("AXIS_") || v.EndsWith("_AXIS_SET_EX1")) &&
                (v.Contains("BRAKE"));

            // Brakes are checked first, so a brake axis name never reaches the flight-control or
            // slider rules below. An axis with LEFT or RIGHT is a toe brake; otherwise it is
            // combined.
            if (isBrakingAxis)
            {
                if (v.Contains("LEFT") || v.Contains("RIGHT"))
                {
                    return AxisPolicy.BrakeToe;
                }
                return AxisPolicy.CombinedBrake;
            }

            // Primary flight-control axes.
            if ((v.StartsWith("AXIS_") || v.EndsWith("_AXIS_SET_EX1")) &&
                (v.Contains("AILERON") || v.Contains("ELEVATOR") || v.Contains("RUDDER") ||
                 v.Contains("YAW") || v.Contains("COLLECTIVE") || v.Contains("CYCLIC")))
            {
                return AxisPolicy.Centered;
            }
            // Trim names need no AXIS_ prefix or EX1 suffix to count as Centered.
            if (v.Contains("TRIM") && (v.Contains("ELEV") || v.Contains("AILERON") || v.Contains("RUDDER")))
            {
                return AxisPolicy.Centered;
            }

            // Indexed throttle axes (_AXIS_SET_EX1) use the centered policy.
            if (v.Contains("THROTTLE") && v.EndsWith("_AXIS_SET_EX1"))
            {
                return AxisPolicy.Centered;
            }

            // A steering or tiller name needs a _SET suffix or an AXIS_ prefix. Otherwise it falls
            // to the default.
            if ((v.Contains("STEERING") || v.Contains("TILLER")) &&
                (v.EndsWith("_SET") || v.StartsWith("AXIS_")))
            {
                return AxisPolicy.Centered;
            }

            // Levers and surfaces with a one-directional travel.
            if (v.Contains("MIXTURE") || v.Contains("PROP") ||
                v.Contains("FLAP") || v.Contains("SPOILER"))
            {
                return AxisPolicy.Slider;
            }

            // Default to throttle-like so top-end snapping is predictable.
            return AxisPolicy.ThrottleLike;
        }

        // Send B: mode axes with typed data="0"/data="1" semantic values
        private static async System.Threading.Tasks.Task<bool> SendBInputEventWithValueAsync(string bName, double value)
        {
            try
            {
                // Prefer SimConnect path first (lower overhead)
                var ok = await HangarControl.Services.SimConnect.SimConnectService.Instance.TrySetInputEventAsync(bName, value).ConfigureAwait(false);
                // A false result and an exception both fall through to the bridge, so the bridge
                // is tried whenever SimConnect does not confirm.
                if (ok) return true;
            }
            catch (Exception ex)
            {
                HcLog.Trace(MODULE_ID, $"[AE] SetInputEvent failed for {bName}, using the bridge: {ex.Message}");
            }

            // Fallback through bridge
            return await BridgeService.TriggerBEventWithParamsAsync(bName, value).ConfigureAwait(false);
        }

        private static bool IsTopSnapPolicy(AxisPolicy policy)
        {
            return policy == AxisPolicy.ThrottleLike || policy == AxisPolicy.Slider;
        }

        private static double Clamp01(double v)
        {
            // NaN and infinities map to 0, not to an end of the range.
            if (double.IsNaN(v) || double.IsInfinity(v)) return 0.0;
            if (v < 0.0) return 0.0;
            if (v > 1.0) return 1.0;
            return v;
        }

        /// <summary>
        /// Compute the SimConnect Data value (or B: param) for an event given a normalized 0..1.
        /// Mapping rules per policy:
        /// - Bipolar (±16383): Centered, BrakeToe, CombinedBrake and any AXIS_ event
        /// - Direct 0..16383: everything else (ThrottleLike, Slider)
        /// (See ControlBindings.AxisMath for authoritative implementation)
        /// </summary>
        public static int ScaleForSimEvent(string eventName, double norm01)
        {
            var policy = GetAxisPolicyForEvent(eventName);
            return ScaleForSimEvent(eventName, norm01, policy);
        }

        public static int ScaleForSimEvent(string eventName, double norm01, AxisPolicy policy)
        {
            norm01 = Clamp01(norm01);
            AxisParams p = new(
                false,
                policy == AxisPolicy.Centered ? 0.015 : 0.003,
                0.0, 0.0, 0.0, 1.0, 1.0, 1.0);
            AxisOutput result = AxisMath.Transform(norm01, policy, p);
            // An AXIS_ prefix forces bipolar output whatever the policy. For example,
            // AXIS_MIXTURE_SET gets the Slider policy (noise floor and top snap) but is still
            // scaled to ±16383.
            bool useBipolar = policy == AxisPolicy.Centered ||
                             policy == AxisPolicy.BrakeToe ||
                             policy == AxisPolicy.CombinedBrake ||
                             eventName?.StartsWith("AXIS_", StringComparison.OrdinalIgnoreCase) == true;
            // A null name never counts as AXIS_, so it uses the policy alone.
            return useBipolar ? result.Bipolar16383 : result.Int16383;
        }

        private static void FanoutZeroBrakes()
        {
            // Service gate - check if enabled
            if (!ServiceGate.IsRunning) return;

            try
            {
                // Zero every known brake axis
                _logger?.LogVerbose(MODULE_ID, "ACTEX-100", "Fanning out brake zero commands");
                TrySendSimEvent("AXIS_LEFT_BRAKE_SET", -16383);
                TrySendSimEvent("AXIS_RIGHT_BRAKE_SET", -16383);
                TrySendSimEvent("AXIS_BRAKES_SET", -16383);

                // Re-send after short delays to overcome transports that require per-frame setting
                _ = Task.Run(async () =>
                {
                    await Task.Delay(25).ConfigureAwait(false);
                    TrySendSimEvent("AXIS_LEFT_BRAKE_SET", -16383);
                    TrySendSimEvent("AXIS_RIGHT_BRAKE_SET", -16383);
                    TrySendSimEvent("AXIS_BRAKES_SET", -16383);
                    await Task.Delay(50).ConfigureAwait(false);
                    TrySendSimEvent("AXIS_LEFT_BRAKE_SET", -16383);
                    TrySendSimEvent("AXIS_RIGHT_BRAKE_SET", -16383);
                    TrySendSimEvent("AXIS_BRAKES_SET", -16383);
                });
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "ACTEX-E100", "Failed to fanout zero brakes", ex);
                HcLog.Trace(MODULE_ID, $"[ActionExecutor] Failed to fanout zero brakes: {ex.Message}");
            }
        }

        public static void HardClearBrakes()
        {
            _logger?.LogVerbose(MODULE_ID, "ACTEX-101", "Hard clearing brakes");
            FanoutZeroBrakes();
        }

        public static bool IsDigitalBrakeEventPublic(string? name) => IsDigitalBrakeEvent(name);

        // Release axis when continuous actuation stops
        public static void ReleaseBrakes()
        {
            _logger?.LogVerbose(MODULE_ID, "ACTEX-103", "Auto-releasing brakes on button-up");
            // -16383 is the bottom of the bipolar range that brake policies scale to. This matches
            // the value sent by FanoutZeroBrakes. Unlike the fanout, this path does not check
            // ServiceGate.
            TrySendSimEvent("AXIS_LEFT_BRAKE_SET", -16383);
            TrySendSimEvent("AXIS_RIGHT_BRAKE_SET", -16383);
            TrySendSimEvent("AXIS_BRAKES_SET", -16383);  // Legacy combined brakes
        }

        private static double ApplyBrakeHysteresis(string eventName, double norm01)
        {
            if (!IsBrakeEvent(eventName)) return norm01;
            if (IsLeftBrake(eventName) || IsRightBrake(eventName))
            {
                // Toe events only record their own side's state. They take no part in the
                // release/engage window.
                if (IsLeftBrake(eventName))  _brakeLFiltered01 = Clamp01(norm01);
                if (IsRightBrake(eventName)) _brakeRFiltered01 = Clamp01(norm01);
                // Do NOT copy one toe to the other.
                return norm01;
            }
            // The combined path reads the left value as its previous state. A left toe event
            // updates that value too, so the last toe reading feeds the hold for the combined
            // brake.
            double prevL = _brakeLFiltered01;
            double v = Clamp01(norm01);
            // A reading inside the window keeps the previous filtered value rather than snapping.
            // For example, with a previous value of 0.50, an input of 0.02 stays 0.50, an input of
            // 0.005 becomes 0, and an input of 0.03 passes through.
            if (v <= BrakeReleaseThresh01) v = 0.0;
            else if (v < BrakeEngageThresh01) v = prevL; // ignore tiny flicker above 0 but below engage window
            _brakeLFiltered01 = v;
            _brakeRFiltered01 = v;
            // Fanout cares only about the true zero state
            if (v == 0.0)
            {
                // Every zero reading triggers a full fanout: three sends now and two delayed
                // rounds. Repeated zero samples therefore schedule repeated fanouts.
                _logger?.LogVerbose(MODULE_ID, "ACTEX-102", "Combined brake at zero, triggering fanout");
                HcLog.Trace(MODULE_ID, "[AE] Combined brake at zero → fanout zeros");
                FanoutZeroBrakes();
            }
            return v;
        }

        /// <summary>
        /// Execute a normalized analog axis value for a given HangarControl action.
        /// norm01 is a value in [0..1] (0 = min, 1 = max).
        /// </summary>
        public static void SendAxisValue(string eventName, double normalized01)
        {
            // Normalize brake event names to axis semantics (assuming true axis events)
            eventName = NormalizeBrakeEventName(eventName)!;
            try
            {
                // LVar direct axis path.
                if (TrySendLVarAxisDirect(eventName, normalized01)) return;

                // DCS native export axis (DCS_AXIS:<id> / DCS_AXIS:<id>:<dev>:<cmd>),
                // the only non-keystroke DCS axis path.
                if (!string.IsNullOrWhiteSpace(eventName))
                {
                    string t = eventName.Trim();
                    if (t.StartsWith("DCS_AXIS:", StringComparison.OrdinalIgnoreCase))
                    {
                        // This is the raw value, cast to float, with no clamp, snap or hysteresis.
                        TrySendDcsAxis(t.Substring("DCS_AXIS:".Length), (float)normalized01);
                        return;
                    }
                }

                // X-Plane dataref write path: `XPLANE_DATAREF:<path>` or a bare dataref-like
                // path (contains "/"). Gated on ServiceGate.IsXPlaneEnabled so unrelated
                // sims never try to send over the UDP bridge.
                if (!string.IsNullOrWhiteSpace(eventName))
                {
                    string t = eventName.Trim();
                    // Any name containing "/" counts as a dataref. When X-Plane is disabled, such
                    // a name falls through to the sim event send.
                    bool isDataref = t.StartsWith("XPLANE_DATAREF:", StringComparison.OrdinalIgnoreCase) || t.Contains("/");
                    if (ServiceGate.IsXPlaneEnabled && isDataref)
                    {
                        SendXPlaneAxisValue(t.StartsWith("XPLANE_DATAREF:", StringComparison.OrdinalIgnoreCase)
                            ? t["XPLANE_DATAREF:".Length..]
                            : t, normalized01);
                        return;
                    }
                }

                // The policy is reached only after the LVar, DCS and X-Plane paths have declined.
                // Those paths get none of the snapping, hysteresis or scaling below.
                var axisPolicy = GetAxisPolicyForEvent(eventName);  // Centralized policy decision

                // Noise-floor: zero-lock on all non-centered axes
                if (axisPolicy != AxisPolicy.Centered)
                {
                    if (normalized01 < AxisNoiseFloor01) normalized01 = 0.0;
                }

                // Top-snap near full travel
                if (IsTopSnapPolicy(axisPolicy))
                {
                    // This applies only to ThrottleLike and Slider. For example, 0.997 becomes
                    // 1.0, while 0.996 is sent as is.
                    if (normalized01 > 0.996) normalized01 = 1.0;
                }

                // Hysteresis runs after the noise floor, so a brake input below 0.004 is already
                // zero when the window is checked.
                if (axisPolicy == AxisPolicy.BrakeToe || axisPolicy == AxisPolicy.CombinedBrake)
                {
                    normalized01 = ApplyBrakeHysteresis(eventName, normalized01);
                }

                int value = ScaleForSimEvent(eventName, normalized01);
                LogAxisSendThrottled(eventName, $"Axis send: {eventName} norm={normalized01:F3} data={value}");

                // Use existing send-sim-event function (SimConnect path), it will fallback if not available
                TrySendSimEvent(eventName, value);
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "ACTEX-E200", $"Error sending axis value: {eventName}", ex);
            }
        }

        /// <summary>
        /// Execute a normalized analog axis value with custom output range (fromPercent to toPercent).
        /// Maps normalized 0..1 input to the specified output range, then scales to axis values.
        /// Example: fromPercent=0, toPercent=50, norm=1.0 → outputs as if norm was 0.5.
        /// </summary>
        public static void SendAxisValue(string? eventName, double normalized01, double fromPercent, double toPercent)
            => SendAxisValue(eventName, normalized01, fromPercent, toPercent, false);

        public static void SendAxisValue(
            string? eventName,
            double normalized01,
            double fromPercent,
            double toPercent,
            bool useReverse)
        {
            eventName = NormalizeBrakeEventName(eventName)!;
            try
            {
                // LVar direct axis path.
                if (TrySendLVarAxisDirect(eventName, normalized01))
                    return;

                // DCS native export axis, mapped into the requested range.
                if (!string.IsNullOrWhiteSpace(eventName))
                {
                    string t = eventName.Trim();
                    if (t.StartsWith("DCS_AXIS:", StringComparison.OrdinalIgnoreCase))
                    {
                        string cmdId = t.Substring("DCS_AXIS:".Length);
                        // Percents are clamped to 0..100, but normalized01 is not clamped on this
                        // path. For example, 20..80% with norm 0.5 gives 0.5, and norm 1.0 gives
                        // 0.8.
                        double ft = Math.Max(0.0, Math.Min(100.0, fromPercent)) / 100.0;
                        double tt = Math.Max(0.0, Math.Min(100.0, toPercent)) / 100.0;
                        if (tt < ft) { var swap = tt; tt = ft; ft = swap; }
                        double mappedNorm = ft + (normalized01 * (tt - ft));
                        TrySendDcsAxis(cmdId, (float)mappedNorm);
                        return;
                    }
                }

                // X-Plane dataref write path.
                if (!string.IsNullOrWhiteSpace(eventName))
                {
                    string t = eventName.Trim();
                    bool isDataref = t.StartsWith("XPLANE_DATAREF:", StringComparison.OrdinalIgnoreCase) || t.Contains("/");
                    if (ServiceGate.IsXPlaneEnabled && isDataref)
                    {
                        SendXPlaneAxisValue(
                            t.StartsWith("XPLANE_DATAREF:", StringComparison.OrdinalIgnoreCase)
                                ? t["XPLANE_DATAREF:".Length..]
                                : t,
                            normalized01, fromPercent, toPercent);
                        return;
                    }
                }

                // Inline range math.
                double fromNorm = Math.Max(0.0, Math.Min(100.0, fromPercent)) / 100.0;
                double toNorm   = Math.Max(0.0, Math.Min(100.0, toPercent))   / 100.0;
                // Swapping means 80..20% behaves exactly like 20..80%. Reversed percents never
                // invert the axis.
                if (toNorm < fromNorm) { var swap = toNorm; toNorm = fromNorm; fromNorm = swap; }
                // The range is applied before snapping, so the snaps act on the ranged value. With
                // 0..50% the top snap can never fire. With 20..80% the zero snap can never fire.
                // For example, 0..50% with norm 1.0 gives 0.5.
                double rangedNorm = fromNorm + ((toNorm - fromNorm) * Clamp01(normalized01));

                var axisPolicy = GetAxisPolicyForEvent(eventName);  // Centralized policy decision

                // Without reverse, indexed throttle axes are scaled as throttle-like.
                if (!useReverse && axisPolicy == AxisPolicy.Centered)
                {
                    var upper = (eventName ?? "").ToUpperInvariant();
                    if (upper.Contains("THROTTLE") && upper.EndsWith("_AXIS_SET_EX1"))
                        axisPolicy = AxisPolicy.ThrottleLike;  // Keep throttles as ThrottleLike
                }

                // Centralized zero/top snapping.
                if (axisPolicy != AxisPolicy.Centered)
                {
                    if (rangedNorm < AxisNoiseFloor01) rangedNorm = 0.0;
                }
                if (IsTopSnapPolicy(axisPolicy))
                {
                    if (rangedNorm > 0.996) rangedNorm = 1.0;
                }
                if (axisPolicy == AxisPolicy.BrakeToe || axisPolicy == AxisPolicy.CombinedBrake)
                {
                    rangedNorm = ApplyBrakeHysteresis(eventName, rangedNorm);
                }

                // The policy is passed in so the throttle override above reaches the scaling. The
                // two-argument overload would recompute Centered from the name.
                int value = ScaleForSimEvent(eventName, rangedNorm, axisPolicy);
                LogAxisSendThrottled(eventName,
                    $"Axis send: {eventName} [{fromPercent}%-{toPercent}%] norm={rangedNorm:F3} data={value} useReverse={useReverse}");

                TrySendSimEvent(eventName, value);
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "ACTEX-E201", $"Error sending ranged axis value: {eventName}", ex);
            }
        }

        /// <summary>
        /// Sends an axis value using a per-mapping custom output range. Unlike
        /// <see cref="SendAxisValue(string,double,double,double)"/>, this path
        /// maps the normalized 0..1 travel straight onto [<paramref name="outputMin"/>,
        /// <paramref name="outputMax"/>], rounds to an integer, and transmits via
        /// the transport-routed TrySendSimEvent path. <c>L:</c>/<c>LVAR:</c> commands
        /// are written directly as variables. Never throws: an unexpected
        /// failure is logged.
        /// </summary>
        public static void SendAxisValueCustomRange(string eventName, double normalized01, double? outputMin, double? outputMax, bool useReverse)
        {
            try
            {
                double lo = outputMin ?? 0.0;
                double hi = outputMax ?? 16383.0;
                // Missing bounds default to 0..16383, so norm 0.25 gives 4095.75. If lo is greater
                // than hi, the travel is inverted.
                double linearValue = lo + ((hi - lo) * Clamp01(normalized01));

                // Mouse/LVAR InputType.Axis path with an L:/LVAR: variable
                // command: a DIRECT variable write. Rounding gated on wide
                // spans so fractional 0..1 variables keep their fractions.
                string? varName = CustomRangeVarName(eventName);
                if (varName != null)
                {
                    // Integer rounding applies only to spans wider than 1 with whole-number ends.
                    // For example, 0..100 turns 25.4 into 25, while 0..1 keeps 0.254.
                    if (Math.Abs(hi - lo) > 1.0 && lo == Math.Floor(lo) && hi == Math.Floor(hi))
                        linearValue = Math.Round(linearValue);
                    if (_logger != null)
                    {
                        _logger.LogVerbose(MODULE_ID, "ACTEX-203",
                            $"Custom range axis (var): {varName} norm={normalized01:F4} range=[{lo}-{hi}] value={linearValue:F4}");
                    }
                    BridgeService.SetFireAndForget(varName, linearValue);
                    return;
                }

                // Math.Round rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
                int value = (int)Math.Round(linearValue);

                if (_logger != null)
                {
                    _logger.LogVerbose(MODULE_ID, "ACTEX-202",
                        $"Custom range axis: {eventName} norm={normalized01:F4} range=[{lo}-{hi}] data={value}");
                }

                TrySendSimEvent(eventName, value);
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "ACTEX-E202", $"Error sending custom range axis value: {eventName}", ex);
            }
        }

        /// <summary>
        /// Resolves an <c>L:Name</c> / <c>LVAR:Name</c> command to its
        /// <c>L:</c>-prefixed variable name. Null means the command is NOT a direct variable
        /// command — including any compound values (a <c>|</c> means the value
        /// string could be an RPN code, which must never be reinterpreted as a
        /// variable name).
        /// </summary>
        private static string? CustomRangeVarName(string eventName)
        {
            if (string.IsNullOrWhiteSpace(eventName))
                return null;
            var value = eventName.Trim();
            // Any '|' rejects the whole command before the prefixes are looked at.
            if (value.Contains('|'))
                return null;
            // An L: command is returned exactly as given, with its original letter case.
            if (value.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
                return value;
            if (value.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase))
            {
                // The LVAR: prefix is five characters. For example, "LVAR:Foo" and "LVAR:L:Foo"
                // both give "L:Foo", while "LVAR:A:X" or an empty name yields null.
                var name = value[5..].Trim();
                if (name.Length == 0 || name.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
                    return null;
                return name.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ? name : "L:" + name;
            }
            return null;
        }

        /// <summary>
        /// Sets a B: type event (for 3D animations, they're always mouse params)
        /// Supports normalized 0..1 input with optional custom output range (outputMin..outputMax).
        /// B: events ALWAYS use mouse params ("0" to "1" for boolean, or custom range for real number axis).
        /// If outputMin/outputMax are provided, normalized input is scaled to that range.
        /// </summary>
        public static void SendBEventAxisValue(string bEventName, double normalized01, double? outputMin = null, double? outputMax = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(bEventName))
                    return;

                var bName = bEventName.Trim();
                if (bName.StartsWith("B:", StringComparison.OrdinalIgnoreCase))
                {
                    bName = bName.Substring(2);
                }

                // Map normalized 0..1 to custom output range if provided, else use 0..1 direct
                double outputValue;
                // If either bound is set, the range path is used, with a missing min taken as 0
                // and a missing max as 1.
                if (outputMin.HasValue || outputMax.HasValue)
                {
                    double oMin = outputMin ?? 0.0;
                    double oMax = outputMax ?? 1.0;
                    outputValue = oMin + ((oMax - oMin) * System.Math.Clamp(normalized01, 0.0, 1.0));
                    // Rounding depends only on oMax. For example, 0..3 with norm 0.5 gives 1.5,
                    // which rounds to 2, while 0..1 keeps fractions.
                    if (oMax > 1.0)
                    {
                        // Real-number range — round to integer for discrete animations (0, 1, 2, 3, ...)
                        outputValue = System.Math.Round(outputValue);
                    }
                }
                else
                {
                    outputValue = System.Math.Clamp(normalized01, 0.0, 1.0);
                }

                HcLog.Trace(MODULE_ID, $"[AE] B: axis direct: {bName} payload={outputValue:F4}");
                // This blocks the calling thread until the bridge answers.
                var ok = BridgeService.SetBVarAsync(bName, outputValue).ConfigureAwait(false).GetAwaiter().GetResult();
                if (!ok && _logger != null)
                {
                    _logger.LogWarning(MODULE_ID, "ACTEX-W210", $"B: axis value not delivered (bridge rejected or timed out): {bName}");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "ACTEX-E210", $"Error sending B: axis value: {bEventName}", ex);
            }
        }

        /// <summary>
        /// Sends an RPN (Reverse Polish Notation) compound code via the Local Variables bridge
        /// using its <c>execute_rpn</c> command.
        ///
        /// RPN syntax example: 16383 (x) 1.034825 (*) (>A:PARTIAL PITCH PERCENT, number)
        ///
        /// Special placeholders, substituted here before dispatch:
        /// - {VALUE} = normalized 0..1 input based on axis range
        /// - {VALUEPCT} = normalized * 100
        /// - {VALUE16383} = normalized * 16383 (canonical axis range)
        /// </summary>
        public static void SendRpnAxisValue(string? rpnExpression, double normalized01)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(rpnExpression))
                    return;

                // Compute placeholder values
                double normClamped = System.Math.Clamp(normalized01, 0.0, 1.0);
                // Rounding here is half-to-even. For example, norm 0.5 gives 8191.5, which becomes
                // 8192, with {VALUEPCT} "50.00" and {VALUE} "0.500000".
                int value16383 = (int)System.Math.Round(normClamped * 16383.0);
                double valuePct = normClamped * 100.0;

                // Substitute placeholders into RPN code
                var substitutedCode = rpnExpression
                    .Replace("{VALUE16383}", value16383.ToString(CultureInfo.InvariantCulture))
                    .Replace("{VALUEPCT}", valuePct.ToString("F2", CultureInfo.InvariantCulture))
                    .Replace("{VALUE}", normClamped.ToString("F6", CultureInfo.InvariantCulture));

                HcLog.Trace(MODULE_ID, $"[AE] RPN axis: norm={normalized01:F4} -> code: {substitutedCode}");

                // Dispatch via Local Variables bridge execute_rpn command
                var ok = BridgeService.ExecuteRpnAsync(substitutedCode, 1500).ConfigureAwait(false).GetAwaiter().GetResult();
                if (!ok && _logger != null)
                {
                    _logger.LogWarning(MODULE_ID, "ACTEX-W220", $"RPN axis not delivered (bridge rejected or timed out): {substitutedCode}");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "ACTEX-E220", $"Error executing RPN axis: {rpnExpression}", ex);
            }
        }

        /// <summary>
        /// Returns the action unchanged; conditional actions are not resolved here.
        /// </summary>
        private static ButtonBindingStore.ActionSpec ResolveConditional(
            ButtonBindingStore.ActionSpec spec)
        {
            return spec;
        }

        /// <summary>
        /// Executes chained actions sequentially (side effects only, no button press).
        /// Used for chain steps after the first action.
        /// </summary>
        public static void ExecuteChainOnly(ButtonBindingStore.ActionSpec spec)
        {
            RunChain(spec, Execute, true, true);
        }

        /// <summary>
        /// Returns true when this action's press-down can safely repeat while the
        /// physical button is held.
        /// </summary>
        public static bool IsHoldRepeatable(ButtonBindingStore.ActionSpec? spec)
        {
            if (spec == null) return false;
            // A null spec and every kind not listed, including vJoy buttons, are not repeatable.
            switch (spec.Kind)
            {
                case ButtonBindingStore.ActionKind.SimConnect:
                case ButtonBindingStore.ActionKind.Keyboard:
                case ButtonBindingStore.ActionKind.DcsCommand:
                case ButtonBindingStore.ActionKind.XPlaneCommand:
                    return true;
                default:
                    return false;
            }
        }
        private static void LogWarningOnce(string key, string code, string message)
        {
            // TryAdd lets each key log at most once for the life of the process.
            if (_loggedOnce.TryAdd(key, 0))
                _logger?.LogWarning(MODULE_ID, code, message);
        }

        // Held-step classification reads only Kind, VJoyDeviceId and VJoyButtonNumber.
        public static bool IsHeldVJoyStep(ButtonBindingStore.ActionSpec? action, int holdMs)
        {
            // A held vJoy step needs a positive hold time. A zero hold is handled as an ordinary
            // press.
            return action != null
                && holdMs > 0
                && action.Kind == ButtonBindingStore.ActionKind.VJoyButton;
        }

        public static void PressHeldVJoyStep(ButtonBindingStore.ActionSpec action)
        {
            try
            {
                // vJoy button ON, with any chain.
                VJoyService.Instance.SetButton(action.VJoyDeviceId, action.VJoyButtonNumber, true);
                // The chain runs only after the button is on. If SetButton throws, the chain is
                // skipped.
                ExecuteChainOnly(action);
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "ACTEX-E402", "Error pressing held vJoy step", ex);
            }
        }

        // Intentionally triggers NO chain: a chain belongs to the action's own
        // press, not to the end of its hold.
        public static void ReleaseHeldVJoyStep(ButtonBindingStore.ActionSpec action)
        {
            try
            {
                VJoyService.Instance.SetButton(action.VJoyDeviceId, action.VJoyButtonNumber, false);
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "ACTEX-E403", "Error releasing held vJoy step", ex);
            }
        }
    }
}
