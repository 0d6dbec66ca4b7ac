/*
 * Keeps a TCP client link to the local DCS plugin on a background loop. Start launches RunAsync,
 * which dials, starts a ping loop and reads length-prefixed JSON frames until the link fails. It
 * then clears all state and redials after a pause until Stop cancels it. Incoming messages set the
 * current aircraft, fill caches of argument values, LoGet numbers and LoGet texts, and raise
 * events on the read loop's thread. Outgoing messages are built as whole frames and written under
 * _sendLock, the same lock that guards swapping and closing the socket. Id-based sends resolve
 * through AircraftLibraryService, and iCommand names through CustomICommandStore.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using HangarControl.Diagnostics.Services;
using HangarControl.Services.DCS.AircraftLibrary;

namespace HangarControl.Services.DCS
{
    /// <summary>
    /// The link to the DCS export plugin. The plugin (Connection.lua) listens on 127.0.0.1 and this
    /// is the client. Each message is a 4-byte little-endian length followed by that many bytes of
    /// JSON with a "type" field. A ping goes out every 5 s, since the plugin drops a client that
    /// has been silent for 10 s. A lost link is dialled again every 2 s until Stop.
    /// </summary>
    public sealed class DcsControlService : IDisposable
    {
        private const string MODULE_ID = "DcsControlService";
        private const string HOST = "127.0.0.1";
        private const int DEFAULT_PORT = 34380;
        private const int PING_INTERVAL_MS = 5000;
        private const int RECONNECT_DELAY_MS = 2000;
        /// <summary>
        /// The cap is 1 MiB. A header outside 1..MAX_FRAME ends the connection, because framing
        /// cannot be trusted after it.
        /// </summary>
        private const int MAX_FRAME = 1048576;

        public static DcsControlService Instance { get; } = new();

        /// <summary>Raised with the DCS aircraft id when the plugin reports a different airframe.</summary>
        public event EventHandler<string>? AircraftChanged;
        /// <summary>Raised with the aircraft id when the player gets into the cockpit.</summary>
        public event EventHandler<string>? Spawned;
        public event EventHandler? MissionStarted;
        public event EventHandler? Disconnected;

        /// <summary>
        /// _sync guards only _cts, which marks the link as running. _sendLock guards _client and
        /// _stream, so a write never meets a half-closed socket.
        /// </summary>
        private readonly object _sync = new();
        private readonly object _sendLock = new();
        private CancellationTokenSource? _cts;
        private TcpClient? _client;
        private NetworkStream? _stream;
        /// <summary>
        /// These are volatile because the read loop writes them and other threads read them without
        /// a lock.
        /// </summary>
        private volatile bool _connected;
        private volatile string? _aircraft;

        /// <summary>
        /// These caches live only as long as one connection and are emptied when it is lost.
        /// </summary>
        private readonly ConcurrentDictionary<int, float> _args = new();
        private readonly ConcurrentDictionary<string, float> _loGets = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, string> _loGetTexts = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Held views send a release; the plugin only knows the press names. The release is the
        /// "off" code that follows each "on" code.
        /// </summary>
        private static readonly Dictionary<string, string> ICommandReleases = new(StringComparer.Ordinal)
        {
            ["iCommandViewRightMirrorOn"] = "126",
            ["iCommandViewLeftMirrorOn"] = "128",
        };

        public bool IsConnected => _connected;

        /// <summary>The aircraft DCS reports, or null while none is known.</summary>
        public string? CurrentAircraft => _aircraft;

        public void Start() => Start(DEFAULT_PORT);

        /// <summary>Starts dialling the plugin. A second call while running does nothing.</summary>
        public void Start(int port)
        {
            lock (_sync)
            {
                // A non-null _cts means the loop is already running.
                if (_cts != null) return;
                _cts = new CancellationTokenSource();
                var ct = _cts.Token;
                // The loop runs in the background, so Start returns at once and connection errors
                // never reach the caller.
                _ = Task.Run(() => RunAsync(port, ct));
            }
            HcLog.Trace(MODULE_ID, $"[DCS] Link started on {HOST}:{port}");
        }

        public void Stop()
        {
            CancellationTokenSource? cts;
            lock (_sync)
            {
                // The source is taken and cleared under the lock, so a later Start can begin a
                // fresh loop. Cancelling and closing happen outside the lock.
                cts = _cts;
                _cts = null;
            }
            if (cts == null) return;
            cts.Cancel();
            // Closing the socket right away also ends a read or write blocked on it, without
            // waiting for the token.
            CloseSocket();
            HcLog.Trace(MODULE_ID, "[DCS] Link stopped");
        }

        public void Dispose() => Stop();

        private async Task RunAsync(int port, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Each attempt uses a new client. NoDelay sends small frames at once instead
                    // of holding them for batching.
                    var client = new TcpClient { NoDelay = true };
                    await client.ConnectAsync(HOST, port, ct).ConfigureAwait(false);
                    // The client and stream are published together under _sendLock, so Send sees
                    // either both or neither.
                    lock (_sendLock)
                    {
                        _client = client;
                        _stream = client.GetStream();
                    }
                    _connected = true;
                    HcLog.Info(MODULE_ID, "DCS-CONN-001", $"Connected to the DCS plugin on port {port}");

                    // The ping token is linked to the loop's token, so Stop ends the pings too.
                    // The finally block ends them when this connection's read loop ends.
                    using var pingCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    _ = PingLoopAsync(pingCts.Token);
                    try
                    {
                        await ReadLoopAsync(client.GetStream(), ct).ConfigureAwait(false);
                    }
                    finally
                    {
                        pingCts.Cancel();
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                }
                catch (Exception ex)
                {
                    HcLog.Trace(MODULE_ID, $"[DCS] Link attempt ended: {ex.Message}");
                }

                // This runs after every attempt, whether it failed to dial or was connected and
                // then dropped.
                OnLinkLost();
                // Stop cancels this wait, so the loop exits without sleeping out the delay.
                try { await Task.Delay(RECONNECT_DELAY_MS, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { }
            }
            // The final cleanup after Stop also fires Disconnected if a connection was up.
            OnLinkLost();
        }

        private void OnLinkLost()
        {
            CloseSocket();
            // The state is cleared and Disconnected raised only when a connection had actually
            // been made, so repeated failed dials stay silent.
            if (!_connected) return;
            _connected = false;
            // The plugin announces the aircraft again on the next connection.
            _aircraft = null;
            _args.Clear();
            _loGets.Clear();
            _loGetTexts.Clear();
            HcLog.Info(MODULE_ID, "DCS-CONN-002", "Disconnected from the DCS plugin");
            Raise(() => Disconnected?.Invoke(this, EventArgs.Empty));
        }

        private void CloseSocket()
        {
            lock (_sendLock)
            {
                try { _stream?.Dispose(); } catch { }
                try { _client?.Dispose(); } catch { }
                _stream = null;
                _client = null;
            }
        }

        private async Task PingLoopAsync(CancellationToken ct)
        {
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // The delay comes first, so the first ping goes out 5 s after connecting. A
                    // ping sent while not connected is just dropped.
                    await Task.Delay(PING_INTERVAL_MS, ct).ConfigureAwait(false);
                    Send(w => w.WriteString("type", "ping"));
                }
            }
            catch (OperationCanceledException) { }
        }

        private async Task ReadLoopAsync(NetworkStream stream, CancellationToken ct)
        {
            var header = new byte[4];
            while (!ct.IsCancellationRequested)
            {
                await ReadExactAsync(stream, header, ct).ConfigureAwait(false);
                // The header is little-endian. Bytes 10 00 00 00 give 16, and on a big-endian host
                // the value is reversed to get the same result.
                int len = BitConverter.ToInt32(header, 0);
                if (!BitConverter.IsLittleEndian) len = System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(len);
                if (len <= 0 || len > MAX_FRAME)
                    throw new InvalidDataException($"Bad frame length {len}");
                var body = new byte[len];
                await ReadExactAsync(stream, body, ct).ConfigureAwait(false);
                // A body that is not valid JSON skips only that frame. Its bytes were already
                // read, so the stream stays aligned on the next header.
                try
                {
                    using var doc = JsonDocument.Parse(body);
                    HandleMessage(doc.RootElement);
                }
                catch (JsonException ex)
                {
                    HcLog.Trace(MODULE_ID, $"[DCS] Unreadable message skipped: {ex.Message}");
                }
            }
        }

        private static async Task ReadExactAsync(NetworkStream stream, byte[] buffer, CancellationToken ct)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = await stream.ReadAsync(buffer.AsMemory(read), ct).ConfigureAwait(false);
                // A read of zero bytes means the plugin closed the socket. The exception ends the
                // read loop, and the link is redialled.
                if (n == 0) throw new EndOfStreamException("DCS closed the link");
                read += n;
            }
        }

        private void HandleMessage(JsonElement msg)
        {
            // Non-object messages and messages without "type" are ignored, and so are types the
            // switch does not list.
            if (msg.ValueKind != JsonValueKind.Object || !msg.TryGetProperty("type", out var t)) return;
            switch (t.GetString())
            {
                case "mission_start":
                    Raise(() => MissionStarted?.Invoke(this, EventArgs.Empty));
                    break;
                case "connect":
                    // On connect, AircraftChanged fires only when the reported airframe differs
                    // from the current one.
                    SetAircraft(Str(msg, "aircraft"));
                    HcLog.Trace(MODULE_ID, $"[DCS] Plugin v{Str(msg, "plugin_version")} reports {Str(msg, "aircraft")}");
                    break;
                case "spawn":
                    var spawned = Str(msg, "aircraft");
                    // AircraftChanged, if it fires, comes before Spawned. Spawned fires on every
                    // spawn with a name, even for the same airframe.
                    SetAircraft(spawned);
                    if (!string.IsNullOrEmpty(spawned))
                        Raise(() => Spawned?.Invoke(this, spawned!));
                    break;
                case "mission_end":
                    // The aircraft is cleared without raising an event, so the next connect or
                    // spawn with the same name raises AircraftChanged again.
                    _aircraft = null;
                    break;
                case "state":
                    // The keys are argument numbers as text. For example, {"data":{"86":0.5}}
                    // stores 0.5 for argument 86, and non-numeric keys or values are skipped.
                    foreach (var p in Data(msg))
                        if (int.TryParse(p.Name, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id)
                            && p.Value.ValueKind == JsonValueKind.Number)
                            _args[id] = p.Value.GetSingle();
                    break;
                case "logetstate":
                    foreach (var p in Data(msg))
                        if (p.Value.ValueKind == JsonValueKind.Number)
                            _loGets[p.Name] = p.Value.GetSingle();
                    break;
                case "logettext":
                    foreach (var p in Data(msg))
                        _loGetTexts[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? "" : p.Value.ToString();
                    break;
                case "exportDump":
                    // The dump's raw JSON goes straight to the log, or "{}" when no data came.
                    HcLog.Info(MODULE_ID, "DCS-DUMP", msg.TryGetProperty("data", out var d) ? d.GetRawText() : "{}");
                    break;
                case "icommandUnknown":
                    HcLog.Warning(MODULE_ID, "DCS-ICMD-W01", $"DCS does not know the iCommand '{Str(msg, "name")}'");
                    break;
            }
        }

        private void SetAircraft(string? aircraft)
        {
            // A missing or empty name never clears the aircraft. Only mission_end and link loss do
            // that.
            if (string.IsNullOrEmpty(aircraft) || aircraft == _aircraft) return;
            _aircraft = aircraft;
            Raise(() => AircraftChanged?.Invoke(this, aircraft));
        }

        private static string? Str(JsonElement msg, string name) =>
            msg.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        private static IEnumerable<JsonProperty> Data(JsonElement msg) =>
            msg.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object
                ? d.EnumerateObject()
                : Array.Empty<JsonProperty>();

        /// <summary>One failing subscriber must not stop the read loop.</summary>
        private static void Raise(Action raise)
        {
            // Handlers run on the read loop's thread, and the next frame waits for them to finish.
            try { raise(); }
            catch (Exception ex) { HcLog.Error(MODULE_ID, "DCS-EVT-E01", "DCS event handler failed", ex); }
        }

        // ── Outgoing ──────────────────────────────────────────────────────────

        private bool Send(Action<Utf8JsonWriter> body)
        {
            // Nothing is built while the link is down, and callers see false.
            if (!_connected) return false;
            try
            {
                var buffer = new MemoryStream();
                // Four bytes are reserved here and later overwritten with the body length. For
                // example, a 20-byte body makes a 24-byte frame whose header says 20.
                buffer.Write(new byte[4], 0, 4);
                using (var w = new Utf8JsonWriter(buffer))
                {
                    w.WriteStartObject();
                    body(w);
                    w.WriteEndObject();
                }
                var frame = buffer.ToArray();
                System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(frame, frame.Length - 4);
                lock (_sendLock)
                {
                    // The link can drop between the check above and this lock, and this catches
                    // that case.
                    if (_stream == null) return false;
                    _stream.Write(frame, 0, frame.Length);
                }
                return true;
            }
            catch (Exception ex)
            {
                // A failed write only logs and returns false. Tearing down the link is left to the
                // read loop.
                HcLog.Trace(MODULE_ID, $"[DCS] Send failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>performClickableAction(code, value) on the cockpit device.</summary>
        public void SendCommand(int deviceId, int commandCode, float value) =>
            Send(w =>
            {
                // The result of Send is discarded, so a command sent while disconnected is dropped
                // without notice.
                w.WriteString("type", "command");
                w.WriteNumber("device", deviceId);
                w.WriteNumber("code", commandCode);
                w.WriteNumber("value", value);
            });

        public void SendAxis(int deviceId, int commandCode, float value) =>
            Send(w =>
            {
                // This has the same shape as a command and differs only in its type, so the plugin
                // routes it as an axis movement.
                w.WriteString("type", "axis");
                w.WriteNumber("device", deviceId);
                w.WriteNumber("code", commandCode);
                w.WriteNumber("value", value);
            });

        public void SendLoSetCommand(int command, float value) =>
            Send(w =>
            {
                // A LoSet command has no device, only the command code and value.
                w.WriteString("type", "loset");
                w.WriteNumber("command", command);
                w.WriteNumber("value", value);
            });

        /// <summary>
        /// An iCommand by name, or by number as text. A name from the user's CustomICommands file
        /// goes as its code. Without a value the plugin sends the bare command.
        /// </summary>
        public void SendICommand(string name, float? value = null)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            // A name found in the custom file goes out as its number in invariant text. Any other
            // name is sent unchanged.
            var code = CustomICommandStore.Resolve(name);
            var sent = code.HasValue ? code.Value.ToString(CultureInfo.InvariantCulture) : name;
            Send(w =>
            {
                w.WriteString("type", "icommand");
                w.WriteString("name", sent);
                // The value is left out when null, rather than sent as 0.
                if (value.HasValue) w.WriteNumber("value", value.Value);
            });
        }

        /// <summary>Sends the release of a held iCommand; a trigger has none, so nothing is sent.</summary>
        public void SendICommandRelease(string name)
        {
            // Only the names in ICommandReleases get a release. For example,
            // "iCommandViewRightMirrorOn" sends iCommand "126", which goes through Resolve like
            // any other name.
            if (name != null && ICommandReleases.TryGetValue(name, out var release))
                SendICommand(release);
        }

        /// <summary>
        /// A library command by id. Device 0 commands are LoSetCommands: with a value they go as
        /// loset, without one as the bare iCommand code. An "ICMD:" id goes as an iCommand.
        /// </summary>
        public void SendCommandById(string aircraftId, string commandId, float? value = null)
        {
            if (string.IsNullOrWhiteSpace(commandId)) return;
            // The "ICMD:" prefix is matched ignoring case. Everything after its five characters is
            // the iCommand name or number.
            if (commandId.StartsWith("ICMD:", StringComparison.OrdinalIgnoreCase))
            {
                SendICommand(commandId.Substring(5), value);
                return;
            }
            // The aircraft's library is searched first, then the universal list, so universal
            // commands work even for an aircraft with no file.
            var cmd = AircraftLibraryService.Instance.GetCommand(aircraftId, commandId)
                      ?? AircraftLibraryService.GetUniversalCommands().Find(
                          c => string.Equals(c.Id, commandId, StringComparison.OrdinalIgnoreCase));
            if (cmd == null)
            {
                HcLog.Trace(MODULE_ID, $"[DCS] Command {commandId} not found for {aircraftId}");
                return;
            }
            if (cmd.DeviceId == 0)
            {
                // Take Trim Reset (LOSET_97) as an example. With no value it goes as iCommand
                // "97", and with value 1 it goes as loset 97 with value 1.
                if (value.HasValue) SendLoSetCommand(cmd.CommandCode, value.Value);
                else SendICommand(cmd.CommandCode.ToString(CultureInfo.InvariantCulture));
                return;
            }
            // With no value given, the library's press value is sent.
            SendCommand(cmd.DeviceId, cmd.CommandCode, value ?? cmd.PressValue);
        }

        public void SendAxisById(string aircraftId, string axisId, float value)
        {
            // Only the aircraft's own axes are searched here. Unlike SendCommandById, this does
            // not fall back to the universal list.
            var axis = AircraftLibraryService.Instance.GetAxis(aircraftId, axisId);
            if (axis == null)
            {
                HcLog.Trace(MODULE_ID, $"[DCS] Axis {axisId} not found for {aircraftId}");
                return;
            }
            SendAxis(axis.DeviceId, axis.CommandCode, value);
        }

        /// <summary>Asks the plugin to stream these cockpit arguments when they change.</summary>
        public void Subscribe(params int[] arguments)
        {
            // An empty request sends nothing.
            if (arguments == null || arguments.Length == 0) return;
            Send(w =>
            {
                w.WriteString("type", "subscribe");
                w.WriteStartArray("arguments");
                foreach (var a in arguments) w.WriteNumberValue(a);
                w.WriteEndArray();
            });
        }

        /// <summary>
        /// Asks the plugin to stream these LoGet values. A value HangarControl works out from
        /// cockpit arguments (DcsDerivedValues) subscribes those arguments instead.
        /// </summary>
        public void SubscribeLoGet(params string[] names)
        {
            if (names == null || names.Length == 0) return;
            var plain = new List<string>();
            foreach (var n in names)
            {
                // Each derived name sends its own argument subscription, separate from the one
                // LoGet message for the plain names.
                if (DcsDerivedValues.IsDerived(n)) Subscribe(DcsDerivedValues.ArgsFor(n));
                else plain.Add(n);
            }
            // When every name was derived, no subscribeLoGet message is sent.
            if (plain.Count == 0) return;
            Send(w =>
            {
                w.WriteString("type", "subscribeLoGet");
                w.WriteStartArray("names");
                foreach (var n in plain) w.WriteStringValue(n);
                w.WriteEndArray();
            });
        }

        /// <summary>The plugin answers with an exportDump, which goes to the log as DCS-DUMP.</summary>
        public void RequestExportDump() => Send(w => w.WriteString("type", "dumpExportData"));

        /// <summary>
        /// The default comes back until the plugin has reported the argument, and again after a
        /// disconnect clears the cache.
        /// </summary>
        public float GetArgumentValue(int argumentId, float defaultValue = 0f) =>
            _args.TryGetValue(argumentId, out var v) ? v : defaultValue;

        public float GetLoGetValue(string name, float defaultValue = 0f)
        {
            if (string.IsNullOrWhiteSpace(name)) return defaultValue;
            // A derived value is computed on each call from the cached arguments, with
            // _args.TryGetValue as the lookup. It falls back to the default when that fails.
            if (DcsDerivedValues.IsDerived(name))
                return DcsDerivedValues.TryCompute(name, _args.TryGetValue, out var derived) ? derived : defaultValue;
            // Names are trimmed and matched ignoring case, so " Alt " finds "alt".
            return _loGets.TryGetValue(name.Trim(), out var v) ? v : defaultValue;
        }

        /// <summary>The last text the plugin sent for this name, or null when none came yet.</summary>
        public string? GetLoGetText(string name) =>
            name != null && _loGetTexts.TryGetValue(name.Trim(), out var v) ? v : null;
    }
}
