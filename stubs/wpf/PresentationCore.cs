// WPF stand-in: PresentationCore. Mono has no WPF; this declares only the types and members that
// the program references (Mono resolves them when it compiles RainOverlay's and RainSim's
// methods). Every member throws PlatformNotSupportedException, so RainOverlay falls back to the
// still picture. Found at run time through MONO_PATH; the product builds against the real WPF.
using System;
using System.IO;
using System.Reflection;
using System.Windows.Media;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows
{
    /// <summary>
    /// These are write-only and throw here; in WPF, IsHitTestVisible and ClipToBounds can also be
    /// read, and setting them just stores the value.
    /// </summary>
    public class UIElement : Visual
    {
        public bool IsHitTestVisible { set { throw Wpf.None(); } }
        public bool ClipToBounds { set { throw Wpf.None(); } }
    }

    public abstract class PresentationSource
    {
        public Visual RootVisual { set { throw Wpf.None(); } }
    }

    static class Wpf
    {
        public static Exception None() { return new PlatformNotSupportedException("WPF is not available here"); }
    }
}

namespace System.Windows.Interop
{
    public struct HwndSourceParameters
    {
        public HwndSourceParameters(string name) { throw Wpf.None(); }
        public IntPtr ParentWindow { set { throw Wpf.None(); } }
        public int WindowStyle { set { throw Wpf.None(); } }
        public int ExtendedWindowStyle { set { throw Wpf.None(); } }
        public int PositionX { set { throw Wpf.None(); } }
        public int PositionY { set { throw Wpf.None(); } }
        public int Width { set { throw Wpf.None(); } }
        public int Height { set { throw Wpf.None(); } }
    }

    public class HwndSource : PresentationSource, IDisposable
    {
        public HwndSource(HwndSourceParameters parameters) { throw Wpf.None(); }
        public HwndTarget CompositionTarget { get { throw Wpf.None(); } }
        public void Dispose() { throw Wpf.None(); }
    }

    public class HwndTarget : CompositionTarget { }
}

namespace System.Windows.Media
{
    /// <summary>
    /// Concrete here and with no base class; WPF's Visual is abstract and derives from
    /// DependencyObject.
    /// </summary>
    public class Visual
    {
        protected void AddVisualChild(Visual child) { throw Wpf.None(); }
    }

    public class DrawingVisual : Visual
    {
        public DrawingContext RenderOpen() { throw Wpf.None(); }
    }

    public abstract class DrawingContext : IDisposable
    {
        public void DrawEllipse(Brush brush, Pen pen, Point center, double radiusX, double radiusY) { throw Wpf.None(); }
        public void DrawGeometry(Brush brush, Pen pen, Geometry geometry) { throw Wpf.None(); }
        public void DrawLine(Pen pen, Point point0, Point point1) { throw Wpf.None(); }
        public void DrawRectangle(Brush brush, Pen pen, Rect rectangle) { throw Wpf.None(); }
        public void Dispose() { throw Wpf.None(); }
    }

    public abstract class CompositionTarget
    {
        public Matrix TransformFromDevice { get { throw Wpf.None(); } }
        public static event EventHandler Rendering { add { throw Wpf.None(); } remove { throw Wpf.None(); } }
    }

    /// <summary>
    /// Reading R, G or B, or calling FromRgb or FromArgb, throws here; in WPF, Color is a plain
    /// value type whose channels can be read and set.
    /// </summary>
    public struct Color
    {
        public byte R { get { throw Wpf.None(); } }
        public byte G { get { throw Wpf.None(); } }
        public byte B { get { throw Wpf.None(); } }
        public static Color FromRgb(byte r, byte g, byte b) { throw Wpf.None(); }
        public static Color FromArgb(byte a, byte r, byte g, byte b) { throw Wpf.None(); }
    }

    public abstract class Brush { }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color) { throw Wpf.None(); }
    }

    public static class Brushes
    {
        public static SolidColorBrush Black { get { throw Wpf.None(); } }
    }

    public enum PenLineCap { Flat, Square, Round, Triangle }
    public enum PenLineJoin { Miter, Bevel, Round }
    public enum Stretch { None, Fill, Uniform, UniformToFill }

    public sealed class Pen
    {
        public Pen(Brush brush, double thickness) { throw Wpf.None(); }
        public PenLineCap StartLineCap { set { throw Wpf.None(); } }
        public PenLineCap EndLineCap { set { throw Wpf.None(); } }
        public PenLineJoin LineJoin { set { throw Wpf.None(); } }
    }

    public abstract class Geometry { }

    public sealed class StreamGeometry : Geometry
    {
        public StreamGeometryContext Open() { throw Wpf.None(); }
    }

    public abstract class StreamGeometryContext : IDisposable
    {
        public void BeginFigure(Point startPoint, bool isFilled, bool isClosed) { throw Wpf.None(); }
        public void LineTo(Point point, bool isStroked, bool isSmoothJoin) { throw Wpf.None(); }
        public void Dispose() { throw Wpf.None(); }
    }

    public abstract class Transform { }

    public sealed class MatrixTransform : Transform
    {
        public MatrixTransform(Matrix matrix) { throw Wpf.None(); }
    }

    public abstract class ImageSource { }
}

namespace System.Windows.Media.Imaging
{
    public enum BitmapCacheOption { Default, OnDemand, OnLoad, None }
    [Flags] public enum BitmapCreateOptions { None = 0, PreservePixelFormat = 1, DelayCreation = 2, IgnoreColorProfile = 4, IgnoreImageCache = 8 }

    public sealed class BitmapImage : ImageSource
    {
        public BitmapImage() { throw Wpf.None(); }
        public BitmapCacheOption CacheOption { set { throw Wpf.None(); } }
        public BitmapCreateOptions CreateOptions { set { throw Wpf.None(); } }
        public Stream StreamSource { set { throw Wpf.None(); } }
        public void BeginInit() { throw Wpf.None(); }
        public void EndInit() { throw Wpf.None(); }
    }
}
