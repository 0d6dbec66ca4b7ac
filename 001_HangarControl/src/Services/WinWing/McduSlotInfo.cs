/*
 * A mutable data holder for one device slot's names, identifier, health and reconnect flags, and
 * optional provider details.
 */
namespace HangarControl.Services.WinWing;

public sealed class McduSlotInfo
{
    public string DeviceName { get; set; } = "";
    public string HcId { get; set; } = "";
    public string SeatName { get; set; } = "";
    public bool IsHealthy { get; set; }
    public bool IsReconnecting { get; set; }
    /// <summary>
    /// Both provider properties start as null, while the other string properties start as empty
    /// strings.
    /// </summary>
    public string? ProviderId { get; set; }
    public string? ProviderName { get; set; }
}
