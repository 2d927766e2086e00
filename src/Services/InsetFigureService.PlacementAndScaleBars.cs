/*
 * Computes where an inset (magnified) picture goes relative to a main picture, keeps side panels
 * on the slide, and adds calibrated scale bars to the inset and main pictures. Positions come from
 * pure arithmetic helpers that return (Left, Top) in slide points. TryClampSidePanelToSlide may
 * then adjust the position and flip the stored side-panel placement. Scale-bar helpers convert nm
 * per pixel and the pixel-per-point ratio of each picture into a bar length in points, then hand
 * drawing to QuickScaleBarService. Most COM work is wrapped in try/catch so a failed decoration
 * leaves the rest of the figure in place.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Marshal = System.Runtime.InteropServices.Marshal;
using Office = Microsoft.Office.Core;
using PPT = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static partial class InsetFigureService
    {
        /// <summary>
        /// Draws a straight line between the segment's endpoints and tags it with the inset decor
        /// marker and the group id so it can be found with the rest of the group. A styling failure
        /// is ignored and the line is still tagged; any other failure is swallowed.
        /// </summary>
        private static void AddConnectorLineDecor(PPT.Slide slide, string gid, InsetConnectorSegment seg, InsetDecorLineStyle style)
        {
            try
            {
                dynamic sld = slide;
                dynamic line = sld.Shapes.AddLine(seg.X1, seg.Y1, seg.X2, seg.Y2);
                try
                {
                    ApplyDecorLineStyle(line.Line, style);
                }
                catch
                {
                }

                InsetFigureTags.SetOrAdd((PPT.Shape)line, "EVNERIA_INSET_DECOR", "2");
                InsetFigureTags.SetOrAdd((PPT.Shape)line, "EVNERIA_INSET_GID", gid);
            }
            catch
            {
            }
        }

        /// <summary>安全读取形状类型；自动连接器在部分版本中读 Type 可能为未指定/无效 COM，需单独捕获。</summary>
        private static bool TryGetShapeType(PPT.Shape sh, out int typeVal)
        {
            // On null input or a COM exception the method returns false and typeVal stays 0, so
            // callers must check the result before using the value.
            typeVal = 0;
            if (sh == null) return false;
            try
            {
                typeVal = (int)((dynamic)sh).Type;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Corner anchors inset the picture by mrg from the two nearest edges of the main picture.
        /// CenterFloat and unknown values centre it horizontally and put its top 10% of the main
        /// height below the main top; for example mT=100, mH=300 gives T=130.
        /// </summary>
        private static (float L, float T) InsetPositionOnMain(float mL, float mT, float mW, float mH, float inW, float inH, float mrg, InsetFigureAnchor a)
        {
            switch (a)
            {
                case InsetFigureAnchor.TopRight:
                    return (mL + mW - mrg - inW, mT + mrg);
                case InsetFigureAnchor.TopLeft:
                    return (mL + mrg, mT + mrg);
                case InsetFigureAnchor.BottomRight:
                    return (mL + mW - mrg - inW, mT + mH - mrg - inH);
                case InsetFigureAnchor.BottomLeft:
                    return (mL + mrg, mT + mH - mrg - inH);
                case InsetFigureAnchor.CenterFloat:
                default:
                    return (mL + (mW - inW) * 0.5f, mT + mH * 0.1f);
            }
        }

        /// <summary>旁置：右侧、与主图<strong>等宽</strong>；与主图间隙为指定 pt。</summary>
        private static (float L, float T) InsetPositionSameSizeRightOfMain(float mainLeft, float mainTop, float mainWidth, float gapPt)
        {
            // With Right placement only the left, top and width of the main picture are used, so
            // the zero heights do not affect the result; the inset is assumed to be as wide as the
            // main picture.
            return InsetPositionSidePanel(mainLeft, mainTop, mainWidth, 0f, mainWidth, 0f, gapPt, InsetSidePanelPlacement.Right);
        }

        /// <summary>
        /// Internal pass-through so code outside this class can use the same side-panel arithmetic.
        /// </summary>
        internal static (float L, float T) InsetPositionSidePanelPublic(
            float mainLeft, float mainTop, float mainWidth, float mainHeight,
            float insetWidth, float insetHeight, float gapPt, InsetSidePanelPlacement placement)
        {
            return InsetPositionSidePanel(mainLeft, mainTop, mainWidth, mainHeight, insetWidth, insetHeight, gapPt, placement);
        }

        /// <summary>
        /// Internal pass-through to the private crop helper, with the same arguments.
        /// </summary>
        internal static void SetDecorCropNormFromIntersectionPublic(PPT.Shape decor, PPT.Shape main, float iL, float iT, float iW, float iH)
        {
            SetDecorCropNormFromIntersection(decor, main, iL, iT, iW, iH);
        }

        private static (float L, float T) InsetPositionSidePanel(
            float mainLeft, float mainTop, float mainWidth, float mainHeight,
            float insetWidth, float insetHeight, float gapPt, InsetSidePanelPlacement placement)
        {
            // Negative gaps are treated as 0, so the panel never overlaps the main picture because
            // of the gap value. Left and Above subtract the inset size, while Right and Below add
            // the main size; for example Left with mainLeft=200, g=10, insetWidth=150 gives L=40.
            float g = Math.Max(0f, gapPt);
            switch (placement)
            {
                case InsetSidePanelPlacement.Left:
                    return (mainLeft - g - insetWidth, mainTop);
                case InsetSidePanelPlacement.Above:
                    return (mainLeft, mainTop - g - insetHeight);
                case InsetSidePanelPlacement.Below:
                    return (mainLeft, mainTop + mainHeight + g);
                case InsetSidePanelPlacement.Right:
                default:
                    return (mainLeft + mainWidth + g, mainTop);
            }
        }

        /// <summary>旁置（左/右）时的横向夹紧；纵向始终限制在幻灯片内。</summary>
        private static void TryClampSidePanelToSlide(
            PPT.Slide slide, float mainLeft, float mainTop, float mainWidth, float mainHeight,
            float insetWidth, float insetHeight, float gapPt, ref (float L, float T) pos, InsetFigureUserOptions opt)
        {
            if (slide == null)
            {
                return;
            }

            float sw, sh;
            try
            {
                // The slide size comes from the owning presentation; if reading it fails, the
                // position is left as it is.
                var pres = (PPT.Presentation)((PPT._Slide)slide).Parent;
                sw = (float)((PPT._Presentation)pres).PageSetup.SlideWidth;
                sh = (float)((PPT._Presentation)pres).PageSetup.SlideHeight;
            }
            catch
            {
                return;
            }

            // A null options object is handled as Right placement. In that case the flipped
            // placement is not written back.
            var si = opt?.SidePanelPlacement ?? InsetSidePanelPlacement.Right;
            // Keeps a 6 pt margin at every slide edge. Example: slide width 960, main at 500 with
            // width 300, gap 10, inset 300 gives L=810; 810+300 exceeds 954, so
            // leftAlt=500-10-300=190, which is at least 6, and the panel moves to the left.
            if (si == InsetSidePanelPlacement.Right && pos.L + insetWidth > sw - 6f)
            {
                float leftAlt = mainLeft - gapPt - insetWidth;
                if (leftAlt >= 6f)
                {
                    pos = (leftAlt, pos.T);
                    if (opt != null)
                    {
                        opt.SidePanelPlacement = InsetSidePanelPlacement.Left;
                    }
                }
                else
                {
                    // Neither side fits, so the panel is pushed left until its right edge sits 6
                    // pt from the slide edge, but never past 6 pt from the left. The user is then
                    // told the layout is tight.
                    pos.L = Math.Max(6f, sw - 6f - insetWidth);
                    MessageBox.Show(
                        "旁置后总宽接近或超过幻灯片宽度，已尽量夹紧。建议缩小主图或改用角内嵌局放。",
                        ProductBrand.Caption("图中图"),
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            else if (si == InsetSidePanelPlacement.Left && pos.L < 6f)
            {
                float rightAlt = mainLeft + mainWidth + gapPt;
                if (rightAlt + insetWidth <= sw - 6f)
                {
                    // Top is reset to mainTop here, while the Right-to-Left flip above keeps the
                    // current top.
                    pos = (rightAlt, mainTop);
                    if (opt != null)
                    {
                        opt.SidePanelPlacement = InsetSidePanelPlacement.Right;
                    }
                }
                else
                {
                    // Neither side fits, so the panel is pinned to the left margin even if it then
                    // runs off the right edge.
                    pos.L = 6f;
                }
            }

            // The vertical clamp runs for every placement. If the inset is taller than the slide,
            // the top check wins and T ends up at 6.
            if (pos.T < 6f)
            {
                pos.T = 6f;
            }

            if (pos.T + insetHeight > sh - 6f)
            {
                pos.T = Math.Max(6f, sh - 6f - insetHeight);
            }
        }

        private static void WarnIfSidePanelExceedsTypicalColumn(
            float mainWidthPt, float gapPt, float insetWidthPt)
        {
            const double cm = 2.54;
            // Converts points to cm using 72 pt per inch and 2.54 cm per inch. For example,
            // 300+10+250=560 pt gives about 19.76 cm, which is above the 19.5 cm limit, so the
            // warning is shown; 550 pt gives about 19.40 cm and no warning.
            double totalCm = (mainWidthPt + gapPt + insetWidthPt) * cm / 72.0;
            if (totalCm <= 19.5)
            {
                return;
            }

            MessageBox.Show(
                string.Format(CultureInfo.CurrentCulture,
                    "旁置后主图+放大图总宽约 {0:0.0} cm，可能超过常见期刊双栏版心。可用「期刊版心」收拢，或先缩小主图。",
                    totalCm),
                ProductBrand.Caption("图中图"),
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary><see cref="SemImageIntrinsicsTags"/> 的 nm/px 为合成图中<strong>该放大格</strong>的换算；优先于快捷标尺的主图 nm/px，避免比例尺变细或条长错误。</summary>
        private static void TryInsertCalibratedBarForInsetWithDerivedIntrinsics(
            PPT.Application app, PPT.Slide slide, PPT.Shape insetPicture, int exportedWidthPx, float insetSlideWidthPt, double nmppEmbed)
        {
            // Needs the exported pixel width, an inset at least 2 pt wide, and a positive nm/px
            // from the derived intrinsics; otherwise no bar is added.
            if (app == null || slide == null || insetPicture == null
                || exportedWidthPx <= 0 || insetSlideWidthPt < 2f || nmppEmbed <= 0)
            {
                return;
            }

            try
            {
                InsertIntegerInsetScaleBar(app, slide, insetPicture, nmppEmbed, exportedWidthPx, insetSlideWidthPt);
            }
            catch
            {
                /* ignore */
            }
        }

        /// <summary>
        /// Tries to give the inset and main pictures matching scale bars: the same nm value and
        /// label, but each bar length comes from that picture's own nm/px and pixel-per-point
        /// ratio.
        /// </summary>
        private static void InsertAlignedSidePanelScaleBars(
            PPT.Application app, PPT.Slide slide, PPT.Shape main, PPT.Shape inset,
            double nmpp, int insetRasterWidthPx, float insetSlideWidthPt)
        {
            if (app == null || slide == null || main == null || inset == null || nmpp <= 0d)
            {
                return;
            }

            // Reuses the main picture's existing calibrated reference only if a bar of that length
            // fits in 85% of the inset width.
            if (QuickScaleBarService.TryGetCalibratedRefNm(slide, main, out double refNm, out var refTxt)
                && refNm > 0d
                && !string.IsNullOrWhiteSpace(refTxt)
                && MagnifyRefNmFitsPicture(refNm, nmpp, insetRasterWidthPx, insetSlideWidthPt))
            {
                InsertScaleBarWithExactRefNm(
                    app, slide, inset, nmpp, insetRasterWidthPx, insetSlideWidthPt, refNm, refTxt);
            }
            else
            {
                // Without a reusable reference, the target is one quarter of the inset's field
                // width in nm, rounded to a 1/2/5×10ⁿ value. That value and its label are then
                // also offered to the main picture.
                ResolveIntegerInsetScaleBar(
                    nmpp * insetRasterWidthPx * 0.25, nmpp, insetSlideWidthPt, insetRasterWidthPx,
                    out refTxt, out refNm, out _);
                InsertScaleBarWithExactRefNm(
                    app, slide, inset, nmpp, insetRasterWidthPx, insetSlideWidthPt, refNm, refTxt);

                if (!QuickScaleBarService.ShapeHasCalibratedQuickScaleDecoration(slide, main)
                    && SemImageIntrinsicsTags.TryGetNmPerPixel(main, out var mainNmpp)
                    && mainNmpp > 0d)
                {
                    // When no source pixel size is tagged, the width in points is converted to
                    // pixels at 96 dpi with a floor of 64 px; for example 300 pt gives 400 px.
                    if (!SemImageIntrinsicsTags.TryGetSourcePixelSize(main, out int mainPx, out _) || mainPx <= 0)
                    {
                        mainPx = Math.Max(64, (int)Math.Round(main.Width * 96.0 / 72.0));
                    }

                    if (MagnifyRefNmFitsPicture(refNm, mainNmpp, mainPx, main.Width))
                    {
                        InsertScaleBarWithExactRefNm(
                            app, slide, main, mainNmpp, mainPx, main.Width, refNm, refTxt);
                    }
                    else
                    {
                        // If the shared value would be too long on the main picture, the main
                        // picture gets its own rounded value instead, so the two labels can
                        // differ.
                        InsertIntegerInsetScaleBar(app, slide, main, mainNmpp, mainPx, main.Width);
                    }
                }
            }

            try
            {
                // Raises the bars above the pictures, inset first and then main, so neither bar is
                // hidden behind the pictures.
                QuickScaleBarService.BringQuickScaleForPictureIdToFront(slide, inset.Id);
                QuickScaleBarService.BringQuickScaleForPictureIdToFront(slide, main.Id);
            }
            catch
            {
                /* ignore */
            }
        }

        private static bool MagnifyRefNmFitsPicture(double refNm, double nmpp, int rasterWidthPx, float slideWidthPt)
        {
            if (refNm <= 0d || nmpp <= 0d || rasterWidthPx <= 0 || slideWidthPt < 2f)
            {
                return false;
            }

            // Bar length in points is refNm / nmpp pixels divided by pixels per point. Example:
            // refNm 1000, nmpp 2, 800 px over 200 pt gives 500 px / 4 = 125 pt, which is at most
            // 170 pt (85% of 200), so it fits.
            double pxPerPt = rasterWidthPx / Math.Max(1e-6, slideWidthPt);
            double linePt = refNm / nmpp / pxPerPt;
            return linePt <= slideWidthPt * 0.85;
        }

        /// <summary>放大格标 = 主图标 × refNm / meagnifyNmpp；长度按<strong>本掌体</strong> px/pt 落线（与主图 nm/px 混用会错长）。</summary>
        private static void InsertScaleBarWithExactRefNm(
            PPT.Application app, PPT.Slide slide, PPT.Shape picture, double nmpp, int rasterWidthPx, float slideWidthPt,
            double refNm, string label)
        {
            // Invalid sizes or scales skip the bar entirely rather than drawing one with a wrong
            // length.
            if (app == null || slide == null || picture == null
                || nmpp <= 0d || rasterWidthPx <= 0 || slideWidthPt < 2f || refNm <= 0d)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(label))
            {
                // A blank label is rebuilt from refNm, so the text always matches the value used
                // for the length.
                label = QuickScaleBarService.FormatRefNmLabel(refNm);
            }

            double pxPerPt = rasterWidthPx / Math.Max(1e-6, slideWidthPt);
            // Bars are never shorter than 4 pt, even when the computed length is smaller.
            float linePt = (float)Math.Max(4.0, refNm / nmpp / pxPerPt);
            QuickScaleBarService.InsertCalibratedReferenceBar(
                app, picture, linePt, label, refNm, 0f, 0f, placeAtGuideRelative: false, slide);
        }

        /// <summary>主图尚无标定比例尺时补加，保证主图/放大格格式一致。</summary>
        private static void EnsureMainPictureHasScaleBar(
            PPT.Application app, PPT.Slide slide, PPT.Shape main, double nmpp)
        {
            if (app == null || slide == null || main == null || nmpp <= 0d)
            {
                return;
            }

            // An existing calibrated bar on the main picture is left alone, so calling this twice
            // does not add a second bar.
            if (QuickScaleBarService.ShapeHasCalibratedQuickScaleDecoration(slide, main))
            {
                return;
            }

            if (!SemImageIntrinsicsTags.TryGetSourcePixelSize(main, out int rasterWidthPx, out _) || rasterWidthPx <= 0)
            {
                rasterWidthPx = Math.Max(64, (int)Math.Round(main.Width * 96.0 / 72.0));
            }

            // Uses the main picture's own width in both the pixel and point terms, so its bar
            // matches the main picture's scale.
            InsertIntegerInsetScaleBar(app, slide, main, nmpp, rasterWidthPx, main.Width);
            try
            {
                QuickScaleBarService.BringQuickScaleForPictureIdToFront(slide, main.Id);
            }
            catch
            {
                /* ignore */
            }
        }

        private static void InsertIntegerInsetScaleBar(
            PPT.Application app, PPT.Slide slide, PPT.Shape insetPicture, double nmpp, int rasterWidthPx, float insetSlideWidthPt)
        {
            if (app == null || slide == null || insetPicture == null
                || nmpp <= 0d || rasterWidthPx <= 0 || insetSlideWidthPt < 2f)
            {
                return;
            }

            string lbl;
            double refNm;
            float linePt;
            // The preferred length is a quarter of the field width in nm. Example: nmpp 2 and 800
            // px give 400 nm, which rounds to 500 nm; at 800 px over 200 pt that is 500/2/4 = 62.5
            // pt.
            ResolveIntegerInsetScaleBar(
                nmpp * rasterWidthPx * 0.25, nmpp, insetSlideWidthPt, rasterWidthPx,
                out lbl, out refNm, out linePt);
            QuickScaleBarService.InsertCalibratedReferenceBar(
                app, insetPicture, linePt, lbl, refNm, 0f, 0f, placeAtGuideRelative: false, slide);
        }

        private static void ResolveIntegerInsetScaleBar(
            double preferredRefNm, double nmpp, float slideWidthPt, int rasterWidthPx,
            out string label, out double refNmRounded, out float linePt)
        {
            // Negative preferences fall to 0, which PickNiceScaleBarRefNm maps to 1 nm.
            if (preferredRefNm < 0d)
            {
                preferredRefNm = 0d;
            }

            refNmRounded = PickNiceScaleBarRefNm(preferredRefNm);
            label = QuickScaleBarService.FormatRefNmLabel(refNmRounded);
            double pxPerPt = rasterWidthPx / Math.Max(1e-6, slideWidthPt);
            // Same length formula and 4 pt minimum as InsertScaleBarWithExactRefNm, applied to the
            // rounded value.
            linePt = (float)Math.Max(4.0, refNmRounded / nmpp / pxPerPt);
        }

        /// <summary>整数刻度（含旁置放大格）：1/2/5×10ⁿ 整数 nm。</summary>
        private static double PickNiceScaleBarRefNm(double preferredRefNm)
        {
            if (preferredRefNm <= 0d)
            {
                return 1d;
            }

            // Candidates are 1, 2 and 5 times 10^(n-1), 10^n and 10^(n+1). The winner is the one
            // with the smallest log ratio to the preference, and on a tie the earlier, smaller
            // candidate is kept. Example: 370 gives n=2; 500 (ratio about 1.35) beats 200 (about
            // 1.85).
            double exp10 = Math.Floor(Math.Log10(preferredRefNm));
            double best = 1d;
            double bestDist = double.MaxValue;
            for (double e = exp10 - 1d; e <= exp10 + 1d; e += 1d)
            {
                double scale = Math.Pow(10d, e);
                foreach (double mul in new[] { 1d, 2d, 5d })
                {
                    double cand = mul * scale;
                    // Values below 1 nm are skipped, so the result is always a whole number of at
                    // least 1; a preference of 0.3 gives 1.
                    if (cand < 1d)
                    {
                        continue;
                    }

                    double dist = Math.Abs(Math.Log(cand / preferredRefNm));
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        best = cand;
                    }
                }
            }

            return best;
        }

        private static bool TryPickMainAndRect(PPT.Selection sel, out PPT.Shape main, out PPT.Shape rect)
        {
            main = null;
            rect = null;
            // Scans the whole selection, and a later match replaces an earlier one. A shape that
            // is rect-like is taken as the rectangle even if it is also a picture.
            for (int i = 1; i <= sel.ShapeRange.Count; i++)
            {
                var sh = sel.ShapeRange[i];
                if (IsRectLike(sh))
                {
                    rect = sh;
                }
                else if (ShapePictureHelper.IsArrangeTargetPicture(sh))
                {
                    main = sh;
                }
            }

            return main != null && rect != null;
        }

        private static bool TryPickSingleMainPicture(PPT.Selection sel, out PPT.Shape main)
        {
            main = null;
            if (sel == null) return false;
            for (int i = 1; i <= sel.ShapeRange.Count; i++)
            {
                var sh = sel.ShapeRange[i];
                // Existing inset pictures are ignored. A second qualifying picture makes the pick
                // fail, so the main picture is never ambiguous.
                if (!ShapePictureHelper.IsArrangeTargetPicture(sh) || InsetFigureTags.IsInsetPicture(sh))
                {
                    continue;
                }

                if (main != null)
                {
                    return false;
                }

                main = sh;
            }

            return main != null;
        }

        private static bool TryComputePercentSampleRegion(
            PPT.Shape main, InsetFigureUserOptions opt, out float left, out float top, out float width, out float height)
        {
            left = top = width = height = 0f;
            if (main == null || opt == null) return false;
            if (!GetRectSlideAabbUnrotated(main, out var mx, out var my, out var mw, out var mh) || mw < 2f || mh < 2f)
            {
                return false;
            }

            // Centre percentages are clamped to 0–100 and measured from the main picture's
            // unrotated bounding box.
            var u = Math.Max(0f, Math.Min(100f, opt.LocalSampleCenterXPercent)) / 100f;
            var v = Math.Max(0f, Math.Min(100f, opt.LocalSampleCenterYPercent)) / 100f;
            float cx = mx + mw * u;
            float cy = my + mh * v;
            // Size fraction is twice the radius percent, clamped to 0.06–0.9; the radius percent
            // is raised to at least 1. For example, 10% gives 0.2.
            float r = Math.Max(0.06f, Math.Min(0.9f, 2f * (Math.Max(1f, opt.LocalSampleRadiusPercent) / 100f)));
            // In same-size mode the region keeps the main picture's aspect ratio. Example: 400×300
            // with fraction 0.2 gives 80×60. The region is shifted, not shrunk, to stay inside,
            // which always works because it is at most 90% of each side.
            if (opt.LocalMagnifySameSizeAsMainRight)
            {
                width = mw * r;
                height = mh * r;
                left = cx - width * 0.5f;
                top = cy - height * 0.5f;
                if (left < mx)
                {
                    left = mx;
                }

                if (top < my)
                {
                    top = my;
                }

                if (left + width > mx + mw)
                {
                    left = mx + mw - width;
                }

                if (top + height > my + mh)
                {
                    top = my + mh - height;
                }

                return width >= 2f && height >= 2f;
            }

            // Otherwise the region is a square with half-side equal to radius percent of the
            // shorter side. Example: 400×300 at 10% gives 30 pt, a 60×60 square.
            float radius = Math.Min(mw, mh) * (Math.Max(1f, opt.LocalSampleRadiusPercent) / 100f);
            if (radius < 2f) return false;
            left = cx - radius;
            top = cy - radius;
            width = radius * 2f;
            height = radius * 2f;
            // Here edges are clipped rather than shifted, so a centre on the border halves the
            // square. For example, u=0 leaves a region 30 pt wide.
            if (left < mx)
            {
                width -= mx - left;
                left = mx;
            }

            if (top < my)
            {
                height -= my - top;
                top = my;
            }

            if (left + width > mx + mw)
            {
                width = mx + mw - left;
            }

            if (top + height > my + mh)
            {
                height = my + mh - top;
            }

            return width >= 2f && height >= 2f;
        }

        private static (float L, float T) InsetPositionFromSampleDirection(
            float sampleCenterX, float sampleCenterY, float insetWidth, float insetHeight, float directionDeg, float distancePt)
        {
            // The angle is measured counter-clockwise from the positive X axis. Y is negated
            // because slide coordinates grow downward, so 90° with distance 100 puts the inset
            // centre 100 pt above the sample centre.
            double r = directionDeg * Math.PI / 180.0;
            float dx = (float)(distancePt * Math.Cos(r));
            float dy = (float)(-distancePt * Math.Sin(r));
            float icx = sampleCenterX + dx;
            float icy = sampleCenterY + dy;
            return (icx - insetWidth * 0.5f, icy - insetHeight * 0.5f);
        }
    }
}
