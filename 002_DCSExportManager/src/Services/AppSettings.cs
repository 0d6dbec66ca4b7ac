using System.IO;

namespace DCSExportManager.Services;

/// <summary>
/// settings.json in %LOCALAPPDATA%\DCSExportManager, beside the other stores. The main window and
/// the setup pages each read it fresh and write it back, so one file holds what all of them set.
/// </summary>
public class AppSettings
{
    private static readonly string SettingsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DCSExportManager", "settings.json");

    public bool StartWithWindows { get; set; }
    public bool StartMinimized { get; set; }
    public bool MinimizeToTray { get; set; }
    public bool CloseToTray { get; set; }
    public bool RestoreLayoutOnStart { get; set; }
    public bool DisplayGuardEnabled { get; set; }
    public bool AutoPullDcsWindow { get; set; }
    public bool KeepPullingDcsWindow { get; set; }

    /// <summary>Saved Games\DCS or Saved Games\DCS.openbeta.</summary>
    public string DcsSavedGamesPath { get; set; } = "";
    /// <summary>The DCS World install folder (the one with Mods\aircraft), read by the file edits.</summary>
    public string DcsInstallPath { get; set; } = "";
    /// <summary>The monitor layout (LayoutStore) the lock keeps and the startup restore puts back.</summary>
    public string LockedProfileName { get; set; } = "";

    public static AppSettings Load() => SafeJson.Read(SettingsFile, () => new AppSettings());

    public void Save() => SafeJson.Write(SettingsFile, this);
}
