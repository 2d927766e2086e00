/*
 * Sets up PowerPoint 3-D scenes for grouped shapes and sorts groups into sphere or ball-and-stick
 * assemblies. The group-scene methods prepare the assembly and make ThreeD visible. They then
 * apply a preset camera, lighting and material, and clear the 3-D rotations. Leaf normalization
 * walks GroupItems recursively and gives each leaf an orthographic front camera while keeping its
 * Z. Every scene method swallows exceptions, so a failure partway through leaves the earlier
 * property changes in place.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Cif;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.Services
{
    internal static partial class ShapeThreeDFormatHelper
    {
        /// <summary>
        /// Uses camera preset 25. When allowPerspective is false, it also zeroes the perspective
        /// and clears the shape's own 2-D rotation; when true, both are left as they are.
        /// </summary>
        internal static void ApplyPlanarBallStickGroupScene(Shape groupOrLeaf, bool allowPerspective)
        {
            if (groupOrLeaf == null) return;
            try
            {
                Shape3DGroupRotationHelper.PrepareAssemblyForThreeD(groupOrLeaf);
                Shape3DSelectionHelper.EnsureThreeDVisible(groupOrLeaf);
                dynamic three = groupOrLeaf.ThreeD;
                // -1 is msoTrue in the Office tri-state.
                three.Visible = -1;
                TrySetPresetCamera(three, 25);
                if (!allowPerspective)
                    TrySetPerspective(three, 0f);
                TryPresetLighting(three);
                three.PresetMaterial = 2;
                ResetThreeDRotations(three);
                if (!allowPerspective)
                    groupOrLeaf.Rotation = 0f;
            }
            catch { }
        }

        /// <summary>组合体透视：对整组 ThreeD 设相机与重置旋转（正交 19）。</summary>
        internal static void ApplyPerspectiveEulerGroupScene(Shape groupOrLeaf)
        {
            if (groupOrLeaf == null) return;
            try
            {
                Shape3DGroupRotationHelper.PrepareAssemblyForThreeD(groupOrLeaf);
                Shape3DSelectionHelper.EnsureThreeDVisible(groupOrLeaf);
                dynamic three = groupOrLeaf.ThreeD;
                three.Visible = -1;
                TrySetPresetCamera(three, CameraOrthographicFront);
                TryPresetLighting(three);
                three.PresetMaterial = 2;
                ResetThreeDRotations(three);
            }
            catch { }
        }

        /// <summary>组合体透视下叶子：正交视角 + ThreeD Z 补偿（须在叶子已参与组合后调用）。</summary>
        internal static void TryNormalizeGroupLeavesForPerspectiveView(Shape shape)
        {
            if (shape == null) return;
            try
            {
                // A group returns after visiting its children, so only non-group leaves are
                // changed and the group's own ThreeD is never touched. If reading the type or
                // items throws, nothing is normalized.
                if (TryIsGroupShape(shape))
                {
                    foreach (Shape child in shape.GroupItems)
                        TryNormalizeGroupLeavesForPerspectiveView(child);
                    return;
                }
            }
            catch { return; }

            TryNormalizeLeafForGroupPerspectiveView(shape);
        }

        internal static void TryNormalizeLeafForGroupPerspectiveView(Shape leaf)
        {
            if (leaf == null) return;
            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(leaf);
                dynamic three = leaf.ThreeD;
                // Z is saved before the camera, rotation and perspective calls and written back
                // afterwards, so the leaf keeps its depth through those changes.
                float z = (float)three.Z;
                TrySetPresetCamera(three, CameraOrthographicFront);
                ResetThreeDRotations(three);
                TrySetPerspective(three, 0f);
                three.Z = z;
                leaf.Rotation = 0f;
            }
            catch { }
        }

        private static bool TryIsGroupShape(Shape shape)
        {
            // 6 is msoGroup in MsoShapeType; any failure to read the type counts as not a group.
            try { return (int)((dynamic)shape).Type == 6; }
            catch { return false; }
        }

        internal static bool TryIsSphereAssembly(Shape shape)
        {
            if (shape == null) return false;
            if (TryIsGroupShape(shape))
            {
                try
                {
                    // Counting children makes an empty group false. A single non-sphere child at
                    // any depth fails the whole assembly. For example, two spheres plus a nested
                    // group holding one sphere gives true.
                    int n = 0;
                    foreach (Shape child in shape.GroupItems)
                    {
                        if (!TryIsSphereAssembly(child)) return false;
                        n++;
                    }
                    return n > 0;
                }
                catch { return false; }
            }

            return TryIsOneClickSphereLeaf(shape);
        }

        internal static bool TryIsBallStickAssembly(Shape shape)
        {
            if (shape == null) return false;
            // A tagged shape counts as ball-and-stick whatever its structure.
            if (BallStickPptTags.IsBallStick(shape))
                return true;

            if (!TryIsGroupShape(shape))
                return false;

            var leaves = new List<Shape>();
            Shape3DSelectionHelper.CollectLeafShapesFromRoot(shape, leaves);
            // Fewer than two leaves cannot hold both a sphere and a rod.
            if (leaves.Count < 2)
                return false;

            bool hasSphere = false;
            bool hasRod = false;
            foreach (var leaf in leaves)
            {
                // The sphere test runs first, so a leaf that passes both tests counts as a sphere.
                // A leaf that is neither rejects the whole assembly, and three spheres with no rod
                // give false.
                if (TryIsBallStickSphereLeaf(leaf))
                    hasSphere = true;
                else if (Shape3DRodRotationHelper.IsRodLike(leaf))
                    hasRod = true;
                else
                    return false;
            }

            return hasSphere && hasRod;
        }
    }
}
