/*
 * A modal picker for a toggle trigger. Each of the four trigger buttons stores its ToggleTrigger
 * in SelectedTrigger and sets DialogResult to true, which closes a window shown with ShowDialog
 * and makes that call return true. Cancel sets DialogResult to false. SelectedTrigger then keeps
 * the enum's default value, so callers should read it only after ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Controls;

namespace HangarControl.Views.AppHangar;

public partial class TriggerTypeSelectionDialog : Window
{
    /// <summary>
    /// Written only by the trigger button handlers, just before the dialog closes with a true
    /// result.
    /// </summary>
    public HangarControl.Models.AppHangar.LaunchableApp.ToggleTrigger SelectedTrigger { get; private set; }

    public TriggerTypeSelectionDialog()
    {
        InitializeComponent();
    }

    private void BtnShortPress_Click(object sender, RoutedEventArgs e)
    {
        SelectedTrigger = HangarControl.Models.AppHangar.LaunchableApp.ToggleTrigger.ShortPress;
        DialogResult = true;
    }

    private void BtnLongPress_Click(object sender, RoutedEventArgs e)
    {
        SelectedTrigger = HangarControl.Models.AppHangar.LaunchableApp.ToggleTrigger.LongPress;
        DialogResult = true;
    }

    private void BtnOnRelease_Click(object sender, RoutedEventArgs e)
    {
        SelectedTrigger = HangarControl.Models.AppHangar.LaunchableApp.ToggleTrigger.OnRelease;
        DialogResult = true;
    }

    private void BtnWhileHeld_Click(object sender, RoutedEventArgs e)
    {
        SelectedTrigger = HangarControl.Models.AppHangar.LaunchableApp.ToggleTrigger.WhileHeld;
        DialogResult = true;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
