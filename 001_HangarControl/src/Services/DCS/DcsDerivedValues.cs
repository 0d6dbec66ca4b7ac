using System;
using System.Collections.Generic;

namespace HangarControl.Services.DCS
{
    /// <summary>
    /// Composite DCS values that do not exist as a single export value. A value like the F-16C's fuel flow is shown by the aircraft as three small
    /// drum counters that turn separately, so each drum is exported as its own argument. This turns those raw drums into the one number you see,
    /// so a panel can show the whole value in one place.
    /// First used by the F-16C fuel flow; more such values can be added to the table below as others are needed.
    /// </summary>
    public static class DcsDerivedValues
    {
        /// <summary>Gets one raw value. Asks the given callback and returns false when that value cannot be read yet.</summary>
        public delegate bool TryGetArg(int argumentId, out float value);

        /// <summary>
        /// Args must list every argument Compute reads. TryCompute checks only these before
        /// computing, and any other argument reads as 0.
        /// </summary>
        private sealed class Derived
        {
            public int[] Args = Array.Empty<int>();
            public Func<Func<int, float>, float> Compute = _ => 0f;
        }

        // Key -> the raw arguments it is built from and how to put them together.
        private static readonly Dictionary<string, Derived> _all =
            new Dictionary<string, Derived>(StringComparer.OrdinalIgnoreCase)
            {
                ["F16_FUEL_FLOW"] = new Derived
                {
                    Args = new[] { 88, 89, 90 },
                    Compute = a => Odometer(a(88), a(89), a(90)),
                },
            };

        /// <summary>Whether this key is one of the composite values built here.</summary>
        public static bool IsDerived(string key) => key != null && _all.ContainsKey(key.Trim());

        /// <summary>The raw arguments a derived value is built from, or none if the key is unknown.</summary>
        public static int[] ArgsFor(string key) =>
            _all.TryGetValue(key.Trim(), out var d) ? d.Args : Array.Empty<int>();

        /// <summary>
        /// Works out a derived value from the raw arguments it needs.
        /// Returns false when the key is not a derived value, or when any of the raw arguments is not available yet.
        /// </summary>
        public static bool TryCompute(string key, TryGetArg tryGetArg, out float value)
        {
            // The out value stays 0 when false comes from an unknown key or an argument that
            // cannot be read yet.
            value = 0f;
            // The key must not be null here or in ArgsFor, because both call Trim on it directly.
            if (!_all.TryGetValue(key.Trim(), out var d)) return false;

            // Every raw argument has to be ready before the value can be put together.
            foreach (var arg in d.Args)
                if (!tryGetArg(arg, out _)) return false;

            // Each argument is read a second time here. One that stops being readable after the
            // check reads as 0.
            value = d.Compute(a => tryGetArg(a, out var v) ? v : 0f);
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Reads three drum counters side by side, like the F-16C FUEL FLOW display ("51234").
        /// The two top drums each show one digit, read to the nearest step of 0.1;
        /// the last drum turns through the lowest three digits (0 to 999).
        /// </summary>
        internal static float Odometer(float drum10k, float drum1k, float drum100)
        {
            // Example: drums 0.5, 0.1 and 0.234 give 5*10000 + 1*1000 + 234 = 51234. A last drum
            // at 0.9996 rounds to 1000 and is held at 999, so it never carries into the thousands.
            double low = Math.Min(999, Math.Round(Clamp01(drum100) * 1000));
            // Digit adds 0.0001 so that a float stored just below 0.3 still reads 3. It takes % 10
            // so that a drum at 1.0 reads 0. A NaN drum reads as 0, so Odometer never returns NaN.
            int thousands = Digit(drum1k);
            return (float)(Digit(drum10k) * 10000d + thousands * 1000d + low);
        }

        // ------------------------------------------------------------------
        // One digit (0 to 9) from a drum value that turns in 0.1 steps.
        // ------------------------------------------------------------------
        private static int Digit(float drum) => (int)Math.Floor(Clamp01(drum) * 10 + 0.0001) % 10;

        // ------------------------------------------------------------------
        // Clamp a drum value to 0 to 1: NaN or out of range both read as 0.
        // ------------------------------------------------------------------
        private static double Clamp01(float v) => float.IsNaN(v) ? 0 : Math.Max(0, Math.Min(1, v));
    }
}
