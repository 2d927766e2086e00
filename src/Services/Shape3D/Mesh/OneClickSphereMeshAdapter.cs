/*
 * Recognizes a PowerPoint oval, or a nearly square rounded rectangle, shaped as a sphere by its
 * 3-D bevel settings, and turns it into an ellipsoid descriptor and a surface mesh.
 * TryParseDescriptor screens the shape type and proportions, reads depth and bevels from the
 * ThreeD format, and rejects shapes whose depth outweighs their bevels. It then gathers the slide
 * center, a Z center, the axes and the rotation angles. BuildSurfaceMesh passes the descriptor's
 * axes to the parametric ellipsoid builder. Exceptions while parsing give false instead of
 * propagating.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D.Mesh
{
    internal static class OneClickSphereMeshAdapter
    {
        private const int MsoTriStateTrue = -1;
        private const int MsoAutoShape = 1;
        private const int MsoAutoShapeOval = 9;
        private const int MsoAutoShapeRoundRect = 5;

        /// <summary>
        /// Both out values stay null unless parsing succeeds; the mesh is built only from a
        /// successfully parsed descriptor.
        /// </summary>
        internal static bool TryCreateFromShape(Shape shape, out OneClickSphereDescriptor descriptor, out MeshData mesh)
        {
            descriptor = null;
            mesh = null;
            if (!TryParseDescriptor(shape, out descriptor))
            {
                return false;
            }

            mesh = BuildSurfaceMesh(descriptor);
            return true;
        }

        internal static bool TryParseDescriptor(Shape shape, out OneClickSphereDescriptor descriptor)
        {
            descriptor = null;
            if (shape == null || !LooksLikeSphereShape(shape))
            {
                return false;
            }

            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                dynamic threeD = shape.ThreeD;
                bool threeDVisible = false;
                // Any nonzero Visible value counts as visible, which includes the tri-state true
                // of -1; a failed read leaves it false.
                try { threeDVisible = (int)threeD.Visible != 0; } catch { }

                float depth = ReadFloat(threeD, "Depth");
                float bevelTop = ReadFloat(threeD, "BevelTopDepth");
                float bevelBottom = ReadFloat(threeD, "BevelBottomDepth");
                // This holds the larger of width and height, so the shape is rejected only when
                // both sides are under half a point.
                float minSide = Math.Max(shape.Width, shape.Height);
                if (minSide < 0.5f)
                {
                    return false;
                }

                float bevelMax = Math.Max(bevelTop, bevelBottom);
                float axisX = shape.Width * 0.5f;
                float axisY = shape.Height * 0.5f;
                // A bevel deeper than 0.35 stands in for the radius. For example, a 100 by 80
                // shape with a 60 bevel gives max(50, 40, 60) = 60.
                float approxRadius = bevelMax > 0.35f ? bevelMax : Math.Max(axisX, axisY);
                float radius = Math.Max(axisX, Math.Max(axisY, approxRadius));
                // Without visible 3-D, only a roughly circular outline is still accepted.
                if (!threeDVisible && !IsRoughCircle(shape))
                {
                    return false;
                }

                // This screens out extrusions: with a larger side of 100, a depth of 40 (over 35)
                // with bevels under 15 is rejected.
                if (depth > minSide * 0.35f && bevelMax < minSide * 0.15f)
                {
                    return false;
                }

                Shape3DVisualCenterHelper.GetSlideVisualCenter(shape, out var centerX, out var centerY);
                float centerZ = Shape3DArrayPlacement.TryReadSceneCenterZ(shape);
                // A scene Z at or below 0.01 is treated as absent and replaced by a value read
                // from the 3-D format or estimated from geometry.
                if (centerZ <= 0.01f)
                {
                    centerZ = ReadCenterZ(threeD, depth, bevelTop, bevelBottom, radius, threeDVisible);
                }

                float bevelRadius = Shape3DArrayPlacement.TryReadSphereBevelRadius(shape);
                // Width and height are clamped again to at least 0.5, and the Z semi-axis comes
                // from the bevel radius, not from depth.
                axisX = Math.Max(0.5f, shape.Width * 0.5f);
                axisY = Math.Max(0.5f, shape.Height * 0.5f);
                float axisZ = Math.Max(0.5f, bevelRadius);
                Shape3DLocalRotationHelper.TryReadPptAngles(shape, out float rotX, out float rotY, out float rotZ);
                descriptor = new OneClickSphereDescriptor(shape, centerX, centerY, centerZ, axisX, axisY, axisZ, rotX, rotY, rotZ);
                return true;
            }
            catch
            {
                return false;
            }
        }

        internal static MeshData BuildSurfaceMesh(OneClickSphereDescriptor descriptor)
        {
            if (descriptor == null) return null;
            // Radius 100 gives 25 + 12 = 37 segments.
            int segments = AdaptiveSegments(descriptor.Radius);
            return ParametricMeshBuilder.BuildUvEllipsoid(
                descriptor.AxisX,
                descriptor.AxisY,
                descriptor.AxisZ,
                segments,
                16);
        }

        private static int AdaptiveSegments(float radius)
        {
            // Clamped to 16..64: radius 8 gives 14, raised to 16, and radius 300 gives 87, capped
            // at 64.
            return Math.Max(16, Math.Min(64, (int)(radius / 4f) + 12));
        }

        private static float ReadFloat(dynamic threeD, string propertyName)
        {
            try
            {
                switch (propertyName)
                {
                    // Depths clamp negatives to zero, and a failed read or an unknown name yields
                    // 0.
                    case "Depth":         return Math.Max(0f, (float)threeD.Depth);
                    case "BevelTopDepth": return Math.Max(0f, (float)threeD.BevelTopDepth);
                    case "BevelBottomDepth": return Math.Max(0f, (float)threeD.BevelBottomDepth);
                    case "RotationX": return (float)threeD.RotationX;
                    case "RotationY": return (float)threeD.RotationY;
                    case "RotationZ": return (float)threeD.RotationZ;
                    default: return 0f;
                }
            }
            catch
            {
                return 0f;
            }
        }

        private static bool IsRoughCircle(Shape shape)
        {
            if (shape.Width <= 0.01f || shape.Height <= 0.01f) return false;
            // For 100 by 80 the ratio is 0.8, which passes the 0.75 threshold.
            float ratio = Math.Min(shape.Width, shape.Height) / Math.Max(shape.Width, shape.Height);
            return ratio > 0.75f;
        }

        private static bool LooksLikeSphereShape(Shape shape)
        {
            try
            {
                if ((int)shape.Type != MsoAutoShape) return false;
                int autoShape = (int)shape.AutoShapeType;
                // Ovals pass regardless of proportions; rounded rectangles need a ratio above
                // 0.82, so 100 by 80 fails.
                if (autoShape == MsoAutoShapeOval) return true;
                if (shape.Width <= 0.01f || shape.Height <= 0.01f) return false;
                float ratio = Math.Min(shape.Width, shape.Height) / Math.Max(shape.Width, shape.Height);
                return autoShape == MsoAutoShapeRoundRect && ratio > 0.82f;
            }
            catch
            {
                return false;
            }
        }

        private static float ReadCenterZ(dynamic threeD, float depth, float bevelTop, float bevelBottom, float radius, bool threeDVisible)
        {
            if (threeDVisible)
            {
                try
                {
                    float rawZ = (float)threeD.Z;
                    // Z is trusted only when it is visible and above 0.01.
                    if (rawZ > 0.01f) return rawZ;
                }
                catch
                {
                    // Fall through to geometry estimate.
                }
            }

            // For example, depth 20 and bevels 30 and 30 give 40, but radius 50 wins; 0.75 is the
            // floor.
            return Math.Max(0.75f, Math.Max((depth + bevelTop + bevelBottom) * 0.5f, radius));
        }
    }
}
