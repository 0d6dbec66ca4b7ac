/*
 * Runs a WPF dialog that opens a serial port, shows what arrives both as hex and as text lines,
 * and lets the user tie a received line to one of five encoder actions before saving a named
 * entry. Connect opens the port and subscribes OnDataReceived, which reads the pending bytes on a
 * pool thread and hands them to ProcessIncomingBytes. That method splits the text on CR or LF
 * under a lock and posts each non-empty line to the UI thread. There, if a Learn button has armed
 * a target, the line fills the matching text box. Save builds an entry from those boxes, the port
 * and the baud rate, adds it to a store and disconnects; Disconnect is also reached from the
 * Connect toggle, Close and OnClosed, so it must tolerate repeated calls.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Windows;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using HangarControl.Devices.SerialEncoder;

namespace HangarControl.Views.SerialEncoder
{
    public partial class SerialEncoderLearnDialog : Window
    {
        const string MODULE_ID = "SerialEncoderLearnDialog";
        /// <summary>
        /// Every call goes through ?., so a null logger only turns logging off.
        /// </summary>
        static readonly ILogService _log = App.Logger;
        
        private SerialPort _port;
        private System.Threading.Thread _readThread;
        /// <summary>
        /// Volatile because it is written on the UI thread and read by OnDataReceived on a pool
        /// thread; it also serves as the connected state for the Connect toggle.
        /// </summary>
        private volatile bool _reading;
        /// <summary>
        /// Holds received text that has not yet ended in CR or LF, carried across DataReceived
        /// calls; guarded by _lock.
        /// </summary>
        private readonly StringBuilder _monitorBuffer = new StringBuilder();
        private readonly object _lock = new object();
        /// <summary>
        /// Tag of the armed Learn button, or null when not learning; read and written only on the
        /// UI thread, including inside dispatched lambdas.
        /// </summary>
        private string _learningTarget;

        public SerialEncoderLearnDialog()
        {
            InitializeComponent();
            // Filling the list here preselects the first port when one exists.
            RefreshComPorts();
        }

        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            {
                // DragMove throws unless the left button is down, hence the check.
                DragMove();
            }
        }

        private void RefreshComPorts()
        {
            // Remembered so a refresh keeps the user's choice if that port is still listed.
            var current = CmbComPort.SelectedItem as string;
            CmbComPort.Items.Clear();
            foreach (var port in SerialEncoderProvider.GetAvailableComPorts())
            {
                CmbComPort.Items.Add(port);
            }
            if (current != null && CmbComPort.Items.Contains(current))
            {
                CmbComPort.SelectedItem = current;
            }
            else if (CmbComPort.Items.Count > 0)
            {
                // With no ports nothing is selected, and Connect and Save then report that a port
                // must be chosen.
                CmbComPort.SelectedIndex = 0;
            }
        }

        private void BtnRefreshPorts_Click(object sender, RoutedEventArgs e)
        {
            RefreshComPorts();
        }

        private void BtnConnect_Click(object sender, RoutedEventArgs e)
        {
            if (_reading)
            {
                Disconnect();
                BtnConnect.Content = "Connect";
                TxtStatus.Text = "Disconnected.";
            }
            else
            {
                if (Connect())
                {
                    BtnConnect.Content = "Disconnect";
                    TxtStatus.Text = "Connected - turn your encoder to see data.";
                }
            }
        }

        private bool Connect()
        {
            if (CmbComPort.SelectedItem == null)
            {
                TxtStatus.Text = "Please select a COM port.";
                return false;
            }

            string portName = CmbComPort.SelectedItem.ToString();
            // The baud list's items are ComboBoxItems with numeric content; this parse is outside
            // the try, so a bad or missing selection throws out of the click handler.
            int baudRate = int.Parse(((System.Windows.Controls.ComboBoxItem)CmbBaudRate.SelectedItem).Content.ToString());

            try
            {
                // Reads time out after 500 ms, and DTR and RTS are left unasserted.
                _port = new SerialPort(portName, baudRate)
                {
                    ReadTimeout = 500,
                    DtrEnable = false,
                    RtsEnable = false
                };
                // Subscribed before Open so nothing that arrives right after opening is missed.
                _port.DataReceived += OnDataReceived;
                _port.Open();
                // Set only after Open succeeds, so a failed open leaves the dialog disconnected
                // and OnDataReceived ignores any events.
                _reading = true;

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    TxtMonitor.Text = "Connected - waiting for data...\n";
                }));

                _log?.LogVerbose(MODULE_ID, "SELD-001", $"Connected to {portName} at {baudRate} baud");
                return true;
            }
            catch (System.UnauthorizedAccessException uaex)
            {
                // Another program already has the port open.
                TxtStatus.Text = $"{portName} is in use by another program (for example the Arduino IDE serial monitor, MobiFlight or the encoder's own app). Close it and click Connect again.";
                _log?.LogWarning(MODULE_ID, "SELD-002", $"Failed to connect to {portName}", uaex);
                return false;
            }
            catch (System.IO.FileNotFoundException fnfex)
            {
                TxtStatus.Text = $"{portName} isn't there any more. Click the refresh button next to the port list and pick the port your encoder is on.";
                _log?.LogWarning(MODULE_ID, "SELD-002", $"Failed to connect to {portName}", fnfex);
                return false;
            }
            catch (Exception ex)
            {
                TxtStatus.Text = $"Failed to connect: {ex.Message}";
                _log?.LogWarning(MODULE_ID, "SELD-002", $"Failed to connect to {portName}", ex);
                return false;
            }
        }

        // Runs on a thread-pool thread whenever the port raises DataReceived.
        private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Drops events still in flight after Disconnect has cleared the flag or the port.
            if (!_reading || _port == null)
            {
                return;
            }
            try
            {
                // Reads only what is buffered now; for example, 7 pending bytes give a 7-byte
                // array, and bytes arriving later raise another event.
                int available = _port.BytesToRead;
                if (available <= 0)
                {
                    return;
                }
                var buffer = new byte[available];
                int bytesRead = _port.Read(buffer, 0, buffer.Length);
                if (bytesRead > 0)
                {
                    ProcessIncomingBytes(buffer, bytesRead);
                }
            }
            catch
            {
                // Swallow: either the port is being torn down, or a transient read error.
            }
        }

        private void Disconnect()
        {
            // Cleared first so a concurrent OnDataReceived returns early instead of using a port
            // being closed.
            _reading = false;
            try
            {
                if (_port != null)
                {
                    // Unsubscribed before Close so no further events reach this dialog.
                    _port.DataReceived -= OnDataReceived;
                    _port.Close();
                    _port.Dispose();
                }
            }
            catch { }
            // Nulled even if Close or Dispose threw. A second call, as from OnClosed after Save or
            // Cancel, then only resets the line buffer and the monitor text.
            _port = null;
            lock (_lock)
            {
                _monitorBuffer.Clear();
            }
            // Replaces the whole monitor text, so output queued before the disconnect is cleared
            // once this runs.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                TxtMonitor.Text = "Disconnected.\n";
            }));
        }

        private void ProcessIncomingBytes(byte[] data, int length)
        {
            // The lock keeps overlapping DataReceived callbacks from interleaving their appends
            // and splits, so chunks are processed in arrival order.
            lock (_lock)
            {
                // Show the raw bytes in hex so the user can check the device is actually talking.
                var hex = BitConverter.ToString(data, 0, length);
                // The hex trace is trimmed to its last 1500 characters once the box passes 2000.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    TxtMonitor.Text += hex + " ";
                    if (TxtMonitor.Text.Length > 2000)
                    {
                        TxtMonitor.Text = TxtMonitor.Text.Substring(TxtMonitor.Text.Length - 1500);
                    }
                }));

                // Encoding.ASCII turns any byte above 127 into '?', so patterns are compared as
                // 7-bit text.
                var chunk = Encoding.ASCII.GetString(data, 0, length);

                _monitorBuffer.Append(chunk);

                var text = _monitorBuffer.ToString();
                int nl;
                // For example, a buffer of "A1\r\nB" yields "A1" and leaves "\nB"; the next pass
                // yields an empty line, which is skipped, and leaves "B" to wait for the next
                // chunk.
                while ((nl = text.IndexOfAny(new[] { '\r', '\n' })) >= 0)
                {
                    // Device-reported line: normalise whitespace and strip trailing EOL characters
                    string line = text.Substring(0, nl).Trim();
                    text = text.Substring(nl + 1);

                    if (!string.IsNullOrEmpty(line))
                    {
                        var captured = line;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            TxtMonitor.Text += captured + "\n";
                            // The text-line limit is separate from the hex limit, though both
                            // append to the same box: past 3000 characters it keeps the last 2000.
                            if (TxtMonitor.Text.Length > 3000)
                            {
                                TxtMonitor.Text = TxtMonitor.Text.Substring(TxtMonitor.Text.Length - 2000);
                            }

                            // Only the first non-empty line handled after arming is captured;
                            // clearing the target afterwards makes later lines display only.
                            if (!string.IsNullOrEmpty(_learningTarget))
                            {
                                CapturePattern(_learningTarget, captured);
                                _learningTarget = null;
                                ResetLearnButtons();
                            }
                        }));
                    }
                }
                // The buffer is rebuilt with just the unterminated remainder.
                _monitorBuffer.Clear();
                _monitorBuffer.Append(text);
            }
        }

        private void BtnLearn_Click(object sender, RoutedEventArgs e)
        {
            // Captures come only from received lines, so learning needs an open port.
            if (!_reading)
            {
                TxtStatus.Text = "Connect to the device first.";
                return;
            }

            var btn = (System.Windows.Controls.Button)sender;
            // The Tag must match one of CapturePattern's case labels for the text to land in a
            // box.
            var target = btn.Tag?.ToString();
            if (string.IsNullOrEmpty(target)) return;

            _learningTarget = target;
            TxtStatus.Text = $"Waiting for input... perform the '{target}' action now.";
            // Resetting first leaves only the clicked button showing Waiting; a second Learn click
            // simply retargets.
            ResetLearnButtons();
            btn.Content = "⏳ Waiting...";
        }

        private void ResetLearnButtons()
        {
            BtnLearnInnerCW.Content = "Learn";
            BtnLearnInnerCCW.Content = "Learn";
            BtnLearnOuterCW.Content = "Learn";
            BtnLearnOuterCCW.Content = "Learn";
            BtnLearnButton.Content = "Learn";
        }

        /// <summary>
        /// An unknown target fills no box but still updates the status and the Save state.
        /// </summary>
        private void CapturePattern(string target, string pattern)
        {
            switch (target)
            {
                case "InnerCW":
                    TxtInnerCW.Text = pattern;
                    break;
                case "InnerCCW":
                    TxtInnerCCW.Text = pattern;
                    break;
                case "OuterCW":
                    TxtOuterCW.Text = pattern;
                    break;
                case "OuterCCW":
                    TxtOuterCCW.Text = pattern;
                    break;
                case "Button":
                    TxtButton.Text = pattern;
                    break;
            }
            TxtStatus.Text = $"Captured '{pattern}' for {target}";
            UpdateSaveButton();
        }

        private void BtnClearPattern_Click(object sender, RoutedEventArgs e)
        {
            var btn = (System.Windows.Controls.Button)sender;
            var target = btn.Tag?.ToString();
            switch (target)
            {
                case "InnerCW": TxtInnerCW.Text = ""; break;
                case "InnerCCW": TxtInnerCCW.Text = ""; break;
                case "OuterCW": TxtOuterCW.Text = ""; break;
                case "OuterCCW": TxtOuterCCW.Text = ""; break;
                case "Button": TxtButton.Text = ""; break;
            }
            UpdateSaveButton();
        }

        private void UpdateSaveButton()
        {
            // Save is enabled only with a non-blank name, a selected port and at least one
            // non-empty pattern.
            bool hasName = !string.IsNullOrWhiteSpace(TxtDeviceName.Text);
            bool hasPort = CmbComPort.SelectedItem != null;
            bool hasPattern = !string.IsNullOrEmpty(TxtInnerCW.Text) || !string.IsNullOrEmpty(TxtInnerCCW.Text) ||
                              !string.IsNullOrEmpty(TxtOuterCW.Text) || !string.IsNullOrEmpty(TxtOuterCCW.Text) ||
                              !string.IsNullOrEmpty(TxtButton.Text);
            BtnSave.IsEnabled = hasName && hasPort && hasPattern;
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (CmbComPort.SelectedItem == null)
            {
                TxtStatus.Text = "Please select a COM port.";
                return;
            }

            // Same parse as in Connect, with the same dependence on a numeric ComboBoxItem being
            // selected.
            int baudRate = int.Parse(((System.Windows.Controls.ComboBoxItem)CmbBaudRate.SelectedItem).Content.ToString());

            // Name and patterns are trimmed, and actions never learned are stored as empty
            // strings.
            var entry = new SerialEncoderStore.SerialEncoderEntry
            {
                Name = TxtDeviceName.Text.Trim(),
                ComPort = CmbComPort.SelectedItem.ToString(),
                BaudRate = baudRate,
                Patterns = new SerialEncoderStore.LearnedPatterns
                {
                    InnerCW = TxtInnerCW.Text.Trim(),
                    InnerCCW = TxtInnerCCW.Text.Trim(),
                    OuterCW = TxtOuterCW.Text.Trim(),
                    OuterCCW = TxtOuterCCW.Text.Trim(),
                    Button = TxtButton.Text.Trim()
                }
            };

            var store = new SerialEncoderStore();
            store.Add(entry);

            _log?.LogVerbose(MODULE_ID, "SELD-020", $"Saved serial encoder: {entry.Name} on {entry.ComPort}");

            Disconnect();
            // True tells the caller of ShowDialog that an entry was added.
            DialogResult = true;
            Close();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Disconnect();
            // False tells the caller that nothing was saved.
            DialogResult = false;
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Releases the port whichever way the window was closed, including by routes that
            // bypass the Close button.
            Disconnect();
            base.OnClosed(e);
        }
    }
}
