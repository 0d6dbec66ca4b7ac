/*
 * Lets the user manage hangars, the profiles inside each hangar, and the ordered list of
 * launchable applications inside each profile, and launch or close a whole profile. All hangars
 * are loaded from the store into a list bound to the hangar list control. The selected hangar and
 * profile decide which application cards are drawn. Hangar and profile edits save through the
 * store and then reload everything, and the reload re-points the selection at the fresh objects.
 * Application edits change the selected profile in memory, save the whole selected hangar and
 * redraw the cards. Launching, window placement and hardware toggle bindings are handed to the
 * launcher, the position manager and the global input runtime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using HangarControl.Models.AppHangar;
using Profile = HangarControl.Models.AppHangar.Profile;
using HangarControl.Services;
using HangarControl.Services.AppHangar;
using HangarControl.Helpers;
using HangarControl.Views.ControlBindings;

namespace HangarControl.Views.AppHangar
{
    public partial class AppHangarView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Every write in this view goes through this store: whole-hangar saves, plus hangar,
        /// profile and application deletes.
        /// </summary>
        private readonly AppHangarStore _store = new();
        /// <summary>
        /// Shared by the per-profile quick-launch buttons and the main Launch and Close buttons.
        /// </summary>
        private readonly AppLauncher _launcher = new();
        /// <summary>
        /// Maps a profile's applications to running processes by application id, then captures or
        /// centers their windows.
        /// </summary>
        private readonly WindowPositionManager _posManager = new();
        /// <summary>
        /// Replaced by a new list on every reload, so any object taken from an earlier list is no
        /// longer the one shown or saved.
        /// </summary>
        private List<Hangar> _hangars = new();
        /// <summary>
        /// Owner of the selected profile. SaveProfile writes this hangar, so it must be the hangar
        /// that holds the profile being edited.
        /// </summary>
        private Hangar? _selectedHangar;
        /// <summary>
        /// Null means no application cards are drawn and the empty message is shown.
        /// </summary>
        private Profile? _selectedProfile;
        /// <summary>
        /// Ids of profiles whose quick launch is still running. Keying by id keeps the guard after
        /// a reload rebuilds the buttons.
        /// </summary>
        private readonly HashSet<string> _launchingProfileIds = new();

        public AppHangarView()
        {
            // Must run before LoadHangars, which uses HangarsList, AppsContainer and EmptyMessage
            // declared in the markup.
            InitializeComponent();
            LoadHangars();
        }

        private void LoadHangars()
        {
            // Replaces the whole in-memory model. Earlier references to hangars and profiles now
            // point at objects that are no longer in the list.
            _hangars = _store.LoadAllHangars();
            // Clearing first makes the list rebuild its items. Assigning the same reference again
            // would not count as a change to ItemsSource.
            HangarsList.ItemsSource = null;
            HangarsList.ItemsSource = _hangars;

            // Point the selection at the reloaded objects so later saves write the current data.
            if (_selectedHangar != null)
                _selectedHangar = _hangars.FirstOrDefault(h => h.Id == _selectedHangar.Id) ?? _selectedHangar;
            // Looks only inside the re-pointed hangar. If the id is gone, the old profile object
            // is kept.
            if (_selectedProfile != null)
                _selectedProfile = _selectedHangar?.Profiles.FirstOrDefault(p => p.Id == _selectedProfile.Id) ?? _selectedProfile;
            // Redraws the cards from the re-pointed profile so they match the reloaded data.
            RenderApps();
        }

        private void SelectHangar(Hangar hangar)
        {
            // Choosing a hangar always clears the profile, so the card area goes back to the empty
            // message until a profile is picked.
            _selectedHangar = hangar;
            _selectedProfile = null;
            TxtSelectedProfile.Text = $"Hangar: {hangar.Name} — Select a Profile";
            RenderApps();
            UpdateStatusBar();
        }

        private void SelectProfile(Profile profile)
        {
            // Does not touch _selectedHangar, so callers must already have pointed it at the
            // hangar that owns this profile.
            _selectedProfile = profile;
            TxtSelectedProfile.Text = $"{_selectedHangar?.Name} → {profile.Name}";
            RenderApps();
            UpdateStatusBar();
        }

        private void RenderApps()
        {
            // Cards are rebuilt from scratch on every call. Each card's button handlers capture
            // its position, and a rebuild is the only way to refresh them.
            AppsContainer.Children.Clear();

            if (_selectedProfile == null)
            {
                EmptyMessage.Visibility = Visibility.Visible;
                return;
            }

            // An empty profile shows the same empty message as having no profile selected. Only
            // the status bar tells the two apart.
            if (_selectedProfile.Applications.Count == 0)
            {
                EmptyMessage.Visibility = Visibility.Visible;
                return;
            }

            EmptyMessage.Visibility = Visibility.Collapsed;

            // The list order is the display order. The card index feeds both the numbering and the
            // move buttons.
            for (int i = 0; i < _selectedProfile.Applications.Count; i++)
            {
                var app = _selectedProfile.Applications[i];
                var card = CreateAppCard(app, i);
                AppsContainer.Children.Add(card);
            }
        }

        /// <summary>
        /// Builds one card as a two-column grid: details in a star column that takes the spare
        /// width, buttons in an auto-sized column. The handlers capture both app and index, so
        /// every change to the list must be followed by RenderApps.
        /// </summary>
        private Border CreateAppCard(LaunchableApp app, int index)
        {
            var card = new Border
            {
                Background = ThemePalette.Bg(0x1A, 0x1A, 0x1A),
                BorderBrush = ThemePalette.Line(0x33, 0x33, 0x33),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 8)
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var infoPanel = new StackPanel();

            // The shown number is one-based: the application at index 0 appears as "#1".
            var nameText = new TextBlock
            {
                Text = $"#{index + 1}  {app.Name}",
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = ThemePalette.Fg(0xE0, 0xE0, 0xE0),
                Margin = new Thickness(0, 0, 0, 4)
            };
            infoPanel.Children.Add(nameText);

            var pathText = new TextBlock
            {
                Text = app.Path,
                FontSize = 11,
                Foreground = ThemePalette.Fg(0x99, 0x99, 0x99),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 0, 2)
            };
            infoPanel.Children.Add(pathText);

            // A five-second delay with waiting turned on gives "Type: <type>  |  Delay: 5s  |  ⏳
            // Wait for window".
            var detailsText = new TextBlock
            {
                Text = $"Type: {app.LaunchType}  |  Delay: {app.DelaySeconds}s" +
                       (app.WaitForWindow ? "  |  ⏳ Wait for window" : ""),
                FontSize = 10,
                Foreground = ThemePalette.Fg(0x66, 0x66, 0x66)
            };
            infoPanel.Children.Add(detailsText);
            
            // Position info
            if (app.HasSavedPosition)
            {
                // Shows the stored position and size, for example "✓ Position saved: 100,50
                // (1280×720)".
                var posText = new TextBlock
                {
                    Text = $"✓ Position saved: {app.SavedX},{app.SavedY}  ({app.SavedWidth}×{app.SavedHeight})",
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0xC8, 0x53))
                };
                infoPanel.Children.Add(posText);
            }
            

            Grid.SetColumn(infoPanel, 0);
            grid.Children.Add(infoPanel);

            // Action buttons
            var btnPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Order buttons
            var upBtn = new Button
            {
                Content = "▲",
                Width = 28, Height = 28,
                Margin = new Thickness(0, 0, 2, 0),
                IsEnabled = index > 0
            };
            ApplySecondaryStyle(upBtn);
            // Passes the index captured when the card was built, so the list must not change
            // without a redraw.
            upBtn.Click += (s, e) => MoveApp(index, -1);
            btnPanel.Children.Add(upBtn);

            // Disabled on the last card. With three applications, index 2 fails 2 < 2. With no
            // profile the limit is -1, so the button is always disabled.
            var downBtn = new Button
            {
                Content = "▼",
                Width = 28, Height = 28,
                Margin = new Thickness(0, 0, 8, 0),
                IsEnabled = index < (_selectedProfile?.Applications.Count ?? 0) - 1
            };
            ApplySecondaryStyle(downBtn);
            downBtn.Click += (s, e) => MoveApp(index, 1);
            btnPanel.Children.Add(downBtn);

            // Window toggle binding
            var bindToggleBtn = new Button
            {
                Content = app.ToggleBinding != null ? $"🎮 B{app.ToggleBinding.ButtonIndex + 1} ({GetTriggerName(app.ToggleBinding.Trigger)})" : "🎮 Bind Toggle",
                MinWidth = 100,
                Height = 28,
                Margin = new Thickness(0, 0, 4, 0),
                ToolTip = "Assign a hardware button that brings this application's window to the front, or minimizes it when it already has focus.\n\nClicking here opens the button picker. Use the device dropdown at the top of that window to choose which controller you want (Bravo, joystick, keyboard, and so on), then press the button on that device to select it.\n\nAfter picking the button you choose how it fires: short press, long press, on release, or while held."
            };
            ApplySecondaryStyle(bindToggleBtn);
            bindToggleBtn.Click += (s, e) => BindToggleButton(app);
            btnPanel.Children.Add(bindToggleBtn);

            if (app.ToggleBinding != null)
            {
                // Offered only when a binding exists, because ClearToggleBinding has nothing to
                // remove otherwise.
                var clearToggleBtn = new Button
                {
                    Content = "✕ Clear",
                    MinWidth = 60,
                    Height = 28,
                    Margin = new Thickness(0, 0, 4, 0)
                };
                ApplySecondaryStyle(clearToggleBtn);
                clearToggleBtn.Click += (s, e) => ClearToggleBinding(app);
                btnPanel.Children.Add(clearToggleBtn);
            }
            
            // Clear saved window position (only when one exists)
            if (app.HasSavedPosition)
            {
                // Offered only when HasSavedPosition is set, so the button never appears for a
                // window that has no stored bounds.
                var clearPosBtn = new Button
                {
                    Content = "✕ Position",
                    MinWidth = 75,
                    Height = 28,
                    Margin = new Thickness(0, 0, 4, 0),
                    ToolTip = "Remove the saved window position. The app will open wherever Windows places it until you save a new position."
                };
                ApplySecondaryStyle(clearPosBtn);
                clearPosBtn.Click += (s, e) => ClearSavedPosition(app);
                btnPanel.Children.Add(clearPosBtn);
            }

            // Center button
            var centerBtn = new Button
            {
                Content = "Center",
                MinWidth = 65,
                Height = 28,
                Margin = new Thickness(0, 0, 4, 0)
            };
            ApplySecondaryStyle(centerBtn);
            centerBtn.Click += (s, e) => CenterWindow(app);
            btnPanel.Children.Add(centerBtn);

            // Edit
            var editBtn = new Button
            {
                Content = "Edit",
                MinWidth = 55,
                Height = 28,
                Margin = new Thickness(0, 0, 4, 0)
            };
            ApplySecondaryStyle(editBtn);
            editBtn.Click += (s, e) => EditApp(app);
            btnPanel.Children.Add(editBtn);
            

            // Delete
            var deleteBtn = new Button
            {
                Content = "✕",
                Width = 28, Height = 28
            };
            ApplySecondaryStyle(deleteBtn);
            deleteBtn.Click += (s, e) => DeleteApp(app);
            btnPanel.Children.Add(deleteBtn);          

            Grid.SetColumn(btnPanel, 1);
            grid.Children.Add(btnPanel);

            card.Child = grid;
            return card;
        }

        /// <summary>
        /// Shared look for every button on a card: dark fill, light text, thin border and a hand
        /// cursor.
        /// </summary>
        private static void ApplySecondaryStyle(Button btn)
        {
            btn.Background = ThemePalette.Bg(0x1A, 0x1A, 0x1A);
            btn.Foreground = ThemePalette.Fg(0xE0, 0xE0, 0xE0);
            btn.BorderBrush = ThemePalette.Line(0x33, 0x33, 0x33);
            btn.BorderThickness = new Thickness(1);
            btn.Padding = new Thickness(6, 3, 6, 3);
            btn.Cursor = System.Windows.Input.Cursors.Hand;
        }

        private void UpdateStatusBar()
        {
            // Only reports the application count of the selected profile. Hangar selection alone
            // shows "No profile selected".
            if (_selectedProfile == null)
            {
                TxtStatusBar.Text = "No profile selected";
                return;
            }

            TxtStatusBar.Text = $"{_selectedProfile.Applications.Count} application(s) in profile";
        }

        // ========================================
        // Event Handlers
        // ========================================

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when the control is hosted by any window other than MainWindow.
            if (Window.GetWindow(this) is MainWindow mw) mw.NavigateBack();
        }

        private void HangarBorder_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Each hangar border carries its Hangar in Tag. Any other sender or tag is ignored.
            if (sender is Border border && border.Tag is Hangar hangar)
            {
                SelectHangar(hangar);
            }
        }

        private void BtnAddHangar_Click(object sender, RoutedEventArgs e)
        {
            // Starts blank. The dialog fills the object in place, and it is saved only when the
            // dialog returns true.
            var newHangar = new Hangar { Name = "", Description = "" };
            var dialog = new HangarEditDialog(newHangar) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true)
            {
                _store.SaveHangar(newHangar);
                LoadHangars();
            }
        }

        private void BtnEditHangar_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is Hangar hangar)
            {
                // The dialog edits the live object from _hangars. It is saved and reloaded only on
                // confirmation.
                var dialog = new HangarEditDialog(hangar) { Owner = Window.GetWindow(this) };
                if (dialog.ShowDialog() == true)
                {
                    _store.SaveHangar(hangar);
                    LoadHangars();
                }
            }
        }

        private void BtnDeleteHangar_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is Hangar hangar)
            {
                var result = CustomMessageBox.Show(Window.GetWindow(this),
                    $"Delete hangar '{hangar.Name}' and all its profiles?",
                    "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        // The selection is cleared before the store call. If the delete then
                        // fails, the selection stays cleared even though the hangar remains.
                        if (_selectedHangar?.Id == hangar.Id)
                        {
                            _selectedHangar = null;
                            _selectedProfile = null;
                            TxtSelectedProfile.Text = "Select a Profile";
                            AppsContainer.Children.Clear();
                            EmptyMessage.Visibility = Visibility.Visible;
                            UpdateStatusBar();
                        }
                        // LoadHangars afterwards drops the deleted hangar from the list.
                        _store.DeleteHangar(hangar.Id);
                        LoadHangars();
                    }
                    catch (Exception ex)
                    {
                        CustomMessageBox.Show(Window.GetWindow(this),
                            $"Failed to delete hangar '{hangar.Name}':\n\n{ex.Message}",
                            "Delete Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        private void ProfileButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is Profile profile)
            {
                // Find the hangar that contains this profile
                var parentHangar = _hangars.FirstOrDefault(h => h.Profiles.Any(p => p.Id == profile.Id));
                if (parentHangar != null)
                    _selectedHangar = parentHangar;
                
                SelectProfile(profile);
            }
        }            

        private void BtnAddProfile_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedHangar == null)
            {
                CustomMessageBox.Show(Window.GetWindow(this),
                    "Please select a hangar first.",
                    "No Hangar Selected", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dialog = new TextPromptDialog
            {
                Owner = Window.GetWindow(this),
                Title = "New Profile",
                Prompt = "Enter a name for the new profile:",
                InputText = "New Profile"
            };
            // A cancelled dialog or a blank name adds nothing. The name is trimmed before use.
            if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.InputText))
            {
                var profile = new Profile { Name = dialog.InputText.Trim() };
                _selectedHangar.Profiles.Add(profile);
                // The whole hangar is saved with the new profile appended to its profiles.
                _store.SaveHangar(_selectedHangar);
                LoadHangars();
                // Selects the reloaded copy found by id. The local object is used only if the
                // lookup finds nothing.
                SelectProfile(_selectedHangar?.Profiles.FirstOrDefault(p => p.Id == profile.Id) ?? profile);
            }
        }

        private void BtnEditProfile_Click(object sender, RoutedEventArgs e)
        {
            // Edit profile button from within the hangar card opens a rename dialog
            if (sender is Button btn && btn.Tag is Profile profile)
            {
                var dialog = new TextPromptDialog
                {
                    Owner = Window.GetWindow(this),
                    Title = "Rename Profile",
                    Prompt = "Enter a new name for the profile:",
                    InputText = profile.Name
                };

                if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.InputText))
                {
                    // Finds the owning hangar by id before the name changes. If none is found, the
                    // method returns with the profile unchanged.
                    var hangar = _hangars.FirstOrDefault(h => h.Profiles.Any(p => p.Id == profile.Id));
                    if (hangar == null) return;

                    profile.Name = dialog.InputText.Trim();
                    _store.SaveHangar(hangar);
                    LoadHangars();

                    // LoadHangars has already redrawn the cards, so only the header text needs
                    // refreshing, and only when the renamed profile is the selected one.
                    if (_selectedProfile?.Id == profile.Id)
                        TxtSelectedProfile.Text = $"{hangar.Name} → {profile.Name}";
                }
            }
        }

        private void BtnDeleteProfile_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is Profile profile)
            {
                // The owner is needed both for the store delete and for saving the hangar without
                // this profile. If none matches, nothing happens.
                var hangar = _hangars.FirstOrDefault(h => h.Profiles.Any(p => p.Id == profile.Id));
                if (hangar == null) return;

                var result = CustomMessageBox.Show(Window.GetWindow(this),
                    $"Delete profile '{profile.Name}' and all its applications?",
                    "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        // Clears the card area first when the selected profile is the one being
                        // deleted. The hangar selection and its header text are kept.
                        if (_selectedProfile?.Id == profile.Id)
                        {
                            _selectedProfile = null;
                            TxtSelectedProfile.Text = _selectedHangar != null
                                ? $"Hangar: {_selectedHangar.Name} — Select a Profile"
                                : "Select a Profile";
                            AppsContainer.Children.Clear();
                            EmptyMessage.Visibility = Visibility.Visible;
                            UpdateStatusBar();
                        }

                        // The store delete runs first. The profile is then removed from the
                        // in-memory hangar, and that hangar is saved so its stored profile list no
                        // longer has it.
                        _store.DeleteProfile(hangar.Id, hangar.Name, profile.Id);
                        hangar.Profiles.Remove(profile);
                        _store.SaveHangar(hangar);
                        LoadHangars();
                    }
                    catch (Exception ex)
                    {
                        CustomMessageBox.Show(Window.GetWindow(this),
                            $"Failed to delete profile '{profile.Name}':\n\n{ex.Message}",
                            "Delete Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        private void BtnDuplicateProfile_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedProfile == null || _selectedHangar == null)
            {
                CustomMessageBox.Show(Window.GetWindow(this), 
                    "Please select a profile to duplicate.", 
                    "No Profile Selected", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // The copy takes the source name plus a suffix: "Cruise" becomes "Cruise (Copy)".
                // Existing names are not checked, so repeating this gives several identical names.
                var newProfile = new Profile
                {
                    Name = $"{_selectedProfile.Name} (Copy)"
                };

                foreach (var app in _selectedProfile.Applications)
                {
                    // Builds a new app object and copies each setting by hand. Any setting not
                    // listed here is not carried into the copy.
                    var newApp = new LaunchableApp
                    {
                        Name = app.Name,
                        SequenceNumber = app.SequenceNumber,
                        LaunchType = app.LaunchType,
                        Path = app.Path,
                        DelaySeconds = app.DelaySeconds,
                        OpenInNewBrowserWindow = app.OpenInNewBrowserWindow,
                        IsToggleable = app.IsToggleable,
                        WaitForWindow = app.WaitForWindow,
                        WaitForWindowTimeoutSeconds = app.WaitForWindowTimeoutSeconds,
                        WaitForSimConnect = app.WaitForSimConnect,
                        Arguments = app.Arguments,
                        AutoCloseOnServiceStop = app.AutoCloseOnServiceStop,
                        HasSavedPosition = app.HasSavedPosition,
                        SavedX = app.SavedX,
                        SavedY = app.SavedY,
                        SavedWidth = app.SavedWidth,
                        SavedHeight = app.SavedHeight
                    };
                    if (app.ToggleBinding != null)
                    {
                        // A fresh binding object, so later changes to the copy's binding leave the
                        // original untouched.
                        newApp.ToggleBinding = new LaunchableApp.WindowToggleBinding
                        {
                            DeviceId = app.ToggleBinding.DeviceId,
                            ButtonIndex = app.ToggleBinding.ButtonIndex,
                            Trigger = app.ToggleBinding.Trigger
                        };
                    }
                    // Copies are appended in the same order as the source, and the remap call
                    // receives both lists.
                    newProfile.Applications.Add(newApp);
                }

                // Remap CloseWithId links to the new app instances so
                // stop/start still targets the correct apps in the copy.
                LaunchableApp.RemapCloseWithLinks(_selectedProfile.Applications, newProfile.Applications);

                // Added to the currently selected hangar. The new profile is not selected
                // afterwards.
                _selectedHangar.Profiles.Add(newProfile);
                _store.SaveHangar(_selectedHangar);
                LoadHangars();
                
                CustomMessageBox.Show(Window.GetWindow(this),
                    $"Profile '{newProfile.Name}' created with {newProfile.Applications.Count} application(s).",
                    "Profile Duplicated", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(Window.GetWindow(this),
                    $"Failed to duplicate profile:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnCopyProfileToHangar_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedProfile == null || _selectedHangar == null)
            {
                CustomMessageBox.Show(Window.GetWindow(this),
                    "Please select a profile to copy.",
                    "No Profile Selected", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Get list of other hangars (excluding current one)
            var otherHangars = _hangars.Where(h => h.Id != _selectedHangar.Id).ToList();
            if (otherHangars.Count == 0)
            {
                CustomMessageBox.Show(Window.GetWindow(this),
                    "No other hangars available.\n\nCreate another hangar first using the '+ Hangar' button.",
                    "No Target Hangars", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Show hangar selection dialog
            var selectorDialog = new AppHangarSelectorDialog(_selectedProfile.Name, otherHangars)
            {
                Owner = Window.GetWindow(this)
            };

            if (selectorDialog.ShowDialog() != true || selectorDialog.SelectedHangar == null)
            {
                return; // User cancelled
            }

            var targetHangar = selectorDialog.SelectedHangar;
            var newProfileName = _selectedProfile.Name;

            // Check if profile name exists in target hangar
            var existingNames = targetHangar.Profiles.Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (existingNames.Contains(newProfileName))
            {
                // Suggest a new name
                newProfileName = $"{_selectedProfile.Name} - Copy";
            }

            // Show input dialog for new profile name
            var promptDialog = new TextPromptDialog
            {
                Owner = Window.GetWindow(this),
                Title = "Profile Name",
                Prompt = $"Enter name for the profile in '{targetHangar.Name}':",
                InputText = newProfileName
            };

            // The name typed here is used as entered, trimmed, without checking it again against
            // the target's names.
            if (promptDialog.ShowDialog() != true || string.IsNullOrWhiteSpace(promptDialog.InputText))
            {
                return; // User cancelled
            }

            try
            {
                var newProfile = new Profile
                {
                    Name = promptDialog.InputText.Trim()
                };

                foreach (var app in _selectedProfile.Applications)
                {
                    // Same field-by-field copy as duplication, so both paths must be updated
                    // together when a setting is added.
                    var newApp = new LaunchableApp
                    {
                        Name = app.Name,
                        SequenceNumber = app.SequenceNumber,
                        LaunchType = app.LaunchType,
                        Path = app.Path,
                        DelaySeconds = app.DelaySeconds,
                        OpenInNewBrowserWindow = app.OpenInNewBrowserWindow,
                        IsToggleable = app.IsToggleable,
                        WaitForWindow = app.WaitForWindow,
                        WaitForWindowTimeoutSeconds = app.WaitForWindowTimeoutSeconds,
                        WaitForSimConnect = app.WaitForSimConnect,
                        Arguments = app.Arguments,
                        AutoCloseOnServiceStop = app.AutoCloseOnServiceStop,
                        HasSavedPosition = app.HasSavedPosition,
                        SavedX = app.SavedX,
                        SavedY = app.SavedY,
                        SavedWidth = app.SavedWidth,
                        SavedHeight = app.SavedHeight
                    };
                    if (app.ToggleBinding != null)
                    {
                        newApp.ToggleBinding = new LaunchableApp.WindowToggleBinding
                        {
                            DeviceId = app.ToggleBinding.DeviceId,
                            ButtonIndex = app.ToggleBinding.ButtonIndex,
                            Trigger = app.ToggleBinding.Trigger
                        };
                    }
                    newProfile.Applications.Add(newApp);
                }

                // Remap CloseWithId links to the new app instances so
                // stop/start still targets the correct apps in the target hangar.
                LaunchableApp.RemapCloseWithLinks(_selectedProfile.Applications, newProfile.Applications);

                // The target hangar comes from the selector dialog. It is saved whole, then
                // everything is reloaded so the list shows the new profile.
                targetHangar.Profiles.Add(newProfile);
                _store.SaveHangar(targetHangar);
                LoadHangars();

                CustomMessageBox.Show(Window.GetWindow(this),
                    $"Profile '{newProfile.Name}' copied to hangar '{targetHangar.Name}' with {newProfile.Applications.Count} application(s).",
                    "Profile Copied", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(Window.GetWindow(this),
                    $"Failed to copy profile:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void BtnQuickLaunchProfile_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is Profile profile)
            {
                // The button is disabled while the launch runs so the same profile cannot be
                // started twice from this button. A reload rebuilds the cards with enabled
                // buttons, so the running launch is also kept by profile id. The original
                // content is restored afterwards.
                if (!_launchingProfileIds.Add(profile.Id)) return;
                btn.IsEnabled = false;
                var originalContent = btn.Content;
                btn.Content = "…";

                await _launcher.LaunchProfile(profile);

                // The id is released before the button is re-enabled, so the next click can start
                // a new launch.
                _launchingProfileIds.Remove(profile.Id);
                btn.Content = originalContent;
                btn.IsEnabled = true;
            }
        }

        private async void BtnLaunchProfile_Click(object sender, RoutedEventArgs e)
        {
            // No profile selected means no launch, and the button is not changed.
            if (_selectedProfile == null) return;

            // Disabling the button blocks a second launch from it until the awaited launch
            // completes.
            BtnLaunchProfile.IsEnabled = false;
            BtnLaunchProfile.Content = "Launching...";

            await _launcher.LaunchProfile(_selectedProfile);

            // The label is restored to fixed text, not to the content it had before.
            BtnLaunchProfile.Content = "▶ Launch";
            BtnLaunchProfile.IsEnabled = true;
        }

        private async void BtnCloseProfile_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedProfile == null) return;

            // Disabling the button blocks a second close from it until the awaited close
            // completes.
            BtnCloseProfile.IsEnabled = false;
            BtnCloseProfile.Content = "Closing...";

            await _launcher.CloseProfile(_selectedProfile);

            BtnCloseProfile.Content = "⏹ Close";
            BtnCloseProfile.IsEnabled = true;
        }

        private void BtnAddApp_Click(object sender, RoutedEventArgs e)
        {
            // Needs both selections, because SaveProfile writes the selected hangar.
            if (_selectedHangar == null || _selectedProfile == null)
            {
                CustomMessageBox.Show(Window.GetWindow(this),
                    "Please select a profile first.",
                    "No Profile Selected", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The dialog gets the profile's current applications along with a null app, which it
            // treats as adding a new one.
            var dialog = new AddApplicationDialog(null, _selectedProfile.Applications) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true && dialog.NewApp != null)
            {
                // Appended at the end, so the new application gets the last card and the highest
                // number.
                _selectedProfile.Applications.Add(dialog.NewApp);
                SaveProfile();
                RenderApps();
                UpdateStatusBar();
            }
        }

        private void EditApp(LaunchableApp app)
        {
            // The dialog edits the app in place and gets the profile's list for context. The count
            // does not change, so the status bar is not refreshed.
            var dialog = new AddApplicationDialog(app, _selectedProfile?.Applications) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true)
            {
                SaveProfile();
                RenderApps();
            }
        }

        private void DeleteApp(LaunchableApp app)
        {
            if (_selectedHangar == null || _selectedProfile == null) return;

            var result = CustomMessageBox.Show(Window.GetWindow(this),
                $"Remove '{app.Name}' from this profile?",
                "Confirm Remove", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // The store delete runs before the in-memory removal. The following save then
                // writes the hangar without this application.
                _store.DeleteApplication(_selectedHangar.Id, _selectedProfile.Id, app.Id);
                _selectedProfile.Applications.Remove(app);
                SaveProfile();
                RenderApps();
                UpdateStatusBar();
            }
        }

        /// <summary>
        /// Moves one application a step up (-1) or down (+1). With [A, B, C], index 1 and direction
        /// -1 give new index 0: removing B leaves [A, C], and inserting at 0 gives [B, A, C].
        /// </summary>
        private void MoveApp(int index, int direction)
        {
            if (_selectedProfile == null) return;

            int newIndex = index + direction;
            // Moves past either end are ignored, so the list never throws or changes here.
            if (newIndex < 0 || newIndex >= _selectedProfile.Applications.Count) return;

            var app = _selectedProfile.Applications[index];
            _selectedProfile.Applications.RemoveAt(index);
            _selectedProfile.Applications.Insert(newIndex, app);

            SaveProfile();
            RenderApps();
        }

        private void BtnSavePositions_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedProfile == null) return;

            // Running processes are keyed by application id. Applications not running are skipped
            // and keep any earlier position.
            var running = _posManager.FindRunningProcesses(_selectedProfile);
            int captured = 0;

            foreach (var app in _selectedProfile.Applications)
            {
                if (running.TryGetValue(app.Id, out var proc))
                {
                    // Counts only the captures the position manager reports as successful. The
                    // total is shown to the user.
                    if (_posManager.CaptureWindowPosition(app, proc))
                        captured++;
                }
            }

            // Saves and redraws even when nothing was captured.
            SaveProfile();
            RenderApps();

            CustomMessageBox.Show(Window.GetWindow(this),
                $"Saved positions for {captured} window(s).",
                "Positions Saved", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Show button picker dialog to bind a physical hardware button to window toggle
        /// </summary>
        private void BindToggleButton(LaunchableApp app)
        {
            try
            {
                // Opens the picker on the currently bound device. With no binding, Guid.Empty is
                // passed instead.
                var dlg = new ButtonPickerDialog(app.ToggleBinding?.DeviceId ?? Guid.Empty)
                {
                    Owner = Window.GetWindow(this)
                };

                if (dlg.ShowDialog() == true)
                {
                    // Continues only if the picker returned a device and a non-negative button
                    // index. Otherwise the old binding stays.
                    if (dlg.SelectedDeviceId.HasValue && dlg.SelectedButtonIndex >= 0)
                    {
                        // Ask for trigger type now
                        var triggerDialog = new TriggerTypeSelectionDialog
                        {
                            Owner = Window.GetWindow(this)
                        };

                        if (triggerDialog.ShowDialog() == true)
                        {
                            // The binding is replaced only after both dialogs are confirmed.
                            // Binding also turns on IsToggleable.
                            app.ToggleBinding = new LaunchableApp.WindowToggleBinding
                            {
                                DeviceId = dlg.SelectedDeviceId.Value,
                                ButtonIndex = dlg.SelectedButtonIndex,
                                Trigger = triggerDialog.SelectedTrigger
                            };
                            app.IsToggleable = true;
                            SaveProfile();
                            RenderApps();

                            // Refresh global input runtime so toggle is immediately active
                            GlobalInputRuntime.Instance.RefreshWindowToggleBindings();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(Window.GetWindow(this),
                    $"Error binding button:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Remove the window toggle binding from an application
        /// </summary>
        private void ClearToggleBinding(LaunchableApp app)
        {
            var result = CustomMessageBox.Show(Window.GetWindow(this),
                $"Remove window toggle binding for '{app.Name}'?",
                "Clear Binding", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // Clearing also turns off IsToggleable, the reverse of what binding sets.
                app.ToggleBinding = null;
                app.IsToggleable = false;
                SaveProfile();
                RenderApps();

                // Refresh global input runtime
                GlobalInputRuntime.Instance.RefreshWindowToggleBindings();
            }
        }

        private void ClearSavedPosition(LaunchableApp app)
        {
            var result = CustomMessageBox.Show(Window.GetWindow(this),
                $"Remove the saved window position for '{app.Name}'?",
                "Clear Position", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes) return;

            // The flag and all four bounds are reset together, so no stale size or position is
            // left behind.
            app.HasSavedPosition = false;
            app.SavedX = 0;
            app.SavedY = 0;
            app.SavedWidth = 0;
            app.SavedHeight = 0;
            SaveProfile();
            RenderApps();
        }

        private void CenterWindow(LaunchableApp app)
        {
            if (_selectedProfile == null) return;

            // Only a running instance can be centered. The two messages tell "not running" apart
            // from a failed move.
            var running = _posManager.FindRunningProcesses(_selectedProfile);
            if (running.TryGetValue(app.Id, out var proc))
            {
                if (!_posManager.CenterWindowToPrimaryDisplay(proc))
                {
                    CustomMessageBox.Show(Window.GetWindow(this),
                        "Could not center window. Make sure the application is running.",
                        "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            else
            {
                CustomMessageBox.Show(Window.GetWindow(this),
                    "Application is not currently running.",
                    "Not Running", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Saves the whole selected hangar, not just one profile. With no hangar selected nothing
        /// is written.
        /// </summary>
        private void SaveProfile()
        {
            if (_selectedHangar == null) return;
            try
            {
                _store.SaveHangar(_selectedHangar);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                CustomMessageBox.Show(Window.GetWindow(this),
                    "HangarControl couldn't save your App Hangar because another program (often OneDrive or antivirus) is using the file. " +
                    "Your change is kept and will be saved on the next change. If this keeps happening, pause OneDrive syncing for a moment and try again.",
                    "Save Delayed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Short label for a card's bind button. Any value outside the four listed triggers shows
        /// "Unknown".
        /// </summary>
        private static string GetTriggerName(LaunchableApp.ToggleTrigger trigger) => trigger switch
        {
            LaunchableApp.ToggleTrigger.ShortPress => "Short",
            LaunchableApp.ToggleTrigger.LongPress => "Long",
            LaunchableApp.ToggleTrigger.OnRelease => "Release",
            LaunchableApp.ToggleTrigger.WhileHeld => "Held",
            _ => "Unknown"
        };

        
    }
}
