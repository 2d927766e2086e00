using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>相邻子图净距采样结果（mm）与重叠记录。</summary>
    internal sealed class SubfigureGapScanResult
    {
        public List<double> HorizontalGapsMm { get; } = new List<double>();
        public List<double> VerticalGapsMm { get; } = new List<double>();
        public List<string> OverlapNotes { get; } = new List<string>();

        /// <summary>
        /// Removes exact duplicates, compared ordinally.
        /// </summary>
        public List<string> OverlapNotesDistinct()
        {
            return OverlapNotes.Distinct(StringComparer.Ordinal).ToList();
        }
    }

    /// <summary>
    /// 由子图外框求相邻净距：同一行带内左右相邻的水平净距，同一列带内上下相邻的垂直净距；外框相交记为重叠。
    /// </summary>
    internal static class SubmissionSubfigureGapAnalyzer
    {
        /// <summary>
        /// 25.4 mm per inch divided by 72 pt per inch. For example, 10 pt ≈ 3.53 mm.
        /// </summary>
        private const double MmPerPt = 25.4 / 72.0;

        public static SubfigureGapScanResult Scan(Slide slide, IReadOnlyList<Shape> pictures)
        {
            var result = new SubfigureGapScanResult();
            var boxes = new List<(string Name, double L, double T, double R, double B)>();
            foreach (var sh in pictures ?? Array.Empty<Shape>())
            {
                // A shape whose name or geometry cannot be read is skipped rather than failing the
                // whole scan.
                try { boxes.Add((sh.Name, sh.Left, sh.Top, sh.Left + sh.Width, sh.Top + sh.Height)); } catch { }
            }

            for (int i = 0; i < boxes.Count; i++)
            {
                var a = boxes[i];
                double? right = null, below = null;
                for (int j = 0; j < boxes.Count; j++)
                {
                    if (i == j) continue;
                    var b = boxes[j];
                    // Bands must share more than 0.5 pt. Boxes that only touch, or are off by
                    // rounding, count as neither aligned nor overlapping.
                    bool rowsOverlap = Math.Min(a.B, b.B) - Math.Max(a.T, b.T) > 0.5;
                    bool colsOverlap = Math.Min(a.R, b.R) - Math.Max(a.L, b.L) > 0.5;
                    if (rowsOverlap && colsOverlap)
                    {
                        // Both orders of a pair are visited, so the check i < j records each
                        // overlap once.
                        if (i < j)
                            result.OverlapNotes.Add(string.Format(CultureInfo.CurrentCulture, "「{0}」与「{1}」重叠", a.Name, b.Name));
                        continue;
                    }
                    // Only the nearest neighbour to the right and below counts, so each gap is sampled once.
                    if (rowsOverlap && b.L >= a.R && (right == null || b.L - a.R < right)) right = b.L - a.R;
                    if (colsOverlap && b.T >= a.B && (below == null || b.T - a.B < below)) below = b.T - a.B;
                }
                // Gaps are stored in millimetres, rounded to 0.01 mm.
                if (right != null) result.HorizontalGapsMm.Add(Math.Round(right.Value * MmPerPt, 2));
                if (below != null) result.VerticalGapsMm.Add(Math.Round(below.Value * MmPerPt, 2));
            }
            return result;
        }
    }
}
