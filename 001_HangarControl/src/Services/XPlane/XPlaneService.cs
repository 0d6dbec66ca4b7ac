/*
 * Keeps one process-wide UDP link to a locally running X-Plane: it sends command, dataref-write
 * and dataref-subscription packets to port 49000, and a background thread receives replies and
 * plugin packets on port 49001. EnsureStarted opens the send socket, binds the receive socket,
 * starts the receive thread and then two timers: one that revives a dead receive thread and one
 * that polls for the loaded aircraft. The aircraft identity comes from two sources feeding the
 * same AircraftIdentityReceived event: a fallback that reads X-Plane's Log.txt and the aircraft's
 * .acf file, and HCAC packets from a plugin, which stop the file polling once seen. The sockets,
 * the subscription tables and the plugin identity are shared between threads and guarded by _gate.
 * The joystick override choice is pushed as dataref writes and also written into X-Plane's
 * preferences file and a flag file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Threading;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;
using HangarControl.Services;

namespace HangarControl.Services.XPlane
{
    /// <summary>
    /// X-Plane Service for automatic aircraft detection and control.
    /// NOTE: X-Plane Web API is read-only. UDP requires X-Plane's Network settings enabled and X-Plane running.
    /// </summary>
    public sealed class XPlaneService : IDisposable
    {
        // Configuration
        private static readonly ILogService? _logger = App.Logger;
        /// <summary>
        /// Source tag passed with every log call from this class.
        /// </summary>
        private const string MODULE_ID = "XPlaneService";
        /// <summary>
        /// Sends go to this port; replies and plugin packets arrive on 49001, which EnsureStarted
        /// and StartReceiveThread bind separately.
        /// </summary>
        private const int XPLANE_PORT = 49000; // Default X-Plane UDP port
        private const string XPLANE_HOST = "127.0.0.1"; // Localhost

        // Connection state
        private UdpClient? _udp;
        /// <summary>
        /// Volatile because timer callbacks, the receive thread and the delayed reconnect tasks
        /// read these flags without taking _gate.
        /// </summary>
        private volatile bool _disposed;
        private volatile bool _isConnected;
        /// <summary>
        /// Created once by StartConnectionMonitoring and kept until Dispose; its null check is what
        /// keeps reconnects from making a second timer.
        /// </summary>
        private System.Timers.Timer? _connectionCheckTimer;
        /// <summary>
        /// Set to the UTC time after each successful command send; _lastDataRefSent is set the same
        /// way after each dataref send.
        /// </summary>
        private DateTime _lastCommandSent = DateTime.MinValue;
        private DateTime _lastDataRefSent = DateTime.MinValue;

        // Aircraft identity state
        private string _lastAircraftTitle = string.Empty;
        /// <summary>
        /// Together with _lastAircraftTitle this forms the "title|type" key used to drop repeated
        /// events from the file and generic paths; plugin identities do not update it.
        /// </summary>
        private string _lastAircraftType = string.Empty;
        /// <summary>
        /// Throttle stamp for PollAircraftIdentity; RequestAircraftIdentitySafe resets it to
        /// MinValue so the next poll runs at once.
        /// </summary>
        private DateTime _lastAircraftFileCheck = DateTime.MinValue;
        /// <summary>
        /// The last identity from an HCAC plugin packet is held in these three fields, written
        /// under _gate and replayed by RequestAircraftIdentitySafe.
        /// </summary>
        private string _lastPluginAircraftTitle = string.Empty;
        private string _lastPluginAircraftICAO = string.Empty;
        private string _lastPluginAircraftTailnum = string.Empty;
        
        // Singleton instance
        public static XPlaneService Instance { get; } = new XPlaneService();
        /// <summary>
        /// Private, so Instance is the only object. It opens nothing: no socket, thread or timer
        /// exists until EnsureStarted runs. Static fields initialize in text order, so _logger is
        /// already set when this constructor logs.
        /// </summary>
        private XPlaneService()
        {
            // Early constructor verbose log to confirm creation and timing
            _logger?.LogVerbose(MODULE_ID, "XPLN-001", "XPlaneService instance created (ctor)", null);
            HcLog.Trace(MODULE_ID, $"[XPlaneService] ctor: instance created");

        }
        
        /// <summary>
        /// Suppress X-Plane's startup dialogs via preferences file modification
        /// Lines: _mouse_yoke 0 (suppress mouse control prompt)
        /// </summary>
        public static void SuppressMouseDialogue()
        {
            try
            {
                // Gets the first of four fixed install locations whose X-Plane.prf exists; when
                // none exists the method logs a warning and leaves the file system untouched.
                string prefPath = GetXPlanePreferencesPath();
                if (string.IsNullOrEmpty(prefPath))
                {
                    _logger?.LogWarning(MODULE_ID, "XPLN-W400", "Cannot suppress mouse dialogue: X-Plane preferences path not found", null);
                    return;
                }
               

                // The lookup only returns a path whose file exists, but if the file vanishes in
                // between, the list starts empty and the write below creates a file holding only
                // the three appended entries.
                var lines = new List<string>(File.Exists(prefPath) ? File.ReadAllLines(prefPath) : new string[0]);
                
                // Check if _mouse_yoke line exists and update it
                bool mouseYokeEnabled = false;
                bool joystickOverrideEnabled = false;
                bool eqPfcYokeEnabled = false;
                
                // Matching is a substring test on the whole line, so every line containing the key
                // text is replaced with the fixed entry, e.g. "_mouse_yoke 1" becomes "_mouse_yoke
                // 0", and a second matching line is rewritten as well.
                for (int i = 0; i < lines.Count; i++)
                {
                    if (lines[i].Contains("_mouse_yoke"))
                    {
                        lines[i] = "_mouse_yoke 0";
                        mouseYokeEnabled = true;
                    }
                    // This test runs on the line as it stands after the previous rewrite, so a
                    // line already replaced by the mouse entry no longer matches here.
                    if (lines[i].Contains("_joy_override"))
                    {
                        // Load override setting from UiSettings
                        var ui = new HangarControl.Services.SettingsStore().LoadUiSettings();
                        // The value comes from the saved UI settings, reloaded for each matching
                        // line: "1" when flight-control override is turned on, "0" otherwise.
                        lines[i] = ui.XPlaneOverrideFlightControls ? "_joy_override 1" : "_joy_override 0";
                        joystickOverrideEnabled = true;
                    }
                    if (lines[i].Contains("_eq_pfc_yoke"))
                    {
                        // Forced to 1 whatever the settings say.
                        lines[i] = "_eq_pfc_yoke 1";
                        eqPfcYokeEnabled = true;
                    }
                }
                
                // Add lines if they don't exist
                if (!mouseYokeEnabled)
                {
                    // Missing keys are appended after all existing lines, in the order mouse,
                    // joystick override, then the last key.
                    lines.Add("_mouse_yoke 0");
                }
                if (!joystickOverrideEnabled)
                {
                    // Load override setting from UiSettings
                    var ui = new HangarControl.Services.SettingsStore().LoadUiSettings();
                    // Uses the same settings-driven value as the in-place rewrite above.
                    lines.Add(ui.XPlaneOverrideFlightControls ? "_joy_override 1" : "_joy_override 0");
                }
                if (!eqPfcYokeEnabled)
                {
                    lines.Add("_eq_pfc_yoke 1");
                }
                
                // The whole file is written back, including every line that was not touched.
                File.WriteAllLines(prefPath, lines);
                _logger?.LogVerbose(MODULE_ID, "XPLN-400", "X-Plane mouse dialogue suppressed successfully", null);
                HcLog.Trace(MODULE_ID, $"[XPlane] Mouse dialogue suppressed");
            }
            catch (Exception ex)
            {
                // A failure in reading, loading settings or writing is logged and swallowed, so
                // EnsureStarted carries on connecting after calling this.
                _logger?.LogError(MODULE_ID, "XPLN-E400", "Failed to suppress X-Plane mouse dialogue", ex);
            }
        }
        
        /// <summary>
        /// Gets X-Plane preferences file path (searches common install locations)
        /// </summary>
        private static string? GetXPlanePreferencesPath()
        {
            // The order sets priority: version 12 before 11, and the Program Files layouts before
            // the two under Program Files (x86); the first existing file wins.
            var searchPaths = new[]
            {
                System.IO.Path.Combine(
                    System.Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "X-Plane 12", "Output", "preferences", "X-Plane.prf"),
                System.IO.Path.Combine(
                    System.Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "X-Plane 11", "Output", "preferences", "X-Plane.prf"),
                System.IO.Path.Combine(
                    System.Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    "Steam", "steamapps", "common", "X-Plane 12", "Output", "preferences", "X-Plane.prf"),
                System.IO.Path.Combine(
                    System.Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    "Steam", "steamapps", "common", "X-Plane 11", "Output", "preferences", "X-Plane.prf")
            };
            
            foreach (var path in searchPaths)
            {
                // Only existence is checked; the contents are not read here.
                if (File.Exists(path))
                    {
                        if (_logger != null) _logger.LogVerbose(MODULE_ID, "XPLN-401", $"Found X-Plane preferences: {path}", null);
                        return path;
                    }
            }
            
            // Null makes SuppressMouseDialogue log a warning and skip the edit.
            return null; // Not found
        }
        
        /// <summary>
        /// True means the send socket was created and the test packet was handed to it; no reply
        /// from X-Plane is awaited before setting it.
        /// </summary>
        public bool IsConnected => _isConnected;

        #region Safe Lifecycle
        /// <summary>
        /// Idempotent start: the unlocked checks are a cheap early exit, and the repeat inside
        /// _gate keeps two racing callers from both opening sockets.
        /// </summary>
        public void EnsureStarted()
        {
            if (_disposed) return;
            if (_isConnected) return;

            lock (_gate)
            {
                if (_disposed) return;
                if (_isConnected) return;

                try
                {
                    _logger?.LogVerbose(MODULE_ID, "XPLN-100", $"Connecting to X-Plane at {XPLANE_HOST}:{XPLANE_PORT}");
                    // Any previous send socket is closed before a new one replaces it.
                    _udp?.Close();
                    _udp = new UdpClient();
                    _udp.Connect(XPLANE_HOST, XPLANE_PORT);
                    
                    // Send connection test
                    byte[] testPacket = Encoding.ASCII.GetBytes("CMND\0");
                    try
                    {
                        // The bare "CMND\0" packet names no command; whether this send throws is
                        // the only connection test.
                        _udp.Send(testPacket, testPacket.Length);
                        // Marked connected before the preference edit and override registration,
                        // because RegisterJoystickOverrides writes datarefs through
                        // SendDataRefInstance, which calls EnsureStarted again; that nested call
                        // sees _isConnected true and returns at once, and the nested lock on _gate
                        // is re-entrant on this thread.
                        _isConnected = true;
                        _logger?.LogInfo(MODULE_ID, "XPLN-101", "X-Plane connection established");
                        
                        // Suppress mouse dialogue on connection
                        SuppressMouseDialogue();
                        // Register joystick overrides
                        RegisterJoystickOverrides();
                    }
                    catch (SocketException sockEx)
                    {
                        // A socket error on the test send abandons this attempt entirely: no
                        // receive socket, thread or timer is started, and nothing here schedules a
                        // retry, so the next EnsureStarted call tries again.
                        _logger?.LogWarning(MODULE_ID, "XPLN-W101", $"X-Plane may not be running or not accepting UDP on port {XPLANE_PORT}: {sockEx.Message}");
                        _isConnected = false;
                        _udp?.Close();
                        _udp = null;
                        return;
                    }
                    
                    // Reached only after a successful test send; the receive side and monitoring
                    // below are set up only on this path.
                    HcLog.Trace(MODULE_ID, $"[XPlane] Connected to X-Plane at {XPLANE_HOST}:{XPLANE_PORT}");
                    
                    // Always ensure receive socket and thread are running
                    if (_receiveUdp == null)
                    {
                        try
                        {
                            _receiveUdp = new UdpClient();
                            // ReuseAddress has to be set before Bind for it to take effect on this
                            // socket.
                            _receiveUdp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                            // Listens on every local interface at 49001, where RREF replies and
                            // HCAC plugin packets are expected.
                            _receiveUdp.Client.Bind(new IPEndPoint(IPAddress.Any, 49001));
                            // With this timeout, Receive throws a TimedOut SocketException after 5
                            // seconds of silence, which the receive loop uses to re-check
                            // _disposed.
                            _receiveUdp.Client.ReceiveTimeout = 5000; // 5 second timeout
                            _logger?.LogVerbose(MODULE_ID, "XPLN-600", $"Listening for plugin packets on port 49001 (5s timeout)");
                            HcLog.Trace(MODULE_ID, $"[XPlane] Listening for plugin packets on port 49001 (5s timeout)");
                        }
                        catch (SocketException ex)
                        {
                            _logger?.LogError(MODULE_ID, "XPLN-E600", $"Failed to bind port 49001: {ex.Message}", ex);
                            HcLog.Trace(MODULE_ID, $"[XPlane] ERROR: Failed to bind port 49001 - {ex.Message}");
                            // The unbound client is dropped, so the receive thread ends at once
                            // and the next start or subscription binds the port again.
                            _receiveUdp?.Close();
                            _receiveUdp = null;
                        }
                    }
                    
                    // Start receive thread if not already running
                    if (_receiveThread == null || !_receiveThread.IsAlive)
                    {
                        // Background, so the thread cannot keep the process alive at exit.
                        _receiveThread = new Thread(ReceiveThreadProc)
                        {
                            IsBackground = true,
                            Name = "XPlane-Receive"
                        };
                        _receiveThread.Start();
                        // Monitoring, and through it aircraft polling, starts right after this;
                        // both timers are created only once, however many reconnects follow.
                        _logger?.LogVerbose(MODULE_ID, "XPLN-601", "Receive thread started");
                        HcLog.Trace(MODULE_ID, $"[XPlane] Receive thread started");
                    }

                    // Start connection monitoring
                    StartConnectionMonitoring();
                }
                catch (Exception ex)
                {
                    // Any other failure, such as an error creating or connecting the send socket,
                    // leaves the service disconnected with no send socket; a receive socket or
                    // thread made earlier is left as it is.
                    _logger?.LogError(MODULE_ID, "XPLN-E100", "Failed to connect to X-Plane", ex);
                    if (_udp != null)
                    {
                        _udp.Close();
                        _udp = null;
                    }
                    _isConnected = false;
                }
            }
        }
        #endregion

        #region Command Send Method
        /// <summary>
        /// Static entry point that forwards to the singleton.
        /// </summary>
        public static void SendCommand(string commandName) => Instance.SendCommandInstance(commandName);
        /// <summary>
        /// Numbers command sends for the log only; Interlocked keeps the numbers unique when sends
        /// race.
        /// </summary>
        private static long _commandSendSeq = 0;
        
        // ==================== SEND DATAREF ====================

        public static void SendDataRef(string dataRefName, float value) => Instance.SendDataRefInstance(dataRefName, value);
        /// <summary>
        /// Same numbering for dataref writes, kept separate from the command sequence.
        /// </summary>
        private static long _dataRefSendSeq = 0;

        /// <summary>
        /// Each send checks the simulator gate, starts the connection on demand, then builds and
        /// sends the packet under _gate.
        /// </summary>
        private void SendCommandInstance(string commandName)
        {
            // Blank names and calls after disposal return without any log entry.
            if (string.IsNullOrWhiteSpace(commandName)) return;
            if (_disposed) return;
            
            try
            {
                // When ServiceGate reports X-Plane is not the active simulator, nothing is opened
                // or sent and a warning is logged.
                if (!ServiceGate.IsXPlaneEnabled)
                {
                    _logger?.LogWarning(MODULE_ID, "XPLN-W200", $"X-Plane disabled - Active simulator: {ServiceGate.ActiveSimulatorType}, IsRunning: {ServiceGate.IsRunning}");
                    return;
                }
                
                // The first command can be what opens the sockets, threads and timers.
                EnsureStarted();
                
                if (!_isConnected)
                {
                    _logger?.LogWarning(MODULE_ID, "XPLN-W201", $"Cannot send command {commandName}: not connected");
                    return;
                }
                
                lock (_gate)
                {
                    // Checked again under the lock because Dispose or a failing send on another
                    // thread may have closed _udp since the unlocked check.
                    if (_disposed || !_isConnected || _udp == null)
                    {
                        _logger?.LogWarning(MODULE_ID, "XPLN-W202", $"Cannot send command {commandName}: service disposed or not connected");
                        return;
                    }
                    
                    // X-Plane UDP command format: "CMND\0" + command string + "\0"
                    var packet = new List<byte>();
                    // Packet size is 5 + name length + 1; a 10-character name gives 16 bytes.
                    // Encoding.ASCII turns characters outside ASCII into '?'.
                    packet.AddRange(Encoding.ASCII.GetBytes("CMND\0"));
                    packet.AddRange(Encoding.ASCII.GetBytes(commandName));
                    packet.Add(0);

                    var seq = Interlocked.Increment(ref _commandSendSeq);
                    var nowUtc = DateTime.UtcNow;
                    var iso = nowUtc.ToString("O");
                    // No endpoint is passed, so the packet goes to the destination fixed by
                    // Connect.
                    _udp.Send(packet.ToArray(), packet.Count);
                    _lastCommandSent = DateTime.UtcNow;
                    _logger?.LogVerbose(MODULE_ID, "XPLN-200", $"CMND SEND[{seq}] {iso} -> {commandName}");
                    HcLog.Trace(MODULE_ID, $"[XPlane] CMND SEND[{seq}] {iso} -> {commandName}");
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a socket closed under us, drops the send socket and marks
                // the service disconnected so a later call rebuilds it.
                _logger?.LogError(MODULE_ID, "XPLN-E200", $"Error sending command {commandName}", ex);
                lock (_gate)
                {
                    if (_udp != null)
                    {
                        _udp.Close();
                        _udp = null;
                    }
                    _isConnected = false;
                }
                
                // One reconnect is scheduled a second later on a thread-pool thread and skipped if
                // the service was disposed or X-Plane stopped being the active simulator
                // meanwhile; the failed command itself is not resent.
                Task.Delay(1000).ContinueWith(_ =>
                {
                    if(!_disposed && ServiceGate.IsXPlaneEnabled)
                    {
                        _logger?.LogVerbose(MODULE_ID, "XPLN-203", "Attempting reconnection after send failure");
                        EnsureStarted();
                    }
                });
            }
        }
        
        /// <summary>
        /// Sends a dataref value to X-Plane via UDP
        /// Format: "DREF\0" + float value (4 bytes, little-endian) + dataref name + "\0"
        /// </summary>
        private void SendDataRefInstance(string dataRefName, float value)
        {
            // Blank names and calls after disposal return silently, as for commands.
            if (string.IsNullOrWhiteSpace(dataRefName)) return;
            if (_disposed) return;

            try
            {
                // Same gate as commands, but logged at verbose rather than warning level.
                if (!ServiceGate.IsXPlaneEnabled)
                {
                    _logger?.LogVerbose(MODULE_ID, "XPLN-W300", "X-Plane disabled for current simulator");
                    return;
                }

                EnsureStarted();

                if (!_isConnected)
                {
                    _logger?.LogWarning(MODULE_ID, "XPLN-W301", $"Cannot send DataRef {dataRefName}: not connected");
                    return;
                }

                lock (_gate)
                {
                    if (_disposed || !_isConnected || _udp == null)
                    {
                        _logger?.LogWarning(MODULE_ID, "XPLN-W302", $"Cannot send DataRef {dataRefName}: service disposed or not connected");
                        return;
                    }

                    // X-Plane DREF format: "DREF\0" + float (4 bytes) + dataref name + "\0"
                    // Total size must be exactly 509 bytes
                    var packet = new byte[509];
                    
                    // Header: "DREF\0"
                    packet[0] = (byte)'D';
                    packet[1] = (byte)'R';
                    packet[2] = (byte)'E';
                    packet[3] = (byte)'F';
                    // Bytes 0 to 4 hold the ASCII header and its terminator; bytes 5 to 8 the
                    // value; the name starts at byte 9.
                    packet[4] = (byte)'\0';
                    
                    // Float value (4 bytes, little-endian) at bytes 5-8
                    Array.Copy(BitConverter.GetBytes(value), 0, packet, 5, 4);
                    
                    // DataRef name (null-terminated) starting at byte 9
                    var drefBytes = Encoding.ASCII.GetBytes(dataRefName);
                    // The name is cut to 499 bytes so the terminator at 9 + 499 = 508, the last
                    // index of the 509-byte buffer, still fits; for a 40-byte name the terminator
                    // lands at 49 and bytes 50 to 508 stay zero.
                    int nameLen = Math.Min(drefBytes.Length, 499);
                    Array.Copy(drefBytes, 0, packet, 9, nameLen);
                    packet[9 + nameLen] = (byte)'\0'; // Ensure NULL termination
                    
                    _logger?.LogVerbose(MODULE_ID, "XPLN-299", $"DEBUG: Packet array length = {packet.Length}, about to send {packet.Length} bytes");
                    
                    var seq = Interlocked.Increment(ref _dataRefSendSeq);
                    var nowUtc = DateTime.UtcNow;
                    var iso = nowUtc.ToString("O");

                    // The full 509 bytes are sent whatever the name length.
                    _udp.Send(packet, packet.Length);
                    _lastDataRefSent = DateTime.UtcNow;

                    _logger?.LogVerbose(MODULE_ID, "XPLN-300", $"DREF SEND[{seq}] {iso} -> {dataRefName} = {value}");
                    HcLog.Trace(MODULE_ID, $"[XPlane] DREF SEND[{seq}] {iso} -> {dataRefName} = {value}");
                }
            }
            catch (Exception ex)
            {
                // Failure handling matches commands: drop the send socket, mark disconnected, and
                // schedule one reconnect attempt.
                _logger?.LogError(MODULE_ID, "XPLN-E300", $"Error sending DataRef {dataRefName}", ex);
                lock (_gate)
                {
                    if (_udp != null)
                    {
                        _udp.Close();
                        _udp = null;
                    }
                    _isConnected = false;
                }

                // The value that failed is not resent by the reconnect.
                Task.Delay(1000).ContinueWith(_ =>
                {
                    if (!_disposed && ServiceGate.IsXPlaneEnabled)
                    {
                        _logger?.LogVerbose(MODULE_ID, "XPLN-303", "Attempting reconnection after DataRef send failure");
                        EnsureStarted();
                    }
                });
            }
        }
        #endregion

        #region Private Methods
        
        // ==================== CONNECTION MONITORING ====================
        

        private void StartConnectionMonitoring()
        {
            // Returns at once on every start after the first, so there is one monitor timer per
            // service.
            if (_connectionCheckTimer != null) return;
            
            // Timer with 10 second interval
            _connectionCheckTimer = new System.Timers.Timer(10000);
            // System.Timers raises Elapsed on thread-pool threads, so this handler runs alongside
            // sends and the receive thread and takes no lock.
            _connectionCheckTimer.Elapsed += (s, e) =>
            {
                if (_disposed) return;
                
                // Check if receive thread is dead
                if (_receiveThread != null && !_receiveThread.IsAlive && !_disposed)
                {
                    _logger?.LogWarning(MODULE_ID, "XPLN-W401", "Receive thread died - restarting");
                    HcLog.Trace(MODULE_ID, $"[XPlane] WARNING: Receive thread died - restarting");
                    
                    // Restart thread
                    try
                    {
                        _receiveThread = new Thread(ReceiveThreadProc)
                        {
                            IsBackground = true,
                            Name = "XPlane-Receive"
                        };
                        _receiveThread.Start();
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(MODULE_ID, "XPLN-E401", "Failed to restart receive thread", ex);
                    }
                }
                
                // Check if UDP socket is dead
                if (_isConnected && _udp == null)
                {
                    _logger?.LogWarning(MODULE_ID, "XPLN-W402", "UDP client null but marked connected - reconnecting");
                    _isConnected = false;
                    EnsureStarted();
                }
            };
            // AutoReset makes the check repeat every 10 seconds until Dispose stops it.
            _connectionCheckTimer.AutoReset = true;
            _connectionCheckTimer.Start();
            // Aircraft polling is started only from here, right after the monitor.
            _logger?.LogVerbose(MODULE_ID, "XPLN-400", "Connection monitoring started (10s interval)");
            
            // Start aircraft file polling
            StartAircraftPolling();
        }

        // Raised when an aircraft identity is detected
        public event EventHandler<AircraftIdentity>? AircraftIdentityReceived;

        // ==================== AIRCRAFT IDENTITY ====================
        
        public class AircraftIdentity
        {
            /// <summary>
            /// The three text fields hold different things per source: from an .acf file the
            /// description, ICAO code and tail number; from a plugin packet the second, third and
            /// fourth pipe-separated fields.
            /// </summary>
            public string Title { get; set; } = string.Empty;
            public string AtcType { get; set; } = string.Empty;
            public string AtcModel { get; set; } = string.Empty;
            /// <summary>
            /// Every identity built in this class uses "Airplane" and an empty livery.
            /// </summary>
            public string Category { get; set; } = "Airplane";
            public string LiveryName { get; set; } = string.Empty;
        }

        // ==================== AIRCRAFT FILE POLLING ====================
        
        private System.Timers.Timer? _aircraftPollTimer;
        /// <summary>
        /// Found once by FindXPlaneInstallation and then reused; nothing clears it, so the drive
        /// search runs only until the first success.
        /// </summary>
        private string? _cachedXPlanePath;
        /// <summary>
        /// The last .acf path parsed; the file is parsed again only when the path taken from
        /// Log.txt changes.
        /// </summary>
        private string? _cachedAircraftPath;
        /// <summary>
        /// Set by the first HCAC packet and not reset anywhere in this class, so from then on file
        /// polling returns at once.
        /// </summary>
        private bool _hasPluginIdentity = false;

        /// <summary>
        /// Created once; each tick runs a file poll.
        /// </summary>
        private void StartAircraftPolling()
        {
            if (_aircraftPollTimer != null) return;
            
            // Poll every 2 seconds for aircraft changes
            _aircraftPollTimer = new System.Timers.Timer(2000);
            // Each tick polls only while connected and X-Plane is the active simulator; ticks run
            // on thread-pool threads.
            _aircraftPollTimer.Elapsed += (s, e) =>
            {
                if (_isConnected && ServiceGate.IsXPlaneEnabled)
                {
                    PollAircraftIdentity();
                }
            };
            _aircraftPollTimer.AutoReset = true;
            _aircraftPollTimer.Start();
            _logger?.LogVerbose(MODULE_ID, "XPLN-500", "Aircraft polling started (file-based detection)");
        }

        /// <summary>
        /// Order of checks: plugin identity, throttle, install lookup, Log.txt, then parse only on
        /// a changed path; a missing install or aircraft file publishes the generic identity
        /// instead.
        /// </summary>
        private void PollAircraftIdentity()
        {
            try
            {
                // PLUGIN AUTHORITY: If plugin has provided live identity, use it
                // File polling is only a cold-start fallback
                if (_hasPluginIdentity)
                {
                    return; // Plugin wins - stop polling
                }

                // Throttle: only poll once per 2 seconds (matches timer, but add explicit check)
                if ((DateTime.UtcNow - _lastAircraftFileCheck).TotalSeconds < 2.0)
                {
                    return;
                }
                // The stamp is set before any file work, so a failing poll still waits 2 seconds;
                // a tick arriving slightly under 2 seconds after the last stamp is skipped.
                _lastAircraftFileCheck = DateTime.UtcNow;

                if (string.IsNullOrEmpty(_cachedXPlanePath))
                {
                    // Find X-Plane installation
                    _cachedXPlanePath = FindXPlaneInstallation();
                    if (string.IsNullOrEmpty(_cachedXPlanePath))
                    {
                        // With no install found the cache stays empty, so every later poll
                        // searches all drives again.
                        CreateGenericIdentity();
                        return;
                    }
                }

                // Get current aircraft file path
                string aircraftFilePath = FindCurrentAircraftFile(_cachedXPlanePath);
                // Log.txt may name no usable aircraft yet, or name a file that is gone.
                if (string.IsNullOrEmpty(aircraftFilePath) || !File.Exists(aircraftFilePath))
                {
                    // The generic key differs from any parsed key unless the file supplied the
                    // same title and "XPLN", so going between generic and a real aircraft
                    // publishes each change.
                    CreateGenericIdentity();
                    return;
                }

                // Only re-parse if path changed
                if (aircraftFilePath != _cachedAircraftPath)
                {
                    _cachedAircraftPath = aircraftFilePath;
                    ParseAndPublishAircraftIdentity(aircraftFilePath);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "XPLN-E500", "Error polling aircraft identity", ex);
                CreateGenericIdentity();
            }
        }

        /// <summary>
        /// Publishes a fixed placeholder identity, deduplicated by the same "title|type" key as
        /// parsed identities, so repeated fallbacks raise the event only once in a row.
        /// </summary>
        private void CreateGenericIdentity()
        {
            // Default identity for generic X-Plane aircraft
            var genericIdentity = new AircraftIdentity
            {
                Title = "X-Plane Aircraft",
                AtcType = "XPLN",
                AtcModel = "Generic",
                Category = "Airplane",
                LiveryName = ""
            };

            // Only publish if different from last known
            string newKey = $"{genericIdentity.Title}|{genericIdentity.AtcType}";
            string oldKey = $"{_lastAircraftTitle}|{_lastAircraftType}";
            
            if (newKey != oldKey)
            {
                _lastAircraftTitle = genericIdentity.Title;
                _lastAircraftType = genericIdentity.AtcType;
                // Raised on the calling thread, which is a timer thread for scheduled polls;
                // handlers that touch UI must marshal themselves.
                AircraftIdentityReceived?.Invoke(this, genericIdentity);
            }
        }

        /// <summary>
        /// Searches fixed, ready drives in the order DriveInfo lists them, trying seven base
        /// folders per drive and version 12 before 11 in each; the first folder holding X-Plane.exe
        /// wins.
        /// </summary>
        private string? FindXPlaneInstallation()
        {
            try
            {
                _logger?.LogVerbose(MODULE_ID, "XPLN-505a", $"Searching for X-Plane installation...");
                
                // First, find which drives exist
                var drives = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady);
                
                foreach (var drive in drives)
                {
                    try
                    {
                        _logger?.LogVerbose(MODULE_ID, "XPLN-505b", $"Checking drive {drive.Name}");
                        
                        // Check various common locations on this drive
                        var bases = new[]
                        {
                            drive.RootDirectory.FullName,
                            Path.Combine(drive.RootDirectory.FullName, "Program Files"),
                            Path.Combine(drive.RootDirectory.FullName, "Program Files (x86)"),
                            Path.Combine(drive.RootDirectory.FullName, "Games"),
                            Path.Combine(drive.RootDirectory.FullName, "Games & Apps"),
                            Path.Combine(drive.RootDirectory.FullName, "Games & Apps (B:)"),
                            Path.Combine(drive.RootDirectory.FullName, "Steam", "steamapps", "common")
                        };
                        
                        foreach (var baseDir in bases)
                        {
                            if (!Directory.Exists(baseDir)) continue;
                            
                            foreach (var xpVersion in new[] { "X-Plane 12", "X-Plane 11" })
                            {
                                var xpPath = Path.Combine(baseDir, xpVersion);
                                // The folder counts only if it contains X-Plane.exe directly.
                                if (Directory.Exists(xpPath) && File.Exists(Path.Combine(xpPath, "X-Plane.exe")))
                                {
                                    _logger?.LogVerbose(MODULE_ID, "XPLN-505", $"Found X-Plane: {xpPath}");
                                    return xpPath;
                                }
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        // An error on one drive, such as denied access, is logged and the search
                        // moves to the next drive.
                        _logger?.LogVerbose(MODULE_ID, "XPLN-W505a", $"Error searching drive {drive.Name}: {ex.Message}");
                    }
                }
                
                // Reached after every drive is checked without a match; the caller then publishes
                // the generic identity.
                _logger?.LogWarning(MODULE_ID, "XPLN-W505", "X-Plane installation not found on any drive");
                return null;
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "XPLN-E505", "Error finding X-Plane", ex);
                return null;
            }
        }

        /// <summary>
        /// Finds the current user aircraft from the newest matching load line in Log.txt inside the
        /// install folder.
        /// </summary>
        private string? FindCurrentAircraftFile(string xplanePath)
        {
            try
            {
                // Use Log.txt - simplest and most reliable method
                var logPath = Path.Combine(xplanePath, "Log.txt");
                if (!File.Exists(logPath))
                {
                    _logger?.LogWarning(MODULE_ID, "XPLN-W506", $"Log.txt not found at expected path: {logPath}");
                    return null;
                }

                // The whole log is read on each poll that gets this far.
                var lines = File.ReadAllLines(logPath);

                // Scan from end for most recent aircraft load
                for (int i = lines.Length - 1; i >= 0; i--)
                {
                    // Scanning from the end means the most recent load line wins.
                    var line = lines[i];
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    // Look for: I/ACF: Loading airplane number 0 with ...
                    int acfIndex = line.IndexOf("I/ACF: Loading airplane number 0 with ", StringComparison.Ordinal);
                    // Only the load line for airplane number 0 is considered.
                    if (acfIndex < 0) continue;

                    // Extract path from the line
                    int startIdx = line.IndexOf("Aircraft/", acfIndex, StringComparison.OrdinalIgnoreCase);
                    // Example: for "...Loading airplane number 0 with Aircraft/MyPlane/plane.acf",
                    // startIdx lands on "Aircraft/"; the search is case-insensitive and begins at
                    // the marker.
                    if (startIdx < 0)
                    {
                        // Try alternate pattern "with "
                        int withIdx = line.IndexOf("with ", acfIndex, StringComparison.Ordinal);
                        // This search starts at the marker, which itself ends in "with ", so
                        // startIdx lands just after the marker text.
                        if (withIdx >= 0)
                        {
                            startIdx = withIdx + "with ".Length;
                        }
                    }

                    // The bound check guards Substring when the marker ends the line.
                    if (startIdx >= 0 && startIdx < line.Length)
                    {
                        // Extract path (handle both "Aircraft/" and "Aircraft\" cases)
                        string relativePath = line.Substring(startIdx).Trim();
                        
                        // Find end of path (stop at .acf or end of line)
                        int endIdx = relativePath.IndexOf(".acf", StringComparison.OrdinalIgnoreCase);
                        // Cuts right after ".acf" so trailing log text is dropped; with no ".acf"
                        // the whole rest of the line is kept and File.Exists decides whether it is
                        // used.
                        if (endIdx >= 0)
                        {
                            relativePath = relativePath.Substring(0, endIdx + 4);
                        }

                        // Normalize path separators and convert to absolute
                        if (!string.IsNullOrWhiteSpace(relativePath))
                        {
                            // Forward slashes become the platform separator, giving
                            // "Aircraft\MyPlane\plane.acf" on Windows; if the text is already
                            // rooted, Path.Combine returns it unchanged.
                            relativePath = relativePath.Replace('/', Path.DirectorySeparatorChar).Trim();
                            var fullPath = Path.Combine(xplanePath, relativePath);
                            HcLog.Trace(MODULE_ID, $"[XPlane-AIR] Log aircraft path: '{relativePath}' -> '{fullPath}'");
                            
                            // A load line whose file no longer exists is skipped and the scan
                            // continues upward to earlier lines.
                            if (File.Exists(fullPath))
                            {
                                _logger?.LogVerbose(MODULE_ID, "XPLN-506", $"Found aircraft via Log.txt: {fullPath}");
                                return fullPath;
                            }
                        }
                    }
                }

                // No line gave an existing file; the caller publishes the generic identity.
                _logger?.LogWarning(MODULE_ID, "XPLN-W506a", "Could not find user aircraft line in Log.txt (I/ACF: Loading airplane number 0 ...)");
                return null;
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "XPLN-E506", "Error finding aircraft file from Log.txt", ex);
                return null;
            }
        }

        /// <summary>
        /// Reads three fields from the .acf text and publishes an identity only when its title or
        /// ICAO code differs from the last published pair.
        /// </summary>
        private void ParseAndPublishAircraftIdentity(string acfPath)
        {
            try
            {
                _logger?.LogVerbose(MODULE_ID, "XPLN-507", $"Parsing: {acfPath}");

                // Read the whole file as UTF8 (X-Plane ACF files are UTF-8 encoded)
                byte[] buffer = File.ReadAllBytes(acfPath);
                // Decoded as UTF-8 as a whole, including any binary parts, which ExtractAcfField
                // then steps around.
                string fileText = Encoding.UTF8.GetString(buffer);

                // Extract fields using safe substring searches
                string? title = ExtractAcfField(fileText, "acf/_descrip");
                string? tailnum = ExtractAcfField(fileText, "acf/_tailnum");
                // Fallbacks: no description gives the file name without extension, e.g. "plane"
                // for plane.acf; no ICAO gives "XPLN"; no tail number gives "Generic".
                string? icao = ExtractAcfField(fileText, "acf/_ICAO");

                // Create identity with safe defaults
                var identity = new AircraftIdentity
                {
                    Title = !string.IsNullOrWhiteSpace(title) ? title : Path.GetFileNameWithoutExtension(acfPath),
                    AtcType = !string.IsNullOrWhiteSpace(icao) ? icao : "XPLN",
                    AtcModel = !string.IsNullOrWhiteSpace(tailnum) ? tailnum : "Generic",
                    Category = "Airplane",
                    LiveryName = ""
                };

                // Only publish if different from last known
                string newKey = $"{identity.Title}|{identity.AtcType}";
                // The tail number is not in the key, so a change of tail number alone raises
                // nothing.
                string oldKey = $"{_lastAircraftTitle}|{_lastAircraftType}";
                
                if (newKey != oldKey)
                {
                    _lastAircraftTitle = identity.Title;
                    _lastAircraftType = identity.AtcType;
                    _logger?.LogVerbose(MODULE_ID, "XPLN-508", $"Aircraft: {identity.Title} ({identity.AtcType})");
                    AircraftIdentityReceived?.Invoke(this, identity);
                }
            }
            catch (Exception ex)
            {
                // A read or decode failure falls back to the generic identity; the path stays
                // cached, so the same file is not retried until the log names another.
                _logger?.LogError(MODULE_ID, "XPLN-E507", $"Error parsing: {acfPath}", ex);
                CreateGenericIdentity();
            }
        }

        /// <summary>
        /// Finds the first occurrence of the key anywhere in the text and returns the value that
        /// follows it on the same line.
        /// </summary>
        private string ExtractAcfField(string fileText, string fieldName)
        {
            try
            {
                // Find field by searching for substring (do NOT check StartsWith - file might have header)
                int idx = fileText.IndexOf(fieldName, StringComparison.Ordinal);
                // The search is ordinal and case-sensitive, and the first hit is used even when it
                // is the start of a longer key.
                if (idx < 0)
                    return string.Empty;

                // Extract from after field name
                int valueStart = idx + fieldName.Length;
                
                // Skip whitespace and control chars
                while (valueStart < fileText.Length && (char.IsWhiteSpace(fileText[valueStart]) || fileText[valueStart] == '\0'))
                    valueStart++;

                // Example: for "P acf/_ICAO C172\n" the skip passes the space after the key and
                // stops at 'C'; a key at the very end of the text gives an empty string.
                if (valueStart >= fileText.Length)
                    return string.Empty;

                // Extract up to 256 chars or first control char
                int endIdx = valueStart;
                // The value stops at the first NUL or control character, such as the line break,
                // or after 256 characters; "C172\n" yields "C172".
                while (endIdx < fileText.Length && fileText[endIdx] != '\0' && !char.IsControl(fileText[endIdx]) && (endIdx - valueStart) < 256)
                    endIdx++;

                // An immediate control character after the whitespace means an empty value.
                if (endIdx <= valueStart)
                    return string.Empty;

                string value = fileText.Substring(valueStart, endIdx - valueStart).Trim();
                
                // AGGRESSIVE control char filtering (same as plugin)
                // Remove ALL control characters except space and tab
                value = new string(value.Where(c => !char.IsControl(c) || char.IsWhiteSpace(c)).ToArray());
                
                // Example: "  My Plane \t" becomes "My Plane" after the filter and trim.
                return value.Trim();
            }
            catch
            {
                // Any failure yields an empty string, which callers treat as a missing field.
                return string.Empty;
            }
        }

        /// <summary>
        /// Forces an identity event for a caller that needs one now: replays the stored plugin
        /// identity when there is one, otherwise runs a file poll immediately.
        /// </summary>
        public void RequestAircraftIdentitySafe()
        {
            if (_disposed) return;
            EnsureStarted();

            _logger?.LogVerbose(MODULE_ID, "XPLN-510", "Aircraft identity requested - forcing immediate poll");
            
            // If we already have plugin identity, fire it immediately
            if (_hasPluginIdentity && !string.IsNullOrEmpty(_lastPluginAircraftTitle))
            {
                var identity = new AircraftIdentity
                {
                    Title = _lastPluginAircraftTitle,
                    AtcType = _lastPluginAircraftICAO,
                    AtcModel = !string.IsNullOrWhiteSpace(_lastPluginAircraftTailnum) ? _lastPluginAircraftTailnum : "Generic",
                    Category = "Airplane",
                    LiveryName = ""
                };
                HcLog.Trace(MODULE_ID, $"[XPlane] Re-firing plugin identity: {identity.Title}");
                AircraftIdentityReceived?.Invoke(this, identity);
            }
            else
            {
                // No plugin identity yet - trigger aircraft file poll immediately (bypassing throttle)
                _lastAircraftFileCheck = DateTime.MinValue; // Reset throttle
                // Runs on the caller's thread; it can still raise nothing if the parsed identity
                // matches the last published one, or if polling finds the same cached path.
                PollAircraftIdentity();
            }
        }
        // ==================== DATAREF SUBSCRIPTION (RREF) ====================
        private readonly Dictionary<int, string> _subscribedDataRefs = new();
        /// <summary>
        /// Keyed by name rather than index, so two subscriptions to the same name share one value
        /// and removing either clears it.
        /// </summary>
        private readonly Dictionary<string, float> _dataRefValues = new();
        /// <summary>
        /// Indexes count up from 0 and are never reused; each reply pair carries its index, which
        /// ProcessRREFPacket maps back to the name.
        /// </summary>
        private int _nextDataRefIndex = 0;
        private Thread? _receiveThread;
        private UdpClient? _receiveUdp;
        /// <summary>
        /// Guards the sockets, both dictionaries, the index counter and the plugin identity;
        /// Monitor locks are re-entrant, so sends made from inside EnsureStarted and
        /// StartReceiveThread called from SubscribeDataRef can take it again on the same thread.
        /// </summary>
        private readonly object _gate = new object();
        
        /// <summary>
        /// Subscribe to an X-Plane dataref with periodic updates
        /// </summary>
        /// <param name="dataRefName">Full dataref path (e.g., "sim/cockpit2/EICAS_screens/eicas_text_primary")</param>
        /// <param name="frequencyHz">Updates per second (default 10Hz)</param>
        /// <returns>Subscription index, or -1 on error</returns>
        public int SubscribeDataRef(string dataRefName, int frequencyHz = 10)
        {
            // Blank names and calls after disposal return -1 without logging.
            if (string.IsNullOrWhiteSpace(dataRefName)) return -1;
            if (_disposed) return -1;

            try
            {
                // Returns -1 when X-Plane is not the active simulator, and also when the
                // connection cannot be made.
                if (!ServiceGate.IsXPlaneEnabled)
                {
                    _logger?.LogVerbose(MODULE_ID, "XPLN-W500", "X-Plane disabled for current simulator");
                    return -1;
                }

                EnsureStarted();

                if (!_isConnected)
                {
                    return -1;
                }

                lock (_gate)
                {
                    if (_disposed || !_isConnected || _udp == null)
                    {
                        return -1;
                    }

                    // The entry is recorded before the send; if the send throws, the method
                    // returns -1 and the entry stays with its index used.
                    int index = _nextDataRefIndex++;
                    _subscribedDataRefs[index] = dataRefName;

                    // RREF (Request Reference) packet format:
                    // "RREF\0" + frequency (4 bytes) + index (4 bytes) + dataref name (null-terminated)
                    // Total size: 5 + 4 + 4 + 400 = 413 bytes max
                    var packet = new byte[413];
                    
                    // Header: "RREF\0"
                    packet[0] = (byte)'R';
                    packet[1] = (byte)'R';
                    packet[2] = (byte)'E';
                    packet[3] = (byte)'F';
                    packet[4] = (byte)'\0';

                    // Frequency in Hz (4 bytes, little-endian)
                    Array.Copy(BitConverter.GetBytes(frequencyHz), 0, packet, 5, 4);

                    // Request index (4 bytes, little-endian)
                    Array.Copy(BitConverter.GetBytes(index), 0, packet, 9, 4);

                    // DataRef name (null-terminated)
                    var drefBytes = Encoding.ASCII.GetBytes(dataRefName);
                    // The name is capped at 399 bytes so the terminator at 13 + 399 = 412 fits in
                    // the 413-byte buffer; the full 413 bytes are always sent.
                    int nameLen = Math.Min(drefBytes.Length, 399);
                    Array.Copy(drefBytes, 0, packet, 13, nameLen);
                    packet[13 + nameLen] = (byte)'\0'; // Null terminator

                    // X-Plane answers an RREF to the port it came from, so it goes out from the 49001 socket.
                    if (_receiveUdp != null) _receiveUdp.Send(packet, packet.Length, XPLANE_HOST, XPLANE_PORT);
                    else _udp.Send(packet, packet.Length);
                    _logger?.LogVerbose(MODULE_ID, "XPLN-500", $"RREF subscribed: index={index}, dataRef={dataRefName}, freq={frequencyHz}Hz");
                    HcLog.Trace(MODULE_ID, $"[XPlane] RREF subscribed: index={index}, dataRef={dataRefName}, freq={frequencyHz}Hz");

                    // Start receive thread if not already running
                    StartReceiveThread();

                    // The returned index is what UnsubscribeDataRef expects; StartReceiveThread
                    // was a no-op here if a thread was already alive.
                    return index;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "XPLN-E500", $"Error subscribing to DataRef {dataRefName}", ex);
                return -1;
            }
        }

        /// <summary>
        /// Unsubscribe from an X-Plane dataref by index
        /// </summary>
        public void UnsubscribeDataRef(int index)
        {
            // Calls after disposal return at once.
            if (_disposed) return;

            try
            {
                lock (_gate)
                {
                    // Needs a live connection: while disconnected nothing is sent and the local
                    // entry is kept.
                    if (_disposed || !_isConnected || _udp == null)
                    {
                        return;
                    }

                    // Unknown or already removed indexes are ignored silently.
                    if (!_subscribedDataRefs.ContainsKey(index))
                    {
                        return;
                    }

                    string dataRefName = _subscribedDataRefs[index];

                    // RREF packet with frequency=0 unsubscribes
                    var packet = new byte[413];
                    packet[0] = (byte)'R';
                    packet[1] = (byte)'R';
                    packet[2] = (byte)'E';
                    packet[3] = (byte)'F';
                    packet[4] = (byte)'\0';

                    Array.Copy(BitConverter.GetBytes(0), 0, packet, 5, 4); // Freq = 0 to unsubscribe
                    Array.Copy(BitConverter.GetBytes(index), 0, packet, 9, 4);

                    var drefBytes = Encoding.ASCII.GetBytes(dataRefName);
                    int nameLen = Math.Min(drefBytes.Length, 399);
                    Array.Copy(drefBytes, 0, packet, 13, nameLen);
                    packet[13 + nameLen] = (byte)'\0';

                    // Local entries are removed only after the send succeeds; a send error leaves
                    // them in place.
                    // X-Plane answers an RREF to the port it came from, so it goes out from the 49001 socket.
                    if (_receiveUdp != null) _receiveUdp.Send(packet, packet.Length, XPLANE_HOST, XPLANE_PORT);
                    else _udp.Send(packet, packet.Length);
                    
                    _subscribedDataRefs.Remove(index);
                    // Clearing by name also drops the value that another index subscribed to the
                    // same name was using.
                    _dataRefValues.Remove(dataRefName);
                    
                    _logger?.LogVerbose(MODULE_ID, "XPLN-501", $"RREF unsubscribed: index={index}, dataRef={dataRefName}");
                    HcLog.Trace(MODULE_ID, $"[XPlane] RREF unsubscribed: index={index}, dataRef={dataRefName}");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "XPLN-E501", $"Error unsubscribing from DataRef index {index}", ex);
            }
        }

        /// <summary>
        /// Get current value of a subscribed dataref
        /// </summary>
        public float? GetDataRefValue(string dataRefName)
        {
            // Returns the latest value from RREF replies, or null when the name has no value yet
            // or was never subscribed; it never subscribes.
            lock (_gate)
            {
                if (_dataRefValues.TryGetValue(dataRefName, out float value))
                {
                    return value;
                }
                return null;
            }
        }
        
        /// <summary>
        /// Static shortcuts over the singleton, matching SendCommand and SendDataRef.
        /// </summary>
        public static int Subscribe(string dataRefName, int frequencyHz = 10) => Instance.SubscribeDataRef(dataRefName, frequencyHz);
        
        public static void Unsubscribe(int index) => Instance.UnsubscribeDataRef(index);
        
        public static float? GetValue(string dataRefName) => Instance.GetDataRefValue(dataRefName);

        /// <summary>
        /// Start thread to listen for RREF responses from X-Plane
        /// </summary>
        private void StartReceiveThread()
        {
            // Cheap unlocked check, repeated under _gate.
            if (_receiveThread != null && _receiveThread.IsAlive) return;

            lock (_gate)
            {
                if (_receiveThread != null && _receiveThread.IsAlive) return;

                try
                {
                    // Replaces any socket with a fresh one on 49001. Unlike the socket bound in
                    // EnsureStarted, this one sets no ReuseAddress and no receive timeout, so its
                    // Receive waits until a packet arrives or the socket is closed.
                    _receiveUdp?.Close();
                    _receiveUdp = new UdpClient(49001); // Listen on different port for responses

                    _receiveThread = new Thread(ReceiveThreadProc)
                    {
                        IsBackground = true,
                        Name = "XPlane-Receive"
                    };
                    _receiveThread.Start();
                    
                    _logger?.LogVerbose(MODULE_ID, "XPLN-600", "DataRef receive thread started on port 49001");
                    HcLog.Trace(MODULE_ID, $"[XPlane] DataRef receive thread started on port 49001");
                }
                catch (Exception ex)
                {
                    // Errors such as the port being in use are logged and no thread is started.
                    _logger?.LogError(MODULE_ID, "XPLN-E600", "Failed to start receive thread", ex);
                }
            }
        }

        /// <summary>
        /// Turns an HCAC packet into an identity, stores it for replay and raises the event on
        /// every packet, with no deduplication.
        /// </summary>
        private void ProcessPluginPacket(byte[] data)
        {
            try
            {
                // Parse HCAC packet: HCAC|Title|ATCType|ATCModel
                string packet = Encoding.ASCII.GetString(data);
                // Decoded as ASCII, so non-ASCII bytes arrive as '?'. Example: "HCAC|My
                // Plane|C172|N123" gives title "My Plane", type "C172", model "N123".
                if (!packet.StartsWith("HCAC|"))
                {
                    return;
                }

                // Split by pipes: HCAC|Title|ATCType|ATCModel
                string[] parts = packet.Split('|');
                // Fewer than four fields drops the packet silently; fields after the fourth are
                // ignored, so a pipe inside the title shifts the rest along.
                if (parts.Length < 4)
                {
                    return;
                }

                string title = parts[1];
                string atcType = parts[2];
                string atcModel = parts[3];

                var identity = new AircraftIdentity
                {
                    Title = string.IsNullOrWhiteSpace(title) ? "X-Plane Aircraft" : title,
                    AtcType = string.IsNullOrWhiteSpace(atcType) ? "XPLN" : atcType,
                    AtcModel = string.IsNullOrWhiteSpace(atcModel) ? "Generic" : atcModel,
                    Category = "Airplane",
                    LiveryName = ""
                };

                // Store for forced re-fire
                lock (_gate)
                {
                    _lastPluginAircraftTitle = identity.Title;
                    _lastPluginAircraftICAO = identity.AtcType;
                    _lastPluginAircraftTailnum = identity.AtcModel;
                    // From here on PollAircraftIdentity returns at once and
                    // RequestAircraftIdentitySafe replays this identity.
                    _hasPluginIdentity = true; // Plugin wins!
                }

                _logger?.LogVerbose(MODULE_ID, "XPLN-511", $"Plugin aircraft identity: {identity.Title} ({identity.AtcType}) Tail={identity.AtcModel}");
                // The event is raised outside the lock, on the receive thread or on the caller of
                // ProcessReceivedData.
                HcLog.Trace(MODULE_ID, $"[XPlane] Plugin aircraft identity: {identity.Title} ({identity.AtcType}) Tail={identity.AtcModel}");
                
                // Fire event
                AircraftIdentityReceived?.Invoke(this, identity);

            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "XPLN-E602", "Error parsing plugin packet", ex);
            }
        }

        /// <summary>
        /// Listen thread to receive RREF responses
        /// </summary>
        private void ReceiveThreadProc()
        {
            // Receive fills this with each sender's address; packets are accepted from any sender.
            var remoteEp = new IPEndPoint(IPAddress.Any, 0);

            // The field is read on every pass, so a socket swapped in by StartReceiveThread is
            // used next, and a null field ends the thread.
            while (!_disposed && _receiveUdp != null)
            {
                try
                {
                    byte[] data = _receiveUdp.Receive(ref remoteEp);
                    
                    _logger?.LogVerbose(MODULE_ID, "XPLN-DEBUG-001", $"Received {data.Length} bytes from {remoteEp.Address}:{remoteEp.Port}");
                    
                    // Log ALL packets for debugging
                    HcLog.Trace(MODULE_ID, $"[XPlane] RECV: {data.Length} bytes from {remoteEp.Address}:{remoteEp.Port} - Header: {BitConverter.ToString(data.Take(Math.Min(10, data.Length)).ToArray())}");
                    
                    // Packets under 5 bytes, or with any other header, are logged and then
                    // dropped.
                    if (data.Length >= 5)
                    {
                        // Check for RREF response: "RREF\0"
                        if (data[0] == (byte)'R' && data[1] == (byte)'R' && data[2] == (byte)'E' && data[3] == (byte)'F')
                        {
                            // The fifth byte is not checked, so any packet starting with "RREF" is
                            // parsed as a reply.
                            ProcessRREFPacket(data);
                        }
                        // Check for HCAC packet: "HCAC"
                        else if (data[0] == (byte)'H' && data[1] == (byte)'C' && data[2] == (byte)'A' && data[3] == (byte)'C')
                        {
                            _logger?.LogVerbose(MODULE_ID, "XPLN-DEBUG-002", "HCAC packet detected, calling ProcessPluginPacket");
                            HcLog.Trace(MODULE_ID, "[XPlane] HCAC packet detected, processing...");
                            ProcessPluginPacket(data);
                        }
                    }
                }
                catch (SocketException sockEx)
                {
                    // Dispose closes the socket, which makes Receive throw; with _disposed already
                    // set the loop ends here.
                    if (_disposed) break;
                    if (sockEx.SocketErrorCode == SocketError.TimedOut)
                    {
                        // Normal - timeout allows for graceful disposal checks
                        continue;
                    }
                    // Any other socket error is logged and retried on the same socket after a 500
                    // ms pause.
                    _logger?.LogWarning(MODULE_ID, "XPLN-W603", $"Socket error in receive thread: {sockEx.SocketErrorCode}");
                    Thread.Sleep(500); // Back off before retry
                }
                catch (Exception ex)
                {
                    // An ObjectDisposedException from a closed socket also lands here; after
                    // disposal it is not logged and the while test ends the loop.
                    if (!_disposed)
                    {
                        _logger?.LogError(MODULE_ID, "XPLN-E601", "Error in receive thread", ex);
                    }
                }
            }

            // The thread is then dead; the monitor timer replaces it on its next tick unless
            // disposed.
            _logger?.LogVerbose(MODULE_ID, "XPLN-602", "DataRef receive thread stopped");
            HcLog.Trace(MODULE_ID, $"[XPlane] DataRef receive thread stopped");
        }

        /// <summary>
        /// Process incoming RREF response packet and update dataref values
        /// </summary>
        private void ProcessRREFPacket(byte[] data)
        {
            try
            {
                // RREF format: Header (5, "RREF,") + [Index (4) + Value (4)] repeated for each dataref
                if (data.Length < 8) return;

                // Pairs start after the 5-byte header
                for (int offset = 5; offset + 8 <= data.Length; offset += 8)
                {
                    // Pairs are read at offsets 5, 13, 21 and so on; a 22-byte packet yields two
                    // pairs and its last byte is ignored. BitConverter reads in the machine's byte
                    // order.
                    int index = BitConverter.ToInt32(data, offset);
                    // The index and value are each 4 bytes, read straight from the buffer.
                    float value = BitConverter.ToSingle(data, offset + 4);

                    string dataRefName;
                    lock (_gate)
                    {
                        // An index not in the table, such as a reply for one already unsubscribed,
                        // leaves the name null and the pair is skipped.
                        _subscribedDataRefs.TryGetValue(index, out dataRefName);
                    }
                    
                    if (!string.IsNullOrWhiteSpace(dataRefName))
                    {
                        lock (_gate)
                        {
                            // Only the newest value per name is kept.
                            _dataRefValues[dataRefName] = value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "XPLN-E601", "Error parsing RREF packet", ex);
            }
        }

        /// <summary>
        /// Process raw UDP data received from X-Plane plugin.
        /// Routes packets by type: RREF (DataRef response) or HCAC (plugin identity).
        /// This is the proper public method that external components should call.
        /// </summary>
        /// <param name="data">Raw UDP packet data from X-Plane plugin</param>
        public void ProcessReceivedData(byte[] data)
        {
            // Lets packets received elsewhere go through the same two handlers as the receive
            // thread.
            try
            {
                // Null or packets under 5 bytes are ignored.
                if (data == null || data.Length < 5)
                    return;

                // Determine packet type from first 4 bytes
                string headerStr = Encoding.ASCII.GetString(data, 0, 4);

                // The first four bytes are compared as ASCII text; any other header is ignored.
                switch (headerStr)
                {
                    case "RREF":
                        ProcessRREFPacket(data);
                        break;
                    case "HCAC":
                        ProcessPluginPacket(data);
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "XPLN-E600", "Error processing received data", ex);
            }
        }

        /// <summary>
        /// Async method to get a dataref value. Subscribes if needed, then returns last known value.
        /// </summary>
        public Task<double> GetDataRefValueAsync(string dataRefName)
        {
            // A blank name returns 0.0 without subscribing.
            if (string.IsNullOrWhiteSpace(dataRefName)) return Task.FromResult(0.0);
            
            bool isSubscribed;
            lock (_gate)
            {
                // A linear search over the subscribed names, taken under the lock.
                isSubscribed = _subscribedDataRefs.Values.Contains(dataRefName);
            }
            
            if (!isSubscribed)
            {
                // The result is ignored; if subscribing fails, the next call tries again. A fresh
                // subscription has no value yet, so the first call returns 0.0.
                SubscribeDataRef(dataRefName, 10);
            }
            
            lock (_gate)
            {
                // The value is widened from float to double.
                if (_dataRefValues.TryGetValue(dataRefName, out var value))
                {
                    return Task.FromResult((double)value);
                }
            }
            
            // Return 0 if not yet available (will update via polling)
            return Task.FromResult(0.0);
        }
        #endregion

        #region IDisposable
        /// <summary>
        /// Stops both timers, closes both sockets and waits up to a second for the receive thread;
        /// afterwards the send, subscribe and start methods return early.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;

            lock (_gate)
            {
                if (_disposed) return;

                _logger?.LogVerbose(MODULE_ID, "XPLN-900", "Disposing XPlaneService");
                // Set first, inside the lock, so timer handlers and the receive loop that read it
                // stop; closing the sockets below wakes a blocked Receive.
                _disposed = true;
                
                _connectionCheckTimer?.Stop();
                _connectionCheckTimer?.Dispose();
                _connectionCheckTimer = null;

                _aircraftPollTimer?.Stop();
                _aircraftPollTimer?.Dispose();
                _aircraftPollTimer = null;

                _udp?.Close();
                _udp = null;

                _receiveUdp?.Close();
                _receiveUdp = null;

                _isConnected = false;
                
                _logger?.LogVerbose(MODULE_ID, "XPLN-901", "XPlaneService disposed");
            }
            // Joined outside the lock so the receive thread, which may be waiting on _gate in a
            // packet handler, can finish; the wait is capped at one second.
            _receiveThread?.Join(1000);
            _receiveThread = null;
        }
        #endregion

        #region Joystick Override Management

        /// <summary>
        /// Register joystick overrides with X-Plane via UDP for all flight control axes.
        /// This bypasses the preferences file and takes effect immediately.
        /// Allows HangarControl to temporarily take exclusive control of joystick inputs.
        /// </summary>
        public static void ApplyOverrideSetting() => RegisterJoystickOverrides();

        /// <summary>
        /// Pushes the saved override choice to X-Plane as dataref writes and mirrors it in a flag
        /// file; the only difference in the lists is that the off list also writes
        /// "sim/operation/override/override_joystick".
        /// </summary>
        private static void RegisterJoystickOverrides()
        {
            try
            {
                var store = new HangarControl.Services.SettingsStore();
                var ui = store.LoadUiSettings();
                // The flag file goes only under the saved X-Plane 12 path.
                var paths = store.LoadSimPaths();
                
                // Each write goes through SendDataRefInstance, which applies its own gate and
                // connection checks; during EnsureStarted the service is already marked connected,
                // so those nested checks pass.
                if (ui.XPlaneOverrideFlightControls)
                {
                    // Enable joystick override for pitch, roll, heading via UDP datarefs
                    // These remain active LIVE during flight (not only at startup)
                    Instance.SendDataRefInstance("sim/joystick/override_joystick_pitch", 1.0f);
                    Instance.SendDataRefInstance("sim/joystick/override_joystick_roll", 1.0f);
                    Instance.SendDataRefInstance("sim/joystick/override_joystick_heading", 1.0f);
                    Instance.SendDataRefInstance("sim/operation/override/override_throttles", 1.0f);
                    
                    // Use dataref only (not applied cmdref) for artificial brakes
                    Instance.SendDataRefInstance("sim/operation/override/override_toe_brakes", 1.0f);
                    HcLog.Trace(MODULE_ID, $"[XPlane] Toe brake override sent: sim/operation/override/override_toe_brakes = 1.0");
                    
                    _logger?.LogVerbose(MODULE_ID, "XPLN-402", "Joystick overrides registered with X-Plane");
                    HcLog.Trace(MODULE_ID, $"[XPlane] Joystick overrides registered");
                    
                    // Write flag to X-Plane plugins folder for joystick-loop.lua to read
                    WriteOverrideFlag(paths.XPlane12Path, "1");
                }
                else
                {
                    // Clear overrides - allows X-Plane native joystick bindings to take effect
                    Instance.SendDataRefInstance("sim/operation/override/override_joystick", 0.0f);
                    Instance.SendDataRefInstance("sim/joystick/override_joystick_pitch", 0.0f);
                    Instance.SendDataRefInstance("sim/joystick/override_joystick_roll", 0.0f);
                    Instance.SendDataRefInstance("sim/joystick/override_joystick_heading", 0.0f);
                    Instance.SendDataRefInstance("sim/operation/override/override_throttles", 0.0f);
                    Instance.SendDataRefInstance("sim/operation/override/override_toe_brakes", 0.0f);
                    _logger?.LogVerbose(MODULE_ID, "XPLN-403", "Joystick overrides cleared - X-Plane native bindings active");
                    HcLog.Trace(MODULE_ID, $"[XPlane] Joystick overrides CLEARED - using X-Plane native bindings");
                    
                    // Write flag to X-Plane plugins folder for joystick-loop.lua to read
                    WriteOverrideFlag(paths.XPlane12Path, "0");
                }
            }
            catch (Exception ex)
            {
                // Catches settings load failures; a failing dataref write is handled inside
                // SendDataRefInstance and never reaches here.
                _logger?.LogWarning(MODULE_ID, "XPLN-W402", $"Failed to register joystick overrides: {ex.Message}");
            }
        }

        /// <summary>
        /// Write override status to a flag file at:
        /// [X-Plane]/Resources/plugins/HangarControl Xplane/hc_override.flag
        /// joystick-loop.lua reads this each cycle to disable L/ key commands.
        /// </summary>
        private static void WriteOverrideFlag(string xplanePath, string value)
        {
            try
            {
                // An empty saved path skips the flag file without a log entry.
                if (string.IsNullOrEmpty(xplanePath)) return;
                // Target plugin folder inside X-Plane Resources
                var flagPath = Path.Combine(xplanePath, "Resources", "plugins", "HangarControl Xplane", "hc_override.flag");
                // WriteAllText creates or replaces the file but not its folder, so a missing
                // plugin folder makes the write throw and only a warning is logged.
                File.WriteAllText(flagPath, value);
                _logger?.LogVerbose(MODULE_ID, "XPLN-404", $"Override flag written: {value} -> {flagPath}");
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(MODULE_ID, "XPLN-W404", $"Failed to write override flag: {ex.Message}");
            }
        }

        #endregion
    }
}
