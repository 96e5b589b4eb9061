using System;
using System.Threading.Tasks;

namespace WeatherPC.Art;

/// <summary>An RGB float buffer with no transparency — the background is always opaque.</summary>
internal sealed class Canvas
{
    public readonly int W, H;
    public readonly float[] R, G, B;

    public Canvas(int w, int h)
    {
        W = w; H = h;
        R = new float[w * h]; G = new float[w * h]; B = new float[w * h];
    }

    /// <summary>Blend over the current pixel by straight alpha.</summary>
    public void Blend(int i, Rgb c, float a)
    {
        // Zero or negative alpha leaves the pixel untouched; alpha above 1 is treated as fully
        // opaque.
        if (a <= 0) return;
        if (a > 1) a = 1;
        R[i] += (c.R - R[i]) * a;
        G[i] += (c.G - G[i]) * a;
        B[i] += (c.B - B[i]) * a;
    }

    /// <summary>Additive glow that never blows past white.</summary>
    public void Screen(int i, Rgb c, float a)
    {
        if (a <= 0) return;
        if (a > 1) a = 1;
        // Screen blend: a channel already at 1 stays at 1, and for inputs in 0..1 the result never
        // exceeds 1.
        R[i] = 1 - (1 - R[i]) * (1 - c.R * a);
        G[i] = 1 - (1 - G[i]) * (1 - c.G * a);
        B[i] = 1 - (1 - B[i]) * (1 - c.B * a);
    }

    /// <summary>Run <paramref name="px"/> across a rectangle in parallel, one row each.</summary>
    public void Each(float left, float top, float right, float bottom, Action<int, int, int> px)
    {
        // Rounds the rectangle outward to whole pixels, then clips to the canvas, so partly
        // covered edge pixels are included.
        int x0 = Math.Max(0, (int)MathF.Floor(left)), x1 = Math.Min(W, (int)MathF.Ceiling(right));
        int y0 = Math.Max(0, (int)MathF.Floor(top)), y1 = Math.Min(H, (int)MathF.Ceiling(bottom));
        if (x0 >= x1 || y0 >= y1) return;
        // Rows run in parallel, so px may be called from several threads at once and must only
        // touch pixel i.
        Parallel.For(y0, y1, y => { int row = y * W; for (int x = x0; x < x1; x++) px(x, y, row + x); });
    }

    public void EachPixel(Action<int, int, int> px) => Each(0, 0, W, H, px);

    /// <summary>BGRA32 out, with a little dither so the long sky gradient doesn't band.</summary>
    public byte[] ToBgra(int seed)
    {
        var o = new byte[W * H * 4];
        Parallel.For(0, H, y =>
        {
            // Each row seeds its own xorshift state from y and seed, so the dither is the same for
            // a given seed however the rows are scheduled.
            uint s = (uint)(y * 2654435761L) ^ (uint)seed ^ 0x9E3779B9u;
            for (int x = 0, i = y * W; x < W; x++, i++)
            {
                s ^= s << 13; s ^= s >> 17; s ^= s << 5;   // xorshift — cheap, deterministic
                // Sum of two bytes gives a triangular spread; (0+0)/255-1 = -1 and (255+255)/255-1
                // = 1, scaled to about ±1.6 levels.
                float d = (((s & 0xFF) + ((s >> 8) & 0xFF)) / 255f - 1f) * 1.6f;
                int j = i * 4;
                o[j + 0] = ToByte(B[i], d);
                o[j + 1] = ToByte(G[i], d);
                // Channels go out blue, green, red, then alpha always 255.
                o[j + 2] = ToByte(R[i], d);
                o[j + 3] = 0xFF;
            }
        });
        return o;
    }

    /// <summary>
    /// Clamping keeps out-of-range floats and dither overshoot within 0..255.
    /// </summary>
    static byte ToByte(float v, float noise) => (byte)Math.Clamp((int)MathF.Round(v * 255f + noise), 0, 255);
}
