/*
 * Provides a modal editor for the single action that one Knobster control and direction should
 * trigger. It also holds an optional list of conditional operations that go with that action. The
 * action-type combo index drives the whole dialog: LoadExisting maps a stored binding's kind onto
 * an index, UpdatePanelVisibility shows the one editor panel for that index, and BtnSave_Click
 * turns the index plus the panel's fields back into a new KnobsterBinding. Helper dialogs
 * (SimConnect picker, LVar editor, key capture, flag manager, X-Plane picker, conditional editor)
 * fill in the fields or the _lvarEncoded string. The caller reads ResultBinding after ShowDialog
 * returns true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using HangarControl.Diagnostics.Services;
using System.Windows.Controls;
using HangarControl.Helpers;
using System.Windows.Input;
using System.Windows.Media;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Knobster;
using HangarControl.Services.SimConnect;
using HangarControl.Views.ControlBindings;

namespace HangarControl.Views.Knobster
{
    public partial class KnobsterBindingDialog : Window
    {
        /// <summary>
        /// Raw identifiers passed in by the caller; they are only used to build the title text.
        /// </summary>
        private readonly string _controlName;
        private readonly string _directionName;

        /// <summary>
        /// Stays null until Save is clicked, so a cancelled or closed dialog leaves the caller with
        /// nothing to apply.
        /// </summary>
        public KnobsterBindingsStore.KnobsterBinding? ResultBinding { get; private set; }
        /// <summary>
        /// Bound as the ItemsSource of ConditionalsList, so adding, replacing or removing an item
        /// here updates the list on screen directly.
        /// </summary>
        private readonly ObservableCollection<ConditionalOperationVm> _conditionals = new();
        /// <summary>
        /// Used both to fill the flag combo and, for the Switch / Toggle kind, to check for and
        /// create the fixed switch flag on save.
        /// </summary>
        private readonly FlagStore _flagStore = new();
        /// <summary>
        /// Encoded LVar action produced by LVarActionDialog and read by LVarActionCodec; null or
        /// blank means no LVar action is configured.
        /// </summary>
        private string? _lvarEncoded;
        private readonly VJoyButtonPicker _vjoyPicker = new();
        
        // New panel for SWITCH flag info
        private StackPanel? _panelSwitchInfo;

        /// <summary>
        /// Panels are built and attached before the existing binding is loaded, because loading
        /// selects combo indices 8 and 9, which refer to them.
        /// </summary>
        public KnobsterBindingDialog(string controlName, string directionName, KnobsterBindingsStore.KnobsterBinding? existing = null)
        {
            InitializeComponent();

            // Add SWITCH type to combo box
            CmbActionType.Items.Add(new ComboBoxItem { Content = "Switch / Toggle", Foreground = ThemePalette.Fg(0xDC) });
            
            // Create and add SWITCH info panel (shown when SWITCH selected)
            _panelSwitchInfo = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0) };
            // The switch info panel is built in code and holds two text blocks: the flag name in
            // bold, then a smaller hint.
            _panelSwitchInfo.Children.Add(new TextBlock 
            { 
                Text = "This switch will toggle flag:  SWITCH_KNOBSTER", 
                Foreground = ThemePalette.Fg(0xDC),
                FontSize = 13, 
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            _panelSwitchInfo.Children.Add(new TextBlock 
            { 
                Text = "Use this flag name in your CW/CCW conditional operations to change encoder behavior based on switch state.",
                Foreground = new SolidColorBrush(ThemePalette.FgColor(160, 160, 160)), 
                FontSize = 11, 
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0)
            });
            
            // The panel is attached as a sibling of PanelSimConnect only when that parent is a
            // Panel; if it is not, the panel exists but never appears.
            if (PanelSimConnect.Parent is Panel panelParent) panelParent.Children.Add(_panelSwitchInfo);

            // Add vJoy button option (index 9)
            CmbActionType.Items.Add(new ComboBoxItem { Content = "vJoy Button", Foreground = ThemePalette.Fg(0xDC) });
            // The picker is placed relative to the switch panel, so the switch panel has to be
            // added to the tree first.
            _vjoyPicker.InsertAfter(_panelSwitchInfo);

            // The combo items added above make Switch / Toggle index 8 and vJoy Button index 9;
            // LoadExisting, UpdatePanelVisibility and BtnSave_Click all rely on these same
            // numbers.
            _controlName = controlName;
            _directionName = directionName;

            // Set title
            TxtTitle.Text = $"CONFIGURE {FormatControlName(controlName).ToUpper()} - {FormatDirectionName(directionName).ToUpper()}";

            // Populate conditionals
            ConditionalsList.ItemsSource = _conditionals;

            // Load flags from FlagStore
            LoadFlags();

            // Load existing binding if editing
            if (existing != null)
                LoadExisting(existing);

            // Update panel visibility
            UpdatePanelVisibility();
            // Called explicitly because with no existing binding the combo index may never change,
            // so SelectionChanged alone would not set the panels or the empty-list hint.
            UpdateConditionalsVisibility();
        }

        /// <summary>
        /// Runs before LoadExisting in the constructor so that SelectFlag has a filled ItemsSource
        /// to search; it runs again after the flag manager closes.
        /// </summary>
        private void LoadFlags()
        {
            // Any failure while loading is swallowed, so the combo simply keeps whatever items and
            // selection it had.
            try
            {
                // Preserve the current selection across reloads
                var currentName = (CmbFlag.SelectedItem as FlagStore.FlagDefinition)?.Name;
                // If the previous name is still present it stays selected; otherwise the first
                // flag is chosen, and an empty store leaves nothing selected.
                var flags = _flagStore.LoadAll();
                CmbFlag.ItemsSource = flags;
                if (!SelectFlagInList(currentName) && flags.Count > 0)
                    CmbFlag.SelectedIndex = 0;
            }
            catch { }
        }

        /// <summary>
        /// Sets the combo index for the binding's kind and fills only that kind's fields; a kind
        /// with no case leaves the combo at its current index.
        /// </summary>
        private void LoadExisting(KnobsterBindingsStore.KnobsterBinding binding)
        {
            switch (binding.Kind)
            {
                case KnobsterBindingsStore.ActionKind.SimConnect:
                    CmbActionType.SelectedIndex = 0;
                    TxtSimEvent.Text = binding.SimEvent ?? "";
                    TxtSimData.Text = binding.SimData?.ToString() ?? "";
                    break;
                case KnobsterBindingsStore.ActionKind.Keyboard:
                    CmbActionType.SelectedIndex = 1;
                    // An empty chord shows the "(not bound)" placeholder text, which BtnSave_Click
                    // later turns back into null.
                    TxtKeyboard.Text = binding.KeyboardChord ?? "(not bound)";
                    if (!string.IsNullOrWhiteSpace(binding.KeyboardChord))
                        TxtKeyboard.Foreground = (Brush)FindResource("App.TextBrush");
                    break;
                case KnobsterBindingsStore.ActionKind.XPlaneCommand:
                    CmbActionType.SelectedIndex = 2;
                    TxtXPlaneCommand.Text = binding.SimEvent ?? "";
                    break;
                case KnobsterBindingsStore.ActionKind.XPlaneDataRef:
                    CmbActionType.SelectedIndex = 3;
                    TxtXPlaneDataRef.Text = binding.SimEvent ?? "";
                    // A missing value shows "1", the same default that BtnSave_Click falls back to
                    // when the text does not parse.
                    TxtXPlaneDataRefValue.Text = binding.SimData?.ToString() ?? "1";
                    break;
                case KnobsterBindingsStore.ActionKind.LVar:
                    CmbActionType.SelectedIndex = 4;
                    // The encoded string is kept as it is and only decoded for display, so it is
                    // saved again unchanged unless the user edits it.
                    _lvarEncoded = binding.SimEvent;
                    UpdateLVarDisplay();
                    break;
                case KnobsterBindingsStore.ActionKind.SetFlag:
                    CmbActionType.SelectedIndex = 5;
                    SelectFlag(binding.FlagName);
                    break;
                case KnobsterBindingsStore.ActionKind.ClearFlag:
                    CmbActionType.SelectedIndex = 6;
                    SelectFlag(binding.FlagName);
                    break;
                case KnobsterBindingsStore.ActionKind.ToggleFlag:
                    CmbActionType.SelectedIndex = 7;
                    SelectFlag(binding.FlagName);
                    break;
                // Nothing else is loaded for this kind, because the flag name is fixed and set
                // again at save time.
                case KnobsterBindingsStore.ActionKind.SwitchToggle:
                    CmbActionType.SelectedIndex = 8;
                    break;
                case KnobsterBindingsStore.ActionKind.VJoyButton:
                    CmbActionType.SelectedIndex = 9;
                    _vjoyPicker.Load(binding.VJoyDeviceId, binding.VJoyButtonNumber);
                    break;
            }

            // Load conditionals
            if (binding.Conditionals != null)
            {
                // Items are appended to the collection, which is still empty when this is called
                // from the constructor.
                foreach (var cond in binding.Conditionals)
                    _conditionals.Add(cond);
            }
        }

        /// <summary>
        /// A missing or unknown flag name leaves the combo's current selection unchanged.
        /// </summary>
        private void SelectFlag(string? flagName)
        {
            SelectFlagInList(flagName);
        }

        /// <summary>
        /// Selects the flag item in the combo, trying an exact match first and
        /// falling back to a case-insensitive match.
        /// </summary>
        private bool SelectFlagInList(string? flagName)
        {
            // Returns false without touching the selection for a null or empty name, for an
            // ItemsSource of another type, or when nothing matches.
            if (string.IsNullOrEmpty(flagName)) return false;
            if (CmbFlag.ItemsSource is not IEnumerable<FlagStore.FlagDefinition> flags) return false;
            // For example, with flags "Gear" and "GEAR" in that order, "GEAR" picks the exact
            // "GEAR", while "gear" falls back to the first case-insensitive match, "Gear".
            var match = flags.FirstOrDefault(f => string.Equals(f.Name, flagName, StringComparison.Ordinal))
                     ?? flags.FirstOrDefault(f => string.Equals(f.Name, flagName, StringComparison.OrdinalIgnoreCase));
            if (match == null) return false;
            CmbFlag.SelectedItem = match;
            return true;
        }

        /// <summary>
        /// Every panel is collapsed first and then at most one is shown, so an index of -1 or one
        /// outside 0–9 leaves all editors hidden.
        /// </summary>
        private void UpdatePanelVisibility()
        {
            // Guard against premature "SelectionChanged" before InitializeComponent names exist.
            if (PanelSimConnect == null || PanelKeyboard == null || PanelFlag == null ||
                PanelLVar == null || CmbActionType == null) return;

            PanelSimConnect.Visibility = Visibility.Collapsed;
            PanelKeyboard.Visibility = Visibility.Collapsed;
            PanelXPlaneCommand.Visibility = Visibility.Collapsed;
            PanelXPlaneDataRef.Visibility = Visibility.Collapsed;
            PanelLVar.Visibility = Visibility.Collapsed;
            PanelFlag.Visibility = Visibility.Collapsed;
            if (_panelSwitchInfo != null) _panelSwitchInfo.Visibility = Visibility.Collapsed;

            // The vJoy picker manages its own visibility through Show, so it is switched here
            // outside the switch below.
            _vjoyPicker.Show(CmbActionType.SelectedIndex == 9);

            switch (CmbActionType.SelectedIndex)
            {
                case 0: PanelSimConnect.Visibility = Visibility.Visible; break;
                case 1: PanelKeyboard.Visibility = Visibility.Visible; break;
                case 2: PanelXPlaneCommand.Visibility = Visibility.Visible; break;
                case 3: PanelXPlaneDataRef.Visibility = Visibility.Visible; break;
                case 4: PanelLVar.Visibility = Visibility.Visible; break;
                // The set, clear and toggle flag kinds share one panel; only the saved Kind tells
                // them apart.
                case 5: case 6: case 7: PanelFlag.Visibility = Visibility.Visible; break;
                case 8: // SWITCH / Toggle - show info only
                    if (_panelSwitchInfo != null) _panelSwitchInfo.Visibility = Visibility.Visible;
                    break;
            }
        }

        private void UpdateConditionalsVisibility()
        {
            // Must be called after every add or remove, because the hint is not bound to the
            // collection's count.
            TxtNoConditions.Visibility = _conditionals.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void CmbActionType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdatePanelVisibility();
        }

        private void BtnBrowseSimConnect_Click(object sender, RoutedEventArgs e)
        {
            // The current data text is passed only when it parses as a double; otherwise the
            // picker gets null.
            var dialog = new SimConnectPickerDialog(TxtSimEvent.Text, double.TryParse(TxtSimData.Text, out var d) ? d : null) { Owner = this };
            if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.SelectedEventName))
            {
                var name = dialog.SelectedEventName;
                // Names with an L:, A: or B: prefix (checked case-insensitively) are variables,
                // not events. They are sent to the LVar editor, and the action type is switched to
                // 4, leaving the SimConnect fields untouched.
                if (name.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("A:", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("B:", StringComparison.OrdinalIgnoreCase)) {
                    var lDlg = new LVarActionDialog(name, _lvarEncoded) { Owner = this };
                    if (lDlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(lDlg.Encoded)) {
                        _lvarEncoded = lDlg.Encoded;
                        UpdateLVarDisplay();
                        // Switching the index raises SelectionChanged, which shows the LVar panel
                        // instead of the SimConnect one.
                        CmbActionType.SelectedIndex = 4;
                    }
                } else {
                    TxtSimEvent.Text = name;
                    // Existing data text is overwritten only when the picker returns a value;
                    // otherwise the old text stays.
                    if (dialog.SelectedData.HasValue) TxtSimData.Text = dialog.SelectedData.Value.ToString();
                }
            }
        }

        private void BtnClearSimConnect_Click(object sender, RoutedEventArgs e)
        {
            TxtSimEvent.Text = "";
            TxtSimData.Text = "";
        }

        private void BtnBindKey_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new KeyCaptureWindow { Owner = this };
            // A cancelled capture or a null chord leaves the current text and colour as they were.
            if (dlg.ShowDialog() == true && dlg.ResultChord != null)
            {
                TxtKeyboard.Text = dlg.ResultChord;
                TxtKeyboard.Foreground = (Brush)FindResource("App.TextBrush");
            }
        }

        private void BtnClearKey_Click(object sender, RoutedEventArgs e)
        {
            // This placeholder text is the sentinel that BtnSave_Click checks for; the two places
            // must use the same text.
            TxtKeyboard.Text = "(not bound)";
            TxtKeyboard.Foreground = (Brush)FindResource("App.TextSecondaryBrush");
        }

        private void BtnManageFlags_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new FlagManagerDialog { Owner = this };
            dlg.ShowDialog();
            // Reloads after the manager closes, whatever its result, so added, renamed or deleted
            // flags appear while keeping the current selection where possible.
            LoadFlags();
        }

        // XPlane action handlers
        private void BtnBrowseXPlaneCommand_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new XPlane.XPlaneCommandPickerDialog { Owner = this };
            if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.SelectedCommand))
            {
                TxtXPlaneCommand.Text = dialog.SelectedCommand;
            }
        }

        private void BtnClearXPlaneCommand_Click(object sender, RoutedEventArgs e)
        {
            TxtXPlaneCommand.Text = "";
        }

        private void BtnBrowseXPlaneDataRef_Click(object sender, RoutedEventArgs e)
        {
            // The same picker is used for datarefs, opened with the "DREF" argument.
            var dialog = new XPlane.XPlaneCommandPickerDialog("DREF") { Owner = this };
            if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.SelectedCommand))
            {
                TxtXPlaneDataRef.Text = dialog.SelectedCommand;
            }
        }

        private void BtnClearXPlaneDataRef_Click(object sender, RoutedEventArgs e)
        {
            TxtXPlaneDataRef.Text = "";
            // Resets the value to the same default of 1 used when loading and saving.
            TxtXPlaneDataRefValue.Text = "1";
        }

        // LVAR action handlers
        private void BtnConfigureLVar_Click(object sender, RoutedEventArgs e)
        {
            // When the existing encoded action decodes, its variable name seeds the editor; an
            // encoded string that does not decode falls back to "L:".
            var initialName = "L:";
            if (!string.IsNullOrWhiteSpace(_lvarEncoded) && LVarActionCodec.TryDecode(_lvarEncoded!, out var spec))
                initialName = spec.Name;

            // With no action configured yet, the user first picks a variable from the picker
            // opened with "L:"; cancelling or picking nothing ends the click with no change.
            if (string.IsNullOrWhiteSpace(_lvarEncoded)) {
                var picker = new SimConnectPickerDialog("L:", null) { Owner = this };
                if (picker.ShowDialog() != true || string.IsNullOrWhiteSpace(picker.SelectedEventName)) return;
                initialName = picker.SelectedEventName;
            }
            
            var dlg = new LVarActionDialog(initialName, _lvarEncoded) { Owner = this };
            // A cancelled editor or a blank result keeps the previous encoded action.
            if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.Encoded)) {
                _lvarEncoded = dlg.Encoded;
                UpdateLVarDisplay();
            }
        }

        private void BtnClearLVar_Click(object sender, RoutedEventArgs e)
        {
            _lvarEncoded = null;
            TxtLVar.Text = "";
        }

        /// <summary>
        /// Builds the readable summary from the encoded action, for example an Increment with Step
        /// 5 on a variable named L:X shows "L:X (Inc 5)", and a Pulse with PulseMs 200 shows
        /// "(Pulse 200ms)".
        /// </summary>
        private void UpdateLVarDisplay()
        {
            if (string.IsNullOrWhiteSpace(_lvarEncoded))
            {
                TxtLVar.Text = "";
                return;
            }
            
            if (LVarActionCodec.TryDecode(_lvarEncoded!, out var spec))
            {
                var action = spec.Action switch
                {
                    LVarActionCodec.Mode.Set => $"Set {spec.Value}",
                    LVarActionCodec.Mode.Increment => $"Inc {spec.Step}",
                    LVarActionCodec.Mode.Decrement => $"Dec {spec.Step}",
                    LVarActionCodec.Mode.Toggle => "Toggle",
                    LVarActionCodec.Mode.Pulse => $"Pulse {spec.PulseMs}ms",
                    _ => ""
                };
                TxtLVar.Text = $"{spec.Name} ({action})";
            }
            else
            {
                // A string the codec cannot decode is shown raw, so the user can still see what is
                // stored.
                TxtLVar.Text = _lvarEncoded;
            }
        }

        // Conditional operations handlers
        private void BtnAddCondition_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new ConditionalActionEditDialog(null) { Owner = this };
            if (dlg.ShowDialog() == true && dlg.ResultOperation != null)
            {
                _conditionals.Add(dlg.ResultOperation);
                UpdateConditionalsVisibility();
            }
            // Brings this dialog back to the front after the child dialog closes, whether or not
            // it was accepted.
            Activate();
        }

        private void BtnEditCondition_Click(object sender, RoutedEventArgs e)
        {
            // The row's button carries its item in Tag; clicks from anything else are ignored.
            if (sender is not Button btn || btn.Tag is not ConditionalOperationVm cond) return;
            var dlg = new ConditionalActionEditDialog(cond) { Owner = this };
            if (dlg.ShowDialog() == true && dlg.ResultOperation != null)
            {
                // The edited item replaces the original at the same position, so the order is
                // kept; if the original has already been removed, the result is discarded.
                var index = _conditionals.IndexOf(cond);
                if (index >= 0)
                    _conditionals[index] = dlg.ResultOperation;
            }
            Activate();
        }

        private void BtnDeleteCondition_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not ConditionalOperationVm cond) return;
            // Removing an item that is already gone does nothing, and the hint is refreshed either
            // way.
            _conditionals.Remove(cond);
            UpdateConditionalsVisibility();
        }

        // Save/Cancel handlers
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // A fresh binding is built each time, so fields that belong to kinds other than the
            // selected one keep their defaults.
            var binding = new KnobsterBindingsStore.KnobsterBinding();

            switch (CmbActionType.SelectedIndex)
            {
                case 0: // SimConnect
                    binding.Kind = KnobsterBindingsStore.ActionKind.SimConnect;
                    binding.SimEvent = TxtSimEvent.Text;
                    // The parse uses the current culture; text that does not parse leaves SimData
                    // at its default, so a blank field saves no data.
                    if (double.TryParse(TxtSimData.Text, out var simData)) binding.SimData = simData;
                    break;
                case 1: // Keyboard
                    binding.Kind = KnobsterBindingsStore.ActionKind.Keyboard;
                    var keyText = TxtKeyboard.Text;
                    binding.KeyboardChord = keyText != "(not bound)" ? keyText : null;
                    break;
                case 2: // XPlaneCommand
                    binding.Kind = KnobsterBindingsStore.ActionKind.XPlaneCommand;
                    binding.SimEvent = TxtXPlaneCommand.Text;
                    break;
                case 3: // XPlaneDataRef
                    binding.Kind = KnobsterBindingsStore.ActionKind.XPlaneDataRef;
                    binding.SimEvent = TxtXPlaneDataRef.Text;
                    // Unlike SimConnect data, a value that does not parse is stored as 1, not left
                    // unset.
                    if (double.TryParse(TxtXPlaneDataRefValue.Text, out var drefVal)) binding.SimData = drefVal;
                    else binding.SimData = 1;
                    break;
                case 4: // LVar
                    binding.Kind = KnobsterBindingsStore.ActionKind.LVar;
                    // This may be null when the LVar editor was never completed.
                    binding.SimEvent = _lvarEncoded;
                    break;
                case 5: // SetFlag
                    binding.Kind = KnobsterBindingsStore.ActionKind.SetFlag;
                    // Saves null when no flag is selected, for example when the flag store is
                    // empty.
                    binding.FlagName = (CmbFlag.SelectedItem as FlagStore.FlagDefinition)?.Name;
                    break;
                case 6: // ClearFlag
                    binding.Kind = KnobsterBindingsStore.ActionKind.ClearFlag;
                    binding.FlagName = (CmbFlag.SelectedItem as FlagStore.FlagDefinition)?.Name;
                    break;
                case 7: // ToggleFlag
                    binding.Kind = KnobsterBindingsStore.ActionKind.ToggleFlag;
                    binding.FlagName = (CmbFlag.SelectedItem as FlagStore.FlagDefinition)?.Name;
                    break;
                case 8: // SWITCH / Toggle
                    binding.Kind = KnobsterBindingsStore.ActionKind.SwitchToggle;
                    // Auto-create flag if not exists
                    var autoFlagName = "SWITCH_KNOBSTER";
                    binding.FlagName = autoFlagName;
                    
                    try
                    {
                        var allFlags = _flagStore.LoadAll();
                        // The existence check ignores case, so a flag stored as "switch_knobster"
                        // counts as present and no second flag is created.
                        var existingFlag = allFlags.Any(f => f.Name.Equals(autoFlagName, StringComparison.OrdinalIgnoreCase));
                        
                        if (!existingFlag)
                        {
                            var newFlag = new FlagStore.FlagDefinition
                            {
                                Name = autoFlagName,
                                Behavior = FlagStore.FlagBehavior.Toggle
                            };
                            // After saving a new flag, the runtime definitions are reloaded when a
                            // runtime instance exists, so the new flag can be used without a
                            // restart.
                            _flagStore.Save(newFlag);
                            FlagRuntimeService.Instance?.ReloadDefinitions();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure here is only traced; the binding is still saved with the flag
                        // name.
                        HcLog.Trace("Knobsterbindingdialog", $"[KnobsterDialog] Failed to auto-create flag: {ex.Message}");
                    }
                    break;
                case 9: // vJoy Button
                    binding.Kind = KnobsterBindingsStore.ActionKind.VJoyButton;
                    binding.VJoyDeviceId = _vjoyPicker.DeviceId;
                    // Device and button come straight from the picker's current state.
                    binding.VJoyButtonNumber = _vjoyPicker.ButtonNumber;
                    break;
            }

            // Add conditionals
            if (_conditionals.Count > 0)
                binding.Conditionals = _conditionals.ToList();

            ResultBinding = binding;
            // Setting DialogResult ends ShowDialog with true; the caller then reads ResultBinding.
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // ResultBinding is not assigned on this path, so it stays null.
            DialogResult = false;
            Close();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is called only when the left button is the one pressed, which WPF requires
            // for a drag.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        /// <summary>
        /// Unknown identifiers pass through unchanged, for example "encoder_outer" with "cw" gives
        /// the title "CONFIGURE OUTER ENCODER - CLOCKWISE", while "dial" becomes just "DIAL".
        /// </summary>
        private static string FormatControlName(string control) => control switch
        {
            "encoder_outer" => "Outer Encoder",
            "encoder_inner" => "Inner Encoder",
            "button" => "Button",
            _ => control
        };

        /// <summary>
        /// Maps the five known direction identifiers to readable names; any other identifier is
        /// returned as it is.
        /// </summary>
        private static string FormatDirectionName(string direction) => direction switch
        {
            "cw" => "Clockwise",
            "ccw" => "Counter-Clockwise",
            "press" => "Press",
            "release" => "Release",
            "longpress" => "Long Press",
            _ => direction
        };
    }
}
