// Stand-in for OpenMacroBoard.SDK and StreamDeckSharp (Elgato Stream Deck keypads over USB HID), which
// no package registry here serves. No Stream Deck is attached: enumeration returns none. Only the
// members the suite calls are here.
namespace OpenMacroBoard.SDK
{
    public class KeyEventArgs : EventArgs
    {
        public KeyEventArgs(int key, bool isDown) { Key = key; IsDown = isDown; }
        public int Key { get; }
        public bool IsDown { get; }
    }

    public class GridKeyLayout
    {
        public GridKeyLayout(int keySize) => KeySize = keySize;
        public int KeySize { get; }
    }

    public sealed class KeyBitmap
    {
        KeyBitmap(int width, int height, byte[] bgr24) { Width = width; Height = height; Data = bgr24; }
        public int Width { get; }
        public int Height { get; }
        public byte[] Data { get; }

        public static KeyBitmapFactory Create { get; } = new();

        public sealed class KeyBitmapFactory
        {
            public KeyBitmap FromBgr24Array(int width, int height, byte[] bitmapData)
            {
                if (bitmapData.Length != width * height * 3)
                    throw new ArgumentException("Bitmap data does not match width * height * 3 bytes.", nameof(bitmapData));
                return new KeyBitmap(width, height, bitmapData);
            }
        }
    }

    public interface IMacroBoard : IDisposable
    {
        event EventHandler<KeyEventArgs> KeyStateChanged;
        GridKeyLayout Keys { get; }
        void SetKeyBitmap(int keyId, KeyBitmap bitmapData);
        void SetBrightness(byte percent);
        void ClearKey(int keyId);
        void ClearKeys();
    }
}

namespace StreamDeckSharp
{
    using OpenMacroBoard.SDK;

    public interface IUsbHidHardware { }

    public interface IStreamDeckRefHandle
    {
        string DeviceName { get; }
        IMacroBoard Open();
    }

    public static class StreamDeck
    {
        /// <summary>No Stream Deck is attached, so none is found.</summary>
        public static IEnumerable<IStreamDeckRefHandle> EnumerateDevices(params IUsbHidHardware[] hardware) =>
            Enumerable.Empty<IStreamDeckRefHandle>();
    }
}
