namespace HangarControl.Services.ModsHangar;

/// <summary>
/// There are two CanCreateHardLink overloads: one checks a single path, the other a link and target
/// pair, since a hard link needs both paths on the same filesystem.
/// </summary>
public interface ILinkService
{
    /// <summary>
    /// Creates a directory junction (Windows reparse point) from junctionPath to targetPath.
    /// </summary>
    bool CreateJunction(string junctionPath, string targetPath);

    /// <summary>
    /// Creates a hard link for a single file (both paths must be on the same filesystem).
    /// </summary>
    bool CreateHardLink(string linkPath, string targetPath);

    /// <summary>
    /// Removes a junction (directory) or hard-link (file).
    /// </summary>
    bool RemoveLink(string path, bool isDirectory);

    /// <summary>
    /// Checks if hard links are supported on this filesystem.
    /// </summary>
    bool CanCreateHardLink(string path);

    /// <summary>
    /// Creates a directory link from linkPath to targetPath and reports which kind of link was made or why it failed.
    /// </summary>
    bool CreateDirectoryLink(string linkPath, string targetPath, out string linkKind, out string failureReason);

    /// <summary>
    /// Checks if a hard link from linkPath to targetPath can be created.
    /// </summary>
    bool CanCreateHardLink(string linkPath, string targetPath);
}
