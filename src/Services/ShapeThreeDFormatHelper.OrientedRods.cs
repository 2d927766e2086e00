/*
 * Builds and adjusts 3D rod shapes on PowerPoint slides, either as a line given depth through
 * ApplyLineRod or as a capsule from InsertRod. A scene counts as one-click planar when 3D is
 * visible, the camera preset equals CameraOrthographicFront and perspective is below 0.5. The
 * upgrade path swaps a line-format rod for a capsule with the same visual center, length,
 * diameter, color, absolute Z and z-order, then deletes the line. Both oriented creators insert a
 * flat rod at the center, set absolute Z, then hand the direction to the local rotation helper,
 * returning null on failure.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.Services
{
    internal static partial class ShapeThreeDFormatHelper
    {
        internal static bool IsOneClickPlanarScene(Shape shape)
        {
            if (shape == null)
                return false;
            try
            {
                dynamic three = shape.ThreeD;
                // Any COM error while reading these properties through the dynamic object falls
                // into the catch and yields false.
                if ((int)three.Visible == 0)
                    return false;
                int preset = (int)three.PresetCamera;
                float perspective = (float)three.Perspective;
                return preset == CameraOrthographicFront && perspective < 0.5f;
            }
            catch
            {
                return false;
            }
        }

        internal static Shape TryUpgradeLineRodToCapsuleRod(Shape shape)
        {
            if (shape == null)
                return null;
            // On every early exit or exception the original shape is returned, so the caller
            // always holds a live shape.
            if (!Shape3DRodRotationHelper.IsLineFormatRod(shape))
                return shape;
            try
            {
                Slide slide = TryGetParentSlide(shape);
                if (slide == null)
                    return shape;
                Shape3DVisualCenterHelper.GetVisualCenter(shape, out float cx, out float cy);
                Shape3DRodRotationHelper.GetRodLengthAndDiameter(shape, out float lenPt, out float diaPt);
                // Rods shorter than 0.35 pt stay as lines.
                if (lenPt < 0.35f)
                    return shape;
                // A line color of 0 is taken as unread, so the fill color is tried instead.
                int fill = TryReadLineRgb(shape);
                if (fill == 0)
                    fill = TryReadFillRgb(shape);
                // Z-order and absolute Z are read now because the original is deleted once the
                // capsule exists.
                int z = TryReadZOrderPosition(shape);
                float absZ = Shape3DArrayPlacement.ReadZ(shape);
                // The capsule is drawn horizontally around the visual center; a 40 pt rod at cx
                // 100 spans 80 to 120.
                float half = lenPt * 0.5f;
                Shape cap = InsertRod(
                    slide,
                    cx - half, cy, cx + half, cy,
                    diaPt, fill, 0, 45, 0.45, true);
                if (cap == null)
                    return shape;
                // Absolute Z is copied only when it differs from zero by more than 0.001.
                if (Math.Abs(absZ) > 0.001f)
                    Shape3DArrayPlacement.TrySetAbsoluteZ(cap, absZ);
                TryMatchZOrder(cap, z);
                TryDeleteShape(shape);
                return cap;
            }
            catch
            {
                return shape;
            }
        }

        internal static Shape CreateOrientedLineRod(
            Slide slide,
            float dirX,
            float dirY,
            float dirZ,
            float centerX,
            float centerY,
            float centerZ,
            float lengthPt,
            float diameterPt,
            int fillRgb = 0)
        {
            if (slide == null || lengthPt < 0.35f)
                return null;
            try
            {
                float dirLen = (float)Math.Sqrt(
                    dirX * dirX + dirY * dirY + dirZ * dirZ);
                // The direction is only checked for zero length here, not normalized, and goes to
                // the rotation helper as given.
                if (dirLen < 1e-5f)
                    return null;
                float half = lengthPt * 0.5f;
                dynamic shapes = slide.Shapes;
                // The line starts horizontal; its direction comes from
                // TryApplyOneClickRodDirection below.
                Shape line = (Shape)shapes.AddLine(
                    centerX - half, centerY,
                    centerX + half, centerY);
                if (fillRgb != 0)
                    TryApplyLineRgb(line, fillRgb);
                ApplyLineRod(line, diameterPt, lengthPt, 0, 45, 0.45, true, true);
                Shape3DArrayPlacement.TrySetAbsoluteZ(line, centerZ);
                // If the direction cannot be applied, the new line is deleted so no stray shape
                // remains on the slide.
                if (!Shape3DLocalRotationHelper.TryApplyOneClickRodDirection(
                        line, dirX, dirY, dirZ, centerX, centerY, false))
                {
                    TryDeleteShape(line);
                    return null;
                }
                return line;
            }
            catch
            {
                return null;
            }
        }

        internal static Shape CreateOrientedCapsuleRod(
            Slide slide,
            float dirX,
            float dirY,
            float dirZ,
            float centerX,
            float centerY,
            float centerZ,
            float lengthPt,
            float diameterPt,
            int fillRgb = 0,
            bool forMeshDistribution = false)
        {
            if (slide == null || lengthPt < 0.35f)
                return null;
            float dirLen = (float)Math.Sqrt(
                dirX * dirX + dirY * dirY + dirZ * dirZ);
            if (dirLen < 1e-5f)
                return null;
            // After this the direction is a unit vector, so the offsets below scale directly with
            // half the length.
            dirX /= dirLen;
            dirY /= dirLen;
            dirZ /= dirLen;
            try
            {
                float half = lengthPt * 0.5f;
                Shape rod;
                // srcYaw is the length of the direction's XY projection; for (0.6, 0, 0.8) at 10
                // pt it is 0.6, giving 6 pt of drawn span, while (0, 0, 1) gives 0 and falls back
                // to a horizontal rod.
                float srcYaw = (float)Math.Sqrt(dirX * dirX + dirY * dirY);
                if (srcYaw > 1e-4f && srcYaw * lengthPt >= 0.5f)
                {
                    rod = InsertRod(
                        slide,
                        centerX - dirX * half, centerY - dirY * half,
                        centerX + dirX * half, centerY + dirY * half,
                        diameterPt, fillRgb, 0, 45, 0.45, true);
                }
                else
                {
                    rod = InsertRod(
                        slide,
                        centerX - half, centerY, centerX + half, centerY,
                        diameterPt, fillRgb, 0, 45, 0.45, true);
                }
                if (rod == null)
                    return null;
                if (forMeshDistribution)
                    LimitCapsuleBevelForMesh(rod, lengthPt, diameterPt);
                Shape3DArrayPlacement.TrySetAbsoluteZ(rod, centerZ);
                // The pitch result is ignored; the rod is returned even if the pitch was not
                // applied.
                Shape3DLocalRotationHelper.TryApplyOneClickCapsulePitch(
                    rod, dirX, dirY, dirZ, centerX, centerY);
                return rod;
            }
            catch
            {
                return null;
            }
        }

        private static void LimitCapsuleBevelForMesh(Shape rod, float lengthPt, float diameterPt)
        {
            if (rod == null)
                return;
            try
            {
                dynamic three = rod.ThreeD;
                // The bevel depth is half the diameter (at least 1.2 pt) capped at 32% of length;
                // diameter 10 and length 20 give min(5, 6.4) = 5, length 10 gives 3.2.
                float maxEnd = (float)Math.Min(
                    Math.Max(1.2f, diameterPt) * 0.5f,
                    lengthPt * 0.32f);
                ApplyCircleBevel(three, maxEnd);
            }
            catch
            {
            }
        }

        internal static void TryEnsureOneClickPlanarRodScene(
            Shape template, Shape target, float lengthPt, float diameterPt)
        {
            if (target == null)
                return;
            // Template visuals are copied first, then the rod geometry is applied again according
            // to the target's kind.
            TryCopyRodVisualFromTemplate(template, target);
            if (Shape3DRodRotationHelper.IsLineFormatRod(target))
            {
                ApplyLineRod(target, diameterPt, lengthPt, 0, 45, 0.45, true, true);
                return;
            }
            // Any target that is not a line-format rod is treated as a capsule and reshaped in
            // place.
            ApplyRodCapsuleInPlace(target, 0, 45, 0.45, true);
        }
    }
}
