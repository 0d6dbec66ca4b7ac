using System.Collections.Generic;

namespace HangarControl.Services.TouchPanel
{
    /// <summary>A built-in gauge: its page and its default inputs, plus named input sets.</summary>
    public class GaugeSeed
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Category { get; set; } = "";
        public string? Description { get; set; }
        public string Html { get; set; } = "";
        public List<GaugeInput> Inputs { get; set; } = new();
        public string? DefaultVariantName { get; set; }
        public List<GaugeVariantSeed>? Variants { get; set; }
        public List<GaugeSetting> Settings { get; set; } = new();
    }

    /// <summary>A named input set of a built-in gauge.</summary>
    public class GaugeVariantSeed
    {
        public string Name { get; set; } = "";
        public List<GaugeInput> Inputs { get; set; } = new();
    }

    /// <summary>manifest.json of a gauge folder.</summary>
    public class GaugeManifest
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string? Description { get; set; }
        public string? Author { get; set; }
        public string? Category { get; set; }
        public List<GaugeInput> Inputs { get; set; } = new();
        public List<string>? Variants { get; set; }
        public string? Variant { get; set; }
        public List<GaugeSetting>? Settings { get; set; }
        public double DefaultWidth { get; set; }
        public double DefaultHeight { get; set; }
        public string? Source { get; set; }
        public Dictionary<string, string>? FipControls { get; set; }
        public GaugeScreenCutout? ScreenCutout { get; set; }
    }

    /// <summary>One value a gauge takes through its window setter function.</summary>
    public class GaugeInput
    {
        public string Setter { get; set; } = "";
        public string Label { get; set; } = "";
        public string VarType { get; set; } = "simvar";
        public string Variable { get; set; } = "";
        public string Units { get; set; } = "number";
        public double Min { get; set; }
        public double Max { get; set; }
        public string? WriteEvent { get; set; }
        public double? WriteValue { get; set; }
        public double? WriteValueRelease { get; set; }
    }

    /// <summary>A widget's binding of one gauge input to a variable and a write event.</summary>
    public class GaugeInputBinding
    {
        public string Setter { get; set; } = "";
        public string VarType { get; set; } = "simvar";
        public string Variable { get; set; } = "";
        public string Units { get; set; } = "number";
        public string? WriteEvent { get; set; }
        public double? WriteValue { get; set; }
        public double? WriteValueRelease { get; set; }
        /// <summary>True: the user changed the row; false: it follows the gauge's default; null: unknown.</summary>
        public bool? IsCustom { get; set; }
    }

    /// <summary>A named input set the user saved for a gauge.</summary>
    public class GaugeUserPreset
    {
        public string Name { get; set; } = "";
        public List<GaugeInput> Inputs { get; set; } = new();
    }

    /// <summary>The see-through screen area of a bezel gauge, as percentages of its size.</summary>
    public class GaugeScreenCutout
    {
        public double Left { get; set; }
        public double Right { get; set; }
        public double Top { get; set; }
        public double Bottom { get; set; }
        public double ViewBoxWidth { get; set; }
        public double ViewBoxHeight { get; set; }

        /// <summary>[left, right, top, bottom] in percent, or null when the edges describe no area inside the gauge.</summary>
        public double[]? ToPercent()
        {
            double[] p = { Left, Right, Top, Bottom };
            foreach (double v in p)
                if (double.IsNaN(v) || v < 0 || v > 100) return null;
            return Right > Left && Bottom > Top ? p : null;
        }
    }

    /// <summary>A user setting a gauge reads from window.HC_SETTINGS: a number, or a pick from Options (its index).</summary>
    public class GaugeSetting
    {
        public string Key { get; set; } = "";
        public string Label { get; set; } = "";
        public string? Group { get; set; }
        public double Default { get; set; }
        public double Min { get; set; }
        public double Max { get; set; }
        public double Step { get; set; } = 1;
        public List<string>? Options { get; set; }
        public string? Hint { get; set; }
    }
}
