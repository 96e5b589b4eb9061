/*
 * Keeps the desktop wallpaper matched to the current weather from a tray-only application context.
 * Each update goes through UpdateAsync, which reloads settings, resolves a location (falling back
 * once to a city dialog) and fetches the current weather. It maps the WMO code to a category, and
 * ApplyAsync then picks an image, sets it and saves state. One WinForms timer drives the next
 * update and is re-armed in UpdateAsync's finally block. The 60-second heartbeat, power resume and
 * network events funnel through Trigger onto the UI thread, and the busy flag keeps updates from
 * overlapping.
 */
using System.Diagnostics;
using System.Drawing;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using WeatherPC.Art;

namespace WeatherPC;

/// <summary>แกนของแอป: ถาด, เมนู, ตัวจับเวลา และ pipeline พาความพยากรณ์ไปเป็นรูป</summary>
internal sealed class TrayApp : ApplicationContext
{
    /// <summary>
    /// Created during construction, so it posts to the thread that builds the app; listener,
    /// system-event and art-completion callbacks use it to reach the tray and menu.
    /// </summary>
    private readonly SynchronizationContext ui = new WindowsFormsSynchronizationContext();
    /// <summary>
    /// One client shared by the location and weather services and disposed in ExitThreadCore.
    /// </summary>
    private readonly HttpClient http = Http.Create();
    private readonly LocationService location;
    private readonly WeatherClient weather;
    /// <summary>
    /// When set, the location and weather lookups are skipped and this category is applied
    /// directly. Temperature display and offline day/night switching are also suppressed.
    /// </summary>
    private readonly string? forcedCategory;
    private readonly Random rng = new();
    private readonly Schedule schedule;

    private readonly NotifyIcon tray;
    private readonly System.Windows.Forms.Timer timer = new();
    /// <summary>
    /// Icons are cached per category for the life of the app, so each is drawn once.
    /// </summary>
    private readonly Dictionary<string, Icon> icons = [];

    private Settings settings;
    private AppState state;
    private ImageLibrary library;
    private DefaultArt art;
    private readonly RainOverlay overlay;

    /// <summary>
    /// Sun events from the last successful fetch, passed to Schedule.Next with each delay; empty
    /// until the first fetch succeeds.
    /// </summary>
    private IReadOnlyList<DateTimeOffset> sunEvents = Array.Empty<DateTimeOffset>();
    private DateTimeOffset? nextUpdate;
    /// <summary>
    /// Starts at MinValue so the very first Trigger always passes the 10-second debounce.
    /// </summary>
    private DateTime lastTrigger = DateTime.MinValue;
    /// <summary>
    /// Only touched on the UI thread; needed because every await inside UpdateAsync lets other
    /// ticks and clicks run.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Limits the city dialog to once per process run; later failed lookups just return null.
    /// </summary>
    private bool askedCity;

    /// <summary>งาน auto-generate รายวัน — รันเบื้องหลัง ไม่ขวางการอัปเดต wallpaper</summary>
    private Task? artRun;
    /// <summary>
    /// heartbeat: ทุก 60 วินาที ถ้าเวลาเดิน ≥ 3 นาที = เครื่องเพิ่งหลับ/ตื่น → อัปเดตทันที
    /// </summary>
    private DateTime lastBeat = DateTime.Now;
    private readonly System.Windows.Forms.Timer heartbeat = new() { Interval = 60_000 };

    /// <summary>
    /// Name from the latest resolve in this run, shown ahead of the names saved in state.
    /// </summary>
    private string? placeName;
    private readonly ToolStripMenuItem placeItem = new() { Enabled = false };
    private readonly ToolStripMenuItem timeItem = new() { Enabled = false };
    private readonly ToolStripMenuItem rainItem = new("ภาพเคลื่อนไหวฝน") { CheckOnClick = true };
    private readonly ToolStripMenuItem pauseItem = new("หยุดชั่วคราว") { CheckOnClick = true };
    private readonly ToolStripMenuItem autoStartItem = new("เริ่มทำงานพร้อม Windows") { CheckOnClick = true };

    public TrayApp(SingleInstance instance, string? forcedCategory, string? startupMessage)
    {
        this.forcedCategory = forcedCategory;

        Log.DeleteOld(7);
        settings = Settings.Load(AppPaths.SettingsFile);
        state = AppState.Load(AppPaths.StateFile);
        // Only decides the welcome balloon; a startup message takes precedence over it.
        var firstRun = !File.Exists(AppPaths.StateFile);

        // Initial interval only; ReloadSettings resets Normal at the start of every update.
        schedule = new Schedule(TimeSpan.FromMinutes(settings.UpdateIntervalMinutes));

        location = new LocationService(http);
        weather = new WeatherClient(http);
        library = new ImageLibrary(AppPaths.ImagesDir(settings));
        art = CreateArt();
        overlay = new RainOverlay(settings.RainAnimation);

        tray = new NotifyIcon
        {
            Icon = IconFor(state.Category ?? "partly-cloudy-day"),
            Text = "SkyTale",
            ContextMenuStrip = BuildMenu(),
            Visible = true,
        };
        // Marked as a user action, so it still changes the picture while paused.
        tray.DoubleClick += async (_, _) => await UpdateAsync("ผู้ใช้สั่งเปลี่ยนรูป", userAction: true);

        // Stopping first makes the timer one-shot; ScheduleNext restarts it once the update
        // finishes.
        timer.Tick += async (_, _) => { timer.Stop(); await UpdateAsync("ตามรอบ"); };
        heartbeat.Tick += (_, _) => Heartbeat();
        heartbeat.Start();
        // These callbacks are marshalled through ui.Post because the tray and ExitThread must be
        // used on the UI thread.
        instance.Listen(
            onDuplicate: () => ui.Post(_ => Balloon("SkyTale ทำงานอยู่แล้ว", "คลิกขวาที่ไอคอนนี้เพื่อดูเมนู"), null),
            onQuit: () => ui.Post(_ => ExitThread(), null));

        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;

        Log.Info($"เริ่มโปรแกรม v{typeof(TrayApp).Assembly.GetName().Version?.ToString(3)} ({Environment.ProcessPath})");

        if (startupMessage is not null)
            Balloon("SkyTale", startupMessage);
        else if (firstRun)
            Balloon("SkyTale พร้อมใช้งาน", "wallpaper จะเปลี่ยนตามสภาพอากาศให้เอง คลิกขวาที่ไอคอนนี้เพื่อดูเมนู");

        // Not awaited, so the constructor returns and the message loop can start; the remaining
        // work continues on the UI context.
        _ = StartAsync();
    }

    // ---------- pipeline ----------

    private DefaultArt CreateArt()
    {
        var a = new DefaultArt(library, state, SaveState);
        // งานสร้างใหม่วาดทิ้งรูป wallpaper ปัจจุบัน — ตั้งทับให้ @imagePath ชี้ของใหม่
        a.Finished += rendered => ui.Post(_ => OnArtFinished(rendered), null);
        return a;
    }

    private async Task StartAsync()
    {
        // วางแผนก่อน เพื่อรู้ว่า "รูป wallpaper ปัจจุบัน" ถูกวาดทิ้งหรือไม่ ก่อนจะ apply รูปแรก
        var planned = art.Plan();
        await UpdateAsync("เริ่มโปรแกรม");
        // Generation starts only after the first wallpaper is applied, so startup is not held up
        // by drawing.
        if (planned) artRun = art.RunAsync();
    }

    private async Task UpdateAsync(string reason, bool userAction = false)
    {
        // A call made while another is running is dropped, not queued; the running call
        // reschedules the timer itself.
        if (busy) return;
        busy = true;
        timer.Stop();
        // Assigned before the try so the finally block always has a delay, even if ReloadSettings
        // throws.
        var delay = schedule.Normal;

        try
        {
            ReloadSettings();
            delay = schedule.Normal;

            // The paused path still goes through finally, so the timer keeps ticking at the normal
            // interval and each tick only logs.
            if (state.Paused && !userAction)
            {
                Log.Info($"หยุดชั่วคราวอยู่ ข้ามการอัปเดต ({reason})");
                return;
            }

            string category;
            if (forcedCategory is not null)
            {
                category = forcedCategory;
                placeName = "(โหมดทดสอบ)";
            }
            else
            {
                // One 60-second budget covers both the location lookup and the weather fetch, not
                // each call separately; after the city dialog the weather fetch gets a minute of its own.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                var loc = await location.ResolveAsync(state, cts.Token);
                var asked = loc is null;
                loc ??= await AskCityAsync();
                if (loc is null)
                {
                    Log.Error("ไม่มีตำแหน่ง — คงภาพเดิมไว้", null);
                    delay = schedule.OnFailure();
                    return;
                }
                placeName = loc.Name;

                // The dialog can stay open for any length of time and may outlast the first
                // budget, so the fetch then gets a fresh 60-second token.
                using var fetch = asked ? new CancellationTokenSource(TimeSpan.FromSeconds(60)) : cts;
                var now = await weather.GetCurrentAsync(loc.Latitude, loc.Longitude, fetch.Token);
                sunEvents = now.SunEvents;
                category = Categories.FromWmo(now.Code, now.IsDay, out var known);
                if (!known) Log.Info($"WMO code {now.Code} ไม่รู้จัก ใช้ {category}");
                // Stored so OfflineDayNightAsync can recompute the category later without the
                // network.
                state.WeatherCode = now.Code;
                state.TemperatureC = now.TemperatureC;
            }

            await ApplyAsync(category, reason);
            // ApplyAsync's false result is discarded here, so an empty library still counts as a
            // success for the schedule.
            delay = schedule.OnSuccess();
        }
        catch (Exception ex)
        {
            Log.Error($"อัปเดตไม่สำเร็จ ({reason}) — คงภาพเดิมไว้", ex);
            delay = schedule.OnFailure();
            // A failure count of zero after OnFailure is read as retries exhausted and a return to
            // the normal interval.
            Log.Info(schedule.Failures > 0
                ? $"จะลองใหม่ใน 5 นาที (ครั้งที่ {schedule.Failures}/{Schedule.MaxRetries})"
                : "ลองครบแล้ว กลับไปรอบปกติ");
            // Even without network, the day/night variant can still follow the sun.
            await OfflineDayNightAsync();
        }
        finally
        {
            // Clearing busy before ScheduleNext lets the next tick run; RefreshUi shows the new
            // next-update time.
            busy = false;
            ScheduleNext(delay);
            RefreshUi();
        }
    }

    /// <summary>เลือก wallpaper แล้ว commit → SPI + ลูปคงภาพ</summary>
    private async Task<bool> ApplyAsync(string category, string reason)
    {
        await art.EnsureAsync(category);

        // The result is the category actually used plus the file path; the category can be a
        // neighbour when the requested one has no images.
        var pick = library.Pick(category, state.ImagePath, rng);
        if (pick is null)
        {
            Log.Error($"หมวด {category} และหมวดใกล้เคียงไม่มีรูปเลย — คงภาพเดิมไว้");
            return false;
        }
        var (actual, path) = pick.Value;

        Wallpaper.Set(path);
        if (actual != category)
            Log.Info($"หมวด {category} ไม่มีรูป ใช้หมวด {actual} แทน");
        // State records the requested category, not the fallback, so the icon, overlay and offline
        // day/night comparison follow the real weather.
        state.Category = category;
        state.ImagePath = path;
        state.LastUpdate = DateTimeOffset.Now;
        SaveState();
        Log.Info($"เปลี่ยนรูป ({reason}): {category} → {Path.GetFileName(path)}");
        UpdateOverlay();
        return true;
    }

    /// <summary>ออฟไลน์: ถ้าตำแหน่งดวงอาทิตย์สลับหมวดกลางวัน/กลางคืน ก็เปลี่ยนตาม</summary>
    private async Task OfflineDayNightAsync()
    {
        // Needs a stored weather code and a current category. Example: code saved from a daytime
        // fetch, and after sunset IsDay is false, so the same code maps to its night variant.
        if (forcedCategory is not null || state.WeatherCode is not { } code || state.Category is not { } old) return;
        // An automatically found location is preferred over the manually chosen city.
        var loc = state.Location ?? state.ManualCity;
        if (loc is null) return;

        var day = Solar.IsDay(loc.Latitude, loc.Longitude, DateTimeOffset.Now);
        var desired = Categories.FromWmo(code, day, out _);
        if (desired == old) return;

        // This runs from inside UpdateAsync's catch block, so any failure is caught here instead
        // of leaving that block.
        try { await ApplyAsync(desired, "ออฟไลน์ — เปลี่ยนกลางวัน/กลางคืนตามตำแหน่งดวงอาทิตย์"); }
        catch (Exception e) { Log.Error("เปลี่ยนกลางวัน/กลางคืนแบบออฟไลน์ไม่สำเร็จ", e); }
    }

    /// <summary>ชีพจร 60 วินาที: จับ sleep และพยายามวาดรูปที่ขาด</summary>
    private void Heartbeat()
    {
        var now = DateTime.Now;
        // Ticks are 60 s apart, so a longer gap means timers were suspended. Example: last beat at
        // 10:00 and next at 10:45 gives 45 minutes, which triggers.
        if (now - lastBeat > TimeSpan.FromMinutes(3)) Trigger("ตื่นจาก sleep");
        lastBeat = now;
        CheckArt();
    }

    /// <summary>
    /// มีวันเปลี่ยน/โปรไฟล์เพิ่ม/สร้างไม่สำเร็จ → วาดเฉพาะที่ยังขาดจริง
    /// เรียกจาก heartbeat ด้วย
    /// </summary>
    private void CheckArt()
    {
        // Only one generation run at a time; Plan returning false means nothing is missing.
        if (artRun is { IsCompleted: false }) return;
        if (!art.Plan()) return;
        artRun = art.RunAsync();
    }

    private void ScheduleNext(TimeSpan delay)
    {
        var wait = Schedule.Next(delay, DateTimeOffset.Now, sunEvents);
        nextUpdate = DateTimeOffset.Now + wait;
        // Timer.Interval is an int in milliseconds, so the wait is clamped to 1 s through
        // int.MaxValue. Example: a 30-minute wait gives 1,800,000.
        timer.Interval = (int)Math.Clamp(wait.TotalMilliseconds, 1_000, int.MaxValue);
        timer.Start();
    }

    private void ReloadSettings()
    {
        // Settings are re-read on each update, so edits on disk apply without a restart.
        var s = Settings.Load(AppPaths.SettingsFile);
        schedule.Normal = TimeSpan.FromMinutes(s.UpdateIntervalMinutes);
        // The library and art are rebuilt only when the image folder changes; CreateArt subscribes
        // the new instance's Finished event.
        if (AppPaths.ImagesDir(s) != library.Root)
        {
            library = new(AppPaths.ImagesDir(s));
            art = CreateArt();
        }
        overlay.Configure(s.RainAnimation);
        settings = s;
    }

    private async Task<SavedLocation?> AskCityAsync()
    {
        if (askedCity) return null;
        askedCity = true;
        Balloon("SkyTale หาตำแหน่งไม่ได้", "กรุณาพิมพ์ชื่อเมืองของคุณ");

        using var dialog = new CityDialog(location);
        // ShowDialog runs a nested message loop, so posted callbacks still run while it is open,
        // but busy stays true and their updates are dropped.
        if (dialog.ShowDialog() != DialogResult.OK || dialog.Selected is not { } s) return null;

        // Saved to state, so OfflineDayNightAsync can fall back to it when no automatic location
        // is stored.
        state.ManualCity = new(s.Latitude, s.Longitude, s.Name, "ผู้ใช้เลือกเอง", DateTimeOffset.Now);
        SaveState();
        Log.Info($"ผู้ใช้เลือกเมือง: {s.Name} ({s.Detail})");
        await Task.CompletedTask;
        return state.ManualCity;
    }

    // ---------- เมนู ----------

    private ContextMenuStrip BuildMenu()
    {
        var ctx = new ContextMenuStrip { Font = new("Segoe UI", 9.5f) };

        rainItem.Click += (_, _) =>
        {
            // The flag is stored inverted: a checked item means animation on.
            state.RainAnimationOff = !rainItem.Checked;
            SaveState();
            UpdateOverlay();
        };

        pauseItem.Click += async (_, _) =>
        {
            state.Paused = pauseItem.Checked;
            SaveState();
            Log.Info(state.Paused ? "ผู้ใช้หยุดชั่วคราว" : "ผู้ใช้สั่งทำงานต่อ");
            UpdateOverlay();
            // Resuming updates at once as a user action; pausing only hides the overlay.
            if (!state.Paused) await UpdateAsync("ทำงานต่อ", userAction: true);
            RefreshUi();
        };

        autoStartItem.Click += (_, _) =>
        {
            // Setting auto-start can throw, so the checkbox is re-read afterwards to show the real
            // value.
            try { Installer.AutoStart = autoStartItem.Checked; }
            catch (Exception e) { Log.Error("ตั้งค่าเริ่มพร้อม Windows ไม่ได้", e); }
            autoStartItem.Checked = Installer.AutoStart;
        };

        var credit = new ToolStripMenuItem("จัดทำโดย www.priritro.com");
        // UseShellExecute hands the URL to the shell's default handler.
        credit.Click += (_, _) => Process.Start(new ProcessStartInfo("https://www.priritro.com") { UseShellExecute = true });

        var quit = new ToolStripMenuItem("ออกจากโปรแกรม");
        quit.Click += (_, _) => ExitThread();

        ctx.Items.AddRange(
        [
            placeItem, timeItem,
            new ToolStripSeparator(),
            rainItem, pauseItem, autoStartItem,
            new ToolStripSeparator(),
            credit, quit,
        ]);
        // Refreshing on opening keeps the times and status current each time the menu is shown.
        ctx.Opening += (_, _) => RefreshUi();
        return ctx;
    }

    private void RefreshUi()
    {
        var cond = "";
        if (state.Category is { } cat)
        {
            var (group, day) = Categories.Split(cat);
            cond = Categories.ThaiName(group) + (day ? " (กลางวัน)" : " (กลางคืน)");
            // Temperature comes from a real fetch, so it is hidden in forced-category mode.
            if (state.TemperatureC is { } t && forcedCategory is null) cond += $" {t:0}°C";
            tray.Icon = IconFor(cat);
        }

        // Fallback chain: this run's resolved name, then the saved automatic location, then the
        // manual city.
        var place = placeName ?? state.Location?.Name ?? state.ManualCity?.Name ?? "กำลังหาตำแหน่ง…";
        placeItem.Text = $"📍 {place} · {(cond.Length > 0 ? cond : "กำลังโหลด…")}";
        timeItem.Text = state.Paused
            ? "หยุดชั่วคราวอยู่"
            : $"อัปเดตล่าสุด {state.LastUpdate?.ToLocalTime().ToString("HH:mm") ?? "—"}"
              + (nextUpdate is { } n ? $" · ถัดไป {n.ToLocalTime():HH:mm}" : "");
        pauseItem.Checked = state.Paused;
        rainItem.Checked = !state.RainAnimationOff;
        // The menu item can only be toggled when the rain animation is enabled in settings.
        rainItem.Enabled = settings.RainAnimation.Enabled;
        autoStartItem.Checked = Installer.AutoStart;

        var tip = $"SkyTale — {place}" + (cond.Length > 0 ? $" · {cond}" : "");
        tray.Text = tip.Length > 127 ? tip[..127] : tip;  // NotifyIcon.Text ยาวสุด 127
    }

    /// <summary>
    /// ไอคอนหมวด วาดย่อสด ๆ
    /// ขนาดตามค่าจริงของระบบ (16/20/24 ตาม DPI) จะได้ไม่ถูก resample ซ้ำ
    /// </summary>
    private Icon IconFor(string category)
    {
        if (icons.TryGetValue(category, out var cached)) return cached;
        // Drawn at the system small-icon size, so the tray does not rescale it.
        var size = SystemInformation.SmallIconSize.Width;
        using var bmp = WeatherIcons.Draw(category, size);
        var handle = bmp.GetHicon();
        // GetHicon creates an unmanaged handle; the clone is kept, so the original handle can be
        // released with DestroyIcon.
        cached = (Icon)Icon.FromHandle(handle).Clone();
        DestroyIcon(handle);
        return icons[category] = cached;
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint handle);

    private void Balloon(string title, string text) =>
        tray.ShowBalloonTip(5000, title, text, ToolTipIcon.None);

    private void SaveState() => state.Save(AppPaths.StateFile);

    private void UpdateOverlay()
    {
        // The overlay shows only for a rainy category with an image, when the user has not turned
        // it off and the app is not paused; otherwise it is hidden.
        if (state.Category is not null
            && Categories.IsRainy(state.Category)
            && !state.RainAnimationOff
            && !state.Paused
            && state.ImagePath is not null)
        {
            overlay.Show(state.Category, state.ImagePath);
        }
        else overlay.Hide();
    }

    // ---------- เหตุการณ์ ----------

    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Resume) Trigger("ตื่นจาก sleep");
    }

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        // Only reacts after a failed update, when a retry is pending.
        if (e.IsAvailable && schedule.Failures > 0) Trigger("อินเทอร์เน็ตกลับมา");
    }

    private void Trigger(string reason)
    {
        // System events arrive off the UI thread, so the work is posted there, where busy and
        // lastTrigger are read safely.
        ui.Post(async _ =>
        {
            // Resume and the heartbeat can both fire for the same wake; the second one within 10 s
            // is ignored.
            if ((DateTime.Now - lastTrigger).TotalSeconds < 10) return;   // กันยิงซ้ำหลัง resume
            lastTrigger = DateTime.Now;
            // รอเครือข่ายขึ้นก่อน (DHCP/VPN อาจช้ากว่า WM_POWERBROADCAST)
            for (var i = 0; i < 30 && !NetworkInterface.GetIsNetworkAvailable(); i++)
                await Task.Delay(1000);
            await Task.Delay(2000);
            await UpdateAsync(reason);
        }, null);
    }

    private void OnDisplaySettingsChanged(object? sender, EventArgs? e) =>
        ui.Post(async _ =>
        {
            overlay.Rebuild();        // จอ/ความละเอียดเปลี่ยน → ตัดกรอบใหม่
            await Task.Delay(3000);   // Windows ปรับ wallpaper เองหลังเปลี่ยนจอ
            CheckArt();             // และถ้าขนาดจอเปลี่ยน รูปที่ขาดต้องวาดใหม่
        }, null);

    /// <summary>งาน auto-generate เสร็จ — ตั้ง wallpaper ใหม่ถ้าเป็นรูปที่จอใช้อยู่</summary>
    private void OnArtFinished(IReadOnlyCollection<string> rendered)
    {
        var current = state.ImagePath;
        // Compared case-insensitively, as Windows file paths are.
        if (current is null || !rendered.Contains(current, StringComparer.OrdinalIgnoreCase)) return;
        try
        {
            // Setting the same path again makes the desktop show the redrawn file.
            Wallpaper.Set(current);
            UpdateOverlay();
        }
        catch (Exception e) { Log.Error("ตั้ง wallpaper ใหม่หลังวาดรูปไม่สำเร็จ", e); }
    }

    protected override void ExitThreadCore()
    {
        Log.Info("ออกจากโปรแกรม");
        // SystemEvents and NetworkChange are static, so their handlers are detached before the app
        // shuts down.
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        timer.Stop();
        heartbeat.Stop();
        overlay.Dispose();
        // Hidden before disposal so the icon leaves the notification area right away.
        tray.Visible = false;
        tray.Dispose();
        http.Dispose();
        base.ExitThreadCore();
    }
}
