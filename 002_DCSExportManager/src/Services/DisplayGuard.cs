using DCSExportManager.Models;
using Microsoft.Win32;

namespace DCSExportManager.Services;

/// <summary>A saved layout held against the live displays (DisplayGuardService.Match).</summary>
public class LayoutMatch
{
    public List<(MonitorEntry Saved, LiveDisplay Live)> Pairs { get; } = new();
    /// <summary>Saved monitors that aren't connected right now.</summary>
    public List<MonitorEntry> Missing { get; } = new();
    /// <summary>Connected displays the layout doesn't know.</summary>
    public List<LiveDisplay> Extra { get; } = new();
}

/// <summary>
/// Keeps the monitors in the layout named by AppSettings.LockedProfileName (LayoutStore). While
/// the lock is on, a display-settings change (checked 1.5 s after it) and a 10 s poll put the
/// monitors back when they have moved. Events may come from any thread.
///
/// This is the newer lock; the older DisplayGuardService.cs (display_profiles.json, Start/Stop)
/// stays out of the build.
/// </summary>
public class DisplayGuardService : IDisposable
{
    private static DisplayGuardService? _instance;
    public static DisplayGuardService Instance => _instance ??= new DisplayGuardService();

    private const int DebounceMs = 1500;
    private const int PollMs = 10000;
    /// <summary>Our own change raises display-settings events too; they are ignored this long.</summary>
    private static readonly TimeSpan Settle = TimeSpan.FromSeconds(3);

    private readonly object _gate = new();
    private Timer? _timer;
    private DateTime _settledUtc;

    public event Action<string>? StatusChanged;
    public event Action? LockChanged;
    public event Action<string, string>? Notify;

    public string LastStatus { get; private set; } = "";
    public bool IsEnforcing { get; private set; }

    /// <summary>Brings the lock up if it was left on, else just reports what is saved.</summary>
    public void StartIfEnabled()
    {
        var s = AppSettings.Load();
        if (s.DisplayGuardEnabled && !string.IsNullOrEmpty(s.LockedProfileName))
            LockTo(s.LockedProfileName);
        else
            Report(string.IsNullOrEmpty(s.LockedProfileName) ? "No layout captured yet" : $"Layout '{s.LockedProfileName}' is not enforced");
    }

    public void LockTo(string name)
    {
        var layout = Load(name);
        if (layout == null || layout.Monitors.Count == 0)
        {
            // Nothing to hold the monitors to: the lock stays down.
            StopWatching();
            SaveSettings(name, false);
            Report($"Nothing saved under '{name}' to enforce");
            LockChanged?.Invoke();
            return;
        }

        SaveSettings(name, true);
        if (!IsEnforcing)
        {
            SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
            _timer = new Timer(_ => Check(notify: true), null, DebounceMs, PollMs);
            IsEnforcing = true;
        }
        Report($"Enforcing '{name}'");
        LockChanged?.Invoke();
    }

    public void Unlock()
    {
        StopWatching();
        SaveSettings(null, false);
        Report("Layout not enforced");
        LockChanged?.Invoke();
    }

    /// <summary>Makes <paramref name="name"/> the layout the lock keeps and the startup restore puts back.</summary>
    public void ChooseProfile(string name)
    {
        SaveSettings(name, null);
        if (IsEnforcing) Check(notify: false);
    }

    /// <summary>Puts the monitors into the locked layout once, whether or not the lock is on.</summary>
    public void RestoreOnce() => Check(notify: true);

    public void Dispose() => StopWatching();

    public static LayoutMatch Match(MonitorLayout layout, List<LiveDisplay> live)
    {
        var result = new LayoutMatch();
        var free = live.ToList();
        var unpaired = new List<MonitorEntry>();
        // By hardware id first, which survives renumbering; the GDI name only for entries without one.
        foreach (var m in layout.Monitors)
        {
            var d = string.IsNullOrEmpty(m.HardwareId) ? null
                : free.FirstOrDefault(x => string.Equals(x.HardwareId, m.HardwareId, StringComparison.OrdinalIgnoreCase));
            if (d == null) { unpaired.Add(m); continue; }
            result.Pairs.Add((m, d));
            free.Remove(d);
        }
        foreach (var m in unpaired)
        {
            var d = string.IsNullOrEmpty(m.HardwareId) ? free.FirstOrDefault(x => x.GdiName == m.DeviceName) : null;
            if (d == null) { result.Missing.Add(m); continue; }
            result.Pairs.Add((m, d));
            free.Remove(d);
        }
        result.Extra.AddRange(free);
        return result;
    }

    /// <summary>Takes what Windows says now; the friendly name only when none is saved, and the
    /// index, exclusion and brightness are the entry's own.</summary>
    public static void UpdateEntryFromLive(MonitorEntry entry, LiveDisplay live)
    {
        entry.DeviceName = live.GdiName;
        entry.HardwareId = live.HardwareId;
        if (string.IsNullOrEmpty(entry.FriendlyName)) entry.FriendlyName = live.MonitorName;
        entry.Left = live.Left;
        entry.Top = live.Top;
        entry.Width = live.Width;
        entry.Height = live.Height;
        entry.IsPrimary = live.IsPrimary;
        entry.RefreshRate = live.RefreshRate;
        entry.Orientation = live.Orientation;
    }

    public static MonitorEntry EntryFromLive(LiveDisplay live, int index)
    {
        var entry = new MonitorEntry { Index = index };
        UpdateEntryFromLive(entry, live);
        return entry;
    }

    private void OnDisplaySettingsChanged(object? sender, EventArgs e) => _timer?.Change(DebounceMs, PollMs);

    private void Check(bool notify)
    {
        try
        {
            lock (_gate)
            {
                if (DateTime.UtcNow - _settledUtc < Settle) return;
                var name = AppSettings.Load().LockedProfileName;
                var layout = Load(name);
                if (layout == null || layout.Monitors.Count == 0) return;

                var match = Match(layout, DisplayArranger.Query());
                if (match.Pairs.Count == 0 || match.Pairs.All(p => p.Saved.Left == p.Live.Left && p.Saved.Top == p.Live.Top))
                    return;

                bool ok = DisplayArranger.Apply(layout, out var message);
                _settledUtc = DateTime.UtcNow;
                Report(message);
                if (ok && notify) Notify?.Invoke("Monitor Layout", message);
            }
        }
        catch (Exception ex)
        {
            Report($"Layout check failed: {ex.Message}");
        }
    }

    private void StopWatching()
    {
        if (!IsEnforcing) return;
        SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        _timer?.Dispose();
        _timer = null;
        IsEnforcing = false;
    }

    private void Report(string message)
    {
        LastStatus = message;
        StatusChanged?.Invoke(message);
    }

    private static MonitorLayout? Load(string? name) =>
        string.IsNullOrEmpty(name) ? null : new LayoutStore().LoadAll().FirstOrDefault(l => l.ProfileName == name);

    private static void SaveSettings(string? name, bool? enabled)
    {
        var s = AppSettings.Load();
        if (name != null) s.LockedProfileName = name;
        if (enabled != null) s.DisplayGuardEnabled = enabled.Value;
        s.Save();
    }
}
