/*
 * Tests SendKeyParser.TryParse on text chords. It returns the modifier key codes in the order
 * written plus one main key, and accepts lower case. It returns false for blank text, modifiers
 * with no main key, an unknown key name, or two non-modifier keys.
 */
using HangarControl.Services.ControlBindings;
using Xunit;

namespace Suite.Tests.HangarControl.Bindings;

public class KeyChordTests
{
    [Fact]
    public void ChordReadsModifiersThenMainKey()
    {
        Assert.True(SendKeyParser.TryParse("Ctrl+Shift+G", out var mods, out var main));
        Assert.Equal(new[] { SendKeyParser.VK_CONTROL, SendKeyParser.VK_SHIFT }, mods);
        Assert.Equal('G', main);

        Assert.True(SendKeyParser.TryParse("alt+f4", out mods, out main));
        Assert.Equal(new[] { SendKeyParser.VK_MENU }, mods);
        Assert.Equal(0x73, main);
        // The name a captured key is stored under reads back as the same key.
        Assert.True(SendKeyParser.TryParse("Ctrl+" + SendKeyParser.NameOf(0x65), out _, out main));
        Assert.Equal(0x65, main);
    }

    [Theory]
    [InlineData("")]
    [InlineData("   ")]
    [InlineData("Ctrl+Shift")]
    [InlineData("Ctrl+NoSuchKey")]
    [InlineData("A+B")]
    public void ChordThatCannotBeSentIsRefused(string chord) =>
        Assert.False(SendKeyParser.TryParse(chord, out _, out _));
}
