/*
 * Plans a merged picture layout in points. SizeRowsToBudget must run first: it writes a target
 * width and height into targetWh for the shapes of each row so that the row fits wPt. RowHeight,
 * PartnerRowsHeight and the Place methods then read those sizes, and the Place methods write one
 * rectangle per shape into planned, with the row top taken from RowLayout. All measurements and
 * spanning tests come from delegates set by the caller. The filter classes hold the state that
 * query lambdas use, and FigureShapeScope reads geometry from per-shape snapshots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.PowerPoint;
using NetOffice.OfficeApi.Enums;
using msApp = Microsoft.Office.Interop.PowerPoint.Application;
using PowerPointNetOffice = NetOffice.PowerPointApi.Application;

namespace EVNERIA.Services
{
    internal static partial class ImageArrangeService
    {
        #region ---------- 合并排版（按目标区域规划，再逐块套完整图窗矩形） ----------
        private sealed partial class MergedRowLayoutScope {
        /// <summary>
        /// rc is the number of rows processed and sizes the per-row arrays, so rows must hold at
        /// least rc lists. wPt is the full width each row is fitted to, and anchorLeft is the x
        /// where placement begins.
        /// </summary>
        internal int rc, partnerRowEndExclusive; internal double wPt, colGap, rowGap, anchorLeft; internal bool dualSidePillars, exclusiveSideIsRight;
        internal Shape pillarLeft, pillarRight, exclusiveSideCol, omitSpanW1, omitSpanW2; internal List<List<Shape>> rows;
        /// <summary>
        /// targetWh maps a shape to its (width, height) target and is both read and rewritten by
        /// SizeRowsToBudget; planned receives the final rectangles.
        /// </summary>
        internal Dictionary<Shape, System.ValueTuple<double, double>> targetWh; internal Dictionary<Shape, PlannedLayoutRect> planned;
        internal Func<Shape, double> cachedTargetWidth, cachedAspect, leftOf, widthOf, heightOf; internal Func<Shape, bool> cachedIsNotSpanning, isSpanning; internal Func<Shape, int, bool> coversRow; internal Func<int, Func<Shape, double>, Shape, Shape, double> spanWidthInRow;
        /// <summary>
        /// Span widths for every row are gathered before any row is resized. The width delegate
        /// reads targetWh[sh].Item1, so each shape it is given must already have an entry.
        /// </summary>
        internal void SizeRowsToBudget() { double[] rowSpanW = new double[rc]; for (int i = 0; i < rc; i++) { rowSpanW[i] = this.spanWidthInRow(i, this.cachedTargetWidth ?? (this.cachedTargetWidth = (Func<Shape, double>)((sh) => targetWh[sh].Item1)), omitSpanW1, omitSpanW2); }
        // Side shapes (those isSpanning accepts) are left out here and keep their widths; the rest are
        // ordered by leftOf before sizing. With both pillars present the row budget drops by both
        // pillar widths and two column gaps, but never below 12 points.
        for (int i = 0; i < rc; i++) { List<Shape> rowShapes = rows[i].Where(this.cachedIsNotSpanning ?? (this.cachedIsNotSpanning = (Func<Shape, bool>)((s) => !this.isSpanning(s)))).OrderBy(this.leftOf).ToList(); double spanSub = rowSpanW[i]; double budget = wPt; System.ValueTuple<double, double> pl, pr, cx; if (dualSidePillars && pillarLeft != null && pillarRight != null && targetWh.TryGetValue(pillarLeft, out pl) && targetWh.TryGetValue(pillarRight, out pr)) { budget = Math.Max(12, wPt - pl.Item1 - pr.Item1 - 2.0 * colGap); }
        else if (exclusiveSideIsRight && exclusiveSideCol != null && targetWh.TryGetValue(exclusiveSideCol, out cx)) { budget = Math.Max(12, wPt - cx.Item1 - colGap); }
        // The side shapes' span width comes off the budget, and one more colGap separates them
        // from the row when both are present. Example: budget 500, spanSub 90 and colGap 10 leave
        // 400.
        double innerBudget = budget - spanSub; if (rowShapes.Count > 0 && spanSub > 0.001) { innerBudget -= colGap; }
        // After the 12-point floor, a lone shape takes the whole inner budget as its width and
        // keeps its own aspect for its height. Example: an inner budget of 400 on a 200×100 shape
        // gives 400×200.
        innerBudget = Math.Max(innerBudget, 12); if (rowShapes.Count == 1) { Shape s0 = rowShapes[0]; double wTgt = innerBudget; double hTgt = wTgt / (this.widthOf(s0) / Math.Max(this.heightOf(s0), 1e-06)); targetWh[s0] = new System.ValueTuple<double, double>(wTgt, hTgt); }
        else if (rowShapes.Count >= 2) { double gapsSum = (rowShapes.Count - 1) * colGap; double wBudgetSum = innerBudget - gapsSum; if (wBudgetSum < 12) { wBudgetSum = 12; }
        // Several shapes share one height, hRow, chosen so that their widths (height times aspect)
        // add up to the budget minus the gaps. Example: budget 400, colGap 10, aspects 1.5 and 0.5
        // give 390 / 2, so hRow is 195 and the widths are 292.5 and 97.5, which fill 400 with the
        // gap. An aspect sum near zero falls back to 1.
        double sumAr = rowShapes.Sum(this.cachedAspect ?? (this.cachedAspect = (sh2) => this.widthOf(sh2) / Math.Max(this.heightOf(sh2), 1e-06))); if (sumAr < 1e-06) { sumAr = 1; }
        double hRow = wBudgetSum / sumAr; foreach (Shape s in rowShapes) { double ar = this.widthOf(s) / Math.Max(this.heightOf(s), 1e-06); targetWh[s] = new System.ValueTuple<double, double>(hRow * ar, hRow); } } } }
        /// <summary>
        /// The tallest target height in the row, skipping the pillars and the exclusive side
        /// column. Shapes without a target are ignored, and an empty row gives 0.
        /// </summary>
        internal double RowHeight(int ri) { double hMax = 0; foreach (Shape s in rows[ri]) { if (pillarLeft != null && s == pillarLeft) { continue; } if (pillarRight != null && s == pillarRight) { continue; } if (exclusiveSideCol != null && s == exclusiveSideCol) { continue; } System.ValueTuple<double, double> wh; if (targetWh.TryGetValue(s, out wh) && wh.Item2 > hMax) { hMax = wh.Item2; } } return hMax; }
        /// <summary>
        /// Heights 100 and 80 with rowGap 8 give 188, because the gap is added only between rows. A
        /// bound of 0 gives 0.
        /// </summary>
        internal double PartnerRowsHeight() { double y = 0; for (int ri = 0; ri < partnerRowEndExclusive; ri++) { y += this.RowHeight(ri); if (ri < partnerRowEndExclusive - 1) { y += rowGap; } } return y; }

        /// <summary>
        /// Throws KeyNotFoundException when the shape has no target yet, as the Dictionary indexer
        /// does.
        /// </summary>
        internal double TargetWidthOf(Shape s) { return targetWh[s].Item1; }
        /// <summary>
        /// Side shapes go first from anchorLeft, each moving x on by its width plus colGap, and the
        /// other shapes follow. When the row has no side shapes, a leftOcc[ri] above 0.001 pushes
        /// the rest right. Example: anchorLeft 20, leftOcc 100 and colGap 10 put the first shape at
        /// x 130.
        /// </summary>
        internal void PlaceRowAfterLeftOccupied(int ri, ref RowLayout rowLayout) { double ySubR = rowLayout.yRowStarts[ri]; List<Shape> lefts = rows[ri].Where(s => this.isSpanning(s)).OrderBy(this.leftOf).ToList(); List<Shape> partRow = rows[ri].Where((s) => !this.isSpanning(s)).OrderBy(this.leftOf).ToList(); double xSpan = anchorLeft; foreach (Shape s in lefts) { System.ValueTuple<double, double> ts = targetWh[s]; planned[s] = new PlannedLayoutRect(xSpan, ySubR, ts.Item1, ts.Item2); xSpan += ts.Item1 + colGap; } double xRest; if (lefts.Count > 0) { xRest = xSpan; } else if (partRow.Count > 0 && rowLayout.leftOcc[ri] > 0.001) { xRest = anchorLeft + rowLayout.leftOcc[ri] + colGap; }
        else { xRest = anchorLeft; } foreach (Shape s in partRow) { System.ValueTuple<double, double> ts = targetWh[s]; planned[s] = new PlannedLayoutRect(xRest, ySubR, ts.Item1, ts.Item2); xRest += ts.Item1 + colGap; } }

        /// <summary>
        /// Starts after the left bar's width, twLBar.Item1, plus one gap. The pillars are left out,
        /// and side shapes and the rest then run on in one sequence.
        /// </summary>
        internal void PlaceRowAfterLeftBar(int ri, ref RowLayout rowLayout, ref LeftBarLayout barLayout) { double ySubR = rowLayout.yRowStarts[ri]; List<Shape> lefts = rows[ri].Where(s => this.isSpanning(s)).Where(s => s != pillarLeft && s != pillarRight).OrderBy(this.leftOf).ToList(); List<Shape> partRow = rows[ri].Where((s) => !this.isSpanning(s)).OrderBy(this.leftOf).ToList(); double xSpan = anchorLeft + barLayout.twLBar.Item1 + colGap; foreach (Shape s in lefts) { System.ValueTuple<double, double> ts = targetWh[s]; planned[s] = new PlannedLayoutRect(xSpan, ySubR, ts.Item1, ts.Item2); xSpan += ts.Item1 + colGap; } foreach (Shape s in partRow) { System.ValueTuple<double, double> ts = targetWh[s]; planned[s] = new PlannedLayoutRect(xSpan, ySubR, ts.Item1, ts.Item2); xSpan += ts.Item1 + colGap; } }

        /// <summary>
        /// Same as PlaceRowAfterLeftBar, but it makes room for the exclusive side column on the left.
        /// </summary>
        internal void PlaceRowAfterExclusiveLeft(int ri, ref RowLayout rowLayout, ref SideColumnLayout sideLayout) { double ySubR = rowLayout.yRowStarts[ri]; List<Shape> lefts = rows[ri].Where(s => this.isSpanning(s)).Where(s => s != exclusiveSideCol).OrderBy(this.leftOf).ToList(); List<Shape> partRow = rows[ri].Where((s) => !this.isSpanning(s)).OrderBy(this.leftOf).ToList(); double xSpan = anchorLeft + sideLayout.twE.Item1 + colGap; foreach (Shape s in lefts) { System.ValueTuple<double, double> ts = targetWh[s]; planned[s] = new PlannedLayoutRect(xSpan, ySubR, ts.Item1, ts.Item2); xSpan += ts.Item1 + colGap; } foreach (Shape s in partRow) { System.ValueTuple<double, double> ts = targetWh[s]; planned[s] = new PlannedLayoutRect(xSpan, ySubR, ts.Item1, ts.Item2); xSpan += ts.Item1 + colGap; } }

        /// <summary>
        /// The exclusive column sits on the right here, so the row starts at anchorLeft and that
        /// column is skipped. SizeRowsToBudget already narrowed the budget by its width.
        /// </summary>
        internal void PlaceRowBesideExclusiveRight(int ri, ref RowLayout rowLayout) { double ySubR = rowLayout.yRowStarts[ri]; List<Shape> lefts = rows[ri].Where(s => this.isSpanning(s)).Where(s => s != exclusiveSideCol).OrderBy(this.leftOf).ToList(); List<Shape> partRow = rows[ri].Where((s) => !this.isSpanning(s)).OrderBy(this.leftOf).ToList(); double xSpan = anchorLeft; foreach (Shape s in lefts) { System.ValueTuple<double, double> ts = targetWh[s]; planned[s] = new PlannedLayoutRect(xSpan, ySubR, ts.Item1, ts.Item2); xSpan += ts.Item1 + colGap; } foreach (Shape s in partRow) { System.ValueTuple<double, double> ts = targetWh[s]; planned[s] = new PlannedLayoutRect(xSpan, ySubR, ts.Item1, ts.Item2); xSpan += ts.Item1 + colGap; } }

        internal double TargetWidthOfShape(Shape shape) { return targetWh[shape].Item1; }
        internal bool IsNotSpanning(Shape shape) { return !this.isSpanning(shape); } }
        /// <summary>
        /// Matches shapes whose heightOf value is within 0.001 of tH, which absorbs floating-point
        /// noise.
        /// </summary>
        private sealed class HeightMatchFilter { public double tH; public MergedRowLayoutScope scope; public HeightMatchFilter() { } internal bool Matches(Shape x) { return Math.Abs(this.scope.heightOf(x) - this.tH) < 0.001; } }
        /// <summary>
        /// Filters for span-width sums: side shapes that coversRow ties to rowIdx, minus up to two
        /// omitted shapes. A null omit shape excludes nothing.
        /// </summary>
        private sealed class SpanWidthFilter { public int rowIdx; public Shape omitSpanWidth; public Shape omitSecondSpanWidth; public MergedRowLayoutScope scope; public SpanWidthFilter() { } internal bool IsSpanningInRow(Shape s) { return this.scope.isSpanning(s) && this.scope.coversRow(s, this.rowIdx); } internal bool IsNotFirstOmitted(Shape s) { return this.omitSpanWidth == null || s != this.omitSpanWidth; } internal bool IsNotSecondOmitted(Shape s) { return this.omitSecondSpanWidth == null || s != this.omitSecondSpanWidth; } }
        /// <summary>
        /// Looks up shapes by id, returning null for a null ref or an unknown id. AddOnce adds each
        /// shape id only once and keeps insertion order.
        /// </summary>
        private sealed class FigureShapeScope { public Dictionary<int, Shape> byId; public HashSet<int> seen; public List<Shape> all; public Dictionary<Shape, SubFigureLayoutSnap> snaps; public Func<Shape, double> cachedMeasure1; public Func<Shape, double> cachedMeasure2; public Func<Shape, double> cachedMeasure3; public FigureShapeScope() { } internal Shape ShapeOf(ArrangeFigureRef fig) { if (fig == null) { return null; } Shape sh; if (!this.byId.TryGetValue(fig.ShapeId, out sh)) { return null; } return sh; } internal void AddOnce(Shape sh) { if (sh == null) { return; } if (this.seen.Add(sh.Id)) { this.all.Add(sh); } }
        /// <summary>
        /// These accessors index snaps and throw KeyNotFoundException for a shape with no snapshot.
        /// </summary>
        internal double LeftOf(Shape s) { return this.snaps[s].Left; }
        internal double TopOf(Shape s) { return this.snaps[s].Top; }
        /// <summary>
        /// Both the height and the result are floored at 1e-06, so a zero height does not divide by
        /// zero and a zero width still gives a positive ratio.
        /// </summary>
        internal double AspectOf(Shape s) { SubFigureLayoutSnap snap = this.snaps[s]; return Math.Max(1e-06, snap.Width / Math.Max(1e-06, snap.Height)); }
        internal double HeightOf(Shape s) { return this.snaps[s].Height; }
        internal double SpanHeightOf(Shape s) { return this.snaps[s].Height; } }
        /// <summary>
        /// yRowStarts holds each row's top y by index. leftOcc holds the width already taken at
        /// each row's left, which PlaceRowAfterLeftOccupied skips over.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct RowLayout { public double[] yRowStarts;
            public double[] leftOcc; }
        /// <summary>
        /// Only Item1 is read, as the left bar's width.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct LeftBarLayout { public System.ValueTuple<double, double> twLBar; }
        /// <summary>
        /// Only Item1 is read, as the exclusive side column's width.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct SideColumnLayout { public System.ValueTuple<double, double> twE; }
        #endregion
    }
}
