/*
 * Tests the voice features: matching spoken text against a fixed set of phrases, tokenizing,
 * loading and saving language pack files, copying voice commands between profiles, and the speech
 * engine file check. Each test first calls CoreHome.Create so the stores start from a fresh home.
 * Tests that match phrases also select the English pack with VoiceLanguage.Use before building a
 * matcher. All of them sit in the CoreHome collection, so xUnit never runs them alongside other
 * tests that share that home.
 */
using System.Reflection;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Voice;
using Suite.Tests.HangarControl.Core;
using Xunit;

namespace Suite.Tests.HangarControl.Sims;

/// <summary>The voice stores keep their files under the roaming app-data folder: a temp home each test.</summary>
[Collection(CoreHome.Name)]
public class VoiceTests
{
    /// <summary>
    /// Builds a matcher over four candidates: two phrases that differ only in their last word, one
    /// with an alternative wording, and a value phrase whose # slot takes a spoken number. Tests
    /// tell which candidate won by the Index of the match.
    /// </summary>
    private static VoicePhraseMatcher Matcher()
    {
        CoreHome.Create();
        VoiceLanguage.Use("en");
        var m = new VoicePhraseMatcher();
        m.SetCandidates(new[]
        {
            new VoicePhraseMatcher.Candidate(1, "landing lights on", null),
            new VoicePhraseMatcher.Candidate(2, "landing lights off", null),
            new VoicePhraseMatcher.Candidate(3, "gear up", new[] { "raise the gear" }),
            new VoicePhraseMatcher.Candidate(4, "heading #", null, IsValue: true),
        });
        return m;
    }

    [Fact]
    public void PhrasesPickTheirCommandAndAValueCarriesItsNumber()
    {
        var m = Matcher();
        // The on/off pair shows that the differing last word decides the match; every Match call
        // here passes 0.72 and, except the wake word test, a null wake word.
        Assert.Equal(2, m.Match("landing lights off", 0.72, null, out _)!.Index);
        // Extra trailing words do not stop the "on" phrase from matching.
        Assert.Equal(1, m.Match("landing lights on please", 0.72, null, out _)!.Index);
        // An alternative wording leads to its own candidate's index, 3.
        Assert.Equal(3, m.Match("raise the gear", 0.72, null, out _)!.Index);

        // Spoken digits fill the # slot: "two seven zero" comes back as the Value string "270".
        var heading = m.Match("heading two seven zero", 0.72, null, out _)!;
        Assert.Equal(4, heading.Index);
        Assert.Equal("270", heading.Value);

        // Two commands joined by "and" come back in spoken order, gear (3) then lights (1), and
        // IsPartial stays false because both parts matched.
        var many = m.MatchMany("gear up and landing lights on", 0.72, null, false, out _)!;
        Assert.Equal(new[] { 3, 1 }, many.Matched.Select(x => x.Index));
        Assert.False(many.IsPartial);
    }

    [Fact]
    public void APhoneticSpellingSplitByATabStillReadsAsTheWord()
    {
        CoreHome.Create();
        VoiceLanguage.Use("en");
        // The tab inside "x ray" does not split the word: the two letters come back as the single
        // token "xray".
        Assert.Equal(new[] { "squawk", "xray" }, VoicePhraseMatcher.Tokenize("squawk x\tray"));
    }

    [Fact]
    public void SpeechThatIsNoCommandMatchesNothing()
    {
        var m = Matcher();
        // Speech with no command still returns a result, with Index -1 rather than null.
        Assert.Equal(-1, m.Match("what a lovely day", 0.72, null, out _)!.Index);
        // A wake word that is required and missing is reported, not matched around.
        var r = m.Match("gear up", 0.72, "hangar", out bool wakeMissing);
        Assert.True(wakeMissing);
        // With the wake word missing, either a null result or Index -1 counts as no match.
        Assert.True(r == null || r.Index == -1);
    }

    [Fact]
    public void LanguagePackFileRules()
    {
        CoreHome.Create();
        // The pack folder must exist before a file can be written into it for LoadPack to read.
        Directory.CreateDirectory(VoiceLanguage.Folder);
        // The file name decides the language, not the code written inside it; lists are cleaned.
        File.WriteAllText(VoiceLanguage.PathFor("de"),
            "{ \"Code\": \"fr\", \"Joiners\": [\"und\", \" Und \", \"\"], \"Opposites\": [[\"an\", \"aus\"], [\"auf\"]] }");
        // Loading "de" from a file whose Code says "fr" gives Code "de". " Und " is trimmed and
        // lowercased into a duplicate of "und", the empty entry is dropped, and the one-word
        // opposite pair ["auf"] is discarded, leaving one pair.
        var de = VoiceLanguage.LoadPack("de");
        Assert.Equal("de", de.Code);
        Assert.Equal(new[] { "und" }, de.Joiners);
        Assert.Single(de.Opposites);

        // A pack no different from the built-in one is not stored; the user file goes instead.
        VoiceLanguage.SavePack(VoiceLanguage.BuiltIn("de")!);
        Assert.False(VoiceLanguage.HasCustom("de"));

        // An unreadable file falls back to the built-in pack.
        File.WriteAllText(VoiceLanguage.PathFor("fr"), "{ not json");
        // Comparing the Numbers counts shows that the built-in French pack came back whole after
        // the broken file.
        Assert.Equal(VoiceLanguage.BuiltIn("fr")!.Numbers.Count, VoiceLanguage.LoadPack("fr").Numbers.Count);

        // A starter variant for a phrase with a number slot must hold the slot too.
        Assert.Equal(new[] { "kurs #" }, VoiceLanguage.UsableStarter("heading #", new[] { "kurs #", "kurs", " Kurs # " }));
    }

    [Fact]
    public void CopyingAProfileLeadsALinkToTheCopyOfTheCommandItNamed()
    {
        CoreHome.Create();
        VoiceCommandStore.InvalidateCache();
        var device = VoiceRuntime.DeviceGuid;
        Guid source = Guid.NewGuid(), target = Guid.NewGuid();
        var sourceScope = ScopedIds.ForDevice(source, device);
        // The link command and its target take consecutive indexes: link from AllocateIndex, gear
        // the next one.
        int link = VoiceCommandStore.AllocateIndex(source, device), gear = link + 1;
        // "wheels" points at gear's index in the source scope through the Short slot, so a copy
        // must rewrite both the scope and the button index.
        VoiceCommandStore.Upsert(sourceScope, new VoiceCommandStore.VoiceCommand
        {
            Index = link, Phrase = "wheels",
            Link = new VoiceCommandStore.VoiceLink { ScopeId = sourceScope, ButtonIndex = gear, Slot = VoiceLinks.Short },
        });
        VoiceCommandStore.Upsert(sourceScope, new VoiceCommandStore.VoiceCommand { Index = gear, Phrase = "gear up" });
        // A keyboard binding on gear's index, so the copied link can later be followed to a
        // binding in the target scope.
        new ButtonBindingStore().Save(sourceScope, new ButtonBindingStore.ButtonBinding
        {
            ButtonIndex = gear,
            Short = new ButtonBindingStore.ActionSpec { Kind = ButtonBindingStore.ActionKind.Keyboard, KeyboardChord = "G" },
        });

        // The expected Result(2, 0, 0) has both commands in its first count and zero in the other
        // two.
        Assert.Equal(new VoiceCommandTransfer.Result(2, 0, 0), VoiceCommandTransfer.CopyFromProfile(source, target));
        var copied = VoiceCommandStore.ResolveEffective(target, device);
        var copiedLink = copied.Single(c => c.Phrase == "wheels").Link!;
        // The copied link names the copied gear command's index and the target's device scope, not
        // the source's.
        Assert.Equal(copied.Single(c => c.Phrase == "gear up").Index, copiedLink.ButtonIndex);
        Assert.Equal(ScopedIds.ForDevice(target, device), copiedLink.ScopeId);
        // Loading the binding through the copied link finds the G chord, so the button binding was
        // copied with the commands.
        Assert.Equal("G", new ButtonBindingStore().Load(copiedLink.ScopeId, copiedLink.ButtonIndex)!.Short!.KeyboardChord);
    }

    [Fact]
    public void TheSpeechEngineIsWhereTheVoiceRuntimeLooks()
    {
        // The check the runtime makes before loading the engine, on the build output (runtimes\win-x64\whisper.dll).
        var missing = typeof(VoiceRuntime).GetMethod("MissingSpeechEngineFiles", BindingFlags.NonPublic | BindingFlags.Static)!;
        // Reflection reaches the private static check; the test passes only when it returns null.
        Assert.Null(missing.Invoke(null, null));
    }
}
