/*
 * Holds one language's word sets, lookup tables and sentence-separator pattern as init-only
 * properties, so a language is built once with an object initializer and every collection left
 * unset keeps an empty, non-null default.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace HangarControl.Services.Voice
{
    /// <summary>
    /// Per-language configuration for the voice command parsers.
    /// </summary>
    public sealed class VoiceLang
    {
        /// <summary>ISO-639-1 code of the strings ("en", "de", ...).</summary>
        public string Code { get; init; } = "en";

        /// <summary>English-grammar rules, regardless of code.</summary>
        public bool English { get; init; }

        /// <summary>Prepended to the Whisper prompt; may be empty.</summary>
        public string PromptIntro { get; init; } = "";

        /// <summary>
        /// These sets and dictionaries compare ordinally, so a token matches only when its casing
        /// is identical to the stored entry.
        /// </summary>
        public HashSet<string> Fillers      { get; init; } = new(StringComparer.Ordinal);
        public HashSet<string> Stopwords    { get; init; } = new(StringComparer.Ordinal);
        public string[][]      Opposites    { get; init; } = Array.Empty<string[]>();
        public HashSet<string> StateWords   { get; init; } = new(StringComparer.Ordinal);
        public HashSet<string> LeadVerbs    { get; init; } = new(StringComparer.Ordinal);
        public HashSet<string> SmallTalk    { get; init; } = new(StringComparer.Ordinal);
        public HashSet<string> UnitWords    { get; init; } = new(StringComparer.Ordinal);
        public HashSet<string> NumberWords  { get; init; } = new(StringComparer.Ordinal);
        public Dictionary<string, string> SoundAlikes { get; init; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Splits on runs of ';', '!' or '?', and on a comma or period unless a digit sits on both
        /// sides: "3.5" and "1,000" stay whole, while "stop, then" and "3." split.
        /// </summary>
        public Regex           Separators   { get; init; } = new(@"[;!?]+|(?<!\d)[,.]|[,.](?!\d)", RegexOptions.Compiled);
        public Dictionary<string, long> Numbers { get; init; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Defaults to 1 unless a language supplies a larger value.
        /// </summary>
        public int             MaxNumberWords { get; init; } = 1;
        public HashSet<string> Hundred      { get; init; } = new(StringComparer.Ordinal);
        public HashSet<string> Thousand     { get; init; } = new(StringComparer.Ordinal);
        public HashSet<string> NumberJoiners { get; init; } = new(StringComparer.Ordinal);
        public HashSet<string> DecimalWords { get; init; } = new(StringComparer.Ordinal);
        public HashSet<string> MinusWords   { get; init; } = new(StringComparer.Ordinal);
        public HashSet<string> TwoMeaningNumbers { get; init; } = new(StringComparer.Ordinal);
        public string[] CompoundParts { get; init; } = Array.Empty<string>();
        /// <summary>
        /// Unlike the other tables, keys ignore case, so "Open" and "open" find the same entry.
        /// </summary>
        public Dictionary<string, string[]> Starter { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
