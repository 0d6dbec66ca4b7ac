/*
 * Drives a HID panel with four numeric displays, indicator lamps and buttons. It turns the panel's
 * input reports into named input events and turns output commands into a single feature report.
 * The constructor opens the HID stream and pushes an initial display frame. Start then launches a
 * background thread whose ReadLoop decodes each report, compares the button bytes with the
 * previous report and raises Input for presses, releases, selector moves and encoder turns. Send
 * and the Set methods only change cached display, lamp, brightness and power fields; nothing
 * reaches the panel until SendDisplayUpdate runs through a COMMIT command or CommitDisplays, which
 * packs every cached field into one report. Stop closes the stream to end the read thread and
 * reopens it so output keeps working, while Dispose marks the object disposed first so that no
 * reopen happens.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using HangarControl.Devices.Abstractions;
using HidSharp;
using static HangarControl.Diagnostics.Services.HcLog;
using HangarControl.Diagnostics;
using HangarControl.Diagnostics.Interfaces;

namespace HangarControl.Devices.WingFlex
{
    /// <summary>
    /// WingFlex FCU CUBE Device
    /// HID Protocol based on wingflex-fcu-cube.md specification
    /// Button/Encoder input detection + LED/DISPLAY output control
    /// </summary>
    public sealed class WingFlexFcuCubeDevice : IDuplexDevice
    {
        /// <summary>
        /// Source tag passed to every log and trace call in this class.
        /// </summary>
        private const string MODULE_ID = "WingFlexFcuCube";

        /// <summary>
        /// Taken from App once, when the class is first used; every call goes through ?., so a null
        /// logger just drops messages.
        /// </summary>
        private static readonly ILogService _log = App.Logger;

        // Device handle
        private readonly HidDevice _hidDevice;
        /// <summary>
        /// Null when the open in the constructor failed or the reopen in Stop failed; Start and
        /// SendDisplayUpdate both check for null before using it.
        /// </summary>
        private HidStream _stream;
        private Thread _readThread;
        /// <summary>
        /// Volatile because Stop writes it on the caller's thread while ReadLoop reads it on the
        /// read thread; clearing it ends the loop at its next check.
        /// </summary>
        private volatile bool _running;
        /// <summary>
        /// Set by Dispose before it calls Stop, so Stop skips the reopen and SendDisplayUpdate
        /// stops sending.
        /// </summary>
        private bool _disposed;

        // State tracking for button change detection
        private byte _prevByte6;
        /// <summary>
        /// The three button bytes hold the values from the previous input report. They start at
        /// zero, so any bit already set in the first report counts as a press. Only the read thread
        /// touches them.
        /// </summary>
        private byte _prevByte7;
        private byte _prevByte8;

        // HID Report header
        private const byte HEADER_0 = 0xF2;
        /// <summary>
        /// These three bytes are written at report positions 1 to 3 of every output frame.
        /// </summary>
        private const byte HEADER_1 = 0xE1;
        private const byte HEADER_2 = 0x03;

        // Display state (cached values)
        private int _spdValue;
        /// <summary>
        /// Last values received for the four displays. They are clamped only when a frame is built,
        /// and a set Dashes flag replaces the number with a dash code.
        /// </summary>
        private int _hdgValue;
        private int _altValue;
        private int _vsValue;
        private bool _spdDashes;
        private bool _hdgDashes;
        private bool _altDashes;
        private bool _vsDashes;

        // LED state
        private bool _locLed;
        /// <summary>
        /// Lamp, mode and test flags; each one becomes a single bit of report byte 7 or 8 in
        /// SendDisplayUpdate.
        /// </summary>
        private bool _ap1Led;
        private bool _ap2Led;
        private bool _athrLed;
        private bool _expedLed;
        private bool _apprLed;
        private bool _spdManaged;
        private bool _spdDashedIndicator;
        private bool _hdgManaged;
        private bool _hdgDashedIndicator;
        private bool _altManaged;
        private bool _vsDashedIndicator;
        private bool _spdMachMode;
        private bool _hdgTrkMode;
        private bool _testMode;
        
        // Background brightness
        private byte _backgroundBrightness = 255;
        
        // LCD brightness
        private byte _lcdBrightness = 255;
        
        // Power state
        private bool _powerOn = true;

        /// <summary>
        /// Flag indicating that display update should be sent
        /// </summary>
        private bool _displayUpdateNeeded;

        /// <summary>
        /// Guards the cached output fields while Send changes them and SendDisplayUpdate packs
        /// them. Send's COMMIT path calls SendDisplayUpdate while already holding this lock, which
        /// works because a C# lock can be re-entered by the same thread.
        /// </summary>
        private readonly object _displayLock = new object();

        public DeviceDescriptor Descriptor { get; }
        /// <summary>
        /// Derived from the descriptor Id by StableGuidFromString, so the same Id gives the same
        /// Guid on every run.
        /// </summary>
        public Guid DeviceId { get; }

        /// <summary>
        /// Raised on the read thread, not on the thread that called Start; exceptions thrown by
        /// handlers are caught and traced.
        /// </summary>
        public event EventHandler<DeviceInputEvent>? Input;

        /// <summary>
        /// Opens the stream and, on success, sends one frame built from the defaults: power on,
        /// both brightness levels 255, all displays zero and all lamps off. A failed or throwing
        /// open is only logged and leaves _stream null, so Start later throws and output is
        /// skipped.
        /// </summary>
        public WingFlexFcuCubeDevice(DeviceDescriptor descriptor, HidDevice hidDevice)
        {
            Descriptor = descriptor;
            _hidDevice = hidDevice;
            DeviceId = StableGuidFromString(descriptor.Id);

            try
            {
                if (_hidDevice.TryOpen(out _stream))
                {
                _log?.LogVerbose(MODULE_ID, "WFFC-001", $"Opened WingFlex FCU CUBE: {descriptor.DisplayName}");

                    Trace(MODULE_ID,
                        $"[WingFlexFcuCube] Opened device: MaxFeat={_hidDevice.GetMaxFeatureReportLength()} MaxIn={_hidDevice.GetMaxInputReportLength()}");

                    _powerOn = true;
                    SendDisplayUpdate();
                }
                else
                {
                _log?.LogError(MODULE_ID, "WFFC-002", $"Failed to open WingFlex FCU CUBE: {descriptor.DisplayName}");
                }
            }
            catch (Exception ex)
            {
            _log?.LogError(MODULE_ID, "WFFC-003", $"Error opening WingFlex FCU CUBE: {ex.Message}");
            }
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the Id with MD5 and uses the 16-byte digest directly as the
        /// Guid bytes. A null Id is hashed as an empty string.
        /// </summary>
        private static Guid StableGuidFromString(string s)
        {
            using var md5 = System.Security.Cryptography.MD5.Create();
            var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""));
            return new Guid(hash);
        }

        #region Input Device Methods

        /// <summary>
        /// Throws after Dispose and returns quietly if already running. With no open stream it logs
        /// and throws InvalidOperationException; any exception here is logged and rethrown to the
        /// caller.
        /// </summary>
        public void Start()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(WingFlexFcuCubeDevice));
            if (_running) return;

            try
            {
            _log?.LogVerbose(MODULE_ID, "WFFC-020", $"Starting WingFlex FCU CUBE input: {Descriptor.DisplayName}");

                if (_stream == null)
                {
                _log?.LogError(MODULE_ID, "WFFC-021", $"Cannot start: stream not open for {Descriptor.DisplayName}");
                throw new InvalidOperationException("Device stream not open");
                }

                // Enable reading
                _stream.ReadTimeout = Timeout.Infinite;

                // Set before the thread starts so ReadLoop's while condition holds on its first
                // check. The infinite read timeout set just above makes Read block until a report
                // arrives, so Stop must close the stream to unblock it.
                _running = true;
                // A background thread cannot keep the process alive at exit, and putting the
                // device Id in the name tells several panels' threads apart.
                _readThread = new Thread(ReadLoop)
                {
                    Name = "WingFlexFcuCube-Input-" + Descriptor.Id,
                    IsBackground = true
                };
                _readThread.Start();

            _log?.LogVerbose(MODULE_ID, "WFFC-022", $"WingFlex FCU CUBE input started: {Descriptor.DisplayName}");
            }
            catch (Exception ex)
            {
            _log?.LogError(MODULE_ID, "WFFC-023", $"Failed to start WingFlex FCU CUBE input: {Descriptor.DisplayName}", ex);
                throw;
            }
        }

        /// <summary>
        /// Returns at once when not running, so calling it twice or before Start does nothing.
        /// Errors are logged, not thrown.
        /// </summary>
        public void Stop()
        {
            if (!_running) return;

            try
            {
            _log?.LogVerbose(MODULE_ID, "WFFC-030", $"Stopping WingFlex FCU CUBE input: {Descriptor.DisplayName}");

                _running = false;

                // Close stream
                try { _stream?.Close(); } catch { }

                // Closing the stream just above makes the blocked Read throw so the loop can exit.
                // The join waits up to 2000 ms and only logs a warning if the thread is still
                // alive.
                if (_readThread != null && !_readThread.Join(2000))
                {
                _log?.LogWarning(MODULE_ID, "WFFC-031", $"Read thread did not terminate gracefully: {Descriptor.DisplayName}");
                }

                // Reopen so output reports and a later Start use a live stream.
                if (!_disposed)
                {
                    // Reopens the device because the close above ended the old stream. A failed
                    // reopen leaves _stream null, so later output is skipped and Start throws.
                    // This step is skipped when Dispose is the caller.
                    try { _stream = _hidDevice.TryOpen(out var reopened) ? reopened : null; } catch { _stream = null; }
                }

            _log?.LogVerbose(MODULE_ID, "WFFC-032", $"WingFlex FCU CUBE input stopped: {Descriptor.DisplayName}");
            }
            catch (Exception ex)
            {
            _log?.LogError(MODULE_ID, "WFFC-033", $"Error stopping WingFlex FCU CUBE input: {Descriptor.DisplayName}", ex);
            }
        }

        #endregion

        #region Input Device Read Loop

        /// <summary>
        /// Runs on the read thread until _running is cleared or _stream becomes null. Timeouts are
        /// ignored, and an ObjectDisposedException from the closed stream ends the loop. Any other
        /// error while still running is traced and followed by a 100 ms pause, so a lasting fault
        /// does not spin the CPU; an error after Stop cleared _running just loops back to the exit
        /// check.
        /// </summary>
        private void ReadLoop()
        {
            var buffer = new byte[65]; // HID report can be up to 64 bytes + report ID

            while (_running && _stream != null)
            {
                try
                {
                    // ProcessInputReport reads fixed positions of the whole buffer and does not
                    // look at bytesRead.
                    int bytesRead = _stream.Read(buffer);

                    if (bytesRead > 0)
                    {
                        ProcessInputReport(buffer);
                    }
                }
                catch (TimeoutException)
                {
                    // Expected when no data available - continue loop
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    if (_running)
                    {
                        Trace(MODULE_ID, $"[WingFlexFcuCube] Read error: {ex.Message}");
                        Thread.Sleep(100);
                    }
                }
            }
        }

        /// <summary>
        /// Decodes one report in a fixed order. The three button bytes go through change detection
        /// first, then each nonzero encoder byte raises its own event, and only afterwards are the
        /// button bytes saved as the new previous state.
        /// </summary>
        private void ProcessInputReport(byte[] buffer)
        {
            // HID report format:
            // Byte 0: Report ID (0x00)
            // Byte 1: Header (F2)
            // Byte 2: Header (E1)
            // Byte 3: Header (03)
            // Byte 6-8: Switches and buttons
            // Byte 11-14: Encoder deltas (signed int8)

            int offset = (buffer[0] == 0x00) ? 1 : 0;

            // When byte 0 is a zero report ID, every position shifts by one: with offset 1, byte 6
            // is buffer[7] and encoder bytes 11 to 14 are buffer[12] to buffer[15]. The length
            // check requires room for position 16 past the offset.
            if (buffer.Length < offset + 17)
            {
                return;
            }

            // Parse switch bytes
            byte byte6 = buffer[offset + 6]; // Speed/Heading buttons + selector
            byte byte7 = buffer[offset + 7]; // Alt/VS buttons + AP1/AP2/ATHR
            byte byte8 = buffer[offset + 8]; // LOC/EXPED/APPR

            // Process button/switch state changes and events
            ProcessButtonChanges(byte6, byte7, byte8);

            // Parse and process encoder deltas
            sbyte speedDelta = (sbyte)buffer[offset + 11];
            // Encoder bytes are two's-complement signed deltas, so 0x03 reads as +3 and 0xFE as
            // -2. Zero means no turn and raises nothing.
            sbyte headingDelta = (sbyte)buffer[offset + 12];
            sbyte altitudeDelta = (sbyte)buffer[offset + 13];
            sbyte verticalSpeedDelta = (sbyte)buffer[offset + 14];

            if (speedDelta != 0)
            {
                RaiseEncoderEvent("SPD_ENCODER", speedDelta);
            }
            if (headingDelta != 0)
            {
                RaiseEncoderEvent("HDG_ENCODER", headingDelta);
            }
            if (altitudeDelta != 0)
            {
                RaiseEncoderEvent("ALT_ENCODER", altitudeDelta);
            }
            if (verticalSpeedDelta != 0)
            {
                RaiseEncoderEvent("VS_ENCODER", verticalSpeedDelta);
            }

            // Store state for next comparison
            _prevByte6 = byte6;
            // Saved after both button and encoder handling, so the next report is compared against
            // this one.
            _prevByte7 = byte7;
            _prevByte8 = byte8;
        }

        /// <summary>
        /// Compares each bit of the three button bytes with the previous report. Bits 0x40 and 0x80
        /// of byte 6 form one selector that is reported as a single value; every other listed bit
        /// goes through CheckButton.
        /// </summary>
        private void ProcessButtonChanges(byte byte6, byte byte7, byte byte8)
        {
            // Check Byte 6 (Speed/Heading buttons + selectors)
            CheckButton(byte6, _prevByte6, 0x01, "SPD_MACH_SWITCH");
            CheckButton(byte6, _prevByte6, 0x02, "SPD_PUSH");
            CheckButton(byte6, _prevByte6, 0x04, "SPD_PULL");
            CheckButton(byte6, _prevByte6, 0x08, "HDG_TRK_SWITCH");
            CheckButton(byte6, _prevByte6, 0x10, "HDG_PUSH");
            CheckButton(byte6, _prevByte6, 0x20, "HDG_PULL");

            // Byte 6 selectors (100/1000)
            bool b6_100 = (byte6 & 0x40) != 0;
            // When either selector bit changes, the value sent is 100 if 0x40 is set, else 1000 if
            // 0x80 is set, else 0, so with both bits set 100 wins. For example, 0x40 to 0x80
            // raises ALT_SELECTOR = 1000, and 0x80 to 0x00 raises 0.
            bool b6_1000 = (byte6 & 0x80) != 0;
            bool prev6_100 = (_prevByte6 & 0x40) != 0;
            bool prev6_1000 = (_prevByte6 & 0x80) != 0;

            if (b6_100 != prev6_100 || b6_1000 != prev6_1000)
            {
                string val = b6_100 ? "100" : (b6_1000 ? "1000" : "OFF");
                RaiseInputEvent("ALT_SELECTOR", val == "100" ? 100.0 : (val == "1000" ? 1000.0 : 0), "Selector");
            }

            // Check Byte 7 (Altitude/VS buttons)
            CheckButton(byte7, _prevByte7, 0x01, "ALT_PUSH");
            CheckButton(byte7, _prevByte7, 0x02, "ALT_PULL");
            CheckButton(byte7, _prevByte7, 0x04, "VS_PUSH");
            CheckButton(byte7, _prevByte7, 0x08, "VS_PULL");
            CheckButton(byte7, _prevByte7, 0x10, "METRIC_ALT");
            CheckButton(byte7, _prevByte7, 0x20, "AP1");
            CheckButton(byte7, _prevByte7, 0x40, "AP2");
            CheckButton(byte7, _prevByte7, 0x80, "ATHR");

            // Check Byte 8 (LOC/EXPED/APPR buttons)
            CheckButton(byte8, _prevByte8, 0x01, "LOC");
            CheckButton(byte8, _prevByte8, 0x02, "EXPED");
            CheckButton(byte8, _prevByte8, 0x04, "APPR");
        }

        /// <summary>
        /// Raises 1.0 on a 0-to-1 edge of the masked bit and 0.0 on a 1-to-0 edge; an unchanged bit
        /// raises nothing, so a held button gives exactly one press and one release. For example,
        /// previous 0x00 and current 0x22 with mask 0x02 raises SPD_PUSH = 1.
        /// </summary>
        private void CheckButton(byte current, byte previous, byte mask, string controlName)
        {
            bool newState = (current & mask) != 0;
            bool oldState = (previous & mask) != 0;

            if (newState && !oldState)
            {
                // Button pressed
                RaiseInputEvent(controlName, 1.0, "Button");
            }
            else if (!newState && oldState)
            {
                // Button released
                RaiseInputEvent(controlName, 0.0, "Button");
            }
        }

        /// <summary>
        /// Traces, then invokes Input. Any exception from a handler is caught and traced here, so
        /// it cannot reach ReadLoop and stop reading.
        /// </summary>
        private void RaiseInputEvent(string control, double value, string kind)
        {
            try
            {
                Trace(MODULE_ID, $"[WingFlexFcuCube] Input: {control} = {value} ({kind})");

                Input?.Invoke(this, new DeviceInputEvent(control, value, kind));
            }
            catch (Exception ex)
            {
                Trace(MODULE_ID, $"[WingFlexFcuCube] Error raising input event: {ex.Message}");
            }
        }

        /// <summary>
        /// Works like RaiseInputEvent, but with kind Encoder and the signed delta as the value, so
        /// a delta of -2 arrives as -2.0.
        /// </summary>
        private void RaiseEncoderEvent(string control, sbyte delta)
        {
            try
            {
                Trace(MODULE_ID, $"[WingFlexFcuCube] Encoder: {control} = {delta}");

                Input?.Invoke(this, new DeviceInputEvent(control, delta, "Encoder"));
            }
            catch (Exception ex)
            {
                Trace(MODULE_ID, $"[WingFlexFcuCube] Error raising encoder event: {ex.Message}");
            }
        }

        #endregion

        #region Output Device Methods

        /// <summary>
        /// Updates one cached field under _displayLock, chosen by control name without regard to
        /// case; nothing goes to the panel except on COMMIT. Display values are truncated to int,
        /// so 250.7 shows 250, and lamp or mode values count as on for any nonzero value. Unknown
        /// names are traced and leave the update flag as it is.
        /// </summary>
        public void Send(DeviceOutputCommand command)
        {
            lock (_displayLock)
            {
                switch (command.Control.ToUpperInvariant())
                {
                    case "DISPLAY:SPD":
                        _spdValue = (int)command.Value;
                        // Dashes is true only when Meta holds a Dashes entry that is the bool
                        // true. A missing Meta, a missing key or a non-bool value clears it, so
                        // each DISPLAY command sets the dash state afresh.
                        _spdDashes = command.Meta?.TryGetValue("Dashes", out var sd) == true && sd is bool spdDashes && spdDashes;
                        break;

                    case "DISPLAY:HDG":
                        _hdgValue = (int)command.Value;
                        _hdgDashes = command.Meta?.TryGetValue("Dashes", out var hd) == true && hd is bool hdgDashes && hdgDashes;
                        break;

                    case "DISPLAY:ALT":
                        _altValue = (int)command.Value;
                        _altDashes = command.Meta?.TryGetValue("Dashes", out var ad) == true && ad is bool altDashes && altDashes;
                        break;

                    case "DISPLAY:VS":
                        _vsValue = (int)command.Value;
                        _vsDashes = command.Meta?.TryGetValue("Dashes", out var vd) == true && vd is bool vsDashes && vsDashes;
                        break;

                    case "LED:LOC":
                        _locLed = command.Value != 0;
                        break;

                    case "LED:AP1":
                        _ap1Led = command.Value != 0;
                        break;

                    case "LED:AP2":
                        _ap2Led = command.Value != 0;
                        break;

                    case "LED:ATHR":
                        _athrLed = command.Value != 0;
                        break;

                    case "LED:EXPED":
                        _expedLed = command.Value != 0;
                        break;

                    case "LED:APPR":
                        _apprLed = command.Value != 0;
                        break;

                    case "LED:SPD_MANAGED":
                        _spdManaged = command.Value != 0;
                        break;

                    case "LED:HDG_MANAGED":
                        _hdgManaged = command.Value != 0;
                        break;

                    case "LED:ALT_MANAGED":
                        _altManaged = command.Value != 0;
                        break;

                    case "LED:SPD_DASHED":
                        _spdDashedIndicator = command.Value != 0;
                        break;

                    case "LED:HDG_DASHED":
                        _hdgDashedIndicator = command.Value != 0;
                        break;

                    case "LED:VS_DASHED":
                        _vsDashedIndicator = command.Value != 0;
                        break;

                    case "MODE:SPD_MACH":
                        _spdMachMode = command.Value != 0;
                        break;

                    case "MODE:HDG_TRK":
                        _hdgTrkMode = command.Value != 0;
                        break;

                    case "BRIGHTNESS:BACKGROUND":
                        // Clamped to 0..255 before the byte cast, so 300 becomes 255 and -5
                        // becomes 0 instead of wrapping around.
                        _backgroundBrightness = (byte)Math.Clamp((int)command.Value, 0, 255);
                        break;

                    case "BRIGHTNESS:LCD":
                        _lcdBrightness = (byte)Math.Clamp((int)command.Value, 0, 255);
                        break;

                    case "POWER":
                        _powerOn = command.Value != 0;
                        break;

                    case "TEST":
                        _testMode = command.Value != 0;
                        break;

                    case "COMMIT":
                        // Send display update with current state
                        SendDisplayUpdate();
                        // Sends at once while the lock is held, and returns before the flag
                        // assignment below because the send clears that flag itself.
                        return;

                    default:
                        Trace(MODULE_ID, $"[WingFlexFcuCube] Unknown output control: {command.Control}");
                        return;
                }

                // Mark that display needs update
                _displayUpdateNeeded = true;
            }
        }

        /// <summary>
        /// Sends the cached state without going through a COMMIT command.
        /// </summary>
        public void CommitDisplays()
        {
            SendDisplayUpdate();
        }

        /// <summary>
        /// Builds the whole frame from the cached fields on every call, so one call sends all
        /// displays, lamps, brightness and power together. It does nothing after Dispose or with no
        /// stream. Send errors are only traced, and the update flag then stays set.
        /// </summary>
        private void SendDisplayUpdate()
        {
            if (_disposed || _stream == null) return;

            try
            {
                lock (_displayLock)
                {
                    // Build HID feature report
                    var report = new byte[65];

                    // Report ID
                    report[0] = 0x00;

                    // Header
                    report[1] = HEADER_0;
                    // Bytes 0 to 6 are fixed: a zero report ID, the three header bytes, then 0x03,
                    // 0x01 and 0x03.
                    report[2] = HEADER_1;
                    report[3] = HEADER_2;

                    // Command
                    report[4] = 0x03;

                    // Direction
                    report[5] = 0x01;

                    // Mode
                    report[6] = 0x03;

                    // LED hi byte
                    byte ledHiByte = 0x00;
                    // Each set flag ORs in one bit; for example, AP1 and ATHR on with everything
                    // else off gives 0x02 | 0x08 = 0x0A.
                    if (_locLed) ledHiByte |= 0x01;
                    if (_ap1Led) ledHiByte |= 0x02;
                    if (_ap2Led) ledHiByte |= 0x04;
                    if (_athrLed) ledHiByte |= 0x08;
                    if (_expedLed) ledHiByte |= 0x10;
                    if (_apprLed) ledHiByte |= 0x20;
                    if (_spdManaged) ledHiByte |= 0x40;
                    if (_spdDashedIndicator) ledHiByte |= 0x80;
                    report[7] = ledHiByte;

                    // LED lo byte
                    byte ledLoByte = 0x00;
                    // The lower byte also carries the two mode flags and test mode; for example,
                    // SPD_MACH mode plus test mode gives 0x10 | 0x40 = 0x50.
                    if (_hdgManaged) ledLoByte |= 0x01;
                    if (_hdgDashedIndicator) ledLoByte |= 0x02;
                    if (_altManaged) ledLoByte |= 0x04;
                    if (_vsDashedIndicator) ledLoByte |= 0x08;
                    if (_spdMachMode) ledLoByte |= 0x10;
                    if (_hdgTrkMode) ledLoByte |= 0x20;
                    if (_testMode) ledLoByte |= 0x40;
                    report[8] = ledLoByte;

                    // Power
                    byte powerBlock = 0x00;
                    // Only bit 0 carries power; the other bits of byte 9 stay zero.
                    if (_powerOn) powerBlock |= 0x01;
                    report[9] = powerBlock;

                    // Block order
                    report[10] = 0x02;
                    // Bytes 10 and 11 are fixed at 0x02 and are followed by background and LCD
                    // brightness in bytes 12 and 13.
                    report[11] = 0x02;

                    // Brightness
                    report[12] = _backgroundBrightness;
                    report[13] = _lcdBrightness;

                    // Displays
                    report[14] = 0x03; // Block number
                    // Bytes 16 to 23 hold four 16-bit display values, high byte first; the rest of
                    // the 65-byte frame stays zero.
                    report[15] = 0x08; // Block size: 8 bytes total

                    // SPD: 2 bytes (sub-bytes 0-1)
                    ushort spdValue = _spdDashes ? (ushort)0xFFFF : (ushort)Math.Clamp(_spdValue, 0, 999);
                    // Speed is clamped to 0..999, and dashes send 0xFFFF. For example, 250 becomes
                    // 0x00FA and is written as 0x00 then 0xFA.
                    report[16] = (byte)(spdValue >> 8);
                    report[17] = (byte)(spdValue & 0xFF);

                    // HDG: 2 bytes (sub-bytes 2-3)
                    ushort hdgValue = _hdgDashes ? (ushort)0xFFFF : (ushort)Math.Clamp(_hdgValue, 0, 359);
                    // Heading is clamped to 0..359, so 400 is sent as 359, written as 0x01 then
                    // 0x67.
                    report[18] = (byte)(hdgValue >> 8);
                    report[19] = (byte)(hdgValue & 0xFF);

                    // ALT: 2 bytes (sub-bytes 4-5)
                    ushort altValue = _altDashes ? (ushort)0xFFFF : (ushort)Math.Clamp(_altValue, 0, 50000);
                    // Altitude is clamped to 0..50000, which still fits in an unsigned 16-bit
                    // value. For example, 35000 is 0x88B8, sent as 0x88 then 0xB8.
                    report[20] = (byte)(altValue >> 8);
                    report[21] = (byte)(altValue & 0xFF);

                    // VS: 2 bytes (sub-bytes 6-7) - signed
                    short vsValue = _vsDashes ? unchecked((short)0x8000) : (short)Math.Clamp(_vsValue, -9999, 9999);
                    // Vertical speed keeps its sign as two's complement after clamping to
                    // -9999..9999, so -500 becomes 0xFE0C and is sent as 0xFE then 0x0C. Dashes
                    // send 0x8000, the most negative short, which the clamp can never produce.
                    report[22] = (byte)((ushort)vsValue >> 8);
                    report[23] = (byte)((ushort)vsValue & 0xFF);

                    // Send feature report
                    _stream.SetFeature(report);

                    // Cleared only after SetFeature returns without throwing.
                    _displayUpdateNeeded = false;
                }
            }
            catch (Exception ex)
            {
                Trace(MODULE_ID, $"[WingFlexFcuCube] Display update error: {ex.Message}");
            }
        }

        #endregion

        #region Direct Control Methods

        /// <summary>
        /// Set speed display value
        /// </summary>
        public void SetSpeed(int value, bool dashes = false)
        {
            // The Set methods only change cached fields, and the change reaches the panel on the
            // next COMMIT or CommitDisplays call. They leave the update flag as it is.
            _spdValue = value;
            _spdDashes = dashes;
        }

        /// <summary>
        /// Set heading display value
        /// </summary>
        public void SetHeading(int value, bool dashes = false)
        {
            _hdgValue = value;
            _hdgDashes = dashes;
        }

        /// <summary>
        /// Set altitude display value
        /// </summary>
        public void SetAltitude(int value, bool dashes = false)
        {
            _altValue = value;
            _altDashes = dashes;
        }

        /// <summary>
        /// Set vertical speed display value
        /// </summary>
        public void SetVerticalSpeed(int value, bool dashes = false)
        {
            _vsValue = value;
            _vsDashes = dashes;
        }

        /// <summary>
        /// Set LED state
        /// </summary>
        public void SetLed(string led, bool on)
        {
            // Names match without regard to case, and an unknown name changes nothing and is not
            // traced.
            switch (led.ToUpperInvariant())
            {
                case "LOC":
                    _locLed = on;
                    break;
                case "AP1":
                    _ap1Led = on;
                    break;
                case "AP2":
                    _ap2Led = on;
                    break;
                case "ATHR":
                    _athrLed = on;
                    break;
                case "EXPED":
                    _expedLed = on;
                    break;
                case "APPR":
                    _apprLed = on;
                    break;
            }
        }

        /// <summary>
        /// Set managed LED state
        /// </summary>
        public void SetManagedDot(string target, bool on)
        {
            // Only SPD, HDG and ALT have managed dots; any other target is ignored.
            switch (target.ToUpperInvariant())
            {
                case "SPD":
                    _spdManaged = on;
                    break;
                case "HDG":
                    _hdgManaged = on;
                    break;
                case "ALT":
                    _altManaged = on;
                    break;
            }
        }

        /// <summary>
        /// Set backlight brightness
        /// </summary>
        public void SetBrightness(byte background, byte lcd)
        {
            // Values are stored as given, since the byte type already limits them to 0..255.
            _backgroundBrightness = background;
            _lcdBrightness = lcd;
        }

        /// <summary>
        /// Set power state
        /// </summary>
        public void SetPower(bool on)
        {
            // Changes the cached bit that SendDisplayUpdate writes to report byte 9.
            _powerOn = on;
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Sets _disposed before calling Stop, so Stop ends the read thread without reopening the
        /// stream; it then closes and disposes whatever stream remains. A second call returns at
        /// once, and all exceptions are swallowed.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;

            _disposed = true;

            try
            {
                Stop();
                Thread.Sleep(20);

                // If input was running, Stop has already closed this stream; if it never ran, this
                // is where the stream opened in the constructor gets closed.
                _stream?.Close();
                _stream?.Dispose();
            }
            catch { }
        }

        #endregion
    }
}
