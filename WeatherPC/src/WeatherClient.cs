/*
 * Fetches the current conditions and two days of sunrise and sunset times for a coordinate from
 * Open-Meteo.
 */
namespace WeatherPC;

/// <summary>อากาศตอนนี้ + เวลาขึ้น/ตก (วันนี้และพรุ่งนี้ เรียงตามเวลา)</summary>
sealed record CurrentWeather(int Code, bool IsDay, double TemperatureC, IReadOnlyList<DateTimeOffset> SunEvents);

/// <summary>พยากรณ์อากาศของ Open-Meteo</summary>
sealed class WeatherClient(HttpClient http)
{
    public async Task<CurrentWeather> GetCurrentAsync(double latitude, double longitude, CancellationToken ct)
    {
        // Invariant formatting keeps the decimal point a period whatever the user's culture, e.g.
        // 13.75 rather than 13,75.
        var url = FormattableString.Invariant(
            $"https://api.open-meteo.com/v1/forecast?latitude={latitude}&longitude={longitude}&current=weather_code,is_day,temperature_2m&daily=sunrise,sunset&timezone=auto&timeformat=unixtime&forecast_days=2");
        var j = await Http.GetJsonAsync(http, url, ct);
        var cur = j.GetProperty("current");
        var daily = j.GetProperty("daily");
        // Sunrises and sunsets are merged and sorted by time, so the earliest event comes first. A
        // missing property makes GetProperty throw.
        var sun = daily.GetProperty("sunrise").EnumerateArray().Concat(daily.GetProperty("sunset").EnumerateArray())
            .Select(t => DateTimeOffset.FromUnixTimeSeconds(t.GetInt64())).OrderBy(t => t).ToList();
        return new(cur.GetProperty("weather_code").GetInt32(), cur.GetProperty("is_day").GetInt32() == 1,
            cur.GetProperty("temperature_2m").GetDouble(), sun);
    }
}
