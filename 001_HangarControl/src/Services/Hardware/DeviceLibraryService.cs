using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using HangarControl.Diagnostics.Interfaces;

namespace HangarControl.Services.Hardware
{
    /// <summary>
    /// Represents a complete device profile for a specific hardware device
    /// Maps VID/PID to actual device capabilities and friendly names
    /// </summary>
    [XmlRoot("DeviceProfile")]
    public sealed class DeviceLibraryEntry
    {
        /// <summary>Vendor ID in hex format (e.g., "07B5")</summary>
        [XmlElement("VendorId")]
        public string VendorId { get; set; } = string.Empty;
        
        /// <summary>Product ID in hex format (e.g., "190F")</summary>
        [XmlElement("ProductId")]
        public string ProductId { get; set; } = string.Empty;

        /// <summary>Friendly display name (e.g., "Saitek Pro Flight Panel System 1")</summary>
        [XmlElement("FriendlyName")]
        public string FriendlyName { get; set; } = string.Empty;

        /// <summary>Manufacturer name (e.g., "Saitek")</summary>
        [XmlElement("Manufacturer")]
        public string Manufacturer { get; set; } = string.Empty;

        /// <summary>Device category (Panel, Joystick, Throttle, etc.)</summary>
        [XmlElement("Category")]
        public string Category { get; set; } = string.Empty;

        /// <summary>Actual number of buttons (from DirectInput or documentation)</summary>
        [XmlElement("ActualButtonCount")]
        public int ActualButtonCount { get; set; } = 0;

        /// <summary>Actual number of axes</summary>
        [XmlElement("ActualAxisCount")]
        public int ActualAxisCount { get; set; } = 0;
        
        /// <summary>Number of POV hat switches</summary>
        [XmlElement("PovCount")]
        public int PovCount { get; set; } = 0;
        
        /// <summary>Enhanced axis definitions with types and indices</summary>
        [XmlArray("Axes")]
        [XmlArrayItem("Axis")]
        public List<DeviceAxisDefinition> Axes { get; set; } = new List<DeviceAxisDefinition>();

        /// <summary>Enhanced encoder definitions with button pair mappings</summary>
        [XmlArray("Encoders")]
        [XmlArrayItem("Encoder")]
        public List<DeviceEncoderDefinition> Encoders { get; set; } = new List<DeviceEncoderDefinition>();

        /// <summary>Whether the button count is a minimum (more buttons might be available)</summary>
        [XmlElement("ButtonCountIsMinimum")]
        public bool ButtonCountIsMinimum { get; set; } = false;

        /// <summary>Human-readable notes about the device</summary>
        [XmlElement("Notes")]
        public string Notes { get; set; } = string.Empty;

        /// <summary>Recommended polling rate in Hz</summary>
        [XmlElement("RecommendedPollingRate")]
        public int RecommendedPollingRate { get; set; } = 250;

        /// <summary>Whether this device has known firmware issues</summary>
        [XmlElement("HasFirmwareIssues")]
        public bool HasFirmwareIssues { get; set; } = false;
    }

    /// <summary>
    /// Represents hardware-documentable device axis definition
    /// </summary>
    public sealed class DeviceAxisDefinition
    {
        /// <summary>Physical axis index in the device profile (0-based)</summary>
        [XmlAttribute("index")]
        public int PhysicalIndex { get; set; }
        
        /// <summary>Human-readable axis label (PITCH, ROLL, etc.)</summary>
        [XmlAttribute("label")]
        public string Label { get; set; } = string.Empty;
        
        /// <summary>Axis type (Joystick, Slider, Throttle, etc.)</summary>
        [XmlAttribute("type")]
        public string AxisType { get; set; } = string.Empty;
        
        /// <summary>Whether this axis is inverted by default</summary>
        [XmlAttribute("inverted")]
        public bool InvertedByDefault { get; set; } = false;
    }

    /// <summary>
    /// Represents an encoder with hardware-documented button pair mapping
    /// </summary>
    public sealed class DeviceEncoderDefinition
    {
        /// <summary>Clockwise button index in device profile</summary>
        [XmlAttribute("cwButton")]
        public int ClockwiseButton { get; set; }
        
        /// <summary>Counter-clockwise button index in device profile</summary>
        [XmlAttribute("ccwButton")]
        public int CounterClockwiseButton { get; set; }
        
        /// <summary>Push-button index (-1 if no push button)</summary>
        [XmlAttribute("pushButton")]
        public int PushButton { get; set; } = -1;
        
        /// <summary>Human-readable encoder label</summary>
        [XmlAttribute("label")]
        public string Label { get; set; } = string.Empty;

        /// <summary>True when CW/CCW buttons produce exactly 1 pulse (or N_times_per_detent) per detent click</summary>
        [XmlAttribute("exactPulses")]
        public bool ExactPulses { get; set; } = false;

        /// <summary>Minimum pulse duration in milliseconds</summary>
        [XmlAttribute("minPulseMs")]
        public int MinPulseMs { get; set; } = 4;

        /// <summary>Number of button pulses emitted per single detent click (typically 1)</summary>
        [XmlAttribute("pulsesPerDetent")]
        public int PulsesPerDetent { get; set; } = 1;

        /// <summary>Multiplier for fast (accelerated) encoder mode</summary>
        [XmlAttribute("fastMultiplier")]
        public int FastMultiplier { get; set; } = 4;

        /// <summary>Acceleration time window in milliseconds</summary>
        [XmlAttribute("accelMs")]
        public int AccelMs { get; set; } = 120;
    }

    /// <summary>
    /// Device library service for loading and managing device profile definitions
    /// Provides VID/PID to device mapping and capability information
    /// </summary>
    public sealed class DeviceLibraryService
    {
        private const string MODULE_ID = "DeviceLibraryService";
        /// <summary>
        /// Read once, when the type is first used. If App.Logger is still null at that moment, this
        /// service logs nothing for the rest of the process.
        /// </summary>
        private static readonly ILogService? _log = App.Logger;

        private static readonly object _instanceLock = new();
        private static DeviceLibraryService? _instance;
        
        /// <summary>Public accessor for device library service singleton</summary>
        public static DeviceLibraryService Instance
        {
            // The lock ensures that threads racing on first access build only one instance. Every
            // later read also takes the lock.
            get { lock (_instanceLock) { return _instance ??= new DeviceLibraryService(); } }
        }

        /// <summary>
        /// Keys are four uppercase hex digits per id, joined by "_": VID 0x07B5, PID 0x190F gives
        /// "07B5_190F". Both MakeKey overloads must build this same form, or lookups by int miss
        /// profiles loaded from their hex strings.
        /// </summary>
        private readonly Dictionary<string, DeviceLibraryEntry> _deviceCache = new();
        private readonly string _libraryPath;
        /// <summary>
        /// Held as object so that the XmlSerializer type appears only in methods marked NoInlining.
        /// If that type cannot be loaded, the failure is raised when those methods are first
        /// compiled, inside a caller's try block.
        /// </summary>
        private object? _serializerBox;
        /// <summary>
        /// Nothing in this class ever sets this back to false. Once set, the serializer is not
        /// retried for this instance, not even by Reload.
        /// </summary>
        private bool _serializerUnavailable;

        /// <summary>
        /// Create a new DeviceLibraryService instance (singleton pattern)
        /// </summary>
        public DeviceLibraryService()
        {
            var appDir = AppContext.BaseDirectory;
            // Profiles live beside the executable, in a DeviceLibrary folder.
            _libraryPath = Path.Combine(appDir, "DeviceLibrary");
            _log?.LogVerbose(MODULE_ID, "DLS-001", $"Device library path: {_libraryPath}");

            try
            {
                Directory.CreateDirectory(_libraryPath);
                _log?.LogVerbose(MODULE_ID, "DLS-002", "Device library directory ready");
            }
            catch (Exception ex)
            {
                // Only logged. LoadAllProfiles then finds no directory and loads nothing.
                _log?.LogError(MODULE_ID, "DLS-003", "Failed to create device library directory", ex);
            }

            try
            {
                LoadAllProfiles();
            }
            catch (Exception ex)
            {
                // From here on, saves throw and Reload loads nothing.
                _serializerUnavailable = true;
                _log?.LogError(MODULE_ID, "DLS-004", "Device library unavailable - continuing without hardware profiles", ex);
            }
        }

        /// <summary>
        /// Find a device profile by VID and PID
        /// </summary>
        public DeviceLibraryEntry? FindDevice(int vendorId, int productId)
        {
            var key = MakeKey(vendorId, productId);

            // Null when no profile matches, which includes every lookup after the library failed
            // to load.
            _deviceCache.TryGetValue(key, out var entry);
            return entry;
        }
        
        /// <summary>
        /// Find a device profile by HardwareId
        /// </summary>
        public DeviceLibraryEntry? FindDevice(HardwareId? hardwareId)
        {
            if (hardwareId == null)
                return null;
            return FindDevice(hardwareId.VendorId, hardwareId.ProductId);
        }

        /// <summary>
        /// Get all device profiles
        /// </summary>
        public IReadOnlyList<DeviceLibraryEntry> GetAllDevices()
        {
            // A copy of the list, so callers cannot add or remove cache entries. The entry objects
            // themselves are shared with the cache.
            return _deviceCache.Values.ToList();
        }

        /// <summary>
        /// Reload all profiles from disk (for refreshing device profiles)
        /// </summary>
        public void Reload()
        {
            // Cleared before loading, so a failed load leaves the cache empty rather than holding
            // the old profiles.
            _deviceCache.Clear();
            try
            {
                LoadAllProfiles();
            }
            catch (Exception ex)
            {
                _serializerUnavailable = true;
                _log?.LogError(MODULE_ID, "DLS-004", "Device library unavailable - continuing without hardware profiles", ex);
            }
        }

        /// <summary>
        /// Save a device profile back to the device library
        /// </summary>
        public void SaveProfile(DeviceLibraryEntry entry)
        {
            // Whitespace-only ids pass this check, because only null and empty are rejected.
            if (string.IsNullOrEmpty(entry.VendorId) || string.IsNullOrEmpty(entry.ProductId))
                throw new ArgumentException("VendorId and ProductId are required");

            try
            {
                SaveProfileCore(entry);
            }
            catch (Exception ex)
            {
                _log?.LogError(MODULE_ID, "DLS-011", $"Failed to save device profile: {entry.FriendlyName}", ex);
                // Rethrown so the caller sees the failure. The cache is left unchanged, because it
                // is written only after the file.
                throw;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static object CreateSerializerCore()
        {
            return new XmlSerializer(typeof(DeviceLibraryEntry));
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void SaveProfileCore(DeviceLibraryEntry entry)
        {
            // Null when the serializer failed to build now or at any earlier point.
            if (GetSerializer() is not XmlSerializer serializer)
                throw new InvalidOperationException("XML serialization is unavailable - the HangarControl installation is incomplete or files have been blocked by security software.");

            Directory.CreateDirectory(_libraryPath);
            // Manufacturer "Saitek", FriendlyName "Pro Flight Panel", VID "07B5", PID "190F" gives
            // "Saitek_Pro Flight Panel_07B5_190F.xml". The ids go in as written. A renamed device
            // gets a new file while the old one stays, and at load the later-read file wins the
            // shared key.
            var filename = $"{SanitizeFileName(entry.Manufacturer)}_{SanitizeFileName(entry.FriendlyName)}_{entry.VendorId}_{entry.ProductId}.xml";
            var filepath = Path.Combine(_libraryPath, filename);

            // StreamWriter overwrites any existing file of the same name.
            using (var writer = new StreamWriter(filepath))
            {
                serializer.Serialize(writer, entry);
            }

            // Built from the strings with the same normalisation used at load, so VendorId
            // "0x07b5" still matches FindDevice(0x07B5, ...).
            var key = MakeKey(entry.VendorId, entry.ProductId);
            _deviceCache[key] = entry;
            _log?.LogVerbose(MODULE_ID, "DLS-010", $"Saved device profile: {entry.FriendlyName} to {filename}");
        }

        private object? GetSerializer()
        {
            if (_serializerUnavailable)
                return null;

            if (_serializerBox != null)
                return _serializerBox;

            try
            {
                // Built once and reused for every load and save.
                _serializerBox = CreateSerializerCore();
            }
            catch (Exception ex)
            {
                // Later calls return null at once without trying again.
                _serializerUnavailable = true;
                _log?.LogError(MODULE_ID, "DLS-005", "XmlSerializer is unavailable - device library disabled for this session", ex);
            }

            return _serializerBox;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void LoadAllProfiles()
        {
            if (!Directory.Exists(_libraryPath))
            {
                _log?.LogVerbose(MODULE_ID, "DLS-020", "Device library directory does not exist - no profiles to load");
                return;
            }

            try
            {
                // Null here means the serializer is disabled. Returning leaves the cache empty.
                if (GetSerializer() is not XmlSerializer serializer)
                {
                    _log?.LogWarning(MODULE_ID, "DLS-026", "Serializer unavailable - skipping device profile load");
                    return;
                }

                // Only the top level of the folder is read.
                var files = Directory.GetFiles(_libraryPath, "*.xml");
                _log?.LogVerbose(MODULE_ID, "DLS-021", $"Found {files.Length} device profile(s) in library");

                var loadedCount = 0;
                foreach (var file in files)
                {
                    try
                    {
                        using var reader = new StreamReader(file);
                        // A file whose root element is not DeviceProfile throws here and is
                        // skipped by the catch below.
                        var entry = serializer.Deserialize(reader) as DeviceLibraryEntry;
                        
                        // Profiles missing either id are skipped without a log line and are not
                        // counted.
                        if (entry != null && !string.IsNullOrEmpty(entry.VendorId) && 
                            !string.IsNullOrEmpty(entry.ProductId))
                        {
                            var key = MakeKey(entry.VendorId, entry.ProductId);
                            // When two files share a VID/PID, the one read later replaces the
                            // earlier one.
                            _deviceCache[key] = entry;
                            loadedCount++;
                            _log?.LogVerbose(MODULE_ID, "DLS-022", $"Loaded device profile: {entry.FriendlyName} (VID:{entry.VendorId} PID:{entry.ProductId})");
                        }
                    }
                    catch (Exception ex)
                    {
                        // One unreadable file is logged and skipped, and the rest still load.
                        _log?.LogWarning(MODULE_ID, "DLS-023", $"Failed to load device profile: {Path.GetFileName(file)}", ex);
                    }
                }

                _log?.LogVerbose(MODULE_ID, "DLS-024", $"Successfully loaded {loadedCount} device profile(s)");
            }
            catch (Exception ex)
            {
                _log?.LogError(MODULE_ID, "DLS-025", "Failed to load device library", ex);
            }
        }

        // Generate a cache key from VID and PID
        private string MakeKey(int vendorId, int productId) => $"{vendorId:X4}_{productId:X4}";
        
        // Generate a cache key from VID/PID hex strings (for lookups from user-facing code)
        private string MakeKey(string vendorIdHex, string productIdHex)
        {
            // Strips "0x" or "0X" wherever it occurs, uppercases, and pads to four digits: "0x7b5"
            // becomes "07B5". Longer ids are kept whole.
            var v = vendorIdHex.Replace("0x", "").Replace("0X", "").ToUpperInvariant().PadLeft(4, '0');
            var p = productIdHex.Replace("0x", "").Replace("0X", "").ToUpperInvariant().PadLeft(4, '0');
            return v + "_" + p;
        }

        // Sanitize device name for use in filename (remove invalid characters)
        private string SanitizeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "Unknown";

            // Remove invalid filename characters
            var invalid = Path.GetInvalidFileNameChars();
            // Each run of invalid characters becomes a single "_", and leading or trailing ones
            // vanish: "A//B:" becomes "A_B".
            var sanitized = string.Join("_", name.Split(invalid, StringSplitOptions.RemoveEmptyEntries));
            
            // A name made only of invalid characters becomes "Unknown".
            return string.IsNullOrWhiteSpace(sanitized) ? "Unknown" : sanitized;
        }
    }
}
