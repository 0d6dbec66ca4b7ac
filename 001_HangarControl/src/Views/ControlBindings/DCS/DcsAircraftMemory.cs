using System;
using HangarControl.Services.Caching;

namespace HangarControl.Views.ControlBindings.DCS
{
    /// <summary>
    /// Persists the DCS aircraft chosen in the picker in the UI settings so a
    /// reopened picker can default to it.
    /// </summary>
    internal static class DcsAircraftMemory
    {
        /// <summary>Returns the remembered aircraft ID, or null when unset.</summary>
        public static string? Load()
        {
            try
            {
                // Any failure while reading the settings is treated as no remembered aircraft.
                return SettingsCache.Instance.GetUiSettings().LastDcsAircraftId;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Remembers the chosen aircraft (no-op when unchanged).</summary>
        public static void Save(string? aircraftId)
        {
            // Blank IDs are ignored, so this method never clears a stored aircraft.
            if (string.IsNullOrWhiteSpace(aircraftId))
                return;
            try
            {
                var cache = SettingsCache.Instance;
                var ui = cache.GetUiSettings();
                // An ID that differs only in case skips the write and keeps the stored casing.
                if (string.Equals(ui.LastDcsAircraftId, aircraftId, StringComparison.OrdinalIgnoreCase))
                    return;
                ui.LastDcsAircraftId = aircraftId;
                // Settings are written only when the ID has actually changed.
                cache.SaveUiSettings(ui);
            }
            catch (Exception ex)
            {
                // Best-effort: never let memory persistence break the picker.
                App.Logger?.LogVerbose("DcsPicker", "DCSP-AC-SAVE", $"Could not remember aircraft '{aircraftId}': {ex.Message}");
            }
        }
    }
}
