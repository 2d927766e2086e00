/*
 * Builds the per-slice steps of a sweep that stacks copies of a profile along a path. The path is
 * first checked to span a real distance. Each slice then gets an extrusion depth large enough to
 * reach the next station, an optional rotation to the path tangent and a height set from its arc
 * length, and its outline is hidden. Other helpers copy the rendered profile's size, rotation and
 * flips into the options, flatten 3D on each group member, and bring finished shapes forward and
 * select them. The focus and refresh helpers swallow COM failures, so a failed selection or read
 * never aborts a build.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Media3D;
using NetOffice;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 沿路径相接堆叠剖面薄片，用于扫掠成型。
    /// </summary>
    internal static partial class CurveSweepBuilder
    {
        /// <summary>
        /// Reads a flip property by name. A bool is used as is; any other value counts as flipped
        /// only when it equals -1, the Office true value. Any read or cast failure gives "N".
        /// </summary>
        private static string TryReadFlipFlag(dynamic shape, string propertyName)
        {
            try
            {
                dynamic raw = shape[propertyName];
                if (raw is bool b) return b ? "Y" : "N";
                return (int)raw == -1 ? "Y" : "N";
            }
            catch { return "N"; }
        }

        internal static void FocusResult(PowerPoint.Application app, PowerPoint.Slide slide, PowerPoint.Shape result)
        {
            if (app == null || slide == null || result == null) return;
            try
            {
                PowerPointFocusHelper.TryActivateForShapeEdit(app, slide);
                dynamic dynResult = result;
                // ZOrder(0) brings the result to the front, and Select(-1) replaces the current
                // selection with it.
                dynResult.ZOrder(0);
                dynResult.Select(-1);
            }
            catch
            {
            }
        }

        internal static void FocusShapes(PowerPoint.Application app, PowerPoint.Slide slide, IList<PowerPoint.Shape> shapes)
        {
            if (app == null || slide == null || shapes == null || shapes.Count == 0) return;
            try
            {
                PowerPointFocusHelper.TryActivateForShapeEdit(app, slide);
                // A single shape is selected directly. Several shapes are selected through a slide
                // Range, which takes an array of shape names.
                if (shapes.Count == 1)
                {
                    dynamic dynOne = shapes[0];
                    dynOne.Select(-1);
                    return;
                }

                object[] names = new object[shapes.Count];
                for (int i = 0; i < shapes.Count; i++) names[i] = shapes[i].Name;
                dynamic dynSlide = slide;
                dynSlide.Shapes.Range(names).Select();
            }
            catch
            {
            }
        }

        private static void ValidatePathSpan(
            IReadOnlyList<(float X, float Y)> path,
            List<SweepStation> stations)
        {
            // Throwing here stops the caller before any slice is created.
            if (path == null || stations == null || stations.Count == 0)
                throw new InvalidOperationException("无法沿路径采样，请确认路径至少有两个节点。");

            // 取路径起终点判断路径是否有效。
            if (!ShapeCurvePathSampler.TryEvaluateAtArcLength(path, 0f, out float hx, out float hy) ||
                !ShapeCurvePathSampler.TryEvaluateAtArcLength(path, 1f, out float tx, out float ty))
                throw new InvalidOperationException("无法读取路径起终点。");

            // Compares the positions at normalized lengths 0 and 1 using the sum of axis
            // distances. For example, (10,10) and (11,10.5) give 1.5, so the path is rejected. A
            // closed path whose ends meet is rejected the same way.
            float dx = Math.Abs(tx - hx);
            float dy = Math.Abs(ty - hy);
            if (dx + dy < 2f)
                throw new InvalidOperationException(
                    "路径有效长度过短（起终点几乎重合）。请绑定一条可见的开放曲线（线条/自由曲线）。");
        }

        private static void ApplySliceIntegralThreeD(
            PowerPoint.Shape slice,
            CurveSweepPlan plan,
            int stationIndex,
            float slideX,
            float slideY)
        {
            if (slice == null || plan == null || stationIndex < 0 || stationIndex >= plan.Stations.Count) return;

            float depth = ResolveSliceExtrusionDepthPt(plan, stationIndex);
            float pos01 = plan.Stations[stationIndex].Position01;
            float tangentDeg = 0f;
            // Tangent rotation applies when options are absent or RotateAlongTangent is set, and
            // only if some tangent source resolves. Otherwise the slice gets a plain extrusion.
            bool rotate = (plan.Options == null || plan.Options.RotateAlongTangent) &&
                          TryResolveStationTangentDeg(plan, stationIndex, pos01, out tangentDeg);

            // 判定 Z 深度应落在哪条屏幕轴上
            CurveSweepProfileOrientation.TryPrepareSliceForTangentExtrusion(
                plan, slice, out bool useScreenDepthY, out bool useScreenDepthX);
            if (rotate)
            {
                ShapeThreeDFormatHelper.ApplySweepProfileSliceAlongTangentRecursive(
                    slice, tangentDeg, depth, useScreenDepthY, useScreenDepthX);
            }
            else
            {
                ShapeThreeDFormatHelper.ApplySweepProfileSliceThreeDRecursive(slice, depth);
            }

            // Path length is floored at 1 pt. For example, Position01 0.25 on a 400 pt path sets
            // the ring height to 100 pt.
            float arcLengthPt = pos01 * Math.Max(1f, plan.PathLengthPt);
            ShapeThreeDFormatHelper.TrySetLatheRingHeightFromBottom(slice, arcLengthPt);

            // The tangent angles are applied again after the ring height is set. The slice's
            // visual center is then pinned to slideX, slideY.
            if (rotate)
            {
                ShapeThreeDFormatHelper.ReapplySweepTangentThreeDAnglesRecursive(
                    slice, tangentDeg, useScreenDepthY, useScreenDepthX);
                Shape3DVisualCenterHelper.LockSlideVisualCenter(slice, slideX, slideY);
            }

            HideSliceOutlineRecursive(slice);
        }

        /// <summary>
        /// 用作生成剖面的已渲染图形的 Width/Height/Rotation 必须与 plan.ProfileReference* 一致，
        /// 否则预览 gizmo 与生成局部坐标系之间会有整体偏移/旋转失配。
        /// </summary>
        private static void TryRefreshProfileReferenceFromShape(PowerPoint.Shape profileShape, CurveSweepOptions options)
        {
            if (profileShape == null || options == null) return;
            try
            {
                // Copying these from the live shape keeps later slice orientation in step with
                // what is actually rendered.
                options.ProfileReferenceWidthPt = profileShape.Width;
                options.ProfileReferenceHeightPt = profileShape.Height;
                options.ProfileReferenceRotationDeg = profileShape.Rotation;
                CurveSweepProfileOrientation.TryReadProfileFlip(
                    profileShape, out bool verticalFlip, out bool horizontalFlip);
                options.ProfileReferenceVerticalFlip = verticalFlip;
                options.ProfileReferenceHorizontalFlip = horizontalFlip;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tries three sources in order: the plan's precomputed per-station angles, the sampled
        /// path at the normalized length, then the path shape evaluated at the template size. It
        /// returns false with 0 when all three fail.
        /// </summary>
        private static bool TryResolveStationTangentDeg(CurveSweepPlan plan, int stationIndex, float normalizedLength, out float tangentDeg)
        {
            tangentDeg = 0f;
            if (plan?.StationTangentDeg != null && stationIndex >= 0 && stationIndex < plan.StationTangentDeg.Count)
            {
                tangentDeg = plan.StationTangentDeg[stationIndex];
                return true;
            }

            if (plan?.Path != null && ShapeCurvePathSampler.TryEvaluateTangentDegrees(plan.Path, normalizedLength, out tangentDeg))
            {
                return true;
            }

            float templateSizePt = ResolveTemplateSizePt(plan);
            return plan?.PathShape != null && ShapeCurvePathSampler.TryEvaluateTangentOnPathShape(
                plan.PathShape,
                templateSizePt,
                normalizedLength,
                out tangentDeg);
        }

        /// <summary>
        /// Depth is the station's own depth floored at 0.35 pt, raised to the spacing to the next
        /// station divided by SliceOverlapFactor. For example, stations at 0.10 and 0.12 on a 500
        /// pt path are 10 pt apart. The last station keeps its own depth.
        /// </summary>
        private static float ResolveSliceExtrusionDepthPt(CurveSweepPlan plan, int stationIndex)
        {
            SweepStation st = plan.Stations[stationIndex];
            float depth = Math.Max(0.35f, st.DepthPt);

            if (stationIndex + 1 < plan.Stations.Count)
            {
                SweepStation next = plan.Stations[stationIndex + 1];
                float stationSpacing = (next.Position01 - st.Position01) * Math.Max(1f, plan.PathLengthPt);
                depth = Math.Max(depth, stationSpacing / SliceOverlapFactor);
            }

            return depth;
        }

        private static void PrepareSliceCopyForSweep(PowerPoint.Shape copy, int fillRgb, bool debugOutline)
        {
            if (copy == null) return;
            // Fill is applied before effects are cleared, and both walk nested shapes.
            ApplySliceFillRecursive(copy, fillRgb, debugOutline);
            ClearSliceEffectsRecursive(copy);
        }

        private static void FlattenSliceThreeDRecursive(PowerPoint.Shape shape)
        {
            if (shape == null) return;
            try
            {
                // 6 is the Office group shape type. Groups recurse into their items and are not
                // flattened themselves.
                const int msoGroup = 6;
                dynamic dynShape = shape;
                if ((int)dynShape.Type == msoGroup)
                {
                    foreach (object child in shape.GroupItems)
                    {
                        FlattenSliceThreeDRecursive((PowerPoint.Shape)child);
                    }

                    return;
                }
            }
            catch
            {
            }

            // Reached for non-group shapes, and also when reading Type fails, so such a shape is
            // treated as a leaf.
            ShapeThreeDFormatHelper.TryHideLeafThreeD(shape);
        }
    }
}
