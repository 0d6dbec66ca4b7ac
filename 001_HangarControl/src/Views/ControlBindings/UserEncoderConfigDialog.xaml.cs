/*
 * Collects a user encoder's settings from the dialog's fields and returns them through Result once
 * Save passes validation, converting the 1-based button numbers the user types into the 0-based
 * indices stored on UserEncoderDefinition. Edit mode reverses that conversion to pre-fill the
 * fields. VJoyButtonPicker builds its own collapsed device and button panel in code. It checks
 * vJoy driver state once when constructed, and the host dialog inserts it with InsertAfter, shows
 * it with Show, and reads back clamped DeviceId and ButtonNumber values.
 */
namespace HangarControl.Views.ControlBindings;

using System;
using System.Windows;
using System.Windows.Controls;
using HangarControl.Helpers;
using HangarControl.Services.Input;
using HangarControl.Services.VJoy;

/// <summary>
/// Dialog for configuring a USER encoder. Lets the user name the encoder, pick
/// the two physical button numbers, pick speed multiple, and optionally assign
/// a speed variable.
/// </summary>
public partial class UserEncoderConfigDialog : Window
{
    private readonly UserEncoderDefinition? _existing;

    /// <summary>
    /// <paramref name="preFillCwButtonLabel"/> pre-fills the 1-based CW physical button number.
    /// Ignored when <paramref name="existing"/> is set (edit mode).
    /// </summary>
    public UserEncoderConfigDialog(UserEncoderDefinition? existing = null, int preFillCwButtonLabel = 0)
    {
        InitializeComponent();
        _existing = existing;

        // Acceleration multiplier items
        for (int m = 2; m <= 10; m++)
            CmbAccelMultiplier.Items.Add(new ComboBoxItem { Content = $"{m}x", Tag = m });
        // Items start at 2x, so index 1 is the 3x item; its tag 3 matches the fallback GetComboTag
        // uses on Save.
        CmbAccelMultiplier.SelectedIndex = 1; // default 3x

        // Populate from existing if editing
        if (existing != null)
        {
            TxtTitle.Text = "EDIT ENCODER";
            TxtLabel.Text = existing.Label;
            // Indices are stored 0-based but shown 1-based, so a stored CwButton of 26 appears as
            // "27".
            TxtCwButton.Text = (existing.CwButton + 1).ToString();
            TxtCcwButton.Text = (existing.CcwButton + 1).ToString();
            // A negative PushButton means no push button and leaves the box empty.
            TxtPushButton.Text = existing.PushButton >= 0 ? (existing.PushButton + 1).ToString() : "";
            // If no item's tag equals the stored value, the combo keeps its current selection.
            SelectComboByTag(CmbSpeed, existing.Speed);
            ChkAcceleration.IsChecked = existing.AccelerationEnabled;
            SelectComboByTag(CmbAccelMultiplier, existing.AccelerationMultiplier);
            // The multiplier is editable only while acceleration is ticked, the same rule
            // ChkAcceleration_Changed applies later.
            CmbAccelMultiplier.IsEnabled = existing.AccelerationEnabled;
            TxtPulsesPerDetent.Text = existing.PulsesPerDetent.ToString();
            TxtMinPulseMs.Text = existing.MinPulseMs.ToString();
            TxtAccelWindowMs.Text = existing.AccelWindowMs.ToString();
            TxtSpeedVariable.Text = existing.SpeedVariable ?? "";
        }
        else if (preFillCwButtonLabel > 0)
        {
            // Pre-fill applies only in create mode, and only for a positive label.
            TxtCwButton.Text = preFillCwButtonLabel.ToString();
        }
    }

    /// <summary>The result definition if user clicked Save. Null if cancelled.</summary>
    public UserEncoderDefinition? Result { get; private set; }

    // ==================== Event handlers ====================

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // Each failed check warns and returns, so the dialog stays open and Result stays null.
        if (!int.TryParse(TxtCwButton.Text.Trim(), out int cw) || cw < 1)
        {
            CustomMessageBox.Show(this, "Please enter a valid CW button number (e.g. 27 for B27).",
                "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!int.TryParse(TxtCcwButton.Text.Trim(), out int ccw) || ccw < 1)
        {
            CustomMessageBox.Show(this, "Please enter a valid CCW button number (e.g. 28 for B28).",
                "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Comparing the 1-based values is equivalent to comparing the stored indices, since both
        // get the same offset.
        if (cw == ccw)
        {
            CustomMessageBox.Show(this, "CW and CCW buttons must be different.",
                "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        int push = -1;
        string pushStr = TxtPushButton.Text.Trim();
        // The push button is optional: empty text, "0", non-numbers and values below 1 all give
        // -1. Text "5" gives index 4.
        if (!string.IsNullOrEmpty(pushStr) && pushStr != "0"
            && int.TryParse(pushStr, out int p) && p >= 1)
        {
            push = p - 1;
        }

        // The advanced fields never block saving; bad input silently becomes a default. For
        // example, an accel window of "5" is below 10, so it becomes 120.
        if (!int.TryParse(TxtPulsesPerDetent.Text.Trim(), out int ppd) || ppd < 1) ppd = 1;
        if (!int.TryParse(TxtMinPulseMs.Text.Trim(), out int minMs) || minMs < 1) minMs = 4;
        if (!int.TryParse(TxtAccelWindowMs.Text.Trim(), out int win) || win < 10) win = 120;

        // A blank label becomes "Encoder". Speed and multiplier fall back to 3 when nothing is
        // selected or the tag is not an integer.
        Result = new UserEncoderDefinition
        {
            Label = string.IsNullOrWhiteSpace(TxtLabel.Text) ? "Encoder" : TxtLabel.Text.Trim(),
            CwButton = cw - 1,
            CcwButton = ccw - 1,
            PushButton = push,
            Speed = GetComboTag(CmbSpeed, 3),
            AccelerationEnabled = ChkAcceleration.IsChecked == true,
            AccelerationMultiplier = GetComboTag(CmbAccelMultiplier, 3),
            PulsesPerDetent = ppd,
            MinPulseMs = minMs,
            AccelWindowMs = win,
            SpeedVariable = string.IsNullOrWhiteSpace(TxtSpeedVariable.Text) ? null : TxtSpeedVariable.Text.Trim()
        };

        // The caller should read Result only after ShowDialog returns true.
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Both cancel paths leave Result null.
    /// </summary>
    private void BtnCancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
    private void BtnClose_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // WPF's DragMove requires the left button to be pressed, so other buttons are ignored.
        if (e.ChangedButton == System.Windows.Input.MouseButton.Left) DragMove();
    }

    private void ChkAcceleration_Changed(object sender, RoutedEventArgs e)
    {
        // The handler can run while InitializeComponent is still building the tree, before this
        // field is assigned.
        if (CmbAccelMultiplier != null)
            CmbAccelMultiplier.IsEnabled = ChkAcceleration.IsChecked == true;
    }

    private void AdvancedExpander_Toggled(object sender, RoutedEventArgs e)
    {
        // Same guard as above: the arrow element may not exist yet during initialization.
        if (AdvancedArrow != null)
            AdvancedArrow.Text = AdvancedExpander.IsExpanded ? "▼" : "▶";
    }

    // ==================== Helpers ====================

    private static void SelectComboByTag(ComboBox combo, int tagValue)
    {
        // The first item whose tag matches wins; no match leaves the selection untouched.
        for (int i = 0; i < combo.Items.Count; i++)
        {
            if (combo.Items[i] is ComboBoxItem cbi && TagToInt(cbi.Tag) == tagValue)
            {
                combo.SelectedIndex = i;
                return;
            }
        }
    }

    private static int GetComboTag(ComboBox combo, int fallback)
    {
        if (combo.SelectedItem is ComboBoxItem cbi)
        {
            int? t = TagToInt(cbi.Tag);
            if (t.HasValue) return t.Value;
        }
        return fallback;
    }

    /// <summary>
    /// Tags set in code are ints, while tags written as XAML attributes arrive as strings, so both
    /// forms are accepted.
    /// </summary>
    private static int? TagToInt(object? tag)
    {
        if (tag is int i) return i;
        if (tag is string s && int.TryParse(s, out int parsed)) return parsed;
        return null;
    }
}

/// <summary>
/// Reusable "vJoy Device X / Button Y" picker panel that can be inserted into
/// another dialog next to an existing element.
/// </summary>
internal sealed class VJoyButtonPicker
{
    private readonly ComboBox _cmbDevice;
    private readonly TextBox _txtButton;

    public StackPanel Panel { get; }

    public VJoyButtonPicker()
    {
        // The panel starts collapsed; the host must call Show(true) to reveal it.
        Panel = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0) };

        // Row: device selector
        var deviceRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        deviceRow.Children.Add(Label("vJoy Device:"));
        _cmbDevice = new ComboBox { Width = 150 };
        // The list holds devices 1 to 16, so SelectedIndex is always device id minus one.
        for (uint id = 1; id <= 16; id++) _cmbDevice.Items.Add($"Device {id}");
        _cmbDevice.SelectedIndex = 0;
        deviceRow.Children.Add(_cmbDevice);

        // Driver-status hint — surfaces "vJoy not installed" right at config time
        // so the user doesn't waste keypresses wondering why the output is silent.
        var vjoyCheck = VJoyService.Instance;
        // Driver state is refreshed and read only here, so the warning reflects the moment the
        // picker was built.
        vjoyCheck.RefreshDriverState();
        if (!vjoyCheck.IsDriverAvailable)
        {
            deviceRow.Children.Add(new TextBlock
            {
                Text = "  vJoy driver not installed",
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0x8C, 0x00)),
                VerticalAlignment = VerticalAlignment.Center,
                FontStyle = System.Windows.FontStyles.Italic,
            });
        }

        Panel.Children.Add(deviceRow);

        // Row: button number
        var btnRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        btnRow.Children.Add(Label("Button #:"));
        _txtButton = new TextBox { Width = 80, Text = "1" };
        btnRow.Children.Add(_txtButton);
        btnRow.Children.Add(new TextBlock
        {
            Text = "  (1-128)",
            Foreground = ThemePalette.Fg(128),
            VerticalAlignment = VerticalAlignment.Center
        });
        Panel.Children.Add(btnRow);

        // Help line
        Panel.Children.Add(new TextBlock
        {
            Text = "Each detent taps this vJoy button once. Bind that vJoy button in the sim or in the camera app.",
            Foreground = ThemePalette.Fg(160),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        });
    }

    /// <summary>Insert directly after another element in its parent.</summary>
    public void InsertAfter(FrameworkElement after)
    {
        // If the element's parent is not a Panel, nothing is inserted and no error is raised.
        if (after.Parent is not Panel parent) return;
        int idx = parent.Children.IndexOf(after);
        parent.Children.Insert(idx + 1, Panel);
    }

    /// <summary>Show or hide the whole panel.</summary>
    public void Show(bool visible) => Panel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The clamp covers an empty selection: SelectedIndex -1 gives 0, which becomes device 1.
    /// </summary>
    public uint DeviceId => (uint)Math.Clamp(_cmbDevice.SelectedIndex + 1, 1, 16);
    /// <summary>
    /// Anything unparsable or outside 1–128 reads as 1, so "200" and "abc" both give button 1.
    /// </summary>
    public uint ButtonNumber => uint.TryParse(_txtButton.Text?.Trim(), out uint n) && n >= 1 && n <= 128 ? n : 1;

    /// <summary>Load existing values from a saved row.</summary>
    public void Load(uint deviceId, uint buttonNumber)
    {
        // A device id of 0 is treated as 1, and 20 clamps to 16, which selects index 15.
        _cmbDevice.SelectedIndex = (int)Math.Clamp(deviceId == 0 ? 1u : deviceId, 1u, 16u) - 1;
        // The button number is written unclamped here; a value above 128 would read back through
        // ButtonNumber as 1.
        _txtButton.Text = (buttonNumber == 0 ? 1u : buttonNumber).ToString();
    }

    /// <summary>
    /// The fixed width lines up the inputs in the device row and the button row.
    /// </summary>
    private static TextBlock Label(string text) => new()
    {
        Text = text,
        Foreground = ThemePalette.Fg(220),
        Width = 100,
        VerticalAlignment = VerticalAlignment.Center
    };
}
