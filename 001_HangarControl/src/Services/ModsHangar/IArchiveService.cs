namespace HangarControl.Services.ModsHangar;

/// <summary>
/// Extract reports failure through its bool result.
/// </summary>
public interface IArchiveService
{
    /// <summary>
    /// Extrahiert ein Archiv in ein Zielverzeichnis
    /// </summary>
    bool Extract(string archivePath, string destinationPath);

    /// <summary>
    /// Prüft ob ein Archiv unterstützt wird
    /// </summary>
    bool IsSupported(string archivePath);
}
