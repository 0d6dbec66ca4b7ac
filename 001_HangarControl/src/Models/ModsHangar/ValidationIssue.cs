/*
 * One validation finding: a severity, a message and code, plus optional source, target and
 * expected paths and the id of the affected item.
 */
using System.Text.Json.Serialization;

namespace HangarControl.Models.ModsHangar;

public sealed class ValidationIssue
{
    public IssueSeverity Severity { get; set; }

    public string? ExpectedRelPath { get; set; }
    public string Message { get; set; } = "";
    public string? SourcePath { get; set; }
    public string? TargetPath { get; set; }

    public string Code { get; set; } = "";
    public string? ItemId { get; set; }
}
