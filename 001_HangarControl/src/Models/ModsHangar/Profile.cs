using System;
using System.Text.Json.Serialization;

namespace HangarControl.Models.ModsHangar;

/// <summary>
/// A Mods Hangar profile: the repository the containers' items come from, the target they are
/// deployed into and the folder backups go to.
/// </summary>
public sealed class Profile
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string HangarId { get; set; } = "";
    public string Name { get; set; } = "";
    public ProfilePaths Paths { get; set; } = new();
    public LoggingConfig Logging { get; set; } = new();
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public DateTime ModifiedUtc { get; set; } = DateTime.UtcNow;

    public override string ToString() => Name;
}

public sealed class ProfilePaths
{
    public string Repository { get; set; } = "";
    public string Target { get; set; } = "";
    public string Backup { get; set; } = "";
}

public sealed class LoggingConfig
{
    public bool Enabled { get; set; }
    public string? Directory { get; set; }
}
