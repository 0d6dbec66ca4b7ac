/*
 * Edits one profile's Switch Panel bindings in a LogitechSwitchPanelBindingsStore. The page shows
 * a list with one row per switch position, each edited in the shared UnifiedBindingWindow, and
 * three text boxes for the gear LED variables. BindingToConfigs turns a stored SwitchBinding into
 * the editor's press-type configs, and BuildBindingFromConfig turns the editor's result back into
 * a SwitchBinding, so the two must agree on how sequences and step actions are carried. Refresh
 * rebuilds the list from the store after each binding change, and every store write is followed by
 * a reload of the running LogitechSwitchPanelRuntime.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using HangarControl.Devices.Abstractions;
using HangarControl.Devices.LogitechSwitchPanel;
using HangarControl.Services.Input;
using HangarControl.Services.LogitechSwitchPanel;
using HangarControl.Views.ControlBindings;
using static HangarControl.Services.LogitechSwitchPanel.LogitechSwitchPanelBindingsStore;

namespace HangarControl.Views.LogitechSwitchPanel
{
    /// <summary>
    /// Per profile: which Switch Panels run, what each switch position does (edited in the binding
    /// editor) and which variables drive the three gear LEDs.
    /// </summary>
    public partial class LogitechSwitchPanelConfigView : Window
    {
        /// <summary>
        /// The two-position switches; each one yields an _On and an _Off control.
        /// </summary>
        private static readonly string[] Switches =
            { "BAT", "ALT", "AVIONICS", "FUEL", "DEICE", "PITOT", "COWL", "PANEL", "BEACON", "NAV", "STROBE", "TAXI", "LANDING" };
        /// <summary>
        /// The 13 switches give 26 entries in pairs (Switch_BAT_On, Switch_BAT_Off and so on),
        /// followed by the five magneto positions and the two gear positions, 33 controls in all;
        /// these names are the store keys and the list rows, in this order.
        /// </summary>
        private static readonly string[] Controls = Switches.SelectMany(s => new[] { $"Switch_{s}_On", $"Switch_{s}_Off" })
            .Concat(new[] { "Magneto_OFF", "Magneto_R", "Magneto_L", "Magneto_BOTH", "Magneto_START", "Gear_UP", "Gear_DOWN" }).ToArray();

        private readonly Guid _profileId;
        private readonly LogitechSwitchPanelBindingsStore _store = new();

        public LogitechSwitchPanelConfigView(Guid profileId)
        {
            _profileId = profileId;
            InitializeComponent();
            // With no panels found, no device is selected and Refresh disables the enable
            // checkbox.
            CmbDevice.ItemsSource = new LogitechSwitchPanelProvider().Enumerate().ToList();
            CmbDevice.SelectedIndex = 0;
            Refresh();
        }

        private DeviceDescriptor? Device => CmbDevice.SelectedItem as DeviceDescriptor;

        private void CmbDevice_SelectionChanged(object sender, SelectionChangedEventArgs e) => Refresh();

        private void Refresh()
        {
            // Selection events can arrive while InitializeComponent is still building the window,
            // before the list field is set.
            if (LstControls == null) return;
            // Remembered so the same row stays selected after the rebuild; with nothing selected
            // (-1), the first row is picked.
            int selected = Math.Max(0, LstControls.SelectedIndex);
            LstControls.Items.Clear();
            if (Device is not { } dev)
            {
                ChkEnabled.IsEnabled = false;
                return;
            }
            ChkEnabled.IsChecked = _store.IsDeviceEnabled(_profileId, dev.Id);
            // All bindings for the panel; a row without an entry shows only the control name.
            var bindings = _store.GetAllSwitchBindings(_profileId, dev.Id);
            // Each row keeps the control name in Tag, which the bind and clear buttons read back,
            // and a bound row adds a short description after the arrow.
            foreach (var c in Controls)
                LstControls.Items.Add(new ListBoxItem
                {
                    Tag = c,
                    Content = bindings.TryGetValue(c, out var b) ? $"{c}   →  {Describe(b)}" : c,
                });
            LstControls.SelectedIndex = selected;
            // The LED keys are N, L and R; an LED without a binding shows its gear default.
            TxtLedN.Text = LedText(_store.GetLedBinding(_profileId, dev.Id, "N"), "GEAR CENTER POSITION");
            TxtLedL.Text = LedText(_store.GetLedBinding(_profileId, dev.Id, "L"), "GEAR LEFT POSITION");
            TxtLedR.Text = LedText(_store.GetLedBinding(_profileId, dev.Id, "R"), "GEAR RIGHT POSITION");
        }

        /// <summary>
        /// Short label for a bound row: a sequence of three steps reads "sequence of 3", a single
        /// carried action shows its Kind, another step list reads "2 steps", and a flat binding
        /// shows its effective action type and action, trimmed for when the action part is empty.
        /// </summary>
        private static string Describe(SwitchBinding b) =>
            b.HasSequence ? $"sequence of {b.Sequence!.Count}"
            : b.HasStepActions ? (b.SingleActionCarrier ? b.StepActions![0].Kind.ToString() : $"{b.StepActions!.Count} steps")
            : $"{LogitechSwitchPanelRuntime.EffectiveActionType(b)} {b.GetEffectiveAction()}".Trim();

        /// <summary>Without a binding the box offers what the panel shows by default: the gear position.</summary>
        private static string LedText(LedBinding? l, string gearVar) =>
            l?.SimVarName == null ? gearVar + "|Percent Over 100" : string.Join("|", l.SimVarName, l.SimVarUnit ?? "").TrimEnd('|');

        /// <summary>The editor's view of a stored switch binding: one single-press config.</summary>
        public static Dictionary<PressType, PressTypeConfig>? BindingToConfigs(SwitchBinding? b)
        {
            // Without a stored binding null is returned, so no existing configs are handed to the
            // editor.
            if (b == null) return null;
            // The flat fields are copied whatever the mode; SimData becomes invariant text so that
            // BuildBindingFromConfig parses it back to the same number.
            var cfg = new PressTypeConfig
            {
                PressType = PressType.SinglePress,
                ActionType = LogitechSwitchPanelRuntime.EffectiveActionType(b),
                KeyboardChord = b.KeyboardChord,
                KeyboardHold = b.KeyboardHold,
                SimConnectEvent = b.EventName,
                SimConnectData = b.SimData?.ToString(CultureInfo.InvariantCulture),
                FlagName = b.FlagName,
                ConditionalOperations = b.Conditionals,
            };
            // A sequence takes precedence over step actions when both are present, the same order
            // Describe uses.
            if (b.HasSequence)
            {
                cfg.ActionMode = ActionMode.Sequence;
                cfg.SequenceSteps = DeviceConfigView.ToSequenceStepVms(b.Sequence);
            }
            else if (b.HasStepActions)
            {
                // A single action of another kind is carried as a one-step list.
                cfg.ActionMode = ActionMode.Step;
                cfg.StepActions = b.StepActions;
            }
            // Only the single-press entry is filled, whatever the binding holds.
            return new Dictionary<PressType, PressTypeConfig> { [PressType.SinglePress] = cfg };
        }

        /// <summary>
        /// The stored form of an editor config: keyboard, SimConnect and flag actions stay flat
        /// (so a held chord works); any other single action is carried as the one step action.
        /// </summary>
        public static SwitchBinding BuildBindingFromConfig(PressTypeConfig cfg, PressType pressType)
        {
            // Conditionals are stored only when there is at least one, so an empty list is saved
            // as null.
            var b = new SwitchBinding
            {
                ActionType = (int)cfg.ActionType,
                KeyboardChord = cfg.KeyboardChord,
                KeyboardHold = cfg.KeyboardHold,
                FlagName = cfg.FlagName,
                Conditionals = cfg.ConditionalOperations is { Count: > 0 } ? cfg.ConditionalOperations : null,
            };
            switch (cfg.ActionMode)
            {
                // A missing step list is stored as an empty sequence.
                case ActionMode.Sequence:
                    b.Sequence = DeviceConfigView.SequenceToStore(cfg.SequenceSteps ?? new List<SequenceStepVm>());
                    break;
                // Step and toggle modes both store the editor's step list as it is.
                case ActionMode.Step:
                case ActionMode.Toggle:
                    b.StepActions = cfg.StepActions;
                    break;
                default:
                    // A SimConnect action keeps its event name, and its data must parse as an
                    // invariant number: "1.5" is stored as 1.5, while "" or unparsable text is
                    // stored as null.
                    if (cfg.ActionType == ActionType.SimConnect)
                    {
                        b.EventName = cfg.SimConnectEvent;
                        b.SimData = double.TryParse(cfg.SimConnectData, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
                    }
                    else if (cfg.ActionType is not (ActionType.Keyboard or ActionType.SetFlag or ActionType.ClearFlag or ActionType.ToggleFlag or ActionType.None)
                             && DeviceConfigView.ToActionSpec(cfg) is { } spec)
                    {
                        // Any other kind that ToActionSpec can express is wrapped as a one-step
                        // list and flagged, which Describe shows by the action's Kind; keyboard,
                        // flag and None actions fall through with only the flat fields set above.
                        b.StepActions = new() { spec };
                        b.SingleActionCarrier = true;
                    }
                    break;
            }
            return b;
        }

        private void ChkEnabled_Click(object sender, RoutedEventArgs e)
        {
            if (Device is not { } dev) return;
            if (ChkEnabled.IsChecked == true) _store.EnableDevice(_profileId, dev.Id);
            else _store.DisableDevice(_profileId, dev.Id);
            LogitechSwitchPanelRuntime.Instance.ReloadConfigurations();
        }

        private void BtnBind_Click(object sender, RoutedEventArgs e)
        {
            // Both a panel and a selected row are needed; the row's Tag is the control name.
            if (Device is not { } dev || LstControls.SelectedItem is not ListBoxItem { Tag: string control }) return;
            // The row index is passed as the ordinal, and the stored binding is converted to
            // editor form so the window can open on it.
            var window = new UnifiedBindingWindow(
                profileId: _profileId,
                panelDeviceOrdinal: LstControls.SelectedIndex,
                panelLabel: "Switch Panel - " + control,
                existingConfigs: BindingToConfigs(_store.GetSwitchBinding(_profileId, dev.Id, control)))
            { Owner = this };
            // Cancelling, closing without saving or getting no result leaves the stored binding
            // unchanged.
            if (window.ShowDialog() != true || !window.WasSaved || window.ResultConfigs == null) return;

            // As on the FIP: the first press type with something to do is kept.
            var picked = window.ResultConfigs.FirstOrDefault(kv => kv.Value.ActionType != ActionType.None
                || kv.Value.SequenceSteps is { Count: > 0 } || kv.Value.StepActions is { Count: > 0 });
            // When no press type holds an action, the control's binding is cleared.
            if (picked.Value != null) _store.SetSwitchBinding(_profileId, dev.Id, control, BuildBindingFromConfig(picked.Value, picked.Key));
            else _store.ClearSwitchBinding(_profileId, dev.Id, control);
            LogitechSwitchPanelRuntime.Instance.ReloadConfigurations();
            // Rebuilds the rows so the new description shows, keeping the same row selected.
            Refresh();
        }

        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            if (Device is not { } dev || LstControls.SelectedItem is not ListBoxItem { Tag: string control }) return;
            // Removes only the selected control's binding; the other rows and the LEDs are
            // untouched.
            _store.ClearSwitchBinding(_profileId, dev.Id, control);
            LogitechSwitchPanelRuntime.Instance.ReloadConfigurations();
            Refresh();
        }

        private void BtnSaveLeds_Click(object sender, RoutedEventArgs e)
        {
            if (Device is not { } dev) return;
            // Pairs each LED key with its text box.
            foreach (var (led, box) in new[] { ("N", TxtLedN), ("L", TxtLedL), ("R", TxtLedR) })
            {
                var parts = box.Text.Split('|').Select(p => p.Trim()).ToArray();
                // A blank box is skipped, which leaves that LED's stored binding as it is; since
                // LedText prefills the gear default, an untouched box saves that default as an
                // explicit binding.
                if (parts[0].Length == 0) continue;
                // The name and unit are trimmed, and a missing or empty unit is stored as null.
                _store.SetLedBinding(_profileId, dev.Id, led, new LedBinding
                {
                    SimVarName = parts[0],
                    SimVarUnit = parts.Length > 1 && parts[1].Length > 0 ? parts[1] : null,
                });
            }
            LogitechSwitchPanelRuntime.Instance.ReloadConfigurations();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
