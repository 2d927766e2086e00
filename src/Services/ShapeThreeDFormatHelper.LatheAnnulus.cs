/*
 * Places lathe cross-section shapes (full rings or angular sectors) on a PowerPoint slide through
 * late-bound COM calls, returning null instead of throwing when a shape cannot be made.
 * InsertLatheAnnulusRingOrSector routes to the ring path when sectioning is off or the span covers
 * the whole circle, and to the sector path otherwise. The ring path tries a solid oval, then a
 * freeform, then oval subtraction, then a Donut autoshape with a resized hole. The sector path
 * tries a freeform and then a block arc.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// PowerPoint 形状的通用三维格式化工具。
    /// </summary>
    internal static partial class ShapeThreeDFormatHelper
    {
        /// <summary>
        /// 插入车床轴端截面圆环：内径近 0 时插入实心椭圆；否则优先 freeform 或 Oval 相减，
        /// 最后回退为 msoShapeDonut 并调整孔径。
        /// </summary>
        internal static Shape InsertLatheAnnulusRing(Slide slide, float axisX, float centerY, float innerRadiusPt, float outerRadiusPt, int fillRgb)
        {
            // A null slide or an outer radius below the donut minimum yields no shape.
            if (slide == null || outerRadiusPt < MinLatheDonutRingWidthPt) {
                return null;
            }

            outerRadiusPt = Math.Max(MinLatheDonutRingWidthPt, outerRadiusPt);
            // Keeps the inner radius between 0 and 0.25 pt inside the outer radius. For example,
            // inner 10 with outer 8 becomes 7.75, giving a 0.25 pt band, and a negative inner
            // radius becomes 0.
            innerRadiusPt = Math.Max(0f, Math.Min(innerRadiusPt, outerRadiusPt - 0.25f));
            float bandW = outerRadiusPt - innerRadiusPt;
            if (bandW < MinLatheSubtractRingWidthPt) {
                return null;
            }

            try {
                // Dynamic dispatch resolves Shapes.AddShape at runtime through COM.
                dynamic slideObj = slide;
                const float innerHoleThresholdPt = 0.55f;
                const int msoShapeOval = 9;

                // 内径近 0：直接插入实心椭圆
                if (innerRadiusPt < innerHoleThresholdPt) {
                    // The bounding box is centred on (axisX, centerY). For example, outer 5 at
                    // (100, 50) gives left 95, top 45 and a 10×10 size.
                    var oval = (Shape)slideObj.Shapes.AddShape(
                        msoShapeOval,
                        axisX - outerRadiusPt,
                        centerY - outerRadiusPt,
                        outerRadiusPt * 2f,
                        outerRadiusPt * 2f);
                    ApplyRodFill(oval, fillRgb);
                    return oval;
                }

                // Either helper returning true sends the ring down the freeform and subtraction
                // route instead of straight to the Donut autoshape.
                bool useFreeform = NeedsOvalSubtractForLatheRing(innerRadiusPt, outerRadiusPt)
                    || NeedsOvalSubtractForThinLatheRing(innerRadiusPt, outerRadiusPt);

                if (useFreeform) {
                    var ring = TryInsertLatheFreeformAnnulus(slide, axisX, centerY, innerRadiusPt, outerRadiusPt, fillRgb);
                    if (ring == null) {
                        // Oval subtraction is tried only when the freeform attempt returns null.
                        ring = TryInsertRingViaOvalSubtract(slide, axisX, centerY, innerRadiusPt, outerRadiusPt, fillRgb);
                    }
                    if (ring != null) {
                        return ring;
                    }
                    // When both custom constructions fail, a band too narrow for a donut ends with
                    // null.
                    if (bandW < MinLatheDonutRingWidthPt) {
                        return null;
                    }
                }

                // This check also guards rings that never took the freeform route.
                if (bandW < MinLatheDonutRingWidthPt) {
                    return null;
                }

                var donutShape = (Shape)slideObj.Shapes.AddShape(
                    MsoAutoShapeDonut,
                    axisX - outerRadiusPt,
                    centerY - outerRadiusPt,
                    outerRadiusPt * 2f,
                    outerRadiusPt * 2f);

                // The hole adjustment is set in its own try, so if setting it fails the donut
                // keeps its default hole and is still returned.
                float holeAdj = ComputeDonutHoleAdjustment(innerRadiusPt, outerRadiusPt);
                try {
                    ((dynamic)donutShape).Adjustments[1] = holeAdj;
                } catch {
                }

                ApplyRodFill(donutShape, fillRgb);
                return donutShape;
            } catch {
                // Any COM failure during insertion or fill ends with null.
                return null;
            }
        }

        /// <summary>
        /// 插入完整环面或按圆心角扇环（0–360°，顺时针，12 点为 0°）。
        /// </summary>
        internal static Shape InsertLatheAnnulusRingOrSector(Slide slide, float axisX, float centerY,
            float innerRadiusPt, float outerRadiusPt, int fillRgb, bool enableSection,
            float sectionStartDegCw, float sectionEndDegCw, bool materialOnPositiveX = true)
        {
            // Angles are measured clockwise from 12 o'clock. A disabled section or a full-circle
            // span produces a plain ring.
            if (!enableSection || EVNERIA.Services.Shape3D.LatheSectionGeometry.IsFullCircleSpan(sectionStartDegCw, sectionEndDegCw)) {
                return InsertLatheAnnulusRing(slide, axisX, centerY, innerRadiusPt, outerRadiusPt, fillRgb);
            }

            return InsertLatheAnnulusSector(slide, axisX, centerY, innerRadiusPt, outerRadiusPt,
                sectionStartDegCw, sectionEndDegCw, fillRgb, materialOnPositiveX);
        }

        /// <summary>
        /// 插入扇环：优先 freeform，失败则使用 msoShapeBlockArc。
        /// </summary>
        internal static Shape InsertLatheAnnulusSector(Slide slide, float axisX, float centerY,
            float innerRadiusPt, float outerRadiusPt, float startDegCw, float endDegCw, int fillRgb,
            bool materialOnPositiveX = true)
        {
            // Only the outer radius is checked here. The inner radius and the angles pass
            // unchanged to both builders.
            if (slide == null || outerRadiusPt < MinLatheDonutRingWidthPt) {
                return null;
            }

            var freeform = TryInsertLatheFreeformSector(slide, axisX, centerY,
                innerRadiusPt, outerRadiusPt, startDegCw, endDegCw, fillRgb, materialOnPositiveX);
            if (freeform != null) {
                return freeform;
            }

            // The block arc is the last resort and may itself return null.
            return TryInsertLatheBlockArcSector(slide, axisX, centerY,
                innerRadiusPt, outerRadiusPt, startDegCw, endDegCw, fillRgb);
        }

        /// <summary>
        /// Returns true only for a BlockArc autoshape with at least three adjustments whose third
        /// value, using PowerPoint's one-based indexing, lies in [0.12, 0.46]. Any exception gives
        /// false.
        /// </summary>
        private static bool IsBlockArcAdjustmentUsable(Shape shape)
        {
            try {
                dynamic shapeObj = shape;
                if ((int)shapeObj.AutoShapeType != MsoAutoShapeBlockArc) {
                    return false;
                }

                if ((int)shapeObj.Adjustments.Count < 3) {
                    return false;
                }

                float adj = (float)shapeObj.Adjustments[3];
                return adj >= 0.12f && adj <= 0.46f;
            } catch {
                return false;
            }
        }
    }
}
