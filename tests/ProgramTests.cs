/*
 * Runs the built program as separate Mono processes through Running, each in its own temporary
 * home. It checks the result through the log files, the saved state and the recorded wallpaper
 * path. It covers the single-instance handshake, a full update with art rendering, the --category
 * test mode, and retrying after a failed forecast.
 */
using System.Text.RegularExpressions;

namespace WeatherPC.Tests;

public class ProgramTests
{
    const double Lat = 18.7883, Lon = 98.9853;   // เชียงใหม่ in the stand-in's data: rain, 24.6°C

    [Fact]
    public void ASecondStartSignalsTheFirstAndExitsAndTheFirstQuitsWhenAsked()
    {
        using var app = new Running();
        var first = app.Start("--category", "clear-day");
        Running.WaitFor(() => app.Log.Contains("เปลี่ยนรูป"));

        // A second start with no arguments must hand off to the first and exit with code 0,
        // leaving the first running.
        var second = app.Start();
        Assert.True(second.WaitForExit(30_000));
        Assert.Equal(0, second.ExitCode);
        Assert.False(first.HasExited);
        Assert.DoesNotContain("ส่งสัญญาณ show", app.Log);   // the first one was listening

        // Asks the running instance to quit, by the app name, and waits up to 30 s.
        SingleInstance.RequestExitAndWait(TimeSpan.FromSeconds(30), Installer.AppName);
        Assert.True(first.WaitForExit(5_000));
        Assert.Contains("ออกจากโปรแกรม", app.Log);
    }

    [Fact]
    public void AnUpdateSetsAPictureOfThePlacesWeatherAndRendersTheArtOnce()
    {
        using var app = new Running();
        var first = app.Start();
        // Rendering all the default art can be slow, so this wait gets 120 s instead of the
        // default 60.
        Running.WaitFor(() => app.Log.Contains("วาดรูปของโปรแกรมเสร็จ"), 120);
        var state = app.State;
        Assert.Equal("เชียงใหม่", state.Location?.Name);
        Assert.StartsWith("rain-", state.Category);
        Assert.Equal(24.6, state.TemperatureC);
        // The wallpaper path the program set must be the saved image and lie in the folder named
        // for the category.
        Assert.Equal(state.ImagePath, app.Wallpaper);
        Assert.Equal(state.Category, Path.GetFileName(Path.GetDirectoryName(app.Wallpaper)));
        Assert.Equal(Screen.PrimaryScreen!.Bounds.Width, state.ArtWidth);
        Assert.Equal(42, Directory.GetFiles(Path.Combine(app.Dir, "images"), "*.jpg", SearchOption.AllDirectories).Length);

        // the next start finds every picture at this size: nothing to render
        first.Kill();
        first.WaitForExit();
        app.Start();
        Running.WaitFor(() => Regex.Matches(app.Log, "เปลี่ยนรูป").Count == 2);
        // A second's grace lets a late render start appear in the log before checking that only
        // one render ever began.
        Thread.Sleep(1000);
        Assert.Single(Regex.Matches(app.Log, "เริ่มวาดรูปของโปรแกรม"));
    }

    [Fact]
    public void TestModeSetsThatCategoryWithoutNetworkAndTheRainFallsBackToTheStillPicture()
    {
        using var app = new Running();
        app.Start("--category", "rain-day");
        // No location is saved afterwards, so this mode sets the category without any network
        // lookup.
        Running.WaitFor(() => app.Log.Contains("ใช้รูปนิ่งแทน"));
        Assert.Equal("rain-day", app.State.Category);
        Assert.Null(app.State.Location);
        Assert.StartsWith(Path.Combine(app.Dir, "images", "rain-day"), app.Wallpaper);
        // After a further second the fallback must still have been logged only once.
        Thread.Sleep(1000);
        Assert.Single(Regex.Matches(app.Log, "ใช้รูปนิ่งแทน"));
    }

    [Fact]
    public void AFailedForecastRetriesInFiveMinutesAndSwitchesDayOrNightBySolar()
    {
        // Emptying stations.json makes the forecast fail.
        using var stations = new WebData("stations.json", "[]");
        using var app = new Running();
        var day = Solar.IsDay(Lat, Lon, DateTimeOffset.Now);
        // The saved category holds the opposite of the current day/night part. The check below
        // therefore shows the program recomputed it with Solar after the failure.
        app.SaveState(new AppState
        {
            Location = new(Lat, Lon, "เชียงใหม่", "IP (ipwho.is)", DateTimeOffset.Now),
            WeatherCode = 61,
            Category = day ? "rain-night" : "rain-day",
        });
        app.Start();
        Running.WaitFor(() => app.Log.Contains("ออฟไลน์"));
        Assert.Contains("จะลองใหม่ใน 5 นาที (ครั้งที่ 1/3)", app.Log);
        Assert.Equal(day ? "rain-day" : "rain-night", app.State.Category);
        Assert.Equal(app.State.ImagePath, app.Wallpaper);
    }
}
