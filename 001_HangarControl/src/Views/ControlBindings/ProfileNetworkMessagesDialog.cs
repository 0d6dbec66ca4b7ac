/*
 * Shows a borderless modal editor for one profile's list of network messages, loading the saved
 * list when it opens and writing it back only on Save. The constructor builds the fixed frame
 * first (header, scrolling list, footer buttons) and then adds one editable row per stored
 * message. Each row's controls are kept in a Row record in _rows, and _rows stays in step with the
 * visual children of _list. Collect turns the rows back into messages and validates each port;
 * both Test Send and Save go through it and stop if it returns null. If the profile has no
 * messages of its own, the header note names the profile they are inherited from.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using HangarControl.Helpers;
using System.Windows.Controls;
using System.Windows.Media;
using HangarControl.Services.ControlBindings;

namespace HangarControl.Views.ControlBindings
{
    /// <summary>
    /// Edits a profile's "network messages" - UDP/TCP strings sent whenever the profile
    /// becomes active (picked, an aircraft bound to it loads, or the service starts on it). Used to drive
    /// something like Deck Director so each Stream Deck switches profile to match the in-sim aircraft.
    /// Messages are stored per-profile and inherited by child profiles that define none of their own.
    /// </summary>
    public sealed class ProfileNetworkMessagesDialog : Window
    {
        /// <summary>
        /// Sets the owner only when the owner window is loaded; otherwise the dialog is centred on
        /// the screen, because the CenterOwner placement set in the constructor needs an owner.
        /// ShowDialog blocks until the dialog closes.
        /// </summary>
        public static void ShowFor(Window? owner, Guid profileId, string profileName)
        {
            var win = new ProfileNetworkMessagesDialog(profileId, profileName);
            if (owner != null && owner.IsLoaded) win.Owner = owner;
            else win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            win.ShowDialog();
        }

        /// <summary>
        /// Used by Test Send to resolve the messages this profile would inherit when no rows
        /// remain.
        /// </summary>
        private readonly Guid _profileId;
        private readonly string _profileName;
        /// <summary>
        /// Holds one entry per visible row, in display order, which matches the order of _list's
        /// children; Collect reads rows in this order.
        /// </summary>
        private readonly List<Row> _rows = new();
        private StackPanel _list = default!;
        private TextBlock _inheritNote = default!;
        /// <summary>
        /// Set only when the profile has no messages of its own. It then holds the name of the
        /// profile they are resolved from and stays null otherwise.
        /// </summary>
        private readonly string? _inheritedFrom;

        /// <summary>
        /// Keeps the input controls of one row so Collect can read them back later. Container is
        /// the row's outer Border, and Remove takes it out of _list.
        /// </summary>
        private sealed class Row
        {
            public CheckBox Enabled = default!;
            public TextBox Name = default!, Host = default!, Port = default!, Payload = default!;
            public ComboBox Protocol = default!;
            public CheckBox Newline = default!;
            public Border Container = default!;
        }

        /// <summary>
        /// The order of steps matters here: BuildContent must run before AddRow and
        /// UpdateInheritNote, because those write into _list and _inheritNote, which BuildContent
        /// creates.
        /// </summary>
        private ProfileNetworkMessagesDialog(Guid profileId, string profileName)
        {
            _profileId = profileId;
            _profileName = profileName;

            Title = "Profile Network Messages";
            Width = 860;
            SizeToContent = SizeToContent.Height;
            MaxHeight = 720;
            // WPF accepts AllowsTransparency only with WindowStyle.None. The transparent
            // background lets the rounded corners of the outer Border show instead of a square
            // window.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;

            var initial = ProfileNetworkMessages.Load(profileId);
            // The messages returned by Resolve are thrown away here. Only the out value is kept,
            // so the note can name the profile the messages come from.
            if (initial.Count == 0) ProfileNetworkMessages.Resolve(profileId, out _inheritedFrom);

            Content = BuildContent();
            foreach (var m in initial) AddRow(m);
            UpdateInheritNote();
        }

        /// <summary>
        /// Uses the brush from the current theme resources when the key exists; otherwise it builds
        /// a solid brush from the fallback colour.
        /// </summary>
        private Brush Res(string key, Color fallback)
            => TryFindResource(key) as Brush ?? new SolidColorBrush(fallback);

        private static Color Accent => ThemePalette.BgColor(192, 64, 0);

        private UIElement BuildContent()
        {
            var secondary = Res("App.TextSecondaryBrush", Color.FromRgb(153, 153, 153));

            var dialog = new Border
            {
                Background = Res("App.SurfaceBrush", Color.FromRgb(20, 20, 20)),
                BorderBrush = Res("App.AccentBrush", Accent),
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(24),
            };
            // Dragging anywhere on the dialog moves the window, since it has no title bar.
            // DragMove throws when the left button is not actually pressed, so that exception is
            // swallowed.
            dialog.MouseLeftButtonDown += (_, _) => { try { DragMove(); } catch { } };

            // With LastChildFill, the ScrollViewer added last takes whatever space the docked
            // header and footer leave. For this reason the header and footer must be added before
            // it.
            var root = new DockPanel { LastChildFill = true };

            var header = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
            header.Children.Add(new TextBlock
            {
                Text = "PROFILE NETWORK MESSAGES  •  " + _profileName.ToUpperInvariant(),
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Accent),
                Margin = new Thickness(0, 0, 0, 8),
            });
            header.Children.Add(new TextBlock
            {
                Text = "These messages go out whenever this profile becomes active: when you pick it, when an " +
                       "aircraft bound to it loads, and when the service starts on it. Use one message per " +
                       "Stream Deck to have an app like Deck Director switch each deck's profile to match.\n\n" +
                       "{profile} and {hangar} in a payload are filled in with the profile and hangar names. A " +
                       "child profile with no messages of its own uses its parent's.",
                FontSize = 12,
                Foreground = secondary,
                TextWrapping = TextWrapping.Wrap,
            });
            _inheritNote = new TextBlock
            {
                FontSize = 12,
                Foreground = new SolidColorBrush(Accent),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0),
                Visibility = Visibility.Collapsed,
            };
            header.Children.Add(_inheritNote);
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);

            // The star-width middle column takes up the spare width, which keeps Add and Test at
            // the left edge and Cancel and Save at the right.
            var footer = new Grid { Margin = new Thickness(0, 14, 0, 0), Background = Brushes.Transparent };
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var leftButtons = new StackPanel { Orientation = Orientation.Horizontal };
            var addBtn = new Button { Content = "Add Message", Width = 120, Height = 30, Margin = new Thickness(0, 0, 8, 0) };
            addBtn.Click += (_, _) => { AddRow(new ProfileNetworkMessages.Message()); UpdateInheritNote(); };
            var testBtn = new Button
            {
                Content = "Test Send",
                Width = 100,
                Height = 30,
                ToolTip = "Send the enabled messages above right now, without saving",
            };
            testBtn.Click += TestSend_Click;
            leftButtons.Children.Add(addBtn);
            leftButtons.Children.Add(testBtn);
            Grid.SetColumn(leftButtons, 0);
            footer.Children.Add(leftButtons);

            var rightButtons = new StackPanel { Orientation = Orientation.Horizontal };
            var cancel = new Button { Content = "Cancel", Width = 100, Height = 30, Margin = new Thickness(0, 0, 8, 0) };
            cancel.Click += (_, _) => { DialogResult = false; Close(); };
            var save = new Button
            {
                Content = "Save",
                Width = 120,
                Height = 30,
                Background = new SolidColorBrush(Accent),
                Foreground = ThemePalette.Fg(255),
                FontWeight = FontWeights.SemiBold,
            };
            save.Click += Save_Click;
            rightButtons.Children.Add(cancel);
            rightButtons.Children.Add(save);
            Grid.SetColumn(rightButtons, 2);
            footer.Children.Add(rightButtons);

            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);

            _list = new StackPanel();
            // With SizeToContent set to Height and MaxHeight set to 720, the window grows with the
            // rows until it reaches the cap, and after that the list scrolls. Turning off
            // horizontal scrolling gives the rows a fixed width, so the star column and payload
            // wrapping can work.
            root.Children.Add(new ScrollViewer
            {
                Content = _list,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            });

            dialog.Child = root;
            return dialog;
        }

        /// <summary>
        /// There are three cases: no rows with a known parent shows the inheritance text; no rows
        /// without one shows the empty hint; any rows hide the note.
        /// </summary>
        private void UpdateInheritNote()
        {
            if (_rows.Count == 0 && !string.IsNullOrEmpty(_inheritedFrom))
            {
                _inheritNote.Text = $"This profile has no messages of its own, so it sends the ones from its parent " +
                                    $"'{_inheritedFrom}'. Add a message here to use this profile's own instead.";
                _inheritNote.Visibility = Visibility.Visible;
            }
            else if (_rows.Count == 0)
            {
                _inheritNote.Text = "No messages yet. Click Add Message to make one.";
                _inheritNote.Visibility = Visibility.Visible;
            }
            else _inheritNote.Visibility = Visibility.Collapsed;
        }

        private static TextBlock Label(string t, Brush fg) => new()
        {
            Text = t,
            FontSize = 11,
            Foreground = fg,
            Margin = new Thickness(0, 0, 0, 3),
        };

        private void AddRow(ProfileNetworkMessages.Message m)
        {
            var secondary = Res("App.TextSecondaryBrush", Color.FromRgb(153, 153, 153));

            var container = new Border
            {
                Background = Res("App.SurfaceAltBrush", Color.FromRgb(26, 26, 26)),
                BorderBrush = Res("App.BorderBrush", Color.FromRgb(51, 51, 51)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 8),
            };

            var row = new Row { Container = container };

            var grid = new Grid { Background = Brushes.Transparent };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Columns: 0 checkbox, 1 name (fills the spare width), 2 protocol, 3 host, 4 port, 5
            // Remove. Row 1 below holds the payload.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            row.Enabled = new CheckBox
            {
                IsChecked = m.Enabled,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 10, 6),
                ToolTip = "Send this message",
            };
            Grid.SetColumn(row.Enabled, 0);
            grid.Children.Add(row.Enabled);

            // A local helper that places a caption above an input in the given column. It captures
            // grid and secondary from this call.
            StackPanel Field(string label, FrameworkElement input, int col, Thickness margin)
            {
                var sp = new StackPanel { Margin = margin };
                sp.Children.Add(Label(label, secondary));
                sp.Children.Add(input);
                Grid.SetColumn(sp, col);
                grid.Children.Add(sp);
                return sp;
            }

            row.Name = new TextBox { Text = m.Name ?? "", Height = 28, VerticalContentAlignment = VerticalAlignment.Center };
            Field("Name (optional)", row.Name, 1, new Thickness(0, 0, 8, 0));

            row.Protocol = new ComboBox { Height = 28 };
            row.Protocol.Items.Add("UDP");
            row.Protocol.Items.Add("TCP");
            row.Protocol.SelectedIndex = m.Protocol == ProfileNetworkMessages.Protocol.Tcp ? 1 : 0;
            Field("Protocol", row.Protocol, 2, new Thickness(0, 0, 8, 0));

            row.Host = new TextBox { Text = string.IsNullOrWhiteSpace(m.Host) ? "127.0.0.1" : m.Host, Height = 28, VerticalContentAlignment = VerticalAlignment.Center };
            Field("Host", row.Host, 3, new Thickness(0, 0, 8, 0));

            row.Port = new TextBox { Text = m.Port > 0 ? m.Port.ToString() : "", Height = 28, VerticalContentAlignment = VerticalAlignment.Center };
            Field("Port", row.Port, 4, new Thickness(0, 0, 8, 0));

            var remove = new Button { Content = "Remove", Width = 80, Height = 28, VerticalAlignment = VerticalAlignment.Bottom };
            // Removes the row from both _rows and _list so the two stay in step. Rows after it
            // move up one place, so Collect's "Message N" numbers follow the current order.
            remove.Click += (_, _) => { _rows.Remove(row); _list.Children.Remove(container); UpdateInheritNote(); };
            Grid.SetColumn(remove, 5);
            grid.Children.Add(remove);

            // The payload block sits on the second grid row and spans columns 1 to 5, so it lines
            // up under Name through Remove and stays clear of the checkbox column.
            var payloadPanel = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            payloadPanel.Children.Add(Label("Payload", secondary));
            row.Payload = new TextBox
            {
                Text = m.Payload ?? "",
                FontFamily = new FontFamily("Consolas"),
                FontSize = 13,
                MinHeight = 28,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            payloadPanel.Children.Add(row.Payload);
            row.Newline = new CheckBox
            {
                Content = "Append newline (CR/LF) to payload",
                IsChecked = m.AppendNewline,
                Margin = new Thickness(0, 6, 0, 0),
            };
            payloadPanel.Children.Add(row.Newline);
            Grid.SetRow(payloadPanel, 1);
            Grid.SetColumn(payloadPanel, 1);
            Grid.SetColumnSpan(payloadPanel, 5);
            grid.Children.Add(payloadPanel);

            container.Child = grid;
            _rows.Add(row);
            _list.Children.Add(container);
        }

        /// <summary>
        /// Returns null at the first row whose port fails, after showing a message box and focusing
        /// that port box. Otherwise it returns every row as a message in display order. With no
        /// rows it returns an empty list, not null.
        /// </summary>
        private List<ProfileNetworkMessages.Message>? Collect()
        {
            var list = new List<ProfileNetworkMessages.Message>();
            for (var i = 0; i < _rows.Count; i++)
            {
                var row = _rows[i];
                // The text is trimmed before parsing, so " 8080 " passes. The values "0", "70000",
                // "" and "abc" all fail the 1 to 65535 check.
                if (!int.TryParse((row.Port.Text ?? "").Trim(), out var port) || port <= 0 || port > 65535)
                {
                    // An unnamed row is named by its one-based position. For example, the third
                    // row with a blank name is reported as "Message 3".
                    var n = string.IsNullOrWhiteSpace(row.Name.Text) ? $"Message {i + 1}" : row.Name.Text.Trim();
                    CustomMessageBox.Show(this, $"{n} needs a port between 1 and 65535.", "Profile Network Messages",
                        MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    row.Port.Focus();
                    return null;
                }

                // A checkbox state other than checked (unchecked or null) is saved as false. A
                // blank name is saved as null and a blank host as 127.0.0.1. The payload is kept
                // exactly as typed, with no trimming.
                list.Add(new ProfileNetworkMessages.Message
                {
                    Enabled = row.Enabled.IsChecked == true,
                    Name = string.IsNullOrWhiteSpace(row.Name.Text) ? null : row.Name.Text.Trim(),
                    Protocol = row.Protocol.SelectedIndex == 1
                        ? ProfileNetworkMessages.Protocol.Tcp
                        : ProfileNetworkMessages.Protocol.Udp,
                    Host = string.IsNullOrWhiteSpace(row.Host.Text) ? "127.0.0.1" : row.Host.Text.Trim(),
                    Port = port,
                    Payload = row.Payload.Text ?? "",
                    AppendNewline = row.Newline.IsChecked == true,
                });
            }
            return list;
        }

        /// <summary>
        /// Sends the edits on screen without saving them. If the dialog has no rows, it sends the
        /// messages Resolve returns for this profile instead. A return of 0 from SendMessages shows
        /// the "no enabled messages" notice.
        /// </summary>
        private void TestSend_Click(object sender, RoutedEventArgs e)
        {
            var list = Collect();
            if (list == null) return;
            if (list.Count == 0) list = ProfileNetworkMessages.Resolve(_profileId, out _);
            if (ProfileNetworkMessages.SendMessages(list, _profileId) == 0)
                CustomMessageBox.Show(this, "There are no enabled messages to send.", "Profile Network Messages",
                    MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Saves only when every port is valid; an empty list is passed to Save as well. If Save
        /// throws, the error is shown and the dialog stays open, so the edits are kept.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var list = Collect();
            if (list == null) return;
            try
            {
                ProfileNetworkMessages.Save(_profileId, list);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(this, "Couldn't save the messages:\n\n" + ex.Message, "Profile Network Messages",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Marks the dialog as accepted for the ShowDialog caller before closing it.
            DialogResult = true;
            Close();
        }
    }
}
