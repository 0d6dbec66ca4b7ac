using System.Globalization;

namespace HangarControl.Views
{
    /// <summary>Reads a number typed into a box: "." or "," as the decimal mark, any locale.</summary>
    public static class DecimalInput
    {
        /// <summary>The number in the text, or the fallback when the box is blank or holds no number.</summary>
        public static double DecimalText(string? text, double fallback)
        {
            if (string.IsNullOrWhiteSpace(text)) return fallback;
            return double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                ? v : fallback;
        }
    }
}
