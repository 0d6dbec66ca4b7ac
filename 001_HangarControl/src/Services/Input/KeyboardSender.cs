using System.Runtime.InteropServices;
using HangarControl.Services.ControlBindings;

namespace HangarControl.Services.Input;

/// <summary>
/// Sends keyboard chords ("Ctrl+Shift+G") to the focused window through SendInput: a tap, a press
/// held until its release, or a repeat of the main key while the modifiers stay down.
/// </summary>
public static class KeyboardSender
{
    private const int INPUT_KEYBOARD = 1;
    private const uint KEYEVENTF_KEYUP = 0x0002;

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT { public ushort wVk; public ushort wScan; public uint dwFlags; public uint time; public IntPtr dwExtraInfo; }

    [StructLayout(LayoutKind.Explicit, Size = 40)]
    private struct INPUT { [FieldOffset(0)] public int type; [FieldOffset(8)] public KEYBDINPUT ki; }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    private static readonly object Gate = new();
    // Keys this class pressed and has not yet released, so a stop can let them all go.
    private static readonly HashSet<int> Pressed = new();

    private static void Send(IEnumerable<(int vk, bool up)> keys)
    {
        var inputs = keys.Select(k => new INPUT
        {
            type = INPUT_KEYBOARD,
            ki = new KEYBDINPUT { wVk = (ushort)k.vk, dwFlags = k.up ? KEYEVENTF_KEYUP : 0 }
        }).ToArray();
        if (inputs.Length == 0) return;
        lock (Gate)
        {
            foreach (var k in keys) { if (k.up) Pressed.Remove(k.vk); else Pressed.Add(k.vk); }
            try { SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>()); }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }
    }

    /// <summary>Presses and releases the chord.</summary>
    public static void SendChord(string chord)
    {
        if (!SendKeyParser.TryParse(chord, out var mods, out var main)) return;
        Send(Down(mods, main).Concat(Up(mods, main)));
    }

    /// <summary>Presses the chord and leaves it down until <see cref="ReleaseChord"/>.</summary>
    public static void PressChord(string chord)
    {
        if (!SendKeyParser.TryParse(chord, out var mods, out var main)) return;
        Send(Down(mods, main));
    }

    /// <summary>Releases a chord pressed with <see cref="PressChord"/> (main key first).</summary>
    public static void ReleaseChord(string chord)
    {
        if (!SendKeyParser.TryParse(chord, out var mods, out var main)) return;
        Send(Up(mods, main));
    }

    /// <summary>Taps the main key of a held chord again (key auto-repeat); the modifiers stay down.</summary>
    public static void BumpMainKey(string chord)
    {
        if (!SendKeyParser.TryParse(chord, out _, out var main)) return;
        Send(new[] { (main, false), (main, true) });
    }

    /// <summary>Holds the modifiers down, taps the main key, then lets the modifiers go.</summary>
    public static void PressModsAndTapMain(string chord) => SendChord(chord);

    /// <summary>Releases every key this class pressed and has not released.</summary>
    public static void ReleaseAllPressed()
    {
        List<int> keys;
        lock (Gate) keys = Pressed.ToList();
        Send(keys.Select(k => (k, true)));
    }

    /// <summary>Releases Ctrl, Shift, Alt and Win whoever pressed them.</summary>
    public static void ReleaseAllModifiers() =>
        Send(new[] { SendKeyParser.VK_CONTROL, SendKeyParser.VK_SHIFT, SendKeyParser.VK_MENU, SendKeyParser.VK_LWIN }.Select(k => (k, true)));

    private static IEnumerable<(int, bool)> Down(List<int> mods, int main) => mods.Select(m => (m, false)).Append((main, false));
    private static IEnumerable<(int, bool)> Up(List<int> mods, int main) => new[] { (main, true) }.Concat(Enumerable.Reverse(mods).Select(m => (m, true)));
}
