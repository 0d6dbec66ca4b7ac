namespace HangarControl.Services.StreamDeck;

/// <summary>
/// Shared shapes for the Stream Deck button view: icon shape, icon category, and
/// indicator dot position. Defined once so every user of them agrees on one set of names.
/// </summary>

public enum IconCategory
{
    /// <summary>
    /// Each value follows declaration order, so add new categories at the end to keep stored
    /// numbers meaning the same.
    /// </summary>
    Electrical,
    Lighting,
    FuelSystems,
    Engines,
    FlightControls,
    LandingGear,
    Autopilot,
    Navigation,
    DigitalGauges,
    Communication,
    Generic,
    Miscellaneous,
    UserIcons,
}

public enum IconShape
{
    Square,
    Circle,
    Rectangle,
}
/// <summary>
/// Position of the indicator dot on a button.
/// </summary>
public enum IndicatorPosition
{
    Top,
    Bottom,
    Left,
    Right,
    Center,
}
