using System;
using System.Threading;
using System.Threading.Tasks;
using HangarControl.Diagnostics.Services;
using HangarControl.Diagnostics.Models;
namespace HangarControl.Services
{
    /// <summary>
    /// Switches the active profile on EVERY runtime so controls that belong to
    /// different hangers follow the selected profile together. The runtimes
    /// discover assigned devices per-hanger profile, so this is the single
    /// coordination point instead of each call site knowing which runtime
    /// serves the profile's hanger.
    /// Safe to call repeatedly; rapid switches are serialized and only the last one wins.
    /// </summary>
    public static class ProfileSwitchService
    {
        /// <summary>
        /// Lets only one switch run at a time; later requests queue here on thread-pool threads.
        /// </summary>
        private static readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Request counter. A queued switch runs only if no newer request arrived while it waited.
        /// For example, calls 1, 2 and 3 in quick succession: while 1 runs, 2 wakes to find the
        /// counter at 3 and skips.
        /// </summary>
        private static int _version;

        /// <summary>
        /// Isolates each device family, so one that throws is logged and the rest still switch.
        /// </summary>
        private static void Run(string what, Action action)
        {
            try { action(); }
            catch (Exception ex) { App.Logger?.LogWarning("ProfileSwitchService", "PSW-W001", $"{what} did not switch profile: {ex.Message}"); }
        }
    public static void SwitchAll(Guid profileId, Action onDone = null, bool setActiveWhenStopped = false)
        {
            // Returns without invoking onDone, as the stopped-runtime path below also does.
            if (profileId == Guid.Empty) return;

            // Global runtime stopped: skip the whole switch, but still persist the
            // active profile when the caller asked for it.
            if (!GlobalInputRuntime.Instance.IsRunning)
            {
                if (setActiveWhenStopped)
                    GlobalInputRuntime.Instance.SetActiveProfile(profileId);
                return;
            }

            // Numbered before queueing, so a later call supersedes this one even if it has not
            // reached the gate yet.
            var ver = Interlocked.Increment(ref _version);
            // Fire-and-forget: the caller returns before any device switches, and onDone is the
            // only completion signal.
            _ = Task.Run(async () =>
            {
                await _gate.WaitAsync().ConfigureAwait(false);
                try
                {
                    if (ver != Volatile.Read(ref _version)) return;

                    // Global first so runtime-specific profiles stay in charge after.
                    GlobalInputRuntime.Instance.SetActiveProfile(profileId);
                    Run("MIDI", () => HangarControl.Services.Midi.MidiRuntime.Instance.SwitchProfile(profileId));
                    Run("Knobster", () => HangarControl.Services.Knobster.KnobsterRuntime.Instance.SwitchProfile(profileId));
                    Run("Keyboard", () => HangarControl.Services.Keyboard.KeyboardRuntime.Instance.SwitchProfile(profileId));
                    Run("Dedicated encoders", () => HangarControl.Services.DedicatedEncoders.DedicatedEncoderRuntime.Instance.SwitchProfile(profileId));
                    Run("Logitech Radio Panel", () => HangarControl.Services.Input.LogitechRadioPanelRuntime.Instance.StartForProfile(profileId));
                    Run("Logitech Multi Panel", () => HangarControl.Services.Input.LogitechMultiPanelRuntime.Instance.StartForProfile(profileId));
                    Run("Logitech Switch Panel", () => HangarControl.Services.Input.LogitechSwitchPanelRuntime.Instance.StartForProfile(profileId));
                    Run("Logitech FIP", () => HangarControl.Services.Input.LogitechFipRuntime.Instance.StartForProfile(profileId));
                    Run("WinWing", () => HangarControl.Services.WinWing.WinWingRuntime.Instance.StartForProfile(profileId));
                    Run("WinWing MCDU", () => HangarControl.Services.WinWing.WinWingMcduRuntime.Instance.StartForProfile(profileId));
                    Run("Bravo", () => HangarControl.Services.HoneycombBravo.BravoRuntime.Instance.StartForProfile(profileId));
                    Run("WingFlex FCU CUBE", () => HangarControl.Services.WingFlex.WingFlexFcuCubeRuntime.Instance.StartForProfile(profileId));
                    Run("WingFlex RMP", () => HangarControl.Services.WingFlex.WingFlexRmpRuntime.Instance.StartForProfile(profileId));
                    Run("WingFlex DAP 500", () => HangarControl.Services.WingFlex.WingFlexDap500Runtime.Instance.StartForProfile(profileId));
                    Run("Touch Panel", () => HangarControl.Services.TouchPanel.TouchPanelRuntime.Instance.StartForProfile(profileId));
                }
                catch (Exception ex)
                {
                    // Run swallows per-device errors, so this mostly catches a throw from the
                    // global SetActiveProfile; the devices after it are then left unswitched.
                    HcLog.Trace(nameof(ProfileSwitchService), $"[ProfileSwitch] Profile switch failed: {ex.Message}");
                }
                finally
                {
                    // Released before the callback, so a slow onDone cannot hold up the next
                    // queued switch.
                    _gate.Release();
                    // Runs after every gated attempt, including superseded and failed ones, on a
                    // thread-pool thread.
                    try { onDone?.Invoke(); } catch { /* best-effort */ }
                }
            });
        }
    }
}
