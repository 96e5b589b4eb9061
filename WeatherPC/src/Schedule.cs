/*
 * Picks the delay before the next update: the normal interval after success, five-minute retries
 * after failures, and an earlier run shortly after a sunrise or sunset.
 */
namespace WeatherPC;

/// <summary>รอบอัปเดต: ปกติตาม settings, ล้มเหลวลองใหม่ทุก 5 นาที 3 ครั้ง แล้วกลับรอบปกติ</summary>
sealed class Schedule(TimeSpan normal)
{
    static readonly TimeSpan Retry = TimeSpan.FromMinutes(5);
    public const int MaxRetries = 3;

    public TimeSpan Normal { get; set; } = normal;
    public int Failures { get; private set; }

    public TimeSpan OnSuccess()
    {
        Failures = 0;
        return Normal;
    }

    public TimeSpan OnFailure()
    {
        // Failures 1 to 3 give Retry; the fourth resets the count and returns Normal.
        if (++Failures <= MaxRetries) return Retry;
        Failures = 0;
        return Normal;
    }

    /// <summary>ตัดรอบให้สั้นลงถ้าดวงอาทิตย์ขึ้น/ตกก่อนถึงรอบ — อัปเดต 1 นาทีหลังจากนั้น</summary>
    public static TimeSpan Next(TimeSpan delay, DateTimeOffset now, IReadOnlyList<DateTimeOffset> sunEvents)
    {
        // Example: with a 60-minute delay and a sunset 20 minutes away, the result is 21 minutes.
        // The first event in list order that falls inside the window wins.
        foreach (var e in sunEvents)
            if (e > now && e <= now + delay)
                return TimeSpan.FromTicks(Math.Min(delay.Ticks, (e - now + TimeSpan.FromMinutes(1)).Ticks));
        return delay;
    }
}
