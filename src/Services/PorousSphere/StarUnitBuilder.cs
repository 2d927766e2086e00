/*
 * Builds a five-point star in an off-slide scratch area, optionally punches a centered circular
 * hole through it, and returns the result as a template unit or null. The main method adds the
 * star, styles it, adds a white oval sized from the options, and passes both to the merge helper
 * for subtraction; if that yields a shape, styling is applied again to that shape. Every Office
 * call goes through late-bound dynamic access inside try/catch, so a failing or missing feature
 * falls back to defaults instead of throwing. Scratch shapes are deleted on failure, and the hole
 * is passed to deletion on every path.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;
using PPSlide = Microsoft.Office.Interop.PowerPoint.Slide;
using PPShape = Microsoft.Office.Interop.PowerPoint.Shape;
using PPApplication = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA.Services.PorousSphere
{
    /// <summary>生成带中心小孔的星形单元。</summary>
    internal static class StarUnitBuilder
    {
        /// <summary>
        /// Integer values of the Office shape-type and tri-state enums, passed directly to the
        /// late-bound calls.
        /// </summary>
        private const int MsoShape5pointStar = 92;
        private const int MsoShapeOval = 9;
        private const int MsoTriStateTrue = -1;
        private const int MsoTriStateFalse = 0;

        /// <summary>
        /// Shapes are created at this far-off position, outside the visible slide area; hole
        /// placement is computed relative to it.
        /// </summary>
        private const float ScratchLeft = -9000f;
        private const float ScratchTop = -9000f;
        private const float TemplateSizePt = 100f;

        /// <summary>创建穿孔星形单元（含内部小孔），失败返回 null 由调用方回退。</summary>
        internal static PPShape TryCreatePerforatedStarTemplate(PPApplication app, PPSlide slide, PorousSphereOptions opt)
        {
            if (slide == null || opt == null) return null;
            // Normalize runs before any option value is read.
            opt.Normalize();

            PPShape star = null;
            PPShape hole = null;
            try
            {
                star = TryAddStar(slide, TemplateSizePt, opt.StarPointDepth);
                if (star == null) return null;

                ApplyUnitFill(star, opt.FillOleRgb, opt.FillTransparencyPercent);
                // The size factors cancel, so the radius is CornerRoundPercent × 0.35 points; 10
                // gives 3.5 pt, and anything below 0.5 pt is skipped.
                TryApplySoftEdge(star, TemplateSizePt * opt.CornerRoundPercent / TemplateSizePt * 0.35f);

                // On the 100 pt template the hole diameter in points equals InnerHolePercent, so
                // 20 gives a 20 pt hole.
                float holeSize = TemplateSizePt * (opt.InnerHolePercent / 100f);
                hole = TryAddHole(slide, holeSize);
                if (hole != null)
                {
                    PPShape merged = PorousSphereMergeHelper.TrySubtractPairOperands(app, slide, star, hole);
                    if (merged != null)
                    {
                        star = merged;
                        // The star reference now points at the merged shape, so fill and soft edge
                        // are applied to it afresh.
                        ApplyUnitFill(star, opt.FillOleRgb, opt.FillTransparencyPercent);
                        TryApplySoftEdge(star, TemplateSizePt * opt.CornerRoundPercent / TemplateSizePt * 0.35f);
                    }
                }

                return star;
            }
            catch
            {
                TryDeleteShape(star);
                TryDeleteShape(hole);
                return null;
            }
            finally
            {
                // Runs on success as well as failure; deletion errors are swallowed, so a hole
                // already consumed by the merge causes no exception.
                TryDeleteShape(hole);
            }
        }

        private static PPShape TryAddStar(PPSlide slide, float sizePt, float pointDepthPercent)
        {
            try
            {
                PPShape star = (PPShape)((dynamic)slide).Shapes.AddShape(MsoShape5pointStar, ScratchLeft, ScratchTop, sizePt, sizePt);
                TrySetStarPointDepth(star, pointDepthPercent);
                return star;
            }
            catch
            {
                return null;
            }
        }

        private static void TrySetStarPointDepth(PPShape star, float pointDepthPercent)
        {
            if (star == null) return;
            try
            {
                // Maps the percent to the first adjustment value, clamped to 0.12–0.72; 50 becomes
                // 0.5 and 90 becomes 0.72.
                float depth = Math.Max(0.12f, Math.Min(0.72f, pointDepthPercent / 100f));
                ((dynamic)star).Adjustments[1] = depth;
            }
            catch
            {
                // 部分 Office 版本无法写入星形调节柄，保持默认
            }
        }

        private static PPShape TryAddHole(PPSlide slide, float diameterPt)
        {
            // Holes under 2 pt are not created, so the caller keeps an unperforated star.
            if (diameterPt < 2f) return null;
            try
            {
                // Centers the oval in the 100 pt star box; a 20 pt hole is offset 40 pt from the
                // scratch corner.
                float left = ScratchLeft + (TemplateSizePt - diameterPt) * 0.5f;
                float top = ScratchTop + (TemplateSizePt - diameterPt) * 0.5f;
                PPShape hole = (PPShape)((dynamic)slide).Shapes.AddShape(MsoShapeOval, left, top, diameterPt, diameterPt);
                ApplyUnitFill(hole, 0xFFFFFF, 0f);
                return hole;
            }
            catch
            {
                return null;
            }
        }

        private static void ApplyUnitFill(PPShape shape, int fillRgb, float transparencyPercent)
        {
            if (shape == null) return;
            try
            {
                dynamic s = shape;
                s.Fill.Visible = MsoTriStateTrue;
                s.Fill.Solid();
                s.Fill.ForeColor.RGB = fillRgb;
                // Transparency is capped at 60%; an input of 80 becomes 0.6.
                s.Fill.Transparency = Math.Max(0f, Math.Min(0.6f, transparencyPercent / 100f));
                s.Line.Visible = MsoTriStateFalse;
            }
            catch
            {
                // 样式失败不阻断单元生成
            }
        }

        private static void TryApplySoftEdge(PPShape shape, float radiusPt)
        {
            if (shape == null || radiusPt < 0.5f) return;
            try
            {
                dynamic se = ((dynamic)shape).SoftEdge;
                se.Type = 1; // msoSoftEdgeType1：柔和边缘
                se.Radius = radiusPt;
            }
            catch
            {
                // 部分版本无 SoftEdge，忽略
            }
        }

        private static void TryDeleteShape(PPShape shape)
        {
            if (shape == null) return;
            // Exceptions are ignored so cleanup never throws from the catch or finally blocks.
            try { shape.Delete(); } catch { }
        }
    }
}
