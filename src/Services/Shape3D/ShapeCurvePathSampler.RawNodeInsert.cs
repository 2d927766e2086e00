/*
 * Computes where a new node goes on one segment of a freeform shape and inserts it through the
 * late-bound Nodes.Insert call. The insert point starts in slide coordinates and is projected onto
 * the segment in slide space to get a parameter t. That t is then applied to the segment in raw
 * node space, splitting the cubic or interpolating the line. The cubic for a segment is rebuilt
 * from stored handles, a mirrored smooth handle, Catmull-Rom from the neighbouring anchors, or
 * chord thirds. Insertion tries a control-point Curve call first, then walks coordinate-mode,
 * segment-type and editing-type combinations until one call does not throw.
 */
using System;
using System.Collections.Generic;
using DrawingPoint = System.Drawing.Point;
using Microsoft.CSharp.RuntimeBinder;
using PpShape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 在自由曲线（freeform）修改后重采样折线，并可在折线上插入顶点。
    /// </summary>
    internal static partial class ShapeCurvePathSampler
    {
        /// <summary>
        /// 在 raw 节点坐标空间中为第 nodeSegIndex 段构造 Curve 插入参数：
        /// 曲线段按 t 做 de Casteljau 拆分，直线段只按 t 线性插值出锚点。
        /// </summary>
        private static bool TryBuildCurveInsertLocalArgsInRawPointsSpace(
            PpShape shape,
            int nodeSegIndex,
            float segmentT,
            out float x1, out float y1,
            out float x2, out float y2,
            out float x3, out float y3)
        {
            x1 = y1 = x2 = y2 = x3 = y3 = 0f;
            List<ParsedFreeformNode> nodes;
            // A segment runs from node i to node i+1, so the valid indices are 0 to Count-2. With
            // 4 nodes, segments 0, 1 and 2 exist, and index 3 returns false.
            if (!TryCollectFreeformSegmentNodes(shape, out nodes) || nodeSegIndex < 0 || nodeSegIndex >= nodes.Count - 1)
                return false;

            ParsedFreeformNode startNode = nodes[nodeSegIndex];
            ParsedFreeformNode endNode = nodes[nodeSegIndex + 1];
            // The neighbouring anchors only feed the Catmull-Rom fallback. They are null at the
            // path ends, where that fallback reuses the segment's own endpoint.
            ParsedFreeformNode beforeNode = nodeSegIndex > 0 ? nodes[nodeSegIndex - 1] : null;
            ParsedFreeformNode afterNode = nodeSegIndex + 2 < nodes.Count ? nodes[nodeSegIndex + 2] : null;

            // For a line segment only the anchor x3,y3 is produced and x1..y2 stay 0. With start
            // (0,0), end (10,20) and t 0.25, the anchor is (2.5,5).
            if (!ShouldInterpolateAsCurve(startNode, endNode))
            {
                (float, float) start = startNode.AnchorLocal;
                (float, float) end = endNode.AnchorLocal;
                x3 = start.Item1 + (end.Item1 - start.Item1) * segmentT;
                y3 = start.Item2 + (end.Item2 - start.Item2) * segmentT;
                return true;
            }

            (float, float) p0, p1, p2, p3;
            ResolveRawCubicControls(startNode, endNode, beforeNode, afterNode, out p0, out p1, out p2, out p3);

            (float, float) leftCtrl1, leftCtrl2, splitPoint, rightCtrl1, rightCtrl2;
            // The left half's two handles become the inserted curve node's controls, and the split
            // point becomes its anchor. The right-half controls are not used.
            SubdivideCubicBezier(p0, p1, p2, p3, segmentT, out leftCtrl1, out leftCtrl2, out splitPoint, out rightCtrl1, out rightCtrl2);
            x1 = leftCtrl1.Item1;
            y1 = leftCtrl1.Item2;
            x2 = leftCtrl2.Item1;
            y2 = leftCtrl2.Item2;
            x3 = splitPoint.Item1;
            y3 = splitPoint.Item2;
            return true;
        }

        /// <summary>以 Curve 段类型（六参数）插入节点；失败返回 false。</summary>
        private static bool TryInsertCurveNodeSixParam(
            PpShape shape, int insertIndex, int editingType,
            float x1, float y1, float x2, float y2, float x3, float y3)
        {
            try
            {
                // Nodes.Insert is reached through dynamic dispatch, so a missing member or a COM
                // failure surfaces as an exception and becomes false.
                dynamic dsCurve = shape;
                // 1 = Curve
                dsCurve.Nodes.Insert(insertIndex, 1, editingType, x1, y1, x2, y2, x3, y3);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>以 Line 段类型插入单个锚点；失败返回 false。</summary>
        private static bool TryInsertLineNodeLocal(
            PpShape shape, int insertIndex, int editingType, float localX, float localY)
        {
            try
            {
                // The Line form of Insert takes a single anchor and no control points.
                dynamic dsLine = shape;
                // 0 = Line
                dsLine.Nodes.Insert(insertIndex, 0, editingType, localX, localY);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 幻灯片坐标 → 节点局部坐标（检测不到时用 LocalTransform），再在 raw 空间构造 Curve 插入参数。
        /// </summary>
        private static bool TryBuildCurveInsertLocalArgsFromSlideInRawSpace(
            PpShape shape,
            int nodeSegIndex,
            float slideInsertX,
            float slideInsertY,
            out float x1, out float y1,
            out float x2, out float y2,
            out float x3, out float y3)
        {
            x1 = y1 = x2 = y2 = x3 = y3 = 0f;
            FreeformNodeCoordMode mode;
            // When no coordinate mode can be detected, LocalTransform is assumed, so a conversion
            // is always produced.
            if (!TryResolveBestFreeformNodeCoordMode(shape, out mode))
                mode = FreeformNodeCoordMode.LocalTransform;

            float localX, localY;
            // The slide point is converted into node-local coordinates, and the curve arguments
            // are then built from that local point rather than from a t.
            SlideToNodeLocalForMode(shape, slideInsertX, slideInsertY, mode, out localX, out localY);
            return TryBuildCurveInsertLocalArgsFromRaw(shape, nodeSegIndex, localX, localY,
                out x1, out y1, out x2, out y2, out x3, out y3);
        }

        /// <summary>
        /// 把幻灯片上的插入点投影到第 nodeSegIndex 段，求出参数 t（限制在 0.001~0.999），
        /// 再在 raw 节点坐标空间中给出该处的插入坐标。
        /// </summary>
        internal static bool TryBuildNativeNodeInsertCoords(
            PpShape shape,
            int nodeSegIndex,
            float slideInsertX,
            float slideInsertY,
            out float rawX,
            out float rawY)
        {
            rawX = rawY = 0f;
            // If EnsureOpenPathLeaf returns null, the shape passed in is kept. The null check
            // below still rejects a null input shape.
            shape = EnsureOpenPathLeaf(shape) ?? shape;
            List<ParsedFreeformNode> nodes;
            if (shape == null || !TryCollectFreeformSegmentNodes(shape, out nodes) || nodes == null
                || nodeSegIndex < 0 || nodeSegIndex >= nodes.Count - 1)
                return false;

            ParsedFreeformNode startNode = nodes[nodeSegIndex];
            ParsedFreeformNode endNode = nodes[nodeSegIndex + 1];

            FreeformNodeCoordMode mode;
            // This overload reuses the already collected nodes when choosing the mode, and falls
            // back to LocalTransform like the other callers.
            if (!TryResolveBestFreeformNodeCoordMode(shape, nodes, out mode))
                mode = FreeformNodeCoordMode.LocalTransform;

            (float, float) startSlide = ConvertNodeLocal(shape, startNode.AnchorLocal.Item1, startNode.AnchorLocal.Item2, mode);
            (float, float) endSlide = ConvertNodeLocal(shape, endNode.AnchorLocal.Item1, endNode.AnchorLocal.Item2, mode);

            (float, float)? beforeSlide = null;
            if (nodeSegIndex > 0)
                beforeSlide = ConvertNodeLocal(shape, nodes[nodeSegIndex - 1].AnchorLocal.Item1, nodes[nodeSegIndex - 1].AnchorLocal.Item2, mode);

            (float, float)? afterSlide = null;
            if (nodeSegIndex + 2 < nodes.Count)
                afterSlide = ConvertNodeLocal(shape, nodes[nodeSegIndex + 2].AnchorLocal.Item1, nodes[nodeSegIndex + 2].AnchorLocal.Item2, mode);

            float t;
            float projX, projY, distance;
            // The projection happens in slide space because the insert point is given in slide
            // coordinates. The segment's anchors and, for curves, its controls are therefore
            // converted with the chosen mode first.
            if (ShouldInterpolateAsCurve(startNode, endNode))
            {
                (float, float) ctrl1, ctrl2;
                ResolveCubicControls(shape, startNode, endNode, mode, startSlide, endSlide, beforeSlide, afterSlide, out ctrl1, out ctrl2);
                ProjectOntoCubicBezierWithT(startSlide, ctrl1, ctrl2, endSlide, slideInsertX, slideInsertY,
                    out projX, out projY, out distance, out t);
            }
            else
            {
                ProjectOntoLineSegment(startSlide, endSlide, slideInsertX, slideInsertY, out projX, out projY, out distance);
                // For a line, the projected point is turned back into its fraction along the
                // segment so both branches yield a t.
                t = ParamOnLineSegment(startSlide, endSlide, projX, projY);
            }

            // The clamp keeps t strictly inside the segment, so the new node never lands exactly
            // on an existing anchor. A t of 1.2 becomes 0.999, and -0.3 becomes 0.001.
            t = Math.Max(0.001f, Math.Min(0.999f, t));

            // The same t is reused in raw node space. The returned coordinates are raw-space
            // values, not the slide-space projection.
            if (ShouldInterpolateAsCurve(startNode, endNode))
            {
                ParsedFreeformNode beforeNode = nodeSegIndex > 0 ? nodes[nodeSegIndex - 1] : null;
                ParsedFreeformNode afterNode = nodeSegIndex + 2 < nodes.Count ? nodes[nodeSegIndex + 2] : null;
                (float, float) p0, p1, p2, p3;
                ResolveRawCubicControls(startNode, endNode, beforeNode, afterNode, out p0, out p1, out p2, out p3);

                (float, float) leftCtrl1, leftCtrl2, splitPoint, rightCtrl1, rightCtrl2;
                SubdivideCubicBezier(p0, p1, p2, p3, t, out leftCtrl1, out leftCtrl2, out splitPoint, out rightCtrl1, out rightCtrl2);
                rawX = splitPoint.Item1;
                rawY = splitPoint.Item2;
            }
            else
            {
                rawX = startNode.AnchorLocal.Item1 + t * (endNode.AnchorLocal.Item1 - startNode.AnchorLocal.Item1);
                rawY = startNode.AnchorLocal.Item2 + t * (endNode.AnchorLocal.Item2 - startNode.AnchorLocal.Item2);
            }
            return true;
        }

        private static void ResolveRawCubicControls(
            ParsedFreeformNode prev,
            ParsedFreeformNode curr,
            out (float, float) p0,
            out (float, float) p1,
            out (float, float) p2,
            out (float, float) p3)
        {
            // With no neighbours passed, the Catmull-Rom branch substitutes the segment endpoints
            // for the missing before and after anchors.
            ResolveRawCubicControls(prev, curr, null, null, out p0, out p1, out p2, out p3);
        }

        /// <summary>
        /// 在 raw 节点空间求 prev→curr 段的三次 Bézier 四个控制点。
        /// 缺失的控制点按：对称前一控制柄（Smooth）→ Catmull-Rom（需插值为曲线时）→ 三等分点 依次补齐。
        /// </summary>
        private static void ResolveRawCubicControls(
            ParsedFreeformNode prev,
            ParsedFreeformNode curr,
            ParsedFreeformNode before,
            ParsedFreeformNode after,
            out (float, float) p0,
            out (float, float) p1,
            out (float, float) p2,
            out (float, float) p3)
        {
            p0 = prev.AnchorLocal;
            p3 = curr.AnchorLocal;

            // When both handles are stored, they are used as given, after OrderBezierControls
            // decides which belongs next to p0 and which next to p3.
            if (curr.SegControl1Local.HasValue && curr.SegControl2Local.HasValue)
            {
                OrderBezierControls(p0, p3, curr.SegControl1Local.Value, curr.SegControl2Local.Value, out p1, out p2);
                return;
            }

            if (curr.SegControl2Local.HasValue)
            {
                p2 = curr.SegControl2Local.Value;
                // A smooth previous node keeps its tangent continuous by mirroring its second
                // handle through p0. With p0 (5,5) and that handle (3,4), p1 is (7,6).
                if (IsSmoothEditing(prev.EditingType) && prev.SegControl2Local.HasValue)
                {
                    (float, float) prevCtrl = prev.SegControl2Local.Value;
                    p1 = (2f * p0.Item1 - prevCtrl.Item1, 2f * p0.Item2 - prevCtrl.Item2);
                    return;
                }
                // Without a usable mirror, p1 sits one third along the chord. With p0 (0,0) and p3
                // (9,3), p1 is (3,1).
                p1 = (p0.Item1 + (p3.Item1 - p0.Item1) / 3f, p0.Item2 + (p3.Item2 - p0.Item2) / 3f);
                return;
            }

            if (curr.SegControl1Local.HasValue)
            {
                p1 = curr.SegControl1Local.Value;
                // With only the first handle known, p2 falls back to two thirds of the chord from
                // p0; p0 (1,1) and p3 (10,10) give p2 (7,7).
                p2 = (p3.Item1 - (p3.Item1 - p0.Item1) / 3f, p3.Item2 - (p3.Item2 - p0.Item2) / 3f);
                return;
            }

            // Neither handle is stored here, but the previous node is smooth, so p1 is mirrored
            // and p2 takes the two-thirds chord point.
            if (IsSmoothEditing(prev.EditingType) && prev.SegControl2Local.HasValue)
            {
                (float, float) prevCtrl = prev.SegControl2Local.Value;
                p1 = (2f * p0.Item1 - prevCtrl.Item1, 2f * p0.Item2 - prevCtrl.Item2);
                p2 = (p3.Item1 - (p3.Item1 - p0.Item1) / 3f, p3.Item2 - (p3.Item2 - p0.Item2) / 3f);
                return;
            }

            // Only segments that ShouldInterpolateAsCurve accepts get Catmull-Rom handles derived
            // from the anchors on either side.
            if (ShouldInterpolateAsCurve(prev, curr))
            {
                (float, float) beforeAnchor = before != null ? before.AnchorLocal : p0;
                (float, float) afterAnchor = after != null ? after.AnchorLocal : p3;
                CatmullRomSegmentToBezier(beforeAnchor, p0, p3, afterAnchor, out p1, out p2);
                return;
            }

            // Placing the handles at the chord thirds makes the cubic trace the straight line
            // between its anchors. With p0 (0,0) and p3 (9,3), p1 is (3,1) and p2 is (6,2).
            p1 = (p0.Item1 + (p3.Item1 - p0.Item1) / 3f, p0.Item2 + (p3.Item2 - p0.Item2) / 3f);
            p2 = (p3.Item1 - (p3.Item1 - p0.Item1) / 3f, p3.Item2 - (p3.Item2 - p0.Item2) / 3f);
        }

        /// <summary>
        /// 自由曲线插入顶点：
        /// Curve 段先尝试带控制点的六参数插入；失败则按坐标空间候选（检测到的最优模式优先，
        /// 其余枚举值补充）逐个换算局部坐标后再插入。
        /// </summary>
        private static bool TryInsertFreeformNodeWithCoordCandidates(
            PpShape shape,
            int insertIndex,
            int nodeSegIndex,
            int segmentType,
            int editingType,
            float slideInsertX,
            float slideInsertY)
        {
            float xC1, yC1, xC2, yC2, xC3, yC3;
            // 1 = Curve
            if (segmentType == 1 &&
                TryBuildCurveInsertLocalArgs(shape, nodeSegIndex, slideInsertX, slideInsertY,
                    out xC1, out yC1, out xC2, out yC2, out xC3, out yC3))
            {
                // A failed control-point insert is swallowed, so execution falls through to the
                // coordinate-candidate attempts below, which also serve line segments.
                try
                {
                    dynamic dsCurve = shape;
                    dsCurve.Nodes.Insert(insertIndex, segmentType, editingType, xC1, yC1, xC2, yC2, xC3, yC3);
                    return true;
                }
                catch
                {
                }
            }

            // ── 坐标候选：从 shape 检测当前最优 + 枚举补充
            var candidates = new List<FreeformNodeCoordMode>();
            FreeformNodeCoordMode detectedMode;
            // The detected mode is tried first. The remaining enum values follow in declaration
            // order, and each mode appears once; if detection fails, the list is just the enum
            // order.
            if (TryResolveBestFreeformNodeCoordMode(shape, out detectedMode))
                candidates.Add(detectedMode);
            foreach (FreeformNodeCoordMode modeValue in Enum.GetValues(typeof(FreeformNodeCoordMode)))
            {
                if (!candidates.Contains(modeValue))
                    candidates.Add(modeValue);
            }

            foreach (FreeformNodeCoordMode mode in candidates)
            {
                float lx, ly;
                SlideToNodeLocalForMode(shape, slideInsertX, slideInsertY, mode, out lx, out ly);

                // The first combination whose insert call succeeds ends the search. False means
                // every mode failed.
                if (TryInsertFreeformNodeLocal(shape, insertIndex, nodeSegIndex, segmentType, editingType, lx, ly))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// 单坐标空间插入：段类型 × 编辑类型组合逐一尝试。
        /// Curve 段 → 段类型序列 (1, 0)，编辑类型序列 (editingType, 2, 0)。
        /// Line 段 → 段类型序列 (0, 1)，编辑类型序列 (editingType, 0, 1)。
        /// </summary>
        private static bool TryInsertFreeformNodeLocal(
            PpShape shape, int insertIndex, int nodeSegIndex,
            int segmentType, int editingType, float localX, float localY)
        {
            // 段类型：0 = Line，1 = Curve；编辑类型：0 = Auto，1 = Corner，2 = Smooth
            int[] mtValues = segmentType == 1
                ? new[] { editingType, 2, 0 }
                : new[] { editingType, 0, 1 };
            // The outer loop varies the segment type and the inner loop varies the editing type.
            // For a Line segment with editingType 1, the attempts run (0,1), (0,0), (0,1), (1,1),
            // (1,0), (1,1), so at most six calls are made.
            int[] sidesToTry = segmentType == 1
                ? new[] { 1, 0 }
                : new[] { 0, 1 };
            foreach (int side in sidesToTry)
            {
                foreach (int mt in mtValues)
                {
                    if (TryInsertFreeformNodeLocalOnce(shape, insertIndex, nodeSegIndex,
                        side, mt, localX, localY))
                        return true;
                }
            }

            return false;
        }
    }
}
