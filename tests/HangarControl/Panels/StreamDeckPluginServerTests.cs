/*
 * Plays the Stream Deck plugin against the app's plugin WebSocket server on loopback. Messages go
 * out as serialized anonymous objects, and Receive reads on until a message of the wanted type
 * arrives, skipping the others. The single test walks through a ping, a flag key press, a display
 * read, a binding-key press and a malformed message. It checks the effects on the flag runtime and
 * on the global input runtime's button edges.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.StreamDeck;
using Suite.Tests.HangarControl.Core;
using Xunit;

namespace Suite.Tests.HangarControl.Panels;

/// <summary>The Stream Deck software's plugin, played by a WebSocket client on loopback.</summary>
[Collection(CoreHome.Name)]
public class StreamDeckPluginServerTests
{
    public StreamDeckPluginServerTests() => CoreHome.Create();

    private static async Task Send(ClientWebSocket ws, object message) =>
        await ws.SendAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message)), WebSocketMessageType.Text, true, default);

    /// <summary>The next message whose "type" (or "eventKey") is the one asked for.</summary>
    private static async Task<JsonElement> Receive(ClientWebSocket ws, string type)
    {
        // Each wait for a reply is cut off after five seconds; the cancellation ends ReceiveAsync
        // with an exception instead of hanging the run.
        using var cts = new CancellationTokenSource(5000);
        var buffer = new byte[1 << 16];
        while (true)
        {
            var r = await ws.ReceiveAsync(buffer, cts.Token);
            // Only r.Count bytes of the buffer are parsed, so each reply has to arrive in one
            // receive of at most 64 KiB.
            var root = JsonDocument.Parse(Encoding.UTF8.GetString(buffer, 0, r.Count)).RootElement;
            // A message without a type field must carry eventKey; GetProperty throws on a message
            // that has neither.
            if ((root.TryGetProperty("type", out var t) ? t : root.GetProperty("eventKey")).GetString() == type) return root;
        }
    }

    [Fact]
    public async Task Plugin_pings_presses_a_flag_key_and_reads_its_display_value()
    {
        var server = StreamDeckPluginService.Instance;
        // Start and Stop act on the shared singleton, so the finally block stops it for later
        // tests in the collection.
        server.Start();
        try
        {
            using var ws = new ClientWebSocket();
            await ws.ConnectAsync(new Uri("ws://127.0.0.1:19850/"), default);

            await Send(ws, new { type = "ping" });
            await Receive(ws, "pong");

            await Send(ws, new { type = "keyDown", action = "flag", context = "k1", flagName = "SD_TEST", flagAction = "set" });
            // Without a flag name, the second press changes nothing, so the flag set by the first
            // press is still on.
            await Send(ws, new { type = "keyDown", action = "flag", context = "k1" });   // no flag named: nothing happens
            await Send(ws, new { type = "getDisplayValues", displays = new[] { new { context = "k1", simVar = "FLAG:SD_TEST" } } });
            var batch = await Receive(ws, "displayBatchUpdate");
            Assert.True(FlagRuntimeService.Instance.GetFlagState("SD_TEST"));
            var d = Assert.Single(batch.GetProperty("displays").EnumerateArray());
            // A set flag reads back as 1.0 under the key's context.
            Assert.Equal(("k1", 1.0), (d.GetProperty("context").GetString(), d.GetProperty("value").GetDouble()));

            // An HC Binding key goes into the binding engine as its device's button (column + row × 32).
            var edges = new List<(Guid, int, bool)>();
            Action<Guid, int, bool> onEdge = (d, i, down) => { lock (edges) edges.Add((d, i, down)); };
            GlobalInputRuntime.Instance.ButtonEdge += onEdge;
            try
            {
                await Send(ws, new { type = "keyDown", action = "hcbinding", context = "k2", device = "SER1", column = 2, row = 1 });
                await Send(ws, new { type = "keyUp", action = "hcbinding", context = "k2", device = "SER1", column = 2, row = 1 });
                // The pong shows the server has got through the two key messages before edges is
                // checked, provided it handles one connection's messages in order.
                await Send(ws, new { type = "ping" });
                await Receive(ws, "pong");
            }
            finally { GlobalInputRuntime.Instance.ButtonEdge -= onEdge; }
            var dev = StreamDeckBindingRegistry.Instance.DeviceGuidForSerial("SER1");
            // Column 2, row 1 gives 2 + 1 × 32 = 34, on the same device guid the registry derives
            // from the serial.
            Assert.Equal(new[] { (dev, 34, true), (dev, 34, false) }, edges);

            await Send(ws, "not json at all");   // logged and dropped; the connection stays
            // A pong after the bad message shows the socket is still open.
            await Send(ws, new { type = "ping" });
            await Receive(ws, "pong");
        }
        finally { server.Stop(); }
    }
}
