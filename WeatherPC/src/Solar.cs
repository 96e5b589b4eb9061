/*
 * Computes the sun's elevation angle for a latitude, longitude and instant using NOAA's
 * fractional-year approximations. IsDay compares that angle against a fixed threshold.
 */
namespace WeatherPC;

/// <summary>
/// ดวงอาทิตย์อยู่เหนือขอบฟ้าไหม — สูตร NOAA ไม่ต้องใช้อะไรเพิ่ม
/// </summary>
static class Solar
{
    /// <summary>อยู่เหนือขอบฟ้า (รวมแสงหักเห -0.833°)</summary>
    public static bool IsDay(double latitude, double longitude, DateTimeOffset time)
        => Elevation(latitude, longitude, time) > -0.833;

    /// <summary>องศาเหนือขอบฟ้า</summary>
    public static double Elevation(double latitude, double longitude, DateTimeOffset time)
    {
        var t = time.UtcDateTime;
        var hours = t.Hour + t.Minute / 60d + t.Second / 3600d;
        // Gamma is the fraction of the year in radians, measured from noon UTC, so it grows by 2π
        // over 365 days.
        var g = 2 * Math.PI / 365.0 * (t.DayOfYear - 1 + (hours - 12) / 24.0); // มุม gamma (NOAA)

        var decl = 0.006918 - 0.399912 * Math.Cos(g) + 0.070257 * Math.Sin(g)
                 - 0.006758 * Math.Cos(2 * g) + 0.000907 * Math.Sin(2 * g)
                 - 0.002697 * Math.Cos(3 * g) + 0.001480 * Math.Sin(3 * g);
        var eqTime = 229.18 * (0.000075 + 0.001868 * Math.Cos(g) - 0.032077 * Math.Sin(g)
                               - 0.014615 * Math.Cos(2 * g) - 0.040849 * Math.Sin(2 * g));
        // True solar time in minutes is UTC minutes plus the equation of time plus 4 minutes per
        // degree of longitude. Dividing by 4 converts it to degrees, and subtracting 180 puts
        // solar noon at zero. Example: 12:00 UTC at longitude 0 with eqTime 0 gives 720/4 − 180 =
        // 0.
        var ha = ((hours * 60 + eqTime + 4 * longitude) / 4 - 180) * Math.PI / 180; // hour angle
        var lat = latitude * Math.PI / 180;

        var sinAlt = Math.Sin(lat) * Math.Sin(decl) + Math.Cos(lat) * Math.Cos(decl) * Math.Cos(ha);
        // Acos gives the zenith angle, and elevation is 90 minus it. The clamp stops rounding just
        // past ±1 from making Acos return NaN.
        return 90 - Math.Acos(Math.Clamp(sinAlt, -1, 1)) * 180 / Math.PI;
    }
}
