/*
 * Turns a weather name and a night flag into one preset of sky stops, cloud masses and colours,
 * land colour and light, and star, rain, fog and lightning levels. For builds a fresh record on
 * every call, parses each hex string through Rgb.Hex, and throws ArgumentException for any name it
 * does not list. Properties that a preset leaves out keep their defaults: zero for numbers, false
 * for Lightning, and default Rgb, with all channels zero, for colours.
 */
using System.Linq;

namespace WeatherPC.Art;

/// <summary>Everything the renderer needs: what the sky, clouds and land look like under one sky.</summary>
internal sealed record Look
{
    /// <summary>Gradient stops from the top of the sky to the horizon, At 0 = top .. 1 = horizon.</summary>
    public required (float At, Rgb Color)[] Sky { get; init; }
    /// <summary>
    /// The fog presets draw none and the clear presets leave it unset, so it is 0; the
    /// partly-cloudy presets draw 1, cloudy 2, and drizzle, rain and thunderstorm 3. Where it is 0
    /// the cloud colours are left unset.
    /// </summary>
    public int Cover { get; init; }          // how many cloud masses to draw
    public Rgb CloudLight { get; init; }     // sunlit top of the clouds
    public Rgb CloudMid { get; init; }       // lower body
    public Rgb CloudShade { get; init; }     // shaded underbellies, against the sky
    public float Light { get; init; }        // multiplier on the land
    /// <summary>
    /// Only the clear and partly-cloudy night presets set it, to 1 and 0.7.
    /// </summary>
    public float Stars { get; init; }        // 0..1 star visibility
    public required Rgb Land { get; init; }  // the hills, on flat ground
    /// <summary>
    /// The drizzle presets use 0.5, while rain and thunderstorm use 1.
    /// </summary>
    public float Rain { get; init; }         // 0..1 rainfall intensity
    /// <summary>
    /// Only the two fog presets set this, both to 1, and each gives its own FogColor for day and
    /// night.
    /// </summary>
    public float Fog { get; init; }          // 0..1 fog strength
    public Rgb FogColor { get; init; }
    /// <summary>
    /// True only in the two thunderstorm presets, which also set Rain to 1.
    /// </summary>
    public bool Lightning { get; init; }

    /// <summary>
    /// Takes the colour of the final stop, so Sky must be ordered with the horizon stop last; every
    /// preset ends at 1. An empty Sky would throw here.
    /// </summary>
    public Rgb Horizon => Sky[^1].Color;

    /// <summary>
    /// Keeps each stop's position and order and only converts its hex text to an Rgb.
    /// </summary>
    static (float, Rgb)[] Stops(params (float t, string hex)[] s) =>
        s.Select(p => (p.t, Rgb.Hex(p.hex))).ToArray();

    static Rgb C(string hex) => Rgb.Hex(hex);

    /// <summary>
    /// Each guarded day arm sits above the unguarded arm of the same name, so the unguarded arm
    /// serves only night. Names must match exactly, including case.
    /// </summary>
    public static Look For(string weather, bool night) => weather switch
    {
        "clear" when !night => new Look
        {
            Sky = Stops((0f, "#5BB8F5"), (0.55f, "#A6DAFA"), (1f, "#FFF1D2")),
            Light = 1f, Land = C("#58B26E")
        },
        "clear" => new Look
        {
            Sky = Stops((0f, "#191C47"), (0.55f, "#2C3874"), (1f, "#53619F")),
            Light = 1f, Stars = 1f, Land = C("#1E3550")
        },
        "partly-cloudy" when !night => new Look
        {
            Sky = Stops((0f, "#66BAF0"), (0.55f, "#ACDAF6"), (1f, "#FCEFD8")),
            Cover = 1, CloudLight = C("#FFFFFF"), CloudMid = C("#F3F7FC"), CloudShade = C("#C9D8EC"),
            Light = 1f, Land = C("#5AAE70")
        },
        "partly-cloudy" => new Look
        {
            Sky = Stops((0f, "#1B1E4A"), (0.55f, "#2F3B78"), (1f, "#5463A0")),
            Cover = 1, CloudLight = C("#8D97C9"), CloudMid = C("#6872A8"), CloudShade = C("#454E82"),
            Light = 0.9f, Stars = 0.7f, Land = C("#1F3651")
        },
        "cloudy" when !night => new Look
        {
            Sky = Stops((0f, "#9FB4CB"), (0.55f, "#C6D3E0"), (1f, "#E9ECEE")),
            Cover = 2, CloudLight = C("#FFFFFF"), CloudMid = C("#EEF2F7"), CloudShade = C("#BCC8D6"),
            Land = C("#6FA27F")
        },
        "cloudy" => new Look
        {
            Sky = Stops((0f, "#22274A"), (0.55f, "#363E68"), (1f, "#525B84")),
            Cover = 2, CloudLight = C("#7880AC"), CloudMid = C("#5B638F"), CloudShade = C("#3D4470"),
            Land = C("#22384F")
        },
        "fog" when !night => new Look
        {
            Sky = Stops((0f, "#B9C7D3"), (0.55f, "#D8E0E7"), (1f, "#EEF1F3")),
            Cover = 0, Light = 0.4f,
            Land = C("#86AE92"),
            Fog = 1f, FogColor = C("#FFFFFF")
        },
        "fog" => new Look
        {
            Sky = Stops((0f, "#2A3152"), (0.55f, "#434C72"), (1f, "#626B8E")),
            Cover = 0, Light = 0.45f,
            Land = C("#2C4258"),
            Fog = 1f, FogColor = C("#A9B0CC")
        },
        "drizzle" when !night => new Look
        {
            Sky = Stops((0f, "#8BA3BD"), (0.55f, "#B8C8D8"), (1f, "#DEE5EB")),
            Cover = 3, CloudLight = C("#F7F9FC"), CloudMid = C("#DDE4EC"), CloudShade = C("#A9B7C8"),
            Land = C("#5E9A73"),
            Rain = 0.5f
        },
        "drizzle" => new Look
        {
            Sky = Stops((0f, "#1E2645"), (0.55f, "#323C62"), (1f, "#4C5780")),
            Cover = 3, CloudLight = C("#6C76A0"), CloudMid = C("#525B86"), CloudShade = C("#373F68"),
            Land = C("#1F344B"),
            Rain = 0.5f
        },
        "rain" when !night => new Look
        {
            Sky = Stops((0f, "#6E85A2"), (0.55f, "#99ADC3"), (1f, "#C3CFDB")),
            Cover = 3, CloudLight = C("#DCE3EC"), CloudMid = C("#B4C0CF"), CloudShade = C("#8494AA"),
            Land = C("#4C8463"),
            Rain = 1f
        },
        "rain" => new Look
        {
            Sky = Stops((0f, "#161D38"), (0.55f, "#283253"), (1f, "#3F4A6E")),
            Cover = 3, CloudLight = C("#5C6690"), CloudMid = C("#454E78"), CloudShade = C("#2F365A"),
            Land = C("#1A2D42"),
            Rain = 1f
        },
        "thunderstorm" when !night => new Look
        {
            Sky = Stops((0f, "#4C5278"), (0.55f, "#737AA2"), (1f, "#A2A6C4")),
            Cover = 3, CloudLight = C("#A9AECF"), CloudMid = C("#8287AE"), CloudShade = C("#5D628A"),
            Land = C("#3E6566"),
            Rain = 1f, Lightning = true
        },
        "thunderstorm" => new Look
        {
            Sky = Stops((0f, "#141230"), (0.55f, "#252250"), (1f, "#3D3970")),
            Cover = 3, CloudLight = C("#5A5588"), CloudMid = C("#433F6E"), CloudShade = C("#2E2A52"),
            Land = C("#192B3E"),
            Rain = 1f, Lightning = true
        },
        _ => throw new System.ArgumentException($"unknown weather '{weather}'")
    };
}
