/*
 * Appends timestamped lines to one log file per local day, named from today's date, and prunes old
 * files by their last write time. Dir overrides the default logs folder. A single lock serializes
 * writes from all threads.
 */
using System.Globalization;

namespace WeatherPC;

/// <summary>
/// บันทึกแบบกองไฟล์รายวัน: logs/SkyTale-20260710.log (เก็บไว้ 7 วัน)
/// </summary>
static class Log
{
    static readonly Lock Gate = new();

    public static string? Dir { get; set; }

    public static string TodayFile =>
        Path.Combine(Dir ?? AppPaths.LogsDir, "SkyTale-" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");

    public static void Info(string message) => Write("INFO ", message);

    public static void Error(string message, Exception? ex = null)
        => Write("ERROR", ex == null ? message : $"{message}: {ex.GetType().Name}: {ex.Message}");

    static void Write(string level, string message)
    {
        // Logging must never throw; I/O and access failures are silently dropped.
        try
        {
            // Holding the lock across directory creation and the append keeps lines from
            // concurrent callers from interleaving or racing to create the file.
            lock (Gate)
            {
                var dir = Dir ?? AppPaths.LogsDir;
                Directory.CreateDirectory(dir);
                File.AppendAllText(TodayFile,
                    $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)} {level} {message}{Environment.NewLine}");
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>ลบที่เก่ากว่าวันนี้ - keepDays วัน</summary>
    public static void DeleteOld(int keepDays = 7)
    {
        try
        {
            var dir = Dir ?? AppPaths.LogsDir;
            if (!Directory.Exists(dir)) return;
            // Age is judged by last write time, not by the date in the file name. With keepDays 7,
            // a file last written eight days ago is deleted and one written six days ago stays.
            // Any I/O or access failure ends the sweep silently.
            foreach (var f in Directory.EnumerateFiles(dir, "SkyTale-*.log"))
                if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-keepDays))
                    File.Delete(f);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
