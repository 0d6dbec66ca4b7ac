/*
 * Keeps a set of hidden axis labels for each device in one JSON file under the user's application
 * data folder. Every call rereads the whole file under a lock, and every real change rewrites the
 * whole file. Device names and labels compare ignoring case, and a null device name is stored
 * under "".
 */
using System.IO;
using System.Text.Json;

namespace HangarControl.Services.ControlBindings
{
    /// <summary>
    /// Axes the user hid on the device page, by axis label, per device name
    /// (%AppData%\HangarControl\axis-visibility.json).
    /// </summary>
    public sealed class AxisVisibilityStore
    {
        /// <summary>
        /// Static, so all instances in the process serialize their reads and writes of the same
        /// file.
        /// </summary>
        private static readonly object s_lock = new();
        private readonly string _path;

        public AxisVisibilityStore()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HangarControl");
            Directory.CreateDirectory(dir);
            _path = Path.Combine(dir, "axis-visibility.json");
        }

        public HashSet<string> LoadHiddenAxes(string deviceName)
        {
            // A new set is built on each call, so changing it saves nothing; only HideAxis and
            // UnhideAxis write.
            lock (s_lock)
                return new HashSet<string>(Read().TryGetValue(deviceName ?? "", out var hidden) ? hidden : new List<string>(),
                    StringComparer.OrdinalIgnoreCase);
        }

        public void HideAxis(string deviceName, string label) => Change(deviceName, label, hide: true);

        public void UnhideAxis(string deviceName, string label) => Change(deviceName, label, hide: false);

        private void Change(string deviceName, string label, bool hide)
        {
            lock (s_lock)
            {
                var all = Read();
                // The case-insensitive set treats "RX" and "rx" as one label.
                var set = new HashSet<string>(all.TryGetValue(deviceName ?? "", out var l) ? l : new List<string>(), StringComparer.OrdinalIgnoreCase);
                // Hiding a label that is already hidden, or unhiding one that isn't, returns here
                // without rewriting the file.
                if (!(hide ? set.Add(label) : set.Remove(label))) return;
                // A device with nothing hidden leaves the file.
                if (set.Count == 0) all.Remove(deviceName ?? "");
                else all[deviceName ?? ""] = set.ToList();
                File.WriteAllText(_path, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
            }
        }

        private Dictionary<string, List<string>> Read()
        {
            try
            {
                // A missing or unreadable file reads as empty. A later change then overwrites it,
                // so after a damaged file, HideAxis saves only that one device's label.
                if (File.Exists(_path) && JsonSerializer.Deserialize<Dictionary<string, List<string>>>(File.ReadAllText(_path)) is { } d)
                    return new Dictionary<string, List<string>>(d, StringComparer.OrdinalIgnoreCase);
            }
            catch { }
            return new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
