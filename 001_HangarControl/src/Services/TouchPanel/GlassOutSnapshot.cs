using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace HangarControl.Services.TouchPanel
{
    /// <summary>
    /// One-shot snapshot of a GlassOut panel's current frame as a WPF bitmap.
    ///
    /// Connects to the engine's WebSocket, subscribes to the panel at a low rate, waits for the
    /// first image frame that arrives, decodes it and closes the connection. Returns null on
    /// timeout, close or error so the caller can keep whatever bitmap it already had.
    /// </summary>
    public static class GlassOutSnapshot
    {
        /// <summary>
        /// Returns null without connecting when the URL has no /panel/{id} part. The timeout covers
        /// connecting, the subscribe and every receive together.
        /// </summary>
        public static async Task<BitmapSource?> CaptureAsync(string viewerUrl, TimeSpan timeout)
        {
            if (!TryParse(viewerUrl, out var wsUri, out string panelId))
                return null;

            using var cts = new CancellationTokenSource(timeout);
            try
            {
                using var ws = new ClientWebSocket();
                await ws.ConnectAsync(wsUri, cts.Token).ConfigureAwait(false);

                // fps=10 is plenty — only one frame is used and the connection is closed immediately
                // after, so a low rate keeps the engine doing minimal extra capture work for this
                // throwaway subscriber.
                string subscribeJson = JsonSerializer.Serialize(new { type = "subscribe.panel", panelId, targetFps = 10 });
                // The payload is built once, e.g.
                // {"type":"subscribe.panel","panelId":"abc","targetFps":10}, and is sent at most
                // once.
                byte[] subscribeBytes = Encoding.UTF8.GetBytes(subscribeJson);

                // Accumulate each message until EndOfMessage, then classify it: the first text
                // message from the engine triggers the subscribe; binary messages carry frames.
                var recvBuf = new byte[64 * 1024];
                using var msg = new MemoryStream();
                bool subscribed = false;

                while (!cts.IsCancellationRequested)
                {
                    // msg is reset per message, so a frame never carries bytes from the previous
                    // message.
                    msg.SetLength(0);
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await ws.ReceiveAsync(new ArraySegment<byte>(recvBuf), cts.Token).ConfigureAwait(false);
                        if (result.MessageType == WebSocketMessageType.Close)
                            return null;
                        msg.Write(recvBuf, 0, result.Count);
                    }
                    while (!result.EndOfMessage);

                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        // Only the first text message triggers the subscribe. Later text messages
                        // are read and discarded.
                        if (!subscribed)
                        {
                            await ws.SendAsync(new ArraySegment<byte>(subscribeBytes), WebSocketMessageType.Text, true, cts.Token).ConfigureAwait(false);
                            subscribed = true;
                        }
                        continue;
                    }

                    if (result.MessageType != WebSocketMessageType.Binary)
                        continue;

                    // Binary frame layout: [u8 idLen][idLen bytes panel id][16-byte header field][JPEG bytes].
                    byte[] bin = msg.ToArray();
                    if (bin.Length < 1)
                        continue;
                    int idLen = bin[0];
                    // Example: idLen 5 gives a JPEG offset of 1 + 5 + 16 = 22, so a message of 22
                    // bytes or fewer holds no image and is skipped. idLen is one byte, so it is at
                    // most 255.
                    int jpegOffset = 1 + idLen + 16;
                    if (bin.Length <= jpegOffset)
                        continue;

                    // The first frame long enough to hold image bytes ends the capture, even if it
                    // fails to decode and this returns null.
                    var snapshot = DecodeJpeg(bin, jpegOffset, bin.Length - jpegOffset);
                    // Close as soon as the first image frame has arrived.
                    try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", cts.Token).ConfigureAwait(false); }
                    catch { /* best-effort; we already have what we came for */ }
                    return snapshot;
                }
            }
            catch
            {
                // Timeout or socket error — the caller keeps whatever bitmap it already had.
            }
            return null;
        }

        private static BitmapSource? DecodeJpeg(byte[] data, int offset, int count)
        {
            try
            {
                using var stream = new MemoryStream(data, offset, count, writable: false);
                // OnLoad decodes all pixels now, so the frame does not depend on the stream that
                // is disposed when this method returns.
                var decoder = new JpegBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                if (decoder.Frames.Count == 0)
                    return null;
                var frame = decoder.Frames[0];
                // Freeze so the bitmap can be used from other threads.
                frame.Freeze();
                return frame;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Derives the engine WebSocket endpoint and the panel id from a /panel/{id} viewer URL.
        /// </summary>
        private static bool TryParse(string viewerUrl, out Uri wsUri, out string panelId)
        {
            wsUri = null!;
            panelId = "";
            try
            {
                var uri = new Uri(viewerUrl);
                string path = uri.AbsolutePath.TrimEnd('/');
                // The first "/panel/" wins, and everything after it, slashes included, becomes the
                // id. "/panel/abc/" yields "abc" because of the TrimEnd above.
                int idx = path.IndexOf("/panel/", StringComparison.OrdinalIgnoreCase);
                if (idx < 0)
                    return false;
                string id = path[(idx + "/panel/".Length)..];
                if (string.IsNullOrEmpty(id))
                    return false;
                panelId = Uri.UnescapeDataString(id);

                // Only the scheme, host and port of the viewer URL are reused. When the port was
                // omitted, uri.Port supplies the scheme default, 80 or 443.
                string wsScheme = uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) ? "wss" : "ws";
                wsUri = new Uri($"{wsScheme}://{uri.Host}:{uri.Port}/ws?name=HangarControl&appKey=hangarcontrol&connectionType=viewer");
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
