/*
 * Subtracts hole shapes from a base shape on a PowerPoint slide using the native MergeShapes
 * subtract command. Both public entry points activate the slide and give every operand a solid
 * fill and no outline. They snapshot the slide's shape IDs before merging and wrap the work in the
 * optional MergeUiPrepare/MergeUiRestore hooks. Multi-hole subtraction tries one batch merge first
 * and falls back to subtracting hole by hole. A merged shape is found from the merge return value,
 * or else by looking for a shape ID absent from the snapshot.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.Services.PorousSphere
{
    /// <summary>
    /// 将底图与打孔矢量做 PPT 原生的“剪除”布尔运算。
    /// </summary>
    internal static class PorousSphereMergeHelper
    {
        /// <summary>
        /// Passed as the merge command to MergeShapes in both the batch and pair paths.
        /// </summary>
        private const int MsoMergeSubtract = 4;

        /// <summary>
        /// Returns the merged shape, or null when any argument is null or neither operand order
        /// yields a result.
        /// </summary>
        internal static Shape TrySubtractPairOperands(Application app, Slide slide,
                                                      Shape outer, Shape inner)
        {
            if (slide == null || outer == null || inner == null)
                return null;

            PowerPointFocusHelper.TryActivateForShapeEdit(app, slide);
            PrepareMergeOperand(outer);
            PrepareMergeOperand(inner);

            // Taken before any merge so that shapes created by the merge can be told apart from
            // ones already on the slide.
            var beforeIds = SnapshotShapeIds(slide);
            try
            {
                LatheProfileShapeSlicer.MergeUiPrepare?.Invoke();
                return TrySubtractPair(app, slide, outer, inner, beforeIds);
            }
            finally
            {
                // Restore errors are swallowed so they cannot replace the merge result or an
                // exception from the try block.
                try
                {
                    LatheProfileShapeSlicer.MergeUiRestore?.Invoke();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// On success failureStage stays null; on failure it holds a short stage label and null is
        /// returned.
        /// </summary>
        internal static Shape TrySubtractHoles(Application app, Slide slide, Shape baseDisk,
                                             IList<Shape> holes, out string failureStage)
        {
            failureStage = null;
            if (slide == null || baseDisk == null || holes == null || holes.Count == 0)
            {
                failureStage = "无有效孔形";
                return null;
            }

            PowerPointFocusHelper.TryActivateForShapeEdit(app, slide);
            PrepareMergeOperands(baseDisk, holes);

            var beforeIds = SnapshotShapeIds(slide);
            try
            {
                LatheProfileShapeSlicer.MergeUiPrepare?.Invoke();

                // 先尝试一次批量合并，失败再逐对剪除。
                var batch = TrySubtractBatch(app, slide, baseDisk, holes, beforeIds);
                if (batch != null)
                    return batch;

                return TrySubtractSequential(app, slide, baseDisk, holes, beforeIds, out failureStage);
            }
            finally
            {
                try
                {
                    LatheProfileShapeSlicer.MergeUiRestore?.Invoke();
                }
                catch
                {
                }
            }
        }

        private static void PrepareMergeOperands(Shape baseDisk, IList<Shape> holes)
        {
            PrepareMergeOperand(baseDisk);
            if (holes == null)
                return;
            foreach (var h in holes)
                PrepareMergeOperand(h);
        }

        /// <summary>
        /// -1 and 0 are the Office true and false tri-state values, so the shape gets a solid fill
        /// and no outline. Late binding is used, and a shape that rejects these properties is left
        /// unchanged.
        /// </summary>
        private static void PrepareMergeOperand(Shape shape)
        {
            if (shape == null)
                return;
            try
            {
                dynamic s = shape;
                s.Fill.Visible = -1;
                s.Fill.Solid();
                s.Line.Visible = 0;
            }
            catch
            {
            }
        }

        private static Shape TrySubtractBatch(Application app, Slide slide, Shape baseDisk,
                                            IList<Shape> holes, HashSet<int> beforeIds)
        {
            try
            {
                // Slot 0 is the base disk, followed by each hole; three holes give a four-name
                // array.
                var names = new object[holes.Count + 1];
                names[0] = baseDisk.Name;
                for (int i = 0; i < holes.Count; i++)
                {
                    // A single null hole abandons the batch so the sequential path can skip it.
                    if (holes[i] == null)
                        return null;
                    names[i + 1] = holes[i].Name;
                }

                try
                {
                    dynamic z = baseDisk;
                    // ZOrder(0) brings the base disk to the front before the range is built and
                    // merged.
                    z.ZOrder(0);
                }
                catch
                {
                }

                var sr = slide.Shapes.Range(names);
                dynamic range = sr;
                TrySelectRange(app, sr);
                // A short pause after selecting gives PowerPoint time to apply the selection
                // before the merge call.
                Thread.Sleep(40);

                object merged;
                try
                {
                    merged = range.MergeShapes(MsoMergeSubtract, baseDisk);
                }
                catch
                {
                    return null;
                }

                var mergeShape = ResolveMergeResult(app, slide, merged, beforeIds);
                // A result that is not a perforated disk is rejected and its scratch shapes are
                // not deleted here.
                if (mergeShape != null && ShapeThreeDFormatHelper.TryIsPerforatedFreeformDisk(mergeShape))
                {
                    CleanupScratchShapes(baseDisk, holes, mergeShape);
                    return mergeShape;
                }
            }
            catch
            {
            }

            return null;
        }

        private static Shape TrySubtractSequential(Application app, Slide slide, Shape baseDisk,
                                           IList<Shape> holes, HashSet<int> beforeIds,
                                           out string failureStage)
        {
            failureStage = null;
            // current holds the running result; each successful pair replaces it with the new
            // merged shape.
            Shape current = baseDisk;
            int merged = 0;

            foreach (var hole in holes)
            {
                // Null holes, and holes or results already gone from the slide, are skipped
                // without counting.
                if (hole == null || current == null)
                    continue;
                if (!ShapeStillOnSlide(current) || !ShapeStillOnSlide(hole))
                    continue;

                var outcome = TrySubtractPair(app, slide, current, hole, beforeIds);
                if (outcome == null)
                {
                    // A hole that failed to subtract is still deleted so it does not stay on the
                    // slide.
                    TryDeleteShape(hole);
                    continue;
                }

                // Intermediate results are deleted, but the base disk never is. With holes h1 and
                // h2: h1 gives r1; then h2 gives r2, and r1 and h2 are deleted.
                if (current != baseDisk && current != outcome)
                    TryDeleteShape(current);
                TryDeleteShape(hole);
                current = outcome;
                merged++;
            }

            // No successful subtraction at all counts as failure even if every hole was skipped.
            if (merged == 0)
            {
                failureStage = "剪除失败";
                return null;
            }

            if (!ShapeThreeDFormatHelper.TryIsPerforatedFreeformDisk(current))
            {
                failureStage = "剪除后仍为实心圆";
                return null;
            }

            return current;
        }

        private static Shape TrySubtractPair(Application app, Slide slide, Shape outer, Shape inner,
                                             HashSet<int> beforeIds)
        {
            // IDs are read before merging because the operands may stop existing afterwards; the
            // IDs are then excluded from the new-shape search.
            int outerId = TryReadShapeId(outer);
            int innerId = TryReadShapeId(inner);

            // Both operand orders are tried in the range, each passing outer to MergeShapes as the
            // primary.
            foreach (var order in new (Shape A, Shape B)[] { (outer, inner), (inner, outer) })
            {
                if (!ShapeStillOnSlide(order.A) || !ShapeStillOnSlide(order.B))
                    continue;

                try
                {
                    var range = slide.Shapes.Range(new object[] { order.A.Name, order.B.Name });
                    dynamic mergeTarget = range;
                    TrySelectRange(app, range);
                    Thread.Sleep(25);

                    object merged;
                    try
                    {
                        // outer is always the primary shape, so only the order of shapes in the
                        // range changes between attempts. A throw moves on to the next order.
                        merged = mergeTarget.MergeShapes(MsoMergeSubtract, outer);
                    }
                    catch
                    {
                        continue;
                    }

                    var result = ResolveMergeResult(app, slide, merged, beforeIds, outer, inner);
                    if (result != null)
                        return result;
                }
                catch
                {
                }
            }

            // merge 未返回结果时：只搜索这次新出现的形状
            return TryFindNewShape(slide, beforeIds, outerId, innerId);
        }

        private static Shape ResolveMergeResult(Application app, Slide slide, object mergedRaw,
                                         HashSet<int> beforeIds, Shape primary = null, Shape secondary = null)
        {
            return ShapeMergeHostHelper.TryResolve(app, slide, mergedRaw, beforeIds, primary, secondary);
        }

        /// <summary>
        /// Scans the 1-based Shapes collection and returns the last shape whose ID is not in the
        /// snapshot and not skipped, or null.
        /// </summary>
        private static Shape TryFindNewShape(Slide slide, HashSet<int> beforeIds, int skipIdA, int skipIdB)
        {
            Shape best = null;
            try
            {
                for (int i = 1; i <= slide.Shapes.Count; i++)
                {
                    var s = slide.Shapes[i];
                    int id;
                    try { id = s.Id; } catch { continue; }
                    if (id == skipIdA || id == skipIdB)
                        continue;
                    if (!beforeIds.Contains(id))
                        best = s;
                }
            }
            catch
            {
            }
            return best;
        }

        private static void CleanupScratchShapes(Shape baseDisk, IList<Shape> holes, Shape result)
        {
            // Any shape whose ID matches the result is kept, in case the merge reused one operand
            // as the result.
            int resultId = TryReadShapeId(result);
            if (TryReadShapeId(baseDisk) != resultId)
                TryDeleteShape(baseDisk);
            foreach (var h in holes)
            {
                if (h != null && TryReadShapeId(h) != resultId)
                    TryDeleteShape(h);
            }
        }

        /// <summary>
        /// Shapes whose ID cannot be read are left out; a null slide gives an empty set.
        /// </summary>
        private static HashSet<int> SnapshotShapeIds(Slide slide)
        {
            var ids = new HashSet<int>();
            if (slide == null)
                return ids;
            try
            {
                for (int i = 1; i <= slide.Shapes.Count; i++)
                {
                    try { ids.Add(slide.Shapes[i].Id); } catch { }
                }
            }
            catch
            {
            }
            return ids;
        }

        /// <summary>
        /// Tries Select once and, if it throws, activates the application and tries once more. A
        /// second failure is ignored.
        /// </summary>
        private static void TrySelectRange(Application app, ShapeRange range)
        {
            try
            {
                dynamic r = range;
                r.Select();
                return;
            }
            catch
            {
            }

            PowerPointFocusHelper.TryActivateApplication(app);
            try
            {
                dynamic r = range;
                r.Select();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Looks the shape up again by name; if the lookup throws, the reference passed in is
        /// returned unchanged.
        /// </summary>
        private static Shape RefreshShape(Slide slide, Shape shape)
        {
            if (shape == null || slide == null)
                return null;
            try
            {
                return slide.Shapes[shape.Name];
            }
            catch
            {
                return shape;
            }
        }

        /// <summary>
        /// A shape counts as present only if its ID is positive and its Parent is non-null; any
        /// exception, such as on a deleted shape, gives false.
        /// </summary>
        private static bool ShapeStillOnSlide(Shape shape)
        {
            if (shape == null)
                return false;
            try
            {
                dynamic s = shape;
                return s.Id > 0 && s.Parent != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// -1 stands for a null shape or an unreadable ID, so comparisons against it stay false for
        /// real IDs.
        /// </summary>
        private static int TryReadShapeId(Shape shape)
        {
            if (shape == null)
                return -1;
            try { return shape.Id; }
            catch { return -1; }
        }

        private static void TryDeleteShape(Shape shape)
        {
            if (shape == null)
                return;
            try { shape.Delete(); }
            catch { }
        }
    }
}
