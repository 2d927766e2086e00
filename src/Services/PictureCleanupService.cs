/*
 * Trims near-black margins from selected slide pictures and resets picture crops, using the
 * PowerPoint interop object model and OpenCV. For each picture, trimming exports it to a temporary
 * PNG and scans the blurred grayscale edges inward for dark, uniform rows and columns. It writes
 * the kept region to a second PNG, deletes the original shape and inserts the cropped image where
 * it was. The position, size, name, z-order and tags are captured before deletion and reapplied
 * afterwards, and slide references to the old shape Id are pointed at the new one. Both public
 * commands end by resyncing scale bars on the active slide.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using OpenCvSharp;

namespace EVNERIA.Services
{
    /// <summary>
    /// 全页拼接图「去黑边」：仅裁掉四周近似纯黑（或深灰）的留白，按 **内部画布比例** 放回原占位矩形（避免 Crop 被规范后出现“缩放没了/四周白边”）。
    /// </summary>
    internal static class PictureCleanupService
    {
        /// <summary>
        /// Each edge scan may move at most this fraction into the image, so a mostly dark picture
        /// keeps its middle.
        /// </summary>
        private const float MaxEdgeScanFraction = 0.45f;
        /// <summary>
        /// Smallest width or height in pixels that a trimmed region may keep; smaller results are
        /// treated as "nothing to trim".
        /// </summary>
        private const int MinRemainSidePx = 32;

        /// <summary>
        /// Returns how many pictures were actually replaced. Pictures that are skipped or that
        /// throw do not count.
        /// </summary>
        internal static int TrimDarkUniformBordersForSelection(Microsoft.Office.Interop.PowerPoint.Application? app)
        {
            if (app == null || app.ActiveWindow?.View?.Slide == null)
            {
                throw new InvalidOperationException("请先打开幻灯片。");
            }

            var slide = (Slide)app.ActiveWindow.View.Slide;
            var targets = ShapePictureHelper.CollectSelectedTargetPictures(app);
            if (targets.Count == 0)
            {
                throw new InvalidOperationException("请先选中要去黑边的图片。");
            }

            var n = 0;
            var errors = new List<string>();
            // Iterates over a copy of the collected list, because each successful trim deletes the
            // shape it came from.
            foreach (var pic in targets.ToList())
            {
                try
                {
                    if (TryTrimOnePicture(slide, pic))
                    {
                        n++;
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one picture is recorded and the loop moves on to the rest of
                    // the selection.
                    errors.Add((pic.Name ?? "?") + ": " + ex.Message);
                }
            }

            // Runs once after the loop, whether or not any picture changed.
            QuickScaleBarService.SyncQuickScaleBarsToPictures(slide);

            // Errors are raised only when nothing succeeded, showing at most the first four
            // messages. With partial success they are dropped and the count is returned.
            if (errors.Count > 0 && n == 0)
            {
                throw new InvalidOperationException(string.Join(Environment.NewLine, errors.Take(4)));
            }

            return n;
        }

        /// <summary>无损还原 Crop：不触碰位图，仅把四边裁剪量归零。</summary>
        internal static int ResetCropForSelection(Microsoft.Office.Interop.PowerPoint.Application? app)
        {
            if (app == null || app.ActiveWindow?.View?.Slide == null)
            {
                throw new InvalidOperationException("请先打开幻灯片。");
            }

            var slide = (Slide)app.ActiveWindow.View.Slide;
            var targets = ShapePictureHelper.CollectSelectedTargetPictures(app);
            if (targets.Count == 0)
            {
                throw new InvalidOperationException("请先选中要重置裁剪的图片。");
            }

            foreach (var pic in targets)
            {
                // Shapes whose crop cannot be set are skipped silently. The returned count is the
                // selection size, not the number actually reset.
                TryResetCrop(pic);
            }

            QuickScaleBarService.SyncQuickScaleBarsToPictures(slide);
            return targets.Count;
        }

        internal static void ShowWatermarkDisclaimer(IWin32Window? owner)
        {
            MessageBox.Show(
                owner,
                UiLanguageStore.UiText(
                    "幻灯片嵌入图上的半透明、彩色叠印水印没有通用自动去除算法。\n" +
                    "建议在 Photoshop / GIMP 等软件处理，或使用蒙版/局部覆盖。\n" +
                    "「去黑边」仅针对四周近似纯黑的留白或扫描暗边带。",
                    "Semi-transparent or colored watermark removal is not reliably automatable.\n" +
                    "Use an external editor or an overlay mask.\n" +
                    "«Trim borders» handles near-black margins only."),
                UiLanguageStore.UiText("FireLorvara · 与水印", "FireLorvara · Watermark"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Returns false without touching the slide when the shape is not a picture, cannot be read
        /// back, or has too little dark margin to be worth replacing.
        /// </summary>
        private static bool TryTrimOnePicture(Slide slide, Microsoft.Office.Interop.PowerPoint.Shape pic)
        {
            if (!ShapePictureHelper.IsPictureShape(pic))
            {
                return false;
            }

            // GUID names keep concurrent or repeated runs from colliding. The finally block
            // removes both files on every exit path.
            var tmpIn = Path.Combine(Path.GetTempPath(), "evneria_trim_in_" + Guid.NewGuid().ToString("N") + ".png");
            var tmpOut = Path.Combine(Path.GetTempPath(), "evneria_trim_out_" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                ((dynamic)pic).Export(tmpIn, PpShapeFormat.ppShapeFormatPNG);
                Rect roi;
                using (var srcMat = Cv2.ImRead(tmpIn, ImreadModes.Color))
                {
                    if (srcMat.Empty())
                    {
                        return false;
                    }

                    roi = ComputeInnerRectRemoveDarkMargins(srcMat);
                    // The width or height must stay above 32 px. A fallback full-size rectangle
                    // from the scan is caught by the next check instead.
                    if (roi.Width <= MinRemainSidePx || roi.Height <= MinRemainSidePx)
                    {
                        return false;
                    }

                    if (roi.Width == srcMat.Cols && roi.Height == srcMat.Rows)
                    {
                        return false;
                    }

                    // Trimming happens only if at least one side loses more than 15%. For a
                    // 1000×800 image, wn=850 and hn=680, so a 900×700 region is skipped while
                    // 800×700 is trimmed.
                    var areaKeepMinRatio = 0.85;
                    var wn = (int)Math.Floor(srcMat.Cols * areaKeepMinRatio);
                    var hn = (int)Math.Floor(srcMat.Rows * areaKeepMinRatio);
                    if (roi.Width >= wn && roi.Height >= hn)
                    {
                        return false;
                    }

                    // The Mat built on the ROI views the source pixels, so it is written out
                    // before the source Mat is disposed.
                    using (var craft = new Mat(srcMat, roi))
                    {
                        Cv2.ImWrite(tmpOut, craft);
                    }
                }

                var innerW = roi.Width;
                var innerH = roi.Height;
                var picId = pic.Id;
                var cx = pic.Left;
                var cy = pic.Top;
                var oldW = pic.Width;
                var oldH = pic.Height;
                var picName = pic.Name;
                // Falls back to 1 if the z-order position cannot be read.
                var zIndex = 1;
                try
                {
                    zIndex = ((dynamic)pic).ZOrderPosition;
                }
                catch
                {
                    // ignore
                }

                // Tags must be copied before Delete, because the shape and its tags are gone
                // afterwards.
                var tagSnap = SnapshotAllTags(pic);
                pic.Delete();

                float newW;
                float newH;
                // Aspect is height/width in pixels, and the guards keep a zero width from dividing
                // by zero.
                var canvasAspect = innerH / Math.Max(1f, (float)innerW);
                var oldAspect = oldH / Math.Max(1e-6f, oldW);
                // The new size fits inside the old box while keeping the cropped image's aspect.
                // For an old 400×300 box (0.75) and a 600×600 crop (1.0), the height stays 300 and
                // the width becomes 300.
                if (canvasAspect >= oldAspect)
                {
                    newH = oldH;
                    newW = newH / Math.Max(1e-6f, canvasAspect);
                }
                else
                {
                    newW = oldW;
                    newH = newW * canvasAspect;
                }

                dynamic ns = ((dynamic)slide).Shapes;
                // 0 and -1 are the Office false/true values: the image is not linked to the file
                // but saved with the document. Left and top are kept, so the picture stays
                // anchored at its old corner.
                var newShape = (Microsoft.Office.Interop.PowerPoint.Shape)ns.AddPicture(tmpOut, 0, -1, cx, cy, newW, newH);
                // Tags go on the new shape before its Id is rebound below.
                ApplyTagSnapshot(newShape, tagSnap);
                if (!string.IsNullOrEmpty(picName))
                {
                    try { newShape.Name = picName; } catch { }
                }

                // ZOrderPosition is read-only: the new picture steps back to the old one's place.
                ShapeThreeDFormatHelper.TryMatchZOrder(newShape, zIndex);

                // 把幻灯片上原本指向旧图片 Id 的 Tag 改指向新图片。
                SemShapeTagRebindHelper.RebindEvneriaPictureIdReferences(slide, picId, newShape.Id);

                return true;
            }
            finally
            {
                TryDel(tmpIn);
                TryDel(tmpOut);
            }
        }

        /// <summary>
        /// Scans each edge inward and stops at the first row or column that is not quiet
        /// background.
        /// </summary>
        private static Rect ComputeInnerRectRemoveDarkMargins(Mat bgr)
        {
            using (var gray = new Mat())
            {
                Cv2.CvtColor(bgr, gray, ColorConversionCodes.BGR2GRAY);
#pragma warning disable CS0618
                // A 3×3 blur smooths isolated noisy pixels so they do not push a dark strip's
                // deviation over the limit.
                Cv2.GaussianBlur(gray, gray, new Size(3, 3), 0);
#pragma warning restore CS0618
                int h = gray.Rows, w = gray.Cols;
                int left = 0, top = 0, right = w - 1, bottom = h - 1;
                // The top scan runs from row 0 to floor(h×0.45); for h=1000 that is row 450.
                int maxRowA = Math.Min(h - 1, (int)(h * MaxEdgeScanFraction));
                for (int y = 0; y <= maxRowA; y++)
                {
                    // A row counts as margin when its mean is at most 24 and its standard
                    // deviation at most 11 on the 0–255 gray scale.
                    if (StripIsQuietBackground(gray, y, true, 24, 11)) { top = y + 1; } else { break; }
                }
                // The bottom scan never goes above top+31, which keeps 32 rows below the trimmed
                // top. For h=1000 and top=100, the limit is max(131, 549)=549.
                int maxRowB = Math.Max(top + MinRemainSidePx - 1, h - 1 - (int)(h * MaxEdgeScanFraction));
                for (int y = h - 1; y >= maxRowB; y--)
                {
                    if (StripIsQuietBackground(gray, y, true, 24, 11)) { bottom = y - 1; } else { break; }
                }
                int maxColL = Math.Min(w - 1, (int)(w * MaxEdgeScanFraction));
                for (int x = 0; x <= maxColL; x++)
                {
                    if (StripIsQuietBackground(gray, x, false, 24, 11)) { left = x + 1; } else { break; }
                }
                // Same bound for the right edge, keeping 32 columns right of the trimmed left
                // edge.
                int maxColR = Math.Max(left + MinRemainSidePx - 1, w - 1 - (int)(w * MaxEdgeScanFraction));
                for (int x = w - 1; x >= maxColR; x--)
                {
                    if (StripIsQuietBackground(gray, x, false, 24, 11)) { right = x - 1; } else { break; }
                }
                int rw = right - left + 1;
                int rh = bottom - top + 1;
                // A region that is too small returns the full image, which the caller reads as "no
                // trim".
                if (rw < MinRemainSidePx || rh < MinRemainSidePx)
                {
                    return new Rect(0, 0, w, h);
                }
                return new Rect(left, top, rw, rh);
            }
        }

        private static bool StripIsQuietBackground(Mat gray, int index, bool isRow, double meanMax, double stdMax)
        {
            Scalar m, s;
            using (var strip = isRow ? gray.Row(index) : gray.Col(index))
            {
                Cv2.MeanStdDev(strip, out m, out s);
            }
            // Val0 is the single gray channel's value.
            return m.Val0 <= meanMax && s.Val0 <= stdMax;
        }

        private static void TryResetCrop(Microsoft.Office.Interop.PowerPoint.Shape pic)
        {
            try
            {
                var fmt = pic.PictureFormat;
                fmt.CropLeft = 0;
                fmt.CropRight = 0;
                fmt.CropTop = 0;
                fmt.CropBottom = 0;
            }
            catch
            {
                // 无法设置裁剪时忽略
            }
        }

        /// <summary>
        /// Each snapshot tag replaces any existing tag with the same name, compared
        /// case-insensitively, and a null value is written as empty text.
        /// </summary>
        private static void ApplyTagSnapshot(Microsoft.Office.Interop.PowerPoint.Shape pic, IList<Tuple<string, string>> snapshot)
        {
            if (pic?.Tags == null || snapshot == null)
            {
                return;
            }

            foreach (var t in snapshot)
            {
                if (string.IsNullOrEmpty(t.Item1))
                {
                    continue;
                }
                try
                {
                    // Scans backward from the 1-based last index and removes the first match only.
                    for (int j = pic.Tags.Count; j >= 1; j--)
                    {
                        if (string.Equals(pic.Tags.Name(j), t.Item1, StringComparison.OrdinalIgnoreCase))
                        {
                            pic.Tags.Delete(pic.Tags.Name(j));
                            break;
                        }
                    }
                    pic.Tags.Add(t.Item1, t.Item2 ?? string.Empty);
                }
                catch
                {
                    // 写入失败的 Tag 跳过
                }
            }
        }

        private static List<Tuple<string, string>> SnapshotAllTags(Microsoft.Office.Interop.PowerPoint.Shape pic)
        {
            var list = new List<Tuple<string, string>>();
            if (pic?.Tags == null)
            {
                return list;
            }
            // PowerPoint tag collections are 1-based. A tag that fails to read is left out of the
            // snapshot.
            for (int i = 1; i <= pic.Tags.Count; i++)
            {
                try
                {
                    list.Add(Tuple.Create(pic.Tags.Name(i), pic.Tags.Value(i)));
                }
                catch
                {
                }
            }
            return list;
        }

        /// <summary>
        /// Missing files and deletion errors are ignored, so cleanup in finally never throws.
        /// </summary>
        private static void TryDel(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }
    }
}
