using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using HangarControl.Services.ControlBindings;

namespace HangarControl.Views.ControlBindings;

/// <summary>
/// Picks a reverse-thrust preset or edits its engage and disengage steps, one step a line:
/// "type; command; value; delay ms" with type K (SimConnect), L, B or KB (keyboard).
/// </summary>
public class ReverseThrustConfigDialog : Window
{
    private static readonly string[] Tags = { "K", "L", "B", "KB" };
    public ReverseThrustProfile? ResultProfile { get; private set; }

    public ReverseThrustConfigDialog(ReverseThrustProfile? existing)
    {
        var presets = ReverseThrustPresets.GetAll();
        var stack = DialogKit.Init(this, "Reverse Thrust", 520);
        var preset = DialogKit.Combo(stack, "Preset:", presets.Select(p => p.PresetName),
            Math.Max(0, presets.FindIndex(p => p.PresetName == existing?.PresetName)));
        var engage = DialogKit.Row(stack, "Engage steps (type; command; value; delay ms):", new TextBox { AcceptsReturn = true, Height = 110, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var disengage = DialogKit.Row(stack, "Disengage steps:", new TextBox { AcceptsReturn = true, Height = 110, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        void Show(ReverseThrustProfile p) { engage.Text = Format(p.EngageSteps); disengage.Text = Format(p.DisengageSteps); }
        Show(existing ?? presets[preset.SelectedIndex]);
        preset.SelectionChanged += (_, _) => { if (preset.SelectedIndex >= 0) Show(presets[preset.SelectedIndex]); };
        DialogKit.OkCancel(this, stack, () =>
        {
            if (!TryParse(engage.Text, out var on, out var error) || !TryParse(disengage.Text, out var off, out error))
            {
                MessageBox.Show(this, error, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            ResultProfile = new ReverseThrustProfile { PresetName = presets[Math.Max(0, preset.SelectedIndex)].PresetName, EngageSteps = on, DisengageSteps = off };
            return true;
        });
    }

    private static string Format(List<ReverseThrustStep> steps) => string.Join(Environment.NewLine, steps.Select(s =>
        $"{Tags[(int)s.CommandType]}; {s.Command}; {s.Value?.ToString(CultureInfo.InvariantCulture)}; {s.DelayAfterMs}"));

    private static bool TryParse(string text, out List<ReverseThrustStep> steps, out string error)
    {
        steps = new List<ReverseThrustStep>();
        error = "";
        foreach (var line in text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0))
        {
            var p = line.Split(';').Select(x => x.Trim()).ToArray();
            int type = Array.FindIndex(Tags, t => t.Equals(p[0], StringComparison.OrdinalIgnoreCase));
            if (p.Length < 2 || type < 0 || p[1].Length == 0)
            {
                error = $"Can't read the step \"{line}\".";
                return false;
            }
            var step = new ReverseThrustStep { CommandType = (ReverseCommandType)type, Command = p[1] };
            if (p.Length > 2 && p[2].Length > 0) step.Value = double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
            if (p.Length > 3 && int.TryParse(p[3], out var d)) step.DelayAfterMs = d;
            steps.Add(step);
        }
        return true;
    }
}
