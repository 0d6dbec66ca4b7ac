/*
 * Queues diagnostic reports as file pairs in an Outbox folder under the logging root and delivers
 * them later, either as an HTTP multipart POST or by copying them into a directory. EnqueueAsync
 * writes a pending-report JSON envelope and a pending-attachment zip, both named by the envelope
 * Id. TrySendPendingAsync scans the envelopes, finds each one's zip by that Id, and uses the
 * envelope's Mode to pick the delivery path. Delivered pairs move to "sent". A failed delivery
 * raises Attempts and rewrites the envelope in place, until reaching 10 moves the pair to
 * "failed".
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using HangarControl.Services;

namespace HangarControl.Diagnostics.Services;

public sealed class ReportOutbox : IReportOutbox
{
    private readonly HttpClient _httpClient;
    private readonly LoggingSettings _settings;
    /// <summary>
    /// Recomputed on every read. It creates the folder if needed, so callers never check that it
    /// exists, and a changed logging root is picked up on the next call.
    /// </summary>
    private static string OutboxPath
    {
        get
        {
            var root = StoragePaths.LoggingRootPath();
            var path = Path.Combine(root, "Outbox");
            Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>
    /// One HttpClient is built here and reused for every upload. TLS is limited to 1.2, and a
    /// server certificate is accepted only when validation reports no policy errors.
    /// </summary>
    public ReportOutbox(LoggingSettings settings)
    {
        _settings = settings;
        var handler = new SocketsHttpHandler
        {
            UseProxy = false, // Disable potential proxy interference
            AllowAutoRedirect = true,
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
            SslOptions = new System.Net.Security.SslClientAuthenticationOptions
            {
                EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12,
                CertificateRevocationCheckMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck,
                RemoteCertificateValidationCallback = (sender, cert, chain, errors) => errors == System.Net.Security.SslPolicyErrors.None
            }
        };

        // The 30-second timeout bounds each upload, including the body. HTTP/1.1 is requested, and
        // a lower version is allowed.
        _httpClient = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(30),
            DefaultRequestVersion = System.Net.HttpVersion.Version11,
            DefaultVersionPolicy = System.Net.Http.HttpVersionPolicy.RequestVersionOrLower
        };
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("HangarControl/1.1 (+https://nortalin.com)");
        _httpClient.DefaultRequestHeaders.ExpectContinue = false;
        // Each request closes its connection afterwards, so no pooled connection outlives an
        // upload.
        _httpClient.DefaultRequestHeaders.ConnectionClose = true;
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("HangarControl/1.1 (+https://nortalin.com)");
    }

    /// <summary>
    /// Failures are only traced, so the caller gets no signal. If zipPath does not exist, only the
    /// envelope is written, and the sender then skips that envelope on every pass because its
    /// attachment is missing.
    /// </summary>
    public async Task EnqueueAsync(ReportEnvelope envelope, string zipPath, CancellationToken ct = default)
    {
        try
        {
            var path = OutboxPath;
            // The sender rebuilds the attachment name from the Id it reads back out of the JSON,
            // so both names must keep this Id-based pattern.
            var envelopePath = Path.Combine(path, $"pending-report_{envelope.Id}.json");
            var json = System.Text.Json.JsonSerializer.Serialize(envelope, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(envelopePath, json, ct);

            var attachmentPath = Path.Combine(path, $"pending-attachment_{envelope.Id}.zip");
            if (File.Exists(zipPath))
            {
                File.Copy(zipPath, attachmentPath, overwrite: true);
            }
        }
        catch (Exception ex)
        {
            HcLog.Trace("ReportOutbox", $"Failed to enqueue report: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns how many pairs were moved to "sent" in this pass. Cancellation is checked only
    /// between envelopes. An exception in one envelope is traced and the loop goes on to the next.
    /// </summary>
    public async Task<int> TrySendPendingAsync(CancellationToken ct = default)
    {
        int sentCount = 0;
        try
        {
            var path = OutboxPath;
            var envelopes = Directory.GetFiles(path, "pending-report_*.json");
            foreach (var envelopePath in envelopes)
            {
                if (ct.IsCancellationRequested)
                {
                    break;
                }
                try
                {
                    var json = await File.ReadAllTextAsync(envelopePath, ct);
                    var envelope = System.Text.Json.JsonSerializer.Deserialize<ReportEnvelope>(json);
                    // A file that deserializes to null is skipped and stays in the folder for the
                    // next pass.
                    if (envelope is null)
                    {
                        continue;
                    }

                    var zipPath = Path.Combine(path, $"pending-attachment_{envelope.Id}.zip");
                    if (!File.Exists(zipPath))
                    {
                        continue;
                    }

                    // The comparison is exact and case-sensitive: any Mode other than "Url" goes
                    // to the directory path.
                    bool success = envelope.Mode == "Url"
                        ? await SendToUrlAsync(envelope, zipPath, ct)
                        : await SendToDirectoryAsync(envelope, zipPath, ct);

                    if (success)
                    {
                        var sentFolder = Path.Combine(path, "sent");
                        Directory.CreateDirectory(sentFolder);
                        var envelopeSentPath = Path.Combine(sentFolder, Path.GetFileName(envelopePath));
                        var zipSentPath = Path.Combine(sentFolder, Path.GetFileName(zipPath));
                        // Overwrite lets a pair with an Id that was sent before replace the
                        // earlier copy in "sent".
                        File.Move(envelopePath, envelopeSentPath, overwrite: true);
                        File.Move(zipPath, zipSentPath, overwrite: true);
                        sentCount++;
                    }
                    else
                    {
                        // Example: an envelope with Attempts 9 fails, becomes 10, and both files
                        // move to "failed". With Attempts 3 it becomes 4, and the JSON is
                        // rewritten without indentation so the next pass retries it.
                        envelope.Attempts++;
                        if (envelope.Attempts >= 10)
                        {
                            var failedFolder = Path.Combine(path, "failed");
                            Directory.CreateDirectory(failedFolder);
                            File.Move(envelopePath, Path.Combine(failedFolder, Path.GetFileName(envelopePath)), overwrite: true);
                            File.Move(zipPath, Path.Combine(failedFolder, Path.GetFileName(zipPath)), overwrite: true);
                        }
                        else
                        {
                            var updatedJson = System.Text.Json.JsonSerializer.Serialize(envelope);
                            await File.WriteAllTextAsync(envelopePath, updatedJson, ct);
                        }
                    }
                }
                catch (Exception ex)
                {
                    HcLog.Trace("ReportOutbox", $"Failed to send report: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            HcLog.Trace("ReportOutbox", $"Error in TrySendPendingAsync: {ex.Message}");
        }
        return sentCount;
    }

    /// <summary>
    /// Posts the module id, the app version and the zip as "report.zip". A missing Url, any
    /// exception or a non-success status all return false, which the caller counts as a failed
    /// attempt.
    /// </summary>
    private async Task<bool> SendToUrlAsync(ReportEnvelope envelope, string zipPath, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(envelope.Url))
        {
            return false;
        }
        try
        {
            using var form = new MultipartFormDataContent();
            form.Add(new StringContent(envelope.ModuleId), "module");
            form.Add(new StringContent(GetAppVersion()), "app_version");

            // The whole zip is read into memory before the request is built.
            var zipBytes = await File.ReadAllBytesAsync(zipPath, ct);
            form.Add(new ByteArrayContent(zipBytes), "report", "report.zip");

            using var request = new HttpRequestMessage(HttpMethod.Post, envelope.Url) { Content = form };
            // The bearer token is added only when an ApiKey is set, so the endpoint may also be
            // called without authorization.
            if (!string.IsNullOrEmpty(envelope.ApiKey))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", envelope.ApiKey);
            }

            using var response = await _httpClient.SendAsync(request, ct);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Copies the zip first and then writes the envelope under names prefixed with the ModuleId.
    /// The written envelope carries the Attempts value as it was at this send.
    /// </summary>
    private async Task<bool> SendToDirectoryAsync(ReportEnvelope envelope, string zipPath, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(envelope.DirectoryPath))
        {
            return false;
        }
        try
        {
            Directory.CreateDirectory(envelope.DirectoryPath);
            var targetZipPath = Path.Combine(envelope.DirectoryPath, $"{envelope.ModuleId}_report_{envelope.Id}.zip");
            File.Copy(zipPath, targetZipPath, true);

            var targetEnvelopePath = Path.Combine(envelope.DirectoryPath, $"{envelope.ModuleId}_envelope_{envelope.Id}.json");
            var json = System.Text.Json.JsonSerializer.Serialize(envelope, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(targetEnvelopePath, json, ct);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Falls back to "0.0.0" when the executing assembly has no version.
    /// </summary>
    private string GetAppVersion()
    {
        return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
    }
}
