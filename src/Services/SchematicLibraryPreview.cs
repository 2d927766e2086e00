/*
 * Paints preview backgrounds and builds a two-part looping arrow icon with GDI+. The backdrop
 * helper maps a stored setting string to a backdrop kind, then fills a rectangle or bitmap with a
 * solid colour or a checkerboard. The geometry helper samples a stadium-shaped centre line and
 * cuts one half of it. It trims both ends and offsets the line into a band, then closes it with a
 * pointed head and a notched tail. DrawPreview fills two such halves with opposite gradients, and
 * the options class holds the clamped size, thickness and tip values that feed it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace EVNERIA.Services
{
    /// <summary>
    /// Translates between backdrop setting strings, backdrop kinds and fill colours, and paints the
    /// chosen backdrop.
    /// </summary>
    internal static class SchematicLibraryPreviewBackdrop
    {
        public const string IdDark = "dark";
        public const string IdLight = "light";
        public const string IdChecker = "checker";

        private static readonly Color DarkColor = Color.FromArgb(255, 32, 36, 44);
        private static readonly Color LightColor = Color.FromArgb(255, 245, 247, 250);
        private static readonly Color CheckerA = Color.FromArgb(255, 48, 52, 60);
        private static readonly Color CheckerB = Color.FromArgb(255, 28, 31, 38);

        public static readonly string[] DisplayNames = { "深色", "浅色", "棋盘格" };

        /// <summary>
        /// Trims and lower-cases the input, so "LIGHT " and "white" both give Light; null, blank,
        /// "dark" and any unknown text fall through to Dark.
        /// </summary>
        public static SchematicLibraryPreviewBackdropKind Parse(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return SchematicLibraryPreviewBackdropKind.Dark;
            switch (raw.Trim().ToLowerInvariant())
            {
                case IdLight:
                case "white":
                case "浅色":
                    return SchematicLibraryPreviewBackdropKind.Light;
                case IdChecker:
                case "checkerboard":
                case "棋盘格":
                    return SchematicLibraryPreviewBackdropKind.Checker;
                default:
                    return SchematicLibraryPreviewBackdropKind.Dark;
            }
        }

        /// <summary>
        /// Reads the stored settings on every call, so a changed setting takes effect on the next
        /// call without any cache.
        /// </summary>
        public static SchematicLibraryPreviewBackdropKind Current()
        {
            return Parse(SchematicAssetLibrarySettingsStore.Load().PreviewBackdrop);
        }

        /// <summary>
        /// Inverse of Parse for the canonical ids: Parse(ToSettingId(k)) returns k for each of the
        /// three kinds.
        /// </summary>
        public static string ToSettingId(SchematicLibraryPreviewBackdropKind kind)
        {
            switch (kind)
            {
                case SchematicLibraryPreviewBackdropKind.Light: return IdLight;
                case SchematicLibraryPreviewBackdropKind.Checker: return IdChecker;
                default: return IdDark;
            }
        }

        public static Color SolidBackColor(SchematicLibraryPreviewBackdropKind kind)
        {
            switch (kind)
            {
                case SchematicLibraryPreviewBackdropKind.Light: return LightColor;
                // The checker kind reports the darker checker colour, which is also the colour of
                // the first cell Fill paints, so a solid fallback matches the pattern.
                case SchematicLibraryPreviewBackdropKind.Checker: return CheckerB;
                default: return DarkColor;
            }
        }

        /// <summary>
        /// Solid kinds fill bounds in one call; the checker kind paints square cells of side cell,
        /// clamped to at least 4, row by row. Empty bounds or a null Graphics do nothing.
        /// </summary>
        public static void Fill(Graphics g, Rectangle bounds, SchematicLibraryPreviewBackdropKind kind, int cell = 8)
        {
            if (g == null || bounds.Width < 1 || bounds.Height < 1)
                return;
            if (kind != SchematicLibraryPreviewBackdropKind.Checker)
            {
                using (var brush = new SolidBrush(SolidBackColor(kind)))
                    g.FillRectangle(brush, bounds);
                return;
            }

            cell = Math.Max(4, cell);
            using (var brushA = new SolidBrush(CheckerA))
            using (var brushB = new SolidBrush(CheckerB))
            {
                // Snaps the grid start down to a multiple of cell: Left 13 with cell 8 gives
                // startX 8. Cells are drawn full size, so edge cells can reach past bounds.
                int startX = bounds.Left - (bounds.Left % cell);
                int startY = bounds.Top - (bounds.Top % cell);
                for (int y = startY; y < bounds.Bottom; y += cell)
                {
                    for (int x = startX; x < bounds.Right; x += cell)
                    {
                        // Parity is counted from the snapped start, so the cell at (startX,
                        // startY) has sum 0 and gets brushB; its right and lower neighbours get
                        // brushA.
                        bool useA = (((x - startX) / cell) + ((y - startY) / cell)) % 2 != 0;
                        g.FillRectangle(useA ? brushA : brushB, x, y, cell, cell);
                    }
                }
            }
        }

        public static void FillBitmap(Bitmap bmp, SchematicLibraryPreviewBackdropKind kind, int cell = 8)
        {
            if (bmp == null)
                return;
            using (var g = Graphics.FromImage(bmp))
            {
                // SourceCopy makes the fill replace the bitmap's existing pixels, alpha included,
                // instead of blending over them.
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                Fill(g, new Rectangle(0, 0, bmp.Width, bmp.Height), kind, cell);
            }
        }
    }

    /// <summary>
    /// Builds and paints polygon outlines for a looping two-arrow icon from a sampled stadium
    /// centre line.
    /// </summary>
    internal static class SchematicLoopArrowGeometry
    {
        /// <summary>viaRight：经右侧半圆从上箭头回到下箭头；否则经左侧。</summary>
        public static List<PointF> BuildHalfChevron(
            float cx,
            float cy,
            float outerW,
            float outerH,
            float thickness,
            bool viaRight,
            float tipLen)
        {
            var outline = new List<PointF>();
            // Too small a box or band gives an empty list, which DrawFilled then skips.
            if (outerW < 8f || outerH < 8f || thickness < 2f)
                return outline;

            float half = thickness * 0.5f;
            // Caps the head length at a fifth of the smaller outer side, but never below 0.55 of
            // the band thickness. For example, outer 90×60, thickness 10 and a requested length of
            // 12 stay at 12, so lead is 8.64.
            tipLen = Math.Max(thickness * 0.55f, Math.Min(tipLen, Math.Min(outerW, outerH) * 0.2f));
            float lead = tipLen * 0.72f;

            // The centre line is inset by half the thickness on each side, so the band's outer
            // edge lands on the outer size.
            float spineW = Math.Max(4f, outerW - thickness);
            float spineH = Math.Max(4f, outerH - thickness);
            var ring = SampleStadiumClosed(cx, cy, spineW, spineH, 96);
            if (ring.Count < 16)
                return outline;

            // The top and bottom centre points split the ring into right and left halves; the
            // nearest sample is used because the exact point may not be sampled.
            int topIdx = FindNearestIndex(ring, cx, cy - spineH * 0.5f);
            int botIdx = FindNearestIndex(ring, cx, cy + spineH * 0.5f);
            int i0, i1;
            if (viaRight)
            {
                i0 = topIdx;
                i1 = botIdx;
            }
            else
            {
                i0 = botIdx;
                i1 = topIdx;
            }

            // The ring runs clockwise on screen, so walking forward from the top reaches the
            // bottom through the right side; walking forward from the bottom reaches the top
            // through the left side.
            var spine = ExtractForward(ring, i0, i1);
            if (spine.Count < 4)
                return outline;

            PointF startPt, endPt, startTan, endTan;
            // Cuts lead length off both ends to leave room for the head and the tail notch; the
            // trimmed end points and their directions anchor those shapes.
            TrimSpineEnds(spine, lead, out startPt, out endPt, out startTan, out endTan);
            if (spine.Count < 3)
                return outline;

            var left = new List<PointF>();
            var right = new List<PointF>();
            for (int i = 0; i < spine.Count; i++)
            {
                var tan = TangentAt(spine, i);
                // The normal points away from the stadium centre, so left holds the outer edge and
                // right the inner edge of the band.
                var normal = OutwardNormal(spine[i], cx, cy, tan);
                left.Add(new PointF(spine[i].X + normal.X * half, spine[i].Y + normal.Y * half));
                right.Add(new PointF(spine[i].X - normal.X * half, spine[i].Y - normal.Y * half));
            }

            // The last outer point is left out because the head's outer wing takes its place.
            for (int i = 0; i < left.Count - 1; i++)
                outline.Add(left[i]);

            var A1 = left[left.Count - 1];
            var B1 = right[right.Count - 1];
            // The tip sticks out tipLen beyond the trimmed end along the end direction.
            var tip = new PointF(endPt.X + endTan.X * tipLen, endPt.Y + endTan.Y * tipLen);
            var normalEnd = OutwardNormal(endPt, cx, cy, endTan);
            // The wings sit half the thickness to each side and a little behind the end, so the
            // head base spans the band width. Each wing is then pulled 65% of the way from the
            // last edge point toward this spot.
            var wingL = new PointF(endPt.X - endTan.X * (tipLen * 0.05f) + normalEnd.X * half, endPt.Y - endTan.Y * (tipLen * 0.05f) + normalEnd.Y * half);
            var wingR = new PointF(endPt.X - endTan.X * (tipLen * 0.05f) - normalEnd.X * half, endPt.Y - endTan.Y * (tipLen * 0.05f) - normalEnd.Y * half);
            wingL = Lerp(A1, wingL, 0.65f);
            wingR = Lerp(B1, wingR, 0.65f);

            outline.Add(wingL);
            outline.Add(tip);
            outline.Add(wingR);

            // Walks the inner edge backwards so the polygon goes out along the outer side and back
            // along the inner side without crossing.
            for (int i = right.Count - 2; i >= 0; i--)
                outline.Add(right[i]);

            var Aout = left[0];
            var Bout = right[0];
            // The tail is a V notch: the point cut in from the start lies 0.58·tipLen forward
            // along the band centre, between inner and outer start points moved forward by
            // 0.08·tipLen.
            float notch = tipLen * 0.58f;
            var notchPt = new PointF(startPt.X + startTan.X * notch, startPt.Y + startTan.Y * notch);
            var outerStart = new PointF(Aout.X + startTan.X * (tipLen * 0.08f), Aout.Y + startTan.Y * (tipLen * 0.08f));
            var innerStart = new PointF(Bout.X + startTan.X * (tipLen * 0.08f), Bout.Y + startTan.Y * (tipLen * 0.08f));
            // The first inner point, right[0], was appended last and is swapped for the moved
            // inner start. The polygon then closes from outerStart back to left[0].
            if (outline.Count > 0)
                outline[outline.Count - 1] = innerStart;
            outline.Add(notchPt);
            outline.Add(outerStart);

            return outline;
        }

        /// <summary>
        /// Fits the icon to 90% of the box, centred. For a 100×60 box, outer is 90×54; a ratio of
        /// 0.08 gives thickness 4.32 and a tip ratio of 1.2 gives tipLen about 5.18.
        /// </summary>
        public static void DrawPreview(Graphics g, RectangleF box, Color baseColor, float thicknessRatio, float tipRatio)
        {
            if (g == null || box.Width < 8f || box.Height < 8f)
                return;
            float cx = box.X + box.Width * 0.5f;
            float cy = box.Y + box.Height * 0.5f;
            float outerW = box.Width * 0.9f;
            float outerH = box.Height * 0.9f;
            // These clamp ranges match the ranges SchematicLoopArrowOptions.Normalize applies to
            // ThicknessPct, as a fraction, and to TipRatio.
            float thickness = Math.Max(2.5f, Math.Min(outerW, outerH) * Clamp(thicknessRatio, 0.06f, 0.32f));
            float tipLen = Math.Max(4f, thickness * Clamp(tipRatio, 0.7f, 1.6f));

            var dark = Darken(baseColor, 0.32f);
            var light = Lighten(baseColor, 0.38f);
            var hi = Lighten(baseColor, 0.65f);
            // The right half and the left half get gradient angles 180° apart, so the shading runs
            // opposite ways on the two halves.
            DrawFilled(g, BuildHalfChevron(cx, cy, outerW, outerH, thickness, true, tipLen), dark, light, hi, 95f);
            DrawFilled(g, BuildHalfChevron(cx, cy, outerW, outerH, thickness, false, tipLen), dark, light, hi, 275f);
        }

        public static List<PointF> SampleStadiumClosed(float cx, float cy, float w, float h, int density)
        {
            // Returns the open ring as is; its last point stops short of the first, and callers
            // treat it as cyclic through index wrapping.
            return SampleStadiumClockwiseOpen(cx, cy, w, h, density);
        }

        public static List<PointF> SampleStadiumClockwiseOpen(float cx, float cy, float w, float h, int density)
        {
            var pts = new List<PointF>();
            if (w < 4f || h < 4f)
                return pts;
            // Densities below 12 are raised to 12. The quarter caps get density/2 steps, the half
            // cap gets density steps, and each straight edge gets density/3 steps.
            density = Math.Max(12, density);

            // The wider case has round caps on the left and right with straight edges top and
            // bottom, and the taller case turns this sideways. Sampling starts at angle 0 of the
            // right cap in the wider case and at angle π/2 of the bottom cap in the taller case,
            // and runs clockwise in screen coordinates, which have y pointing down.
            if (w >= h)
            {
                float r = h * 0.5f;
                float capX = cx - (w * 0.5f - r);
                float capR = cx + (w * 0.5f - r);
                float topY = cy - r;
                float botY = cy + r;
                int arcSeg = Math.Max(6, density / 2);
                int straightSeg = Math.Max(4, density / 3);

                AppendArc(pts, capR, cy, r, 0f, (float)(Math.PI * 0.5), arcSeg, true);
                AppendLine(pts, capR, botY, capX, botY, straightSeg);
                AppendArc(pts, capX, cy, r, (float)(Math.PI * 0.5), (float)(Math.PI * 1.5), density, true);
                AppendLine(pts, capX, topY, capR, topY, straightSeg);
                // The closing quarter arc leaves out its end point, because that point is the
                // ring's first point.
                AppendArc(pts, capR, cy, r, (float)(-Math.PI * 0.5), 0f, arcSeg, false);
            }
            else
            {
                float r = w * 0.5f;
                float topCapY = cy - (h * 0.5f - r);
                float botCapY = cy + (h * 0.5f - r);
                float leftX = cx - r;
                float rightX = cx + r;
                int arcSeg = Math.Max(6, density / 2);
                int straightSeg = Math.Max(4, density / 3);

                // The taller layout starts at the bottom-most point and goes up the left side,
                // over the top cap and down the right side.
                AppendArc(pts, cx, botCapY, r, (float)(Math.PI * 0.5), (float)Math.PI, arcSeg, true);
                AppendLine(pts, leftX, botCapY, leftX, topCapY, straightSeg);
                AppendArc(pts, cx, topCapY, r, (float)Math.PI, (float)(Math.PI * 2.0), density, true);
                AppendLine(pts, rightX, topCapY, rightX, botCapY, straightSeg);
                AppendArc(pts, cx, botCapY, r, 0f, (float)(Math.PI * 0.5), arcSeg, false);
            }

            return pts;
        }

        /// <summary>
        /// Removes trim length from each end by dropping whole segments and then moving the new end
        /// point part way along the next segment. Each end stops early once only 4 points remain.
        /// Near-zero segments are dropped without counting toward the length.
        /// </summary>
        private static void TrimSpineEnds(
            List<PointF> spine,
            float trim,
            out PointF startPt,
            out PointF endPt,
            out PointF startTan,
            out PointF endTan)
        {
            startPt = spine[0];
            endPt = spine[spine.Count - 1];
            // These first direction values are only defaults; they are worked out again from the
            // trimmed spine at the end.
            startTan = Unit(Sub(spine[Math.Min(1, spine.Count - 1)], spine[0]));
            endTan = Unit(Sub(spine[spine.Count - 1], spine[Math.Max(0, spine.Count - 2)]));

            float acc = 0f;
            while (spine.Count > 4 && acc < trim)
            {
                float seg = Dist(spine[0], spine[1]);
                if (seg < 0.001f)
                {
                    spine.RemoveAt(0);
                    continue;
                }
                if (acc + seg <= trim)
                {
                    acc += seg;
                    spine.RemoveAt(0);
                    continue;
                }
                // Example: trim 6 with segments 4 and 4; the first is dropped (acc 4), then t =
                // 2/4 = 0.5 moves the start to the midpoint of the second.
                float t = (trim - acc) / seg;
                spine[0] = Lerp(spine[0], spine[1], t);
                break;
            }

            acc = 0f;
            while (spine.Count > 4 && acc < trim)
            {
                int n = spine.Count;
                float seg = Dist(spine[n - 2], spine[n - 1]);
                if (seg < 0.001f)
                {
                    spine.RemoveAt(n - 1);
                    continue;
                }
                if (acc + seg <= trim)
                {
                    acc += seg;
                    spine.RemoveAt(spine.Count - 1);
                    continue;
                }
                // The same cut taken from the far end: t is measured from spine[n-2], so 1 −
                // fraction leaves the remaining length inside the kept part.
                float t = 1f - ((trim - acc) / seg);
                spine[spine.Count - 1] = Lerp(spine[n - 2], spine[n - 1], t);
                break;
            }

            startPt = spine[0];
            endPt = spine[spine.Count - 1];
            startTan = Unit(Sub(spine[Math.Min(1, spine.Count - 1)], spine[0]));
            endTan = Unit(Sub(spine[spine.Count - 1], spine[Math.Max(0, spine.Count - 2)]));
        }

        /// <summary>
        /// Picks whichever perpendicular of tan points away from (cx, cy). This is outward because
        /// the stadium is convex and centred there.
        /// </summary>
        private static PointF OutwardNormal(PointF p, float cx, float cy, PointF tan)
        {
            var n1 = new PointF(-tan.Y, tan.X);
            var n2 = new PointF(tan.Y, -tan.X);
            var toCenter = new PointF(cx - p.X, cy - p.Y);
            return (n1.X * toCenter.X + n1.Y * toCenter.Y) < 0f ? Unit(n1) : Unit(n2);
        }

        /// <summary>
        /// Uses a central difference inside the list and one-sided differences at the ends; fewer
        /// than two points give (1, 0).
        /// </summary>
        private static PointF TangentAt(List<PointF> pts, int i)
        {
            if (pts.Count < 2)
                return new PointF(1f, 0f);
            if (i <= 0)
                return Unit(Sub(pts[1], pts[0]));
            if (i >= pts.Count - 1)
                return Unit(Sub(pts[pts.Count - 1], pts[pts.Count - 2]));
            return Unit(Sub(pts[i + 1], pts[i - 1]));
        }

        /// <summary>
        /// Walks forward from start to end, wrapping past the last index, and includes both ends.
        /// The guard caps the walk at n+1 points, and start equal to end gives a single point.
        /// </summary>
        private static List<PointF> ExtractForward(List<PointF> ring, int start, int end)
        {
            int n = ring.Count;
            var path = new List<PointF>();
            start = Mod(start, n);
            end = Mod(end, n);
            int i = start;
            for (int guard = 0; guard <= n; guard++)
            {
                path.Add(ring[i]);
                if (i == end)
                    break;
                i = (i + 1) % n;
            }

            return path;
        }

        private static void DrawFilled(Graphics g, List<PointF> pts, Color c0, Color c1, Color c2, float angleDeg)
        {
            if (pts == null || pts.Count < 3)
                return;
            using (var path = new GraphicsPath())
            {
                path.AddPolygon(pts.ToArray());
                RectangleF bounds = path.GetBounds();
                if (bounds.Width < 1f || bounds.Height < 1f)
                    return;
                // The gradient spans the polygon bounds at angleDeg, and the colour blend puts the
                // mid colour slightly before halfway.
                using (var brush = new LinearGradientBrush(bounds, c0, c2, angleDeg, true))
                {
                    brush.InterpolationColors = new ColorBlend
                    {
                        Colors = new[] { c0, c1, c2 },
                        Positions = new[] { 0f, 0.48f, 1f }
                    };
                    g.FillPath(brush, path);
                }

                // Adds a faint, mostly transparent outline around the filled polygon.
                using (var pen = new Pen(Color.FromArgb(35, 30, 40, 70), 1f))
                    g.DrawPath(pen, path);
            }
        }

        /// <summary>
        /// Steps the angle evenly from a0 to a1; includeEnd false leaves out the a1 point. Points
        /// use screen coordinates, so increasing angles run clockwise.
        /// </summary>
        private static void AppendArc(List<PointF> pts, float acx, float acy, float r, float a0, float a1, int steps, bool includeEnd)
        {
            steps = Math.Max(2, steps);
            for (int i = 0; i <= steps; i++)
            {
                if (i == steps && !includeEnd)
                    break;
                float t = i / (float)steps;
                float ang = a0 + (a1 - a0) * t;
                AddUnique(pts, new PointF(acx + (float)(r * Math.Cos(ang)), acy + (float)(r * Math.Sin(ang))));
            }
        }

        private static void AppendLine(List<PointF> pts, float x0, float y0, float x1, float y1, int steps)
        {
            // Starts at i = 1 because the start point equals the end of the piece before it.
            for (int i = 1; i <= steps; i++)
            {
                float t = i / (float)steps;
                AddUnique(pts, new PointF(x0 + (x1 - x0) * t, y0 + (y1 - y0) * t));
            }
        }

        /// <summary>
        /// Drops a point closer than 0.35 to the last one, so the joins between arcs and lines do
        /// not make duplicate or near-zero segments.
        /// </summary>
        private static void AddUnique(List<PointF> pts, PointF p)
        {
            if (pts.Count > 0 && Dist(pts[pts.Count - 1], p) < 0.35f)
                return;
            pts.Add(p);
        }

        /// <summary>
        /// Linear scan; on a tie the first index wins, and an empty list gives 0.
        /// </summary>
        private static int FindNearestIndex(List<PointF> pts, float x, float y)
        {
            int best = 0;
            float bestD = float.MaxValue;
            for (int i = 0; i < pts.Count; i++)
            {
                float d = Dist(pts[i], new PointF(x, y));
                if (d < bestD)
                {
                    bestD = d;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>
        /// Wraps negative values into 0..n-1, for example Mod(-1, 96) = 95.
        /// </summary>
        private static int Mod(int v, int n)
        {
            int r = v % n;
            return r < 0 ? r + n : r;
        }

        private static float Clamp(float v, float lo, float hi)
        {
            return Math.Max(lo, Math.Min(hi, v));
        }

        private static float Dist(PointF a, PointF b)
        {
            float dx = a.X - b.X;
            float dy = a.Y - b.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        private static PointF Sub(PointF a, PointF b)
        {
            return new PointF(a.X - b.X, a.Y - b.Y);
        }

        private static PointF Lerp(PointF a, PointF b, float t)
        {
            return new PointF(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
        }

        /// <summary>
        /// Vectors of near-zero length give (1, 0) instead of dividing by zero.
        /// </summary>
        private static PointF Unit(PointF v)
        {
            float len = (float)Math.Sqrt(v.X * v.X + v.Y * v.Y);
            if (len < 0.00001f)
                return new PointF(1f, 0f);
            return new PointF(v.X / len, v.Y / len);
        }

        /// <summary>
        /// Scales each channel toward black and keeps alpha; amount 0.32 turns a red of 200 into
        /// 136.
        /// </summary>
        private static Color Darken(Color c, float amount)
        {
            float k = Math.Max(0f, 1f - amount);
            return Color.FromArgb(c.A, (int)(c.R * k), (int)(c.G * k), (int)(c.B * k));
        }

        /// <summary>
        /// Moves each channel toward white by the clamped amount; amount 0.38 turns a channel of 43
        /// into 123.
        /// </summary>
        private static Color Lighten(Color c, float amount)
        {
            float k = Math.Max(0f, Math.Min(1f, amount));
            return Color.FromArgb(c.A, (int)(c.R + (255 - c.R) * k), (int)(c.G + (255 - c.G) * k), (int)(c.B + (255 - c.B) * k));
        }
    }

    /// <summary>
    /// Settings for the loop arrow, where sizes are in centimetres and thickness is a percentage.
    /// </summary>
    public sealed class SchematicLoopArrowOptions
    {
        public float WidthCm { get; set; } = 7.5f;
        public float HeightCm { get; set; } = 4.8f;
        public float ThicknessPct { get; set; } = 8f;
        public float TipRatio { get; set; } = 1.2f;
        public int FillOleRgb { get; set; } = 0x2B6CB0;
        public bool FlowGradient { get; set; } = true;
        public bool GroupResult { get; set; } = true;

        /// <summary>
        /// Clamps width, height, thickness and tip ratio into fixed ranges; the colour and the two
        /// flags are left as they are.
        /// </summary>
        public void Normalize()
        {
            WidthCm = Math.Max(2.5f, Math.Min(24f, WidthCm));
            HeightCm = Math.Max(2f, Math.Min(20f, HeightCm));
            ThicknessPct = Math.Max(6f, Math.Min(32f, ThicknessPct));
            TipRatio = Math.Max(0.7f, Math.Min(1.6f, TipRatio));
        }

        public SchematicLoopArrowOptions Clone()
        {
            // All members are value types, so the memberwise copy is fully independent of the
            // source.
            return (SchematicLoopArrowOptions)MemberwiseClone();
        }
    }
}
