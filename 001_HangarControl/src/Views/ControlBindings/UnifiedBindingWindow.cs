/*
 * Builds extra controls at runtime that let a SimConnect event take its data value from a sim
 * variable. It also manages which press types are configured for one button and copies the
 * editor's current state into the per-press-type configuration. `_pressTypeConfigs` maps each
 * `PressType` to its `PressTypeConfig`, and `_currentPressType` selects the entry the editor is
 * showing. Adding or switching a press type first calls `SaveCurrentPressTypeConfig`; removing one
 * deletes the current entry without saving it. Each of these paths then changes
 * `_currentPressType`, rebuilds the press-type buttons and calls `LoadCurrentPressTypeConfig`, so
 * unsaved edits are never overwritten by a load. Saving reads the action combo, the fields for
 * that action, step and sequence lists, conditions and conditional operations, and spreads the
 * shared press timing to every configured press type.
 */
using HangarControl.Helpers;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.SimConnect;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace HangarControl.Views.ControlBindings
{
    /// <summary>
    /// Unified Binding Window - Handles all binding types and press types for a button.
    /// </summary>
    public partial class UnifiedBindingWindow : Window
    {
        /// <summary>Inject SimVar data controls below the SimConnect Data field.</summary>
        private void InjectVarDataControls()
        {
            // Find the parent panel of TxtSimEventData
            var parent = TxtSimEventData?.Parent as Panel;
            // The injection only happens when `TxtSimEventData` sits directly inside a `Panel`.
            // Otherwise nothing is built and `_chkUseVarData`, `_panelVarData` and the three var
            // text boxes stay null, which is why later code reaches them through null-conditional
            // access.
            if (parent == null) return;

            // Find index of TxtSimEventData in the parent
            int dataIndex = -1;
            // Finds the data box's position by reference so the new controls can be inserted right
            // after it; if no child matches, the index stays -1 and the method returns without
            // building anything.
            for (int i = 0; i < parent.Children.Count; i++)
            {
                if (parent.Children[i] == TxtSimEventData) { dataIndex = i; break; }
            }
            if (dataIndex < 0) return;

            // ---- Build the UI ----

            // Toggle checkbox
            _chkUseVarData = new CheckBox
            {
                Content = "Use Sim Variable as Data Value",
                Foreground = FindResource("App.TextBrush") as Brush,
                Margin = new Thickness(0, 6, 0, 0),
                FontSize = 11
            };
            // Checking shows the variable panel and hides the raw data box, and unchecking does
            // the reverse. WPF also raises these events when `IsChecked` is set from code, so
            // loading a config that sets the box keeps both panels in step.
            _chkUseVarData.Checked += (_, _) => ToggleVarDataPanel(true);
            _chkUseVarData.Unchecked += (_, _) => ToggleVarDataPanel(false);

            // Panel with source variable, units, offset
            _panelVarData = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(0, 4, 0, 0),
                Visibility = Visibility.Collapsed
            };

            // The labels are kept only as locals; just the text boxes, checkbox and panel are
            // stored in fields for later reads.
            var lblSource = new TextBlock
            {
                Text = "Source Variable (SimConnect name):",
                Foreground = FindResource("App.TextSecondaryBrush") as Brush,
                FontSize = 10,
                Margin = new Thickness(0, 2, 0, 2)
            };
            // `TryFindResource` returns null for a missing key, so the background falls back to a
            // fixed dark brush; the other brushes use `FindResource`, which throws when the key is
            // absent, so those theme keys must exist.
            _txtVarDataSource = new TextBox
            {
                Background = TryFindResource("App.TextBoxBackgroundBrush") as Brush ?? ThemePalette.Bg(42, 42, 42),
                Foreground = FindResource("App.TextBrush") as Brush,
                BorderBrush = FindResource("App.BorderBrush") as Brush,
                FontSize = 12,
                Padding = new Thickness(4, 3, 4, 3),
                ToolTip = "e.g. PLANE HEADING DEGREES MAGNETIC"
            };

            // Units + Offset row
            var unitsOffsetPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            // Units and offset share one horizontal row beneath the source variable box.
            var lblUnits = new TextBlock
            {
                Text = "Units:", Foreground = FindResource("App.TextSecondaryBrush") as Brush,
                FontSize = 10, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0)
            };
            // Starts as "degrees", matching the heading-style example in the source tooltip;
            // `SaveCurrentPressTypeConfig` stores the trimmed text as `SimDataSourceUnits`.
            _txtVarDataUnits = new TextBox
            {
                Width = 80, Text = "degrees",
                Background = TryFindResource("App.TextBoxBackgroundBrush") as Brush ?? ThemePalette.Bg(42, 42, 42),
                Foreground = FindResource("App.TextBrush") as Brush,
                BorderBrush = FindResource("App.BorderBrush") as Brush,
                FontSize = 12, Padding = new Thickness(4, 3, 4, 3),
                ToolTip = "SimConnect units: degrees, number, feet, knots, Bool, etc."
            };
            var lblOffset = new TextBlock
            {
                Text = "Offset:", Foreground = FindResource("App.TextSecondaryBrush") as Brush,
                FontSize = 10, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 4, 0)
            };
            // Starts at "0". On save it is parsed with `double.TryParse` under the current
            // culture, and text that fails to parse stores 0; for example "+179" parses to 179.
            _txtVarDataOffset = new TextBox
            {
                Width = 60, Text = "0",
                Background = TryFindResource("App.TextBoxBackgroundBrush") as Brush ?? ThemePalette.Bg(42, 42, 42),
                Foreground = FindResource("App.TextBrush") as Brush,
                BorderBrush = FindResource("App.BorderBrush") as Brush,
                FontSize = 12, Padding = new Thickness(4, 3, 4, 3),
                ToolTip = "Value added to the variable (e.g. +179)"
            };

            // Row order is label, units box, label, offset box, left to right.
            unitsOffsetPanel.Children.Add(lblUnits);
            unitsOffsetPanel.Children.Add(_txtVarDataUnits);
            unitsOffsetPanel.Children.Add(lblOffset);
            unitsOffsetPanel.Children.Add(_txtVarDataOffset);

            // Vertical order inside the collapsed panel is the label, the source variable box,
            // then the units and offset row.
            _panelVarData.Children.Add(lblSource);
            _panelVarData.Children.Add(_txtVarDataSource);
            _panelVarData.Children.Add(unitsOffsetPanel);

            // Insert after TxtSimEventData
            parent.Children.Insert(dataIndex + 1, _chkUseVarData);
            parent.Children.Insert(dataIndex + 2, _panelVarData);
        }

        /// <summary>Toggle visibility between raw data and var name panels.</summary>
        private void ToggleVarDataPanel(bool show)
        {
            // Both targets are null-checked because injection may have returned early or the named
            // data box may be absent.
            if (_panelVarData != null)
                _panelVarData.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (TxtSimEventData != null)
                TxtSimEventData.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        }

        #region Press Type Management

        /// <summary>
        /// Update the press type buttons display
        /// </summary>
        private void UpdatePressTypeButtons()
        {
            // Buttons are rebuilt from scratch on every call, so the active marker always reflects
            // the current `_currentPressType`.
            PressTypeButtons.Children.Clear();

            // Sorting by the enum's integer value gives a stable button order no matter in which
            // order press types were added to the dictionary.
            foreach (var kvp in _pressTypeConfigs.OrderBy(x => (int)x.Key))
            {
                var pressType = kvp.Key;
                var config = kvp.Value;

                // `Tag` carries the `PressType` that `BtnSwitchPressType_Click` reads back to know
                // which config to show.
                var btn = new Button
                {
                    Content = GetPressTypeDisplayName(pressType),
                    Style = FindResource("PressTypeButton") as Style,
                    Tag = pressType
                };

                btn.Click += BtnSwitchPressType_Click;

                // Mark active button
                if (pressType == _currentPressType)
                {
                    // For the active button the `PressType` in `Tag` is replaced by the string
                    // "Active". Clicking that button therefore fails the type check in the switch
                    // handler and does nothing.
                    btn.SetValue(FrameworkElement.TagProperty, "Active");
                }

                PressTypeButtons.Children.Add(btn);
            }
        }

        /// <summary>
        /// Get display name for press type
        /// </summary>
        private string GetPressTypeDisplayName(PressType pressType)
        {
            // Any value outside the five listed press types is shown as "Unknown".
            return pressType switch
            {
                PressType.SinglePress => "Single Press",
                PressType.DoubleTap => "Double Tap",
                PressType.LongPress => "Long Press",
                PressType.Release => "Release",
                PressType.Hold => "Hold",
                _ => "Unknown"
            };
        }

        /// <summary>
        /// Handle Add Press Type button click
        /// </summary>
        private void BtnAddPressType_Click(object sender, RoutedEventArgs e)
        {
            // Get available press types (not already configured)
            var availablePressTypes = Enum.GetValues(typeof(PressType))
                .Cast<PressType>()
                .Where(pt => !_pressTypeConfigs.ContainsKey(pt))
                .ToList();

            // The candidate list holds every defined `PressType` not already a key. When every
            // value is taken, the user is told so and no dialog opens.
            if (!availablePressTypes.Any())
            {
                CustomMessageBox.Show(
                    this,
                    "All press types are already configured for this button.",
                    "No Available Press Types",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Show selection dialog
            var dialog = new PressTypeSelectionDialog(availablePressTypes);
            // Setting `Owner` keeps the modal selection dialog tied to this window.
            dialog.Owner = this;

            // `ShowDialog` returns a nullable bool, and only an explicit true with a selected
            // value goes on to add the press type; cancel or closing does nothing.
            if (dialog.ShowDialog() == true)
            {
                if (dialog.SelectedPressType.HasValue)
                {
                    // The current editor contents are saved before `_currentPressType` changes,
                    // because `LoadCurrentPressTypeConfig` will refill the controls from the new
                    // config.
                    PressType selectedPressType = dialog.SelectedPressType.Value;

                    // Save current config before switching
                    SaveCurrentPressTypeConfig();

                    // Create new config for the selected press type
                    var settingsStore = new HangarControl.Services.SettingsStore();
                    // The saved `DefaultActionType` is an int. It first goes through
                    // `DefaultActionTypeFor`, which swaps `ProgressiveAxis` for `SimConnect` on
                    // non-Hold press types, and then through `ForProfileSimulator`.
                    var settings = settingsStore.LoadUiSettings();
                    var newConfig = new PressTypeConfig
                    {
                        PressType = selectedPressType,
                        ActionType = ForProfileSimulator(
                            DefaultActionTypeFor(selectedPressType, settings.DefaultActionType))
                    };

                    // The new press type inherits the button's shared timing from the current
                    // config; if the current press type has no entry, the `PressTypeConfig`
                    // defaults stay.
                    if (_pressTypeConfigs.TryGetValue(_currentPressType, out var fromConfig))
                        CopyBindingTiming(fromConfig, newConfig);

                    // The indexer adds the new entry, since the selected type was checked to be
                    // absent.
                    _pressTypeConfigs[selectedPressType] = newConfig;

                    // Switch to the new config
                    _currentPressType = selectedPressType;
                    // Buttons are rebuilt with the new active marker before the editor is loaded
                    // with the new, mostly empty config.
                    UpdatePressTypeButtons();
                    LoadCurrentPressTypeConfig();

                    CustomMessageBox.Show(
                        this,
                        $"{GetPressTypeDisplayName(selectedPressType)} action added!\n\n" +
                        "You can now configure what happens when the button is pressed this way.",
                        "Press Type Added",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
        }

        /// <summary>
        /// Switch between press type configurations
        /// </summary>
        private void BtnSwitchPressType_Click(object sender, RoutedEventArgs e)
        {
            // Only buttons whose `Tag` is still a `PressType` act here, so the button already
            // marked "Active" is ignored.
            if (sender is Button btn && btn.Tag is PressType pressType)
            {
                // Save current config before switching
                SaveCurrentPressTypeConfig();

                // Switch to the selected press type
                _currentPressType = pressType;
                UpdatePressTypeButtons();
                LoadCurrentPressTypeConfig();
                // The summary is refreshed after the load so it reflects the config just saved for
                // the previous press type.
                UpdateBindingsSummary();
            }
        }

        /// <summary>
        /// Remove the currently selected press type from the button binding.
        /// </summary>
        private void BtnRemoveCurrentPressType_Click(object sender, RoutedEventArgs e)
        {
            // A button keeps at least one press type. With a count of 1 or less, the user is told
            // and nothing is removed.
            if (_pressTypeConfigs.Count <= 1)
            {
                CustomMessageBox.Show(
                    this,
                    "Cannot remove the last press type.\n\nEvery button must have at least one configured action.",
                    "Cannot Remove",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var pressTypeName = GetPressTypeDisplayName(_currentPressType);
            var result = CustomMessageBox.Show(
                this,
                $"Remove {pressTypeName} action?\n\nThis will delete all configuration for this press type.",
                "Confirm Remove",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Anything but Yes, including closing the box, leaves the configuration untouched.
            if (result != MessageBoxResult.Yes)
                return;

            // The current press type is removed without being saved first. Afterwards
            // `Keys.First()` picks the first key the collection enumerates, and at least one key
            // remains because the count was at least two.
            _pressTypeConfigs.Remove(_currentPressType);

            // Switch to the first remaining press type
            _currentPressType = _pressTypeConfigs.Keys.First();

            // The editor is reloaded from the newly selected press type, so the controls no longer
            // show the deleted configuration.
            UpdatePressTypeButtons();
            LoadCurrentPressTypeConfig();
            UpdateBindingsSummary();

            CustomMessageBox.Show(
                this,
                $"{pressTypeName} action removed.",
                "Action Removed",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Multi-press timing belongs to the button, not to one press type.
        /// </summary>
        private static void CopyBindingTiming(PressTypeConfig from, PressTypeConfig to)
        {
            // The sync loop in `SaveCurrentPressTypeConfig` also passes the source config to
            // itself; this guard makes that call a no-op.
            if (ReferenceEquals(from, to))
                return;

            // Only the short-press, long-press and double-tap windows are shared; `HoldRepeatMs`
            // is not copied and stays separate in each config.
            to.ShortPressMaxMs = from.ShortPressMaxMs;
            to.LongPressMinMs = from.LongPressMinMs;
            to.DoubleTapWindowMs = from.DoubleTapWindowMs;
        }

        /// <summary>
        /// Progressive axis is hold-only; avoid defaulting fresh press types to it.
        /// </summary>
        private static ActionType DefaultActionTypeFor(PressType pressType, int savedDefault)
        {
            // The int is cast to `ActionType` unchecked. For example, a saved `ProgressiveAxis`
            // default becomes `SimConnect` for `DoubleTap` but stays `ProgressiveAxis` for `Hold`.
            var action = (ActionType)savedDefault;
            if (action == ActionType.ProgressiveAxis && pressType != PressType.Hold)
                return ActionType.SimConnect;
            return action;
        }
        #endregion
        #region Save Press Type Config

        private void SaveCurrentPressTypeConfig()
        {
            // Creates an entry on demand so the dictionary read below cannot fail for a press type
            // that has no config yet.
            if (!_pressTypeConfigs.ContainsKey(_currentPressType))
                _pressTypeConfigs[_currentPressType] = new PressTypeConfig { PressType = _currentPressType };

            var config = _pressTypeConfigs[_currentPressType];

            // Combo indexes map to action types through this fixed table, so the combo's item
            // order must match it. Index 9, -1 (no selection) and anything above 19 fall to the
            // default arm and keep the stored type.
            config.ActionType = CmbActionType.SelectedIndex switch
            {
                0 => ActionType.Keyboard,
                1 => ActionType.SimConnect,
                2 => ActionType.SimVar,
                3 => ActionType.XPlaneCommand,
                4 => ActionType.XPlaneDataRef,
                5 => ActionType.DcsCommand,
                6 => ActionType.SetFlag,
                7 => ActionType.ClearFlag,
                8 => ActionType.ToggleFlag,
                10 => ActionType.HcVariable,
                11 => ActionType.ReverseThrust,
                12 => ActionType.VJoyButton,
                13 => ActionType.VJoyAxis,
                14 => ActionType.ProgressiveAxis,
                15 => ActionType.RunExecutable,
                16 => ActionType.SendNetwork,
                17 => ActionType.TouchPanelPage,
                18 => ActionType.TacPadControls,
                19 => ActionType.Mouse,
                _ => config.ActionType
            };
            // The action mode is a direct cast of the combo index, so the combo's item order must
            // follow the `ActionMode` enum order.
            config.ActionMode = (ActionMode)CmbActionMode.SelectedIndex;
            config.Description = TxtDescription.Text;

            switch (config.ActionType)
            {
                case ActionType.Keyboard:
                    // The placeholder text "Not Bound" is stored as a null chord rather than as a
                    // key name.
                    config.KeyboardChord = TxtKeyboardDisplay.Text != "Not Bound" ? TxtKeyboardDisplay.Text : null;
                    // Hold is only stored when the current press type's integer value is 0; for
                    // any other press type it is saved as false whatever the checkbox shows.
                    config.KeyboardHold = (int)_currentPressType == 0
                        && (ChkKeyboardHold.IsChecked ?? false);
                    break;

                case ActionType.SimConnect:
                    // The event name is cleaned by `SimEventText.StripEditorArtifacts`. An empty
                    // result turns the action into `None` and clears every SimConnect field,
                    // including the variable source, units and offset.
                    var normalizedEventName = SimEventText.StripEditorArtifacts(TxtSimEventName.Text);
                    if (normalizedEventName.Length == 0)
                    {
                        // Avoid persisting invalid half-configured SimConnect actions.
                        config.ActionType = ActionType.None;
                        config.SimConnectEvent = null;
                        config.SimConnectData = null;
                        config.SimDataSourceVar = null;
                        config.SimDataSourceUnits = null;
                        config.SimDataOffset = 0;
                    }
                    else
                    {
                        config.SimConnectEvent = normalizedEventName;
                        // The raw data text is saved even when a source variable is also set.
                        config.SimConnectData = TxtSimEventData.Text;
                        // If the checkbox was never injected, `_chkUseVarData` is null and counts
                        // as unchecked, so the variable source, units and offset are cleared.
                        if (_chkUseVarData?.IsChecked == true)
                        {
                            config.SimDataSourceVar = _txtVarDataSource?.Text?.Trim();
                            config.SimDataSourceUnits = _txtVarDataUnits?.Text?.Trim();
                            // A failed parse leaves `offset` at 0, so bad text stores no offset
                            // rather than keeping the previous one.
                            double.TryParse(_txtVarDataOffset?.Text, out var offset);
                            config.SimDataOffset = offset;
                        }
                        else
                        {
                            config.SimDataSourceVar = null;
                            config.SimDataSourceUnits = null;
                            config.SimDataOffset = 0;
                        }
                    }
                    break;

                // X-Plane commands reuse the `SimConnectEvent` field for the command name and
                // clear the data field.
                case ActionType.XPlaneCommand:
                    config.SimConnectEvent = TxtXPlaneCommand.Text;
                    config.SimConnectData = null;
                    break;

                // The dataref path goes into `SimConnectEvent` and the value to write goes into
                // `SimConnectData`.
                case ActionType.XPlaneDataRef:
                    config.SimConnectEvent = TxtXPlaneDataRef.Text;
                    config.SimConnectData = TxtXPlaneDataRefValue.Text;
                    break;

                // The DCS command name and value reuse the SimConnect fields, and the pulse and
                // sim-timed hold flags come from their checkboxes.
                case ActionType.DcsCommand:
                    config.SimConnectEvent = TxtDcsCommand.Text;
                    config.SimConnectData = TxtDcsValue.Text;
                    config.DcsPulse = ChkDcsPulse.IsChecked ?? false;
                    config.DcsSimTimedHold = ChkDcsSimTimedHold.IsChecked ?? false;
                    // Save DCS-specific fields from UI
                    config.DcsRelative = ChkDcsRelative.IsChecked == true;
                    config.DcsRelativeWrap = ChkDcsRelativeWrap.IsChecked == true;
                    // Limits are parsed with the invariant culture and `NumberStyles.Float`.
                    // Failure falls back to 0.0 for the minimum and 1.0 for the maximum; for
                    // example "0,5" fails because the comma is not accepted, so the minimum
                    // becomes 0.0.
                    config.DcsRelativeMin = double.TryParse(TxtDcsRelativeMin.Text, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var drMin) ? drMin : 0.0;
                    config.DcsRelativeMax = double.TryParse(TxtDcsRelativeMax.Text, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var drMax) ? drMax : 1.0;
                    break;

                case ActionType.SimVar:
                    // The name is normalized by `DeviceConfigView.NormalizeSimVarName`, using the
                    // selected variable type, before it is stored.
                    config.SimVarType = CmbVarType.SelectedIndex;
                    config.SimVarName = DeviceConfigView.NormalizeSimVarName(
                        TxtVarName.Text, CmbVarType.SelectedIndex);
                    config.SimVarAction = CmbVarAction.SelectedIndex;
                    config.SimVarValue = TxtVarValue.Text;
                    break;

                // Whichever flag type the action combo produced, the stored type comes from
                // `CmbFlagOperation`: index 1 gives `ClearFlag`, 2 gives `ToggleFlag`, and
                // anything else, including a missing combo, gives `SetFlag`.
                case ActionType.SetFlag:
                case ActionType.ClearFlag:
                case ActionType.ToggleFlag:
                    // A flag's operation is chosen in the combo box, not implied by its content.
                    config.ActionType = CmbFlagOperation?.SelectedIndex switch
                    {
                        1 => ActionType.ClearFlag,
                        2 => ActionType.ToggleFlag,
                        _ => ActionType.SetFlag
                    };
                    config.FlagName = TxtFlagName.Text;
                    break;

                case ActionType.HcVariable:
                    // The name and value are trimmed, and a blank min or max is stored as null
                    // rather than an empty string.
                    config.HcVarName = TxtHcVarName.Text.Trim();
                    config.HcVarAction = CmbHcVarAction.SelectedIndex;
                    config.HcVarValue = TxtHcVarValue.Text.Trim();
                    config.HcVarMin = string.IsNullOrWhiteSpace(TxtHcVarMin.Text)
                        ? null : TxtHcVarMin.Text.Trim();
                    config.HcVarMax = string.IsNullOrWhiteSpace(TxtHcVarMax.Text)
                        ? null : TxtHcVarMax.Text.Trim();
                    break;

                case ActionType.VJoyButton:
                case ActionType.VJoyAxis:
                    // The device ID is the combo index plus one, so index 0 stores device 1. A
                    // missing combo stores 1, and no selection (index -1) stores 0.
                    config.VJoyDeviceId = (uint)(CmbVJoyDevice?.SelectedIndex + 1 ?? 1);
                    // `CmbVJoyType` decides between axis and button regardless of which of the two
                    // the action combo mapped to.
                    if (CmbVJoyType?.SelectedIndex == 1) // Axis — may have switched from Button
                    {
                        config.ActionType = ActionType.VJoyAxis;
                        config.VJoyAxisId = GetVJoyAxisIdFromCombo();
                        // An unparsable axis value keeps the previous one, and parsed values are
                        // clamped; for example 40000 is stored as 32767.
                        if (int.TryParse(TxtVJoyAxisValue?.Text, out var axVal))
                            config.VJoyAxisValue = Math.Clamp(axVal, 0, 32767);
                    }
                    else
                    {
                        config.ActionType = ActionType.VJoyButton;
                        // Button numbers outside 1 to 128, or text that fails to parse, leave the
                        // previous button number in place.
                        if (uint.TryParse(TxtVJoyButtonNumber?.Text, out var btnNum) && btnNum >= 1 && btnNum <= 128)
                            config.VJoyButtonNumber = btnNum;
                    }
                    break;

                case ActionType.ProgressiveAxis:
                    config.ProgressiveAxisEvent = _txtProgressiveAxisEvent?.Text?.Trim();
                    // Ramp times are clamped to 50–30000 ms, and the maximum value is parsed with
                    // the invariant culture and clamped to 0.01–1.0. Unparsable entries keep their
                    // previous values; for example a ramp of 10 is stored as 50.
                    if (int.TryParse(_txtProgressiveAxisRampMs?.Text, out var rampMs))
                        config.ProgressiveAxisRampMs = Math.Clamp(rampMs, 50, 30000);
                    if (double.TryParse(_txtProgressiveAxisMaxValue?.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var maxV))
                        config.ProgressiveAxisMaxValue = Math.Clamp(maxV, 0.01, 1.0);
                    // A missing release-mode combo stores mode 0.
                    config.ProgressiveAxisReleaseMode = _cmbProgressiveAxisReleaseMode?.SelectedIndex ?? 0;
                    if (int.TryParse(_txtProgressiveAxisRampDownMs?.Text, out var downMs))
                        config.ProgressiveAxisRampDownMs = Math.Clamp(downMs, 50, 30000);
                    break;

                case ActionType.RunExecutable:
                    config.ExecutablePath = TxtExePath.Text?.Trim();
                    config.ExecutableArgs = TxtExeArgs.Text;
                    config.ExecutableWorkingDir = TxtExeWorkingDir.Text?.Trim();
                    // No selection (index -1) stores window style 0.
                    config.ExecutableWindowStyle = CmbExeWindowStyle.SelectedIndex < 0 ? 0 : CmbExeWindowStyle.SelectedIndex;
                    break;

                case ActionType.TouchPanelPage:
                    // The target ID is the `Tag` of the selected `ComboBoxItem` as a string, or
                    // null when nothing is selected.
                    config.TouchPanelTargetId = (CmbTouchPanelTarget?.SelectedItem as ComboBoxItem)?.Tag?.ToString();
                    // Page mode 1 stores -2 and mode 2 stores a zero-based page; every other mode
                    // stores -1. For example "3" stores 2, while "0" or unparsable text stores 0.
                    config.TouchPanelPageTarget = (CmbTouchPanelPageMode?.SelectedIndex ?? 0) switch
                    {
                        1 => -2,
                        2 => int.TryParse(TxtTouchPanelPageNumber?.Text?.Trim(), out var pageNo) && pageNo >= 1 ? pageNo - 1 : 0,
                        _ => -1
                    };
                    break;

                case ActionType.TacPadControls:
                    // The TacPad mode is kept to 0–2 even when the combo has no selection (-1
                    // becomes 0).
                    config.TacPadMode = Math.Clamp(CmbTacPadMode?.SelectedIndex ?? 0, 0, 2);
                    break;

                case ActionType.Mouse:
                    // The clamped index, 0 to 6, is cast straight to `MouseActionKind`, so the
                    // combo order must follow that enum.
                    config.MouseAction = (ButtonBindingStore.MouseActionKind)
                        Math.Clamp(CmbMouseAction?.SelectedIndex ?? 0, 0, 6);
                    break;

                case ActionType.SendNetwork:
                    // No protocol selection stores 0, and a port that fails to parse also stores 0
                    // because `TryParse` sets its out value to zero on failure.
                    config.NetworkProtocol = CmbNetworkProtocol.SelectedIndex < 0 ? 0 : CmbNetworkProtocol.SelectedIndex;
                    config.NetworkHost = TxtNetworkHost.Text?.Trim();
                    int.TryParse(TxtNetworkPort.Text?.Trim(), out var np);
                    config.NetworkPort = np;
                    config.NetworkPayload = TxtNetworkPayload.Text;
                    config.NetworkAppendNewline = ChkNetworkNewline.IsChecked ?? false;
                    break;
            }

            // Save Step action configuration
            if (config.ActionMode == ActionMode.Step)
            {
                // Step actions are rebuilt only in Step mode, and in other modes the stored list
                // is left as it was. `Cast` expects every list item to be a `StepActionVm`.
                config.StepActions = StepActionsListView.Items.Cast<KeyCaptureWindow.StepActionVm>()
                    .Select(vm => ConvertStepVmToActionSpec(vm))
                    .ToList();
            }
            // The reset flag is saved in every mode, not only in Step mode.
            config.ResetStepIndex = ChkResetStepIndex.IsChecked ?? false;

            // Basic timing
            if (int.TryParse(TxtShortPressMax.Text, out int shortMax))
                config.ShortPressMaxMs = shortMax;
            // Each timing box that fails to parse leaves its previous value in the config.
            if (int.TryParse(TxtLongPressMin.Text, out int longMin))
                config.LongPressMinMs = longMin;
            if (int.TryParse(TxtDoubleTapWindow.Text, out int doubleTap))
                config.DoubleTapWindowMs = doubleTap;
            // `HoldRepeatMs` is stored only on this config; the loop that follows spreads just the
            // three fields `CopyBindingTiming` copies.
            if (int.TryParse(TxtHoldRepeat.Text, out int holdRepeat))
                config.HoldRepeatMs = holdRepeat;

            // A button has one set of press timing. Keep every configured
            // press type in sync instead of allowing stale per-PressType values
            // to reappear when switching tabs.
            foreach (var pressConfig in _pressTypeConfigs.Values)
                CopyBindingTiming(config, pressConfig);

            // Save Sequence steps (if applicable)
            if (config.ActionMode == ActionMode.Sequence)
            {
                // When the grid's `ItemsSource` is not an `ObservableCollection<SequenceStepVm>`,
                // the cast yields null and the stored sequence is left unchanged.
                var items = GridSequence.ItemsSource as ObservableCollection<SequenceStepVm>;
                // Each row is copied into a new `SequenceStepVm`, so later grid edits do not alter
                // the saved list until the next save.
                if (items != null)
                {
                    // Create new list with copies to ensure changes trigger PropertyChanged in parent context
                    config.SequenceSteps = items.Select(s => new SequenceStepVm
                    {
                        StepNumber = s.StepNumber,
                        ActionType = s.ActionType,
                        Command = s.Command,
                        DelayMs = s.DelayMs,
                        HoldMs = s.HoldMs,
                        DcsPulse = s.DcsPulse,
                        ChainedActions = s.ChainedActions,
                        ProgressiveAxisEvent = s.ProgressiveAxisEvent,
                        ProgressiveAxisRampMs = s.ProgressiveAxisRampMs,
                        ProgressiveAxisMaxValue = s.ProgressiveAxisMaxValue,
                        ProgressiveAxisReleaseMode = s.ProgressiveAxisReleaseMode,
                        ProgressiveAxisRampDownMs = s.ProgressiveAxisRampDownMs
                    }).ToList();
                }
            }

            // Save conditions
            config.ConditionsEnabled = ChkEnableConditions.IsChecked ?? false;
            // Disabling conditions sets `Conditions` to null but leaves `ConditionLogic` and the
            // retry settings as they were.
            if (ChkEnableConditions.IsChecked ?? false)
            {
                // If the list's source is not the expected collection type, an empty list with AND
                // logic is stored instead.
                var conditionItems = ConditionsListControl.ItemsSource as ObservableCollection<ConditionRowItemBase>;
                if (conditionItems != null)
                {
                    var conditions = new List<ConditionVm>();
                    // Iterate through all items (conditions and operators) to preserve order and logic
                    string currentLogic = "AND"; // Default for first condition
                    // Operator rows set the logic for the next condition. For example, rows C1,
                    // OR, C2, AND, C3 store C1 with AND, C2 with OR and C3 with AND.
                    foreach (var item in conditionItems)
                    {
                        if (item is ConditionVm condition)
                        {
                            // Create a proper copy for storage (avoid reference issues)
                            var conditionCopy = new ConditionVm
                            {
                                Variable = condition.Variable,
                                Operator = condition.Operator,
                                Value = condition.Value,
                                Logic = currentLogic // Use the logic operator that came before this condition
                            };
                            // Copies are stored so that later edits to the on-screen rows do not
                            // change the saved conditions.
                            conditions.Add(conditionCopy);
                        }
                        else if (item is LogicOperatorRowVm logicOp)
                        {
                            // This operator applies to the NEXT condition
                            currentLogic = logicOp.OperatorType;
                        }
                    }
                    // `ConditionLogic` takes the second condition's logic, or AND when there are
                    // fewer than two; in the example above it becomes OR.
                    config.Conditions = conditions;
                    // Save the first operator's logic or default to AND
                    config.ConditionLogic = conditions.Count > 1 ? conditions[1].Logic ?? "AND" : "AND";
                }
                else
                {
                    // No conditions configured - set empty list
                    config.Conditions = new List<ConditionVm>();
                    // An empty list, not null, marks conditions as enabled with none defined.
                    config.ConditionLogic = "AND";
                }
            }
            else
            {
                // Conditions disabled - clear them
                config.Conditions = null;
            }

            // Save retry settings
            if (int.TryParse(TxtConditionRetryInterval.Text, out int retryInterval))
                config.ConditionRetryIntervalMs = retryInterval;
            // Retry interval and timeout keep their previous values when the text does not parse
            // as an int.
            if (int.TryParse(TxtConditionRetryTimeout.Text, out int retryTimeout))
                config.ConditionRetryTimeoutMs = retryTimeout;

            // Save conditional operations
            var condOpsCollection = ConditionalOperationsListControl?.ItemsSource as ObservableCollection<ConditionalOperationVm>;
            // Each operation is copied into a new `ConditionalOperationVm`. A missing list, or a
            // source of another type, stores null.
            if (condOpsCollection != null)
            {
                config.ConditionalOperations = condOpsCollection.Select(op => new ConditionalOperationVm
                {
                    ConditionType = op.ConditionType,
                    FlagName = op.FlagName,
                    VariableName = op.VariableName,
                    Operator = op.Operator,
                    Value = op.Value,
                    ButtonDeviceId = op.ButtonDeviceId,
                    ButtonIndex = op.ButtonIndex,
                    ButtonState = op.ButtonState,
                    ActionWhenTrue = op.ActionWhenTrue,
                    ActionWhenFalse = op.ActionWhenFalse
                }).ToList();
            }
            else
            {
                config.ConditionalOperations = null;
            }

            // Save MultiConditional structured data (if present)
            if (config.ActionType == ActionType.MultiConditional && config.MultiConditionalOperations != null)
            {
                // The action combo table never produces `MultiConditional`, so this branch runs
                // only when the config already held that type. It then replaces the operations
                // just copied with `MultiConditionalOperations`.
                config.ConditionalOperations = config.MultiConditionalOperations;
            }
        }
        #endregion
    }
}
