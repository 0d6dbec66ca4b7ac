using System.Net;
using System.Net.Sockets;
using System.Text;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.SimConnect;
using HangarControl.Services.XPlane;
using Microsoft.FlightSimulator.SimConnect;
using Suite.Tests.HangarControl.Core;
using Xunit;

namespace Suite.Tests.HangarControl.Sims;

/// <summary>
/// The X-Plane link against a loopback listener on X-Plane's own port, and the MSFS link through
/// the SimConnect stand-in. Both run as the active simulator with the service gate open.
/// </summary>
[Collection(CoreHome.Name)]
public class SimLinkTests
{
    private static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 200 && !done(); i++) await Task.Delay(25);
        Assert.True(done());
    }

    // Reads X-Plane's port until a packet with this header and name arrives (the link also sends
    // its connection test and the joystick override datarefs).
    private static byte[] Next(UdpClient xplane, string header, string name, int nameAt, out IPEndPoint from)
    {
        while (true)
        {
            from = new IPEndPoint(IPAddress.Any, 0);
            var packet = xplane.Receive(ref from);
            if (packet.Length > nameAt && Encoding.ASCII.GetString(packet, 0, 5) == header + "\0"
                && Encoding.ASCII.GetString(packet, nameAt, packet.Length - nameAt).TrimEnd('\0') == name)
                return packet;
        }
    }

    [Fact]
    public async Task XPlaneCommandsDatarefsAndIdentityGoOverUdp()
    {
        CoreHome.Create();
        using var xplane = new UdpClient(new IPEndPoint(IPAddress.Loopback, 49000));
        xplane.Client.ReceiveTimeout = 5000;
        ServiceGate.SetOverride(true);
        ServiceGate.SetSimulatorTypeOverride("xplane");
        var service = XPlaneService.Instance;
        XPlaneService.AircraftIdentity? identity = null;
        EventHandler<XPlaneService.AircraftIdentity> onIdentity = (_, a) => identity = a;
        service.AircraftIdentityReceived += onIdentity;
        try
        {
            XPlaneService.SendCommand("sim/lights/landing_lights_toggle");
            Next(xplane, "CMND", "sim/lights/landing_lights_toggle", 5, out _);
            Assert.True(service.IsConnected);

            XPlaneService.SendDataRef("sim/cockpit/electrical/beacon_lights_on", 1f);
            var dref = Next(xplane, "DREF", "sim/cockpit/electrical/beacon_lights_on", 9, out _);
            Assert.Equal(509, dref.Length);
            Assert.Equal(1f, BitConverter.ToSingle(dref, 5));

            int index = service.SubscribeDataRef("sim/flightmodel/position/indicated_airspeed", 5);
            var rref = Next(xplane, "RREF", "sim/flightmodel/position/indicated_airspeed", 13, out var replyTo);
            Assert.Equal((413, 5, index), (rref.Length, BitConverter.ToInt32(rref, 5), BitConverter.ToInt32(rref, 9)));

            // X-Plane answers to the port the request came from: "RREF," then index/value pairs.
            // A pair for an index nobody asked for is passed over.
            var reply = Encoding.ASCII.GetBytes("RREF,").Concat(BitConverter.GetBytes(index + 99)).Concat(BitConverter.GetBytes(7f))
                .Concat(BitConverter.GetBytes(index)).Concat(BitConverter.GetBytes(123.5f)).ToArray();
            xplane.Send(reply, reply.Length, replyTo);
            await Until(() => service.GetDataRefValue("sim/flightmodel/position/indicated_airspeed") == 123.5f);

            // The HangarControl plugin in X-Plane names the loaded aircraft.
            var hcac = Encoding.ASCII.GetBytes("HCAC|Cessna 172 SP|C172|");
            xplane.Send(hcac, hcac.Length, new IPEndPoint(IPAddress.Loopback, 49001));
            await Until(() => identity != null);
            Assert.Equal(("Cessna 172 SP", "C172", "Generic"), (identity!.Title, identity.AtcType, identity.AtcModel));
        }
        finally
        {
            service.AircraftIdentityReceived -= onIdentity;
            ServiceGate.SetSimulatorTypeOverride("msfs");
            ServiceGate.SetOverride(false);
        }
    }

    [Fact]
    public async Task MsfsEventsReachTheSimAndSimVarsAreRead()
    {
        CoreHome.Create();
        Simulator.SetSimVar("PLANE ALTITUDE", 4500.0);
        ServiceGate.SetOverride(true);
        ServiceGate.SetSimulatorTypeOverride("msfs");
        var service = SimConnectService.Instance;
        try
        {
            SimConnectService.WarmUp();
            await Until(() => service.IsConnected);

            // The link may already carry what earlier tests sent on it.
            var link = service.GetRawSimConnect()!;
            int before = link.TransmittedEvents.Count;
            SimConnectService.SendEvent("GEAR_TOGGLE");
            SimConnectService.SendEvent("HEADING_BUG_SET", 270);
            await Until(() => link.TransmittedEvents.Count >= before + 2);
            Assert.Equal(new[] { ("GEAR_TOGGLE", 0u), ("HEADING_BUG_SET", 270u) }, link.TransmittedEvents.Skip(before).Take(2));

            var reader = service.SimVarReader;
            Assert.False(reader.TryGetValue("PLANE ALTITUDE", "feet", out _));
            Assert.True(await reader.SubscribeAsync("PLANE ALTITUDE", "feet"));
            reader.TriggerImmediateUpdate();
            await Until(() => reader.TryGetValue("plane altitude", "Feet", out var feet) && feet == 4500);
            Assert.False(await reader.SubscribeAsync(" ", "feet"));
        }
        finally
        {
            ServiceGate.SetOverride(false);
        }
    }

    [Fact]
    public async Task ReleasingADigitalBrakeButtonSetsTheBrakeAxesToReleased()
    {
        CoreHome.Create();
        ServiceGate.SetOverride(true);
        ServiceGate.SetSimulatorTypeOverride("msfs");
        try
        {
            SimConnectService.WarmUp();
            await Until(() => SimConnectService.Instance.IsConnected);
            var link = SimConnectService.Instance.GetRawSimConnect()!;
            var brakes = new ButtonBindingStore.ActionSpec { Kind = ButtonBindingStore.ActionKind.SimConnect, SimEvent = "BRAKES" };

            ActionExecutor.BeginHold(brakes);
            int before = link.TransmittedEvents.Count;
            ActionExecutor.EndHold(brakes, false);
            // The release is sent at once and again after short delays (the link may coalesce
            // repeats of a value event).
            await Until(() => link.TransmittedEvents.Skip(before).Any(e => e.Name == "AXIS_BRAKES_SET"));
            await Task.Delay(300);

            // -16383 is the bottom of the brake axis (released); 0 is its middle.
            Assert.All(link.TransmittedEvents.Skip(before).Where(e => e.Name.Contains("BRAKE")).ToList(),
                e => Assert.Equal(unchecked((uint)-16383), e.Data));
        }
        finally
        {
            ServiceGate.SetOverride(false);
        }
    }

    [Fact]
    public async Task A_B_input_event_is_set_on_the_aircraft_through_SimConnect()
    {
        CoreHome.Create();
        Simulator.SetInputEvent("LANDING_GEAR_LEVER", 0);
        ServiceGate.SetOverride(true);
        ServiceGate.SetSimulatorTypeOverride("msfs");
        try
        {
            SimConnectService.WarmUp();
            await Until(() => SimConnectService.Instance.IsConnected);

            ActionExecutor.Execute(new ButtonBindingStore.ActionSpec { Kind = ButtonBindingStore.ActionKind.SimConnect, SimEvent = "B:LANDING_GEAR_LEVER", SimData = 1 });
            await Until(() => Simulator.GetInputEvent("LANDING_GEAR_LEVER") == 1);
        }
        finally
        {
            ServiceGate.SetOverride(false);
        }
    }

    [Fact]
    public async Task APluginPortHeldByAnotherProgramIsTakenOnceItIsFree()
    {
        CoreHome.Create();
        using var xplane = new UdpClient(new IPEndPoint(IPAddress.Loopback, 49000));
        // Another program holds the plugin port when the link starts (no earlier case of this
        // run has started the link: this one comes first of them).
        var other = new UdpClient(new IPEndPoint(IPAddress.Any, 49001));
        ServiceGate.SetOverride(true);
        ServiceGate.SetSimulatorTypeOverride("xplane");
        var service = XPlaneService.Instance;
        XPlaneService.AircraftIdentity? identity = null;
        EventHandler<XPlaneService.AircraftIdentity> onIdentity = (_, a) => identity = a;
        service.AircraftIdentityReceived += onIdentity;
        try
        {
            service.EnsureStarted();
            Assert.True(service.IsConnected);
            other.Dispose();
            // The receive thread of the failed start ends meanwhile.
            await Task.Delay(200);

            // The next subscription listens on the port again, so the plugin's packets arrive
            // (until then the link names the aircraft from X-Plane's files).
            Assert.True(service.SubscribeDataRef("sim/flightmodel/position/groundspeed", 1) >= 0);
            var hcac = Encoding.ASCII.GetBytes("HCAC|Cessna 172 SP|C172|");
            xplane.Send(hcac, hcac.Length, new IPEndPoint(IPAddress.Loopback, 49001));
            await Until(() => identity?.Title == "Cessna 172 SP");
        }
        finally
        {
            other.Dispose();
            service.AircraftIdentityReceived -= onIdentity;
            ServiceGate.SetSimulatorTypeOverride("msfs");
            ServiceGate.SetOverride(false);
        }
    }

    [Fact]
    public void XPlaneThrottleOverrideIsSetOnTheDatarefItIsClearedOn()
    {
        CoreHome.Create();
        using var xplane = new UdpClient(new IPEndPoint(IPAddress.Loopback, 49000));
        xplane.Client.ReceiveTimeout = 5000;
        var store = new SettingsStore();
        var ui = store.LoadUiSettings();
        ui.XPlaneOverrideFlightControls = true;
        store.SaveUiSettings(ui);
        ServiceGate.SetOverride(true);
        ServiceGate.SetSimulatorTypeOverride("xplane");
        try
        {
            // The throttle override is set on the dataref that turning the override off clears.
            XPlaneService.ApplyOverrideSetting();
            var dref = Next(xplane, "DREF", "sim/operation/override/override_throttles", 9, out _);
            Assert.Equal(1f, BitConverter.ToSingle(dref, 5));
        }
        finally
        {
            ServiceGate.SetSimulatorTypeOverride("msfs");
            ServiceGate.SetOverride(false);
        }
    }

    [Fact]
    public async Task A_signed_B_axis_goes_on_past_its_middle_without_a_jump()
    {
        CoreHome.Create();
        ServiceGate.SetOverride(true);
        ServiceGate.SetSimulatorTypeOverride("msfs");
        var sent = new List<double>();
        Action<string, byte[]> module = (area, cmd) =>
        {
            // Bridge command frame: op (4), correlation (4), value (8), type (4), name (120).
            if (area == "HC_BRIDGE_CMD" && BitConverter.ToUInt32(cmd, 0) == 5
                && Encoding.ASCII.GetString(cmd, 20, 120).TrimEnd('\0') == "HANDLING_ELEVATOR_TRIM")
                lock (sent) sent.Add(BitConverter.ToDouble(cmd, 8));
        };
        Simulator.ClientDataWritten += module;
        try
        {
            SimConnectService.WarmUp();
            await Until(() => SimConnectService.Instance.IsConnected);

            // An elevator trim axis is sent as -16383..16383; just below and above its middle
            // the B: value stays near 0.5, and three quarters of its travel stays three quarters.
            foreach (var position in new[] { 0.45, 0.55, 0.75 })
                ActionExecutor.SendAxisValue("B:HANDLING_ELEVATOR_TRIM", position);
            await Until(() => { lock (sent) return sent.Count == 3; });
            lock (sent)
            {
                Assert.InRange(sent[0], 0.40, 0.50);
                Assert.InRange(sent[1], 0.50, 0.60);
                Assert.InRange(sent[2], 0.70, 0.80);
            }
        }
        finally
        {
            Simulator.ClientDataWritten -= module;
            ServiceGate.SetOverride(false);
        }
    }
}
