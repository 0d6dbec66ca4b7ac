/*
 * Stores per-device button bindings in one JSON file under the user's application data folder. A
 * process-wide memory cache held in static fields serves every read, so all instances share it. A
 * cache younger than two seconds is returned as is. An older cache is still returned at once,
 * while a single background task compares the file's stamp with the one recorded at the last read
 * or write and re-reads only on a mismatch. Writes serialize, re-parse and write the root under an
 * I/O lock, then replace the cache and bump a generation counter so disk reads started earlier
 * cannot overwrite newer memory. A root whose read failed carries a flag, and saving it is
 * refused, so the file is not written over from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading;

namespace HangarControl.Services.ControlBindings
{
    /// <summary>
    /// Every instance computes the same file path and all cache and lock state is static, so
    /// instances are interchangeable and always see the same cached root.
    /// </summary>
    public class ButtonBindingStore
    {
        /// <summary>
        /// UTC time the cache was last filled or last confirmed against the disk; ReadRoot compares
        /// its age with CacheExpiryMs, and MinValue means it was never set.
        /// </summary>
        private static DateTime _cacheTime = DateTime.MinValue;
        /// <summary>
        /// ReadRoot hands out this object itself, not a copy, so Save, Clear and the other mutators
        /// edit the live cache before they call WriteRoot.
        /// </summary>
        private static ButtonBindingStore.Root? _cachedRoot;

        /// <summary>
        /// All static cache fields are read and written only under this lock; when both locks are
        /// needed, _ioLock is taken first and this one inside it.
        /// </summary>
        private static readonly object _cacheLock = new();
        /// <summary>
        /// Serializes whole disk passes (ReadFromDiskAndCache and the writing part of WriteRoot) so
        /// a read and a write in this process never overlap.
        /// </summary>
        private static readonly object _ioLock = new();
        /// <summary>
        /// Past this age ReadRoot still returns the cached root but also starts a background check
        /// of the file.
        /// </summary>
        private const int CacheExpiryMs = 2000;

        // _cacheGeneration increments on every cache-mutating save and is used to skip stale disk reads that finish after a save.
        private static long _cacheGeneration;

        // _refreshInFlight guards the background refresh task against accumulating on every UI poll tick during a slow disk operation.
        private static int _refreshInFlight;

        // _lastGoodJson holds the last successfully parsed file content, used as a fallback.
        private static string? _lastGoodJson;

        // _coldReadRetryAfterTicks throttles startup cold-read retries. Without this every UI caller would retry the file read on every tick while a sharing violation persists.
        private static long _coldReadRetryAfterTicks;
        /// <summary>
        /// After a failed read, cold reads within this window return a LoadFailed root without
        /// touching the disk.
        /// </summary>
        private const int ColdReadRetryMs = 750;

        // _diskStamp identifies what the memory cache is holding. A stamp that no longer matches the file on disk means something else wrote the file.
        private static BindingFileStamp _diskStamp;

        /// <summary>
        /// Deserializes with the shared options and replaces a null Devices (from a file containing
        /// "Devices": null) with an empty dictionary so callers can index it without checks; used
        /// for disk loads, for the re-parse check in WriteRoot and for the last-good fallback.
        /// </summary>
        private static Root ParseRoot(string json)
        {
            var root = System.Text.Json.JsonSerializer.Deserialize<Root>(json, s_json);
            if (root != null)
            {
                root.Devices ??= new();
            }
            return root!;
        }

        /// <summary>
        /// The same options are used for writing, reading and the deep copy in CopyBinding, so the
        /// property shapes stay consistent across all three; with no enum converter set, enums are
        /// written as numbers.
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions s_json = new() { WriteIndented = true, IgnoreReadOnlyProperties = false };

        private static readonly System.Reflection.PropertyInfo _sequenceProperty = typeof(ButtonBinding).GetProperty("Sequence")!;
        private static readonly System.Reflection.PropertyInfo _holdProperty = typeof(ButtonBinding).GetProperty("Hold")!;
        private static readonly System.Reflection.PropertyInfo _holdRepeatProperty = typeof(ButtonBinding).GetProperty("HoldRepeatMs")!;

        /// <summary>
        /// Set once in the constructor; it also serves as the key for bulk-write holds, file stamps
        /// and throttled log messages.
        /// </summary>
        private readonly string _path;

        /// <summary>
        /// Values are stored in the file as numbers, so changing an existing number changes the
        /// meaning of saved bindings; only new members with new numbers can be added without that
        /// effect.
        /// </summary>
        public enum ActionKind
        {
            None = 0,
            Keyboard = 1,
            SimConnect = 2,
            StreamDeckPageNav = 3,
            XPlaneCommand = 4,
            XPlaneDataRef = 5,
            DcsCommand = 6,
            SetFlag = 7,
            ClearFlag = 8,
            ToggleFlag = 9,
            EnableAxis = 10,
            DisableAxis = 11,
            ToggleAxis = 12,
            Pause = 13,
            SetHcVar = 14,
            IncrementHcVar = 15,
            DecrementHcVar = 16,
            ReverseThrust = 17,
            VJoyButton = 18,
            VJoyAxis = 19,
            ProgressiveAxis = 20,
            RunExecutable = 21,
            SendNetwork = 22,
            TouchPanelPageNav = 23,
            TacPadControls = 24,
            Mouse = 25
        }

        /// <summary>
        /// Stored in ActionSpec.EvaluationMode; an action that never sets it gets FirstMatch, the
        /// zero value.
        /// </summary>
        public enum ConditionEvaluationMode
        {
            FirstMatch,
            AllMatch,
            Priority
        }

        /// <summary>
        /// What a mouse emulation action does while its button is held.
        /// </summary>
        public enum MouseActionKind
        {
            /// <summary>
            /// Like ActionKind, these values are persisted as numbers, so the explicit numbering
            /// must stay stable.
            /// </summary>
            LeftButton = 0,
            RightButton = 1,
            MiddleButton = 2,
            BackButton = 3,
            ForwardButton = 4,
            ScrollUp = 5,
            ScrollDown = 6,
            MoveX = 7,
            MoveY = 8
        }

        /// <summary>
        /// One action of any kind; a single flat class carries the fields for every kind, and Kind
        /// decides which of them matter. On save, Clean wipes some fields that do not apply to the
        /// kind, and CleanCircularReferences walks AltAction, ConditionalActions and
        /// ChainedActions.
        /// </summary>
        public sealed class ActionSpec
        {
            public ActionKind Kind { get; set; }
            public string? KeyboardChord { get; set; }
            public string? SimEvent { get; set; }
            public string? DisplayName { get; set; }
            public double? SimData { get; set; }
            public string? SimDataSourceVar { get; set; }
            public string? SimDataSourceUnits { get; set; }
            public double SimDataOffset { get; set; }

            public string? FlagName { get; set; }

            public string? HcVarName { get; set; }
            public double? HcVarValue { get; set; }

            public double? HcVarMin { get; set; }
            public double? HcVarMax { get; set; }

            public string? PageId { get; set; }
            public bool IsNextPage { get; set; }
            public bool IsPreviousPage { get; set; }

            public string? TargetDeviceId { get; set; }

            public ActionSpec? AltAction { get; set; }

            /// <summary>
            /// Starts as an empty list, so it is null only when a file says so or
            /// CleanCircularReferences cuts it.
            /// </summary>
            public List<ConditionalAction>? ConditionalActions { get; set; } = new();

            public Guid? AxisDeviceId { get; set; }
            public int? AxisIndex { get; set; }

            public ConditionEvaluationMode EvaluationMode { get; set; }

            public bool DcsSimTimedHold { get; set; }

            public bool KeyboardHold { get; set; }

            public bool DcsRelative { get; set; }

            public double DcsRelativeMin { get; set; }
            public double DcsRelativeMax { get; set; } = 1;

            public bool DcsRelativeWrap { get; set; }

            public bool DcsPulse { get; set; } = true;

            public string? ReverseThrustProfileJson { get; set; }
            public bool ReverseThrustDisengage { get; set; }

            public uint VJoyDeviceId { get; set; } = 1;
            public uint VJoyButtonNumber { get; set; } = 1;

            /// <summary>
            /// The default 0x30 is the id that ToDisplayCore shows as the X axis.
            /// </summary>
            public ushort VJoyAxisId { get; set; } = 0x30;
            public int VJoyAxisValue { get; set; } = 16384;

            /// <summary>What this mouse action does while the button is held.</summary>
            public MouseActionKind MouseAction { get; set; }

            public double MouseSpeed { get; set; } = 50;

            public double MouseDeadZonePct { get; set; } = 8;

            public int ProgressiveAxisRampMs { get; set; } = 2000;
            public double ProgressiveAxisMaxValue { get; set; } = 1.0;
            public string? ProgressiveAxisEvent { get; set; }
            /// <summary>
            /// ToDisplayCore shows 0 as Snap, 1 as Hold and 2 as Ramp Down; any other value
            /// displays as "?".
            /// </summary>
            public int ProgressiveAxisReleaseMode { get; set; }
            public int ProgressiveAxisRampDownMs { get; set; } = 1000;

            public List<ActionSpec>? ChainedActions { get; set; }
            public int ChainDelayMs { get; set; }

            public int ConditionRetryIntervalMs { get; set; } = 1000;
            public int ConditionRetryTimeoutMs { get; set; } = 60000;

            public string? ExecutablePath { get; set; }

            public string? ExecutableArgs { get; set; }

            public string? ExecutableWorkingDir { get; set; }

            public int ExecutableWindowStyle { get; set; }

            /// <summary>
            /// Display treats 1 as TCP and every other value, including the default 0, as UDP.
            /// </summary>
            public int NetworkProtocol { get; set; }

            public string NetworkHost { get; set; } = "127.0.0.1";

            public int NetworkPort { get; set; }

            public string? NetworkPayload { get; set; }

            public bool NetworkAppendNewline { get; set; }

            public string? TouchPanelTargetId { get; set; }

            /// <summary>
            /// -1 and -2 are shown as next and previous page; any other value is a zero-based page
            /// number that is displayed plus one, so 0 reads "Go to Page 1".
            /// </summary>
            public int TouchPanelPageTarget { get; set; } = -1;

            /// <summary>
            /// Appends a count of the direct chained actions that are non-null and not None; nested
            /// chains are not counted. Example: a chain of two Keyboard actions and one None gives
            /// "Keyboard: Ctrl+A  (+2 more)".
            /// </summary>
            public string ToDisplay()
            {
                string display = ToDisplayCore();
                int extra = (this.ChainedActions?.Count(a => a != null && a.Kind != ActionKind.None)) ?? 0;
                if (extra > 0)
                {
                    return $"{display}  (+{extra} more)";
                }
                return display;
            }

            /// <summary>
            /// Tests kinds one after another; None, SimConnect, Pause and any kind not listed fall
            /// through to the generic sim-event text at the end.
            /// </summary>
            private string ToDisplayCore()
            {
                if (Kind == ActionKind.Keyboard)
                {
                    return string.IsNullOrWhiteSpace(KeyboardChord) ? "(no key)" : "Keyboard: " + KeyboardChord;
                }
                if (Kind == ActionKind.SetFlag)
                {
                    return "Set Flag: " + (FlagName ?? "(unnamed)");
                }
                if (Kind == ActionKind.ClearFlag)
                {
                    return "Clear Flag: " + (FlagName ?? "(unnamed)");
                }
                if (Kind == ActionKind.ToggleFlag)
                {
                    return "Toggle Flag: " + (FlagName ?? "(unnamed)");
                }
                if (Kind == ActionKind.SetHcVar)
                {
                    // A missing value shows as 0 for set and as 1 for increment and decrement.
                    return $"HC Var: {HcVarName ?? "?"} = {HcVarValue ?? 0}";
                }
                if (Kind == ActionKind.IncrementHcVar)
                {
                    return $"HC Var: {HcVarName ?? "?"} += {HcVarValue ?? 1}";
                }
                if (Kind == ActionKind.DecrementHcVar)
                {
                    return $"HC Var: {HcVarName ?? "?"} -= {HcVarValue ?? 1}";
                }
                if (Kind == ActionKind.EnableAxis)
                {
                    // A Guid's string is always 36 characters, so the first eight characters (the
                    // group before the first hyphen) are always available.
                    string deviceIdShort = AxisDeviceId?.ToString().Substring(0, 8) ?? "?";
                    return $"Enable Axis: Device {deviceIdShort} Axis {AxisIndex ?? -1}";
                }
                if (Kind == ActionKind.DisableAxis)
                {
                    string deviceIdShort = AxisDeviceId?.ToString().Substring(0, 8) ?? "?";
                    return $"Disable Axis: Device {deviceIdShort} Axis {AxisIndex ?? -1}";
                }
                if (Kind == ActionKind.ToggleAxis)
                {
                    string deviceIdShort = AxisDeviceId?.ToString().Substring(0, 8) ?? "?";
                    return $"Toggle Axis: Device {deviceIdShort} Axis {AxisIndex ?? -1}";
                }
                if (Kind == ActionKind.ReverseThrust)
                {
                    // Shows "Not configured" when the stored profile yields no preset name.
                    string preset = ReverseThrustProfile.FromJson(this.ReverseThrustProfileJson)?.PresetName ?? "Not configured";
                    string prefix = this.ReverseThrustDisengage ? "Reverse Thrust (Disengage): " : "Reverse Thrust: ";
                    return prefix + preset;
                }
                if (Kind == ActionKind.TacPadControls)
                {
                    return HangarControl.Services.TacPad.TacPadControlsAction.Describe(SimEvent);
                }
                if (Kind == ActionKind.TouchPanelPageNav)
                {
                    // A blank target id is labelled as applying to all panels.
                    string forWho = string.IsNullOrWhiteSpace(TouchPanelTargetId) ? " (all panels)" : "";
                    if (TouchPanelPageTarget == -1) return $"Touch Panel: Next Page{forWho}";
                    if (TouchPanelPageTarget == -2) return $"Touch Panel: Previous Page{forWho}";
                    return $"Touch Panel: Go to Page {TouchPanelPageTarget + 1}{forWho}";
                }
                if (Kind == ActionKind.StreamDeckPageNav)
                {
                    return "Stream Deck Page (not supported, bind something else)";
                }
                if (Kind == ActionKind.XPlaneCommand)
                {
                    return string.IsNullOrWhiteSpace(SimEvent) ? "(X-Plane command)" : "XP: " + SimEvent;
                }
                if (Kind == ActionKind.XPlaneDataRef)
                {
                    string path = !string.IsNullOrWhiteSpace(SimEvent) ? SimEvent : "(X-Plane DataRef)";
                    string value = SimData.HasValue ? $" = {SimData.Value}" : "";
                    return "XP: " + path + value;
                }
                if (Kind == ActionKind.DcsCommand)
                {
                    return string.IsNullOrWhiteSpace(SimEvent) ? "(DCS command)" : "DCS: " + SimEvent;
                }
                if (Kind == ActionKind.RunExecutable)
                {
                    // Only the file name is shown, so a path ending in tools\run.exe reads "Run:
                    // run.exe".
                    string trimmed = string.IsNullOrWhiteSpace(ExecutablePath) ? "(no path)" : System.IO.Path.GetFileName(ExecutablePath!);
                    return "Run: " + trimmed;
                }
                if (Kind == ActionKind.SendNetwork)
                {
                    string transport = NetworkProtocol == 1 ? "TCP" : "UDP";
                    string target = string.IsNullOrWhiteSpace(NetworkHost) ? "?" : NetworkHost;
                    return $"{transport} → {target}:{NetworkPort}";
                }
                if (Kind == ActionKind.VJoyButton)
                {
                    return $"vJoy: Device {VJoyDeviceId} Button {VJoyButtonNumber}";
                }
                if (Kind == ActionKind.Mouse)
                {
                    return "Mouse: " + MouseOutputService.Describe(MouseAction);
                }
                if (Kind == ActionKind.VJoyAxis)
                {
                    // Known ids map to axis names; any other id prints as two hex digits, so 0x3A
                    // reads "0x3A".
                    string axisName = VJoyAxisId switch
                    {
                        0x30 => "X",
                        0x31 => "Y",
                        0x32 => "Z",
                        0x33 => "RX",
                        0x34 => "RY",
                        0x35 => "RZ",
                        0x36 => "Slider",
                        0x37 => "Dial",
                        _ => $"0x{VJoyAxisId:X2}"
                    };
                    return $"vJoy: Device {VJoyDeviceId} {axisName} = {VJoyAxisValue}";
                }
                if (Kind == ActionKind.ProgressiveAxis)
                {
                    string evtName = !string.IsNullOrWhiteSpace(ProgressiveAxisEvent) ? ProgressiveAxisEvent! : "(not set)";
                    string mode = ProgressiveAxisReleaseMode switch { 0 => "Snap", 1 => "Hold", 2 => "Ramp Down", _ => "?" };
                    return $"Progressive Axis: {evtName} ({ProgressiveAxisRampMs}ms, {mode})";
                }
                // The generic form has two variants. With a source variable it shows an arrow and
                // any non-zero offset, so event E, variable V and offset 2 read "E ← V + 2".
                // Otherwise a SimData value is shown in parentheses.
                string simName = !string.IsNullOrWhiteSpace(SimEvent) ? SimEvent : "(sim event)";
                if (!string.IsNullOrWhiteSpace(this.SimDataSourceVar))
                {
                    string offsetPart = this.SimDataOffset == 0 ? "" : $" + {this.SimDataOffset}";
                    return $"{simName} ← {this.SimDataSourceVar}{offsetPart}";
                }
                string dataPart = SimData.HasValue ? $" ({SimData!.Value})" : "";
                return simName + dataPart;
            }
        }

        /// <summary>
        /// Pairs a condition with the action it guards; both may be null, and
        /// CleanCircularReferences skips entries whose Action is null.
        /// </summary>
        public sealed class ConditionalAction
        {
            public ConditionSpec? Condition { get; set; }
            public ActionSpec? Action { get; set; }
        }

        /// <summary>
        /// Holds optional button, LVar, SimVar and flag tests plus nested sub-conditions; this
        /// class only stores them and evaluates nothing.
        /// </summary>
        public class ConditionSpec
        {
            public Guid? DeviceId { get; set; }
            public int ButtonIndex { get; set; }
            public bool RequireHeld { get; set; } = true;
            public int RetryIntervalMs { get; set; } = 1000;
            public int RetryTimeoutMs { get; set; } = 60000;
            public LVarTest? LVar { get; set; }
            public SimVarTest? SimVar { get; set; }
            public FlagTest? Flag { get; set; }
            public LogicOp LogicOperator { get; set; }
            public bool PerConditionLogic { get; set; }
            public List<ConditionSpec>? SubConditions { get; set; }
            public bool Negate { get; set; }

            public enum LogicOp
            {
                And,
                Or
            }

            public sealed class LVarTest
            {
                public string Name { get; set; } = "";
                public double Value { get; set; }
                /// <summary>
                /// A test given only a name carries Op Ne with Value 0.
                /// </summary>
                public CompareOp Op { get; set; } = CompareOp.Ne;
            }

            public sealed class SimVarTest
            {
                public string Name { get; set; } = "";
                public string Units { get; set; } = "";
                public double Value { get; set; }
                public CompareOp Op { get; set; } = CompareOp.Ne;
            }

            public sealed class FlagTest
            {
                public string Name { get; set; } = "";
                public bool ExpectedValue { get; set; }
            }

            /// <summary>
            /// Stored as numbers like the other enums, so the member order must not change.
            /// </summary>
            public enum CompareOp
            {
                Eq,
                Ne,
                Gt,
                Lt,
                Ge,
                Le
            }
        }

        /// <summary>
        /// ToString uses the LVar form when an LVar test is present and the button form otherwise,
        /// whatever else is set. Example: DeviceId null, ButtonIndex 3 and RequireHeld true give
        /// "IF Button[,#3] Held → …".
        /// </summary>
        [Serializable]
        public sealed class ConditionalRow
        {
            public ConditionSpec? When { get; set; }
            public ActionSpec? Then { get; set; }

            public override string ToString()
            {
                if (When == null || Then == null)
                {
                    return "(incomplete)";
                }
                string whenStr = When.LVar != null
                    ? $"IF L:{When.LVar.Name} {When.LVar.Op} {When.LVar.Value}"
                    : $"IF Button[{When.DeviceId},#{When.ButtonIndex}] {(When.RequireHeld ? "Held" : "Not held")}";
                return $"{whenStr} → {Then.ToDisplay()}";
            }
        }

        /// <summary>
        /// All bindings for one button, matched by ButtonIndex within its device's list; Cleared
        /// marks a tombstone written by ClearWithTombstone. Each press type (short, long, double
        /// tap, release, hold) has its own action, mode, sequence, step list, toggle on/off
        /// sequences, reset flag and gate.
        /// </summary>
        [Serializable]
        public sealed class ButtonBinding
        {
            public int ButtonIndex { get; set; }
            public bool Cleared { get; set; }

            public ActionSpec? Short { get; set; }
            public ActionSpec? Long { get; set; }
            public ActionSpec? Release { get; set; }
            public ActionSpec? Hold { get; set; }

            public bool HoldContinuous { get; set; } = true;

            /// <summary>
            /// Hold-repeat interval (ms).
            /// </summary>
            public int HoldRepeatMs { get; set; } = 50;

            /// <summary>
            /// Save runs Clean and cycle-cutting over this list and Step, but not over the
            /// press-specific lists further down.
            /// </summary>
            public List<SequenceStep>? Sequence { get; set; }

            public List<ActionSpec>? Step { get; set; }

            public ActionSpec? DoubleTap { get; set; }
            /// <summary>How long to wait for a second press before firing a single.</summary>
            public int DoubleTapWindowMs { get; set; } = 300;

            /// <summary>Max hold time for short press.</summary>
            public int ShortPressMaxMs { get; set; } = 500;

            /// <summary>Min hold time for long press.</summary>
            public int LongPressMinMs { get; set; } = 1000;

            public int ShortActionMode { get; set; }
            public int LongActionMode { get; set; }
            public int DoubleTapActionMode { get; set; }
            public int ReleaseActionMode { get; set; }
            public int HoldActionMode { get; set; }

            public List<SequenceStep>? ShortSequence { get; set; }
            public List<SequenceStep>? LongSequence { get; set; }
            public List<SequenceStep>? DoubleTapSequence { get; set; }
            public List<SequenceStep>? ReleaseSequence { get; set; }
            public List<SequenceStep>? HoldSequence { get; set; }

            public List<ActionSpec>? ShortStep { get; set; }
            public List<ActionSpec>? LongStep { get; set; }
            public List<ActionSpec>? DoubleTapStep { get; set; }
            public List<ActionSpec>? ReleaseStep { get; set; }
            public List<ActionSpec>? HoldStep { get; set; }

            public List<SequenceStep>? ShortToggleOnSeq { get; set; }
            public List<SequenceStep>? ShortToggleOffSeq { get; set; }
            public List<SequenceStep>? LongToggleOnSeq { get; set; }
            public List<SequenceStep>? LongToggleOffSeq { get; set; }
            public List<SequenceStep>? DoubleTapToggleOnSeq { get; set; }
            public List<SequenceStep>? DoubleTapToggleOffSeq { get; set; }
            public List<SequenceStep>? ReleaseToggleOnSeq { get; set; }
            public List<SequenceStep>? ReleaseToggleOffSeq { get; set; }
            public List<SequenceStep>? HoldToggleOnSeq { get; set; }
            public List<SequenceStep>? HoldToggleOffSeq { get; set; }

            public bool ShortResetStep { get; set; }
            public bool LongResetStep { get; set; }
            public bool DoubleTapResetStep { get; set; }
            public bool ReleaseResetStep { get; set; }
            public bool HoldResetStep { get; set; }

            public ConditionSpec? ShortGate { get; set; }
            public ConditionSpec? LongGate { get; set; }
            public ConditionSpec? DoubleTapGate { get; set; }
            public ConditionSpec? ReleaseGate { get; set; }
            public ConditionSpec? HoldGate { get; set; }

            public string? Description { get; set; }
            public string? Category { get; set; }
            public List<string>? Tags { get; set; }
        }

        /// <summary>
        /// Save reaches Action only through the unprefixed Sequence list.
        /// </summary>
        [Serializable]
        public sealed class SequenceStep
        {
            public int DelayMs { get; set; }
            public int HoldMs { get; set; }
            public ActionSpec? Action { get; set; }
        }

        /// <summary>
        /// The whole file: each device GUID maps to the list of its button bindings.
        /// </summary>
        private sealed class Root
        {
            /// <summary>
            /// Marked JsonIgnore, so the flag never reaches the file and any root parsed from disk
            /// has it false; only ReadRoot's failure paths set it.
            /// </summary>
            [JsonIgnore]
            public bool LoadFailed { get; set; }

            public Dictionary<Guid, List<ButtonBinding>> Devices { get; set; } = new();
        }

        /// <summary>
        /// Creates the folder on every construction, which does nothing when it already exists, so
        /// later writes have a directory to land in.
        /// </summary>
        public ButtonBindingStore()
        {
            var dir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "HangarControl");
            System.IO.Directory.CreateDirectory(dir);
            _path = System.IO.Path.Combine(dir, "button-bindings.json");
        }
        /// <summary>
        /// Has three outcomes. A fresh cache is returned with no I/O. A stale cache is returned
        /// immediately while a background refresh starts. With no cache, either a throttled
        /// LoadFailed root comes back or the file is read synchronously. Any exception also yields
        /// a LoadFailed root and arms the throttle, so callers must not treat that empty root as
        /// the real content.
        /// </summary>
        private Root ReadRoot()
        {
            try
            {
                // The stale reference is captured inside the lock so it can be returned after the
                // lock is released.
                Root? snapshotRoot = null;

                // Fast path: fresh cache, no I/O.
                lock (_cacheLock)
                {
                    if (_cachedRoot != null)
                    {
                        var age = DateTime.UtcNow - _cacheTime;
                        if (age.TotalMilliseconds < CacheExpiryMs)
                        {
                            return _cachedRoot;
                        }
                        snapshotRoot = _cachedRoot;
                    }
                }

                if (snapshotRoot != null)
                {
                    // The caller gets the stale root without waiting; calls made while the refresh
                    // runs keep getting it too.
                    BeginBackgroundRefresh();
                    return snapshotRoot;
                }

                // Cold path: no cache at all (startup, or the file is locked, or the file never existed). Retries are throttled.
                var now = DateTime.UtcNow;
                // Interlocked.Read keeps this 64-bit read atomic against the Exchange in the catch
                // block, even on 32-bit processes.
                if (now.Ticks < Interlocked.Read(ref _coldReadRetryAfterTicks))
                {
                    return new Root { LoadFailed = true };
                }

                return ReadFromDiskAndCache();
            }
            catch (Exception ex)
            {
                HangarControl.Diagnostics.Services.HcLog.Trace("ButtonBindingStore", $"[ButtonBindingStore] Failed to read bindings: {ex.Message}");

                // Throttle the next cold read so UI callers do not retry the file read on every tick while the failure persists.
                Interlocked.Exchange(ref _coldReadRetryAfterTicks, DateTime.UtcNow.AddMilliseconds(ColdReadRetryMs).Ticks);
                // The key includes the path, so the throttling of this message applies per file.
                BindingFileSafety.LogThrottled("CB-1420", "read|" + _path, "Could not read button-bindings.json, treating it as unknown (not empty): " + ex.Message);
                return new Root { LoadFailed = true };
            }
        }

        /// <summary>
        /// Only one refresh runs at a time. Exchange returns the old flag, so a second caller sees
        /// 1 and leaves, and the finally block resets the flag. When the file is unchanged, or the
        /// check throws, only the cache time moves forward, so reads take the fast path again for
        /// another expiry period instead of re-checking on every call.
        /// </summary>
        private void BeginBackgroundRefresh()
        {
            if (Interlocked.Exchange(ref _refreshInFlight, 1) == 1)
            {
                return;
            }
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    if (DiskMatchesMemory())
                    {
                        lock (_cacheLock)
                        {
                            // The time is extended only when a cache exists; there is nothing to
                            // keep fresh otherwise.
                            if (_cachedRoot != null)
                            {
                                _cacheTime = DateTime.UtcNow;
                            }
                        }
                        return;
                    }

                    // On a mismatch a full read runs; its result replaces the cache unless a save
                    // bumped the generation meanwhile.
                    ReadFromDiskAndCache();
                }
                catch (Exception ex)
                {
                    HangarControl.Diagnostics.Services.HcLog.Trace("ButtonBindingStore", $"[ButtonBindingStore] Background refresh failed: {ex.Message}");

                    lock (_cacheLock)
                    {
                        if (_cachedRoot != null)
                        {
                            _cacheTime = DateTime.UtcNow;
                        }
                    }
                }
                finally
                {
                    Interlocked.Exchange(ref _refreshInFlight, 0);
                }
            });
        }

        // Looks at the file without parsing it. Once the file is not what memory thinks it is, the file needs reading.
        private bool DiskMatchesMemory()
        {
            // While a bulk hold is active, memory contains deferred changes that the file lacks,
            // so reading the file would replace them; the file is treated as matching.
            if (BindingBulkWrite.IsHolding(_path))
            {
                return true;
            }

            var onDisk = BindingFileStamp.Read(_path);
            // A stamp that could not be taken counts as a match, so a failed look at the file does
            // not trigger a reload.
            if (!onDisk.Known)
            {
                return true;
            }

            lock (_cacheLock)
            {
                // _diskStamp is the stamp recorded at the last cached read or successful write.
                if (onDisk.Equals(_diskStamp))
                {
                    return true;
                }

                // Gone entirely. Dropping memory here would throw the bindings away with no way back, while keeping it means the next save writes the file again.
                if (!onDisk.Exists && _lastGoodJson != null)
                {
                    // Recording the missing-file stamp makes later checks match, so this branch is
                    // not reached again until the file changes once more.
                    _diskStamp = onDisk;
                    BindingFileSafety.LogThrottled("CB-1423", "gone|" + _path, "button-bindings.json disappeared while HangarControl was running. Keeping the bindings in memory; the next save writes the file back.");
                    return true;
                }

                // Any other difference, such as an outside edit, sends the caller to a full
                // re-read.
                return false;
            }
        }

        /// <summary>
        /// Passed to BindingBulkWrite.TryHold as the flush callback. It only grabs the current
        /// cached root under the lock, then writes it outside the lock through the normal WriteRoot
        /// path.
        /// </summary>
        private void FlushHeld()
        {
            Root? root;
            lock (_cacheLock)
            {
                root = _cachedRoot;
            }
            if (root != null)
            {
                WriteRoot(root);
            }
        }

        /// <summary>
        /// The generation and fallback are captured before the read. If a write bumps the
        /// generation meanwhile, the result goes back to the caller but is not cached. Example: gen
        /// 5 is captured, a save sets 6, the load finishes, and since 5 ≠ 6 the written root stays
        /// in the cache.
        /// </summary>
        private Root ReadFromDiskAndCache()
        {
            lock (_ioLock)
            {
                long gen;
                string? fallback;
                lock (_cacheLock)
                {
                    gen = _cacheGeneration;
                    fallback = _lastGoodJson;
                }

                // During a bulk hold the cached root carries deferred changes, so it is returned
                // instead of the file; with no cache, the read continues to disk.
                if (BindingBulkWrite.IsHolding(_path))
                {
                    lock (_cacheLock)
                    {
                        if (_cachedRoot != null)
                        {
                            return _cachedRoot;
                        }
                    }
                }

                // The stamp is taken before the load. If the file changes between the two steps,
                // the cache holds newer content under an older stamp, and the next check simply
                // re-reads. Reversing the order could record a stamp newer than the content and
                // hide a change.
                var fileStamp = BindingFileStamp.Read(_path);
                var load = BindingFileSafety.Load(_path, "button bindings", ParseRoot, fallback);
                // When the load produces no value, an empty root is cached in its place.
                var diskRoot = load.Value ?? new Root();

                lock (_cacheLock)
                {
                    if (gen == _cacheGeneration)
                    {
                        _cachedRoot = diskRoot;
                        _cacheTime = DateTime.UtcNow;
                        _lastGoodJson = load.Json;
                        _diskStamp = fileStamp;
                    }
                }

                return diskRoot;
            }
        }
        /// <summary>
        /// Returns true when the root was written or deferred by a bulk hold, and false when the
        /// save was refused or failed.
        /// </summary>
        private bool WriteRoot(Root root)
        {
            // A root from a failed read is never written, which keeps the unreadable file from
            // being replaced by that root.
            if (root.LoadFailed)
            {
                BindingFileSafety.LogThrottled("CB-1421", "refused|" + _path, "Save refused: button-bindings.json could not be read, so nothing was written over it.");
                BindingFileSafety.Raise(BindingFileSafety.NoticeKind.SaveRefused, "button bindings", _path);
                return false;
            }

            // When a bulk operation holds saves, this only updates memory and defers the disk write.
            lock (_cacheLock)
            {
                // When a hold is granted, only memory changes. The root becomes the cache and the
                // generation bumps so in-flight disk reads discard their results, while
                // _lastGoodJson and _diskStamp keep describing the file as it is.
                if (BindingBulkWrite.TryHold(_path, FlushHeld))
                {
                    _cachedRoot = root;
                    _cacheTime = DateTime.UtcNow;
                    _cacheGeneration++;
                    return true;
                }
            }

            bool wroteToDisk = false;
            lock (_ioLock)
            {
                string? json = null;
                Root? parsed = null;
                try
                {
                    // The root is serialized, then parsed back, and only a successful parse is
                    // written. After a write, the cache holds this parsed copy, not the object the
                    // caller mutated.
                    json = System.Text.Json.JsonSerializer.Serialize(root, s_json);
                    parsed = ParseRoot(json);
                    wroteToDisk = parsed != null && BindingFileSafety.WriteText(_path, json);
                }
                catch (Exception ex)
                {
                    wroteToDisk = false;
                    HangarControl.Diagnostics.Services.HcLog.Trace("ButtonBindingStore", $"[ButtonBindingStore] Save failed: {ex.Message}");
                    BindingFileSafety.LogThrottled("CB-1422", "save|" + _path, "Saving button-bindings.json failed: " + ex.Message);
                }

                // On failure the cache reverts to the last good JSON, or to an empty root when
                // there is none or it will not parse, dropping the unsaved changes from memory.
                if (!wroteToDisk)
                {
                    string? lastGood;
                    lock (_cacheLock)
                    {
                        lastGood = _lastGoodJson;
                    }

                    parsed = null;
                    try
                    {
                        if (lastGood != null)
                        {
                            parsed = ParseRoot(lastGood);
                        }
                    }
                    catch
                    {
                        parsed = null;
                    }

                    parsed ??= new Root();
                }

                lock (_cacheLock)
                {
                    _cachedRoot = parsed;
                    _cacheTime = DateTime.UtcNow;
                    // The generation bumps on both success and failure, so reads already in flight
                    // cannot overwrite what was just set.
                    _cacheGeneration++;
                    if (wroteToDisk)
                    {
                        _lastGoodJson = json;
                        // Re-reading the stamp after the write keeps this process's own write from
                        // looking like an outside change.
                        _diskStamp = BindingFileStamp.Read(_path);
                    }
                }
            }

            BindingBulkWrite.AfterWrite();
            if (!wroteToDisk)
            {
                // The notice is raised after both locks are released.
                BindingFileSafety.Raise(BindingFileSafety.NoticeKind.SaveFailed, "button bindings", _path);
            }
            return wroteToDisk;
        }
        /// <summary>
        /// Returns the first binding with that index, tombstones included, and it is the cached
        /// object itself, so edits to it change memory until the next write or reload. A LoadFailed
        /// root has no devices, so the result is then null.
        /// </summary>
        public ButtonBinding? Load(Guid deviceId, int buttonIndex)
        {
            try
            {
                var root = ReadRoot();
                if (!root.Devices.TryGetValue(deviceId, out var list))
                    return null;

                return list.FirstOrDefault(b => b.ButtonIndex == buttonIndex);
            }
            catch (Exception ex)
            {
                HangarControl.Diagnostics.Services.HcLog.Trace("ButtonBindingStore", $"[ButtonBindingStore] Failed to load binding for device {deviceId} button {buttonIndex}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// The list is new, but it holds the same binding objects as the cache, tombstones
        /// included.
        /// </summary>
        public List<ButtonBinding> LoadAll(Guid deviceId)
        {
            try
            {
                var root = ReadRoot();
                return root.Devices.TryGetValue(deviceId, out var list)
                    ? new List<ButtonBinding>(list)
                    : new List<ButtonBinding>();
            }
            catch (Exception ex)
            {
                HangarControl.Diagnostics.Services.HcLog.Trace("ButtonBindingStore", $"[ButtonBindingStore] Failed to load all bindings for device {deviceId}: {ex.Message}");
                return new List<ButtonBinding>();
            }
        }

        /// <summary>
        /// Nulls fields unrelated to the kind for None, Keyboard, SimConnect, StreamDeckPageNav and
        /// ProgressiveAxis; other kinds are left untouched. SimConnect keeps SimEvent and SimData,
        /// page navigation keeps PageId and IsNextPage, and IsPreviousPage is never touched.
        /// </summary>
        private static void Clean(ActionSpec? spec)
        {
            if (spec == null)
            {
                return;
            }
            if (spec.Kind == ActionKind.None)
            {
                spec.KeyboardChord = null;
                spec.SimEvent = null;
                spec.SimData = null;
                spec.PageId = null;
                spec.IsNextPage = false;
                return;
            }
            if (spec.Kind == ActionKind.Keyboard)
            {
                spec.SimEvent = null;
                spec.SimData = null;
                spec.PageId = null;
                spec.IsNextPage = false;
                return;
            }
            if (spec.Kind == ActionKind.SimConnect)
            {
                spec.KeyboardChord = null;
                spec.PageId = null;
                spec.IsNextPage = false;
                return;
            }
            if (spec.Kind == ActionKind.StreamDeckPageNav)
            {
                spec.KeyboardChord = null;
                spec.SimEvent = null;
                spec.SimData = null;
                return;
            }
            if (spec.Kind == ActionKind.ProgressiveAxis)
            {
                spec.KeyboardChord = null;
                spec.SimEvent = null;
                spec.SimData = null;
                spec.PageId = null;
                spec.IsNextPage = false;
                return;
            }
        }

        /// <summary>
        /// Walks AltAction, conditional actions and chained actions depth-first with one visited
        /// set, which compares by reference. A spec reached again, whether through a cycle or
        /// because it is shared between two places, loses its nested links. A cycle left in place
        /// would make serialization fail.
        /// </summary>
        private static void CleanCircularReferences(ActionSpec? spec, HashSet<ActionSpec>? visited = null)
        {
            if (spec == null)
            {
                return;
            }

            visited ??= new();
            if (visited.Contains(spec))
            {
                spec.ConditionalActions = null;
                spec.AltAction = null;
                spec.ChainedActions = null;
                return;
            }

            visited.Add(spec);

            if (spec.AltAction != null)
            {
                CleanCircularReferences(spec.AltAction, visited);
            }

            if (spec.ConditionalActions != null)
            {
                foreach (var condAction in spec.ConditionalActions.ToList())
                {
                    if (condAction?.Action != null)
                    {
                        CleanCircularReferences(condAction.Action, visited);
                    }
                }
            }

            if (spec.ChainedActions != null)
            {
                foreach (var chained in spec.ChainedActions.ToList())
                {
                    if (chained != null)
                    {
                        CleanCircularReferences(chained, visited);
                    }
                }
            }
        }
        /// <summary>
        /// Trims SimEvent on the five top-level actions, runs Clean and cycle-cutting, merges the
        /// binding into the cached root, writes the root and verifies the result. Errors other than
        /// a refused or failed write propagate to the caller.
        /// </summary>
        public void Save(Guid deviceId, ButtonBinding binding)
        {
            if (binding.Short != null && !string.IsNullOrWhiteSpace(binding.Short.SimEvent))
                binding.Short.SimEvent = binding.Short.SimEvent!.Trim();
            if (binding.Long != null && !string.IsNullOrWhiteSpace(binding.Long.SimEvent))
                binding.Long.SimEvent = binding.Long.SimEvent!.Trim();
            if (binding.Release != null && !string.IsNullOrWhiteSpace(binding.Release.SimEvent))
                binding.Release.SimEvent = binding.Release.SimEvent!.Trim();
            if (binding.Hold != null && !string.IsNullOrWhiteSpace(binding.Hold.SimEvent))
                binding.Hold.SimEvent = binding.Hold.SimEvent!.Trim();
            if (binding.DoubleTap != null && !string.IsNullOrWhiteSpace(binding.DoubleTap.SimEvent))
                binding.DoubleTap.SimEvent = binding.DoubleTap.SimEvent!.Trim();

            Clean(binding.Short);
            Clean(binding.Long);
            Clean(binding.Release);
            Clean(binding.Hold);
            Clean(binding.DoubleTap);
            if (binding.Sequence is { } seq) foreach (var s in seq) Clean(s?.Action);
            if (binding.Step is { } steps) foreach (var s in steps) Clean(s);

            CleanCircularReferences(binding.Short);
            CleanCircularReferences(binding.Long);
            CleanCircularReferences(binding.Release);
            CleanCircularReferences(binding.Hold);
            CleanCircularReferences(binding.DoubleTap);
            if (binding.Sequence is { } seq2) foreach (var s in seq2) CleanCircularReferences(s?.Action);
            if (binding.Step is { } steps2) foreach (var s in steps2) CleanCircularReferences(s);

            // If this is a LoadFailed root, the edits land in a throwaway object, WriteRoot
            // refuses it, and Save returns without an exception.
            var root = ReadRoot();
            if (!root.Devices.TryGetValue(deviceId, out var list))
            {
                list = new();
                root.Devices[deviceId] = list;
            }

            // An existing entry is updated field by field, and every property except ButtonIndex
            // is copied, so the object others may hold stays the same; a new ButtonBinding
            // property must also be copied here or updates to it are lost.
            var existing = list.FirstOrDefault(b => b.ButtonIndex == binding.ButtonIndex);
            if (existing == null)
            {
                // A new binding is always stored as not cleared, even if the caller passed Cleared
                // true.
                binding.Cleared = false;
                list.Add(binding);
                App.Logger?.LogVerbose("ControlBindings", "CB-1408",
                    $"Created new binding for device '{deviceId}' button #{binding.ButtonIndex}");
            }
            else
            {
                existing.Short = binding.Short;
                existing.Long = binding.Long;
                existing.Release = binding.Release;
                existing.Sequence = binding.Sequence;
                existing.Hold = binding.Hold;
                existing.HoldRepeatMs = binding.HoldRepeatMs;
                existing.DoubleTap = binding.DoubleTap;
                existing.DoubleTapWindowMs = binding.DoubleTapWindowMs;
                existing.ShortPressMaxMs = binding.ShortPressMaxMs;
                existing.LongPressMinMs = binding.LongPressMinMs;
                existing.Step = binding.Step;
                existing.Description = binding.Description;
                existing.Category = binding.Category;
                existing.Tags = binding.Tags;

                existing.ShortActionMode = binding.ShortActionMode;
                existing.LongActionMode = binding.LongActionMode;
                existing.DoubleTapActionMode = binding.DoubleTapActionMode;
                existing.ReleaseActionMode = binding.ReleaseActionMode;
                existing.HoldActionMode = binding.HoldActionMode;
                existing.HoldContinuous = binding.HoldContinuous;

                existing.ShortSequence = binding.ShortSequence;
                existing.LongSequence = binding.LongSequence;
                existing.DoubleTapSequence = binding.DoubleTapSequence;
                existing.ReleaseSequence = binding.ReleaseSequence;
                existing.HoldSequence = binding.HoldSequence;

                existing.ShortStep = binding.ShortStep;
                existing.LongStep = binding.LongStep;
                existing.DoubleTapStep = binding.DoubleTapStep;
                existing.ReleaseStep = binding.ReleaseStep;
                existing.HoldStep = binding.HoldStep;

                existing.ShortToggleOnSeq = binding.ShortToggleOnSeq;
                existing.ShortToggleOffSeq = binding.ShortToggleOffSeq;
                existing.LongToggleOnSeq = binding.LongToggleOnSeq;
                existing.LongToggleOffSeq = binding.LongToggleOffSeq;
                existing.DoubleTapToggleOnSeq = binding.DoubleTapToggleOnSeq;
                existing.DoubleTapToggleOffSeq = binding.DoubleTapToggleOffSeq;
                existing.ReleaseToggleOnSeq = binding.ReleaseToggleOnSeq;
                existing.ReleaseToggleOffSeq = binding.ReleaseToggleOffSeq;
                existing.HoldToggleOnSeq = binding.HoldToggleOnSeq;
                existing.HoldToggleOffSeq = binding.HoldToggleOffSeq;

                existing.ShortResetStep = binding.ShortResetStep;
                existing.LongResetStep = binding.LongResetStep;
                existing.DoubleTapResetStep = binding.DoubleTapResetStep;
                existing.ReleaseResetStep = binding.ReleaseResetStep;
                existing.HoldResetStep = binding.HoldResetStep;

                existing.ShortGate = binding.ShortGate;
                existing.LongGate = binding.LongGate;
                existing.DoubleTapGate = binding.DoubleTapGate;
                existing.ReleaseGate = binding.ReleaseGate;
                existing.HoldGate = binding.HoldGate;

                // Saving over a tombstone revives it.
                existing.Cleared = false;
                App.Logger?.LogVerbose("ControlBindings", "CB-1409",
                    $"Updated binding for device '{deviceId}' button #{binding.ButtonIndex}");
            }

            // A refused or failed write has already raised its notice inside WriteRoot, so Save
            // just stops here.
            if (!WriteRoot(root))
            {
                return;
            }

            // Right after a successful write, the cache was just set, so this reads the parsed
            // copy in memory rather than the file. The exception is not caught here.
            var verify = ReadRoot();
            if (!verify.Devices.ContainsKey(deviceId))
            {
                throw new Exception($"VERIFY FAILED: Device {deviceId} not in file after write!");
            }
        }

        /// <summary>
        /// Removes every entry with that index and writes only when something was removed; the
        /// write result is ignored, and exceptions are only logged. No record of the removal stays
        /// in the file.
        /// </summary>
        public void Clear(Guid deviceId, int buttonIndex)
        {
            try
            {
                var root = ReadRoot();
                if (!root.Devices.TryGetValue(deviceId, out var list))
                    return;

                if (list.RemoveAll(b => b.ButtonIndex == buttonIndex) > 0)
                {
                    WriteRoot(root);
                    App.Logger?.LogVerbose("ControlBindings", "CB-1410",
                        $"Cleared binding for device '{deviceId}' button #{buttonIndex}");
                }
            }
            catch (Exception ex)
            {
                HangarControl.Diagnostics.Services.HcLog.Trace("ButtonBindingStore", $"[ButtonBindingStore] Failed to clear binding for device {deviceId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Replaces any entries for the button with a single Cleared entry, creating the device
        /// list when needed. It writes even when nothing was bound before, so the file always ends
        /// up with an explicit cleared entry.
        /// </summary>
        public void ClearWithTombstone(Guid deviceId, int buttonIndex)
        {
            try
            {
                var root = ReadRoot();
                if (!root.Devices.TryGetValue(deviceId, out var list))
                {
                    list = new();
                    root.Devices[deviceId] = list;
                }

                list.RemoveAll(b => b.ButtonIndex == buttonIndex);
                list.Add(new ButtonBinding
                {
                    ButtonIndex = buttonIndex,
                    Cleared = true
                });

                WriteRoot(root);
                App.Logger?.LogVerbose("ControlBindings", "CB-1411",
                    $"Tombstoned binding for device '{deviceId}' button #{buttonIndex}");
            }
            catch (Exception ex)
            {
                HangarControl.Diagnostics.Services.HcLog.Trace("ButtonBindingStore", $"[ButtonBindingStore] Failed to tombstone binding for device {deviceId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Drops the device and all its bindings, tombstones included, and writes only when the
        /// device was present.
        /// </summary>
        public void RemoveDevice(Guid deviceId)
        {
            try
            {
                var root = ReadRoot();
                if (root.Devices.Remove(deviceId))
                {
                    WriteRoot(root);
                    App.Logger?.LogVerbose("ControlBindings", "CB-1414",
                        $"Removed ALL button bindings for device '{deviceId}'");
                }
            }
            catch (Exception ex)
            {
                HangarControl.Diagnostics.Services.HcLog.Trace("ButtonBindingStore", $"[ButtonBindingStore] Failed to remove device {deviceId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns a copy of the keys, including devices whose lists are empty or hold only
        /// tombstones; a LoadFailed root yields an empty result.
        /// </summary>
        public IReadOnlyCollection<Guid> GetAllDeviceIds()
        {
            try
            {
                var root = ReadRoot();
                return new List<Guid>(root.Devices.Keys);
            }
            catch
            {
                return Array.Empty<Guid>();
            }
        }

        /// <summary>
        /// The JSON round trip makes a deep copy, so the target shares no ActionSpec objects with
        /// the source. Save then cleans and merges it. Save reports no result, so true means the
        /// copy reached Save without throwing, and any exception, including Save's verify failure,
        /// returns false.
        /// </summary>
        public bool CopyBinding(Guid sourceDevice, int sourceButton, Guid targetDevice, int targetButton)
        {
            try
            {
                var sourceBinding = Load(sourceDevice, sourceButton);
                if (sourceBinding == null)
                {
                    return false;
                }

                var json = System.Text.Json.JsonSerializer.Serialize(sourceBinding, s_json);
                var targetBinding = System.Text.Json.JsonSerializer.Deserialize<ButtonBinding>(json, s_json);
                if (targetBinding == null)
                {
                    return false;
                }

                targetBinding.ButtonIndex = targetButton;
                Save(targetDevice, targetBinding);
                App.Logger?.LogVerbose("ControlBindings", "CB-1412",
                    $"Copied binding from device '{sourceDevice}' button #{sourceButton} to device '{targetDevice}' button #{targetButton}");
                return true;
            }
            catch (Exception ex)
            {
                App.Logger?.LogError("ControlBindings", "CB-1413", $"Failed to copy binding: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Compares every pair of bindings for the device, and the only test is that both have a
        /// non-empty unprefixed Sequence. Example: buttons 2, 5 and 7 with sequences yield (2,5),
        /// (2,7) and (5,7). An exception ends the scan, and the pairs found so far are returned.
        /// </summary>
        public List<(int ButtonIndex1, int ButtonIndex2, string ConflictReason)> DetectConflicts(Guid deviceId)
        {
            var conflicts = new List<(int, int, string)>();
            try
            {
                var bindings = LoadAll(deviceId);
                for (int i = 0; i < bindings.Count; i++)
                {
                    for (int j = i + 1; j < bindings.Count; j++)
                    {
                        var b1 = bindings[i];
                        var b2 = bindings[j];

                        if (b1.Sequence?.Count > 0 && b2.Sequence?.Count > 0)
                        {
                            conflicts.Add((b1.ButtonIndex, b2.ButtonIndex, "Both have sequences that might interfere"));
                        }
                    }
                }
            }
            catch
            {
            }
            return conflicts;
        }
    }
}
