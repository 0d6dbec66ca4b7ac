/*
 * Produces synthetic row keys for binding rows that do not come from DirectInput devices: two
 * fixed keys for the WingFlex HID panels, plus one key per extra MIDI bank. A MIDI input's key is
 * an MD5 hash of its id, so the same id gives the same Guid on every run. ForProfile reads the
 * profile's saved MIDI state and adds one row for each bank above the first. Each of those rows
 * links back to its input's base key through ParentRawDeviceId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using HangarControl.Diagnostics.Services;
using HangarControl.Services.Hardware;
using HangarControl.Services.Midi;

namespace HangarControl.Services.ControlBindings;

/// <summary>Synthetic row keys for hardware devices that publish non-DirectInput control ranges.</summary>
public static class ExtraBindingScopes
{
    /// <summary>WingFlex FCU CUBE HID endpoint.</summary>
    public static readonly Guid WingFlexFcuCube = Guid.Parse("57494E47-464C-4558-4355-424500000001");

    /// <summary>WingFlex RMP HID endpoint (radio management panel).</summary>
    public static readonly Guid WingFlexRmp = Guid.Parse("57494E47-464C-4558-524D-500000000002");

    /// <summary>Stable Guid for a MIDI input port.</summary>
    public static Guid MidiGuid(string input)
    {
        // A null or empty id maps to Guid.Empty rather than to a hash. The 16-byte MD5 digest
        // fills a Guid exactly, so ids differing only in case hash to different keys.
        if (string.IsNullOrEmpty(input)) return Guid.Empty;
        using var md5 = MD5.Create();
        return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(input)));
    }

    /// <summary>Synthetic key for a bank of a MIDI input.</summary>
    public static Guid MidiBankKey(string midiInputId, int bank)
    {
        // Bank 0 and negative banks share the input's own key, so the first bank is the device row
        // itself. A higher bank hashes a suffixed id; for example, bank 2 of "X" hashes "X|bank2".
        if (bank <= 0) return MidiGuid(midiInputId);
        return MidiGuid($"{midiInputId}|bank{bank}");
    }

    /// <summary>All profile row scopes: HID synthetic inputs + extra bank scopes for every MIDI input from this profile's file.</summary>
    public static List<Scope> ForProfile(Guid profileId, int extraMidiBanks = 0)
    {
        var list = new List<Scope>
        {
            new() { RawKey = WingFlexFcuCube, Kind = "wingflex-fcu-cube", Label = "WingFlex FCU CUBE" },
            new() { RawKey = WingFlexRmp, Kind = "wingflex-rmp", Label = "WingFlex RMP" }
        };

        try
        {
            var state = new MidiDeviceBindingsStore().Load(profileId);
            // Input ids come from four places in the saved state and are merged here without
            // regard to case, so "Foo" and "foo" yield a single set of rows.
            var inputs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var b in state.Bindings ?? new List<MidiDeviceBindingsStore.MidiDeviceBinding>())
            {
                if (!string.IsNullOrWhiteSpace(b.DeviceId)) inputs.Add(b.DeviceId);
            }

            foreach (var id in state.BankCounts?.Keys ?? Enumerable.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(id)) inputs.Add(id);
            }

            foreach (var id in state.DeviceModes?.Keys ?? Enumerable.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(id)) inputs.Add(id);
            }

            foreach (var id in state.EnabledInputs ?? new List<string>())
            {
                if (!string.IsNullOrWhiteSpace(id)) inputs.Add(id);
            }

            foreach (var input in inputs)
            {
                int bankCount = 1;
                if (state.BankCounts != null && state.BankCounts.TryGetValue(input, out var saved))
                    bankCount = Math.Max(1, saved);
                // Worked example: a saved count of 3 with extraMidiBanks 1 gives totalBanks 4, and
                // the loop adds banks 1 to 3 labelled "bank 2" to "bank 4". A saved 0, or no
                // entry, counts as 1; with no extra banks that adds no rows.
                var totalBanks = bankCount + Math.Max(0, extraMidiBanks);
                for (var bank = 1; bank < totalBanks; bank++)
                {
                    list.Add(new Scope
                    {
                        RawKey = MidiBankKey(input, bank),
                        Kind = "midi-bank",
                        Label = $"{input} bank {bank + 1}",
                        MidiInputId = input,
                        Bank = bank,
                        ParentRawDeviceId = MidiGuid(input)
                    });
                }
            }
        }
        catch (Exception ex)
        {
            // A load failure is only logged. The list still holds the two HID rows and any bank
            // rows added before the exception.
            HcLog.Trace("ExtraBindingScopes", $"[ExtraBindingScopes] MIDI banks for {profileId:D}: {ex.Message}");
        }

        return list;
    }

    /// <summary>
    /// Describes one binding row. Bank and MidiInputId are set only for "midi-bank" rows, and
    /// ParentRawDeviceId holds the base key of the owning MIDI input.
    /// </summary>
    public sealed class Scope
    {
        public Guid RawKey { get; init; }
        public string Kind { get; init; } = "";
        public string Label { get; init; } = "";
        public string? MidiInputId { get; init; }
        public int Bank { get; init; }
        public Guid? ParentRawDeviceId { get; init; }
    }
}
