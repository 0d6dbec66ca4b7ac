/*
 * Backs the touch panel widget editor's browse buttons, vJoy action panel, action-panel switching
 * and icon selection. Each picker opens a modal dialog owned by the editor's window and writes its
 * result into an editor text box only when the dialog is accepted with a non-empty result, so
 * cancelling leaves the field as it was. BrowseVariableByType routes a source-type tag to the
 * matching picker. The icon code lists categories first, then icons for the chosen category, then
 * renders a PNG preview. The category tags and the icon filter must map blank user display
 * categories to "User Icons" in the same way for the two lists to agree.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.SimConnect;
using HangarControl.Services.StreamDeck;
using HangarControl.Services.VJoy;
using HangarControl.Views.ControlBindings;
using HangarControl.Views.ControlBindings.DCS;
using HangarControl.Views.StreamDeck;
using HangarControl.Views.XPlane;

namespace HangarControl.Services.TouchPanel
{
    public partial class TouchPanelWidgetEditor : UserControl
    {
        #region Pickers

        /// <summary>
        /// Fills the SimEvent field from the SimConnect event picker, seeding the picker with the
        /// field's current text.
        /// </summary>
        private void BrowseSimConnect()
        {
            var dlg = new SimConnectPickerDialog(_txtSimEvent.Text, null) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true || string.IsNullOrEmpty(dlg.SelectedEventName))
                return;

            // When the picker resolves an LVAR/A:/B: selection, route through the action
            // dialog so the user can choose the action; other events pass through unchanged.
            var picked = dlg.SelectedEventName;
            // The prefix test ignores case, so "l:Foo" also goes through the action dialog, while
            // a plain event name such as one with no colon prefix is written straight into the
            // field.
            if (picked.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ||
                picked.StartsWith("A:", StringComparison.OrdinalIgnoreCase) ||
                picked.StartsWith("B:", StringComparison.OrdinalIgnoreCase))
            {
                // Only text already starting with "LVAR:" is handed over as the existing encoding;
                // any other field content is passed as null.
                string? existingEncoded = _txtSimEvent.Text.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase)
                    ? _txtSimEvent.Text : null;
                var actionDlg = new LVarActionDialog(picked, existingEncoded) { Owner = Window.GetWindow(this) };
                if (actionDlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(actionDlg.Encoded))
                    _txtSimEvent.Text = actionDlg.Encoded!;
                // Returning here even when the action dialog is cancelled keeps the bare L:/A:/B:
                // name out of the SimEvent field.
                return;
            }

            _txtSimEvent.Text = picked;
        }

        /// <summary>
        /// Browse for an LVAR name, then prompt for the action and its value,
        /// producing an encoded LVAR token in the SimEvent field.
        /// </summary>
        private void BrowseLVarForAction()
        {
            // Seed the SimVarPickerDialog text box with the bare variable name only
            // (strip LVAR: prefix + action/arg if already encoded, so the picker
            // doesn't show the encoded blob in its search field).
            string seed = _txtSimEvent.Text;
            // When the field already holds a decodable LVAR token, only its variable name seeds
            // the search, not the whole encoded string.
            if (LVarActionCodec.TryDecode(seed, out var existing))
                seed = existing!.Name;

            var pick = new SimVarPickerDialog(seed, "lvar") { Owner = Window.GetWindow(this) };
            if (pick.ShowDialog() != true || string.IsNullOrEmpty(pick.SelectedVariable))
                return;

            string chosenName = pick.SelectedVariable!;
            // The picker may return a name without the prefix: "MY_VAR" becomes "L:MY_VAR", while
            // "l:my_var" is kept as is because the check ignores case.
            if (!chosenName.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
                chosenName = "L:" + chosenName;

            string? existingEncoded = _txtSimEvent.Text.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase)
                ? _txtSimEvent.Text : null;

            // The dialog's encoded result replaces the field only when accepted and non-blank;
            // otherwise the previous SimEvent text stays.
            var actionDlg = new LVarActionDialog(chosenName, existingEncoded) { Owner = Window.GetWindow(this) };
            if (actionDlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(actionDlg.Encoded))
                _txtSimEvent.Text = actionDlg.Encoded!;
        }

        private void BrowseKeyboard()
        {
            var dlg = new KeyCaptureWindow { Owner = Window.GetWindow(this) };
            // The captured chord string is written unchanged into the keyboard field.
            if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.ResultChord))
                _txtKeyboard.Text = dlg.ResultChord;
        }

        private void BrowseXPlaneCommand()
        {
            var dlg = new XPlaneCommandPickerDialog { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.SelectedCommand))
                _txtXPlaneCmd.Text = dlg.SelectedCommand;
        }

        private void BrowseXPlaneDataRef()
        {
            // The same picker dialog is built with the "DREF" argument for data refs, and its
            // result still comes back through SelectedCommand.
            var dlg = new XPlaneCommandPickerDialog("DREF") { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.SelectedCommand))
                _txtXPlaneDataRef.Text = dlg.SelectedCommand;
        }

        private void BrowseDcsCommand()
        {
            double? currentValue = null;
            // Parsed with the current culture; text that doesn't parse leaves currentValue null,
            // so the picker opens without a value.
            if (double.TryParse(_txtDcsValue.Text, out var v)) currentValue = v;

            var dlg = new DcsCommandPickerDialog(_txtDcsCmd.Text, currentValue, _chkDcsPulse.IsChecked == true)
            { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.SelectedCommandId))
            {
                _txtDcsCmd.Text = dlg.SelectedCommandId;
                // The value box is overwritten only when the dialog returns a value, while the
                // pulse checkbox always takes the dialog's setting.
                if (dlg.SelectedValue.HasValue) _txtDcsValue.Text = dlg.SelectedValue.Value.ToString();
                _chkDcsPulse.IsChecked = dlg.SelectedPulse;
                // Among these pickers, only this one calls ApplyToLiveWidget directly after
                // writing its fields.
                ApplyToLiveWidget();
            }
        }

        private void BrowseFlag()
        {
            var dlg = new FlagSelectionDialog(_txtFlagName.Text) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.SelectedFlagName))
                _txtFlagName.Text = dlg.SelectedFlagName;
        }

        private void BrowseHcVar()
        {
            // The HC variable names are read once when the dialog opens, so names added while it
            // is open are not offered.
            var dlg = new HcVariablePickerDialog(
                HcVariableRuntime.Instance.GetAllNames(),
                _txtHcVarName.Text) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.SelectedName))
                _txtHcVarName.Text = dlg.SelectedName;
        }

        private void BrowseWatchVariable()
        {
            // With no selected item or no tag, type is null and the dispatcher opens no dialog.
            string? type = (_cmbWatchType.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            BrowseVariableByType(type, _txtWatchVar, _txtWatchUnits);
        }

        private static double ParseDecimal(string? text, double fallback)
        {
            if (string.IsNullOrWhiteSpace(text)) return fallback;
            // Commas become dots before an invariant-culture parse, so "1,5" gives 1.5. "1,000.5"
            // becomes "1.000.5", which fails and returns the fallback, as do blank text and
            // non-numbers.
            return double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : fallback;
        }

        /// <summary>
        /// Picker dispatcher shared by all source/variable browse buttons in
        /// the touch panel editor. Routes the "type" string the caller knows
        /// (the source combo tag) into the right picker dialog and writes
        /// the chosen name back into the supplied target text box.
        /// </summary>
        private void BrowseVariableByType(string? type, TextBox target, TextBox? units = null)
        {
            // A null or unrecognised type matches no case, so nothing opens and target stays
            // unchanged.
            switch (type)
            {
                case "lvar":
                case "simvar":
                    {
                        // The type string ("lvar" or "simvar") is passed through to the picker
                        // together with the current target text.
                        var dlg = new SimVarPickerDialog(target.Text, type) { Owner = Window.GetWindow(this) };
                        if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.SelectedVariable))
                        {
                            target.Text = dlg.SelectedVariable!;
                            // Units are updated only when a units box was supplied and the picker
                            // returned non-blank units, which are trimmed first.
                            if (units != null && !string.IsNullOrWhiteSpace(dlg.SelectedUnits))
                                units.Text = dlg.SelectedUnits.Trim();
                        }
                        break;
                    }
                case "bvar":
                case "bevent":
                    {
                        var dlg = new SimConnectPickerDialog(target.Text, null) { Owner = Window.GetWindow(this) };
                        if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.SelectedEventName))
                        {
                            // The event name is trimmed and given a "B:" prefix if it lacks one,
                            // so "PANEL_KNOB" becomes "B:PANEL_KNOB". Existing "b:" text is left
                            // unchanged.
                            string picked = dlg.SelectedEventName!.Trim();
                            if (!picked.StartsWith("B:", StringComparison.OrdinalIgnoreCase))
                                picked = "B:" + picked;
                            target.Text = picked;
                        }
                        break;
                    }
                case "flag":
                    {
                        var dlg = new FlagSelectionDialog(target.Text) { Owner = Window.GetWindow(this) };
                        if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.SelectedFlagName))
                            target.Text = dlg.SelectedFlagName!;
                        break;
                    }
                case "hcvar":
                    {
                        var dlg = new HcVariablePickerDialog(
                            HcVariableRuntime.Instance.GetAllNames(),
                            target.Text) { Owner = Window.GetWindow(this) };
                        if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.SelectedName))
                            target.Text = dlg.SelectedName!;
                        break;
                    }
                case "dcsarg":
                    {
                        var dlg = new DcsIndicatorPickerDialog(target.Text) { Owner = Window.GetWindow(this) };
                        // The picker's selected key is written as the target value.
                        if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.SelectedKey))
                            target.Text = dlg.SelectedKey!;
                        break;
                    }
                case "dcsloget":
                    {
                        // As with the indicator picker, the selected key string is stored in the
                        // target box.
                        var dlg = new DcsExportPickerDialog(target.Text) { Owner = Window.GetWindow(this) };
                        if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.SelectedKey))
                            target.Text = dlg.SelectedKey!;
                        break;
                    }
            }
        }

        #endregion

        /// <summary>
        /// Builds the vJoy action panel from the editor's existing controls. The combos' item lists
        /// are cleared before they are refilled, so calling this again does not duplicate entries.
        /// </summary>
        private StackPanel BuildVJoyPanel()
        {
            var panel = new StackPanel();

            _cmbVJoyType.Items.Clear();
            _cmbVJoyType.Items.Add(new ComboBoxItem { Content = "Button", Tag = "Button" });
            _cmbVJoyType.Items.Add(new ComboBoxItem { Content = "Axis", Tag = "Axis" });
            _cmbVJoyType.SelectedIndex = 0;
            StyleCombo(_cmbVJoyType);
            // SelectedIndex is set before this handler is attached, so it does not run for the
            // initial selection. After that, the "Axis" tag shows the axis sub-panel and any other
            // tag shows the button sub-panel.
            _cmbVJoyType.SelectionChanged += (_, _) =>
            {
                bool isAxis = (_cmbVJoyType.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "Axis";
                _vjoyButtonSubPanel.Visibility = isAxis ? Visibility.Collapsed : Visibility.Visible;
                _vjoyAxisSubPanel.Visibility = isAxis ? Visibility.Visible : Visibility.Collapsed;
            };
            panel.Children.Add(MakeRow("Type", _cmbVJoyType));

            _cmbVJoyDevice.Items.Clear();
            // Sixteen entries: index 0 is "Device 1" with tag "1", through "Device 16" with tag
            // "16".
            for (int i = 1; i <= 16; i++)
                _cmbVJoyDevice.Items.Add(new ComboBoxItem { Content = $"Device {i}", Tag = i.ToString() });
            _cmbVJoyDevice.SelectedIndex = 0;
            StyleCombo(_cmbVJoyDevice);
            panel.Children.Add(MakeRow("Device", _cmbVJoyDevice));

            var vjoy = VJoyService.Instance;
            // The driver state is refreshed before it is checked, so the warning reflects the
            // current install. The warning is informational only, and every field below is still
            // added.
            vjoy.RefreshDriverState();
            if (!vjoy.IsDriverAvailable)
            {
                var warn = new TextBlock
                {
                    Text = "vJoy driver not installed. Install vJoy to use this action type.",
                    Foreground = new SolidColorBrush(Color.FromRgb(255, 140, 0)),
                    FontStyle = FontStyles.Italic,
                    FontSize = 11,
                    Margin = new Thickness(0, 4, 0, 8),
                    TextWrapping = TextWrapping.Wrap
                };
                panel.Children.Add(warn);
            }

            StyleTextBox(_txtVJoyButtonNumber);
            // The 1-128 range appears only in the label; the text box itself is not limited here.
            _vjoyButtonSubPanel.Children.Add(MakeRow("Button # (1-128)", _txtVJoyButtonNumber));
            panel.Children.Add(_vjoyButtonSubPanel);

            _cmbVJoyAxis.Items.Clear();
            // Tags are hex strings stored exactly as written and run in order: X has "0x30", and
            // each following entry adds one, up to Dial with "0x37".
            _cmbVJoyAxis.Items.Add(new ComboBoxItem { Content = "X", Tag = "0x30" });
            _cmbVJoyAxis.Items.Add(new ComboBoxItem { Content = "Y", Tag = "0x31" });
            _cmbVJoyAxis.Items.Add(new ComboBoxItem { Content = "Z", Tag = "0x32" });
            _cmbVJoyAxis.Items.Add(new ComboBoxItem { Content = "RX (X Rotation)", Tag = "0x33" });
            _cmbVJoyAxis.Items.Add(new ComboBoxItem { Content = "RY (Y Rotation)", Tag = "0x34" });
            _cmbVJoyAxis.Items.Add(new ComboBoxItem { Content = "RZ (Z Rotation)", Tag = "0x35" });
            _cmbVJoyAxis.Items.Add(new ComboBoxItem { Content = "Slider", Tag = "0x36" });
            _cmbVJoyAxis.Items.Add(new ComboBoxItem { Content = "Dial", Tag = "0x37" });
            _cmbVJoyAxis.SelectedIndex = 0;
            StyleCombo(_cmbVJoyAxis);
            _vjoyAxisSubPanel.Children.Add(MakeRow("Axis", _cmbVJoyAxis));

            StyleTextBox(_txtVJoyAxisValue);
            // As with the button number, the 0-32767 range is shown in the label but not checked
            // here.
            _vjoyAxisSubPanel.Children.Add(MakeRow("Value (0-32767)", _txtVJoyAxisValue));
            panel.Children.Add(_vjoyAxisSubPanel);

            return panel;
        }

        /// <summary>Show the panel that matches the currently selected ActionType.</summary>
        private void ShowActiveActionPanel()
        {
            // A missing selection or tag counts as "None". Distinct collapses each panel once even
            // if several action types map to the same panel instance. If the type has no entry,
            // every panel stays collapsed.
            string actionType = (_cmbActionType.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "None";
            foreach (var p in _actionPanels.Values.Distinct())
                p.Visibility = Visibility.Collapsed;
            if (_actionPanels.TryGetValue(actionType, out var active))
                active.Visibility = Visibility.Visible;
        }

        /// <summary>Populate the Category combobox with all known categories.</summary>
        private void PopulateIconCategoryList()
        {
            // Always starts with a "(None)" entry whose empty tag makes PopulateIconsForCategory
            // show only "(None)" and clear the preview.
            _cmbIconCategory.Items.Clear();

            // First item: None option
            _cmbIconCategory.Items.Add(new ComboBoxItem { Content = "(None)", Tag = "" });

            try
            {
                // User icons: one "★ User Icons — X" subcategory per distinct
                // DisplayCategory, pinned to the top so the user's own artwork
                // doesn't get lost among built-ins.
                IconLibrary.Instance.ReloadUserIcons();
                // User icons are reloaded from the library and their cached picker thumbnails
                // cleared before the icon list is read below.
                IconPickerItems.ClearUserThumbnails();
                var allIcons = IconLibrary.Instance.GetAllIcons();
                // Blank user display categories map to "User Icons". Suppose user icons have
                // display categories "", "cockpit" and "Cockpit": this gives two entries, labelled
                // "★ User Icons" and "★ User Icons — cockpit" (the first spelling met is kept),
                // with tags "User Icons" and "cockpit".
                var userCats = allIcons
                    .Where(i => i.Category == IconCategory.UserIcons)
                    .Select(i => string.IsNullOrWhiteSpace(i.DisplayCategory) ? "User Icons" : i.DisplayCategory)
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                foreach (var cat in userCats)
                {
                    var label = string.Equals(cat, "User Icons", StringComparison.OrdinalIgnoreCase)
                        ? "★ User Icons"
                        : $"★ User Icons — {cat}";
                    _cmbIconCategory.Items.Add(new ComboBoxItem { Content = label, Tag = cat });
                }

                // Built-in categories not already listed among the user categories.
                foreach (var displayCat in allIcons
                    .Where(i => i.Category != IconCategory.UserIcons)
                    .Select(i => i.DisplayCategory)
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Where(s => !userCats.Contains(s, StringComparer.OrdinalIgnoreCase))
                    .OrderBy(s => s, StringComparer.OrdinalIgnoreCase))
                {
                    // Built-in names that match a user category, ignoring case, are skipped. A
                    // shared name is then listed once under the user label, and because the icon
                    // filter compares only display categories, its tag selects both built-in and
                    // user icons.
                    _cmbIconCategory.Items.Add(new ComboBoxItem { Content = displayCat, Tag = displayCat });
                }
            }
            catch
            {
                // Fall back to legacy enum if library scan fails
                foreach (IconCategory cat in Enum.GetValues(typeof(IconCategory)))
                {
                    // Items added before the failure are not removed, so the enum names are
                    // appended after any entries already listed. Their tags are then matched
                    // against display categories when icons are listed.
                    _cmbIconCategory.Items.Add(new ComboBoxItem { Content = cat.ToString(), Tag = cat.ToString() });
                }
            }
        }

        /// <summary>Populate the Icon combobox with icons from the selected category.</summary>
        private void PopulateIconsForCategory()
        {
            _cmbIcon.Items.Clear();
            string? selectedCategory = (_cmbIconCategory.SelectedItem as ComboBoxItem)?.Tag?.ToString();

            // An empty tag means the "(None)" category or no selection, which shows only "(None)",
            // selects it and clears the preview.
            if (string.IsNullOrEmpty(selectedCategory))
            {
                _cmbIcon.Items.Add(new ComboBoxItem { Content = "(None)", Tag = "" });
                _cmbIcon.SelectedIndex = 0;
                _iconPreview.Source = null;
                return;
            }

            _cmbIcon.Items.Add(new ComboBoxItem { Content = "(None)", Tag = "" });

            try
            {
                // Uses the same blank-to-"User Icons" mapping for user icons as
                // PopulateIconCategoryList, so the "User Icons" tag finds them. Matches ignore
                // case and are ordered by icon name.
                var icons = IconLibrary.Instance.GetAllIcons()
                    .Where(i => string.Equals(
                        i.Category == IconCategory.UserIcons && string.IsNullOrWhiteSpace(i.DisplayCategory) ? "User Icons" : i.DisplayCategory,
                        selectedCategory, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase);

                foreach (var icon in icons)
                {
                    _cmbIcon.Items.Add(IconPickerItems.Make(icon));
                }
            }
            catch
            {
                // If library fails, show empty list
            }

            // With _suppressIconReset set, nothing is selected here (the list was just cleared),
            // so the choice of item is left to whoever set the flag. Otherwise the "(None)" entry
            // is selected.
            if (!_suppressIconReset)
                _cmbIcon.SelectedIndex = 0;
        }

        /// <summary>Update the rendered icon preview.</summary>
        private void UpdateIconPreview()
        {
            // The icon id comes from the selected item's Tag; "(None)" has an empty tag and clears
            // the preview.
            string? iconId = (_cmbIcon.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            if (string.IsNullOrEmpty(iconId))
            {
                _iconPreview.Source = null;
                return;
            }

            try
            {
                // The preview is rendered at size 72. Blank colour boxes fall back to the fixed
                // defaults shown, while any other text is passed through unchecked, so a value
                // that makes rendering fail ends in the catch below.
                var options = new IconRenderOptions
                {
                    Size = 72,
                    BackgroundColor = string.IsNullOrWhiteSpace(_txtBgColor.Text) ? "#2D2D30" : _txtBgColor.Text,
                    IconColor = string.IsNullOrWhiteSpace(_txtIconColor.Text) ? "#FFFFFF" : _txtIconColor.Text,
                    OnText = NullIfEmpty(_txtIconOnText.Text),
                    OffText = NullIfEmpty(_txtIconOffText.Text),
                };
                byte[] png = IconLibrary.Instance.RenderIcon(iconId, options);
                using var stream = new MemoryStream(png);
                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the MemoryStream can be
                // disposed when the method ends. Freeze makes the bitmap read-only before it is
                // assigned.
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                bitmap.Freeze();
                _iconPreview.Source = bitmap;
            }
            catch
            {
                // Any render or decode failure clears the preview instead of leaving the previous
                // image showing.
                _iconPreview.Source = null;
            }
        }
    }
}
