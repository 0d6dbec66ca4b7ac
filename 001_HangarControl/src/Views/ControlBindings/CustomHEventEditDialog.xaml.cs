/*
 * Collects the name, description and category of one custom H:event, either blank for a new entry
 * or prefilled from an existing one. On save it builds a new CustomHEvent in Result for the caller
 * to store; the existing object is never modified, and Result stays null if the user cancels.
 */
using System;
using System.Windows;
using HangarControl.Services.SimConnect;

namespace HangarControl.Views.ControlBindings
{
    public partial class CustomHEventEditDialog : Window
    {
        public CustomHEventStore.CustomHEvent? Result { get; private set; }

        public CustomHEventEditDialog(CustomHEventStore.CustomHEvent? existing)
        {
            InitializeComponent();

            if (existing is not null)
            {
                TxtName.Text = existing.Name;
                TxtDescription.Text = existing.Description;
                TxtCategory.Text = existing.Category;
                Title = "Edit Custom H:Event";
            }
            else
            {
                Title = "Add Custom H:Event";
            }

            TxtName.Focus();
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Whitespace-only names are rejected, and focus returns to the name box.
            var name = TxtName.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show(this,
                    "Event name cannot be empty.",
                    "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtName.Focus();
                return;
            }

            // The prefix is added only when missing, checked case-insensitively: "Panel_Btn"
            // becomes "H:Panel_Btn", while "h:Panel_Btn" stays as typed.
            if (!name.StartsWith("H:", StringComparison.OrdinalIgnoreCase))
                name = "H:" + name;

            // A blank category becomes "Custom"; the description is trimmed.
            Result = new CustomHEventStore.CustomHEvent
            {
                Name = name,
                Description = TxtDescription.Text?.Trim() ?? "",
                Category = string.IsNullOrWhiteSpace(TxtCategory.Text) ? "Custom" : TxtCategory.Text.Trim()
            };

            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
