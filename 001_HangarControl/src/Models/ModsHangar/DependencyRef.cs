/*
 * Reference to something a container needs, with an optional expected relative path and source
 * file; Required is true unless set false.
 */
using System.Text.Json.Serialization;

namespace HangarControl.Models.ModsHangar;

public sealed class DependencyRef
{
    public string Name { get; set; } = "";
    public string? ExpectedRelPath { get; set; }
    public string? SourceFile { get; set; }
    public bool Required { get; set; } = true;

    public string Id { get; set; } = "";
    public string? DisplayName { get; set; }
    public string? Version { get; set; }
}
