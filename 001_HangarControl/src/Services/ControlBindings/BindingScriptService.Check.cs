/*
 * Checks a pasted binding script and reports on it without changing any saved binding. Check
 * rejects empty, oversized or non-JSON text, then reads the sim and the DCS aircraft. It reads any
 * declared layers into the result's NewLayers and passes each "bindings" entry to ReadEntry, which
 * adds rows to the shared CheckResult. A final pass marks an earlier row as an error when a later
 * row sets the same slot. The other helpers find the binding a control has now, searching its
 * layer, the device's base and the parent profiles, and render saved bindings as readable text for
 * comparison.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using HangarControl.Services.DCS;
using HangarControl.Services.TouchPanel;
using HangarControl.Services.XPlane;

namespace HangarControl.Services.ControlBindings
{
    /// <summary>
    /// Reads a "binding script": one JSON object, { "hcBindingScript": 1, "sim": "…", "bindings": [ … ] }, that sets up a
    /// profile's controller bindings, and checks it (<see cref="Check"/>) before anything changes, turning each binding
    /// into one row with its problems.
    /// </summary>
    public static partial class BindingScriptService
    {
        /// <summary>The binding script guide, read from the embedded resource, or a short fallback text when it is missing.</summary>
        private static string ReadGuideResource()
        {
            // Any failure reading the resource is logged and ends in the fallback text, so callers
            // always get a string.
            try
            {
                // GetManifestResourceStream returns null when no resource of that name is
                // embedded, which is the case logged below.
                using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(GUIDE_RESOURCE);
                if (s != null)
                {
                    using var rd = new StreamReader(s, Encoding.UTF8);
                    return rd.ReadToEnd();
                }
                // Reached only when the stream was null; control then falls through to the
                // fallback text.
                App.Logger?.LogWarning(MODULE_ID, "BS-W020", "Guide resource HangarControl.BindingScriptGuide.md is missing from the build.");
            }
            catch (Exception ex)
            {
                App.Logger?.LogWarning(MODULE_ID, "BS-W021", $"Guide resource could not be read: {ex.Message}");
            }
            return "# HangarControl Binding Script Guide\n\nThe guide text is missing from this build of HangarControl. Please report this to the developer.";
        }

        /// <summary>The name a person can read on a control: B1, B2 … for the buttons, then for each hat <c>Hat n Up</c> and so on.</summary>
        public static string ControlName(ScriptDevice d, int index)
        {
            // Indices 0 to ButtonCount-1 are buttons, and each hat after them takes eight indices.
            // With 32 buttons, index 41 gives j = 9, so hat 9 / 8 + 1 = 2 and direction entry 9 %
            // 8 = 1.
            if (index < d.ButtonCount) return $"B{index + 1}";
            int j = index - d.ButtonCount;
            int hat = j / 8, dir = j % 8;
            return $"Hat {hat + 1} {HatDirections[dir]}";
        }

        /// <summary>
        /// Uses the same index layout as ControlName, but takes the direction from HatArrows for a
        /// compact label.
        /// </summary>
        private static string ControlNameShort(ScriptDevice d, int index)
        {
            if (index < d.ButtonCount) return $"B{index + 1}";
            int j = index - d.ButtonCount;
            return $"Hat {j / 8 + 1} {HatArrows[j % 8]}";
        }

        /// <summary>
        /// The id a device's bindings are kept under at one layer: the device's own id without a layer, the layer's scoped id otherwise.
        /// </summary>
        private static Guid StoreIdFor(Guid baseScoped, DeviceLayerStore.DeviceLayer layer) => layer != null ? DeviceLayerStore.GetLayerScopedId(baseScoped, layer) : baseScoped;

        /// <summary>
        /// The device's scoped ids in the profile's parents (the chain without its first entry).
        /// </summary>
        private static List<Guid> ParentBases(ProfileContext ctx, ScriptDevice d) =>
           ctx.Chain.Skip(1).Select(pid => ScopedIds.ForDevice(pid, d.BindingKey)).ToList();

        /// <summary>
        /// Whether the axes at this layer are the device's base ones: no layer, the Default layer, or a layer that only remaps buttons.
        /// </summary>
        private static bool AxesOnBase(DeviceLayerStore.DeviceLayer layer) => layer == null || layer.IsDefault || layer.Mode == DeviceLayerStore.LayerMode.ButtonsOnly;

        /// <summary>
        /// A button as the app reads it: the one saved under this profile's or this layer's id, or else the first one found in the fallback ids, with a cleared slot counted as not bound.
        /// </summary>
        private static ButtonBindingStore.ButtonBinding EffectiveButton(ProfileContext ctx, ScriptDevice d, DeviceLayerStore.DeviceLayer layer, int index, ButtonBindingStore store, out ButtonBindingStore.ButtonBinding own)
        {
            // Looks under the id for this layer first; the out value lets the caller tell the
            // profile's own binding from an inherited one.
            own = store.Load(StoreIdFor(d.BaseScopedId, layer), index);
            // A Cleared binding stops the search, so a cleared slot hides anything further down
            // the chain instead of being skipped over.
            if (own != null) return own.Cleared ? null : own;
            // The first fallback id with a saved binding wins, in the order BuildFallbackScopedIds
            // returns them.
            foreach (Guid s in DeviceLayerStore.BuildFallbackScopedIds(d.BaseScopedId, ParentBases(ctx, d), layer, true))
            {
                var pb = store.Load(s, index);
                if (pb != null) return pb.Cleared ? null : pb;
            }
            return null;
        }

        /// <summary>
        /// Works like EffectiveButton, except that when the layer keeps its axes on the base (see
        /// AxesOnBase) the layer id is ignored and only the base id and the parents are searched.
        /// </summary>
        private static AxisBindingStore.AxisBinding EffectiveAxis(ProfileContext ctx, ScriptDevice d, DeviceLayerStore.DeviceLayer layer, int index, AxisBindingStore store, out AxisBindingStore.AxisBinding own)
        {
            var parents = ParentBases(ctx, d);
            if (AxesOnBase(layer))
            {
                // For no layer, Default or a buttons-only layer, the own binding is the one under
                // the base id, so each of these layers shows the same axis.
                own = store.Load(d.BaseScopedId, index);
                if (own != null) return own.Cleared ? null : own;
                foreach (Guid s in parents)
                {
                    var pb = store.Load(s, index);
                    if (pb != null) return pb.Cleared ? null : pb;
                }
                return null;
            }
            // A layer that remaps axes reads its own id first, then the same fallback chain
            // buttons use.
            own = store.Load(StoreIdFor(d.BaseScopedId, layer), index);
            if (own != null) return own.Cleared ? null : own;
            foreach (Guid s in DeviceLayerStore.BuildFallbackScopedIds(d.BaseScopedId, parents, layer, true))
            {
                var pb = store.Load(s, index);
                if (pb != null) return pb.Cleared ? null : pb;
            }
            return null;
        }

        /// <summary>
        /// A null action and an action of kind None both count as nothing bound.
        /// </summary>
        private static bool Has(ButtonBindingStore.ActionSpec a) =>
           a != null && a.Kind != ButtonBindingStore.ActionKind.None;

        /// <summary>
        /// Steps without an action are dropped. Two steps A and B render as "A then B"; a null or
        /// empty list gives "".
        /// </summary>
        private static string Seq(List<ButtonBindingStore.SequenceStep> s) =>
           s == null || s.Count == 0 ? "" : string.Join(" then ", s.Where(x => Has(x?.Action)).Select(x => x.Action.ToDisplay()));

        /// <summary>Every action a saved binding carries, over its five slots.</summary>
        private static IEnumerable<(string slot, string what)> DescribeButton(ButtonBindingStore.ButtonBinding b)
        {
            // Slots are always yielded in the order short, long, double, hold, release. SameButton
            // compares in this order, and DescribeSlot finds a slot by these labels.
            foreach (var x in DescribePress("short", b.ShortActionMode, b.Short, b.ShortSequence, b.ShortStep, b.ShortToggleOnSeq, b.ShortToggleOffSeq)) yield return x;
            foreach (var x in DescribePress("long", b.LongActionMode, b.Long, b.LongSequence, b.LongStep, b.LongToggleOnSeq, b.LongToggleOffSeq)) yield return x;
            foreach (var x in DescribePress("double", b.DoubleTapActionMode, b.DoubleTap, b.DoubleTapSequence, b.DoubleTapStep, b.DoubleTapToggleOnSeq, b.DoubleTapToggleOffSeq)) yield return x;
            foreach (var x in DescribePress("hold", b.HoldActionMode, b.Hold, b.HoldSequence, b.HoldStep, b.HoldToggleOnSeq, b.HoldToggleOffSeq)) yield return x;
            foreach (var x in DescribePress("release", b.ReleaseActionMode, b.Release, b.ReleaseSequence, b.ReleaseStep, b.ReleaseToggleOnSeq, b.ReleaseToggleOffSeq)) yield return x;
        }

        /// <summary>
        /// Invariant culture keeps a decimal point whatever the locale, with at most one decimal:
        /// 12.5 gives "12.5" and 12.0 gives "12".
        /// </summary>
        private static string ZonePct(double v) => v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

        private static string DescribeAxis(AxisBindingStore.AxisBinding ab)
        {
            var what = new List<string>();
            // A null segment list is treated as empty, so only the RPN and sim event checks below
            // can describe the axis.
            var slots = ab.Segments ?? new List<AxisBindingStore.Segment>();
            foreach (var sg in slots)
            {
                if (!Has(sg.Action)) continue;
                // A segment that passes the axis value shows only its action. A range segment
                // shows its bounds, with a missing From read as 0 and a missing To as 100, so From
                // null and To 40 give "(0 to 40%)". Any other segment shows its threshold with no
                // decimals.
                what.Add(!sg.UseAxisValue ? sg.UseRange ? $"{sg.Action.ToDisplay()} ({ZonePct(sg.FromPercent ?? 0)} to {ZonePct(sg.ToPercent ?? 100)}%)" : sg.Action.ToDisplay() + " (at " + sg.ThresholdPercent.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%)" : sg.Action.ToDisplay());
            }
            // The RPN expression is only flagged as present, not shown.
            if (!string.IsNullOrWhiteSpace(ab.RpnExpression)) what.Add("RPN code");
            // The sim event is shown only when no segment or RPN code was described.
            if (what.Count == 0 && !string.IsNullOrWhiteSpace(ab.SimEvent)) what.Add(ab.SimEvent);
            // Null means nothing is bound. The inverted mark is added once, after the whole list.
            return what.Count == 0 ? null : string.Join(", ", what) + (ab.Invert ? " (inverted)" : "");
        }

        /// <summary>
        /// Two bindings count as the same whenever their slot descriptions match, line for line.
        /// </summary>
        private static bool SameButton(ButtonBindingStore.ButtonBinding a, ButtonBindingStore.ButtonBinding b) =>
           string.Join("\n", DescribeButton(a)) == string.Join("\n", DescribeButton(b));

        private static string DescribeSlot(ButtonBindingStore.ButtonBinding b, PressKind press)
        {
            // A missing binding has no slot to describe.
            if (b == null) return null;
            // Any press other than long, double, hold and release reads the short slot.
            string key = press == PressKind.Long ? "long" : press == PressKind.Double ? "double" : press == PressKind.Hold ? "hold" : press == PressKind.Release ? "release" : "short";
            // Returns the first description for that slot. If none is yielded for it, the slot is
            // treated as empty.
            foreach (var (slot, what) in DescribeButton(b)) if (slot == key) return what;
            return null;
        }

        /// <summary>
        /// Looks over a script before anything changes: the whole script first, then each binding, each turned into one row with its problems.
        /// Errors are what stops the script from being read; Notes explain what was read differently from what was written.
        /// When a later binding sets the same control and press, the earlier one is marked as an error and left unselected.
        /// </summary>
        public static CheckResult Check(string scriptText, ProfileContext ctx, AircraftNames names)
        {
            // Sim starts as the profile's sim so that an early return still reports one.
            var result = new CheckResult { Sim = ctx.Sim };
            // Each early return leaves Rows empty with a single error.
            if (string.IsNullOrWhiteSpace(scriptText))
            {
                result.Errors.Add("the box is empty. Paste the script or open the file.");
                return result;
            }
            // The length limit is checked before any JSON extraction or parsing work.
            if (scriptText.Length > MaxScriptChars)
            {
                result.Errors.Add("it is far too long to be a binding script.");
                return result;
            }
            // A null result means no JSON object was found in the text.
            string json = PanelScriptBuilder.ExtractJsonShared(scriptText);
            if (json == null)
            {
                result.Errors.Add("there is no JSON object in it. A binding script is one JSON object.");
                return result;
            }
            JsonDocument doc;
            try
            {
                // Trailing commas and comments are accepted, so hand-edited scripts still parse.
                doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            }
            catch (JsonException ex)
            {
                result.Errors.Add($"the JSON is broken near line {(ex.LineNumber ?? 0) + 1}: {FirstLine(ex.Message)}");
                return result;
            }
            // JsonElements are valid only while the document is alive, so every read from the
            // script happens inside this block, and the duplicate pass after it works only on
            // rows.
            using (doc)
            {
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    result.Errors.Add("it is not a JSON object.");
                    return result;
                }
                // A touch panel script is rejected outright. A missing binding marker below is
                // only noted.
                if (PanelScriptBuilder.TryGetPropertyAnyCaseShared(root, "hcPanelScript", out _))
                {
                    result.Errors.Add("this is a touch panel script, not a binding script.");
                    return result;
                }
                if (!PanelScriptBuilder.TryGetPropertyAnyCaseShared(root, "hcBindingScript", out _))
                    result.Notes.Add("Note: the script doesn't start with \"hcBindingScript\": 1. Read it anyway.");
                // A missing "sim" falls back to the profile's sim. The value is trimmed and
                // lowercased, so " XPlane " becomes "xplane". An unknown value is replaced by the
                // profile's sim, with a note.
                string sim = (PanelScriptBuilder.GetStringShared(root, "sim") ?? ctx.Sim).Trim().ToLowerInvariant();
                if (sim != "msfs" && sim != "xplane" && sim != "dcs")
                {
                    result.Notes.Add($"Note: \"sim\": \"{sim}\" isn't msfs, xplane or dcs. Read it as {ctx.Sim}.");
                    sim = ctx.Sim;
                }
                // A sim that differs from the profile's is allowed and noted, and result.Sim takes
                // the script's value.
                if (sim != ctx.Sim)
                    result.Notes.Add($"Note: the script is for {sim}, but this profile's hangar is {ctx.Sim}. Check that's what you want.");
                result.Sim = sim;
                string dcsAircraft = PanelScriptBuilder.GetStringShared(root, "dcsAircraft");
                if (sim == "dcs" && string.IsNullOrWhiteSpace(dcsAircraft))
                {
                    // A DCS script that doesn't name its aircraft is read for the one DCS reports now.
                    try { string cur = DcsControlService.Instance.CurrentAircraft; if (!string.IsNullOrWhiteSpace(cur)) dcsAircraft = cur; } catch { }
                }
                // A missing or non-array "bindings" stops the check. The error lists the
                // scriptable devices' ids and names to show what entries should name.
                if (!PanelScriptBuilder.TryGetPropertyAnyCaseShared(root, "bindings", out var list) || list.ValueKind != JsonValueKind.Array)
                {
                    string written = string.Join(", ", ctx.Devices.Where(d => d.Scriptable).Select(d => d.ShortId + " (" + d.Name + ")"));
                    result.Errors.Add("it isn't written in the binding script format, so none of it can be read. A binding script is {\"hcBindingScript\": 1, \"sim\": \"" + ctx.Sim + "\", \"bindings\": [ ... ]} with one entry per button press or axis, each naming its controller by its device id" + (written.Length > 0 ? " (" + written + ")" : "") + ". Rewrite it in that format, as shown in \"The format\" in the guide.");
                    return result;
                }
                // Declared layers go into result.NewLayers before any binding entry is read.
                if (PanelScriptBuilder.TryGetPropertyAnyCaseShared(root, "layers", out var layers))
                    ReadLayerDeclarations(result, ctx, layers);
                // One store of each kind is shared by every entry read below.
                var buttonStore = new ButtonBindingStore();
                var axisStore = new AxisBindingStore();
                int n = 0;
                foreach (var item in list.EnumerateArray())
                {
                    // n counts every entry, failed ones included, and is the 1-based entry number.
                    // Reaching MaxBindings + 1 stops the loop, so exactly MaxBindings entries are
                    // read.
                    n++;
                    if (n > MaxBindings)
                    {
                        result.Notes.Add($"Only the first {MaxBindings} bindings were read.");
                        break;
                    }
                    try
                    {
                        // An exception in one entry becomes an error row with control "?", and the
                        // remaining entries are still read.
                        ReadEntry(result, ctx, names, sim, dcsAircraft, item, n, buttonStore, axisStore);
                    }
                    catch (Exception ex)
                    {
                        App.Logger?.LogWarning(MODULE_ID, "BS-W030", $"Binding {n} could not be read: {ex}");
                        result.Rows.Add(ErrorRow(n, "?", "HangarControl couldn't read this one: " + ex.Message));
                    }
                }
                // n stays 0 only when the array has no elements.
                if (n == 0) result.Errors.Add("the \"bindings\" list is empty.");
            }
            // A later binding for the same control and press replaces an earlier one, so the earlier one is marked and left out.
            var seen = new Dictionary<(Guid, int, PressKind), ScriptRow>();
            // Error rows and rows without a device take no part in the duplicate check.
            foreach (var row in result.Rows.Where(r => r.Status != RowStatus.Error && r.Device != null))
            {
                // A toggle uses the short press slot, so a toggle and a short press on the same
                // control collide.
                var slot = row.Kind == PressKind.Toggle ? PressKind.Short : row.Kind;
                var k = (row.StoreId, row.Index, slot);
                // Only the last kept row is marked each time. With three rows on one slot, the
                // first is marked when the second arrives, the second when the third does, and the
                // last row stays.
                if (seen.TryGetValue(k, out var prev))
                {
                    prev.Problems.Add($"Binding {row.EntryNumber} sets the same {(slot == PressKind.Axis ? "axis" : "press")} later, so this one is skipped.");
                    prev.Status = RowStatus.Error;
                    prev.Selected = false;
                }
                seen[k] = row;
            }
            // Selection is reset from status for every row, so error rows end up unselected and
            // all others selected.
            foreach (var r in result.Rows) r.Selected = r.Status != RowStatus.Error;
            return result;
        }

        /// <summary>
        /// Reads the script's "layers" into a new layer for each device that doesn't have one of that name (a layer that's already there is used as it is).
        /// </summary>
        private static void ReadLayerDeclarations(CheckResult result, ProfileContext ctx, JsonElement list)
        {
            // A "layers" value that isn't an array gives one note, and no layer is read.
            if (list.ValueKind != JsonValueKind.Array) { result.Notes.Add("Note: \"layers\" must be a list, so no layers were read from it."); return; }
            int n = 0;
            foreach (var item in list.EnumerateArray())
            {
                n++;
                // Layer numbers count every item, skipped ones included, so they match positions
                // in the list.
                string where = $"Layer {n}";
                if (item.ValueKind != JsonValueKind.Object) { result.Notes.Add($"{where}: isn't an object, skipped."); continue; }
                string devRef = (PanelScriptBuilder.GetStringShared(item, "device") ?? "").Trim();
                // Devices are matched case-insensitively by ShortId, then Name, then DisplayName,
                // and the first exact match wins.
                ScriptDevice d = ctx.Devices.FirstOrDefault(x => string.Equals(x.ShortId, devRef, StringComparison.OrdinalIgnoreCase))
                  ?? ctx.Devices.FirstOrDefault(x => string.Equals(x.Name, devRef, StringComparison.OrdinalIgnoreCase))
                  ?? ctx.Devices.FirstOrDefault(x => string.Equals(x.DisplayName, devRef, StringComparison.OrdinalIgnoreCase));
                if (d == null && devRef.Length > 0)
                {
                    // A part of a name is accepted only when it matches exactly one device's Name;
                    // an ambiguous match leaves no device.
                    var part = ctx.Devices.Where(x => x.Name.IndexOf(devRef, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                    if (part.Count == 1) d = part[0];
                }
                // A blank device reference picks the profile's only scriptable device, when there
                // is exactly one.
                if (d == null && devRef.Length == 0)
                {
                    var only = ctx.Devices.Where(x => x.Scriptable).ToList();
                    if (only.Count == 1) d = only[0];
                }
                if (d == null) { result.Notes.Add($"{where}: there's no device \"{devRef}\" in this profile, so the layer wasn't made."); continue; }
                if (!d.Scriptable) { result.Notes.Add($"{where}: {d.Name} {d.Reason}"); continue; }
                string name = (PanelScriptBuilder.GetStringShared(item, "name") ?? "").Trim();
                // A blank name or Default (any case) can't be declared as a new layer.
                if (name.Length == 0 || name.Equals("default", StringComparison.OrdinalIgnoreCase))
                { result.Notes.Add($"{where}: a layer needs a \"name\" other than Default, so it wasn't made."); continue; }
                // Names are cut to 40 characters before the duplicate checks, so two long names
                // sharing their first 40 characters collide.
                if (name.Length > 40) name = name.Substring(0, 40);
                // An existing layer of that name is reused unchanged, and no new layer is made.
                if (d.Layers.Any(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase)))
                { result.Notes.Add($"{where}: {d.Name} already has a layer called \"{name}\". It's used as it is; its condition isn't changed."); continue; }
                // The key is the device id with the name lowercased, so names that differ only in
                // case are duplicates; the first one is kept.
                var lKey = (d.Id, name.ToLowerInvariant());
                if (result.NewLayers.ContainsKey(lKey))
                { result.Notes.Add($"{where}: \"{name}\" on {d.Name} is in the list twice. The first one is used."); continue; }
                if (!PanelScriptBuilder.TryGetPropertyAnyCaseShared(item, "if", out var ifEl))
                { result.Notes.Add($"{where}: \"{name}\" has no \"if\" condition, so it would never switch on. It wasn't made."); continue; }
                var cWhy = new List<string>();
                // ParseCondition adds its reasons to cWhy and returns the readable phrase used in
                // the note below.
                var cond = ParseCondition(ifEl, ctx, d, cWhy, out var condPhrase);
                string lVar = "", lOp = "==", lVal = "0", lDisplay = "";
                // A layer fails when the condition didn't parse or can't be reduced to one
                // variable; the reduction's reason is added after the parse reasons.
                if (cond == null || !TryLayerCondition(cond, out lVar, out lOp, out lVal, out lDisplay))
                {
                    if (lDisplay.Length > 0) cWhy.Add(lDisplay);
                    result.Notes.Add($"{where}: \"{name}\" wasn't made: {string.Join(" ", cWhy)}");
                    continue;
                }
                // Once the layer is made, the remaining parse reasons become notes, except the
                // "there's no flag named" ones, which are dropped.
                foreach (string w in cWhy.Where(q => !q.StartsWith("there's no flag named", StringComparison.Ordinal)))
                    result.Notes.Add($"{where}: {w}");
                // buttonsOnly is on only for a literal true. fallThrough is on unless it is a
                // literal false.
                bool buttonsOnly = PanelScriptBuilder.TryGetPropertyAnyCaseShared(item, "buttonsOnly", out var bo) && bo.ValueKind == JsonValueKind.True;
                bool fall = !PanelScriptBuilder.TryGetPropertyAnyCaseShared(item, "fallThrough", out var fo) || fo.ValueKind != JsonValueKind.False;
                // The layer gets a fresh id and is only kept in NewLayers here; nothing is saved.
                result.NewLayers[lKey] = new DeviceLayerStore.DeviceLayer
                {
                    Id = Guid.NewGuid(), Name = name, IsDefault = false,
                    ConditionVariable = lVar, ConditionOperator = lOp, ConditionValue = lVal,
                    Mode = buttonsOnly ? DeviceLayerStore.LayerMode.ButtonsOnly : DeviceLayerStore.LayerMode.ButtonsAndAxes,
                    Enabled = true, FallThroughToDefault = fall
                };
                result.Notes.Add($"New layer on {d.Name}: \"{name}\", on while {condPhrase}{(fall ? ", anything not bound on it does what it does on Default" : "")}. It's made when the script is applied.");
            }
        }

        /// <summary>A layer's "if" as the one variable, operator and value a layer saves: a single flag, a single L variable comparison, or a device button held/released. An "all"/"any" group can't be saved on a layer.</summary>
        private static bool TryLayerCondition(ButtonBindingStore.ConditionSpec spec, out string variable, out string op, out string value, out string why)
        {
            // The defaults make sure every out value is set on each return path.
            variable = ""; op = "=="; value = "0"; why = "";
            if (spec.SubConditions != null && spec.SubConditions.Count > 0)
            { why = "a layer takes one condition, not an \"all\" or \"any\" group."; return false; }
            if (spec.Flag != null)
            {
                // Negate flips the expected value by XOR: a flag expected set, with Negate,
                // becomes "FLAG:name:Clear".
                bool expected = spec.Flag.ExpectedValue ^ spec.Negate;
                variable = "FLAG:" + spec.Flag.Name + ":" + (expected ? "Set" : "Clear");
                return true;
            }
            if (spec.LVar != null)
            {
                var lvOp = spec.LVar.Op;
                // Negating swaps Eq and Ne, Gt becomes Le, Lt becomes Ge, Ge becomes Lt, and the
                // remaining operator (Le) becomes Gt. For example, "> 5" negated is saved as "<="
                // with value "5".
                if (spec.Negate)
                    lvOp = lvOp switch { ButtonBindingStore.ConditionSpec.CompareOp.Eq => ButtonBindingStore.ConditionSpec.CompareOp.Ne, ButtonBindingStore.ConditionSpec.CompareOp.Ne => ButtonBindingStore.ConditionSpec.CompareOp.Eq, ButtonBindingStore.ConditionSpec.CompareOp.Gt => ButtonBindingStore.ConditionSpec.CompareOp.Le, ButtonBindingStore.ConditionSpec.CompareOp.Lt => ButtonBindingStore.ConditionSpec.CompareOp.Ge, ButtonBindingStore.ConditionSpec.CompareOp.Ge => ButtonBindingStore.ConditionSpec.CompareOp.Lt, _ => ButtonBindingStore.ConditionSpec.CompareOp.Gt };
                variable = spec.LVar.Name;
                op = lvOp switch { ButtonBindingStore.ConditionSpec.CompareOp.Eq => "==", ButtonBindingStore.ConditionSpec.CompareOp.Ne => "!=", ButtonBindingStore.ConditionSpec.CompareOp.Gt => ">", ButtonBindingStore.ConditionSpec.CompareOp.Lt => "<", ButtonBindingStore.ConditionSpec.CompareOp.Ge => ">=", _ => "<=" };
                // Invariant culture keeps a decimal point in the saved value whatever the locale.
                value = spec.LVar.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                return true;
            }
            if (spec.DeviceId != null)
            {
                // Held XOR Negate: a negated held condition is saved as Released.
                bool held = spec.RequireHeld ^ spec.Negate;
                variable = $"BUTTON:{spec.DeviceId}:{spec.ButtonIndex}:{(held ? "Held" : "Released")}";
                return true;
            }
            // Any other condition kind can't be expressed as a layer variable.
            why = "that kind of condition can't be put on a layer.";
            return false;
        }

        /// <summary>
        /// The Error status keeps this row out of the duplicate pass and leaves it unselected.
        /// </summary>
        private static ScriptRow ErrorRow(int n, string control, string problem)
        {
            var row = new ScriptRow { EntryNumber = n, Control = control, Status = RowStatus.Error };
            row.Problems.Add(problem);
            return row;
        }
    }
}
