using System;
using OfficeCore = Microsoft.Office.Core;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>Consistent 3D camera presets and safe property access.</summary>
    internal static partial class ShapeThreeDFormatHelper
    {
        /// <summary>Preset camera used for the one-click sphere scene.</summary>
        private const int CameraOrthographicFront = 19;

        /// <summary>
        /// Order matters: camera first, then rotations cleared, perspective zeroed and lighting
        /// set; rotations are cleared a second time because the lighting writes come after the
        /// first reset.
        /// </summary>
        private static void ApplyOneClickSphereScene(dynamic threeD, double lightAzimuthDeg, double lightElevationDeg, double ambientLight)
        {
            TrySetPresetCamera(threeD, CameraOrthographicFront);
            ResetThreeDRotations(threeD);
            TrySetPerspective(threeD, 0f);
            TryPresetLighting(threeD);
            OfficeThreeDHostCaps.TryWriteLightingExtras(threeD, lightAzimuthDeg, ambientLight);
            ResetThreeDRotations(threeD);
        }

        /// <summary>
        /// Aligns the one-click sphere volume with the helix. PowerPoint lifts extruded shapes by half their Z thickness
        /// unless you set an explicit <see cref="OfficeCore.ThreeDFormat.Z"/> — that offset does <b>not</b> appear as a
        /// plain vertical move in Selection Pane or <see cref="PowerPoint.Shape.Top"/>. See <see cref="OfficeCore.ThreeDFormat.Z"/>.
        /// </summary>
        internal static void ApplyOneClickCenterPivotZ(PowerPoint.Shape shape)
        {
            if (shape == null) return;
            try
            {
                dynamic td = shape.ThreeD;
                // Reads go through dynamic, so a missing or failing property throws and is
                // swallowed below, leaving Z unchanged.
                float d = Math.Max(0f, (float)td.Depth);
                float t = Math.Max(0f, (float)td.BevelTopDepth);
                float b = Math.Max(0f, (float)td.BevelBottomDepth);
                // Z is half the full extruded thickness (depth plus both bevels), floored at 0.75;
                // e.g. depth 10, bevels 2 and 2 gives Z = 7. Negative reads count as zero.
                float z = Math.Max(0.75f, (d + t + b) * 0.5f);
                td.Z = z;
            }
            catch
            {
            }
        }

        private static void TrySetPerspective(dynamic threeD, float perspectiveDeg)
        {
            OfficeThreeDHostCaps.TryWritePerspective(threeD, perspectiveDeg);
        }

        /// <summary>Depth / extrusion angle for 3D Rotation dialog; does not reset X/Y/Z or preset camera.</summary>
        internal static void TryApplyThreeDPerspective(PowerPoint.Shape shape, float perspectiveDeg)
        {
            // Zero or near-zero perspective is ignored here, so this call can raise perspective
            // but never clear it.
            if (shape == null || perspectiveDeg <= 0.001f) return;
            try
            {
                TrySetPerspective(shape.ThreeD, perspectiveDeg);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Unlike the method above, zero is written, and negatives are clamped to zero before
        /// writing.
        /// </summary>
        internal static void TryWriteThreeDPerspective(PowerPoint.Shape shape, float perspectiveDeg)
        {
            if (shape == null) return;
            try
            {
                // 3D is made visible first so the perspective write lands on an active 3D format.
                Shape3D.Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                TrySetPerspective(shape.ThreeD, Math.Max(0f, perspectiveDeg));
            }
            catch
            {
            }
        }

        internal static void ClearBevelOnShape(PowerPoint.Shape shape, bool top)
        {
            if (shape == null) return;
            try
            {
                Shape3D.Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                ClearBevel(shape.ThreeD, top);
            }
            catch
            {
            }
        }
    }
}
