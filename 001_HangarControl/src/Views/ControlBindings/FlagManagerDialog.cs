using System.Windows;
using System.Windows.Controls;
using HangarControl.Services.ControlBindings;

namespace HangarControl.Views.ControlBindings;

/// <summary>Lists the flags and adds, edits (FlagEditDialog) or deletes them.</summary>
public class FlagManagerDialog : Window
{
    private readonly FlagStore _store = new();
    private readonly ListBox _list = new() { Height = 240, DisplayMemberPath = nameof(FlagStore.FlagDefinition.Name) };

    public FlagManagerDialog()
    {
        var stack = DialogKit.Init(this, "Flags", 380);
        stack.Children.Add(_list);
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        foreach (var (text, act) in new (string, Action)[] { ("Add", () => Edit(null)), ("Edit", () => { if (_list.SelectedItem is FlagStore.FlagDefinition f) Edit(f); }), ("Delete", Delete) })
        {
            var b = new Button { Content = text, MinWidth = 70, Margin = new Thickness(0, 0, 6, 0) };
            b.Click += (_, _) => act();
            bar.Children.Add(b);
        }
        stack.Children.Add(bar);
        DialogKit.OkCancel(this, stack, () => true, "Close");
        _list.MouseDoubleClick += (_, _) => { if (_list.SelectedItem is FlagStore.FlagDefinition f) Edit(f); };
        Refresh();
    }

    private void Edit(FlagStore.FlagDefinition? flag)
    {
        var dlg = new FlagEditDialog(flag) { Owner = this };
        if (dlg.ShowDialog() != true || dlg.ResultFlag == null) return;
        // A rename leaves no flag behind under the old name.
        if (flag != null && !flag.Name.Equals(dlg.ResultFlag.Name, StringComparison.OrdinalIgnoreCase)) _store.Delete(flag.Name);
        _store.Save(dlg.ResultFlag);
        FlagRuntimeService.Instance?.ReloadDefinitions();
        Refresh();
    }

    private void Delete()
    {
        if (_list.SelectedItem is not FlagStore.FlagDefinition f) return;
        if (MessageBox.Show(this, $"Delete flag '{f.Name}'?", Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        _store.Delete(f.Name);
        FlagRuntimeService.Instance?.ReloadDefinitions();
        Refresh();
    }

    private void Refresh() => _list.ItemsSource = _store.LoadAll().OrderBy(f => f.Name).ToList();
}
