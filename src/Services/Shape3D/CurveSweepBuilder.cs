/*
 * Turns a path shape and a profile shape into a stack of profile slices placed along the path, for
 * the curve sweep tool. TryPreparePlan checks the inputs and resolves the path to a polyline. It
 * then plans stations from the option stops and precomputes one slide point and one tangent angle
 * per station into a CurveSweepPlan. BuildProfileSweep inserts one slice per station and passes
 * the placed shapes to final assembly. InsertSliceAtStation copies, places, scales and recentres
 * the profile, and falls back to TryInsertDebugSliceAtStation, an auto shape of the scaled
 * reference size, when any of those steps fail.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 魔法工具「曲线扫掠」：路径分层校验、对齐查重、弓厚计算与交互生成。
    /// </summary>
    internal static partial class CurveSweepBuilder
    {
        /// <summary>步距 = 厚度 × 该系数；系数 &lt; 1 时相邻切片重叠（冗余叠层，避免弓高处露白）。</summary>
        private const float SliceOverlapFactor = 0.96f;

        /// <summary>绝对安全上限（防极端配置卡死 PowerPoint）。</summary>
        private const int AbsoluteMaxSliceCount = 300;

        private const int MinSliceCount = 6;

        /// <summary>
        /// These match Office's msoAutoShape shape-type value and msoShape5pointStar auto-shape
        /// value.
        /// </summary>
        private const int MsoAutoShape = 1;
        private const int MsoShape5pointStar = 92;

        /// <summary>调试切片填充（橙色高对比）。</summary>
        private const int DebugSliceFillRgb = 0x00a5ff;

        #region 对外入口

        internal static int BuildProfileSweep(
            Slide slide,
            Shape pathShape,
            Shape profileShape,
            CurveSweepOptions options,
            out Shape assembledGroup)
        {
            // Cleared first so that every early return leaves the out parameter null.
            assembledGroup = null;
            // The preparation error text is dropped here; a failed plan simply yields 0.
            if (!TryPreparePlan(slide, pathShape, profileShape, options, out var plan, out var error))
                return 0;

            Application app = null;
            // Reading Application is best-effort: if the cast or property throws, app stays null
            // and is passed on as null.
            try { app = ((_Slide)slide).Application; } catch { }
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            var placed = new List<Shape>(plan.Stations.Count);
            // All slice insertions happen inside this scope, which is disposed before assembly
            // begins.
            using (new SweepBuildScope(app))
            {
                for (int i = 0; i < plan.Stations.Count; i++)
                {
                    var s = InsertSliceAtStation(slide, plan, i);
                    // Stations whose slice could not be made are skipped, so placed can be shorter
                    // than Stations and its indices need not match station indices.
                    if (s != null)
                        placed.Add(s);
                }
            }

            if (placed.Count == 0)
                return 0;

            // The returned count comes from assembly, not from placed.Count.
            int count = FinalizeSweepAssembly(slide, placed, options.GroupAfter, out assembledGroup, plan);
            // Bringing to front and focusing need both a group and the Application object.
            if (assembledGroup != null && app != null)
            {
                BringShapeToFront(assembledGroup);
                FocusResult(app, slide, assembledGroup);
            }

            return count;
        }

        internal static bool TryPreparePlan(
            Slide slide,
            Shape pathShape,
            Shape profileShape,
            CurveSweepOptions options,
            out CurveSweepPlan plan,
            out string error)
        {
            plan = null;
            error = null;
            if (slide == null || pathShape == null || profileShape == null || options == null)
            {
                error = "缺少幻灯片、路径或截面。";
                return false;
            }

            // If reading Id throws, the same-object check is skipped instead of failing
            // preparation.
            try
            {
                if (pathShape.Id == profileShape.Id)
                {
                    error = "路径与截面不能是同一对象。";
                    return false;
                }
            }
            catch { }

            // EnsureDefaultStops mutates the caller's options; the plan stores a clone made later.
            options.EnsureDefaultStops();
            var stops = CurveSweepProfileInterpolator.NormalizeStops(options.Stops);
            // 路径用矢量节点采样；不拍平点阵，避免整曲 Resize 压细导致弓不成形。
            pathShape = ShapeCurvePathSampler.EnsureOpenPathLeaf(pathShape) ?? pathShape;

            // Takes the larger reference dimension, using the shape size when an option is 0.01 or
            // less, with a floor of 4; e.g. no reference width and a 120×40 profile gives 120.
            float refSpanForArc = Math.Max(
                4f,
                Math.Max(
                    options.ProfileReferenceWidthPt > 0.01f ? options.ProfileReferenceWidthPt : profileShape.Width,
                    options.ProfileReferenceHeightPt > 0.01f ? options.ProfileReferenceHeightPt : profileShape.Height));
            // A resolver message, when present, is preferred over the generic one.
            if (!TryResolvePathPolyline(pathShape, refSpanForArc, out var path, out var pathSource, out var pathResolveError))
            {
                error = string.IsNullOrWhiteSpace(pathResolveError) ? "无法读取路径节点，请确认是开放线条/曲线。" : pathResolveError;
                return false;
            }

            float pathLength = ShapeCurvePathSampler.ComputePolylineLength(path);
            // Paths shorter than 2 pt are rejected before station planning.
            if (pathLength < 2f)
            {
                error = "路径长度过短。";
                return false;
            }

            // Station count depends on the stops, the path length and the two slice-count options.
            var stations = PlanStations(stops, pathLength, options.MaxSliceCount, options.SliceSamplingDensity);
            if (stations.Count == 0)
            {
                error = "未能生成分层站点。";
                return false;
            }

            // ValidatePathSpan reports problems by throwing, and its message becomes the returned
            // error.
            try
            {
                ValidatePathSpan(path, stations);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }

            // This runs after refSpanForArc is computed, so the arc span uses the earlier
            // reference sizes, while anything it writes into options ends up in the plan's clone.
            TryRefreshProfileReferenceFromShape(profileShape, options);
            var slidePoints = BuildStationSlidePoints(path, stations);
            var tangents = BuildStationTangentDegrees(path, options.RotateAlongTangent, stations);

            // Stations, slide points and tangents share one index; pathShape here may be the
            // resolved open leaf rather than the caller's shape.
            plan = new CurveSweepPlan(
                pathShape,
                profileShape,
                options.Clone(),
                path,
                pathLength,
                stations,
                slidePoints,
                tangents,
                pathSource,
                pathResolveError);
            return true;
        }

        #endregion

        #region 分层与对齐生成

        /// <summary>
        /// Returns one point per station in station order. A failed evaluation adds (0,0) instead
        /// of dropping the entry, so indices stay aligned with stations.
        /// </summary>
        private static List<(float X, float Y)> BuildStationSlidePoints(
            List<(float X, float Y)> path,
            List<SweepStation> stations)
        {
            var pts = new List<(float X, float Y)>(stations.Count);
            if (path == null || stations == null)
                return pts;

            foreach (var station in stations)
            {
                if (ShapeCurvePathSampler.TryEvaluateAtArcLength(path, station.Position01, out float x, out float y))
                    pts.Add((x, y));
                else
                    pts.Add((0f, 0f));
            }

            return pts;
        }

        /// <summary>
        /// With rotation off, this returns one zero per station, or none if stations is null, so
        /// callers can index it the same way in both modes.
        /// </summary>
        private static List<float> BuildStationTangentDegrees(
            List<(float X, float Y)> path,
            bool rotateAlongTangent,
            List<SweepStation> stations)
        {
            var tangents = new List<float>(stations.Count);
            if (!rotateAlongTangent || path == null || stations == null)
            {
                for (int i = 0; i < (stations?.Count ?? 0); i++)
                    tangents.Add(0f);
                return tangents;
            }

            foreach (var station in stations)
            {
                if (ShapeCurvePathSampler.TryEvaluateTangentDegrees(path, station.Position01, out float angle))
                    tangents.Add(angle);
                else
                    tangents.Add(0f);
            }

            return tangents;
        }

        /// <summary>
        /// 在指定弧长站点插入对齐后的分层副本；站点无法生成时退回调试方块，避免漏切片。
        /// </summary>
        internal static Shape InsertSliceAtStation(Slide slide, CurveSweepPlan plan, int stationIndex, bool useDebugFill = false)
        {
            // Out-of-range indices return null rather than throwing.
            if (slide == null || plan == null || stationIndex < 0 || stationIndex >= plan.Stations.Count)
                return null;

            var station = plan.Stations[stationIndex];
            float templatePt = ResolveTemplateSizePt(plan);
            // Without a resolved slide point the station produces nothing, since the fallback
            // square also needs a position.
            if (!TryResolveStationSlidePoint(plan, templatePt, station.Position01, stationIndex, out var slideX, out var slideY))
                return null;

            var copy = Shape3DArrayPlacement.TryDuplicateShapeToSlideRoot(plan.ProfileShape, slide);
            // Copy failure, placement failure and a centre that stays off target all route to the
            // same fallback with the same position and size.
            if (copy == null)
                return TryInsertDebugSliceAtStation(slide, plan, stationIndex, slideX, slideY, templatePt, useDebugFill);

            // The debug colour overrides the configured fill only when useDebugFill is set; the
            // fallback receives the same flag.
            int fillRgb = useDebugFill ? DebugSliceFillRgb : plan.Options.FillRgb;
            PrepareSliceCopyForSweep(copy, fillRgb, useDebugFill);
            if (!TryPlaceSliceDirectOnSlideRoot(copy, slide, slideX, slideY))
            {
                ShapeThreeDFormatHelper.TryDeleteShape(copy);
                return TryInsertDebugSliceAtStation(slide, plan, stationIndex, slideX, slideY, templatePt, useDebugFill);
            }

            // Scaling receives the station point so that it can keep the slice positioned there.
            ApplyScaleFromReference(copy, station.ScalePercent, plan.Options, plan.ProfileShape, slideX, slideY);
            // If the centre is not within 96 of the target, one visual-centre lock is tried. If it
            // is still off, the copy is deleted and the fallback square is used.
            if (!TryIsSliceCenterNear(copy, slideX, slideY, 96f))
            {
                Shape3DVisualCenterHelper.LockSlideVisualCenter(copy, slideX, slideY);
            }

            if (!TryIsSliceCenterNear(copy, slideX, slideY, 96f))
            {
                ShapeThreeDFormatHelper.TryDeleteShape(copy);
                return TryInsertDebugSliceAtStation(slide, plan, stationIndex, slideX, slideY, templatePt, useDebugFill);
            }

            // 3D formatting and outline hiding run only on a copy that passed the centre check.
            ApplySliceIntegralThreeD(copy, plan, stationIndex, slideX, slideY);
            HideSliceOutlineRecursive(copy);

            return copy;
        }

        /// <summary>
        /// 兜底：截面无法克隆时，插入步进方块，保证预览能看到整条弓。
        /// </summary>
        internal static Shape TryInsertDebugSliceAtStation(
            Slide slide,
            CurveSweepPlan plan,
            int stationIndex,
            float slideX,
            float slideY,
            float templateSizePt,
            bool useDebugFill = true)
        {
            if (slide == null || plan == null || stationIndex < 0 || stationIndex >= plan.Stations.Count)
                return null;

            var station = plan.Stations[stationIndex];
            // Scale is clamped to at least 0.05; e.g. ScalePercent 40 gives 0.4, and with a 100 pt
            // reference width the square is 40 pt wide.
            float scale = Math.Max(0.05f, station.ScalePercent / 100f);
            float refW = plan.Options?.ProfileReferenceWidthPt ?? 0f;
            float refH = plan.Options?.ProfileReferenceHeightPt ?? 0f;
            if (plan.ProfileShape != null)
            {
                // Zero reference sizes fall back to the profile shape's current size. If there is
                // no profile shape they stay 0, and the 8 pt floor below applies.
                if (refW < 0.01f) refW = plan.ProfileShape.Width;
                if (refH < 0.01f) refH = plan.ProfileShape.Height;
            }

            // Each side is at least 8 pt, so tiny scales still leave a visible shape.
            float size = Math.Max(8f, refW * scale);
            float sizeH = Math.Max(8f, refH * scale);
            int shapeType = TryResolveProfileAutoShapeType(plan.ProfileShape);

            try
            {
                // The shape is centred on the station point by offsetting half its width and
                // height.
                Shape dynShape = (Shape)((dynamic)slide).Shapes.AddShape(
                    shapeType,
                    slideX - size / 2f,
                    slideY - sizeH / 2f,
                    size,
                    sizeH);
                TryApplyProfileGeometryFromReference(dynShape, plan.ProfileShape);
                // 0xf2f2f2 is used only when the plan has no options.
                int fillRgb = useDebugFill
                    ? DebugSliceFillRgb
                    : (plan.Options?.FillRgb ?? 0xf2f2f2);
                PrepareSliceCopyForSweep(dynShape, fillRgb, useDebugFill);
                ApplySliceIntegralThreeD(dynShape, plan, stationIndex, slideX, slideY);
                HideSliceOutlineRecursive(dynShape);
                BringShapeToFront(dynShape);
                EnsureShapeVisible(dynShape);
                return dynShape;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 调试路径：绘制开放曲线覆盖图，便于与截面对比（非扫掠精度本身）。
        /// </summary>
        internal static Shape TryInsertDebugPathOverlay(Slide slide, CurveSweepPlan plan)
        {
            if (slide == null || plan?.PathShape == null)
                return null;

            float templatePt = ResolveTemplateSizePt(plan);
            Shape overlay = null;
            // 调试路径只表达扫掠中心线。
            overlay = ShapeCurvePathSampler.TryCreateInkDebugCurveOverlay(slide, plan.PathShape);
            // When no ink-style overlay can be made, the overlay is drawn from ink-matched points,
            // or from the plan's sampled polyline if fewer than two points come back.
            if (overlay == null)
            {
                ShapeCurvePathSampler.TryBuildInkMatchedFreeformPath(
                    plan.PathShape,
                    templatePt,
                    out var renderPoints,
                    out _);
                if (renderPoints == null || renderPoints.Count < 2)
                    renderPoints = plan.Path;
                overlay = ShapeCurvePathSampler.TryCreateOpenPolylineFreeform(slide, renderPoints);
            }
            if (overlay == null)
                return null;

            try
            {
                dynamic dyn = overlay;
                dyn.Name = "EVNERIA-SweepPathDebug";
                // -1 and 0 are Office's msoTrue and msoFalse.
                dyn.Line.Visible = -1;
                dyn.Line.Weight = 2.75f;
                dyn.Line.ForeColor.RGB = 0xff00ff; // 洋红
                dyn.Fill.Visible = 0;
                dyn.ZOrder(0); // msoBringToFront
                return overlay;
            }
            catch
            {
                // A styling failure removes the half-made overlay so that nothing stray is left on
                // the slide.
                ShapeThreeDFormatHelper.TryDeleteShape(overlay);
                return null;
            }
        }

        #endregion
    }
}
