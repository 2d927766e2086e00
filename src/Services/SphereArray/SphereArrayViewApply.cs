/*
 * Applies a 3-D viewing angle to a generated group from the preview view settings held in
 * SphereArrayOptions. A custom view goes straight to the stored rotations. Preset views are tried
 * first as Euler presets, then as standard views, a fixed camera pose, or an oblique Euler preset.
 * Any preset that reports failure falls back to the stored rotations. Most steps catch COM errors
 * themselves, so failures stay silent and the group can be left partly updated.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Shape3D;
using EVNERIA.Services.SphereArray;

namespace EVNERIA.Services.SphereArray
{
    /// <summary>
    /// 按预览视图设置对生成结果组合应用三维视角。
    /// 读取 PreviewViewPreset / PreviewViewIsCustom / PreviewRotation* / PreviewPerspective，
    /// 由 <see cref="Shape3DEulerViewPresets"/> 与 <see cref="Shape3DRotationService"/> 完成应用。
    /// </summary>
    internal static class SphereArrayViewApply
    {
        /// <summary>
        /// Passed to TrySetCamera for the Top preset (Office has no orthographic top camera; the X
        /// rotation of 90 turns the front one); tried first through SetPresetCamera, then
        /// assigned to PresetCamera.
        /// </summary>
        private const int CameraOrthographicFront = 19;

        /// <summary>
        /// 按 options 当前 PreviewViewPreset 应用视角；若为 Custom 或应用失败，则退回 stored euler。
        /// </summary>
        internal static void ApplyGenerationView(Shape group, SphereArrayOptions options)
        {
            // A null group or null options does nothing at all, not even the fallback.
            if (group == null || options == null)
            {
                return;
            }

            // Custom 直接走最后一次持久化的 preview Euler
            if (options.PreviewViewIsCustom)
            {
                ApplyPlanarWithStoredEuler(group, options);
                return;
            }

            // The stored integer is cast straight to the renderer's enum. A value not handled
            // below makes TryApplyPresetView return false, which leads to the stored-Euler
            // fallback.
            var preset = (SphereArrayPreviewRenderer.ViewPreset)options.PreviewViewPreset;
            if (!TryApplyPresetView(group, preset, options))
            {
                ApplyPlanarWithStoredEuler(group, options);
            }
        }

        private static bool TryApplyPresetView(
            Shape group,
            SphereArrayPreviewRenderer.ViewPreset preset,
            SphereArrayOptions options)
        {
            // Euler presets take priority. If the mapping succeeds but applying it fails, false is
            // returned at once, and the standard-view switch is not tried.
            if (SphereArrayPreviewRenderer.TryMapEulerPreset(preset, out var id)
                && Shape3DEulerViewPresets.TryGet(id, out var def))
            {
                return Shape3DEulerViewPresets.TryApplyToShape(group, def);
            }

            switch (preset)
            {
                case SphereArrayPreviewRenderer.ViewPreset.Front:
                    // Each standard view first resets the group to the planar ball-and-stick
                    // scene. Its success flag alone decides whether the caller falls back.
                    ShapeThreeDFormatHelper.ApplyPlanarBallStickGroupScene(group);
                    return Shape3DRotationService.TryApplyStandardView(group, Shape3DStandardView.Front);

                case SphereArrayPreviewRenderer.ViewPreset.Left:
                    ShapeThreeDFormatHelper.ApplyPlanarBallStickGroupScene(group);
                    return Shape3DRotationService.TryApplyStandardView(group, Shape3DStandardView.Left);

                case SphereArrayPreviewRenderer.ViewPreset.Right:
                    ShapeThreeDFormatHelper.ApplyPlanarBallStickGroupScene(group);
                    return Shape3DRotationService.TryApplyStandardView(group, Shape3DStandardView.Right);

                case SphereArrayPreviewRenderer.ViewPreset.Top:
                    // Top builds its pose directly instead of going through Shape3DStandardView,
                    // with zero Y and Z rotation and zero perspective.
                    return TryApplyBallStickPose(group, CameraOrthographicFront, 90f, 0f, 0f, 0f);

                case SphereArrayPreviewRenderer.ViewPreset.Bottom:
                    ShapeThreeDFormatHelper.ApplyPlanarBallStickGroupScene(group);
                    return Shape3DRotationService.TryApplyStandardView(group, Shape3DStandardView.Bottom);

                case SphereArrayPreviewRenderer.ViewPreset.Back:
                    ShapeThreeDFormatHelper.ApplyPlanarBallStickGroupScene(group);
                    return Shape3DRotationService.TryApplyStandardView(group, Shape3DStandardView.Back);

                case SphereArrayPreviewRenderer.ViewPreset.Reset:
                    {
                        // Reset maps to the ObliqueTop1 Euler preset. If that preset is not
                        // defined, false triggers the stored-Euler fallback.
                        if (Shape3DEulerViewPresets.TryGet(Shape3DEulerViewPresetId.ObliqueTop1, out var oblique))
                        {
                            return Shape3DEulerViewPresets.TryApplyToShape(group, oblique);
                        }
                        return false;
                    }
            }
            return false;
        }

        private static void ApplyPlanarWithStoredEuler(Shape group, SphereArrayOptions options)
        {
            ShapeThreeDFormatHelper.ApplyPlanarBallStickGroupScene(group);
            ApplyStoredEuler(group, options);
        }

        private static void ApplyStoredEuler(Shape group, SphereArrayOptions options)
        {
            if (group == null || options == null)
            {
                return;
            }
            // The 3-D format is made visible before the rotations are written. An exception
            // abandons the remaining assignments, so earlier axes may already be changed. A
            // negative perspective is raised to 0, so -5 becomes 0.
            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(group);
                // Late binding through dynamic lets the ThreeD properties be set without
                // compile-time checks against the interop types.
                dynamic threeD = group.ThreeD;
                threeD.RotationX = (float)options.PreviewRotationX;
                threeD.RotationY = (float)options.PreviewRotationY;
                threeD.RotationZ = (float)options.PreviewRotationZ;
                threeD.Perspective = (float)Math.Max(0d, options.PreviewPerspective);
            }
            catch
            {
                // best-effort
            }
        }

        /// <summary>
        /// Steps run in order: scene, visibility, camera, perspective, 3-D orientation, and last,
        /// the 2-D Rotation is reset to 0. The result is true whenever no exception escapes, even
        /// if the camera or perspective helpers swallowed their own failures.
        /// </summary>
        private static bool TryApplyBallStickPose(Shape group, int camera, float rotationX, float rotationY, float rotationZ, float perspective)
        {
            if (group == null)
            {
                return false;
            }
            try
            {
                ShapeThreeDFormatHelper.ApplyPlanarBallStickGroupScene(group);
                Shape3DSelectionHelper.EnsureThreeDVisible(group);
                dynamic threeD = group.ThreeD;
                TrySetCamera(threeD, camera);
                TrySetPerspective(threeD, perspective);
                Shape3DLocalRotationHelper.ApplyThreeDOrientationOnly(group, rotationX, rotationY, rotationZ);
                group.Rotation = 0f;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void TrySetPerspective(dynamic threeD, float perspectiveDeg)
        {
            try
            {
                threeD.Perspective = perspectiveDeg;
            }
            catch
            {
            }
        }

        private static void TrySetCamera(dynamic threeD, int camera)
        {
            try
            {
                // The SetPresetCamera method is tried first, and the PresetCamera property is
                // assigned only if that throws. If both throw, the camera stays unchanged and no
                // error reaches the caller.
                threeD.SetPresetCamera(camera);
            }
            catch
            {
                try
                {
                    threeD.PresetCamera = camera;
                }
                catch
                {
                }
            }
        }
    }
}
