/*
 * Draws one ring sector on a PowerPoint slide as a straight-edged freeform polygon, fills and
 * outlines it from the sector's colours, then names and tags it. The outline points come from
 * SummaryDiagramGeometry. The method returns null when the ring is too thin, too few points come
 * back, or drawing fails.
 */
using System;
using System.Linq;
using Core = NetOffice.OfficeApi;
using Ppt = NetOffice.PowerPointApi;

namespace EVNERIA.Services.Ai
{
    internal static partial class LiteratureRingReplicaBuilder
    {
        private static Microsoft.Office.Interop.PowerPoint.Shape AddSolidFreeformSector(
            dynamic slideDyn,
            float cx,
            float cy,
            float rInner,
            float rOuter,
            LiteratureRingSector sector)
        {
            // A ring thinner than half a point is skipped: with rInner 40 and rOuter 40.4, the
            // sector returns null.
            if (rOuter <= rInner + 0.5f)
                return null;

            var endCap = ResolveEndCap(sector.EndCap);
            float gap = (float)Math.Max(0, sector.GapDeg);
            // Non-flat end caps need an angular gap, so a gap below 0.5 degrees is raised to 5.
            if (endCap != SummaryDiagramEndCapStyle.Flat && gap < 0.5f)
                gap = 5f;

            var pts = SummaryDiagramGeometry.BuildAnnularSectorPoints(
                cx, cy, rInner, rOuter, (float)sector.StartDeg, (float)sector.EndDeg, endCap, gap);
            // At least three points are needed to enclose an area.
            if (pts == null || pts.Count < 3)
                return null;

            try
            {
                // The freeform starts at the first point, and each later point adds a straight
                // segment with a corner node.
                dynamic ff = slideDyn.Shapes.BuildFreeform(MsoEditingCorner, pts[0].Item1, pts[0].Item2);
                for (int i = 1; i < pts.Count; i++)
                    ff.AddNodes(MsoSegmentLine, MsoEditingCorner, pts[i].Item1, pts[i].Item2);
                Microsoft.Office.Interop.PowerPoint.Shape shp = (Microsoft.Office.Interop.PowerPoint.Shape)ff.ConvertToShape();
                dynamic shpDyn = shp;

                if (TryParseHtmlColor(sector.Fill, out var fillRgb))
                {
                    // -1 is the Office true value that turns the fill on.
                    shpDyn.Fill.Visible = -1;
                    shpDyn.Fill.Solid();
                    shpDyn.Fill.ForeColor.RGB = fillRgb;
                    shpDyn.Fill.Transparency = 0f;
                }
                else
                {
                    shpDyn.Fill.Visible = -1;
                    shpDyn.Fill.Solid();
                    shpDyn.Fill.ForeColor.RGB = 0xE2E8F0;
                }

                shpDyn.Line.Visible = -1;
                // Flat-capped sectors get a heavier outline than capped ones.
                shpDyn.Line.Weight = endCap == SummaryDiagramEndCapStyle.Flat ? 1.25f : 0.75f;
                shpDyn.Line.ForeColor.RGB = TryParseHtmlColor(sector.Stroke, out var strokeRgb) ? strokeRgb : 0xFFFFFF;

                // A naming or tagging failure is swallowed, so the drawn shape is still returned.
                try
                {
                    string nm = "EVNERIA_" + (sector.Layer ?? "sec") + "_" + (sector.Label ?? "sector");
                    shp.Name = SanitizeName(nm);
                    shp.Tags.Add("EVNERIA_RING_SECTOR", sector.Label ?? string.Empty);
                    shp.Tags.Add("EVNERIA_RING_LAYER", sector.Layer ?? string.Empty);
                    shp.Tags.Add("EVNERIA_RING_ENDCAP", sector.EndCap ?? "flat");
                }
                catch { }

                return shp;
            }
            catch
            {
                return null;
            }
        }
    }
}
