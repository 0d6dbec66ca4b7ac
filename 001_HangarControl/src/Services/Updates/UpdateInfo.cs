/*
 * Plain data holders for an update check: UpdateInfo carries one release's details, and
 * UpdateCheckResult reports whether an update is available, with that release or an error message.
 */
using System;

namespace HangarControl.Services.Updates;

public class UpdateInfo
{
    public string LatestVersion { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public DateTime ReleaseDate { get; set; }
    public string ReleaseNotesUrl { get; set; } = "";
    public string Changelog { get; set; } = "";
    public bool IsRequired { get; set; }
    public long FileSizeBytes { get; set; }
    public string Checksum { get; set; } = "";
}

public class UpdateCheckResult
{
    public bool UpdateAvailable { get; set; }
    public UpdateInfo? LatestUpdate { get; set; }
    public string? ErrorMessage { get; set; }
}
