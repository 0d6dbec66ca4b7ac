/*
 * Exercises the Stream Deck binding registry's id scheme and storage, and the Stream Deck page
 * store's copy between profiles. The registry turns a key or dial position into a button index and
 * a deck serial into a device guid. It saves bindings under that device whatever profile is passed
 * in. Older rows stored under a per-profile id are read through the registry's Load and copied
 * into the shared id.
 */
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using Suite.Tests.HangarControl.Core;
using Xunit;
using static HangarControl.Services.ControlBindings.ButtonBindingStore;

namespace Suite.Tests.HangarControl.Panels;

[Collection(CoreHome.Name)]
public class StreamDeckBindingRegistryTests
{
    public StreamDeckBindingRegistryTests() => CoreHome.Create();

    [Fact]
    public void Keys_and_dials_get_stable_ids_and_bindings_are_shared_by_every_profile()
    {
        var reg = StreamDeckBindingRegistry.Instance;
        // The index is column + row × 32: 3 + 2 × 32 = 67.
        Assert.Equal(67, reg.ButtonIndexFor(3, 2));
        // Dials use the same formula offset by 100000, so 67 becomes 100067 and cannot collide
        // with a key's index.
        Assert.Equal(100067, reg.ButtonIndexFor(3, 2, isEncoder: true));
        // A negative column and row give 0 rather than a negative index.
        Assert.Equal(0, reg.ButtonIndexFor(-1, -4));
        // Surrounding spaces are ignored and a blank serial maps to the same device as "default".
        // Case is kept, so CL12 and cl12 are different decks.
        Assert.Equal(reg.DeviceGuidForSerial("CL12"), reg.DeviceGuidForSerial(" CL12 "));
        Assert.Equal(reg.DeviceGuidForSerial(""), reg.DeviceGuidForSerial("default"));
        Assert.NotEqual(reg.DeviceGuidForSerial("CL12"), reg.DeviceGuidForSerial("cl12"));

        // A fresh serial for each run keeps bindings that earlier runs left in the shared store
        // out of this test.
        var serial = "SD-" + Guid.NewGuid().ToString("N");
        reg.Save(Guid.NewGuid(), serial, 3, 2, new ButtonBinding
        {
            ButtonIndex = reg.ButtonIndexFor(3, 2),
            Short = new ActionSpec { Kind = ActionKind.ToggleFlag, FlagName = "GEAR" },
        });
        // Loading with a different profile guid than the save still finds the binding, because the
        // binding belongs to the deck, not to the profile.
        var back = reg.Load(Guid.NewGuid(), serial, 3, 2);
        Assert.Equal("GEAR", back?.Short?.FlagName);
        Assert.True(reg.HasBinding(Guid.Empty, serial, 3, 2));
        // The dial at the same position has its own index, so the key's binding does not count for
        // it.
        Assert.False(reg.HasBinding(Guid.Empty, serial, 3, 2, isEncoder: true));
    }

    [Fact]
    public void A_deck_copied_to_another_profile_opens_on_the_copy_of_the_page_it_was_on()
    {
        var store = new global::HangarControl.Services.StreamDeck.StreamDeckBindingsStore();
        Guid source = Guid.NewGuid(), target = Guid.NewGuid();
        var pages = new List<global::HangarControl.Services.StreamDeck.StreamDeckBindingsStore.PageDefinition>
        {
            new() { Name = "Main" }, new() { Name = "Radios" },
        };
        store.Save(source, new() { Pages = pages, CurrentPageId = pages[1].Id });

        // The check goes by page name, so it holds whether the copied pages keep their ids or get
        // new ones, as long as the current page follows its page.
        store.DuplicateToProfile(source, target);
        var copy = store.Load(target);
        Assert.Equal("Radios", copy.Pages.Single(p => p.Id == copy.CurrentPageId).Name);
    }

    [Fact]
    public void An_older_per_profile_row_is_adopted_once_and_a_cleared_one_never()
    {
        var reg = StreamDeckBindingRegistry.Instance;
        var store = new ButtonBindingStore();
        var profile = Guid.NewGuid();
        var serial = "SD-" + Guid.NewGuid().ToString("N");
        // The row is written straight into the store under the older per-profile id, without going
        // through the registry's Save.
        store.Save(reg.LegacyScopedIdFor(profile, serial), new ButtonBinding
        {
            ButtonIndex = reg.ButtonIndexFor(0, 1),
            Short = new ActionSpec { Kind = ActionKind.SetFlag, FlagName = "OLD" },
        });
        // Button (1,1), index 1 + 32 = 33, gets a tombstone under the older id instead of a
        // binding.
        store.ClearWithTombstone(reg.LegacyScopedIdFor(profile, serial), reg.ButtonIndexFor(1, 1));

        Assert.Equal("OLD", reg.Load(profile, serial, 0, 1)?.Short?.FlagName);
        // Reading through the registry also wrote the row under the new shared id, as this direct
        // store read shows.
        Assert.Equal("OLD", store.Load(reg.ScopedIdFor(profile, serial), reg.ButtonIndexFor(0, 1))?.Short?.FlagName);
        // The tombstone holds: nothing is adopted for that button and HasBinding stays false.
        Assert.Null(reg.Load(profile, serial, 1, 1));
        Assert.False(reg.HasBinding(profile, serial, 1, 1));
    }
}
