/*
 * Mask is a grid of coverage values over a canvas rectangle, one value per square cell of Scale
 * canvas units, each taken at the cell centre. Callers fill it from a function or by stamping soft
 * thick segments, may soften it with box-blur passes, and then read it back with bilinear
 * sampling, which treats cells outside the grid as zero. Geo supplies the segment distance used
 * for stamping, a smoothstep, and two seeded, deterministic noise families: hashed value noise
 * summed by Fbm, and Perlin gradient noise summed by PerlinFbm and Billow. Fill and the blur
 * passes split their work across rows or columns in parallel, and each iteration writes its own
 * cells.
 */
#pragma warning disable CA1416
using System;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;

namespace WeatherPC.Art;

/// <summary>
/// Foundational compositing primitives shared by every variant: scalar masks, smooth procedural
/// noise and geometry helpers.
/// </summary>
internal sealed class Mask
{
    /// <summary>
    /// X0 and Y0 are the canvas position of the outer corner of cell (0,0).
    /// </summary>
    public readonly float X0, Y0, Scale;
    public readonly int W, H;
    /// <summary>
    /// Values are stored row-major, so cell (mx, my) is at index my * W + mx.
    /// </summary>
    public readonly float[] V;

    public Mask(float left, float top, float right, float bottom, float scale)
    {
        // Scale is at least 1, so the later divisions by Scale are never by zero.
        Scale = MathF.Max(1f, scale);
        X0 = left; Y0 = top;
        // For example, left 0, right 100 and scale 3 give ceil(33.3) = 34 columns; the floor of 1
        // keeps an empty or inverted rectangle at one cell.
        W = System.Math.Max(1, (int)MathF.Ceiling((right - left) / Scale));
        H = System.Math.Max(1, (int)MathF.Ceiling((bottom - top) / Scale));
        V = new float[W * H];
    }

    /// <summary>
    /// f receives canvas coordinates of cell centres and may be called from several threads at
    /// once.
    /// </summary>
    public void Fill(Func<float, float, float> f)
    {
        Parallel.For(0, H, my =>
        {
            float y = Y0 + (my + 0.5f) * Scale;
            for (int mx = 0; mx < W; mx++)
                V[my * W + mx] = f(X0 + (mx + 0.5f) * Scale, y);
        });
    }

    /// <summary>Soft coverage mask for a thick segment of <paramref name="halfWidth"/>.</summary>
    public void Segment(float ax, float ay, float bx, float by, float halfWidth, float strength = 1f)
    {
        // The extra cell of padding keeps the antialiased fringe beyond halfWidth inside the
        // scanned box.
        float pad = halfWidth + Scale;
        // The stroke's bounding box is converted to cell indices and clipped to the grid.
        int x0 = System.Math.Max(0, (int)((MathF.Min(ax, bx) - pad - X0) / Scale));
        int x1 = System.Math.Min(W, (int)((MathF.Max(ax, bx) + pad - X0) / Scale) + 1);
        int y0 = System.Math.Max(0, (int)((MathF.Min(ay, by) - pad - Y0) / Scale));
        int y1 = System.Math.Min(H, (int)((MathF.Max(ay, by) + pad - Y0) / Scale) + 1);
        for (int my = y0; my < y1; my++)
            for (int mx = x0; mx < x1; mx++)
            {
                float x = X0 + (mx + 0.5f) * Scale, y = Y0 + (my + 0.5f) * Scale;
                float d = Geo.SegmentDistance(x, y, ax, ay, bx, by);
                // For example, with Scale 2 and halfWidth 5, distance 4 gives 1, distance 5 gives
                // 0.5 and distance 6 gives 0, so the edge ramp is one cell wide.
                float v = System.Math.Clamp((halfWidth - d) / Scale + 0.5f, 0f, 1f); // ~1px AA
                // the stroke opacity scales the coverage so strokes can be translucent overall.
                v *= strength;
                int idx = my * W + mx;
                // Keeping the maximum rather than adding means overlapping strokes never exceed
                // the strongest single stroke.
                if (v > V[idx]) V[idx] = v;
            }
    }

    public float Sample(float fx, float fy)
    {
        // The half-cell shift accounts for values sitting at cell centres: fx = X0 + 1.5 * Scale
        // gives mx = 1 and returns cell 1 unblended.
        float mx = (fx - X0) / Scale - 0.5f, my = (fy - Y0) / Scale - 0.5f;
        int x = (int)MathF.Floor(mx), y = (int)MathF.Floor(my);
        float tx = mx - x, ty = my - y;
        float a = At(x, y), b = At(x + 1, y), c = At(x, y + 1), d = At(x + 1, y + 1);
        // Blends along x on the upper and lower rows, then blends those two results along y.
        return a + (b - a) * tx + ((c + (d - c) * tx) - (a + (b - a) * tx)) * ty;
    }

    /// <summary>
    /// The unsigned cast turns negative indices into large values, so one comparison rejects both
    /// sides and any out-of-grid cell reads as 0.
    /// </summary>
    private float At(int x, int y) => (uint)x >= (uint)W || (uint)y >= (uint)H ? 0f : V[y * W + x];

    /// <summary>
    /// Separable Gaussian blur by box-blur approximation (3 passes) — cheap and good enough to
    /// make deposits read as translucent paint rather than vector strokes. Rows parallelise.
    /// </summary>
    public void Blur(float sigmaCanvas)
    {
        // Sigma is converted from canvas units to cells, and below 0.4 cells the blur is skipped.
        float sigma = sigmaCanvas / Scale;
        if (sigma < 0.4f) return;
        // Each pass goes V to tmp horizontally and back into V vertically, so the result always
        // ends in V.
        float[] tmp = new float[V.Length];
        foreach (int size in BoxSizes(sigma, 3))
        {
            int r = (size - 1) / 2;
            BoxH(V, tmp, r);
            BoxV(tmp, V, r);
        }
    }

    /// <summary>
    /// Chooses n odd box widths whose summed variances approach sigma squared: m boxes of width wl
    /// and the rest of width wl + 2. For sigma 2 and n 3, wi = sqrt(17) ≈ 4.12, wl becomes 3, wu is
    /// 5, m = round(-24 / -16) = 2, giving widths 3, 3 and 5.
    /// </summary>
    private static int[] BoxSizes(float sigma, int n)
    {
        double wi = System.Math.Sqrt(12f * sigma * sigma / n + 1f);
        int wl = (int)System.Math.Floor(wi); if (wl % 2 == 0) wl--;
        int wu = wl + 2;
        int m = (int)System.Math.Round((12f * sigma * sigma - n * wl * wl - 4 * n * wl - 3 * n) / (-4d * wl - 4));
        return Enumerable.Range(0, n).Select(i => i < m ? wl : wu).ToArray();
    }

    /// <summary>
    /// Keeps a running sum over a window of 2r + 1 cells, seeded with cells 0 to r. At each step it
    /// adds the cell entering on the right and removes the one leaving on the left. Cells beyond
    /// the edges count as zero, but the divisor stays 2r + 1, so values near the edges are pulled
    /// toward zero.
    /// </summary>
    private void BoxH(float[] src, float[] dst, int r)
    {
        float inv = 1f / (2 * r + 1);
        Parallel.For(0, H, y =>
        {
            int row = y * W;
            float acc = 0;
            for (int i = 0; i <= r && i < W; i++) acc += src[row + i];
            for (int x = 0; x < W; x++)
            {
                dst[row + x] = acc * inv;
                int add = x + r + 1, rem = x - r;
                if (add < W) acc += src[row + add];
                if (rem >= 0) acc -= src[row + rem];
            }
        });
    }

    /// <summary>
    /// Same running-sum scheme as BoxH, applied down each column with a stride of W.
    /// </summary>
    private void BoxV(float[] src, float[] dst, int r)
    {
        float inv = 1f / (2 * r + 1);
        Parallel.For(0, W, x =>
        {
            float acc = 0;
            for (int i = 0; i <= r && i < H; i++) acc += src[i * W + x];
            for (int y = 0; y < H; y++)
            {
                dst[y * W + x] = acc * inv;
                int add = y + r + 1, rem = y - r;
                if (add < H) acc += src[add * W + x];
                if (rem >= 0) acc -= src[rem * W + x];
            }
        });
    }
}

internal static class Geo
{
    public static float Clamp01(float v) => v < 0 ? 0 : v > 1 ? 1 : v;

    /// <summary>
    /// Hermite ease of x between e0 and e1: e0 0, e1 2 and x 1 give t = 0.5 and a result of 0.5.
    /// </summary>
    public static float Smooth(float e0, float e1, float x)
    {
        float t = Clamp01((x - e0) / (e1 - e0));
        return t * t * (3 - 2 * t);
    }

    public static float SegmentDistance(float px, float py, float ax, float ay, float bx, float by)
    {
        float dx = bx - ax, dy = by - ay, l2 = dx * dx + dy * dy;
        // t is the projection onto the segment, clamped to its ends; a zero-length segment
        // measures the distance to a.
        float t = l2 > 0 ? Clamp01(((px - ax) * dx + (py - ay) * dy) / l2) : 0;
        float ex = px - (ax + t * dx), ey = py - (ay + t * dy);
        return MathF.Sqrt(ex * ex + ey * ey);
    }

    // value noise + fbm: cheap, tileable-ish organic field in [0,1]
    private static float Hash(int x, int y, int seed)
    {
        // Integer overflow wraps and is part of the mixing. The low 24 bits divided by 2^24 put
        // the result in [0, 1).
        int n = x * 374761393 + y * 668265263 + seed * 144665;
        n = (n ^ (n >>> 13)) * 1274126177;
        return ((n ^ (n >>> 16)) & 0xFFFFFF) / 16777216f;
    }

    public static float ValueNoise(float x, float y, int seed)
    {
        int xi = (int)MathF.Floor(x), yi = (int)MathF.Floor(y);
        float tx = x - xi, ty = y - yi;
        // The smoothstep fade makes the field continuous, with zero slope at lattice points.
        tx = tx * tx * (3 - 2 * tx); ty = ty * ty * (3 - 2 * ty); // smoothstep
        float a = Hash(xi, yi, seed), b = Hash(xi + 1, yi, seed);
        float c = Hash(xi, yi + 1, seed), d = Hash(xi + 1, yi + 1, seed);
        float ab = a + (b - a) * tx, cd = c + (d - c) * tx;
        return ab + (cd - ab) * ty;
    }

    // 64 unit gradients, generated once at type init.
    private static readonly (float x, float y)[] Gradients = Enumerable.Range(0, 64)
        .Select(i => (MathF.Cos(i * 2f * MathF.PI / 64), MathF.Sin(i * 2f * MathF.PI / 64)))
        .ToArray();

    /// <summary>
    /// Uses the same mixing as Hash in unsigned arithmetic, and the low 6 bits pick one of the 64
    /// gradients.
    /// </summary>
    private static (float x, float y) Gradient(int x, int y, int seed)
    {
        uint h = (uint)(x * 374761393 + y * 668265263 + seed * 144665);
        h = (h ^ (h >> 13)) * 1274126177u;
        h ^= h >> 16;
        return Gradients[h & 63];
    }

    /// <summary>
    /// Perlin gradient noise in [-1, 1], with quintic fade curves.
    /// </summary>
    public static float Perlin(float x, float y, int seed)
    {
        int xi = (int)MathF.Floor(x), yi = (int)MathF.Floor(y);
        float fx = x - xi, fy = y - yi;
        float u = fx * fx * fx * (fx * (fx * 6 - 15) + 10);
        float v = fy * fy * fy * (fy * (fy * 6 - 15) + 10);

        var g00 = Gradient(xi, yi, seed); var g10 = Gradient(xi + 1, yi, seed);
        var g01 = Gradient(xi, yi + 1, seed); var g11 = Gradient(xi + 1, yi + 1, seed);
        // Each corner's gradient is dotted with the offset from that corner, so the noise is 0 at
        // every lattice point.
        float n00 = g00.x * fx + g00.y * fy;
        float n10 = g10.x * (fx - 1) + g10.y * fy;
        float n01 = g01.x * fx + g01.y * (fy - 1);
        float n11 = g11.x * (fx - 1) + g11.y * (fy - 1);
        float nx0 = n00 + (n10 - n00) * u, nx1 = n01 + (n11 - n01) * u;
        return nx0 + (nx1 - nx0) * v;
    }

    /// <summary>Fractal Perlin, roughly in [0, 1] — a soft, cloud-like land.</summary>
    public static float PerlinFbm(float x, float y, int seed, int octaves)
    {
        float sum = 0, amp = 0.5f, norm = 0;
        for (int o = 0; o < octaves; o++)
        {
            // Offsetting the seed per octave gives each octave its own gradients.
            sum += Perlin(x, y, seed + o * 7919) * amp;
            norm += amp;
            // The linear map scales coordinates by 2 and rotates them, with offsets, so successive
            // octaves' lattices don't line up.
            float nx = x * 1.6f + y * 1.2f + 3.1f, ny = -x * 1.2f + y * 1.6f - 7.3f;
            x = nx; y = ny; amp *= 0.5f;
        }
        // The weighted average of values in [-1, 1] is stretched by 1.1 around 0.5 and then
        // clamped.
        return Clamp01(0.5f + sum / norm * 1.1f);
    }

    /// <summary>Billowing Perlin (|noise| summed) — the soft puffy land of cumulus and fog.</summary>
    public static float Billow(float x, float y, int seed, int octaves)
    {
        float sum = 0, amp = 0.5f, norm = 0;
        for (int o = 0; o < octaves; o++)
        {
            sum += MathF.Abs(Perlin(x, y, seed + o * 7919)) * amp;
            norm += amp;
            float nx = x * 1.6f + y * 1.2f + 3.1f, ny = -x * 1.2f + y * 1.6f - 7.3f;
            x = nx; y = ny; amp *= 0.5f;
        }
        // Averaging absolute values gives creased, puffy shapes, and the factor 2.2 spreads the
        // typically small magnitudes before clamping.
        return Clamp01(sum / norm * 2.2f);
    }

    public static float Fbm(float x, float y, int seed, int octaves = 4)
    {
        float sum = 0, amp = 0.5f, norm = 0;
        for (int o = 0; o < octaves; o++)
        {
            sum += ValueNoise(x, y, seed + o * 1013) * amp;
            norm += amp;
            // Frequency grows by 2.03 per octave while amplitude halves. The result is a weighted
            // average of values in [0, 1), so it stays in that range without clamping.
            x = x * 2.03f + 17.1f; y = y * 2.03f - 9.7f; amp *= 0.5f;
        }
        return sum / norm;
    }
}
