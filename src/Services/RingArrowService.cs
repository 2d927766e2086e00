/*
 * Draws a ring split into equal arrow-shaped segments on a PowerPoint slide and remembers the
 * chosen settings between runs. RunWithDialog checks for an active slide, loads saved options,
 * shows the options form, saves the confirmed options and passes them to CreateOnSlide.
 * CreateOnSlide centres the ring on the slide and can take fill colours from the colour-scheme
 * favourites. CreateAt turns diameter, hole percentage and gap into angles, builds one closed
 * outline per segment with BuildChevronAnnulusPoints, adds each outline as a freeform, then
 * styles, tags and optionally groups the shapes. Angles are degrees measured clockwise from the
 * top of the ring.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.ColorScheme;
using EVNERIA.Services.ColorTools;
using EVNERIA.UI;

namespace EVNERIA.Services
{
    /// <summary>
    /// 环形分段箭头服务。以顶部为起点、顺时针排列，可旋转 RotationDeg；尖头、圆头或平头。
    /// </summary>
    internal static class RingArrowService
    {
        /// <summary>
        /// Plain key=value text file under the roaming application data folder; LoadOrDefault reads
        /// it and Save overwrites it.
        /// </summary>
        private static readonly string StorePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ALVOFEN-LORVARA", "ring-arrow-options.txt");

        /// <summary>
        /// Numeric Office enum values, passed through dynamic COM calls instead of typed enum
        /// members.
        /// </summary>
        private const int MsoEditingAuto = 0;
        private const int MsoSegmentLine = 0;
        private const int MsoFalse = 0;
        /// <summary>
        /// Each segment gets the marker tag with value "1" plus the group tag holding the per-call
        /// id; a created group receives only the group tag.
        /// </summary>
        private const string TagRingArrow = "EVNERIA_RING_ARROW";
        private const string TagRingArrowGroup = "EVNERIA_RING_ARROW_GID";

        /// <summary>
        /// Cancelling the form, or a null ConfirmedOptions, returns without saving or drawing.
        /// Options are saved before drawing, so they persist even when CreateOnSlide throws.
        /// </summary>
        public static void RunWithDialog(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            if (app == null || app.ActiveWindow?.View?.Slide == null)
                throw new InvalidOperationException("请先打开演示文稿并选中一张幻灯片。");

            var options = LoadOrDefault();
            using (var dlg = new RingArrowOptionsForm(options))
            {
                if (OfficeModalHelper.ShowDialog(dlg) != System.Windows.Forms.DialogResult.OK || dlg.ConfirmedOptions == null)
                    return;
                options = dlg.ConfirmedOptions;
                Save(options);
                var slide = (Slide)app.ActiveWindow.View.Slide;
                CreateOnSlide(slide, options);
            }
        }

        /// <summary>在幻灯片中心创建环形箭头。</summary>
        public static void CreateOnSlide(Slide slide, RingArrowOptions options)
        {
            // Normalize runs before DiameterCm is read; CreateAt calls it again, so callers of
            // CreateAt alone get the same treatment.
            if (slide == null) throw new ArgumentNullException(nameof(slide));
            if (options == null) throw new ArgumentNullException(nameof(options));
            options.Normalize();
            float slideW, slideH;
            try
            {
                // If Parent is not a Presentation or PageSetup throws, the size falls back to 720
                // x 540 points, a 10 x 7.5 inch slide.
                var pres = slide.Parent as Presentation;
                slideW = pres?.PageSetup.SlideWidth ?? 720f;
                slideH = pres?.PageSetup.SlideHeight ?? 540f;
            }
            catch
            {
                slideW = 720f;
                slideH = 540f;
            }

            float cx = slideW * 0.5f;
            float cy = slideH * 0.5f;
            // The diameter is converted to points here, because everything after this line works
            // in slide points.
            float diameterPt = (float)ImageArrangeService.CmToPoints(options.DiameterCm);
            IReadOnlyList<int> fillRgbs = null;
            // fillRgbs stays null when the palette is off or cannot be resolved, and CreateAt then
            // fills every segment with options.FillRgb.
            if (options.UseColorSchemePalette)
                fillRgbs = TryResolvePaletteOleRgbs();
            CreateAt(slide, cx, cy, diameterPt, options, fillRgbs);
        }

        /// <summary>解析当前配色方案收藏为 OLE BGR 列表；供各段箭头填充循环取色。</summary>
        private static IReadOnlyList<int> TryResolvePaletteOleRgbs()
        {
            // Returns null, never an empty list, when there are no favourites or any exception
            // occurs while loading or converting, so one bad entry discards the whole palette.
            try
            {
                var data = ColorSchemeStore.LoadOrDefault();
                var fav = data?.Favorites;
                if (fav == null || fav.Count == 0) return null;
                var list = new List<int>(fav.Count);
                foreach (var hex in fav)
                    list.Add(ColorCore.HexToOle(hex));
                return list.Count > 0 ? list : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the individual segment shapes, even when they have also been grouped. Throws
        /// when the ring band would be narrower than 2 points or when no segment could be drawn.
        /// </summary>
        internal static List<Shape> CreateAt(Slide slide, float cx, float cy, float diameterPt,
            RingArrowOptions options, IReadOnlyList<int> fillRgbs)
        {
            if (slide == null) throw new ArgumentNullException(nameof(slide));
            if (options == null) throw new ArgumentNullException(nameof(options));
            options.Normalize();
            // Diameters below 8 points are raised to 8, which gives an outer radius of at least 4.
            if (diameterPt < 8f) diameterPt = 8f;
            float outerR = diameterPt * 0.5f;
            // Example: diameter 200 pt gives outerR 100; CenterHolePct 40 gives innerR 40. Later
            // steps then get rMid 70 and band 60.
            float innerR = outerR * (options.CenterHolePct / 100f);
            if (outerR <= innerR + 2f)
                throw new InvalidOperationException("中心空洞过大，环带过窄，请减小空洞比例。");

            float rMid = (innerR + outerR) * 0.5f;
            float band = Math.Max(2f, outerR - innerR);
            // Example: 4 divisions gives each segment a nominal share of 90 degrees.
            float extentDeg = 360f / options.Divisions;
            // 间隙宽度按中线半径换算为角度
            float halfGapDeg = (float)((options.GapWidthPt / Math.Max(1.0, rMid)) * 180.0 / Math.PI);
            // Example: GapWidthPt 10 at rMid 70 is 10/70 rad, about 8.19 degrees, well below the
            // cap of 0.7 x 90 = 63. Half of that, about 4.09 degrees, is trimmed from each end of
            // every segment, so neighbouring segments are separated by the full 8.19.
            halfGapDeg = Math.Min(Math.Max(0f, halfGapDeg), extentDeg * 0.7f);
            float halfGap = halfGapDeg * 0.5f;
            float roundR = options.ResolveRoundRadiusPt();
            // Rounded and semicircle caps bulge beyond the segment ends, so the trim is reduced by
            // half the reserved cap angle. It can go negative, which widens a segment past its
            // nominal share.
            if (options.TipStyle == RingArrowTipStyle.Rounded || options.TipStyle == RingArrowTipStyle.SemiCircle)
            {
                // 与 BuildChevronAnnulusPoints 一致：圆头预留弧长
                float capHalf = (float)((band * 0.5 / Math.Max(8.0, rMid)) * 180.0 / Math.PI);
                // Example: band 60 and rMid 70 give 30/70 rad, about 24.56 degrees; times 1.08
                // that is 26.52, under the 28.8 cap (0.32 x 90). A semicircle then reserves 26.52,
                // so halfGap becomes 4.09 - 13.26 = -9.17.
                capHalf = Math.Max(1f, Math.Min(capHalf * 1.08f, extentDeg * 0.32f));
                float roundness = options.TipStyle == RingArrowTipStyle.SemiCircle
                    ? 1f
                    : Math.Max(0.55f, Math.Min(1f, roundR / Math.Max(8f, band * 0.22f)));
                float capReserve = capHalf * roundness;
                halfGap -= capReserve * 0.5f;
            }

            float tipDeg = options.ResolveTipDeg(halfGapDeg);
            // One id per call: "RA" plus 8 hex characters of a new Guid. It is shared by all
            // segment tags and the group tag.
            string gid = "RA" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var created = new List<Shape>();

            for (int i = 0; i < options.Divisions; i++)
            {
                // Example: rotation 0, 4 divisions and i = 1 give segStart 90 and segEnd 180; with
                // halfGap 4.09, a0 is 94.09 and a1 is 175.91.
                float segStart = options.RotationDeg + i * extentDeg;
                float segEnd = options.RotationDeg + (i + 1) * extentDeg;
                float a0 = segStart + halfGap;
                float a1 = segEnd - halfGap;
                // Segments too short for two tips plus a margin are skipped. Example: tipDeg 10
                // requires at least 26 degrees. This is slightly stricter than the builder's own
                // threshold of tipDeg x 2.5 + 0.5.
                if (a1 - a0 < Math.Max(2.5f, tipDeg * 2.5f + 1f))
                    continue;

                var pts = BuildChevronAnnulusPoints(cx, cy, innerR, outerR, rMid, a0, a1, tipDeg,
                    options.TipStyle, roundR);
                // A null result, from too few points or a COM failure, silently skips the segment.
                Shape sh = TryAddFreeform(slide, pts);
                if (sh == null) continue;

                int fill = options.FillRgb;
                // Colours cycle by segment index, not by the number of shapes created. With 3
                // colours and 5 segments the order is 0,1,2,0,1, and a skipped segment still uses
                // up its colour.
                if (fillRgbs != null && fillRgbs.Count > 0)
                    fill = fillRgbs[i % fillRgbs.Count];

                // The visual middle of the trimmed segment, passed on for the direction of the
                // flow gradient.
                float midDeg = (a0 + a1) * 0.5f;
                StyleArrow(sh, options, gid, i, fill, midDeg);
                created.Add(sh);
            }

            if (created.Count == 0)
                throw new InvalidOperationException("未能生成环形箭头，请增大直径或减小间隙。");

            // Grouping needs at least two shapes. A single surviving segment is left ungrouped.
            if (options.GroupResult && created.Count >= 2)
            {
                try
                {
                    // Each shape's ZOrderPosition is passed as its index to Shapes.Range, which
                    // selects exactly the shapes this call added.
                    var positions = new object[created.Count];
                    for (int i = 0; i < created.Count; i++)
                        positions[i] = created[i].ZOrderPosition;
                    var range = slide.Shapes.Range(positions);
                    var grp = range.Group();
                    // A failure to tag the group is ignored, so the group is still kept.
                    try { grp.Tags.Add(TagRingArrowGroup, gid); } catch { }
                }
                catch
                {
                    // 成组失败时保留已放置的独立箭头
                }
            }
            // After grouping, these shapes are members of the group rather than top-level slide
            // shapes.
            return created;
        }

        /// <summary>
        /// 以顶部为 0°、顺时针的环带箭头外周折线（不含闭合重复点）。
        /// 尖头：中线处的 V 形尖端与起始端缺口。
        /// 圆头：以圆弧替代尖端与缺口。
        /// </summary>
        internal static List<(float X, float Y)> BuildChevronAnnulusPoints(
            float cx, float cy, float rInner, float rOuter, float rMid,
            float startDegCw, float endDegCw, float tipDeg, float roundRadiusPt)
        {
            // Compatibility overload: radius 0.75 or more means Rounded, anything smaller means
            // Pointed. It never yields SemiCircle or Flat.
            var tipStyle = roundRadiusPt >= 0.75f ? RingArrowTipStyle.Rounded : RingArrowTipStyle.Pointed;
            return BuildChevronAnnulusPoints(cx, cy, rInner, rOuter, rMid, startDegCw, endDegCw, tipDeg, tipStyle, roundRadiusPt);
        }

        /// <summary>
        /// Traces one clockwise outline: the outer start corner, the outer arc, the head cap at the
        /// segment end, the inner arc backwards, the inner start corner, then the tail notch back
        /// toward the start. Returns an empty list when the span or the arcs are too short, and
        /// TryAddFreeform rejects empty lists.
        /// </summary>
        internal static List<(float X, float Y)> BuildChevronAnnulusPoints(
            float cx, float cy, float rInner, float rOuter, float rMid,
            float startDegCw, float endDegCw, float tipDeg, RingArrowTipStyle tipStyle, float roundRadiusPt)
        {
            var pts = new List<(float X, float Y)>();
            float span = endDegCw - startDegCw;
            // Example: with tipDeg 10, spans of 25.5 degrees or less produce no outline.
            if (span <= tipDeg * 2.5f + 0.5f) return pts;

            bool rounded = tipStyle == RingArrowTipStyle.Rounded || tipStyle == RingArrowTipStyle.SemiCircle;
            bool flat = tipStyle == RingArrowTipStyle.Flat;
            float band = Math.Max(2f, rOuter - rInner);
            float capHalf = (float)((band * 0.5 / Math.Max(8.0, rMid)) * 180.0 / Math.PI);
            // The cap angle is half the band width at rMid, enlarged by 8%, capped at 32% of the
            // span and never below tipDeg.
            capHalf = Math.Max(tipDeg, Math.Min(capHalf * 1.08f, span * 0.32f));
            float roundness = tipStyle == RingArrowTipStyle.SemiCircle
                ? 1f
                : rounded ? Math.Max(0.55f, Math.Min(1f, roundRadiusPt / Math.Max(8f, band * 0.22f))) : 0f;
            // capExtra blends from tipDeg at roundness 0 to capHalf at roundness 1. It is used
            // only for rounded styles.
            float capExtra = tipDeg + (capHalf - tipDeg) * roundness;
            // The arcs stop this far before the end and start this far after the start. Example:
            // pointed, span 94.09 to 175.91 and tipDeg 10 give arcs from 104.09 to 165.91, with
            // the tip at 175.91 on the middle radius.
            float tipHead = endDegCw - (rounded ? capExtra : tipDeg);
            float wingHeadStart = startDegCw + (rounded ? capExtra : tipDeg);
            if (flat)
            {
                // Flat ends use a shorter inset of 0.55 x tipDeg at both ends.
                tipHead = endDegCw - tipDeg * 0.55f;
                wingHeadStart = startDegCw + tipDeg * 0.55f;
            }
            float wingHeadEnd = wingHeadStart;
            float wingTailEnd = tipHead;
            // At least one degree of arc is required between the start and end insets.
            if (wingTailEnd <= wingHeadEnd + 1f) return pts;

            // Roughly one sample every 4 degrees, with at least 10 steps. Example: 61.82 degrees
            // gives ceil(15.45) = 16 steps, which is 17 points per arc.
            int steps = Math.Max(10, (int)Math.Ceiling((wingTailEnd - wingHeadEnd) / 4f));

            // The outline begins at the outer radius at the true segment start, not at the inset,
            // forming the outer wing of the tail notch.
            SummaryDiagramGeometry.PolarFromClockwiseTop(cx, cy, rOuter, startDegCw, out float x0, out float y0);
            pts.Add((x0, y0));

            for (int k = 0; k <= steps; k++)
            {
                float d = wingHeadEnd + (wingTailEnd - wingHeadEnd) * k / steps;
                SummaryDiagramGeometry.PolarFromClockwiseTop(cx, cy, rOuter, d, out float px, out float py);
                pts.Add((px, py));
            }

            // 外周尖端 / 圆头（顺时针扇尾）
            SummaryDiagramGeometry.PolarFromClockwiseTop(cx, cy, rOuter, tipHead, out float tailOuterX, out float tailOuterY);
            // The head apex lies on the middle radius at the exact segment end. The two tail
            // points sit on the outer and inner radii at the inset.
            SummaryDiagramGeometry.PolarFromClockwiseTop(cx, cy, rMid, endDegCw, out float tipX, out float tipY);
            SummaryDiagramGeometry.PolarFromClockwiseTop(cx, cy, rInner, tipHead, out float tailInnerX, out float tailInnerY);

            // The last outer-arc point equals tailOuter, so the rounded cap skips its first point.
            // The flat and pointed branches add the remaining head points, ending at the inner
            // wing.
            if (rounded)
            {
                AppendCircularCap(pts, (tailOuterX, tailOuterY), (tipX, tipY), (tailInnerX, tailInnerY),
                    roundness, 18, skipFirst: true);
            }
            else if (flat)
                AppendFlatCap(pts, cx, cy, rOuter, rInner, rMid, band, endDegCw, tipHead, tipDeg, isHead: true);
            else
            {
                pts.Add((tipX, tipY));
                pts.Add((tailInnerX, tailInnerY));
            }

            // The inner arc runs backwards from the head inset to the tail inset, keeping the
            // outline in one winding direction.
            for (int k = steps; k >= 0; k--)
            {
                float d = wingHeadEnd + (wingTailEnd - wingHeadEnd) * k / steps;
                SummaryDiagramGeometry.PolarFromClockwiseTop(cx, cy, rInner, d, out float px, out float py);
                pts.Add((px, py));
            }

            SummaryDiagramGeometry.PolarFromClockwiseTop(cx, cy, rInner, startDegCw, out float leftInnerX, out float leftInnerY);
            pts.Add((leftInnerX, leftInnerY));

            // 闭合：回到起始外周（V 形缺口或与尾端镜像的圆弧）
            SummaryDiagramGeometry.PolarFromClockwiseTop(cx, cy, rMid, wingHeadStart, out float headTipX, out float headTipY);
            if (rounded)
            {
                AppendCircularCap(pts, (leftInnerX, leftInnerY), (headTipX, headTipY), (x0, y0),
                    roundness, 18, skipFirst: true);
            }
            else if (flat)
                AppendFlatCap(pts, cx, cy, rOuter, rInner, rMid, band, wingHeadStart, startDegCw, tipDeg, isHead: false);
            else
                pts.Add((headTipX, headTipY));
            // The first point is not repeated at the end.
            return pts;
        }

        /// <summary>平头：中轴两侧收口点与外/内缘翼点（无圆角）。</summary>
        private static void AppendFlatCap(List<(float X, float Y)> dest, float cx, float cy,
            float rOuter, float rInner, float rMid, float band, float tipDegCw, float wingDegCw,
            float tipDeg, bool isHead)
        {
            // Half-thickness of the flat end around rMid: tipDeg x 0.35 + 2, clamped to 18%..32%
            // of band. Example: band 60 and tipDeg 10 give 5.5, raised to 10.8.
            float tipHalf = Math.Max(band * 0.18f, Math.Min(band * 0.32f, tipDeg * 0.35f + 2f));
            SummaryDiagramGeometry.PolarFromClockwiseTop(cx, cy, rOuter, wingDegCw, out float oWing, out float oWingY);
            SummaryDiagramGeometry.PolarFromClockwiseTop(cx, cy, rMid + tipHalf, tipDegCw, out float oTip, out float oTipY);
            SummaryDiagramGeometry.PolarFromClockwiseTop(cx, cy, rMid - tipHalf, tipDegCw, out float iTip, out float iTipY);
            SummaryDiagramGeometry.PolarFromClockwiseTop(cx, cy, rInner, wingDegCw, out float iWing, out float iWingY);
            // At the head the outer wing is already in the list, so only the end points and the
            // inner wing are added. At the tail the inner wing was added just before, and the
            // outer wing is the start corner.
            if (isHead)
            {
                dest.Add((oTip, oTipY));
                dest.Add((iTip, iTipY));
                dest.Add((iWing, iWingY));
            }
            else
            {
                dest.Add((iTip, iTipY));
                dest.Add((oTip, oTipY));
                dest.Add((oWing, oWingY));
            }
        }

        /// <summary>圆头：在 A–P–B 之间用朝向顶点 P 的圆弧替代尖端。</summary>
        private static void AppendCircularCap(List<(float X, float Y)> dest,
            (float X, float Y) wingA, (float X, float Y) apex, (float X, float Y) wingB,
            float roundness, int steps, bool skipFirst)
        {
            // The chord runs from wingA to wingB. Below 1 point of chord the cap falls back to the
            // plain polyline A, apex, B.
            float vx = wingB.Item1 - wingA.Item1;
            float vy = wingB.Item2 - wingA.Item2;
            double chord = Math.Sqrt(vx * vx + vy * vy);
            if (chord < 1)
            {
                if (!skipFirst) dest.Add(wingA);
                dest.Add(apex);
                dest.Add(wingB);
                return;
            }

            float radius = (float)(chord * 0.5);
            float midX = (wingA.Item1 + wingB.Item1) * 0.5f;
            float midY = (wingA.Item2 + wingB.Item2) * 0.5f;
            // Unit normal to the chord, flipped when needed so it points toward the apex side.
            float nx = (float)(-vy / chord);
            float ny = (float)(vx / chord);
            if (nx * (apex.Item1 - midX) + ny * (apex.Item2 - midY) < 0)
            {
                nx = -nx;
                ny = -ny;
            }

            // The arc angle runs from 0.7π at roundness 0 to π at roundness 1. At π, capR equals
            // half the chord and the centre sits at the chord midpoint, giving a semicircle. At
            // 0.7π, capR is about 1.12 x half the chord and the centre moves away from the apex,
            // giving a flatter arc.
            double halfArc = Math.PI * (0.7 + 0.3 * Math.Max(0f, Math.Min(1f, roundness)));
            double sinHalf = Math.Sin(halfArc * 0.5);
            if (sinHalf < 1e-4)
            {
                dest.Add(wingB);
                return;
            }

            float capR = radius / (float)sinHalf;
            float standoff = capR * (float)Math.Cos(halfArc * 0.5);
            float circleCx = midX - nx * standoff;
            float circleCy = midY - ny * standoff;

            double t0 = Math.Atan2(wingA.Item2 - circleCy, wingA.Item1 - circleCx);
            double t1 = Math.Atan2(wingB.Item2 - circleCy, wingB.Item1 - circleCx);
            double tApex = Math.Atan2(apex.Item2 - circleCy, apex.Item1 - circleCx);
            // The shortest signed sweep from A to B is computed first. The opposite sweep is then
            // chosen when its midpoint points nearer the apex, so the arc always passes on the
            // apex side. This also settles the tie when the sweep is exactly ±π.
            double sweep = t1 - t0;
            while (sweep <= -Math.PI) sweep += Math.PI * 2;
            while (sweep > Math.PI) sweep -= Math.PI * 2;
            double midArc = t0 + sweep * 0.5;
            double midArcAlt = sweep > 0 ? sweep - Math.PI * 2 : sweep + Math.PI * 2;
            double midCandidate = t0 + midArcAlt * 0.5;
            double d1 = Math.Abs(NormalizeAngle(midArc - tApex));
            double d2 = Math.Abs(NormalizeAngle(midCandidate - tApex));
            if (d2 < d1) sweep = midArcAlt;

            // Callers pass 18 steps, which gives 19 arc points, or 18 when skipFirst drops wingA
            // because it is already in dest.
            int n = Math.Max(10, steps);
            int from = skipFirst ? 1 : 0;
            for (int k = from; k <= n; k++)
            {
                double t = t0 + sweep * k / n;
                dest.Add((
                    circleCx + (float)(capR * Math.Cos(t)),
                    circleCy + (float)(capR * Math.Sin(t))));
            }
        }

        /// <summary>
        /// Wraps an angle into the range (-π, π].
        /// </summary>
        private static double NormalizeAngle(double a)
        {
            while (a <= -Math.PI) a += Math.PI * 2;
            while (a > Math.PI) a -= Math.PI * 2;
            return a;
        }

        /// <summary>
        /// Builds a freeform through late-bound calls, with a straight segment to each later point.
        /// Lists with fewer than 3 points and any COM exception both yield null.
        /// </summary>
        private static Shape TryAddFreeform(Slide slide, List<(float X, float Y)> pts)
        {
            if (pts == null || pts.Count < 3) return null;
            try
            {
                dynamic dslide = slide;
                dynamic builder = dslide.Shapes.BuildFreeform(MsoEditingAuto, pts[0].X, pts[0].Y);
                for (int i = 1; i < pts.Count; i++)
                    builder.AddNodes(MsoSegmentLine, MsoEditingAuto, pts[i].X, pts[i].Y);
                return (Shape)builder.ConvertToShape();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The shape name uses the 1-based segment index, so skipped segments leave gaps in the
        /// numbering. Every exception is swallowed, which can leave a shape with partial styling or
        /// missing tags.
        /// </summary>
        private static void StyleArrow(Shape sh, RingArrowOptions opt, string gid, int index,
            int fillRgb, float midDegCw)
        {
            try
            {
                sh.Name = "RingArrow_" + (index + 1).ToString(CultureInfo.InvariantCulture);
                if (opt.FlowGradient)
                {
                    SchematicFancyArrowFill.ApplyRingSegmentFlow(sh, fillRgb, midDegCw,
                        opt.ThreeStopGradient, 0.55f);
                }
                else
                {
                    dynamic dsh = sh;
                    // -1 is the Office true value. The solid fill uses the OLE colour, and the
                    // outline is turned off.
                    dsh.Fill.Visible = -1;
                    dsh.Fill.Solid();
                    dsh.Fill.ForeColor.RGB = fillRgb;
                    dsh.Line.Visible = MsoFalse;
                }
                try
                {
                    sh.Tags.Add(TagRingArrow, "1");
                    sh.Tags.Add(TagRingArrowGroup, gid);
                    // The index tag holds the 0-based segment index, and the flow tag records
                    // which fill path was used.
                    sh.Tags.Add("EVNERIA_RING_ARROW_I", index.ToString(CultureInfo.InvariantCulture));
                    sh.Tags.Add("EVNERIA_RING_ARROW_FLOW", opt.FlowGradient ? "1" : "0");
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Starts from constructor defaults. A missing file returns them without the Normalize call
        /// at the end. Unknown keys and unparsable values keep the default, and a key repeated
        /// later in the file overrides the earlier value. An exception keeps whatever was parsed
        /// before it, then normalizes.
        /// </summary>
        private static RingArrowOptions LoadOrDefault()
        {
            var o = new RingArrowOptions();
            try
            {
                if (!File.Exists(StorePath)) return o;
                foreach (var raw in File.ReadAllLines(StorePath))
                {
                    var line = (raw ?? "").Trim();
                    var eq = line.IndexOf('=');
                    // Lines without '=' or with an empty key, such as "=5", are skipped. Key
                    // matching ignores case.
                    if (eq <= 0) continue;
                    var key = line.Substring(0, eq).Trim();
                    var val = line.Substring(eq + 1).Trim();
                    if (key.Equals("Divisions", StringComparison.OrdinalIgnoreCase) &&
                        int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out var d))
                        o.Divisions = d;
                    else if (key.Equals("DiameterCm", StringComparison.OrdinalIgnoreCase) &&
                             float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var dia))
                        o.DiameterCm = dia;
                    else if (key.Equals("CenterHolePct", StringComparison.OrdinalIgnoreCase) &&
                             float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var hole))
                        o.CenterHolePct = hole;
                    else if (key.Equals("GapWidthPt", StringComparison.OrdinalIgnoreCase) &&
                             float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var gap))
                        o.GapWidthPt = gap;
                    else if (key.Equals("RotationDeg", StringComparison.OrdinalIgnoreCase) &&
                             float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var rot))
                        o.RotationDeg = rot;
                    else if (key.Equals("FillRgb", StringComparison.OrdinalIgnoreCase) &&
                             int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out var fill))
                        o.FillRgb = fill;
                    else if (key.Equals("GroupResult", StringComparison.OrdinalIgnoreCase) &&
                             bool.TryParse(val, out var grp))
                        o.GroupResult = grp;
                    else if (key.Equals("RoundedCorners", StringComparison.OrdinalIgnoreCase) &&
                             bool.TryParse(val, out var rc))
                        o.RoundedCorners = rc;
                    else if (key.Equals("TipStyle", StringComparison.OrdinalIgnoreCase) &&
                             int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ts) &&
                             Enum.IsDefined(typeof(RingArrowTipStyle), ts))
                        o.TipStyle = (RingArrowTipStyle)ts;
                    else if (key.Equals("CornerRadiusPt", StringComparison.OrdinalIgnoreCase) &&
                             float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var cr))
                        o.CornerRadiusPt = cr;
                    else if (key.Equals("TipSharpnessPct", StringComparison.OrdinalIgnoreCase) &&
                             float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var tip))
                        o.TipSharpnessPct = tip;
                    else if (key.Equals("FlowGradient", StringComparison.OrdinalIgnoreCase) &&
                             bool.TryParse(val, out var fl))
                        o.FlowGradient = fl;
                    else if (key.Equals("ThreeStopGradient", StringComparison.OrdinalIgnoreCase) &&
                             bool.TryParse(val, out var tg))
                        o.ThreeStopGradient = tg;
                    else if (key.Equals("UseColorSchemePalette", StringComparison.OrdinalIgnoreCase) &&
                             bool.TryParse(val, out var up))
                        o.UseColorSchemePalette = up;
                }
            }
            catch { }
            o.Normalize();
            return o;
        }

        /// <summary>
        /// Rewrites the whole file each time. Floats keep at most two decimals, so 3.14159 is
        /// stored as 3.14. Booleans are written as True or False, which bool.TryParse reads back.
        /// TipStyle is stored as its integer value. Any failure is ignored, so drawing still
        /// proceeds.
        /// </summary>
        private static void Save(RingArrowOptions opt)
        {
            try
            {
                // Creates the settings folder on first save, since WriteAllLines does not create
                // missing directories.
                var dir = Path.GetDirectoryName(StorePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                File.WriteAllLines(StorePath, new[]
                {
                    "Divisions=" + opt.Divisions.ToString(CultureInfo.InvariantCulture),
                    "DiameterCm=" + opt.DiameterCm.ToString("0.##", CultureInfo.InvariantCulture),
                    "CenterHolePct=" + opt.CenterHolePct.ToString("0.##", CultureInfo.InvariantCulture),
                    "GapWidthPt=" + opt.GapWidthPt.ToString("0.##", CultureInfo.InvariantCulture),
                    "RotationDeg=" + opt.RotationDeg.ToString("0.##", CultureInfo.InvariantCulture),
                    "FillRgb=" + opt.FillRgb.ToString(CultureInfo.InvariantCulture),
                    "GroupResult=" + opt.GroupResult.ToString(CultureInfo.InvariantCulture),
                    "RoundedCorners=" + opt.RoundedCorners.ToString(CultureInfo.InvariantCulture),
                    "TipStyle=" + ((int)opt.TipStyle).ToString(CultureInfo.InvariantCulture),
                    "CornerRadiusPt=" + opt.CornerRadiusPt.ToString("0.##", CultureInfo.InvariantCulture),
                    "TipSharpnessPct=" + opt.TipSharpnessPct.ToString("0.##", CultureInfo.InvariantCulture),
                    "FlowGradient=" + opt.FlowGradient.ToString(CultureInfo.InvariantCulture),
                    "ThreeStopGradient=" + opt.ThreeStopGradient.ToString(CultureInfo.InvariantCulture),
                    "UseColorSchemePalette=" + opt.UseColorSchemePalette.ToString(CultureInfo.InvariantCulture)
                });
            }
            catch { }
        }
    }
}
