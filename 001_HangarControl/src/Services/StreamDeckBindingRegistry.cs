using System.IO;
using System.Security.Cryptography;
using System.Text;
using HangarControl.Diagnostics.Models;
using HangarControl.Services.ControlBindings;

namespace HangarControl.Services;

/// <summary>
/// Stable SourceGuid + ButtonIndex scheme per Stream Deck key, mirroring the
/// HID convention used by HhlHidListenerPanel.
///
///   - Button rows persist under ScopedIds.ForDevice(GlobalScopeProfileId, deviceGuid).
///   - Older rows stored per profile under ScopedIds.ForDevice(profileId, deviceGuid)
///     are found through LegacyScopedIdFor and copied into the current scope.
///   - Cleared legacy rows are adopted as CLEAR tombstones, so an older action
///     cannot come back for the same key number.
/// </summary>
public sealed class StreamDeckBindingRegistry
{
    private readonly Services.ControlBindings.ButtonBindingStore _store = new();

    public static StreamDeckBindingRegistry Instance { get; } = new();

    /// <summary>Fixed DB profile id for Global Stream Deck bindings (HangarControl host).</summary>
    public static readonly Guid GlobalScopeProfileId =
        new("5D0B0002-0000-4000-A000-53545245414D");

    private StreamDeckBindingRegistry() { }

    /// <summary>Physical device GUID in the database (device id may change on replug).</summary>
    public Guid DeviceGuidForSerial(string serial)
    {
        // GUID derived from StreamDeck|serial, so the same key always maps
        // to the same device identity.
        var key = "StreamDeck|" + (string.IsNullOrWhiteSpace(serial) ? "default" : serial.Trim());
        // MD5 yields exactly 16 bytes, the size a Guid needs, so the same serial always gives the
        // same Guid. Blank serials all share the "default" identity, and the serial is trimmed but
        // case-sensitive.
        using var md5 = MD5.Create();
        return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(key)));
    }

    /// <summary>Button index of a key (not an encoder).</summary>
    public int ButtonIndexFor(int column, int row) => ButtonIndexFor(column, row, false);
    /// <summary>
    /// Added to encoder indexes so they never meet key indexes while column + row * 32 stays below
    /// 100000.
    /// </summary>
    private const int EncoderIndexOffset = 100000;

    /// <summary>
    /// Columns at 32 or above run into the next row: column 32, row 0 and column 0, row 1 both give
    /// 32. Column 3, row 2 gives 67, or 100067 for an encoder.
    /// </summary>
    private const int RowStride = 32;

    public int ButtonIndexFor(int column, int row, bool isEncoder)
    {
        // Negative coordinates are clamped, so they share the index of column or row 0.
        if (column < 0) column = 0;
        if (row < 0) row = 0;
        var baseIdx = column + (row * RowStride);
        return isEncoder ? EncoderIndexOffset + baseIdx : baseIdx;
    }
    
    /// <summary>
    /// Scope under which Stream Deck rows are stored: the Global scope
    /// (<see cref="GlobalScopeProfileId"/>) for the key's device.
    /// </summary>
    public Guid ScopedIdFor(Guid profileId, string serial) =>
        ScopedIds.ForDevice(GlobalScopeProfileId, DeviceGuidForSerial(serial));

    /// <summary>
    /// Unlike ScopedIdFor, this depends on the profile, which is where older per-profile rows live.
    /// </summary>
    public Guid LegacyScopedIdFor(Guid profileId, string serial) =>
        ScopedIds.ForDevice(profileId, DeviceGuidForSerial(serial));

    public void Inject(string serial, int column, int row, bool pressed, bool isEncoder = false)
    {
        // Guid.Empty is enough here because ScopedIdFor's result depends only on the serial.
        GlobalInputRuntime.Instance.InjectButton(
            DeviceGuidForSerial(serial),
            ButtonIndexFor(column, row, isEncoder),
            pressed,
            ScopedIdFor(Guid.Empty, serial));
    }

    /// <summary>Look up the binding (or null if none) for this profile + press.</summary>
    public ButtonBindingStore.ButtonBinding? Load(Guid profileId, string serial, int column, int row, bool isEncoder = false)
    {
        var buttonIndex = ButtonIndexFor(column, row, isEncoder);
        var scoped = ScopedIdFor(profileId, serial);
        var binding = _store.Load(scoped, buttonIndex);
        // A row in the current scope wins even when it is a CLEAR tombstone; callers check
        // Cleared.
        if (binding is not null)
            return binding;

        // One-time copy from legacy scope so old installs keep working.
        if (profileId == Guid.Empty)
            return null;
        var legacyScope = LegacyScopedIdFor(profileId, serial);
        var legacy = _store.Load(legacyScope, buttonIndex);
        if (legacy is null) return null;
        // A cleared legacy row reads as no binding here and is not copied.
        if (legacy.Cleared) return null;
        _store.CopyBinding(legacyScope, buttonIndex, scoped, buttonIndex);
        // Reload from the current scope so later calls are answered by the first lookup.
        return _store.Load(scoped, buttonIndex);
    }

    /// <summary>Save a binding under the scoped Guid from <see cref="ScopedIdFor"/>.</summary>
    public void Save(Guid profileId, string serial, int column, int row, ButtonBindingStore.ButtonBinding binding)
    {
        _store.Save(ScopedIdFor(profileId, serial), binding);
    }

    public bool HasBinding(Guid profileId, string serial, int column, int row, bool isEncoder = false)
    {
        var b = Load(profileId, serial, column, row, isEncoder);
        // A tombstone counts as no binding.
        return b is not null && !b.Cleared;
    }

    /// <summary>
    /// Copy a missing row from the legacy per-profile scope into the current scope.
    /// </summary>
    public void AdoptLegacyBinding(Guid profileId, string serial, int column, int row, bool isEncoder)
    {
        if (profileId == Guid.Empty)
            return;
        try
        {
            var idx = ButtonIndexFor(column, row, isEncoder);
            var scoped = ScopedIdFor(profileId, serial);
            // Any current row, a tombstone included, blocks adoption, so current choices are never
            // overwritten.
            if (_store.Load(scoped, idx) is not null)
                return;
            var legacyScope = LegacyScopedIdFor(profileId, serial);
            // Equal when profileId is GlobalScopeProfileId; copying a row onto itself is skipped.
            if (legacyScope == scoped)
                return;
            var src = _store.Load(legacyScope, idx);
            if (src is null)
                return;
            if (src.Cleared)
            {
                // Writing the tombstone makes the check above stop every later adoption for this
                // key.
                _store.ClearWithTombstone(scoped, idx);
                return;
            }
            _store.CopyBinding(legacyScope, idx, scoped, idx);
            if (App.Logger is { } log)
                log.LogVerbose(nameof(StreamDeckBindingRegistry), "SDBR-ADO1",
                    $"Adopted press model from active profile: " +
                    $"serial={serial}, col={column}, row={row}, enc={isEncoder}");
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so callers never see an exception from adoption.
            App.Logger?.LogError(nameof(StreamDeckBindingRegistry), "SDBR-ADO2",
                $"Adopt legacy binding failed: {ex.Message}", ex);
        }
    }

    /// <summary>Convenience for the editor to know which physical Guid backs a serial.</summary>
    public Guid RawGuidForEditor(string serial) => DeviceGuidForSerial(serial);
}
