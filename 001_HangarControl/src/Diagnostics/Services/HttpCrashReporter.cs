/*
 * Sends one crash report file to a fixed HTTPS endpoint as a multipart POST and returns whether it
 * succeeded, reporting each step through the caller's log callback. UploadCrashReportAsync reads
 * the file into memory once. Those bytes become the crash_report part and are also passed to
 * GetReportVersion, so the app_version field can come from inside the report, with GetAppVersion
 * as the fallback. A missing file, a non-success status and any exception are each logged and
 * turned into false, so callers never see an exception from the upload.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace HangarControl.Diagnostics.Services
{
    public static class HttpCrashReporter
    {
        private const string CRASH_UPLOAD_URL = "https://nortalin.example/wp-json/hangarcontrol/v1/crash-report";
        /// <summary>
        /// Used as the HttpClient timeout. When it runs out, the send throws TaskCanceledException,
        /// and that catch quotes this same number.
        /// </summary>
        private const int UPLOAD_TIMEOUT_SECONDS = 30;

        /// <summary>
        /// Uploads a crash report via direct HTTP POST.
        /// </summary>
        public static async Task<bool> UploadCrashReportAsync(string crashReportPath, string userEmail, Action<string> log)
        {
            // The whole method sits in one try so that file, network and parsing failures all end
            // as a logged false instead of an exception for the caller.
            try
            {
                log("HTTP: Reading crash report file...");

                // Checked first so that a missing file gives a clear log line and false, rather
                // than an exception from ReadAllBytesAsync.
                if (!File.Exists(crashReportPath))
                {
                    log("ERROR: File not found: " + crashReportPath);
                    return false;
                }

                var fileName = Path.GetFileName(crashReportPath);
                log("HTTP: Preparing to upload " + fileName);

                // Create HTTP client with TLS 1.2 enforcement
                var handler = new SocketsHttpHandler
                {
                    UseProxy = false,
                    AllowAutoRedirect = true,
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                    SslOptions = new SslClientAuthenticationOptions
                    {
                        EnabledSslProtocols = SslProtocols.Tls12,
                        CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                        RemoteCertificateValidationCallback = (sender, cert, chain, errors) =>
                            errors == SslPolicyErrors.None
                    }
                };

                // Disposing the client also disposes the handler built above, because this
                // constructor takes ownership of it. Each upload therefore gets a fresh client and
                // connection.
                using var httpClient = new HttpClient(handler)
                {
                    Timeout = TimeSpan.FromSeconds(UPLOAD_TIMEOUT_SECONDS),
                    DefaultRequestVersion = HttpVersion.Version11,
                    DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower
                };

                httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("HangarControl/1.1 (+https://nortalin.example)");

                // Disable 100-continue for broader compatibility
                httpClient.DefaultRequestHeaders.ExpectContinue = false;
                // Sends Connection: close so the server ends the connection after this one
                // response; nothing could reuse it anyway, since the client lives only for this
                // call.
                httpClient.DefaultRequestHeaders.ConnectionClose = true;

                log("HTTP: Creating multipart form data...");

                // Create multipart form data
                using var form = new MultipartFormDataContent();

                // Add crash report file (bytes, not stream)
                var fileBytes = await File.ReadAllBytesAsync(crashReportPath);
                // The bytes read once are used twice: as the uploaded part here and as the input
                // to GetReportVersion below.
                var fileContent = new ByteArrayContent(fileBytes);
                fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                form.Add(fileContent, "crash_report", fileName);

                // Add metadata. The version stamped into the report itself is preferred over
                // this assembly's own version.
                var appVersion = GetReportVersion(fileBytes) ?? GetAppVersion();
                form.Add(new StringContent(appVersion), "app_version");
                form.Add(new StringContent(Environment.OSVersion.ToString()), "os_version");
                form.Add(new StringContent(Environment.MachineName), "machine_name");

                // Add user email if provided
                if (!string.IsNullOrWhiteSpace(userEmail))
                {
                    form.Add(new StringContent(userEmail), "user_email");
                    log("HTTP: Including user email for follow-up");
                }

                log("HTTP: Uploading to https://nortalin.example/wp-json/hangarcontrol/v1/crash-report...");

                // POST to server
                var response = await httpClient.PostAsync(CRASH_UPLOAD_URL, form);

                log($"HTTP: Response status: {response.StatusCode}");

                if (response.IsSuccessStatusCode)
                {
                    var responseBody = await response.Content.ReadAsStringAsync();
                    log("HTTP: Upload successful! Response: " + responseBody);
                    return true;
                }
                else
                {
                    var errorBody = await response.Content.ReadAsStringAsync();
                    log($"ERROR: Upload failed with status {response.StatusCode}");
                    log("ERROR: Response body: " + errorBody);
                    return false;
                }
            }
            catch (HttpRequestException ex)
            {
                log("ERROR: HTTP request failed: " + ex.Message);
                if (ex.InnerException != null)
                    log("  Inner: " + ex.InnerException.Message);
                return false;
            }
            catch (TaskCanceledException)
            {
                // No cancellation token is passed anywhere in this method, so the client timeout
                // is the only source of cancellation and the message reports it as a timeout.
                log($"ERROR: Upload timed out after {UPLOAD_TIMEOUT_SECONDS} seconds");
                return false;
            }
            catch (Exception ex)
            {
                // Catches everything else, such as an IOException while reading the file. Only the
                // message and the first inner message are logged.
                log("ERROR: Unexpected error: " + ex.Message);
                if (ex.InnerException != null)
                    log("  Inner: " + ex.InnerException.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads the top-level <c>app_version</c> string from the report JSON (a leading UTF-8
        /// BOM is skipped). Returns null when the JSON is unreadable or the value is missing or
        /// blank, so the caller falls back to this assembly's own version.
        /// </summary>
        internal static string? GetReportVersion(byte[] json)
        {
            try
            {
                // For example, bytes EF BB BF 7B give offset 3, so parsing starts at '{'. A
                // payload shorter than three bytes, or one without that prefix, is parsed from
                // offset 0.
                var offset = json.Length >= 3 && json[0] == 0xEF && json[1] == 0xBB && json[2] == 0xBF ? 3 : 0;
                using var doc = JsonDocument.Parse(json.AsMemory(offset));
                // Only a string value on an object root counts. {"app_version":"2.3.1"} yields
                // 2.3.1, while a numeric value, an array root or {"app_version":" "} all fall
                // through to null.
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("app_version", out var ver)
                    && ver.ValueKind == JsonValueKind.String)
                {
                    var value = ver.GetString();
                    if (!string.IsNullOrWhiteSpace(value))
                        return value;
                }
            }
            catch
            {
                // Malformed or non-JSON payload: the fallback version still identifies the sender.
            }
            return null;
        }

        private static string GetAppVersion()
        {
            try
            {
                // Reads the version of the assembly that contains this class, which may differ
                // from the entry program's. ToString gives all four parts, e.g. 1.1.0.0.
                var version = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetName().Version;
                // A null Version and any reflection failure both map to Unknown, so the
                // app_version field is never empty.
                return version?.ToString() ?? "Unknown";
            }
            catch
            {
                return "Unknown";
            }
        }
    }
}
