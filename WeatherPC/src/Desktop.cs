/*
 * Wraps user32 calls that find Explorer's desktop windows for the rain layer, detect a full-screen
 * foreground app, and work out where rain lands above each taskbar. FindHost picks the parent
 * window and an anchor to sit under. TaskbarFloors converts taskbar rectangles into the host's
 * coordinates. The public imports let callers place and show the layer.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace WeatherPC;

/// <summary>หน้าต่างของ Explorer ที่ชั้นฝนต้องใช้ (user32)</summary>
static class Desktop
{
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// หน้าต่างที่จะฝากชั้นฝนไว้: desktop ใหม่ = Progman (anchor = icon view ให้ฝนอยู่ใต้ไอคอน),
    /// แบบเดิม = WorkerW หลังตัวที่ถือ icon view (anchor 0); หาไม่เจอ = (0, 0)
    /// </summary>
    public static (nint host, nint anchor) FindHost()
    {
        var progman = FindWindow("Progman", null);
        // Without Progman there is no host. The message sent next waits at most one second, so a
        // hung Explorer cannot block the call, and its reply is ignored.
        if (progman == 0) return (0, 0);
        // ขอให้ Progman สร้างหน้าต่าง wallpaper (WorkerW)
        SendMessageTimeout(progman, 0x052C, 0, 0, 0, 1000, out _);

        var view = FindWindowEx(progman, 0, "SHELLDLL_DefView", null);
        // When Progman holds both the icon view and a WorkerW child, Progman is the host and the
        // icon view becomes the anchor.
        if (view != 0 && FindWindowEx(progman, 0, "WorkerW", null) != 0) return (progman, view);

        nint host = 0;
        // Otherwise this finds the top-level window that holds SHELLDLL_DefView and takes the next
        // WorkerW after it in z-order; returning false stops the enumeration. If nothing matches,
        // host stays 0.
        EnumWindows((top, _) =>
        {
            if (FindWindowEx(top, 0, "SHELLDLL_DefView", null) == 0) return true;
            host = FindWindowEx(0, top, "WorkerW", null);
            return false;
        }, 0);
        return (host, 0);
    }

    /// <summary>หน้าต่างหน้าสุดเป็นของแอป (ไม่ใช่ desktop/taskbar) และเต็มจอของมัน</summary>
    public static bool FullScreenAppRunning()
    {
        var fg = GetForegroundWindow();
        if (fg == 0 || !GetWindowRect(fg, out var r)) return false;
        var cls = new StringBuilder(64);
        GetClassName(fg, cls, cls.Capacity);
        // Desktop and taskbar windows can cover a whole screen, so they never count as a
        // full-screen app.
        if (cls.ToString() is "Progman" or "WorkerW" or "Shell_TrayWnd" or "Shell_SecondaryTrayWnd") return false;
        var m = Screen.FromHandle(fg).Bounds;
        // The window must reach or pass its own monitor's edge on all four sides.
        return r.Left <= m.Left && r.Top <= m.Top && r.Right >= m.Right && r.Bottom >= m.Bottom;
    }

    /// <summary>พื้นที่ฝนตกถึงของแต่ละจอ (พิกัดของ host): ขอบบนของ taskbar ที่อยู่ด้านล่างจอ ไม่งั้นขอบล่างจอ</summary>
    public static Floor[] TaskbarFloors(IReadOnlyList<Rect> screens, Rect hostRect)
    {
        // Only visible taskbars count, and their rectangles are shifted by the host's origin so
        // they compare with the host-relative screen rectangles.
        var bars = new List<Rect>();
        foreach (var cls in new[] { "Shell_TrayWnd", "Shell_SecondaryTrayWnd" })
            for (var w = FindWindowEx(0, 0, cls, null); w != 0; w = FindWindowEx(0, w, cls, null))
                if (IsWindowVisible(w) && GetWindowRect(w, out var r))
                    bars.Add(new Rect(r.Left - hostRect.X, r.Top - hostRect.Y, r.Right - r.Left, r.Bottom - r.Top));

        return screens.Select(s =>
        {
            // A bar counts for a screen if it overlaps it horizontally, reaches within 1 pixel of
            // its bottom and starts below mid-height. Example: on a 1080-high screen at y 0, a bar
            // with Top 1032 and Bottom 1080 gives Floor(1032, true). Side or top taskbars fall
            // through to the screen bottom.
            foreach (var b in bars)
                if (b.Left < s.Right && b.Right > s.Left && b.Bottom >= s.Bottom - 1 && b.Top > s.Top + s.Height / 2)
                    return new Floor(b.Top, true);
            return new Floor(s.Bottom, false);
        }).ToArray();
    }

    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint FindWindow(string cls, string? title);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint FindWindowEx(nint parent, nint after, string cls, string? title);
    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc proc, nint lParam);
    [DllImport("user32.dll")]
    private static extern nint SendMessageTimeout(nint hwnd, uint msg, nint wParam, nint lParam, uint flags, uint timeout, out nint result);
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hwnd, StringBuilder name, int max);
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(nint hwnd, out RECT rect);
    [DllImport("user32.dll")]
    public static extern bool SetLayeredWindowAttributes(nint hwnd, uint key, byte alpha, uint flags);
    [DllImport("user32.dll")]
    public static extern bool SetWindowPos(nint hwnd, nint insertAfter, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")]
    public static extern bool IsWindow(nint hwnd);
    [DllImport("user32.dll")]
    public static extern bool ShowWindow(nint hwnd, int cmd);
}
