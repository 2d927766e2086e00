/*
 * Adds a block-arc autoshape to the slide as a ring sector around the axis point, sets its angle
 * and thickness adjustments, and fills it, returning null if a step throws or the adjustments
 * check fails.
 */
using System;
using System.Windows.Media.Media3D;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Shape3D;
using PptShape = Microsoft.Office.Interop.PowerPoint.Shape;
using PptSlide = Microsoft.Office.Interop.PowerPoint.Slide;

namespace EVNERIA.Services
{
    internal static partial class ShapeThreeDFormatHelper
    {
        /// <summary>
        /// 回転軸上の中心と時計回りの開始・終了角から、リング帯のブロック円弧（扇形）を挿入する。
        /// </summary>
        private static PptShape TryInsertLatheBlockArcSector(
            PptSlide slide, float axisX, float centerY,
            float innerRadiusPt, float outerRadiusPt,
            float startDegCw, float endDegCw, int fillRgb)
        {
            try
            {
                outerRadiusPt = Math.Max(MinLatheDonutRingWidthPt, outerRadiusPt);
                // Inner radius is clamped to between 0 and outer minus 0.25, so the ring keeps
                // some width; with inner 10 and outer 10, inner becomes 9.75.
                innerRadiusPt = Math.Max(0f, Math.Min(innerRadiusPt, outerRadiusPt - 0.25f));
                float d = outerRadiusPt * 2f;
                // The bounding square has side 2 × outer and is centered on the axis; with axisX
                // 100 and outer 20, left is 80 and width is 40.
                float left = axisX - outerRadiusPt;
                float top = centerY - outerRadiusPt;
                dynamic pptSlide = slide;
                PptShape shp = (PptShape)pptSlide.Shapes.AddShape(MsoAutoShapeBlockArc, left, top, d, d);
                dynamic arc = shp;
                if (LatheSectionGeometry.IsThreeDDefaultSection(startDegCw, endDegCw))
                {
                    // 既定断面は固定の調整値を使う。
                    arc.Adjustments[1] = 0f;
                    arc.Adjustments[2] = 0.5f;
                }
                else
                {
                    float s = SummaryDiagramGeometry.NormalizeDeg(startDegCw);
                    float g = SummaryDiagramGeometry.NormalizeDeg(endDegCw);
                    SummaryDiagramGeometry.ToBlockArcAdjustments(s, g, out float a1, out float a2);
                    arc.Adjustments[1] = a1;
                    arc.Adjustments[2] = a2;
                }
                // Thickness is written only when the shape reports at least three adjustments.
                if ((int)arc.Adjustments.Count >= 3)
                    arc.Adjustments[3] = ComputeBlockArcThicknessAdjustment(innerRadiusPt, outerRadiusPt);
                PptShape insertedRod = shp;
                ApplyRodFill(insertedRod, fillRgb);
                if (!IsBlockArcAdjustmentUsable(insertedRod))
                {
                    // The rejected shape is removed from the slide, and a failure while deleting
                    // is ignored.
                    try { insertedRod.Delete(); } catch { }
                    return null;
                }
                return insertedRod;
            }
            catch { return null; }
        }
    }
}
