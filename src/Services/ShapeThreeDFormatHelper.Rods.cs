/*
 * Turns PowerPoint shapes into three-dimensional rods. A line becomes a rod through a wide
 * round-capped stroke plus a circular bevel with zero depth. A segment between two points becomes
 * a rotated capsule that is then filled and given a 3D format. An existing autoshape is either
 * replaced by a new rod along its centerline, keeping its fill and stacking position, or styled in
 * place when replacement is off or fails.
 */
using System;
using System.Linq;
using Microsoft.Office.Core;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;
using Slide = Microsoft.Office.Interop.PowerPoint.Slide;

namespace EVNERIA.Services
{
    internal static partial class ShapeThreeDFormatHelper
    {
        /// <summary>
        /// Any exception from the host while setting the rotations is swallowed, so callers get no
        /// signal if the reset did not happen.
        /// </summary>
        private static void ResetThreeDRotations(dynamic threeD)
        {
            try
            {
                threeD.RotationX = 0f;
                threeD.RotationY = 0f;
                threeD.RotationZ = 0f;
            }
            catch { }
        }

        /// <summary>
        /// 用单段 <c>Line</c>（宽、圆端点）加圆形倒角的三维格式，把直线画成三维圆杆。
        /// </summary>
        internal static bool ApplyLineRod(
            Shape lineShape,
            float diameterPt,
            float lengthPt,
            double lightAzimuthDeg = 0,
            double lightElevationDeg = 45,
            double ambientLight = 0.45,
            bool oneClickPlanarScene = false,
            bool forMeshDistribution = false)
        {
            // Segments shorter than 0.35 pt are rejected before any property is touched.
            if (lineShape == null || lengthPt < 0.35f) return false;
            OfficeThreeDHostCaps.EnsureProbedFromShape(lineShape);
            // The stroke is at least 1.2 pt, and outside mesh mode at least 8 pt, so a 3 pt
            // diameter gives an 8 pt stroke and a 4 pt bevel.
            float lw = Math.Max(1.2f, diameterPt);
            if (!forMeshDistribution)
                lw = Math.Max(8f, lw);
            float bevel = lw * 0.5f;
            // In mesh mode the bevel is also capped at 32% of the length: diameter 10 and length
            // 10 give min(5, 3.2) = 3.2.
            if (forMeshDistribution)
                bevel = Math.Min(bevel, lengthPt * 0.32f);
            try
            {
                dynamic ds = lineShape;
                ds.Line.Visible = (int)MsoTriState.msoTrue;
                ds.Line.Weight = lw;
                TryClearLineArrows(ds.Line);
                TrySetRoundLineCap(ds.Line);

                dynamic threeD = lineShape.ThreeD;
                threeD.Visible = (int)MsoTriState.msoTrue;
                if (oneClickPlanarScene)
                    ApplyOneClickSphereScene(threeD, lightAzimuthDeg, lightElevationDeg, ambientLight);
                else
                    ApplySceneDefaults(threeD, lightAzimuthDeg, lightElevationDeg, ambientLight);
                ApplyCircleBevel(threeD, bevel);
                // With zero depth and no contour, the rounded look comes from the circle bevel
                // alone.
                threeD.Depth = 0f;
                TryZeroContour(threeD);

                threeD.PresetMaterial = (int)MsoPresetMaterial.msoMaterialMatte;
                if (oneClickPlanarScene)
                    ApplyOneClickCenterPivotZ(lineShape);
                return true;
            }
            catch
            {
                // Properties already set before the failing call stay applied even though false is
                // returned.
                return false;
            }
        }

        /// <summary>
        /// 在两端点之间插入两端圆的胶囊形杆，并设填充色与三维格式。
        /// </summary>
        internal static Shape InsertRod(
            Slide slide,
            float x1,
            float y1,
            float x2,
            float y2,
            float diameterPt,
            int fillRgb,
            double lightAzimuthDeg = 0,
            double lightElevationDeg = 45,
            double ambientLight = 0.45,
            bool oneClickPlanarScene = false)
        {
            if (slide == null) return null;
            float dx = x2 - x1, dy = y2 - y1;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // Endpoints closer than 0.5 pt yield null instead of a degenerate shape.
            if (len < 0.5f) return null;
            float d = Math.Max(1.2f, diameterPt);
            // The capsule is placed by its midpoint and rotated, so it stays centred between the
            // two endpoints.
            float mx = (x1 + x2) * 0.5f, my = (y1 + y2) * 0.5f;
            // The angle comes from Atan2 of the delta: going from (0,0) to (0,10) gives 90
            // degrees.
            float angleDeg = (float)(Math.Atan2(dy, dx) * 180.0 / Math.PI);
            // Half the diameter as the bevel equals the radius, which rounds the whole
            // cross-section.
            float bevel = d * 0.5f;
            var shape = TryAddCapsuleRod(slide, mx, my, (float)len, d, angleDeg);
            if (shape == null)
                return null;
            // The fill is applied before the 3D format, in this order.
            ApplyRodFill(shape, fillRgb);
            ApplyRodThreeD(shape, bevel, lightAzimuthDeg, lightElevationDeg, ambientLight, oneClickPlanarScene);
            return shape;
        }

        /// <summary>兼容名：等同 <see cref="InsertRod"/>（不用一键平面场景）。</summary>
        internal static Shape InsertCylinder(
            Slide slide,
            float x1,
            float y1,
            float x2,
            float y2,
            float diameterPt,
            int fillRgb,
            double lightAzimuthDeg = 0,
            double lightElevationDeg = 45,
            double ambientLight = 0.45)
        {
            // Forwards to InsertRod with the one-click scene always disabled.
            return InsertRod(
                slide,
                x1,
                y1,
                x2,
                y2,
                diameterPt,
                fillRgb,
                lightAzimuthDeg,
                lightElevationDeg,
                ambientLight,
                false);
        }

        /// <summary>
        /// 把形状换成两端圆的胶囊形杆并设三维格式；无法替换时就地处理。
        /// </summary>
        internal static void ApplyRodCapsule(Shape shape, double lightAzimuthDeg = 0, double lightElevationDeg = 45, double ambientLight = 0.45, bool oneClickPlanarScene = false)
        {
            ApplyRodCapsule(shape, true, lightAzimuthDeg, lightElevationDeg, ambientLight, oneClickPlanarScene);
        }

        /// <summary>不替换形状，仅就地设圆角与三维格式。</summary>
        internal static void ApplyRodCapsuleInPlace(Shape shape, double lightAzimuthDeg = 0, double lightElevationDeg = 45, double ambientLight = 0.45, bool oneClickPlanarScene = false)
        {
            ApplyRodCapsule(shape, false, lightAzimuthDeg, lightElevationDeg, ambientLight, oneClickPlanarScene);
        }

        private static void ApplyRodCapsule(Shape shape, bool replaceWithNewShape, double lightAzimuthDeg, double lightElevationDeg, double ambientLight, bool oneClickPlanarScene = false)
        {
            if (shape == null) return;

            // Replacement needs both the parent slide and a readable centerline; if either is
            // missing, or insertion fails, control falls through to in-place styling.
            if (replaceWithNewShape)
            {
                var slide = TryGetParentSlide(shape);
                if (slide != null && TryGetAutoShapeCenterline(shape, out float lx1, out float ly1, out float lx2, out float ly2, out float ld))
                {
                    int fillRgb = TryReadFillRgb(shape);
                    // The z-order is read before inserting, because the new rod lands on top and
                    // must be moved back to the original stacking position.
                    int zPos = TryReadZOrderPosition(shape);
                    var repl = InsertRod(slide, lx1, ly1, lx2, ly2, ld, fillRgb, lightAzimuthDeg, lightElevationDeg, ambientLight, oneClickPlanarScene);
                    if (repl != null)
                    {
                        TryMatchZOrder(repl, zPos);
                        // The original is deleted only after a replacement exists, so a failed
                        // insert leaves the source shape intact.
                        TryDeleteShape(shape);
                        return;
                    }
                }
            }

            EnsureSolidFill(shape);

            // 先调圆角，再按宽高取倒角
            TryRoundCapsuleAdjustments(shape);

            // The bevel is half the shorter side with a 0.5 pt floor: a 100 by 20 shape gets 10.
            float bevel = Math.Max(0.5f, Math.Min(shape.Width, shape.Height) * 0.5f);
            ApplyRodThreeD(shape, bevel, lightAzimuthDeg, lightElevationDeg, ambientLight, oneClickPlanarScene);
        }

        /// <summary>兼容名：等同 <see cref="ApplyRodCapsule(Shape, double, double, double, bool)"/>。</summary>
        internal static void ApplyRod(Shape shape, double lightAzimuthDeg = 0, double lightElevationDeg = 45, double ambientLight = 0.45)
        {
            // Forwards with replacement enabled and the one-click scene left at its default of
            // false.
            ApplyRodCapsule(shape, lightAzimuthDeg, lightElevationDeg, ambientLight);
        }
    }
}
