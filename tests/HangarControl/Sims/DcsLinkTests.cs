/*
 * Tests DcsControlService against a loopback listener that stands in for the plugin. The service
 * is started on the listener's port, the test accepts its connection, and then exchanges framed
 * JSON through Write and Read. Incoming connect and state frames are checked through
 * AircraftChanged, CurrentAircraft and GetArgumentValue. Outgoing command and subscribe frames are
 * checked by reading them off the socket. The other tests cover how the aircraft library turns a
 * button action into a command, and how custom command files load and save.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.DCS;
using HangarControl.Services.DCS.AircraftLibrary;
using Suite.Tests.HangarControl.Core;
using Xunit;

namespace Suite.Tests.HangarControl.Sims;

/// <summary>
/// Plays the DCS export plugin's side of the link on loopback: the plugin listens, HangarControl
/// dials in, and both speak 4-byte little-endian length + JSON frames. The service gate and the user's
/// folders are shared, so these run with the other tests that set them.
/// </summary>
[Collection(CoreHome.Name)]
public class DcsLinkTests
{
    /// <summary>
    /// Sends the body length from BitConverter, in the machine's byte order, followed by the UTF-8
    /// body. For example, "{}" goes out as 02 00 00 00 and then its two bytes.
    /// </summary>
    private static async Task Write(NetworkStream s, string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        await s.WriteAsync(BitConverter.GetBytes(body.Length));
        await s.WriteAsync(body);
    }

    /// <summary>
    /// Reads exactly four header bytes and then exactly that many body bytes. ReadExactlyAsync
    /// throws if the stream ends early, so a dropped link fails the test.
    /// </summary>
    private static async Task<JsonElement> Read(NetworkStream s)
    {
        var head = new byte[4];
        await s.ReadExactlyAsync(head);
        var body = new byte[BitConverter.ToInt32(head)];
        await s.ReadExactlyAsync(body);
        return JsonDocument.Parse(body).RootElement;
    }

    // Pings may come between frames; this skips them.
    private static async Task<JsonElement> ReadNonPing(NetworkStream s)
    {
        while (true)
        {
            var m = await Read(s);
            // Returns the first frame whose type is not "ping". A frame with no "type" property
            // throws from GetProperty.
            if (m.GetProperty("type").GetString() != "ping") return m;
        }
    }

    /// <summary>
    /// Polls every 25 ms for up to 200 tries, about five seconds, then asserts once more so that a
    /// timeout fails as an assertion.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 200 && !done(); i++) await Task.Delay(25);
        Assert.True(done());
    }

    [Fact]
    public async Task AircraftCommandAndArgumentGoThroughTheLink()
    {
        // Port 0 lets the OS pick a free port, which is then read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var dcs = DcsControlService.Instance;
        string? changedTo = null;
        // The handler is kept in a variable so the finally block can unsubscribe the same delegate
        // from the shared singleton.
        EventHandler<string> onChange = (_, a) => changedTo = a;
        dcs.AircraftChanged += onChange;
        try
        {
            dcs.Start(port);
            // The service dials out to the listener. The ten-second limit turns a missing
            // connection into a failure instead of a hang.
            using var plugin = await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
            var s = plugin.GetStream();

            await Write(s, "{\"type\":\"mission_start\"}");
            await Write(s, "{\"type\":\"connect\",\"aircraft\":\"F-16C_50\",\"plugin_version\":\"1.7.4\"}");
            // The aircraft name arrives in the connect frame and is reported through the event off
            // the test's thread, hence the poll.
            await Until(() => changedTo == "F-16C_50");
            Assert.True(dcs.IsConnected);
            Assert.Equal("F-16C_50", dcs.CurrentAircraft);

            // Device 25, code 3001 and value 1 are expected back unchanged in the command frame.
            dcs.SendCommand(25, 3001, 1f);
            var cmd = await ReadNonPing(s);
            Assert.Equal("command", cmd.GetProperty("type").GetString());
            Assert.Equal(25, cmd.GetProperty("device").GetInt32());
            Assert.Equal(3001, cmd.GetProperty("code").GetInt32());
            Assert.Equal(1.0, cmd.GetProperty("value").GetDouble());

            dcs.Subscribe(88);
            var sub = await ReadNonPing(s);
            Assert.Equal("subscribe", sub.GetProperty("type").GetString());
            Assert.Equal(88, sub.GetProperty("arguments")[0].GetInt32());

            // A frame that isn't JSON is skipped; the link stays up and the next frame counts.
            await Write(s, "{not json");
            await Write(s, "{\"type\":\"state\",\"data\":{\"88\":0.5}}");
            // State data keys the argument number as a string. The value 0.5 is exact as a float,
            // so exact equality works.
            await Until(() => dcs.GetArgumentValue(88, float.NaN) == 0.5f);
            Assert.True(dcs.IsConnected);

            // An argument not yet sent reads as the caller's default.
            Assert.True(float.IsNaN(dcs.GetArgumentValue(89, float.NaN)));
        }
        finally
        {
            dcs.AircraftChanged -= onChange;
            dcs.Stop();
            listener.Stop();
        }
        // Waits for the disconnect after Stop, and the current aircraft must be cleared by then.
        await Until(() => !dcs.IsConnected);
        Assert.Null(dcs.CurrentAircraft);
    }

    [Fact]
    public async Task ABindingToALibraryCommandReachesThePlugin()
    {
        CoreHome.Create();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var dcs = DcsControlService.Instance;
        // Forces the shared service gate on for this test and releases it in finally.
        ServiceGate.SetOverride(true);
        try
        {
            // The picker lists the bundled aircraft with their own commands.
            var library = AircraftLibraryService.Instance;
            // This is a subset check, so more bundled aircraft may exist.
            Assert.Subset(library.GetAllAircraft().Select(a => a.AircraftId).ToHashSet(),
                new HashSet<string> { "F-16C_50", "FA-18C_hornet", "A-10C_2" });

            dcs.Start(((IPEndPoint)listener.LocalEndpoint).Port);
            using var plugin = await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
            var s = plugin.GetStream();
            await Write(s, "{\"type\":\"connect\",\"aircraft\":\"FA-18C_hornet\",\"plugin_version\":\"1.7.4\"}");
            await Until(() => dcs.CurrentAircraft == "FA-18C_hornet");

            // What the picker saves for a library command: its id, with no value of its own.
            ActionExecutor.Execute(new ButtonBindingStore.ActionSpec
            {
                Kind = ButtonBindingStore.ActionKind.DcsCommand, SimEvent = "MASTER_ARM_SW",
            });
            // The expected frame comes from the library entry for the connected aircraft, so the
            // action's id is resolved against FA-18C_hornet.
            var sent = library.GetCommand("FA-18C_hornet", "MASTER_ARM_SW")!;
            var cmd = await ReadNonPing(s);
            Assert.Equal("command", cmd.GetProperty("type").GetString());
            Assert.Equal(sent.DeviceId, cmd.GetProperty("device").GetInt32());
            Assert.Equal(sent.CommandCode, cmd.GetProperty("code").GetInt32());
            // The value is compared as a float, taken with GetSingle.
            Assert.Equal(sent.PressValue, cmd.GetProperty("value").GetSingle());
        }
        finally
        {
            ServiceGate.SetOverride(false);
            dcs.Stop();
            listener.Stop();
        }
        await Until(() => !dcs.IsConnected);
    }

    [Fact]
    public void AnAircraftWithOnlyCustomCommandsIsListedWithThem()
    {
        CoreHome.Create();
        // "Mod-Jet" stands for an aircraft known only through this custom command.
        CustomDcsCommandStore.AddOrUpdate("Mod-Jet", new()
        {
            Id = "CANOPY", DisplayName = "Canopy", DeviceId = 10, CommandCode = 3002,
        });
        var library = AircraftLibraryService.Instance;
        // Reloads so that the library picks up the command just added.
        library.Reload();
        Assert.Equal(3002, library.GetCommand("Mod-Jet", "CANOPY")!.CommandCode);
        Assert.Equal("Canopy", Assert.Single(library.GetAircraft("Mod-Jet")!.Commands).DisplayName);
    }

    [Fact]
    public void ACustomCommandFileLockedDuringALibraryLoadKeepsItsCommandsOnTheNextSave()
    {
        CoreHome.Create();
        CustomDcsCommandStore.AddOrUpdate("Locked-Jet", new() { Id = "GEAR", DisplayName = "Gear" });
        // Clears the store's cached lists, so the Reload below runs while the file is held with
        // FileShare.None.
        CustomDcsCommandStore.InvalidateAll();
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "HangarControl", "DCS", "CustomCommands", "Locked-Jet.json");
        // Another program holds the file while the library loads.
        using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            AircraftLibraryService.Instance.Reload();

        CustomDcsCommandStore.AddOrUpdate("Locked-Jet", new() { Id = "FLAPS", DisplayName = "Flaps" });
        // GEAR was saved before the lock and must still be present after the next save.
        Assert.Equal(new[] { "GEAR", "FLAPS" }, CustomDcsCommandStore.LoadForAircraft("Locked-Jet").Select(c => c.Id));
    }
}
