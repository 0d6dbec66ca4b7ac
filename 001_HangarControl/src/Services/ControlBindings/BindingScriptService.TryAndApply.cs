/*
 * Turns ticked script rows into stored button and axis bindings, and lets one row be fired once
 * against a running sim first. TryRowAsync asks SimNotReady about the whole row, then picks one
 * part of it using the row's TryCount and runs it through RunSteps and RunOne, which hand each
 * action to ActionExecutor. Apply first snapshots every binding it will touch into an undo file
 * and stops if that fails. It then creates any missing layers, writes buttons grouped by store and
 * index, and writes axes row by row, counting only writes that read back as expected. If any Bravo
 * device was written, the Bravo bindings are reloaded at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Services.Backup;
using HangarControl.Services.DCS;
using HangarControl.Services.HoneycombBravo;
using HangarControl.Services.SimConnect;
using HangarControl.Services.XPlane;
using static HangarControl.Services.ControlBindings.AxisBindingStore;
using static HangarControl.Services.ControlBindings.ButtonBindingStore;
using static HangarControl.Services.ControlBindings.DeviceLayerStore;

namespace HangarControl.Services.ControlBindings
{
    /// <summary>
    /// Assistant mode.  This is where a script actually becomes bindings:
    /// checked rows are written through the button and axis stores, and a
    /// single row can be tried against the running sim first.
    /// </summary>
    public static partial class BindingScriptService
    {
        // ── Try (one step, one tick) ───────────────────────────────────

        /// <summary>
        /// Run a row's action straight away.  Returns an error message or null.
        /// Keyboard is the one exception: sending it from here would type into
        /// this window.
        /// </summary>
        public static async Task<string> TryRowAsync(ScriptRow row, string sim)
        {
            // Nothing is run and null comes back, the same value a successful try returns.
            if (!row.CanTry) return null;
            // SimNotReady looks at every action in the row, so a keyboard step or a disconnected
            // sim anywhere in it blocks the try, even if that part would not run this tick.
            string unready = SimNotReady(sim, row);
            if (unready != null) return unready;

            try
            {
                // Toggle has two directions.  The flip alternates between them, so
                // each tick does the other half.  When one half is missing, the one
                // that is there is run every time.
                if (row.Kind == PressKind.Toggle)
                {
                    // Example: TryCount 0 runs ToggleOn, 1 runs ToggleOff, 2 runs ToggleOn again.
                    // If ToggleOn is null, the even ticks fall back to ToggleOff too. TryCount
                    // lives on the row, so the alternation carries on across calls.
                    var left = row.TryCount % 2 == 0 ? row.ToggleOn ?? row.ToggleOff : row.ToggleOff ?? row.ToggleOn;
                    // The count goes up before the steps run, so a half that throws still moves
                    // the next try on to the other half.
                    row.TryCount++;
                    await RunSteps(left).ConfigureAwait(true);
                    return null;
                }

                // "Then" wins over tapping.
                if (row.TryThen != null)
                {
                    // Only the single TryThen action is passed to RunOne, so it gets the same copy
                    // and DCS pulse handling as a single action.
                    await RunOne(row.TryThen).ConfigureAwait(true);
                    return null;
                }

                // Tapping walks the taps in order, one per press.  The cycle is the
                // count of presses rather than a timer.
                if (row.StepList != null && row.StepList.Count > 0)
                {
                    // Example: with three taps, TryCount 0, 1, 2, 3 picks taps 0, 1, 2, 0. The
                    // Count > 0 check above keeps the modulo from dividing by zero.
                    var step = row.StepList[row.TryCount % row.StepList.Count];
                    row.TryCount++;
                    await RunOne(step).ConfigureAwait(true);
                    return null;
                }

                // A sequence runs all of its steps, with their delays, in a single try, unlike
                // taps.
                if (row.Sequence != null) { await RunSteps(row.Sequence).ConfigureAwait(true); return null; }
                // A row with none of these parts set runs nothing and still reports success.
                if (row.Single != null) await RunOne(row.Single).ConfigureAwait(true);
                return null;
            }
            catch (Exception ex)
            {
                // Any exception from running the steps is logged and returned as text, so the
                // caller gets a message rather than a fault.
                App.Logger?.LogWarning(MODULE_ID, "BS-W040", $"Try failed for binding {row.EntryNumber}: {ex.Message}");
                return "That didn't run: " + ex.Message;
            }
        }

        private static async Task RunSteps(List<SequenceStep> steps)
        {
            if (steps == null) return;
            foreach (var s in steps)
            {
                if (s?.Action == null) continue;
                // Waits are capped at 10000 ms, so no single step pauses a try for more than ten
                // seconds. Zero or negative delays do not wait at all.
                if (s.DelayMs > 0) await Task.Delay(Math.Min(s.DelayMs, 10000)).ConfigureAwait(true);
                await RunOne(s.Action).ConfigureAwait(true);
            }
        }

        /// <summary>
        /// Fires one action as an instant press. It works on a copy so the row's stored settings,
        /// such as KeyboardHold, stay as they are.
        /// </summary>
        private static async Task RunOne(ActionSpec spec)
        {
            // Never change the row's own action.
            var action = CloneSpec(spec) ?? spec;

            // One instant action: nothing is held down.
            action.KeyboardHold = false;

            // 'pause' is not an input at all, so there is nothing to send.
            if (action.Kind == ActionKind.Pause) return;

            ActionExecutor.Execute(action);

            // A pulsed DCS command is released again after a short delay.
            if (action.Kind == ActionKind.DcsCommand && action.DcsPulse)
            {
                // A pulsed DCS command is pressed, held for 120 ms, then released using the same
                // SimEvent.
                await Task.Delay(120).ConfigureAwait(true);
                ActionExecutor.TrySendDcsRelease(action.SimEvent);
            }
        }

        private static string SimNotReady(string sim, ScriptRow row)
        {
            // Kinds are gathered from every part of the row, not just the part TryRowAsync will
            // run this tick.
            var kinds = new List<ActionKind>();
            if (row.Single != null) kinds.Add(row.Single.Kind);
            if (row.TryThen != null)
            {
                // The then-chain carries the rest of an "if" row's steps as chained actions.
                kinds.Add(row.TryThen.Kind);
                // A null chain counts as empty, and null entries in it are skipped.
                kinds.AddRange((row.TryThen.ChainedActions ?? new()).Where(a => a != null).Select(a => a.Kind));
            }
            // Taps are checked through StepsOf, alongside the sequence and both toggle halves.
            foreach (var list in new[] { row.Sequence, row.ToggleOn, row.ToggleOff, StepsOf(row.StepList) })
            {
                if (list == null) continue;
                kinds.AddRange(list.Where(s => s?.Action != null).Select(s => s.Action.Kind));
            }

            // Keyboard is checked before the connections, so its message wins over a connection
            // message.
            if (kinds.Contains(ActionKind.Keyboard))
                return "Keyboard keys can't be tried from here, they'd type into this window. Apply, then test it in the sim.";

            // An exception while reading connection state is swallowed, and the row counts as
            // ready. Any failure then surfaces through the catch in TryRowAsync.
            try
            {
                if (kinds.Contains(ActionKind.SimConnect) && !SimConnectService.Instance.IsConnected)
                    return "MSFS isn't connected, so there's nothing to try it on. Start the sim and load the aircraft.";
                if (kinds.Contains(ActionKind.DcsCommand) && !DcsControlService.Instance.IsConnected)
                    return "DCS isn't connected, so there's nothing to try it on. Start a mission in the aircraft.";
                if ((kinds.Contains(ActionKind.XPlaneCommand) || kinds.Contains(ActionKind.XPlaneDataRef))
                    && !XPlaneService.Instance.IsConnected)
                    return "X-Plane isn't connected, so there's nothing to try it on.";
            }
            catch { }
            return null;
        }

        // ── Apply ──────────────────────────────────────────────────────

        public static string UndoFolder => Path.Combine(HcBackupService.SafetyBackupFolder, "Binding Scripts");

        /// <summary>
        /// Writes the selected rows and reports back through ApplyResult: Error, UndoPath, Written
        /// and LayersMade. An early return leaves in place anything already saved before it.
        /// </summary>
        public static ApplyResult Apply(ProfileContext ctx, IEnumerable<ScriptRow> selected)
        {
            var result = new ApplyResult();
            // Rows with an error status, no device or a negative index are dropped. The undo Count
            // and the final log line use this filtered count.
            var rows = selected.Where(r => r.Status != RowStatus.Error && r.Device != null && r.Index >= 0).ToList();
            if (rows.Count == 0) { result.Error = "Nothing is ticked to bind."; return result; }

            var buttons = new ButtonBindingStore();
            var axes = new AxisBindingStore();

            // Snapshot everything before it is changed.  If the snapshot cannot be
            // written then nothing is written either.
            var undo = new UndoFile
            {
                ProfileId = ctx.ProfileId,
                ProfileName = ctx.ProfileName,
                CreatedUtc = DateTime.UtcNow,
                Count = rows.Count
            };
            // Rows are grouped by store and index, so several ticked presses on one button share a
            // single snapshot.
            foreach (var g in rows.Where(r => r.Kind != PressKind.Axis).GroupBy(r => (r.StoreId, r.Index)))
            {
                undo.Buttons.Add(new UndoButton
                {
                    StoreId = g.Key.StoreId,
                    ButtonIndex = g.Key.Index,
                    Before = Clone(buttons.Load(g.Key.StoreId, g.Key.Index))
                });
            }
            foreach (var g in rows.Where(r => r.Kind == PressKind.Axis).GroupBy(r => (r.StoreId, r.Index)))
            {
                undo.Axes.Add(new UndoAxis
                {
                    StoreId = g.Key.StoreId,
                    SourceIndex = g.Key.Index,
                    Before = Clone(axes.Load(g.Key.StoreId, g.Key.Index))
                });
            }

            try
            {
                Directory.CreateDirectory(UndoFolder);
                // The name is the profile id in N format (hex digits, no hyphens) plus local time
                // to the millisecond, so each apply gets its own file.
                var undoPath = Path.Combine(UndoFolder,
                    $"{ctx.ProfileId:N}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss-fff}.json");
                // The undo copy is on disk before any binding changes. If the write throws, the
                // method returns before anything is bound.
                AtomicFile.WriteAllText(undoPath, JsonSerializer.Serialize(undo, s_undoJson));
                result.UndoPath = undoPath;
            }
            catch (Exception ex)
            {
                App.Logger?.LogError(MODULE_ID, "BS-E050", "Undo file could not be saved; nothing was bound.", ex);
                result.Error = "HangarControl couldn't save the undo copy, so nothing was changed.\n\n" + ex.Message;
                return result;
            }

            // Create any new layers first, so that every write below is stored
            // against a layer that already exists on disk.
            var layers = new DeviceLayerStore();
            // Distinct pairs mean a layer used by many rows is handled once. Default layers are
            // never created here.
            foreach (var l in rows.Where(r => r.Layer != null && !r.Layer.IsDefault)
                                  .Select(r => (r.Device, r.Layer)).Distinct())
            {
                // The device already lists this layer, so there is nothing to create.
                if (l.Device.Layers.Any(x => x.Id == l.Layer.Id)) continue;
                ScriptDevice dev = l.Device;
                DeviceLayer layer = l.Layer;
                try
                {
                    string key = dev.LayerConfigKey ?? DeviceLayerStore.KeyFromScopedId(dev.BaseScopedId);
                    // With no saved config for the device yet, a new enabled one is started under
                    // this key.
                    var cfg = layers.LoadConfig(key) ?? new DeviceLayerConfig { DeviceKey = key, Enabled = true };

                    // The layer may already be on disk; then it is only recorded on
                    // the device.
                    cfg.Layers ??= new List<DeviceLayer>();
                    // The layer is already saved, so it is only added to the device's list.
                    // Nothing is saved and it is not reported as made.
                    if (cfg.Layers.Any(x => x.Id == layer.Id))
                    { dev.Layers.Add(layer); continue; }
                    // Another non-default layer with the same name, ignoring case, stops the whole
                    // apply. The undo file and any layers saved earlier in this loop stay.
                    if (cfg.Layers.Any(x => !x.IsDefault && string.Equals(x.Name, layer.Name, StringComparison.OrdinalIgnoreCase)))
                    { result.Error = dev.Name + " got a layer called \"" + layer.Name + "\" while the script was open. " +
                                     "Press Check again, then Apply."; return result; }

                    var defLayer = cfg.Layers.FirstOrDefault(x => x.IsDefault);
                    // A missing default layer is created with buttons-and-axes mode, so the saved
                    // config always has one.
                    if (defLayer == null) defLayer = new DeviceLayer { Id = Guid.NewGuid(), Name = "Default", IsDefault = true, Mode = DeviceLayerStore.LayerMode.ButtonsAndAxes, Enabled = true };
                    var extra = cfg.Layers.Where(x => !x.IsDefault).ToList();
                    // Example: existing layers A and B, new layer N and default D get orders 0, 1,
                    // 2, 3.
                    extra.Add(layer); extra.Add(defLayer);
                    // One order across all layers, with the default layer last.
                    for (int i = 0; i < extra.Count; i++) extra[i].Order = i;
                    cfg.Layers = extra;
                    cfg.DeviceKey = key;
                    layers.SaveConfig(cfg);

                    // The config is read back, and the layer must be in it before any binding is
                    // written against it.
                    var back = layers.LoadConfig(key);
                    if (back == null || !back.Layers.Any(x => x.Id == layer.Id))
                    { result.Error = $"HangarControl couldn't save the layer \"{layer.Name}\" on {dev.Name}, so nothing was bound."; return result; }
                    // The cache for this key is cleared, so the layer gate sees the new layer
                    // rather than an older cached config.
                    DeviceLayerGate.InvalidateCache(key);

                    dev.LayerConfigKey = key;
                    dev.Layers.Add(layer);
                    result.LayersMade.Add(dev.Name + ": " + layer.Name);
                    App.Logger?.LogInfo(MODULE_ID, "BS-LAYER",
                        $"Binding script made layer '{layer.Name}' on {dev.Name} ({DeviceLayerStore.GetConditionSummary(layer)})");
                }
                catch (Exception ex)
                {
                    App.Logger?.LogError(MODULE_ID, "BS-E055",
                        $"Layer {layer.Name} on {dev.Name} could not be saved", ex);
                    result.Error = $"HangarControl couldn't save the layer \"{layer.Name}\" on {dev.Name}, so nothing was bound.\n\n{ex.Message}";
                    return result;
                }
            }

            bool anyBravo = false;

            // Buttons.  Each one is written once, with every state that was ticked
            // for it.
            foreach (var g in rows.Where(r => r.Kind != PressKind.Axis).GroupBy(r => (r.StoreId, r.Index)))
            {
                // The device and layer for the whole group come from its first row.
                var first = g.First();
                var device = first.Device;

                ButtonBinding before = buttons.Load(g.Key.StoreId, g.Key.Index);
                ButtonBinding b;
                // There are three starting points. A stored, uncleared binding is copied. With
                // nothing stored, the copy comes from EffectiveButton for this layer, or a new
                // binding if that is null. A stored but cleared binding is replaced with a new
                // one.
                if (before != null && !before.Cleared) b = Clone(before);
                else if (before == null)
                {
                    var eff = EffectiveButton(ctx, device, first.Layer, g.Key.Index, buttons, out _);
                    b = eff == null ? new ButtonBinding() : Clone(eff);
                }
                else b = new ButtonBinding();

                // If the copy fails, the button is left alone and none of its rows are counted.
                if (b == null)
                {
                    App.Logger?.LogWarning(MODULE_ID, "BS-W053",
                        $"{device.Name} {ControlName(device, g.Key.Index)}: the existing binding couldn't be copied, so it was left alone.");
                    continue;
                }

                b.ButtonIndex = g.Key.Index;
                // Cleared is reset so the saved binding is live again.
                b.Cleared = false;

                // SetPress runs once per row in group order, so every press ticked for this button
                // goes into one binding and one save.
                foreach (var r in g) SetPress(b, r);

                // The first note becomes the description when there is none.
                if (string.IsNullOrWhiteSpace(b.Description))
                {
                    var note = g.Select(r => r.Note).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
                    if (note != null) b.Description = note;
                }

                try
                {
                    buttons.Save(g.Key.StoreId, b);

                    // Saved rows are counted by reading them back.
                    var stored = buttons.Load(g.Key.StoreId, g.Key.Index);
                    foreach (var r in g)
                    {
                        // Toggle rows are compared on the Short slot.
                        var k = r.Kind == PressKind.Toggle ? PressKind.Short : r.Kind;
                        // Written counts rows, not buttons. Two rows on one button add two when
                        // both slots read back the same.
                        if (stored != null && !stored.Cleared && DescribeSlot(stored, k) == DescribeSlot(b, k))
                            result.Written++;
                    }
                    // Only set after a save that did not throw.
                    anyBravo |= device.IsBravo;
                }
                catch (Exception ex)
                {
                    // A failed save is logged and the loop goes on, so the other bindings are
                    // still written. The failed rows do not count toward Written.
                    App.Logger?.LogError(MODULE_ID, "BS-E051",
                        $"Binding {device.Name} {ControlName(device, g.Key.Index)} failed to save", ex);
                }
            }

            // Axes.
            foreach (var r in rows.Where(r => r.Kind == PressKind.Axis && (r.AxisAction != null || r.AxisZones != null)))
            {
                var dev = r.Device;
                AxisBinding before = axes.Load(r.StoreId, r.Index);
                AxisBinding b;
                if (before != null && !before.Cleared) b = Clone(before);
                else if (before == null)
                {
                    var eff = EffectiveAxis(ctx, dev, r.Layer, r.Index, axes, out _);
                    b = eff == null ? new AxisBinding() : Clone(eff);
                }
                else b = new AxisBinding();

                if (b == null)
                {
                    App.Logger?.LogWarning(MODULE_ID, "BS-W054",
                        $"{dev.Name} axis {AxisLabel(r.Index)}: the existing binding couldn't be copied, so it was left alone.");
                    continue;
                }

                b.DeviceId = r.StoreId;
                b.SourceIndex = r.Index;
                b.Cleared = false;
                // The expression and all segments are replaced. Only the other settings carry over
                // from the copy.
                b.RpnExpression = null;
                b.Segments = new List<AxisBindingStore.Segment>();

                // The action that sends the axis value itself.
                if (r.AxisAction != null)
                {
                    // One segment from 0 percent in both directions, which sends the axis value
                    // itself through the action.
                    b.Segments.Add(new AxisBindingStore.Segment
                    {
                        ThresholdPercent = 0.0,
                        Direction = "Both",
                        UseAxisValue = true,
                        Action = CloneSpec(r.AxisAction) ?? r.AxisAction
                    });
                }

                // Each zone is its own segment with its own action.
                foreach (var (from, to, a) in r.AxisZones ?? new List<(double, double, ActionSpec)>())
                {
                    // Each zone is a range segment with 1 percent hysteresis, active in both
                    // directions.
                    b.Segments.Add(new AxisBindingStore.Segment
                    {
                        UseRange = true,
                        FromPercent = from,
                        ToPercent = to,
                        Direction = "Both",
                        HysteresisPercent = 1.0,
                        Action = CloneSpec(a) ?? a
                    });
                }
                // Invert changes only when the row gives a value; otherwise the copied setting
                // stays.
                if (r.Invert.HasValue) b.Invert = r.Invert.Value;
                // Only filled when unset: index 6 and above becomes a slider, lower indexes do
                // not.
                if (b.IsSlider == null) b.IsSlider = r.Index >= 6;
                // A note always replaces the axis description. For buttons, a note is only used
                // when the description is empty.
                if (!string.IsNullOrWhiteSpace(r.Note)) b.Description = r.Note;

                try
                {
                    axes.Save(b);

                    // Counted against what was actually stored, comparing the
                    // segment count and the first segment's action.
                    var orig = axes.Load(r.StoreId, r.Index);
                    // The read-back check compares the segment count and the first segment's
                    // SimEvent and Kind, not every segment.
                    string a0 = orig?.Segments?.FirstOrDefault()?.Action?.SimEvent;
                    if (orig != null && !orig.Cleared
                        && b.Segments.Count > 0
                        && orig.Segments?.Count == b.Segments.Count
                        && string.Equals(a0, b.Segments[0].Action?.SimEvent, StringComparison.Ordinal)
                        && orig.Segments[0].Action?.Kind == b.Segments[0].Action?.Kind)
                        result.Written++;
                    // Only set after a save that did not throw.
                    anyBravo |= dev.IsBravo;
                }
                catch (Exception ex)
                {
                    App.Logger?.LogError(MODULE_ID, "BS-E052",
                        $"Axis {dev.Name} {AxisLabel(r.Index)} failed to save", ex);
                }
            }

            if (anyBravo)
            {
                // A failing reload is ignored, and the bindings written stay saved.
                try { BravoRuntime.Instance.ReloadBindings(); } catch { }
            }

            // The log reports rows written against the filtered row count, plus the undo path.
            App.Logger?.LogInfo(MODULE_ID, "BS-APPLY",
                $"Binding script applied to '{ctx.ProfileName}': {result.Written} of {rows.Count} written. Undo: {result.UndoPath}");
            return result;
        }
    }
}
