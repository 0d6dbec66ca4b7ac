/*
 * Manages the language packs that voice commands are read in. It holds a table of language names,
 * seven built-in non-English packs, one JSON file per language in the user's application-data
 * folder, and compiles a pack into a VoiceLang of lookup sets. Current is built lazily from the
 * stored setting and switches when VoiceSettingsStore raises Changed with another code. Use and
 * Reload swap s_code and s_current together under s_lock. LoadPack prefers a custom file, then the
 * built-in pack, then an empty one. SavePack deletes the file instead of writing it when the pack
 * equals the built-in one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;

namespace HangarControl.Services.Voice
{
    public static class VoiceLanguage
    {
        /// <summary>
        /// Module id passed with every warning this class logs, next to the VLNG-W codes.
        /// </summary>
        private const string MODULE_ID = nameof(VoiceLanguage);
        /// <summary>
        /// Read once, when the static fields are initialised; it may be null, so every call site
        /// uses ?. and logging is skipped rather than failing.
        /// </summary>
        private static readonly ILogService? _log = App.Logger;

        /// <summary>
        /// Display names for NameOf and language pickers; it holds 42 entries. English and "auto"
        /// are not in it, because NameOf answers those two codes itself. Only seven of these codes
        /// have a built-in pack (see BuiltIn).
        /// </summary>
        public static readonly (string Name, string Code)[] Languages =
        [
            ("Afrikaans", "af"), ("Arabic", "ar"), ("Bulgarian", "bg"), ("Catalan", "ca"), ("Chinese", "zh"),
            ("Croatian", "hr"), ("Czech", "cs"), ("Danish", "da"), ("Dutch", "nl"), ("Estonian", "et"),
            ("Finnish", "fi"), ("French", "fr"), ("Galician", "gl"), ("German", "de"), ("Greek", "el"),
            ("Hebrew", "he"), ("Hindi", "hi"), ("Hungarian", "hu"), ("Icelandic", "is"), ("Indonesian", "id"),
            ("Italian", "it"), ("Japanese", "ja"), ("Korean", "ko"), ("Latvian", "lv"), ("Lithuanian", "lt"),
            ("Malay", "ms"), ("Norwegian", "no"), ("Persian", "fa"), ("Polish", "pl"), ("Portuguese", "pt"),
            ("Romanian", "ro"), ("Russian", "ru"), ("Serbian", "sr"), ("Slovak", "sk"), ("Slovenian", "sl"),
            ("Spanish", "es"), ("Swedish", "sv"), ("Tagalog", "tl"), ("Thai", "th"), ("Turkish", "tr"),
            ("Ukrainian", "uk"), ("Vietnamese", "vi"),
        ];

        private static readonly JsonSerializerOptions s_json = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        /// <summary>
        /// The user's application-data folder plus HangarControl\VoiceLanguages; it is worked out
        /// again on every access.
        /// </summary>
        public static string Folder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HangarControl", "VoiceLanguages");

        /// <summary>
        /// The code passes through SafeCode first, so the file name can hold only letters, digits
        /// and '-': "de" gives ...\VoiceLanguages\de.json, and "../x" gives x.json.
        /// </summary>
        public static string PathFor(string code) => Path.Combine(Folder, SafeCode(code) + ".json");

        // ---- current language: built once per code ----

        private static readonly object s_lock = new();
        /// <summary>
        /// The normalised code that s_current was built for. It starts empty so that the first Use
        /// call never matches and always loads.
        /// </summary>
        private static string s_code = "";
        /// <summary>
        /// Volatile so that Current can read it without taking the lock; it is written only inside
        /// Load_NoLock while s_lock is held.
        /// </summary>
        private static volatile VoiceLang? s_current;
        /// <summary>
        /// Makes sure the settings-changed handler is attached only once, however many threads
        /// reach Init.
        /// </summary>
        private static bool s_hooked;

        /// <summary>
        /// Fast path: after the first load this is a single volatile read. Until then every caller
        /// goes through Init.
        /// </summary>
        public static VoiceLang Current => s_current ?? Init();

        /// <summary>
        /// Runs only while s_current is still null. Two threads may both get here; the second one's
        /// Use finds s_code already set and returns the same instance.
        /// </summary>
        private static VoiceLang Init()
        {
            lock (s_lock)
            {
                // The flag is set before subscribing, so a subscription that throws is not
                // attempted again on later calls.
                if (!s_hooked)
                {
                    s_hooked = true;
                    // From here on, any settings change passes its language to Use. Use rebuilds
                    // only when the normalised code differs from s_code.
                    try { VoiceSettingsStore.Changed += s => Use(s.Language); } catch { }
                }
            }
            // Used when the settings cannot be loaded.
            var code = "en";
            try { code = VoiceSettingsStore.Load().Language; } catch { }
            // Called outside the lock; Use takes s_lock itself.
            return Use(code);
        }

        /// <summary>Switches language and returns the compiled data. A bad/missing pack
        /// must not take the module down - it falls back with a log line.</summary>
        public static VoiceLang Use(string code)
        {
            // Normalised before the cache check, so " DE " and "de" both hit the cached instance.
            var c = NormalizeCode(code);
            lock (s_lock)
            {
                var cur = s_current;
                // The same code returns the existing instance without reading the file again.
                // Reload is the way to force a rebuild.
                if (cur != null && s_code == c) return cur;
                return Load_NoLock(c);
            }
        }

        /// <summary>Rebuilds from the stored language code.</summary>
        public static void Reload()
        {
            // When nothing is loaded yet, it reads the code from the settings; otherwise it
            // rebuilds the current code, so an edited or deleted pack file takes effect. Unlike
            // Use, it has no cache check.
            lock (s_lock) Load_NoLock(s_current == null ? NormalizeCode(SettingsCode()) : s_code);
        }

        private static string SettingsCode()
        {
            // Any failure while loading the settings counts as English.
            try { return VoiceSettingsStore.Load().Language; } catch { return "en"; }
        }

        /// <summary>Caller holds s_lock. English resolves to the built-in lists (so
        /// behaviour does not depend on a shipped file existing).</summary>
        private static VoiceLang Load_NoLock(string code)
        {
            // A compile failure does not escape from here, so s_code and s_current are always both
            // replaced.
            VoiceLang next;
            // IsEnglish is true for "en" and for "auto", so automatic detection also uses the
            // English lists.
            if (IsEnglish(code))
            {
                // The shared English instance from VoicePhraseMatcher; no pack file is read for
                // English.
                next = VoicePhraseMatcher.EnglishLang;
            }
            else
            {
                try
                {
                    // LoadPack handles a missing or unreadable file itself, so this catch mainly
                    // sees exceptions thrown by Compile.
                    next = Compile(LoadPack(code));
                }
                catch (Exception ex)
                {
                    // A broken pack disables the language features, never the app.
                    _log?.LogWarning(MODULE_ID, "VLNG-W001",
                        $"Language pack for \"{code}\" failed to load, using no pack", ex);
                    // A pack holding only the code compiles to empty sets: the language stays
                    // non-English, but has no numbers, opposites or joiners.
                    next = Compile(new VoiceLanguagePack { Code = code });
                }
            }
            // s_code is written before s_current. Both happen under s_lock, so Use never pairs one
            // code with another language's data.
            s_code = code;
            s_current = next;
            return next;
        }

        public static bool IsEnglish(string code)
        {
            var c = NormalizeCode(code);
            // "auto" counts as English here, although NameOf shows it as "Detect automatically".
            return c == "en" || c == "auto";
        }

        private static string NormalizeCode(string? code)
        {
            // Null, empty or whitespace-only input becomes "en"; anything else is trimmed and
            // lower-cased with invariant rules, so "PT" and " pt " both give "pt".
            return string.IsNullOrWhiteSpace(code) ? "en" : code.Trim().ToLowerInvariant();
        }

        private static string SafeCode(string? code)
        {
            // Keeps only letters, digits and '-' of the normalised code. For example "../x" gives
            // "x" and " PT-br " gives "pt-br".
            var s = new string(NormalizeCode(code).Where(ch => char.IsLetterOrDigit(ch) || ch == '-').ToArray());
            // A code with nothing left, such as "!!", maps to "xx", so the file name is never just
            // ".json". Null or blank input has already become "en".
            return s.Length == 0 ? "xx" : s;
        }

        /// <summary>
        /// Looks the code up in Languages. An unknown code comes back as the normalised code
        /// itself, so NameOf("Xx") returns "xx".
        /// </summary>
        public static string NameOf(string code)
        {
            var c = NormalizeCode(code);
            if (c == "en") return "English";
            if (c == "auto") return "Detect automatically";
            foreach (var (name, lc) in Languages)
            {
                if (lc == c) return name;
            }
            return c;
        }

        /// <summary>
        /// Builds a complete pack just to test for one, because BuiltIn constructs a new pack on
        /// every call.
        /// </summary>
        public static bool HasBuiltIn(string code) => BuiltIn(NormalizeCode(code)) != null;

        public static bool HasCustom(string code)
        {
            // Any exception from the path or file check counts as "no custom file".
            try { return File.Exists(PathFor(NormalizeCode(code))); } catch { return false; }
        }

        // ---- persistence ----

        public static VoiceLanguagePack LoadPack(string code)
        {
            // Lookup order: a custom file in Folder, then the built-in pack, then an empty pack
            // that has only the code and the display name.
            var c = NormalizeCode(code);
            var path = PathFor(c);
            if (File.Exists(path))
            {
                try
                {
                    var p = ReadPackFile(path);
                    // The file name decides which language this is, never the
                    // "Code" value the file contains - a copied file must not
                    // quietly behave as a different language.
                    p.Code = c;
                    // A file that leaves the name out gets the display name from NameOf, for
                    // example "French" for "fr".
                    if (p.Name.Length == 0) p.Name = NameOf(c);
                    return p;
                }
                catch (Exception ex)
                {
                    // An unreadable custom file is not deleted. The built-in pack is used for this
                    // load only, so fixing the file and reloading brings it back.
                    _log?.LogWarning(MODULE_ID, "VLNG-W002",
                        $"Language pack file unreadable, falling back: {path}", ex);
                }
            }
            // The built-in pack comes normalised from BuiltIn. The empty pack is returned as built
            // here; Compile normalises it later.
            return BuiltIn(c) ?? new VoiceLanguagePack { Code = c, Name = NameOf(c) };
        }

        public static VoiceLanguagePack ReadPackFile(string path)
        {
            string json;
            // Retries 0 to 3 sleep for 150 ms after an IOException. On retry 4 the filter is false
            // and the exception escapes, so there are at most five attempts and 600 ms of waiting.
            // Other exception types are not retried.
            for (int retry = 0; ; retry++)
            {
                // The file may still be written by another process when we get to
                // it; an I/O error is retried a few times after a short wait.
                try { json = File.ReadAllText(path); break; }
                catch (IOException) when (retry < 4) { Thread.Sleep(150); }
            }
            // Deserialize returns null for a file that holds the JSON literal null, and that case
            // becomes InvalidDataException. Malformed JSON throws JsonException from Deserialize
            // itself.
            var p = JsonSerializer.Deserialize<VoiceLanguagePack>(json, s_json)
                ?? throw new InvalidDataException("The file is empty.");
            // Normalised right after reading, so callers of ReadPackFile always get a normalised
            // pack.
            p.Normalize();
            return p;
        }

        public static string ToJson(VoiceLanguagePack pack)
        {
            // Normalises the caller's pack in place before serialising, so the pack object itself
            // is changed.
            pack.Normalize();
            return JsonSerializer.Serialize(pack, s_json);
        }

        /// <summary>Pretty-printed JSON is saved as a diff-friendly file of one pack per
        /// language (<c>VoiceLanguages/&lt;code&gt;.json</c>) in the user-data folder. A pack
        /// identical to the built-in one is not saved at all - there is nothing to store.</summary>
        public static void SavePack(VoiceLanguagePack pack)
        {
            // Normalised before the signature comparison and the path lookup, so both see the
            // cleaned values.
            pack.Normalize();
            var path = PathFor(pack.Code);
            var builtIn = BuiltIn(pack.Code);
            // Two packs are the same pack when they hold the same entries; the order
            // entries were typed in does not count.
            if (builtIn != null && Signature(builtIn) == Signature(pack)) { DeleteCustom(pack.Code); return; }
            // Written through AtomicFile, whereas ExportPack writes straight to its target. The
            // current language is not rebuilt here; Reload does that.
            AtomicFile.WriteAllText(path, ToJson(pack));
        }

        /// <summary>An order-insensitive image of the language-carrying content.</summary>
        private static string Signature(VoiceLanguagePack p)
        {
            // Trims, lower-cases, removes duplicates and sorts ordinally. For example " Und ",
            // "und" and "dann" all give "dann,und".
            static string Sorted(IEnumerable<string> items)
                => string.Join(",", items.Select(i => i.Trim().ToLowerInvariant()).Distinct(StringComparer.Ordinal).OrderBy(i => i, StringComparer.Ordinal));

            // Normalises the pack in place, like ToJson does.
            p.Normalize();
            var s = new StringBuilder();
            // Display Name is left out, so a renamed copy of a built-in pack still counts as the
            // same pack. The code and the prompt intro count exactly as written.
            s.Append(p.Code).Append('\n');
            s.Append(p.PromptIntro).Append('\n');
            // Number keys with no entries are skipped, and the rest are sorted by the trimmed key
            // text, so an empty "5" entry equals a missing one.
            foreach (var kv in p.Numbers.Where(kv => kv.Value.Count > 0).OrderBy(kv => kv.Key.Trim(), StringComparer.Ordinal))
                s.Append(kv.Key.Trim()).Append('=').Append(Sorted(kv.Value)).Append(';');
            s.Append('\n');
            foreach (var list in new[] { p.Hundred, p.Thousand, p.NumberJoiners, p.Decimal, p.Minus, p.Joiners, p.Fillers, p.IgnoreWords, p.LeadWords, p.SmallTalk, p.Units })
                s.Append(Sorted(list)).Append('\n');
            // Sorting treats each pair as one item, so "auf/zu" and "zu/auf" are different, but
            // the order of the pairs does not count.
            s.Append(Sorted(p.Opposites.Select(pair => pair[0] + "/" + pair[1]))).Append('\n');
            s.Append(Sorted(p.SoundAlikes.Select(kv => kv.Key + "=" + kv.Value))).Append('\n');
            // Starter keys are compared case-insensitively, but each key's variants stay in their
            // order, because the first variant is the one Starter uses as the phrase.
            foreach (var kv in p.Starter.Where(kv => kv.Value.Count > 0).OrderBy(kv => kv.Key.Trim().ToLowerInvariant(), StringComparer.Ordinal))
                s.Append(kv.Key.Trim().ToLowerInvariant()).Append('=').Append(string.Join("|", kv.Value)).Append(';');
            return s.ToString();
        }

        /// <summary>
        /// Writes plain JSON to any path the caller gives, overwriting an existing file. It does
        /// not compare with the built-in pack.
        /// </summary>
        public static void ExportPack(VoiceLanguagePack pack, string path)
        {
            File.WriteAllText(path, ToJson(pack));
        }

        public static void DeleteCustom(string code)
        {
            // Failures are logged and swallowed, so SavePack's "same as built-in" branch cannot
            // throw from here.
            try
            {
                var path = PathFor(NormalizeCode(code));
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception ex)
            {
                _log?.LogWarning(MODULE_ID, "VLNG-W003", "Could not remove the language pack file", ex);
            }
        }

        // ---- starter-word variants ----

        /// <summary>The starter phrase and its aliases in the current language. When the
        /// language has no variants for <paramref name="phrase"/>, the English phrase and
        /// aliases are returned unchanged.</summary>
        public static (string, string[]) Starter(string phrase, string[] aliases)
        {
            // Reads Current, so the first call may load the language.
            var lang = Current;
            // The map is case-insensitive and keyed by the trimmed phrase. A non-English language
            // with no entry for the phrase gives back the English phrase and aliases.
            if (lang.English || !lang.Starter.TryGetValue(phrase.Trim(), out var variants)
                || variants.Length == 0)
                return (phrase, aliases);

            // The first variant becomes the phrase and the rest become aliases; the English
            // aliases are dropped entirely. Variants ["höhe #", "flughöhe #"] give ("höhe #",
            // ["flughöhe #"]).
            return (variants[0], variants.Skip(1).ToArray());
        }

        /// <summary>The usable variants for <paramref name="english"/>, in the order they
        /// were written: trimmed, non-empty and distinct. When the English phrase holds a
        /// '#' slot, only variants that hold one too are kept.</summary>
        public static List<string> UsableStarter(string english, IEnumerable<string>? variants)
        {
            // A '#' anywhere in the English phrase means a value slot, and a variant without one
            // is dropped.
            bool needsSlot = english.Contains('#');
            // Example: english "altitude #" with variants [" ", "höhe #", "Höhe #", "höhe"] gives
            // ["höhe #"]. The blank is removed, "höhe" has no slot, and the case-insensitive
            // Distinct keeps the first spelling.
            return (variants ?? Array.Empty<string>())
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Select(v => v.Trim())
                .Where(v => !needsSlot || v.Contains('#'))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        // ---- compile: lists -> matcher-friendly sets (English words are folded the
        //      same way the speech is folded, so "áncor" matches "ancor") ----

        internal static VoiceLang Compile(VoiceLanguagePack pack)
        {
            // Flattens every entry into the folded words FoldWords returns, so one entry can add
            // several words to a set.
            static IEnumerable<string> Words(IEnumerable<string> entries)
                => entries.SelectMany(VoicePhraseMatcher.FoldWords);
            static HashSet<string> Set(IEnumerable<string> entries)
                => new(Words(entries), StringComparer.Ordinal);
            // Only the first folded word of an entry counts, or "" when nothing is left after
            // folding.
            static string First(string entry)
            {
                var words = VoicePhraseMatcher.FoldWords(entry);
                return words.FirstOrDefault() ?? "";
            }

            // Normalises the pack before any list is read; this also covers packs that were not
            // loaded through ReadPackFile.
            pack.Normalize();

            // opposites
            var opposites = new List<string[]>();
            var stateWords = new HashSet<string>(StringComparer.Ordinal);
            // Each pair gives two state words. A pair is skipped when either half is empty after
            // folding, or when both halves fold to the same word.
            foreach (var pair in pack.Opposites)
            {
                var a = First(pair[0]);
                var b = First(pair[1]);
                if (a.Length == 0 || b.Length == 0 || a == b) continue;
                opposites.Add(new[] { a, b });
                stateWords.Add(a);
                stateWords.Add(b);
            }

            // hundred/thousand for the pairwise rule
            var hundred = new HashSet<string>(pack.Hundred.Select(First).Where(w => w.Length > 0), StringComparer.Ordinal);
            var thousand = new HashSet<string>(pack.Thousand.Select(First).Where(w => w.Length > 0), StringComparer.Ordinal);

            // numbers: a single word for 100 or 1000 joins the hundred/thousand sets
            var numbers = new Dictionary<string, long>(StringComparer.Ordinal);
            var numberWords = new HashSet<string>(StringComparer.Ordinal);
            var twoMeaningNumbers = new HashSet<string>(StringComparer.Ordinal);
            int maxTokens = 1;
            // Keys must be plain unsigned digits after trimming; NumberStyles.None rejects signs,
            // separators and "1e3". Values above 999999 are skipped.
            foreach (var (key, entries) in pack.Numbers)
            {
                if (!long.TryParse(key.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var value)) continue;
                if (value > 999999) continue;
                foreach (var entry in entries)
                {
                    var words = VoicePhraseMatcher.FoldWords(entry);
                    // An entry that folds to nothing, or to more than six words, is ignored, so
                    // MaxNumberWords never exceeds 6.
                    if (words.Count == 0 || words.Count > 6) continue;
                    // A one-word entry for 100 or 1000 goes only to hundred or thousand, not to
                    // numbers. A multi-word entry for those values still goes into numbers.
                    if (words.Count == 1 && value == 100) { hundred.Add(words[0]); continue; }
                    if (words.Count == 1 && value == 1000) { thousand.Add(words[0]); continue; }
                    // The key is the folded words joined by single spaces. When two values share a
                    // key, the later one wins: "quatre vingt" appears only under 80 and stays 80.
                    numbers[string.Join(" ", words)] = value;
                    maxTokens = Math.Max(maxTokens, words.Count);
                    foreach (var w in words) numberWords.Add(w);
                    // Single-word numbers other than zero are candidates for a second meaning. At
                    // the end only those that are also state words are kept, for example German
                    // "ein", which is both 1 and the "on" half of "ein/aus".
                    if (words.Count == 1 && value > 0) twoMeaningNumbers.Add(words[0]);
                }
            }

            var joiners = Set(pack.NumberJoiners);
            var decimalWords = Set(pack.Decimal);
            var minusWords = Set(pack.Minus);
            // structure words read as numeric inside a number phrase
            numberWords.UnionWith(hundred);
            numberWords.UnionWith(thousand);
            numberWords.UnionWith(decimalWords);
            numberWords.UnionWith(minusWords);

            // every single-word number plus the structure words, longest first
            var compoundParts = new[] { twoMeaningNumbers, hundred, thousand, joiners }
                .SelectMany(s => s)
                .Where(p => p.Length >= 2)
                .Distinct(StringComparer.Ordinal)
                .OrderByDescending(p => p.Length)
                .ToArray();

            // sound-alikes
            var soundAlikes = new Dictionary<string, string>(StringComparer.Ordinal);
            // Only single-word to single-word pairs are kept, compared after folding; a pair that
            // folds to the same word is dropped. When two sources fold to the same word, the later
            // pair wins.
            foreach (var (from, to) in pack.SoundAlikes)
            {
                var a = VoicePhraseMatcher.FoldWords(from ?? "");
                var b = VoicePhraseMatcher.FoldWords(to ?? "");
                if (a.Count == 1 && b.Count == 1 && a[0] != b[0]) soundAlikes[a[0]] = b[0];
            }

            // starter-word variants, keyed by the English phrase. A phrase with no
            // usable variant is not in the map, so Starter() falls back to English.
            var starter = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            // UsableStarter drops blank variants and variants without a required '#'. A key left
            // with nothing usable is not added.
            foreach (var (key, variants) in pack.Starter)
            {
                var usable = UsableStarter(key, variants);
                // Keyed by the trimmed phrase in an OrdinalIgnoreCase map; Starter also trims
                // before its lookup.
                if (usable.Count > 0) starter[key.Trim()] = usable.ToArray();
            }

            // Every pack compiled here is marked non-English, including a pack whose code is "en".
            // Load_NoLock sends English to EnglishLang before it gets here.
            return new VoiceLang
            {
                Code = pack.Code,
                English = false,
                PromptIntro = pack.PromptIntro,
                Fillers = Set(pack.Fillers),
                Stopwords = Set(pack.IgnoreWords),
                Opposites = opposites.ToArray(),
                StateWords = stateWords,
                LeadVerbs = Set(pack.LeadWords),
                SmallTalk = Set(pack.SmallTalk),
                UnitWords = Set(pack.Units),
                NumberWords = numberWords,
                SoundAlikes = soundAlikes,
                Separators = BuildSeparators(pack.Joiners),
                Numbers = numbers,
                MaxNumberWords = maxTokens,
                Hundred = hundred,
                Thousand = thousand,
                NumberJoiners = joiners,
                DecimalWords = decimalWords,
                MinusWords = minusWords,
                TwoMeaningNumbers = new HashSet<string>(twoMeaningNumbers.Where(stateWords.Contains), StringComparer.Ordinal),
                CompoundParts = compoundParts,
                Starter = starter,
            };
        }

        // Punctuation and the joiner phrases are combined into one alternation.
        private static Regex BuildSeparators(IEnumerable<string> joiners)
        {
            // Ordinal set, so the raw text and its folded form are stored only once when they are
            // equal.
            var alternatives = new HashSet<string>(StringComparer.Ordinal);
            foreach (var joiner in joiners)
            {
                // Collapses each run of whitespace to a single space, so "und   dann" and "und
                // dann" give the same alternative.
                var raw = System.Text.RegularExpressions.Regex.Replace(joiner.Trim().ToLowerInvariant(), @"\s+", " ");
                if (raw.Length > 0) alternatives.Add(raw);
                // The folded form is added too, so an accented joiner matches speech in either
                // spelling.
                var folded = string.Join(" ", VoicePhraseMatcher.FoldWords(joiner));
                if (folded.Length > 0) alternatives.Add(folded);
            }
            // a comma or dot between two digits ("1,013", "3.5") is a decimal or
            // thousands mark and does not split.
            var pattern =
                @"[;!?。！？；]+" +
                @"|(?<!\d)[,.，、]" +
                @"|[,.，、](?!\d)";
            // With no joiners only punctuation splits, and the \b alternation is not added at all.
            if (alternatives.Count > 0)
            {
                // Longest first, so "und dann" is tried before "und". Escaped spaces become \s+,
                // so "und dann" becomes und\s+dann and matches any run of whitespace.
                var byLength = string.Join("|", alternatives.OrderByDescending(a => a.Length)
                    .Select(a => System.Text.RegularExpressions.Regex.Escape(a).Replace(@"\ ", @"\s+")));
                pattern += @"|\b(?:" + byLength + @")\b";
            }
            // Compiled once for each language switch, because Compile runs only when the language
            // is loaded.
            return new Regex(pattern, RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        // ---- built-ins (every list, every key the pack format has) ----

        public static VoiceLanguagePack? BuiltIn(string code)
        {
            // Each call builds a new pack, so callers may change the result without affecting
            // later calls. Only these seven codes have built-in packs.
            var p = NormalizeCode(code) switch
            {
                "de" => German(),
                "fr" => French(),
                "es" => Spanish(),
                "it" => Italian(),
                "pt" => Portuguese(),
                "nl" => Dutch(),
                "pl" => Polish(),
                _ => null
            };
            if (p != null) p.Normalize();
            return p;
        }

        /// <summary>
        /// Splits on commas, trims, and drops empty items: "a, b,, c" gives [a, b, c]. An item can
        /// therefore never contain a comma.
        /// </summary>
        private static List<string> L(string commaList)
            => commaList.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

        // Pairs are written "a/b" and separated by commas; an item that does not
        // have exactly two halves is skipped.
        private static List<List<string>> Pairs(string list)
            => list.Split(',')
                .Select(p => p.Split('/').Select(s => s.Trim()).Where(s => s.Length > 0).ToList())
                .Where(p => p.Count == 2)
                .ToList();

        /// <summary>
        /// Parses "key=v1|v2, ...": "1=eins|ein" gives "1" → [eins, ein]. An item without '=' or
        /// starting with '=' is skipped. Keys stay text; Compile parses them.
        /// </summary>
        private static Dictionary<string, List<string>> Nums(string list)
        {
            var dict = new Dictionary<string, List<string>>();
            // A repeated key adds to the earlier entries rather than replacing them.
            foreach (var item in list.Split(','))
            {
                var idx = item.IndexOf('=');
                if (idx <= 0) continue;
                var key = item.Substring(0, idx).Trim();
                var variants = item.Substring(idx + 1).Split('|').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
                if (!dict.TryGetValue(key, out var existing)) dict[key] = existing = new List<string>();
                existing.AddRange(variants);
            }
            return dict;
        }

        /// <summary>
        /// Appends one more spoken form under the invariant decimal key, creating the list the
        /// first time. It is used for number forms that are generated in a loop.
        /// </summary>
        private static void AddNumber(VoiceLanguagePack p, int value, string way)
        {
            var key = value.ToString(CultureInfo.InvariantCulture);
            if (!p.Numbers.TryGetValue(key, out var list)) p.Numbers[key] = list = new List<string>();
            list.Add(way);
        }

        /// <summary>
        /// No number forms are generated for German, so a compound number phrase is made only from
        /// the listed words, the joiner "und" and the hundred and thousand words.
        /// </summary>
        private static VoiceLanguagePack German()
        {
            return new VoiceLanguagePack
            {
                Code = "de", Name = "German",
                PromptIntro = "Sprachbefehle im Cockpit eines Flugsimulators:",
                Numbers = Nums("0=null, 1=eins|ein, 2=zwei|zwo, 3=drei, 4=vier, 5=fünf, 6=sechs, 7=sieben, 8=acht, 9=neun, 10=zehn, 11=elf, 12=zwölf, 13=dreizehn, 14=vierzehn, 15=fünfzehn, 16=sechzehn, 17=siebzehn, 18=achtzehn, 19=neunzehn, 20=zwanzig, 30=dreißig, 40=vierzig, 50=fünfzig, 60=sechzig, 70=siebzig, 80=achtzig, 90=neunzig"),
                Hundred = L("hundert"), Thousand = L("tausend"), NumberJoiners = L("und"),
                Decimal = L("komma, punkt, dezimal"), Minus = L("minus, negativ"),
                Opposites = Pairs("an/aus, ein/aus, auf/zu, auf/ab, hoch/runter, rauf/runter, hoch/tief, oben/unten, links/rechts, öffnen/schließen, offen/geschlossen, ausfahren/einfahren, ausgefahren/eingefahren, einschalten/ausschalten, aktivieren/deaktivieren, erhöhen/verringern, mehr/weniger, plus/minus, start/stopp, starten/stoppen, nächste/vorherige, vor/zurück, vorwärts/rückwärts, schneller/langsamer, verbinden/trennen, scharf/unscharf, on/off"),
                Joiners = L("und dann, und danach, und, dann, danach, anschließend, außerdem"),
                Fillers = L("äh, ähm, öh, öhm, eh, ehm, hm, hmm, mhm"),
                IgnoreWords = L("der, die, das, den, dem, bitte, jetzt, mal, und, okay, ok, hey"),
                LeadWords = L("schalte, schalt, mach, mache, stelle, stell, setze, setz"),
                SmallTalk = L("danke, schön, ja, gut, super, also, so, alles, klar"),
                Units = L("fuß, knoten, grad, minute, pro, meter, hektopascal, megahertz, kilohertz, zoll, prozent"),
            };
        }

        private static VoiceLanguagePack French()
        {
            // French counts in 20s for 70 - 99 (soixante-dix, quatre-vingts, quatre-vingt-dix).
            // Both forms are added so spoken digits convert either way.
            var p = new VoiceLanguagePack
            {
                Code = "fr", Name = "French",
                PromptIntro = "Commandes vocales pour le cockpit d'un simulateur de vol :",
                Numbers = Nums("0=zéro, 1=un|unité, 2=deux, 3=trois, 4=quatre, 5=cinq, 6=six, 7=sept, 8=huit, 9=neuf, 10=dix, 11=onze, 12=douze, 13=treize, 14=quatorze, 15=quinze, 16=seize, 17=dix sept, 18=dix huit, 19=dix neuf, 20=vingt, 30=trente, 40=quarante, 50=cinquante, 60=soixante, 70=septante|soixante dix, 80=huitante|octante|quatre vingt|quatre vingts, 90=nonante|quatre vingt dix, 71=soixante et onze|soixante onze, 81=quatre vingt un, 91=quatre vingt onze"),
                Hundred = L("cent, cents"), Thousand = L("mille"), NumberJoiners = L("et"),
                Decimal = L("virgule, point, décimale"), Minus = L("moins"),
                Opposites = Pairs("marche/arrêt, allumer/éteindre, allume/éteins, allumé/éteint, allumés/éteints, allumée/éteinte, allumées/éteintes, ouvrir/fermer, ouvre/ferme, ouvert/fermé, ouverts/fermés, haut/bas, monter/descendre, monte/descends, gauche/droite, sortir/rentrer, sors/rentre, sorti/rentré, sortis/rentrés, activer/désactiver, active/désactive, augmenter/diminuer, augmente/diminue, plus/moins, démarrer/arrêter, démarre/arrête, suivant/précédent, avant/arrière, engager/désengager, connecter/déconnecter, armer/désarmer, on/off"),
                Joiners = L("et puis, et ensuite, et, puis, ensuite, aussi"),
                Fillers = L("euh, heu, euhm, hum, hein, ben, bah, hmm, mmh"),
                IgnoreWords = L("le, la, les, du, de, des, au, aux, s'il, vous, te, plaît, maintenant, et, ok, okay, hé"),
                LeadWords = L("mets, mettre, met, passe"),
                SmallTalk = L("merci, oui, bon, bien, alors, voilà, d'accord, allez"),
                Units = L("pieds, pied, noeuds, nœuds, degrés, degré, minute, par, hectopascals, hectopascal, mégahertz, kilohertz, pouces, pourcent"),
            };
            // Index u holds the word for u; index 0 is empty and unused. Index 17 to 19 hold
            // two-word forms.
            string[] units = { "", "un", "deux", "trois", "quatre", "cinq", "six", "sept", "huit", "neuf", "dix", "onze", "douze", "treize", "quatorze", "quinze", "seize", "dix sept", "dix huit", "dix neuf" };
            // 72 to 79 as "soixante" plus 12 to 19: u = 12 gives 72 "soixante douze", and u = 17
            // gives 77 "soixante dix sept".
            for (int u = 12; u <= 19; u++) AddNumber(p, 60 + u, "soixante " + units[u]);
            // 82 to 89 as "quatre vingt deux" to "quatre vingt neuf". 81 and 91 are already in the
            // Nums list.
            for (int u = 2; u <= 9; u++) AddNumber(p, 80 + u, "quatre vingt " + units[u]);
            // 92 to 99: u = 12 gives 92 "quatre vingt douze", and u = 19 gives 99 "quatre vingt
            // dix neuf".
            for (int u = 12; u <= 19; u++) AddNumber(p, 80 + u, "quatre vingt " + units[u]);
            return p;
        }

        private static VoiceLanguagePack Spanish()
        {
            // Spanish lists 21 to 29 and 200 to 900 as single words, so Compile puts them in
            // numbers and in the two-meaning candidates rather than building them from parts.
            return new VoiceLanguagePack
            {
                Code = "es", Name = "Spanish",
                PromptIntro = "Comandos de voz para la cabina de un simulador de vuelo:",
                Numbers = Nums("0=cero, 1=uno, 2=dos, 3=tres, 4=cuatro, 5=cinco, 6=seis, 7=siete, 8=ocho, 9=nueve, 10=diez, 11=once, 12=doce, 13=trece, 14=catorce, 15=quince, 16=dieciséis, 17=diecisiete, 18=dieciocho, 19=diecinueve, 20=veinte, 21=veintiuno|veintiún|veintiuna, 22=veintidós, 23=veintitrés, 24=veinticuatro, 25=veinticinco, 26=veintiséis, 27=veintisiete, 28=veintiocho, 29=veintinueve, 30=treinta, 40=cuarenta, 50=cincuenta, 60=sesenta, 70=setenta, 80=ochenta, 90=noventa, 200=doscientos|doscientas, 300=trescientos|trescientas, 400=cuatrocientos|cuatrocientas, 500=quinientos|quinientas, 600=seiscientos|seiscientas, 700=setecientos|setecientas, 800=ochocientos|ochocientas, 900=novecientos|novecientas"),
                Hundred = L("cien, ciento"), Thousand = L("mil"), NumberJoiners = L("y"),
                Decimal = L("coma, punto, decimal"), Minus = L("menos, negativo"),
                Opposites = Pairs("encender/apagar, enciende/apaga, encendido/apagado, encendida/apagada, encendidos/apagados, encendidas/apagadas, activar/desactivar, activa/desactiva, abrir/cerrar, abre/cierra, abierto/cerrado, arriba/abajo, subir/bajar, sube/baja, izquierda/derecha, izquierdo/derecho, extender/retraer, extiende/retrae, aumentar/disminuir, aumenta/disminuye, más/menos, iniciar/detener, inicia/detén, siguiente/anterior, adelante/atrás, armar/desarmar, conectar/desconectar, conecta/desconecta, dentro/fuera, on/off"),
                Joiners = L("y luego, y después, y, luego, después, también"),
                Fillers = L("eh, em, ehm, eeh, mmm, mm, ah"),
                IgnoreWords = L("el, la, los, las, por, favor, ahora, de, del, al, y, ok, okay, oye"),
                LeadWords = L("pon, poner, ponga, pone"),
                SmallTalk = L("gracias, sí, vale, bueno, bien, pues, venga"),
                Units = L("pies, pie, nudos, nudo, grados, grado, minuto, por, hectopascales, megahercios, kilohercios, pulgadas"),
            };
        }

        private static VoiceLanguagePack Italian()
        {
            var p = new VoiceLanguagePack
            {
                Code = "it", Name = "Italian",
                PromptIntro = "Comandi vocali per la cabina di un simulatore di volo:",
                Numbers = Nums("0=zero, 1=uno, 2=due, 3=tre, 4=quattro, 5=cinque, 6=sei, 7=sette, 8=otto, 9=nove, 10=dieci, 11=undici, 12=dodici, 13=tredici, 14=quattordici, 15=quindici, 16=sedici, 17=diciassette, 18=diciotto, 19=diciannove, 20=venti, 30=trenta, 40=quaranta, 50=cinquanta, 60=sessanta, 70=settanta, 80=ottanta, 90=novanta"),
                Hundred = L("cento"), Thousand = L("mille, mila"), NumberJoiners = L("e"),
                Decimal = L("virgola, punto, decimale"), Minus = L("meno"),
                Opposites = Pairs("acceso/spento, accesa/spenta, accesi/spenti, accese/spente, accendi/spegni, accendere/spegnere, attiva/disattiva, attivare/disattivare, apri/chiudi, aprire/chiudere, aperto/chiuso, su/giù, sopra/sotto, alto/basso, sali/scendi, sinistra/destra, sinistro/destro, estendi/retrai, fuori/dentro, aumenta/diminuisci, aumentare/diminuire, più/meno, avvia/ferma, avviare/fermare, successivo/precedente, avanti/indietro, arma/disarma, inserisci/disinserisci, collega/scollega, on/off"),
                Joiners = L("e poi, e dopo, e, poi, dopo, anche, quindi"),
                Fillers = L("ehm, eh, ehh, mmm, mm, uhm, ah"),
                IgnoreWords = L("il, lo, la, gli, le, per, favore, adesso, ora, di, del, della, e, ok, okay, ehi"),
                LeadWords = L("metti, mettere, imposta"),
                SmallTalk = L("grazie, sì, bene, allora, dai, vai, ecco, prego"),
                Units = L("piedi, piede, nodi, nodo, gradi, grado, minuto, al, per, ettopascal, megahertz, kilohertz, pollici"),
            };
            // Tens from 20 to 90; index t stands for (t + 2) * 10.
            string[] tens = { "venti", "trenta", "quaranta", "cinquanta", "sessanta", "settanta", "ottanta", "novanta" };
            string[] digits = { "", "uno", "due", "tre", "quattro", "cinque", "sei", "sette", "otto", "nove" };
            // Generates 21 to 99 apart from the round tens. Before "uno" and "otto" the tens word
            // loses its last vowel: t = 0, d = 1 gives 21 "ventuno", and t = 0, d = 8 gives 28
            // "ventotto". Every other digit is simply appended: 23 "ventitre".
            for (int t = 0; t < tens.Length; t++)
                for (int d = 1; d <= 9; d++)
                    AddNumber(p, (t + 2) * 10 + d, (d == 1 || d == 8 ? tens[t].Substring(0, tens[t].Length - 1) : tens[t]) + digits[d]);
            return p;
        }

        private static VoiceLanguagePack Portuguese()
        {
            // Portuguese lists two spoken forms for some values, such as the masculine and
            // feminine forms for 2 and for 200 to 900. Each form is stored under the same key.
            return new VoiceLanguagePack
            {
                Code = "pt", Name = "Portuguese",
                PromptIntro = "Comandos de voz para a cabine de um simulador de voo:",
                Numbers = Nums("0=zero, 1=um|uno, 2=dois|duas, 3=três, 4=quatro, 5=cinco, 6=seis|meia, 7=sete, 8=oito, 9=nove, 10=dez, 11=onze, 12=doze, 13=treze, 14=catorze|quatorze, 15=quinze, 16=dezesseis|dezasseis, 17=dezessete|dezassete, 18=dezoito, 19=dezenove|dezanove, 20=vinte, 30=trinta, 40=quarenta, 50=cinquenta, 60=sessenta, 70=setenta, 80=oitenta, 90=noventa, 200=duzentos|duzentas, 300=trezentos|trezentas, 400=quatrocentos|quatrocentas, 500=quinhentos|quinhentas, 600=seiscentos|seiscentas, 700=setecentos|setecentas, 800=oitocentos|oitocentas, 900=novecentos|novecentas"),
                Hundred = L("cem, cento"), Thousand = L("mil"), NumberJoiners = L("e"),
                Decimal = L("vírgula, ponto, decimal"), Minus = L("menos, negativo"),
                Opposites = Pairs("ligar/desligar, liga/desliga, ligado/desligado, ligada/desligada, ligados/desligados, ligadas/desligadas, ativar/desativar, ativa/desativa, abrir/fechar, abre/fecha, aberto/fechado, cima/baixo, subir/descer, sobe/desce, esquerda/direita, esquerdo/direito, estender/recolher, estende/recolhe, aumentar/diminuir, aumenta/diminui, mais/menos, iniciar/parar, próximo/anterior, frente/trás, armar/desarmar, arma/desarma, conectar/desconectar, conecta/desconecta, dentro/fora, on/off"),
                Joiners = L("e depois, e então, e, depois, então, também"),
                Fillers = L("hum, hmm, ahn, eh, ehm, mmm, ah"),
                IgnoreWords = L("o, a, os, as, por, favor, agora, de, do, da, dos, das, e, ok, okay, ei"),
                LeadWords = L("coloca, colocar, coloque, põe"),
                SmallTalk = L("obrigado, obrigada, sim, bom, bem, valeu, beleza"),
                Units = L("pés, pé, nós, nó, graus, grau, minuto, por, hectopascais, megahertz, quilohertz, polegadas"),
            };
        }

        private static VoiceLanguagePack Polish()
        {
            // Polish lists three thousand words, because the word changes form with the number in
            // front of it. Each of the three folds into the thousand set.
            return new VoiceLanguagePack
            {
                Code = "pl", Name = "Polish",
                PromptIntro = "Polecenia głosowe w kokpicie symulatora lotu:",
                Numbers = Nums("0=zero, 1=jeden|jedna|jedno, 2=dwa|dwie, 3=trzy, 4=cztery, 5=pięć, 6=sześć, 7=siedem, 8=osiem, 9=dziewięć, 10=dziesięć, 11=jedenaście, 12=dwanaście, 13=trzynaście, 14=czternaście, 15=piętnaście, 16=szesnaście, 17=siedemnaście, 18=osiemnaście, 19=dziewiętnaście, 20=dwadzieścia, 30=trzydzieści, 40=czterdzieści, 50=pięćdziesiąt, 60=sześćdziesiąt, 70=siedemdziesiąt, 80=osiemdziesiąt, 90=dziewięćdziesiąt, 200=dwieście, 300=trzysta, 400=czterysta, 500=pięćset, 600=sześćset, 700=siedemset, 800=osiemset, 900=dziewięćset"),
                Hundred = L("sto"), Thousand = L("tysiąc, tysiące, tysięcy"),
                Decimal = L("przecinek, kropka, decimal"), Minus = L("minus"),
                Opposites = Pairs("włącz/wyłącz, włączyć/wyłączyć, włączone/wyłączone, włączony/wyłączony, włączona/wyłączona, otwórz/zamknij, otworzyć/zamknąć, otwarte/zamknięte, góra/dół, górę/dół, lewo/prawo, lewy/prawy, lewa/prawa, wypuść/schowaj, wysuń/schowaj, wypuszczone/schowane, zwiększ/zmniejsz, więcej/mniej, plus/minus, uruchom/zatrzymaj, następny/poprzedni, naprzód/wstecz, aktywuj/dezaktywuj, uzbrój/rozbrój, połącz/rozłącz, on/off"),
                Joiners = L("i potem, a potem, i następnie, i, potem, następnie, oraz, także"),
                Fillers = L("yy, yyy, ee, eee, eh, hm, hmm, mmm"),
                IgnoreWords = L("proszę, teraz, i, to, no, ok, okej, hej"),
                LeadWords = L("ustaw, daj, zrób"),
                SmallTalk = L("dziękuję, dzięki, tak, dobra, dobrze, super"),
                Units = L("stóp, stopy, stopa, węzłów, węzły, węzeł, stopni, stopnie, stopień, minutę, na, hektopaskali, megaherców, kiloherców, cali, procent"),
            };
        }

        private static VoiceLanguagePack Dutch()
        {
            // Dutch puts "min" in both Minus and the "plus/min" opposite, so after compiling the
            // word is both a minus word and a state word.
            return new VoiceLanguagePack
            {
                Code = "nl", Name = "Dutch",
                PromptIntro = "Spraakopdrachten voor de cockpit van een vluchtsimulator:",
                Numbers = Nums("0=nul, 1=een|één, 2=twee, 3=drie, 4=vier, 5=vijf, 6=zes, 7=zeven, 8=acht, 9=negen, 10=tien, 11=elf, 12=twaalf, 13=dertien, 14=veertien, 15=vijftien, 16=zestien, 17=zeventien, 18=achttien, 19=negentien, 20=twintig, 30=dertig, 40=veertig, 50=vijftig, 60=zestig, 70=zeventig, 80=tachtig, 90=negentig"),
                Hundred = L("honderd"), Thousand = L("duizend"), NumberJoiners = L("en"),
                Decimal = L("komma, punt, decimaal"), Minus = L("min, minus, negatief"),
                Opposites = Pairs("aan/uit, in/uit, op/neer, omhoog/omlaag, open/dicht, open/gesloten, openen/sluiten, links/rechts, uitklappen/inklappen, verhogen/verlagen, meer/minder, plus/min, start/stop, starten/stoppen, volgende/vorige, vooruit/achteruit, activeren/deactiveren, inschakelen/uitschakelen, hoog/laag, sneller/langzamer, verbinden/verbreken, on/off"),
                Joiners = L("en dan, en daarna, en, dan, daarna, ook, vervolgens"),
                Fillers = L("eh, ehm, uh, uhm, hm, hmm, euh"),
                IgnoreWords = L("de, het, alsjeblieft, alstublieft, nu, even, en, ok, oké, hé, hey"),
                LeadWords = L("zet, doe, schakel, maak"),
                SmallTalk = L("dank, bedankt, je, ja, goed, prima, zo"),
                Units = L("voet, knopen, knoop, graden, graad, minuut, per, hectopascal, megahertz, kilohertz, inch, procent"),
            };
        }
    }
}
