/*
 * Drives the touch panel runtime end to end. A panel with three SetHcVar widgets is saved,
 * attached to a profile and started, then a WebSocket client sends press and release messages. The
 * effects are read back from HcVariableRuntime. The runtime is stopped in finally, so the rest of
 * the collection finds it idle.
 */
using System.Net.WebSockets;
using System.Text;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.TouchPanel;
using Suite.Tests.HangarControl.Core;
using Xunit;
using static HangarControl.Services.ControlBindings.ButtonBindingStore;

namespace Suite.Tests.HangarControl.TouchPanel;

[Collection(CoreHome.Name)]
public class TouchPanelRuntimeTests
{
    /// <summary>
    /// Makes a widget of the given type whose short press sets the named HC variable to a value.
    /// </summary>
    private static TouchPanelWidget Bound(WidgetType type, string hcVar, double value) => new()
    {
        Type = type,
        Binding = new ButtonBinding { Short = new ActionSpec { Kind = ActionKind.SetHcVar, HcVarName = hcVar, HcVarValue = value } },
    };

    [Fact]
    public async Task AWidgetPressFromThePageRunsItsBoundAction()
    {
        CoreHome.Create();
        var panel = TouchPanelStoreTests.NewPanel("Runtime");
        var widgets = panel.Pages[0].Widgets;
        widgets.Clear();
        var button = Bound(WidgetType.Button, "TP_GEAR", 3);
        // The label binds the same variable as the button but a different value, so TP_GEAR
        // reading 3 shows the label's action never ran.
        var label = Bound(WidgetType.Label, "TP_GEAR", 9);
        // TP_DONE is set by the last press; because presses are handled in order, seeing it set
        // means the earlier ones are done.
        var last = Bound(WidgetType.Button, "TP_DONE", 1);
        widgets.AddRange(new[] { button, label, last });
        TouchPanelStore.SaveGlobal(panel);
        var profile = Guid.NewGuid();
        TouchPanelStore.AttachToProfile(profile, panel.Id);

        var runtime = TouchPanelRuntime.Instance;
        try
        {
            runtime.StartForProfile(profile);
            Assert.True(runtime.IsRunning);
            using var ws = new ClientWebSocket();
            // Retries while the server starts: up to 40 failed connects, 50 ms apart. After that
            // the WebSocketException escapes and fails the test.
            for (int i = 0; ws.State != WebSocketState.Open; i++)
            {
                // The runtime starts each panel's server in the background.
                try { await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{panel.Port}/ws"), default); }
                catch (WebSocketException) when (i < 40) { await Task.Delay(50); }
            }

            // A label takes no presses, so its action never runs; presses are handled in order.
            foreach (var w in new[] { button, label, last })
            {
                await Send(ws, $"{{\"type\":\"press\",\"id\":\"{w.Id}\"}}");
                await Send(ws, $"{{\"type\":\"release\",\"id\":\"{w.Id}\"}}");
            }
            // Polls at most 200 times 25 ms, about five seconds, for the last press to take
            // effect.
            for (int i = 0; i < 200 && HcVariableRuntime.Instance.Get("TP_DONE") != 1; i++) await Task.Delay(25);
            Assert.Equal(1, HcVariableRuntime.Instance.Get("TP_DONE"));
            Assert.Equal(3, HcVariableRuntime.Instance.Get("TP_GEAR"));
        }
        finally
        {
            runtime.Stop();
        }
        Assert.False(runtime.IsRunning);
    }

    private static Task Send(ClientWebSocket ws, string text) =>
        ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, default);
}
