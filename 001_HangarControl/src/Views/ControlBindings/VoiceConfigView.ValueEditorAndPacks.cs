/*
 * Edits the number a slot-bearing voice command fills in, and manages starter packs of voice
 * commands for the current profile. The pack combo lists the packs of the picked category, and
 * each label and the action button come from two counts: the pack's commands still present
 * (OwnPackCommands) and its phrases not yet in the profile (MissingPackCommands). TogglePack
 * removes a pack that is fully added. Otherwise it adds the pack, tags the new commands with the
 * pack id through TagPack, and refreshes the list. _packUiBusy is raised around code-driven combo
 * changes so the selection handler ignores them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Voice;
using static HangarControl.Views.DecimalInput;

namespace HangarControl.Views.ControlBindings;

public sealed partial class VoiceConfigView : UserControl
{
    /// <summary>
    /// Builds a fresh target from the editor controls on every call, so UpdateValueEditor always
    /// sees what is currently on screen rather than a stored copy.
    /// </summary>
    private VoiceValueTarget ReadValueEditor()
    {
        // When nothing is picked, the defaults are Heading, radio 1, scale 1 and offset 0.
        // Blank text fields become null.
        return new VoiceValueTarget
        {
            Kind = (_editValueKind.SelectedItem as ComboBoxItem)?.Tag is VoiceValueKind k ? k : VoiceValueKind.Heading,
            Radio = (_editValueRadio.SelectedItem as ComboBoxItem)?.Tag is int rd ? rd : 1,
            Negative = _editValueDown.IsChecked == true,
            Relative = _editValueRelative.IsChecked == true,
            Custom = string.IsNullOrWhiteSpace(_editValueCustom.Text) ? null : _editValueCustom.Text.Trim(),
            Scale = DecimalText(_editValueScale.Text, 1),
            Offset = DecimalText(_editValueOffset.Text, 0),
            Detents = string.IsNullOrWhiteSpace(_editValueDetents.Text) ? null : _editValueDetents.Text.Trim(),
            ReadFrom = string.IsNullOrWhiteSpace(_editValueReadFrom.Text) ? null : _editValueReadFrom.Text.Trim()
        };
    }

    private void UpdateValueEditor()
    {
        // Returns while the controls don't exist yet or while fields are being filled
        // programmatically, so a half-loaded editor is never shown or judged.
        if (_editValuePanel == null || _editValueLoading) return;
        // Only an unlinked command whose phrase has a slot gets the panel; a null phrase text
        // counts as having no slot.
        bool carrier = !_editIsLinked && HasSlot(_editPhrase.Text ?? "");
        _editValuePanel.Visibility = carrier ? Visibility.Visible : Visibility.Collapsed;
        if (!carrier) return;
        VoiceValueTarget current = ReadValueEditor();
        _editValueRadio.Visibility = VoiceValues.UsesRadio(current.Kind)
            ? Visibility.Visible : Visibility.Collapsed;
        _editValueRelative.Visibility = VoiceValues.SupportsRelative(current.Kind)
            ? Visibility.Visible : Visibility.Collapsed;
        _editValueDown.Visibility = VoiceValues.UsesDirection(current)
            ? Visibility.Visible : Visibility.Collapsed;
        // The checkbox wording follows the kind: FlapsSteps reads as retract, and a relative
        // Heading reads as "Turn left". Another relative-capable kind in relative mode reads as
        // "Down". Any other case reads as making the number negative.
        _editValueDown.Content = current.Kind == VoiceValueKind.FlapsSteps
            ? "Retract (up that many notches instead of down)"
            : current.Relative && VoiceValues.SupportsRelative(current.Kind)
                ? (current.Kind == VoiceValueKind.Heading ? "Turn left (take it off)" : "Down (take it off)")
                : "Going down (the number turns negative)";
        _editValueDetentsRow.Visibility = current.Kind == VoiceValueKind.Flaps
            ? Visibility.Visible : Visibility.Collapsed;
        // Uses the same test as the relative wording above, so "read from" appears only when the
        // value really is applied relative to a current reading.
        _editValueReadFromRow.Visibility = current.Relative && VoiceValues.SupportsRelative(current.Kind)
            ? Visibility.Visible : Visibility.Collapsed;
        // A problem message wins over the hint and turns the text amber; without one the hint uses
        // the secondary brush, or gray if that resource is absent.
        string problem = VoiceValues.Problem(current);
        _editValueHint.Text = problem ?? VoiceValues.Hint(current);
        _editValueHint.Foreground = problem != null
            ? WarnAmber
            : (Brush)FindResourceOr("App.TextSecondaryBrush", Brushes.Gray);
    }

    /// <summary>
    /// Returns the raw id when no known pack has it, so a message never shows an empty name.
    /// </summary>
    private static string PackName(string pack) =>
        s_packs.FirstOrDefault(x => x.Id == pack)?.ShortName ?? pack;

    /// <summary>
    /// Null when the combo isn't built, nothing is selected, or the item's tag is not a pack.
    /// </summary>
    private StarterPackInfo? SelectedPack() =>
        _cmbPack?.SelectedItem is ComboBoxItem i ? i.Tag as StarterPackInfo : null;

    /// <summary>Refills the pack list for the picked category. Keeps the pack
    /// picked before if it is still listed.</summary>
    private void FillPackList(bool updateState = true)
    {
        if (_cmbPack == null) return;
        // Taken before Clear, which drops the selection.
        string? keep = SelectedPack()?.Id;
        string? cat = (_cmbPackCategory.SelectedItem as ComboBoxItem)?.Tag as string;
        // Set before clearing and refilling so the selection handler ignores those changes;
        // finally lowers it even if the refill throws.
        _packUiBusy = true;
        try
        {
            _cmbPack.Items.Clear();
            foreach (StarterPackInfo p in s_packs.Where(x => x.Category == cat))
                _cmbPack.Items.Add(new ComboBoxItem { Content = p.Name, Tag = p });
            int keepAt = _cmbPack.Items.Cast<ComboBoxItem>().ToList().FindIndex(i => ((StarterPackInfo)i.Tag).Id == keep);
            // The previous pack keeps its place if this category lists it; otherwise the first
            // pack is picked, or none when the category is empty.
            _cmbPack.SelectedIndex = keepAt >= 0 ? keepAt : _cmbPack.Items.Count > 0 ? 0 : -1;
        }
        finally { _packUiBusy = false; }
        // With updateState false only the description is written and the item labels and button
        // are left as they are.
        if (updateState) UpdatePackButtons();
        else if (SelectedPack() is { } first) _packDesc.Text = first.Description + " Skips any you already have.";
    }

    /// <summary>The commands the pack added to this profile that are still there.</summary>
    private List<VoiceCommandStore.VoiceCommand> OwnPackCommands(string pack) =>
        VoiceCommandStore.LoadScope(_storeId).Where(c => !c.Cleared && c.Pack == pack).ToList();

    private void UpdatePackButtons()
    {
        if (_cmbPack == null || _btnPackAction == null) return;
        // Each label is recomputed: an added pack with 3 phrases still missing reads "Name (added,
        // 3 new)". The missing count is only worked out for packs that already have commands here.
        foreach (ComboBoxItem i in _cmbPack.Items)
        {
            StarterPackInfo p = (StarterPackInfo)i.Tag;
            bool yours = OwnPackCommands(p.Id).Count > 0;
            int missing = yours ? MissingPackCommands(p.Id) : 0;
            i.Content = yours
                ? (missing <= 0 ? p.Name + " (added)" : $"{p.Name} (added, {missing} new)")
                : p.Name;
        }
        // Reselect the current pack so the combo shows the rewritten text,
        // with the busy flag up so the selection handler ignores it.
        int keptPick = _cmbPack.SelectedIndex;
        if (keptPick >= 0)
        {
            _packUiBusy = true;
            try { _cmbPack.SelectedIndex = -1; _cmbPack.SelectedIndex = keptPick; }
            finally { _packUiBusy = false; }
        }
        // The button and description follow the reselected pack; with none selected the button is
        // disabled.
        StarterPackInfo? sel = SelectedPack();
        _btnPackAction.IsEnabled = sel != null;
        _packDesc.Text = sel == null ? "" : sel.Description + " Skips any you already have.";
        if (sel == null) { _btnPackAction.Content = "Add starter pack"; return; }
        bool own = OwnPackCommands(sel.Id).Count > 0;
        int gone = own ? MissingPackCommands(sel.Id) : 0;
        // Example: 0 missing gives "Remove starter pack", 1 gives "Add 1 new command" and 4 gives
        // "Add 4 new commands".
        _btnPackAction.Content = own
            ? (gone <= 0 ? "Remove starter pack" : $"Add {gone} new command{(gone == 1 ? "" : "s")}")
            : "Add starter pack";
    }

    /// <summary>Phrases a pack would add that are not in this profile yet, compared
    /// the way the clash checks compare them.</summary>
    private int MissingPackCommands(string pack)
    {
        // Any exception gives 0.
        try
        {
            // The set holds every phrase and alias of the effective commands for this profile and
            // device, normalized and compared ordinally.
            HashSet<string> have = new(
                VoiceCommandStore.ResolveEffective(_profileId, _deviceId)
                    .SelectMany(c => new[] { c.Phrase }.Concat(c.Aliases)).Select(Norm), StringComparer.Ordinal);
            IEnumerable<(string, string[])> entries = pack switch
            {
                PackValues => VoiceValues.StarterPack().Select(e => (e.Item1, e.Item2)),
                PackAutopilot => s_autopilotPack.Select(e => (e.Item1, e.Item2)),
                PackTacPad => TacPadVoicePack.All.Select(e => (e.Phrase, e.Aliases)),
                PackVr => VrVoicePack.All.Select(e => (e.Phrase, e.Aliases)),
                PackDcsComms => DcsCommsVoicePack.All.Select(e => (e.Phrase, e.Aliases)),
                PackF14Jester => F14JesterVoicePack.All.Select(e => (e.Phrase, e.Aliases)),
                PackHueyCrew => HueyCrewVoicePack.All.Select(e => (e.Phrase, e.Aliases)),
                // Anything else is the systems pack: its switches and its value commands.
                _ => s_systemsPack.Select(e => (e.Item1, e.Item2))
                    .Concat(s_systemsValuePack.Select(e => (e.Item1, e.Item2)))
            };
            // Each entry is translated to the working language first. It counts as missing only
            // when neither its phrase nor any alias is present; one matching alias is enough to
            // treat it as present.
            return entries.Count(e =>
            {
                var (p, a) = VoiceLanguage.Starter(e.Item1, e.Item2);
                return !have.Contains(Norm(p)) && !a.Any(x => have.Contains(Norm(x)));
            });
        }
        catch { return 0; }
    }

    private void TogglePack(string pack)
    {
        // A pack that is fully added turns into removal.
        if (OwnPackCommands(pack).Count > 0 && MissingPackCommands(pack) == 0)
        {
            RemovePack(pack);
            return;
        }
        // Write any pending settings before adding.
        if (_saveTimer.IsEnabled) FlushSettings();
        // In another language, offer to translate the pack's missing phrases first.
        if (!VoiceLanguage.IsEnglish(_settings.Language))
        {
            // A phrase counts as untranslated when the current language pack's starter table has
            // no entry for it.
            List<string> phrases = PackPhrases(pack).ToList();
            int missing = phrases.Count(p => !VoiceLanguage.Current.Starter.ContainsKey(p));
            if (missing > 0)
            {
                string lang = VoiceLanguage.NameOf(_settings.Language);
                // The question differs when every phrase is untranslated and when only some are,
                // giving the count in the latter case.
                string ask = (missing == phrases.Count
                        ? $"This starter pack is in English, and your {lang} language pack doesn't have these commands in {lang} yet."
                        : $"{missing} of the {phrases.Count} commands in this starter pack have no {lang} words yet, so those would be added in English.")
                    + $"\n\nYes: type how you say them in {lang} first. You only do it once, and you can share it with other pilots." +
                    "\nNo: add the starter pack as it is.";
                MessageBoxResult ask2 = CustomMessageBox.Show(Window.GetWindow(this), ask,
                    "Voice Commands", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                // Cancel or closing the box stops here; No goes on and adds the pack in English.
                if (ask2 != MessageBoxResult.Yes && ask2 != MessageBoxResult.No) return;
                // Yes opens the language pack editor, and the add is abandoned if that returns
                // false.
                if (ask2 == MessageBoxResult.Yes && !OpenLanguagePack(true)) return;
            }
        }
        switch (pack)
        {
            case PackValues: AddStarterPack(); break;
            case PackAutopilot: AddAutopilotPack(); break;
            case PackTacPad: AddTacPadPack(); break;
            case PackVr: AddVrPack(); break;
            // The DCS-style packs share one add routine, given their id, entries, a display title
            // and a note for the pilot.
            case PackDcsComms: AddDcsPack(PackDcsComms, DcsCommsVoicePack.All, "DCS comms",
                "Wingman and AWACS calls need Easy Comms on in DCS."); break;
            case PackF14Jester: AddDcsPack(PackF14Jester, F14JesterVoicePack.All, "F-14 Jester",
                "They work from the pilot seat of the F-14B and F-14B(U)."); break;
            case PackHueyCrew: AddDcsPack(PackHueyCrew, HueyCrewVoicePack.All, "UH-1H crew",
                "\"next ROE\" steps Hold, Return Fire, Free Fire; DCS has no command to pick one directly."); break;
            default: AddSystemsPack(); break;
        }
        // Runs after every add; TagPack itself returns early for the packs it doesn't tag.
        TagPack(pack);
        RefreshCommands();
    }

    /// <summary>Marks the commands this pack just laid down as belonging to it.
    /// Matching is by the phrase in the working language, which is what the add
    /// writes; a command retyped since stays untagged. The value packs match on the
    /// value as well, and the others on the bound sim event, so a pilot's own
    /// "lights on" is not claimed as part of the pack.</summary>
    private void TagPack(string pack)
    {
        // A local key builder: the phrase's tokens joined by single spaces, used for both sides of
        // the match below.
        static string Norm(string ab) =>
            string.Join(" ", VoicePhraseMatcher.Tokenize(ab));

        // Key for a pack phrase as the add would have written it in the working language; aliases
        // play no part.
        static string Mine(string phrase) => Norm(VoiceLanguage.Starter(phrase, Array.Empty<string>()).Item1);

        // These packs are not tagged here.
        if (pack == PackTacPad || pack == PackVr || pack == PackDcsComms
            || pack == PackF14Jester || pack == PackHueyCrew) return;
        // Phrase keys map to the value or sim event the pack expects; a repeated phrase keeps the
        // last one.
        Dictionary<string, VoiceValueTarget?> packVal = new(StringComparer.Ordinal);
        Dictionary<string, string?> packSim = new(StringComparer.Ordinal);
        // Any pack id other than values or autopilot is the systems pack, which fills both tables.
        if (pack == PackValues)
            foreach ((string p, _, VoiceValueTarget t) in VoiceValues.StarterPack())
                packVal[Mine(p)] = t;
        else if (pack == PackAutopilot)
            foreach ((string p, _, string sim, _) in s_autopilotPack)
                packSim[Mine(p)] = sim;
        else
        {
            foreach ((string p, _, string sim, _, _, _) in s_systemsPack)
                packSim[Mine(p)] = sim;
            foreach ((string p, _, VoiceValueTarget t) in s_systemsValuePack)
                packVal[Mine(p)] = t;
        }
        foreach (VoiceCommandStore.VoiceCommand c in VoiceCommandStore.LoadScope(_storeId))
        {
            // Skips cleared and linked commands and any command already tagged with any pack, so a
            // command is never moved between packs.
            if (c.Cleared || c.Pack != null || c.Link != null) continue;
            string p = Norm(c.Phrase);
            bool claim = false;
            // Only Kind, Radio, Negative and Relative are compared; a matching phrase with a
            // different scale or offset is still claimed.
            if (c.Value != null && packVal.TryGetValue(p, out VoiceValueTarget? vt))
                claim = c.Value.Kind == vt.Kind && c.Value.Radio == vt.Radio
                    && c.Value.Negative == vt.Negative && c.Value.Relative == vt.Relative;
            else if (c.Value == null && packSim.TryGetValue(p, out string? sim))
                claim = string.Equals(_bindingStore.Load(_storeId, c.Index)?.Short?.SimEvent, sim,
                    StringComparison.OrdinalIgnoreCase);
            if (claim) { c.Pack = pack; VoiceCommandStore.Upsert(_storeId, c); }
        }
    }

    /// <summary>Removes every command a pack added to this profile: its entry and
    /// its button binding. A phrase the base profile also carries leaves a tombstone
    /// so the base copy stays gone; one the pack invented goes without a trace.
    /// Commands the pilot made stay.</summary>
    private void RemovePack(string pack)
    {
        // Nothing owned means nothing to ask or remove.
        List<VoiceCommandStore.VoiceCommand> own = OwnPackCommands(pack);
        if (own.Count == 0) return;
        Window? owner = Window.GetWindow(this);
        string ask = $"Remove the {own.Count} commands the {PackName(pack)} starter pack added to this profile? Commands you made yourself stay.";
        if (CustomMessageBox.Show(owner, ask, "Voice Commands",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        foreach (VoiceCommandStore.VoiceCommand c in own)
        {
            // Decided per command index: a phrase the base profile also has needs a tombstone on
            // both the command and its binding.
            if (ParentHasPhrase(c.Index))
            {
                VoiceCommandStore.Tombstone(_storeId, c.Index);
                _bindingStore.ClearWithTombstone(_storeId, c.Index);
            }
            else
            {
                VoiceCommandStore.Delete(_storeId, c.Index);
                _bindingStore.Clear(_storeId, c.Index);
            }
            // The editor is closed when it is showing a command that is being removed.
            if (_editingIndex == c.Index) CloseEdit();
        }
        RefreshCommands();
        // Runs after the list refresh so the live voice runtime stops hearing the removed phrases.
        ReloadRuntime();
    }

    /// <summary>
    /// Add the autopilot pack, with phrases in the working language and bound to
    /// the standard MSFS autopilot events. Commands are added, not replaced: ones
    /// already in this profile are skipped and counted.
    /// </summary>
    private void AddAutopilotPack()
    {
        // Effective commands include those the profile inherits, so a phrase present anywhere in
        // that chain is skipped.
        List<VoiceCommandStore.VoiceCommand> existing = VoiceCommandStore.ResolveEffective(_profileId, _deviceId);
        HashSet<string> have = new(existing.SelectMany(c => new[] { c.Phrase }.Concat(c.Aliases))
            .Select(Norm), StringComparer.Ordinal);
        int added = 0, skipped = 0;
        foreach ((string p, string[] a, string sim, string name) in s_autopilotPack)
        {
            var (phrase, aliases) = VoiceLanguage.Starter(p, a);
            // An entry is skipped when its phrase or any alias is already present, and skipped
            // entries are only counted.
            if (have.Contains(Norm(phrase)) || aliases.Any(x => have.Contains(Norm(x)))) { skipped++; continue; }
            // The index is allocated across the profile and device, and both the command and its
            // binding are stored under it in this scope.
            int idx = VoiceCommandStore.AllocateIndex(_profileId, _deviceId);
            VoiceCommandStore.Upsert(_storeId, new VoiceCommandStore.VoiceCommand { Index = idx, Phrase = phrase, Aliases = aliases.ToList() });
            _bindingStore.Save(_storeId, new ButtonBindingStore.ButtonBinding
            {
                ButtonIndex = idx,
                Short = new ButtonBindingStore.ActionSpec
                {
                    Kind = ButtonBindingStore.ActionKind.SimConnect,
                    SimEvent = sim, DisplayName = name
                }
            });
            // The new phrase and its aliases go into the set, so a later entry in the same pack
            // that repeats one is skipped.
            have.Add(Norm(phrase));
            foreach (string al in aliases) have.Add(Norm(al));
            added++;
        }
        RefreshCommands();
        // The runtime reloads only when something was actually written.
        if (added > 0) ReloadRuntime();
        Info(added == 0
            ? "You already have all of them."
            : $"Added {added} autopilot commands{(skipped > 0 ? $" ({skipped} you already had were skipped)" : "")}. " +
              "They use the standard MSFS autopilot events. For an aircraft with its own, click Bind on one and change it.");
    }
}
