/*
 * Modal confirmation dialog shown before an exported device configuration is imported onto a
 * target device. The constructor fills the source and target panels from the DeviceExportData. For
 * joysticks it also deserializes the stored button and axis binding JSON, but only to count
 * entries for the summary. The import, cancel and close buttons just set DialogResult, so the
 * caller performs the actual import.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using HangarControl.Services.ControlBindings;
using static HangarControl.Services.ControlBindings.DeviceExportService;

namespace HangarControl.Views.ControlBindings
{
    public partial class DeviceImportDialog : Window
    {
        public DeviceImportDialog(DeviceExportData importData, string targetDeviceName)
        {
            InitializeComponent();

            // Populate source info
            SourceDeviceText.Text = importData.DeviceName;
            // A blank or whitespace-only description hides its field entirely instead of showing
            // an empty line.
            if (!string.IsNullOrWhiteSpace(importData.UserDescription))
            {
                SourceDescriptionText.Text = importData.UserDescription;
            }
            else
            {
                SourceDescriptionText.Visibility = Visibility.Collapsed;
            }

            // The stored UTC timestamp is converted to local time and shown in the general short
            // date/time format.
            ExportDateText.Text = $"Exported: {importData.ExportedUtc.ToLocalTime():g}";

            // Populate target info
            TargetDeviceText.Text = targetDeviceName;

            // Calculate import summary based on device type
            var summaryParts = new List<string>();
            
            // Only joystick exports get a binding summary; for any other device type the list
            // stays empty and the summary text is blank.
            if (importData.DeviceType == DeviceType.Joystick)
            {
                int buttonCount = 0;
                int axisCount = 0;
                
                if (!string.IsNullOrEmpty(importData.ButtonBindingsJson))
                {
                    try
                    {
                        var json = importData.ButtonBindingsJson;
                        // Property names match case-insensitively, and enum values are accepted as
                        // their string names.
                        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                        options.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
                        var bindings = JsonSerializer.Deserialize<List<ButtonBindingStore.ButtonBinding>>(json, options);
                        // A null result counts as zero; if deserialization throws, the count also
                        // stays zero, as if no bindings were stored.
                        buttonCount = bindings?.Count ?? 0;
                    }
                    catch { }
                }

                if (!string.IsNullOrEmpty(importData.AxisBindingsJson))
                {
                    try
                    {
                        var json = importData.AxisBindingsJson;
                        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                        options.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
                        var bindings = JsonSerializer.Deserialize<List<AxisBindingStore.AxisBinding>>(json, options);
                        axisCount = bindings?.Count ?? 0;
                    }
                    catch { }
                }

                if (buttonCount > 0)
                    summaryParts.Add($"  • {buttonCount} button binding(s)");
                if (axisCount > 0)
                    summaryParts.Add($"  • {axisCount} axis binding(s)");
                
                // When neither list yields entries, whether absent, empty or unreadable, a single
                // placeholder line is shown instead.
                if (buttonCount == 0 && axisCount == 0)
                    summaryParts.Add("  • Device configuration (no bindings found)");
            }
            
            ImportSummaryText.Text = string.Join("\n", summaryParts);
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Allow dragging the window by the title bar
            if (e.ClickCount == 1)
            {
                DragMove();
            }
        }

        /// <summary>
        /// This only signals confirmation; the dialog itself applies nothing.
        /// </summary>
        private void BtnImport_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
