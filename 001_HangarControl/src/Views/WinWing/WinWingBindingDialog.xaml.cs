/*
 * Edits or picks one WinWing display binding. When TargetKey is set before the window loads,
 * OnLoaded copies the active profile's stored binding for that key into the form. BtnSave_Click
 * checks the form, writes a DisplayBinding to WinWingBindingsStore, asks WinWingRuntime to reload
 * the profile and closes with a true result. Separately, choosing an item in BindingList or
 * BindingTree sets SelectedBinding, which OK or Enter accept. Closing by OK, Cancel, Escape, Enter
 * or Save goes through SafeClose, which works whether or not the dialog was shown with ShowDialog.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using HangarControl.Services;
using HangarControl.Services.WinWing;
using HangarControl.Views.ControlBindings;

namespace HangarControl.Views.WinWing
{
    public partial class WinWingBindingDialog : Window
    {
        /// <summary>
        /// Last item chosen in BindingList or BindingTree, read by the caller after the dialog
        /// closes; while it is null, Accept and Enter do nothing.
        /// </summary>
        public object SelectedBinding { get; private set; }

        /// <summary>
        /// Slot the binding belongs to; it must be set before the window loads for the stored
        /// binding to be prefilled, and saving refuses a blank key.
        /// </summary>
        public string TargetKey { get; set; }

        public WinWingBindingDialog()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            PreviewKeyDown += OnPreviewKeyDown;
        }

        /// <summary>
        /// Controls are found with FindName, so any the markup lacks are simply not wired. The
        /// prefill then stops quietly at the first missing piece: a blank TargetKey, no active
        /// profile or no stored binding.
        /// </summary>
        private void OnLoaded(object s, RoutedEventArgs e)
        {
            if (FindName("BtnClose") is Button closeButton)
            {
                // Closes without setting a result, so ShowDialog returns false just as with
                // Cancel.
                closeButton.Click += (_, __) => Close();
            }

            if (FindName("BtnCancel") is Button cancelButton)
            {
                cancelButton.Click += (_, __) => Cancel();
            }

            if (FindName("BtnOK") is Button okButton)
            {
                okButton.Click += (_, __) => Accept();
            }

            if (FindName("TitleBar") is FrameworkElement titleBar)
            {
                // DragMove throws InvalidOperationException unless the left button is down; the
                // state check and the empty catch keep such a click from escaping the handler.
                titleBar.MouseLeftButtonDown += (_, me) =>
                {
                    if (me.ButtonState == MouseButtonState.Pressed)
                    {
                        try
                        {
                            DragMove();
                        }
                        catch
                        {
                        }
                    }
                };
            }

            if (FindName("BindingList") is ListBox bindingList)
            {
                bindingList.SelectionChanged += (_, __) => SelectedBinding = bindingList.SelectedItem;
            }

            if (FindName("BindingTree") is TreeView bindingTree)
            {
                bindingTree.SelectedItemChanged += (_, __) => SelectedBinding = bindingTree.SelectedItem;
            }

            if (string.IsNullOrWhiteSpace(TargetKey))
            {
                return;
            }

            // An exception while reading the store ends the prefill and is swallowed, and fields
            // already filled keep their new text.
            try
            {
                var profile = new ProfileStore().GetActiveProfile();
                if (profile == null)
                {
                    return;
                }

                var store = new WinWingBindingsStore();
                var binding = store.GetDisplayBinding(profile.Id, TargetKey);
                if (binding == null)
                {
                    return;
                }

                SourceNameText.Text = binding.SourceName ?? "";
                UnitsText.Text = binding.Units ?? "";
                MultiplierText.Text = binding.Multiplier.ToString(CultureInfo.InvariantCulture);
                OffsetText.Text = binding.Offset.ToString(CultureInfo.InvariantCulture);
                // With no stored threshold, the box keeps the text the markup gave it.
                if (binding.Threshold.HasValue)
                {
                    ThresholdText.Text = binding.Threshold.Value.ToString(CultureInfo.InvariantCulture);
                }

                // Items are matched by Tag text, ignoring case, so a stored "lvar" selects an item
                // tagged "LVar"; if none match, the selection is unchanged.
                for (int i = 0; i < SourceTypeCombo.Items.Count; i++)
                {
                    if (SourceTypeCombo.Items[i] is ComboBoxItem item &&
                        string.Equals(item.Tag?.ToString(), binding.SourceType, StringComparison.OrdinalIgnoreCase))
                    {
                        SourceTypeCombo.SelectedIndex = i;
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void BtnCancel_Click(object s, RoutedEventArgs e)
        {
            SafeClose(false);
        }

        private void BtnSave_Click(object s, RoutedEventArgs e)
        {
            // Falls back to "SimVar" when nothing is selected or the selected item's Tag is not a
            // string.
            string sourceType = (SourceTypeCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "SimVar";
            string sourceName = SourceNameText.Text?.Trim() ?? "";
            string units = UnitsText.Text?.Trim();

            if (string.IsNullOrWhiteSpace(TargetKey))
            {
                MessageBox.Show(this, "Missing target slot.", "Save Binding", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A source name is required only for SimVar and LVar; other source types can be saved
            // with a blank name.
            if ((sourceType.Equals("SimVar", StringComparison.OrdinalIgnoreCase) ||
                 sourceType.Equals("LVar", StringComparison.OrdinalIgnoreCase)) &&
                string.IsNullOrWhiteSpace(sourceName))
            {
                MessageBox.Show(this, "Select a source " + sourceType + ".", "Save Binding", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Unparsable fields fall back, so a multiplier of "abc" becomes 1 and an empty offset
            // becomes 0.
            double multiplier = ParseOrDefault(MultiplierText, 1d);
            double offset = ParseOrDefault(OffsetText, 0d);
            double? threshold = null;
            // The threshold is kept only while its panel is visible and the text parses; otherwise
            // null is stored even if the box holds a number.
            if (ThresholdPanel.Visibility == Visibility.Visible &&
                double.TryParse(ThresholdText.Text?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double thresholdValue))
            {
                threshold = thresholdValue;
            }

            var binding = new WinWingBindingsStore.DisplayBinding
            {
                TargetKey = TargetKey,
                SourceType = sourceType,
                SourceName = sourceName,
                Units = string.IsNullOrWhiteSpace(units) ? null : units,
                Multiplier = multiplier,
                Offset = offset,
                Threshold = threshold
            };

            var profile = new ProfileStore().GetActiveProfile();
            if (profile == null)
            {
                MessageBox.Show(this, "No active profile found. Please select a profile first.", "Save Binding", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Guid profileId = profile.Id;
            var store = new WinWingBindingsStore();
            // The reload runs only after the write succeeded. If either call throws, the error is
            // shown and the dialog stays open with its input.
            try
            {
                store.SetDisplayBinding(profileId, binding);
                WinWingRuntime.Instance.ReloadBindingsForProfile(profileId);
                SafeClose(true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Failed to save binding: " + ex.Message, "Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnPickSource_Click(object s, RoutedEventArgs e)
        {
            // Picked values overwrite the form only when non-blank. A confirmed pick switches the
            // source type to the SimVar item when one exists.
            var picker = new SimVarPickerDialog(null, null) { Owner = this };
            if (picker.ShowDialog() != true)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(picker.SelectedSimVar))
            {
                SourceNameText.Text = picker.SelectedSimVar;
            }

            if (!string.IsNullOrWhiteSpace(picker.SelectedUnits))
            {
                UnitsText.Text = picker.SelectedUnits;
            }

            for (int i = 0; i < SourceTypeCombo.Items.Count; i++)
            {
                if (SourceTypeCombo.Items[i] is ComboBoxItem item &&
                    string.Equals(item.Tag?.ToString(), "SimVar", StringComparison.OrdinalIgnoreCase))
                {
                    SourceTypeCombo.SelectedIndex = i;
                    return;
                }
            }
        }

        private void SourceTypeCombo_SelectionChanged(object s, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Escape cancels at any time. Enter accepts only once a list or tree item is selected;
        /// otherwise the key is left for the focused control.
        /// </summary>
        private void OnPreviewKeyDown(object s, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Cancel();
                e.Handled = true;
            }

            if (e.Key == Key.Enter && SelectedBinding != null)
            {
                Accept();
                e.Handled = true;
            }
        }

        private void Accept()
        {
            if (SelectedBinding != null)
            {
                SafeClose(true);
            }
        }

        private void Cancel()
        {
            SafeClose(false);
        }

        /// <summary>
        /// Setting DialogResult throws InvalidOperationException when the window was not shown with
        /// ShowDialog. The catch lets the same path close a modeless window, where the result is
        /// dropped.
        /// </summary>
        private void SafeClose(bool? result)
        {
            try
            {
                DialogResult = result;
            }
            catch (InvalidOperationException)
            {
            }

            Close();
        }

        /// <summary>
        /// Uses the invariant culture and NumberStyles.Float, which accept surrounding spaces, a
        /// sign, a decimal point and an exponent. So "1.5e2" gives 150, while "1,5" or null text
        /// gives defaultValue.
        /// </summary>
        internal static double ParseOrDefault(TextBox textBox, double defaultValue)
        {
            if (!double.TryParse(textBox.Text?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
            {
                return defaultValue;
            }

            return value;
        }
    }
}
