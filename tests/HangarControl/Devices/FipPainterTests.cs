using HangarControl.Services.LogitechFip;
using SkiaSharp;
using Xunit;

namespace Suite.Tests.HangarControl.Devices;

public class FipPainterTests
{
    private static (byte B, byte G, byte R) Pixel(byte[] frame, int x, int y)
    {
        int i = ((239 - y) * 320 + x) * 3;   // bottom row first
        return (frame[i], frame[i + 1], frame[i + 2]);
    }

    [Fact]
    public void A_picture_page_is_fitted_centred_and_sent_as_bottom_up_bgr()
    {
        using var picture = new SKBitmap(100, 100);
        picture.Erase(new SKColor(255, 0, 0));
        using var painter = new FipPainter();
        painter.Clear();
        painter.DrawPicture(picture, null, 0);
        var frame = new byte[320 * 240 * 3];
        painter.CopyFrame(frame);

        Assert.Equal((0, 0, 255), Pixel(frame, 160, 120));   // a square fills the height: 240×240
        Assert.Equal((0, 0, 0), Pixel(frame, 20, 120));       // and leaves 40 px bars either side

        // A quarter turn swaps the area: the same square now fits 240 wide.
        Assert.Equal((240, 320), FipPainter.UsableSize(90));
    }
}
