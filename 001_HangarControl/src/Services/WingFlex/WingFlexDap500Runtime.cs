/*
 * Drives the lights of a DAP 500 HID panel for the active profile. StartForProfile loads the
 * profile's settings and, when the panel is in the profile and enabled, starts a 100 ms timer.
 * Each tick opens the device if needed, re-subscribes SimVars, builds two LED bitmask bytes from
 * the bindings and sends them with a brightness as a feature report. LVar values are fetched after
 * each tick by a background poll into a cache that the next tick reads. All device state is
 * guarded by _gate, and the LVar cache by _lvarGate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using HidSharp;
using SvcCache = HangarControl.Services.Caching.DeviceConfigCache;

namespace HangarControl.Services.WingFlex
{
    public sealed class WingFlexDap500Runtime : IDisposable
    {
        public const int Vid = 0xC687;
        public const int Pid = 0xB216;
        private const string MODULE_ID = "WingFlexDap500Runtime";
        private Timer? _timer;
        private HidStream? _stream;
        private byte[]? _lastSent;
        private long _lastSendTicks;
        private long _lastOpenAttemptTicks;
        private long _lastSubscribeTicks;
        /// <summary>
        /// Set to 1 while an LVar poll is in flight and back to 0 when it ends, so overlapping
        /// ticks never start a second poll.
        /// </summary>
        private int _lvarPolling;
        private bool _disposed, _active, _driving;
        private readonly object _gate = new object();
        private const int TickMs = 100, KeepAliveMs = 1000, ReopenMs = 5000, ResubscribeMs = 5000;
        private readonly Dictionary<string, double> _lvarCache = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _lvarGate = new object();

        // The profile the runtime was last started for, and its settings.
        private Guid _profileId = Guid.Empty;
        private WingFlexDap500Store.Dap500State _config = new();
        /// <summary>
        /// The device's maximum feature report length, read when it is opened; report buffers are
        /// never shorter than 5 bytes.
        /// </summary>
        private int _featureLength = 5;

        public static WingFlexDap500Runtime Instance { get; } = new WingFlexDap500Runtime();
        private WingFlexDap500Runtime() { }

        // True when an active device of the profile is a DAP 500, matched by
        // VID/PID, display name or hardware id, whether or not its lights are on.
        public static bool IsInProfile(Guid profileId)
        {
            try
            {
                // The first pass matches on VID/PID or display name; devices lacking either id are
                // then resolved through the hardware mapper in a second pass.
                var devices = SvcCache.Instance.GetDevices(profileId).Where(d => d.IsActive).ToList();
                foreach (var d in devices)
                {
                    if (d.VendorId == Vid && d.ProductId == Pid) return true;
                    // Spaces and hyphens are removed before matching, so "WingFlex DAP-500"
                    // becomes "WingFlexDAP500" and matches.
                    if ((d.DisplayName ?? string.Empty)
                        .Replace(" ", "").Replace("-", "")
                        .IndexOf("DAP500", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
                foreach (var d in devices)
                {
                    if (d.VendorId.HasValue && d.ProductId.HasValue) continue;
                    var hw = Hardware.UsbDeviceMapper.GetHardwareId(d.Id, d.DisplayName ?? string.Empty);
                    if (hw != null && hw.VendorId == Vid && hw.ProductId == Pid) return true;
                }
            }
            catch (Exception ex)
            {
                App.Logger?.LogVerbose(MODULE_ID, "WFD-W103", $"Could not check the profile's devices for a DAP 500: {ex.Message}");
            }
            return false;
        }

        // Whether a DAP 500 is plugged in.
        public static bool IsConnected()
        {
            try { return Hardware.SafeHidDeviceList.GetHidDevices(Vid, Pid).Any(); }
            catch { return false; }
        }

        // ── lifecycle ------------------------------------------------------

        public void StartForProfile(Guid profileId)
        {
            lock (_gate)
            {
                // turnOff is false so an open stream stays open across a restart, and the lights
                // keep their state instead of going dark and coming back.
                Stop_NoLock(turnOff: false);
                _profileId = profileId;
                // _active is set before the early returns below, so ReloadConfig still works for a
                // profile whose panel is absent or switched off.
                _active = true;
                _config = new WingFlexDap500Store().Load(profileId);

                if (!IsInProfile(profileId))
                {
                    App.Logger?.LogVerbose(MODULE_ID, "WFD-103", "No DAP 500 in this profile, leaving the panel alone");
                    TurnOffAndClose_NoLock();
                    return;
                }
                if (!_config.Enabled)
                {
                    // A device in the profile with the switch off: leave the panel dark.
                    App.Logger?.LogVerbose(MODULE_ID, "WFD-100", "DAP 500 lights off for this profile");
                    TurnOffAndClose_NoLock();
                    return;
                }

                // Zeroing these makes the first tick try to open the device and subscribe at once,
                // because TickCount64 is far past zero.
                _lastSubscribeTicks = 0;
                _lastOpenAttemptTicks = 0;
                _timer = new Timer(Tick, null, TickMs, TickMs);
                App.Logger?.LogVerbose(MODULE_ID, "WFD-101", $"DAP 500 runtime started for profile {profileId:D}");
            }
        }

        // The encoder acceleration configured for a clockwise button, or null
        // when the runtime was never started, none is set or it is off.
        public HangarControl.Services.Input.EncoderClickAccel? GetKnobAccel(int cwButton)
        {
            var cfg = _config;
            if (_profileId == Guid.Empty || cfg?.KnobAccel == null) return null;
            if (cfg.KnobAccel.TryGetValue(cwButton.ToString(System.Globalization.CultureInfo.InvariantCulture), out var a)
                && a != null && a.Enabled) return a;
            return null;
        }

        // Restarts with the saved settings of the running profile; does nothing
        // when the runtime is not started.
        public void ReloadConfig()
        {
            lock (_gate) { if (_profileId == Guid.Empty || !_active) return; StartForProfile(_profileId); }
        }

        public void Stop()
        {
            lock (_gate) { _active = false; Stop_NoLock(turnOff: true); }
        }

        // Stops the timer; with turnOff it also darkens the panel and closes the port.
        private void Stop_NoLock(bool turnOff)
        {
            _timer?.Dispose();
            _timer = null;
            if (turnOff) TurnOffAndClose_NoLock();
        }

        // Every light off if the runtime has been driving the panel, then the
        // port is closed.
        private void TurnOffAndClose_NoLock()
        {
            if (_driving)
            {
                try
                {
                    if (_stream == null) TryOpen_NoLock();
                    if (_stream != null) Send_NoLock(0, 0, 0, force: true);
                }
                catch { }
                App.Logger?.LogVerbose(MODULE_ID, "WFD-104", "Released the DAP 500 with its lights off");
            }
            _driving = false;
            CloseStream_NoLock();
        }

        // ── heartbeat ------------------------------------------------------

        private void Tick(object? state)
        {
            if (_disposed) return;
            // If another call holds the lock, for example a restart, the tick is skipped rather
            // than queued.
            if (!Monitor.TryEnter(_gate)) return;
            try
            {
                if (_timer == null) return;
                var now = Environment.TickCount64;

                if (_stream == null)
                {
                    // Failed opens are retried at most once every 5 s.
                    if (now - _lastOpenAttemptTicks < ReopenMs) return;
                    _lastOpenAttemptTicks = now;
                    if (!TryOpen_NoLock()) return;
                }

                // (Re)subscribe the SimVars periodically.
                if (now - _lastSubscribeTicks >= ResubscribeMs)
                {
                    _lastSubscribeTicks = now;
                    SubscribeSimVars_NoLock();
                }
                byte l1 = 0, l2 = 0;
                for (int i = 0; i < WingFlexDap500Store.LedKeys.Length; i++)
                {
                    if (!_config.LedBindings.TryGetValue(WingFlexDap500Store.LedKeys[i], out var b)) continue;
                    if (!IsLedOn(b)) continue;
                    // The index in LedKeys gives the bit: led:ap at index 4 sets 0x10 in the first
                    // byte, and led:ias at index 8 sets bit 0 of the second.
                    if (i < 8) l1 |= (byte)(1 << i); else l2 |= (byte)(1 << (i - 8));
                }
                // Percent is scaled to 0..255: 100 gives 255, and 50 gives 127.5, which Math.Round
                // takes to 128.
                Send_NoLock(l1, l2, (byte)Math.Round(_config.Brightness * 2.55), false);
            }
            catch (Exception ex)
            {
                App.Logger?.LogVerbose(MODULE_ID, "WFD-E110", $"DAP 500 update failed, will reopen: {ex.Message}");
                // Dropping the stream makes the next tick reopen the device, subject to the 5 s
                // retry spacing.
                CloseStream_NoLock();
            }
            finally { Monitor.Exit(_gate); }

            // Started outside the lock, so the awaited bridge reads never hold _gate.
            _ = PollLVarsAsync();
        }

        // force bypasses the keep-alive rate limit; otherwise an unchanged
        // report goes out at most once per keep-alive interval
        private void Send_NoLock(byte b1, byte b2, byte brightness, bool force)
        {
            if (_stream == null) return;
            // A device with a longer feature report gets a buffer of that length, with the
            // trailing bytes left zero.
            var send = new byte[Math.Max(5, _featureLength)];
            send[0] = 2;
            send[1] = b1; send[2] = b2;
            // The same brightness byte goes into both bytes 3 and 4.
            send[3] = brightness; send[4] = brightness;

            var now = Environment.TickCount64;
            bool changedNow = _lastSent == null || !send.AsSpan().SequenceEqual(_lastSent);
            // An unchanged report is re-sent only after 1000 ms, as a keep-alive; any change, or
            // force, goes out at once.
            if (!force && !changedNow && now - _lastSendTicks < KeepAliveMs) return;

            _stream.SetFeature(send);
            // Marks that the panel has received output, so TurnOffAndClose_NoLock knows it must
            // darken it.
            _driving = true;
            _lastSent = send;
            _lastSendTicks = now;
        }

        private bool TryOpen_NoLock()
        {
            try
            {
                // When several matching interfaces exist, the one with the largest feature report
                // is chosen.
                var d = Hardware.SafeHidDeviceList.GetHidDevicesFresh(Vid, Pid)
                    .OrderByDescending(d0 => { try { return d0.GetMaxFeatureReportLength(); } catch { return 0; } })
                    .FirstOrDefault();
                if (d == null) return false;
                int len;
                try { len = d.GetMaxFeatureReportLength(); } catch { len = 0; }
                if (len <= 0) return false;
                if (!d.TryOpen(out var s)) return false;
                // Clearing _lastSent makes the first report after an open always go out.
                _stream = s; _featureLength = len; _lastSent = null;
                App.Logger?.LogVerbose(MODULE_ID, "WFD-102", $"Opened DAP 500 for lights (feature length {len})");
                return true;
            }
            catch (Exception ex)
            {
                App.Logger?.LogVerbose(MODULE_ID, "WFD-W102", $"Could not open DAP 500: {ex.Message}");
                return false;
            }
        }

        private void CloseStream_NoLock()
        {
            try { _stream?.Dispose(); } catch { }
            _stream = null;
            // Cleared so the first send after a reopen is not held back as unchanged.
            _lastSent = null;
        }

        // ── values ---------------------------------------------------------

        // Threshold compare, normally; greater-or-equal marks on, below is off;
        // Invert turns that around, lit while the value is under the threshold.
        private bool IsLedOn(WingFlexFcuCubeBindingsStore.LedBinding b)
        {
            double v = ReadValue(b);
            return b.Invert ? v < b.Threshold : v >= b.Threshold;
        }

        private double ReadValue(WingFlexFcuCubeBindingsStore.LedBinding b)
        {
            // An empty source reads as 0, so a normal binding stays off and an inverted one stays
            // lit.
            if (string.IsNullOrWhiteSpace(b.SourceName)) return 0;
            try
            {
                // A missing SourceType counts as SimVar; any unknown type falls through and reads
                // 0.
                switch ((b.SourceType ?? "SimVar").ToUpperInvariant())
                {
                    case "SIMVAR":
                        return SimConnect.SimConnectService.Instance.SimVarReader
                            .TryGetValue(b.SourceName, UnitsFor(b), out var v) ? v : 0;
                    case "LVAR":
                        lock (_lvarGate)
                            return _lvarCache.TryGetValue(LVarKey(b.SourceName), out var lv) ? lv : 0;
                    case "CONSTANT":
                        // A constant source such as "1" against a threshold of 0.5 keeps the LED
                        // lit permanently.
                        return double.TryParse(b.SourceName, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var c) ? c : 0;
                }
            }
            catch { }
            return 0;
        }

        private static string UnitsFor(WingFlexFcuCubeBindingsStore.LedBinding b)
            => !string.IsNullOrWhiteSpace(b.Units) ? b.Units! : "number";

        /// <summary>
        /// "FOO" becomes "L:FOO" and "l:foo" is kept as is, so the poll and ReadValue use the same
        /// cache key.
        /// </summary>
        private static string LVarKey(string name)
            => name.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ? name : "L:" + name;

        private void SubscribeSimVars_NoLock()
        {
            try
            {
                var reader = SimConnect.SimConnectService.Instance.SimVarReader;
                foreach (var b in _config.LedBindings.Values)
                {
                    if (!string.Equals(b.SourceType ?? "SimVar", "SimVar", StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.IsNullOrWhiteSpace(b.SourceName)) continue;
                    reader.SubscribeAsync(b.SourceName, UnitsFor(b));
                }
            }
            catch { }
        }

        private async Task PollLVarsAsync()
        {
            if (Interlocked.CompareExchange(ref _lvarPolling, 1, 0) != 0) return;
            try
            {
                List<string> names;
                lock (_gate)
                {
                    if (_stream == null) return;
                    names = _config.LedBindings.Values
                        .Where(b => string.Equals(b.SourceType, "LVar", StringComparison.OrdinalIgnoreCase)
                                 && !string.IsNullOrWhiteSpace(b.SourceName))
                        .Select(b => LVarKey(b.SourceName)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                }
                if (names.Count == 0 || !BridgeService.IsReady) return;
                using var lease = BridgeService.AcquireLease();
                // The "L:" prefix is stripped before the name is sent to the bridge, but the
                // result is cached under the prefixed key.
                var reads = names.Select(n => (n, t: lease.GetAsync(n.Substring(2), 200))).ToList();
                // If any read fails, WhenAll throws and the catch below skips storing, so none of
                // this round's values reach the cache.
                await Task.WhenAll(reads.Select(r => r.t)).ConfigureAwait(false);
                lock (_lvarGate)
                    foreach (var (n, t) in reads) _lvarCache[n] = t.Result;
            }
            catch { }
            finally { Interlocked.Exchange(ref _lvarPolling, 0); }
        }

        public void Dispose()
        {
            if (_disposed) return;
            Stop();
            // Set after Stop, so timer ticks that are still queued return at their first check.
            _disposed = true;
        }
    }
}
