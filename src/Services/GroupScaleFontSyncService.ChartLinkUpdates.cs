/*
 * Scales fonts on PowerPoint charts and turns off each chart host's link AutoUpdate before doing
 * so, keeping the prior value in the shared map s_chartLinkAutoUpdateRestoreByShapeId keyed by
 * shape Id. TryScaleChartFontsOnShape suspends first, and later calls put the saved value back:
 * per shape, through a group subtree, by Id across a presentation, or for every tracked Id
 * starting from one slide. Each restore removes the map entry, so a shape is suspended and
 * restored at most once per cycle. COM errors are swallowed throughout.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using OpenCvSharp;

namespace EVNERIA.Services
{
    internal static partial class GroupScaleFontSyncService
    {
        private static void EnsureLinkAutoUpdateSuspendedForChartHost(Microsoft.Office.Interop.PowerPoint.Shape hostShape)
        {
            if (hostShape == null) return;
            int id = hostShape.Id;
            // An Id already in the map is skipped, so a second call cannot overwrite the saved
            // original with the 0 set here.
            if (s_chartLinkAutoUpdateRestoreByShapeId.ContainsKey(id)) return;
            try
            {
                dynamic lf = hostShape.LinkFormat;
                if (lf == null) return;
                // The current value is stored before it is set to 0, so the restore has the real
                // prior setting.
                int prev = (int)lf.AutoUpdate;
                s_chartLinkAutoUpdateRestoreByShapeId[id] = prev;
                lf.AutoUpdate = 0;
            }
            catch { }
        }

        private static void RestoreLinkAutoUpdateIfTracked(Microsoft.Office.Interop.PowerPoint.Shape hostShape)
        {
            if (hostShape == null) return;
            int id = hostShape.Id;
            // Shapes that were never suspended are left untouched.
            if (!s_chartLinkAutoUpdateRestoreByShapeId.TryGetValue(id, out int prev)) return;
            try
            {
                dynamic lf = hostShape.LinkFormat;
                if (lf != null) lf.AutoUpdate = prev;
            }
            catch { }
            // The entry is removed even if the restore threw, so a failing shape is not retried.
            s_chartLinkAutoUpdateRestoreByShapeId.Remove(id);
        }

        private static void RestoreLinkAutoUpdateForChartsInSubtree(Microsoft.Office.Interop.PowerPoint.Shape root)
        {
            if (root == null) return;
            try
            {
                dynamic sh = root;
                var t = (int)sh.Type;
                // Groups recurse into their items using 1-based COM indexing; only non-group chart
                // shapes are restored.
                if (t == MsoGroupType)
                {
                    int n = (int)sh.GroupItems.Count;
                    for (int i = 1; i <= n; i++)
                        RestoreLinkAutoUpdateForChartsInSubtree((Microsoft.Office.Interop.PowerPoint.Shape)sh.GroupItems[i]);
                    return;
                }
                var hc = (int)sh.HasChart;
                if (hc == MsoTrue)
                    RestoreLinkAutoUpdateIfTracked(root);
            }
            catch { }
        }

        private static void TryRestoreLinkAutoUpdateForShapeIdOnPresentation(Microsoft.Office.Interop.PowerPoint.Presentation pres, int shapeId)
        {
            if (pres?.Slides == null) return;
            // An untracked Id returns at once, skipping the slide-by-slide search.
            if (!s_chartLinkAutoUpdateRestoreByShapeId.ContainsKey(shapeId)) return;
            try
            {
                int sc = pres.Slides.Count;
                for (int si = 1; si <= sc; si++)
                {
                    // The first slide holding a shape with this Id wins, and the search stops
                    // there.
                    var shp = ShapePictureHelper.FindShapeById(pres.Slides[si], shapeId);
                    if (shp != null)
                    {
                        RestoreLinkAutoUpdateIfTracked(shp);
                        return;
                    }
                }
            }
            catch { }
        }

        private static void TryRestoreAllSuspendedChartLinkAutoUpdatesFromSlide(Microsoft.Office.Interop.PowerPoint.Slide slide)
        {
            if (slide == null || s_chartLinkAutoUpdateRestoreByShapeId.Count == 0) return;
            // The keys are copied because the restore removes entries, and changing the dictionary
            // while enumerating it would throw.
            var keys = new List<int>(s_chartLinkAutoUpdateRestoreByShapeId.Keys);
            foreach (int id in keys)
            {
                var fromSlide = ShapePictureHelper.FindShapeById(slide, id);
                if (fromSlide != null)
                {
                    RestoreLinkAutoUpdateIfTracked(fromSlide);
                    continue;
                }
                try
                {
                    // If the Id is not on this slide, the search falls back to all slides of the
                    // parent presentation.
                    if (slide.Parent is Microsoft.Office.Interop.PowerPoint.Presentation pres)
                        TryRestoreLinkAutoUpdateForShapeIdOnPresentation(pres, id);
                }
                catch { }
                // Any Id still tracked, found or not, is dropped so the map ends empty.
                if (s_chartLinkAutoUpdateRestoreByShapeId.ContainsKey(id))
                    s_chartLinkAutoUpdateRestoreByShapeId.Remove(id);
            }
        }

        private static void TryScaleChartFontsOnShape(Microsoft.Office.Interop.PowerPoint.Shape shp, float ratio)
        {
            // A zero or negative ratio does nothing.
            if (shp == null || ratio <= 0f) return;
            try
            {
                dynamic sh = shp;
                if ((int)sh.HasChart != MsoTrue) return;
                dynamic ch = sh.Chart;
                if (ch == null) return;
                // AutoUpdate is turned off before the fonts change.
                EnsureLinkAutoUpdateSuspendedForChartHost(shp);
                ScalePowerPointChartFonts(ch, ratio);
            }
            catch { }
        }
    }
}
