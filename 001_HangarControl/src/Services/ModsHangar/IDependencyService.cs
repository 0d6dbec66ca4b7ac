using System.Collections.Generic;
using HangarControl.Models.ModsHangar;

namespace HangarControl.Services.ModsHangar;

public interface IDependencyService
{
    /// <summary>
    /// Returns only references judged missing, so an empty list means nothing is missing.
    /// </summary>
    List<DependencyRef> FindMissingDependencies(Container container, Profile profile, IGameAdapter adapter);

    /// <summary>
    /// Prüft ob fehlende Abhängigkeiten im Repository verfügbar sind
    /// </summary>
    List<DependencyRef> FindDependenciesInRepository(List<DependencyRef> missing, string repoPath);
}
