using System.Text.Json;
using System.Text.Json.Serialization;

namespace DCSExportManager.Services
{
    /// <summary>
    /// One physical monitor, as observed at a point in time.
    /// </summary>
    public class LiveMonitor
    {
        public int Left { get; set; }
        public int Top { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        /// <summary>System device name, e.g. <c>\\.\DISPLAY3</c>.</summary>
        public string DeviceName { get; set; } = "";
        public string HardwareId { get; set; } = "";
        public string Label { get; set; } = "";
        public bool IsExcluded { get; set; }

        /// <summary>
        /// Right and Bottom point one past the edge: Left 0, Width 1920 gives Right 1920.
        /// </summary>
        public int Right => Left + Width;
        public int Bottom => Top + Height;
    }
}
