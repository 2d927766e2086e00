/*
 * Walks a PowerPoint shape tree, descending into groups and appending each readable text fragment
 * to a list, optionally skipping text that looks like a tick or plot label. The caller-owned seen
 * set of shape Ids drops duplicates across calls.
 */
using System;
using System.Collections.Generic;
using MsPowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static partial class OriginAxisTitleMergeService
    {
        /// <summary>
        /// Compared with the shape's Type to recognise group shapes.
        /// </summary>
        private const int MsoGroupShapeType = 6;

        private static void CollectTextFragmentsDeep(MsPowerPoint.Shape shape, List<TextFragment> list, HashSet<int> seen, bool includeTickOrPlotLabels)
        {
            if (shape == null || list == null)
                return;
            if (IsGroupShape(shape))
            {
                // An error partway through a group keeps the fragments already collected and skips
                // the rest of that group.
                try
                {
                    dynamic g = shape;
                    int n = (int)g.GroupItems.Count;
                    // GroupItems is indexed from 1.
                    for (int i = 1; i <= n; i++)
                        CollectTextFragmentsDeep((MsPowerPoint.Shape)g.GroupItems[i], list, seen, includeTickOrPlotLabels);
                }
                catch { }
                return;
            }
            if (!TryReadTextFragment(shape, out var f))
                return;
            if (!includeTickOrPlotLabels && IsLikelyTickOrPlotLabel(f.Text))
                return;
            try
            {
                // Add returns false for an Id already seen, so that shape's fragment is skipped.
                if (seen.Add(shape.Id))
                    list.Add(f);
            }
            catch
            {
                // 占位符等可能不支持读 Id
                list.Add(f);
            }
        }

        private static bool IsGroupShape(MsPowerPoint.Shape shape)
        {
            if (shape == null)
                return false;
            try
            {
                dynamic s = shape;
                // Any failure reading Type counts as not a group.
                return (int)s.Type == MsoGroupShapeType;
            }
            catch
            {
                return false;
            }
        }
    }
}
