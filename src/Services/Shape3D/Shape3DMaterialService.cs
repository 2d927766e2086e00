/*
 * Holds the fixed table of twelve material recipes, with index lookup, reverse lookup by material
 * and lighting, and copy/paste of 3D format and of 3D rotation alone. Each copy captures a
 * snapshot of the primary selected shape into a static field, and the matching paste applies that
 * snapshot to every target from Shape3DSelectionHelper.CollectTargets. A paste with nothing copied
 * throws InvalidOperationException before it touches the selection. Both pastes start a new undo
 * entry after collecting targets and before changing any shape, and they return how many shapes
 * changed.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;
using Mat = EVNERIA.Services.Shape3D.Shape3DPptNativeCatalog.Material;
using Rig = EVNERIA.Services.Shape3D.Shape3DPptNativeCatalog.LightRig;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>三维材质配方表（场景渲染面板的材质芯片），以及三维格式 / 三维旋转的复制粘贴。</summary>
    internal static class Shape3DMaterialService
    {
        /// <summary>
        /// Format and rotation are held in separate slots, so copying one leaves the other in
        /// place; each stays until the next copy of its kind.
        /// </summary>
        private static Shape3DFormatSnapshot _copiedFormat;
        private static Shape3DFormatSnapshot _copiedRotation;

        /// <summary>
        /// The index is stored in settings, presets and library entries: index 5 is the default,
        /// and the built-in scenes use 0, 1, 3, 5, 6, 7, 10 and 11.
        /// </summary>
        internal static Shape3DMaterialRecipe[] Recipes { get; } =
        {
            new Shape3DMaterialRecipe("柔边·平光", Mat.SoftEdge, Rig.Flat),
            new Shape3DMaterialRecipe("柔边·三点", Mat.SoftEdge, Rig.ThreePoint),
            new Shape3DMaterialRecipe("哑光·均衡", Mat.Matte, Rig.Balanced),
            new Shape3DMaterialRecipe("塑料·均衡", Mat.Plastic, Rig.Balanced),
            new Shape3DMaterialRecipe("暖哑光·柔和", Mat.WarmMatte, Rig.Soft),
            new Shape3DMaterialRecipe("塑料·三点", Mat.Plastic, Rig.ThreePoint),
            new Shape3DMaterialRecipe("塑料·明亮", Mat.Plastic, Rig.BrightRoom),
            new Shape3DMaterialRecipe("金属·均衡", Mat.Metal, Rig.Balanced),
            new Shape3DMaterialRecipe("柔金属·三点", Mat.SoftMetal, Rig.ThreePoint),
            new Shape3DMaterialRecipe("粉末·柔和", Mat.Powder, Rig.Soft),
            new Shape3DMaterialRecipe("暗边·对比", Mat.DarkEdge, Rig.Contrasting),
            new Shape3DMaterialRecipe("透明·三点", Mat.Clear, Rig.ThreePoint) { FillTransparency = 0.35f },
        };

        /// <summary>Out-of-range indexes are clamped to the first or last recipe.</summary>
        internal static Shape3DMaterialRecipe GetRecipe(int index)
        {
            // For example, -3 gives recipe 0 and 99 gives recipe 11.
            return Recipes[Math.Max(0, Math.Min(Recipes.Length - 1, index))];
        }

        /// <summary>Exact material + lighting match first, then the first recipe with that material; -1 when none.</summary>
        internal static int TryFindRecipeIndex(int material, int lighting)
        {
            int sameMaterial = -1;
            for (int i = 0; i < Recipes.Length; i++)
            {
                // For example, if recipes 3 and 5 share a material and only 5 has the requested
                // lighting, 5 is returned; if neither matches the lighting, 3 is returned.
                if (Recipes[i].Material != material)
                    continue;
                if (Recipes[i].Lighting == lighting)
                    return i;
                if (sameMaterial < 0)
                    sameMaterial = i;
            }

            return sameMaterial;
        }

        internal static float GetSuggestedGlassTransparency(int material)
        {
            return Shape3DPptNativeCatalog.GetSuggestedGlassTransparency(material);
        }

        internal static void ApplyRecipeToSettings(int index, Shape3DSceneSettings settings)
        {
            if (settings == null)
                return;
            // Clamped the same way as GetRecipe, and the clamped index is what gets stored in the
            // settings.
            int i = Math.Max(0, Math.Min(Recipes.Length - 1, index));
            Recipes[i].ApplyToSettings(settings, i);
        }

        internal static void CopyFormat(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            _copiedFormat = CaptureFromPrimary(app);
        }

        /// <summary>Applies the copied 3D format to every selected leaf; returns how many took it.</summary>
        internal static int PasteFormat(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            // Throws before any targets are gathered or any undo entry is started.
            Shape3DFormatSnapshot snap = _copiedFormat
                ?? throw new InvalidOperationException("请先复制三维格式（不按 Shift 点击）。");
            List<Microsoft.Office.Interop.PowerPoint.Shape> targets = Shape3DSelectionHelper.CollectTargets(app);
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            int n = 0;
            foreach (Microsoft.Office.Interop.PowerPoint.Shape shape in targets)
            {
                // A shape whose TryApplyTo returns false is not counted, so the result can be
                // lower than the number of targets.
                if (snap.TryApplyTo(shape))
                    n++;
            }

            return n;
        }

        internal static void CopyRotation(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            _copiedRotation = CaptureFromPrimary(app);
        }

        /// <summary>Writes only the copied 3D rotation (X/Y/Z) to every selected leaf.</summary>
        internal static int PasteRotation(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            Shape3DFormatSnapshot snap = _copiedRotation
                ?? throw new InvalidOperationException("请先复制三维旋转（不按 Shift 点击）。");
            List<Microsoft.Office.Interop.PowerPoint.Shape> targets = Shape3DSelectionHelper.CollectTargets(app);
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            int n = 0;
            foreach (Microsoft.Office.Interop.PowerPoint.Shape shape in targets)
            {
                // An exception on one shape is swallowed so the remaining shapes still get the
                // rotation; a failed shape is not counted.
                try
                {
                    // Makes 3D visible on the shape first, and then writes only the three rotation
                    // angles from the snapshot.
                    Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                    Shape3DLocalRotationHelper.ApplyThreeDOrientationOnly(shape, snap.RotationX, snap.RotationY, snap.RotationZ);
                    n++;
                }
                catch
                {
                }
            }

            return n;
        }

        /// <summary>
        /// Both copy kinds capture a full snapshot. A missing application, no primary shape, or an
        /// unreadable 3D format each throw InvalidOperationException with a message for the user.
        /// </summary>
        private static Shape3DFormatSnapshot CaptureFromPrimary(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            if (app == null)
                throw new InvalidOperationException("未能获取 PowerPoint 应用程序实例。");
            Microsoft.Office.Interop.PowerPoint.Shape primary = Shape3DSceneTargetHelper.TryGetPrimaryShape(app)
                ?? throw new InvalidOperationException("请先选中一个对象。");
            return Shape3DFormatSnapshot.TryCapture(primary)
                ?? throw new InvalidOperationException("未能读取所选对象的三维格式。");
        }
    }
}
