/*
 * Loads and saves the Quick Launch configuration as indented JSON in a file under the user's
 * application data folder, and tracks which Quick Launch profile is selected. Load always returns
 * a config and never null, while Save writes through a temporary file and retries transient
 * failures. SetSelectedProfile re-reads the file and writes it back with only the selected id
 * changed.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using HangarControl.Models;
using HangarControl;
using HangarControl.Diagnostics.Services;
using HangarControl.Diagnostics.Models;
namespace HangarControl.Services
{
    /// <summary>
    /// Quick Launch config persistence.
    /// Stored as its own file (quicklaunch.json) next to profiles.json: writing it
    /// through ProfileStore.Save would drop every Quick Launch-only key on round-trip.
    /// </summary>
    public sealed class QuickLaunchStore
    {
        private static readonly string ConfigRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "HangarControl");
        private static readonly string QuickLaunchFile = Path.Combine(ConfigRoot, "quicklaunch.json");
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

        /// <summary>
        /// A missing file, a JSON null, or any read or parse exception all end in a new default
        /// QuickLaunchConfig. Callers therefore cannot tell a corrupt file from an absent one.
        /// </summary>
        public QuickLaunchConfig Load()
        {
            try
            {
                if (File.Exists(QuickLaunchFile))
                {
                    var config = JsonSerializer.Deserialize<QuickLaunchConfig>(File.ReadAllText(QuickLaunchFile), JsonOptions);
                    if (config != null)
                        return config;
                }
            }
            catch (Exception ex)
            {
                HcLog.Trace(nameof(QuickLaunchStore), $"[QuickLaunchStore] Failed to load: {ex.Message}");
            }

            return new QuickLaunchConfig();
        }

        public void Save(QuickLaunchConfig config)
        {
            Directory.CreateDirectory(ConfigRoot);
            var json = JsonSerializer.Serialize(config, JsonOptions);

            // The text is written in full to the temporary file and then moved over the target. If
            // the write fails, the previous file is left intact rather than half-written.
            var tmp = QuickLaunchFile + ".tmp";
            const int maxAttempts = 3;
            // Only access and I/O errors are retried. The waits are 150 ms after the first failure
            // and 300 ms after the second, with none after the third. A final failure is logged
            // rather than thrown.
            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    File.WriteAllText(tmp, json);
                    File.Move(tmp, QuickLaunchFile, overwrite: true);
                    return;
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
                {
                    App.Logger?.LogWarning(nameof(QuickLaunchStore), "SAVE-RETRY", $"Save attempt {attempt}/{maxAttempts} failed: {ex.Message}");
                    if (attempt < maxAttempts)
                        System.Threading.Thread.Sleep(150 * attempt);
                }
            }

            App.Logger?.LogError(nameof(QuickLaunchStore), "SAVE-FAILED", "Save failed after all retries.");
        }

        /// <summary>
        /// Reads the file on every call. A null or empty id, or an id that matches no profile,
        /// falls back to the first profile, and an empty list gives null.
        /// </summary>
        public QuickLaunchProfile? GetSelectedProfile()
        {
            var config = Load();
            if (string.IsNullOrEmpty(config.SelectedProfileId))
                return config.Profiles.FirstOrDefault();

            return config.Profiles.FirstOrDefault(p => p.Id == config.SelectedProfileId)
                   ?? config.Profiles.FirstOrDefault();
        }

        /// <summary>
        /// Reads the file fresh before saving, so the other stored values are kept. If the existing
        /// file cannot be read, nothing is saved. A null id makes
        /// GetSelectedProfile fall back to the first profile.
        /// </summary>
        public void SetSelectedProfile(string? profileId)
        {
            // Load would turn an unreadable file into an empty default, which Save would then
            // write over the real file. TryLoadExisting returns false in that case instead.
            if (!TryLoadExisting(out var config))
                return;
            config.SelectedProfileId = profileId;
            Save(config);
        }

        private static bool TryLoadExisting(out QuickLaunchConfig config)
        {
            config = new QuickLaunchConfig();
            // A missing file counts as success with a fresh config, so the first selection creates
            // the file.
            if (!File.Exists(QuickLaunchFile))
                return true;
            try
            {
                config = JsonSerializer.Deserialize<QuickLaunchConfig>(File.ReadAllText(QuickLaunchFile), JsonOptions)
                         ?? new QuickLaunchConfig();
                return true;
            }
            catch (Exception ex)
            {
                HcLog.Trace(nameof(QuickLaunchStore), $"[QuickLaunchStore] Selection not saved, failed to load: {ex.Message}");
                return false;
            }
        }
    }
}
