/*
 * Builds a fixed-size modal window in code that collects a label and a numeric value, pre-filled
 * from an existing entry when editing. On OK the label is trimmed, and a blank label or an
 * unparseable number shows a warning box and keeps the dialog open. Otherwise a new uppercased
 * entry is stored in ResultEntry and DialogResult becomes true. Cancel sets DialogResult to false
 * without touching ResultEntry, so callers should read ResultEntry only after ShowDialog returns
 * true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using HangarControl.Helpers;
using HangarControl.Services.ControlBindings;

namespace HangarControl.Views.ControlBindings;

/// <summary>
/// Dialog for adding or editing a named enum value within an HC variable.
/// </summary>
public class HcEnumEntryDialog : Window
{
    private readonly TextBox _txtLabel;
    private readonly TextBox _txtValue;

    /// <summary>
    /// Stays null until OK passes validation; it is then a new object, and the entry passed to the
    /// constructor is not modified.
    /// </summary>
    public HcVariableStore.HcEnumEntry? ResultEntry { get; private set; }

    /// <summary>
    /// A null existing entry selects add mode, with the "Add" title, an empty label and the value
    /// text "0".
    /// </summary>
    public HcEnumEntryDialog(HcVariableStore.HcEnumEntry? existing = null)
    {
        Title  = existing != null ? "Edit Named Value" : "Add Named Value";
        Width  = 320;
        Height = 200;
        // Centring on the owner takes effect only when the caller sets Owner before showing the
        // dialog.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = ThemePalette.Bg(18, 20, 23);
        Foreground = ThemePalette.Fg(220);
        ResizeMode = ResizeMode.NoResize;

        // The shared style is applied only if the resource is found; the properties set locally
        // above still take precedence over its setters.
        if (Application.Current.TryFindResource("App.ChromeDialogStyle") is Style chromeStyle)
            Style = chromeStyle;

        var stack = new StackPanel { Margin = new Thickness(16) };

        stack.Children.Add(new TextBlock
        {
            Text = "Label (e.g. NAV1):",
            Foreground = ThemePalette.Fg(220),
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 3)
        });

        _txtLabel = new TextBox
        {
            Background = ThemePalette.Bg(28, 30, 34),
            Foreground = ThemePalette.Fg(220),
            BorderBrush = ThemePalette.Line(64, 64, 64),
            Padding = new Thickness(6, 4, 6, 4),
            Text = existing?.Label ?? ""
        };
        stack.Children.Add(_txtLabel);

        stack.Children.Add(new TextBlock
        {
            Text = "Numeric Value:",
            Foreground = ThemePalette.Fg(220),
            FontSize = 12,
            Margin = new Thickness(0, 8, 0, 3)
        });

        _txtValue = new TextBox
        {
            Background = ThemePalette.Bg(28, 30, 34),
            Foreground = ThemePalette.Fg(220),
            BorderBrush = ThemePalette.Line(64, 64, 64),
            Padding = new Thickness(6, 4, 6, 4),
            Text = existing?.Value.ToString() ?? "0"
        };
        stack.Children.Add(_txtValue);

        var btnRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0)
        };

        var btnOk = new Button
        {
            Content = "OK",
            Padding = new Thickness(12, 5, 12, 5),
            Margin = new Thickness(0, 0, 8, 0),
            Background = ThemePalette.Bg(192, 64, 0),
            Foreground = Brushes.White,
            BorderBrush = ThemePalette.Line(64, 64, 64),
            BorderThickness = new Thickness(1)
        };

        var btnCancel = new Button
        {
            Content = "Cancel",
            Padding = new Thickness(12, 5, 12, 5),
            Background = ThemePalette.Bg(40, 42, 48),
            Foreground = ThemePalette.Fg(255),
            BorderBrush = ThemePalette.Line(64, 64, 64),
            BorderThickness = new Thickness(1)
        };

        btnOk.Click += (_, __) =>
        {
            // Trimming here plus uppercasing below turns an input such as "  nav1 " into "NAV1".
            string label = _txtLabel.Text.Trim();
            if (string.IsNullOrWhiteSpace(label))
            {
                MessageBox.Show(this, "Please enter a label.", "Label Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // double.TryParse uses the current culture and accepts exponent forms, so "1e3" is
            // stored as 1000.
            if (!double.TryParse(_txtValue.Text.Trim(), out double val))
            {
                MessageBox.Show(this, "Please enter a valid numeric value.", "Invalid Value", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Invariant uppercasing gives the same label on every machine culture.
            ResultEntry = new HcVariableStore.HcEnumEntry { Label = label.ToUpperInvariant(), Value = val };
            // Setting DialogResult requires the window to have been opened with ShowDialog; the
            // value becomes the return value of that call.
            DialogResult = true;
            Close();
        };

        btnCancel.Click += (_, __) =>
        {
            // Closing through the title bar also makes ShowDialog return false.
            DialogResult = false;
            Close();
        };

        btnRow.Children.Add(btnOk);
        btnRow.Children.Add(btnCancel);
        stack.Children.Add(btnRow);

        Content = stack;
    }
}
