/*
 * Cleans up variable and event names and forwards raw integer values to the sim-event sender, as
 * part of the static ActionExecutor. A name is trimmed. A redundant L: in front of another type
 * prefix is removed. An H: name then loses any |MODE= suffix. Each rewrite is logged verbosely
 * when a logger is set.
 */
using System;
using System.Collections.Concurrent;
using System.Windows.Threading;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Input;

namespace HangarControl.Services
{
    public static partial class ActionExecutor
    {
        /// <summary>
        /// Null, empty or whitespace-only input comes back unchanged, and any other result is
        /// trimmed; for example " L: H:Foo|MODE=2 " becomes "L: H:Foo|MODE=2", then "H:Foo|MODE=2",
        /// then "H:Foo".
        /// </summary>
        private static string NormalizeRedundantVarPrefix(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return name;
            var s = name.Trim();
            // A leading "L:" in front of another variable-type prefix is redundant and is dropped.
            if (s.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
            {
                // TrimStart lets "L: H:x", with a space between the two prefixes, still match.
                var deCorrupted = s.Substring(2).TrimStart();
                if (deCorrupted.StartsWith("H:", StringComparison.OrdinalIgnoreCase) ||
                    deCorrupted.StartsWith("B:", StringComparison.OrdinalIgnoreCase) ||
                    deCorrupted.StartsWith("A:", StringComparison.OrdinalIgnoreCase) ||
                    deCorrupted.StartsWith("K:", StringComparison.OrdinalIgnoreCase) ||
                    deCorrupted.StartsWith("E:", StringComparison.OrdinalIgnoreCase) ||
                    deCorrupted.StartsWith("O:", StringComparison.OrdinalIgnoreCase) ||
                    deCorrupted.StartsWith("Z:", StringComparison.OrdinalIgnoreCase))
                {
                    if (_logger != null)
                        _logger.LogVerbose(MODULE_ID, "ACTEX-520", $"Dropping redundant L: prefix: {s} -> {deCorrupted}");
                    s = deCorrupted;
                }
            }
            // An H: event carrying an encoded "|MODE=" payload is reduced to the plain event name.
            if (s.StartsWith("H:", StringComparison.OrdinalIgnoreCase))
            {
                var modeIdx = s.IndexOf("|MODE=", StringComparison.OrdinalIgnoreCase);
                // Because s starts with "H:", a match can never be at index 0, so this test only
                // rules out -1, meaning no payload.
                if (modeIdx > 0)
                {
                    var stripped = s.Substring(0, modeIdx).TrimEnd();
                    if (_logger != null)
                        _logger.LogVerbose(MODULE_ID, "ACTEX-521", $"H: event carries an encoded payload it cannot use, firing as a trigger: {s} -> {stripped}");
                    s = stripped;
                }
            }
            return s;
        }

        /// <summary>
        /// Sends the given event with a raw value and no mode marker.
        /// </summary>
        public static void SendThrottleRaw(string eventName, int data)
        {
            // The value goes through as given, and eventName is not passed through
            // NormalizeRedundantVarPrefix here.
            TrySendSimEvent(eventName, data);
        }
    }
}
