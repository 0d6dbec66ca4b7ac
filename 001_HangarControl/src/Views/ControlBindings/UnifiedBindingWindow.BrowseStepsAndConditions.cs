/*
 * Handles the binding window's editing controls for DCS commands, X-Plane datarefs, flags,
 * SimConnect event and variable browsing, multi-step sequences and conditions. Most handlers open
 * a modal picker or editor owned by this window. They write its result back into the window's text
 * boxes, or into the collections bound to GridSequence and ConditionsListControl, only when the
 * dialog returns true. SimConnect picks are routed by prefix: L: and A: names go through
 * LVarActionDialog and return as an encoded string in TxtSimEventName, while plain events whose
 * names need a parameter pass through SimParamEditorDialog. Sequence removals and moves renumber
 * the steps so StepNumber matches list position. SetupDcsToggleStepCycle and
 * ChkDcsRelative_Changed share the _loadingConfig flag, which marks control changes made by code
 * rather than by the user.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using HangarControl.Models;
using HangarControl.Services;
using HangarControl.Services.SimConnect;

namespace HangarControl.Views.ControlBindings
{
    public partial class UnifiedBindingWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Turns the press type being edited into a two-step cycle that alternates one DCS command
        /// between its press and release values. Example: commandId 3001, pressValue 1 and
        /// releaseValue 0 give step 1 "3001|1" and step 2 "3001|0".
        /// </summary>
        private void SetupDcsToggleStepCycle(string commandId, float pressValue, float releaseValue)
        {
            // _loadingConfig is raised around the index change so handlers that test it, such as
            // ChkDcsRelative_Changed, treat the change as code-driven. The finally clears the flag
            // even if a selection handler throws.
            _loadingConfig = true;
            try
            {
                CmbActionMode.SelectedIndex = 2;
            }
            finally
            {
                _loadingConfig = false;
            }

            // Records Step mode in the config for the current press type, then leaves the step
            // panel as the only visible action panel.
            _pressTypeConfigs[_currentPressType].ActionMode = ActionMode.Step;
            PanelSequence.Visibility = Visibility.Collapsed;
            PanelStep.Visibility = Visibility.Visible;
            PanelBasicAction.Visibility = Visibility.Collapsed;
            PanelHoldRepeat.Visibility = Visibility.Collapsed;

            // The step list is replaced rather than appended to, so any earlier steps are
            // discarded, and both new steps have DcsPulse set to false.
            StepActionsListView.Items.Clear();
            StepActionsListView.Items.Add(new KeyCaptureWindow.StepActionVm
            {
                StepNumber = 1,
                ActionType = "DcsCommand",
                Command = $"{commandId}|{pressValue}",
                DcsPulse = false
            });
            StepActionsListView.Items.Add(new KeyCaptureWindow.StepActionVm
            {
                StepNumber = 2,
                ActionType = "DcsCommand",
                Command = $"{commandId}|{releaseValue}",
                DcsPulse = false
            });

            // The single-command fields are emptied and Pulse goes back to its checked default,
            // leaving the two steps as the only place the command is held.
            TxtDcsCommand.Text = "";
            TxtDcsValue.Text = "";
            ChkDcsPulse.IsChecked = true;
        }

        /// <summary>
        /// Restores the DCS command fields to their defaults: empty command and value, relative
        /// mode and wrap off, a range of 0 to 1, and pulse on.
        /// </summary>
        private void BtnClearDcsCommand_Click(object sender, RoutedEventArgs e)
        {
            TxtDcsCommand.Text = "";
            TxtDcsValue.Text = "";
            ChkDcsRelative.IsChecked = false;
            ChkDcsRelativeWrap.IsChecked = false;
            TxtDcsRelativeMin.Text = "0";
            TxtDcsRelativeMax.Text = "1";
            ChkDcsPulse.IsChecked = true;
        }

        /// <summary>
        /// Keeps the relative-range panel and the absolute-only options in line with the relative
        /// checkbox. Each control is null-checked, so the handler skips any control that is still
        /// null.
        /// </summary>
        private void ChkDcsRelative_Changed(object sender, RoutedEventArgs e)
        {
            bool isRelative = ChkDcsRelative?.IsChecked == true;

            if (PanelDcsRelative != null)
                PanelDcsRelative.Visibility = isRelative ? Visibility.Visible : Visibility.Collapsed;

            // Pulse / SimTimed-hold only apply to absolute commands.
            if (ChkDcsPulse != null)        ChkDcsPulse.IsEnabled        = !isRelative;
            if (ChkDcsSimTimedHold != null) ChkDcsSimTimedHold.IsEnabled = !isRelative;

            // Visibility and enable states follow the checkbox even while a config loads. Only the
            // forced unchecking below is skipped during a load, so loaded Pulse and SimTimedHold
            // values survive.
            if (_loadingConfig) return;

            if (isRelative)
            {
                if (ChkDcsPulse != null)        ChkDcsPulse.IsChecked = false;
                if (ChkDcsSimTimedHold != null) ChkDcsSimTimedHold.IsChecked = false;
            }
        }

        /// <summary>
        /// Opens the X-Plane picker with "DREF" as its argument and copies the chosen name into the
        /// dataref box.
        /// </summary>
        private void BtnBrowseXPlaneDataRefs_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new XPlane.XPlaneCommandPickerDialog("DREF")
            {
                Owner = this
            };

            // The dialog must return true with a non-blank selection; otherwise both boxes keep
            // their current text.
            if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.SelectedCommand))
            {
                TxtXPlaneDataRef.Text  = dialog.SelectedCommand;
                // A value already typed is kept; only a blank value gets the default "0".
                if (string.IsNullOrWhiteSpace(TxtXPlaneDataRefValue.Text))
                    TxtXPlaneDataRefValue.Text = "0";
            }
        }

        private void BtnClearXPlaneDataRef_Click(object sender, RoutedEventArgs e)
        {
            TxtXPlaneDataRef.Text      = "";
            TxtXPlaneDataRefValue.Text = "";
        }

        private void BtnClearFlag_Click(object sender, RoutedEventArgs e)
        {
            TxtFlagName.Text = "";
        }

        /// <summary>
        /// Seeds the flag dialog with the current flag name, and a cancelled dialog or blank
        /// selection leaves the text unchanged. Errors from creating or showing the dialog are
        /// shown in a message box instead of propagating.
        /// </summary>
        private void BtnSelectFlag_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new FlagSelectionDialog(TxtFlagName.Text)
                {
                    Owner = this
                };

                if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.SelectedFlagName))
                {
                    TxtFlagName.Text = dialog.SelectedFlagName;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    "Failed to open flag selection:\n\n" + ex.Message,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void BtnBrowseEvents_Click(object sender, RoutedEventArgs e)
        {
            // A missing combo is read as index 0, which falls through to the Not Available
            // message.
            var actionType = CmbActionType?.SelectedIndex ?? 0;

            // The SimConnect and X-Plane branches open their browsers only when ServiceGate
            // reports that service configured. Otherwise the user gets an information box and no
            // field changes.
            if (actionType == 1) // SimConnect
            {
                if (ServiceGate.IsSimConnectConfigured)
                    BrowseSimConnectEvents();
                else
                    CustomMessageBox.Show(this, "SimConnect is not currently enabled.\n\nPlease activate an MSFS profile.",
                        "SimConnect Not Active", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else if (actionType == 3) // X-Plane Command
            {
                if (ServiceGate.IsXPlaneConfigured)
                    BtnBrowseXPlaneCommands_Click(sender, e);
                else
                    CustomMessageBox.Show(this, "X-Plane is not currently enabled.\n\nPlease activate an X-Plane profile.",
                        "X-Plane Not Active", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else if (actionType == 4) // X-Plane DataRef
            {
                if (ServiceGate.IsXPlaneConfigured)
                    BtnBrowseXPlaneDataRefs_Click(sender, e);
                else
                    CustomMessageBox.Show(this, "X-Plane is not currently enabled.\n\nPlease activate an X-Plane profile.",
                        "X-Plane Not Active", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else if (actionType == 2) // LVar
            {
                // Redirect to Advanced Variable Browser
                BtnBrowseCatalog_Click(sender, e);
            }
            else
            {
                CustomMessageBox.Show(this, "Browse Events is not available for this action type.",
                    "Not Available", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Opens the SimConnect picker preselected with the current event and data, then routes the
        /// pick by prefix. L: and A: names go to LVarActionDialog. Any other event is written
        /// directly and, when RequiresParamEditor says so, refined in SimParamEditorDialog.
        /// </summary>
        private void BrowseSimConnectEvents()
        {
            string currentEvent = SimEventText.StripEditorArtifacts(TxtSimEventName.Text);
            // An empty name after StripEditorArtifacts becomes null, so the picker opens with no
            // event preselected.
            if (currentEvent.Length == 0) currentEvent = null;

            double? currentData = null;
            // Unparseable data is dropped silently: "abc" gives null, while "16384" gives 16384.
            if (!string.IsNullOrWhiteSpace(TxtSimEventData.Text))
            {
                if (double.TryParse(TxtSimEventData.Text, out var value))
                    currentData = value;
            }

            var dialog = new SimConnectPickerDialog(currentEvent, currentData)
            {
                Owner = this
            };

            // A cancelled picker or a blank selection leaves both the event and data fields
            // untouched.
            if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.SelectedEventName))
            {
                var eventName = dialog.SelectedEventName;

                // Check if it's an LVar
                if (eventName.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
                {
                    // Open LVar dialog
                    var lvarName = eventName.Substring(2); // Remove "L:" prefix
                    // The existing text is passed as the current encoded action only when it is
                    // already LVAR: encoded, so an AVAR: action or a plain event is not handed to
                    // the L: dialog.
                    var currentEncoded = TxtSimEventName.Text.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase)
                        ? TxtSimEventName.Text
                        : null;

                    var lvarDialog = new LVarActionDialog(lvarName, currentEncoded)
                    {
                        Owner = this
                    };

                    if (lvarDialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(lvarDialog.Encoded))
                    {
                        TxtSimEventName.Text = lvarDialog.Encoded;
                        TxtSimEventData.Text = ""; // LVar dialog handles value
                        UpdateLVarEditButtonVisibility();
                    }
                }
                else if (eventName.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
                {
                    // Open dialog in AVar mode (aircraft variables)
                    var currentEncoded = TxtSimEventName.Text.StartsWith("AVAR:", StringComparison.OrdinalIgnoreCase)
                        ? TxtSimEventName.Text
                        : null;

                    // Unlike the L: branch, the A: name is passed with its prefix intact, and only
                    // an existing AVAR: encoding is reused.
                    var avarDialog = new LVarActionDialog(eventName, currentEncoded)
                    {
                        Owner = this
                    };

                    if (avarDialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(avarDialog.Encoded))
                    {
                        TxtSimEventName.Text = avarDialog.Encoded;
                        TxtSimEventData.Text = ""; // Dialog handles value
                        UpdateLVarEditButtonVisibility();
                    }
                }
                else
                {
                    // Regular event
                    TxtSimEventName.Text = eventName;

                    // If param-type event, open parameter editor
                    if (RequiresParamEditor(eventName))
                    {
                        // The event name is written before the editor opens, so cancelling the
                        // editor keeps the picked event. The editor starts from the data chosen in
                        // the picker.
                        var paramDialog = new SimParamEditorDialog(eventName, dialog.SelectedData)
                        {
                            Owner = this
                        };
                        if (paramDialog.ShowDialog() == true)
                        {
                            // Each result overrides the field only when the editor supplied it, so
                            // a blank name or missing data keeps what the picker set.
                            if (!string.IsNullOrWhiteSpace(paramDialog.ResultEventName))
                                TxtSimEventName.Text = paramDialog.ResultEventName;
                            if (paramDialog.ResultData.HasValue)
                                TxtSimEventData.Text = paramDialog.ResultData.Value.ToString();
                        }
                    }
                    else if (dialog.SelectedData.HasValue)
                    {
                        // Without a parameter editor, the picked data replaces the field only when
                        // present; otherwise the data typed earlier stays.
                        TxtSimEventData.Text = dialog.SelectedData.Value.ToString();
                    }

                    // Runs on every regular pick, so an edit button left visible by an earlier L:
                    // action is hidden again.
                    UpdateLVarEditButtonVisibility();
                }
            }
        }

        /// <summary>
        /// Decides whether an event needs the parameter editor. After trimming, upper-casing and
        /// removing a one-letter prefix such as K:, the name must end in _SET or start with AXIS_.
        /// Example: " k:axis_flaps_set " becomes "AXIS_FLAPS_SET" and returns true, while
        /// "TOGGLE_FOO" returns false.
        /// </summary>
        private static bool RequiresParamEditor(string eventName)
        {
            if (string.IsNullOrWhiteSpace(eventName)) return false;
            var name = eventName.Trim().ToUpperInvariant();
            // Only a single character followed by a colon is removed, so "LVAR:X_SET" keeps its
            // prefix yet still matches through the _SET suffix.
            if (name.Length > 2 && name[1] == ':') name = name.Substring(2);
            return name.EndsWith("_SET") || name.StartsWith("AXIS_");
        }

        /// <summary>
        /// Registers the current event name as a custom B: event for the aircraft that
        /// SimConnectService last identified, after normalising the name and rejecting duplicates.
        /// </summary>
        private void BtnSaveAsCustom_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var raw = SimEventText.StripEditorArtifacts(TxtSimEventName.Text);
                if (string.IsNullOrWhiteSpace(raw))
                {
                    CustomMessageBox.Show(this, "Please enter an event or variable name first.", "No Event",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Get current aircraft identity
                var aircraftTitle = "Unknown Aircraft";
                // Any failure reading the identity, or a blank title, leaves "Unknown Aircraft" as
                // the storage key.
                try
                {
                    var identity = SimConnectService.Instance.LastIdentity;
                    if (identity != null && !string.IsNullOrWhiteSpace(identity.Title))
                        aircraftTitle = identity.Title;
                }
                catch { }

                // Normalise the name to a B: variable and prefill the dialog.
                var normalizedName = raw;
                // The prefix check is ordinal and case-sensitive: "FOO" becomes "B:FOO", and
                // "B:FOO" is kept as it is.
                if (!normalizedName.StartsWith("B:", StringComparison.Ordinal))
                    normalizedName = "B:" + normalizedName;

                // Check for duplicates
                var customEvents = CustomBEventStore.LoadForAircraft(aircraftTitle);
                // Duplicates are matched case-insensitively, so an existing "B:Foo" blocks saving
                // "B:FOO".
                if (customEvents.Any(evt => evt.Name.Equals(normalizedName, StringComparison.OrdinalIgnoreCase)))
                {
                    CustomMessageBox.Show(this, $"B:Event '{normalizedName}' already exists for {aircraftTitle}.",
                        "Already Exists", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The edit dialog is prefilled with the normalised name, an empty description and
                // the Custom category.
                var editDialog = new CustomBEventEditDialog(new CustomBEventStore.CustomBEvent
                {
                    Name = normalizedName,
                    Description = "",
                    Category = "Custom"
                })
                {
                    Owner = this
                };

                // Nothing is stored unless the dialog returns true and a result. The saved entry
                // is the dialog's result, whose name may differ from the prefilled one.
                if (editDialog.ShowDialog() == true && editDialog.Result != null)
                {
                    customEvents.Add(editDialog.Result);
                    CustomBEventStore.SaveForAircraft(aircraftTitle, customEvents);

                    CustomMessageBox.Show(this, $"B:Event saved successfully for {aircraftTitle}.", "Saved",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from loading, from the dialog or from saving are reported here rather
                // than propagating to the caller.
                CustomMessageBox.Show(this, $"Failed to save custom entry:\n\n{ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reopens LVarActionDialog for the variable behind TxtSimEventName. It accepts LVAR:/AVAR:
        /// encoded actions and plain L:/A: names, and refuses anything else with an information
        /// box.
        /// </summary>
        private void BtnEditLVar_Click(object sender, RoutedEventArgs e)
        {
            var currentValue = (TxtSimEventName.Text ?? "").Trim();
            var isEncoded = currentValue.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase)
                         || currentValue.StartsWith("AVAR:", StringComparison.OrdinalIgnoreCase);
            var isPlain = currentValue.StartsWith("L:", StringComparison.OrdinalIgnoreCase)
                       || currentValue.StartsWith("A:", StringComparison.OrdinalIgnoreCase);

            if (string.IsNullOrWhiteSpace(currentValue) || (!isEncoded && !isPlain))
            {
                CustomMessageBox.Show(this, "No LVAR action is currently configured.", "No LVAR Action",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string name;
            string encoded;

            if (isEncoded)
            {
                // An encoded action is decoded only to recover the variable name; the original
                // encoded text is handed back to the dialog unchanged.
                if (!LVarActionCodec.TryDecode(currentValue, out var spec))
                {
                    CustomMessageBox.Show(this, "Failed to decode the current LVAR action.\n\nPlease use 'Browse Events' to reconfigure.",
                        "Decode Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                name = spec.Name;
                encoded = currentValue;
            }
            else
            {
                // Plain "L:Name" / "A:Name" — reopen the dialog, preselected.
                name = currentValue;
                // A plain name is passed whole, prefix included, together with an empty encoded
                // string.
                encoded = "";
            }

            var dialog = new LVarActionDialog(name, encoded)
            {
                Owner = this
            };

            if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.Encoded))
            {
                TxtSimEventName.Text = dialog.Encoded;
                TxtSimEventData.Text = ""; // LVar dialog handles value
                UpdateLVarEditButtonVisibility();
            }
        }

        /// <summary>
        /// Shows the edit button for text starting with LVAR:, AVAR: or L:, and labels it Edit
        /// A:Var only for AVAR:. A plain A: name leaves the button collapsed. Does nothing while
        /// BtnEditLVar is null.
        /// </summary>
        private void UpdateLVarEditButtonVisibility()
        {
            if (BtnEditLVar != null)
            {
                // Show edit button if the action is LVAR:/AVAR: encoded or a plain L: variable
                var text = TxtSimEventName.Text ?? "";
                var hasLVarAction = text.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase)
                                 || text.StartsWith("AVAR:", StringComparison.OrdinalIgnoreCase)
                                 || text.StartsWith("L:", StringComparison.OrdinalIgnoreCase);
                BtnEditLVar.Visibility = hasLVarAction ? Visibility.Visible : Visibility.Collapsed;

                if (hasLVarAction)
                {
                    BtnEditLVar.Content = text.StartsWith("AVAR:", StringComparison.OrdinalIgnoreCase)
                        ? "Edit A:Var"
                        : "Edit LVAR";
                }
            }
        }

        /// <summary>
        /// Starts SimMonitor.exe from the HangarControl\Tools\SimMonitor folder under the user's
        /// local application data. It launches through the shell and does not keep a handle to the
        /// process. A missing file produces a warning that shows the expected path.
        /// </summary>
        private void BtnMonitorSim_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Launch SimMonitor from Local AppData
                var simMonitorPath = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "HangarControl", "Tools", "SimMonitor", "SimMonitor.exe");

                if (System.IO.File.Exists(simMonitorPath))
                {
                    var psi = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = simMonitorPath,
                        UseShellExecute = true
                    };
                    System.Diagnostics.Process.Start(psi);
                }
                else
                {
                    CustomMessageBox.Show(this,
                        $"SimMonitor.exe not found.\n\nExpected location:\n{simMonitorPath}",
                        "SimMonitor Not Found",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(this, $"Failed to launch SimMonitor:\n\n{ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Applies an event name handed in as a selection. Every non-blank name switches the action
        /// type to index 1 and then follows prefix routing much like BrowseSimConnectEvents.
        /// </summary>
        private void SimMonitor_EventSelected(object sender, string selectedEvent)
        {
            // Blank selections are ignored before the action type is changed.
            if (string.IsNullOrWhiteSpace(selectedEvent))
                return;

            try
            {
                // Set action type to SimConnect
                if (selectedEvent.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
                {
                    // LVAR - open LVar dialog
                    CmbActionType.SelectedIndex = 1; // SimConnect
                    var lvarName = selectedEvent.Substring(2); // Remove "L:" prefix

                    var currentEncoded = TxtSimEventName.Text.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase)
                        ? TxtSimEventName.Text
                        : null;

                    var lvarDialog = new LVarActionDialog(lvarName, currentEncoded)
                    {
                        Owner = this
                    };

                    if (lvarDialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(lvarDialog.Encoded))
                    {
                        TxtSimEventName.Text = lvarDialog.Encoded;
                        TxtSimEventData.Text = ""; // LVar dialog handles value
                        UpdateLVarEditButtonVisibility();
                    }
                }
                else if (selectedEvent.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
                {
                    // AVAR - open AVar dialog
                    CmbActionType.SelectedIndex = 1; // SimConnect
                    var currentEncoded = TxtSimEventName.Text.StartsWith("AVAR:", StringComparison.OrdinalIgnoreCase)
                        ? TxtSimEventName.Text
                        : null;

                    var avarDialog = new LVarActionDialog(selectedEvent, currentEncoded)
                    {
                        Owner = this
                    };

                    if (avarDialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(avarDialog.Encoded))
                    {
                        TxtSimEventName.Text = avarDialog.Encoded;
                        TxtSimEventData.Text = ""; // Dialog handles value
                        UpdateLVarEditButtonVisibility();
                    }
                }
                else
                {
                    // Regular event
                    CmbActionType.SelectedIndex = 1; // SimConnect
                    TxtSimEventName.Text = selectedEvent;

                    if (RequiresParamEditor(selectedEvent))
                    {
                        // No starting data exists here, so the parameter editor opens with null.
                        // When no editor is needed, the data field is cleared rather than kept.
                        var paramDialog = new SimParamEditorDialog(selectedEvent, null)
                        {
                            Owner = this
                        };
                        if (paramDialog.ShowDialog() == true)
                        {
                            if (!string.IsNullOrWhiteSpace(paramDialog.ResultEventName))
                                TxtSimEventName.Text = paramDialog.ResultEventName;
                            if (paramDialog.ResultData.HasValue)
                                TxtSimEventData.Text = paramDialog.ResultData.Value.ToString();
                        }
                    }
                    else
                    {
                        TxtSimEventData.Text = "";
                    }

                    UpdateLVarEditButtonVisibility();
                }
            }
            catch (Exception ex)
            {
                // Exceptions from any of the dialogs are shown as a warning, and fields already
                // updated before the failure stay as they are.
                CustomMessageBox.Show(this, $"Error processing selected event:\n\n{ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Opens the SimConnect picker for the variable kind chosen in CmbVarType, then writes the
        /// pick back to TxtVarName as a prefixed name and re-syncs CmbVarType with that prefix.
        /// </summary>
        private void BtnBrowseCatalog_Click(object sender, RoutedEventArgs e)
        {
            // Get current variable type selection (0=L:, 1=A:, 2=B:)
            var varType = CmbVarType.SelectedIndex;
            var currentText = TxtVarName.Text;

            // Determine prefix based on current selection or text
            string expectedPrefix = null;
            // For index 0 to 2, the current text is passed through when it already carries the
            // matching prefix; otherwise only the bare prefix is passed. Any other index passes
            // null.
            switch (varType)
            {
                case 0: // L: variables
                    expectedPrefix = currentText?.StartsWith("L:") == true ? currentText : "L:";
                    break;
                case 1: // A: variables
                    expectedPrefix = currentText?.StartsWith("A:") == true ? currentText : "A:";
                    break;
                case 2: // B: variables
                    expectedPrefix = currentText?.StartsWith("B:") == true ? currentText : "B:";
                    break;
            }

            // Open advanced picker with prefix filter
            var dialog = new SimConnectPickerDialog(expectedPrefix, null)
            {
                Owner = this
            };

            if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.SelectedEventName))
            {
                // Extract variable name and detect type
                var selected = dialog.SelectedEventName;

                // Removes one leading LVAR: and then each stacked L:, A: or B: prefix. Example:
                // "LVAR:L:FOO" gives "FOO", and "A:B:BAR" gives "BAR".
                string stripped = selected;
                if (stripped.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase))
                    stripped = stripped.Substring(5);
                while (stripped.StartsWith("L:", StringComparison.OrdinalIgnoreCase)
                    || stripped.StartsWith("A:", StringComparison.OrdinalIgnoreCase)
                    || stripped.StartsWith("B:", StringComparison.OrdinalIgnoreCase))
                {
                    stripped = stripped.Substring(2);
                }

                // The type comes from the first prefix of the original selection, so "A:B:BAR"
                // becomes "A:BAR" with index 1. A selection starting with LVAR: matches no branch
                // and is written back unchanged.
                if (selected.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
                {
                    TxtVarName.Text = "L:" + stripped;
                    CmbVarType.SelectedIndex = 0;
                }
                else if (selected.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
                {
                    TxtVarName.Text = "A:" + stripped;
                    CmbVarType.SelectedIndex = 1;
                }
                else if (selected.StartsWith("B:", StringComparison.OrdinalIgnoreCase))
                {
                    TxtVarName.Text = "B:" + stripped;
                    CmbVarType.SelectedIndex = 2;
                }
                else
                {
                    TxtVarName.Text = selected;
                }
            }
        }

        /// <summary>
        /// Opens StepActionEditDialog for a new step and appends the result to the sequence grid.
        /// The last dialog argument is true only while the Hold press type is being edited.
        /// </summary>
        private void BtnAddStep_Click(object sender, RoutedEventArgs e)
        {
            // The grid's ItemsSource serves as the sequence store; if it isn't an
            // ObservableCollection yet, a new empty one is attached.
            var steps = GridSequence.ItemsSource as ObservableCollection<SequenceStepVm>;
            if (steps == null)
            {
                steps = new ObservableCollection<SequenceStepVm>();
                GridSequence.ItemsSource = steps;
            }

            // StepNumber is Count + 1 for both the dialog and the new row because nothing is added
            // in between, which keeps numbering contiguous when appending.
            var editDialog = new StepActionEditDialog(new KeyCaptureWindow.StepActionVm
            {
                StepNumber = steps.Count + 1,
                ActionType = GetDefaultSequenceActionType(),
                Command = ""
            }, true, false, _currentPressType == PressType.Hold)
            {
                Owner = this
            };

            if (editDialog.ShowDialog() != true || editDialog.ResultAction == null)
            {
                return; // User cancelled
            }

            var stepAction = editDialog.ResultAction;
            // Action steps start with no delay. The dialog result supplies the command, pulse
            // flag, chained actions and progressive-axis settings.
            var newStep = new SequenceStepVm
            {
                StepNumber = steps.Count + 1,
                ActionType = stepAction.ActionType,
                Command = stepAction.Command,
                DelayMs = 0,
                DcsPulse = stepAction.DcsPulse,
                ChainedActions = stepAction.ChainedActions,
                ProgressiveAxisEvent = stepAction.ProgressiveAxisEvent,
                ProgressiveAxisRampMs = stepAction.ProgressiveAxisRampMs,
                ProgressiveAxisMaxValue = stepAction.ProgressiveAxisMaxValue,
                ProgressiveAxisReleaseMode = stepAction.ProgressiveAxisReleaseMode,
                ProgressiveAxisRampDownMs = stepAction.ProgressiveAxisRampDownMs
            };

            steps.Add(newStep);
        }

        /// <summary>
        /// Appends a Pause step whose Command text mirrors DelayMs; BtnEditStep_Click updates both
        /// values together.
        /// </summary>
        private void BtnAddPause_Click(object sender, RoutedEventArgs e)
        {
            var steps = GridSequence.ItemsSource as ObservableCollection<SequenceStepVm>;
            if (steps == null)
            {
                steps = new ObservableCollection<SequenceStepVm>();
                GridSequence.ItemsSource = steps;
            }

            // Add a pause step with default 100ms delay
            var pauseStep = new SequenceStepVm
            {
                StepNumber = steps.Count + 1,
                ActionType = "Pause",
                Command = "100 ms",
                DelayMs = 100
            };

            steps.Add(pauseStep);
        }

        /// <summary>
        /// Removes the step selected in the grid and renumbers; with no selection or no collection
        /// attached, nothing happens.
        /// </summary>
        private void BtnRemoveStep_Click(object sender, RoutedEventArgs e)
        {
            var steps = GridSequence.ItemsSource as ObservableCollection<SequenceStepVm>;
            if (steps == null) return;

            var selected = GridSequence.SelectedItem as SequenceStepVm;
            if (selected != null)
            {
                steps.Remove(selected);
                // Renumbering closes the gap: removing step 2 of 3 turns the old step 3 into step
                // 2.
                RenumberSequenceSteps(steps);
            }
        }

        private void BtnMoveUp_Click(object sender, RoutedEventArgs e)
        {
            var steps = GridSequence.ItemsSource as ObservableCollection<SequenceStepVm>;
            if (steps == null) return;

            // The step comes from the clicked button's DataContext, which is the row holding the
            // button, not from the grid selection.
            var step = (sender as FrameworkElement)?.DataContext as SequenceStepVm;
            if (step != null)
            {
                int index = steps.IndexOf(step);
                // The top row cannot move up, so index 0 does nothing.
                if (index > 0)
                {
                    steps.Move(index, index - 1);
                    RenumberSequenceSteps(steps);
                }
            }
        }

        private void BtnMoveDown_Click(object sender, RoutedEventArgs e)
        {
            var steps = GridSequence.ItemsSource as ObservableCollection<SequenceStepVm>;
            if (steps == null) return;

            var step = (sender as FrameworkElement)?.DataContext as SequenceStepVm;
            if (step != null)
            {
                int index = steps.IndexOf(step);
                // The last row cannot move down, so the final index does nothing.
                if (index < steps.Count - 1)
                {
                    steps.Move(index, index + 1);
                    RenumberSequenceSteps(steps);
                }
            }
        }

        /// <summary>
        /// Edits the step whose row button was clicked. Pause steps get a delay prompt, and every
        /// other step reopens StepActionEditDialog prefilled from the row.
        /// </summary>
        private void BtnEditStep_Click(object sender, RoutedEventArgs e)
        {
            var step = (sender as FrameworkElement)?.DataContext as SequenceStepVm;
            if (step == null) return;

            // For Pause steps, just edit the delay
            if (step.ActionType == "Pause")
            {
                var input = new TextPromptDialog
                {
                    Owner = this,
                    Title = "Edit Pause Duration",
                    Prompt = "Pause duration (milliseconds):",
                    InputText = step.DelayMs.ToString()
                };

                // The new delay must parse as a positive integer; "0", "-5" or "abc" leave the
                // step as it was.
                if (input.ShowDialog() == true && int.TryParse(input.InputText, out int newDelay) && newDelay > 0)
                {
                    step.DelayMs = newDelay;
                    step.Command = $"{newDelay} ms";
                }
                return;
            }

            // For other action types, open the full editor with chaining options
            var editDialog = new StepActionEditDialog(new KeyCaptureWindow.StepActionVm
            {
                StepNumber = step.StepNumber,
                ActionType = step.ActionType ?? "SimConnect",
                Command = step.Command ?? "",
                DcsPulse = step.DcsPulse,
                ChainedActions = step.ChainedActions,
                ProgressiveAxisEvent = step.ProgressiveAxisEvent,
                ProgressiveAxisRampMs = step.ProgressiveAxisRampMs,
                ProgressiveAxisMaxValue = step.ProgressiveAxisMaxValue,
                ProgressiveAxisReleaseMode = step.ProgressiveAxisReleaseMode,
                ProgressiveAxisRampDownMs = step.ProgressiveAxisRampDownMs
            }, true, false, _currentPressType == PressType.Hold)
            {
                Owner = this
            };

            // A null ActionType is shown to the editor as SimConnect and a null Command as empty.
            // On acceptance the action fields are copied back onto the existing row object, so its
            // position and StepNumber stay the same.
            if (editDialog.ShowDialog() == true && editDialog.ResultAction != null)
            {
                step.ActionType = editDialog.ResultAction.ActionType;
                step.Command = editDialog.ResultAction.Command;
                step.DcsPulse = editDialog.ResultAction.DcsPulse;
                step.ChainedActions = editDialog.ResultAction.ChainedActions;
                step.ProgressiveAxisEvent = editDialog.ResultAction.ProgressiveAxisEvent;
                step.ProgressiveAxisRampMs = editDialog.ResultAction.ProgressiveAxisRampMs;
                step.ProgressiveAxisMaxValue = editDialog.ResultAction.ProgressiveAxisMaxValue;
                step.ProgressiveAxisReleaseMode = editDialog.ResultAction.ProgressiveAxisReleaseMode;
                step.ProgressiveAxisRampDownMs = editDialog.ResultAction.ProgressiveAxisRampDownMs;
            }
        }

        /// <summary>
        /// Restores each StepNumber to its position plus one after a removal or move changes the
        /// order.
        /// </summary>
        private void RenumberSequenceSteps(ObservableCollection<SequenceStepVm> steps)
        {
            for (int i = 0; i < steps.Count; i++)
            {
                steps[i].StepNumber = i + 1;
            }
        }

        private void ChkEnableConditions_Checked(object sender, RoutedEventArgs e)
        {
        }

        private void ChkEnableConditions_Unchecked(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Opens the condition editor with no existing variable, operator or value. On acceptance
        /// it appends a ConditionVm built from the editor's results.
        /// </summary>
        private void BtnAddCondition_Click(object sender, RoutedEventArgs e)
        {
            // Open the enhanced visual editor
            var editor = new UnifiedConditionEditorDialog(
                _deviceId,
                null, // var
                null, // operator
                null  // value
            )
            {
                Owner = this
            };

            if (editor.ShowDialog() == true)
            {
                // Conditions and logic-operator rows share one ConditionRowItemBase collection,
                // which is created and attached on first use.
                var conditionsList = ConditionsListControl.ItemsSource as ObservableCollection<ConditionRowItemBase>;
                if (conditionsList == null)
                {
                    conditionsList = new ObservableCollection<ConditionRowItemBase>();
                    ConditionsListControl.ItemsSource = conditionsList;
                }

                var newCondition = new ConditionVm
                {
                    Variable = editor.ResultVariable,
                    Operator = editor.ResultOperator,
                    Value = editor.ResultValue
                };

                // After the condition is appended, the enable checkbox is ticked in the same step.
                conditionsList.Add(newCondition);

                // Enable conditions checkbox
                ChkEnableConditions.IsChecked = true;
            }
        }

        /// <summary>
        /// Appends an operator row whose type is the clicked button's string Tag. A sender that
        /// isn't a Button with a string Tag adds nothing. Unlike adding a condition, this leaves
        /// ChkEnableConditions unchanged.
        /// </summary>
        private void BtnAddLogicOperator_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string operatorType)
            {
                var conditionsList = ConditionsListControl.ItemsSource as ObservableCollection<ConditionRowItemBase>;
                if (conditionsList == null)
                {
                    conditionsList = new ObservableCollection<ConditionRowItemBase>();
                    ConditionsListControl.ItemsSource = conditionsList;
                }

                var operatorRow = new LogicOperatorRowVm
                {
                    OperatorType = operatorType
                };

                conditionsList.Add(operatorRow);
            }
        }

        /// <summary>
        /// Shows the flag manager modally and ignores its result, so nothing in this window is
        /// refreshed afterwards. Failures to open it are reported in a message box.
        /// </summary>
        private void BtnManageFlags_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var flagManager = new FlagManagerDialog()
                {
                    Owner = this
                };
                flagManager.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    "Failed to open Flag Manager:\n\n" + ex.Message,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
