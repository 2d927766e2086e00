/*
 * Builds a lathe-style revolved solid in PowerPoint: it cuts a profile's vertical extent into
 * horizontal bands, turns each band into a 3D ring shape and groups the rings. The entry points
 * first resolve a Y range, either from the profile shape's Top/Height or from sampled path points.
 * BuildIntegralStack then plans band thicknesses, measures each band's outer and inner radius from
 * the shape or the path, inserts a ring and sets its depth and height offset.
 * FinalizeLatheAssembly re-applies depths, groups the rings, reorders their layers and applies the
 * Y rotation. Options are normalized in place before planning, so the caller's options object ends
 * up holding the clamped values.
 */
using Microsoft.Office.Interop.PowerPoint;
using System;
using System.Collections.Generic;
namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 旋转体（车）：封闭段轮廓 → 每个 Y 高度纯圆环切片 → 强制组合。
    /// 不使用 Z-Loft，亦不使用 CompoundLine 整体挤压（避免合体扁平薄板）。
    /// </summary>
    internal static class LatheRevolveBuilder
    {
        private const int DefaultFillRgb = 0xF2F2F2;
        /// <summary>
        /// Floor for any planned band thickness, in points.
        /// </summary>
        private const float MinBandHeightPt = 1f;
        /// <summary>
        /// Each planned thickness is stretched by this factor, while the stacking cursor advances
        /// by the thickness divided by it. Neighbouring rings therefore overlap by about 4% of a
        /// band.
        /// </summary>
        private const float SliceOverlapFactor = 1.04f;

        internal static int BuildFromProfileShape(Slide slide,
            Shape profileShape,
            float axisX,
            out Shape assembledGroup,
            int fillRgb = DefaultFillRgb,
            LatheRevolveOptions options = null)
        {
            assembledGroup = null;
            // Returns 0 with assembledGroup null when nothing can be built; otherwise the return
            // is the number of rings made.
            if (slide == null || profileShape == null) return 0;
            LatheProfileShapeSlicer.ApplyMeasureOptionsFromStore();

            if (!TryReadProfileVerticalSpan(profileShape, out float minY, out float maxY)) return 0;
            // A profile shorter than 4 pt is still built over 4 pt, so a very flat shape yields a
            // minimal stack rather than nothing.
            float span = Math.Max(4f, maxY - minY);
            // No path is passed, so slices always use the uniform plan and radii come from
            // intersecting the profile shape.
            return BuildIntegralStack(slide, axisX, minY, span, null, fillRgb, options, profileShape, out assembledGroup);
        }

        internal static int BuildFromSampledProfile(Slide slide,
            float axisX,
            IReadOnlyList<(float X, float Y)> path,
            out Shape assembledGroup,
            int fillRgb = DefaultFillRgb,
            LatheRevolveOptions options = null,
            Shape profileShape = null)
        {
            assembledGroup = null;
            if (slide == null || path == null || path.Count < 2) return 0;
            // The shape's Top/Height wins when it can be read; the path sets the range only when
            // no shape is given or its bounds fail.
            ResolveProfileVerticalSpan(profileShape, path, out float minY, out float maxY);
            float span = Math.Max(4f, maxY - minY);
            // With a path, Fine mode can weight bands by radius change; radii still come from the
            // shape when one is given, else from the path.
            return BuildIntegralStack(slide, axisX, minY, span, path, fillRgb, options, profileShape, out assembledGroup);
        }

        internal static bool TryReadProfileVerticalSpan(Shape profileShape, out float minY, out float maxY)
        {
            // Outputs are zeroed first, but a COM failure midway can leave Top in minY, so use
            // them only when true is returned.
            minY = maxY = 0f;
            if (profileShape == null) return false;
            try
            {
                minY = profileShape.Top;
                maxY = profileShape.Top + profileShape.Height;
                // Spans of 0.5 pt or less count as unreadable.
                return maxY > minY + 0.5f;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 有效 Y 范围以自由截面图元的 Top/Height 为准；
        /// 路径仅负责径向估计，绝不向外扩张（扩张只会让切片堆过 Native cwMax）。
        /// </summary>
        private static void ResolveProfileVerticalSpan(Shape profileShape,
            IReadOnlyList<(float X, float Y)> path, out float minY, out float maxY)
        {
            if (profileShape != null
                && TryReadProfileVerticalSpan(profileShape, out minY, out maxY))
                return;

            // Fallback: plain min/max over every path Y value.
            minY = path[0].Y;
            maxY = path[0].Y;
            foreach ((float _, float y) in path)
            {
                minY = Math.Min(minY, y);
                maxY = Math.Max(maxY, y);
            }
        }

        internal static int BuildSinPreset(Slide slide,
            float centerX,
            float centerY,
            float maxRadius,
            float height,
            int fillRgb = DefaultFillRgb,
            LatheRevolveOptions options = null)
        {
            // Radius and height are floored at 5 pt and 10 pt before sampling.
            maxRadius = Math.Max(5f, maxRadius);
            height = Math.Max(10f, height);
            const int samples = 64;
            float top = centerY - height * 0.5f;

            // Each of the 65 rows (i = 0..64) adds a right and a left point at the same Y, giving
            // 130 points mirrored about centerX.
            var path = new List<(float X, float Y)>(samples);
            for (int i = 0; i <= samples; i++)
            {
                float t = i / (float)samples;
                float y = top + height * t;
                // Radius follows half a sine wave: 0 at both ends and maxRadius at mid-height. For
                // example, with maxRadius 40, t = 0.25 gives about 28.3.
                float r = maxRadius * (float)Math.Sin(t * Math.PI);
                path.Add((centerX + r, y));
                path.Add((centerX - r, y));
            }

            // No profile shape is passed, so the path is also the radius source. The built group
            // is discarded and only the ring count is returned.
            return BuildIntegralStack(slide, centerX, top, height, path, fillRgb, options, null, out _);
        }

        private static int BuildIntegralStack(Slide slide,
            float axisX,
            float minY,
            float heightSpan,
            IReadOnlyList<(float X, float Y)> path,
            int fillRgb,
            LatheRevolveOptions options,
            Shape profileShape,
            out Shape assembledGroup)
        {
            assembledGroup = null;
            // Replaces null with defaults and clamps fields on the caller's object.
            options = NormalizeOptions(options);
            // Fine planning needs a path to sample radii from; with no path (shape-only builds)
            // the uniform plan is used whatever the mode.
            List<LatheSlicePlan> sliceHeights = path != null && path.Count >= 2
                ? (options.Mode == LatheIntegralMode.Fine
                    ? PlanFineSlices(minY, heightSpan,
                        y => ShapeCurvePathSampler.EvaluateMaxRadiusAtY(path, axisX, y), options)
                    : PlanSimpleSlices(minY, heightSpan, options))
                : PlanSimpleSlices(minY, heightSpan, options);
            if (sliceHeights.Count == 0) return 0;

            var slices = new List<Shape>();
            var depths = new List<float>();

            // Stacking cursor: the Y where the next band starts, growing downward. It advances
            // even for skipped bands, so later bands keep their planned position.
            float currentBottomY = minY;
            // Every ring is inserted at this one stack centre; its real height in the stack is set
            // afterwards from the cursor offset.
            float centerY = minY + heightSpan * 0.5f;

            Application app = null;
            // Application is read inside a try block, and a null app is still handed to the batch
            // scope.
            try { app = slide.Application; } catch { }
            // All band measurements in the loop share one batch scope, which is disposed when the
            // loop ends.
            using (LatheProfileShapeSlicer.BeginBatchMeasure(app))
            foreach (LatheSlicePlan plan in sliceHeights)
            {
                float h = plan.ThicknessPt;
                float yTop = currentBottomY;
                float yBottom = currentBottomY + h;
                float outerR = 0f, innerR = 0f;
                bool okInterval = false;

                if (profileShape != null)
                {
                    okInterval = LatheProfileShapeSlicer.TryMeasureBandRadiiFromShapeIntersect(
                        slide, profileShape, axisX, yTop, yBottom, out outerR, out innerR);
                    // The second attempt measures with relaxed merge timing. A band is dropped
                    // only when both attempts fail.
                    if (!okInterval)
                    {
                        okInterval = LatheProfileShapeSlicer.TryMeasureBandRadiiFromShapeIntersect(
                            slide, profileShape, axisX, yTop, yBottom, out outerR, out innerR,
                            relaxedMergeTiming: true);
                    }
                }
                else if (path != null)
                    okInterval = ShapeCurvePathSampler.TryEvaluateBandRadii(path, axisX, yTop, yBottom, out outerR, out innerR);

                // A band with no measured radii leaves a gap: no ring is made, but the cursor
                // still moves one band.
                if (!okInterval)
                {
                    currentBottomY += h / SliceOverlapFactor;
                    continue;
                }

                bool profileMaterialOnRight = profileShape != null
                    && LatheSectionGeometry.IsProfileMaterialOnPositiveX(profileShape, axisX);
                LatheSectionGeometry.ResolveRingSectionMode(
                    profileShape, axisX, options,
                    out bool useCircularSectionFloor, out float sectionMinExtentPt,
                    out float xShapeOffsetPt, out profileMaterialOnRight);

                // Rings are centred on the axis at the stack's centre Y with the measured outer
                // and inner radii.
                LatheRingLayerInsertResult insert = LatheTemplateRingBuilder.InsertRingLayer(slide, axisX, centerY,
                    outerR, innerR, fillRgb,
                    useCircularSectionFloor, sectionMinExtentPt, xShapeOffsetPt,
                    profileMaterialOnRight,
                    options.UseTemplateRing,
                    options.TemplateRingCapture);
                Shape shape = insert.Ring;
                if (shape == null) { currentBottomY += h / SliceOverlapFactor; continue; }

                // 放置完成后再统一设置 ConeDepth（整段切片共用同一厚度，避免下宽上细的锥台效应）
                ShapeThreeDFormatHelper.ApplyLatheAnnulusRingThreeD(shape, h);
                // The offset is measured from the first band's start. For example, in a uniform
                // 2.5 pt plan (rendered 2.6, advance 2.6 / 1.04 = 2.5) the third band sits 5 pt
                // up.
                ShapeThreeDFormatHelper.TrySetLatheRingHeightFromBottom(shape, currentBottomY - minY);

                slices.Add(shape);
                // Depths stay index-aligned with slices for FinalizeLatheAssembly.
                depths.Add(h);
                currentBottomY += h / SliceOverlapFactor;
            }

            if (slices.Count == 0) return 0;

            return FinalizeLatheAssembly(slide, slices, depths, options, out assembledGroup);
        }

        /// <summary>
        /// 共用的旋转体后处理：统一 ConeDepth → 强制组合 → 组内重排层 → Y 方向一致性校验。
        /// 新建与”落标更新”两条路共用此法，杜绝 Y 方向轴覆盖漏补。
        /// </summary>
        internal static int FinalizeLatheAssembly(Slide slide,
            IList<Shape> slices,
            IList<float> sliceDepthsPt,
            LatheRevolveOptions options,
            out Shape assembledGroup)
        {
            assembledGroup = null;
            // Shared by new builds and updates, so it validates its own inputs and normalizes
            // options again.
            if (slide == null || slices == null || slices.Count == 0) return 0;
            options = NormalizeOptions(options);

            // Depth is applied before grouping and again afterwards on the group items.
            for (int i = 0; i < slices.Count; i++)
            {
                float h = ReadSliceDepth(sliceDepthsPt, i);
                ShapeThreeDFormatHelper.TryEnsureLatheRingDepth(slices[i], h);
            }

            Shape grp = Shape3DArrayPlacement.TryGroupShapesReturningGroup(
                slide, (IReadOnlyList<Shape>)slices);
            // If grouping fails, a single ring is rotated and returned alone. Several rings stay
            // ungrouped with assembledGroup null, but their count is still returned.
            if (grp == null)
            {
                if (slices.Count == 1)
                {
                    ShapeThreeDFormatHelper.ApplyLatheRingRevolveYRotation(slices[0]);
                    assembledGroup = slices[0];
                }
                return slices.Count;
            }

            // Group items are paired with depths by enumeration position: the i-th item gets the
            // i-th depth.
            int idx = 0;
            foreach (Shape item in grp.GroupItems)
            {
                float h = ReadSliceDepth(sliceDepthsPt, idx);
                ShapeThreeDFormatHelper.TryEnsureLatheRingDepth(item, h);
                idx++;
            }

            // Layer reordering and the grouped Y rotation run only after a successful group, once
            // depths are re-applied.
            Shape3DEditService.ReorderLatheGroupLayers(grp, options.LayerZSpacing);
            ShapeThreeDFormatHelper.ApplyLatheGroupedRevolveYRotation(grp);
            assembledGroup = grp;
            return slices.Count;
        }

        /// <summary>
        /// Overload for callers that need only the ring count.
        /// </summary>
        internal static int FinalizeLatheAssembly(Slide slide,
            IList<Shape> slices,
            IList<float> sliceDepthsPt,
            LatheRevolveOptions options)
            => FinalizeLatheAssembly(slide, slices, sliceDepthsPt, options, out _);

        private static float ReadSliceDepth(IList<float> sliceDepthsPt, int index)
        {
            // Missing or out-of-range entries and values below 0.35 pt all give 0.35 pt, so no
            // ring gets a zero depth.
            if (sliceDepthsPt != null && index >= 0 && index < sliceDepthsPt.Count)
                return Math.Max(0.35f, sliceDepthsPt[index]);
            return 0.35f;
        }

        /// <summary>
        /// 公开预览用：与堆叠期完全一致的”均高方案”切片厚度列表。
        /// 列表全等 → 切片全部以完全相同的厚度生成，
        /// 这是落标更新（块 3）成为”逐片几何判定”的前提。
        /// </summary>
        internal static List<float> PlanSliceThicknessesFromHeight(float minY, float heightSpan,
            LatheRevolveOptions options)
        {
            options = NormalizeOptions(options);
            // Always uses the uniform plan and ignores Mode, so every entry has the same thickness
            // for a given span and options.
            List<LatheSlicePlan> plan = PlanSimpleSlices(minY, heightSpan, options);
            var list = new List<float>(plan.Count);
            foreach (LatheSlicePlan p in plan) list.Add(p.ThicknessPt);
            return list;
        }

        internal static List<float> PlanSliceThicknesses(float minY, float heightSpan,
            float axisX, IReadOnlyList<(float X, float Y)> path,
            LatheRevolveOptions options)
        {
            options = NormalizeOptions(options);
            // Mirrors the planning choice in BuildIntegralStack but without its path-count check;
            // Fine mode samples radii from the given path.
            List<LatheSlicePlan> plan = options.Mode == LatheIntegralMode.Fine
                ? PlanFineSlices(minY, heightSpan,
                    y => ShapeCurvePathSampler.EvaluateMaxRadiusAtY(path, axisX, y), options)
                : PlanSimpleSlices(minY, heightSpan, options);
            var list = new List<float>(plan.Count);
            foreach (LatheSlicePlan p in plan) list.Add(p.ThicknessPt);
            return list;
        }

        private static LatheRevolveOptions NormalizeOptions(LatheRevolveOptions options)
        {
            options = options ?? LatheRevolveOptions.CreateDefault();
            // Density is clamped to [0.25, 2.5] in Fine mode and to [0.25, 4] otherwise. For
            // example, 5 becomes 2.5 in Fine mode.
            options.Density = Math.Max(0.25f, Math.Min(
                options.Mode == LatheIntegralMode.Fine ? 2.5f : 4f, options.Density));
            options.MinSliceCount = Math.Max(4, options.MinSliceCount);
            // MaxSliceCount 为用户在 UI 设置的”切片数上限”（范围 20–600，默认 120）
            options.MaxSliceCount = Math.Max(options.MinSliceCount,
                Math.Min(LatheRevolveOptions.AbsoluteMaxSliceCount, options.MaxSliceCount));
            options.LayerZSpacing = Math.Max(0.1f, options.LayerZSpacing);
            return options;
        }

        /// <summary>
        /// One planned band: its centre Y and its rendered, overlap-stretched thickness.
        /// </summary>
        private readonly struct LatheSlicePlan
        {
            internal LatheSlicePlan(float centerY, float thicknessPt)
            {
                CenterY = centerY;
                ThicknessPt = thicknessPt;
            }

            internal float CenterY { get; }
            internal float ThicknessPt { get; }
        }

        /// <summary>
        /// 等截面厚度（均高方案）：按切片密度估算一层高度，
        /// 并以 MaxSliceCount 与 MinSliceCount 约束实际片数。
        /// 全部切片厚度一致 → SliceOverlapFactor 重叠精确，彻底消除层间剥离缝。
        /// </summary>
        private static List<LatheSlicePlan> PlanSimpleSlices(float minY, float heightSpan,
            LatheRevolveOptions options)
        {
            // minThick is at least 1 pt, and at least one measured band height stretched by the
            // overlap factor.
            float minThick = Math.Max(MinBandHeightPt,
                LatheProfileShapeSlicer.MeasureBandHeightPt * SliceOverlapFactor);
            // minThick 是几何下限；MaxSliceCount 来自用户设置，不再夹紧
            float requiredThick = Math.Max(minThick, heightSpan / Math.Max(1, options.MaxSliceCount));
            float baseThick = heightSpan / Math.Max(1, (int)Math.Round(options.Density * heightSpan));
            // Worked example with minThick 1, span 300, Density 0.85 and Max 120: requiredThick is
            // 2.5 and baseThick is 300/255, about 1.18, so thick is about 1.18. That gives a count
            // of 255, which clamps to 120, so thick becomes 2.5 and each band renders at 2.6.
            float thick = Math.Max(minThick, Math.Min(requiredThick, baseThick));
            int count = (int)Math.Ceiling(heightSpan / Math.Max(0.5f, thick));
            count = Math.Max(options.MinSliceCount, Math.Min(options.MaxSliceCount, count));
            thick = heightSpan / count;          // 按实际片数均分 → 恰好覆盖全高（无缝 + 全覆盖）
            // Only the rendered thickness is stretched, and centres stay on the unstretched grid.
            // The stacking cursor divides the stretch back out, unless the 1 pt floor applies.
            float renderThick = Math.Max(MinBandHeightPt, thick * SliceOverlapFactor);

            var list = new List<LatheSlicePlan>(count);
            for (int i = 0; i < count; i++)
            {
                float centerY = minY + thick * (i + 0.5f);
                list.Add(new LatheSlicePlan(centerY, renderThick));
            }
            return list;
        }

        private static List<LatheSlicePlan> PlanFineSlices(float minY, float heightSpan,
            Func<float, float> radiusAtY, LatheRevolveOptions options)
        {
            // Band count comes from density alone, clamped by MinSliceCount and MaxSliceCount. For
            // example, span 100 at 0.85 gives 85.
            int count = (int)Math.Round(options.Density * heightSpan);
            count = Math.Max(options.MinSliceCount, Math.Min(options.MaxSliceCount, count));

            // The span is probed at 256 evenly spaced midpoints. Each probe closes at most one
            // band, so at most 256 bands are emitted even when count is larger.
            const int probeCount = 256;
            var weights = new float[probeCount];
            float totalWeight = 0f;
            // The first probe's change is measured from the radius at minY itself.
            float prevR = radiusAtY(minY);
            for (int i = 0; i < probeCount; i++)
            {
                float y = minY + heightSpan * (i + 0.5f) / probeCount;
                float r = radiusAtY(y);
                // Weight is the radius change plus a constant 0.35, so steep regions get thinner
                // bands while flat regions still get some.
                float w = Math.Abs(r - prevR) + 0.35f;
                weights[i] = w;
                totalWeight += w;
                prevR = r;
            }

            if (totalWeight <= 0.001f)
                return PlanSimpleSlices(minY, heightSpan, options);

            var list = new List<LatheSlicePlan>(count);
            float accum = 0f;
            int emitted = 0;
            int startProbe = 0;
            for (int i = 0; i < probeCount; i++)
            {
                accum += weights[i];
                // A band closes when the cumulative weight passes the next k/count share of the
                // total, or at the last probe, so the final band reaches the end of the span.
                bool nextBorder = i == probeCount - 1 || accum >= totalWeight * (emitted + 1) / count;
                if (!nextBorder) continue;

                int endProbe = i;
                float y0 = minY + heightSpan * startProbe / probeCount;
                float y1 = minY + heightSpan * (endProbe + 1) / probeCount;
                // The thickness covers whole probes, is stretched by the overlap factor and
                // floored at 1 pt. Once the cursor divides the stretch out, the bands tile the
                // span.
                float span = Math.Max(MinBandHeightPt, (y1 - y0) * SliceOverlapFactor);
                list.Add(new LatheSlicePlan((y0 + y1) * 0.5f, span));

                startProbe = endProbe + 1;
                emitted++;
                if (emitted >= count) break;
            }

            return list;
        }
    }

    /// <summary>
    /// Mutable settings object; LatheRevolveBuilder clamps its numeric fields in place before
    /// planning.
    /// </summary>
    internal sealed class LatheRevolveOptions
    {
        /// <summary>
        /// 旋转体切片数量上限（用户可调）。约定：
        /// 默认 120 片，最小 20 片，“不约定最大”= 用户可设到 600 片（sanity 硬顶）。
        /// 注意是上限非目标 —— 截面越矮实际切片越少；MinSliceCount 决定最少切片数。
        /// </summary>
        internal const int DefaultMaxSliceCount = 120;
        internal const int MinMaxSliceCount = 20;
        internal const int AbsoluteMaxSliceCount = 600;
        internal LatheIntegralMode Mode { get; set; }

        /// <summary>把任意输入收敛到合法范围 [MinMaxSliceCount, AbsoluteMaxSliceCount]；&lt;=0 取默认。</summary>
        internal static int SanitizeMaxSliceCount(int count)
        {
            // For example, 0 gives 120, 5 gives 20 and 1000 gives 600.
            if (count <= 0) return DefaultMaxSliceCount;
            return Math.Max(MinMaxSliceCount, Math.Min(AbsoluteMaxSliceCount, count));
        }

        /// <summary>启用扇形截取。</summary>
        internal bool EnableSection { get; set; }

        /// <summary>扇形终止角度（度），保存/落标时由档案里的 UI 角度同步。</summary>
        internal float SectionEndAngleDeg { get; set; }

        /// <summary>
        /// 使用 Office 模板圆环（连续自动形状）作为切片生成样本；
        /// 关闭时改用 SanitizeDonutGallery 复制的经典圆环 callout（两条路互斥）。
        /// </summary>
        internal bool UseTemplateRing { get; set; }

        /// <summary>
        /// 圆环样本捕获快照（含 GlobalItemID）：优先由其 ID 直接定位系统库条目，
        /// 概括信息变更后无需重新选择；样本失效时仍可凭它重建。
        /// </summary>
        internal LatheTemplateRingCapture TemplateRingCapture { get; set; }

        // ===== 落标”Shift+点击更新”两段式绑定（管道内部复用，落标只读不因事件改值）=====

        /// <summary>自由截面图元 Id（Shift+点击新建时填充）。0 = 未绑定。</summary>
        internal int BoundProfileShapeId { get; set; }

        /// <summary>自由截面所在 Slide Id。</summary>
        internal int BoundProfileSlideId { get; set; }

        /// <summary>旋转轴图元 Id（旋转轴模式时；0 = 前端在轴点击时绑定）。</summary>
        internal int BoundAxisShapeId { get; set; }

        /// <summary>旋转轴所在 Slide Id。</summary>
        internal int BoundAxisSlideId { get; set; }

        /// <summary>轴 X（页面 pt，左上角系）；0 = 由自由截面重新计算。</summary>
        internal float BoundAxisXPt { get; set; }

        internal static LatheRevolveOptions CreateDefault()
        {
            return new LatheRevolveOptions();
        }

        /// <summary>
        /// Maps an old total slice count to a density of slices/80, floored at 0.5. For example,
        /// 160 gives 2.0 and 20 gives 0.5; non-positive input keeps the default 0.85.
        /// </summary>
        internal static LatheRevolveOptions FromLegacySliceCount(int slices)
        {
            var o = CreateDefault();
            if (slices > 0)
                o.Density = Math.Max(0.5f, slices / 80f);
            return o;
        }

        /// <summary>切片密度（片/pt）</summary>
        internal float Density { get; set; } = 0.85f;

        /// <summary>最少切片数，与 MaxSliceCount 共同构成可调能力范围（默认 6）</summary>
        internal int MinSliceCount { get; set; } = 6;

        /// <summary>
        /// 最多切片数 —— 默认 120；约定范围 20–600（见 MinMaxSliceCount / AbsoluteMaxSliceCount）。
        /// 经 UI/偏好落标/旧偏好默认值三处外加 SanitizeMaxSliceCount 掐断非法值。
        /// </summary>
        internal int MaxSliceCount { get; set; } = LatheRevolveOptions.DefaultMaxSliceCount;

        /// <summary>层叠间距（Z 偏移，pt）</summary>
        internal float LayerZSpacing { get; set; } = 1f;

        /// <summary>
        /// Start angle of the sector cut, in degrees; it defaults to 180, while SectionEndAngleDeg
        /// defaults to 0.
        /// </summary>
        internal float SectionStartAngleDeg { get; set; } = 180f;
    }
}
