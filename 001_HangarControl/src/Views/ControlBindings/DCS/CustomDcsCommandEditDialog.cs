/*
 * A modal WPF window for adding or editing one custom DCS command entry, built entirely in code
 * with no XAML. The constructor lays out a DockPanel that holds a bottom-docked Save/Cancel row
 * and a scrolling form, and it pre-fills each field from an optional existing entry. Save
 * validates the fields in order, stopping at the first failure and focusing it. When every field
 * passes, Save builds a new entry into Result and closes with a true dialog result. Cancel closes
 * with false and leaves Result unset.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using HangarControl.Helpers;
using HangarControl.Services.DCS.AircraftLibrary;

namespace HangarControl.Views.ControlBindings.DCS;

public class CustomDcsCommandEditDialog : Window
{
    // ── Fields ────────────────────────────────────────────────────────────────
    private readonly TextBox _txtDisplayName;
    private readonly TextBox _txtCategory;
    private readonly TextBox _txtDeviceId;
    private readonly TextBox _txtCommandCode;
    private readonly ComboBox _cmbControlType;
    private readonly TextBox _txtPressValue;
    private readonly TextBox _txtReleaseValue;
    private readonly TextBox _txtDescription;
    /// <summary>
    /// On save this Id is reused as is, so editing an entry keeps its identity even when the
    /// display name changes.
    /// </summary>
    private readonly string? _existingId;   // non-null = edit mode

    /// <summary>
    /// Assigned only by BtnSave_Click just before DialogResult becomes true, so callers should read
    /// it only after ShowDialog returns true.
    /// </summary>
    public CustomDcsCommandStore.CustomDcsCommandEntry Result { get; private set; } = null!;

    public CustomDcsCommandEditDialog(CustomDcsCommandStore.CustomDcsCommandEntry? existing = null)
    {
        Title               = existing != null ? "Edit Custom DCS Command" : "Add Custom DCS Command";
        Width               = 440;
        Height              = 500;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode          = ResizeMode.NoResize;
        Background          = ThemePalette.Bg(18, 20, 23);
        Foreground          = ThemePalette.Fg(220);

        // The shared chrome style is optional; if the resource is absent, the locally set size,
        // colours and title still apply.
        if (Application.Current?.TryFindResource("App.ChromeDialogStyle") is Style chromeDlg)
            Style = chromeDlg;

        _existingId = existing?.Id;

        var root = new DockPanel { Margin = new Thickness(16) };

        // ── Buttons ───────────────────────────────────────────────────────────
        var btnPanel = new StackPanel
        {
            Orientation         = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin              = new Thickness(0, 12, 0, 0)
        };
        DockPanel.SetDock(btnPanel, Dock.Bottom);

        var btnSave   = MakeButton("Save",   primary: true);
        var btnCancel = MakeButton("Cancel", primary: false);
        btnSave.Click   += BtnSave_Click;
        // Cancel leaves Result at its null-forgiven default.
        btnCancel.Click += (_, __) => { DialogResult = false; Close(); };
        btnPanel.Children.Add(btnSave);
        btnPanel.Children.Add(btnCancel);

        // ── Form ──────────────────────────────────────────────────────────────
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var form   = new StackPanel();

        _txtDisplayName = AddField(form, "Display Name *", existing?.DisplayName ?? "");
        _txtCategory    = AddField(form, "Category",       existing?.Category    ?? "Custom");
        // With no existing entry, the whole conditional chain yields null, so the field starts
        // empty rather than showing 0.
        _txtDeviceId    = AddField(form, "Device ID *",    existing?.DeviceId.ToString() ?? "");
        _txtCommandCode = AddField(form, "Command Code *", existing?.CommandCode.ToString() ?? "");

        // Control type combo
        form.Children.Add(MakeLabel("Control Type"));
        _cmbControlType = new ComboBox
        {
            Background      = ThemePalette.Bg(28, 30, 34),
            Foreground      = ThemePalette.Fg(220),
            BorderBrush     = ThemePalette.Line(64, 64, 64),
            Margin          = new Thickness(0, 0, 0, 8),
            Padding         = new Thickness(6, 4, 6, 4)
        };
        _cmbControlType.Items.Add("momentary");
        _cmbControlType.Items.Add("toggle");
        _cmbControlType.Items.Add("multiposition");
        _cmbControlType.Items.Add("rotary");
        _cmbControlType.Items.Add("relative");
        // The stored type is matched case-insensitively, so "Toggle" selects "toggle". A value
        // outside the five items, such as "button", matches nothing and falls back to index 0
        // ("momentary"). On save the lowercase item text is stored.
        var currentType = existing?.ControlType ?? "momentary";
        for (int i = 0; i < _cmbControlType.Items.Count; i++)
        {
            if (string.Equals(_cmbControlType.Items[i]?.ToString(), currentType, StringComparison.OrdinalIgnoreCase))
            {
                _cmbControlType.SelectedIndex = i;
                break;
            }
        }
        if (_cmbControlType.SelectedIndex < 0) _cmbControlType.SelectedIndex = 0;
        form.Children.Add(_cmbControlType);

        _txtPressValue   = AddField(form, "Press Value",                      existing?.PressValue.ToString()   ?? "1");
        // The field starts blank whenever HasRelease is false, even if ReleaseValue holds a
        // number, so saving again keeps the entry without a release.
        _txtReleaseValue = AddField(form, "Release Value (blank = no release)", existing?.HasRelease == true ? existing.ReleaseValue.ToString() : "");
        _txtDescription  = AddField(form, "Description",                       existing?.Description ?? "", tall: true);

        scroll.Content = form;
        // The button row is added before the ScrollViewer because DockPanel's last child fills the
        // remaining space. That order lets the form scroll while the buttons stay pinned to the
        // bottom.
        root.Children.Add(btnPanel);
        root.Children.Add(scroll);
        Content = root;

        _txtDisplayName.Focus();
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // Leading and trailing spaces are trimmed, so "  Gear  " is stored and used for the Id as
        // "Gear".
        var displayName = _txtDisplayName.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(displayName))
        {
            CustomMessageBox.Show(this, "Display Name is required.", "Validation",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            _txtDisplayName.Focus();
            return;
        }

        // Zero is accepted for the device ID. The command code below must be at least 1.
        if (!int.TryParse(_txtDeviceId.Text?.Trim(), out var deviceId) || deviceId < 0)
        {
            CustomMessageBox.Show(this, "Device ID must be a valid non-negative integer.", "Validation",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            _txtDeviceId.Focus(); return;
        }

        if (!int.TryParse(_txtCommandCode.Text?.Trim(), out var commandCode) || commandCode <= 0)
        {
            CustomMessageBox.Show(this, "Command Code must be a valid positive integer.", "Validation",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            _txtCommandCode.Focus(); return;
        }

        // Unlike the release value, a blank press value fails parsing and blocks saving.
        // float.TryParse here uses the current culture's number format.
        if (!float.TryParse(_txtPressValue.Text?.Trim(), out var pressValue))
        {
            CustomMessageBox.Show(this, "Press Value must be a valid number.", "Validation",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            _txtPressValue.Focus(); return;
        }

        // A null release value means "no release action"; any parsed number, including 0, counts
        // as a release.
        float? releaseValue = null;
        var rawRelease = _txtReleaseValue.Text?.Trim();
        if (!string.IsNullOrWhiteSpace(rawRelease))
        {
            if (!float.TryParse(rawRelease, out var rv))
            {
                CustomMessageBox.Show(this, "Release Value must be a valid number or left blank for no release action.", "Validation",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                _txtReleaseValue.Focus(); return;
            }
            releaseValue = rv;
        }

        // Preserve original Id on edit; generate new one on add
        var id = _existingId ?? GenerateId(displayName);

        // When there is no release, ReleaseValue is stored as 0 and HasRelease is false, which
        // tells a real 0 release apart from none. A blank category becomes "Custom" and a blank
        // description becomes null.
        Result = new CustomDcsCommandStore.CustomDcsCommandEntry
        {
            Id          = id,
            DisplayName = displayName,
            Category    = string.IsNullOrWhiteSpace(_txtCategory.Text) ? "Custom" : _txtCategory.Text.Trim(),
            DeviceId    = deviceId,
            CommandCode = commandCode,
            ControlType = _cmbControlType.SelectedItem?.ToString() ?? "momentary",
            PressValue  = pressValue,
            ReleaseValue = releaseValue ?? 0f,
            HasRelease  = releaseValue.HasValue,
            Description = string.IsNullOrWhiteSpace(_txtDescription.Text) ? null : _txtDescription.Text.Trim()
        };

        // Setting DialogResult to true makes ShowDialog return true to the caller.
        DialogResult = true;
        Close();
    }

    // ── Utilities ─────────────────────────────────────────────────────────────
    private static string GenerateId(string displayName) =>
        "CUSTOM_" + displayName.ToUpperInvariant()
                                .Replace(' ', '_')
                                .Replace('-', '_')
                                .Replace("/", "")
                                .Replace("(", "")
                                .Replace(")", "");

    /// <summary>
    /// Appends a caption and its text box to the form in order, and returns the box so the
    /// constructor can keep it in a field for reading on save.
    /// </summary>
    private static TextBox AddField(StackPanel parent, string label, string value, bool tall = false)
    {
        parent.Children.Add(MakeLabel(label));
        var tb = new TextBox
        {
            Text            = value,
            Background      = ThemePalette.Bg(28, 30, 34),
            Foreground      = ThemePalette.Fg(220),
            BorderBrush     = ThemePalette.Line(64, 64, 64),
            Margin          = new Thickness(0, 0, 0, 8),
            Padding         = new Thickness(6, 4, 6, 4)
        };
        // A tall box is 60 units high, wraps text, accepts Enter for new lines and scrolls
        // vertically.
        if (tall) { tb.Height = 60; tb.TextWrapping = TextWrapping.Wrap; tb.AcceptsReturn = true; tb.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; }
        parent.Children.Add(tb);
        return tb;
    }

    private static TextBlock MakeLabel(string text) => new()
    {
        Text       = text,
        FontSize   = 12,
        Foreground = System.Windows.Media.Brushes.DarkGray,
        Margin     = new Thickness(0, 0, 0, 2)
    };

    /// <summary>
    /// The primary flag picks the accent background and white text for Save; Cancel gets the
    /// neutral dark style.
    /// </summary>
    private static Button MakeButton(string text, bool primary) => new()
    {
        Content     = text,
        Padding     = new Thickness(12, 5, 12, 5),
        Margin      = new Thickness(0, 0, 8, 0),
        Background  = primary ? ThemePalette.Bg(192, 64, 0) : ThemePalette.Bg(40, 42, 48),
        Foreground  = primary ? System.Windows.Media.Brushes.White : ThemePalette.Fg(255),
        BorderBrush = ThemePalette.Line(64, 64, 64),
        BorderThickness = new Thickness(1)
    };
}
