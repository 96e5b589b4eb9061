/*
 * Keeps one folder per category under Root and picks a random picture for a category. If the
 * category has none, it falls back through related groups with the same day or night suffix.
 */
namespace WeatherPC;

/// <summary>
/// โฟลเดอร์รูป: หนึ่งโฟลเดอร์ต่อหมวด มีทั้งรูปของผู้ใช้และรูปที่โปรแกรมวาดเอง
/// หมวดที่ไม่มีรูปเลย → ใช้หมวดใกล้เคียง (ช่วงเวลาเดียวกัน)
/// </summary>
sealed class ImageLibrary(string root)
{
    static readonly string[] Extensions = [".jpg", ".jpeg", ".png", ".bmp"];

    static readonly Dictionary<string, string[]> Nearby = new()
    {
        ["clear"] = ["partly-cloudy"],
        ["partly-cloudy"] = ["clear", "cloudy"],
        ["cloudy"] = ["partly-cloudy", "fog"],
        ["fog"] = ["cloudy"],
        ["drizzle"] = ["rain", "cloudy"],
        ["rain"] = ["drizzle", "thunderstorm", "cloudy"],
        ["thunderstorm"] = ["rain", "drizzle", "cloudy"],
    };

    public string Root { get; } = root;

    /// <summary>สุ่มรูปของหมวด (ไม่ซ้ำรูปเดิมถ้ามีรูปอื่น); null = หมวดนี้และหมวดใกล้เคียงไม่มีรูป</summary>
    public (string Category, string Path)? Pick(string category, string? currentPath, Random rng)
    {
        var (group, day) = Categories.Split(category);
        var suffix = day ? "-day" : "-night";
        // The requested category is tried first, then its Nearby groups in listed order; e.g.
        // "fog-night" tries fog-night, then cloudy-night. A group missing from Nearby throws
        // KeyNotFoundException.
        foreach (var c in Nearby[group].Select(g => g + suffix).Prepend(category))
        {
            var files = Pictures(c);
            var others = files.Where(f => !string.Equals(f, currentPath, StringComparison.OrdinalIgnoreCase)).ToList();
            // The current picture is avoided when the category has others, but reused when it is
            // the only one.
            var pool = others.Count > 0 ? others : files;
            if (pool.Count > 0) return (c, pool[rng.Next(pool.Count)]);
        }
        return null;
    }

    public List<string> Pictures(string category)
    {
        var dir = Path.Combine(Root, category);
        // The extension check ignores case, and a missing folder gives an empty list.
        return Directory.Exists(dir)
            ? Directory.EnumerateFiles(dir).Where(f => Extensions.Contains(Path.GetExtension(f).ToLowerInvariant())).ToList()
            : [];
    }
}
