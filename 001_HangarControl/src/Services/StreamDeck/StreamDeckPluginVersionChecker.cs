using System.IO;
using System.Text.Json;
using System.Windows;
using HangarControl.Diagnostics.Models;
using HangarControl.Helpers;
using HangarControl.Views;

namespace HangarControl.Services.StreamDeck;

/// <summary>
/// Checks whether the installed Stream Deck plugin version matches the version
/// HangarControl expects, and notifies the user on startup if updating is recommended.
/// </summary>
public static class StreamDeckPluginVersionChecker
{
    private const string MODULE_ID = "SDPluginCheck";

    /// <summary>
    /// The plugin version shipped alongside this build of HangarControl.
    /// </summary>
    public const string ExpectedPluginVersion = "3.8.12";

    /// <summary>
    /// The plugin counts as installed only if this exact folder exists. Whether it holds a manifest
    /// is checked later.
    /// </summary>
    private const string PLUGIN_FOLDER_NAME = "com.nortalin.hangarcontrol.sdPlugin";

    /// <summary>
    /// Reads the installed plugin version from disk and returns whether it is
    /// behind <see cref="ExpectedPluginVersion"/>.
    /// Returns null if the plugin is not installed or the version could not be read.
    /// </summary>
    public static bool? CheckPluginVersion()
    {
        // Any failure, such as an unreadable file, malformed JSON or a non-string Version, returns
        // null like "not installed", so startup shows no dialog because of it.
        try
        {
            var pluginPath = GetInstalledPluginPath();
            if (pluginPath is null)
            {
                App.Logger?.LogVerbose(MODULE_ID, "SDVC-001", "Stream Deck plugin not installed — skipping version check");
                return null;
            }

            var manifestPath = Path.Combine(pluginPath, "manifest.json");
            if (!File.Exists(manifestPath))
            {
                App.Logger?.LogWarning(MODULE_ID, "SDVC-002", $"Plugin folder exists but no manifest.json: {pluginPath}");
                return null;
            }

            var json = File.ReadAllText(manifestPath);
            using var doc = JsonDocument.Parse(json);
            // The property lookup is case-sensitive, so a key spelled "version" reads as missing.
            var installedVersion = doc.RootElement.TryGetProperty("Version", out var vProp)
                ? vProp.GetString()
                : null;

            if (string.IsNullOrEmpty(installedVersion))
            {
                App.Logger?.LogWarning(MODULE_ID, "SDVC-003", "Could not read Version from plugin manifest.json");
                return null;
            }

            // Treat identical version as up-to-date.
            // Only flag as outdated when installed is strictly less than expected.
            bool outdated = !string.Equals(installedVersion, ExpectedPluginVersion, StringComparison.OrdinalIgnoreCase)
                         && IsVersionLessThan(installedVersion, ExpectedPluginVersion);
            App.Logger?.LogVerbose(
                MODULE_ID, "SDVC-004",
                $"SD Plugin version check: installed={installedVersion}, expected={ExpectedPluginVersion}, outdated={outdated}");
            // Example: installed 3.8 against 3.8.12 compares 3,8,0 with 3,8,12 and returns true.
            // 3.9.0 returns false.
            return outdated;
        }
        catch (Exception ex)
        {
            App.Logger?.LogVerbose(MODULE_ID, "SDVC-005", $"Plugin version check error: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Shows a user-facing update recommendation if the installed plugin is outdated.
    /// </summary>
    public static void NotifyIfOutdated()
    {
        var outdated = CheckPluginVersion();
        // Both null and false show nothing. Only a confirmed older version reaches the dialog.
        if (outdated != true) return;

        var owner = DialogOwner.Top();
        CustomMessageBox.Show(
            owner,
            $"Your Stream Deck plugin is out of date.\n\n" +
            $"HangarControl ships with plugin version {ExpectedPluginVersion}.\n" +
            $"Please reinstall the plugin from Settings → Stream Deck Plugin.\n\n" +
            $"New features and fixes may not work until the plugin is updated.",
            "Stream Deck Plugin Update Available",
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Asterisk);
    }

    /// <summary>Returns the installed plugin version string, or null if not installed.</summary>
    public static string? GetInstalledPluginVersion()
    {
        // Unlike CheckPluginVersion, an empty Version string is returned as is, not turned into
        // null.
        try
        {
            var pluginPath = GetInstalledPluginPath();
            if (pluginPath is null) return null;

            var manifestPath = Path.Combine(pluginPath, "manifest.json");
            if (!File.Exists(manifestPath)) return null;

            var json = File.ReadAllText(manifestPath);
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty("Version", out var vProp) ? vProp.GetString() : null;
        }
        catch (Exception ex)
        {
            App.Logger?.LogVerbose(MODULE_ID, "SDVC-006", $"Could not read installed plugin version: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// A null version gives false: the equality test fails, and IsVersionLessThan's catch returns
    /// false.
    /// </summary>
    public static bool IsInstalledVersionOutdated(string? installedVersion) =>
        !string.Equals(installedVersion, ExpectedPluginVersion, StringComparison.OrdinalIgnoreCase)
        && IsVersionLessThan(installedVersion, ExpectedPluginVersion);

    /// <summary>
    /// Returns the full path to the installed Stream Deck plugin folder,
    /// or null if it does not exist.
    /// </summary>
    private static string? GetInstalledPluginPath()
    {
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var pluginPath  = Path.Combine(programData, "Elgato", "StreamDeck", "Plugins", PLUGIN_FOLDER_NAME);
        return Directory.Exists(pluginPath) ? pluginPath : null;
    }

    /// <summary>
    /// Numeric version comparison: returns true when <paramref name="installed"/> is
    /// strictly less than <paramref name="expected"/>. Missing or non-numeric parts
    /// count as zero.
    /// </summary>
    private static bool IsVersionLessThan(string? installed, string expected)
    {
        try
        {
            // A null installed throws here, and the catch turns that into false.
            var parts  = installed!.Split('.');
            var want   = expected.Split('.');
            int count  = Math.Max(parts.Length, want.Length);
            for (int i = 0; i < count; i++)
            {
                int a = i < parts.Length && int.TryParse(parts[i], out var pi)  ? pi  : 0;
                int b = i < want.Length  && int.TryParse(want[i],  out var pw)  ? pw  : 0;
                if (a < b) return true;
                if (a > b) return false;
            }
            return false; // equal
        }
        catch
        {
            return false;
        }
    }
}
