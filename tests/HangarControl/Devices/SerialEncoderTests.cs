/*
 * Drives a serial encoder end to end through a POSIX pseudo-terminal, which stands in for the COM
 * port. The test saves an encoder entry with its turn patterns and adds the matching device to a
 * new profile. It then saves a binding that sets a flag on a clockwise turn of the outer encoder
 * and starts the runtime for that profile. Writing one pattern line to the terminal's controlling
 * side should make the flag turn true within five seconds.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using HangarControl.Devices.SerialEncoder;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Knobster;
using Suite.Tests.HangarControl.Core;
using Suite.Tests.HangarControl.Screens;
using Xunit;

namespace Suite.Tests.HangarControl.Devices;

/// <summary>
/// A serial encoder on a COM port: a pseudo-terminal stands for the port, its controlling side playing the
/// encoder that writes a line per detent.
/// </summary>
[Collection(CoreHome.Name)]
public class SerialEncoderTests
{
    /// <summary>
    /// Owns the controlling side of a pseudo-terminal, and its Name is the path of the other side.
    /// Send writes to the controlling side, and Dispose closes its descriptor.
    /// </summary>
    private sealed class PseudoTerminal : IDisposable
    {
        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] private static extern nint write(int fd, byte[] buffer, nint count);
        [DllImport("libc", SetLastError = true)] private static extern int close(int fd);

        private readonly int _fd = posix_openpt(2 | 0x100);   // O_RDWR | O_NOCTTY

        public PseudoTerminal()
        {
            // grantpt and unlockpt must both succeed before the subordinate device can be opened
            // by path. A failure in either, or in posix_openpt, raises IOException.
            if (_fd < 0 || grantpt(_fd) != 0 || unlockpt(_fd) != 0) throw new IOException("No pseudo-terminal.");
            // ptsname returns the device path, such as a /dev/pts entry, that the port entry
            // stores as its ComPort.
            Name = Marshal.PtrToStringAnsi(ptsname(_fd))!;
        }

        /// <summary>The device the program opens as its port.</summary>
        public string Name { get; }

        /// <summary>
        /// Each line ends with a newline, and the return value of write is ignored.
        /// </summary>
        public void Send(string line) { var b = Encoding.ASCII.GetBytes(line + "\n"); write(_fd, b, b.Length); }

        public void Dispose() => close(_fd);
    }

    [Fact]
    public void A_learned_encoder_is_opened_by_the_runtime_and_its_turns_run_their_binding()
    {
        ScreensHome.Enter();
        using var port = new PseudoTerminal();
        // What the learn dialog stores when it saves.
        var entry = new SerialEncoderStore.SerialEncoderEntry
        {
            Name = "Desk knob", ComPort = port.Name, BaudRate = 115200,
            Patterns = new() { OuterCW = "R+", OuterCCW = "R-", Button = "P" },
        };
        new SerialEncoderStore().Add(entry);

        // The Choose Devices page adds it to a profile under the hash of its device id.
        var deviceId = SerialEncoderProvider.DescriptorIdFor(entry.Id);
        // The device id is UTF-8 encoded and hashed with MD5, and the 16-byte digest becomes the
        // profile device's Guid. The runtime needs this Guid to match the saved entry.
        Guid profile = ScreensHome.NewProfile(ScreensHome.NewHangar(), "Knob", null,
            new DeviceStore.DeviceDto(new Guid(MD5.HashData(Encoding.UTF8.GetBytes(deviceId))), $"Desk knob ({port.Name})", null, true, null, null));
        // The flag name ends with the profile Guid, so a flag left over from another run can't
        // satisfy the check.
        string turned = "serial-cw-" + profile;
        new KnobsterBindingsStore().Save(profile, new KnobsterBindingsStore.State(new(), new()
        {
            new() { DeviceId = deviceId, Control = "encoder_outer", Direction = "cw", Kind = KnobsterBindingsStore.ActionKind.SetFlag, FlagName = turned },
        }));

        var runtime = KnobsterRuntime.Instance;
        // The gate override is set before StartForProfile and cleared in finally. This way a
        // failed assertion doesn't leave it on for later tests in the collection.
        ServiceGate.SetOverride(true);
        runtime.StartForProfile(profile);
        try
        {
            port.Send("R+");
            // SpinUntil polls the flag until it is true or 5000 ms pass. On a timeout it returns
            // false and the assertion fails.
            Assert.True(SpinWait.SpinUntil(() => FlagRuntimeService.Instance.GetFlagState(turned), 5000));
        }
        finally
        {
            // The runtime is stopped before the override is cleared, the reverse of the order they
            // were set up.
            runtime.Stop();
            ServiceGate.SetOverride(false);
        }
    }
}
