using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Helpers
{
    /// <summary>
    /// Ensures SimMonitor executable is extracted from embedded resource to LocalAppData.
    ///
    /// Versioning: the embedded payload is a zip of the SimMonitor build output. Its size
    /// can change on every compile, so a size-change test would copy SimMonitor over itself
    /// needlessly and leave running SimMonitor processes aiming at a deleted directory.
    /// Extraction is gated on a stamp (payload size + SHA-256) written after each
    /// extraction; same payload, no-op.
    /// </summary>
    public static class SimMonitorExtractor
    {
        /// <summary>
        /// The stamp lives inside the extracted folder, so wiping the folder also removes it, and
        /// it is only rewritten after a full unpack.
        /// </summary>
        private const string StampFileName = "payload.stamp";

        /// <summary>
        /// Extracts SimMonitor.zip from embedded resources to LocalAppData\HangarControl\Tools\SimMonitor
        /// if it doesn't already exist, or if the embedded payload differs from the installed one.
        /// </summary>
        public static void EnsureExtracted()
        {
            // Callers never see an exception from this method; every failure is only logged.
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                var resourceName = FindResourceName(assembly);

                if (resourceName == null)
                {
                    HcLog.Trace("SimMonitorExtractor", "[SimMonitorExtractor] No embedded SimMonitor.zip found - skipping extraction");
                    App.Logger?.LogWarning("HangarControl", "SIMMON-EXTRACT-002",
                        "SimMonitor.zip is not embedded in this build; SimMonitor cannot be deployed or updated.", null);
                    return;
                }

                string embeddedStamp;
                using (var resourceStream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (resourceStream == null)
                    {
                        App.Logger?.LogWarning("HangarControl", "SIMMON-EXTRACT-003",
                            $"SimMonitor.zip resource '{resourceName}' could not be opened.", null);
                        return;
                    }

                    // This stream is disposed right after hashing, because hashing reads it to the
                    // end; extraction opens a fresh one.
                    embeddedStamp = ComputeStamp(resourceStream);
                }

                var installedStamp = ReadInstalledStamp();
                // Both the stamp and the exe must be present; a missing exe forces redeployment
                // even if the stamp matches. A null installed stamp never equals a computed one.
                if (string.Equals(embeddedStamp, installedStamp, StringComparison.Ordinal)
                    && File.Exists(SimMonitorExe))
                {
                    HcLog.Trace("SimMonitorExtractor", "[SimMonitorExtractor] SimMonitor payload matches - nothing to do");
                    return;
                }

                HcLog.Trace("SimMonitorExtractor", $"[SimMonitorExtractor] Deploying SimMonitor (embedded: {embeddedStamp}, installed: {installedStamp ?? "none"})");
                ExtractSimMonitor(assembly, resourceName, embeddedStamp);

                HcLog.Trace("SimMonitorExtractor", "[SimMonitorExtractor] Extraction complete");
            }
            catch (Exception ex)
            {
                HcLog.Trace("SimMonitorExtractor", $"[SimMonitorExtractor] Extraction failed: {ex.Message}");
                App.Logger?.LogWarning("HangarControl", "SIMMON-EXTRACT-001",
                    $"SimMonitor extraction failed: {ex.Message}", null);
            }
        }

        /// <summary>Locate the embedded SimMonitor.zip by resource suffix, logging all contents if not found.</summary>
        private static string FindResourceName(Assembly assembly)
        {
            var allResourceNames = assembly.GetManifestResourceNames();
            var resourceName = allResourceNames
                .FirstOrDefault(n => n.EndsWith("SimMonitor.zip", StringComparison.OrdinalIgnoreCase));

            if (resourceName == null)
            {
                HcLog.Trace("SimMonitorExtractor", $"[SimMonitorExtractor] SimMonitor.zip not found among {allResourceNames.Length} embedded resources:");
                foreach (var name in allResourceNames)
                    HcLog.Trace("SimMonitorExtractor", $"[SimMonitorExtractor]   - {name}");
            }
            else
            {
                HcLog.Trace("SimMonitorExtractor", $"[SimMonitorExtractor] Using resource: {resourceName}");
            }

            return resourceName;
        }

        /// <summary>Payload identity: byte length + SHA-256.</summary>
        private static string ComputeStamp(Stream stream)
        {
            // We already hold an open stream for resource extraction, so hash it in place.
            // Stamp = "<length>:<sha256>".
            var length = stream.CanSeek ? stream.Length.ToString(CultureInfo.InvariantCulture) : "?";
            // Example: a 1048576-byte payload gives "1048576:" followed by 64 upper-case hex
            // digits; a stream that cannot seek gives "?:" and the hash.
            using var sha = SHA256.Create();
            var hash = sha.ComputeHash(stream);   // leaves the stream positioned at the end...
            return length + ":" + Convert.ToHexString(hash);
        }

        private static string ReadInstalledStamp()
        {
            try
            {
                // Trim lets a trailing newline still compare equal; an unreadable file counts as
                // no stamp, which triggers redeployment.
                return File.Exists(StampFile) ? File.ReadAllText(StampFile).Trim() : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>Read version.txt out of the zip if the payload ships one. Trace-only, so a support log shows what the embedded payload claims to be.</summary>
        private static string TryReadZipVersion(System.IO.Compression.ZipArchive archive)
        {
            try
            {
                var entry = archive.GetEntry("version.txt");
                // A missing entry and a read failure both report "unknown"; neither stops
                // extraction.
                if (entry == null) return "unknown";
                using var sr = new StreamReader(entry.Open());
                return sr.ReadToEnd().Trim();
            }
            catch (Exception) { return "unknown"; }
        }

        /// <summary>Wipe the tools folder, unpack the embedded zip and write the stamp.</summary>
        private static void ExtractSimMonitor(Assembly assembly, string resourceName, string stamp)
        {
            using var stream = assembly.GetManifestResourceStream(resourceName)
                ?? throw new InvalidOperationException("Failed to read SimMonitor.zip resource stream");

            // Delete old version first
            if (Directory.Exists(SimMonitorFolder))
            {
                // Up to four attempts, 500 ms apart (1.5 s of waiting at most), for files still
                // held open. The fourth failure is not caught and aborts before anything is
                // unpacked.
                for (int attempt = 0; attempt < 4; attempt++)
                {
                    try
                    {
                        Directory.Delete(SimMonitorFolder, recursive: true);
                        break;
                    }
                    catch (Exception) when (attempt < 3)
                    {
                        Thread.Sleep(500);
                    }
                }
            }

            // Only the parent folder is created here; ExtractToDirectory creates the target folder
            // itself and throws if a file is already present, which is why the folder is wiped
            // first.
            Directory.CreateDirectory(Path.GetDirectoryName(SimMonitorFolder)!);

            using (var archive = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Read))
            {
                // Support logging only; the stamp, not version.txt, decides whether to redeploy.
                HcLog.Trace("SimMonitorExtractor", $"[SimMonitorExtractor] Payload version.txt reports: {TryReadZipVersion(archive)}");
                archive.ExtractToDirectory(SimMonitorFolder);
            }
            // The stamp is written last, so an interrupted extraction leaves no matching stamp and
            // the next run extracts again.
            File.WriteAllText(StampFile, stamp);
        }

        /// <summary>
        /// Static initialisers run in textual order; StampFile and SimMonitorExe read this field,
        /// so it must stay declared above them.
        /// </summary>
        private static readonly string SimMonitorFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "HangarControl",
            "Tools",
            "SimMonitor");

        private static readonly string StampFile = Path.Combine(SimMonitorFolder, StampFileName);

        private static readonly string SimMonitorExe = Path.Combine(SimMonitorFolder, "SimMonitor.exe");
    }
}
