/*
 * Holds the per-device state of an input session and builds it when the session is created. The
 * constructor runs in a fixed order. It sizes the per-button arrays to the button count plus eight
 * slots per POV, then loads the axis calibrations and rescales them to the reader's current range.
 * Next it resolves the profile inheritance chain and the layer device key, which give the button
 * and axis scope IDs. Only then does it compile one binding per slot. Per-button state lives in
 * parallel arrays indexed by sparse button index, and InitializeArrays reallocates them all
 * together.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;

using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Hardware;
using HangarControl.Services.SimConnect;

using SharpDX.DirectInput;


namespace HangarControl.Services
{
    public sealed partial class GlobalInputRuntime : IDisposable
    {
        private sealed partial class Session : IDisposable
        {
            private readonly IgnoredButtonsStore _ignoredStore = new();
            private HashSet<int> _ignoredButtons = new();

            private int _tpGeneration = -1;
            private string _tpPath = "";
            private bool[] _tpLatch = Array.Empty<bool>();
            private HashSet<int> _tpHandover = new();

            /// <summary>
            /// Keys are compared case-insensitively, so "Flag" and "flag" set the same entry.
            /// </summary>
            private readonly Dictionary<string, bool> _userFlags = new(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Holds one entry per sparse button slot, and its Length decides how many slots
            /// CompileAllBindings compiles.
            /// </summary>
            private CompiledBinding[] _compiledBindings = Array.Empty<CompiledBinding>();
            private object[] _lastBindingRef = Array.Empty<object>();
            private ButtonType[] _buttonTypes = Array.Empty<ButtonType>();
            private int[] _unknownFrameCount = Array.Empty<int>();
            /// <summary>
            /// The arrays from here on are parallel per-button state that InitializeArrays
            /// reallocates to the same length, so one index means the same button in each of them.
            /// </summary>
            private bool[] _prev = Array.Empty<bool>();
            private bool[] _debounced = Array.Empty<bool>();
            private bool[] _hwLast = Array.Empty<bool>();
            private bool[] _buttonBaselineSet = Array.Empty<bool>();
            private long[] _hwChangeTicks = Array.Empty<long>();
            private bool[] _isEncoderButton = Array.Empty<bool>();
            private int[] _lastBurstCount = Array.Empty<int>();

            /// <summary>
            /// This is keyed by int rather than sized per button, so InitializeArrays leaves its
            /// entries in place.
            /// </summary>
            private readonly Dictionary<int, long> _knobLastClickTicks = new();

            private long[] _pressStart = Array.Empty<long>();
            private bool[] _longFired = Array.Empty<bool>();
            private long[] _lastTapReleaseTicks = Array.Empty<long>();
            private bool[] _waitingForSecondTap = Array.Empty<bool>();
            private bool[] _doubleTapFired = Array.Empty<bool>();
            /// <summary>
            /// InitializeArrays fills every slot with long.MaxValue, so no tick comparison against
            /// it comes due until a real time is stored.
            /// </summary>
            private long[] _nextRepeatTicks = Array.Empty<long>();

            private long[] _holdPendingTicks = Array.Empty<long>();

            // Hold sequence cursor state. _holdSeqIndex[i] == -1 means "not in sequence" (flat-rate hold).
            private int[] _holdSeqIndex = Array.Empty<int>();
            private long[] _holdSeqNextTicks = Array.Empty<long>();

            /// <summary>
            /// These hold the spec and optional step list captured for a held button; the list
            /// entries are nullable and start as null.
            /// </summary>
            private ButtonBindingStore.ActionSpec[] _heldHoldSpec = Array.Empty<ButtonBindingStore.ActionSpec>();
            private List<ButtonBindingStore.SequenceStep>?[] _heldHoldSeq = Array.Empty<List<ButtonBindingStore.SequenceStep>?>();

            private string[] _heldKeyboardChord = Array.Empty<string>();

            private string[] _pendingDcsRelease = Array.Empty<string>();

            /// <summary>
            /// Unlike the plain arrays, these are concurrent dictionaries keyed by int, so they can
            /// be read and written from different threads without the session taking a lock.
            /// </summary>
            private readonly ConcurrentDictionary<int, (long Tick, int Gen, string? TraceId)> _dcsArm = new();

            private readonly ConcurrentDictionary<int, (uint vjIndex, uint raw, long heldToTicks)> _heldVJoy = new();
            private readonly ConcurrentDictionary<int, ButtonBindingStore.MouseActionKind> _heldMouse = new();

            private bool[] _pendingBrakeRelease = Array.Empty<bool>();
            private bool[] _suppressShortOnRelease = Array.Empty<bool>();
            private string[] _buttonAxisSuppressVar = Array.Empty<string>();
            /// <summary>
            /// Variable names are compared case-insensitively.
            /// </summary>
            private readonly HashSet<string> _suppressedAxisVars = new(StringComparer.OrdinalIgnoreCase);

            private bool[] _shortFiredThisTap = Array.Empty<bool>();

            private long[] _shortBurstReleaseTicks = Array.Empty<long>();
            private string[] _queuedReleaseChord = Array.Empty<string>();

            private int[] _currentStepIndex = Array.Empty<int>();
            private bool[] _stepModeUsed = Array.Empty<bool>();

            private int _seenSpawnGen = DcsSpawnGeneration;

            private RetryEntry[] _retryQueue = Array.Empty<RetryEntry>();
            /// <summary>
            /// InitializeArrays sets every slot to -1 instead of leaving it at 0.
            /// </summary>
            private int[] _queuedReleaseGen = Array.Empty<int>();

            private long[] _postReleaseLockUntil = Array.Empty<long>();

            private int[] _missedPulses = Array.Empty<int>();
            private bool[] _pulseInjected = Array.Empty<bool>();

            private long[] _lastRealReleaseTicks = Array.Empty<long>();
            private long[] _lastRetrySuccessTicks = Array.Empty<long>();

            private long[] _nextAllowedShortTicks = Array.Empty<long>();
            private long[] _nextAllowedReleaseTicks = Array.Empty<long>();

            /// <summary>
            /// These generation counters are zeroed for every slot whenever InitializeArrays runs.
            /// </summary>
            private int[] _edgeGen = Array.Empty<int>();
            private int[] _shotShortGen = Array.Empty<int>();
            private int[] _shotLongGen = Array.Empty<int>();
            private int[] _shotReleaseGen = Array.Empty<int>();
            private long[] _heldChordHardReleaseTicks = Array.Empty<long>();
            private bool[] _seqRunning = Array.Empty<bool>();
            private int[] _seqVersion = Array.Empty<int>();

            /// <summary>
            /// InitializeArrays gives each slot its own list. _seqQueueGate is the lock object kept
            /// next to these queues.
            /// </summary>
            private List<(string chord, long due)>[] _seqReleaseQueue = Array.Empty<List<(string chord, long due)>>();
            private readonly object _seqQueueGate = new();
            /// <summary>
            /// This has a fixed size of 256 and, unlike the per-button arrays, is not resized by
            /// InitializeArrays.
            /// </summary>
            private readonly ThrottleEntry[] _throttleCache = new ThrottleEntry[256];
            /// <summary>
            /// Each duration is converted to ticks once per session. Release debounce (80 ms) is
            /// longer than press debounce (30 ms).
            /// </summary>
            private readonly long _shortBurstTicksConst = MsToTicks(ShortBurstMs);
            private readonly long _longBurstTicksConst = MsToTicks(180);
            private readonly long _pressDebounceTicks = MsToTicks(30);
            private readonly long _releaseDebounceTicks = MsToTicks(80);
            private readonly long _postReleaseLockoutTicks = MsToTicks(40);
            private readonly long _shortCooldownTicks = MsToTicks(120);
            /// <summary>
            /// The constructor sizes this to the raw button count only, so it has no entries for
            /// POV slots.
            /// </summary>
            private int[] _burstsScratch = Array.Empty<int>();
            private readonly AxisBindingStore _axisStore = new AxisBindingStore();

            // Axis edge-trigger latches, keyed by axis sparse index.
            private readonly Dictionary<int, Dictionary<int, bool>> _rangeLatch = new Dictionary<int, Dictionary<int, bool>>();
            /// <summary>
            /// Each entry records an axis, a threshold percentage and the side the axis was on, so
            /// a crossing can be told apart from staying past the threshold.
            /// </summary>
            private readonly HashSet<(int SparseIndex, int ThresholdPct, bool WasAbove)> _thresholdLatch = new HashSet<(int SparseIndex, int ThresholdPct, bool WasAbove)>();

            private double[] _lastAxisPct = Array.Empty<double>();

            private readonly HashSet<int> _reverseEngagedAxes = new HashSet<int>();

            /// <summary>
            /// InitializeArrays does not allocate these three arrays, so they keep whatever length
            /// they had before.
            /// </summary>
            private int[] _centerEvidence = Array.Empty<int>();
            private bool[] _sawNegative = Array.Empty<bool>();
            private bool[] _decidedCenter = Array.Empty<bool>();

            /// <summary>
            /// Stores the last integer value sent for each axis and variable pair.
            /// </summary>
            private readonly Dictionary<(int SparseIndex, string VarName), int> _lastAxisIntSent = new();

            private readonly CalibrationStore _calStore = new();
            private readonly List<(string chord, long dueTicks)> _axisReleaseQueue = new();

            /// <summary>
            /// The two delayed queues pair each chord or burst with the tick at which it becomes
            /// due.
            /// </summary>
            private readonly List<(string chord, long dueTicks)> _delayedPressQueue = new();
            private readonly List<(int idx, ButtonBindingStore.ActionSpec burstSpec, long dueTicks)> _delayedShortQueue = new();

            // Cached calibrations mapped by source index.
            private Dictionary<int, CalibrationStore.AxisCal> _calibrationCache = new();

            private string _layerDeviceKey = "";
            /// <summary>
            /// Scope IDs for the inherited profiles. The button and axis lists are derived from
            /// this one by RebuildLayerAwareInheritance.
            /// </summary>
            private Guid[] _inheritanceScopedIds = Array.Empty<Guid>();
            private Guid[] _inheritanceButtonScopedIds = Array.Empty<Guid>();
            private Guid[] _inheritanceAxisScopedIds = Array.Empty<Guid>();

            /// <summary>
            /// The steps depend on each other. Arrays must exist before bindings compile, the base
            /// scope must be set before the layer key resolves, and the layer key must be known
            /// before the layer-aware scopes are rebuilt.
            /// </summary>
            public Session(Guid deviceId, DirectInputReader reader, ButtonBindingStore store, GlobalInputRuntime owner, Guid activeProfileId)
            {
                _deviceId = deviceId;
                _bindingKey = reader.GetBindingKey();
                _reader = reader;
                _store = store;
                _owner = owner;
                _activeProfileId = activeProfileId;

                HcLog.Trace(MODULE_ID,
                    $"[SESSION] Created new session: Device={deviceId:D}, Profile={activeProfileId:D}");

                // A negative button count from the reader is treated as zero.
                var buttonCount = Math.Max(0, reader.ButtonCount);
                var povCount = 0;
                // The POV count is clamped to 0..4, and any exception from the reader leaves it at
                // 0.
                try { povCount = Math.Max(0, Math.Min(4, reader.PovCount)); } catch { }
                // Each POV takes eight slots after the buttons, so 32 buttons and 2 POVs give 32 +
                // 2*8 = 48 slots.
                var maxSparseButton = buttonCount + povCount * 8;
                InitializeArrays(maxSparseButton);
                _burstsScratch = new int[buttonCount];

                // Calibrations are loaded before any binding is compiled, using the device ID set
                // above.
                LoadCalibrations();

                _baseScopedId = ScopedIds.ForDevice(_activeProfileId, _bindingKey);
                var chain = ProfileInheritanceService.Instance.GetInheritanceChain(_activeProfileId);
                // The chain's first entry is skipped, and a chain with one entry or none gives an
                // empty array.
                _inheritanceScopedIds = chain.Count > 1
                    ? chain.Skip(1).Select(pid => ScopedIds.ForDevice(pid, _bindingKey)).ToArray()
                    : Array.Empty<Guid>();

                _layerDeviceKey = ResolveLayerDeviceKeyWithInheritance();
                _activeButtonScopedId = DeviceLayerGate.ResolveButtonScopedId(_layerDeviceKey, _baseScopedId);
                _activeAxisScopedId = DeviceLayerGate.ResolveAxisScopedId(_layerDeviceKey, _baseScopedId);
                // The resolved IDs are also stored as the last resolved values, so later
                // comparisons start from the current scope.
                _lastResolvedButtonScopedId = _activeButtonScopedId;
                _lastResolvedAxisScopedId = _activeAxisScopedId;
                // This reads _layerDeviceKey, so it must follow the layer key resolution above.
                RebuildLayerAwareInheritance();
                // This must run after InitializeArrays, because it compiles one binding per slot
                // of _compiledBindings, and after the scopes above, which it resolves bindings in.
                CompileAllBindings(activeProfileId);
                // Condition sim variables are subscribed after compilation, which has already
                // picked out the bindings.
                PreSubscribeConditionSimVars();
                // This waits at most ActiveBurstMs for the refresh. A timeout or any exception is
                // ignored, so construction never fails here.
                try { SimConnectService.Instance.SimVarReader.RequestUpdateAllAsync().Wait(ActiveBurstMs); } catch { }
            }

            /// <summary>
            /// Returns the key of the device that has an enabled, non-default layer:
            /// the primary device's own key if it has one, otherwise the first inherited
            /// profile's key that has one. Falls back to the primary device's own key
            /// when no enabled layers exist anywhere in the chain.
            /// </summary>
            private string ResolveLayerDeviceKeyWithInheritance()
            {
                // One store instance serves every lookup in the search below.
                var store = new DeviceLayerStore();
                bool HasEnabledLayers(string key)
                {
                    var cfg = store.LoadConfig(key);
                    // A missing config or a null layer list counts as having no layers, and
                    // default layers never count.
                    return cfg?.Layers != null && cfg.Layers.Any(l => l.Enabled && !l.IsDefault);
                }
                var primaryKey = DeviceLayerStore.KeyFromScopedId(_baseScopedId);
                if (HasEnabledLayers(primaryKey)) return primaryKey;
                // Inherited keys are tried in chain order, and the first one with an enabled
                // non-default layer wins.
                for (var i = 0; i < _inheritanceScopedIds.Length; i++)
                {
                    var key = DeviceLayerStore.KeyFromScopedId(_inheritanceScopedIds[i]);
                    if (HasEnabledLayers(key)) return key;
                }
                return primaryKey;
            }

            /// <summary>
            /// Recomputes the active layer's inheritance scope IDs and FallThroughToDefault
            /// flag from the currently-selected layer on the runtime's key device.
            /// </summary>
            private void RebuildLayerAwareInheritance()
            {
                var activeLayer = DeviceLayerGate.GetActiveLayer(_layerDeviceKey);
                // Fall-through is on only for a non-default layer that asks for it. With no active
                // layer it is off.
                _lastFallThrough = activeLayer != null && !activeLayer.IsDefault && activeLayer.FallThroughToDefault;
                _inheritanceButtonScopedIds = DeviceLayerStore.BuildFallbackScopedIds(
                    _baseScopedId, _inheritanceScopedIds, activeLayer, includeParentBasesWhenStandalone: true);
                // In ButtonsOnly mode the axes ignore the layer's fallback list and use the plain
                // inheritance chain. In every other case they share the button list.
                _inheritanceAxisScopedIds = activeLayer != null && activeLayer.Mode == DeviceLayerStore.LayerMode.ButtonsOnly
                    ? _inheritanceScopedIds
                    : _inheritanceButtonScopedIds;
            }

            /// <summary>
            /// Rescales each calibration's bounds from the range it was captured at to the
            /// reader's current effective range, and re-saves the result when anything changed.
            /// </summary>
            private IReadOnlyList<CalibrationStore.AxisCal> MigrateCalibrationRanges(IReadOnlyList<CalibrationStore.AxisCal>? cals)
            {
                try
                {
                    var native = _reader?.NativeAxisRanges;
                    var effective = _reader?.EffectiveAxisRanges;
                    // With no reader, no range data or no effective ranges, the input list is
                    // returned unchanged.
                    if (native == null || effective == null || effective.Count == 0)
                        return cals!;

                    var migrated = new List<CalibrationStore.AxisCal>(cals!.Count);
                    var anyChanged = false;

                    foreach (var c in cals)
                    {
                        // An axis with no effective range known keeps its calibration as stored.
                        if (!effective.TryGetValue(c.SourceIndex, out var eff))
                        {
                            migrated.Add(c);
                            continue;
                        }

                        var effRange = eff.Max - eff.Min;
                        // A zero or negative effective range cannot be rescaled to, so the entry
                        // is kept.
                        if (effRange <= 0)
                        {
                            migrated.Add(c);
                            continue;
                        }

                        // A calibration already tagged with the current maximum is taken as
                        // migrated.
                        if (c.CapturedMax == eff.Max)
                        {
                            migrated.Add(c);
                            continue;
                        }

                        int capMin, capMax;
                        // A positive CapturedMax means the bounds were recorded against
                        // 0..CapturedMax.
                        if (c.CapturedMax > 0)
                        {
                            capMin = 0;
                            capMax = c.CapturedMax;
                        }
                        else if (native.TryGetValue(c.SourceIndex, out var nat) && nat.Max > nat.Min)
                        {
                            capMin = nat.Min;
                            capMax = nat.Max;
                        }
                        else
                        {
                            // Keep the stored min/max and only tag them with the current range.
                            migrated.Add(c with { CapturedMax = eff.Max });
                            anyChanged = true;
                            continue;
                        }

                        // No actual change; still bump CapturedMax to keep the tag current.
                        if (capMin == eff.Min && capMax == eff.Max)
                        {
                            migrated.Add(c with { CapturedMax = eff.Max });
                            anyChanged = true;
                            continue;
                        }

                        // Worked example: captured 0..1023, effective 0..65535 and stored 100..900
                        // give a scale of about 64.06, so the new bounds are round(6406.16) = 6406
                        // and round(57655.4) = 57655.
                        var scale = (double)effRange / (capMax - capMin);
                        var newMin = (int)Math.Round((c.Min - capMin) * scale) + eff.Min;
                        var newMax = (int)Math.Round((c.Max - capMin) * scale) + eff.Min;
                        // Both bounds are clamped into the effective range, because stored values
                        // outside the captured range can map past it.
                        newMin = Math.Clamp(newMin, eff.Min, eff.Max);
                        newMax = Math.Clamp(newMax, eff.Min, eff.Max);
                        // If clamping collapses or inverts the bounds, the full effective range is
                        // used instead.
                        if (newMax <= newMin) { newMin = eff.Min; newMax = eff.Max; }

                        _owner._logger?.LogVerbose(MODULE_ID, "GIR-CAL-MIGRATE", $"Axis[{c.SourceIndex}] calibration rescaled " +
                            $"{c.Min}..{c.Max} " +
                            $"({capMin}..{capMax}) -> {newMin}..{newMax} " +
                            $"({eff.Min}..{eff.Max})");

                        migrated.Add(c with
                        {
                            Min = newMin,
                            Max = newMax,
                            CapturedMax = eff.Max,
                        });
                        anyChanged = true;
                    }

                    // When nothing changed, the original list is returned and nothing is saved.
                    if (!anyChanged) return cals;

                    // Re-save so subsequent runs don't migrate again.
                    try { _calStore.Save(_deviceId, migrated); } catch { }
                    // A failed save is ignored, so the same migration runs again on the next load.
                    return migrated;
                }
                catch (Exception ex)
                {
                    // Any failure in migration falls back to the unmigrated list, so calibrations
                    // still load.
                    _owner._logger?.LogWarning(MODULE_ID, "GIR-CAL-MIGRATE-ERR", $"Calibration range migration failed for device {_deviceId}: {ex.Message}");
                    return cals!;
                }
            }

            /// <summary>
            /// Fills the calibration cache keyed by source index, and runs range migration only
            /// when at least one calibration was stored.
            /// </summary>
            private void LoadCalibrations()
            {
                try
                {
                    // The cache is cleared first, so a reload never keeps entries from an earlier
                    // load.
                    _calibrationCache.Clear();
                    var cals = _calStore.Load(_deviceId);
                    if (cals != null && cals.Count > 0)
                    {
                        cals = MigrateCalibrationRanges(cals);
                        foreach (var c in cals)
                        {
                            // If two calibrations share a source index, the later one overwrites
                            // the earlier.
                            _calibrationCache[c.SourceIndex] = c;
                        }
                        HcLog.Trace(MODULE_ID, $"[Session] Loaded {_calibrationCache.Count} calibration(s) for device {_deviceId:D}");
                        _owner._logger?.LogVerbose(MODULE_ID, "GIR-CAL-LOAD", $"Loaded {_calibrationCache.Count} axis calibration(s) for device {_deviceId}");
                    }
                }
                catch (Exception ex)
                {
                    HcLog.Trace(MODULE_ID, $"[Session] Failed to load calibrations: {ex.Message}");
                    _owner._logger?.LogError(MODULE_ID, "GIR-E-CAL", "Failed to load axis calibrations", ex);
                    // The cache is emptied on failure, so a partial load is never used.
                    _calibrationCache.Clear();
                }
            }

            /// <summary>
            /// Replaces every per-button array with a new one of length n. All earlier per-button
            /// state is discarded, and the compiled bindings must be rebuilt afterwards.
            /// </summary>
            private void InitializeArrays(int n)
            {
                // End any in-flight holds before the per-button state is replaced.
                EndAllHolds(false);
                _prev = new bool[n]; _debounced = new bool[n]; _hwLast = new bool[n];
                _buttonBaselineSet = new bool[n]; _hwChangeTicks = new long[n]; _isEncoderButton = new bool[n]; _lastBurstCount = new int[n];
                _buttonTypes = new ButtonType[n];
                _unknownFrameCount = new int[n];
                // New default entries replace the old compiled bindings, so slots stay uncompiled
                // until RecompileBinding runs for them.
                _compiledBindings = new CompiledBinding[n];
                _lastBindingRef = new object[n];
                _pressStart = new long[n]; _longFired = new bool[n];
                _lastTapReleaseTicks = new long[n]; _waitingForSecondTap = new bool[n]; _doubleTapFired = new bool[n];
                _nextRepeatTicks = new long[n]; for (int i = 0; i < n; i++) _nextRepeatTicks[i] = long.MaxValue;
                // Hold rapid-fire dispatch state: edge marker + sequence cursor.
                _holdPendingTicks = new long[n];
                // Every slot starts at -1, which is the flat-rate hold state.
                _holdSeqIndex     = new int[n]; for (int i = 0; i < n; i++) _holdSeqIndex[i] = -1;
                _holdSeqNextTicks = new long[n];
                _heldHoldSpec     = new ButtonBindingStore.ActionSpec[n];
                _heldHoldSeq      = new List<ButtonBindingStore.SequenceStep>?[n];
                _heldKeyboardChord = new string[n];
                _pendingBrakeRelease         = new bool[n];
                _suppressShortOnRelease      = new bool[n];
                _buttonAxisSuppressVar       = new string[n];
                _shortFiredThisTap           = new bool[n];
                _shortBurstReleaseTicks      = new long[n];
                _queuedReleaseChord          = new string[n];
                _queuedReleaseGen            = new int[n];
                // Every slot starts at -1 instead of the default 0.
                for (int i = 0; i < n; i++) _queuedReleaseGen[i] = -1;
                _retryQueue = new RetryEntry[n];
                _lastRetrySuccessTicks       = new long[n];
                _postReleaseLockUntil        = new long[n];
                _missedPulses                = new int[n];
                _pulseInjected               = new bool[n];
                _lastRealReleaseTicks        = new long[n];
                _nextAllowedShortTicks       = new long[n];
                _nextAllowedReleaseTicks     = new long[n];
                _edgeGen                     = new int[n];
                _shotShortGen                = new int[n];
                _shotLongGen                 = new int[n];
                _shotReleaseGen              = new int[n];
                _currentStepIndex            = new int[n];
                _stepModeUsed                = new bool[n];
                _heldChordHardReleaseTicks   = new long[n];
                _seqRunning                  = new bool[n];
                _seqVersion                  = new int[n];
                _seqReleaseQueue             = new List<(string chord, long due)>[n];
                // Each slot gets its own list, so queues for different buttons never share
                // storage.
                for (int i = 0; i < n; i++) _seqReleaseQueue[i] = new List<(string chord, long due)>();
            }

            private void CompileAllBindings(Guid activeProfileId)
            {
                // One binding is compiled per slot, covering the POV slots as well as the buttons.
                for (int i = 0; i < _compiledBindings.Length; i++)
                {
                    RecompileBinding(i, activeProfileId);
                }

                HcLog.Trace(MODULE_ID, $"[Session] Pre-compiled {_compiledBindings.Length} button bindings for device {_deviceId}");
            }
        }
    }
}
