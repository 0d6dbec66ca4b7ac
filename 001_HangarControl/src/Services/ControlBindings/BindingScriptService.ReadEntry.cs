/*
 * Checks one entry of a JSON control script against the profile's devices and layers, and records
 * the outcome as rows in the CheckResult. It first resolves the device and an optional layer. It
 * then resolves the control, which is an axis, a hat direction or a button. An axis entry yields
 * one row. A hat or button entry yields one row per press kind it names. Actions are read through
 * ReadSlot and the PanelScriptBuilder helpers, and each row's warnings gather in a SharedNotes
 * before being copied into its Problems. The binding currently held in the stores is described in
 * each row's Replaces. Every early return adds exactly one error row for the entry.
 */
using System.Collections.Generic;
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using HangarControl.Services.TouchPanel;

namespace HangarControl.Services.ControlBindings
{
    public static partial class BindingScriptService
    {
        /// <summary>Turns one script entry into its outcome rows. <paramref name="n"/> is its index in the file.</summary>
        private static void ReadEntry(
            CheckResult result, ProfileContext ctx, AircraftNames names,
            string sim, string dcsAircraft, JsonElement e, int n,
            ButtonBindingStore buttonStore, AxisBindingStore axisStore)
        {
            // Location prefix handed to the readers, such as "Binding 3". Warnings carrying it are
            // passed through StripWhere before they land in Problems.
            var entry = $"Binding {n}";
            // A non-object entry can't be read at all, so its control label is just "?".
            if (e.ValueKind != JsonValueKind.Object) { result.Rows.Add(ErrorRow(n, "?", "isn't an object.")); return; }

            // "label" is accepted in place of "note". A missing value becomes an empty note.
            var note = (PanelScriptBuilder.GetStringShared(e, "note") ?? PanelScriptBuilder.GetStringShared(e, "label") ?? "").Trim();
            // Notes longer than 120 characters are cut to their first 120 characters.
            if (note.Length > 120) note = note[..120];

            var devRef = (PanelScriptBuilder.GetStringShared(e, "device") ?? "").Trim();
            ScriptDevice dev = null;
            // With no "device" given, the only fallback is a profile with exactly one scriptable
            // device. With two or more, dev stays null and the entry fails below.
            if (devRef.Length == 0)
            {
                var only = ctx.Devices.Where(d => d.Scriptable).ToList();
                if (only.Count == 1) dev = only[0];
            }
            else
            {
                // Matching is tried in this order: short id, then id prefix, then name, then
                // display name, all ignoring case. The id prefix is compared against the id in "N"
                // form, which has no hyphens, so hyphens are removed from the reference first.
                // That branch only matches when the reference has at least 6 characters, so "ab12"
                // alone never matches an id.
                dev = ctx.Devices.FirstOrDefault(d => string.Equals(d.ShortId, devRef, StringComparison.OrdinalIgnoreCase))
                   ?? ctx.Devices.FirstOrDefault(d => d.Id.ToString("N").StartsWith(devRef.Replace("-", ""), StringComparison.OrdinalIgnoreCase) && devRef.Length >= 6)
                   ?? ctx.Devices.FirstOrDefault(d => string.Equals(d.Name, devRef, StringComparison.OrdinalIgnoreCase))
                   ?? ctx.Devices.FirstOrDefault(d => string.Equals(d.DisplayName, devRef, StringComparison.OrdinalIgnoreCase));
                if (dev == null)
                {
                    // As a last resort, a substring of the device name is accepted, but only if it
                    // picks out a single device. "Stick" matching both "Stick L" and "Stick R"
                    // gives no device.
                    var fuzzy = ctx.Devices.Where(d => d.Name.IndexOf(devRef, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                    if (fuzzy.Count == 1) dev = fuzzy[0];
                }
            }
            // Label used in error rows. It falls back to what the script wrote when no device was
            // found.
            var devLabel = dev?.Name ?? (devRef.Length > 0 ? devRef : "(no device)");

            // An "axis": null counts as no axis. "hat" and "button" count whenever the key exists.
            // Since the axis branch runs first, an entry with both "axis" and "button" is read as
            // an axis.
            bool hasAxis = PanelScriptBuilder.TryGetPropertyAnyCaseShared(e, "axis", out var axEl) && axEl.ValueKind != JsonValueKind.Null;
            bool hasHat  = PanelScriptBuilder.TryGetPropertyAnyCaseShared(e, "hat", out _);
            bool hasBtn  = PanelScriptBuilder.TryGetPropertyAnyCaseShared(e, "button", out _);
            if (dev == null)
            {
                result.Rows.Add(ErrorRow(n, devLabel,
                    devRef.Length == 0
                        ? "doesn't say which device. Use a device id from the setup."
                        : $"there's no device \"{devRef}\" in this profile. Use a device id from the setup."));
                return;
            }
            // Devices that can't be scripted are rejected with the device's own Reason text.
            if (!dev.Scriptable) { result.Rows.Add(ErrorRow(n, dev.Name, $"{dev.Name} {dev.Reason}")); return; }

            // A null layer means the device's base bindings. An empty "layer" or "default" (any
            // case) keeps it null.
            DeviceLayerStore.DeviceLayer layer = null;
            var layerName = (PanelScriptBuilder.GetStringShared(e, "layer") ?? "").Trim();
            if (layerName.Length > 0 && !layerName.Equals("default", StringComparison.OrdinalIgnoreCase))
            {
                // The layer is looked up first among the device's existing layers, then in
                // result.NewLayers. NewLayers is keyed by the device id and the lower-cased layer
                // name, which is why the name is lower-cased for the lookup.
                layer = dev.Layers.FirstOrDefault(l => string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase));
                if (layer == null) result.NewLayers.TryGetValue((dev.Id, layerName.ToLowerInvariant()), out layer);
                if (layer == null)
                {
                    result.Rows.Add(ErrorRow(n, dev.Name, $"{dev.Name} has no layer called \"{layerName}\". Add it to the script's \"layers\" list, make it in HangarControl first, or leave \"layer\" out."));
                    return;
                }
            }
            // Suffix such as " [Gear]" added to control labels so rows on a layer are told apart
            // from base rows.
            var layerTag = layer != null ? $" [{layer.Name}]" : "";
            // Key of the binding set the row targets, derived from the device's scoped id and the
            // layer, if any.
            var storeId  = StoreIdFor(dev.BaseScopedId, layer);

            // -------------------------------------------------------- axis
            if (hasAxis)
            {
                // A ButtonsOnly layer never applies axis bindings, so an axis on it is refused
                // outright rather than stored unused.
                if (layer != null && layer.Mode == DeviceLayerStore.LayerMode.ButtonsOnly)
                {
                    result.Rows.Add(ErrorRow(n, $"{dev.Name}{layerTag} · axis",
                        $"layer \"{layer.Name}\" only changes buttons, so an axis on it would never be used. Leave \"layer\" out for axes."));
                    return;
                }
                // Both "axis": "Y" and "axis": 1 are accepted. A number arrives as its raw JSON
                // text, so 1 becomes "1" before AxisIndexFromName reads it.
                var axRaw = axEl.ValueKind == JsonValueKind.String ? axEl.GetString() : axEl.GetRawText();
                int? axIdx = AxisIndexFromName(axRaw);

                var row = new ScriptRow { EntryNumber = n, Note = note, Kind = PressKind.Axis, Device = dev,
                                          Layer = layer, StoreId = storeId, Press = "axis" };
                // The name must resolve to an index that one of the device's axes reports as its
                // sourceIndex. The error lists the axis labels the device does have.
                if (axIdx == null || !dev.Axes.Any(a => a.sourceIndex == axIdx.Value))
                {
                    row.Control = $"{dev.Name}{layerTag} · axis {axRaw}";
                    row.Status  = RowStatus.Error;
                    row.Problems.Add(dev.Axes.Count == 0
                        ? $"{dev.Name} has no axes."
                        : $"{dev.Name} has no axis \"{axRaw}\". It has: {string.Join(", ", dev.Axes.Select(a => a.label))}.");
                    result.Rows.Add(row); return;
                }
                // From here the row's Index is the axis source index, not a button slot.
                row.Index   = axIdx.Value;
                row.Control = $"{dev.Name}{layerTag} · axis {AxisLabel(axIdx.Value)}";
                // The axis's own name is appended in quotes only when SafeAxisName returns one.
                var axisName = SafeAxisName(ctx, dev, axIdx.Value);
                if (axisName != null) row.Control += $" \"{axisName}\"";

                var shared = new PanelScriptBuilder.SharedNotes();
                ButtonBindingStore.ActionSpec mapOut = null;
                // Stays null when the entry has no "zones" key at all. That difference matters:
                // with zones present, an empty zone list still suppresses the missing-"target"
                // warning below.
                List<(double From, double To, ButtonBindingStore.ActionSpec Action)> zonesList = null;
                var axNotes = new List<string>();
                if (PanelScriptBuilder.TryGetPropertyAnyCaseShared(e, "zones", out var zonesElRt))
                {
                    zonesList = new List<(double, double, ButtonBindingStore.ActionSpec)>();
                    if (zonesElRt.ValueKind != JsonValueKind.Array)
                        shared.Warnings.Add("\"zones\" must be a list of { \"from\", \"to\", \"action\" }.");
                    else
                    {
                        // One-based counter so warnings name zones as the script author counts
                        // them.
                        int zn = 0;
                        foreach (var z in zonesElRt.EnumerateArray())
                        {
                            zn++;
                            if (z.ValueKind != JsonValueKind.Object) { shared.Warnings.Add($"zone {zn} isn't an object, so it was left out."); continue; }
                            if (!PanelScriptBuilder.TryGetNumberShared(z, "from", out double zf) || !PanelScriptBuilder.TryGetNumberShared(z, "to", out double zt))
                            { shared.Warnings.Add($"zone {zn} needs a \"from\" and a \"to\" (percent of the axis, 0 to 100), so it was left out."); continue; }
                            // Reversed bounds are swapped, then both are clamped to 0–100. For
                            // example, from 130 to -10 becomes 0 to 100, and from 80 to 20 becomes
                            // 20 to 80.
                            if (zt < zf) (zf, zt) = (zt, zf);
                            zf = Math.Clamp(zf, 0d, 100d); zt = Math.Clamp(zt, 0d, 100d);
                            var zEl = z; var zCat = "action";
                            // Each zone object is read through its "action" property, using the
                            // same reader as button slots.
                            if (!ReadSlot(zEl, zCat, $"{entry} zone {zn}", sim, dcsAircraft,
                                          false, shared, out var zAct, out var zSeq))
                            { shared.Warnings.Add($"zone {zn} has no action HangarControl can use, so it was left out."); continue; }
                            // A sequence is accepted only if exactly one step carries an action,
                            // and that action is used alone. Two or more actions drop the zone
                            // with a warning.
                            if (zAct == null && zSeq != null)
                            {
                                var one = zSeq.Where(x => x?.Action != null).Select(x => x.Action).ToList();
                                if (one.Count != 1) { shared.Warnings.Add($"zone {zn} is a list of actions; a zone sends one action, so it was left out."); continue; }
                                zAct = one[0];
                            }
                            // A slot that read successfully but produced neither an action nor a
                            // usable step is skipped without a message.
                            if (zAct == null) continue;
                            // Post-parse checks for the zone's action add their notes to axNotes,
                            // which end up in the row's Problems.
                            AfterParse(sim, names, null, zAct, shared, axNotes);
                            zonesList.Add((zf, zt, zAct));
                        }
                    }
                }

                // A "vjoy" object takes precedence over "target", and "target" is then not read at
                // all.
                if (PanelScriptBuilder.TryGetPropertyAnyCaseShared(e, "vjoy", out var axVjElRt) && axVjElRt.ValueKind == JsonValueKind.Object)
                {
                    mapOut = VJoyAxis(axVjElRt, shared, entry);
                }
                else
                {
                    // "target", "action" and "event" are interchangeable here. The first one
                    // present wins.
                    var tgtRaw = (PanelScriptBuilder.GetStringShared(e, "target") ?? PanelScriptBuilder.GetStringShared(e, "action") ?? PanelScriptBuilder.GetStringShared(e, "event") ?? "").Trim();
                    if (tgtRaw.Length == 0)
                    {
                        // An axis that only drives zones needs no target, so the warning is
                        // skipped whenever "zones" was given.
                        if (zonesList == null) shared.Warnings.Add("doesn't say what the axis drives (\"target\").");
                    }
                    else
                    {
                        var ev = PanelScriptBuilder.ResolveAxisShared(tgtRaw, entry, sim, dcsAircraft, shared);
                        // The resolved event is wrapped in the action kind for the selected sim.
                        // "dcs" gives a DCS command without pulse, "xplane" gives a dataref, and
                        // any other value gives SimConnect.
                        if (ev != null)
                            mapOut = sim switch
                            {
                                "dcs"    => new ButtonBindingStore.ActionSpec { Kind = ButtonBindingStore.ActionKind.DcsCommand, SimEvent = ev, DcsPulse = false },
                                "xplane" => new ButtonBindingStore.ActionSpec { Kind = ButtonBindingStore.ActionKind.XPlaneDataRef, SimEvent = ev },
                                _        => new ButtonBindingStore.ActionSpec { Kind = ButtonBindingStore.ActionKind.SimConnect, SimEvent = ev },
                            };
                    }
                }
                row.AxisAction = mapOut;
                // An empty zone list is not stored, so row.AxisZones is either null or non-empty.
                if (zonesList != null && zonesList.Count > 0) row.AxisZones = zonesList;
                // Invert stays null when the key is absent. That null is how "not specified" is
                // told apart from an explicit false further down.
                if (PanelScriptBuilder.TryGetPropertyAnyCaseShared(e, "invert", out _)) row.Invert = PanelScriptBuilder.GetBoolShared(e, "invert");

                var sendsAx = new List<string>();
                if (mapOut != null)   sendsAx.Add(mapOut.ToDisplay());
                if (row.AxisZones != null)
                    foreach (var z in row.AxisZones) sendsAx.Add($"{z.action.ToDisplay()} ({ZonePct(z.lo)} to {ZonePct(z.hi)}%)");
                // Example: a target plus one zone gives "target, zone action (20 to 80%)". "
                // (inverted)" is appended only for an explicit true.
                row.Sends = sendsAx.Count > 0 ? string.Join(", ", sendsAx) + (row.Invert == true ? " (inverted)" : "") : "";
                if (row.AxisZones != null) row.Press = "axis zones";

                // The binding currently in effect for this axis, on this layer, is what the new
                // row would replace.
                var before = EffectiveAxis(ctx, dev, layer, axIdx.Value, axisStore, out _);
                row.Replaces = before == null ? "" : DescribeAxis(before) ?? "";
                bool drives = mapOut != null || row.AxisZones != null;
                // When the script says nothing about invert and the current binding is inverted,
                // the row notes that the inversion carries over.
                if (drives && row.Invert == null && before is { Invert: true })
                    row.Sends += " (stays inverted; add \"invert\": false to undo)";

                foreach (var w in shared.Warnings) row.Problems.Add(StripWhere(w, entry));
                foreach (var a in axNotes)         row.Problems.Add(a);
                // An axis row never ends as Error once it gets here. Driving nothing, or having
                // any problem, gives Check. Otherwise the row is Ok.
                row.Status = !drives                ? RowStatus.Check
                           : row.Problems.Count > 0 ? RowStatus.Check
                                                    : RowStatus.Ok;
                result.Rows.Add(row); return;
            }

            // ----------------------------------------------------- hat or button
            int index;
            if (hasHat)
            {
                // The hat number is read without checking for success. Any value that doesn't
                // round to 1..PovCount is rejected by the range check below.
                _ = PanelScriptBuilder.TryGetNumberShared(e, "hat", out double hatAt);
                // Case, spaces, hyphens and underscores are removed first, so "Up-Right",
                // "up_right" and "UP RIGHT" all become "upright". Compass and fore/aft aliases are
                // then mapped to the eight names.
                var dirName = (PanelScriptBuilder.GetStringShared(e, "direction") ?? "").Trim().ToLowerInvariant().Replace(" ", "").Replace("-", "").Replace("_", "");
                dirName = dirName switch
                {
                    "up" or "north" or "n" or "forward"        => "up",
                    "right" or "east" or "e"                   => "right",
                    "down" or "south" or "s" or "back" or "aft" => "down",
                    "left" or "west" or "w"                    => "left",
                    "upright" or "rightup" or "ne"             => "upright",
                    "downright" or "rightdown" or "se"         => "downright",
                    "downleft" or "leftdown" or "sw"           => "downleft",
                    "upleft" or "leftup" or "nw"               => "upleft",
                    _ => dirName,
                };
                // The direction's slot is its position in HatDirections. An unknown name gives -1
                // and fails the check below.
                int dirId = Array.IndexOf(HatDirections, dirName);
                int hatAtI = (int)Math.Round(hatAt);
                // The error message checks its cases in order: no hats at all, then a bad
                // direction, then a hat number out of range.
                if (dev.PovCount == 0 || hatAtI < 1 || hatAtI > dev.PovCount || dirId < 0)
                {
                    result.Rows.Add(ErrorRow(n, $"{dev.Name}{layerTag} · hat {hatAtI} {dirName}",
                        dev.PovCount == 0 ? $"{dev.Name} has no hat switch."
                        : dirId < 0       ? "the hat \"direction\" must be up, upright, right, downright, down, downleft, left or upleft."
                        : $"{dev.Name} has {(dev.PovCount == 1 ? "1 hat" : dev.PovCount + " hats")}, so hat {hatAtI} doesn't exist."));
                    return;
                }
                // Hat directions are numbered after all buttons, eight per hat. With 32 buttons,
                // hat 2 and the direction at HatDirections position 3, the index is 32 + 8 + 3 =
                // 43.
                index = dev.ButtonCount + (hatAtI - 1) * 8 + dirId;
            }
            else if (hasBtn)
            {
                // A string such as "B12" or "b12" is also accepted: the leading letters are
                // trimmed and the rest parsed invariantly. If parsing fails, double.TryParse sets
                // bNum to 0, and the entry is rejected as B0.
                if (!PanelScriptBuilder.TryGetNumberShared(e, "button", out double bNum))
                    double.TryParse((PanelScriptBuilder.GetStringShared(e, "button") ?? "").Trim().TrimStart('B', 'b'),
                                    NumberStyles.Float, CultureInfo.InvariantCulture, out bNum);
                // Math.Round rounds halves to even, so 2.5 becomes button 2.
                int b = (int)Math.Round(bNum);
                if (b < 1 || b > dev.ButtonCount)
                {
                    // For an out-of-range button, other scriptable devices with at least that many
                    // buttons are suggested as the likely intended device. For example, B40 on a
                    // 32-button stick points to a 64-button panel.
                    var others = b < 1 ? new List<string>()
                        : ctx.Devices.Where(d => d.Scriptable && !ReferenceEquals(d, dev) && d.ButtonCount >= b)
                             .Select(d => $"{d.Name} (`{d.ShortId}`)").ToList();
                    var wrongDeviceHint = others.Count > 0 ? $" Wrong device id? B{b} exists on {string.Join(" and ", others)}." : "";
                    result.Rows.Add(ErrorRow(n, $"{dev.Name}{layerTag} · B{b}",
                        (dev.ButtonCount == 0 ? $"{dev.Name} has no buttons." : $"{dev.Name} has buttons 1 to {dev.ButtonCount}, so B{b} doesn't exist.") + wrongDeviceHint));
                    return;
                }
                // Script buttons are one-based and the stored index is zero-based, so B1 becomes
                // index 0.
                index = b - 1;
            }
            else
            {
                result.Rows.Add(ErrorRow(n, dev.Name, "doesn't say which \"button\", \"hat\" or \"axis\"."));
                return;
            }

            var control = $"{dev.Name}{layerTag} · {ControlNameShort(dev, index)}";
            var ctrlName = SafeButtonName(ctx, dev, index);
            if (ctrlName != null) control += $" \"{ctrlName}\"";

            // Current binding of this control on the chosen layer. Each press row describes the
            // slot it would overwrite from this value.
            var beforeButton = EffectiveButton(ctx, dev, layer, index, buttonStore, out _);
            // Read once for the entry and applied to every single keyboard action below.
            bool holdKey = PanelScriptBuilder.GetBoolShared(e, "holdKey");

            var presses = new List<(PressKind Kind, string Source)>();
            // Each source found adds its own row, so one entry can produce for example a toggle
            // row plus a long-press row.
            if (PanelScriptBuilder.TryGetPropertyAnyCaseShared(e, "toggle", out var toggleEl) && toggleEl.ValueKind == JsonValueKind.Object)
                presses.Add((PressKind.Toggle, "toggle"));
            // A step list can be given as a top-level "step" array or as "action": { "steps":
            // [...] }. In the second form, "action" is not also treated as a plain action.
            bool hasStep = PanelScriptBuilder.TryGetPropertyAnyCaseShared(e, "step", out var stepEl) && stepEl.ValueKind == JsonValueKind.Array;
            if (!hasStep && PanelScriptBuilder.TryGetPropertyAnyCaseShared(e, "action", out var actEl)
                && actEl.ValueKind == JsonValueKind.Object
                && PanelScriptBuilder.TryGetPropertyAnyCaseShared(actEl, "steps", out stepEl) && stepEl.ValueKind == JsonValueKind.Array)
                hasStep = true;
            // For both "step" and a plain "action", the press kind comes from "press" through
            // ParsePress.
            if (hasStep)
                presses.Add((ParsePress(PanelScriptBuilder.GetStringShared(e, "press")), "step"));
            else if (PanelScriptBuilder.TryGetPropertyAnyCaseShared(e, "action", out _))
                presses.Add((ParsePress(PanelScriptBuilder.GetStringShared(e, "press")), "action"));
            // The explicit keys "short", "long", "double", "hold" and "release" each add a row for
            // their own press kind, in that fixed order.
            foreach (var (key, pressKind) in new[] { ("short", PressKind.Short), ("long", PressKind.Long),
                                                  ("double", PressKind.Double), ("hold", PressKind.Hold),
                                                  ("release", PressKind.Release) })
                if (ExactProperty(e, key, out _)) presses.Add((pressKind, key));

            if (presses.Count == 0)
            {
                result.Rows.Add(ErrorRow(n, control, "has no \"action\" (or \"toggle\" or \"step\") to bind."));
                return;
            }

            // Build the condition up-front so every press of this entry shares it.
            ButtonBindingStore.ConditionSpec gate = null;
            // The condition is parsed once. If it fails, every press row of the entry gets the
            // same issues.
            var gateIssues = new List<string>();
            string gateText = "";
            // "if", "when" and "condition" are aliases, and the first one present is used.
            bool hasCond = PanelScriptBuilder.TryGetPropertyAnyCaseShared(e, "if", out var condEl)
                        || PanelScriptBuilder.TryGetPropertyAnyCaseShared(e, "when", out condEl)
                        || PanelScriptBuilder.TryGetPropertyAnyCaseShared(e, "condition", out condEl);
            if (hasCond)
            {
                gate = ParseCondition(condEl, ctx, dev, gateIssues, out gateText);
                // Guarantees that a failed condition always leaves at least one explanation for
                // the rows.
                if (gate == null && gateIssues.Count == 0) gateIssues.Add("the \"if\" condition couldn't be read.");
            }

            foreach (var (kind, how) in presses)
            {
                var row = new ScriptRow { EntryNumber = n, Note = note, Kind = kind, Device = dev,
                                          Layer = layer, StoreId = storeId, Index = index,
                                          Control = control, Press = PressText(kind) };
                var shared = new PanelScriptBuilder.SharedNotes();
                var extraNotes = new List<string>();

                // Each row gets its own SharedNotes and note list, so warnings from one press
                // don't leak into another.
                if (how == "step")
                {
                    var list = new List<ButtonBindingStore.ActionSpec>();
                    int k = 0;
                    foreach (var stepItem in stepEl.EnumerateArray())
                    {
                        k++;
                        // Each step item is wrapped as {"a": item} so ReadSlot can read it as a
                        // named property, just as it reads any other slot.
                        using var doc = JsonDocument.Parse("{\"a\":" + stepItem.GetRawText() + "}");
                        var job = doc.RootElement;
                        if (!ReadSlot(job, "a", $"{entry} step {k}", sim, dcsAircraft, false, shared, out var a, out var sq)) continue;
                        // A step must be one action. A sequence is reduced to its only action, or
                        // dropped with a warning if it has more than one.
                        if (a != null) { list.Add(a); continue; }
                        if (sq != null)
                        {
                            var one = sq.Where(x => x?.Action != null).Select(x => x.Action).ToList();
                            if (one.Count == 1) { list.Add(one[0]); continue; }
                            shared.Warnings.Add($"step {k} is a list of actions; each step is one action, so it was left out.");
                        }
                    }
                    // The generic problem is added only when no warning already explains why
                    // nothing was usable.
                    if (list.Count == 0)
                    {
                        row.Status = RowStatus.Error;
                        if (shared.Warnings.Count == 0) row.Problems.Add("the step list has no action HangarControl can use.");
                    }
                    else
                    {
                        if (list.Count == 1) shared.Warnings.Add("the step list has only one action, so every press does the same thing.");
                        // StepList is set only when it has at least one action, so an empty list
                        // leaves the row without one.
                        row.StepList = list; row.Press = PressText(kind) + " (step)";
                    }
                    row.Sends = $"steps: {string.Join(" > ", list.Select(a => a.ToDisplay()))}";
                    AfterParse(sim, names, StepsOf(list), null, shared, extraNotes);
                }
                else if (kind == PressKind.Toggle)
                {
                    // Both halves are read independently. onSeq is preferred over wrapping the
                    // single action with Steps, and a failed read leaves that half null.
                    var okOn  = ReadSlot(toggleEl, "on",  $"{entry} toggle", sim, dcsAircraft, true, shared, out var onA, out var onSeq);
                    var okOff = ReadSlot(toggleEl, "off", $"{entry} toggle", sim, dcsAircraft, true, shared, out var offA, out var offSeq);
                    row.ToggleOn  = okOn  ? (onSeq  ?? Steps(onA))  : null;
                    row.ToggleOff = okOff ? (offSeq ?? Steps(offA)) : null;
                    // Missing both halves is an error. Missing one half only warns, because
                    // alternate presses then do nothing.
                    if (row.ToggleOn == null && row.ToggleOff == null)
                    { row.Status = RowStatus.Error; row.Problems.Add("the toggle has no usable \"on\" or \"off\" action."); }
                    else if (row.ToggleOn == null || row.ToggleOff == null)
                        shared.Warnings.Add($"the toggle only has an \"{(row.ToggleOn == null ? "off" : "on")}\" action, so every second press does nothing.");
                    row.Sends = $"on: {Seq(row.ToggleOn)}  /  off: {Seq(row.ToggleOff)}";
                    AfterParse(sim, names, row.ToggleOn, null, shared, extraNotes);
                    AfterParse(sim, names, row.ToggleOff, null, shared, extraNotes);
                }
                else
                {
                    ButtonBindingStore.ActionSpec single = null;
                    List<ButtonBindingStore.SequenceStep> seq = null;
                    bool okAct;
                    // A press object holding a "vjoy" object is read as a vJoy button, bypassing
                    // ReadSlot.
                    if (PanelScriptBuilder.TryGetPropertyAnyCaseShared(e, how, out var pressEl) && pressEl.ValueKind == JsonValueKind.Object
                        && PanelScriptBuilder.TryGetPropertyAnyCaseShared(pressEl, "vjoy", out var vjPressEl) && vjPressEl.ValueKind == JsonValueKind.Object)
                    {
                        single = VJoyButton(vjPressEl, shared);
                        okAct = single != null;
                    }
                    else
                    {
                        okAct = ReadSlot(e, how, entry, sim, dcsAircraft, false, shared, out single, out seq);
                    }
                    if (!okAct) { row.Status = RowStatus.Error; if (shared.Warnings.Count == 0) row.Problems.Add("has no action HangarControl can use."); }
                    // holdKey only applies to a single Keyboard action. For any other kind, or for
                    // a sequence, it is ignored with a warning.
                    if (single != null && holdKey)
                    {
                        if (single.Kind == ButtonBindingStore.ActionKind.Keyboard) single.KeyboardHold = true;
                        else shared.Warnings.Add("\"holdKey\" only works with a keyboard \"key\" action, so it was ignored.");
                    }
                    if (seq != null && holdKey) shared.Warnings.Add("\"holdKey\" doesn't work with a list of actions, so it was ignored.");
                    row.Single = single; row.Sequence = seq;
                    row.Sends = single != null ? single.ToDisplay() : Seq(seq);
                    AfterParse(sim, names, seq, single, shared, extraNotes);
                }

                // When the condition failed to parse, each press row becomes an error carrying the
                // condition's issues.
                if (hasCond)
                {
                    if (gate == null)
                    {
                        row.Status = RowStatus.Error;
                        foreach (var g in gateIssues) row.Problems.Add(g);
                    }
                    else
                    {
                        foreach (var g in gateIssues) row.Problems.Add(g);

                        bool hasElseRow = PanelScriptBuilder.TryGetPropertyAnyCaseShared(e, "else", out _);
                        // Step and toggle rows keep their shape and simply carry the gate. They
                        // have no "else", so a false condition does nothing.
                        if (row.StepList != null || kind == PressKind.Toggle)
                        {
                            row.Gate = gate;
                            if (hasElseRow) row.Problems.Add("\"else\" doesn't work with a step or toggle, so it was ignored. When the condition is false nothing happens.");
                            row.Sends = $"if {gateText}: {row.Sends}";
                        }
                        else if (row.Single != null || row.Sequence != null)
                        {
                            // Under a condition, the key can't be held, so KeyboardHold is turned
                            // back off and the user is told.
                            if (row.Single?.KeyboardHold == true)
                            {
                                row.Single.KeyboardHold = false;
                                row.Problems.Add("\"holdKey\" doesn't work together with \"if\", so the key is a quick tap. Bind the held key without a condition.");
                            }
                            if (row.Sequence != null && row.Sequence.Any(x => x != null && x.HoldMs > 0))
                                row.Problems.Add("a list under \"if\" doesn't keep each step's hold time; every step is a quick press.");
                            // The then-action is folded by ChainOf into one ActionSpec built from
                            // the single action or the sequence.
                            var thenCond = ChainOf(row.Single, row.Sequence);
                            ButtonBindingStore.ActionSpec elseCond = null;
                            if (hasElseRow)
                            {
                                // The "else" slot is read like any press slot. A failed read drops
                                // only the else branch, not the row.
                                if (ReadSlot(e, "else", $"{entry} else", sim, dcsAircraft, false, shared, out var elseS, out var elseSeq))
                                {
                                    AfterParse(sim, names, elseSeq, elseS, shared, extraNotes);
                                    elseCond = ChainOf(elseS, elseSeq);
                                }
                                else row.Problems.Add("the \"else\" action couldn't be read, so it was left out.");
                            }
                            if (thenCond != null)
                            {
                                // The else branch rides on the then-action as its AltAction.
                                if (elseCond != null) thenCond.AltAction = elseCond;
                                row.TryThen = thenCond;
                                // The row's action becomes an empty None action holding one
                                // conditional action. The condition is retried every 120 ms for up
                                // to 1500 ms, and the first match runs. TryThen keeps the plain
                                // then-action for the row.
                                row.Single = new ButtonBindingStore.ActionSpec
                                {
                                    Kind    = ButtonBindingStore.ActionKind.None,
                                    ConditionalActions = new() { new ButtonBindingStore.ConditionalAction { Condition = gate, Action = thenCond } },
                                    EvaluationMode       = ButtonBindingStore.ConditionEvaluationMode.FirstMatch,
                                    ConditionRetryIntervalMs = 120,
                                    ConditionRetryTimeoutMs  = 1500,
                                };
                                row.Sequence = null;
                                row.Sends = $"if {gateText}: {thenCond.ToDisplay()}{ChainText(thenCond)}"
                                          + (elseCond != null ? $"  else: {elseCond.ToDisplay()}{ChainText(elseCond)}" : "");
                            }
                        }
                    }
                }

                foreach (var w in shared.Warnings) row.Problems.Add(StripWhere(w, entry));
                foreach (var a in extraNotes)      row.Problems.Add(a);

                // A toggle is compared with the existing short-press slot, since that is the slot
                // it would overwrite.
                var replaced = DescribeSlot(beforeButton, kind == PressKind.Toggle ? PressKind.Short : kind);
                row.Replaces = replaced ?? "";
                // A long press gets a warning when the button also has a Hold action, because Hold
                // starts first.
                if (kind == PressKind.Long && beforeButton != null && DescribeSlot(beforeButton, PressKind.Hold) != null)
                    row.Problems.Add("This button also has a Hold action, which starts at half a second, before a long press counts.");

                // Error is final. Otherwise the row is Check if it has any problem, or Ok if it
                // has none.
                if (row.Status != RowStatus.Error)
                    row.Status = row.Problems.Count > 0 ? RowStatus.Check : RowStatus.Ok;
                result.Rows.Add(row);
            }
        }
    }
}
