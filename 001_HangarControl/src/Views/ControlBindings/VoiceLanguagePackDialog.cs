using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using HangarControl.Helpers;
using HangarControl.Services.Voice;
using Microsoft.Win32;

namespace HangarControl.Views.ControlBindings
{
    // One language pack, open for the pilot to read and change, to export, or to import.
    //
    // A pack is a list of words and their spelled out numbers, and that is the whole of how voice commands
    // work in a language HangarControl has never heard of. This window puts that list in front of the
    // pilot. A pilot fixes a word they know is missing, shares a pack someone else wrote for their
    // language, or hands theirs over, and never needs HangarControl spelled in their own tongue to do it.
    //
    // Save writes the pack and hands it to the recogniser at once, so "Try it" tests what is on screen,
    // Cancel puts back what was there before it opened, and Export writes one file a pilot can send on.
    public sealed class VoiceLanguagePackDialog : Window
    {
        private const string MODULE_ID = "VoiceLanguagePackDialog";

        private static Brush Accent => ThemePalette.Bg(192, 64, 0);

        /// <summary>
        /// These strings are the exact keys looked up in the pack's Numbers map, and their order is
        /// the order the boxes appear. Twenty-eight entries: 0 to 20, then the tens to 90.
        /// </summary>
        private static readonly string[] s_baseNumbers =
            "0,1,2,3,4,5,6,7,8,9,10,11,12,13,14,15,16,17,18,19,20,30,40,50,60,70,80,90".Split(',');

        // The pack being edited, as the editor knows it. A language that already has its own file sends
        // that file back unchanged when the pilot cancels, and one that does not is removed again, so the
        // window reproduces what was on disk rather than whatever the pack came out as on screen.
        private readonly string _code;
        private readonly string _name;
        private readonly VoiceLanguagePack _originalOwn;
        /// <summary>
        /// Set once a Write has put the pack on disk, whether from Save or from Try. The Closed handler
        /// relies on it to know whether disk needs putting back.
        /// </summary>
        private bool _wrote;

        /// <summary>
        /// Changed stays true once any write succeeds, even one a cancel later puts back. Saved is
        /// set only by the Save button.
        /// </summary>
        public bool Changed { get; private set; }
        public bool Saved { get; private set; }

        // One box per number, in the order they are said out loud.
        private readonly List<(string Value, TextBox Box)> _numberBoxes = new List<(string, TextBox)>();

        // One box per starter command, keyed by that command's description.
        private readonly List<(string Description, TextBox Box)> _starterBoxes =
            new List<(string, TextBox)>();

        // Starter alternatives for commands this language does not list by hand, kept so saving here does
        // not throw away a pack that was committed to disk under a command these boxes do not carry.
        private Dictionary<string, List<string>> _otherStarter =
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        // One button and its panel per section.
        private readonly List<(Button Tab, FrameworkElement Panel)> _sections =
            new List<(Button, FrameworkElement)>();

        private readonly TextBox _hundred;
        private readonly TextBox _thousand;
        private readonly TextBox _numberJoiners;
        private readonly TextBox _decimal;
        private readonly TextBox _minus;
        private readonly TextBox _otherNumbers;
        private readonly TextBox _opposites;
        private readonly TextBox _joiners;
        private readonly TextBox _leadWords;
        private readonly TextBox _fillers;
        private readonly TextBox _ignore;
        private readonly TextBox _smallTalk;
        private readonly TextBox _units;
        private readonly TextBox _soundAlikes;
        private readonly TextBox _promptIntro;
        private readonly TextBox _tryBox;
        private readonly TextBlock _tryResult;
        private readonly TextBlock _status;

        public VoiceLanguagePackDialog(
            string code,
            IReadOnlyList<(string section, string description)> starterPhrases,
            bool startOnStarter)
        {
            // A null code becomes an empty one. It is trimmed and lower-cased once here, so every
            // later file and language lookup uses the same form.
            _code = (code ?? "").Trim().ToLowerInvariant();
            _name = VoiceLanguage.NameOf(_code);
            // Taken before anything is written, so PutBack can restore the file as it was when the
            // window opened. Null means no custom file existed then, and a cancel deletes the one
            // written since.
            _originalOwn = VoiceLanguage.HasCustom(_code) ? VoiceLanguage.LoadPack(_code) : null;

            Title = "Language pack";
            Width = 780;
            Height = 760;
            MinWidth = 620;
            MinHeight = 520;
            ResizeMode = ResizeMode.CanResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;

            SetResourceReference(BackgroundProperty, "App.SurfaceBrush");
            if (Application.Current.TryFindResource("App.ChromeDialogStyle") is Style chrome)
                Style = chrome;

            // ---- Page ---------------------------------------------------------------

            var page = new DockPanel { Margin = new Thickness(20) };

            var head = new StackPanel();
            DockPanel.SetDock(head, Dock.Top);
            head.Children.Add(Text(_name + " language pack", 18, FontWeights.SemiBold));
            head.Children.Add(SecondaryText(
                "Type the words you use in " + _name + ". Every box is optional: the more you fill in, " +
                "the more forgiving voice gets. Put a comma between words when there's more than one. " +
                "Click Export to share your pack, Import to use someone else's."));

            var tabs = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            head.Children.Add(tabs);
            page.Children.Add(head);

            // Footer: the try it line, the words it can say next and save. Docked first so the section
            // list below fills the rest.
            var foot = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            DockPanel.SetDock(foot, Dock.Bottom);

            foot.Children.Add(FieldLabel("Try it: type something the way you'd say it, numbers as words"));

            var tryRow = new Grid();
            tryRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            tryRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _tryBox = MakeBox();
            // Marked handled so Return goes no further than running the try.
            _tryBox.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Return) { TryIt(); e.Handled = true; } };
            Grid.SetColumn(_tryBox, 0);
            tryRow.Children.Add(_tryBox);
            var tryButton = MakeButton("Try", primary: false);
            tryButton.Margin = new Thickness(6, 0, 0, 0);
            tryButton.Click += (_, _) => TryIt();
            Grid.SetColumn(tryButton, 1);
            tryRow.Children.Add(tryButton);
            foot.Children.Add(tryRow);

            _tryResult = Text("", 14, FontWeights.SemiBold);
            _tryResult.Margin = new Thickness(0, 6, 0, 0);
            _tryResult.Visibility = Visibility.Collapsed;
            foot.Children.Add(_tryResult);

            _status = SecondaryText("");
            _status.Margin = new Thickness(0, 6, 0, 0);
            _status.Visibility = Visibility.Collapsed;
            foot.Children.Add(_status);

            var buttons = new Grid { Margin = new Thickness(0, 14, 0, 0) };
            buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var left = new StackPanel { Orientation = Orientation.Horizontal };

            var importButton = MakeButton("Import...", false);
            importButton.ToolTip = "Load a language pack file someone shared with you.";
            importButton.Click += (_, _) => Import();
            left.Children.Add(importButton);

            var exportButton = MakeButton("Export...", false);
            exportButton.Margin = new Thickness(8, 0, 0, 0);
            exportButton.ToolTip = "Save what's in this window as one file you can share with other pilots.";
            exportButton.Click += (_, _) => Export();
            left.Children.Add(exportButton);

            // The label follows the same test Reset uses: with built-in words it restores them,
            // without them it empties the boxes.
            var resetButton = MakeButton(VoiceLanguage.HasBuiltIn(_code) ? "Reset words" : "Clear words", false);
            resetButton.Margin = new Thickness(8, 0, 0, 0);
            resetButton.Click += (_, _) => Reset();
            left.Children.Add(resetButton);

            Grid.SetColumn(left, 0);
            buttons.Children.Add(left);

            var right = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var cancel = MakeButton("Cancel", false);
            // IsCancel makes Escape press this button. The title bar close goes through the same
            // Closed handler, so any close without Save undoes earlier writes.
            cancel.IsCancel = true;
            cancel.Click += (_, _) => Close();
            right.Children.Add(cancel);

            var save = MakeButton("Save", primary: true);
            save.Margin = new Thickness(8, 0, 0, 0);
            // Saved is set before Close so the Closed handler sees it and keeps what was written.
            // A failed Write leaves the window open with its status message.
            save.Click += (_, _) => { if (Write()) { Saved = true; Close(); } };
            right.Children.Add(save);
            Grid.SetColumn(right, 1);
            buttons.Children.Add(right);
            foot.Children.Add(buttons);

            page.Children.Add(foot);

            // ---- Sections ------------------------------------------------------------
            //
            // Four sections, shown one at a time, because twenty-eight numbers and a dozen word lists cannot
            // sit on a single screen and must not need a long page to scroll. Every box still fills completely
            // from this size up, and a narrower window scrolls rather than squeezing a box to nothing.

            var body = new Grid();

            // Numbers.
            var numbers = new StackPanel();
            numbers.Children.Add(SecondaryText(
                "How you say each number. This is what lets you say a heading, an altitude or a frequency " +
                "out loud. If a number has more than one way of saying it, put a comma between them."));
            var grid = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            foreach (var n in s_baseNumbers)
            {
                // A fixed width plus a 16 right margin lets the wrap panel fit as many columns as
                // the window allows.
                var cell = new Grid { Width = 340, Margin = new Thickness(0, 0, 16, 6) };
                cell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
                cell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var say = Text(n, 14, FontWeights.SemiBold);
                say.VerticalAlignment = VerticalAlignment.Center;
                cell.Children.Add(say);
                var box = MakeBox();
                Grid.SetColumn(box, 1);
                cell.Children.Add(box);
                grid.Children.Add(cell);
                _numberBoxes.Add((n, box));
            }
            numbers.Children.Add(grid);
            _hundred = Field(numbers, "Hundred", "");
            _thousand = Field(numbers, "Thousand", "");
            _numberJoiners = Field(numbers,
                "Word between the ones and the tens, if your language has one",
                "German says einundzwanzig (one AND twenty), so its word is \"und\". Dutch is \"en\". " +
                "French and Spanish use it too: \"et\", \"y\".");
            _decimal = Field(numbers,
                "Word for the decimal point",
                "What you say in the middle of a frequency: \"komma\", \"virgule\", \"coma\".");
            _minus = Field(numbers, "Word for minus", "");
            _otherNumbers = Field(numbers,
                "Other number words, one per line, written as  number = word",
                "For numbers that have a word of their own. Example:  200 = doscientos, doscientas   " +
                "Numbers written as one long word made of the pieces above (German zweihundertzehn) are " +
                "worked out for you.",
                lines: 5);
            AddSection(tabs, body, "Numbers", numbers);

            // On and off words.
            var onOff = new StackPanel();
            _opposites = Field(onOff,
                "Opposites, one pair per line, with a slash between them",
                "Words that mean the opposite of each other, like on and off, up and down, open and close. " +
                "HangarControl will never fire one when it heard the other. Example:  an / aus",
                lines: 10);
            _joiners = Field(onOff,
                "Words you say between two commands",
                "Lets you say two commands in one breath. Example:  und, dann, und dann");
            _leadWords = Field(onOff,
                "Lead in words",
                "Words that only mean \"do it\", like \"turn\" in \"turn the lights on\". Example:  schalte, mach");
            AddSection(tabs, body, "On and off words", onOff);

            // Other words.
            var other = new StackPanel();
            _fillers = Field(other, "Filler sounds", "The noises people make while thinking. They get thrown away. Example:  äh, ähm");
            _ignore = Field(other, "Words that don't matter", "Small polite words that carry no meaning. Example:  bitte, der, die, das");
            _smallTalk = Field(other, "Small talk", "Things you might say after a command that aren't one. Example:  danke, gut");
            _units = Field(other, "Units you say after a number", "Example:  Fuß, Knoten, Grad");
            _soundAlikes = Field(other,
                "Words the speech model keeps getting wrong, one per line, written as  heard = meant",
                "If it keeps writing one word when you said another, put the pair here.",
                lines: 4);
            _promptIntro = Field(other,
                "One sentence that tells the speech model what it's listening to",
                "In your language: \"Flight simulator cockpit voice commands:\"");
            AddSection(tabs, body, "Other words", other);

            // Starter commands: the pack's own words for the commands it ships with.
            var starter = new StackPanel();
            starter.Children.Add(SecondaryText(
                "How you say each starter pack command in " + _name + ". The first one is the phrase, and " +
                "anything after a comma is another way of saying it. Keep the # where the number goes. " +
                "A command you leave empty is added in English."));
            // A heading is added whenever the section changes from the previous row. Rows must
            // arrive grouped by section, or a section that comes back later gets a second heading.
            string lastSection = null;
            foreach (var (section, desc) in starterPhrases)
            {
                if (section != lastSection)
                {
                    lastSection = section;
                    var sectionHeading = Text(section, 14, FontWeights.SemiBold);
                    sectionHeading.Margin = new Thickness(0, 14, 0, 6);
                    starter.Children.Add(sectionHeading);
                }
                var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var say = Text(desc, 13, FontWeights.Normal);
                say.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(say);
                var box = MakeBox();
                Grid.SetColumn(box, 1);
                row.Children.Add(box);
                starter.Children.Add(row);
                // The description is the key into the pack's Starter map, matched
                // case-insensitively when filling.
                _starterBoxes.Add((desc, box));
            }
            AddSection(tabs, body, "Starter commands", starter);

            // One scroll viewer around whichever section is showing, so the header, the section buttons
            // and the footer never go with the content.
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Margin = new Thickness(0, 12, 0, 0),
                Padding = new Thickness(0, 0, 8, 0),
                Content = body,
            };
            page.Children.Add(scroll);

            Content = page;

            // ---- Fill and show --------------------------------------------------------

            Fill(VoiceLanguage.LoadPack(_code));
            // The starter section is the last one AddSection added, so its index is Count - 1.
            ShowSection(startOnStarter ? _sections.Count - 1 : 0);

            // Runs on every close, whatever caused it. Only a window that wrote something and was
            // not saved puts the old file back.
            Closed += (_, _) =>
            {
                if (_wrote && !Saved)
                    PutBack();
            };
        }

        // ---- Sections --------------------------------------------------------------

        private void AddSection(Panel tabs, Grid host, string title, FrameworkElement panel)
        {
            // Captured now, so each button shows its own section rather than whatever Count is at
            // click time.
            var index = _sections.Count;
            var tab = MakeButton(title, primary: false);
            tab.Margin = new Thickness(0, 0, 8, 6);
            tab.Click += (_, _) => ShowSection(index);
            tabs.Children.Add(tab);

            panel.Visibility = Visibility.Collapsed;
            host.Children.Add(panel);
            _sections.Add((tab, panel));
        }

        private void ShowSection(int index)
        {
            for (var i = 0; i < _sections.Count; i++)
            {
                var showing = i == index;
                _sections[i].Panel.Visibility = showing ? Visibility.Visible : Visibility.Collapsed;
                _sections[i].Tab.Background = showing ? Accent : Brushes.Transparent;
                _sections[i].Tab.Foreground = showing ? Brushes.White : Accent;
            }
        }

        // ---- Filling and reading the boxes ------------------------------------------

        private void Fill(VoiceLanguagePack pack)
        {
            // Keys that differ only by surrounding spaces spell the same number, so they merge into the
            // one box rather than the second overwriting the first.
            var numbers = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            // Example: keys " 5" and "5" both land in the "5" box with their words combined. Blank
            // keys and entries with no words are skipped.
            foreach (var kv in pack.Numbers)
            {
                var key = (kv.Key ?? "").Trim();
                if (key.Length == 0 || kv.Value == null || kv.Value.Count == 0) continue;
                if (!numbers.TryGetValue(key, out var merged)) numbers[key] = merged = new List<string>();
                merged.AddRange(kv.Value);
            }

            // Each box takes only its exact key. Every other key goes to the free-form box below,
            // sorted numerically, with keys that are not plain digits sorted last.
            foreach (var (value, box) in _numberBoxes)
                box.Text = numbers.TryGetValue(value, out var words) ? string.Join(", ", words) : "";

            // Everything that is not one of the twenty-eight or one of the composable decades.
            _otherNumbers.Text = string.Join(Environment.NewLine,
                numbers.Where(kv => Array.IndexOf(s_baseNumbers, kv.Key) < 0)
                       .OrderBy(kv => long.TryParse(kv.Key, NumberStyles.None, CultureInfo.InvariantCulture, out var v) ? v : long.MaxValue)
                       .Select(kv => kv.Key + " = " + string.Join(", ", kv.Value)));

            _hundred.Text = Join(pack.Hundred);
            _thousand.Text = Join(pack.Thousand);
            _numberJoiners.Text = Join(pack.NumberJoiners);
            _decimal.Text = Join(pack.Decimal);
            _minus.Text = Join(pack.Minus);
            // Only lists of at least two words are shown, and only their first two. Collect
            // rebuilds Opposites from this box alone, so nothing else carries over on save.
            _opposites.Text = string.Join(Environment.NewLine,
                pack.Opposites.Where(p => p != null && p.Count >= 2)
                  .Select(p => p[0] + " / " + p[1]));
            _joiners.Text = Join(pack.Joiners);
            _leadWords.Text = Join(pack.LeadWords);
            _fillers.Text = Join(pack.Fillers);
            _ignore.Text = Join(pack.IgnoreWords);
            _smallTalk.Text = Join(pack.SmallTalk);
            _units.Text = Join(pack.Units);
            _soundAlikes.Text = string.Join(Environment.NewLine,
                pack.SoundAlikes.Select(kv => kv.Key + " = " + kv.Value));
            _promptIntro.Text = pack.PromptIntro ?? "";

            FillStarter(pack.Starter);
        }

        private void FillStarter(Dictionary<string, List<string>> starter)
        {
            // Keys are trimmed and matched case-insensitively. When two keys differ only by case
            // or spaces, the later one wins, and entries with no words are dropped.
            var rest = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in starter)
            {
                var key = (kv.Key ?? "").Trim();
                if (key.Length == 0 || kv.Value == null || kv.Value.Count == 0) continue;

                rest[key] = kv.Value;
            }

            foreach (var (description, box) in _starterBoxes)
            {
                box.Text = rest.TryGetValue(description, out var words) ? string.Join(", ", words) : "";
                // Removing each shown description leaves only the commands no box carries. Collect
                // writes those back unchanged.
                rest.Remove(description);
            }

            _otherStarter = rest;
        }

        // Reads the boxes back into a pack.
        private VoiceLanguagePack Collect()
        {
            // A fresh pack built only from what the boxes and _otherStarter hold.
            var pack = new VoiceLanguagePack
            {
                Code = _code,
                Name = _name,
                PromptIntro = _promptIntro.Text.Trim(),
                Hundred = Words(_hundred.Text),
                Thousand = Words(_thousand.Text),
                NumberJoiners = Words(_numberJoiners.Text),
                Decimal = Words(_decimal.Text),
                Minus = Words(_minus.Text),
                Joiners = Words(_joiners.Text),
                LeadWords = Words(_leadWords.Text),
                Fillers = Words(_fillers.Text),
                IgnoreWords = Words(_ignore.Text),
                SmallTalk = Words(_smallTalk.Text),
                Units = Words(_units.Text),
            };

            foreach (var (value, box) in _numberBoxes)
            {
                var words = Words(box.Text);
                // An empty box leaves the number out of the pack rather than storing an empty
                // list.
                if (words.Count > 0) pack.Numbers[value] = words;
            }
            // Keys must be plain digits with no sign, space or separator. Other lines are dropped
            // silently. Re-printing the parsed value means "007 = sieben" merges into the "7"
            // box's list, skipping words already there in any case.
            foreach (var line in Lines(_otherNumbers.Text))
                if (TryPair(line, out var value, out var words) &&
                    long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var v))
                {
                    var saidAs = Words(words);
                    if (saidAs.Count == 0) continue;
                    var key = v.ToString(CultureInfo.InvariantCulture);
                    if (!pack.Numbers.TryGetValue(key, out var list))
                        pack.Numbers[key] = list = new List<string>();
                    foreach (var w in saidAs)
                        if (!list.Contains(w, StringComparer.OrdinalIgnoreCase))
                            list.Add(w);
                }

            foreach (var line in Lines(_opposites.Text))
            {
                // "an / aus / x" keeps "an" and "aus". "an /" has only one side and is skipped.
                var pair = line.Split('/').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
                if (pair.Count >= 2)
                    pack.Opposites.Add(new List<string> { pair[0], pair[1] });
            }

            // A later line with the same heard word replaces the earlier one.
            foreach (var line in Lines(_soundAlikes.Text))
                if (TryPair(line, out var heard, out var meant))
                    pack.SoundAlikes[heard] = meant;

            // Each command's own boxes, which override what was there before, and anything else the pack
            // already carried that these boxes never show.
            foreach (var kv in _otherStarter)
                pack.Starter[kv.Key] = kv.Value;
            // Boxes run after the carried-over entries, so a box that has words wins over an old
            // entry under the same key.
            foreach (var (description, box) in _starterBoxes)
            {
                var words = Words(box.Text);
                // An empty box leaves the command out of the pack altogether.
                if (words.Count > 0) pack.Starter[description] = words;
            }

            return pack;
        }

        // The command descriptions that have a # but a box entry without one, which would lose the number.
        private List<string> StarterMissingSlot() =>
            _starterBoxes
                .Where(s => s.Description.Contains('#') && Words(s.Box.Text).Any(w => !w.Contains('#')))
                .Select(s => s.Description)
                .ToList();

        /// <summary>
        /// A null list shows as an empty box.
        /// </summary>
        private static string Join(IEnumerable<string> words) =>
            string.Join(", ", words ?? Array.Empty<string>());

        /// <summary>
        /// Splits on commas, semicolons, their full-width and ideographic forms, and line breaks.
        /// Words are trimmed, and case-insensitive repeats are dropped, keeping the first. Example:
        /// "Eins, eins; EINS" gives ["Eins"].
        /// </summary>
        private static List<string> Words(string text) =>
            (text ?? "").Split(new[] { ',', ';', '，', '、', '；', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(w => w.Trim())
                        .Where(w => w.Length > 0)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

        private static IEnumerable<string> Lines(string text) =>
            (text ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(l => l.Trim())
                        .Where(l => l.Length > 0);

        /// <summary>
        /// Splits at the first '=', or at the first ':' only when there is no '='. The value may
        /// contain more of either. Example: "200 = doscientos" gives key "200" and value
        /// "doscientos".
        /// </summary>
        private static bool TryPair(string line, out string key, out string value)
        {
            key = value = "";
            var at = line.IndexOf('=');
            if (at < 0) at = line.IndexOf(':');
            // Fails when there is no separator, or the separator is the first or last character. A
            // blank side after trimming also fails below.
            if (at <= 0 || at >= line.Length - 1) return false;

            key = line.Substring(0, at).Trim();
            value = line.Substring(at + 1).Trim();
            return key.Length > 0 && value.Length > 0;
        }

        // Nothing in the pack at all, which is what a file that is not one looks like after loading.
        private static bool IsEmpty(VoiceLanguagePack p) =>
            p.Numbers.Count == 0 && p.Hundred.Count == 0 && p.Thousand.Count == 0 &&
            p.Opposites.Count == 0 && p.Joiners.Count == 0 && p.Fillers.Count == 0 &&
            p.IgnoreWords.Count == 0 && p.LeadWords.Count == 0 && p.SmallTalk.Count == 0 &&
            p.Units.Count == 0 && p.SoundAlikes.Count == 0 && p.Starter.Count == 0 &&
            p.Decimal.Count == 0 && p.Minus.Count == 0 && p.NumberJoiners.Count == 0;

        // ---- Actions ----------------------------------------------------------------

        // Writes the pack to disk and hands it to the recogniser, so anything said next is understood as
        // the boxes now read. Cancelling put-back uses PutBack.
        private bool Write()
        {
            // Checked before anything is written, so a pack with a number slot missing never
            // reaches disk. The starter section is brought forward so the pilot sees the boxes
            // named.
            var missing = StarterMissingSlot();
            if (missing.Count > 0)
            {
                ShowSection(_sections.Count - 1);
                // Four names at most, so the message stays on one short line.
                Status("These starter commands need a # where the number goes: " +
                    string.Join(", ", missing.Take(4).Select(m => "\"" + m + "\"")) +
                    (missing.Count > 4 ? " and more." : "."), warn: true);
                return false;
            }

            try
            {
                VoiceLanguage.SavePack(Collect());
                // Reload runs only if SavePack did not throw. The file is on disk by then, so
                // _wrote is set first and a later cancel puts it back even if Reload fails.
                _wrote = true;
                VoiceLanguage.Reload();
            }
            catch (Exception ex)
            {
                App.Logger?.LogWarning(MODULE_ID, "VLPD-W100", "Could not save the language pack", ex);
                Status("Couldn't save the language pack: " + ex.Message, warn: true);
                return false;
            }

            // Reached only when both the save and the reload succeeded.
            _wrote = true;
            Changed = true;
            return true;
        }

        // Cancel after Save wrote something: a language that had its own file keeps the file it started
        // with, and one that did not is removed again, so closing the window changes nothing on disk.
        private void PutBack()
        {
            try
            {
                if (_originalOwn != null) VoiceLanguage.SavePack(_originalOwn);
                else VoiceLanguage.DeleteCustom(_code);

                VoiceLanguage.Reload();
            }
            catch (Exception ex)
            {
                // The window is already closed here, so a failure can only be logged.
                App.Logger?.LogWarning(MODULE_ID, "VLPD-W101", "Could not put the language pack back", ex);
            }
        }

        // Says what the boxes' current contents would be heard as. It works on what is on the screen, not
        // what is saved, which is what lets a pilot adjust a box, see the result and try again without
        // saving anything in between. It is made the current language so the recogniser uses this pack.
        private void TryIt()
        {
            var said = _tryBox.Text;
            if (string.IsNullOrWhiteSpace(said)) return;

            // This check comes before Write, so a pilot speaking another language gets the message
            // and nothing is saved.
            if (!string.Equals(VoiceLanguage.Current.Code, _code, StringComparison.OrdinalIgnoreCase))
            {
                Status("Pick " + _name + " as the language you speak on the Voice Commands page first, " +
                    "then try again.", warn: true);
                return;
            }

            // Trying writes the pack to disk, so _wrote is set and a later Cancel puts the old
            // file back. A failed Write has already shown its own status.
            if (!Write()) return;

            var heardAs = new VoicePhraseMatcher().PrepareHeard(said, null);

            _tryResult.Visibility = Visibility.Visible;
            // Null and an empty result both mean every word was filtered out.
            if (heardAs == null || heardAs.Count == 0)
            {
                _tryResult.Text = "Nothing was left after the filler and throwaway words came out.";
                _tryResult.Foreground = WarnAmber;
            }
            else
            {
                _tryResult.Text = "HangarControl reads that as:   " + string.Join(" ", heardAs);
                _tryResult.Foreground = GoodGreen;
            }

            Status("Number words should have turned into digits. If one didn't, check how it's spelled " +
                   "in the Numbers section.",
                   warn: false);
        }

        private void Import()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Import a language pack",
                Filter = "HangarControl language pack (*.json)|*.json|All files (*.*)|*.*",
                CheckFileExists = true,
            };
            // ShowDialog returns a nullable bool. A dismissed dialog and a null result both end
            // here.
            if (dialog.ShowDialog(this) != true) return;

            VoiceLanguagePack pack;
            // Any read or parse failure gets the same message. The details go to the log.
            try { pack = VoiceLanguage.ReadPackFile(dialog.FileName); }
            catch (Exception ex)
            {
                App.Logger?.LogWarning(MODULE_ID, "VLPD-W200", "Language pack import failed", ex);
                Status("That file isn't a HangarControl language pack.", warn: true);
                return;
            }

            // A file that is not one is a valid JSON object with none of its members, which is how a
            // trailing bracket, a saved web page or someone else's download get here.
            if (IsEmpty(pack))
            {
                Status("That file isn't a HangarControl language pack, or it has no words in it.", warn: true);
                return;
            }

            // A pack with no code is loaded without asking. A different code needs an explicit
            // Yes, and any other answer leaves the boxes untouched.
            if (pack.Code.Length > 0 && !string.Equals(pack.Code, _code, StringComparison.OrdinalIgnoreCase) &&
                CustomMessageBox.Show(this,
                    $"That pack is for {VoiceLanguage.NameOf(pack.Code)}, and this window is for {_name}. " +
                    "Load its words here anyway?",
                    "Language pack", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            // Loads it here and leaves it to the pilot to check over and save, rather than writing
            // straight to disk, so an import can be corrected before it is committed.
            Fill(pack);
            // Only the boxes changed. Disk stays as it was until Save or Try writes.
            Status("Imported. Look it over, then click Save.", warn: false);
        }

        private void Export()
        {
            var dialog = new SaveFileDialog
            {
                Title = "Export this language pack",
                Filter = "HangarControl language pack (*.json)|*.json",
                FileName = "HangarControl-Voice-" + _name + ".json",
                DefaultExt = ".json",
                AddExtension = true,
            };
            if (dialog.ShowDialog(this) != true) return;

            try
            {
                // Exports the boxes as they are now, including unsaved edits. It runs no # check
                // and writes nothing to the pack on disk.
                VoiceLanguage.ExportPack(Collect(), dialog.FileName);
                Status("Exported. Anyone who speaks the same language can Import that file.", warn: false);
            }
            catch (Exception ex)
            {
                App.Logger?.LogWarning(MODULE_ID, "VLPD-W201", "Language pack export failed", ex);
                Status("Couldn't export: " + ex.Message, warn: true);
            }
        }

        // Gives the window back the words it came with (or an empty pack, for a language HangarControl
        // has no words for). The starter commands a pilot wrote go with it, because the reset is about
        // the recogniser's words for this language and a command's own spellings are saved separately.
        private void Reset()
        {
            var builtIn = VoiceLanguage.BuiltIn(_code);
            var asked = builtIn != null
                ? "Put back the " + _name + " words that come with HangarControl? The words in this window " +
                  "are replaced. Your starter commands stay."
                : "Clear the words in this window? Your starter commands stay.";
            if (CustomMessageBox.Show(this, asked, "Language pack", MessageBoxButton.YesNo, MessageBoxImage.Question)
                != MessageBoxResult.Yes)
                return;

            var fresh = builtIn ?? new VoiceLanguagePack { Code = _code, Name = _name };
            // Collect runs before Fill because Fill replaces _otherStarter. That way both the
            // current starter boxes, unsaved edits included, and the commands no box shows survive
            // the reset.
            fresh.Starter = Collect().Starter;
            Fill(fresh);
            Status("Done. Click Save to keep it.", warn: false);
        }

        private void Status(string message, bool warn)
        {
            _status.Text = message;
            _status.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
            // A warning gets a fixed brush. Otherwise the colour follows the theme resource so a
            // theme change updates it.
            if (warn) _status.Foreground = WarnAmber;
            else _status.SetResourceReference(TextBlock.ForegroundProperty, "App.TextSecondaryBrush");
        }

        // ---- Small builders ----------------------------------------------------------

        private static TextBox Field(Panel parent, string label, string help, int lines = 1)
        {
            parent.Children.Add(FieldLabel(label));

            var box = MakeBox();
            if (lines > 1)
            {
                box.AcceptsReturn = true;
                box.TextWrapping = TextWrapping.Wrap;
                box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                // 22 per line, so five lines gives 110. Above 320 the box scrolls instead of
                // growing.
                box.MinHeight = 22 * lines;
                box.MaxHeight = 320;
            }
            parent.Children.Add(box);

            // An empty help string adds no text line.
            if (help.Length > 0)
                parent.Children.Add(SecondaryText(help));

            return box;
        }

        private static TextBox MakeBox()
        {
            var box = new TextBox
            {
                FontSize = 13,
                Padding = new Thickness(6, 4, 6, 4),
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            box.SetResourceReference(BackgroundProperty, "App.SurfaceAltBrush");
            box.SetResourceReference(ForegroundProperty, "App.TextBrush");
            box.SetResourceReference(BorderBrushProperty, "App.BorderBrush");
            box.SetResourceReference(TextBox.CaretBrushProperty, "App.TextBrush");
            return box;
        }

        private static TextBlock Text(string text, double size, FontWeight weight)
        {
            var t = new TextBlock { Text = text, FontSize = size, FontWeight = weight, TextWrapping = TextWrapping.Wrap };
            t.SetResourceReference(TextBlock.ForegroundProperty, "App.TextBrush");
            return t;
        }

        private static TextBlock SecondaryText(string text)
        {
            var t = new TextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
            t.SetResourceReference(TextBlock.ForegroundProperty, "App.TextSecondaryBrush");
            return t;
        }

        private static TextBlock FieldLabel(string text)
        {
            var label = Text(text, 12, FontWeights.SemiBold);
            label.Margin = new Thickness(0, 12, 0, 4);
            return label;
        }

        private static Button MakeButton(string text, bool primary)
        {
            var button = new Button
            {
                Content = text,
                Padding = new Thickness(14, 6, 14, 6),
                FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderThickness = new Thickness(1),
                BorderBrush = Accent,
                Background = primary ? Accent : Brushes.Transparent,
                Foreground = primary ? Brushes.White : Accent,
            };
            return button;
        }

        private static readonly Brush WarnAmber = new SolidColorBrush(Color.FromRgb(0xE0, 0xA0, 0x20));
        private static readonly Brush GoodGreen = new SolidColorBrush(Color.FromRgb(0x3C, 0xB3, 0x71));
    }
}
