/*
 * Turns PowerPoint shapes and anchor lists into slide-space polylines for sweep paths and ink
 * debug overlays. Freeform shapes are read through their vertex array or their parsed segment
 * nodes and then resampled at a fine spacing. Curves through anchors are built as Catmull-Rom
 * segments, converted to cubic Bezier segments and then resampled. Paths built from shapes are
 * scored against the shape's slide bounds and a geometry fit, and a score product below 0.35
 * rejects the path. Shapes are first passed through EnsureOpenPathLeaf, and the original shape is
 * kept when that call returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    internal static partial class ShapeCurvePathSampler
    {
        private static bool TryParseShapeVertices(PowerPoint.Shape shape, out List<(float X, float Y)> slidePoints)
        {
            slidePoints = new List<(float X, float Y)>();
            if (shape == null)
                return false;
            try
            {
                dynamic shv = ((dynamic)shape).Vertices;
                if (shv == null)
                    return false;

                // In a two-dimensional array each row is one vertex: X comes from the first column
                // and Y from the next column, or from the same column when only one column exists.
                Array arr = shv as Array;
                if (arr != null && arr.Rank == 2)
                {
                    for (int i = arr.GetLowerBound(0); i <= arr.GetUpperBound(0); i++)
                    {
                        int xc = arr.GetLowerBound(1);
                        int yc = xc + 1 <= arr.GetUpperBound(1) ? xc + 1 : xc;
                        slidePoints.Add((Convert.ToSingle(arr.GetValue(i, xc)), Convert.ToSingle(arr.GetValue(i, yc))));
                    }

                    // Fewer than two vertices cannot form a path, so the method reports failure
                    // even though the points stay in the list.
                    return slidePoints.Count >= 2;
                }

        // When Vertices is not a .NET Array, it is indexed late-bound from 1, with X in column 1
        // and Y in column 2.
        try
        {
          dynamic dv = shv;
                    int n0 = (int)dv.GetLength(0);
                    int n1 = (int)dv.GetLength(1);
                    for (int i = 1; i <= n0; i++)
                        slidePoints.Add(((float)dv[i, 1], (float)dv[i, 2]));
                    return slidePoints.Count >= 2;
                }
                catch
                {
                    return false;
                }
            }
            catch
            {
                slidePoints.Clear();
                return false;
            }
        }

        /// <summary>
        /// The curve passes through every anchor, and the end anchors are reused as their own
        /// missing neighbours. With anchors A, B and C, the first segment uses A, A, B, C and the
        /// second uses A, B, C, C.
        /// </summary>
        internal static List<(float X, float Y)> SampleCatmullInkPath(IReadOnlyList<(float X, float Y)> anchors, float spacingPt)
        {
            if (anchors == null || anchors.Count < 2)
                return null;

            // Zero, negative or very small spacing is raised to 0.35 pt.
            spacingPt = Math.Max(0.35f, spacingPt);
            if (anchors.Count == 2)
                return ResampleSegment(anchors[0], anchors[1], spacingPt);

            var path = new List<(float X, float Y)>();
            for (int i = 1; i < anchors.Count; i++)
            {
                var p0 = anchors[Math.Max(0, i - 2)];
                var p1 = anchors[i - 1];
                var p2 = anchors[i];
                var p3 = anchors[Math.Min(anchors.Count - 1, i + 1)];
                CatmullSegmentToBezier(p0, p1, p2, p3, out var cp1, out var cp2);
                AppendResampledCubic(path, p1, cp1, cp2, p2, spacingPt);
            }

            // Returns null rather than a path with fewer than two points.
            return path.Count < 2 ? null : path;
        }

  /// <summary>
  /// Prefers a duplicate of the path shape, with fill hidden and line shown. If styling throws, the
  /// duplicate is deleted and the path is rebuilt from the native freeform segments at 0.5 pt
  /// spacing.
  /// </summary>
  internal static PowerPoint.Shape TryCreateInkDebugCurveOverlay(PowerPoint.Slide slide, PowerPoint.Shape pathShape)
        {
            if (slide == null || pathShape == null)
                return null;

            pathShape = EnsureOpenPathLeaf(pathShape) ?? pathShape;

            var duplicate = Shape3DArrayPlacement.TryDuplicateShapeToSlideRoot(pathShape, slide);
            if (duplicate != null)
            {
                try
                {
                    dynamic dup = duplicate;
                    dup.Fill.Visible = MsoTriStateFalse;
                    dup.Line.Visible = MsoTriStateTrue;
                    return duplicate;
                }
                catch
                {
                    ShapeThreeDFormatHelper.TryDeleteShape(duplicate);
                }
            }

            if (TryBuildPathFromNativeFreeformSegments(pathShape, 0.5f, out var polyline, out _) &&
                polyline != null && polyline.Count >= 2)
            {
                return TryCreateOpenPolylineFreeform(slide, polyline);
            }

            return null;
        }

        private static void CatmullSegmentToBezier(
            (float X, float Y) p0, (float X, float Y) p1, (float X, float Y) p2, (float X, float Y) p3,
            out (float X, float Y) cp1, out (float X, float Y) cp2)
        {
            // Each control point is offset from its endpoint by one sixth of the chord between
            // that endpoint's neighbours. For example, p0=(0,0), p1=(6,0) and p2=(12,6) give
            // cp1=(6+12/6, 0+6/6)=(8,1).
            cp1 = (p1.X + (p2.X - p0.X) / 6f, p1.Y + (p2.Y - p0.Y) / 6f);
            cp2 = (p2.X - (p3.X - p1.X) / 6f, p2.Y - (p3.Y - p1.Y) / 6f);
        }

        private static bool TryIsFreeformShape(PowerPoint.Shape shape)
        {
            // 5 is the msoFreeform value of MsoShapeType.
            const int msoFreeform = 5;
            try
            {
                return (int)((dynamic)shape).Type == msoFreeform;
            }
            catch
            {
                return false;
            }
        }

  /// <summary>
  /// Delegates unchanged to the validated open-path builder.
  /// </summary>
  internal static bool TryBuildSweepPathPolyline(
            PowerPoint.Shape shape,
            float templateSizePt,
            out List<(float X, float Y)> slidePoints,
            out string sourceLabel)
            => TryBuildValidatedOpenPathPolyline(shape, templateSizePt, out slidePoints, out sourceLabel);

        internal static bool TryBuildPathPolylineViaFreeformBezier(
            PowerPoint.Shape shape,
            float spacingPt,
            out List<(float X, float Y)> slidePoints)
        {
            slidePoints = null;
            if (shape == null)
                return false;

            shape = EnsureOpenPathLeaf(shape) ?? shape;

            if (!TryCollectFreeformSegmentNodes(shape, out var nodes) || nodes.Count < 2)
                return false;

            // Samples at 38% of the requested spacing, with a floor of 0.45 pt. A request of 2 pt
            // gives 0.76 pt.
            spacingPt = Math.Max(0.45f, spacingPt * 0.38f);
            TryGetShapeSlideAxisBounds(shape, out float minX, out float minY, out float maxX, out float maxY);

            List<(float X, float Y)> best = null;
            float bestScore = float.MinValue;

            // Every node coordinate mode is tried, and the path with the highest score is kept. On
            // a tie the earlier mode wins, because only a strictly greater score replaces the best
            // path.
            foreach (FreeformNodeCoordMode mode in Enum.GetValues(typeof(FreeformNodeCoordMode)))
            {
                var path = BuildSlidePathFromParsedFreeformNodes(shape, nodes, mode, spacingPt);
                if (path == null || path.Count < 2)
                    continue;

                float score = ScorePathAgainstBounds(path, minX, minY, maxX, maxY) *
                              ScorePathGeometryFit(path, minX, minY, maxX, maxY);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = path;
                }
            }

            // Even the best mode is rejected when its combined bounds and fit score is below 0.35.
            if (best == null || bestScore < 0.35f)
                return false;

            slidePoints = best;
            return true;
        }

        internal static bool TryBuildPathPolylineViaSmoothCatmull(
            PowerPoint.Shape shape,
            float spacingPt,
            out List<(float X, float Y)> slidePoints)
        {
            const int msoFreeform = 5;
            slidePoints = null;
            shape = EnsureOpenPathLeaf(shape) ?? shape;
            if (shape == null)
                return false;

            try
            {
                if ((int)((dynamic)shape).Type != msoFreeform)
                    return false;
            }
            catch
            {
                return false;
            }

            var raw = new List<(float X, float Y)>();
            if (!TryReadFreeformNodes(shape, raw) || raw.Count < 2)
                return false;

            // Uses 32% of the requested spacing with a floor of 0.45 pt. A request of 2 pt gives
            // 0.64 pt, and 1 pt gives 0.32 pt, which is raised to 0.45 pt.
            float fine = Math.Max(0.45f, spacingPt * 0.32f);
            slidePoints = ResampleCatmullRom(raw, fine);
            if (slidePoints == null || slidePoints.Count < 2)
                return false;

            TryGetShapeSlideAxisBounds(shape, out float minX, out float minY, out float maxX, out float maxY);
            // Applies the same 0.35 acceptance threshold as the Bezier route. slidePoints stays
            // set even when the check fails.
            return ScorePathAgainstBounds(slidePoints, minX, minY, maxX, maxY) *
                   ScorePathGeometryFit(slidePoints, minX, minY, maxX, maxY) >= 0.35f;
        }
    }
}
