using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using HangarControl.Services.ControlBindings;

namespace HangarControl.Views.ControlBindings;

/// <summary>
/// Captures one keyboard chord ("Ctrl+Shift+G") from the next key pressed with its modifiers.
/// ResultChord is set when the user accepts it.
/// </summary>
public partial class KeyCaptureWindow : Window
{
    private readonly TextBlock _txtChord;
    private string? _captured;

    public string? ResultChord { get; private set; }

    public KeyCaptureWindow()
    {
        var stack = DialogKit.Init(this, "Press a key", 360);
        stack.Children.Add(new TextBlock { Text = "Press the key (with Ctrl, Shift, Alt or Win as needed):", TextWrapping = TextWrapping.Wrap });
        _txtChord = new TextBlock { Text = "…", FontSize = 18, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(_txtChord);
        DialogKit.OkCancel(this, stack, () =>
        {
            if (string.IsNullOrWhiteSpace(_captured)) return false;
            ResultChord = _captured;
            return true;
        });
        PreviewKeyDown += OnPreviewKeyDown;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Enter/Escape on their own still reach the OK/Cancel buttons once a chord is captured.
        if ((key == Key.Enter || key == Key.Escape) && _captured != null && Keyboard.Modifiers == ModifierKeys.None) return;
        e.Handled = true;
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin)
            return;
        var name = SendKeyParser.NameOf(KeyInterop.VirtualKeyFromKey(key));
        if (name == null) return;
        var parts = new List<string>();
        var mods = Keyboard.Modifiers;
        if (mods.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (mods.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        if (mods.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (mods.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
        parts.Add(name);
        _captured = string.Join("+", parts);
        _txtChord.Text = _captured;
    }

    /// <summary>
    /// A flat step as the step editors edit it: an action type key ("Keyboard", "SimConnect",
    /// "SetFlag", …) and its packed command text. StepActionEditDialog converts it to and from
    /// ActionSpec.
    /// </summary>
    public class StepActionVm : System.ComponentModel.INotifyPropertyChanged
    {
        private int _stepNumber;
        private string? _actionType;
        private string? _command;

        public int StepNumber { get => _stepNumber; set { _stepNumber = value; Raise(nameof(StepNumber)); } }
        public string? ActionType { get => _actionType; set { _actionType = value; Raise(nameof(ActionType)); Raise(nameof(Display)); } }
        public string? Command { get => _command; set { _command = value; Raise(nameof(Command)); Raise(nameof(Display)); } }
        public bool DcsPulse { get; set; } = true;
        public List<ButtonBindingStore.ActionSpec>? ChainedActions { get; set; }
        public int ChainDelayMs { get; set; }
        public string? ProgressiveAxisEvent { get; set; }
        public int ProgressiveAxisRampMs { get; set; } = 2000;
        public double ProgressiveAxisMaxValue { get; set; } = 1.0;
        public int ProgressiveAxisReleaseMode { get; set; }
        public int ProgressiveAxisRampDownMs { get; set; } = 1000;

        /// <summary>The row text of the editor's step list.</summary>
        public string Display => $"{ActionType}: {Command}";

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        private void Raise(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }

    /// <summary>Capture options other windows name.</summary>
    public static class KeyCaptureResult
    {
        public enum KeyCaptureAnchorOption
        {
            None
        }
    }
}
