using System.Security.Cryptography;
using System.Text;

namespace HangarControl.Services.Hardware;

/// <summary>
/// What a variable-capability device reports about itself; two configurations of the
/// same VID/PID give two signatures, so each keeps its own bindings.
/// </summary>
public sealed class DeviceCapabilitySignature
{
    public int VendorId { get; init; }
    public int ProductId { get; init; }
    public int ButtonCount { get; init; }
    public int AxisCount { get; init; }
    public int HatCount { get; init; }

    public string ToKey() => $"{VendorId:X4}:{ProductId:X4}:B{ButtonCount}A{AxisCount}H{HatCount}";
}

/// <summary>
/// Boards whose firmware lets the user change what one VID/PID publishes (button, axis and hat counts).
/// </summary>
public static class VariableCapabilityDevices
{
    private static readonly (int Vid, int Pid)[] Devices =
    {
        (0x2341, 0x8036), (0x2341, 0x8037), // Arduino Leonardo / Micro
        (0x16D0, 0x0E8A),                   // shared VID board (Knobster fallback)
        (0x1DD2, -1),                       // Leo Bodnar interface boards
        (0x1209, -1),                       // pid.codes open-hardware boards
    };

    public static bool IsVariableCapabilityDevice(HardwareId? id)
    {
        if (id == null) return false;
        foreach (var (vid, pid) in Devices)
            if (vid == id.VendorId && (pid < 0 || pid == id.ProductId)) return true;
        return false;
    }
}

/// <summary>
/// Devices whose button count the user sets in the maker's configuration tool, so the device
/// library's count is a floor, not a ceiling.
/// </summary>
public static class ConfigurableButtonCountDevices
{
    private static readonly int[] Vendors = { 0x231D /* VKB */, 0x3344 /* Virpil */ };

    public static bool HasUserDefinedButtonCount(HardwareId? id) => id != null && Array.IndexOf(Vendors, id.VendorId) >= 0;
}

public static class BindingKeyHelper
{
    /// <summary>
    /// Variable-capability devices bind by their signature; every other device by its instance GUID.
    /// </summary>
    public static Guid GetBindingKey(Guid instanceId, HardwareId? hardwareId, DeviceCapabilitySignature? signature)
    {
        if (signature != null && VariableCapabilityDevices.IsVariableCapabilityDevice(hardwareId))
            return GenerateGuidFromSignature(signature);
        return instanceId;
    }

    /// <summary>Same signature, same GUID (an MD5 of the signature key).</summary>
    public static Guid GenerateGuidFromSignature(DeviceCapabilitySignature signature)
        => new Guid(MD5.HashData(Encoding.UTF8.GetBytes(signature.ToKey())));
}

/// <summary>
/// One poll of a DirectInput device: axes (X, Y, Z, Rx, Ry, Rz, then sliders), buttons, POVs
/// (-1 = centred) and the buttons held suspiciously long.
/// </summary>
public sealed record DeviceSnapshot(int[] Axes, bool[] Buttons, int[] Povs, bool[] Suspect);
