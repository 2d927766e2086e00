/*
 * Applies 3D scene settings (view rotation, fill, material and lighting, outline) to PowerPoint
 * shapes taken from the selection or the current slide, and reads settings back from the selected
 * shape. Apply normalizes the Clone result, collects targets and optionally opens an undo entry.
 * It then writes the view to each target shape and writes fill, material and outline to each of
 * that shape's writable leaves. TryApplyLivePreview wraps Apply for selection previews without
 * undo or saving and turns any exception into false. Apply throws InvalidOperationException when
 * the app or settings are missing, when there are no targets, or when nothing changed.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    internal static class Shape3DSceneRenderService
    {
        /// <summary>
        /// Fills settings from the primary selected shape's current 3D format; returns false and
        /// leaves settings untouched when the app, settings, primary shape or snapshot is missing.
        /// </summary>
        internal static bool TryCaptureFromSelection(Application app, Shape3DSceneSettings settings)
        {
            if (app == null || settings == null)
            {
                return false;
            }

            Microsoft.Office.Interop.PowerPoint.Shape primary = Shape3DSceneTargetHelper.TryGetPrimaryShape(app);
            if (primary == null)
            {
                return false;
            }

            Shape3DFormatSnapshot snapshot = Shape3DFormatSnapshot.TryCapture(primary);
            if (snapshot == null)
            {
                return false;
            }

            // ApplyMaterial and ApplyView are saved before the merge and restored afterwards, so
            // capturing values from a shape doesn't change which parts the user chose to apply.
            bool applyMaterial = settings.ApplyMaterial;
            bool applyView = settings.ApplyView;
            settings.MergeFromSnapshot(snapshot);
            settings.ApplyMaterial = applyMaterial;
            settings.ApplyView = applyView;
            settings.Normalize();
            return true;
        }

        internal static int Apply(
            Application app,
            Shape3DSceneSettings settings,
            Shape3DSceneApplyScope scope,
            bool recordUndo = true,
            Shape3DSceneApplyTarget? targetOverride = null,
            bool savePreference = false)
        {
            if (app == null)
            {
                throw new InvalidOperationException("未能获取 PowerPoint 应用程序实例。");
            }

            if (settings == null)
            {
                throw new InvalidOperationException("场景参数无效。");
            }

            // Normalization runs on the Clone result, and all later steps read working rather than
            // settings.
            Shape3DSceneSettings working = settings.Clone();
            working.Normalize();

            // An explicit targetOverride takes precedence; when it is null, the target stored in
            // the settings is used.
            Shape3DSceneApplyTarget target = targetOverride ?? working.GetApplyTarget();
            List<Microsoft.Office.Interop.PowerPoint.Shape> targets = Shape3DSceneTargetHelper.CollectApplyTargets(app, scope, target);
            if (targets.Count == 0)
            {
                throw new InvalidOperationException(scope == Shape3DSceneApplyScope.Selection
                    ? "选区中没有可应用三维场景的对象。"
                    : "当前幻灯片上没有可应用三维场景的对象。");
            }

            // The undo entry is opened only after targets are known to exist, so an empty
            // selection throws before undo is touched.
            if (recordUndo)
            {
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            }

            Shape3DEulerViewPresetDefinition viewPreset = default(Shape3DEulerViewPresetDefinition);
            // A ribbon view preset is used only when view applying is on, the id is non-empty and
            // the lookup succeeds; otherwise the rotation values in viewSnapshot drive the view.
            bool hasViewPreset = working.ApplyView
                && !string.IsNullOrEmpty(working.ViewPresetRibbonId)
                && Shape3DEulerViewPresets.TryGetByRibbonId(working.ViewPresetRibbonId, out viewPreset);
            Shape3DMaterialRecipe recipe = Shape3DMaterialService.GetRecipe(working.MaterialPresetIndex);
            Shape3DFormatSnapshot viewSnapshot = BuildViewSnapshot(working);
            // Null when there is no active window or its view has no slide; ResolveWritableShape
            // then returns null and each leaf is written directly.
            Slide slide = app.ActiveWindow?.View?.Slide as Slide;
            // In Auto mode with a sub-selection inside a group, the view step is skipped for every
            // target, while fill, material and outline still run.
            bool skipView = target == Shape3DSceneApplyTarget.Auto && Shape3DSceneTargetHelper.IsGroupSubSelection(app);

            int appliedCount = 0;
            foreach (Microsoft.Office.Interop.PowerPoint.Shape shape in targets)
            {
                if (shape == null)
                {
                    continue;
                }

                // The view is written to the target shape itself, but fill, material and outline
                // go to each writable leaf it expands to.
                List<Microsoft.Office.Interop.PowerPoint.Shape> leaves = Shape3DSceneTargetHelper.ExpandToWritableLeaves(shape);
                bool applied = false;
                if (working.ApplyView && !skipView)
                {
                    if (hasViewPreset)
                    {
                        if (Shape3DEulerViewPresets.TryApplyToShape(shape, viewPreset))
                        {
                            applied = true;
                        }
                    }
                    else if (viewSnapshot.TryApplyViewTo(shape))
                    {
                        applied = true;
                    }
                }

                foreach (Microsoft.Office.Interop.PowerPoint.Shape leaf in leaves)
                {
                    if (leaf == null)
                    {
                        continue;
                    }

                    // Looks the leaf up again on the slide by Id and writes to that instance when
                    // found, otherwise to the leaf itself.
                    Microsoft.Office.Interop.PowerPoint.Shape writable = ResolveWritableShape(slide, leaf) ?? leaf;
                    if (working.ApplyFillColor && Shape3DSceneFillHelper.TryApplyFill(writable, working.FillOleRgb, working.FillTransparency))
                    {
                        applied = true;
                    }

                    if (working.ApplyMaterial && TryApplyMaterialOnly(writable, recipe, working))
                    {
                        applied = true;
                    }

                    // Outline runs under the ApplyMaterial switch, after the material write, and
                    // counts as a change on its own.
                    if (working.ApplyMaterial && Shape3DSceneMaterialStyleHelper.TryApplyOutlineFromSettings(writable, working))
                    {
                        applied = true;
                    }
                }

                // Counting is per target, not per leaf: a group of four leaves where only one fill
                // succeeded adds 1.
                if (applied)
                {
                    appliedCount++;
                }
            }

            // Throws when nothing changed, so the settings store is saved only after at least one
            // shape was updated, and only for an explicit apply that asks for it.
            if (appliedCount == 0)
            {
                throw new InvalidOperationException("未能应用场景渲染设置。");
            }

            if (savePreference)
                Shape3DSceneSettingsStore.Save(working);
            // Number of target shapes on which at least one step succeeded.
            return appliedCount;
        }

        /// <summary>
        /// Returns false without applying when live preview is off in the settings. A preview
        /// always uses the selection, skips the undo entry and doesn't save preferences; any
        /// exception from Apply, such as one for an empty selection, becomes false.
        /// </summary>
        internal static bool TryApplyLivePreview(Application app, Shape3DSceneSettings settings)
        {
            if (app == null || settings == null || !settings.LivePreviewOnSlide)
            {
                return false;
            }

            try
            {
                Apply(app, settings, Shape3DSceneApplyScope.Selection, false, settings.GetApplyTarget());
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only Visible, the three rotations and Perspective are assigned here, which is the state
        /// passed to TryApplyViewTo.
        /// </summary>
        private static Shape3DFormatSnapshot BuildViewSnapshot(Shape3DSceneSettings settings)
        {
            return new Shape3DFormatSnapshot
            {
                Visible = true,
                RotationX = settings.RotationX,
                RotationY = settings.RotationY,
                RotationZ = settings.RotationZ,
                Perspective = settings.Perspective
            };
        }

        /// <summary>
        /// Returns null for a missing slide or shape and on any exception, so the caller falls back
        /// to the original leaf.
        /// </summary>
        private static Microsoft.Office.Interop.PowerPoint.Shape ResolveWritableShape(Slide slide, Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            if (slide == null || shape == null)
            {
                return null;
            }

            try
            {
                return ShapePictureHelper.FindShapeById(slide, shape.Id);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns false for a null shape or settings; otherwise returns the native writer's result
        /// for the material and lighting taken from settings.
        /// </summary>
        private static bool TryApplyMaterialOnly(Microsoft.Office.Interop.PowerPoint.Shape shape, Shape3DMaterialRecipe materialPreset, Shape3DSceneSettings settings)
        {
            if (shape == null || settings == null)
            {
                return false;
            }

            return Shape3DPptNativeAppearanceWriter.TryApplyMaterialAndLighting(shape, settings);
        }

        /// <summary>
        /// Eight built-in scene presets, each with a display name, numeric parameters and a view
        /// ribbon id string; the final two arguments are nullable and are null in most entries.
        /// </summary>
        internal static readonly Shape3DScenePresetDefinition[] BuiltInScenes = new Shape3DScenePresetDefinition[]
        {
            new Shape3DScenePresetDefinition("默认", 5, 45f, 35f, 0.45f, "btn3DViewP11", null, null),
            new Shape3DScenePresetDefinition("论文标准", 3, 45f, 40f, 0.5f, "btn3DViewIso", null, null),
            new Shape3DScenePresetDefinition("明亮封面", 6, 315f, 45f, 0.55f, "btn3DViewP11", null, null),
            new Shape3DScenePresetDefinition("金属质感", 7, 45f, 35f, 0.4f, "btn3DViewIso", null, null),
            new Shape3DScenePresetDefinition("强对比", 10, 90f, 30f, 0.35f, "btn3DViewP09", null, null),
            new Shape3DScenePresetDefinition("玻璃科研", 11, 45f, 40f, 0.5f, "btn3DViewIso", 6003669, 0.35f),
            new Shape3DScenePresetDefinition("柔边缘·平面科研", 0, 0f, 42f, 0.52f, "btn3DViewP11", null, 0.76f),
            new Shape3DScenePresetDefinition("柔边缘·三点科研", 1, 45f, 38f, 0.48f, "btn3DViewIso", null, 0.76f)
        };
    }
}
