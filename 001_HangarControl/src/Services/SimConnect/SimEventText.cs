using System;

namespace HangarControl.Services.SimConnect
{
    /// <summary>
    /// Helpers for SimConnect event text.
    /// </summary>
    public static class SimEventText
    {
        public const string NotSelectedPlaceholder = "Not Selected";

        private const string DisplayLabel = "SimConnect";

        /// <summary>
        /// True when <paramref name="text"/> is an RPN event: after optional leading whitespace,
        /// the case-insensitive word <c>RPN</c> immediately followed by <c>:</c> (whitespace
        /// around the colon allowed). On success <paramref name="code"/> is the trimmed
        /// expression after the colon.
        /// </summary>
        public static bool TryStripRpnPrefix(string? text, out string code)
        {
            code = string.Empty;
            if (string.IsNullOrEmpty(text)) return false;

            var i = 0;
            while (i < text.Length && char.IsWhiteSpace(text[i])) i++;

            // At least four characters must remain after the whitespace, e.g. "RPN:".
            if (text.Length - i < 4) return false; // need "RPN" + ':'
            if (string.Compare(text, i, "RPN", 0, 3, StringComparison.OrdinalIgnoreCase) != 0) return false;

            var j = i + 3;
            while (j < text.Length && char.IsWhiteSpace(text[j])) j++;
            if (j >= text.Length || text[j] != ':') return false;

            // "RPN:" with nothing after it still succeeds, with an empty code.
            code = text.Substring(j + 1).Trim();
            return true;
        }

        /// <summary>
        /// Same detection as <see cref="TryStripRpnPrefix"/> (leading <c>RPN:</c> / whitespace),
        /// returning the trimmed code when the prefix is present and the text unchanged otherwise.
        /// </summary>
        public static string StripRpnPrefix(string? text)
        {
            if (text is null) return string.Empty;
            // Text without the prefix is returned untrimmed.
            return TryStripRpnPrefix(text, out var code) ? code : text;
        }

        /// <summary>
        /// Normalizes a SimConnect event name before encoding: trims whitespace and removes
        /// repeated leading <c>SimConnect:</c> / <c>SimConnect: .</c> / <c>Not Selected</c>
        /// artifacts from manual edits. Leaves the rest of the string unchanged.
        /// </summary>
        public static string StripEditorArtifacts(string? name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            var current = name.Trim();

            // At most four passes, stopping early once a pass changes nothing. Label and
            // placeholder can alternate, e.g. "SimConnect: Not Selected SimConnect: X" needs two
            // passes to reach "X". Artifacts nested deeper than four passes stay in the result.
            for (var pass = 0; pass < 4; pass++)
            {
                var before = current;
                current = StripDisplayLabel(current);
                current = StripPlaceholder(current);
                if (string.Equals(current, before, StringComparison.Ordinal)) break;
            }

            return current;
        }

        private static string StripPlaceholder(string s)
        {
            if (s.Length == 0) return s;

            // Whole-string placeholder → empty.
            if (string.Equals(s, NotSelectedPlaceholder, StringComparison.Ordinal))
                return string.Empty;

            // Bare "Not Selected" prefix without domain.
            if (s.StartsWith(NotSelectedPlaceholder, StringComparison.Ordinal))
                return s[NotSelectedPlaceholder.Length..].TrimStart();

            // L:Not Selected — keep domain prefix when present.
            if (s.Length < 2 + NotSelectedPlaceholder.Length) return s;
            if (!char.IsLetter(s[0]) || s[1] != ':') return s;
            if (string.CompareOrdinal(s, 2, NotSelectedPlaceholder, 0, NotSelectedPlaceholder.Length) != 0)
                return s;

            var rest = s[(2 + NotSelectedPlaceholder.Length)..].TrimStart();
            if (rest.Length == 0) return string.Empty;
            // If the remainder carries its own domain, that one wins: "L:Not Selected A:X" becomes
            // "A:X".
            if (HasDomainPrefix(rest)) return rest;

            // Otherwise the one-letter domain is kept: "L:Not Selected X" becomes "L:X".
            return s[..2] + rest;
        }

        private static string StripDisplayLabel(string s)
        {
            // A bare "SimConnect", with nothing after it, is never stripped.
            if (s.Length <= DisplayLabel.Length) return s;
            if (!s.StartsWith(DisplayLabel, StringComparison.OrdinalIgnoreCase)) return s;

            var i = DisplayLabel.Length;
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
            if (i >= s.Length || s[i] != ':') return s;
            i++; // colon

            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
            if (i < s.Length && s[i] == '.')
            {
                i++;
                while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
            }

            var rest = s[i..];
            // If nothing follows the label, the input is kept, so "SimConnect:" alone is not
            // emptied.
            return rest.Length > 0 ? rest : s;
        }

        private static bool HasDomainPrefix(string s)
        {
            var colon = s.IndexOf(':');
            // A domain is 1 to 6 letters before the first colon; a colon at index 0 does not
            // count.
            if (colon <= 0 || colon > 6) return false;
            for (var i = 0; i < colon; i++)
            {
                if (!char.IsLetter(s[i])) return false;
            }
            return true;
        }
    }
}
