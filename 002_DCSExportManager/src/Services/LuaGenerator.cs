using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DCSExportManager.Models;

namespace DCSExportManager.Services;

/// <summary>
/// Writes three artefacts from a MasterExportProfile and patches options.lua:
///
///   1. Config/MonitorSetup/{Profile}.lua       — viewports relative to main view
///   2. Scripts/DCSExportManager_Viewports.lua  — per-aircraft summary of each exported display
///   3. Scripts/Export.lua                      — single dofile() call to our viewports script
/// </summary>
public class LuaGenerator
{
    private const string MonitorSetupFolder = @"Config\MonitorSetup";
    private const string ScriptsFolder      = "Scripts";
    private const string ExportLuaFile      = "Export.lua";
    private const string OurTag             = "-- DCSExportManager";
    private const string OurBlockStart      = "-- [DCSExportManager:START]";
    private const string OurBlockEnd        = "-- [DCSExportManager:END]";
    private const string ViewportsScriptName = "DCSExportManager_Viewports.lua";
    private const string OptionsBackupSuffix = ".DCSExportManager.bak";

    private readonly string _dcsSavedGamesPath;

    public LuaGenerator(string dcsSavedGamesPath)
    {
        _dcsSavedGamesPath = dcsSavedGamesPath;
    }

    /// <summary>
    /// Writes MonitorSetup .lua, viewports script, Export.lua dofile reference, and patches options.lua.
    /// </summary>
    public string Generate(MasterExportProfile profile)
    {
        var log = new StringBuilder();

        // ── Collect all viewports ────────────────────────────────────────
        var allExports = new List<ExportEntry>();
        foreach (var ac in profile.AircraftConfigs)
            allExports.AddRange(ac.Exports);

        // ── 1. MonitorSetup ────────────────────────────────────────────────
        var setupFile = WriteMonitorSetupLua(profile, allExports);
        log.AppendLine($"MonitorSetup: {Path.GetFileName(setupFile)}");

        if (allExports.Count > 0)
        {
            // ── 2. Viewports script ─────────────────────────────────────
            var viewportsScript = WriteViewportsScript(profile, allExports);
            log.AppendLine($"Viewports script: {ViewportsScriptName}");

            // ── 3. Single dofile in Export.lua ──────────────────────────
            var exportResult = InjectIntoExportLua(viewportsScript);
            log.AppendLine($"Export.lua: {exportResult}");

            var aircraftCount = profile.AircraftConfigs.Count(ac => ac.Exports.Count > 0);
            log.AppendLine();
            log.AppendLine($"Total: {allExports.Count} viewport(s) across {aircraftCount} aircraft.");
        }
        else
        {
            log.AppendLine("Display control only — no MFD viewports configured.");
        }

        var dcsResult = PatchDcsOptions(profile, allExports);
        log.AppendLine($"DCS Options: {dcsResult}");

        // The window the files were written for; the DCS window pull puts DCS there.
        var bounds = GetWindowBounds(profile, allExports);
        profile.GeneratedX = bounds.MinX;
        profile.GeneratedY = bounds.MinY;
        profile.GeneratedWidth = bounds.Width;
        profile.GeneratedHeight = bounds.Height;

        return log.ToString();
    }

    // ══════════════════════════════════════════════════════════════════════
    //  RESET — removes all DCSExportManager entries from game files
    // ══════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Removes all DCSExportManager content from game files, restoring defaults:
    ///   1. Deletes our MonitorSetup .lua file(s) (identified by tag)
    ///   2. Deletes DCSExportManager_Viewports.lua
    ///   3. Cleans Export.lua (removes our tagged lines)
    ///   4. Puts back the options.lua values saved before it was first patched
    /// Does NOT touch SavedLayout.lua — that's the in-game layout designer's file.
    /// </summary>
    public string ResetToDefault()
    {
        var log = new StringBuilder();

        // --- 1. Delete our MonitorSetup files ---
        var setupFolder = Path.Combine(_dcsSavedGamesPath, MonitorSetupFolder);
        if (Directory.Exists(setupFolder))
        {
            var ours = Directory.GetFiles(setupFolder, "*.lua")
                               .Where(f => FileContainsOurTag(f))
                               .ToList();
            foreach (var f in ours)
            {
                try
                {
                    File.Delete(f);
                    log.AppendLine($"Deleted: Config/MonitorSetup/{Path.GetFileName(f)}");
                }
                catch (Exception ex)
                {
                    log.AppendLine($"Could not delete {Path.GetFileName(f)}: {ex.Message}");
                }
            }
            if (ours.Count == 0)
                log.AppendLine("No MonitorSetup files to remove.");
        }
        else
        {
            log.AppendLine("No MonitorSetup folder found.");
        }

        // --- 2. Delete our viewports script ---
        var scriptsFolder = Path.Combine(_dcsSavedGamesPath, ScriptsFolder);
        var viewportsPath = Path.Combine(scriptsFolder, ViewportsScriptName);
        if (File.Exists(viewportsPath))
        {
            try
            {
                File.Delete(viewportsPath);
                log.AppendLine($"Deleted: Scripts/{ViewportsScriptName}");
            }
            catch (Exception ex)
            {
                log.AppendLine($"Could not delete {ViewportsScriptName}: {ex.Message}");
            }
        }
        else
        {
            log.AppendLine("No viewports script to remove.");
        }

        // --- 3. Clean Export.lua ---
        var exportPath = Path.Combine(scriptsFolder, ExportLuaFile);
        if (File.Exists(exportPath))
        {
            var lines = File.ReadAllLines(exportPath).ToList();
            int removed = 0;

            removed += lines.RemoveAll(l => l.Contains(OurTag));

            var startIdx = lines.FindIndex(l => l.Contains(OurBlockStart));
            var endIdx   = lines.FindIndex(l => l.Contains(OurBlockEnd));
            if (startIdx >= 0 && endIdx >= startIdx)
            {
                lines.RemoveRange(startIdx, endIdx - startIdx + 1);
                removed += (endIdx - startIdx + 1);
            }

            if (removed > 0)
            {
                while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[lines.Count - 1]))
                    lines.RemoveAt(lines.Count - 1);

                File.WriteAllLines(exportPath, lines);
                log.AppendLine($"Cleaned Export.lua ({removed} line(s) removed).");
            }
            else
            {
                log.AppendLine("Export.lua had no DCS Export Manager entries.");
            }

            if (lines.Count == 0)
            {
                File.Delete(exportPath);
                log.AppendLine("Export.lua was empty after cleanup — deleted.");
            }
        }
        else
        {
            log.AppendLine("No Export.lua found.");
        }

        // --- 4. Restore options.lua ---
        var optionsPath = Path.Combine(Path.Combine(_dcsSavedGamesPath, "Config"), "options.lua");
        var optionsBackup = optionsPath + OptionsBackupSuffix;
        bool optionsRestored = false;
        if (File.Exists(optionsBackup))
        {
            try
            {
                // Only the values PatchDcsOptions sets are put back, so options changed in DCS
                // since then stay as they are.
                var saved = File.ReadAllText(optionsBackup);
                var content = File.ReadAllText(optionsPath);
                foreach (var key in new[] { "width", "height", "fullScreen", "mirror_use_DCS_resolution", "mirror_crop", "multiMonitorSetup" })
                {
                    var m = Regex.Match(saved, $@"\[""{key}""\]\s*=\s*([^,\n]+)");
                    if (m.Success) content = PatchLuaValue(content, key, m.Groups[1].Value);
                }
                File.WriteAllText(optionsPath, content);
                File.Delete(optionsBackup);
                optionsRestored = true;
                log.AppendLine("Restored options.lua from backup.");
            }
            catch (Exception ex)
            {
                log.AppendLine($"Could not restore options.lua: {ex.Message}");
            }
        }
        else
        {
            log.AppendLine("No options.lua backup found — resolution and monitor setup left unchanged.");
        }

        log.AppendLine();
        log.AppendLine(optionsRestored
            ? "DCS is now back to default configuration."
            : "DCS Export Manager files removed; options.lua was not restored.");
        return log.ToString();
    }

    // ══════════════════════════════════════════════════════════════════════
    //  Step 1: MonitorSetup .lua
    // ══════════════════════════════════════════════════════════════════════

    private string WriteMonitorSetupLua(MasterExportProfile profile,
                                         List<ExportEntry> allExports)
    {
        var profileName = profile.ProfileName;
        var setupDir = Path.Combine(_dcsSavedGamesPath, MonitorSetupFolder);
        if (!Directory.Exists(setupDir))
            Directory.CreateDirectory(setupDir);

        // ── Calculate absolute bounding box ──────────────────────────────
        // Start with DCS main view
        int absMinX = profile.MainViewX;
        int absMinY = profile.MainViewY;
        int absMaxX = profile.MainViewX + profile.MainViewWidth;
        int absMaxY = profile.MainViewY + profile.MainViewHeight;

        foreach (var export in allExports)
        {
            if (export.X < absMinX) absMinX = export.X;
            if (export.Y < absMinY) absMinY = export.Y;
            if (export.X + export.Width > absMaxX) absMaxX = export.X + export.Width;
            if (export.Y + export.Height > absMaxY) absMaxY = export.Y + export.Height;
        }
        IncludeTripleSides(profile, ref absMinX, ref absMinY, ref absMaxX, ref absMaxY);

        // VR mode: if VrKeepMainView is off, skip the main desktop/VR area.
        // Recalculate bounds and main viewport size from MFD exports only.
        int vrMainWidth = profile.MainViewWidth;
        int vrMainHeight = profile.MainViewHeight;
        int vrMainX = profile.MainViewX;
        int vrMainY = profile.MainViewY;

        if (profile.IsVrMode && !profile.VrKeepMainView && allExports.Count > 0)
        {
            int mfdMinX = allExports[0].X, mfdMinY = allExports[0].Y;
            int mfdMaxX = allExports[0].X + allExports[0].Width;
            int mfdMaxY = allExports[0].Y + allExports[0].Height;
            foreach (var e in allExports)
            {
                if (e.X < mfdMinX) mfdMinX = e.X;
                if (e.Y < mfdMinY) mfdMinY = e.Y;
                if (e.X + e.Width > mfdMaxX) mfdMaxX = e.X + e.Width;
                if (e.Y + e.Height > mfdMaxY) mfdMaxY = e.Y + e.Height;
            }
            absMinX = mfdMinX; absMinY = mfdMinY;
            absMaxX = mfdMaxX; absMaxY = mfdMaxY;

            // The "main viewport" in MonitorSetup is required by DCS;
            // here it covers the bounding box of all MFD exports.
            vrMainX = mfdMinX;
            vrMainY = mfdMinY;
            vrMainWidth = mfdMaxX - mfdMinX;
            vrMainHeight = mfdMaxY - mfdMinY;
        }

        // Offset so everything is relative to the main viewport origin
        int offsetX = vrMainX - absMinX;
        int offsetY = vrMainY - absMinY;
        int totalWidth = absMaxX - absMinX;
        int totalHeight = absMaxY - absMinY;

        // ── Build Lua content ─────────────────────────────────────────────
        var safeName = SanitizeFileName(profileName);
        var fileName = safeName + ".lua";
        var filePath = Path.Combine(setupDir, fileName);

        var sb = new StringBuilder();
        sb.AppendLine($"{OurTag} - MonitorSetup generated {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"-- Profile: {profileName}");
        sb.AppendLine("-- DO NOT EDIT — regenerate from DCS Export Manager");
        sb.AppendLine();
        sb.AppendLine("_  = function(p) return p; end;");
        sb.AppendLine();
        sb.AppendLine($"name = _(\"{EscapeLua(profileName)}\")");
        sb.AppendLine($"description = _(\"Generated by DCS Export Manager\")");
        sb.AppendLine();
        sb.AppendLine($"-- DCS Resolution needed: {totalWidth} x {totalHeight}");
        sb.AppendLine();
        sb.AppendLine("Viewports = {");
        bool triple = profile.IsTriple && !profile.IsVrMode;
        if (triple)
        {
            // The side screens look one screen width (plus the bezel between) to each side.
            AppendSide(sb, "Left", profile.TripleLeft, -1, profile.BezelGap, absMinX, absMinY);
            AppendSide(sb, "Right", profile.TripleRight, 1, profile.BezelGap, absMinX, absMinY);
        }
        sb.AppendLine("  Center = {");
        sb.AppendLine($"    x = {offsetX},");
        sb.AppendLine($"    y = {offsetY},");
        sb.AppendLine($"    width = {vrMainWidth},");
        sb.AppendLine($"    height = {vrMainHeight},");
        sb.AppendLine("    viewDx = 0,");
        sb.AppendLine("    viewDy = 0,");
        sb.AppendLine($"    aspect = {vrMainWidth} / {vrMainHeight},");
        sb.AppendLine("  }");
        sb.AppendLine("}");
        sb.AppendLine();

        // Cockpit MFD viewports — deduplicate by viewport name so repeated
        // exports don't produce duplicate Lua keys.
        var seen = new Dictionary<string, ExportEntry>();
        foreach (var export in allExports)
            if (IsValidViewportName(export.ViewportName))
                seen[export.ViewportName] = export;
        foreach (var kvp in seen)
        {
            var export = kvp.Value;
            sb.AppendLine($"{export.ViewportName} = {{");
            sb.AppendLine($"  x = {export.X - absMinX},");
            sb.AppendLine($"  y = {export.Y - absMinY},");
            sb.AppendLine($"  width = {export.Width},");
            sb.AppendLine($"  height = {export.Height},");
            sb.AppendLine("}");
            sb.AppendLine();
        }

        // Post-cockpit overrides
        var ui = triple && (profile.UiViewport is "Left" or "Right") ? profile.UiViewport : "Center";
        sb.AppendLine($"UIMainView = Viewports.{ui}");
        sb.AppendLine($"GU_MAIN_VIEWPORT = Viewports.{ui}");

        File.WriteAllText(filePath, sb.ToString());
        return filePath;
    }

    // ══════════════════════════════════════════════════════════════════════
    //  Step 2: Viewports script (Scripts/DCSExportManager_Viewports.lua)
    // ══════════════════════════════════════════════════════════════════════

    private string WriteViewportsScript(MasterExportProfile profile,
                                         List<ExportEntry> allExports)
    {
        var scriptsDir = Path.Combine(_dcsSavedGamesPath, ScriptsFolder);
        if (!Directory.Exists(scriptsDir))
            Directory.CreateDirectory(scriptsDir);

        var scriptPath = Path.Combine(scriptsDir, ViewportsScriptName);

        var sb = new StringBuilder();
        sb.AppendLine($"{OurTag} - Viewports script generated {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"-- Profile: {profile.ProfileName}");
        sb.AppendLine("-- DO NOT EDIT — regenerate from DCS Export Manager");
        sb.AppendLine();

        // Per-aircraft sections with display IDs and metadata
        foreach (var ac in profile.AircraftConfigs)
        {
            if (ac.Exports.Count == 0) continue;

            sb.AppendLine($"-- Aircraft: {ac.AircraftId}");

            foreach (var export in ac.Exports)
            {
                sb.AppendLine($"--   {export.DisplayId} ({export.ViewportName}): " +
                              $"({export.X}, {export.Y}) {export.Width}x{export.Height} → Monitor {export.MonitorIndex + 1}");
            }
            sb.AppendLine();
        }

        File.WriteAllText(scriptPath, sb.ToString());
        return scriptPath;
    }

    // ══════════════════════════════════════════════════════════════════════
    //  Step 3: Inject dofile() into Export.lua
    // ══════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Export.lua references the absolute Saved-Games path of our viewports script.
    /// An existing tagged line or old START/END block is replaced; otherwise the
    /// line is appended.
    /// </summary>
    private string InjectIntoExportLua(string viewportsScriptPath)
    {
        var scriptsDir = Path.Combine(_dcsSavedGamesPath, ScriptsFolder);
        if (!Directory.Exists(scriptsDir))
            Directory.CreateDirectory(scriptsDir);

        var exportPath = Path.Combine(scriptsDir, ExportLuaFile);

        // DCS Lua wants forward slashes even on Windows.
        var scriptPathFwd = viewportsScriptPath.Replace("\\", "/");

        var dofileLine = $"dofile(\"{scriptPathFwd}\") -- DCSExportManager";

        if (!File.Exists(exportPath))
        {
            File.WriteAllText(exportPath, dofileLine + Environment.NewLine);
            return "Created with our entry.";
        }

        var lines = File.ReadAllLines(exportPath).ToList();

        var tagIdx = lines.FindIndex(l => l.Contains(OurTag));
        if (tagIdx >= 0)
        {
            lines[tagIdx] = dofileLine;
            File.WriteAllLines(exportPath, lines);
            return $"Updated existing entry (line {tagIdx + 1}).";
        }

        var startIdx = lines.FindIndex(l => l.Contains(OurBlockStart));
        var endIdx   = lines.FindIndex(l => l.Contains(OurBlockEnd));
        if (startIdx >= 0 && endIdx >= startIdx)
        {
            lines.RemoveRange(startIdx, endIdx - startIdx + 1);
            lines.Insert(startIdx, dofileLine);
            File.WriteAllLines(exportPath, lines);
            return $"Replaced old block (line {startIdx + 1}).";
        }

        if (lines.Count > 0 && !string.IsNullOrWhiteSpace(lines[lines.Count - 1]))
            lines.Add("");
        lines.Add(dofileLine);
        File.WriteAllLines(exportPath, lines);
        return $"Added at end (line {lines.Count}).";
    }

    // ══════════════════════════════════════════════════════════════════════
    //  Step 4: DCS Options — resolution + mirror crop
    // ══════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Patches options.lua: resolution = bounding box of all viewports, windowed mode,
    /// and the MonitorSetup name. In VR mode the mirror settings are patched as well.
    /// </summary>
    public string PatchDcsOptions(MasterExportProfile profile, List<ExportEntry> allExports)
    {
        var optionsPath = Path.Combine(Path.Combine(_dcsSavedGamesPath, "Config"), "options.lua");
        if (!File.Exists(optionsPath))
            return "options.lua not found — set resolution manually in DCS.";

        // Calculate required resolution
        int absMinX = profile.MainViewX;
        int absMinY = profile.MainViewY;
        int absMaxX = profile.MainViewX + profile.MainViewWidth;
        int absMaxY = profile.MainViewY + profile.MainViewHeight;
        foreach (var export in allExports)
        {
            if (export.X < absMinX) absMinX = export.X;
            if (export.Y < absMinY) absMinY = export.Y;
            if (export.X + export.Width > absMaxX) absMaxX = export.X + export.Width;
            if (export.Y + export.Height > absMaxY) absMaxY = export.Y + export.Height;
        }
        IncludeTripleSides(profile, ref absMinX, ref absMinY, ref absMaxX, ref absMaxY);
        var totalW = absMaxX - absMinX;
        var totalH = absMaxY - absMinY;

        // VR mode: if not keeping main view, size refers only to MFD viewports
        int refW = totalW;
        int refH = totalH;
        if (profile.IsVrMode && !profile.VrKeepMainView && allExports.Count > 0)
        {
            int mfdMinX = allExports[0].X, mfdMinY = allExports[0].Y;
            int mfdMaxX = allExports[0].X + allExports[0].Width;
            int mfdMaxY = allExports[0].Y + allExports[0].Height;
            foreach (var e in allExports)
            {
                if (e.X < mfdMinX) mfdMinX = e.X;
                if (e.Y < mfdMinY) mfdMinY = e.Y;
                if (e.X + e.Width > mfdMaxX) mfdMaxX = e.X + e.Width;
                if (e.Y + e.Height > mfdMaxY) mfdMaxY = e.Y + e.Height;
            }
            refW = mfdMaxX - mfdMinX;
            refH = mfdMaxY - mfdMinY;
        }

        var safeName = SanitizeFileName(profile.ProfileName);

        var content = File.ReadAllText(optionsPath);
        var origContent = content;

        // Patch Video settings — resolution and window mode
        // Patches: ["width"], ["height"], ["fullScreen"]
        content = PatchLuaValue(content, "width", refW.ToString());
        content = PatchLuaValue(content, "height", refH.ToString());

        // Windowed mode — always windowed
        content = PatchLuaValue(content, "fullScreen", "false");

        // VR mode: let DCS size its own mirror buffer and enable mirror cropping.
        if (profile.IsVrMode)
        {
            content = PatchLuaValue(content, "mirror_use_DCS_resolution", "true");
            content = PatchLuaValue(content, "mirror_crop", "true");
        }

        // Associate the MonitorSetup .lua (sans extension) in options
        content = PatchLuaValue(content, "multiMonitorSetup", "\"" + safeName + "\"");

        if (content != origContent)
        {
            var backupPath = optionsPath + OptionsBackupSuffix;
            if (!File.Exists(backupPath))
                File.WriteAllText(backupPath, origContent);
            File.WriteAllText(optionsPath, content);
            return $"Set resolution {refW}x{refH}, windowed, monitor setup '{safeName}'.";
        }
        return "options.lua unchanged.";
    }

    /// <summary>
    /// Patches a Lua value in options.lua content.
    /// Matches patterns like: ["width"] = 3840,   or   ["fullScreen"] = true,
    /// Preserves the key name and trailing comma.
    /// </summary>
    private string PatchLuaValue(string content, string key, string newValue)
    {
        // Match: ["key"] = value,
        var pattern = $@"(\[""{key}""\]\s*=\s*)([^,\n]+)(,?)";
        var regex = new Regex(pattern);
        if (regex.IsMatch(content))
        {
            content = regex.Replace(content, $"${{1}}{newValue.Replace("$", "$$")}${{3}}");
        }
        return content;
    }

    // ══════════════════════════════════════════════════════════════════════
    //  Helpers
    // ══════════════════════════════════════════════════════════════════════

    /// <summary>The DCS window in desktop coordinates: MinX/MinY its top-left, Width x Height its size.</summary>
    public readonly record struct WindowBounds(int MinX, int MinY, int MaxX, int MaxY)
    {
        public int Width => MaxX - MinX;
        public int Height => MaxY - MinY;
    }

    /// <summary>
    /// The box the generated files put the DCS window in: the main view (and the triple side
    /// screens) plus every export, or the exports alone for VR without the main view. The same box
    /// Generate writes into MonitorSetup and options.lua.
    /// </summary>
    public static WindowBounds GetWindowBounds(MasterExportProfile profile, List<ExportEntry> exports)
    {
        bool vrOnly = profile.IsVrMode && !profile.VrKeepMainView && exports.Count > 0;
        int minX = vrOnly ? exports[0].X : profile.MainViewX, minY = vrOnly ? exports[0].Y : profile.MainViewY;
        int maxX = vrOnly ? minX : profile.MainViewX + profile.MainViewWidth;
        int maxY = vrOnly ? minY : profile.MainViewY + profile.MainViewHeight;
        foreach (var e in exports)
        {
            minX = Math.Min(minX, e.X); minY = Math.Min(minY, e.Y);
            maxX = Math.Max(maxX, e.X + e.Width); maxY = Math.Max(maxY, e.Y + e.Height);
        }
        if (!vrOnly) IncludeTripleSides(profile, ref minX, ref minY, ref maxX, ref maxY);
        return new WindowBounds(minX, minY, maxX, maxY);
    }

    private static readonly HashSet<string> ReservedNames = new(StringComparer.Ordinal)
    {
        "and", "break", "do", "else", "elseif", "end", "false", "for", "function", "goto", "if", "in",
        "local", "nil", "not", "or", "repeat", "return", "then", "true", "until", "while",
        // Names the MonitorSetup file itself sets.
        "_", "name", "description", "Viewports", "UIMainView", "GU_MAIN_VIEWPORT",
    };

    /// <summary>A viewport name becomes a Lua global in the MonitorSetup file, so it must be a Lua
    /// name that isn't a keyword or one of the file's own names.</summary>
    public static bool IsValidViewportName(string? name) =>
        !string.IsNullOrEmpty(name) && Regex.IsMatch(name, "^[A-Za-z_][A-Za-z0-9_]*$") && !ReservedNames.Contains(name);

    /// <summary>True when Config/MonitorSetup already holds a file under this profile's name that
    /// this app didn't write.</summary>
    public bool IsForeignMonitorSetup(string profileName)
    {
        var path = Path.Combine(_dcsSavedGamesPath, MonitorSetupFolder, SanitizeFileName(profileName) + ".lua");
        return File.Exists(path) && !FileContainsOurTag(path);
    }

    private static void IncludeTripleSides(MasterExportProfile profile, ref int minX, ref int minY, ref int maxX, ref int maxY)
    {
        if (!profile.IsTriple || profile.IsVrMode) return;
        foreach (var side in new[] { profile.TripleLeft, profile.TripleRight })
        {
            if (side == null || side.Width <= 0 || side.Height <= 0) continue;
            minX = Math.Min(minX, side.X); minY = Math.Min(minY, side.Y);
            maxX = Math.Max(maxX, side.X + side.Width); maxY = Math.Max(maxY, side.Y + side.Height);
        }
    }

    private static void AppendSide(StringBuilder sb, string key, MainViewSide side, int direction, int bezelGap, int absMinX, int absMinY)
    {
        // viewDx counts in screen widths, so a bezel of g pixels adds g / width to the turn.
        var viewDx = direction * (1 + (side.Width > 0 ? (double)bezelGap / side.Width : 0));
        sb.AppendLine($"  {key} = {{");
        sb.AppendLine($"    x = {side.X - absMinX},");
        sb.AppendLine($"    y = {side.Y - absMinY},");
        sb.AppendLine($"    width = {side.Width},");
        sb.AppendLine($"    height = {side.Height},");
        sb.AppendLine($"    viewDx = {viewDx.ToString("0.######", CultureInfo.InvariantCulture)},");
        sb.AppendLine("    viewDy = 0,");
        sb.AppendLine($"    aspect = {side.Width} / {side.Height},");
        sb.AppendLine("  },");
    }

    private bool FileContainsOurTag(string filePath)
    {
        try
        {
            var firstLine = File.ReadLines(filePath).FirstOrDefault() ?? "";
            return firstLine.Contains(OurTag);
        }
        catch { return false; }
    }

    private static string SanitizeFileName(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return name;
    }

    private static string EscapeLua(string text)
    {
        return text.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }
}
