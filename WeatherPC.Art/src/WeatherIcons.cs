/*
 * Draws flat weather icons for the same category names. Shapes are laid out on a 64×64 design
 * grid, which a scale transform maps to the requested pixel size. The group part of the category
 * chooses the shapes, and the "-night" suffix swaps the sun for a moon. SaveIco renders each
 * requested size, PNG-encodes it, and packs the results into an ICO container. That container has
 * a 6-byte header, then one 16-byte directory entry per image, then the PNG data in the same
 * order.
 */
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;

namespace WeatherPC.Art;

/// <summary>Flat stylized app icons (sun / cloud / …) rendered on a 64-grid with GDI+ primitives.</summary>
public static class WeatherIcons
{
    private static readonly Color Sun = Color.FromArgb(255, 200, 40), Moon = Color.FromArgb(240, 228, 170),
        CloudFill = Color.FromArgb(246, 248, 252), CloudDark = Color.FromArgb(150, 160, 178),
        Outline = Color.FromArgb(160, 30, 40, 60), RainBlue = Color.FromArgb(70, 150, 255),
        Bolt = Color.FromArgb(255, 210, 50);

    /// <summary>
    /// The caller owns and must dispose the returned bitmap. An unrecognised group leaves it fully
    /// transparent. A category with no dash makes the range slice below throw.
    /// </summary>
    public static Bitmap Draw(string category, int size)
    {
        var bmp = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        // For size 32 the factor is 0.5, so grid coordinate 64 lands on pixel 32 and every helper
        // can use fixed grid numbers.
        g.ScaleTransform(size / 64f, size / 64f);

        bool night = category.EndsWith("-night");
        string group = category[..category.LastIndexOf('-')];
        switch (group)
        {
            case "clear":
                if (night) DrawMoon(g, 32, 32, 24); else DrawSun(g, 32, 32, 15, rays: true);
                break;
            case "partly-cloudy":
                if (night) DrawMoon(g, 40, 22, 17); else DrawSun(g, 40, 22, 12, rays: true);
                DrawCloud(g, 4, 26, 50, CloudFill);
                break;
            case "cloudy":
                DrawCloud(g, 16, 10, 44, CloudDark);
                DrawCloud(g, 2, 24, 52, CloudFill);
                break;
            case "fog":
                DrawCloud(g, 4, 8, 56, CloudFill);
                using (var p = new Pen(CloudDark, 5) { StartCap = System.Drawing.Drawing2D.LineCap.Round,
                    EndCap = System.Drawing.Drawing2D.LineCap.Round })
                { g.DrawLine(p, 10, 46, 54, 46); g.DrawLine(p, 16, 56, 48, 56); }
                break;
            case "drizzle":
                DrawCloud(g, 4, 6, 56, CloudFill);
                DrawDrops(g, 3, 7, 3.5f);
                break;
            case "rain":
                DrawCloud(g, 4, 6, 56, CloudDark);
                DrawDrops(g, 4, 13, 4.5f);
                break;
            case "thunderstorm":
                DrawCloud(g, 4, 4, 56, CloudDark);
                DrawBolt(g);
                break;
        }
        return bmp;
    }

    /// <summary>
    /// Eight rays at 45° steps run from 1.45r to 1.95r from the centre. With the clear-day r = 15
    /// at centre 32, they span 21.75 to 29.25, so the outer tips reach 61.25 and stay inside the
    /// grid.
    /// </summary>
    private static void DrawSun(Graphics g, float cx, float cy, float r, bool rays)
    {
        if (rays)
        {
            using var p = new Pen(Sun, r * 0.28f) { StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round };
            for (int i = 0; i < 8; i++)
            {
                double a = i * Math.PI / 4;
                g.DrawLine(p, cx + (float)Math.Cos(a) * r * 1.45f, cy + (float)Math.Sin(a) * r * 1.45f,
                              cx + (float)Math.Cos(a) * r * 1.95f, cy + (float)Math.Sin(a) * r * 1.95f);
            }
        }
        using var b = new SolidBrush(Sun);
        g.FillEllipse(b, cx - r, cy - r, r * 2, r * 2);
    }

    /// <summary>Půlměsíc: kruh minus posunutý kruh (výřez) — vyplněný region.</summary>
    private static void DrawMoon(Graphics g, float cx, float cy, float r)
    {
        // The cut circle has the same radius but is shifted 0.55r right and 0.25r up, so excluding
        // it leaves a crescent on the lower-left side.
        using var full = new System.Drawing.Drawing2D.GraphicsPath();
        full.AddEllipse(cx - r, cy - r, r * 2, r * 2);
        using var cut = new System.Drawing.Drawing2D.GraphicsPath();
        cut.AddEllipse(cx - r * 0.45f, cy - r * 1.25f, r * 2, r * 2);
        using var region = new Region(full);
        region.Exclude(cut);
        using var b = new SolidBrush(Moon);
        g.FillRegion(b, region);
    }

    /// <summary>Obláček z kruhů (winding fill) s tmavým obrysem.</summary>
    private static void DrawCloud(Graphics g, float x, float y, float w, Color fill)
    {
        // With w = 56, s is 1 and the cloud covers x+4..x+54 horizontally and y+4..y+36
        // vertically; smaller w shrinks it proportionally.
        float s = w / 56; // ikonová sazba 56×56 v mřížce 64
        using var path = new System.Drawing.Drawing2D.GraphicsPath();
        path.AddEllipse(x + 4 * s, y + 14 * s, 22 * s, 22 * s);
        path.AddEllipse(x + 14 * s, y + 4 * s, 26 * s, 26 * s);
        path.AddEllipse(x + 32 * s, y + 13 * s, 22 * s, 22 * s);
        path.AddRectangle(new RectangleF(x + 14 * s, y + 22 * s, 30 * s, 14 * s));
        // Winding fill makes the overlapping ellipses and rectangle fill as one solid shape
        // instead of leaving holes where they overlap.
        path.FillMode = System.Drawing.Drawing2D.FillMode.Winding;
        // The outline is stroked before the fill, so the fill covers the inner arcs where circles
        // overlap and the inner half of the stroke, leaving only the outer silhouette.
        using (var pen = new Pen(Outline, 3.5f) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round })
            g.DrawPath(pen, path);
        using var b = new SolidBrush(fill);
        g.FillPath(b, path);
    }

    private static void DrawDrops(Graphics g, int count, float length, float width)
    {
        using var p = new Pen(RainBlue, width) { StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round };
        // The drops are spread evenly over 36 grid units, which needs count of at least 2. For
        // count 3, step is 18, giving x = 16, 34 and 52.
        float step = 36f / (count - 1);
        for (int i = 0; i < count; i++)
        {
            // Odd-numbered drops start 4 units lower for a staggered look, and each slants from
            // x+2 down to x-2.
            float x = 16 + i * step, y0 = 46 + (i % 2) * 4;
            g.DrawLine(p, x + 2, y0, x - 2, y0 + length);
        }
    }

    private static void DrawBolt(Graphics g)
    {
        var pts = new[]
        {
            new PointF(34, 34), new PointF(24, 50), new PointF(32, 50),
            new PointF(27, 63), new PointF(43, 44), new PointF(35, 44), new PointF(40, 34),
        };
        using var b = new SolidBrush(Bolt);
        using var pen = new Pen(Outline, 2.5f) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
        // As with clouds, the outline is drawn first and then covered by the fill, so only its
        // outer half shows.
        g.DrawPolygon(pen, pts);
        g.FillPolygon(b, pts);
    }

    /// <summary>Zapíše .ico se všemi velikostmi (PNG-komprimované, Vista+), 256 = bez bajtu.</summary>
    public static void SaveIco(string category, string path, int[] sizes = null)
    {
        sizes ??= new[] { 16, 20, 24, 32, 48, 64, 256 };
        // ToList forces every size to be rendered now, while each bitmap and stream is disposed
        // inside the lambda.
        var images = sizes.Select(s =>
        {
            using var bmp = Draw(category, s);
            using var ms = new MemoryStream();
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            return (size: s, data: ms.ToArray());
        }).ToList();

        using var fs = File.Create(path);
        using var w = new BinaryWriter(fs);
        // Header: reserved 0, type 1 (icon), image count; BinaryWriter writes little-endian as ICO
        // expects.
        w.Write((short)0); w.Write((short)1); w.Write((short)images.Count);   // ICONDIR
        // Image data starts after the header and all entries: for 7 sizes, 6 + 16*7 = 118.
        int offset = 6 + 16 * images.Count;
        foreach (var (size, data) in images)
        {
            // A width or height byte of 0 means 256, so any size of 256 or more is stored as 0.
            w.Write((byte)(size >= 256 ? 0 : size)); w.Write((byte)(size >= 256 ? 0 : size));
            w.Write((byte)0); w.Write((byte)0);                                // barvy, rezerva
            w.Write((short)1); w.Write((short)32);                             // 1 plán, 32 bpp
            w.Write(data.Length); w.Write(offset);
            // Offsets accumulate in list order, so the data loop below must write the images in
            // that same order.
            offset += data.Length;
        }
        foreach (var (_, data) in images) w.Write(data);
    }
}
