/*
 * Runs the hangar and profile panel of this view. Button and selection handlers change the
 * in-memory `_hangers` list and the `_profilesByHanger` map, move or purge folders through
 * `StoragePaths`, then persist with `SaveToStore` and refresh the attached-device list. Selecting
 * a hangar makes it the only active one, fills the profile list, reselects its last used profile
 * and starts a background simulator connection for its simulator type. Selecting a profile makes
 * it the only active profile across all hangars and, while the global input runtime runs, switches
 * every runtime to it. The OSD and popup controls share the `_syncingOsdChecks` flag, so values
 * the code sets itself are not written back to settings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using WF = System.Windows.Forms;
using Forms = System.Windows.Forms;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using HangarControl.Dialogs;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.DCS;
using HangarControl.Services.DedicatedEncoders;
using HangarControl.Services.Input;
using HangarControl.Services.Keyboard;
using HangarControl.Services.Knobster;
using HangarControl.Services.Midi;
using HangarControl.Services.HoneycombBravo;
using HangarControl.Services.WinWing;
using HangarControl.Services.WingFlex;
using ColorConverter = System.Windows.Media.ColorConverter;
using Color = System.Windows.Media.Color;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using UserControl = System.Windows.Controls.UserControl;
using DcsControlService = HangarControl.Services.DCS.DcsControlService;
using System.Runtime.CompilerServices;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Views.ControlBindings;

public partial class HangersProfilesView : UserControl
{
    /// <summary>
    /// Closes the auto-close apps, stops each runtime listed here and then the DCS service, and
    /// finally updates the Start/Stop buttons from `GlobalInputRuntime.IsRunning`.
    /// </summary>
    private void BtnStopService_Click(object sender, RoutedEventArgs e)
    {
        AppLauncher.CloseAutoCloseApps();
        GlobalInputRuntime.Instance.Stop();
        MidiRuntime.Instance.Stop();
        KnobsterRuntime.Instance.Stop();
        WinWingRuntime.Instance.Stop();
        WinWingMcduRuntime.Instance.Stop();
        BravoRuntime.Instance.Stop();
        HangarControl.Services.StreamDeck.StreamDeckPluginService.Instance.Stop();
        KeyboardRuntime.Instance.Stop();
        LogitechRadioPanelRuntime.Instance.Stop();
        LogitechMultiPanelRuntime.Instance.Stop();
        LogitechSwitchPanelRuntime.Instance.Stop();
        LogitechFipRuntime.Instance.Stop();
        HangarControl.Services.WingFlex.WingFlexFcuCubeRuntime.Instance.Stop();
        HangarControl.Services.WingFlex.WingFlexRmpRuntime.Instance.Stop();
        HangarControl.Services.WingFlex.WingFlexDap500Runtime.Instance.Stop();
        // The touch-panel stop runs on a thread-pool task that is not awaited, so this handler
        // goes on without waiting for it, and exceptions from it are not observed here.
        _ = Task.Run(() => HangarControl.Services.TouchPanel.TouchPanelRuntime.Instance.Stop());
        DcsControlService.Instance.Stop();
        UpdateServiceButtons();
    }

    /// <summary>
    /// Both buttons depend only on `GlobalInputRuntime.IsRunning`; the other runtimes stopped above
    /// have no effect on them.
    /// </summary>
    private void UpdateServiceButtons()
    {
        bool running = GlobalInputRuntime.Instance.IsRunning;
        BtnStartService.IsEnabled = !running;
        BtnStopService.IsEnabled = running;
    }

    /// <summary>Refresh the Start/Stop service buttons when the Stream Deck plugin toggles the runtime via its own WS panel.</summary>
    private void OnStreamDeckServiceStateChanged(object? sender, EventArgs e)
    {
        // The event can arrive from a non-UI thread, and WPF controls may only be touched on their
        // dispatcher thread, so the update is queued rather than run directly.
        Dispatcher.BeginInvoke(new Action(UpdateServiceButtons));
    }

    /// <summary>
    /// Initialize simulator connection based on selected hanger's simulator type.
    /// Only connects to the relevant simulator (MSFS, XPlane or DCS) for faster startup.
    /// </summary>
    private void InitializeSimulatorConnection()
    {
        // Read on the UI thread before `Task.Run`, because `GetActiveSimulatorType` reads
        // `HangersList.SelectedItem`, which is a WPF control.
        string simType = GetActiveSimulatorType();
        // The override is set synchronously, before the background connection below starts.
        HangarControl.Services.ServiceGate.SetSimulatorTypeOverride(simType);

        // Connection work runs off the UI thread; any exception is logged as a warning and never
        // reaches the user.
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                // The comparisons are exact and case-sensitive, so a type such as "XPlane" or ""
                // matches no branch and starts no connection, although the override above has
                // still been set.
                if (simType == "xplane")
                {
                    HangarControl.Services.XPlane.XPlaneService.Instance.EnsureStarted();
                    HangarControl.Services.XPlane.XPlaneService.Instance.RequestAircraftIdentitySafe();
                }
                else if (simType == "msfs" || simType == "custom")
                {
                    // "custom" hangars take the same SimConnect path as "msfs".
                    HangarControl.Services.SimConnect.SimConnectService.WarmUp();
                    HangarControl.Services.SimConnect.SimConnectService.Instance.RequestAircraftIdentitySafe();
                }
                else if (simType == "dcs")
                {
                    HangarControl.Services.DCS.DcsControlService.Instance.Start();
                    // If DCS already reports an aircraft, it is passed to `OnDcsAircraftChanged`
                    // right away, still on this background thread, so the view picks up an
                    // aircraft that was known before this call.
                    var acData = HangarControl.Services.DCS.DcsControlService.Instance.CurrentAircraft;
                    if (!string.IsNullOrEmpty(acData))
                        OnDcsAircraftChanged(HangarControl.Services.DCS.DcsControlService.Instance, acData);
                }
            }
            catch (Exception ex) { App.Logger?.LogWarning("HangersProfiles", "HPV-SIMINIT", $"Simulator connection init failed: {ex.Message}"); }
        });
    }

    /// <summary>
    /// Get the simulator type for the currently selected or active hangar.
    /// </summary>
    private string GetActiveSimulatorType()
    {
        // Resolution order is: the selected hangar, then the first hangar flagged `IsActive`, then
        // "msfs". A null `SimulatorType` also becomes "msfs", and so does any exception.
        try
        {
            // If we have a selected hangar, use it
            if (HangersList.SelectedItem is Hanger selectedHanger)
            {
                return selectedHanger.SimulatorType ?? "msfs";
            }

            // Otherwise, find the active hangar
            var activeHanger = _hangers.FirstOrDefault(h => h.IsActive);
            if (activeHanger != null)
            {
                return activeHanger.SimulatorType ?? "msfs";
            }

            // Default to MSFS
            return "msfs";
        }
        catch
        {
            return "msfs";
        }
    }
    // ---------- Hangar actions ----------

    private void BtnAddHanger_Click(object sender, RoutedEventArgs e)
    {
        // Passing nulls opens the editor empty. After OK, the new hangar gets an empty profile
        // collection so later lookups by its Id succeed, and it is selected and saved.
        var owner = Window.GetWindow(this);
        var dlg = new HangarEditorDialog(null, null) { Owner = owner };
        if (dlg.ShowDialog() == true)
        {
            var newHanger = new Hanger { Name = dlg.HangarName, SimulatorType = dlg.SimulatorType };
            _hangers.Add(newHanger);
            _profilesByHanger[newHanger.Id] = new ObservableCollection<Profile>();
            // Selecting the new hangar runs `HangersList_SelectionChanged`, which marks it active
            // and starts the simulator connection for its type.
            HangersList.SelectedItem = newHanger;
            SaveToStore();
        }
    }

    private void BtnEditHanger_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        if (HangersList.SelectedItem is not Hanger hanger)
        {
            MessageBox.Show(owner, "Select a hangar to edit.", "HangarControl",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Name and simulator type are changed in place; `Items.Refresh` re-renders the rows so the
        // new values show before saving.
        var dlg = new HangarEditorDialog(hanger.Name, hanger.SimulatorType) { Owner = owner };
        if (dlg.ShowDialog() == true)
        {
            hanger.Name = dlg.HangarName;
            hanger.SimulatorType = dlg.SimulatorType;
            HangersList.Items.Refresh();
            SaveToStore();
        }
    }

    private void BtnRenameHanger_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        if (HangersList.SelectedItem is not Hanger hanger)
        {
            CustomMessageBox.Show(owner, "Select a hanger to rename.", "HangarControl",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var oldName = hanger.Name;
        var newName = Prompt(owner, "Rename hanger:", hanger.Name);
        // A null or blank result from the prompt cancels the rename with nothing changed.
        if (string.IsNullOrWhiteSpace(newName)) return;

        var trimmed = newName.Trim();
        // The comparison is made after trimming: renaming "Airbus" to "  Airbus " trims to
        // "Airbus", matches the old name and returns without touching storage.
        if (trimmed == oldName) return;

        // The folder move needs both the old and the new name, so it runs before `hanger.Name` is
        // overwritten.
        StoragePaths.MoveHangarFolder(hanger.Id, oldName, trimmed);

        hanger.Name = trimmed;
        HangersList.Items.Refresh();
        SaveToStore();
    }

    private void BtnDeleteHanger_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        if (HangersList.SelectedItem is not Hanger hanger)
        {
            CustomMessageBox.Show(owner, "Select a hanger to delete.", "HangarControl",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Count profiles in this hanger
        _profilesByHanger.TryGetValue(hanger.Id, out var profilesInHanger);
        // A hangar with no map entry counts as zero profiles. With 3 profiles the prompt reads:
        // Delete hanger "Name" and its 3 profile(s)?
        int profileCount = profilesInHanger?.Count ?? 0;

        string warningText = profileCount > 0
            ? $"Delete hanger \"{hanger.Name}\" and its {profileCount} profile(s)?"
            : $"Delete hanger \"{hanger.Name}\"?";

        // Any result other than OK, including closing the box, aborts before anything is stopped
        // or deleted.
        if (CustomMessageBox.Show(owner, warningText, "Confirm Delete",
                MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;

        // Stop current service if it's running, to avoid racing file writes and reloads
        if (GlobalInputRuntime.Instance.IsRunning)
        {
            // Reuses the Stop handler, so every runtime stops and the buttons update; the sleep
            // then blocks the calling thread for 500 ms before files are removed.
            BtnStopService_Click(sender, e);
            // Give a slight moment so device listeners can unbind gracefully
            System.Threading.Thread.Sleep(500);
        }

        // Delete all profiles in this hanger first so none are left orphaned
        if (profilesInHanger != null && profilesInHanger.Count > 0)
        {
            // Iterates over a copied list, so the loop is not affected if the collection changes
            // while profiles are purged.
            foreach (var profile in profilesInHanger.ToList())
            {
                try
                {
                    // A failed lifecycle purge is swallowed so the folder purge still runs, and
                    // the outer catch lets the remaining profiles be purged even if one fails.
                    try { HangarControl.Services.ControlBindings.ProfileLifecycleService.PurgeProfile(profile.Id); } catch { }
                    // Delete the profile folder entirely (device configs + metadata)
                    StoragePaths.PurgeProfileData(profile.Id);
                }
                catch
                {
                    // Non-fatal: profile folder cleanup failed but continue deletion
                }
            }
        }

        // Delete the hanger folder entirely
        try
        {
            // The folder is deleted only if it exists. A failed robust delete is logged with its
            // exception message, and any other exception is swallowed so the in-memory removal
            // still happens.
            var hangerFolderPath = StoragePaths.GetHangerFolderPathOnly(hanger.Id);
            // Use robust delete
            if (Directory.Exists(hangerFolderPath) &&
                !FileOps.DeleteDirectoryRobust(hangerFolderPath, StoragePaths.DeletedParkRootPath(), out var delEx))
            {
                App.Logger?.LogWarning("HangersProfiles", "HP-HANGAR-DEL",
                    $"Could not remove hangar folder '{hangerFolderPath}': {delEx?.Message}");
            }
        }
        catch { }

        // In-memory removal runs whether or not the disk cleanup succeeded.
        _profilesByHanger.Remove(hanger.Id);
        _hangers.Remove(hanger);

        // The profile list is cleared and no hangar is left active, so the state saved below has
        // no active hangar.
        ProfilesList.ItemsSource = null;
        foreach (var h in _hangers) h.IsActive = false;

        // Clearing the selection can raise `SelectionChanged`, whose else branch repeats the
        // clearing and saving and starts a connection using the fallback simulator type.
        HangersList.SelectedItem = null;
        HangersList.Items.Refresh();
        RefreshAttachedDevicesForCurrentSelection();
        SaveToStore();
    }

    private void BtnCalibrateAxis_Click(object sender, RoutedEventArgs e)
    {
        // `mainWindow` is null when the host window is not a `MainWindow`, and then nothing opens.
        var mainWindow = Window.GetWindow(this) as MainWindow;
        var selected = ProfilesList.SelectedItem as Profile;
        if (selected != null)
        {
            mainWindow?.NavigateTo(new CalibrateAxisView(selected.Id, selected.Name));
        }
        else
        {
            // With no profile selected, the calibration view opens with `Guid.Empty` and a generic
            // title.
            mainWindow?.NavigateTo(new CalibrateAxisView(Guid.Empty, "Calibration"));
        }
    }

    private void OpenLVarMonitor_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The tool is expected at a fixed path under local application data; nothing else is
            // searched.
            var monitorPath = System.IO.Path.Combine(appData, "HangarControl", "Tools", "SimMonitor", "SimMonitor.exe");

            if (System.IO.File.Exists(monitorPath))
            {
                // `UseShellExecute` starts the executable through the Windows shell; launch errors
                // go to the catch below and are shown to the user.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = monitorPath,
                    UseShellExecute = true
                });
            }
            else
            {
                CustomMessageBox.Show(Window.GetWindow(this),
                        $"SimMonitor.exe not found.\n\nExpected location:\n{monitorPath}",
                        "SimMonitor Not Found", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            CustomMessageBox.Show(Window.GetWindow(this), "Failed to launch SimMonitor:\n\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    // ---------- OSD / Popup Settings ----------

    /// <summary>
    /// Seeds the checkboxes + monitor list from current app state.
    /// </summary>
    private void RefreshOsdAndPopupChecks()
    {
        // The flag stays set for the whole seeding, so the Changed handlers fired by setting
        // `IsChecked` and `SelectedIndex` return early and don't save. `finally` clears it even
        // when an exception, swallowed below, leaves the controls only partly seeded.
        _syncingOsdChecks = true;
        try
        {
            // The OSD box shows whether the window is open now, not a saved setting.
            ChkOsdVisible.IsChecked   = HcVariableOsdWindow.IsOpen;
            var ui = new SettingsStore().LoadUiSettings();
            ChkValuePopups.IsChecked  = ui.StatusPopupsEnabled;
            ChkPopupsSimOnly.IsChecked = ui.StatusPopupsOnlyWhenSimInFront;
            ChkSyncSwitches.IsChecked = ui.SyncSwitchesOnFlightStart;

            // Populate monitor picker with plain indices.
            CmbStatusPopupMonitor.Items.Clear();
            // Each item's `Tag` holds its list index `i`, and the index, not the display number,
            // is what gets saved.
            var monitors = HcStatusPopup.GetMonitors();
            for (int i = 0; i < monitors.Count; i++)
            {
                var m = monitors[i];
                // A primary 1920x1080 monitor with display number 1 shows as "1 (Primary)
                // 1920x1080"; a non-primary one shows only its number and size.
                CmbStatusPopupMonitor.Items.Add(new ComboBoxItem
                {
                    Content = $"{m.DisplayNumber}{(m.IsPrimary ? " (Primary)" : "")}  "
                            + $"{m.Width}x{m.Height}",
                    Tag     = i,
                });
            }
            // When no monitors are reported, one placeholder entry keeps index 0 valid for the
            // selection below.
            if (CmbStatusPopupMonitor.Items.Count == 0)
                CmbStatusPopupMonitor.Items.Add(new ComboBoxItem { Content = "1 (Primary)", Tag = 0 });

            int savedIdx = ui.StatusPopupMonitorIndex;
            // Out-of-range saved indexes fall back to 0: a saved 2 with two entries (indexes 0 and
            // 1) becomes 0. The Changed handler is suppressed here, so the popup monitor index is
            // set directly on the next line.
            if (savedIdx < 0 || savedIdx >= CmbStatusPopupMonitor.Items.Count) savedIdx = 0;
            CmbStatusPopupMonitor.SelectedIndex = savedIdx;
            HcStatusPopup.DataMonitorIndex = savedIdx;
        }
        catch { }
        finally { _syncingOsdChecks = false; }
    }

    /// <summary>
    /// Applies the pick at once and persists it. It loads the whole UI settings object, changes one
    /// field and saves it, so other settings are kept.
    /// </summary>
    private void CmbStatusPopupMonitor_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_syncingOsdChecks) return;
        try
        {
            // `SelectedIndex` of -1, meaning nothing is selected, is stored as 0.
            int picked = CmbStatusPopupMonitor.SelectedIndex < 0 ? 0 : CmbStatusPopupMonitor.SelectedIndex;
            HcStatusPopup.DataMonitorIndex = picked;
            var store    = new SettingsStore();
            var settings = store.LoadUiSettings();
            settings.StatusPopupMonitorIndex = picked;
            store.SaveUiSettings(settings);
        }
        catch { }
    }

    private void OnOsdVisibilityChanged(bool visible)
    {
        // The visibility callback may come from another thread, so the update is queued to the
        // dispatcher; the flag stops `ChkOsdVisible_Changed` from calling `SetVisible` back.
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            _syncingOsdChecks = true;
            try { ChkOsdVisible.IsChecked = visible; }
            catch { }
            finally { _syncingOsdChecks = false; }
        }));
    }

    private void ChkOsdVisible_Changed(object sender, RoutedEventArgs e)
    {
        if (_syncingOsdChecks) return;
        // An indeterminate (null) check state counts as hidden.
        HcVariableOsdWindow.SetVisible(ChkOsdVisible.IsChecked == true);
    }

    private void ChkValuePopups_Changed(object sender, RoutedEventArgs e)
    {
        if (_syncingOsdChecks) return;
        try
        {
            // Updates the live popup switch first, then persists it with the same load, change and
            // save of the UI settings.
            bool enabled = ChkValuePopups.IsChecked == true;
            HcStatusPopup.DataPopupsEnabled = enabled;
            var store    = new SettingsStore();
            var settings = store.LoadUiSettings();
            settings.StatusPopupsEnabled = enabled;
            store.SaveUiSettings(settings);
        }
        catch { }
    }

    private void ChkSyncSwitches_Changed(object sender, RoutedEventArgs e)
    {
        if (_syncingOsdChecks) return;
        try
        {
            bool enabled = ChkSyncSwitches.IsChecked == true;
            // This is a static setting on the `GlobalInputRuntime` type, not on its `Instance`;
            // the saved value is written next.
            HangarControl.Services.GlobalInputRuntime.SyncSwitchesOnFlightStart = enabled;
            var store = new SettingsStore();
            var settings = store.LoadUiSettings();
            settings.SyncSwitchesOnFlightStart = enabled;
            store.SaveUiSettings(settings);
        }
        catch { }
    }

    private async void BtnSyncSwitchesNow_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled for the whole run, about 4.5 seconds, so a second click cannot
        // start an overlapping countdown.
        BtnSyncSwitchesNow.IsEnabled = false;
        try
        {
            // Shows "Syncing in 3…", "2…" and "1…", one second each, before the sync request is
            // sent.
            for (int s = 3; s > 0; s--)
            {
                BtnSyncSwitchesNow.Content = $"Syncing in {s}…";
                await System.Threading.Tasks.Task.Delay(1000);
            }
            HangarControl.Services.GlobalInputRuntime.Instance.RequestSwitchSync("Sync switches now");
            BtnSyncSwitchesNow.Content = "Sent";
            await System.Threading.Tasks.Task.Delay(1500);
        }
        catch { }
        finally
        {
            // `finally` restores the label and re-enables the button even if the request throws.
            BtnSyncSwitchesNow.Content = "Sync switches now";
            BtnSyncSwitchesNow.IsEnabled = true;
        }
    }

    private void ChkPopupsSimOnly_Changed(object sender, RoutedEventArgs e)
    {
        if (_syncingOsdChecks) return;
        try
        {
            // An indeterminate state counts as off; the live flag is set before the setting is
            // persisted.
            bool simOnly = ChkPopupsSimOnly.IsChecked == true;
            HcStatusPopup.DataPopupsOnlyWhenSimInFront = simOnly;
            var store    = new SettingsStore();
            var settings = store.LoadUiSettings();
            settings.StatusPopupsOnlyWhenSimInFront = simOnly;
            store.SaveUiSettings(settings);
        }
        catch { }
    }

    // ---------- Hangar/Profile selection ----------

    private void HangersList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (HangersList.SelectedItem is Hanger hanger)
        {
            // Makes sure every selected hangar has a collection, so `SelectLastUsedProfileFor` and
            // the indexer in `BtnAddProfile_Click` find one.
            if (!_profilesByHanger.ContainsKey(hanger.Id))
                _profilesByHanger[hanger.Id] = new ObservableCollection<Profile>();

            // Use hierarchy-sorted view so drill-down rows appear nested under their parent.
            ProfilesList.ItemsSource = GetHierarchySortedProfiles(hanger.Id);

            // Only the selected hangar remains active.
            foreach (var h in _hangers) h.IsActive = false;
            hanger.IsActive = true;

            HangersList.Items.Refresh();

            // Reselecting a profile runs `ProfilesList_SelectionChanged`, which can switch the
            // runtimes if they are running.
            SelectLastUsedProfileFor(hanger);
            RefreshAttachedDevicesForCurrentSelection();

            SaveToStore();
        }
        else
        {
            ProfilesList.ItemsSource = null;
            foreach (var h in _hangers) h.IsActive = false;

            HangersList.Items.Refresh();
            RefreshAttachedDevicesForCurrentSelection();
            SaveToStore();
        }
        // The simulator connection restarts on every selection change, including deselection,
        // which falls back to the active hangar or "msfs".
        UpdateServiceButtons();

        // Initialize simulator connection based on hangar's simulator type
        InitializeSimulatorConnection();
    }

    private void SelectLastUsedProfileFor(Hanger h)
    {
        // A missing or empty collection clears the profile selection.
        if (!_profilesByHanger.TryGetValue(h.Id, out var list) || list.Count == 0)
        {
            ProfilesList.SelectedItem = null;
            return;
        }

        var active = list.FirstOrDefault(p => p.IsActive);
        // Prefers the first profile flagged `IsActive`, otherwise the first in the stored
        // collection's order, which can differ from the sorted order on screen.
        ProfilesList.SelectedItem = active ?? list.First();
    }

    private void SwitchAllRuntimes(Guid switchProfileId)
    {
        // The completion callback may run off the UI thread, so the device refresh is queued to
        // the dispatcher.
        ProfileSwitchService.SwitchAll(switchProfileId,
            onDone: () => Dispatcher.BeginInvoke(new Action(RefreshAttachedDevicesForCurrentSelection)));
    }

    private void ProfilesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Nothing changes unless a hangar is selected and has a profile collection.
        if (HangersList.SelectedItem is not Hanger h) return;
        if (!_profilesByHanger.TryGetValue(h.Id, out var list)) return;

        // Active flags are cleared in every hangar, not just this one, so at most one profile is
        // active in the whole app.
        foreach (var group in _profilesByHanger.Values)
            foreach (var p in group) p.IsActive = false;

        if (ProfilesList.SelectedItem is Profile selected)
            selected.IsActive = true;

        ProfilesList.Items.Refresh();
        RefreshAttachedDevicesForCurrentSelection();
        // Saves even when the selection became null, which stores the state with no active
        // profile.
        SaveToStore();

        if (ProfilesList.SelectedItem is Profile chosen)
        {
            HcLog.Trace(nameof(HangersProfilesView), $"[HPV] Profile selected: {chosen.Name} ({chosen.Id}), Runtime running: {GlobalInputRuntime.Instance.IsRunning}");
            // The runtimes switch only while the global runtime is running and
            // `_suppressProfileSwitchRepoint` is not set; otherwise only the flags and the save
            // above take effect.
            if (!_suppressProfileSwitchRepoint && GlobalInputRuntime.Instance.IsRunning)
            {
                HcLog.Trace(nameof(HangersProfilesView), $"[HPV] Calling SetActiveProfile({chosen.Id})");
                SwitchAllRuntimes(chosen.Id);
            }
        }
        UpdateServiceButtons();
    }

    // ---------- Profiles within the selected hangar ----------

    private void BtnAddProfile_Click(object sender, RoutedEventArgs e)
    {
        // A hangar must be selected, and its collection already exists because its selection
        // created it.
        var owner = Window.GetWindow(this);
        if (HangersList.SelectedItem is not Hanger h)
        {
            MessageBox.Show(owner, "Select a hanger first, then add a profile.", "HangarControl",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var name = Prompt(owner, "Name the new profile:", "");
        // A blank or cancelled name adds nothing; names are trimmed, and duplicate names are not
        // checked.
        if (string.IsNullOrWhiteSpace(name)) return;

        var profile = new Profile { Name = name.Trim(), HangerId = h.Id };
        _profilesByHanger[h.Id].Add(profile);
        SaveToStore();

        // Re-sorting replaces the items source, so the new profile is found by Id in the sorted
        // sequence; selecting it runs `ProfilesList_SelectionChanged`.
        RefreshProfilesListSorted();
        // Look up the inserted profile in the sorted items collection by id.
        if (ProfilesList.ItemsSource is IEnumerable<Profile> items)
            if (items.FirstOrDefault(x => x.Id == profile.Id) is Profile inserted)
                ProfilesList.SelectedItem = inserted;
        RefreshAttachedDevicesForCurrentSelection();
    }

    private void BtnRenameProfile_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        // Both a selected profile and a selected hangar are required, because the hangar's name is
        // part of the folder path.
        if (ProfilesList.SelectedItem is not Profile p)
        {
            CustomMessageBox.Show(owner, "Select a profile to rename.", "HangarControl",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Find the hangar name for this profile's folder
        if (HangersList.SelectedItem is not Hanger hanger)
        {
            CustomMessageBox.Show(owner, "Select a hangar first.", "HangarControl",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var oldName = p.Name;
        var newName = Prompt(owner, "Rename profile:", oldName);
        if (string.IsNullOrWhiteSpace(newName)) return;

        var trimmed = newName.Trim();
        if (trimmed == oldName) return;

        // The folder is moved with the old name before `p.Name` changes, and the list is then
        // re-sorted by the new name.
        StoragePaths.MoveProfileFolder(p.HangerId, hanger.Name, p.Id, oldName, trimmed);

        p.Name = trimmed;
        SaveToStore();

        RefreshProfilesListSorted();
        RefreshAttachedDevicesForCurrentSelection();
    }

    private void BtnDuplicateProfile_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        if (ProfilesList.SelectedItem is not Profile src)
        {
            CustomMessageBox.Show(owner, "Select a profile to duplicate.", "HangarControl",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The proposed name is the source name plus " Copy", for example "A320 Copy"; a blank
        // result cancels.
        var name = Prompt(owner, "Name for duplicated profile:", src.Name + " Copy");
        if (string.IsNullOrWhiteSpace(name)) return;

        // The duplicate gets a new identity but the same hangar and parent, so it appears beside
        // the source in the hierarchy, not under it.
        var dup = new Profile
        {
            Name = name.Trim(),
            HangerId = src.HangerId,     // same hangar
            ParentProfileId = src.ParentProfileId // preserve hierarchy
        };
        // Added, saved and selected before any configuration is copied. If copying later fails,
        // the profile still exists and a partial-success warning is shown.
        _profilesByHanger[src.HangerId].Add(dup);
        SaveToStore();

        RefreshProfilesListSorted();
        if (ProfilesList.ItemsSource is IEnumerable<Profile> dupItems)
            if (dupItems.FirstOrDefault(x => x.Id == dup.Id) is Profile dupInserted)
                ProfilesList.SelectedItem = dupInserted;

        try
        {
            var ds = new DeviceStore();
            var devices = ds.Load(src.Id);

            // The source and duplicate scoped ids use the same binding key, built from the device
            // id and display name, so each device's settings and layers copy across one to one.
            foreach (var d in devices)
            {
                var bindingKey = DeviceConfigView.GetBindingKeyForDeviceStatic(d.Id, d.DisplayName);
                var srcScoped = HangarControl.Services.ScopedIds.ForDevice(src.Id, bindingKey);
                var dstScoped = HangarControl.Services.ScopedIds.ForDevice(dup.Id, bindingKey);

                var copier = new DeviceExportService();
                copier.CopyDirectInputDeviceFromProfile(srcScoped, dstScoped, copySetting: true);
                copier.DuplicateDeviceLayers(src.Id, srcScoped, dup.Id, dstScoped, d.Id);
            }

            // These store copies have no catch of their own, so a failure here skips every later
            // step and goes straight to the partial-success message. Names, network messages and
            // voice commands below each catch their own errors.
            var midiStore = new HangarControl.Services.Midi.MidiBindingsStore();
            midiStore.DuplicateToProfile(src.Id, dup.Id);
            var midiDeviceStore = new HangarControl.Services.Midi.MidiDeviceBindingsStore();
            midiDeviceStore.DuplicateToProfile(src.Id, dup.Id);
            CopyMidiButtonAndAxisBindings(src.Id, dup.Id, midiDeviceStore);
            var encStore = new DedicatedEncoderBindingsStore();
            encStore.DuplicateToProfile(src.Id, dup.Id);

            var knobStore = new KnobsterBindingsStore();
            knobStore.DuplicateToProfile(src.Id, dup.Id);

            var wiwStore = new WinWingBindingsStore();
            wiwStore.DuplicateToProfile(src.Id, dup.Id);

            // WingFlex cube + RMP bindings
            var wfFcuStore = new WingFlexFcuCubeBindingsStore();
            wfFcuStore.DuplicateToProfile(src.Id, dup.Id);

            var wfRmpStore = new WingFlexRmpBindingsStore();
            wfRmpStore.DuplicateToProfile(src.Id, dup.Id);

            // WingFlex button bindings
            CopyWingFlexButtonBindings(src.Id, dup.Id);

            // Device nicknames + per-input aliases
            try { InputNameStore.CopyProfileNames(src.Id, dup.Id); } catch { }

            // Profile network messages
            try { HangarControl.Services.ControlBindings.ProfileNetworkMessages.CopyProfile(src.Id, dup.Id); }
            catch (Exception exNet) { App.Logger?.LogWarning(nameof(HangersProfilesView), "HPV-W-PNM1", $"Profile network messages didn't copy: {exNet.Message}"); }

            // Voice commands
            try { Services.Voice.VoiceCommandStore.CopyProfile(src.Id, dup.Id); }
            catch (Exception exVc) { App.Logger?.LogWarning(nameof(HangersProfilesView), "HPV-W-VOICE1", $"Voice commands didn't copy to the duplicate: {exVc.Message}"); }

            // Touch-panel profile references
            var srcTouchRefs = Services.TouchPanel.TouchPanelStore.LoadProfileRefs(src.Id);
            // Touch-panel references are saved for the duplicate only when the source has some,
            // and as a new list.
            if (srcTouchRefs.Count > 0)
                Services.TouchPanel.TouchPanelStore.SaveProfileRefs(dup.Id, new List<Guid>(srcTouchRefs));

            // Eagerly persist full device state to cache immediately after duplication
            HangarControl.Services.Caching.DeviceConfigCache.Instance.SaveDevices(dup.Id, devices);

            // Reload runtime to pick up copied device bindings and prefs
            if (GlobalInputRuntime.Instance.IsRunning)
            {
                // Selecting the duplicate above may already have switched the runtimes before its
                // bindings were copied, so the active profile is set again now that the copy is
                // done.
                GlobalInputRuntime.Instance.SetActiveProfile(dup.Id);
            }
        }
        catch (Exception ex)
        {
            // Only the exception message is shown; the copies that ran before the failure are not
            // undone.
            CustomMessageBox.Show(owner, $"Profile created but configuration copy failed:\n\n{ex.Message}",
                "Partial Success", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // Runs whether or not the copy succeeded, so the device list matches whatever was copied.
        RefreshAttachedDevicesForCurrentSelection();
    }
}
