using HangarControl.Devices.Abstractions;
using HangarControl.Diagnostics.Interfaces;
using HidSharp;
using System;
using System.Threading;

namespace HangarControl.Devices.LogitechRadioPanel
{
    /// <summary>
    /// Logitech Radio Panel: two mode selectors, two ACT/STBY buttons, two dual encoders
    /// and four five-digit displays (stack 1 active/standby = 0/1, stack 2 = 2/3).
    /// </summary>
    public sealed class LogitechRadioPanelDevice : IDuplexDevice
    {
        private const string MODULE_ID = "LogitechRadioPanelDevice";
        private static readonly ILogService? _log = App.Logger;

        private static readonly string[] Modes = { "COM1", "COM2", "NAV1", "NAV2", "ADF", "DME", "XPDR" };
        private const byte BLANK = 15;

        private readonly HidDevice _hidDevice;
        private LogitechPanelLink _link;
        private readonly int _featureLen;
        private Thread? _readThread;
        private volatile bool _running;
        private bool _disposed;
        private uint _prevState;
        private readonly byte[] _displayData = new byte[20];
        private readonly object _displayLock = new();

        public DeviceDescriptor Descriptor { get; }
        public event EventHandler<DeviceInputEvent>? Input;

        public LogitechRadioPanelDevice(DeviceDescriptor descriptor, HidDevice hidDevice)
        {
            Descriptor = descriptor;
            _hidDevice = hidDevice;
            for (int i = 0; i < _displayData.Length; i++) _displayData[i] = BLANK;
            try { _featureLen = _hidDevice.GetMaxFeatureReportLength(); } catch { _featureLen = 0; }
            _link = CreateLink();
            try
            {
                if (_link.Open()) StageReport();
                else _log?.LogError(MODULE_ID, "LRPD-002", $"Failed to open Logitech Radio Panel: {descriptor.DisplayName}");
            }
            catch (Exception ex)
            {
                _log?.LogError(MODULE_ID, "LRPD-003", $"Error opening Logitech Radio Panel: {ex.Message}");
            }
        }

        private LogitechPanelLink CreateLink() => new LogitechPanelLink(_hidDevice, MODULE_ID, "LRPD", Descriptor.DisplayName, "displays");

        public void Start()
        {
            if (_disposed) throw new ObjectDisposedException(MODULE_ID);
            if (_running) return;
            if (_link.IsClosed) _link = CreateLink();
            if (!_link.IsOpen && !_link.Open())
                throw new InvalidOperationException("Device stream not open");
            _running = true;
            _readThread = new Thread(ReadLoop) { Name = "LogitechRadioPanel-Input-" + Descriptor.Id, IsBackground = true };
            _readThread.Start();
            _log?.LogVerbose(MODULE_ID, "LRPD-022", $"Logitech Radio Panel input started: {Descriptor.DisplayName}");
        }

        public void Stop()
        {
            if (!_running) return;
            _running = false;
            _link.Close(500);
            if (_readThread != null && !_readThread.Join(2000))
                _log?.LogWarning(MODULE_ID, "LRPD-031", $"Read thread did not stop gracefully for {Descriptor.DisplayName}");
        }

        private void ReadLoop()
        {
            LogitechPanelLink link = _link;
            byte[] buffer = new byte[Math.Max(_hidDevice.GetMaxInputReportLength(), 4)];
            while (_running)
            {
                int read = link.Read(buffer, () => _running);
                if (read < 0) break;
                if (read < 4) continue;
                try
                {
                    ProcessInputData((uint)(buffer[1] | buffer[2] << 8 | buffer[3] << 16));
                }
                catch (Exception ex)
                {
                    _log?.LogWarning(MODULE_ID, "LRPD-048", $"Error handling input from {Descriptor.DisplayName}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Bits 0-6: upper selector, 7-13: lower selector (both in Modes order), 14/15: ACT/STBY
        /// upper/lower, 16-23: encoders (upper inner CW/CCW, outer CW/CCW, then the same for lower).
        /// </summary>
        private void ProcessInputData(uint state)
        {
            uint pressed = state & ~_prevState;
            for (int i = 0; i < Modes.Length; i++)
            {
                if ((pressed & (1u << i)) != 0) Raise("Switch1_" + Modes[i]);
                if ((pressed & (1u << (7 + i))) != 0) Raise("Switch2_" + Modes[i]);
            }
            if ((pressed & (1u << 14)) != 0) Raise("ActStdby1");
            if ((pressed & (1u << 15)) != 0) Raise("ActStdby2");
            string[] encoders = { "Inner_CW", "Inner_CCW", "Outer_CW", "Outer_CCW" };
            for (int i = 0; i < 8; i++)
            {
                if ((pressed & (1u << (16 + i))) != 0)
                    Raise($"Encoder{(i < 4 ? 1 : 2)}_{encoders[i % 4]}");
            }
            _prevState = state;
        }

        private void Raise(string control)
        {
            _log?.LogVerbose(MODULE_ID, "LRPD-050", $"Input: {control}");
            Input?.Invoke(this, new DeviceInputEvent(control, 1.0, "Button", null));
        }

        public void Send(DeviceOutputCommand command)
        {
        }

        /// <summary>
        /// Shows up to five characters (digits, '-', ' ') right-aligned; a '.' lights the decimal
        /// point of the digit before it. A frequency without its own dot gets one after the third digit.
        /// </summary>
        public void SetDisplay(int displayIndex, string text, bool isFrequency)
        {
            if (displayIndex < 0 || displayIndex > 3) return;
            byte[] cells = EncodeDisplay(text, isFrequency);
            lock (_displayLock) Array.Copy(cells, 0, _displayData, displayIndex * 5, 5);
            StageReport();
        }

        internal static byte[] EncodeDisplay(string text, bool isFrequency)
        {
            var cells = new System.Collections.Generic.List<byte>();
            foreach (char c in text ?? "")
            {
                if (c == '.' || c == ',')
                {
                    if (cells.Count > 0 && cells[^1] <= 9) cells[^1] |= 0xD0;
                    continue;
                }
                cells.Add(c >= '0' && c <= '9' ? (byte)(c - '0') : c == '-' ? (byte)0xE0 : BLANK);
            }
            while (cells.Count < 5) cells.Insert(0, BLANK);
            if (cells.Count > 5) cells.RemoveRange(0, cells.Count - 5);
            if (isFrequency && !text!.Contains('.') && cells.TrueForAll(b => b <= 9)) cells[2] |= 0xD0;
            return cells.ToArray();
        }

        private void StageReport()
        {
            if (_featureLen < 21) return;
            var report = new byte[_featureLen];
            lock (_displayLock) Array.Copy(_displayData, 0, report, 1, 20);
            _link.Stage(report);
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try
            {
                lock (_displayLock) for (int i = 0; i < _displayData.Length; i++) _displayData[i] = BLANK;
                StageReport();
                Stop();
                _link.Close(500);
            }
            catch (Exception ex)
            {
                _log?.LogError(MODULE_ID, "LRPD-102", $"Error disposing Logitech Radio Panel: {Descriptor.DisplayName}", ex);
            }
        }
    }
}
