using System.Windows;
using System.Windows.Controls;

namespace HangarControl.Services;

/// <summary>
/// Slot buttons show a raw device id as their Content text.
/// When a custom switch name is set, this builds a two-line Content instead:
/// the custom name with the raw label underneath in a dim, smaller font.
/// </summary>
public static class InputNameVisuals
{
    /// <param name="rawLabel">The slot's current physical label.</param>
    /// <param name="name">The custom switch name; empty/whitespace means "no rename".</param>
    /// <returns>A string when there's no rename;
    /// otherwise a StackPanel with the name over a small dim label.</returns>
    public static object BuildSlotContent(string rawLabel, string name, double nameSize, double rawSize, double maxWidth)
    {
        // Whitespace-only names count as no rename, so the button keeps plain string Content.
        if (string.IsNullOrWhiteSpace(name))
            return rawLabel;

        // The raw label has no width limit or wrapping.
        return new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock
                {
                    // BlockLineHeight fixes each line at nameSize * 1.2, and MaxHeight allows
                    // exactly two such lines. With nameSize 12 that is 14.4 per line and a 28.8
                    // cap, so a third wrapped line is cut and ellipsized.
                    Text = name,
                    FontSize = nameSize,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                    LineHeight = nameSize * 1.2,
                    MaxHeight = nameSize * 1.2 * 2.0, // hard 2-line cap
                    MaxWidth = maxWidth,
                    HorizontalAlignment = HorizontalAlignment.Center
                },
                new TextBlock
                {
                    Text = rawLabel,
                    FontSize = rawSize,
                    FontWeight = FontWeights.Normal,
                    Opacity = 0.6,
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                }
            }
        };
    }
}
