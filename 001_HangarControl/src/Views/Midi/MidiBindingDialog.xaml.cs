/*
 * Edits a single MIDI control binding in a modal window and hands the result back through
 * ResultBinding. The action-type combo's selected index decides everything: which input panel is
 * visible, how an existing binding is loaded into the controls, and which ActionKind and fields
 * BtnSave_Click writes. Browse buttons open child pickers whose results land in text boxes or, for
 * LVars, in the encoded string _lvarEncoded. Conditional operations are kept in an observable list
 * bound to the UI and copied onto the binding on save. Callers should read ResultBinding only
 * after ShowDialog returns true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using HangarControl.Helpers;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Midi;
using HangarControl.Views.ControlBindings;
using HangarControl.Views.XPlane;
using HangarControl.Diagnostics.Services;
using HangarControl.Diagnostics.Models;

namespace HangarControl.Views.Midi
{
    public partial class MidiBindingDialog : Window
    {
        /// <summary>
        /// Raw control id passed in by the caller; it is only used to build the title text.
        /// </summary>
        private readonly string _controlName;
        private readonly string _directionName;

        /// <summary>
        /// Stays null until BtnSave_Click runs, which sets it before setting DialogResult to true.
        /// </summary>
        public MidiDeviceBindingsStore.MidiDeviceBinding ResultBinding { get; private set; } = null!;

        private readonly FlagStore _flagStore = new();
        /// <summary>
        /// Bound to ConditionalsList in the constructor, so adds, replacements and removals show up
        /// in the list without any manual refresh.
        /// </summary>
        private readonly ObservableCollection<ConditionalOperationVm> _conditionals = new();

        /// <summary>
        /// The encoded LVar action produced by LVarActionDialog. It is saved verbatim as SimEvent
        /// for the LVar kind, while TxtLVar only shows a readable form of it.
        /// </summary>
        private string? _lvarEncoded;
        /// <summary>
        /// Built in code rather than markup; it stays null only if construction fails before the
        /// panel is created.
        /// </summary>
        private StackPanel? _panelSwitchInfo;
        private readonly VJoyButtonPicker _vjoyPicker = new();

        public MidiBindingDialog(string controlName, string directionName, MidiDeviceBindingsStore.MidiDeviceBinding? existing = null)
        {
            // The named controls used below are only available after InitializeComponent, so it
            // has to run first.
            InitializeComponent();

            // Add Switch option dynamically instead of XAML
            CmbActionType.Items.Add(new ComboBoxItem
            {
                Content = "Switch / Toggle",
                Foreground = ThemePalette.Fg(220)
            });

            // Create switch panel programmatically
            _panelSwitchInfo = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0) };
            // The panel only explains the fixed flag name; BtnSave_Click is what actually creates
            // that flag when the Switch kind is saved.
            _panelSwitchInfo.Children.Add(new TextBlock
            {
                Text = "This switch will toggle flag:  SWITCH_MIDI",
                Foreground = ThemePalette.Fg(220),
                FontSize = 13,
                FontWeight = System.Windows.FontWeights.SemiBold,
                TextWrapping = System.Windows.TextWrapping.Wrap
            });
            // Secondary text uses a dimmer foreground than the heading above it.
            _panelSwitchInfo.Children.Add(new TextBlock
            {
                Text = "Use this flag name in your encoder conditional operations to change behavior based on switch state.",
                Foreground = new System.Windows.Media.SolidColorBrush(ThemePalette.FgColor(160, 160, 160)),
                FontSize = 11,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0)
            });

            // Insert into the same parent as PanelSimConnect
            if (PanelSimConnect.Parent is Panel parent)
                parent.Children.Add(_panelSwitchInfo);

            // vJoy option in combo
            CmbActionType.Items.Add(new ComboBoxItem
            {
                Content = "vJoy Button",
                Foreground = ThemePalette.Fg(220)
            });

            // The picker is given the switch panel as its anchor, which is why the switch panel is
            // created before this call. LoadExisting, UpdatePanelVisibility and BtnSave_Click
            // treat index 12 as Switch and index 13 as vJoy, so these two Adds must stay in this
            // order after any items defined in markup.
            _vjoyPicker.InsertAfter(_panelSwitchInfo);

            _controlName = controlName;
            _directionName = directionName;

            // Example: controlName "enc_a_2" and directionName "cw" produce "CONFIGURE ENCODER 2 —
            // CLOCKWISE".
            TxtTitle.Text = $"CONFIGURE {FormatControlName(controlName).ToUpper()} — {FormatDirectionName(directionName).ToUpper()}";

            ConditionalsList.ItemsSource = _conditionals;

            // Flags are loaded before LoadExisting so that SelectFlag has a populated list to
            // search.
            LoadFlags();

            if (existing != null)
                LoadExisting(existing);

            // Called after loading so the visible panel matches the final combo index, whether or
            // not an existing binding was passed in.
            UpdatePanelVisibility();
            UpdateConditionalsVisibility();
        }

        /// <summary>
        /// Reloads flag definitions into CmbFlag and keeps the current selection by name if it
        /// still exists. Otherwise it falls back to the first flag, and an empty store leaves
        /// nothing selected.
        /// </summary>
        private void LoadFlags()
        {
            try
            {
                // The name is captured before ItemsSource is replaced, because replacing it can
                // drop the selected item. During construction this is null, so the first flag gets
                // selected.
                var previouslySelectedName = (CmbFlag.SelectedItem as FlagStore.FlagDefinition)?.Name;
                var flags = _flagStore.LoadAll();
                CmbFlag.ItemsSource = flags;

                if (!SelectFlagInList(previouslySelectedName))
                {
                    if (flags.Count > 0)
                        CmbFlag.SelectedIndex = 0;
                }
            }
            catch { }
        }

        /// <summary>
        /// Copies an existing binding into the controls by choosing the combo index that matches
        /// its Kind. These indices must agree with the cases in UpdatePanelVisibility and
        /// BtnSave_Click. A Kind not listed here leaves the combo selection unchanged.
        /// </summary>
        private void LoadExisting(MidiDeviceBindingsStore.MidiDeviceBinding binding)
        {
            switch (binding.Kind)
            {
                case MidiDeviceBindingsStore.ActionKind.SimConnect:
                    CmbActionType.SelectedIndex = 0;
                    TxtSimEvent.Text = binding.SimEvent ?? "";
                    // A missing SimData shows as an empty box, which BtnSave_Click reads back as
                    // no data.
                    TxtSimData.Text = binding.SimData?.ToString() ?? "";
                    break;

                case MidiDeviceBindingsStore.ActionKind.Keyboard:
                    CmbActionType.SelectedIndex = 1;
                    // A missing chord shows the "(not bound)" placeholder, which BtnSave_Click
                    // converts back to null.
                    TxtKeyboard.Text = binding.KeyboardChord ?? "(not bound)";
                    if (!string.IsNullOrWhiteSpace(binding.KeyboardChord))
                        TxtKeyboard.Foreground = (System.Windows.Media.Brush)FindResource("App.TextBrush");
                    break;

                case MidiDeviceBindingsStore.ActionKind.XPlaneCommand:
                    CmbActionType.SelectedIndex = 2;
                    TxtXPlaneCommand.Text = binding.SimEvent ?? "";
                    break;

                case MidiDeviceBindingsStore.ActionKind.XPlaneDataRef:
                    CmbActionType.SelectedIndex = 3;
                    TxtXPlaneDataRef.Text = binding.SimEvent ?? "";
                    // Missing data shows "1", the same default BtnSave_Click uses when the box
                    // cannot be parsed.
                    TxtXPlaneDataRefValue.Text = binding.SimData?.ToString() ?? "1";
                    break;

                case MidiDeviceBindingsStore.ActionKind.LVar:
                    CmbActionType.SelectedIndex = 4;
                    _lvarEncoded = binding.SimEvent;
                    // The readable text is refreshed from the encoded string; the raw value is
                    // never put into TxtLVar for editing.
                    UpdateLVarDisplay();
                    break;

                case MidiDeviceBindingsStore.ActionKind.SetFlag:
                    CmbActionType.SelectedIndex = 5;
                    // If the named flag no longer exists, the first flag chosen by LoadFlags stays
                    // selected, and saving would write that flag's name instead.
                    SelectFlag(binding.FlagName);
                    break;
                case MidiDeviceBindingsStore.ActionKind.ClearFlag:
                    CmbActionType.SelectedIndex = 6;
                    SelectFlag(binding.FlagName);
                    break;
                case MidiDeviceBindingsStore.ActionKind.ToggleFlag:
                    CmbActionType.SelectedIndex = 7;
                    SelectFlag(binding.FlagName);
                    break;

                case MidiDeviceBindingsStore.ActionKind.DcsCommand:
                    CmbActionType.SelectedIndex = 8;
                    TxtDcsCommand.Text = binding.SimEvent ?? "";
                    if (binding.SimData != null) TxtDcsValue.Text = binding.SimData.Value.ToString();
                    break;

                case MidiDeviceBindingsStore.ActionKind.BankUp:
                    CmbActionType.SelectedIndex = 9;
                    break;

                case MidiDeviceBindingsStore.ActionKind.BankDown:
                    CmbActionType.SelectedIndex = 10;
                    break;

                case MidiDeviceBindingsStore.ActionKind.BankSet:
                    CmbActionType.SelectedIndex = 11;
                    // Stored banks are 0-based and shown 1-based. For example, a stored 2 shows as
                    // "3", and a missing value shows as "1".
                    TxtBankNumber.Text = ((int)(binding.SimData ?? 0) + 1).ToString(); // UI 1-based
                    break;

                case MidiDeviceBindingsStore.ActionKind.SwitchToggle:
                    CmbActionType.SelectedIndex = 12;
                    break;

                case MidiDeviceBindingsStore.ActionKind.VJoyButton:
                    CmbActionType.SelectedIndex = 13;
                    _vjoyPicker.Load(binding.VJoyDeviceId, binding.VJoyButtonNumber);
                    break;
            }

            // Conditionals are appended to whatever _conditionals already holds, which is empty
            // because this runs only once, from the constructor.
            if (binding.Conditionals != null)
                foreach (var op in binding.Conditionals)
                    _conditionals.Add(op);
        }

        /// <summary>
        /// Thin wrapper that discards the found/not-found result.
        /// </summary>
        private void SelectFlag(string? flagName) => SelectFlagInList(flagName);

        /// <summary>
        /// Returns false and leaves the selection untouched when the name is empty, the list is not
        /// flag definitions, or nothing matches.
        /// </summary>
        private bool SelectFlagInList(string? flagName)
        {
            if (string.IsNullOrEmpty(flagName))
                return false;

            if (CmbFlag.ItemsSource is not IEnumerable<FlagStore.FlagDefinition> flags)
                return false;

            // An exact ordinal match is tried before a case-insensitive one. If two flags differ
            // only in case, the one spelled exactly like flagName wins; otherwise the first
            // case-insensitive match is used.
            var match =
                flags.FirstOrDefault(f => string.Equals(f.Name, flagName, StringComparison.Ordinal)) ??
                flags.FirstOrDefault(f => string.Equals(f.Name, flagName, StringComparison.OrdinalIgnoreCase));

            if (match == null)
                return false;

            CmbFlag.SelectedItem = match;
            return true;
        }

        /// <summary>
        /// Hides every action panel and then shows the one for the current index. Indices 9 and 10
        /// (bank up and bank down) need no input, so no panel is shown for them.
        /// </summary>
        private void UpdatePanelVisibility()
        {
            // Returns early while any checked control is still null, so a selection change that
            // arrives before those controls exist does nothing.
            if (PanelSimConnect == null || PanelKeyboard == null || PanelFlag == null || PanelLVar == null || PanelBankSet == null || CmbActionType == null) return;

            PanelSimConnect.Visibility = Visibility.Collapsed;
            PanelKeyboard.Visibility = Visibility.Collapsed;
            PanelXPlaneCommand.Visibility = Visibility.Collapsed;
            PanelXPlaneDataRef.Visibility = Visibility.Collapsed;
            PanelLVar.Visibility = Visibility.Collapsed;
            PanelDcsCommand.Visibility = Visibility.Collapsed;
            PanelFlag.Visibility = Visibility.Collapsed;
            PanelBankSet.Visibility = Visibility.Collapsed;
            if (_panelSwitchInfo != null) _panelSwitchInfo.Visibility = Visibility.Collapsed;
            // The vJoy picker controls its own visibility, so it is switched here rather than in
            // the switch below.
            _vjoyPicker.Show(CmbActionType.SelectedIndex == 13);

            switch (CmbActionType.SelectedIndex)
            {
                case 0: PanelSimConnect.Visibility = Visibility.Visible; break;
                case 1: PanelKeyboard.Visibility = Visibility.Visible; break;
                case 2: PanelXPlaneCommand.Visibility = Visibility.Visible; break;
                case 3: PanelXPlaneDataRef.Visibility = Visibility.Visible; break;
                case 4: PanelLVar.Visibility = Visibility.Visible; break;
                case 5: case 6: case 7: PanelFlag.Visibility = Visibility.Visible; break;
                case 8: PanelDcsCommand.Visibility = Visibility.Visible; break;
                case 11: PanelBankSet.Visibility = Visibility.Visible; break;
                case 12: if (_panelSwitchInfo != null) _panelSwitchInfo.Visibility = Visibility.Visible; break;
            }
        }

        private void UpdateConditionalsVisibility()
        {
            // The placeholder text shows only when the list is empty. Add and delete call this,
            // but edit does not, because replacing an item keeps the count unchanged.
            TxtNoConditions.Visibility = _conditionals.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void CmbActionType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdatePanelVisibility();
        }

        private void BtnBrowseSimConnect_Click(object sender, RoutedEventArgs e)
        {
            // The picker opens with the current event and data. Data text that cannot be parsed is
            // passed as null.
            var picker = new Views.ControlBindings.SimConnectPickerDialog(
                TxtSimEvent.Text,
                double.TryParse(TxtSimData.Text, out var d) ? d : (double?)null)
            { Owner = this };

            if (picker.ShowDialog() == true && !string.IsNullOrWhiteSpace(picker.SelectedEventName))
            {
                // If the operator picked an LVar / A-var / B-var, detour through
                // the LVar action dialog to encode Set / Toggle / Increment /
                // Decrement / Pulse. Other names stay in the free-form path.
                var name = picker.SelectedEventName;
                // Only the prefix is checked, case-insensitively. When the prefix matches,
                // TxtSimEvent is never written, even if the LVar dialog is cancelled.
                if (name.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("A:", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("B:", StringComparison.OrdinalIgnoreCase))
                {
                    var lvarDlg = new Views.ControlBindings.LVarActionDialog(
                        name, _lvarEncoded) { Owner = this };
                    // On success the encoded action replaces any previous one. The early return
                    // below still runs on cancel, so nothing changes in that case.
                    if (lvarDlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(lvarDlg.Encoded))
                    {
                        _lvarEncoded = lvarDlg.Encoded;
                        UpdateLVarDisplay();
                        // Switch the action-type combo to LVar so the binding
                        // is persisted as ActionKind.LVar on save.
                        CmbActionType.SelectedIndex = 4;
                    }
                    return;
                }

                // The data box is only overwritten when the picker returned a value; otherwise the
                // previous data text stays.
                TxtSimEvent.Text = name;
                if (picker.SelectedData.HasValue)
                    TxtSimData.Text = picker.SelectedData.Value.ToString();
            }
        }

        private void BtnClearSimConnect_Click(object sender, RoutedEventArgs e)
        {
            TxtSimEvent.Text = "";
            TxtSimData.Text = "";
        }

        private void BtnBindKey_Click(object sender, RoutedEventArgs e)
        {
            var capture = new Views.ControlBindings.KeyCaptureWindow { Owner = this };
            if (capture.ShowDialog() == true && capture.ResultChord != null)
            {
                // The chord text itself becomes the stored value on save, so it must never equal
                // the "(not bound)" placeholder.
                TxtKeyboard.Text = capture.ResultChord;
                TxtKeyboard.Foreground = (System.Windows.Media.Brush)FindResource("App.TextBrush");
            }
        }

        private void BtnClearKeyboard_Click(object sender, RoutedEventArgs e)
        {
            // Restoring this exact placeholder string is what makes BtnSave_Click save a null
            // chord.
            TxtKeyboard.Text = "(not bound)";
            TxtKeyboard.Foreground = (System.Windows.Media.Brush)FindResource("App.TextSecondaryBrush");
        }

        private void BtnBrowseXPlaneCommand_Click(object sender, RoutedEventArgs e)
        {
            var picker = new XPlaneCommandPickerDialog { Owner = this };
            if (picker.ShowDialog() == true && !string.IsNullOrWhiteSpace(picker.SelectedCommand))
                TxtXPlaneCommand.Text = picker.SelectedCommand;
        }

        private void BtnClearXPlaneCommand_Click(object sender, RoutedEventArgs e)
        {
            TxtXPlaneCommand.Text = "";
        }

        private void BtnBrowseXPlaneDataRef_Click(object sender, RoutedEventArgs e)
        {
            // The same picker class is used for commands, but the "DREF" argument is passed here
            // for data references.
            var picker = new XPlaneCommandPickerDialog("DREF") { Owner = this };
            if (picker.ShowDialog() == true && !string.IsNullOrWhiteSpace(picker.SelectedCommand))
                TxtXPlaneDataRef.Text = picker.SelectedCommand;
        }

        private void BtnClearXPlaneDataRef_Click(object sender, RoutedEventArgs e)
        {
            TxtXPlaneDataRef.Text = "";
            // Resets the value to the same "1" default used when loading and saving.
            TxtXPlaneDataRefValue.Text = "1";
        }

        private void BtnConfigureLVar_Click(object sender, RoutedEventArgs e)
        {
            // Open the picker first when nothing is selected so the user can
            // pick a name; otherwise go straight into the action dialog with
            // the name pre-filled so re-configuring is one click.
            string name = "L:";
            // If the current encoded string decodes, its name is reused and the picker is skipped.
            // A missing or undecodable value falls through to the picker instead.
            if (!string.IsNullOrWhiteSpace(_lvarEncoded) &&
                Services.SimConnect.LVarActionCodec.TryDecode(_lvarEncoded!, out var spec))
            {
                name = spec.Name;
            }
            else
            {
                var picker = new Views.ControlBindings.SimConnectPickerDialog("L:", null) { Owner = this };
                // Cancelling the picker or picking an empty name aborts without touching
                // _lvarEncoded.
                if (picker.ShowDialog() != true || string.IsNullOrWhiteSpace(picker.SelectedEventName))
                    return;
                name = picker.SelectedEventName;
            }

            // The existing encoding is passed in so the action dialog can start from it; a
            // cancelled dialog keeps the old value.
            var dlg = new Views.ControlBindings.LVarActionDialog(name, _lvarEncoded) { Owner = this };
            if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.Encoded))
            {
                _lvarEncoded = dlg.Encoded;
                UpdateLVarDisplay();
            }
        }

        private void BtnClearLVar_Click(object sender, RoutedEventArgs e)
        {
            // Clearing leaves the combo on LVar, so saving now stores a null SimEvent.
            _lvarEncoded = null;
            TxtLVar.Text = "";
        }

        private void BtnBrowseDcsCommand_Click(object sender, RoutedEventArgs e)
        {
            // A value that cannot be parsed is passed as null, so the picker starts without a
            // value.
            double? currentValue = double.TryParse(TxtDcsValue.Text, out var v) ? v : (double?)null;
            var dlg = new Views.ControlBindings.DCS.DcsCommandPickerDialog(
                TxtDcsCommand.Text, currentValue, false) { Owner = this };
            if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.SelectedCommandId))
            {
                TxtDcsCommand.Text = dlg.SelectedCommandId;
                // The value box is only updated when the picker returned a value.
                if (dlg.SelectedValue != null) TxtDcsValue.Text = dlg.SelectedValue.Value.ToString();
            }
        }

        private void BtnClearDcsCommand_Click(object sender, RoutedEventArgs e)
        {
            TxtDcsCommand.Text = "";
            TxtDcsValue.Text = "";
        }

        /// <summary>
        /// Writes a readable summary of _lvarEncoded into TxtLVar. Decodable strings become "Name
        /// (action)", for example "Name (Inc 0.5)" for an increment with Step 0.5. A mode not
        /// listed gives empty parentheses, and an undecodable string is shown as it is.
        /// </summary>
        private void UpdateLVarDisplay()
        {
            // Show the decoded operation + target instead of the raw wire
            // string so the operator can see at a glance what the binding
            // will do.
            if (string.IsNullOrWhiteSpace(_lvarEncoded)) { TxtLVar.Text = ""; return; }
            if (Services.SimConnect.LVarActionCodec.TryDecode(_lvarEncoded!, out var spec))
            {
                var actionText = spec.Action switch
                {
                    Services.SimConnect.LVarActionCodec.Mode.Set       => $"Set {spec.Value}",
                    Services.SimConnect.LVarActionCodec.Mode.Increment => $"Inc {spec.Step}",
                    Services.SimConnect.LVarActionCodec.Mode.Decrement => $"Dec {spec.Step}",
                    Services.SimConnect.LVarActionCodec.Mode.Toggle    => "Toggle",
                    Services.SimConnect.LVarActionCodec.Mode.Pulse     => $"Pulse {spec.PulseMs}ms",
                    _ => ""
                };
                TxtLVar.Text = $"{spec.Name} ({actionText})";
            }
            else
            {
                TxtLVar.Text = _lvarEncoded;
            }
        }

        /// <summary>
        /// A null argument opens the editor for a new operation. The result is appended to the end
        /// of the list.
        /// </summary>
        private void BtnAddCondition_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Views.ControlBindings.ConditionalActionEditDialog(null) { Owner = this };
            if (dlg.ShowDialog() == true && dlg.ResultOperation != null)
            {
                _conditionals.Add(dlg.ResultOperation);
                UpdateConditionalsVisibility();
            }

            // Brings this dialog back to the front after the child editor closes, whatever its
            // result was.
            Activate();
        }

        private void BtnEditCondition_Click(object sender, RoutedEventArgs e)
        {
            // Row buttons carry their operation in Tag; a click from a button without one is
            // ignored.
            if ((sender as System.Windows.Controls.Button)?.Tag is not ConditionalOperationVm op) return;

            var dlg = new Views.ControlBindings.ConditionalActionEditDialog(op) { Owner = this };
            if (dlg.ShowDialog() == true && dlg.ResultOperation != null)
            {
                // The replacement goes into the same position so the list order is kept. If the
                // original was removed in the meantime, the edited result is discarded.
                var index = _conditionals.IndexOf(op);
                if (index >= 0)
                    _conditionals[index] = dlg.ResultOperation;
            }

            Activate();
        }

        private void BtnDeleteCondition_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as System.Windows.Controls.Button)?.Tag is not ConditionalOperationVm op) return;
            _conditionals.Remove(op);
            UpdateConditionalsVisibility();
        }

        /// <summary>
        /// Builds a new binding from the panel that matches the combo index; an existing binding is
        /// never modified in place. Fields that belong to other kinds stay at their defaults, and
        /// an index with no case produces a binding whose Kind is left at its default.
        /// </summary>
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            var binding = new MidiDeviceBindingsStore.MidiDeviceBinding();

            switch (CmbActionType.SelectedIndex)
            {
                case 0:
                    binding.Kind = MidiDeviceBindingsStore.ActionKind.SimConnect;
                    binding.SimEvent = TxtSimEvent.Text;
                    // SimData is set only when the text parses, so an empty box saves no data.
                    if (double.TryParse(TxtSimData.Text, out var sd))
                        binding.SimData = sd;
                    break;
                case 1:
                    binding.Kind = MidiDeviceBindingsStore.ActionKind.Keyboard;
                    var keyText = TxtKeyboard.Text;
                    // The placeholder text maps back to a null chord.
                    binding.KeyboardChord = keyText != "(not bound)" ? keyText : null;
                    break;
                case 2:
                    binding.Kind = MidiDeviceBindingsStore.ActionKind.XPlaneCommand;
                    binding.SimEvent = TxtXPlaneCommand.Text;
                    break;
                case 3:
                    binding.Kind = MidiDeviceBindingsStore.ActionKind.XPlaneDataRef;
                    binding.SimEvent = TxtXPlaneDataRef.Text;
                    // A value that cannot be parsed saves as 1 instead of no data.
                    if (double.TryParse(TxtXPlaneDataRefValue.Text, out var dv))
                        binding.SimData = dv;
                    else
                        binding.SimData = 1;
                    break;
                case 4:
                    binding.Kind = MidiDeviceBindingsStore.ActionKind.LVar;
                    binding.SimEvent = _lvarEncoded;
                    break;

                case 5:
                    binding.Kind = MidiDeviceBindingsStore.ActionKind.SetFlag;
                    // With no flag selected, FlagName is saved as null.
                    binding.FlagName = (CmbFlag.SelectedItem as FlagStore.FlagDefinition)?.Name;
                    break;

                case 6:
                    binding.Kind = MidiDeviceBindingsStore.ActionKind.ClearFlag;
                    binding.FlagName = (CmbFlag.SelectedItem as FlagStore.FlagDefinition)?.Name;
                    break;

                case 7:
                    binding.Kind = MidiDeviceBindingsStore.ActionKind.ToggleFlag;
                    binding.FlagName = (CmbFlag.SelectedItem as FlagStore.FlagDefinition)?.Name;
                    break;

                case 8:
                    binding.Kind = MidiDeviceBindingsStore.ActionKind.DcsCommand;
                    binding.SimEvent = TxtDcsCommand.Text;
                    if (double.TryParse(TxtDcsValue.Text, out var dcsV))
                        binding.SimData = dcsV;
                    break;

                case 9:
                    binding.Kind = MidiDeviceBindingsStore.ActionKind.BankUp;
                    break;

                case 10:
                    binding.Kind = MidiDeviceBindingsStore.ActionKind.BankDown;
                    break;

                case 11:
                    binding.Kind = MidiDeviceBindingsStore.ActionKind.BankSet;
                    // The 1-based UI number is stored 0-based. For example, "3" is stored as 2,
                    // while "0", negative numbers or non-numeric text are all stored as 0, which
                    // is bank 1.
                    if (int.TryParse(TxtBankNumber.Text, out var bankNum) && bankNum >= 1)
                        binding.SimData = bankNum - 1; // Store 0-based internally
                    else
                        binding.SimData = 0;
                    break;

                case 12:
                    binding.Kind = MidiDeviceBindingsStore.ActionKind.SwitchToggle;

                    // Auto-create the SWITCH_MIDI flag if it doesn't exist yet
                    string autoFlagName = "SWITCH_MIDI";
                    // The flag name is fixed for this kind, so every Switch binding refers to the
                    // same flag.
                    binding.FlagName = autoFlagName;

                    try
                    {
                        var existingFlags = _flagStore.LoadAll();
                        // A case-insensitive check prevents creating a second flag that differs
                        // only in case from an existing one.
                        if (!existingFlags.Any(f => f.Name.Equals(autoFlagName, StringComparison.OrdinalIgnoreCase)))
                        {
                            var newFlag = new FlagStore.FlagDefinition
                            {
                                Name = autoFlagName,
                                Behavior = FlagStore.FlagBehavior.Toggle
                            };
                            _flagStore.Save(newFlag);
                            // The runtime service reloads its definitions so the new flag is known
                            // right away; if no instance exists, this step is skipped.
                            FlagRuntimeService.Instance?.ReloadDefinitions();
                        }
                    }
                    catch (Exception ex)
                    {
            // A failure is only logged; the binding is still saved with the flag name.
            HcLog.Trace(nameof(MidiBindingDialog), $"[MidiDialog] Failed to auto-create flag: {ex.Message}");
                    }
                    break;

                case 13:
                    binding.Kind = MidiDeviceBindingsStore.ActionKind.VJoyButton;
                    binding.VJoyDeviceId = _vjoyPicker.DeviceId;
                    binding.VJoyButtonNumber = _vjoyPicker.ButtonNumber;
                    break;
            }

            // The list is copied, so later edits to _conditionals do not change the saved binding.
            // With no conditions, Conditionals keeps the value a new binding starts with.
            if (_conditionals.Count > 0)
                binding.Conditionals = _conditionals.ToList();

            ResultBinding = binding;
            // For a modal window, setting DialogResult to true is what makes ShowDialog return
            // true to the caller, so ResultBinding must be assigned first.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Cancelling leaves ResultBinding unassigned.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Behaves exactly like Cancel.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Lets the custom title bar move the window; only the left button starts a drag.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
                DragMove();
        }

        /// <summary>
        /// Turns an underscore-separated id into "Type Last", using the first and last parts. For
        /// example, "enc_x_4" becomes "Encoder 4". An id with fewer than three parts is returned
        /// unchanged, and an unknown first part is kept as it is.
        /// </summary>
        private static string FormatControlName(string controlId)
        {
            var parts = controlId.Split('_');
            if (parts.Length < 3) return controlId;

            string type = parts[0] switch
            {
                "enc" => "Encoder",
                "encbtn" => "Encoder Push",
                "btn" => "Button",
                "fader" => "Fader",
                _ => parts[0]
            };

            return $"{type} {parts[^1]}";
        }

        /// <summary>
        /// Maps known direction keys to display text. Any other value, including a different letter
        /// case, passes through unchanged.
        /// </summary>
        private static string FormatDirectionName(string direction) => direction switch
        {
            "cw" => "Clockwise",
            "ccw" => "Counter-Clockwise",
            "press" => "Press",
            "release" => "Release",
            "longpress" => "Long Press",
            "axis" => "Axis Move",
            _ => direction
        };
    }
}
