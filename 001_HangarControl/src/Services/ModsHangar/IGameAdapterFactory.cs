/*
 * Resolves a game adapter by key, or null, and lists available games.
 */
using System.Collections.Generic;

namespace HangarControl.Services.ModsHangar;

public interface IGameAdapterFactory
{
    IGameAdapter? GetAdapter(string gameKey);

    IEnumerable<(string gameKey, string displayName)> GetAvailableGames();
}
