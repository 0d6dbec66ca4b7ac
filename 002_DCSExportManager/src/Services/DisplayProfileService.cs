using System;
using System.Collections.Generic;
using System.Linq;

namespace DCSExportManager.Services;

/// <summary>
/// Captures and re-applies a <see cref="DisplayProfile"/> via CCD.
///
/// <para>Display identity is the stable key — not the GDI name — because GDI names
/// are reused and renumbered across reboots, which makes them unsafe as identity.
/// A profiled display we cannot find in the current config is skipped, never
/// applied against the wrong monitor.</para>
/// </summary>
public class DisplayProfileService
{
    private const uint QDC_ONLY_ACTIVE_PATHS = 2;
    private const int ERROR_SUCCESS = 0;
    private const uint DISPLAYCONFIG_PATH_ACTIVE = 1;
    private const uint DISPLAYCONFIG_PATH_MODE_IDX_INVALID = uint.MaxValue;
    private const uint DISPLAYCONFIG_MODE_INFO_TYPE_SOURCE = 1;
    private const uint SDC_USE_SUPPLIED_DISPLAY_CONFIG = 0x20;
    private const uint SDC_VALIDATE = 0x40;
    private const uint SDC_APPLY = 0x80;
    private const uint SDC_SAVE_TO_DATABASE = 0x200;
    private const uint SDC_ALLOW_CHANGES = 0x400;

    private readonly DisplayConfigService _config = new();

    public DisplayProfile CaptureProfile(string name)
    {
        var profile = new DisplayProfile { Name = name };
        foreach (var display in _config.QueryActiveDisplays())
        {
            profile.Displays.Add(new ProfileDisplay
            {
                StableKey = display.StableKey,
                FriendlyName = display.FriendlyName,
                GdiName = display.GdiName,
                EdidSerial = display.EdidSerial,
                Left = display.Left,
                Top = display.Top,
                Width = display.Width,
                Height = display.Height,
                IsPrimary = display.IsPrimary,
                Rotation = display.Rotation,
            });
        }
        return profile;
    }

    /// <summary>
    /// True when every display in the profile is present and at its profiled position.
    /// Displays that are connected but not in the profile are not considered a mismatch
    /// here — the guard cares whether the *known* monitors are still where they belong.
    /// </summary>
    public bool MatchesProfile(DisplayProfile profile)
    {
        // A profile whose monitors are all disconnected matches, so the guard never attempts an
        // apply that would fail with none connected.
        var current = _config.QueryActiveDisplays();
        foreach (var pd in profile.Displays)
        {
            var live = current.FirstOrDefault(d => d.StableKey == pd.StableKey);
            if (live is null) continue; // device not connected — nothing to enforce
            // Size is not compared, only position, the primary flag and any recorded rotation.
            if (live.Left != pd.Left || live.Top != pd.Top) return false;
            if (live.IsPrimary != pd.IsPrimary) return false;
            // Only compare rotation when the profile recorded one.
            if (pd.Rotation != 0 && live.Rotation != pd.Rotation) return false;
        }
        return true;
    }

    /// <summary>
    /// Re-query fresh, resolve stable keys to current targets, rewrite positions, and
    /// apply — validating first so a rejected layout is never applied.
    /// </summary>
    public bool ApplyProfile(DisplayProfile profile, out string message)
    {
        message = "";

        var queryFlags = QDC_ONLY_ACTIVE_PATHS;
        int r = Ccd.GetDisplayConfigBufferSizes(queryFlags, out uint pathCount, out uint modeCount);
        if (r != ERROR_SUCCESS) { message = $"GetDisplayConfigBufferSizes failed ({r})"; return false; }

        var paths = new Ccd.DISPLAYCONFIG_PATH_INFO[pathCount];
        var modes = new Ccd.DISPLAYCONFIG_MODE_INFO[modeCount];
        // QueryDisplayConfig can lower pathCount and modeCount; the loops below use the updated
        // counts.
        r = Ccd.QueryDisplayConfig(queryFlags, ref pathCount, paths, ref modeCount, modes, IntPtr.Zero);
        if (r != ERROR_SUCCESS) { message = $"QueryDisplayConfig failed ({r})"; return false; }

        // Stable keys come from this second query; its TargetId is matched against the paths'
        // targetInfo.id below.
        var targets = _config.QueryActiveDisplays();

        // Build the desired position map and the desired rotation map by resolving
        // each profiled display to its CURRENT targetId by stable key.
        var desired = new Dictionary<uint, (int left, int top)>();
        var desiredRotation = new Dictionary<uint, uint>();
        var unmatched = new List<DisplayTarget>();
        var matchedTargets = new List<DisplayTarget>();
        DisplayTarget? primary = null;

        foreach (var target in targets)
        {
            var pd = profile.Displays.FirstOrDefault(d => d.StableKey == target.StableKey);
            if (pd is null)
            {
                unmatched.Add(target);
                continue;
            }
            desired[target.TargetId] = (pd.Left, pd.Top);
            if (pd.Rotation != 0) desiredRotation[target.TargetId] = pd.Rotation;
            matchedTargets.Add(target);
            // If several profile entries are primary, the last connected one wins.
            if (pd.IsPrimary) primary = target;
        }

        if (matchedTargets.Count == 0)
        {
            message = "None of the displays in this profile are currently connected.";
            return false;
        }

        // New displays (in the current config, absent from the profile) must not be
        // left at 0,0 — that stacks them under the profiled monitors. Park each one
        // to the right of the profiled span, side by side.
        int spanRight = matchedTargets.Max(t => desired[t.TargetId].left + t.Width);
        int spanTop = matchedTargets.Min(t => desired[t.TargetId].top);
        int cursor = spanRight;
        // Ordering by current Left keeps the new displays in their present left-to-right order.
        foreach (var t in unmatched.OrderBy(t => t.Left))
        {
            desired[t.TargetId] = (cursor, spanTop);
            cursor += t.Width;
        }

        // Normalize so the monitor the profile flags as primary sits exactly at 0,0.
        int shiftX = 0, shiftY = 0;
        // Example: a primary desired at (1920, -200) shifts every display by (-1920, +200). With
        // no connected primary in the profile, positions are used as stored.
        if (primary is not null && desired.ContainsKey(primary.TargetId))
        {
            shiftX = -desired[primary.TargetId].left;
            shiftY = -desired[primary.TargetId].top;
        }

        // Rewrite the displays' source-mode positions, and rotation too when the
        // profile recorded one.
        for (int i = 0; i < pathCount; i++)
        {
            if ((paths[i].flags & DISPLAYCONFIG_PATH_ACTIVE) == 0) continue;
            if (!desired.TryGetValue(paths[i].targetInfo.id, out var pos)) continue;
            // Rotation lives on the path, so it is set even when the source mode below is
            // unusable.
            if (desiredRotation.TryGetValue(paths[i].targetInfo.id, out var rot))
                paths[i].targetInfo.rotation = rot;

            uint idx = paths[i].sourceInfo.modeInfoIdx;
            // Skips paths whose mode index is unset or past the returned modes.
            if (idx == DISPLAYCONFIG_PATH_MODE_IDX_INVALID || idx >= modeCount) continue;
            if (modes[idx].infoType != DISPLAYCONFIG_MODE_INFO_TYPE_SOURCE) continue;

            modes[idx].modeInfo.sourceMode.position.x = pos.left + shiftX;
            modes[idx].modeInfo.sourceMode.position.y = pos.top + shiftY;
        }

        // SDC_SAVE_TO_DATABASE also stores the layout in the Windows display database.
        uint flags = SDC_USE_SUPPLIED_DISPLAY_CONFIG |
                     SDC_ALLOW_CHANGES | SDC_SAVE_TO_DATABASE;

        // Validate first, then apply.
        r = Ccd.SetDisplayConfig(pathCount, paths, modeCount, modes, flags | SDC_VALIDATE);
        if (r != ERROR_SUCCESS)
        {
            message = $"Layout rejected during validation ({r})";
            return false;
        }

        // Same buffers as the validation call, so exactly the validated layout is applied.
        r = Ccd.SetDisplayConfig(pathCount, paths, modeCount, modes, flags | SDC_APPLY);
        if (r != ERROR_SUCCESS)
        {
            message = $"SetDisplayConfig failed ({r})";
            return false;
        }

        message = unmatched.Count > 0
            ? $"Applied '{profile.Name}' ({matchedTargets.Count} known, {unmatched.Count} new display(s) parked to the right)"
            : $"Applied '{profile.Name}' ({matchedTargets.Count} display(s))";
        return true;
    }
}
