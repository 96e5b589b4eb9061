/*
 * Provides one set of lenient serializer options for hand-edited files, and a write helper that
 * the settings and state code use.
 */
using System.Text.Json;

namespace WeatherPC;

/// <summary>อ่าน/เขียน JSON — เขียนทับผ่าน .tmp แล้ว move (crash กลางครึ่งไม่ทำให้ไฟล์พัง)</summary>
static class Json
{
    /// <summary>อ่านง่าย/อดทน: comment // , trailing comma , case ไม่สน</summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    public static void WriteAtomic(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        // The full text goes to a sibling .tmp file first, so an interrupted write leaves the old
        // file intact. The overwriting move then replaces it in one step.
        File.WriteAllText(tmp, text);
        File.Move(tmp, path, overwrite: true);
    }
}
