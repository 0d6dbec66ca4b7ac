/*
 * Builds a bordered WPF panel that edits one action spec, picked by an action-type combo, and
 * converts between that panel and a StreamDeckActionSpec. The constructor creates one collapsed
 * sub-panel per action type, and UpdateTypeUi shows only the one that matches the selected type
 * tag. Load copies a spec into every control at once, and ToSpec reads back only the controls of
 * the selected type. Every text box and most combos call Fire, which raises Changed unless the
 * _loading flag is set, so programmatic population never reports edits. The Browse buttons open
 * modal picker dialogs and write the chosen values back into the fields.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Input;
using HangarControl.Helpers;
using HangarControl.Services.StreamDeck;

namespace HangarControl.Views.StreamDeck
{
    /// <summary>
    /// An inline action-type editor for one press or one encoder turn direction.
    /// </summary>
    public sealed class ActionSpecEditor : Border
    {
        private readonly ComboBox _cmbType;
        private readonly StackPanel _panSimConnect;
        private readonly ComboBox _cmbPrefix;
        private readonly TextBox _txtEvent;
        private readonly TextBox _txtValue;
        private readonly StackPanel _panSimVar;
        private readonly ComboBox _cmbVarType;
        private readonly TextBox _txtVarName;
        private readonly ComboBox _cmbVarAction;
        private readonly TextBox _txtVarValue;
        private readonly StackPanel _panKeyboard;
        private readonly TextBox _txtChord;
        private readonly StackPanel _panXpCommand;
        private readonly TextBox _txtXpCommand;
        private readonly StackPanel _panXpDataRef;
        private readonly TextBox _txtXpDataRef;
        private readonly TextBox _txtXpValue;
        private readonly StackPanel _panDcs;
        private readonly TextBox _txtDcsCommand;
        private readonly TextBox _txtDcsValue;
        private readonly TextBlock _txtDcsAircraft;
        /// <summary>
        /// DCS aircraft id with no visible input control; it is set only by Load and BrowseDcs,
        /// shown through UpdateDcsCaption, and written out only for the "dcscommand" type.
        /// </summary>
        private string _dcsAircraftId;
        /// <summary>
        /// Display name of the DCS command that goes with _dcsAircraftId; it is appended to the
        /// caption and round-tripped through ToSpec, and it is cleared whenever a new command is
        /// picked.
        /// </summary>
        private string _dcsCommandName;
        private readonly StackPanel _panFlag;
        private readonly TextBox _txtFlagName;
        private readonly ComboBox _cmbFlagAction;
        private readonly StackPanel _panHcVar;
        private readonly TextBox _txtHcVarName;
        private readonly ComboBox _cmbHcVarAction;
        private readonly TextBox _txtHcVarValue;
        private readonly TextBox _txtHcVarMin;
        private readonly TextBox _txtHcVarMax;

        /// <summary>Fires on any edit.</summary>
        public Action Changed;

        /// <summary>
        /// Turn direction handed to the SimConnect event picker.
        /// </summary>
        public string PmdgTurnDirection { get; set; }

        // Suppresses Fire() while the fields are being populated.
        private bool _loading = true;

        /// <summary>
        /// Builds all controls up front. _loading is still true here, so every SelectionChanged and
        /// TextChanged raised while the controls are set up is swallowed by Fire.
        /// </summary>
        public ActionSpecEditor(string caption)
        {
            // Each colour first looks up an application theme resource and falls back to the
            // ThemePalette colour when the key is missing.
            Background = Brush("App.SurfaceBrush", ThemePalette.BgColor(20, 22, 26));
            BorderBrush = Brush("App.BorderBrush", ThemePalette.LineColor(42, 42, 42));
            BorderThickness = new Thickness(1);
            CornerRadius = new CornerRadius(4);
            Padding = new Thickness(12, 10, 12, 10);
            Margin = new Thickness(0, 0, 0, 8);

            var body = new StackPanel();

            var typeRow = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 8) };
            var label = new TextBlock
            {
                Text = caption,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                MinWidth = 130,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brush("App.TextBrush", Colors.Gainsboro),
            };
            DockPanel.SetDock(label, Dock.Left);
            typeRow.Children.Add(label);

            _cmbType = MakeCombo(180);
            // The empty tag marks "Nothing"; ToSpec returns null for it and UpdateTypeUi collapses
            // every panel.
            AddTagged(_cmbType, "Nothing", "");
            AddTagged(_cmbType, "SimConnect Event", "simconnect");
            AddTagged(_cmbType, "SimVar / LVar", "simvar");
            AddTagged(_cmbType, "Keyboard", "keyboard");
            AddTagged(_cmbType, "X-Plane Command", "xplanecommand");
            AddTagged(_cmbType, "X-Plane DataRef", "xplanedataref");
            AddTagged(_cmbType, "DCS Command", "dcscommand");
            AddTagged(_cmbType, "Flag", "flag");
            AddTagged(_cmbType, "HC Variable", "hcvar");
            _cmbType.HorizontalAlignment = HorizontalAlignment.Left;
            // A type change both swaps the visible panel and reports an edit, because the spec
            // ToSpec would produce changes shape.
            _cmbType.SelectionChanged += (_, _) => { UpdateTypeUi(); Fire(); };
            typeRow.Children.Add(_cmbType);
            body.Children.Add(typeRow);

            _panSimConnect = NewPanel();
            _cmbPrefix = MakeCombo(90);
            // "none" stands for no prefix and is turned into a null Prefix by ToSpec; the other
            // tags are stored exactly as listed.
            foreach (string p in new[] { "none", "K:", "L:", "H:", "B:", "HC:" })
                AddTagged(_cmbPrefix, p, p);
            _cmbPrefix.SelectionChanged += (_, _) => Fire();
            _cmbPrefix.ToolTip = "Prefix is only applied when the event name has no colon of its own.";
            _txtEvent = MakeText("");
            _txtEvent.FontFamily = new FontFamily("Consolas");
            // The SimConnect value defaults to "0", while the other value boxes default to "1";
            // Load and ToSpec use the same defaults per type.
            _txtValue = MakeText("0", 76);

            StackPanel simConnectRow = Row("Prefix", _cmbPrefix, "Event", _txtEvent, "Value", _txtValue);
            Button btnBrowseSimConnect = MakeButton("Browse…", 84);
            btnBrowseSimConnect.Click += (_, _) => BrowseSimConnect();
            simConnectRow.Children.Add(btnBrowseSimConnect);
            _panSimConnect.Children.Add(simConnectRow);
            body.Children.Add(_panSimConnect);

            _panSimVar = NewPanel();
            _cmbVarType = MakeCombo(90);
            AddTagged(_cmbVarType, "LVar", "lvar");
            AddTagged(_cmbVarType, "SimVar", "avar");
            _cmbVarType.SelectionChanged += (_, _) => Fire();
            _txtVarName = MakeText("");
            _txtVarName.FontFamily = new FontFamily("Consolas");
            _cmbVarAction = MakeCombo(110);
            foreach (string a in new[] { "set", "toggle", "increment", "decrement" })
                AddTagged(_cmbVarAction, a, a);
            _cmbVarAction.SelectionChanged += (_, _) => Fire();
            _txtVarValue = MakeText("1", 76);
            StackPanel simVarRow = Row("Type", _cmbVarType, "Variable", _txtVarName, null, null);
            Button btnBrowseVar = MakeButton("Browse ▾", 84);
            // The click handler opens the button's context menu, which is built against
            // _txtVarName with Fire as its callback so that a chosen entry is reported as an edit.
            btnBrowseVar.Click += (s, _) => VariableBrowseMenu.OpenUnder((Button)s);
            btnBrowseVar.ContextMenu = VariableBrowseMenu.Build(_txtVarName, () => Fire(), false);
            simVarRow.Children.Add(btnBrowseVar);
            _panSimVar.Children.Add(simVarRow);
            _panSimVar.Children.Add(Row("Action", _cmbVarAction, "Value", _txtVarValue, null, null));
            body.Children.Add(_panSimVar);

            _panKeyboard = NewPanel();
            _txtChord = MakeText("");
            _txtChord.FontFamily = new FontFamily("Consolas");
            _txtChord.ToolTip = "e.g. CTRL+SHIFT+E";
            _panKeyboard.Children.Add(Row("Keys", _txtChord, null, null, null, null));
            body.Children.Add(_panKeyboard);

            _panXpCommand = NewPanel();
            _txtXpCommand = MakeText("");
            _txtXpCommand.FontFamily = new FontFamily("Consolas");
            _txtXpCommand.ToolTip = "e.g. sim/autopilot/heading_up";
            _panXpCommand.Children.Add(Row("Command", _txtXpCommand, null, null, null, null));
            body.Children.Add(_panXpCommand);

            _panXpDataRef = NewPanel();
            _txtXpDataRef = MakeText("");
            _txtXpDataRef.FontFamily = new FontFamily("Consolas");
            _txtXpValue = MakeText("1", 76);
            _panXpDataRef.Children.Add(Row("DataRef", _txtXpDataRef, "Value", _txtXpValue, null, null));
            body.Children.Add(_panXpDataRef);

            _panDcs = NewPanel();
            _txtDcsCommand = MakeText("");
            _txtDcsCommand.FontFamily = new FontFamily("Consolas");
            _txtDcsValue = MakeText("1", 76);
            StackPanel dcsRow = Row("Command", _txtDcsCommand, "Value", _txtDcsValue, null, null);
            Button btnBrowseDcs = MakeButton("Browse…", 84);
            btnBrowseDcs.Click += (_, _) => BrowseDcs();
            dcsRow.Children.Add(btnBrowseDcs);
            _panDcs.Children.Add(dcsRow);
            // Caption under the DCS row that shows the aircraft and command name, which have no
            // editable box of their own.
            _txtDcsAircraft = new TextBlock
            {
                FontSize = 11,
                Margin = new Thickness(0, 2, 0, 0),
                Foreground = Brush("App.TextSecondaryBrush", ThemePalette.FgColor(136, 136, 136)),
            };
            _panDcs.Children.Add(_txtDcsAircraft);
            body.Children.Add(_panDcs);

            _panFlag = NewPanel();
            _txtFlagName = MakeText("");
            _cmbFlagAction = MakeCombo(110);
            foreach (string f in new[] { "toggle", "set", "clear" })
                AddTagged(_cmbFlagAction, f, f);
            _cmbFlagAction.SelectionChanged += (_, _) => Fire();
            StackPanel flagRow = Row("Flag", _txtFlagName, "Action", _cmbFlagAction, null, null);
            Button btnBrowseFlag = MakeButton("Browse…", 84);
            btnBrowseFlag.Click += (_, _) => BrowseFlag();
            flagRow.Children.Add(btnBrowseFlag);
            _panFlag.Children.Add(flagRow);
            body.Children.Add(_panFlag);

            _panHcVar = NewPanel();
            _txtHcVarName = MakeText("");
            _txtHcVarName.FontFamily = new FontFamily("Consolas");
            _txtHcVarName.ToolTip = "HC variable name, with or without the HC: prefix";
            _cmbHcVarAction = MakeCombo(110);
            AddTagged(_cmbHcVarAction, "Set", "set");
            AddTagged(_cmbHcVarAction, "Increase", "increase");
            AddTagged(_cmbHcVarAction, "Decrease", "decrease");
            // The index is set before the handler is attached, so this first selection never
            // reaches Fire.
            _cmbHcVarAction.SelectedIndex = 0;
            _cmbHcVarAction.SelectionChanged += (_, _) => Fire();
            _txtHcVarValue = MakeText("1", 76);
            _txtHcVarValue.ToolTip = "The value to set, or the step to add or subtract";
            _txtHcVarMin = MakeText("", 76);
            _txtHcVarMin.ToolTip = "Optional lower limit. Leave empty for none.";
            _txtHcVarMax = MakeText("", 76);
            _txtHcVarMax.ToolTip = "Optional upper limit. Leave empty for none.";
            _panHcVar.Children.Add(Row("Variable", _txtHcVarName, "Action", _cmbHcVarAction, null, null));
            // Min and Max start empty, which ParseDN turns into null, meaning no limit.
            _panHcVar.Children.Add(Row("Value", _txtHcVarValue, "Min", _txtHcVarMin, "Max", _txtHcVarMax));
            body.Children.Add(_panHcVar);

            Child = body;
            // Moving from -1 to index 0 raises SelectionChanged. The explicit UpdateTypeUi after
            // it keeps panel visibility correct even without that event.
            _cmbType.SelectedIndex = 0;
            UpdateTypeUi();
            // From here on, user edits reach Changed.
            _loading = false;
        }

        /// <summary>
        /// Populates the editor with an existing spec's values. A null spec resets
        /// the fields to their defaults.
        /// </summary>
        public void Load(StreamDeckActionSpec spec)
        {
            // Every assignment below raises TextChanged or SelectionChanged. The flag keeps Load
            // from invoking Changed, and the finally block clears it even if an assignment throws.
            _loading = true;
            try
            {
                // SelectTag matches case-insensitively and falls back to index 0. An unknown type
                // such as "foo" therefore loads as "Nothing", and ToSpec will then return null.
                SelectTag(_cmbType, spec?.Type ?? "");
                SelectTag(_cmbPrefix, string.IsNullOrWhiteSpace(spec?.Prefix) ? "none" : spec.Prefix);
                _txtEvent.Text = spec?.Event ?? "";
                // SimConnect and X-Plane DataRef both read spec.Value, with defaults of 0 and 1.
                // Only the box of the selected type is written back by ToSpec.
                _txtValue.Text = (spec?.Value ?? 0).ToString(CultureInfo.InvariantCulture);
                SelectTag(_cmbVarType, string.IsNullOrWhiteSpace(spec?.VarType) ? "lvar" : spec.VarType);
                _txtVarName.Text = spec?.VarName ?? "";
                SelectTag(_cmbVarAction, string.IsNullOrWhiteSpace(spec?.VarAction) ? "set" : spec.VarAction);
                _txtVarValue.Text = (spec?.VarValue ?? 1).ToString(CultureInfo.InvariantCulture);
                _txtChord.Text = spec?.Chord ?? "";
                _txtXpCommand.Text = spec?.Command ?? "";
                _txtXpDataRef.Text = spec?.Dataref ?? "";
                _txtXpValue.Text = (spec?.Value ?? 1).ToString(CultureInfo.InvariantCulture);
                _txtDcsCommand.Text = spec?.CommandId ?? "";
                _txtDcsValue.Text = (spec?.PressValue ?? 1).ToString(CultureInfo.InvariantCulture);
                _dcsAircraftId = spec?.AircraftId;
                _dcsCommandName = spec?.CommandName;
                UpdateDcsCaption();
                _txtFlagName.Text = spec?.FlagName ?? "";
                SelectTag(_cmbFlagAction, string.IsNullOrWhiteSpace(spec?.FlagAction) ? "toggle" : spec.FlagAction);
                _txtHcVarName.Text = spec?.HcVarName ?? "";
                SelectTag(_cmbHcVarAction, string.IsNullOrWhiteSpace(spec?.HcVarAction) ? "set" : spec.HcVarAction);
                _txtHcVarValue.Text = (spec?.HcVarValue ?? 1).ToString(CultureInfo.InvariantCulture);
                // A null limit becomes an empty box, which ToSpec turns back into null.
                _txtHcVarMin.Text = spec?.HcVarMin?.ToString(CultureInfo.InvariantCulture) ?? "";
                _txtHcVarMax.Text = spec?.HcVarMax?.ToString(CultureInfo.InvariantCulture) ?? "";
            }
            finally
            {
                _loading = false;
            }
            // This runs after _loading is cleared because SelectionChanged is not raised when the
            // loaded type equals the current one. Without it the panels could stay out of step
            // with the type.
            UpdateTypeUi();
        }

        /// <summary>
        /// Builds a <see cref="StreamDeckActionSpec"/> from the current field values,
        /// or <c>null</c> when the type is "Nothing".
        /// </summary>
        public StreamDeckActionSpec ToSpec()
        {
            string type = SelectedTag(_cmbType);
            // The "Nothing" item has an empty tag and a missing selection gives null, so both
            // cases mean no action.
            if (string.IsNullOrEmpty(type)) return null;

            // Only the fields of the selected type are filled. Values typed into hidden panels
            // stay in their boxes but are left out of the spec.
            var spec = new StreamDeckActionSpec { Type = type };
            switch (type)
            {
                case "simconnect":
                    string prefix = SelectedTag(_cmbPrefix);
                    // The "none" sentinel becomes null, so the spec never carries the literal
                    // "none".
                    spec.Prefix = prefix == "none" ? null : prefix;
                    spec.Event = Blank(_txtEvent.Text);
                    // Unparsable text falls back to 0. For example, "1,5" fails under invariant
                    // culture and gives 0, while "1.5" gives 1.5.
                    spec.Value = ParseD(_txtValue.Text, 0);
                    break;
                case "simvar":
                    spec.VarType = SelectedTag(_cmbVarType);
                    spec.VarName = Blank(_txtVarName.Text);
                    spec.VarAction = SelectedTag(_cmbVarAction);
                    spec.VarValue = ParseD(_txtVarValue.Text, 1);
                    break;
                case "keyboard":
                    spec.Chord = Blank(_txtChord.Text);
                    break;
                case "xplanecommand":
                    spec.Command = Blank(_txtXpCommand.Text);
                    break;
                case "xplanedataref":
                    spec.Dataref = Blank(_txtXpDataRef.Text);
                    spec.Value = ParseD(_txtXpValue.Text, 1);
                    break;
                case "dcscommand":
                    // The aircraft id and command name come from the stored fields, not from any
                    // text box.
                    spec.AircraftId = _dcsAircraftId;
                    spec.CommandId = Blank(_txtDcsCommand.Text);
                    spec.CommandName = _dcsCommandName;
                    spec.PressValue = ParseD(_txtDcsValue.Text, 1);
                    break;
                case "flag":
                    spec.FlagName = Blank(_txtFlagName.Text);
                    spec.FlagAction = SelectedTag(_cmbFlagAction);
                    break;
                case "hcvar":
                    spec.HcVarName = Blank(_txtHcVarName.Text);
                    // SelectedTag returns null when no item is selected, so "set" is the default
                    // action.
                    spec.HcVarAction = SelectedTag(_cmbHcVarAction) ?? "set";
                    spec.HcVarValue = ParseD(_txtHcVarValue.Text, 1);
                    // An empty or non-numeric limit becomes null, meaning unbounded on that side.
                    spec.HcVarMin = ParseDN(_txtHcVarMin.Text);
                    spec.HcVarMax = ParseDN(_txtHcVarMax.Text);
                    break;
            }
            return spec;
        }

        // ─── Private: pickers ────────────────────────────────────────────────────

        private void BrowseDcs()
        {
            // Errors from building or showing the dialog are logged as warnings and swallowed, so
            // the editor keeps its current values.
            try
            {
                var dCurrentCommandId = Blank(_txtDcsCommand.Text);
                // An empty value box passes null rather than a default number to the picker.
                var dCurrentValue = ParseDN(_txtDcsValue.Text);
                var dialog = new Views.ControlBindings.DCS.DcsCommandPickerDialog(
                    dCurrentCommandId, dCurrentValue, true)
                {
                    Owner = Window.GetWindow(this),
                };
                // Cancel, or a blank selection, leaves every field untouched and raises no
                // Changed.
                if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.SelectedCommandId)) return;

                // Setting the text raises TextChanged, so Changed may run more than once for a
                // single pick.
                _txtDcsCommand.Text = dialog.SelectedCommandId;
                // Only the aircraft is taken from the picker here; _dcsCommandName is cleared
                // because the earlier name belongs to the previous command.
                _dcsAircraftId = dialog.SelectedAircraftId;
                _dcsCommandName = null;
                // The picker's explicit value wins; otherwise its press value is used.
                if (dialog.SelectedValue.HasValue)
                    _txtDcsValue.Text = dialog.SelectedValue.Value.ToString(CultureInfo.InvariantCulture);
                else
                    _txtDcsValue.Text = dialog.SelectedPressValue.ToString(CultureInfo.InvariantCulture);
                UpdateDcsCaption();
                Fire();
            }
            catch (Exception ex)
            {
                // The "ASE-01" string is the code passed to the logger for this picker.
                App.Logger?.LogWarning(nameof(ActionSpecEditor), "ASE-01", $"DCS picker: {ex.Message}");
            }
        }

        private void BrowseSimConnect()
        {
            try
            {
                // Hand the picker the full event name, with the prefix applied when
                // the name has no colon of its own.
                var prefix = SelectedTag(_cmbPrefix);
                var baseName = Blank(_txtEvent.Text);
                string current = null;
                // With prefix "K:" and event "AP_HDG" the picker gets "K:AP_HDG". With event "L:X"
                // the prefix is skipped because a colon is already present, and an empty event
                // passes null.
                if (baseName != null)
                {
                    current = (!string.IsNullOrEmpty(prefix) && prefix != "none"
                               && !baseName.Contains(':'))
                        ? prefix + baseName
                        : baseName;
                }

                var dialog = new Views.ControlBindings.SimConnectPickerDialog(
                    current, ParseDN(_txtValue.Text), PmdgTurnDirection) { Owner = Window.GetWindow(this) };
                // Cancel, or an empty event name, leaves the editor unchanged.
                if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.SelectedEventName)) return;

                _txtEvent.Text = dialog.SelectedEventName;
                // The picked name is stored as returned, and resetting the prefix to "none" stops
                // ToSpec from emitting any Prefix alongside it.
                SelectTag(_cmbPrefix, "none");
                // The value box is only overwritten when the picker returns data; otherwise the
                // typed value stays.
                if (dialog.SelectedData.HasValue)
                    _txtValue.Text = dialog.SelectedData.Value.ToString(CultureInfo.InvariantCulture);
                Fire();
            }
            catch (Exception ex)
            {
                App.Logger?.LogWarning(nameof(ActionSpecEditor), "ASE-03", $"SimConnect picker: {ex.Message}");
            }
        }

        private void BrowseFlag()
        {
            try
            {
                // The current flag name, trimmed or null, preselects the dialog.
                var dialog = new Views.ControlBindings.FlagSelectionDialog(Blank(_txtFlagName.Text))
                { Owner = Window.GetWindow(this) };
                if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.SelectedFlagName)) return;

                _txtFlagName.Text = dialog.SelectedFlagName;
                Fire();
            }
            catch (Exception ex)
            {
                App.Logger?.LogWarning(nameof(ActionSpecEditor), "ASE-02", $"Flag picker: {ex.Message}");
            }
        }

        private void UpdateDcsCaption()
        {
            // For aircraft "A1" with no command name the caption is "Aircraft: A1"; adding command
            // name "N" gives "Aircraft: A1  •  N".
            _txtDcsAircraft.Text = string.IsNullOrWhiteSpace(_dcsAircraftId)
                ? "No aircraft selected — browse to pick one."
                : "Aircraft: " + _dcsAircraftId + (string.IsNullOrWhiteSpace(_dcsCommandName) ? "" : "  •  " + _dcsCommandName);
        }

        // ─── Private: helpers ────────────────────────────────────────────────────

        private void UpdateTypeUi()
        {
            // At most one panel becomes visible, because each test compares against a distinct
            // tag. The "Nothing" type or an unknown tag collapses them all.
            string t = SelectedTag(_cmbType) ?? "";
            _panSimConnect.Visibility = V(t == "simconnect");
            _panSimVar.Visibility = V(t == "simvar");
            _panKeyboard.Visibility = V(t == "keyboard");
            _panXpCommand.Visibility = V(t == "xplanecommand");
            _panXpDataRef.Visibility = V(t == "xplanedataref");
            _panDcs.Visibility = V(t == "dcscommand");
            _panFlag.Visibility = V(t == "flag");
            _panHcVar.Visibility = V(t == "hcvar");
        }

        /// <summary>
        /// Collapsed rather than Hidden, so panels that are not shown take up no layout space.
        /// </summary>
        private static Visibility V(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// This single gate stands between every control event and the public Changed delegate.
        /// </summary>
        private void Fire()
        {
            if (_loading) return;
            Changed?.Invoke();
        }

        /// <summary>
        /// Panels start collapsed until UpdateTypeUi reveals the one for the selected type.
        /// </summary>
        private StackPanel NewPanel() => new StackPanel { Visibility = Visibility.Collapsed };

        /// <summary>
        /// Lays out label and field pairs horizontally. The second and third pairs are added only
        /// when both their label and their field are non-null, which is how one-field and two-field
        /// rows are made.
        /// </summary>
        private StackPanel Row(string l1, UIElement f1, string l2, UIElement f2, string l3, UIElement f3)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            row.Children.Add(Mini(l1));
            row.Children.Add(f1);
            if (l2 != null && f2 != null) { row.Children.Add(Mini(l2)); row.Children.Add(f2); }
            if (l3 != null && f3 != null) { row.Children.Add(Mini(l3)); row.Children.Add(f3); }
            return row;
        }

        private TextBlock Mini(string t) => new TextBlock
        {
            Text = t,
            FontSize = 11,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brush("App.TextSecondaryBrush", ThemePalette.FgColor(136, 136, 136)),
        };

        private TextBox MakeText(string text, double width = 0)
        {
            var t = new TextBox { Text = text };
            // A width of 0 or less selects the standard 200; value boxes pass 76.
            t.Width = width > 0 ? width : 200;
            t.Margin = new Thickness(0, 0, 10, 0);
            t.Background = Brush("App.SurfaceAltBrush", ThemePalette.BgColor(26, 28, 32));
            t.Foreground = Brush("App.TextBrush", Colors.Gainsboro);
            t.BorderBrush = Brush("App.BorderBrush", ThemePalette.LineColor(58, 58, 58));
            t.CaretBrush = Brush("App.TextBrush", Colors.Gainsboro);
            t.SelectionBrush = ThemePalette.Ov(85, 192, 64, 0);
            t.BorderThickness = new Thickness(1);
            t.Padding = new Thickness(8, 5, 8, 5);
            t.FontSize = 12;
            t.VerticalAlignment = VerticalAlignment.Center;
            // Every text box reports edits through Fire, so keystrokes raise Changed unless
            // loading.
            t.TextChanged += (_, _) => Fire();
            return t;
        }

        /// <summary>
        /// Combos get no handler here; each caller attaches SelectionChanged to Fire where the
        /// choice matters.
        /// </summary>
        private ComboBox MakeCombo(double width) => new ComboBox
        {
            Width = width,
            Margin = new Thickness(0, 0, 10, 0),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };

        private static void AddTagged(ComboBox c, string content, string tag) =>
            c.Items.Add(new ComboBoxItem { Content = content, Tag = tag });

        /// <summary>
        /// Finds the item whose Tag equals the given tag, ignoring case. For example, "SimConnect"
        /// matches "simconnect". With no match the first item is selected, giving each combo its
        /// default.
        /// </summary>
        private static void SelectTag(ComboBox c, string tag)
        {
            foreach (ComboBoxItem item in c.Items)
            {
                if (string.Equals(item.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
                {
                    c.SelectedItem = item;
                    return;
                }
            }

            if (c.Items.Count > 0) c.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns null when nothing is selected or the item has no tag.
        /// </summary>
        private static string SelectedTag(ComboBox c) =>
            (c.SelectedItem as ComboBoxItem)?.Tag?.ToString();

        private Button MakeButton(string content, double width)
        {
            var b = new Button
            {
                Content = content,
                Width = width,
                Height = 28,
                Background = Brush("App.SurfaceAltBrush", ThemePalette.BgColor(26, 28, 32)),
                Foreground = Brush("App.TextBrush", Colors.Gainsboro),
                BorderBrush = Brush("App.BorderBrush", ThemePalette.LineColor(58, 58, 58)),
                BorderThickness = new Thickness(1),
                FontSize = 12,
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
            };

            // The replacement template draws only a border with a corner radius of 3 around
            // centred content. It binds Background and BorderBrush to the button, so the brushes
            // set above show through.
            var tpl = new FrameworkElementFactory(typeof(Border));
            tpl.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
            tpl.SetBinding(Border.BackgroundProperty,
                new System.Windows.Data.Binding("Background") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            tpl.SetBinding(Border.BorderBrushProperty,
                new System.Windows.Data.Binding("BorderBrush") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            tpl.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            var cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cp.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            tpl.AppendChild(cp);
            b.Template = new ControlTemplate(typeof(Button)) { VisualTree = tpl };

            return b;
        }

        /// <summary>
        /// Uses the theme brush when the key resolves to a SolidColorBrush. Otherwise it builds a
        /// frozen brush from the fallback colour, and a frozen brush cannot be changed after
        /// creation.
        /// </summary>
        private SolidColorBrush Brush(string key, Color fallback)
        {
            if (TryFindResource(key) is SolidColorBrush sb) return sb;
            var brush = new SolidColorBrush(fallback);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Null, empty or whitespace text becomes null, and other text is trimmed. For example, "
        /// abc " gives "abc".
        /// </summary>
        private static string Blank(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        /// <summary>
        /// Parses with the invariant culture and Float style, so "2.5" and "1e3" parse but "2,5"
        /// gives the fallback.
        /// </summary>
        private static double ParseD(string s, double fallback) =>
            double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : fallback;

        /// <summary>
        /// Works like ParseD but returns null on failure, so empty boxes can mean "not set".
        /// </summary>
        private static double? ParseDN(string s) =>
            double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : (double?)null;
    }
}
