/*
 * Builds reproducible weather backgrounds for a fixed list of day and night categories. A category
 * and variant are checked against the list and hashed into a seed. That seed goes both to the
 * Scene drawing and to the Canvas conversion into BGRA bytes. Render copies those bytes into a
 * GDI+ bitmap, and RenderJpeg passes that bitmap to SaveJpeg, which encodes it through a temporary
 * file.
 */
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;

namespace WeatherPC.Art;

public static class WeatherArt
{
    public static readonly IReadOnlyList<string> Categories =
    [
        "clear-day", "clear-night",
        "partly-cloudy-day", "partly-cloudy-night",
        "cloudy-day", "cloudy-night",
        "fog-day", "fog-night",
        "drizzle-day", "drizzle-night",
        "rain-day", "rain-night",
        "thunderstorm-day", "thunderstorm-night",
    ];

    public const int DefaultVariants = 3;

    public const int StyleVersion = 3;

    /// <summary>
    /// For example, FileName("fog-day", 2) gives "weatherpc-fog-day-02.jpg", because D2 zero-pads
    /// the variant to two digits.
    /// </summary>
    public static string FileName(string category, int variant) => $"weatherpc-{category}-{variant:D2}.jpg";

    /// <summary>Stabilní seed z kategorie + varianty — reprodukovatelná kompozice.</summary>
    public static int Seed(string category, int variant)
    {
        // The h * 31 + ch fold starts at 17 and may overflow, which unchecked lets wrap silently;
        // masking with int.MaxValue clears the sign bit, so the seed is never negative.
        unchecked
        {
            return $"{category}#{variant}".Aggregate(17, (h, ch) => h * 31 + ch) & int.MaxValue;
        }
    }

    /// <summary>BGRA pixely (format 32bpp RGB → memory bajty B,G,R,A na pixel).</summary>
    public static byte[] RenderBgra(string category, int variant, int width, int height)
    {
        // Unknown names are rejected before anything is allocated, so the "-day"/"-night" slicing
        // below always finds a dash.
        if (!Categories.Contains(category))
            throw new ArgumentException($"unknown category '{category}'", nameof(category));

        bool night = category.EndsWith("-night");
        // Strips the last dash segment: "partly-cloudy-night" becomes "partly-cloudy".
        string group = category[..category.LastIndexOf('-')];

        int seed = Seed(category, variant);
        var canvas = new Canvas(width, height);
        new Scene(canvas, Look.For(group, night), night, seed).Draw();
        return canvas.ToBgra(seed);
    }

    public static Bitmap Render(string category, int variant, int width, int height)
    {
        var pixels = RenderBgra(category, variant, width, height);
        var bmp = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        var data = bmp.LockBits(new Rectangle(0, 0, width, height),
            System.Drawing.Imaging.ImageLockMode.WriteOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        try
        {
            // Stride may be larger than width*4, so each row goes from offset y*width*4 in the
            // packed array to its own scanline start.
            for (int y = 0; y < height; y++)
                System.Runtime.InteropServices.Marshal.Copy(pixels, y * width * 4,
                    data.Scan0 + y * data.Stride, width * 4);
        }
        finally { bmp.UnlockBits(data); }
        return bmp;
    }

    public static void RenderJpeg(string category, int variant, int width, int height, string path,
        long quality = 92)
    {
        using var bmp = Render(category, variant, width, height);
        SaveJpeg(bmp, path, quality);
    }

    /// <summary>JPEG ven — přes dočasný soubor.</summary>
    public static void SaveJpeg(Image image, string path, long quality = 92)
    {
        // First throws if no JPEG encoder is registered.
        var codec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
                        .First(e => e.MimeType == "image/jpeg");
        using var ep = new System.Drawing.Imaging.EncoderParameters(1);
        ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(
            System.Drawing.Imaging.Encoder.Quality, quality);

        // The image is saved completely under path + ".tmp" and only then moved over the target,
        // replacing any existing file.
        string tmp = path + ".tmp";
        image.Save(tmp, codec, ep);
        File.Move(tmp, path, overwrite: true);
    }
}
