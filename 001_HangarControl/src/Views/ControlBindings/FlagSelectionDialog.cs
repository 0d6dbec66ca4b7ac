using System.Windows;
using System.Windows.Controls;
using HangarControl.Services.ControlBindings;

namespace HangarControl.Views.ControlBindings;

/// <summary>Picks one of the defined flags (or keeps a typed name).</summary>
public class FlagSelectionDialog : Window
{
    public string? SelectedFlagName { get; private set; }

    public FlagSelectionDialog(string? currentFlagName)
    {
        var stack = DialogKit.Init(this, "Select Flag", 340);
        var names = new FlagStore().LoadAll().Select(f => f.Name).Where(n => !string.IsNullOrWhiteSpace(n)).OrderBy(n => n).ToList();
        var list = DialogKit.Row(stack, names.Count == 0 ? "No flags defined yet: type a name." : "Flags:", new ListBox { Height = 200, ItemsSource = names });
        var txt = DialogKit.Text(stack, "Flag name:", currentFlagName);
        list.SelectedItem = names.FirstOrDefault(n => n.Equals(currentFlagName, StringComparison.OrdinalIgnoreCase));
        list.SelectionChanged += (_, _) => { if (list.SelectedItem is string s) txt.Text = s; };
        list.MouseDoubleClick += (_, _) => { if (list.SelectedItem is string s) { SelectedFlagName = s; DialogResult = true; } };
        DialogKit.OkCancel(this, stack, () =>
        {
            if (string.IsNullOrWhiteSpace(txt.Text)) return false;
            SelectedFlagName = txt.Text.Trim();
            return true;
        });
    }
}
