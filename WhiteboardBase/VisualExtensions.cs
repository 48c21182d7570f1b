using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WhiteboardBase
{
    public static class VisualExtensions
    {
        /// <summary>
        /// The first descendant of type <typeparamref name="T"/> (named <paramref name="name"/>
        /// when one is given), searched breadth first no deeper than <paramref name="maxDepth"/>.
        /// </summary>
        public static T FindRecursiveChild<T>(this DependencyObject parent, string name = null, int maxDepth = int.MaxValue) where T : DependencyObject
        {
            var level = new System.Collections.Generic.List<DependencyObject> { parent };
            for (int depth = 0; depth < maxDepth && level.Count > 0; depth++)
            {
                var next = new System.Collections.Generic.List<DependencyObject>();
                foreach (var element in level)
                {
                    for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
                    {
                        var child = VisualTreeHelper.GetChild(element, i);
                        if (child is T found && (name == null || (child as FrameworkElement)?.Name == name))
                            return found;
                        next.Add(child);
                    }
                }
                level = next;
            }
            return null;
        }

        public static T FindRecursiveChildByName<T>(this DependencyObject parent, string name, int maxDepth = int.MaxValue) where T : DependencyObject
        {
            return parent.FindRecursiveChild<T>(name, maxDepth);
        }

        /// <summary>The bounds of the element in the coordinates of <paramref name="relativeTo"/>.</summary>
        public static Rect GetBounds(this FrameworkElement element, Visual relativeTo)
        {
            return element.TransformToVisual(relativeTo).TransformBounds(new Rect(element.RenderSize));
        }

        public static Point Center(this Rect rect)
        {
            return new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
        }

        /// <summary>Whether the point, in the element's coordinates, is over a visible part of it.</summary>
        public static bool IsPointOverElement(this UIElement element, Point point)
        {
            return element.IsVisible && VisualTreeHelper.HitTest(element, point) != null;
        }

        /// <summary>Takes the element out of its parent.</summary>
        public static void Unload(this FrameworkElement element)
        {
            switch (element.Parent)
            {
                case Panel panel:
                    panel.Children.Remove(element);
                    break;
                case ContentControl control:
                    control.Content = null;
                    break;
                case Decorator decorator:
                    decorator.Child = null;
                    break;
            }
        }

        public static void ScrollToTop(this ItemsControl control)
        {
            control.FindRecursiveChild<ScrollViewer>()?.ScrollToTop();
        }

        public static double LeftRight(this Thickness thickness) => thickness.Left + thickness.Right;

        public static double TopBottom(this Thickness thickness) => thickness.Top + thickness.Bottom;
    }

    public static class ImageUtils
    {
        /// <summary>
        /// <paramref name="size"/> scaled, keeping its proportions, to fit in <paramref name="bounds"/>;
        /// a smaller size is enlarged only when <paramref name="canEnlarge"/> is set.
        /// </summary>
        public static Size TransformSize(this Size size, Size bounds, bool canEnlarge)
        {
            if (size.Width <= 0 || size.Height <= 0)
                return new Size(0, 0);
            double scale = Math.Min(bounds.Width / size.Width, bounds.Height / size.Height);
            if (!canEnlarge)
                scale = Math.Min(scale, 1d);
            return new Size(size.Width * scale, size.Height * scale);
        }

        /// <summary>The image at <paramref name="uri"/>, read whole.</summary>
        public static Task<BitmapImage> GetBitmapImageFromUriAsync(Uri uri)
        {
            return Task.Run(() =>
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = uri;
                image.EndInit();
                image.Freeze();
                return image;
            });
        }
    }
}
