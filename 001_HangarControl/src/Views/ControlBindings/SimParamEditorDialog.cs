using System.Globalization;
using System.Windows;

namespace HangarControl.Views.ControlBindings;

/// <summary>The value a *_SET or AXIS_* event is sent with (and the event name, which may be edited).</summary>
public class SimParamEditorDialog : Window
{
    public string? ResultEventName { get; private set; }
    public double? ResultData { get; private set; }

    public SimParamEditorDialog(string eventName, double? data)
    {
        var stack = DialogKit.Init(this, "Event Parameter");
        var name = DialogKit.Text(stack, "Event:", eventName);
        var value = DialogKit.Text(stack, eventName.ToUpperInvariant().Contains("AXIS_")
            ? "Value (-16383 to 16383):" : "Value:", data?.ToString(CultureInfo.InvariantCulture) ?? "");
        DialogKit.OkCancel(this, stack, () =>
        {
            if (string.IsNullOrWhiteSpace(name.Text)) return false;
            ResultEventName = name.Text.Trim();
            ResultData = double.TryParse(value.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
            return true;
        });
    }
}
