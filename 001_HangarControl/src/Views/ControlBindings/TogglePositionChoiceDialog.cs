using System.Windows;
using System.Windows.Controls;

namespace HangarControl.Views.ControlBindings;

/// <summary>Asks whether a toggle position runs one action or a sequence (or clears its sequence).</summary>
public class TogglePositionChoiceDialog : Window
{
    public TogglePositionChoice SelectedChoice { get; private set; }

    public TogglePositionChoiceDialog(string positionLabel, bool hasSequence)
    {
        var stack = DialogKit.Init(this, $"Toggle {positionLabel}", 340);
        var single = new RadioButton { Content = "Single action", IsChecked = !hasSequence, Margin = new Thickness(0, 4, 0, 0) };
        var seq = new RadioButton { Content = hasSequence ? "Edit sequence" : "Sequence of actions", IsChecked = hasSequence, Margin = new Thickness(0, 4, 0, 0) };
        var clear = new RadioButton { Content = "Clear sequence", IsEnabled = hasSequence, Margin = new Thickness(0, 4, 0, 0) };
        stack.Children.Add(new TextBlock { Text = $"What should the {positionLabel} position do?" });
        stack.Children.Add(single);
        stack.Children.Add(seq);
        stack.Children.Add(clear);
        DialogKit.OkCancel(this, stack, () =>
        {
            SelectedChoice = clear.IsChecked == true ? TogglePositionChoice.ClearSequence
                : seq.IsChecked == true ? TogglePositionChoice.Sequence : TogglePositionChoice.SingleAction;
            return true;
        });
    }
}
