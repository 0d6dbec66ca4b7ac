using System;
using System.Net.WebSockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;

namespace HangarControl.Services.Remote
{
    /// <summary>
    /// Static pointer and keyboard state for a remote pilot's session.
    /// </summary>
    public static class RemotePointer
    {
        /// <summary>
        /// While true, every read below comes from the tracked remote state instead of local mouse
        /// and keyboard input.
        /// </summary>
        internal static bool      Active   { get; set; }
        /// <summary>
        /// Held in screen pixels and projected onto each element with PointFromScreen.
        /// </summary>
        internal static Point     ScreenPx { get; set; }
        internal static bool      LeftDown { get; set; }

        /// <summary>
        /// Drop-in for MouseEventArgs.GetPosition().
        /// When Active, projects the remote click onto the supplied element.
        /// </summary>
        public static Point GetPosition(MouseEventArgs e, IInputElement relativeTo)
        {
            // Only a Visual can be projected; any other element, or an inactive session, gets the
            // local event position.
            if (Active && relativeTo is System.Windows.Media.Visual v)
            {
                try
                {
                    // Fall back gracefully if PresentationSource isn't loaded yet.
                    var src = System.Windows.PresentationSource.FromVisual(v);
                    // PointFromScreen throws for a visual with no PresentationSource, so that
                    // case, and any other throw, falls through to the local position.
                    if (src != null)
                        return v.PointFromScreen(ScreenPx);
                }
                catch { /* ignored */ }
            }
            return e.GetPosition(relativeTo);
        }

        /// <summary>
        /// "Is the primary button currently held?" predicate.
        /// When Active, reads the tracked remote press state; otherwise
        /// the local mouse button state.
        ///
        /// Substitute for `e.LeftButton == MouseButtonState.Pressed` in
        /// any handler that participates in remote-driven clicks.
        /// </summary>
        public static bool IsLeftDown(MouseEventArgs e)
        {
            if (!Active)
                return e.LeftButton == System.Windows.Input.MouseButtonState.Pressed;
            return LeftDown;
        }

        /// <summary>
        /// Modifier-key state held by the remote pilot.
        /// Merged with the host's keyboard state via <see cref="Modifiers"/>.
        /// </summary>
        internal static ModifierKeys RemoteModifiers { get; set; }

        /// <summary>
        /// OR of the host's Keyboard.Modifiers with the remote pilot's
        /// held modifier keys.  Drop-in for any
        /// <c>Keyboard.Modifiers</c> read where a remote-pilot input
        /// needs to participate.
        /// </summary>
        public static ModifierKeys Modifiers =>
            System.Windows.Input.Keyboard.Modifiers | RemoteModifiers;

        /// <summary>
        /// Raised when a remote drag has ended.
        /// </summary>
        public static event Action? DragEnded;

        /// <summary>
        /// Wraps the DragEnded raise with a try/catch so an exception in
        /// a subscriber doesn't propagate to the caller.
        /// </summary>
        internal static void RaiseDragEnded()
        {
            // A throwing subscriber ends the invocation list, so later subscribers are skipped;
            // the caller never sees the exception.
            try { DragEnded?.Invoke(); }
            catch { /* ignored */ }
        }
    }
}
