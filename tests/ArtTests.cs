/*
 * Checks the art and icon renderers. Each category renders a BGRA buffer of the right size, the
 * same way each time; variants differ, and an unknown category throws. JPEG output keeps its size
 * and file-name pattern, and the saved ICO holds a PNG image at each of seven sizes.
 */
using System.Drawing;
using WeatherPC.Art;

namespace WeatherPC.Tests;

public class ArtTests
{
    [Fact]
    public void EveryCategoryRendersAtTheGivenSizeTheSameEachTime()
    {
        foreach (var category in WeatherArt.Categories)
        {
            var pixels = WeatherArt.RenderBgra(category, 1, 64, 36);
            // 64 × 36 pixels at 4 bytes each is 9216 bytes.
            Assert.Equal(64 * 36 * 4, pixels.Length);
            Assert.Equal(pixels, WeatherArt.RenderBgra(category, 1, 64, 36));
        }
        Assert.NotEqual(WeatherArt.RenderBgra("rain-day", 1, 64, 36), WeatherArt.RenderBgra("rain-day", 2, 64, 36));
        Assert.Throws<ArgumentException>(() => WeatherArt.RenderBgra("snow-day", 1, 64, 36));
    }

    [Fact]
    public void RenderJpegWritesAPictureOfThatSize()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".jpg");
        using (var bmp = WeatherArt.Render("fog-night", 2, 80, 45))
            Assert.Equal(new Size(80, 45), bmp.Size);
        WeatherArt.RenderJpeg("fog-night", 2, 80, 45, path);
        using (var jpeg = Image.FromFile(path))
            Assert.Equal(new Size(80, 45), jpeg.Size);
        File.Delete(path);
        Assert.Equal("weatherpc-partly-cloudy-night-03.jpg", WeatherArt.FileName("partly-cloudy-night", 3));
    }

    [Fact]
    public void IconsDrawAndSaveAsAnIcoWithEverySize()
    {
        using (var bmp = WeatherIcons.Draw("thunderstorm-night", 24))
            Assert.Equal(new Size(24, 24), bmp.Size);

        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ico");
        WeatherIcons.SaveIco("clear-day", path);
        var ico = File.ReadAllBytes(path);
        // An ICO file starts with a reserved 0 and a type of 1, each as a little-endian 16-bit
        // value, and the image count follows at offset 4.
        Assert.Equal([0, 0, 1, 0], ico.Take(4));
        var sizes = new List<int>();
        for (var i = 0; i < BitConverter.ToInt16(ico, 4); i++)
        {
            // every entry points at a PNG of its own size
            var entry = 6 + 16 * i;
            // Each 16-byte directory entry stores the image's byte length at +8 and its offset at
            // +12, so the PNG is read as that slice of the file.
            var png = new MemoryStream(ico, BitConverter.ToInt32(ico, entry + 12), BitConverter.ToInt32(ico, entry + 8));
            using var image = Image.FromStream(png);
            // In an ICO entry, a width byte of 0 stands for 256.
            Assert.Equal(ico[entry] == 0 ? 256 : ico[entry], image.Width);
            sizes.Add(image.Width);
        }
        Assert.Equal([16, 20, 24, 32, 48, 64, 256], sizes);
        File.Delete(path);
    }
}
