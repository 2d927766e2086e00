/*
 * Gives PowerPoint shapes that serve as slices of a swept profile an extruded 3D look, and turns
 * each slice to follow a tangent angle. The anchored entry point walks group shapes recursively
 * down to single shapes, formats each one, and then pins the slide visual center to the anchor. It
 * then rewrites only the rotation angles and pins the center again. Formatting one shape resets
 * bevels, depth, contour, material, camera, perspective and lighting, then picks one of three
 * angle solvers. COM failures are swallowed by empty catch blocks, so a failing step skips the
 * rest of its try block without stopping the caller.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.Services
{
    internal static partial class ShapeThreeDFormatHelper
    {
        /// <summary>
        /// 扫掠剖面切片的 3D 格式：清除棱台、写深度、去轮廓、材质、正交前视相机、透视 0、预设光照，
        /// 再按切向写入旋转角，最后确保车削环深度。
        /// </summary>
        internal static void ApplySweepProfileSliceAlongTangent(Shape shape, float tangentDeg, float depthPt, bool verticalFlip = false, bool horizontalFlip = false)
        {
            if (shape == null)
                return;
            // Depth has a floor, so 0, negative values or 0.2 all become 0.35 pt, and 2 stays 2.
            depthPt = Math.Max(0.35f, depthPt);
            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                // Late binding through dynamic reaches the ThreeD properties and passes them to
                // the Try* helpers as one object.
                dynamic f = shape.ThreeD;
                // -1 is the Office interop value for true.
                f.Visible = -1;
                // Bevels are cleared for both flag values before depth is set.
                ClearBevel(f, true);
                ClearBevel(f, false);
                f.Depth = depthPt;
                TryZeroContour(f);
                f.PresetMaterial = 2;
                TrySetPresetCamera(f, CameraOrthographicFront);
                TrySetPerspective(f, 0f);
                TryPresetLighting(f);
                // This is the last step in the try block, so any earlier exception leaves the
                // angles unwritten. The arc check only matters when a flip is requested.
                TryWriteSweepTangentExtrusionAngles(
                    shape,
                    shape.ThreeD,
                    tangentDeg,
                    CurveSweepProfileOrientation.TryIsSweepArcProfile(shape),
                    verticalFlip,
                    horizontalFlip);
            }
            catch { }
            // Sits outside the try so it still runs with the clamped depth when a formatting step
            // above threw.
            TryEnsureLatheRingDepth(shape, depthPt);
        }

        /// <summary>
        /// 扫掠切片：先（递归）写深度与 3D，再锁定视觉中心到锚点，
        /// 然后再次写切向旋转角，最后再锁一次视觉中心。
        /// </summary>
        internal static void ApplySweepProfileSliceAlongTangentWithAnchor(Shape shape, float tangentDeg,
            float depthPt, float anchorX, float anchorY, bool verticalFlip = false, bool horizontalFlip = false)
        {
            if (shape == null)
                return;
            // Every leaf is fully formatted before any center lock, so the lock sees the final
            // depth and material.
            ApplySweepProfileSliceAlongTangentRecursive(shape, tangentDeg, depthPt, verticalFlip, horizontalFlip);
            Shape3DVisualCenterHelper.LockSlideVisualCenter(shape, anchorX, anchorY);
            // The angles are written again after the first lock, and the second lock re-pins the
            // center to the anchor after this last change.
            ReapplySweepTangentThreeDAnglesRecursive(shape, tangentDeg, verticalFlip, horizontalFlip);
            Shape3DVisualCenterHelper.LockSlideVisualCenter(shape, anchorX, anchorY);
        }

        /// <summary>
        /// 扫掠切片 3D：组合形状递归处理每个子形状，其他形状直接写入。
        /// </summary>
        internal static void ApplySweepProfileSliceAlongTangentRecursive(Shape shape, float tangentDeg, float depthPt,
            bool verticalFlip = false, bool horizontalFlip = false)
        {
            if (shape == null)
                return;
            try
            {
                // 6 is the group shape type, so only groups are descended into.
                if ((int)shape.Type == 6)
                {
                    foreach (Shape sub in shape.GroupItems)
                    {
                        ApplySweepProfileSliceAlongTangentRecursive(sub, tangentDeg, depthPt,
                            verticalFlip, horizontalFlip);
                    }
                    // The group container itself is never formatted, only its leaves.
                    return;
                }
            }
            catch { }
            // Also reached when reading Type or GroupItems throws, and then the shape is treated
            // as a leaf.
            ApplySweepProfileSliceAlongTangent(shape, tangentDeg, depthPt,
                verticalFlip, horizontalFlip);
        }

        /// <summary>
        /// 仅重写切向旋转角；组合形状递归处理每个子形状。
        /// </summary>
        internal static void ReapplySweepTangentThreeDAnglesRecursive(Shape shape, float tangentDeg,
            bool verticalFlip = false, bool horizontalFlip = false)
        {
            if (shape == null)
                return;
            try
            {
                // Same group test and descent as the formatting walk, but only the rotation angles
                // are touched.
                if ((int)shape.Type == 6)
                {
                    foreach (Shape sub in shape.GroupItems)
                    {
                        ReapplySweepTangentThreeDAnglesRecursive(sub, tangentDeg,
                            verticalFlip, horizontalFlip);
                    }
                    return;
                }
            }
            catch { }
            try
            {
                // Leaves that fail here are skipped silently and do not stop the sibling loop.
                TryWriteSweepTangentExtrusionAngles(
                    shape,
                    shape.ThreeD,
                    tangentDeg,
                    CurveSweepProfileOrientation.TryIsSweepArcProfile(shape),
                    verticalFlip,
                    horizontalFlip);
            }
            catch { }
        }

        /// <summary>
        /// 按切向写入 RotationX/Y/Z：块弧剖面取切片解算；弧剖面且有镜像时取块弧解算；否则取默认解算。
        /// </summary>
        private static void TryWriteSweepTangentExtrusionAngles(Shape shape, object threeD, float tangentDeg,
            bool blockArcProfile, bool verticalFlip, bool horizontalFlip)
        {
            if (threeD == null)
                return;
            try
            {
                // The block-arc check on the shape comes before the blockArcProfile argument and
                // the flip flags, which this branch ignores.
                if (CurveSweepProfileOrientation.TryIsBlockArcProfile(shape))
                {
                    CurveSweepProfileOrientation.ResolveBlockArcExtrusionAnglesFromSlice(
                        shape, tangentDeg, out float rx, out float ry, out float rz);
                    ((dynamic)threeD).RotationX = rx;
                    ((dynamic)threeD).RotationY = ry;
                    ((dynamic)threeD).RotationZ = rz;
                    return;
                }
                // Picks the default solver for a non-arc profile or an arc with no flip. For
                // example, an arc with only horizontalFlip set falls through to the mirrored
                // solver below.
                if (!blockArcProfile || (!verticalFlip && !horizontalFlip))
                {
                    CurveSweepProfileOrientation.ResolveDefaultExtrusionAngles(
                        tangentDeg, out float rx0, out float ry0, out float rz0);
                    ((dynamic)threeD).RotationX = rx0;
                    ((dynamic)threeD).RotationY = ry0;
                    ((dynamic)threeD).RotationZ = rz0;
                    return;
                }

                // Reached only for an arc profile with at least one flip set.
                CurveSweepProfileOrientation.ResolveBlockArcExtrusionAngles(
                    tangentDeg, verticalFlip, horizontalFlip, out float rx1, out float ry1, out float rz1);
                ((dynamic)threeD).RotationX = rx1;
                ((dynamic)threeD).RotationY = ry1;
                ((dynamic)threeD).RotationZ = rz1;
            }
            catch { }
        }

        /// <summary>
        /// 空实现：不再做块弧切向的镜像补偿。
        /// </summary>
        internal static void TryCompensateBlockArcTangentMirrorRecursive(Shape shape)
        {
        }
    }
}
