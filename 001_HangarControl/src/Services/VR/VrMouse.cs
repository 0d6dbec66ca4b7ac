using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading;

namespace HangarControl.Services.VR;

// Lends the desktop mouse to a VR panel. While grabbed, a low-level mouse hook keeps the moves,
// buttons and wheel away from Windows and the sim, moves a cursor over the panel instead (the VR
// layer draws it) and passes presses and the wheel on to the panel's tab as mouse events.
// Toggle grabs and lets go; Release lets go with a reason the tab shows.
public sealed class VrMouse : IDisposable
{
    // What the mouse drives: the panel's frame size in pixels, where its mouse events go, and
    // how the cursor is shown (x, y, on).
    public sealed record Target(int W, int H, Func<JsonObject, Task> Send, Action<double, double, bool> SetCursor);

    private readonly Func<Target?> _targetProvider;
    private readonly object _gate = new();
    private Thread? _thread;
    private uint _threadId;
    private Target? _target;
    private double _x, _y;
    private bool _leftDown;
    // Kept in a field so the collector leaves the delegate the hook calls alone.
    private HookProc? _proc;

    // (grabbed, note): the note says why the mouse was let go, or is null.
    public event Action<bool, string?>? Changed;

    public VrMouse(Func<Target?> targetProvider) => _targetProvider = targetProvider;

    public bool Grabbed { get { lock (_gate) return _target != null; } }

    public void Toggle()
    {
        if (Grabbed) { Release(null); return; }
        var t = _targetProvider();
        if (t == null)
        {
            Changed?.Invoke(false, "No VR panel is shown that can take the mouse.");
            return;
        }
        lock (_gate)
        {
            _target = t;
            _x = t.W / 2.0; _y = t.H / 2.0;
            _leftDown = false;
            _thread = new Thread(HookLoop) { IsBackground = true, Name = "HangarControl VR mouse" };
            _thread.Start();
        }
        t.SetCursor(_x, _y, true);
        Changed?.Invoke(true, null);
    }

    public void Release(string? note)
    {
        Target? t;
        lock (_gate)
        {
            t = _target;
            if (t == null) return;
            _target = null;
            if (_threadId != 0) PostThreadMessage(_threadId, WM_QUIT, IntPtr.Zero, IntPtr.Zero);
            _threadId = 0;
        }
        try
        {
            if (_leftDown) _ = t.Send(Json("mouseReleased", "left", 0, 1));
            t.SetCursor(_x, _y, false);
        }
        catch { /* the panel may already be gone */ }
        Changed?.Invoke(false, note);
    }

    public void Dispose() => Release(null);

    // The hook lives on its own thread, which must pump messages for Windows to call it.
    private void HookLoop()
    {
        _proc = HookCallback;
        IntPtr hook = SetWindowsHookEx(WH_MOUSE_LL, _proc, GetModuleHandle(null), 0);
        lock (_gate)
        {
            if (_target == null) { if (hook != IntPtr.Zero) UnhookWindowsHookEx(hook); return; }
            _threadId = GetCurrentThreadId();
        }
        if (hook == IntPtr.Zero)
        {
            Release("The mouse could not be taken over (" + Marshal.GetLastWin32Error() + ").");
            return;
        }
        while (GetMessage(out var msg, IntPtr.Zero, 0, 0) > 0)
        {
            TranslateMessage(ref msg);
            DispatchMessage(ref msg);
        }
        UnhookWindowsHookEx(hook);
    }

    private IntPtr HookCallback(int code, IntPtr wParam, IntPtr lParam)
    {
        Target? t;
        lock (_gate) t = _target;
        if (code < 0 || t == null) return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
        var data = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
        try
        {
            switch ((int)wParam)
            {
                case WM_MOUSEMOVE:
                    // The real cursor never moves while grabbed, so the distance from it is the move.
                    GetCursorPos(out var cur);
                    _x = Math.Clamp(_x + data.pt.X - cur.X, 0, t.W - 1);
                    _y = Math.Clamp(_y + data.pt.Y - cur.Y, 0, t.H - 1);
                    t.SetCursor(_x, _y, true);
                    _ = t.Send(Json("mouseMoved", _leftDown ? "left" : "none", _leftDown ? 1 : 0, 0));
                    break;
                case WM_LBUTTONDOWN:
                    _leftDown = true;
                    _ = t.Send(Json("mousePressed", "left", 1, 1));
                    break;
                case WM_LBUTTONUP:
                    _leftDown = false;
                    _ = t.Send(Json("mouseReleased", "left", 0, 1));
                    break;
                case WM_MOUSEWHEEL:
                    // One notch (120) scrolls 100 pixels, wheel up scrolling up.
                    short delta = (short)((data.mouseData >> 16) & 0xFFFF);
                    var wheel = Json("mouseWheel", "none", _leftDown ? 1 : 0, 0);
                    wheel["deltaX"] = 0;
                    wheel["deltaY"] = -delta / 120.0 * 100.0;
                    _ = t.Send(wheel);
                    break;
            }
        }
        catch { /* a failed send must not stall the system's mouse */ }
        // Swallowed: nothing below sees the mouse while it is lent to the panel.
        return (IntPtr)1;
    }

    private JsonObject Json(string type, string button, int buttons, int clickCount)
    {
        var j = new JsonObject
        {
            ["type"] = type,
            ["x"] = Math.Round(_x, 1),
            ["y"] = Math.Round(_y, 1),
            ["button"] = button,
            ["buttons"] = buttons,
            ["pointerType"] = "mouse",
        };
        if (clickCount > 0) j["clickCount"] = clickCount;
        return j;
    }

    private const int WH_MOUSE_LL = 14;
    private const int WM_QUIT = 0x0012;
    private const int WM_MOUSEMOVE = 0x0200;
    private const int WM_LBUTTONDOWN = 0x0201;
    private const int WM_LBUTTONUP = 0x0202;
    private const int WM_MOUSEWHEEL = 0x020A;

    private delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSLLHOOKSTRUCT { public POINT pt; public uint mouseData, flags, time; public IntPtr dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam, lParam; public uint time; public POINT pt; }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hhk);
    [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] private static extern int GetMessage(out MSG lpMsg, IntPtr hWnd, uint min, uint max);
    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref MSG lpMsg);
    [DllImport("user32.dll")] private static extern IntPtr DispatchMessage(ref MSG lpMsg);
    [DllImport("user32.dll")] private static extern bool PostThreadMessage(uint threadId, int msg, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandle(string? name);
}
