using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace HangarControl.Services.Pmdg;

/// <summary>
/// Operates on PMDG aircraft Options.ini files (in MSFS package "work" folders) to enable
/// external SDK broadcast.
///
/// Behaviour:
/// • Ensures the [SDK] section exists in every "*_Options.ini" found in the "work" folder
///   of each pmdg-aircraft-* package under the known MSFS package roots.
/// • Sets EnableDataBroadcast=1 and EnableCDUBroadcast.0/.1=1 as requested — files whose
///   name starts with "777" also receive EnableCDUBroadcast.2=1 (third unit).
/// • Missing keys are added; existing keys without "=1" are rewritten to "=1".
/// </summary>
internal static class PmdgIniTool
{
    /// <summary>
    /// Every path in FoundIniFiles ends up in exactly one of UpdatedIniFiles, SkippedIniFiles or
    /// Errors. Entries in Errors are prefixed with the path.
    /// </summary>
    public sealed class Result
    {
        public List<string> FoundIniFiles { get; } = new();
        public List<string> UpdatedIniFiles { get; } = new();
        public List<string> SkippedIniFiles { get; } = new();
        public List<string> Errors { get; } = new();
    }

    /// <summary>
    /// Failures go into Errors instead of being thrown. An exception while discovering folders ends
    /// the whole walk, and the result keeps what was gathered up to then.
    /// </summary>
    public static Result ApplySdkBroadcast(bool enableCdu0 = true, bool enableCdu1 = true)
    {
        var result = new Result();
        try
        {
            foreach (var workDir in EnumeratePmdgWorkDirs())
            {
                IEnumerable<string> files = Enumerable.Empty<string>();
                try { files = Directory.EnumerateFiles(workDir, "*_Options.ini", SearchOption.TopDirectoryOnly); }
                catch { /* unreadable folder — skip */ }

                foreach (var iniPath in files)
                {
                    // Recorded before processing, so a file that later fails still counts as
                    // found.
                    result.FoundIniFiles.Add(iniPath);
                    try
                    {
                        // 777 family has 3 CDU units (CDU0/1/2) — recognised by an ini file name
                        // starting with "777". Everything else keeps the 2-unit setting.
                        bool is777 = Path.GetFileName(iniPath).StartsWith("777", StringComparison.OrdinalIgnoreCase);
                        // The third CDU key is only requested when the second one is. With
                        // enableCdu1 false, a 777 file gets no EnableCDUBroadcast.2 either.
                        var changed = EnsureSdkSection(iniPath, enableCdu0, enableCdu1, is777 && enableCdu1);
                        (changed ? result.UpdatedIniFiles : result.SkippedIniFiles).Add(iniPath);
                    }
                    catch (Exception ex)
                    {
                        result.Errors.Add($"{iniPath}: {ex.Message}");
                    }
                }
            }
        }
        catch (Exception ex) { result.Errors.Add(ex.Message); }
        return result;
    }

    /// <summary>
    /// Walks all known MSFS package roots looking for "pmdg-aircraft-*" folders + their
    /// "work" subfolder. Covers MS Store MSFS 2020 and 2024 plus the Roaming AppData installs.
    /// </summary>
    private static IEnumerable<string> EnumeratePmdgWorkDirs()
    {
        var roots = new List<string>();
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        // MSFS 2020 — MS Store packaging (most common)
        var packages = Path.Combine(localAppData, "Packages", "Microsoft.FlightSimulator_8wekyb3d8bbwe", "LocalState", "Packages");
        roots.Add(packages);

        // MSFS 2024 — MS Store packaging.
        var packages2024 = Path.Combine(localAppData, "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalState", "Packages");
        roots.Add(packages2024);

        // Microsoft Flight Simulator 2024 (some setups have
        // it under LocalState\WASM separately to LocalState\Packages).
        var mfs2024Wasm = Path.Combine(localAppData, "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalState", "WASM", "MSFS2024");
        roots.Add(mfs2024Wasm);

        // Steam / Legacy / Dev installs
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); // AppData\Roaming
        if (Directory.Exists(appData))
        {
            foreach (var msfsRoot in Directory.EnumerateDirectories(appData, "Microsoft Flight Simulator*", SearchOption.TopDirectoryOnly))
            {
                roots.Add(Path.Combine(msfsRoot, "Packages"));
                roots.Add(Path.Combine(msfsRoot, "WASM", "MSFS2024"));
            }
        }

        // Walk every candidate root, accept any pmdg-aircraft-* directory, and yield the
        // matching work folder. This catches new PMDG airframes without hardcoding the list.
        foreach (var root in roots.Where(Directory.Exists))
        {
            // Direct: Packages\pmdg-aircraft-*\work
            foreach (var pmdgDir in EnumerateDirectoriesSafe(root, "pmdg-aircraft-*"))
            {
                var work = Path.Combine(pmdgDir, "work");
                if (Directory.Exists(work)) yield return work;
            }
            // Community\pmdg-aircraft-*\work
            var community = Path.Combine(root, "Community");
            foreach (var pmdgDir in EnumerateDirectoriesSafe(community, "pmdg-aircraft-*"))
            {
                var work = Path.Combine(pmdgDir, "work");
                if (Directory.Exists(work)) yield return work;
            }
            // Official\OneStore + Official\Steam
            var official = Path.Combine(root, "Official");
            foreach (var sub in new[] { "OneStore", "Steam" })
            {
                var officialSub = Path.Combine(official, sub);
                foreach (var pmdgDir in EnumerateDirectoriesSafe(officialSub, "pmdg-aircraft-*"))
                {
                    var work = Path.Combine(pmdgDir, "work");
                    if (Directory.Exists(work)) yield return work;
                }
            }
        }
    }

    /// <summary>
    /// Yields nothing when the parent is missing or the listing cannot be started, so callers can
    /// probe optional folders such as Community without checking first.
    /// </summary>
    internal static IEnumerable<string> EnumerateDirectoriesSafe(string parent, string pattern)
    {
        if (!Directory.Exists(parent)) yield break;
        IEnumerable<string> dirs;
        try { dirs = Directory.EnumerateDirectories(parent, pattern, SearchOption.TopDirectoryOnly); }
        catch { yield break; }
        foreach (var d in dirs) yield return d;
    }

    private static bool EnsureSdkSection(string path, bool cdu0, bool cdu1, bool cdu2)
    {
        var content = File.ReadAllText(path, Encoding.UTF8);
        // CRLF is folded to LF before splitting, and the file is written back with CRLF. An
        // LF-only file therefore comes out with CRLF endings once it is changed.
        var lines = new List<string>(content.Replace("\r\n", "\n").Split('\n'));

        bool sectionFound = false;
        int sectionStart = -1;
        int sectionEnd = lines.Count;

        for (int i = 0; i < lines.Count; i++)
        {
            var trimmed = lines[i].Trim();
            // The header match ignores surrounding whitespace and case. Only the first [SDK]
            // section is examined.
            if (trimmed.StartsWith("[", StringComparison.Ordinal) && trimmed.EndsWith("]", StringComparison.Ordinal)
                && string.Equals(trimmed, "[SDK]", StringComparison.OrdinalIgnoreCase))
            {
                sectionFound = true;
                sectionStart = i;
                sectionEnd = lines.Count;
                // The section runs until the next bracketed line or the end of the file. Blank and
                // comment lines inside that range belong to it.
                for (int j = i + 1; j < lines.Count; j++)
                {
                    var t = lines[j].Trim();
                    if (t.StartsWith("[") && t.EndsWith("]"))
                    {
                        sectionEnd = j;
                        break;
                    }
                }
                break;
            }
        }

        // A new section is appended after a blank separator line. A file that already ended with a
        // newline ends in an empty element here, so no second blank line is added.
        if (!sectionFound)
        {
            // Append a fresh [SDK] section at end of file.
            if (lines.Count > 0 && lines[lines.Count - 1].Trim().Length > 0) lines.Add(string.Empty);
            sectionStart = lines.Count;
            lines.Add("[SDK]");
            lines.Add("EnableDataBroadcast=1");
            if (cdu0) lines.Add("EnableCDUBroadcast.0=1");
            if (cdu1) lines.Add("EnableCDUBroadcast.1=1");
            if (cdu2) lines.Add("EnableCDUBroadcast.2=1");
            return WriteIfChanged(path, content, string.Join("\r\n", lines) + "\r\n");
        }

        bool modified = false;
        bool hasData = false, hasCdu0 = false, hasCdu1 = false, hasCdu2 = false;
        for (int i = sectionStart + 1; i < sectionEnd; i++)
        {
            var t = lines[i].Trim();
            // Keys are matched by prefix after trimming. EnableDataBroadcast is always forced on.
            // A CDU key is only rewritten when that unit was requested; an unrequested key is left
            // as found.
            if (t.StartsWith("EnableDataBroadcast", StringComparison.OrdinalIgnoreCase))
            {
                hasData = true;
                // A line that already contains "=1" anywhere is left untouched, so its spacing and
                // any trailing text survive.
                if (!t.Contains("=1")) { lines[i] = "EnableDataBroadcast=1"; modified = true; }
            }
            else if (t.StartsWith("EnableCDUBroadcast.0", StringComparison.OrdinalIgnoreCase))
            {
                hasCdu0 = true;
                if (cdu0 && !t.Contains("=1")) { lines[i] = "EnableCDUBroadcast.0=1"; modified = true; }
            }
            else if (t.StartsWith("EnableCDUBroadcast.1", StringComparison.OrdinalIgnoreCase))
            {
                hasCdu1 = true;
                if (cdu1 && !t.Contains("=1")) { lines[i] = "EnableCDUBroadcast.1=1"; modified = true; }
            }
            else if (t.StartsWith("EnableCDUBroadcast.2", StringComparison.OrdinalIgnoreCase))
            {
                hasCdu2 = true;
                if (cdu2 && !t.Contains("=1")) { lines[i] = "EnableCDUBroadcast.2=1"; modified = true; }
            }
        }

        // Missing keys go at the end of the section, just before the next header. Bumping
        // sectionEnd after each insert keeps them in the order data, .0, .1, .2.
        if (!hasData) { lines.Insert(sectionEnd, "EnableDataBroadcast=1"); sectionEnd++; modified = true; }
        if (cdu0 && !hasCdu0) { lines.Insert(sectionEnd, "EnableCDUBroadcast.0=1"); sectionEnd++; modified = true; }
        if (cdu1 && !hasCdu1) { lines.Insert(sectionEnd, "EnableCDUBroadcast.1=1"); sectionEnd++; modified = true; }
        if (cdu2 && !hasCdu2) { lines.Insert(sectionEnd, "EnableCDUBroadcast.2=1"); sectionEnd++; modified = true; }

        // Nothing is written when every requested key was already present with "=1".
        if (modified)
            return WriteIfChanged(path, content, string.Join("\r\n", lines) + "\r\n");

        return false;
    }

    private static bool WriteIfChanged(string path, string before, string after)
    {
        // Line endings are folded before comparing, so a CRLF versus LF difference alone never
        // triggers a write.
        var a = before.Replace("\r\n", "\n");
        var b = after.Replace("\r\n", "\n");
        if (string.Equals(a, b, StringComparison.Ordinal))
            return false;
        // The backup name has one-second resolution. A second write within the same second finds
        // the backup already there, the copy throws, and the save goes ahead without a new backup.
        var bak = $"{path}.bak-{DateTime.Now:yyyyMMdd-HHmmss}";
        try { File.Copy(path, bak, overwrite: false); } catch { /* backup is best-effort; save anyway */ }
        // Encoding.UTF8 writes a byte order mark, so the saved file starts with one even when the
        // original did not.
        File.WriteAllText(path, after, Encoding.UTF8);
        return true;
    }
}
