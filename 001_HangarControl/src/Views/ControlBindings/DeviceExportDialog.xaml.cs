/*
 * Modal dialog that shows which device is being exported, with a summary of its binding counts,
 * and collects an optional description. Callers read UserDescription and DeviceName after the
 * dialog returns true.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Input;

namespace HangarControl.Views.ControlBindings
{
    public partial class DeviceExportDialog : Window
    {
        public string UserDescription { get; private set; } = string.Empty;
        public string DeviceName { get; private set; } = string.Empty;

        public DeviceExportDialog(string deviceName, int buttonCount = 0, int axisCount = 0)
        {
            InitializeComponent();

            DeviceName = deviceName;
            DeviceNameText.Text = deviceName;

            // Update summary
            var summaryParts = "This will export:\n";
            // Counts of zero or less are left out, and a placeholder line stands in only when both
            // are zero; for example, 3 buttons and 0 axes yields just the button line.
            if (buttonCount > 0)
                summaryParts += $"  • {buttonCount} button binding(s)\n";
            if (axisCount > 0)
                summaryParts += $"  • {axisCount} axis binding(s)\n";
            if (buttonCount == 0 && axisCount == 0)
                summaryParts += "  • Current device configuration (no bindings configured yet)\n";
            summaryParts += "\nYou can share this file with others or use it to quickly configure another profile.";
            SummaryText.Text = summaryParts;

            // Focus on description field
            DescriptionText.Focus();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Allow dragging the window by the title bar
            if (e.ClickCount == 1)
            {
                DragMove();
            }
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            // Null text becomes an empty string, and surrounding whitespace is trimmed before the
            // value is published.
            UserDescription = DescriptionText.Text?.Trim() ?? string.Empty;
            // Setting DialogResult makes ShowDialog return true here; the cancel and close buttons
            // both report false.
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
