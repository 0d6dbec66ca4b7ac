/*
 * Holds the voice view's static data tables, the hold to speak dictation flow and small helpers
 * for building controls. The tables cover the Whisper language list, the starter pack tabs and
 * descriptions, the MSFS event rows for the autopilot and aircraft systems packs, and the systems
 * pack's value commands. Dictation runs in order: BeginDictation opens the microphone gate,
 * EndDictation closes it and starts a three second watchdog, OnDictationAudio transcribes on a
 * worker task, and FinishDictation puts the text in its field. These steps share _dictTarget,
 * _dictBusy, _dictTranscribing, _dictRun and _dictCapture, and all of them read and write these on
 * the UI thread.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using HangarControl.Services;
using HangarControl.Services.Voice;

namespace HangarControl.Views.ControlBindings;

/// <summary>
/// The voice commands configuration view: speech model, microphone level, hold to speak for new
/// phrases and tests, and the starter packs.
/// </summary>
public sealed partial class VoiceConfigView : UserControl
{
    /// <summary>
    /// The brushes are static, so every instance of this view shares one of each.
    /// </summary>
    private static readonly Brush InheritBlue = new SolidColorBrush(Color.FromRgb(0x00, 0x99, 0xCC));
    private static readonly Brush GoodGreen = new SolidColorBrush(Color.FromRgb(0x3C, 0xB3, 0x71));
    /// <summary>
    /// FinishDictation paints the test result with this brush when a take gives no usable words.
    /// </summary>
    private static readonly Brush WarnAmber = new SolidColorBrush(Color.FromRgb(0xE0, 0xA0, 0x20));
    private static readonly Brush BadRed = new SolidColorBrush(Color.FromRgb(0xD0, 0x40, 0x40));

    // Whisper language list: English and auto first, then the rest.
    private static readonly (string Text, string Tag)[] s_languages =
        new[] { ("English", "en"), ("Detect automatically", "auto") }
        .Concat(VoiceLanguage.Languages.Select(l => (l.Item1, l.Item2))).ToArray();

    // Category tabs for the starter packs section.
    private static readonly string[] s_packCategories = { "System", "VR", "TacPad", "DCS", "Aircraft" };

    // The starter packs offered in the starter packs section.
    private static readonly StarterPackInfo[] s_packs =
    {
        new("values", "Value commands", "value", "System",
            "Ready made value commands for MSFS: heading, altitude, flight level, climb, descend, speed, COM, NAV, squawk, altimeter and course."),
        new("autopilot", "Autopilot", "autopilot", "System",
            "Autopilot commands for MSFS, already bound: autopilot on and off, flight director, heading, nav, approach, back course, altitude hold, VS, FLC, yaw damper and autothrottle."),
        new("systems", "Aircraft systems", "aircraft systems", "System",
            "Common MSFS aircraft commands: battery, alternator, avionics, lights, parking brake, fuel selector, cowl flaps, flaps, gear, pitot heat, carb heat, fuel pump, speed brakes, seatbelt sign, magnetos and pause."),
        new("vrpanels", "VR panels", "VR panels", "VR",
            "Voice commands for your Touch Panels in the VR headset (DCS and MSFS): show and hide them, put one where you're looking, move, tilt, turn and size it, the knee and corner spots, see through, which eye, and the mouse on a panel. Grouped by what they do."),
        new("tacpad", "TacPad", "TacPad", "TacPad",
            "Voice commands for TacPad, the DCS live map: show and hide the VR map, move, tilt and turn it, zoom, the grid (\"focus G5\"), marks, go to, sending to your side, targets and map layers. Grouped by what they do. TacPad has to be running on this PC."),
        new("dcscomms", "DCS comms", "DCS comms", "DCS",
            "The stock DCS radio calls, no comms menu needed: rejoin, formation, RTB, engage bandits, attack my target, cover me, complete mission and rejoin or RTB, attack air defenses or ground targets, AWACS home plate, bogey dope and tanker, ready precontact, salute, the ball call, the Supercarrier parking menu, teleport to parking, helpers and messages, and opening the comms menu. A call only works in aircraft that have it in their DCS controls (tanker and precontact are only in the jets that can refuel). Wingman and AWACS calls need Easy Comms on in DCS."),
        new("f14jester", "F-14 Jester", "F-14 Jester", "Aircraft",
            "Talk to Jester in the DCS F-14B and F-14B(U), from the pilot seat: open his menu and pick options 1 to 8 or a direction, TWS and RWS, lock ahead, break lock, radar range and VSL, steerpoints, \"check\", \"loud and clear\", jettison tanks and his context action. Grouped by what they do."),
        new("uh1hcrew", "UH-1H crew", "UH-1H crew", "Aircraft",
            "Your Huey crew in DCS by voice: switch to the pilot, copilot or either gunner seat, open or close either gunner door, show the gunners' AI panel, step each gunner's rules of engagement (Hold, Return Fire, Free Fire) or flip their burst between short and long, \"hold level flight\", \"orbit\" and \"hold attitude\" (they turn the autopilot on too), auto start and shutdown. Grouped by what they do. The autopilot needs Autopilot availability on in DCS Options, Special, UH-1H.")
    };

    // The autopilot pack: MSFS autopilot events.
    private static readonly (string Phrase, string[] Alternates, string Event, string Title)[] s_autopilotPack =
    {
        ("autopilot on", new[] { "engage autopilot", "autopilot engage" }, "AUTOPILOT_ON", "Autopilot on"),
        ("autopilot off", new[] { "disconnect autopilot", "autopilot disconnect", "disengage autopilot" }, "AUTOPILOT_OFF", "Autopilot off"),
        ("flight director", new[] { "toggle flight director", "flight director on", "flight director off", "FD" }, "TOGGLE_FLIGHT_DIRECTOR", "Flight director (toggle)"),
        ("heading mode", new[] { "heading hold", "heading select" }, "AP_PANEL_HEADING_HOLD", "Heading mode (toggle)"),
        ("nav mode", new[] { "nav hold", "nav select" }, "AP_NAV1_HOLD", "Nav mode (toggle)"),
        ("approach mode", new[] { "approach", "arm approach" }, "AP_APR_HOLD", "Approach mode (toggle)"),
        ("back course", new[] { "back course mode", "reverse course", "reverse course mode" }, "AP_BC_HOLD", "Back course (toggle)"),
        ("altitude hold", new[] { "alt hold", "altitude mode" }, "AP_PANEL_ALTITUDE_HOLD", "Altitude hold (toggle)"),
        ("VS mode", new[] { "vertical speed mode", "vertical speed hold" }, "AP_PANEL_VS_HOLD", "Vertical speed mode (toggle)"),
        ("flight level change", new[] { "FLC", "level change", "FLC mode" }, "FLIGHT_LEVEL_CHANGE", "Flight level change (toggle)"),
        ("yaw damper", new[] { "toggle yaw damper", "yaw damper on", "yaw damper off" }, "YAW_DAMPER_TOGGLE", "Yaw damper (toggle)"),
        ("autothrottle", new[] { "auto throttle", "arm autothrottle", "autothrottle arm" }, "AUTO_THROTTLE_ARM", "Autothrottle arm (toggle)")
    };

    // The aircraft systems pack: MSFS events, the "Set" events take a value (1 on, 0 off; cowl
    // flaps also set engines 2 to 4 through the extra events).
    private static readonly (string Phrase, string[] Alternates, string Event, double? Value, string Title, string[] Extra)[] s_systemsPack =
    {
        ("master battery on", new[] { "battery on", "battery master on" }, "MASTER_BATTERY_ON", null, "Master battery on", null),
        ("master battery off", new[] { "battery off", "battery master off" }, "MASTER_BATTERY_OFF", null, "Master battery off", null),
        ("alternator on", new[] { "master alternator on", "alternators on" }, "ALTERNATOR_ON", null, "Alternator on", null),
        ("alternator off", new[] { "master alternator off", "alternators off" }, "ALTERNATOR_OFF", null, "Alternator off", null),
        ("avionics on", new[] { "avionics master on" }, "AVIONICS_MASTER_SET", 1, "Avionics master on", null),
        ("avionics off", new[] { "avionics master off" }, "AVIONICS_MASTER_SET", 0, "Avionics master off", null),
        ("strobes on", new[] { "strobe lights on", "strobe on" }, "STROBES_SET", 1, "Strobes on", null),
        ("strobes off", new[] { "strobe lights off", "strobe off" }, "STROBES_SET", 0, "Strobes off", null),
        ("beacon on", new[] { "beacon light on", "beacon lights on" }, "BEACON_LIGHTS_SET", 1, "Beacon on", null),
        ("beacon off", new[] { "beacon light off", "beacon lights off" }, "BEACON_LIGHTS_SET", 0, "Beacon off", null),
        ("nav lights on", new[] { "navigation lights on", "position lights on" }, "NAV_LIGHTS_SET", 1, "Nav lights on", null),
        ("nav lights off", new[] { "navigation lights off", "position lights off" }, "NAV_LIGHTS_SET", 0, "Nav lights off", null),
        ("taxi lights on", new[] { "taxi light on" }, "TAXI_LIGHTS_SET", 1, "Taxi lights on", null),
        ("taxi lights off", new[] { "taxi light off" }, "TAXI_LIGHTS_SET", 0, "Taxi lights off", null),
        ("landing lights on", new[] { "landing light on" }, "LANDING_LIGHTS_SET", 1, "Landing lights on", null),
        ("landing lights off", new[] { "landing light off" }, "LANDING_LIGHTS_SET", 0, "Landing lights off", null),
        ("panel lights on", new[] { "panel light on", "instrument lights on" }, "PANEL_LIGHTS_SET", 1, "Panel lights on", null),
        ("panel lights off", new[] { "panel light off", "instrument lights off" }, "PANEL_LIGHTS_SET", 0, "Panel lights off", null),
        ("cabin lights on", new[] { "cabin light on" }, "CABIN_LIGHTS_SET", 1, "Cabin lights on", null),
        ("cabin lights off", new[] { "cabin light off" }, "CABIN_LIGHTS_SET", 0, "Cabin lights off", null),
        ("parking brake on", new[] { "set parking brake", "parking brake set" }, "PARKING_BRAKE_SET", 1, "Parking brake on", null),
        ("parking brake off", new[] { "release parking brake", "parking brake release" }, "PARKING_BRAKE_SET", 0, "Parking brake off", null),
        ("fuel selector both", new[] { "fuel both", "fuel selector all" }, "FUEL_SELECTOR_ALL", null, "Fuel selector both", null),
        ("fuel selector left", new[] { "fuel left" }, "FUEL_SELECTOR_LEFT", null, "Fuel selector left", null),
        ("fuel selector right", new[] { "fuel right" }, "FUEL_SELECTOR_RIGHT", null, "Fuel selector right", null),
        ("fuel selector off", new[] { "fuel off" }, "FUEL_SELECTOR_OFF", null, "Fuel selector off", null),
        ("cowl flaps open", new[] { "open cowl flaps" }, "COWLFLAP1_SET", 16383, "Cowl flaps open", new[] { "COWLFLAP2_SET", "COWLFLAP3_SET", "COWLFLAP4_SET" }),
        ("cowl flaps closed", new[] { "close cowl flaps", "cowl flaps close" }, "COWLFLAP1_SET", 0, "Cowl flaps closed", new[] { "COWLFLAP2_SET", "COWLFLAP3_SET", "COWLFLAP4_SET" }),
        ("flaps up", new[] { "retract flaps", "flaps retract" }, "FLAPS_UP", null, "Flaps up", null),
        ("flaps full", new[] { "full flaps", "flaps down full" }, "FLAPS_DOWN", null, "Flaps full", null),
        ("flaps increase", new[] { "more flaps", "flaps down one notch", "extend flaps" }, "FLAPS_INCR", null, "Flaps down one notch", null),
        ("flaps decrease", new[] { "less flaps", "flaps up one notch" }, "FLAPS_DECR", null, "Flaps up one notch", null),
        ("gear down", new[] { "landing gear down" }, "GEAR_DOWN", null, "Gear down", null),
        ("gear up", new[] { "landing gear up" }, "GEAR_UP", null, "Gear up", null),
        ("pitot heat on", Array.Empty<string>(), "PITOT_HEAT_ON", null, "Pitot heat on", null),
        ("pitot heat off", Array.Empty<string>(), "PITOT_HEAT_OFF", null, "Pitot heat off", null),
        ("carb heat on", new[] { "engine anti ice on" }, "ANTI_ICE_ON", null, "Carb heat / engine anti ice on", null),
        ("carb heat off", new[] { "engine anti ice off" }, "ANTI_ICE_OFF", null, "Carb heat / engine anti ice off", null),
        ("fuel pump", new[] { "toggle fuel pump" }, "TOGGLE_ELECT_FUEL_PUMP", null, "Fuel pump (toggle)", null),
        ("speed brakes extend", new[] { "spoilers extend", "speed brakes out" }, "SPOILERS_ON", null, "Speed brakes extend", null),
        ("speed brakes retract", new[] { "spoilers retract", "speed brakes in" }, "SPOILERS_OFF", null, "Speed brakes retract", null),
        ("spoilers arm", new[] { "arm spoilers" }, "SPOILERS_ARM_TOGGLE", null, "Spoilers arm (toggle)", null),
        ("seatbelt sign", new[] { "seat belt sign", "fasten seatbelts" }, "CABIN_SEATBELTS_ALERT_SWITCH_TOGGLE", null, "Seatbelt sign (toggle)", null),
        ("magnetos both", new[] { "mags both" }, "MAGNETO_BOTH", null, "Magnetos both", null),
        ("magnetos off", new[] { "mags off" }, "MAGNETO_OFF", null, "Magnetos off", null),
        ("pause", new[] { "pause sim" }, "PAUSE_ON", null, "Pause", null),
        ("unpause", new[] { "resume sim", "resume" }, "PAUSE_OFF", null, "Unpause", null)
    };

    // The aircraft systems pack's value commands.
    private static readonly (string Phrase, string[] Alternates, VoiceValueTarget Target)[] s_systemsValuePack =
    {
        ("flaps #", new[] { "set flaps #" }, new VoiceValueTarget { Kind = VoiceValueKind.Flaps }),
        ("flaps increase #", new[] { "flaps down # notches", "flaps extend #", "more flaps #" }, new VoiceValueTarget { Kind = VoiceValueKind.FlapsSteps }),
        ("flaps decrease #", new[] { "flaps up # notches", "flaps retract #", "less flaps #" }, new VoiceValueTarget { Kind = VoiceValueKind.FlapsSteps, Negative = true })
    };

    // ----- live level / test area --------------------------------------------------

    private void OnLocalLevel(double db)
    {
        // The pattern applies to State only and is joined by && to IsRunning. The bar is left
        // alone while the runtime runs and is listening or processing; in any other state
        // the local level is shown.
        if (GlobalInputRuntime.Instance.IsRunning && VoiceRuntime.Instance.State is VoiceRuntime.VoiceState.Listening or VoiceRuntime.VoiceState.Processing) return;
        // The level can arrive from any thread, so the bar update is queued on the dispatcher at
        // Background priority.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Action(() =>
        {
            // The reading is clamped to the bar's own range, so a value below Minimum shows as an
            // empty bar and one above Maximum shows as a full bar.
            _levelBar!.Value = System.Math.Clamp(db, _levelBar.Minimum, _levelBar.Maximum);
        }));
    }

    // ----- hold to speak (phrase box and test field) --------------------------------
    //
    // A hold button captures the mouse and opens the microphone gate while held; on release the
    // take is transcribed and goes into the phrase box or the test field.

    /// <summary>Which field a hold to speak take goes to.</summary>
    private enum DictTarget { None, NewPhrase, Test }

    /// <summary>
    /// Starts a take for the phrase box or the test field when a hold button is pressed. It refuses
    /// to start without a downloaded model or an open microphone.
    /// </summary>
    private void BeginDictation(DictTarget target, Button btn)
    {
        // Only one take can run at a time. A press while a take is held or still being transcribed
        // is ignored.
        if (_dictBusy || _dictTarget != DictTarget.None) return;
        // The model is checked for the current model size and language settings, because dictation
        // goes through that model.
        if (!VoiceModelManager.IsPresent(_settings.ModelSize, _settings.Language)) { Info("Download the speech model first (Speech model, on the right)."); return; }
        // The capture is opened on first use and kept for later takes. If opening fails,
        // _dictCapture stays null and the next check tells the user.
        if (_dictCapture == null) StartDictCapture();
        if (_dictCapture == null) { Info("Couldn't open the microphone."); return; }
        // The target is set before the gate opens, so audio from this take finds a field to go to.
        _dictTarget = target;
        // Capturing the mouse sends the release to this button even if the pointer has left it, so
        // the take always ends.
        btn.CaptureMouse();
        btn.Content = "Listening... let go when done";
        _dictCapture.SetGate(true);
        VoiceFeedback.Play(VoiceFeedback.Cue.Listening);
    }

    /// <summary>
    /// Ends a take when the hold button is let go. It closes the gate and leaves the button
    /// disabled until FinishDictation runs.
    /// </summary>
    private void EndDictation(Button btn)
    {
        // A release with no take running, or a second release while the first is being processed,
        // does nothing.
        if (_dictBusy || _dictTarget == DictTarget.None || _dictCapture == null) return;
        _dictBusy = true;
        if (btn.IsMouseCaptured) btn.ReleaseMouseCapture();
        btn.Content = "Working...";
        // Disabling the button stops a new take from starting before this one is finished.
        btn.IsEnabled = false;
        _dictCapture!.SetGate(false);
        // The watchdog is fired and not awaited, so the click handler returns at once.
        _ = ResetDictationIfStuckAsync();
    }

    // If no audio arrives within three seconds of letting go, put the buttons back.
    private async Task ResetDictationIfStuckAsync()
    {
        // Each release bumps _dictRun. A watchdog from an earlier take sees a different number and
        // does nothing, so it cannot cut off a later take.
        int run = ++_dictRun;
        await Task.Delay(3000);
        // The reset happens only if the take is still busy and transcription never began. Passing
        // null text makes FinishDictation report "Didn't catch that" and restore both buttons.
        if (run == _dictRun && _dictBusy && !_dictTranscribing) FinishDictation(_dictTarget, null);
    }

    /// <summary>
    /// Receives a take's samples and hands them to the speech runtime. The result comes back on the
    /// UI thread through FinishDictation.
    /// </summary>
    private void OnDictationAudio(float[] samples)
    {
        // Moved onto the UI thread, so the flags are read and set there, in step with the
        // three second watchdog.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new System.Action(() => OnDictationAudio(samples))); return; }
        // The target is copied so the worker task finishes the field this take was meant for.
        var target = _dictTarget;
        // Audio that arrives after the take was finished or reset is dropped.
        if (target == DictTarget.None) return;
        // Setting this flag before the work starts stops the watchdog from resetting a take that
        // is still being transcribed.
        _dictTranscribing = true;
        // The test passes the phrases of the enabled commands to the transcription.
        System.Collections.Generic.List<string>? phrases = null;
        // Only the test passes phrases: the enabled commands resolved for the current profile and
        // device. A new phrase is transcribed with no phrase list.
        if (target == DictTarget.Test)
            phrases = VoiceCommandStore.ResolveEffective(_profileId, _deviceId)
                .Where(c => c.Enabled).Select(c => c.Phrase).ToList();
        // Transcription runs on the thread pool so the UI stays responsive.
        _ = Task.Run(async () =>
        {
            string? text = null;
            // Any failure is swallowed and leaves text null, which FinishDictation treats the same
            // as hearing nothing.
            try { text = await VoiceRuntime.Instance.DictateAsync(samples, phrases); } catch { }
            Dispatcher.BeginInvoke(new System.Action(() => FinishDictation(target, text)));
        });
    }

    /// <summary>
    /// Resets the dictation state, cleans the text and either reports that nothing was heard or
    /// fills the target field.
    /// </summary>
    private void FinishDictation(DictTarget target, string? text)
    {
        // All three flags are cleared first, so both exits below leave the view ready for a new
        // take.
        _dictTarget = DictTarget.None;
        _dictBusy = false;
        _dictTranscribing = false;
        // Both buttons are restored whichever one was used, because only one take can run at a
        // time.
        foreach (var btn in new[] { _btnSpeakPhrase!, _btnSpeakTest! }) { btn.Content = "🎤 Hold to speak"; btn.IsEnabled = true; }
        string clean = CleanDictation(text);
        // An empty result covers silence, a caption-only transcript, a failed transcription and a
        // watchdog reset.
        if (clean.Length == 0)
        {
            VoiceFeedback.Play(VoiceFeedback.Cue.NotUnderstood);
            // With target None, only the sound cue plays and no field text changes.
            if (target == DictTarget.NewPhrase) { _dictStatus!.Text = "Didn't catch that. Hold the button the whole time you're talking."; _dictStatus.Visibility = Visibility.Visible; }
            else if (target == DictTarget.Test) { _testResult!.Foreground = WarnAmber; _testResult.Text = "Didn't catch that. Hold the button the whole time you're talking."; }
            return;
        }
        VoiceFeedback.Play(VoiceFeedback.Cue.Recognized);
        if (target == DictTarget.NewPhrase)
        {
            _txtNewPhrase!.Text = clean;
            _txtNewPhrase.Focus();
            // Putting the caret at the end lets the user keep typing to correct the heard phrase.
            _txtNewPhrase.CaretIndex = clean.Length;
            _dictStatus!.Text = "Heard \"" + clean + "\". Fix it up if needed, then click Add command.";
            _dictStatus.Visibility = Visibility.Visible;
        }
        else if (target == DictTarget.Test)
        {
            // The heard text goes through the same path as a typed test, so a spoken and a typed
            // test give the same result.
            _txtTest!.Text = clean;
            RunTypedTest();
        }
    }

    // Whisper writes sound effects and captions as [Music], (sighs), *beeping* or ♪ lines. Keep
    // the words only, without surrounding quotes and end punctuation.
    private static string CleanDictation(string? text)
    {
        // Null, empty and all-whitespace input all give the empty string.
        if (string.IsNullOrWhiteSpace(text)) return "";
        // Each caption is replaced by a space so the words on either side stay apart. For example,
        // "[Music] Gear down." becomes " Gear down.".
        string t = System.Text.RegularExpressions.Regex.Replace(text,
            @"\[[^\]]*\]|\([^\)]*\)|\*[^\*]*\*|♪", " ");
        // Runs of whitespace collapse to one space. Continuing the example, the text is now "Gear
        // down.".
        t = System.Text.RegularExpressions.Regex.Replace(t, @"\s+", " ").Trim();
        // Straight and curly quotes are trimmed first, then end punctuation. So “Flaps up!” gives
        // "Flaps up", and "Gear down." gives "Gear down".
        return t.Trim('"', '\'', '“', '”').Trim().TrimEnd('.', '!', '?', ',', ';', ':').Trim();
    }

    // ----- UI helpers ----------------------------------------------------

    private Border Section(string title, UIElement content)
    {
        // Builds a titled, padded, rounded card with the content placed under a 16 point heading.
        var sp = new StackPanel();
        var hd = Text(title, 16, FontWeights.SemiBold);
        hd.Margin = new Thickness(0, 0, 0, 10);
        sp.Children.Add(hd);
        sp.Children.Add(content);
        var b = new Border { Child = sp, Padding = new Thickness(16), Margin = new Thickness(0, 0, 0, 16), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1) };
        // The brushes are set as resource references, not fixed values, so a theme change that
        // replaces these keys recolors the card.
        b.SetResourceReference(Border.BackgroundProperty, "App.SurfaceAltBrush");
        b.SetResourceReference(Border.BorderBrushProperty, "App.BorderBrush");
        return b;
    }

    /// <summary>
    /// Builds a text block with the given size and weight, colored by the App.TextBrush resource so
    /// it follows the theme.
    /// </summary>
    private static TextBlock Text(string text, double size, FontWeight weight)
    {
        var t = new TextBlock { Text = text, FontSize = size, FontWeight = weight };
        t.SetResourceReference(TextBlock.ForegroundProperty, "App.TextBrush");
        return t;
    }

    /// <summary>
    /// Builds 12 point wrapping helper text in the secondary text brush, with a small top gap.
    /// </summary>
    private static TextBlock SecondaryText(string text)
    {
        var t = new TextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
        t.SetResourceReference(TextBlock.ForegroundProperty, "App.TextSecondaryBrush");
        return t;
    }

    /// <summary>
    /// Builds a 12 point semi-bold label. The 12 unit top margin separates it from the field above.
    /// </summary>
    private static TextBlock FieldLabel(string text)
    {
        var t = Text(text, 12, FontWeights.SemiBold);
        t.Margin = new Thickness(0, 12, 0, 4);
        return t;
    }

    /// <summary>
    /// Builds a button using the Accent brush. A primary button is filled with Accent and has white
    /// text, and any other button is transparent with Accent text. Both kinds get an Accent border.
    /// </summary>
    private static Button MakeButton(string text, bool primary)
    {
        var b = new Button { Content = text, Padding = new Thickness(14, 6, 14, 6), FontWeight = FontWeights.SemiBold, Cursor = System.Windows.Input.Cursors.Hand, BorderThickness = new Thickness(1), BorderBrush = Accent };
        if (primary) { b.Background = Accent; b.Foreground = Brushes.White; }
        else { b.Background = Brushes.Transparent; b.Foreground = Accent; }
        return b;
    }

    /// <summary>
    /// Returns the resource for the key, or the fallback when the key is not found or the lookup
    /// throws.
    /// </summary>
    private object FindResourceOr(string key, object fallback)
    {
        try { return TryFindResource(key) ?? fallback; } catch { return fallback; }
    }

    // Locale-tolerant double parse: accepts "." and ",". Blank input gives the empty value,
    // unparseable input gives NaN.
    internal static double ParseDouble(string s, double empty)
    {
        // Null is treated like blank input and gives the empty value.
        s = (s ?? "").Trim();
        if (s.Length == 0) return empty;
        // The invariant culture is tried first, so "1.5" reads as 1.5 under any user culture.
        if (double.TryParse(s, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return v;
        // The current culture is the second try. "2,5" gives 2.5 under a culture with a comma
        // decimal separator, but under en-US both tries fail and the result is NaN, because Float
        // does not allow thousands separators.
        if (double.TryParse(s, System.Globalization.NumberStyles.Float, CultureInfo.CurrentCulture, out v)) return v;
        return double.NaN;
    }

    /// <summary>
    /// Selects the first ComboBoxItem whose Tag equals the value and returns true. If nothing
    /// matches, it returns false and leaves the selection as it was.
    /// </summary>
    private static bool SelectByTag(ComboBox cmb, object value)
    {
        for (int i = 0; i < cmb.Items.Count; i++)
        {
            // object.Equals compares boxed values by type as well, so a Tag of int 5 does not
            // match a value of long 5.
            if (cmb.Items[i] is ComboBoxItem cbi && Equals(cbi.Tag, value)) { cmb.SelectedIndex = i; return true; }
        }
        return false;
    }

    /// <summary>
    /// Turns a dB threshold into a word, where smaller values read as higher sensitivity. For
    /// example, 6 gives "very high", 7 "high", 13 "normal", 13.5 "low" and 20 "very low".
    /// </summary>
    private static string SensitivityWord(double db)
    {
        return db <= 6 ? "very high" : db <= 9 ? "high" : db <= 13 ? "normal" : db <= 19 ? "low" : "very low";
    }

    private void Info(string message)
    {
        // The message box is owned by the window that hosts this view and uses the view's title
        // and an information icon.
        CustomMessageBox.Show(Window.GetWindow(this), message, "Voice Commands", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
