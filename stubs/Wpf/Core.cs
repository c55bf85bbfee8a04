// Stand-in for WPF (PresentationFramework, PresentationCore, WindowsFormsIntegration) under Mono, where WPF can't be
// had: the PresentationCore part (elements, routed events, media), plain in-memory; nothing is drawn.

namespace System.Windows
{
    public enum Visibility
    {
        Visible,
        Hidden,
        Collapsed
    }

    public enum TextWrapping
    {
        WrapWithOverflow,
        NoWrap,
        Wrap
    }

    public class RoutedEventArgs : EventArgs
    {
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    /// <summary>An element of a WPF tree.</summary>
    public class UIElement
    {
        public bool IsEnabled { get; set; } = true;
        public Visibility Visibility { get; set; } = Visibility.Visible;
    }
}

namespace System.Windows.Input
{
    public class MouseButtonEventArgs : RoutedEventArgs
    {
    }

    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);
}

namespace System.Windows.Media
{
    // Named by the add-in (CommentController's using aliases); none of their members is used.
    public abstract class Brush
    {
    }

    public sealed class SolidColorBrush : Brush
    {
    }

    public static class Brushes
    {
    }

    public struct Color
    {
    }

    public static class Colors
    {
    }
}
