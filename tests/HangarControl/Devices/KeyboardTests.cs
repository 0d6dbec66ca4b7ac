/*
 * Checks the keyboard device that KeyboardProvider opens. The static Dispatch hook reports each
 * key to a started device and returns true only for keys that the open call's predicate blocks.
 * KeyboardProvider also tracks whether each key is physically down.
 */
using HangarControl.Devices.Abstractions;
using HangarControl.Devices.Keyboard;
using Xunit;

namespace Suite.Tests.HangarControl.Devices;

public class KeyboardTests
{
    [Fact]
    public void Bound_keys_are_swallowed_and_every_key_is_reported_and_tracked()
    {
        var provider = new KeyboardProvider();
        var blocked = new HashSet<int> { 0x41 };
        // The predicate passed to OpenInput decides which keys Dispatch swallows; here only 0x41
        // is blocked.
        var device = provider.OpenInput(new DeviceDescriptor("keyboard", "kb:test", "HID Keyboard", DeviceCapabilities.Input), vk => blocked.Contains(vk))!;
        var seen = new List<(string, double)>();
        device.Input += (_, e) => seen.Add((e.Control, e.Value));
        device.Start();
        try
        {
            Assert.True(KeyboardProvider.Dispatch(0x41, isDown: true));
            Assert.True(KeyboardProvider.IsPhysicallyDown(0x41));
            Assert.False(KeyboardProvider.Dispatch(0x42, isDown: true));   // not bound: passes on
            Assert.True(KeyboardProvider.Dispatch(0x41, isDown: false));
            Assert.False(KeyboardProvider.IsPhysicallyDown(0x41));
            // Controls are named Key_ plus the decimal key code, so 0x41 gives Key_65, with value
            // 1 for down and 0 for up. The unbound 0x42 is still reported even though it is passed
            // on.
            Assert.Equal(new[] { ("Key_65", 1.0), ("Key_66", 1.0), ("Key_65", 0.0) }, seen);
        }
        finally { device.Stop(); }

        // A stopped keyboard neither sees nor swallows keys.
        Assert.False(KeyboardProvider.Dispatch(0x41, isDown: true));
        // The count stays at three, so the stopped device received nothing.
        Assert.Equal(3, seen.Count);
        // Pairs the press above with a release, because key state is held on the static
        // KeyboardProvider.
        KeyboardProvider.Dispatch(0x41, isDown: false);
    }
}
