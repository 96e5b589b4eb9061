/*
 * Exercises the program's classes inside the test process. It covers picture choice and
 * default-art rendering in a temporary folder, the settings and log files, and city lookup and its
 * dialog against the web data files. It also covers install, autostart and uninstall through the
 * per-user Run key and the AppPaths folders.
 */
using Polyfills;
using System.Text.Json;
using Microsoft.Win32;
using WeatherPC.Art;

namespace WeatherPC.Tests;

public class PictureTests
{
    /// <summary>
    /// A fresh folder for each test, because xUnit builds a new class instance per test method, so
    /// the two tests never see each other's pictures.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Creates an empty file; empty files are enough for Pick to choose them.
    /// </summary>
    void Put(string category, string name)
    {
        Directory.CreateDirectory(Path.Combine(root, category));
        File.WriteAllText(Path.Combine(root, category, name), "");
    }

    [Fact]
    public void PickFallsBackToNearbyCategoriesAtTheSameTimeOfDay()
    {
        var library = new ImageLibrary(root);
        var rng = new Random(1);
        // An empty library yields null rather than throwing.
        Assert.Null(library.Pick("rain-night", null, rng));
        Put("cloudy-night", "a.jpg");
        Put("cloudy-day", "b.jpg");
        Put("drizzle-night", "notes.txt");
        // rain-night has no folder, so Pick falls back. cloudy-day is skipped for being a day
        // category, and drizzle-night is skipped because its only file is a .txt, which leaves
        // cloudy-night.
        Assert.Equal("cloudy-night", library.Pick("rain-night", null, rng)?.Category);
        Put("thunderstorm-night", "c.png");
        // Once thunderstorm-night holds a picture it wins over cloudy-night as the fallback for
        // rain-night.
        Assert.Equal("thunderstorm-night", library.Pick("rain-night", null, rng)?.Category);

        // the user's own picture beside the program's: never the one on screen again
        Put("rain-night", "mine.bmp");
        Put("rain-night", WeatherArt.FileName("rain-night", 1));
        var mine = Path.Combine(root, "rain-night", "mine.bmp");
        // With the user's picture on screen, the program's file is the only other one in the exact
        // category, so it must come back on each of ten tries.
        for (var i = 0; i < 10; i++)
            Assert.Equal(("rain-night", Path.Combine(root, "rain-night", WeatherArt.FileName("rain-night", 1))), library.Pick("rain-night", mine, rng));
        // With nothing on screen both files are candidates, and twenty draws from the seeded
        // Random must include the user's file at least once.
        Assert.Contains(Enumerable.Range(0, 20).Select(_ => library.Pick("rain-night", null, rng)?.Path), p => p == mine);
    }

    [Fact]
    public async Task DefaultArtRendersEveryCategoryOnceThenOnlyWhatIsMissing()
    {
        var state = new AppState();
        var saves = 0;
        // The third argument is the save action; counting its calls shows that a full run saves
        // the state once.
        var art = new DefaultArt(new ImageLibrary(root), state, () => saves++);
        IReadOnlyCollection<string> finished = [];
        art.Finished += rendered => finished = rendered;

        // EnsureAsync renders just the first variant of one category, so that picture exists
        // before any full run.
        await art.EnsureAsync("fog-night");
        Assert.True(File.Exists(Path.Combine(root, "fog-night", WeatherArt.FileName("fog-night", 1))));

        // Plan reports true when there is work to do; the new state records no size or style
        // version yet.
        Assert.True(art.Plan());
        await art.RunAsync();
        // The count covers every category and variant, including the fog-night file that
        // EnsureAsync already made, because the state held no size or version.
        Assert.Equal(WeatherArt.Categories.Count * WeatherArt.DefaultVariants, finished.Count);
        Assert.All(finished, p => Assert.True(File.Exists(p)));
        var screen = Screen.PrimaryScreen!.Bounds.Size;
        // After a full run the state records the primary screen size and the current style
        // version, and later Plan calls compare against them.
        Assert.Equal((screen.Width, screen.Height, WeatherArt.StyleVersion), (state.ArtWidth, state.ArtHeight, state.ArtVersion));
        Assert.Equal(1, saves);
        // Same size, same version and every file present, so there is nothing to do.
        Assert.False(art.Plan());

        var lost = finished.First();
        // Losing one file makes Plan true again, and the next run renders only that file.
        File.Delete(lost);
        Assert.True(art.Plan());
        await art.RunAsync();
        Assert.Equal([lost], finished);

        // An older style version, or a changed screen width, each make Plan ask for work again.
        state.ArtVersion = WeatherArt.StyleVersion - 1;
        Assert.True(art.Plan());
        state.ArtVersion = WeatherArt.StyleVersion;
        state.ArtWidth = screen.Width + 1;
        Assert.True(art.Plan());
    }
}

public class SettingsTests
{
    [Fact]
    public void TheSettingsFileIsWrittenWithCommentsAndReadWithinItsLimits()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "appsettings.json");
        // A missing file loads the defaults and is written out with comments, in a folder that
        // Load creates.
        Assert.Equal(30, Settings.Load(path).UpdateIntervalMinutes);
        Assert.Contains("// ทุกกี่นาทีจะเปลี่ยนรูป", File.ReadAllText(path));

        // The reader must accept comments and trailing commas. Here 5 is below the minimum
        // interval, 120 fps is above the cap, and %HOME% is an environment variable.
        File.WriteAllText(path, """
            { // edited
              "UpdateIntervalMinutes": 5,
              "ImagesFolder": "%HOME%/pictures",
              "RainAnimation": { "Enabled": false, "Fps": 120, },
            }
            """);
        var s = Settings.Load(path);
        // Out-of-range values are clamped rather than rejected: 5 becomes the minimum interval and
        // 120 fps becomes 60.
        Assert.Equal(Settings.MinIntervalMinutes, s.UpdateIntervalMinutes);
        Assert.Equal(60, s.RainAnimation.Fps);
        Assert.False(s.RainAnimation.Enabled);
        // ImagesDir expands environment variables in the configured folder.
        Assert.Equal(Environment.GetEnvironmentVariable("HOME") + "/pictures", AppPaths.ImagesDir(s));
    }

    [Fact]
    public void LogsGoToOneFileADayAndOldOnesAreDeleted()
    {
        // Points logging at a temporary folder; the finally block resets Log.Dir to null so the
        // setting doesn't carry into other tests.
        Log.Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            var old = Path.Combine(Log.Dir, "SkyTale-20000101.log");
            File.WriteAllText(old, "");
            // Dated eight days back, past the seven-day limit passed to DeleteOld below.
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-8));
            Log.Info("หนึ่ง");
            Log.Error("สอง", new IOException("ดิสก์เต็ม"));
            Log.DeleteOld(7);
            // Both messages land in one file named for today, and only the old file is removed.
            Assert.Equal([Log.TodayFile], Directory.GetFiles(Log.Dir));
            // An error line carries the message, the exception type and the exception's message.
            Assert.Contains("ERROR สอง: IOException: ดิสก์เต็ม", File.ReadAllText(Log.TodayFile));
        }
        finally { Log.Dir = null; }
    }
}

public class CityTests
{
    [Fact]
    public async Task WithNoIpLocationTheCityIsFoundByItsThaiOrEnglishName()
    {
        using var http = Http.Create();
        var location = new LocationService(http);
        // With networks.json emptied the IP lookup finds nothing, and a fresh state has no saved
        // location, so ResolveAsync returns null.
        using (new WebData("networks.json", "[]"))
            Assert.Null(await location.ResolveAsync(new AppState(), CancellationToken.None));

        // An English name returns the Thai city name, and a name with no match gives an empty
        // list. A blank query throws HttpRequestException instead.
        Assert.Equal("ภูเก็ต", (await location.SearchCityAsync("Phuket", CancellationToken.None)).Single().Name);
        var bangkok = (await location.SearchCityAsync("กรุงเทพ", CancellationToken.None)).Single();
        Assert.Equal(("กรุงเทพมหานคร, ประเทศไทย", 13.754), (bangkok.Detail, bangkok.Latitude));
        Assert.Empty(await location.SearchCityAsync("Atlantis", CancellationToken.None));
        await Assert.ThrowsAsync<HttpRequestException>(() => location.SearchCityAsync(" ", CancellationToken.None));
    }

    [Fact]
    public void TheDialogSearchesAndClosesWithTheChosenCity()
    {
        using var http = Http.Create();
        using var dialog = new CityDialog(new LocationService(http));
        var controls = All(dialog).ToList();
        var query = controls.OfType<TextBox>().Single();
        var list = controls.OfType<ListBox>().Single();
        var search = controls.OfType<Button>().Single(b => b.Text == "ค้นหา");
        var ok = controls.OfType<Button>().Single(b => b.Text == "ตกลง");
        var okBeforeChoice = true;
        // Drives the dialog from inside its modal loop once it is shown; ShowDialog blocks the
        // test thread until OK is pressed or the guard closes the dialog.
        dialog.Shown += async (_, _) =>
        {
            search.PerformClick();   // an empty name: the dialog stays
            query.Text = "Chiang Mai";
            search.PerformClick();
            // Waits up to ten seconds (100 × 100 ms) for results to appear.
            for (var i = 0; i < 100 && list.Items.Count == 0; i++) await Task.Delay(100);
            okBeforeChoice = ok.Enabled;
            list.SelectedIndex = 0;
            ok.PerformClick();
        };
        // Closes the dialog after 30 s if the handler stalls, so ShowDialog returns something
        // other than OK and the test fails instead of hanging.
        using var guard = new System.Windows.Forms.Timer { Interval = 30_000, Enabled = true };
        guard.Tick += (_, _) => dialog.Close();

        Assert.Equal(DialogResult.OK, dialog.ShowDialog());
        Assert.False(okBeforeChoice);
        Assert.Equal("เชียงใหม่", dialog.Selected?.Name);
    }

    /// <summary>
    /// Lists every nested control depth-first, each one before its own children.
    /// </summary>
    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
}

public class InstallTests
{
    const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";

    [Fact]
    public void StartWithWindowsWritesAndRemovesTheRunValue()
    {
        // Setting AutoStart writes the program's quoted path under the value name SkyTale, and
        // clearing it removes the value so the getter reads false.
        Installer.AutoStart = true;
        using (var run = Registry.CurrentUser.OpenSubKey(Run))
            Assert.Equal($"\"{Environment.ProcessPath}\"", run?.GetValue("SkyTale"));
        Installer.AutoStart = false;
        Assert.False(Installer.AutoStart);
    }

    [Fact]
    public void InstallCarriesTheLegacyInstallOverAndUninstallRemovesItAll()
    {
        // Builds a legacy install: a picture, a state file pointing at it, and a weatherPC Run
        // value.
        var legacy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "weatherPC");
        var picture = Path.Combine(legacy, "images", "rain-day", "mine.jpg");
        Directory.CreateDirectory(Path.GetDirectoryName(picture)!);
        File.WriteAllText(picture, "");
        File.WriteAllText(Path.Combine(legacy, "state.json"), JsonSerializer.Serialize(new AppState { ImagePath = picture }, Json.Options));
        using (var run = Registry.CurrentUser.CreateSubKey(Run)) run.SetValue("weatherPC", "\"weatherPC.exe\"");

        // Afterwards no legacy install may remain. The exe must be in place with autostart on, and
        // the stored picture path must be rewritten into the new images folder.
        Installer.InstallAndLaunch();

        Assert.False(Installer.HasLegacy);
        Assert.True(Installer.IsInstalled);
        Assert.True(Installer.AutoStart);
        Assert.True(File.Exists(AppPaths.InstalledExe));
        var moved = AppState.Load(AppPaths.StateFile).ImagePath;
        Assert.Equal(Path.Combine(AppPaths.DefaultImagesDir, "rain-day", "mine.jpg"), moved);
        Assert.True(File.Exists(moved));

        // --uninstall from another process, with the program running
        using var app = new Running(Environment.GetEnvironmentVariable("HOME"));
        // Running shares the test's own HOME, so the child processes see the same registry and
        // folders the assertions above checked.
        var tray = app.Start("--category", "fog-day");
        // Waits until the running copy has set a picture, so it is fully up before the uninstall
        // starts.
        Running.WaitFor(() => app.Log.Contains("เปลี่ยนรูป"));
        var uninstall = app.Start("--uninstall");
        Running.Press("Return");   // ถอนการติดตั้ง? Yes
        Running.Press("Return");   // ลบรูปด้วยไหม? No, the default
        // Confirming the uninstall must make the running copy exit within 30 s.
        Assert.True(tray.WaitForExit(30_000));
        Running.Press("Return");   // เรียบร้อยแล้ว
        Assert.True(uninstall.WaitForExit(10_000));

        Assert.False(Installer.AutoStart);
        Assert.False(Installer.IsInstalled);
        Assert.False(File.Exists(AppPaths.StateFile));
        Assert.False(File.Exists(AppPaths.SettingsFile));
        Assert.False(Directory.Exists(AppPaths.LogsDir));
        // The pictures stay because the second question was answered No.
        Assert.True(File.Exists(moved));
    }
}
