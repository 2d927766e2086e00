/*
 * Decides whether a PowerPoint shape is a vertical guide line marking the revolve axis, reads that
 * axis's slide X, and extracts slide-space endpoints from line or connector shapes.
 * IsVerticalAxisLineCandidate applies three tests in order: a fill gate, a geometry match (nearly
 * vertical endpoints, else a thin-shape test), and a check that rejects filled profiles.
 * TryReadVerticalAxisSlideX relies on that test, then takes the endpoint midpoint or the mapped
 * box centre. Endpoint extraction reads Line.Begin/End both raw and mapped through
 * ShapeLocalToSlide, then keeps whichever pair scores better against the shape's slide bounds.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// PowerPoint 形状 → 曲面母线：幅面判定、采样与轴向外形优化均集中在此（原 ShapeSampler）。
    /// </summary>
    internal static partial class ShapeCurvePathSampler
    {
        /// <summary>
        /// 旋转轴辅助 Line(30)：须与 <see cref="TryGetLineSlideEndpoints"/> / Left·Top 起终点匹配（不限「几乎竖直」捷径）。
        /// 须在 <c>TryCollectSelectedRevolveWaypoints</c> 中排除，否则会被误判为母线。
        /// </summary>
        internal static bool IsVerticalAxisLineCandidate(Shape shape)
        {
            if (shape == null)
            {
                return false;
            }

            // A filled shape is rejected unless its type is line or connector. If reading Type
            // throws, the code falls through to the geometry test instead.
            if (TryHasVisibleFillOnShape(shape))
            {
                try
                {
                    int tRaw = (int)shape.Type;
                    if (tRaw == MsoLineType || tRaw == MsoConnector)
                    {
                        // 直线/连接符：可跳过「实心填充」强判，继续按几何匹配轴线
                    }
                    else
                    {
                        return false;
                    }
                }
                catch
                {
                    // ignore
                }
            }

            // Lines pass the fill gate, but they must still match by geometry.
            if (!MatchesVerticalAxisGuideGeometry(shape))
            {
                return false;
            }

            // Even a geometric match is refused when the shape looks like a filled profile, so a
            // solid outline is never consumed as the axis.
            return !IsLikelyFilledLatheProfile(shape);
        }

        /// <summary>
        /// 判断是否为辅助竖线：优先 Dispatch 线端点（与「左键母线 + 中键轴线」一致），再退化为轮廓/薄框。
        /// </summary>
        private static bool MatchesVerticalAxisGuideGeometry(Shape shape)
        {
            if (shape == null)
            {
                return false;
            }

            // Passes the horizontal and vertical extents of the endpoint pair, with 6 as the
            // tolerance.
            if (TryGetLineSlideEndpoints(shape, out float lx1, out float ly1, out float lx2, out float ly2))
            {
                if (IsNearlyVerticalSegment(Math.Abs(lx2 - lx1), Math.Abs(ly2 - ly1), 6f))
                {
                    return true;
                }
            }

            // Used when no endpoints can be read or the segment is not close enough to vertical.
            return TryIsThinVerticalAxisGuideShape(shape);
        }

        /// <summary>疑似实心母线组件（含线框铺满斜线等）时不当作已激活的轴辅助线，避免 Application.Selection 短路把多段轮廓当成一条线。</summary>
        private static bool IsLikelyFilledLatheProfile(Shape shape)
        {
            if (shape == null || IsObviousSolidBody(shape))
            {
                return false;
            }

            try
            {
                int raw = (int)shape.Type;
                if (raw == MsoLineType || raw == MsoConnector)
                {
                    return false;
                }

                // A box under 1 point wide or tall is too thin to be a filled profile.
                if (shape.Width < 1f || shape.Height < 1f)
                {
                    return false;
                }

                if (!TryHasVisibleFill(shape))
                {
                    return false;
                }

                // Only type codes 5 and 1 with visible fill count as profiles.
                return raw == 5 || raw == 1;
            }
            catch
            {
                // ignore
            }

            // Also reached when a property read throws inside the try.
            return false;
        }

        internal static bool TryReadVerticalAxisSlideX(Shape axisLine, out float axisX)
        {
            axisX = 0f;
            if (!IsVerticalAxisLineCandidate(axisLine))
            {
                return false;
            }

            if (TryGetLineSlideEndpoints(axisLine, out float x1, out float y1, out float x2, out float y2))
            {
                // Takes the midpoint of the endpoint X values, so X values of 100 and 104 give an
                // axis X of 102.
                axisX = (x1 + x2) * 0.5f;
                return true;
            }

            // Without endpoints, maps the box centre to slide space. This path still returns true.
            ShapeLocalToSlide(axisLine, axisLine.Width * 0.5f, axisLine.Height * 0.5f, out axisX, out _);
            return true;
        }

        private static bool TryGetLineSlideEndpointsFromLineProperty(Shape shape, out float x1, out float y1, out float x2, out float y2)
        {
            x1 = y1 = x2 = y2 = 0f;
            try
            {
                int raw = (int)shape.Type;
                if (raw != MsoLineType && raw != MsoConnector)
                {
                    return false;
                }

                float lx0 = shape.Line.BeginX, ly0 = shape.Line.BeginY;
                float lx1 = shape.Line.EndX, ly1 = shape.Line.EndY;
                ShapeLocalToSlide(shape, lx0, ly0, out float px0, out float py0);
                ShapeLocalToSlide(shape, lx1, ly1, out float px3, out float py3);
                // The mapped pair goes in as "local" and the raw Begin/End pair as "direct".
                return TryPickBetterLineEndpoints(shape, px0, py0, px3, py3, lx0, ly0, lx1, ly1, out x1, out y1, out x2, out y2);
            }
            catch
            {
                // Any exception while reading Type or Line yields no endpoints.
                return false;
            }
        }

        /// <summary>Line.Begin/End 常为 Shape 局部系，与幻灯片系不一致；择优更贴近边框或更长的一条。</summary>
        private static bool TryPickBetterLineEndpoints(
            Shape shape,
            float localX1,
            float localY1,
            float localX2,
            float localY2,
            float directX1,
            float directY1,
            float directX2,
            float directY2,
            out float x1,
            out float y1,
            out float x2,
            out float y2)
        {
            x1 = y1 = x2 = y2 = 0f;
            float dLocal = Distance((localX1, localY1), (localX2, localY2));
            float dDirect = Distance((directX1, directY1), (directX2, directY2));

            float sLocal = ScoreLineEndpointsAgainstShape(shape, localX1, localY1, localX2, localY2);
            float sDirect = ScoreLineEndpointsAgainstShape(shape, directX1, directY1, directX2, directY2);

            // The raw pair wins only with a strictly higher score and a length of at least 0.35. A
            // tie keeps the mapped pair.
            if (sDirect > sLocal && dDirect >= 0.35f)
            {
                x1 = directX1;
                y1 = directY1;
                x2 = directX2;
                y2 = directY2;
                return true;
            }

            if (dLocal >= 0.35f)
            {
                x1 = localX1;
                y1 = localY1;
                x2 = localX2;
                y2 = localY2;
                return true;
            }

            // Reached only when the mapped pair is shorter than 0.35.
            if (dDirect >= 0.35f)
            {
                x1 = directX1;
                y1 = directY1;
                x2 = directX2;
                y2 = directY2;
                return true;
            }

            // Both candidate pairs are degenerate.
            return false;
        }

        private static float ScoreLineEndpointsAgainstShape(
            Shape shape,
            float px1,
            float py1,
            float px2,
            float py2)
        {
            TryGetShapeSlideAxisBounds(shape, out float sx, out float sy, out float sw, out float sh);
            // Endpoints within 0.85 of the shape's slide bounds count as touching its frame.
            const float tol = 0.85f;
            int cnt = 0;
            if (IsPointNearShapeBounds(px1, py1, sx, sy, sw, sh, tol))
            {
                cnt++;
            }

            if (IsPointNearShapeBounds(px2, py2, sx, sy, sw, sh, tol))
            {
                cnt++;
            }

            float sep = Distance((px1, py1), (px2, py2));
            // Each touching endpoint adds 1000, so contact dominates and length only breaks ties.
            // For example, one touching endpoint with a separation of 50 scores 1050. That beats a
            // pair with no contact spaced 300 apart, which scores 300.
            return cnt * 1000f + sep;
        }

        private static bool TryGetHorizontalGuideEndpointsFromThinBBox(
            Shape shape,
            out float x1,
            out float y1,
            out float x2,
            out float y2)
        {
            x1 = y1 = x2 = y2 = 0f;
            if (!TryIsThinHorizontalAxisGuideShape(shape))
            {
                return false;
            }

            // Draws the guide along the box's mid-height, from the left edge to the right edge in
            // shape-local coordinates.
            float midY = shape.Height * 0.5f;
            ShapeLocalToSlide(shape, 0f, midY, out x1, out y1);
            ShapeLocalToSlide(shape, shape.Width, midY, out x2, out y2);
            // Rejects boxes whose mapped span is shorter than 0.35.
            return Distance((x1, y1), (x2, y2)) >= 0.35f;
        }
    }
}
