using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using OpenCvSharp;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services
{
    internal sealed class PictureBatchCropOptions
    {
        /// <summary>宽/高；0 表示按所选矩形框裁切。</summary>
        public double AspectWOverH { get; set; } = 1.0;
        public bool Ellipse { get; set; }
        /// <summary>保留区域中心，占图宽/高的百分比。</summary>
        public float CenterXPercent { get; set; } = 50f;
        public float CenterYPercent { get; set; } = 50f;
        /// <summary>电镜图：先去掉底部信息栏（按标定时记住的底栏比例）。</summary>
        public bool TrimSemFooter { get; set; }
    }

    /// <summary>
    /// 批量裁切选中图片：同一比例与中心位置（或同一矩形框），裁切后在原处替换为裁好的位图，点/像素比例不变。
    /// </summary>
    internal static class PictureBatchCropService
    {
        /// <param name="useTialCategory">电镜批量裁切：先去掉底部信息栏再裁切。</param>
        public static void RunDialog(Application app, bool useTialCategory)
        {
            if (app == null || app.ActiveWindow?.View?.Slide == null)
                throw new InvalidOperationException(UiLanguageStore.UiText("请先打开幻灯片。", "Open a slide first."));
            var pictures = ShapePictureHelper.CollectSelectedTargetPictures(app);
            if (pictures.Count == 0)
                throw new InvalidOperationException(UiLanguageStore.UiText("请先选中要裁切的图片。", "Select the pictures to crop first."));
            var frame = ShapePictureHelper.CollectSelectedShapes(app).FirstOrDefault(s => !ShapePictureHelper.IsPictureShape(s));

            var title = useTialCategory
                ? UiLanguageStore.UiText("电镜批量裁切", "SEM batch crop")
                : UiLanguageStore.UiText("批量裁切", "Batch crop");
            var opt = new PictureBatchCropOptions { TrimSemFooter = useTialCategory };
            bool preview;
            string modeLabel;
            using (var f = new UI.PictureBatchCropForm(title, pictures[0].Width / Math.Max(1e-3, pictures[0].Height), frame != null))
            {
                if (UI.OfficeModalHelper.ShowDialog(f) != DialogResult.OK)
                    return;
                opt.AspectWOverH = f.AspectWOverH;
                opt.Ellipse = f.Ellipse;
                preview = f.PreviewPosition;
                modeLabel = f.ModeLabel;
            }

            if (preview && !TryPreviewCenter(app, pictures, opt, modeLabel))
                return;

            Apply(app, pictures, opt.AspectWOverH > 0 ? null : frame, opt);
        }

        /// <summary>The WPF preview lets the user drag the kept area; its centre applies to every picture.</summary>
        private static bool TryPreviewCenter(Application app, IReadOnlyList<Shape> pictures, PictureBatchCropOptions opt, string modeLabel)
        {
            var win = new UI.Wpf.BatchCropPreviewWindow(pictures[0], opt.AspectWOverH, pictures.Count, modeLabel);
            if (UI.Wpf.WpfWindowHelper.ShowDialog(win, app, null) != true)
                return false;
            opt.CenterXPercent = win.CropCenterXPercent;
            opt.CenterYPercent = win.CropCenterYPercent;
            return true;
        }

        /// <summary>
        /// Crops each picture and returns the new shapes. With a frame, each picture keeps its overlap
        /// with the frame; a picture that does not overlap it is skipped.
        /// </summary>
        internal static List<Shape> Apply(Application app, IReadOnlyList<Shape> pictures, Shape frame, PictureBatchCropOptions opt)
        {
            var done = new List<Shape>();
            var errors = new List<string>();
            foreach (var pic in pictures.ToList())
            {
                try
                {
                    var cropped = TryCropOne(app, pic, frame, opt);
                    if (cropped != null)
                        done.Add(cropped);
                }
                catch (Exception ex)
                {
                    errors.Add((pic.Name ?? "?") + ": " + ex.Message);
                }
            }

            if (errors.Count > 0 && done.Count == 0)
                throw new InvalidOperationException(string.Join(Environment.NewLine, errors.Take(4)));
            return done;
        }

        private static Shape TryCropOne(Application app, Shape pic, Shape frame, PictureBatchCropOptions opt)
        {
            var tmpIn = Path.Combine(Path.GetTempPath(), "evneria-bcrop-in-" + Guid.NewGuid().ToString("N") + ".png");
            var tmpOut = Path.Combine(Path.GetTempPath(), "evneria-bcrop-out-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                ((dynamic)pic).Export(tmpIn, PpShapeFormat.ppShapeFormatPNG);
                Rect r;
                int srcW, srcH;
                using (var src = Cv2.ImRead(tmpIn, ImreadModes.Color))
                {
                    if (src.Empty())
                        return null;
                    srcW = src.Width;
                    srcH = src.Height;
                    // The SEM footer rows are taken off the bottom before the crop is placed.
                    int usableH = srcH - (opt.TrimSemFooter ? SemCalibrationCropStore.TryGetDefaultCropRowsForHeight(srcH, srcH / 2) ?? 0 : 0);
                    if (frame != null)
                    {
                        if (!PictureBatchCropOps.TryNormRectFromSlideBoxes(pic.Left, pic.Top, pic.Width, pic.Height,
                                frame.Left, frame.Top, frame.Width, frame.Height, out var norm))
                            return null;
                        r = PictureBatchCropOps.ClampRect(PictureBatchCropOps.ToPixelRect(norm, srcW, srcH), srcW, usableH);
                    }
                    else
                    {
                        r = PictureBatchCropOps.CropRectForAspect(srcW, usableH, opt.AspectWOverH,
                            opt.CenterXPercent / 100.0, opt.CenterYPercent / 100.0);
                    }

                    using (var outMat = opt.Ellipse ? PictureBatchCropOps.CropWithEllipseAlpha(src, r) : PictureBatchCropOps.CropBgr(src, r))
                        Cv2.ImWrite(tmpOut, outMat);
                }

                // The kept part stays where it was on the slide, at the same points per pixel.
                float kx = pic.Width / srcW, ky = pic.Height / srcH;
                float left = pic.Left + r.X * kx, top = pic.Top + r.Y * ky, w = r.Width * kx, h = r.Height * ky;
                var tags = Enumerable.Range(1, pic.Tags.Count).Select(i => Tuple.Create(pic.Tags.Name(i), pic.Tags.Value(i))).ToList();
                var np = PictureReplaceService.ReplacePictureKeepingLayout(app, pic, tmpOut);
                np.LockAspectRatio = Microsoft.Office.Core.MsoTriState.msoFalse;
                np.Left = left;
                np.Top = top;
                np.Width = w;
                np.Height = h;
                np.LockAspectRatio = Microsoft.Office.Core.MsoTriState.msoTrue;
                // Tags the replacement did not set itself (calibration, labels, vault origin) carry over.
                foreach (var t in tags.Where(t => !string.IsNullOrEmpty(t.Item1) && string.IsNullOrEmpty(np.Tags[t.Item1])))
                    np.Tags.Add(t.Item1, t.Item2 ?? string.Empty);
                QuickScaleBarService.SyncQuickScaleBarsToPictures(ShapePictureHelper.TryGetSlideFromShape(np));
                return np;
            }
            finally
            {
                try { File.Delete(tmpIn); } catch { }
                try { File.Delete(tmpOut); } catch { }
            }
        }
    }
}
