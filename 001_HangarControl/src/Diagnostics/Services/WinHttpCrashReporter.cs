/*
 * Uploads one crash report file as a multipart/form-data HTTPS POST through native WinHTTP calls.
 * The upload runs on a thread-pool thread because every call here is synchronous.
 * SendCrashReportAsync reads the file and has BuildMultipartFormData wrap it with the machine
 * name, the OS version and GetAppVersion's result. It then walks the fixed WinHTTP order: open
 * session, connect, open request, set options, send headers, write body, receive response, query
 * status, drain body. Each step reports through the caller's log delegate, and any failure or
 * exception yields false instead of propagating. Handles are local to one call and closed in a
 * finally block, so calls share no state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace HangarControl.Diagnostics.Services
{
    /// <summary>
    /// Manual WinHTTP P/Invoke implementation for sending crash reports.
    /// </summary>
    public static class WinHttpCrashReporter
    {
        // WinHTTP constants
        private const int WINHTTP_ACCESS_TYPE_DEFAULT_PROXY = 0;
        /// <summary>
        /// Request flag that makes WinHttpOpenRequest use TLS, paired with the port 443 passed to
        /// WinHttpConnect.
        /// </summary>
        private const int WINHTTP_FLAG_SECURE = 0x00800000;
        private const int WINHTTP_OPTION_SECURE_PROTOCOLS = 84;
        private const int WINHTTP_FLAG_SECURE_PROTOCOL_TLS1 = 0x00000080;
        private const int WINHTTP_FLAG_SECURE_PROTOCOL_TLS1_1 = 0x00000200;
        private const int WINHTTP_FLAG_SECURE_PROTOCOL_TLS1_2 = 0x00000800;
        /// <summary>
        /// Combined with WINHTTP_QUERY_FLAG_NUMBER below, this asks WinHttpQueryHeaders for the
        /// status code as a 32-bit integer rather than text, which is why that import takes a ref
        /// int buffer.
        /// </summary>
        private const int WINHTTP_QUERY_STATUS_CODE = 19;
        private const int WINHTTP_QUERY_FLAG_NUMBER = 0x20000000;

        /// <summary>
        /// CharSet.Unicode binds the wide-character WinHTTP entry points, and SetLastError lets
        /// each failure branch read the error code with Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("winhttp.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr WinHttpOpen(string userAgent, int accessType, string? proxyName, string? proxyBypass, int flags);

        [DllImport("winhttp.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr WinHttpConnect(IntPtr session, string serverName, int serverPort, int reserved);

        [DllImport("winhttp.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr WinHttpOpenRequest(IntPtr connect, string verb, string? objectName, string? version, string? referrer, IntPtr acceptTypes, int flags);

        /// <summary>
        /// totalLength announces the full body size up front, so the body can follow in a separate
        /// WinHttpWriteData call.
        /// </summary>
        [DllImport("winhttp.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool WinHttpSendRequest(IntPtr request, string headers, int headersLength, IntPtr optional, int optionalLength, int totalLength, IntPtr context);

        [DllImport("winhttp.dll", SetLastError = true)]
        private static extern bool WinHttpWriteData(IntPtr request, byte[] buffer, int bufferLength, out int bytesWritten);

        [DllImport("winhttp.dll", SetLastError = true)]
        private static extern bool WinHttpReceiveResponse(IntPtr request, IntPtr reserved);

        [DllImport("winhttp.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool WinHttpQueryHeaders(IntPtr request, int infoLevel, string? name, ref int buffer, ref int bufferLength, IntPtr index);

        [DllImport("winhttp.dll", SetLastError = true)]
        private static extern bool WinHttpQueryDataAvailable(IntPtr request, out int bytesAvailable);

        [DllImport("winhttp.dll", SetLastError = true)]
        private static extern bool WinHttpReadData(IntPtr request, byte[] buffer, int bufferLength, out int bytesRead);

        [DllImport("winhttp.dll", SetLastError = true)]
        private static extern bool WinHttpCloseHandle(IntPtr handle);

        [DllImport("winhttp.dll", SetLastError = true)]
        private static extern bool WinHttpSetOption(IntPtr handle, int option, ref int value, int length);

        /// <summary>
        /// Send crash report to WordPress using native WinHTTP.
        /// </summary>
        public static async Task<bool> SendCrashReportAsync(string crashReportPath, Action<string> log)
        {
            // Task.Run moves the blocking WinHTTP calls off the caller's thread, and the lambda's
            // bool becomes the task result.
            return await Task.Run(() =>
            {
                // Handles start as zero so the finally block closes only those actually opened
                // before an early return or exception.
                IntPtr session = IntPtr.Zero;
                IntPtr connect = IntPtr.Zero;
                IntPtr request = IntPtr.Zero;

                try
                {
                    log("WinHTTP: Reading crash report file...");

                    // Read crash report file
                    if (!File.Exists(crashReportPath))
                    {
                        log($"ERROR: File not found: {crashReportPath}");
                        return false;
                    }

                    // The whole report is read into memory and becomes the crash_report part
                    // verbatim, with no size limit applied.
                    byte[] jsonData = File.ReadAllBytes(crashReportPath);
                    log($"WinHTTP: Read {jsonData.Length} bytes");

                    // Build multipart/form-data
                    string boundary = "----HangarControlBoundary" + Guid.NewGuid().ToString("N");
                    // The boundary ends in a fresh 32-hex-digit GUID, so it is very unlikely to
                    // appear inside the JSON it delimits. The same string must also go into the
                    // Content-Type header below.
                    byte[] multipartData = BuildMultipartFormData(
                        jsonData,
                        Path.GetFileName(crashReportPath),
                        Environment.MachineName,
                        Environment.OSVersion.ToString(),
                        GetAppVersion(),
                        boundary
                    );
                    log($"WinHTTP: Built multipart data ({multipartData.Length} bytes)");

                    // Initialize WinHTTP session
                    log("WinHTTP: Opening session...");
                    // Flags 0 opens the session in synchronous mode, so each later call blocks
                    // until it completes. The access type uses WinHTTP's configured default proxy.
                    session = WinHttpOpen("HangarControl/1.0", WINHTTP_ACCESS_TYPE_DEFAULT_PROXY, null, null, 0);
                    if (session == IntPtr.Zero)
                    {
                        log($"ERROR: WinHttpOpen failed: {Marshal.GetLastWin32Error()}");
                        return false;
                    }
                    log("WinHTTP: Session opened");

                    // Connect to server
                    log("WinHTTP: Connecting to crashreports.example...");
                    connect = WinHttpConnect(session, "crashreports.example", 443, 0);
                    if (connect == IntPtr.Zero)
                    {
                        log($"ERROR: WinHttpConnect failed: {Marshal.GetLastWin32Error()}");
                        return false;
                    }
                    log("WinHTTP: Connected");

                    // Open HTTPS request
                    log("WinHTTP: Opening request...");
                    // Null version and referrer take WinHTTP's defaults, and IntPtr.Zero sends no
                    // Accept types. WINHTTP_FLAG_SECURE makes this an HTTPS request.
                    request = WinHttpOpenRequest(connect, "POST", "/wp-json/hangarcontrol/v1/crash-report", null, null, IntPtr.Zero, WINHTTP_FLAG_SECURE);
                    if (request == IntPtr.Zero)
                    {
                        log($"ERROR: WinHttpOpenRequest failed: {Marshal.GetLastWin32Error()}");
                        return false;
                    }
                    log("WinHTTP: Request opened");

                    // Allow TLS 1.0, 1.1, 1.2
                    log("WinHTTP: Setting TLS protocols...");
                    int protocols = WINHTTP_FLAG_SECURE_PROTOCOL_TLS1 | WINHTTP_FLAG_SECURE_PROTOCOL_TLS1_1 | WINHTTP_FLAG_SECURE_PROTOCOL_TLS1_2;
                    // A failure here only logs a warning, and the request goes on with the
                    // protocols WinHTTP would use otherwise.
                    if (!WinHttpSetOption(request, WINHTTP_OPTION_SECURE_PROTOCOLS, ref protocols, sizeof(int)))
                    {
                        log($"WARNING: Failed to set TLS protocols: {Marshal.GetLastWin32Error()}");
                    }
                    else
                    {
                        log("WinHTTP: TLS protocols configured (1.0, 1.1, 1.2)");
                    }

                    // Set headers
                    string headers = $"Content-Type: multipart/form-data; boundary={boundary}";

                    // Send request
                    log("WinHTTP: Sending request headers...");
                    // A header length of -1 tells WinHTTP the header string is null-terminated and
                    // to measure it itself. No optional data goes with the headers. The last
                    // length promises multipartData.Length body bytes, which the write below must
                    // supply.
                    if (!WinHttpSendRequest(request, headers, -1, IntPtr.Zero, 0, multipartData.Length, IntPtr.Zero))
                    {
                        int error = Marshal.GetLastWin32Error();
                        log($"ERROR: WinHttpSendRequest failed: {error} (0x{error:X})");
                        return false;
                    }
                    log("WinHTTP: Request headers sent");

                    // Write data
                    log("WinHTTP: Writing request body...");
                    // One write sends the whole body; bytesWritten is only logged, not compared
                    // with the length.
                    if (!WinHttpWriteData(request, multipartData, multipartData.Length, out int bytesWritten))
                    {
                        int error = Marshal.GetLastWin32Error();
                        log($"ERROR: WinHttpWriteData failed: {error} (0x{error:X})");
                        return false;
                    }
                    log($"WinHTTP: Wrote {bytesWritten} bytes");

                    // Receive response
                    log("WinHTTP: Receiving response...");
                    // This call must follow the write: it completes the request and waits for the
                    // status line and headers. Only a 2xx status code leads to a true result.
                    if (!WinHttpReceiveResponse(request, IntPtr.Zero))
                    {
                        int error = Marshal.GetLastWin32Error();
                        log($"ERROR: WinHttpReceiveResponse failed: {error} (0x{error:X})");
                        return false;
                    }
                    log("WinHTTP: Response received");

                    // statusSize is the buffer size in bytes: four, for the int that receives the
                    // numeric status.
                    int statusCode = 0;
                    int statusSize = sizeof(int);
                    if (!WinHttpQueryHeaders(request, WINHTTP_QUERY_STATUS_CODE | WINHTTP_QUERY_FLAG_NUMBER, null, ref statusCode, ref statusSize, IntPtr.Zero))
                    {
                        int error = Marshal.GetLastWin32Error();
                        log($"ERROR: WinHttpQueryHeaders failed: {error} (0x{error:X})");
                        return false;
                    }

                    // Read response body
                    var responseBodyBuilder = new StringBuilder();
                    // Drains the response body chunk by chunk until no data is reported or the
                    // query fails. The body is used only for the log line; the status code alone
                    // decides the result.
                    while (true)
                    {
                        if (!WinHttpQueryDataAvailable(request, out int bytesAvailable) || bytesAvailable == 0)
                            break;

                        // Each buffer is sized to the bytes reported available, and a failed read
                        // appends nothing for that chunk.
                        byte[] buffer = new byte[bytesAvailable];
                        if (WinHttpReadData(request, buffer, bytesAvailable, out int bytesRead))
                        {
                            responseBodyBuilder.Append(Encoding.UTF8.GetString(buffer, 0, bytesRead));
                        }
                    }

                    string responseBody = responseBodyBuilder.ToString();
                    // At most the first 200 characters of the body are logged, and an empty body
                    // logs an empty string.
                    log($"WinHTTP: Response: {responseBody.Substring(0, Math.Min(200, responseBody.Length))}");
                    if (statusCode < 200 || statusCode >= 300)
                    {
                        log($"ERROR: Server returned status {statusCode}");
                        return false;
                    }
                    log($"✅ SUCCESS: Crash report sent via WinHTTP!");

                    return true;
                }
                catch (Exception ex)
                {
                    // Exceptions, for example an I/O error while reading the file, are logged with
                    // message and stack trace and reported as false.
                    log($"ERROR: Exception in WinHTTP: {ex.Message}");
                    log($"  Stack: {ex.StackTrace}");
                    return false;
                }
                finally
                {
                    // Cleanup
                    if (request != IntPtr.Zero) WinHttpCloseHandle(request);
                    // Handles are closed child first: the request above, then the connection, then
                    // the session.
                    if (connect != IntPtr.Zero) WinHttpCloseHandle(connect);
                    if (session != IntPtr.Zero) WinHttpCloseHandle(session);
                }
            });
        }

        /// <summary>
        /// Build multipart/form-data for the upload.
        /// </summary>
        private static byte[] BuildMultipartFormData(
            byte[] jsonBytes,
            string fileName,
            string machineName,
            string osVersion,
            string appVersion,
            string boundary)
        {
            using var ms = new MemoryStream();
            // The UTF-8 encoding is created without a byte order mark, so the body starts exactly
            // with the first boundary line.
            using var writer = new StreamWriter(ms, new UTF8Encoding(false));

            // Part 1: crash_report file
            writer.Write($"--{boundary}\r\n");
            // Each part is a boundary line, a Content-Disposition header, a blank line and the
            // content. A report named crash.json yields filename="crash.json" with Content-Type
            // application/json.
            writer.Write($"Content-Disposition: form-data; name=\"crash_report\"; filename=\"{fileName}\"\r\n");
            writer.Write($"Content-Type: application/json\r\n\r\n");
            // Flush pushes the buffered header text into the stream before the raw JSON bytes are
            // written to it directly; without it the headers would land after the JSON.
            writer.Flush();

            ms.Write(jsonBytes, 0, jsonBytes.Length);
            // This line break stays buffered in the writer. It still reaches the stream in order
            // because no further raw writes happen before the final Flush.
            writer.Write("\r\n");

            // Part 2: machine_name
            writer.Write($"--{boundary}\r\n");
            writer.Write($"Content-Disposition: form-data; name=\"machine_name\"\r\n\r\n");
            writer.Write($"{machineName}\r\n");

            // Part 3: os_version
            writer.Write($"--{boundary}\r\n");
            writer.Write($"Content-Disposition: form-data; name=\"os_version\"\r\n\r\n");
            writer.Write($"{osVersion}\r\n");

            // Part 4: app_version
            writer.Write($"--{boundary}\r\n");
            writer.Write($"Content-Disposition: form-data; name=\"app_version\"\r\n\r\n");
            writer.Write($"{appVersion}\r\n");

            // Closing boundary
            writer.Write($"--{boundary}--\r\n");
            // This final flush is required before ToArray; otherwise the text after the JSON would
            // still sit in the writer's buffer.
            writer.Flush();

            // ToArray copies the bytes out before the using declarations dispose the writer and
            // stream at method exit.
            return ms.ToArray();
        }

        /// <summary>
        /// Get the current app version.
        /// </summary>
        private static string GetAppVersion()
        {
            try
            {
                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "Unknown";
            }
            catch
            {
                return "Unknown";
            }
        }
    }
}
