/*
 * Unit tests for the pure rules. They cover mapping weather codes to picture categories, splitting
 * a category into its group and day flag, and the retry schedule after failed updates. They also
 * cover timing the next update around sun events and telling day from night at a place and time.
 */
namespace WeatherPC.Tests;

public class RuleTests
{
    [Theory]
    [InlineData(0, "clear")]
    [InlineData(2, "partly-cloudy")]
    [InlineData(3, "cloudy")]
    [InlineData(48, "fog")]
    [InlineData(57, "drizzle")]
    [InlineData(61, "rain")]
    [InlineData(82, "rain")]
    [InlineData(99, "thunderstorm")]
    public void WmoCodesMapToTheirGroup(int code, string group)
    {
        // The day flag only picks the -day or -night suffix; the group depends on the code alone.
        Assert.Equal(group + "-day", Categories.FromWmo(code, true, out var known));
        Assert.True(known);
        Assert.Equal(group + "-night", Categories.FromWmo(code, false, out _));
    }

    [Fact]
    public void AnUnknownCodeIsCloudyAndSaysSo()
    {
        // Code 71 is outside every mapped group, so it falls back to cloudy and known is false.
        Assert.Equal("cloudy-night", Categories.FromWmo(71, false, out var known));
        Assert.False(known);
        Assert.Equal(("partly-cloudy", false), Categories.Split("partly-cloudy-night"));
        Assert.True(Categories.IsRainy("drizzle-day"));
        Assert.False(Categories.IsRainy("fog-day"));
    }

    [Fact]
    public void ThreeRetriesInFiveMinutesThenTheNormalRound()
    {
        var s = new Schedule(TimeSpan.FromMinutes(30));
        // Up to three failures in a row each retry in five minutes. The fourth returns the normal
        // interval and resets the count.
        for (var i = 1; i <= 3; i++)
        {
            Assert.Equal(TimeSpan.FromMinutes(5), s.OnFailure());
            Assert.Equal(i, s.Failures);
        }
        Assert.Equal(TimeSpan.FromMinutes(30), s.OnFailure());
        Assert.Equal(0, s.Failures);
        s.OnFailure();
        // Normal can change between calls, and OnSuccess returns the current value and clears the
        // failures.
        s.Normal = TimeSpan.FromMinutes(45);
        Assert.Equal(TimeSpan.FromMinutes(45), s.OnSuccess());
        Assert.Equal(0, s.Failures);
    }

    [Fact]
    public void TheNextUpdateComesAMinuteAfterASunEventInsideTheDelay()
    {
        var now = new DateTimeOffset(2026, 12, 13, 17, 40, 0, TimeSpan.FromHours(7));
        var delay = TimeSpan.FromMinutes(30);
        DateTimeOffset[] events = [now.AddHours(-11), now.AddMinutes(12), now.AddHours(13)];
        // The events lie 11 h back, 12 min ahead and 13 h ahead. Only the 12-minute one falls
        // inside the 30-minute delay, so the next update comes at 12 + 1 = 13 minutes.
        Assert.Equal(TimeSpan.FromMinutes(13), Schedule.Next(delay, now, events));
        // With no event inside the delay (one already past, one 45 min out), the plain delay
        // stands.
        Assert.Equal(delay, Schedule.Next(delay, now, [now.AddMinutes(-5), now.AddMinutes(45)]));
    }

    [Fact]
    public void SolarTellsDayFromNight()
    {
        // Bangkok: 12:00 and 00:00 local time (UTC+7)
        Assert.True(Solar.IsDay(13.75, 100.5, new DateTimeOffset(2026, 6, 21, 12, 0, 0, TimeSpan.FromHours(7))));
        Assert.False(Solar.IsDay(13.75, 100.5, new DateTimeOffset(2026, 6, 21, 0, 0, 0, TimeSpan.FromHours(7))));
    }
}
