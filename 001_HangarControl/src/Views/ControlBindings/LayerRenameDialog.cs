/*
 * A small modal dialog, built in code, that asks for one line of text under a caller-supplied
 * title and label, starting from an optional default. OK and Enter close it with DialogResult
 * true, while Cancel and Escape close it with false. The caller then reads ResultText, which reads
 * straight from the live text box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using HangarControl.Helpers;

namespace HangarControl.Views.ControlBindings
{
    /// <summary>
    /// Tiny input dialog for renaming profiles and layers.
    /// </summary>
    public class LayerRenameDialog : Window
    {
        private readonly TextBox _textBox;

        /// <summary>
        /// Reads the box on every access, with no trimming or emptiness check, so it can be empty
        /// or blank and still holds the typed text after Cancel. Callers must check the dialog
        /// result and validate the text themselves.
        /// </summary>
        public string ResultText => _textBox.Text;

        public LayerRenameDialog(string title, string label, string defaultValue = "")
        {
            Title = title;
            Width = 360;
            Height = 150;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            ResizeMode = ResizeMode.NoResize;
            Style = (Style)Application.Current.FindResource("App.ChromeDialogStyle");
            Background = ThemePalette.Bg(0x14, 0x14, 0x14);
            Foreground = ThemePalette.Fg(0xFF);

            var panel = new StackPanel { Margin = new Thickness(12) };

            var labelText = new TextBlock
            {
                Text = label,
                Foreground = ThemePalette.Fg(0xCC, 0xCC, 0xCC),
                Margin = new Thickness(0, 0, 0, 6)
            };
            panel.Children.Add(labelText);

            _textBox = new TextBox
            {
                Text = defaultValue,
                Background = ThemePalette.Bg(0x0D, 0x0D, 0x0D),
                Foreground = ThemePalette.Fg(0xFF),
                BorderBrush = ThemePalette.Line(0x44, 0x44, 0x44),
                Padding = new Thickness(6, 4, 6, 4),
                Margin = new Thickness(0, 0, 0, 10)
            };
            // Selecting the default text means the first keystroke replaces it, once the box gets
            // focus on Loaded.
            _textBox.SelectAll();
            panel.Children.Add(_textBox);

            var buttonsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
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
            // IsDefault makes Enter click OK. Setting DialogResult closes the dialog shown with
            // ShowDialog.
            okButton.Click += (_, __) =>
            {
                DialogResult = true;
            };
            buttonsPanel.Children.Add(okButton);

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

            // Focus waits for Loaded because during construction the box is not yet part of a
            // shown window.
            Loaded += (_, __) => _textBox.Focus();
        }
    }
}
