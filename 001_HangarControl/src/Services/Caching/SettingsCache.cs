namespace HangarControl.Services.Caching;

using HangarControl.Diagnostics.Interfaces;
using System;
using System.Collections.Generic;

/// <summary>
/// In-memory cache for application settings. Write-through: all persistence
/// goes through SettingsStore; this cache wraps accesses and invalidates after writes.
/// </summary>
internal sealed class SettingsCache : CacheManager
{
    private const string MODULE_ID = "SettingsCache";

    private static readonly Lazy<SettingsCache> _instance = new(() => new SettingsCache());
    public static SettingsCache Instance => _instance.Value;
    private static readonly ILogService? _log = App.Logger;

    public override string CacheName => "Settings";

    private readonly SettingsStore _store = new();

    /// <summary>
    /// Readers get these defaults until the first getter loads from disk, and keep them if that
    /// load fails.
    /// </summary>
    private SettingsStore.Data _mainSettings = SettingsStore.Defaults();
    private Dictionary<string, Guid> _profileBindings = new();
    private bool _autoSwitchProfiles = true;
    private SettingsStore.SimPaths _simPaths = new();
    private SettingsStore.DiagnosticsSettings _diagnosticsSettings = new();
    private SettingsStore.UiSettings _uiSettings = new();
    /// <summary>
    /// Set on a load attempt; a failed load or ClearCache resets it, so the next getter loads
    /// again.
    /// </summary>
    private bool _loadAttempted;

    private SettingsCache() { }

    /// <summary>
    /// Gets main paths settings from cache, loading from disk if needed.
    /// </summary>
    public SettingsStore.Data GetMainSettings()
    {
        lock (SyncLock)
        {
            EnsureLoaded();
            return _mainSettings;
        }
    }

    /// <summary>
    /// Saves main paths settings to disk and updates cache.
    /// </summary>
    public void SaveMainSettings(
        string profilesPath, string calibrationPath, string snapshotPath,
        string appHangarPath, string deviceLayoutsPath, string documentationPath,
        string loggingPath, string modsHangarPath, string msfsConfigProfilesPath)
    {
        lock (SyncLock)
        {
            _log?.LogVerbose(MODULE_ID, "SC-SAVE-MAIN", "Saving main settings (write-through)");

            _store.Save(profilesPath, calibrationPath, snapshotPath, appHangarPath,
                deviceLayoutsPath, documentationPath, loggingPath, modsHangarPath, msfsConfigProfilesPath);
            // The cache takes what the store reads back rather than the raw arguments, so it
            // matches what Load returns from disk.
            _mainSettings = _store.Load();
            OnDataChanged();

            _log?.LogVerbose(MODULE_ID, "SC-SAVE-MAIN-DONE", "Main settings saved and cache updated");
        }
    }

    /// <summary>
    /// Gets profile bindings from cache.
    /// </summary>
    public Dictionary<string, Guid> GetProfileBindings()
    {
        lock (SyncLock)
        {
            EnsureLoaded();
            // Returns a copy, so callers cannot change the cached bindings; the other getters hand
            // out the cached objects themselves.
            return new Dictionary<string, Guid>(_profileBindings);
        }
    }

    /// <summary>
    /// Gets auto-switch profiles setting from cache.
    /// </summary>
    public bool GetAutoSwitchProfiles()
    {
        lock (SyncLock)
        {
            EnsureLoaded();
            return _autoSwitchProfiles;
        }
    }

    /// <summary>
    /// Saves profile bindings and auto-switch setting to disk and updates cache.
    /// </summary>
    public void SaveProfileBindings(Dictionary<string, Guid> bindings, bool? autoSwitch = null)
    {
        lock (SyncLock)
        {
            _log?.LogVerbose(MODULE_ID, "SC-SAVE-BINDINGS",
                $"Saving profile bindings: {bindings?.Count ?? 0} binding(s)");

            // A null bindings is passed to the store as is, while the cache holds an empty
            // dictionary; a null autoSwitch leaves the cached flag unchanged.
            _store.SaveBindings(bindings, autoSwitch);
            // Keeps the caller's dictionary instance, so later edits to it by the caller show up
            // in the cache.
            _profileBindings = bindings ?? new();
            if (autoSwitch.HasValue)
            {
                _autoSwitchProfiles = autoSwitch.Value;
            }
            OnDataChanged();

            _log?.LogVerbose(MODULE_ID, "SC-SAVE-BINDINGS-DONE",
                "Profile bindings saved and cache updated");
        }
    }

    /// <summary>
    /// Gets sim paths from cache.
    /// </summary>
    public SettingsStore.SimPaths GetSimPaths()
    {
        lock (SyncLock)
        {
            EnsureLoaded();
            return _simPaths;
        }
    }

    /// <summary>
    /// Saves sim paths to disk and updates cache.
    /// </summary>
    public void SaveSimPaths(string msfs2020Community, string msfs2024Community,
        string xplane12Path = "", string dcsSavedGamesPath = "")
    {
        lock (SyncLock)
        {
            _log?.LogVerbose(MODULE_ID, "SC-SAVE-SIMPATHS", "Saving sim paths (write-through)");

            _store.SaveSimPaths(msfs2020Community, msfs2024Community, xplane12Path, dcsSavedGamesPath);
            _simPaths = _store.LoadSimPaths();
            OnDataChanged();

            _log?.LogVerbose(MODULE_ID, "SC-SAVE-SIMPATHS-DONE", "Sim paths saved and cache updated");
        }
    }

    /// <summary>
    /// Gets diagnostics settings from cache.
    /// </summary>
    public SettingsStore.DiagnosticsSettings GetDiagnosticsSettings()
    {
        lock (SyncLock)
        {
            EnsureLoaded();
            return _diagnosticsSettings;
        }
    }

    /// <summary>
    /// Saves diagnostics settings to disk and updates cache.
    /// </summary>
    public void SaveDiagnosticsSettings(bool enabled, int retentionDays)
    {
        lock (SyncLock)
        {
            _log?.LogVerbose(MODULE_ID, "SC-SAVE-DIAG",
                $"Saving diagnostics settings: Enabled={enabled}");

            _store.SaveDiagnostics(enabled, retentionDays);
            _diagnosticsSettings = _store.LoadDiagnostics();
            OnDataChanged();

            _log?.LogVerbose(MODULE_ID, "SC-SAVE-DIAG-DONE", "Diagnostics settings saved and cache updated");
        }
    }

    /// <summary>
    /// Gets UI settings from cache.
    /// </summary>
    public SettingsStore.UiSettings GetUiSettings()
    {
        lock (SyncLock)
        {
            EnsureLoaded();
            return _uiSettings;
        }
    }

    /// <summary>
    /// Adopts a freshly-loaded UI settings model without persisting.
    /// </summary>
    internal void AdoptUiSettings(SettingsStore.UiSettings settings)
    {
        // Null is ignored; the check needs no shared state, so it runs before taking the lock.
        if (settings == null) return;
        lock (SyncLock)
        {
            // Not written to disk. If no getter has loaded settings yet, the next getter's load
            // replaces this value with the one on disk.
            _uiSettings = settings;
        }
    }

    /// <summary>
    /// Saves UI settings to disk and updates cache.
    /// </summary>
    public void SaveUiSettings(SettingsStore.UiSettings settings)
    {
        lock (SyncLock)
        {
            _log?.LogVerbose(MODULE_ID, "SC-SAVE-UI", "Saving UI settings (write-through)");

            _store.SaveUiSettings(settings);
            // The passed object is cached as is, so the caller and the cache share it.
            _uiSettings = settings;
            OnDataChanged();

            _log?.LogVerbose(MODULE_ID, "SC-SAVE-UI-DONE", "UI settings saved and cache updated");
        }
    }

    /// <summary>
    /// Lazy load: first read operation ensures settings are loaded from disk (once).
    /// </summary>
    private void EnsureLoaded()
    {
        // Every caller holds SyncLock, which makes this check and the flag set below atomic.
        if (_loadAttempted || IsLoaded) return;
        // Set before loading; a failing load clears it again so the next read retries.
        _loadAttempted = true;
        try
        {
            LoadFromSource();
            // IsLoaded and LastRefreshTime change only after every field has loaded.
            IsLoaded = true;
            LastRefreshTime = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            // Keep defaults on load failure.
            _log?.LogVerbose(MODULE_ID, "SC-LOAD-FAIL", $"Settings load failed, defaults kept: {ex.Message}");
            ClearCache();
        }
    }

    // ============================================================
    // Source read
    // ============================================================

    protected override void LoadFromSource()
    {
        _log?.LogVerbose(MODULE_ID, "SC-LOAD", "Loading all settings from disk");

        // Fields are assigned one at a time with no rollback, so a failure part way leaves earlier
        // fields loaded and later ones at their defaults.
        _mainSettings = _store.Load();
        _profileBindings = _store.ProfileBindings;
        _autoSwitchProfiles = _store.AutoSwitchProfiles;
        _simPaths = _store.LoadSimPaths();
        _diagnosticsSettings = _store.LoadDiagnostics();
        _uiSettings = _store.LoadUiSettings();

        // GetDiagnostics takes SyncLock again while EnsureLoaded already holds it, which is
        // allowed on the same thread.
        _log?.LogVerbose(MODULE_ID, "SC-LOAD-DONE",
            $"All settings loaded. {GetDiagnostics()}");
    }

    protected override void ClearCache()
    {
        // Clearing the flag lets the next getter load from disk again.
        _loadAttempted = false;
        _mainSettings = SettingsStore.Defaults();
        _profileBindings = new();
        // Matches the field initializer, so a cleared cache reads the same as a fresh one.
        _autoSwitchProfiles = true;
        _simPaths = new();
        _diagnosticsSettings = new();
        _uiSettings = new();
    }

    public override string GetDiagnostics()
    {
        lock (SyncLock)
        {
            return $"{_profileBindings.Count} profile binding(s), {_mainSettings.ProfilesPath} paths configured";
        }
    }
}
