using HangarControl.Models;

namespace HangarControl.Services.ControlBindings
{
    /// <summary>
    /// App-wide (non-persisted) holder for a button binding being copied from or prepared to be pasted into
    /// another device/controller. Copies of the persisted <see cref="ButtonBindingStore.ButtonBinding"/>;
    /// cleared when the application closes.
    /// </summary>
    public static class ButtonBindingClipboard
    {
        /// <summary>
        /// Only private clones are stored and handed out, so callers never share this instance.
        /// </summary>
        private static ButtonBindingStore.ButtonBinding? _copied;

        public static bool HasBinding => _copied != null;

        public static void Copy(ButtonBindingStore.ButtonBinding? source)
        {
            // A null source leaves any earlier copy in place.
            if (source == null)
            {
                return;
            }

            // A JSON round-trip gives a fully independent copy.
            var clone = Clone(source);
            // A failed clone also keeps the earlier copy.
            if (clone != null)
            {
                _copied = clone;
            }
        }

        /// <summary>A fresh copy of the clipboard contents, with <see cref="ButtonBindingStore.ButtonBinding.ButtonIndex"/> retargeted.</summary>
        public static ButtonBindingStore.ButtonBinding? CloneFor(int targetButtonIndex)
        {
            if (_copied == null)
            {
                return null;
            }

            // Cloned on each call so that repeated pastes never share state.
            var b = Clone(_copied);
            if (b == null)
            {
                return null;
            }

            // Only the index is retargeted; every other field stays as copied.
            b.ButtonIndex = targetButtonIndex;
            // Paste un-cleared: pasting is the explicit "use this on that button" gesture.
            b.Cleared = false;
            return b;
        }

        private static ButtonBindingStore.ButtonBinding? Clone(ButtonBindingStore.ButtonBinding source)
        {
            var json = System.Text.Json.JsonSerializer.Serialize(source);
            return System.Text.Json.JsonSerializer.Deserialize<ButtonBindingStore.ButtonBinding>(json);
        }
    }
}
