/*
 * Runs the built SkyTale.exe under Mono with HOME set to a private or shared folder, then reads
 * back the logs, the state.json and the wallpaper path. Start records every process so Dispose can
 * kill those still running and wait for all of them. Dispose also removes a home created here.
 * WaitFor polls a condition, Press drives windows through xdotool, and WebData swaps a web data
 * file for one test and restores it.
 */
using System.Diagnostics;
using System.Text.Json;

namespace WeatherPC.Tests;

/// <summary>The program started under Mono, as the README's start command does, in a home of its own.</summary>
sealed class Running : IDisposable
{
    static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SkyTale.exe");
    readonly List<Process> started = [];
    /// <summary>
    /// True only when the home was created here, so Dispose never deletes the test process's own
    /// home.
    /// </summary>
    readonly bool ownHome;

    /// <summary>home: the test process's own, to share its registry and files; else a new one.</summary>
    public Running(string? home = null)
    {
        ownHome = home is null;
        Home = home ?? Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    }

    public string Home { get; }
    /// <summary>
    /// The program's data folder under HOME; Start clears XDG_DATA_HOME so the location isn't
    /// redirected.
    /// </summary>
    public string Dir => Path.Combine(Home, ".local", "share", "SkyTale");
    public string WallpaperFile => Path.Combine(Home, "wallpaper.txt");
    /// <summary>
    /// Empty string until the program has recorded a wallpaper.
    /// </summary>
    public string Wallpaper => File.Exists(WallpaperFile) ? File.ReadAllText(WallpaperFile).Trim() : "";
    /// <summary>
    /// Joins all log files so a search spans every day's file; empty before the folder exists.
    /// </summary>
    public string Log => Directory.Exists(Path.Combine(Dir, "logs"))
        ? string.Concat(Directory.GetFiles(Path.Combine(Dir, "logs")).Select(File.ReadAllText)) : "";
    public AppState State => AppState.Load(Path.Combine(Dir, "state.json"));

    public Process Start(params string[] args)
    {
        // Arguments are joined with spaces, and only the exe path is quoted.
        var psi = new ProcessStartInfo("mono", string.Join(" ", args.Prepend($"\"{Exe}\""))) { UseShellExecute = false };
        psi.EnvironmentVariables["HOME"] = Home;
        psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
        // Tells the program where to record the wallpaper path that Wallpaper reads back.
        psi.EnvironmentVariables["USER32_WALLPAPER_FILE"] = WallpaperFile;
        var p = Process.Start(psi)!;
        started.Add(p);
        return p;
    }

    public void SaveState(AppState state)
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(Path.Combine(Dir, "state.json"), JsonSerializer.Serialize(state, Json.Options));
    }

    public static void WaitFor(Func<bool> done, int seconds = 60)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            // Fails the test once the time limit passes; the condition is checked every 250 ms.
            Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out");
            Thread.Sleep(250);
        }
    }

    /// <summary>Presses a key in the program's newest window (a message box has no window manager here).</summary>
    public static void Press(string key)
    {
        string window = "";
        // Waits up to 20 s for a window titled exactly SkyTale and keeps the last id that xdotool
        // lists.
        WaitFor(() => (window = Xdotool("search", "--name", "^SkyTale$").Split('\n').LastOrDefault(l => l.Length > 0) ?? "") != "", 20);
        Xdotool("windowfocus", window);
        // The pauses let focus settle and the key take effect before the next step.
        Thread.Sleep(300);
        Xdotool("key", key);
        Thread.Sleep(1000);
    }

    static string Xdotool(params string[] args)
    {
        using var p = Process.Start(new ProcessStartInfo("xdotool", string.Join(" ", args)) { UseShellExecute = false, RedirectStandardOutput = true })!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    public void Dispose()
    {
        // Kills the running processes first, then waits on all of them, so none outlives the test.
        foreach (var p in started.Where(p => !p.HasExited)) p.Kill();
        foreach (var p in started) p.WaitForExit();
        if (ownHome) Directory.Delete(Home, recursive: true);
    }
}

/// <summary>Changes a data file of the web services stand-in for one test.</summary>
sealed class WebData : IDisposable
{
    readonly string path;
    readonly string saved;

    public WebData(string file, string json)
    {
        path = Path.Combine(Environment.GetEnvironmentVariable("WEB_STUB_DATA") ?? "/tmp/skytale-web", file);
        // Keeps the current content for Dispose to write back.
        saved = File.ReadAllText(path);
        File.WriteAllText(path, json);
    }

    public void Dispose() => File.WriteAllText(path, saved);
}
