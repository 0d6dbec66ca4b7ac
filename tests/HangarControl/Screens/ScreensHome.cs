using HangarControl.Services;
using HangarControl.Services.Caching;
using Suite.Tests.HangarControl.Core;
using static HangarControl.Services.ControlBindings.ButtonBindingStore;

namespace Suite.Tests.HangarControl.Screens;

/// <summary>
/// One home for the Control Bindings tests: the layer gate fixes its file, and the names store
/// keeps what it read, the first time they are used, so every test here runs in the same folders and keeps apart
/// through fresh ids and names. Hangars and profiles are saved the way the page saves its lists.
/// </summary>
internal static class ScreensHome
{
    private static readonly string s_home = CoreHome.Create();

    public static void Enter() => CoreHome.Create(s_home);

    public static string NewFile(string extension) => Path.Combine(s_home, Guid.NewGuid().ToString("N") + extension);

    public static Guid NewHangar(string name = "Hangar")
    {
        var id = Guid.NewGuid();
        var data = new ProfileStore().Load();
        ProfileDataCache.Instance.Save(data.Hangers.Append(new ProfileStore.HangerDto(id, $"{name} {id.ToString("N")[..6]}", "msfs", false)), data.Profiles);
        return id;
    }

    public static Guid NewProfile(Guid hangarId, string name, Guid? parentId = null, params DeviceStore.DeviceDto[] devices)
    {
        var id = Guid.NewGuid();
        var data = new ProfileStore().Load();
        ProfileDataCache.Instance.Save(data.Hangers, data.Profiles.Append(new ProfileStore.ProfileDto(id, hangarId, name, false) { ParentProfileId = parentId }));
        new DeviceStore().Save(id, devices);
        return id;
    }

    /// <summary>A DirectInput controller (its instance id ends in the DirectInput suffix).</summary>
    public static DeviceStore.DeviceDto Stick(string name, int productId, int vendorId = 0x044F)
        => new(Guid.Parse(Guid.NewGuid().ToString("D")[..24] + "444553540000"), name, name, true, vendorId, productId);

    public static ButtonBinding Press(int index, string chord) =>
        new() { ButtonIndex = index, Short = new ActionSpec { Kind = ActionKind.Keyboard, KeyboardChord = chord } };
}
