using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HangarControl.Services.Voice
{
    /// <summary>
    /// Everything language-specific lives in here, so the recognizer itself is language-blind:
    /// how to say the numbers, which filler words to strip, what a command is called by default.
    /// </summary>
    public sealed class VoiceLanguagePack
    {
        /// <summary>Language code, kept lower-case.</summary>
        public string Code { get; set; } = "";
        /// <summary>As it's spelled in the language itself.</summary>
        public string Name { get; set; } = "";

        /// <summary>Short intro spoken when this language goes on air. Empty = nothing spoken.</summary>
        public string PromptIntro { get; set; } = "";

        /// <summary>digit / small number -> spelled forms people say, e.g. "2" -> [two], "25" -> [twenty-five].</summary>
        public Dictionary<string, List<string>> Numbers { get; set; } = new();

        /// <summary>"hundred" in this language.</summary>
        public List<string> Hundred { get; set; } = new();
        /// <summary>"thousand" in this language.</summary>
        public List<string> Thousand { get; set; } = new();
        /// <summary>Spoken joiners between a thousands part and the rest, e.g. "four thousand and twenty-five".</summary>
        public List<string> NumberJoiners { get; set; } = new();

        /// <summary>"decimal" / "point" words spoken between the whole and the fractional part of a number.</summary>
        public List<string> Decimal { get; set; } = new();

        /// <summary>"minus" - spoken before a negative number.</summary>
        public List<string> Minus { get; set; } = new();

        /// <summary>Groups of value words that are opposites of each other, e.g. [on, off]. A group needs at least two words.</summary>
        public List<List<string>> Opposites { get; set; } = new();

        /// <summary>Words that glue a phrase together and carry no meaning - "please", "and", "the".</summary>
        public List<string> Joiners { get; set; } = new();

        /// <summary>Plain umm/uh recognizer fillers.</summary>
        public List<string> Fillers { get; set; } = new();

        /// <summary>Artifact/garble tokens the recognizer produces on degraded audio, kept separate from Fillers.</summary>
        public List<string> IgnoreWords { get; set; } = new();

        /// <summary>Words that mean "do this" and are dropped when building a default name - not part of a command.</summary>
        public List<string> LeadWords { get; set; } = new();

        /// <summary>Everyday conversation that never names a command, so a stray "how are you" isn't taken as one.</summary>
        public List<string> SmallTalk { get; set; } = new();

        /// <summary>Unit words spoken along with a value.</summary>
        public List<string> Units { get; set; } = new();

        /// <summary>Words the recognizer mistakes for others, e.g. "pole" for "pull", "pilot" for "pitot".</summary>
        public Dictionary<string, string> SoundAlikes { get; set; } = new();

        /// <summary>Words a command phrase may start with that carry no meaning, e.g. "can you" in "can you AP on".</summary>
        public Dictionary<string, List<string>> Starter { get; set; } = new();

        /// <summary>
        /// JSON can leave any list null. After this every collection is non-null, its entries
        /// trimmed, blanks removed and duplicates dropped ignoring case.
        /// </summary>
        internal void Normalize()
        {
            // For example, " EN " becomes "en".
            Code = (Code ?? "").Trim().ToLowerInvariant();
            Name = (Name ?? "").Trim();
            PromptIntro = (PromptIntro ?? "").Trim();
            Numbers ??= new(); Hundred ??= new(); Thousand ??= new(); NumberJoiners ??= new(); Decimal ??= new(); Minus ??= new(); Opposites ??= new(); Joiners ??= new(); Fillers ??= new(); IgnoreWords ??= new(); LeadWords ??= new(); SmallTalk ??= new(); Units ??= new(); SoundAlikes ??= new(); Starter ??= new();
            // Keys are copied to a list first because the dictionary is written while looping.
            // Keys themselves are not trimmed.
            foreach (var k in Numbers.Keys.ToList()) Numbers[k] = Clean(Numbers[k]);
            foreach (var k in Starter.Keys.ToList()) Starter[k] = Clean(Starter[k]);
            Hundred = Clean(Hundred); Thousand = Clean(Thousand); NumberJoiners = Clean(NumberJoiners); Decimal = Clean(Decimal); Minus = Clean(Minus);
            // Null groups are dropped. So are groups left with fewer than two words after
            // cleaning, e.g. ["on", "On"] shrinks to one word and goes.
            Opposites = Opposites.Where(p => p is not null).Select(Clean).Where(p => p.Count >= 2).ToList();
            // SoundAlikes only has a null replaced; its entries are kept as they are.
            Joiners = Clean(Joiners); Fillers = Clean(Fillers); IgnoreWords = Clean(IgnoreWords); LeadWords = Clean(LeadWords); SmallTalk = Clean(SmallTalk); Units = Clean(Units);
        }

        /// <summary>
        /// The first spelling wins among case variants, e.g. ["On", " on ", ""] becomes ["On"].
        /// </summary>
        private static List<string> Clean(List<string> list)
            => (list ?? new()).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}
