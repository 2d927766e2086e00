/*
 * Recognizes PowerPoint shapes that act as thin horizontal or vertical guide lines and extracts
 * straight-segment endpoints in slide points. Shape properties are read through dynamic COM
 * access, and any exception makes the check report false. The freeform path takes the first and
 * last nodes as endpoints. It rejects chords shorter than 0.35 pt and requires any middle nodes to
 * lie near that chord. The vertical path takes the top and bottom centre of the bounding box and
 * maps them to slide points.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 네이티브 Line / Freeform / Connector 및 Curve 계열 Line fallback — 경로 채집·샘플(드롭 편차·정점 복원 공용).
    /// </summary>
    internal static partial class ShapeCurvePathSampler
    {
        /// <summary>
        /// Accepts a shape only if its box is thin and horizontal, it has no visible fill, and its
        /// type code is one of four listed values.
        /// </summary>
        private static bool TryIsThinHorizontalAxisGuideShape(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            if (shape == null) return false;
            if (!IsThinHorizontalGuideBBox(shape.Width, shape.Height)) return false;
            try
            {
                dynamic s = shape;
                if (TryHasVisibleFill(s)) return false;
                int t = (int)s.Type;
                if (t != 9 && t != 24 && t != 5 && t != 1) return false;
                bool strokeOk = (int)s.Line.Visible == MsoTriStateTrue;
                return strokeOk || !TryHasVisibleFill(s);
            }
            catch { return false; }
        }

        /// <summary>매우 낮고 충분히 긴 bbox = 수평 가이드 선(어두운 밑줄·차트 Y=0 등).</summary>
        internal static bool IsThinHorizontalGuideBBox(float widthPt, float heightPt, float minWidth = 6f)
        {
            if (widthPt < minWidth) return false;
            // The allowed height grows with width. A width of 100 gives max(5, 22) = 22 pt. A
            // width of 10 gives max(5, 2.2) = 5 pt.
            float maxH = Math.Max(5f, widthPt * 0.22f);
            return heightPt <= maxH;
        }

        /// <summary>
        /// <c>freeform</c> 노드를 슬라이드 pt로. 첫·끝 노드(실제 선분 끝점)만 채택하고,
        /// 중간 노드가 있으면 거의 한 직선 위에 있어야 한다.
        /// </summary>
        private static bool TryGetLineSlideEndpointsFromFreeformNodes(
            Microsoft.Office.Interop.PowerPoint.Shape shape,
            out float x1,
            out float y1,
            out float x2,
            out float y2)
        {
            // The out values are zeroed before the try block because every return path must assign
            // them, including the catch.
            x1 = y1 = x2 = y2 = 0f;
            try
            {
                dynamic s = shape;
                if ((int)s.Type != MsoFreeformType)
                    return false;
                var nodes = new List<ValueTuple<float, float>>();
                if (!TryReadFreeformNodes(shape, nodes) || nodes.Count < 2) return false;
                x1 = nodes[0].Item1;
                y1 = nodes[0].Item2;
                x2 = nodes[nodes.Count - 1].Item1;
                y2 = nodes[nodes.Count - 1].Item2;
                // Endpoints closer than 0.35 pt make a degenerate line and are rejected.
                if (Distance(new ValueTuple<float, float>(x1, y1), new ValueTuple<float, float>(x2, y2)) < 0.35f)
                    return false;
                // With exactly two nodes there is no middle node to test, so the endpoints are
                // accepted directly.
                return nodes.Count == 2 || AreFreeformNodesNearlyCollinear(nodes, 2.5f);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>첫·끝 노드를 잇는 직선 대비 중간 노드가 거의 같은 선에 있는지(선형 한 가닥 freeform).</summary>
        private static bool AreFreeformNodesNearlyCollinear(
            IReadOnlyList<ValueTuple<float, float>> nodes,
            float tolerancePt = 2.5f)
        {
            // Null input or two or fewer nodes counts as collinear, because no middle node needs
            // checking.
            if (nodes == null || nodes.Count <= 2) return true;
            var p0 = nodes[0];
            var p1 = nodes[nodes.Count - 1];
            float chord = Distance(p0, p1);
            if (chord < 0.35f) return false;
            // The tolerance scales with chord length. A 100 pt chord gives max(2.5, 4) = 4 pt.
            tolerancePt = Math.Max(tolerancePt, chord * 0.04f);
            for (int i = 1; i < nodes.Count - 1; i++)
            {
                if (DistancePointToSegment(nodes[i], p0, p1) > tolerancePt)
                    return false;
            }
            return true;
        }

        private static float DistancePointToSegment(
            ValueTuple<float, float> p,
            ValueTuple<float, float> a,
            ValueTuple<float, float> b)
        {
            float vx = b.Item1 - a.Item1;
            float vy = b.Item2 - a.Item2;
            float denom = vx * vx + vy * vy;
            // When both segment ends nearly coincide, the segment collapses to a point, and the
            // distance to that point is used.
            if (denom < 1e-6f)
                return Distance(p, a);
            // The projection parameter is clamped to [0, 1], so the nearest point stays on the
            // segment. For a=(0,0), b=(10,0) and p=(15,3), t = 1.5 clamps to 1, the nearest point
            // is (10,0), and the distance is about 5.83.
            float t = ((p.Item1 - a.Item1) * vx + (p.Item2 - a.Item2) * vy) / denom;
            t = Math.Max(0f, Math.Min(1f, t));
            float cx = a.Item1 + t * vx;
            float cy = a.Item2 + t * vy;
            return Distance(p, new ValueTuple<float, float>(cx, cy));
        }

        /// <summary>
        /// Line Shape가 와이어 길이 bbox만 보고할 때: 얇은 세로 직사각(슬라이드 pt)을 진짜 양끝으로 잡는다.
        /// </summary>
        private static bool TryGetVerticalGuideEndpointsFromThinBBox(
            Microsoft.Office.Interop.PowerPoint.Shape shape,
            out float x1,
            out float y1,
            out float x2,
            out float y2)
        {
            x1 = y1 = x2 = y2 = 0f;
            if (!TryIsThinVerticalAxisGuideShape(shape))
                return false;
            // The segment runs down the horizontal centre of the box, from local y=0 to y=Height,
            // before ShapeLocalToSlide maps each end to slide points.
            float xm = shape.Width * 0.5f;
            ShapeLocalToSlide(shape, xm, 0f, out x1, out y1);
            ShapeLocalToSlide(shape, xm, shape.Height, out x2, out y2);
            return Distance(new ValueTuple<float, float>(x1, y1), new ValueTuple<float, float>(x2, y2)) >= 0.35f;
        }

        private static bool TryIsThinVerticalAxisGuideShape(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            if (shape == null) return false;
            if (!IsThinVerticalGuideBBox(shape.Width, shape.Height)) return false;
            try
            {
                dynamic s = shape;
                if (TryHasVisibleFill(s)) return false;
                int t = (int)s.Type;
                if (t != 9 && t != 24 && t != 5 && t != 1) return false;
                bool strokeOk = (int)s.Line.Visible == MsoTriStateTrue;
                return strokeOk || !TryHasVisibleFill(s);
            }
            catch { return false; }
        }
    }
}
