using System.Collections.Generic;

namespace HangarControl.Devices.Abstractions;

/// <summary>
/// Entdeckt Geraete einer Klasse und erzeugt IO-Geraete.
/// Ein Provider wird typischerweise pro Hersteller/Klasse implementiert (Adapter-Muster).
/// </summary>
public interface IDeviceProvider
{
    /// <summary>Eindeutiger Provider-Name (z.B. "vkb", "winwing", "streamdeck").</summary>
    string ProviderName { get; }

    /// <summary>Ob der zugrunde liegende Treiber/SDK zur Laufzeit verfuegbar ist.</summary>
    bool IsAvailable { get; }

    /// <summary>Einmalige Enumeration aller erkennbaren Geraete.</summary>
    IEnumerable<DeviceDescriptor> Enumerate();

    /// <summary>Instanziiert ein Input-Geraet fuer einen Descriptor.</summary>
    IInputDevice OpenInput(DeviceDescriptor descriptor);

    /// <summary>Instanziiert ein Output-Geraet (z.B. MIP-Display).</summary>
    IOutputDevice OpenOutput(DeviceDescriptor descriptor);

    /// <summary>Instanziiert ein Duplex-Geraet (Input und Output in einem – z.B. Streamdeck).</summary>
    IDuplexDevice OpenDuplex(DeviceDescriptor descriptor);
}
