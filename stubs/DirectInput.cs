// Stand-in for SharpDX.DirectInput (SharpDX's DirectInput game-controller binding), which no package
// registry here serves. No joystick is attached: enumeration returns none, and opening a device fails
// the way DirectInput does for a device that is not there. Only the members the suite calls are here.
namespace SharpDX
{
    public class SharpDXException : Exception
    {
        public SharpDXException(Result resultCode, string message) : base(message)
        {
            ResultCode = resultCode;
            HResult = resultCode.Code;
        }

        public Result ResultCode { get; }
    }

    public readonly struct Result : IEquatable<Result>
    {
        public Result(int code) => Code = code;
        public int Code { get; }
        public bool Equals(Result other) => Code == other.Code;
        public override bool Equals(object? obj) => obj is Result r && Equals(r);
        public override int GetHashCode() => Code;
        public static bool operator ==(Result a, Result b) => a.Code == b.Code;
        public static bool operator !=(Result a, Result b) => a.Code != b.Code;
    }
}

namespace SharpDX.DirectInput
{
    public static class ResultCode
    {
        public static readonly Result InputLost = new(unchecked((int)0x8007001E));
        public static readonly Result NotAcquired = new(unchecked((int)0x8007000C));
        public static readonly Result DeviceNotRegistered = new(unchecked((int)0x80040154));
    }

    public enum DeviceClass { GameControl = 4 }
    [Flags] public enum DeviceEnumerationFlags { AttachedOnly = 1 }
    public enum DeviceType { Joystick = 20, Gamepad = 21 }
    [Flags] public enum CooperativeLevel { NonExclusive = 2, Background = 8 }
    [Flags] public enum DeviceObjectTypeFlags { Axis = 3, Button = 12 }
    public enum JoystickOffset { Buttons0 = 48, Buttons127 = 175 }

    public static class ObjectGuid
    {
        public static readonly Guid XAxis = new("a36d02e0-c9f3-11cf-bfc7-444553540000");
        public static readonly Guid YAxis = new("a36d02e1-c9f3-11cf-bfc7-444553540000");
        public static readonly Guid ZAxis = new("a36d02e2-c9f3-11cf-bfc7-444553540000");
        public static readonly Guid RxAxis = new("a36d02f4-c9f3-11cf-bfc7-444553540000");
        public static readonly Guid RyAxis = new("a36d02f5-c9f3-11cf-bfc7-444553540000");
        public static readonly Guid RzAxis = new("a36d02e3-c9f3-11cf-bfc7-444553540000");
        public static readonly Guid Slider = new("a36d02e4-c9f3-11cf-bfc7-444553540000");
    }

    public class DeviceInstance
    {
        public Guid InstanceGuid { get; init; }
        public Guid ProductGuid { get; init; }
        public string InstanceName { get; init; } = "";
        public string ProductName { get; init; } = "";
        public DeviceType Type { get; init; }
        public int Usage { get; init; }
        public int UsagePage { get; init; }
    }

    public readonly struct DeviceObjectId { }

    public class DeviceObjectInstance
    {
        public DeviceObjectId ObjectId { get; init; }
        public Guid ObjectType { get; init; }
        public string Name { get; init; } = "";
        public int Offset { get; init; }
        public int Usage { get; init; }
        public int UsagePage { get; init; }
    }

    public struct InputRange
    {
        public InputRange(int minimum, int maximum) { Minimum = minimum; Maximum = maximum; }
        public int Minimum { get; set; }
        public int Maximum { get; set; }
    }

    public class ObjectProperties { public InputRange Range { get; set; } }

    public class DeviceProperties
    {
        public int BufferSize { get; set; }
        public string InterfacePath { get; init; } = "";
    }

    public class Capabilities
    {
        public int AxeCount { get; init; }
        public int ButtonCount { get; init; }
        public int PovCount { get; init; }
    }

    public struct JoystickUpdate
    {
        public JoystickOffset Offset { get; set; }
        public int Value { get; set; }
    }

    public class JoystickState
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }
        public int RotationX { get; set; }
        public int RotationY { get; set; }
        public int RotationZ { get; set; }
        public int[] Sliders { get; } = new int[2];
        public int[] PointOfViewControllers { get; } = new int[4];
        public bool[] Buttons { get; } = new bool[128];
    }

    public class DirectInput : IDisposable
    {
        /// <summary>No game controller is attached, so every enumeration is empty.</summary>
        public IList<DeviceInstance> GetDevices(DeviceClass deviceClass, DeviceEnumerationFlags flags) => new List<DeviceInstance>();

        public void Dispose() { }
    }

    public class Joystick : Device
    {
        /// <summary>No device with this instance id is attached, so opening it fails.</summary>
        public Joystick(DirectInput directInput, Guid deviceGuid) =>
            throw new SharpDXException(ResultCode.DeviceNotRegistered, $"DirectInput device {deviceGuid:D} is not attached.");
    }

    public abstract class Device : IDisposable
    {

        public DeviceInstance Information => throw NotAttached();
        public DeviceProperties Properties => throw NotAttached();
        public Capabilities Capabilities => throw NotAttached();
        public void SetCooperativeLevel(IntPtr windowHandle, CooperativeLevel level) => throw NotAttached();
        public void Acquire() => throw NotAttached();
        public void Unacquire() => throw NotAttached();
        public void Poll() => throw NotAttached();
        public JoystickState GetCurrentState() => throw NotAttached();
        public JoystickUpdate[] GetBufferedData() => throw NotAttached();
        public IList<DeviceObjectInstance> GetObjects(DeviceObjectTypeFlags flags) => throw NotAttached();
        public ObjectProperties GetObjectPropertiesById(DeviceObjectId objectId) => throw NotAttached();
        public void Dispose() { }

        static SharpDXException NotAttached() => new(ResultCode.DeviceNotRegistered, "DirectInput device is not attached.");
    }
}
