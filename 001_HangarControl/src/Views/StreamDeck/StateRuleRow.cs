/*
 * Builds, in code, a bordered editor row for one value-band appearance rule, with a name, an
 * inclusive lower and upper bound, an icon, label text, text and background colours, and a lit
 * flag. Load copies a StreamDeckStateRule into the controls, and Save reads them back into a new
 * rule. Every user edit goes through Raise, which fires Changed unless the _loading flag is set.
 * The arrow and remove buttons only hand this row to MoveRequested or RemoveRequested, so the
 * subscriber does the reordering and removal. Icon lists are filled, selected and read through
 * static helpers on StreamDeckBindingWindow.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using HangarControl.Services.StreamDeck;

namespace HangarControl.Views.StreamDeck;

/// <summary>
/// One conditional appearance rule: when the value is inside
/// <see cref="StreamDeckStateRule.Min"/>..<see cref="StreamDeckStateRule.Max"/> (each end optional),
/// draw the chosen icon/label/colours.
/// </summary>
public sealed class StateRuleRow : Border
{
    /// <summary>
    /// Fires after a user edit to any field, but not during construction or Load, because Raise
    /// checks _loading first.
    /// </summary>
    public Action Changed;
    /// <summary>The rule asked to be removed.</summary>
    public Action<StateRuleRow> RemoveRequested;
    /// <summary>
    /// The rule asked to move — <c>-1</c> up, <c>+1</c> down.
    /// </summary>
    public Action<StateRuleRow, int> MoveRequested;

    private readonly TextBox _txtName;
    /// <summary>
    /// These boxes hold numbers in invariant-culture form, and a blank box means that end of the
    /// band is open.
    /// </summary>
    private readonly TextBox _txtMin, _txtMax;
    private readonly ComboBox _cmbIconCategory;
    private readonly ComboBox _cmbIcon;
    private readonly TextBox _txtLabel;
    private readonly ColorSwatchButton _btnLabelColor;
    private readonly ColorSwatchButton _btnBgColor;
    private readonly CheckBox _chkIsOn;

    // Set while the controls are built or loaded, so their change events don't raise Changed().
    private bool _loading = true;

    /// <summary>
    /// _loading starts true, so any change event that fires before the last line of the constructor
    /// stays silent.
    /// </summary>
    public StateRuleRow()
    {
        // Resource references, unlike plain assignments, update these brushes when the application
        // swaps the named resources at runtime.
        SetResourceReference(BackgroundProperty, "App.SurfaceBrush");
        SetResourceReference(BorderBrushProperty, "App.BorderBrush");
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(4);
        Padding = new Thickness(10);
        Margin = new Thickness(0, 0, 0, 6);

        var outer = new StackPanel();

        // Row 1: name, value range, move/remove.
        var row1 = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        // The seven columns are the name (110), "value from", min (70), "to", max (70), a star
        // filler that pushes the buttons to the right edge, and then the buttons.
        row1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        row1.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
        row1.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
        row1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row1.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _txtName = new TextBox
        {
            VerticalContentAlignment = VerticalAlignment.Center,
            ToolTip = "Your own name for this position, e.g. STANDBY. Shown here only.",
        };
        _txtName.TextChanged += (_, _) => Raise();
        Grid.SetColumn(_txtName, 0);
        row1.Children.Add(_txtName);

        row1.Children.Add(Label("value from", 1, new Thickness(10, 0, 6, 0)));

        _txtMin = new TextBox
        {
            FontFamily = new FontFamily("Consolas"),
            VerticalContentAlignment = VerticalAlignment.Center,
            ToolTip = "Lower end of the band, included. Leave empty for no lower limit.",
        };
        _txtMin.TextChanged += (_, _) => Raise();
        Grid.SetColumn(_txtMin, 2);
        row1.Children.Add(_txtMin);

        row1.Children.Add(Label("to", 3, new Thickness(6, 0, 6, 0)));

        _txtMax = new TextBox
        {
            FontFamily = new FontFamily("Consolas"),
            VerticalContentAlignment = VerticalAlignment.Center,
            ToolTip = "Upper end of the band, included. Leave empty for no upper limit.\n"
                + "For an exact value like 1, put 1 in both boxes.",
        };
        _txtMax.TextChanged += (_, _) => Raise();
        Grid.SetColumn(_txtMax, 4);
        row1.Children.Add(_txtMax);

        var arrows = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // The row never moves itself; it only passes -1 or +1 to whoever handles MoveRequested.
        arrows.Children.Add(SmallButton("▲", "Move up", () => MoveRequested?.Invoke(this, -1)));
        arrows.Children.Add(SmallButton("▼", "Move down", () => MoveRequested?.Invoke(this, 1)));
        arrows.Children.Add(SmallButton("✕", "Remove this rule", () => RemoveRequested?.Invoke(this)));
        Grid.SetColumn(arrows, 6);
        row1.Children.Add(arrows);

        outer.Children.Add(row1);

        // Row 2: icon category and icon.
        var row2 = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        row2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
        row2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        row2.Children.Add(Label("Icon", 0, new Thickness(0, 0, 6, 0)));

        _cmbIconCategory = new ComboBox { Margin = new Thickness(0, 0, 6, 0) };
        // The categories are filled before the SelectionChanged handler is attached, so filling
        // them cannot trigger a refill of the icon list.
        StreamDeckBindingWindow.PopulateIconCategories(_cmbIconCategory);
        _cmbIconCategory.SelectionChanged += (_, _) =>
        {
            // While _loading is set, a category change neither refills the icon list nor raises
            // Changed. A user's pick refills _cmbIcon for the new category and then reports the
            // edit.
            if (_loading) return;
            StreamDeckBindingWindow.PopulateIconsForCategory(_cmbIconCategory, _cmbIcon);
            Raise();
        };
        Grid.SetColumn(_cmbIconCategory, 1);
        row2.Children.Add(_cmbIconCategory);

        _cmbIcon = new ComboBox
        {
            ToolTip = "Leave on (None) to keep whatever icon the key already uses for this position.",
        };
        _cmbIcon.SelectionChanged += (_, _) => Raise();
        Grid.SetColumn(_cmbIcon, 2);
        row2.Children.Add(_cmbIcon);

        outer.Children.Add(row2);

        // Row 3: text, its colour, the key's background, and whether it's lit at all.
        var row3 = new Grid();
        row3.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
        row3.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row3.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row3.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row3.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        row3.Children.Add(Label("Text", 0, new Thickness(0, 0, 6, 0)));

        _txtLabel = new TextBox
        {
            Margin = new Thickness(0, 0, 6, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            ToolTip = "Text drawn on the key in this position. Leave empty for no text.",
        };
        _txtLabel.TextChanged += (_, _) => Raise();
        Grid.SetColumn(_txtLabel, 1);
        row3.Children.Add(_txtLabel);

        _btnLabelColor = new ColorSwatchButton
        {
            Hex = "#FFFFFF",
            Width = 96,
            Margin = new Thickness(0, 0, 6, 0),
            ToolTip = "Text colour for this position.",
        };
        // Colour edits are reported both through the swatch's HexChanged callback and on Click.
        _btnLabelColor.HexChanged = _ => Raise();
        _btnLabelColor.Click += (_, _) => Raise();
        Grid.SetColumn(_btnLabelColor, 2);
        row3.Children.Add(_btnLabelColor);

        _btnBgColor = new ColorSwatchButton
        {
            Hex = "#000000",
            Width = 96,
            Margin = new Thickness(0, 0, 10, 0),
            ToolTip = "Background colour for this position.",
        };
        _btnBgColor.HexChanged = _ => Raise();
        _btnBgColor.Click += (_, _) => Raise();
        Grid.SetColumn(_btnBgColor, 3);
        row3.Children.Add(_btnBgColor);

        // Starting checked matches Load, which treats a missing IsOn as lit.
        _chkIsOn = new CheckBox
        {
            Content = "Key lit",
            VerticalAlignment = VerticalAlignment.Center,
            IsChecked = true,
            ToolTip = "Whether the Stream Deck's own key highlight is on in this position.\n"
                + "Turn this off for the OFF position so the key isn't permanently lit.",
        };
        _chkIsOn.Checked += (_, _) => Raise();
        _chkIsOn.Unchecked += (_, _) => Raise();
        Grid.SetColumn(_chkIsOn, 4);
        row3.Children.Add(_chkIsOn);

        outer.Children.Add(row3);

        Child = outer;
        _loading = false;
    }

    public void Load(StreamDeckStateRule r)
    {
        // _loading silences every handler while the fields are being overwritten, so loading a
        // rule does not look like a user edit.
        _loading = true;
        // The finally block clears _loading even if a setter or SelectIcon throws; without it the
        // row would stop raising Changed for good.
        try
        {
            _txtName.Text = r.Name ?? "";
            // Invariant culture keeps "0.5" as "0.5" on any locale, which matches the parse in
            // Save. A null bound shows as an empty box, meaning an open end.
            _txtMin.Text = r.Min?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
            _txtMax.Text = r.Max?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
            // Stored text keeps line breaks as the two characters backslash and n, and they become
            // real newlines for editing. For example, a stored "ON\nAIR" shows on two lines. Save
            // reverses this.
            _txtLabel.Text = (r.LabelText ?? "").Replace("\\n", "\n");
            // A blank stored colour falls back to the same defaults the constructor sets: white
            // text and a black background.
            _btnLabelColor.Hex = string.IsNullOrWhiteSpace(r.LabelColor) ? "#FFFFFF" : r.LabelColor;
            _btnBgColor.Hex = string.IsNullOrWhiteSpace(r.BgColor) ? "#000000" : r.BgColor;
            _chkIsOn.IsChecked = r.IsOn ?? true;
            // The icon is set last and through the helper, because it has to choose the category
            // as well as the icon within it.
            StreamDeckBindingWindow.SelectIcon(_cmbIconCategory, _cmbIcon, r.IconId);
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Each call builds a new rule from whatever the controls show right now.
    /// </summary>
    public StreamDeckStateRule Save()
    {
        // A blank or unparseable box means "no limit on that side" rather than 0.
        double? Num(string s)
        {
            s = (s ?? "").Trim();
            if (s.Length == 0) return null;
            return double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
        }

        // Name passes through Nz, so a blank name is saved as null, and Load turns it back into
        // "".
        return new StreamDeckStateRule
        {
            Name = Nz(_txtName.Text),
            Min = Num(_txtMin.Text),
            Max = Num(_txtMax.Text),
            IconId = StreamDeckBindingWindow.SelectedIconId(_cmbIcon),
            LabelText = (_txtLabel.Text ?? "").Replace("\r\n", "\n").Replace("\n", "\\n"),
            LabelColor = _btnLabelColor.Hex,
            BgColor = _btnBgColor.Hex,
            IsOn = _chkIsOn.IsChecked == true,
        };
    }

    /// <summary>
    /// This is the single gate for Changed, and it stays closed while construction or Load holds
    /// _loading.
    /// </summary>
    private void Raise()
    {
        if (_loading) return;
        Changed?.Invoke();
    }

    /// <summary>
    /// Builds a secondary-coloured caption that is already placed in the given grid column, so the
    /// caller only has to add it to the grid.
    /// </summary>
    private static TextBlock Label(string text, int column, Thickness margin)
    {
        var l = new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = margin,
            FontSize = 12,
        };
        l.SetResourceReference(TextBlock.ForegroundProperty, "App.TextSecondaryBrush");
        Grid.SetColumn(l, column);
        return l;
    }

    /// <summary>
    /// Builds a compact themed button, and a click simply runs onClick, which here invokes one of
    /// the row's request delegates.
    /// </summary>
    private static Button SmallButton(string glyph, string tip, Action onClick)
    {
        var b = new Button
        {
            Content = glyph,
            Width = 26,
            Height = 24,
            Margin = new Thickness(4, 0, 0, 0),
            FontSize = 11,
            ToolTip = tip,
        };
        b.SetResourceReference(BackgroundProperty, "App.SurfaceAltBrush");
        b.SetResourceReference(BorderBrushProperty, "App.BorderBrush");
        b.SetResourceReference(Control.ForegroundProperty, "App.TextSecondaryBrush");
        b.BorderThickness = new Thickness(1);
        b.Click += (_, _) => onClick();
        return b;
    }

    // Blank or whitespace-only text maps to null.
    internal static string Nz(string s) => string.IsNullOrWhiteSpace(s) ? null : s;
}
