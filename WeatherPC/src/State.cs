/*
 * Holds what must survive a restart: the known location, a manual city, the last weather result
 * and picture, the pause and animation flags, and the art dimensions. It is read from and written
 * to state.json using the shared lenient options and the .tmp-then-move write.
 */
using System.Text.Json;

namespace WeatherPC;

/// <summary>ตำแหน่งที่ระบบรู้จัก</summary>
sealed record SavedLocation(double Latitude, double Longitude, string Name, string Source, DateTimeOffset Time);

/// <summary>ผลค้นหาเมือง</summary>
sealed record CityResult(string Name, string Detail, double Latitude, double Longitude);

/// <summary>สถานะที่ต้องจำไว้ — รอดรีสตาร์ต</summary>
sealed class AppState
{
    public SavedLocation? Location { get; set; }
    /// <summary>
    /// ManualCity is kept apart from Location, so an IP-derived fix is stored only in Location. The
    /// manual city is used only as the last fallback.
    /// </summary>
    public SavedLocation? ManualCity { get; set; }
    public string? Category { get; set; }
    public string? ImagePath { get; set; }
    public int? WeatherCode { get; set; }
    public double? TemperatureC { get; set; }
    public DateTimeOffset? LastUpdate { get; set; }
    public bool Paused { get; set; }
    public bool RainAnimationOff { get; set; }
    /// <summary>ขนาด/เวอร์ชันของภาพที่สร้างไว้</summary>
    public int? ArtWidth { get; set; }
    public int? ArtHeight { get; set; }
    public int? ArtVersion { get; set; }

    public static AppState Load(string path)
    {
        try
        {
            // A missing file, a null literal and unreadable JSON all produce an empty state.
            if (File.Exists(path))
                return JsonSerializer.Deserialize<AppState>(File.ReadAllText(path), Json.Options) ?? new();
        }
        catch (Exception e) when (e is JsonException or IOException)
        {
            Log.Error("อ่าน state.json ไม่ได้ เริ่มใหม่", e);
        }
        return new();
    }

    public void Save(string path)
    {
        // Only IOException is caught. A failed save is logged, and the in-memory state stays as it
        // was.
        try { Json.WriteAtomic(path, JsonSerializer.Serialize(this, Json.Options)); }
        catch (IOException e) { Log.Error("บันทึก state.json ไม่ได้", e); }
    }
}
