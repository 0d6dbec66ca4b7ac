using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using HangarControl.Services.DCS;
using HangarControl.Services.Caching;
using HangarControl.Services.SimConnect;

namespace HangarControl.Services.StreamDeck
{
    /// <summary>
    /// WebSocket server for Stream Deck plugin communication.
    /// Enables real-time two-way communication between Stream Deck and HangarControl.
    /// </summary>
    public sealed partial class StreamDeckPluginService : IDisposable
    {
        private const string MODULE_ID = "StreamDeckPlugin";
        private readonly ILogService _log = App.Logger;

        private TcpListener? _listener;
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Set only after a successful bind, and cleared in StopCore.
        /// </summary>
        private bool _isRunning;

        private const int PORT = 19850;
        private const int BUFFER_SIZE = 16384;

        private readonly ConcurrentDictionary<string, WebSocket> _clients = new();

        // Per-client send serialisation: a WebSocket forbids concurrent sends.
        private readonly ConcurrentDictionary<WebSocket, SemaphoreSlim> _sendGates = new();
        private const int SEND_GATE_TIMEOUT_MS = 2000;
        private const int SEND_TIMEOUT_MS = 3000;

        private readonly ConcurrentDictionary<string, ButtonContext> _buttonContexts = new();
        private readonly StreamDeckKeyConfigStore _keyConfigStore = new();

        private Timer? _displayUpdateTimer;
        private const int DISPLAY_UPDATE_MS = 100;

        private Timer? _stateMonitorTimer;
        private const int STATE_MONITOR_MS = 100;

        private bool _lastSimConnectState;
        private bool _lastDcsConnectedState;

        // Cache for state change detection
        private readonly ConcurrentDictionary<string, double> _lastStateValues = new();
        private readonly object _stateUpdateLock = new();

        // SimConnect event subscriptions
        private readonly HashSet<string> _subscribedSimVars = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _subscriptionLock = new();

        // DCS variable value updates - push arg values to Stream Deck
        private readonly HashSet<int> _subscribedDcsArgs = new();
        private readonly object _dcsSubscriptionLock = new();

        // LoGet-backed sim vars subscribed from DCS
        private readonly HashSet<string> _subscribedDcsLoGets = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _dcsLoGetSubscriptionLock = new();

        // Dial acceleration tracking
        private readonly ConcurrentDictionary<string, DateTime> _lastDialPress = new();

        // Encoder ALT mode tracking (per-context)
        private readonly ConcurrentDictionary<string, bool> _encoderAltMode = new();

        // vJoy encoder accumulated axis position (per-context)
        private readonly ConcurrentDictionary<string, double> _dialAxisPos = new();

        // vJoy encoder regular/fast step index (per-context)
        private readonly ConcurrentDictionary<string, int> _dialStepIdx = new();

        // Set on DCS spawn so stepped keys and dials restart at their first step.
        private volatile bool _dialStepsFromStart;

        private const int MAX_MERGED_TICKS = 50;
        private const int MAX_DCS_PULSES_PER_TURN = 10;

        private readonly ConcurrentDictionary<string, int> _encoderActiveBranch = new();
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _pendingSingleTap = new();
        private readonly ConcurrentDictionary<string, bool> _dcsToggleState = new();

        private bool _windowStateHooked;

        // DCS event handlers are attached once and stay attached across stop/start.
        private bool _dcsEventsHooked;

        // ==================== HELD KEY + SERIAL TURN QUEUE ====================

        private const int VJOY_MIN_HOLD_MS = 80;
        private const int DOUBLE_TAP_THRESHOLD_MS = 500;
        private const int ROTATE_ACCEL_RESET_MS = 250;

        /// <summary>
        /// Tracks encoder ALT press state for KeyUp handling.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _encoderAltHeld = new();


        /// <summary>
        /// Tracks the branch type last sent to Stream Deck UI per action instance (1=BRANCH, 2=BRANCH_LO).
        /// </summary>
        private readonly ConcurrentDictionary<string, int> _reportedBranch = new();


        // ==================== DCS BRANCHED COMMANDS ====================

        /// <summary>
        /// Tracks keys currently held by the user.
        /// </summary>
        private readonly ConcurrentDictionary<string, HeldHcKey> _heldHcKeys = new();

        private readonly ConcurrentDictionary<string, HeldDcsKey> _heldDcsKeys = new();

        private readonly ConcurrentDictionary<string, HeldVJoyDial> _heldVJoyDials = new();


        /// <summary>
        /// Serial turn queue per dial context.
        /// </summary>
        private readonly ConcurrentDictionary<string, DialTurnQueue> _dialQueues = new();


        private int _lastServiceStateSent = -1;
        private int _lastWindowStateSent = -1;


        /// <summary>
        /// Throttles display error logging per context.
        /// </summary>
        private readonly ConcurrentDictionary<string, long> _displayErrorLogged = new();

        /// <summary>
        /// Host-side echo of each dial's last accepted DCS write as (value, Stopwatch tick).
        /// </summary>
        private readonly ConcurrentDictionary<string, (double Value, long Tick)> _lastAdjustWrite = new();

        // vJoy dial press-down timestamp (per-context).
        private readonly ConcurrentDictionary<string, DateTime> _vjoyDialDown = new();
        // Host-side DCS encoder step index.
        private readonly Dictionary<string, int> _dcsEncoderStepIndex = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _dcsEncoderStepLock = new object();

        // Per-context set of contexts that have already had remediation applied.
        private readonly ConcurrentDictionary<string, bool> _freshDropRepaired = new();

        // Per-context timestamp (Stopwatch ticks) of the last encoder rotation.
        private readonly ConcurrentDictionary<string, long> _lastRotateTime = new();

        /// <summary>
        /// Fixed GUID that the WebSocket handshake appends to the client key. Any other value makes
        /// every client reject the upgrade.
        /// </summary>
        private const string WS_GUID = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

        // Serializes StartCore/StopCore across the bind-retry path. A start invoked while a retry is
        // pending is a no-op rather than a second bind attempt.
        private readonly object _startGate = new();
        private CancellationTokenSource? _bindRetryCts;
        private const int BIND_RETRY_WINDOW_MS = 30000;

        private const string UNIVERSAL_DCS_AIRCRAFT = "_universal";

        // Host-side value cache for sim-var pulls.
        private readonly Dictionary<string, double> _bridgePollCache = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // Keys claimed for the in-flight bridge batch; the queue carries their arrival order.
        private readonly HashSet<string> _bridgePollPending = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Queue<string> _bridgePollQueue = new Queue<string>();
        private readonly object _bridgePollLock = new object();
        private bool _bridgePollPumpRunning;

        // Hybrid branch refresh runs every HYBRID_BRANCH_EVERY-th state-monitor tick.
        private const int HYBRID_BRANCH_EVERY = 3;
        private int _hybridBranchTick;
        // Reentrancy gate for the state-monitor tick.
        private volatile bool _stateUpdateInProgress;
        private int _hybridBranchRunning;
        // Consecutive hybrid branch misses per context.
        private readonly ConcurrentDictionary<string, int> _hybridBranchMisses = new();

        private const double StateEqualTolerance = 0.005;

        private System.Collections.Generic.List<HangarControl.Services.Caching.SimConnectUnifiedCatalogCache.UnifiedRow>? _sdLvarScanCache;
        private DateTime _sdLvarScanTime = DateTime.MinValue;

        /// <summary>
        /// Serializes LVar scans.
        /// </summary>
        private readonly SemaphoreSlim _sdLvarScanGate = new(1, 1);

        // ==================== INITIALIZATION ====================

        public static StreamDeckPluginService Instance => _instance.Value;

        /// <summary>
        /// Private: the only instance is reached through Instance.
        /// </summary>
        private StreamDeckPluginService()
        {
        }

        /// <summary>
        /// Raised after service state changes (for UI refresh).
        /// </summary>
        public static event EventHandler? ServiceStateChanged;

        // ==================== LIFECYCLE ====================

        /// <summary>
        /// Starts the WebSocket server on the configured port.
        /// Idempotent: safe to call multiple times - subsequent calls are no-ops.
        /// </summary>
        public void Start()
        {
            lock (_startGate)
            {
                // A start while running, or while a bind retry is pending, does nothing. This
                // keeps a second bind attempt from racing the retry loop.
                if (_isRunning || _bindRetryCts != null) return;

                try {
                    StartCore();
                }
                catch (SocketException sockEx) when (sockEx.SocketErrorCode == SocketError.AddressAlreadyInUse)
                {
                    _log?.LogWarning(MODULE_ID, "SDPS-W001", $"Port {PORT} is in use, most likely by the previous HangarControl session that is still closing. Retrying for up to {BIND_RETRY_WINDOW_MS / 1000}s.");
                    _bindRetryCts = new CancellationTokenSource();
                    // Fire-and-forget. The retry task owns this token source and clears the field
                    // when it ends.
                    _ = RetryStartAsync(_bindRetryCts);
                }
                catch (Exception ex)
                {
                    _log?.LogError(MODULE_ID, "SDPS-E001", $"Failed to start: {ex.Message}", ex);
                }
            }
        }

        /// <summary>
        /// Retries bringing the plugin server online after an initial bind failure, for up to 30s, so a
        /// previous HangarControl session still closing its sockets does not leave the port dead.
        /// Cancelled by Stop().
        /// </summary>
        private async Task RetryStartAsync(CancellationTokenSource retryCts)
        {
            var sw = Stopwatch.StartNew();
            int delayMs = 500;
            Exception? last = null;
            try
            {
                while (sw.ElapsedMilliseconds < BIND_RETRY_WINDOW_MS)
                {
                    try { await Task.Delay(delayMs, retryCts.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                    // Delays run 500, 1000, 2000, 4000, 4000 ms and so on. Attempts come at about
                    // 0.5, 1.5, 3.5, 7.5, 11.5 s, then every 4 s. The window is checked before
                    // each delay, so the last attempt can land just past 30 s, near 31.5 s.
                    delayMs = Math.Min(delayMs * 2, 4000);

                    lock (_startGate)
                    {
                        // Stop may have cancelled this retry, or the server may already be
                        // running, after the delay ended. Both are checked again under the gate
                        // before binding.
                        if (retryCts.IsCancellationRequested || _isRunning) return;

                        try
                        {
                            StartCore();
                            _log?.LogInfo(MODULE_ID, "SDPS-001B", $"Port {PORT} came free after {sw.ElapsedMilliseconds / (double)1000:F1}s; Stream Deck plugin server is running.");
                            return;
                        }
                        catch (SocketException sockEx) when (sockEx.SocketErrorCode == SocketError.AddressAlreadyInUse)
                        {
                            last = sockEx;
                        }
                        catch (Exception ex)
                        {
                            last = ex;
                            // Only a busy port is retried. Any other bind error ends the loop and
                            // is logged below.
                            break; // non-transient failure: stop retrying, surface the error
                        }
                    }
                }

                // A retry cancelled by Stop ends without logging a failure.
                if (!retryCts.IsCancellationRequested)
                    _log?.LogError(MODULE_ID, "SDPS-E001", $"Failed to start: port {PORT} is still in use after {sw.ElapsedMilliseconds / 1000}s " + $"({last?.Message ?? "unknown error"}). Stream Deck keys will not work this session. " + "Check that no other HangarControl is running, then restart HangarControl.", last);
            }
            finally
            {
                // Clear the field only if it still holds this retry's source. A Stop followed by
                // Start may already have installed a new one.
                lock (_startGate) { if (ReferenceEquals(_bindRetryCts, retryCts)) _bindRetryCts = null; }
            }
        }

        /// <summary>
        /// The actual bind. Callers MUST hold _startGate. Throws SocketException(AddressAlreadyInUse)
        /// when the port is still occupied, which Start/RetryStartAsync handle.
        /// </summary>
        private void StartCore()
        {
            // Loopback only: the server cannot be reached from other machines.
            var listener = new TcpListener(IPAddress.Loopback, PORT);
            // Start throws AddressAlreadyInUse before any field is set. A failed bind therefore
            // leaves _isRunning false and creates no timers, so a retry can call StartCore again
            // cleanly.
            listener.Start();
            _cts = new CancellationTokenSource();
            _listener = listener;
            _isRunning = true;

            _displayUpdateTimer = new Timer(SendDisplayUpdates, null, DISPLAY_UPDATE_MS, DISPLAY_UPDATE_MS);
            _stateMonitorTimer = new Timer(UpdateButtonStates, null, STATE_MONITOR_MS, STATE_MONITOR_MS);

            // Re-subscribe DCS arg and LoGet pushes when DCS starts a new mission.
            if (!_dcsEventsHooked) DcsControlService.Instance.MissionStarted += (_, __) =>
            {
                // The two subscription locks are taken one after the other, never nested.
                lock (_dcsSubscriptionLock)
                {
                    _log?.LogVerbose(MODULE_ID, "SDPS-DCS15", $"DCS mission started - clearing {_subscribedDcsArgs.Count} DCS arg and {_subscribedDcsLoGets.Count} LoGet subscriptions for re-subscribe");
                    // Clearing the set makes every DCS arg count as not yet subscribed for the new
                    // mission.
                    _subscribedDcsArgs.Clear();
                }
                lock (_dcsLoGetSubscriptionLock) { _subscribedDcsLoGets.Clear(); }
                // With no previous values, the next reading for every context counts as a change
                // and is sent again.
                _lastStateValues.Clear();
            };

            // Reset stepped keys and dials when the pilot spawns a new aircraft.
            if (!_dcsEventsHooked) DcsControlService.Instance.Spawned += (_, aircraft) =>
            {
                _dialStepIdx.Clear();
                // Set so stepped keys and dials restart at their first step after a spawn.
                _dialStepsFromStart = true;
                lock (_dcsEncoderStepLock) { _dcsEncoderStepIndex.Clear(); }
                _log?.LogVerbose(MODULE_ID, "SDPS-DCS17", $"DCS spawn ({aircraft}) - stepped keys and dials back to their start");
                // Fire-and-forget. A failed broadcast does not block the spawn handler.
                _ = BroadcastAsync(JsonSerializer.Serialize(new { type = "dcsSpawn", aircraft = aircraft }));
            };

            // Re-subscribe DCS pushes when the active aircraft changes.
            if (!_dcsEventsHooked) DcsControlService.Instance.AircraftChanged += (_, aircraft) =>
            {
                lock (_dcsSubscriptionLock)
                {
                    _log?.LogVerbose(MODULE_ID, "SDPS-DCS16", $"DCS aircraft changed to {aircraft} - clearing {_subscribedDcsArgs.Count} DCS subscriptions for re-subscribe");
                    _subscribedDcsArgs.Clear();
                }
                lock (_dcsLoGetSubscriptionLock) { _subscribedDcsLoGets.Clear(); }
                _lastStateValues.Clear();
            };

            _dcsEventsHooked = true;

            // The accept loop runs on the thread pool with the token created just above. Stop
            // cancels it.
            var token = _cts.Token;
            _ = Task.Run(() => AcceptClientsAsync(token));
            _log?.LogInfo(MODULE_ID, "SDPS-001", $"WebSocket server started on port {PORT}");
        }

        /// <summary>
        /// Stops the WebSocket server and disconnects all clients. Also cancels a pending bind-retry.
        /// </summary>
        public void Stop()
        {
            lock (_startGate)
            {
                // Cancelling wakes the retry's delay, and the retry then returns without binding.
                try { _bindRetryCts?.Cancel(); } catch { }
                _bindRetryCts = null;
                StopCore();
            }
        }

        /// <summary>
        /// The actual teardown. Callers MUST hold _startGate.
        /// </summary>
        private void StopCore()
        {
            // During a pending retry nothing was bound, so only the retry cancel above has any
            // effect.
            if (!_isRunning) return;

            _displayUpdateTimer?.Dispose();
            _displayUpdateTimer = null;
            _stateMonitorTimer?.Dispose();
            _stateMonitorTimer = null;

            // Cancel first, then stop the listener. The accept call then throws, and the loop sees
            // the token already cancelled, so the error is not logged.
            _cts?.Cancel();
            _listener?.Stop();
            _isRunning = false;

            foreach (var client in _clients.Values)
            {
                try
                {
                    // Only sockets in these two states can still send a close frame; the rest are
                    // skipped.
                    if (client.State != WebSocketState.Open && client.State != WebSocketState.CloseReceived)
                        continue;

                    var t = client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Server stopping", CancellationToken.None);
                    // Reads the task's exception so that a failed close is never reported as
                    // unobserved.
                    _ = t.ContinueWith(task => { var _ = task.Exception; }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                    // Waits at most 1 s per client, so shutdown can take up to one second per
                    // connected client.
                    try { t.Wait(1000); } catch { /* closing connection during shutdown */ }
                }
                catch {
                    // Expected - client may already be closed; do not block shutdown
                }
            }
            // Per-client cleanup in HandleTcpClientAsync also runs as each handler ends. The maps
            // are cleared here so nothing is left once the server is stopped.
            _clients.Clear();
            _sendGates.Clear();
            _buttonContexts.Clear();
            _dialAxisPos.Clear();
            _dialStepIdx.Clear();
            _dialQueues.Clear();
            _reportedBranch.Clear();

            _log?.LogVerbose(MODULE_ID, "SDPS-002", "WebSocket server stopped");
        }

        /// <summary>
        /// Releases all resources used by the Stream Deck plugin service.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }

        // ==================== CONNECTION HANDLING ====================

        private async Task AcceptClientsAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested && _listener != null)
            {
                try
                {
                    var tcpClient = await _listener.AcceptTcpClientAsync();
                    // Each connection runs on its own, so a slow handshake does not hold up later
                    // accepts.
                    _ = HandleTcpClientAsync(tcpClient, ct);
                }
                catch (Exception ex)
                {
                    // Errors caused by shutdown are expected and are not logged.
                    if (!ct.IsCancellationRequested)
                        _log?.LogError(MODULE_ID, "SDPS-E002", $"Accept error: {ex.Message}", ex);
                }
            }
        }

        private async Task HandleTcpClientAsync(TcpClient tcpClient, CancellationToken ct)
        {
            // A fresh id per connection. Button contexts record it, so they can be found again
            // when this client leaves.
            string clientId = Guid.NewGuid().ToString();
            List<string> removedContexts = new();
            try
            {
                var stream = tcpClient.GetStream();
                // A failed handshake closes the TCP connection without any HTTP reply.
                if (!await PerformWebSocketHandshakeAsync(stream, ct))
                {
                    tcpClient.Close();
                    return;
                }

                // From here the stream carries WebSocket frames. The server role is set and a
                // keep-alive is sent every 2 minutes.
                var webSocket = WebSocket.CreateFromStream(stream, true, null, TimeSpan.FromMinutes(2));
                // A client enters _clients only after a successful handshake.
                _clients[clientId] = webSocket;
                _log?.LogInfo(MODULE_ID, "SDPS-003", $"Stream Deck plugin connected: {clientId} (total clients: {_clients.Count})");

                await HandleWebSocketAsync(clientId, webSocket, ct);
            }
            catch (OperationCanceledException)
            {
                // Server shutting down
            }
            catch (Exception ex)
            {
                if (!ct.IsCancellationRequested)
                    _log?.LogVerbose(MODULE_ID, "SDPS-004", $"Client {clientId} error: {ex.Message}");
            }
            finally
            {
                // Send gates are keyed by socket, so the gate is removed through the socket taken
                // out of _clients.
                _clients.TryRemove(clientId, out var removedSocket);
                if (removedSocket != null)
                    _sendGates.TryRemove(removedSocket, out _);

                // Held keys are released while this client's button contexts are still registered.
                ReleaseHeldForClient(clientId);

                // Snapshot first, then remove, so the dictionary is not changed while it is being
                // enumerated.
                removedContexts = _buttonContexts
                    .Where(kvp => kvp.Value.ClientId == clientId)
                    .Select(kvp => kvp.Key)
                    .ToList();

                foreach (var context in removedContexts)
                {
                    _buttonContexts.TryRemove(context, out _);
                    _lastStateValues.TryRemove(context, out _);
                    _encoderActiveBranch.TryRemove(context, out _);
                    _hybridBranchMisses.TryRemove(context, out _);
                    _reportedBranch.TryRemove(context, out _);
                    _encoderAltHeld.TryRemove(context, out _);
                    _encoderAltMode.TryRemove(context, out _);
                }

                // Closing twice, after a failed handshake, is tolerated.
                try { tcpClient.Close(); } catch { }

                _log?.LogInfo(MODULE_ID, "SDPS-005", $"Stream Deck plugin disconnected: {clientId} (remaining clients: {_clients.Count}, contexts removed: {removedContexts.Count})");
            }
        }

        private async Task<bool> PerformWebSocketHandshakeAsync(NetworkStream stream, CancellationToken ct)
        {
            var buffer = new byte[4096];
            // Only this single read is parsed. If the key header is not in the first 4096 bytes,
            // or the read returns 0 bytes, no key is found and the handshake fails.
            int bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, ct);
            var lines = Encoding.UTF8.GetString(buffer, 0, bytesRead).Split(new[] { "\r\n" }, StringSplitOptions.None);

            string? key = null;
            foreach (var line in lines)
            {
                if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))
                {
                    // 18 is the length of "Sec-WebSocket-Key:", so this keeps only the value after
                    // the header name.
                    key = line.Substring(18).Trim();
                    break;
                }
            }

            // A request without a key, or with an empty one, gets no reply; the caller closes the
            // socket.
            if (string.IsNullOrEmpty(key))
                return false;

            // The accept value is the Base64 SHA-1 of the client key with WS_GUID appended. The
            // client compares it with its own value and drops the connection on a mismatch.
            var acceptKey = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(key + WS_GUID)));
            // No subprotocol header is sent, which matches the null subprotocol passed to
            // CreateFromStream.
            var response = "HTTP/1.1 101 Switching Protocols\r\n" +
                           "Upgrade: websocket\r\n" +
                           "Connection: Upgrade\r\n" +
                           "Sec-WebSocket-Accept: " + acceptKey + "\r\n\r\n";
            var responseBytes = Encoding.UTF8.GetBytes(response);
            await stream.WriteAsync(responseBytes, 0, responseBytes.Length, ct);
            return true;
        }
    }
}
