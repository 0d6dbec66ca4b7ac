/*
 * Maps a game key to an IGameAdapter, creating each adapter on its first request and caching it
 * under the lowercased key. Unknown keys fall back to a GenericAdapter, which is cached under that
 * key too, so later calls return the same instance without another warning. GetAvailableGames
 * returns a fixed list of keys and display names. GenericAdapter returns no issues or
 * dependencies, and its import result keeps the extracted folder as it is.
 */
using System;
using HangarControl.Diagnostics.Services;
using System.Collections.Generic;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Models.ModsHangar;
using ModsImportResult = HangarControl.Services.ModsHangar.ImportResult;

namespace HangarControl.Services.ModsHangar
{
    /// <summary>
    /// Factory for creating game adapters.
    /// </summary>
    public class GameAdapterFactory : IGameAdapterFactory
    {
        /// <summary>
        /// Keys must be lowercase, since GetAdapter lowercases before the lookup.
        /// </summary>
        private readonly Dictionary<string, Func<IGameAdapter>> _adapterFactories;
        /// <summary>
        /// Holds one instance per requested key, including unknown ones, in a plain Dictionary.
        /// </summary>
        private readonly Dictionary<string, IGameAdapter> _cachedAdapters;
        
        public GameAdapterFactory()
        {
            _cachedAdapters = new Dictionary<string, IGameAdapter>();
            
            // Register adapter factories
            _adapterFactories = new Dictionary<string, Func<IGameAdapter>>
            {
                { "generic", () => new GenericAdapter() },
                { "msfs", () => new MsfsAdapter() },
                { "dcs", () => new DcsAdapter() },
                { "ats", () => new AtsAdapter() },
                { "xplane", () => new XPlaneAdapter() }
            };
            
            App.Logger?.LogVerbose("ModsHangar", "MH-2001", $"GameAdapterFactory initialized with {_adapterFactories.Count} adapters");
        }
        
        public IGameAdapter GetAdapter(string gameKey)
        {
            if (string.IsNullOrWhiteSpace(gameKey))
            {
                // Null, empty or whitespace keys resolve to the generic adapter.
                gameKey = "generic";
            }
            
            // 'MSFS' and 'msfs' share one cached adapter; the key is not trimmed, so ' msfs' is
            // treated as unknown.
            gameKey = gameKey.ToLowerInvariant();
            
            // Check cache first
            if (_cachedAdapters.TryGetValue(gameKey, out var cached))
            {
                return cached;
            }
            
            // Create new adapter
            IGameAdapter adapter;
            if (_adapterFactories.TryGetValue(gameKey, out var factory))
            {
                adapter = factory();
                App.Logger?.LogVerbose("ModsHangar", "MH-2002", $"Created game adapter: {adapter.DisplayName} ({gameKey})");
            }
            else
            {
                App.Logger?.LogWarning("ModsHangar", "MH-2003", $"Unknown game key '{gameKey}', using GenericAdapter");
                // Each distinct unknown key gets its own GenericAdapter and logs one warning, on
                // its first request only.
                adapter = new GenericAdapter();
            }
            
            // Cache for future use
            _cachedAdapters[gameKey] = adapter;
            
            return adapter;
        }
        
        /// <summary>
        /// Gets all available game adapter keys and their display names.
        /// </summary>
        public IEnumerable<(string gameKey, string displayName)> GetAvailableGames()
        {
            // This list is separate from _adapterFactories, so a key added to one does not appear
            // in the other.
            return new[]
            {
                ("generic", "Generic"),
                ("msfs", "Microsoft Flight Simulator"),
                ("dcs", "DCS World"),
                ("ats", "American/Euro Truck Simulator"),
                ("xplane", "X-Plane")
            };
        }
    }
    
    /// <summary>
    /// Generic adapter that does no game-specific processing.
    /// Used as fallback for unknown games.
    /// </summary>
    public class GenericAdapter : IGameAdapter
    {
        public string GameKey => "generic";
        public string DisplayName => "Generic";
        
        public string? SuggestDefaultTarget() => null;
        
        /// <summary>
        /// An empty iterator, so BuildPlan adds no adapter issues for generic items.
        /// </summary>
        public IEnumerable<ValidationIssue> ValidateItem(ContainerItem item, string sourceAbs, string targetAbs)
        {
            // No game-specific validation for generic games
            yield break;
        }
        
        public IEnumerable<DependencyRef> GetDependencies(string sourceAbs)
        {
            // No dependency tracking for generic games
            yield break;
        }
        
        /// <summary>
        /// Reports success with the extracted folder as the normalized path, unchanged.
        /// </summary>
        public ModsImportResult NormalizeImport(string extractedRoot)
        {
            // No normalization for generic games
            return new ModsImportResult
            {
                Success = true,
                NormalizedPath = extractedRoot
            };
        }
    }
}
