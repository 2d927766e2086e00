/*
 * Builds and draws a ring diagram split into sectors. EnumerateSectors turns the options into
 * rings and equal angular sectors with radii as fractions of the largest radius. DrawSector scales
 * one sector into a rectangle and fills the polygon that BuildAnnularSectorPoints traces. All
 * angles run clockwise from 12 o'clock and become x/y points, with y pointing down, through
 * PolarFromClockwiseTop. The gap between sectors is given in points and turned into an angle at
 * each ring's outer edge, based on the diagram's diameter in centimetres rather than the size of
 * the drawing rectangle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace EVNERIA.Services
{
    /// <summary>一个扇块：所在环、序号、相对半径（占最大半径比例）与顺时针起止角。</summary>
    internal sealed class SummaryDiagramSectorGeom
    {
        internal int LayerIndex { get; set; }
        internal int SectorIndex { get; set; }
        /// <summary>
        /// Fractions of the largest radius: the innermost ring starts at the centre-hole fraction,
        /// and the outermost ring ends at 1.
        /// </summary>
        internal float InnerNorm { get; set; }
        internal float OuterNorm { get; set; }
        /// <summary>
        /// Both angles are wrapped into [0, 360), so the last sector of a ring starting at 0 with
        /// four divisions runs from 270 to 0.
        /// </summary>
        internal float StartDegCw { get; set; }
        internal float EndDegCw { get; set; }
    }

    /// <summary>
    /// 环形扇区几何：角度一律自正上方（12 点）顺时针计，坐标为幻灯片 / 位图坐标（y 向下）。
    /// </summary>
    internal static class SummaryDiagramGeometry
    {
        /// <summary>
        /// 72 points per inch divided by 2.54 cm per inch.
        /// </summary>
        private const float PointsPerCm = 28.346457f;
        private const double DegToRad = Math.PI / 180.0;

        internal static void PolarFromClockwiseTop(float cx, float cy, float radius, float degClockwiseFromTop, out float x, out float y)
        {
            double a = degClockwiseFromTop * DegToRad;
            // Sine gives x and minus cosine gives y, so 90° with radius 10 lands at (cx + 10, cy)
            // and 0° lands directly above the centre.
            x = cx + (float)(radius * Math.Sin(a));
            y = cy - (float)(radius * Math.Cos(a));
        }

        /// <summary>Wraps into [0, 360).</summary>
        internal static float NormalizeDeg(float deg)
        {
            // The remainder keeps the sign, so -30 becomes 330 after the addition; a tiny negative
            // value can round to exactly 360 there, which the last test folds back to 0.
            float d = deg % 360f;
            if (d < 0f)
                d += 360f;
            return d >= 360f ? d - 360f : d;
        }

        /// <summary>
        /// Block-arc adjustments as fractions of a turn; the arc's frame is half a turn from the
        /// clockwise-from-top frame, so 180→0 gives (0, 0.5) and 0→180 gives (0.5, 0).
        /// </summary>
        internal static void ToBlockArcAdjustments(float startDegCw, float endDegCw, out float adj1, out float adj2)
        {
            adj1 = NormalizeDeg(startDegCw + 180f) / 360f;
            adj2 = NormalizeDeg(endDegCw + 180f) / 360f;
        }

        /// <summary>
        /// Ring 0 is innermost. The radius outside the centre hole is shared among the rings in
        /// proportion to ThicknessPct; each ring starts at OverallRotationDeg + AngleOffsetDeg.
        /// </summary>
        internal static IEnumerable<SummaryDiagramSectorGeom> EnumerateSectors(SummaryDiagramOptions opt)
        {
            // Nothing runs until the result is enumerated; sectors come ring by ring, innermost
            // first.
            if (opt?.Layers == null || opt.Layers.Count == 0)
                yield break;

            // Only rings present in both LayerCount and Layers are used, and at least one is used.
            int count = Math.Max(1, Math.Min(opt.LayerCount, opt.Layers.Count));
            float hole = Math.Max(0, Math.Min(90, opt.CenterHolePct)) / 100f;
            float totalWeight = 0f;
            for (int i = 0; i < count; i++)
                totalWeight += Math.Max(1, opt.Layers[i]?.ThicknessPct ?? 1);

            float inner = hole;
            for (int i = 0; i < count; i++)
            {
                SummaryDiagramLayerOptions layer = opt.Layers[i] ?? new SummaryDiagramLayerOptions();
                // With a 20% hole and thicknesses 30 and 10, the total weight is 40, ring 0 spans
                // 0.2 to 0.8, and ring 1 spans 0.8 to 1.0.
                float outer = inner + (1f - hole) * Math.Max(1, layer.ThicknessPct) / totalWeight;
                int n = Math.Max(1, layer.Divisions);
                float step = 360f / n;
                float baseDeg = opt.OverallRotationDeg + layer.AngleOffsetDeg;
                for (int j = 0; j < n; j++)
                {
                    yield return new SummaryDiagramSectorGeom
                    {
                        LayerIndex = i,
                        SectorIndex = j,
                        InnerNorm = inner,
                        OuterNorm = outer,
                        StartDegCw = NormalizeDeg(baseDeg + j * step),
                        EndDegCw = NormalizeDeg(baseDeg + (j + 1) * step)
                    };
                }

                inner = outer;
            }
        }

        /// <summary>Angle that a gap of gapPt spans on the outer edge of a ring (outerNorm of a diameterCm figure).</summary>
        internal static float ComputeAngularGapDeg(float gapPt, float outerNorm, float diameterCm)
        {
            // Outer radius in points. A 10 cm figure at outerNorm 1 gives about 141.7 pt, so a 5
            // pt gap is about 2.02°. The result is capped at 90°.
            float r = outerNorm * diameterCm * PointsPerCm * 0.5f;
            if (gapPt <= 0f || r <= 0.01f)
                return 0f;
            return (float)Math.Min(90.0, gapPt / r / DegToRad);
        }

        /// <summary>
        /// Closed outline of one annular sector (outer arc, head cap, inner arc back, tail cap).
        /// Half the gap is taken off each end. Pointed and Round ends push the head out by about
        /// half the band width and notch the tail by the same amount, so neighbours interlock.
        /// </summary>
        internal static List<(float X, float Y)> BuildAnnularSectorPoints(
            float cx,
            float cy,
            float innerR,
            float outerR,
            float startDegCw,
            float endDegCw,
            SummaryDiagramEndCapStyle endCap,
            float gapDeg)
        {
            var pts = new List<(float X, float Y)>();
            innerR = Math.Max(0f, innerR);
            if (outerR <= innerR)
                return pts;

            // The span is wrapped, so 270 to 0 gives 90; a span near zero, as when a single
            // division starts and ends at the same angle, is read as a full circle.
            float span = NormalizeDeg(endDegCw - startDegCw);
            if (span <= 0.01f)
                span = 360f;
            // Half the gap is trimmed from each end; a sector with less than 0.5° left returns an
            // empty list.
            float s = startDegCw + Math.Max(0f, gapDeg) * 0.5f;
            float e = startDegCw + span - Math.Max(0f, gapDeg) * 0.5f;
            if (e - s < 0.5f)
                return pts;

            float rMid = (innerR + outerR) * 0.5f;
            float half = (outerR - innerR) * 0.5f;
            // The cap depth is the angle that half the band width spans at the middle radius, held
            // to 35% of the remaining sweep. Inner 50 and outer 100 give 25/75 rad, about 19.1°.
            float capDeg = endCap == SummaryDiagramEndCapStyle.Flat || rMid <= 0.01f
                ? 0f
                : (float)Math.Min(half / rMid / DegToRad, (e - s) * 0.35f);

            // There is about one arc point per 3°, with at least two segments.
            int steps = Math.Max(2, (int)Math.Ceiling((e - s) / 3f));
            for (int i = 0; i <= steps; i++)
                AddPolar(pts, cx, cy, outerR, s + (e - s) * i / steps);
            AddCap(pts, cx, cy, rMid, half, e, capDeg, endCap, head: true);
            // When the inner radius is about zero, the centre replaces the inner arc, giving a pie
            // slice.
            if (innerR <= 0.01f)
                pts.Add((cx, cy));
            else
                for (int i = steps; i >= 0; i--)
                    AddPolar(pts, cx, cy, innerR, s + (e - s) * i / steps);
            AddCap(pts, cx, cy, rMid, half, s, capDeg, endCap, head: false);
            return pts;
        }

        internal static void FillAnnularSector(
            Graphics g,
            Brush brush,
            float cx,
            float cy,
            float innerR,
            float outerR,
            float startDegCw,
            float endDegCw,
            SummaryDiagramEndCapStyle endCap,
            float gapDeg)
        {
            if (g == null || brush == null)
                return;
            List<(float X, float Y)> pts = BuildAnnularSectorPoints(cx, cy, innerR, outerR, startDegCw, endDegCw, endCap, gapDeg);
            // An empty list from the builder means nothing is filled.
            if (pts.Count < 3)
                return;
            var poly = new PointF[pts.Count];
            for (int i = 0; i < pts.Count; i++)
                poly[i] = new PointF(pts[i].X, pts[i].Y);
            g.FillPolygon(brush, poly);
        }

        /// <summary>Draws one sector of the diagram fitted into rect, in its palette colour.</summary>
        internal static void DrawSector(Graphics g, RectangleF rect, SummaryDiagramSectorGeom sector, SummaryDiagramOptions opt, float opacity)
        {
            if (g == null || sector == null || opt == null)
                return;
            // The ring is centred in the rectangle, and its largest radius is half of the shorter
            // side.
            float maxR = Math.Min(rect.Width, rect.Height) * 0.5f;
            Color col = SummaryDiagramPalette.GetSectorColor(opt, sector.SectorIndex, sector.LayerIndex);
            // Opacity is clamped to 0..1 and replaces the palette colour's own alpha; 0.5 gives
            // 128.
            int alpha = (int)Math.Round(255f * Math.Max(0f, Math.Min(1f, opacity)));
            using (var brush = new SolidBrush(Color.FromArgb(alpha, col.R, col.G, col.B)))
            {
                // The gap angle depends on opt.DiameterCm and not on the rectangle, so it looks
                // the same at any drawing size.
                FillAnnularSector(
                    g,
                    brush,
                    rect.X + rect.Width * 0.5f,
                    rect.Y + rect.Height * 0.5f,
                    maxR * sector.InnerNorm,
                    maxR * sector.OuterNorm,
                    sector.StartDegCw,
                    sector.EndDegCw,
                    opt.EndCapStyle,
                    ComputeAngularGapDeg(opt.SectorGapPt, sector.OuterNorm, opt.DiameterCm));
            }
        }

        private static void AddPolar(List<(float X, float Y)> pts, float cx, float cy, float r, float deg)
        {
            PolarFromClockwiseTop(cx, cy, r, deg, out float x, out float y);
            pts.Add((x, y));
        }

        /// <summary>
        /// Head: from outer to inner, bulging forward. Tail: from inner to outer, notched inward by
        /// the same amount.
        /// </summary>
        private static void AddCap(List<(float X, float Y)> pts, float cx, float cy, float rMid, float half,
            float deg, float capDeg, SummaryDiagramEndCapStyle endCap, bool head)
        {
            // A zero cap depth, which is always the case for Flat ends, adds no points, so the
            // arcs join directly.
            if (capDeg <= 0f)
                return;
            if (endCap == SummaryDiagramEndCapStyle.Pointed)
            {
                // A pointed end adds one tip at the middle radius, capDeg beyond the end angle at
                // the head or beyond the start angle into the sector at the tail.
                AddPolar(pts, cx, cy, rMid, deg + capDeg);
                return;
            }

            // Only the interior points k = 1..7 of a half-turn are added, because the arcs already
            // supply the end points; the middle point (k = 4) reaches the full capDeg at rMid.
            const int m = 8;
            for (int k = 1; k < m; k++)
            {
                double t = Math.PI * k / m;
                float r = head ? rMid + half * (float)Math.Cos(t) : rMid - half * (float)Math.Cos(t);
                AddPolar(pts, cx, cy, r, deg + capDeg * (float)Math.Sin(t));
            }
        }
    }
}
