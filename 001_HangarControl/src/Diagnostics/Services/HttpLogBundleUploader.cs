/*
 * Uploads one log bundle ZIP to a fixed HTTPS endpoint as a multipart POST, logging each step
 * through the caller's callback and returning true only for a 2xx response. The steps match the
 * crash report upload, with three differences: the file goes in the log_bundle part with an
 * application/zip type, the timeout is 60 seconds, and app_version always comes from this assembly
 * because the ZIP contents are never inspected. Every failure is logged and returned as false.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace HangarControl.Diagnostics.Services
{
    public static class HttpLogBundleUploader
    {
        private const string LOG_BUNDLE_UPLOAD_URL = "https://nortalin.example/wp-json/hangarcontrol/v1/log-bundle";
        /// <summary>
        /// Twice the crash report limit. A bundle that cannot be sent within 60 seconds ends in the
        /// TaskCanceledException branch.
        /// </summary>
        private const int UPLOAD_TIMEOUT_SECONDS = 60; // Longer timeout for larger bundles

        /// <summary>
        /// Uploads a log bundle ZIP file via direct HTTP POST.
        /// </summary>
        public static async Task<bool> UploadLogBundleAsync(string bundlePath, string userEmail, Action<string> log)
        {
            try
            {
                log("HTTP: Reading log bundle file...");

                // Guards the read below, so an absent bundle gives a logged false rather than an
                // exception.
                if (!File.Exists(bundlePath))
                {
                    log("ERROR: File not found: " + bundlePath);
                    return false;
                }

                var fileName = Path.GetFileName(bundlePath);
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

                // The client owns and disposes the handler. Because ConnectionClose is set below,
                // each upload opens and closes its own connection.
                using var httpClient = new HttpClient(handler)
                {
                    Timeout = TimeSpan.FromSeconds(UPLOAD_TIMEOUT_SECONDS),
                    DefaultRequestVersion = HttpVersion.Version11,
                    DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower
                };

                httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("HangarControl/1.1 (+https://nortalin.example)");

                // Disable 100-continue for broader compatibility
                httpClient.DefaultRequestHeaders.ExpectContinue = false;
                httpClient.DefaultRequestHeaders.ConnectionClose = true;

                log("HTTP: Creating multipart form data...");

                // Create multipart form data
                using var form = new MultipartFormDataContent();

                // Add log bundle file (bytes, not stream)
                var fileBytes = await File.ReadAllBytesAsync(bundlePath);
                // The whole ZIP is held in memory as one byte array, so the bundle size sets how
                // much memory the upload uses.
                var fileContent = new ByteArrayContent(fileBytes);
                fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                // Sets the part's filename to the bundle's own file name, taken from the full path
                // by Path.GetFileName above.
                form.Add(fileContent, "log_bundle", fileName);

                // Add metadata
                form.Add(new StringContent(GetAppVersion()), "app_version");
                form.Add(new StringContent(Environment.OSVersion.ToString()), "os_version");
                form.Add(new StringContent(Environment.MachineName), "machine_name");

                // Add user email if provided
                if (!string.IsNullOrWhiteSpace(userEmail))
                {
                    // Null, empty or whitespace-only addresses are skipped, so the user_email
                    // field is sent only when it has visible text.
                    form.Add(new StringContent(userEmail), "user_email");
                    log("HTTP: Including user email for follow-up");
                }

                log("HTTP: Uploading to https://nortalin.example/wp-json/hangarcontrol/v1/log-bundle...");

                // POST to server
                var response = await httpClient.PostAsync(LOG_BUNDLE_UPLOAD_URL, form);

                log($"HTTP: Response status: {response.StatusCode}");

                if (response.IsSuccessStatusCode)
                {
                    var responseBody = await response.Content.ReadAsStringAsync();
                    log("HTTP: Upload successful! Response: " + responseBody);
                    return true;
                }
                else
                {
                    // Non-success bodies are logged under the HTTP prefix rather than ERROR,
                    // unlike the exception paths below.
                    var errorBody = await response.Content.ReadAsStringAsync();
                    log($"HTTP: Upload failed with status {response.StatusCode}");
                    log("HTTP: Error response: " + errorBody);
                    return false;
                }
            }
            catch (TaskCanceledException)
            {
                // Placed before the HttpRequestException catch, so a client timeout lands here.
                // The message does not state how long the upload waited.
                log("ERROR: Upload timed out");
                return false;
            }
            catch (HttpRequestException ex)
            {
                log("ERROR: HTTP request failed: " + ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                // Logs only the top-level message; inner exception messages are not included.
                log("ERROR: Unexpected error: " + ex.Message);
                return false;
            }
        }

        private static string GetAppVersion()
        {
            try
            {
                // Takes the version of the assembly that holds this class. A null Version or any
                // reflection failure yields Unknown.
                var version = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetName().Version;
                return version?.ToString() ?? "Unknown";
            }
            catch
            {
                return "Unknown";
            }
        }
    }
}
