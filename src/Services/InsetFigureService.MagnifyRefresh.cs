/*
 * Refreshes an existing magnify inset after its decor frame on a PowerPoint slide has been moved
 * or resized. The decor frame's group id locates the magnify inset picture and its main picture.
 * The frame's overlap with the main picture is reduced to a normalized crop key. If that key
 * matches the stored one, only the connector lines are rebuilt. Otherwise the main picture is
 * exported at high resolution and cropped with OpenCvSharp, then upscaled and optionally masked to
 * a circle. The old inset and its scale decorations are deleted, the crop is inserted as a new
 * tagged picture, and outlines, calibration, scale bars, connectors and z-order are restored. Both
 * temp PNGs are deleted in a finally block on every exit path.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using OpenCvSharp;
using PpShapeFormat = Microsoft.Office.Interop.PowerPoint.PpShapeFormat;
using EVNERIA.Services.Schematic;

namespace EVNERIA.Services
{
    /// <summary>図中图：外接站位、同心背景、L 型局域图生成。</summary>
    internal static partial class InsetFigureService
    {
        /// <summary>
        /// 框选改变时刷新已存在的图中图装饰（框内局域放大 + 指引线）。
        /// </summary>
        internal static bool TryRefreshMagnifyInsetForDecorRect(
            Microsoft.Office.Interop.PowerPoint.Application app,
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            Microsoft.Office.Interop.PowerPoint.Shape decorRect)
        {
            // Only shapes whose decor marker tag equals "1" are handled; anything else returns
            // false so the caller can treat the shape as unrelated.
            if (slide == null || decorRect == null || InsetFigureTags.Get(decorRect, "EVNERIA_INSET_DECOR") != "1")
                return false;

            // The group id is the shared key that ties the decor frame, the inset picture,
            // connector lines and oval outlines together on the slide.
            string gid = InsetFigureTags.Get(decorRect, "EVNERIA_INSET_GID");
            Microsoft.Office.Interop.PowerPoint.Shape inset, main;
            if (string.IsNullOrEmpty(gid) || !TryResolveMagnifyGroup(slide, gid, out inset, out main))
                return false;

            // For ordinary insets the Right placement and 1.5 mm gap are placeholders; they are
            // only read inside side-panel branches.
            bool sidePanel = InsetFigureTags.IsSidePanelInset(inset);
            InsetSidePanelPlacement sidePlacement = sidePanel
                ? InsetFigureTags.ReadSidePanelPlacement(inset)
                : InsetSidePanelPlacement.Right;
            float sideGapMm = sidePanel
                ? InsetFigureTags.ReadSidePanelGapMm(inset, 1.5f)
                : 1.5f;

            // All geometry below uses unrotated axis-aligned boxes, so a rotated main picture or
            // frame is rejected rather than cropped wrongly.
            if (IsRotationNotZero(main) || IsRotationNotZero(decorRect)) return false;

            // A missing or non-positive calibration leaves nmPair at 0, which later suppresses
            // calibration tags and scale bars unless the crop derives its own value.
            double nmPair = 0d;
            if (!SemImageIntrinsicsTags.TryGetNmPerPixel(main, out nmPair) || nmPair <= 0d)
                nmPair = 0d;

            float ml, mt, mw, mh, il, it, iw, ih;
            // The crop region is the overlap of frame and main picture; an overlap under 1 pt on
            // either side counts as no region.
            if (!GetRectSlideAabbUnrotated(main, out ml, out mt, out mw, out mh)
                || !GetRectSlideAabbUnrotated(decorRect, out il, out it, out iw, out ih)
                || !Intersects(ml, mt, mw, mh, il, it, iw, ih, out float iL, out float iT, out float iW, out float iH)
                || iW < 1f || iH < 1f)
                return false;

            // Example: main at Left 100 with Width 400 and overlap at Left 200 with Width 100
            // gives normL 0.25000 and normR 0.50000 in the key, so pure moves of the whole group
            // keep the key unchanged.
            string cropKey = BuildDecorCropNormKey(main, iL, iT, iW, iH);
            string oldKey = InsetFigureTags.Get(decorRect, "EVNERIA_INSET_DECOR_NORM");

            // Ordinal comparison of the five-decimal strings decides whether the picture content
            // must be regenerated.
            if (string.Equals(oldKey, cropKey, StringComparison.Ordinal))
            {
                // 局域图位置和大小未变，直接重绘指引线
                var snapNow = InsetFigureUserOptions.FromSnapshot(InsetFigureStyleStore.LoadOrDefault());
                if (sidePanel)
                {
                    // Side-panel insets take their connector style from the side-panel preset;
                    // other insets are forced to double-line connectors.
                    ApplySidePanelDataFigurePreset(snapNow, sidePlacement);
                }
                else
                {
                    snapNow.LocalConnectorStyle = LocalMagnifyConnectorStyle.DoubleLine;
                }
                // The frame's own line style may be absent here and is passed through as read,
                // unlike the regeneration path which falls back to stored defaults.
                var decorLineStyleNow = TryReadDecorLineStyle(decorRect);
                // Connectors are rebuilt to the inset's current box, so a manually moved inset
                // still gets correctly attached lines.
                if (!GetRectSlideAabbUnrotated(inset, out float insetL, out float insetT, out float insetW, out float insetH))
                    return false;
                ReplaceMagnifyConnectorLines(slide, gid, iL, iT, iW, iH,
                    insetL, insetT, insetW, insetH,
                    snapNow, decorLineStyleNow);

                // Connectors are brought to front after being replaced so they are not hidden
                // under the pictures.
                BringMagnifyConnectorToFront(slide, gid);
                return true; 
            }

            // 框位置或大小改变，需重新裁切并生成局域图
            string tmpExport = Path.Combine(Path.GetTempPath(), "evneria-inset-refresh-" + Guid.NewGuid().ToString("N") + ".png");
            string tmpCropped = Path.Combine(Path.GetTempPath(), "evneria-inset-refresh-crop-" + Guid.NewGuid().ToString("N") + ".png");

            try
            {
                // An oval frame switches the crop to a circular alpha mask and the border to a
                // separate oval outline shape.
                bool useCircle = IsOvalAutoShape(decorRect);
                // The old inset box is captured before the shape is deleted and becomes the
                // starting position and size of the replacement.
                float oldL = (float)inset.Left;
                float oldT = (float)inset.Top;
                float oldW = (float)inset.Width;
                float oldH = (float)inset.Height;
                // 侧边局域图：inset 为「框+内嵌数据图」包围盒，不可再当作原图宽高裁切；须以主图物理宽为基准。
                float cropEmbedW = sidePanel ? (float)main.Width : oldW;
                // These sizes only feed the sharpness hint inside the crop; they do not change
                // which pixels are cut.
                float cropEmbedH = sidePanel ? (float)main.Height : oldH;
                int rwPhys, rhPhys;
                double nmCrop;
                // On failure nothing on the slide has been changed yet, because deletion of the
                // old inset happens afterwards.
                if (!TryCropMagnifyRegionFromMain(main, iL, iT, iW, iH, tmpExport, tmpCropped, out rwPhys, out rhPhys,
                        out nmCrop, cropEmbedW, cropEmbedH, useCircle))
                    return false;
                // A value derived from the crop replaces the main picture's tag because it
                // reflects the crop's final pixel width after any upscaling.
                if (nmCrop > 0d)
                    nmPair = nmCrop;

                float newL2 = oldL, newT2 = oldT;

                // Side-panel insets are repositioned next to the main picture and sized to the
                // main picture's physical width and height, ignoring the old inset box.
                if (sidePanel)
                {
                    float physW = (float)main.Width;
                    float physH = (float)main.Height;
                    // The gap is stored in millimetres, so dividing by 10 gives centimetres for
                    // the point conversion.
                    float gapPt = (float)ImageArrangeService.CmToPoints(sideGapMm / 10.0);
                    if (!GetRectSlideAabbUnrotated(main, out ml, out mt, out mw, out mh))
                        return false;
                    (newL2, newT2) = InsetPositionSidePanel(
                        ml, mt, mw, mh,
                        physW, physH,
                        gapPt,
                        sidePlacement);
                    oldW = physW;
                    oldH = physH;
                }
                else if (useCircle) 
                {
                    // A circular inset becomes a square using the longer old side, at least 2 pt,
                    // so the inscribed circle fills it.
                    oldW = oldH = Math.Max(2f, Math.Max(oldW, oldH));
                }
                else
                {
                    // Rectangles keep the old short side and rebuild the long side from the crop
                    // aspect; e.g. old 120×80 pt with a 900×300 px crop gives aspect 3, height 80
                    // and width 240.
                    float snapshotShortSide = Math.Max(2f, Math.Min(oldW, oldH));
                    float physAspect = (float)rwPhys / Math.Max(1, rhPhys);
                    if (rwPhys >= rhPhys) { oldH = snapshotShortSide; oldW = oldH * physAspect; }
                    else { oldW = snapshotShortSide; oldH = oldW / physAspect; }
                }

                // Guards against a degenerate picture size from a tiny old box or extreme aspect
                // ratio.
                if (oldW < 2f) oldW = 2f; if (oldH < 2f) oldH = 2f;

                int old;
                // The old picture's Id is read while the shape still exists, because scale
                // decorations are looked up by that Id.
                old = inset.Id;
                QuickScaleBarService.DeleteQuickScaleDecorationsForPicture(slide, old);

                // Existing oval outlines of the group are cleared so the circle case can add a
                // fresh one at the new box.
                DeleteMagnifyOvalOutlinesForGroup(slide, gid);

                try { inset.Delete(); } catch { return false; } 
                
                // Decorations whose picture no longer exists on the slide, including any left by
                // the deleted inset, are swept up here.
                QuickScaleBarService.DeleteOrphanQuickScaleDecorationsOnSlide(slide);

                Microsoft.Office.Interop.PowerPoint.Shape pic;
                dynamic dslide = slide;
                // The late-bound AddPicture call uses not-linked (0) and saved-with-document (-1)
                // flags and places the picture at the computed box.
                try { pic = (Microsoft.Office.Interop.PowerPoint.Shape)dslide.Shapes.AddPicture(tmpCropped, 0, -1, newL2, newT2, oldW, oldH); }
                catch { return false; }
                
                // The new picture gets the group id, magnify mode and main reference so the group
                // lookup can find it on the next refresh.
                TagInsetPicture(pic, gid, "magnify", main);

                // Side-panel metadata is rewritten with the gap read from the old inset so later
                // refreshes keep the same spacing.
                if (sidePanel)
                {
                    var snapSide = InsetFigureUserOptions.FromSnapshot(InsetFigureStyleStore.LoadOrDefault());
                    ApplySidePanelDataFigurePreset(snapSide, sidePlacement);
                    snapSide.SidePanelGapMm = sideGapMm;
                    InsetSidePanelService.SyncGapToEdgeMarginPt(snapSide);
                    InsetFigureTags.TagSidePanelMeta(pic, snapSide);
                }

                // The frame's line style wins; stored style defaults are used only when the frame
                // carries none.
                var decorLineStyle = TryReadDecorLineStyle(decorRect) ?? InsetDecorLineStyle.FromSnapshot(InsetFigureStyleStore.LoadOrDefault());
                if (useCircle)
                {
                    // Circle and side-panel insets draw their border as a separate outline shape;
                    // only plain rectangles use the picture's own border.
                    TryHidePictureBorder(pic);
                    var ovalSnap = InsetFigureUserOptions.FromSnapshot(InsetFigureStyleStore.LoadOrDefault());
                    ovalSnap.DecorLineWeightPt = decorLineStyle.WeightPt;
                    ovalSnap.DecorDashStyle = decorLineStyle.DashStyle;
                    ovalSnap.DecorLineColorOleRgb = decorLineStyle.ColorOleRgb;
                    AddMagnifyOvalOutline(slide, newL2, newT2, oldW, oldH, gid, ovalSnap);
                }
                else
                {
                    TryHidePictureBorder(pic);
                    if (sidePanel)
                    {
                        var rectSnap = InsetFigureUserOptions.FromSnapshot(InsetFigureStyleStore.LoadOrDefault());
                        rectSnap.DecorLineWeightPt = decorLineStyle.WeightPt;
                        rectSnap.DecorDashStyle = decorLineStyle.DashStyle;
                        rectSnap.DecorLineColorOleRgb = decorLineStyle.ColorOleRgb;
                        AddMagnifyRectOutline(slide, newL2, newT2, oldW, oldH, gid, rectSnap);
                    }
                    else
                    {
                        ApplyInsetPictureBorder(pic, decorLineStyle);
                    }
                }

                // Calibration is stored against the crop's pixel size, matching the picture that
                // was actually inserted.
                if (nmPair > 0d)
                    SemImageIntrinsicsTags.SetCalibrationTags(pic, nmPair, rwPhys, rhPhys, "inset_magnify");

                // ZOrder(0) brings the picture to front; failure is ignored since layering is
                // cosmetic.
                try { dynamic _dpic = pic; _dpic.ZOrder(0); } catch { }
                // The quick scale margin fraction is copied from the main picture so the inset's
                // scale bar sits consistently.
                QuickScaleBarService.ApplyInsetPictureQuickScaleMarginFractionFromMain(main, pic);
                if (nmPair > 0d)
                {
                    // Scale bar insertion failures are swallowed so the refresh still finishes
                    // with connectors and tags in place.
                    try
                    {
                        if (sidePanel)
                            InsertAlignedSidePanelScaleBars(app, slide, main, pic, nmPair, rwPhys, oldW);
                        else
                            InsertIntegerInsetScaleBar(app, slide, pic, nmPair, rwPhys, oldW);
                    }
                    catch
                    {
                    }
                }

                // 记录当前框选对应的裁切范围
                InsetFigureTags.SetOrAdd(decorRect, "EVNERIA_INSET_DECOR_NORM", cropKey);

                // Connector options mirror the fast path but also carry the circle flags so
                // circular insets get matching connector geometry.
                var snap = InsetFigureUserOptions.FromSnapshot(InsetFigureStyleStore.LoadOrDefault());
                if (sidePanel)
                {
                    ApplySidePanelDataFigurePreset(snap, sidePlacement);
                }
                else
                {
                    snap.LocalConnectorStyle = LocalMagnifyConnectorStyle.DoubleLine;
                }
                snap.LocalSampleUseCircle = useCircle;
                snap.LocalMagnifyUseCircle = useCircle;
                // Connectors now target the new inset box rather than the deleted one.
                ReplaceMagnifyConnectorLines(slide, gid, iL, iT, iW, iH, newL2, newT2, oldW, oldH, snap, decorLineStyle);

                try
                {
                    // Scale bars are re-synced to all pictures, then the inset's bars, and in
                    // side-panel mode the main picture's bars, are raised.
                    QuickScaleBarService.SyncQuickScaleBarsToPictures(slide);
                    QuickScaleBarService.BringQuickScaleForPictureIdToFront(slide, pic.Id);
                    if (sidePanel)
                        QuickScaleBarService.BringQuickScaleForPictureIdToFront(slide, main.Id);
                }
                catch { }
                // Connectors are raised last so they end up above the new picture and scale bars.
                BringMagnifyConnectorToFront(slide, gid);
                return true;
            }
            finally
            {
                // Runs on every return path, including early failures after the temp names were
                // created.
                TryDelete(tmpExport);
                TryDelete(tmpCropped);
            }
        }

        /// <summary>
        /// main 物理导出后按外接框裁，再写回 PNG 供下图布局使用。circularMask 时只把圆外 PNG Alpha 设 0。
        /// </summary>
        private static bool TryCropMagnifyRegionFromMain(Microsoft.Office.Interop.PowerPoint.Shape main,
            float iL, float iT, float iW, float iH, string tmpExport, string tmpCropped, out int rwPhys, out int rhPhys,
            out double nmPerPixelForSharp, float embedWidthPt = 0f, float embedHeightPt = 0f,
            bool circularMask = false)
        {
            // Outputs are zeroed first so every false return leaves callers with 0 sizes and no
            // calibration.
            rhPhys = rwPhys = 0;
            nmPerPixelForSharp = 0d;
            if (main == null || string.IsNullOrWhiteSpace(tmpExport) || string.IsNullOrWhiteSpace(tmpCropped))
                return false;
            float ml, mt, mw, mh;
            if (!GetRectSlideAabbUnrotated(main, out ml, out mt, out mw, out mh))
                return false;

            // Overlap edges become fractions of the main box clamped to 0..1, independent of the
            // export's pixel size.
            float normL = Math.Max(0f, Math.Min(1f, (iL - ml) / mw));
            float normT = Math.Max(0f, Math.Min(1f, (iT - mt) / mh));
            float normR = Math.Max(0f, Math.Min(1f, (iL + iW - ml) / mw));
            float normB = Math.Max(0f, Math.Min(1f, (iT + iH - mt) / mh));
            // A region that collapses after clamping has nothing to crop.
            if (normR <= normL || normB <= normT)
                return false;

            if (!TryExportMainPictureHiResForInset(main, tmpExport))
            {
                MessageBox.Show("导出主图失败。", ProductBrand.Caption("图中图"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }

            // Loading as Color yields a 3-channel BGR image, so any alpha in the export is
            // dropped.
            using (var img = Cv2.ImRead(tmpExport, ImreadModes.Color))
            {
                if (img.Empty())
                    return false;

                int imW = img.Width, imH = img.Height;
                if (imW < 2 || imH < 2)
                    return false;

                // Floor on the start and ceiling on the end cover partially touched pixels; e.g.
                // normL 0.25 and normR 0.5 on a 2000 px export give x0 500 and x1 1000.
                int x0 = (int)Math.Floor(normL * imW);
                int y0 = (int)Math.Floor(normT * imH);
                int x1 = (int)Math.Ceiling(normR * imW);
                int y1 = (int)Math.Ceiling(normB * imH);
                // Clamping keeps the start inside the image and guarantees the rectangle is at
                // least 1 px wide and high.
                x0 = Math.Max(0, Math.Min(x0, imW - 1));
                y0 = Math.Max(0, Math.Min(y0, imH - 1));
                x1 = Math.Max(x0 + 1, Math.Min(x1, imW));
                y1 = Math.Max(y0 + 1, Math.Min(y1, imH));

                int cropW = x1 - x0, cropH = y1 - y0;
                if (cropW < 1 || cropH < 1)
                    return false;

                // Example target: a 100×80 pt frame with a 120×80 pt embed gives a ratio of 80/80
                // = 1, raised to 2, times 220 = 440 px, above the 320 floor.
                float frameUniformShort = Math.Min(iW, iH);
                float embedScaleHintPt = embedWidthPt > 1f && embedHeightPt > 1f
                    ? Math.Min(embedWidthPt, embedHeightPt)
                    : Math.Min(mw, mh) * 0.35f;
                float dispScaleForSharp = embedScaleHintPt / Math.Max(1f, frameUniformShort);
                int sharpMin = (int)Math.Round(Math.Max(320d, Math.Max((double)dispScaleForSharp, 2d) * 220d));
                // When the embed is nearly as large as the main picture, as in side-panel mode,
                // the target grows to at least the export's and the source's short side.
                if (embedScaleHintPt >= Math.Min(mw, mh) * 0.8f)
                {
                    sharpMin = Math.Max(sharpMin, Math.Min(imW, imH));
                    if (SemImageIntrinsicsTags.TryGetSourcePixelSize(main,
                        out int intrW, out int intrH)
                        && intrW > 0 && intrH > 0)
                    {
                        sharpMin = Math.Max(sharpMin, Math.Min(intrW, intrH));
                    }
                }

                // The ROI Mat shares memory with img; EnsureInsetCropSharpEnough always returns a
                // separate Mat, so disposing both is valid.
                var roi = new OpenCvSharp.Rect(x0, y0, cropW, cropH);
                try
                {
                    using (var cropPre = new Mat(img, roi))
                    using (var crop = EnsureInsetCropSharpEnough(cropPre, sharpMin))
                    {
                        rwPhys = crop.Width;
                        rhPhys = crop.Height;
                        // Calibration for the crop is derived from its fraction of the main width
                        // and its final pixel width.
                        SemImageIntrinsicsTags.TryDeriveNmPerPixelForMagnifyCrop(
                            main, normR - normL, rwPhys, out nmPerPixelForSharp);
                        if (circularMask)
                        {
                            using (var bgra = new Mat())
                            {
                                Cv2.CvtColor(crop, bgra, ColorConversionCodes.BGR2BGRA);
                                // The circle is centred in the crop with radius half the short
                                // side, so only the corners become transparent.
                                double cx = (rwPhys - 1) * 0.5;
                                double cy = (rhPhys - 1) * 0.5;
                                // 最大内切圆：顶/底点与左/右边水平居中相切，只舍去四角
                                double rPix = Math.Min(rwPhys, rhPhys) * 0.5;
                                using (var mask = new Mat(rhPhys, rwPhys, MatType.CV_8UC1))
                                {
                                    mask.SetTo(Scalar.All(0d), null);
                                    Cv2.Circle(mask, new OpenCvSharp.Point((int)Math.Round(cx), (int)Math.Round(cy)),
                                        (int)Math.Round(rPix), Scalar.All(255), -1, LineTypes.AntiAlias);
                                    // The alpha channel is replaced by the antialiased mask,
                                    // giving 255 inside and 0 outside.
                                    var ch = Cv2.Split(bgra);
                                    try
                                    {
                                        ch[3].Dispose();
                                        ch[3] = mask.Clone();
                                        Cv2.Merge(ch, bgra);
                                    }
                                    finally
                                    {
                                        foreach (var m in ch) m?.Dispose();
                                    }
                                }
                                // PNG keeps the 4-channel alpha, which the inserted picture uses
                                // for its circular shape.
                                Cv2.ImWrite(tmpCropped, bgra);
                            }
                        }
                        else
                        {
                            Cv2.ImWrite(tmpCropped, crop);
                        }
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    // Any OpenCV or file error is reported to the user and turned into a false
                    // return.
                    MessageBox.Show("裁切放大区失败：" + ex.Message, ProductBrand.Caption("图中图"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return false;
                }
            }
        }

        /// <summary>
        /// 将主图导出为 PNG。优先使用源文件，其次高分导出，
        /// 均不可用时回退到按放大像素尺寸的形状导出。
        /// </summary>
        private static bool TryExportMainPictureHiResForInset(Microsoft.Office.Interop.PowerPoint.Shape main, string tmpExport)
        {
            // Three sources are tried in order: the recorded origin file, a high-resolution
            // export, then PowerPoint's own shape export.
            if (main == null || string.IsNullOrWhiteSpace(tmpExport))
                return false;

            try
            {
                // 该图片有源文件 → 直接用源 PNG（原始全分辨率，不经 PPT 任何渲染）。
                try
                {
                    string origin = EVNERIA.Services.Schematic.SchematicOriginStore.TryGetOriginPath(main);
                    // Files of 64 bytes or less are treated as unusable and skipped.
                    if (!string.IsNullOrWhiteSpace(origin)
                        && System.IO.File.Exists(origin)
                        && new System.IO.FileInfo(origin).Length > 64)
                    {
                        // Copying is skipped when the origin is already the target path.
                        if (!string.Equals(origin, tmpExport, StringComparison.OrdinalIgnoreCase))
                            System.IO.File.Copy(origin, tmpExport, overwrite: true);
                        return true;
                    }
                }
                catch { }

                // 高分导出
                var hr = EVNERIA.Services.Schematic.SchematicPictureIo.ExportPngHiRes(main);
                if (!string.IsNullOrWhiteSpace(hr) && System.IO.File.Exists(hr)
                    && new System.IO.FileInfo(hr).Length > 64)
                {
                    if (!string.Equals(hr, tmpExport, StringComparison.OrdinalIgnoreCase))
                    {
                        System.IO.File.Copy(hr, tmpExport, overwrite: true);
                        try { System.IO.File.Delete(hr); } catch { }
                    }
                    return true;
                }
            }
            catch { }

            // 高分导出不可用时的回退：按显示尺寸的 6 倍请求像素（上限 12000）。
            try
            {
                // The fallback asks for 6 pixels per point with a 16 px floor and a 12000 px cap;
                // e.g. a 300 pt wide picture exports 1800 px wide.
                int targetW = (int)Math.Round(Math.Max(16, main.Width * 6.0));
                int targetH = (int)Math.Round(Math.Max(16, main.Height * 6.0));
                targetW = Math.Min(12000, targetW);
                targetH = Math.Min(12000, targetH);
                dynamic dmain = main;
                dmain.Export(tmpExport, PpShapeFormat.ppShapeFormatPNG, targetW, targetH);
                return System.IO.File.Exists(tmpExport) && new System.IO.FileInfo(tmpExport).Length > 64;
            }
            catch
            {
                // The last resort uses the default export size and only checks that the file
                // exists.
                try
                {
                    dynamic dmain = main;
                    dmain.Export(tmpExport, PpShapeFormat.ppShapeFormatPNG);
                    return System.IO.File.Exists(tmpExport);
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// OpenCvSharp：导出裁切若边长过小则按比例放大后做 Lanczos 采样并锐化，避免插入后放大显示而观感模糊。
        /// </summary>
        private static Mat EnsureInsetCropSharpEnough(Mat crop, int minShortPx)
        {
            if (crop == null || crop.Empty())
                return crop;
            // The requested short side is clamped to 64..8000 px.
            minShortPx = Math.Max(64, Math.Min(8000, minShortPx));
            int curShort = Math.Min(crop.Width, crop.Height);
            // A clone is returned even when no scaling is needed, so the caller always owns a
            // distinct Mat.
            if (curShort >= minShortPx)
                return crop.Clone();
            // Example: a 200×100 crop with target 440 gives scale 4.4 and a 880×440 result.
            double scale = (double)minShortPx / curShort;
            int newW = Math.Max(1, (int)Math.Round(crop.Width * scale));
            int newH = Math.Max(1, (int)Math.Round(crop.Height * scale));
            // Each side is capped at 12000 px independently.
            newW = Math.Min(12000, newW);
            newH = Math.Min(12000, newH);
            var dst = new Mat();
            Cv2.Resize(crop, dst, new OpenCvSharp.Size(newW, newH), 0, 0, InterpolationFlags.Lanczos4);
            // Unsharp masking: for scale 4.4, sigma = min(1.8, 0.978) and amount = min(0.55,
            // 0.492), so dst becomes 1.492×dst − 0.492×blur.
            if (scale >= 1.6)
            {
                using (var blur = new Mat())
                {
                    double sigma = Math.Min(1.8, 0.45 + scale * 0.12);
                    Cv2.GaussianBlur(dst, blur, new OpenCvSharp.Size(0, 0), sigma);
                    double amt = Math.Min(0.55, 0.22 + (scale - 1.0) * 0.08);
                    Cv2.AddWeighted(dst, 1.0 + amt, blur, -amt, 0, dst);
                }
            }
            return dst;
        }
        /// <summary>
        /// Stores the normalized crop key on a frame, using the same key format the refresh
        /// compares against.
        /// </summary>
        private static void SetDecorCropNormFromIntersection(Microsoft.Office.Interop.PowerPoint.Shape decor,
            Microsoft.Office.Interop.PowerPoint.Shape main, float iL, float iT, float iW, float iH)
        {
            if (decor == null || main == null) return;
            InsetFigureTags.SetOrAdd(decor, "EVNERIA_INSET_DECOR_NORM", BuildDecorCropNormKey(main, iL, iT, iW, iH));
        }

        /// <summary>
        /// Returns an empty string when the main box cannot be read or is under 0.001 pt on a side;
        /// otherwise four clamped fractions, invariant culture, five decimals.
        /// </summary>
        private static string BuildDecorCropNormKey(Microsoft.Office.Interop.PowerPoint.Shape main, float iL, float iT, float iW, float iH)
        {
            float ml, mt, mw, mh;
            if (!GetRectSlideAabbUnrotated(main, out ml, out mt, out mw, out mh)
                || mw < 0.001f || mh < 0.001f)
                return string.Empty;
            float normL = Math.Max(0f, Math.Min(1f, (iL - ml) / mw));
            float normT = Math.Max(0f, Math.Min(1f, (iT - mt) / mh));
            float normR = Math.Max(0f, Math.Min(1f, (iL + iW - ml) / mw));
            float normB = Math.Max(0f, Math.Min(1f, (iT + iH - mt) / mh));
            return string.Format(CultureInfo.InvariantCulture, "{0:F5},{1:F5},{2:F5},{3:F5}", normL, normT, normR, normB);
        }

        /// <summary>
        /// Shapes are collected by AppendAllShapes; the first inset picture with a case-insensitive
        /// matching group id and magnify mode is taken. Its stored main Id is then parsed and
        /// matched against arrange-target pictures. A missing inset, an unparsable Id or no
        /// matching main returns false.
        /// </summary>
        private static bool TryResolveMagnifyGroup(Microsoft.Office.Interop.PowerPoint.Slide slide, string gid,
            out Microsoft.Office.Interop.PowerPoint.Shape inset, out Microsoft.Office.Interop.PowerPoint.Shape main)
        {
            inset = null;
            main = null;
            if (slide == null || string.IsNullOrEmpty(gid))
                return false;
            var all = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
            AppendAllShapes(slide.Shapes, all);
            foreach (var shp in all)
            {
                if (!InsetFigureTags.IsInsetPicture(shp))
                    continue;
                if (!string.Equals(InsetFigureTags.Get(shp, "EVNERIA_INSET_GID"), gid, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!string.Equals(InsetFigureTags.Get(shp, "EVNERIA_INSET_MODE"), "magnify", StringComparison.OrdinalIgnoreCase))
                    continue;
                inset = shp;
                break;
            }
            if (inset == null)
                return false;
            int mainId;
            if (!int.TryParse(InsetFigureTags.Get(inset, "EVNERIA_INSET_MAIN_ID"), NumberStyles.Integer, CultureInfo.InvariantCulture, out mainId))
                return false;
            foreach (var shp in all)
            {
                if (!ShapePictureHelper.IsArrangeTargetPicture(shp))
                    continue;
                if (shp.Id != mainId)
                    continue;
                main = shp;
                return true;
            }
            return false;
        }
    }
}
