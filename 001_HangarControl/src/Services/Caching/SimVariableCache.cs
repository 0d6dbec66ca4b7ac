using System;
using System.Collections.Concurrent;

namespace HangarControl.Services.Caching
{
    /// <summary>The latest value read for each SimVar, keyed by name ignoring case.</summary>
    public sealed class SimVariableCache
    {
        private readonly ConcurrentDictionary<string, double> _values = new(StringComparer.OrdinalIgnoreCase);

        public void UpdateValue(string name, double value) => _values[name] = value;
    }
}
