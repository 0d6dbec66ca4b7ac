/*
 * Backs the home screen: it shows the logo, version and theme toggle, gates the feature buttons on
 * a restricted-mode flag, navigates to the other views, runs an update check and saves the
 * always-on-top choice. Most of the code drives Quick Launch, where a saved profile names a
 * bindings profile, a snapshot preset, a mods profile and a set of App Hangar profiles.
 * UpdateQuickLaunchStatus fills the profile combo box, and selecting an item is what saves the
 * choice and enables the Launch and Close buttons. Launch runs a snapshot, a bindings reload, a
 * mods deploy and the app launches, then can wait for SimConnectService before starting the input
 * runtimes. Close shuts the same apps in reverse order.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using HangarControl.Services;
using HangarControl.Services.AppHangar;
using HangarControl.Views.AppHangar;
using HangarControl.Views.ModsHangar;
using HangarControl.Views.Tools;
using HangarControl.Views.Updates;
using HangarControl.Helpers;
using HangarControl.Models;
using HangarControl.Models.AppHangar;
using HangarControl.Models.ModsHangar;
using HangarControl.Services.Caching;
using HangarControl.Services.DCS;
using HangarControl.Services.Keyboard;
using HangarControl.Services.Input;
using HangarControl.Services.Knobster;
using HangarControl.Services.Midi;
using HangarControl.Services.DedicatedEncoders;
using HangarControl.Services.HoneycombBravo;
using HangarControl.Services.ModsHangar;
using HangarControl.Services.SimConnect;
using HangarControl.Services.Updates;
using HangarControl.Services.WinWing;
using HangarControl.Services.WingFlex;
using HangarControl.Services.TouchPanel;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Views
{
    public partial class HomeView : UserControl
    {
        private System.Windows.Threading.DispatcherTimer? _refreshTimer;
        /// <summary>
        /// Each view instance creates its own stores and launcher. The Quick Launch handlers read
        /// the saved configuration and App Hangar data through them on every click rather than
        /// keeping a copy.
        /// </summary>
        private readonly SettingsStore _settingsStore = new();
        private readonly QuickLaunchStore _quickLaunchStore = new();
        private readonly AppHangarStore _appHangarStore = new();
        private readonly AppLauncher _appLauncher = new();

        public HomeView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            // Called here as well as on theme changes, so the button text is correct before the
            // first Loaded.
            UpdateThemeToggleLabel();

            // Queues the label update on the view's dispatcher instead of running it inline, so
            // the update runs on the view's thread whatever thread raises ThemeChanged.
            void onTheme(ModernWpf.ApplicationTheme _) =>
                Dispatcher.BeginInvoke(new Action(UpdateThemeToggleLabel));

            // ThemeChanged is a static event on App. The view subscribes on each Loaded and
            // unsubscribes on each Unloaded, so it holds one subscription while shown, and the
            // static event does not keep a detached view reachable or keep updating its label.
            Loaded += (_, _) => App.ThemeChanged += onTheme;
            Unloaded += (_, _) => App.ThemeChanged -= onTheme;

            // Load always-on-top setting
            var ui = _settingsStore.LoadUiSettings();
            // The persisted UI settings are read once at construction. Later changes are saved
            // through ChkAlwaysOnTop_Changed.
            ChkAlwaysOnTop.IsChecked = ui.AlwaysOnTop;
        }

        /// <summary>
        /// Runs on every Loaded, not only the first. Showing the view again reloads the logo and
        /// version, re-applies the restriction state and rebuilds the Quick Launch list from disk.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            LoadLogo();
            LoadVersion();
            CheckRestrictions();
            UpdateQuickLaunchStatus();
        }

        /// <summary>
        /// Reads the RestrictedMode entry from the application-wide Properties bag. Only a boxed
        /// bool true counts, so a missing key or a value of any other type leaves the buttons
        /// enabled.
        /// </summary>
        private void CheckRestrictions()
        {
            // Check if RestrictedMode is active
            var isRestricted = Application.Current.Properties.Contains("RestrictedMode") 
                && Application.Current.Properties["RestrictedMode"] is bool restricted 
                && restricted;

            // This runs on every load, so the warning box appears each time the view is shown
            // while restricted. The else branch turns the buttons back on if an earlier load
            // disabled them and the flag is no longer set.
            if (isRestricted)
            {
                // Disable all action buttons
                BtnControlBindings.IsEnabled = false;
                BtnAppHangar.IsEnabled = false;
                BtnModsHangar.IsEnabled = false;
                BtnTools.IsEnabled = false;
                // Quick Launch starts every input runtime; disabling its group keeps its buttons off
                // whatever the profile selection enables.
                GrpQuickLaunch.IsEnabled = false;
                
                // Show restriction notice
                CustomMessageBox.Show(
                    Window.GetWindow(this),
                    "HangarControl is not registered.\n\n" +
                    "Click Settings to register:\n" +
                    "• Enter email + license key for full activation\n" +
                    "• Enter email only for 5-day trial",
                    "Registration Required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            else
            {
                // Ensure buttons are enabled
                BtnControlBindings.IsEnabled = true;
                BtnAppHangar.IsEnabled = true;
                BtnModsHangar.IsEnabled = true;
                BtnTools.IsEnabled = true;
                GrpQuickLaunch.IsEnabled = true;
            }
        }

        private void LoadLogo()
        {
            // Any failure while building the image from the pack resource is swallowed, and the
            // placeholder from the markup stays as it is.
            try
            {
                // Load badge logo
                var logoUri = new Uri("pack://application:,,,/Resources/logo_badge.png");
                var logoImage = new BitmapImage(logoUri);
                LogoPlaceholder.Source = logoImage;
            }
            catch
            {
                // Logo not found, leave placeholder
            }
        }

        private void LoadVersion()
        {
            try
            {
                // Use the centralized version service
                var fullVersion = UpdateService.GetCurrentVersion();
                
                // Extract x.y.z part (strip build metadata if present)
                var dashIndex = fullVersion.IndexOf('+');
                // Cuts the version at the first '+', so 1.4.2+abc1 is shown as v1.4.2. With no
                // '+', IndexOf returns -1 and the whole string is kept. A '+' at index 0 also
                // keeps the whole string, because the test is greater than zero.
                var displayVersion = dashIndex > 0 ? fullVersion.Substring(0, dashIndex) : fullVersion;
                
                TxtVersion.Text = $"v{displayVersion}";
            }
            catch
            {
                // Any exception from the version service falls back to the application name
                // instead of leaving the text blank.
                TxtVersion.Text = "HangarControl";
            }
        }

        // Tooltip event handlers
        private void BtnControlBindings_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Each MouseEnter handler writes its feature's description into the shared TooltipText
            // block, and MenuButton_MouseLeave puts the generic hint back. The text therefore
            // shows the last button hovered, or the hint once the pointer has left.
            TooltipText.Text = "Control Bindings: Create hangers & profiles, choose devices, map axes/buttons, add sequences with delays.";
        }

        private void BtnSettings_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            TooltipText.Text = "Settings: Change theme (light/dark), font size, and other app preferences.";
        }

        private void BtnAppHangar_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            TooltipText.Text = "App Hangar: Launch multiple applications with configured delays and saved window positions for your simulator setup.";
        }

        private void BtnModsHangar_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            TooltipText.Text = "ModsHangar: Power-user mod management for games like MSFS, DCS, and simulators. Organize mods with profiles, deploy with links/copies, and manage conflicts safely.";
        }

        private void BtnTools_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            TooltipText.Text = "Tools: Access system utilities and simulator-specific tools. Launch Process Explorer, inspect device inputs, or use specialized tools for MSFS, DCS, and other simulators.";
        }

        private void MenuButton_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            TooltipText.Text = "Hover over menu items to learn more about each feature.";
        }

        // Navigation handlers
        private void BtnControlBindings_Click(object sender, RoutedEventArgs e)
        {
            // Navigation happens only when the hosting window is a MainWindow; in any other host
            // the click does nothing. Each click builds a new view instance.
            if (Window.GetWindow(this) is MainWindow mw)
                mw.NavigateTo(new HangarControl.Views.ControlBindings.HangersProfilesView());
        }

        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            if (Window.GetWindow(this) is MainWindow mw)
                mw.NavigateTo(new SettingsView());
        }

        private void BtnAppHangar_Click(object sender, RoutedEventArgs e)
        {
            if (Window.GetWindow(this) is MainWindow mw)
                mw.NavigateTo(new AppHangarView());
        }

        private void BtnModsHangar_Click(object sender, RoutedEventArgs e)
        {
            if (Window.GetWindow(this) is MainWindow mw)
                mw.NavigateTo(new ModsHangarView());
        }

        private void BtnTools_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the other menu buttons, Tools opens a modal window owned by the host window.
            // ShowDialog blocks this handler until that window closes.
            var win = new HangarControl.Views.Tools.ToolsWindow
            {
                Owner = Window.GetWindow(this)
            };
            win.ShowDialog();
        }

        private void UpdateThemeToggleLabel()
        {
            if (BtnThemeToggle is null) return;
            // Show what you'll SWITCH TO:
            BtnThemeToggle.Content = App.CurrentTheme == ModernWpf.ApplicationTheme.Light
                ? "🌙 Dark Mode"   // clicking will go to Dark
                : "☀️ Light Mode"; // clicking will go to Light
        }

        private void BtnThemeToggle_Click(object sender, RoutedEventArgs e)
        {
            // Switches between the two themes. Any current theme other than Light counts as dark,
            // so the next theme is Light. The label is updated right away rather than relying only
            // on the ThemeChanged subscription.
            App.ApplyThemeAndPersist(
                App.CurrentTheme == ModernWpf.ApplicationTheme.Light
                    ? ModernWpf.ApplicationTheme.Dark
                    : ModernWpf.ApplicationTheme.Light);

            UpdateThemeToggleLabel();
        }

        private async void BtnCheckUpdates_Click(object sender, RoutedEventArgs e)
        {
            // The sender is cast instead of using a named field. If the handler is raised by
            // something that is not a Button, the disable and relabel steps are skipped.
            var button = sender as Button;
            var owner = Window.GetWindow(this);
            
            if (button != null)
            {
                // Disabling the button while the async check is awaited stops a second click from
                // starting an overlapping check. The finally block re-enables it on every path.
                button.IsEnabled = false;
                button.Content = "🔄 Checking...";
            }

            try
            {
                var result = await UpdateService.CheckForUpdatesAsync();
                
                // There are three outcomes: an update with details opens the update dialog, a
                // returned error message shows a warning, and anything else counts as up to date.
                // An update flagged as available but with a null LatestUpdate falls through to the
                // error or up-to-date branch.
                if (result.UpdateAvailable && result.LatestUpdate != null)
                {
                    var updateDialog = new UpdateAvailableDialog(result.LatestUpdate)
                    {
                        Owner = owner
                    };
                    updateDialog.ShowDialog();
                }
                else if (!string.IsNullOrEmpty(result.ErrorMessage))
                {
                    CustomMessageBox.Show(
                        owner,
                        $"Failed to check for updates:\n\n{result.ErrorMessage}",
                        "Update Check Failed",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                else
                {
                    // Show version without build metadata (+hash) since that's internal detail
                    var fullVersion = UpdateService.GetCurrentVersion();
                    // Uses the same '+' trimming as LoadVersion, so this box and the header show
                    // the same version string.
                    var dashIndex = fullVersion.IndexOf('+');
                    var displayVersion = dashIndex > 0 ? fullVersion.Substring(0, dashIndex) : fullVersion;
                    
                    CustomMessageBox.Show(
                        owner,
                        $"You're running the latest version!\n\nCurrent version: {displayVersion}",
                        "No Updates Available",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown by the check itself, unlike an error returned in the result,
                // are both shown to the user and logged.
                CustomMessageBox.Show(
                    owner,
                    $"Error checking for updates:\n\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                    
                Log.Error(ex, "HomeView", "Failed to check for updates");
            }
            finally
            {
                if (button != null)
                {
                    button.IsEnabled = true;
                    button.Content = "🔄 Check for Updates";
                }
            }
        }

        private void ChkAlwaysOnTop_Changed(object sender, RoutedEventArgs e)
        {
            // A null (indeterminate) check state counts as off.
            var alwaysOnTop = ChkAlwaysOnTop.IsChecked ?? false;
            
            // Save setting
            var ui = _settingsStore.LoadUiSettings();
            // The whole UI settings object is loaded and written back with only AlwaysOnTop
            // changed, so the other saved UI preferences are kept.
            ui.AlwaysOnTop = alwaysOnTop;
            _settingsStore.SaveUiSettings(ui);

            // Apply immediately
            var window = Window.GetWindow(this);
            // When the view is not in a window, the setting is still saved; only the immediate
            // Topmost change is skipped.
            if (window is not null)
            {
                window.Topmost = alwaysOnTop;
            }
        }

        private void UpdateQuickLaunchStatus()
        {
            // Rebuilds the combo box from the stored Quick Launch config. When profiles exist,
            // this method does not enable the Launch and Close buttons itself: setting
            // SelectedIndex raises SelectionChanged, and that handler enables them.
            var config = _quickLaunchStore.Load();
            CboQuickLaunchProfile.Items.Clear();
            
            // With no profiles, every control is disabled and the method returns before any
            // selection is made, so SelectionChanged never re-enables the buttons.
            if (config.Profiles.Count == 0)
            {
                TxtQuickLaunchStatus.Text = "No profiles configured - click ⚙ to create one";
                BtnQuickLaunch.IsEnabled = false;
                BtnQuickClose.IsEnabled = false;
                CboQuickLaunchProfile.IsEnabled = false;
                return;
            }

            CboQuickLaunchProfile.IsEnabled = true;
            foreach (var profile in config.Profiles)
            {
                // The profile object is kept in Tag, so the click handlers can read it back
                // without another lookup.
                CboQuickLaunchProfile.Items.Add(new ComboBoxItem
                {
                    Content = profile.Name,
                    Tag = profile
                });
            }

            var selectedId = config.SelectedProfileId;
            // Falls back to the first profile when the saved SelectedProfileId matches none, for
            // example the id of a deleted profile. If the saved id belongs to the second of three
            // profiles, the loop stops at i = 1. The SelectionChanged handler then saves the
            // fallback as the selection.
            int selectedIndex = 0;
            for (int i = 0; i < config.Profiles.Count; i++)
            {
                if (config.Profiles[i].Id == selectedId)
                {
                    selectedIndex = i;
                    break;
                }
            }
            CboQuickLaunchProfile.SelectedIndex = selectedIndex;
        }

        private void CboQuickLaunchProfile_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores any selection that is not a ComboBoxItem carrying a QuickLaunchProfile,
            // including an empty selection. Each accepted selection is saved at once through
            // SetSelectedProfile.
            if (CboQuickLaunchProfile.SelectedItem is ComboBoxItem item && item.Tag is QuickLaunchProfile profile)
            {
                _quickLaunchStore.SetSelectedProfile(profile.Id);
                UpdateQuickLaunchDescription(profile);
                BtnQuickLaunch.IsEnabled = true;
                BtnQuickClose.IsEnabled = true;
            }
        }

        private async void BtnQuickClose_Click(object sender, RoutedEventArgs e)
        {
            if (CboQuickLaunchProfile.SelectedItem is not System.Windows.Controls.ComboBoxItem item ||
                item.Tag is not QuickLaunchProfile profile) return;

            // Resolve the App Hangar profiles this quick-launch profile opens, in reverse launch order.
            var matches = new System.Collections.Generic.List<Models.AppHangar.Profile>();
            // Each item is resolved by loading its hangar and finding the profile id. Items whose
            // hangar or profile no longer loads are dropped without notice. Items with Order 1, 2
            // and 3 come out as 3, 2, 1.
            foreach (var appItem in profile.AppProfiles.OrderByDescending(i => i.Order))
            {
                var hangar = _appHangarStore.LoadHangar(appItem.HangarId);
                var hangarProfile = hangar?.Profiles.FirstOrDefault(p => p.Id == appItem.ProfileId);
                if (hangarProfile != null) matches.Add(hangarProfile);
            }

            if (matches.Count == 0)
            {
                CustomMessageBox.Show(
                    Window.GetWindow(this),
                    $"'{profile.Name}' doesn't open any App Hangar profiles, so there's nothing to close.",
                    "Quick Launch", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Confirmation is asked only when at least one app profile resolved. Any answer other
            // than Yes cancels.
            var confirm = CustomMessageBox.Show(
                Window.GetWindow(this),
                $"Close the apps '{profile.Name}' opens?\n\nAnything unsaved in them (a flight in progress, for example) will be lost.",
                "Quick Launch",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            BtnQuickClose.IsEnabled = false;
            BtnQuickClose.Content = "Closing...";
            try
            {
                // Close in reverse launch order.
                foreach (var hangarProfile in matches)
                {
                    // Profiles close one after another. An exception from any CloseProfile call
                    // stops the loop, so the remaining apps stay open and the error is shown.
                    await _appLauncher.CloseProfile(hangarProfile);
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(Window.GetWindow(this),
                    $"Quick Launch close error:\n\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                BtnQuickClose.Content = "⏹ Close";
                // The button is re-enabled only if a profile is still selected.
                BtnQuickClose.IsEnabled = CboQuickLaunchProfile.SelectedItem != null;
            }
        }

        private void UpdateQuickLaunchDescription(QuickLaunchProfile profile)
        {
            // Joins only the parts that are set. For example, a bindings name of Default plus two
            // app items, with nothing else set, gives "Bindings: Default • 2 app(s)". With nothing
            // set, the text is "Not configured".
            var parts = new System.Collections.Generic.List<string>();
            
            if (!string.IsNullOrEmpty(profile.ControlBindingsProfileName))
                parts.Add($"Bindings: {profile.ControlBindingsProfileName}");
            if (profile.AppProfiles.Count > 0)
                parts.Add($"{profile.AppProfiles.Count} app(s)");
            if (!string.IsNullOrEmpty(profile.ModsProfileName))
                parts.Add($"Mods: {profile.ModsProfileName}");
            if (!string.IsNullOrEmpty(profile.SnapshotPresetName))
                parts.Add($"Snapshot: {profile.SnapshotPresetName}");

            TxtQuickLaunchStatus.Text = parts.Count > 0 ? string.Join(" • ", parts) : "Not configured";
        }

        private void BtnQuickLaunchConfig_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new QuickLaunchConfigDialog
            {
                Owner = Window.GetWindow(this)
            };

            // The list is rebuilt only when the dialog returns true. Cancelling leaves the current
            // combo contents and selection as they were.
            if (dialog.ShowDialog() == true)
            {
                UpdateQuickLaunchStatus();
            }
        }

        private async void BtnQuickLaunch_Click(object sender, RoutedEventArgs e)
        {
            // The steps below run strictly in order on the UI thread, each awaited before the
            // next. Only the runtime start-up in step 5 is moved to a worker thread.
            if (CboQuickLaunchProfile.SelectedItem is not ComboBoxItem item ||
                item.Tag is not QuickLaunchProfile profile)
            {
                CustomMessageBox.Show(Window.GetWindow(this),
                    "No quick launch profile selected.\n\nClick the ⚙ button to create one.",
                    "Quick Launch", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The button stays disabled for the whole run, including the SimConnect wait. The
            // outer finally restores its label and state on every exit, including the early return
            // after a declined snapshot error.
            BtnQuickLaunch.IsEnabled = false;
            BtnQuickLaunch.Content = "Launching...";

            try
            {
                // 1. Take snapshot backup if a snapshot preset is configured
                if (!string.IsNullOrEmpty(profile.SnapshotPresetName))
                {
                    try
                    {
                        BtnQuickLaunch.Content = "Taking Snapshot...";
                        var snapshotService = new Services.SnapshotService();
                        var settings = snapshotService.LoadSettings();
                        // The preset is matched by exact name. If no preset has that name, the
                        // snapshot is skipped without any message and the launch continues.
                        var preset = settings.Presets.FirstOrDefault(p => p.Name == profile.SnapshotPresetName);
                        if (preset != null)
                        {
                            // Local time to the minute goes into the snapshot name, so two
                            // launches with the same preset in the same minute produce identical
                            // names.
                            var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                            await snapshotService.CreateSnapshotAsync(
                                $"{preset.Name} (Quick Launch {timestamp})",
                                $"Auto-backup from Quick Launch profile: {profile.Name}",
                                preset.Directories,
                                preset.Compress,
                                presetName: preset.Name);
                        }
                        BtnQuickLaunch.Content = "Launching...";
                    }
                    catch (Exception ex)
                    {
                        var result = CustomMessageBox.Show(Window.GetWindow(this),
                            $"Snapshot backup failed:\n\n{ex.Message}\n\nContinue with launch?",
                            "Snapshot Error", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                        // Declining stops the whole launch before bindings, mods or apps are
                        // touched.
                        if (result != MessageBoxResult.Yes) return;
                    }
                }

                // 2. Force-reload bindings from disk. ProfileDataCache caches profiles
                //    after first load; without this, a fresh launch reuses stale
                //    hanger/profile/sequence state from a previous session.
                if (profile.ControlBindingsProfileId.HasValue)
                    Services.Caching.ProfileDataCache.Instance.ActivateProfile(profile.ControlBindingsProfileId.Value);

                // 3. Enable ModsHangar profile if configured
                if (!string.IsNullOrEmpty(profile.ModsHangarId) && !string.IsNullOrEmpty(profile.ModsProfileId))
                {
                    try
                    {
                        // A missing hangar or mods profile, or a profile with no containers, skips
                        // this step silently. Any exception here is caught below, logged to the
                        // trace and the app logger, and does not stop the launch.
                        var modsStore = Services.ModsHangar.ModsHangarServiceProvider.Instance.Store;
                        var hangar = modsStore.FindHangarById(profile.ModsHangarId);
                        var modsProfile = modsStore.FindProfileById(profile.ModsHangarId, profile.ModsProfileId);
                        if (hangar != null && modsProfile != null)
                        {
                            var containers = modsStore.LoadContainersForProfile(hangar, modsProfile);
                            if (containers.Count > 0)
                            {
                                var deployService = Services.ModsHangar.ModsHangarServiceProvider.Instance.CreateDeployService(profile.ModsHangarId);
                                // Containers marked ExcludedFromActivation are left out of the
                                // enable list, so only the other containers are enabled for this
                                // profile.
                                var allIds = containers.Where(c => !c.ExcludedFromActivation).Select(c => c.Id).ToList();

                                if (profile.DisableActiveModsFirst)
                                {
                                    var activeState = Services.ModsHangar.ModsHangarServiceProvider.Instance.ActiveStateStore.Load(profile.ModsHangarId);

                                    // Containers that are excluded from activation (ExcludedFromActivation)
                                    // stay deployed across the hangar by design, so active-state entries
                                    // belonging to them must never be disabled by Quick Launch.
                                    var protectedContainerIds = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                                    // The protected set is gathered from every profile in the
                                    // hangar, not just the launched one, and it compares ids
                                    // without regard to case.
                                    foreach (var p in hangar.Profiles)
                                    {
                                        foreach (var c in modsStore.LoadContainersForProfile(hangar, p))
                                        {
                                            if (c.ExcludedFromActivation) protectedContainerIds.Add(c.Id);
                                        }
                                    }
                                    // Owner ids come from the active-state file entries. Many
                                    // files can share one owner, hence Distinct, and protected
                                    // owners are removed so they are never disabled.
                                    var stateContainerIds = activeState.Files.Values
                                        .Select(f => f.OwnerContainerId)
                                        .Distinct()
                                        .Where(id => !protectedContainerIds.Contains(id))
                                        .ToList();

                                    if (protectedContainerIds.Count > 0)
                                    {
                                        App.Logger?.LogVerbose("ModsHangar", "MH-QL-003",
                                            $"Quick Launch left {protectedContainerIds.Count} excluded container(s) untouched on the disable pass");
                                    }

                                    if (stateContainerIds.Count > 0)
                                    {
                                        var remaining = new System.Collections.Generic.HashSet<string>(stateContainerIds, System.StringComparer.OrdinalIgnoreCase);

                                        // Each remaining owner id is disabled once, through the
                                        // first hangar profile in list order whose containers
                                        // include it. Removing the batch from remaining stops
                                        // later profiles from disabling it again, and the loop
                                        // ends early once the set is empty. For example, with
                                        // owners A and B, where P1 holds A and P2 holds A and B,
                                        // P1 gets [A] and P2 gets [B].
                                        foreach (var p in hangar.Profiles)
                                        {
                                            if (remaining.Count == 0) break;
                                            var pContainers = modsStore.LoadContainersForProfile(hangar, p);
                                            var batch = remaining.Where(id => pContainers.Any(c => c.Id == id)).ToList();
                                            if (batch.Count == 0) continue;
                                            await deployService.DisableContainersAsync(profile.ModsHangarId, p.Id, batch);
                                            foreach (var id in batch) remaining.Remove(id);
                                        }

                                        // any container IDs not found in a hangar profile
                                        if (remaining.Count > 0)
                                            await deployService.DisableContainersAsync(profile.ModsHangarId, profile.ModsProfileId, remaining.ToList());
                                    }
                                }

                                // Enable all mods (FileDeployService reports success/partial failure rather than throwing)
                                var enableResult = await deployService.EnableContainersAsync(profile.ModsHangarId, profile.ModsProfileId, allIds);
                                // The enable call runs whether or not the disable pass ran. A
                                // non-zero failed count is logged as an error with all messages.
                                // Otherwise success is logged, plus a warning when the result
                                // still carries error messages. A null result is logged as zero
                                // containers.
                                if (enableResult != null && enableResult.FailedCount > 0)
                                {
                                    App.Logger?.LogError("ModsHangar", "MH-QL-002",
                                        $"Quick Launch enable: {enableResult.SuccessCount} succeeded, {enableResult.FailedCount} failed. " +
                                        string.Join(" | ", enableResult.Errors));
                                }
                                else
                                {
                                    App.Logger?.LogVerbose("ModsHangar", "MH-QL-001",
                                        $"Quick Launch enabled {enableResult?.SuccessCount ?? 0} container(s) from mods profile '{profile.ModsProfileName}'");
                                    if (enableResult != null && enableResult.Errors.Count > 0)
                                    {
                                        App.Logger?.LogWarning("ModsHangar", "MH-QL-005",
                                            $"Quick Launch enabled with warnings: " + string.Join(" | ", enableResult.Errors));
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        HcLog.Trace("HomeView", $"[QuickLaunch] Mods deploy error: {ex.Message}");
                        App.Logger?.LogError("ModsHangar", "MH-QL-004", $"Quick Launch mods deploy failed: {ex.Message}");
                    }
                }

                // 4. Launch App Hangar profiles in ascending order
                var ordered = profile.AppProfiles.OrderBy(i => i.Order).ToList();
                // Apps launch one profile at a time in ascending Order, the reverse of
                // BtnQuickClose_Click, and items that cannot be resolved are skipped in the same
                // way. An exception from LaunchProfile jumps to the outer catch, so later profiles
                // and the services are not started.
                foreach (var appItem in ordered)
                {
                    var hangar = _appHangarStore.LoadHangar(appItem.HangarId);
                    var hangarProfile = hangar?.Profiles.FirstOrDefault(p => p.Id == appItem.ProfileId);
                    if (hangarProfile != null)
                    {
                        await _appLauncher.LaunchProfile(hangarProfile);
                    }
                }

                // 5. Start background services
                if (profile.StartBridge)
                {
                    // Wait briefly for the simulator to start loading.
                    await System.Threading.Tasks.Task.Delay(3000);

                    // Set the active simulator from the bound profile and decide
                    // whether to wait for SimConnect.
                    bool needsSimConnect = true;
                    // Without a bindings profile, needsSimConnect stays true and the wait runs.
                    // With one, the simulator type is set first and ServiceGate decides.
                    if (profile.ControlBindingsProfileId.HasValue)
                    {
                        Services.ServiceGate.UpdateSimulatorType(profile.ControlBindingsProfileId.Value);
                        needsSimConnect = Services.ServiceGate.IsSimConnectConfigured;
                    }

                    // The loop polls every 5000 ms up to maxWaitMs of 180000, so at most 36 polls.
                    // After the first failed poll, waited is 5000 and the button shows "Waiting...
                    // (175s)". Exceptions from WarmUp or the connection check are swallowed and
                    // count as not ready.
                    int waited = 0;
                    const int maxWaitMs = 180000;
                    bool ready = !needsSimConnect; // skip the wait if this profile doesn't need SimConnect
                    if (needsSimConnect)
                    {
                        BtnQuickLaunch.Content = "Waiting for Sim...";
                    }
                    else
                    {
                        HcLog.Trace("HomeView", $"[QuickLaunch] {Services.ServiceGate.ActiveSimulatorType} profile, not waiting for SimConnect");
                    }

                    while (waited < maxWaitMs && !ready)
                    {
                        try
                        {
                            // Warm up SimConnect if it has not been instantiated yet,
                            // so the poll has something to connect to.
                            SimConnectService.WarmUp();

                            if (SimConnectService.Instance.IsConnected)
                            {
                                ready = true;
                                HcLog.Trace("HomeView", $"[QuickLaunch] SimConnect ready after {waited / 1000}s");
                                break;
                            }
                        }
                        catch { /* harmless — we retry every 5 s */ }

                        // The delay comes after the check, so a connection that is already up on
                        // the first pass adds no wait, and the reported seconds are whole
                        // multiples of five.
                        await System.Threading.Tasks.Task.Delay(5000);
                        waited += 5000;
                        int remaining = (maxWaitMs - waited) / 1000;
                        BtnQuickLaunch.Content = $"Waiting... ({remaining}s)";
                    }

                    // Start the input runtimes for the Quick Launch profile's bindings.
                    await System.Threading.Tasks.Task.Run(() =>
                    {
                        // Runs on a thread-pool thread so the start calls do not block the UI. The
                        // calls run in the listed order. Only the DcsControlService and
                        // TouchPanelRuntime starts swallow their own exceptions; any other start
                        // that throws ends the sequence through the outer catch and leaves the
                        // later runtimes unstarted.
                        if (profile.ControlBindingsProfileId.HasValue)
                        {
                            Services.ServiceGate.UpdateSimulatorType(profile.ControlBindingsProfileId.Value);
                            Services.GlobalInputRuntime.Instance.SetActiveProfile(profile.ControlBindingsProfileId.Value);
                            Services.GlobalInputRuntime.Instance.Start();
                            Services.Midi.MidiRuntime.Instance.StartForProfile(profile.ControlBindingsProfileId.Value);
                            Services.Knobster.KnobsterRuntime.Instance.StartForProfile(profile.ControlBindingsProfileId.Value);
                            Services.Input.LogitechRadioPanelRuntime.Instance.StartForProfile(profile.ControlBindingsProfileId.Value);
                            Services.Input.LogitechMultiPanelRuntime.Instance.StartForProfile(profile.ControlBindingsProfileId.Value);
                            Services.Input.LogitechSwitchPanelRuntime.Instance.StartForProfile(profile.ControlBindingsProfileId.Value);
                            Services.Input.LogitechFipRuntime.Instance.StartForProfile(profile.ControlBindingsProfileId.Value);
                            Services.Keyboard.KeyboardRuntime.Instance.StartForProfile(profile.ControlBindingsProfileId.Value);
                            Services.DedicatedEncoders.DedicatedEncoderRuntime.Instance.StartForProfile(profile.ControlBindingsProfileId.Value);
                            Services.WinWing.WinWingRuntime.Instance.StartForProfile(profile.ControlBindingsProfileId.Value);
                            Services.WinWing.WinWingMcduRuntime.Instance.StartForProfile(profile.ControlBindingsProfileId.Value);
                            Services.HoneycombBravo.BravoRuntime.Instance.StartForProfile(profile.ControlBindingsProfileId.Value);
                            Services.WingFlex.WingFlexFcuCubeRuntime.Instance.StartForProfile(profile.ControlBindingsProfileId.Value);
                            Services.WingFlex.WingFlexRmpRuntime.Instance.StartForProfile(profile.ControlBindingsProfileId.Value);
                            Services.WingFlex.WingFlexDap500Runtime.Instance.StartForProfile(profile.ControlBindingsProfileId.Value);
                            // DcsControlService is started only when ServiceGate reports it as
                            // configured.
                            if (Services.ServiceGate.IsDcsConfigured)
                            {
                                try { Services.DCS.DcsControlService.Instance.Start(34380); } catch { /* best-effort */ }
                            }
                            try { Services.TouchPanel.TouchPanelRuntime.Instance.StartForProfile(profile.ControlBindingsProfileId.Value); } catch { /* best-effort */ }
                        }
                        else
                        {
                            // Without a bindings profile, only the global input runtime starts,
                            // and SetActiveProfile is not called.
                            Services.GlobalInputRuntime.Instance.Start();
                        }
                    });

                    // Also reached after a timeout: the runtimes start either way, and this only
                    // records that the wait ran out.
                    if (!ready)
                    {
                        HcLog.Trace("HomeView", "[QuickLaunch] SimConnect not ready after timeout, service started anyway");
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from the bindings reload, the app launches, the wait and the runtime
                // start end up here. The snapshot and mods steps handle their own errors.
                CustomMessageBox.Show(Window.GetWindow(this),
                    $"Quick Launch error:\n\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                BtnQuickLaunch.Content = "🚀 Launch";
                BtnQuickLaunch.IsEnabled = true;
            }
        }
    }
}
