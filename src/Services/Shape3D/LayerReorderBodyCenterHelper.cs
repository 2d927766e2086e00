/*
 * Reorders PowerPoint shapes in z-order by the height of each shape's 3D body center, measured
 * after the shape's offset and body center are passed through a 3x3 orientation matrix.
 * ReorderStackByBodyCenterHeight first fixes one pivot and an optional shared orientation for the
 * whole selection. It then checks whether the selection looks like spikes arranged around a hub
 * sphere, which switches the height calculation to a radial mode. Finally it sorts by the computed
 * heights and sends each shape to the back in sorted order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 整体顺序按 3D 草图躯干中心的垂直深度排列（非 ThreeD.Elevation 地面高度）。
    /// </summary>
    internal static class LayerReorderBodyCenterHelper
    {
        /// <summary>
        /// Passed to Shape.ZOrder; in the Office MsoZOrderCmd enumeration, 1 is msoSendToBack.
        /// </summary>
        private const int ZOrderSendToBack = 1;

        /// <summary>
        /// Height of the body center before any rotation. A null shape gives 0. A flat shape gives
        /// its ground Z. A ball-stick or one-click sphere leaf gives its scene center Z directly.
        /// Any other shape gives ground Z plus half thickness, unless ground Z already looks like a
        /// centered pivot.
        /// </summary>
        internal static float TryReadPreRotationCenterHeightPt(Shape shape)
        {
            if (shape == null)
            {
                return 0f;
            }

            float groundZ = Shape3DArrayPlacement.ReadEffectiveBottomZ(shape);
            float halfThickness = TryReadHalfThicknessPt(shape);
            // Below 0.01pt the body has no usable thickness, so the ground height itself serves as
            // the center.
            if (halfThickness < 0.01f)
            {
                return groundZ;
            }

            if (Shape3DArrayPlacement.IsBallStick(shape)
                || ShapeThreeDFormatHelper.TryIsOneClickSphereLeaf(shape))
            {
                return Shape3DArrayPlacement.TryReadSceneCenterZ(shape);
            }

            // Example: groundZ 10 and half 10 differ by 0, which is within 5.5, so 10 is kept as
            // is. groundZ 0 and half 10 differ by 10, so the result is 0 + 10 = 10.
            if (LooksLikeCenterPivotZ(groundZ, halfThickness))
            {
                return groundZ;
            }

            return groundZ + halfThickness;
        }

        /// <summary>
        /// Entry point without radial handling, so spikes and hubs are measured like any other
        /// shape.
        /// </summary>
        internal static float TryReadRotatedBodyCenterHeightPt(
            Shape shape,
            float pivotX,
            float pivotY,
            Shape3DLocalAxisMath.Matrix3? orientation)
        {
            return TryReadRotatedBodyCenterHeightPt(
                shape,
                pivotX,
                pivotY,
                orientation,
                radialWrap: false,
                radialScale: 1f);
        }

        /// <summary>
        /// Builds the offset of the shape's visual center from the pivot in slide X/Y, plus a local
        /// Z center. It transforms that offset by the orientation and returns the value the
        /// transform writes to its third output, stored here in localX.
        /// </summary>
        private static float TryReadRotatedBodyCenterHeightPt(
            Shape shape,
            float pivotX,
            float pivotY,
            Shape3DLocalAxisMath.Matrix3? orientation,
            bool radialWrap,
            float radialScale)
        {
            if (shape == null)
            {
                return 0f;
            }

            float visualX;
            float visualY;
            Shape3DVisualCenterHelper.GetSlideVisualCenter(shape, out visualX, out visualY);

            float localDx = visualX - pivotX;
            float localDy = visualY - pivotY;
            Shape3DLocalAxisMath.Matrix3 m;
            // The orientation comes first from the caller, then from the shape's own matrix, and
            // falls back to zero PowerPoint angles when neither is available.
            if (orientation.HasValue)
            {
                m = orientation.Value;
            }
            else if (!Shape3DLocalRotationHelper.TryReadOrientationMatrix(shape, out m))
            {
                m = Shape3DLocalAxisMath.FromPptAngles(0f, 0f, 0f);
            }

            float localX;
            float localY;
            float localZ;
            // In radial mode a spike's slide position is discarded. If the spike carries a depth
            // normal, that scene height is scaled by the hub radius, which is at least 1.
            if (radialWrap && LooksLikeRadialSpikeUnit(shape))
            {
                float sceneCx;
                float sceneCy;
                float sceneHeight;
                if (SpikeMeshOrbitSync.TryReadUnboundLayerDepthNormal(
                        shape, out sceneCx, out sceneCy, out sceneHeight))
                {
                    return sceneHeight * Math.Max(1f, radialScale);
                }

                // Otherwise the spike is modeled as a unit offset along its radial axis, scaled by
                // the hub radius. Example: radialScale 40 with an X-axis spike transforms (40, 0,
                // 0). Tagged spikes and spikes with no detected X/Y axis use (0, 0, 40).
                localDx = 0f;
                localDy = 0f;
                float heightPlaneCentered = 0f;
                if (SpikeMeshOrbitSync.IsTaggedSpike(shape))
                {
                    heightPlaneCentered = Math.Max(1f, radialScale);
                }
                else
                {
                    SphereDistributionAxis radialAxis =
                        SphereDistributionPlacement.DetectThreeDRadialAxis(shape);
                    if (radialAxis == SphereDistributionAxis.X)
                    {
                        localDx = Math.Max(1f, radialScale);
                    }
                    else if (radialAxis == SphereDistributionAxis.Y)
                    {
                        localDy = Math.Max(1f, radialScale);
                    }
                    else
                    {
                        heightPlaneCentered = Math.Max(1f, radialScale);
                    }
                }

                Shape3DLocalAxisMath.TransformOffsetXYZ(
                    m,
                    localDx,
                    localDy,
                    heightPlaneCentered,
                    out localZ,
                    out localY,
                    out localX);
                return localX;
            }

            float localZCenter;
            // In radial mode the hub is placed at the pivot itself with a zero offset, so its rank
            // depends only on what the transform gives for the origin.
            if (radialWrap && LooksLikeHubSphere(shape))
            {
                localDx = 0f;
                localDy = 0f;
                localZCenter = 0f;
            }
            else
            {
                localZCenter = TryReadPreRotationCenterHeightPt(shape);
            }

            Shape3DLocalAxisMath.TransformOffsetXYZ(
                m,
                localDx,
                localDy,
                localZCenter,
                out localZ,
                out localY,
                out localX);
            return localX;
        }

        /// <summary>
        /// The pivot is the shape's own visual center, so the X/Y offset is zero. Only the
        /// pre-rotation center height, turned by the shape's own matrix, contributes.
        /// </summary>
        internal static float TryReadBodyCenterHeightPt(Shape shape)
        {
            if (shape == null)
            {
                return 0f;
            }

            float visualX;
            float visualY;
            Shape3DVisualCenterHelper.GetSlideVisualCenter(shape, out visualX, out visualY);
            return TryReadRotatedBodyCenterHeightPt(shape, visualX, visualY, null);
        }

        /// <summary>
        /// 默认躯干中心高度大的排在顶层 z-order；<paramref name="invertHeight"/> = true 时高度小的排在顶层。
        /// 高度相同时保持原有前后顺序。
        /// </summary>
        internal static int ReorderStackByBodyCenterHeight(
            IList<Shape> shapes,
            Shape sharedOrientationSource = null,
            bool invertHeight = false)
        {
            // A null or empty list moves nothing and reports 0.
            if (shapes == null || shapes.Count == 0)
            {
                return 0;
            }

            // Null entries are dropped, and the returned count covers only the non-null shapes.
            var ordered = shapes.Where(s => s != null).ToList();
            if (ordered.Count == 0)
            {
                return 0;
            }

            float pivotX;
            float pivotY;
            Shape3DLocalAxisMath.Matrix3 sharedM;
            bool useShared;
            // The frame is resolved once before sorting, so every comparison uses the same pivot
            // and matrix.
            ResolveSelectionFrame(ordered, sharedOrientationSource, out pivotX, out pivotY, out sharedM, out useShared);

            bool radialWrap = LooksLikeRadialWrapSelection(ordered, out float radialScale);

            ordered.Sort(delegate(Shape a, Shape b)
            {
                Shape3DLocalAxisMath.Matrix3? orientation = useShared ? sharedM : (Shape3DLocalAxisMath.Matrix3?)null;
                float ha = TryReadRotatedBodyCenterHeightPt(a, pivotX, pivotY, orientation, radialWrap, radialScale);
                float hb = TryReadRotatedBodyCenterHeightPt(b, pivotX, pivotY, orientation, radialWrap, radialScale);
                // By default higher bodies sort first. Example: ha 30 and hb 10 give
                // hb.CompareTo(ha) = -1, so a comes before b.
                int cmp = invertHeight ? ha.CompareTo(hb) : hb.CompareTo(ha);
                if (cmp != 0)
                {
                    return cmp;
                }

                // Equal heights fall back to the current z-order position so the comparison stays
                // consistent. The frontmost shape sorts first in either direction, so the
                // send-to-back pass keeps the original order.
                int aPos = ShapeThreeDFormatHelper.TryReadZOrderPosition(a);
                int bPos = ShapeThreeDFormatHelper.TryReadZOrderPosition(b);
                return bPos.CompareTo(aPos);
            });

            // Each send-to-back pushes the current shape behind everything, including the shapes
            // already sent. The first shape in the sorted list therefore ends frontmost among
            // them, the last one ends at the very back, and all of them end behind shapes outside
            // the list.
            foreach (Shape shape in ordered)
            {
                TrySendToBack(shape);
            }

            // The count includes shapes whose send-to-back failed silently.
            return ordered.Count;
        }

        /// <summary>
        /// Radial mode needs at least two shapes and at least two spikes. radialScale is set to
        /// half of the largest hub's longer side even when the result is false.
        /// </summary>
        private static bool LooksLikeRadialWrapSelection(
            IList<Shape> shapes,
            out float radialScale)
        {
            radialScale = 1f;
            if (shapes == null || shapes.Count < 2)
            {
                return false;
            }

            int spikeCount = 0;
            int spikeWithDepthNormal = 0;
            Shape hubShape = null;
            foreach (Shape shape in shapes)
            {
                if (LooksLikeRadialSpikeUnit(shape))
                {
                    spikeCount++;
                    if (SpikeMeshOrbitSync.HasUnboundLayerDepthNormal(shape))
                    {
                        spikeWithDepthNormal++;
                    }
                }
                else if (LooksLikeHubSphere(shape))
                {
                    // Picks the hub with the longest side; on a tie the earlier shape is kept.
                    if (hubShape == null
                        || Math.Max(shape.Width, shape.Height) > Math.Max(hubShape.Width, hubShape.Height))
                    {
                        hubShape = shape;
                    }
                }
            }

            if (spikeCount < 2)
            {
                return false;
            }

            if (hubShape != null)
            {
                // Example: an 80x80 hub gives radialScale max(1, 40) = 40.
                radialScale = Math.Max(1f, Math.Max(hubShape.Width, hubShape.Height) * 0.5f);
            }

            // The threshold uses integer division. Example: 5 spikes give 5 * 2 / 3 = 3, so 3 of
            // them must carry a depth normal.
            if (spikeWithDepthNormal >= Math.Max(2, spikeCount * 2 / 3))
            {
                return true;
            }

            // Fallback test: enough spike box centers must lie within the hub radius of the hub's
            // center. The radius is at least 12pt or 22% of the hub's longer side; a 100pt hub
            // gives 22pt. Without a hub, the first shape's center is used with a 12pt radius.
            int spikesNearHub = 0;
            float hubCenterX;
            float hubCenterY;
            float hubRadiusPt = 12f;
            if (hubShape != null)
            {
                GetSelectionBoxCenter(hubShape, out hubCenterX, out hubCenterY);
                hubRadiusPt = Math.Max(hubRadiusPt, Math.Max(hubShape.Width, hubShape.Height) * 0.22f);
            }
            else
            {
                GetSelectionBoxCenter(shapes[0], out hubCenterX, out hubCenterY);
            }

            foreach (Shape shape in shapes)
            {
                if (!LooksLikeRadialSpikeUnit(shape))
                {
                    continue;
                }

                float cx;
                float cy;
                GetSelectionBoxCenter(shape, out cx, out cy);
                float dx = cx - hubCenterX;
                float dy = cy - hubCenterY;
                if (dx * dx + dy * dy <= hubRadiusPt * hubRadiusPt)
                {
                    spikesNearHub++;
                }
            }

            return spikesNearHub >= Math.Max(2, spikeCount * 2 / 3);
        }

        /// <summary>
        /// Tagged spikes and shapes with a depth normal always count as spikes. Otherwise any
        /// non-hub shape with a visibly rotated 3D pose counts.
        /// </summary>
        private static bool LooksLikeRadialSpikeUnit(Shape shape)
        {
            if (shape == null)
            {
                return false;
            }

            if (SpikeMeshOrbitSync.IsTaggedSpike(shape)
                || SpikeMeshOrbitSync.HasUnboundLayerDepthNormal(shape))
            {
                return true;
            }

            if (LooksLikeHubSphere(shape))
            {
                return false;
            }

            return HasMeaningfulThreeDPose(shape);
        }

        /// <summary>
        /// A tagged spike is never a hub. A one-click sphere leaf always is. Any other shape must
        /// be at least 8pt on each side, nearly square, and 3D-visible. Example: 100x95 gives a
        /// ratio of 0.95 and passes, while 100x90 gives exactly 0.9 and fails.
        /// </summary>
        private static bool LooksLikeHubSphere(Shape shape)
        {
            if (shape == null || SpikeMeshOrbitSync.IsTaggedSpike(shape))
            {
                return false;
            }

            if (ShapeThreeDFormatHelper.TryIsOneClickSphereLeaf(shape))
            {
                return true;
            }

            try
            {
                float w = shape.Width;
                float h = shape.Height;
                if (w < 8f || h < 8f)
                {
                    return false;
                }

                float minSide = Math.Min(w, h);
                float maxSide = Math.Max(w, h);
                if (maxSide <= 0f || minSide / maxSide <= 0.9f)
                {
                    return false;
                }

                return Shape3DSelectionHelper.TryIsThreeDVisible(shape);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True when 3D is visible and any of the three 3D rotations or the 2D rotation exceeds 0.5
        /// degrees in magnitude. Any failure to read these properties counts as no pose.
        /// </summary>
        private static bool HasMeaningfulThreeDPose(Shape shape)
        {
            try
            {
                dynamic threeD = shape.ThreeD;
                // Visible is an MsoTriState, where 0 is msoFalse.
                if ((int)threeD.Visible == 0)
                {
                    return false;
                }

                float rotX = Math.Abs((float)threeD.RotationX);
                float rotY = Math.Abs((float)threeD.RotationY);
                float rotZ = Math.Abs((float)threeD.RotationZ);
                float rotShape = Math.Abs(shape.Rotation);
                return rotX > 0.5f || rotY > 0.5f || rotZ > 0.5f || rotShape > 0.5f;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Pivot priority is: the shared source's box center, then the largest hub's box center,
        /// then the midpoint of the bounding box of all visual centers. A shared matrix is produced
        /// only when a source is given and its matrix can be read.
        /// </summary>
        private static void ResolveSelectionFrame(
            IList<Shape> shapes,
            Shape sharedOrientationSource,
            out float pivotX,
            out float pivotY,
            out Shape3DLocalAxisMath.Matrix3 sharedM,
            out bool useShared)
        {
            sharedM = Shape3DLocalAxisMath.FromPptAngles(0f, 0f, 0f);
            useShared = false;
            pivotX = 0f;
            pivotY = 0f;

            if (sharedOrientationSource != null)
            {
                GetSelectionBoxCenter(sharedOrientationSource, out pivotX, out pivotY);
                if (Shape3DLocalRotationHelper.TryReadOrientationMatrix(sharedOrientationSource, out sharedM))
                {
                    useShared = true;
                }
                // The source's pivot is kept even if its matrix is unreadable; in that case each
                // shape uses its own orientation.
                return;
            }

            Shape hubShape = null;
            foreach (Shape shape in shapes)
            {
                if (!LooksLikeHubSphere(shape))
                {
                    continue;
                }

                if (hubShape == null
                    || Math.Max(shape.Width, shape.Height) > Math.Max(hubShape.Width, hubShape.Height))
                {
                    hubShape = shape;
                }
            }

            if (hubShape != null)
            {
                GetSelectionBoxCenter(hubShape, out pivotX, out pivotY);
                return;
            }

            // hasPose stays false only for an empty list, which leaves the pivot at 0, 0.
            float minX = float.MaxValue;
            float minY = float.MaxValue;
            float maxX = float.MinValue;
            float maxY = float.MinValue;
            bool hasPose = false;

            foreach (Shape pose in shapes)
            {
                float x;
                float y;
                Shape3DVisualCenterHelper.GetSlideVisualCenter(pose, out x, out y);
                minX = Math.Min(minX, x);
                minY = Math.Min(minY, y);
                maxX = Math.Max(maxX, x);
                maxY = Math.Max(maxY, y);
                hasPose = true;
            }

            if (hasPose)
            {
                pivotX = (minX + maxX) * 0.5f;
                pivotY = (minY + maxY) * 0.5f;
            }
        }

        /// <summary>
        /// Center of the unrotated Left/Top/Width/Height box. A null shape gives 0, 0.
        /// </summary>
        private static void GetSelectionBoxCenter(Shape shape, out float centerX, out float centerY)
        {
            centerX = 0f;
            centerY = 0f;
            if (shape == null)
            {
                return;
            }

            centerX = shape.Left + shape.Width * 0.5f;
            centerY = shape.Top + shape.Height * 0.5f;
        }

        /// <summary>
        /// Half the visual thickness: (depth + top bevel + bottom bevel) / 2, with negative values
        /// clamped to 0. Example: depth 20, top bevel 4 and bottom bevel 0 give 12. When that is
        /// not above 0.01pt, the sphere bevel radius is used. When that also fails or throws, a
        /// non-negative estimated half height is used.
        /// </summary>
        private static float TryReadHalfThicknessPt(Shape shape)
        {
            if (shape == null)
            {
                return 0f;
            }

            try
            {
                dynamic td = shape.ThreeD;
                float bodyDepth = 0f;
                bodyDepth = Math.Max(bodyDepth, (float)td.Depth);

                float topBevel = 0f;
                topBevel = Math.Max(topBevel, (float)td.BevelTopDepth);

                float bottomBevel = 0f;
                bottomBevel = Math.Max(bottomBevel, (float)td.BevelBottomDepth);

                float visualThickness = (bodyDepth + topBevel + bottomBevel) * 0.5f;
                if (visualThickness > 0.01f)
                {
                    return visualThickness;
                }

                float sphereRadius = Shape3DArrayPlacement.TryReadSphereBevelRadius(shape);
                if (sphereRadius > 0.01f)
                {
                    return sphereRadius;
                }
            }
            catch
            {
            }

            return Math.Max(0f, Shape3DLocalRotationHelper.EstimateHalfHeight3DForShape(shape));
        }

        /// <summary>
        /// The tolerance is 55% of the half thickness. Example: half 10 accepts ground Z from 4.5
        /// to 15.5.
        /// </summary>
        private static bool LooksLikeCenterPivotZ(float groundZ, float halfThickness)
        {
            return Math.Abs(groundZ - halfThickness) <= halfThickness * 0.55f;
        }

        /// <summary>
        /// Exceptions are swallowed, so a shape that cannot move keeps its place while the rest are
        /// still reordered.
        /// </summary>
        private static void TrySendToBack(Shape shape)
        {
            try
            {
                dynamic sh = shape;
                sh.ZOrder(ZOrderSendToBack);
            }
            catch
            {
            }
        }
    }
}
