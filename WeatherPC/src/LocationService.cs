/*
 * Resolves where the user is, and searches city names through Open-Meteo geocoding. ResolveAsync
 * checks a cached fix, then two IP geolocation services in turn, then the last known fix, then a
 * manually chosen city. All remote calls go through the Http helper. ResolveAsync changes only the
 * AppState object in memory and does not save it.
 */
using System.Net.Http;
using System.Text.Json;

namespace WeatherPC;

/// <summary>
/// "อยู่ที่ไหน" — ลำดับ: cache สดๆ → IP → ตำแหน่งล่าสุด (คงเดิม) → เมืองที่ผู้ใช้เลือกเอง
/// </summary>
sealed class LocationService(HttpClient http)
{
    /// <summary>
    /// Example: a fix stamped 08:00 is reused until just before 14:00. At exactly 14:00 the strict
    /// less-than check fails and IP lookup runs again.
    /// </summary>
    public static readonly TimeSpan CacheFor = TimeSpan.FromHours(6);

    public async Task<SavedLocation?> ResolveAsync(AppState state, CancellationToken ct)
    {
        if (state.Location is { } cached && DateTimeOffset.Now - cached.Time < CacheFor)
            return cached;

        if (await TryIpAsync(ct) is { } fresh)
        {
            state.Location = fresh;
            Log.Info($"ตำแหน่ง: {fresh.Name} ({fresh.Latitude:0.###}, {fresh.Longitude:0.###}) จาก {fresh.Source}");
            return fresh;
        }

        // The stale fix keeps its old Time, so the next call still misses the cache and tries IP
        // lookup first again.
        if (state.Location is { } old) { Log.Info("หาตำแหน่งอัตโนมัติไม่ได้ ใช้ตำแหน่งล่าสุด: " + old.Name); return old; }
        // ManualCity is used only when IP lookup fails and no earlier fix exists. A null result
        // means no location is known at all.
        if (state.ManualCity is { } city) { Log.Info("หาตำแหน่งอัตโนมัติไม่ได้ ใช้เมืองที่ผู้ใช้เลือก: " + city.Name); return city; }
        return null;
    }

    private async Task<SavedLocation?> TryIpAsync(CancellationToken ct)
    {
        // Network, timeout and parse errors are logged, and control falls through to the next
        // service. Once ct is cancelled, the filter no longer matches and the exception goes to
        // the caller.
        try
        {
            var j = await Http.GetJsonAsync(http, "https://ipwho.is/?fields=success,city,region,country,latitude,longitude", ct);
            // ipwho.is reports failure through a success flag, so a reply counts only when that
            // flag is true and both coordinates parse. The name falls back from city to region to
            // a question mark.
            if (j.TryGetProperty("success", out var ok) && ok.ValueKind == JsonValueKind.True && Http.Num(j, "latitude") is { } la && Http.Num(j, "longitude") is { } lo)
                return new(la, lo, Http.Str(j, "city") ?? Http.Str(j, "region") ?? "?", "IP (ipwho.is)", DateTimeOffset.Now);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException && !ct.IsCancellationRequested) { Log.Error("ipwho.is ล้มเหลว", e); }

        try
        {
            var j = await Http.GetJsonAsync(http, "https://ipapi.co/json/", ct);
            // ipapi.co sends no success flag, so only the presence of both coordinates decides.
            if (Http.Num(j, "latitude") is { } la && Http.Num(j, "longitude") is { } lo)
                return new(la, lo, Http.Str(j, "city") ?? Http.Str(j, "region") ?? "?", "IP (ipapi.co)", DateTimeOffset.Now);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException && !ct.IsCancellationRequested) { Log.Error("ipapi.co ล้มเหลว", e); }

        return null;
    }

    /// <summary>ค้นชื่อเมือง — geocoding ของ Open-Meteo</summary>
    public async Task<IReadOnlyList<CityResult>> SearchCityAsync(string query, CancellationToken ct)
    {
        // The query is trimmed and escaped. At most five matches are requested, with names in
        // Thai.
        var url = "https://geocoding-api.open-meteo.com/v1/search?name=" + Uri.EscapeDataString(query.Trim())
                  + "&count=5&language=th&format=json";
        var j = await Http.GetJsonAsync(http, url, ct);
        // A reply without a results array, such as when nothing matches, gives an empty list.
        // Entries without a name are skipped. Detail joins only the non-empty region and country,
        // for example "region, country".
        return j.TryGetProperty("results", out var rs)
            ? rs.EnumerateArray().Where(r => r.TryGetProperty("name", out _)).Select(r => new CityResult(
                Http.Str(r, "name") ?? query,
                string.Join(", ", new[] { Http.Str(r, "admin1"), Http.Str(r, "country") }.Where(s => !string.IsNullOrEmpty(s))),
                Http.Num(r, "latitude")!.Value, Http.Num(r, "longitude")!.Value)).ToList()
            : [];
    }
}
