/*
 * A modal editor, built in code, for one layer's auto-cancel setting: an on/off switch, a timeout
 * in seconds and the value written on cancel. The constructor first seeds the Result properties
 * from its arguments. It then builds either a read-only message, when the layer is not writable,
 * or the seconds box, plus a value box only for the "HcVar" kind. OK parses the boxes back into
 * the Result properties and sets DialogResult to true. Cancel or Escape leaves them as seeded, and
 * ResultEnabled, which is never seeded, stays false. The kind and name are only shown, never
 * edited.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using HangarControl.Helpers;

namespace HangarControl.Views.ControlBindings
{
    /// <summary>
    /// Per-layer timeout editor. Enable checkbox + "return after" seconds + optional on-cancel
    /// variable/flag.
    /// </summary>
    public class LayerAutoCancelDialog : Window
    {
        /// <summary>
        /// The boxes are nullable because the seconds box exists only when writable and the value
        /// box only when writable and the kind is HcVar; the checkbox is always created.
        /// </summary>
        private readonly CheckBox? _enableBox;
        private readonly TextBox? _secondsBox;
        private readonly TextBox? _valueBox;
        private readonly bool _writable;
        /// <summary>
        /// Fallback for OK when the typed seconds do not parse or are not positive.
        /// </summary>
        private readonly double _seedSeconds;

        public bool ResultEnabled { get; private set; }
        public double ResultSeconds { get; private set; }
        /// <summary>
        /// ResultKind and ResultName are returned exactly as passed in; nothing in the dialog
        /// changes them.
        /// </summary>
        public string ResultKind { get; private set; }
        public string ResultName { get; private set; }
        public double ResultValue { get; private set; }

        public LayerAutoCancelDialog(
            bool enabled,
            double seconds,
            bool writable,
            string reason,
            string kind,
            string name,
            double value)
        {
            _writable = writable;
            _seedSeconds = seconds;
            // Seeding the results first means that fields OK does not overwrite still hand back
            // the caller's own values.
            ResultKind = kind;
            ResultName = name;
            ResultValue = value;
            ResultSeconds = seconds;

            Title = "Auto-Cancel Layer";
            Width = 420;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            ResizeMode = ResizeMode.NoResize;
            // FindResource throws when the style resource is missing, so this dialog needs the
            // application resources to be loaded.
            Style = (Style)Application.Current.FindResource("App.ChromeDialogStyle");
            Background = ThemePalette.Bg(0x14, 0x14, 0x14);
            Foreground = ThemePalette.Fg(0xFF);

            var panel = new StackPanel { Margin = new Thickness(14) };

            // A non-writable layer always shows an unchecked, disabled box, whatever its stored
            // enabled flag says.
            _enableBox = new CheckBox
            {
                Content = "Return to the default layer after a period of inactivity",
                IsChecked = enabled && writable,
                IsEnabled = writable,
                Foreground = ThemePalette.Fg(0xFF),
                Margin = new Thickness(0, 0, 0, 10)
            };
            panel.Children.Add(_enableBox);

            if (!writable)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(reason)
                        ? "Auto-cancel isn't available for this layer's condition."
                        : reason,
                    Foreground = ThemePalette.Fg(0xC0, 0x40, 0x00),
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 12,
                    Margin = new Thickness(0, 0, 0, 8)
                });
            }
            else
            {
                panel.Children.Add(new TextBlock
                {
                    Text = "Return after (seconds of no input on this device):",
                    Foreground = ThemePalette.Fg(0xCC, 0xCC, 0xCC),
                    Margin = new Thickness(0, 0, 0, 4)
                });
                // The invariant culture keeps a '.' decimal separator, so OK's invariant parse
                // reads the seeded text back, e.g. 2.5 shows "2.5", 3 shows "3" and 1.234 shows
                // "1.23".
                _secondsBox = new TextBox
                {
                    Text = seconds.ToString("0.##", CultureInfo.InvariantCulture),
                    Background = ThemePalette.Bg(0x0D, 0x0D, 0x0D),
                    Foreground = ThemePalette.Fg(0xFF),
                    BorderBrush = ThemePalette.Line(0x44, 0x44, 0x44),
                    Padding = new Thickness(6, 4, 6, 4),
                    Margin = new Thickness(0, 0, 0, 10),
                    Width = 90,
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                panel.Children.Add(_secondsBox);

                // Kinds are matched case-insensitively. For a Flag, a non-zero value reads as
                // "set" and zero as "clear"; every other kind gets the variable wording.
                var docLabel = kind.Equals("Flag", StringComparison.OrdinalIgnoreCase)
                    ? (value != 0 ? $"On cancel: set Flag “{name}”" : $"On cancel: clear Flag “{name}”")
                    : $"On cancel: set HC Variable “{name}” to:";

                panel.Children.Add(new TextBlock
                {
                    Text = docLabel,
                    Foreground = ThemePalette.Fg(0x99, 0x99, 0x99),
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 11,
                    Margin = new Thickness(0, 0, 0, 4)
                });
                // Only HcVar gets an editable value. For a Flag the value only picks set or clear
                // and goes back unchanged.
                if (kind.Equals("HcVar", StringComparison.OrdinalIgnoreCase))
                {
                    // Shows up to three decimals: 0.5 shows "0.5" and 1.23456 shows "1.235".
                    _valueBox = new TextBox
                    {
                        Text = value.ToString("0.###", CultureInfo.InvariantCulture),
                        Background = ThemePalette.Bg(0x0D, 0x0D, 0x0D),
                        Foreground = ThemePalette.Fg(0xFF),
                        BorderBrush = ThemePalette.Line(0x44, 0x44, 0x44),
                        Padding = new Thickness(6, 4, 6, 4),
                        Margin = new Thickness(0, 0, 0, 6),
                        Width = 90,
                        HorizontalAlignment = HorizontalAlignment.Left
                    };
                    panel.Children.Add(_valueBox);
                }
            }

            var buttonsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 6, 0, 0)
            };

            var okButton = new Button
            {
                Content = "OK",
                Width = 70,
                Padding = new Thickness(6, 4, 6, 4),
                Margin = new Thickness(0, 0, 6, 0),
                IsDefault = true,
                Background = ThemePalette.Bg(0xC0, 0x40, 0x00),
                Foreground = Brushes.White,
                BorderBrush = ThemePalette.Line(0xC0, 0x40, 0x00)
            };
            okButton.Click += (_, __) =>
            {
                // A non-writable layer always comes back disabled with its original seconds, and
                // it still counts as accepted.
                if (!_writable)
                {
                    ResultEnabled = false;
                    ResultSeconds = _seedSeconds;
                    DialogResult = true;
                    return;
                }

                // The null-forgiving operator holds because the constructor always assigns the
                // checkbox.
                ResultEnabled = _enableBox!.IsChecked == true;
                double secs = _seedSeconds;
                // For example "4" gives 4 and "1e1" gives 10 (Float allows an exponent), while
                // "0", "-2", "abc" or an empty box keep the seeded seconds.
                if (_secondsBox != null && double.TryParse(_secondsBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double secParsed) && secParsed > 0)
                    secs = secParsed;
                ResultSeconds = secs;

                // Unlike the seconds, zero and negative values are accepted. Text that does not
                // parse leaves the seeded value in place.
                if (_valueBox != null && double.TryParse(_valueBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double valParsed))
                    ResultValue = valParsed;

                DialogResult = true;
            };
            buttonsPanel.Children.Add(okButton);

            // IsCancel lets Escape or this button close the dialog with DialogResult false,
            // without running OK's parsing.
            var cancelButton = new Button
            {
                Content = "Cancel",
                Width = 70,
                Padding = new Thickness(6, 4, 6, 4),
                IsCancel = true,
                Background = ThemePalette.Bg(0x2A, 0x2A, 0x2A),
                Foreground = ThemePalette.Fg(0xFF),
                BorderBrush = ThemePalette.Line(0x44, 0x44, 0x44)
            };
            buttonsPanel.Children.Add(cancelButton);

            panel.Children.Add(buttonsPanel);
            Content = panel;
        }
    }
}
