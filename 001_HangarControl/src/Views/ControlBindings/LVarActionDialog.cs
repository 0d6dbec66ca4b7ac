/*
 * Edits one variable action: the current encoded text is decoded into a spec and shown as a mode
 * list and text fields. On OK the fields are parsed back into the spec and encoded again into
 * Encoded, which stays null if the dialog is cancelled.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using HangarControl.Services.SimConnect;

namespace HangarControl.Views.ControlBindings;

/// <summary>
/// What a button does to an L:/A:/B: variable (set, step up or down, toggle, pulse or cycle),
/// returned as the encoded action text (<see cref="LVarActionCodec"/>).
/// </summary>
public class LVarActionDialog : Window
{
    public string? Encoded { get; private set; }

    public LVarActionDialog(string variableName, string? currentEncoded)
    {
        // Text that does not decode starts a fresh spec with Value 1. The name always comes from
        // the caller, whatever the old text held.
        var spec = LVarActionCodec.TryDecode(currentEncoded, out var existing) ? existing : new LVarActionCodec.Spec { Value = 1 };
        spec.Name = variableName;
        var stack = DialogKit.Init(this, "Variable Action");
        stack.Children.Add(new TextBlock { Text = variableName, FontWeight = FontWeights.Bold });
        // The combo index stands for the enum value in both directions, so the Mode members must
        // run from zero in declaration order.
        var mode = DialogKit.Combo(stack, "Action:", Enum.GetNames<LVarActionCodec.Mode>(), (int)spec.Action);
        var value = DialogKit.Text(stack, "Value (Set / Pulse):", Num(spec.Value));
        var step = DialogKit.Text(stack, "Step (Increment / Decrement / Cycle):", Num(spec.Step));
        var min = DialogKit.Text(stack, "Lowest value (optional):", spec.HasMinBound ? Num(spec.MinBound) : "");
        var max = DialogKit.Text(stack, "Highest value (optional):", spec.HasMaxBound ? Num(spec.MaxBound) : "");
        var pulse = DialogKit.Text(stack, "Pulse length (ms):", spec.PulseMs.ToString(CultureInfo.InvariantCulture));
        DialogKit.OkCancel(this, stack, () =>
        {
            // Any one bad field keeps the dialog open and leaves the spec unchanged, because
            // nothing is assigned before this check passes.
            if (!TryNum(value.Text, out var v) || !TryNum(step.Text, out var s) || !int.TryParse(pulse.Text, out var p))
            {
                MessageBox.Show(this, "Value, step and pulse length must be numbers.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            spec.Action = (LVarActionCodec.Mode)mode.SelectedIndex;
            spec.Value = v;
            spec.Step = s;
            spec.PulseMs = p;
            // A blank or unreadable bound switches that bound off and leaves it at 0: "" gives
            // HasMinBound false and MinBound 0, while "5" gives true and 5.
            spec.HasMinBound = TryNum(min.Text, out var lo);
            spec.MinBound = lo;
            spec.HasMaxBound = TryNum(max.Text, out var hi);
            spec.MaxBound = hi;
            Encoded = LVarActionCodec.Encode(spec);
            return true;
        });
    }

    private static string Num(double v) => v.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Uses invariant culture with Float style after trimming, so " 1.5" and "-2e3" parse but "1,5"
    /// does not.
    /// </summary>
    private static bool TryNum(string text, out double v) =>
        double.TryParse(text?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
}
