/*
 * Loads user settings from a JSON file that may contain comments, and writes a documented default
 * file on the first run. After loading it repairs values: the interval becomes at least 10
 * minutes, the frame rate is kept within 10–60, and null sections or folder values are replaced.
 */
using System.Text.Json;

namespace WeatherPC;

/// <summary>
/// ค่าที่ผู้ใช้ตั้ง — ไฟล์ให้อ่านง่าย (comment + trailing comma ได้)
/// </summary>
sealed class Settings
{
    /// <summary>น้อยกว่านี้ → ดึงถี่เกิน</summary>
    public const int MinIntervalMinutes = 10;

    /// <summary>
    /// The file keeps its comments for the user. Its values match the property initializers, so the
    /// fresh Settings returned alongside it agrees with what was written.
    /// </summary>
    const string DefaultFile = """
        {
          // ทุกกี่นาทีจะเปลี่ยนรูป (ต่ำสุด 10)
          "UpdateIntervalMinutes": 30,
          // โฟลเดอร์รูปภาพ — ว่าง = %LOCALAPPDATA%\SkyTale\images
          "ImagesFolder": "",
          // ภาพเม็ดฝนเคลื่อนไหวตอนฝนตก
          "RainAnimation": { "Enabled": true, "Fps": 30, "PauseOnBattery": true }
        }

        """;

    public int UpdateIntervalMinutes { get; set; } = 30;
    public string ImagesFolder { get; set; } = "";
    public RainAnimationSettings RainAnimation { get; set; } = new();

    public static Settings Load(string path)
    {
        if (!File.Exists(path))
        {
            Json.WriteAtomic(path, DefaultFile);
            return new Settings();
        }
        Settings s;
        // A file holding only the JSON literal null deserializes to null and is replaced by
        // defaults.
        try { s = JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), Json.Options) ?? new Settings(); }
        catch (Exception e) when (e is JsonException or IOException)
        {
            Log.Error($"อ่าน {Path.GetFileName(path)} ไม่ได้ ใช้ค่าเริ่มต้นแทน", e);
            // The unreadable file is left untouched, so the user's edits are not overwritten by
            // defaults.
            return new Settings();
        }
        // Only a lower bound is applied: 5 becomes 10, while 600 passes through unchanged.
        if (s.UpdateIntervalMinutes < MinIntervalMinutes)
        {
            Log.Info($"UpdateIntervalMinutes={s.UpdateIntervalMinutes} ต่ำเกินไป ใช้ {MinIntervalMinutes} แทน");
            s.UpdateIntervalMinutes = MinIntervalMinutes;
        }
        // An explicit null in the file would replace the initialized object, so it is recreated
        // here. Fps 120 becomes 60, and 0 becomes 10.
        s.RainAnimation ??= new();
        s.RainAnimation.Fps = Math.Clamp(s.RainAnimation.Fps, 10, 60);
        s.ImagesFolder ??= "";
        return s;
    }

    public sealed class RainAnimationSettings
    {
        public bool Enabled { get; set; } = true;
        public int Fps { get; set; } = 30;
        public bool PauseOnBattery { get; set; } = true;
    }
}
