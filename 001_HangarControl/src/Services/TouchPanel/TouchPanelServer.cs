/*
 * Runs a small HTTP and websocket server for one touch panel, using HttpListener on all interfaces
 * or, failing that, on localhost only. An accept loop hands each request to its own task, which
 * routes by path to the page, gauge, asset or icon responders or to a websocket session. Each
 * session gets a fresh id in the shared client dictionary, and its text messages are parsed as
 * JSON and raised as the public events. Broadcasts serialize with the shared camelCase options and
 * go to the sockets in that dictionary one after another. Start must run before anything is
 * served, and Stop cancels the loop, aborts every socket and empties the dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Services;
using HangarControl.Services.StreamDeck;

namespace HangarControl.Services.TouchPanel
{
    /// <summary>
    /// Serves one touch panel on its port: the panel page at / (and /overlay for a see-through local
    /// window), icons at /icon/{id}, images at /asset/{name}, library gauges at /gauge/{id} and the
    /// panel's websocket at /ws. Layouts and widget updates go out to every connected page; presses,
    /// releases, slider moves and gauge writes come back as events.
    /// </summary>
    public sealed class TouchPanelServer : IDisposable
    {
        private const string MODULE_ID = "TouchPanelServer";
        /// <summary>
        /// Name of the embedded page resource; LoadPage returns a one-line placeholder page when it
        /// is not found.
        /// </summary>
        private const string PAGE_RESOURCE = "HangarControl.TouchPanelPage.html";
        private static ILogService? _log => HcLog.Logger;

        /// <summary>
        /// CamelCase names, enums as strings and null properties left out; used for every broadcast
        /// except the literal releaseFocus message.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Converters = { new JsonStringEnumConverter() },
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// Static, so it is shared by every server instance; each access locks the set itself.
        /// </summary>
        private static readonly HashSet<int> _reservedPorts = new();

        private HttpListener? _listener;
        private CancellationTokenSource? _cts;
        private string _pageHtml = "";
        /// <summary>
        /// Keyed by the per-connection id made in RunClientAsync; concurrent because handler tasks,
        /// receive loops and senders all add or remove entries.
        /// </summary>
        private readonly ConcurrentDictionary<string, Client> _clients = new();

        /// <summary>
        /// SendLock lets only one send run on a socket at a time, since a WebSocket allows only one
        /// outstanding send.
        /// </summary>
        private sealed class Client
        {
            public WebSocket Socket = null!;
            public readonly SemaphoreSlim SendLock = new(1, 1);
        }

        /// <summary>
        /// Row, column and the id of the sending page, as read from the message.
        /// </summary>
        public event Action<int, int, string>? ButtonPressed;
        public event Action<int, int, string>? ButtonReleased;
        public event Action<string>? WidgetPressed;
        public event Action<string>? WidgetReleased;
        public event Action<string>? WidgetCancelled;
        public event Action<int>? PageNavRequested;
        public event Action<string>? ClientConnected;
        /// <summary>
        /// Widget id, setter name and value from a gaugeWrite message.
        /// </summary>
        public event Action<string, string, double>? GaugeWriteRequested;
        /// <summary>
        /// Zone id and whether it is engaged; the flag is true only for a JSON true value.
        /// </summary>
        public event Action<string, bool>? ZoneEngageRequested;
        public event Action<string>? FocusTaken;
        /// <summary>
        /// Widget id and a direction rounded to an int.
        /// </summary>
        public event Action<string, int>? SliderStep;
        public event Action<string, double>? SliderValue;

        /// <summary>
        /// Goes false as soon as Stop clears _listener.
        /// </summary>
        public bool IsRunning => _listener?.IsListening == true;
        /// <summary>True when the server listens on every interface, not only on this PC.</summary>
        public bool LanEnabled { get; private set; }
        public int ClientCount => _clients.Count;

        /// <summary>Keeps ports just given to new panels from being handed out again this session.</summary>
        public static void ReservePorts(IEnumerable<int> ports)
        {
            lock (_reservedPorts)
                foreach (int p in ports) _reservedPorts.Add(p);
        }

        public static bool IsReserved(int port)
        {
            lock (_reservedPorts) return _reservedPorts.Contains(port);
        }

        /// <summary>
        /// Listens on every interface when Windows allows it (LAN access was set up for the port),
        /// otherwise on this PC only.
        /// </summary>
        public void Start(int port, string name, int width, int height)
        {
            // A restart first drops the old listener and its clients.
            Stop();
            // The name is HTML-encoded before going into the title, and sizes are formatted with
            // the invariant culture.
            _pageHtml = LoadPage()
                .Replace("{{TITLE}}", WebUtility.HtmlEncode(name))
                .Replace("{{WIDTH}}", width.ToString(CultureInfo.InvariantCulture))
                .Replace("{{HEIGHT}}", height.ToString(CultureInfo.InvariantCulture));

            var listener = new HttpListener();
            // The "+" prefix matches any host name; Start throws HttpListenerException when the
            // process may not bind it.
            listener.Prefixes.Add($"http://+:{port}/");
            try
            {
                listener.Start();
                LanEnabled = true;
            }
            catch (HttpListenerException)
            {
                // No URL reservation for the port: this PC only.
                listener.Close();
                listener = new HttpListener();
                listener.Prefixes.Add($"http://localhost:{port}/");
                // An exception here (for example a port already in use) reaches the caller with
                // _listener still null.
                listener.Start();
                LanEnabled = false;
            }
            _listener = listener;
            // A new token per Start, captured by value, so a stopped listener's loop sees its own
            // cancelled token.
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            _ = Task.Run(() => AcceptLoopAsync(listener, token));
            _log?.LogVerbose(MODULE_ID, "TPS-START", $"Touch panel '{name}' listening on port {port} ({(LanEnabled ? "LAN" : "this PC only")})");
        }

        public void Stop()
        {
            // Taken out first so IsRunning reports false before teardown finishes.
            var listener = _listener;
            _listener = null;
            _cts?.Cancel();
            _cts = null;
            foreach (var kv in _clients)
            {
                // Aborting makes each receive loop fail and exit through its finally, which
                // removes and disposes the client.
                try { kv.Value.Socket.Abort(); } catch { }
            }
            _clients.Clear();
            if (listener != null)
            {
                try { listener.Stop(); listener.Close(); } catch { }
            }
        }

        public void Dispose() => Stop();

        private static string LoadPage()
        {
            using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(PAGE_RESOURCE);
            if (s == null) return "<html><body>Touch panel page missing</body></html>";
            using var r = new StreamReader(s);
            return r.ReadToEnd();
        }

        private async Task AcceptLoopAsync(HttpListener listener, CancellationToken token)
        {
            // Ends on cancellation, when the listener stops, or when GetContextAsync throws, which
            // is what a stopped listener does.
            while (!token.IsCancellationRequested && listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync().ConfigureAwait(false); }
                catch { break; }
                // Each request runs on its own task, so a long websocket session never blocks
                // further accepts.
                _ = Task.Run(() => HandleAsync(ctx, token));
            }
        }

        private async Task HandleAsync(HttpListenerContext ctx, CancellationToken token)
        {
            try
            {
                string path = ctx.Request.Url?.AbsolutePath ?? "/";
                // Only an upgrade request on /ws opens a session; a plain GET to /ws falls through
                // to 404.
                if (path == "/ws" && ctx.Request.IsWebSocketRequest)
                {
                    await RunClientAsync(ctx, token).ConfigureAwait(false);
                    return;
                }
                if (path == "/" || path == "/index.html" || path == "/overlay")
                    Reply(ctx, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(_pageHtml));
                else if (path.StartsWith("/gauge/", StringComparison.Ordinal))
                    ServeGauge(ctx, Uri.UnescapeDataString(path.Substring(7)));
                else if (path.StartsWith("/asset/", StringComparison.Ordinal))
                    ServeAsset(ctx, Uri.UnescapeDataString(path.Substring(7)));
                else if (path.StartsWith("/icon/", StringComparison.Ordinal))
                {
                    Reply(ctx, 200, "image/png", RenderIcon(Uri.UnescapeDataString(path.Substring(6)), ctx.Request.QueryString));
                }
                else
                    Reply(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"));
            }
            catch (Exception ex)
            {
                // Logged and the response aborted; the client sees a dropped connection rather
                // than an error status.
                _log?.LogVerbose(MODULE_ID, "TPS-REQ-E", $"Request failed: {ex.Message}");
                try { ctx.Response.Abort(); } catch { }
            }
        }

        /// <summary>/icon/{id}?size=&amp;bg=&amp;fg=[&amp;state=][&amp;pos=][&amp;on=][&amp;off=], drawn by the icon library.</summary>
        private static byte[] RenderIcon(string iconId, System.Collections.Specialized.NameValueCollection query)
        {
            var options = new IconRenderOptions();
            // Zero, negative or unparsable sizes leave the default size.
            if (int.TryParse(query["size"], NumberStyles.Integer, CultureInfo.InvariantCulture, out int size) && size > 0)
                options.Size = size;
            // Colors arrive without the '#', which is added here.
            if (!string.IsNullOrEmpty(query["bg"])) options.BackgroundColor = "#" + query["bg"];
            if (!string.IsNullOrEmpty(query["fg"])) options.IconColor = "#" + query["fg"];
            // pos wins over state only when present: pos=abc&state=2 has pos non-null, so the
            // parse fails and Position is left unset.
            if (int.TryParse(query["pos"] ?? query["state"], NumberStyles.Integer, CultureInfo.InvariantCulture, out int position))
                options.Position = position;
            // Either may be null when the query lacks it.
            options.OnText = query["on"];
            options.OffText = query["off"];
            return IconLibrary.Instance.RenderIcon(iconId, options);
        }

        private static void Reply(HttpListenerContext ctx, int status, string contentType, byte[] body)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            // no-cache so a reloaded page fetches fresh icons and layout rather than stale copies.
            ctx.Response.Headers["Cache-Control"] = "no-cache";
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            // Closing sends the response; the length set above must match the bytes written.
            ctx.Response.Close();
        }

        /// <summary>
        /// A gauge page: the library's gauge with the widget's settings (from the query) and a
        /// writeValue that hands the gauge's writes to the panel page around it.
        /// </summary>
        private static void ServeGauge(HttpListenerContext ctx, string gaugeId)
        {
            string? html = GaugeLibraryStore.GetGaugeHtml(gaugeId);
            if (html == null) { Reply(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("No such gauge")); return; }
            // Only values that parse as invariant floats are kept: ?min=0&max=200&label=x gives
            // min and max, and label is dropped. Keys are case-sensitive.
            var settings = new Dictionary<string, double>(StringComparer.Ordinal);
            var q = ctx.Request.QueryString;
            foreach (string? key in q.AllKeys)
                if (key != null && double.TryParse(q[key], NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                    settings[key] = v;
            // writeValue posts a gaugeWrite message to the enclosing page with target origin '*';
            // the transparent body lets the gauge sit over the panel background.
            string page = "<!DOCTYPE html><html><head><meta charset='utf-8'>"
                + "<style>html,body{margin:0;padding:0;width:100%;height:100%;overflow:hidden;background:transparent}</style>"
                + "<script>function writeValue(s,v){parent.postMessage({type:'gaugeWrite',setter:s,value:v},'*');}</script>"
                + "</head><body>" + GaugeLibraryStore.WithSettings(html, gaugeId, settings) + "</body></html>";
            Reply(ctx, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(page));
        }

        private static void ServeAsset(HttpListenerContext ctx, string name)
        {
            // A null path, when the store has nothing under that name, becomes a 404.
            string? path = TouchPanelStore.GetAssetPath(name);
            if (path == null) { Reply(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("No such asset")); return; }
            // Content type is chosen by extension only; anything unlisted is sent as
            // application/octet-stream.
            string type = Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".gif" => "image/gif",
                ".svg" => "image/svg+xml",
                ".webp" => "image/webp",
                ".bmp" => "image/bmp",
                _ => "application/octet-stream",
            };
            Reply(ctx, 200, type, File.ReadAllBytes(path));
        }

        private async Task RunClientAsync(HttpListenerContext ctx, CancellationToken token)
        {
            var wsCtx = await ctx.AcceptWebSocketAsync(null).ConfigureAwait(false);
            // "N" format gives 32 hex digits without hyphens.
            string clientId = Guid.NewGuid().ToString("N");
            var client = new Client { Socket = wsCtx.WebSocket };
            // Registered before ClientConnected fires, so a handler that broadcasts the layout
            // right away reaches this new page too.
            _clients[clientId] = client;
            ClientConnected?.Invoke(clientId);
            // Messages longer than 16 KB arrive in several receives and are joined in the
            // MemoryStream until EndOfMessage.
            var buffer = new byte[16 * 1024];
            try
            {
                while (!token.IsCancellationRequested && client.Socket.State == WebSocketState.Open)
                {
                    using var ms = new MemoryStream();
                    WebSocketReceiveResult res;
                    do
                    {
                        res = await client.Socket.ReceiveAsync(new ArraySegment<byte>(buffer), token).ConfigureAwait(false);
                        // A close frame ends the session; the finally block answers it.
                        if (res.MessageType == WebSocketMessageType.Close) return;
                        ms.Write(buffer, 0, res.Count);
                    } while (!res.EndOfMessage);
                    // Binary messages are read fully and then discarded.
                    if (res.MessageType == WebSocketMessageType.Text)
                        HandleMessage(clientId, Encoding.UTF8.GetString(ms.ToArray()));
                }
            }
            catch (Exception ex) when (ex is WebSocketException || ex is OperationCanceledException || ex is ObjectDisposedException)
            {
            }
            finally
            {
                // Removed before closing so broadcasts stop targeting it.
                _clients.TryRemove(clientId, out _);
                try
                {
                    // Only a peer-initiated close is answered; after Abort the state is Aborted
                    // and this is skipped.
                    if (client.Socket.State == WebSocketState.CloseReceived)
                        await client.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait(false);
                }
                catch { }
                client.Socket.Dispose();
            }
        }

        /// <summary>One message from a panel page, e.g. {"type":"press","id":"…"}.</summary>
        private void HandleMessage(string clientId, string text)
        {
            try
            {
                using var doc = JsonDocument.Parse(text);
                var m = doc.RootElement;
                // A missing type becomes "", which matches no case, so unknown messages are
                // ignored silently; malformed JSON throws and is logged below.
                string type = Str(m, "type") ?? "";
                string id = Str(m, "id") ?? "";
                switch (type)
                {
                    case "press": WidgetPressed?.Invoke(id); break;
                    case "release": WidgetReleased?.Invoke(id); break;
                    case "cancel": WidgetCancelled?.Invoke(id); break;
                    // Only button, buttonRelease and focus pass the sender's client id on.
                    case "button": ButtonPressed?.Invoke(Int(m, "row"), Int(m, "col"), clientId); break;
                    case "buttonRelease": ButtonReleased?.Invoke(Int(m, "row"), Int(m, "col"), clientId); break;
                    case "page": PageNavRequested?.Invoke(Int(m, "page")); break;
                    case "gaugeWrite": GaugeWriteRequested?.Invoke(id, Str(m, "setter") ?? "", Num(m, "value")); break;
                    // "engaged":"true" as a string, or a missing property, counts as false.
                    case "zone": ZoneEngageRequested?.Invoke(id, m.TryGetProperty("engaged", out var e) && e.ValueKind == JsonValueKind.True); break;
                    case "focus": FocusTaken?.Invoke(clientId); break;
                    case "sliderStep": SliderStep?.Invoke(id, Int(m, "dir")); break;
                    case "sliderValue": SliderValue?.Invoke(id, Num(m, "value")); break;
                }
            }
            catch (Exception ex)
            {
                _log?.LogVerbose(MODULE_ID, "TPS-MSG-E", $"Panel message ignored: {ex.Message}");
            }
        }

        private static string? Str(JsonElement m, string name) =>
            m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        /// <summary>
        /// Missing or non-numeric fields read as 0, so a sliderStep with no dir reports 0.
        /// </summary>
        private static double Num(JsonElement m, string name) =>
            m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;

        /// <summary>
        /// Math.Round uses banker's rounding here: 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        private static int Int(JsonElement m, string name) => (int)Math.Round(Num(m, name));

        public Task BroadcastLayoutAsync(TouchPanelLayoutMessage msg) => BroadcastAsync(JsonSerializer.Serialize(msg, Json));

        public Task BroadcastWidgetUpdateAsync(TouchPanelWidgetUpdate update) => BroadcastAsync(JsonSerializer.Serialize(update, Json));

        /// <summary>
        /// Wraps the updates in one message of type widgetBatch.
        /// </summary>
        public Task BroadcastWidgetBatchAsync(List<TouchPanelWidgetUpdate> updates) =>
            BroadcastAsync(JsonSerializer.Serialize(new { type = "widgetBatch", updates }, Json));

        /// <summary>Tells every page but the one that took focus to let go of its zones.</summary>
        public Task SendReleaseFocusAsync(string? exceptClientId) =>
            SendAsync("{\"type\":\"releaseFocus\"}", exceptClientId);

        public Task BroadcastAsync(string json) => SendAsync(json, null);

        /// <summary>
        /// Works on a snapshot, so pages joining or leaving mid-send do not disturb the loop; pages
        /// are sent to one by one, so a slow one delays the rest.
        /// </summary>
        private async Task SendAsync(string json, string? exceptClientId)
        {
            var bytes = new ArraySegment<byte>(Encoding.UTF8.GetBytes(json));
            foreach (var kv in _clients.ToArray())
            {
                // With a null exceptClientId no key matches and every page is sent to.
                if (kv.Key == exceptClientId) continue;
                var c = kv.Value;
                await c.SendLock.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Sockets that are no longer open are skipped but left in the dictionary for
                    // their receive loop to remove.
                    if (c.Socket.State == WebSocketState.Open)
                        await c.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _log?.LogVerbose(MODULE_ID, "TPS-SEND-E", $"Send to a panel page failed: {ex.Message}");
                    // A failed send drops the page from the dictionary so later broadcasts skip
                    // it.
                    _clients.TryRemove(kv.Key, out _);
                }
                finally { c.SendLock.Release(); }
            }
        }
    }
}
