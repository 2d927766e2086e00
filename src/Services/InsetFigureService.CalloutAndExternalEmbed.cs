/*
 * Builds picture-in-picture insets on a PowerPoint slide from raster pictures.
 * RunCalloutLocalMagnifyCore picks a sample region of the main picture, either from a user
 * rectangle or from percent-based options. It crops and enlarges that region into temporary PNG
 * files and sizes the result in one of three layouts: a side panel the same size as the main
 * picture, an inset anchored on the main picture, or an inset offset by direction and distance
 * from the sample. It then adds the outline, sample marker, connector lines and scale bars, all
 * linked by one group id. RunExternalEmbed instead exports a second selected picture and inserts
 * it scaled to the main picture's short edge. Both methods record the options in the shared
 * _lastOptions field, tag the new picture through TagInsetPicture and delete their temp files in
 * finally blocks.
 */
using Microsoft.Office.Interop.PowerPoint;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;

namespace EVNERIA.Services
{
    /// <summary>图中图：局部放大(裁切取样后等比放大嵌入) 或 用已选副图位图。</summary>
    internal static partial class InsetFigureService
    {
        /// <summary>矩形内取样放大：仿参考图逻辑，矩形标出原图小范围，放大图以四角连线指向原图。</summary>
        private static bool RunCalloutLocalMagnifyCore(Application app, Slide slide, Shape main, Shape rectSh, bool useRectSample,
            InsetFigureUserOptions opt)
        {
            // The options are stored before any validation, so a run that later fails still leaves
            // them recorded as the last used.
            _lastOptions = opt;

            // Later geometry works on unrotated bounding boxes, so a rotated shape would give a
            // wrong sample region; rectSh is null when the percent-based region is used.
            if (IsRotationNotZero(main) || (rectSh != null && IsRotationNotZero(rectSh)))
            {
                MessageBox.Show("主图与矩形须为 0° 旋转。", ProductBrand.Caption("局部放大"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            if (!GetRectSlideAabbUnrotated(main, out var mLeft, out var mTop, out var mW, out var mH))
            {
                MessageBox.Show("无法读取主图位置。", ProductBrand.Caption("局部放大"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            float aLeft;
            float aTop;
            float aW;
            float aH;

            if (useRectSample)
            {
                // The rectangle's bounds are intersected with the main picture's bounds, so only
                // the overlapping part is sampled; an overlap under 1 pt in either direction is
                // rejected.
                if (!GetRectSlideAabbUnrotated(rectSh, out var rxL, out var rxT, out var rxR, out var rxB) ||
                    !Intersects(mLeft, mTop, mW, mH, rxL, rxT, rxR, rxB, out aLeft, out aTop, out aW, out aH) || aW < 1f || aH < 1f)
                {
                    MessageBox.Show("矩形与主位图无有效重叠，请调整矩形。", ProductBrand.Caption("局部放大"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }
            }
            else if (!TryComputePercentSampleRegion(main, opt, out aLeft, out aTop, out aW, out aH))
            {
                MessageBox.Show("取样区域无效，请调整中心与半径参数。", ProductBrand.Caption("局部放大"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            // The calibration flag is read from the main picture before cropping; mainNm may later
            // be replaced by the value the crop reports.
            var mainImgCal = SemImageIntrinsicsTags.TryGetNmPerPixel(main, out var mainNm) && mainNm > 0;

            // The sample is converted to fractions of the main picture and clamped to 0..1. For
            // example, main left 100 and width 400 with sample left 200 and width 100 gives u1
            // 0.25 and u2 0.5. Here these values only check that a non-empty area remains.
            double u1 = (aLeft - mLeft) / mW;
            double v1 = (aTop - mTop) / mH;
            double u2 = (aLeft + aW - mLeft) / mW;
            double v2 = (aTop + aH - mTop) / mH;
            u1 = Math.Max(0, Math.Min(1, u1));
            v1 = Math.Max(0, Math.Min(1, v1));
            u2 = Math.Max(0, Math.Min(1, u2));
            v2 = Math.Max(0, Math.Min(1, v2));
            if (u2 <= u1 || v2 <= v1)
            {
                MessageBox.Show("取样区与主位图无有效重叠，请调整参数。", ProductBrand.Caption("局部放大"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            // Both PNG paths get unique GUID names and are removed in the finally block whether
            // the run succeeds or fails.
            var tx = Path.Combine(Path.GetTempPath(), "evneria-inset-" + Guid.NewGuid().ToString("N") + ".png");
            var crop = Path.Combine(Path.GetTempPath(), "evneria-inset-crop-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                // In side-panel mode the crop is given the main picture's size in points, and zero
                // is passed otherwise. A circular mask is requested only for a percent-based
                // circular sample outside side-panel mode.
                if (!TryCropMagnifyRegionFromMain(main, aLeft, aTop, aW, aH, tx, crop, out var mw, out var mh,
                        out var cropNmAspect,
                        embedWidthPt: opt.LocalMagnifySameSizeAsMainRight ? mW : 0f,
                        embedHeightPt: opt.LocalMagnifySameSizeAsMainRight ? mH : 0f,
                        circularMask: !opt.LocalMagnifySameSizeAsMainRight
                                              && !useRectSample
                                              && opt.LocalSampleUseCircle))
                {
                    return false;
                }

                // A positive nm-per-pixel value from the crop overrides the main picture's value
                // for the calibration tags and scale bars below.
                if (cropNmAspect > 0)
                {
                    mainNm = cropNmAspect;
                }

                // This id is shared by the picture, outlines, sample marker and connectors so they
                // can be found and reordered as a group.
                var gid = Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture);
                var mainWpt = (float)main.Width;
                var mainHpt = (float)main.Height;
                float iw;
                float ih;
                (float InsetL, float InsetT) pos;
                // The sample center in slide points is the origin for directional placement.
                var samplePx = aLeft + aW * 0.5f;
                var samplePy = aTop + aH * 0.5f;
                var sideMetaMode = opt.LocalMagnifySameSizeAsMainRight;
                // Side-panel mode makes the inset exactly the main picture's size and turns off
                // circle and corner options on the shared options object itself, so
                // TagSidePanelMeta and any later use of opt see these forced values.
                if (sideMetaMode)
                {
                    iw = mainWpt;
                    ih = mainHpt;
                    opt.LocalSampleUseCircle = false;
                    opt.LocalMagnifyUseCircle = false;
                    opt.LocalMagnifyCornerRadiusPercent = 0f;

                    // A gap above 0.01 mm is converted from millimetres to centimetres and then to
                    // points; otherwise the edge margin is used as the gap.
                    var gapPtSide = opt.SidePanelGapMm > 0.01f
                        ? (float)ImageArrangeService.CmToPoints(opt.SidePanelGapMm / 10.0)
                        : opt.EdgeMarginPt;
                    pos = InsetPositionSidePanel(mLeft, mTop, mainWpt, mainHpt, iw, ih, gapPtSide,
                        opt.SidePanelPlacement);

                    /*右图放大视为主图同尺寸整体：在可编辑宽高内放入后整幅平移，与主图完全一致*/
                    TryClampSidePanelToSlide(slide, mLeft, mTop, mainWpt, mainHpt, iw, ih,
                        gapPtSide, ref pos, opt);
                }
                else if (useRectSample)
                {
                    // The inset's short side is the ratio times the main picture's shorter side.
                    // For example, main 400×300 pt with ratio 0.4 gives 120, and a 200×100 px crop
                    // gives ih 120 and iw 240. Each side is then clamped to the main size minus
                    // two margins, separately, so clamping can change the aspect ratio.
                    var basePt = Math.Min(mainWpt, mainHpt);
                    var targetShort = opt.InsetToMainShortEdgeRatio * basePt;
                    var cropAspect = (float)mw / mh;
                    if (mw >= mh)
                    {
                        ih = targetShort;
                        iw = ih * cropAspect;
                    }
                    else
                    {
                        iw = targetShort;
                        ih = iw / cropAspect;
                    }

                    if (iw > mainWpt - 2f * opt.EdgeMarginPt)
                    {
                        iw = mainWpt - 2f * opt.EdgeMarginPt;
                    }

                    if (ih > mainHpt - 2f * opt.EdgeMarginPt)
                    {
                        ih = mainHpt - 2f * opt.EdgeMarginPt;
                    }

                    pos = InsetPositionOnMain(mLeft, mTop, mainWpt, mainHpt, iw, ih, opt.EdgeMarginPt, opt.Anchor);
                }
                else
                {
                    // The outer scale is at least 1.2 and the width and height factors are kept
                    // within 0.4..1.6. For example, aH 50, outer 2, both factors 1 and crop aspect
                    // 1.5 give ih 100 and iw 150.
                    var outerScale = Math.Max(1.2f, opt.LocalMagnifyOuterScalePercent / 100f);
                    var cropAspect = (float)mw / mh;
                    var rectScale = Math.Max(0.4f, Math.Min(1.6f, opt.LocalMagnifyRectWidthPercent / 100f));
                    var rectScaleH = Math.Max(0.4f, Math.Min(1.6f, opt.LocalMagnifyRectHeightPercent / 100f));
                    if (opt.LocalMagnifyUseCircle)
                    {
                        // For a circle, the larger sample side sets the base and both sides take
                        // the smaller scaled value, so the frame is square and the oval outline is
                        // a true circle.
                        var basePt = Math.Max(aW, aH) * outerScale;
                        iw = basePt * rectScale;
                        ih = basePt * rectScaleH;
                        var d = Math.Min(iw, ih);
                        iw = d;
                        ih = d;
                    }
                    else if (mw >= mh)
                    {
                        ih = aH * outerScale * rectScaleH;
                        iw = aH * outerScale * cropAspect * rectScale;
                    }
                    else
                    {
                        iw = aW * outerScale * rectScale;
                        ih = aW * outerScale / cropAspect * rectScaleH;
                    }

                    // The inset is placed at the given angle and distance from the sample center,
                    // not relative to the main picture.
                    pos = InsetPositionFromSampleDirection(samplePx, samplePy, iw, ih, opt.LocalMagnifyDirectionDeg, opt.LocalMagnifyDistancePt);
                }

                // Every layout is floored at 2 pt per side so later shapes never get zero or
                // negative size.
                if (iw < 2f)
                {
                    iw = 2f;
                }

                if (ih < 2f)
                {
                    ih = 2f;
                }

                // The picture is shrunk by 0.6..1 and centered inside the frame. For example, iw
                // 100 at 80% gives width 80 and a left offset of 10.
                var innerScale = Math.Max(0.6f,
                    Math.Min(1f, opt.LocalMagnifyInnerImageScalePercent / 100f));
                var picPlaceW = iw * innerScale;
                var picPlaceH = ih * innerScale;
                var picPlaceLeft = pos.InsetL + (iw - picPlaceW) * 0.5f;
                var picPlaceTop = pos.InsetT + (ih - picPlaceH) * 0.5f;

                // AddPicture is called through dynamic with LinkToFile false and SaveWithDocument
                // true, so the picture is embedded and the temp file can be deleted afterwards.
                dynamic dynSlide = slide;
                Shape pic;
                try
                {
                    pic = (Shape)dynSlide.Shapes.AddPicture(crop, 0, -1, picPlaceLeft, picPlaceTop, picPlaceW, picPlaceH);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("插入内嵌位图失败：" + ex.Message, ProductBrand.Caption("局部放大"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                // Tagging comes before the outline and scale-bar steps, which may look up the
                // picture by these tags.
                TagInsetPicture(pic, gid, "magnify", main);
                if (sideMetaMode)
                {
                    InsetFigureTags.TagSidePanelMeta(pic, opt);
                }
                // The picture's own border is hidden in both branches because a separate outline
                // shape at the full frame size draws the edge.
                if (!sideMetaMode && opt.LocalMagnifyUseCircle)
                {
                    TryHidePictureBorder(pic);
                    AddMagnifyOvalOutline(slide, pos.InsetL, pos.InsetT, iw, ih, gid, opt);
                }
                else
                {
                    TryHidePictureBorder(pic);
                    AddMagnifyRectOutline(slide, pos.InsetL, pos.InsetT, iw, ih, gid, opt);
                    if (!sideMetaMode)
                    {
                        // Soft corners apply only to the rectangular non-side inset; side mode
                        // forced the corner radius to 0 above.
                        TryApplyMagnifyCornerSoftEdge(pic, iw, ih, opt.LocalMagnifyCornerRadiusPercent);
                    }
                }

                if (mainImgCal)
                {
                    // The tags record nm per pixel together with the crop's pixel size, so scale
                    // bars can relate pixels to the picture's width in points.
                    SemImageIntrinsicsTags.SetCalibrationTags(pic, mainNm, mw, mh, "inset_magnify");
                }

                // ZOrder(0) brings the picture to the front; a failure there is ignored and the
                // run continues.
                try
                {
                    ((dynamic)pic).ZOrder(0);
                }
                catch
                {
                }

                QuickScaleBarService.ApplyInsetPictureQuickScaleMarginFractionFromMain(main, pic);

                // Scale bars are added only with a positive calibration; side mode aligns bars
                // across the pair, and any failure is swallowed.
                if (mainImgCal && opt.LocalMagnifyAddScaleBar)
                {
                    if (sideMetaMode)
                    {
                        try
                        {
                            InsertAlignedSidePanelScaleBars(app, slide, main, pic, mainNm, mw, iw);
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        try
                        {
                            InsertIntegerInsetScaleBar(app, slide, pic, mainNm, mw, iw);
                        }
                        catch
                        {
                        }
                    }
                }

                // A circular sample gets an oval marker and every other case gets a dashed box;
                // the marker records its crop position relative to the main picture.
                if (opt.DrawDashedBox)
                {
                    Shape boxDecor = null;
                    if (!sideMetaMode && !useRectSample && opt.LocalSampleUseCircle)
                    {
                        boxDecor = AddOvalDecor(slide, aLeft, aTop, aW, aH, gid, opt);
                    }
                    else
                    {
                        boxDecor = AddDashedBox(slide, aLeft, aTop, aW, aH, gid, opt);
                    }

                    if (boxDecor != null)
                    {
                        SetDecorCropNormFromIntersection(boxDecor, main, aLeft, aTop, aW, aH);
                    }
                }
                // Connector lines tied to this group id are replaced, linking the sample area to
                // the inset frame.
                ReplaceMagnifyConnectorLines(slide, gid, aLeft, aTop, aW, aH, pos.InsetL, pos.InsetT, iw, ih, opt,
                    InsetDecorLineStyle.FromOptions(opt));

                // The user's guide rectangle is deleted only after everything else has been
                // inserted, so an earlier failure leaves it on the slide.
                if (rectSh != null)
                {
                    try
                    {
                        rectSh.Delete();
                    }
                    catch
                    {
                    }
                }

                try
                {
                    // Scale bars are synced first, then brought forward for the inset and, in side
                    // mode, for the main picture.
                    QuickScaleBarService.SyncQuickScaleBarsToPictures(slide);
                    QuickScaleBarService.BringQuickScaleForPictureIdToFront(slide, pic.Id);
                    if (sideMetaMode)
                    {
                        QuickScaleBarService.BringQuickScaleForPictureIdToFront(slide, main.Id);
                    }
                }
                catch
                {
                }

                // The connectors are raised last so they stay above the scale bars reordered just
                // before.
                BringMagnifyConnectorToFront(slide, gid);

                if (sideMetaMode)
                {
                    // The pair may be fitted to a journal column; when fitting is off, a width
                    // warning is checked against the unfitted sizes.
                    InsetSidePanelService.TryFitPairToJournalColumn(slide, main, pic, opt);

                    if (!opt.SidePanelFitToJournalColumn)
                    {
                        var warnGap = opt.SidePanelGapMm > 0.01f
                            ? (float)ImageArrangeService.CmToPoints(opt.SidePanelGapMm / 10.0)
                            : opt.EdgeMarginPt;
                        WarnIfSidePanelExceedsTypicalColumn(mainWpt, warnGap, iw);
                    }
                }

                return true;
            }
            finally
            {
                // Cleanup runs on every exit, including the early returns after the crop.
                TryDelete(tx);
                TryDelete(crop);
            }
        }

        /// <summary>选中两张主位图：以副图 Ctrl 导出 PNG，按主图短边比例插入主图上方(副图须为主位图)。</summary>
        public static void RunExternalEmbed(Application app, Slide slide, InsetFigureUserOptions opt)
        {
            // The same shared options field is written as in the magnify path.
            _lastOptions = opt;

            var selPr = app.ActiveWindow.Selection;
            // At least two shapes must be selected; whether they are suitable pictures is checked
            // next.
            if (selPr.Type != PpSelectionType.ppSelectionShapes || selPr.ShapeRange.Count < 2)
            {
                MessageBox.Show("请用 Ctrl 同时选中两张主位图(建议先点主图、再点副图)。", ProductBrand.Caption("图中图"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var pics = new List<Shape>();
            // ShapeRange is 1-based in COM. Existing inset pictures and non-arrangeable shapes are
            // skipped, so re-selecting an inset cannot nest it.
            for (var i = 1; i <= selPr.ShapeRange.Count; i++)
            {
                var sp = selPr.ShapeRange[i];
                if (ShapePictureHelper.IsArrangeTargetPicture(sp) && !InsetFigureTags.IsInsetPicture(sp))
                {
                    pics.Add(sp);
                }
            }

            if (pics.Count < 2)
            {
                MessageBox.Show("需至少 2 张可排版位图(不含已有图中图)。", ProductBrand.Caption("图中图"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The first two qualifying shapes in selection order become main and secondary; any
            // further ones are ignored.
            var main = pics[0];
            var sec = pics[1];
            if (IsRotationNotZero(main) || IsRotationNotZero(sec))
            {
                MessageBox.Show("位图须为 0° 旋转。", ProductBrand.Caption("图中图"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Bounds that cannot be read end the run silently, without a message.
            if (!GetRectSlideAabbUnrotated(main, out var mLeft, out var mTop, out var mW, out var mH))
            {
                return;
            }

            var tmp = Path.Combine(Path.GetTempPath(), "evneria-inset-ext-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                dynamic d = sec;
                try
                {
                    // The secondary shape is exported as rendered, and the PNG's pixel size drives
                    // both the aspect ratio and the calibration below.
                    d.Export(tmp, PpShapeFormat.ppShapeFormatPNG);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("导出副图失败：" + ex.Message, ProductBrand.Caption("图中图"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                int mw;
                int mh;
                // The image is read only to get its size; an unreadable or empty file ends the run
                // silently.
                using (var im = Cv2.ImRead(tmp, ImreadModes.Color))
                {
                    if (im.Empty())
                    {
                        return;
                    }

                    mw = im.Width;
                    mh = im.Height;
                }

                var gid = Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture);
                // Sizing follows the rectangle-sample branch: the short side is the ratio times
                // the main's shorter side, then each side is clamped to the main size minus
                // margins and floored at 2 pt.
                var aspect = (float)mw / mh;
                var basePt = (float)Math.Min(mW, mH);
                var targetShort = opt.InsetToMainShortEdgeRatio * basePt;
                float iw;
                float ih;
                if (mw >= mh)
                {
                    ih = targetShort;
                    iw = ih * aspect;
                }
                else
                {
                    iw = targetShort;
                    ih = iw / aspect;
                }

                if (iw > mW - 2 * opt.EdgeMarginPt)
                {
                    iw = mW - 2 * opt.EdgeMarginPt;
                }

                if (ih > mH - 2 * opt.EdgeMarginPt)
                {
                    ih = mH - 2 * opt.EdgeMarginPt;
                }

                if (iw < 2)
                {
                    iw = 2;
                }

                if (ih < 2)
                {
                    ih = 2;
                }

                var pos = InsetPositionOnMain(mLeft, mTop, mW, mH, iw, ih, opt.EdgeMarginPt, opt.Anchor);

                Shape pic;
                dynamic sh2 = slide;
                try
                {
                    // Unlike the magnify path, the picture fills the whole frame and the border is
                    // drawn on the picture itself.
                    pic = (Shape)sh2.Shapes.AddPicture(tmp, 0, -1, pos.L, pos.T, iw, ih);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("插入失败：" + ex.Message, ProductBrand.Caption("图中图"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                TagInsetPicture(pic, gid, "external", main);
                ApplyInsetPictureBorder(pic, InsetDecorLineStyle.FromOptions(opt));
                try
                {
                    ((dynamic)pic).ZOrder(0);
                }
                catch
                {
                }

                QuickScaleBarService.ApplyInsetPictureQuickScaleMarginFractionFromMain(main, pic);

                var replicateNm = 0d;
                // nm per pixel is derived from the secondary shape for the exported pixel size and
                // written as tags only when that succeeds.
                var nmOk = SemImageIntrinsicsTags.TryDeriveNmPerPixelForExportedSecondaryPicture(
                    sec, mw, mh, out replicateNm);
                if (nmOk)
                {
                    SemImageIntrinsicsTags.SetCalibrationTags(pic, replicateNm, mw, mh, "inset_embed_png");
                }

                // When the secondary already had a calibrated scale bar, copying it is tried first
                // and a new calibrated bar is the fallback. Otherwise a calibrated bar is
                // preferred, and copying is tried only without calibration. Every failure here is
                // swallowed.
                var secHadCalScaleBar = QuickScaleBarService.ShapeHasCalibratedQuickScaleDecoration(slide, sec);
                try
                {
                    if (secHadCalScaleBar)
                    {
                        var replicated = QuickScaleBarService.TryReplicateQuickScaleForInsetPicture(slide, sec, pic);
                        if (!replicated && nmOk)
                        {
                            TryInsertCalibratedBarForInsetWithDerivedIntrinsics(app, slide, pic, mw, iw, replicateNm);
                        }
                    }
                    else
                    {
                        if (nmOk)
                        {
                            TryInsertCalibratedBarForInsetWithDerivedIntrinsics(app, slide, pic, mw, iw, replicateNm);
                        }
                        else
                        {
                            QuickScaleBarService.TryReplicateQuickScaleForInsetPicture(slide, sec, pic);
                        }
                    }

                    QuickScaleBarService.SyncQuickScaleBarsToPictures(slide);
                    QuickScaleBarService.BringQuickScaleForPictureIdToFront(slide, pic.Id);
                }
                catch
                {
                }
            }
            finally
            {
                // The exported PNG is deleted on every exit, including the early returns.
                TryDelete(tmp);
            }
        }

        /// <summary>
        /// Four tags mark the inset: a marker, the shared group id, the mode string passed in
        /// ("magnify" or "external" here) and the main shape's id as an invariant-culture string.
        /// </summary>
        private static void TagInsetPicture(Shape pic, string gid, string mode, Shape main)
        {
            InsetFigureTags.SetOrAdd(pic, "EVNERIA_INSET", "1");
            InsetFigureTags.SetOrAdd(pic, "EVNERIA_INSET_GID", gid);
            InsetFigureTags.SetOrAdd(pic, "EVNERIA_INSET_MODE", mode);
            InsetFigureTags.SetOrAdd(pic, "EVNERIA_INSET_MAIN_ID", main.Id.ToString(CultureInfo.InvariantCulture));
        }
    }
}
