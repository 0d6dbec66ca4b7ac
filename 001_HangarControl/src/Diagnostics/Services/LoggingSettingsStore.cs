using System.IO;
using System.Text.Json;
using HangarControl.Diagnostics.Models;

namespace HangarControl.Diagnostics.Services;

/// <summary>
/// Reads and persists <see cref="LoggingSettings"/> to the Diagnostics sidecar file at
/// <c>%LOCALAPPDATA%\HangarControl\logging_settings.json</c>.
/// </summary>
public static class LoggingSettingsStore
{
    /// <summary>
    /// Serializes Load and Save, so a migration rewrite inside Load cannot interleave with a Save.
    /// TryReadDestinationUrl does not take this lock.
    /// </summary>
    private static readonly object _gate = new();

    /// <summary>Full path to the logging settings JSON file.</summary>
    public static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "HangarControl", "logging_settings.json");

    /// <summary>
    /// True when the most recent <see cref="Load"/> found a legacy file and migrated it
    /// to the simplified model.
    /// </summary>
    public static bool MigratedFromLegacy { get; private set; }

    /// <summary>
    /// Load logging settings from disk. A missing/corrupt file returns defaults (never
    /// throws). A legacy file is migrated automatically and rewritten in the new shape.
    /// </summary>
    public static LoggingSettings Load()
    {
        lock (_gate)
        {
            // Reset on every call, so the flag describes only the latest Load. It is read without
            // the lock.
            MigratedFromLegacy = false;
            try
            {
                var path = SettingsPath;
                // A missing file yields defaults and nothing is written to disk.
                if (!File.Exists(path))
                    return new LoggingSettings();

                var json = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(json))
                    return new LoggingSettings();

                // Checked before deserializing, because System.Text.Json ignores unknown
                // properties by default. A legacy file would otherwise load silently with its old
                // keys lost.
                if (IsLegacyShape(json))
                {
                    var migrated = UpgradeLegacy(json);
                    MigratedFromLegacy = true;
                    // SaveCore is called because _gate is already held. The rewritten file carries
                    // SchemaVersion 2, so the next Load takes the normal path.
                    SaveCore(migrated);
                    return migrated;
                }

                // A file containing the JSON literal null deserializes to null and falls back to
                // defaults.
                var settings = JsonSerializer.Deserialize<LoggingSettings>(json) ?? new LoggingSettings();
                settings.Clamp();
                // The expired troubleshoot state is reset in memory only; the file keeps it until
                // the next Save.
                if (settings.TroubleshootExpired)
                {
                    settings.Mode = LogMode.Normal;
                    settings.TroubleshootUntilUtc = null;
                }
                return settings;
            }
            catch (Exception)
            {
                // Malformed JSON or an I/O failure yields defaults and leaves the file untouched
                // on disk.
                return new LoggingSettings();
            }
        }
    }

    /// <summary>Persist logging settings to disk.</summary>
    public static void Save(LoggingSettings settings)
    {
        // A null argument is silently ignored.
        if (settings is null) return;
        lock (_gate) SaveCore(settings);
    }

    private static void SaveCore(LoggingSettings settings)
    {
        try
        {
            // Clamp and SchemaVersion change the caller's object, not a copy.
            settings.Clamp();
            settings.SchemaVersion = 2;

            var path = SettingsPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });

            // Writes the full text to a temp file first, so the existing settings are only
            // replaced once the new file is complete. A failed write leaves the old file in place.
            var tempPath = path + ".tmp";
            File.WriteAllText(tempPath, json);
            File.Move(tempPath, path, overwrite: true);
        }
        catch (Exception ex)
        {
            // Save failures are swallowed and the caller gets no signal. A throwing logger is
            // swallowed too.
            try { HcLog.Logger?.LogWarning("Logging", "LOG-SETTINGS-SAVE", "Failed to save logging settings", ex); }
            catch { /* avoid recursion if the logger itself is the problem */ }
        }
    }

    /// <summary>
    /// Cheap read of just <c>DestinationUrl</c> from the settings sidecar, without
    /// running the full load/migrate path. Returns <c>null</c> when the file is absent,
    /// the property is unset/empty, or anything fails — never throws.
    /// </summary>
    public static string? TryReadDestinationUrl()
    {
        try
        {
            var path = SettingsPath;
            if (!File.Exists(path))
                return null;

            var json = File.ReadAllText(path);
            // The property name must match exactly, because TryGetProperty is case-sensitive. A
            // legacy file is read the same way, since it uses the same key.
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty(nameof(LoggingSettings.DestinationUrl), out var el)
                && el.ValueKind == JsonValueKind.String)
            {
                var value = el.GetString();
                return string.IsNullOrWhiteSpace(value) ? null : value;
            }
        }
        catch
        {
            // Missing/corrupt file, malformed JSON, wrong property type: treated as "not configured".
        }

        return null;
    }

    /// <summary>
    /// Detects the legacy Logging settings shape (<c>ModuleOverrides</c>, <c>DefaultLevel</c>
    /// or <c>DefaultRetentionDays</c> present). A file already carrying <c>SchemaVersion</c> 2+
    /// is current and never treated as legacy.
    /// </summary>
    private static bool IsLegacyShape(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return false;

            // A non-integer SchemaVersion such as 2.5 makes GetInt32 throw. The catch then reports
            // the file as not legacy.
            if (doc.RootElement.TryGetProperty(nameof(LoggingSettings.SchemaVersion), out var sv)
                && sv.ValueKind == JsonValueKind.Number && sv.GetInt32() >= 2)
                return false;

            // Any single legacy key is enough to trigger migration.
            return doc.RootElement.TryGetProperty("ModuleOverrides", out _)
                || doc.RootElement.TryGetProperty("DefaultLevel", out _)
                || doc.RootElement.TryGetProperty("DefaultRetentionDays", out _);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Upgrades a legacy settings file into the simplified model:
    /// <list type="bullet">
    /// <item><c>DefaultLevel == Verbose (0)</c> → Mode=Detailed</item>
    /// <item><c>DefaultRetentionDays</c> → RetentionDays; <c>GlobalMaxSizeMB</c> → MaxTotalSizeMB</item>
    /// <item><c>AutoSendReports</c>, <c>NeverSendReports</c>, <c>DestinationUrl</c> carried across verbatim</item>
    /// <item>enabled overrides whose <c>MinimumLevel==Verbose</c> → BoostedAreas entries</item>
    /// </list>
    /// </summary>
    private static LoggingSettings UpgradeLegacy(string json)
    {
        var result = new LoggingSettings();

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Level 0 is Verbose. Any other default level leaves Mode at its default.
            if (TryReadLevelNumber(root, "DefaultLevel", out var defaultLevel) && defaultLevel == 0)
                result.Mode = LogMode.Detailed;

            if (root.TryGetProperty("DefaultRetentionDays", out var retention)
                && retention.ValueKind == JsonValueKind.Number)
                result.RetentionDays = Math.Clamp(retention.GetInt32(), 1, 30);

            if (root.TryGetProperty("GlobalMaxSizeMB", out var maxSize)
                && maxSize.ValueKind == JsonValueKind.Number)
                result.MaxTotalSizeMB = Math.Clamp(maxSize.GetInt32(), 10, 2000);

            if (root.TryGetProperty("AutoSendReports", out var auto)
                && (auto.ValueKind == JsonValueKind.True || auto.ValueKind == JsonValueKind.False))
                result.AutoSendReports = auto.GetBoolean();

            if (root.TryGetProperty("NeverSendReports", out var never)
                && (never.ValueKind == JsonValueKind.True || never.ValueKind == JsonValueKind.False))
                result.NeverSendReports = never.GetBoolean();

            if (root.TryGetProperty("DestinationUrl", out var dest)
                && dest.ValueKind == JsonValueKind.String)
                result.DestinationUrl = dest.GetString();

            if (root.TryGetProperty("ModuleOverrides", out var overrides)
                && overrides.ValueKind == JsonValueKind.Object)
            {
                var areas = new List<string>();
                foreach (var prop in overrides.EnumerateObject())
                {
                    // Non-object entries are skipped rather than failing the whole upgrade.
                    if (prop.Value.ValueKind != JsonValueKind.Object) continue;

                    // Disabled overrides and any minimum level other than Verbose carry no boost.
                    if (prop.Value.TryGetProperty("EnableLogging", out var enabled)
                        && enabled.ValueKind == JsonValueKind.False)
                        continue;

                    // An override with no EnableLogging property counts as enabled.
                    if (!TryReadLevelNumber(prop.Value, "MinimumLevel", out var minLevel) || minLevel != 0)
                        continue;

                    // The Contains check keeps each area once, even when several legacy module
                    // names resolve to it.
                    var area = LogAreas.Resolve(prop.Name).ToString();
                    if (!areas.Contains(area))
                        areas.Add(area);
                }
                // Only replaced when ModuleOverrides is an object; otherwise BoostedAreas keeps
                // its default.
                result.BoostedAreas = areas;
            }
        }
        catch (Exception)
        {
            // Malformed legacy content: fall through to defaults, rewritten in the new shape.
        }

        // Runs after the catch, so a partly read result is range-checked as well.
        result.Clamp();
        return result;
    }

    /// <summary>
    /// Reads a legacy level that is stored either as a number (<c>0</c> = Verbose) or as a
    /// name (<c>"Verbose"</c>, <c>"Warning"</c>, <c>"Error"</c>, <c>"Critical"</c>, any case).
    /// Returns false when the property is missing or unrecognized.
    /// </summary>
    private static bool TryReadLevelNumber(JsonElement obj, string property, out int level)
    {
        level = -1;
        if (!obj.TryGetProperty(property, out var el))
            return false;

        if (el.ValueKind == JsonValueKind.Number)
        {
            // Numbers are not checked against 0–3. A non-integer throws to the caller's catch.
            level = el.GetInt32();
            return true;
        }
        if (el.ValueKind == JsonValueKind.String)
        {
            // Callers only compare the result with 0. The values 1–3 merely mark a recognized
            // non-Verbose name.
            switch ((el.GetString() ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "verbose": level = 0; return true;
                case "warning": level = 1; return true;
                case "error": level = 2; return true;
                case "critical": level = 3; return true;
                default: return false;
            }
        }
        return false;
    }
}
