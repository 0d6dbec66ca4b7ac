namespace DCSExportManager.Services;

/// <summary>
/// The outcome of checking what the Generate button would produce: errors and warnings.
/// </summary>
public class GenerateCheckResult
{
    /// <summary>
    /// Warnings alone also make the result not clean.
    /// </summary>
    public bool IsClean => Errors.Count == 0 && Warnings.Count == 0;

    public List<string> Errors { get; } = new();

    public List<string> Warnings { get; } = new();
}
