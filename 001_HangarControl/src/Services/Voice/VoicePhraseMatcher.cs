using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace HangarControl.Services.Voice;

/// <summary>
/// Matches heard speech against a whitelist of candidate phrases using fuzzy
/// sound-alike comparison. The whole phrase has to be spoken - never matched
/// on a keyword - so a misheard command fails instead of doing something else.
/// </summary>
public sealed class VoicePhraseMatcher
{
    /// <summary>
    /// Tokenize turns a standalone "#" into this word, so a placeholder survives cleanup as a token
    /// of its own; a fitted value phrase holds it where the value was said.
    /// </summary>
    public const string SlotToken = "slotx";

    static VoiceLang Lang => VoiceLanguage.Current;

    private static VoiceLang? s_english;

    /// <summary>
    /// Every alias of a candidate becomes an entry under the same Index; a value phrase needs a #
    /// or a number to hold the value, or it is not added.
    /// </summary>
    public sealed record Candidate(int Index, string Phrase, IReadOnlyList<string>? Aliases, bool IsValue = false, bool IsGrid = false);

    /// <summary>
    /// Index is -1 when the best score is under the threshold, and the rest still describes the
    /// best guess. Value is set only for a value phrase, and is empty when "#" itself was heard.
    /// </summary>
    public sealed record MatchResult(
        int Index,
        string Phrase,
        string MatchedText,
        double Score,
        string Heard,
        string Cleaned,
        bool Ambiguous,
        string? RunnerUpPhrase,
        double RunnerUpScore,
        string? Value = null);

    public sealed record Piece(string Text, MatchResult? Match);

    /// <summary>
    /// Matched and Missed keep the order of the pieces.
    /// </summary>
    public sealed class ManyResult
    {
        public IReadOnlyList<Piece> Pieces { get; }
        public IReadOnlyList<MatchResult> Matched { get; }
        public IReadOnlyList<string> Missed { get; }
        public bool IsPartial => Missed.Count > 0;

        public ManyResult(IReadOnlyList<Piece> pieces)
        {
            Pieces = pieces;
            Matched = pieces.Where(p => p.Match is not null).Select(p => p.Match!).ToList();
            Missed = pieces.Where(p => p.Match is null).Select(p => p.Text).ToList();
        }
    }

    private sealed class Entry
    {
        public int Index;
        public string Phrase = "";
        public string Text = "";
        public string[] Tokens = Array.Empty<string>();
        public string[] Keys = Array.Empty<string>();
        public double[] Weights = Array.Empty<double>();
        public double WeightSum;
        public string Joined = "";
        public string NumberSig = "";
        public int SlotAt = -1; // index of the slotx token, or -1 for a fixed phrase
        public int FixedNumbers; // how many numbers a value phrase holds
        public bool Grid;
    }

    private sealed class Model
    {
        public readonly List<Entry> Entries = new();
        public readonly HashSet<string> Words = new(StringComparer.Ordinal);
        public readonly HashSet<string> Numbers = new(StringComparer.Ordinal);
        public int LongestWords;
        public bool HasSlots;
    }

    /// <summary>
    /// A new Model is built in full and then swapped in by one write; every reader takes the
    /// reference once and works on that snapshot, so a model is not changed after it is published.
    /// </summary>
    private volatile Model _model = new();
    public int Count => _model.Entries.Count;

    /// <summary>
    /// The most words the longest command can take once it is spelled out:
    /// what gets appended after that count is not the command.
    /// </summary>
    public int MaxPlausibleWords(string? wakeWord) =>
        (string.IsNullOrWhiteSpace(wakeWord) ? 0 : Tokenize(wakeWord).Count + 2) + 4 * Math.Max(4, _model.LongestWords) + 6;

    /// <summary>
    /// The built-in English language, used where no other language is set.
    /// </summary>
    internal static VoiceLang EnglishLang => s_english ??= new VoiceLang
    {
        Code = "en",
        English = true,
        PromptIntro = "Flight simulator cockpit voice commands:",
        Fillers = s_fillers,
        Stopwords = s_stopwords,
        Opposites = s_opposites,
        StateWords = s_stateWords,
        LeadVerbs = s_leadVerbs,
        SmallTalk = s_smallTalk,
        UnitWords = s_unitWords,
        NumberWords = s_numberWords,
        SoundAlikes = s_soundAlikes,
        Separators = s_separators,
    };

    private static readonly HashSet<string> s_fillers = new(StringComparer.Ordinal)
    {
        "um", "umm", "ummm", "uh", "uhh", "uhhh", "uhm", "er", "erm", "err", "ah", "ahh",
        "hmm", "hm", "mm", "mmm", "eh", "ehm", "huh",
    };

    private static readonly HashSet<string> s_stopwords = new(StringComparer.Ordinal)
    {
        "the", "a", "an", "please", "now", "my", "to", "and", "of", "okay", "ok", "hey",
    };

    // Opposite meanings. If the heard text speaks one but not the other, this
    // phrase - an exact command to do the opposite of what was said - cannot be
    // the command that was meant.
    private static readonly string[][] s_opposites =
    {
        new[] { "on", "off" },              new[] { "up", "down" },          new[] { "left", "right" },
        new[] { "in", "out" },              new[] { "open", "close" },       new[] { "open", "closed" },
        new[] { "increase", "decrease" },   new[] { "extend", "retract" },   new[] { "arm", "disarm" },
        new[] { "engage", "disengage" },    new[] { "start", "stop" },       new[] { "enable", "disable" },
        new[] { "lock", "unlock" },         new[] { "next", "previous" },    new[] { "plus", "minus" },
        new[] { "raise", "lower" },         new[] { "show", "hide" },        new[] { "connect", "disconnect" },
        new[] { "activate", "deactivate" }, new[] { "inc", "dec" },
        new[] { "forward", "back" },        new[] { "forward", "backward" },
        new[] { "high", "low" },            new[] { "fast", "slow" },        new[] { "more", "less" },
        new[] { "push", "pull" },           new[] { "captain", "copilot" },
    };

    // ------------------------------------------------------------------
    //  Digits as words.
    //
    //  The recognizer hears a number written out ("one hundred", "twelve")
    //  where a placeholder was typed as digits ("100", "12"), or the other
    //  way round. So both are reduced to the same digits before anything
    //  else is compared: "twelve fifty", "1250" and "one thousand two
    //  hundred fifty" all come out as "1250".
    // ------------------------------------------------------------------

    private static readonly string[] s_units =
    {
        "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine",
        "ten", "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen",
        "seventeen", "eighteen", "nineteen",
    };

    /// <summary>
    /// Indexes 0 and 1 are empty so that s_tens[n / 10] is the word for the tens digit; the empty
    /// entries are left out of s_numberWords.
    /// </summary>
    private static readonly string[] s_tens =
    {
        "", "", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety",
    };

    /// <summary>
    /// "oh" and "o" are not in this set: IsZeroAt reads them as zero only next to a number word.
    /// </summary>
    private static readonly HashSet<string> s_numberWords = new(
        s_units.Concat(s_tens.Where(t => t.Length > 0))
            .Concat(new[] { "hundred", "thousand", "million", "point" }),
        StringComparer.Ordinal);

    // Words the recognizer writes for a similar-sounding word; only applied
    // where the replacement is a word the whitelist knows.
    private static readonly Dictionary<string, string> s_soundAlikes = new(StringComparer.Ordinal)
    {
        ["to"] = "two", ["too"] = "two", ["for"] = "four", ["fore"] = "four",
        ["one"] = "on", ["dawn"] = "down", ["don"] = "down", ["flap"] = "flaps", ["gears"] = "gear",
        ["lights"] = "light", ["light"] = "lights",
    };

    // Number words the recognizer actually outputs for different accents and
    // noise - "wan" for one, "fower" for four.
    private static readonly Dictionary<string, string> s_numberAlikes = new(StringComparer.Ordinal)
    {
        ["tu"] = "two", ["fower"] = "four", ["foa"] = "four", ["won"] = "one", ["wun"] = "one",
        ["wan"] = "one", ["tree"] = "three", ["free"] = "three", ["sree"] = "three", ["tri"] = "three",
        ["fife"] = "five", ["fiv"] = "five", ["sick"] = "six", ["sicks"] = "six", ["siks"] = "six",
        ["sevin"] = "seven", ["ate"] = "eight", ["ait"] = "eight", ["niner"] = "nine",
        ["nein"] = "nine", ["sero"] = "zero", ["zeero"] = "zero",
        ["tousand"] = "thousand", ["hunderd"] = "hundred", ["hundret"] = "hundred",
        ["too"] = "two", ["nin"] = "nine", ["fow"] = "four", ["fiver"] = "five", ["seben"] = "seven",
        ["hunnerd"] = "hundred", ["hundert"] = "hundred", ["tausend"] = "thousand", ["tausand"] = "thousand",
    };

    // A single letter and its NATO phonetic word count as the same token.
    private static readonly Dictionary<string, string> s_phonetic = new(StringComparer.Ordinal)
    {
        ["a"] = "alpha", ["b"] = "bravo", ["c"] = "charlie", ["d"] = "delta", ["e"] = "echo",
        ["f"] = "foxtrot", ["g"] = "golf", ["h"] = "hotel", ["i"] = "india", ["j"] = "juliet",
        ["k"] = "kilo", ["l"] = "lima", ["m"] = "mike", ["n"] = "november", ["o"] = "oscar",
        ["p"] = "papa", ["q"] = "quebec", ["r"] = "romeo", ["s"] = "sierra", ["t"] = "tango",
        ["u"] = "uniform", ["v"] = "victor", ["w"] = "whiskey", ["x"] = "xray", ["y"] = "yankee",
        ["z"] = "zulu",
    };

    // Alternative spellings of phonetic words, mapped onto the one form the
    // phrases are written in.
    private static readonly Dictionary<string, string> s_phoneticSpellings = new(StringComparer.Ordinal)
    {
        ["alfa"] = "alpha", ["juliett"] = "juliet", ["whisky"] = "whiskey", ["keelo"] = "kilo",
        ["xray"] = "xray", ["x ray"] = "xray", ["x-ray"] = "xray", ["ex ray"] = "xray", ["ex-ray"] = "xray",
    };

    // "two"/"four" are also far more common as the words they sound like,
    // so they are not taken as the number when a number word follows them.
    private static readonly HashSet<string> s_prepositionAlikes = new(StringComparer.Ordinal)
    {
        "to", "too", "for", "fore",
    };

    private static readonly Regex s_bracketed = new(@"\[[^\]]*\]|\([^\)]*\)|\*[^\*]*\*|♪", RegexOptions.Compiled);
    /// <summary>
    /// Drops a comma between a digit and exactly three more digits: "1,250" becomes "1250", while
    /// "1,25" is left for s_decimal to read as one point two five.
    /// </summary>
    private static readonly Regex s_thousands = new(@"(?<=\d),(?=\d{3}(?!\d))", RegexOptions.Compiled);
    /// <summary>
    /// Either "." or "," marks the decimal; this runs after s_thousands, so a thousands comma is
    /// already gone.
    /// </summary>
    private static readonly Regex s_decimal = new(@"(\d+)[\.,](\d+)", RegexOptions.Compiled);
    private static readonly Regex s_digits = new(@"\d+", RegexOptions.Compiled);
    /// <summary>
    /// Only a "#" standing alone is a placeholder; "#1" or "##" are not.
    /// </summary>
    private static readonly Regex s_slot = new(@"(?<![\w#])#(?![\w#])", RegexOptions.Compiled);

    // A minus sign in front of a digit is read as the word "minus".
    private static readonly Regex s_negative = new(@"(?<![\w.])-(?=\d)", RegexOptions.Compiled);

    /// <summary>
    /// These spellings of "decimal" all become "point", the word CollapseNumbers reads as the
    /// decimal mark.
    /// </summary>
    private static readonly Regex s_decimalWord = new(@"\b(?:decimal|dayseemal|daysemal|decimel|desimal)\b", RegexOptions.Compiled);

    /// <summary>
    /// Every text this matches is looked up in s_phoneticSpellings; a match with no entry there
    /// falls back to "xray".
    /// </summary>
    private static readonly Regex s_phoneticSpelling = new(@"\b(?:alfa|juliett|whisky|keelo|x[\s-]?ray|ex[\s-]?ray)\b", RegexOptions.Compiled);

    // An alphanumeric grid reference: a letter and then a number, spoken as
    // "lima 34" or written as "L34". The letter may be a bare letter, its NATO
    // word or the way the letter is spelled out.
    static readonly Dictionary<string, string> s_gridLetters = BuildGridLetters();

    /// <summary>
    /// One lower-cased letter and one or two digits as a single token, such as "l34".
    /// </summary>
    static readonly Regex s_gridToken = new(@"^([a-z])(\d{1,2})$", RegexOptions.Compiled);

    // Separators between commands said in one utterance.
    private static readonly Regex s_separators = new(
        @"[;!?]+|(?<!\d)[,.]|[,.](?!\d)|\b(?:and then|and|then|also)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Words that state what a control is set to.
    private static readonly HashSet<string> s_stateWords = new(StringComparer.Ordinal)
    {
        "on", "off", "up", "down", "open", "close", "closed", "extend", "retract",
        "arm", "disarm", "engage", "disengage", "enable", "disable", "start", "stop", "in", "out",
    };

    // Verbs a command may lead with that carry no meaning of their own.
    private static readonly HashSet<string> s_leadVerbs = new(StringComparer.Ordinal)
        { "turn", "switch", "put", "flip", "set" };

    private static readonly HashSet<string> s_smallTalk = new(StringComparer.Ordinal)
        { "thanks", "thank", "you", "alright", "yeah", "yes", "sir",
          "so", "well", "cool", "good", "go", "ahead" };

    // Units and linking words around a value; skipping them costs least.
    private static readonly HashSet<string> s_unitWords = new(StringComparer.Ordinal)
    {
        "feet", "foot", "ft", "fpm", "per", "minute", "minutes", "knots", "knot", "kts",
        "degrees", "degree", "inches", "inch", "millibars", "millibar", "hectopascals", "hectopascal",
        "hpa", "mb", "megahertz", "mhz", "kilohertz", "khz", "hertz", "at", "by",
    };

    /// <summary>
    /// In other languages "." and "," both group thousands when exact groups of three digits follow
    /// and the first group has no leading zero: "1.250" becomes "1250" and "12,500,000" becomes
    /// "12500000", while "1.25" stays a decimal.
    /// </summary>
    private static readonly Regex s_thousandsAny = new(@"(?<![\d.,])[1-9]\d{0,2}(?:[.,]\d{3})+(?!\d)", RegexOptions.Compiled);
    /// <summary>
    /// Any remaining "," between digits becomes ".", so "3,5" reads as 3.5.
    /// </summary>
    private static readonly Regex s_decimalAny = new(@"(?<=\d)[.,](?=\d)", RegexOptions.Compiled);

    /// <summary>
    /// Replaces the whitelist. Every phrase and alias first adds its words to the
    /// vocabulary, then each is added as an entry of its own.
    /// </summary>
    public void SetCandidates(IEnumerable<Candidate> candidates)
    {
        // Null candidates and blank phrases are dropped; blank aliases are skipped when entries
        // are built.
        var list = candidates.Where(c => c is not null && !string.IsNullOrWhiteSpace(c.Phrase)).ToList();
        var model = new Model();
        // All words are collected before any entry is built. AddEntry's cleanup drops a short
        // fragment that starts the next word unless the vocabulary knows it, so a short word of
        // one phrase must already be known when another phrase is cleaned.
        foreach (var c in list)
        {
            var tokens = Tokenize(c.Phrase);
            foreach (var token in tokens)
                model.Words.Add(token);
            // LongestWords counts tokens before cleanup, with English numbers still spelled out as
            // words.
            model.LongestWords = Math.Max(model.LongestWords, tokens.Count);
            if (c.Aliases is not null)
            {
                foreach (var alias in c.Aliases)
                {
                    var aliasTokens = Tokenize(alias);
                    foreach (var token in aliasTokens)
                        model.Words.Add(token);
                    model.LongestWords = Math.Max(model.LongestWords, aliasTokens.Count);
                }
            }
        }

        foreach (var c in list)
        {
            AddEntry(model, c.Index, c.Phrase, c.Phrase, c.IsValue, c.IsGrid);
            if (c.Aliases is not null)
            {
                foreach (var alias in c.Aliases.Where(a => !string.IsNullOrWhiteSpace(a)))
                    AddEntry(model, c.Index, c.Phrase, alias, c.IsValue, c.IsGrid);
            }
        }

        // Readers only ever see a whitelist that is complete.
        _model = model;
    }

    private static void AddEntry(Model model, int index, string phrase, string text, bool isValue, bool isGrid = false)
    {
        // Phrases are not mapped through sound-alikes: they are the reference the heard text is
        // mapped onto.
        var tokens = Cleanup(Tokenize(text), model, false);
        if (tokens.Count == 0)
            return;

        int slotAt = -1;
        if (isValue)
        {
            slotAt = tokens.IndexOf(SlotToken);
            if (slotAt < 0)
            {
                // No #: the last number in a placeholder stands for the value,
                // "set 1 to 35" for "set 1 to #".
                slotAt = tokens.FindLastIndex(IsNumber);
                if (slotAt < 0)
                    return;
                tokens[slotAt] = SlotToken;
            }
            model.HasSlots = true;
        }

        // The numbers the phrases hold are remembered for the heard text's cleanup.
        foreach (var token in tokens)
            if (IsNumber(token))
                model.Numbers.Add(token);

        var entry = new Entry
        {
            Index = index,
            Phrase = phrase.Trim(),
            Text = text.Trim(),
            Tokens = tokens.ToArray(),
            Keys = tokens.Select(SoundKey).ToArray(),
            Weights = tokens.Select(t => Lang.Stopwords.Contains(t) ? 0.3 : 1.0).ToArray(),
            Joined = string.Concat(tokens),
            NumberSig = NumberSignature(tokens),
            SlotAt = slotAt,
            FixedNumbers = slotAt < 0 ? 0 : tokens.Count(IsNumber),
            Grid = isValue && isGrid && slotAt >= 0,
        };
        entry.WeightSum = entry.Weights.Sum();
        model.Entries.Add(entry);
    }

    /// <summary>
    /// Prepares heard text the way Match does: tokenized, with the wake word
    /// stripped off it, and cleaned up. Null if the wake word is required and
    /// not said. Exposed so the voice console can show what the matcher
    /// actually compares.
    /// </summary>
    public List<string>? PrepareHeard(string? heard, string? requiredWakeWord) =>
        PrepareHeard(heard, requiredWakeWord, _model);

    private static List<string>? PrepareHeard(string? heard, string? requiredWakeWord, Model model, bool keepNumbers = false)
    {
        var tokens = Tokenize(heard);
        if (!string.IsNullOrWhiteSpace(requiredWakeWord)
            && !TryStripWakeWord(tokens, requiredWakeWord, out tokens))
            return null; // wake word isn't the first thing said: ignore the clip
        return Cleanup(tokens, model, true, keepNumbers);
    }

    public MatchResult? Match(string? heard, double threshold, string? requiredWakeWord, out bool wakeWordMissing)
    {
        var model = _model; // one consistent snapshot for the whole call
        var lang = Lang;
        wakeWordMissing = false;
        var hv = PrepareHeard(heard, requiredWakeWord, model);
        if (hv is null)
        {
            wakeWordMissing = true;
            return null;
        }

        if (hv.Count == 0 || model.Entries.Count == 0)
            return null;

        // Value phrases are fitted against the heard words with their number
        // words kept, so the value can be read off them.
        var hvNums = hv;
        // A second preparation keeps number words as heard; in the first one a lone "one" can
        // become "on" and the value would be lost. It is only done when some phrase has a slot.
        if (model.HasSlots)
            hvNums = PrepareHeard(heard, requiredWakeWord, model, keepNumbers: true) ?? hv;

        var spaced = string.Join(" ", hv);
        var heardKeys = hv.Select(SoundKey).ToArray();
        var joined = string.Concat(hv);
        var heardNumberSig = NumberSignature(hv);
        var heardSet = new HashSet<string>(hv, StringComparer.Ordinal);

        // The best score per command: one command may have several aliases.
        var best = new Dictionary<int, (double Score, Entry E, string? Value)>();
        foreach (var e in model.Entries)
        {
            // Each entry starts from the plain heard words; only a value phrase whose slot fits
            // replaces them with the fitted ones.
            IReadOnlyList<string> heardWords = hv;
            var heardWordKeys = heardKeys;
            var heardJoined = joined;
            var heardSig = heardNumberSig;
            var heardText = spaced;
            var heardWordSet = heardSet;

            string? value = null;
            if (e.SlotAt >= 0)
            {
                var fitted = e.Grid ? FitGridSlot(hvNums, e, out value) : FitSlot(hvNums, e, out value);
                if (fitted is not null)
                {
                    heardWords = fitted;
                    heardWordKeys = fitted.Select(SoundKey).ToArray();
                    heardJoined = string.Concat(fitted);
                    heardSig = NumberSignature(fitted);
                    heardText = string.Join(" ", fitted);
                    heardWordSet = new HashSet<string>(fitted, StringComparer.Ordinal);
                }
            }

            // A phrase of the opposite meaning is left out entirely, so it cannot even be the
            // runner-up.
            if (HasOppositeConflict(e.Tokens, heardWordSet))
                continue;

            var score = ScoreTokens(heardWords, heardWordKeys, e);

            // With the same numbers, the text as a whole is compared as well,
            // which forgives words the recognizer split or joined differently -
            // but only where the lengths are close.
            if (heardSig == e.NumberSig && heardJoined.Length > 0)
            {
                // Outside English the joined comparison applies only where each of the phrase's
                // state words was heard at a word edge.
                if (lang.English || SaidItsStateWords(e, heardWords, lang))
                {
                    // The lengths must differ by at most a quarter of the longer, and at least 2
                    // characters are allowed: for 20 characters up to 5. The joined score is
                    // capped at 0.92, under the 0.97 at which a match counts as clear.
                    var longer = Math.Max(heardJoined.Length, e.Joined.Length);
                    if (Math.Abs(heardJoined.Length - e.Joined.Length) <= Math.Max(2, longer / 4))
                        score = Math.Max(score, LevRatio(heardJoined, e.Joined) * 0.92);
                }
            }

            // The exact words give a full score whatever the alignment gave.
            if (heardText == string.Join(" ", e.Tokens))
                score = 1.0;

            // A value phrase gives way to a fixed phrase of the same score,
            // and among value phrases the one with more fixed numbers wins.
            if (e.SlotAt >= 0)
                score = score - 0.001 + 0.0001 * Math.Min(5, e.FixedNumbers);

            // Only the best entry per command is kept, so two aliases of one command are never
            // each other's runner-up.
            if (!best.TryGetValue(e.Index, out var prev) || score > prev.Score)
                best[e.Index] = (score, e, value);
        }

        if (best.Count == 0)
            return null;

        var sorted = best.Values.OrderByDescending(r => r.Score).ToList();
        var top = sorted[0];
        var runnerUp = sorted.Count > 1 ? sorted[1] : ((double Score, Entry E, string? Value)?)null;

        // Ambiguous when the top is under 0.97 and another command also passes the threshold
        // within 0.05 of it: top 0.90 and runner-up 0.87 at a threshold of 0.8.
        var ambiguous = top.Score < 0.97
                        && runnerUp is { } ru
                        && ru.Score >= threshold
                        && ru.Score > top.Score - 0.05;

        var result = new MatchResult(
            top.E.Index,
            top.E.Phrase,
            top.E.Text,
            Math.Round(top.Score, 3),
            heard ?? "",
            top.E.SlotAt >= 0 && top.Value != null ? string.Join(" ", hvNums) : spaced,
            ambiguous,
            runnerUp.HasValue ? runnerUp.Value.E.Phrase : null,
            runnerUp.HasValue ? Math.Round(runnerUp.Value.Score, 3) : 0,
            top.Value);
        // Below the threshold the result is still returned, with Index -1, so the caller can show
        // the best guess.
        return top.Score >= threshold ? result : result with { Index = -1 };
    }

    /// <summary>
    /// Places the heard value into a placeholder's # and checks that what is
    /// left still reads as the same command. The numbers the phrase holds
    /// before the # are matched from the start, those after it from the end;
    /// exactly one number must be left between them, and that is the value.
    /// </summary>
    private static List<string>? FitSlot(List<string> heard, Entry e, out string? value)
    {
        value = null;
        var result = new List<string>(heard);
        // Numbers before the # are matched from the start of the heard words, those after it from
        // the end.
        var before = e.Tokens.Take(e.SlotAt).Where(IsNumber).ToList();
        var after = e.Tokens.Skip(e.SlotAt + 1).Where(IsNumber).ToList();

        int cursor = 0;
        foreach (var want in before)
        {
            var at = cursor < result.Count ? result.FindIndex(cursor, IsNumber) : -1;
            if (at < 0)
                return null;
            if (result[at] != want)
            {
                // The phrase's number joined to the value: split it off.
                var w = result[at];
                // The heard number must start with the phrase's number and go on with a digit:
                // against a phrase number "1", "1250" becomes "1" and "250", while "21" fails.
                if (w.Length <= want.Length || !w.StartsWith(want, StringComparison.Ordinal) || !char.IsDigit(w[want.Length]))
                    return null;
                result[at] = want;
                result.Insert(at + 1, w.Substring(want.Length));
            }
            cursor = at + 1;
        }

        int end = result.Count;
        for (int k = after.Count - 1; k >= 0; k--)
        {
            var want = after[k];
            if (end - cursor <= 0)
                return null; // nothing left to supply it with
            var at = result.FindLastIndex(end - 1, end - cursor, IsNumber);
            if (at < 0)
                return null;
            if (result[at] != want)
            {
                var w = result[at];
                var cut = w.Length - want.Length;
                // The heard number must end with the phrase's number with a digit before it:
                // against a trailing "2", "1182" becomes "118" and "2".
                if (cut <= 0 || !w.EndsWith(want, StringComparison.Ordinal) || !char.IsDigit(w[cut - 1]))
                    return null;
                // The value joined to the phrase's number: split it off.
                result[at] = w.Substring(0, cut);
                result.Insert(at + 1, want);
                // at now points at the phrase's number, so the next search ends before it.
                at++;
            }
            end = at;
        }

        // Exactly one number, or a heard "#", must lie between the matched numbers; none or two
        // means the phrase does not fit.
        int slot = -1;
        for (int i = cursor; i < end; i++)
            if (IsNumber(result[i]) || result[i] == SlotToken)
            {
                if (slot >= 0)
                    return null;
                slot = i;
            }
        if (slot < 0)
            return null;

        value = result[slot] == SlotToken ? "" : result[slot];
        // A "minus" or "negative" right before the value makes it negative and is removed, so the
        // remaining words still compare against the phrase.
        if (value.Length > 0 && slot > cursor && (result[slot - 1] == "minus" || result[slot - 1] == "negative"))
        {
            value = "-" + value;
            result.RemoveAt(slot - 1);
            slot--;
        }
        result[slot] = SlotToken;
        return result;
    }

    /// <summary>
    /// Bare letters go in first; the words below map onto the same upper-case letters.
    /// </summary>
    static Dictionary<string, string> BuildGridLetters()
    {
        var m = new Dictionary<string, string>(StringComparer.Ordinal);
        for (char c = 'a'; c <= 'z'; c++)
            m[c.ToString()] = char.ToUpperInvariant(c).ToString();
        foreach (var (spelling, letter) in new[]
        {
            ("alpha", "A"), ("alfa", "A"),
            ("bravo", "B"),
            ("charlie", "C"),
            ("delta", "D"),
            ("echo", "E"),
            ("foxtrot", "F"), ("fox", "F"),
            ("golf", "G"), ("gulf", "G"),
            ("hotel", "H"),
            ("juliet", "J"), ("juliett", "J"),
            ("kilo", "K"),
            ("lima", "L"),
            ("mike", "M"),
            ("november", "N"),
            ("papa", "P"),
            ("quebec", "Q"),
            ("romeo", "R"),
            ("sierra", "S"),
            ("tango", "T"),
            ("uniform", "U"),
            ("victor", "V"),
            ("whiskey", "W"), ("whisky", "W"),
            ("xray", "X"),
            ("yankee", "Y"),
            ("zulu", "Z"),
            // The letters as they are spelled out.
            ("bee", "B"),
            ("cee", "C"),
            ("dee", "D"),
            ("eff", "F"),
            ("gee", "G"),
            ("jay", "J"),
            ("kay", "K"),
            ("el", "L"),
            ("em", "M"),
            ("en", "N"),
            ("pee", "P"),
            ("cue", "Q"), ("queue", "Q"),
            ("ess", "S"),
            ("tee", "T"),
            ("vee", "V"),
            ("ex", "X"),
            ("zee", "Z"), ("zed", "Z"),
        })
        {
            m[spelling] = letter;
        }

        return m;
    }

    /// <summary>
    /// "b" and "bravo" count as the same word whichever side each is on.
    /// </summary>
    static bool IsPhoneticPair(string a, string b) =>
        a.Length == 1 && s_phonetic.TryGetValue(a, out var pa) && pa == b
        || b.Length == 1 && s_phonetic.TryGetValue(b, out var pb) && pb == a;

    static List<string>? FitGridSlot(List<string> heard, Entry e, out string? value)
    {
        value = null;
        // A grid phrase holding a fixed number never fits.
        if (e.FixedNumbers > 0)
            return null;
        var r = new List<string>(heard);
        // The first letter followed by a short number, from the left, is taken; later ones stay as
        // words.
        for (int i = 0; i < r.Count; i++)
        {
            if (r[i] == SlotToken)
            {
                value = "";
                return r;
            }

            var m = s_gridToken.Match(r[i]);
            if (m.Success)
            {
                // Leading zeros of the number are dropped: "l07" gives "L7".
                value = m.Groups[1].Value.ToUpperInvariant() + int.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
                r[i] = SlotToken;
                return r;
            }
            // A spelled-out letter followed by a number of one or two digits:
            // "lima thirty four".
            if (i + 1 < r.Count && s_gridLetters.TryGetValue(r[i], out var letter)
                && IsNumber(r[i + 1]) && r[i + 1].Length <= 2)
            {
                if (r[i + 1].All(char.IsDigit))
                {
                    value = letter + int.Parse(r[i + 1], System.Globalization.CultureInfo.InvariantCulture);
                    r[i] = SlotToken;
                    r.RemoveAt(i + 1);
                    return r;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// True when the matched words are the start of another, longer command.
    /// </summary>
    public bool CouldBeStartOfLongerCommand(MatchResult m)
    {
        var model = _model;
        // The matched words are compared position by position with the start of each longer
        // command; an average similarity of 0.8 or more counts.
        var words = (m.Cleaned ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return false;
        var keys = words.Select(SoundKey).ToArray();
        foreach (var e in model.Entries)
        {
            // The matched command itself, and commands no longer than the words, are skipped.
            if (e.Index == m.Index || e.Tokens.Length <= words.Length)
                continue;
            double s = 0;
            for (int i = 0; i < words.Length; i++)
            {
                s += TokenSim(words[i], e.Tokens[i], keys[i], e.Keys[i]);
            }
            if (s / words.Length >= 0.8)
                return true;
        }
        return false;
    }

    /// <summary>
    /// True when a piece holds nothing but fillers, stopwords, small talk,
    /// lead verbs and state words - no command of its own.
    /// </summary>
    static bool IsOnlySmallTalk(string piece)
    {
        var lang = Lang;
        return Tokenize(piece).All(w => lang.Fillers.Contains(w) || lang.Stopwords.Contains(w)
            || lang.SmallTalk.Contains(w) || lang.LeadVerbs.Contains(w) || lang.StateWords.Contains(w));
    }

    /// <summary>
    /// Matches heard speech that is several commands run together. The
    /// utterance is first split at its separators; if that does not give a
    /// result, every division of the words into commands is tried.
    /// </summary>
    public ManyResult? MatchMany(string heard, double threshold, string? requiredWakeWord, bool allowPartial, out bool wakeWordMissing)
    {
        wakeWordMissing = false;
        var model = _model;
        if (string.IsNullOrWhiteSpace(heard) || model.Entries.Count == 0)
            return null;

        // A clear match of the whole utterance is one command, not several.
        var whole = Match(heard, threshold, requiredWakeWord, out wakeWordMissing);
        if (wakeWordMissing)
            return null;
        // A clear single match of the whole, at least 0.97 and not ambiguous, gives null here: the
        // utterance is one command.
        if (whole is { Index: >= 0, Ambiguous: false, Score: >= 0.97 })
            return null;
        bool singleGood = whole is { Index: >= 0, Ambiguous: false };
        // Each piece has to score at least 0.85, or the threshold if that is higher, a stricter
        // bar than for the whole.
        double bar = Math.Max(threshold, 0.85);

        var lang = Lang;
        // Split on the raw text, before tokenizing, so the punctuation is still there to split on.
        var split = lang.Separators.Split(heard).Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
        if (!string.IsNullOrWhiteSpace(requiredWakeWord))
        {
            int got = -1;
            // The wake word must start one of the first three pieces; pieces before it are dropped
            // and its own piece is replaced by its cleaned words.
            for (int j = 0; j < Math.Min(3, split.Count) && got < 0; j++)
            {
                var resolved = PrepareHeard(split[j], requiredWakeWord, model, keepNumbers: model.HasSlots);
                if (resolved is not null)
                {
                    got = j;
                    split[j] = string.Join(" ", resolved);
                }
            }
            // Without it the split is abandoned and only the word division below is tried.
            if (got < 0)
                split.Clear();
            else
                split = split.Skip(got).Where(p => p.Trim().Length > 0).ToList();
        }

        if (split.Count >= 2)
        {
            // A state word said in one piece may belong to another.
            var stateWords = split.SelectMany(Tokenize)
                .Where(lang.StateWords.Contains)
                .Distinct()
                .ToList();
            var pieceMatches = new List<Piece>();
            foreach (var raw in split)
            {
                var m = ResolvePiece(raw, stateWords, text => MatchWeak(text, threshold, bar));
                // A piece of only small talk that matched nothing is dropped instead of being
                // reported as missed.
                if (m is null && IsOnlySmallTalk(raw))
                    continue;
                var normalized = string.Join(" ", Tokenize(raw));
                pieceMatches.Add(new Piece(normalized.Length > 0 ? normalized : raw.Trim(), m));
            }

            var result = Finish(pieceMatches, allowPartial);
            // A partial split result is only taken when the whole utterance had no good single
            // match.
            if (result is not null && (!result.IsPartial || !singleGood))
                return result;
        }

        var words = PrepareHeard(heard, requiredWakeWord, model, keepNumbers: model.HasSlots);
        if (words is null || words.Count < 2)
            return null;

        // Best division of the words into commands: each division scores as
        // its weakest command.
        int count = words.Count;
        // A segment holds at most twice the longest phrase plus two words: 10 words when the
        // longest phrase has 3 or 4.
        int maxLen = Math.Max(4, model.LongestWords) * 2 + 2;
        // dp[end] holds the best score of a division of the first end words and its commands; -1
        // with a null list marks a prefix no division covers.
        var dp = new (double, List<MatchResult>?)[count + 1];
        // The empty prefix scores 1.0 so the first command's score becomes the minimum.
        dp[0] = (1.0, new List<MatchResult>());
        for (int end = 1; end <= count; end++)
        {
            dp[end] = (-1.0, null);
            for (int start = Math.Max(0, end - maxLen); start < end; start++)
            {
                var prev = dp[start].Item2;
                if (prev is null || prev.Count >= MaxCommandsAtOnce)
                    continue;
                var segment = string.Join(" ", words.Skip(start).Take(end - start));
                var m = MatchWeak(segment, threshold, bar);
                if (m is null)
                    continue;
                double score = Math.Min(dp[start].Item1, m.Score);
                // Starts are tried from the longest segment down and only a strictly better score
                // replaces, so on a tie the longer last segment wins.
                if (score > dp[end].Item1)
                    dp[end] = (score, new List<MatchResult>(prev) { m });
            }
        }

        var segments = dp[count].Item2;
        var dpPieces = segments?.Select(r => new Piece(r.Cleaned, r)).ToList();
        // Every piece here is matched, so no partial result can come from this path.
        var dpWhole = Finish(dpPieces, false);
        if (dpWhole is null)
            return null;

        // A good single match at least as strong as the weakest command of the division wins over
        // the division.
        if (whole is { Index: >= 0, Ambiguous: false } && whole.Score >= dp[count].Item1)
            return null;

        return dpWhole;
    }

    MatchResult? MatchWeak(string text, double threshold, double bar)
    {
        // No wake word here: pieces come from text it was already checked on. Only clear,
        // unambiguous matches at or above the bar count.
        var m = Match(text, threshold, null, out _);
        return m is { Index: >= 0, Ambiguous: false }
               && m.Score >= bar ? m : null;
    }

    static MatchResult? ResolvePiece(string piece, List<string> sharedState, Func<string, MatchResult?> tryMatch)
    {
        var m = tryMatch(piece);
        if (m is not null)
            return m;

        // Without its lead verb, with its state words moved to the end (or,
        // outside English, to the front).
        var lang = Lang;
        var tokens = Tokenize(piece).Where(w => !lang.LeadVerbs.Contains(w)).ToList();
        var states = tokens.Where(lang.StateWords.Contains).ToList();
        var rest = tokens.Where(w => !lang.StateWords.Contains(w)).ToList();
        // A piece of nothing but state words and lead verbs has no command to look for.
        if (rest.Count == 0)
            return null;

        // A piece with its own state words does not borrow one from another piece.
        if (states.Count > 0)
        {
            m = tryMatch(string.Join(" ", rest.Concat(states)));
            if (m is null && !lang.English)
                m = tryMatch(string.Join(" ", states.Concat(rest)));
            return m;
        }

        // The state may also have been said in another piece.
        foreach (var state in sharedState)
        {
            m = tryMatch(string.Join(" ", rest.Append(state)))
                ?? tryMatch(string.Join(" ", new[] { state }.Concat(rest)));
            if (m is not null)
                return m;
        }
        return null;
    }

    static ManyResult? Finish(List<Piece>? pieces, bool allowPartial)
    {
        if (pieces is null)
            return null;

        // The same command with the same value on adjacent pieces is one command.
        var deduped = new List<Piece>();
        // These follow the last matched piece only, so an unmatched piece between two equal
        // commands does not keep them apart.
        int prevIndex = -1;
        string? prevValue = null;
        foreach (var p in pieces)
        {
            if (p.Match is not null)
            {
                if (p.Match.Index == prevIndex && p.Match.Value == prevValue)
                    continue;
                prevIndex = p.Match.Index;
                prevValue = p.Match.Value;
            }
            deduped.Add(p);
        }

        var result = new ManyResult(deduped);
        // Fewer than two pieces, or none matched, is not several commands.
        if (deduped.Count < 2 || result.Matched.Count == 0)
            return null;
        if (result.Matched.Count > MaxCommandsAtOnce)
            return null; // garbled audio expanded into too many commands
        if (result.IsPartial && !allowPartial)
            return null;
        return result;
    }

    static double ScoreTokens(IReadOnlyList<string> h, string[] hKeys, Entry e)
    {
        int n = h.Count, m = e.Tokens.Length;
        if (m == 0 || e.WeightSum <= 0)
            return 0;

        // dp[i, j] is the best weighted sum aligning the first i heard words with the first j
        // phrase words.
        var dp = new double[n + 1, m + 1];
        for (int i = 1; i <= n; i++)
            dp[i, 0] = dp[i - 1, 0] - SkipCost(h[i - 1]);
        for (int j = 1; j <= m; j++)
            dp[0, j] = dp[0, j - 1];

        for (int i = 1; i <= n; i++)
        {
            for (int j = 1; j <= m; j++)
            {
                var sim = TokenSim(h[i - 1], e.Tokens[j - 1], hKeys[i - 1], e.Keys[j - 1]) * e.Weights[j - 1];
                var diag = dp[i - 1, j - 1] + sim;
                var skip = dp[i - 1, j] - SkipCost(h[i - 1]);
                var hold = dp[i, j - 1];
                dp[i, j] = Math.Max(diag, Math.Max(skip, hold));
            }
        }

        // Skips can push the sum below zero, so the score is clamped to 0..1. Phrase "gear up"
        // against heard "gear up please" gives 2 - 0.03 = 1.97, divided by 2 is 0.985.
        return Math.Clamp(dp[n, m] / e.WeightSum, 0.0, 1.0);
    }

    /// <summary>
    /// The cost of a heard token the command doesn't need: a unit word or a
    /// stopword ("the", "please") costs almost nothing, any other word more.
    /// </summary>
    static double SkipCost(string heardToken)
    {
        var lang = Lang;
        return lang.UnitWords.Contains(heardToken) ? 0.01
            : lang.Stopwords.Contains(heardToken) ? 0.03
            : 0.15;
    }

    static double TokenSim(string h, string p, string hk, string pk)
    {
        if (h == p)
            return 1.0;

        if (IsPhoneticPair(h, p))
            return 1.0;

        // Different numbers score 0 however alike they look, so "flaps 1" is never taken for
        // "flaps 2".
        if (IsNumber(h) || IsNumber(p))
            return 0.0;

        var sim = LevRatio(h, p);
        // Equal sound keys on words of at least 3 letters score at least 0.9.
        if (hk.Length >= 2 && hk == pk && Math.Min(h.Length, p.Length) >= 3)
        {
            sim = Math.Max(sim, 0.9);
        }
        else if (hk.Length >= 2 && pk.Length >= 2)
        {
            // Similar sound keys count at 0.8 of their own similarity.
            sim = Math.Max(sim, LevRatio(hk, pk) * 0.8);
        }

        // Short words have to be close: "up" against "on" has sound keys "ap" and "an", 0.5 × 0.8
        // = 0.4, halved to 0.2.
        if (Math.Min(h.Length, p.Length) <= 3 && sim < 0.67)
            sim *= 0.5;

        return sim;
    }

    /// <summary>
    /// Phrase "gear up" is ruled out for heard "gear down"; a phrase that holds both words of a
    /// pair, or heard text that holds both, never conflicts on that pair.
    /// </summary>
    static bool HasOppositeConflict(string[] phraseTokens, HashSet<string> heard)
    {
        // Which way round a pair is written is arbitrary: both directions are checked.
        foreach (var pair in Lang.Opposites)
        {
            for (int dir = 0; dir < 2; dir++)
            {
                var required = pair[dir];
                var banned = pair[1 - dir];
                if (Array.IndexOf(phraseTokens, required) >= 0
                    && Array.IndexOf(phraseTokens, banned) < 0
                    && heard.Contains(banned)
                    && !heard.Contains(required))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True when every state word the phrase contains appears in the heard
    /// text at a word boundary.
    /// </summary>
    static bool SaidItsStateWords(Entry e, IReadOnlyList<string> heard, VoiceLang lang)
    {
        string? said = null;
        HashSet<int>? starts = null, ends = null;
        foreach (var token in e.Tokens)
        {
            if (!lang.StateWords.Contains(token))
                continue;
            // The joined text and its word edges are built once, on the first state word.
            if (said is null)
            {
                said = string.Concat(heard);
                starts = new HashSet<int>();
                ends = new HashSet<int>();
                int at = 0;
                foreach (var w in heard)
                {
                    starts.Add(at);
                    at += w.Length;
                    ends.Add(at);
                }
            }
            bool whole = false;
            for (int at = said.IndexOf(token, StringComparison.Ordinal);
                 at >= 0 && !whole;
                 at = said.IndexOf(token, at + 1, StringComparison.Ordinal))
                whole = starts!.Contains(at) || ends!.Contains(at + token.Length);
            if (!whole)
                return false;
        }
        return true;
    }

    static string NumberSignature(IEnumerable<string> tokens) =>
        string.Join(" ", tokens.Where(IsNumber));

    /// <summary>
    /// "slotx" is not a number; "1.5" is.
    /// </summary>
    static bool IsNumber(string t) => t.Length > 0 && char.IsDigit(t[0]);

    public static List<string> Tokenize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return new List<string>();

        var lang = Lang;
        // Digits of other scripts become ASCII digits.
        var s = text.ToLowerInvariant();
        if (s.Any(ch => ch > 127 && char.IsDigit(ch)))
            s = string.Concat(s.Select(ch => ch > 127 && char.IsDigit(ch) ? (char)('0' + (int)char.GetNumericValue(ch)) : ch));
        // Bracketed noise markers are never speech.
        s = s_bracketed.Replace(s, " ");
        // "#" is a value placeholder, and it must survive as a token of its own.
        s = s_slot.Replace(s, " slotx ");

        if (!lang.English)
        {
            // A "#" still here touches a word or another "#"; in other languages it is dropped.
            s = s.Replace("&", " ").Replace("%", " ").Replace("#", " ");
            s = s_negative.Replace(s, " minus ");
            s = s_phoneticSpelling.Replace(s, match => ((" " + (s_phoneticSpellings.TryGetValue(match.Value, out var spelled) ? spelled : "xray")) + " "));
            s = s_thousandsAny.Replace(s, match => match.Value.Replace(".", "").Replace(",", ""));
            s = s_decimalAny.Replace(s, ".");
            // Digits are kept as digits in other languages.
            return SplitWords(s, keepDigits: true);
        }

        // In English a "#" next to a word reads as "number".
        s = s.Replace("&", " and ").Replace("%", " percent ").Replace("#", " number ");
        // The minus sign is read before the digits are turned into words.
        s = s_negative.Replace(s, " minus ");
        s = s_decimalWord.Replace(s, " point ");
        s = s_phoneticSpelling.Replace(s, match => " " + (s_phoneticSpellings.TryGetValue(match.Value, out var spelled) ? spelled : "xray") + " ");
        // Thousands commas go before decimals, or "1,250" would read as 1 point 2 5 0.
        s = s_thousands.Replace(s, "");
        // The digits after a decimal point are said one by one.
        s = s_decimal.Replace(s, m =>
            m.Groups[1].Value + " point "
            + string.Join(" ", m.Groups[2].Value.Select(c => c.ToString())));
        // Every digit run is spelled out so typed and spoken numbers reach CollapseNumbers the
        // same way: "0.5" becomes "zero point five", which collapses back into "0.5".
        s = s_digits.Replace(s, m => " " + NumberToWords(m.Value) + " ");

        return SplitWords(s, keepDigits: false);
    }

    /// <summary>
    /// Plain words of a string, with the same diacritic folding Tokenize
    /// applies, for asking "was this alias said?".
    /// </summary>
    internal static List<string> FoldWords(string? text) =>
        string.IsNullOrWhiteSpace(text) ? new List<string>() : SplitWords(text.ToLowerInvariant(), false);

    // Splits a string into words, folding diacritics off letters and writing
    // ligatures out; characters of scripts without spaces are words of their own.
    private static List<string> SplitWords(string s, bool keepDigits)
    {
        // FormD splits "é" into "e" and a mark, and the mark is dropped below.
        var d = s.Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(d.Length + 16);
        bool inDigits = false, inLetters = false;
        for (int i = 0; i < d.Length; i++)
        {
            char c = d[i];
            var cat = char.GetUnicodeCategory(c);
            // Apostrophes vanish without breaking the word: "don't" becomes "dont".
            if (cat == System.Globalization.UnicodeCategory.NonSpacingMark || c == '\'' || c == '\u2019')
                continue; // dropped without ending the word
            c = c switch
            {
                '\u0142' => 'l',
                '\u00f8' => 'o',
                '\u0111' => 'd',
                '\u0131' => 'i',
                _ => c,
            };
            if (c is '\u00e6' or '\u0153')
            {
                // A change between digits and letters starts a new word: "l34" becomes "l" and
                // "34".
                if (inDigits) sb.Append(' ');
                sb.Append(c == '\u00e6' ? "ae" : "oe");
                inLetters = true;
                inDigits = false;
            }
            else if (c == '\u00df')
            {
                if (inDigits) sb.Append(' ');
                sb.Append("ss");
                inLetters = true;
                inDigits = false;
            }
            else if (cat == System.Globalization.UnicodeCategory.SpacingCombiningMark)
            {
                // A spacing combining mark stays only inside a word.
                if (inLetters) sb.Append(c);
            }
            else if (char.IsLetter(c))
            {
                if (inDigits) sb.Append(' ');
                if (IsUnspacedScript(c))
                    sb.Append(' ').Append(c).Append(' ');
                else
                    sb.Append(c);
                inLetters = true;
                inDigits = false;
            }
            else if (keepDigits && c >= '0' && c <= '9')
            {
                if (inLetters) sb.Append(' ');
                sb.Append(c);
                inDigits = true;
                inLetters = false;
            }
            else if (keepDigits && c == '.' && inDigits && i + 1 < d.Length && d[i + 1] is >= '0' and <= '9')
            {
                sb.Append(c);
            }
            else
            {
                sb.Append(' ');
                inDigits = false;
                inLetters = false;
            }
        }
        return sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    /// <summary>
    /// Kana, CJK ideographs, half-width katakana, Thai and Lao, Myanmar and Khmer, written without
    /// spaces between words.
    /// </summary>
    static bool IsUnspacedScript(char ch) =>
        ch is >= '\u3040' and <= '\u30ff'
           or >= '\u31f0' and <= '\u31ff'
           or >= '\u3400' and <= '\u4dbf'
           or >= '\u4e00' and <= '\u9fff'
           or >= '\uf900' and <= '\ufaff'
           or >= '\uff66' and <= '\uff9f'
           or >= '\u0e00' and <= '\u0eff'
           or >= '\u1000' and <= '\u109f'
           or >= '\u1780' and <= '\u17ff';

    static List<string> Cleanup(List<string> tokens, Model model, bool mapSoundAlikes, bool keepNumbers = false)
    {
        var lang = Lang;
        var words = model.Words;

        // Fillers go first so they never count as neighbours below.
        var kept = tokens.Where(t => !lang.Fillers.Contains(t)).ToList();

        if (mapSoundAlikes && !lang.English)
        {
            for (int i = 0; i < kept.Count; i++)
            {
                var t = kept[i];
                if (words.Contains(t) || IsNumber(t))
                    continue;
                if (keepNumbers && lang.NumberWords.Contains(t))
                    continue;
                if (lang.SoundAlikes.TryGetValue(t, out var alike) && words.Contains(alike))
                    kept[i] = alike;
            }
        }
        else if (mapSoundAlikes)
        {
            // Number alikes only apply where the whitelist holds numbers or a value phrase.
            bool textHasNumbers = model.Numbers.Count > 0 || model.HasSlots;
            for (int i = 0; i < kept.Count; i++)
            {
                var t = kept[i];
                if (words.Contains(t))
                    continue;

                // A number word next to another number word is part of a value.
                if (model.HasSlots
                    && s_numberWords.Contains(t)
                    && (i > 0 && s_numberWords.Contains(kept[i - 1])
                        || i + 1 < kept.Count && s_numberWords.Contains(kept[i + 1])))
                    continue;

                if (textHasNumbers && s_numberAlikes.TryGetValue(t, out var numberAlike))
                {
                    kept[i] = numberAlike;
                    continue;
                }

                // A trailing "of" is a clipped "off".
                if (t == "of" && i == kept.Count - 1 && words.Contains("off"))
                {
                    kept[i] = "off";
                    continue;
                }

                // When number words are kept, neither a number word nor "to", "too", "for" or
                // "fore" is mapped.
                if (!keepNumbers || !s_numberWords.Contains(t) && !s_prepositionAlikes.Contains(t))
                {
                    if (s_soundAlikes.TryGetValue(t, out var alike) && words.Contains(alike))
                    {
                        // "to"/"for" before a number word stay prepositions.
                        if (!s_prepositionAlikes.Contains(t) || i + 1 >= kept.Count || !s_numberWords.Contains(kept[i + 1]))
                            kept[i] = alike;
                    }
                }
            }
        }

        // A short unknown fragment that the next word starts with is a false
        // start of that word, and is dropped.
        var folded = new List<string>(kept.Count);
        // Runs from the end so each word is compared with the word already kept after it: "fl
        // flaps" becomes "flaps" as long as "fl" is not a whitelist word.
        for (int i = kept.Count - 1; i >= 0; i--)
        {
            var w = kept[i];
            if (folded.Count > 0)
            {
                var next = folded[0];
                if (w.Length <= 3 && w.Length < next.Length
                    && next.StartsWith(w, StringComparison.Ordinal)
                    && !words.Contains(w) && !lang.NumberWords.Contains(w)
                    && !IsNumber(w))
                    continue;
            }
            folded.Insert(0, w);
        }

        // Numbers are collapsed only after the false starts are gone.
        var numbered = lang.English ? CollapseNumbers(folded) : CollapseNumbersGeneric(folded, lang);

        // A number with stuttered repeated digits that the whitelist only knows
        // without the repeats is taken as that number.
        if (mapSoundAlikes && model.Numbers.Count > 0 && !model.HasSlots)
        {
            for (int i = 0; i < numbered.Count; i++)
            {
                var tok = numbered[i];
                if (IsNumber(tok) && !model.Numbers.Contains(tok))
                {
                    var squeezed = SqueezeRepeats(tok);
                    if (squeezed != tok && model.Numbers.Contains(squeezed))
                        numbered[i] = squeezed;
                }
            }
        }

        // A word said twice in a row counts once.
        var collapsed = new List<string>(numbered.Count);
        // Runs after numbers are collapsed, so "two two" is already "22" and stays as it is.
        foreach (var w in numbered)
        {
            if (collapsed.Count == 0 || collapsed[^1] != w)
                collapsed.Add(w);
        }

        // So does a repeated run of three or two words.
        for (int n = 3; n >= 2; n--)
        {
            int i = 0;
            while (i + 2 * n <= collapsed.Count)
            {
                bool same = true;
                for (int k = 0; k < n; k++)
                    if (collapsed[i + k] != collapsed[i + n + k])
                    {
                        same = false;
                        break;
                    }
                if (same)
                    collapsed.RemoveRange(i + n, n);
                else
                    i++;
            }
        }

        return collapsed;
    }

    private static string SqueezeRepeats(string digits)
    {
        var sb = new System.Text.StringBuilder(digits.Length);
        foreach (var ch in digits)
        {
            if (sb.Length == 0 || sb[^1] != ch)
                sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>The most commands one utterance may hold.</summary>
    private const int MaxCommandsAtOnce = 8;

    private enum NumKind { None, Unit, Teen, Tens, Hundred, Thousand }

    private static int UnitValue(string w)
    {
        for (int v = 1; v <= 9; v++)
            if (s_units[v] == w)
                return v;
        return -1;
    }

    private static int TeenValue(string w)
    {
        for (int v = 10; v <= 19; v++)
            if (s_units[v] == w)
                return v;
        return -1;
    }

    private static int TensValue(string w)
    {
        for (int v = 2; v <= 9; v++)
            if (s_tens[v] == w)
                return v * 10;
        return -1;
    }

    // "zero" is always a zero; "oh" and "o" only next to another number word.
    private static bool IsZeroAt(List<string> t, int i)
    {
        var w = t[i];
        if (w == "zero")
            return true;
        if (w != "oh" && w != "o")
            return false;
        // "oh" after a number word or another "oh", or before a number word other than "point", is
        // zero: "one oh five" reads as "105", a lone "oh" stays a word.
        bool afterNumber = i > 0 && (s_numberWords.Contains(t[i - 1]) || t[i - 1] == "oh" || t[i - 1] == "o");
        bool beforeNumber = i + 1 < t.Count && s_numberWords.Contains(t[i + 1]) && t[i + 1] != "point";
        return afterNumber || beforeNumber;
    }

    private static bool StartsNumber(List<string> t, int i)
    {
        var w = t[i];
        if (w == "point")
            return false;
        return s_numberWords.Contains(w) || IsZeroAt(t, i);
    }

    /// <summary>
    /// Groups are written one after another as digits: "twelve fifty" is 12 then 50, "1250"; "five
    /// fifty" is "550".
    /// </summary>
    static List<string> CollapseNumbers(List<string> t)
    {
        var result = new List<string>(t.Count);
        int i = 0;
        while (i < t.Count)
        {
            if (!StartsNumber(t, i))
            {
                result.Add(t[i]);
                i++;
                continue;
            }
            var groups = new System.Text.StringBuilder();
            ReadDigitGroups(t, ref i, groups);
            // "twelve point three": the decimal word joins two digit blocks.
            if (i + 1 < t.Count && t[i] == "point" && StartsNumber(t, i + 1))
            {
                i++;
                groups.Append('.');
                ReadDigitGroups(t, ref i, groups);
            }
            // A word that started a number but read nothing is passed on as it is, so the loop
            // always moves on.
            result.Add(groups.Length > 0 ? groups.ToString() : t[i++]);
        }
        return result;
    }

    static void ReadDigitGroups(List<string> t, ref int i, System.Text.StringBuilder sb)
    {
        int start = sb.Length;
        while (i < t.Count && StartsNumber(t, i))
        {
            if (IsZeroAt(t, i))
            {
                sb.Append('0');
                i++;
                continue;
            }
            // "thousand" or "hundred" after digits already read multiplies
            // them, and a smaller group after it is added.
            if ((t[i] == "thousand" || t[i] == "hundred") && sb.Length > start
                && long.TryParse(sb.ToString(start, sb.Length - start), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var whole)
                && whole > 0 && whole < 1000)
            {
                var unit = t[i] == "thousand" ? 1000L : 100L;
                long expanded = whole * unit;
                i++;
                if (i < t.Count && StartsNumber(t, i) && !IsZeroAt(t, i))
                {
                    int after = i;
                    // A following group only adds when it is smaller than the place word;
                    // otherwise it is left to be read on its own.
                    if (ReadGroup(t, ref i, out var units) && units < unit)
                        expanded += units;
                    else
                        i = after;
                }
                sb.Length = start;
                sb.Append(expanded.ToString(System.Globalization.CultureInfo.InvariantCulture));
                continue;
            }
            if (!ReadGroup(t, ref i, out var value))
                return;
            sb.Append(value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// One group, with its place values built up the way arithmetic reads
    /// it: "three hundred" is 300, "one thousand two hundred fifty" is 1250.
    /// A word only takes part if it fits the place of the word before it.
    /// </summary>
    private static bool ReadGroup(List<string> t, ref int i, out long value)
    {
        value = 0;
        long units = 0, pending = 0; // thousands read so far, and the running group below them
        var last = NumKind.None;
        int k = i;
        while (k < t.Count)
        {
            var w = t[k];
            int u;
            // A unit may start a group or follow a tens, hundred or thousand word, so "fifty five"
            // is one group but "five fifty" two.
            if ((u = UnitValue(w)) > 0 && (last == NumKind.None
                || last is NumKind.Tens or NumKind.Hundred or NumKind.Thousand))
            {
                pending += u;
                last = NumKind.Unit;
                k++;
            }
            else if ((u = TeenValue(w)) > 0 && (last == NumKind.None
                     || last is NumKind.Hundred or NumKind.Thousand))
            {
                pending += u;
                last = NumKind.Teen;
                k++;
            }
            else if ((u = TensValue(w)) > 0 && (last == NumKind.None
                     || last is NumKind.Hundred or NumKind.Thousand))
            {
                pending += u;
                last = NumKind.Tens;
                k++;
            }
            else if (w == "hundred" && last is NumKind.None or NumKind.Unit or NumKind.Teen or NumKind.Tens
                     && pending < 100)
            {
                pending = Math.Max(pending, 1) * 100;
                last = NumKind.Hundred;
                k++;
            }
            else if ((w == "thousand" || w == "million") && last != NumKind.Thousand && units == 0)
            {
                long unit = w == "thousand" ? 1000 : 1000000;
                units = Math.Max(pending, 1) * unit;
                pending = 0;
                last = NumKind.Thousand;
                k++;
            }
            else
            {
                break;
            }
        }
        // No word fitted: nothing is read and i is left as it was.
        if (k == i)
            return false;
        value = units + pending;
        i = k;
        return true;
    }

    // --- The same groups for other languages, read off classified words. ---

    private enum GKind { Word, Digits, Value, Hundred, Thousand, Point, Joiner }

    private readonly record struct GItem(GKind Kind, long V, string Text);

    private static bool StartsNumber(GItem it) =>
        it.Kind is GKind.Value or GKind.Digits or GKind.Hundred or GKind.Thousand;

    private enum GLast { None, Unit, Full, Tens, Hundred, Thousand }

    private static bool IsTens(long v) => v >= 20 && v <= 90 && v % 10 == 0;

    private static List<string> CollapseNumbersGeneric(List<string> t, VoiceLang lang)
    {
        var items = Classify(t, lang);
        var result = new List<string>(items.Count);
        int i = 0;
        while (i < items.Count)
        {
            var it = items[i];
            if (!StartsNumber(it))
            {
                // The language's minus word before a number becomes "minus".
                bool negative = it.Kind is GKind.Word && lang.MinusWords.Contains(it.Text)
                    && i + 1 < items.Count && StartsNumber(items[i + 1]);
                result.Add(negative ? "minus" : it.Text);
                i++;
                continue;
            }

            int start = i;
            var sb = new System.Text.StringBuilder();
            ReadDigitGroupsGeneric(items, ref i, sb);
            // A decimal word between two numbers makes a fraction.
            if (sb.Length > 0 && sb.ToString().IndexOf('.') < 0
                && i + 1 < items.Count && items[i].Kind is GKind.Point && StartsNumber(items[i + 1]))
            {
                int atPoint = i, atFigure = sb.Length;
                i++;
                sb.Append('.');
                ReadDigitGroupsGeneric(items, ref i, sb);
                if (sb.Length == atFigure + 1) // nothing read after the point
                {
                    sb.Length = atFigure;
                    i = atPoint;
                }
            }

            // Nothing read: the first item is passed on as text.
            if (sb.Length > 0 && i > start)
                result.Add(sb.ToString());
            else
            {
                result.Add(items[start].Text);
                i = start + 1;
            }
        }
        return result;
    }

    private static List<GItem> Classify(List<string> t, VoiceLang lang)
    {
        var items = new List<GItem>(t.Count + 4);
        int i = 0;
        while (i < t.Count)
        {
            var w = t[i];
            if (IsNumber(w))
            {
                items.Add(new GItem(GKind.Digits, 0, w));
                i++;
                continue;
            }
            // A number word can be several word tokens: longest match first.
            int n = 0;
            long joined = 0;
            var glued = w;
            // Longest first, so a number said as several words beats its first word alone.
            for (int len = Math.Min(lang.MaxNumberWords, t.Count - i); len >= 1; len--)
            {
                glued = len == 1 ? w : string.Join(" ", t.GetRange(i, len));
                if (lang.Numbers.TryGetValue(glued, out joined)) { n = len; break; }
            }
            if (n > 0)
            {
                // A number word that is also an ordinary word only counts as
                // a number where a place word or joiner follows it.
                if (n == 1 && lang.TwoMeaningNumbers.Contains(w) && !ReadsAsNumberHere(t, i, lang))
                    items.Add(new GItem(GKind.Word, 0, w));
                else
                    items.Add(new GItem(GKind.Value, joined, glued));
                i += n;
                continue;
            }
            // A written compound ("siebenundfünfzig") is the number its own
            // cardinal words add up to.
            var one = ClassifyOne(w, lang);
            // Only a word that is nothing else is tried as a compound.
            if (one.Kind is GKind.Word && SplitCompound(w, lang) is { } parts)
            {
                items.AddRange(parts);
                i++;
                continue;
            }
            items.Add(one);
            i++;
        }
        return items;
    }

    /// <summary>
    /// Counts as a number when a hundred or thousand word follows, or a joiner and then a tens
    /// number.
    /// </summary>
    private static bool ReadsAsNumberHere(List<string> t, int i, VoiceLang lang) =>
        i + 1 < t.Count && (lang.Hundred.Contains(t[i + 1]) || lang.Thousand.Contains(t[i + 1])
                            || (i + 2 < t.Count && lang.NumberJoiners.Contains(t[i + 1])
                                && lang.Numbers.TryGetValue(t[i + 2], out var v) && IsTens(v)));

    private static GItem ClassifyOne(string w, VoiceLang lang)
    {
        if (lang.Numbers.TryGetValue(w, out var v))
            return new GItem(GKind.Value, v, w);
        if (lang.Hundred.Contains(w))
            return new GItem(GKind.Hundred, 100, w);
        if (lang.Thousand.Contains(w))
            return new GItem(GKind.Thousand, 1000, w);
        if (lang.DecimalWords.Contains(w))
            return new GItem(GKind.Point, 0, w);
        if (lang.NumberJoiners.Contains(w))
            return new GItem(GKind.Joiner, 0, w);
        return new GItem(GKind.Word, 0, w);
    }

    /// <summary>
    /// Splits a word written as one compound number into its parts, if the
    /// parts read as one whole number group.
    /// </summary>
    private static List<GItem>? SplitCompound(string w, VoiceLang lang)
    {
        // Words under five letters, and languages without compound parts, are never split.
        if (w.Length < 5 || lang.CompoundParts.Length == 0)
            return null;
        var parts = new List<GItem>();
        return SplitParts(w, 0, lang, parts) ? parts : null;
    }

    private static bool SplitParts(string w, int pos, VoiceLang lang, List<GItem> parts)
    {
        if (pos == w.Length)
        {
            if (parts.Count < 2)
                return false; // one part is the word itself
            int k = 0;
            // The split must read as one group that uses all its parts.
            return ReadGroupGeneric(parts, ref k, out _) && k == parts.Count;
        }
        // At most eight parts, which bounds the search.
        if (parts.Count >= 8)
            return false;
        // Parts are tried in the language's order with backtracking; the first split that reads as
        // one group wins.
        foreach (var word in lang.CompoundParts)
        {
            if (word.Length > w.Length - pos || string.CompareOrdinal(w, pos, word, 0, word.Length) != 0)
                continue;
            parts.Add(ClassifyOne(word, lang));
            if (SplitParts(w, pos + word.Length, lang, parts))
                return true;
            parts.RemoveAt(parts.Count - 1);
        }
        return false;
    }

    private static void ReadDigitGroupsGeneric(List<GItem> items, ref int k, System.Text.StringBuilder sb)
    {
        int start = sb.Length;
        while (k < items.Count && StartsNumber(items[k]))
        {
            var it = items[k];
            if (it.Kind is GKind.Digits)
            {
                // A second decimal number ends the group.
                if (it.Text.IndexOf('.') >= 0 && sb.ToString().IndexOf('.') >= 0)
                    return;
                sb.Append(it.Text);
                k++;
            }
            else if (it.Kind is GKind.Value && it.V == 0)
            {
                sb.Append('0');
                k++;
            }
            else if (it.Kind is GKind.Hundred or GKind.Thousand)
            {
                // After digits already read, the place word multiplies them,
                // and a smaller group after it is added.
                if (sb.Length > start
                    && long.TryParse(sb.ToString(start, sb.Length - start),
                        System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var whole)
                    && whole > 0 && whole < 1000)
                {
                    long unit = it.Kind is GKind.Thousand ? 1000 : 100;
                    long expanded = whole * unit;
                    k++;
                    if (k < items.Count && StartsNumber(items[k])
                        && !(items[k].Kind is GKind.Value && items[k].V == 0))
                    {
                        int after = k;
                        long y;
                        bool read;
                        if (items[k].Kind is GKind.Digits)
                        {
                            read = long.TryParse(items[k].Text,
                                System.Globalization.NumberStyles.None,
                                System.Globalization.CultureInfo.InvariantCulture,
                                out y);
                            if (read) k++;
                        }
                        else
                        {
                            read = ReadGroupGeneric(items, ref k, out y);
                        }
                        // The following value is only added when smaller than the place word;
                        // otherwise it is left for the next group.
                        if (read && y < unit) expanded += y; else k = after;
                    }
                    sb.Length = start;
                    sb.Append(expanded.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    continue;
                }
                if (!ReadGroupGeneric(items, ref k, out var grouped))
                    return;
                sb.Append(grouped.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            else
            {
                if (!ReadGroupGeneric(items, ref k, out var value))
                    return;
                sb.Append(value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }
    }

    private static bool ReadGroupGeneric(List<GItem> items, ref int k, out long value)
    {
        value = 0;
        long thousands = 0, units = 0;
        var last = GLast.None;
        int j = k;
        while (j < items.Count)
        {
            var it = items[j];
            // Units and tens may follow nothing, a hundred or a thousand.
            bool placeOpen = last is GLast.None or GLast.Hundred or GLast.Thousand;
            if (it.Kind is GKind.Value)
            {
                long v = it.V;
                if (v <= 0)
                    break;
                if (v < 10)
                {
                    // A unit joined to a tens number ("siebenundzwanzig") is one value.
                    if (placeOpen && j + 2 < items.Count && items[j + 1].Kind is GKind.Joiner
                        && items[j + 2].Kind is GKind.Value && IsTens(items[j + 2].V))
                    {
                        units += v + items[j + 2].V;
                        last = GLast.Full;
                        j += 3;
                        continue;
                    }
                    // Otherwise a unit may only follow a tens number.
                    if (!placeOpen && last != GLast.Tens)
                        break;
                    units += v;
                    last = GLast.Unit;
                    j++;
                }
                else if (v < 100)
                {
                    if (!placeOpen)
                        break;
                    units += v;
                    last = IsTens(v) ? GLast.Tens : GLast.Full;
                    j++;
                }
                else if (v < 1000)
                {
                    // A value from 100 to 999 written as one word may only start a group or follow
                    // a thousand.
                    if (last is not (GLast.None or GLast.Thousand))
                        break;
                    units += v;
                    last = v % 100 == 0 ? GLast.Hundred : GLast.Full;
                    j++;
                }
                else
                {
                    // A value of 1000 or more only starts a group.
                    if (last != GLast.None)
                        break;
                    thousands = v;
                    last = GLast.Thousand;
                    j++;
                }
            }
            else if (it.Kind is GKind.Joiner)
            {
                // A joiner only links a place to a smaller value after it.
                if (j + 1 >= items.Count || items[j + 1].Kind is not GKind.Value || items[j + 1].V <= 0)
                    break;
                long after = items[j + 1].V;
                // Proper links are a tens then a unit, a hundred then under 100, or a thousand
                // then under 1000.
                bool proper = last is GLast.Tens && after < 10
                           || last is GLast.Hundred && after < 100
                           || last is GLast.Thousand && after < 1000;
                if (!proper)
                    break;
                j++;
            }
            else if (it.Kind is GKind.Hundred)
            {
                // "hundred" multiplies a value under 100, or stands for 100 alone.
                if (last is not (GLast.None or GLast.Unit or GLast.Full or GLast.Tens) || units >= 100)
                    break;
                units = Math.Max(units, 1) * 100;
                last = GLast.Hundred;
                j++;
            }
            else if (it.Kind is GKind.Thousand && last != GLast.Thousand && thousands == 0)
            {
                thousands = Math.Max(units, 1) * 1000;
                units = 0;
                last = GLast.Thousand;
                j++;
            }
            else
            {
                break;
            }
        }
        if (j == k)
            return false;
        value = thousands + units;
        k = j;
        return true;
    }

    private static bool TryStripWakeWord(List<string> tokens, string wakeWord, out List<string> rest)
    {
        rest = tokens;
        var wakeTokens = Tokenize(wakeWord);
        // A wake word with no words counts as said and strips nothing.
        if (wakeTokens.Count == 0)
            return true;

        // The wake word may come after up to two stray words.
        var wake = string.Concat(wakeTokens);
        for (int start = 0; start <= 2 && start < tokens.Count; start++)
        {
            // Up to one more heard word than the wake word has, so a wake word the recognizer
            // split in two still matches once joined.
            for (int len = 1; len <= Math.Min(wakeTokens.Count + 1, tokens.Count - start); len++)
            {
                var candidate = string.Concat(tokens.Skip(start).Take(len));
                // Joined texts at 0.75 similarity pass: "computa" against "computer" is 1 - 2/8 =
                // 0.75. Everything up to and including the match is dropped.
                if (LevRatio(candidate, wake) >= 0.75 || (SoundKey(candidate) == SoundKey(wake) && candidate.Length >= 3))
                {
                    rest = tokens.Skip(start + len).ToList();
                    return true;
                }
            }
        }
        return false;
    }

    public static string SoundKey(string word)
    {
        if (string.IsNullOrEmpty(word))
            return "";

        if (!Lang.English)
            return SoundKeyGeneric(word);

        var w = word.ToLowerInvariant();

        // A silent first letter is dropped: "knob" is keyed as "nob".
        if (w.StartsWith("kn") || w.StartsWith("gn") || w.StartsWith("pn") || w.StartsWith("wr"))
            w = w.Substring(1);

        // Digraphs are reduced before letters are mapped, so "ph" and "f" key the same.
        w = w
            .Replace("ph", "f")
            .Replace("gh", "")
            .Replace("ck", "k")
            .Replace("sch", "sk")
            .Replace("th", "t")
            .Replace("sh", "s")
            .Replace("ch", "s")
            .Replace("wh", "w")
            .Replace("qu", "kw")
            .Replace("x", "ks");

        var sb = new System.Text.StringBuilder(w.Length);
        char prev = '\0';
        for (int i = 0; i < w.Length; i++)
        {
            char c = w[i];
            char next = i + 1 < w.Length ? w[i + 1] : '\0';
            char mapped;
            switch (c)
            {
                // Vowels only count as a leading "a"; elsewhere they vanish without breaking a
                // run, so "papa" keys as "p".
                case 'a': case 'e': case 'i': case 'o': case 'u': case 'y':
                    mapped = i == 0 ? 'a' : '\0'; break;
                case 'h': mapped = '\0'; break;
                case 'b': mapped = 'p'; break;
                case 'd': mapped = 't'; break;
                case 'g': mapped = 'k'; break;
                case 'c': mapped = next is 'e' or 'i' or 'y' ? 's' : 'k'; break;
                case 'q': mapped = 'k'; break;
                case 'z': mapped = 's'; break;
                case 'v': mapped = 'f'; break;
                default: mapped = char.IsLetter(c) ? c : '\0'; break;
            }
            // A repeat of the previous sound is dropped, also across vowels.
            if (mapped != '\0' && mapped != prev)
            {
                sb.Append(mapped);
                prev = mapped;
            }
        }
        return sb.ToString();
    }

    // A sound key for other languages: vowels are kept, voiced consonants
    // are devoiced and repeated sounds collapse.
    private static string SoundKeyGeneric(string word)
    {
        // Vowels and digits are kept here, unlike in the English key.
        var sb = new System.Text.StringBuilder(word.Length);
        char prev = '\0';
        for (int i = 0; i < word.Length; i++)
        {
            char c = char.ToLowerInvariant(word[i]);
            char next = i + 1 < word.Length ? char.ToLowerInvariant(word[i + 1]) : '\0';
            var mapped = c switch
            {
                'h' => '\0', // silent
                'b' => 'p', // devoiced
                'd' => 't', // devoiced
                'g' => 'k', // devoiced
                'q' => 'k',
                'c' => next == 'e' || next == 'i' || next == 'y' ? 's' : 'k',
                'z' => 's',
                'v' => 'f',
                'y' => 'i',
                _ => char.IsLetterOrDigit(c) ? c : '\0',
            };
            if (mapped != '\0' && mapped != prev)
            {
                sb.Append(mapped);
                prev = mapped;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// "flap" against "flaps" is 1 - 1/5 = 0.8; an empty string against any other scores 0.
    /// </summary>
    public static double LevRatio(string a, string b)
    {
        if (a == b)
            return 1.0;
        if (a.Length == 0 || b.Length == 0)
            return 0.0;

        int dist = Levenshtein(a, b);
        return 1.0 - (double)dist / Math.Max(a.Length, b.Length);
    }

    /// <summary>
    /// Two rows are enough; after the last swap prev holds the final row.
    /// </summary>
    private static int Levenshtein(string a, string b)
    {
        var prev = new int[b.Length + 1];
        var curr = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++)
            prev[j] = j;

        for (int i = 1; i <= a.Length; i++)
        {
            curr[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                curr[j] = Math.Min(Math.Min(curr[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
            }
            (prev, curr) = (curr, prev);
        }
        return prev[b.Length];
    }


    public static string NumberToWords(string digits)
    {
        // More than four digits, or a leading zero, are spelled digit by digit so CollapseNumbers
        // rebuilds them exactly: "0500" becomes "zero five zero zero" and comes back as "0500".
        if (digits.Length > 4 || (digits.Length > 1 && digits[0] == '0'))
            return string.Join(" ", digits.Select(ch => s_units[ch - '0']));

        if (!int.TryParse(digits, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int n))
            return digits;

        // Up to four digits are spelled as one number: "1250" is "one thousand two hundred fifty".
        return IntToWords(n);
    }

    private static string IntToWords(int n)
    {
        if (n < 20) return s_units[n];
        if (n < 100) return s_tens[n / 10] + (n % 10 > 0 ? " " + s_units[n % 10] : "");
        if (n < 1000) return s_units[n / 100] + " hundred" + (n % 100 > 0 ? " " + IntToWords(n % 100) : "");
        // Here n is under 10000, so n / 1000 is a single digit.
        return IntToWords(n / 1000) + " thousand" + (n % 1000 > 0 ? " " + IntToWords(n % 1000) : "");
    }
}
