/*
 * Helps rotate several PowerPoint shapes that sit in one shared group, since PowerPoint cannot
 * apply 3D to shapes inside a group. The common group is found first; ungrouping it yields the
 * member shapes and their slide, which the regroup method later takes to rebuild the group.
 * Separate methods rotate the whole group, either flat on the slide or through its 3D settings,
 * and clear the 3D rotations of the leaf shapes under a group. Failures are caught and reported as
 * false or null instead of being thrown.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 對同一 Group 內的多個形狀進行旋轉：取得共同的 Group、解散後旋轉、再重新組合。
    /// 需符合 PowerPoint 無法對 Group 內形狀設定 3D 的限制。
    /// </summary>
    internal static class Shape3DGroupRotationHelper
    {
        /// <summary>
        /// Succeeds only when every shape's parent group has the same Id; for member groups with
        /// ids 5, 5, 7 it returns false at the third shape, and any shape not inside a group also
        /// fails.
        /// </summary>
        internal static bool TryGetCommonGroupShape(IList<Shape> shapes, out Shape groupShape)
        {
            groupShape = null;

            if (shapes == null || shapes.Count == 0) return false;

            Shape common = null;
            foreach (var shape in shapes)
            {
                Shape parent = TryGetParentGroupShape(shape);
                if (parent == null) return false;

                if (common == null)
                    common = parent;
                else if (common.Id != parent.Id)
                    return false;
            }

            groupShape = common;
            return groupShape != null;
        }

        internal static bool TryUngroupForRotation(IList<Shape> shapes,
                                                   out Slide slide,
                                                   out List<Shape> ungroupedShapes,
                                                   out bool shouldRegroup)
        {
            slide = null;
            ungroupedShapes = null;
            shouldRegroup = false;

            // At least two shapes are required, so a lone shape never causes its group to be
            // ungrouped.
            if (shapes == null || shapes.Count < 2) return false;

            Shape group;
            if (!TryGetCommonGroupShape(shapes, out group)) return false;

            // The slide is read from the group before ungrouping so it can be handed back for the
            // later regroup.
            slide = ShapeThreeDFormatHelper.TryGetParentSlide(group);
            if (slide == null) return false;

            try
            {
                ShapeRange shapeRange = group.Ungroup();
                ungroupedShapes = new List<Shape>(shapeRange.Count);

                // ShapeRange indexes start at 1 in the PowerPoint object model.
                for (int i = 1; i <= shapeRange.Count; i++)
                    ungroupedShapes.Add(shapeRange[i]);

                // Regrouping needs two or more shapes, the same minimum that TryRegroup checks.
                shouldRegroup = ungroupedShapes.Count >= 2;
                return true;
            }
            catch { return false; }
        }

        internal static bool TryRotateGroupPlanarZ(Shape group, float deltaZ)
        {
            // A change under 0.001 degrees counts as none and returns false, so false may mean
            // nothing was applied rather than an error.
            if (group == null || Math.Abs(deltaZ) < 0.001f) return false;

            try
            {
                // For example, a rotation of 350 plus 20 gives 370, which is stored as 10.
                group.Rotation = Normalize360(group.Rotation + deltaZ);
                return true;
            }
            catch { return false; }
        }

        internal static bool TryRotateGroupThreeD(Shape group, IList<Shape> memberShapes,
                                                  float deltaX, float deltaY, float deltaZ)
        {
            if (group == null) return false;
            if (Math.Abs(deltaX) < 0.001f && Math.Abs(deltaY) < 0.001f && Math.Abs(deltaZ) < 0.001f)
                return false;

            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(group);
                return Shape3DPptNativeRotationHelper.ApplyIncrement(group, deltaX, deltaY, deltaZ);
            }
            catch { return false; }
        }

        internal static void PrepareAssemblyForThreeD(Shape groupOrLeaf)
        {
            if (groupOrLeaf == null) return;

            Shape3DSelectionHelper.EnsureThreeDVisible(groupOrLeaf);
        }

        internal static void TryResetLeafThreeDRotations(Shape groupOrLeaf)
        {
            // Shapes that are not groups are left unchanged.
            if (groupOrLeaf == null || !Shape3DSelectionHelper.TryIsGroupShape(groupOrLeaf)) return;

            var leaves = new List<Shape>();
            Shape3DSelectionHelper.CollectLeafShapesFromRoot(groupOrLeaf, leaves);

            foreach (var leaf in leaves)
            {
                // Leaves without visible 3D are skipped, and a failure on one leaf is swallowed so
                // the remaining leaves are still reset.
                if (leaf == null || !Shape3DSelectionHelper.TryIsThreeDVisible(leaf)) continue;

                try
                {
                    dynamic threeD = leaf.ThreeD;
                    threeD.RotationX = 0f;
                    threeD.RotationY = 0f;
                    threeD.RotationZ = 0f;
                }
                catch { }
            }
        }

        internal static Shape TryRegroup(Slide slide, IList<Shape> shapes)
        {
            if (slide == null || shapes == null || shapes.Count < 2) return null;

            try
            {
                // Each entry holds the 1-based slide index of the matching shape; a shape with no
                // matching Id leaves its entry null.
                var positions = new object[shapes.Count];
                for (int i = 0; i < shapes.Count; i++)
                    for (int j = 1; j <= slide.Shapes.Count; j++)
                        if (slide.Shapes[j].Id == shapes[i].Id)
                            positions[i] = j;

                // Shapes are re-selected by slide position, found from each unique id, since a
                // repeated name would select another shape.
                var range = slide.Shapes.Range(positions);
                return range.Group();
            }
            catch { return null; }
        }

        private static Shape TryGetParentGroupShape(Shape shape)
        {
            try
            {
                // A shape inside a group has a GroupShapes collection as its parent, so for a
                // shape placed directly on a slide the cast yields null.
                var groupShapes = (shape != null ? (object)shape.Parent : null) as GroupShapes;
                if (groupShapes != null)
                    return groupShapes.Parent as Shape;
            }
            catch { }

            return null;
        }

        private static float Normalize360(float deg)
        {
            // The result always falls in [0, 360): -30 stays -30 after the modulo and becomes 330,
            // while 720 becomes 0.
            deg %= 360f;
            if (deg < 0f) deg += 360f;
            return deg;
        }
    }
}
