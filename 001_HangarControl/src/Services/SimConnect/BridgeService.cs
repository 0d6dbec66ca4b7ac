using System;
using System.Threading.Tasks;
using HangarControl.Diagnostics.Services;
using HangarControl.Services.SimConnect;

namespace HangarControl.Services
{
    /// <summary>
    /// The program-wide way into the in-sim WASM bridge: one shared HcLVarBridge, created on first
    /// use and kept for the session. The bridge opens its own SimConnect connection only while the
    /// main one is up. Reads that fail or time out come back as NaN; writes come back as false.
    /// </summary>
    public static class BridgeService
    {
        private const string MODULE_ID = "BridgeService";

        private static readonly object _lock = new();
        // SimMonitorWindow reads this field by name through reflection.
        private static HcLVarBridge? _bridge;

        private static HcLVarBridge Bridge
        {
            get
            {
                lock (_lock)
                    return _bridge ??= new HcLVarBridge();
            }
        }

        /// <summary>True while the main SimConnect link is up, which the bridge needs to open.</summary>
        public static bool IsReady => SimConnectService.Instance.IsConnected;

        /// <summary>Opens the bridge in the background so the first command does not wait for it.</summary>
        public static void WarmUp() => Task.Run(() =>
        {
            try { Bridge.Warm(); }
            catch (Exception ex) { HcLog.Trace(MODULE_ID, $"[Bridge] Warm-up failed: {ex.Message}"); }
        });

        public static async Task<double> GetAsync(string name, int timeoutMs = 1500)
        {
            try
            {
                return await Bridge.GetNumberAsync(name, timeoutMs).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                HcLog.Trace(MODULE_ID, $"[Bridge] Read {name} failed: {ex.Message}");
                return double.NaN;
            }
        }

        public static Task<bool> SetAsync(string name, double value) =>
            Guard(() => Bridge.SetNumberAsync(name, value), "SET " + name);

        public static void SetFireAndForget(string name, double value)
        {
            try { Bridge.SetNumberFireAndForget(name, value); }
            catch (Exception ex) { HcLog.Trace(MODULE_ID, $"[Bridge] SET {name} failed: {ex.Message}"); }
        }

        public static Task<bool> TriggerHAsync(string hEventName, double value = 1.0) =>
            Guard(() => Bridge.TriggerHEventAsync(hEventName, value), "H:" + hEventName);

        public static Task<bool> TriggerHEventAsync(string hEventName, double value = 1.0) =>
            TriggerHAsync(hEventName, value);

        public static Task<bool> TriggerBEventAsync(string eventName, double? value = null) =>
            Guard(() => Bridge.TriggerBEventAsync(eventName, value), "B:" + eventName);

        /// <summary>With a value the event carries it; without one it fires bare.</summary>
        public static Task<bool> TriggerBEventWithParamsAsync(string eventName, double? value) =>
            TriggerBEventAsync(eventName, value);

        public static Task<bool> SetBVarAsync(string bVarName, double value = 1.0) =>
            Guard(() => Bridge.SetBVarAsync(bVarName, value), "B:" + bVarName);

        public static Task<bool> ExecuteRpnAsync(string rpnCode, int timeoutMs = 1500) =>
            Guard(() => Bridge.ExecuteRpnAsync(rpnCode, timeoutMs), "RPN " + rpnCode);

        private static async Task<bool> Guard(Func<Task<bool>> call, string what)
        {
            try
            {
                return await call().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                HcLog.Trace(MODULE_ID, $"[Bridge] {what} failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// A handle for a stretch of bridge use (a polling pass, a monitor refresh). The shared
        /// bridge stays open for the session, so releasing a lease has nothing to close.
        /// </summary>
        public static Lease AcquireLease() => new();

        public sealed class Lease : IDisposable
        {
            public Task<double> GetAsync(string name, int timeoutMs = 1500) => BridgeService.GetAsync(name, timeoutMs);
            public Task<double> GetBVarAsync(string name, int timeoutMs = 1500) => BridgeService.GetAsync(name, timeoutMs);

            public void Dispose() { }
        }
    }
}
