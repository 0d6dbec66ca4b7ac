namespace HangarControl.Services.WinWing;

/// <summary>
/// Clockwise and counter-clockwise are separate slots, so each turn direction has its own binding.
/// </summary>
public enum ControlSlotKind { Button, EncoderCw, EncoderCcw, EncoderPush, Switch }

public enum WinWingPanelType { Fcu, Pap3 }

public interface IMcduContentProvider
{
    /// <summary>Stable short id.</summary>
    string ProviderId { get; }
    string DisplayName { get; }
    /// <summary>Become the content of this MCDU.</summary>
    void Activate(McduScreenBuffer screen, McduHidDriver driver);
    /// <summary>
    /// The counterpart to Activate, for when this provider stops being the MCDU's content.
    /// </summary>
    void Deactivate();
    /// <summary>Periodic work. Called on the MCDU's update timer.</summary>
    void OnTick();
    void OnKeyDown(McduHidProtocol.McduKey key);
    void OnKeyUp(McduHidProtocol.McduKey key);
}
