/*
 * Holds the result of layout matching: a plan with a template kind, a score and one of several
 * content shapes. The content is either flat rows with an optional side pillar, stacked bands
 * whose pillar bands carry partner rows, or a span grid of cells with row and column spans. The
 * plan also holds inset bindings and the ranked candidate list. Figures are referenced by ShapeId,
 * not held as shapes. The reading-order enumeration and the display summary test the
 * representations in the same order: stacked bands when the kind is StackedBands and Bands is
 * non-empty, then span-grid cells, then rows with the plan-level pillar.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVNERIA.Services
{
    /// <summary>
    /// One vertical section of a stacked-band plan. A Row band lists its figures in Figures. Other
    /// kinds describe a pillar with PartnerRows beside it, or with left and right partner rows when
    /// the slot is Center.
    /// </summary>
    internal sealed class ArrangeLayoutBand
    {
        public ArrangeLayoutBandKind Kind { get; set; }
        public List<ArrangeFigureRef> Figures { get; set; }
        public ArrangeFigureRef SidePillar { get; set; }
        public ArrangeSidePillarSlot SidePillarSlot { get; set; }
        /// <summary>
        /// Setting true always selects Left. Setting false selects Right unless the slot is already
        /// Center, which is kept. The getter reports false for both Right and Center.
        /// </summary>
        public bool SidePillarOnLeft
        {
            get => SidePillarSlot == ArrangeSidePillarSlot.Left;
            set
            {
                if (value)
                SidePillarSlot = ArrangeSidePillarSlot.Left;
                else if (SidePillarSlot != ArrangeSidePillarSlot.Center)
                SidePillarSlot = ArrangeSidePillarSlot.Right;
            }
        }
        public int SidePillarSpanRows { get; set; }
        public List<ArrangeStructureRow> PartnerRows { get; set; }

        /// <summary>
        /// 与 <see cref="ArrangeSidePillarSlot.Center"/> 搭配：中柱左侧的补块行序列（从上到下）。
        /// </summary>
        public List<ArrangeStructureRow> LeftPartnerRows { get; set; }

        /// <summary>
        /// 与 <see cref="ArrangeSidePillarSlot.Center"/> 搭配：中柱右侧的补块行序列（从上到下）。
        /// </summary>
        public List<ArrangeStructureRow> RightPartnerRows { get; set; }
    }

    internal sealed class ArrangeFigureRef
    {
        /// <summary>Interop <c>Shape.Id</c>，页内调换时用来索引同一图。</summary>
        public int ShapeId { get; set; }
        public string DisplayName { get; set; }
        public double Aspect { get; set; }
        public ArrangeFigureRole Role { get; set; }
        public int InsetCount { get; set; }

        /// <summary>网格坐标（行）；<c>-1</c> 表示尚无 grid 信息。</summary>
        public int GridRow { get; set; } = -1;

        /// <summary>网格坐标（列）。</summary>
        public int GridCol { get; set; } = -1;

        /// <summary>覆盖的行数（大跨格时为 2+）。</summary>
        public int RowSpan { get; set; } = 1;

        /// <summary>覆盖的列数（>1 即宽跨格）。</summary>
        public int ColSpan { get; set; } = 1;
    }

    /// <summary>
    /// Links an inset shape to a host shape by id, storing its position and size as Rel values plus
    /// the side-panel options.
    /// </summary>
    internal sealed class ArrangeInsetBinding
    {
        public int HostShapeId { get; set; }
        public int InsetShapeId { get; set; }
        public string InsetDisplayName { get; set; }
        public double RelLeft { get; set; }
        public double RelTop { get; set; }
        public double RelWidth { get; set; }
        public double RelHeight { get; set; }

        /// <summary>为 true 时采用侧区方案。</summary>
        public bool IsSidePanel { get; set; }
        public InsetSidePanelPlacement SidePanelPlacement { get; set; }
        public float SidePanelGapMm { get; set; } = 1.5f;
    }

    internal sealed class ArrangeStructureRow
    {
        /// <summary>
        /// Figures starts as an empty list, but readers still null-check it because the setter
        /// accepts null.
        /// </summary>
        public List<ArrangeFigureRef> Figures { get; set; } = new List<ArrangeFigureRef>();
    }

    internal sealed class ArrangeStructurePlan
    {
        public ArrangeStructureTemplateKind TemplateKind { get; set; }
        public string TemplateDisplayName { get; set; }
        public double Score { get; set; }
        public List<ArrangeStructureRow> Rows { get; set; } = new List<ArrangeStructureRow>();
        public ArrangeFigureRef SidePillar { get; set; }
        /// <summary>
        /// The plan-level flag is a plain boolean, independent of SidePillarSlot unlike the band's
        /// derived property, and defaults to true.
        /// </summary>
        public bool SidePillarOnLeft { get; set; } = true;

        /// <summary>与 <see cref="ArrangeSidePillarSlot.Center"/> 搭配。</summary>
        public ArrangeSidePillarSlot SidePillarSlot { get; set; }
        public List<ArrangeStructureRow> LeftPartnerRows { get; set; }
        public List<ArrangeStructureRow> RightPartnerRows { get; set; }
        public int SidePillarSpanRows { get; set; }
        public List<ArrangeLayoutBand> Bands { get; set; }

        /// <summary>跨格复杂网格。</summary>
        public int SpanGridRows { get; set; }
        public int SpanGridCols { get; set; }
        public List<ArrangeFigureRef> SpanCells { get; set; }
        public List<ArrangeInsetBinding> Insets { get; set; }
        /// <summary>
        /// Starts empty. MatchRowTemplatesFromRects replaces it on the winning plan with the sorted
        /// candidates.
        /// </summary>
        public List<ArrangeStructureCandidate> Candidates { get; set; } = new List<ArrangeStructureCandidate>();

        /// <summary>
        /// 逗号串接各「行」的图片数，例如网格为 <c>2,2</c>。
        /// </summary>
        public string ToRowPatternText()
        {
            // Empty rows still count as one figure, so rows with 3, 0 and 2 figures give "3,1,2".
            // No rows give an empty string.
            if (Rows == null || Rows.Count == 0)
                return string.Empty;
            var parts = new List<string>(Rows.Count);
            foreach (var r in Rows)
                parts.Add(Math.Max(1, r.Figures?.Count ?? 0).ToString());
            return string.Join(",", parts);
        }

        /// <summary>
        /// 是否使用「通栏 + 柱伴行」多块垂直区间。
        /// </summary>
        public bool HasStackedBands =>
            TemplateKind == ArrangeStructureTemplateKind.StackedBands
            && Bands != null
            && Bands.Count > 0;

        /// <summary>
        /// Only one representation is walked: bands, span cells or rows. Each earlier branch ends
        /// with yield break.
        /// </summary>
        public IEnumerable<ArrangeFigureRef> EnumerateFiguresInReadingOrder()
        {
            if (HasStackedBands)
            {
                foreach (var band in Bands)
                {
                    if (band == null)
                        continue;
                    if (band.Kind == ArrangeLayoutBandKind.Row)
                    {
                        if (band.Figures != null)
                        {
                            foreach (var f in band.Figures)
                                yield return f;
                        }
                    }
                    else if (band.SidePillarSlot == ArrangeSidePillarSlot.Center)
                    {
                        // Center bands interleave the sides row by row and emit the pillar once,
                        // after the first left row. Left rows [A,B],[C] and right rows [D],[E]
                        // give A, B, pillar, D, C, E. A missing side list is treated as empty.
                        var leftRows = band.LeftPartnerRows ?? new List<ArrangeStructureRow>();
                        var rightRows = band.RightPartnerRows ?? new List<ArrangeStructureRow>();
                        var maxR = Math.Max(leftRows.Count, rightRows.Count);
                        for (var i = 0; i < maxR; i++)
                        {
                            if (i < leftRows.Count && leftRows[i]?.Figures != null)
                            {
                                foreach (var f in leftRows[i].Figures)
                                    yield return f;
                            }
                            if (i == 0 && band.SidePillar != null)
                                yield return band.SidePillar;
                            if (i < rightRows.Count && rightRows[i]?.Figures != null)
                            {
                                foreach (var f in rightRows[i].Figures)
                                    yield return f;
                            }
                        }
                    }
                    else
                    {
                        // A left pillar comes before every partner figure, and a right pillar
                        // follows the figures of the first partner row. When PartnerRows is null
                        // the pillar is still yielded once on either side.
                        if (band.SidePillar != null && band.SidePillarOnLeft)
                            yield return band.SidePillar;
                        if (band.PartnerRows != null)
                        {
                            for (var i = 0; i < band.PartnerRows.Count; i++)
                            {
                                var r = band.PartnerRows[i];
                                if (r?.Figures != null)
                                {
                                    foreach (var f in r.Figures)
                                        yield return f;
                                    if (band.SidePillar != null && !band.SidePillarOnLeft && i == 0)
                                        yield return band.SidePillar;
                                }
                            }
                        }
                        else if (band.SidePillar != null && !band.SidePillarOnLeft)
                        {
                            yield return band.SidePillar;
                        }
                    }
                }

                yield break;
            }
            if (TemplateKind == ArrangeStructureTemplateKind.SpanGrid && SpanCells != null && SpanCells.Count > 0)
            {
                // OrderBy is stable, so cells sharing GridRow and GridCol keep their list order.
                // Cells left at the default -1 come first.
                foreach (var c in SpanCells.OrderBy(c => c.GridRow).ThenBy(c => c.GridCol))
                    yield return c;
                yield break;
            }
            // The plain row path mirrors the side-pillar band: a left pillar comes first, and a
            // right pillar comes right after the figures of row 0.
            if (SidePillar != null && SidePillarOnLeft)
                yield return SidePillar;
            if (Rows != null)
            {
                for (var ri = 0; ri < Rows.Count; ri++)
                {
                    var r = Rows[ri];
                    if (r?.Figures == null)
                        continue;
                    foreach (var f in r.Figures)
                        yield return f;
                    if (SidePillar != null && !SidePillarOnLeft && ri == 0)
                        yield return SidePillar;
                }
            }
            else if (SidePillar != null && !SidePillarOnLeft)
            {
                yield return SidePillar;
            }
        }

        /// <summary>
        /// 供候选展示的摘要，例如 左柱|2,2+底3、左2|中柱|右2（逗号为行条内的张数）；
        /// <see cref="SpanGridRows"/> × <see cref="SpanGridCols"/> 跨格等。
        /// </summary>
        public string ToDisplaySummary()
        {
            if (HasStackedBands)
            {
                // Row bands show their figure count, center bands show total figures per side, and
                // side bands list per-row counts, all joined by " / ". A 3-figure row band
                // followed by a left-pillar band with rows of 2 and 2 gives "3 / 左柱|2,2".
                var bandParts = new List<string>(Bands.Count);
                foreach (var band in Bands)
                {
                    if (band == null)
                        continue;
                    if (band.Kind == ArrangeLayoutBandKind.Row)
                    {
                        bandParts.Add(Math.Max(1, band.Figures?.Count ?? 0).ToString());
                    }
                    else if (band.SidePillarSlot == ArrangeSidePillarSlot.Center)
                    {
                        // Center sides sum actual figure counts, so an empty row adds 0 here,
                        // unlike the per-row counts, which floor at 1.
                        var ll = band.LeftPartnerRows?.Sum(r => r.Figures?.Count ?? 0) ?? 0;
                        var rr = band.RightPartnerRows?.Sum(r => r.Figures?.Count ?? 0) ?? 0;
                        bandParts.Add($"左{ll}|中柱|右{rr}");
                    }
                    else
                    {
                        var pr = band.PartnerRows == null
                            ? string.Empty
                            : string.Join(",", band.PartnerRows.Select(r => Math.Max(1, r.Figures?.Count ?? 0)));
                        bandParts.Add($"{(band.SidePillarOnLeft ? "左柱" : "右柱")}|{pr}");
                    }
                }
                return string.Join(" / ", bandParts);
            }
            if (TemplateKind == ArrangeStructureTemplateKind.SpanGrid && SpanGridRows > 0 && SpanGridCols > 0
                && SpanCells != null && SpanCells.Count > 0)
            {
                // Only cells covering more than one grid cell count as spans. A 3×4 grid with two
                // 2×1 cells gives "3×4·跨格×2".
                var spanCount = SpanCells.Count(c => c.RowSpan * c.ColSpan > 1);
                return spanCount > 0
                    ? $"{SpanGridRows}×{SpanGridCols}·跨格×{spanCount}"
                    : $"{SpanGridRows}×{SpanGridCols}";
            }
            if (SidePillar != null)
            {
                // SidePillarSpanRows below 1 is treated as 1, and the figures of all later rows
                // are summed as the bottom part. A right pillar with span 0 and rows of 3 and 2
                // figures gives "右柱|3+底2".
                var pillarSpans = Math.Max(1, SidePillarSpanRows);
                var pr = Rows == null ? string.Empty : string.Join(",", Rows.Take(pillarSpans).Select(r => Math.Max(1, r.Figures?.Count ?? 0)));
                var extra = 0;
                if (Rows != null)
                {
                    for (var i = pillarSpans; i < Rows.Count; i++)
                        extra += Rows[i].Figures?.Count ?? 0;
                }
                return extra > 0
                    ? $"{(SidePillarOnLeft ? "左柱" : "右柱")}|{pr}+底{extra}"
                    : $"{(SidePillarOnLeft ? "左柱" : "右柱")}|{pr}";
            }
            // Plans with no bands, span grid or pillar fall back to the plain row pattern.
            return ToRowPatternText();
        }
    }
}
