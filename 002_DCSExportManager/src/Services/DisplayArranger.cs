using System.Runtime.InteropServices;
using DCSExportManager.Models;

namespace DCSExportManager.Services;

/// <summary>One active display as Windows has it right now (desktop coordinates, primary at 0,0).</summary>
public class LiveDisplay
{
    /// <summary>e.g. \\.\DISPLAY2. Windows renumbers these, so they are not identity.</summary>
    public string GdiName { get; set; } = "";
    /// <summary>The monitor's own name from its EDID.</summary>
    public string MonitorName { get; set; } = "";
    /// <summary>The monitor's device path: stable across reboots and GDI renumbering.</summary>
    public string HardwareId { get; set; } = "";
    public int Left { get; set; }
    public int Top { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool IsPrimary { get; set; }
    public int RefreshRate { get; set; }
    /// <summary>0 = Landscape, 1 = Portrait, 2 = Landscape (flipped), 3 = Portrait (flipped).</summary>
    public int Orientation { get; set; }
    internal int PathIndex { get; set; }
}

/// <summary>Reads the live displays and moves them into a saved layout, through CCD (Ccd.cs).</summary>
public static class DisplayArranger
{
    /// <summary>The active displays. Empty when Windows can't be asked.</summary>
    public static List<LiveDisplay> Query()
    {
        try { return Read(out _, out _); }
        catch { return new(); }
    }

    /// <summary>
    /// The live displays as the setup pages and the checks see them: labelled, and marked
    /// excluded where the locked layout excludes that monitor from DCS.
    /// </summary>
    public static List<LiveMonitor> LiveMonitors()
    {
        var locked = AppSettings.Load().LockedProfileName;
        var layout = new LayoutStore().LoadAll().FirstOrDefault(l => l.ProfileName == locked);
        var live = Query();
        var match = layout == null ? null : DisplayGuardService.Match(layout, live);
        return live.Select(d => new LiveMonitor
        {
            Left = d.Left, Top = d.Top, Width = d.Width, Height = d.Height,
            DeviceName = d.GdiName, HardwareId = d.HardwareId,
            Label = string.IsNullOrEmpty(d.MonitorName) ? d.GdiName : $"{d.MonitorName} ({d.GdiName})",
            IsExcluded = match?.Pairs.FirstOrDefault(p => ReferenceEquals(p.Live, d)).Saved?.IsExcludedFromDcs == true,
        }).ToList();
    }

    /// <summary>
    /// Moves each connected monitor of the layout to where the layout has it, with the layout's
    /// primary at 0,0. Monitors the layout doesn't know are parked to the right of it, side by side.
    /// Validated before it is applied. False, with the reason, when there is nothing to move or
    /// Windows refuses.
    /// </summary>
    public static bool Apply(MonitorLayout layout, out string message)
    {
        var live = Read(out var paths, out var modes);
        var match = DisplayGuardService.Match(layout, live);
        if (match.Pairs.Count == 0)
        {
            message = $"None of the monitors in '{layout.ProfileName}' are connected.";
            return false;
        }

        var want = match.Pairs.Select(p => (p.Live, p.Saved.Left, p.Saved.Top)).ToList();
        int cursor = match.Pairs.Max(p => p.Saved.Left + p.Live.Width);
        int top = match.Pairs.Min(p => p.Saved.Top);
        foreach (var d in match.Extra.OrderBy(d => d.Left)) { want.Add((d, cursor, top)); cursor += d.Width; }

        var primary = match.Pairs.FirstOrDefault(p => p.Saved.IsPrimary).Saved;
        int dx = primary == null ? 0 : -primary.Left, dy = primary == null ? 0 : -primary.Top;
        foreach (var (d, left, y) in want)
        {
            uint idx = paths[d.PathIndex].sourceInfo.modeInfoIdx;
            modes[idx].modeInfo.sourceMode.position.x = left + dx;
            modes[idx].modeInfo.sourceMode.position.y = y + dy;
        }

        uint flags = Ccd.SDC_USE_SUPPLIED_DISPLAY_CONFIG | Ccd.SDC_ALLOW_CHANGES | Ccd.SDC_SAVE_TO_DATABASE;
        int r = Ccd.SetDisplayConfig((uint)paths.Length, paths, (uint)modes.Length, modes, flags | Ccd.SDC_VALIDATE);
        if (r == Ccd.ERROR_SUCCESS)
            r = Ccd.SetDisplayConfig((uint)paths.Length, paths, (uint)modes.Length, modes, flags | Ccd.SDC_APPLY);
        message = r == Ccd.ERROR_SUCCESS
            ? $"Put the monitors back into '{layout.ProfileName}' ({match.Pairs.Count} monitor(s))."
            : $"Windows refused the layout '{layout.ProfileName}' ({r}).";
        return r == Ccd.ERROR_SUCCESS;
    }

    private static List<LiveDisplay> Read(out Ccd.DISPLAYCONFIG_PATH_INFO[] paths, out Ccd.DISPLAYCONFIG_MODE_INFO[] modes)
    {
        var list = new List<LiveDisplay>();
        paths = Array.Empty<Ccd.DISPLAYCONFIG_PATH_INFO>();
        modes = Array.Empty<Ccd.DISPLAYCONFIG_MODE_INFO>();
        if (Ccd.GetDisplayConfigBufferSizes(Ccd.QDC_ONLY_ACTIVE_PATHS, out uint pathCount, out uint modeCount) != Ccd.ERROR_SUCCESS)
            return list;
        paths = new Ccd.DISPLAYCONFIG_PATH_INFO[pathCount];
        modes = new Ccd.DISPLAYCONFIG_MODE_INFO[modeCount];
        if (Ccd.QueryDisplayConfig(Ccd.QDC_ONLY_ACTIVE_PATHS, ref pathCount, paths, ref modeCount, modes, 0) != Ccd.ERROR_SUCCESS)
            return list;
        Array.Resize(ref paths, (int)pathCount);
        Array.Resize(ref modes, (int)modeCount);

        for (int i = 0; i < paths.Length; i++)
        {
            var path = paths[i];
            uint idx = path.sourceInfo.modeInfoIdx;
            if ((path.flags & Ccd.DISPLAYCONFIG_PATH_ACTIVE) == 0 || idx == Ccd.DISPLAYCONFIG_PATH_MODE_IDX_INVALID ||
                idx >= modes.Length || modes[idx].infoType != Ccd.DISPLAYCONFIG_MODE_INFO_TYPE_SOURCE)
                continue;
            var mode = modes[idx].modeInfo.sourceMode;

            var source = new Ccd.DISPLAYCONFIG_SOURCE_DEVICE_NAME();
            source.header = Header(Ccd.DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME, Marshal.SizeOf(source), path.sourceInfo.adapterId, path.sourceInfo.id);
            Ccd.DisplayConfigGetDeviceInfo(ref source);
            var target = new Ccd.DISPLAYCONFIG_TARGET_DEVICE_NAME();
            target.header = Header(Ccd.DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME, Marshal.SizeOf(target), path.targetInfo.adapterId, path.targetInfo.id);
            Ccd.DisplayConfigGetDeviceInfo(ref target);

            var rate = path.targetInfo.refreshRate;
            list.Add(new LiveDisplay
            {
                GdiName = source.viewGdiDeviceName ?? "",
                MonitorName = target.monitorFriendlyDeviceName ?? "",
                HardwareId = target.monitorDevicePath ?? "",
                Left = mode.position.x, Top = mode.position.y,
                Width = (int)mode.width, Height = (int)mode.height,
                IsPrimary = mode.position.x == 0 && mode.position.y == 0,
                RefreshRate = rate.Denominator == 0 ? 0 : (int)Math.Round((double)rate.Numerator / rate.Denominator),
                // DISPLAYCONFIG_ROTATION runs 1..4 (identity, 90, 180, 270).
                Orientation = path.targetInfo.rotation is >= 1 and <= 4 ? (int)path.targetInfo.rotation - 1 : 0,
                PathIndex = i,
            });
        }
        return list;
    }

    private static Ccd.DISPLAYCONFIG_DEVICE_INFO_HEADER Header(int type, int size, Ccd.LUID adapter, uint id) =>
        new() { type = (uint)type, size = (uint)size, adapterId = adapter, id = id };
}
