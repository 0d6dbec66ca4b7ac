/*
 * Finds Stream Deck keypads through StreamDeckSharp, describes each one as a duplex device, and
 * opens them as objects that both report key presses and accept display commands. Enumerate
 * empties and refills a table of handles keyed by position-based ids such as "streamdeck:0".
 * OpenDuplex checks the provider, capability and id, then opens the stored handle, enumerating
 * again only for an id that has no handle. The nested StreamDeckDevice wraps the opened board:
 * Start and Stop attach and detach the key handler, Send turns command kinds into board calls, and
 * Dispose tears it all down once.
 */
using HangarControl.Devices.Abstractions;
using HangarControl.Diagnostics.Interfaces;
using OpenMacroBoard.SDK;
using StreamDeckSharp;

namespace HangarControl.Devices.StreamDeck;

public sealed class StreamDeckProvider : IDeviceProvider
{
    /// <summary>
    /// Every log call passes this module name together with its own message code.
    /// </summary>
    private const string MODULE_ID = "StreamDeckProvider";
    /// <summary>
    /// Read once from App.Logger when the type initializes; every use goes through ?. so a null
    /// logger only silences logging.
    /// </summary>
    private static readonly ILogService _log = App.Logger;

    /// <summary>
    /// The keypads found by the last Enumerate, by descriptor id. OpenDuplex opens these handles,
    /// so a descriptor keeps naming the keypad it was made for.
    /// </summary>
    private readonly Dictionary<string, IStreamDeckRefHandle> _handles = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Stamped into each descriptor by Enumerate and compared case-insensitively in OpenDuplex.
    /// </summary>
    public string ProviderName => "StreamDeck";

    public bool IsAvailable
    {
        get
        {
            try
            {
                // Counts as available when at least one keypad enumerates; any exception is logged
                // and reported as unavailable rather than thrown.
                var available = StreamDeckSharp.StreamDeck.EnumerateDevices(Array.Empty<IUsbHidHardware>()).Any();
                _log?.LogVerbose(MODULE_ID, "SDPV-001", $"StreamDeck availability check: {(available ? "Available" : "Not available")}");
                return available;
            }
            catch (Exception ex)
            {
                _log?.LogWarning(MODULE_ID, "SDPV-002", $"StreamDeck availability check failed", ex);
                return false;
            }
        }
    }

    public IEnumerable<DeviceDescriptor> Enumerate()
    {
        var devices = new List<DeviceDescriptor>();
        try
        {
            _log?.LogVerbose(MODULE_ID, "SDPV-010", "Starting StreamDeck device enumeration");

            // Emptied first, so a handle from an earlier enumeration no longer answers for its id;
            // an old id now resolves to whatever sits at that position in this enumeration.
            _handles.Clear();
            var streamDeckDevices = StreamDeckSharp.StreamDeck.EnumerateDevices(Array.Empty<IUsbHidHardware>());
            var index = 0;

            foreach (var device in streamDeckDevices)
            {
                // A null device name becomes "Stream Deck". The index is appended below, so two
                // identical models show as, for example, "Stream Deck #0" and "Stream Deck #1".
                var displayName = device.DeviceName ?? "Stream Deck";
                // The id carries the position in this enumeration, e.g. the third keypad found
                // becomes "streamdeck:2". OpenDuplex opens the handle kept here under that id.
                var id = $"streamdeck:{index}";
                _handles[id] = device;

                // Every keypad is described as Duplex, which OpenDuplex requires.
                var descriptor = new DeviceDescriptor(
                    provider: ProviderName,
                    id: id,
                    displayName: $"{displayName} #{index}",
                    capabilities: DeviceCapabilities.Duplex);

                _log?.LogVerbose(MODULE_ID, "SDPV-011", $"Found StreamDeck device: {descriptor.DisplayName} (ID: {id})");
                devices.Add(descriptor);
                index++;
            }

            _log?.LogVerbose(MODULE_ID, "SDPV-012", $"StreamDeck enumeration complete: {devices.Count} device(s) found");
        }
        catch (Exception ex)
        {
            // Descriptors and handles added before the failure are kept, so a partial list is
            // returned instead of nothing.
            _log?.LogError(MODULE_ID, "SDPV-013", "StreamDeck enumeration failed", ex);
        }
        return devices;
    }

    /// <summary>
    /// Input and output both go through OpenDuplex, so any failure there reaches these callers as
    /// null as well.
    /// </summary>
    public IInputDevice OpenInput(DeviceDescriptor descriptor) => OpenDuplex(descriptor);
    public IOutputDevice OpenOutput(DeviceDescriptor descriptor) => OpenDuplex(descriptor);

    public IDuplexDevice OpenDuplex(DeviceDescriptor descriptor)
    {
        try
        {
            if (!descriptor.Provider.Equals(ProviderName, StringComparison.OrdinalIgnoreCase))
            {
                _log?.LogWarning(MODULE_ID, "SDPV-020", $"Provider mismatch: expected '{ProviderName}', got '{descriptor.Provider}'");
                return null;
            }

            if (!descriptor.Capabilities.HasFlag(DeviceCapabilities.Duplex))
            {
                _log?.LogWarning(MODULE_ID, "SDPV-021", $"Device does not have Duplex capability: {descriptor.DisplayName}");
                return null;
            }

            // The id must split into exactly two parts with an integer after the colon, so
            // "streamdeck:2" gives 2, while "streamdeck:x" and "a:b:1" are rejected. The text
            // before the colon is not compared.
            var idParts = descriptor.Id.Split(':');
            if (idParts.Length != 2 || !int.TryParse(idParts[1], out var deviceIndex))
            {
                _log?.LogWarning(MODULE_ID, "SDPV-022", $"Invalid device ID format: {descriptor.Id}");
                return null;
            }

            _log?.LogVerbose(MODULE_ID, "SDPV-023", $"Opening StreamDeck device: {descriptor.DisplayName} (index: {deviceIndex})");

            // The handle Enumerate found under this id is opened, so a keypad plugged in or removed
            // since then can't shift the choice. Only a descriptor this provider never enumerated
            // falls back to whichever keypad is now at that position.
            if (!_handles.TryGetValue(descriptor.Id, out var handle))
            {
                // Fallback path: the index from the id is checked against a fresh enumeration. For
                // example, index 2 with only two keypads present is out of range and returns null.
                var devices = StreamDeckSharp.StreamDeck.EnumerateDevices(Array.Empty<IUsbHidHardware>()).ToList();
                if (deviceIndex < 0 || deviceIndex >= devices.Count)
                {
                    _log?.LogWarning(MODULE_ID, "SDPV-024", $"Device index out of range: {deviceIndex} (available: {devices.Count})");
                    return null;
                }
                handle = devices[deviceIndex];
            }

            // If opening throws, the catch below logs the error and returns null. The opened board
            // passes to the wrapper, and the wrapper's Dispose disposes it.
            var board = handle.Open();
            _log?.LogVerbose(MODULE_ID, "SDPV-025", $"Successfully opened StreamDeck device: {descriptor.DisplayName}");

            return new StreamDeckDevice(descriptor, board);
        }
        catch (Exception ex)
        {
            _log?.LogError(MODULE_ID, "SDPV-026", $"Failed to open StreamDeck device: {descriptor.DisplayName}", ex);
            return null;
        }
    }

    /// <summary>
    /// Adapts one opened board to IDuplexDevice. Its state is the board and a flag that marks
    /// whether it has been disposed.
    /// </summary>
    private sealed class StreamDeckDevice : IDuplexDevice
    {
        private readonly IMacroBoard _board;
        /// <summary>
        /// Set only by Dispose. After that, Start throws, while Send and the key handler quietly do
        /// nothing.
        /// </summary>
        private bool _disposed;

        public DeviceDescriptor Descriptor { get; }
        public event EventHandler<DeviceInputEvent>? Input;

        public StreamDeckDevice(DeviceDescriptor descriptor, IMacroBoard board)
        {
            Descriptor = descriptor;
            _board = board;
        }

        public void Start()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(StreamDeckDevice));

            try
            {
                _log?.LogVerbose(MODULE_ID, "SDPV-030", $"Starting StreamDeck device: {Descriptor.DisplayName}");
                // If subscribing fails, the error is logged and rethrown. A failed clear is only a
                // warning, so the device still starts with old images on its keys.
                _board.KeyStateChanged += OnKeyStateChanged;

                // Clear all keys on start
                try
                {
                    _board.ClearKeys();
                }
                catch (Exception clearEx)
                {
                    _log?.LogWarning(MODULE_ID, "SDPV-031", $"Failed to clear keys on start: {Descriptor.DisplayName}", clearEx);
                }

                _log?.LogVerbose(MODULE_ID, "SDPV-032", $"StreamDeck device started successfully: {Descriptor.DisplayName}");
            }
            catch (Exception ex)
            {
                _log?.LogError(MODULE_ID, "SDPV-033", $"Failed to start StreamDeck device: {Descriptor.DisplayName}", ex);
                throw;
            }
        }

        /// <summary>
        /// Errors here are logged and swallowed. The board stays open, so the device can be started
        /// again later.
        /// </summary>
        public void Stop()
        {
            try
            {
                _log?.LogVerbose(MODULE_ID, "SDPV-040", $"Stopping StreamDeck device: {Descriptor.DisplayName}");
                _board.KeyStateChanged -= OnKeyStateChanged;

                // Clear all keys on stop
                try
                {
                    _board.ClearKeys();
                }
                catch (Exception clearEx)
                {
                    _log?.LogWarning(MODULE_ID, "SDPV-041", $"Failed to clear keys on stop: {Descriptor.DisplayName}", clearEx);
                }

                _log?.LogVerbose(MODULE_ID, "SDPV-042", $"StreamDeck device stopped successfully: {Descriptor.DisplayName}");
            }
            catch (Exception ex)
            {
                _log?.LogError(MODULE_ID, "SDPV-043", $"Error stopping StreamDeck device: {Descriptor.DisplayName}", ex);
            }
        }

        /// <summary>
        /// Turns a key change into a DeviceInputEvent: the key index as text, 1 for pressed and 0
        /// for released, with kind "streamdeck.button". For example, pressing key 5 gives control
        /// "5" and value 1.
        /// </summary>
        private void OnKeyStateChanged(object? sender, OpenMacroBoard.SDK.KeyEventArgs e)
        {
            if (_disposed) return;

            try
            {
                // Convert Key to string for the event using ToString
                var keyString = e.Key.ToString();
                Input?.Invoke(this, new DeviceInputEvent(
                    control: keyString,
                    value: e.IsDown ? 1 : 0,
                    kind: "streamdeck.button"));
            }
            catch (Exception ex)
            {
                // Exceptions from Input subscribers end up here, so they are logged instead of
                // going back into the board's event source.
                _log?.LogWarning(MODULE_ID, "SDPV-050", $"Error handling key state change on {Descriptor.DisplayName}", ex);
            }
        }

        /// <summary>
        /// Handles three command kinds, matched case-sensitively. Any other kind is ignored without
        /// a log entry.
        /// </summary>
        public void Send(DeviceOutputCommand command)
        {
            if (_disposed) return;

            try
            {
                // Handle LCD image updates
                if (command.Kind == "streamdeck.image")
                {
                    // Needs a numeric Control and a Meta entry "imageData" that is a byte[]. If
                    // any of these is missing, nothing is drawn and nothing is logged.
                    if (int.TryParse(command.Control, out var keyIndex) &&
                        command.Meta != null &&
                        command.Meta.TryGetValue("imageData", out var imageDataObj))
                    {
                        var imageData = imageDataObj as byte[];
                        if (imageData != null)
                        {
                            // Set key image at the board's key size
                            var keySize = _board.Keys.KeySize;
                            var bitmap = KeyBitmap.Create.FromBgr24Array(keySize, keySize, imageData);
                            _board.SetKeyBitmap(keyIndex, bitmap);
                            _log?.LogVerbose(MODULE_ID, "SDPV-060", $"Set key {keyIndex} image on {Descriptor.DisplayName}");
                        }
                    }
                }
                // Handle brightness control
                else if (command.Kind == "streamdeck.brightness")
                {
                    // Clamped to 0–100 before being narrowed to a byte, so 150 becomes 100 and -5
                    // becomes 0.
                    byte brightness = (byte)Math.Clamp((int)command.Value, 0, 100);
                    _board.SetBrightness(brightness);
                    _log?.LogVerbose(MODULE_ID, "SDPV-061", $"Set brightness to {brightness} on {Descriptor.DisplayName}");
                }
                // Handle clear display
                else if (command.Kind == "streamdeck.clear")
                {
                    // A numeric Control clears that one key. Anything else, including null or
                    // empty, clears every key.
                    if (int.TryParse(command.Control, out var keyIndex))
                    {
                        _board.ClearKey(keyIndex);
                        _log?.LogVerbose(MODULE_ID, "SDPV-062", $"Cleared key {keyIndex} on {Descriptor.DisplayName}");
                    }
                    else
                    {
                        _board.ClearKeys();
                        _log?.LogVerbose(MODULE_ID, "SDPV-063", $"Cleared all keys on {Descriptor.DisplayName}");
                    }
                }
            }
            catch (Exception ex)
            {
                _log?.LogError(MODULE_ID, "SDPV-064", $"Error sending command to {Descriptor.DisplayName}: Kind={command.Kind}, Control={command.Control}", ex);
            }
        }

        /// <summary>
        /// Calling it again does nothing. The flag is set before teardown, so Send and the key
        /// handler stop acting even while the board is being released.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;

            _disposed = true;
            try
            {
                _log?.LogVerbose(MODULE_ID, "SDPV-070", $"Disposing StreamDeck device: {Descriptor.DisplayName}");

                // Unsubscribe event
                try
                {
                    // Each teardown step has its own catch, so a failed unsubscribe or clear still
                    // lets the board be disposed.
                    _board.KeyStateChanged -= OnKeyStateChanged;
                }
                catch { }

                // Clear keys before disposal
                try
                {
                    _board?.ClearKeys();
                }
                catch { }

                // Dispose board
                try
                {
                    // After this, the wrapper is unusable; Start throws because the flag is
                    // already set.
                    _board?.Dispose();
                }
                catch { }

                _log?.LogVerbose(MODULE_ID, "SDPV-071", $"StreamDeck device disposed: {Descriptor.DisplayName}");
            }
            catch (Exception ex)
            {
                _log?.LogError(MODULE_ID, "SDPV-072", $"Error disposing StreamDeck device: {Descriptor.DisplayName}", ex);
            }
        }
    }
}
