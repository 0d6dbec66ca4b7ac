/*
 * A dialog built in code through DialogKit that edits the actions chained after a step. It works
 * on its own list of the given actions, with nulls dropped. A list box shows numbered summaries,
 * and a delay box edits the selected action's ChainDelayMs. Add and Edit go through
 * StepActionEditDialog, converting between spec and view model each way. OK commits any delay
 * still typed in the box and publishes the list as ResultActions.
 */
using System.Windows;
using System.Windows.Controls;
using HangarControl.Services.ControlBindings;
using HangarControl.Views.ControlBindings;

namespace HangarControl.Views;

/// <summary>
/// The actions chained after a step's own action, each with the wait before it. Edited one by one
/// in StepActionEditDialog; ResultActions holds the list when OK is pressed.
/// </summary>
public class ChainedActionsDialog : Window
{
    private readonly List<ButtonBindingStore.ActionSpec> _actions;
    /// <summary>
    /// Passed on unchanged to every StepActionEditDialog this window opens.
    /// </summary>
    private readonly bool _allowHcVar;
    private readonly ListBox _list = new() { Height = 220 };
    private readonly TextBox _delay = new() { Width = 80, HorizontalAlignment = HorizontalAlignment.Left };

    public List<ButtonBindingStore.ActionSpec> ResultActions { get; private set; } = new();

    public ChainedActionsDialog(List<ButtonBindingStore.ActionSpec> actions, bool allowHcVar)
    {
        // A new list, so Add, Remove and reordering do not touch the caller's list. The action
        // objects in it are the caller's own.
        _actions = actions.Where(a => a != null).ToList();
        _allowHcVar = allowHcVar;
        var stack = DialogKit.Init(this, "Chained Actions", 480);
        stack.Children.Add(_list);
        DialogKit.Row(stack, "Wait before the selected action (ms):", _delay);
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        // With nothing selected, Edit passes -1 and so acts like Add.
        foreach (var (text, act) in new (string, Action)[] { ("Add", () => Edit(-1)), ("Edit", () => Edit(_list.SelectedIndex)), ("Remove", Remove), ("Up", () => Move(-1)), ("Down", () => Move(1)) })
        {
            var b = new Button { Content = text, MinWidth = 60, Margin = new Thickness(0, 0, 6, 0) };
            b.Click += (_, _) => act();
            bar.Children.Add(b);
        }
        stack.Children.Add(bar);
        // Refresh replaces ItemsSource, which clears the selection and therefore empties the delay
        // box.
        _list.SelectionChanged += (_, _) => _delay.Text = _list.SelectedIndex >= 0 ? _actions[_list.SelectedIndex].ChainDelayMs.ToString() : "";
        // A negative or non-numeric entry is ignored, and the action keeps its previous wait.
        _delay.LostFocus += (_, _) => { if (_list.SelectedIndex >= 0 && int.TryParse(_delay.Text, out var ms) && ms >= 0) _actions[_list.SelectedIndex].ChainDelayMs = ms; };
        DialogKit.OkCancel(this, stack, () =>
        {
            // Repeats the LostFocus commit, so a value typed in the box but not yet committed by
            // LostFocus is still kept.
            if (_list.SelectedIndex >= 0 && int.TryParse(_delay.Text, out var ms) && ms >= 0) _actions[_list.SelectedIndex].ChainDelayMs = ms;
            ResultActions = _actions;
            return true;
        });
        Refresh();
    }

    private void Edit(int index)
    {
        if (index < -1 || index >= _actions.Count) return;
        // A new action starts as SimConnect with an empty command, and is numbered one past the
        // current count for display in the editor.
        var vm = index < 0 ? new KeyCaptureWindow.StepActionVm { StepNumber = _actions.Count + 1, ActionType = "SimConnect", Command = "" }
                           : StepActionEditDialog.SpecToVm(_actions[index], index + 1);
        var dlg = new StepActionEditDialog(vm, _allowHcVar, isChainChild: true) { Owner = this };
        // Cancel, or an editor that returns no action, leaves the list unchanged.
        if (dlg.ShowDialog() != true || dlg.ResultAction == null) return;
        var spec = StepActionEditDialog.VmToSpec(dlg.ResultAction);
        if (index < 0) _actions.Add(spec); else _actions[index] = spec;
        Refresh();
    }

    private void Remove()
    {
        if (_list.SelectedIndex < 0) return;
        _actions.RemoveAt(_list.SelectedIndex);
        Refresh();
    }

    private void Move(int by)
    {
        // i is -1 with no selection. Moving the first item up or the last item down is refused by
        // the bounds check.
        int i = _list.SelectedIndex, j = i + by;
        if (i < 0 || j < 0 || j >= _actions.Count) return;
        (_actions[i], _actions[j]) = (_actions[j], _actions[i]);
        Refresh();
        // Set after Refresh, because Refresh clears the selection. This keeps the moved item
        // selected, so repeated Up or Down clicks keep moving it.
        _list.SelectedIndex = j;
    }

    /// <summary>
    /// Items are numbered from 1, and the wait is shown only when it is above zero, e.g. "2.
    /// &lt;action&gt;  [wait 500ms]".
    /// </summary>
    private void Refresh() =>
        _list.ItemsSource = _actions.Select((a, i) => $"{i + 1}. {a.ToDisplay()}" + (a.ChainDelayMs > 0 ? $"  [wait {a.ChainDelayMs}ms]" : "")).ToList();
}
