/*
 * Subtracts one PowerPoint shape from another with the Office MergeShapes command and finds the
 * shape that results. The caller first snapshots the slide's shape ids, gives both shapes a solid
 * fill with no outline, and merges the pair. It then deletes whichever inputs did not become the
 * result. The merge is tried with the outer shape as primary, then reversed. The result comes from
 * ShapeMergeHostHelper.TryResolve or, failing that, from a scan for a shape id that is neither in
 * the snapshot nor either input. COM errors are swallowed and reported as null or -1.
 */
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static partial class ShapeThreeDFormatHelper
    {
        private static Shape TryMergeOvalSubtractPair(Application app, Slide slide, Shape outer, Shape inner, HashSet<int> beforeIds)
        {
            if (slide == null || outer == null || inner == null)
            {
                return null;
            }

            // Ids are read before merging because MergeShapes removes its input shapes, after
            // which reading Id can throw; -1 marks an id that could not be read.
            int outerId = TryReadShapeIdSafe(outer);
            int innerId = TryReadShapeIdSafe(inner);

            // The reversed order runs only when the first pass yields no resolvable shape. A
            // failed first pass may already have removed an input, so both shapes are checked
            // again here.
            foreach (var order in new[]
            {
                new System.ValueTuple<Shape, Shape>(outer, inner),
                new System.ValueTuple<Shape, Shape>(inner, outer),
            })
            {
                var primary = order.Item1;
                var secondary = order.Item2;
                if (!ShapeStillOnSlideForMerge(primary) || !ShapeStillOnSlideForMerge(secondary))
                {
                    continue;
                }

                try
                {
                    // The range is built from shape names, so both shapes must still answer Name.
                    dynamic rangeRef = slide.Shapes.Range(new object[] { primary.Name, secondary.Name });
                    try
                    {
                        // A failed selection is ignored and the merge is still attempted.
                        rangeRef.Select();
                    }
                    catch
                    {
                    }

                    System.Threading.Thread.Sleep(25);

                    object mergedReturn = null;
                    try
                    {
                        // Command 4 is the subtract merge. If the call throws, mergedReturn stays
                        // null, but the resolver still runs, so a merge that happened despite the
                        // error can be found by the id scan.
                        mergedReturn = ((dynamic)rangeRef).MergeShapes(4, primary);
                    }
                    catch
                    {
                    }

                    var mergeResult = ResolveOvalSubtractMergeResult(
                        app,
                        slide,
                        mergedReturn,
                        beforeIds,
                        outerId,
                        innerId,
                        primary,
                        secondary);
                    // Null falls through to the next order, or to the null return after both
                    // orders.
                    if (mergeResult != null)
                    {
                        return mergeResult;
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        private static Shape ResolveOvalSubtractMergeResult(
            Application app,
            Slide slide,
            object mergedReturn,
            HashSet<int> beforeIds,
            int outerId,
            int innerId,
            Shape primary,
            Shape secondary)
        {
            var resolved = ShapeMergeHostHelper.TryResolve(app, slide, mergedReturn, beforeIds, primary, secondary);
            if (resolved != null)
            {
                return resolved;
            }

            // Fallback used when the host helper cannot identify the merged shape.
            return TryFindNewLatheMergeShape(slide, beforeIds, outerId, innerId);
        }

        /// <summary>
        /// Walks every shape and keeps the last whose id is new. Example: beforeIds {3,7}, outerId
        /// 3, innerId 7, slide now holds ids 3 and 9, so id 9 is returned. Shapes whose Id throws
        /// are skipped. An error from the collection itself ends the scan, keeping the candidate
        /// found so far.
        /// </summary>
        private static Shape TryFindNewLatheMergeShape(Slide slide, HashSet<int> beforeIds, int outerId, int innerId)
        {
            if (slide == null || beforeIds == null)
            {
                return null;
            }

            Shape candidate = null;
            try
            {
                for (int i = 1; i <= slide.Shapes.Count; i++)
                {
                    var shp = slide.Shapes[i];
                    if (shp == null)
                    {
                        continue;
                    }

                    int sid;
                    try
                    {
                        sid = shp.Id;
                    }
                    catch
                    {
                        continue;
                    }

                    if (sid == outerId || sid == innerId || beforeIds.Contains(sid))
                    {
                        continue;
                    }

                    candidate = shp;
                }
            }
            catch
            {
            }

            return candidate;
        }

        private static Shape UnwrapLatheMergeResult(object merged)
        {
            return merged as Shape;
        }

        /// <summary>
        /// Deletes each input whose id differs from the result's. Example: result id 9, outer 3,
        /// inner 7, so both are deleted. An input that already became the result, or reads -1 when
        /// the result also reads -1, is kept.
        /// </summary>
        private static void CleanupLatheMergeScratchOvals(Shape outer, Shape inner, Shape result)
        {
            int resultId = TryReadShapeIdSafe(result);
            if (TryReadShapeIdSafe(outer) != resultId)
            {
                TryDeleteShape(outer);
            }

            if (TryReadShapeIdSafe(inner) != resultId)
            {
                TryDeleteShape(inner);
            }
        }

        /// <summary>
        /// Returns an empty set for a null slide. A shape whose id cannot be read is simply left
        /// out.
        /// </summary>
        private static HashSet<int> SnapshotShapeIdsForMerge(Slide slide)
        {
            var set = new HashSet<int>();
            if (slide == null)
            {
                return set;
            }

            try
            {
                for (int i = 1; i <= slide.Shapes.Count; i++)
                {
                    try
                    {
                        set.Add(slide.Shapes[i].Id);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return set;
        }

        private static int TryReadShapeIdSafe(Shape shape)
        {
            try
            {
                return shape != null ? shape.Id : -1;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Probes both Id and Name because the merge looks shapes up by name and matches results by
        /// id.
        /// </summary>
        private static bool ShapeStillOnSlideForMerge(Shape shape)
        {
            if (shape == null)
            {
                return false;
            }

            try
            {
                _ = shape.Id;
                _ = shape.Name;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds the live shape with the same id, then falls back to a lookup by name, and finally
        /// returns the reference it was given.
        /// </summary>
        private static Shape RefreshShapeReferenceForMerge(Slide slide, Shape shape)
        {
            if (shape == null || slide == null)
            {
                return shape;
            }

            try
            {
                int shapeId = shape.Id;
                for (int i = 1; i <= slide.Shapes.Count; i++)
                {
                    var shp = slide.Shapes[i];
                    if (shp != null && shp.Id == shapeId)
                    {
                        return shp;
                    }
                }
            }
            catch
            {
            }

            try
            {
                return slide.Shapes[shape.Name];
            }
            catch
            {
                return shape;
            }
        }

        internal static void TryPrepareLatheMergeShape(Shape shape, int fillRgb)
        {
            TryPrepareLatheMergeOval(shape, fillRgb);
        }

        private static void TryPrepareLatheMergeOval(Shape shape, int fillRgb)
        {
            if (shape == null)
            {
                return;
            }

            try
            {
                dynamic d = shape;

                // -1 and 0 are the Office true and false values. The shape gets a visible, solid,
                // fully opaque fill and a hidden outline. An error partway through leaves the
                // earlier settings applied.
                d.Fill.Visible = -1;
                d.Fill.Solid();
                d.Fill.ForeColor.RGB = fillRgb;
                d.Fill.Transparency = 0f;

                d.Line.Visible = 0;
            }
            catch
            {
            }
        }

        internal static HashSet<int> SnapshotLatheMergeShapeIds(Slide slide)
        {
            return SnapshotShapeIdsForMerge(slide);
        }

        /// <summary>
        /// Exposes the subtract merge to other code. The beforeIds set should come from
        /// SnapshotLatheMergeShapeIds taken before the shapes being merged were added.
        /// </summary>
        internal static Shape TryMergeLatheSubtractPair(
            Application app,
            Slide slide,
            Shape outer,
            Shape inner,
            HashSet<int> beforeIds)
        {
            return TryMergeOvalSubtractPair(app, slide, outer, inner, beforeIds);
        }

        internal static void CleanupLatheMergeScratchShapes(Shape outer, Shape inner, Shape result)
        {
            CleanupLatheMergeScratchOvals(outer, inner, result);
        }
    }
}
