/*
 * Shows the caller's list of press types in a combo and returns the chosen one in
 * SelectedPressType, which is left null on cancel.
 */
using System.Windows;

namespace HangarControl.Views.ControlBindings;

/// <summary>Picks one of the press types a button does not have yet.</summary>
public class PressTypeSelectionDialog : Window
{
    public PressType? SelectedPressType { get; private set; }

    public PressTypeSelectionDialog(List<PressType> available)
    {
        var stack = DialogKit.Init(this, "Add Press Type", 320);
        // The combo rows follow the order of available, so the selected index maps straight back
        // to the list.
        var cmb = DialogKit.Combo(stack, "Press type:", available.Select(p => p switch
        {
            PressType.SinglePress => "Single Press",
            PressType.DoubleTap => "Double Tap",
            PressType.LongPress => "Long Press",
            _ => p.ToString()
        }));
        DialogKit.OkCancel(this, stack, () =>
        {
            // OK is refused when nothing is selected.
            if (cmb.SelectedIndex < 0) return false;
            SelectedPressType = available[cmb.SelectedIndex];
            return true;
        });
    }
}
