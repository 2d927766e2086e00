/*
 * Turns a PowerPoint shape into a list of slide-space points that trace a path. For a group it
 * recurses into its leaf shapes. Otherwise it takes a line's two endpoints, or the nodes of an
 * open freeform shape. Raw node reading tries the typed ShapeNodes interop first and falls back to
 * late-bound dynamic access. Helpers convert raw nodes to slide coordinates under a chosen mode,
 * score a candidate path against the shape's bounds, and build a straight fallback path across the
 * bounds.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    internal static partial class ShapeCurvePathSampler
    {
        private static bool TryExtractControlPoints(Shape shape, out List<(float X, float Y)> slidePoints)
        {
            slidePoints = new List<(float X, float Y)>();
            if (shape == null) return false;
            // The try covers only the group branch, so if reading the type or enumerating children
            // throws, the shape is still tried as a line or freeform below.
            try
            {
                if ((int)shape.Type == MsoShapeGroup)
                {
                    foreach (var child in EnumerateLeafShapes(shape))
                    {
                        // Each recursive call replaces slidePoints through its out parameter, so
                        // the first leaf yielding at least two points wins and later leaves are
                        // skipped.
                        if (TryExtractControlPoints(child, out slidePoints) && slidePoints.Count >= 2)
                            return true;
                    }

                    slidePoints.Clear();
                    return false;
                }
            }
            catch { }

            if (TryGetLineSlideEndpoints(shape, out float ex, out float ey, out float fx, out float fy))
            {
                slidePoints.Add((ex, ey));
                slidePoints.Add((fx, fy));
                return true;
            }

            slidePoints.Clear();

            // A freeform path is accepted only if it is not a line or connector, has at least two
            // points, is at least 0.35 long and is not closed.
            if (!IsLineOrConnectorShape(shape) && TryReadFreeformNodes(shape, slidePoints)
                && slidePoints.Count >= 2 && ComputePolylineLength(slidePoints) >= 0.35f
                && !IsClosedPolyline(slidePoints))
                return true;

            slidePoints.Clear();
            return false;
        }

        private static bool IsLineOrConnectorShape(Shape shape)
        {
            if (shape == null) return false;
            try
            {
                int t = (int)shape.Type;
                // Type code 9 or the connector constant counts as a line-like shape; a failed type
                // read counts as neither.
                return t == 9 || t == ShapeCurvePathSampler.MsoConnector;
            }
            catch
            {
                return false;
            }
        }

        private static bool TryReadFreeformNodesRaw(Shape shape, out List<(float X, float Y)> slidePoints)
        {
            slidePoints = new List<(float X, float Y)>();
            if (shape == null) return false;

            return TryCollectFreeformRawNodes(shape, out slidePoints);
        }

        private static bool IsPointNearShapeBounds(float x, float y, float left, float top, float right, float bottom, float marginRatio = 0.4f)
        {
            // Despite its name, diag holds the larger side of the box, at least 8. For bounds
            // 0..100 by 0..50, diag is 100 and margin is max(12, 40) = 40, so x in [-40, 140] and
            // y in [-40, 90] pass.
            float diag = Math.Max(8f, Math.Max(right - left, bottom - top));
            float margin = Math.Max(12f, diag * marginRatio);
            return x >= left - margin && x <= right + margin
                && y >= top - margin && y <= bottom + margin;
        }

        internal static bool TryCollectFreeformRawNodes(Shape shape, out List<(float X, float Y)> raw)
        {
            raw = new List<(float X, float Y)>();
            if (shape == null) return false;

            // The typed read may have appended some points before failing, so raw is cleared
            // before the dynamic attempt starts from empty.
            if (ShapeCurvePathSampler.TryCollectRawViaShapeNodeItems(shape, raw))
            {
                return true;
            }

            raw.Clear();
            return ShapeCurvePathSampler.TryCollectRawViaDynamicItems(shape, raw);
        }

        private static bool TryCollectRawViaShapeNodeItems(Shape shape, List<(float X, float Y)> raw)
        {
            try
            {
                ShapeNodes nodes = shape.Nodes;
                int count = nodes.Count;
                if (count < 2) return false;

                // Office interop collections are 1-based, hence i runs from 1 to Count inclusive.
                // Nodes whose Points cannot be parsed are skipped rather than failing the read.
                for (int i = 1; i <= count; i++)
                {
                    if (TryParseNodePoints(nodes[i].Points, out float x1, out float y1))
                    {
                        AppendUniquePoint(raw, x1, y1);
                    }
                }

                return raw.Count >= 2;
            }
            catch
            {
                return false;
            }
        }

        private static bool TryCollectRawViaDynamicItems(Shape shape, List<(float X, float Y)> raw)
        {
            try
            {
                // Late binding reaches the same Nodes members when the typed cast or calls throw;
                // any failure still returns false.
                dynamic nodes = shape.Nodes;
                int count = (int)nodes.Count;
                if (count < 2) return false;

                for (int i = 1; i <= count; i++)
                {
                    dynamic item = nodes[i];
                    if (!TryParseNodePoints((object)item.Points, out float x1, out float y1))
                        continue;
                    AppendUniquePoint(raw, x1, y1);
                }

                return raw.Count >= 2;
            }
            catch
            {
                return false;
            }
        }

        private static List<(float X, float Y)> ConvertFreeformRawNodes(
            Shape shape,
            IReadOnlyList<(float X, float Y)> raw,
            FreeformNodeCoordMode mode)
        {
            var outlinePad = new List<(float X, float Y)>(raw.Count);
            // Bounds are read once; only the left and top edges are used, and only by
            // ShapeOriginOffset mode.
            TryGetShapeSlideAxisBounds(shape, out float outlineLeft, out float outlineTop, out _, out _);
            foreach (var (nx, ny) in raw)
            {
                switch (mode)
                {
                    case FreeformNodeCoordMode.DirectSlide:
                        AppendUniquePoint(outlinePad, nx, ny);
                        break;
                    case FreeformNodeCoordMode.ShapeOriginOffset:
                        AppendUniquePoint(outlinePad, outlineLeft + nx, outlineTop + ny);
                        break;
                    // Any mode other than the two named ones treats nodes as shape-local
                    // coordinates and maps them through LocalToSlide.
                    default:
                        LocalToSlide(shape, nx, ny, out float sxn, out float syn);
                        AppendUniquePoint(outlinePad, sxn, syn);
                        break;
                }
            }
            return outlinePad;
        }

        private static float ScorePathAgainstBounds(
            IReadOnlyList<(float X, float Y)> path,
            float left,
            float top,
            float right,
            float bottom)
        {
            if (path == null || path.Count == 0) return 0f;

            float diag = Math.Max(8f, Math.Max(right - left, bottom - top));
            float margin = diag * 0.75f;
            float minX = left - margin;
            float maxX = right + margin;
            float minY = top - margin;
            float maxY = bottom + margin;
            int hits = 0;
            foreach (var p in path)
            {
                if (p.X >= minX && p.X <= maxX && p.Y >= minY && p.Y <= maxY) hits++;
            }

            // The base score is the share of points inside the bounds expanded by 0.75 of the
            // larger side, e.g. 8 of 10 points gives 0.8.
            float score = (float)hits / path.Count;

            // If either end of the path cannot be evaluated, the share is halved, so such paths
            // rank below ones with usable ends.
            if (!TryEvaluateAtArcLength(path, 0f, out float sx, out float sy)
                || !TryEvaluateAtArcLength(path, 1f, out float ex, out float ey))
                return score * 0.5f;

            float cx = (left + right) * 0.5f;
            float cy = (top + bottom) * 0.5f;
            float startMid = Distance((sx, sy), (cx, cy));
            float endMid = Distance((ex, ey), (cx, cy));
            float pathLen = Distance((sx, sy), (ex, ey));
            float diagonal = Distance((left, top), (right, bottom));
            const float eps = 1f;

            // The 0.18 bonus needs ends more than 8% of the true box diagonal apart and both
            // within 1.35 of the larger side from the box center; 0.8 would become 0.98.
            if (diagonal > eps && pathLen > diagonal * 0.08f)
            {
                bool startMidNear = startMid <= diag * 1.35f;
                bool endMidNear = endMid <= diag * 1.35f;
                if (startMidNear && endMidNear)
                    score += 0.18f;
            }

            // With the bonus, the score can exceed 1 but is capped at 1.35.
            return Math.Min(1.35f, score);
        }

        private static List<(float X, float Y)> BuildBoundsFallbackPath(
            float left,
            float top,
            float right,
            float bottom,
            float spacingPt)
        {
            // With no usable nodes, the path is a horizontal line through the vertical middle of
            // the bounds, from left to right, resampled at spacingPt.
            float cy = (top + bottom) * 0.5f;
            return ResampleSegment((left, cy), (right, cy), spacingPt);
        }
    }
}
