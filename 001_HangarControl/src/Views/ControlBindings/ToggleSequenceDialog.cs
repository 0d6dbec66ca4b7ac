using System.Windows;
using System.Windows.Controls;

namespace HangarControl.Views.ControlBindings;

/// <summary>Edits the sequence one toggle position runs: actions (StepActionEditDialog) and pauses.</summary>
public class ToggleSequenceDialog : Window
{
    private readonly List<SequenceStepVm> _steps;
    private readonly ListBox _list = new() { Height = 220 };

    public List<SequenceStepVm>? ResultSteps { get; private set; }

    public ToggleSequenceDialog(string positionLabel, List<SequenceStepVm>? sequence)
    {
        _steps = sequence?.ToList() ?? new List<SequenceStepVm>();
        var stack = DialogKit.Init(this, $"Toggle {positionLabel} Sequence", 480);
        stack.Children.Add(_list);
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        foreach (var (text, act) in new (string, Action)[] { ("Add Action", AddAction), ("Add Pause", AddPause), ("Remove", Remove), ("Up", () => Move(-1)), ("Down", () => Move(1)) })
        {
            var b = new Button { Content = text, MinWidth = 60, Margin = new Thickness(0, 0, 6, 0) };
            b.Click += (_, _) => act();
            bar.Children.Add(b);
        }
        stack.Children.Add(bar);
        DialogKit.OkCancel(this, stack, () => { ResultSteps = _steps.Count > 0 ? _steps : null; return true; });
        Refresh();
    }

    private void AddAction()
    {
        var dlg = new StepActionEditDialog(new KeyCaptureWindow.StepActionVm { StepNumber = _steps.Count + 1, ActionType = "SimConnect", Command = "" }, true, false) { Owner = this };
        if (dlg.ShowDialog() != true || dlg.ResultAction == null) return;
        var a = dlg.ResultAction;
        _steps.Add(new SequenceStepVm
        {
            ActionType = a.ActionType, Command = a.Command, DcsPulse = a.DcsPulse, ChainedActions = a.ChainedActions,
            ProgressiveAxisEvent = a.ProgressiveAxisEvent, ProgressiveAxisRampMs = a.ProgressiveAxisRampMs,
            ProgressiveAxisMaxValue = a.ProgressiveAxisMaxValue, ProgressiveAxisReleaseMode = a.ProgressiveAxisReleaseMode,
            ProgressiveAxisRampDownMs = a.ProgressiveAxisRampDownMs
        });
        Refresh();
    }

    private void AddPause()
    {
        _steps.Add(new SequenceStepVm { ActionType = "Pause", Command = "100 ms", DelayMs = 100 });
        Refresh();
    }

    private void Remove()
    {
        if (_list.SelectedIndex < 0) return;
        _steps.RemoveAt(_list.SelectedIndex);
        Refresh();
    }

    private void Move(int by)
    {
        int i = _list.SelectedIndex, j = i + by;
        if (i < 0 || j < 0 || j >= _steps.Count) return;
        (_steps[i], _steps[j]) = (_steps[j], _steps[i]);
        Refresh();
        _list.SelectedIndex = j;
    }

    private void Refresh()
    {
        for (int i = 0; i < _steps.Count; i++) _steps[i].StepNumber = i + 1;
        _list.ItemsSource = _steps.Select(s => $"{s.StepNumber}. {s.ActionType}: {s.Command}").ToList();
    }
}
