using System;
using System.Collections.Generic;
using System.Linq;

namespace HangarControl.Services;

/// <summary>
/// Effective-panel resolution through the profile's inheritance chain.
/// Merge order is NEAREST FIRST: a child's own values shadow inherited ones.
/// </summary>
internal static class PanelInheritance
{
    /// <summary>
    /// The profile plus its ancestors, nearest first. Falls back to the profile alone
    /// when the chain cannot be resolved or does not start with the profile itself.
    /// </summary>
    public static List<Guid> Chain(Guid profileId)
    {
        try
        {
            var c = ProfileInheritanceService.Instance.GetInheritanceChain(profileId);
            // A chain that does not start with the profile itself is rejected, because
            // AncestorEnables reads chain[1] as the parent.
            if (c.Count > 0 && c[0] == profileId)
                return c;
        }
        catch { }
        // Every failure, including an empty chain, ends here, so callers always get at least one
        // id.
        return new List<Guid> { profileId };
    }

    /// <summary>
    /// Merge the per-profile maps of the chain into ONE effective map, nearest profile wins each key.
    /// <para>
    /// <paramref name="counts"/>: entries whose value passes the predicate form the effective set;
    /// entries that fail it are folded into the result only for keys no chain member defines
    /// with a passing value, and only from the profile's OWN map.
    /// Null (default): every entry counts.
    /// </para>
    /// </summary>
    public static Dictionary<string, T> MergeNearestFirst<T>(
        Guid profileId,
        Func<Guid, Dictionary<string, T>> loadOwn,
        Func<T, bool>? counts = null)
    {
        // Keys compare case-insensitively, so "Flaps" in a parent is shadowed by "flaps" in the
        // child.
        var eff = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        var fallbacks = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        foreach (var pid in Chain(profileId))
        {
            Dictionary<string, T> own;
            // A level that fails to load is skipped, and farther ancestors still contribute.
            try { own = loadOwn(pid); } catch { continue; }
            foreach (var kv in own)
            {
                // Effective: this is the nearest profile defining the key.
                if (!eff.ContainsKey(kv.Key))
                {
                    // Failing values stay out of eff, so a farther ancestor's passing value can
                    // still win the key. Failing values from ancestors are dropped.
                    if (counts is not null && !counts(kv.Value))
                    {
                        // Fails the predicate: keep it only from the profile's own map, as a fallback.
                        if (pid == profileId) fallbacks[kv.Key] = kv.Value;
                        continue;
                    }
                    eff[kv.Key] = kv.Value;
                }
            }
        }
        // The profile's own fallbacks are added only after every level is read, so a passing value
        // from any level beats them.
        foreach (var kv in fallbacks)
            if (!eff.ContainsKey(kv.Key)) eff[kv.Key] = kv.Value;
        return eff;
    }

    /// <summary>
    /// Effective enabled state of a device, resolved nearest-first along the chain:
    /// at each level an own exclusion yields false, otherwise an own enable yields true.
    /// No choice anywhere means disabled.
    /// </summary>
    public static bool IsEnabled(
        Guid profileId,
        string deviceId,
        Func<Guid, (IEnumerable<string>? Enabled, IEnumerable<string>? Excluded)> loadOwn)
    {
        foreach (var pid in Chain(profileId))
        {
            (IEnumerable<string>? Enabled, IEnumerable<string>? Excluded) own;
            try { own = loadOwn(pid); } catch { continue; }
            // Exclusion is checked first, so a device listed in both sets at one level is
            // disabled.
            if (own.Excluded != null
                && own.Excluded.Any(d => string.Equals(d, deviceId, StringComparison.OrdinalIgnoreCase)))
                return false;
            if (own.Enabled != null
                && own.Enabled.Any(d => string.Equals(d, deviceId, StringComparison.OrdinalIgnoreCase)))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Whether the device is enabled from the parent profile on up (the profile's own choice is ignored).
    /// </summary>
    public static bool AncestorEnables(
        Guid profileId,
        string deviceId,
        Func<Guid, (IEnumerable<string>? Enabled, IEnumerable<string>? Excluded)> loadOwn)
    {
        var chain = Chain(profileId);
        // A one-item chain, including the fallback, has no parent.
        if (chain.Count < 2)
            return false;
        return IsEnabled(chain[1], deviceId, loadOwn);
    }
}
