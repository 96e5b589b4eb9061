namespace WeatherPC;

/// <summary>บน .NET ตัว generator เขียนให้ (UseWindowsForms) — net48 เขียนเอง</summary>
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

/// <summary>net48 ไม่มี TimeSpan * double (มีตั้งแต่ .NET Core 2.0)</summary>
static class TimeSpanMultiply
{
    extension(TimeSpan)
    {
        public static TimeSpan operator *(TimeSpan time, double factor) => TimeSpan.FromTicks((long)Math.Round(time.Ticks * factor));
    }
}
