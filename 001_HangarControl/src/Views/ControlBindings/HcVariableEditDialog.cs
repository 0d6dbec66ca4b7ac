/*
 * A WPF window built entirely in code that collects the fields of an
 * HcVariableStore.HcVariableDefinition: name, default, optional min/max range, wrap and popup
 * flags, an optional source expression, a display format, an update interval and a list of named
 * values. When OK passes validation, it returns a new definition through ResultDefinition. The
 * constructor builds the layout and, when given an existing definition, fills the controls from it
 * and locks the name. The two picker buttons open child dialogs and splice the picked reference
 * into the source text through InsertSourceReference. Named values live in an observable
 * collection bound to the list box and are edited through HcEnumEntryDialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using HangarControl.Helpers;
using HangarControl.Services.ControlBindings;
namespace HangarControl.Views.ControlBindings
{
    // Dialog for adding or editing a custom HC variable.
    public class HcVariableEditDialog : Window
    {
        private readonly TextBox _txtName;

        private readonly TextBox _txtDefault;

        private readonly TextBox _txtMin;

        private readonly TextBox _txtMax;

        private readonly CheckBox _chkWrap;

        private readonly CheckBox _chkPopup;

        private readonly TextBox _txtSource;

        private readonly TextBox _txtInterval;

        private readonly ComboBox _cmbFormat;

        private readonly ListBox _lstEnums;

        /// <summary>
        /// Working list of named values, set as the list box ItemsSource so Add and Remove show up
        /// at once. It is filled with copies of the existing entries, so edits here do not touch
        /// the caller's objects, and Cancel discards them.
        /// </summary>
        private readonly ObservableCollection<HcVariableStore.HcEnumEntry> _enumEntries = [];

        /// <summary>
        /// True when an existing definition was passed in. It locks the name box and decides how
        /// BtnOk_Click forms the result name.
        /// </summary>
        private readonly bool _isEdit;

        /// <summary>
        /// Stays null unless BtnOk_Click passes every check, so callers should read it only after
        /// ShowDialog returns true.
        /// </summary>
        public HcVariableStore.HcVariableDefinition ResultDefinition
        {
            get;
            private set;
        }

        public HcVariableEditDialog(HcVariableStore.HcVariableDefinition existing = null)
        {
            // A null argument means add mode.
            _isEdit = existing != null;
            Title = (_isEdit ? "Edit HC Variable" : "Add HC Variable");
            base.Width = 520.0;
            base.Height = 780.0;
            base.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            base.Background = ThemePalette.Bg(18, 20, 23);
            base.Foreground = ThemePalette.Fg(220);
            
            // The shared chrome style is applied only if the application resources define it;
            // TryFindResource yields null otherwise, and the `is Style` test then skips it.
            if (Application.Current.TryFindResource("App.ChromeDialogStyle") is Style chromeStyle)
            {
                base.Style = chromeStyle;
            }

            DockPanel root = new DockPanel
            {
                Margin = new Thickness(16.0)
            };
            StackPanel buttonBar = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
            };
            // Docked to the bottom and added to root first, so the buttons stay below the form no
            // matter how much height the list takes.
            DockPanel.SetDock(buttonBar, Dock.Bottom);
            Button okBtn = MakeButton("OK", primary: true);
            Button cancelBtn = MakeButton("Cancel", primary: false);
            buttonBar.Children.Add(okBtn);
            buttonBar.Children.Add(cancelBtn);
            okBtn.Click += BtnOk_Click;
            // Cancel returns false from ShowDialog and leaves ResultDefinition null.
            cancelBtn.Click += delegate
            {
                DialogResult = false;
                Close();
            };

            StackPanel form = new StackPanel
            {
                Margin = new Thickness(0.0, 0.0, 0.0, 12.0)
            };
            DockPanel.SetDock(form, Dock.Top);
            form.Children.Add(MakeLabel("Variable Name:"));
            _txtName = MakeTextBox();
            form.Children.Add(_txtName);
            form.Children.Add(MakeLabel("Default Value:", 8.0));
            _txtDefault = MakeTextBox();
            // New variables start at 0, which passes the numeric check in BtnOk_Click unchanged.
            _txtDefault.Text = "0";
            form.Children.Add(_txtDefault);
            StackPanel rangeRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
            };
            StackPanel minCol = new StackPanel
            {
                Width = 140.0
            };
            minCol.Children.Add(MakeLabel("Min (optional):"));
            _txtMin = MakeTextBox();
            minCol.Children.Add(_txtMin);
            StackPanel maxCol = new StackPanel
            {
                Width = 140.0,
                Margin = new Thickness(12.0, 0.0, 0.0, 0.0)
            };
            maxCol.Children.Add(MakeLabel("Max (optional):"));
            _txtMax = MakeTextBox();
            maxCol.Children.Add(_txtMax);
            rangeRow.Children.Add(minCol);
            rangeRow.Children.Add(maxCol);
            form.Children.Add(rangeRow);
            _chkWrap = new CheckBox
            {
                Content = "Wrap around (cycle min/max instead of clamping)",
                Foreground = ThemePalette.Fg(220),
                Margin = new Thickness(0.0, 8.0, 0.0, 0.0),
                IsChecked = false
            };
            form.Children.Add(_chkWrap);

            _chkPopup = new CheckBox
            {
                Content = "Show on-screen popup when this value changes",
                Foreground = ThemePalette.Fg(220),
                Margin = new Thickness(0.0, 6.0, 0.0, 0.0),
                IsChecked = false,
                ToolTip = "Briefly displays this variable's name and current value on screen."
            };
            form.Children.Add(_chkPopup);

            form.Children.Add(MakeLabel("Follow a Sim Value or Formula (optional):", 12.0));

            DockPanel sourceRow = new DockPanel();
            Button dcsPickBtn = MakeButton("DCS", primary: false);
            dcsPickBtn.Padding = new Thickness(10.0, 4.0, 10.0, 4.0);
            dcsPickBtn.Margin = new Thickness(6.0, 0.0, 0.0, 0.0);
            dcsPickBtn.ToolTip = "Pick a DCS cockpit argument or DCS telemetry value";
            // Both buttons are docked right before the text box is added, so the text box, as the
            // last child, fills the remaining width; the DCS button was added first and ends up
            // rightmost.
            DockPanel.SetDock(dcsPickBtn, Dock.Right);
            Button pickBtn = MakeButton("Browse", primary: false);
            pickBtn.Padding = new Thickness(10.0, 4.0, 10.0, 4.0);
            pickBtn.Margin = new Thickness(8.0, 0.0, 0.0, 0.0);
            pickBtn.ToolTip = "Pick an MSFS SimVar or LVar";
            DockPanel.SetDock(pickBtn, Dock.Right);
            _txtSource = MakeTextBox();
            sourceRow.Children.Add(dcsPickBtn);
            sourceRow.Children.Add(pickBtn);
            sourceRow.Children.Add(_txtSource);
            form.Children.Add(sourceRow);
            pickBtn.Click += BtnBrowseSource_Click;
            dcsPickBtn.Click += BtnBrowseDcs_Click;
            // The hint shows the brace syntax that BtnOk_Click keeps as typed and that
            // InsertSourceReference produces.
            form.Children.Add(new TextBlock
            {
                Text = "Leave blank for a normal variable you set yourself. Examples:  {A:ZULU TIME in seconds}  •  {A:FUEL TOTAL QUANTITY in gallons} * 6.7  •  {L:MY_LVAR}  •  {B:MY_INPUT_EVENT}  •  300 + {DCS:123} * 0.01373  •  if({DCS:ALT_MSL} <= 1000, 0, 1)\nMath + - * / %, compare < <= > >= == !=, and / or / not, if(test, then, else), min max abs round floor ceil clamp. Browse and DCS add the variable where the cursor is.\nWhile this is set, HangarControl keeps overwriting the value, so button actions on it will not stick.",
                FontSize = 10.0,
                Foreground = ThemePalette.Fg(128),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0.0, 4.0, 0.0, 0.0)
            });

            StackPanel optionRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
            };
            StackPanel formatCol = new StackPanel
            {
                Width = 220.0
            };
            formatCol.Children.Add(MakeLabel("Display As:"));
            _cmbFormat = new ComboBox
            {
                Background = ThemePalette.Bg(28, 30, 34),
                Foreground = ThemePalette.Fg(220),
                BorderBrush = ThemePalette.Line(64, 64, 64),
                Padding = new Thickness(6.0, 4.0, 6.0, 4.0)
            };
            // Item order must match FormatKeys: index 0, Number, maps to the empty key, which
            // BtnOk_Click stores as null.
            _cmbFormat.Items.Add("Number");
            _cmbFormat.Items.Add("HH:MM:SS  (from seconds)");
            _cmbFormat.Items.Add("HH:MM  (from seconds)");
            _cmbFormat.Items.Add("HHMMZ  (from seconds)");
            _cmbFormat.Items.Add("H:MM  (from seconds)");
            _cmbFormat.Items.Add("MM:SS  (from seconds)");
            _cmbFormat.SelectedIndex = 0;
            formatCol.Children.Add(_cmbFormat);
            StackPanel intervalCol = new StackPanel
            {
                Width = 140.0,
                Margin = new Thickness(12.0, 0.0, 0.0, 0.0)
            };
            intervalCol.Children.Add(MakeLabel("Update Rate (ms):"));
            _txtInterval = MakeTextBox();
            // 250 is also the value BtnOk_Click uses when this box is left blank.
            _txtInterval.Text = "250";
            intervalCol.Children.Add(_txtInterval);
            optionRow.Children.Add(formatCol);
            optionRow.Children.Add(intervalCol);
            form.Children.Add(optionRow);
            if (_isEdit)
            {
                _txtName.Text = existing.Name;
                // In edit mode the name cannot be changed, and BtnOk_Click reads it back from this
                // box only trimmed, not uppercased.
                _txtName.IsReadOnly = true;
                _txtName.Opacity = 0.6;
                TextBox txtDefault = _txtDefault;
                double value = existing.DefaultValue;
                // ToString and the double.TryParse in BtnOk_Click both use the current culture, so
                // a stored value round-trips through the box.
                txtDefault.Text = value.ToString();
                TextBox txtMin = _txtMin;
                double? bound = existing.MinValue;
                string minText;
                // A missing bound shows as an empty box, which BtnOk_Click reads back as no bound.
                if (!bound.HasValue)
                {
                    minText = null;
                }
                else
                {
                    value = bound.GetValueOrDefault();
                    minText = value.ToString();
                }

                txtMin.Text = (minText ?? "");
                TextBox txtMax = _txtMax;
                bound = existing.MaxValue;
                string maxText;
                if (!bound.HasValue)
                {
                    maxText = null;
                }
                else
                {
                    value = bound.GetValueOrDefault();
                    maxText = value.ToString();
                }

                txtMax.Text = (maxText ?? "");
                _chkWrap.IsChecked = existing.WrapAround;
                _chkPopup.IsChecked = existing.ShowPopup;
                _txtSource.Text = existing.SourceExpression ?? "";
                // A stored interval of zero or less is shown as 250; for example, 0 shows "250".
                _txtInterval.Text = ((existing.UpdateIntervalMs <= 0) ? 250 : existing.UpdateIntervalMs).ToString();
                // The stored format is trimmed and lowercased before lookup. For example, " HHMM "
                // becomes "hhmm", which is index 2, "HH:MM (from seconds)". Null or empty matches
                // the empty key at index 0, and an unknown key gives -1, which falls back to 0.
                string? normalizedFormat = (existing.DisplayFormat ?? "").Trim().ToLowerInvariant();
                int index = Array.IndexOf(FormatKeys, normalizedFormat);
                _cmbFormat.SelectedIndex = ((index >= 0) ? index : 0);
            }

            DockPanel enumPanel = new DockPanel
            {
                Margin = new Thickness(0.0, 4.0, 0.0, 4.0)
            };
            DockPanel.SetDock(enumPanel, Dock.Top);
            TextBlock enumLabel = MakeLabel("Named Values (optional):");
            DockPanel.SetDock(enumLabel, Dock.Left);
            StackPanel enumButtons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            DockPanel.SetDock(enumButtons, Dock.Right);
            Button addEnumBtn = MakeButton("Add", primary: false);
            Button removeEnumBtn = MakeButton("Remove", primary: false);
            addEnumBtn.Padding = new Thickness(8.0, 3.0, 8.0, 3.0);
            removeEnumBtn.Padding = new Thickness(8.0, 3.0, 8.0, 3.0);
            enumButtons.Children.Add(addEnumBtn);
            enumButtons.Children.Add(removeEnumBtn);
            enumPanel.Children.Add(enumButtons);
            // The right-docked buttons are added before the label, so they claim their space first
            // and the label takes what is left.
            enumPanel.Children.Add(enumLabel);
            addEnumBtn.Click += BtnAddEnum_Click;
            removeEnumBtn.Click += BtnRemoveEnum_Click;
            _lstEnums = new ListBox
            {
                Background = ThemePalette.Bg(28, 30, 34),
                Foreground = ThemePalette.Fg(220),
                BorderBrush = ThemePalette.Line(64, 64, 64),
                ItemsSource = _enumEntries
            };
            // A double-click opens the selected entry for editing; with nothing selected the
            // handler does nothing.
            _lstEnums.MouseDoubleClick += LstEnums_DoubleClick;
            // The null-conditional covers add mode, where existing is null.
            if (existing?.EnumEntries != null)
            {
                foreach (HcVariableStore.HcEnumEntry entry in existing.EnumEntries)
                {
                    // Copies each entry instead of adding the caller's object, so in-place edits
                    // in LstEnums_DoubleClick stay local to this dialog.
                    _enumEntries.Add(new HcVariableStore.HcEnumEntry
                    {
                        Label = entry.Label,
                        Value = entry.Value
                    });
                }
            }

            // DockPanel order matters: the bottom bar comes first, then the top-docked form and
            // the enum header, and the list box goes last so it fills the remaining height.
            root.Children.Add(buttonBar);
            root.Children.Add(form);
            root.Children.Add(enumPanel);
            root.Children.Add(_lstEnums);
            base.Content = root;
        }

        /// <summary>
        /// Checks run in order (name, default, duplicate labels, min, max, range, interval). The
        /// first failure shows a message and returns with the dialog still open, and only full
        /// success builds ResultDefinition and closes.
        /// </summary>
        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            string name = _txtName.Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show(this, "Please enter a variable name.", "Name Required", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            if (!double.TryParse(_txtDefault.Text.Trim(), out var defaultValue))
            {
                MessageBox.Show(this, "Please enter a valid numeric default value.", "Invalid Default", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // Labels are compared case-insensitively by uppercasing them, so "On" and "ON" count
            // as duplicates.
            List<string> enumLabels = _enumEntries.Select((HcVariableStore.HcEnumEntry en) => en.Label.ToUpperInvariant()).ToList();
            if (enumLabels.Count != enumLabels.Distinct().Count())
            {
                MessageBox.Show(this, "Duplicate enum labels are not allowed.", "Duplicate Labels", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            double? minValue = null;
            double? maxValue = null;
            // A blank min or max stays null, meaning that side is unbounded; non-blank text is
            // trimmed and must parse as a double.
            if (!string.IsNullOrWhiteSpace(_txtMin.Text))
            {
                if (!double.TryParse(_txtMin.Text.Trim(), out var minNum))
                {
                    MessageBox.Show(this, "Please enter a valid numeric min value, or leave blank.", "Invalid Min", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                minValue = minNum;
            }

            if (!string.IsNullOrWhiteSpace(_txtMax.Text))
            {
                if (!double.TryParse(_txtMax.Text.Trim(), out var maxNum))
                {
                    MessageBox.Show(this, "Please enter a valid numeric max value, or leave blank.", "Invalid Max", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                maxValue = maxNum;
            }

            // The range is checked only when both bounds are given, and equal bounds are rejected
            // too; for example, min 5 and max 5 fails.
            if (minValue.HasValue && maxValue.HasValue && minValue.Value >= maxValue.Value)
            {
                MessageBox.Show(this, "Min must be less than Max.", "Invalid Range", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // A blank box keeps 250. Otherwise the text must be a whole number from 50 to 60000
            // inclusive: "40" and "1.5" are rejected, "50" is accepted.
            int updateIntervalMs = 250;
            if (!string.IsNullOrWhiteSpace(_txtInterval.Text))
            {
                if (!int.TryParse(_txtInterval.Text.Trim(), out updateIntervalMs) || updateIntervalMs < 50 || updateIntervalMs > 60000)
                {
                    MessageBox.Show(this, "Update rate must be a whole number between 50 and 60000 milliseconds.", "Invalid Update Rate", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
            }

            // An empty source is stored as null. Text containing any brace is kept as typed. Text
            // without a brace is wrapped by its prefix: "DCS: 123" becomes "{DCS:123}", "L:X"
            // becomes "{L:X}", and "ZULU TIME" becomes "{A:ZULU TIME in number}".
            string sourceText = _txtSource.Text.Trim();
            if (sourceText.Length == 0)
            {
                sourceText = null;
            }
            else if (sourceText.IndexOf('{') < 0)
            {

                // Accept bare DCS:/B:/L:/A: sources (or a bare SimVar name) as a short form for {…}.
                sourceText = ((!sourceText.StartsWith("DCS:", StringComparison.OrdinalIgnoreCase)) ? ((!sourceText.StartsWith("B:", StringComparison.OrdinalIgnoreCase)) ? ((!sourceText.StartsWith("L:", StringComparison.OrdinalIgnoreCase)) ? ((!sourceText.StartsWith("A:", StringComparison.OrdinalIgnoreCase)) ? ("{A:" + sourceText + " in number}") : ("{A:" + sourceText.Substring(2).Trim() + " in number}")) : ("{L:" + sourceText.Substring(2).Trim() + "}")) : ("{B:" + sourceText.Substring(2).Trim() + "}")) : ("{DCS:" + sourceText.Substring(4).Trim() + "}"));
            }

            // Index 0 (Number), or -1 when nothing is selected, stores null instead of a key.
            int formatIndex = _cmbFormat.SelectedIndex;
            string displayFormat = ((formatIndex > 0 && formatIndex < FormatKeys.Length) ? FormatKeys[formatIndex] : null);
            // In add mode the name is uppercased, so "myVar" is stored as "MYVAR". Named values
            // are copied into a new list, and an empty list is stored as null.
            ResultDefinition = new HcVariableStore.HcVariableDefinition
            {
                Name = (_isEdit ? _txtName.Text.Trim() : name.ToUpperInvariant()),
                DefaultValue = defaultValue,
                MinValue = minValue,
                MaxValue = maxValue,
                WrapAround = _chkWrap.IsChecked == true,
                ShowPopup = _chkPopup.IsChecked == true,
                SourceExpression = sourceText,
                UpdateIntervalMs = updateIntervalMs,
                DisplayFormat = displayFormat,
                EnumEntries = ((_enumEntries.Count > 0) ? _enumEntries.Select((HcVariableStore.HcEnumEntry en) => new HcVariableStore.HcEnumEntry
                {
                    Label = en.Label,
                    Value = en.Value
                }).ToList() : null)
            };
            // A true DialogResult makes the caller's ShowDialog return true, which signals that
            // ResultDefinition is set.
            DialogResult = true;
            Close();
        }

        // Helps build the SimVar Source field instead of making the user memorize exact
        // name and unit strings.
        private void BtnBrowseSource_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SimVarPickerDialog pickerDialog = new SimVarPickerDialog(null, null)
                {
                    Owner = this
                };
                // Cancel or an empty selection leaves the source text unchanged.
                if (!pickerDialog.ShowDialog().GetValueOrDefault() || string.IsNullOrWhiteSpace(pickerDialog.SelectedVariable))
                {
                    return;
                }

                // An L: or A: prefix from the picker is stripped so the wrapper below does not
                // double it. For example, "A:PLANE ALTITUDE" with units "feet" becomes "{A:PLANE
                // ALTITUDE in feet}".
                string selectedName = pickerDialog.SelectedVariable.Trim();
                if (selectedName.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
                {
                    selectedName = selectedName.Substring(2).Trim();
                }
                else if (selectedName.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
                {
                    selectedName = selectedName.Substring(2).Trim();
                }

                // LVars are wrapped as {L:name} with no unit part.
                if (pickerDialog.IsLVar)
                {
                    InsertSourceReference("{L:" + selectedName + "}");
                    return;
                }

                // With no units chosen, "number" is used, matching the short form BtnOk_Click
                // builds.
                string unit = (string.IsNullOrWhiteSpace(pickerDialog.SelectedUnits) ? "number" : pickerDialog.SelectedUnits.Trim());
                InsertSourceReference("{A:" + selectedName + " in " + unit + "}");
            }
            catch (Exception ex)
            {
                // Any exception from opening or reading the picker is shown in a message instead
                // of escaping the click handler.
                MessageBox.Show(this, "Could not open the variable picker:\n\n" + ex.Message, "Browse", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        // Opens the DCS cockpit indicator picker and inserts the pick as {DCS:<key>}.
        private void BtnBrowseDcs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Views.ControlBindings.DCS.DcsIndicatorPickerDialog dcsDialog = new Views.ControlBindings.DCS.DcsIndicatorPickerDialog(null)
                {
                    Owner = this
                };
                if (!dcsDialog.ShowDialog().GetValueOrDefault() || string.IsNullOrWhiteSpace(dcsDialog.SelectedKey))
                {
                    return;
                }

                // A leading DCS: is stripped before wrapping; for example, "DCS:123" becomes
                // "{DCS:123}" and not "{DCS:DCS:123}".
                string selectedKey = dcsDialog.SelectedKey.Trim();
                if (selectedKey.StartsWith("DCS:", StringComparison.OrdinalIgnoreCase))
                {
                    selectedKey = selectedKey.Substring(4).Trim();
                }

                // A key that was only the prefix leaves nothing to insert, so the text stays
                // unchanged.
                if (selectedKey.Length == 0)
                {
                    return;
                }

                InsertSourceReference("{DCS:" + selectedKey + "}");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not open the DCS picker:\n\n" + ex.Message, "DCS", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        // An empty field, or a single simple {…} reference with nothing selected, is overwritten;
        // otherwise the reference is inserted at the cursor, replacing any selection, so
        // composed expressions are kept intact.
        private void InsertSourceReference(string reference)
        {
            string? current = _txtSource.Text ?? "";
            string? currentTrimmed = current.Trim();
            // Simple means the text starts with { and its first } is the last character. "{A:X in
            // feet}" is simple. "{DCS:1} * 2" is not, because its first } comes earlier, and "300
            // + {DCS:1}" is not, because it does not start with {.
            bool isSimpleBareReference = currentTrimmed.StartsWith("{") && currentTrimmed.EndsWith("}") && currentTrimmed.IndexOf('}') == currentTrimmed.Length - 1;
            if (currentTrimmed.Length == 0 || (isSimpleBareReference && _txtSource.SelectionLength == 0))
            {
                _txtSource.Text = reference;
                _txtSource.CaretIndex = reference.Length;
            }
            else
            {
                // The selection is clamped into the text bounds before slicing so Substring stays
                // in range. For example, with text "300 + " and the caret at 6, inserting
                // "{DCS:1}" gives "300 + {DCS:1}" with the caret at 13.
                int selStart = Math.Max(0, Math.Min(_txtSource.SelectionStart, current.Length));
                int selLength = Math.Max(0, Math.Min(_txtSource.SelectionLength, current.Length - selStart));
                _txtSource.Text = current.Substring(0, selStart) + reference + current.Substring(selStart + selLength);
                _txtSource.CaretIndex = selStart + reference.Length;
            }

            // Focus returns to the box so the user can keep typing after the inserted reference.
            _txtSource.Focus();
        }

        private void BtnAddEnum_Click(object sender, RoutedEventArgs e)
        {
            HcEnumEntryDialog entryDialog = new HcEnumEntryDialog(null)
            {
                Owner = this
            };
            // Only a confirmed, non-null entry is added. Duplicate labels are not checked here but
            // are rejected later by BtnOk_Click.
            if (entryDialog.ShowDialog().GetValueOrDefault() && entryDialog.ResultEntry != null)
            {
                _enumEntries.Add(entryDialog.ResultEntry);
            }
        }

        private void BtnRemoveEnum_Click(object sender, RoutedEventArgs e)
        {
            // With no selection, Remove does nothing.
            if (_lstEnums.SelectedItem is HcVariableStore.HcEnumEntry selected)
            {
                _enumEntries.Remove(selected);
            }
        }

        private void LstEnums_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_lstEnums.SelectedItem is not HcVariableStore.HcEnumEntry selected)
            {
                return;
            }

            HcEnumEntryDialog entryDialog = new HcEnumEntryDialog(selected)
            {
                Owner = this
            };
            if (entryDialog.ShowDialog().GetValueOrDefault() && entryDialog.ResultEntry != null)
            {
                // The entry's fields are changed in place. The collection itself did not change
                // and raises no CollectionChanged, so Items.Refresh redraws the list to show the
                // new label and value.
                selected.Label = entryDialog.ResultEntry.Label;
                selected.Value = entryDialog.ResultEntry.Value;
                _lstEnums.Items.Refresh();
            }
        }

        /// <summary>
        /// Keys stored in DisplayFormat, in the same order as the combo box items. The empty first
        /// key stands for Number and is stored as null.
        /// </summary>
        private static readonly string[] FormatKeys = ["", "hhmmss", "hhmm", "hhmmz", "hmm", "mmss"];

        /// <summary>
        /// The top margin defaults to 0 for the first label in a column; a small bottom margin
        /// separates each label from its field.
        /// </summary>
        private static TextBlock MakeLabel(string text, double topMargin = 0.0)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 12.0,
                Foreground = ThemePalette.Fg(220),
                Margin = new Thickness(0.0, topMargin, 0.0, 3.0)
            };
        }

        private static TextBox MakeTextBox()
        {
            return new TextBox
            {
                Background = ThemePalette.Bg(28, 30, 34),
                Foreground = ThemePalette.Fg(220),
                BorderBrush = ThemePalette.Line(64, 64, 64),
                Padding = new Thickness(6.0, 4.0, 6.0, 4.0)
            };
        }

        /// <summary>
        /// The primary style gives the OK button its distinct background and white text; all other
        /// buttons share the neutral colours.
        /// </summary>
        private static Button MakeButton(string text, bool primary)
        {
            return new Button
            {
                Content = text,
                Padding = new Thickness(12.0, 5.0, 12.0, 5.0),
                Margin = new Thickness(0.0, 0.0, 8.0, 0.0),
                Background = (primary ? ThemePalette.Bg(192, 64, 0) : ThemePalette.Bg(40, 42, 48)),
                Foreground = (primary ? Brushes.White : ThemePalette.Fg(255)),
                BorderBrush = ThemePalette.Line(64, 64, 64),
                BorderThickness = new Thickness(1.0)
            };
        }
    }
}
