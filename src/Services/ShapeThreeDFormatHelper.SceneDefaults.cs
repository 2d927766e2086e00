/*
 * Gives a PowerPoint shape a fixed 3D look through late-bound ThreeD calls. ApplyRodThreeD enables
 * 3D and picks either the one-click scene or the default camera-and-lighting scene. It then sets
 * zero depth, a circular bevel, no contour and a preset material. Each Office write swallows its
 * own failure instead of throwing.
 */
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static partial class ShapeThreeDFormatHelper
    {
        private static void ApplyRodThreeD(Shape shape, float bevelPt, double lightAzimuthDeg, double lightElevationDeg, double ambientLight, bool oneClickPlanarScene = false)
        {
            // A single catch covers every step, so the first write that fails skips all later
            // ones, including the pivot adjustment.
            try
            {
                dynamic threeD = shape.ThreeD;
                threeD.Visible = -1;
                if (oneClickPlanarScene)
                    ApplyOneClickSphereScene(threeD, lightAzimuthDeg, lightElevationDeg, ambientLight);
                else
                    ApplySceneDefaults(threeD, lightAzimuthDeg, lightElevationDeg, ambientLight);
                threeD.Depth = 0f;
                ApplyCircleBevel(threeD, bevelPt);
                TryZeroContour(threeD);
                threeD.PresetMaterial = 1;
                if (oneClickPlanarScene)
                    ApplyOneClickCenterPivotZ(shape);
            }
            catch { }
        }

        private static void ApplySceneDefaults(dynamic threeD, double lightAzimuthDeg, double lightElevationDeg, double ambientLight)
        {
            TrySetPresetCamera(threeD, 25);

            // When the host does not keep camera preset writes, the view is rebuilt from the Euler
            // angles the caps give for preset 25. Without such an entry, only the preset write
            // stands.
            if (!OfficeThreeDHostCaps.Current.CameraPresetWritesStick &&
                OfficeThreeDHostCaps.TryGetCameraEulerFallback(25, out var halfRevDyn, out var halfRevX, out var halfRevZ))
            {
                try
                {
                    threeD.RotationX = halfRevDyn;
                    threeD.RotationY = halfRevX;
                    threeD.RotationZ = halfRevZ;
                }
                catch { }
            }

            TryPresetLighting(threeD);
            OfficeThreeDHostCaps.TryWriteLightingExtras(threeD, lightAzimuthDeg, ambientLight);
        }

        private static void TrySetPresetCamera(dynamic threeD, int camera)
        {
            // Tries the method first, then the property. A second failure is ignored, so scene
            // setup continues.
            try { threeD.SetPresetCamera(camera); }
            catch { try { threeD.PresetCamera = camera; } catch { } }
        }

        private static void TryPresetLighting(dynamic threeD)
        {
            try { threeD.SetPresetLighting(3); }
            catch { try { threeD.PresetLighting = 3; } catch { } }
        }

        private static void TrySetFullRoundCapsule(Shape shape)
        {
            try
            {
                dynamic dynShape = shape;
                // Office collections are 1-based, so this writes the first adjustment value.
                dynShape.Adjustments[1] = 0.5f;
            }
            catch { }
        }
    }
}
