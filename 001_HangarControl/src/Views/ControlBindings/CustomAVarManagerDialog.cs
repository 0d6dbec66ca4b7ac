using System.Windows;
using System.Windows.Controls;
using HangarControl.Services.SimConnect;

namespace HangarControl.Views.ControlBindings;

/// <summary>Lists, adds and removes the custom A: variables of one aircraft. True when something changed.</summary>
public class CustomAVarManagerDialog : Window
{
    private readonly string _aircraftTitle;
    private readonly List<CustomAVarStore.CustomAVar> _vars;
    private readonly ListBox _list = new() { Height = 200 };
    private bool _changed;

    public CustomAVarManagerDialog(string aircraftTitle)
    {
        _aircraftTitle = aircraftTitle;
        _vars = CustomAVarStore.LoadForAircraft(aircraftTitle);
        var stack = DialogKit.Init(this, "Custom A: Variables – " + aircraftTitle, 460);
        stack.Children.Add(_list);
        var name = DialogKit.Text(stack, "Name (A:…):", "A:");
        var units = DialogKit.Text(stack, "Units:", "number");
        var description = DialogKit.Text(stack, "Description:");
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        var add = new Button { Content = "Add", MinWidth = 70, Margin = new Thickness(0, 0, 6, 0) };
        var remove = new Button { Content = "Remove Selected", MinWidth = 70 };
        bar.Children.Add(add);
        bar.Children.Add(remove);
        stack.Children.Add(bar);
        add.Click += (_, _) =>
        {
            var n = name.Text.Trim();
            if (n.Length == 0 || n.Equals("A:", StringComparison.OrdinalIgnoreCase)) return;
            if (!n.StartsWith("A:", StringComparison.OrdinalIgnoreCase)) n = "A:" + n;
            _vars.RemoveAll(v => v.Name.Equals(n, StringComparison.OrdinalIgnoreCase));
            _vars.Add(new CustomAVarStore.CustomAVar { Name = n, Units = units.Text.Trim(), Description = description.Text.Trim() });
            Save();
        };
        remove.Click += (_, _) =>
        {
            if (_list.SelectedIndex < 0) return;
            _vars.RemoveAt(_list.SelectedIndex);
            Save();
        };
        DialogKit.OkCancel(this, stack, () => true, "Close");
        Closing += (_, _) => { if (DialogResult == null && _changed) DialogResult = true; };
        Refresh();
    }

    private void Save()
    {
        CustomAVarStore.SaveForAircraft(_aircraftTitle, _vars);
        _changed = true;
        Refresh();
    }

    private void Refresh() => _list.ItemsSource = _vars.Select(v => $"{v.Name}  [{v.Units}]  {v.Description}").ToList();
}
