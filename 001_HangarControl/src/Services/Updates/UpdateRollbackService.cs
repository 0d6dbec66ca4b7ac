using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using HangarControl.Diagnostics.Services;
using HangarControl.Services.Backup;

namespace HangarControl.Services.Updates;

/// <summary>
/// Before an update replaces the program files, keeps a copy of the installed program (one
/// rollback point, the latest) under %LOCALAPPDATA%\HangarControl\Rollback. Also holds the
/// version the user chose to skip, and the update server address setting. On the first start of
/// the new version a backup of the settings joins it (SaveSettingsCopyAfterUpdate).
/// </summary>
public static class UpdateRollbackService
{
    private static string RollbackRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HangarControl", "Rollback");
    private static string SkipFile => Path.Combine(RollbackRoot, "skipped-version.txt");
    private static string SettingsCopy => Path.Combine(RollbackRoot, "settings-before-update.zip");

    public static void CreateRollbackPoint(string targetVersion, IProgress<string>? progress = null)
    {
        var source = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var current = UpdateService.GetCurrentVersionShort();
        var point = Path.Combine(RollbackRoot, "Program");
        var partial = point + ".partial";

        progress?.Report($"Saving a rollback point of version {current}...");
        if (Directory.Exists(partial)) Directory.Delete(partial, true);
        var files = Directory.GetFiles(source, "*", SearchOption.AllDirectories);
        for (int i = 0; i < files.Length; i++)
        {
            var target = Path.Combine(partial, Path.GetRelativePath(source, files[i]));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(files[i], target, true);
            if (i % 50 == 0)
                progress?.Report($"Saving a rollback point of version {current}... {i * 100 / Math.Max(1, files.Length)}%");
        }
        File.WriteAllText(Path.Combine(partial, "rollback.json"), JsonSerializer.Serialize(new
        {
            Version = current,
            TargetVersion = targetVersion,
            InstallFolder = source,
            CreatedUtc = DateTime.UtcNow
        }, new JsonSerializerOptions { WriteIndented = true }));

        // The finished copy replaces the previous rollback point only once it is complete.
        if (Directory.Exists(point)) Directory.Delete(point, true);
        Directory.Move(partial, point);
        if (File.Exists(SettingsCopy)) File.Delete(SettingsCopy);
        progress?.Report($"Rollback point of version {current} saved.");
    }

    /// <summary>
    /// Start-up hook: on the first start of the version a rollback point was made for, saves a
    /// backup of the settings (still as they were before the update) beside the saved program,
    /// while a small window says so.
    /// </summary>
    public static void SaveSettingsCopyAfterUpdate()
    {
        try
        {
            var info = Path.Combine(RollbackRoot, "Program", "rollback.json");
            if (!File.Exists(info) || File.Exists(SettingsCopy)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(info));
            var target = UpdateService.ParseVersion(doc.RootElement.GetProperty("TargetVersion").GetString());
            if (target == null || target != UpdateService.ParseVersion(UpdateService.GetCurrentVersion())) return;
            StartupSnapshotWindow.ShowWhile(Task.Run(() => HcBackupService.CreateBackup(SettingsCopy)), TimeSpan.FromMinutes(3));
        }
        catch (Exception ex)
        {
            HcLog.Trace("UpdateRollback", $"[UpdateRollback] Settings copy after the update failed: {ex.Message}");
        }
    }

    public static string? SkippedVersion()
    {
        try { return File.Exists(SkipFile) ? File.ReadAllText(SkipFile).Trim() : null; }
        catch { return null; }
    }

    public static void ClearSkippedVersion()
    {
        try { if (File.Exists(SkipFile)) File.Delete(SkipFile); }
        catch { }
    }

    /// <summary>
    /// The address of the update description document, from the settings.
    /// </summary>
    internal static string UpdateFeedUrl() => new SettingsStore().LoadUiSettings().UpdateFeedUrl;
}
