/*
 * Finds, downloads and starts program updates, and reports the running version.
 * CheckForUpdatesAsync gets the feed address from the settings through UpdateRollbackService and
 * reads an UpdateInfo from it. It compares the feed version with the running one after
 * ParseVersion cuts both to Major.Minor.Build, and a version the user skipped counts as no update
 * unless the feed marks it required. DownloadUpdateAsync streams the named package into a temp
 * folder and checks it, returning null on any failure; InstallUpdate then starts that file and
 * shuts the application down. One HttpClient serves the feed and the downloads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Services.Updates;

/// <summary>
/// The program's version, and updates: reads the update description (an UpdateInfo document) from
/// the address in the settings, downloads the package it names and starts its installer.
/// </summary>
public static class UpdateService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    /// <summary>
    /// Case-insensitive, so feed keys such as latestVersion bind to the UpdateInfo properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Full version, with build metadata after '+' when the build carries it.
    /// </summary>
    public static string GetCurrentVersion()
    {
        // Read from the file's version resource: the assembly's attribute list also names WPF
        // attribute types, which need not be loadable where this runs.
        var asm = typeof(UpdateService).Assembly;
        string? info = null;
        // An empty Location skips the file read, and any error there is ignored, so both fall
        // through to the assembly version.
        try { if (!string.IsNullOrEmpty(asm.Location)) info = FileVersionInfo.GetVersionInfo(asm.Location).ProductVersion; } catch { }
        return !string.IsNullOrWhiteSpace(info) ? info : asm.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    /// <summary>
    /// Major.Minor.Build.
    /// </summary>
    public static string GetCurrentVersionShort()
        => ParseVersion(GetCurrentVersion())?.ToString(3) ?? GetCurrentVersion();

    internal static Version? ParseVersion(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // e.g. " v2.4.1-beta+abc " is trimmed, loses its leading v and is cut at the first '-' or
        // '+', leaving "2.4.1".
        var core = text.Trim().TrimStart('v', 'V').Split('+', '-')[0];
        if (!Version.TryParse(core, out var v)) return null;
        return new Version(v.Major, v.Minor, Math.Max(0, v.Build));
    }

    public static async Task<UpdateCheckResult> CheckForUpdatesAsync()
    {
        var url = UpdateRollbackService.UpdateFeedUrl();
        // A blank address becomes an error result without any request being made.
        if (string.IsNullOrWhiteSpace(url))
            return new UpdateCheckResult { ErrorMessage = "No update server address is set." };
        try
        {
            var json = await Http.GetStringAsync(url);
            var info = JsonSerializer.Deserialize<UpdateInfo>(json, JsonOptions);
            var latest = ParseVersion(info?.LatestVersion);
            if (info == null || latest == null)
                return new UpdateCheckResult { ErrorMessage = "The update server's answer holds no version." };

            var current = ParseVersion(GetCurrentVersion());
            // An unreadable current version counts as older, so any parsable feed version is
            // offered.
            bool newer = current == null || latest > current;
            // Both sides are parsed before comparing, so "v2.5" in the skip file matches a feed
            // "2.5.0"; a required update ignores the skip.
            bool skipped = !info.IsRequired && ParseVersion(UpdateRollbackService.SkippedVersion()) == latest;
            HcLog.Info("UpdateService", "UPD-001", $"Update check: current {GetCurrentVersionShort()}, latest {info.LatestVersion}{(skipped ? " (skipped)" : "")}");
            // LatestUpdate is filled even when no update is offered, so callers can still show the
            // latest version.
            return new UpdateCheckResult { UpdateAvailable = newer && !skipped, LatestUpdate = info };
        }
        catch (Exception ex)
        {
            HcLog.Warning("UpdateService", "UPD-W001", $"Update check failed: {ex.Message}");
            // Network, timeout and JSON errors all end here as an error result instead of
            // escaping.
            return new UpdateCheckResult { ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// Downloads the package into the temp folder and checks its size and SHA-256 where the
    /// description gives them. Null when the download or a check fails.
    /// </summary>
    public static async Task<string?> DownloadUpdateAsync(UpdateInfo info, IProgress<int>? progress = null)
    {
        try
        {
            var folder = Path.Combine(Path.GetTempPath(), "HangarControl-Update");
            Directory.CreateDirectory(folder);
            // The name comes from the URL path; a path ending in '/' gives an empty name and the
            // MSI fallback below. A relative URL throws here and ends as null.
            var name = Path.GetFileName(new Uri(info.DownloadUrl).LocalPath);
            var target = Path.Combine(folder, string.IsNullOrEmpty(name) ? $"HangarControl-{info.LatestVersion}.msi" : name);

            // ResponseHeadersRead lets the body stream to disk rather than being held in memory
            // first.
            using (var response = await Http.GetAsync(info.DownloadUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                // Progress total: the server's length, else the feed's size, else 0, which keeps
                // progress at 0%.
                long total = response.Content.Headers.ContentLength ?? info.FileSizeBytes;
                await using var input = await response.Content.ReadAsStreamAsync();
                await using var output = File.Create(target);
                var buffer = new byte[81920];
                long done = 0;
                int read, lastPercent = -1;
                while ((read = await input.ReadAsync(buffer)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read));
                    done += read;
                    int percent = total > 0 ? (int)(done * 100 / total) : 0;
                    // Reports only when the whole percent changes, not for every 80 KB block.
                    if (percent != lastPercent) progress?.Report(lastPercent = percent);
                }
            }

            // Runs after the using block, so the output stream is closed before its length is
            // read.
            if (info.FileSizeBytes > 0 && new FileInfo(target).Length != info.FileSizeBytes)
                throw new IOException("The downloaded file has the wrong size.");
            if (!string.IsNullOrWhiteSpace(info.Checksum))
            {
                await using var check = File.OpenRead(target);
                // Hex in upper case; compared case-insensitively with the trimmed feed checksum.
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(check));
                if (!hash.Equals(info.Checksum.Trim(), StringComparison.OrdinalIgnoreCase))
                    throw new IOException("The downloaded file does not match its checksum.");
            }
            HcLog.Info("UpdateService", "UPD-002", $"Update {info.LatestVersion} downloaded to {target}");
            return target;
        }
        catch (Exception ex)
        {
            HcLog.Warning("UpdateService", "UPD-W002", $"Update download failed: {ex.Message}");
            // A failed check also lands here, and the rejected or partial file stays in the temp
            // folder.
            return null;
        }
    }

    /// <summary>
    /// Starts the installer (an MSI with the install type of the copy already installed) and
    /// closes HangarControl so its files can be replaced.
    /// </summary>
    public static void InstallUpdate(string filePath, Window owner)
    {
        ProcessStartInfo psi;
        if (filePath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
        {
            // A missing UpgradeCode is passed on as an empty string.
            var upgradeCode = MsiInfo.ReadProperty(filePath, "UpgradeCode") ?? "";
            var allUsers = MsiInfo.AllUsersArgFor(upgradeCode, out var detail);
            HcLog.Info("UpdateService", "UPD-003", $"Installing {filePath} ({detail})");
            // allUsers is appended with no separator, so it must be empty or begin with a space.
            psi = new ProcessStartInfo("msiexec.exe", $"/i \"{filePath}\" /passive{allUsers}") { UseShellExecute = true };
        }
        else
        {
            psi = new ProcessStartInfo(filePath) { UseShellExecute = true };
        }
        // The installer starts first; then the window and the application close so the running
        // program no longer holds its files.
        Process.Start(psi);
        owner.Close();
        Application.Current?.Shutdown();
    }
}
