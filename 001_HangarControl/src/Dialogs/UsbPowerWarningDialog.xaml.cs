/*
 * Shows a warning window about USB power settings and returns the user's choice to whoever opened
 * it. OK closes the window and records the "don't show again" checkbox in DontShowAgain for the
 * caller to read. Optimize Now first needs administrator rights; without them it offers an
 * elevated restart and shuts this instance down if that restart launches. With rights, it applies
 * the settings through UsbPowerManager and reports the outcome.
 */
using System;
using System.Windows;
using HangarControl.Services;
using HangarControl.Views;

namespace HangarControl.Dialogs;

public partial class UsbPowerWarningDialog : Window
{
    /// <summary>
    /// Set only when the window closes through OK or a successful optimization; any other way of
    /// closing leaves it false.
    /// </summary>
    public bool DontShowAgain { get; private set; }

    public UsbPowerWarningDialog()
    {
        InitializeComponent();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool because a checkbox can be indeterminate, and that state
        // counts as unchecked.
        DontShowAgain = DontShowAgainCheckBox.IsChecked ?? false;
        // On a window opened with ShowDialog, a true DialogResult makes ShowDialog return true to
        // the caller.
        DialogResult = true;
        Close();
    }

    private void OptimizeNowButton_Click(object sender, RoutedEventArgs e)
    {
        // Check if running as admin
        if (!UsbPowerManager.IsRunningAsAdmin())
        {
            var result = CustomMessageBox.Show(
                this,
                "Administrator privileges are required to modify Windows power settings.\n\n" +
                "Would you like to restart HangarControl as administrator? It will reopen with elevated access so the fix can be applied.",
                "Administrator Required",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                if (UsbPowerManager.RestartAsAdmin())
                {
                    // Exits only when UsbPowerManager reports that the elevated relaunch started;
                    // otherwise this instance keeps running and the user is told to elevate by
                    // hand.
                    Application.Current.Shutdown();
                }
                else
                {
                    CustomMessageBox.Show(
                        this,
                        "Failed to restart as administrator. Please right-click HangarControl.exe and select 'Run as administrator'.",
                        "Restart Failed",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            // Returns whatever the user answered, so settings are never applied without admin
            // rights and DontShowAgain is not recorded on this path.
            return;
        }

        // Both failure paths, a false return carrying error text and a thrown exception, restore
        // the button's state and label so the user can try again.
        try
        {
            // Disable the button and show progress
            OptimizeNowButton.IsEnabled = false;
            OptimizeNowButton.Content = "Applying...";

            // Apply the optimizations
            if (UsbPowerManager.ApplyOptimizedSettings(out var error))
            {
                CustomMessageBox.Show(
                    this,
                    "USB power settings have been optimized successfully.\n\n" +
                    "Your USB devices should no longer disconnect unexpectedly.\n\n" +
                    "Note: Some changes may require a system restart to take full effect.",
                    "Success",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Success records the checkbox and closes the window the same way OK does.
                DontShowAgain = DontShowAgainCheckBox.IsChecked ?? false;
                DialogResult = true;
                Close();
            }
            else
            {
                CustomMessageBox.Show(
                    this,
                    $"Failed to apply USB optimizations:\n\n{error}\n\n" +
                    "Check the application logs for more details.",
                    "Optimization Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                // Re-enable button
                OptimizeNowButton.IsEnabled = true;
                OptimizeNowButton.Content = "Optimize Now";
            }
        }
        catch (Exception ex)
        {
            CustomMessageBox.Show(
                this,
                $"An error occurred while optimizing USB settings:\n\n{ex.Message}",
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            // Re-enable button
            OptimizeNowButton.IsEnabled = true;
            OptimizeNowButton.Content = "Optimize Now";
        }
    }
}
