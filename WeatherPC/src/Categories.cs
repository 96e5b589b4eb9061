/*
 * Maps a WMO weather code and a day flag to a category string such as "rain-night", splits such
 * strings back into group and day flag, and gives Thai display names and a rainy test for groups.
 */
namespace WeatherPC;

/// <summary>หมวดรูป = กลุ่มอากาศ + "-day"/"-night" (ชื่อตาม WeatherArt.Categories)</summary>
static class Categories
{
    /// <summary>WMO weather code → หมวด; code ที่ไม่รู้จักใช้ cloudy</summary>
    public static string FromWmo(int code, bool isDay, out bool known)
    {
        // Codes outside these ranges, e.g. 4 or 71, give null and so fall back to cloudy below.
        var group = code switch
        {
            0 => "clear",
            1 or 2 => "partly-cloudy",
            3 => "cloudy",
            45 or 48 => "fog",
            >= 51 and <= 57 => "drizzle",
            >= 61 and <= 67 or >= 80 and <= 82 => "rain",
            >= 95 and <= 99 => "thunderstorm",
            _ => null,
        };
        known = group is not null;
        // Example: code 81 at night gives "rain-night" with known true, and code 71 by day gives
        // "cloudy-day" with known false.
        return (group ?? "cloudy") + (isDay ? "-day" : "-night");
    }

    /// <summary>ตัดที่ขีดสุดท้าย: "partly-cloudy-night" → ("partly-cloudy", false)</summary>
    public static (string Group, bool IsDay) Split(string category)
    {
        // LastIndexOf keeps dashed groups such as "partly-cloudy" whole. A string with no '-'
        // gives -1, and the slice then throws. Any suffix other than "day" counts as night.
        var i = category.LastIndexOf('-');
        return (category[..i], category[(i + 1)..] == "day");
    }

    public static string ThaiName(string group) => group switch
    {
        "clear" => "ท้องฟ้าแจ่มใส",
        "partly-cloudy" => "มีเมฆบางส่วน",
        "cloudy" => "เมฆมาก",
        "fog" => "หมอก",
        "drizzle" => "ฝนปรอย",
        "rain" => "ฝนตก",
        "thunderstorm" => "พายุฝนฟ้าคะนอง",
        _ => group,
    };

    public static bool IsRainy(string category) => Split(category).Group is "drizzle" or "rain" or "thunderstorm";
}
