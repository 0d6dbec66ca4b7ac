using System;
using System.Linq;

namespace HangarControl.Services
{
    /// <summary>
    /// Search-box matching used by the pickers: the query is split at white space and every term
    /// must occur, ignoring case, in at least one of the fields. An empty query matches everything.
    /// </summary>
    public static class SearchHelper
    {
        public static string[] SplitTerms(string? query) =>
            (query ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

        public static bool Matches(string? query, params string?[] fields) => MatchesTerms(SplitTerms(query), fields);

        public static bool MatchesTerms(string[] terms, params string?[] fields) =>
            terms.All(term => fields.Any(f => f != null && f.Contains(term, StringComparison.OrdinalIgnoreCase)));
    }
}
