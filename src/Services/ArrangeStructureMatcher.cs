/*
 * Scores a set of PowerPoint shapes against several layout templates and returns the best-fitting
 * plan. Match reads each shape's geometry and groups the shapes into rows by their top edges,
 * using a gap threshold scaled by the median height. It then builds every template plan that fits
 * and applies cross-template demotions that cap one plan's score below a competing one. Only after
 * those demotions does it copy the final scores into the candidate list and sort it. The demotions
 * change plan objects in place that both the plans dictionary and the candidates depend on, so
 * that copy must come last. Rebuild builds one chosen template directly, and the Mark methods
 * retag figure roles on an existing plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static partial class ArrangeStructureMatcher
    {
        /// <summary>
        /// Throws if no shapes are given or none of their geometry can be read. Otherwise it
        /// returns the plan of the top-ranked candidate, with the full sorted candidate list
        /// attached.
        /// </summary>
        public static ArrangeStructurePlan Match(
            IReadOnlyList<Shape> shapes,
            double rowBandRelativeTolerance,
            int columnsHint,
            bool adaptiveTolerance = true)
        {
            if (shapes == null || shapes.Count == 0) throw new InvalidOperationException("没有可匹配的图片。");

            // Capture can yield null for a shape whose geometry cannot be read; such shapes are
            // dropped, so the snapshots may be fewer than the shapes passed in.
            var snaps = shapes.Select(Capture).Where(s => s != null).ToList();
            if (snaps.Count == 0) throw new InvalidOperationException("无法读取图片几何。");

            // The fixed tolerance is floored at 0.0001 so the threshold below never collapses to
            // zero.
            double tol = adaptiveTolerance
                ? ResolveAdaptiveRowBandTolerance(snaps, rowBandRelativeTolerance)
                : Math.Max(0.0001, rowBandRelativeTolerance);
            double medH = Median(snaps.Select(s => s.Height).ToList());
            // Example: tolerance 0.25 and median height 200 give a 50-point top-edge gap for
            // starting a new row; the result is never below 1.0.
            double threshold = Math.Max(1.0, tol * medH);
            var naturalRows = ClusterByTop(snaps, threshold);

            var candidates = new List<ArrangeStructureCandidate>();
            var plans = new Dictionary<ArrangeStructureTemplateKind, ArrangeStructurePlan>();

            // The row-based fallback is always added and never removed later. The candidate list
            // therefore always has at least one entry, which makes candidates[0] further down
            // safe.
            var rowsPlan = BuildFromRows(naturalRows, ArrangeStructureTemplateKind.RowsIrregular, "按位置分行（兜底）", 0.35);
            plans[ArrangeStructureTemplateKind.RowsIrregular] = rowsPlan;
            candidates.Add(ToCandidate(rowsPlan, "仅按 Top 聚类，适合不规则行"));

            var stackedNatural = TryBuildNaturalStackedBands(snaps, medH, threshold);
            var stackedLoose = TryBuildStackedBands(snaps, medH, threshold);
            // Both stacked variants share the StackedBands key, so at most one becomes a
            // candidate. The natural one wins unless the loose one scores more than 0.01 higher:
            // natural 0.80 beats loose 0.81, but loose 0.82 wins.
            if (stackedNatural != null && (stackedLoose == null || stackedNatural.Score >= stackedLoose.Score - 0.01))
            {
                plans[ArrangeStructureTemplateKind.StackedBands] = stackedNatural;
                candidates.Add(ToCandidate(stackedNatural, "按分行对齐：通栏行 + 左/右/中通高"));
            }
            else if (stackedLoose != null)
            {
                plans[ArrangeStructureTemplateKind.StackedBands] = stackedLoose;
                candidates.Add(ToCandidate(stackedLoose, "按分行对齐：通栏顶/底 + 局部通高柱"));
            }

            // The third argument selects the side: true builds the left-pillar plan stored under
            // LeftPillarPartnersPlusBottom, false the right-pillar plan further down.
            var pillarToBottom = TryBuildSidePillarPartnersPlusBottom(snaps, medH, true, true);
            if (pillarToBottom != null)
            {
                plans[ArrangeStructureTemplateKind.LeftPillarPartnersPlusBottom] = pillarToBottom;
                candidates.Add(ToCandidate(pillarToBottom, "左侧大图跨多行 + 右侧伙伴行 + 可选底行"));
            }

            var rightPillarToBottom = TryBuildSidePillarPartnersPlusBottom(snaps, medH, false, true);
            if (rightPillarToBottom != null)
            {
                plans[ArrangeStructureTemplateKind.RightPillarPartnersPlusBottom] = rightPillarToBottom;
                candidates.Add(ToCandidate(rightPillarToBottom, "右侧大图跨多行 + 左侧伙伴行 + 可选底行"));
            }

            var grid = TryBuildGridPlusFooter(snaps, naturalRows, medH);
            if (grid != null)
            {
                plans[ArrangeStructureTemplateKind.GridPlusFooter] = grid;
                candidates.Add(ToCandidate(grid, "上方网格 + 底行通栏大图"));
            }

            // Keeps only the highest-scoring uniform grid variant; on equal scores the first
            // variant enumerated stays.
            foreach (var variant in EnumerateUniformGridPlans(snaps, Math.Max(1, columnsHint)))
            {
                if (!plans.ContainsKey(ArrangeStructureTemplateKind.GridEqual) ||
                    variant.Score > plans[ArrangeStructureTemplateKind.GridEqual].Score)
                {
                    plans[ArrangeStructureTemplateKind.GridEqual] = variant;
                }
            }

            if (plans.TryGetValue(ArrangeStructureTemplateKind.GridEqual, out var uniformGrid))
            {
                // When any side-pillar plan exists, a uniform grid above 0.55 is capped at 0.52
                // (0.80 becomes 0.52). A grid at 0.50 is left alone.
                if ((pillarToBottom != null || rightPillarToBottom != null) && uniformGrid.Score > 0.55)
                    uniformGrid.Score = Math.Min(uniformGrid.Score, 0.52);

                // Guards against adding a second GridEqual candidate.
                if (candidates.All(c => c.Kind != ArrangeStructureTemplateKind.GridEqual))
                    candidates.Add(ToCandidate(uniformGrid, "各行图数相同的矩形网格（2×2～6×6 预设）"));
            }

            var oneTop = TryBuildOnePlusThree(snaps, naturalRows);
            if (oneTop != null)
            {
                plans[ArrangeStructureTemplateKind.OnePlusThree] = oneTop;
                candidates.Add(ToCandidate(oneTop, "上大图 + 下三小图"));
            }

            var varyingRows = TryBuildVaryingJournalRows(snaps, naturalRows, medH);
            if (varyingRows != null)
            {
                plans[ArrangeStructureTemplateKind.VaryingRows] = varyingRows;
                candidates.Add(ToCandidate(varyingRows, "行内图数可不同；各行等高并均分总宽"));
            }

            // The span-grid matcher works on the original shapes rather than the captured
            // snapshots.
            var span = ArrangeSpanGridMatcher.TryMatchBest(shapes);
            if (span != null)
            {
                plans[ArrangeStructureTemplateKind.SpanGrid] = span;
                candidates.Add(ToCandidate(span, "边缘/缝隙估格 + 跨行跨列映射，支持多主图"));
            }

            // The weak boost is applied to every plan before the demotions, so the caps below act
            // on boosted scores.
            foreach (var kv in plans)
                ArrangePanelLabelHelper.ApplyWeakBoostToPlan(kv.Value, shapes);

            // varyingForDemote stays null when no varying-rows plan was built; each demotion
            // helper returns early on null.
            plans.TryGetValue(ArrangeStructureTemplateKind.VaryingRows, out var varyingForDemote);
            if (plans.TryGetValue(ArrangeStructureTemplateKind.SpanGrid, out var spanDemote))
            {
                DemoteSpanGridAgainstSidePillar(spanDemote, pillarToBottom, rightPillarToBottom);
                DemoteSpanGridAgainstVaryingRows(spanDemote, varyingForDemote);
            }

            DemoteSidePillarAgainstClassicVaryingRows(
                pillarToBottom, rightPillarToBottom, varyingForDemote);

            DemoteSidePillarAgainstStackedBands(pillarToBottom, rightPillarToBottom, stackedLoose);

            if (plans.TryGetValue(ArrangeStructureTemplateKind.SpanGrid, out var spanVsStacked))
                DemoteSpanGridAgainstStackedBands(spanVsStacked, stackedLoose);

            // The demotion helpers changed these plan objects in place; storing them again keeps
            // the dictionary entries pointing at the adjusted plans.
            if (pillarToBottom != null)
                plans[ArrangeStructureTemplateKind.LeftPillarPartnersPlusBottom] = pillarToBottom;
            if (rightPillarToBottom != null)
                plans[ArrangeStructureTemplateKind.RightPillarPartnersPlusBottom] = rightPillarToBottom;

            if (plans.TryGetValue(ArrangeStructureTemplateKind.GridEqual, out var uniformGridForVary))
            {
                // Passed by ref because the helper may set the varying plan to null. A null
                // result, or a score under 0.62, then removes VaryingRows from both the plans and
                // the candidates. This removal only happens when a GridEqual plan exists.
                DemoteVaryingRowsAgainstClearGridEqual(ref varyingForDemote, uniformGridForVary, naturalRows);
                if (varyingForDemote == null || varyingForDemote.Score < 0.62)
                {
                    plans.Remove(ArrangeStructureTemplateKind.VaryingRows);
                    candidates.RemoveAll(c => c.Kind == ArrangeStructureTemplateKind.VaryingRows);
                }
                else
                {
                    plans[ArrangeStructureTemplateKind.VaryingRows] = varyingForDemote;
                }
            }

            // Copies final scores, names and reasons from the adjusted plans into the candidates.
            // Each row's figure count is reported as at least 1. A candidate whose kind is no
            // longer in plans keeps its earlier values.
            foreach (var c in candidates)
            {
                if (!plans.TryGetValue(c.Kind, out var p)) continue;
                c.Score = p.Score;
                c.DisplayName = p.TemplateDisplayName;
                c.Reason = BuildMatchReason(p, c.Hint);
                c.RowCounts = p.Rows?.Select(r => Math.Max(1, r.Figures?.Count ?? 0)).ToList();
            }

            // Sorts by score from highest down; equal scores are broken by template rank, where a
            // lower rank comes first.
            candidates = candidates.OrderByDescending(c => c.Score).ThenBy(c => PreferJournalTemplateRank(c.Kind)).ToList();
            var bestKind = candidates[0].Kind;
            var result = plans[bestKind];
            result.Candidates = candidates;
            result.Score = plans[bestKind].Score;
            return result;
        }

        /// <summary>
        /// Tie-break order for equal scores: stacked bands first, then side pillars, grids,
        /// one-plus-three and varying rows, and span grid last. Any other kind, including the row
        /// fallback, gets rank 5.
        /// </summary>
        private static int PreferJournalTemplateRank(ArrangeStructureTemplateKind kind)
        {
            switch (kind)
            {
                case ArrangeStructureTemplateKind.StackedBands:
                    return 0;
                case ArrangeStructureTemplateKind.LeftPillarPartnersPlusBottom:
                case ArrangeStructureTemplateKind.RightPillarPartnersPlusBottom:
                    return 1;
                case ArrangeStructureTemplateKind.GridEqual:
                case ArrangeStructureTemplateKind.GridPlusFooter:
                    return 2;
                case ArrangeStructureTemplateKind.OnePlusThree:
                case ArrangeStructureTemplateKind.VaryingRows:
                    return 3;
                case ArrangeStructureTemplateKind.SpanGrid:
                    return 4;
                default:
                    return 5;
            }
        }

        /// <summary>
        /// Acts only when the stacked plan has at least one full-bleed row band. Each pillar is
        /// capped at 0.1 below the stacked score, with a floor of 0.2. Example: stacked 0.85 caps a
        /// 0.90 pillar to 0.75.
        /// </summary>
        private static void DemoteSidePillarAgainstStackedBands(
            ArrangeStructurePlan leftPillar,
            ArrangeStructurePlan rightPillar,
            ArrangeStructurePlan stacked)
        {
            if (stacked == null || !stacked.HasStackedBands) return;
            int mixedRows = stacked.Bands.Count(b => b != null && b.Kind == ArrangeLayoutBandKind.FullBleedRow);
            if (mixedRows < 1) return;

            double cap = stacked.Score - 0.1;
            if (leftPillar != null && leftPillar.Score > cap)
                leftPillar.Score = Math.Max(0.2, cap);
            if (rightPillar != null && rightPillar.Score > cap)
                rightPillar.Score = Math.Max(0.2, cap);
        }

        /// <summary>
        /// Caps the span grid at 0.12 below any stacked-band plan, floored at 0.2; stacked 0.80
        /// lowers a 0.85 span grid to 0.68.
        /// </summary>
        private static void DemoteSpanGridAgainstStackedBands(
            ArrangeStructurePlan spanGrid,
            ArrangeStructurePlan stacked)
        {
            if (spanGrid == null || stacked == null || !stacked.HasStackedBands) return;
            double cap = stacked.Score - 0.12;
            if (spanGrid.Score > cap)
                spanGrid.Score = Math.Max(0.2, cap);
        }

        /// <summary>
        /// Applies only when the natural rows form a perfect grid: at least two rows with the same
        /// count of at least 2 figures each, such as 3,3,3.
        /// </summary>
        private static void DemoteVaryingRowsAgainstClearGridEqual(
            ref ArrangeStructurePlan varyingRows,
            ArrangeStructurePlan gridEqual,
            List<List<Snap>> naturalRows)
        {
            if (gridEqual == null || naturalRows == null || naturalRows.Count < 2) return;

            var natCounts = naturalRows.Select(r => r.Count).ToList();
            bool naturalPerfectGrid =
                natCounts.Count >= 2 &&
                natCounts.All(c => c == natCounts[0]) &&
                natCounts[0] >= 2;
            if (!naturalPerfectGrid) return;

            // A grid score below 0.9 is raised into the 0.88–0.94 range: 0.60 becomes 0.88, while
            // 0.92 is left unchanged. The display name then shows columns×rows from the natural
            // rows.
            if (gridEqual.Score < 0.9)
            {
                gridEqual.Score = Math.Min(0.94, Math.Max(gridEqual.Score, 0.88));
                int cols = natCounts[0];
                int rows = natCounts.Count;
                gridEqual.TemplateDisplayName = $"均匀网格 {cols}×{rows}";
            }

            if (varyingRows == null) return;

            int[] rowCounts = varyingRows.Rows?.Select(r => r.Figures?.Count ?? 0).ToArray();
            // A two-row varying plan with a single-figure row is dropped entirely, which leads the
            // caller to remove the VaryingRows template.
            if (rowCounts != null && rowCounts.Length == 2 && (rowCounts[0] == 1 || rowCounts[1] == 1))
            {
                varyingRows = null;
                return;
            }

            // A varying plan within 0.02 of the grid is pushed 0.14 below it: with the grid at
            // 0.90, varying 0.89 becomes 0.76.
            if (varyingRows.Score + 0.02 >= gridEqual.Score)
                varyingRows.Score = Math.Min(varyingRows.Score, gridEqual.Score - 0.14);
        }

        /// <summary>
        /// Skipped unless the varying-rows plan scores at least 0.62. The span grid is capped below
        /// it, more strongly when the span grid leaves empty cells, has several multi-cell figures,
        /// or the varying plan is a 2+3 layout.
        /// </summary>
        private static void DemoteSpanGridAgainstVaryingRows(
            ArrangeStructurePlan spanGrid,
            ArrangeStructurePlan varyingRows)
        {
            if (spanGrid == null || varyingRows == null) return;
            if (varyingRows.Score < 0.62) return;

            int multiSpanCount = spanGrid.SpanCells?.Count(c => c.RowSpan * c.ColSpan > 1) ?? 0;
            int totalUnits = 0;
            if (spanGrid.SpanCells != null)
            {
                foreach (var cell in spanGrid.SpanCells)
                    totalUnits += Math.Max(1, cell.RowSpan) * Math.Max(1, cell.ColSpan);
            }

            // Empty cells are grid rows×columns minus the cells the figures cover, with each span
            // counted as at least 1×1 and the result floored at zero.
            int emptyCount = Math.Max(0, spanGrid.SpanGridRows * spanGrid.SpanGridCols - totalUnits);
            bool classicVaryingRows = IsClassicTwoThreePlan(varyingRows);
            double reserve = classicVaryingRows || varyingRows.Score >= 0.88 ? 0.12 : 0.06;
            double cap = varyingRows.Score - reserve;

            // Example: a 2+3 varying plan at 0.90 gives reserve 0.12 and a cap of 0.78; the 2+3
            // case then tightens the cap to 0.72.
            if ((emptyCount > 0 || multiSpanCount >= 2) || classicVaryingRows)
                cap = Math.Min(cap, varyingRows.Score - (classicVaryingRows ? 0.18 : 0.14));

            if (spanGrid.Score > cap)
                spanGrid.Score = Math.Max(0.2, cap);
        }

        /// <summary>
        /// Acts only when the varying plan is a 2+3 layout scoring at least 0.75; each pillar is
        /// then capped at 0.1 below it, with a floor of 0.2.
        /// </summary>
        private static void DemoteSidePillarAgainstClassicVaryingRows(
            ArrangeStructurePlan leftPillar,
            ArrangeStructurePlan rightPillar,
            ArrangeStructurePlan varyingRows)
        {
            if (varyingRows == null || !IsClassicTwoThreePlan(varyingRows) || varyingRows.Score < 0.75)
                return;

            void Demote(ArrangeStructurePlan pillar)
            {
                if (pillar == null) return;
                double cap = varyingRows.Score - 0.1;
                if (pillar.Score > cap)
                    pillar.Score = Math.Max(0.2, cap);
            }

            Demote(leftPillar);
            Demote(rightPillar);
        }

        /// <summary>
        /// True only for exactly two rows holding 2 and 3 figures, in either order.
        /// </summary>
        private static bool IsClassicTwoThreePlan(ArrangeStructurePlan plan)
        {
            if (plan?.Rows == null || plan.Rows.Count != 2) return false;
            int c0 = plan.Rows[0].Figures?.Count ?? 0;
            int c1 = plan.Rows[1].Figures?.Count ?? 0;
            return (c0 == 2 && c1 == 3) || (c0 == 3 && c1 == 2);
        }

        private static void DemoteSpanGridAgainstSidePillar(
            ArrangeStructurePlan spanGrid,
            ArrangeStructurePlan leftPillar,
            ArrangeStructurePlan rightPillar)
        {
            // Compares against the stronger pillar plan, with ties going to the left one, and does
            // nothing below 0.82.
            if (spanGrid == null) return;
            ArrangeStructurePlan pillarPlan = leftPillar;
            if (rightPillar != null && (pillarPlan == null || rightPillar.Score > pillarPlan.Score))
                pillarPlan = rightPillar;
            if (pillarPlan == null || pillarPlan.Score < 0.82) return;

            int figureCount = spanGrid.SpanCells?.Count ?? 0;
            int cols = Math.Max(1, spanGrid.SpanGridCols);
            int gridRows = Math.Max(1, spanGrid.SpanGridRows);
            int multiSpanCount = spanGrid.SpanCells?.Count(c => c.RowSpan * c.ColSpan > 1) ?? 0;
            int totalUnits = 0;
            if (spanGrid.SpanCells != null)
            {
                foreach (var cell in spanGrid.SpanCells)
                    totalUnits += Math.Max(1, cell.RowSpan) * Math.Max(1, cell.ColSpan);
            }
            int emptyCount = Math.Max(0, gridRows * cols - totalUnits);
            // A side anchor is a single-column cell spanning at least two rows that touches the
            // left or right edge of the grid.
            bool hasSideAnchor = spanGrid.SpanCells != null &&
                                 spanGrid.SpanCells.Any(c => c.RowSpan >= 2 && c.ColSpan == 1 &&
                                     (c.GridCol == 0 || c.GridCol + c.ColSpan >= cols));
            // Example: pillar 0.92 gives reserve 0.12 and a cap of 0.80; any empty cells lower it
            // to 0.76.
            double reserve = pillarPlan.Score >= 0.9 ? 0.12 : 0.05;
            double cap = pillarPlan.Score - reserve;
            if (emptyCount > 0)
                cap = Math.Min(cap, pillarPlan.Score - 0.16);
            // The span grid counts as wide if it has 6+ rows or columns, many cells for its
            // figures, or many multi-cell figures. Example: 5 figures on a 3×4 grid give 12 ≥
            // max(12, 10), so it is wide.
            bool wideSpanning =
                cols >= 6 || gridRows >= 6 ||
                gridRows * cols >= Math.Max(12, figureCount * 2) ||
                multiSpanCount >= Math.Max(3, figureCount / 2);
            if (wideSpanning)
                cap = Math.Min(cap, pillarPlan.Score - 0.14);
            else if (hasSideAnchor)
                cap = Math.Min(cap, pillarPlan.Score - 0.08);
            if (spanGrid.Score > cap)
                spanGrid.Score = Math.Max(0.2, cap);
        }

        /// <summary>
        /// Builds the requested template directly, using the fixed tolerance with no adaptive step.
        /// Each template tries its normal builder first, then a forced builder or the row-based
        /// fallback. No demotion or boost runs here. The given candidates are copied into the plan
        /// unchanged.
        /// </summary>
        public static ArrangeStructurePlan Rebuild(
            IReadOnlyList<Shape> shapes,
            ArrangeStructureTemplateKind kind,
            double rowBandRelativeTolerance,
            int columnsHint,
            IReadOnlyList<ArrangeStructureCandidate> keepCandidates)
        {
            var snaps = shapes.Select(Capture).Where(s => s != null).ToList();

            double tol = Math.Max(0.0001, rowBandRelativeTolerance);
            double medH = Median(snaps.Select(s => s.Height).ToList());
            double threshold = Math.Max(1.0, tol * medH);
            var naturalRows = ClusterByTop(snaps, threshold);

            ArrangeStructurePlan plan;
            switch (kind)
            {
                case ArrangeStructureTemplateKind.LeftPillarPartnersPlusBottom:
                    plan = TryBuildSidePillarPartnersPlusBottom(snaps, medH, true, true)
                           ?? ForceSidePillarPartnersPlusBottom(snaps, medH, true);
                    break;
                case ArrangeStructureTemplateKind.RightPillarPartnersPlusBottom:
                    plan = TryBuildSidePillarPartnersPlusBottom(snaps, medH, false, true)
                           ?? ForceSidePillarPartnersPlusBottom(snaps, medH, false);
                    break;
                case ArrangeStructureTemplateKind.GridPlusFooter:
                    plan = TryBuildGridPlusFooter(snaps, naturalRows, medH) ??
                           ForceGridPlusFooter(snaps, Math.Max(1, columnsHint));
                    break;
                case ArrangeStructureTemplateKind.GridEqual:
                    plan = TryBuildGridEqual(snaps, naturalRows, Math.Max(1, columnsHint)) ??
                           ForceGridEqual(snaps, Math.Max(1, columnsHint));
                    break;
                case ArrangeStructureTemplateKind.OnePlusThree:
                    plan = TryBuildOnePlusThree(snaps, naturalRows) ??
                           ForceOnePlusThree(snaps);
                    break;
                case ArrangeStructureTemplateKind.VaryingRows:
                    plan = TryBuildVaryingJournalRows(snaps, naturalRows, medH) ??
                           ForceVaryingJournalRows(snaps);
                    break;
                case ArrangeStructureTemplateKind.SpanGrid:
                    plan = ArrangeSpanGridMatcher.TryMatchBest(shapes) ??
                           BuildFromRows(naturalRows, ArrangeStructureTemplateKind.RowsIrregular, "按位置分行（兜底）", 0.35);
                    break;
                // Only the loose stacked builder is tried here, not the natural one that Match may
                // prefer.
                case ArrangeStructureTemplateKind.StackedBands:
                    plan = TryBuildStackedBands(snaps, medH, threshold) ??
                           BuildFromRows(naturalRows, ArrangeStructureTemplateKind.RowsIrregular, "按位置分行（兜底）", 0.35);
                    break;
                default:
                    plan = BuildFromRows(naturalRows, ArrangeStructureTemplateKind.RowsIrregular, "按位置分行（兜底）", 0.35);
                    break;
            }

            // A null candidate list becomes an empty list, so Candidates is never null on return.
            plan.Candidates = keepCandidates != null ? keepCandidates.ToList() : new List<ArrangeStructureCandidate>();
            return plan;
        }

        /// <summary>
        /// For stacked-band plans, only a last band of the full-bleed kind gets footer roles; the
        /// template kind stays as it is. For row plans, every role is reset to Normal first. Then
        /// the last row becomes the footer, the side pillar is cleared, and the plan is relabelled
        /// as GridPlusFooter.
        /// </summary>
        public static void MarkLastRowAsFooter(ArrangeStructurePlan plan)
        {
            if (plan != null && plan.HasStackedBands)
            {
                var last = plan.Bands[plan.Bands.Count - 1];
                if (last != null && last.Kind == ArrangeLayoutBandKind.FullBleedRow && last.Figures != null)
                {
                    foreach (var fig in last.Figures)
                        fig.Role = ArrangeFigureRole.FullBleedFooter;
                }
                return;
            }

            if (plan?.Rows == null || plan.Rows.Count == 0) return;
            foreach (var row in plan.Rows)
                foreach (var f in row.Figures) f.Role = ArrangeFigureRole.Normal;
            foreach (var f in plan.Rows[plan.Rows.Count - 1].Figures) f.Role = ArrangeFigureRole.FullBleedFooter;
            plan.SidePillar = null;
            plan.SidePillarSpanRows = 0;
            plan.SidePillarOnLeft = true;
            plan.TemplateKind = ArrangeStructureTemplateKind.GridPlusFooter;
            plan.TemplateDisplayName = "网格 + 通栏底（手动）";
        }

        /// <summary>
        /// Unlike the footer method, other rows' roles and the template kind are left unchanged;
        /// only the first row or full-bleed band is retagged as the header.
        /// </summary>
        public static void MarkFirstRowAsHeader(ArrangeStructurePlan plan)
        {
            if (plan != null && plan.HasStackedBands)
            {
                var first = plan.Bands[0];
                if (first != null && first.Kind == ArrangeLayoutBandKind.FullBleedRow && first.Figures != null)
                {
                    foreach (var fig in first.Figures)
                        fig.Role = ArrangeFigureRole.FullBleedHeader;
                }
                return;
            }

            if (plan?.Rows == null || plan.Rows.Count == 0) return;
            foreach (var f in plan.Rows[0].Figures) f.Role = ArrangeFigureRole.FullBleedHeader;
        }
    }
}
