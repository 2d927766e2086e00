// Stand-in for HelixToolkit.Wpf.Viewport3DHelper: renders a Viewport3D off screen into a bitmap.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace HelixToolkit.Wpf
{
    public static class Viewport3DHelper
    {
        /// <summary>Renders the view at width x height, with m times as many pixels on each side, over the background.</summary>
        public static BitmapSource RenderBitmap(Viewport3D view, double width, double height, Brush background, int m = 1)
        {
            m = System.Math.Max(1, m);
            view.Measure(new Size(width, height));
            view.Arrange(new Rect(0, 0, width, height));
            view.UpdateLayout();
            var bitmap = new RenderTargetBitmap((int)(width * m), (int)(height * m), 96.0 * m, 96.0 * m, PixelFormats.Pbgra32);
            if (background != null)
            {
                var backdrop = new DrawingVisual();
                using (DrawingContext dc = backdrop.RenderOpen())
                    dc.DrawRectangle(background, null, new Rect(0, 0, width, height));
                bitmap.Render(backdrop);
            }
            bitmap.Render(view);
            return bitmap;
        }
    }
}
