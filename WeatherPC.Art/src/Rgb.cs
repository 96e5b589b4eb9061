/*
 * Stores a colour as three floats, builds one from six hex digits, and mixes two colours linearly.
 */
using System;

namespace WeatherPC.Art;

/// <summary>A colour held as 0..1 floats.</summary>
internal readonly record struct Rgb(float R, float G, float B)
{
    public static readonly Rgb Black = new(0, 0, 0);
    public static readonly Rgb White = new(1, 1, 1);

    public static Rgb Hex(string hex)
    {
        var v = Convert.ToInt32(hex.TrimStart('#'), 16);
        return new Rgb(((v >> 16) & 0xFF) / 255f, ((v >> 8) & 0xFF) / 255f, (v & 0xFF) / 255f);
    }

    /// <summary>
    /// The mix is not clamped: a t of 0 returns this colour and a t of 1 returns o.
    /// </summary>
    public Rgb Lerp(Rgb o, float t) =>
        new(R + (o.R - R) * t, G + (o.G - G) * t, B + (o.B - B) * t);
}
