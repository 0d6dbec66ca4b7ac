using System.Windows;
using HangarControl.Services.SimConnect;

namespace HangarControl.Views.ControlBindings;

/// <summary>Adds or edits one custom B:Event of an aircraft.</summary>
public class CustomBEventEditDialog : Window
{
    public CustomBEventStore.CustomBEvent? Result { get; private set; }

    public CustomBEventEditDialog(CustomBEventStore.CustomBEvent? existing)
    {
        var stack = DialogKit.Init(this, existing == null ? "Add B:Event" : "Edit B:Event");
        var name = DialogKit.Text(stack, "Name (B:…):", existing?.Name ?? "B:");
        var category = DialogKit.Text(stack, "Category:", existing?.Category ?? "Custom");
        var description = DialogKit.Text(stack, "Description:", existing?.Description);
        DialogKit.OkCancel(this, stack, () =>
        {
            var n = name.Text.Trim();
            if (n.Length <= 2 && n.StartsWith("B:", StringComparison.OrdinalIgnoreCase) || n.Length == 0)
            {
                MessageBox.Show(this, "Please enter the event name.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            if (!n.StartsWith("B:", StringComparison.OrdinalIgnoreCase)) n = "B:" + n;
            Result = new CustomBEventStore.CustomBEvent
            {
                Name = n,
                Category = string.IsNullOrWhiteSpace(category.Text) ? "Custom" : category.Text.Trim(),
                Description = description.Text.Trim()
            };
            return true;
        });
    }
}
