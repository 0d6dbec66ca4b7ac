using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SharpDX.DirectInput;

namespace HangarControl.Services.Hardware
{
    /// <summary>
    /// Reads true analog trigger positions from XInput gamepads (Xbox controllers)
    /// by calling XInput directly.
    /// </summary>
    internal static class XInputTriggers
    {
        public const string LeftLabel  = "LT";
        public const string RightLabel = "RT";

        /// <summary>
        /// Field order and sizes must match the native XInput layout, or the trigger bytes are read
        /// from the wrong offsets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct XINPUT_GAMEPAD
        {
            public ushort wButtons;
            public byte   bLeftTrigger;
            public byte   bRightTrigger;
            public short  sThumbLX;
            public short  sThumbLY;
            public short  sThumbRX;
            public short  sThumbRY;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct XINPUT_STATE
        {
            public uint           dwPacketNumber;
            public XINPUT_GAMEPAD Gamepad;
        }

        // Preferred XInput library.
        [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
        private static extern uint XInputGetState14(uint dwUserIndex, out XINPUT_STATE pState);

        // Fallback when xinput1_4.dll is missing.
        [DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetState")]
        private static extern uint XInputGetState910(uint dwUserIndex, out XINPUT_STATE pState);

        private const int MaxSlots = 4;
        private const uint ErrorSuccess = 0;

        // 0 = unknown, 1 = use xinput1_4.dll, 2 = fell back to xinput9_1_0.dll, -1 = neither.
        private static int s_dll;

        /// <summary>
        /// s_dll only moves forward: 0 or 1 tries xinput1_4, a missing DLL or entry point moves to
        /// 2, and a second failure moves to -1, after which every call returns false without
        /// touching native code.
        /// </summary>
        private static bool TryGetState(int slot, out XINPUT_STATE state)
        {
            state = default;
            try
            {
                if (s_dll == 0 || s_dll == 1)
                {
                    try
                    {
                        uint rc = XInputGetState14((uint)slot, out state);
                        // The library loaded, so it is kept even when rc is nonzero; a nonzero
                        // code here just means the slot has no controller.
                        s_dll = 1;
                        return rc == ErrorSuccess;
                    }
                    catch (DllNotFoundException)
                    {
                        s_dll = 2;
                    }
                    catch (EntryPointNotFoundException)
                    {
                        s_dll = 2;
                    }
                }

                if (s_dll == 2)
                {
                    try
                    {
                        uint rc = XInputGetState910((uint)slot, out state);
                        return rc == ErrorSuccess;
                    }
                    catch (DllNotFoundException)
                    {
                        s_dll = -1;
                    }
                    catch (EntryPointNotFoundException)
                    {
                        s_dll = -1;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        public static bool IsXInputDevice(string? interfacePath)
        {
            // An "IG_" marker anywhere in the interface path counts as XInput; a null or empty
            // path never does.
            return !string.IsNullOrEmpty(interfacePath) &&
                   interfacePath.IndexOf("IG_", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Resolve which XInput slot (0-3) belongs to the given DirectInput
        /// device instance, by matching connection order: the Nth connected
        /// XInput slot corresponds to the Nth connected XInput-detected
        /// gamepad in enumeration order. Returns -1 when no XInput
        /// controller is connected.
        /// </summary>
        public static int ResolveSlot(DirectInput di, Guid instanceId)
        {
            var connected = new List<int>(MaxSlots);
            for (int slot = 0; slot < MaxSlots; slot++)
            {
                if (TryGetState(slot, out _)) connected.Add(slot);
            }

            if (connected.Count == 0)
                return -1;
            if (connected.Count == 1)
                return connected[0]; // only one XInput pad — no enumeration needed

            // Walk the XInput-typed gamepads in the same order the OS
            // enumerator returns them, and find the instance's position.
            int targetIndex = -1;
            int counter = 0;
            try
            {
                // A gamepad whose interface path cannot be read is skipped and not counted, which
                // shifts the positions of the pads after it.
                foreach (var g in di.GetDevices(DeviceClass.GameControl, DeviceEnumerationFlags.AttachedOnly))
                {
                    if (g.Type != DeviceType.Gamepad) continue;

                    string? path = null;
                    try
                    {
                        using var device = new Joystick(di, g.InstanceGuid);
                        path = device.Properties.InterfacePath;
                    }
                    catch { }

                    if (!IsXInputDevice(path)) continue;

                    if (g.InstanceGuid == instanceId)
                    {
                        targetIndex = counter;
                        break;
                    }
                    counter++;
                }
            }
            catch { }

            // The instance was not found among XInput gamepads, so the first connected slot is
            // used.
            if (targetIndex < 0)
                return connected[0]; // best effort: first connected slot

            // When more XInput gamepads are enumerated than slots are connected, the position is
            // clamped to the last connected slot.
            return targetIndex < connected.Count ? connected[targetIndex] : connected[^1];
        }

        /// <summary>
        /// Read both trigger axes from the given slot, scaled to the same
        /// 0..65535 full-range DirectInput axes report. Returns false if the
        /// slot has no controller.
        /// </summary>
        public static bool TryRead(int slot, out int left, out int right)
        {
            left = 0;
            right = 0;
            // Rejects -1 from ResolveSlot and any slot above 3 before calling XInput.
            if (slot < 0 || slot >= MaxSlots) return false;
            if (!TryGetState(slot, out var state)) return false;

            // Multiplying by 257 maps the byte exactly onto full scale: 0 -> 0, 128 -> 32896, 255
            // -> 65535.
            left  = state.Gamepad.bLeftTrigger  * 257; // 0..255 -> 0..65535
            right = state.Gamepad.bRightTrigger * 257;
            return true;
        }
    }
}
