/*
 * Rotates a multi-shape selection by per-axis angle deltas and returns how many shapes it reports
 * as rotated. RotateAssembly drops empty, single-shape and near-zero requests, then looks for a
 * group container. When one is found, the container itself is rotated. Otherwise a reference
 * shape's old and new orientation matrices drive the members: pure Z spins on flat assemblies
 * rotate about a shared slide pivot, X/Y changes give every member the reference's new absolute
 * angles, and other Z spins apply a rigid transform about that pivot. When the reference
 * orientation cannot be read, each shape instead receives the raw increments on its own.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 装配整体旋转：
    ///   1) 组内整体 → 旋转组容器。
    ///   2) 散选（无组）按参考体方向合成最终本体方向（平面 2D 装配仅 Z 走平面工具）。
    /// </summary>
    internal static class Shape3DAssemblyRotationHelper
    {
        /// <summary>
        /// Tolerance in degrees for the X and Y angles; a shape tilted more than 3 degrees on
        /// either axis makes the assembly non-planar.
        /// </summary>
        private const float PlanarTiltThresholdDeg = 3f;
        /// <summary>Shape.ThreeD.Depth（pt）不超过此值视为正交 2D 平面层。</summary>
        private const float PlanarDepthThresholdPt = 0.5f;

        /// <summary>
        /// A lone shape returns 0 unless isSingleGroupSelection is set, and a 0 result also covers
        /// rejected input and failed rotation.
        /// </summary>
        internal static int RotateAssembly(
            IList<Shape> shapes,
            float deltaX,
            float deltaY,
            float deltaZ,
            bool isSingleGroupSelection,
            Shape selectedGroupContainer = null)
        {
            if (shapes == null || shapes.Count == 0)
                return 0;

            if (shapes.Count < 2 && !isSingleGroupSelection)
                return 0;

            // All three deltas below 0.001 degrees count as no rotation, so nothing touches the
            // shapes.
            if (Math.Abs(deltaX) < 0.001f && Math.Abs(deltaY) < 0.001f && Math.Abs(deltaZ) < 0.001f)
                return 0;

            Shape groupContainer = ResolveGroupContainer(
                shapes,
                isSingleGroupSelection,
                selectedGroupContainer);

            // ResolveGroupContainer can still return null when isSingleGroupSelection is set but
            // no common parent is found; such selections then take the scattered path.
            if (groupContainer != null)
                return RotateGroupContainer(groupContainer, shapes, deltaX, deltaY, deltaZ);

            return RotateScatteredAssembly(shapes, deltaX, deltaY, deltaZ);
        }

        private static Shape ResolveGroupContainer(
            IList<Shape> shapes,
            bool isSingleGroupSelection,
            Shape selectedGroupContainer)
        {
            if (selectedGroupContainer != null)
                return selectedGroupContainer;

            if (isSingleGroupSelection
                || Shape3DVisualCenterHelper.TryGetCommonParentGroup(shapes) != null)
            {
                return Shape3DVisualCenterHelper.TryGetCommonParentGroup(shapes);
            }

            return null;
        }

        /// <summary>
        /// The container carries every member, so success reports shapes.Count rather than a
        /// per-shape tally, and any failure reports 0.
        /// </summary>
        private static int RotateGroupContainer(
            Shape group,
            IList<Shape> shapes,
            float deltaX,
            float deltaY,
            float deltaZ)
        {
            if (IsPureZRotation(deltaX, deltaY, deltaZ))
            {
                // A group whose 3D is visible, or whose members are not a flat 2D layer, is spun
                // through the 3D route with only the Z delta; otherwise the container gets a
                // planar Z rotation.
                if (ShouldRotateGroupZViaThreeD(group, shapes))
                {
                    if (Shape3DGroupRotationHelper.TryRotateGroupThreeD(group, shapes, 0f, 0f, deltaZ))
                        return shapes.Count;
                    return 0;
                }

                if (Shape3DGroupRotationHelper.TryRotateGroupPlanarZ(group, deltaZ))
                    return shapes.Count;

                return 0;
            }

            if (Shape3DGroupRotationHelper.TryRotateGroupThreeD(
                    group, shapes, deltaX, deltaY, deltaZ))
            {
                return shapes.Count;
            }

            return 0;
        }

        private static bool ShouldRotateGroupZViaThreeD(Shape group, IList<Shape> shapes)
        {
            if (group != null && Shape3DSelectionHelper.TryIsThreeDVisible(group))
                return true;

            return !IsPlanarTwoDAssembly(shapes);
        }

        private static int RotateScatteredAssembly(
            IList<Shape> shapes,
            float deltaX,
            float deltaY,
            float deltaZ)
        {
            Shape reference = Shape3DVisualCenterHelper.PickReferenceShape(shapes);
            // All three reads must succeed; if there is no reference or either matrix is
            // unavailable, the independent per-shape fallback at the end runs instead.
            if (reference != null
                && Shape3DLocalRotationHelper.TryReadOrientationMatrix(reference, out Shape3DLocalAxisMath.Matrix3 m0)
                && Shape3DLocalRotationHelper.TryComputeReferenceNewMatrix(
                    reference, deltaX, deltaY, deltaZ,
                    out Shape3DLocalAxisMath.Matrix3 m1))
            {
                // World-space delta derived from the new matrix m1 and the old matrix m0; only the
                // rigid pure-Z loop below uses it.
                Shape3DLocalAxisMath.Matrix3 world = Shape3DLocalAxisMath.BuildWorldDeltaFromMatrices(m1, m0);
                // Absolute angles come from the reference's new matrix and are then adjusted in
                // place against the reference shape before any member receives them.
                Shape3DLocalAxisMath.ToPptAngles(m1, out float rotationX, out float rotationY, out float rotationZ);

                Shape3DLocalRotationHelper.SnapComputedAnglesToShapeRaw(
                    reference, ref rotationX, ref rotationY, ref rotationZ);

                bool pureZ = IsPureZRotation(deltaX, deltaY, deltaZ);
                // The flat-layer spin uses deltaZ directly, so the matrices and angles computed
                // above go unused on this branch.
                if (pureZ && IsPlanarTwoDAssembly(shapes))
                    return RotatePlanarAssemblyZ(shapes, deltaZ, slideCoordinates: true);

                // Any X or Y component sets every member to the same absolute angles; no pivot is
                // passed on this branch.
                if (!pureZ)
                    return ApplyGroupedOrientationOnly(shapes, rotationX, rotationY, rotationZ);

                // Only a pure Z spin on a non-planar assembly reaches this point, and each member
                // is moved rigidly by the world delta about one shared slide pivot.
                Shape3DVisualCenterHelper.ComputeSlideVisualPivot(shapes, out float pivotX, out float pivotY);
                int count = 0;
                foreach (Shape shape in shapes)
                {
                    bool ok = Shape3DLocalRotationHelper.TryApplyRigidAssemblyMemberTransform(
                        shape, rotationX, rotationY, rotationZ, world, pivotX, pivotY);
                    if (ok)
                        count++;
                }

                return count;
            }

            return RotateAssemblyIndependent(shapes, deltaX, deltaY, deltaZ);
        }

        private static int ApplyGroupedOrientationOnly(
            IList<Shape> shapes,
            float rotationX,
            float rotationY,
            float rotationZ)
        {
            int count = 0;
            foreach (Shape shape in shapes)
            {
                if (Shape3DLocalRotationHelper.TryApplyUnifiedAssemblyOrientation(
                        shape, rotationX, rotationY, rotationZ))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Fallback that applies the raw deltas to each shape separately, except that a pure Z spin
        /// on a flat assembly still rotates about a common pivot.
        /// </summary>
        private static int RotateAssemblyIndependent(
            IList<Shape> shapes,
            float deltaX,
            float deltaY,
            float deltaZ)
        {
            if (IsPureZRotation(deltaX, deltaY, deltaZ)
                && IsPlanarTwoDAssembly(shapes))
            {
                return RotatePlanarAssemblyZ(shapes, deltaZ, slideCoordinates: true);
            }

            int count = 0;
            foreach (Shape shape in shapes)
            {
                if (Shape3DPptNativeRotationHelper.ApplyIncrement(shape, deltaX, deltaY, deltaZ))
                    count++;
            }

            return count;
        }

        /// <summary>
        /// Null shapes are skipped, and so are shapes whose angles cannot be read, whose depth is
        /// then never checked; a list holding only such shapes counts as planar. For example, pitch
        /// 2.5 with depth 0.4 pt passes, but tilt 4 or depth 1 pt fails.
        /// </summary>
        private static bool IsPlanarTwoDAssembly(IList<Shape> shapes)
        {
            if (shapes == null || shapes.Count == 0)
                return false;

            foreach (Shape shape in shapes)
            {
                if (shape == null)
                    continue;

                if (Shape3DPptNativeRotationHelper.NeedsMatrixLocalExtrusionSpin(shape))
                    return false;

                if (!Shape3DLocalRotationHelper.TryReadPptAngles(
                        shape, out float pitch, out float tilt, out _))
                {
                    continue;
                }

                if (Math.Abs(pitch) > PlanarTiltThresholdDeg
                    || Math.Abs(tilt) > PlanarTiltThresholdDeg)
                {
                    return false;
                }

                if (TryReadShapeDepthPt(shape) > PlanarDepthThresholdPt)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// slideCoordinates picks the pivot source, either the slide visual pivot or the visual
        /// bounding pivot, and is passed on to each member's spin.
        /// </summary>
        private static int RotatePlanarAssemblyZ(
            IList<Shape> shapes,
            float deltaZ,
            bool slideCoordinates)
        {
            float pivotX;
            float pivotY;

            if (slideCoordinates)
            {
                Shape3DVisualCenterHelper.ComputeSlideVisualPivot(shapes, out pivotX, out pivotY);
                return ApplyPlanarSpinToMembers(
                    shapes, deltaZ, pivotX, pivotY, slideCoordinates: true);
            }

            Shape3DVisualCenterHelper.ComputeVisualBoundingPivot(shapes, out pivotX, out pivotY);
            return ApplyPlanarSpinToMembers(
                shapes, deltaZ, pivotX, pivotY, slideCoordinates: false);
        }

        private static int ApplyPlanarSpinToMembers(
            IList<Shape> shapes,
            float deltaZ,
            float pivotX,
            float pivotY,
            bool slideCoordinates)
        {
            int count = 0;
            foreach (Shape shape in shapes)
            {
                if (Shape3DLocalRotationHelper.TryApplyPlanarSpinZ(
                        shape, deltaZ, pivotX, pivotY, slideCoordinates))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// The depth is clamped at 0, and any exception while reading it yields 0, so a shape whose
        /// depth cannot be read counts as flat.
        /// </summary>
        private static float TryReadShapeDepthPt(Shape shape)
        {
            try
            {
                return Math.Max(0f, (float)shape.ThreeD.Depth);
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// Requires a real Z component (more than 0.001) with X and Y both below 0.001; for
        /// example, (0, 0, 15) qualifies, while (0.01, 0, 15) does not.
        /// </summary>
        private static bool IsPureZRotation(float deltaX, float deltaY, float deltaZ)
        {
            return Math.Abs(deltaZ) > 0.001f
                   && Math.Abs(deltaX) < 0.001f
                   && Math.Abs(deltaY) < 0.001f;
        }
    }
}
