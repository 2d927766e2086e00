using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using EVNERIA.Services;

namespace EVNERIA.UI
{
    /// <summary>结构匹配的示意缩略图：每张图画成一个圆角色块（侧柱、通栏、跨格按版式位置绘制）。</summary>
    internal static class ArrangeStructureSchematicGdi
    {
        /// <summary>
        /// Pad is the inset from the bitmap edge and Gap the spacing between cells, both in pixels.
        /// </summary>
        private const float Pad = 3f;
        private const float Gap = 2f;

        internal static Bitmap Render(ArrangeStructurePlan plan, int width, int height)
        {
            if (plan == null)
                return Draw(width, height, (g, r) => { });
            // The span grid is used only when it has dimensions and at least one cell. Otherwise
            // drawing falls through to bands or plain rows.
            if (plan.TemplateKind == ArrangeStructureTemplateKind.SpanGrid && plan.SpanGridRows > 0
                && plan.SpanGridCols > 0 && plan.SpanCells != null && plan.SpanCells.Count > 0)
            {
                return Draw(width, height, (g, r) => DrawSpanCells(g, r, plan.SpanGridRows, plan.SpanGridCols,
                    plan.SpanCells.Select(c => (c.GridRow, c.GridCol, c.RowSpan, c.ColSpan))));
            }

            if (plan.HasStackedBands)
            {
                var bands = plan.Bands.Where(b => b != null).ToList();
                return Draw(width, height, (g, r) =>
                {
                    // Bands split the height equally after the gaps. For example, 60 px across 3
                    // bands gives (60 − 4) / 3 ≈ 18.7 px each. Math.Max avoids dividing by zero
                    // when there are no bands.
                    float bh = (r.Height - Gap * (bands.Count - 1)) / Math.Max(1, bands.Count);
                    for (int i = 0; i < bands.Count; i++)
                    {
                        var br = new RectangleF(r.X, r.Y + i * (bh + Gap), r.Width, bh);
                        var b = bands[i];
                        if (b.Kind == ArrangeLayoutBandKind.Row)
                            DrawRows(g, br, new[] { b.Figures?.Count ?? 1 });
                        else if (b.SidePillarSlot == ArrangeSidePillarSlot.Center)
                            DrawCenterPillar(g, br, Counts(b.LeftPartnerRows), Counts(b.RightPartnerRows));
                        else
                            DrawPillar(g, br, Counts(b.PartnerRows), b.PartnerRows?.Count ?? 1, b.SidePillarOnLeft);
                    }
                });
            }

            // Counts gives every non-null row at least one cell.
            var counts = Counts(plan.Rows);
            if (plan.SidePillar != null)
                return Draw(width, height, (g, r) => DrawPillar(g, r, counts, Math.Max(1, plan.SidePillarSpanRows), plan.SidePillarOnLeft));
            return Draw(width, height, (g, r) => DrawRows(g, r, counts));
        }

        /// <summary>A template kind without a live plan: rows from the counts, with a side pillar over the first rows when pillarSpanRows &gt; 0.</summary>
        internal static Bitmap RenderKind(ArrangeStructureTemplateKind kind, IReadOnlyList<int> counts, int pillarSpanRows, int width, int height)
        {
            // Counts of zero or less become 1, and an empty list becomes one row, so the thumbnail
            // always shows something.
            var rows = (counts ?? new int[0]).Select(c => Math.Max(1, c)).ToList();
            if (rows.Count == 0)
                rows.Add(1);
            if (pillarSpanRows > 0)
                return Draw(width, height, (g, r) => DrawPillar(g, r, rows, pillarSpanRows,
                    kind != ArrangeStructureTemplateKind.RightPillarPartnersPlusBottom));
            return Draw(width, height, (g, r) => DrawRows(g, r, rows));
        }

        /// <summary>A 3×3 grid whose top-left panel spans two rows and two columns.</summary>
        internal static Bitmap RenderDemoSpanGrid(int width, int height)
        {
            // Each tuple is (row, col, rowSpan, colSpan).
            var cells = new List<(int, int, int, int)> { (0, 0, 2, 2), (0, 2, 1, 1), (1, 2, 1, 1), (2, 0, 1, 1), (2, 1, 1, 1), (2, 2, 1, 1) };
            return Draw(width, height, (g, r) => DrawSpanCells(g, r, 3, 3, cells));
        }

        private static List<int> Counts(IEnumerable<ArrangeStructureRow> rows)
        {
            return (rows ?? Enumerable.Empty<ArrangeStructureRow>()).Where(x => x != null)
                .Select(x => Math.Max(1, x.Figures?.Count ?? 0)).ToList();
        }

        private static Bitmap Draw(int width, int height, Action<Graphics, RectangleF> body)
        {
            // At least 8 px per side, so after the 3 px Pad on each side the drawing area is still
            // positive.
            var bmp = new Bitmap(Math.Max(8, width), Math.Max(8, height));
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(UiTheme.Surface);
                body(g, new RectangleF(Pad, Pad, bmp.Width - 2 * Pad, bmp.Height - 2 * Pad));
            }

            return bmp;
        }

        private static void Cell(Graphics g, RectangleF r, bool pillar = false)
        {
            // Cells under 1 px, which happen when gaps consume a tiny thumbnail, are skipped.
            if (r.Width < 1 || r.Height < 1)
                return;
            using (var b = new SolidBrush(pillar ? UiTheme.Accent : Color.FromArgb(148, 163, 184)))
                g.FillRectangle(b, r);
        }

        private static void DrawRows(Graphics g, RectangleF r, IReadOnlyList<int> counts)
        {
            if (counts.Count == 0)
                return;
            // Row height after the gaps. For example, 50 px with 3 rows gives (50 − 4) / 3 ≈ 15.3
            // px.
            float rh = (r.Height - Gap * (counts.Count - 1)) / counts.Count;
            for (int i = 0; i < counts.Count; i++)
            {
                int n = Math.Max(1, counts[i]);
                float cw = (r.Width - Gap * (n - 1)) / n;
                for (int j = 0; j < n; j++)
                    Cell(g, new RectangleF(r.X + j * (cw + Gap), r.Y + i * (rh + Gap), cw, rh));
            }
        }

        /// <summary>The pillar takes a third of the width beside the first spanRows rows; later rows run full width.</summary>
        private static void DrawPillar(Graphics g, RectangleF r, IReadOnlyList<int> counts, int spanRows, bool onLeft)
        {
            // span is clamped to between 1 and the row count, and is 1 when there are no rows.
            int span = Math.Max(1, Math.Min(spanRows, Math.Max(1, counts.Count)));
            // total is never smaller than span, so the pillar block always fits.
            int total = Math.Max(span, counts.Count);
            float rh = (r.Height - Gap * (total - 1)) / total;
            // The block covers span rows plus the gaps between them, so the rows below start on
            // the same grid as the partner rows.
            float blockH = span * rh + (span - 1) * Gap;
            float pw = r.Width / 3f;
            var pillar = new RectangleF(onLeft ? r.X : r.Right - pw, r.Y, pw, blockH);
            Cell(g, pillar, true);
            var side = new RectangleF(onLeft ? r.X + pw + Gap : r.X, r.Y, r.Width - pw - Gap, blockH);
            // DefaultIfEmpty(1) draws one partner cell when there are no rows.
            DrawRows(g, side, counts.Take(span).DefaultIfEmpty(1).ToList());
            if (counts.Count > span)
                DrawRows(g, new RectangleF(r.X, r.Y + blockH + Gap, r.Width, r.Height - blockH - Gap), counts.Skip(span).ToList());
        }

        private static void DrawCenterPillar(Graphics g, RectangleF r, IReadOnlyList<int> left, IReadOnlyList<int> right)
        {
            float pw = r.Width / 3f;
            // The two sides split what remains after the pillar and two gaps. For example, width
            // 90 gives pw 30 and sw (90 − 30 − 4) / 2 = 28.
            float sw = (r.Width - pw - 2 * Gap) / 2f;
            DrawRows(g, new RectangleF(r.X, r.Y, sw, r.Height), left);
            Cell(g, new RectangleF(r.X + sw + Gap, r.Y, pw, r.Height), true);
            DrawRows(g, new RectangleF(r.Right - sw, r.Y, sw, r.Height), right);
        }

        private static void DrawSpanCells(Graphics g, RectangleF r, int rows, int cols, IEnumerable<(int Row, int Col, int RowSpan, int ColSpan)> cells)
        {
            float ch = (r.Height - Gap * (rows - 1)) / rows;
            float cw = (r.Width - Gap * (cols - 1)) / cols;
            // Cells at negative grid positions are skipped.
            foreach (var c in cells.Where(c => c.Row >= 0 && c.Col >= 0))
            {
                int rs = Math.Max(1, c.RowSpan), cs = Math.Max(1, c.ColSpan);
                Cell(g, new RectangleF(r.X + c.Col * (cw + Gap), r.Y + c.Row * (ch + Gap),
                    cs * cw + (cs - 1) * Gap, rs * ch + (rs - 1) * Gap), rs * cs > 1);
            }
        }
    }
}
