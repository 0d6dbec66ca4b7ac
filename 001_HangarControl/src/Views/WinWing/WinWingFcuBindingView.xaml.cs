/*
 * A user control for an FCU panel whose displays, buttons and knob menu items open a binding
 * dialog for the target key stored in each element's Tag. All three click handlers lead to
 * OpenBindingFor, which builds a modal WinWingBindingDialog owned by the hosting window and labels
 * it with a readable name from GetFriendlyName. After the dialog it calls the refresh hook only
 * when the dialog returns true. Parent windows must call SetDevice before ApplyBinding, because
 * ApplyBinding returns at once while CurrentDevice is null. UpdateDisplay writes device state into
 * the four LCD text blocks on the UI thread, and GetAllBindableControls lists keys in the three
 * formats GetFriendlyName parses.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using HangarControl.Services.WinWing;

namespace HangarControl.Views.WinWing
{
    public partial class WinWingFcuBindingView : UserControl
    {
        public WinWingFcuBindingView()
        {
            InitializeComponent();
            Loaded += OnViewLoaded;
        }

        private void OnViewLoaded(object sender, RoutedEventArgs e)
        {
        }

        private void OnDisplayClicked(object sender, RoutedEventArgs e)
        {
            // A Tag that is not a string, or is blank, opens nothing, but the event is still
            // marked handled so it stops routing.
            if (sender is FrameworkElement element && element.Tag is string targetKey)
            {
                if (!string.IsNullOrWhiteSpace(targetKey))
                {
                    OpenBindingFor(targetKey);
                }
            }
            e.Handled = true;
        }

        /* Handle button clicks */
        private void OnButtonClicked(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is string targetKey)
            {
                if (!string.IsNullOrWhiteSpace(targetKey))
                {
                    OpenBindingFor(targetKey);
                    e.Handled = true;
                    return;
                }
            }
            e.Handled = true;
        }

        private void OnRotaryAction(object sender, RoutedEventArgs e)
        {
            // Unlike the other handlers, this one marks the event handled only when a binding was
            // opened, so a blank tag lets the click keep routing.
            if (sender is MenuItem menuItem && menuItem.Tag is string targetKey)
            {
                if (!string.IsNullOrWhiteSpace(targetKey))
                {
                    OpenBindingFor(targetKey);
                    e.Handled = true;
                }
            }
        }

        private void OpenBindingFor(string targetKey)
        {
            try
            {
                // Window.GetWindow returns null when the control is not hosted in a window, and
                // the dialog then has no owner.
                var dialog = new WinWingBindingDialog
                {
                    Owner = Window.GetWindow(this),
                    TargetKey = targetKey
                };

                // Set friendly display name in dialog
                var displayAddress = dialog.FindName("DisplayAddressText") as TextBlock;
                // FindName searches the dialog's namescope; if the element is missing, the label
                // keeps the dialog's own text.
                if (displayAddress != null)
                {
                    displayAddress.Text = GetFriendlyName(targetKey);
                }

                // ShowDialog blocks until the dialog closes and returns a nullable bool, and only
                // true triggers the refresh.
                var result = dialog.ShowDialog();
                if (result == true)
                {
                    // Binding was saved, refresh the display
                    RefreshBindingDisplay(targetKey);
                }
            }
            catch (Exception ex)
            {
                // Any exception while building or showing the dialog is shown to the user instead
                // of propagating out of the click handler.
                MessageBox.Show($"Failed to open binding dialog: {ex.Message}", "Binding Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private string GetFriendlyName(string targetKey)
        {
            // Examples: "display:spd" gives "SPD Display", "button:spd_mach" gives "SPD MACH
            // Button", and "HDG_KNOB|Push" gives "HDG Encoder - Push".
            if (string.IsNullOrWhiteSpace(targetKey)) return "Unknown";

            // Display targets (LCD screens)
            if (targetKey.StartsWith("display:", StringComparison.OrdinalIgnoreCase))
            {
                // Replace removes every occurrence of the text, not only the leading prefix.
                var name = targetKey.Replace("display:", "").ToUpperInvariant();
                return $"{name} Display";
            }

            // Button targets
            if (targetKey.StartsWith("button:", StringComparison.OrdinalIgnoreCase))
            {
                var button = targetKey.Replace("button:", "")
                                     .Replace("_", " ")
                                     .ToUpperInvariant();
                return $"{button} Button";
            }

            // Rotary encoder targets (e.g., "SPD_KNOB|RotateLeft")
            if (targetKey.Contains("|"))
            {
                var parts = targetKey.Split('|');
                // A key with more than one '|', such as "A|B|C", splits into more than two parts
                // and falls through to be returned unchanged.
                if (parts.Length == 2)
                {
                    // Stripping "_KNOB" turns "SPD_KNOB" into "SPD"; the action text is kept as
                    // written.
                    var encoder = parts[0].Replace("_KNOB", "").ToUpperInvariant();
                    var action = parts[1];
                    return $"{encoder} Encoder - {action}";
                }
            }

            // Fallback to raw key
            return targetKey;
        }

        private void RefreshBindingDisplay(string targetKey)
        {
        }

        // --- Public API for parent windows ---

        public object? CurrentDevice { get; private set; }

        public void SetDevice(object device)
        {
            CurrentDevice = device;
            
            // Register this device as active
            WinWingRuntime.Instance.SetActiveDevice(device);
        }

        public void ApplyBinding(object binding)
        {
            // Both guards return silently, so callers get no signal that nothing was applied.
            if (CurrentDevice == null) return;

            if (binding == null) return;

            // Any exception from reaching the runtime or refreshing is swallowed.
            try
            {
                var wwService = WinWingRuntime.Instance;
                
                // Refresh all display labels after binding applied
                RefreshAllDisplays(); 
            }
            catch (Exception) 
            {
            }
        }

        private void RefreshAllDisplays()
        {
        }

        /// <summary>
        /// Updates an LCD display in this view based on device state events
        /// </summary>
        public void UpdateDisplay(string displayKey, string value)
        {
            // A blank key or value leaves the display untouched, so an empty string cannot clear a
            // display.
            if (string.IsNullOrWhiteSpace(displayKey) || string.IsNullOrWhiteSpace(value)) return;
            
            // Dispatcher.Invoke runs the update synchronously on the UI thread, so device event
            // threads can set Text, and the calling thread blocks until it is done.
            Dispatcher.Invoke(() =>
            {
                try
                {
                    // Lowercasing lets "DISPLAY:SPD" and "Spd" both match, with or without the
                    // prefix; keys that match no display are ignored.
                    var key = displayKey.ToLowerInvariant();
                    
                    // Update SPD display
                    if ((key == "display:spd" || key == "spd") && SpdDisplay != null)
                    {
                        SpdDisplay.Text = value;
                    }
                    // Update HDG display
                    else if ((key == "display:hdg" || key == "hdg") && HdgDisplay != null)
                    {
                        HdgDisplay.Text = value;
                    }
                    // Update ALT display
                    else if ((key == "display:alt" || key == "alt") && AltDisplay != null)
                    {
                        AltDisplay.Text = value;
                    }
                    // Update VS display
                    else if ((key == "display:vs" || key == "vs") && VsDisplay != null)
                    {
                        VsDisplay.Text = value;
                    }
                }
                catch (Exception)
                {
                    // Non-critical display update error
                }
            });
        }

        /// <summary>
        /// Gets all controls that can be bound (displays, buttons, encoders)
        /// </summary>
        public string[] GetAllBindableControls()
        {
            // These keys follow the display:, button: and KNOB|action formats that GetFriendlyName
            // turns into labels.
            var controls = new System.Collections.Generic.List<string>
            {
                // Displays
                "display:spd",
                "display:hdg", 
                "display:alt",
                "display:vs",
                
                // Buttons
                "button:spd_mach",
                "button:hdg_trk",
                "button:metric_alt",
                "button:alt_100",
                "button:alt_1000",
                "button:loc",
                "button:ap1",
                "button:ap2",
                "button:athr",
                "button:exped",
                "button:appr",

                // Rotary Encoder Actions
                "SPD_KNOB|RotateLeft",
                "SPD_KNOB|RotateRight",
                "SPD_KNOB|Push",
                "SPD_KNOB|Pull",
                "HDG_KNOB|RotateLeft",
                "HDG_KNOB|RotateRight",
                "HDG_KNOB|Push",
                "HDG_KNOB|Pull",
                "ALT_KNOB|RotateLeft",
                "ALT_KNOB|RotateRight",
                "ALT_KNOB|Push",
                "ALT_KNOB|Pull",
                "VS_KNOB|RotateLeft",
                "VS_KNOB|RotateRight",
                "VS_KNOB|Push",
                "VS_KNOB|Pull"
            };
            // A new array is built on every call, so callers may change it freely.
            return controls.ToArray();
        }
    }
}
