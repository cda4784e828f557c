using System.Drawing;
using Xunit;

namespace RssCafe.Tests;

public class SpinnerIconsTests
{
    static int Opaque(Bitmap b) => Enumerable.Range(0, b.Width * b.Height).Count(i => b.GetPixel(i % b.Width, i / b.Width).A > 128);

    [Fact]
    public void ArrowTurnsWithTheAngle()
    {
        using var a = SpinnerIcons.Arrow(32, 0, Color.Black);
        using var b = SpinnerIcons.Arrow(32, 90, Color.Black);
        Assert.True(Opaque(a) > 0);
        Assert.Contains(Enumerable.Range(0, 32 * 32), i => a.GetPixel(i % 32, i / 32) != b.GetPixel(i % 32, i / 32));
    }

    [Fact]
    public void RotateGivesANewTurnedBitmap()
    {
        using var stop = SpinnerIcons.Stop(32, Color.Red);
        Assert.Equal(0, stop.GetPixel(0, 0).A);
        Assert.Equal(255, stop.GetPixel(16, 16).A);
        using var turned = SpinnerIcons.Rotate(stop, 45);
        Assert.NotSame(stop, turned);
        Assert.Equal(stop.Size, turned.Size);
        // The square's corner region gets filled when turned by 45°, at the middle of its top edge.
        Assert.Equal(0, stop.GetPixel(16, 4).A);
        Assert.True(turned.GetPixel(16, 4).A > 0);
    }
}
