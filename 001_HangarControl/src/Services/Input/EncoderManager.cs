/*
 * Keeps a process-wide registry of logical rotary encoders, each keyed by device id and its
 * clockwise, counter-clockwise and optional push button indices, along with a set of every button
 * index that belongs to an encoder. The singleton's constructor fills the registry in three
 * passes: binding JSON files, then device-library definitions for each enumerated input device,
 * then user-defined encoders. A later pass overwrites settings on encoders that an earlier pass
 * created. The input worker asks the query methods whether a button should bypass normal handling,
 * and forwards raw button changes or burst counts, which are routed to every encoder on that
 * device owning the button. Each encoder's Stepped event is wired at creation to pass a direction
 * and a capped speed to EncoderRuntime.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using HangarControl.Diagnostics;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using HangarControl.Input;
using HangarControl.Services.Hardware;
using HangarControl.Services.WingFlex;

namespace HangarControl.Services.Input
{
    /// <summary>
    /// Manages all logical encoder instances.
    /// Encoders are discovered per-device and mapped to specific button pairs.
    /// </summary>
    public sealed class EncoderManager
    {
        /// <summary>
        /// Tag passed with every log call; the message codes such as ENCMGR-200 then identify the
        /// individual call site.
        /// </summary>
        private const string MODULE_ID = "EncoderManager";
        /// <summary>
        /// Declared before Instance so that, under the textual order of static field initializers,
        /// the logger is already assigned when the constructor runs and logs; every call uses ?. so
        /// a null logger only silences output.
        /// </summary>
        private static readonly ILogService _logger = App.Logger;

        /// <summary>
        /// Built during type initialization, so the constructor's full binding load has run before
        /// any member of the instance can be used.
        /// </summary>
        public static EncoderManager Instance { get; } = new EncoderManager();

        /// <summary>
        /// Lookups compare only deviceId, cw and ccw; GetOrCreate keeps one entry per such triple
        /// and rewrites the key when only the push button changes. Ids are strings and the Guid
        /// overloads use Guid.ToString(), so ids stored here must be in that same form to be found
        /// from a Guid.
        /// </summary>
        private readonly ConcurrentDictionary<(string deviceId, int cw, int ccw, int? push), LogicalEncoder>
            _encoders = new();

        /// <summary>
        /// Set of (deviceId, buttonIndex) pairs that are managed encoder buttons.
        /// Buttons in this set must be skipped by the standard button path in DirectInputWorker.
        /// </summary>
        private readonly ConcurrentDictionary<(string deviceId, int buttonIndex), byte> _buttonMembership = new();

        /// <summary>
        /// Returns true if the given button belongs to a registered encoder on the device.
        /// Used by DirectInputWorker to skip encoder buttons from normal button processing.
        /// </summary>
        public bool IsEncoderButton(string deviceId, int buttonIndex)
        {
            // A direct set lookup, unlike the scans below; it also covers indices added by
            // RegisterWinWingFcuEncoders, which have no encoder entry.
            return _buttonMembership.ContainsKey((deviceId, buttonIndex));
        }

        // Overload for Guid deviceId (from DirectInputWorker)
        public bool IsEncoderButton(Guid deviceId, int buttonIndex)
            => IsEncoderButton(deviceId.ToString(), buttonIndex);

        /// <summary>
        /// Returns true if an encoder with EnableCwCcwBurstTranslation has a registered direction
        /// button on this specific button index (i.e. the CW or CCW direction button itself).
        /// </summary>
        public bool HasBurstTranslation(string deviceId, int buttonIndex)
        {
            // Linear scan over every encoder; only the CW and CCW buttons are compared, so a push
            // button never reports burst translation.
            foreach (var kvp in _encoders)
            {
                if (kvp.Key.deviceId != deviceId) continue;
                var enc = kvp.Value;
                if ((buttonIndex == enc.CwButton || buttonIndex == enc.CcwButton)
                    && enc.EnableCwCcwBurstTranslation)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true if this (deviceId, buttonIndex) is the CW or CCW button of an encoder
        /// that is managed by the profile runtime.
        /// </summary>
        public bool IsManagedEncoder(string deviceId, int buttonIndex)
        {
            // Same scan as HasBurstTranslation but tests ManagedByRuntime, which LoadUserEncoders
            // sets on each user-defined encoder.
            foreach (var kvp in _encoders)
            {
                if (kvp.Key.deviceId != deviceId) continue;
                var enc = kvp.Value;
                if ((buttonIndex == enc.CwButton || buttonIndex == enc.CcwButton) && enc.ManagedByRuntime)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Whether a device needs driver-side quad-demux. Always false.
        /// </summary>
        public bool IsRotAirDevice(string deviceId) => false;

        public bool IsRotAirDevice(Guid deviceId)
            => IsRotAirDevice(deviceId.ToString());

        /// <summary>
        /// Resolves to the roaming application-data folder plus HangarControl, catalog and encoders
        /// subfolders; as a field initializer it is set before the constructor body creates the
        /// folder and reads *.json files from it.
        /// </summary>
        private readonly string _cfgDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "HangarControl", "catalog", "encoders");

        // Track which devices have WinWing FCU/PAP-3 encoder buttons
        private readonly ConcurrentDictionary<string, byte> _winwingFcuDevices = new();

        /// <summary>
        /// Private, so only the static Instance exists. Each step is wrapped on its own, so loading
        /// is still attempted when the folder cannot be created, and failures are logged rather
        /// than thrown, leaving the registry empty or partly filled.
        /// </summary>
        private EncoderManager()
        {
            try
            {
                // CreateDirectory has no effect when the folder already exists, so it runs on
                // every start without error.
                Directory.CreateDirectory(_cfgDir);
                _logger?.LogVerbose(MODULE_ID, "ENCMGR-001", $"Encoder config directory: {_cfgDir}");
            }
            catch (Exception ex) { _logger?.LogError(MODULE_ID, "ENCMGR-E001", "Failed to create encoder config directory", ex); }

            // LoadBindings catches its own errors; its returned list is discarded here because the
            // encoders already live in _encoders.
            try { LoadBindings(); }
            catch (Exception ex) { _logger?.LogError(MODULE_ID, "ENCMGR-E002", "Failed to load encoder bindings", ex); }
        }

        /// <summary>
        /// Load and instantiate encoders from .json bindings and the device library.
        /// </summary>
        public IEnumerable<LogicalEncoder> LoadBindings()
        {
            // If an exception escapes the inner handlers, an empty array is returned even though
            // encoders registered before the failure stay in _encoders.
            try
            {
                _logger?.LogVerbose(MODULE_ID, "ENCMGR-100", "Loading encoder bindings");
                // Collects only encoders from binding files and the device library;
                // LoadUserEncoders registers its encoders without adding them here, so the
                // returned list and the total logged below leave them out.
                var created = new List<LogicalEncoder>();

                // Load from .json userbinds
                foreach (var file in SafeEnumFiles(_cfgDir, "*.json"))
                {
                    try
                    {
                        // Invalid JSON throws and is caught per file, so one bad file does not
                        // stop the rest; a file holding the literal null deserializes to null and
                        // is skipped below.
                        var bind = JsonSerializer.Deserialize<EncoderBinding>(File.ReadAllText(file));
                        if (bind is null)
                        {
                            _logger?.LogWarning(MODULE_ID, "ENCMGR-W100", $"Failed to deserialize encoder binding: {Path.GetFileName(file)}");
                            continue;
                        }

                        // If an earlier file defined the same device and CW/CCW pair, the existing
                        // encoder is returned and this file's settings overwrite it.
                        var e = GetOrCreate(bind.DeviceId, bind.CwButton, bind.CcwButton, bind.PushButton);

                        // Apply sensitivity settings
                        e.PulsesPerDetent = Math.Max(1, bind.PulsesPerDetent);
                        // Values are clamped and rescaled: FastMultiplier is doubled with a floor
                        // of 2, and the millisecond values are halved by integer division then
                        // floored. For example, FastMultiplier 3 gives 6 and 0 gives 2,
                        // AccelWindowMs 15 gives 7 then 10, and MinPulseMs 1 gives 0 then 1.
                        e.FastMultiplier = Math.Max(2, bind.FastMultiplier * 2);
                        e.AccelWindow = TimeSpan.FromMilliseconds(Math.Max(10, bind.AccelWindowMs / 2));
                        e.MinPulseSpacing = TimeSpan.FromMilliseconds(Math.Max(1, bind.MinPulseMs / 2));

                        created.Add(e);
                        _logger?.LogVerbose(MODULE_ID, "ENCMGR-101", $"Loaded encoder: device={bind.DeviceId} cw={bind.CwButton} ccw={bind.CcwButton} push={bind.PushButton}");
                    }
                    catch (Exception ex) { _logger?.LogError(MODULE_ID, "ENCMGR-E100", $"Error loading encoder file: {Path.GetFileName(file)}", ex); }
                }

                _logger?.LogVerbose(MODULE_ID, "ENCMGR-102", $"Loaded {created.Count} encoder bindings from files");

                // Load from device library
                try
                {
                    // The enumerator is disposed when this try block ends; an exception during
                    // enumeration abandons the remaining devices, while RegisterLibraryEncoders
                    // catches its own per-device errors.
                    using var enumerator = new DirectInputEnumerator();
                    foreach (var di in enumerator.Enumerate())
                    {
                        // Library encoders are registered under the InstanceGuid string, the same
                        // form the Guid overloads look up.
                        created.AddRange(RegisterLibraryEncoders(di.InstanceGuid, di.HardwareId));
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(MODULE_ID, "ENCMGR-E102", "Failed to load encoders from device library", ex);
                }

                // Load user-defined encoders
                LoadUserEncoders();

                _logger?.LogVerbose(MODULE_ID, "ENCMGR-104", $"Total encoders loaded: {created.Count}");
                return created;
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "ENCMGR-E101", "Error in LoadBindings", ex);
                return Array.Empty<LogicalEncoder>();
            }
        }

        /// <summary>
        /// Register encoders from the device library for a specific device.
        /// </summary>
        public List<LogicalEncoder> RegisterLibraryEncoders(Guid instanceGuid, HardwareId hardwareId)
        {
            // Returns an empty list, never null, when the hardware id is missing, the device is
            // unknown to the library or has no encoders; on an exception part-way it returns only
            // the encoders added before it.
            var result = new List<LogicalEncoder>();
            if (hardwareId == null) return result;

            try
            {
                var devDef = DeviceLibraryService.Instance.FindDevice(hardwareId);
                if (devDef?.Encoders == null || devDef.Encoders.Count == 0) return result;

                // Get user-suppressed encoder pairs from catalog file
                // This allows users to override built-in encoder configurations
                var suppressed = new UserEncoderStore()
                    .LoadIncludingSuppressed(instanceGuid)
                    .Where(e => e.Suppressed)
                    .ToList();

                var deviceIdString = instanceGuid.ToString();

                // A definition is skipped when a suppressed user entry has the same CW and CCW
                // buttons (the push button is not compared), or when a runtime-managed encoder
                // already owns that pair.
                foreach (var encDef in devDef.Encoders)
                {
                    // Skip if this encoder is suppressed by user
                    if (suppressed.Any(s => s.CwButton == encDef.ClockwiseButton && 
                                            s.CcwButton == encDef.CounterClockwiseButton))
                        continue;

                    // Skip if already managed at runtime, so device-library defs don't overwrite it.
                    bool alreadyManaged = false;
                    // Only a ManagedByRuntime encoder blocks the definition; a non-managed one
                    // with the same pair, such as one from a binding file, is reused by
                    // GetOrCreate and takes the library settings.
                    foreach (var kvp in _encoders)
                    {
                        if (kvp.Key.deviceId == deviceIdString &&
                            kvp.Key.cw == encDef.ClockwiseButton &&
                            kvp.Key.ccw == encDef.CounterClockwiseButton &&
                            kvp.Value.ManagedByRuntime)
                        {
                            alreadyManaged = true;
                            break;
                        }
                    }
                    if (alreadyManaged) continue;

                    // A negative PushButton in the definition means no push button and is passed
                    // on as null.
                    var enc = GetOrCreate(
                        deviceIdString,
                        encDef.ClockwiseButton,
                        encDef.CounterClockwiseButton,
                        encDef.PushButton >= 0 ? encDef.PushButton : null);

                    enc.PulsesPerDetent = Math.Max(1, encDef.PulsesPerDetent);
                    // ExactPulses is copied as is and makes ExactPulsesPerDetent answer for this
                    // encoder's CW and CCW buttons.
                    enc.ExactPulses     = encDef.ExactPulses;
                    // Both flags are recomputed from fixed vendor and product ids on every
                    // registration, so an encoder reused from a binding file gets them too;
                    // IsBravoTrimWheel feeds StepMultiplier and IsDap500Knob feeds
                    // ClickAcceleration.
                    enc.IsBravoTrimWheel = hardwareId.VendorId == 0x294B && hardwareId.ProductId == 6401
                                        && encDef.ClockwiseButton == 21 && encDef.CounterClockwiseButton == 22;
                    enc.IsDap500Knob = hardwareId.VendorId == 0xC687 && hardwareId.ProductId == 45590;
                    // Same doubling and halving as the binding-file path, e.g. AccelMs 40 gives a
                    // 20 ms window and MinPulseMs 3 gives 1 ms.
                    enc.FastMultiplier = Math.Max(2, encDef.FastMultiplier * 2);
                    enc.AccelWindow = TimeSpan.FromMilliseconds(Math.Max(10, encDef.AccelMs / 2));
                    enc.MinPulseSpacing = TimeSpan.FromMilliseconds(Math.Max(1, encDef.MinPulseMs / 2));

                    result.Add(enc);
                    _logger?.LogVerbose(MODULE_ID, "ENCMGR-103",
                        $"Loaded encoder from device library: device={deviceIdString} cw={encDef.ClockwiseButton} ccw={encDef.CounterClockwiseButton} pulses={encDef.PulsesPerDetent} exact={encDef.ExactPulses}");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(MODULE_ID, "ENCMGR-E103", $"Failed to register library encoders for {instanceGuid}", ex);
            }

            return result;
        }

        /// <summary>
        /// Returns the exact pulses per detent for the encoder registered on
        /// (deviceId, buttonIndex), or null if none is registered with ExactPulses set.
        /// </summary>
        public int? ExactPulsesPerDetent(string deviceId, int buttonIndex)
        {
            // Returns for the first match in the dictionary's enumeration order, which
            // ConcurrentDictionary does not define; only CW and CCW buttons match, and the result
            // is floored at 1.
            foreach (var kvp in _encoders)
            {
                if (kvp.Key.deviceId != deviceId) continue;
                var enc = kvp.Value;
                if ((buttonIndex == enc.CwButton || buttonIndex == enc.CcwButton) && enc.ExactPulses)
                    return Math.Max(1, enc.PulsesPerDetent);
            }
            return null;
        }

        public int? ExactPulsesPerDetent(Guid deviceId, int buttonIndex)
            => ExactPulsesPerDetent(deviceId.ToString(), buttonIndex);

        /// <summary>
        /// Static cache shared across the process: 0 marks not loaded, and any value below 1
        /// triggers a settings read on the next get.
        /// </summary>
        private static int _bravoTrimWheelSpeed = 0; // 0 = not yet loaded from settings
        public static int BravoTrimWheelSpeed
        {
            get
            {
                // The settings value is clamped to 1..10, e.g. 25 becomes 10; if the read throws,
                // 1 is stored, and since 1 passes this check the settings are not read again.
                if (_bravoTrimWheelSpeed < 1)
                {
                    try { _bravoTrimWheelSpeed = Math.Clamp(Caching.SettingsCache.Instance.GetUiSettings().BravoTrimWheelSpeed, 1, 10); }
                    catch { _bravoTrimWheelSpeed = 1; }
                }
                return _bravoTrimWheelSpeed;
            }
            // The setter clamps the same way, e.g. 0 becomes 1, and any set value stops the lazy
            // settings read.
            set { _bravoTrimWheelSpeed = Math.Clamp(value, 1, 10); }
        }

        /// <summary>
        /// Returns the trim-wheel speed only for CW/CCW buttons of IsBravoTrimWheel encoders that
        /// are not runtime-managed; every other button, including push buttons, gets 1.
        /// </summary>
        public int StepMultiplier(Guid deviceId, int buttonIndex)
        {
            var id = deviceId.ToString();
            foreach (var kvp in _encoders)
            {
                if (kvp.Key.deviceId != id) continue;
                var enc = kvp.Value;
                if (!enc.IsBravoTrimWheel || enc.ManagedByRuntime) continue;
                if (buttonIndex == enc.CwButton || buttonIndex == enc.CcwButton)
                    return BravoTrimWheelSpeed;
            }
            return 1;
        }

        /// <summary>
        /// Returns null unless the button is the CW or CCW button of a non-managed IsDap500Knob
        /// encoder; the lookup always uses the encoder's CW index, so both directions share one
        /// acceleration setting.
        /// </summary>
        public EncoderClickAccel? ClickAcceleration(Guid deviceId, int buttonIndex)
        {
            var id = deviceId.ToString();
            foreach (var kvp in _encoders)
            {
                if (kvp.Key.deviceId != id) continue;
                var enc = kvp.Value;
                if (!enc.IsDap500Knob || enc.ManagedByRuntime) continue;
                if (buttonIndex == enc.CwButton || buttonIndex == enc.CcwButton)
                    return WingFlex.WingFlexDap500Runtime.Instance.GetKnobAccel(enc.CwButton);
            }
            return null;
        }

        /// <summary>
        /// The match ignores push, so a call with the same device and CW/CCW pair but a different
        /// push button returns the existing encoder instead of creating a second one. Errors are
        /// logged and rethrown, leaving callers' catch blocks to decide whether loading continues.
        /// </summary>
        public LogicalEncoder GetOrCreate(string deviceId, int cw, int ccw, int? push = null)
        {
            try
            {
                // Check if encoder already exists
                foreach (var kvp in _encoders)
                {
                    if (kvp.Key.deviceId == deviceId && kvp.Key.cw == cw && kvp.Key.ccw == ccw)
                    {
                        // If the push button differs, update the membership dictionary
                        // and the stored key.
                        var existing = kvp.Value;
                        // The key is removed before the old push membership is tested, so
                        // IsButtonUsedByEncoder does not count this encoder's stale key. Example:
                        // push changes from 5 to 7 with no other encoder using 5; button 5 leaves
                        // the set, 7 joins, and the key becomes (id, cw, ccw, 7).
                        if (kvp.Key.push != push)
                        {
                            // Update stored key with correct push value
                            _encoders.TryRemove(kvp.Key, out _);

                            // Remove old push membership unless another encoder still uses it
                            if (kvp.Key.push.HasValue && !IsButtonUsedByEncoder(deviceId, kvp.Key.push.Value))
                                _buttonMembership.TryRemove((deviceId, kvp.Key.push.Value), out _);

                            // Add new push membership
                            if (push.HasValue)
                                _buttonMembership.TryAdd((deviceId, push.Value), 0);

                            var newKey = (deviceId, cw, ccw, push);
                            // The same LogicalEncoder object is re-added, so its settings and
                            // Stepped subscription carry over.
                            _encoders.TryAdd(newKey, existing);

                            _logger?.LogVerbose(MODULE_ID, "ENCMGR-200B",
                                $"Updated encoder push button: device={deviceId} cw={cw} ccw={ccw} push={kvp.Key.push}->{push}");
                        }
                        return existing;
                    }
                }

                // Create new encoder
                var key = (deviceId, cw, ccw, push);
                var enc = new LogicalEncoder(deviceId, cw, ccw, push);

                // Register CW and CCW button indices as encoder buttons.
                _buttonMembership.TryAdd((deviceId, cw), 0);
                // From here the standard button path skips CW and CCW; TryAdd leaves an index
                // already present, such as one shared with another encoder, unchanged.
                _buttonMembership.TryAdd((deviceId, ccw), 0);

                // Register Push button as encoder button if exists
                if (push.HasValue)
                {
                    _buttonMembership.TryAdd((deviceId, push.Value), 0);
                }

                // The handler captures deviceId, cw and ccw from this call, so steps are reported
                // under the pair the encoder was created with, even after its key is rewritten for
                // a new push button.
                enc.Stepped += (delta) =>
                {
                    try
                    {
                        // Speed is the step size times the multiplier resolved from SpeedVariable,
                        // capped at 200, and direction is the sign of delta; e.g. delta -3 with
                        // multiplier 4 sends direction -1 and speed 12.
                        int speed = Math.Min(200, Math.Abs(delta) * EncoderRuntime.ResolveSpeedMultiplier(enc.SpeedVariable));
                        EncoderRuntime.Instance.OnEncoderStep(deviceId, cw, ccw, delta > 0 ? +1 : -1, speed);
                    }
                    catch (Exception ex)
                    {
                        // Errors from the runtime are logged here so they do not propagate back
                        // into the encoder raising Stepped.
                        _logger?.LogError(MODULE_ID, "ENCMGR-E201", $"Error routing encoder step: device={deviceId}", ex);
                    }
                };

                // Added only after the handler is attached, so OnButtonChanged cannot reach the
                // encoder before its steps have somewhere to go.
                _encoders.TryAdd(key, enc);
                _logger?.LogVerbose(MODULE_ID, "ENCMGR-200", $"Created encoder: device={deviceId} cw={cw} ccw={ccw} push={push}");

                return enc;
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "ENCMGR-E200", $"Error creating encoder: device={deviceId}", ex);
                throw;
            }
        }

        /// <summary>
        /// Unregister an encoder (used when user suppresses it).
        /// </summary>
        public void UnregisterEncoder(string deviceId, int cwButton, int ccwButton)
        {
            // Any error is logged and swallowed, so callers get no sign that nothing was removed.
            try
            {
                foreach (var kvp in _encoders)
                {
                    if (kvp.Key.deviceId == deviceId && kvp.Key.cw == cwButton && kvp.Key.ccw == ccwButton)
                    {
                        // ConcurrentDictionary allows removal during enumeration, and the loop
                        // breaks right after, so at most one encoder is unregistered; each of its
                        // button indices then leaves the set only if no other encoder on the
                        // device still uses it.
                        _encoders.TryRemove(kvp.Key, out _);
                        // Remove from membership tracking
                        if (!IsButtonUsedByEncoder(deviceId, cwButton))
                            _buttonMembership.TryRemove((deviceId, cwButton), out _);
                        if (!IsButtonUsedByEncoder(deviceId, ccwButton))
                            _buttonMembership.TryRemove((deviceId, ccwButton), out _);
                        if (kvp.Key.push.HasValue && !IsButtonUsedByEncoder(deviceId, kvp.Key.push.Value))
                            _buttonMembership.TryRemove((deviceId, kvp.Key.push.Value), out _);
                        _logger?.LogVerbose(MODULE_ID, "ENCMGR-UNREG",
                            $"Unregistered encoder: device={deviceId} cw={cwButton} ccw={ccwButton}");
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "ENCMGR-E500", "Error unregistering encoder", ex);
            }
        }

        /// <summary>
        /// Registers every user encoder, grouped by device id, through GetOrCreate, so a user entry
        /// with the same CW/CCW pair as a file or library encoder takes over that encoder rather
        /// than adding another.
        /// </summary>
        public void LoadUserEncoders()
        {
            try
            {
                var store = new UserEncoderStore();
                var allEncoders = store.LoadAll();
                int count = 0;

                foreach (var kvp in allEncoders)
                {
                    var deviceId = kvp.Key;
                    foreach (var udef in kvp.Value)
                    {
                        var enc = GetOrCreate(
                            deviceId,
                            udef.CwButton,
                            udef.CcwButton,
                            udef.PushButton >= 0 ? udef.PushButton : null);

                        // Apply user settings
                        enc.PulsesPerDetent = udef.GetEffectivePulsesPerDetent();
                        // Settings come from the definition's GetEffective methods and are applied
                        // without the doubling and halving used for file and library encoders.
                        enc.FastMultiplier = udef.GetEffectiveFastMultiplier();
                        enc.AccelWindow = TimeSpan.FromMilliseconds(udef.GetEffectiveAccelWindowMs());
                        enc.MinPulseSpacing = TimeSpan.FromMilliseconds(udef.GetEffectiveMinPulseMs());
                        // Blank speed variables become null; others are trimmed before the Stepped
                        // handler resolves them.
                        enc.SpeedVariable = string.IsNullOrWhiteSpace(udef.SpeedVariable) ? null : udef.SpeedVariable.Trim();
                        enc.EnableCwCcwBurstTranslation = true;
                        // This flag makes later RegisterLibraryEncoders calls leave the encoder
                        // alone and removes it from the StepMultiplier and ClickAcceleration
                        // paths; the burst flag above makes HasBurstTranslation true for its CW
                        // and CCW buttons.
                        enc.ManagedByRuntime = true;

                        count++;
                        _logger?.LogVerbose(MODULE_ID, "ENCMGR-USR01",
                            $"Loaded user encoder: device={deviceId} cw={udef.CwButton} ccw={udef.CcwButton} speed={udef.Speed}");
                    }
                }

                _logger?.LogVerbose(MODULE_ID, "ENCMGR-USR02", $"Loaded {count} user-defined encoder(s)");
            }
            catch (Exception ex)
            {
                // A failure stops loading at that point; encoders registered before it stay
                // registered.
                _logger?.LogError(MODULE_ID, "ENCMGR-E501", "Failed to load user encoders", ex);
            }
        }

        /// <summary>
        /// Update encoder state based on button state changes.
        /// Must be called from DirectInputWorker for each button update.
        /// </summary>
        public void OnButtonChanged(string deviceId, int buttonIndex, bool isDown)
        {
            // One timestamp is taken per call and shared, so every encoder receiving this change
            // sees the same time; it is in Stopwatch ticks, not DateTime ticks.
            try
            {
                // Use high-resolution timer for precise timing
                long ts = Stopwatch.GetTimestamp();

                foreach (var kvp in _encoders)
                {
                    if (kvp.Key.deviceId != deviceId) continue;

                    var enc = kvp.Value;
                    // Unlike the query methods, the push button matches too, taken from the
                    // encoder's own PushButton rather than the key, and a button shared by several
                    // encoders on the device reaches each of them.
                    if (buttonIndex == enc.CwButton ||
                        buttonIndex == enc.CcwButton ||
                        (enc.PushButton.HasValue && buttonIndex == enc.PushButton.Value))
                    {
                        enc.OnButtonChanged(buttonIndex, isDown, ts);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "ENCMGR-E300", $"Error in OnButtonChanged: device={deviceId} button={buttonIndex}", ex);
            }
        }

        /// <summary>
        /// Ingest pre-expanded rapid-fire burst counts for a whole device in one call.
        /// Counts are indexed by button; the CW, CCW and push button of each encoder on the
        /// device receive that many transitions.
        /// </summary>
        public void OnButtonBursts(string deviceId, int[] counts)
        {
            // A null or empty array returns at once. Indices outside the array, including negative
            // buttons, are skipped, and counts of zero or below send nothing; e.g. counts {0, 3}
            // with CW button 1 and CCW button 4 sends 3 transitions to CW only.
            if (counts == null || counts.Length == 0) return;
            try
            {
                // All bursts in this call share one timestamp, as in OnButtonChanged.
                long ts = Stopwatch.GetTimestamp();
                foreach (var kvp in _encoders)
                {
                    if (kvp.Key.deviceId != deviceId) continue;
                    var enc = kvp.Value;
                    if (enc.CwButton >= 0 && enc.CwButton < counts.Length)
                    {
                        int n = counts[enc.CwButton];
                        if (n > 0) enc.OnBurst(enc.CwButton, n, ts);
                    }
                    if (enc.CcwButton >= 0 && enc.CcwButton < counts.Length)
                    {
                        int n = counts[enc.CcwButton];
                        if (n > 0) enc.OnBurst(enc.CcwButton, n, ts);
                    }
                    if (enc.PushButton.HasValue && enc.PushButton.Value >= 0 && enc.PushButton.Value < counts.Length)
                    {
                        int n = counts[enc.PushButton.Value];
                        if (n > 0) enc.OnBurst(enc.PushButton.Value, n, ts);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "ENCMGR-E400", $"Error in OnButtonBursts: device={deviceId}", ex);
            }
        }

        /// <summary>
        /// Checks dictionary keys, so a caller removing an encoder must remove its key first for
        /// that encoder not to count.
        /// </summary>
        private bool IsButtonUsedByEncoder(string deviceId, int buttonIndex)
        {
            foreach (var kvp in _encoders)
            {
                if (kvp.Key.deviceId != deviceId) continue;
                if (buttonIndex == kvp.Key.cw || buttonIndex == kvp.Key.ccw ||
                    (kvp.Key.push.HasValue && buttonIndex == kvp.Key.push.Value))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Any exception from starting the enumeration, such as a missing or inaccessible folder,
        /// yields an empty sequence instead.
        /// </summary>
        private static IEnumerable<string> SafeEnumFiles(string dir, string pattern)
        {
            try { return Directory.EnumerateFiles(dir, pattern); }
            catch { return Array.Empty<string>(); }
        }

        /// <summary>
        /// A device appears here only after RegisterWinWingFcuEncoders has run for it; nothing in
        /// this class removes it.
        /// </summary>
        public bool IsWinWingFcuDevice(string deviceId) => _winwingFcuDevices.ContainsKey(deviceId);
        public bool IsWinWingFcuDevice(Guid deviceId) => IsWinWingFcuDevice(deviceId.ToString());

        /// <summary>
        /// Marks the device and adds fixed button indices to the membership set without creating
        /// any LogicalEncoder, so the standard path skips those buttons while OnButtonChanged
        /// routes them nowhere unless an encoder on that device also uses them.
        /// </summary>
        public void RegisterWinWingFcuEncoders(string deviceId)
        {
            _winwingFcuDevices.TryAdd(deviceId, 0);
            // The two lists overlap; TryAdd ignores indices already present, so overlaps and
            // repeated calls for the same device change nothing.
            int[] singleByteIndices = { 9, 10, 13, 14, 17, 18, 21, 22 };
            int[] twoByteIndices = { 17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 38, 39 };
            foreach (var idx in singleByteIndices)
                _buttonMembership.TryAdd((deviceId, idx), 0);
            foreach (var idx in twoByteIndices)
                _buttonMembership.TryAdd((deviceId, idx), 0);
            _logger?.LogVerbose(MODULE_ID, "ENCMGR-WW01", $"Registered WinWing FCU and PAP-3 encoder buttons for device {deviceId}");
        }
    }
}
