/*
 * Reads candidate UserCfg.opt files in order and returns the first InstalledPackagesPath found
 * with "Community" appended, or null when no candidate yields one. The Microsoft Store location is
 * tried before the roaming-profile one for each simulator. LooksLikePackagesFolder is a separate
 * check a caller can run on any proposed folder. Nothing is cached, so every call reads the files
 * again.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace HangarControl.Services
{
    /// <summary>
    /// Finds the Community folder each simulator reads: the InstalledPackagesPath line of the
    /// simulator's UserCfg.opt (Microsoft Store or Steam install), plus "Community".
    /// </summary>
    public static class MsfsPathDetector
    {
        /// <summary>
        /// Multiline lets ^ match at each line start; the captured path stops at the next quote, so
        /// a quoted value holding a quote is not matched.
        /// </summary>
        private static readonly Regex s_packagesLine = new(@"^\s*InstalledPackagesPath\s+""([^""]+)""", RegexOptions.Multiline);

        public static string? DetectMsfs2020Community() => Detect(
            Path.Combine(LocalAppData, "Packages", "Microsoft.FlightSimulator_8wekyb3d8bbwe", "LocalCache", "UserCfg.opt"),
            Path.Combine(RoamingAppData, "Microsoft Flight Simulator", "UserCfg.opt"));

        public static string? DetectMsfs2024Community() => Detect(
            Path.Combine(LocalAppData, "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalCache", "UserCfg.opt"),
            Path.Combine(RoamingAppData, "Microsoft Flight Simulator 2024", "UserCfg.opt"));

        /// <summary>
        /// A folder the simulator reads packages from sits beside an Official or StreamedPackages
        /// folder.
        /// </summary>
        public static bool LooksLikePackagesFolder(string? communityFolder)
        {
            if (string.IsNullOrWhiteSpace(communityFolder)) return false;
            // Trailing separators are trimmed so the parent is the real parent, e.g.
            // "E:\Packages\Community\" gives "E:\Packages".
            var parent = Path.GetDirectoryName(communityFolder.TrimEnd('\\', '/'));
            if (string.IsNullOrEmpty(parent)) return false;
            return Directory.Exists(Path.Combine(parent, "Official")) || Directory.Exists(Path.Combine(parent, "StreamedPackages"));
        }

        private static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        private static string RoamingAppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        private static string? Detect(params string[] userCfgFiles)
        {
            foreach (var cfg in userCfgFiles)
            {
                // A file that cannot be read is ignored and the next candidate is tried.
                try
                {
                    if (!File.Exists(cfg)) continue;
                    var m = s_packagesLine.Match(File.ReadAllText(cfg));
                    // The Community folder is not checked for existence here.
                    if (m.Success) return Path.Combine(m.Groups[1].Value.Trim(), "Community");
                }
                catch { }
            }
            return null;
        }
    }
}
