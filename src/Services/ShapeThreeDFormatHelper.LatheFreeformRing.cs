/*
 * Draws filled ring shapes centred on an axis point on a PowerPoint slide. A ring or ring sector
 * can be traced as a freeform polygon of straight segments, or a full ring can be made by merging
 * an outer oval with an inner oval through a subtract. Point lists come from LatheSectionGeometry
 * for sectors and from BuildFullAnnulusFreeformPoints for full rings. Every insert method returns
 * null on any failure instead of throwing, so callers can fall back to another method.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.Services
{
    internal static partial class ShapeThreeDFormatHelper
    {
        private static Shape TryInsertLatheFreeformSector(Slide slide, float axisX, float centerY,
            float innerRadiusPt, float outerRadiusPt, float startDegCw, float endDegCw,
            int fillRgb, bool materialOnPositiveX)
        {
            var pts = LatheSectionGeometry.BuildAnnularSectorPoints(axisX, centerY,
                innerRadiusPt, outerRadiusPt, startDegCw, endDegCw, materialOnPositiveX);
            // Fewer than three points cannot enclose an area, so no shape is attempted.
            if (pts == null || pts.Count < 3)
                return null;

            try
            {
                // The freeform builder is called through dynamic, so errors from the Shapes calls
                // surface only at run time and land in the catch below.
                dynamic slideDyn = slide;
                dynamic ff = slideDyn.Shapes.BuildFreeform(
                    (int)MsoEditingType.msoEditingCorner,
                    pts[0].Item1,
                    pts[0].Item2);
                // Each later node is added as a straight line segment, running from the first point
                // in list order.
                for (int i = 1; i < pts.Count; i++)
                    ff.AddNodes((int)MsoSegmentType.msoSegmentLine, (int)MsoEditingType.msoEditingAuto,
                        pts[i].Item1, pts[i].Item2);
                // ConvertToShape places the traced polygon on the slide as a real shape, and
                // ApplyRodFill is applied only after that.
                var shape = (Shape)ff.ConvertToShape();
                ApplyRodFill(shape, fillRgb);
                return shape;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>差集失败时的整圈环备选。</summary>
        private static Shape TryInsertLatheFreeformAnnulus(Slide slide, float axisX, float centerY,
            float innerRadiusPt, float outerRadiusPt, int fillRgb)
        {
            var pts = BuildFullAnnulusFreeformPoints(axisX, centerY, innerRadiusPt, outerRadiusPt);
            return TryBuildLatheFreeformFromPoints(slide, pts, fillRgb);
        }

        /// <summary>
        /// Returns null when the clamped ring is narrower than MinLatheSubtractRingWidthPt. The
        /// outer radius is raised to at least MinLatheDonutRingWidthPt, and the inner radius is
        /// kept between 0 and 0.05 pt below the outer one. For example, an inner radius of -3
        /// becomes 0, and an inner radius of 12 with an outer radius of 10 becomes 9.95.
        /// </summary>
        private static List<(float x, float yPpt)> BuildFullAnnulusFreeformPoints(float axisX, float centerY,
            float innerRadiusPt, float outerRadiusPt)
        {
            outerRadiusPt = Math.Max(MinLatheDonutRingWidthPt, outerRadiusPt);
            innerRadiusPt = Math.Max(0f, Math.Min(innerRadiusPt, outerRadiusPt - 0.05f));
            if (outerRadiusPt - innerRadiusPt < MinLatheSubtractRingWidthPt)
                return null;

            // The capacity of 146 matches the 73 outer points plus the 73 inner points added
            // below.
            var pts = new List<(float, float)>(146);
            // Steps i = 0..72 run at 5° each, so the last point at 360° repeats the first and
            // closes the outer circle.
            for (int i = 0; i <= 72; i++)
            {
                float deg = 360f * i / 72f;
                SummaryDiagramGeometry.PolarFromClockwiseTop(axisX, centerY, outerRadiusPt, deg,
                    out float x, out float y);
                pts.Add((x, y));
            }

            // The inner circle is walked backwards, from 360° down to 0°. The outline therefore
            // goes round the outside, steps in along the 360° radius and returns round the inside,
            // leaving a hole instead of a crossing polygon.
            for (int i = 72; i >= 0; i--)
            {
                float deg = 360f * i / 72f;
                SummaryDiagramGeometry.PolarFromClockwiseTop(axisX, centerY, innerRadiusPt, deg,
                    out float x, out float y);
                pts.Add((x, y));
            }

            return pts;
        }

        private static Shape TryBuildLatheFreeformFromPoints(Slide slide, List<(float x, float yPpt)> pts,
            int fillRgb)
        {
            // A null slide is rejected here as well, because this builder is shared by callers
            // that do not check it.
            if (slide == null || pts == null || pts.Count < 3)
                return null;

            try
            {
                dynamic slideDyn = slide;
                dynamic ff = slideDyn.Shapes.BuildFreeform(
                    (int)MsoEditingType.msoEditingCorner,
                    pts[0].x,
                    pts[0].yPpt);
                for (int i = 1; i < pts.Count; i++)
                    ff.AddNodes((int)MsoSegmentType.msoSegmentLine, (int)MsoEditingType.msoEditingAuto,
                        pts[i].x, pts[i].yPpt);
                var shape = (Shape)ff.ConvertToShape();
                ApplyRodFill(shape, fillRgb);
                return shape;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a full ring by subtracting an inner oval from an outer oval. The scratch ovals
        /// are always cleaned up and the UI hook is always restored, whether the merge succeeds or
        /// not.
        /// </summary>
        private static Shape TryInsertRingViaOvalSubtract(Slide slide, float axisX, float centerY,
            float innerRadiusPt, float outerRadiusPt, int fillRgb)
        {
            if (slide == null)
                return null;
            Shape outerOval = null;
            Shape innerOval = null;
            Shape ring = null;
            Application app = null;
            HashSet<int> idsBeforeMerge = null;
            try
            {
                // If the Application lookup fails, app stays null and is still passed on to the
                // focus and merge helpers.
                try { app = ((_Slide)slide).Application; } catch { }
                // The id snapshot is taken before either oval is added, so it excludes them.
                idsBeforeMerge = SnapshotShapeIdsForMerge(slide);

                LatheProfileShapeSlicer.MergeUiPrepare?.Invoke();
                PowerPointFocusHelper.TryActivateForShapeEdit(app, slide);

                dynamic slideDyn = slide;
                // Each oval's bounding box starts at the centre minus the radius and is one
                // diameter wide. For example, axisX 100 with a radius of 30 gives left 70 and
                // width 60.
                float outerD = outerRadiusPt * 2f;
                outerOval = (Shape)slideDyn.Shapes.AddShape(
                    (int)MsoAutoShapeType.msoShapeOval,
                    axisX - outerRadiusPt,
                    centerY - outerRadiusPt,
                    outerD,
                    outerD);

                float innerD = innerRadiusPt * 2f;
                innerOval = (Shape)slideDyn.Shapes.AddShape(
                    (int)MsoAutoShapeType.msoShapeOval,
                    axisX - innerRadiusPt,
                    centerY - innerRadiusPt,
                    innerD,
                    innerD);

                TryPrepareLatheMergeOval(outerOval, fillRgb);
                TryPrepareLatheMergeOval(innerOval, fillRgb);

                // The outer oval is passed first and the inner oval second.
                ring = TryMergeOvalSubtractPair(app, slide, outerOval, innerOval, idsBeforeMerge);
                if (ring != null)
                    ApplyRodFill(ring, fillRgb);
                return ring;
            }
            catch
            {
                return null;
            }
            finally
            {
                // The restore hook has its own catch, so a failure there cannot skip the cleanup
                // on the next line.
                try { LatheProfileShapeSlicer.MergeUiRestore?.Invoke(); } catch { }
                CleanupLatheMergeScratchOvals(outerOval, innerOval, ring);
            }
        }
    }
}
