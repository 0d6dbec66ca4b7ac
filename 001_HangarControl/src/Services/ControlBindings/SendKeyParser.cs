namespace HangarControl.Services.ControlBindings;

/// <summary>
/// Reads a keyboard chord as the bindings store it ("Ctrl+Shift+G", "Alt+F4", "NumPad5") into
/// Windows virtual-key codes: the modifiers in order, then the main key.
/// </summary>
public static class SendKeyParser
{
    public const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_LWIN = 0x5B;

    private static readonly Dictionary<string, int> Named = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Back"] = 0x08, ["Backspace"] = 0x08, ["Tab"] = 0x09, ["Enter"] = 0x0D, ["Return"] = 0x0D,
        ["Pause"] = 0x13, ["CapsLock"] = 0x14, ["Capital"] = 0x14, ["Escape"] = 0x1B, ["Esc"] = 0x1B,
        ["Space"] = 0x20, ["PageUp"] = 0x21, ["Prior"] = 0x21, ["PageDown"] = 0x22, ["Next"] = 0x22,
        ["End"] = 0x23, ["Home"] = 0x24, ["Left"] = 0x25, ["Up"] = 0x26, ["Right"] = 0x27, ["Down"] = 0x28,
        ["PrintScreen"] = 0x2C, ["Snapshot"] = 0x2C, ["Insert"] = 0x2D, ["Ins"] = 0x2D, ["Delete"] = 0x2E, ["Del"] = 0x2E,
        ["Apps"] = 0x5D, ["Multiply"] = 0x6A, ["Add"] = 0x6B, ["Subtract"] = 0x6D, ["Decimal"] = 0x6E, ["Divide"] = 0x6F,
        ["NumLock"] = 0x90, ["Scroll"] = 0x91, ["ScrollLock"] = 0x91,
        ["OemSemicolon"] = 0xBA, ["Oem1"] = 0xBA, ["OemPlus"] = 0xBB, ["OemComma"] = 0xBC, ["OemMinus"] = 0xBD,
        ["OemPeriod"] = 0xBE, ["OemQuestion"] = 0xBF, ["Oem2"] = 0xBF, ["OemTilde"] = 0xC0, ["Oem3"] = 0xC0,
        ["OemOpenBrackets"] = 0xDB, ["Oem4"] = 0xDB, ["OemPipe"] = 0xDC, ["Oem5"] = 0xDC,
        ["OemCloseBrackets"] = 0xDD, ["Oem6"] = 0xDD, ["OemQuotes"] = 0xDE, ["Oem7"] = 0xDE, ["OemBackslash"] = 0xE2,
    };

    /// <summary>The virtual key of a modifier word, or 0 when the word is not a modifier.</summary>
    public static int ModifierKey(string word) => word.Trim().ToUpperInvariant() switch
    {
        "CTRL" or "CONTROL" or "LCTRL" or "RCTRL" => VK_CONTROL,
        "SHIFT" or "LSHIFT" or "RSHIFT" => VK_SHIFT,
        "ALT" or "MENU" or "LALT" or "RALT" => VK_MENU,
        "WIN" or "LWIN" or "RWIN" or "WINDOWS" => VK_LWIN,
        _ => 0
    };

    /// <summary>The virtual key of a main-key name, or null for an unknown name.</summary>
    public static int? KeyOf(string name)
    {
        name = name.Trim();
        if (name.Length == 1)
        {
            char c = char.ToUpperInvariant(name[0]);
            if (c is >= 'A' and <= 'Z' or >= '0' and <= '9') return c;
        }
        if (name.Length == 2 && name[0] is 'D' or 'd' && char.IsDigit(name[1])) return name[1];
        if ((name.StartsWith("F", StringComparison.OrdinalIgnoreCase)) && int.TryParse(name.AsSpan(1), out var f) && f is >= 1 and <= 24)
            return 0x70 + f - 1;
        if (name.StartsWith("NumPad", StringComparison.OrdinalIgnoreCase) && int.TryParse(name.AsSpan(6), out var n) && n is >= 0 and <= 9)
            return 0x60 + n;
        return Named.TryGetValue(name, out var vk) ? vk : null;
    }

    /// <summary>The name a chord stores for a virtual key, or null for a key chords cannot hold.</summary>
    public static string? NameOf(int vk)
    {
        if (vk is >= 'A' and <= 'Z' or >= '0' and <= '9') return ((char)vk).ToString();
        if (vk is >= 0x70 and <= 0x87) return "F" + (vk - 0x70 + 1);
        if (vk is >= 0x60 and <= 0x69) return "NumPad" + (vk - 0x60);
        foreach (var kv in Named) if (kv.Value == vk) return kv.Key;
        return null;
    }

    /// <summary>
    /// Splits a chord into its modifiers and main key. False for an empty chord, an unknown word or
    /// a chord of modifiers only.
    /// </summary>
    public static bool TryParse(string? chord, out List<int> modifiers, out int mainKey)
    {
        modifiers = new List<int>();
        mainKey = 0;
        if (string.IsNullOrWhiteSpace(chord)) return false;
        var text = chord.Trim();
        // A chord ending in "++" binds the plus key itself ("Ctrl++").
        var words = text.EndsWith("++") ? text[..^2].Split('+').Append("OemPlus") : text.Split('+');
        foreach (var raw in words)
        {
            if (raw.Trim().Length == 0) continue;
            int mod = ModifierKey(raw);
            if (mod != 0) { if (!modifiers.Contains(mod)) modifiers.Add(mod); continue; }
            if (mainKey != 0) return false;
            var vk = KeyOf(raw);
            if (vk == null) return false;
            mainKey = vk.Value;
        }
        return mainKey != 0;
    }
}
