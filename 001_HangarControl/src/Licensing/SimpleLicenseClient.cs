/*
 * Wraps the license server's REST calls for starting and checking a trial, activating a purchased
 * key and checking that a key is active on a device. Each public method posts JSON or sends a
 * query-string GET, then turns the HTTP status and the JSON body into one ActivationResponse.
 * Errors are returned as an ActivationResult code with a readable message rather than thrown. The
 * one exception is VerifyTrialAsync, which lets anything other than an HttpRequestException reach
 * its caller. ReadServerError and DetermineErrorType are shared helpers that turn the server's
 * error text into a message or a result code.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using HangarControl.Licensing.Trial;
using HangarControl.Services.Updates;

namespace HangarControl.Licensing
{
    /// <summary>
    /// License client for the hc-license REST endpoints.
    /// </summary>
    public static class SimpleLicenseClient
    {
        private const string BASE_URL = "https://nortalin.com/wp-json/edd-sl/v1";

        /// <summary>Start trial for this device</summary>
        public static async Task<ActivationResponse> ActivateTrialAsync(string email, string deviceId)
        {
            try
            {
                // Each call creates its own client and disposes it when the method returns. The
                // 15-second timeout shows up as a TaskCanceledException, which the general catch
                // below reports as ServerError.
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(15);

                // A null or blank email becomes an empty string after trimming. In that case the
                // email saved with the stored license data is used instead, and any failure while
                // reading it leaves the contact email empty rather than stopping the trial start.
                string emailToSend = email?.Trim() ?? "";
                if (string.IsNullOrEmpty(emailToSend))
                {
                    try
                    {
                        var trialManager = new Trial.TrialManager();
                        var stored = trialManager.GetLicenseData();
                        emailToSend = stored?.Email?.Trim() ?? "";
                    }
                    catch { emailToSend = ""; }
                }

                string machineName;
                // If the machine name can't be read, an empty string is sent, so the request still
                // goes out.
                try { machineName = Environment.MachineName ?? ""; } catch { machineName = ""; }

                string version;
                // Falls back to "1.0.0" both when the version lookup throws and when it returns
                // blank text, so AppVersion is never empty in the payload.
                try { version = HangarControl.Services.Updates.UpdateService.GetCurrentVersionShort(); }
                catch { version = "1.0.0"; }
                if (string.IsNullOrWhiteSpace(version)) version = "1.0.0";

                // With default serializer options the anonymous type's property names are sent as
                // written, in PascalCase (DeviceId, AppVersion and so on), and a null deviceId is
                // sent as JSON null.
                var payload = new
                {
                    DeviceId = deviceId,
                    Version = "1.0.0",
                    AppVersion = version,
                    ContactEmail = emailToSend,
                    MachineName = machineName
                };
                var json = JsonSerializer.Serialize(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await client.PostAsync("https://nortalin.com/wp-json/hc-license/v1/trial/start", content);
                var responseText = await response.Content.ReadAsStringAsync();

                // Of the non-success statuses, only Forbidden is read as a trial that has run out.
                // Every other non-2xx status becomes ServerError with the status name as its
                // message.
                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                    {
                        // If a Forbidden body is empty or not JSON, Deserialize throws a
                        // JsonException, and the general catch reports it as ServerError instead
                        // of TrialExpired.
                        var errorDto = JsonSerializer.Deserialize<TrialStartDto>(responseText, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        return new ActivationResponse
                        {
                            Result = ActivationResult.TrialExpired,
                            Message = errorDto?.Error ?? "Trial has expired",
                            ExpiresAt = null,
                            TrialDaysRemaining = 0,
                            IsTrial = true
                        };
                    }

                    return new ActivationResponse
                    {
                        Result = ActivationResult.ServerError,
                        Message = $"Server returned {response.StatusCode}"
                    };
                }

                // Property matching ignores case, so both "success" and "Success" bind to the DTO.
                var dto = JsonSerializer.Deserialize<TrialStartDto>(responseText, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                if (dto?.Success == true)
                {
                    // When the server sends no expiry, it is computed from DaysRemaining, or 7 if
                    // that is missing too. For example, DaysRemaining 3 with no ExpiresAt gives
                    // now plus 3 days and TrialDaysRemaining 3. A malformed ExpiresAt makes
                    // DateTime.Parse throw, which the general catch reports as ServerError.
                    return new ActivationResponse
                    {
                        Result = ActivationResult.Success,
                        Message = dto.Message ?? "Trial activated",
                        ExpiresAt = string.IsNullOrEmpty(dto.ExpiresAt) ? DateTime.UtcNow.AddDays(dto.DaysRemaining ?? 7) : DateTime.Parse(dto.ExpiresAt),
                        TrialDaysRemaining = dto.DaysRemaining ?? 7,
                        IsTrial = true
                    };
                }

                // Also covers a 2xx body that deserializes to null or reports Success false.
                return new ActivationResponse
                {
                    Result = ActivationResult.ServerError,
                    Message = dto?.Error ?? "Trial activation failed"
                };
            }
            catch (HttpRequestException ex)
            {
                return new ActivationResponse
                {
                    Result = ActivationResult.NetworkError,
                    Message = "Network error: " + ex.Message
                };
            }
            catch (Exception ex)
            {
                // Catches timeouts, JSON parse errors and date parse errors, so the method always
                // returns a response.
                return new ActivationResponse
                {
                    Result = ActivationResult.ServerError,
                    Message = "Activation failed: " + ex.Message
                };
            }
        }

        /// <summary>Activate license — email + key required</summary>
        public static async Task<ActivationResponse> ActivateLicenseAsync(string email, string licenseKey, string deviceId)
        {
            try
            {
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(15);

                // The key and email are sent exactly as given, with no trimming here, unlike the
                // trial path.
                var payload = new { Email = email, LicenseKey = licenseKey, DeviceId = deviceId, Version = "1.0.0" };
                var json = JsonSerializer.Serialize(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await client.PostAsync("https://nortalin.com/wp-json/hc-license/v1/activate", content);
                var responseText = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    // The server's error text is read before the status is checked, so both the
                    // NotFound message and the generic message can quote it.
                    var serverError = ReadServerError(responseText);

                    // A 404 here means the key and email pair was not found. It maps to
                    // InvalidKey, with the server's own text appended in parentheses when there is
                    // any.
                    if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        return new ActivationResponse
                        {
                            Result = ActivationResult.InvalidKey,
                            Message = "The license server could not find that license key for that email address. Use the email you bought HangarControl with and copy the key from your purchase email or your account page on NortaLin.com."
                                + (serverError != null ? " (Server said: " + serverError + ")" : "")
                        };
                    }

                    return new ActivationResponse
                    {
                        Result = ActivationResult.ServerError,
                        Message = $"Server returned {response.StatusCode}" + (serverError != null ? ": " + serverError : "")
                    };
                }

                var dto = JsonSerializer.Deserialize<ActivationDto>(responseText, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                if (dto?.Success == true)
                {
                    // A missing ExpiresAt leaves ExpiresAt null on the response. IsTrial false
                    // marks this as a full license.
                    return new ActivationResponse
                    {
                        Result = ActivationResult.Success,
                        Message = dto.Message ?? "License activated",
                        ExpiresAt = string.IsNullOrEmpty(dto.ExpiresAt) ? null : DateTime.Parse(dto.ExpiresAt),
                        IsTrial = false
                    };
                }

                // A 2xx response that reports failure gets its result code from matching words in
                // the server's error text.
                return new ActivationResponse
                {
                    Result = DetermineErrorType(dto?.Error),
                    Message = dto?.Error ?? "Activation failed"
                };
            }
            catch (HttpRequestException ex)
            {
                return new ActivationResponse
                {
                    Result = ActivationResult.NetworkError,
                    Message = "Network error: " + ex.Message
                };
            }
            catch (Exception ex)
            {
                // Catches timeouts and parse failures, reported with the prefix "Error: ".
                return new ActivationResponse
                {
                    Result = ActivationResult.ServerError,
                    Message = "Error: " + ex.Message
                };
            }
        }

        /// <summary>Best-effort extraction of an error message from the license server's JSON error body.</summary>
        private static string? ReadServerError(string body)
        {
            // Returns null for an empty body so callers can append the server text conditionally.
            if (string.IsNullOrWhiteSpace(body)) return null;
            try
            {
                using var doc = JsonDocument.Parse(body);
                // Only a top-level JSON object is searched, so an array or a bare string body
                // gives null.
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
                // Keys are tried in this order and the first non-blank string wins. For example,
                // {"error":"","code":"x"} skips the blank "error" and returns "x". Non-string
                // values such as a numeric code are ignored.
                foreach (var key in new[] { "error", "message", "Error", "Message", "code" })
                {
                    if (doc.RootElement.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.String)
                    {
                        var s = p.GetString();
                        // Text longer than 200 characters is cut to its first 200 to keep the
                        // message short.
                        if (!string.IsNullOrWhiteSpace(s))
                            return s.Length > 200 ? s[..200] : s;
                    }
                }
            }
            catch { /* not JSON, ignore */ }
            // Reached when the body is not JSON or no listed key holds usable text.
            return null;
        }

        /// <summary>
        /// Maps the server's free-text error to a result code by case-insensitive substring checks.
        /// Blank text gives ServerError.
        /// </summary>
        private static ActivationResult DetermineErrorType(string? error)
        {
            if (string.IsNullOrWhiteSpace(error)) return ActivationResult.ServerError;
            var e = error.ToLowerInvariant();
            // The order of the checks decides overlapping matches. "Invalid email or key" hits the
            // first rule and becomes InvalidKey, and "Email already used" becomes AlreadyUsed
            // before the email rule is reached.
            if (e.Contains("invalid") && e.Contains("key")) return ActivationResult.InvalidKey;
            if (e.Contains("no activations") || e.Contains("activation limit")) return ActivationResult.NoActivations;
            if (e.Contains("already") && e.Contains("used")) return ActivationResult.AlreadyUsed;
            // Any text mentioning email that the earlier rules did not catch becomes InvalidEmail.
            if (e.Contains("email")) return ActivationResult.InvalidEmail;
            return ActivationResult.ServerError;
        }

        /// <summary>Verify a full license is active on this device</summary>
        public static async Task<ActivationResponse> VerifyActivationAsync(string licenseKey, string deviceId)
        {
            try
            {
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(10);

                // Both values are escaped for the query string. A null key or device ID makes
                // EscapeDataString throw, which the general catch reports as ServerError.
                var url = $"https://nortalin.com/wp-json/hc-license/v1/verify?licenseKey={Uri.EscapeDataString(licenseKey)}&deviceId={Uri.EscapeDataString(deviceId)}";
                var response = await client.GetAsync(url);
                var responseText = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    var serverError = ReadServerError(responseText);
                    // Every non-success status is reported as ServerError. NotFound gets a longer
                    // explanation, and any server text is appended after "Server said:".
                    return new ActivationResponse
                    {
                        Result = ActivationResult.ServerError,
                        Message = response.StatusCode == System.Net.HttpStatusCode.NotFound
                            ? "Verification failed: NotFound (the server has no activation for this license key on this PC; it may have been removed from the account's device list, or activated under another key)"
                                + (serverError != null ? " Server said: " + serverError : "")
                            : $"Verification failed: {response.StatusCode}"
                                + (serverError != null ? " Server said: " + serverError : "")
                    };
                }

                // The verify body is read into a DTO with only Success, ExpiresAt and Error, so
                // any other fields the server sends are ignored.
                var dto = JsonSerializer.Deserialize<VerifyDto>(responseText, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                if (dto?.Success == true)
                {
                    return new ActivationResponse
                    {
                        Result = ActivationResult.Success,
                        Message = "Device verified",
                        ExpiresAt = string.IsNullOrEmpty(dto.ExpiresAt) ? null : DateTime.Parse(dto.ExpiresAt),
                        IsTrial = false
                    };
                }

                // A 2xx response with Success false, or one that deserializes to null, is treated
                // as the device not being activated and maps to InvalidKey.
                return new ActivationResponse
                {
                    Result = ActivationResult.InvalidKey,
                    Message = dto?.Error ?? "Device not activated"
                };
            }
            catch (HttpRequestException ex)
            {
                return new ActivationResponse
                {
                    Result = ActivationResult.NetworkError,
                    Message = "Cannot verify - network error: " + ex.Message
                };
            }
            catch (Exception ex)
            {
                // Timeouts and parse errors end up here as ServerError with the prefix
                // "Verification error: ".
                return new ActivationResponse
                {
                    Result = ActivationResult.ServerError,
                    Message = "Verification error: " + ex.Message
                };
            }
        }

        /// <summary>Verify trial by device ID</summary>
        public static async Task<ActivationResponse> VerifyTrialAsync(string deviceId)
        {
            try
            {
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(10);

                // Only the device ID identifies the trial. Unlike the other GET, a null value here
                // throws an ArgumentNullException that is not caught in this method.
                var url = $"https://nortalin.com/wp-json/hc-license/v1/trial/verify?deviceId={Uri.EscapeDataString(deviceId)}";
                var response = await client.GetAsync(url);
                var responseText = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    // Non-success statuses are reported by status name only. The body is not
                    // searched for server text here.
                    return new ActivationResponse
                    {
                        Result = ActivationResult.ServerError,
                        Message = $"Verification failed: {response.StatusCode}"
                    };
                }

                var dto = JsonSerializer.Deserialize<TrialVerifyDto>(responseText, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                // Success alone is not enough: the trial counts as running only when IsActive is
                // also true. A missing DaysRemaining gives 0 remaining days.
                if (dto?.Success == true && dto.IsActive)
                {
                    return new ActivationResponse
                    {
                        Result = ActivationResult.Success,
                        Message = "Trial is active",
                        ExpiresAt = string.IsNullOrEmpty(dto.ExpiresAt) ? null : DateTime.Parse(dto.ExpiresAt),
                        TrialDaysRemaining = dto.DaysRemaining ?? 0,
                        IsTrial = true
                    };
                }

                // Covers an inactive trial, a Success false body and a null body, all reported as
                // InvalidKey.
                return new ActivationResponse
                {
                    Result = ActivationResult.InvalidKey,
                    Message = dto?.Error ?? "Trial expired"
                };
            }
            catch (HttpRequestException)
            {
                // Only transport errors are caught here. Timeouts, JSON errors and date parse
                // errors propagate to the caller.
                return new ActivationResponse
                {
                    Result = ActivationResult.NetworkError,
                    Message = "Network error"
                };
            }
        }

        /// <summary>
        /// The single result shape returned by every public method. ExpiresAt and
        /// TrialDaysRemaining are left null on error paths, and IsTrial defaults to false unless a
        /// trial path sets it.
        /// </summary>
        public class ActivationResponse
        {
            public ActivationResult Result { get; set; }
            public string Message { get; set; }
            public DateTime? ExpiresAt { get; set; }
            public int? TrialDaysRemaining { get; set; }
            public bool IsTrial { get; set; }
        }

        /// <summary>
        /// Result codes set by the methods above, either directly from HTTP status or through
        /// DetermineErrorType's text matching.
        /// </summary>
        public enum ActivationResult
        {
            Success, InvalidKey, ServerError, DeviceLimitReached, TrialExpired, NetworkError,
            NoActivations, AlreadyUsed, InvalidEmail
        }

        private class TrialActivationDto { public bool success { get; set; } public DateTime? expires_at { get; set; } public int? trial_days { get; set; } public string error { get; set; } }
        private class LicenseActivationDto { public bool success { get; set; } public string license { get; set; } public DateTime? expires { get; set; } public string error { get; set; } }
        /// <summary>
        /// Reply shape for a license activation. ExpiresAt is kept as a string and parsed only when
        /// it is not empty.
        /// </summary>
        private class ActivationDto { public bool Success { get; set; } public string ExpiresAt { get; set; } public string Message { get; set; } public string Error { get; set; } }
        /// <summary>
        /// Trial-start reply, also used to read the error body of a Forbidden response.
        /// </summary>
        private class TrialStartDto { public bool Success { get; set; } public string Error { get; set; } public string Message { get; set; } public string ExpiresAt { get; set; } public int? DaysRemaining { get; set; } }
        private class VerifyDto { public bool Success { get; set; } public string ExpiresAt { get; set; } public string Error { get; set; } }
        /// <summary>
        /// Trial-verify reply. IsActive defaults to false when the server omits it, which makes the
        /// trial count as not running.
        /// </summary>
        private class TrialVerifyDto { public bool Success { get; set; } public bool IsActive { get; set; } public string ExpiresAt { get; set; } public int? DaysRemaining { get; set; } public string Error { get; set; } }
    }
}
