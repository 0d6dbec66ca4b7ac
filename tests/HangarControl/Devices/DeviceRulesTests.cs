/*
 * Tests the save and match rules of several device stores, each under a fresh temp home from
 * CoreHome.Create. The encoder binding stores copy bindings and speed settings to a duplicated
 * profile and shorten old four-part device ids. The MIDI, FIP panel list and switch panel stores
 * refuse to write over a file they could not read. The switch, radio and multi panel stores move
 * an unparsable file aside to a .corrupt.bak copy and save afresh. The remaining tests cover
 * device id aliases, HID capability parsing, binding keys for variable boards, FIP page buttons
 * and LED binding inheritance.
 */
using HangarControl.Services.DedicatedEncoders;
using HangarControl.Services.Hardware;
using HangarControl.Services.Knobster;
using HangarControl.Services.LogitechFip;
using HangarControl.Views.HoneycombBravo;
using HidSharp.Reports;
using Suite.Tests.HangarControl.Core;
using Xunit;

namespace Suite.Tests.HangarControl.Devices;

[Collection(CoreHome.Name)]
public class DeviceRulesTests
{
    [Fact]
    public void Knobster_and_RoteAir_bindings_are_stored_per_profile()
    {
        // Every test here calls CoreHome.Create itself instead of relying on a constructor, which
        // still gives each test a fresh home.
        CoreHome.Create();
        Guid profile = Guid.NewGuid(), copy = Guid.NewGuid();
        var store = new KnobsterBindingsStore();
        var cw = new KnobsterBindingsStore.KnobsterBinding { DeviceId = "knobster:1", Control = "Encoder", Direction = "CW", SimEvent = "HEADING_BUG_INC" };
        store.Save(profile, new KnobsterBindingsStore.State(new() { "knobster:1" }, new() { cw })
        {
            DeviceSettings = new() { ["knobster:1"] = new() { Speed = 1 } }
        });
        // Only the copy is loaded after this, so its bindings and device settings must have come
        // through DuplicateToProfile.
        store.DuplicateToProfile(profile, copy);

        var loaded = store.Load(copy);
        Assert.Equal("HEADING_BUG_INC", Assert.Single(loaded.Bindings).ToDisplayString());
        // Speed 1 gives the factors (3, 1) here, while Speed 5 on the other encoder store gives
        // (1, 3).
        Assert.Equal((3, 1), loaded.DeviceSettings!["knobster:1"].GetSpeedFactors());
        // A SimConnect binding without an event does nothing; a vJoy button binding needs no more.
        Assert.False(new KnobsterBindingsStore.KnobsterBinding().HasAction());
        Assert.True(new KnobsterBindingsStore.KnobsterBinding { Kind = KnobsterBindingsStore.ActionKind.VJoyButton }.HasAction());

        // RoteAir ids saved in the old four-part form load (and are saved back) in three parts.
        var roteAir = new DedicatedEncoderBindingsStore();
        // The id is written with a fourth part. Both the binding's DeviceId and the enabled device
        // come back in three parts, the latter read by a new store instance.
        roteAir.Save(profile, new DedicatedEncoderBindingsStore.State(new() { "ded:16d0:4751:0" },
            new() { new DedicatedEncoderBindingsStore.EncoderBinding("ded:16d0:4751:0", 0, "outer", "cw") { SimEvent = "AP_ALT_VAR_INC" } }));
        Assert.Equal("ded:16d0:4751", roteAir.Load(profile).Bindings[0].DeviceId);
        Assert.Equal("ded:16d0:4751", new DedicatedEncoderBindingsStore().Load(profile).EnabledDevices[0]);
    }

    [Fact]
    public void A_duplicated_profile_keeps_the_RoteAir_speed_settings()
    {
        CoreHome.Create();
        Guid profile = Guid.NewGuid(), copy = Guid.NewGuid();
        var store = new DedicatedEncoderBindingsStore();
        store.Save(profile, new DedicatedEncoderBindingsStore.State(new() { "ded:16d0:4751" }, new())
        {
            DeviceSettings = new() { ["ded:16d0:4751"] = new() { Speed = 5 } }
        });
        store.DuplicateToProfile(profile, copy);

        Assert.Equal((1, 3), store.Load(copy).DeviceSettings!["ded:16d0:4751"].GetSpeedFactors());
    }

    [Fact]
    public void An_unreadable_midi_file_is_not_overwritten_by_a_mode_choice()
    {
        CoreHome.Create();
        Guid profile = Guid.NewGuid();
        string file = Path.Combine(global::HangarControl.Services.StoragePaths.GetProfileFolder(profile), "midi_device.json");
        // The file is cut off mid-array, so it cannot be parsed.
        File.WriteAllText(file, "{\"enabledInputs\": [\"midi:1\"], \"bindings\": [");

        // SetDeviceMode throws instead of writing, and the file keeps its exact text.
        Assert.ThrowsAny<Exception>(() => new global::HangarControl.Services.Midi.MidiDeviceBindingsStore().SetDeviceMode(profile, "midi:1", "MCU"));
        Assert.Equal("{\"enabledInputs\": [\"midi:1\"], \"bindings\": [", File.ReadAllText(file));
    }

    [Fact]
    public void Replaced_controller_ids_resolve_through_chained_aliases()
    {
        CoreHome.Create();
        Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid();
        DeviceIdAliases.Record(a, b);
        DeviceIdAliases.Record(b, c);
        // Aliases chain: a to b to c resolves a to c.
        Assert.Equal(c, DeviceIdAliases.Resolve(a));
        Assert.True(DeviceIdAliases.Same(a, c));
        // Same is one-way: it holds from the old id to its replacement but not back.
        Assert.False(DeviceIdAliases.Same(c, a));
        DeviceIdAliases.Record(a, a);   // ignored
        Assert.Equal(c, DeviceIdAliases.Resolve(a));
    }

    [Fact]
    public void Variable_capability_boards_bind_by_what_they_report()
    {
        // 8 buttons, X and Y, one hat and constant padding.
        var caps = HidCapabilitiesReader.FromDescriptor(new ReportDescriptor(new byte[]
        {
            0x05, 0x01, 0x09, 0x04, 0xA1, 0x01,
            0x05, 0x09, 0x19, 0x01, 0x29, 0x08, 0x15, 0x00, 0x25, 0x01, 0x75, 0x01, 0x95, 0x08, 0x81, 0x02,
            0x05, 0x01, 0x09, 0x30, 0x09, 0x31, 0x15, 0x00, 0x26, 0xFF, 0x00, 0x75, 0x08, 0x95, 0x02, 0x81, 0x02,
            0x09, 0x39, 0x15, 0x00, 0x25, 0x07, 0x75, 0x04, 0x95, 0x01, 0x81, 0x42,
            0x75, 0x04, 0x95, 0x01, 0x81, 0x01,
            0xC0,
        }));
        Assert.Equal((true, 8, 2, 1), (caps.IsValid, caps.ButtonCount, caps.AxisCount, caps.HatSwitchCount));

        // A board with these vendor and product ids binds by its capability signature rather than
        // by its instance id.
        var leonardo = new HardwareId(0x2341, 0x8036);
        DeviceCapabilitySignature Sig(int buttons) => new() { VendorId = 0x2341, ProductId = 0x8036, ButtonCount = buttons, AxisCount = 2, HatCount = 1 };
        Guid instance = Guid.NewGuid();
        // Two different instance ids with the same signature get the same key. Reporting 16
        // buttons instead of 8 gives a different key.
        Assert.Equal(BindingKeyHelper.GetBindingKey(instance, leonardo, Sig(8)), BindingKeyHelper.GetBindingKey(Guid.NewGuid(), leonardo, Sig(8)));
        Assert.NotEqual(BindingKeyHelper.GetBindingKey(instance, leonardo, Sig(8)), BindingKeyHelper.GetBindingKey(instance, leonardo, Sig(16)));
        // Any other controller binds by its instance.
        Assert.Equal(instance, BindingKeyHelper.GetBindingKey(instance, new HardwareId(0x044F, 0xB10A), Sig(8)));
    }

    [Fact]
    public void Fip_pages_keep_their_soft_buttons_and_bravo_leds_inherit_until_blocked()
    {
        CoreHome.Create();
        Guid profile = Guid.NewGuid();
        var setup = new FipSetup();
        var a = new FipPage { Name = "A" };
        var b = new FipPage { Name = "B" };
        setup.Pages.AddRange(new[] { a, b });
        // Both pages first get a free soft button. Page a holds S1 before the reassignment, as its
        // null button afterwards shows.
        Assert.True(setup.GiveFreeButton(a) && setup.GiveFreeButton(b));
        setup.SetButton(b, "S1");            // taking S1 frees it on page A
        Assert.Equal((null, "S1"), (a.Button, b.Button));
        var store = new LogitechFipStore();
        // The setup is saved under the panel's serial and read back through a new Load, and S1
        // still leads to page B.
        store.Save(profile, new LogitechFipStore.State { Panels = { ["serial"] = setup } });
        Assert.Equal("B", store.Load(profile).Panels["serial"].PageFor("S1")!.Name);

        Guid parent = Guid.NewGuid(), child = Guid.NewGuid();
        var leds = new BravoLedBindingStore();
        leds.SetBinding(parent, new BravoLedBinding { LedId = "GEAR_N_GREEN", SimVar = "GEAR CENTER POSITION", Condition = "=", ConditionValue = 100 });
        // The child has no binding of its own. Resolving with the child first and the parent after
        // finds the parent's binding and marks it as inherited.
        Assert.True(leds.ResolveBinding(new[] { child, parent }, "GEAR_N_GREEN") is { binding: not null, inheritedFromClass: true });
        // A tombstone on the child hides the parent's binding. A new store instance sees it too,
        // so the tombstone is saved to disk.
        leds.ClearWithTombstone(child, "GEAR_N_GREEN");
        Assert.Null(new BravoLedBindingStore().ResolveBinding(new[] { child, parent }, "GEAR_N_GREEN").binding);
        // Clear removes the child's tombstone, so the parent's binding is inherited again and is
        // the only one resolved.
        leds.Clear(child, "GEAR_N_GREEN");
        Assert.Single(leds.ResolveAllBindings(new[] { child, parent }));
    }

    [Fact]
    public void An_unreadable_fip_panel_list_is_not_overwritten_when_a_panel_is_numbered()
    {
        CoreHome.Create();
        // The panel list is a single file in the roaming application data folder, not one per
        // profile.
        string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HangarControl", "logitech-fip-panels.json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, "{\"SERIAL1\": {\"number\": 2,");

        // With the list unreadable, a new serial is numbered 1 and the damaged file is left as it
        // was.
        Assert.Equal(1, LogitechFipStore.PanelsFor(new[] { "SERIAL2" })["SERIAL2"].Number);
        Assert.Equal("{\"SERIAL1\": {\"number\": 2,", File.ReadAllText(file));
    }

    [Fact]
    public void A_switch_panel_file_that_cannot_be_read_is_not_overwritten_by_a_binding()
    {
        CoreHome.Create();
        Guid profile = Guid.NewGuid();
        var store = new global::HangarControl.Services.LogitechSwitchPanel.LogitechSwitchPanelBindingsStore();
        store.SetSwitchBinding(profile, "logitech:switchpanel:0", "Switch_BAT_On", new() { ActionType = 1, EventName = "MASTER_BATTERY_ON" });
        string file = Path.Combine(global::HangarControl.Services.StoragePaths.GetProfileFolder(profile), "logitech_switch_panel.json");
        // Keeps the text of the first save to compare against after the refused save.
        string saved = File.ReadAllText(file);

        // Locked while a setter reads it, free again when the setter writes.
        global::HangarControl.Services.LogitechSwitchPanel.LogitechSwitchPanelBindingsStore.State state;
        // FileShare.None keeps Load from opening the file while this stream is open. The stream is
        // closed again before Save runs.
        using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))
            state = store.Load(profile);
        state.SwitchBindings!["logitech:switchpanel:0|Gear_UP"] = new() { ActionType = 1, EventName = "GEAR_UP" };
        // Saving a state that came from the failed read throws, and the saved bindings stay as
        // they were.
        Assert.ThrowsAny<Exception>(() => store.Save(profile, state));
        Assert.Equal(saved, File.ReadAllText(file));

        // An unparsable file is set aside, and the next binding is saved.
        File.WriteAllText(file, "{\"enabledDevices\": [");
        store.SetSwitchBinding(profile, "logitech:switchpanel:0", "Gear_UP", new() { ActionType = 1, EventName = "GEAR_UP" });
        // The unparsable text is copied to the file name plus .corrupt.bak, and the new binding
        // reads back afterwards.
        Assert.Equal("{\"enabledDevices\": [", File.ReadAllText(file + ".corrupt.bak"));
        Assert.Equal("GEAR_UP", store.GetSwitchBinding(profile, "logitech:switchpanel:0", "Gear_UP")!.EventName);
    }

    [Fact]
    public void An_unparsable_radio_or_multi_panel_file_is_set_aside_and_a_binding_can_be_saved_again()
    {
        CoreHome.Create();
        Guid profile = Guid.NewGuid();
        string file = Path.Combine(global::HangarControl.Services.StoragePaths.GetProfileFolder(profile), "logitech_radio_panel.json");
        File.WriteAllText(file, "{\"enabledDevices\": [");

        var store = new global::HangarControl.Services.LogitechRadioPanel.LogitechRadioPanelBindingsStore();
        // Setting a mode config on the damaged radio panel file sets the old text aside the same
        // way and stores the swap event.
        store.SetModeConfig(profile, "logitech:radiopanel:0", 1, "COM1", new() { SwapEvent = "COM_STBY_RADIO_SWAP" });
        Assert.Equal("{\"enabledDevices\": [", File.ReadAllText(file + ".corrupt.bak"));
        Assert.Equal("COM_STBY_RADIO_SWAP", store.GetModeConfig(profile, "logitech:radiopanel:0", 1, "COM1").SwapEvent);

        file = Path.Combine(global::HangarControl.Services.StoragePaths.GetProfileFolder(profile), "logitech_multi_panel.json");
        File.WriteAllText(file, "{\"enabledDevices\": [");
        // The multi panel store applies the same rule to its own file.
        var multi = new global::HangarControl.Services.LogitechMultiPanel.LogitechMultiPanelBindingsStore();
        multi.SetButtonBinding(profile, "logitech:multipanel:0", "AP", new() { EventName = "AP_MASTER" });
        Assert.Equal("{\"enabledDevices\": [", File.ReadAllText(file + ".corrupt.bak"));
        Assert.Equal("AP_MASTER", multi.GetButtonBinding(profile, "logitech:multipanel:0", "AP")!.EventName);
    }
}
