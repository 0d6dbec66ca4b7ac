using HangarControl.Devices.Abstractions;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;
using HidSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace HangarControl.Devices.LogitechMultiPanel
{
    /// <summary>
    /// Logitech Multi Panel device implementation for reading input and driving displays
    /// </summary>
    public sealed class LogitechMultiPanelDevice : IDuplexDevice
    {
        /// <summary>
        /// Used as the logging module id and as the name in ObjectDisposedException.
        /// </summary>
        private const string MODULE_ID = "LogitechMultiPanelDevice";
        private static readonly ILogService _log = App.Logger;

        private readonly HidDevice _hidDevice;
        /// <summary>
        /// Not readonly because Start swaps in a new link from CreateLink once the old one reports
        /// IsClosed, such as after Stop.
        /// </summary>
        private LogitechPanelLink _link;
        /// <summary>
        /// Zero when the HID library cannot report the length; StageReport then refuses to build
        /// reports, so nothing is sent to the displays.
        /// </summary>
        private readonly int _featureLen;
        private Thread? _readThread;
        /// <summary>
        /// Volatile because Stop clears it from a caller thread while ReadLoop polls it on the
        /// reader thread.
        /// </summary>
        private volatile bool _running;
        /// <summary>
        /// Set at the start of Dispose so that later Dispose calls do nothing, Start throws and
        /// Send returns without acting.
        /// </summary>
        private bool _disposed;

        // Input state tracking
        private byte _prevByte1;
        /// <summary>
        /// The _prevByte fields hold the last processed bytes 1 to 3 and are read and written only
        /// by ProcessInputData on the reader thread. They start at zero, so a bit already set in
        /// the first report counts as a new press.
        /// </summary>
        private byte _prevByte2;
        private byte _prevByte3;
        /// <summary>
        /// Threshold in milliseconds, inclusive: a momentary switch held 400 ms or more is reported
        /// as _Long.
        /// </summary>
        private const int LONG_PRESS_MS = 400;
        /// <summary>
        /// Maps a momentary switch base name to the UTC time its press was seen. An entry is
        /// removed on release.
        /// </summary>
        private readonly Dictionary<string, DateTime> _pressStartTimes = new();

        // Display state
        private readonly byte[] _displayData = new byte[10];
        /// <summary>
        /// _displayData holds ten digit codes, five per row (indices 0 to 4 top, 5 to 9 bottom).
        /// _ledMask holds one bit per annunciator. Both are copied into the report by StageReport.
        /// </summary>
        private byte _ledMask;
        private bool _displayUpdateNeeded;
        /// <summary>
        /// Guards _displayData, _ledMask and _displayUpdateNeeded, which caller threads write and
        /// StageReport reads.
        /// </summary>
        private readonly object _displayLock = new();

        public DeviceDescriptor Descriptor { get; }

        /// <summary>
        /// Event raised when input is detected
        /// </summary>
        public event EventHandler<DeviceInputEvent>? Input;

        /// <summary>
        /// Initializes a new Logitech Multi Panel device instance
        /// </summary>
        public LogitechMultiPanelDevice(DeviceDescriptor descriptor, HidDevice hidDevice)
        {
            Descriptor = descriptor;
            _hidDevice = hidDevice;

            // Initialize display data to clear
            for (int i = 0; i < _displayData.Length; i++)
            {
                // 15 is the code SetDisplayRow uses for a blank digit, so the panel starts with
                // both rows empty.
                _displayData[i] = 15;
            }

            // Get feature report length
            try
            {
                _featureLen = _hidDevice.GetMaxFeatureReportLength();
            }
            catch
            {
                _featureLen = 0;
            }

            // The link is created even when the length query failed; opening and later staging
            // decide separately whether the device is usable.
            _link = CreateLink();

            // Attempt to open stream
            try
            {
                // Open failures are only logged, so the object is still constructed. Start tries
                // to open the link again.
                if (_link.Open())
                {
                    if (_log != null)
                    {
                        _log.LogVerbose(MODULE_ID, "LMPD-000",
                            $"FeatureLen={_featureLen}");
                        _log.LogVerbose(MODULE_ID, "LMPD-001",
                            $"Opened Logitech Multi Panel: {descriptor.DisplayName}");
                    }
                    // Runs only after a successful open, so the first report is never staged on a
                    // closed link.
                    Initialize();
                }
                else
                {
                    if (_log != null)
                    {
                        _log.LogError(MODULE_ID, "LMPD-002",
                            $"Failed to open Logitech Multi Panel: {descriptor.DisplayName}");
                    }
                }
            }
            catch (Exception ex)
            {
                if (_log != null)
                {
                    _log.LogError(MODULE_ID, "LMPD-003",
                        $"Error opening Logitech Multi Panel: {ex.Message}");
                }
            }
        }

        private LogitechPanelLink CreateLink()
        {
            return new LogitechPanelLink(_hidDevice, MODULE_ID, "LMPD", Descriptor.DisplayName, "displays");
        }

        /// <summary>
        /// Initialize the device after opening
        /// </summary>
        private void Initialize()
        {
            try
            {
                // Just clear/update displays - no mode setting needed for this device
                _displayUpdateNeeded = true;
                // Stages the blank digits and a zero LED mask that the constructor left in the
                // buffers.
                UpdateDisplays();

                _log?.LogVerbose(MODULE_ID, "LMPD-010",
                    "Logitech Multi Panel initialized successfully");
            }
            catch (Exception ex)
            {
                if (_log != null)
                {
                    _log.LogError(MODULE_ID, "LMPD-011",
                        $"Initialize error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Start reading input from the device
        /// </summary>
        public void Start()
        {
            if (_disposed) throw new ObjectDisposedException(MODULE_ID);
            // A second Start while running is a no-op, so only one reader thread exists at a time.
            if (_running) return;

            try
            {
                if (_log != null)
                    _log.LogVerbose(MODULE_ID, "LMPD-020",
                        $"Starting Logitech Multi Panel input: {Descriptor.DisplayName}");

                // A closed link is not reopened. A fresh one is built, so Start works after Stop
                // closed the previous link.
                if (_link.IsClosed) _link = CreateLink();

                if (!_link.IsOpen && !_link.Open())
                {
                    if (_log != null)
                        _log.LogError(MODULE_ID, "LMPD-021",
                            $"Cannot start: stream not open for {Descriptor.DisplayName}");
                    // Thrown inside the try, so it is logged again as LMPD-023 and then rethrown
                    // to the caller.
                    throw new InvalidOperationException("Device stream not open");
                }

                // Set before the thread starts, so ReadLoop's first check of _running already sees
                // true.
                _running = true;
                // Background thread, so it does not keep the process alive if Stop is never
                // called.
                _readThread = new Thread(ReadLoop)
                {
                    Name = "LogitechMultiPanel-Input-" + Descriptor.Id,
                    IsBackground = true
                };
                _readThread.Start();

                if (_log != null)
                    _log.LogVerbose(MODULE_ID, "LMPD-022",
                        $"Logitech Multi Panel input started: {Descriptor.DisplayName}");
            }
            catch (Exception ex)
            {
                if (_log != null)
                    _log.LogError(MODULE_ID, "LMPD-023",
                        $"Failed to start Logitech Multi Panel input: {Descriptor.DisplayName}", ex);
                throw;
            }
        }

        /// <summary>
        /// Stop reading input
        /// </summary>
        public void Stop()
        {
            // Also guards Dispose, which calls Stop even when Start never ran.
            if (!_running) return;

            try
            {
                if (_log != null)
                    _log.LogVerbose(MODULE_ID, "LMPD-030",
                        $"Stopping Logitech Multi Panel input: {Descriptor.DisplayName}");

                // Cleared first so both the loop condition and the predicate passed to link.Read
                // see false. The link is then closed with 500 passed to Close.
                _running = false;
                _link.Close(500);

                // Waits up to 2000 ms for the reader. A timeout only logs a warning, and the
                // thread is left to end on its own.
                if (_readThread != null && !_readThread.Join(2000))
                {
                    if (_log != null)
                        _log.LogWarning(MODULE_ID, "LMPD-031",
                            $"Read thread did not stop gracefully for {Descriptor.DisplayName}");
                }

                if (_log != null)
                    _log.LogVerbose(MODULE_ID, "LMPD-032",
                        $"Logitech Multi Panel input stopped: {Descriptor.DisplayName}");
            }
            catch (Exception ex)
            {
                if (_log != null)
                    _log.LogError(MODULE_ID, "LMPD-033",
                        $"Error stopping Logitech Multi Panel input: {Descriptor.DisplayName}", ex);
            }
        }

        /// <summary>
        /// Main input reading loop
        /// </summary>
        private void ReadLoop()
        {
            if (_log != null)
                _log.LogVerbose(MODULE_ID, "LMPD-040",
                    $"Multi Panel input read loop started for {Descriptor.DisplayName}");

            // Keeps the link current at thread start, so a later replacement of _link by Start
            // does not switch this loop to another link.
            LogitechPanelLink link = _link;
            int maxInputLen = _hidDevice.GetMaxInputReportLength();
            // At least four bytes, because ProcessInputData reads indices 1 to 3. Byte 0 is never
            // passed on.
            byte[] buffer = new byte[Math.Max(maxInputLen, 4)];
            HcLog.Trace(MODULE_ID, $"[LMP-DEVICE] MaxInputReportLength={maxInputLen}, using buffer size={buffer.Length}");

            while (_running)
            {
                // The predicate lets Read check whether the device is still running. A negative
                // result ends the loop even while _running is still true.
                int read = link.Read(buffer, () => _running);
                if (read < 0)
                {
                    break;
                }

                // Reports shorter than four bytes are not decoded. A non-empty short report is
                // logged, and a zero-length read is skipped silently.
                if (read >= 4)
                {
                    try
                    {
                        // An exception from decoding or from an Input handler is logged and the
                        // loop keeps reading. In that case the _prevByte fields are not updated
                        // for that report.
                        ProcessInputData(buffer[1], buffer[2], buffer[3]);
                    }
                    catch (Exception ex)
                    {
                        if (_log != null)
                            _log.LogWarning(MODULE_ID, "LMPD-048",
                                $"Error handling input from {Descriptor.DisplayName}: {ex.Message}");
                    }
                }
                else if (read > 0 && _log != null)
                {
                    _log.LogVerbose(MODULE_ID, "LMPD-041",
                        $"Unexpected input data length: {read} bytes (expected 4+)");
                }
            }

            if (_log != null)
                _log.LogVerbose(MODULE_ID, "LMPD-044",
                    $"Multi Panel input read loop ended for {Descriptor.DisplayName}");
        }

        /// <summary>
        /// Process input data from the device
        /// </summary>
        private void ProcessInputData(byte byte1, byte byte2, byte byte3)
        {
            // 1. Mode knobs
            string? currentMode = null;
            // Only the lowest set bit among 0x01 to 0x10 counts as the mode. For example, byte1 =
            // 0x05 yields ALT, because bit 0x01 is tested first.
            if ((byte1 & 0x01) != 0) currentMode = "ALT";
            else if ((byte1 & 0x02) != 0) currentMode = "VS";
            else if ((byte1 & 0x04) != 0) currentMode = "IAS";
            else if ((byte1 & 0x08) != 0) currentMode = "HDG";
            else if ((byte1 & 0x10) != 0) currentMode = "CRS";

            // The same priority rules are applied to the previous byte, so both modes are derived
            // the same way before comparing.
            string? prevMode = null;
            if ((_prevByte1 & 0x01) != 0) prevMode = "ALT";
            else if ((_prevByte1 & 0x02) != 0) prevMode = "VS";
            else if ((_prevByte1 & 0x04) != 0) prevMode = "IAS";
            else if ((_prevByte1 & 0x08) != 0) prevMode = "HDG";
            else if ((_prevByte1 & 0x10) != 0) prevMode = "CRS";

            // An event fires only when a mode is present and differs from the last one. A report
            // with no mode bits raises nothing, and it also does not re-raise when the same mode
            // returns.
            if (currentMode != null && currentMode != prevMode)
            {
                RaiseInputEvent($"Mode_{currentMode}");
            }

            // 2. Encoder (rotation)
            if ((byte1 & 0x20) != 0 && (_prevByte1 & 0x20) == 0)
            {
                // Raised only on the 0 to 1 edge of bit 0x20. A bit held across consecutive
                // reports produces one step, and the next step needs the bit to clear first.
                RaiseInputEvent("Encoder_CW");
            }
            if ((byte1 & 0x40) != 0 && (_prevByte1 & 0x40) == 0)
            {
                RaiseInputEvent("Encoder_CCW");
            }

            // 3. Buttons
            // byte1 bit 7: AP
            if ((byte1 & 0x80) != 0 && (_prevByte1 & 0x80) == 0) RaiseInputEvent("Button_AP");
            // The press and release of AP are checked separately, so a report can raise either the
            // press or the _Released event for that bit, never both.
            RaiseReleaseEdge(byte1, _prevByte1, 0x80, "Button_AP");

            // byte2 bits
            if ((byte2 & 0x01) != 0 && (_prevByte2 & 0x01) == 0) RaiseInputEvent("Button_HDG");
            // Press edges for all byte2 buttons are raised before any release edges. A report
            // where one button goes down and another goes up therefore raises the press first.
            if ((byte2 & 0x02) != 0 && (_prevByte2 & 0x02) == 0) RaiseInputEvent("Button_NAV");
            if ((byte2 & 0x04) != 0 && (_prevByte2 & 0x04) == 0) RaiseInputEvent("Button_IAS");
            if ((byte2 & 0x08) != 0 && (_prevByte2 & 0x08) == 0) RaiseInputEvent("Button_ALT");
            if ((byte2 & 0x10) != 0 && (_prevByte2 & 0x10) == 0) RaiseInputEvent("Button_VS");
            if ((byte2 & 0x20) != 0 && (_prevByte2 & 0x20) == 0) RaiseInputEvent("Button_APR");
            if ((byte2 & 0x40) != 0 && (_prevByte2 & 0x40) == 0) RaiseInputEvent("Button_REV");

            RaiseReleaseEdge(byte2, _prevByte2, 0x01, "Button_HDG");
            RaiseReleaseEdge(byte2, _prevByte2, 0x02, "Button_NAV");
            RaiseReleaseEdge(byte2, _prevByte2, 0x04, "Button_IAS");
            RaiseReleaseEdge(byte2, _prevByte2, 0x08, "Button_ALT");
            RaiseReleaseEdge(byte2, _prevByte2, 0x10, "Button_VS");
            RaiseReleaseEdge(byte2, _prevByte2, 0x20, "Button_APR");
            RaiseReleaseEdge(byte2, _prevByte2, 0x40, "Button_REV");

            // AT ARM switch (byte2 bit 7)
            bool atArmNow = (byte2 & 0x80) != 0;
            bool atArmPrev = (_prevByte2 & 0x80) != 0;
            // Unlike the buttons, this bit is a latching state: both directions raise an event,
            // named _On or _Off.
            if (atArmNow != atArmPrev)
            {
                RaiseInputEvent(atArmNow
                    ? "Switch_AT_ARM_On"
                    : "Switch_AT_ARM_Off");
            }

            // 4. Momentary switches (byte3 bits 0-3)
            HandleMomentarySwitch(byte3, _prevByte3, 0x01, "Switch_Flaps_UP");
            // Each momentary switch raises _Pressed on the down edge. On the up edge it raises
            // _Short or _Long, followed by _Released.
            HandleMomentarySwitch(byte3, _prevByte3, 0x02, "Switch_Flaps_DOWN");
            HandleMomentarySwitch(byte3, _prevByte3, 0x04, "Switch_Trim_UP");
            HandleMomentarySwitch(byte3, _prevByte3, 0x08, "Switch_Trim_DOWN");

            // Saved last, so every comparison above uses the previous report rather than a partly
            // updated one.
            _prevByte1 = byte1;
            _prevByte2 = byte2;
            _prevByte3 = byte3;
        }

        private void HandleMomentarySwitch(byte current, byte prev, byte mask, string baseName)
        {
            bool isDown = (current & mask) != 0;
            bool wasDown = (prev & mask) != 0;

            if (isDown && !wasDown)
            {
                // DateTime.UtcNow is used both here and at release, so the measured duration is
                // not affected by local time changes.
                _pressStartTimes[baseName] = DateTime.UtcNow;
                RaiseInputEvent(baseName + "_Pressed");
            }
            else if (!isDown && wasDown)
            {
                if (_pressStartTimes.TryGetValue(baseName, out var startTime))
                {
                    // For example, a press at t and a release at t+450 ms gives 450, which is at
                    // least LONG_PRESS_MS, so _Long is raised. A release at t+399 ms raises
                    // _Short.
                    var duration = (DateTime.UtcNow - startTime).TotalMilliseconds;
                    _pressStartTimes.Remove(baseName);

                    if (duration >= LONG_PRESS_MS)
                    {
                        RaiseInputEvent(baseName + "_Long");
                    }
                    else
                    {
                        RaiseInputEvent(baseName + "_Short");
                    }
                }
                else
                {
                    // Without a recorded start time the release is treated as a short press, so a
                    // release event is never dropped.
                    RaiseInputEvent(baseName + "_Short");
                }
                RaiseInputEvent(baseName + "_Released");
            }
        }

        private void RaiseReleaseEdge(byte current, byte prev, byte mask, string controlName)
        {
            bool isDown = (current & mask) != 0;
            bool wasDown = (prev & mask) != 0;

            if (!isDown && wasDown)
            {
                // Only up edges are handled here. The callers raise the matching press events
                // themselves.
                RaiseInputEvent(controlName + "_Released");
            }
        }

        private void RaiseInputEvent(string controlName)
        {
            if (_log != null)
                _log.LogVerbose(MODULE_ID, "LMPD-050", $"Input: {controlName}");

            // Every event, including releases and switch-off states, is sent as kind "Button" with
            // value 1.0. The state is carried only in the control name suffix.
            var inputEvent = new DeviceInputEvent(
                control: controlName,
                value: 1.0,
                kind: "Button",
                meta: null
            );

            // Handlers run on whatever thread called this, which for input is the reader thread. A
            // handler that throws is caught by ReadLoop.
            Input?.Invoke(this, inputEvent);
        }

        /// <summary>
        /// Send output commands to the device
        /// </summary>
        public void Send(DeviceOutputCommand command)
        {
            // After Dispose, commands are dropped without an exception.
            if (_disposed) return;

            try
            {
                // Handle direct display update via Meta property
                if (command.Meta != null && command.Meta.ContainsKey("displayData"))
                {
                    // The payload must be a byte array of exactly 10 elements, five per row in
                    // display order. Anything else under this key is ignored without a log.
                    if (command.Meta["displayData"] is byte[] displayData && displayData.Length == 10)
                    {
                        lock (_displayLock)
                        {
                            // The array is copied, so the caller may reuse its buffer after Send
                            // returns.
                            Array.Copy(displayData, _displayData, 10);
                            _displayUpdateNeeded = true;
                        }

                        UpdateDisplays();
                        if (_log != null)
                            _log.LogVerbose(MODULE_ID, "LMPD-061",
                                $"Display update sent to {Descriptor.DisplayName}");
                    }
                }

                // Handle LED control via Meta property
                if (command.Meta != null && command.Meta.ContainsKey("ledMask"))
                {
                    object? ledMaskObj = command.Meta["ledMask"];
                    // Matches only a boxed byte. An int such as 3 under "ledMask" fails the
                    // pattern and is ignored. A command carrying both keys stages two reports.
                    if (ledMaskObj is byte ledMask)
                    {
                        lock (_displayLock)
                        {
                            _ledMask = ledMask;
                            _displayUpdateNeeded = true;
                        }
                        UpdateDisplays();

                        if (_log != null)
                            _log.LogVerbose(MODULE_ID, "LMPD-062",
                                $"LED mask update sent to {Descriptor.DisplayName}: 0x{ledMask:X2}");
                    }
                }
            }
            catch (Exception ex)
            {
                if (_log != null)
                    _log.LogError(MODULE_ID, "LMPD-064",
                        $"Error sending output to {Descriptor.DisplayName}", ex);
            }
        }

        /// <summary>
        /// Update displays with current data
        /// </summary>
        public void UpdateDisplays()
        {
            // The boolean result of StageReport is dropped here. Callers that need it, such as
            // ClearDisplays, call StageReport directly.
            StageReport();
        }

        private bool StageReport()
        {
            try
            {
                byte[] report;
                lock (_displayLock)
                {
                    // The flag is cleared on every call, including when the report is rejected
                    // below.
                    _displayUpdateNeeded = false;

                    // Bytes 0 to 12 are written below, so a feature length under 13 (including the
                    // 0 fallback) makes staging a no-op returning false.
                    if (_featureLen < 13) return false;

                    // Layout for _featureLen = 13: byte 0 is 0, bytes 1 to 10 are the digits, byte
                    // 11 is the LED mask and byte 12 is 0xff. Longer reports are zero after byte
                    // 12.
                    report = new byte[_featureLen];
                    report[0] = 0;
                    Array.Copy(_displayData, 0, report, 1, 10);
                    report[11] = _ledMask;
                    report[12] = 0xff;
                }

                // The report is built under the lock but staged outside it, so a slow link does
                // not block threads changing display state.
                bool success = _link.Stage(report);

                if (success)
                    if (_log != null)
                        _log.LogVerbose(MODULE_ID, "LMPD-070",
                            $"Display updated for {Descriptor.DisplayName}");

                return success;
            }
            catch (Exception ex)
            {
                if (_log != null)
                    _log.LogError(MODULE_ID, "LMPD-071",
                        $"Error updating displays: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Set left row display (xxxxx format with optional negative)
        /// </summary>
        public void SetTopRow(string value)
        {
            // Writes indices 0 to 4 of _displayData.
            SetDisplayRow(0, value);
        }

        /// <summary>
        /// Set right row display in xxxxx format (digits, minus and blanks).
        /// </summary>
        public void SetBottomRow(string value)
        {
            // Writes indices 5 to 9 of _displayData.
            SetDisplayRow(5, value);
        }

        /// <summary>
        /// Fill the right row with dash placeholders.
        /// </summary>
        public void SetBottomRowDash()
        {
            lock (_displayLock)
            {
                int start = 5;
                for (int i = 0; i < 5; i++)
                {
                    // 222 is the code SetDisplayRow uses for '-'.
                    _displayData[start + i] = 222;
                }
                _displayUpdateNeeded = true;
            }
            UpdateDisplays();
        }

        private void SetDisplayRow(int startIndex, string value)
        {
            try
            {
                lock (_displayLock)
                {
                    // Validate input - allow digits and minus only (7-segment display)
                    string validValue = new string(value.Where(c => char.IsDigit(c) || c == '-' || c == ' ').ToArray());

                    // Pad or trim to 5 characters
                    if (validValue.Length < 5)
                    {
                        // Right-aligns short values. For example, "42" becomes "   42", giving
                        // codes 15, 15, 15, 4, 2.
                        validValue = validValue.PadLeft(5, ' ');
                    }
                    else if (validValue.Length > 5)
                    {
                        // Keeps the last five characters. For example, "-1234567" becomes "34567",
                        // so the sign and leading digits are lost.
                        validValue = validValue.Substring(validValue.Length - 5);
                    }

                    // Map characters to display segments
                    for (int i = 0; i < 5; i++)
                    {
                        char c = validValue[i];
                        if (c >= '0' && c <= '9')
                        {
                            // Digits are stored as their numeric value 0 to 9, not as a character
                            // code.
                            _displayData[startIndex + i] = (byte)(c - '0'); // 0-9
                        }
                        else if (c == '-')
                        {
                            _displayData[startIndex + i] = 222; // Dash
                        }
                        else if (c == ' ')
                        {
                            _displayData[startIndex + i] = 15; // Blank
                        }
                        else
                        {
                            _displayData[startIndex + i] = 15;
                        }
                    }

                    _displayUpdateNeeded = true;
                }

                // Runs outside the lock because StageReport takes _displayLock itself.
                UpdateDisplays();
            }
            catch (Exception ex)
            {
                if (_log != null)
                    _log.LogError(MODULE_ID, "LMPD-080",
                        $"Error setting display row: {ex.Message}");
            }
        }

        /// <summary>
        /// Clear right/bottom display
        /// </summary>
        public void ClearBottomRow()
        {
            lock (_displayLock)
            {
                for (int i = 0; i < 5; i++)
                {
                    // 15 is the blank code, so this matches SetBottomRow("") without going through
                    // string filtering.
                    _displayData[5 + i] = 15;
                }
                _displayUpdateNeeded = true;
            }
            UpdateDisplays();
        }

        /// <summary>
        /// Set all 8 Annunciator LEDs (AP, HDG, NAV, IAS, ALT, VS, APR, REV) using a bitmask.
        /// The new state is sent with the next display update.
        /// </summary>
        public void SetLeds(byte ledMask)
        {
            lock (_displayLock)
            {
                // Unlike SetLed, this does not stage a report. The mask reaches the device only
                // when a later call runs StageReport.
                _ledMask = ledMask;
                _displayUpdateNeeded = true;
            }
        }

        /// <summary>
        /// Control individual Annunciator LEDs by name.
        /// </summary>
        public void SetLed(string ledName, bool on)
        {
            // Names are matched case-insensitively. Bit values run from 1 for AP to 128 for REV,
            // in the order of the byte2 buttons with AP first.
            byte mask = ledName.ToUpperInvariant() switch
            {
                "AP" => 1,
                "HDG" => 2,
                "NAV" => 4,
                "IAS" => 8,
                "ALT" => 16,
                "VS" => 32,
                "APR" => 64,
                "REV" => 128,
                _ => 0
            };

            // An unknown name leaves the mask unchanged and stages nothing.
            if (mask == 0) return;

            lock (_displayLock)
            {
                // Only the named bit changes. For example, mask 0x03 with SetLed("hdg", false)
                // becomes 0x01.
                if (on) _ledMask |= mask;
                else _ledMask &= (byte)~mask;
                _displayUpdateNeeded = true;
            }
            UpdateDisplays();
        }

        /// <summary>
        /// Clear both displays and turn off all annunciator LEDs
        /// </summary>
        public void ClearDisplays()
        {
            try
            {
                lock (_displayLock)
                {
                    for (int i = 0; i < _displayData.Length; i++)
                    {
                        _displayData[i] = 15;
                    }
                    _ledMask = 0;
                    _displayUpdateNeeded = true;
                }

                // Calls StageReport directly so the success log appears only when the link
                // accepted the blank report.
                if (StageReport())
                    if (_log != null)
                        _log.LogVerbose(MODULE_ID, "LMPD-090",
                            $"Displays cleared for {Descriptor.DisplayName}");
            }
            catch (Exception ex)
            {
                if (_log != null)
                    _log.LogError(MODULE_ID, "LMPD-091",
                        $"Error clearing displays: {ex.Message}");
            }
        }

        /// <summary>
        /// Dispose of the device and release resources
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            try
            {
                if (_log != null)
                    _log.LogVerbose(MODULE_ID, "LMPD-100",
                        $"Disposing Logitech Multi Panel: {Descriptor.DisplayName}");

                // Clearing runs before Stop and the final Close, so the blank report is staged
                // while the link is still open.
                ClearDisplays();
                Stop();
                // Closes the link even when Stop returned early because input was never started.
                _link.Close(500);

                if (_log != null)
                    _log.LogVerbose(MODULE_ID, "LMPD-101",
                        $"Logitech Multi Panel disposed: {Descriptor.DisplayName}");
            }
            catch (Exception ex)
            {
                if (_log != null)
                    _log.LogError(MODULE_ID, "LMPD-102",
                        $"Error disposing Logitech Multi Panel: {Descriptor.DisplayName}", ex);
            }
        }
    }
}
