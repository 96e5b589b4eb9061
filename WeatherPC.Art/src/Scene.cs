using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace WeatherPC.Art;

/// <summary>
/// Paints the papercraft scene. Every shape is a signed distance field turned into
/// anti-aliased coverage (<see cref="Geo.Clamp01"/>(0.5 − d)), filled flat or
/// cel-shaded, some with a soft shadow, inside a bounding box; no outlines.
/// </summary>
sealed class Scene
{
    readonly Canvas c;
    readonly Look look;
    readonly bool night;
    readonly Random rng;
    readonly int seed;

    /// <summary>Canvas size. Widths are measured against the widest 16:9 box that fits,
    /// sizes against the height.</summary>
    readonly int W, H;
    readonly float u, wRef;

    /// <summary>Light source position, for the sun or moon and the cloud beside it.</summary>
    float lightX, lightY;

    public Scene(Canvas canvas, Look look, bool night, int seed)
    {
        c = canvas;
        this.look = look;
        this.night = night;
        this.seed = seed;
        rng = new Random(seed);
        (W, H) = (c.W, c.H);
        // All pixel sizes scale with height against a 1440-row reference: at 720 rows u is 0.5, so
        // the 70-unit sun radius becomes 35 pixels.
        u = H / 1440f;
        // Width of the widest 16:9 box that fits: a 3840×1080 canvas gives min(3840, 1920) = 1920,
        // so horizontal spacing follows 16:9 even on ultra-wide screens.
        wRef = MathF.Min(W, H * 16f / 9f);
    }

    /// <summary>
    /// Every random choice draws from the same seeded stream, so adding, removing or reordering a
    /// call to R or rng changes every later shape in the scene.
    /// </summary>
    float R(float min, float max) => min + (float)rng.NextDouble() * (max - min);

    public void Draw()
    {
        // The light is placed against wRef, so on a wider screen it stays the same distance in
        // from the right edge instead of drifting towards the middle.
        lightX = W - wRef * R(0.18f, 0.26f);
        lightY = H * R(0.16f, 0.22f);

        // Order is back to front; each step blends over the one before, so moving a step changes
        // what covers what. Sky writes every pixel outright and must come first.
        Sky();
        if (look.Stars > 0) Stars(look.Stars);
        if (look.Light > 0)
        {
            if (night) Moon(lightX, lightY, 56 * u, look.Light);
            else Sun(lightX, lightY, 70 * u, look.Light);
        }
        if (look.Cover > 0) Clouds();
        Hills();
        if (look.Rain > 0) Rain(look.Rain);
        if (look.Fog > 0) Fog(look.Fog);
        // Paper runs last so the grain and vignette tint everything, rain and fog included.
        Paper();
    }

    //
    // Rasterisers. An SDF over pixel centres turns into an anti-aliased shape by mapping
    // its negative-inside convention onto 0..1 over a one-pixel band,
    // so every edge is smooth and nothing needs an outline.
    //

    /// <summary>Coverage of an SDF: 1 inside, 0 outside, fractional on the edge.
    /// <paramref name="aa"/> is the band half-width, scaled up for blurred fields.</summary>
    static float Cov(float sd, float aa = 1) =>
        Geo.Clamp01(0.5f - sd / aa);

    /// <summary>Signed distance to a circle.</summary>
    static float SdCircle(float x, float y, float cx, float cy, float r) =>
        MathF.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) - r;

    /// <summary>Signed distance to a box with rounded corners.</summary>
    static float SdBox(float x, float y, float cx, float cy, float hw, float hh, float radius)
    {
        // Shrinking the half-extents by the radius and subtracting it again rounds the corners;
        // radius must not exceed either half-extent.
        var (qx, qy) = (MathF.Abs(x - cx) - hw + radius, MathF.Abs(y - cy) - hh + radius);
        return MathF.Sqrt(MathF.Pow(MathF.Max(qx, 0), 2) + MathF.Pow(MathF.Max(qy, 0), 2)) +
               MathF.Min(MathF.Max(qx, qy), 0) - radius;
    }

    /// <summary>Signed distance to a polygon, for any simple polygon, any winding.</summary>
    static float SdPolygon(float px, float py, PointF[] v)
    {
        // Starts from the squared distance to the first vertex, so d is always finite before the
        // edge loop runs.
        var d = (px - v[0].X) * (px - v[0].X) + (py - v[0].Y) * (py - v[0].Y);
        float sign = 1;
        for (int i = 0, k = v.Length - 1; i < v.Length; k = i, i++)
        {
            var (dx, dy) = (v[k].X - v[i].X, v[k].Y - v[i].Y);
            var (vx, vy) = (px - v[i].X, py - v[i].Y);
            // The projection divides by the edge's squared length, so two equal consecutive
            // vertices give a zero-length edge and a NaN here.
            float t = Geo.Clamp01((vx * dx + vy * dy) / (dx * dx + dy * dy));
            var (qx, qy) = (vx - dx * t, vy - dy * t);
            d = MathF.Min(d, qx * qx + qy * qy);
            // Even-odd rule: count the edges the leftwards ray crosses.
            bool cond1 = py >= v[i].Y, cond2 = py < v[k].Y, cond3 = dx * vy > dy * vx;
            // The sign flips once per edge crossed, so a point inside ends negative; this depends
            // on no particular winding.
            if (cond1 && cond2 && cond3 || !cond1 && !cond2 && !cond3) sign = -sign;
        }
        return sign * MathF.Sqrt(d);
    }

    /// <summary>Blends a shape over what is already painted, by its coverage,
    /// in a colour given per point.</summary>
    void Shape(RectangleF box, Sdf sd, Func<float, float, Rgb> color, float alpha = 1) =>
        c.Each(box.Left - 2, box.Top - 2, box.Right + 2, box.Bottom + 2, (x, y, i) =>
        {
            // The field is sampled at pixel centres, so a shape edge on a whole-pixel coordinate
            // gives half coverage.
            var cov = Cov(sd(x + 0.5f, y + 0.5f));
            if (cov > 0) c.Blend(i, color(x + 0.5f, y + 0.5f), cov * alpha);
        });

    void Shape(RectangleF box, Sdf sd, Rgb color, float alpha = 1) =>
        Shape(box, sd, (_, _) => color, alpha);

    /// <summary>Casts a shadow: the shape's coverage, offset, blurred, and darkened.</summary>
    void Shadow(RectangleF box, Sdf sd, float dx, float dy, float blur, Rgb color, float alpha)
    {
        // Padding covers three blur radii plus the offset, so the blurred, shifted shadow is not
        // clipped by its mask.
        float pad = blur * 3 + MathF.Abs(dx) + MathF.Abs(dy);
        var m = new Mask(box.Left - pad, box.Top - pad, box.Right + pad, box.Bottom + pad,
            Math.Clamp(blur / 3f, 1, 4));
        // The shape is sampled at minus the offset so its shadow lands at plus the offset; the
        // band is widened to the mask scale.
        m.Fill((x, y) => Cov(sd(x - dx, y - dy), m.Scale));
        m.Blur(blur);
        c.Each(m.X0, m.Y0, m.X0 + m.W * m.Scale, m.Y0 + m.H * m.Scale,
            (x, y, i) => c.Blend(i, color, m.Sample(x, y) * alpha));
    }

    /// <summary>Cel shading: a highlight band at the top, a shade band at the bottom.</summary>
    static Rgb Cel(Sdf sd, float x, float y, float band, Rgb light, Rgb mid, Rgb shade)
    {
        // Sampling the field one band above marks points near the top edge as outside, and those
        // become the highlight.
        float hi = 1 - Cov(sd(x, y - band), band * 0.35f);
        // The shade band is looked up further below (1.4 bands) and with a softer edge than the
        // highlight.
        float sh = 1 - Cov(sd(x, y + band * 1.4f), band * 0.5f);
        return mid.Lerp(light, hi * 0.9f).Lerp(shade, sh * 0.75f);
    }

    /// <summary>A light falling off in a gaussian around a point, screen-blended.</summary>
    void Glow(float cx, float cy, float sigma, Rgb color, float alpha)
    {
        // At the centre the exponent is 0, so full alpha there, falling to e^-0.5 at one sigma.
        float inv = 1 / (2 * sigma * sigma);
        // 3.2 sigmas covers all but a small fraction of the gaussian, so the square bounds the
        // work without a visible cut-off.
        float r = sigma * 3.2f;
        c.Each(cx - r, cy - r, cx + r, cy + r, (x, y, i) =>
        {
            var (dx, dy) = (x - cx, y - cy);
            c.Screen(i, color, alpha * MathF.Exp(-(dx * dx + dy * dy) * inv));
        });
    }

    static RectangleF Box(float cx, float cy, float r) => new(cx - r, cy - r, r * 2, r * 2);

    /// <summary>Interpolates the day's sky palette down the screen.</summary>
    void Sky()
    {
        var stops = look.Sky;
        var rows = new Rgb[H];
        for (int y = 0; y < H; y++)
        {
            // t runs 0 at the top row to 1 at the bottom; a canvas one pixel tall divides by zero
            // here, so H must be at least 2.
            float t = (float)y / (H - 1);
            int i = 0;
            while (i < stops.Length - 2 && t > stops[i + 1].At) i++;
            rows[y] = stops[i].Color.Lerp(stops[i + 1].Color,
                Geo.Smooth(stops[i].At, stops[i + 1].At, t));
        }
        c.EachPixel((_, y, i) =>
        {
            var row = rows[y];
            c.R[i] = row.R;
            c.G[i] = row.G;
            c.B[i] = row.B;
        });
    }

    /// <summary>Sun: a glow, pale halo rings and a disc with a highlight.</summary>
    void Sun(float sx, float sy, float r, float strength)
    {
        var yellow = Rgb.Hex("#FFF6CF");
        Glow(sx, sy, r * 4, yellow, 0.35f * strength);
        foreach (var (scale, a) in new[] { (2.6f, 0.12f), (2f, 0.16f), (1.5f, 0.22f) })
            Shape(Box(sx, sy, r * scale), (x, y) => SdCircle(x, y, sx, sy, r * scale), yellow,
                a * strength);
        // Under strength 0.6 the rings are still drawn but the disc has no highlight.
        if (strength < 0.6f)
        {
            // A weak sun is a pale, flat disc.
            Shape(Box(sx, sy, r), (x, y) => SdCircle(x, y, sx, sy, r), Rgb.Hex("#FFFBEA"), 0.75f);
        }
        else
        {
            var core = Rgb.Hex("#FFD34E");
            var hi = Rgb.Hex("#FFE98F");
            Shape(Box(sx, sy, r), (x, y) => SdCircle(x, y, sx, sy, r), (x, y) =>
                core.Lerp(hi, Cov(SdCircle(x, y, sx - r * 0.22f, sy - r * 0.22f, r * 0.72f), r * 0.25f)));
        }
    }

    /// <summary>Moon: glow, halo, and a crescent cut out of the disc.</summary>
    void Moon(float mx, float my, float r, float strength)
    {
        var blue = Rgb.Hex("#C9D2FF");
        Glow(mx, my, r * 4, blue, 0.22f * strength);
        foreach (var (scale, a) in new[] { (2.4f, 0.07f), (1.8f, 0.1f) })
            Shape(Box(mx, my, r * scale), (x, y) => SdCircle(x, y, mx, my, r * scale), blue,
                a * strength);
        if (strength < 0.6f)
        {
            Shape(Box(mx, my, r), (x, y) => SdCircle(x, y, mx, my, r), Rgb.Hex("#E8EBFF"), 0.5f);
            return;
        }
        float ox = r * 0.45f, oy = -r * 0.3f;
        // The crescent is the disc with a smaller offset disc removed: the max of d and the
        // negated cutter's distance.
        Sdf moon = (x, y) => MathF.Max(SdCircle(x, y, mx, my, r), -SdCircle(x, y, mx + ox, my + oy, r * 0.88f));
        Shape(Box(mx, my, r), moon, Rgb.Hex("#FFEFA8"));
        Shape(Box(mx - r * 0.55f, my + r * 0.2f, r * 0.12f), (x, y) => SdCircle(x, y, mx - r * 0.55f, my + r * 0.2f, r * 0.12f), Rgb.Hex("#F2DC86"));
        Shape(Box(mx - r * 0.3f, my + r * 0.58f, r * 0.08f), (x, y) => SdCircle(x, y, mx - r * 0.3f, my + r * 0.58f, r * 0.08f), Rgb.Hex("#F2DC86"));
    }

    /// <summary>Stars: small dots and a few four-pointed sparkles.</summary>
    void Stars(float density)
    {
        var colors = new[] { Rgb.Hex("#FFFFFF"), Rgb.Hex("#FFF4C2"), Rgb.Hex("#D8E0FF") };
        // Star count follows area: density 1 on 1920×1080 gives 230 dots.
        int small = (int)(density * W * H / 9000);
        for (int n = 0; n < small; n++)
        {
            // Raising a uniform value to 1.3 packs stars towards the top and keeps them in the
            // upper 62 percent.
            float x = R(0, W), y = H * 0.62f * MathF.Pow(R(0, 1), 1.3f), r = R(0.8f, 2.2f) * u;
            Shape(Box(x, y, r), (px, py) => SdCircle(px, py, x, y, r), colors[rng.Next(colors.Length)],
                R(0.45f, 0.95f));
        }
        // A handful of larger sparkles, more of them on a wide screen.
        int big = (int)(density * 22 * W / wRef);
        for (int n = 0; n < big; n++)
        {
            float x = R(0, W), y = H * 0.55f * MathF.Pow(R(0, 1), 1.2f), s = R(7, 16) * u;
            Sparkle(x, y, s, colors[rng.Next(colors.Length)], R(0.7f, 1));
        }
    }

    void Sparkle(float x, float y, float s, Rgb color, float alpha)
    {
        var diamond = new[]
        {
            new PointF(x, y - s), new PointF(x + s * 0.22f, y - s * 0.22f), new PointF(x + s, y),
            new PointF(x + s * 0.22f, y + s * 0.22f), new PointF(x, y + s),
            new PointF(x - s * 0.22f, y + s * 0.22f), new PointF(x - s, y), new PointF(x - s * 0.22f, y - s * 0.22f),
        };
        Glow(x, y, s * 0.8f, color, 0.25f * alpha);
        Shape(Box(x, y, s), (px, py) => SdPolygon(px, py, diamond), color, alpha);
    }

    //
    // Clouds: a cluster of puffs under one distance field, so they merge into
    // a single cloud instead of drawing as circles, cel-shaded from above.
    //

    void Clouds()
    {
        var (lt, md, sh) = (look.CloudLight, look.CloudMid, look.CloudShade);
        var skyTop = look.Sky[0].Color;
        // h is 1 up to 16:9 and more on wider screens, so rows gain clouds as the screen widens.
        float h = W / wRef;

        switch (look.Cover)
        {
            case 1:
                Cloud(W * R(0.06f, 0.14f), H * R(0.12f, 0.17f), wRef * 0.1f, lt, md, sh, 0.95f);
                Cloud(W * R(0.34f, 0.44f), H * R(0.24f, 0.3f), wRef * 0.13f, lt, md, sh);
                Cloud(lightX - wRef * 0.07f, lightY + H * 0.1f, wRef * 0.21f, lt, md, sh);
                break;
            case 2:
                // A higher row, paler towards the sky, behind a lower one.
                Row((int)(5 * h), 0.17f, 0.3f, 0.13f, 0.19f, lt.Lerp(skyTop, 0.25f),
                    md.Lerp(skyTop, 0.25f), sh.Lerp(skyTop, 0.25f));
                Row((int)(4 * h), 0.04f, 0.16f, 0.17f, 0.25f, lt, md, sh);
                break;
            default:
                // Overcast and thunderstorms: a darker, heavier mass look.
                Row((int)(6 * h), -0.03f, 0.08f, 0.22f, 0.3f, md.Lerp(sh, 0.4f), sh,
                    sh.Lerp(Rgb.Black, 0.15f));
                // The bolt is drawn between the back and front rows, and its returned top point
                // places the cloud that hides where it starts.
                var bolt = look.Lightning ? Lightning() : default;
                Row((int)(5 * h), 0.08f, 0.2f, 0.15f, 0.22f, lt, md, sh);
                if (look.Lightning) Cloud(bolt.X, bolt.Y + H * 0.02f, wRef * 0.2f, lt, md, sh);
                break;
        }
    }

    void Row(int count, float yMin, float yMax, float wMin, float wMax, Rgb lt, Rgb md, Rgb sh)
    {
        for (int i = 0; i < count; i++)
        {
            // Clouds are spread over count equal slots from −5 to 105 percent of the width,
            // jittered inside each slot, so they never bunch up and the edges stay covered.
            float cx = W * (-0.05f + 1.1f * (i + R(0.15f, 0.85f)) / count);
            Cloud(cx, H * R(yMin, yMax), wRef * R(wMin, wMax), lt, md, sh);
        }
    }

    /// <summary>A single cloud: puffs, a flattish base, cel-shaded fill and a soft shadow.</summary>
    void Cloud(float cx, float cy, float cw, Rgb light, Rgb mid, Rgb shade,
        float alpha = 1)
    {
        float puff = cw * R(0.42f, 0.5f);
        var puffs = new List<(float X, float Y, float R)>
        {
            (cx - cw * 0.26f, cy - puff * 0.1f, puff * 0.3f),
            (cx - cw * R(0.06f, 0f), cy - puff * 0.3f, puff * R(0.4f, 0.46f)),
            (cx + cw * 0.2f, cy - puff * 0.16f, puff * R(0.3f, 0.36f)),
        };
        if (rng.NextDouble() < 0.6)
            puffs.Add((cx + cw * R(-0.18f, 0.1f), cy - puff * 0.42f, puff * R(0.22f, 0.3f)));

        // Rounded base, so the puffs rest on one level line and cannot float apart.
        float
            baseL = cx - cw * 0.4f,
            baseR = cx + cw * 0.4f,
            baseY = cy + puff * 0.02f,
            baseRad = puff * 0.2f;
        float flat = cy + puff * 0.2f;
        Sdf distance = (x, y) =>
        {
            float d = Geo.SegmentDistance(x, y, baseL, baseY, baseR, baseY) - baseRad;
            foreach (var p in puffs) d = MathF.Min(d, SdCircle(x, y, p.X, p.Y, p.R));
            // Cutting at flat squares off the bottom of the puffs into a level base.
            return MathF.Max(d, y - flat);
        };
        // Bound the work by the shape, not by a fraction of the canvas.
        float top = puffs.Min(p => p.Y - p.R);
        var box = RectangleF.FromLTRB(cx - cw * 0.5f - puff * 0.1f, top, cx + cw * 0.5f + puff * 0.1f, flat);

        // Shadow first, so the cloud is drawn over it.
        Shadow(box, distance, 0, puff * 0.08f, puff * 0.08f, shade.Lerp(Rgb.Black, 0.35f), 0.18f * alpha);
        float band = puff * 0.12f;
        Shape(box, distance, (x, y) => Cel(distance, x, y, band, light, mid, shade), alpha);
    }

    /// <summary>A lightning bolt with its own glow; returns where the cloud over it goes.</summary>
    (float X, float Y) Lightning()
    {
        float bw = H * R(0.11f, 0.13f), bh = H * R(0.42f, 0.48f);
        float bx = W - wRef * R(0.3f, 0.42f), by = H * 0.1f;
        PointF P(float fx, float fy) => new(bx + (fx - 0.5f) * bw, by + fy * bh);
        var bolt = new[]
        {
            P(.62f, 0), P(.12f, .56f), P(.46f, .56f), P(.26f, 1), P(.9f, .38f), P(.55f, .38f), P(.82f, 0),
        };
        Sdf d = (x, y) => SdPolygon(x, y, bolt);

        var box = RectangleF.FromLTRB(bx - bw, by, bx + bw, by + bh);
        var glow = Rgb.Hex("#FFE27A");
        // The mask samples every 3 pixels; that is enough for the wide, soft glow and cuts the
        // work ninefold.
        var m = new Mask(box.Left - bw, box.Top - bw * 0.5f, box.Right + bw, box.Bottom + bw * 0.5f, 3);
        m.Fill((x, y) => Cov(d(x, y), 3));
        m.Blur(bw * 0.25f);
        c.Each(m.X0, m.Y0, m.X0 + m.W * m.Scale, m.Y0 + m.H * m.Scale,
            (x, y, i) => c.Screen(i, glow, m.Sample(x, y) * (night ? 0.9f : 0.7f)));

        float band = bw * 0.08f;
        var (light, mid, shade) = (Rgb.Hex("#FFF7C9"), Rgb.Hex("#FFD640"), Rgb.Hex("#F5A623"));
        Shape(box, d, (x, y) => Cel(d, x, y, band, light, mid, shade));
        return (bx, by + bh * 0.08f);
    }

    /// <summary>Four ranges of hills with pines, trees, and a cottage on the third.</summary>
    void Hills()
    {
        var haze = look.Horizon;
        (float Level, float Fade, float Wavelength, float Amp, int Trees, int Pines)[] ranges =
        [
            (.7f, .04f, .55f, .62f, 0, 6), (.77f, .038f, .45f, .42f, 6, 3), (.85f, .034f, .4f, .2f, 4, 0),
            (.93f, .022f, .65f, 0f, 2, 0),
        ];
        float f = W / wRef;

        for (int i = 0; i < ranges.Length; i++)
        {
            var (level, fade, wavelength, amp, trees, pines) = ranges[i];
            // The second wave is about 2.1 to 2.6 times the frequency with its own phase, so the
            // ridge does not repeat visibly.
            float k = MathF.Tau / (wRef * wavelength * R(0.85f, 1.15f)), k2 = k * R(2.1f, 2.6f);
            float ph = R(0, MathF.Tau), ph2 = R(0, MathF.Tau);
            var ridge = new float[W];
            for (int x = 0; x < W; x++)
                ridge[x] = H * (level - fade * (0.65f * MathF.Sin(x * k + ph) + 0.35f * MathF.Sin(x * k2 + ph2)));
            // The pass starts a little above the highest point the ridge can reach
            // and runs down to the bottom of the canvas.
            float top = H * (level - fade) - 40 * u;

            Rgb col = look.Land.Lerp(haze, amp), deep = col.Lerp(Rgb.Black, night ? 0.25f : 0.12f);
            // Above the ridge a soft shadow falls on what is behind it and a bright
            // rim sits on its edge; below it the ground darkens with depth and
            // lightens along the rim.
            var rim = col.Lerp(Rgb.White, night ? 0.12f : 0.22f);
            float shadowLen = 26 * u, rimW = 5 * u;
            c.Each(0, top, W, H,
                (x, y, i) =>
                {
                    float below = ridge[x] - (y + 0.5f);
                    // Positive means the pixel is above the ridge: it only gets the drop shadow
                    // and the rim, then is left alone.
                    if (below > 0)
                    {
                        if (below < shadowLen)
                            c.Blend(i, Rgb.Black,
                                0.16f * (1 - below / shadowLen) * (1 - below / shadowLen));
                        // Over the last pixel above the ridge the rim fades in as partial
                        // coverage, anti-aliasing the edge.
                        if (below < 1) c.Blend(i, rim, 1 - below);
                        return;
                    }
                    // Inside the ground the colour darkens with depth.
                    float depth = -below;
                    var ground = col.Lerp(deep, Geo.Smooth(0, H * 0.25f, depth));
                    // Alpha 1 paints the ground over everything behind it, hiding the farther
                    // ranges.
                    c.Blend(i, ground.Lerp(rim, Geo.Clamp01(1 - (depth / rimW)) * 0.8f), 1);
                });

            // Pines and trees stand on the ridge, smaller on the farther ranges.
            float scale = i switch { 0 => 0.38f, 1 => 0.6f, 2 => 0.85f, _ => 1.1f };
            float size = 110 * u * scale;
            var dark = col.Lerp(night ? Rgb.Hex("#16324A") : Rgb.Hex("#2F8F4E"), 0.35f);
            // Counts scale with width past 16:9; the truncation gives the nearest range no pines
            // at f = 1.
            for (int n = 0; n < (int)(pines * f); n++)
            {
                float x = W * R(0.08f, 1);
                Pine(x, Ridge(ridge, x) + size * 0.06f, size * R(0.8f, 1.15f),
                    dark.Lerp(Rgb.Black, 0.12f));
            }
            for (int n = 0; n < (int)(trees * f); n++)
            {
                float x = W * R(0.12f, 1);
                Tree(x, Ridge(ridge, x) + size * 0.08f, size * R(0.8f, 1.2f), dark);
            }
            if (i == 2)
            {
                float x = W - wRef * R(0.14f, 0.3f);
                // Only the third range gets the cottage; it sits 6 units into the ground so its
                // base does not float.
                Cottage(x, Ridge(ridge, x) + 6 * u, 1.05f * u);
            }
        }
    }

    /// <summary>
    /// Clamping keeps trees placed at x = W or beyond on the last column of the ridge.
    /// </summary>
    static float Ridge(float[] ridge, float x) => ridge[Math.Clamp((int)x, 0, ridge.Length - 1)];

    /// <summary>A broad-leaved tree on a trunk.</summary>
    void Tree(float x, float baseY, float h, Rgb leaf)
    {
        var trunk = night ? Rgb.Hex("#3B3045") : Rgb.Hex("#8A5A3C");
        Shape(RectangleF.FromLTRB(x - h * 0.05f, baseY - h * 0.5f, x + h * 0.05f, baseY),
            (px, py) => SdBox(px, py, x, baseY - h * 0.25f, h * 0.045f, h * 0.25f, h * 0.03f), trunk);
        float cy = baseY - h * 0.62f, r = h * 0.3f;
        // Three overlapping lobes.
        Sdf d = (px, py) => MathF.Min(SdCircle(px, py, x, cy, r),
            MathF.Min(SdCircle(px, py, x - r * 0.62f, cy + r * 0.32f, r * 0.68f),
                SdCircle(px, py, x + r * 0.6f, cy + r * 0.28f, r * 0.72f)));
        var (light, shade) = (leaf.Lerp(Rgb.White, night ? 0.1f : 0.25f), leaf.Lerp(Rgb.Black, 0.22f));
        Shape(RectangleF.FromLTRB(x - r * 1.4f, cy - r, x + r * 1.4f, cy + r), d,
            (px, py) => Cel(d, px, py, r * 0.22f, light, leaf, shade));
    }

    /// <summary>A pine: three tiers of triangle, each with a lighter left half.</summary>
    void Pine(float x, float baseY, float h, Rgb leaf)
    {
        var light = leaf.Lerp(Rgb.White, night ? 0.08f : 0.18f);
        for (int t = 0; t < 3; t++)
        {
            float w = h * (0.36f - t * 0.08f), top = baseY - h * (0.15f + t * 0.24f),
                bot = top + h * 0.38f;
            var tri = new[] { new PointF(x, top - h * 0.18f), new PointF(x + w, bot - h * 0.12f), new PointF(x - w, bot - h * 0.12f) };
            // Subtracting h×0.02 grows the triangle and rounds its corners.
            Sdf d = (px, py) => SdPolygon(px, py, tri) - h * 0.02f;
            Shape(RectangleF.FromLTRB(x - w - 3, top - h * 0.2f, x + w + 3, bot), d,
                (px, _) => leaf.Lerp(light, px < x ? 0.6f : 0));
        }
    }

    /// <summary>A cottage with a chimney, a door and a window that glows at night.</summary>
    void Cottage(float x, float baseY, float s)
    {
        float w = 62 * s, h = 46 * s;
        var wall = night ? Rgb.Hex("#B9A88F") : Rgb.Hex("#FFF1DA");
        var roof = night ? Rgb.Hex("#8C4B52") : Rgb.Hex("#E2675A");
        var door = night ? Rgb.Hex("#5A3C34") : Rgb.Hex("#9A6145");

        // Chimney first, so the roof can cover its base.
        float wallTop = baseY - h;
        Shape(RectangleF.FromLTRB(x + w * 0.2f, wallTop - h * 0.95f, x + w * 0.36f, wallTop),
            (px, py) => SdBox(px, py, x + w * 0.28f, wallTop - h * 0.5f, w * 0.08f, h * 0.45f, 2 * s),
            roof.Lerp(Rgb.Black, 0.2f));
        Shape(RectangleF.FromLTRB(x - w * 0.5f, wallTop, x + w * 0.5f, baseY),
            (px, py) => SdBox(px, py, x, wallTop + h * 0.5f, w * 0.44f, h * 0.5f, 3 * s), wall);
        var roofPts = new[]
        {
            new PointF(x, wallTop - h * 0.78f), new PointF(x + w * 0.62f, wallTop + 2 * s), new PointF(x - w * 0.62f, wallTop + 2 * s),
        };
        Shape(RectangleF.FromLTRB(x - w * 0.65f, wallTop - h * 0.8f, x + w * 0.65f, wallTop + 4 * s),
            (px, py) => SdPolygon(px, py, roofPts) - 3 * s, (px, _) => roof.Lerp(Rgb.White,
                px < x ? 0.12f : 0));
        Shape(RectangleF.FromLTRB(x - w * 0.3f, baseY - h * 0.6f, x - w * 0.06f, baseY),
            (px, py) => SdBox(px, py, x - w * 0.18f, baseY - h * 0.3f, w * 0.11f, h * 0.3f, 4 * s), door);

        float wx = x + w * 0.2f, wy = wallTop + h * 0.42f, wr = h * 0.17f;
        var pane = night ? Rgb.Hex("#FFD86B") : Rgb.Hex("#9BD3F2");
        if (night) Glow(wx, wy, wr * 3, Rgb.Hex("#FFC94D"), 0.55f);
        Shape(Box(wx, wy, wr), (px, py) => SdBox(px, py, wx, wy, wr, wr, 3 * s), pane);
        // Two thin bars across the pane form the window cross.
        Shape(Box(wx, wy, wr), (px, py) => MathF.Min(SdBox(px, py, wx, wy, wr, s, 0), SdBox(px, py, wx, wy, s, wr, 0)),
            wall.Lerp(Rgb.Black, 0.25f));
    }

    //
    // Weather.
    //

    /// <summary>Soft streaks of rain, falling and leaning a little backwards.</summary>
    void Rain(float amount)
    {
        var color = night ? Rgb.Hex("#C9D4F5") : Rgb.White;
        int n = (int)(amount * W * H / 7000);
        for (int i = 0; i < n; i++)
        {
            float x = R(0, W), y = R(H * 0.12f, H), len = R(14, 24) * u, w = R(1.3f, 2) * u;
            float lx = x - len * 0.15f, ly = y + len;
            Shape(RectangleF.FromLTRB(MathF.Min(x, lx) - w, y - w, MathF.Max(x, lx) + w, ly + w),
                (px, py) => Geo.SegmentDistance(px, py, x, y, lx, ly) - w * Geo.Clamp01((py - y) / len + 0.3f), color, R(0.35f, 0.6f));
        }
    }

    /// <summary>Three bands of drifting mist with wavy edges over the hills, and a
    /// haze that thickens towards the ground.</summary>
    void Fog(float amount)
    {
        var fog = look.FogColor;
        for (int b = 0; b < 3; b++)
        {
            float center = H * (0.58f + 0.14f * b + R(-0.02f, 0.02f)), half = H * R(0.04f, 0.06f), amp = H * 0.01f;
            float k = MathF.Tau / (wRef * R(0.25f, 0.4f)), ph = R(0, MathF.Tau), ph2 = R(0, MathF.Tau);
            float alpha = amount * (0.22f + 0.08f * b);
            c.Each(0, center - half - amp * 2, W, center + half + amp * 2, (x, y, i) =>
            {
                float top = center - half / 2 + amp * MathF.Sin(x * k + ph);
                float bottom = center + half / 2 + amp * MathF.Sin(x * k * 1.3f + ph2);
                // Each band edge fades in over 18 units; the product fades both edges.
                float a = Geo.Smooth(0, 1, (y - top) / (18 * u)) * Geo.Smooth(0, 1, (bottom - y) / (18 * u));
                c.Blend(i, fog, a * alpha);
            });
        }
        // Heavier fog settles close to the ground.
        c.Each(0, H * 0.4f, W, H, (_, y, i) => c.Blend(i, fog, amount * 0.35f * Geo.Smooth(H * 0.4f, H, y)));
    }

    /// <summary>Fine paper grain, a low-frequency wash, and a corner vignette,
    /// so the image reads as printed on paper.</summary>
    void Paper()
    {
        float fine = 1 / (6 * u), coarse = 1 / (H * 0.18f);
        float cx = W / 2f, cy = H * 0.45f, max = MathF.Sqrt(cx * cx + cy * cy) * 1.15f;
        c.EachPixel((x, y, i) =>
        {
            // Grain and wash offset the seed so their noise differs from each other and from other
            // uses of the seed.
            float grain = (Geo.ValueNoise(x * fine, y * fine, seed + 500) - 0.5f) * 0.035f;
            float wash = (Geo.Fbm(x * coarse, y * coarse, seed + 501, 3) - 0.5f) * 0.04f;
            // Tilt multiplies every channel, so grain changes brightness but not hue.
            float tilt = 1 + grain + wash;
            c.R[i] *= tilt;
            c.G[i] *= tilt;
            c.B[i] *= tilt;
            float d = MathF.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) / max;
            // The vignette starts at 55 percent of the distance to a corner, centred a little
            // above the middle.
            c.Blend(i, Rgb.Black, 0.12f * Geo.Smooth(0.55f, 1, d));
        });
    }

    delegate float Sdf(float x, float y);
}
