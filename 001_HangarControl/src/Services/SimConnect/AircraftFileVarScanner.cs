/*
 * Finds the L: variable and H: event names that an aircraft package refers to, in its text files
 * and in printable runs inside its .wasm binaries, and returns them as sorted lists with
 * duplicates removed. ScanLoadedAircraft resolves the package folder through FindPackage. It
 * reuses a cached Result while the timestamp from Stamp is unchanged; otherwise it runs Scan and
 * stores the new result. Scan walks the package recursively, filters files by extension and size,
 * and passes each file's text to Collect, which applies VarRx and the name-length rules. Failures
 * are traced and turned into a null return.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Services.SimConnect;

public static class AircraftFileVarScanner
{
    /// <summary>
    /// The same instance goes to every caller until the package stamp changes, which is why its
    /// members are init-only.
    /// </summary>
    public sealed class Result
    {
        public IReadOnlyList<string> LVars   { get; init; } = [];
        public IReadOnlyList<string> HEvents { get; init; } = [];
        public string PackageFolder { get; init; } = "";
    }

    /// <summary>
    /// Compared against ToLowerInvariant output, so ".XML" files are matched as well.
    /// </summary>
    private static readonly string[] TextExtensions = [".xml", ".js", ".mjs", ".html", ".htm", ".json"];

    // generous per-file ceilings keep a broken install from stalling the scan
    private const long MaxTextFileBytes = 40L * 1024 * 1024;
    private const long MaxWasmFileBytes = 120L * 1024 * 1024;
    /// <summary>
    /// Counts only files that pass the extension and size checks, so skipped files do not use up
    /// the limit.
    /// </summary>
    private const int MaxFiles = 20_000;

    /// <summary>
    /// Sets the minimum name lengths in Collect: 3 characters for an L: name (2 + 1) and 4 for an
    /// H: name (2 * 2).
    /// </summary>
    private const int MinHEventSegmentLength = 2;

    /// <summary>
    /// Matches an L:Var / H:Event reference. Requires an explicit L: or H: prefix.
    /// The lookarounds reject a prefix inside a longer name (FromL:, asL:) and names
    /// followed by path or macro characters.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex VarRx = new(
        @"(?<![A-Za-z0-9_])([LH]):([A-Za-z_][A-Za-z0-9_.]*[A-Za-z0-9_]|[A-Za-z_])(?![A-Za-z0-9_.#{}$@\[%])",
        System.Text.RegularExpressions.RegexOptions.Compiled |
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Keyed case-insensitively by package folder. Two concurrent misses on one package can both
    /// scan, and the later store is the one kept.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (DateTime Stamp, Result Result)> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static Result? ScanLoadedAircraft(string aircraftFile)
    {
        try
        {
            var package = FindPackage(aircraftFile);
            if (package == null)
            {
                var methodName = "AircraftFileVarScanner";
                var trace = new TraceMessage(41, 1, methodName, out bool _hcEmitTrace);
                if (_hcEmitTrace)
                {
                    trace.AppendLiteral("Aircraft package not found on disk for '");
                    trace.AppendFormatted(aircraftFile);
                    trace.AppendLiteral("'");
                }
                HcLog.Trace(methodName, ref trace);
                return null;
            }

            var stamp = Stamp(package);
            // A hit needs an equal stamp, so a newer write time on layout.json, or on the folder
            // when that file is absent, forces a fresh Scan.
            if (Cache.TryGetValue(package, out var hit) && hit.Stamp == stamp)
                return hit.Result;

            var result = Scan(package);
            Cache[package] = (stamp, result);
            return result;
        }
        catch (Exception ex)
        {
            var methodName = "AircraftFileVarScanner";
            var trace = new TraceMessage(20, 2, methodName, out bool _hcEmitTrace);
            if (_hcEmitTrace)
            {
                trace.AppendLiteral("Scan failed for '");
                trace.AppendFormatted(aircraftFile);
                trace.AppendLiteral("': ");
                trace.AppendFormatted(ex.Message);
            }
            HcLog.Trace(methodName, ref trace);
            return null;
        }
    }

    /// <summary>
    /// Maps an aircraft path to its package folder. A rooted path is walked upwards to
    /// the first folder holding layout.json; a relative path is looked up inside each
    /// package under the configured community folders and their Official and
    /// Official2024 siblings.
    /// </summary>
    public static string? FindPackage(string aircraftFile)
    {
        if (string.IsNullOrWhiteSpace(aircraftFile)) return null;

        // For example, "\"SimObjects/Airplanes/X/aircraft.cfg\"" becomes
        // SimObjects\Airplanes\X\aircraft.cfg.
        var path = aircraftFile.Trim().Trim('"').Replace('/', '\\');

        if (Path.IsPathRooted(path))
        {
            // A file starts the walk at its folder and an existing folder starts at itself. A path
            // that does not exist gives null, so the loop never runs. The walk ends at the drive
            // root, where GetDirectoryName returns null.
            var dir = File.Exists(path) ? Path.GetDirectoryName(path) : Directory.Exists(path) ? path : null;
            while (dir != null)
            {
                if (File.Exists(Path.Combine(dir, "layout.json"))) return dir;
                dir = Path.GetDirectoryName(dir);
            }
            return null;
        }

        // Without this, a leading backslash would count as rooted, and Path.Combine would drop the
        // candidate folder.
        var rooted = path.TrimStart('\\');

        // The first candidate folder holding the relative file wins. Community folders are tried
        // before their Official siblings, in the order PackageRoots yields them.
        foreach (var root in PackageRoots())
        {
            IEnumerable<string> children;
            try { children = Directory.EnumerateDirectories(root); }
            catch { continue; }
            foreach (var child in children)
            {
                try { if (File.Exists(Path.Combine(child, rooted))) return child; }
                catch { }
            }
        }
        return null;
    }

    /// <summary>Configured community folders, each followed by the packages in its Official and Official2024 siblings.</summary>
    private static IEnumerable<string> PackageRoots()
    {
        // Stops a folder from being yielded twice when both configured paths are equal or share a
        // parent.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var configured = new List<string>();
        try
        {
            // If loading settings throws, nothing is configured and no roots are yielded.
            var paths = new SettingsStore().LoadSimPaths();
            configured.Add(paths.Msfs2020Community);
            configured.Add(paths.Msfs2024Community);
        }
        catch { }

        foreach (var root in configured)
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) continue;
            if (seen.Add(root)) yield return root;

            // The trim keeps "D:\Packages\Community\" from returning itself as its parent; it
            // yields "D:\Packages", which leads to "D:\Packages\Official".
            var packagesRoot = Path.GetDirectoryName(root.TrimEnd('\\'));
            if (packagesRoot == null) continue;
            foreach (var sibling in new[] { "Official", "Official2024" })
            {
                var dir = Path.Combine(packagesRoot, sibling);
                if (!Directory.Exists(dir)) continue;
                IEnumerable<string> kids;
                try { kids = Directory.EnumerateDirectories(dir); }
                catch { continue; }
                foreach (var kid in kids)
                    if (seen.Add(kid)) yield return kid;
            }
        }
    }

    /// <summary>
    /// Any I/O error gives DateTime.MinValue instead of throwing.
    /// </summary>
    private static DateTime Stamp(string package)
    {
        try
        {
            // layout.json's write time stands for the package when present,
            // otherwise the package folder's own write time is used.
            var layout = Path.Combine(package, "layout.json");
            return File.Exists(layout) ? File.GetLastWriteTimeUtc(layout) : Directory.GetLastWriteTimeUtc(package);
        }
        catch { return DateTime.MinValue; }
    }

    private static Result Scan(string package)
    {
        var lvars = new HashSet<string>(StringComparer.Ordinal);
        var hevents = new HashSet<string>(StringComparer.Ordinal);
        var filesRead = 0;
        var timer = System.Diagnostics.Stopwatch.StartNew();

        IEnumerable<string> files;
        // AttributesToSkip = 0 includes hidden and system files, which are skipped by default.
        // IgnoreInaccessible skips folders that cannot be read.
        try { files = Directory.EnumerateFiles(package, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0, MatchType = MatchType.Win32 }); }
        catch { files = []; }

        foreach (var file in files)
        {
            if (filesRead >= MaxFiles) break;
            var ext = Path.GetExtension(file).ToLowerInvariant();
            var isWasm = ext == ".wasm";
            if (!isWasm && !TextExtensions.Contains(ext)) continue;

            try
            {
                var length = new FileInfo(file).Length;
                // Empty and oversized files are skipped before filesRead is incremented.
                if (length == 0 || length > (isWasm ? MaxWasmFileBytes : MaxTextFileBytes)) continue;
                filesRead++;
                // Errors are swallowed per file, so one unreadable file does not end the scan.
                Collect(isWasm ? PrintableText(File.ReadAllBytes(file)) : File.ReadAllText(file),
                        lvars, hevents);
            }
            catch { }
        }

        // The sets deduplicate ordinally, so "abc" and "ABC" both survive. Only the output order
        // is case-insensitive.
        var result = new Result
        {
            PackageFolder = package,
            LVars   = [.. lvars.OrderBy(n => n, StringComparer.OrdinalIgnoreCase)],
            HEvents = [.. hevents.OrderBy(n => n, StringComparer.OrdinalIgnoreCase)],
        };
        {
            var methodName = "AircraftFileVarScanner";
            var trace = new TraceMessage(42, 5, methodName, out bool _hcEmitTrace);
            if (_hcEmitTrace)
            {
                trace.AppendLiteral("Read ");
                trace.AppendFormatted(filesRead);
                trace.AppendLiteral(" files of ");
                trace.AppendFormatted(Path.GetFileName(package));
                trace.AppendLiteral(" in ");
                trace.AppendFormatted(timer.ElapsedMilliseconds);
                trace.AppendLiteral(" ms: ");
                trace.AppendFormatted(result.LVars.Count);
                trace.AppendLiteral(" L:Vars, ");
                trace.AppendFormatted(result.HEvents.Count);
                trace.AppendLiteral(" H:Events");
            }
            HcLog.Trace(methodName, ref trace);
        }
        return result;
    }

    /// <summary>
    /// Adds every distinct name under an L:/H: prefix in a text buffer.
    /// </summary>
    public static void Collect(string text, HashSet<string> lvars, HashSet<string> hevents)
    {
        // Group 1 is the prefix and group 2 is the name. The lookahead also defeats backtracking:
        // in "L:Foo.bar#" every shorter candidate is followed by a name character, so nothing
        // matches.
        foreach (System.Text.RegularExpressions.Match m in VarRx.Matches(text))
        {
            var name = m.Groups[2].Value;
            if (m.Groups[1].Value == "L")
            {
                // LVarCatalog.IsPlainLVarName makes the final decision on L: names.
                if (name.Length >= MinHEventSegmentLength + 1 && LVarCatalog.IsPlainLVarName(name))
                    lvars.Add(name);
            }
            else if (name.Length >= MinHEventSegmentLength * 2 && name.Contains('_') &&
                     !name.Contains('.'))
                hevents.Add(name);
        }
    }

    /// <summary>
    /// Extracts printable ASCII runs, in the way the strings tool does, so the regex can search
    /// binary code.
    /// </summary>
    private static string PrintableText(byte[] bytes)
    {
        var sb = new StringBuilder(bytes.Length / 8);
        var runStart = -1;
        // The loop runs one past the end, so a run that ends at the last byte is still flushed.
        for (var i = 0; i <= bytes.Length; i++)
        {
            if (i < bytes.Length && bytes[i] >= 32 && bytes[i] < 127)
            {
                if (runStart < 0) runStart = i;
            }
            else
            {
                // Runs shorter than 4 bytes are dropped. The newline after each run gives VarRx a
                // boundary, so text from neighbouring runs does not merge into one name. For
                // example, "L:ab\0xyz" gives "L:ab\n", and "xyz" is discarded.
                if (runStart >= 0 && i - runStart >= 4) { sb.Append(Encoding.ASCII.GetString(bytes, runStart, i - runStart)); sb.Append('\n'); }
                runStart = -1;
            }
        }
        return sb.ToString();
    }
}
