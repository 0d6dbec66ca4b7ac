/*
 * Installs, updates, checks and removes a set of Lua export scripts in a DCS Saved Games folder,
 * and keeps a hook line for them at the end of Scripts\Export.lua. Deploy writes the five scripts
 * returned by the Get...Lua methods into Scripts\HangarControl and then calls AddExportHook;
 * Undeploy removes the hook line before it deletes that folder. Version checks read the
 * HC_PLUGIN_VERSION line back out of the deployed main script and compare it with PLUGIN_VERSION,
 * and CheckAndAutoUpdate uses this to redeploy only a copy that is already installed and older.
 * CheckSimAppProConflict scans Export.lua with StripLuaComments for another export line that is
 * still active, and warns when an attached HID device has a given vendor ID. Both startup checks
 * find the Saved Games folder the same way: the stored setting if that folder exists, otherwise
 * AutoDetectSavedGamesPath.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using HidSharp;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Services;
using HangarControl.Diagnostics.Models;

namespace HangarControl.Services.DCS;

/// <summary>
/// Holds no state apart from the logger reference. Every method reads or writes the file system
/// directly, so each result reflects the disk at the moment of the call and nothing is cached
/// between calls.
/// </summary>
public static class DcsPluginDeploymentService
{
    /// <summary>
    /// Read once, when the type is first used. It may be null, and every log call goes through ?.,
    /// so logging is simply skipped in that case.
    /// </summary>
    private static readonly ILogService? _log = App.Logger;
    /// <summary>
    /// Module tag passed with every log call. The second argument of each call is a per-site event
    /// code, such as DPD-001, which tells apart the places that logged.
    /// </summary>
    private const string MODULE_ID = "DcsPluginDeploy";

    /// <summary>
    /// The Lua line this code appends to Export.lua. The [[...]] long string keeps the backslashes
    /// literal, and the line joins it to lfs.writedir() the same way the main script builds its own
    /// scriptsDir, so it loads the main script from the folder Deploy writes to.
    /// </summary>
    private const string EXPORT_LINE = @"dofile(lfs.writedir()..[[Scripts\HangarControl\HangarControlExport.lua]])";
    /// <summary>
    /// Substring used to recognise our lines in Export.lua. IsExportHookInstalled, AddExportHook,
    /// RemoveExportHook and PcallProtectOtherScripts all test Contains against it, so any line that
    /// mentions it, including a user's own comment, counts as ours and is moved or deleted with the
    /// hook.
    /// </summary>
    private const string EXPORT_MARKER = "HangarControl";
    /// <summary>
    /// Subfolder of Scripts that holds the deployed files. It must match the path inside
    /// EXPORT_LINE and the scriptsDir that the main script builds, or the hook would load a file
    /// that isn't there.
    /// </summary>
    private const string PLUGIN_FOLDER = "HangarControl";

    /// <summary>
    /// Must stay equal to the HC_PLUGIN_VERSION literal inside GetHangarControlExportLua.
    /// IsOutdated compares this constant with that literal as read back from disk. If the two drift
    /// apart, a freshly deployed copy can still look older, and then every startup redeploys it.
    /// </summary>
    public const string PLUGIN_VERSION = "1.7.4";

    /// <summary>
    /// Returns the first folder among the candidates that exists under the user profile's Saved
    /// Games folder, or null if none does. Only the folder's existence is checked, not whether it
    /// holds Scripts or Export.lua.
    /// </summary>
    public static string? AutoDetectSavedGamesPath()
    {
        var savedGamesRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Saved Games");

        // The array order sets the priority. When both DCS and DCS.openbeta exist, DCS is returned
        // and the others are never looked at.
        var candidates = new[] { "DCS", "DCS.openbeta", "DCS.stable" };

        foreach (var candidate in candidates)
        {
            var path = Path.Combine(savedGamesRoot, candidate);
            if (Directory.Exists(path))
            {
                _log?.LogVerbose(MODULE_ID, "DPD-001", $"Auto-detected DCS path: {path}");
                return path;
            }
        }

        _log?.LogVerbose(MODULE_ID, "DPD-002", "No DCS Saved Games folder found");
        return null;
    }

    /// <summary>
    /// A blank path gives false rather than an exception, so callers can pass an unset setting
    /// straight in.
    /// </summary>
    public static bool IsDeployed(string? dcsSavedGamesPath)
    {
        if (string.IsNullOrWhiteSpace(dcsSavedGamesPath)) return false;

        // Deployment is judged only by whether the main script exists. The other four files and
        // the Export.lua hook are not checked; IsExportHookInstalled is the separate test for the
        // hook.
        var scriptsDir = Path.Combine(dcsSavedGamesPath, "Scripts", PLUGIN_FOLDER);
        return File.Exists(Path.Combine(scriptsDir, "HangarControlExport.lua"));
    }

    /// <summary>
    /// Returns the text between the first and last double quote on the first line of the deployed
    /// main script that mentions HC_PLUGIN_VERSION. Returns null when the path, the file or a
    /// quoted value is missing, or when reading throws.
    /// </summary>
    public static string? GetDeployedVersion(string? dcsSavedGamesPath)
    {
        if (string.IsNullOrWhiteSpace(dcsSavedGamesPath)) return null;

        // The same file that IsDeployed looks for. When it is missing there is nothing to read a
        // version from.
        var exportFile = Path.Combine(dcsSavedGamesPath, "Scripts", PLUGIN_FOLDER, "HangarControlExport.lua");
        if (!File.Exists(exportFile)) return null;

        try
        {
            // ReadLines streams the file and the loop returns at the first usable version line, so
            // the rest of the file is never read.
            foreach (var line in File.ReadLines(exportFile))
            {
                // A line that holds the token but only one quote (first index equal to last) is
                // passed over, and the scan goes on to later lines.
                if (line.Contains("HC_PLUGIN_VERSION"))
                {
                    var firstQuote = line.IndexOf('"');
                    var lastQuote = line.LastIndexOf('"');
                    // For the line HC_PLUGIN_VERSION = "1.7.4", Substring(first + 1, last - first
                    // - 1) takes exactly the characters between the quotes and returns 1.7.4
                    // without them.
                    if (firstQuote >= 0 && lastQuote > firstQuote)
                        return line.Substring(firstQuote + 1, lastQuote - firstQuote - 1);
                }
            }
        }
        catch { }

        // Reached when no line matched, and also after any I/O error, because the empty catch
        // above turns that into the same null result.
        return null;
    }

    /// <summary>
    /// True only for a deployed copy whose version is older or can't be read. When nothing is
    /// deployed this returns false, so a caller that redeploys on true never installs from scratch.
    /// </summary>
    public static bool IsOutdated(string? dcsSavedGamesPath)
    {
        if (!IsDeployed(dcsSavedGamesPath)) return false;
        var deployed = GetDeployedVersion(dcsSavedGamesPath);
        // The main script is there but no version could be read from it. This counts as outdated,
        // so the next update overwrites it.
        if (deployed == null) return true;

        // When both strings parse as System.Version, the comparison is numeric per component, so
        // 1.10.0 counts as newer than 1.9.0 where a string compare would say the opposite. A
        // deployed copy newer than PLUGIN_VERSION gives false, so an older build of the app does
        // not downgrade it.
        if (Version.TryParse(deployed, out var deployedVer) && Version.TryParse(PLUGIN_VERSION, out var currentVer))
            return currentVer > deployedVer;

        // Fallback for values that Version.TryParse rejects, such as a deployed "dev". In that
        // case any exact mismatch with PLUGIN_VERSION counts as outdated.
        return !string.Equals(deployed, PLUGIN_VERSION, StringComparison.Ordinal);
    }

    /// <summary>
    /// Startup pass that redeploys only a plugin that is already installed and outdated. A folder
    /// without the main script is left alone, so this method never performs a first install. Every
    /// failure ends in the outer catch and a warning log, never in an exception to the caller.
    /// </summary>
    public static void CheckAndAutoUpdate()
    {
        try
        {
            string? savedGamesPath = null;

            // A stored path is used only if it names an existing folder. Any exception while
            // loading settings leaves savedGamesPath null, and the code falls through to
            // auto-detection.
            try
            {
                var simPaths = new SettingsStore().LoadSimPaths();
                if (!string.IsNullOrWhiteSpace(simPaths.DcsSavedGamesPath) &&
                    Directory.Exists(simPaths.DcsSavedGamesPath))
                    savedGamesPath = simPaths.DcsSavedGamesPath;
            }
            catch { }

            if (string.IsNullOrWhiteSpace(savedGamesPath))
                savedGamesPath = AutoDetectSavedGamesPath();

            // Three gates in turn: a folder, a deployed main script, and an older or unreadable
            // version. Each gate returns without a message; files are written only when all three
            // pass.
            if (string.IsNullOrWhiteSpace(savedGamesPath)) return;
            if (!IsDeployed(savedGamesPath)) return;
            if (!IsOutdated(savedGamesPath)) return;

            // Read before Deploy overwrites the file, because afterwards it would report the new
            // version. "unknown" stands in when the deployed file had no readable version line.
            var oldVersion = GetDeployedVersion(savedGamesPath) ?? "unknown";
            // Deploy rewrites all five scripts and moves the Export.lua hook to the end of the
            // file. Its Success flag decides which logs and which dialog follow.
            var result = Deploy(savedGamesPath);

            if (result.Success)
            {
                // A verbose log entry and a trace entry both record the old and the new version.
                _log?.LogVerbose(MODULE_ID, "DPD-AUTO-OK", $"Auto-updated DCS plugin from v{oldVersion} to v{PLUGIN_VERSION}");
                HcLog.Trace(MODULE_ID, $"[DCS-Plugin] Auto-updated v{oldVersion} -> v{PLUGIN_VERSION}");

                // The dialog needs an owner window. When there is none, only the logs above record
                // the update.
                var win = Helpers.DialogOwner.Top();
                if (win != null)
                    HangarControl.Views.CustomMessageBox.Show(
                        win,
                        $"The DCS export plugin has been updated from v{oldVersion} to v{PLUGIN_VERSION}.\n\n" +
                        "The update will take effect the next time DCS is restarted.",
                        "DCS Plugin Updated",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
            }
            else
            {
                // Deploy writes the files one after another before it touches Export.lua, so a
                // failure can leave some files new and some old. The dialog below tells the user
                // so.
                _log?.LogWarning(MODULE_ID, "DPD-AUTO-FAIL", $"Auto-update failed: {result.Message}");
                HcLog.Trace(MODULE_ID, $"[DCS-Plugin] Auto-update FAILED: {result.Message}");

                var win = Helpers.DialogOwner.Top();
                if (win != null)
                    HangarControl.Views.CustomMessageBox.Show(win,
                        $"The DCS export plugin could not be updated to v{PLUGIN_VERSION}.\n\n" +
                        $"{result.Message}\n\n" +
                        "The plugin files in your DCS folder may be a mix of old and new. " +
                        "Close DCS and use Deploy on the DCS settings page to write them again.",
                        "DCS Plugin Update Failed",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            // Catches anything not handled inside, including errors raised while showing a dialog,
            // so startup carries on.
            _log?.LogWarning(MODULE_ID, "DPD-AUTO-ERR", $"DCS plugin auto-update check failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads the whole of Export.lua and reports whether the marker appears anywhere in it, in code
    /// or in a comment. A blank path or a missing file gives false. Read errors are not caught here
    /// and reach the caller.
    /// </summary>
    public static bool IsExportHookInstalled(string? dcsSavedGamesPath)
    {
        if (string.IsNullOrWhiteSpace(dcsSavedGamesPath)) return false;

        // Export.lua sits directly in Scripts, next to the plugin folder.
        var exportFile = Path.Combine(dcsSavedGamesPath, "Scripts", "Export.lua");
        if (!File.Exists(exportFile)) return false;

        var content = File.ReadAllText(exportFile);
        return content.Contains(EXPORT_MARKER);
    }

    /// <summary>
    /// Returns the trimmed text of the first line in Export.lua whose code, with Lua comments
    /// removed, refers to the SimAppPro DCS export scripts (wwt or winctrl), or null if none.
    /// </summary>
    public static string? FindActiveSimAppProExportLine(string? dcsSavedGamesPath)
    {
        if (string.IsNullOrWhiteSpace(dcsSavedGamesPath)) return null;

        try
        {
            var exportFile = Path.Combine(dcsSavedGamesPath, "Scripts", "Export.lua");
            if (!File.Exists(exportFile)) return null;

            // Kept across lines, so a block comment opened on one line hides the code on the
            // following lines until its closing ]].
            var inBlockComment = false;
            foreach (var line in File.ReadLines(exportFile))
            {
                var code = StripLuaComments(line, ref inBlockComment);
                // Case-insensitive substring tests on the code part only. A line where these names
                // appear only after a -- is skipped, so a line the user has commented out does not
                // count as active.
                if (code.IndexOf("wwt", StringComparison.OrdinalIgnoreCase) >= 0
                    || code.IndexOf("winctrl", StringComparison.OrdinalIgnoreCase) >= 0)
                    return line.Trim();
            }
        }
        catch (Exception lexEx)
        {
            // A read failure is logged at verbose level and treated as no match, so the conflict
            // check stays quiet.
            _log?.LogVerbose(MODULE_ID, "DPD-SAP-ERR", $"Could not read Export.lua for SimAppPro check: {lexEx.Message}");
        }

        return null;
    }

    /// <summary>
    /// Removes Lua comments from a single physical line, keeping only the code outside them.
    /// Tracks `--[[ ... ]]` block-comment state across lines via inBlockComment. Short `--`
    /// comments aren't string-aware (a "--" inside a quoted literal is unusual and treated
    /// as the start of a comment anyway — conservative for this detection).
    /// </summary>
    private static string StripLuaComments(string line, ref bool inBlockComment)
    {
        // Collects the pieces of code that lie between comments; it becomes the line's code.
        var sb = new System.Text.StringBuilder();
        // Index in the line where scanning resumes after each comment.
        int i = 0;

        while (i < line.Length)
        {
            // Inside a block comment, the text is dropped up to and including the next ]]. If
            // nothing closes on this line, the code gathered so far is returned and inBlockComment
            // stays true for the next line.
            if (inBlockComment)
            {
                int closeIdx = line.IndexOf("]]", i, StringComparison.Ordinal);
                if (closeIdx < 0)
                    return sb.ToString();
                inBlockComment = false;
                i = closeIdx + 2;
                continue;
            }

            // Outside a comment, the next -- decides what happens to the rest of the line. If
            // there is none, the rest is code; otherwise the text before it is kept, and the
            // characters after it decide between a block comment and a short one.
            int dashIdx = line.IndexOf("--", i, StringComparison.Ordinal);
            if (dashIdx < 0)
            {
                // No more comment markers, so the rest of the line is code and the loop ends.
                sb.Append(line, i, line.Length - i);
                break;
            }
            // Code in front of the -- is kept whatever follows it.
            sb.Append(line, i, dashIdx - i);

            // Only the exact --[[ form opens a block, and the length check makes sure both bracket
            // positions exist. Example: for x = 1 --[[ a ]] y = 2 -- c the result is "x = 1 "
            // followed by " y = 2 ", and inBlockComment ends as false.
            bool isBlockOpen = dashIdx + 3 < line.Length
                && line[dashIdx + 2] == '[' && line[dashIdx + 3] == '[';
            if (isBlockOpen)
            {
                inBlockComment = true;
                // Skips the four opening characters, so the in-block branch looks for ]] right
                // after them. A ]] later on the same line closes the block, and scanning carries
                // on for more code.
                i = dashIdx + 4;
                continue;
            }

            // A short comment: nothing after it on this line is code.
            break;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Warns, unless dismissed, when SimAppPro's DCS export is still turned on in Export.lua
    /// while a WinWing USB device is attached, since a WinWing button bound in HangarControl's
    /// DCS mode can then be pressed twice in DCS.
    /// Never modifies Export.lua - just tells the user what was found and how to decide.
    /// </summary>
    public static void CheckSimAppProConflict()
    {
        // Each step returns quietly when its condition fails. Only an unexpected exception is
        // logged, by the outer catch.
        try
        {
            var settingsCache = Services.Caching.SettingsCache.Instance;
            var uiSettings = settingsCache?.GetUiSettings();
            // Without a settings object the dismissal flag can be neither read nor saved, so the
            // check is skipped.
            if (uiSettings == null) return;
            // Set when the user answered No in the dialog below. While it stays set, the check
            // returns here.
            if (uiSettings.DismissedSimAppProDcsWarning) return;

            // Same folder lookup as CheckAndAutoUpdate: a stored folder that exists comes first,
            // then auto-detection.
            string? savedGamesPath = null;
            try
            {
                var simPaths = new SettingsStore().LoadSimPaths();
                if (!string.IsNullOrWhiteSpace(simPaths.DcsSavedGamesPath) &&
                    Directory.Exists(simPaths.DcsSavedGamesPath))
                    savedGamesPath = simPaths.DcsSavedGamesPath;
            }
            catch { }

            if (string.IsNullOrWhiteSpace(savedGamesPath))
                savedGamesPath = AutoDetectSavedGamesPath();

            if (string.IsNullOrWhiteSpace(savedGamesPath)) return;
            // The check only matters when our plugin is installed, because only then does
            // Export.lua load both exports.
            if (!IsDeployed(savedGamesPath)) return;

            // Only the first matching active line is reported, trimmed, and it is shown word for
            // word in the log and the dialog.
            var activeLine = FindActiveSimAppProExportLine(savedGamesPath);
            if (activeLine is null) return;

            bool winWingPresent = false;
            try
            {
                // Lists attached HID devices through HidSharp and matches on the vendor ID alone.
                // Any enumeration error leaves the flag false and ends the check without a
                // warning.
                const int WINWING_VID = 16536; // 0x4098
                winWingPresent = DeviceList.Local.GetHidDevices().Any(d => d.VendorID == WINWING_VID);
            }
            catch { }
            if (!winWingPresent) return;

            // Logged before the owner window is looked up, so the finding is recorded even when no
            // dialog can be shown.
            _log?.LogWarning(MODULE_ID, "DPD-SAP-001",
                $"SimAppPro DCS export active in Export.lua with WinWing hardware present: {activeLine}");

            // Without an owner window the warning is only logged. Nothing is saved, so it comes up
            // again on the next check.
            var win = Helpers.DialogOwner.Top();
            if (win is null) return;

            // The message ends in a yes/no question that matches the buttons below: No stops
            // future warnings, Yes keeps them.
            var message =
                "SimAppPro's DCS export is turned on in your Export.lua:\n\n" + activeLine + "\n\n" +
                "SimAppPro presses some WinWing cockpit buttons in DCS by itself, so a WinWing button you also bind in HangarControl can fire twice (MFD buttons that double press, or pop back out while held).\n\n" +
                "To let HangarControl run your WinWing buttons alone, close SimAppPro and put -- in front of that line in Saved Games\\DCS\\Scripts\\Export.lua. This also turns off SimAppPro's lights and vibration in DCS. To keep SimAppPro running those panels, leave the line and don't bind the same buttons in HangarControl.\n\nShow this warning again next time?";

            var result = HangarControl.Views.CustomMessageBox.Show(
                win,
                message,
                "SimAppPro Is Also Pressing DCS Buttons",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);

            // Only an explicit No stores the dismissal. Any other result leaves the warning to
            // appear on the next check.
            if (result == System.Windows.MessageBoxResult.No)
            {
                uiSettings.DismissedSimAppProDcsWarning = true;
                // settingsCache can't be null here: uiSettings came from it, and the method
                // returned earlier when uiSettings was null.
                settingsCache!.SaveUiSettings(uiSettings);
            }
        }
        catch (Exception ex)
        {
            // Any failure is logged as a warning, and the dismissal flag is left as it was.
            _log?.LogWarning(MODULE_ID, "DPD-SAP-ERR2", $"SimAppPro conflict check failed: {ex.Message}");
        }
    }
    /// <summary>
    /// Checks the path, then writes the plugin folder before it edits Export.lua, so the hook line
    /// only points at files that were just written. Returns a result instead of throwing: a
    /// file-system exception becomes a failed result that carries the exception message.
    /// </summary>
    public static DeployResult Deploy(string? dcsSavedGamesPath)
    {
        if (string.IsNullOrWhiteSpace(dcsSavedGamesPath))
            return new DeployResult(false, "DCS Saved Games path not specified.");

        // The Saved Games folder itself must already exist. Only Scripts and the plugin folder
        // below it are created.
        if (!Directory.Exists(dcsSavedGamesPath))
            return new DeployResult(false, $"DCS folder not found: {dcsSavedGamesPath}");

        try
        {
            // Scripts may be missing in a fresh Saved Games folder, so it is created before
            // Export.lua is written inside it.
            var scriptsDir = Path.Combine(dcsSavedGamesPath, "Scripts");
            // CreateDirectory does nothing when the folder already exists, so a redeploy reuses
            // both folders.
            Directory.CreateDirectory(scriptsDir);

            var pluginDir = Path.Combine(scriptsDir, PLUGIN_FOLDER);
            Directory.CreateDirectory(pluginDir);

            // Overwrites each file in full. An exception partway through leaves the earlier files
            // replaced and the later ones as they were, and skips the hook step.
            WritePluginFiles(pluginDir);

            // AddExportHook catches its own errors and returns a failed result. That result is
            // passed on unchanged, so the caller sees the Export.lua message.
            var result = AddExportHook(scriptsDir);
            if (!result.Success)
                return result;

            _log?.LogVerbose(MODULE_ID, "DPD-010", $"Plugin deployed to {pluginDir}");
            return new DeployResult(true, "Plugin deployed successfully.");
        }
        catch (Exception ex)
        {
            // Both the error log and the returned message carry the exception, so the caller can
            // show the reason.
            _log?.LogError(MODULE_ID, "DPD-E01", "Failed to deploy plugin", ex);
            return new DeployResult(false, $"Deployment failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Removes the hook line from Export.lua, then deletes the plugin folder recursively. Unlike
    /// Deploy, it does not require the Saved Games folder to exist: a missing Export.lua and a
    /// missing plugin folder are both skipped, and the call still reports success.
    /// </summary>
    public static DeployResult Undeploy(string? dcsSavedGamesPath)
    {
        if (string.IsNullOrWhiteSpace(dcsSavedGamesPath))
            return new DeployResult(false, "DCS Saved Games path not specified.");

        try
        {
            var scriptsDir = Path.Combine(dcsSavedGamesPath, "Scripts");
            // The hook line comes out of Export.lua before the folder it points at is deleted.
            // RemoveExportHook logs its own errors and then throws, so the folder is kept.
            RemoveExportHook(scriptsDir);

            var pluginDir = Path.Combine(scriptsDir, PLUGIN_FOLDER);
            // The recursive delete also removes any other files placed in the folder.
            if (Directory.Exists(pluginDir))
                Directory.Delete(pluginDir, true);

            _log?.LogVerbose(MODULE_ID, "DPD-020", "Plugin undeployed");
            return new DeployResult(true, "Plugin removed successfully.");
        }
        catch (Exception ex)
        {
            // A failed folder delete, for example because a file is held open, also ends here. By
            // then the hook has already been removed from Export.lua.
            _log?.LogError(MODULE_ID, "DPD-E02", "Failed to undeploy plugin", ex);
            return new DeployResult(false, $"Removal failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Writes the five scripts by name. The names must match the dofile calls in the main script,
    /// which loads JSON, Connection, StateExport and CommandHandler, in that order, from this same
    /// folder.
    /// </summary>
    private static void WritePluginFiles(string pluginDir)
    {
        // The main script must keep HC_PLUGIN_VERSION on a line of its own with the value in
        // double quotes, because GetDeployedVersion finds it by that token and those quotes. Its
        // per-frame LuaExportBeforeNextFrame reads commands when connected, then flushes queued
        // iCommands, and only then calls the chained hook, so a chained hook that fails can't stop
        // the flush.
        File.WriteAllText(Path.Combine(pluginDir, "HangarControlExport.lua"), GetHangarControlExportLua());
        // JSON.lua defines HCJSON, which Connection uses to encode and decode every message body.
        // An encode error inside HCConnection.send, such as a NaN value, is caught there, and the
        // client is disconnected.
        File.WriteAllText(Path.Combine(pluginDir, "JSON.lua"), GetJsonLua());
        File.WriteAllText(Path.Combine(pluginDir, "Connection.lua"), GetConnectionLua());
        // StateExport.lua sends only changes. update() is throttled by wall-clock time to
        // updateHz, so at 30 Hz it does at most one pass every 1/30 s. Each pass sends connect
        // when the aircraft name changes and spawn when the player goes from no aircraft to one.
        // It then sends deltas: cockpit arguments from device 0 when they change by more than
        // 0.001, named values when they change by more than 0.01 (more than 0.000001 for RADIO:
        // names), and display text.
        File.WriteAllText(Path.Combine(pluginDir, "StateExport.lua"), GetStateExportLua());
        // CommandHandler.lua dispatches each decoded message on its type field. ping gets a pong.
        // command and axis call performClickableAction on GetDevice(device), with default values
        // of 1.0 and 0. loset calls LoSetCommand at once, icommand is queued, subscribe and
        // subscribeLoGet register values with HCStateExport, and dumpExportData sends a snapshot.
        // Unknown types and messages without a type are ignored.
        File.WriteAllText(Path.Combine(pluginDir, "CommandHandler.lua"), GetCommandHandlerLua());
    }

    /// <summary>
    /// Makes sure Export.lua ends with the hook block, and returns a result instead of throwing.
    /// There are two paths. An existing file that already mentions the marker is rebuilt line by
    /// line with our block moved to the end. Otherwise the block is appended to whatever text is
    /// there, and the file is created if it is absent.
    /// </summary>
    private static DeployResult AddExportHook(string scriptsDir)
    {
        var exportFile = Path.Combine(scriptsDir, "Export.lua");

        try
        {
            // Stays empty when Export.lua doesn't exist, so the append path below creates a file
            // that holds only the hook block.
            string existingContent = "";
            if (File.Exists(exportFile))
            {
                // The whole file is read once, and the marker test below chooses between the
                // rebuild and the append.
                existingContent = File.ReadAllText(exportFile);

                // Already present - remove our block so we can reposition it at the end.
                if (existingContent.Contains(EXPORT_MARKER))
                {
                    // Splits on both line-ending styles so that each line becomes one entry. The
                    // file is written back with Environment.NewLine, so mixed endings come out
                    // uniform.
                    var lines = existingContent.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).ToList();
                    // Runs before our lines are removed, but it skips every line that contains the
                    // marker, so our old dofile line is never wrapped.
                    var pcallConverted = PcallProtectOtherScripts(lines);
                    // Drops every line that contains the marker, which takes out the old header
                    // and dofile line wherever they were.
                    lines.RemoveAll(line =>
                        line.Contains(EXPORT_MARKER) ||
                        line.Trim() == "-- HangarControl Export Hook");

                    // Strip trailing blank lines so the re-added block isn't separated from
                    // the other scripts' block by a distracting gap.
                    while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[^1]))
                        lines.RemoveAt(lines.Count - 1);

                    // Our block goes last because the main script saves the LuaExport* functions
                    // that exist when it loads and installs its own, which call them. Scripts
                    // loaded before it keep running through that chain, while a script loaded
                    // after it would replace our global functions.
                    lines.Add("");
                    lines.Add("-- HangarControl Export Hook");
                    lines.Add(EXPORT_LINE);

                    // One trailing newline is added, so the file ends with the dofile line
                    // followed by a line break.
                    File.WriteAllText(exportFile, string.Join(Environment.NewLine, lines) + Environment.NewLine);

                    // pcallConverted only chooses which log entry is written; both branches report
                    // success.
                    if (pcallConverted)
                        _log?.LogVerbose(MODULE_ID, "DPD-030C", "Export hook repositioned and other scripts pcall-protected for crash isolation");
                    else
                        _log?.LogVerbose(MODULE_ID, "DPD-030B", "Export hook repositioned to end for compatibility with other export scripts");
                    return new DeployResult(true, "Export hook installed.");
                }
            }

            // Append path: the existing text is kept exactly as it was, and the block goes after
            // it.
            var sb = new System.Text.StringBuilder(existingContent);

            // Makes the block start on its own line when the file's last line has no line break.
            // EndsWith("\n") is true for CRLF endings as well.
            if (sb.Length > 0 && !existingContent.EndsWith("\n"))
                sb.AppendLine();

            // A blank separator line, then the header and the dofile line, each ended with
            // Environment.NewLine.
            sb.AppendLine();
            sb.AppendLine("-- HangarControl Export Hook");
            sb.AppendLine(EXPORT_LINE);

            // When no file existed, this creates Export.lua.
            File.WriteAllText(exportFile, sb.ToString());
            _log?.LogVerbose(MODULE_ID, "DPD-031", "Export hook added to Export.lua");
            return new DeployResult(true, "Export hook installed.");
        }
        catch (Exception ex)
        {
            // Covers both read and write failures. The result carries the message instead of an
            // exception, and Deploy returns it as it is.
            _log?.LogError(MODULE_ID, "DPD-E03", "Failed to add export hook", ex);
            return new DeployResult(false, $"Failed to modify Export.lua: {ex.Message}");
        }
    }

    /// <summary>
    /// Removes every line that mentions the marker or the main script's file name, and collapses
    /// each run of blank lines left behind into one. It then trims the trailing whitespace and
    /// writes the file back with one final line break. Errors are logged and rethrown.
    /// </summary>
    private static void RemoveExportHook(string scriptsDir)
    {
        var exportFile = Path.Combine(scriptsDir, "Export.lua");
        // No Export.lua means there is no hook to remove; this returns without an error.
        if (!File.Exists(exportFile)) return;

        try
        {
            // ReadAllLines accepts CRLF or LF endings, and every line is written back with
            // Environment.NewLine.
            var lines = File.ReadAllLines(exportFile).ToList();
            lines.RemoveAll(line =>
                line.Contains(EXPORT_MARKER) ||
                line.Contains("HangarControlExport.lua"));

            var sb = new System.Text.StringBuilder();
            // Remembers whether the last line written was blank, so consecutive blank lines
            // collapse into one.
            bool lastWasEmpty = false;

            foreach (var line in lines)
            {
                bool isEmpty = string.IsNullOrWhiteSpace(line);
                // Example: the lines A, blank, header, hook, blank, B become A, blank, blank, B
                // after the removal, and then A, blank, B here.
                if (isEmpty && lastWasEmpty)
                    continue;

                sb.AppendLine(line);
                lastWasEmpty = isEmpty;
            }

            // TrimEnd drops trailing blank lines and spaces. A file left with no lines becomes a
            // single line break.
            File.WriteAllText(exportFile, sb.ToString().TrimEnd() + Environment.NewLine);
            _log?.LogVerbose(MODULE_ID, "DPD-040", "Export hook removed from Export.lua");
        }
        catch (Exception ex)
        {
            _log?.LogWarning(MODULE_ID, "DPD-W04", $"Failed to clean Export.lua: {ex.Message}");
            throw;
        }
    }

    // Wraps every other script's top-level dofile() call in Export.lua in pcall(), so a
    // script that throws a Lua error while loading does not stop the ones after it.
    // Returns true if any line was changed.
    private static bool PcallProtectOtherScripts(List<string> lines)
    {
        bool converted = false;
        // Edits lines in place by index; the number of lines never changes in this loop.
        for (int i = 0; i < lines.Count; i++)
        {
            // Matching uses the text with leading whitespace removed, so indented dofile lines are
            // found as well.
            var trimmed = lines[i].TrimStart();
            // Only bare dofile( lines qualify. Blank lines, comments, our own lines and lines that
            // already start with pcall( are left alone, so running this on every redeploy converts
            // each line at most once.
            if (string.IsNullOrWhiteSpace(trimmed) ||
                trimmed.StartsWith("--") ||
                trimmed.Contains(EXPORT_MARKER) ||
                trimmed.Contains("HangarControl") ||
                trimmed.StartsWith("pcall(") ||
                !trimmed.StartsWith("dofile("))
                continue;

            // Split "dofile(ARG)<rest>" at the first "(" and last ")" so anything after the
            // call, such as a trailing comment, is kept.
            int parenStart = trimmed.IndexOf('(');
            int parenEnd = trimmed.LastIndexOf(')');
            // A line without a closing parenthesis after the opening one is left unchanged.
            if (parenStart < 0 || parenEnd <= parenStart) continue;

            // The text between the first ( and the last ) becomes the second argument to pcall.
            // Because the last ) is used, a nested call such as lfs.writedir() stays inside that
            // argument.
            var argExpr = trimmed.Substring(parenStart + 1, parenEnd - parenStart - 1).Trim();
            // Text after the last ) is kept as it is, including any trailing comment.
            var remainder = trimmed.Substring(parenEnd + 1);

            // Leading whitespace is copied from the original line, so the indentation stays the
            // same.
            var indent = lines[i].Substring(0, lines[i].Length - lines[i].TrimStart().Length);
            // Example: "  dofile(lfs.writedir()..[[Scripts\X\Y.lua]]) -- note" becomes "
            // pcall(dofile, lfs.writedir()..[[Scripts\X\Y.lua]]) -- note", and pcall then calls
            // dofile with the same path expression.
            lines[i] = $"{indent}pcall(dofile, {argExpr}){remainder}";
            converted = true;

            // The logged text is cut to the first 60 characters of the trimmed line. i + 1 gives a
            // 1-based line number in the list as it was split, before our own lines are removed.
            _log?.LogVerbose(MODULE_ID, "DPD-035", $"pcall-wrapped line {i + 1}: {trimmed[..Math.Min(60, trimmed.Length)]}...");
        }

        // True tells AddExportHook which of its two log entries to write.
        return converted;
    }

    /// <summary>
    /// Outcome of Deploy, Undeploy and AddExportHook: a Success flag plus a message for display or
    /// logging.
    /// </summary>
    public record DeployResult(bool Success, string Message);

    /// <summary>
    /// Text of the main script. It loads the other four modules, starts the TCP listener when a
    /// mission starts, and replaces LuaExportStart, LuaExportStop, LuaExportActivityNextEvent and
    /// LuaExportBeforeNextFrame with functions that do their own work and then call whatever was
    /// defined before this script loaded. Start calls the chained hook first and then resets. Stop
    /// sends mission_end, shuts down the listener and calls the chained hook last.
    /// </summary>
    private static string GetHangarControlExportLua()
    {
        // On each activity tick the script updates the connection. The first time it sees a new
        // client generation, it sends mission_start, plus connect when the player has a named
        // aircraft, and then handles commands and state. It returns t + 0.033 and accepts an
        // earlier time from a chained hook only if that time lies strictly between the two. At t =
        // 10.0, a hook answer of 10.0 is ignored and one of 10.02 is used. A chained hook that
        // errors once is never called again, because hc_deadHooks is not cleared anywhere.
        return @"-- HangarControlExport.lua
-- HangarControl DCS Export Script

HC_PLUGIN_VERSION = ""1.7.4""

local lfs = lfs or require(""lfs"")
local scriptsDir = lfs.writedir() .. ""Scripts/HangarControl/""

-- Load modules using dofile instead of require
dofile(scriptsDir .. ""JSON.lua"")
dofile(scriptsDir .. ""Connection.lua"")
dofile(scriptsDir .. ""StateExport.lua"")
dofile(scriptsDir .. ""CommandHandler.lua"")

-- Configuration
local config = {
    host = ""127.0.0.1"",
    port = 34380,
    stateUpdateHz = 30,
    reconnectDelaySec = 5
}

local wasConnected = false
-- Generation of the client socket the connect handshake was last sent on. Starts at -1 so the
-- first real connection always counts as new.
local hcLastHandshakeGen = -1

-- Initialize modules
HCConnection.init(config.host, config.port, config.reconnectDelaySec)
HCStateExport.init(config.stateUpdateHz)
HCCommandHandler.init()

-- Chain previous export hooks so other scripts (WinWing, SimShaker, Helios, etc.) keep working
local hc_prevExportStart = LuaExportStart
local hc_prevExportStop = LuaExportStop
local hc_prevExportActivityNextEvent = LuaExportActivityNextEvent

-- Upstream export hooks are called through here rather than directly. An error in
-- another vendor's per-frame callback used to propagate out of our function, which
-- makes DCS stop calling it - taking the aircraft handshake, state export and command
-- processing down with it while the socket stayed open, so it looked like our fault.
-- A hook that throws is called once and then dropped, instead of failing every frame.
local hc_deadHooks = {}

local function hc_callChained(name, fn, ...)
    if not fn or hc_deadHooks[name] then return nil end
    local ok, result = pcall(fn, ...)
    if not ok then
        hc_deadHooks[name] = true
        return nil
    end
    return result
end

-- Export function called every frame by DCS
function LuaExportActivityNextEvent(t)
    local tNext = t + 0.033 -- ~30Hz
    
    -- Update connection
    HCConnection.update()
    
    local isConnected = HCConnection.isConnected()
    
    -- Detect a fresh connection by the identity of the client socket, not by a
    -- connected/disconnected boolean. HCConnection.update() can close a dead client and accept
    -- its replacement inside a single frame, and the pause-drain path swaps the handle without
    -- ever reading as disconnected, so the boolean edge is simply not observable from here.
    -- When that happened the handshake was skipped: HangarControl had already cleared its
    -- aircraft when its own socket closed, so it sat connected with CurrentAircraft empty and
    -- dropped every DCS command with ""no aircraft loaded"" until the service was restarted.
    local hcGen = HCConnection.getGeneration()
    if isConnected and hcGen ~= hcLastHandshakeGen then
        hcLastHandshakeGen = hcGen
        -- Just connected - send mission start and aircraft info
        HCConnection.send({ type = ""mission_start"" })
        
        local selfData = LoGetSelfData()
        if selfData and selfData.Name and selfData.Name ~= """" then
            HCConnection.send({
                type = ""connect"",
                aircraft = selfData.Name,
                plugin_version = HC_PLUGIN_VERSION
            })
        end
        
        -- Reset state export so it re-sends on reconnect
        HCStateExport.reset()
    end
    
    wasConnected = isConnected
    
    if isConnected then
        -- Process incoming commands
        HCCommandHandler.processIncoming()
        
        -- Export state
        HCStateExport.update()
    end
    
    -- Chain to previous export hook.
    --
    -- An upstream hook's return value is a scheduling request, and we used to adopt it
    -- unconditionally whenever it was earlier than ours. MOZA's hook returns t - the
    -- current frame time, not a future one - so adopting it asked DCS to call us again
    -- with zero delay, every time. That saturates the timer callback, the state export
    -- never gets a normal cadence, and the aircraft handshake never lands. No error is
    -- raised, so nothing appears in dcs.log and no pcall can catch it.
    --
    -- We now ignore any request that is not strictly in the future, and never let an
    -- upstream hook pull us faster than our own 30Hz budget.
    local prevNext = hc_callChained(""ActivityNextEvent"", hc_prevExportActivityNextEvent, t)
    if type(prevNext) == ""number"" and prevNext > t and prevNext < tNext then
        tNext = prevNext
    end

    if tNext <= t then
        tNext = t + 0.033
    end

    return tNext
end
-- Called just before every simulation frame - used for input commands
local hc_prevExportBeforeNextFrame = LuaExportBeforeNextFrame

function LuaExportBeforeNextFrame()
    -- Drain incoming commands every frame. This used to run only on the 30Hz activity tick,
    -- so axis values reached DCS in 33ms steps, which reads as jitter on helicopter controls.
    -- Connection setup, pause drain and the handshake stay on the activity tick; a client is
    -- only ever accepted there, so nothing here can run ahead of the handshake. Runs before
    -- the flush so iCommands received this frame go out this frame.
    if HCConnection.isConnected() then
        pcall(HCCommandHandler.processIncoming)
    end

    -- Ours runs first: an upstream failure must never stop commands being flushed.
    HCCommandHandler.flushICommands()
    hc_callChained(""BeforeNextFrame"", hc_prevExportBeforeNextFrame)
end
-- Called when mission starts
function LuaExportStart()
    -- Chain to previous export hook FIRST
    hc_callChained(""Start"", hc_prevExportStart)

    wasConnected = false
    hcLastHandshakeGen = -1
    HCConnection.startServer()
end

-- Called when mission stops
function LuaExportStop()
    if HCConnection.isConnected() then
        HCConnection.send({ type = ""mission_end"" })
    end
    
    HCConnection.stopServer()
    HCStateExport.reset()
    HCStateExport.leftCockpit()
    wasConnected = false
    hcLastHandshakeGen = -1

    -- Chain to previous export hook
    hc_callChained(""Stop"", hc_prevExportStop)
end";
    }

    /// <summary>
    /// update() runs on every activity tick. It starts the listener if needed, empties the accept
    /// queue after a wall-clock gap of more than 2 seconds, drops a client that has been silent for
    /// more than 10 seconds or that has a connection waiting behind it, and accepts a new client
    /// when none is held. Each new client increments clientGeneration, which the main script
    /// compares to decide when to send its handshake again.
    /// </summary>
    private static string GetConnectionLua()
    {
        // receive() reads at most 4096 bytes per call, appends them to receiveBuffer and takes out
        // every complete frame. A length of 0 or more than 1048576 discards the whole buffer, and
        // a frame that fails to decode is dropped without affecting the others. send() loops over
        // partial writes and disconnects on any error, so isConnected() turns false and a later
        // update accepts again. Before require("socket"), the LuaSocket paths under the current
        // directory are added to package.path and package.cpath when they aren't there yet.
        return @"-- Connection.lua
-- TCP socket management for HangarControl
-- DCS acts as SERVER - HangarControl connects to us

HCConnection = {}

-- Ensure LuaSocket Lua wrappers are findable before loading.
-- DCS's bin\LuaSocket\ contains socket.lua which properly chains to socket.core.
-- Without this, require(""socket"") may try to load lua-socket.dll directly
-- with the wrong entry point (luaopen_socket instead of luaopen_socket_core).
do
    local lfs = lfs or require(""lfs"")
    local binDir = lfs.currentdir() or "".""
    -- Always append our own absolute entries rather than checking whether the string
    -- ""LuaSocket"" appears anywhere. Another export script (MOZA) appends a RELATIVE
    -- path here and can then die partway through its own chunk, leaving the relative
    -- entry behind. That satisfied a substring check, so we skipped adding the correct
    -- absolute path and inherited a search path that cannot resolve socket.
    local hcLuaSocketPath = binDir .. ""LuaSocket\\?.lua""
    local hcLuaSocketCPath = binDir .. ""LuaSocket\\?.dll""
    if not package.path:find(hcLuaSocketPath, 1, true) then
        package.path = package.path .. "";"" .. hcLuaSocketPath
    end
    if not package.cpath:find(hcLuaSocketCPath, 1, true) then
        package.cpath = package.cpath .. "";"" .. hcLuaSocketCPath
    end
    -- Also ensure bin dir itself is in cpath for the core DLL
    if not package.cpath:find(binDir:gsub(""([%(%)%.%%%+%-%*%?%[%^%$])"", ""%%%1"")) then
        package.cpath = package.cpath .. "";"" .. binDir .. ""?.dll""
    end
end

local socket = require(""socket"")
local JSON = nil

local server = nil
local client = nil
local host = ""127.0.0.1""
local port = 34380
local receiveBuffer = """"
local lastReceiveTime = 0
local CLIENT_TIMEOUT_SEC = 10

-- Incremented every time a new client socket is installed, on any of the paths that can
-- install one. This is the only reliable signal that the peer changed, because a client can be
-- dropped and replaced within a single update() call.
local clientGeneration = 0

-- Wall clock reading from the last time update() ran. This callback stops entirely while
-- the sim is paused, so a large jump here is a reliable pause signal. Sim time cannot be
-- used for this: it freezes with the pause and shows no gap at all.
local lastUpdateWallTime = 0
local PAUSE_GAP_SEC = 2

function HCConnection.init(h, p)
    host = h or ""127.0.0.1""
    port = p or 34380
    JSON = HCJSON
end

function HCConnection.startServer()
    if server then return true end
    
    local sock, err = socket.tcp()
    if not sock then
        return false
    end
    
    sock:setoption('reuseaddr', true)
    
    local result, err = sock:bind(host, port)
    if not result then
        sock:close()
        return false
    end
    
    result, err = sock:listen(1)
    if not result then
        sock:close()
        return false
    end
    
    sock:settimeout(0) -- Non-blocking
    server = sock
    return true
end

function HCConnection.stopServer()
    HCConnection.disconnect()
    if server then
        pcall(function() server:close() end)
        server = nil
    end
end

function HCConnection.disconnect()
    if client then
        pcall(function() client:close() end)
        client = nil
    end
    receiveBuffer = """"
end

function HCConnection.isConnected()
    return client ~= nil
end

function HCConnection.getGeneration()
    return clientGeneration
end

function HCConnection.update()
    -- Start server if not running
    if not server then
        HCConnection.startServer()
        return
    end
    
    local nowWall = socket.gettime()

    -- Detect that the sim was paused. While paused this whole callback is not called, so
    -- HangarControl times the link out and redials. The listening socket is still bound, so
    -- Windows completes each of those handshakes into the accept queue even though nothing
    -- here is accepting. On resume the queue holds a run of abandoned sockets in front of the
    -- one HangarControl is really holding, and the client handle we still carry belongs to a
    -- connection that was closed minutes ago. Accepting them one per frame means the live
    -- socket sits unread the whole time, so commands go nowhere and the user has to restart.
    -- Drop the stale handle and drain the queue in one pass, keeping only the newest.
    if lastUpdateWallTime > 0 and (nowWall - lastUpdateWallTime) > PAUSE_GAP_SEC then
        local drained = nil
        while true do
            local queued = server:accept()
            if not queued then break end
            if drained then pcall(function() drained:close() end) end
            drained = queued
        end

        -- Only swap clients if the queue actually had something in it. A gap on its own is
        -- not proof of a pause; loading screens and stutters cause gaps too, and dropping a
        -- live connection on one of those would be a worse bug than the one this fixes.
        if drained then
            HCConnection.disconnect()
            drained:settimeout(0)
            drained:setoption('tcp-nodelay', true)
            client = drained
            clientGeneration = clientGeneration + 1
            receiveBuffer = """"
            lastReceiveTime = nowWall
        end
    end
    lastUpdateWallTime = nowWall

    -- If we have a client, check for stale connection
    -- HC sends pings every 5s; if nothing received in 10s, client is dead
    if client then
        if lastReceiveTime > 0 and (nowWall - lastReceiveTime) > CLIENT_TIMEOUT_SEC then
            HCConnection.disconnect()
        end
    end
    
    -- A pending connection while we still hold a client means the old one is dead: nothing
    -- else dials this port. The 10s idle timeout above cannot catch this on its own, because
    -- it only runs from LuaExportActivityNextEvent - and while the sim is paused that callback
    -- is not running, so a client that goes away during a pause is never timed out. The stale
    -- handle then blocks accept() forever, since we only accept when client is nil.
    if client then
        local pending = socket.select({ server }, nil, 0)
        if pending and #pending > 0 then
            HCConnection.disconnect()
        end
    end

    -- If no client, check for incoming connection (non-blocking)
    if not client then
        local newClient, err = server:accept()
        if newClient then
            newClient:settimeout(0) -- Non-blocking for receives
            newClient:setoption('tcp-nodelay', true)
            client = newClient
            clientGeneration = clientGeneration + 1
            receiveBuffer = """"
            lastReceiveTime = socket.gettime()
        end
        -- If err == ""timeout"", that's fine - no one connecting yet
    end
end

function HCConnection.send(msg)
    if not client then return false end
    
    local success, result = pcall(function()
        local json = JSON.encode(msg)
        local len = #json
        local lenBytes = string.char(
            len % 256,
            math.floor(len / 256) % 256,
            math.floor(len / 65536) % 256,
            math.floor(len / 16777216) % 256
        )
        local data = lenBytes .. json
        local sent = 0
        while sent < #data do
            local last, err, partialLast = client:send(data, sent + 1)
            local upTo = last or partialLast or sent
            if upTo <= sent then
                error(err or ""send failed"")
            end
            sent = upTo
        end
    end)
    
    if not success then
        HCConnection.disconnect()
        return false
    end
    return true
end

function HCConnection.receive()
    local messages = {}
    
    if not client then return messages end
    
    local data, err, partial = client:receive(4096)
    
    if data then
        receiveBuffer = receiveBuffer .. data
        lastReceiveTime = socket.gettime()
    elseif partial and #partial > 0 then
        receiveBuffer = receiveBuffer .. partial
        lastReceiveTime = socket.gettime()
    elseif err == ""closed"" then
        HCConnection.disconnect()
        return messages
    end
    
    while #receiveBuffer >= 4 do
        local b1, b2, b3, b4 = receiveBuffer:byte(1, 4)
        local msgLen = b1 + (b2 * 256) + (b3 * 65536) + (b4 * 16777216)
        
        if msgLen <= 0 or msgLen > 1048576 then
            receiveBuffer = """"
            break
        end
        
        if #receiveBuffer < 4 + msgLen then
            break
        end
        
        local jsonStr = receiveBuffer:sub(5, 4 + msgLen)
        receiveBuffer = receiveBuffer:sub(5 + msgLen)
        
        local success, msg = pcall(function()
            return JSON.decode(jsonStr)
        end)
        
        if success and msg then
            table.insert(messages, msg)
        end
    end
    
    return messages
end
";
    }

    /// <summary>
    /// A name is subscribed only if it resolves to a function or is a known text name; unknown
    /// names are ignored without a reply. reset() clears the caches of last-sent values, so every
    /// subscribed value goes out again on the next pass. The main script calls it for each new
    /// client. hcInCockpit survives reset() and is cleared only by leftCockpit() when the mission
    /// stops.
    /// </summary>
    private static string GetStateExportLua()
    {
        // RADIO:<id> names return MHz from the device's get_frequency, and some aircraft are
        // snapped to 25 kHz steps: 251.01 MHz gives floor(251.01 x 40 + 0.5) / 40 = 10040 / 40 =
        // 251.0. Text values come from a display's list_indication output, split into element-name
        // and text pairs, with bytes 128 to 255 removed. Readers that fail return 0 or empty text
        // instead of nil, so the value stays present.
        return @"-- StateExport.lua
-- Cockpit state streaming to HangarControl

HCStateExport = {}

local socket = require(""socket"")
local updateHz = 30
local lastUpdateTime = 0
local subscribedArgs = {}
local lastValues = {}
local subscribedLoGets = {}
local lastLoGetValues = {}
-- Text values (what a cockpit display shows, like the F/A-18C UFC option windows). Kept apart from
-- the numbers above: the number loop subtracts old from new, which would throw on a string.
local subscribedTextGets = {}
local lastTextValues = {}
local lastAircraft = """"
-- Whether the player was in a jet on the last update. Not cleared by reset(): that runs on every
-- reconnect, and a reconnect mid flight is not a spawn. False to true is a spawn (mission start,
-- respawn after dying, a new slot), which lasted through to HangarControl only as a ""connect""
-- with the same aircraft name, so it never knew the cockpit had gone back to its starting state.
local hcInCockpit = false

local MS_TO_KNOTS = 1.94384
local M_TO_FT = 3.28084
local MS_TO_FPM = 196.85

local loGetFunctions = {
    -- Flight Data
    IAS = function()
        local v = LoGetIndicatedAirSpeed()
        return v and v * MS_TO_KNOTS or 0
    end,
    TAS = function()
        local v = LoGetTrueAirSpeed()
        return v and v * MS_TO_KNOTS or 0
    end,
    MACH = function()
        local v = LoGetMachNumber()
        return v or 0
    end,
    ALT_MSL = function()
        local v = LoGetAltitudeAboveSeaLevel()
        return v and v * M_TO_FT or 0
    end,
    ALT_AGL = function()
        local v = LoGetAltitudeAboveGroundLevel()
        return v and v * M_TO_FT or 0
    end,
    RADAR_ALT = function()
        local v = LoGetAltitudeAboveGroundLevel()
        return v and v * M_TO_FT or 0
    end,
    VS = function()
        local v = LoGetVerticalVelocity()
        return v and v * MS_TO_FPM or 0
    end,
    AOA = function()
        local v = LoGetAngleOfAttack()
        return v and math.deg(v) or 0
    end,

    -- Attitude / Heading
    HEADING = function()
        local s = LoGetSelfData()
        return s and s.Heading and math.deg(s.Heading) or 0
    end,
    MAG_HDG = function()
        local v = LoGetMagneticYaw()
        return v and math.deg(v) or 0
    end,
    PITCH = function()
        local p, b, y = LoGetADIPitchBankYaw()
        return p and math.deg(p) or 0
    end,
    ROLL = function()
        local p, b, y = LoGetADIPitchBankYaw()
        return b and math.deg(b) or 0
    end,
    G_FORCE = function()
        local g = LoGetAccelerationUnits()
        return g and g.y or 1.0
    end,
    G_LATERAL = function()
        local g = LoGetAccelerationUnits()
        return g and g.z or 0
    end,
    G_LONGITUDINAL = function()
        local g = LoGetAccelerationUnits()
        return g and g.x or 0
    end,

    -- Engine
    RPM_L = function()
        local e = LoGetEngineInfo()
        return e and e.RPM and e.RPM.left or 0
    end,
    RPM_R = function()
        local e = LoGetEngineInfo()
        return e and e.RPM and e.RPM.right or 0
    end,
    EGT_L = function()
        local e = LoGetEngineInfo()
        return e and e.Temperature and e.Temperature.left or 0
    end,
    EGT_R = function()
        local e = LoGetEngineInfo()
        return e and e.Temperature and e.Temperature.right or 0
    end,
    FUEL_FLOW_L = function()
        local e = LoGetEngineInfo()
        return e and e.FuelConsumption and e.FuelConsumption.left or 0
    end,
    FUEL_FLOW_R = function()
        local e = LoGetEngineInfo()
        return e and e.FuelConsumption and e.FuelConsumption.right or 0
    end,

    -- Fuel
    FUEL_INTERNAL = function()
        local e = LoGetEngineInfo()
        return e and e.fuel_internal or 0
    end,
    FUEL_EXTERNAL = function()
        local e = LoGetEngineInfo()
        return e and e.fuel_external or 0
    end,
    FUEL_TOTAL = function()
        local e = LoGetEngineInfo()
        if not e then return 0 end
        return (e.fuel_internal or 0) + (e.fuel_external or 0)
    end,

    -- Hydraulics
    HYD_PRESSURE_L = function()
        local e = LoGetEngineInfo()
        return e and e.HydraulicPressure and e.HydraulicPressure.left or 0
    end,
    HYD_PRESSURE_R = function()
        local e = LoGetEngineInfo()
        return e and e.HydraulicPressure and e.HydraulicPressure.right or 0
    end,

    -- Mechanical
    GEAR = function()
        local m = LoGetMechInfo()
        return m and m.gear and m.gear.value or 0
    end,
    FLAPS = function()
        local m = LoGetMechInfo()
        return m and m.flaps and m.flaps.value or 0
    end,
    SPEEDBRAKE = function()
        local m = LoGetMechInfo()
        return m and m.speedbrakes and m.speedbrakes.value or 0
    end,
    CANOPY = function()
        local m = LoGetMechInfo()
        return m and m.canopy and m.canopy.value or 0
    end,
    WHEELBRAKES = function()
        local m = LoGetMechInfo()
        return m and m.wheelbrakes and m.wheelbrakes.value or 0
    end,

    -- Weapons
    CANNON_SHELLS = function()
        local p = LoGetPayloadInfo()
        return p and p.Cannon and p.Cannon.shells or 0
    end,

    -- Position
    LAT = function()
        local s = LoGetSelfData()
        return s and s.LatLongAlt and s.LatLongAlt.Lat or 0
    end,
    LON = function()
        local s = LoGetSelfData()
        return s and s.LatLongAlt and s.LatLongAlt.Long or 0
    end,

    -- MCP Warnings (1.0 = failure/warning active)
    MCP_L_ENGINE = function()
        local m = LoGetMCPState()
        return m and m.LeftEngineFailure and 1.0 or 0
    end,
    MCP_R_ENGINE = function()
        local m = LoGetMCPState()
        return m and m.RightEngineFailure and 1.0 or 0
    end,
    MCP_HYDRAULICS = function()
        local m = LoGetMCPState()
        return m and m.HydraulicsFailure and 1.0 or 0
    end,
    MCP_GEAR = function()
        local m = LoGetMCPState()
        return m and m.GearFailure and 1.0 or 0
    end,
    MCP_AUTOPILOT = function()
        local m = LoGetMCPState()
        return m and m.AutopilotFailure and 1.0 or 0
    end,
    MCP_FUEL_TANK = function()
        local m = LoGetMCPState()
        return m and m.FuelTankDamage and 1.0 or 0
    end,
    MCP_RADAR = function()
        local m = LoGetMCPState()
        return m and m.RadarFailure and 1.0 or 0
    end,
    MCP_HUD = function()
        local m = LoGetMCPState()
        return m and m.HUDFailure and 1.0 or 0
    end,
    MCP_MFD = function()
        local m = LoGetMCPState()
        return m and m.MFDFailure and 1.0 or 0
    end,
    MCP_ECM = function()
        local m = LoGetMCPState()
        return m and m.ECMFailure and 1.0 or 0
    end,
    MCP_CANOPY = function()
        local m = LoGetMCPState()
        return m and m.CanopyOpen and 1.0 or 0
    end,
    MCP_L_AILERON = function()
        local m = LoGetMCPState()
        return m and m.LeftAileronFailure and 1.0 or 0
    end,
    MCP_R_AILERON = function()
        local m = LoGetMCPState()
        return m and m.RightAileronFailure and 1.0 or 0
    end,
    MCP_L_TAILPLANE = function()
        local m = LoGetMCPState()
        return m and m.LeftTailPlaneFailure and 1.0 or 0
    end,
    MCP_R_TAILPLANE = function()
        local m = LoGetMCPState()
        return m and m.RightTailPlaneFailure and 1.0 or 0
    end,
    MCP_MASTER_WARN = function()
        local m = LoGetMCPState()
        return m and m.MasterWarning and 1.0 or 0
    end,
    MCP_AUTOPILOT_ON = function()
        local m = LoGetMCPState()
        return m and m.AutopilotOn and 1.0 or 0
    end,
    MCP_STALL = function()
        local m = LoGetMCPState()
        return m and m.StallSignalization and 1.0 or 0
    end,
    MCP_CANNON = function()
        local m = LoGetMCPState()
        return m and m.CannonFailure and 1.0 or 0
    end,
    MCP_EOS = function()
        local m = LoGetMCPState()
        return m and m.EOSFailure and 1.0 or 0
    end,
    MCP_MLWS = function()
        local m = LoGetMCPState()
        return m and m.MLWSFailure and 1.0 or 0
    end,
    MCP_RWS = function()
        local m = LoGetMCPState()
        return m and m.RWSFailure and 1.0 or 0
    end,
    MCP_HELMET = function()
        local m = LoGetMCPState()
        return m and m.HelmetFailure and 1.0 or 0
    end,
    MCP_L_MAIN_PUMP = function()
        local m = LoGetMCPState()
        return m and m.LeftMainPumpFailure and 1.0 or 0
    end,
    MCP_R_MAIN_PUMP = function()
        local m = LoGetMCPState()
        return m and m.RightMainPumpFailure and 1.0 or 0
    end,
    MCP_L_WING_PUMP = function()
        local m = LoGetMCPState()
        return m and m.LeftWingPumpFailure and 1.0 or 0
    end,
    MCP_R_WING_PUMP = function()
        local m = LoGetMCPState()
        return m and m.RightWingPumpFailure and 1.0 or 0
    end,

    

    -- Mechanical (extended)
    HOOK = function()
        local m = LoGetMechInfo()
        return m and m.hook and m.hook.value or 0
    end,
    WING_FOLD = function()
        local m = LoGetMechInfo()
        return m and m.wing and m.wing.value or 0
    end,
    REFUELING_BOOM = function()
        local m = LoGetMechInfo()
        return m and m.refuelingboom and m.refuelingboom.value or 0
    end,
    PARACHUTE = function()
        local m = LoGetMechInfo()
        return m and m.parachute and m.parachute.value or 0
    end,
    NOSEFLAP = function()
        local m = LoGetMechInfo()
        return m and m.noseflap and m.noseflap.value or 0
    end,
    AIR_INTAKE = function()
        local m = LoGetMechInfo()
        return m and m.airintake and m.airintake.value or 0
    end,

    -- Countermeasures
    CHAFF = function()
        local s = LoGetSnares()
        return s and s.chaff or 0
    end,
    FLARE = function()
        local s = LoGetSnares()
        return s and s.flare or 0
    end,

    -- Position (extended)
    ALT_M = function()
        local s = LoGetSelfData()
        return s and s.LatLongAlt and s.LatLongAlt.Alt or 0
    end,

    
    -- Velocity Vectors
    VEL_X = function()
        local v = LoGetVectorVelocity()
        return v and v.x or 0
    end,
    VEL_Y = function()
        local v = LoGetVectorVelocity()
        return v and v.y or 0
    end,
    VEL_Z = function()
        local v = LoGetVectorVelocity()
        return v and v.z or 0
    end,
    WIND_X = function()
        local v = LoGetVectorWindVelocity()
        return v and v.x or 0
    end,
    WIND_Y = function()
        local v = LoGetVectorWindVelocity()
        return v and v.y or 0
    end,
    WIND_Z = function()
        local v = LoGetVectorWindVelocity()
        return v and v.z or 0
    end,

    -- Simulation
    MODEL_TIME = function()
        local v = LoGetModelTime()
        return v or 0
    end,
    MISSION_START_TIME = function()
        local v = LoGetMissionStartTime()
        return v or 0
    end,

    -- Angular Velocity (rad/s, body axes: x = nose, y = up, z = right wing)
    YAW_RATE = function()
        local v = LoGetAngularVelocity()
        return v and v.y or 0
    end,
    PITCH_RATE = function()
        local v = LoGetAngularVelocity()
        return v and v.z or 0
    end,
    ROLL_RATE = function()
        local v = LoGetAngularVelocity()
        return v and v.x or 0
    end,

    -- Mechanical status (0=up/retracted, 1=transit, 2=down/extended)
    GEAR_STATUS = function()
        local m = LoGetMechInfo()
        return m and m.gear and m.gear.status or 0
    end,
    FLAPS_STATUS = function()
        local m = LoGetMechInfo()
        return m and m.flaps and m.flaps.status or 0
    end,
    SBRK_STATUS = function()
        local m = LoGetMechInfo()
        return m and m.speedbrakes and m.speedbrakes.status or 0
    end,

    -- Individual gear positions
    GEAR_NOSE = function()
        local m = LoGetMechInfo()
        return m and m.gear and m.gear.nose and m.gear.nose.rod or 0
    end,
    GEAR_LEFT = function()
        local m = LoGetMechInfo()
        return m and m.gear and m.gear.main and m.gear.main.left and m.gear.main.left.rod or 0
    end,
    GEAR_RIGHT = function()
        local m = LoGetMechInfo()
        return m and m.gear and m.gear.main and m.gear.main.right and m.gear.main.right.rod or 0
    end,

    -- Control Surfaces
    ELEV_L = function()
        local m = LoGetMechInfo()
        return m and m.controlsurfaces and m.controlsurfaces.elevator and m.controlsurfaces.elevator.left or 0
    end,
    ELEV_R = function()
        local m = LoGetMechInfo()
        return m and m.controlsurfaces and m.controlsurfaces.elevator and m.controlsurfaces.elevator.right or 0
    end,
    AILERON_L = function()
        local m = LoGetMechInfo()
        return m and m.controlsurfaces and m.controlsurfaces.eleron and m.controlsurfaces.eleron.left or 0
    end,
    AILERON_R = function()
        local m = LoGetMechInfo()
        return m and m.controlsurfaces and m.controlsurfaces.eleron and m.controlsurfaces.eleron.right or 0
    end,
    RUDDER_L = function()
        local m = LoGetMechInfo()
        return m and m.controlsurfaces and m.controlsurfaces.rudder and m.controlsurfaces.rudder.left or 0
    end,
    RUDDER_R = function()
        local m = LoGetMechInfo()
        return m and m.controlsurfaces and m.controlsurfaces.rudder and m.controlsurfaces.rudder.right or 0
    end,

    -- MCP ACS Failure
    MCP_ACS = function()
        local m = LoGetMCPState()
        return m and m.ACSFailure and 1.0 or 0
    end,
}

function HCStateExport.init(hz)
    updateHz = hz or 30
    HCStateExport.reset()
end

function HCStateExport.reset()
    lastValues = {}
    lastLoGetValues = {}
    lastTextValues = {}
    lastAircraft = """"
end

-- Mission over: the next jet the player gets is a fresh spawn.
function HCStateExport.leftCockpit()
    hcInCockpit = false
end

function HCStateExport.subscribe(argumentIds)
    for _, argId in ipairs(argumentIds) do
        subscribedArgs[argId] = true
    end
end

-- Radio frequencies cannot live in loGetFunctions because the device id differs per
-- aircraft, so RADIO:<deviceId> is resolved on demand and cached. Value is MHz. The poll
-- sends a RADIO value on any real change (not the 0.01 threshold the other values use):
-- a knob animating into place passes through in between values, and with a 10 kHz
-- threshold the last in between value went out and the settled one, a few kHz away, never
-- did, which left readouts like 33.277 on a radio that only steps 25 kHz.
-- Wrapped in pcall by the caller, and every failure path returns 0 rather than nil so
-- a module without get_frequency reports a steady zero instead of going silent.
local hcDynamicLoGets = {}

-- A-10C and A-10C II: the UHF (ARC-164, device 54) window shows what the pilot sees, so
-- the readout reads that window (indication 11, as DCS-BIOS does) and only falls back to
-- the radio's frequency when the window is blank or not showing a frequency. The ARC-164
-- and both ARC-186 radios (VHF AM 55, VHF FM 56) step 25 kHz, so their values snap to
-- 25 kHz. The A-10C II ARC-210 (device 55 when fitted, argument 998) is left exact.
local function hcIsA10C()
    return lastAircraft == ""A-10C"" or lastAircraft == ""A-10C_2""
end

local function hcA10UhfWindow()
    if type(list_indication) ~= ""function"" then return nil end
    local ok, li = pcall(list_indication, 11)
    if not ok or type(li) ~= ""string"" then return nil end
    local digits = string.match(li, ""txtFreqStatus\n(%d%d%d%d%d%d)\n"")
    if not digits then return nil end
    local mhz = tonumber(digits) / 1000.0
    if mhz < 225 or mhz >= 400 then return nil end
    return mhz
end

local function hcA10Arc210Fitted()
    local d0 = GetDevice(0)
    if not d0 then return false end
    return d0:get_argument_value(998) > 0.999
end

local function hcSnap25k(mhz)
    return math.floor(mhz * 40 + 0.5) / 40
end

-- F-14 UHF 1 (ARC-159) preset channel, 1 to 20, as the pilot's radio display shows it. The
-- channel knob turns endlessly in 12 steps, so its argument can't give the channel, and the
-- radio has no call for it. In PRESET the FREQ/(CHAN) display shows the channel number, so
-- this reads that display (indication 10 in the F-14A/B, 4 in the F-14BU, the same ones
-- DCS-BIOS reads). 0 when the display shows a frequency (MANUAL, READ held) or is off.
local function hcF14UhfChannel()
    if type(list_indication) ~= ""function"" then return 0 end
    local ind
    if lastAircraft == ""F-14BU"" then ind = 4
    elseif string.sub(lastAircraft, 1, 4) == ""F-14"" then ind = 10
    else return 0 end
    local ok, li = pcall(list_indication, ind)
    if not ok or type(li) ~= ""string"" or li == """" then return 0 end
    for value in string.gmatch(li, ""%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-\n[^\n]+\n([^\n]*)\n"") do
        local digits = string.gsub(value, ""%s"", """")
        if string.match(digits, ""^%d%d?$"") then
            local ch = tonumber(digits)
            if ch and ch >= 1 and ch <= 20 then return ch end
        end
    end
    return 0
end

-- F/A-18C display page, for a binding that has to know where a DDI or the AMPCD is before it
-- presses MENU. Read from what the display is showing (list_indication: 2 = left DDI, 3 = right
-- DDI, 4 = AMPCD in the Hornet's indicator list). The two menus write their name boxed at the
-- bottom, in an element named after it. 1 = TAC menu, 2 = SUPT menu, 3 = any other page, 0 = off,
-- blank or not the Hornet.
local hcFa18PageInd = { [""FA18:LDDI_PAGE""] = 2, [""FA18:RDDI_PAGE""] = 3, [""FA18:AMPCD_PAGE""] = 4 }

local function hcFa18Page(ind)
    if lastAircraft ~= ""FA-18C_hornet"" then return 0 end
    if type(list_indication) ~= ""function"" then return 0 end
    local ok, li = pcall(list_indication, ind)
    if not ok or type(li) ~= ""string"" or li == """" then return 0 end
    local any = false
    for elem, text in string.gmatch(li, ""%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-\n([^\n]+)\n([^\n]*)\n"") do
        any = true
        if text == ""SUPT"" and string.sub(elem, 1, 4) == ""SUPT"" then return 2 end
        if text == ""TAC"" and string.sub(elem, 1, 3) == ""TAC"" then return 1 end
    end
    if any then return 3 end
    return 0
end

-- F/A-18C UFC text, read from the UFC's own display (list_indication 6 in the Hornet's indicator
-- list: 2 left DDI, 3 right DDI, 4 AMPCD, 5 IFEI, 6 UFC). Element names from
-- UFC/indicator/UFC_main_page.lua. An element DCS isn't drawing right now (blank window, cue off,
-- UFC unpowered) is not in the list, so it reads as empty text.
local hcFa18UfcText = {
    [""FA18:UFC_OPTION_1""] = ""UFC_OptionDisplay1"",
    [""FA18:UFC_OPTION_2""] = ""UFC_OptionDisplay2"",
    [""FA18:UFC_OPTION_3""] = ""UFC_OptionDisplay3"",
    [""FA18:UFC_OPTION_4""] = ""UFC_OptionDisplay4"",
    [""FA18:UFC_OPTION_5""] = ""UFC_OptionDisplay5"",
    [""FA18:UFC_CUE_1""] = ""UFC_OptionCueing1"",
    [""FA18:UFC_CUE_2""] = ""UFC_OptionCueing2"",
    [""FA18:UFC_CUE_3""] = ""UFC_OptionCueing3"",
    [""FA18:UFC_CUE_4""] = ""UFC_OptionCueing4"",
    [""FA18:UFC_CUE_5""] = ""UFC_OptionCueing5"",
    [""FA18:UFC_SCRATCHPAD_1""] = ""UFC_ScratchPadString1Display"",
    [""FA18:UFC_SCRATCHPAD_2""] = ""UFC_ScratchPadString2Display"",
    [""FA18:UFC_SCRATCHPAD_NUM""] = ""UFC_ScratchPadNumberDisplay"",
    [""FA18:UFC_COMM1""] = ""UFC_Comm1Display"",
    [""FA18:UFC_COMM2""] = ""UFC_Comm2Display"",
}

-- Every element on one display, name -> text, read once per update however many values use it.
local function hcReadIndication(ind)
    local out = {}
    if type(list_indication) ~= ""function"" then return out end
    local ok, li = pcall(list_indication, ind)
    if not ok or type(li) ~= ""string"" or li == """" then return out end
    for elem, text in string.gmatch(li, ""%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-%-\n([^\n]+)\n([^\n]*)\n"") do
        -- Keep it plain ASCII: a stray byte from a cockpit font that isn't valid UTF-8 would
        -- make HangarControl drop the whole message.
        out[elem] = (string.gsub(text, ""[\128-\255]"", """"))
    end
    return out
end

local function hcPollTextGets()
    if next(subscribedTextGets) == nil then return end
    local ufc = nil
    local changed = {}
    local any = false
    for name, _ in pairs(subscribedTextGets) do
        local text = """"
        local elem = hcFa18UfcText[name]
        if elem and lastAircraft == ""FA-18C_hornet"" then
            if not ufc then ufc = hcReadIndication(6) end
            text = ufc[elem] or """"
        end
        if lastTextValues[name] ~= text then
            lastTextValues[name] = text
            changed[name] = text
            any = true
        end
    end
    if any then
        HCConnection.send({
            type = ""logettext"",
            data = changed
        })
    end
end

local function hcResolveLoGet(name)
    local fn = loGetFunctions[name]
    if fn then return fn end
    if hcDynamicLoGets[name] then return hcDynamicLoGets[name] end

    if name == ""F14:UHF_CHANNEL"" then
        hcDynamicLoGets[name] = hcF14UhfChannel
        return hcF14UhfChannel
    end

    local fa18Ind = hcFa18PageInd[name]
    if fa18Ind then
        local built = function() return hcFa18Page(fa18Ind) end
        hcDynamicLoGets[name] = built
        return built
    end

    local devStr = string.match(name, ""^RADIO:(%d+)$"")
    if devStr then
        local devId = tonumber(devStr)
        local built = function()
            local a10 = hcIsA10C()
            if a10 and devId == 54 then
                local shown = hcA10UhfWindow()
                if shown then return shown end
            end
            local d = GetDevice(devId)
            if not d then return 0 end
            if type(d.get_frequency) ~= ""function"" then return 0 end
            local hz = d:get_frequency()
            if type(hz) ~= ""number"" then return 0 end
            local mhz = hz / 1000000.0
            if a10 and (devId == 54 or devId == 56 or (devId == 55 and not hcA10Arc210Fitted())) then
                mhz = hcSnap25k(mhz)
            end
            return mhz
        end
        hcDynamicLoGets[name] = built
        return built
    end

    return nil
end

function HCStateExport.subscribeLoGet(names)
    for _, name in ipairs(names) do
        if hcFa18UfcText[name] then
            subscribedTextGets[name] = true
            -- Send the current text on the next update even if it was sent before a reconnect.
            lastTextValues[name] = nil
        elseif hcResolveLoGet(name) then
            subscribedLoGets[name] = true
        end
    end
end

function HCStateExport.update()
    local now = socket.gettime()
    local interval = 1.0 / updateHz
    
    if now - lastUpdateTime < interval then
        return
    end
    lastUpdateTime = now
    
    -- Check for aircraft change
    local selfData = LoGetSelfData()
    local currentAircraft = selfData and selfData.Name or """"
    
    if currentAircraft ~= lastAircraft then
        lastAircraft = currentAircraft
        lastValues = {}
        lastLoGetValues = {}
        lastTextValues = {}
        
        if currentAircraft ~= """" then
            HCConnection.send({
                type = ""connect"",
            aircraft = currentAircraft,
            plugin_version = HC_PLUGIN_VERSION
            })
        end
    end

    -- Spawn: the player just got into a jet. Sent after the connect above so HangarControl
    -- already has the aircraft.
    local inCockpit = currentAircraft ~= """"
    if inCockpit and not hcInCockpit then
        HCConnection.send({ type = ""spawn"", aircraft = currentAircraft })
    end
    hcInCockpit = inCockpit
    
    -- Poll subscribed cockpit arguments
    if currentAircraft == """" then return end
    
    local mainPanel = GetDevice(0)
    if not mainPanel then return end
    if mainPanel.update_arguments then
        mainPanel:update_arguments()
    end
    
    local changed = {}
    local hasChanges = false
    
    for argId, _ in pairs(subscribedArgs) do
        local ok, val = pcall(function()
            return mainPanel:get_argument_value(argId)
        end)
        
        if ok and val ~= nil then
            local prev = lastValues[argId]
            if prev == nil or math.abs(val - prev) > 0.001 then
                lastValues[argId] = val
                changed[tostring(argId)] = val
                hasChanges = true
            end
        end
    end
    
    if hasChanges then
        HCConnection.send({
            type = ""state"",
            data = changed
        })
    end
    
    -- Poll subscribed LoGet functions
    local loChanged = {}
    local hasLoChanges = false
    
    for name, _ in pairs(subscribedLoGets) do
        local fn = hcResolveLoGet(name)
        if fn then
            local ok, val = pcall(fn)
            if ok and val ~= nil then
                local prev = lastLoGetValues[name]
                local threshold = (string.sub(name, 1, 6) == ""RADIO:"") and 0.000001 or 0.01
                if prev == nil or math.abs(val - prev) > threshold then
                    lastLoGetValues[name] = val
                    loChanged[name] = val
                    hasLoChanges = true
                end
            end
        end
    end
    
    if hasLoChanges then
        HCConnection.send({
            type = ""logetstate"",
            data = loChanged
        })
    end

    -- A display that can't be read must never stop the number export above on the next frame.
    pcall(hcPollTextGets)
end

function HCStateExport.getPositionData()
    local selfData = LoGetSelfData()
    if not selfData then return nil end
    
    return {
        lat = selfData.LatLongAlt and selfData.LatLongAlt.Lat or 0,
        lon = selfData.LatLongAlt and selfData.LatLongAlt.Long or 0,
        alt = selfData.LatLongAlt and selfData.LatLongAlt.Alt or 0,
        heading = selfData.Heading or 0,
        pitch = selfData.Pitch or 0,
        bank = selfData.Bank or 0,
        aircraft = selfData.Name or """"
    }
end

function HCStateExport.dumpAllExportData()
    local result = {}
    
    local function safeDump(name, fn)
        local ok, val = pcall(fn)
        if ok and val ~= nil then
            result[name] = val
        else
            result[name] = ""ERROR: "" .. tostring(val)
        end
    end
    
    
    safeDump(""EngineInfo"", LoGetEngineInfo)
    safeDump(""MechInfo"", LoGetMechInfo)
    safeDump(""NavigationInfo"", LoGetNavigationInfo)
    safeDump(""MCPState"", LoGetMCPState)
    safeDump(""FMData"", LoGetFMData)
    safeDump(""PayloadInfo"", LoGetPayloadInfo)
    safeDump(""SelfData"", LoGetSelfData)
    safeDump(""Route"", LoGetRoute)
    safeDump(""MagneticYaw"", LoGetMagneticYaw)
    
    
    
    safeDump(""VectorVelocity"", LoGetVectorVelocity)
    safeDump(""AngularVelocity"", LoGetAngularVelocity)
    
    HCConnection.send({
        type = ""exportDump"",
        data = result
    })
end";
    }

    /// <summary>
    /// handleICommand turns a name into a code through iCommandLookup, or uses a numeric name as
    /// the code itself, and replies icommandUnknown when neither works. For a name from the table,
    /// the value is dropped unless the code is in iCommandTakesValue, and it is then replaced by
    /// the name's entry in iCommandFixedValue if there is one. HCKneeboardJump3 maps to 2620, loses
    /// its value, and is queued with the fixed value 2.
    /// </summary>
    private static string GetCommandHandlerLua()
    {
        // Queued commands are sent only by flushICommands, which the main script calls every
        // frame, and the queue is then emptied. A nil value calls LoSetCommand with the code
        // alone. handleLoSet applies the same nil rule but sends at once instead of queuing.
        return @"-- CommandHandler.lua
-- Process incoming commands from HangarControl

HCCommandHandler = {}

function HCCommandHandler.init()
end

function HCCommandHandler.processIncoming()
    local messages = HCConnection.receive()
    
    for _, msg in ipairs(messages) do
        HCCommandHandler.handleMessage(msg)
    end
end

function HCCommandHandler.handleMessage(msg)
    if not msg or not msg.type then
        return
    end
    
    local msgType = msg.type
    
    if msgType == ""ping"" then
        HCConnection.send({ type = ""pong"" })
        
    elseif msgType == ""command"" then
        HCCommandHandler.executeCommand(msg.device, msg.code, msg.value)
        
    elseif msgType == ""axis"" then
        HCCommandHandler.handleAxis(msg.device, msg.code, msg.value)
        
    elseif msgType == ""loset"" then
        HCCommandHandler.handleLoSet(msg.command, msg.value)
        
    elseif msgType == ""icommand"" then
        HCCommandHandler.handleICommand(msg.name, msg.value)
    elseif msgType == ""subscribe"" then
        if msg.arguments then
            HCStateExport.subscribe(msg.arguments)
        end
    elseif msgType == ""subscribeLoGet"" then
        if msg.names then
            HCStateExport.subscribeLoGet(msg.names)
        end
    elseif msgType == ""dumpExportData"" then
        HCStateExport.dumpAllExportData()
    end
end

function HCCommandHandler.executeCommand(deviceId, commandCode, value)
    if not deviceId or not commandCode then
        return
    end
    
    value = value or 1.0
    
    local dev = GetDevice(deviceId)
    if dev then
        dev:performClickableAction(commandCode, value)
    end
end

function HCCommandHandler.handleAxis(deviceId, commandCode, value)
    if not deviceId or not commandCode then
        return
    end
    
    value = value or 0
    
    local dev = GetDevice(deviceId)
    if dev then
        dev:performClickableAction(commandCode, value)
    end
end
function HCCommandHandler.handleLoSet(command, value)
    if not command then
        return
    end

    -- A missing value means the bare verb, not zero. Trim stop, hat centre and brake off are
    -- called with a code and nothing else; passing an argument makes them a different call that
    -- DCS ignores. Mirrors flushICommands, which has always done this correctly.
    if value == nil then
        LoSetCommand(command)
    else
        LoSetCommand(command, value)
    end
end

local iCommandLookup = {
    -- Crew seat swap and force trim reset. Both are bound by name in several library files
    -- (AH-64D Force Trim Reset among them) and silently did nothing because the names were
    -- missing here, so the bridge answered icommandUnknown. Codes read from a DCS diff file.
    iCommandViewCockpitChangeSeat = 1602, iCommandPlaneTrimCancel = 97,
    -- Main View Commands
    iCommandViewCockpit = 7, iCommandViewAir = 8, iCommandViewTower = 9,
    iCommandViewGround = 10, iCommandViewMirage = 11, iCommandViewChase = 12,
    iCommandViewNavy = 13, iCommandViewFight = 14, iCommandViewAWACS = 15,
    iCommandViewFree = 16, iCommandViewLock = 19, iCommandViewUnlock = 20,
    iCommandViewMe = 21, iCommandViewFriends = 23, iCommandViewEnemies = 24,
    iCommandViewNeutrals = 25, iCommandViewAll = 26, iCommandViewExplosion = 27,
    -- Directional View Commands
    iCommandViewLeft = 28, iCommandViewRight = 29, iCommandViewUp = 30,
    iCommandViewDown = 31, iCommandViewLeftSlow = 32, iCommandViewRightSlow = 33,
    iCommandViewUpSlow = 34, iCommandViewDownSlow = 35, iCommandViewCenter = 36,
    iCommandViewForward = 37, iCommandViewBack = 38,
    iCommandViewForwardSlow = 39, iCommandViewBackSlow = 40,
    -- Camera View Commands
    iCommandViewCameraLeft = 41, iCommandViewCameraRight = 42,
    iCommandViewCameraUp = 43, iCommandViewCameraDown = 44,
    iCommandViewCameraLeftSlow = 45, iCommandViewCameraRightSlow = 46,
    iCommandViewCameraUpSlow = 47, iCommandViewCameraDownSlow = 48,
    iCommandViewCameraCenter = 49,
    -- Diagonal View Commands
    iCommandViewUpRight = 205, iCommandViewDownRight = 206,
    iCommandViewDownLeft = 207, iCommandViewUpLeft = 208,
    iCommandViewStop = 209, iCommandViewUpRightSlow = 210,
    iCommandViewDownRightSlow = 211, iCommandViewDownLeftSlow = 212,
    iCommandViewUpLeftSlow = 213, iCommandViewStopSlow = 214,
    -- POV Commands
    iCommandPointOfViewUp = 216, iCommandPointOfViewUpRight = 217,
    iCommandPointOfViewRight = 218, iCommandPointOfViewDownRight = 219,
    iCommandPointOfViewDown = 220, iCommandPointOfViewDownLeft = 221,
    iCommandPointOfViewLeft = 222, iCommandPointOfViewUpLeft = 223,
    iCommandPointOfViewCenter = 224, iCommandPointOfViewStop = 225,
    -- View Stop Commands
    iCommandViewForwardSlowStop = 289, iCommandViewBackSlowStop = 290,
    iCommandViewForwardStop = 291, iCommandViewBackStop = 292,
    iCommandViewHorStop = 295, iCommandViewVertStop = 296,
    -- View Axis Commands
    iCommandPlaneViewHorizontal = 2007, iCommandPlaneViewVertical = 2008,
    iCommandPlaneZoomView = 2009, iCommandViewHorizontalAbs = 2010,
    iCommandViewVerticalAbs = 2011, iCommandViewZoomAbs = 2012,
    iCommandViewRoll = 2046, iCommandViewRollAbs = 2047,
    iCommandViewHorTrans = 2048, iCommandViewHorTransAbs = 2049,
    iCommandViewVertTrans = 2050, iCommandViewVertTransAbs = 2051,
    iCommandViewLongitudeTrans = 2052, iCommandViewLongitudeTransAbs = 2053,
    -- Read from an F-14B(U) keyboard diff. Cross checked: all 38 codes above matched it exactly.
    iCommandAllMissilePadlock = 259, iCommandCarrierParkingMenu = 1896, iCommandCarrierSwitchHelpersDisplay = 1920,
    iCommandCarrierSwitchMessagesDisplay = 1923, iCommandCarrierTeleportToParking = 1924, iCommandCockpitShowPilotOnOff = 835,
    iCommandInfoOnOff = 152, iCommandMarkerState = 261, iCommandMarkerStatePlane = 264,
    iCommandMarkerStateRocket = 265, iCommandMarkerStateShip = 266, iCommandNaturalViewCockpitIn = 129,
    iCommandPilotSeatAdjustmentDown = 1666, iCommandPilotSeatAdjustmentUp = 1665, iCommandPlaneDownStart = 195,
    iCommandPlaneEject = 83, iCommandPlaneJump = 192, iCommandPlaneLeftRudderStart = 201,
    iCommandPlaneLeftStart = 197, iCommandPlaneRightRudderStart = 203, iCommandPlaneRightStart = 199,
    iCommandPlaneShipTakeOff = 120, iCommandPlaneTrimPitch = 2019, iCommandPlaneTrimRoll = 2020,
    iCommandPlaneUpStart = 193, iCommandPlane_Helmet_Brightess_Down = 841, iCommandPlane_Helmet_Brightess_Up = 840,
    iCommandRecordCursorOnOff = 307, iCommandRecordSubtitleOff = 325, iCommandRecordSubtitleOn = 324,
    iCommandRecoverHuman = 327, iCommandScoresWindowToggle = 360, iCommandSoundOnOff = 122,
    iCommandThreatMissilePadlock = 258, iCommandThrottleDecrease = 1033, iCommandThrottleIncrease = 1032,
    iCommandViewAWACSJump = 432, iCommandViewAngleDefault = 177, iCommandViewCameraBaseReturn = 352,
    iCommandViewCameraDownLeft = 344, iCommandViewCameraDownLeftSlow = 355, iCommandViewCameraDownRight = 345,
    iCommandViewCameraDownRightSlow = 356, iCommandViewCameraJiggle = 299, iCommandViewCameraReturn = 347,
    iCommandViewCameraUpLeft = 342, iCommandViewCameraUpLeftSlow = 353, iCommandViewCameraUpRight = 343,
    iCommandViewCameraUpRightSlow = 354, iCommandViewCoordinatesInLinearUnits = 245, iCommandViewExternalZoomDefault = 338,
    iCommandViewExternalZoomIn = 334, iCommandViewExternalZoomOut = 336, iCommandViewFastKeyboard = 331,
    iCommandViewFastMouse = 321, iCommandViewFightGround = 341, iCommandViewFreeJump = 158,
    iCommandViewFromTo = 185, iCommandViewHUDOnlyOnOff = 326, iCommandViewKeepTerrain = 395,
    iCommandViewLndgOfficer = 131, iCommandViewLocal = 190, iCommandViewLocomotivesToggle = 348,
    iCommandViewNormalKeyboard = 333, iCommandViewNormalMouse = 323, iCommandViewObjectIgnore = 182,
    iCommandViewObjectsAll = 183, iCommandViewPanToggle = 346, iCommandViewPitCameraMoveBack = 489,
    iCommandViewPitCameraMoveCenter = 491, iCommandViewPitCameraMoveDown = 485, iCommandViewPitCameraMoveForward = 488,
    iCommandViewPitCameraMoveLeft = 486, iCommandViewPitCameraMoveRight = 487, iCommandViewPitCameraMoveUp = 484,
    iCommandViewPitHeadOnOff = 492, iCommandViewPlus = 22, iCommandViewRear = 359,
    iCommandViewSaveAngles = 236, iCommandViewSlowDown = 160, iCommandViewSlowKeyboard = 332,
    iCommandViewSlowMouse = 322, iCommandViewSnapView0 = 396, iCommandViewSnapView1 = 397,
    iCommandViewSnapView2 = 398, iCommandViewSnapView3 = 399, iCommandViewSnapView4 = 400,
    iCommandViewSnapView5 = 401, iCommandViewSnapView6 = 402, iCommandViewSnapView7 = 403,
    iCommandViewSnapView8 = 404, iCommandViewSnapView9 = 405, iCommandViewSpeedUp = 159,
    iCommandViewStatic = 150, iCommandViewSwitchForward = 181, iCommandViewSwitchReverse = 180,
    iCommandViewTempCockpitOn = 17, iCommandViewTempCockpitToggle = 237, iCommandViewTerrainLock = 184,
    iCommandViewTowerJump = 298, iCommandViewWeaponAndTarget = 135, iCommandViewWeapons = 149,
    iCommandWheelBrake = 2101,
    -- Mirrors. Codes read from an F-14BU keyboard diff. Left and right mirror views are held, their
    -- release codes live in ICommandReleases on the C# side. Toggle Mirrors is a one shot trigger.
    iCommandViewRightMirrorOn = 125, iCommandViewLeftMirrorOn = 127, iCommandToggleMirrors = 1625,
    -- HangarControl keys, not DCS names. Trim pitch and roll are one code each with a signed value,
    -- and library ids must be unique, so the second direction needs its own key.
    HCTrimPitchDown = 2019, HCTrimRollRight = 2020,
    -- Kneeboard. ON/OFF and glance share 1587, all ten jump shortcuts share 2620. Codes read from a
    -- DCS keyboard diff; the value each one needs is pinned in iCommandFixedValue below.
    HCKneeboardToggle = 1587, HCKneeboardGlance = 1587,
    HCKneeboardJump1 = 2620, HCKneeboardJump2 = 2620, HCKneeboardJump3 = 2620, HCKneeboardJump4 = 2620,
    HCKneeboardJump5 = 2620, HCKneeboardJump6 = 2620, HCKneeboardJump7 = 2620, HCKneeboardJump8 = 2620,
    HCKneeboardJump9 = 2620, HCKneeboardJump10 = 2620,
    -- Communication menu. Global trigger iCommands, all sent bare. Codes read from a DCS keyboard diff,
    -- except item 9 (974), which the diff didn't include and is taken from the gap in the 966 to 977 run.
    HCCommMenuPrev = 1886, HCCommMenuNext = 1887, HCCommMenuSelect = 1888, HCCommMenuReturn = 1889,
    HCCommMenuItem1 = 966, HCCommMenuItem2 = 967, HCCommMenuItem3 = 968, HCCommMenuItem4 = 969,
    HCCommMenuItem5 = 970, HCCommMenuItem6 = 971, HCCommMenuItem7 = 972, HCCommMenuItem8 = 973,
    HCCommMenuItem9 = 974, HCCommMenuItem10 = 975, HCCommMenuItem11 = 976, HCCommMenuItem12 = 977,
    HCCommMenuSwitchDialog = 979,
    -- Air refueling call. The F-14B library sends it by this name. Code read from an A-10C II joystick diff.
    iCommandPlaneRefuelingReadyPreContact = 1760,
}

-- The only codes in the table that take a value (the diff carries vd or vp for these). Every other
-- entry is a trigger: DCS ignores LoSetCommand(code, value) for a trigger, so the value is dropped.
local iCommandTakesValue = { [1032] = true, [1033] = true, [2019] = true, [2020] = true, [2101] = true }

-- Names that share a code but need their own value, keyed by name because the code alone can't tell
-- them apart. Glance sends 1 (show while held). Jump shortcut N sends N minus 1. ON/OFF is not here,
-- so it stays bare, which is the toggle.
local iCommandFixedValue = {
    HCKneeboardGlance = 1,
    HCKneeboardJump1 = 0, HCKneeboardJump2 = 1, HCKneeboardJump3 = 2, HCKneeboardJump4 = 3, HCKneeboardJump5 = 4,
    HCKneeboardJump6 = 5, HCKneeboardJump7 = 6, HCKneeboardJump8 = 7, HCKneeboardJump9 = 8, HCKneeboardJump10 = 9,
}

local pendingICommands = {}

local pendingICommands = {}

function HCCommandHandler.handleICommand(name, value)
    if not name then return end

    local code = iCommandLookup[name]
    if code then
        if not iCommandTakesValue[code] then
            value = nil
        end
        if iCommandFixedValue[name] ~= nil then
            value = iCommandFixedValue[name]
        end
    else
        -- A number typed by the customer is sent exactly as given, value and all.
        code = tonumber(name)
    end
    if not code then
        HCConnection.send({ type = ""icommandUnknown"", name = name })
        return
    end

    table.insert(pendingICommands, { code = code, value = value })
end

function HCCommandHandler.flushICommands()
    for _, cmd in ipairs(pendingICommands) do
        if cmd.value == nil then
            LoSetCommand(cmd.code)
        else
            LoSetCommand(cmd.code, cmd.value)
        end
    end
    pendingICommands = {}
end
";
    }

    private static string GetJsonLua()
    {
        // Decoding is recursive descent from the first non-space character, with the parser chosen
        // by that character, and any text left after the value raises a trailing-garbage error.
        // JSON null decodes to nil, so an object key whose value is null is simply absent from the
        // result. Error messages carry the 1-based line and column. Connection wraps decode in
        // pcall, so one bad message is dropped without stopping the rest.
        return @"-- JSON.lua
-- Minimal JSON encoder/decoder for HangarControl

HCJSON = {}

local encode

local escape_char_map = {
    [""\\""] = ""\\\\"", [""\""""] = ""\\\"""", [""\b""] = ""\\b"",
    [""\f""] = ""\\f"", [""\n""] = ""\\n"", [""\r""] = ""\\r"", [""\t""] = ""\\t"",
}

local function escape_char(c)
    return escape_char_map[c] or string.format(""\\u%04x"", c:byte())
end

local function encode_nil() return ""null"" end

local function encode_table(val, stack)
    local res = {}
    stack = stack or {}
    
    if stack[val] then error(""circular reference"") end
    stack[val] = true
    
    if rawget(val, 1) ~= nil or next(val) == nil then
        local n = 0
        for k in pairs(val) do
            if type(k) ~= ""number"" then
                error(""invalid table: mixed or non-integer keys"")
            end
            n = n < k and k or n
        end
        for i = 1, n do
            table.insert(res, encode(val[i], stack))
        end
        stack[val] = nil
        return ""["" .. table.concat(res, "","") .. ""]""
    else
        for k, v in pairs(val) do
            if type(k) ~= ""string"" then
                error(""invalid table: non-string key"")
            end
            table.insert(res, encode(k, stack) .. "":"" .. encode(v, stack))
        end
        stack[val] = nil
        return ""{"" .. table.concat(res, "","") .. ""}""
    end
end

local function encode_string(val)
    return '""' .. val:gsub('[%z\1-\31\\""]', escape_char) .. '""'
end

local function encode_number(val)
    if val ~= val or val <= -math.huge or val >= math.huge then
        error(""unexpected number value: "" .. tostring(val))
    end
    return string.format(""%.14g"", val)
end

local type_encode = {
    [""nil""] = encode_nil,
    [""table""] = encode_table,
    [""string""] = encode_string,
    [""number""] = encode_number,
    [""boolean""] = tostring,
}

encode = function(val, stack)
    local t = type(val)
    local f = type_encode[t]
    if f then return f(val, stack) end
    error(""unexpected type: "" .. t)
end

function HCJSON.encode(val)
    return encode(val)
end

local parse

local function create_set(...)
    local res = {}
    for i = 1, select(""#"", ...) do res[select(i, ...)] = true end
    return res
end

local space_chars = create_set("" "", ""\t"", ""\r"", ""\n"")
local delim_chars = create_set("" "", ""\t"", ""\r"", ""\n"", ""]"", ""}"", "","")
local escape_chars = create_set(""\\"", ""/"", '""', ""b"", ""f"", ""n"", ""r"", ""t"", ""u"")
local literals = create_set(""true"", ""false"", ""null"")

local literal_map = { [""true""] = true, [""false""] = false, [""null""] = nil }

local function next_char(str, idx, set, negate)
    for i = idx, #str do
        if set[str:sub(i, i)] ~= negate then return i end
    end
    return #str + 1
end

local function decode_error(str, idx, msg)
    local line_count = 1
    local col_count = 1
    for i = 1, idx - 1 do
        col_count = col_count + 1
        if str:sub(i, i) == ""\n"" then
            line_count = line_count + 1
            col_count = 1
        end
    end
    error(string.format(""%s at line %d col %d"", msg, line_count, col_count))
end

local function parse_unicode_escape(s)
    local n = tonumber(s:sub(1, 4), 16)
    if not n then return nil end
    return string.char(n)
end

local function parse_string(str, i)
    local res = """"
    local j = i + 1
    local k = j
    
    while j <= #str do
        local x = str:byte(j)
        
        if x < 32 then
            decode_error(str, j, ""control character in string"")
        elseif x == 92 then
            res = res .. str:sub(k, j - 1)
            j = j + 1
            local c = str:sub(j, j)
            if c == ""u"" then
                local hex = str:sub(j + 1, j + 4)
                if not hex:find(""^%x%x%x%x$"") then
                    decode_error(str, j, ""invalid unicode escape"")
                end
                res = res .. parse_unicode_escape(hex)
                j = j + 4
            else
                local esc = {
                    ['""'] = '""', [""\\""] = ""\\"", [""/""] = ""/"",
                    [""b""] = ""\b"", [""f""] = ""\f"", [""n""] = ""\n"",
                    [""r""] = ""\r"", [""t""] = ""\t""
                }
                if not esc[c] then
                    decode_error(str, j, ""invalid escape char: "" .. c)
                end
                res = res .. esc[c]
            end
            k = j + 1
        elseif x == 34 then
            res = res .. str:sub(k, j - 1)
            return res, j + 1
        end
        
        j = j + 1
    end
    
    decode_error(str, i, ""expected closing quote"")
end

local function parse_number(str, i)
    local x = next_char(str, i, delim_chars)
    local s = str:sub(i, x - 1)
    local n = tonumber(s)
    if not n then decode_error(str, i, ""invalid number: "" .. s) end
    return n, x
end

local function parse_literal(str, i)
    local x = next_char(str, i, delim_chars)
    local word = str:sub(i, x - 1)
    if not literals[word] then decode_error(str, i, ""invalid literal: "" .. word) end
    return literal_map[word], x
end

local function parse_array(str, i)
    local res = {}
    local n = 1
    i = i + 1
    while true do
        local x
        i = next_char(str, i, space_chars, true)
        if str:sub(i, i) == ""]"" then
            i = i + 1
            break
        end
        x, i = parse(str, i)
        res[n] = x
        n = n + 1
        i = next_char(str, i, space_chars, true)
        local c = str:sub(i, i)
        i = i + 1
        if c == ""]"" then break end
        if c ~= "","" then decode_error(str, i, ""expected ']' or ','"") end
    end
    return res, i
end

local function parse_object(str, i)
    local res = {}
    i = i + 1
    while true do
        local key, val
        i = next_char(str, i, space_chars, true)
        if str:sub(i, i) == ""}"" then
            i = i + 1
            break
        end
        if str:sub(i, i) ~= '""' then
            decode_error(str, i, ""expected string for key"")
        end
        key, i = parse_string(str, i)
        i = next_char(str, i, space_chars, true)
        if str:sub(i, i) ~= "":"" then
            decode_error(str, i, ""expected ':' after key"")
        end
        i = next_char(str, i + 1, space_chars, true)
        val, i = parse(str, i)
        res[key] = val
        i = next_char(str, i, space_chars, true)
        local c = str:sub(i, i)
        i = i + 1
        if c == ""}"" then break end
        if c ~= "","" then decode_error(str, i, ""expected '}' or ','"") end
    end
    return res, i
end

local char_parse = {
    ['""'] = parse_string,
    [""0""] = parse_number, [""1""] = parse_number, [""2""] = parse_number,
    [""3""] = parse_number, [""4""] = parse_number, [""5""] = parse_number,
    [""6""] = parse_number, [""7""] = parse_number, [""8""] = parse_number,
    [""9""] = parse_number, [""-""] = parse_number,
    [""t""] = parse_literal, [""f""] = parse_literal, [""n""] = parse_literal,
    [""[""] = parse_array,
    [""{""] = parse_object,
}

parse = function(str, idx)
    local c = str:sub(idx, idx)
    local f = char_parse[c]
    if f then return f(str, idx) end
    decode_error(str, idx, ""unexpected char: "" .. c)
end

function HCJSON.decode(str)
    if type(str) ~= ""string"" then
        error(""expected string"")
    end
    local res, idx = parse(str, next_char(str, 1, space_chars, true))
    idx = next_char(str, idx, space_chars, true)
    if idx <= #str then
        decode_error(str, idx, ""trailing garbage"")
    end
    return res
end";
    }
}
