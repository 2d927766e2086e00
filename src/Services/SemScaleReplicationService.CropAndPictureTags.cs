/*
 * Exports a PowerPoint picture to a temporary PNG and uses OpenCV to estimate how many rows at the
 * bottom hold a scale bar or number strip. One path only reports that estimate as a fraction of
 * the image height. The other writes the cropped pixels to a second PNG and swaps the picture for
 * a new one at the same place, carrying over tags, name and z-order, and rebinding Id references.
 * Temporary files get GUID-based names and are deleted in finally blocks whether the work succeeds
 * or not. The last helpers flatten groups in a shape range and express a shape's box relative to a
 * picture's size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.PowerPoint;
using OpenCvSharp;
using Drawing = System.Drawing;
using Image = System.Drawing.Image;
using Math = System.Math;

namespace EVNERIA.Services
{
    internal static partial class SemScaleReplicationService
    {
        /// <summary>
        /// Equals msoGroup in the Office shape type enumeration; FlattenShapeRange compares it with
        /// each shape's Type to detect groups.
        /// </summary>
        private const int MsoGroupShapeType = 6;

        /// <summary>
        /// 导出当前插图，用 OpenCV 估算底部度量杆/数字条的行数（最多取图高的 1/5），换算为占图高的比例。
        /// </summary>
        private static bool TryEstimateSemBottomCropFraction(Shape pic, out double fraction)
        {
            fraction = 0;
            if (pic == null) return false;
            var tmp = Path.Combine(Path.GetTempPath(), "evneria-sem-estcrop-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                ((dynamic)pic).Export(tmp, PpShapeFormat.ppShapeFormatPNG);
                using (var m = Cv2.ImRead(tmp, ImreadModes.Color))
                {
                    if (m.Empty()) return false;
                    // The search is capped at the bottom fifth of the image, so a 500-pixel-high
                    // image allows at most 100 rows; Math.Max keeps the cap at 1 or more for tiny
                    // images.
                    int maxR = Math.Max(1, (int)(m.Height * 0.2));
                    int est = SemScaleBarOpenCvOcrService.EstimateRowsToCropFromBottom(m, maxR);
                    // An estimate of 2 rows or fewer counts as no bar; for example, 40 rows on a
                    // 500-pixel image yields a fraction of 0.08.
                    if (est <= 2 || m.Height <= 0) return false;
                    fraction = est / (double)m.Height;
                    return fraction > 1e-6;
                }
            }
            catch { return false; }
            finally { TryDeleteTempFile(tmp); }
        }

        /// <summary>
        /// 从当前插图导出像素裁下底部带并在原位置新建图片，保留标签、名称并重绑引用该图 Id 的标签。
        /// 裁切高优先用<b>图内度量杆/数字条启发式</b>（预览 OpenCV 同源）。
        /// 无启发式结果且带模板比例时，用<b>模板比例换算的切高像素</b>。
        /// </summary>
        private static bool TryApplySemBottomBarBitmapCrop(Slide slide, ref Shape pic, double templateFraction)
        {
            // pic is passed by ref because a successful crop replaces it with the new shape; on
            // any failure the caller keeps the original reference.
            if (slide == null || pic == null) return false;
            string tmp2 = Path.Combine(Path.GetTempPath(), "evneria-sem-bcrop-in-" + Guid.NewGuid().ToString("N") + ".png");
            string tmp3 = Path.Combine(Path.GetTempPath(), "evneria-sem-bcrop-out-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                ((dynamic)pic).Export(tmp2, PpShapeFormat.ppShapeFormatPNG);
                int nw, nhT;
                using (var m = Cv2.ImRead(tmp2, ImreadModes.Color))
                {
                    if (m.Empty()) return false;
                    int maxR = Math.Max(1, (int)(m.Height * 0.2));
                    int est = SemScaleBarOpenCvOcrService.EstimateRowsToCropFromBottom(m, maxR);
                    int hCrop = 0;
                    // The heuristic takes priority, and the template fraction is used only when
                    // the estimate is 2 rows or fewer; for example, 800 pixels at 0.1 gives 80
                    // rows.
                    if (est > 2)
                        hCrop = est;
                    else if (templateFraction > 1e-6)
                        hCrop = (int)Math.Round(m.Height * templateFraction);
                    if (hCrop <= 2) return false;
                    int hTop = m.Height - hCrop;
                    // The kept top part must be at least as tall as the search cap; with height
                    // 500, a cap of 100 and a crop of 420, only 80 rows would remain, so the crop
                    // is refused.
                    if (hTop < maxR) return false;
                    // The rectangle view shares pixels with m, so it is written out before m is
                    // disposed.
                    using (var top = new Mat(m, new Rect(0, 0, m.Width, hTop)))
                        Cv2.ImWrite(tmp3, top);
                    // Width and height are copied out because m is disposed when this block ends,
                    // and the sizing below needs them.
                    nw = m.Width;
                    nhT = hTop;
                }

                int oldId = pic.Id;
                float pl = pic.Left;
                float pt = pic.Top;
                float pw = pic.Width;
                float ph = pic.Height;
                var origName = pic.Name;
                var snap = SnapshotPictureTags(pic);
                // If the z-order cannot be read, 1 is used as the target position.
                int zO = 1;
                try { zO = ((dynamic)pic).ZOrderPosition; } catch { }
                // Every value needed later (id, bounds, name, tags, z-order) is read above,
                // because the shape cannot be read once it is deleted. It is deleted only after
                // the cropped picture is in, so a failed insert keeps the original.
                // New size fits the cropped pixels inside the old box without distortion. Example:
                // old box 400x300 (0.75), crop 1000x600 (0.6); 0.6 < 0.75, so width stays 400 and
                // height becomes 240.
                float ar = nhT / (float)Math.Max(1, nw);
                float parApp = ph / Math.Max(1e-6f, pw);
                float npw, nph;
                if (ar >= parApp) { nph = ph; npw = nph / Math.Max(1e-6f, ar); }
                else { npw = pw; nph = npw * ar; }

                // Passing 0 and -1 means the picture is embedded rather than linked, so deleting
                // the temporary file afterwards does not break it; it is placed at the old
                // top-left corner.
                Shape np = (Shape)((dynamic)slide).Shapes.AddPicture(tmp3, 0, -1, pl, pt, npw, nph);
                pic.Delete();
                ApplyPictureTagSnapshot(np, snap);
                if (!string.IsNullOrEmpty(origName))
                {
                    try { np.Name = origName; } catch { }
                }
                ShapeThreeDFormatHelper.TryMatchZOrder(np, zO);
                // The new shape gets a new Id, so tags on other shapes that pointed at the old Id
                // are moved to the new one.
                SemShapeTagRebindHelper.RebindEvneriaPictureIdReferences(slide, oldId, np.Id);
                pic = np;
                return true;
            }
            catch { return false; }
            finally { TryDeleteTempFile(tmp2); TryDeleteTempFile(tmp3); }
        }

        /// <summary>
        /// Reads the 1-based Tags collection into name/value pairs, or returns an empty list when
        /// there are no tags; a tag that fails to read is skipped, so the snapshot can be partial.
        /// </summary>
        private static List<Tuple<string, string>> SnapshotPictureTags(Shape pic)
        {
            var list = new List<Tuple<string, string>>();
            if (pic?.Tags == null) return list;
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
        /// For each entry, removes the first existing tag with the same name (case-insensitive,
        /// scanning backwards) and then adds it again. Entries with empty names are skipped, null
        /// values are stored as empty strings, and a failing entry does not stop the rest.
        /// </summary>
        private static void ApplyPictureTagSnapshot(Shape pic, IList<Tuple<string, string>> snapshot)
        {
            if (pic?.Tags == null || snapshot == null) return;
            foreach (var t in snapshot)
            {
                if (string.IsNullOrEmpty(t.Item1)) continue;
                try
                {
                    for (int i = pic.Tags.Count; i >= 1; i--)
                    {
                        if (string.Equals(pic.Tags.Name(i), t.Item1, StringComparison.OrdinalIgnoreCase))
                        {
                            pic.Tags.Delete(pic.Tags.Name(i));
                            break;
                        }
                    }

                    pic.Tags.Add(t.Item1, t.Item2 ?? string.Empty);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Errors are swallowed so that cleanup in a finally block never replaces the caller's
        /// result with an exception.
        /// </summary>
        private static void TryDeleteTempFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Replaces each group in the range with its GroupItems and keeps other shapes as they are,
        /// preserving range order.
        /// </summary>
        private static List<Shape> FlattenShapeRange(ShapeRange range)
        {
            var list = new List<Shape>();
            for (int i = 1; i <= range.Count; i++)
            {
                Shape sh = range[i];
                if ((int)((dynamic)sh).Type == MsoGroupShapeType)
                {
                    for (int c = 1; c <= sh.GroupItems.Count; c++)
                        list.Add(sh.GroupItems[c]);
                }
                else
                    list.Add(sh);
            }

            return list;
        }

        /// <summary>
        /// Gives sh's box as fractions of the supplied pw and ph, not of pic's own size. For
        /// example, with pic at 100,50 and pw, ph of 200, 100, a 40x20 shape at 150,70 gives 0.25,
        /// 0.2, 0.2 and 0.2. The 1e-6 floor avoids division by zero.
        /// </summary>
        private static void ComputeDecorRelativeToPictureInSlideSpace(
            Shape sh, Shape pic, float pw, float ph,
            out double relL, out double relT, out double relW, out double relH)
        {
            float pLx = FigureRegionExportHelper.AccumulateLeftTop(pic, true);
            float pTy = FigureRegionExportHelper.AccumulateLeftTop(pic, false);
            float sLx = FigureRegionExportHelper.AccumulateLeftTop(sh, true);
            float sTy = FigureRegionExportHelper.AccumulateLeftTop(sh, false);
            float sW = sh.Width;
            float sH = sh.Height;
            float pww = Math.Max(1e-6f, pw);
            float phh = Math.Max(1e-6f, ph);
            relL = (sLx - pLx) / pww;
            relT = (sTy - pTy) / phh;
            relW = sW / pww;
            relH = sH / phh;
        }
    }
}
