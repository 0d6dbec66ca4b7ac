/*
 * Turns binding mouse actions into Win32 SendInput calls. Press, Release and Click send a button's
 * down or up flag, with an X-button number for Back and Forward, or send one wheel notch. FeedAxis
 * turns repeated axis readings into relative pointer moves, keeping per-key state between calls.
 * Every path ends in Send, which ignores a missing user32 or SendInput entry point.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;

namespace HangarControl.Services.ControlBindings;

/// <summary>
/// Mouse output for bindings: button presses and releases, wheel steps, and pointer movement fed
/// from an axis. Goes through SendInput; where it is missing nothing is sent.
/// </summary>
public static class MouseOutputService
{
    private const uint MOVE = 0x0001, LEFTDOWN = 0x0002, LEFTUP = 0x0004, RIGHTDOWN = 0x0008, RIGHTUP = 0x0010,
        MIDDLEDOWN = 0x0020, MIDDLEUP = 0x0040, XDOWN = 0x0080, XUP = 0x0100, WHEEL = 0x0800;
    private const int WHEEL_DELTA = 120, XBUTTON1 = 1, XBUTTON2 = 2;

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT { public int dx; public int dy; public int mouseData; public uint dwFlags; public uint time; public IntPtr dwExtraInfo; }

    [StructLayout(LayoutKind.Explicit, Size = 40)]
    private struct INPUT { [FieldOffset(0)] public int type; [FieldOffset(8)] public MOUSEINPUT mi; }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    // Last feed time and the fraction of a pixel not yet sent, per fed axis.
    private static readonly ConcurrentDictionary<string, (long ticks, double carry)> Feeds = new();

    public static string Describe(ButtonBindingStore.MouseActionKind kind) => kind switch
    {
        ButtonBindingStore.MouseActionKind.LeftButton => "Left Button",
        ButtonBindingStore.MouseActionKind.RightButton => "Right Button",
        ButtonBindingStore.MouseActionKind.MiddleButton => "Middle Button",
        ButtonBindingStore.MouseActionKind.BackButton => "Back Button",
        ButtonBindingStore.MouseActionKind.ForwardButton => "Forward Button",
        ButtonBindingStore.MouseActionKind.ScrollUp => "Scroll Up",
        ButtonBindingStore.MouseActionKind.ScrollDown => "Scroll Down",
        ButtonBindingStore.MouseActionKind.MoveX => "Move X",
        ButtonBindingStore.MouseActionKind.MoveY => "Move Y",
        _ => kind.ToString()
    };

    /// <summary>
    /// Relies on the enum's declared order: every kind at or before ForwardButton counts as a
    /// button, so a kind declared there would reach the X-button default of Flags.
    /// </summary>
    public static bool IsButton(ButtonBindingStore.MouseActionKind kind) => kind <= ButtonBindingStore.MouseActionKind.ForwardButton;

    public static bool IsMove(ButtonBindingStore.MouseActionKind kind) =>
        kind is ButtonBindingStore.MouseActionKind.MoveX or ButtonBindingStore.MouseActionKind.MoveY;

    /// <summary>Presses a button (or turns the wheel one step); other kinds do nothing.</summary>
    public static void Press(ButtonBindingStore.MouseActionKind kind)
    {
        // One wheel notch per press, WHEEL_DELTA up and its negative down; Release sends nothing
        // for the scroll kinds.
        if (kind == ButtonBindingStore.MouseActionKind.ScrollUp) Send(WHEEL, WHEEL_DELTA);
        else if (kind == ButtonBindingStore.MouseActionKind.ScrollDown) Send(WHEEL, -WHEEL_DELTA);
        else if (IsButton(kind)) Send(Flags(kind, down: true), XData(kind));
    }

    public static void Release(ButtonBindingStore.MouseActionKind kind)
    {
        if (IsButton(kind)) Send(Flags(kind, down: false), XData(kind));
    }

    public static void Click(ButtonBindingStore.MouseActionKind kind)
    {
        Press(kind);
        Release(kind);
    }

    /// <summary>
    /// Moves the pointer from an axis position (pct 0..100, centre 50). Outside the dead zone the
    /// speed grows with the deflection: full deflection moves Speed × 20 pixels a second.
    /// </summary>
    public static void FeedAxis(string key, ButtonBindingStore.MouseActionKind kind, double pct, bool invert, double deadZonePct, double speed)
    {
        long now = Stopwatch.GetTimestamp();
        // A key seen for the first time starts at now, so its first call has zero elapsed time and
        // only records the timestamp.
        var last = Feeds.TryGetValue(key, out var f) ? f : (ticks: now, carry: 0.0);
        // Gaps longer than a quarter second count as 0.25 s, so a pause between feeds does not
        // turn into one large jump.
        double seconds = Math.Min(0.25, (now - last.ticks) / (double)Stopwatch.Frequency);
        double d = Math.Clamp((pct - 50.0) / 50.0, -1, 1) * (invert ? -1 : 1);
        double dz = Math.Clamp(deadZonePct, 0, 99) / 100.0;
        // Example: pct 75 with a dead zone of 10 and no invert gives d 0.5, dz 0.1 and eff
        // (0.5-0.1)/0.9 ≈ 0.444. The rescaling makes eff start at 0 at the dead-zone edge and
        // reach 1 at full deflection.
        double eff = Math.Abs(d) <= dz ? 0 : Math.Sign(d) * (Math.Abs(d) - dz) / (1 - dz);
        // Continuing with speed 5 and 0.1 s elapsed, the move is 0.444×5×20×0.1 ≈ 4.44 pixels: 4
        // are sent and 0.44 is kept. Inside the dead zone the carry is dropped, so leftovers
        // cannot drift the pointer.
        double move = eff * speed * 20 * seconds + (eff == 0 ? 0 : last.carry);
        // Truncation is toward zero, so a move of −2.7 sends −2 and carries −0.7.
        int px = (int)Math.Truncate(move);
        Feeds[key] = (now, move - px);
        if (px == 0) return;
        if (kind == ButtonBindingStore.MouseActionKind.MoveX) Send(MOVE, 0, px, 0);
        else if (kind == ButtonBindingStore.MouseActionKind.MoveY) Send(MOVE, 0, 0, px);
    }

    private static uint Flags(ButtonBindingStore.MouseActionKind kind, bool down) => kind switch
    {
        ButtonBindingStore.MouseActionKind.LeftButton => down ? LEFTDOWN : LEFTUP,
        ButtonBindingStore.MouseActionKind.RightButton => down ? RIGHTDOWN : RIGHTUP,
        ButtonBindingStore.MouseActionKind.MiddleButton => down ? MIDDLEDOWN : MIDDLEUP,
        _ => down ? XDOWN : XUP
    };

    private static int XData(ButtonBindingStore.MouseActionKind kind) =>
        kind == ButtonBindingStore.MouseActionKind.BackButton ? XBUTTON1 : kind == ButtonBindingStore.MouseActionKind.ForwardButton ? XBUTTON2 : 0;

    private static void Send(uint flags, int data, int dx = 0, int dy = 0)
    {
        // Type 0 marks a mouse input. With MOVE but no absolute flag, dx and dy are relative pixel
        // offsets.
        var input = new[] { new INPUT { type = 0, mi = new MOUSEINPUT { dx = dx, dy = dy, mouseData = data, dwFlags = flags } } };
        try { SendInput(1, input, Marshal.SizeOf<INPUT>()); }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }
}
