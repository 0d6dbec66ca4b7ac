using System.Globalization;

namespace HangarControl.Services.SimConnect
{
    /// <summary>
    /// Encodes/decodes the runtime action spec carried in the single <c>Text</c> field
    /// of a Data.lvar row (which also carries the variable name).
    /// Format: "LVAR:&lt;fullLVarName&gt;|MODE=Set|VAL=1" (optionally "|USEAXIS=1|MINVAL=0|MAXVAL=100|POSITIONS=n",
    /// "|STEP=1|MINB=..|MAXB=.." for Increment/Decrement/Cycle and "|PULSE=250" for Pulse).
    /// AVAR: and BVAR: prefixes are accepted as well.
    /// </summary>
    public static class LVarActionCodec
    {
        /// <summary>
        /// Member names are written verbatim after MODE= and parsed back by name, so renaming one
        /// breaks stored rows.
        /// </summary>
        public enum Mode { Set, Increment, Decrement, Toggle, Pulse, Cycle }

        /// <summary>
        /// These defaults are what a decoded spec holds for any key the text omits.
        /// </summary>
        public sealed class Spec
        {
            public Mode Action { get; set; } = Mode.Set;
            public double Value { get; set; }
            public bool UseAxis { get; set; } = false;
            public double MinValue { get; set; } = 0.0;
            public double MaxValue { get; set; } = 100.0;
            /// <summary>Step size for Increment/Decrement (e.g., 1 for flap notches, 5 for knobs).</summary>
            public double Step { get; set; } = 1.0;
            /// <summary>Pulse duration in milliseconds.</summary>
            public int PulseMs { get; set; } = 250;
            /// <summary>
            /// Positions/Steps — physical detent count. Encoded only when UseAxis is true.
            /// 0 means the raw axis is used with no snapping.
            /// </summary>
            public int PositionCount { get; set; } = 0;
            /// <summary>Optional lower/upper bounds for Increment/Decrement/Cycle.</summary>
            public bool HasMinBound { get; set; } = false;
            public bool HasMaxBound { get; set; } = false;
            public double MinBound { get; set; } = 0.0;
            /// <summary>
            /// Read only when HasMaxBound is true; Encode writes neither bound without its flag, so
            /// an unflagged bound is lost on a round trip.
            /// </summary>
            public double MaxBound { get; set; }
            public string Name { get; set; } = string.Empty;   // variable name including its L:/A:/B: marker (no "LVAR:" prefix)
        }

        /// <summary>
        /// All three outer prefixes are five characters long; the nested-wrapper loop in TryDecode
        /// drops exactly five characters, so a prefix of another length would break it.
        /// </summary>
        private const string Prefix    = "LVAR:";
        private const string AvarPrefix = "AVAR:";  // sim/aircraft variables (A:)
        private const string BvarPrefix = "BVAR:";  // pure named variables (B:)
        private const char   Sep    = '|';

        /// <summary>
        /// Writes only the fields the mode uses: Set and Pulse carry VAL, Increment, Decrement and
        /// Cycle carry STEP and bounds, and axis fields appear only with UseAxis. An empty Name
        /// encodes as "LVAR:L:".
        /// </summary>
        public static string Encode(Spec s)
        {
            string prefix;
            // When Name holds a whole encoded spec, only its name survives; the MODE and value
            // fields inside it are discarded and s supplies them instead.
            string name = s.Name;

            // Strip any outer prefix the user may have embedded in the name (e.g., "AVAR:A:BAROMETER. SETTING",
            // "BVAR:B:FLAP.5", or even "LVAR:L:FOO"). The codec re-adds the exact prefix based on detected type.
            if (name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)
                || name.StartsWith(AvarPrefix, StringComparison.OrdinalIgnoreCase)
                || name.StartsWith(BvarPrefix, StringComparison.OrdinalIgnoreCase))
                if (TryDecode(name, out var inner) && !string.IsNullOrWhiteSpace(inner.Name))
                    name = inner.Name;

            // Figure out the right top-level prefix by looking at the variable name prefix.
            //   L:   name  →  LVAR:
            //   A:   name  →  AVAR:
            //   B:   name  →  BVAR:
            //   anything else → plain LVAR: (defaults to L: for backwards compat)
            if (name.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
            {
                prefix = Prefix;
                // Ensure canonical L: prefix (user may have typed "l:" lowercase)
                if (!name.StartsWith("L:", StringComparison.Ordinal))
                    name = "L:" + name.Substring(2);
            }
            else if (name.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
            {
                prefix = AvarPrefix;
                if (!name.StartsWith("A:", StringComparison.Ordinal))
                    name = "A:" + name.Substring(2);
            }
            else if (name.StartsWith("B:", StringComparison.OrdinalIgnoreCase))
            {
                prefix = BvarPrefix;
                if (!name.StartsWith("B:", StringComparison.Ordinal))
                    name = "B:" + name.Substring(2);
            }
            else
            {
                // Bare variable name with no prefix — default to L: for backwards compat
                // with existing config rows and catalog entries.
                prefix = Prefix;
                // A name with any other marker is still treated as bare, so "K:FOO" becomes
                // "L:K:FOO".
                name = "L:" + name;
            }

            var ci = CultureInfo.InvariantCulture;
            var parts = new List<string>
            {
                prefix + name,
                $"MODE={s.Action}",
            };
            if (s.UseAxis)
            {
                parts.Add("USEAXIS=1");
                // "G17" with the invariant culture gives a '.' decimal point and enough digits to
                // parse back to the same double, e.g. 0.1 is written as 0.10000000000000001.
                parts.Add("MINVAL=" + s.MinValue.ToString("G17", ci));
                parts.Add("MAXVAL=" + s.MaxValue.ToString("G17", ci));
                // A zero count is omitted; decoding a missing POSITIONS also gives 0.
                if (s.PositionCount > 0) parts.Add("POSITIONS=" + s.PositionCount.ToString(ci));
            }
            // Toggle and Cycle write no VAL, so decoding them leaves Value at 0.
            if (s.Action == Mode.Set || s.Action == Mode.Pulse)
                parts.Add("VAL=" + s.Value.ToString("G17", ci));
            if (s.Action == Mode.Increment || s.Action == Mode.Decrement || s.Action == Mode.Cycle)
            {
                parts.Add("STEP=" + s.Step.ToString("G17", ci));
                if (s.HasMinBound) parts.Add("MINB=" + s.MinBound.ToString("G17", ci));
                if (s.HasMaxBound) parts.Add("MAXB=" + s.MaxBound.ToString("G17", ci));
            }
            if (s.Action == Mode.Pulse)
                parts.Add("PULSE=" + s.PulseMs.ToString(ci));
            // The name is not escaped, so a '|' inside it would be split off as a separate field
            // on decode.
            return string.Join(Sep, parts);
        }

        /// <summary>
        /// Human-readable one-liner for a LVAR text spec. Returns e.g.
        ///   "L:BFC_ENG1START  →  Set 1"
        ///   "L:FLAP_HANDLE_POS_SWITCH  →  Increment 1"
        ///   "L:SOME_SWITCH  →  Pulse 1 (250ms)"
        /// Non-LVAR / unparseable text is returned unchanged.
        /// </summary>
        public static string ToFriendlyDisplay(string text)
        {
            // Rounds to at most three decimals and drops trailing zeros: 0.12345 shows as "0.123",
            // 2.0 as "2".
            static string Num(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

            // Null text yields an empty string rather than null.
            if (!TryDecode(text, out var s)) return text ?? string.Empty;

            // Cycle has no case here and shows only its mode name, without the step.
            string action = s.Action switch
            {
                Mode.Set       => $"Set {Num(s.Value)}",
                Mode.Increment => $"Increment {Num(s.Step)}",
                Mode.Decrement => $"Decrement {Num(s.Step)}",
                Mode.Toggle    => "Toggle",
                Mode.Pulse     => $"Pulse {Num(s.Value)} ({s.PulseMs}ms)",
                _ => s.Action.ToString()
            };

            return $"{s.Name}  →  {action}";
        }

        /// <summary>
        /// Returns true if <paramref name="text"/> parses as a LVAR-action spec, in which case
        /// the decoded values are written to <paramref name="spec"/>. Non-LVAR strings return
        /// false and leave <paramref name="spec"/> at its defaults.
        /// </summary>
        public static bool TryDecode(string? text, out Spec spec)
        {
            spec = new Spec();
            // Null or blank text returns false with spec at its defaults.
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Prefix match ignores case, so "lvar:FOO" is accepted.
            if (!text.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)
                && !text.StartsWith(AvarPrefix, StringComparison.OrdinalIgnoreCase)
                && !text.StartsWith(BvarPrefix, StringComparison.OrdinalIgnoreCase))
                return false;   // no recognized prefix — caller treats as plain Str

            try
            {
                // Empty fields from "||" are dropped and every field is trimmed before matching.
                var parts  = text.Split(new[] { Sep }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (parts.Length == 0) return false;

                // Extract the variable name and strip its prefix; name carries the full var (with prefix).
                var head = parts[0];
                int prefixLen = 0;
                if      (head.StartsWith(Prefix,     StringComparison.OrdinalIgnoreCase)) prefixLen = Prefix.Length;
                else if (head.StartsWith(AvarPrefix, StringComparison.OrdinalIgnoreCase)) prefixLen = AvarPrefix.Length;
                else if (head.StartsWith(BvarPrefix, StringComparison.OrdinalIgnoreCase)) prefixLen = BvarPrefix.Length;

                spec.Name = head.Substring(prefixLen).Trim();

                // If no inner L:/A:/B: type marker was embedded, re-add it based on the top-level prefix.
                // This handles both "LVAR:FOO" (bare name → L:FOO) and "LVAR:A:FOO" (already has marker).
                if (!spec.Name.StartsWith("L:", StringComparison.OrdinalIgnoreCase)
                    && !spec.Name.StartsWith("A:", StringComparison.OrdinalIgnoreCase)
                    && !spec.Name.StartsWith("B:", StringComparison.OrdinalIgnoreCase))
                {
                    // A bare head takes the marker of its outer prefix: "AVAR:FOO" decodes to
                    // "A:FOO".
                    if      (head.StartsWith(Prefix,     StringComparison.OrdinalIgnoreCase)) spec.Name = "L:" + spec.Name;
                    else if (head.StartsWith(AvarPrefix, StringComparison.OrdinalIgnoreCase)) spec.Name = "A:" + spec.Name;
                    else if (head.StartsWith(BvarPrefix, StringComparison.OrdinalIgnoreCase)) spec.Name = "B:" + spec.Name;
                }

                // Strip nested wrappers — handles LVAR:LVAR:FOO, LVAR:A:LVAR:FOO, etc.
                // Capped at 4 iterations to avoid infinite loop on malformed input.
                for (int guard = 0; guard < 4; guard++)
                {
                    // Example: "L:LVAR:L:FOO" becomes "L:FOO" after one pass; the next pass finds
                    // no nested prefix and stops.
                    var n = spec.Name;
                    // A bare marker such as "L:" has nothing after it to inspect.
                    if (n.Length <= 2) break;
                    bool hadInner = (n.StartsWith("L:", StringComparison.OrdinalIgnoreCase)
                                  || n.StartsWith("A:", StringComparison.OrdinalIgnoreCase)
                                  || n.StartsWith("B:", StringComparison.OrdinalIgnoreCase));
                    if (!hadInner) break;
                    var afterType = n.Substring(2);
                    bool hasNestedPrefix = (afterType.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase)
                                         || afterType.StartsWith("AVAR:", StringComparison.OrdinalIgnoreCase)
                                         || afterType.StartsWith("BVAR:", StringComparison.OrdinalIgnoreCase));
                    if (!hasNestedPrefix) break;
                    // X:LVAR:YYY  →  YYY   (drop the type marker and the 5-char nested prefix)
                    var innerName = afterType.Substring(5);
                    // A bare inner name takes the marker of its nested prefix: "L:AVAR:FOO" becomes "A:FOO".
                    if (!innerName.StartsWith("L:", StringComparison.OrdinalIgnoreCase)
                        && !innerName.StartsWith("A:", StringComparison.OrdinalIgnoreCase)
                        && !innerName.StartsWith("B:", StringComparison.OrdinalIgnoreCase))
                        innerName = char.ToUpperInvariant(afterType[0]) + ":" + innerName;
                    spec.Name = innerName;
                }

                // Keys match case-insensitively in any order; a repeated key overwrites the
                // earlier one, and unknown keys or unparsable values are skipped, leaving the
                // default. USEAXIS is on only for exactly "1", and negative PULSE or POSITIONS
                // values become 0.
                foreach (var p in parts.Skip(1))
                {
                    if (p.StartsWith("MODE=", StringComparison.OrdinalIgnoreCase)
                        && Enum.TryParse<Mode>(p.Substring(5).Trim(), ignoreCase: true, out var m))
                        spec.Action = m;
                    else if (p.StartsWith("USEAXIS=", StringComparison.OrdinalIgnoreCase))
                        spec.UseAxis = p.Substring(8).Trim() == "1";
                    else if (p.StartsWith("MINVAL=", StringComparison.OrdinalIgnoreCase)
                             && double.TryParse(p.Substring(7).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var mn))
                        spec.MinValue = mn;
                    else if (p.StartsWith("MAXVAL=", StringComparison.OrdinalIgnoreCase)
                             && double.TryParse(p.Substring(7).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var mx))
                        spec.MaxValue = mx;
                    else if (p.StartsWith("MINB=", StringComparison.OrdinalIgnoreCase)
                             && double.TryParse(p.Substring(5).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var mnB))
                    { spec.MinBound = mnB; spec.HasMinBound = true; }
                    else if (p.StartsWith("MAXB=", StringComparison.OrdinalIgnoreCase)
                             && double.TryParse(p.Substring(5).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var mxB))
                    { spec.MaxBound = mxB; spec.HasMaxBound = true; }
                    else if (p.StartsWith("VAL=", StringComparison.OrdinalIgnoreCase)
                             && double.TryParse(p.Substring(4).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                        spec.Value = v;
                    else if (p.StartsWith("STEP=", StringComparison.OrdinalIgnoreCase)
                             && double.TryParse(p.Substring(5).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var st))
                        spec.Step = st;
                    else if (p.StartsWith("PULSE=", StringComparison.OrdinalIgnoreCase)
                             && int.TryParse(p.Substring(6).Trim(), out var pl))
                        spec.PulseMs = pl < 0 ? 0 : pl;
                    else if (p.StartsWith("POSITIONS=", StringComparison.OrdinalIgnoreCase)
                             && int.TryParse(p.Substring(10).Trim(), out var pc))
                        spec.PositionCount = pc < 0 ? 0 : pc;
                }
                return !string.IsNullOrWhiteSpace(spec.Name);
            }
            catch
            {
                return false;
            }
        }
    }
}
