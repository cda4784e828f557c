/*
 * Checks IconFactory's image conversion. ToPng takes the largest frame of an ICO, whether that
 * frame holds a bitmap or an embedded PNG. It also converts other formats such as GIF and returns
 * null for bytes it cannot read, including a cut-off ICO. FromPng scales to a square of the
 * requested size and returns null for a broken PNG.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace RssCafe.Tests;

public class IconFactoryTests
{
    /// <summary>
    /// Decodes the result with System.Drawing and fails the test unless the data really is PNG.
    /// </summary>
    static Size PngSize(byte[] png)
    {
        using var image = Image.FromStream(new MemoryStream(png));
        Assert.Equal(ImageFormat.Png.Guid, image.RawFormat.Guid);
        return image.Size;
    }

    [Fact]
    public void ToPngTakesTheLargestIcoFrame()
    {
        Assert.Equal(new Size(48, 48), PngSize(IconFactory.ToPng(File.ReadAllBytes(Path.Combine("Data", "favicon-multi.ico")))!));
        Assert.Equal(new Size(256, 256), PngSize(IconFactory.ToPng(File.ReadAllBytes(Path.Combine("Data", "favicon-png-frame.ico")))!));
    }

    [Fact]
    public void ToPngConvertsOtherFormatsAndRefusesGarbage()
    {
        using var bmp = new Bitmap(20, 10);
        using var gif = new MemoryStream();
        bmp.Save(gif, ImageFormat.Gif);
        Assert.Equal(new Size(20, 10), PngSize(IconFactory.ToPng(gif.ToArray())!));
        Assert.Null(IconFactory.ToPng(new byte[] { 1, 2, 3, 4 }));
        // Only the first 60 bytes of a valid ICO: the header announces frames whose data is
        // missing.
        Assert.Null(IconFactory.ToPng(File.ReadAllBytes(Path.Combine("Data", "favicon-multi.ico")).Take(60).ToArray()));
    }

    [Fact]
    public void FromPngScalesToTheRequestedSize()
    {
        var png = IconFactory.ToPng(File.ReadAllBytes(Path.Combine("Data", "favicon-multi.ico")))!;
        using var scaled = IconFactory.FromPng(png, 20);
        Assert.Equal(new Size(20, 20), scaled!.Size);
        // Two bytes are too few to be an image, so no icon is made.
        Assert.Null(IconFactory.FromPng(new byte[] { 0x89, 0x50 }, 20));
    }
}
