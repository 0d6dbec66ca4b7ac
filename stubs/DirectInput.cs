// Stand-in for SharpDX.DirectInput (SharpDX's DirectInput game-controller binding), which no package
// registry here serves. The machine's game controllers are the ones code attaches through the static
// Controllers class (name, instance and product guid, axes, buttons, hats and their current state):
// enumeration lists them, a Joystick opens one of them, and Poll, the state and the buffered data read what
// was last set on it. Opening a controller that is not attached fails the way DirectInput does for a device
// that is not there; a device whose controller is unplugged loses its input until the controller is attached
// again and the device acquired again. Only the members the suite calls are here.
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

    public readonly struct DeviceObjectId
    {
        internal DeviceObjectId(int index) => Index = index;
        internal int Index { get; }
        public override string ToString() => Index.ToString();
    }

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

    /// <summary>The properties of one object of an opened device; its range is the one that device reports in.</summary>
    public class ObjectProperties
    {
        readonly Joystick _device;
        readonly int _index;
        internal ObjectProperties(Joystick device, int index) { _device = device; _index = index; }

        public InputRange Range
        {
            get => _device.RangeOf(_index);
            set => _device.SetRange(_index, value);
        }
    }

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

    /// <summary>One game controller attached to the machine. Setting its buttons, axes and hats is what the user does with it.</summary>
    public sealed class AttachedController
    {
        internal readonly object Gate = new();
        readonly int[] _axes;
        readonly bool[] _buttons;
        readonly int[] _povs;
        internal readonly List<Joystick> Opened = new();

        /// <param name="axes">The axes it has, as DirectInput names them (ObjectGuid.XAxis ... ObjectGuid.Slider).</param>
        public AttachedController(string name, Guid instanceGuid, Guid productGuid, Guid[] axes, int buttons, int povs = 0)
        {
            Name = name;
            InstanceGuid = instanceGuid;
            ProductGuid = productGuid;
            Axes = axes;
            _axes = new int[axes.Length];
            _buttons = new bool[buttons];
            _povs = Enumerable.Repeat(-1, povs).ToArray();
        }

        public string Name { get; }
        public Guid InstanceGuid { get; }
        public Guid ProductGuid { get; }
        public Guid[] Axes { get; }
        public string InterfacePath { get; init; } = "";
        /// <summary>The range the axes report in until an opened device sets another.</summary>
        public InputRange AxisRange { get; init; } = new(0, 65535);
        public int ButtonCount => _buttons.Length;
        public int PovCount => _povs.Length;

        internal DeviceInstance Instance => new()
        {
            InstanceGuid = InstanceGuid, ProductGuid = ProductGuid, InstanceName = Name, ProductName = Name,
            Type = DeviceType.Joystick, UsagePage = 0x01, Usage = 0x04,
        };

        /// <summary>Moves axis <paramref name="index"/> (its place in <see cref="Axes"/>) to a value in <see cref="AxisRange"/>.</summary>
        public void SetAxis(int index, int value)
        {
            lock (Gate) _axes[index] = value;
        }

        /// <summary>Presses or releases a button; every opened device finds the change in its buffered data.</summary>
        public void SetButton(int index, bool down)
        {
            lock (Gate)
            {
                if (_buttons[index] == down) return;
                _buttons[index] = down;
                foreach (var device in Opened)
                    device.Buffer(new JoystickUpdate { Offset = JoystickOffset.Buttons0 + index, Value = down ? 128 : 0 });
            }
        }

        /// <summary>Points hat <paramref name="index"/> (hundredths of a degree, -1 centred).</summary>
        public void SetPov(int index, int value)
        {
            lock (Gate) _povs[index] = value;
        }

        internal JoystickState Read(Func<int, int> scale)
        {
            lock (Gate)
            {
                var state = new JoystickState();
                int slider = 0;
                for (int i = 0; i < _axes.Length; i++)
                {
                    var value = scale(i);
                    var axis = Axes[i];
                    if (axis == ObjectGuid.XAxis) state.X = value;
                    else if (axis == ObjectGuid.YAxis) state.Y = value;
                    else if (axis == ObjectGuid.ZAxis) state.Z = value;
                    else if (axis == ObjectGuid.RxAxis) state.RotationX = value;
                    else if (axis == ObjectGuid.RyAxis) state.RotationY = value;
                    else if (axis == ObjectGuid.RzAxis) state.RotationZ = value;
                    else if (axis == ObjectGuid.Slider && slider < state.Sliders.Length) state.Sliders[slider++] = value;
                }
                Array.Copy(_buttons, state.Buttons, Math.Min(_buttons.Length, state.Buttons.Length));
                for (int i = 0; i < state.PointOfViewControllers.Length; i++)
                    state.PointOfViewControllers[i] = i < _povs.Length ? _povs[i] : -1;
                return state;
            }
        }

        internal int RawAxis(int index) { lock (Gate) return _axes[index]; }
    }

    /// <summary>The game controllers attached to this machine.</summary>
    public static class Controllers
    {
        static readonly List<AttachedController> _attached = new();

        public static void Attach(AttachedController controller)
        {
            lock (_attached) if (!_attached.Contains(controller)) _attached.Add(controller);
        }

        /// <summary>Unplugs a controller: it leaves the enumeration, and devices opened on it lose their input.</summary>
        public static void Detach(AttachedController controller)
        {
            lock (_attached) _attached.Remove(controller);
            lock (controller.Gate) foreach (var device in controller.Opened) device.Lose();
        }

        internal static AttachedController? Find(Guid instanceGuid)
        {
            lock (_attached) return _attached.FirstOrDefault(c => c.InstanceGuid == instanceGuid);
        }

        internal static List<DeviceInstance> List()
        {
            lock (_attached) return _attached.Select(c => c.Instance).ToList();
        }
    }

    public class DirectInput : IDisposable
    {
        /// <summary>The game controllers attached right now.</summary>
        public IList<DeviceInstance> GetDevices(DeviceClass deviceClass, DeviceEnumerationFlags flags) => Controllers.List();

        public void Dispose() { }
    }

    public class Joystick : Device
    {
        /// <summary>Opens an attached controller; one that is not attached fails.</summary>
        public Joystick(DirectInput directInput, Guid deviceGuid)
            : base(Controllers.Find(deviceGuid) ?? throw new SharpDXException(ResultCode.DeviceNotRegistered, $"DirectInput device {deviceGuid:D} is not attached."))
        {
        }
    }

    public abstract class Device : IDisposable
    {
        readonly AttachedController _controller;
        readonly InputRange[] _ranges;
        readonly Queue<JoystickUpdate> _buffer = new();
        bool _acquired, _lost, _disposed;

        private protected Device(AttachedController controller)
        {
            _controller = controller;
            _ranges = Enumerable.Repeat(controller.AxisRange, controller.Axes.Length).ToArray();
            Properties = new DeviceProperties { InterfacePath = controller.InterfacePath };
            lock (controller.Gate) controller.Opened.Add((Joystick)this);
        }

        public DeviceInstance Information => _controller.Instance;
        public DeviceProperties Properties { get; }
        public Capabilities Capabilities => new() { AxeCount = _controller.Axes.Length, ButtonCount = _controller.ButtonCount, PovCount = _controller.PovCount };
        public void SetCooperativeLevel(IntPtr windowHandle, CooperativeLevel level) => Check(needAcquired: false);

        public void Acquire()
        {
            Check(needAcquired: false);
            // A device whose controller was plugged back in acquires again and reads its current state.
            if (_lost && Controllers.Find(_controller.InstanceGuid) != _controller)
                throw new SharpDXException(ResultCode.InputLost, "The controller is no longer attached.");
            _lost = false;
            _acquired = true;
        }

        public void Unacquire() => _acquired = false;
        public void Poll() => Check(needAcquired: true);

        /// <summary>What the controller holds now, axes in the ranges set on this device.</summary>
        public JoystickState GetCurrentState()
        {
            Check(needAcquired: true);
            return _controller.Read(i =>
            {
                var (from, to) = (_controller.AxisRange, _ranges[i]);
                var span = (long)from.Maximum - from.Minimum;
                return span <= 0 ? to.Minimum : (int)(to.Minimum + ((long)_controller.RawAxis(i) - from.Minimum) * ((long)to.Maximum - to.Minimum) / span);
            });
        }

        /// <summary>The button changes since the last call, at most BufferSize of them (none without a buffer).</summary>
        public JoystickUpdate[] GetBufferedData()
        {
            Check(needAcquired: true);
            lock (_controller.Gate)
            {
                var updates = _buffer.ToArray();
                _buffer.Clear();
                return updates;
            }
        }

        public IList<DeviceObjectInstance> GetObjects(DeviceObjectTypeFlags flags)
        {
            Check(needAcquired: false);
            var objects = new List<DeviceObjectInstance>();
            if (flags.HasFlag(DeviceObjectTypeFlags.Axis))
            {
                for (int i = 0; i < _controller.Axes.Length; i++)
                {
                    var axis = _controller.Axes[i];
                    // HID Generic Desktop usages: X..Rz are 0x30..0x35, a slider 0x36.
                    int usage = axis == ObjectGuid.Slider ? 0x36 : 0x30 + Array.IndexOf(new[] { ObjectGuid.XAxis, ObjectGuid.YAxis, ObjectGuid.ZAxis, ObjectGuid.RxAxis, ObjectGuid.RyAxis, ObjectGuid.RzAxis }, axis);
                    objects.Add(new DeviceObjectInstance { ObjectId = new DeviceObjectId(i), ObjectType = axis, Name = $"Axis {i}", Offset = i * 4, UsagePage = 0x01, Usage = usage });
                }
            }
            if (flags.HasFlag(DeviceObjectTypeFlags.Button))
            {
                for (int i = 0; i < _controller.ButtonCount; i++)
                    objects.Add(new DeviceObjectInstance { ObjectId = new DeviceObjectId(1000 + i), Name = $"Button {i}", Offset = (int)JoystickOffset.Buttons0 + i, UsagePage = 0x09, Usage = i + 1 });
            }
            return objects;
        }

        public ObjectProperties GetObjectPropertiesById(DeviceObjectId objectId)
        {
            Check(needAcquired: false);
            return new ObjectProperties((Joystick)this, objectId.Index);
        }

        // A button's range is 0..1; an axis reports in the range set on it.
        internal InputRange RangeOf(int index) => index >= 1000 ? new InputRange(0, 1) : _ranges[index];

        internal void SetRange(int index, InputRange range)
        {
            if (index < 1000 && range.Maximum > range.Minimum) _ranges[index] = range;
        }

        internal void Buffer(JoystickUpdate update)
        {
            if (!_acquired || Properties.BufferSize <= 0) return;
            if (_buffer.Count < Properties.BufferSize) _buffer.Enqueue(update);
        }

        internal void Lose() => _lost = true;

        void Check(bool needAcquired)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(Joystick));
            if (needAcquired && _lost) throw new SharpDXException(ResultCode.InputLost, "The controller is no longer attached.");
            if (needAcquired && !_acquired) throw new SharpDXException(ResultCode.NotAcquired, "The device is not acquired.");
        }

        public void Dispose()
        {
            _disposed = true;
            _acquired = false;
            lock (_controller.Gate) _controller.Opened.Remove((Joystick)this);
        }
    }
}
