/*
 * Widget and layer kinds for touch panels, written to and read from JSON by name rather than by
 * number.
 */
using System.Text.Json.Serialization;

namespace HangarControl.Services.TouchPanel;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum WidgetType
{
    Button,
    Gauge,
    Display,
    Label,
    Spacer,
    Image,
    Checklist,
    WebView,
    Slider,
    TargetZone,
    TransparentZone,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum LayerKind
{
    Normal,
    DrawOverlay,
}
