using System.Globalization;

namespace HangarControl.Services.ControlBindings
{
    /// <summary>
    /// Display formatting for variable values. Actions and math
    /// always use the raw number — formatting applies only to what the value
    /// displays.
    /// </summary>
    public static class HcValueFormatter
    {
        public static bool IsPlain(string? format)
            => string.IsNullOrWhiteSpace(format) ||
               format.Trim().Equals("number", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Applies a time format. Plain/unknown formats return the raw value as
        /// text. Negative values keep their sign with the formatted magnitude.
        /// </summary>
        public static string Format(string? format, double value)
        {
            if (IsPlain(format)) return value.ToString(CultureInfo.InvariantCulture);
            if (double.IsNaN(value) || double.IsInfinity(value)) return "---";

            var negative = value < 0;
            // The tiny offset stops float error from dropping a whole second, for example
            // 3599.99999995 becomes 3600. Fractions of a second are discarded.
            var seconds = (long)Math.Floor(Math.Abs(value) + 1e-7);
            // Hours are not wrapped at 24. For example, 3725 gives "01:02:05" as hhmmss, "0102Z"
            // as hhmmz, "1:02" as hmm and "62:05" as mmss, and 90000 gives "25:00:00".
            var h = seconds / 3600;
            var m = (seconds % 3600) / 60;
            var s = seconds % 60;
            var totalMin = seconds / 60;

            // format is not null here because IsPlain already returned for null.
            string? body = format!.Trim().ToLowerInvariant() switch
            {
                "hhmmss" => $"{h:00}:{m:00}:{s:00}",
                "hhmm"   => $"{h:00}:{m:00}",
                "hhmmz"  => $"{h:00}{m:00}Z",
                "hmm"    => $"{h}:{m:00}",
                "mmss"   => $"{totalMin:00}:{s:00}",
                _ => null
            };
            if (body is null) return value.ToString(CultureInfo.InvariantCulture);

            // The sign goes in front of the formatted magnitude. For example, -90 as mmss gives
            // "-01:30".
            return negative ? "-" + body : body;
        }
    }
}
