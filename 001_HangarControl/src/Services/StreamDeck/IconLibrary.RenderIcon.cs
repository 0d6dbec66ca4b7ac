/*
 * Turns an icon id and a set of render options into PNG bytes for one Stream Deck key. RenderIcon
 * resolves aliases, rejects ids that GetIcon does not know, rewrites the colours in the caller's
 * options, and then checks a shared render cache keyed on the resolved id plus those options. On a
 * miss it draws into a new Skia surface from one of three sources: a stored brand PNG, a
 * registered user picture path, or a large switch that maps each built-in id to a draw routine
 * with a fixed accent and caption. It then encodes the result and stores it. The cache is guarded
 * by _cacheLock and user paths by _iconsLock, while _brandIconPngBytes is read outside both locks.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SkiaSharp;

namespace HangarControl.Services.StreamDeck;

/// <summary>
/// Provides Stream Deck button icons as PNG image data.
/// Uses SkiaSharp for image rendering with aircraft switch representation.
/// </summary>
public partial class IconLibrary
{
    /// <summary>
    /// Renders one button image as PNG bytes, a square of options.Size pixels. The id is looked up
    /// in this order: brand logo, then user-supplied picture, then the built-in switch table below.
    /// The first match wins and the later sources are never drawn. Ids unknown to GetIcon return a
    /// placeholder before any colour handling or caching happens.
    /// </summary>
    public byte[] RenderIcon(string iconId, IconRenderOptions options)
    {
        // Handle legacy icon aliases
        iconId = ResolveIconId(iconId) ?? iconId;

        // Check if icon exists
        var icon = GetIcon(iconId);
        // Unknown ids return early. That placeholder is never cached, and options is left
        // untouched because the colour sanitising below has not run yet.
        if (icon == null)
        {
            // RenderPlaceholder receives only a width and a height, both set to Size here, and
            // gets no canvas, id or colours. Nothing about the requested id or the caller's colour
            // choices can therefore reach this image. It is a different helper from
            // DrawPlaceholder in the default branch, which draws onto this method's canvas and
            // does receive the id.
            return RenderPlaceholder(options.Size, options.Size);
        }

        // Sanitize colors for SkiaSharp
        options.BackgroundColor = SafeColor(options.BackgroundColor, "#00000000", "#1a1a1a");
        // These writes, with the background one above, change the caller's options instance rather
        // than a copy. They run before the cache key is built, so the key holds the same colour
        // values the drawing code reads.
        options.IconColor = SafeColor(options.IconColor, "#FFFFFF", "#FFFFFF");
        // This rewriting sits above the cache lookup, so it also runs on calls that end in a cache
        // hit. The caller's options object comes back rewritten whether or not anything was drawn.
        // A caller that reuses one options instance passes the already rewritten strings on its
        // next call.
        options.StateColor = SafeColor(options.StateColor, "#FFFFFF", "#00ff00");

        // Generate cache key
        var cacheKey = $"{iconId}_{options.Size}_{options.BackgroundColor}_{options.IconColor}_{options.ShowStateIndicator}_{options.StateColor}_{options.IndicatorPosition}_{options.Position}_{options.OnText}_{options.OffText}";

        // The key holds only the options listed in the string above. Any new option that changes
        // the drawn image must be added there as well, or a render with a different value returns
        // an image cached for another. The lock covers only the lookup and rendering runs outside
        // it, so two threads asking for the same key can both render, and the later store replaces
        // the earlier one.
        lock (_cacheLock)
        {
            // NoCache skips this lookup and every store below, so such renders neither read nor
            // fill the cache. On a hit the array returned is the instance held in the cache.
            if (!options.NoCache && _renderCache.TryGetValue(cacheKey, out var cached))
                return cached;
        }

        // One square surface of Size × Size pixels; Size must be positive for SkiaSharp to create
        // it. Every snapshot below is taken and disposed while this surface is still alive.
        using var surface = SKSurface.Create(new SKImageInfo(options.Size, options.Size));
        // The canvas belongs to surface and is usable only while surface is alive, which the using
        // declaration keeps true until the method returns. The brand, user and switch paths all
        // draw into this one canvas, and each snapshot reads what has been drawn so far. The clear
        // below passes the rewritten background through SKColor.Parse, with #1a1a1a used only when
        // the value is null. A string Parse cannot read makes it throw before anything is drawn.
        var canvas = surface.Canvas;

        // Clear to background color
        canvas.Clear(SKColor.Parse(options.BackgroundColor ?? "#1a1a1a"));

        // padding is 5% of the side, kept as a float: a 72 px key gives 3.6 px and a 144 px key
        // gives 7.2 px.
        int size = options.Size;
        // padding goes to most draw routines in the switch, including DrawPlaceholder.
        // RenderBrandIcon, RenderUserIcon and DrawLcdCompositeButton do not receive it and work
        // from size, plus options for the user and LCD paths. Changing the 5% factor therefore
        // moves the generic, MIL, pos3, magneto, push button, rocker, guarded, gauge and
        // adjustment drawings, while logos, user pictures and LCD faceplates stay the same.
        var padding = size * 0.05f;

        // Check for brand logo icons (PNG data)
        if (_brandIconPngBytes.TryGetValue(iconId, out var logoPngData))
        {
            // Brand logos bypass the switch table and receive only the size. Colour options other
            // than the background therefore do not change the pixels, though they still split the
            // cache key.
            RenderBrandIcon(canvas, logoPngData, size);
            // Encode directly (do not apply border/state/label) and cache
            using var snapshot = surface.Snapshot();
            // Encoding happens inside the brand block, so the switch and the final snapshot
            // further down are never reached for a logo. Encode turns the snapshot into PNG data,
            // and 100 is the top of the 0 to 100 quality range the argument accepts.
            using var encoded = snapshot.Encode(SKEncodedImageFormat.Png, 100);
            // ToArray yields a managed byte array that stays valid after snapshot and encoded are
            // disposed at the end of this block. The native image and data objects are released
            // before the method returns, but the returned bytes do not depend on them.
            var brandPng = encoded.ToArray();

            // Eviction and store share one locked section, so no other thread holding _cacheLock
            // can change Count between the size check and the insertion. The lock was released
            // after the lookup and is taken again here, so other threads may have changed the
            // cache while this thread was drawing.
            lock (_cacheLock)
            {
                // NoCache is tested again inside the lock instead of skipping the lock. With
                // NoCache set, the lock is still taken and released, but the cache is left exactly
                // as it was.
                if (!options.NoCache)
                {
                    // Makes room before storing. Once Count reaches MaxCacheSize, one entry is
                    // removed (whichever key the collection enumerates first), so the store below
                    // keeps Count at or under the limit. The removal runs even when cacheKey is
                    // already present, in which case the store only replaces it and the count
                    // drops by one.
                    if (_renderCache.Count >= MaxCacheSize)
                        _renderCache.Remove(_renderCache.Keys.First());

                    _renderCache[cacheKey] = brandPng;
                }
            }

            // The value returned is the same array that was just stored, so the rule against
            // modifying returned arrays applies here too. This return ends the call before
            // _iconsLock is ever taken, and that is how a logo takes priority over a user picture
            // with the same id.
            return brandPng;
        }

        // Check for user-supplied custom icons
        string? userIconPath;
        // Only the dictionary read is under _iconsLock, which is separate from the cache lock. The
        // path string is used after release, so a change to the registered paths during rendering
        // does not affect this call.
        lock (_iconsLock)
        {
            // TryGetValue leaves userIconPath null when no picture is registered for the id, and
            // that null is the only thing the next test checks. Whether a file exists at the path,
            // or can be read, is not checked in this method; the path is simply handed to
            // RenderUserIcon.
            _userIconPaths.TryGetValue(iconId, out userIconPath);
        }

        // User pictures rank below brand logos, so an id present in both is drawn as the logo.
        if (userIconPath != null)
        {
            // Unlike the brand path, the full options reach RenderUserIcon.
            RenderUserIcon(canvas, userIconPath, size, options);
            // The snapshot is taken after RenderUserIcon returns, so the PNG holds whatever it
            // drew over the cleared background and nothing from the switch.
            using var snapshot = surface.Snapshot();
            using var encoded = snapshot.Encode(SKEncodedImageFormat.Png, 100);
            var userPng = encoded.ToArray();

            // As on the brand path, _cacheLock is taken fresh here. _iconsLock was already
            // released above, so this method never holds the two locks at the same time.
            lock (_cacheLock)
            {
                if (!options.NoCache)
                {
                    // Same eviction rule as the brand path above.
                    if (_renderCache.Count >= MaxCacheSize)
                        _renderCache.Remove(_renderCache.Keys.First());

                    _renderCache[cacheKey] = userPng;
                }
            }

            // Returning here skips the switch. An id that is both a built-in table entry and a
            // registered user picture is therefore drawn from the picture, unless a brand logo
            // exists for it.
            return userPng;
        }

        // Generic controls - user-customizable controls with all possible options
        switch (iconId)
        {
            // Generic push buttons
            case "generic_push_red":
                // The colour suffix of the id maps to a fixed hex passed as the accent. The same
                // eight values repeat across the generic families below, so a new colour variant
                // should reuse the matching value to stay consistent with its siblings.
                DrawGenericPushButton(canvas, size, padding, options, "#FF0000");
                // Every section ends with break because C# does not allow control to fall from one
                // non-empty section into the next. Each section then reaches the shared snapshot,
                // encode and store after the switch.
                break;
            case "generic_push_green":
                DrawGenericPushButton(canvas, size, padding, options, "#00FF00");
                break;
            case "generic_push_blue":
                DrawGenericPushButton(canvas, size, padding, options, "#0080FF");
                break;
            case "generic_push_amber":
                DrawGenericPushButton(canvas, size, padding, options, "#FFA500");
                break;
            case "generic_push_white":
                DrawGenericPushButton(canvas, size, padding, options, "#FFFFFF");
                break;
            case "generic_push_cyan":
                DrawGenericPushButton(canvas, size, padding, options, "#00FFFF");
                break;
            case "generic_push_magenta":
                DrawGenericPushButton(canvas, size, padding, options, "#FF00FF");
                break;
            case "generic_push_yellow":
                DrawGenericPushButton(canvas, size, padding, options, "#FFFF00");
                break;

            // Generic vertical rockers
            case "generic_vrock_red":
                // Vertical rockers repeat the push family's eight suffixes with the same accents.
                // Every id is its own case label, so a new colour added to one family must be
                // added to each family separately.
                DrawGenericVerticalRocker(canvas, size, padding, options, "#FF0000");
                break;
            case "generic_vrock_green":
                DrawGenericVerticalRocker(canvas, size, padding, options, "#00FF00");
                break;
            case "generic_vrock_blue":
                DrawGenericVerticalRocker(canvas, size, padding, options, "#0080FF");
                break;
            case "generic_vrock_amber":
                DrawGenericVerticalRocker(canvas, size, padding, options, "#FFA500");
                break;
            case "generic_vrock_white":
                DrawGenericVerticalRocker(canvas, size, padding, options, "#FFFFFF");
                break;
            case "generic_vrock_cyan":
                DrawGenericVerticalRocker(canvas, size, padding, options, "#00FFFF");
                break;
            case "generic_vrock_magenta":
                DrawGenericVerticalRocker(canvas, size, padding, options, "#FF00FF");
                break;
            case "generic_vrock_yellow":
                DrawGenericVerticalRocker(canvas, size, padding, options, "#FFFF00");
                break;

            // LCD Blank faceplates (typographic only, no text)
            case "lcd_blank_green":
                // Blank faceplates pass the full size as the second argument and an empty label,
                // whereas the labelled LCD buttons below pass half the size: 72 versus 36 on a 72
                // px key.
                DrawLcdCompositeButton(canvas, size, size, options, "#00FF00", "");
                // The missing label is passed as an empty string, not as null. By contrast, the
                // generic adjustment buttons pass null when they have no caption.
                break;
            case "lcd_blank_blue":
                // Blank faceplates exist only in green, blue, amber and white. Any other blank
                // colour id reaches default if GetIcon knows it, and otherwise gets the early
                // placeholder at the top.
                DrawLcdCompositeButton(canvas, size, size, options, "#0080FF", "");
                break;
            case "lcd_blank_amber":
                DrawLcdCompositeButton(canvas, size, size, options, "#FFA500", "");
                break;
            case "lcd_blank_white":
                DrawLcdCompositeButton(canvas, size, size, options, "#FFFFFF", "");
                break;

            // Generic horizontal rockers
            case "generic_hrock_red":
                // Horizontal rockers use the same eight colour suffixes as the push and vertical
                // rocker families. Like them, they receive padding, unlike the LCD faceplates just
                // above.
                DrawGenericHorizontalRocker(canvas, size, padding, options, "#FF0000");
                break;
            case "generic_hrock_green":
                DrawGenericHorizontalRocker(canvas, size, padding, options, "#00FF00");
                break;
            case "generic_hrock_blue":
                DrawGenericHorizontalRocker(canvas, size, padding, options, "#0080FF");
                break;
            case "generic_hrock_amber":
                DrawGenericHorizontalRocker(canvas, size, padding, options, "#FFA500");
                break;
            case "generic_hrock_white":
                DrawGenericHorizontalRocker(canvas, size, padding, options, "#FFFFFF");
                break;
            case "generic_hrock_cyan":
                DrawGenericHorizontalRocker(canvas, size, padding, options, "#00FFFF");
                break;
            case "generic_hrock_magenta":
                DrawGenericHorizontalRocker(canvas, size, padding, options, "#FF00FF");
                break;
            case "generic_hrock_yellow":
                DrawGenericHorizontalRocker(canvas, size, padding, options, "#FFFF00");
                break;

            // Generic toggle switches
            case "generic_toggle_red":
                // The toggle, indicator and display families that follow use the same eight-colour
                // set. Six generic families in all therefore share one palette and one padding
                // value, and each one calls its own draw routine.
                DrawGenericToggle(canvas, size, padding, options, "#FF0000");
                break;
            case "generic_toggle_green":
                DrawGenericToggle(canvas, size, padding, options, "#00FF00");
                break;
            case "generic_toggle_blue":
                DrawGenericToggle(canvas, size, padding, options, "#0080FF");
                break;
            case "generic_toggle_amber":
                DrawGenericToggle(canvas, size, padding, options, "#FFA500");
                break;
            case "generic_toggle_white":
                DrawGenericToggle(canvas, size, padding, options, "#FFFFFF");
                break;
            case "generic_toggle_cyan":
                DrawGenericToggle(canvas, size, padding, options, "#00FFFF");
                break;
            case "generic_toggle_magenta":
                DrawGenericToggle(canvas, size, padding, options, "#FF00FF");
                break;
            case "generic_toggle_yellow":
                DrawGenericToggle(canvas, size, padding, options, "#FFFF00");
                break;

            // Generic indicator lights
            case "generic_light_red":
                DrawGenericIndicator(canvas, size, padding, options, "#FF0000");
                break;
            case "generic_light_green":
                DrawGenericIndicator(canvas, size, padding, options, "#00FF00");
                break;
            case "generic_light_blue":
                DrawGenericIndicator(canvas, size, padding, options, "#0080FF");
                break;
            case "generic_light_amber":
                DrawGenericIndicator(canvas, size, padding, options, "#FFA500");
                break;
            case "generic_light_white":
                DrawGenericIndicator(canvas, size, padding, options, "#FFFFFF");
                break;
            case "generic_light_cyan":
                DrawGenericIndicator(canvas, size, padding, options, "#00FFFF");
                break;
            case "generic_light_magenta":
                DrawGenericIndicator(canvas, size, padding, options, "#FF00FF");
                break;
            case "generic_light_yellow":
                DrawGenericIndicator(canvas, size, padding, options, "#FFFF00");
                break;

            // Generic displays
            case "generic_display_red":
                // Displays are the last generic family. From here through the MIL entries the
                // accent still comes from the id, while the pos3 cases further down read it from
                // options.
                DrawGenericDisplay(canvas, size, padding, options, "#FF0000");
                break;
            case "generic_display_green":
                DrawGenericDisplay(canvas, size, padding, options, "#00FF00");
                break;
            case "generic_display_blue":
                DrawGenericDisplay(canvas, size, padding, options, "#0080FF");
                break;
            case "generic_display_amber":
                DrawGenericDisplay(canvas, size, padding, options, "#FFA500");
                break;
            case "generic_display_white":
                DrawGenericDisplay(canvas, size, padding, options, "#FFFFFF");
                break;
            case "generic_display_cyan":
                DrawGenericDisplay(canvas, size, padding, options, "#00FFFF");
                break;
            case "generic_display_magenta":
                DrawGenericDisplay(canvas, size, padding, options, "#FF00FF");
                break;
            case "generic_display_yellow":
                DrawGenericDisplay(canvas, size, padding, options, "#FFFF00");
                break;

            // === Military Aircraft Controls (MIL-STD-1472H) ===

            // MIL-STD toggles (8-state labels, square frame)
            case "mil_toggle_white":
                // The MIL families use subsets of the shared palette: toggles and push buttons
                // have four colours each, lever locks, rotaries and guarded toggles have two, and
                // annunciators have four.
                DrawMilToggle(canvas, size, padding, options, "#FFFFFF");
                break;
            case "mil_toggle_red":
                DrawMilToggle(canvas, size, padding, options, "#FF0000");
                break;
            case "mil_toggle_green":
                DrawMilToggle(canvas, size, padding, options, "#00FF00");
                break;
            case "mil_toggle_amber":
                DrawMilToggle(canvas, size, padding, options, "#FFA500");
                break;

            // MIL-STD lever locks (8-state labels, trapezoid frame)
            case "mil_leverlock_white":
                // Lever locks come only in white and red, a smaller set than the MIL toggles,
                // although both use the same accent values for those two colours.
                DrawMilLeverLock(canvas, size, padding, options, "#FFFFFF");
                break;
            case "mil_leverlock_red":
                DrawMilLeverLock(canvas, size, padding, options, "#FF0000");
                break;

            // MIL-STD guarded toggles (guard bar visible)
            case "mil_guarded_red":
                // Guarded toggles use their own red and yellow shades, not the shared palette used
                // by the other families.
                DrawMilGuardedToggle(canvas, size, padding, options, "#C81E1E");
                break;
            case "mil_guarded_yellow":
                DrawMilGuardedToggle(canvas, size, padding, options, "#E0B000");
                break;

            // MIL-STD push buttons (8-state labels, square frame)
            case "mil_push_red":
                // MIL push buttons offer the same four colours as the MIL toggles but list them in
                // a different order. The order has no effect, because a string switch matches by
                // exact, case-sensitive value and not by position.
                DrawMilPushButton(canvas, size, padding, options, "#FF0000");
                break;
            case "mil_push_green":
                DrawMilPushButton(canvas, size, padding, options, "#00FF00");
                break;
            case "mil_push_amber":
                DrawMilPushButton(canvas, size, padding, options, "#FFA500");
                break;
            case "mil_push_white":
                DrawMilPushButton(canvas, size, padding, options, "#FFFFFF");
                break;

            // MIL-STD rotary (octagonal knob with pointer)
            case "mil_rotary_white":
                // Rotaries come only in white and amber, and both pass padding and a fixed accent
                // like the other MIL families.
                DrawMilRotary(canvas, size, padding, options, "#FFFFFF");
                break;
            case "mil_rotary_amber":
                DrawMilRotary(canvas, size, padding, options, "#FFA500");
                break;

            // MIL-STD annunciators (lighted label, 4-side incandescent)
            case "mil_annunciator_red":
                // Annunciators have four colours, with green and white listed after the two
                // warning shades. As elsewhere in the table, the listing order has no effect on
                // matching.
                DrawMilAnnunciator(canvas, size, padding, options, "#FF0000");
                break;
            case "mil_annunciator_amber":
                DrawMilAnnunciator(canvas, size, padding, options, "#FFA500");
                break;
            case "mil_annunciator_green":
                DrawMilAnnunciator(canvas, size, padding, options, "#00FF00");
                break;
            case "mil_annunciator_white":
                DrawMilAnnunciator(canvas, size, padding, options, "#FFFFFF");
                break;

            // Three-position switches (action-aware: toggle / vrock / hrock / rotary / slide)
            case "pos3_toggle":
                {
                    // The second argument to PosIndex is the number of positions. It must match
                    // the count the draw routine lays out: 3 for every pos3 style here and 5 for
                    // the magnetos below. The accent comes from options through AccentOf rather
                    // than from the id, so one id serves every colour.
                    var (col, sel) = (AccentOf(options), PosIndex(options, 3));
                    // The braces around each pos3 section give col and sel their own scope. C#
                    // switch sections share one scope, so without the braces the second
                    // declaration of col in a later section would not compile.
                    DrawThreePosToggle(canvas, size, padding, options, col, sel);
                    break;
                }
            case "pos3_vrock":
                {
                    var (col, sel) = (AccentOf(options), PosIndex(options, 3));
                    // Each pos3 case calls AccentOf and PosIndex itself instead of sharing one
                    // computation. A new pos3 style therefore needs its own block with both calls
                    // and the count 3.
                    DrawThreePosRockerV(canvas, size, padding, options, col, sel);
                    break;
                }
            case "pos3_hrock":
                {
                    var (col, sel) = (AccentOf(options), PosIndex(options, 3));
                    // The tuple is only a compact way to declare two locals at once; it is taken
                    // apart right away and not kept.
                    DrawThreePosRockerH(canvas, size, padding, options, col, sel);
                    break;
                }
            case "pos3_rotary":
                {
                    var (col, sel) = (AccentOf(options), PosIndex(options, 3));
                    DrawThreePosRotary(canvas, size, padding, options, col, sel);
                    break;
                }
            case "pos3_slide":
                {
                    var (col, sel) = (AccentOf(options), PosIndex(options, 3));
                    DrawThreePosSlide(canvas, size, padding, options, col, sel);
                    break;
                }

            // Magneto switches (5-position: OFF, R, L, BOTH, START)
            case "mag_switch":
                {
                    // Five positions, so PosIndex is asked with 5. The five magneto variants
                    // differ only in the caption passed.
                    var sel = PosIndex(options, 5);
                    // No accent is computed for magnetos. DrawMagnetoSwitch receives only the
                    // caption and sel beyond the common arguments, so any colour it uses must come
                    // from options or from the routine itself.
                    DrawMagnetoSwitch(canvas, size, padding, options, "MAGNETOS", sel);
                    break;
                }
            case "mag_switch_1":
                {
                    var sel = PosIndex(options, 5);
                    // The numbered and sided magneto ids all use DrawMagnetoSwitch with the count
                    // 5. Their cache keys still differ through iconId, even though only the
                    // caption string changes between them.
                    DrawMagnetoSwitch(canvas, size, padding, options, "MAG 1", sel);
                    break;
                }
            case "mag_switch_2":
                {
                    var sel = PosIndex(options, 5);
                    DrawMagnetoSwitch(canvas, size, padding, options, "MAG 2", sel);
                    break;
                }
            case "mag_switch_left":
                {
                    var sel = PosIndex(options, 5);
                    DrawMagnetoSwitch(canvas, size, padding, options, "L MAG", sel);
                    break;
                }
            case "mag_switch_right":
                {
                    var sel = PosIndex(options, 5);
                    DrawMagnetoSwitch(canvas, size, padding, options, "R MAG", sel);
                    break;
                }



            // Battery and Avionics Master buttons
            case "elec_battery_airbus_blue":
                // Each of these buttons carries its caption in the id, so different captions
                // already land under different cache keys through iconId.
                DrawAirbusPushButton(canvas, size, padding, options, "#0080FF", "BAT");
                // Airbus push buttons take the accent as the fourth argument and the caption as
                // the fifth. Both are literals, so only the fields in options can vary between
                // renders of one id.
                break;
            case "elec_battery_airbus_green":
                DrawAirbusPushButton(canvas, size, padding, options, "#00FF00", "BAT");
                break;

            case "elec_avionics_airbus_blue":
                // Caption lengths range from 3 characters ("BAT") to 10 ("AVIONICS 1"). This
                // method does no measuring, so fitting the text is left to the draw routine.
                DrawAirbusPushButton(canvas, size, padding, options, "#0080FF", "AVIONICS");
                break;
            case "elec_avionics_airbus_green":
                DrawAirbusPushButton(canvas, size, padding, options, "#00FF00", "AVIONICS");
                break;

            // Airbus A320 specific battery/avionics (same as master but explicit)
            case "elec_battery_1_airbus_blue":
                DrawAirbusPushButton(canvas, size, padding, options, "#0080FF", "BAT 1");
                break;
            case "elec_battery_1_airbus_green":
                DrawAirbusPushButton(canvas, size, padding, options, "#00FF00", "BAT 1");
                break;
            case "elec_battery_2_airbus_blue":
                DrawAirbusPushButton(canvas, size, padding, options, "#0080FF", "BAT 2");
                break;
            case "elec_battery_2_airbus_green":
                DrawAirbusPushButton(canvas, size, padding, options, "#00FF00", "BAT 2");
                break;

            case "elec_avionics_1_airbus_blue":
                DrawAirbusPushButton(canvas, size, padding, options, "#0080FF", "AVIONICS 1");
                break;
            case "elec_avionics_1_airbus_green":
                DrawAirbusPushButton(canvas, size, padding, options, "#00FF00", "AVIONICS 1");
                break;
            case "elec_avionics_2_airbus_blue":
                DrawAirbusPushButton(canvas, size, padding, options, "#0080FF", "AVIONICS 2");
                break;
            case "elec_avionics_2_airbus_green":
                DrawAirbusPushButton(canvas, size, padding, options, "#00FF00", "AVIONICS 2");
                break;

            case "elec_ground_power_airbus_blue":
                DrawAirbusPushButton(canvas, size, padding, options, "#0080FF", "GND PWR");
                break;
            case "elec_ground_power_airbus_green":
                DrawAirbusPushButton(canvas, size, padding, options, "#00FF00", "GND PWR");
                break;

            // On the Airbus side, external power exists only in amber, while ground power has blue
            // and green. The Boeing entries below swap this around, with amber ground power and
            // blue external power.
            case "elec_ext_power_airbus_amber":
                DrawAirbusPushButton(canvas, size, padding, options, "#FFA500", "EXT PWR");
                break;

            // Boeing 737 specific battery/avionics (same as master but explicit)
            case "elec_battery_1_boeing_blue":
                // The Boeing numbered battery and avionics entries match the Airbus ones in id
                // pattern, colours and captions. They differ only in calling DrawBoeingPushButton.
                DrawBoeingPushButton(canvas, size, padding, options, "#0080FF", "BAT 1");
                break;
            case "elec_battery_1_boeing_green":
                DrawBoeingPushButton(canvas, size, padding, options, "#00FF00", "BAT 1");
                break;
            case "elec_battery_2_boeing_blue":
                DrawBoeingPushButton(canvas, size, padding, options, "#0080FF", "BAT 2");
                break;
            case "elec_battery_2_boeing_green":
                DrawBoeingPushButton(canvas, size, padding, options, "#00FF00", "BAT 2");
                break;

            case "elec_avionics_1_boeing_blue":
                DrawBoeingPushButton(canvas, size, padding, options, "#0080FF", "AVIONICS 1");
                break;
            case "elec_avionics_1_boeing_green":
                DrawBoeingPushButton(canvas, size, padding, options, "#00FF00", "AVIONICS 1");
                break;
            case "elec_avionics_2_boeing_blue":
                DrawBoeingPushButton(canvas, size, padding, options, "#0080FF", "AVIONICS 2");
                break;
            case "elec_avionics_2_boeing_green":
                DrawBoeingPushButton(canvas, size, padding, options, "#00FF00", "AVIONICS 2");
                break;

            case "elec_ground_power_boeing_amber":
                DrawBoeingPushButton(canvas, size, padding, options, "#FFA500", "GND PWR");
                break;
            case "elec_ext_power_boeing_blue":
                DrawBoeingPushButton(canvas, size, padding, options, "#0080FF", "EXT PWR");
                break;

            // Battery and Avionics rocker switches
            case "elec_battery_rocker_red":
                // DrawFullRockerSwitch receives an accent and a caption, like the push buttons.
                // The battery rocker is offered in red and white here, while the green battery
                // rocker id further down goes to the smaller DrawRockerSwitch.
                DrawFullRockerSwitch(canvas, size, padding, options, "#FF0000", "BATTERY");
                break;
            case "elec_battery_rocker_white":
                DrawFullRockerSwitch(canvas, size, padding, options, "#FFFFFF", "BATTERY");
                break;

            case "elec_battery_1_rocker_red":
                DrawFullRockerSwitch(canvas, size, padding, options, "#FF0000", "BAT 1");
                break;
            case "elec_battery_2_rocker_red":
                DrawFullRockerSwitch(canvas, size, padding, options, "#FF0000", "BAT 2");
                break;

            // Avionics rockers
            case "elec_avionics_rocker_white":
                // elec_avionics_rocker_white draws a full rocker, while elec_avionics_rocker_blue
                // among the legacy entries draws the small rocker. For these two otherwise
                // matching ids, the colour suffix alone decides which routine runs.
                DrawFullRockerSwitch(canvas, size, padding, options, "#FFFFFF", "AVIONICS");
                break;
            case "elec_avionics_1_rocker_blue":
                DrawFullRockerSwitch(canvas, size, padding, options, "#0080FF", "AVIONICS 1");
                break;
            case "elec_avionics_2_rocker_blue":
                DrawFullRockerSwitch(canvas, size, padding, options, "#0080FF", "AVIONICS 2");
                break;

            // External power rockers
            case "elec_ground_power_rocker_green":
                DrawFullRockerSwitch(canvas, size, padding, options, "#00FF00", "GND PWR");
                break;
            case "elec_ext_power_rocker_amber":
                DrawFullRockerSwitch(canvas, size, padding, options, "#FFA500", "EXT PWR");
                break;

            // Guarded switches (aircraft-specific)
            case "elec_battery_1_guarded_red":
                // Numbered guarded switches exist only for batteries 1 and 2 in red and for ground
                // power in amber. The unnumbered battery guard, with caption "BAT", sits among the
                // legacy entries near the end.
                DrawGuardedSwitch(canvas, size, padding, options, "#FF0000", "BAT 1");
                break;
            case "elec_battery_2_guarded_red":
                DrawGuardedSwitch(canvas, size, padding, options, "#FF0000", "BAT 2");
                break;
            case "elec_ground_power_guarded_amber":
                DrawGuardedSwitch(canvas, size, padding, options, "#FFA500", "GND PWR");
                break;

            // Airbus lighting switches
            case "light_landing_airbus_blue":
                // The Airbus lighting ids follow the same scheme as the electrical ones: the
                // caption and the accent both come from the id, and DrawAirbusPushButton draws
                // them.
                DrawAirbusPushButton(canvas, size, padding, options, "#0080FF", "LANDING");
                break;
            case "light_landing_airbus_green":
                DrawAirbusPushButton(canvas, size, padding, options, "#00FF00", "LANDING");
                break;
            case "light_landing_airbus_white":
                DrawAirbusPushButton(canvas, size, padding, options, "#FFFFFF", "LANDING");
                break;

            case "light_taxi_airbus_blue":
                DrawAirbusPushButton(canvas, size, padding, options, "#0080FF", "TAXI");
                break;
            case "light_taxi_airbus_amber":
                DrawAirbusPushButton(canvas, size, padding, options, "#FFA500", "TAXI");
                break;

            case "light_nav_airbus_blue":
                DrawAirbusPushButton(canvas, size, padding, options, "#0080FF", "NAV");
                break;
            case "light_nav_airbus_green":
                DrawAirbusPushButton(canvas, size, padding, options, "#00FF00", "NAV");
                break;

            case "light_beacon_airbus_red":
                DrawAirbusPushButton(canvas, size, padding, options, "#FF0000", "BEACON");
                break;
            case "light_beacon_airbus_amber":
                DrawAirbusPushButton(canvas, size, padding, options, "#FFA500", "BEACON");
                break;

            case "light_strobe_airbus_blue":
                DrawAirbusPushButton(canvas, size, padding, options, "#0080FF", "STROBE");
                break;
            case "light_strobe_airbus_white":
                DrawAirbusPushButton(canvas, size, padding, options, "#FFFFFF", "STROBE");
                break;

            // Additional Airbus lights
            case "light_logo_airbus_white":
                DrawAirbusPushButton(canvas, size, padding, options, "#FFFFFF", "LOGO");
                break;
            case "light_wing_airbus_white":
                DrawAirbusPushButton(canvas, size, padding, options, "#FFFFFF", "WING");
                break;
            case "light_panel_airbus_amber":
                DrawAirbusPushButton(canvas, size, padding, options, "#FFA500", "PANEL");
                break;

            // Boeing 737 lighting switches
            case "light_landing_boeing_blue":
                // The Boeing lighting set is smaller than the Airbus set. Nav, beacon and strobe
                // have one colour each, and there are no logo, wing or panel entries.
                DrawBoeingPushButton(canvas, size, padding, options, "#0080FF", "LANDING");
                break;
            case "light_landing_boeing_green":
                DrawBoeingPushButton(canvas, size, padding, options, "#00FF00", "LANDING");
                break;

            case "light_taxi_boeing_amber":
                DrawBoeingPushButton(canvas, size, padding, options, "#FFA500", "TAXI");
                break;
            case "light_taxi_boeing_white":
                DrawBoeingPushButton(canvas, size, padding, options, "#FFFFFF", "TAXI");
                break;

            case "light_nav_boeing_green":
                DrawBoeingPushButton(canvas, size, padding, options, "#00FF00", "NAV");
                break;

            case "light_beacon_boeing_red":
                DrawBoeingPushButton(canvas, size, padding, options, "#FF0000", "BEACON");
                break;

            case "light_strobe_boeing_white":
                DrawBoeingPushButton(canvas, size, padding, options, "#FFFFFF", "STROBE");
                break;

            // Full Rocker Switches (IRL 6-position with L/OFF/R labels)
            case "light_landing_rocker_white":
                // The full rocker lighting entries reuse DrawFullRockerSwitch from the electrical
                // section, so the battery and landing rockers differ only in caption and accent.
                DrawFullRockerSwitch(canvas, size, padding, options, "#FFFFFF", "LANDING");
                break;
            case "light_landing_rocker_blue":
                DrawFullRockerSwitch(canvas, size, padding, options, "#0080FF", "LANDING");
                break;

            case "light_taxi_rocker_amber":
                DrawFullRockerSwitch(canvas, size, padding, options, "#FFA500", "TAXI");
                break;
            case "light_taxi_rocker_white":
                DrawFullRockerSwitch(canvas, size, padding, options, "#FFFFFF", "TAXI");
                break;

            case "light_nav_rocker_green":
                DrawFullRockerSwitch(canvas, size, padding, options, "#00FF00", "NAV");
                break;
            case "light_nav_rocker_blue":
                DrawFullRockerSwitch(canvas, size, padding, options, "#0080FF", "NAV");
                break;

            case "light_beacon_rocker_red":
                DrawFullRockerSwitch(canvas, size, padding, options, "#FF0000", "BEACON");
                break;

            case "light_strobe_rocker_white":
                DrawFullRockerSwitch(canvas, size, padding, options, "#FFFFFF", "STROBE");
                break;
            case "light_strobe_rocker_blue":
                DrawFullRockerSwitch(canvas, size, padding, options, "#0080FF", "STROBE");
                break;

            case "light_panel_rocker_amber":
                DrawFullRockerSwitch(canvas, size, padding, options, "#FFA500", "PANEL");
                break;

            case "light_logo_rocker_white":
                DrawFullRockerSwitch(canvas, size, padding, options, "#FFFFFF", "LOGO");
                break;

            // Small Rocker Switches (3-position ON/OFF/ON)
            case "light_landing_small_rocker_green":
                // The small lighting rockers call DrawRockerSwitch, the same routine as the legacy
                // avionics and battery rockers. A change to that routine affects both groups.
                DrawRockerSwitch(canvas, size, padding, options, "#00FF00", "LANDING");
                break;

            case "light_nav_small_rocker_blue":
                DrawRockerSwitch(canvas, size, padding, options, "#0080FF", "NAV");
                break;

            case "light_beacon_small_rocker_red":
                DrawRockerSwitch(canvas, size, padding, options, "#FF0000", "BEACON");
                break;

            case "light_strobe_small_rocker_white":
                DrawRockerSwitch(canvas, size, padding, options, "#FFFFFF", "STROBE");
                break;

            // Modern Digital Gauges
            case "gauge_fuel_total_gal":
                // The fourth string is the position tag carried in the id: T, L, R or C for fuel
                // and 1 or 2 for the engine entries. null is passed where the id has no tag.
                DrawModernDigitalGauge(canvas, size, padding, options, "#00FF00", "FUEL", "GAL", "T");
                // The three total-fuel ids differ only in the unit string passed ("GAL", "LBS" or
                // "KG"), so the unit is fixed by the id and not taken from options.
                break;
            case "gauge_fuel_total_lbs":
                DrawModernDigitalGauge(canvas, size, padding, options, "#00FF00", "FUEL", "LBS", "T");
                break;
            case "gauge_fuel_total_kg":
                DrawModernDigitalGauge(canvas, size, padding, options, "#00FF00", "FUEL", "KG", "T");
                break;

            case "gauge_fuel_left_gal":
                // The side and center tank gauges use cyan, while the totals use green, and each
                // is offered in gallons only.
                DrawModernDigitalGauge(canvas, size, padding, options, "#00FFFF", "FUEL", "GAL", "L");
                break;

            case "gauge_fuel_right_gal":
                DrawModernDigitalGauge(canvas, size, padding, options, "#00FFFF", "FUEL", "GAL", "R");
                break;

            case "gauge_fuel_center_gal":
                DrawModernDigitalGauge(canvas, size, padding, options, "#00FFFF", "FUEL", "GAL", "C");
                break;

            // Airspeed Gauges
            case "gauge_airspeed_ias_green":
                // Speed gauges pass null for the tag, while IAS, TAS and GS all pass "KTS" as the
                // unit. Two IAS colours exist; TAS and GS have one each.
                DrawModernDigitalGauge(canvas, size, padding, options, "#00FF00", "IAS", "KTS", null);
                break;

            case "gauge_airspeed_ias_cyan":
                DrawModernDigitalGauge(canvas, size, padding, options, "#00FFFF", "IAS", "KTS", null);
                break;

            case "gauge_airspeed_tas_cyan":
                DrawModernDigitalGauge(canvas, size, padding, options, "#00FFFF", "TAS", "KTS", null);
                break;

            case "gauge_airspeed_gs_green":
                DrawModernDigitalGauge(canvas, size, padding, options, "#00FF00", "GS", "KTS", null);
                break;

            case "gauge_mach_cyan":
                // Mach passes an empty unit string, not null; only the tag argument is passed as
                // null.
                DrawModernDigitalGauge(canvas, size, padding, options, "#00FFFF", "MACH", "", null);
                break;

            // Altitude Gauges
            case "gauge_altitude_green":
                // Altitude is the only gauge label offered in three accents: green, cyan and
                // amber.
                DrawModernDigitalGauge(canvas, size, padding, options, "#00FF00", "ALT", "FT", null);
                break;

            case "gauge_altitude_cyan":
                DrawModernDigitalGauge(canvas, size, padding, options, "#00FFFF", "ALT", "FT", null);
                break;

            case "gauge_altitude_amber":
                DrawModernDigitalGauge(canvas, size, padding, options, "#FFA500", "ALT", "FT", null);
                break;

            case "gauge_vspeed_green":
                DrawModernDigitalGauge(canvas, size, padding, options, "#00FF00", "V/S", "FPM", null);
                break;

            case "gauge_vspeed_cyan":
                DrawModernDigitalGauge(canvas, size, padding, options, "#00FFFF", "V/S", "FPM", null);
                break;

            // Heading and Navigation
            case "gauge_heading_green":
                // The unit literal is the non-ASCII degree sign. The source file's encoding has to
                // preserve it, and the EGT, OAT and TAT entries depend on it in the same way in
                // "°C".
                DrawModernDigitalGauge(canvas, size, padding, options, "#00FF00", "HDG", "°", null);
                break;

            case "gauge_heading_magenta":
                DrawModernDigitalGauge(canvas, size, padding, options, "#FF00FF", "HDG", "°", null);
                break;

            case "gauge_baro_inhg":
                // The two baro gauges share the accent and caption and differ only in the unit,
                // "inHg" against "hPa".
                DrawModernDigitalGauge(canvas, size, padding, options, "#00FFFF", "BARO", "inHg", null);
                break;

            case "gauge_baro_hpa":
                DrawModernDigitalGauge(canvas, size, padding, options, "#00FFFF", "BARO", "hPa", null);
                break;

            // Engine Parameters
            case "gauge_n1_green":
                // For N1 and N2, the colour variant also sets the tag: green passes "1" and cyan
                // passes "2". Picking the cyan id changes the tag as well as the colour.
                DrawModernDigitalGauge(canvas, size, padding, options, "#00FF00", "N1", "%", "1");
                break;

            case "gauge_n1_cyan":
                DrawModernDigitalGauge(canvas, size, padding, options, "#00FFFF", "N1", "%", "2");
                break;

            case "gauge_n2_green":
                DrawModernDigitalGauge(canvas, size, padding, options, "#00FF00", "N2", "%", "1");
                break;

            case "gauge_n2_cyan":
                DrawModernDigitalGauge(canvas, size, padding, options, "#00FFFF", "N2", "%", "2");
                break;

            case "gauge_egt_amber":
                // Both EGT variants pass the tag "1", so unlike N1 and N2, the amber and red ids
                // differ only in accent.
                DrawModernDigitalGauge(canvas, size, padding, options, "#FFA500", "EGT", "°C", "1");
                break;

            case "gauge_egt_red":
                DrawModernDigitalGauge(canvas, size, padding, options, "#FF0000", "EGT", "°C", "1");
                break;

            case "gauge_oat_cyan":
                DrawModernDigitalGauge(canvas, size, padding, options, "#00FFFF", "OAT", "°C", null);
                break;

            case "gauge_tat_amber":
                DrawModernDigitalGauge(canvas, size, padding, options, "#FFA500", "TAT", "°C", null);
                break;

            // Autopilot Engagement Buttons
            case "ap_master_blue":
                // Autopilot buttons reuse DrawBoeingPushButton, so they look like the Boeing
                // electrical and lighting buttons apart from the caption and accent.
                DrawBoeingPushButton(canvas, size, padding, options, "#0080FF", "AP");
                break;
            case "ap_master_green":
                DrawBoeingPushButton(canvas, size, padding, options, "#00FF00", "AP");
                break;
            case "ap_master_white":
                DrawBoeingPushButton(canvas, size, padding, options, "#FFFFFF", "AP");
                break;

            case "ap_hdg_blue":
                DrawBoeingPushButton(canvas, size, padding, options, "#0080FF", "HDG");
                break;
            case "ap_hdg_green":
                DrawBoeingPushButton(canvas, size, padding, options, "#00FF00", "HDG");
                break;
            case "ap_hdg_magenta":
                DrawBoeingPushButton(canvas, size, padding, options, "#FF00FF", "HDG");
                break;

            case "ap_alt_blue":
                DrawBoeingPushButton(canvas, size, padding, options, "#0080FF", "ALT");
                break;
            case "ap_alt_green":
                DrawBoeingPushButton(canvas, size, padding, options, "#00FF00", "ALT");
                break;

            case "ap_vs_blue":
                DrawBoeingPushButton(canvas, size, padding, options, "#0080FF", "V/S");
                break;
            case "ap_vs_green":
                DrawBoeingPushButton(canvas, size, padding, options, "#00FF00", "V/S");
                break;

            case "ap_spd_blue":
                DrawBoeingPushButton(canvas, size, padding, options, "#0080FF", "SPD");
                break;
            case "ap_spd_green":
                DrawBoeingPushButton(canvas, size, padding, options, "#00FF00", "SPD");
                break;

            case "ap_nav_blue":
                DrawBoeingPushButton(canvas, size, padding, options, "#0080FF", "NAV");
                break;
            case "ap_nav_green":
                DrawBoeingPushButton(canvas, size, padding, options, "#00FF00", "NAV");
                break;

            case "ap_appr_blue":
                DrawBoeingPushButton(canvas, size, padding, options, "#0080FF", "APPR");
                break;
            case "ap_appr_green":
                DrawBoeingPushButton(canvas, size, padding, options, "#00FF00", "APPR");
                break;
            case "ap_appr_amber":
                DrawBoeingPushButton(canvas, size, padding, options, "#FFA500", "APPR");
                break;

            case "ap_loc_blue":
                DrawBoeingPushButton(canvas, size, padding, options, "#0080FF", "LOC");
                break;
            case "ap_loc_green":
                DrawBoeingPushButton(canvas, size, padding, options, "#00FF00", "LOC");
                break;

            case "ap_lnav_green":
                DrawBoeingPushButton(canvas, size, padding, options, "#00FF00", "LNAV");
                break;
            case "ap_lnav_magenta":
                DrawBoeingPushButton(canvas, size, padding, options, "#FF00FF", "LNAV");
                break;

            case "ap_vnav_green":
                DrawBoeingPushButton(canvas, size, padding, options, "#00FF00", "VNAV");
                break;
            case "ap_vnav_magenta":
                DrawBoeingPushButton(canvas, size, padding, options, "#FF00FF", "VNAV");
                break;

            case "ap_fd_blue":
                DrawBoeingPushButton(canvas, size, padding, options, "#0080FF", "F/D");
                break;
            case "ap_fd_green":
                DrawBoeingPushButton(canvas, size, padding, options, "#00FF00", "F/D");
                break;

            case "ap_athr_green":
                DrawBoeingPushButton(canvas, size, padding, options, "#00FF00", "A/THR");
                break;
            case "ap_athr_white":
                DrawBoeingPushButton(canvas, size, padding, options, "#FFFFFF", "A/THR");
                break;

            // Adjustment Buttons
            case "adj_alt_plus":
                // DrawAdjustmentButton takes the sign as a one-character string, "+" or "-",
                // followed by the parameter caption. Each named parameter keeps one accent for
                // both signs.
                DrawAdjustmentButton(canvas, size, padding, options, "#00FF00", "+", "ALT");
                break;
            case "adj_alt_minus":
                DrawAdjustmentButton(canvas, size, padding, options, "#00FF00", "-", "ALT");
                break;

            case "adj_hdg_plus":
                DrawAdjustmentButton(canvas, size, padding, options, "#FF00FF", "+", "HDG");
                break;
            case "adj_hdg_minus":
                DrawAdjustmentButton(canvas, size, padding, options, "#FF00FF", "-", "HDG");
                break;

            case "adj_spd_plus":
                DrawAdjustmentButton(canvas, size, padding, options, "#0080FF", "+", "SPD");
                break;
            case "adj_spd_minus":
                DrawAdjustmentButton(canvas, size, padding, options, "#0080FF", "-", "SPD");
                break;

            case "adj_vs_plus":
                DrawAdjustmentButton(canvas, size, padding, options, "#00FFFF", "+", "V/S");
                break;
            case "adj_vs_minus":
                DrawAdjustmentButton(canvas, size, padding, options, "#00FFFF", "-", "V/S");
                break;

            // Generic Adjustment Buttons (+/-)
            case "adj_plus_green":
                // The generic variants pass null where the named variants above pass a parameter
                // caption.
                DrawAdjustmentButton(canvas, size, padding, options, "#00FF00", "+", null);
                break;
            case "adj_minus_green":
                DrawAdjustmentButton(canvas, size, padding, options, "#00FF00", "-", null);
                break;

            case "adj_plus_blue":
                // Generic adjustments come only in green and blue. The named ones tie their colour
                // to the parameter: ALT green, HDG magenta, SPD blue and V/S cyan.
                DrawAdjustmentButton(canvas, size, padding, options, "#0080FF", "+", null);
                break;
            case "adj_minus_blue":
                DrawAdjustmentButton(canvas, size, padding, options, "#0080FF", "-", null);
                break;

            // LCD Panel Buttons - Autopilot
            case "lcd_hdg_blue":
                // Labelled LCD buttons pass half the size as the second argument, e.g. 36 on a 72
                // px key.
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#0080FF", "HDG");
                // size * 0.5f is a float, so an odd key size such as 73 gives 36.5 with no
                // rounding. The blank faceplates instead pass size itself, converted from int.
                break;
            case "lcd_hdg_green":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#00FF00", "HDG");
                break;
            case "lcd_hdg_magenta":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#FF00FF", "HDG");
                break;

            case "lcd_alt_blue":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#0080FF", "ALT");
                break;
            case "lcd_alt_green":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#00FF00", "ALT");
                break;

            case "lcd_vs_blue":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#0080FF", "V/S");
                break;
            case "lcd_vs_green":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#00FF00", "V/S");
                break;

            case "lcd_spd_blue":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#0080FF", "SPD");
                break;
            case "lcd_spd_green":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#00FF00", "SPD");
                break;

            case "lcd_ias_blue":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#0080FF", "IAS");
                break;
            case "lcd_ias_green":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#00FF00", "IAS");
                break;

            case "lcd_flc_blue":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#0080FF", "FLC");
                break;
            case "lcd_flc_green":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#00FF00", "FLC");
                break;

            case "lcd_nav_blue":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#0080FF", "NAV");
                break;
            case "lcd_nav_green":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#00FF00", "NAV");
                break;

            case "lcd_appr_blue":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#0080FF", "APPR");
                break;
            case "lcd_appr_green":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#00FF00", "APPR");
                break;
            case "lcd_appr_amber":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#FFA500", "APPR");
                break;

            case "lcd_loc_blue":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#0080FF", "LOC");
                break;
            case "lcd_loc_green":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#00FF00", "LOC");
                break;

            case "lcd_ap_blue":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#0080FF", "AP");
                break;
            case "lcd_ap_green":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#00FF00", "AP");
                break;

            case "lcd_mach_blue":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#0080FF", "MACH");
                break;
            case "lcd_mach_green":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#00FF00", "MACH");
                break;

            // LCD Panel Buttons - Radio
            case "lcd_com1_cyan":
                // The radio faceplates use cyan for the COM labels and green for the NAV labels,
                // and each has one colour only.
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#00FFFF", "COM1");
                break;

            case "lcd_com2_cyan":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#00FFFF", "COM2");
                break;

            case "lcd_nav1_green":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#00FF00", "NAV1");
                break;

            case "lcd_nav2_green":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#00FF00", "NAV2");
                break;

            case "lcd_adf_amber":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#FFA500", "ADF");
                break;

            // LCD Panel Buttons - Transponder/Squawk
            case "lcd_xpdr_green":
                // XPDR and CRS are single-colour entries, green and magenta, with no alternative
                // variants.
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#00FF00", "XPDR");
                break;

            case "lcd_crs_magenta":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#FF00FF", "CRS");
                break;

            // LCD Panel Buttons - QNH/Baro
            case "lcd_qnh_cyan":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#00FFFF", "QNH");
                break;

            case "lcd_baro_cyan":
                // BARO has six colour variants, the most of any LCD label. That gives six separate
                // cache families for the same caption.
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#00FFFF", "BARO");
                break;
            case "lcd_baro_green":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#00FF00", "BARO");
                break;
            case "lcd_baro_red":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#FF0000", "BARO");
                break;
            case "lcd_baro_blue":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#0080FF", "BARO");
                break;
            case "lcd_baro_white":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#FFFFFF", "BARO");
                break;

            // LCD Panel Buttons - Parameters
            case "lcd_n1_green":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#00FF00", "N1");
                break;
            case "lcd_n1_amber":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#FFA500", "N1");
                break;

            case "lcd_n2_green":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#00FF00", "N2");
                break;
            case "lcd_n2_amber":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#FFA500", "N2");
                break;

            case "lcd_egt_amber":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#FFA500", "EGT");
                break;
            case "lcd_egt_red":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#FF0000", "EGT");
                break;

            case "lcd_ff_green":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#00FF00", "FF");
                break;
            case "lcd_ff_amber":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#FFA500", "FF");
                break;

            case "lcd_oil_temp_green":
                // Captions may contain spaces, as "OIL T" and "OIL P" do. They are passed as
                // literal text and are not split or shortened here.
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#00FF00", "OIL T");
                break;
            case "lcd_oil_temp_amber":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#FFA500", "OIL T");
                break;

            case "lcd_oil_press_green":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#00FF00", "OIL P");
                break;
            case "lcd_oil_press_amber":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#FFA500", "OIL P");
                break;

            case "lcd_rpm_green":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#00FF00", "RPM");
                break;
            case "lcd_rpm_amber":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#FFA500", "RPM");
                break;

            case "lcd_fuel_qty_green":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#00FF00", "FUEL");
                break;
            case "lcd_fuel_qty_amber":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#FFA500", "FUEL");
                break;

            case "lcd_fuel_left_green":
                // The fuel side faceplates carry the side in the caption, "FUEL L" and "FUEL R",
                // whereas the digital gauges pass the side as a separate tag argument.
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#00FF00", "FUEL L");
                break;
            case "lcd_fuel_right_green":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#00FF00", "FUEL R");
                break;

            // LCD Panel Buttons - Airspeed
            case "lcd_gs_cyan":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#00FFFF", "GS");
                break;
            case "lcd_gs_green":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#00FF00", "GS");
                break;

            case "lcd_tas_cyan":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#00FFFF", "TAS");
                break;

            case "lcd_mach_num_cyan":
                // This id draws the same "MACH" caption as lcd_mach_blue and lcd_mach_green but in
                // cyan. The three share a routine and differ in accent and cache key.
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#00FFFF", "MACH");
                break;

            case "lcd_vsi_green":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#00FF00", "VSI");
                break;
            case "lcd_vsi_amber":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#FFA500", "VSI");
                break;

            // LCD Panel Buttons - Altitude
            case "lcd_altitude_cyan":
                // This draws the same "ALT" caption as the lcd_alt entries, in cyan, an accent
                // those entries do not offer.
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#00FFFF", "ALT");
                break;

            // LCD Panel Buttons - Weather
            case "lcd_oat_cyan":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#00FFFF", "OAT");
                break;

            case "lcd_tat_amber":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#FFA500", "TAT");
                break;

            case "lcd_wind_cyan":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#00FFFF", "WIND");
                break;

            // LCD Panel Buttons - Exterior Lights
            case "lcd_strobe_white":
                // The exterior light faceplates reuse DrawLcdCompositeButton at half size, like
                // every labelled LCD entry, so only the caption and accent set them apart.
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#FFFFFF", "STROBE");
                break;
            case "lcd_strobe_amber":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#FFA500", "STROBE");
                break;

            case "lcd_beacon_red":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#FF0000", "BEACON");
                break;
            case "lcd_beacon_amber":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#FFA500", "BEACON");
                break;

            case "lcd_navlights_green":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#00FF00", "NAV LTS");
                break;

            case "lcd_landing_white":
                DrawLcdCompositeButton(canvas, size, size * 0.5f, options, "#FFFFFF", "LANDING");
                break;

            // Boeing 737 specific battery/generator
            case "elec_battery_boeing_blue":
                // The Boeing battery button uses the full caption "BATTERY", while its Airbus
                // counterpart near the top of this section uses "BAT".
                DrawBoeingPushButton(canvas, size, padding, options, "#0080FF", "BATTERY");
                break;
            case "elec_battery_boeing_green":
                DrawBoeingPushButton(canvas, size, padding, options, "#00FF00", "BATTERY");
                break;

            case "elec_generator_boeing_amber":
                DrawBoeingPushButton(canvas, size, padding, options, "#FFA500", "GEN");
                break;

            // Legacy switch icons (simplified)
            case "elec_master_toggle_red":
                // DrawToggleSwitch is called only for these two legacy ids in this table, so
                // changes to it affect only MASTER and ALT.
                DrawToggleSwitch(canvas, size, padding, options, "#FF0000", "MASTER");
                break;

            case "elec_alternator_toggle_white":
                DrawToggleSwitch(canvas, size, padding, options, "#FFFFFF", "ALT");
                break;

            // Rocker switches (legacy)
            case "elec_avionics_rocker_blue":
                // These two legacy rockers share DrawRockerSwitch with the small lighting rockers.
                // Their ids closely resemble full rocker ids that go to DrawFullRockerSwitch.
                DrawRockerSwitch(canvas, size, padding, options, "#0080FF", "AVIONICS");
                break;

            case "elec_battery_rocker_green":
                DrawRockerSwitch(canvas, size, padding, options, "#00FF00", "BATTERY");
                break;

            // Guarded switches
            case "elec_battery_guarded_red":
                // The unnumbered guarded battery passes "BAT", while the numbered guards above
                // pass "BAT 1" and "BAT 2", all in the same red.
                DrawGuardedSwitch(canvas, size, padding, options, "#FF0000", "BAT");
                break;

            default:
                // Ids that GetIcon knows but that match no case here fall through to
                // DrawPlaceholder. Unlike the early return at the top, this placeholder is encoded
                // and cached under the icon's key.
                DrawPlaceholder(canvas, size, padding, iconId);
                // After this break, every path through the switch, including default, reaches the
                // shared encode and store below.
                break;
        }

        // The final snapshot captures whatever the chosen section drew on top of the cleared
        // background. Like the others, it is disposed before the surface because it is declared
        // later.
        using var finalSnapshot = surface.Snapshot();
        using var final = finalSnapshot.Encode(SKEncodedImageFormat.Png, 100);

        // ToArray gives the managed array that is both cached and returned. It outlives
        // finalSnapshot and final, which are released when the method exits.
        var pngResult = final.ToArray();

        // Same eviction and store as the brand and user paths, with the NoCache test applied to
        // each step separately.
        lock (_cacheLock)
        {
            // Enforce cache size limit
            if (!options.NoCache && _renderCache.Count >= MaxCacheSize)
            {
                // Remove first key
                var oldestKey = _renderCache.Keys.First();
                // Because the test is Count >= MaxCacheSize, this step relies on MaxCacheSize
                // being at least 1. With a limit of 0, an empty cache would pass the test and
                // Keys.First() would throw InvalidOperationException.
                _renderCache.Remove(oldestKey);
            }

            // NoCache is checked again here, apart from the eviction test. With NoCache set,
            // neither an entry is removed nor the new array stored, although the lock is still
            // taken.
            if (!options.NoCache)
                _renderCache[cacheKey] = pngResult;
        }

        // The caller receives the same array that is stored in the cache, so it must not be
        // modified. Any change would alter every later cache hit for this key.
        return pngResult;
    }
}
