// WPF stand-in: PresentationFramework (see PresentationCore.cs). Declares only what the program
// references; every member throws PlatformNotSupportedException.
using System;
using System.Reflection;
using System.Windows.Media;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows
{
    public class FrameworkElement : UIElement
    {
        /// <summary>
        /// Write-only and throwing here; WPF's Width and Height also have getters.
        /// </summary>
        public double Width { set { throw None(); } }
        public double Height { set { throw None(); } }
        public Transform LayoutTransform { set { throw None(); } }

        internal static Exception None() { return new PlatformNotSupportedException("WPF is not available here"); }
    }
}

namespace System.Windows.Controls
{
    public class UIElementCollection
    {
        public int Add(UIElement element) { throw FrameworkElement.None(); }
    }

    public abstract class Panel : FrameworkElement
    {
        public Brush Background { set { throw None(); } }
        public UIElementCollection Children { get { throw None(); } }
    }

    public class Canvas : Panel
    {
        public static void SetLeft(UIElement element, double length) { throw None(); }
        public static void SetTop(UIElement element, double length) { throw None(); }
    }

    public class Image : FrameworkElement
    {
        public ImageSource Source { set { throw None(); } }
        public Stretch Stretch { set { throw None(); } }
    }
}
