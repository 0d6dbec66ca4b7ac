using System;
using System.Text;

namespace HangarControl.Services.Input
{
    /// <summary>
    /// Optionale Beschleunigung für Encoder-Button-Klicks.
    /// Wenn an Mapping: N Klicks kommen → jeder Klick wird als M äquivalente Schritte gesendet.
    /// Gilt für alle Encoder-Preset-Buttons (Bushes/OBS-Szenen)
    /// </summary>
    public sealed class EncoderClickAccel
    {
        public bool Enabled { get; set; }
        public int Multiplier { get; set; } = 3;     // 2..10
        public int FastMs { get; set; } = 120;     // Klick-Intervall bei "schnell" (ms)
        /// <summary>
        /// Copies raw values, so out-of-range settings survive cloning.
        /// </summary>
        public EncoderClickAccel Clone() => new()
        { 
            Enabled = this.Enabled, Multiplier = this.Multiplier, FastMs = this.FastMs
        };
        /// <summary>
        /// Out-of-range values are clamped only when read here, e.g. 1 gives 2 and 25 gives 10;
        /// Multiplier itself keeps the raw value.
        /// </summary>
        public int SafeMultiplier => Math.Clamp(Multiplier, 2, 10);
        public int SafeFastMs => Math.Clamp(FastMs, 40, 400);
    }
}
