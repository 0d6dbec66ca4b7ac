/*
 * Asks which kind of button press should toggle a window, optionally warning that the button
 * already has a binding in a named profile that takes priority. OK maps the checked radio button
 * to SelectedTrigger and closes with a true result. Clear asks for confirmation and, on yes, also
 * closes with true but sets Tag to "CLEAR", so callers must check Tag before reading the trigger.
 * Cancel closes with false.
 */
using System.Windows;
using HangarControl.Models.AppHangar;
using ToggleTrigger = HangarControl.Models.AppHangar.LaunchableApp.ToggleTrigger;

namespace HangarControl.Views.AppHangar
{
    public partial class TriggerSelectionDialog : Window
    {
        public ToggleTrigger SelectedTrigger { get; private set; }

        public TriggerSelectionDialog(string? conflictProfile = null)
        {
            InitializeComponent();

            // A null or empty conflictProfile leaves the banner and its text untouched.
            if (!string.IsNullOrEmpty(conflictProfile))
            {
                WarningBanner.Visibility = Visibility.Visible;
                TxtWarning.Text = $"This button is already bound in ControlBindings profile \"{conflictProfile}\". ControlBindings will take priority.";
            }
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // If no radio button is checked, SelectedTrigger keeps the enum's default value.
            if (RbShortPress.IsChecked == true)
                SelectedTrigger = ToggleTrigger.ShortPress;
            else if (RbLongPress.IsChecked == true)
                SelectedTrigger = ToggleTrigger.LongPress;
            else if (RbOnRelease.IsChecked == true)
                SelectedTrigger = ToggleTrigger.OnRelease;
            else if (RbWhileHeld.IsChecked == true)
                SelectedTrigger = ToggleTrigger.WhileHeld;

            DialogResult = true;
            Close();
        }

        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            if (CustomMessageBox.Show(Window.GetWindow(this), "Remove this window toggle binding?", "Clear Binding",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                this.Tag = "CLEAR";
                DialogResult = true;
                Close();
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
