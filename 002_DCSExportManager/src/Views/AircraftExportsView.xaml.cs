/*
 * Shows an export profile's placements for one aircraft's displays, and the state of the install
 * file edits some displays need. Selections map by index: CmbProfile into _profiles, CmbAircraft
 * into _aircraft and LstDisplays into the selected aircraft's Displays, so each list must be
 * rebuilt from its source in the same order. Placing or unplacing edits the profile in memory and
 * saves all profiles at once. File edits go through FilePatcher on the install folder that
 * InstallPath finds. Custom viewports are changed in CustomViewportStore, after which the aircraft
 * list is rebuilt.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DCSExportManager.Models;
using DCSExportManager.Services;

namespace DCSExportManager.Views;

/// <summary>
/// Places each aircraft's displays of an export profile on the monitors, applies and removes the
/// file edits some displays need inside the DCS install, and keeps the custom viewports.
/// </summary>
public partial class AircraftExportsView : Page
{
    private readonly ExportConfigStore _store = new();
    private readonly List<MasterExportProfile> _profiles;
    private readonly List<LiveMonitor> _monitors;
    private List<AircraftDefinition> _aircraft = new();

    public AircraftExportsView()
    {
        InitializeComponent();
        _monitors = DisplayArranger.LiveMonitors();
        CmbMonitor.ItemsSource = _monitors.Select(m => m.Label).ToList();
        _profiles = _store.LoadAll();
        CmbProfile.ItemsSource = _profiles.Select(p => p.ProfileName).ToList();
        // Picks the active profile, or the first when none is active (FindIndex's -1 becomes 0),
        // or none when the list is empty. Any ShowDisplays this triggers returns early, since no
        // aircraft is loaded yet.
        CmbProfile.SelectedIndex = _profiles.Count == 0 ? -1 : Math.Max(0, _profiles.FindIndex(p => p.IsActive));
        // Selecting the first aircraft fills the display list for that profile.
        LoadAircraft(null);
        // Writes the log only when FilePatcher.GetWiped returns something.
        ReportWiped();
    }

    private MasterExportProfile? Profile => CmbProfile.SelectedIndex >= 0 ? _profiles[CmbProfile.SelectedIndex] : null;
    private AircraftDefinition? Aircraft => CmbAircraft.SelectedIndex >= 0 ? _aircraft[CmbAircraft.SelectedIndex] : null;
    /// <summary>
    /// Valid because ShowDisplays adds one row per display, in Displays order.
    /// </summary>
    private ExportableDisplay? Display =>
        Aircraft != null && LstDisplays.SelectedIndex >= 0 ? Aircraft.Displays[LstDisplays.SelectedIndex] : null;

    /// <summary>
    /// Null when no profile is selected, when it has no config for this aircraft, or when that
    /// config has no export with this display id.
    /// </summary>
    private ExportEntry? Entry(ExportableDisplay d) =>
        Profile?.AircraftConfigs.FirstOrDefault(a => a.AircraftId == Aircraft?.Id)?.Exports.FirstOrDefault(x => x.DisplayId == d.Id);

    private void LoadAircraft(string? select)
    {
        _aircraft = CustomViewportStore.AircraftWithCustoms();
        CmbAircraft.ItemsSource = _aircraft.Select(a => a.DisplayName).ToList();
        // A null or unknown id selects the first aircraft.
        CmbAircraft.SelectedIndex = Math.Max(0, _aircraft.FindIndex(a => a.Id == select));
    }

    private void CmbProfile_SelectionChanged(object sender, SelectionChangedEventArgs e) => ShowDisplays();

    private void CmbAircraft_SelectionChanged(object sender, SelectionChangedEventArgs e) => ShowDisplays();

    private void ShowDisplays()
    {
        int keep = LstDisplays.SelectedIndex;
        LstDisplays.Items.Clear();
        BtnRemoveAllPatches.IsEnabled = FilePatcher.HasAnyRecords();
        if (Aircraft == null) return;
        string install = AppSettings.Load().DcsInstallPath;
        foreach (var d in Aircraft.Displays)
        {
            var state = FilePatcher.GetState(install, d);
            // The file-edit note is left out when the state is NoPatchAvailable.
            LstDisplays.Items.Add($"{d.DisplayName} ({d.ViewportName})" +
                                  (Entry(d) != null ? "   placed" : "") +
                                  (state == PatchState.NoPatchAvailable ? "" : $"   file edit: {state}"));
        }
        // Reselects the kept row, clamped to the new count: a kept 4 with 3 rows gives 2; with no
        // rows, or no row kept, it is -1.
        LstDisplays.SelectedIndex = Math.Min(keep, LstDisplays.Items.Count - 1);
    }

    private void LstDisplays_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var d = Display;
        if (d == null) { TxtDisplayInfo.Text = ""; return; }

        var info = new List<string>();
        if (!string.IsNullOrEmpty(d.ModificationNote)) info.Add(d.ModificationNote);
        var others = AircraftDatabase.AircraftUsingViewport(_aircraft, d.ViewportName, Aircraft!.Id);
        if (others.Count > 0)
            info.Add($"{d.ViewportName} is also used by {string.Join(", ", others)}. DCS has one {d.ViewportName}, " +
                     "so in one profile they all share this spot.");
        TxtDisplayInfo.Text = string.Join("\n\n", info);

        var entry = Entry(d);
        // When no monitor resolves, the combo keeps its selection and X and Y show absolute
        // desktop coordinates.
        var monitor = entry == null ? null : GenerateCheck.ResolveMonitor(entry, _monitors);
        if (monitor != null) CmbMonitor.SelectedIndex = _monitors.IndexOf(monitor);
        // Turns absolute into monitor-relative: an entry at X 2020 on a monitor with Left 1920
        // shows 100. An unplaced display shows 0,0 and its default size.
        TxtX.Text = entry == null ? "0" : (entry.X - (monitor?.Left ?? 0)).ToString();
        TxtY.Text = entry == null ? "0" : (entry.Y - (monitor?.Top ?? 0)).ToString();
        TxtW.Text = (entry?.Width ?? d.DefaultWidth).ToString();
        TxtH.Text = (entry?.Height ?? d.DefaultHeight).ToString();
        BtnApplyPatch.IsEnabled = BtnRemovePatch.IsEnabled = d.PatchFiles.Count > 0;
        BtnDeleteCustom.IsEnabled = d.IsCustom;
    }

    #region Placement

    private void BtnPlace_Click(object sender, RoutedEventArgs e)
    {
        var p = Profile;
        var d = Display;
        // A selected display implies a selected aircraft, which the Aircraft! uses below rely on.
        if (p == null || d == null) { TxtLog.Text = "Pick a profile (Monitor Setup makes one) and a display."; return; }
        if (CmbMonitor.SelectedIndex < 0) { TxtLog.Text = "Pick the monitor it goes on."; return; }
        if (!int.TryParse(TxtX.Text, out int x) || !int.TryParse(TxtY.Text, out int y) ||
            !int.TryParse(TxtW.Text, out int w) || !int.TryParse(TxtH.Text, out int h))
        {
            TxtLog.Text = "X, Y, W and H are whole numbers of pixels.";
            return;
        }

        // The aircraft's config and the display's entry are created on first placement and updated
        // in place afterwards.
        var monitor = _monitors[CmbMonitor.SelectedIndex];
        var config = p.AircraftConfigs.FirstOrDefault(a => a.AircraftId == Aircraft!.Id);
        if (config == null) p.AircraftConfigs.Add(config = new AircraftExportConfig { AircraftId = Aircraft!.Id });
        var entry = config.Exports.FirstOrDefault(export => export.DisplayId == d.Id);
        if (entry == null) config.Exports.Add(entry = new ExportEntry { DisplayId = d.Id });

        entry.ViewportName = d.ViewportName;
        entry.MonitorHardwareId = monitor.HardwareId;
        entry.MonitorDevice = monitor.DeviceName;
        entry.MonitorIndex = CmbMonitor.SelectedIndex;
        (entry.X, entry.Y, entry.Width, entry.Height) = (monitor.Left + x, monitor.Top + y, w, h);
        // The stored position is absolute: x 50 on a monitor at Left -1920 gives X -1870. All
        // profiles are saved now, but the DCS files change only on Generate.
        _store.SaveAll(_profiles);
        TxtLog.Text = $"{d.DisplayName} placed at {entry.X},{entry.Y} ({w}x{h}). Generate in Monitor Setup writes it for DCS.";
        ShowDisplays();
    }

    private void BtnUnplace_Click(object sender, RoutedEventArgs e)
    {
        var d = Display;
        var entry = d == null ? null : Entry(d);
        if (entry == null) return;
        // A found entry implies that the profile and this aircraft's config exist; the config
        // stays even with no exports left.
        Profile!.AircraftConfigs.First(a => a.AircraftId == Aircraft!.Id).Exports.Remove(entry);
        _store.SaveAll(_profiles);
        TxtLog.Text = $"{d!.DisplayName} is no longer exported.";
        ShowDisplays();
    }

    #endregion

    #region File edits

    /// <summary>The saved install folder, else one found on this machine (saved for next time); null with a note when there is none.</summary>
    private string? InstallPath()
    {
        var settings = AppSettings.Load();
        if (FilePatcher.IsValidInstallPath(settings.DcsInstallPath)) return settings.DcsInstallPath;
        var found = FilePatcher.DetectInstallPath();
        if (found == null)
        {
            TxtLog.Text = "Set the DCS install folder first (left side).";
            return null;
        }
        // A detected path is saved, and the main window's install status is refreshed to match.
        settings.DcsInstallPath = found;
        settings.Save();
        (Window.GetWindow(this) as MainWindow)?.RefreshDcsInstallStatus();
        return found;
    }

    private void BtnApplyPatch_Click(object sender, RoutedEventArgs e)
    {
        var d = Display;
        // With no display selected InstallPath isn't called, so the click does nothing and logs
        // nothing.
        var install = d == null ? null : InstallPath();
        if (install == null) return;
        // Errors go to the log, and the list refreshes either way so the row shows the file's
        // current state.
        try { TxtLog.Text = FilePatcher.Apply(install, d!); }
        catch (Exception ex) { TxtLog.Text = $"Could not edit the file: {ex.Message}"; }
        ShowDisplays();
    }

    private void BtnRemovePatch_Click(object sender, RoutedEventArgs e)
    {
        var d = Display;
        var install = d == null ? null : InstallPath();
        if (install == null) return;
        try { TxtLog.Text = FilePatcher.Remove(install, d!); }
        catch (Exception ex) { TxtLog.Text = $"Could not edit the file: {ex.Message}"; }
        ShowDisplays();
    }

    private void BtnRemoveAllPatches_Click(object sender, RoutedEventArgs e)
    {
        var install = InstallPath();
        // The question is asked only once an install folder is known.
        if (install == null || MessageBox.Show("Remove every file edit DCS Export Manager made in this DCS install?",
                "Remove All File Edits", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        var done = FilePatcher.RemoveAll(install);
        TxtLog.Text = done.Length == 0 ? "No file edits of ours in this install." : done;
        ShowDisplays();
    }

    private void BtnOpenBackups_Click(object sender, RoutedEventArgs e)
    {
        // Created first so the shell can open the folder even before any backup exists.
        Directory.CreateDirectory(FilePatcher.BackupFolder);
        Process.Start(new ProcessStartInfo { FileName = FilePatcher.BackupFolder, UseShellExecute = true });
    }

    /// <summary>Says which of our file edits a DCS update has undone.</summary>
    private void ReportWiped()
    {
        // Uses only the saved install path, without detection.
        var wiped = FilePatcher.GetWiped(AppSettings.Load().DcsInstallPath);
        if (wiped.Count > 0)
            TxtLog.Text = "A DCS update undid these file edits. Apply them again or those displays stay blank:\n" +
                          string.Join("\n", wiped.Select(w => $"{w.ViewportName}: {w.RelativePath}"));
    }

    #endregion

    #region Custom viewports

    private void BtnAddCustom_Click(object sender, RoutedEventArgs e)
    {
        var a = Aircraft;
        if (a == null) return;
        string viewport = TxtCustomViewport.Text.Trim();
        if (!LuaGenerator.IsValidViewportName(viewport))
        {
            TxtLog.Text = $"'{viewport}' can't be a viewport name: use letters, digits and _, not starting with a digit, and no Lua keyword.";
            return;
        }
        // Only this aircraft is checked for the name; other aircraft may already use it.
        if (a.Displays.Any(d => d.ViewportName == viewport))
        {
            TxtLog.Text = $"{a.DisplayName} already has {viewport}.";
            return;
        }
        // A failed parse leaves 0, which the clamp raises to 1; 20000 becomes 16384.
        int.TryParse(TxtW.Text, out int w);
        int.TryParse(TxtH.Text, out int h);

        // The store is reloaded, appended to and saved whole. LoadAircraft then shows the new
        // display and keeps this aircraft selected.
        var all = CustomViewportStore.LoadAll();
        all.Add(new CustomViewport
        {
            AircraftId = a.Id,
            DisplayName = string.IsNullOrWhiteSpace(TxtCustomName.Text) ? viewport : TxtCustomName.Text.Trim(),
            ViewportName = viewport,
            DefaultWidth = Math.Clamp(w, 1, 16384),
            DefaultHeight = Math.Clamp(h, 1, 16384),
        });
        CustomViewportStore.SaveAll(all);
        LoadAircraft(a.Id);
        TxtLog.Text = $"Added {viewport} to {a.DisplayName}.";
    }

    private void BtnDeleteCustom_Click(object sender, RoutedEventArgs e)
    {
        var a = Aircraft;
        var d = Display;
        if (a == null || d == null || !d.IsCustom) return;
        var all = CustomViewportStore.LoadAll();
        // Other Modules shows the customs whose aircraft is in no catalogue entry; only those go from there.
        var known = AircraftDatabase.GetAll().Select(x => x.Id).ToHashSet();
        // Removes the customs with this display id that belong to this aircraft, or, when this is
        // the Other Modules entry, to any aircraft outside the catalogue.
        all.RemoveAll(c => c.DisplayId == d.Id && (c.AircraftId == a.Id || a.Id == AircraftDatabase.OtherModulesId && !known.Contains(c.AircraftId)));
        CustomViewportStore.SaveAll(all);
        LoadAircraft(a.Id);
        TxtLog.Text = $"Deleted {d.ViewportName} from {a.DisplayName}.";
    }

    #endregion
}
