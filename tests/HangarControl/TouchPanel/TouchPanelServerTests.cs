/*
 * Runs a TouchPanelServer on a free loopback port and checks both directions. Over HTTP it checks
 * the page, gauge, asset and icon routes. Over a WebSocket on /ws the client receives a layout
 * broadcast and sends presses and gauge writes, which the server raises as events. Each event
 * completes a TaskCompletionSource that the test awaits with a five-second limit.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using HangarControl.Services.TouchPanel;
using Suite.Tests.HangarControl.Core;
using Xunit;

namespace Suite.Tests.HangarControl.TouchPanel;

[Collection(CoreHome.Name)]
public class TouchPanelServerTests
{
    /// <summary>
    /// Binding to port 0 lets the system pick a free port, which is read and then released for the
    /// server to use.
    /// </summary>
    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    [Fact]
    public async Task ThePageLayoutAndPressesTravelBetweenServerAndPage()
    {
        CoreHome.Create();
        string asset = TouchPanelStore.ImportAsset(WriteFile("bg.png", new byte[] { 9, 8, 7 }));
        int port = FreePort();
        using var server = new TouchPanelServer();
        var connected = new TaskCompletionSource<string>();
        var pressed = new TaskCompletionSource<string>();
        var write = new TaskCompletionSource<(string, string, double)>();
        server.ClientConnected += id => connected.TrySetResult(id);
        server.WidgetPressed += id => pressed.TrySetResult(id);
        server.GaugeWriteRequested += (id, setter, v) => write.TrySetResult((id, setter, v));
        // The name contains < and >, so the page title shows them escaped as HTML entities.
        server.Start(port, "Overhead <1>", 800, 480);
        Assert.True(server.IsRunning);

        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
        string page = await http.GetStringAsync("/");
        Assert.Contains("<title>Overhead &lt;1&gt;</title>", page);
        Assert.Contains("var W=800,H=480", page);
        Assert.Contains("window.setFipAsi", await http.GetStringAsync("/gauge/fip-airspeed"));
        Assert.Equal(new byte[] { 9, 8, 7 }, await http.GetByteArrayAsync("/asset/" + asset));
        // An unknown gauge gives 404, while an unknown icon still returns a PNG.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/gauge/no-such-gauge")).StatusCode);
        Assert.Equal("image/png", (await http.GetAsync("/icon/no-such-icon?size=40&bg=000000&fg=FFFFFF")).Content.Headers.ContentType!.MediaType);

        using var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/ws"), default);
        // ClientCount is checked only after ClientConnected fires, so the server has already
        // registered the client.
        await connected.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(1, server.ClientCount);

        await server.BroadcastLayoutAsync(new TouchPanelLayoutMessage { PanelName = "Overhead", Widgets = { new TouchPanelWidgetState { Id = "w1", Label = "BATT" } } });
        // The layout is read with a single ReceiveAsync into a 64 KB buffer.
        var buffer = new byte[64 * 1024];
        var got = await ws.ReceiveAsync(buffer, default);
        string layout = Encoding.UTF8.GetString(buffer, 0, got.Count);
        Assert.Contains("\"type\":\"layout\"", layout);
        Assert.Contains("\"label\":\"BATT\"", layout);

        // Malformed JSON goes first; the press and gauge write after it still arrive, so a bad
        // message does not end the connection.
        await Send(ws, "{ not json");
        await Send(ws, "{\"type\":\"press\",\"id\":\"w1\"}");
        await Send(ws, "{\"type\":\"gaugeWrite\",\"id\":\"g1\",\"setter\":\"setMenu\",\"value\":1}");
        Assert.Equal("w1", await pressed.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        // A gaugeWrite message reaches GaugeWriteRequested as its id, setter name and value.
        Assert.Equal(("g1", "setMenu", 1d), await write.Task.WaitAsync(TimeSpan.FromSeconds(5)));

        server.Stop();
        Assert.False(server.IsRunning);
    }

    private static Task Send(ClientWebSocket ws, string text) =>
        ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, default);

    private static string WriteFile(string name, byte[] bytes)
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("hc-asset").FullName, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }
}
