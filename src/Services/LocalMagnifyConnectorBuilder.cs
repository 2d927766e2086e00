/*
 * Works out how the connector between a sample region (the r* rectangle) and its magnified inset
 * (the i* rectangle) attaches to each end, and returns it either as straight segments or as a
 * concave outline that can be added to a PowerPoint slide. TryBuildAttachmentCorners picks two
 * points on the sample side that faces the inset and two on the inset side that faces the sample,
 * taken from a circle arc or a rectangle edge; both public builders start from these corners. For
 * the concave form, a raster mask is filled with the quad of the four corners, any end circles and
 * two chord ellipses are erased from it, and the largest outer contour is mapped back to slide
 * units. TryAddConcaveFill turns that point list into a styled, tagged freeform shape. When
 * corners cannot be built, the line builder falls back to InsetFigureService.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;
using OpenCvSharp;

namespace EVNERIA.Services
{
    /// <summary>
    /// 局部放大链路绘制：四角凸填充 + 两侧圆挖空 + 椭圆边界布尔下凹（轮廓线）。
    /// </summary>
    internal static class LocalMagnifyConnectorBuilder
    {
        /// <summary>
        /// Office enumeration values passed as plain ints through late-bound calls: corner editing
        /// for BuildFreeform, line segments for AddNodes, and the true tri-state for Visible flags.
        /// </summary>
        private const int MsoEditingCorner = 1;
        private const int MsoSegmentLine = 0;
        private const int MsoTriStateTrue = -1;
        /// <summary>
        /// The longer side of the raster bounding box is scaled to this many pixels, so the traced
        /// outline is accurate to roughly 1/1100 of the connector's extent.
        /// </summary>
        private const int RasterLongEdge = 1100;

        /// <summary>
        /// Caps the two ellipse depths together at 72% of the distance between the top and bottom
        /// chord midpoints.
        /// </summary>
        private const float MaxSagSumRatio = 0.72f;
        /// <summary>
        /// Widens the chord ellipses' long semi-axis by 30% when either end is a circle, so the
        /// cut-out runs past the corners on the curved edge.
        /// </summary>
        private const float EllipseMajorExtend = 1.3f;

        #region Public API

        /// <summary>
        /// Returns false for null options or any non-positive size. When corners fail (centres
        /// under 1 unit apart), the result from
        /// InsetFigureService.TryComputeMagnifyConnectorSegments is used, and both segments are
        /// flagged as in use.
        /// </summary>
        internal static bool TryBuildLineSegments(
            float rL, float rT, float rW, float rH,
            float iL, float iT, float iW, float iH,
            InsetFigureUserOptions opt,
            out InsetFigureService.InsetConnectorSegment segA,
            out InsetFigureService.InsetConnectorSegment segB,
            out bool useSecondSegment)
        {
            segA = default;
            segB = default;
            useSecondSegment = false;

            if (opt == null || rW <= 0 || rH <= 0 || iW <= 0 || iH <= 0)
                return false;

            if (!TryBuildAttachmentCorners(rL, rT, rW, rH, iL, iT, iW, iH, opt,
                    out var tl, out var tr, out var br, out var bl,
                    out _, out _, out _,
                    out _, out _, out _))
            {
                if (InsetFigureService.TryComputeMagnifyConnectorSegments(
                        rL, rT, rW, rH, iL, iT, iW, iH, out segA, out segB))
                {
                    useSecondSegment = true;
                    return true;
                }
                return false;
            }

            // In single-line style, one line joins the midpoints of the two attachment
            // edges.
            if (opt.LocalConnectorStyle == LocalMagnifyConnectorStyle.SingleLine)
            {
                // tl and bl lie on the sample end and tr and br on the inset end, so midRect is
                // the sample-side point.
                var midRect = Mid(tl, bl);
                var midInset = Mid(tr, br);
                segA = new InsetFigureService.InsetConnectorSegment(midRect.X, midRect.Y, midInset.X, midInset.Y);
                return true;
            }

            // Two-line style joins top to top and bottom to bottom; the corner builder orders the
            // ends so the lines do not cross.
            segA = new InsetFigureService.InsetConnectorSegment(tl.X, tl.Y, tr.X, tr.Y);
            segB = new InsetFigureService.InsetConnectorSegment(bl.X, bl.Y, br.X, br.Y);
            useSecondSegment = true;
            return true;
        }

        /// <summary>
        /// Produces the closed outline in slide units; false means no usable shape and leaves path
        /// null.
        /// </summary>
        internal static bool TryBuildConcavePath(
            float rL, float rT, float rW, float rH,
            float iL, float iT, float iW, float iH,
            InsetFigureUserOptions opt,
            out List<(float X, float Y)> path)
        {
            path = null;
            if (opt == null || rW <= 0 || rH <= 0 || iW <= 0 || iH <= 0)
                return false;

            if (!TryBuildAttachmentCorners(rL, rT, rW, rH, iL, iT, iW, iH, opt,
                    out var tl, out var tr, out var br, out var bl,
                    out bool sampleCircle, out var sampleC, out var sampleR,
                    out bool magnifyCircle, out var magnifyC, out var magnifyR))
                return false;

            // A zero radius makes TryRasterBoolean skip erasing that end, because it only draws
            // circles larger than 0.75.
            if (!sampleCircle) sampleR = 0f;
            if (!magnifyCircle) magnifyR = 0f;
            float majorExtend = sampleCircle || magnifyCircle ? EllipseMajorExtend : 1f;

            // The centre of the four corners is the interior point that both ellipses use for
            // their inward direction; chord is the waist length between the midpoints of the tl–tr
            // and bl–br lines.
            var inward = Mid(Mid(tl, bl), Mid(tr, br));
            var chordTop = Mid(tl, tr);
            var chordBot = Mid(bl, br);
            float chord = Dist(chordTop, chordBot);
            if (chord < 2f)
                return false;

            // Intensity is clamped to 0–100 and sets halfRatio between 0.10 and 0.50; for example,
            // 50% gives 0.30.
            float intensity = Math.Max(0f, Math.Min(100f, opt.LocalConcaveIntensityPercent)) / 100f;
            float halfRatio = 0.10f + 0.40f * intensity;
            float halfSmall = 0.5f * Dist(tl, tr);
            float halfLarge = 0.5f * Dist(bl, br);
            if (halfSmall < 0.75f || halfLarge < 0.75f)
                return false;

            // Each depth is halfRatio times half its edge length, capped at 36% of chord but never
            // below 0.6. Example: chord 100, halfSmall 40, halfLarge 60, ratio 0.30 gives sagTop
            // 12 and sagBot 18.
            float sagCap = chord * 0.36f;
            float sagTop = Math.Max(0.6f, Math.Min(sagCap, halfSmall * halfRatio));
            float sagBot = Math.Max(0.6f, Math.Min(sagCap, halfLarge * halfRatio));
            if (sagTop + sagBot > chord * MaxSagSumRatio)
            {
                float scale = chord * MaxSagSumRatio / (sagTop + sagBot);
                sagTop *= scale;
                sagBot *= scale;
            }

            // The top ellipse sits on tl→tr and the bottom on br→bl, both centred on their edge
            // midpoints, so each erases a bite from one long side of the quad.
            if (!TryMakeEllipse(tl, tr, inward, sagTop, majorExtend, out var topFrame) ||
                !TryMakeEllipse(br, bl, inward, sagBot, majorExtend, out var botFrame))
                return false;

            return TryRasterBoolean(tl, tr, br, bl,
                sampleC, sampleR,
                magnifyC, magnifyR,
                topFrame, botFrame, out path);
        }

        #endregion

        #region Raster boolean (convex 8-fill + side circles + concave ellipses)

        /// <summary>
        /// The bounding box covers every drawn shape, and the mask adds 6 pixels of padding on each
        /// side so contours never touch the border. The quad is filled with 255, then circles and
        /// ellipses are erased with 0, and the largest outer contour by absolute area is returned.
        /// It returns false for a tiny box, a mask over 6,000,000 pixels, no contour, a contour
        /// under 6 points or 4 px² of area, or any exception.
        /// </summary>
        private static bool TryRasterBoolean(
            (float X, float Y) tl, (float X, float Y) tr,
            (float X, float Y) br, (float X, float Y) bl,
            (float X, float Y) leftC, float leftR,
            (float X, float Y) rightC, float rightR,
            EllipseFrame eTop, EllipseFrame eBot,
            out List<(float X, float Y)> path)
        {
            path = null;
            float minX = float.MaxValue, minY = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue;

            // Local accumulator that grows the bounding box; the circle and ellipse helpers feed
            // it as well.
            void Acc(float x, float y)
            {
                if (x < minX) minX = x;
                if (y < minY) minY = y;
                if (x > maxX) maxX = x;
                if (y > maxY) maxY = y;
            }

            Acc(tl.X, tl.Y); Acc(tr.X, tr.Y); Acc(br.X, br.Y); Acc(bl.X, bl.Y);
            // Circles with a radius of 0.75 or less are neither measured nor drawn; the same
            // threshold is used below.
            if (leftR > 0.75f)
            { Acc(leftC.X - leftR, leftC.Y - leftR); Acc(leftC.X + leftR, leftC.Y + leftR); }
            if (rightR > 0.75f)
            { Acc(rightC.X - rightR, rightC.Y - rightR); Acc(rightC.X + rightR, rightC.Y + rightR); }
            AccEllipse(eTop, Acc);
            AccEllipse(eBot, Acc);

            float w = maxX - minX;
            float h = maxY - minY;
            if (w < 1f || h < 1f)
                return false;

            // Example: a 200×100 box gives scale 5.5 and a 1112×562 mask once the 12-pixel padding
            // is added.
            float scale = RasterLongEdge / Math.Max(w, h);

            // Maps a slide point to a mask pixel, with the 6-pixel offset; the contour loop below
            // inverts this by subtracting 6 and dividing by scale.
            Point Px((float X, float Y) p)
            {
                return new Point(
                    (int)Math.Round((p.X - minX) * scale) + 6,
                    (int)Math.Round((p.Y - minY) * scale) + 6);
            }

            int mw = (int)Math.Ceiling(w * scale) + 12;
            int mh = (int)Math.Ceiling(h * scale) + 12;
            if (mw < 8 || mh < 8 || (long)mw * mh > 6_000_000)
                return false;

            try
            {
                using var mask = new Mat(mh, mw, MatType.CV_8UC1, Scalar.All(0));
                var quad = new[] { Px(tl), Px(tr), Px(br), Px(bl) };
                // Corners are passed in perimeter order tl, tr, br, bl so the polygon is not
                // self-crossing.
                Cv2.FillConvexPoly(mask, quad, Scalar.All(255), LineTypes.Link8, 0);

                // Erasing the end circles removes the part of the quad that overlaps a round
                // sample or inset.
                if (leftR > 0.75f)
                    Cv2.Circle(mask, Px(leftC), (int)Math.Round(leftR * scale), Scalar.All(0), -1, LineTypes.Link8, 0);
                if (rightR > 0.75f)
                    Cv2.Circle(mask, Px(rightC), (int)Math.Round(rightR * scale), Scalar.All(0), -1, LineTypes.Link8, 0);

                // Erasing only works after the quad fill; among the erasing steps, order does not
                // matter because all of them write 0.
                DrawEllipse(mask, eTop, minX, minY, scale, 6, 0);
                DrawEllipse(mask, eBot, minX, minY, scale, 6, 0);

                // External retrieval keeps outer boundaries only, and erasing can split the mask
                // into pieces, so only the largest piece is kept. ApproxSimple collapses straight
                // pixel runs to their end points, which keeps the node count low.
                Cv2.FindContours(mask, out Point[][] contours, out HierarchyIndex[] hierarchy, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
                if (contours == null || contours.Length == 0)
                    return false;
                var best = contours[0];
                double bestArea = Math.Abs(Cv2.ContourArea(best));
                for (int i = 1; i < contours.Length; i++)
                {
                    double a = Math.Abs(Cv2.ContourArea(contours[i]));
                    if (a > bestArea)
                    {
                        bestArea = a;
                        best = contours[i];
                    }
                }
                if (best.Length < 6 || bestArea < 4)
                    return false;

                var pts = new List<(float X, float Y)>(best.Length);
                foreach (var pt in best)
                    pts.Add(((pt.X - 6) / scale + minX, (pt.Y - 6) / scale + minY));
                path = pts;
                return path.Count >= 3;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the same mapping and padding as Px. Axes are rounded to at least 1 pixel, and the
        /// rotation comes from the along-chord vector, so A lies on the chord and B is
        /// perpendicular to it; InX/InY play no part in the drawing. Thickness -1 fills the
        /// ellipse.
        /// </summary>
        private static void DrawEllipse(Mat mask, EllipseFrame e, float minX, float minY, float scale, int pad, int fillValue)
        {
            int cx = (int)Math.Round((e.MidX - minX) * scale) + pad;
            int cy = (int)Math.Round((e.MidY - minY) * scale) + pad;
            int ax = Math.Max(1, (int)Math.Round(e.A * scale));
            int ay = Math.Max(1, (int)Math.Round(e.B * scale));
            double angle = Math.Atan2(e.AlongY, e.AlongX) * 180.0 / Math.PI;
            Cv2.Ellipse(mask,
                new Point(cx, cy),
                new Size(ax, ay),
                angle,
                0, 360,
                Scalar.All(fillValue),
                -1, LineTypes.Link8, 0);
        }

        /// <summary>
        /// Grows the box around the ellipse centre by |A·Along| + |B·In| on each axis.
        /// </summary>
        private static void AccEllipse(EllipseFrame e, Action<float, float> acc)
        {
            float hw = Math.Abs(e.A * e.AlongX) + Math.Abs(e.B * e.InX);
            float hh = Math.Abs(e.A * e.AlongY) + Math.Abs(e.B * e.InY);
            acc(e.MidX - hw, e.MidY - hh);
            acc(e.MidX + hw, e.MidY + hh);
        }

        #endregion

        #region Ellipse geometry

        /// <summary>
        /// Centre, unit vector along the chord, unit vector toward the interior point, and the
        /// semi-axes A (along the chord) and B (depth).
        /// </summary>
        private struct EllipseFrame
        {
            public float MidX, MidY;
            public float AlongX, AlongY;
            public float InX, InY;
            public float A, B;
        }

        /// <summary>沿弦方向构造下凹椭圆；圆形区域时按 majorExtend 外扩长半轴。</summary>
        private static bool TryMakeEllipse(
            (float X, float Y) from, (float X, float Y) to,
            (float X, float Y) interior, float sag, float majorExtend,
            out EllipseFrame e)
        {
            e = default;
            var mid = Mid(from, to);
            float ax = to.X - from.X, ay = to.Y - from.Y;
            float chord = (float)Math.Sqrt(ax * ax + ay * ay);
            // Chords shorter than 1.5 units, or an interior point on the chord midpoint, give no
            // direction, so no ellipse is made.
            if (chord < 1.5f)
                return false;

            float ix = interior.X - mid.X, iy = interior.Y - mid.Y;
            float il = (float)Math.Sqrt(ix * ix + iy * iy);
            if (il < 1e-3f)
                return false;

            e.MidX = mid.X;
            e.MidY = mid.Y;
            e.AlongX = ax / chord;
            e.AlongY = ay / chord;
            e.InX = ix / il;
            e.InY = iy / il;
            // Example: chord 40 gives A = 20, or 26 with the 1.3 extension; B never drops below
            // 0.5.
            e.A = chord * 0.5f * Math.Max(1f, majorExtend);
            e.B = Math.Max(0.5f, sag);
            return true;
        }

        /// <summary>由弦与内侧方向求侧圆的圆心与半径。</summary>
        private static bool TrySideCircle(
            (float X, float Y) a, (float X, float Y) b,
            (float X, float Y) interior,
            out (float X, float Y) center, out float radius)
        {
            center = default;
            radius = 0f;
            var mid = Mid(a, b);
            float chordDx = b.X - a.X, chordDy = b.Y - a.Y;
            float halfChord = 0.5f * (float)Math.Sqrt(chordDx * chordDx + chordDy * chordDy);
            if (halfChord < 0.75f)
                return false;

            float ix = interior.X - mid.X, iy = interior.Y - mid.Y;
            float il = (float)Math.Sqrt(ix * ix + iy * iy);
            if (il < 1e-3f)
                return false;

            float sag = Math.Max(0.5f, halfChord * 0.30f);
            radius = halfChord * halfChord / (2f * sag) + sag * 0.5f;
            float ux = ix / il, uy = iy / il;
            center = (mid.X - ux * (radius - sag), mid.Y - uy * (radius - sag));
            return radius > 1f;
        }

        #endregion

        #region Corners

        /// <summary>
        /// u points from the sample centre to the inset centre, and n is u turned 90°. Points on
        /// the −n side become "top" at both ends, which keeps tl–tr and bl–br parallel-ordered.
        /// Radii are returned only for circle ends.
        /// </summary>
        private static bool TryBuildAttachmentCorners(
            float rL, float rT, float rW, float rH,
            float iL, float iT, float iW, float iH,
            InsetFigureUserOptions opt,
            out (float X, float Y) tl, out (float X, float Y) tr,
            out (float X, float Y) br, out (float X, float Y) bl,
            out bool sampleCircle, out (float X, float Y) sampleC, out float sampleR,
            out bool magnifyCircle, out (float X, float Y) magnifyC, out float magnifyR)
        {
            tl = tr = br = bl = default;
            sampleC = magnifyC = default;
            sampleR = magnifyR = 0f;
            sampleCircle = opt.LocalSampleUseCircle;
            magnifyCircle = opt.LocalMagnifyUseCircle;

            sampleC = Center(rL, rT, rW, rH);
            magnifyC = Center(iL, iT, iW, iH);
            float dx = magnifyC.X - sampleC.X, dy = magnifyC.Y - sampleC.Y;
            float dist = (float)Math.Sqrt(dx * dx + dy * dy);
            if (dist < 1f)
                return false;

            float ux = dx / dist, uy = dy / dist;
            float nx = -uy, ny = ux;
            // Opening angles are clamped to 20–300° and then to 1.6π (288°) before halving.
            // Example: 90° places the two points ±45° either side of the axis.
            float openS = Math.Max(20f, Math.Min(300f, opt.LocalConcaveSmallOpenDeg)) * (float)Math.PI / 180f;
            float openL = Math.Max(20f, Math.Min(300f, opt.LocalConcaveLargeOpenDeg)) * (float)Math.PI / 180f;
            float halfAng = Math.Min(openS, 1.6f * (float)Math.PI) * 0.5f;
            float halfAngL = Math.Min(openL, 1.6f * (float)Math.PI) * 0.5f;

            if (sampleCircle)
            {
                // The circle is inscribed in the box using half the shorter side.
                sampleR = Math.Min(rW, rH) * 0.5f;
                tl = PointOnRay(sampleC, ux, uy, nx, ny, sampleR, -halfAng);
                bl = PointOnRay(sampleC, ux, uy, nx, ny, sampleR, halfAng);
            }
            else
            {
                RectFacingEdgeCorners(rL, rT, rW, rH, ux, uy, nx, ny, out tl, out bl);
            }

            if (magnifyCircle)
            {
                magnifyR = Math.Min(iW, iH) * 0.5f;
                // The inset end uses −u so its arc faces back toward the sample, while sharing n
                // keeps top and bottom on the same side.
                tr = PointOnRay(magnifyC, -ux, -uy, nx, ny, magnifyR, -halfAngL);
                br = PointOnRay(magnifyC, -ux, -uy, nx, ny, magnifyR, halfAngL);
            }
            else
            {
                RectFacingEdgeCorners(iL, iT, iW, iH, -ux, -uy, nx, ny, out tr, out br);
            }

            return true;
        }

        /// <summary>
        /// Chooses the rectangle edge through which a ray from the centre along out leaves the box
        /// by comparing |outX|·H with |outY|·W; ties go to the left or right edge. Example: W 100,
        /// H 50, out (0.8, 0.6) gives 40 &lt; 60, so the bottom edge is used.
        /// </summary>
        private static void RectFacingEdgeCorners(
            float L, float T, float W, float H,
            float outX, float outY, float perpX, float perpY,
            out (float X, float Y) top, out (float X, float Y) bot)
        {
            (float X, float Y) p1, p2;
            if (Math.Abs(outX) * H >= Math.Abs(outY) * W)
            {
                if (outX >= 0)
                {
                    p1 = (L + W, T);
                    p2 = (L + W, T + H);
                }
                else
                {
                    p1 = (L, T);
                    p2 = (L, T + H);
                }
            }
            else if (outY >= 0)
            {
                p1 = (L, T + H);
                p2 = (L + W, T + H);
            }
            else
            {
                p1 = (L, T);
                p2 = (L + W, T);
            }

            var mid = Mid(p1, p2);
            float d1 = (p1.X - mid.X) * perpX + (p1.Y - mid.Y) * perpY;
            float d2 = (p2.X - mid.X) * perpX + (p2.Y - mid.Y) * perpY;
            // The corner with the smaller projection on perp is top, which matches the −n
            // convention of the circle case.
            if (d1 <= d2)
            {
                top = p1;
                bot = p2;
            }
            else
            {
                top = p2;
                bot = p1;
            }
        }

        /// <summary>
        /// Point at distance r from c, at angle ang measured from axis toward perp.
        /// </summary>
        private static (float X, float Y) PointOnRay(
            (float X, float Y) c, float axisX, float axisY,
            float perpX, float perpY, float r, float ang)
        {
            float ca = (float)Math.Cos(ang), sa = (float)Math.Sin(ang);
            return (c.X + r * (axisX * ca + perpX * sa),
                c.Y + r * (axisY * ca + perpY * sa));
        }

        #endregion

        #region Geometry utilities

        private static float FacingHalfExtent(float w, float h, float dirX, float dirY)
        {
            float hw = w * 0.5f, hh = h * 0.5f;
            float tx = Math.Abs(dirX) > 1e-6f ? hw / Math.Abs(dirX) : float.MaxValue;
            float ty = Math.Abs(dirY) > 1e-6f ? hh / Math.Abs(dirY) : float.MaxValue;
            float t = Math.Min(tx, ty);
            if (float.IsInfinity(t) || t <= 0 || t > 1e6f)
                return Math.Max(hw, hh);
            return t;
        }

        private static float FacingEdgeHalfLen(float w, float h, float dirX, float dirY)
        {
            float hw = w * 0.5f, hh = h * 0.5f;
            float tx = Math.Abs(dirX) > 1e-6f ? hw / Math.Abs(dirX) : float.MaxValue;
            float ty = Math.Abs(dirY) > 1e-6f ? hh / Math.Abs(dirY) : float.MaxValue;
            return tx <= ty ? hh : hw;
        }

        private static bool IsCircleLike(float w, float h, bool prefer)
        {
            if (!prefer) return false;
            float maxSide = Math.Max(w, h), minSide = Math.Max(1f, Math.Min(w, h));
            return maxSide / minSide < 1.12f;
        }

        #endregion

        #region PowerPoint fill

        /// <summary>
        /// Builds a freeform from path[0] with a straight segment to each later point, then applies
        /// the solid fill, the line style and the tags. Returns null on bad input or on any failure
        /// of the late-bound COM calls.
        /// </summary>
        internal static Shape TryAddConcaveFill(
            Slide slide,
            string gid,
            IReadOnlyList<(float X, float Y)> path,
            InsetFigureUserOptions opt,
            InsetDecorLineStyle lineStyle)
        {
            if (slide == null || path == null || path.Count < 3 || opt == null)
                return null;

            try
            {
                dynamic dynSlide = slide;
                dynamic freeShape = dynSlide.Shapes.BuildFreeform(
                    MsoEditingCorner,
                    path[0].X,
                    path[0].Y);
                for (int i = 1; i < path.Count; i++)
                {
                    freeShape.AddNodes(
                        MsoSegmentLine,
                        1,
                        path[i].X,
                        path[i].Y);
                }

                Shape shape = (Shape)freeShape.ConvertToShape();
                dynamic sh = shape;
                sh.Fill.Visible = MsoTriStateTrue;
                sh.Fill.Solid();
                sh.Fill.ForeColor.RGB = opt.LocalConcaveFillOleRgb;

                // Opacity is clamped to 0–100 and converted to transparency; for example, 80%
                // opacity becomes 0.2.
                float tp = Math.Max(0f, Math.Min(100f, opt.LocalConcaveFillOpacityPercent));
                sh.Fill.Transparency = 1f - tp / 100f;
                sh.Line.Visible = MsoTriStateTrue;
                sh.Line.Weight = lineStyle.WeightPt;
                sh.Line.DashStyle = lineStyle.DashStyle;
                sh.Line.ForeColor.RGB = lineStyle.ColorOleRgb;
                try
                {
                    sh.ZOrder(0);
                }
                catch
                {
                    /* ZOrder 顶置；部分环境报错时忽略 */
                }

                // Tags the shape as inset decoration kind "3" with its group id so it can be found
                // alongside the rest of the inset group.
                InsetFigureTags.SetOrAdd(shape, "EVNERIA_INSET_DECOR", "3");
                InsetFigureTags.SetOrAdd(shape, "EVNERIA_INSET_GID", gid);
                return shape;
            }
            catch
            {
                return null;
            }
        }

        #endregion

        #region Helpers

        private static (float X, float Y) Center(float l, float t, float w, float h)
        {
            return (l + w * 0.5f, t + h * 0.5f);
        }

        /// <summary>
        /// Midpoint, used for edge midpoints, chord midpoints and the interior point.
        /// </summary>
        private static (float X, float Y) Mid((float X, float Y) a, (float X, float Y) b)
        {
            return ((a.X + b.X) * 0.5f, (a.Y + b.Y) * 0.5f);
        }

        private static float Dist((float X, float Y) a, (float X, float Y) b)
        {
            float dx = a.X - b.X, dy = a.Y - b.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        #endregion
    }
}
