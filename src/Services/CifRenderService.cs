using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Cif;
using EVNERIA.UI.Wpf;

namespace EVNERIA.Services
{
    /// <summary>晶体结构（CIF 等）渲染窗口入口，以及渲染结果写入幻灯片 / PNG。</summary>
    internal static class CifRenderService
    {
        /// <summary>
        /// 72 points per inch divided by 2.54 cm per inch.
        /// </summary>
        private const float PointsPerCm = 28.346457f;

        internal static void RunWithWindow(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            if (app == null)
                throw new InvalidOperationException("未能获取 PowerPoint 应用程序实例。");
            var window = new CifRenderWindow(app, CifRenderOptionsStore.LoadOrDefault());
            WpfWindowHelper.ShowDialog(window, app);
        }

        /// <summary>Builds the ball-and-stick model on the current slide as one undo step and selects it.</summary>
        internal static Microsoft.Office.Interop.PowerPoint.Shape InsertBallStickModel(
            Microsoft.Office.Interop.PowerPoint.Application app,
            CrystalStructure structure,
            CifRenderOptions options,
            Vector3D lookDirection,
            Vector3D upDirection,
            float widthCm,
            bool faceOnPlanarScene)
        {
            Slide slide = RequireSlide(app);
            // A new undo entry is started before any change, so the whole insert undoes in one
            // step.
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            Microsoft.Office.Interop.PowerPoint.Shape shape = BallStickPptBuilder.Insert(
                slide, structure, options, lookDirection, upDirection, widthCm, faceOnPlanarScene);
            // A failed selection is ignored. The shape is still returned.
            try { shape?.Select(); } catch { }
            return shape;
        }

        /// <summary>Inserts the image as a picture widthCm wide, centred on the current slide.</summary>
        internal static Microsoft.Office.Interop.PowerPoint.Shape InsertRenderedImage(
            Microsoft.Office.Interop.PowerPoint.Application app,
            BitmapSource image,
            float widthCm)
        {
            if (image == null)
                throw new ArgumentNullException(nameof(image));
            Slide slide = RequireSlide(app);
            // A fresh GUID name per call, so repeated inserts never share a temp file.
            string path = Path.Combine(Path.GetTempPath(), "evneria-render-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                SaveBitmap(image, path);
                // The width is at least 0.5 cm. For example, 10 cm gives 283.46 pt.
                float w = Math.Max(0.5f, widthCm) * PointsPerCm;
                // The height keeps the pixel aspect ratio: 1200×800 px at 283.46 pt wide gives
                // 188.98 pt. Max(1, …) avoids dividing by zero.
                float h = w * image.PixelHeight / Math.Max(1, image.PixelWidth);
                var pres = (Presentation)slide.Parent;
                // The picture is centred. Left or top goes negative when the picture is larger
                // than the slide.
                float left = (pres.PageSetup.SlideWidth - w) * 0.5f;
                float top = (pres.PageSetup.SlideHeight - h) * 0.5f;
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
                Microsoft.Office.Interop.PowerPoint.Shape pic = slide.Shapes.AddPicture(
                    path, Microsoft.Office.Core.MsoTriState.msoFalse, Microsoft.Office.Core.MsoTriState.msoTrue, left, top, w, h);
                try { pic.Select(); } catch { }
                return pic;
            }
            finally
            {
                // A failed delete is ignored and leaves the file in the temp folder.
                try { File.Delete(path); } catch { }
            }
        }

        /// <summary>Renders the viewport at width × height pixels, over the background colour unless it is transparent.</summary>
        internal static BitmapSource RenderViewport(Visual viewport, int width, int height, CifRenderOptions options)
        {
            if (viewport == null)
                throw new ArgumentNullException(nameof(viewport));
            // Each size is kept at least 1 px because RenderTargetBitmap rejects zero.
            width = Math.Max(1, width);
            height = Math.Max(1, height);
            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                var rect = new Rect(0, 0, width, height);
                // With null options no background is drawn, so uncovered areas stay transparent.
                if (options != null && !options.TransparentBackground)
                {
                    Color bg = ElementPalette.ParseHex(options.BackgroundColorHex, Colors.White);
                    dc.DrawRectangle(new SolidColorBrush(bg), null, rect);
                }

                // Uniform stretch keeps the viewport's aspect ratio. Any letterbox margins show
                // the background or transparency.
                dc.DrawRectangle(new VisualBrush(viewport) { Stretch = Stretch.Uniform }, null, rect);
            }

            // At 96 DPI, one pixel equals one device-independent unit, so the rectangle above maps
            // to pixels one-to-one.
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            // Freezing makes the bitmap immutable and usable from other threads.
            bitmap.Freeze();
            return bitmap;
        }

        internal static void SaveBitmap(BitmapSource bitmap, string path)
        {
            if (bitmap == null)
                throw new ArgumentNullException(nameof(bitmap));
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // FileMode.Create overwrites any existing file at the path.
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
                encoder.Save(fs);
        }

        private static Slide RequireSlide(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            // A null app, window or view, or a view not showing a slide, all end in the same
            // message.
            Slide slide = app?.ActiveWindow?.View?.Slide as Slide;
            if (slide == null)
                throw new InvalidOperationException("请先打开幻灯片。");
            return slide;
        }
    }
}
