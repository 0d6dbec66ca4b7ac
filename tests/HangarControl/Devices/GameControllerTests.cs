using System.Runtime.CompilerServices;
using HangarControl;
using HangarControl.Services;
using HangarControl.Services.Caching;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Hardware;
using HangarControl.Services.SimConnect;
using HangarControl.Views.ControlBindings;
using SharpDX.DirectInput;
using Suite.Tests.HangarControl.Core;
using Suite.Tests.HangarControl.Screens;
using Xunit;

namespace Suite.Tests.HangarControl.Devices;

/// <summary>
/// A game controller plugged in through the DirectInput stand-in, run the way the program runs it: the
/// Control Bindings page lists it, and the input runtime opens it for the active profile and polls it.
/// </summary>
[Collection(CoreHome.Name)]
public class GameControllerTests
{
    private static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 400 && !done(); i++) await Task.Delay(25);
        Assert.True(done());
    }

    [Fact]
    public async Task A_button_runs_its_sim_event_an_axis_drives_its_sim_axis_through_its_calibration_and_a_replugged_controller_comes_back()
    {
        ScreensHome.Enter();
        var stick = ScreensHome.Stick("Test Throttle Quadrant", 0xB10A);
        Guid profile = ScreensHome.NewProfile(ScreensHome.NewHangar(), "Throttle", null, stick);
        // DirectInput's product guid holds the PID and VID in its first field and "PIDVID" at its end.
        var throttle = new AttachedController(stick.DisplayName, stick.Id, new Guid("b10a044f-0000-0000-0000-504944564944"),
            new[] { ObjectGuid.XAxis, ObjectGuid.YAxis, ObjectGuid.ZAxis }, buttons: 16);
        Controllers.Attach(throttle);

        // A plug-in rescans; the page's device list follows.
        DirectInputEnumerator.ScheduleRescan();
        await Until(() => DevicePresenceCache.Instance.GetPresentDevicesWithNames().GetValueOrDefault(stick.Id) == stick.DisplayName);

        var scope = ScopedIds.ForDevice(profile, stick.Id);
        new ButtonBindingStore().Save(scope, new ButtonBindingStore.ButtonBinding
        {
            ButtonIndex = 3,
            Short = new() { Kind = ButtonBindingStore.ActionKind.SimConnect, SimEvent = "GEAR_TOGGLE" },
        });
        new AxisBindingStore().Save(new AxisBindingStore.AxisBinding
        {
            DeviceId = scope, SourceIndex = 2,
            Segments = { new() { UseAxisValue = true, Action = new() { Kind = ButtonBindingStore.ActionKind.SimConnect, SimEvent = "AXIS_THROTTLE_SET" } } },
        });
        // The lever was moved between 10000 and 50000 of 0..65535 on the Calibrate Axes screen, which saves it by its rule.
        using (var calibrating = new DirectInputReader(stick.Id))
        {
            Assert.True(calibrating.TryOpen(IntPtr.Zero, out _));
            new CalibrationStore().Save(stick.Id, new[] { CalibrateAxisView.SavedCalibration(calibrating, 2, 10000, 50000, false) });
        }

        ServiceGate.SetOverride(true);
        ServiceGate.SetSimulatorTypeOverride("msfs");
        // The start makes the presence watcher on the UI thread; the runtime only subscribes to it here.
        typeof(App).GetProperty(nameof(App.Presence))!.SetValue(null, RuntimeHelpers.GetUninitializedObject(typeof(DevicePresenceWatcher)));
        var runtime = GlobalInputRuntime.Instance;
        runtime.SetActiveProfile(profile);
        runtime.Start();
        try
        {
            await Until(() => GlobalInputRuntime.GetActiveSessions().Count == 1 && SimConnectService.Instance.IsConnected);
            var link = SimConnectService.Instance.GetRawSimConnect()!;
            (string Name, uint Data)[] Sent(string name) => link.TransmittedEvents.ToArray().Where(e => e.Name == name).ToArray();

            // Presses in the first 600 ms after the runtime's first poll are taken as start-up noise.
            await Task.Delay(800);
            throttle.SetButton(3, true);
            await Task.Delay(200);
            throttle.SetButton(3, false);
            await Until(() => Sent("GEAR_TOGGLE").Any());

            // 30000 is half of the calibrated travel (without the calibration it would be 46%).
            throttle.SetAxis(2, 30000);
            await Until(() => Sent("AXIS_THROTTLE_SET").Any());
            Assert.Equal(ActionExecutor.ScaleForSimEvent("AXIS_THROTTLE_SET", 0.5), unchecked((int)Sent("AXIS_THROTTLE_SET").Last().Data));

            // Unplugged and plugged back mid-run, its button reaches its binding again without a restart.
            Controllers.Detach(throttle);
            await Task.Delay(300);
            Controllers.Attach(throttle);
            await Task.Delay(300);
            throttle.SetButton(3, true);
            await Task.Delay(200);
            throttle.SetButton(3, false);
            await Until(() => Sent("GEAR_TOGGLE").Length == 2);
        }
        finally
        {
            runtime.Stop();
            Controllers.Detach(throttle);
            typeof(App).GetProperty(nameof(App.Presence))!.SetValue(null, null);
            ServiceGate.SetOverride(false);
        }
    }
}
