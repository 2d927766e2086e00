/*
 * Checks that a sampled path matches where its curve shape sits on the slide, works out the
 * template size and the slide point for each sweep station, and moves copied slices so that their
 * visible centre lands on those points. Station points come first from points precomputed in the
 * plan, then from the sampled polyline, then from the path shape itself. Placement first tries to
 * move a slice to the slide root, and each placement route confirms success by measuring the
 * visible centre against a tolerance. DescribePlan builds a multi-line debug summary of the plan,
 * the path bounds and the profile geometry.
 */
using Microsoft.Office.Interop.PowerPoint;
using System;
using System.Collections.Generic;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>沿开放曲线路径的扫掠构建器。</summary>
    static partial class CurveSweepBuilder
    {
        /// <summary>确认曲线在幻灯片上的位置。</summary>
        static string TryValidatePathAgainstShape(Shape pathShape, IReadOnlyList<(float X, float Y)> path)
        {
            // A null return means the path passed; any string returned is the user-facing reason
            // it failed, so fewer than two samples already counts as failure.
            if (pathShape == null || path == null || path.Count < 2)
                return "路径采样无效。";

            // The bool result is ignored; the bounds are used as they come back.
            ShapeCurvePathSampler.TryGetShapeSlideAxisBounds(
                pathShape,
                out float bl,
                out float bt,
                out float br,
                out float bb);

            // Normalised arc length 0 and 1 are the path ends; the start point only feeds the
            // error message.
            if (!ShapeCurvePathSampler.TryEvaluateAtArcLength(path, 0f, out float p0x, out float p0y) ||
                !ShapeCurvePathSampler.TryEvaluateAtArcLength(path, 1f, out float p1x, out float p1y))
                return "无法读取路径起终点。";

            // The tolerance box grows by 1.25 times the larger side of the shape, with that side
            // floored at 8 pt. A 100×40 shape gets a 125 pt margin, and a 2×2 shape gets 10 pt.
            float margin = Math.Max(8f, Math.Max(br - bl, bb - bt)) * 1.25f;
            int inside = 0;
            // Five samples at u = 0, 0.25, 0.5, 0.75 and 1 are taken; a sample that fails to
            // evaluate counts as outside.
            for (int i = 0; i < 5; i++)
            {
                float u = i / 4f;
                if (ShapeCurvePathSampler.TryEvaluateAtArcLength(path, u, out float x, out float y) &&
                    x >= bl - margin && x <= br + margin && y >= bt - margin && y <= bb + margin)
                    inside++;
            }

            // At least three of the five samples must fall inside the widened box, so a path that
            // only partly overlaps the shape still passes.
            if (inside < 3)
            {
                return $"路径采样与形状位置不符（采样起点 ({p0x:F0},{p0y:F0})，形状约在 {bl:F0}–{br:F0}, {bt:F0}–{bb:F0}）。" +
                    "与是否在组合无关；请用「形状→曲线」重新绘制开放路径，或复制路径到新曲线后再试。";
            }

            return null;
        }

        /// <summary>
        /// Returns 12 for a null plan. The reference size from the options is used unless it is
        /// below 0.01, in which case the profile shape's size is used. The result is the larger
        /// dimension, floored at 4; for example options 0 and a 30×50 profile give 50, and options
        /// 2×3 give 4.
        /// </summary>
        static float ResolveTemplateSizePt(CurveSweepPlan plan)
        {
            if (plan == null) return 12f;

            float tw = plan.Options?.ProfileReferenceWidthPt ?? 0f;
            float th = plan.Options?.ProfileReferenceHeightPt ?? 0f;
            if (plan.ProfileShape != null)
            {
                if (tw < 0.01f) tw = plan.ProfileShape.Width;
                if (th < 0.01f) th = plan.ProfileShape.Height;
            }

            return Math.Max(4f, Math.Max(tw, th));
        }

        static bool TryResolveStationSlidePoint(
            CurveSweepPlan plan,
            float templateSizePt,
            float normalizedLength,
            int stationIndex,
            out float slideX,
            out float slideY)
        {
            slideX = slideY = 0f;

            // Precomputed station points win, but only when the index is in range; otherwise the
            // code falls through to sampling.
            if (plan?.StationSlidePoints != null &&
                stationIndex >= 0 &&
                stationIndex < plan.StationSlidePoints.Count)
            {
                var p = plan.StationSlidePoints[stationIndex];
                slideX = p.Item1;
                slideY = p.Item2;
                return true;
            }

            if (plan?.Path != null &&
                ShapeCurvePathSampler.TryEvaluateAtArcLength(plan.Path, normalizedLength, out slideX, out slideY))
                return true;

            // Last resort: the station is evaluated on the live path shape, and this is the only
            // source that uses the template size.
            if (plan?.PathShape != null &&
                ShapeCurvePathSampler.TryEvaluateStationOnPathShape(
                    plan.PathShape,
                    templateSizePt,
                    normalizedLength,
                    out slideX,
                    out slideY))
                return true;

            return false;
        }

        /// <summary>复制后的层片必须直接挂在幻灯片根层（不在任何组合内），否则 Left/Top 不以幻灯片为准。</summary>
        static bool TryPlaceSliceDirectOnSlideRoot(Shape shape, Slide slide, float slideX, float slideY)
        {
            if (shape == null || slide == null) return false;

            // If moving the shape to the root returns null, the original shape reference is kept.
            shape = Shape3DArrayPlacement.TryReparentShapeToSlideRoot(shape, slide) ?? shape;

            try
            {
                // If the shape is still inside a group after reparenting, its Left and Top are not
                // slide coordinates. Placement then goes through the visual-centre route instead.
                // ParentGroup throws for a shape outside any group.
                bool inGroup = false;
                // A throw while reading ParentGroup is treated as not grouped.
                try { inGroup = shape.ParentGroup != null; } catch { }
                if (inGroup)
                    return TryPlaceSliceCenterOnSlide(shape, slideX, slideY);

                // 根层无父组合：直接设置幻灯片坐标
                shape.Left = slideX - shape.Width * 0.5f;
                shape.Top = slideY - shape.Height * 0.5f;
                Shape3DVisualCenterHelper.LockSlideVisualCenter(shape, slideX, slideY);
                // The 96 pt tolerance is much looser than the grouped route's 28 and 36 pt checks.
                return TryIsSliceCenterNear(shape, slideX, slideY, 96f);
            }
            catch
            {
                // Any COM failure while moving or measuring reports the placement as failed.
                return false;
            }
        }

        /// <summary>让层片可见视觉中心落在幻灯片目标点（优先用可见中心，避免形心偏移）。</summary>
        static bool TryPlaceSliceCenterOnSlide(Shape shape, float slideX, float slideY)
        {
            if (shape == null) return false;

            // 1) 优先按可见中心移动
            Shape3DVisualCenterHelper.LockSlideVisualCenter(shape, slideX, slideY);
            Shape3DVisualCenterHelper.LockSlideVisualCenter(shape, slideX, slideY);

            // Success at the tighter 28 pt tolerance skips the bounding-box step.
            if (TryIsSliceCenterNear(shape, slideX, slideY, 28f))
                return true;

            // 2) 兜底：Left/Top = 目标点 - W/2 / H/2（仅当不在组合内时这样做才有效）
            try
            {
                // If reading ParentGroup throws, the catch skips this step and only the final lock
                // runs.
                if (shape.ParentGroup == null)
                {
                    shape.Left = slideX - shape.Width * 0.5f;
                    shape.Top = slideY - shape.Height * 0.5f;
                }
            }
            catch { }

            Shape3DVisualCenterHelper.LockSlideVisualCenter(shape, slideX, slideY);
            // The final check allows 36 pt, which is looser than the first attempt.
            return TryIsSliceCenterNear(shape, slideX, slideY, 36f);
        }

        static bool TryIsSliceCenterNear(Shape shape, float slideX, float slideY, float tolerancePt)
        {
            Shape3DVisualCenterHelper.GetSlideVisualCenter(shape, out float cx, out float cy);
            // Distance is the sum of the axis offsets: being off by 10 and 20 gives 30, which
            // passes 36 but fails 28.
            return Math.Abs(cx - slideX) + Math.Abs(cy - slideY) <= tolerancePt;
        }

        /// <summary>沿路径排布时，新层片应在截面之上。</summary>
        static void BringShapeToFront(Shape shape)
        {
            if (shape == null) return;

            // ZOrder(0) is msoBringToFront, called late-bound; failures are ignored and the order
            // is left unchanged.
            try
            {
                ((dynamic)shape).ZOrder(0);
            }
            catch { }
        }

        /// <summary>计划摘要（供调试）。</summary>
        internal static string DescribePlan(CurveSweepPlan plan)
        {
            if (plan == null) return "（无计划）";
            var sb = new System.Text.StringBuilder();

            // The COM anchor count is appended only when nodes were collected and the count is
            // positive.
            int anchorCount = 0;
            if (plan.PathShape != null &&
                ShapeCurvePathSampler.TryCollectFreeformRawNodes(plan.PathShape, out var raw))
                anchorCount = raw?.Count ?? 0;

            sb.AppendLine($"  路径长 {plan.PathLengthPt:F1} pt  站点 {plan.Stations.Count}  采样点 {plan.Path.Count}" +
                (anchorCount > 0 ? $"  COM锚点 {anchorCount}" : string.Empty));
            if (!string.IsNullOrWhiteSpace(plan.PathSourceLabel))
                sb.AppendLine("  采样方式=" + plan.PathSourceLabel);
            if (plan.Options != null)
                sb.AppendLine($"  采样密度={plan.Options.SliceSamplingDensity:F1}×  最大层数={plan.Options.MaxSliceCount}");
            ShapeCurvePathSampler.TryGetShapeSlideAxisBounds(
                plan.PathShape,
                out float bl,
                out float bt,
                out float br,
                out float bb);
            // Live Id and position are read inside a try so that a failed COM read drops only this
            // line, not the whole summary.
            try
            {
                sb.AppendLine(
                    $"  路径 Id={plan.PathShape.Id}  实时 Left={plan.PathShape.Left:F0} Top={plan.PathShape.Top:F0} " +
                    $"W={plan.PathShape.Width:F0} H={plan.PathShape.Height:F0}");
            }
            catch { }

            sb.AppendLine(
                $"  路径形状范围 Left={bl:F0} Top={bt:F0} Right={br:F0} Bottom={bb:F0}");

            ShapeCurvePathSampler.ComputePolylineBounds(
                plan.Path,
                out float pl,
                out float pt,
                out float pr,
                out float pb);
            sb.AppendLine(
                $"  采样折线范围 Left={pl:F0} Top={pt:F0} Right={pr:F0} Bottom={pb:F0}");
            if (ShapeCurvePathSampler.IsInsideGroup(plan.PathShape))
                sb.AppendLine("  路径在组合内：层片会放在幻灯片根层，已优先 LocalToSlide 采样");
            // Both heights are floored at 1 pt, so a flat path or shape still prints a positive
            // height.
            sb.AppendLine($"  采样折线高度 {Math.Max(1f, pb - pt):F0} pt（形状高 {Math.Max(1f, bb - bt):F0} pt）");

            if (ShapeCurvePathSampler.TryGetPathInkAnchorOnSlide(plan.PathShape, out float anchorX, out float anchorY) &&
                ShapeCurvePathSampler.TryEvaluateAtArcLength(plan.Path, 0f, out float firstX, out float firstY))
            {
                // The offset between the ink anchor and the first sample is the sum of the axis
                // differences, in points.
                float offset = Math.Abs(anchorX - firstX) + Math.Abs(anchorY - firstY);
                sb.AppendLine(
                    $"  曲线锚点 ({anchorX:F1}, {anchorY:F1})  采样起点 ({firstX:F1}, {firstY:F1})  偏差 {offset:F1} pt");
            }

            if (ShapeCurvePathSampler.TryEvaluateAtArcLength(plan.Path, 0f, out float p0x, out float p0y) &&
                ShapeCurvePathSampler.TryEvaluateAtArcLength(plan.Path, 1f, out float p1x, out float p1y))
                sb.AppendLine($"  采样起点 ({p0x:F1}, {p0y:F1})  终点 ({p1x:F1}, {p1y:F1})");
            if (plan.Stations.Count > 0)
            {
                var s0 = plan.Stations[0];
                // The P0 format shows Position01 as a whole percentage, so 0.25 prints as 25 %.
                sb.AppendLine($"  首站 t={s0.Position01:P0}  厚 {s0.DepthPt:F2} pt  缩放 {s0.ScalePercent:F0}%");
            }
            TryAppendProfileGeometrySummary(plan.ProfileShape, sb);
            if (!string.IsNullOrWhiteSpace(plan.PathAlignmentWarning))
                sb.AppendLine("  ⚠ " + plan.PathAlignmentWarning);
            // TrimEnd removes the final line break added by AppendLine.
            return sb.ToString().TrimEnd();
        }

        static void TryAppendProfileGeometrySummary(Shape profileShape, System.Text.StringBuilder sb)
        {
            if (profileShape == null || sb == null) return;

            try
            {
                // The shape is read through dynamic so that Rotation and Adjustments bind at run
                // time; any failure leaves the profile lines out.
                dynamic shapeObj = profileShape;
                float rot = (float)shapeObj.Rotation;
                object flipV = TryReadFlipFlag(shapeObj, "VerticalFlip");
                object flipH = TryReadFlipFlag(shapeObj, "HorizontalFlip");
                sb.AppendLine(
                    $"  截面 Rotation={rot:F1}°  VFlip={flipV}  HFlip={flipH}  W={profileShape.Width:F1}  H={profileShape.Height:F1}");

                // Adjustments are indexed from 1, so the loop runs from 1 through the count.
                int adjCount = (int)shapeObj.Adjustments.Count;
                if (adjCount > 0)
                {
                    var adjs = new List<string>(adjCount);
                    for (int i = 1; i <= adjCount; i++)
                        adjs.Add($"a{i}={(float)shapeObj.Adjustments[i]:F3}");
                    sb.AppendLine("  截面 Adjustments " + string.Join("  ", adjs));
                }
            }
            catch
            {
            }
        }
    }
}
