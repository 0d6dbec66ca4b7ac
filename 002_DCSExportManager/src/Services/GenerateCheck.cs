using DCSExportManager.Models;

namespace DCSExportManager.Services;

/// <summary>
/// The things that go wrong when generating exports, found *before* any Lua is written. The failure
/// that started all this was a stale main-view size silently baked into the generated files — so this
/// runs every time somebody hits Generate and lists what's questionable.
/// </summary>
public static class GenerateCheck
{
    public static GenerateCheckResult Run(
        MasterExportProfile profile,
        List<LiveMonitor> monitors,
        List<AircraftDefinition> aircraft,
        LuaGenerator generator,
        string installPath)
    {
        var result = new GenerateCheckResult();

        var allExports = profile.AircraftConfigs.SelectMany(ac => ac.Exports).ToList();

        // A MonitorSetup file with this profile's name that DCS Export Manager didn't write would be
        // overwritten by Generate.
        if (generator.IsForeignMonitorSetup(profile.ProfileName))
            result.Errors.Add($"Config/MonitorSetup already has a '{profile.ProfileName}.lua' that DCS Export Manager didn't make. Generate would overwrite it. Rename this export profile first.");

        // The Main View chip only matters when there is a flat screen in DCS — which a VR profile may not have.
        bool vrNoMainView = profile.IsVrMode && !profile.VrKeepMainView && allExports.Count > 0;

        // Only a VR profile that has exports and doesn't keep the main view skips the size and
        // connection checks; a VR profile with no exports still needs a main view.
        if (!vrNoMainView)
        {
            if (profile.MainViewWidth <= 0 || profile.MainViewHeight <= 0)
                result.Errors.Add("The main view has no size. Pick a Main View monitor.");
        }

        if (!vrNoMainView && !string.IsNullOrEmpty(profile.MainViewMonitorHardwareId) &&
            !monitors.Any(m => string.Equals(m.HardwareId, profile.MainViewMonitorHardwareId, StringComparison.OrdinalIgnoreCase)))
        {
            result.Warnings.Add($"The Main View monitor isn't connected right now (off or unplugged). Generate will use where it last sat " +
                                $"({profile.MainViewX},{profile.MainViewY} {profile.MainViewWidth}x{profile.MainViewHeight}).");
        }

        foreach (var (ac, ex) in Each(profile))
        {
            if (ex.Width <= 0 || ex.Height <= 0)
                result.Errors.Add($"{Name(aircraft, ac, ex)} is {ex.Width} x {ex.Height}. A viewport needs a real size.");

            // The viewport name has to be a valid Lua identifier because the generator uses it as the
            // table field name. Without this check a bad name would just be skipped.
            if (!LuaGenerator.IsValidViewportName(ex.ViewportName))
                result.Errors.Add($"{Name(aircraft, ac, ex)} has viewport name '{ex.ViewportName}', which isn't a valid Lua name. It would be skipped.");
        }

        if (profile.IsTriple && !profile.IsVrMode)
            CheckTriple(profile, result);

        var window = LuaGenerator.GetWindowBounds(profile, allExports);

        // DCS paints whatever an excluded monitor shows inside its window black, so exports on an
        // excluded monitor overlapping the DCS window render black. This is only a Warning, because a
        // monitor overlapping DCS is sometimes deliberate — the operator has to see it, not be blocked.
        foreach (var m in monitors.Where(m => m.IsExcluded))
        {
            if (Intersects(m.Left, m.Top, m.Right, m.Bottom,
                           window.MinX, window.MinY, window.MaxX, window.MaxY))
            {
                result.Warnings.Add(
                    $"{m.Label} is excluded from DCS but sits inside the DCS window ({window.MinX},{window.MinY} to {window.MaxX},{window.MaxY}). " +
                    "DCS will paint it black. Move it outside that box in Windows, or move the exports so the window doesn't reach it.");
            }
        }

        foreach (var (ac, ex) in Each(profile))
        {
            // A bad size already raised an Error above, so it is kept out of the monitor and edge
            // warnings.
            if (ex.Width <= 0 || ex.Height <= 0) continue;

            var monitor = ResolveMonitor(ex, monitors);
            string name = Name(aircraft, ac, ex);

            if (monitor == null)
            {
                result.Warnings.Add($"{name} isn't on any connected monitor.");
                continue;
            }

            // ResolveMonitor can still find a monitor by position after the assigned one is gone,
            // so this warning can appear alongside the edge check.
            if (!string.IsNullOrEmpty(ex.MonitorHardwareId) &&
                !monitors.Any(m => string.Equals(m.HardwareId, ex.MonitorHardwareId, StringComparison.OrdinalIgnoreCase)))
            {
                result.Warnings.Add($"The monitor {name} was assigned to isn't connected right now.");
            }

            // Right and Bottom lie just past the last pixel, so a viewport that exactly fills its
            // monitor fits: X 1920 with width 1920 on a monitor from 1920 to 3840 gives 3840 <=
            // 3840.
            bool fits = ex.X >= monitor.Left && ex.Y >= monitor.Top &&
                        ex.X + ex.Width <= monitor.Right && ex.Y + ex.Height <= monitor.Bottom;

            if (!fits)
            {
                result.Warnings.Add($"{name} hangs off the edge of {monitor.Label} " +
                                    $"(viewport {ex.X},{ex.Y} {ex.Width}x{ex.Height}, monitor {monitor.Left},{monitor.Top} {monitor.Width}x{monitor.Height}).");
            }
        }

        // The same viewport name placed differently by different aircraft: DCS only has one of each.
        foreach (var grp in Each(profile).GroupBy(p => p.Item2.ViewportName, StringComparer.Ordinal))
        {
            var list = grp.ToList();
            // Aircraft that agree on the same rectangle collapse to one here and raise nothing.
            var distinct = list.Select(p => (p.Item2.X, p.Item2.Y, p.Item2.Width, p.Item2.Height)).Distinct().Count();
            if (distinct > 1)
            {
                // One viewport can only have one spot, and it writes the last aircraft. Say which one wins.
                var last = list[^1];
                // GroupBy keeps source order inside a group, so list[^1] is the last aircraft in
                // AircraftConfigs using this name.
                string who = string.Join(", ", list.Select(p =>
                    $"{AircraftName(aircraft, p.Item1)} ({p.Item2.X},{p.Item2.Y} {p.Item2.Width}x{p.Item2.Height})"));
                result.Warnings.Add($"{grp.Key} is placed differently by {who}. DCS only has one {grp.Key}, " +
                                    $"so {AircraftName(aircraft, last.Item1)}'s spot wins for all of them. Use a separate profile per layout if they really need different spots.");
            }
        }

        // A display that needs a file edit inside the DCS install stays blank unless that edit is in
        // place, so the patch state is checked at generate time too.
        foreach (var (ac, ex) in Each(profile))
        {
            var aircraftDef = aircraft.FirstOrDefault(a => a.Id == ac.AircraftId);
            var display = aircraftDef?.Displays.FirstOrDefault(d => d.Id == ex.DisplayId);
            if (display == null || display.PatchFiles.Count == 0) continue;

            var state = FilePatcher.GetState(installPath, display);
            if (state == PatchState.Wiped)
                result.Warnings.Add($"{Name(aircraft, ac, ex)}: the file edit was wiped by a DCS update. Reapply it or it will stay blank.");
            else if (state == PatchState.NotApplied)
                result.Warnings.Add($"{Name(aircraft, ac, ex)} needs a file edit inside the DCS install that isn't applied. It will stay blank until it is.");
        }

        return result;
    }

    private static void CheckTriple(MasterExportProfile p, GenerateCheckResult result)
    {
        var l = p.TripleLeft; var r = p.TripleRight;

        // A width of zero or less means the side was never picked; stopping here avoids comparing
        // against an empty side.
        if (l.Width <= 0 || r.Width <= 0)
        {
            result.Errors.Add("Triple is on but the Left and Right screens aren't both picked.");
            return;
        }

        // If a side equals the main view it's wrong, not unset: this would generate exports spanning
        // three copies of the same screen.
        bool leftIsMain = l.X == p.MainViewX && l.Y == p.MainViewY;
        // Only the top-left corner is compared: a side with the same origin as another is the same
        // screen whatever size is stored.
        bool rightIsMain = r.X == p.MainViewX && r.Y == p.MainViewY;
        bool sameAsOther = l.X == r.X && l.Y == r.Y;

        if (leftIsMain || rightIsMain || sameAsOther)
        {
            result.Errors.Add("Triple needs three different screens for Left, Center and Right.");
            // The resolution and edge checks would only add noise about a layout already rejected.
            return;
        }

        // Mismatched resolutions give DCS side views it then stretches.
        if (l.Width != p.MainViewWidth || l.Height != p.MainViewHeight ||
            r.Width != p.MainViewWidth || r.Height != p.MainViewHeight)
        {
            result.Warnings.Add("The three screens aren't the same resolution. DCS stretches the side views, " +
                                "so the picture won't line up across them.");
        }

        // Order matters as well as contact: with a 1920-wide main view at X 1920, Left must start
        // at 0 and Right at 3840, all at the same Y.
        bool sitSideBySide = l.X + l.Width == p.MainViewX &&
                             p.MainViewX + p.MainViewWidth == r.X &&
                             l.Y == p.MainViewY && r.Y == p.MainViewY;

        if (!sitSideBySide)
            result.Warnings.Add("The three screens aren't sitting edge to edge, left to right, at the same height in Windows. " +
                                "The view will be split in the wrong places.");
    }

    /// <summary>Which monitor an export is meant to land on. The hardware ID first, because the desktop position shifts.</summary>
    public static LiveMonitor? ResolveMonitor(ExportEntry ex, List<LiveMonitor> monitors)
    {
        if (!string.IsNullOrEmpty(ex.MonitorHardwareId))
        {
            var byHw = monitors.Where(m => string.Equals(m.HardwareId, ex.MonitorHardwareId, StringComparison.OrdinalIgnoreCase)).ToList();
            if (byHw.Count == 1) return byHw[0];
            // Several connected monitors can report one hardware ID; the stored device name breaks
            // the tie, else the first match is used.
            if (byHw.Count > 1) return byHw.FirstOrDefault(m => m.DeviceName == ex.MonitorDevice) ?? byHw[0];
        }

        // By position — the stored id is gone, so say which monitor now *contains* the middle of the viewport.
        int cx = ex.X + ex.Width / 2;
        // Integer division: a 1001-wide viewport at X 0 has its middle at 500. Left and Top are
        // inclusive, Right and Bottom exclusive, so a middle on a shared edge belongs to one
        // monitor only.
        int cy = ex.Y + ex.Height / 2;
        var byPos = monitors.FirstOrDefault(m =>
            cx >= m.Left && cx < m.Right && cy >= m.Top && cy < m.Bottom);

        if (byPos != null) return byPos;

        // The device name is used only for entries that never stored a hardware ID.
        if (string.IsNullOrEmpty(ex.MonitorHardwareId) && !string.IsNullOrEmpty(ex.MonitorDevice))
            return monitors.FirstOrDefault(m => m.DeviceName == ex.MonitorDevice);

        return null;
    }

    private static IEnumerable<(AircraftExportConfig, ExportEntry)> Each(MasterExportProfile p) =>
        p.AircraftConfigs.SelectMany(ac => ac.Exports.Select(ex => (ac, ex)));

    private static string AircraftName(List<AircraftDefinition> aircraft, AircraftExportConfig ac) =>
        aircraft.FirstOrDefault(a => a.Id == ac.AircraftId)?.DisplayName ?? ac.AircraftId;

    private static string Name(List<AircraftDefinition> aircraft, AircraftExportConfig ac, ExportEntry ex)
    {
        var def = aircraft.FirstOrDefault(a => a.Id == ac.AircraftId);
        var disp = def?.Displays.FirstOrDefault(d => d.Id == ex.DisplayId)?.DisplayName ?? ex.ViewportName;

        return $"{def?.DisplayName ?? ac.AircraftId} {disp}";
    }

    /// <summary>
    /// Strict comparisons, so rectangles that only share an edge don't intersect: a monitor
    /// starting at X 1920 beside a window with MaxX 1920 raises no warning.
    /// </summary>
    private static bool Intersects(int l1, int t1, int r1, int b1, int l2, int t2, int r2, int b2) =>
        l1 < r2 && r1 > l2 && t1 < b2 && b1 > t2;
}
