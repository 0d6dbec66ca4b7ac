using System;
using System.Collections.Generic;
using System.Linq;

namespace HangarControl.Services.ControlBindings
{
    /// <summary>
    /// Matches the input-device identities inside an imported profile bundle
    /// to devices on THIS machine.
    ///
    /// <para>Every binding is keyed by a device id. DirectInput instance ids
    /// differ between machines, so a bundle exported from machine A arrives
    /// on machine B carrying ids that do not exist there, and every binding
    /// looks unbound. This matcher gives each remote device its local
    /// equal.</para>
    ///
    /// <para>It uses the hardware id (VID:PID) first and the name second:
    /// the same VID:PID can be wired up more than once, and for those a name
    /// is all that separates one device from another.</para>
    /// </summary>
    public static class ProfileImportMatcher
    {
        /// <summary>
        /// DirectInput device instance ids end in a fixed byte suffix. This is
        /// how a device id is recognised without needing a SharpDX type in a
        /// service that does not otherwise reference SharpDX.
        /// </summary>
        public static bool IsDirectInputId( Guid id )
        {
            // The "D" format renders the guid as lowercase hex in hyphenated groups. The suffix
            // covers the whole last group and is compared ignoring case, so a match depends only
            // on those digits and not on how they are cased.
            return id.ToString( "D" ).EndsWith( "444553540000",
                StringComparison.OrdinalIgnoreCase );
        }

        /// <summary>A device known in this profile.</summary>
        public sealed class LocalDevice
        {
            /// <summary>
            /// Unique key within the list LocalDevices returns; Propose's ToDictionary depends on
            /// it.
            /// </summary>
            public Guid    Id           { get; set; }
            public string  Name         { get; set; } = "";
            public string? FriendlyName { get; set; }

            /// <summary>
            /// The hardware identity, taken from the saved device settings or
            /// from the connected device, so a device that is not plugged in
            /// can still be matched.
            /// </summary>
            public int?    VendorId     { get; set; }
            public int?    ProductId    { get; set; }

            public bool    Connected    { get; set; }

            public string Label
            {
                get
                {
                    // A friendly name is shown only when it adds something: it is not blank and
                    // does not equal Name ignoring case. Example: FriendlyName "Throttle", Name
                    // "Quadrant" gives "Throttle (Quadrant)".
                    var friendly = !string.IsNullOrWhiteSpace( FriendlyName )
                        && !string.Equals( FriendlyName, Name,
                            StringComparison.OrdinalIgnoreCase );
                    var title = friendly
                        ? FriendlyName + " (" + Name + ")"
                        : Name;
                    // LocalDevices also sorts by this text, so the suffix puts disconnected
                    // devices after connected ones that share a title.
                    return Connected ? title : title + "  (not connected)";
                }
            }
        }

        /// <summary>How confident a proposed match is.</summary>
        public enum MatchKind
        {
            /// <summary>Same raw id: no remapping needed.</summary>
            SameId,

            /// <summary>
            /// Not a DirectInput device (virtual or voice) — identity doesn't
            /// depend on the machine. Carried over unchanged.
            /// </summary>
            Stable,

            /// <summary>Same VID:PID, and the only device with that VID:PID.</summary>
            HardwareId,

            /// <summary>Same VID:PID and the same name.</summary>
            HardwareIdAndName,

            /// <summary>Same name, and the only device with that name.</summary>
            Name,

            /// <summary>The user picked a different device.</summary>
            Manual,

            /// <summary>No match on this machine.</summary>
            None,
        }

        /// <summary>One source device and what it has been matched to.</summary>
        public sealed class DeviceMatch
        {
            /// <summary>The device as it was on the machine that exported.</summary>
            public ProfileExportService.DeviceMapEntry Source { get; init; } = new();

            /// <summary>
            /// The local device to use instead, or null to leave every
            /// binding on the imported device untouched.
            /// </summary>
            public LocalDevice? Target { get; set; }

            /// <summary>
            /// Defaults to SameId because that is the first member. Propose assigns every match a
            /// kind explicitly.
            /// </summary>
            public MatchKind Kind { get; set; }

            /// <summary>True when the bindings would actually change.</summary>
            public bool Remaps => Target != null && Target.Id != Source.RawDeviceId;

            /// <summary>
            /// True for matches the user should be asked about explicitly:
            /// nothing found, or a name-only guess.
            /// </summary>
            public bool NeedsAttention => Kind == MatchKind.None
                                       || Kind == MatchKind.Name;

            public string SourceLabel
            {
                get
                {
                    // Same friendly-name rule as LocalDevice.Label, applied to the exported names.
                    var friendly = !string.IsNullOrWhiteSpace( Source.FriendlyName )
                        && !string.Equals( Source.FriendlyName, Source.DisplayName,
                            StringComparison.OrdinalIgnoreCase );
                    var title = friendly
                        ? Source.FriendlyName + " (" + Source.DisplayName + ")"
                        : Source.DisplayName;
                    // The hardware id is shown only when both halves exist, as four uppercase hex
                    // digits each. Example: VendorId 4660 and ProductId 22136 give "
                    // [1234:5678]".
                    if ( Source.VendorId.HasValue && Source.ProductId.HasValue )
                        title += "  [" + $"{Source.VendorId:X4}:{Source.ProductId:X4}" + "]";
                    return title;
                }
            }
        }

        /// <summary>
        /// Every DirectInput device configured in any local profile, plus
        /// every DirectInput device physically connected right now. A device
        /// that is connected but has never been configured is still a valid
        /// match target, since the import is about to configure it.
        /// </summary>
        public static List<LocalDevice> LocalDevices()
        {
            // Keyed by instance id, so a device that is both saved and connected ends up as one
            // entry.
            var byId = new Dictionary<Guid, LocalDevice>();

            try
            {
                var store = new ProfileStore();
                var data  = store.Load();

                foreach ( var profile in data.Profiles )
                {
                    IReadOnlyList<DeviceStore.DeviceDto> devices;
                    try
                    {
                        // Each profile gets its own try, so one unreadable profile skips only that
                        // profile. The outer catch handles a failure of the store itself.
                        devices = HangarControl.Services.Caching.DeviceConfigCache.Instance
                                               .GetDevices( profile.Id );
                    }
                    catch { continue; } // a broken profile is not a match target

                    foreach ( var d in devices )
                    {
                        // Only real DirectInput instance ids are match targets. Empty ids and
                        // other id kinds are never candidates.
                        if ( d.Id == Guid.Empty || !IsDirectInputId( d.Id ) ) continue;
                        // Devices whose display name starts with "TouchPanel" are excluded from
                        // the target list.
                        if ( (d.DisplayName ?? string.Empty).StartsWith( "TouchPanel",
                                StringComparison.OrdinalIgnoreCase ) ) continue;

                        // The same device can appear in several profiles; keep
                        // the first entry and fill in what it lacks.
                        if ( !byId.TryGetValue( d.Id, out var dev ) )
                        {
                            dev = new LocalDevice
                            {
                                Id   = d.Id,
                                Name = (d.DisplayName ?? string.Empty).Trim()
                            };
                            byId[ d.Id ] = dev;
                        }
                        // The first non-blank friendly name from any profile is kept; later
                        // profiles never overwrite it.
                        if ( string.IsNullOrWhiteSpace( dev.FriendlyName )
                            && !string.IsNullOrWhiteSpace( d.FriendlyName ) )
                        {
                            dev.FriendlyName = d.FriendlyName.Trim();
                        }
                        // VendorId and ProductId are copied only as a pair, so both always come
                        // from the same saved entry.
                        if ( dev.VendorId is null && d.VendorId is not null
                          && d.ProductId is not null )
                        {
                            dev.VendorId  = d.VendorId;
                            dev.ProductId = d.ProductId;
                        }
                    }
                }
            }
            catch ( Exception ex )
            {
                // Matching is best-effort: an unreadable profile just means
                // fewer local devices to match against.
                App.Logger?.LogWarning( nameof( ProfileImportMatcher ), "PIM-W001",
                    $"Could not read saved devices: {ex.Message}" );
            }

            // Connected devices count even if no profile has configured them.
            try
            {
                var names = HangarControl.Services.Caching.DevicePresenceCache.Instance
                                        .GetPresentDevicesWithNames();
                var hardware = HangarControl.Services.Caching.DevicePresenceCache.Instance
                                           .GetPresentHardwareIds();
                // Runs after the saved pass on purpose: live data overwrites the saved name and
                // the saved VID:PID.
                foreach ( var kv in names )
                {
                    if ( !IsDirectInputId( kv.Key ) ) continue;

                    if ( !byId.TryGetValue( kv.Key, out var dev ) )
                    {
                        dev = new LocalDevice { Id = kv.Key };
                        byId[ kv.Key ] = dev;
                    }
                    dev.Connected = true;
                    // A blank live name keeps the saved name instead of erasing it.
                    if ( !string.IsNullOrWhiteSpace( kv.Value ) )
                        dev.Name = kv.Value.Trim();

                    // A connected device missing from the hardware snapshot keeps whatever VID:PID
                    // was saved for it.
                    if ( hardware.TryGetValue( kv.Key, out var hw ) )
                    {
                        dev.VendorId  = hw.VendorId;
                        dev.ProductId = hw.ProductId;
                    }
                }
            }
            catch ( Exception ex )
            {
                App.Logger?.LogWarning( nameof( ProfileImportMatcher ), "PIM-W002",
                    $"Could not read connected devices: {ex.Message}" );
            }

            // Connected devices come first, then alphabetical by the full label, ignoring case.
            return byId.Values
                .OrderByDescending( d => d.Connected )
                .ThenBy( d => d.Label, StringComparer.OrdinalIgnoreCase )
                .ToList();
        }

        /// <summary>
        /// Propose a local device for every source device in a bundle.
        /// </summary>
        public static List<DeviceMatch> Propose( IEnumerable<ProfileExportService.DeviceMapEntry> sources )
        {
            return Propose( sources, LocalDevices() );
        }

        /// <summary>
        /// Variant of <see cref="Propose(IEnumerable{ProfileExportService.DeviceMapEntry})"/>
        /// taking the local devices explicitly, so callers can recompute a
        /// suggestion after the user has changed a choice without rescanning
        /// every profile.
        /// </summary>
        public static List<DeviceMatch> Propose(
            IEnumerable<ProfileExportService.DeviceMapEntry> sources,
            IReadOnlyList<LocalDevice> local )
        {
            // Sources that repeat a raw id collapse to their first entry, so each device id yields
            // exactly one match.
            var matches = sources
                .GroupBy( s => s.RawDeviceId )
                .Select( g => g.First() )
                .Select( s => new DeviceMatch { Source = s } )
                .ToList();

            // ToDictionary throws on a repeated Id, so local must hold distinct ids.
            var byId = local.ToDictionary( d => d.Id );

            var used = new HashSet<Guid>(); // a device can be claimed once

            // Devices that are not DirectInput (virtual, voice) carry over
            // untouched; a DirectInput id that also exists here needs no
            // remapping.
            foreach ( var m in matches )
            {
                var s = m.Source;

                // The voice family is treated as Stable even if its id looks like a DirectInput
                // id.
                if ( !IsDirectInputId( s.RawDeviceId )
                    || string.Equals( s.Family, "voice", StringComparison.OrdinalIgnoreCase ) )
                {
                    m.Kind = MatchKind.Stable;
                }
                else if ( byId.TryGetValue( s.RawDeviceId, out var same ) )
                {
                    m.Kind   = MatchKind.SameId;
                    m.Target = same;
                    used.Add( same.Id );
                }
            }

            // This snapshot is taken once and never shrinks. The uniqueness counts below therefore
            // measure against every initially unmatched source, including ones already matched
            // earlier in the loop.
            var unmatched = matches.Where( m => m.Target is null
                                             && m.Kind != MatchKind.Stable ).ToList();

            // A candidate is accepted only when its lookup is unambiguous on
            // both sides: one local device, and one remote device asking.
            foreach ( var m in unmatched )
            {
                var s     = m.Source;
                var names = SourceNames( s );
                LocalDevice? target = null;
                var kind = MatchKind.None;

                // A source with a full VID:PID never falls back to name-only matching, even when
                // no local device shares its hardware id.
                if ( s.VendorId.HasValue && s.ProductId.HasValue )
                {
                    // 1. Vendor/device VID:PID — stable across machines, unlike
                    //    the driver-assigned instance id.
                    var candidates = local.Where( d =>
                        !used.Contains( d.Id )
                        && d.VendorId == s.VendorId
                        && d.ProductId == s.ProductId
                    ).ToList();

                    // The count includes s itself, so 1 means it is the only source with this
                    // VID:PID. Two identical sticks in the bundle give 2, and neither matches on
                    // hardware id alone.
                    int sameHardwareOnSource = unmatched.Count( o =>
                        o.Source.VendorId  == s.VendorId &&
                        o.Source.ProductId == s.ProductId );

                    if ( candidates.Count == 1 && sameHardwareOnSource == 1 )
                    {
                        target = candidates[ 0 ];
                        kind   = MatchKind.HardwareId;
                    }
                    else if ( candidates.Count > 0 )
                    {
                        // Several devices share this VID:PID: the name has to
                        // tell them apart, on both sides.
                        var named = candidates.Where( d =>
                            names.Contains( d.Name )
                            || (d.FriendlyName != null && names.Contains( d.FriendlyName ))
                        ).ToList();

                        // Two sources count as the same named device when any of their names
                        // overlap, ignoring case.
                        int sameNamedHardwareOnSource = unmatched.Count( o =>
                            o.Source.VendorId  == s.VendorId &&
                            o.Source.ProductId == s.ProductId &&
                            SourceNames( o.Source ).Overlaps( names ) );

                        // If several local devices of this hardware share the name, or several
                        // sources do, the device is left unmatched.
                        if ( named.Count == 1 && sameNamedHardwareOnSource == 1 )
                        {
                            target = named[ 0 ];
                            kind   = MatchKind.HardwareIdAndName;
                        }
                    }
                }
                else
                {
                    // 2. Name — only for sources without a hardware id, and
                    //    only when unambiguous.
                    var candidates = local.Where( d =>
                        !used.Contains( d.Id )
                        && (names.Contains( d.Name )
                            || (d.FriendlyName != null && names.Contains( d.FriendlyName )))
                    ).ToList();

                    // The name must also be unique among the UNMATCHED source
                    // devices, otherwise two remote controls with the same name
                    // would both latch onto our one local device.
                    int sameNameOnSource = unmatched.Count( o =>
                        SourceNames( o.Source ).Overlaps( names ) );

                    // A source with no usable name has an empty set, so it never gets a name
                    // match.
                    if ( candidates.Count == 1 && sameNameOnSource == 1 )
                    {
                        target = candidates[ 0 ];
                        kind   = MatchKind.Name;
                    }
                }

                // The claim narrows the candidate lists for later sources, so the order of sources
                // in the bundle decides which one reaches an uncontested device first.
                if ( target != null && used.Add( target.Id ) )
                {
                    m.Target = target;
                    m.Kind   = kind;
                }
                else
                {
                    // Every remaining source ends as None, which NeedsAttention flags for the
                    // user.
                    m.Kind = MatchKind.None;
                }
            }

            return matches;
        }

        /// <summary>
        /// Every name a source device is known by — its displayed name and
        /// its friendly one — so an exact match against either counts.
        /// </summary>
        private static HashSet<string> SourceNames( ProfileExportService.DeviceMapEntry s )
        {
            // Names are trimmed and compared ignoring case, the same way local names are trimmed
            // when they are collected.
            var names = new HashSet<string>( StringComparer.OrdinalIgnoreCase );
            if ( !string.IsNullOrWhiteSpace( s.DisplayName ) ) names.Add( s.DisplayName.Trim() );
            if ( !string.IsNullOrWhiteSpace( s.FriendlyName ) ) names.Add( s.FriendlyName.Trim() );
            return names;
        }
    }
}
