using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace HangarControl.Helpers
{
    /// <summary>
    /// Picks the right window to use as the owner for a modal dialog.
    ///
    /// A modal window needs an owner so it appears in front of (and blocks) the
    /// window that launched it. For most callers that is simply the main window.
    /// But some modals - notably the function-bank picker - are launched from a
    /// profile editor that is itself a child/dialog window. A dialog owned by the
    /// main window then appears BEHIND the child editor, behind the main window,
    /// and is effectively lost behind every other app.
    ///
    /// So: if the app is in a (nested) modal state, owner the dialog to the modal
    /// window that is enabled for input - which in a standard .NET WPF modal chain
    /// (main -> editor -> picker) is the previously shown modal, i.e. the editor.
    /// When nothing is modal, this falls back to the main window exactly as before.
    /// </summary>
    internal static class DialogOwner
    {
        /// <summary>
        /// Win32 IsWindowEnabled reports false for windows that a modal loop has disabled, which is
        /// how the active dialog is told apart from its blocked ancestors.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool IsWindowEnabled(nint hWnd);

        /// <summary>
        /// Null when there is no Application; otherwise may still be null if MainWindow is unset.
        /// </summary>
        public static Window Top()
        {
            var app = Application.Current;
            if (app == null)
            {
                return null;
            }

            var main = app.MainWindow;

            try
            {
                if (!ComponentDispatcher.IsThreadModal)
                {
                    // No modal window anywhere - preserve existing behaviour.
                    return main;
                }

                // The modal chain is main -> ... -> (possibly nested child) dialog.
                // In a standard modal chain only the topmost modal dialog is
                // enabled for input; its ancestors are disabled. So the enabled
                // child-owned modal window is exactly the dialog that opened this
                // one (the profile editor when the picker is opened from it), and
                // it is what the new dialog must be owned by to stay on top.
                Window modalChild = null;
                foreach (Window w in app.Windows)
                {
                    // Owner-less windows are skipped, so a top-level window other than main is
                    // never chosen; hidden or unloaded windows cannot show a dialog in front.
                    if (w == main || w.Owner == null || !w.IsLoaded || !w.IsVisible)
                    {
                        continue;
                    }
                    // Handle stays zero until the window's HWND exists; such windows are skipped.
                    var hWnd = new WindowInteropHelper(w).Handle;
                    if (hWnd != nint.Zero && IsWindowEnabled(hWnd))
                    {
                        // No break: if several owned windows are enabled, the last one in
                        // Application.Windows order wins.
                        modalChild = w;
                    }
                }

                return modalChild ?? main;
            }
            catch
            {
                // Any failure during the scan falls back to the main window.
                return main;
            }
        }
    }
}
