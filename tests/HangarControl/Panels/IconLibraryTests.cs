/*
 * Renders one named icon and one unknown id through the shared icon library and decodes both
 * results with SkiaSharp. The test checks that each comes back as a PNG of the requested square
 * size, and that the named icon has more than two distinct pixel values rather than a flat fill.
 */
using HangarControl.Services.StreamDeck;
using SkiaSharp;
using Suite.Tests.HangarControl.Core;
using Xunit;

namespace Suite.Tests.HangarControl.Panels;

[Collection(CoreHome.Name)]
public class IconLibraryTests
{
    public IconLibraryTests() => CoreHome.Create();   // the library makes its user icon folder on first use

    [Fact]
    public void A_library_icon_renders_as_a_png_of_the_asked_size_and_an_unknown_id_as_a_placeholder()
    {
        var lib = IconLibrary.Instance;
        var png = lib.RenderIcon("elec_battery_airbus_blue", new IconRenderOptions { Size = 144, ShowStateIndicator = true, NoCache = true });
        using (var bmp = SKBitmap.Decode(png))
        {
            Assert.Equal((144, 144), (bmp.Width, bmp.Height));
            Assert.True(bmp.Pixels.Distinct().Count() > 2);   // something drawn on the background
        }

        // An id the library does not know still yields decodable PNG bytes, so SKBitmap.Decode
        // returns a real image and reading Width does not fail.
        using var placeholder = SKBitmap.Decode(lib.RenderIcon("no_such_icon", new IconRenderOptions { Size = 72 }));
        Assert.Equal(72, placeholder.Width);
    }
}
