/*
 * Loads and saves the DAP 500 settings of one profile as indented JSON in the profile folder.
 * Loading falls back to defaults when the file is missing, empty or unreadable. Defaults bind the
 * autopilot mode lights to SimVars. LedKeys fixes which bit of the two LED bytes each binding
 * drives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace HangarControl.Services.WingFlex
{
    // Settings for the DAP 500 panel, per profile, in wingflex_dap500.json in
    // the profile folder.
    //
    // Uses the LedBinding shape of the FCU cube panel and the same led: keys.
    public sealed class WingFlexDap500Store
    {
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        // The DAP 500's 2 bytes of LEDs, in bit order, and the FCU-style keys
        // the bindings use for each of them.
        public static readonly string[] LedKeys =
        {
            "led:apr", "led:nav", "led:trk", "led:hdg", "led:ap", "led:fd",
            "led:lvl", "led:yd", "led:ias", "led:vnav", "led:vs", "led:alt"
        };

        public sealed class Dap500State
        {
            public bool Enabled { get; set; } = true;
            public int Brightness { get; set; } = 100; // 0 to 100 percent
            public Dictionary<string, WingFlexFcuCubeBindingsStore.LedBinding> LedBindings { get; set; }
                = new(StringComparer.OrdinalIgnoreCase);

            // Encoder acceleration, keyed by the encoder's clockwise button number.
            public Dictionary<string, Input.EncoderClickAccel> KnobAccel { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        }

        public Dap500State Load(Guid profileId)
        {
            string path = GetFilePath(profileId);
            // A missing file gives the defaults: enabled, full brightness and ten SimVar bindings.
            if (!File.Exists(path)) return CreateDefaultState();
            try
            {
                var state = JsonSerializer.Deserialize<Dap500State>(File.ReadAllText(path), JsonOptions);
                if (state == null) return CreateDefaultState();
                // The deserializer builds dictionaries with the default comparer, so they are
                // rebuilt case-insensitive, and a null map becomes empty.
                state.LedBindings = new Dictionary<string, WingFlexFcuCubeBindingsStore.LedBinding>(
                    state.LedBindings ?? new(), StringComparer.OrdinalIgnoreCase);
                // Out-of-range values from a hand-edited file are pulled back, so 150 becomes 100
                // and -5 becomes 0.
                state.Brightness = Math.Clamp(state.Brightness, 0, 100);
                state.KnobAccel = new Dictionary<string, Input.EncoderClickAccel>(
                    state.KnobAccel ?? new(), StringComparer.OrdinalIgnoreCase);
                return state;
            }
            catch (Exception ex)
            {
                HangarControl.Diagnostics.Interfaces.ILogService? log = App.Logger;
                if (log != null) log.LogWarning("WingFlexDap500Store", "WFD-001", $"Could not read DAP 500 settings, using defaults: {ex.Message}");

                // Any read or parse error is logged as a warning and never thrown to the caller.
                return CreateDefaultState();
            }
        }

        // Default bindings: the autopilot mode lights from their SimVars.
        public static Dap500State CreateDefaultState()
        {
            var s = new Dap500State();
            // Each default LED reads its SimVar in bool units against a threshold of 0.5, so a
            // reading of 1 lights it and 0 leaves it dark.
            void Led(string key, string simVar) => s.LedBindings[key] = new WingFlexFcuCubeBindingsStore.LedBinding
            {
                TargetKey = key, SourceType = "SimVar", SourceName = simVar,
                Units = "bool", Threshold = 0.5
            };
            Led("led:ap", "AUTOPILOT MASTER");
            Led("led:fd", "AUTOPILOT FLIGHT DIRECTOR ACTIVE");
            Led("led:yd", "AUTOPILOT YAW DAMPER");
            Led("led:lvl", "AUTOPILOT WING LEVELER");
            Led("led:hdg", "AUTOPILOT HEADING LOCK");
            // led:trk, led:vnav and led:vs... are not all bound here; led:trk and led:vnav get no
            // default binding and stay off until configured.
            Led("led:nav", "AUTOPILOT NAV1 LOCK");
            Led("led:apr", "AUTOPILOT APPROACH HOLD");
            Led("led:alt", "AUTOPILOT ALTITUDE LOCK");
            Led("led:vs", "AUTOPILOT VERTICAL HOLD");
            Led("led:ias", "AUTOPILOT FLIGHT LEVEL CHANGE");
            return s;
        }

        public void Save(Guid profileId, Dap500State state)
        {
            try
            {
                string path = GetFilePath(profileId);
                // The profile folder may not exist yet, so it is created before the write.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                AtomicFile.WriteAllText(path, JsonSerializer.Serialize(state, JsonOptions));
            }
            catch (Exception ex)
            {
                HangarControl.Diagnostics.Interfaces.ILogService? log = App.Logger;
                // Save failures are logged as errors and never thrown, so the caller cannot tell
                // that the write failed.
                if (log != null) log.LogError("WingFlexDap500Store", "WFD-002", $"Could not save DAP 500 settings: {ex.Message}");
            }
        }

        private static string GetFilePath(Guid profileId)
            => Path.Combine(StoragePaths.GetProfileFolder(profileId), "wingflex_dap500.json");
    }
}
