using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Licensing.Trial
{
    /// <summary>
    /// The single source of truth for the licence and trial state. The record in
    /// %LOCALAPPDATA%\HangarControl\license.json is written only from the licence server's answer
    /// (SimpleLicenseClient); this class reads it and decides the state by the clock. At start the
    /// record opens the program only as the server confirms it (VerifyWithServerAsync).
    /// </summary>
    public sealed class TrialManager
    {
        private static readonly JsonSerializerOptions s_json = new() { WriteIndented = true };

        public static string LicenseFilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HangarControl", "license.json");

        /// <summary>What the licence server granted to this device.</summary>
        public sealed class LicenseData
        {
            public bool IsTrial { get; set; }
            /// <summary>UTC. Null on a licence means it does not expire.</summary>
            public DateTime? ExpiresAt { get; set; }
            public DateTime? StartedAt { get; set; }
            public string? Email { get; set; }
            public string? LicenseKey { get; set; }
            public string? DeviceId { get; set; }
        }

        /// <summary>The state, when the trial started, and the whole days left (0 once over).</summary>
        public sealed record TrialState(TrialStateKind Kind, DateTime? Started, int Days);

        /// <summary>Null when the server has granted nothing yet (or the record cannot be read).</summary>
        public LicenseData? GetLicenseData()
        {
            try
            {
                return File.Exists(LicenseFilePath)
                    ? JsonSerializer.Deserialize<LicenseData>(File.ReadAllText(LicenseFilePath), s_json)
                    : null;
            }
            catch { return null; }
        }

        public void SaveLicenseData(LicenseData data)
        {
            data.DeviceId ??= GetDeviceId();
            HangarControl.Services.AtomicFile.WriteAllText(LicenseFilePath, JsonSerializer.Serialize(data, s_json));
        }

        /// <summary>
        /// Licensed while a licence is granted and not past its expiry; Active while a trial has
        /// time left; Expired once either runs out; NotStarted when nothing was granted. A trial
        /// the server gave no end time runs <paramref name="trialDays"/> days from its start.
        /// </summary>
        public TrialState GetState(int trialDays)
        {
            var data = GetLicenseData();
            if (data == null)
                return new TrialState(TrialStateKind.NotStarted, null, trialDays);

            var now = DateTime.UtcNow;
            var expires = data.ExpiresAt ?? (data.IsTrial ? data.StartedAt?.AddDays(trialDays) : null);
            var started = data.StartedAt ?? (data.IsTrial ? expires?.AddDays(-trialDays) : null);

            if (!data.IsTrial && string.IsNullOrWhiteSpace(data.LicenseKey))
                return new TrialState(TrialStateKind.NotStarted, null, trialDays);
            if (data.IsTrial && expires == null)
                return new TrialState(TrialStateKind.NotStarted, null, trialDays);
            if (expires is { } end && end <= now)
                return new TrialState(TrialStateKind.Expired, started, 0);
            if (!data.IsTrial)
                return new TrialState(TrialStateKind.Licensed, started, 0);
            return new TrialState(TrialStateKind.Active, started, (int)Math.Ceiling((expires!.Value - now).TotalDays));
        }

        /// <summary>
        /// The state the start opens the program by: the stored grant as the licence server answers
        /// for it now (a licence by its key and this device, a trial by this device).
        /// </summary>
        public async Task<TrialState> VerifyWithServerAsync(int trialDays)
        {
            var data = GetLicenseData();
            SimpleLicenseClient.ActivationResponse? answer = null;
            try
            {
                if (data?.IsTrial == true)
                    answer = await SimpleLicenseClient.VerifyTrialAsync(GetDeviceId());
                else if (!string.IsNullOrWhiteSpace(data?.LicenseKey))
                    answer = await SimpleLicenseClient.VerifyActivationAsync(data.LicenseKey, GetDeviceId());
            }
            catch (Exception ex) { HcLog.Warning("Licensing", "LIC-VERIFY", $"Licence server not reached: {ex.Message}"); }
            if (answer != null) HcLog.Info("Licensing", "LIC-VERIFY", $"Licence server: {answer.Result} ({answer.Message})");
            return FromServerAnswer(answer, trialDays);
        }

        /// <summary>
        /// Only a Success answer opens the program, and the record then keeps the server's expiry (a
        /// trial the server gave only days for ends that many days from now). Any other answer, or
        /// none, is restricted: Expired when the record has run out, NotStarted otherwise.
        /// </summary>
        public TrialState FromServerAnswer(SimpleLicenseClient.ActivationResponse? answer, int trialDays)
        {
            var data = GetLicenseData();
            if (answer?.Result != SimpleLicenseClient.ActivationResult.Success || data == null)
                return new TrialState(GetState(trialDays).Kind == TrialStateKind.Expired ? TrialStateKind.Expired : TrialStateKind.NotStarted, null, 0);
            data.ExpiresAt = answer.ExpiresAt?.ToUniversalTime() ?? (data.IsTrial ? DateTime.UtcNow.AddDays(answer.TrialDaysRemaining ?? 0) : null);
            SaveLicenseData(data);
            return GetState(trialDays);
        }

        /// <summary>This installation's id for the licence server, made once and kept beside the record.</summary>
        public string GetDeviceId()
        {
            var path = Path.Combine(Path.GetDirectoryName(LicenseFilePath)!, "device.id");
            try
            {
                if (File.Exists(path))
                {
                    var id = File.ReadAllText(path).Trim();
                    if (id.Length > 0) return id;
                }
                var created = Guid.NewGuid().ToString("N");
                HangarControl.Services.AtomicFile.WriteAllText(path, created);
                return created;
            }
            catch { return Environment.MachineName; }
        }
    }
}
