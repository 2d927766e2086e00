/*
 * Draws a ring chart from analysis data onto a slide as filled freeform polygons, one per annular
 * sector, with optional text labels. The ring centre and radius are fractions of the target box,
 * and each sector's radii are fractions of the outer radius. SummaryDiagramGeometry supplies each
 * outline, which is drawn node by node through the late-bound Shapes API and then styled. The
 * return value adds the sectors drawn to the counts the label helper reports.
 */
using System;
using System.Linq;

namespace EVNERIA.Services.Ai
{
    /// <summary>AI 产出的环图 JSON → slide 上真实扇形矢量 + 标签（复用概要图 Freeform 路径）。</summary>
    internal static partial class LiteratureFigureToPptService
    {
        private static int AddRingSectors(dynamic slideDyn, float left, float top, float w, float h, LiteratureFigureAnalysis analysis)
        {
            // No sector data means nothing is drawn and 0 is returned.
            if (analysis?.Sectors == null || analysis.Sectors.Count == 0) return 0;
            var center = analysis.Center ?? new LiteratureRingCenter();
            // Centre fractions scale with the box, e.g. Cx 0.5 with w 400 puts cx at left + 200.
            float cx = left + (float)(center.Cx * w);
            float cy = top + (float)(center.Cy * h);
            float outerR = (float)(center.R * Math.Min(w, h));
            // A radius under 12 points falls back to 45% of the smaller side, e.g. 135 for a 400
            // by 300 box.
            if (outerR < 12f) outerR = Math.Min(w, h) * 0.45f;

            int n = 0;
            foreach (var ls in analysis.Sectors)
            {
                var inner = outerR * (float)ls.RInner;
                var outer = outerR * (float)ls.ROuter;
                // Skips rings one point thin or less, including reversed radii.
                if (outer <= inner + 1f) continue;
                var pts = SummaryDiagramGeometry.BuildAnnularSectorPoints(
                    cx, cy, inner, outer, (float)ls.StartDeg, (float)ls.EndDeg, SummaryDiagramEndCapStyle.Flat, 0f);
                // Fewer than three points cannot form a closed polygon.
                if (pts == null || pts.Count < 3) continue;
                try
                {
                    dynamic shapes = slideDyn.Shapes;
                    var psh = shapes.BuildFreeform(MsoEditingCorner, pts[0].X, pts[0].Y);
                    for (int i = 1; i < pts.Count; i++)
                    {
                        psh.AddNodes(MsoSegmentLine, MsoEditingCorner, pts[i].X, pts[i].Y);
                    }
                    Microsoft.Office.Interop.PowerPoint.Shape sh;
                    sh = (Microsoft.Office.Interop.PowerPoint.Shape)psh.ConvertToShape();
                    // A styling failure is swallowed, and the shape still counts as drawn.
                    try
                    {
                        dynamic r = sh;
                        if (TryParseHtmlColor(ls.Fill, out var fc))
                        {
                            // -1 is the Office true value.
                            r.Fill.Visible = -1;
                            r.Fill.Solid();
                            r.Fill.ForeColor.RGB = fc;
                            r.Fill.Transparency = 0.08f;
                        }
                        else
                        {
                            r.Fill.Visible = -1;
                            r.Fill.Solid();
                            r.Fill.ForeColor.RGB = 0xCFE2F3;
                            r.Fill.Transparency = 0.2f;
                        }
                        r.Line.Visible = -1;
                        r.Line.Weight = 0.75f;
                        r.Line.ForeColor.RGB = TryParseHtmlColor(ls.Stroke, out var lc) ? lc : 0x94A3B8;
                    }
                    catch { }
                    n++;
                }
                catch { continue; }

                if (!string.IsNullOrWhiteSpace(ls.Label))
                {
                    // The label sits at the sector's middle, e.g. angles 0 and 90 with radii 50
                    // and 100 give 45 degrees at radius 75.
                    float amid = (float)((ls.StartDeg + ls.EndDeg) * 0.5);
                    float rmid = (inner + outer) * 0.5f;
                    n += PlaceSectorLabel(slideDyn, cx, cy, rmid, amid, ls.Label.Trim(), Math.Max(10f, outerR * 0.06f));
                }
            }
            return n;
        }
    }
}
