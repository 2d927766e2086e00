/*
 * Turns plain (Id, Name, Left, Top, Width, Height) rectangles into Snap records and runs the row
 * and band layout matchers over them, returning an ArrangeStructurePlan, or null when there are no
 * rects. Each matching entry point builds snaps, takes the median snap height, and turns a
 * relative row tolerance into an absolute top tolerance of at least one unit. The row-template
 * scan and the natural-bands entry can widen that tolerance from the measured neighbour spacing.
 * The other two entries use the caller's value as given. The row-template scan gathers every
 * buildable template as a candidate, copies scores back from the plans after the demotion passes,
 * and returns the best plan with the ranked list attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PowerPointInterop = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static partial class ArrangeStructureMatcher
    {
        /// <summary>
        /// Working copy of one rectangle. Shape is not set when built from rects, and the derived
        /// edges, aspect, area and horizontal center are recomputed from Left/Top/Width/Height on
        /// every read.
        /// </summary>
        private sealed class Snap
        {
            public PowerPointInterop.Shape Shape;
            public int Id;
            public string Name;
            public double Left;
            public double Top;
            public double Width;
            public double Height;
            public double Right => Left + Width;
            public double Bottom => Top + Height;
            /// <summary>
            /// The 1e-6 floor prevents division by zero, but snaps from TryBuildSnapsFromRects
            /// already have Height of at least 0.001. For example, a 200-wide input with height 0
            /// gives aspect 200 / 0.001 = 200000.
            /// </summary>
            public double Aspect => Width / Math.Max(Height, 1e-6);
            public double Area => Width * Height;
            public double Center => Left + Width * 0.5;
        }

        /// <summary>
        /// Builds both natural and classic stacked-band plans with the caller's tolerance and no
        /// adaptive widening. Natural is returned unless classic beats it by more than 0.01:
        /// natural 0.80 against classic 0.81 still returns natural, while against 0.82 classic
        /// wins.
        /// </summary>
        internal static ArrangeStructurePlan TryMatchStackedBandsFromRects(
            IReadOnlyList<(int Id, string Name, double Left, double Top, double Width, double Height)> rects,
            double rowBandRelativeTolerance = 0.10)
        {
            if (!TryBuildSnapsFromRects(rects, out var snaps))
                return null;

            var medianH = Median(snaps.Select(s => s.Height).ToList());
            // The relative tolerance is floored at 0.0001 but not capped here. The absolute value
            // is at least 1: median height 120 with 0.10 gives 12, while median height 5 gives 1
            // rather than 0.5.
            var tol = Math.Max(0.0001, rowBandRelativeTolerance);
            var topTolerance = Math.Max(1, tol * medianH);

            var natural = TryBuildNaturalStackedBands(snaps, medianH, topTolerance);
            var classic = TryBuildStackedBands(snaps, medianH, topTolerance);

            if (natural != null && (classic == null || natural.Score >= classic.Score - 0.01))
                return natural;
            return classic;
        }

        /// <summary>
        /// Estimates how far apart the tops of side-by-side neighbours usually are, as a fraction
        /// of the median height. The result is never less than the clamped user tolerance.
        /// </summary>
        private static double ResolveAdaptiveRowBandTolerance(List<Snap> snaps, double userTol)
        {
            // The user value is clamped to [0.0001, 0.98]. With fewer than two snaps or a
            // near-zero median there is nothing to measure, so the clamped value is returned.
            userTol = Math.Max(0.0001, Math.Min(0.98, userTol));
            if (snaps == null || snaps.Count < 2)
                return userTol;
            var medianH = Median(snaps.Select(s => s.Height).ToList());
            if (medianH < 1e-6)
                return userTol;

            var deltas = new List<double>();
            // For each snap, finds the smallest top difference to a neighbour that meets three
            // tests: it overlaps vertically by at least 22% of the shorter height, its top lies
            // within 0.55 median heights, and it sits no farther away horizontally than 1.25 times
            // the wider width. Snaps sharing an Id skip each other.
            foreach (var a in snaps)
            {
                var best = double.MaxValue;
                foreach (var b in snaps)
                {
                    if (a.Id == b.Id)
                        continue;
                    var ov = VerticalOverlap(a, b);
                    if (ov < 0.22 * Math.Min(a.Height, b.Height))
                        continue;
                    var dTop = Math.Abs(a.Top - b.Top);
                    if (dTop > medianH * 0.55)
                        continue;
                    var hGap = Math.Max(0, Math.Max(a.Left, b.Left) - Math.Min(a.Right, b.Right));
                    if (hGap > Math.Max(a.Width, b.Width) * 1.25)
                        continue;
                    best = Math.Min(best, dTop);
                }
                // Offsets of 2% of the median or less count as already aligned and are left out. A
                // perfectly aligned page therefore yields no deltas and falls back to the user
                // tolerance.
                if (best < double.MaxValue && best > medianH * 0.02)
                    deltas.Add(best / medianH);
            }

            if (deltas.Count == 0)
                return userTol;

            // Takes the upper quartile and widens it. For deltas 0.05, 0.10, 0.15, 0.20 the index
            // is min(3, 3) = 3, giving 0.20, and adaptive = min(0.55, 0.20*1.25+0.08) = 0.33. A
            // user tolerance of 0.10 then becomes 0.33, while 0.60 stays 0.60.
            deltas.Sort();
            var q3 = deltas[Math.Min(deltas.Count - 1, (deltas.Count * 3) / 4)];
            var adaptive = Math.Min(0.55, q3 * 1.25 + 0.08);
            return Math.Max(userTol, adaptive);
        }

        /// <summary>
        /// 与 <see cref="MatchRowTemplatesFromRects"/> 内部一致：供「自动」显示当前用于聚行的自适应通高容差。
        /// </summary>
        internal static double ResolveAdaptiveRowBandToleranceFromRects(
            IReadOnlyList<(int Id, string Name, double Left, double Top, double Width, double Height)> rects,
            double userTol)
        {
            // Without rects the clamped user value is returned directly, the same clamp
            // ResolveAdaptiveRowBandTolerance applies.
            if (!TryBuildSnapsFromRects(rects, out var snaps))
                return Math.Max(0.0001, Math.Min(0.98, userTol));
            return ResolveAdaptiveRowBandTolerance(snaps, userTol);
        }

        /// <summary>
        /// 整页整块分行（含中柱携行）。
        /// </summary>
        /// <param name="adaptiveTolerance">为 true 时与 MatchRowTemplatesFromRects 在自动模式下使用同一套行容差。</param>
        internal static ArrangeStructurePlan TryMatchNaturalStackedBandsFromRects(
            IReadOnlyList<(int Id, string Name, double Left, double Top, double Width, double Height)> rects,
            double rowBandRelativeTolerance = 0.10, bool adaptiveTolerance = true)
        {
            if (!TryBuildSnapsFromRects(rects, out var snaps))
                return null;
            var medianH = Median(snaps.Select(s => s.Height).ToList());
            // Unlike TryMatchStackedBandsFromRects, this path can widen the tolerance. When
            // adaptiveTolerance is false the value is only floored, not capped at 0.98.
            var tol = adaptiveTolerance
                ? ResolveAdaptiveRowBandTolerance(snaps, rowBandRelativeTolerance)
                : Math.Max(0.0001, rowBandRelativeTolerance);
            var topTolerance = Math.Max(1, tol * medianH);
            return TryBuildNaturalStackedBands(snaps, medianH, topTolerance);
        }

        /// <summary>
        /// 行模板全量扫描：与整块 StackedBands 共用自适应通高容差（手选命令与自动推荐共用），
        /// 再依次候选整页左柱/右柱等模板；各候选用「行布局接近程度」直接输出分数。
        /// </summary>
        internal static ArrangeStructurePlan MatchRowTemplatesFromRects(
            IReadOnlyList<(int Id, string Name, double Left, double Top, double Width, double Height)> rects,
            double rowBandRelativeTolerance = 0.10, int columnsHint = 3, bool adaptiveTolerance = true)
        {
            if (!TryBuildSnapsFromRects(rects, out var snaps))
                return null;

            // 1. 计算当前 rowBandRelativeTolerance
            var tol = adaptiveTolerance
                ? ResolveAdaptiveRowBandTolerance(snaps, rowBandRelativeTolerance)
                : Math.Max(0.0001, rowBandRelativeTolerance);

            // The median and top tolerance come after tol, so the adaptive value feeds the row
            // clustering and every template builder below.
            var medianH = Median(snaps.Select(s => s.Height).ToList());
            var topTolerance = Math.Max(1, tol * medianH);

            // 2. 先分行，供兜底、GridPlusFooter 与 VaryingRows 共用
            var rows = ClusterByTop(snaps, topTolerance);

            var candidates = new List<ArrangeStructureCandidate>();
            var plansByKind = new Dictionary<ArrangeStructureTemplateKind, ArrangeStructurePlan>();

            // The top-clustered rows plan is always added, so the candidate list is never empty
            // and candidates[0] below always exists.
            var rowsPlan = BuildFromRows(rows, ArrangeStructureTemplateKind.RowsIrregular, "按位置分行（兜底）", 0.35);
            plansByKind[ArrangeStructureTemplateKind.RowsIrregular] = rowsPlan;
            candidates.Add(ToCandidate(rowsPlan, "仅按 Top 聚类"));

            // Classic bands are tried only when the natural builder returns null. Either result is
            // stored under the StackedBands kind.
            var stacked = TryBuildNaturalStackedBands(snaps, medianH, topTolerance)
                          ?? TryBuildStackedBands(snaps, medianH, topTolerance);
            if (stacked != null)
            {
                plansByKind[ArrangeStructureTemplateKind.StackedBands] = stacked;
                candidates.Add(ToCandidate(stacked, "按分行对齐：通栏行 + 左/右/中通高"));
            }

            var left = TryBuildSidePillarPartnersPlusBottom(snaps, medianH, true, true);
            if (left != null)
            {
                plansByKind[ArrangeStructureTemplateKind.LeftPillarPartnersPlusBottom] = left;
                candidates.Add(ToCandidate(left, "整页左柱"));
            }

            var right = TryBuildSidePillarPartnersPlusBottom(snaps, medianH, false, true);
            if (right != null)
            {
                plansByKind[ArrangeStructureTemplateKind.RightPillarPartnersPlusBottom] = right;
                candidates.Add(ToCandidate(right, "整页右柱"));
            }

            var grid = TryBuildGridPlusFooter(snaps, rows, medianH);
            if (grid != null)
            {
                plansByKind[ArrangeStructureTemplateKind.GridPlusFooter] = grid;
                candidates.Add(ToCandidate(grid, "网格 + 通栏底"));
            }

            var varying = TryBuildVaryingJournalRows(snaps, rows, medianH);
            if (varying != null)
            {
                plansByKind[ArrangeStructureTemplateKind.VaryingRows] = varying;
                candidates.Add(ToCandidate(varying, "变行列"));
            }

            DemoteSidePillarAgainstClassicVaryingRows(left, right, varying);
            DemoteSidePillarAgainstStackedBands(left, right, stacked);

            if (left != null)
                plansByKind[ArrangeStructureTemplateKind.LeftPillarPartnersPlusBottom] = left;
            if (right != null)
                plansByKind[ArrangeStructureTemplateKind.RightPillarPartnersPlusBottom] = right;

            // Candidates were created before the demotion calls. This loop copies score, display
            // name, reason and row counts from each plan, so the ranking uses the plans' current
            // values.
            foreach (var c in candidates)
            {
                if (plansByKind.TryGetValue(c.Kind, out var plan))
                {
                    c.Score = plan.Score;
                    c.DisplayName = plan.TemplateDisplayName;
                    c.Reason = BuildMatchReason(plan, c.Hint);
                    // Rows without figures count as 1, matching ToRowPatternText.
                    c.RowCounts = plan.Rows?.Select(r => Math.Max(1, r.Figures?.Count ?? 0)).ToList();
                }
            }

            // Equal scores are ordered by ascending PreferJournalTemplateRank. The winning plan
            // then carries the whole sorted candidate list.
            candidates = candidates.OrderByDescending(c => c.Score).ThenBy(c => PreferJournalTemplateRank(c.Kind)).ToList();
            var bestKind = candidates[0].Kind;
            var winner = plansByKind[bestKind];
            winner.Candidates = candidates;
            winner.Score = plansByKind[bestKind].Score;
            return winner;
        }

        /// <summary>
        /// 「网格 vs 变行」双路结论：若存在<strong>每行图片数均相同</strong>（GridEqual）的排版，
        /// 且变行分数偏低或网格分数不低于变行，则判定为网格。
        /// </summary>
        internal static ArrangeStructurePlan MatchGridVersusVaryingFromRects(
            IReadOnlyList<(int Id, string Name, double Left, double Top, double Width, double Height)> rects,
            double rowBandRelativeTolerance = 0.10)
        {
            if (!TryBuildSnapsFromRects(rects, out var snaps))
                return null;
            var medianH = Median(snaps.Select(s => s.Height).ToList());
            var tol = Math.Max(0.0001, rowBandRelativeTolerance);
            var topTolerance = Math.Max(1, tol * medianH);
            var rows = ClusterByTop(snaps, topTolerance);
            // GridEqual 与 varying 使用同一个 topTolerance，这里不调用 ResolveAdaptiveRowBandTolerance。
            var grid = TryBuildGridEqual(snaps, rows, rows.Count > 0 ? rows[0].Count : 2);
            var varying = TryBuildVaryingJournalRows(snaps, rows, medianH);
            // varying is passed by reference, so the checks below see whatever plan that call
            // leaves in it.
            DemoteVaryingRowsAgainstClearGridEqual(ref varying, grid, rows);
            // With no grid, the varying plan is returned, possibly null. A missing varying plan or
            // one under 0.62 yields the grid. Otherwise the higher score wins and ties go to the
            // grid: grid 0.70 against varying 0.75 returns varying, and against 0.55 returns grid.
            if (grid == null)
                return varying;
            if (varying == null || varying.Score < 0.62)
                return grid;
            return grid.Score >= varying.Score ? grid : varying;
        }

        private static bool TryBuildSnapsFromRects(
            IReadOnlyList<(int Id, string Name, double Left, double Top, double Width, double Height)> rects,
            out List<Snap> snaps)
        {
            snaps = null;
            // Null or empty input leaves snaps null and returns false. Every caller turns that
            // into a null plan or the clamped tolerance.
            if (rects == null || rects.Count == 0)
                return false;
            snaps = new List<Snap>(rects.Count);
            foreach (var t in rects)
            {
                // Sizes are floored at 0.001, so zero or negative widths and heights become tiny
                // positive ones and later divisions stay finite. Blank names become 图 followed by
                // the Id.
                snaps.Add(new Snap
                {
                    Id = t.Id,
                    Name = string.IsNullOrWhiteSpace(t.Name) ? "图" + t.Id : t.Name,
                    Left = t.Left,
                    Top = t.Top,
                    Width = Math.Max(0.001, t.Width),
                    Height = Math.Max(0.001, t.Height)
                });
            }
            return true;
        }

        /// <summary>
        /// 仅验证：模拟「大跨格片少 + 变行」时 SpanGrid 的降权。
        /// </summary>
        internal static double DemoteSpanScoreAgainstVaryingForTest(
            double spanScore, ArrangeStructurePlan varyingRows,
            int spanGridRows, int spanGridCols, int coveredCells, int multiSpanCount)
        {
            // Builds a synthetic SpanGrid plan from counts. Each multi-span cell is 2×1 and uses
            // two covered cells, and the remainder becomes 1×1 cells. For example, coveredCells 6
            // and multiSpanCount 2 give spans with ids 0 and 1, then singles with ids 102 and 101.
            // If the spans use up more than coveredCells, no singles are added.
            var plan = new ArrangeStructurePlan
            {
                TemplateKind = ArrangeStructureTemplateKind.SpanGrid,
                Score = spanScore,
                SpanGridRows = spanGridRows,
                SpanGridCols = spanGridCols,
                SpanCells = new List<ArrangeFigureRef>()
            };
            var rem = Math.Max(0, coveredCells);
            for (var i = 0; i < multiSpanCount; i++)
            {
                plan.SpanCells.Add(new ArrangeFigureRef { RowSpan = 2, ColSpan = 1, ShapeId = i });
                rem -= 2;
            }
            for (; rem > 0; rem--)
                plan.SpanCells.Add(new ArrangeFigureRef { RowSpan = 1, ColSpan = 1, ShapeId = 100 + rem });

            DemoteSpanGridAgainstVaryingRows(plan, varyingRows);
            return plan.Score;
        }
    }
}
