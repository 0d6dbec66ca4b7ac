/*
 * Edits two stored things: the monitor layout named in TxtLayoutName, and the export profiles from
 * ExportConfigStore. In the layout, each checked monitor is marked as excluded from DCS, and the
 * layout is locked once saved. Profile edits stay in the form until SaveCurrent copies them into
 * the selected profile and saves every profile; Save, Generate and Export all go through it first.
 * LoadProfiles rereads the profiles and fills the monitor combos from _monitors, so LoadLayout
 * must fill _monitors before it runs. CmbProfile's index maps straight into _profiles.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DCSExportManager.Models;
using DCSExportManager.Services;
using Microsoft.Win32;

namespace DCSExportManager.Views;

/// <summary>
/// The monitor layout the lock keeps (which monitors DCS may use), and the export profiles: main
/// view, VR and triple screens; generating and resetting the DCS files; sharing a profile as a
/// .dcsem.json file.
/// </summary>
public partial class MonitorSetupView : Page
{
    private readonly ExportConfigStore _store = new();
    private List<MasterExportProfile> _profiles = new();
    private List<LiveMonitor> _monitors = new();

    public MonitorSetupView()
    {
        InitializeComponent();
        CmbUiViewport.ItemsSource = new[] { "Center", "Left", "Right" };
        var locked = AppSettings.Load().LockedProfileName;
        // With no locked layout, the name field starts as "Main Layout", which LoadLayout then
        // looks up.
        TxtLayoutName.Text = string.IsNullOrEmpty(locked) ? "Main Layout" : locked;
        LoadLayout();
        // Selects the active profile by name; with none active, null selects the first.
        LoadProfiles(_store.LoadAll().FirstOrDefault(p => p.IsActive)?.ProfileName);
    }

    private MasterExportProfile? Current => CmbProfile.SelectedIndex >= 0 ? _profiles[CmbProfile.SelectedIndex] : null;

    #region Monitor layout

    private void LoadLayout()
    {
        _monitors = DisplayArranger.LiveMonitors();
        var live = DisplayArranger.Query();
        // An unsaved name gives an empty layout, so every live monitor is listed as not in this
        // layout yet.
        var layout = new LayoutStore().LoadAll().FirstOrDefault(l => l.ProfileName == TxtLayoutName.Text.Trim())
                     ?? new MonitorLayout { ProfileName = TxtLayoutName.Text.Trim() };
        var match = DisplayGuardService.Match(layout, live);

        LstMonitors.Items.Clear();
        // Listed left to right, then top to bottom. A checked box means excluded from DCS, and Tag
        // carries the hardware id that saving reads back.
        foreach (var d in live.OrderBy(d => d.Left).ThenBy(d => d.Top))
        {
            // Saved is null for a live display the match didn't pair with a saved entry.
            var saved = match.Pairs.FirstOrDefault(p => ReferenceEquals(p.Live, d)).Saved;
            string name = string.IsNullOrEmpty(d.MonitorName) ? d.GdiName : d.MonitorName;
            LstMonitors.Items.Add(new CheckBox
            {
                Content = $"{name} @ {d.Left},{d.Top} ({d.Width}x{d.Height}){(d.IsPrimary ? "   PRIMARY" : "")}{(saved == null ? "   not in this layout yet" : "")}",
                IsChecked = saved?.IsExcludedFromDcs == true,
                Tag = d.HardwareId,
            });
        }
        // Names the saved monitors that aren't connected, using the device name when there is no
        // friendly name; otherwise shows the guard's last status.
        TxtLayoutStatus.Text = match.Missing.Count == 0 ? DisplayGuardService.Instance.LastStatus
            : "Saved but not connected: " + string.Join(", ", match.Missing.Select(m => string.IsNullOrEmpty(m.FriendlyName) ? m.DeviceName : m.FriendlyName));
    }

    private void BtnSaveLayout_Click(object sender, RoutedEventArgs e)
    {
        string name = TxtLayoutName.Text.Trim();
        if (name.Length == 0) { TxtLayoutStatus.Text = "Give the layout a name."; return; }
        var live = DisplayArranger.Query();
        // With no active displays, the layout isn't touched.
        if (live.Count == 0)
        {
            MessageBox.Show("No active displays were found. Nothing saved.", "Save Layout", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Hardware ids of the checked monitors, compared case-insensitively against the live ids.
        var excluded = LstMonitors.Items.OfType<CheckBox>().Where(c => c.IsChecked == true)
            .Select(c => (string)c.Tag).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var store = new LayoutStore();
        var layout = store.LoadAll().FirstOrDefault(l => l.ProfileName == name) ?? new MonitorLayout { ProfileName = name };
        var match = DisplayGuardService.Match(layout, live);
        // Monitors that are only switched off keep their saved entry.
        foreach (var (saved, fresh) in match.Pairs)
        {
            // Paired entries take the live monitor's current details and the checkbox state.
            DisplayGuardService.UpdateEntryFromLive(saved, fresh);
            saved.IsExcludedFromDcs = excluded.Contains(fresh.HardwareId);
        }
        foreach (var d in match.Extra)
        {
            // Each new monitor is built with the layout's current entry count, which grows as
            // entries are appended.
            var entry = DisplayGuardService.EntryFromLive(d, layout.Monitors.Count);
            entry.IsExcludedFromDcs = excluded.Contains(d.HardwareId);
            layout.Monitors.Add(entry);
        }
        store.SaveLayout(layout);

        // The saved layout becomes the locked one. Then the monitor list and the profile combos
        // are rebuilt from the monitors now connected, keeping the selected profile.
        DisplayGuardService.Instance.LockTo(name);
        LoadLayout();
        LoadProfiles(Current?.ProfileName);
    }

    #endregion

    #region Export profiles

    private void LoadProfiles(string? select)
    {
        // Rereads every profile from disk, replacing the objects held before.
        _profiles = _store.LoadAll();
        var labels = _monitors.Select(m => m.Label).ToList();
        CmbMainView.ItemsSource = labels;
        CmbTripleLeft.ItemsSource = labels;
        CmbTripleRight.ItemsSource = labels;
        CmbProfile.ItemsSource = _profiles.Select(p => p.ProfileName).ToList();
        // Selects the profile named select, else the first; -1 when there are none.
        CmbProfile.SelectedIndex = _profiles.Count == 0 ? -1 : Math.Max(0, _profiles.FindIndex(p => p.ProfileName == select));
    }

    private void CmbProfile_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var p = Current;
        if (p == null) return;
        TxtProfileName.Text = p.ProfileName;
        ChkActive.IsChecked = p.IsActive;
        // Each monitor combo is matched by hardware id, then by the stored top-left corner; -1
        // leaves it blank.
        CmbMainView.SelectedIndex = MonitorIndex(p.MainViewMonitorHardwareId, p.MainViewX, p.MainViewY);
        ChkVr.IsChecked = p.IsVrMode;
        ChkVrKeepMain.IsChecked = p.VrKeepMainView;
        ChkTriple.IsChecked = p.IsTriple;
        CmbTripleLeft.SelectedIndex = MonitorIndex(p.TripleLeft.HardwareId, p.TripleLeft.X, p.TripleLeft.Y);
        CmbTripleRight.SelectedIndex = MonitorIndex(p.TripleRight.HardwareId, p.TripleRight.X, p.TripleRight.Y);
        // A UiViewport value other than Center, Left or Right leaves the combo unselected.
        CmbUiViewport.SelectedItem = p.UiViewport;
        TxtBezelGap.Text = p.BezelGap.ToString();
    }

    /// <summary>The connected monitor with this hardware id, else the one at this spot; -1 for none.</summary>
    private int MonitorIndex(string hardwareId, int x, int y)
    {
        // An empty hardware id skips straight to the position match.
        int i = string.IsNullOrEmpty(hardwareId) ? -1
            : _monitors.FindIndex(m => string.Equals(m.HardwareId, hardwareId, StringComparison.OrdinalIgnoreCase));
        // Falls back to the monitor whose Left and Top equal x and y exactly: x 1920, y 0 finds a
        // monitor at 1920,0, else -1.
        return i >= 0 ? i : _monitors.FindIndex(m => m.Left == x && m.Top == y);
    }

    /// <summary>Takes the form into the selected profile and saves all profiles. Null when there is
    /// no profile or the form can't be taken.</summary>
    private MasterExportProfile? SaveCurrent()
    {
        var p = Current;
        if (p == null) { TxtLog.Text = "Make a profile first (New)."; return null; }
        string name = TxtProfileName.Text.Trim();
        // The name must be non-empty and unused by any other profile; keeping this profile's own
        // name is allowed.
        if (name.Length == 0 || _profiles.Any(o => o != p && o.ProfileName == name))
        {
            TxtLog.Text = "Give the profile a name no other profile has.";
            return null;
        }
        if (!int.TryParse(TxtBezelGap.Text, out int gap) || gap < 0)
        {
            TxtLog.Text = "The bezel gap is a whole number of pixels, 0 or more.";
            return null;
        }

        p.ProfileName = name;
        p.IsActive = ChkActive.IsChecked == true;
        // One profile is the active one.
        if (p.IsActive) foreach (var o in _profiles.Where(o => o != p)) o.IsActive = false;
        // The main view and each triple side change only when a monitor is picked; otherwise the
        // stored values stay.
        if (CmbMainView.SelectedIndex >= 0)
        {
            var m = _monitors[CmbMainView.SelectedIndex];
            // Stores the index, device name and hardware id, and gives the main view the monitor's
            // full bounds.
            p.MainViewMonitorIndex = CmbMainView.SelectedIndex;
            p.MainViewMonitorDevice = m.DeviceName;
            p.MainViewMonitorHardwareId = m.HardwareId;
            (p.MainViewX, p.MainViewY, p.MainViewWidth, p.MainViewHeight) = (m.Left, m.Top, m.Width, m.Height);
        }
        p.IsVrMode = ChkVr.IsChecked == true;
        p.VrKeepMainView = ChkVrKeepMain.IsChecked == true;
        p.MainViewMode = ChkTriple.IsChecked == true ? "Triple" : "Single";
        if (CmbTripleLeft.SelectedIndex >= 0) p.TripleLeft = Side(_monitors[CmbTripleLeft.SelectedIndex]);
        if (CmbTripleRight.SelectedIndex >= 0) p.TripleRight = Side(_monitors[CmbTripleRight.SelectedIndex]);
        p.UiViewport = CmbUiViewport.SelectedItem as string ?? "Center";
        p.BezelGap = gap;

        // Every profile is written, including the IsActive flags cleared on the others above.
        _store.SaveAll(_profiles);
        return p;
    }

    /// <summary>
    /// Copies the monitor's identity and bounds into a triple side.
    /// </summary>
    private static MainViewSide Side(LiveMonitor m) => new()
    {
        DeviceName = m.DeviceName, HardwareId = m.HardwareId, X = m.Left, Y = m.Top, Width = m.Width, Height = m.Height,
    };

    private void BtnNewProfile_Click(object sender, RoutedEventArgs e)
    {
        string name = "New Profile";
        // Takes the first free name: "New Profile", then "New Profile 2", then "New Profile 3".
        for (int n = 2; _profiles.Any(p => p.ProfileName == name); n++) name = $"New Profile {n}";
        // A new profile starts active only when it is the only one.
        _profiles.Add(new MasterExportProfile { ProfileName = name, IsActive = _profiles.Count == 0 });
        _store.SaveAll(_profiles);
        LoadProfiles(name);
    }

    private void BtnDeleteProfile_Click(object sender, RoutedEventArgs e)
    {
        var p = Current;
        if (p == null || MessageBox.Show($"Delete the profile '{p.ProfileName}'?", "Delete Profile",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // Removing the active profile leaves none active until another is marked.
        _profiles.Remove(p);
        _store.SaveAll(_profiles);
        LoadProfiles(null);
    }

    private void BtnSaveProfile_Click(object sender, RoutedEventArgs e)
    {
        var p = SaveCurrent();
        if (p == null) return;
        LoadProfiles(p.ProfileName);
        TxtLog.Text = $"Saved '{p.ProfileName}'.";
    }

    private void BtnGenerate_Click(object sender, RoutedEventArgs e)
    {
        // Saving first makes the generator see the form as shown, and stops here if the form can't
        // be taken.
        var p = SaveCurrent();
        if (p == null) return;
        var settings = AppSettings.Load();
        if (string.IsNullOrEmpty(settings.DcsSavedGamesPath))
        {
            TxtLog.Text = "Set the DCS Saved Games folder first (left side).";
            return;
        }

        var generator = new LuaGenerator(settings.DcsSavedGamesPath);
        // Checks against the monitors and aircraft, custom ones included, as they are now. Errors
        // stop Generate, and warnings need a yes.
        var check = GenerateCheck.Run(p, DisplayArranger.LiveMonitors(), CustomViewportStore.AircraftWithCustoms(),
            generator, settings.DcsInstallPath);
        if (check.Errors.Count > 0)
        {
            MessageBox.Show(string.Join("\n\n", check.Errors), "Can't Generate", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (check.Warnings.Count > 0 && MessageBox.Show(string.Join("\n\n", check.Warnings) + "\n\nGenerate anyway?",
                "Check Before Generating", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        try
        {
            TxtLog.Text = generator.Generate(p);
            // Generate records the window it wrote for, which the DCS window pull reads.
            _store.SaveAll(_profiles);
        }
        catch (Exception ex)
        {
            // The profiles are not saved again when Generate throws.
            TxtLog.Text = "Generate failed: " + ex.Message;
        }
    }

    private void BtnReset_Click(object sender, RoutedEventArgs e)
    {
        var path = AppSettings.Load().DcsSavedGamesPath;
        if (string.IsNullOrEmpty(path)) { TxtLog.Text = "Set the DCS Saved Games folder first (left side)."; return; }
        // Asked only once a Saved Games folder is set.
        if (MessageBox.Show("Remove everything DCS Export Manager wrote into the DCS Saved Games folder?", "Reset DCS to Default",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        TxtLog.Text = new LuaGenerator(path).ResetToDefault();
    }

    private void BtnExportProfile_Click(object sender, RoutedEventArgs e)
    {
        // Exports the profile as saved from the form, and stops if the form can't be taken.
        var p = SaveCurrent();
        if (p == null) return;
        var dialog = new SaveFileDialog { Filter = ProfileShare.FileFilter, FileName = p.ProfileName + ".dcsem.json" };
        if (dialog.ShowDialog() != true) return;
        ProfileShare.Export(p, dialog.FileName);
        TxtLog.Text = $"Saved '{p.ProfileName}' to {dialog.FileName}.";
    }

    private void BtnImportProfile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = ProfileShare.FileFilter };
        if (dialog.ShowDialog() != true) return;

        ImportResult result;
        // A file that Read rejects with InvalidDataException is reported, and nothing is stored.
        try { result = ProfileShare.Read(dialog.FileName, DisplayArranger.LiveMonitors()); }
        catch (InvalidDataException ex)
        {
            MessageBox.Show(ex.Message, "Import Profile", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Reloads the profiles so that the clash check and the save use what is on disk.
        _profiles = _store.LoadAll();
        var p = result.Profile;
        string baseName = p.ProfileName;
        // Renames on a clash, starting from the base name each time: "Cockpit" becomes "Cockpit
        // (2)", then "Cockpit (3)", never "Cockpit (2) (3)".
        for (int n = 2; _profiles.Any(o => o.ProfileName == p.ProfileName); n++) p.ProfileName = $"{baseName} ({n})";
        // The imported custom viewports are stored before the profile that uses them.
        ProfileShare.CommitCustomViewports(result);
        _profiles.Add(p);
        _store.SaveAll(_profiles);
        LoadProfiles(p.ProfileName);
        // Reports the counts from ImportResult: new custom viewports, exports dropped for bad
        // viewport names, and exports whose monitor must be chosen on this machine.
        TxtLog.Text = $"Imported '{p.ProfileName}'. {result.NewCustomViewports.Count} custom viewport(s) added; " +
                      $"{result.ExportsDropped} export(s) dropped for a bad viewport name; " +
                      $"{result.ExportsOnUnknownMonitors} export(s) need a monitor picked on this machine.";
    }

    #endregion
}
