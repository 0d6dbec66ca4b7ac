/*
 * Builds a flat list of every control binding in a profile, ready to display. It asks a separate
 * store for each device family and appends one row per binding to a shared list. CollectForProfile
 * runs the collectors in a fixed order and wraps each one, so an exception is caught and logged
 * and the remaining collectors still run. The DirectInput and Bravo LED collectors walk the
 * profile inheritance chain, merging devices and bindings so that the first profile in the chain
 * takes precedence; the other collectors read only the given profile. Button rows get their labels
 * from ControlLabeler and are expanded per press type by AppendButtonRows, while each bound axis
 * adds one row.
 */
using System.Linq;

namespace HangarControl.Services.ControlBindings
{
    /// <summary>
    /// Collects a profile's bindings across all supported device types, resolving
    /// profile inheritance, into flat rows.
    /// </summary>
    public sealed class BindingListService
    {
        /// <summary>
        /// One display row. Every collector fills DeviceName, DeviceCategory, Layer, Control,
        /// PressType and Action. Only DirectInput rows set the sort, description, spec, user-name
        /// or axis fields; other rows keep the defaults (SortIndex -1, with Specs, Description,
        /// UserName and AxisEvent null).
        /// </summary>
        public sealed class BindingRow
        {
            public string DeviceName   { get; set; } = "";
            public string DeviceCategory { get; set; } = "";
            public string Layer        { get; set; } = "Default";
            public string Control      { get; set; } = "";
            public string PressType    { get; set; } = "";
            public string Action       { get; set; } = "";

            /// <summary>Control label without the user-assigned name.</summary>
            public string ControlBase  { get; set; } = "";

            /// <summary>Hardware button index, or 100000 + axis index for axes; used for sorting.</summary>
            public int SortIndex       { get; set; } = -1;

            /// <summary>Binding description, falling back to its category.</summary>
            public string Description  { get; set; }

            /// <summary>Action specs behind the row.</summary>
            public System.Collections.Generic.List<ButtonBindingStore.ActionSpec> Specs { get; set; }
            /// <summary>
            /// The separator that belongs with Specs. Step-cycle rows use " | ", the same as their
            /// Action text. Sequence rows keep " &gt; ", although their Action text joins steps
            /// with " → ".
            /// </summary>
            public string SpecJoiner   { get; set; } = " > ";

            /// <summary>User-assigned control name, when one is set.</summary>
            public string UserName { get; set; }
            /// <summary>User-assigned description for the control/binding.</summary>
            public string UserDescription { get; set; }

            /// <summary>Axis binding SimEvent, when this row is an axis.</summary>
            public string AxisEvent { get; set; }
        }

        /// <summary>
        /// Returns rows in collector order (DirectInput, Bravo LED, Knobster, MIDI device, MIDI
        /// learn, dedicated encoder, FCU CUBE, RMP), with no sorting across devices. An empty Guid
        /// returns an empty list without touching any store.
        /// </summary>
        public System.Collections.Generic.List<BindingRow> CollectForProfile(System.Guid profileId)
        {
            var rows = new System.Collections.Generic.List<BindingRow>();
            if (profileId == System.Guid.Empty) return rows;

            // Each collector appends straight into rows, so rows added before a collector throws
            // stay in the result. The code passed to Safe identifies that collector in the log.
            Safe(() => CollectDirectInput(profileId, rows), "BL-001", "DirectInput");
            Safe(() => CollectBravoLeds(profileId, rows), "BL-002", "Bravo LED");
            Safe(() => CollectKnobster(profileId, rows), "BL-003", "Knobster");
            Safe(() => CollectMidiDevice(profileId, rows), "BL-004", "MIDI device");
            Safe(() => CollectMidiLearn(profileId, rows), "BL-005", "MIDI learn");
            Safe(() => CollectDedicatedEncoder(profileId, rows), "BL-006", "Dedicated encoder");
            Safe(() => CollectFcuCube(profileId, rows), "BL-007", "FCU CUBE");
            Safe(() => CollectRmp(profileId, rows), "BL-008", "RMP");
            return rows;
        }

        /// <summary>
        /// Runs one collector and turns any exception into an error log entry holding only the
        /// message, written when App.Logger is not null. A failing store for one device family
        /// therefore does not stop the rest of the list.
        /// </summary>
        private static void Safe(System.Action collect, string code, string what)
        {
            try
            {
                collect();
            }
            catch (System.Exception ex)
            {
                App.Logger?.LogError("BindingList", code, $"{what} collect failed: {ex.Message}", null, null);
            }
        }

        private void CollectDirectInput(System.Guid profileId,
            System.Collections.Generic.List<BindingRow> rows)
        {
            // Every lookup below treats chain[0] as the profile with the highest priority. The
            // device and layer loops keep its entries first, the button loop applies it last, and
            // the axis loop stops at it.
            var chain = ProfileInheritanceService.Instance.GetInheritanceChain(profileId);
            var deviceStore = new DeviceStore();
            var buttonStore = new ButtonBindingStore();
            var axisStore = new AxisBindingStore();
            var layerStore = new DeviceLayerStore();

            // Devices assigned to any profile in the chain (de-duped)
            var devices = new System.Collections.Generic.List<DeviceStore.DeviceDto>();
            // A device that appears in several profiles of the chain is listed once, using the DTO
            // from the earliest profile that has it.
            var seenIds = new System.Collections.Generic.HashSet<System.Guid>();
            foreach (var pid in chain)
                foreach (var d in deviceStore.Load(pid))
                    if (seenIds.Add(d.Id)) devices.Add(d);

            foreach (var d in devices)
            {
                var name = d.FriendlyName ?? d.DisplayName ?? "Unknown Device";
                // inputGuid and modelKey are the two keys InputNameStore uses to find
                // user-assigned names. When both vendor and product id are known, the model key
                // comes from them; otherwise it is derived from the device id and display name.
                var inputGuid = InputNameStore.KeyFor(d.Id, d.DisplayName ?? string.Empty);
                var modelKey = (d.VendorId.HasValue && d.ProductId.HasValue)
                    ? InputNameStore.ModelKey(d.VendorId.Value, d.ProductId.Value)
                    : InputNameStore.ModelKeyFor(d.Id, d.DisplayName ?? string.Empty);

                // Layers available on this device across the chain, child wins
                var seenLayers = new System.Collections.Generic.HashSet<string>(
                    System.StringComparer.OrdinalIgnoreCase);
                // Each layer keeps the profile that supplied it, though the loop below reads only
                // the layer.
                var layers = new System.Collections.Generic.List<(DeviceLayerStore.DeviceLayer layer, System.Guid profile)>();
                foreach (var pid in chain)
                {
                    // Layer config is looked up by the profile's device scope first. If that finds
                    // nothing, it falls back to the key built from the profile id and the device
                    // Guid in "D" format. A profile with no config, or with an empty layer list,
                    // adds nothing.
                    var cfg = layerStore.FindConfigKey(pid, ScopedIds.ForDevice(pid, d.Id), d.Id)?.Config
                              ?? layerStore.LoadConfig(DeviceLayerStore.KeyFromProfileDevice(pid, d.Id.ToString("D")));
                    if (cfg == null || cfg.Layers.Count == 0) continue;
                    // Names compare case-insensitively, so a parent's "Cruise" is dropped when the
                    // child already has "CRUISE".
                    foreach (var layer in cfg.Layers)
                        if (seenLayers.Add(layer.Name)) layers.Add((layer, pid));
                }
                // With no layer config anywhere in the chain, the device still gets one Default
                // layer, so its unlayered bindings are listed.
                if (layers.Count == 0)
                    layers.Add((new DeviceLayerStore.DeviceLayer { Name = "Default", IsDefault = true }, profileId));

                // Keyboard detection rests only on the display name containing "Keyboard" in any
                // case. It switches the labeler to virtual-key names.
                var isKeyboard = (d.DisplayName ?? string.Empty)
                    .Contains("Keyboard", System.StringComparison.OrdinalIgnoreCase);
                // pb is the physical button count reported by App.Hardware. When the device is not
                // found, -1 makes the labeler treat every index as a plain button.
                int physicalButtons = App.Hardware.TryGet(d.Id, out _, out _, out var pb) ? pb : -1;
                var labeler = new ControlLabeler(isKeyboard, physicalButtons);

                foreach (var (layer, _) in layers)
                {
                    // button bindings, child-over-parent, layer-aware
                    var bindings = new System.Collections.Generic.Dictionary<int, ButtonBindingStore.ButtonBinding>();
                    // Walks from the last profile in the chain down to chain[0], so later writes
                    // override earlier ones. For example, if the parent binds button 3 and the
                    // child stores a Cleared entry for it, the Remove drops the parent's binding
                    // and no row appears. A child entry without Cleared replaces the parent's
                    // binding instead.
                    for (int i = chain.Count - 1; i >= 0; i--)
                    {
                        var sid = ScopedIds.ForDevice(chain[i], d.Id);
                        // Default-layer bindings sit directly under the device scope; other layers
                        // use a scope id derived from it and the layer.
                        if (!layer.IsDefault) sid = DeviceLayerStore.GetLayerScopedId(sid, layer);
                        foreach (var b in buttonStore.LoadAll(sid))
                        {
                            if (b.Cleared) bindings.Remove(b.ButtonIndex);
                            else bindings[b.ButtonIndex] = b;
                        }
                    }
                    // OrderBy gives ascending hardware index within each layer; rows are not
                    // sorted across layers or devices here.
                    foreach (var b in bindings.Values.OrderBy(b => b.ButtonIndex))
                    {
                        // AppendButtonRows can add zero or several rows for one binding, so the
                        // range from before to rows.Count holds exactly this button's rows.
                        int before = rows.Count;
                        AppendButtonRows(rows, name, "DirectInput", layer.Name, b, labeler);
                        // User-assigned control name is appended to the Control label;
                        // the sort key keeps the hardware index
                        var userName = InputNameStore.GetButtonName(inputGuid, modelKey, b.ButtonIndex, profileId);
                        // A user name made only of whitespace counts as no name.
                        if (!string.IsNullOrWhiteSpace(userName))
                            for (int i = before; i < rows.Count; i++)
                            {
                                // For example, "Button 4" with user name "Gear" becomes "Button 4
                                // · Gear", while ControlBase stays "Button 4". The label gets the
                                // untrimmed name and UserName the trimmed one.
                                rows[i].Control = rows[i].Control + " · " + userName;
                                rows[i].UserName = userName.Trim();
                            }
                    }

                    // axis bindings, child-over-parent, layer-aware
                    for (int axis = 0; axis < 16; axis++)
                    {
                        // Only axis indexes 0 to 15 are checked. The search runs from chain[0]
                        // outward and keeps the first stored binding, so a Cleared entry in the
                        // child hides the parent's axis instead of falling through to it.
                        AxisBindingStore.AxisBinding ab = null;
                        foreach (var pid in chain)
                        {
                            var sid = ScopedIds.ForDevice(pid, d.Id);
                            if (!layer.IsDefault) sid = DeviceLayerStore.GetLayerScopedId(sid, layer);
                            ab = axisStore.Load(sid, axis);
                            if (ab != null) break;
                        }
                        if (ab == null || ab.Cleared) continue;
                        var axisName = AxisName(axis);
                        // The action text prefers the SimEvent, then a segment count, then "(no
                        // action)". For example, 3 segments give "3 segment action(s)".
                        var act = !string.IsNullOrWhiteSpace(ab.SimEvent) ? ab.SimEvent
                                : (ab.Segments != null && ab.Segments.Count > 0 ? $"{ab.Segments.Count} segment action(s)" : "(no action)");
                        var axisUser = InputNameStore.GetAxisName(inputGuid, modelKey, axis, profileId);
                        var hasAxisUser = !string.IsNullOrWhiteSpace(axisUser);
                        // SortIndex 100000 + axis puts axis rows after button rows when sorted, as
                        // long as button indexes stay below 100000; axis 2 gets 100002.
                        rows.Add(new BindingRow
                        {
                            DeviceName = name,
                            DeviceCategory = "DirectInput",
                            Layer = layer.Name,
                            Control = hasAxisUser ? $"Axis {axis} ({axisName}) · {axisUser}" : $"Axis {axis} ({axisName})",
                            PressType = "",
                            Action = act,
                            Description = ab.Description ?? ab.Category,
                            ControlBase = $"Axis {axis} ({axisName})",
                            UserName = hasAxisUser ? axisUser.Trim() : null,
                            UserDescription = ab.Description,
                            SortIndex = 100000 + axis,
                            AxisEvent = ab.SimEvent,
                        });
                    }
                }
            }
        }

        /// <summary>Friendly joystick axis name by HID usage index.</summary>
        private static string AxisName(int idx) => idx switch
        {
            0 => "X", 1 => "Y", 2 => "Z", 3 => "RX", 4 => "RY", 5 => "RZ", 6 => "Slider 1", 7 => "Slider 2",
            _ => $"Axis {idx}",
        };

        /// <summary>
        /// One row per non-empty spec; multi-step sequence/cycle collapse to a single row joined
        /// by the mode's own separator.
        /// </summary>
        private static void AppendButtonRows(System.Collections.Generic.List<BindingRow> rows,
            string deviceName, string category, string layer,
            ButtonBindingStore.ButtonBinding b, ControlLabeler labels)
        {
            // All rows for this binding share one control label. Each local helper adds at most
            // one row, and adds none when its input gives nothing to show.
            var control = labels.For(b.ButtonIndex);
            void AddSpec(string press, ButtonBindingStore.ActionSpec spec)
            {
                // Null specs and specs of kind None are skipped, so an unset press type adds no
                // row.
                if (spec == null || spec.Kind == ButtonBindingStore.ActionKind.None) return;
                rows.Add(new BindingRow
                {
                    DeviceName = deviceName, DeviceCategory = category, Layer = layer,
                    ControlBase = control, SortIndex = b.ButtonIndex,
                    Description = b.Description ?? b.Category, UserDescription = b.Description,
                    Control = control, PressType = press,
                    Action = spec.ToDisplay(),
                    Specs = new System.Collections.Generic.List<ButtonBindingStore.ActionSpec> { spec },
                });
            }
            void AddSeq(string press, System.Collections.Generic.List<ButtonBindingStore.SequenceStep> steps)
            {
                // The display text joins every step that has an action with " → ", while Specs
                // also drops steps whose kind is None. If the joined text is blank, for example
                // when every step is null, no row is added.
                if (steps == null || steps.Count == 0) return;
                var joinedSeq = string.Join(" → ", steps
                    .Where(s => s?.Action != null)
                    .Select(s => s.Action.ToDisplay()));
                if (string.IsNullOrWhiteSpace(joinedSeq)) return;
                rows.Add(new BindingRow
                {
                    DeviceName = deviceName, DeviceCategory = category, Layer = layer,
                    ControlBase = control, SortIndex = b.ButtonIndex,
                    Description = b.Description ?? b.Category, UserDescription = b.Description,
                    Control = control, PressType = press + " (Sequence)",
                    Action = joinedSeq,
                    Specs = steps.Where(s => s?.Action != null && s.Action.Kind != ButtonBindingStore.ActionKind.None)
                                 .Select(s => s.Action).ToList(),
                    SpecJoiner = " > ",
                });
            }
            void AddStep(string press, System.Collections.Generic.List<ButtonBindingStore.ActionSpec> steps)
            {
                if (steps == null || steps.Count == 0) return;
                // Null steps and steps of kind None are left out of both the text and Specs. If
                // nothing remains, no row is added.
                var joinedStep = string.Join(" | ", steps
                    .Where(s => s != null && s.Kind != ButtonBindingStore.ActionKind.None)
                    .Select(s => s.ToDisplay()));
                if (string.IsNullOrWhiteSpace(joinedStep)) return;
                rows.Add(new BindingRow
                {
                    DeviceName = deviceName, DeviceCategory = category, Layer = layer,
                    ControlBase = control, SortIndex = b.ButtonIndex,
                    Description = b.Description ?? b.Category, UserDescription = b.Description,
                    Control = control, PressType = press + " (Step Cycle)",
                    Action = joinedStep,
                    Specs = steps.Where(s => s != null && s.Kind != ButtonBindingStore.ActionKind.None)
                                 .ToList(),
                    SpecJoiner = " | ",
                });
            }

            // Row order per button is fixed: single specs, then sequences, then step cycles, each
            // in Short, Long, Double Tap, Hold, Release order. The legacy sequence and legacy step
            // cycle come last. A binding with several press types yields several rows.
            AddSpec("Short", b.Short);
            AddSpec("Long", b.Long);
            AddSpec("Double Tap", b.DoubleTap);
            AddSpec("Hold", b.Hold);
            AddSpec("Release", b.Release);
            AddSeq("Short", b.ShortSequence);
            AddSeq("Long", b.LongSequence);
            AddSeq("Double Tap", b.DoubleTapSequence);
            AddSeq("Hold", b.HoldSequence);
            AddSeq("Release", b.ReleaseSequence);
            AddStep("Short", b.ShortStep);
            AddStep("Long", b.LongStep);
            AddStep("Double Tap", b.DoubleTapStep);
            AddStep("Hold", b.HoldStep);
            AddStep("Release", b.ReleaseStep);
            // Legacy fields give rows with press types "Legacy (Sequence)" and "Legacy (Step
            // Cycle)".
            AddSeq("Legacy", b.Sequence);
            AddStep("Legacy", b.Step);
        }

        /// <summary>
        /// DirectInput push-button / keyboard-key index → friendly label. Physical
        /// buttons map straight across ("Button 17"); joystick POV hat directions
        /// fold back to a hat number + direction ("POV1 ↑"); keyboard indexes are
        /// virtual-key codes ("Key F13").
        /// </summary>
        private sealed class ControlLabeler
        {
            /// <summary>
            /// Eight directions, clockwise from up, indexed by position within a hat's block of
            /// eight button indexes.
            /// </summary>
            private static readonly string[] HatArrows = { "↑", "↗", "→", "↘", "↓", "↙", "←", "↖" };
            private readonly bool _isKeyboard;
            private readonly int _physicalButtons;

            public ControlLabeler(bool isKeyboard, int physicalButtons)
            {
                _isKeyboard = isKeyboard;
                _physicalButtons = physicalButtons;
            }

            public string For(int index)
            {
                if (_isKeyboard)
                {
                    try
                    {
                        // Keyboard indexes are converted as Windows virtual-key codes through
                        // WPF's KeyInterop, and the Key enum name is shortened: D7 becomes "7" and
                        // NumPad3 becomes "NP3". Any exception falls back to "Key VK" followed by
                        // the number.
                        var key = System.Windows.Input.KeyInterop.KeyFromVirtualKey(index);
                        var name = key.ToString();
                        if (name.Length == 2 && name[0] == 'D' && char.IsDigit(name[1]))
                            name = name.Substring(1);       // D0..D9 -> 0..9
                        else if (name.StartsWith("NumPad", System.StringComparison.Ordinal))
                            name = "NP" + name.Substring(6);
                        return "Key " + name;
                    }
                    catch { return $"Key VK{index}"; }
                }

                // The label is one-based, so index 0 becomes "Button 1". This branch covers
                // indexes below the physical button count, any negative index, and every index
                // when the count is unknown.
                if (index < 0 || _physicalButtons < 0 || index < _physicalButtons)
                    return $"Button {index + 1}";

                // Indexes past the physical buttons are hat positions, eight per hat. Example:
                // with 32 physical buttons, index 42 gives pov 10, hat 10 / 8 + 1 = 2 and
                // direction 10 % 8 = 2, so the label is "POV2 →".
                int pov = index - _physicalButtons;
                return $"POV{(pov / 8) + 1} {HatArrows[pov % 8]}";
            }
        }

        private void CollectBravoLeds(System.Guid profileId,
            System.Collections.Generic.List<BindingRow> rows)
        {
            // Devices are gathered from the whole chain and de-duplicated the same way as in
            // CollectDirectInput.
            var chain = ProfileInheritanceService.Instance.GetInheritanceChain(profileId);
            var deviceStore = new DeviceStore();
            var ledStore = new HangarControl.Views.HoneycombBravo.BravoLedBindingStore();

            var devices = new System.Collections.Generic.List<DeviceStore.DeviceDto>();
            var seenIds = new System.Collections.Generic.HashSet<System.Guid>();
            foreach (var pid in chain)
                foreach (var d in deviceStore.Load(pid))
                    if (seenIds.Add(d.Id)) devices.Add(d);

            foreach (var d in devices)
            {
                var name = d.FriendlyName ?? d.DisplayName ?? "Unknown Device";
                // LED bindings are keyed by the device scope of each profile in the chain
                var scopeIds = new System.Collections.Generic.List<System.Guid>();
                // Scope ids are passed in chain order, and ResolveAllBindings merges the profiles'
                // LED bindings for this device.
                foreach (var pid in chain)
                    scopeIds.Add(ScopedIds.ForDevice(pid, d.Id));
                var bindings = ledStore.ResolveAllBindings(scopeIds);
                // Devices with no LED bindings add no rows.
                if (bindings.Count == 0) continue;

                foreach (var b in bindings)
                {
                    string bindDesc;
                    if (b.BindingType == HangarControl.Views.HoneycombBravo.LedBindingType.Button)
                    {
                        // A numeric ButtonId is shown one-based, so "0" becomes "B1". Any other
                        // value is shown as stored, or "(unset)" when null.
                        var btn = int.TryParse(b.ButtonId, out var n)
                            ? $"B{n + 1}" : (b.ButtonId ?? "(unset)");
                        bindDesc = $"Mirror Button: {btn}" + (b.ToggleMode ? " (toggle)" : "");
                    }
                    else
                    {
                        // A condition list is joined with the binding's Logic between entries,
                        // each shown as SimVar, operator and value. Without a list, the single
                        // SimVar condition is used; with neither, the text is "(no condition)".
                        var cond = b.Conditions != null && b.Conditions.Count > 0
                            ? string.Join($" {b.Logic} ", System.Linq.Enumerable.Select(b.Conditions, c => $"{c.SimVar} {c.Operator} {c.Value}"))
                            : (!string.IsNullOrWhiteSpace(b.SimVar) ? $"{b.SimVar} {b.Condition} {b.ConditionValue}" : "(no condition)");
                        bindDesc = $"SimVar: {cond}";
                    }
                    // The inverted suffix applies to both button-mirror and SimVar bindings.
                    if (b.Inverted) bindDesc += " [Inverted]";

                    rows.Add(new BindingRow
                    {
                        DeviceName = name,
                        DeviceCategory = "Bravo LED",
                        Layer = "Default",
                        Control = $"LED: {b.LedId}",
                        PressType = "",
                        Action = bindDesc,
                    });
                }
            }
        }

        private void CollectKnobster(System.Guid profileId,
            System.Collections.Generic.List<BindingRow> rows)
        {
            var store = new HangarControl.Services.Knobster.KnobsterBindingsStore();
            // Reads only this profile's Knobster bindings, with no inheritance chain. A missing
            // state or bindings list adds nothing.
            var state = store.Load(profileId);
            if (state?.Bindings == null) return;

            foreach (var b in state.Bindings)
            {
                // A binding is skipped only when it has no SimEvent, no keyboard chord, no flag
                // name and no conditionals.
                if (string.IsNullOrWhiteSpace(b.SimEvent) && string.IsNullOrWhiteSpace(b.KeyboardChord)
                    && string.IsNullOrWhiteSpace(b.FlagName) && (b.Conditionals == null || b.Conditionals.Count == 0))
                    continue;

                // Trim removes the trailing space when the direction is blank; for example,
                // control "button" with no direction gives "Button".
                rows.Add(new BindingRow
                {
                    DeviceName = string.IsNullOrWhiteSpace(b.DeviceId) ? "Knobster" : "Knobster (" + b.DeviceId + ")",
                    DeviceCategory = "Knobster",
                    Layer = "Default",
                    Control = (PrettyControl(b.Control) + " " + PrettyDirection(b.Direction)).Trim(),
                    PressType = "",
                    Action = b.ToDisplayString(),
                });
            }
        }

        private void CollectMidiDevice(System.Guid profileId,
            System.Collections.Generic.List<BindingRow> rows)
        {
            var store = new HangarControl.Services.Midi.MidiDeviceBindingsStore();
            var state = store.Load(profileId);
            if (state?.Bindings == null) return;

            foreach (var b in state.Bindings)
            {
                // Uses the same emptiness test as Knobster bindings.
                if (string.IsNullOrWhiteSpace(b.SimEvent) && string.IsNullOrWhiteSpace(b.KeyboardChord)
                    && string.IsNullOrWhiteSpace(b.FlagName) && (b.Conditionals == null || b.Conditionals.Count == 0))
                    continue;

                // ControlId is shown as stored. The bank tag is added only for banks above 0, such
                // as "[Bank 2]".
                var control = (b.ControlId + " " + PrettyDirection(b.Direction)).Trim();
                if (b.Bank > 0) control += $" [Bank {b.Bank}]";

                rows.Add(new BindingRow
                {
                    DeviceName = string.IsNullOrWhiteSpace(b.DeviceId) ? "MIDI Device" : b.DeviceId,
                    DeviceCategory = "MIDI",
                    Layer = "Default",
                    Control = control,
                    PressType = "",
                    Action = b.ToDisplayString(),
                });
            }
        }

        private void CollectMidiLearn(System.Guid profileId,
            System.Collections.Generic.List<BindingRow> rows)
        {
            var store = new HangarControl.Services.Midi.MidiBindingsStore();
            var state = store.Load(profileId);
            if (state?.Bindings == null) return;

            foreach (var b in state.Bindings)
            {
                // MIDI-learn bindings are listed without any emptiness filter. A Param value, when
                // present, is added to the event name in parentheses.
                var paramStr = b.Param.HasValue ? $" ({b.Param.Value})" : "";
                rows.Add(new BindingRow
                {
                    DeviceName = "MIDI (Learned)",
                    DeviceCategory = "MIDI",
                    Layer = "Default",
                    Control = b.Token,
                    PressType = "",
                    Action = b.EventName + paramStr,
                });
            }
        }

        private void CollectDedicatedEncoder(System.Guid profileId,
            System.Collections.Generic.List<BindingRow> rows)
        {
            var store = new HangarControl.Services.DedicatedEncoders.DedicatedEncoderBindingsStore();
            var state = store.Load(profileId);
            if (state?.Bindings == null) return;

            foreach (var b in state.Bindings)
            {
                // HasAction alone decides which encoder bindings are listed.
                if (!b.HasAction()) continue;

                // The encoder index is shown one-based, so index 0 is "Encoder 1". Trim drops the
                // trailing space when the direction is empty.
                var control = $"Encoder {b.EncoderIndex + 1} {b.Ring} {PrettyDirection(b.Direction)}".Trim();
                rows.Add(new BindingRow
                {
                    DeviceName = string.IsNullOrWhiteSpace(b.DeviceId) ? "Dedicated Encoder" : b.DeviceId,
                    DeviceCategory = "Encoder",
                    Layer = "Default",
                    Control = control,
                    PressType = "",
                    Action = b.ToDisplayString(),
                });
            }
        }

        private void CollectFcuCube(System.Guid profileId,
            System.Collections.Generic.List<BindingRow> rows)
        {
            var store = new HangarControl.Services.WingFlex.WingFlexFcuCubeBindingsStore();
            var state = store.Load(profileId);
            // A missing or disabled FCU CUBE configuration adds no rows, even if bindings are
            // stored.
            if (state == null || !state.Enabled) return;

            // A blank preset shows as "Generic" in every device name of this collector.
            var preset = string.IsNullOrWhiteSpace(state.AircraftPreset) ? "Generic" : state.AircraftPreset;

            foreach (var kvp in state.DisplayBindings)
            {
                // The scaling suffix appears only when the multiplier is not exactly 1 or the
                // offset is not exactly 0. For example, a multiplier of 2 with offset 0 gives "
                // (×2 +0)".
                rows.Add(new BindingRow
                {
                    DeviceName = "WinWing FCU CUBE (" + preset + ")",
                    DeviceCategory = "FCU CUBE",
                    Layer = "Default",
                    Control = "Display: " + kvp.Key,
                    PressType = "",
                    Action = kvp.Value.SourceType + ": " + kvp.Value.SourceName
                        + (kvp.Value.Multiplier == 1.0 && kvp.Value.Offset == 0.0
                            ? ""
                            : $" (×{kvp.Value.Multiplier} +{kvp.Value.Offset})"),
                });
            }

            // LED rows show the source compared against the threshold with ">=", followed by
            // "[Inverted]" when Invert is set.
            foreach (var kvp in state.LedBindings)
            {
                rows.Add(new BindingRow
                {
                    DeviceName = "WinWing FCU CUBE (" + preset + ")",
                    DeviceCategory = "FCU CUBE",
                    Layer = "Default",
                    Control = "LED: " + kvp.Key,
                    PressType = "",
                    Action = $"{kvp.Value.SourceType}: {kvp.Value.SourceName} >= {kvp.Value.Threshold}"
                             + (kvp.Value.Invert ? " [Inverted]" : ""),
                });
            }

            // Mode rows use the same comparison text, with no inversion flag.
            foreach (var kvp in state.ModeBindings)
            {
                rows.Add(new BindingRow
                {
                    DeviceName = "WinWing FCU CUBE (" + preset + ")",
                    DeviceCategory = "FCU CUBE",
                    Layer = "Default",
                    Control = "Mode: " + kvp.Key,
                    PressType = "",
                    Action = $"{kvp.Value.SourceType}: {kvp.Value.SourceName} >= {kvp.Value.Threshold}",
                });
            }
        }

        private void CollectRmp(System.Guid profileId,
            System.Collections.Generic.List<BindingRow> rows)
        {
            var store = new HangarControl.Services.WingFlex.WingFlexRmpBindingsStore();
            var state = store.Load(profileId);
            // Uses the same enabled gate and "Generic" preset fallback as the FCU CUBE collector.
            if (state == null || !state.Enabled) return;

            var preset = string.IsNullOrWhiteSpace(state.AircraftPreset) ? "Generic" : state.AircraftPreset;

            foreach (var kvp in state.FrequencyBindings)
            {
                rows.Add(new BindingRow
                {
                    DeviceName = "WinWing RMP (" + preset + ")",
                    DeviceCategory = "RMP",
                    Layer = "Default",
                    Control = "Frequency: " + kvp.Key,
                    PressType = "",
                    Action = kvp.Value.SourceType + ": " + kvp.Value.SourceName,
                });
            }

            foreach (var kvp in state.LedBindings)
            {
                rows.Add(new BindingRow
                {
                    DeviceName = "WinWing RMP (" + preset + ")",
                    DeviceCategory = "RMP",
                    Layer = "Default",
                    Control = "LED: " + kvp.Key,
                    PressType = "",
                    Action = $"{kvp.Value.SourceType}: {kvp.Value.SourceName} >= {kvp.Value.Threshold}"
                             + (kvp.Value.Invert ? " [Inverted]" : ""),
                });
            }

            foreach (var kvp in state.Modes)
            {
                var mode = kvp.Value;
                var actions = new System.Collections.Generic.List<string>();
                if (!string.IsNullOrWhiteSpace(mode.ActiveFreqVar))
                    actions.Add("Active=" + mode.ActiveFreqVar);
                // The standby variable is shown only for modes that have a standby frequency. A
                // mode with no variables and no swap event shows "(no events)".
                if (mode.HasStandby && !string.IsNullOrWhiteSpace(mode.StandbyFreqVar))
                    actions.Add("Stby=" + mode.StandbyFreqVar);
                if (!string.IsNullOrWhiteSpace(mode.SwapEvent))
                    actions.Add("Swap=" + mode.SwapEvent);

                rows.Add(new BindingRow
                {
                    DeviceName = "WinWing RMP (" + preset + ")",
                    DeviceCategory = "RMP",
                    Layer = "Default",
                    Control = "Radio Mode: " + kvp.Key,
                    PressType = "",
                    Action = actions.Count > 0 ? string.Join(", ", actions) : "(no events)",
                });
            }
        }

        /// <summary>
        /// Maps known direction tokens to display text, ignoring case. Unknown values pass through
        /// unchanged, and null becomes an empty string.
        /// </summary>
        private static string PrettyDirection(string d) => (d ?? "").ToLowerInvariant() switch
        {
            "cw" => "↻ CW",
            "ccw" => "↺ CCW",
            "press" => "Press",
            "release" => "Release",
            "longpress" => "Long Press",
            "axis" => "Axis",
            _ => d ?? ""
        };

        /// <summary>
        /// Maps Knobster control tokens the same way; unknown values pass through and null becomes
        /// empty.
        /// </summary>
        private static string PrettyControl(string c) => (c ?? "").ToLowerInvariant() switch
        {
            "encoder_outer" => "Outer Encoder",
            "encoder_inner" => "Inner Encoder",
            "button" => "Button",
            _ => c ?? ""
        };
    }
}
