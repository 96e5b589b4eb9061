/*
 * Renders the program's own pictures for every category and variant at the primary screen's size
 * into the image library. Plan decides which files are due and must run before RunAsync. RunAsync
 * renders those files on a worker thread, records size and style version in AppState, saves it and
 * raises Finished with the paths written. EnsureAsync can render one empty category early and
 * strike that job from the plan.
 */
using WeatherPC.Art;

namespace WeatherPC;

/// <summary>
/// รูปของโปรแกรมเอง (WeatherArt) ทุกหมวด × DefaultVariants ที่ขนาดจอ
/// วาดใหม่ทั้งหมดเมื่อขนาดจอหรือ StyleVersion เปลี่ยน ไม่งั้นวาดเฉพาะที่ขาด
/// </summary>
sealed class DefaultArt(ImageLibrary library, AppState state, Action saveState)
{
    private List<(string Category, int Variant, string Path)> due = [];
    private System.Drawing.Size size;

    /// <summary>รูปที่วาดเสร็จ (path) — ให้ตั้ง wallpaper ใหม่ถ้าเป็นรูปที่จอใช้อยู่</summary>
    public event Action<IReadOnlyCollection<string>>? Finished;

    public bool Plan()
    {
        size = Screen.PrimaryScreen!.Bounds.Size;
        // A change of screen size or style version redoes every file; otherwise only missing files
        // are listed.
        var redo = state.ArtWidth != size.Width || state.ArtHeight != size.Height || state.ArtVersion != WeatherArt.StyleVersion;
        due = (from c in WeatherArt.Categories
               from v in Enumerable.Range(1, WeatherArt.DefaultVariants)
               let path = FilePath(c, v)
               where redo || !File.Exists(path)
               select (c, v, path)).ToList();
        return due.Count > 0;
    }

    public async Task RunAsync()
    {
        // Takes the planned list and empties the field, so a second RunAsync without a new Plan
        // renders nothing.
        var (jobs, w, h) = (due, size.Width, size.Height);
        due = [];
        Log.Info($"เริ่มวาดรูปของโปรแกรม {jobs.Count} รูป ({w}×{h})");
        // Render logs and returns false on failure, so a failed picture is left out of Finished's
        // list, while the state below is still updated.
        var written = await Task.Run(() => jobs.Where(j => Render(j.Category, j.Variant, w, h)).Select(j => j.Path).ToList());
        state.ArtWidth = w;
        state.ArtHeight = h;
        state.ArtVersion = WeatherArt.StyleVersion;
        saveState();
        Log.Info($"วาดรูปของโปรแกรมเสร็จ {written.Count}/{jobs.Count} รูป");
        Finished?.Invoke(written);
    }

    /// <summary>หมวดที่ยังไม่มีรูปเลย → วาดแบบที่ 1 เดี๋ยวนี้ ให้การอัปเดตแรกมีรูปใช้</summary>
    public async Task EnsureAsync(string category)
    {
        if (library.Pictures(category).Count > 0) return;
        var s = Screen.PrimaryScreen!.Bounds.Size;
        // วาดแล้วที่ขนาดเดียวกับแผน — ไม่ต้องวาดซ้ำในรอบใหญ่
        if (await Task.Run(() => Render(category, 1, s.Width, s.Height)) && s == size)
            due.RemoveAll(d => d.Category == category && d.Variant == 1);
    }

    private string FilePath(string category, int variant) =>
        Path.Combine(library.Root, category, WeatherArt.FileName(category, variant));

    private bool Render(string category, int variant, int width, int height)
    {
        var path = FilePath(category, variant);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            WeatherArt.RenderJpeg(category, variant, width, height, path);
            return true;
        }
        catch (Exception e)
        {
            Log.Error($"วาดรูป {Path.GetFileName(path)} ไม่สำเร็จ", e);
            return false;
        }
    }
}
