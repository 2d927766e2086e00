/*
 * Decides which slide shape a scissor crosshair refers to, then cuts that shape, adds a vertex to
 * it, or breaks it apart at its vertices. The result is rebuilt as new line or freeform shapes.
 * Resolver methods reduce a selected shape, or the first qualifying leaf inside a group, to a
 * single leaf. Pickers scan a slide for the nearest such leaf within a distance tolerance, and
 * TrySnapProbeToTarget moves the probe onto that leaf's path or corner. Apply validates the
 * target, opens an undo entry and dispatches by LineScissorMode. In the paths built here,
 * replacement shapes exist before the source is deleted, and failures surface as
 * InvalidOperationException with a message text.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using PowerPointApp = Microsoft.Office.Interop.PowerPoint.Application;
using ShapeEx = EVNERIA.Services.ShapeThreeDFormatHelper;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// All members are static and share no mutable state; the only shared values are the constants
    /// below.
    /// </summary>
    internal static class LineScissorService
    {

        /// <summary>
        /// Shape type code compared with the dynamic Type property. A shape with this code is a
        /// scissor leaf with no geometry check, and TryGetLineEndpoints reads it as a straight
        /// line.
        /// </summary>
        private const int MsoLineType = 9;

        private const int MsoConnector = 24;

        /// <summary>
        /// Freeform type code. Such a shape is a scissor leaf only when it is unfilled and its open
        /// path can be read. It is also a vertex-break leaf when a corner loop of at least three
        /// points can be read.
        /// </summary>
        private const int MsoFreeformType = 5;

        /// <summary>
        /// Autoshape type code. Any shape with this code whose sides are both at least 2 points
        /// counts as a closed outline for vertex breaking, whatever its geometry.
        /// </summary>
        private const int MsoAutoShapeType = 1;

        /// <summary>
        /// Any shape carrying a tag with this name, compared case-insensitively, is skipped by both
        /// slide pickers, so a marker shape is never picked as a target.
        /// </summary>
        private const string ScissorMarkerTag = "EVNERIA_LINE_SCISSOR_MARK";

        /// <summary>
        /// Gives the same answer as TryResolveScissorTarget, so a group that contains a cuttable
        /// line anywhere in its nesting also counts; the resolved leaf is discarded.
        /// </summary>
        internal static bool IsScissorTarget(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            Microsoft.Office.Interop.PowerPoint.Shape leaf;
            return TryResolveScissorTarget(shape, out leaf);
        }

        /// <summary>可拆分顶点：线条/开放圆棍，或矩形/凸多边形等闭合轮廓（无顶点约束）。</summary>
        internal static bool IsVertexBreakTarget(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            Microsoft.Office.Interop.PowerPoint.Shape leaf;
            // Broader than IsScissorTarget: autoshapes and closed freeforms qualify as well as
            // everything the scissor test accepts.
            return TryResolveVertexBreakTarget(shape, out leaf);
        }

        /// <summary>选中线条或开放自由曲线；多选组合时展开取第一条可剪线。</summary>
        internal static bool TryResolveScissorTarget(Microsoft.Office.Interop.PowerPoint.Shape shape, out Microsoft.Office.Interop.PowerPoint.Shape leaf)
        {
            leaf = null;
            if (shape == null)
            {
                return false;
            }
            // A shape that qualifies on its own is returned directly, without looking at any group
            // around it.
            if (IsScissorTargetLeaf(shape))
            {
                leaf = shape;
                return true;
            }
            // Any COM or binder exception while reading Type or walking GroupItems ends the search
            // with false.
            try
            {
                // Type code 6 is the group code. Children are searched depth-first in GroupItems
                // order, recursing into nested groups, and the first cuttable leaf wins. With two
                // lines in one group, only the first is ever returned.
                if ((int)((dynamic)shape).Type == 6)
                {
                    foreach (object obj in shape.GroupItems)
                    {
                        Microsoft.Office.Interop.PowerPoint.Shape shape2 = (Microsoft.Office.Interop.PowerPoint.Shape)obj;
                        Microsoft.Office.Interop.PowerPoint.Shape shape3;
                        if (TryResolveScissorTarget(shape2, out shape3))
                        {
                            leaf = shape3;
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>选中可拆顶点的叶子（含组合内首个有效形状）。</summary>
        internal static bool TryResolveVertexBreakTarget(Microsoft.Office.Interop.PowerPoint.Shape shape, out Microsoft.Office.Interop.PowerPoint.Shape leaf)
        {
            leaf = null;
            if (shape == null)
            {
                return false;
            }
            // Scissor leaves are tested first, then closed outlines; either way the shape itself
            // becomes the leaf.
            if (IsScissorTargetLeaf(shape) || IsClosedOutlineBreakLeaf(shape))
            {
                leaf = shape;
                return true;
            }
            try
            {
                // Same depth-first group walk as TryResolveScissorTarget, but with the broader
                // leaf test; the first qualifying child wins.
                if ((int)((dynamic)shape).Type == 6)
                {
                    foreach (object obj in shape.GroupItems)
                    {
                        Microsoft.Office.Interop.PowerPoint.Shape shape2 = (Microsoft.Office.Interop.PowerPoint.Shape)obj;
                        Microsoft.Office.Interop.PowerPoint.Shape shape3;
                        if (TryResolveVertexBreakTarget(shape2, out shape3))
                        {
                            leaf = shape3;
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Closed-outline test used for vertex breaking. Only the autoshape and freeform codes can
        /// pass, and any exception yields false.
        /// </summary>
        private static bool IsClosedOutlineBreakLeaf(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            if (shape == null)
            {
                return false;
            }
            try
            {
                int type = (int)((dynamic)shape).Type;
                if (type == MsoAutoShapeType)
                {
                    // Size is the only condition for autoshapes. A 120×1.5 point shape fails,
                    // while any shape 2×2 or larger passes whatever its outline.
                    return shape.Width >= 2f && shape.Height >= 2f;
                }
                if (type == MsoFreeformType)
                {
                    List<ValueTuple<float, float>> corners;
                    // The corner list is read only to count it; fewer than three corners cannot
                    // form a closed loop of edges.
                    return ShapeCurvePathSampler.TryReadOutlineCornerLoop(shape, out corners) && corners != null && corners.Count >= 3;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>直线、连接符、无填充的开放曲线可剪断。</summary>
        private static bool IsScissorTargetLeaf(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            if (shape == null)
            {
                return false;
            }
            // Any exception, including a Type that cannot be read dynamically, makes the shape
            // non-cuttable.
            try
            {
                int type = (int)((dynamic)shape).Type;
                // Straight lines qualify with no further checks.
                if (type == MsoLineType)
                {
                    return true;
                }
                if (type != MsoFreeformType)
                {
                    return false;
                }
                // A Fill.Visible of 0 means the fill is hidden. A freeform with any other value is
                // treated as a filled area rather than a stroke and is rejected.
                if ((int)((dynamic)shape).Fill.Visible != 0)
                {
                    return false;
                }
                List<ValueTuple<float, float>> path;
                // The path itself is discarded; only whether an open path can be read decides the
                // result.
                return OpenPathEditGeometry.TryReadOpenPath(shape, out path);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Cut-mode overload for callers that pass no mode.
        /// </summary>
        internal static bool TryPickTargetAtMarker(Microsoft.Office.Interop.PowerPoint.Slide slide, float cutX, float cutY, out Microsoft.Office.Interop.PowerPoint.Shape target, bool lenientPick = false)
        {
            return TryPickTargetAtMarker(slide, cutX, cutY, LineScissorMode.Cut, out target, lenientPick);
        }

        /// <summary>
        /// Linear scan of the top-level Shapes collection, which is 1-based as in COM. Each shape,
        /// groups included, is resolved to a leaf, and the leaf whose path lies closest to the
        /// probe within its tolerance is kept. BreakVertex mode hands off to a corner- and
        /// vertex-based variant.
        /// </summary>
        internal static bool TryPickTargetAtMarker(Microsoft.Office.Interop.PowerPoint.Slide slide, float cutX, float cutY, LineScissorMode mode, out Microsoft.Office.Interop.PowerPoint.Shape target, bool lenientPick = false)
        {
            target = null;
            if (slide == null)
            {
                return false;
            }
            if (mode == LineScissorMode.BreakVertex)
            {
                return TryPickVertexBreakTargetAtMarker(slide, cutX, cutY, out target, lenientPick);
            }
            float bestDist = float.MaxValue;
            Microsoft.Office.Interop.PowerPoint.Shape best = null;
            for (int i = 1; i <= slide.Shapes.Count; i++)
            {
                Microsoft.Office.Interop.PowerPoint.Shape candidate;
                try
                {
                    // An item that cannot be read is skipped rather than aborting the whole pick.
                    candidate = slide.Shapes[i];
                }
                catch
                {
                    continue;
                }
                // Marker shapes are excluded so the probe cannot select itself.
                if (IsScissorMarker(candidate))
                {
                    continue;
                }
                Microsoft.Office.Interop.PowerPoint.Shape resolved;
                if (!TryResolveScissorTarget(candidate, out resolved))
                {
                    continue;
                }
                float dist;
                // Distance is measured to the projection on a straight segment or on the open
                // path; leaves whose geometry cannot be measured are skipped.
                if (!TryDistanceProbeToTargetPath(resolved, cutX, cutY, out dist))
                {
                    continue;
                }
                // This branch computes the tolerance for Cut whatever mode was passed, so a
                // BruteForceNearest pick uses the 96-point base rather than 120.
                float tolerance = ResolveHitTolerance(resolved, LineScissorMode.Cut);
                if (lenientPick)
                {
                    tolerance = Math.Max(tolerance, Math.Max(resolved.Width, resolved.Height) * 0.85f);
                }
                if (dist > tolerance)
                {
                    continue;
                }
                // Strict less-than keeps the earlier shape in collection order when two leaves are
                // equally close.
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = resolved;
                }
            }
            if (best == null)
            {
                return false;
            }
            target = best;
            return true;
        }

        /// <summary>
        /// 断顶点预吸附（在 <see cref="Apply"/> 前调用）：闭合轮廓吸附到最近拐角，开放折线吸附到最近内部顶点；
        /// 其余情况投影到线条或曲线路径上。
        /// </summary>
        internal static bool TrySnapProbeToTarget(Microsoft.Office.Interop.PowerPoint.Shape target, ref float probeX, ref float probeY, LineScissorMode mode, bool preferShapeCenter = false)
        {
            if (target == null)
            {
                return false;
            }
            // refX/refY is the point to snap from. preferShapeCenter replaces it with the
            // bounding-box centre; for example, Left 100, Width 40, Top 50 and Height 20 give
            // (120, 60).
            float refX = probeX;
            float refY = probeY;
            if (preferShapeCenter)
            {
                refX = target.Left + target.Width * 0.5f;
                refY = target.Top + target.Height * 0.5f;
            }
            if (mode == LineScissorMode.BreakVertex)
            {
                // For closed outlines the nearest corner is accepted unconditionally, because the
                // tolerance is float.MaxValue and trustSelection is true. The corner loop is then
                // read again to turn the returned index into coordinates, guarded by a range
                // check.
                if (TryResolveClosedOutlineBreakCorner(target, refX, refY, float.MaxValue, true, out int cornerIndex) && ShapeCurvePathSampler.TryReadOutlineCornerLoop(target, out var corners) && corners != null && cornerIndex >= 0 && cornerIndex < corners.Count)
                {
                    probeX = corners[cornerIndex].Item1;
                    probeY = corners[cornerIndex].Item2;
                    return true;
                }
                // For open polylines with three or more control points, only interior vertices are
                // candidates. Four points give indices 1 and 2, and endpoints 0 and 3 are never
                // snapped to. bestIndex starts at 1, so an interior vertex is returned even if no
                // distance beats float.MaxValue.
                if (ShapeCurvePathSampler.TryReadOpenPolylineControlPoints(target, out var vertices) && vertices != null && vertices.Count >= 3)
                {
                    float bestDist = float.MaxValue;
                    int bestIndex = 1;
                    for (int i = 1; i <= vertices.Count - 2; i++)
                    {
                        float dist = Dist(vertices[i].Item1, vertices[i].Item2, refX, refY);
                        if (dist < bestDist)
                        {
                            bestDist = dist;
                            bestIndex = i;
                        }
                    }
                    probeX = vertices[bestIndex].Item1;
                    probeY = vertices[bestIndex].Item2;
                    return true;
                }
            }
            // Reached for every mode other than BreakVertex, and also when neither vertex rule
            // applied. Straight lines and nearly straight freeforms snap to the perpendicular
            // foot, clamped to the endpoints.
            if (TryGetStraightCutEndpoints(target, out var x2, out var y2, out var x4, out var y4))
            {
                ProjectOntoSegment(x2, y2, x4, y4, refX, refY, out probeX, out probeY);
                return true;
            }
            // Curves snap to the helper's projection on the open path, and the segment index and
            // distance are discarded. Because probeX and probeY are out arguments here, they hold
            // whatever the helper wrote even when it returns false.
            if (OpenPathEditGeometry.TryReadOpenPath(target, out var controlVertices) && OpenPathEditGeometry.TryProjectProbe(controlVertices, refX, refY, out var _, out probeX, out probeY, out var _))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Vertex-break counterpart of the Cut picker. Closed outlines are measured by their
        /// nearest corner rather than their edges. Other leaves are measured by path distance,
        /// falling back to the nearest control point.
        /// </summary>
        private static bool TryPickVertexBreakTargetAtMarker(Microsoft.Office.Interop.PowerPoint.Slide slide, float cutX, float cutY, out Microsoft.Office.Interop.PowerPoint.Shape target, bool lenientPick)
        {
            target = null;
            float bestDist = float.MaxValue;
            Microsoft.Office.Interop.PowerPoint.Shape best = null;
            for (int i = 1; i <= slide.Shapes.Count; i++)
            {
                Microsoft.Office.Interop.PowerPoint.Shape candidate;
                try
                {
                    candidate = slide.Shapes[i];
                }
                catch
                {
                    continue;
                }
                if (IsScissorMarker(candidate))
                {
                    continue;
                }
                Microsoft.Office.Interop.PowerPoint.Shape resolved;
                if (!TryResolveVertexBreakTarget(candidate, out resolved))
                {
                    continue;
                }
                float dist = float.MaxValue;
                // Closed outline: the minimum distance over all of its corners.
                if (IsClosedOutlineBreakLeaf(resolved) && ShapeCurvePathSampler.TryReadOutlineCornerLoop(resolved, out List<ValueTuple<float, float>> corners) && corners != null)
                {
                    for (int j = 0; j < corners.Count; j++)
                    {
                        dist = Math.Min(dist, Dist(corners[j].Item1, corners[j].Item2, cutX, cutY));
                    }
                }
                else if (!TryDistanceProbeToTargetPath(resolved, cutX, cutY, out dist) && ShapeCurvePathSampler.TryReadOpenPolylineControlPoints(resolved, out var vertices) && vertices != null)
                {
                    for (int k = 0; k < vertices.Count; k++)
                    {
                        dist = Math.Min(dist, Dist(vertices[k].Item1, vertices[k].Item2, cutX, cutY));
                    }
                }
                // Leaves with no measurable distance are skipped.
                if (float.IsInfinity(dist) || dist >= float.MaxValue)
                {
                    continue;
                }
                // The larger of the hit tolerance and the vertex pick tolerance applies, so a thin
                // 2D shape keeps at least the 96-point hit base.
                float tolerance = Math.Max(ResolveHitTolerance(resolved, LineScissorMode.BreakVertex), ResolveVertexPickTolerance(resolved));
                if (lenientPick)
                {
                    tolerance = Math.Max(tolerance, Math.Max(resolved.Width, resolved.Height) * 0.85f);
                }
                // Inclusive range test; ties keep the earlier shape in collection order.
                if (dist <= tolerance && dist < bestDist)
                {
                    bestDist = dist;
                    best = resolved;
                }
            }
            if (best == null)
            {
                return false;
            }
            target = best;
            return true;
        }

        /// <summary>
        /// Cut：线条投影点，或曲线上最近采样点。
        /// AddVertex：仅投影在自由曲线路径上的点，不改线型。
        /// </summary>
        internal static int Apply(Microsoft.Office.Interop.PowerPoint.Application app, Microsoft.Office.Interop.PowerPoint.Shape target, float cutX, float cutY, LineScissorMode mode, bool trustSelection = false)
        {
            // Returns how many shapes result: 0 when app or target is null, 2 for a straight cut,
            // 1 for an added vertex, otherwise the count reported by the split or break helpers.
            if (app == null || target == null)
            {
                return 0;
            }
            // Groups are reduced to their first qualifying leaf by the same rules the pickers use;
            // an unresolvable target throws before anything changes.
            if (mode == LineScissorMode.BreakVertex)
            {
                Microsoft.Office.Interop.PowerPoint.Shape shape;
                if (!TryResolveVertexBreakTarget(target, out shape))
                {
                    throw new InvalidOperationException("请选中直线、开放圆棍，或矩形/闭合轮廓形状。");
                }
                target = shape;
            }
            else
            {
                Microsoft.Office.Interop.PowerPoint.Shape shape2;
                if (!TryResolveScissorTarget(target, out shape2))
                {
                    throw new InvalidOperationException("请选中直线、连接符或开放曲线（三维圆棍）。");
                }
                target = shape2;
            }
            // The parent slide receives the replacement shapes, so a target that is not on a slide
            // is rejected.
            Microsoft.Office.Interop.PowerPoint.Slide slide = ShapeEx.TryGetParentSlide(target);
            if (slide == null)
            {
                throw new InvalidOperationException("无法定位线条所在幻灯片。");
            }
            // Tolerance is measured on the resolved leaf, not on any group that was passed in.
            float tolerance = ResolveHitTolerance(target, mode);
            // Called before any shape is created or deleted; the curve checks below can still
            // throw after it.
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            if (mode == LineScissorMode.BreakVertex)
            {
                return BreakAtNearestInternalVertex(slide, target, cutX, cutY, tolerance, trustSelection);
            }
            // Lines and freeforms with nearly collinear control points both take this straight
            // branch, so Cut rebuilds a straight freeform from plain lines. No distance check
            // applies here; the cut point is pulled onto the segment instead.
            if (TryGetStraightCutEndpoints(target, out var x, out var y, out var x2, out var y2))
            {
                // Cut and BruteForceNearest both split into two lines and differ only in sampling
                // density.
                if (mode != LineScissorMode.AddVertex)
                {
                    return CutStraightLine(slide, target, x, y, x2, y2, cutX, cutY, mode);
                }
                return AddVertexOnStraightLine(slide, target, x, y, x2, y2, cutX, cutY);
            }
            if (!OpenPathEditGeometry.TryReadOpenPath(target, out var controlVertices))
            {
                throw new InvalidOperationException("无法读取曲线路径。");
            }
            // A failed projection and a probe beyond tolerance produce the same message.
            if (!OpenPathEditGeometry.TryProjectProbe(controlVertices, cutX, cutY, out var segmentIndex, out var px, out var py, out var dist))
            {
                throw new InvalidOperationException("剪刀十字离路径过远，请把它拖到圆棍上再试。");
            }
            // trustSelection lifts only the distance limit; a failed projection above still
            // throws.
            if (!trustSelection && dist > tolerance)
            {
                throw new InvalidOperationException("剪刀十字离路径过远，请把它拖到圆棍上再试。");
            }
            if (mode == LineScissorMode.AddVertex)
            {
                // The insert helper receives the raw probe, not the projected point px, py.
                if (!OpenPathEditGeometry.TryInsertFreeformVertex(target, slide, cutX, cutY))
                {
                    throw new InvalidOperationException("无法在此位置新增顶点。");
                }
                return 1;
            }
            // On failure, the stage value selects an extra line of explanation that is appended to
            // the message.
            if (!OpenPathEditGeometry.TrySplitFreeformPreservingGeometry(target, cutX, cutY, out var newPieces, out var stage))
            {
                throw new InvalidOperationException("无法在此位置剪断曲线。" + DescribeSplitFailureStage(stage));
            }
            return newPieces;
        }

        /// <summary>
        /// Splits a straight segment at a sampled point into two new lines that share that point,
        /// copies colour and weight, and rebuilds 3D rods. The source is deleted only after both
        /// lines exist. The new lines are not moved to the source's z-order position.
        /// </summary>
        private static int CutStraightLine(Microsoft.Office.Interop.PowerPoint.Slide slide, Microsoft.Office.Interop.PowerPoint.Shape line, float x1, float y1, float x2, float y2, float cutX, float cutY, LineScissorMode mode)
        {
            // Take segment (0,0)-(100,0) in Cut mode. A probe at (0,5) picks sample (0,0) from 24
            // intervals of 4.17 points, and the clamp moves it to (1.5,0) because the margin for
            // length 100 is 1.5. A probe at (30,5) picks sample (29.17,0), which is already inside
            // the margin.
            ResolveCutOnSegment(x1, y1, x2, y2, cutX, cutY, mode, out var mx, out var my);
            if (!TryClampStraightCut(x1, y1, x2, y2, ref mx, ref my))
            {
                // A segment no longer than twice its margin plus 0.5 cannot be cut.
                throw new InvalidOperationException("路径过短，无法在此剪断。");
            }
            // Style is read before the source is deleted, and both new lines get the same colour
            // and weight.
            int rgb = ShapeEx.TryReadLineRgb(line);
            float weight = ReadLineWeight(line);
            bool threeD = Shape3DSelectionHelper.TryIsThreeDVisible(line);
            Microsoft.Office.Interop.PowerPoint.Shape first = slide.Shapes.AddLine(x1, y1, mx, my);
            Microsoft.Office.Interop.PowerPoint.Shape second = slide.Shapes.AddLine(mx, my, x2, y2);
            ApplyLineStyle(first, rgb, weight);
            ApplyLineStyle(second, rgb, weight);
            if (threeD)
            {
                // Rod diameter never drops below 8, and each rod receives its own piece length.
                // The remaining arguments are the same literals used at every rod call in this
                // file.
                float diameter = Math.Max(weight, 8f);
                ShapeEx.ApplyLineRod(first, diameter, Dist(x1, y1, mx, my), 0.0, 45.0, 0.45, true, true);
                ShapeEx.ApplyLineRod(second, diameter, Dist(mx, my, x2, y2), 0.0, 45.0, 0.45, true, true);
            }
            ShapeEx.TryDeleteShape(line);
            // Reports two pieces whenever it does not throw.
            return 2;
        }

        /// <summary>
        /// Replaces a straight line with a three-point open polyline through a clamped point on it,
        /// keeping colour, weight, 3D rod and z-order. Sampling here always uses Cut density, 24
        /// intervals.
        /// </summary>
        private static int AddVertexOnStraightLine(Microsoft.Office.Interop.PowerPoint.Slide slide, Microsoft.Office.Interop.PowerPoint.Shape line, float x1, float y1, float x2, float y2, float cutX, float cutY)
        {
            ResolveCutOnSegment(x1, y1, x2, y2, cutX, cutY, LineScissorMode.Cut, out var mx, out var my);
            if (!TryClampStraightCut(x1, y1, x2, y2, ref mx, ref my))
            {
                throw new InvalidOperationException("路径过短，无法新增顶点。");
            }
            int rgb = ShapeEx.TryReadLineRgb(line);
            float weight = ReadLineWeight(line);
            bool threeD = Shape3DSelectionHelper.TryIsThreeDVisible(line);
            // Z-order is read before the new shape is created and applied to the new shape
            // afterwards.
            int zOrder = ShapeEx.TryReadZOrderPosition(line);
            List<ValueTuple<float, float>> points = new List<ValueTuple<float, float>>
            {
                new ValueTuple<float, float>(x1, y1),
                new ValueTuple<float, float>(mx, my),
                new ValueTuple<float, float>(x2, y2)
            };
            Microsoft.Office.Interop.PowerPoint.Shape shape = ShapeCurvePathSampler.TryCreateOpenPolylineFreeform(slide, points);
            if (shape == null)
            {
                throw new InvalidOperationException("无法在线条上新增顶点。");
            }
            ApplyLineStyle(shape, rgb, weight);
            if (threeD)
            {
                float diameter = Math.Max(weight, 8f);
                // Rod length is the polyline's total length; for example, the points (0,0), (40,0)
                // and (100,0) give 100.
                ShapeEx.ApplyLineRod(shape, diameter, ShapeCurvePathSampler.ComputePolylineLength(points), 0.0, 45.0, 0.45, true, true);
            }
            ShapeEx.TryMatchZOrder(shape, zOrder);
            // The source is deleted last, so a creation failure above leaves it untouched.
            ShapeEx.TryDeleteShape(line);
            return 1;
        }

        /// <summary>
        /// Hit test that changes nothing. It applies the same tolerance as Apply for the given
        /// mode, but performs no group resolution.
        /// </summary>
        internal static bool IsProbeNearTargetPath(Microsoft.Office.Interop.PowerPoint.Shape target, float probeX, float probeY, LineScissorMode mode = LineScissorMode.Cut)
        {
            if (target == null)
            {
                return false;
            }
            if (TryGetStraightCutEndpoints(target, out var x, out var y, out var x2, out var y2))
            {
                ProjectOntoSegment(x, y, x2, y2, probeX, probeY, out var px, out var py);
                // Compares, inclusively, the distance from the probe to its perpendicular foot on
                // the segment.
                return Dist(px, py, probeX, probeY) <= ResolveHitTolerance(target, mode);
            }
            if (OpenPathEditGeometry.TryReadOpenPath(target, out var controlVertices))
            {
                int segmentIndex;
                float px2;
                float py2;
                float bestDist;
                return OpenPathEditGeometry.TryProjectProbe(controlVertices, probeX, probeY, out segmentIndex, out px2, out py2, out bestDist) && bestDist <= ResolveHitTolerance(target, mode);
            }
            return false;
        }

        /// <summary>
        /// Tries break strategies in a fixed order and returns the first that succeeds. First, a
        /// closed outline becomes edge rods; next, a trusted open polyline splits into all its
        /// segments. After that comes a split at the node nearest the probe, and last a trusted
        /// plain line gets a Cut at the probe. If none applies, the instruction message is thrown.
        /// </summary>
        private static int BreakAtNearestInternalVertex(Microsoft.Office.Interop.PowerPoint.Slide slide, Microsoft.Office.Interop.PowerPoint.Shape target, float probeX, float probeY, float hitTolerance, bool trustSelection)
        {
            if (IsClosedOutlineBreakLeaf(target))
            {
                // With trustSelection, breaking starts at corner 0 with no distance test;
                // otherwise the nearest corner within tolerance is the start. A closed outline
                // whose corner is out of range falls through to the open-polyline steps.
                int cornerIndex = 0;
                if (trustSelection || TryResolveClosedOutlineBreakCorner(target, probeX, probeY, hitTolerance, false, out cornerIndex))
                {
                    return CreateEdgeRodsFromClosedOutline(slide, target, cornerIndex);
                }
            }
            if (ShapeCurvePathSampler.TryReadOpenPolylineControlPoints(target, out var controlVertices) && controlVertices != null && controlVertices.Count >= 2)
            {
                // The simplified list must still hold three or more points to break every segment.
                // It is used only for that branch; the node lookup below reads the shape again.
                controlVertices = ShapeCurvePathSampler.SimplifyCollinearVertices(controlVertices, false, 1.5f);
                if (trustSelection && controlVertices.Count >= 3)
                {
                    return BreakAllOpenPolylineSegments(slide, target, controlVertices);
                }
            }
            if (TryResolveBreakNodeAtProbe(target, probeX, probeY, hitTolerance, trustSelection, out var breakNodeIndex))
            {
                // SplitAtExistingNode's piece count is returned only when positive; otherwise the
                // next strategy is tried.
                int pieces = OpenPathEditGeometry.SplitAtExistingNode(target, breakNodeIndex);
                if (pieces > 0)
                {
                    return pieces;
                }
            }
            // Only line-type shapes, the two codes in TryGetLineEndpoints, reach this cut;
            // straight freeforms do not.
            if (trustSelection && TryGetLineEndpoints(target, out var x, out var y, out var x2, out var y2))
            {
                return CutStraightLine(slide, target, x, y, x2, y2, probeX, probeY, LineScissorMode.Cut);
            }
            throw new InvalidOperationException("无法在此断开：请将十字拖到拐角顶点附近，或选中矩形/多段圆棍后再试。\n仅有两端点的直线请先用 Shift 加顶点，或改用剪刀切割。");
        }

        /// <summary>
        /// Finds the interior control point nearest the probe and turns its 0-based list index i
        /// into node number i + 1 for SplitAtExistingNode. Five points give candidates 1 to 3,
        /// which are nodes 2 to 4.
        /// </summary>
        private static bool TryResolveBreakNodeAtProbe(Microsoft.Office.Interop.PowerPoint.Shape shape, float probeX, float probeY, float hitTolerance, bool trustSelection, out int breakNodeIndex)
        {
            breakNodeIndex = 0;
            if (shape == null)
            {
                return false;
            }
            if (!ShapeCurvePathSampler.TryReadOpenPolylineControlPoints(shape, out var vertices) || vertices == null || vertices.Count < 3)
            {
                return false;
            }
            float bestDist = float.MaxValue;
            int bestNode = 0;
            for (int i = 1; i <= vertices.Count - 2; i++)
            {
                ValueTuple<float, float> vertex = vertices[i];
                float dist = Dist(vertex.Item1, vertex.Item2, probeX, probeY);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    bestNode = i + 1;
                }
            }
            // bestNode stays 0 only when no distance fell below float.MaxValue, for example when
            // all are NaN.
            if (bestNode < 2)
            {
                return false;
            }
            // With trustSelection, any distance is accepted.
            float tolerance = Math.Max(hitTolerance, ResolveVertexPickTolerance(shape));
            if (!trustSelection && bestDist > tolerance)
            {
                return false;
            }
            breakNodeIndex = bestNode;
            return true;
        }

        /// <summary>
        /// Picks the corner nearest the probe. It tracks the second-best distance so near-ties
        /// within 0.75 are settled by position rather than by list order.
        /// </summary>
        private static bool TryResolveClosedOutlineBreakCorner(Microsoft.Office.Interop.PowerPoint.Shape shape, float probeX, float probeY, float hitTolerance, bool trustSelection, out int cornerIndex)
        {
            cornerIndex = 0;
            List<ValueTuple<float, float>> corners;
            if (!IsClosedOutlineBreakLeaf(shape) || !ShapeCurvePathSampler.TryReadOutlineCornerLoop(shape, out corners) || corners == null || corners.Count < 3)
            {
                return false;
            }
            float bestDist = float.MaxValue;
            float secondDist = float.MaxValue;
            int bestIndex = 0;
            for (int i = 0; i < corners.Count; i++)
            {
                float dist = Dist(corners[i].Item1, corners[i].Item2, probeX, probeY);
                if (dist < bestDist)
                {
                    secondDist = bestDist;
                    bestDist = dist;
                    bestIndex = i;
                }
                else if (dist < secondDist)
                {
                    secondDist = dist;
                }
            }
            // For a square with corners (0,0), (100,0), (100,100) and (0,100) and a probe at its
            // centre, all four corners are 70.71 away. The tie rule then picks the top-left
            // corner, (0,0).
            if (Math.Abs(bestDist - secondDist) <= 0.75f)
            {
                bestIndex = ResolveTiedCornerIndex(corners, probeX, probeY, bestDist);
            }
            float tolerance = Math.Max(hitTolerance, ResolveVertexPickTolerance(shape));
            // The limit is at least 55% of the larger side, for example 110 for a 200×100
            // rectangle, so a probe inside the shape can still reach a corner.
            tolerance = Math.Max(tolerance, Math.Max(shape.Width, shape.Height) * 0.55f);
            if (!trustSelection && bestDist > tolerance)
            {
                return false;
            }
            cornerIndex = bestIndex;
            return true;
        }

        /// <summary>
        /// Among corners whose distance is within 0.75 of targetDist, returns the one with the
        /// smallest Y, then the smallest X, each compared with 0.01 slack. Index 0 is returned if
        /// no corner qualifies.
        /// </summary>
        private static int ResolveTiedCornerIndex(IReadOnlyList<ValueTuple<float, float>> corners, float probeX, float probeY, float targetDist)
        {
            int result = 0;
            float bestY = float.MaxValue;
            float bestX = float.MaxValue;
            for (int i = 0; i < corners.Count; i++)
            {
                ValueTuple<float, float> corner = corners[i];
                if (!(Math.Abs(Dist(corner.Item1, corner.Item2, probeX, probeY) - targetDist) > 0.75f) && (corner.Item2 < bestY - 0.01f || (Math.Abs(corner.Item2 - bestY) <= 0.01f && corner.Item1 < bestX - 0.01f)))
                {
                    result = i;
                    bestY = corner.Item2;
                    bestX = corner.Item1;
                }
            }
            return result;
        }

        /// <summary>开放折线类线条：在每个内部顶点处拆成多段独立圆棍。</summary>
        private static int BreakAllOpenPolylineSegments(Microsoft.Office.Interop.PowerPoint.Slide slide, Microsoft.Office.Interop.PowerPoint.Shape source, IReadOnlyList<ValueTuple<float, float>> nodes)
        {
            // Each consecutive pair of nodes becomes its own rod, so n nodes give n − 1 pieces at
            // consecutive z-order positions starting from the source's. If any piece fails, the
            // pieces already made are deleted and the source stays in place.
            if (nodes == null || nodes.Count < 3)
            {
                throw new InvalidOperationException("开放折线至少需要 3 个顶点才能全部断开。");
            }
            int zOrder = ShapeEx.TryReadZOrderPosition(source);
            List<Microsoft.Office.Interop.PowerPoint.Shape> pieces = new List<Microsoft.Office.Interop.PowerPoint.Shape>(nodes.Count - 1);
            for (int i = 0; i < nodes.Count - 1; i++)
            {
                List<ValueTuple<float, float>> segment = new List<ValueTuple<float, float>> { nodes[i], nodes[i + 1] };
                Microsoft.Office.Interop.PowerPoint.Shape piece = CreateOutlineRodFromPath(slide, source, segment);
                if (piece == null)
                {
                    foreach (Microsoft.Office.Interop.PowerPoint.Shape item in pieces)
                    {
                        ShapeEx.TryDeleteShape(item);
                    }
                    throw new InvalidOperationException("无法生成断开后的开放折线段。");
                }
                ShapeEx.TryMatchZOrder(piece, zOrder + i);
                pieces.Add(piece);
            }
            // The source is removed only after every segment exists.
            ShapeEx.TryDeleteShape(source);
            return pieces.Count;
        }

        /// <summary>
        /// Rebuilds a closed outline as one rod per edge, walking the simplified corner loop from
        /// the start corner. The source is deleted only after every edge exists, and a failure
        /// deletes the edges already created.
        /// </summary>
        private static int CreateEdgeRodsFromClosedOutline(Microsoft.Office.Interop.PowerPoint.Slide slide, Microsoft.Office.Interop.PowerPoint.Shape source, int startCornerIndex)
        {
            if (!ShapeCurvePathSampler.TryReadOutlineCornerLoop(source, out var corners) || corners == null || corners.Count < 3 || (corners = ShapeCurvePathSampler.SimplifyCollinearVertices(corners, true, 1.5f)) == null || corners.Count < 3)
            {
                throw new InvalidOperationException("无法读取闭合轮廓拐角。");
            }
            int count = corners.Count;
            // Normalises the start index into range, including negative values: with 4 corners, -1
            // becomes 3 and 6 becomes 2.
            startCornerIndex = (startCornerIndex % count + count) % count;
            int zOrder = ShapeEx.TryReadZOrderPosition(source);
            List<Microsoft.Office.Interop.PowerPoint.Shape> pieces = new List<Microsoft.Office.Interop.PowerPoint.Shape>(count);
            for (int i = 0; i < count; i++)
            {
                // Each edge runs from a corner to the next, wrapping at the end. With 4 corners
                // and start 2, the edges are 2→3, 3→0, 0→1 and 1→2, so the last edge closes the
                // loop.
                ValueTuple<float, float> edgeStart = corners[(startCornerIndex + i) % count];
                ValueTuple<float, float> edgeEnd = corners[(startCornerIndex + i + 1) % count];
                List<ValueTuple<float, float>> edge = new List<ValueTuple<float, float>> { edgeStart, edgeEnd };
                Microsoft.Office.Interop.PowerPoint.Shape piece = CreateOutlineRodFromPath(slide, source, edge);
                if (piece == null)
                {
                    foreach (Microsoft.Office.Interop.PowerPoint.Shape item in pieces)
                    {
                        ShapeEx.TryDeleteShape(item);
                    }
                    throw new InvalidOperationException("无法生成断开后的轮廓线条。");
                }
                ShapeEx.TryMatchZOrder(piece, zOrder + i);
                pieces.Add(piece);
            }
            ShapeEx.TryDeleteShape(source);
            return pieces.Count;
        }

        /// <summary>
        /// Builds an open polyline from the given points and styles it after the template. Returns
        /// null for fewer than two points or when creation fails, and callers handle any cleanup.
        /// </summary>
        private static Microsoft.Office.Interop.PowerPoint.Shape CreateOutlineRodFromPath(Microsoft.Office.Interop.PowerPoint.Slide slide, Microsoft.Office.Interop.PowerPoint.Shape template, IReadOnlyList<ValueTuple<float, float>> path)
        {
            if (slide == null || template == null || path == null || path.Count < 2)
            {
                return null;
            }
            Microsoft.Office.Interop.PowerPoint.Shape shape = ShapeCurvePathSampler.TryCreateOpenPolylineFreeform(slide, path);
            if (shape == null)
            {
                return null;
            }
            ApplyTemplateOutlineStyle(shape, template);
            if (Shape3DSelectionHelper.TryIsThreeDVisible(template))
            {
                // The diameter comes from the new shape's weight, which ApplyTemplateOutlineStyle
                // has just set, floored at 8.
                float diameter = Math.Max(ReadLineWeight(shape), 8f);
                ShapeEx.ApplyLineRod(shape, diameter, ShapeCurvePathSampler.ComputePolylineLength(path), 0.0, 45.0, 0.45, true, true);
            }
            return shape;
        }

        private static void ApplyTemplateOutlineStyle(Microsoft.Office.Interop.PowerPoint.Shape created, Microsoft.Office.Interop.PowerPoint.Shape template)
        {
            // The colour comes from the template's line, or from its fill when the line RGB read
            // is 0.
            int rgb = ShapeEx.TryReadLineRgb(template);
            if (rgb == 0)
            {
                rgb = ShapeEx.TryReadFillRgb(template);
            }
            float weight = ReadLineWeight(template);
            // ReadLineWeight never returns less than 0.8, so this triggers for a read weight from
            // 0.8 up to 0.85, which covers any thinner real line. The replacement is 6% of the
            // smaller side, at least 1.25; for example, a 100×50 shape gives 3.
            if (weight < 0.85f)
            {
                weight = Math.Max(1.25f, Math.Min(template.Width, template.Height) * 0.06f);
            }
            ApplyLineStyle(created, rgb, weight);
        }

        /// <summary>
        /// Distance allowed between the probe and a vertex, never less than 28. In 3D it is max(28,
        /// 0.55w+36, 18% of the larger side), so weight 20 in a 400-wide rod gives 72. In 2D it is
        /// max(28, 2.5w+12), so weight 4 gives 28 and weight 10 gives 37.
        /// </summary>
        private static float ResolveVertexPickTolerance(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            float weight = ReadLineWeight(shape);
            bool threeD = Shape3DSelectionHelper.TryIsThreeDVisible(shape);
            float tolerance = 28f;
            if (threeD)
            {
                tolerance = Math.Max(tolerance, weight * 0.55f + 36f);
                tolerance = Math.Max(tolerance, Math.Max(shape.Width, shape.Height) * 0.18f);
            }
            else
            {
                tolerance = Math.Max(tolerance, weight * 2.5f + 12f);
            }
            return tolerance;
        }

        /// <summary>
        /// Scans tag names by 1-based index; any failure while reading tags counts as not a marker.
        /// </summary>
        private static bool IsScissorMarker(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            if (shape == null)
            {
                return false;
            }
            try
            {
                for (int i = 1; i <= shape.Tags.Count; i++)
                {
                    if (string.Equals(shape.Tags.Name(i), ScissorMarkerTag, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Keeps cut points away from line ends: 1.2% of the length, clamped to [1.5, 16]. For
        /// example, length 100 gives 1.5, 500 gives 6 and 2000 gives 16.
        /// </summary>
        private static float ResolveEndpointMargin(float totalLength)
        {
            return Math.Max(1.5f, Math.Min(16f, totalLength * 0.012f));
        }

        /// <summary>
        /// Pulls (mx, my) onto the segment, then inside the end margins by clamping t to
        /// [margin/length, 1 − margin/length]. A 3.4-point segment has margin 1.5 and needs more
        /// than 3.5, so it fails.
        /// </summary>
        private static bool TryClampStraightCut(float x1, float y1, float x2, float y2, ref float mx, ref float my)
        {
            float length = Dist(x1, y1, x2, y2);
            float margin = ResolveEndpointMargin(length);
            if (length <= margin * 2f + 0.5f)
            {
                return false;
            }
            ProjectOntoSegment(x1, y1, x2, y2, mx, my, out mx, out my);
            float dx = x2 - x1;
            float dy = y2 - y1;
            float lengthSquared = dx * dx + dy * dy;
            // Guards the division below against a degenerate segment.
            if (lengthSquared < 0.0001f)
            {
                return false;
            }
            float t = ((mx - x1) * dx + (my - y1) * dy) / lengthSquared;
            t = Math.Max(margin / length, Math.Min(1f - margin / length, t));
            mx = x1 + dx * t;
            my = y1 + dy * t;
            return true;
        }

        /// <summary>
        /// Allowed probe distance for picking and cutting: base 120 for BruteForceNearest, 96
        /// otherwise. In 3D it is also at least 1.05w+48 and 62% of the larger side, so weight 12
        /// and width 300 give 186. In 2D it is at least 2.5w+20, which exceeds 96 only above weight
        /// 30.4.
        /// </summary>
        private static float ResolveHitTolerance(Microsoft.Office.Interop.PowerPoint.Shape shape, LineScissorMode mode)
        {
            float weight = ReadLineWeight(shape);
            bool threeD = Shape3DSelectionHelper.TryIsThreeDVisible(shape);
            float tolerance = ((mode == LineScissorMode.BruteForceNearest) ? 120f : 96f);
            if (threeD)
            {
                float halfWeight = weight * 0.5f;
                float rodReach = weight * 0.55f;
                tolerance = Math.Max(tolerance, halfWeight + rodReach + 48f);
                tolerance = Math.Max(tolerance, Math.Max(shape.Width, shape.Height) * 0.62f);
            }
            else
            {
                tolerance = Math.Max(tolerance, weight * 2.5f + 20f);
            }
            return tolerance;
        }

        /// <summary>
        /// The result is the nearest of evenly spaced samples, not the exact projection.
        /// BruteForceNearest uses 48 intervals and other modes 24, and the sample distance is
        /// discarded.
        /// </summary>
        private static void ResolveCutOnSegment(float x1, float y1, float x2, float y2, float cutX, float cutY, LineScissorMode mode, out float px, out float py)
        {
            float dist;
            if (mode == LineScissorMode.BruteForceNearest)
            {
                SampleNearestOnSegment(x1, y1, x2, y2, cutX, cutY, out px, out py, out dist, 48);
            }
            else
            {
                SampleNearestOnSegment(x1, y1, x2, y2, cutX, cutY, out px, out py, out dist, 24);
            }
        }

        /// <summary>
        /// Foot of the perpendicular from (mx, my), with t clamped to [0, 1] so probes beyond an
        /// end snap to that end. A segment shorter than 0.01 returns A.
        /// </summary>
        private static void ProjectOntoSegment(float ax, float ay, float bx, float by, float mx, float my, out float px, out float py)
        {
            float dx = bx - ax;
            float dy = by - ay;
            float lengthSquared = dx * dx + dy * dy;
            if (lengthSquared < 0.0001f)
            {
                px = ax;
                py = ay;
                return;
            }
            float t = ((mx - ax) * dx + (my - ay) * dy) / lengthSquared;
            t = Math.Max(0f, Math.Min(1f, t));
            px = ax + dx * t;
            py = ay + dy * t;
        }

        /// <summary>
        /// Checks steps + 1 points from A to B inclusive, with at least 8 intervals. The first
        /// sample at the smallest distance wins, and A is the fallback.
        /// </summary>
        private static void SampleNearestOnSegment(float ax, float ay, float bx, float by, float mx, float my, out float px, out float py, out float dist, int steps = 16)
        {
            px = ax;
            py = ay;
            dist = float.MaxValue;
            steps = Math.Max(8, steps);
            for (int i = 0; i <= steps; i++)
            {
                float t = (float)i / steps;
                float sx = ax + (bx - ax) * t;
                float sy = ay + (by - ay) * t;
                float sampleDist = Dist(sx, sy, mx, my);
                if (sampleDist < dist)
                {
                    dist = sampleDist;
                    px = sx;
                    py = sy;
                }
            }
        }

        /// <summary>
        /// Only type codes 9 and 24 are read as lines. Any other code, or any exception, returns
        /// false with all endpoints zero.
        /// </summary>
        private static bool TryGetLineEndpoints(Microsoft.Office.Interop.PowerPoint.Shape shape, out float x1, out float y1, out float x2, out float y2)
        {
            x1 = (y1 = (x2 = (y2 = 0f)));
            if (shape == null)
            {
                return false;
            }
            try
            {
                switch ((int)((dynamic)shape).Type)
                {
                    case 9:
                    case 24:
                        return ShapeCurvePathSampler.TryGetLineSlideEndpoints(shape, out x1, out y1, out x2, out y2);
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// dist stays float.MaxValue if neither geometry can be read; for curves it is whatever
        /// TryProjectProbe reports.
        /// </summary>
        private static bool TryDistanceProbeToTargetPath(Microsoft.Office.Interop.PowerPoint.Shape target, float probeX, float probeY, out float dist)
        {
            dist = float.MaxValue;
            if (TryGetStraightCutEndpoints(target, out var x1, out var y1, out var x2, out var y2))
            {
                ProjectOntoSegment(x1, y1, x2, y2, probeX, probeY, out var px, out var py);
                dist = Dist(px, py, probeX, probeY);
                return true;
            }
            if (OpenPathEditGeometry.TryReadOpenPath(target, out var controlVertices))
            {
                int segmentIndex;
                float px2;
                float py2;
                return OpenPathEditGeometry.TryProjectProbe(controlVertices, probeX, probeY, out segmentIndex, out px2, out py2, out dist);
            }
            return false;
        }

        /// <summary>
        /// Real lines are preferred. Otherwise an open path counts as straight when
        /// IsEffectivelyStraightPolyline accepts it, and its first and last points become the
        /// endpoints.
        /// </summary>
        private static bool TryGetStraightCutEndpoints(Microsoft.Office.Interop.PowerPoint.Shape shape, out float x1, out float y1, out float x2, out float y2)
        {
            if (TryGetLineEndpoints(shape, out x1, out y1, out x2, out y2))
            {
                return true;
            }
            x1 = (y1 = (x2 = (y2 = 0f)));
            if (!OpenPathEditGeometry.TryReadOpenPath(shape, out var controlVertices) || controlVertices == null || controlVertices.Count < 2)
            {
                return false;
            }
            return IsEffectivelyStraightPolyline(controlVertices, out x1, out y1, out x2, out y2);
        }

        /// <summary>
        /// Treats the path as the segment between its first and last points. It fails if those are
        /// under 0.35 apart and passes at once for two points. Otherwise every interior point must
        /// lie within max(0.85, 1.2% of the length) of that segment, so a 200-long path allows 2.4
        /// of deviation.
        /// </summary>
        internal static bool IsEffectivelyStraightPolyline(IReadOnlyList<ValueTuple<float, float>> path, out float x1, out float y1, out float x2, out float y2)
        {
            x1 = (y1 = (x2 = (y2 = 0f)));
            if (path == null || path.Count < 2)
            {
                return false;
            }
            x1 = path[0].Item1;
            y1 = path[0].Item2;
            x2 = path[path.Count - 1].Item1;
            y2 = path[path.Count - 1].Item2;
            float length = Dist(x1, y1, x2, y2);
            if (length < 0.35f)
            {
                return false;
            }
            if (path.Count == 2)
            {
                return true;
            }
            float tolerance = Math.Max(0.85f, length * 0.012f);
            for (int i = 1; i < path.Count - 1; i++)
            {
                ProjectOntoSegment(x1, y1, x2, y2, path[i].Item1, path[i].Item2, out var px, out var py);
                if (Dist(px, py, path[i].Item1, path[i].Item2) > tolerance)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Weights below 0.8 are read as 0.8, and any failure reading the weight gives 1.5.
        /// </summary>
        private static float ReadLineWeight(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            try
            {
                return Math.Max(0.8f, (float)((dynamic)shape).Line.Weight);
            }
            catch
            {
                return 1.5f;
            }
        }

        private static void ApplyLineStyle(Microsoft.Office.Interop.PowerPoint.Shape shape, int rgb, float weight)
        {
            // Line.Visible is set to -1, msoTrue, so the outline shows. An exception stops the
            // remaining assignments silently, so a shape can be left partly styled.
            try
            {
                ((dynamic)shape).Line.Visible = -1;
                ((dynamic)shape).Line.Weight = weight;
                ((dynamic)shape).Line.ForeColor.RGB = rgb;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Euclidean distance in slide points.
        /// </summary>
        private static float Dist(float x1, float y1, float x2, float y2)
        {
            float dx = x2 - x1;
            float dy = y2 - y1;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Each message other than the empty one for None starts with a newline so it can be
        /// appended directly; unlisted stages are shown by their enum name.
        /// </summary>
        private static string DescribeSplitFailureStage(LineScissorSplitStage stage)
        {
            switch (stage)
            {
                case LineScissorSplitStage.None:
                    return string.Empty;
                case LineScissorSplitStage.BuildSlideSegments:
                    return "\n阶段：无法读取 Shape.Vertices（该曲线不支持此切割方式）。";
                case LineScissorSplitStage.RefineCutOnBezier:
                    return "\n阶段：切点无法吸附到贝塞尔段。";
                case LineScissorSplitStage.LocateCutOnSegments:
                    return "\n阶段：切点无法定位到段列表。";
                case LineScissorSplitStage.SplitSegmentsAtCut:
                    return "\n阶段：切点太靠近端点或已有节点，请移开十字再试。";
                case LineScissorSplitStage.CreateHeadFreeform:
                case LineScissorSplitStage.CreateTailFreeform:
                    return "\n阶段：BuildFreeform 重建失败（段几何无效）。";
                case LineScissorSplitStage.SplitAtExistingNode:
                    return "\n阶段：已有节点拆段失败（复制/删节点）。";
                case LineScissorSplitStage.DuplicateInsertNode:
                    return "\n阶段：原生 Insert 切分失败（请移开十字到段中间再试；若仍失败请反馈曲线类型）。";
                case LineScissorSplitStage.VerticesPath:
                    return "\n阶段：Vertices 贝塞尔切分失败。";
                case LineScissorSplitStage.ReadOpenPath:
                    return "\n阶段：无法读取曲线路径。";
                case LineScissorSplitStage.ProjectProbe:
                    return "\n阶段：十字无法投影到路径。";
                default:
                    return "\n阶段：" + stage.ToString() + "。";
            }
        }
    }
}
