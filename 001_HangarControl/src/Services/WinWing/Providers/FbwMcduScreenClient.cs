using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Services.WinWing.Providers;

/// <summary>
/// WebSocket client that connects to SimBridge's FBW MCDU interface endpoint.
/// Receives MCDU page JSON (titleLeft, title, arrows, page, lines, scratchpad) and translates it
/// to the internal McduScreenBuffer framebuffer using FBW->WT colour mapping.
///
/// The protocol is identical to ProMcduScreenClient on the wire — same envelope
/// format, same JSON structure — but the colour tags, special character
/// mappings, and dual-side semantics follow FBW's convention rather than
/// ProMCDU's.
///
/// Lifecycle:
///   - Start(screen) creates a background connection and reader task.
///   - The task connects to the FBW MCDU URL (default ws://localhost:8380/interfaces/v1/mcdu),
///     sends "requestUpdate", re-sends it every 2 seconds up to 30 times, and continuously reads updates.
///   - The constructor's side selects which side of the JSON
///     to display ("left" for captain, "right" for first officer).
///   - On disconnect, reconnects after a 5-second delay.
///   - Stop() cancels the task and closes the connection.
/// </summary>
public sealed class FbwMcduScreenClient : IDisposable
{
    private const string TAG = "FbwScreen";
    private const string DEFAULT_URL = "ws://localhost:8380/interfaces/v1/mcdu";
    private const int RECONNECT_DELAY_MS = 5000;
    private const int RECEIVE_BUFFER_SIZE = 65536;
    /// <summary>
    /// Property name read from each update's root object: "left" or "right".
    /// </summary>
    private readonly string _side;
    private readonly string _url;

    private McduScreenBuffer? _screen;
    private CancellationTokenSource? _cts;
    private Task? _receiveTask;
    private bool _disposed;
    private ClientWebSocket? _activeWs;
    private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Working frame that is fully drawn before being copied into the target screen.
    /// </summary>
    private readonly McduScreenBuffer _frame = new McduScreenBuffer();

    // FBW's colour and formatting tags: colour names (FBW keeps "white" and
    // "inop" as real colours), {small}/{big} for font size, {left}/{right}
    // for alignment, {sp} for a blank cell and {end} to close the last tag.
    private static readonly Regex TagRegex = new Regex(
        @"\{(end|sp|left|right|small|big|amber|cyan|green|inop|magenta|red|white|yellow|)\}",
        RegexOptions.Compiled);

    private static readonly Dictionary<string, McduHidProtocol.McduColour> ColourTags = new()
    {
        ["amber"] = McduHidProtocol.McduColour.Amber,
        ["cyan"] = McduHidProtocol.McduColour.Cyan,
        ["green"] = McduHidProtocol.McduColour.Green,
        ["inop"] = McduHidProtocol.McduColour.Grey,
        ["magenta"] = McduHidProtocol.McduColour.Magenta,
        ["red"] = McduHidProtocol.McduColour.Red,
        ["white"] = McduHidProtocol.McduColour.White,
        ["yellow"] = McduHidProtocol.McduColour.Yellow,
    };

    private static readonly Dictionary<char, char> ReplacedChars = new()
    {
        ['←'] = '←',
        ['→'] = '→',
        ['↑'] = '↑',
        ['↓'] = '↓',
        ['_'] = '☐',
        ['&'] = 'Δ',
        ['\u00a0'] = ' ',
        ['{'] = '←',
        ['}'] = '→',
        ['|'] = '/',
    };

    public bool IsConnected { get; private set; }
    public event Action? DisplayUpdated;
    public event Action? OnConnected;

    public FbwMcduScreenClient(bool captainSide, string? url = null)
    {
        _side = captainSide ? "left" : "right";
        _url = url ?? DEFAULT_URL;
    }

    /// <summary>
    /// Send a command string to SimBridge over the active WebSocket.
    /// No-op if not connected.
    /// </summary>
    public async Task SendKeyAsync(string command)
    {
        try
        {
            // Read once into a local because the connection loop can null _activeWs at any time.
            var ws = _activeWs;
            if (ws == null || ws.State != WebSocketState.Open)
            {
                HcLog.Trace("Fbwmcduscreenclient", "[FbwScreen] Cannot send key, WebSocket not open");
                return;
            }
            var bytes = Encoding.UTF8.GetBytes(command);
            await _sendLock.WaitAsync();
            try
            {
                await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true,
                    _cts?.Token ?? CancellationToken.None);
            }
            finally { _sendLock.Release(); }
            HcLog.Trace("Fbwmcduscreenclient", $"[FbwScreen] Sent key: {command}");
        }
        catch (Exception ex)
        {
            // Errors are logged and never thrown to the caller.
            HcLog.Trace("Fbwmcduscreenclient", $"[FbwScreen] SendKey failed: {ex.Message}");
        }
    }

    public void Start(McduScreenBuffer screen)
    {
        // After Dispose, Start does nothing.
        if (_disposed) return;
        // Tears down any previous session first, so only one connection loop writes to a screen.
        Stop();
        _screen = screen;
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        _receiveTask = Task.Run(() => ConnectionLoop(token));
        HcLog.Trace("Fbwmcduscreenclient", $"[FbwScreen] Started for side={_side}");
    }

    public void Stop()
    {
        try { _cts?.Cancel(); } catch { }
        // Waits at most 300 ms, so the old loop may still be running afterwards. Clearing _screen
        // below makes any late update return before drawing.
        try { _receiveTask?.Wait(300); } catch { }
        _cts?.Dispose();
        _cts = null;
        _receiveTask = null;
        _screen = null;
        IsConnected = false;
    }

    // ---- Connection loop ----

    private async Task ConnectionLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            ClientWebSocket? ws = null;
            try
            {
                ws = new ClientWebSocket();
                HcLog.Trace("Fbwmcduscreenclient", $"[FbwScreen] Connecting to {_url}...");
                await ws.ConnectAsync(new Uri(_url), ct);
                // Set before requestUpdate is sent, so a send failure right after connecting still
                // marks the client as briefly connected.
                IsConnected = true;
                HcLog.Trace("Fbwmcduscreenclient", $"[FbwScreen] Connected to SimBridge");
                _activeWs = ws;

                // SimBridge pattern: send "requestUpdate" now and re-send it
                // every 2 s for a while (the client doesn't know whether
                // SimConnect's mcdu page is already being monitored).
                var requestBytes = Encoding.UTF8.GetBytes("requestUpdate");
                await _sendLock.WaitAsync(ct);
                try { await ws.SendAsync(new ArraySegment<byte>(requestBytes), WebSocketMessageType.Text, true, ct); }
                finally { _sendLock.Release(); }
                // Raised after the first request has gone out, so handlers can send keys on an
                // open socket.
                OnConnected?.Invoke();

                // Fire-and-forget poller — re-sends every 2 s for up to 30 attempts (60 s).
                _ = Task.Run(async () =>
                {
                    try
                    {
                        for (int attempt = 0; attempt < 30; attempt++)
                        {
                            await Task.Delay(2000, ct);
                            if (ct.IsCancellationRequested || ws.State != WebSocketState.Open) break;
                            if (_screen != null)
                            {
                                var bytes = Encoding.UTF8.GetBytes("requestUpdate");
                                await _sendLock.WaitAsync(ct);
                                try { await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct); }
                                finally { _sendLock.Release(); }
                                HcLog.Trace("Fbwmcduscreenclient", $"[FbwScreen] Re-sent requestUpdate (attempt {attempt + 1})");
                            }
                        }
                    }
                    catch (OperationCanceledException) { }
                    catch (Exception ex) { HcLog.Trace("Fbwmcduscreenclient", $"[FbwScreen] requestUpdate poller error: {ex.Message}"); }
                }, ct);

                await ReceiveLoop(ws, ct);
            }
            catch (OperationCanceledException)
            {
                // Only cancellation ends the loop. Any other failure is logged below, followed by
                // a reconnect after RECONNECT_DELAY_MS.
                break;
            }
            catch (Exception ex)
            {
                HcLog.Trace("Fbwmcduscreenclient", $"[FbwScreen] Connection error: {ex.Message}");
            }
            finally
            {
                // Cleared before the close so SendKeyAsync stops using this socket. The close uses
                // CancellationToken.None so it is still attempted after Stop has cancelled ct.
                _activeWs = null;
                IsConnected = false;
                try
                {
                    if (ws?.State == WebSocketState.Open)
                    {
                        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    }
                }
                catch { }
                ws?.Dispose();
            }

            if (!ct.IsCancellationRequested)
            {
                HcLog.Trace("Fbwmcduscreenclient", $"[FbwScreen] Reconnecting in {RECONNECT_DELAY_MS}ms...");
                try { await Task.Delay(RECONNECT_DELAY_MS, ct); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    private async Task ReceiveLoop(ClientWebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[RECEIVE_BUFFER_SIZE];
        using var message = new MemoryStream();

        while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
        {
            // Reset for each message. Reads of up to RECEIVE_BUFFER_SIZE bytes are appended until
            // EndOfMessage, so larger messages are joined.
            message.SetLength(0);
            WebSocketReceiveResult result;
            do
            {
                result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // A close frame ends this connection. The finally block in ConnectionLoop then
                    // disposes the socket and a reconnect follows.
                    return;
                }
                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);

            // GetBuffer can be longer than the data, so only Length bytes are decoded.
            var json = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            HcLog.Trace("Fbwmcduscreenclient", $"[FbwScreen] Received msg len={json.Length}, prefix='{(json.Length > 20 ? json[..20] : json)}'");

            // SimBridge sends updates as "update:{...}" — strip the prefix
            if (json.StartsWith("update:"))
            {
                // 7 is the length of "update:".
                var jsonStr = json[7..];
                ProcessUpdate(jsonStr);
            }
            else
            {
                HcLog.Trace("Fbwmcduscreenclient", $"[FbwScreen] Ignoring non-update message");
            }
        }
    }

    // ---- Frame processing ----

    private void ProcessUpdate(string jsonStr)
    {
        try
        {
            using var doc = JsonDocument.Parse(jsonStr);
            var root = doc.RootElement;

            // The root object holds one display per side under left/right keys
            if (!root.TryGetProperty(_side, out var display))
            {
                HcLog.Trace("Fbwmcduscreenclient", $"[FbwScreen] No '{_side}' property in update JSON");
                return;
            }

            // Copy to local var for thread safety
            var screen = _screen;
            if (screen == null) return;

            if (display.ValueKind == JsonValueKind.Null)
            {
                // Screen is off/no data — blank the frame
                HcLog.Trace("Fbwmcduscreenclient", $"[FbwScreen] Side '{_side}' is null, blanking");
                _frame.Clear();
                screen.CopyFrom(_frame);
                DisplayUpdated?.Invoke();
                return;
            }

            HcLog.Trace("Fbwmcduscreenclient", $"[FbwScreen] Parsing display for side '{_side}'...");

            // Any other value kind is ignored, and the screen keeps its previous page.
            if (display.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            ParseFbwDisplay(display, _frame);
            screen.CopyFrom(_frame);
            DisplayUpdated?.Invoke();
        }
        catch (Exception ex)
        {
            // A bad message is logged and skipped; the connection stays open.
            HcLog.Trace("Fbwmcduscreenclient", $"[FbwScreen] Parse error: {ex.Message}");
        }
    }

    /// <summary>
    /// Blank marks a cell that advances the position but is never drawn.
    /// </summary>
    private readonly struct SegChar { public readonly char Ch; public readonly McduHidProtocol.McduColour Colour; public readonly bool Small; public readonly bool Blank;
        public SegChar(char ch, McduHidProtocol.McduColour colour, bool small, bool blank) { Ch = ch; Colour = colour; Small = small; Blank = blank; }
        public static readonly SegChar Space = new SegChar(' ', McduHidProtocol.McduColour.White, false, true);
    }
    private sealed class SegParts { public List<SegChar> Normal = new(); public List<SegChar> Left = new(); public List<SegChar> Right = new(); }

    private enum FmtKind { Colour, Size, Align, Nothing }
    private readonly struct Fmt { public readonly FmtKind Kind; public readonly McduHidProtocol.McduColour Colour; public readonly bool Small; public readonly bool AlignRight;
        public Fmt(FmtKind kind, McduHidProtocol.McduColour colour = McduHidProtocol.McduColour.White, bool small = false, bool alignRight = false) { Kind = kind; Colour = colour; Small = small; AlignRight = alignRight; } }

    /// <summary>
    /// Render one FBW MCDU page JSON object into the 14x24 McduScreenBuffer.
    /// FBW colour names (which differ from ProMCDU's — notably keeping "white" as a real colour
    /// and using "inop" for grey) map to the same McduHidProtocol.McduColour values the
    /// rendering path already understands.
    ///
    /// Layout:
    ///   row 0: titleLeft (left), title (centred), page (right-aligned), left/right arrows in cols 22/23;
    ///   rows 1..13: the first 13 entries of "lines";
    ///   row 13: scratchpad, with up/down arrows in cols 22/23.
    /// </summary>
    private static void ParseFbwDisplay(JsonElement data, McduScreenBuffer frame)
    {
        // _frame is reused across updates, so it is cleared before each page is drawn.
        frame.Clear();

        var titleLeft = GetString(data, "titleLeft");
        if (titleLeft != null) PlaceInRow(frame, 0, ParseSegment(titleLeft, isLabelLine: false), 0);

        var title = GetString(data, "title");
        if (title != null)
        {
            var parts = ParseSegment(title, isLabelLine: false);
            // Title is centred: if all characters used, start at col 0; otherwise centre.
            int col = parts.Normal.Count >= 24 ? 0 : (24 - parts.Normal.Count) / 2;
            PlaceInRow(frame, 0, parts, col);
        }

        var arrows = new bool[4]; // up, down, left, right
        if (data.TryGetProperty("arrows", out var arrowsEl) && arrowsEl.ValueKind == JsonValueKind.Array)
        {
            int i = 0;
            foreach (var arrow in arrowsEl.EnumerateArray())
            {
                // Order is up, down, left, right. Entries after the fourth are ignored, and
                // anything other than true counts as off.
                if (i < 4) arrows[i] = arrow.ValueKind == JsonValueKind.True;
                i++;
            }
        }
        if (arrows[2]) frame.SetCell(0, 22, '←', McduHidProtocol.McduColour.White, McduHidProtocol.McduColour.Black, false);
        if (arrows[3]) frame.SetCell(0, 23, '→', McduHidProtocol.McduColour.White, McduHidProtocol.McduColour.Black, false);

        var pageCenter = GetString(data, "page");
        if (pageCenter != null)
        {
            var parts = ParseSegment(pageCenter, isLabelLine: true);
            // Drawn after the arrows, so non-blank page characters in columns 22-23 replace the
            // left/right arrows. A 3-char page starts at column 21.
            PlaceInRow(frame, 0, parts, 24 - parts.Normal.Count); // right-aligned
        }

        // Label/data pairs: index 0 left, 1 right, 2 centre within one line.
        // Even entries are label rows (small font by default), odd entries are
        // data rows (big font by default). The first 13 entries of the JSON
        // "lines" array map to framebuffer rows 1..13.
        if (data.TryGetProperty("lines", out var linesEl) && linesEl.ValueKind == JsonValueKind.Array)
        {
            int i = 0;
            foreach (var lineEl in linesEl.EnumerateArray())
            {
                if (i >= 13) break; // rows 1..13 (row = i + 1)
                int row = i + 1;
                // Even entries are label rows (1, 3, 5...) and odd entries data rows (2, 4, ...).
                bool labelLine = (i % 2 == 0);
                if (lineEl.ValueKind == JsonValueKind.Array)
                {
                    int p = 0;
                    foreach (var partEl in lineEl.EnumerateArray())
                    {
                        // Empty or non-string parts draw nothing but still advance p, so position
                        // 1 stays right-aligned and 2 centred.
                        if (p >= 3) break;
                        var text = partEl.ValueKind == JsonValueKind.String ? partEl.GetString() : null;
                        if (!string.IsNullOrEmpty(text))
                        {
                            var seg = ParseSegment(text, labelLine);
                            int col = p switch
                            {
                                0 => 0,                               // left
                                1 => 24 - seg.Normal.Count,           // right
                                _ => (24 - seg.Normal.Count) / 2,     // centre
                            };
                            PlaceInRow(frame, row, seg, col);
                        }
                        p++;
                    }
                }
                i++;
            }
        }

        var scratchpad = GetString(data, "scratchpad");
        // Drawn after the lines, so the scratchpad lands on top of line entry 12, which also maps
        // to row 13.
        if (scratchpad != null) PlaceInRow(frame, 13, ParseSegment(scratchpad, isLabelLine: false), 0);
        if (arrows[0]) frame.SetCell(13, 22, '↑', McduHidProtocol.McduColour.White, McduHidProtocol.McduColour.Black, false);
        if (arrows[1]) frame.SetCell(13, 23, '↓', McduHidProtocol.McduColour.White, McduHidProtocol.McduColour.Black, false);
    }

    private static string? GetString(JsonElement data, string name)
        => data.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;

    /// <summary>
    /// Scan an FBW string for {colourtag}/{small}/{big}/{left}/{right}/{sp}/{end} style tags, and append each
    /// character with the resulting colour and font size to the normal, left- or right-aligned list.
    /// Also maps a handful of FBW glyphs to the display's glyph set (e.g. '_' to a box, '&amp;' to delta).
    /// isLabelLine only matters for text without an explicit size tag: a label row
    /// defaults to small, a data row to big.
    /// </summary>
    private static SegParts ParseSegment(string text, bool isLabelLine)
    {
        var parts = new SegParts();
        var stack = new List<Fmt>();

        int i = 0;
        while (i < text.Length)
        {
            if (text[i] == '{')
            {
                // Match searches forward from i, so the Index check keeps a tag further along the
                // string from being applied here; a '{' that starts no known tag falls through and
                // is drawn as a glyph.
                var m = TagRegex.Match(text, i);
                if (m.Success && m.Index == i)
                {
                    var tag = m.Groups[1].Value;
                    switch (tag)
                    {
                        case "end":
                            // {end} pops the most recent tag of any kind, not just the matching
                            // one. A surplus {end} on an empty stack is ignored.
                            if (stack.Count > 0) stack.RemoveAt(stack.Count - 1);
                            break;
                        case "sp":
                            Current(parts, stack).Add(SegChar.Space);
                            break;
                        case "small":
                        case "big":
                            stack.Add(new Fmt(FmtKind.Size, small: tag == "small"));
                            break;
                        case "left":
                        case "right":
                            stack.Add(new Fmt(FmtKind.Align, alignRight: tag == "right"));
                            break;
                        default:
                            if (ColourTags.TryGetValue(tag, out var c)) stack.Add(new Fmt(FmtKind.Colour, c));
                            else stack.Add(new Fmt(FmtKind.Nothing));
                            break;
                    }
                    i += m.Length;
                    continue;
                }
            }

            // Glyph substitution (FBW → our font's glyph set)
            char rendered = text[i];
            if (ReplacedChars.TryGetValue(rendered, out var mapped)) rendered = mapped;

            // Regular character, or the bracket of an unknown tag
            Current(parts, stack).Add(new SegChar(rendered, CurrentColour(stack), CurrentSmall(stack, isLabelLine), rendered == ' '));
            i++;
        }

        // Truncate/clip to 24 chars per alignment (an overflowing line is just clipped, matching MCDU behaviour)
        if (parts.Normal.Count > 24) parts.Normal = parts.Normal.GetRange(0, 24);
        if (parts.Left.Count > 24) parts.Left = parts.Left.GetRange(0, 24);
        if (parts.Right.Count > 24) parts.Right = parts.Right.GetRange(0, 24);
        return parts;
    }

    /// <summary>
    /// The innermost {left}/{right} tag decides the target list. Without one, chars go to Normal,
    /// which the caller positions.
    /// </summary>
    private static List<SegChar> Current(SegParts parts, List<Fmt> stack)
    {
        for (int i = stack.Count - 1; i >= 0; i--)
        {
            if (stack[i].Kind == FmtKind.Align) return stack[i].AlignRight ? parts.Right : parts.Left;
        }
        return parts.Normal;
    }

    /// <summary>
    /// The innermost colour tag wins, and the default is White.
    /// </summary>
    private static McduHidProtocol.McduColour CurrentColour(List<Fmt> stack)
    {
        for (int i = stack.Count - 1; i >= 0; i--)
        {
            if (stack[i].Kind == FmtKind.Colour) return stack[i].Colour;
        }
        return McduHidProtocol.McduColour.White;
    }

    private static bool CurrentSmall(List<Fmt> stack, bool isLabelLine)
    {
        for (int i = stack.Count - 1; i >= 0; i--)
        {
            if (stack[i].Kind == FmtKind.Size) return stack[i].Small;
        }
        return isLabelLine; // no explicit size tag: label line → small, data line → big
    }

    /// <summary>
    /// Order matters: Normal is written last, so its non-blank cells win wherever they overlap the
    /// left or right parts.
    /// </summary>
    private static void PlaceInRow(McduScreenBuffer frame, int row, SegParts parts, int column)
    {
        // Left-aligned chars first (occupy the start of the row regardless of the centre cursor)
        for (int i = 0; i < parts.Left.Count; i++) Put(frame, row, i, parts.Left[i]);

        // Right-aligned chars occupy the end of the row
        int rightStart = 24 - parts.Right.Count;
        for (int i = 0; i < parts.Right.Count; i++) Put(frame, row, rightStart + i, parts.Right[i]);

        // Normal chars start at the explicit column
        for (int i = 0; i < parts.Normal.Count; i++) Put(frame, row, column + i, parts.Normal[i]);
    }

    private static void Put(McduScreenBuffer frame, int row, int col, SegChar c)
    {
        // Blank cells (spaces and {sp}) move the position without writing, so a later segment
        // placed over an earlier one leaves its text visible in the gaps.
        if (c.Blank) return;
        // Off-grid cells are dropped, which clips anything past the 14x24 grid.
        if (row < 0 || row >= 14 || col < 0 || col >= 24) return;
        frame.SetCell(row, col, c.Ch, c.Colour, McduHidProtocol.McduColour.Black, c.Small);
    }

    public void Dispose()
    {
        // Repeated calls are ignored. Stop is safe to run again after Start has already stopped.
        if (_disposed) return;
        _disposed = true;
        Stop();
    }
}
