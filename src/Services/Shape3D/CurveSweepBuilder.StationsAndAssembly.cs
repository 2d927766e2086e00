/*
 * Plans where sweep slices sit along a path and assembles prebuilt slice shapes into one
 * PowerPoint group. PlanStations walks a normalized position from 0 to 1, reading thickness and
 * scale from the profile stops at each point and stepping by an overlap-scaled thickness. When the
 * list runs over its cap, ResampleEvenly rebuilds it at even spacing using InterpolateDepth and
 * InterpolateScale. FinalizeSweepAssembly hides slice outlines and sets each slice's lathe depth
 * from the station with the same index, then groups the slices and reorders their layers. The
 * shape helpers work on a COM object through dynamic calls and swallow any failure.
 */
using System;
using System.Collections.Generic;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 曲线扫掠核心引擎。
    /// 按剖面规格点沿路径规划切片，并把切片合并为组合体。
    /// </summary>
    internal static partial class CurveSweepBuilder
    {
        /// <summary>
        /// 移除切片的阴影、柔化边缘与发光效果；组合形状递归处理其成员。
        /// </summary>
        private static void ClearSliceEffectsRecursive(PowerPoint.Shape shape)
        {
            if (shape == null)
            {
                return;
            }
            try
            {
                dynamic d = shape;
                // A group recurses into its members and returns early, so effects are cleared only
                // on leaf shapes. If reading Type throws, the catch lets the shape fall through
                // and be treated as a leaf.
                if ((int)d.Type == (int)Microsoft.Office.Core.MsoShapeType.msoGroup)
                {
                    foreach (PowerPoint.Shape child in shape.GroupItems)
                    {
                        ClearSliceEffectsRecursive(child);
                    }
                    return;
                }
            }
            catch
            {
            }
            try
            {
                dynamic d = shape;
                // Office tri-state values are used here, so 0 means false.
                d.Shadow.Visible = 0;
                d.SoftEdge.Radius = 0f;
                d.Glow.Radius = 0f;
            }
            catch
            {
            }
        }

        /// <summary>
        /// 隐藏切片轮廓线；组合形状递归处理其成员。
        /// </summary>
        private static void HideSliceOutlineRecursive(PowerPoint.Shape shape)
        {
            if (shape == null)
            {
                return;
            }
            try
            {
                dynamic d = shape;
                // This uses the same group test as ClearSliceEffectsRecursive: only leaf shapes
                // get their line changed, and a failed Type read falls through to the leaf case.
                if ((int)d.Type == (int)Microsoft.Office.Core.MsoShapeType.msoGroup)
                {
                    foreach (PowerPoint.Shape child in shape.GroupItems)
                    {
                        HideSliceOutlineRecursive(child);
                    }
                    return;
                }
            }
            catch
            {
            }
            try
            {
                dynamic d = shape;
                d.Line.Visible = 0;
                d.Line.Weight = 0f;
                try { d.Line.Transparency = 1f; } catch { }
            }
            catch
            {
            }
        }

        private static void EnsureShapeVisible(PowerPoint.Shape shape)
        {
            if (shape == null)
            {
                return;
            }
            try
            {
                dynamic d = shape;
                // -1 is the Office true value.
                d.Visible = -1;
            }
            catch
            {
            }
        }

        /// <summary>
        /// 按剖面参考尺寸与缩放百分比设置复制片的宽高，并锁定其视觉中心。
        /// 参考尺寸接近 0 时，使用剖面底图的当前尺寸补齐。
        /// </summary>
        private static void ApplyScaleFromReference(
            PowerPoint.Shape copy,
            float scalePercent,
            CurveSweepOptions options,
            PowerPoint.Shape profileShape,
            float anchorSlideX,
            float anchorSlideY)
        {
            if (copy == null || options == null)
            {
                return;
            }
            // 5% 的全局最小值,兼容极小字号/极小剖面底图仍能保留几何外形。
            float scaleFactor = Math.Max(0.05f, scalePercent / 100f);
            float refWidth = options.ProfileReferenceWidthPt;
            float refHeight = options.ProfileReferenceHeightPt;
            if (profileShape != null)
            {
                // Only a reference below 0.01 pt is replaced by the profile's current size. With
                // no profile shape, the value stays and is floored to 0.01 pt below.
                if (refWidth < 0.01f) { refWidth = profileShape.Width; }
                if (refHeight < 0.01f) { refHeight = profileShape.Height; }
            }
            refWidth = Math.Max(0.01f, refWidth);
            refHeight = Math.Max(0.01f, refHeight);

            try
            {
                // With a 80 pt reference width at 0.5 the copy becomes 40 pt wide. Resizing comes
                // before the center lock so that the lock works on the final size.
                copy.Width = refWidth * scaleFactor;
                copy.Height = refHeight * scaleFactor;
                Shape3DVisualCenterHelper.LockSlideVisualCenter(
                    copy,
                    anchorSlideX,
                    anchorSlideY);
            }
            catch
            {
                // 保持原状，避免因为单个片元缩放越界而中断整个扫掠。
            }
        }

        /// <summary>
        /// 根据剖面规格点在路径上的层深(cm)与缩放，规划一组扫掠切片位置。
        /// 每一步之间使用当前片厚度的 <see cref="SliceOverlapFactor"/> 倍作为弧长，
        /// 让两个片有少量重叠，避免缝隙。
        /// </summary>
        internal static List<SweepStation> PlanStations(IList<CurveSweepProfileStop> stops, float pathLengthPt, int maxSliceCount, float samplingDensity = 1f)
        {
            // The cap stays within AbsoluteMaxSliceCount but is never below 6. Density is clamped
            // to the range 0.5 to 8.
            int cap = Math.Max(6, Math.Min(AbsoluteMaxSliceCount, maxSliceCount));
            samplingDensity = Math.Max(0.5f, Math.Min(8f, samplingDensity));
            var result = new List<SweepStation>();
            float pos = 0f;
            // The loop ends near the path end or when the cap is reached, whichever comes first.
            while (pos < 0.99995f && result.Count < cap)
            {
                float depthCm = CurveSweepProfileInterpolator.ThicknessCmAt(stops, pos);
                float scale = CurveSweepProfileInterpolator.ScalePercentAt(stops, pos);
                float depthPt = CurveSweepProfileInterpolator.ThicknessCmToPt(depthCm);
                result.Add(new SweepStation(pos, depthPt, scale));
                // The step is in points, scaled by the overlap factor and divided by density, with
                // a floor of 0.35 pt. The floor keeps the position moving even when the thickness
                // is zero.
                float step = Math.Max(0.35f, depthPt * SliceOverlapFactor / samplingDensity);
                // The step is converted to a fraction of the path. With a 200 pt path, a 4 pt step
                // adds 0.02, and a path shorter than 1 pt counts as 1 pt.
                pos += step / Math.Max(1f, pathLengthPt);
            }
            // 保证收尾片贴边
            if (result.Count == 0 || result[result.Count - 1].Position01 < 0.999f)
            {
                float scale = CurveSweepProfileInterpolator.ScalePercentAt(stops, 1f);
                float depthPt = CurveSweepProfileInterpolator.ThicknessCmToPt(CurveSweepProfileInterpolator.ThicknessCmAt(stops, 1f));
                result.Add(new SweepStation(1f, depthPt, scale));
            }
            if (result.Count > cap)
            {
                // Replaces the list with exactly cap stations spaced evenly from 0 to 1.
                result = ResampleEvenly(result, cap);
            }
            return result;
        }

        private static List<SweepStation> ResampleEvenly(List<SweepStation> source, int count)
        {
            var result = new List<SweepStation>(count);
            for (int i = 0; i < count; i++)
            {
                // For a count of 6, t runs 0, 0.2, 0.4, 0.6, 0.8 and 1.
                float t = count <= 1 ? 0f : (float)i / (count - 1);
                result.Add(new SweepStation(t, InterpolateDepth(source, t), InterpolateScale(source, t)));
            }
            return result;
        }

        private static float InterpolateDepth(List<SweepStation> source, float t)
        {
            if (source == null || source.Count == 0)
            {
                return 1f;
            }
            for (int i = 0; i < source.Count - 1; i++)
            {
                var a = source[i]; var b = source[i + 1];
                // The first segment that contains t wins, with a small tolerance at its right end.
                // With a at 0.2 and depth 10 and b at 0.4 and depth 20, a t of 0.3 gives a depth
                // of 15. The span floor prevents division by zero when two stations share a
                // position.
                if (t >= a.Position01 && t <= b.Position01 + 0.0001f)
                {
                    float span = Math.Max(0.0001f, b.Position01 - a.Position01);
                    float k = (t - a.Position01) / span;
                    return a.DepthPt + (b.DepthPt - a.DepthPt) * k;
                }
            }
            // A t past every segment, or a list with one station, takes the last station's depth.
            return source[source.Count - 1].DepthPt;
        }

        private static float InterpolateScale(List<SweepStation> source, float t)
        {
            if (source == null || source.Count == 0)
            {
                return 100f;
            }
            for (int i = 0; i < source.Count - 1; i++)
            {
                var a = source[i]; var b = source[i + 1];
                // This uses the same segment search and linear blend as InterpolateDepth. An empty
                // list gives 100 percent, and a t past the end gives the last station's scale.
                if (t >= a.Position01 && t <= b.Position01 + 0.0001f)
                {
                    float span = Math.Max(0.0001f, b.Position01 - a.Position01);
                    float k = (t - a.Position01) / span;
                    return a.ScalePercent + (b.ScalePercent - a.ScalePercent) * k;
                }
            }
            return source[source.Count - 1].ScalePercent;
        }

        private sealed partial class SweepBuildScope : IDisposable
        {
            private readonly PowerPoint.Application _app;
            private readonly bool _hadScreenUpdating;
            private readonly bool _prevScreenUpdating;
            private bool _disposed;
        }

        /// <summary>合并阶段：把预构建的切片按 Group 分组返回。</summary>
        internal static int FinalizeSweepAssembly(
            PowerPoint.Slide slide,
            IList<PowerPoint.Shape> slices,
            bool groupAfter,
            out PowerPoint.Shape assembledGroup,
            CurveSweepPlan plan = null)
        {
            assembledGroup = null;
            if (slices == null || slices.Count == 0)
            {
                return 0;
            }
            // 先隐藏轮廓并为每个环片设置拉伸深度，再进行组合。
            for (int i = 0; i < slices.Count; i++)
            {
                HideSliceOutlineRecursive(slices[i]);
                if (plan != null)
                {
                    // Slices beyond the station count reuse the last station's depth.
                    int sampleIndex = Math.Min(i, plan.Stations.Count - 1);
                    float ringDepth = ResolveSliceExtrusionDepthPt(plan, sampleIndex);
                    ShapeThreeDFormatHelper.TryEnsureLatheRingDepth(slices[i], ringDepth);
                }
            }
            // With grouping off or only one slice, the first slice stands as the assembly. The
            // scene is applied only when a plan is given. The returned count is always the number
            // of slices passed in.
            if (!groupAfter || slices.Count == 1)
            {
                assembledGroup = slices[0];
                if (assembledGroup != null && plan != null)
                {
                    ShapeThreeDFormatHelper.ApplyLatheRevolveGroupScene(assembledGroup);
                }
                return slices.Count;
            }
            // 组合切片后按 Z 步长重排成员层深。
            var group = Shape3DArrayPlacement.TryGroupShapesReturningGroup(slide, (IReadOnlyList<PowerPoint.Shape>)slices);
            // If grouping fails, the first slice is returned as the assembly and no scene is
            // applied.
            if (group == null)
            {
                assembledGroup = slices[0];
                return slices.Count;
            }
            float zStep = Shape3DTransformStepOptionsStore.LoadOrDefault().ZStepPt;
            // A stored Z step of zero or less is replaced by 1 pt.
            if (zStep <= 0f) { zStep = 1f; }
            Shape3DEditService.ReorderLatheGroupLayers(group, zStep);
            ShapeThreeDFormatHelper.ApplyLatheRevolveGroupScene(group);
            // After the scene call, this runs again on the whole group and recurses into every
            // member.
            HideSliceOutlineRecursive(group);
            assembledGroup = group;
            return slices.Count;
        }
    }
}
