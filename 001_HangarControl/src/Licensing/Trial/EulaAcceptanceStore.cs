using System;
using System.IO;
using System.Text.Json;

namespace HangarControl.Licensing.Trial
{
    /// <summary>
    /// Records that the user accepted the licence agreement (EulaAcceptanceDialog), in
    /// %LOCALAPPDATA%\HangarControl\eula.json. The start asks again until it is recorded.
    /// </summary>
    public sealed class EulaAcceptanceStore
    {
        /// <summary>The agreement's version; a new version has to be accepted again.</summary>
        public const string CurrentVersion = "1.0";

        public static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HangarControl", "eula.json");

        private sealed class Record
        {
            public string Version { get; set; } = "";
            public DateTime AcceptedAtUtc { get; set; }
        }

        public bool HasAccepted()
        {
            try
            {
                return File.Exists(FilePath)
                    && JsonSerializer.Deserialize<Record>(File.ReadAllText(FilePath))?.Version == CurrentVersion;
            }
            catch { return false; }
        }

        /// <summary>Throws when the record cannot be written, so the dialog can say so.</summary>
        public void SaveAcceptance()
        {
            var record = new Record { Version = CurrentVersion, AcceptedAtUtc = DateTime.UtcNow };
            HangarControl.Services.AtomicFile.WriteAllText(FilePath, JsonSerializer.Serialize(record));
        }
    }
}
