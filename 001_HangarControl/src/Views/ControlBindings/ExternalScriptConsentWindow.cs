/*
 * Builds, entirely in code, a modal prompt asking whether a binding script sent by another program
 * should be applied to a profile, and records the answer in Choice. The constructor writes one
 * message from the profile name, the optional script name and the binding and layer counts, then
 * adds three buttons made by Btn. Each button's click handler stores its Answer and sets
 * DialogResult, which closes the window. Choice starts as No, so closing the window without a
 * button leaves it as No.
 */
using System.Windows;
using System.Windows.Controls;

namespace HangarControl.Views.ControlBindings
{
    /// <summary>
    /// The ask-each-time consent prompt. Three outcomes: the script applies, it doesn't, or it
    /// applies and later ones stop asking. Dismissing it any other way is No.
    /// </summary>
    public sealed class ExternalScriptConsentWindow : Window
    {
        public enum Answer { No, Once, Always }

        /// <summary>
        /// Starts as No, so closing the window from its frame, which never runs Btn's handler,
        /// still reads as a refusal.
        /// </summary>
        public Answer Choice { get; private set; } = Answer.No;

        public ExternalScriptConsentWindow(string profileName, string scriptName, int bindings, int newLayers)
        {
            Title = "Binding script from another program";
            Width = 520;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Topmost together with the screen-centred start and a taskbar entry keeps the prompt
            // visible even when the main window is not the active one.
            Topmost = true;
            ShowInTaskbar = true;

            Background = Helpers.ThemePalette.Bg(0x14, 0x14, 0x14);
            Foreground = Helpers.ThemePalette.Fg(0xDC);
            // TryFindResource returns null instead of throwing when the style is missing, so the
            // window then just keeps its default look.
            if (Application.Current.TryFindResource("App.ChromeDialogStyle") is Style chrome) Style = chrome;

            // Pluralises each count separately and only mentions layers when there are any: 1 and
            // 0 give "1 binding"; 3 and 2 give "3 bindings and 2 new layers"; 0 and 0 give "0
            // bindings".
            string what = $"{bindings} binding{(bindings == 1 ? "" : "s")}"
                       + (newLayers > 0 ? $" and {newLayers} new layer{(newLayers == 1 ? "" : "s")}" : "");

            var panel = new StackPanel { Margin = new Thickness(18) };

            // A null, empty or blank scriptName adds no parentheses at all.
            panel.Children.Add(new TextBlock
            {
                Text = $"A program on this PC wants to apply a binding script to the profile \"{profileName}\""
                     + (string.IsNullOrWhiteSpace(scriptName) ? "" : $" ({scriptName})")
                     + $": {what}. HangarControl has already checked every line.\n\n"
                     + "It takes effect right away. Undo Last Script in Import Script puts it back.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 16),
            });

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
            };

            var always = Btn("Apply and don't ask again", Answer.Always, false);
            always.ToolTip = "Scripts from other programs apply without this question. Turn it back off in Import Script.";
            buttons.Children.Add(always);
            buttons.Children.Add(Btn("Apply", Answer.Once, true));
            var no = Btn("Don't apply", Answer.No, false);
            // IsCancel makes Escape click this button, which runs the same handler and so records
            // No with DialogResult false.
            no.IsCancel = true;
            buttons.Children.Add(no);

            panel.Children.Add(buttons);
            Content = panel;
        }

        private Button Btn(string text, Answer a, bool primary)
        {
            var b = new Button
            {
                Content = text,
                MinWidth = 90,
                Padding = new Thickness(12, 5, 12, 5),
                Margin = new Thickness(8, 0, 0, 0),
                Background = primary ? Helpers.ThemePalette.Bg(0xC0, 0x40, 0x00) : Helpers.ThemePalette.Bg(0x28, 0x2A, 0x30),
                Foreground = primary ? System.Windows.Media.Brushes.White : Helpers.ThemePalette.Fg(0xFF),
                BorderBrush = Helpers.ThemePalette.Line(0x40, 0x40, 0x40),
                BorderThickness = new Thickness(1),
            };
            // Setting DialogResult closes a window opened with ShowDialog. Once and Always both
            // give true, so a caller has to read Choice to tell a one-off apply from a standing
            // one.
            b.Click += (_, _) => { Choice = a; DialogResult = a != Answer.No; };
            return b;
        }
    }
}
