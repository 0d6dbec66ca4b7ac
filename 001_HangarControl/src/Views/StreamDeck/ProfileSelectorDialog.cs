using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using HangarControl.Services;

namespace HangarControl.Views.StreamDeck
{
    /// <summary>Lists every profile except the current one and returns the one picked.</summary>
    public sealed class ProfileSelectorDialog : Window
    {
        /// <summary>Left out of the list.</summary>
        public Guid CurrentProfileId { get; set; }

        /// <summary>The picked profile after OK, or null when none was selected.</summary>
        public Guid? SelectedProfileId { get; private set; }

        private readonly ListBox _list = new() { Height = 260, Margin = new Thickness(0, 0, 0, 10) };

        public ProfileSelectorDialog()
        {
            Title = "Select Profile";
            Width = 380;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var panel = new StackPanel { Margin = new Thickness(14) };
            panel.Children.Add(new TextBlock { Text = "Target profile", Margin = new Thickness(0, 0, 0, 6) });
            panel.Children.Add(_list);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var ok = new Button { Content = "OK", Width = 80, IsDefault = true, Margin = new Thickness(0, 0, 6, 0) };
            ok.Click += (_, __) => { SelectedProfileId = (_list.SelectedItem as ListBoxItem)?.Tag as Guid?; DialogResult = true; };
            buttons.Children.Add(ok);
            buttons.Children.Add(new Button { Content = "Cancel", Width = 80, IsCancel = true });
            panel.Children.Add(buttons);
            Content = panel;

            Loaded += (_, __) =>
            {
                var data = new ProfileStore().Load();
                foreach (var p in data.Profiles.Where(p => p.Id != CurrentProfileId))
                {
                    var hanger = data.Hangers.FirstOrDefault(h => h.Id == p.HangerId)?.Name;
                    _list.Items.Add(new ListBoxItem { Content = hanger == null ? p.Name : $"{hanger} / {p.Name}", Tag = p.Id });
                }
            };
        }
    }
}
