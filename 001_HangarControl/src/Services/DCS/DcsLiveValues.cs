using System;
using System.Collections.Generic;
using System.Globalization;

namespace HangarControl.Services.DCS
{
    /// <summary>
    /// One place to read a DCS value the way every control wants it: by key, and getting back
    /// a number, or nothing when there is no value right now.
    /// </summary>
    internal sealed class DcsLiveValues
    {
        /// <summary>
        /// Holds "arg:&lt;id&gt;" and "loget:&lt;key&gt;" entries for what has already been
        /// subscribed, compared exactly with case included.
        /// </summary>
        private readonly HashSet<string> _subscribed = new(StringComparer.Ordinal);
        private readonly object _lock = new();
        private bool _hooked;
        private bool _lastConnected;

        public static bool IsDcsKey(string? name) =>
            name != null && name.StartsWith("DCS:", StringComparison.OrdinalIgnoreCase);

        public static bool Connected
        {
            get
            {
                // Any exception from the service reads as not connected.
                try { return ServiceGate.IsDcsConfigured && DcsControlService.Instance.IsConnected; }
                catch { return false; }
            }
        }

        /// <summary>
        /// Gives null when DCS is not configured, the key is blank or only the prefix, the link is
        /// down, or the value is NaN or infinite. rawKey must not be null.
        /// </summary>
        public double? Read(string rawKey)
        {
            if (!ServiceGate.IsDcsConfigured) return null;

            // Accept the display name with its DCS: prefix too.
            var key = rawKey.Trim();
            if (key.StartsWith("DCS:", StringComparison.OrdinalIgnoreCase))
                key = key.Substring(4).Trim();
            if (key.Length == 0) return null;

            var dcs = DcsControlService.Instance;
            Hook(dcs);

            // Whenever the connection state changes, forget what was subscribed
            // so each value is asked for again.
            bool now = dcs.IsConnected;
            if (now != _lastConnected)
            {
                lock (_lock) { _subscribed.Clear(); }
                _lastConnected = now;
            }

            if (!now) return null;

            float v;
            // A key that parses as a whole number is a cockpit argument id. Anything else is read
            // as a LoGet key.
            if (int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out int argId))
            {
                // Subscribe to each argument only once.
                Ensure("arg:" + argId, () => dcs.Subscribe(new[] { argId }));
                // With NaN as the default, a value not yet received comes back as null below.
                v = dcs.GetArgumentValue(argId, float.NaN);
            }
            else
            {
                // Use the catalog's spelling of the key when there is one; the lookup ignores case.
                var def = DcsExportCatalog.GetByKey(key);
                var logetKey = def?.Key ?? key;

                Ensure("loget:" + logetKey, () => dcs.SubscribeLoGet(new[] { logetKey }));
                v = dcs.GetLoGetValue(logetKey, float.NaN);
            }

            if (float.IsNaN(v) || float.IsInfinity(v)) return null;
            return v;
        }

        /// <summary>
        /// The key is claimed under the lock and subscribe runs outside it, so two reads never both
        /// subscribe. A failed call removes the key so that a later read tries again.
        /// </summary>
        private void Ensure(string key, Action subscribe)
        {
            lock (_lock)
            {
                if (!_subscribed.Add(key)) return;
            }
            try
            {
                subscribe();
            }
            catch
            {
                // Forget the key so it is tried again on the next read.
                lock (_lock) { _subscribed.Remove(key); }
            }
        }

        /// <summary>
        /// Handlers attach only to the service passed on the first call.
        /// </summary>
        private void Hook(DcsControlService dcs)
        {
            lock (_lock)
            {
                if (_hooked) return;   // hook once, not on every update
                _hooked = true;
            }
            // After a disconnect or a new mission, each value is subscribed again on its next
            // read.
            dcs.Disconnected += (_, _) => { lock (_lock) { _subscribed.Clear(); } };
            dcs.MissionStarted += (_, _) => { lock (_lock) { _subscribed.Clear(); } };
        }
    }
}
