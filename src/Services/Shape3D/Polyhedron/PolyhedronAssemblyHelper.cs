/*
 * Turns a list of generated PowerPoint shapes into one root shape and adjusts rotation pivots.
 * Finalize groups the shapes and returns the root. A single shape is returned as is, and a failed
 * grouping falls back to the first shape. For ball-and-stick output, Finalize then tags the root,
 * and it applies tilted 3D formatting only in the SpatialTilted scene.
 * ApplyRotationCenterCompensation walks group members recursively and locks each leaf shape's
 * visual centre.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D.Polyhedron
{
    internal static class PolyhedronAssemblyHelper
    {
        /// <summary>
        /// Value of the Office shape-type enumeration that marks a group, compared against the
        /// late-bound Type property.
        /// </summary>
        private const int MsoShapeGroup = 6;

        internal static Shape Finalize(
            Slide slide,
            System.Collections.Generic.List<Shape> shapes,
            bool ballStick,
            BallStickAssemblyScene scene = BallStickAssemblyScene.SpatialTilted)
        {
            if (shapes == null || shapes.Count == 0)
                return null;

            var root = GroupShapes(slide, shapes);
            if (root == null)
                return null;

            if (ballStick)
            {
                EVNERIA.Services.Cif.BallStickPptTags.SetTag(root, "EVNERIA_BALLSTICK", "1");
                if (scene == BallStickAssemblyScene.SpatialTilted)
                    ShapeThreeDFormatHelper.ApplyPolyhedronAssemblyThreeD(root);
            }

            return root;
        }

        internal static void ApplyRotationCenterCompensation(Shape root)
        {
            if (root == null)
                return;

            try
            {
                // Each recursive call has its own catch, so a child that fails does not stop its
                // remaining siblings.
                if ((int)((dynamic)root).Type == MsoShapeGroup)
                {
                    foreach (Shape child in root.GroupItems)
                        ApplyRotationCenterCompensation(child);
                    return;
                }

                Shape3DVisualCenterHelper.GetVisualCenter(root, out var cx, out var cy);
                Shape3DLocalRotationHelper.LockVisualCenter(root, cx, cy);
            }
            catch { }
        }

        private static Shape GroupShapes(Slide slide, System.Collections.Generic.List<Shape> shapes)
        {
            if (shapes.Count == 1)
                return shapes[0];

            try
            {
                // Shape ids are mapped to collection positions to build the range passed to Group.
                var ids = new int[shapes.Count];
                // ShapeIndex throws when an id is missing; the catch below then returns the first
                // shape ungrouped.
                for (int i = 0; i < shapes.Count; i++)
                    ids[i] = ShapeIndex(slide, shapes[i].Id);

                dynamic dynSlide = slide;
                return (Shape)dynSlide.Shapes.Range(ids).Group();
            }
            catch
            {
                return shapes[0];
            }
        }

        private static int ShapeIndex(Slide slide, int id)
        {
            // Linear 1-based scan of the slide's shapes, because Range here is given collection
            // positions rather than ids.
            for (int j = 1; j <= slide.Shapes.Count; j++)
                if (slide.Shapes[j].Id == id)
                    return j;
            throw new InvalidOperationException("Shape not found on slide.");
        }
    }
}
