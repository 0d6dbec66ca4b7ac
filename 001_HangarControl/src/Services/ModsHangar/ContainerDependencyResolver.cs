using HangarControl.Models.ModsHangar;

namespace HangarControl.Services.ModsHangar;

/// <summary>
/// Resolves the order containers must be enabled in so that prerequisites come first.
/// Enabling runs file operations in order and the last write wins, so emitting
/// dependencies first then the target means the target's own files end up on top.
/// </summary>
public static class ContainerDependencyResolver
{
    /// <summary>
    /// Returns the target plus its dependency closure (every container reachable
    /// through DependsOn, including transitively), ordered so that each container
    /// appears before any container that depends on it — dependencies first,
    /// target last. Unresolvable IDs (deleted containers) are skipped.
    /// </summary>
    public static List<Container> ResolveEnableOrder(Container target, IEnumerable<Container> allInProfile)
        => ResolveEnableOrder(new[] { target }, allInProfile);

    /// <summary>
    /// Multi-target form: the union of the targets' closures, deduped and ordered
    /// by one walk over all the roots at once, so a container shared by several
    /// targets appears only once, before every target that depends on it.
    /// </summary>
    public static List<Container> ResolveEnableOrder(IEnumerable<Container> targets, IEnumerable<Container> allInProfile)
    {
        var byId = new Dictionary<string, Container>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in allInProfile)
        {
            // When ids repeat, the first container with that id wins and later ones are ignored.
            if (c != null && !string.IsNullOrEmpty(c.Id) && !byId.ContainsKey(c.Id))
                byId[c.Id] = c;
        }

        var ordered = new List<Container>();
        var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var visiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Visit(Container? c)
        {
            if (c == null || string.IsNullOrEmpty(c.Id)) return;
            if (added.Contains(c.Id)) return;
            // A container already on the current path closes a cycle, and returning here breaks
            // it. For A→B→A starting at A, the order is [B, A].
            if (!visiting.Add(c.Id)) return; // cycle guard

            foreach (var depId in c.DependsOn ?? Enumerable.Empty<string>())
            {
                // Ids not found in the profile are skipped without error.
                if (!string.IsNullOrEmpty(depId) && byId.TryGetValue(depId, out var dep))
                    Visit(dep);
            }
            visiting.Remove(c.Id);

            // Post-order: a container is added only after all of its dependencies.
            if (added.Add(c.Id))
                ordered.Add(c);
        }

        // Targets are walked in the given order. A target that another target depends on is still
        // placed before that target, even if it is listed later.
        foreach (var t in targets) Visit(t);
        return ordered;
    }

    /// <summary>
    /// The dependency closure the user did not ask for — everything the resolver
    /// would add for this target, optionally only those not yet enabled.
    /// </summary>
    public static List<Container> GetExtraDependencies(
        Container target, IEnumerable<Container> allInProfile, bool onlyDisabled)
    {
        var extra = new List<Container>();
        foreach (var c in ResolveEnableOrder(target, allInProfile))
        {
            // The target is excluded by id, so only the added dependencies remain.
            if (string.Equals(c.Id, target.Id, StringComparison.OrdinalIgnoreCase)) continue;
            if (onlyDisabled && c.Status == ContainerStatus.Enabled) continue;
            extra.Add(c);
        }
        return extra;
    }
}
