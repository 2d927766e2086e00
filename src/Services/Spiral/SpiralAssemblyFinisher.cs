/*
 * Finishes freshly generated spiral shapes on a PowerPoint slide by optionally grouping them,
 * preparing the assembly for 3D, and applying a camera view. With PDF finishing off, it only
 * applies the top or isometric view to the grouped target. With it on, it can apply the top view,
 * flatten nested groups into leaf shapes, reorder their layers, regroup them and end with the
 * isometric view. Grouping, ungrouping and type checks fall back to an input shape instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.Services.Spiral
{
    internal static class SpiralAssemblyFinisher
    {
        private const int MsoShapeGroup = 6;

        /// <summary>
        /// Returns the shape that now stands for the assembly: the regrouped result, else the
        /// grouped target, else the first input shape. It returns null only when the list is null
        /// or empty.
        /// </summary>
        internal static Shape ApplyPdfWorkflow(
            Slide slide,
            IList<Shape> shapes,
            SpiralToolOptions opt)
        {
            if (slide == null || shapes == null || shapes.Count == 0 || opt == null)
                return shapes != null && shapes.Count > 0 ? shapes[0] : null;

            // Normalize runs before any option flag is read, so every branch below sees the
            // adjusted values.
            opt.Normalize();
            Shape target = GroupIfNeeded(slide, shapes, opt.GroupAfter || opt.ApplyPdfFinishing);
            if (target == null)
                return shapes[0];

            Shape3DGroupRotationHelper.PrepareAssemblyForThreeD(target);

            if (!opt.ApplyPdfFinishing)
            {
                // The generation top view takes precedence, and the isometric view is applied only
                // when it is off.
                if (opt.ApplyGenerationTopView)
                    Shape3DRotationService.TryApplyStandardView(target, Shape3DStandardView.Top);
                else if (opt.ApplyIsometricView)
                    Shape3DRotationService.TryApplyStandardView(target, Shape3DStandardView.IsometricLeftDown);
                return target;
            }

            if (opt.ApplyTopView)
                Shape3DRotationService.TryApplyStandardView(target, Shape3DStandardView.Top);

            List<Shape> workingShapes = new List<Shape>();
            // Ungrouping goes down every nesting level, so a group holding two groups of three
            // shapes each becomes six leaf shapes.
            if (opt.UngroupAfterTopView && IsGroup(target))
                workingShapes.AddRange(UngroupRecursive(target));
            else
                workingShapes.Add(target);

            if (opt.ReorderLayers && workingShapes.Count > 0)
                Shape3DEditService.ReorderLayerOrderForShapes(workingShapes);

            Shape finalShape = null;
            // Regrouping needs at least two shapes, and a single shape is used as is. If
            // regrouping fails, the original target is returned.
            if (workingShapes.Count >= 2)
                finalShape = Shape3DArrayPlacement.TryGroupShapesReturningGroup(slide, workingShapes);
            else if (workingShapes.Count == 1)
                finalShape = workingShapes[0];

            if (finalShape != null && opt.ApplyIsometricView)
                Shape3DRotationService.TryApplyStandardView(finalShape, Shape3DStandardView.IsometricLeftDown);

            return finalShape ?? target;
        }

        private static Shape GroupIfNeeded(Slide slide, IList<Shape> shapes, bool group)
        {
            if (!group || shapes.Count < 2)
                return shapes.Count > 0 ? shapes[0] : null;

            // The helper gets its own list rather than the caller's. A failed grouping falls back
            // to the first shape.
            List<Shape> copy = new List<Shape>(shapes);
            return Shape3DArrayPlacement.TryGroupShapesReturningGroup(slide, copy) ?? shapes[0];
        }

        private static bool IsGroup(Shape shape)
        {
            try
            {
                // A failed dynamic or COM lookup of Type counts as not a group.
                return (int)((dynamic)shape).Type == MsoShapeGroup;
            }
            catch
            {
                return false;
            }
        }

        private static List<Shape> UngroupRecursive(Shape group)
        {
            List<Shape> results = new List<Shape>();
            if (group == null)
                return results;

            try
            {
                ShapeRange ungrouped = group.Ungroup();
                // ShapeRange indexing is 1-based, hence the loop from 1 to Count inclusive.
                for (int i = 1; i <= ungrouped.Count; i++)
                {
                    Shape child = ungrouped[i];
                    if (IsGroup(child))
                        results.AddRange(UngroupRecursive(child));
                    else
                        results.Add(child);
                }
            }
            catch
            {
                // If ungrouping throws, the group itself is kept as one shape in the results.
                results.Add(group);
            }

            return results;
        }
    }
}
