/*
 * Shows a hangar's profiles as cards built in code, each with Launch, Close, Edit, Duplicate and
 * Delete buttons. RenderProfiles throws away and rebuilds every card from _hangar.Profiles, and
 * each change calls it again afterwards. Create, duplicate and delete change the in-memory hangar
 * and then save it through _store.SaveHangar. _launchingProfiles holds launch state outside the
 * cards, so a rebuild during an awaited launch still shows that profile as launching. Back and
 * Edit navigate only when the hosting window is a MainWindow.
 */
namespace HangarControl.Views.AppHangar;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using HangarControl.Helpers;
using HangarControl.Models.AppHangar;
using HangarControl.Services;
using HangarControl.Services.AppHangar;

public partial class ProfilesView : UserControl
{
    private readonly AppHangarStore _store = new AppHangarStore();
    private readonly AppLauncher _launcher = new AppLauncher();
    private readonly Hangar _hangar;
    /// <summary>
    /// Profiles whose launch is still being awaited. This lives on the view because cards are
    /// recreated on every render and cannot hold state themselves.
    /// </summary>
    private readonly HashSet<Profile> _launchingProfiles = new HashSet<Profile>();

    public ProfilesView(Hangar hangar)
    {
        // InitializeComponent must run first so that TxtHangarName and the containers used by
        // RenderProfiles exist.
        InitializeComponent();
        _hangar = hangar;
        TxtHangarName.Text = hangar.Name;
        RenderProfiles();
    }

    /// <summary>
    /// Clears the container and builds one card per profile, so any state on an old button is lost.
    /// An empty profile list shows EmptyMessage instead of cards.
    /// </summary>
    public void RenderProfiles()
    {
        ProfilesContainer.Children.Clear();

        if (_hangar.Profiles.Count == 0)
        {
            EmptyMessage.Visibility = Visibility.Visible;
        }
        else
        {
            EmptyMessage.Visibility = Visibility.Collapsed;
            foreach (var profile in _hangar.Profiles)
            {
                var card = CreateProfileCard(profile);
                ProfilesContainer.Children.Add(card);
            }
        }
    }

    /// <summary>
    /// Builds one card: a bordered two-row grid, of which only the first row (the header) is
    /// filled. The header has a star-width column for name and count and an auto-width column for
    /// the buttons.
    /// </summary>
    private Border CreateProfileCard(Profile profile)
    {
        var border = new Border
        {
            Background = (SolidColorBrush)Application.Current.FindResource("App.SurfaceAltBrush"),
            BorderBrush = (SolidColorBrush)Application.Current.FindResource("App.BorderBrush"),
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
        var txtName = new TextBlock
        {
            Text = profile.Name,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 4)
        };
        infoPanel.Children.Add(txtName);

        var txtInfo = new TextBlock
        {
            Text = $"{profile.Applications.Count} application(s)",
            FontSize = 11,
            Foreground = (SolidColorBrush)Application.Current.FindResource("App.TextSecondaryBrush")
        };
        infoPanel.Children.Add(txtInfo);

        Grid.SetColumn(infoPanel, 0);
        headerGrid.Children.Add(infoPanel);

        var actionsPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

        // A card rebuilt while this profile's launch is pending starts disabled and labelled
        // "Launching...".
        var launching = _launchingProfiles.Contains(profile);
        var btnLaunch = new Button { Content = launching ? "Launching..." : "▶ Launch", IsEnabled = !launching, MinWidth = 100, Margin = new Thickness(0, 0, 8, 0) };
        // The profile is added to the set before the await, so renders that happen during the
        // launch keep it marked. It is removed afterwards, and the list is then rebuilt.
        btnLaunch.Click += async (s, e) =>
        {
            btnLaunch.IsEnabled = false;
            btnLaunch.Content = "Launching...";
            _launchingProfiles.Add(profile);
            await _launcher.LaunchProfile(profile);
            _launchingProfiles.Remove(profile);
            // If a render ran during the await, this button is no longer shown, so the card built
            // by the render below is what the user sees.
            btnLaunch.Content = "▶ Launch";
            btnLaunch.IsEnabled = true;
            RenderProfiles();
        };
        actionsPanel.Children.Add(btnLaunch);

        var btnClose = new Button { Content = "⏹ Close", MinWidth = 90, Margin = new Thickness(0, 0, 8, 0) };
        // Close has no tracking set, so a render during the await creates an enabled Close button
        // for this profile.
        btnClose.Click += async (s, e) =>
        {
            btnClose.IsEnabled = false;
            btnClose.Content = "Closing...";
            await _launcher.CloseProfile(profile);
            btnClose.Content = "⏹ Close";
            btnClose.IsEnabled = true;
            RenderProfiles();
        };
        actionsPanel.Children.Add(btnClose);

        var btnEdit = new Button { Content = "Edit", MinWidth = 80, Margin = new Thickness(0, 0, 8, 0) };
        btnEdit.Click += (s, e) => EditProfile(profile);
        actionsPanel.Children.Add(btnEdit);

        var btnDuplicate = new Button { Content = "Duplicate", MinWidth = 80, Margin = new Thickness(0, 0, 8, 0) };
        btnDuplicate.Click += (s, e) => DuplicateProfile(profile);
        actionsPanel.Children.Add(btnDuplicate);

        var btnDelete = new Button { Content = "Delete", MinWidth = 80 };
        btnDelete.Click += (s, e) => DeleteProfile(profile);
        actionsPanel.Children.Add(btnDelete);

        Grid.SetColumn(actionsPanel, 1);
        headerGrid.Children.Add(actionsPanel);

        Grid.SetRow(headerGrid, 0);
        grid.Children.Add(headerGrid);

        border.Child = grid;
        return border;
    }

    private void BtnBack_Click(object sender, RoutedEventArgs e)
    {
        // If the window is not a MainWindow, the cast yields null and the click does nothing.
        var window = Window.GetWindow(this) as MainWindow;
        window?.NavigateBack();
    }

    private void BtnNewProfile_Click(object sender, RoutedEventArgs e)
    {
        // Each new profile gets the same fixed name. Nothing prevents duplicate names.
        var newProfile = new Profile
        {
            Name = "New Profile"
        };
        _hangar.Profiles.Add(newProfile);
        _store.SaveHangar(_hangar);
        
        RenderProfiles();
    }

    private void EditProfile(Profile profile)
    {
        var window = Window.GetWindow(this) as MainWindow;
        window?.NavigateTo(new ProfileEditorView(_hangar, profile));
    }

    private void DeleteProfile(Profile profile)
    {
        // Nothing is deleted unless the user answers Yes.
        var result = CustomMessageBox.Show(
            Window.GetWindow(this),
            $"Are you sure you want to delete profile '{profile.Name}'?",
            "Confirm Delete",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result == MessageBoxResult.Yes)
        {
            try
            {
                // The store deletion runs first, then the profile is removed from memory and the
                // hangar is saved. If any step throws, the later steps are skipped and the error
                // is logged and shown.
                _store.DeleteProfile(_hangar.Id, _hangar.Name, profile.Id);
                _hangar.Profiles.Remove(profile);
                _store.SaveHangar(_hangar);
                RenderProfiles();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to delete profile from UI");
                CustomMessageBox.Show(
                    Window.GetWindow(this), 
                    $"Failed to delete profile '{profile.Name}':\n\n{ex.Message}", 
                    "Delete Failed", 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Builds a new Profile whose applications are new LaunchableApp objects copied field by field,
    /// so editing the copy does not change the original's apps.
    /// </summary>
    private void DuplicateProfile(Profile profile)
    {
        try
        {
            var copy = new Profile
            {
                Name = profile.Name + " (Copy)"
            };

            // Copies are appended in the same order as the originals. The close-with remap below
            // receives both lists in this order.
            foreach (var app in profile.Applications)
            {
                var appCopy = new LaunchableApp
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

                // A null binding stays unset on the copy. Otherwise a new binding object is made
                // so the two apps do not share one.
                if (app.ToggleBinding != null)
                {
                    appCopy.ToggleBinding = new LaunchableApp.WindowToggleBinding
                    {
                        DeviceId = app.ToggleBinding.DeviceId,
                        ButtonIndex = app.ToggleBinding.ButtonIndex,
                        Trigger = app.ToggleBinding.Trigger
                    };
                }

                copy.Applications.Add(appCopy);
            }

            // Remap close-with links to the copy's corresponding apps, not the original profile's apps.
            LaunchableApp.RemapCloseWithLinks(profile.Applications, copy.Applications);

            // The copy enters the hangar only after all copying and remapping has succeeded, so an
            // earlier exception leaves the hangar unchanged.
            _hangar.Profiles.Add(copy);
            _store.SaveHangar(_hangar);
            
            RenderProfiles();
        }
        catch (Exception ex)
        {
            // Covers failures while copying, remapping or saving. The failure is logged and shown
            // in a dialog.
            Log.Error(ex, "Failed to duplicate profile");
            CustomMessageBox.Show(
                Window.GetWindow(this), 
                $"Failed to duplicate profile '{profile.Name}':\n\n{ex.Message}", 
                "Duplicate Failed", 
                MessageBoxButton.OK, 
                MessageBoxImage.Error);
        }
    }
}
