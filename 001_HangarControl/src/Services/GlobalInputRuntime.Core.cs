using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using HangarControl.Devices.Keyboard;
using HangarControl.Diagnostics.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Hardware;
using HangarControl.Services.Input;
using HangarControl.Services.SimConnect;
using HangarControl.Services.VJoy;
using SharpDX.DirectInput;

namespace HangarControl.Services
{
    /// <summary>
    /// The runtime's shared pieces: the singleton, timing constants, the compiled form of a
    /// button binding, and the small records the sessions keep per button.
    /// </summary>
    public sealed partial class GlobalInputRuntime
    {
        private static readonly Lazy<GlobalInputRuntime> s_instance = new(() => new GlobalInputRuntime());
        public static GlobalInputRuntime Instance => s_instance.Value;

        /// <summary>Re-sends switch positions to the sim when a flight starts (UI setting).</summary>
        public static bool SyncSwitchesOnFlightStart { get; set; }

        /// <summary>A press held this long is a long press unless the binding sets its own minimum.</summary>
        private const int LongPressMs = 500;
        /// <summary>Repeat interval of a continuous hold.</summary>
        private const int ContinuousHoldMs = 32;
        /// <summary>Repeat interval of a hold without its own repeat time.</summary>
        private const int ShortBurstMs = 50;
        /// <summary>Delay before a pulsed DCS command's release goes out.</summary>
        private const int ReleaseAfterShortDelayMs = 50;

        /// <summary>A button's bindings, read once from the store into the form the poll loop uses.</summary>
        private sealed class CompiledBinding
        {
            public ButtonBindingStore.ActionSpec? Short { get; set; }
            public ButtonBindingStore.ActionSpec? Long { get; set; }
            public ButtonBindingStore.ActionSpec? Release { get; set; }
            public ButtonBindingStore.ActionSpec? Hold { get; set; }
            public ButtonBindingStore.ActionSpec? DoubleTap { get; set; }

            public bool HoldContinuous { get; set; } = true;
            public int HoldRepeatMs { get; set; } = ShortBurstMs;
            public int LongPressMinMs { get; set; } = LongPressMs;
            public int DoubleTapWindowMs { get; set; } = 300;
            public int ShortPressMaxMs { get; set; } = 500;

            public List<ButtonBindingStore.SequenceStep>? Sequence { get; set; }
            public List<ButtonBindingStore.ActionSpec>? Step { get; set; }

            /// <summary>Per slot: 0 single action, 1 sequence, 2 step, 3 toggle sequence.</summary>
            public int ShortActionMode { get; set; }
            public int LongActionMode { get; set; }
            public int DoubleTapActionMode { get; set; }
            public int ReleaseActionMode { get; set; }
            public int HoldActionMode { get; set; }

            public List<ButtonBindingStore.SequenceStep>? ShortSequence { get; set; }
            public List<ButtonBindingStore.SequenceStep>? LongSequence { get; set; }
            public List<ButtonBindingStore.SequenceStep>? DoubleTapSequence { get; set; }
            public List<ButtonBindingStore.SequenceStep>? ReleaseSequence { get; set; }
            public List<ButtonBindingStore.SequenceStep>? HoldSequence { get; set; }

            public List<ButtonBindingStore.ActionSpec>? ShortStep { get; set; }
            public List<ButtonBindingStore.ActionSpec>? LongStep { get; set; }
            public List<ButtonBindingStore.ActionSpec>? DoubleTapStep { get; set; }
            public List<ButtonBindingStore.ActionSpec>? ReleaseStep { get; set; }
            public List<ButtonBindingStore.ActionSpec>? HoldStep { get; set; }

            public List<ButtonBindingStore.SequenceStep>? ShortToggleOnSeq { get; set; }
            public List<ButtonBindingStore.SequenceStep>? ShortToggleOffSeq { get; set; }
            public List<ButtonBindingStore.SequenceStep>? LongToggleOnSeq { get; set; }
            public List<ButtonBindingStore.SequenceStep>? LongToggleOffSeq { get; set; }
            public List<ButtonBindingStore.SequenceStep>? DoubleTapToggleOnSeq { get; set; }
            public List<ButtonBindingStore.SequenceStep>? DoubleTapToggleOffSeq { get; set; }
            public List<ButtonBindingStore.SequenceStep>? ReleaseToggleOnSeq { get; set; }
            public List<ButtonBindingStore.SequenceStep>? ReleaseToggleOffSeq { get; set; }
            public List<ButtonBindingStore.SequenceStep>? HoldToggleOnSeq { get; set; }
            public List<ButtonBindingStore.SequenceStep>? HoldToggleOffSeq { get; set; }

            public bool ShortResetStep { get; set; }
            public bool LongResetStep { get; set; }
            public bool DoubleTapResetStep { get; set; }
            public bool ReleaseResetStep { get; set; }
            public bool HoldResetStep { get; set; }

            public ButtonBindingStore.ConditionSpec? ShortGate { get; set; }
            public ButtonBindingStore.ConditionSpec? LongGate { get; set; }
            public ButtonBindingStore.ConditionSpec? DoubleTapGate { get; set; }
            public ButtonBindingStore.ConditionSpec? ReleaseGate { get; set; }
            public ButtonBindingStore.ConditionSpec? HoldGate { get; set; }

            /// <summary>A slot runs a toggle sequence when its mode is 3 and it has an on or off sequence.</summary>
            public bool ShortToggleSeq => IsToggle(ShortActionMode, ShortToggleOnSeq, ShortToggleOffSeq);
            public bool LongToggleSeq => IsToggle(LongActionMode, LongToggleOnSeq, LongToggleOffSeq);
            public bool DoubleTapToggleSeq => IsToggle(DoubleTapActionMode, DoubleTapToggleOnSeq, DoubleTapToggleOffSeq);
            public bool ReleaseToggleSeq => IsToggle(ReleaseActionMode, ReleaseToggleOnSeq, ReleaseToggleOffSeq);
            public bool HoldToggleSeq => IsToggle(HoldActionMode, HoldToggleOnSeq, HoldToggleOffSeq);

            /// <summary>False when no slot has an action, a sequence, steps or a toggle sequence.</summary>
            public bool HasAnyAction =>
                Short != null || Long != null || Release != null || Hold != null || DoubleTap != null
                || Sequence?.Count > 0 || Step?.Count > 0
                || ShortSequence?.Count > 0 || LongSequence?.Count > 0 || DoubleTapSequence?.Count > 0
                || ReleaseSequence?.Count > 0 || HoldSequence?.Count > 0
                || ShortStep?.Count > 0 || LongStep?.Count > 0 || DoubleTapStep?.Count > 0
                || ReleaseStep?.Count > 0 || HoldStep?.Count > 0
                || ShortToggleSeq || LongToggleSeq || DoubleTapToggleSeq || ReleaseToggleSeq || HoldToggleSeq;

            private static bool IsToggle(int mode, List<ButtonBindingStore.SequenceStep>? on, List<ButtonBindingStore.SequenceStep>? off)
                => mode == 3 && (on?.Count > 0 || off?.Count > 0);
        }

        /// <summary>How a button behaves; every button starts Unknown.</summary>
        private enum ButtonType
        {
            Unknown,
        }

        /// <summary>A conditional action waiting for its conditions, re-checked every IntervalMs until TimeoutMs.</summary>
        private sealed class RetryEntry
        {
            public ButtonBindingStore.ActionSpec Action { get; set; } = null!;
            public long StartTicks { get; set; }
            public long NextCheckTicks { get; set; }
            public int IntervalMs { get; set; }
            public int TimeoutMs { get; set; }
            public int OriginButtonIndex { get; set; }
        }

        /// <summary>Last time a key fired, for the short repeat throttle.</summary>
        private struct ThrottleEntry
        {
            public string Key;
            public long LastTicks;
        }

        /// <summary>A keyboard chord and/or button that switches an axis on and off.</summary>
        internal sealed class AxisToggleBinding
        {
            public Guid AxisDeviceId { get; init; }
            public int AxisIndex { get; init; }
            public string? KeyboardChord { get; init; }
            public Guid? ButtonDeviceId { get; init; }
            public int? ButtonIndex { get; init; }
        }

        private static readonly object _toggleBindingsLock = new();
        private static readonly List<AxisToggleBinding> _axisToggleBindings = new();

        /// <summary>A held chord the release edge never came for is let go after this long.</summary>
        private const int HeldChordSafetyMs = 2000;
        /// <summary>Encoder clicks counted as missed are capped here.</summary>
        private const int MaxMissedPulses = 8;
        /// <summary>Frames near the middle before an axis counts as centred.</summary>
        private const int ConfirmFrames = 20;

        /// <summary>The Short slot's action modes (ShortActionMode values).</summary>
        private static class ShortActionModeKind
        {
            public const int Normal = 0;
        }

        private static volatile bool _logAxisEvents;
        private static volatile bool _logVerboseDebug;

        private static readonly object _zoneClaimLock = new();
        private static readonly HashSet<string> _zoneClaimed = new(StringComparer.Ordinal);

        /// <summary>Disabled axes as "deviceId:axisIndex".</summary>
        private static readonly object _disabledAxesLock = new();
        private static readonly HashSet<string> _disabledAxes = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Buttons currently held on any device, as reported by the sessions.</summary>
        private static readonly ConcurrentDictionary<(Guid DeviceId, int ButtonIndex), byte> _heldButtons = new();

        /// <summary>A reverser engaged by a held button, keyed per device, axis and reverse event.</summary>
        internal sealed class ActiveReverser
        {
            public Guid ButtonDeviceId { get; init; }
            public int ButtonIndex { get; init; }
            public string Event { get; init; } = "";
            public int LastSent { get; set; } = int.MinValue;
        }

        private static readonly ConcurrentDictionary<string, ActiveReverser> _activeReversers = new(StringComparer.Ordinal);

        /// <summary>Treats a WinWing controller by name, or by its WinWing vendor id (4098).</summary>
        private static bool IsWinWingDevice(DeviceInstance x) =>
            (x.ProductName ?? "").IndexOf("WINWING", StringComparison.OrdinalIgnoreCase) >= 0
            || (x.ProductName ?? "").IndexOf("WINCTRL", StringComparison.OrdinalIgnoreCase) >= 0
            || (x.InstanceName ?? "").IndexOf("WINWING", StringComparison.OrdinalIgnoreCase) >= 0
            || (x.InstanceName ?? "").IndexOf("WINCTRL", StringComparison.OrdinalIgnoreCase) >= 0
            || GetWinWingProductId(x) > 0;

        /// <summary>The product id from a WinWing DirectInput product GUID; 0 when it is not one.</summary>
        private static int GetWinWingProductId(DeviceInstance x) =>
            HardwareId.ParseFromDeviceId(x.ProductGuid.ToString()) is { VendorId: 0x4098 } hw ? hw.ProductId : 0;

        /// <summary>
        /// Watches the keyboard chords bound to axis toggles while the runtime runs; a chord going
        /// down toggles its axes once.
        /// </summary>
        private static class AxisToggleKeyboardHook
        {
            private static readonly object s_gate = new();
            private static Timer? s_timer;
            private static bool s_started;
            private static List<(string Chord, List<int> Modifiers, int MainKey)> s_chords = new();
            private static readonly HashSet<string> s_down = new(StringComparer.OrdinalIgnoreCase);
            private static int s_polling;

            public static void Start()
            {
                lock (s_gate) s_started = true;
                Refresh();
            }

            public static void Stop()
            {
                lock (s_gate)
                {
                    s_started = false;
                    s_timer?.Dispose();
                    s_timer = null;
                    s_down.Clear();
                }
            }

            /// <summary>Re-reads the chords from the toggle registry.</summary>
            public static void Refresh()
            {
                var chords = new List<(string, List<int>, int)>();
                lock (_toggleBindingsLock)
                {
                    foreach (var b in _axisToggleBindings)
                        if (!string.IsNullOrWhiteSpace(b.KeyboardChord)
                            && SendKeyParser.TryParse(b.KeyboardChord, out var mods, out var main))
                            chords.Add((b.KeyboardChord!, mods, main));
                }
                lock (s_gate)
                {
                    s_chords = chords;
                    if (s_started && chords.Count > 0)
                        s_timer ??= new Timer(_ => Poll(), null, 0, 25);
                    else
                    {
                        s_timer?.Dispose();
                        s_timer = null;
                    }
                }
            }

            private static void Poll()
            {
                if (Interlocked.Exchange(ref s_polling, 1) == 1) return;
                try
                {
                    foreach (var (chord, mods, main) in s_chords)
                    {
                        bool down = KeyboardProvider.IsPhysicallyDown(main) && mods.All(KeyboardProvider.IsPhysicallyDown);
                        bool edge = false;
                        lock (s_gate)
                        {
                            if (down) edge = s_down.Add(chord);
                            else s_down.Remove(chord);
                        }
                        if (edge) CheckAxisToggleBindingsKeyboard(chord);
                    }
                }
                catch (Exception ex) { HcLog.Trace(MODULE_ID, $"[GIR] Axis toggle key poll failed: {ex.Message}"); }
                finally { Interlocked.Exchange(ref s_polling, 0); }
            }
        }

        private sealed partial class Session
        {
            private readonly Guid _deviceId;
            private readonly Guid _bindingKey;
            private readonly DirectInputReader _reader;
            private readonly ButtonBindingStore _store;
            private readonly GlobalInputRuntime _owner;
            private Guid _activeProfileId;

            private Guid _baseScopedId;
            private Guid _activeButtonScopedId;
            private Guid _activeAxisScopedId;
            private Guid _lastResolvedButtonScopedId;
            private Guid _lastResolvedAxisScopedId;
            private bool _lastFallThrough;
            private bool _buttonsBlockedByLayer;

            private bool _primed;
            private bool _graceAnchored;
            private long _primeCompletedTicks;
            private bool _switchSyncPending;
            private long _nextIgnoredRefreshTicks;

            private HangarControl.Services.TacPad.TacPadBridge.DeviceRules? _tpRules;
            private bool _tpActive;
            private int _tpPhysCount;
            private long _tpNextReportTicks;

            private bool _accelRepeat;
            private bool _encoderClickFire;
            private int _throttleCacheIndex;

            private bool _disposed;

            public Guid DeviceId => _deviceId;

            /// <summary>Switch positions are sent to the sim on the next poll after the start-up grace.</summary>
            public void RequestSwitchSync() => _switchSyncPending = true;

            /// <summary>Mirrors a flag the runtime changed into this session.</summary>
            public void SetFlag(string name, bool value) => _userFlags[name] = value;

            // ---- conditions ---------------------------------------------------------------

            /// <summary>The shared condition evaluator; button tests read the live sessions.</summary>
            private bool EvaluateConditionRecursive(ButtonBindingStore.ConditionSpec? condition, Guid deviceId)
                => _owner.EvaluateInjectedCondition(condition, deviceId);

            private static string FormatCondition(ButtonBindingStore.ConditionSpec? c)
            {
                if (c == null) return "(none)";
                string text = c.Flag != null ? $"FLAG {c.Flag.Name}={c.Flag.ExpectedValue}"
                    : c.LVar != null ? $"{c.LVar.Name} {c.LVar.Op} {c.LVar.Value}"
                    : $"Button[{c.DeviceId},#{c.ButtonIndex}] {(c.RequireHeld ? "Held" : "Not held")}";
                if (c.Negate) text = "NOT " + text;
                if (c.SubConditions is { Count: > 0 } subs)
                    text = "(" + string.Join($" {c.LogicOperator} ", new[] { text }.Concat(subs.Select(FormatCondition))) + ")";
                return text;
            }

            /// <summary>Sim variable subscriptions that differ only in case are one subscription.</summary>
            private sealed class NameUnitComparer : IEqualityComparer<(string Name, string Unit)>
            {
                public bool Equals((string Name, string Unit) a, (string Name, string Unit) b) =>
                    string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(a.Unit, b.Unit, StringComparison.OrdinalIgnoreCase);

                public int GetHashCode((string Name, string Unit) v) =>
                    HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(v.Name ?? ""),
                                     StringComparer.OrdinalIgnoreCase.GetHashCode(v.Unit ?? ""));
            }

            internal static string DetermineUnit(string simVarName) => FlagRuntimeService.DetermineUnit(simVarName);

            /// <summary>Last values read for L:Vars used in conditions; refreshed in the background.</summary>
            internal static readonly ConcurrentDictionary<string, double> _lvarConditionCache = new(StringComparer.OrdinalIgnoreCase);
            private static readonly ConcurrentDictionary<string, byte> s_lvarRefreshPending = new(StringComparer.OrdinalIgnoreCase);

            /// <summary>At most one background read per L:Var at a time; a failed read keeps the old value.</summary>
            internal static void ScheduleLVarConditionRefresh(string name)
            {
                if (!s_lvarRefreshPending.TryAdd(name, 0)) return;
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    try { _lvarConditionCache[name] = await BridgeService.GetAsync(name).ConfigureAwait(false); }
                    catch { }
                    finally { s_lvarRefreshPending.TryRemove(name, out _); }
                });
            }

            /// <summary>Negative retry settings are not valid and fall back to the defaults.</summary>
            private static void ApplyRetryDefaultsToAction(ButtonBindingStore.ActionSpec? spec)
            {
                if (spec == null) return;
                if (spec.ConditionRetryIntervalMs < 0) spec.ConditionRetryIntervalMs = 1000;
                if (spec.ConditionRetryTimeoutMs < 0) spec.ConditionRetryTimeoutMs = 60000;
            }

            // ---- sequences and toggles ----------------------------------------------------

            /// <summary>
            /// Runs a sequence on its own thread: each step waits its delay, then fires; keyboard
            /// steps are pressed and released by the poll loop after their hold (or a short pulse).
            /// A newer run on the same button (a bumped _seqVersion) stops it at the next step.
            /// </summary>
            private void FireSequenceWithPulse(int i, List<ButtonBindingStore.SequenceStep>? seq)
            {
                var steps = seq?.Where(s => s != null).ToList();
                if (steps == null || steps.Count == 0 || i >= _seqRunning.Length) return;
                int version = _seqVersion[i];
                _seqRunning[i] = true;
                var worker = new Thread(() =>
                {
                    try
                    {
                        foreach (var step in steps)
                        {
                            if (_disposed || _seqVersion[i] != version) break;
                            if (step.DelayMs > 0) Thread.Sleep(step.DelayMs);
                            if (_disposed || _seqVersion[i] != version) break;
                            var action = step.Action;
                            if (action == null || action.Kind == ButtonBindingStore.ActionKind.Pause) continue;

                            if (action.Kind == ButtonBindingStore.ActionKind.Keyboard && !string.IsNullOrWhiteSpace(action.KeyboardChord))
                            {
                                KeyboardSender.PressChord(action.KeyboardChord);
                                ActionExecutor.ExecuteChainOnly(action);
                                long due = Stopwatch.GetTimestamp() + MsToTicks(step.HoldMs > 0 ? Math.Min(step.HoldMs, 60000) : ShortBurstMs);
                                lock (_seqQueueGate) _seqReleaseQueue[i].Add((action.KeyboardChord, due));
                                continue;
                            }

                            ActionExecutor.Execute(action);
                            if (step.HoldMs > 0)
                            {
                                Thread.Sleep(step.HoldMs);
                                ActionExecutor.ExecuteStepRelease(action);
                            }
                            else if (action.Kind == ButtonBindingStore.ActionKind.DcsCommand && action.DcsPulse
                                     && !string.IsNullOrWhiteSpace(action.SimEvent) && !ActionExecutor.UsesDcsRelative(action))
                            {
                                Thread.Sleep(ReleaseAfterShortDelayMs);
                                ActionExecutor.TrySendDcsRelease(action.SimEvent);
                            }
                        }
                    }
                    catch (Exception ex) { HcLog.Trace(MODULE_ID, $"[SEQ] Button {i}: sequence failed: {ex.Message}"); }
                    finally
                    {
                        try { if (_seqVersion[i] == version) _seqRunning[i] = false; } catch { }
                    }
                })
                { IsBackground = true, Name = "GIR-Sequence", Priority = ThreadPriority.BelowNormal };
                worker.Start();
            }

            /// <summary>
            /// Toggle mode (3): even presses run the on sequence, odd presses the off sequence; a
            /// side without a sequence fires steps[0] (on) or steps[1] (off). False when the slot
            /// is not in toggle mode.
            /// </summary>
            private bool TryFireToggleSequence(int i, int mode,
                List<ButtonBindingStore.SequenceStep>? onSeq, List<ButtonBindingStore.SequenceStep>? offSeq,
                List<ButtonBindingStore.ActionSpec>? steps, long nowTicks)
            {
                if (mode != 3 || !(onSeq?.Count > 0 || offSeq?.Count > 0)) return false;
                int state = _currentStepIndex[i] % 2;
                var seq = state == 0 ? onSeq : offSeq;
                if (seq != null && seq.Count > 0)
                {
                    if (!_seqRunning[i])
                    {
                        _seqVersion[i]++;
                        lock (_seqQueueGate) _seqReleaseQueue[i].Clear();
                        FireSequenceWithPulse(i, seq);
                    }
                }
                else if (steps != null && state < steps.Count)
                {
                    var resolved = EvaluateAction(steps[state], _deviceId, i, nowTicks);
                    if (resolved != null)
                    {
                        if (resolved.Kind == ButtonBindingStore.ActionKind.Keyboard && !string.IsNullOrWhiteSpace(resolved.KeyboardChord))
                            SendChordDebounced(resolved.KeyboardChord!, nowTicks, resolved);
                        else
                            ExecuteSimDebounced(resolved, nowTicks);
                    }
                }
                _currentStepIndex[i] = (_currentStepIndex[i] + 1) % 2;
                return true;
            }

            // ---- held outputs -------------------------------------------------------------

            /// <summary>
            /// A vJoy button or mouse button action is held from the press to the release edge
            /// instead of being tapped. False when the action is neither.
            /// </summary>
            private bool TryHoldVJoy(ButtonBindingStore.ActionSpec spec, int i)
            {
                if (spec.Kind == ButtonBindingStore.ActionKind.VJoyButton)
                {
                    ReleaseHeldVJoy(i);
                    VJoyService.Instance.SetButton(spec.VJoyDeviceId, spec.VJoyButtonNumber, true);
                    _heldVJoy[i] = (spec.VJoyDeviceId, spec.VJoyButtonNumber, Stopwatch.GetTimestamp() + MsToTicks(VJoyMinHoldMs));
                    ActionExecutor.ExecuteChainOnly(spec);
                    return true;
                }
                if (spec.Kind == ButtonBindingStore.ActionKind.Mouse && MouseOutputService.IsButton(spec.MouseAction))
                {
                    ReleaseHeldVJoy(i);
                    MouseOutputService.Press(spec.MouseAction);
                    _heldMouse[i] = spec.MouseAction;
                    ActionExecutor.ExecuteChainOnly(spec);
                    return true;
                }
                return false;
            }

            /// <summary>Lets go of the vJoy or mouse button this button holds; a vJoy press is kept at least VJoyMinHoldMs.</summary>
            private void ReleaseHeldVJoy(int i)
            {
                if (_heldMouse.TryRemove(i, out var mouse))
                {
                    try { MouseOutputService.Release(mouse); } catch { }
                }
                if (!_heldVJoy.TryRemove(i, out var held)) return;
                long wait = held.heldToTicks - Stopwatch.GetTimestamp();
                if (wait <= 0)
                {
                    try { VJoyService.Instance.SetButton(held.vjIndex, held.raw, false); } catch { }
                    return;
                }
                _ = System.Threading.Tasks.Task.Delay((int)Math.Ceiling(wait * 1000.0 / Stopwatch.Frequency)).ContinueWith(_ =>
                {
                    // A new press of the same vJoy button during the wait keeps it down.
                    if (_heldVJoy.Values.Any(v => v.vjIndex == held.vjIndex && v.raw == held.raw)) return;
                    try { VJoyService.Instance.SetButton(held.vjIndex, held.raw, false); } catch { }
                });
            }

            /// <summary>Arms the release of a pulsed DCS command, sent on the button's release.</summary>
            private void ArmDcsRelease(int i, string commandId)
            {
                if (i < 0 || i >= _pendingDcsRelease.Length || string.IsNullOrWhiteSpace(commandId)) return;
                _pendingDcsRelease[i] = commandId;
                _dcsArm[i] = (Stopwatch.GetTimestamp(), i < _edgeGen.Length ? _edgeGen[i] : 0, null);
            }

            /// <summary>
            /// Sends an armed DCS release; a release that follows its press too quickly waits until
            /// the press has lasted ReleaseAfterShortDelayMs, so DCS sees it.
            /// </summary>
            private void SendDcsReleaseHeldMin(int i, string commandId)
            {
                long heldMs = _dcsArm.TryRemove(i, out var arm)
                    ? (long)((Stopwatch.GetTimestamp() - arm.Tick) * 1000.0 / Stopwatch.Frequency)
                    : ReleaseAfterShortDelayMs;
                if (heldMs >= ReleaseAfterShortDelayMs) ActionExecutor.TrySendDcsRelease(commandId);
                else ScheduleDcsAutoRelease(commandId, (int)(ReleaseAfterShortDelayMs - heldMs));
            }

            // ---- holds --------------------------------------------------------------------

            /// <summary>Ends the sim hold begun for this button, if any.</summary>
            private void EndRememberedHold(int i)
            {
                if (i >= _heldHoldSpec.Length || _heldHoldSpec[i] == null) return;
                var spec = _heldHoldSpec[i];
                _heldHoldSpec[i] = null!;
                if (!(spec.Kind == ButtonBindingStore.ActionKind.Keyboard && !string.IsNullOrWhiteSpace(spec.KeyboardChord)))
                    ActionExecutor.EndHold(spec);
                _nextRepeatTicks[i] = long.MaxValue;
            }

            /// <summary>Ends every step of this button's hold sequence that was begun.</summary>
            private void EndRememberedHoldSequence(int i)
            {
                if (i >= _heldHoldSeq.Length || _heldHoldSeq[i] is not { } seq) return;
                int begun = Math.Max(0, Math.Min(_holdSeqIndex[i], seq.Count));
                for (int d = 0; d < begun; d++)
                {
                    var action = seq[d]?.Action;
                    if (action == null || action.Kind is ButtonBindingStore.ActionKind.None or ButtonBindingStore.ActionKind.Pause) continue;
                    if (action.Kind == ButtonBindingStore.ActionKind.Keyboard && !string.IsNullOrWhiteSpace(action.KeyboardChord))
                    {
                        try { KeyboardSender.ReleaseChord(action.KeyboardChord); } catch { }
                    }
                    else ActionExecutor.EndHold(action);
                }
                _heldHoldSeq[i] = null;
                _holdSeqIndex[i] = -1;
                _holdSeqNextTicks[i] = 0;
                _nextRepeatTicks[i] = long.MaxValue;
            }

            /// <summary>
            /// Ends the sim holds and hold sequences of every button; with resetButtons the press
            /// state is cleared too, so no gesture carries over.
            /// </summary>
            private void EndAllHolds(bool resetButtons)
            {
                for (int i = 0; i < _heldHoldSpec.Length; i++)
                {
                    try
                    {
                        EndRememberedHold(i);
                        EndRememberedHoldSequence(i);
                        _holdPendingTicks[i] = 0;
                        if (!resetButtons) continue;
                        _pressStart[i] = 0;
                        _longFired[i] = false;
                        _waitingForSecondTap[i] = false;
                        _nextRepeatTicks[i] = long.MaxValue;
                    }
                    catch (Exception ex) { HcLog.Trace(MODULE_ID, $"[Session] Ending hold {i} failed: {ex.Message}"); }
                }
            }

            // ---- axes ---------------------------------------------------------------------

            /// <summary>Grows the per-axis state to the reader's axis count; new axes have no previous value.</summary>
            private void EnsureAxisArrays(int count)
            {
                if (_lastAxisPct.Length >= count) return;
                int old = _lastAxisPct.Length;
                Array.Resize(ref _lastAxisPct, count);
                for (int a = old; a < count; a++) _lastAxisPct[a] = double.NaN;
                Array.Resize(ref _centerEvidence, count);
                Array.Resize(ref _sawNegative, count);
                Array.Resize(ref _decidedCenter, count);
            }

            /// <summary>Flight-control axes rest in the middle.</summary>
            private static bool LooksCenteredSimEvent(string? simEvent)
            {
                var e = (simEvent ?? "").ToUpperInvariant();
                return e.Contains("AILERON") || e.Contains("ELEVATOR") || e.Contains("RUDDER") || e.Contains("STEER");
            }

            /// <summary>Identifies an axis segment by its settings, which stay the same while the binding is unchanged.</summary>
            private static int SegmentFingerprint(object seg)
            {
                var hash = new HashCode();
                foreach (var p in seg.GetType().GetProperties())
                {
                    if (p.GetIndexParameters().Length > 0) continue;
                    var v = p.GetValue(seg);
                    if (v is null || v is string || v.GetType().IsPrimitive || v is Enum || v is decimal || v is Guid)
                        hash.Add(v);
                }
                return hash.ToHashCode();
            }

            private static double ParametricSigmoid01(double t, double curvePercent) => AxisMath.ParametricSigmoid01(t, curvePercent);
        }
    }
}
