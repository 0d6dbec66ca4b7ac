using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace HangarControl.Services.ControlBindings
{
    /// <summary>Binding Script — the whole text arrives in one request.</summary>
    public static partial class BindingScriptService
    {
        public sealed class CheckResult
        {
            public List<ScriptRow> Rows { get; } = new();
            public List<string> Errors { get; } = new();       // the whole thing is no good
            public List<string> Notes { get; } = new();        // Check this
            public string Sim { get; set; } = "msfs";
            /// <summary>No read errors and at least one binding.</summary>
            public bool Ok => Errors.Count == 0 && Rows.Count > 0;

            // layers created during the check, by device and sim
            internal Dictionary<(Guid device, string sim), DeviceLayerStore.DeviceLayer> NewLayers { get; } = new();

            /// <summary>What was read, and each binding that has to be fixed in the script
            /// before it is sent again.</summary>
            public string ToReport()
            {
                var sb = new System.Text.StringBuilder();
                foreach (var e in Errors) sb.AppendLine("Can't read the script: " + e);
                foreach (var n in Notes) sb.AppendLine(n);

                // Both Check and Error rows are listed as needing a fix; only Ok rows are left
                // out.
                var problems = Rows.Where(r => r.Status != RowStatus.Ok).ToList();
                // The count line appears only when something was read. Errors alone produce a
                // report without it.
                if (Rows.Count > 0)
                    sb.AppendLine($"{Rows.Count} binding(s) read: {Rows.Count(r => r.Status == RowStatus.Ok)} ready, "
                        + $"{Rows.Count(r => r.Status == RowStatus.Check)} to check, "
                        + $"{Rows.Count(r => r.Status == RowStatus.Error)} that can't be used.");
                if (problems.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("Please fix these in the HangarControl Binding Script and send the whole script again:");
                    foreach (var r in problems)
                        sb.AppendLine($"* Binding {r.EntryNumber} ({r.Control}{(r.Press.Length > 0 ? " " + r.Press : "")}{(r.Note.Length > 0 ? ", \"" + r.Note + "\"" : "")}): {r.ProblemText}");
                }
                // TrimEnd drops the last line break, and also the blank line when nothing follows
                // it.
                return sb.ToString().TrimEnd();
            }
        }

        /// <summary>What UndoLastScript reads. Only the bindings the script itself wrote.</summary>
        public sealed class UndoFile
        {
            public int Version { get; set; } = 1;
            public Guid ProfileId { get; set; }
            public string ProfileName { get; set; } = "";
            public DateTime CreatedUtc { get; set; }
            public int Count { get; set; }
            public List<UndoButton> Buttons { get; set; } = new();
            public List<UndoAxis> Axes { get; set; } = new();
        }
        public sealed class UndoButton
        {
            public Guid StoreId { get; set; }
            public int ButtonIndex { get; set; }
            public ButtonBindingStore.ButtonBinding Before { get; set; }   // null = nothing was there
        }
        public sealed class UndoAxis
        {
            public Guid StoreId { get; set; }
            public int SourceIndex { get; set; }
            /// <summary>
            /// Null means nothing was there, and Undo clears the source.
            /// </summary>
            public AxisBindingStore.AxisBinding Before { get; set; }
        }

        /// <summary>
        /// Eight directions, clockwise from up. Each index lines up with the arrow at the same
        /// index in HatArrows, so the two arrays must keep the same order.
        /// </summary>
        private static readonly string[] HatDirections =
        {
            "up", "upright", "right", "downright", "down", "downleft", "left", "upleft"
        };
        private static readonly string[] HatArrows =
        {
            "↑", "↗", "→", "↘", "↓", "↙", "←", "↖"
        };

        /// <summary>A copy, so the script's own lists are never handed out as they are.</summary>
        private static T Clone<T>(T src) where T : class
        {
            // A failed round trip returns null rather than throwing; the callers fall back to the
            // original.
            if (src == null) return null;
            try { return System.Text.Json.JsonSerializer.Deserialize<T>(
                      System.Text.Json.JsonSerializer.Serialize(src)); }
            catch { return null; }
        }
        private static ButtonBindingStore.ActionSpec CloneSpec(ButtonBindingStore.ActionSpec s) => Clone(s);
        /// <summary>
        /// Null stays null. If the JSON round trip fails, the original list is used, so the binding
        /// then shares it with the row.
        /// </summary>
        private static List<ButtonBindingStore.SequenceStep> CloneSteps(List<ButtonBindingStore.SequenceStep> s)
            => s == null ? null : Clone(s) ?? s;

        /// <summary>Writes the row's press into a binding; the binding's other presses stay as
        /// they are.</summary>
        private static void SetPress(ButtonBindingStore.ButtonBinding b, ScriptRow r)
        {
            // The row's own action is used when it can't be copied.
            var single = CloneSpec(r.Single) ?? r.Single;
            var seq    = CloneSteps(r.Sequence);
            // Mode 0 is a single action and 1 is a sequence. This holds for every press except
            // Toggle, which always uses mode 3.
            int mode   = seq != null ? 1 : 0;
            var list   = r.StepList?.Select(a => CloneSpec(a) ?? a).ToList();
            // A step list overrides everything else: mode 2, with the single action and the
            // sequence dropped.
            if (list != null) { mode = 2; single = null; seq = null; }
            switch (r.Kind)
            {
                case PressKind.Toggle:
                    // A toggle takes ToggleOn and ToggleOff whatever else the row holds. The gate
                    // is kept for toggles even without a step list.
                    b.ShortActionMode = 3; b.Short = null; b.ShortSequence = null; b.ShortStep = null;
                    b.ShortToggleOnSeq = CloneSteps(r.ToggleOn);
                    b.ShortToggleOffSeq = CloneSteps(r.ToggleOff);
                    b.ShortGate = r.Gate;
                    b.ShortResetStep = false;   // a toggle has no sequence to reset
                    // Only the toggle and short cases clear the binding's unprefixed Sequence and
                    // Step. Long, double, hold and release leave them.
                    b.Sequence = null;
                    b.Step = null;
                    break;
                case PressKind.Long:
                    b.LongActionMode = mode; b.Long = single; b.LongSequence = seq; b.LongStep = list;
                    b.LongToggleOnSeq = null; b.LongToggleOffSeq = null;
                    // The gate is written only with a step list. Otherwise it is cleared, so an
                    // earlier gate on this press doesn't carry over.
                    b.LongGate = list != null ? r.Gate : null;
                    break;
                case PressKind.Double:
                    b.DoubleTapActionMode = mode; b.DoubleTap = single; b.DoubleTapSequence = seq;
                    b.DoubleTapStep = list;
                    b.DoubleTapToggleOnSeq = null; b.DoubleTapToggleOffSeq = null;
                    b.DoubleTapGate = list != null ? r.Gate : null;
                    break;
                case PressKind.Hold:
                    b.HoldActionMode = mode; b.Hold = single; b.HoldSequence = seq; b.HoldStep = list;
                    b.HoldToggleOnSeq = null; b.HoldToggleOffSeq = null;
                    b.HoldGate = list != null ? r.Gate : null;
                    // Every hold written by a script is continuous.
                    b.HoldContinuous = true;
                    break;
                case PressKind.Release:
                    b.ReleaseActionMode = mode; b.Release = single; b.ReleaseSequence = seq;
                    b.ReleaseStep = list;
                    b.ReleaseToggleOnSeq = null; b.ReleaseToggleOffSeq = null;
                    b.ReleaseGate = list != null ? r.Gate : null;
                    break;
                default:
                    b.ShortActionMode = mode; b.Short = single; b.ShortSequence = seq; b.ShortStep = list;
                    b.ShortToggleOnSeq = null; b.ShortToggleOffSeq = null;
                    b.ShortGate = list != null ? r.Gate : null;
                    b.Sequence = null; b.Step = null;
                    break;
            }
        }

        // -------------------------------------------------------------- What each press does
        internal static IEnumerable<(string press, string sends)> DescribePress(
            string press, int mode, ButtonBindingStore.ActionSpec single,
            List<ButtonBindingStore.SequenceStep> seq, List<ButtonBindingStore.ActionSpec> step,
            List<ButtonBindingStore.SequenceStep> on, List<ButtonBindingStore.SequenceStep> off)
        {
            // At most one line is yielded, tried in this order: toggle, steps, sequence, single.
            // Mode 3 with both lists empty falls through to the single action. A press with
            // nothing usable yields nothing.
            if (mode == 3 && ((on?.Count ?? 0) > 0 || (off?.Count ?? 0) > 0))
            { yield return (press, "toggle, on: " + Seq(on) + "; off: " + Seq(off)); yield break; }
            // Entries for which Has is false are left out of the list. "steps through: A | B"
            // shows only the actions that are set.
            if (mode == 2 && step != null && step.Any(Has))
            { yield return (press,
                "steps through: " + string.Join(" | ", step.Where(Has).Select(s => s.ToDisplay()))); yield break; }
            if (mode == 1 && seq != null && seq.Count > 0)
                yield return (press, Seq(seq));
            else if (Has(single))
                yield return (press, single.ToDisplay());
        }

        public sealed class ScriptDevice
        {
            public Guid Id { get; init; }
            public string Name { get; init; } = "";
            public string DisplayName { get; init; } = "";
            public string ShortId { get; set; } = "";        // the id the script is to use
            public bool Scriptable { get; set; }
            public string Reason { get; set; }               // when it isn't, and why
            public bool Present { get; set; }
            public int ButtonCount { get; set; }
            public int PovCount { get; set; }
            public List<(string label, int sourceIndex)> Axes { get; } = new();
            public List<DeviceLayerStore.DeviceLayer> Layers { get; } = new();

            /// <summary>The stores' key for the device its bindings are saved against.</summary>
            public Guid BindingKey { get; set; }
            public Guid BaseScopedId { get; set; }
            public string NameModel { get; set; }
            public string LayerConfigKey { get; set; }
            /// <summary>A Honeycomb Bravo.</summary>
            public bool IsBravo { get; set; }
        }

        // ---------------------------------------------------------------- The aircraft
        /// <summary>The aircraft's own list of L vars and events. An empty list means none was
        /// recorded, and then nothing is judged on it.</summary>
        public sealed class AircraftNames
        {
            public string AircraftTitle { get; init; } = "";
            public List<string> LVars   { get; set; } = new();
            public List<string> BEvents { get; set; } = new();
            public bool HasLVars   => LVars.Count > 0;
            public bool HasBEvents => BEvents.Count > 0;

            private HashSet<string> _lVarSet, _bEventSet;
            private Dictionary<string, string> _lVarsIgnoringCase;
            /// <summary>
            /// The set is built on first use. Names added to LVars after that are not seen.
            /// </summary>
            internal bool LVarExact(string name)
                => (_lVarSet ??= new(LVars, StringComparer.Ordinal)).Contains(name);
            internal string LVarOtherCase(string name)
            {
                // Spellings that differ only in case collapse to the first one recorded. The
                // result is that spelling only when it differs from the name asked for, and null
                // when the case is exact or the name is unknown.
                _lVarsIgnoringCase ??= LVars.GroupBy(v => v, StringComparer.OrdinalIgnoreCase)
                              .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                return _lVarsIgnoringCase.TryGetValue(name, out var v) && !string.Equals(v, name, StringComparison.Ordinal)
                    ? v : null;
            }
            internal bool BEventMatches(string name)
            {
                _bEventSet ??= new(BEvents, StringComparer.OrdinalIgnoreCase);
                // Events are matched ignoring case; L vars are matched exactly.
                if (_bEventSet.Contains(name)) return true;
                // a recorded event also covers its suffixed forms: NAV_OBS covers NAV_OBS_INC
                foreach (var e in BEvents)
                    if (name.Length > e.Length + 1
                        && name.StartsWith(e, StringComparison.OrdinalIgnoreCase)
                        && name[e.Length] == '_') return true;
                return false;
            }
        }

        /// <summary>The profile a script is checked against, with its devices.</summary>
        public sealed class ProfileContext
        {
            public Guid ProfileId { get; init; }
            public string ProfileName { get; set; } = "";
            public string HangarName { get; set; } = "";
            /// <summary>The simulator the script was written against: "msfs", "p3d".</summary>
            public string Sim { get; set; } = "msfs";
            /// <summary>The profile chain whose stores a script's bindings may be found under.</summary>
            public List<Guid> Chain { get; set; } = new();
            public List<ScriptDevice> Devices { get; } = new();
        }

        // ---------------------------------------------------------------- What each row is going to be
        /// <summary>One line of it: a named control and a way to press it.</summary>
        public sealed class ScriptRow : System.ComponentModel.INotifyPropertyChanged
        {
            internal ScriptDevice Device;
            internal DeviceLayerStore.DeviceLayer Layer;      // the layer it's written on
            internal Guid StoreId;                     // the device's own key
            internal PressKind Kind;
            internal ButtonBindingStore.ActionSpec Single;            // a one-press action
            internal List<ButtonBindingStore.SequenceStep> Sequence;  // a multi-step one
            internal List<ButtonBindingStore.SequenceStep> ToggleOn, ToggleOff;
            /// <summary>Rotary: a different action for each click in turn.</summary>
            internal List<ButtonBindingStore.ActionSpec> StepList;
            internal ButtonBindingStore.ConditionSpec Gate;           // when the actions run
            internal ButtonBindingStore.ActionSpec TryThen;
            internal ButtonBindingStore.ActionSpec AxisAction;
            internal List<(double lo, double hi, ButtonBindingStore.ActionSpec action)> AxisZones;
            internal bool? Invert;
            internal int TryCount;
            /// <summary>What the report quotes back, so the binding can be found.</summary>
            public int EntryNumber { get; init; }
            public string StatusText => Status switch
            {
                RowStatus.Ok    => "OK",
                RowStatus.Check => "Check",
                _               => "Can't",
            };
            /// <summary>Green, amber or red.</summary>
            public string StatusColor => Status switch
            {
                RowStatus.Ok    => "#22C55E",
                RowStatus.Check => "#F59E0B",
                _               => "#EF4444",
            };
            public RowStatus Status { get; set; } = RowStatus.Ok;
            public string Control { get; set; } = "";
            public string Press { get; set; } = "";
            public string Note { get; set; } = "";
            public string Sends { get; set; } = "";
            public string Replaces { get; set; } = "";
            public List<string> Problems { get; } = new();
            public string ProblemText => string.Join("  ", Problems);
            public bool Selected
            {
                get => _selected;
                // The event fires only on an actual change, so setting the same value again
                // doesn't notify.
                set { if (_selected != value) { _selected = value; PropertyChanged?.Invoke(this, new(nameof(Selected))); } }
            }
            private bool _selected;
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            internal int Index = -1;
            /// <summary>A row that can't be used can't be selected.</summary>
            public bool CanSelect => Status != RowStatus.Error;
            /// <summary>
            /// Axis rows can never be tried. Any other row needs at least one action of some kind.
            /// </summary>
            public bool CanTry => Status != RowStatus.Error
                               && Kind != PressKind.Axis
                               && (Single != null || Sequence != null || ToggleOn != null || ToggleOff != null
                                   || StepList != null);
        }

        public sealed class ApplyResult
        {
            public int Written { get; set; }
            public List<string> LayersMade { get; } = new();
            /// <summary>Null when it all worked; the line that didn't otherwise.</summary>
            public string Error { get; set; }
            public string UndoPath { get; set; }
        }

        private static readonly System.Text.Json.JsonSerializerOptions s_undoJson = new() { WriteIndented = true };

        /// <summary>The newest undo file of the profile that hasn't been used yet, or null.</summary>
        public static string LatestUndo(Guid profileId)
        {
            try
            {
                if (!Directory.Exists(UndoFolder)) return null;
                // The "*.json" pattern also matches spent ".undone.json" files, hence the filter.
                // The newest by last write time wins.
                return Directory.GetFiles(UndoFolder, $"{profileId:N}_*.json")
                    .Where(f => !f.EndsWith(".undone.json", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(f => File.GetLastWriteTimeUtc(f))
                    .FirstOrDefault();
            }
            catch { return null; }
        }

        public static UndoFile ReadUndo(string path)
        {
            try { return System.Text.Json.JsonSerializer.Deserialize<UndoFile>(File.ReadAllText(path), s_undoJson); }
            catch (Exception ex)
            {
                App.Logger?.LogWarning(MODULE_ID, "BS-W060", $"Undo file {path} could not be read: {ex.Message}");
                return null;
            }
        }

        /// <summary>Puts the bindings back as the file says they were. Nothing else is touched:
        /// what the person did by hand since the script ran is the person's, and stays.</summary>
        public static string Undo(string path)
        {
            // ReadUndo logs the reason; here only the fact that it failed is returned.
            var f = ReadUndo(path);
            if (f == null) return "The undo file couldn't be read.";

            var buttons = new ButtonBindingStore();
            var axes    = new AxisBindingStore();
            int missed = 0;
            // Buttons go first, then axes. An exception part way leaves the earlier ones restored
            // and returns before the file is renamed, so it stays available.
            try
            {
                foreach (var u in f.Buttons)
                {
                    // a cleared binding goes back as a tombstone, not a deletion
                    if      (u.Before == null)    buttons.Clear(u.StoreId, u.ButtonIndex);
                    else if (u.Before.Cleared)    buttons.ClearWithTombstone(u.StoreId, u.ButtonIndex);
                    else { u.Before.ButtonIndex = u.ButtonIndex; buttons.Save(u.StoreId, u.Before); }
                    // read it back to make sure it went back as it was
                    var back = buttons.Load(u.StoreId, u.ButtonIndex);
                    // Rules for a match: no earlier binding means nothing may load back; a
                    // tombstone must load back as a tombstone; anything else must load back
                    // uncleared and equal by SameButton.
                    bool same = u.Before == null
                        ? back == null
                        : u.Before.Cleared ? back is {Cleared:true} : back is {Cleared:false} && SameButton(back, u.Before);
                    // A binding that didn't come back as it was is counted and the loop goes on.
                    // One miss keeps the undo file, so the undo can be run again.
                    if (!same) missed++;
                }
                foreach (var u in f.Axes)
                {
                    // A source with no earlier binding is cleared outright. A tombstone is
                    // restored as a tombstone, so the binding stays cleared and isn't simply
                    // removed.
                    if      (u.Before == null)    axes.Clear(u.StoreId, u.SourceIndex);
                    else if (u.Before.Cleared)    axes.ClearWithTombstone(u.StoreId, u.SourceIndex);
                    else                        { u.Before.DeviceId = u.StoreId; u.Before.SourceIndex = u.SourceIndex; axes.Save(u.Before); }
                    var back = axes.Load(u.StoreId, u.SourceIndex);
                    // Axes are matched by comparing their DescribeAxis text, not field by field.
                    bool same = u.Before == null ? back == null
                        : u.Before.Cleared ? back is {Cleared:true} : back is {Cleared:false} && DescribeAxis(back) == DescribeAxis(u.Before);
                    if (!same) missed++;
                }
            }
            catch (Exception ex)
            {
                App.Logger?.LogError(MODULE_ID, "BS-E061", "Undo of a binding script failed part way", ex);
                return "Part of the undo didn't go through: " + ex.Message;
            }

            // the runtime picks up the restored bindings
            try { Services.HoneycombBravo.BravoRuntime.Instance.ReloadBindings(); } catch { }

            // the undo file is kept unless every binding went back
            if (missed > 0)
            {
                App.Logger?.LogWarning(MODULE_ID, "BS-W063",
                    $"Undo of a binding script: {missed} control(s) didn't go back. The undo file is kept.");
                return missed == 1
                    ? "1 control didn't go back (the bindings file may be busy). Press Undo Last Script again."
                    : $"{missed} controls didn't go back (the bindings file may be busy). Press Undo Last Script again.";
            }

            try
            {
                // ChangeExtension with null drops only the last ".json", so "X_2.json" becomes
                // "X_2.undone.json". LatestUndo skips that name, so the same file is never offered
                // twice.
                var spent = Path.ChangeExtension(path, null) + ".undone.json";
                // File.Move throws when the target exists, so a spent file left by an earlier undo
                // of the same name is removed first.
                if (File.Exists(spent)) File.Delete(spent);
                File.Move(path, spent);
            }
            catch (Exception ex)
            {
                // the bindings are back; only marking the file as used failed
                App.Logger?.LogWarning(MODULE_ID, "BS-W062", $"Undo file could not be marked used: {ex.Message}");
            }
            App.Logger?.LogInfo(MODULE_ID, "BS-UNDO",
                $"Binding script undone for '{f.ProfileName}' ({f.Buttons.Count} buttons, {f.Axes.Count} axes).");
            return null;
        }
    }
}
