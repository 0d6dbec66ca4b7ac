using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using HangarControl.Diagnostics.Interfaces;

namespace HangarControl.Services.Voice;

/// <summary>
/// Owns the voice-control settings file (%AppData%\HangarControl\voice-settings.json). Import/Load
/// return copies — callers normalize and mutate freely without a deep-copy ceremony.
/// </summary>
public static class VoiceSettingsStore
{
    private const string MODULE_ID = "VoiceSettingsStore";

    private static readonly ILogService _log = App.Logger;
    private static readonly object _lock = new();
    private static readonly JsonSerializerOptions s_json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// The single normalized instance. It is never returned directly, only cloned, so callers
    /// cannot mutate it.
    /// </summary>
    private static VoiceSettings _cached;

    private static string FilePath
    {
        get
        {
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HangarControl");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "voice-settings.json");
        }
    }

    /// <summary>Raised after a settings save (the client engine restarts on this). Subscribe directly.</summary>
    public static event System.Action<VoiceSettings> Changed;

    /// <summary>Loads settings (defaults when the file is missing or unreadable), normalized.</summary>
    public static VoiceSettings Load()
    {
        lock (_lock)
        {
            // Once cached, the file is not read again; an outside edit shows up only after a
            // restart.
            if (_cached != null) return _cached.Clone();

            var settings = new VoiceSettings();
            try
            {
                string path = FilePath;
                if (File.Exists(path))
                    settings = JsonSerializer.Deserialize<VoiceSettings>(ReadWithRetry(path), s_json)
                               ?? new VoiceSettings();
            }
            catch (Exception ex)
            {
                _log?.LogWarning(MODULE_ID, "VSET-W001", "Voice settings unreadable, using defaults", ex);
                settings = new VoiceSettings();
            }

            settings.Normalize();
            _cached = settings;
            return settings.Clone();
        }
    }

    /// <summary>Persists settings atomically and raises <see cref="Changed"/>.</summary>
    public static void Save(VoiceSettings settings)
    {
        // Normalizing a clone leaves the caller's object untouched. This runs before taking the
        // lock.
        VoiceSettings normalized = settings.Clone();
        normalized.Normalize();

        lock (_lock)
        {
            try { AtomicFile.WriteAllText(FilePath, JsonSerializer.Serialize(normalized, s_json)); }
            catch (Exception ex) { _log?.LogError(MODULE_ID, "VSET-E001", "Failed to save voice settings", ex); }
            // The cache takes the new values even when the write failed, so this session uses them
            // while the file keeps the old ones.
            _cached = normalized;
        }

        // Raised after the lock is released, with each call getting its own copy. A throwing
        // handler is swallowed and does not undo the save, but it stops the handlers after it.
        try { Changed?.Invoke(normalized.Clone()); } catch { }
    }

    // File Control or an editor rewriting the file can briefly lock it — retry before falling back.
    private static string ReadWithRetry(string path)
    {
        // Five attempts: i 0–3 sleep 150 ms after an IOException, i 4 rethrows, giving at most
        // about 600 ms of waiting. Other exceptions are not retried, and Load turns any failure
        // into defaults.
        for (int i = 0; ; i++)
        {
            try { return File.ReadAllText(path); }
            catch (IOException) when (i < 4) { System.Threading.Thread.Sleep(150); }
        }
    }
}
