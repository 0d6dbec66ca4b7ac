using System.Collections.Generic;
using HangarControl.Models.ModsHangar;

namespace HangarControl.Services.ModsHangar;

/// <summary>
/// GameKey is the value that IGameAdapterFactory.GetAdapter is queried with. SuggestDefaultTarget
/// is nullable, so a game may offer no default target.
/// </summary>
public interface IGameAdapter
{
    /// <summary>
    /// Provides the default target path suggestion for this game (e.g., Community folder for MSFS).
    /// </summary>
    string? SuggestDefaultTarget();

    /// <summary>
    /// Validates a container item before deployment.
    /// </summary>
    IEnumerable<ValidationIssue> ValidateItem(ContainerItem item, string sourceAbs, string targetAbs);

    /// <summary>
    /// Extracts dependencies from a container source path (game-specific).
    /// </summary>
    IEnumerable<DependencyRef> GetDependencies(string sourceAbs);

    /// <summary>
    /// Normalizes an extracted archive directory to the expected structure for this game.
    /// </summary>
    ImportResult NormalizeImport(string extractedRoot);

    /// <summary>
    /// Game key identifier (e.g., "msfs2020", "dcs", "xplane").
    /// </summary>
    string GameKey { get; }

    /// <summary>
    /// Human-readable game name for UI display.
    /// </summary>
    string DisplayName { get; }
}
