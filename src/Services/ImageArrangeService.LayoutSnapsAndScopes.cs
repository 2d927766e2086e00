/*
 * Plans and writes picture layouts on a slide, with all values in points. SubFigureLayoutSnap
 * stores a shape's box, and PlannedLayoutRect stores a target box; both are held in dictionaries
 * keyed by Shape. StretchPositionRowPlanRowsToOuterRight rescales each row of a plan so its right
 * edge reaches a target, and ApplyPositionRowLayoutPlan then writes every rect back through
 * ShapeLayoutFrameWriter. PlanConfirmedRowBandRects builds row-band rects from aspect ratios
 * alone. The scope classes wrap snapshot dictionaries so their accessors can be passed as method
 * groups, and SpanGridScope decides which shapes span several rows and how much width they take in
 * each row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA;

namespace EVNERIA.Services
{
    internal static partial class ImageArrangeService
    {
        /// <summary>
        /// Immutable copy of one shape's box, so layout code can measure original geometry after
        /// the live shape has moved.
        /// </summary>
        private readonly struct SubFigureLayoutSnap
        {
            internal SubFigureLayoutSnap(Shape target, double top, double left, double width, double height)
            {
                Target = target;
                Top = top;
                Left = left;
                Width = width;
                Height = height;
            }

            internal Shape Target { get; }
            internal double Top { get; }
            internal double Left { get; }
            internal double Width { get; }
            internal double Height { get; }

            internal double Bottom => Top + Height;

            /// <summary>
            /// Height is floored at 1e-6, so a zero-height snapshot gives a very large aspect
            /// instead of dividing by zero.
            /// </summary>
            internal double Aspect => Width / Math.Max(Height, 1e-6);
        }

        /// <param name="partnerRowEndExclusive">行下标 &lt; 此值时，右缘目标让出 <paramref name="rightReservedStripeWidthPt"/> 与一个列距；传 <see cref="int.MaxValue"/> 表示所有行均让出。</param>
        private static void StretchPositionRowPlanRowsToOuterRight(
            Dictionary<Shape, PlannedLayoutRect> planned,
            IReadOnlyList<List<Shape>> rowBuckets,
            double anchorLeft,
            double targetTotalWidthPt,
            double columnGapPt,
            int partnerRowEndExclusive = int.MaxValue,
            double rightReservedStripeWidthPt = 0)
        {
            // The right limit is at least 12 pt past the anchor. For example, anchorLeft 50 and a
            // total of 600 give 650.
            double rightMax = anchorLeft + Math.Max(targetTotalWidthPt, 12.0);
            int nRow = rowBuckets.Count;
            // Running sum of the height change in rows already rescaled. Later rows are shifted by
            // it so that a row that grew pushes the rows below it down, and a row that shrank
            // pulls them up.
            double cum = 0;

            for (int ri = 0; ri < nRow; ri++)
            {
                // Shapes with no planned rect are ignored, and the rest are ordered left to right
                // because the re-layout below repacks them starting from the leftmost shape's
                // Left.
                var row = rowBuckets[ri].Where(s => planned.ContainsKey(s)).OrderBy(s => planned[s].Left).ToList();
                if (row.Count == 0)
                    continue;

                // The shift is applied before the skip checks, so a row that is not rescaled still
                // moves with the rows above it.
                if (Math.Abs(cum) >= 0.01)
                {
                    foreach (var sh in row)
                    {
                        var c = planned[sh];
                        planned[sh] = new PlannedLayoutRect(c.Left, c.Top + cum, c.Width, c.Height);
                    }
                }

                double rightTarget = rightMax;

                // Rows before partnerRowEndExclusive leave room for a right stripe plus one column
                // gap. The target is clamped to at least 24 pt from the anchor so a wide stripe
                // cannot push it left of the row start.
                if (ri < partnerRowEndExclusive && rightReservedStripeWidthPt > 1.0e-3)
                {
                    rightTarget = rightMax - rightReservedStripeWidthPt - columnGapPt;
                    rightTarget = Math.Max(rightTarget, anchorLeft + 24.0);
                }

                double rightEdge = row.Max(z => planned[z].Left + planned[z].Width);
                double delta = rightTarget - rightEdge;
                if (Math.Abs(delta) < 0.35)
                    continue;

                double sumW = row.Sum(z => planned[z].Width);
                if (sumW < 0.001)
                    continue;

                // Every width is scaled by the same factor so the total width absorbs delta. For
                // example, widths 200 and 200 with a gap of 10 end at anchor+410. A target of
                // anchor+600 gives delta 190 and k = 1 + 190/400 = 1.475, so the new widths are
                // 295 each and the row ends at 295+10+295 = 600. The fit is exact only when the
                // existing gaps equal columnGapPt and no size hits the 4 pt floor.
                double k = 1.0 + (delta / sumW);
                // A factor outside [0.35, 3] is treated as too extreme, and the row keeps its
                // size.
                if (k < 0.35 || k > 3.0)
                    continue;

                double oldH = row.Max(z => planned[z].Height);
                double xx = planned[row[0]].Left;
                foreach (var sh in row)
                {
                    var c = planned[sh];
                    double nw = Math.Max(c.Width * k, 4);
                    // Height uses the same factor to keep each aspect ratio. Top is kept, so the
                    // row grows or shrinks downward, and that change feeds cum.
                    double nh = Math.Max(c.Height * k, 4);
                    planned[sh] = new PlannedLayoutRect(xx, c.Top, nw, nh);
                    xx += nw + columnGapPt;
                }

                double newH = row.Max(z => planned[z].Height);
                cum += (newH - oldH);
            }
        }

        /// <summary>
        /// Writes each planned box in dictionary enumeration order. The plan must already be
        /// complete, because nothing is recalculated here.
        /// </summary>
        private static void ApplyPositionRowLayoutPlan(IReadOnlyDictionary<Shape, PlannedLayoutRect> plan)
        {
            foreach (var kv in plan)
            {
                var p = kv.Value;
                ShapeLayoutFrameWriter.Write(kv.Key, p.Left, p.Top, p.Width, p.Height);
            }
        }

        /// <summary>
        /// 「定位版位排列」：按滑块总宽 <paramref name="totalWPt"/> 排行、行距 <paramref name="rowGapPt"/>；
        /// 每行等高 <c>h = (totalWPt - 列距合计) / sum(各列长宽比)</c>；流程条行（单图）占满总宽。
        /// </summary>
        internal static List<(double Left, double Top, double Width, double Height)> PlanConfirmedRowBandRects(
            IReadOnlyList<IReadOnlyList<double>> aspectsPerRow,
            IReadOnlyList<bool> footerFlags,
            double totalWPt,
            double colGapPt,
            double rowGapPt,
            double anchorLeft,
            double anchorTop)
        {
            // Null or empty input returns an empty list.
            var rects = new List<(double Left, double Top, double Width, double Height)>();
            if (aspectsPerRow == null || aspectsPerRow.Count == 0)
                return rects;

            double y = anchorTop;
            for (int r = 0; r < aspectsPerRow.Count; r++)
            {
                var asp = aspectsPerRow[r];
                // An empty row adds no rects and no vertical space, so the output rects do not
                // line up one-to-one with the input rows.
                if (asp == null || asp.Count == 0)
                    continue;

                // Only a flagged row with exactly one image is handled as a footer. A flagged row
                // with several images falls through to the shared-height layout.
                if (footerFlags != null && r < footerFlags.Count && footerFlags[r] && asp.Count == 1)
                {
                    /* 流程条：整行使用滑块总宽，高度按图片固有宽高比推导 */
                    double srcAsp = Math.Max(1e-6, asp[0]);
                    double wFoot = totalWPt;
                    // The footer height comes from the full width. For example, a width of 600 and
                    // an aspect of 4 give a height of 150.
                    double hFoot = wFoot / srcAsp;
                    rects.Add((anchorLeft, y, wFoot, hFoot));
                    y += hFoot + rowGapPt;
                    continue;
                }

                double sAsp = asp.Sum(a => Math.Max(1e-6, a));
                if (sAsp < 1e-6)
                    sAsp = asp.Count;
                // All columns share one height rh, chosen so that the widths plus the gaps fill
                // the total. For example, aspects 1.5 and 0.5 with a total of 600 and a gap of 10
                // give availW 590, rh 295, and widths 442.5 and 147.5, which span exactly 600.
                double availW = totalWPt - Math.Max(0, asp.Count - 1) * colGapPt;
                if (availW < 12)
                    availW = 12;
                // The 4 pt floor on rh can make a very wide row exceed totalWPt.
                double rh = Math.Max(4, availW / sAsp);
                double x = anchorLeft;
                for (int i = 0; i < asp.Count; i++)
                {
                    double wi = rh * Math.Max(1e-6, asp[i]);
                    rects.Add((x, y, wi, rh));
                    x += wi + colGapPt;
                }

                y += rh + rowGapPt;
            }

            return rects;
        }

        /// <summary>
        /// Rounds to six decimal places.
        /// </summary>
        private static double GeomSnap(double pt) => Math.Round(pt, 6);

        /// <summary>两子图在 Y 轴上的投影长度（公共高度带）。</summary>
        private static double VerticalOverlapLen(
            double t1,
            double b1,
            double t2,
            double b2) =>
            Math.Max(0, Math.Min(b1, b2) - Math.Max(t1, t2));

        /// <summary>中位数；空集合返回 72。</summary>
        private static double Median(IReadOnlyList<double> values)
        {
            if (values == null || values.Count == 0)
                return 72;
            // An even count averages the two middle values. For example, 4, 1, 3, 2 sorts to 1, 2,
            // 3, 4, m is 2, and the result is 2.5.
            var ordered = values.OrderBy(v => v).ToList();
            int m = ordered.Count / 2;
            return ordered.Count % 2 == 1 ? ordered[m] : (ordered[m - 1] + ordered[m]) * 0.5;
        }

        public static void SwapTwoSelectedPictures(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            // A slide must be shown in the active window, because the slide is needed later for
            // syncing.
            if (app == null || app.ActiveWindow?.View?.Slide == null)
                throw new InvalidOperationException("请先打开演示文稿并选中一张幻灯片。");

            var selection = app.ActiveWindow.Selection;
            if (selection.Type != PpSelectionType.ppSelectionShapes || selection.ShapeRange.Count == 0)
                throw new InvalidOperationException("请按住 Ctrl 选中两张子图（图片、Origin 图或组合）。");

            var picked = new List<Shape>();
            // ShapeRange indexes from 1.
            for (int i = 1; i <= selection.ShapeRange.Count; i++)
            {
                var sh = selection.ShapeRange[i];
                // Selected shapes that are not arrange targets are dropped, so other shapes
                // selected along with two pictures do not count toward the required two.
                if (ShapePictureHelper.IsArrangeTargetPicture(sh))
                    picked.Add(sh);
            }

            if (picked.Count != 2)
                throw new InvalidOperationException("请恰好选中两张子图（位图、Origin Graph/OLE、图表或普通组合均可；数量须为 2）。");

            var a = picked[0];
            var b = picked[1];
            var slide = (Slide)app.ActiveWindow.View.Slide;
            // The boxes are recorded before moving, so the inset sync can relate companions to
            // where their main figures were.
            var snap = InsetFigureArrangeCompanionService.SnapshotMainSlideBoxes(picked);
            // Both positions are saved before any assignment. Only Left and Top are exchanged and
            // sizes are kept, so two pictures of different sizes swap top-left corners.
            float ta = a.Left, tb = a.Top;
            float tc = b.Left, td = b.Top;
            a.Left = tc;
            a.Top = td;
            b.Left = ta;
            b.Top = tb;
            // Insets are synced first and scale bars second, both after the move.
            InsetFigureArrangeCompanionService.SyncInsetFiguresFollowingArrangedMains(slide, picked, snap);
            QuickScaleBarService.SyncQuickScaleBarsToPictures(slide);
        }

        /// <summary>
        /// Aspect lookup plus per-slot counts of left and right occupants. Index i must be within
        /// the bounds of leftCount and rightCount.
        /// </summary>
        private sealed class SideSlotAspectScope
        {
            public IReadOnlyDictionary<Shape, SubFigureLayoutSnap> snaps;
            public int[] leftCount;
            public int[] rightCount;

            /// <summary>
            /// Both width and height are floored at 1e-6, so the aspect is always positive.
            /// </summary>
            internal double AspectOf(Shape s) { var sn = snaps[s]; return Math.Max(1e-6, sn.Width / Math.Max(1e-6, sn.Height)); }
            internal bool HasLeftAt(double a, int i) => leftCount[i] > 0;
            internal bool HasRightAt(double a, int i) => rightCount[i] > 0;
        }

        private sealed class SnapAspectScope
        {
            public IReadOnlyDictionary<Shape, SubFigureLayoutSnap> snaps;
            internal double AspectOf(Shape s) { var sn = snaps[s]; return Math.Max(1e-6, sn.Width / Math.Max(1e-6, sn.Height)); }
        }

        /// <summary>
        /// Gives the width each shape takes at the shared row height rowH. For example, an aspect
        /// of 1.5 with rowH 100 gives 150.
        /// </summary>
        private sealed class RowWidthScope
        {
            public IReadOnlyDictionary<Shape, SubFigureLayoutSnap> snaps;
            public double rowH;
            internal double AspectOf(Shape s) { var sn = snaps[s]; return Math.Max(1e-6, sn.Width / Math.Max(1e-6, sn.Height)); }
            internal double WidthAtRowHeight(Shape s) => AspectOf(s) * rowH;
        }

        /// <summary>
        /// Resizes one arrange-target picture in place, keeping its aspect ratio and its Left and
        /// Top.
        /// </summary>
        private static void ApplySizing(Shape shape, PictureArrangeMode mode, double targetWPt, double targetHPt)
        {
            if (!ShapePictureHelper.IsArrangeTargetPicture(shape))
                return;

            double w = shape.Width;
            double h = shape.Height;
            // A zero or negative size is skipped because the aspect would be undefined.
            if (w <= 0 || h <= 0)
                return;

            double asp = w / h;

            switch (mode)
            {
                case PictureArrangeMode.UniformHeight:
                {
                    double th = targetHPt;
                    // For example, a 200×100 shape with targetHPt 50 becomes 100×50.
                    double nw = th * asp;
                    ShapeLayoutFrameWriter.Write(shape, shape.Left, shape.Top, nw, th);
                    break;
                }
                case PictureArrangeMode.UniformWidth:
                {
                    double tw = targetWPt;
                    double nh = tw / asp;
                    ShapeLayoutFrameWriter.Write(shape, shape.Left, shape.Top, tw, nh);
                    break;
                }
                // Any other mode leaves the shape unchanged.
                default:
                    break;
            }
        }

        /// <summary>
        /// Target box for one shape in a layout plan, replaced whole when it changes.
        /// </summary>
        private readonly struct PlannedLayoutRect
        {
            internal PlannedLayoutRect(double left, double top, double width, double height)
            {
                Left = left;
                Top = top;
                Width = width;
                Height = height;
            }

            internal double Left { get; }
            internal double Top { get; }
            internal double Width { get; }
            internal double Height { get; }
        }

        /// <summary>
        /// Lookups into a snapshot dictionary. As with any dictionary indexer, a shape that is not
        /// a key throws, and MinTopOf throws on an empty list.
        /// </summary>
        private sealed class RowBucketScope
        {
            public IReadOnlyDictionary<Shape, SubFigureLayoutSnap> snapByShape;
            internal double TopOf(Shape s) => snapByShape[s].Top;
            internal double LeftOf(Shape s) => snapByShape[s].Left;
            internal double MinTopOf(List<Shape> lst) => lst.Min(TopOf);
        }

        private sealed class LeftPickScope
        {
            public IReadOnlyDictionary<Shape, SubFigureLayoutSnap> snapByShape;
            public double minLeft;
            public double leftDx;
            public Shape pickLeft;
            internal double LeftOf(Shape s) => snapByShape[s].Left;
            internal double HeightOf(Shape s) => snapByShape[s].Height;
            internal double TopOf(Shape s) => snapByShape[s].Top;
            /// <summary>
            /// True when a shape's Left is within leftDx of minLeft. minLeft and leftDx must be set
            /// before calling.
            /// </summary>
            internal bool IsNearMinLeft(Shape s) => LeftOf(s) <= minLeft + leftDx;
            internal double WidthOf(Shape s) => snapByShape[s].Width;
            internal bool IsNotPickLeft(Shape s) => !ReferenceEquals(s, pickLeft);
            internal double WidthForArea(Shape s) => snapByShape[s].Width;
            internal double AreaOf(Shape s) => WidthForArea(s) * HeightOf(s);
        }

        private sealed class TopBandScope
        {
            public double minTopBand;
            public double topDupTol;
            public LeftPickScope leftScope;
            /// <summary>
            /// Reads tops through leftScope, which must be assigned first. A shape counts as in the
            /// top band when its top is within topDupTol of minTopBand.
            /// </summary>
            internal bool IsInTopBand(Shape s) => leftScope.TopOf(s) <= minTopBand + topDupTol;
        }

        /// <summary>
        /// Vertical extent of a group: the smallest top and the largest bottom of its members.
        /// </summary>
        private sealed class RowExtentScope
        {
            public IReadOnlyDictionary<Shape, SubFigureLayoutSnap> snapByShape;
            internal double MinTopOf(IReadOnlyList<Shape> lst) => lst.Min(z => snapByShape[z].Top);
            internal double MaxBottomOf(IReadOnlyList<Shape> lst) => lst.Max(z => snapByShape[z].Bottom);
        }

        private sealed class RightPickScope
        {
            public IReadOnlyDictionary<Shape, SubFigureLayoutSnap> snapByShape;
            public double maxR;
            public double rd;
            public Shape pickRight;
            internal double RightOf(Shape s) => snapByShape[s].Left + snapByShape[s].Width;
            internal double HeightOf(Shape s) => snapByShape[s].Height;
            internal double WidthOf(Shape s) => snapByShape[s].Width;
            internal double AreaOf(Shape s) => WidthOf(s) * HeightOf(s);
            /// <summary>
            /// True when the right edge is within rd of maxR.
            /// </summary>
            internal bool IsNearMaxRight(Shape s) => RightOf(s) >= maxR - rd;
            internal bool IsNotPickRight(Shape s) => !ReferenceEquals(s, pickRight);
            internal bool IsOtherThanPickRight(Shape s) => !ReferenceEquals(s, pickRight);
        }

        private sealed class FooterRowScope
        {
            public IReadOnlyDictionary<Shape, SubFigureLayoutSnap> snap;
            public HashSet<Shape> footerSet;
            internal double TopOf(Shape s) => snap[s].Top;
            internal double LeftOf(Shape s) => snap[s].Left;
            internal double MinTopOf(List<Shape> lst) => lst.Min(TopOf);
            internal double BottomOf(Shape s) => snap[s].Bottom;
            internal double RowTopOf(Shape s) => snap[s].Top;
            /// <summary>
            /// footerSet must be assigned before this is called.
            /// </summary>
            internal bool IsNotFooter(Shape s) => !footerSet.Contains(s);
            internal double AspectOf(Shape s) => snap[s].Aspect;
        }

        private sealed partial class SpanGridScope
        {
            /// <summary>
            /// Holds the grid state used to decide spanning. rows, rc, bandOverlap,
            /// rowDominantTalls, shapes and partnerRowEndExclusive must all be set before the span
            /// queries are used.
            /// </summary>
            public IReadOnlyDictionary<Shape, SubFigureLayoutSnap> snapByShape;
            public List<List<Shape>> rows;
            public Dictionary<Shape, List<int>> bandOverlap;
            public Shape pillarLeft, pillarRight;
            public Shape exclusiveSideCol;
            public int rc;
            public bool uniformRectGridNoSides;
            public bool dualSidePillars;
            public int partnerRowEndExclusive;
            public HashSet<Shape> rowDominantTalls;
            public IReadOnlyList<Shape> shapes;
            public double colGap;
            public Dictionary<Shape, (double W, double H)> targetWh;
            public Shape omitSpanW1, omitSpanW2;
            public double wPt;
            public bool exclusiveSideIsRight;
            public double rowGap;
            public double anchorLeft;
            public Dictionary<Shape, PlannedLayoutRect> planned;
            public Func<Shape, bool> cachedFilter1;
            public Func<Shape, double> cachedMeasure1, cachedMeasure2, cachedMeasure3;
            public Func<Shape, bool> cachedFilter2;
            public Func<Shape, double> cachedMeasure4;
            public Func<Shape, double> cachedMeasure5, cachedMeasure6;
            public Func<Shape, bool> cachedFilter3;
            internal double TopOf(Shape s) => snapByShape[s].Top;
            internal double LeftOf(Shape s) => snapByShape[s].Left;
            internal double WidthOf(Shape s) => snapByShape[s].Width;
            internal double HeightOf(Shape s) => snapByShape[s].Height;
            internal double BottomOf(Shape s) => snapByShape[s].Bottom;
            internal double SpanHeightOf(Shape s) => HeightOf(s);
            internal double MinTopOf(List<Shape> lst) => lst.Min(TopOf);
            internal bool HasFirstRowCount(List<Shape> r) => r.Count == rows[0].Count;
            /// <summary>
            /// A shape spans bands only when it overlaps at least two distinct band indices. For
            /// example, a shape in bands {2} does not span, while a shape in bands {1, 3} does.
            /// </summary>
            internal bool SpansMultipleBands(Shape s)
            {
                if (!bandOverlap.TryGetValue(s, out var bo) || bo.Count < 2)
                    return false;
                int a = bo.Min(), b = bo.Max();
                return b - a >= 1;
            }
            /// <summary>
            /// Side pillars and the exclusive side column always start at row 0. Other shapes start
            /// at the first of the first rc rows that contains them, and a shape found in none of
            /// them also gets 0.
            /// </summary>
            internal int StartRowOf(Shape s)
            {
                if (pillarLeft != null && ReferenceEquals(s, pillarLeft))
                    return 0;
                if (pillarRight != null && ReferenceEquals(s, pillarRight))
                    return 0;
                if (exclusiveSideCol != null && ReferenceEquals(s, exclusiveSideCol))
                    return 0;
                for (int ri = 0; ri < rc; ri++)
                {
                    if (rows[ri].Contains(s))
                        return ri;
                }
                return 0;
            }
            /// <summary>
            /// The checks run in order: side columns always span, a uniform grid without sides has
            /// no other spanners, and in side layouts shapes starting at or below
            /// partnerRowEndExclusive do not span. Otherwise a shape spans if it crosses bands or
            /// is a row-dominant tall shape.
            /// </summary>
            internal bool IsSpanning(Shape s)
            {
                if (pillarLeft != null && ReferenceEquals(s, pillarLeft))
                    return true;
                if (pillarRight != null && ReferenceEquals(s, pillarRight))
                    return true;
                if (exclusiveSideCol != null && ReferenceEquals(s, exclusiveSideCol))
                    return true;
                if (uniformRectGridNoSides)
                    return false;
                if ((exclusiveSideCol != null || dualSidePillars) && StartRowOf(s) >= partnerRowEndExclusive)
                    return false;
                return SpansMultipleBands(s) || rowDominantTalls.Contains(s);
            }
            /// <summary>
            /// The result is never below 2. Side columns cover the partner rows, and band spanners
            /// cover their band range; for example, bands {1, 3} give 3.
            /// </summary>
            internal int RowSpanOf(Shape s)
            {
                if (pillarLeft != null && ReferenceEquals(s, pillarLeft))
                    return Math.Max(2, partnerRowEndExclusive);
                if (pillarRight != null && ReferenceEquals(s, pillarRight))
                    return Math.Max(2, partnerRowEndExclusive);
                if (exclusiveSideCol != null && ReferenceEquals(s, exclusiveSideCol))
                    return Math.Max(2, partnerRowEndExclusive);
                int sp = 1;
                if (rowDominantTalls.Contains(s))
                    sp = Math.Max(sp, 2);
                if (SpansMultipleBands(s) && bandOverlap.TryGetValue(s, out var bo) && bo.Count > 0)
                    sp = Math.Max(sp, Math.Max(2, bo.Max() - bo.Min() + 1));
                return Math.Max(2, sp);
            }
            /// <summary>
            /// Side columns cover rows 0 to partnerRowEndExclusive−1. Other spanning shapes cover
            /// rows StartRowOf to StartRowOf+RowSpanOf−1.
            /// </summary>
            internal bool CoversRow(Shape s, int rowIdx)
            {
                if (!IsSpanning(s))
                    return false;
                if (pillarLeft != null && ReferenceEquals(s, pillarLeft))
                    return rowIdx >= 0 && rowIdx < partnerRowEndExclusive;
                if (pillarRight != null && ReferenceEquals(s, pillarRight))
                    return rowIdx >= 0 && rowIdx < partnerRowEndExclusive;
                if (exclusiveSideCol != null && ReferenceEquals(s, exclusiveSideCol))
                    return rowIdx >= 0 && rowIdx < partnerRowEndExclusive;
                int tc = StartRowOf(s);
                int span = RowSpanOf(s);
                return rowIdx >= tc && rowIdx < tc + span;
            }
            /// <summary>
            /// Sums the widths of the spanning shapes in a row, ordered left to right, with one
            /// colGap between neighbours and up to two shapes left out. For example, widths 100 and
            /// 80 with a gap of 10 give 190, and a row with no spanning shapes gives 0.
            /// </summary>
            internal double SpanWidthInRow(int rowIdx, Func<Shape, double> spanWidthOf, Shape omitSpanWidth = null, Shape omitSecondSpanWidth = null)
            {
                var arr = shapes.Where(s => CoversRow(s, rowIdx))
                    .Where(s => omitSpanWidth == null || !ReferenceEquals(s, omitSpanWidth))
                    .Where(s => omitSecondSpanWidth == null || !ReferenceEquals(s, omitSecondSpanWidth))
                    .OrderBy(LeftOf)
                    .ToList();
                if (arr.Count == 0)
                    return 0;
                double sum = 0;
                for (int k = 0; k < arr.Count; k++)
                {
                    sum += spanWidthOf(arr[k]);
                    if (k < arr.Count - 1)
                        sum += colGap;
                }
                return sum;
            }
            internal bool IsNotSpanning(Shape s) => !IsSpanning(s);
            internal double CellWidthOf(Shape s) => WidthOf(s);
            /// <summary>
            /// Uses the snapshot box, with the height floored at 1e-6.
            /// </summary>
            internal double AspectOf(Shape s) => WidthOf(s) / Math.Max(HeightOf(s), 1e-6);
        }
    }
}
