/*
 * Lists the other profiles that have voice commands for the current voice device and lets the user
 * pick one to copy from. Candidates loads the profile store, counts each profile's effective
 * commands, and returns the items sorted by hangar and then by profile. The caller passes that
 * list to the constructor, which builds the whole window in code. Accept stores the chosen
 * profile's id and name and closes the dialog with a true result, so callers should read
 * SelectedProfileId only after ShowDialog returns true.
 */
using HangarControl.Services;
using HangarControl.Services.Voice;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using HangarControl.Helpers;

namespace HangarControl.Views.ControlBindings
{
    /// <summary>
    /// Pick a profile to copy its Voice Assistant commands from.
    /// </summary>
    public sealed class VoiceCopyDialog : Window
    {
        private readonly ListBox _list;
        private readonly Button _btnCopy;

        /// <summary>
        /// This is evaluated on each access. It gives the buttons their border colour, the fill of
        /// the primary button, and the text colour of the secondary button.
        /// </summary>
        private static Brush Accent => ThemePalette.Bg(192, 64, 0);

        public sealed record Item(Guid ProfileId, string Profile, string Hangar, int Count);

        public Guid SelectedProfileId { get; private set; }
        public string SelectedProfileName { get; private set; } = "";

        /// <summary>Every other profile that has voice commands set up for the current voice device.</summary>
        public static List<Item> Candidates(Guid currentProfileId)
        {
            var result = new List<Item>();
            ProfileStore.Data data;
            // If the store fails to load, the method returns an empty list instead of throwing,
            // and the dialog shows no rows.
            try { data = new ProfileStore().Load(); }
            catch { return result; }

            foreach (var p in data.Profiles)
            {
                if (p.Id == currentProfileId) continue;
                int n;
                // If a profile's effective commands cannot be resolved, it counts as zero and is
                // left out, just like a profile with no commands.
                try { n = VoiceCommandStore.ResolveEffective(p.Id, VoiceRuntime.DeviceGuid).Count; }
                catch { n = 0; }
                if (n <= 0) continue;
                // A profile with no matching hangar gets an empty hangar name. That name sorts
                // first, and the row text drops the hangar prefix.
                string hangar = data.Hangers.FirstOrDefault(h => h.Id == p.HangerId)?.Name ?? "";
                result.Add(new Item(p.Id, p.Name, hangar, n));
            }
            return result.OrderBy(i => i.Hangar).ThenBy(i => i.Profile).ToList();
        }

        public VoiceCopyDialog(List<Item> items)
        {
            Title = "Voice Commands";
            Width = 520;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            this.SetResourceReference(BackgroundProperty, "App.SurfaceBrush");
            if (Application.Current.TryFindResource("App.ChromeDialogStyle") is Style s) Style = s;

            var root = new StackPanel { Margin = new Thickness(20) };
            root.Children.Add(Text("Copy voice commands from another profile", 16, FontWeights.SemiBold));
            root.Children.Add(SecondaryText(
                "Pick the profile to copy from. Its commands are added to this profile with what each one does. " +
                "Anything you already have here is skipped, so nothing of yours is overwritten."));

            _list = new ListBox { Margin = new Thickness(0, 12, 0, 0), MaxHeight = 380 };
            foreach (var it in items)
            {
                var row = new StackPanel { Margin = new Thickness(4) };
                row.Children.Add(Text(it.Profile, 14, FontWeights.SemiBold));
                // Example: hangar "North" with 1 command shows "North  •  1 command", and no
                // hangar with 3 commands shows "3 commands".
                string where = it.Hangar.Length > 0 ? it.Hangar + "  •  " : "";
                row.Children.Add(SecondaryText($"{where}{it.Count} command{(it.Count == 1 ? "" : "s")}"));
                _list.Items.Add(new ListBoxItem { Content = row, Tag = it });
            }
            // The handler reads _btnCopy, which is assigned later in this constructor. No item is
            // selected while the rows are added, so the handler does not run before the field is
            // set.
            _list.SelectionChanged += (_, __) => _btnCopy.IsEnabled = _list.SelectedItem is ListBoxItem;
            // A double-click accepts only when a row is selected, which matches the enabled state
            // of the Copy button.
            _list.MouseDoubleClick += (_, __) => { if (_list.SelectedItem is ListBoxItem) Accept(); };
            root.Children.Add(_list);

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0),
            };
            var cancel = MakeButton("Cancel", false);
            // IsCancel makes Escape trigger this button. Setting DialogResult then closes the
            // modal window with a false result.
            cancel.IsCancel = true;
            cancel.Click += (_, __) => { DialogResult = false; };
            buttons.Children.Add(cancel);
            _btnCopy = MakeButton("Copy", true);
            _btnCopy.Margin = new Thickness(8, 0, 0, 0);
            // Copy starts disabled and is enabled by the SelectionChanged handler once a row is
            // picked.
            _btnCopy.IsEnabled = false;
            _btnCopy.Click += (_, __) => Accept();
            buttons.Children.Add(_btnCopy);
            root.Children.Add(buttons);

            Content = root;
        }

        private void Accept()
        {
            // The pattern returns early when nothing is selected, and pulls the Item that the
            // constructor stored in the row's Tag.
            if (_list.SelectedItem is not ListBoxItem { Tag: Item picked }) return;
            SelectedProfileId = picked.ProfileId;
            SelectedProfileName = picked.Profile;
            // Setting DialogResult to true closes a window shown through ShowDialog, and
            // ShowDialog then returns true.
            DialogResult = true;
        }

        private static TextBlock Text(string text, double size, FontWeight weight)
        {
            var t = new TextBlock { Text = text, FontSize = size, FontWeight = weight, TextWrapping = TextWrapping.Wrap };
            t.SetResourceReference(TextBlock.ForegroundProperty, "App.TextBrush");
            return t;
        }

        private static TextBlock SecondaryText(string text)
        {
            var t = new TextBlock
            {
                Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0),
            };
            t.SetResourceReference(TextBlock.ForegroundProperty, "App.TextSecondaryBrush");
            return t;
        }

        private static Button MakeButton(string text, bool primary)
        {
            // A primary button is filled with the accent colour and has white text. A secondary
            // button is transparent and uses accent-coloured text.
            var b = new Button
            {
                Content = text,
                Padding = new Thickness(14, 6, 14, 6),
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(1),
                BorderBrush = Accent,
                Background = primary ? Accent : Brushes.Transparent,
                Foreground = primary ? Brushes.White : Accent,
            };
            return b;
        }
    }
}
