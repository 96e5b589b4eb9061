/*
 * Builds the program's HttpClient with a versioned User-Agent, and offers GET-and-parse plus
 * lenient property readers for JSON.
 */
using System.Text.Json;

namespace WeatherPC;

/// <summary>HttpClient ตัวเดียวของโปรแกรม และตัวช่วยอ่าน JSON</summary>
static class Http
{
    public static HttpClient Create()
    {
        var http = new HttpClient();
        var ver = typeof(Http).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"SkyTale/{ver}");
        return http;
    }

    /// <summary>GET แล้ว parse — Clone() ให้ใช้ต่อได้หลัง document ถูกทิ้ง</summary>
    public static async Task<JsonElement> GetJsonAsync(HttpClient http, string url, CancellationToken ct)
    {
        using var res = await http.GetAsync(url, ct);
        // A non-success status throws HttpRequestException before any parsing.
        res.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// A missing property or one of the wrong kind gives null instead of throwing.
    /// </summary>
    public static double? Num(JsonElement j, string name) =>
        j.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;

    public static string? Str(JsonElement j, string name) =>
        j.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
