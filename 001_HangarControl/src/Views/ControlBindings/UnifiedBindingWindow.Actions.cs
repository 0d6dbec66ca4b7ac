/*
 * Builds and switches the settings panels of the binding editor, one panel per action type.
 * UpdateActionPanelVisibility collapses every panel, then shows the one that matches the action
 * type combo index. The Progressive Axis and vJoy panels are built lazily the first time their
 * index is chosen. The remaining handlers fill or clear the input boxes, often from picker dialogs
 * that only overwrite a box when the user confirms a non-blank choice. The event prefix combo and
 * the SimConnect event name box keep each other in step, and the _updatingPrefix flag stops each
 * one's handler from triggering the other.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;
using HangarControl.Helpers;
using HangarControl.Services;
using HangarControl.Services.SimConnect;
using HangarControl.Services.TouchPanel;
using HangarControl.Views.ControlBindings.DCS;
using HangarControl.Views.XPlane;

namespace HangarControl.Views.ControlBindings;

public partial class UnifiedBindingWindow : Window, INotifyPropertyChanged
{
    // ── Progressive Axis panel ─────────────────────────────────────────
    //
    // Built lazily on first selection of the Progressive Axis action type.
    // All controls live in a single panel that is shown when
    // ActionType == 14 and hidden otherwise.

    private void BuildProgressiveAxisPanel()
    {
        // Makes the builder safe to call on every switch to action type 14: the panel and its
        // fields are created once and then reused, so values typed earlier survive when the user
        // changes the action type and comes back.
        if (_panelProgressiveAxis != null) return;

        // Starts collapsed; only UpdateActionPanelVisibility makes it visible, and only when the
        // Progressive Axis index is selected.
        _panelProgressiveAxis = new StackPanel
        {
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 10, 0, 0)
        };

        // These brushes are created once and shared by every input built below, so all the boxes
        // in the panel look the same.
        var labelBrush = ThemePalette.Fg(170, 170, 170);
        var inputBg    = ThemePalette.Bg(26, 29, 34);
        var inputBorder = new SolidColorBrush(System.Windows.Media.Color.FromRgb(43, 48, 56));
        var accentBrush = ThemePalette.Line(192, 64, 0);

        // Description / instructions
        var header = new TextBlock
        {
            Text = "Hold a button to progressively ramp an axis value from 0 to max.\n" +
                   "Great for braking, throttle, or any axis without a physical control.",
            Foreground = ThemePalette.Fg(153, 153, 153),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        };
        _panelProgressiveAxis.Children.Add(header);

        // Hold-only warning: only visible when Press Type != Hold so the
        // user knows the binding will silently no-op on Press.
        _txtProgressiveAxisHoldNote = new TextBlock
        {
            Text = "Progressive Axis only runs on the Hold press type. On this press type it does nothing; " +
                   "move it to Hold or pick another action type.",
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 140, 0)),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 0, 0, 12)
        };
        // The panel is added collapsed and never shown from here. Case 14 of
        // UpdateActionPanelVisibility sets its visibility from _currentPressType each time that
        // case runs.
        _panelProgressiveAxis.Children.Add(_txtProgressiveAxisHoldNote);

        // Target variable
        var lblEvent = new TextBlock
        {
            Text = "Target Axis Event:",
            Foreground = labelBrush,
            Margin = new Thickness(0, 0, 0, 4)
        };
        _panelProgressiveAxis.Children.Add(lblEvent);

        // Two columns: the star column lets the event text box take all the spare width, and the
        // Auto column sizes to the Browse button.
        var eventGrid = new Grid();
        eventGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        eventGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _txtProgressiveAxisEvent = new TextBox
        {
            Height = 32,
            Background = inputBg,
            Foreground = ThemePalette.Fg(255),
            BorderBrush = inputBorder,
            Padding = new Thickness(8, 6, 8, 6),
            VerticalContentAlignment = VerticalAlignment.Center,
            ToolTip = "SimConnect event name (e.g. AXIS_LEFT_BRAKE_SET) or L:Var name"
        };
        Grid.SetColumn(_txtProgressiveAxisEvent, 0);
        eventGrid.Children.Add(_txtProgressiveAxisEvent);

        var btnBrowse = new Button
        {
            Content = "Browse",
            Width = 70,
            Height = 32,
            Margin = new Thickness(6, 0, 0, 0),
            Background = System.Windows.Media.Brushes.Transparent,
            Foreground = accentBrush,
            BorderBrush = accentBrush,
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand
        };
        // The click handler picks a dialog for the active simulator and writes the chosen name
        // back into _txtProgressiveAxisEvent.
        btnBrowse.Click += BtnBrowseProgressiveAxis_Click;
        Grid.SetColumn(btnBrowse, 1);
        eventGrid.Children.Add(btnBrowse);

        _panelProgressiveAxis.Children.Add(eventGrid);

        // Ramp Up Time
        var lblRampUp = new TextBlock
        {
            Text = "Ramp Up Time (ms):",
            Foreground = labelBrush,
            Margin = new Thickness(0, 12, 0, 4)
        };
        _panelProgressiveAxis.Children.Add(lblRampUp);

        // Defaults to 2000 ms. The tooltip names a 50 to 30000 range, but the box accepts any
        // text, and this method checks no range.
        _txtProgressiveAxisRampMs = new TextBox
        {
            Height = 32,
            Width = 120,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = inputBg,
            Foreground = ThemePalette.Fg(255),
            BorderBrush = inputBorder,
            Padding = new Thickness(8, 6, 8, 6),
            Text = "2000",
            ToolTip = "Time in milliseconds to ramp from 0 to max value (50-30000)"
        };
        _panelProgressiveAxis.Children.Add(_txtProgressiveAxisRampMs);

        // Max Value
        var lblMax = new TextBlock
        {
            Text = "Max Value (0.01 - 1.0):",
            Foreground = labelBrush,
            Margin = new Thickness(0, 12, 0, 4)
        };
        _panelProgressiveAxis.Children.Add(lblMax);

        // Holds a normalized value as text, default "1.00"; 1.0 means full deflection according to
        // the tooltip. Nothing in this method parses or clamps it.
        _txtProgressiveAxisMaxValue = new TextBox
        {
            Height = 32,
            Width = 120,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = inputBg,
            Foreground = ThemePalette.Fg(255),
            BorderBrush = inputBorder,
            Padding = new Thickness(8, 6, 8, 6),
            Text = "1.00",
            ToolTip = "Maximum normalized axis value (1.0 = full deflection)"
        };
        _panelProgressiveAxis.Children.Add(_txtProgressiveAxisMaxValue);

        // On Release behavior
        var lblRelease = new TextBlock
        {
            Text = "On Release:",
            Foreground = labelBrush,
            Margin = new Thickness(0, 12, 0, 4)
        };
        _panelProgressiveAxis.Children.Add(lblRelease);

        _cmbProgressiveAxisReleaseMode = new ComboBox
        {
            Height = 32,
            Width = 200,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = inputBg,
            Foreground = ThemePalette.Fg(255),
            BorderBrush = inputBorder
        };
        // The item order is part of the contract: UpdateProgressiveAxisRampDownVisibility treats
        // SelectedIndex 2 as Ramp Down. Inserting or reordering items here would show the
        // ramp-down time for the wrong mode.
        _cmbProgressiveAxisReleaseMode.Items.Add("Snap to Zero");
        _cmbProgressiveAxisReleaseMode.Items.Add("Hold Position");
        _cmbProgressiveAxisReleaseMode.Items.Add("Ramp Down");
        // The default is set before the SelectionChanged handler is attached, so building the
        // panel raises no handler call. _panelRampDown does not exist yet at this point either.
        _cmbProgressiveAxisReleaseMode.SelectedIndex = 0;
        _cmbProgressiveAxisReleaseMode.SelectionChanged += (s, e) =>
        {
            UpdateProgressiveAxisRampDownVisibility();
        };
        _panelProgressiveAxis.Children.Add(_cmbProgressiveAxisReleaseMode);

        // Ramp Down Time (visible only when "Ramp Down" is selected)
        _panelRampDown = new StackPanel { Visibility = Visibility.Collapsed };

        var lblRampDown = new TextBlock
        {
            Text = "Ramp Down Time (ms):",
            Foreground = labelBrush,
            Margin = new Thickness(0, 12, 0, 4)
        };
        _panelRampDown.Children.Add(lblRampDown);

        // Default 1000 ms for ramping back to 0. Like the ramp-up box, it takes any text, and no
        // range check happens here.
        _txtProgressiveAxisRampDownMs = new TextBox
        {
            Height = 32,
            Width = 120,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = inputBg,
            Foreground = ThemePalette.Fg(255),
            BorderBrush = inputBorder,
            Padding = new Thickness(8, 6, 8, 6),
            Text = "1000",
            ToolTip = "Time in milliseconds to ramp from current value back to 0 (50-30000)"
        };
        _panelRampDown.Children.Add(_txtProgressiveAxisRampDownMs);
        // The ramp-down controls sit in their own sub-panel, so one Visibility switch hides or
        // shows the label and the box together without touching the rest of the panel.
        _panelProgressiveAxis.Children.Add(_panelRampDown);

        // Insert panel after the VJoy panel so it slots into the same visual area.
        if (PanelVJoy?.Parent is Panel parentStack)
        {
            // Inserted right after PanelVJoy in the same parent. If no parent is found, the code
            // falls back to PanelReverseThrust and then PanelDcsCommand. If none of the three has
            // a Panel parent, the panel is built but not placed anywhere in the window.
            int insertIndex = parentStack.Children.IndexOf(PanelVJoy) + 1;
            parentStack.Children.Insert(insertIndex, _panelProgressiveAxis);
        }
        else if (PanelReverseThrust?.Parent is Panel rtParent)
        {
            int insertIndex = rtParent.Children.IndexOf(PanelReverseThrust) + 1;
            rtParent.Children.Insert(insertIndex, _panelProgressiveAxis);
        }
        else if (PanelDcsCommand?.Parent is Panel dcsParent)
        {
            int insertIndex = dcsParent.Children.IndexOf(PanelDcsCommand) + 1;
            dcsParent.Children.Insert(insertIndex, _panelProgressiveAxis);
        }
    }

    private void UpdateProgressiveAxisRampDownVisibility()
    {
        // Can run before BuildProgressiveAxisPanel has created these controls; in that case it
        // does nothing.
        if (_panelRampDown == null || _cmbProgressiveAxisReleaseMode == null) return;
        _panelRampDown.Visibility = _cmbProgressiveAxisReleaseMode.SelectedIndex == 2
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void BtnBrowseProgressiveAxis_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Dispatch picker by the active simulator so DCS users see the
            // DCS command list, X-Plane users see the X-Plane command list, and
            // MSFS users keep the SimConnect picker.
            if (ServiceGate.IsDcsEnabled)
            {
                // The current text of the event box is passed to the DCS picker. A null box passes
                // null, through the null-conditional.
                var dcsDialog = new DCS.DcsAxisPickerDialog(_txtProgressiveAxisEvent?.Text, null, false)
                {
                    Owner = this
                };

                // Only a confirmed dialog with a non-blank id replaces the text. Cancelling or
                // closing leaves whatever the user typed.
                if (dcsDialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dcsDialog.SelectedId))
                {
                    if (_txtProgressiveAxisEvent != null)
                        _txtProgressiveAxisEvent.Text = dcsDialog.SelectedId;
                }
            }
            else if (ServiceGate.IsXPlaneEnabled)
            {
                // X-Plane: pick from the command list; users can still type a
                // custom command path into the box manually.
                var xplaneDialog = new Views.XPlane.XPlaneCommandPickerDialog
                {
                    Owner = this
                };

                // Same rule as the DCS branch: a cancelled dialog or a blank command keeps the
                // existing text, so a hand-typed command path is not lost.
                if (xplaneDialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(xplaneDialog.SelectedCommand))
                {
                    if (_txtProgressiveAxisEvent != null)
                        _txtProgressiveAxisEvent.Text = xplaneDialog.SelectedCommand;
                }
            }
            else
            {
                // This is the fallback when neither DCS nor X-Plane is enabled. It uses the
                // SimConnect picker and also receives the current text.
                var dialog = new SimConnectPickerDialog(_txtProgressiveAxisEvent?.Text, null)
                {
                    Owner = this
                };

                if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.SelectedEventName))
                {
                    if (_txtProgressiveAxisEvent != null)
                        _txtProgressiveAxisEvent.Text = dialog.SelectedEventName;
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception from building or showing a picker is only traced. The user sees no
            // error, and the event box keeps its previous value.
            HcLog.Trace(nameof(UnifiedBindingWindow),
                $"[ProgressiveAxis] Browse failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Maps the axis combo position to a vJoy axis id from 0x30 to 0x37, in combo order. For
    /// example, index 3 (RX) gives 0x33. A null combo counts as index 0, and no selection (-1) or
    /// any index past 7 falls back to 0x30 (X).
    /// </summary>
    private ushort GetVJoyAxisIdFromCombo()
    {
        int axisIndex = CmbVJoyAxis?.SelectedIndex ?? 0;
        return axisIndex switch
        {
            0 => 0x30, // X
            1 => 0x31, // Y
            2 => 0x32, // Z
            3 => 0x33, // RX
            4 => 0x34, // RY
            5 => 0x35, // RZ
            6 => 0x36, // SLIDER0
            7 => 0x37, // SLIDER1
            _ => 0x30
        };
    }
    
    /// <summary>
    /// The inverse of GetVJoyAxisIdFromCombo, used to select the saved axis in the combo. 0x35
    /// gives index 5 (RZ); any id outside 0x30 to 0x37 selects index 0 (X), so a bad saved value
    /// silently shows X.
    /// </summary>
    private int GetVJoyAxisComboIndex(ushort axisId)
    {
        return axisId switch
        {
            0x30 => 0, // X
            0x31 => 1, // Y
            0x32 => 2, // Z
            0x33 => 3, // RX
            0x34 => 4, // RY
            0x35 => 5, // RZ
            0x36 => 6, // SLIDER0
            0x37 => 7, // SLIDER1
            _ => 0
        };
    }
    
    private void UpdateActionPanelVisibility()
    {
        // Does nothing until the action type combo and the six core panels below exist, since
        // those six are set without null checks further down.
        if (CmbActionType == null) return;
        if (PanelKeyboard == null || PanelSimConnect == null || PanelSimVar == null ||
            PanelXPlaneCommand == null || PanelXPlaneDataRef == null || PanelDcsCommand == null)
            return;

        // Hide all panels first
        if (PanelHcVar != null) PanelHcVar.Visibility = Visibility.Collapsed;
        // These panels are optional and null-checked one by one. _panelProgressiveAxis is null
        // until index 14 has been chosen once.
        if (PanelReverseThrust != null) PanelReverseThrust.Visibility = Visibility.Collapsed;
        if (PanelVJoy != null) PanelVJoy.Visibility = Visibility.Collapsed;
        if (_panelProgressiveAxis != null) _panelProgressiveAxis.Visibility = Visibility.Collapsed;
        if (PanelRunExecutable != null) PanelRunExecutable.Visibility = Visibility.Collapsed;
        if (PanelSendNetwork != null) PanelSendNetwork.Visibility = Visibility.Collapsed;
        if (PanelTouchPanelPage != null) PanelTouchPanelPage.Visibility = Visibility.Collapsed;
        if (PanelTacPadControls != null) PanelTacPadControls.Visibility = Visibility.Collapsed;
        if (PanelMouse != null) PanelMouse.Visibility = Visibility.Collapsed;
        if (PanelFlag != null) PanelFlag.Visibility = Visibility.Collapsed;

        PanelKeyboard.Visibility = Visibility.Collapsed;
        PanelSimConnect.Visibility = Visibility.Collapsed;
        PanelSimVar.Visibility = Visibility.Collapsed;
        PanelXPlaneCommand.Visibility = Visibility.Collapsed;
        PanelXPlaneDataRef.Visibility = Visibility.Collapsed;
        PanelDcsCommand.Visibility = Visibility.Collapsed;

        // Show only the selected panel
        switch (CmbActionType.SelectedIndex)
        {
            case 0: // Keyboard
                PanelKeyboard.Visibility = Visibility.Visible;
                break;

            case 1: // SimConnect
                PanelSimConnect.Visibility = Visibility.Visible;
                break;

            case 2: // SimVar
                PanelSimVar.Visibility = Visibility.Visible;
                break;

            case 3: // X-Plane Command
                PanelXPlaneCommand.Visibility = Visibility.Visible;
                ForceEnableXPlaneBrowseButtons();
                break;

            case 4: // X-Plane DataRef
                PanelXPlaneDataRef.Visibility = Visibility.Visible;
                ForceEnableXPlaneBrowseButtons();
                break;

            case 5: // DCS Command
                PanelDcsCommand.Visibility = Visibility.Visible;
                break;

            case 6: // Set Flag
            case 7: // Clear Flag
            case 8: // Clear All Flags
                if (PanelFlag != null)
                    PanelFlag.Visibility = Visibility.Visible;
                break;

            case 10: // hc_var
                if (PanelHcVar != null)
                    PanelHcVar.Visibility = Visibility.Visible;
                break;

            case 11: // Reverse Thrust
                if (PanelReverseThrust != null)
                    PanelReverseThrust.Visibility = Visibility.Visible;
                break;

            case 12: // VJoy Button
                // BuildVJoyPanel runs before the null check so that PanelVJoy can exist by the
                // time it is shown. The vJoy type is then forced to Button (index 0), which
                // overrides any type the user picked in that panel. UpdateVJoyTypeVisibility is
                // called explicitly so that its sub-controls match the new type.
                BuildVJoyPanel();
                if (PanelVJoy != null)
                    PanelVJoy.Visibility = Visibility.Visible;
                if (CmbVJoyType != null)
                {
                    CmbVJoyType.SelectedIndex = 0;
                    UpdateVJoyTypeVisibility();
                }
                break;

            case 13: // VJoy Axis
                BuildVJoyPanel();
                if (PanelVJoy != null)
                    PanelVJoy.Visibility = Visibility.Visible;
                if (CmbVJoyType != null)
                {
                    // This is the same panel as case 12, but forced to the Axis type (index 1), so
                    // two action types share one panel and differ only in this combo value.
                    CmbVJoyType.SelectedIndex = 1;
                    UpdateVJoyTypeVisibility();
                }
                break;

            case 14: // Progressive Axis
                // Builds the panel on first use. The hold-only warning is shown whenever the
                // current press type is anything other than Hold, and it is re-evaluated only when
                // this switch runs.
                BuildProgressiveAxisPanel();
                if (_panelProgressiveAxis != null)
                    _panelProgressiveAxis.Visibility = Visibility.Visible;
                if (_txtProgressiveAxisHoldNote != null)
                {
                    _txtProgressiveAxisHoldNote.Visibility = _currentPressType == PressType.Hold
                        ? Visibility.Collapsed
                        : Visibility.Visible;
                }
                break;

            case 15: // Run Executable
                if (PanelRunExecutable != null)
                    PanelRunExecutable.Visibility = Visibility.Visible;
                break;

            case 16: // Send Network
                if (PanelSendNetwork != null)
                    PanelSendNetwork.Visibility = Visibility.Visible;
                break;

            case 17: // Change Touch Panel Page
                // Rebuilds the target list from the stored touch panels each time the page is
                // shown. The currently selected target's Tag is passed in so the same panel stays
                // selected after the rebuild.
                PopulateTouchPanelTargets((CmbTouchPanelTarget?.SelectedItem as ComboBoxItem)?.Tag?.ToString());
                UpdateTouchPanelPageNumberVisibility();
                if (PanelTouchPanelPage != null)
                    PanelTouchPanelPage.Visibility = Visibility.Visible;
                break;

            case 18: // HID LED Controls
                if (PanelTacPadControls != null)
                    PanelTacPadControls.Visibility = Visibility.Visible;
                break;

            case 19: // Mouse Click
                if (PanelMouse != null)
                    PanelMouse.Visibility = Visibility.Visible;
                break;
        }

        // Show edit button for L:Vars in SimConnect event name
        if (BtnEditLVar != null)
            BtnEditLVar.Visibility = CmbActionType.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void CmbTouchPanelPageMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // While a saved configuration is being loaded, combo changes come from code, so the
        // visibility update is skipped here.
        if (_loadingConfig) return;
        UpdateTouchPanelPageNumberVisibility();
    }

    private void UpdateTouchPanelPageNumberVisibility()
    {
        // Only page mode index 2 shows the page number label and box. A null combo counts as index
        // 0, which hides them.
        bool visible = (CmbTouchPanelPageMode?.SelectedIndex ?? 0) == 2;
        if (LblTouchPanelPageNumber != null)
            LblTouchPanelPageNumber.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (TxtTouchPanelPageNumber != null)
            TxtTouchPanelPageNumber.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    private void PopulateTouchPanelTargets(string? selectedId)
    {
        if (CmbTouchPanelTarget == null) return;

        try
        {
            // Clears the list and rebuilds it: "All Panels" first with an empty Tag, then one item
            // per stored panel with its Id as text in the Tag.
            CmbTouchPanelTarget.Items.Clear();
            CmbTouchPanelTarget.Items.Add(new ComboBoxItem { Content = "All Panels", Tag = "" });
            foreach (var panel in TouchPanelStore.LoadAllGlobal())
                CmbTouchPanelTarget.Items.Add(new ComboBoxItem { Content = panel.Name, Tag = panel.Id.ToString() });

            // Falls back to "All Panels" when selectedId is blank or matches no Tag. Tags are
            // compared ignoring case, and the first match wins.
            CmbTouchPanelTarget.SelectedIndex = 0;
            if (!string.IsNullOrWhiteSpace(selectedId))
            {
                for (int i = 0; i < CmbTouchPanelTarget.Items.Count; i++)
                {
                    if (CmbTouchPanelTarget.Items[i] is ComboBoxItem item &&
                        string.Equals(item.Tag?.ToString(), selectedId, StringComparison.OrdinalIgnoreCase))
                    {
                        CmbTouchPanelTarget.SelectedIndex = i;
                        break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // If loading the stored panels throws, the list may be left with only "All Panels" or
            // partly filled. The failure is only traced.
            HcLog.Trace(nameof(UnifiedBindingWindow), $"[UnifiedBindingWindow] Touch panel list failed: {ex.Message}");
        }
    }

    // Button handlers
    private void BtnBrowseExe_Click(object sender, RoutedEventArgs e)
    {
        // The first filter entry limits the dialog to common executable and script extensions, and
        // the second allows any file.
        var dialog = new OpenFileDialog
        {
            Title = "Select Program",
            Filter = "Programs (*.exe;*.bat;*.cmd;*.com)|*.exe;*.bat;*.cmd;*.com|All Files (*.*)|*.*"
        };

        // Passing this makes the window the dialog's owner. Only a confirmed choice replaces the
        // path.
        if (dialog.ShowDialog(this) == true)
        {
            TxtExePath.Text = dialog.FileName;
        }
    }

    private void BtnClearExe_Click(object sender, RoutedEventArgs e)
    {
        // Clears the path, arguments and working directory together, so no arguments are left
        // behind without a program.
        TxtExePath.Text = "";
        TxtExeArgs.Text = "";
        TxtExeWorkingDir.Text = "";
    }

    private void BtnBindKey_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new KeyCaptureWindow
        {
            Owner = this
        };

        // The chord is shown only when the capture dialog is confirmed with a non-null result.
        // Otherwise the previous display stays.
        if (dialog.ShowDialog() == true && dialog.ResultChord != null)
        {
            TxtKeyboardDisplay.Text = dialog.ResultChord;
            // FindResource throws if the key is missing. The as cast yields a null brush if the
            // resource is not a Brush.
            TxtKeyboardDisplay.Foreground = FindResource("App.TextBrush") as System.Windows.Media.Brush;
        }
    }

    private void BtnClearKey_Click(object sender, RoutedEventArgs e)
    {
        // "Not Bound" is shown with the secondary brush, so it reads as a placeholder rather than
        // a captured chord.
        TxtKeyboardDisplay.Text = "Not Bound";
        TxtKeyboardDisplay.Foreground = FindResource("App.TextSecondaryBrush") as System.Windows.Media.Brush;
    }

    private void BtnClearSimConnect_Click(object sender, RoutedEventArgs e)
    {
        TxtSimEventName.Text = "";
        // The L:Var edit button depends on the event name, so its visibility is refreshed right
        // after the name is cleared.
        UpdateLVarEditButtonVisibility();
        TxtSimEventData.Text = "";
    }

    private void CmbEventPrefix_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // _updatingPrefix is set while the other handler is writing. Without this check, writing
        // the text would reselect the prefix, and reselecting the prefix would rewrite the text,
        // in a loop.
        if (_updatingPrefix || CmbEventPrefix == null || TxtSimEventName == null)
            return;

        if (CmbEventPrefix.SelectedItem is not ComboBoxItem selectedItem)
            return;

        // Reads the display text of the selected item. A null Content counts as "None".
        string prefix = selectedItem.Content?.ToString() ?? "None";
        if (prefix == "None")
        {
            // Don't strip prefix when "None" is selected
            return;
        }

        // Editor artifacts are removed first, so the stripping and prefixing below work on the
        // bare name.
        string eventName = SimEventText.StripEditorArtifacts(TxtSimEventName.Text);
        if (string.IsNullOrWhiteSpace(eventName))
            return;

        // Ensure eventName has no prefix
        string cleanEventName = StripAllPrefixes(eventName);

        // If the text was only prefixes, such as "K:", nothing is left to prefix, so the box is
        // left untouched.
        if (string.IsNullOrWhiteSpace(cleanEventName))
            return;

        string targetValue = prefix + cleanEventName;

        // The flag is raised around the write so that the TextChanged handler does not re-derive
        // the combo selection from the text just written.
        _updatingPrefix = true;
        TxtSimEventName.Text = targetValue;
        _updatingPrefix = false;
    }

    private void TxtSimEventName_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_updatingPrefix || CmbEventPrefix == null || TxtSimEventName == null)
            return;

        string text = TxtSimEventName.Text ?? "";

        // The guard is set so that changing SelectedIndex does not run
        // CmbEventPrefix_SelectionChanged and rewrite the text. The indexes 0 to 5 assume the
        // combo items are ordered None, K:, L:, A:, B:, H:.
        _updatingPrefix = true;
        if (string.IsNullOrWhiteSpace(text))
        {
            // Empty text = None
            CmbEventPrefix.SelectedIndex = 0;
        }
        else if (text.StartsWith("K:", StringComparison.OrdinalIgnoreCase))
        {
            CmbEventPrefix.SelectedIndex = 1;
        }
        else if (text.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
        {
            CmbEventPrefix.SelectedIndex = 2;
        }
        else if (text.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
        {
            CmbEventPrefix.SelectedIndex = 3;
        }
        else if (text.StartsWith("B:", StringComparison.OrdinalIgnoreCase))
        {
            CmbEventPrefix.SelectedIndex = 4;
        }
        else if (text.StartsWith("H:", StringComparison.OrdinalIgnoreCase))
        {
            CmbEventPrefix.SelectedIndex = 5;
        }
        else
        {
            CmbEventPrefix.SelectedIndex = 0; // None
        }
        _updatingPrefix = false;

        // Called after the guard is cleared, so it runs on every user edit, including edits that
        // change no prefix.
        UpdateLVarEditButtonVisibility();
    }

    /// <summary>
    /// Blank or whitespace input is returned unchanged.
    /// </summary>
    private string StripAllPrefixes(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return text;

        string result = text;
        // Remove all known prefixes (K:, L:, A:, B:, H:)
        while (result.StartsWith("K:", StringComparison.OrdinalIgnoreCase) ||
               result.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ||
               result.StartsWith("A:", StringComparison.OrdinalIgnoreCase) ||
               result.StartsWith("B:", StringComparison.OrdinalIgnoreCase) ||
               result.StartsWith("H:", StringComparison.OrdinalIgnoreCase))
        {
            // Each pass removes one leading two-character prefix, so stacked prefixes all go:
            // "K:L:FOO" becomes "L:FOO" and then "FOO". A prefix later in the string, as in
            // "FOO:K:", is not touched.
            result = result.Substring(2);
        }
        return result;
    }

    private void BtnClearSimVar_Click(object sender, RoutedEventArgs e)
    {
        // Resets the SimVar fields to their placeholder defaults rather than emptying them, and
        // sets both combos back to their first entry.
        TxtVarName.Text = "L:VARIABLE_NAME";
        TxtVarValue.Text = "1";
        if (CmbVarType != null) CmbVarType.SelectedIndex = 0;
        if (CmbVarAction != null) CmbVarAction.SelectedIndex = 0;
    }

    private void BtnBrowseXPlaneCommands_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new XPlaneCommandPickerDialog("CMD")
        {
            Owner = this
        };

        // Only a confirmed, non-blank command replaces the text box.
        if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.SelectedCommand))
            TxtXPlaneCommand.Text = dialog.SelectedCommand;
    }

    private void BtnClearXPlaneCommand_Click(object sender, RoutedEventArgs e)
    {
        TxtXPlaneCommand.Text = "";
    }

    private void BtnBrowseDcsCommands_Click(object sender, RoutedEventArgs e)
    {
        // An empty or unparsable value becomes null and is not sent as 0. TryParse uses the
        // current culture, as does the ToString used when a value is written back.
        double? current = double.TryParse(TxtDcsValue.Text, out var d) ? (double?)d : null;
        var dialog = new DcsCommandPickerDialog(TxtDcsCommand.Text, current, ChkDcsPulse.IsChecked == true)
        {
            Owner = this
        };
        if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(dialog.SelectedCommandId))
        {
            TxtDcsCommand.Text = dialog.SelectedCommandId;
            if (dialog.SelectedValue.HasValue)
                TxtDcsValue.Text = dialog.SelectedValue.Value.ToString();
            // On confirm, the pulse checkbox always takes the dialog's value, even when the user
            // did not change it.
            ChkDcsPulse.IsChecked = dialog.SelectedPulse;

            // For a control reported as "toggle", the user is offered a two-step cycle using the
            // dialog's press and release values. Choosing No keeps the single command, value and
            // pulse that were just filled in.
            if (string.Equals(dialog.SelectedControlType, "toggle", StringComparison.OrdinalIgnoreCase))
            {
                string msg = $"'{dialog.SelectedCommandId}' is a {dialog.SelectedControlType} switch.\n\n" +
                             $"Would you like to auto-configure this as a Step cycle?\n\n" +
                             $"This will create two steps that alternate between ON ({dialog.SelectedPressValue}) and OFF ({dialog.SelectedReleaseValue}) each time the button is pressed.\n\n" +
                             $"Select 'No' to configure it manually.";

                var result = CustomMessageBox.Show(this, msg, "DCS Toggle Setup", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    SetupDcsToggleStepCycle(dialog.SelectedCommandId, dialog.SelectedPressValue, dialog.SelectedReleaseValue);
                }
            }
        }
    }
}
