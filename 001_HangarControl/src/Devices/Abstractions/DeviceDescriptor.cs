namespace HangarControl.Devices.Abstractions;

/// <summary>Identifies a device a provider found: provider name, unique id, display name, what it can do.</summary>
public sealed record DeviceDescriptor
{
    public DeviceDescriptor(string provider, string id, string displayName, DeviceCapabilities capabilities)
    {
        Provider = provider;
        Id = id;
        DisplayName = displayName;
        Capabilities = capabilities;
    }

    public string Provider { get; init; }
    public string Id { get; init; }
    public string DisplayName { get; init; }
    public DeviceCapabilities Capabilities { get; init; }
}
