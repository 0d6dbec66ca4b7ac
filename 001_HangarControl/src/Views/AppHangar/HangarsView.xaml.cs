/*
 * Shows every stored hangar as a card built in code and routes each card's actions. Loading reads
 * the full list from the store into _hangars and rebuilds all cards. Each create, edit or delete
 * writes through the store and then reloads, so the screen shows stored state rather than patched
 * copies. Profile launches go through the shared launcher, while profile management and going back
 * are handed to the hosting MainWindow.
 */
using HangarControl.Models.AppHangar;
using HangarControl.Services;
using HangarControl.Services.AppHangar;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace HangarControl.Views.AppHangar
{
    public partial class HangarsView : UserControl
    {
        private readonly AppHangarStore _store;
        private readonly AppLauncher _launcher;
        /// <summary>
        /// Replaced wholesale by each LoadHangars; the hangars in it are the same objects the edit
        /// dialog changes before they are saved.
        /// </summary>
        private List<Hangar> _hangars = [];

        public HangarsView()
        {
            _store = new AppHangarStore();
            _launcher = new AppLauncher();
            InitializeComponent();
            // This must follow InitializeComponent, because rendering uses HangarsContainer and
            // EmptyMessage, which InitializeComponent assigns.
            LoadHangars();
        }

        private void LoadHangars()
        {
            _hangars = _store.LoadAllHangars();
            RenderHangars();
        }

        private void RenderHangars()
        {
            // Clearing first keeps repeated reloads from stacking duplicate cards.
            HangarsContainer.Children.Clear();

            // With no hangars, only the empty message shows and the container is left cleared.
            if (_hangars.Count == 0)
            {
                EmptyMessage.Visibility = Visibility.Visible;
                return;
            }

            EmptyMessage.Visibility = Visibility.Collapsed;

            foreach (var hangar in _hangars)
            {
                var hangarCard = CreateHangarCard(hangar);
                HangarsContainer.Children.Add(hangarCard);
            }
        }

        private Border CreateHangarCard(Hangar hangar)
        {
            // FindResource throws if a brush key is missing from application resources, so every
            // key used on a card must exist there.
            var card = new Border
            {
                Background = (SolidColorBrush)Application.Current.FindResource("App.SurfaceAltBrush"),
                BorderBrush = (SolidColorBrush)Application.Current.FindResource("App.BorderBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 12)
            };

            var outerGrid = new Grid();
            // The star column gives the text all remaining width, and the Auto column sizes to the
            // buttons, which keeps them on the right edge.
            outerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            outerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Left side: name and description
            var leftPanel = new StackPanel();

            var nameText = new TextBlock
            {
                Text = hangar.Name,
                FontSize = 16,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 4)
            };
            leftPanel.Children.Add(nameText);

            // Empty or whitespace descriptions add no line, so the profile count sits directly
            // under the name.
            if (!string.IsNullOrWhiteSpace(hangar.Description))
            {
                var descText = new TextBlock
                {
                    Text = hangar.Description,
                    FontSize = 12,
                    Foreground = (SolidColorBrush)Application.Current.FindResource("App.TextSecondaryBrush"),
                    Margin = new Thickness(0, 0, 0, 8)
                };
                leftPanel.Children.Add(descText);
            }

            // The count is taken at render time and changes only when the view reloads.
            var statsText = new TextBlock
            {
                Text = $"{hangar.Profiles.Count} profile(s)",
                FontSize = 11,
                Foreground = (SolidColorBrush)Application.Current.FindResource("App.TextSecondaryBrush")
            };
            leftPanel.Children.Add(statsText);

            Grid.SetColumn(leftPanel, 0);
            outerGrid.Children.Add(leftPanel);

            // Right side: profile dropdown + launch and other buttons
            var rightPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Profile selector dropdown
            var profileCombo = new ComboBox
            {
                MinWidth = 160,
                Margin = new Thickness(0, 0, 8, 0),
                ItemsSource = hangar.Profiles,
                DisplayMemberPath = "Name",
                SelectedIndex = hangar.Profiles.Count > 0 ? 0 : -1
            };

            // Direct launch button — one click to start
            var btnQuickLaunch = new Button
            {
                Content = "▶ Launch",
                MinWidth = 100,
                Margin = new Thickness(0, 0, 8, 0)
            };
            // Each card's handler captures that card's own combo, so it launches whatever profile
            // is selected on that card. The button is disabled while the launch is awaited, which
            // blocks repeated clicks, and is then restored.
            btnQuickLaunch.Click += async (s, e) =>
            {
                // The type pattern also fails on a null selection, which sends the user to the
                // information box instead.
                if (profileCombo.SelectedItem is Models.AppHangar.Profile profile)
                {
                    btnQuickLaunch.IsEnabled = false;
                    btnQuickLaunch.Content = "Launching...";
                    await _launcher.LaunchProfile(profile);
                    btnQuickLaunch.Content = "▶ Launch";
                    btnQuickLaunch.IsEnabled = true;
                }
                else
                {
                    CustomMessageBox.Show(Window.GetWindow(this), "Please select a profile to launch.", "No Profile Selected", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            };

            // Hangars without profiles get no dropdown or Launch button, only the management
            // buttons. For the others, the dropdown starts on the first profile.
            if (hangar.Profiles.Count > 0)
            {
                rightPanel.Children.Add(profileCombo);
                rightPanel.Children.Add(btnQuickLaunch);
            }

            // Manage Profiles button
            var btnManage = new Button
            {
                Content = "Manage Profiles",
                MinWidth = 120,
                Margin = new Thickness(0, 0, 8, 0)
            };
            // These lambdas capture the card's hangar, so each button acts on the hangar it was
            // rendered for.
            btnManage.Click += (s, e) => ManageHangar(hangar);
            rightPanel.Children.Add(btnManage);

            // Edit button
            var btnEdit = new Button
            {
                Content = "Edit",
                MinWidth = 80,
                Margin = new Thickness(0, 0, 8, 0)
            };
            btnEdit.Click += (s, e) => EditHangar(hangar);
            rightPanel.Children.Add(btnEdit);

            // Delete button
            var btnDelete = new Button
            {
                Content = "Delete",
                MinWidth = 80
            };
            btnDelete.Click += (s, e) => DeleteHangar(hangar);
            rightPanel.Children.Add(btnDelete);

            Grid.SetColumn(rightPanel, 1);
            outerGrid.Children.Add(rightPanel);

            card.Child = outerGrid;
            return card;
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens when the view is hosted by any window other than MainWindow.
            if (Window.GetWindow(this) is MainWindow mainWindow)
            {
                mainWindow.NavigateBack();
            }
        }

        private void BtnNewHangar_Click(object sender, RoutedEventArgs e)
        {
            // Blank fields make the dialog open empty. The new object is saved only if the dialog
            // reports Save, so a cancelled hangar is simply dropped.
            var newHangar = new Hangar { Name = "", Description = "" };
            var dialog = new HangarEditDialog(newHangar) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true)
            {
                _store.SaveHangar(newHangar);
                LoadHangars();
            }
        }

        private void EditHangar(Hangar hangar)
        {
            // The dialog writes straight into this hangar from _hangars. Saving and then reloading
            // replaces the list with fresh store data.
            var dialog = new HangarEditDialog(hangar) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true)
            {
                _store.SaveHangar(hangar);
                LoadHangars();
            }
        }

        private void ManageHangar(Hangar hangar)
        {
            // Management is a page swap on MainWindow that passes this hangar to the profiles
            // view; other hosts get no navigation.
            if (Window.GetWindow(this) is MainWindow mainWindow)
            {
                mainWindow.NavigateTo(new ProfilesView(hangar));
            }
        }

        private void DeleteHangar(Hangar hangar)
        {
            var result = CustomMessageBox.Show(
                Window.GetWindow(this),
                $"Are you sure you want to delete '{hangar.Name}' and all its profiles?",
                "Confirm Delete",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Any answer other than Yes leaves the hangar in place.
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    _store.DeleteHangar(hangar.Id);
                    // The reload runs only after a successful delete, so on failure the existing
                    // cards stay as they were.
                    LoadHangars();
                }
                catch (System.IO.IOException ioEx)
                {
                    // IOException is caught before the general handler so it can carry extra
                    // guidance; other failures fall through to the plain message below.
                    Helpers.Log.Error(ioEx, "Failed to delete hangar from UI");
                    string message = $"Failed to delete hangar '{hangar.Name}':\n\n{ioEx.Message}";

                    // Add helpful context for common causes
                    if (ioEx.Message.Contains("denied") || ioEx.Message.Contains("access"))
                    {
                        // Guidance is added only when the exception text contains the lowercase
                        // words "denied" or "access", because this Contains match is
                        // case-sensitive.
                        message += "\n\nThis may be caused by:\n" +
                                   "• OneDrive or other cloud storage sync in progress\n" +
                                   "• Files open in another application\n" +
                                   "• Insufficient permissions\n\n" +
                                   "Try closing any applications accessing these files and try again.";
                    }

                    CustomMessageBox.Show(Window.GetWindow(this), message, "Delete Failed",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
                catch (Exception ex)
                {
                    // Both handlers log the exception before showing it, so the log and the dialog
                    // report the same message.
                    Helpers.Log.Error(ex, "Failed to delete hangar from UI");
                    CustomMessageBox.Show(Window.GetWindow(this),
                        $"Failed to delete hangar '{hangar.Name}':\n\n{ex.Message}",
                        "Delete Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void LaunchProfile(Hangar hangar, Profile profile)
        {
        }
    }
}
