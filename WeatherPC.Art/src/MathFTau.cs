namespace WeatherPC.Art;

/// <summary>net48 ไม่มี MathF.Tau (มีตั้งแต่ .NET 5)</summary>
static class MathFTau
{
    extension(MathF)
    {
        public static float Tau => 6.2831855f;
    }
}
