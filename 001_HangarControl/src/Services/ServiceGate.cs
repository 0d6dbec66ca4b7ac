/*
 * Decides whether simulator-facing work may proceed. IsRunning combines a manual override with the
 * global input runtime's state and withholds true for about 200 ms after each observed start. A
 * simulator type string, taken from a profile's hangar or set directly, selects which simulator
 * checks pass: the Configured checks depend on the type alone, and the Enabled checks also require
 * IsRunning.
 */
using System;
using System.Linq;
using HangarControl.Diagnostics.Services;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Interfaces;
namespace HangarControl.Services
{
    public static class ServiceGate
    {
        private const string MODULE_ID = nameof(ServiceGate);
        /// <summary>
        /// Read once when the class is initialized. If App.Logger is still null at that moment,
        /// this class logs nothing afterwards.
        /// </summary>
        private static readonly ILogService? _logger = App.Logger;

        private static volatile bool _overrideRunning = false;
        private static volatile string _activeSimulatorType = "msfs";

        /// <summary>
        /// Warm-up window after the runtime flips Stopped→Running, during which IsRunning reports false.
        /// </summary>
        private static readonly long _startupSuppressTicks = (long)(System.Diagnostics.Stopwatch.Frequency * 0.2);
        /// <summary>
        /// Timestamp of the last Stopped→Running transition (0 = not yet).
        /// </summary>
        private static long _lastRuntimeStartTicks = 0;
        /// <summary>
        /// Cached last observed runtime running state, used only to detect the Stopped→Running transition.
        /// </summary>
        private static bool _wasRuntimeRunning = false;

        public static bool IsRunning
        {
            get
            {
                // The override returns true before the runtime is read. This skips both the
                // runtime check and the warm-up window and leaves the transition state untouched.
                if (_overrideRunning) return true;

                bool running;
                try { running = GlobalInputRuntime.Instance.IsRunning; } catch (Exception ex)
                {
                    _logger?.LogError(MODULE_ID, "SGTE-E100", "Error checking runtime status", ex);
                    // Clearing the flag means the next successful read that finds the runtime
                    // running is treated as a fresh start and opens a new warm-up window.
                    _wasRuntimeRunning = false;
                    return false;
                }

                if (!running)
                {
                    _wasRuntimeRunning = false;
                    _lastRuntimeStartTicks = 0;
                    return false;
                }

                var now = System.Diagnostics.Stopwatch.GetTimestamp();
                // The window opens at the first read that sees the runtime running after a read
                // that saw it stopped or failed, not at the moment the runtime itself started. A
                // stop and restart between two reads opens no window.
                if (!_wasRuntimeRunning)
                {
                    // Genuine Stopped→Running transition: open the warm-up window.
                    _wasRuntimeRunning = true;
                    _lastRuntimeStartTicks = now;
                    _logger?.LogVerbose(MODULE_ID, "SGTE-STARTUP", "Runtime started; suppressing outputs during warm-up window");
                    return false;
                }

                // With a Stopwatch frequency of 10,000,000 ticks per second, the window is
                // 2,000,000 ticks. Reads within 200 ms of the recorded start return false, and
                // later ones return true.
                if (_lastRuntimeStartTicks != 0 && (now - _lastRuntimeStartTicks) < _startupSuppressTicks)
                {
                    // Inside the ≤200 ms warm-up window after a fresh start: don't draw/transport.
                    return false;
                }

                return true;
            }
        }

        public static string ActiveSimulatorType => _activeSimulatorType;

        /// <summary>
        /// An empty type counts as MSFS only here and in IsSimConnectConfigured. "custom" satisfies
        /// every simulator check, and all comparisons match the stored string exactly.
        /// </summary>
        public static bool IsSimConnectEnabled => IsRunning && (string.IsNullOrEmpty(_activeSimulatorType) || _activeSimulatorType == "msfs" || _activeSimulatorType == "custom");
        /// <summary>
        /// The Configured properties look only at the simulator type, while the Enabled ones also
        /// require IsRunning and so wait out the warm-up.
        /// </summary>
        public static bool IsSimConnectConfigured => string.IsNullOrEmpty(_activeSimulatorType) || _activeSimulatorType == "msfs" || _activeSimulatorType == "custom";
        public static bool IsDcsEnabled => IsRunning && (_activeSimulatorType == "dcs" || _activeSimulatorType == "custom");
        public static bool IsDcsOutputAllowed
        {
            get
            {
                if (IsDcsEnabled) return true;
                if (!IsRunning) return false;
                // Beyond the configured type, DCS output is also allowed while running whenever
                // the DCS control service reports a connection. An exception there counts as not
                // allowed.
                try { return HangarControl.Services.DCS.DcsControlService.Instance.IsConnected; }
                catch { return false; }
            }
        }
        public static bool IsDcsConfigured => _activeSimulatorType == "dcs" || _activeSimulatorType == "custom";
        public static bool IsXPlaneEnabled => IsRunning && (_activeSimulatorType == "xplane" || _activeSimulatorType == "custom");
        public static bool IsXPlaneConfigured => _activeSimulatorType == "xplane" || _activeSimulatorType == "custom";
        public static bool IsAtsEnabled => IsRunning && (_activeSimulatorType == "ats" || _activeSimulatorType == "custom");
        public static bool IsAtsConfigured => _activeSimulatorType == "ats" || _activeSimulatorType == "custom";

        public static void UpdateSimulatorType(Guid profileId)
        {
            try
            {
                _logger?.LogVerbose(MODULE_ID, "SGTE-100", $"Updating simulator type for profile {profileId}");
                
                // Loads the whole profile store on each call to find the profile's hangar. A
                // missing profile, a missing hangar, or any exception sets "msfs", and a hangar
                // with an empty type also yields "msfs".
                var store = new ProfileStore();
                var data = store.Load();

                var profile = data.Profiles.FirstOrDefault(p => p.Id == profileId);
                if (profile == null)
                {
                    _logger?.LogWarning(MODULE_ID, "SGTE-W100", $"Profile not found: {profileId}, defaulting to MSFS");
                    _activeSimulatorType = "msfs";
                    HcLog.Trace(MODULE_ID, "[ServiceGate] Updated simulator type to: msfs (profile not found)");
                    return;
                }

                var hanger = data.Hangers.FirstOrDefault(h => h.Id == profile.HangerId);
                if (hanger == null)
                {
                    _logger?.LogWarning(MODULE_ID, "SGTE-W101", $"Hangar not found for profile: {profileId}, defaulting to MSFS");
                    _activeSimulatorType = "msfs";
                    HcLog.Trace(MODULE_ID, "[ServiceGate] Updated simulator type to: msfs (hangar not found)");
                    return;
                }

                var type = string.IsNullOrEmpty(hanger.SimulatorType) ? "msfs" : hanger.SimulatorType;
                _activeSimulatorType = type;
                _logger?.LogInfo(MODULE_ID, "SGTE-101", $"Simulator type updated to: {_activeSimulatorType}");
                HcLog.Trace(MODULE_ID, $"[ServiceGate] Updated simulator type to: {_activeSimulatorType}");
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "SGTE-E101", "Error updating simulator type", ex);
                HcLog.Trace(MODULE_ID, $"[ServiceGate] Error updating simulator type: {ex.Message}");
                _activeSimulatorType = "msfs";
            }
        }

        public static void SetOverride(bool running)
        {
            // True makes IsRunning report true regardless of the runtime. False restores the
            // normal runtime check with its warm-up behaviour.
            _overrideRunning = running;
            _logger?.LogVerbose(MODULE_ID, "SGTE-200", $"Service gate override set to: {running}");
        }

        public static void SetSimulatorTypeOverride(string simulatorType)
        {
            // Null becomes "msfs", but an empty string is stored as given. The SimConnect checks
            // treat an empty string as MSFS, and every other simulator check rejects it.
            _activeSimulatorType = simulatorType ?? "msfs";
            _logger?.LogVerbose(MODULE_ID, "SGTE-201", $"Simulator type override set to: {_activeSimulatorType}");
        }
    }
}
