using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WhiteboardBase.GraphicsUtils
{
    public static class GraphicsExtensions
    {
        /// <summary>Device-independent units per device pixel of the screen the visual is on (1 at 96 DPI, 0.5 at 192 DPI).</summary>
        public static double GetDpiFactor(this Visual visual)
        {
            return PresentationSource.FromVisual(visual)?.CompositionTarget?.TransformFromDevice.M11 ?? 1d;
        }

        /// <summary>A frozen WPF copy of a System.Drawing bitmap.</summary>
        public static BitmapSource ToBitmapSource(this System.Drawing.Bitmap bitmap)
        {
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Bmp);
                stream.Position = 0;
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }
    }
}
