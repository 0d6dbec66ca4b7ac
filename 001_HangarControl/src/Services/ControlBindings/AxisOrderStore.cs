using System.IO;
using System.Text.Json;

namespace HangarControl.Services.ControlBindings
{
    /// <summary>
    /// The order the device page lists a controller's axes in, by axis label, per device name
    /// (%AppData%\HangarControl\axis-order.json). Every open device page hears a change.
    /// </summary>
    public sealed class AxisOrderStore
    {
        /// <summary>Raised after an order is saved: device name and the new label order.</summary>
        public static event Action<string, string[]>? OrderChanged;

        private static readonly object s_lock = new();
        private readonly string _path;

        public AxisOrderStore()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HangarControl");
            Directory.CreateDirectory(dir);
            _path = Path.Combine(dir, "axis-order.json");
        }

        /// <summary>The saved label order, or null when the device has none.</summary>
        public string[]? LoadOrder(string deviceName)
        {
            lock (s_lock)
                return Read().TryGetValue(deviceName ?? "", out var order) ? order : null;
        }

        public void SaveOrder(string deviceName, IEnumerable<string> labels)
        {
            var order = labels.ToArray();
            lock (s_lock)
            {
                var all = Read();
                all[deviceName ?? ""] = order;
                File.WriteAllText(_path, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
            }
            OrderChanged?.Invoke(deviceName ?? "", order);
        }

        private Dictionary<string, string[]> Read()
        {
            // A missing or damaged file reads as no saved orders.
            try
            {
                if (File.Exists(_path) && JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(_path)) is { } d)
                    return new Dictionary<string, string[]>(d, StringComparer.OrdinalIgnoreCase);
            }
            catch { }
            return new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
