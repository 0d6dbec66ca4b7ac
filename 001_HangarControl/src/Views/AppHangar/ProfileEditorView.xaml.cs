/*
 * Edits one profile inside a hangar by showing the profile's name and building one card per
 * launchable app, with buttons to reorder, bind, clear, center, edit or remove that app. Each
 * action changes the in-memory profile or app and then calls SaveProfile, which writes the whole
 * hangar through the store. Most actions then call RenderApplications, which rebuilds every card
 * from the current list. Name edits are saved after a 500 ms pause in typing rather than on every
 * keystroke. Window geometry goes through WindowPositionManager, which matches running processes
 * to apps by Id, and binding changes are pushed to GlobalInputRuntime afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using HangarControl.Models.AppHangar;
using HangarControl.Services;
using HangarControl.Services.AppHangar;

namespace HangarControl.Views.AppHangar
{
    public partial class ProfileEditorView : UserControl
    {
        private readonly AppHangarStore _store = new();
        private readonly WindowPositionManager _posManager = new();
        /// <summary>
        /// Only this hangar is ever saved, so edits to _profile persist only because the profile is
        /// reached through it.
        /// </summary>
        private readonly Hangar _hangar;
        private readonly Profile _profile;
        /// <summary>
        /// Created on the first name edit and reused afterwards, so only one timer and one Tick
        /// handler ever exist per view.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _saveTimer;

        public ProfileEditorView(Hangar hangar, Profile profile)
        {
            // Must run before TxtProfileName and the card container are touched, since those
            // elements come from the XAML.
            InitializeComponent();
            _hangar = hangar;
            _profile = profile;

            TxtProfileName.Text = profile.Name;
            RenderApplications();
        }

        private void RenderApplications()
        {
            // Every card is discarded and rebuilt, so each button handler's captured index always
            // matches the list as it stood at the last render.
            AppsContainer.Children.Clear();

            // An empty profile shows only the empty-state message and leaves the container with no
            // cards.
            if (_profile.Applications.Count == 0)
            {
                EmptyMessage.Visibility = Visibility.Visible;
                return;
            }

            EmptyMessage.Visibility = Visibility.Collapsed;

            for (int i = 0; i < _profile.Applications.Count; i++)
            {
                var app = _profile.Applications[i];
                // The index feeds the card's one-based label and decides which move buttons are
                // enabled.
                var appCard = CreateApplicationCard(app, i);
                AppsContainer.Children.Add(appCard);
            }
        }

        /// <summary>
        /// Builds a bordered card whose header grid has a stretching info column on the left and an
        /// auto-sized button column on the right; only the first of the two rows is filled.
        /// </summary>
        private Border CreateApplicationCard(LaunchableApp app, int index)
        {
            // FindResource throws if a key is missing, and the casts require each resource to be a
            // SolidColorBrush.
            var border = new Border
            {
                Background = (SolidColorBrush)System.Windows.Application.Current.FindResource("App.SurfaceAltBrush"),
                BorderBrush = (SolidColorBrush)System.Windows.Application.Current.FindResource("App.BorderBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 12)
            };

            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var infoPanel = new StackPanel();

            var nameText = new TextBlock
            {
                Text = $"#{index + 1} - {app.Name}",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 4)
            };

            var pathText = new TextBlock
            {
                Text = app.Path,
                FontSize = 11,
                Foreground = (SolidColorBrush)System.Windows.Application.Current.FindResource("App.TextSecondaryBrush"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 0, 4)
            };

            var detailsText = new TextBlock
            {
                Text = $"Type: {app.LaunchType} | Delay: {app.DelaySeconds}s" +
                       (app.WaitForWindow ? " | ⏳ Wait for window" : ""),
                FontSize = 10,
                Foreground = (SolidColorBrush)System.Windows.Application.Current.FindResource("App.TextSecondaryBrush")
            };

            infoPanel.Children.Add(nameText);
            infoPanel.Children.Add(pathText);
            infoPanel.Children.Add(detailsText);

            // Show position status
            if (app.HasSavedPosition)
            {
                // Shows the stored geometry, for example "✓ Position saved: 100,50 (800×600)".
                var positionText = new TextBlock
                {
                    Text = $"✓ Position saved: {app.SavedX},{app.SavedY} ({app.SavedWidth}×{app.SavedHeight})",
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Color.FromRgb(0, 200, 83))
                };
                infoPanel.Children.Add(positionText);
            }

            Grid.SetColumn(infoPanel, 0);
            headerGrid.Children.Add(infoPanel);

            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            // The first card's up button and the last card's down button are disabled, so a
            // single-app profile has both disabled.
            var upButton = new Button
            {
                Content = "▲",
                Width = 32,
                Margin = new Thickness(0, 0, 4, 0),
                IsEnabled = index > 0
            };
            // The lambda captures this render's index, which stays correct only because every move
            // ends by rebuilding all cards.
            upButton.Click += (s, e) => MoveApp(index, -1);

            var downButton = new Button
            {
                Content = "▼",
                Width = 32,
                Margin = new Thickness(0, 0, 8, 0),
                IsEnabled = index < _profile.Applications.Count - 1
            };
            downButton.Click += (s, e) => MoveApp(index, 1);
            
            var bindButton = new Button
            {
                Content = app.ToggleBinding == null ? "🎮 Bind Toggle" : $"🎮 B{app.ToggleBinding.ButtonIndex + 1} ({GetTriggerName(app.ToggleBinding.Trigger)})",
                MinWidth = 90,
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = "Assign a hardware button that brings this application's window to the front, or minimizes it when it already has focus.\n\nClicking here opens the button picker. Use the device dropdown at the top of that window to choose which controller you want (Bravo, joystick, keyboard, and so on), then press the button on that device to select it.\n\nAfter picking the button you choose how it fires: short press, long press, on release, or while held."
            };
            bindButton.Click += (s, e) => BindToggleButton(app);

            var clearBindButton = new Button
            {
                Content = "✕ Clear",
                MinWidth = 60,
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = "Clear window toggle binding"
            };
            clearBindButton.Click += (s, e) => ClearToggleBinding(app);

            var clearPosButton = new Button
            {
                Content = "✕ Position",
                MinWidth = 75,
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = "Remove the saved window position. The app will open wherever Windows places it until you save a new position."
            };
            clearPosButton.Click += (s, e) => ClearSavedPosition(app);

            var centerButton = new Button
            {
                Content = "Center",
                MinWidth = 70,
                Margin = new Thickness(0, 0, 8, 0)
            };
            centerButton.Click += (s, e) => CenterWindow(app);

            var editButton = new Button
            {
                Content = "Edit",
                MinWidth = 70,
                Margin = new Thickness(0, 0, 8, 0)
            };
            editButton.Click += (s, e) => EditApp(app);

            var deleteButton = new Button
            {
                Content = "✕",
                Width = 32
            };
            deleteButton.Click += (s, e) => DeleteApp(app);

            buttonPanel.Children.Add(upButton);
            buttonPanel.Children.Add(downButton);
            buttonPanel.Children.Add(bindButton);
            // The clear buttons are added only when there is a binding or a saved position to
            // clear.
            if (app.ToggleBinding != null)
                buttonPanel.Children.Add(clearBindButton);
            if (app.HasSavedPosition)
                buttonPanel.Children.Add(clearPosButton);
            buttonPanel.Children.Add(centerButton);
            buttonPanel.Children.Add(editButton);
            buttonPanel.Children.Add(deleteButton);

            Grid.SetColumn(buttonPanel, 1);
            headerGrid.Children.Add(buttonPanel);

            Grid.SetRow(headerGrid, 0);
            grid.Children.Add(headerGrid);

            border.Child = grid;
            return border;
        }

        private void TxtProfileName_TextChanged(object sender, TextChangedEventArgs e)
        {
            _profile.Name = TxtProfileName.Text ?? "Unnamed Profile";
            
            // Each keystroke stops and restarts the timer, so typing five characters 100 ms apart
            // produces one save about 500 ms after the last one.
            if (_saveTimer == null)
            {
                _saveTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(500)
                };
                
                _saveTimer.Tick += (s, args) =>
                {
                    // Stopping inside Tick makes the timer fire once per pause instead of
                    // repeating every 500 ms.
                    _saveTimer.Stop();
                    SaveProfile();
                };
            }
            
            _saveTimer.Stop();
            _saveTimer.Start();
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            // Saves right away, so the latest edits are written before the view is left.
            SaveProfile();
            
            // Find MainWindow and navigate back to ProfilesView
            if (Window.GetWindow(this) is MainWindow mainWindow)
            {
                mainWindow.NavigateBack();
                
                // Refresh the profiles view
                if (mainWindow.ContentHost.Content is ProfilesView profilesView)
                {
                    profilesView.RenderProfiles();
                }
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            SaveProfile();
            // Writes immediately without waiting for the name timer, then confirms with a dialog
            // owned by this window.
            System.Windows.MessageBox.Show(Window.GetWindow(this), "Profile saved successfully.", "Saved", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnAddApp_Click(object sender, RoutedEventArgs e)
        {
            // A null app puts the dialog in add mode; the new app is appended at the end only when
            // the dialog returns true and NewApp is set.
            var dialog = new AddApplicationDialog(null, _profile.Applications) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true && dialog.NewApp != null)
            {
                _profile.Applications.Add(dialog.NewApp);
                SaveProfile();
                RenderApplications();
            }
        }

        private void BtnSavePositions_Click(object sender, RoutedEventArgs e)
        {
            // Find running processes for all apps in this profile
            var runningProcesses = _posManager.FindRunningProcesses(_profile);
            int savedCount = 0;

            foreach (var launchableApp in _profile.Applications)
            {
                // Only successful captures are counted: with three apps, two running and one
                // failed capture, the message reports one window.
                if (runningProcesses.TryGetValue(launchableApp.Id, out var process) && _posManager.CaptureWindowPosition(launchableApp, process))
                {
                    savedCount++;
                }
            }

            // The hangar is saved and the cards redrawn even when nothing was captured.
            SaveProfile();
            RenderApplications();
            System.Windows.MessageBox.Show(Window.GetWindow(this), $"Saved positions for {savedCount} window(s).", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void MoveApp(int index, int direction)
        {
            // Remove-then-insert swaps neighbours: in [A,B,C,D], moving B down removes it to give
            // [A,C,D], then inserts at 2 to give [A,C,B,D].
            int newIndex = index + direction;
            // An out-of-range target returns before anything is changed or saved.
            if (newIndex < 0 || newIndex >= _profile.Applications.Count)
                return;

            var app = _profile.Applications[index];
            _profile.Applications.RemoveAt(index);
            _profile.Applications.Insert(newIndex, app);

            SaveProfile();
            RenderApplications();
        }

        private void CenterWindow(LaunchableApp app)
        {
            // Processes are looked up again on every click, so an app started after the view
            // opened can still be centered.
            var runningProcesses = _posManager.FindRunningProcesses(_profile);
            // Three outcomes each show a message: not running, centering failed, or success.
            if (runningProcesses.TryGetValue(app.Id, out var process))
            {
                if (_posManager.CenterWindowToPrimaryDisplay(process))
                {
                    System.Windows.MessageBox.Show(Window.GetWindow(this), "Window centered successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    System.Windows.MessageBox.Show(Window.GetWindow(this), "Could not center window. Make sure the application is running.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            else
            {
                System.Windows.MessageBox.Show(Window.GetWindow(this), "Application is not currently running.", "Not Running", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void EditApp(LaunchableApp app)
        {
            var dialog = new AddApplicationDialog(app, _profile.Applications) { Owner = Window.GetWindow(this) };
            // Unlike adding, nothing is inserted or replaced in the list; a true result only
            // triggers a save and a redraw.
            if (dialog.ShowDialog() == true)
            {
                SaveProfile();
                RenderApplications();
            }
        }

        private void DeleteApp(LaunchableApp app)
        {
            var result = CustomMessageBox.Show(Window.GetWindow(this),
                $"Remove '{app.Name}' from this profile?",
                "Confirm Remove",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // The app is removed through the store and from the in-memory list, and then the
                // hangar is saved so it no longer holds the app.
                _store.DeleteApplication(_hangar.Id, _profile.Id, app.Id);
                _profile.Applications.Remove(app);
                SaveProfile();
                RenderApplications();
            }
        }

        private void SaveProfile()
        {
            // Save the hangar - the Hangar contains Profiles collection with Applications
            _store.SaveHangar(_hangar);
        }

        private string GetTriggerName(LaunchableApp.ToggleTrigger trigger)
        {
            // Any trigger value without a case here is shown as "Unknown".
            return trigger switch
            {
                LaunchableApp.ToggleTrigger.ShortPress => "Short",
                LaunchableApp.ToggleTrigger.LongPress => "Long",
                LaunchableApp.ToggleTrigger.OnRelease => "Release",
                LaunchableApp.ToggleTrigger.WhileHeld => "Held",
                _ => "Unknown"
            };
        }

        private void BindToggleButton(LaunchableApp app)
        {
            try
            {
                // Use existing bound device as default, or empty if new
                var existingDeviceId = app.ToggleBinding?.DeviceId ?? Guid.Empty;
                
                // Show dialog to pick button with existing device as default
                var pickerDialog = new Views.ControlBindings.ButtonPickerDialog(existingDeviceId)
                {
                    Owner = Window.GetWindow(this)
                };

                if (pickerDialog.ShowDialog() == true)
                {
                    // A confirmed picker without a device or with a negative button index ends
                    // silently, leaving the current binding unchanged.
                    if (pickerDialog.SelectedDeviceId == null || pickerDialog.SelectedButtonIndex < 0)
                        return;

                    // Show trigger type dialog
                    var triggerDialog = new TriggerTypeSelectionDialog
                    {
                        Owner = Window.GetWindow(this)
                    };

                    // Cancelling the trigger dialog leaves the previous binding unchanged, even
                    // though a button was already picked.
                    if (triggerDialog.ShowDialog() == true)
                    {
                        // A new binding object replaces any old one, and IsToggleable is set
                        // together with it so the two stay in step.
                        app.ToggleBinding = new LaunchableApp.WindowToggleBinding
                        {
                            DeviceId = pickerDialog.SelectedDeviceId.Value,
                            ButtonIndex = pickerDialog.SelectedButtonIndex,
                            Trigger = triggerDialog.SelectedTrigger
                        };
                        app.IsToggleable = true;
                        SaveProfile();
                        RenderApplications();  // Update UI to show binding status
                        // Runs after the save and redraw, so the input runtime is refreshed once
                        // the new binding is already stored on the app.
                        GlobalInputRuntime.Instance.RefreshWindowToggleBindings();  // Refresh toggle bindings
                        System.Windows.MessageBox.Show(Window.GetWindow(this), $"Window toggle bound to button {pickerDialog.SelectedButtonIndex + 1}", "Binding Saved", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the dialogs, the save or the refresh ends up here and is
                // shown in an error dialog instead of propagating.
                System.Windows.MessageBox.Show(Window.GetWindow(this), $"Error binding button: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ClearSavedPosition(LaunchableApp app)
        {
            var result = CustomMessageBox.Show(Window.GetWindow(this),
                $"Remove the saved window position for '{app.Name}'?",
                "Clear Position",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Any answer other than Yes leaves the position untouched.
            if (result != MessageBoxResult.Yes) return;

            // The flag and all four geometry values are reset together, so a cleared app carries
            // no leftover coordinates.
            app.HasSavedPosition = false;
            app.SavedX = 0;
            app.SavedY = 0;
            app.SavedWidth = 0;
            app.SavedHeight = 0;

            SaveProfile();
            RenderApplications();
        }

        private void ClearToggleBinding(LaunchableApp app)
        {
            var result = CustomMessageBox.Show(Window.GetWindow(this),
                $"Remove window toggle binding for '{app.Name}'?",
                "Clear Binding",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // Mirrors BindToggleButton by clearing both the binding and IsToggleable, then
                // saving, redrawing and refreshing the runtime in the same order.
                app.ToggleBinding = null;
                app.IsToggleable = false;
                SaveProfile();
                RenderApplications();
                GlobalInputRuntime.Instance.RefreshWindowToggleBindings();
                System.Windows.MessageBox.Show(Window.GetWindow(this), "Window toggle binding cleared successfully.", "Binding Cleared", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
