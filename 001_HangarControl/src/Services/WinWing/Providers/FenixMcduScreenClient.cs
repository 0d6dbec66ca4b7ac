/*
 * Keeps a GraphQL-over-WebSocket subscription to one MCDU display value open and turns each update
 * into a character grid for an McduScreenBuffer. Start launches ConnectionLoop on a pool thread.
 * ConnectionLoop connects, performs the graphql-transport-ws handshake and subscribes, then hands
 * the socket to ReceiveLoop, and reconnects after a delay whenever the socket fails or closes.
 * Each "next" message passes through ProcessDisplayUpdate into ParseDisplayXml, which builds a
 * whole frame in a private buffer before copying it into the caller's screen, then raises
 * DisplayUpdated. Stop and Dispose cancel the loop and release the screen reference.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Services.WinWing.Providers;

/// <summary>
/// GraphQL subscriber for Fenix A320 MCDU display data.
/// Connects to a local GraphQL server, subscribes to
/// aircraft.mcdu{n}.display, and feeds decoded character grid data
/// to an McduScreenBuffer for HID rendering.
///
/// The display value is XML whose root holds one element per screen line.
/// </summary>
public sealed class FenixMcduScreenClient : IDisposable
{
    private const string TAG = "FenixScreen";
    private const string DEFAULT_URL = "ws://localhost:8083/graphql/";
    private const string SUBPROTOCOL = "graphql-transport-ws";
    /// <summary>
    /// Pause between a dropped or failed connection and the next attempt; cancellation during the
    /// pause ends the loop.
    /// </summary>
    private const int RECONNECT_DELAY_MS = 5000;
    /// <summary>
    /// Size of one ReceiveAsync read; larger messages are assembled from several reads in
    /// ReceiveJson.
    /// </summary>
    private const int RECEIVE_BUFFER_SIZE = 32768;

    // Colour character codes: w=white, a=amber, c=cyan, y=yellow, g=green, m=magenta
    private static readonly Dictionary<char, McduHidProtocol.McduColour> ColourChars = new()
    {
        {'w', McduHidProtocol.McduColour.White},
        {'a', McduHidProtocol.McduColour.Amber},
        {'c', McduHidProtocol.McduColour.Cyan},
        {'y', McduHidProtocol.McduColour.Yellow},
        {'g', McduHidProtocol.McduColour.Green},
        {'m', McduHidProtocol.McduColour.Magenta},
    };

    // Special characters mapped to display symbols
    private static readonly Dictionary<string, char> SpecialChars = new()
    {
        {"#", '☐'},
        {"¤", '↑'},         // U+2191
        {"¥", '↓'},         // U+2193
        {"¢", '→'},         // U+2192
        {"£", '←'},         // U+2190
        {"&", 'Δ'},
    };

    /// <summary>
    /// Used both in the subscription variables and to discard updates whose name does not match.
    /// </summary>
    private readonly string _dataRefName;
    private readonly string _url;
    /// <summary>
    /// Reused for every update so the caller's screen only ever receives a finished frame through
    /// CopyFrom.
    /// </summary>
    private readonly McduScreenBuffer _frame = new();

    /// <summary>
    /// Set by Start and cleared by Stop; ParseDisplayXml does nothing while it is null.
    /// </summary>
    private McduScreenBuffer? _screen;
    private CancellationTokenSource? _cts;
    private Task? _receiveTask;
    private bool _disposed;

    public bool IsConnected { get; private set; }

    public event Action? DisplayUpdated;
    public event Action? OnConnected;

    public FenixMcduScreenClient(int cduNumber, string? url = null)
    {
        // For example, cduNumber 2 subscribes to "aircraft.mcdu2.display".
        _dataRefName = $"aircraft.mcdu{cduNumber}.display";
        _url = url ?? DEFAULT_URL;
    }

    /// <summary>
    /// Start connecting and subscribing. The CDU screen buffer will be
    /// updated when new display data arrives.
    /// </summary>
    public void Start(McduScreenBuffer screen)
    {
        // Once disposed, the client cannot be started again.
        if (_disposed) return;
        // Any earlier loop is cancelled first, so calling Start twice leaves a single connection
        // loop.
        Stop();

        _screen = screen;
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        // Events raised from the loop, OnConnected and DisplayUpdated, fire on this pool thread,
        // not on the caller's thread.
        _receiveTask = Task.Run(() => ConnectionLoop(token));
        HcLog.Trace("Fenixmcduscreenclient",$"[{TAG}] Started for {_dataRefName}");
    }

    public void Stop()
    {
        try { _cts?.Cancel(); } catch { }
        // Waits at most 300 ms for the loop to observe cancellation; exceptions from the faulted
        // or cancelled task are swallowed.
        try { _receiveTask?.Wait(300); } catch { }
        _cts?.Dispose();
        _cts = null;
        _receiveTask = null;
        _screen = null;
        IsConnected = false;
        HcLog.Trace("Fenixmcduscreenclient",$"[{TAG}] Stopped");
    }

    // -------------------------------------------------------------------
    // Connection loop with auto-reconnect
    // -------------------------------------------------------------------

    private async Task ConnectionLoop(CancellationToken ct)
    {
        // Each pass owns one ClientWebSocket, which the finally block closes and disposes before
        // the next pass.
        while (!ct.IsCancellationRequested)
        {
            ClientWebSocket? ws = null;
            try
            {
                ws = new ClientWebSocket();
                ws.Options.AddSubProtocol(SUBPROTOCOL);
                HcLog.Trace("Fenixmcduscreenclient",$"[{TAG}] Connecting to {_url}...");

                // The socket must request the graphql-transport-ws subprotocol before connecting,
                // because the handshake messages below follow that protocol.
                await ws.ConnectAsync(new Uri(_url), ct);

                // 1) Send connection_init
                await SendJson(ws, new { type = "connection_init" }, ct);

                // 2) Wait for connection_ack
                var ack = await ReceiveJson(ws, ct);
                // A null ack means the server closed the socket or sent blank text before
                // acknowledging.
                if (ack == null || GetStringProp(ack.Value, "type") != "connection_ack")
                {
                    HcLog.Trace("Fenixmcduscreenclient",$"[{TAG}] Expected connection_ack, got: {ack}");
                    continue;
                }

                // 3) Subscribe to the display dataref
                var subscribePayload = new
                {
                    type = "subscribe",
                    id = "1",
                    payload = new
                    {
                        query = $"subscription OnDataRefChanged($names: [String!]!) {{\r\n" +
                                $"                                dataRefs(names: $names) {{\r\n" +
                                $"                                    name\r\n" +
                                $"                                    value\r\n" +
                                $"                                }}\r\n" +
                                $"                            }}",
                        variables = new { names = new[] { _dataRefName } },
                        operationName = "OnDataRefChanged"
                    }
                };
                // The subscription uses the fixed id "1" because this client only ever holds one
                // subscription per socket.
                await SendJson(ws, subscribePayload, ct);

                // Marked connected once the subscribe message is sent, without waiting for the
                // first data message.
                IsConnected = true;
                HcLog.Trace("Fenixmcduscreenclient",$"[{TAG}] Connected and subscribed to {_dataRefName}");
                OnConnected?.Invoke();

                // 4) Receive messages
                await ReceiveLoop(ws, ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from Stop exits the loop without scheduling a reconnect.
                break;
            }
            catch (Exception ex)
            {
                // Any other failure is only logged, including connect errors, malformed JSON and
                // send failures, and the loop goes on to reconnect.
                HcLog.Trace("Fenixmcduscreenclient", $"[{TAG}] Connection error: {ex.Message}");
            }
            finally
            {
                IsConnected = false;
                try
                {
                    // The close uses CancellationToken.None so a cancelled token does not prevent
                    // the close handshake.
                    if (ws?.State == WebSocketState.Open)
                        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                }
                catch { }
                ws?.Dispose();
            }

            // After a normal return from ReceiveLoop, for example on "complete" or "error", the
            // same reconnect path applies.
            if (!ct.IsCancellationRequested)
            {
                HcLog.Trace("Fenixmcduscreenclient",$"[{TAG}] Reconnecting in {RECONNECT_DELAY_MS}ms...");
                try { await Task.Delay(RECONNECT_DELAY_MS, ct); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    // -------------------------------------------------------------------
    // Message handling
    // -------------------------------------------------------------------

    private async Task ReceiveLoop(ClientWebSocket ws, CancellationToken ct)
    {
        // A null result from ReceiveJson means the server sent a close frame or a blank message,
        // and the loop ends.
        while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
        {
            var msg = await ReceiveJson(ws, ct);
            if (msg == null) break; // connection closed

            var msgType = GetStringProp(msg.Value, "type");
            // Unknown message types are ignored. An error message ends the subscription, so it is
            // logged and this loop returns.
            switch (msgType)
            {
                case "next":
                    ProcessDisplayUpdate(msg.Value);
                    break;

                case "error":
                    HcLog.Trace("Fenixmcduscreenclient",$"[{TAG}] GraphQL error received");
                    return;

                case "complete":
                    HcLog.Trace("Fenixmcduscreenclient",$"[{TAG}] Subscription completed");
                    return;

                // The server's ping must be answered with pong under this protocol.
                case "ping":
                    await SendJson(ws, new { type = "pong" }, ct);
                    break;
            }
        }
    }

    /// <summary>
    /// Expects payload.data.dataRefs to be a single object with string name and value. A missing
    /// property or other shape throws and is logged, so the screen keeps its last frame and
    /// DisplayUpdated is not raised.
    /// </summary>
    private void ProcessDisplayUpdate(JsonElement msg)
    {
        try
        {
            var payload = msg.GetProperty("payload");
            var data = payload.GetProperty("data");
            var dataRefs = data.GetProperty("dataRefs");
            var name = dataRefs.GetProperty("name").GetString();
            var value = dataRefs.GetProperty("value").GetString();

            // Updates for another dataref and empty values are ignored silently.
            if (name != _dataRefName || string.IsNullOrEmpty(value))
                return;

            // Parse the XML content and convert to screen characters
            ParseDisplayXml(value);

            // Notify that a frame is ready
            DisplayUpdated?.Invoke();
        }
        catch (Exception ex)
        {
            HcLog.Trace("Fenixmcduscreenclient", $"[{TAG}] Parse error: {ex.Message}");
        }
    }

    /// <summary>
    /// Parse the Fenix CDU XML format into the shadow frame buffer.
    /// Each child element becomes one line of up to 24 chars.
    /// </summary>
    private void ParseDisplayXml(string xml)
    {
        // The field is read once so that a concurrent Stop cannot null it halfway through a parse.
        var screen = _screen;
        if (screen == null) return;

        var frame = _frame;
        try
        {
            var doc = XDocument.Parse(xml);
            var root = doc.Root;
            if (root == null) return;

            // The frame is cleared only after the XML has parsed and has a root, so bad XML leaves
            // both buffers untouched.
            frame.Clear();

            int row = 0;
            foreach (var span in root.Elements())
            {
                // At most 14 lines are drawn and later elements are dropped. Each line is cut at
                // 24 visible characters.
                if (row >= 14) break;
                var raw = span.Value ?? "";

                // Every line starts at column 0 in white, large font, so styling never carries
                // over from the previous line.
                frame.Goto(row, 0);
                frame.Fg(McduHidProtocol.McduColour.White);
                frame.Large();

                int col = 0;
                int i = 0;
                while (i < raw.Length && col < 24)
                {
                    // Lowercase s, l, w, a, c, y, g and m are always taken as style or colour
                    // markers and never written as text. For example, "aFROMc#" becomes amber
                    // "FROM" in columns 0–3, then cyan and a box symbol in column 4.
                    var ch = raw[i];

                    // Style markers: 's' = small font, 'l' = large font
                    // (consume, don't emit)
                    if (ch == 's')
                    {
                        frame.Small(true);
                        i++;
                        continue;
                    }
                    if (ch == 'l')
                    {
                        frame.Large();
                        i++;
                        continue;
                    }

                    // Colour markers: w, a, c, y, g, m
                    if (ColourChars.TryGetValue(ch, out var colour))
                    {
                        frame.Fg(colour);
                        i++;
                        continue;
                    }

                    // Special sequences inside the line
                    char actualChar = ch;
                    bool consumed = false;

                    // The two-character lookup runs only when a following character exists;
                    // otherwise only the single-character mapping below is tried.
                    if (i + 1 < raw.Length)
                    {
                        var twoChar = raw.Substring(i, 2);
                        foreach (var special in SpecialChars)
                        {
                            if (twoChar == special.Key)
                            {
                                actualChar = special.Value;
                                consumed = true;
                                i += 2;
                                break;
                            }
                        }
                    }

                    // Characters not found in SpecialChars are written unchanged. Markers do not
                    // advance col, so only written characters count toward the 24-column limit.
                    if (!consumed)
                    {
                        // Try mapping a single char
                        var key = ch.ToString();
                        if (SpecialChars.TryGetValue(key, out var single))
                        {
                            actualChar = single;
                            i += 1;
                        }
                        else
                        {
                            // Regular character — write directly
                            actualChar = ch;
                            i++;
                        }
                    }

                    frame.Goto(row, col);
                    frame.Write(actualChar);
                    col++;
                }

                row++;
            }

            // Copy complete frame to screen buffer
            screen.CopyFrom(frame);
        }
        catch (Exception ex)
        {
            // An exception here skips CopyFrom, so the caller's screen keeps its previous content.
            HcLog.Trace("Fenixmcduscreenclient", $"[{TAG}] XML parse error: {ex.Message}");
        }
    }

    // -------------------------------------------------------------------
    // JSON helpers
    // -------------------------------------------------------------------

    private static async Task SendJson(ClientWebSocket ws, object payload, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(payload);
        var bytes = Encoding.UTF8.GetBytes(json);
        // The whole message is sent as one text frame with endOfMessage set to true.
        await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct);
    }

    private static async Task<JsonElement?> ReceiveJson(ClientWebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[RECEIVE_BUFFER_SIZE];
        var sb = new StringBuilder();
        // A single stateful decoder is kept across reads, so a multi-byte UTF-8 character split
        // across two fragments still decodes correctly. Passing EndOfMessage as flush empties it
        // on the last fragment.
        var decoder = Encoding.UTF8.GetDecoder();
        var chars = new char[Encoding.UTF8.GetMaxCharCount(RECEIVE_BUFFER_SIZE)];
        WebSocketReceiveResult result;
        do
        {
            result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
            // A close frame returns null even when earlier fragments were already buffered.
            if (result.MessageType == WebSocketMessageType.Close)
                return null;
            int charCount = decoder.GetChars(buffer, 0, result.Count, chars, 0, result.EndOfMessage);
            sb.Append(chars, 0, charCount);
        } while (!result.EndOfMessage);

        var json = sb.ToString();
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Invalid JSON throws from here. ConnectionLoop catches it and reconnects.
        return JsonSerializer.Deserialize<JsonElement>(json);
    }

    private static string? GetStringProp(JsonElement element, string name)
    {
        // Returns null for a missing property or a non-string value, so callers compare against
        // literals without type checks.
        if (element.TryGetProperty(name, out var val) && val.ValueKind == JsonValueKind.String)
            return val.GetString();
        return null;
    }

    // -------------------------------------------------------------------
    // IDisposable
    // -------------------------------------------------------------------

    public void Dispose()
    {
        // Repeated Dispose calls are no-ops. Disposing also blocks any later Start.
        if (_disposed) return;
        _disposed = true;
        Stop();
    }
}
