/*
 * Turns PowerPoint line and freeform shapes into slide-coordinate polylines, and finds and inserts
 * freeform nodes where a cut line crosses them. For path building, several readers each produce a
 * candidate polyline. Each candidate is scored against the shape's slide bounds and weighted by a
 * fixed bias, and the best one wins; paths not taken from the shape's own curve data are then
 * calibrated, flattened-path-promoted and anchor-synced. The ink variant skips scoring and uses a
 * fixed priority with much finer spacing. For cuts, the cut point is projected onto per-segment
 * samples under every node coordinate mode, refined on the Bezier, and optionally mapped into
 * node-local space; the resulting segment index then drives TryInsertFreeformNodeAt. No state is
 * held between calls, and each method re-parses the shape's nodes, so a segment index is only
 * meaningful for the shape as it was when it was resolved.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 从普通直线/曲线（Line / Freeform）采样为幻灯片坐标折线，供竖线影子横向放样使用。
    /// 优先 Catmull-Rom / 节点贝塞尔采样，而非粗折线近似。
    /// </summary>
    internal static partial class ShapeCurvePathSampler
    {
        /// <summary>
        /// Integer codes named after Office enumerations, kept as plain ints; the editing and
        /// segment codes are the values TryReadFreeformSegmentInsertStyle returns and the insert
        /// methods pass on.
        /// </summary>
        private const int MsoLineType = 9;
        private const int MsoConnector = 24;
        private const int MsoFreeformType = 5;
        private const int MsoAutoShapeType = 1;
        private const int MsoShapeGroup = 6;
        private const int MsoTriStateTrue = -1;
        private const int MsoTriStateFalse = 0;

        /// <summary>Freeform 节点类型（与 VBA 枚举一致）。</summary>
        private const int MsoEditingAuto = 0;
        private const int MsoEditingCorner = 1;
        private const int MsoEditingSmooth = 2;
        private const int MsoEditingSymmetric = 3;

        /// <summary>MsoSegmentType：直线段 / 曲线段。</summary>
        private const int MsoSegmentLine = 0;
        private const int MsoSegmentCurve = 1;

        /// <summary>若任一轴向跨度小于该值则视为一维路径（竖/横线）。</summary>
        private const float MinLatheProfileExtentPt = 1f;

        /// <summary>
        /// 对可编辑的线条形状（Line 或 Freeform）按目标弧长间距采样，输出幻灯片坐标折线。
        /// </summary>
        internal static bool TrySampleOpenPath(
            Shape shape,
            float spacingPt,
            out List<(float X, float Y)> slidePoints)
        {
            // slidePoints stays null on every failure path; success needs at least two control
            // points and at least two resampled points.
            slidePoints = null;
            if (shape == null)
                return false;

            // Spacing below 1.5pt is raised to 1.5pt, so a zero or negative request is treated as
            // 1.5pt.
            spacingPt = Math.Max(1.5f, spacingPt);

            if (!TryExtractControlPoints(shape, out var controls) || controls.Count < 2)
                return false;

            // Control points go straight to the Catmull-Rom resampler with no bounds scoring or
            // calibration; TryBuildValidatedOpenPathPolyline uses this method as one of its
            // candidates.
            slidePoints = ResampleCatmullRom(controls, spacingPt);
            return slidePoints != null && slidePoints.Count >= 2;
        }

        /// <summary>
        /// 从单个开放路径形状（Line / 可编辑 Freeform / 已编辑组合）构建参考线串 S。
        /// 校验各来源与形状外包框的对齐度，选最佳。
        /// </summary>
        internal static bool TryBuildValidatedOpenPathPolyline(
            Shape pathShape,
            float templateSizePt,
            out List<(float X, float Y)> slidePoints,
            out string sourceLabel)
        {
            // Both outs stay null unless some candidate survives; the shape is first narrowed with
            // EnsureOpenPathLeaf, and a null result from that fails outright.
            slidePoints = null;
            sourceLabel = null;
            pathShape = EnsureOpenPathLeaf(pathShape);
            if (pathShape == null)
                return false;

            templateSizePt = Math.Max(2f, templateSizePt);
            // Spacing is 12% of the template size with a 1.5pt floor: a 20pt template gives 2.4pt,
            // while any template at or below 12.5pt gives 1.5pt.
            float spacing = Math.Max(1.5f, templateSizePt * 0.12f);

            // Bounds are read once and shared by every scoring call and by the box-shaped
            // fallback; the boolean result of the read is ignored.
            TryGetShapeSlideAxisBounds(pathShape, out float bLeft, out float bTop, out float bRight, out float bBottom);
            // Group membership changes several biases below and disables the raw-node candidates.
            bool inGroup = IsInsideGroup(pathShape);

            List<(float X, float Y)> bestPath = null;
            float bestScore = float.MinValue;
            string bestLabel = null;

            // A candidate's bounds score is multiplied by its bias and kept only if strictly
            // higher than the best so far, so on a tie the earlier candidate wins; null or
            // one-point paths are ignored.
            void Consider(List<(float X, float Y)> path, string label, float bias = 1f)
            {
                if (path == null || path.Count < 2)
                    return;
                float score = ScorePathAgainstBounds(path, bLeft, bTop, bRight, bBottom) * bias;
                if (score > bestScore)
                {
                    bestScore = score;
                    bestPath = path;
                    bestLabel = label;
                }
            }

            // Candidates run in a fixed order with fixed biases, with Vertices Bezier (2.1) and
            // native segments (1.75) highest and the box fallback (0.55) lowest. For example,
            // outside a group a Catmull-Rom path scoring 0.8 becomes 0.92 and loses to a Vertices
            // path scoring 0.5, which becomes 1.05.
            if (TryBuildPathPolylineViaSmoothCatmull(pathShape, spacing, out var smoothCatmullPath))
                Consider(smoothCatmullPath, "平滑Catmull", 0.85f);

            if (TryBuildPathFromShapeVertices(pathShape, spacing, out var verticesPath))
                Consider(verticesPath, "Vertices贝塞尔", 2.1f);

            if (TryBuildPathFromNativeFreeformSegments(pathShape, spacing, out var nativePath, out var nativeLabel))
                Consider(nativePath, nativeLabel, 1.75f);

            if (TryBuildPathPolylineViaFreeformBezier(pathShape, spacing, out var bezierPath))
                Consider(bezierPath, "贝塞尔段", 1.2f);

            // Box mapping is weighted more inside a group (0.95) than outside it (0.75).
            if (TryBuildPathPolylineViaBBoxMapping(pathShape, spacing, out var bboxMapped))
                Consider(bboxMapped, "包围盒映射", inGroup ? 0.95f : 0.75f);

            if (TrySampleOpenPath(pathShape, spacing, out var catmullPath))
                Consider(catmullPath, "Catmull-Rom", inGroup ? 1.25f : 1.15f);

            if (TrySampleOpenPolylinePath(pathShape, spacing, out var nodesPath))
                Consider(nodesPath, "节点折线", inGroup ? 1.18f : 1.02f);

            if (TryBuildSlidePathPolyline(pathShape, templateSizePt, out var distPath))
                Consider(distPath, "分布折线", 1.05f);

            // Raw Freeform nodes are tried only outside groups and give two candidates: a
            // Catmull-Rom curve through the nodes and a plain polyline, with exactly two nodes
            // resampled as a single segment.
            if (!inGroup && TryReadFreeformNodesRaw(pathShape, out var rawNodes) && rawNodes.Count >= 2)
            {
                var ncPath = ResampleCatmullRom(rawNodes, spacing);
                if (ncPath != null && ncPath.Count >= 2)
                    Consider(ncPath, "节点Catmull", 1.08f);

                var ncPoly = rawNodes.Count == 2
                    ? ResampleSegment(rawNodes[0], rawNodes[1], spacing)
                    : ResamplePolylineBySpacing(rawNodes, spacing);
                Consider(ncPoly, "节点折线(原始)", 0.82f);
            }

            var pair = new List<(float X, float Y)>();
            // Success of TryReadLineEndpoints is taken to mean both endpoints are in the list
            // before they are indexed.
            if (TryReadLineEndpoints(pathShape, pair))
                Consider(ResampleSegment(pair[0], pair[1], spacing), "Line端点", 1.08f);

            // The bounding-box path is always offered, so the method normally returns a path even
            // when every geometric reader fails; bestPath stays null only if this fallback also
            // has fewer than two points.
            var fallback = BuildBoundsFallbackPath(bLeft, bTop, bRight, bBottom, spacing);
            Consider(fallback, "包围盒回退", 0.55f);

            if (bestPath == null)
                return false;

            slidePoints = bestPath;
            sourceLabel = bestLabel;

            // Sources are classed by label substrings. Any label containing the Bezier, Vertices,
            // smooth-Catmull or native markers skips all three adjustments below and is returned
            // as built; this covers both labels that TryBuildPathFromNativeFreeformSegments can
            // produce.
            bool bezierOrNative = sourceLabel != null && (sourceLabel.Contains("贝塞尔")
                || sourceLabel.Contains("Vertices") || sourceLabel.Contains("平滑Catmull")
                || sourceLabel.Contains("原生"));
            if (!bezierOrNative)
            {
                // 采样多步骤漂移后用包络整体平移补偿
                TryCalibratePathPolylineToShape(pathShape, slidePoints, out var calibrated);
                if (calibrated && !string.IsNullOrEmpty(sourceLabel))
                    sourceLabel += "+校准";
            }

            if (!bezierOrNative)
            {
                // The flatness check runs after calibration and may replace both the path and its
                // label through the ref arguments.
                TryPromoteCatmullIfPathTooFlat(
                    pathShape, spacing, bLeft, bTop, bRight, bBottom,
                    ref slidePoints, ref sourceLabel);
            }

            // 锚点对齐会整体平移曲线原点；贝塞尔/原生来源跳过
            if (!bezierOrNative && TrySyncPathOriginToInkAnchor(pathShape, slidePoints))
                sourceLabel = string.IsNullOrEmpty(sourceLabel) ? "锚点对齐" : sourceLabel + "+锚点";

            return true;
        }

        /// <summary>墨迹重建专用：适中间距，避免出极短偏移片。</summary>
        internal static float ResolveInkPathSamplingSpacingPt(float templateSizePt)
        {
            // The template size is floored at 4pt, then 1.2% of it is clamped to 0.35–0.55pt: 20pt
            // gives 0.35, 40pt gives 0.48, and 100pt gives 0.55.
            templateSizePt = Math.Max(4f, templateSizePt);
            return Math.Max(0.35f, Math.Min(0.55f, templateSizePt * 0.012f));
        }

        /// <summary>
        /// 墨迹重建专用：Freeform 优先 Vertices 贝塞尔，其次原生节点，再退节点折线；直线取端点。
        /// </summary>
        internal static bool TryBuildInkMatchedFreeformPath(
            Shape shape,
            float templateSizePt,
            out List<(float X, float Y)> slidePoints,
            out string sourceLabel)
        {
            slidePoints = null;
            sourceLabel = null;
            // Unlike TryBuildValidatedOpenPathPolyline, a null from EnsureOpenPathLeaf falls back
            // to the shape passed in, so only a null argument fails here.
            shape = EnsureOpenPathLeaf(shape) ?? shape;
            if (shape == null)
                return false;

            float spacing = ResolveInkPathSamplingSpacingPt(templateSizePt);

            // Freeform shapes use a fixed priority with no bounds scoring, and the first source
            // that succeeds decides the result. A Vertices success returns at once, even with
            // fewer than two points, without trying native nodes.
            if (TryIsFreeformShape(shape))
            {
                if (TryBuildPathFromShapeVertices(shape, spacing, out slidePoints))
                {
                    sourceLabel = "Vertices贝塞尔";
                    return slidePoints != null && slidePoints.Count >= 2;
                }

                if (TryBuildPathFromNativeFreeformSegments(shape, spacing, out slidePoints, out sourceLabel))
                    return true;

                var nodes = new List<(float X, float Y)>();
                if (!TryReadFreeformNodes(shape, nodes) || nodes.Count < 2)
                    return false;

                // Last resort: raw nodes are simplified by dropping near-collinear vertices, then
                // resampled at the ink spacing.
                nodes = SimplifyCollinearVertices(nodes, false, 1.5f);
                slidePoints = ResamplePolylineBySpacing(nodes, spacing);
                sourceLabel = "节点折线";
                return slidePoints != null && slidePoints.Count >= 2;
            }

            // Non-Freeform shapes are handled only through their Line endpoints; any other shape
            // returns false.
            if (TryGetLineSlideEndpointsFromLineProperty(
                shape, out float ax, out float ay, out float bx, out float by))
            {
                slidePoints = ResampleSegment((ax, ay), (bx, by), spacing);
                sourceLabel = "Line端点";
                return slidePoints != null && slidePoints.Count >= 2;
            }

            return false;
        }

        /// <summary>
        /// 解析 Freeform 原生节点，按各坐标模式重采样并选最贴合形状外包框的一种，
        /// 避开稀疏线性 Vertices。
        /// </summary>
        internal static bool TryBuildPathFromNativeFreeformSegments(
            Shape shape,
            float spacingPt,
            out List<(float X, float Y)> slidePoints,
            out string sourceLabel)
        {
            slidePoints = null;
            sourceLabel = null;
            shape = EnsureOpenPathLeaf(shape) ?? shape;

            if (shape == null)
                return false;
            // Nodes are parsed once and reused for every coordinate mode below.
            if (!TryCollectFreeformSegmentNodes(shape, out var parsed) || parsed.Count < 2)
                return false;

            // The 0.35pt floor equals the lower clamp of ResolveInkPathSamplingSpacingPt.
            spacingPt = Math.Max(0.35f, spacingPt);
            TryGetShapeSlideAxisBounds(shape, out float anchorLeft, out float anchorTop, out float anchorRight, out float anchorBottom);

            List<(float X, float Y)> best = null;
            float bestScore = float.MinValue;
            // Every FreeformNodeCoordMode value is tried, and each score multiplies bounds
            // agreement by geometry fit; a tie keeps the earlier mode.
            foreach (FreeformNodeCoordMode mode in System.Enum.GetValues(typeof(FreeformNodeCoordMode)))
            {
                var path = BuildSlidePathFromParsedFreeformNodes(shape, parsed, mode, spacingPt);
                if (path == null || path.Count < 2)
                    continue;

                float score = ScorePathAgainstBounds(path, anchorLeft, anchorTop, anchorRight, anchorBottom)
                              * ScorePathGeometryFit(path, anchorLeft, anchorTop, anchorRight, anchorBottom);

                if (score <= bestScore)
                    continue;

                bestScore = score;
                best = path;
            }

            // A best score below 0.35 counts as no match, so callers move on to other sources.
            if (best == null || bestScore < 0.35f)
                return false;

            slidePoints = best;
            // The label depends only on node count: ten or more parsed nodes are reported as a
            // native polyline and fewer as native Bezier. Both labels carry the native marker
            // checked in TryBuildValidatedOpenPathPolyline.
            sourceLabel = parsed.Count >= 10 ? "原生节点折线" : "原生贝塞尔";
            return true;
        }

        /// <summary>
        /// 将幻灯片横截线投影到线条本体上；遍历各节点坐标模式与各段，取最近的段与投影点。
        /// </summary>
        internal static bool TryResolveFreeformCutOnSegment(
            Shape shape,
            float cutSlideX,
            float cutSlideY,
            float spacingPt,
            out int nodeSegIndex,
            out float insertSlideX,
            out float insertSlideY)
        {
            // On failure the outs keep segment 0 and the original cut point.
            nodeSegIndex = 0;
            insertSlideX = cutSlideX;
            insertSlideY = cutSlideY;

            shape = EnsureOpenPathLeaf(shape) ?? shape;
            if (shape == null || !TryCollectFreeformSegmentNodes(shape, out var parsed)
                || parsed == null || parsed.Count < 2)
                return false;

            spacingPt = Math.Max(0.35f, spacingPt);
            float bestDistSq = float.MaxValue;
            int bestSeg = -1;
            float bestX = cutSlideX;
            float bestY = cutSlideY;

            // The search covers every coordinate mode times every segment i, which joins parsed[i]
            // to parsed[i+1]. Only a strictly smaller squared distance replaces the best, so the
            // first mode and the lowest segment win ties.
            foreach (FreeformNodeCoordMode mode in System.Enum.GetValues(typeof(FreeformNodeCoordMode)))
            {
                for (int i = 0; i < parsed.Count - 1; i++)
                {
                    var seg = BuildSlidePathForParsedSegment(shape, parsed, i, mode, spacingPt);
                    if (seg == null || seg.Count < 2)
                        continue;
                    if (!TryFindNearestPointOnPolyline(seg, cutSlideX, cutSlideY,
                            out _, out float px, out float py, out float distSq))
                        continue;
                    if (distSq >= bestDistSq)
                        continue;
                    bestDistSq = distSq;
                    bestSeg = i;
                    bestX = px;
                    bestY = py;
                }
            }

            if (bestSeg < 0)
                return false;

            // The snap limit grows with the shape size and the spacing and is compared with the
            // squared distance. For a 100×20pt shape at 1pt spacing it is max(48, 250 + 8) = 258,
            // so a best squared distance above 258, about 16pt away, is rejected.
            float maxSnapPt = Math.Max(48f, Math.Max(shape.Width, shape.Height) * 2.5f + spacingPt * 8f);
            if (bestDistSq > maxSnapPt)
                return false;

            nodeSegIndex = bestSeg;
            insertSlideX = bestX;
            insertSlideY = bestY;
            return true;
        }

        /// <summary>
        /// PowerPoint 自由曲线插入：优先幻灯片坐标贴段，再转节点空间。
        /// </summary>
        internal static bool TryResolveFreeformInsertPoint(
            Shape shape,
            float cutSlideX,
            float cutSlideY,
            float spacingPt,
            out int nodeSegIndex,
            out float insertLocalX,
            out float insertLocalY)
        {
            nodeSegIndex = 0;
            insertLocalX = insertLocalY = 0f;
            shape = EnsureOpenPathLeaf(shape) ?? shape;
            if (shape == null)
                return false;

            // Preferred route: snap to the nearest sampled segment, then let the Bezier refinement
            // overwrite the segment index and the slide point.
            if (TryResolveFreeformCutOnSegment(
                    shape, cutSlideX, cutSlideY, spacingPt,
                    out nodeSegIndex, out float snapSlideX, out float snapSlideY))
            {
                TryRefineFreeformCutOnBezier(
                    shape, cutSlideX, cutSlideY, spacingPt,
                    ref nodeSegIndex, out snapSlideX, out snapSlideY);
                // If the slide point cannot be mapped into node-local space, the slide coordinates
                // are returned as the local ones and the call still reports success.
                if (TrySlideToFreeformNodeLocal(
                        shape, snapSlideX, snapSlideY,
                        out insertLocalX, out insertLocalY))
                    return true;
                insertLocalX = snapSlideX;
                insertLocalY = snapSlideY;
                return true;
            }

            // Fallback when no segment is close enough: project onto whatever readable path
            // exists, then refine and convert the same way.
            if (!TryProjectCutOnReadablePath(
                    shape, cutSlideX, cutSlideY, spacingPt,
                    out float projSlideX, out float projSlideY, out nodeSegIndex))
                return false;

            TryRefineFreeformCutOnBezier(
                shape, cutSlideX, cutSlideY, spacingPt,
                ref nodeSegIndex, out projSlideX, out projSlideY);
            if (TrySlideToFreeformNodeLocal(
                    shape, projSlideX, projSlideY,
                    out insertLocalX, out insertLocalY))
                return true;

            insertLocalX = projSlideX;
            insertLocalY = projSlideY;
            return true;
        }

        /// <summary>
        /// 裁剪横线 → 幻灯片投影点 + 可读路径段（Vertices 段定位优先；原生 Nodes 可作后备）。
        /// </summary>
        internal static bool TryResolveFreeformCutSlidePoint(
            Shape shape,
            float cutSlideX,
            float cutSlideY,
            float spacingPt,
            out int nodeSegIndex,
            out float insertSlideX,
            out float insertSlideY)
        {
            nodeSegIndex = 0;
            insertSlideX = cutSlideX;
            insertSlideY = cutSlideY;
            shape = EnsureOpenPathLeaf(shape) ?? shape;
            if (shape == null)
                return false;

            // When Vertices-based slide segments exist, the cut is first moved onto them, and that
            // recovered point replaces the input for all later steps.
            if (TryBuildSlideFreeformSegmentsFromVertices(shape, out var slideSegs))
            {
                if (TryLocateCutOnSlideSegments(slideSegs, cutSlideX, cutSlideY,
                        out _, out _, out float recX, out float recY))
                {
                    cutSlideX = recX;
                    cutSlideY = recY;
                }
            }

            // Outputs stay in slide coordinates; TryResolveFreeformInsertPoint is the variant that
            // converts to node-local space.
            if (TryResolveFreeformCutOnSegment(shape, cutSlideX, cutSlideY, spacingPt,
                    out nodeSegIndex, out insertSlideX, out insertSlideY))
            {
                TryRefineFreeformCutOnBezier(
                    shape, cutSlideX, cutSlideY, spacingPt,
                    ref nodeSegIndex, out insertSlideX, out insertSlideY);
                return true;
            }

            if (!TryProjectCutOnReadablePath(
                    shape, cutSlideX, cutSlideY, spacingPt,
                    out insertSlideX, out insertSlideY, out nodeSegIndex))
                return false;

            TryRefineFreeformCutOnBezier(
                shape, cutSlideX, cutSlideY, spacingPt,
                ref nodeSegIndex, out insertSlideX, out insertSlideY);
            return true;
        }

        /// <summary>UI 诊断：当前形状 Freeform 节点数。</summary>
        internal static bool TryReadFreeformNodeCount(Shape shape, out int nodeCount)
        {
            nodeCount = 0;
            shape = EnsureOpenPathLeaf(shape) ?? shape;
            if (shape == null)
                return false;

            try
            {
                // Late-bound COM access reads the node count directly, and any exception falls
                // back to counting parsed nodes.
                dynamic comShape = shape;
                nodeCount = (int)comShape.Nodes.Count;
                return nodeCount >= 2;
            }
            catch
            {
                // The assignment inside the condition runs only when parsing succeeded, so
                // nodeCount stays 0 otherwise.
                return TryCollectFreeformSegmentNodes(shape, out var parsed) && parsed != null
                    && (nodeCount = parsed.Count) >= 2;
            }
        }

        /// <summary>仅锚点集合：裁剪定位与「线在这里」，不含贝塞尔控制柄。</summary>
        internal static bool TryReadFreeformCutAnchors(
            Shape shape,
            out List<(float X, float Y)> slideAnchors)
        {
            slideAnchors = null;
            // Slide anchors from TryReadFreeformSlideAnchors are used when there are at least two.
            // Otherwise the parsed anchors are mapped with the best-fitting mode, defaulting to
            // LocalTransform, and control handles are not added.
            if (TryReadFreeformSlideAnchors(shape, out slideAnchors)
                && slideAnchors != null && slideAnchors.Count >= 2)
                return true;

            if (!TryCollectFreeformSegmentNodes(shape, out var parsed) || parsed == null || parsed.Count < 2)
                return false;

            if (!TryResolveBestFreeformNodeCoordMode(shape, parsed, out var mode))
                mode = FreeformNodeCoordMode.LocalTransform;

            slideAnchors = new List<(float X, float Y)>();
            foreach (var p in parsed)
                slideAnchors.Add(ConvertNodeLocal(shape, p.AnchorLocal.X, p.AnchorLocal.Y, mode));
            return slideAnchors.Count >= 2;
        }

        /// <summary>
        /// 自动选择 Nodes 坐标变换：取投影后最贴近形状 Left/Top/Width/Height 的一种，解决镜像/旋转错位。
        /// </summary>
        internal static bool TryResolveBestFreeformNodeCoordMode(
            Shape shape,
            out FreeformNodeCoordMode mode)
        {
            mode = FreeformNodeCoordMode.LocalTransform;
            // mode stays LocalTransform whenever fewer than two nodes parse.
            if (!TryCollectFreeformSegmentNodes(shape, out var parsed) || parsed == null || parsed.Count < 2)
                return false;
            return TryResolveBestFreeformNodeCoordMode(shape, parsed, out mode);
        }

        private static bool TryResolveBestFreeformNodeCoordMode(
            Shape shape,
            IReadOnlyList<ParsedFreeformNode> parsed,
            out FreeformNodeCoordMode mode)
        {
            mode = FreeformNodeCoordMode.LocalTransform;
            TryGetShapeSlideAxisBounds(shape,
                out float anchorLeft, out float anchorTop, out float anchorRight, out float anchorBottom);

            float bestScore = float.MinValue;
            bool any = false;
            // Only anchor points are projected for each mode. The first mode whose score beats
            // float.MinValue sets any, and a later mode replaces it only with a strictly higher
            // score.
            foreach (FreeformNodeCoordMode c in System.Enum.GetValues(typeof(FreeformNodeCoordMode)))
            {
                var slide = new List<(float X, float Y)>();
                foreach (var p in parsed)
                    slide.Add(ConvertNodeLocal(shape, p.AnchorLocal.X, p.AnchorLocal.Y, c));
                if (slide.Count < 2)
                    continue;

                float score = ScorePathAgainstBounds(slide, anchorLeft, anchorTop, anchorRight, anchorBottom)
                              * ScorePathGeometryFit(slide, anchorLeft, anchorTop, anchorRight, anchorBottom);
                if (score <= bestScore)
                    continue;

                bestScore = score;
                mode = c;
                any = true;
            }

            return any;
        }

        /// <summary>读取裁剪插点处邻线 segment type / editing type（镜像 VBA 常量）。</summary>
        internal static bool TryReadFreeformSegmentInsertStyle(
            Shape shape,
            int nodeSegIndex,
            out int segmentType,
            out int editingType)
        {
            // The defaults, a line segment with auto editing, are what is left when the index is
            // outside 0 to parsed.Count-2.
            segmentType = MsoSegmentLine;
            editingType = MsoEditingAuto;
            shape = EnsureOpenPathLeaf(shape) ?? shape;
            if (shape == null
                || !TryCollectFreeformSegmentNodes(shape, out var parsed)
                || nodeSegIndex < 0 || nodeSegIndex >= parsed.Count - 1)
                return false;

            var a = parsed[nodeSegIndex];
            var b = parsed[nodeSegIndex + 1];
            // The style follows the segment's end node b. Curve segments keep b's editing type
            // except corner, which becomes auto; line segments keep only corner, so smooth or
            // symmetric become auto. For example, a smooth b gives curve/smooth on a curve and
            // line/auto on a line.
            if (ShouldInterpolateAsCurve(a, b))
            {
                segmentType = MsoSegmentCurve;
                editingType = b.EditingType;
                if (editingType == MsoEditingCorner)
                    editingType = MsoEditingAuto;
            }
            else
            {
                segmentType = MsoSegmentLine;
                editingType = b.EditingType == MsoEditingCorner ? MsoEditingCorner : MsoEditingAuto;
            }

            return true;
        }

        /// <summary>
        /// 向 Nodes 插入 1 个节点：曲线段按 de Casteljau 分割插入；直线段插入直线节点，失败时退回曲线插入。
        /// </summary>
        internal static bool TryInsertFreeformNodeAt(
            Shape shape,
            int insertIndex,
            int nodeSegIndex,
            float slideInsertX,
            float slideInsertY)
        {
            shape = EnsureOpenPathLeaf(shape) ?? shape;
            // Insert indices below 2 are refused.
            if (shape == null || insertIndex < 2)
                return false;

            // If the style cannot be read, the insert is attempted as a line with auto editing.
            if (!TryReadFreeformSegmentInsertStyle(
                    shape, nodeSegIndex, out int segmentType, out int editingType))
            {
                segmentType = MsoSegmentLine;
                editingType = MsoEditingAuto;
            }

            const int msoSegmentCurve = 1;
            // Curve segments go only through the de Casteljau route and return its result, with no
            // line fallback.
            if (segmentType == msoSegmentCurve
                || TryShouldInsertAsCurve(shape, nodeSegIndex))
            {
                return TryInsertCurveNodeWithDeCasteljau(
                    shape, insertIndex, nodeSegIndex, editingType,
                    slideInsertX, slideInsertY);
            }

            // Line insert order: native coordinates for the segment, then the best-fitting
            // coordinate mode, then a smooth curve insert as the final fallback.
            if (TryBuildNativeNodeInsertCoords(
                    shape,
                    nodeSegIndex,
                    slideInsertX,
                    slideInsertY,
                    out float localX,
                    out float localY)
                && TryInsertLineNodeLocal(shape, insertIndex, editingType, localX, localY))
                return true;

            if (TryResolveBestFreeformNodeCoordMode(shape, out var stableMode))
            {
                SlideToNodeLocalForMode(shape, slideInsertX, slideInsertY, stableMode,
                    out localX, out localY);
                if (TryInsertLineNodeLocal(shape, insertIndex, editingType, localX, localY))
                    return true;
            }

            return TryInsertCurveNodeWithDeCasteljau(
                shape, insertIndex, nodeSegIndex, MsoEditingSmooth,
                slideInsertX, slideInsertY);
        }

        private static bool TryShouldInsertAsCurve(Shape shape, int nodeSegIndex)
        {
            if (!TryCollectFreeformSegmentNodes(shape, out var parsed)
                || nodeSegIndex < 0 || nodeSegIndex >= parsed.Count - 1)
                return false;

            // Uses the same curve test as TryReadFreeformSegmentInsertStyle, recomputed from a
            // fresh parse.
            return ShouldInterpolateAsCurve(parsed[nodeSegIndex], parsed[nodeSegIndex + 1]);
        }
        private static bool TryInsertCurveNodeWithDeCasteljau(
            Shape shape,
            int insertIndex,
            int nodeSegIndex,
            int editingType,
            float slideInsertX,
            float slideInsertY)
        {
            // Every editing candidate is tried within each of three coordinate strategies, so up
            // to three times the candidate count inserts are attempted before this returns false.
            var candidates = BuildCurveInsertEditingCandidates(editingType);

            // 首选：原始节点坐标空间
            if (TryFillCurveInsertArgsPrimary(
                    shape, nodeSegIndex, slideInsertX, slideInsertY,
                    out float cx1, out float cy1,
                    out float cx2, out float cy2,
                    out float cx3, out float cy3)
                && TryInsertCurveNodeSixParamWithEditingCandidates(
                    shape, insertIndex, candidates,
                    cx1, cy1, cx2, cy2, cx3, cy3))
                return true;

            // 次选：局部空间 de Casteljau
            if (TryFillCurveInsertLocalArgs(
                    shape, nodeSegIndex, slideInsertX, slideInsertY,
                    out cx1, out cy1, out cx2, out cy2, out cx3, out cy3)
                && TryInsertCurveNodeSixParamWithEditingCandidates(
                    shape, insertIndex, candidates,
                    cx1, cy1, cx2, cy2, cx3, cy3))
                return true;

            // 后备：幻灯片 de Casteljau 再写回原始节点空间
            if (TryFillCurveInsertFromSlideInRawSpace(
                    shape, nodeSegIndex, slideInsertX, slideInsertY,
                    out cx1, out cy1, out cx2, out cy2, out cx3, out cy3)
                && TryInsertCurveNodeSixParamWithEditingCandidates(
                    shape, insertIndex, candidates,
                    cx1, cy1, cx2, cy2, cx3, cy3))
                return true;

            return false;
        }

        private static bool TryInsertCurveNodeSixParamWithEditingCandidates(
            Shape shape,
            int insertIndex,
            int[] editingCandidates,
            float x1, float y1, float x2, float y2, float x3, float y3)
        {
            // Candidates are tried in order, and the first successful insert stops the loop.
            foreach (int cand in editingCandidates)
            {
                if (TryInsertCurveNodeSixParam(
                        shape, insertIndex, cand, x1, y1, x2, y2, x3, y3))
                    return true;
            }
            return false;
        }

        private static int[] BuildCurveInsertEditingCandidates(int preferred)
        {
            // Order-preserving de-duplication: preferred first, then smooth, auto, corner and
            // symmetric. With corner preferred the result is corner, smooth, auto, symmetric; a
            // preferred value outside the four codes gives five entries.
            var list = new List<int>();
            void Add(int v)
            {
                if (!list.Contains(v))
                    list.Add(v);
            }

            Add(preferred);
            Add(MsoEditingSmooth);
            Add(MsoEditingAuto);
            Add(MsoEditingCorner);
            Add(MsoEditingSymmetric);
            return list.ToArray();
        }

        private static bool TryFillCurveInsertArgsPrimary(
            Shape shape,
            int nodeSegIndex,
            float slideInsertX,
            float slideInsertY,
            out float x1,
            out float y1,
            out float x2,
            out float y2,
            out float x3,
            out float y3)
        {
            x1 = y1 = x2 = y2 = x3 = y3 = 0f;
            // The primary strategy measures t on the slide-space segment, then builds the split in
            // raw node space at that same t.
            if (!TryComputeCutSegmentParamTOnSlide(
                    shape, nodeSegIndex, slideInsertX, slideInsertY, out float tRaw))
                return false;

            return TryBuildCurveInsertLocalArgsInRawPointsSpace(
                shape, nodeSegIndex, tRaw,
                out x1, out y1, out x2, out y2, out x3, out y3);
        }

        private static bool TryFillCurveInsertLocalArgs(
            Shape shape,
            int nodeSegIndex,
            float slideInsertX,
            float slideInsertY,
            out float x1,
            out float y1,
            out float x2,
            out float y2,
            out float x3,
            out float y3)
        {
            // Delegates unchanged; this is the second strategy, which splits in local space.
            return TryBuildCurveInsertLocalArgs(
                shape, nodeSegIndex, slideInsertX, slideInsertY,
                out x1, out y1, out x2, out y2, out x3, out y3);
        }

        private static bool TryFillCurveInsertFromSlideInRawSpace(
            Shape shape,
            int nodeSegIndex,
            float slideInsertX,
            float slideInsertY,
            out float x1,
            out float y1,
            out float x2,
            out float y2,
            out float x3,
            out float y3)
        {
            // Delegates unchanged; this is the last strategy, which splits in slide space and
            // writes the result back into raw node space.
            return TryBuildCurveInsertLocalArgsFromSlideInRawSpace(
                shape, nodeSegIndex, slideInsertX, slideInsertY,
                out x1, out y1, out x2, out y2, out x3, out y3);
        }

        /// <summary>当前横截线在贝塞尔/直线段上的参数 t（原始锚点空间）。</summary>
        private static bool TryComputeCutSegmentParamTOnSlide(
            Shape shape,
            int nodeSegIndex,
            float slideInsertX,
            float slideInsertY,
            out float segmentT)
        {
            // segmentT defaults to 0.5 and is left at that when the index is invalid.
            segmentT = 0.5f;
            if (!TryCollectFreeformSegmentNodes(shape, out var parsed) || parsed == null
                || nodeSegIndex < 0 || nodeSegIndex >= parsed.Count - 1)
                return false;

            var a = parsed[nodeSegIndex];
            var b = parsed[nodeSegIndex + 1];
            // Neighbouring anchors are passed to ResolveCubicControls when present; at either end
            // of the path they are null.
            var aP = nodeSegIndex > 0 ? parsed[nodeSegIndex - 1] : null;
            var bP = nodeSegIndex + 2 < parsed.Count ? parsed[nodeSegIndex + 2] : null;
            if (!TryResolveBestFreeformNodeCoordMode(shape, parsed, out var mode))
                mode = FreeformNodeCoordMode.LocalTransform;
            var p0 = ConvertNodeLocal(shape, a.AnchorLocal.X, a.AnchorLocal.Y, mode);
            var p3 = ConvertNodeLocal(shape, b.AnchorLocal.X, b.AnchorLocal.Y, mode);
            // Line segments use a straight projection. t is clamped to 0.001–0.999 so a split
            // never lands exactly on an existing anchor.
            if (!ShouldInterpolateAsCurve(a, b))
            {
                ProjectOntoLineSegment(p0, p3, slideInsertX, slideInsertY,
                    out float clx, out float cly, out _);
                segmentT = ParamOnLineSegment(p0, p3, clx, cly);
                segmentT = Math.Max(0.001f, Math.Min(0.999f, segmentT));
                return true;
            }

            // The explicit nullable cast lets the conditional produce a nullable tuple when there
            // is no neighbour.
            var p0Prev = aP != null
                ? ConvertNodeLocal(shape, aP.AnchorLocal.X, aP.AnchorLocal.Y, mode)
                : ((ValueTuple<float, float>?)null);
            var p3Next = bP != null
                ? ConvertNodeLocal(shape, bP.AnchorLocal.X, bP.AnchorLocal.Y, mode)
                : ((ValueTuple<float, float>?)null);
            ResolveCubicControls(
                shape, a, b, mode, p0, p3, p0Prev, p3Next, out var c1, out var c2);
            // The curve case projects onto the cubic built from both anchors and the resolved
            // controls, takes the t of the closest point, and applies the same clamp.
            ProjectOntoCubicBezierWithT(
                p0, c1, c2, p3, slideInsertX, slideInsertY,
                out _, out _, out _, out segmentT);
            segmentT = Math.Max(0.001f, Math.Min(0.999f, segmentT));
            return true;
        }
    }
}
