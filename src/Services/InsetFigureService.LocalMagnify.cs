/*
 * Turns a selected main picture and a sampling rectangle into a magnified inset placed in one
 * corner of that picture. RunLocalMagnify first checks the selection, rotation and overlap. It
 * then crops the overlap into a temporary PNG and inserts it, sized from the main picture's short
 * edge. After that it adds tags, a border, scale calibration, a scale bar, an optional dashed box
 * and connector lines, and it removes the rectangle. RunCalloutLocalMagnify accepts either one
 * picture or a picture plus rectangle and passes the work to RunCalloutLocalMagnifyCore. Both
 * methods record the options in the shared _lastOptions field.
 */
using Microsoft.Office.Interop.PowerPoint;
using ApplicationClass = Microsoft.Office.Interop.PowerPoint.Application;
using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ImageMagick;
using Timer = System.Windows.Forms.Timer;

namespace EVNERIA.Services
{
    internal static partial class InsetFigureService
    {
public static void RunLocalMagnify(
            ApplicationClass app,
            Slide slide,
            InsetFigureUserOptions opt)
        {
            // The options are stored before any validation, so a run that is later rejected still
            // updates the shared field.
            _lastOptions = opt;
            var sel = app.ActiveWindow.Selection;
            if (sel.Type != PpSelectionType.ppSelectionShapes || sel.ShapeRange.Count < 1)
            {
                MessageBox.Show("请先选中要放大的主位图（或主图+矩形取样区）。", ProductBrand.Caption("局部放大"), MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            Shape main = null;
            Shape rect = null;
            // This variant needs both shapes; a single picture is rejected here, unlike the
            // callout variant.
            if (!(sel.ShapeRange.Count >= 2 && TryPickMainAndRect(sel, out main, out rect)))
            {
                MessageBox.Show("图中图·局部放大：请同时选中主位图 + 取样矩形（矩形置于主图上方），放大图将嵌入主图某一角。", ProductBrand.Caption("图中图"), MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            if (IsRotationNotZero(main) || IsRotationNotZero(rect))
            {
                MessageBox.Show("主图与矩形须为 0° 旋转。", ProductBrand.Caption("图中图"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (!GetRectSlideAabbUnrotated(main, out var mL, out var mT, out var mW, out var mH))
            {
                MessageBox.Show("无法读取主图位置。", ProductBrand.Caption("图中图"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The sample must overlap the main picture by at least one point in each direction;
            // iL, iT, iW and iH describe that overlap in slide coordinates.
            if (!GetRectSlideAabbUnrotated(rect, out var rL, out var rT, out var rW, out var rH)
                || !Intersects(mL, mT, mW, mH, rL, rT, rW, rH, out var iL, out var iT, out var iW, out var iH)
                || iW < 1f || iH < 1f)
            {
                MessageBox.Show("矩形与主位图无有效重叠，请调整矩形。", ProductBrand.Caption("图中图"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Whether a scale exists is decided from the main picture's tags before cropping;
            // nmSrc may be replaced by the crop's own value later.
            var hasScale = SemImageIntrinsicsTags.TryGetNmPerPixel(main, out var nmSrc) && nmSrc > 0;
            // 相交矩形换算为主位图归一化坐标（不随裁剪保存方式而变：始终以「本次相交区」为准）
            var u0 = (iL - mL) / mW;
            var v0 = (iT - mT) / mH;
            var u1 = (iL + iW - mL) / mW;
            var v1 = (iT + iH - mT) / mH;
            // Clamping to 0..1 keeps rounding at the picture's edges in range; the check below
            // rejects a span that collapses to zero.
            u0 = Math.Max(0f, Math.Min(1f, u0));
            v0 = Math.Max(0f, Math.Min(1f, v0));
            u1 = Math.Max(0f, Math.Min(1f, u1));
            v1 = Math.Max(0f, Math.Min(1f, v1));
            if (u1 <= u0 || v1 <= v0)
            {
                MessageBox.Show("取样区与主位图无有效重叠，请调整矩形。", ProductBrand.Caption("图中图"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Unique GUID names keep concurrent runs apart; both files are removed in the finally
            // block whatever the outcome.
            var pathSource = Path.Combine(Path.GetTempPath(), "evneria-inset-" + Guid.NewGuid().ToString("N") + ".png");
            var pathCropped = Path.Combine(Path.GetTempPath(), "evneria-inset-crop-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                // If the crop fails, the method returns without inserting anything; outW and outH
                // are the cropped pixel size.
                if (!TryCropMagnifyRegionFromMain(main, iL, iT, iW, iH, pathSource, pathCropped,
                        out var outW, out var outH, out var nmOut, 0f, 0f, false))
                {
                    return;
                }

                // 有标度改用裁剪量算，否则 outW/outH 量纲不一致
                if (nmOut > 0)
                {
                    nmSrc = nmOut;
                }

                var id = Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture);
                var mainSw = main.Width;
                var mainSh = main.Height;
                var mainShortEdge = Math.Min(mainSw, mainSh);
                // For example, a ratio of 0.35 on a 400×300 main picture gives a short-edge target
                // of 105 pt; a 200×100 crop (aspect 2) then gives an inset of 210×105. Math.Max(1,
                // outH) guards against division by zero.
                var insetTargetShortPt = opt.InsetToMainShortEdgeRatio * mainShortEdge;
                var aspect = outW / (float)Math.Max(1, outH);
                float insW;
                float insH;
                if (outW >= outH)
                {
                    insH = insetTargetShortPt;
                    insW = insH * aspect;
                }
                else
                {
                    insW = insetTargetShortPt;
                    insH = insW / aspect;
                }

                // Width and height are clamped separately to fit inside the margins, so the aspect
                // ratio can change here.
                insW = Math.Min(insW, mainSw - 2f * opt.EdgeMarginPt);
                insH = Math.Min(insH, mainSh - 2f * opt.EdgeMarginPt);
                // A floor of 2 pt applies even when the margins leave less room than that.
                if (insW < 2f)
                {
                    insW = 2f;
                }

                if (insH < 2f)
                {
                    insH = 2f;
                }

                // The anchor chooses the corner, and the margin sets how far the inset sits from
                // the main picture's edges.
                var (insL, insT) = InsetPositionOnMain(mL, mT, mainSw, mainSh, insW, insH, opt.EdgeMarginPt, opt.Anchor);

                Shape newPic;
                dynamic oPic = slide;
                try
                {
                    // Arguments 0 and -1 are the Office false/true values: the picture is not
                    // linked to the file and is saved with the document.
                    newPic = (Shape)oPic.Shapes.AddPicture(pathCropped, 0, -1, insL, insT, insW, insH);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("插入内嵌位图失败：" + ex.Message, ProductBrand.Caption("局部放大"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The shared id ties the inset to its dashed box and connectors so later calls can
                // find them.
                TagInsetPicture(newPic, id, "magnify", main);
                ApplyInsetPictureBorder(newPic, InsetDecorLineStyle.FromOptions(opt));
                if (hasScale)
                {
                    SemImageIntrinsicsTags.SetCalibrationTags(newPic, nmSrc, outW, outH, "inset_magnify");
                }

                try
                {
                    dynamic ds = newPic;
                    // ZOrder(0) brings the inset to the front; a failure is ignored.
                    ds.ZOrder(0);
                }
                catch
                {
                }

                QuickScaleBarService.ApplyInsetPictureQuickScaleMarginFractionFromMain(main, newPic);
                if (hasScale)
                {
                    try
                    {
                        // The bar uses the inset's display width against its pixel width; any
                        // exception is swallowed so the inset itself is kept.
                        InsertIntegerInsetScaleBar(app, slide, newPic, nmSrc, outW, insW);
                    }
                    catch
                    {
                    }
                }

                if (opt.DrawDashedBox)
                {
                    var dash = AddDashedBox(slide, iL, iT, iW, iH, id, opt);
                    if (dash != null)
                    {
                        // Records where the dashed box lies within the main picture, measured from
                        // the overlap.
                        SetDecorCropNormFromIntersection(dash, main, iL, iT, iW, iH);
                    }
                }

                // These writes change the caller's options object, which is also _lastOptions, so
                // later reads see a double-line connector without circles.
                opt.LocalConnectorStyle = LocalMagnifyConnectorStyle.DoubleLine;
                opt.LocalSampleUseCircle = false;
                opt.LocalMagnifyUseCircle = false;
                // Connectors join the sampled region to the inset and share the same id.
                ReplaceMagnifyConnectorLines(slide, id, iL, iT, iW, iH, insL, insT, insW, insH, opt,
                    new InsetDecorLineStyle?(InsetDecorLineStyle.FromOptions(opt)));
                if (rect != null)
                {
                    try
                    {
                        // The sampling rectangle is used up; a failure to delete it is ignored.
                        rect.Delete();
                    }
                    catch
                    {
                    }
                }

                try
                {
                    // Scale bars are resynced after new shapes are added, then the new picture's
                    // bar is raised.
                    QuickScaleBarService.SyncQuickScaleBarsToPictures(slide);
                    QuickScaleBarService.BringQuickScaleForPictureIdToFront(slide, newPic.Id);
                }
                catch
                {
                }

                // Connectors are raised last so they sit above the inset and its scale bar.
                BringMagnifyConnectorToFront(slide, id);
            }
            finally
            {
                TryDelete(pathSource);
                TryDelete(pathCropped);
            }
        }

        public static void RunCalloutLocalMagnify(
            ApplicationClass app,
            Slide slide,
            InsetFigureUserOptions opt)
        {
            _lastOptions = opt;
            var sel = app.ActiveWindow.Selection;
            if (sel.Type != PpSelectionType.ppSelectionShapes || sel.ShapeRange.Count < 1)
            {
                MessageBox.Show("请先选中要放大的主位图（或主图+矩形取样区）。", ProductBrand.Caption("局部放大"), MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            Shape main = null;
            Shape rect = null;
            // twoSel tells the core whether a sampling rectangle came with the picture; otherwise
            // exactly one main picture must be found.
            bool twoSel = sel.ShapeRange.Count >= 2 && TryPickMainAndRect(sel, out main, out rect);
            if (!twoSel && !TryPickSingleMainPicture(sel, out main))
            {
                MessageBox.Show("需要 1 张主位图；或同时选中主图 + 矩形作为取样区。", ProductBrand.Caption("局部放大"), MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // The rest of the work, including any default sampling region, happens in the core
            // method.
            RunCalloutLocalMagnifyCore(app, slide, main, rect, twoSel, opt);
        }
    }
}
