/*
 * Extracts .zip archives into a destination folder and reports which paths it can handle. Both
 * methods accept only a .zip extension, compared case-insensitively.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace HangarControl.Services.ModsHangar;

public class ArchiveService : IArchiveService
{
    public bool Extract(string archivePath, string destinationPath)
    {
        if (!File.Exists(archivePath))
        {
            return false;
        }

        // Any exception from extraction, such as a corrupt archive, becomes false. Files already
        // at the destination are overwritten.
        try
        {
            var extension = Path.GetExtension(archivePath).ToLowerInvariant();
            if (extension == ".zip")
            {
                ZipFile.ExtractToDirectory(archivePath, destinationPath, overwriteFiles: true);
                return true;
            }
            else
            {
                // Only .zip archives are supported
                return false;
            }
        }
        catch
        {
            return false;
        }

    }

    public bool IsSupported(string archivePath)
    {
        var extension = Path.GetExtension(archivePath).ToLowerInvariant();
        return extension == ".zip";
    }
}
