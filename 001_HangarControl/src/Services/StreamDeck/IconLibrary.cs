using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using SkiaSharp;

namespace HangarControl.Services.StreamDeck;

/// <summary>
/// Built-in icon library with pre-defined icons for common flight sim buttons.
/// </summary>
public partial class IconLibrary
{
    private const int MaxCacheSize = 200;
    private readonly Dictionary<string, IconDefinition> _icons = new();
    private readonly Dictionary<string, string> _userIconPaths = new(); // maps icon ID to full file path
    private readonly Dictionary<string, string> _userIconIdAliases = new(); // maps PNG-derived ID (e.g. "user_myicon") back to "user:filename" key
    private readonly Dictionary<string, byte[]> _brandIconPngBytes = new(); // brand PNG bytes for fallback rendering
    private readonly Dictionary<string, byte[]> _renderCache = new(); // cache for rendered PNG data
    private readonly object _cacheLock = new();
    private readonly object _iconsLock = new();

    private IconLibrary()
    {
        LoadBuiltInIcons();
        LoadBrandIcons();
        LoadUserIcons();
    }

    public IReadOnlyList<IconDefinition> GetAllIcons()
    {
        lock (_iconsLock)
        {
            // The list is copied under the lock, so callers can enumerate it while icons change.
            return _icons.Values.ToList();
        }
    }

    public IReadOnlyList<IconDefinition> GetIconsByCategory(IconCategory category)
    {
        lock (_iconsLock)
        {
            return _icons.Values.Where(i => i.Category == category).ToList();
        }
    }

    public IconDefinition? GetIcon(string id)
    {
        lock (_iconsLock)
        {
            if (_icons.TryGetValue(id, out var icon))
                return icon;

            // An exact ID always wins. The alias is only a fallback, and it returns an icon only
            // if the "user:" key it points to is still loaded.
            if (!string.IsNullOrEmpty(id) &&
                _userIconIdAliases.TryGetValue(id, out var resolvedId) &&
                _icons.TryGetValue(resolvedId, out var aliased))
                return aliased;

            return null;
        }
    }

    /// <summary>
    /// Returns the canonical ID for an input that may be either a full
    /// "user:filename.png" key or a PNG-derived "user_filename" identifier used by Stream Deck.
    /// </summary>
    public string ResolveIconId(string id)
    {
        // Null or empty input is returned before any lookup, because Dictionary throws on a null
        // key.
        if (string.IsNullOrEmpty(id)) return id;
        lock (_iconsLock)
        {
            if (_icons.ContainsKey(id)) return id;
            // Unknown input comes back unchanged rather than null.
            return _userIconIdAliases.TryGetValue(id, out var resolved) ? resolved : id;
        }
    }
}
