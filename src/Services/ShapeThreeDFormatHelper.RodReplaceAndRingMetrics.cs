/*
 * Replaces a PowerPoint shape with a newly built oriented rod that keeps the source's colour and
 * stacking position, and provides ring geometry helpers for lathe sections. Both replace methods
 * find the slide through Parent links, read colour and z-order from the source, build the rod,
 * reorder it and then delete the source; any failure returns the source unchanged. The remaining
 * helpers convert between radii and the donut autoshape's hole adjustment and decide when an oval
 * subtraction is needed.
 */
using System;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.Services
{
    static partial class ShapeThreeDFormatHelper
    {
        internal static Shape TryReplaceWithOrientedLineRod(Shape source, float dirX, float dirY, float dirZ,
            float centerX, float centerY, float centerZ, float lengthPt, float diameterPt)
        {
            if (source == null) return null;
            Slide slide = TryGetParentSlide(source);
            if (slide == null) return source;
            try
            {
                // If either size is below 0.35 pt, both are measured again from the source, which
                // overwrites the caller's values.
                if (lengthPt < 0.35f || diameterPt < 0.35f)
                    Shape3DRodRotationHelper.GetRodLengthAndDiameter(source, out lengthPt, out diameterPt, false);
                if (lengthPt < 0.35f) return source;

                int lineRgb = TryReadLineRgb(source);
                // A line colour of 0 falls back to the fill colour; the radial variant below
                // checks the two in the opposite order.
                if (lineRgb == 0) lineRgb = TryReadFillRgb(source);
                int zOrder = TryReadZOrderPosition(source);

                Shape rod = CreateOrientedLineRod(slide, dirX, dirY, dirZ, centerX, centerY, centerZ,
                    lengthPt, diameterPt, lineRgb);
                // The source is deleted only after the rod exists and has been reordered, so a
                // failed creation leaves the slide as it was.
                if (rod == null) return source;
                TryMatchZOrder(rod, zOrder);
                TryDeleteShape(source);
                return rod;
            }
            catch { return source; }
        }

        internal static Shape TryReplaceWithOrientedRadialRod(Shape source, float dirX, float dirY, float dirZ,
            float centerX, float centerY, float centerZ)
        {
            if (source == null) return null;
            Slide slide = TryGetParentSlide(source);
            if (slide == null) return source;
            try
            {
                float lenPt, dia;
                Shape3DRodRotationHelper.GetRodLengthAndDiameter(source, out lenPt, out dia, false);
                if (lenPt < 0.35f) return source;

                int rgb = TryReadFillRgb(source);
                if (rgb == 0) rgb = TryReadLineRgb(source);
                int zOrder = TryReadZOrderPosition(source);

                Shape rod = CreateOrientedCapsuleRod(slide, dirX, dirY, dirZ, centerX, centerY, centerZ, lenPt, dia, rgb, true);
                if (rod == null) return source;
                TryMatchZOrder(rod, zOrder);
                TryDeleteShape(source);
                return rod;
            }
            catch { return source; }
        }

        internal static Slide TryGetParentSlide(Shape shape)
        {
            try
            {
                dynamic current = shape;
                // At most 12 Parent links are followed; if no Slide is reached, or reading Parent
                // throws, null is returned and the replace methods keep the source.
                for (int i = 0; i < 12; i++)
                {
                    Slide slide = current as Slide;
                    if (slide != null) return slide;
                    current = current.Parent;
                }
            }
            catch { }
            return null;
        }

        internal static void TryHideLeafThreeD(Shape shape)
        {
            if (shape == null) return;
            try
            {
                dynamic td = shape.ThreeD;
                td.Visible = 0;
                td.Depth = 0f;
                ClearBevel(td, true);
                ClearBevel(td, false);
            }
            catch { }
        }

        internal static float ComputeBlockArcThicknessAdjustment(float innerRadiusPt, float outerRadiusPt)
            => LatheSectionGeometry.ComputeBlockArcThicknessAdjustment(innerRadiusPt, outerRadiusPt);

        internal static float ComputeBlockArcInnerRadiusAdjustment(float innerRadiusPt, float outerRadiusPt)
            => ComputeBlockArcThicknessAdjustment(innerRadiusPt, outerRadiusPt);

        internal static float ComputeDonutHoleAdjustment(float innerRadiusPt, float outerRadiusPt)
        {
            if (outerRadiusPt <= 0.01f) return 0f;
            // Example: inner 30, outer 50 gives width 20 over diameter 100, so 0.2. The result is
            // clamped to [0.001, 0.5], and an outer radius of 0.01 or less returns 0.
            float ringWidth = Math.Max(0f, outerRadiusPt - innerRadiusPt);
            float outerDiameter = outerRadiusPt * 2f;
            return Math.Max(0.001f, Math.Min(0.5f, ringWidth / outerDiameter));
        }

        internal static float ComputeDonutRingWidthFromAdjustment(float adjustment, float outerRadiusPt)
        {
            // This reverses the hole adjustment: 0.2 with an outer radius of 50 gives a ring width
            // of 20 pt.
            adjustment = Math.Max(0f, Math.Min(0.5f, adjustment));
            return Math.Max(0f, outerRadiusPt * 2f * adjustment);
        }

        internal static bool NeedsOvalSubtractForLatheRing(float innerRadiusPt, float outerRadiusPt)
            => innerRadiusPt >= 0.55f && innerRadiusPt >= outerRadiusPt - 0.01f;

        internal static bool NeedsOvalSubtractForThinLatheRing(float innerRadiusPt, float outerRadiusPt)
        {
            float ringWidth = Math.Max(0f, outerRadiusPt - innerRadiusPt);
            // True for ring widths from MinLatheSubtractRingWidthPt up to, but not including,
            // MinLatheDonutRingWidthPt.
            return innerRadiusPt >= 0.55f && ringWidth >= MinLatheSubtractRingWidthPt && ringWidth < MinLatheDonutRingWidthPt;
        }

        internal static float? TryReadDonutHoleAdjustment(Shape ring)
        {
            if (ring == null) return null;
            try
            {
                // Non-donut shapes give null; Adjustments is 1-based, so index 1 is the first
                // adjustment.
                if ((int)ring.AutoShapeType != MsoAutoShapeDonut) return null;
                return (float)ring.Adjustments[1];
            }
            catch { return null; }
        }
    }
}
