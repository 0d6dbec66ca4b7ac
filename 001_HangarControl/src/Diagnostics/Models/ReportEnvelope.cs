namespace HangarControl.Diagnostics.Models;

/// <summary>
/// A queued crash or log report: where ReportOutbox sends the attachment (Mode "Url" posts it to
/// Url, any other mode copies it to DirectoryPath) and how often sending has failed.
/// </summary>
public sealed class ReportEnvelope
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string ModuleId { get; set; } = "";
    public string Mode { get; set; } = "Url";
    public string? Url { get; set; }
    public string? ApiKey { get; set; }
    public string? DirectoryPath { get; set; }
    public int Attempts { get; set; }
}
