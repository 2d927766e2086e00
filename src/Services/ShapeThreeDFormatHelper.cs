/*
 * Gives PowerPoint shapes a sphere-like 3D look in three ways: a stitch-unit scene sized from a
 * unit size, a porous-sphere format with caller-chosen lighting, and a porous-sphere camera view.
 * Each method reads the shape's ThreeD format as dynamic, makes it visible, then sets lighting,
 * depth, bevel, contour, material and pivot through shared helpers. Exceptions are swallowed, so a
 * failure partway leaves the shape partly formatted.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.Services
{
    internal static partial class ShapeThreeDFormatHelper
    {
        internal static void ApplyStitchUnitOneClickScene(Shape shape, float unitSizePt)
        {
            if (shape == null)
                return;

            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                dynamic threeD = shape.ThreeD;
                // -1 is the Office interop value for true.
                threeD.Visible = -1;

                ApplyOneClickSphereScene(threeD, 0, 45, 0.45);

                // Bevel is 7% of the unit size, clamped to 1.5–6 pt: a 40 pt unit gives 2.8 pt,
                // and a 100 pt unit gives 7 pt, capped to 6.
                float bevel = Math.Max(1.5f, Math.Min(6f, unitSizePt * 0.07f));
                // The ring width never drops below MinLatheDonutRingWidthPt.
                float ring = Math.Max(MinLatheDonutRingWidthPt, bevel * 0.4f);
                threeD.Depth = bevel;
                ApplyCircleBevel(threeD, ring);
                TryZeroContour(threeD);
                threeD.PresetMaterial = 2;
                ApplyOneClickCenterPivotZ(shape);
            }
            catch
            {
            }
        }

        private static void ApplyPorousSphereThreeDFormat(
            Shape shape,
            float bevelPt,
            double lightAzimuthDeg,
            double lightElevationDeg,
            double ambientLight)
        {
            try
            {
                dynamic threeD = shape.ThreeD;
                threeD.Visible = -1;
                // With zero depth there is no extrusion, so the bevel alone gives the surface
                // relief.
                threeD.Depth = 0f;
                ApplyCircleBevel(threeD, bevelPt);
                ApplyOneClickSphereScene(threeD, lightAzimuthDeg, lightElevationDeg, ambientLight);
                TryZeroContour(threeD);
                threeD.PresetMaterial = 2;
                ApplyPorousSphereTutorialPivot(shape);
            }
            catch
            {
            }
        }

        private static void ApplyPorousSpherePresetView(Shape shape, int camera)
        {
            if (shape == null)
                return;

            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                dynamic threeD = shape.ThreeD;
                threeD.Visible = -1;
                TrySetPresetCamera(threeD, camera);
                // Earlier rotations are cleared first, so the camera or the fallback angles start
                // from zero.
                ResetThreeDRotations(threeD);
                // Only on hosts where a camera preset write does not stick are that camera's Euler
                // angles written directly.
                if (!OfficeThreeDHostCaps.Current.CameraPresetWritesStick
                    && OfficeThreeDHostCaps.TryGetCameraEulerFallback(camera, out float rx, out float ry, out float rz))
                {
                    threeD.RotationX = rx;
                    threeD.RotationY = ry;
                    threeD.RotationZ = rz;
                }
                TrySetPerspective(threeD, 0f);
                ApplyPorousSphereTutorialPivot(shape);
                shape.Rotation = 0f;
            }
            catch
            {
            }
        }
    }
}
