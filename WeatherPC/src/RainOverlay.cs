using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Forms;
using Microsoft.Win32;
using WF = System.Windows.Forms;
using WM = System.Windows.Media;

namespace WeatherPC;

/// <summary>
/// Animates rain behind the desktop icons: a WPF layer is parented into Explorer's desktop window,
/// showing the still background image with a vector sim on top that drives drops, taskbar splashes,
/// ripples and lightning on a per-monitor layout with a uniform scale factor.
/// 
/// Backs off when desktop animations shouldn't run: on battery, a fullscreen app, or a locked PC.
/// </summary>
internal sealed class RainOverlay : IDisposable
{
    private Settings.RainAnimationSettings cfg;
    private string? category;
    private string? imagePath;
    private HwndSource? source;
    private Container? container;
    private RainLayer? layer;
    private RainSim? sim;
    private Rect hostRect;
    private bool running;
    private bool locked;
    private bool hidden;
    private bool failed;
    private nint insertAfter;
    private TimeSpan lastFrame;
    private readonly Stopwatch clock = new();
    private readonly WF.Timer watch = new() { Interval = 2000 };

    /// <summary>Hosts the render layer: child window of the desktop window, layered with alpha 255.</summary>
    private sealed class Container : NativeWindow
    {
        public Container(nint parent, int width, int height)
        {
            CreateHandle(new CreateParams
            {
                Caption = "SkyTale rain",
                Parent = parent,
                Width = width, Height = height,
                Style = unchecked((int)0x56000000),                    // WS_CHILD | WS_VISIBLE | WS_CLIPSIBLINGS | WS_CLIPCHILDREN
                ExStyle = unchecked((int)0x08080000),                  // WS_EX_NOACTIVATE | WS_EX_LAYERED
            });
            Desktop.SetLayeredWindowAttributes(Handle, 0, 255, 0x2);   // LWA_ALPHA
        }

        protected override void WndProc(ref WF.Message m)
        {
            // no background erase
            if (m.Msg == 0x0014) { m.Result = (IntPtr)1; return; }             // WM_ERASEBKGND
            base.WndProc(ref m);
        }
    }

    /// <summary>Full-size element holding one DrawingVisual that is redrawn each frame.</summary>
    private sealed class RainLayer : FrameworkElement
    {
        private readonly DrawingVisual visual = new();

        public RainLayer()
        {
            AddVisualChild(visual);
            IsHitTestVisible = false;
        }

        protected override int VisualChildrenCount => 1;
        protected override Visual GetVisualChild(int index) => visual;
        public DrawingContext Open() => visual.RenderOpen();
    }

    public RainOverlay(Settings.RainAnimationSettings cfg)
    {
        this.cfg = cfg;
        watch.Tick += (_, _) => Watch();
        SystemEvents.SessionSwitch += OnSessionSwitch;
    }

    public void Configure(Settings.RainAnimationSettings c)
    {
        cfg = c;
        if (!cfg.Enabled) Hide();
    }

    /// <summary>Show the animation for a category over a still background image; with the same image showing, only the rain style changes.</summary>
    public void Show(string category, string imagePath)
    {
        if (!cfg.Enabled) return;

        var swap = imagePath != this.imagePath;
        this.category = category;
        this.imagePath = imagePath;
        failed = false;
        if (source is null || swap) Build();
        else sim?.SetStyle(category);
        // Watch runs once right away so that a pause for a lock, fullscreen app or battery applies
        // before the first 2 s tick.
        watch.Start();
        Watch();
    }

    public void Hide()
    {
        category = imagePath = null;
        watch.Stop();
        Destroy();
    }

    /// <summary>Rebuild with the current image and category while showing.</summary>
    public void Rebuild()
    {
        if (source is not null) Build();
    }

    private void Build()
    {
        // Build always starts from nothing. Calling it again with the same image tears down the
        // old window, so nothing is left behind.
        Destroy();
        if (imagePath is null || category is null) return;

        try
        {
            var (host, anchor) = Desktop.FindHost();
            // A zero host means neither desktop window was found. Throwing sends this to the catch
            // below, which marks the overlay failed and leaves the still image in place.
            if (host == 0) throw new InvalidOperationException("ไม่พบหน้าต่าง desktop (Progman/WorkerW)");

            Desktop.GetWindowRect(host, out var r);
            hostRect = new Rect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);

            container = new Container(host, (int)hostRect.Width, (int)hostRect.Height);
            source = new HwndSource(new HwndSourceParameters("SkyTale rain")
            {
                ParentWindow = container.Handle,
                WindowStyle = unchecked((int)0x50000000),              // WS_CHILD | WS_VISIBLE
                ExtendedWindowStyle = 0x08000000,                      // WS_EX_NOACTIVATE
                PositionX = 0, PositionY = 0,
                Width = (int)hostRect.Width, Height = (int)hostRect.Height,
            });
            insertAfter = anchor;

            // per-monitor layout in this window's device pixels, left/top = this window's origin
            var screens = Screen.AllScreens.Select(s => new Rect(
                s.Bounds.X - hostRect.X, s.Bounds.Y - hostRect.Y, s.Bounds.Width, s.Bounds.Height)).ToList();

            // ฉากหลัง: the single still image, stretched to fill each monitor, black behind
            var root = new Canvas { Width = hostRect.Width, Height = hostRect.Height, Background = Brushes.Black };
            // The canvas is sized in device pixels. This transform cancels the DPI scaling so that
            // monitor rects taken from Screen line up one to one with the window's pixels.
            root.LayoutTransform = new MatrixTransform(source.CompositionTarget.TransformFromDevice);  // DIPs → device px
            var img = LoadImage(imagePath);
            foreach (var s in screens)
            {
                var image = new Image { Source = img, Stretch = WM.Stretch.Fill, Width = s.Width, Height = s.Height, ClipToBounds = true };
                Canvas.SetLeft(image, s.X);
                Canvas.SetTop(image, s.Y);
                root.Children.Add(image);
            }

            layer = new RainLayer { Width = hostRect.Width, Height = hostRect.Height };
            root.Children.Add(layer);
            source.RootVisual = root;
            FixWindow();

            sim = new RainSim(screens, category);
            sim.SetFloors(Desktop.TaskbarFloors(screens, hostRect));
            Log.Info($"เริ่มภาพเคลื่อนไหวฝน ({category}, {screens.Count} จอ, {(anchor != 0 ? "Progman" : "WorkerW")})");
            // running is false after Destroy, so Watch's Start() always (re)wires the render loop
            hidden = false;
            running = false;
            Watch();
        }
        catch (Exception e)
        {
            Log.Error("เริ่มภาพเคลื่อนไหวฝนไม่ได้ — ใช้รูปนิ่งแทน", e);
            failed = true;
            Destroy();
        }
    }

    /// <summary>Places the container right after the anchor window in z-order.</summary>
    private void FixWindow()
    {
        if (container is not null && insertAfter != 0)
            Desktop.SetWindowPos(container.Handle, insertAfter, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010);   // NOSIZE|NOMOVE|NOACTIVATE
    }

    private static BitmapImage LoadImage(string path)
    {
        // The file is opened with read, write and delete sharing so that the wallpaper file can
        // still be replaced while it is being read. OnLoad decodes everything before the stream is
        // closed at the end of this method.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        var bi = new BitmapImage();
        bi.BeginInit();
        bi.CacheOption = BitmapCacheOption.OnLoad;
        bi.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        bi.StreamSource = fs;
        bi.EndInit();
        // Frozen so that the one bitmap can be shared by every per-monitor Image.
        bi.Freeze();
        return bi;
    }

    private void Destroy()
    {
        Stop();
        if (source is not null)
        {
            try { source.Dispose(); }
            catch (Exception e) { Log.Error("ปิดหน้าต่างฝนไม่สำเร็จ", e); }
            source = null;
        }
        container?.DestroyHandle();
        container = null;
        layer = null;
        sim = null;
    }

    /// <summary>Periodic check: rebuilds after an Explorer restart and pauses or resumes for a lock, a fullscreen app or battery power.</summary>
    private void Watch()
    {
        // Nothing to watch while hidden or after a failed build. Failed stays set until the next
        // Show, so a broken desktop is not retried every 2 s.
        if (category is null || failed) return;

        // Explorer restarted: the host and the window's parent are gone — rebuild against the new one
        if (container is not null && !Desktop.IsWindow(container.Handle))
        {
            Log.Info("หน้าต่าง desktop ถูกสร้างใหม่ (Explorer รีสตาร์ท) — เริ่มภาพเคลื่อนไหวใหม่");
            source = null;
            container = null;
            Build();
            return;
        }
        if (source is null) return;

        var pause = locked ? "ล็อกเครื่อง"
            : Desktop.FullScreenAppRunning() ? "มีแอปเต็มจอ"
            : cfg.PauseOnBattery && SystemInformation.PowerStatus.PowerLineStatus == WF.PowerLineStatus.Offline ? "ใช้แบตเตอรี่"
            : null;

        if (pause is null)
        {
            // Hidden is only set together with a live container, so the container is non-null
            // whenever hidden is true here.
            if (hidden) { Desktop.ShowWindow(container!.Handle, 4 /*SW_SHOWNOACTIVATE*/); hidden = false; }
            // re-apply z-order periodically
            FixWindow();
            sim?.SetFloors(Desktop.TaskbarFloors(sim.Screens, hostRect));    // taskbar may have auto-hidden / moved
            Start();
        }
        else
        {
            Stop();
            if (!hidden) { Desktop.ShowWindow(container!.Handle, 0 /*SW_HIDE*/); hidden = true; Log.Info("พักภาพเคลื่อนไหวฝน: " + pause); }
        }
    }

    /// <summary>Hooks the per-frame render callback; OnRendering throttles frames by comparing against the last frame.</summary>
    private void Start()
    {
        if (running) return;
        running = true;
        clock.Restart();
        lastFrame = TimeSpan.Zero;
        CompositionTarget.Rendering += OnRendering;
    }

    private void Stop()
    {
        if (!running) return;
        running = false;
        CompositionTarget.Rendering -= OnRendering;
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        var now = clock.Elapsed;
        // Frames closer together than 90% of the target interval are skipped, and Fps is floored
        // at 10. Example: Fps 30 gives 33.3 ms, so a frame is drawn once at least 30 ms have
        // passed since the last one.
        if (now - lastFrame < TimeSpan.FromSeconds(1.0 / Math.Max(10, cfg.Fps)) * 0.9) return;
        // dt is capped at 0.1 s so that a long stall, such as the first frame after Start resets
        // lastFrame to zero, cannot throw drops far past their floor in one step.
        var dt = (float)Math.Min(0.1, (now - lastFrame).TotalSeconds);
        lastFrame = now;

        if (sim is null || layer is null) return;
        sim.Step(dt);
        using var dc = layer.Open();
        sim.Render(dc);
    }

    private void OnSessionSwitch(object? sender, SessionSwitchEventArgs e)
    {
        // Locked is only changed by these reasons; any other switch reason leaves it as it is and
        // just triggers a recheck.
        if (e.Reason is SessionSwitchReason.ConsoleDisconnect or SessionSwitchReason.RemoteDisconnect or SessionSwitchReason.SessionLock) locked = true;
        else if (e.Reason is SessionSwitchReason.ConsoleConnect or SessionSwitchReason.RemoteConnect or SessionSwitchReason.SessionUnlock) locked = false;
        Watch();
    }

    public void Dispose()
    {
        // Unsubscribe first, because SystemEvents is static and would otherwise keep this instance
        // alive and keep calling Watch after disposal.
        SystemEvents.SessionSwitch -= OnSessionSwitch;
        watch.Dispose();
        Destroy();
    }
}
