using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using WM = System.Windows.Media;

namespace WeatherPC;

/// <summary>A water surface for drop landings: the coordinate where drops hit, and whether splashes show there.</summary>
internal readonly record struct Floor(double Y, bool Taskbar);

/// <summary>
/// Vector rain sim: drops fall as slanted strokes down to the desktop floor (or the top of a taskbar),
/// where they splash into ripple rings + a droplet spray; rain streaks are redrawn each frame.
/// Optional lightning with an electric bolt and a screen flash.
///
/// Units are device pixels of the desktop window; `u` scales every size/speed constant to a nominal
/// 1440-pixel-high monitor so the animation looks the same at any resolution.
/// </summary>
internal sealed class RainSim
{
    private struct Bit
    {
        public float X, Y, Vx, Vy, Age, Life, Radius, Floor;
    }

    private struct Drop
    {
        public float X, Y, Speed, Len;
        public int Layer;   // 0 far · 1 mid · 2 near
        public int Screen;
    }

    private struct Ripple
    {
        public float X, Y, Age, Life, Width, Thickness;
    }

    private const float Slant = 0.13f;

    private readonly Random rng = new();
    private readonly float u;

    /// <summary>Per-monitor rects in window pixels.</summary>
    public IReadOnlyList<Rect> Screens { get; }
    private Floor[] floors;
    private Drop[] drops = Array.Empty<Drop>();
    private readonly List<Bit> bits = new();
    private readonly List<Ripple> ripples = new();

    // category-derived
    private float speedMul;
    private float lenMul;
    private float widthMul;
    private float density;
    private bool lightning;

    // lightning
    private float flashAge = 99f;
    private float nextFlash;
    private WM.Color tint;
    private WM.StreamGeometry? bolt;

    // layer tables: far (slow/thin/faint), mid, near (fast/thick/strong)
    private static readonly float[] LayerShare = [0.5f, 0.3f, 0.2f];
    private static readonly float[] LayerSpeed = [760f, 1180f, 1750f];
    private static readonly float[] LayerLen = [22f, 40f, 62f];
    private static readonly float[] LayerWidth = [2.2f, 3.3f, 4.8f];
    private static readonly float[] LayerAlpha = [0.20f, 0.32f, 0.48f];

    // small cache of reusable frozen brushes/pens keyed by alpha bucket and width
    private readonly Dictionary<int, WM.SolidColorBrush> fills = new();
    private readonly Dictionary<(int, int), WM.Pen> pens = new();

    public RainSim(IReadOnlyList<Rect> screens, string category)
    {
        Screens = screens;
        floors = screens.Select(s => new Floor(s.Bottom, false)).ToArray();
        // u is the tallest monitor height over 1440. Example: a 2160 px tall monitor gives u =
        // 1.5, so every length and speed is scaled by 1.5.
        u = (float)(screens.Max(s => s.Height) / 1440.0);
        SetStyle(category);
    }

    /// <summary>Re-tune rate/speed/length/tint for a category and reseed drops; bits and ripples keep fading out.</summary>
    public void SetStyle(string category)
    {
        var (group, day) = Categories.Split(category);

        switch (group)
        {
            case "drizzle":
                (density, speedMul, lenMul, widthMul) = (0.45f, 0.6f, 0.55f, 0.8f);
                break;
            case "thunderstorm":
                (density, speedMul, lenMul, widthMul) = (1.35f, 1.15f, 1.1f, 1.1f);
                break;
            default:
                (density, speedMul, lenMul, widthMul) = (1f, 1f, 1f, 1f);
                break;
        }

        lightning = group == "thunderstorm";
        // Every style change pushes the first flash 3 to 8 s away. After that, flashes come every
        // 7 to 20 s.
        nextFlash = R(3f, 8f);
        tint = day ? WM.Color.FromRgb(232, 240, 250) : WM.Color.FromRgb(170, 186, 212);
        // the cached brushes and pens carry the old tint
        fills.Clear();
        pens.Clear();

        var area = Screens.Sum(s => s.Width * s.Height);
        // The drop count scales with the total monitor area against a 2560×1440 reference.
        // Example: two 1920×1080 monitors at density 1 give 280 × 4147200 / 3686400 = 315 drops.
        var count = (int)(280f * density * area / (2560.0 * 1440.0));
        drops = new Drop[count];
        for (int i = 0; i < count; i++) drops[i] = Spawn(initial: true);
    }

    public void SetFloors(Floor[] f) => floors = f;

    private float R(float a, float b) => a + (float)rng.NextDouble() * (b - a);

    /// <summary>Respawn at a random x above its own monitor; initial spawns are scattered down the whole column instead.</summary>
    private Drop Spawn(bool initial)
    {
        var total = Screens.Sum(s => s.Width);
        var pick = rng.NextDouble() * total;
        var si = 0;
        // The monitor is chosen in proportion to its width; the last monitor takes whatever is
        // left over, including rounding.
        while (si < Screens.Count - 1 && pick > Screens[si].Width) { pick -= Screens[si].Width; si++; }
        var r = Screens[si];

        // pick a layer; nearer = faster, with a little per-drop speed jitter
        var roll = (float)rng.NextDouble();
        var layer = roll < LayerShare[0] ? 0 : roll < LayerShare[0] + LayerShare[1] ? 1 : 2;
        var len = LayerLen[layer] * lenMul * u * R(0.8f, 1.25f);
        // Respawned drops start above the top edge by their own length plus up to 200u, so they
        // enter from off screen in a staggered way and not as a flat row.
        var y = initial ? (float)(r.Top + rng.NextDouble() * r.Height) : (float)r.Top - len - R(0f, 200f * u);
        // offset the spawn range by the whole slant travel height*slant so no corner is empty,
        // while keeping mean streak density uniform across the screen
        var x = (float)(r.Left + rng.NextDouble() * (r.Width + r.Height * Slant));
        return new Drop { X = x, Y = y, Len = len, Speed = LayerSpeed[layer] * speedMul * u * R(0.85f, 1.15f), Layer = layer, Screen = si };
    }

    public void Step(float dt)
    {
        for (int i = 0; i < drops.Length; i++)
        {
            ref var d = ref drops[i];
            d.Y += d.Speed * dt;
            d.X -= d.Speed * Slant * dt;
            // The index is clamped because SetFloors can supply fewer entries than there are
            // monitors.
            var floor = floors[Math.Min(d.Screen, floors.Length - 1)];
            if (d.Y >= floor.Y)
            {
                // desktop floor shows no water: discard there. Over a taskbar, big drops splash, small ones sometimes
                if (floor.Taskbar && (d.Layer == 2 || (d.Layer == 1 && rng.NextDouble() < 0.6)))
                    Splash(d.X, (float)floor.Y, d.Layer == 2 ? 1f : 0.6f);
                drops[i] = Spawn(false);
            }
        }

        // droplet spray: thrown up, arcs under gravity, fades
        for (int i = bits.Count - 1; i >= 0; i--)
        {
            var b = bits[i];
            b.Age += dt;
            b.Vy += 1600f * u * dt;
            b.X += b.Vx * dt;
            b.Y += b.Vy * dt;
            // A droplet is removed when it falls back to its floor (only while moving downward) or
            // when its life ends, whichever comes first.
            if (b.Vy > 0 && b.Y >= b.Floor || b.Age >= b.Life) bits.RemoveAt(i); else bits[i] = b;
        }
        for (int i = ripples.Count - 1; i >= 0; i--)
        {
            var rp = ripples[i];
            rp.Age += dt;
            if (rp.Age >= rp.Life) ripples.RemoveAt(i); else ripples[i] = rp;
        }

        // lightning: short random flash roughly every 7–20s, with a fresh bolt
        if (lightning)
        {
            flashAge += dt;
            nextFlash -= dt;
            if (nextFlash <= 0f)
            {
                flashAge = 0f;
                nextFlash = R(7f, 20f);
                NewBolt();
            }
        }
    }

    private void Splash(float x, float y, float scale)
    {
        var n = scale >= 1 ? rng.Next(4, 8) : rng.Next(2, 4);
        for (int i = 0; i < n; i++)
            bits.Add(new Bit
            {
                X = x + R(-2f, 2f) * u, Y = y - 1f,
                Vx = R(-190f, 150f) * u * scale, Vy = -R(180f, 380f) * u * scale,
                Life = R(0.3f, 0.5f), Radius = R(1.7f, 2.5f) * u, Floor = y,
            });
        ripples.Add(new Ripple { X = x, Y = y, Life = R(0.28f, 0.38f), Width = R(30f, 44f) * u * scale, Thickness = 2f * u });
    }

    public void Render(WM.DrawingContext dc)
    {
        // streaks: three passes nearest-last, each two StreamGeometries of segments (faint tail + solid head)
        for (int layer = 0; layer < 3; layer++)
        {
            var core = new WM.StreamGeometry();
            var strokes = new WM.StreamGeometry();
            using (var c = core.Open())
            using (var s = strokes.Open())
            {
                foreach (var d in drops.AsSpan())
                {
                    if (d.Layer != layer) continue;
                    var top = new Point(d.X + d.Len * Slant, d.Y - d.Len);
                    var mid = new Point(d.X + d.Len * 0.45f * Slant, d.Y - d.Len * 0.45f);
                    var bot = new Point(d.X, d.Y);
                    c.BeginFigure(top, false, false); c.LineTo(mid, true, false);
                    s.BeginFigure(mid, false, false); s.LineTo(bot, true, false);
                }
            }
            var w = LayerWidth[layer] * widthMul * u;
            var a = LayerAlpha[layer];
            // The tail segment uses 35% of the layer's alpha, so each streak fades from its solid
            // head up to a faint top.
            dc.DrawGeometry(null, Pen(a * 0.35f, w), core);
            dc.DrawGeometry(null, Pen(a, w), strokes);
        }

        // ripples: expanding flattened rings
        foreach (var rp in ripples)
        {
            // Age starts at 0 and only increases, so this check never skips a ripple produced by
            // Splash.
            if (rp.Age < 0) continue;
            var t = rp.Age / rp.Life;
            // Example: at t = 0.5 the ease-out gives 0.75, so the ring is already three quarters
            // of its final width at half its life.
            var te = 1f - (1f - t) * (1f - t);            // ease-out
            var wd = 3f * u + (rp.Width - 3f * u) * te;
            // The vertical radius is 0.26 of the horizontal one, which draws the ring as a flat
            // ellipse lying on the surface.
            dc.DrawEllipse(null, Pen(0.6f * (1f - t), rp.Thickness), new Point(rp.X, rp.Y - 1f), wd * 0.5, wd * 0.5 * 0.26);
        }

        // droplets: short comet streaks oriented by velocity
        foreach (var b in bits)
        {
            var a = 1f - b.Age / b.Life;
            var sp = MathF.Sqrt(b.Vx * b.Vx + b.Vy * b.Vy) + 0.001f;
            var step = MathF.Max(3f * u, sp * 0.022f);
            dc.DrawLine(Pen(0.3f + 0.6f * a, b.Radius), new Point(b.X, b.Y), new Point(b.X - b.Vx / sp * step, b.Y - b.Vy / sp * step));
        }

        // lightning: full-screen flash (ease out) + bolt with glow
        if (lightning && flashAge < 0.5f)
        {
            // Flash alpha over time: 0.22 until 70 ms, a dip to 0.05 until 130 ms, 0.16 until 220
            // ms, then a linear fade to 0 at 500 ms. Dividing by 0.22 makes the bolt intensity 1
            // at the peak.
            var fi = MathF.Max(0f, flashAge < 0.07f ? 0.22f
                : (flashAge < 0.13f ? 0.05f : (flashAge < 0.22f ? 0.16f : 0.16f * (1f - (flashAge - 0.22f) / 0.28f))));
            // One rectangle over the bounding box of all monitors, which also covers any gaps
            // between them.
            var whole = new Rect(
                new Point(Screens.Min(s => s.Left), Screens.Min(s => s.Top)),
                new Point(Screens.Max(s => s.Right), Screens.Max(s => s.Bottom)));
            dc.DrawRectangle(Brush(fi, WM.Color.FromRgb(255, 246, 214)), null, whole);
            if (bolt is not null) DrawBolt(dc, fi / 0.22f);
        }
    }

    private void NewBolt()
    {
        var s = Screens[rng.Next(Screens.Count)];
        var w = (float)s.Height * R(0.08f, 0.11f);
        var h = (float)s.Height * R(0.32f, 0.42f);
        var x = (float)(s.Left + s.Width * R(0.3f, 0.9f));
        var y = (float)(s.Top + s.Height * R(0.1f, 0.16f));
        Point P(float fx, float fy) => new(x + (fx - 0.5f) * w, y + fy * h);
        var pts = new[] { P(0.62f, 0f), P(0.12f, 0.56f), P(0.46f, 0.56f), P(0.26f, 1f), P(0.9f, 0.38f), P(0.55f, 0.38f), P(0.82f, 0f) };
        var g = new WM.StreamGeometry();
        using (var c = g.Open())
        {
            c.BeginFigure(pts[0], true, true);
            for (int i = 1; i < pts.Length; i++) c.LineTo(pts[i], true, true);
        }
        g.Freeze();
        bolt = g;
    }

    private void DrawBolt(WM.DrawingContext dc, float intensity)
    {
        var gold = WM.Color.FromRgb(255, 214, 90);
        // soft halo beneath the hard stroke
        foreach (var (width, alpha) in new[] { (34f, 0.07f), (20f, 0.12f), (10f, 0.2f) })
        {
            var pen = new WM.Pen(Brush(alpha * intensity, gold), width * u) { LineJoin = WM.PenLineJoin.Round };
            pen.Freeze();
            dc.DrawGeometry(null, pen, bolt);
        }
        var core = new WM.Pen(Brush(intensity, WM.Color.FromRgb(245, 166, 35)), 2.5f * u) { LineJoin = WM.PenLineJoin.Round };
        core.Freeze();
        dc.DrawGeometry(Brush(intensity, WM.Color.FromRgb(255, 214, 64)), core, bolt);
    }

    // ---- brush/pen cache (reuse frozen objects; buckets of alpha keep the set small) ----

    private WM.SolidColorBrush Fill(float alpha)
    {
        // Alpha is bucketed into 33 levels (0 to 32) so that at most 33 brushes are ever cached.
        var key = (int)(Math.Clamp(alpha, 0, 1) * 32);
        if (!fills.TryGetValue(key, out var b)) fills[key] = b = Brush(key / 32f, tint);
        return b;
    }

    private WM.Pen Pen(float alpha, float width)
    {
        // Keys are truncated to 0.01 alpha and 0.1 width. The cached pen uses the first exact
        // values seen; SetStyle empties the cache when the tint may change.
        var key = ((int)(alpha * 100), (int)(width * 10));
        if (!pens.TryGetValue(key, out var p))
        {
            p = new WM.Pen(Brush(alpha, tint), width) { StartLineCap = WM.PenLineCap.Round, EndLineCap = WM.PenLineCap.Round };
            p.Freeze();
            pens[key] = p;
        }
        return p;
    }

    private static WM.SolidColorBrush Brush(float alpha, WM.Color c)
    {
        var b = new WM.SolidColorBrush(WM.Color.FromArgb((byte)(Math.Clamp(alpha, 0, 1) * 255), c.R, c.G, c.B));
        b.Freeze();
        return b;
    }
}
