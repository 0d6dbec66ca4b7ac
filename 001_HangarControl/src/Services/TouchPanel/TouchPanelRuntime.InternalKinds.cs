/*
 * Private helper types for the touch panel runtime: a press classification plus two small value
 * structs, one for touch event fields and one pairing a device id with a token.
 */
using System;
using System.Runtime.InteropServices;

namespace HangarControl.Services.TouchPanel;

public sealed partial class TouchPanelRuntime : IDisposable
{
    // ------------------------------------------------------------------
    // Internal kinds
    // ------------------------------------------------------------------

    private enum PressKind
    {
        Short, Long, Hold, Release, DoubleTap
    }

    /// <summary>
    /// Auto layout lets the runtime reorder fields, so this struct cannot be marshalled to native
    /// code.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct PendingTouch
    {
        public string? devStr;
        public int buttonIndex;
        public bool isDown;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct UsbEmKey
    {
        public string deviceId;
        public string token;
    }
}
