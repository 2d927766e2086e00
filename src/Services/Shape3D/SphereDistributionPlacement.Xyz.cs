/*
 * Positions PowerPoint shapes at points on a sphere around a slide center, and can turn each shape
 * so that one of its axes follows the outward direction from the center to the point.
 * PlaceOnSamplePoint feeds PlaceOnSphereSurface, which prepares the 3-D scene, pins the shape to
 * center plus offset, orients it through ApplyAxisOrientation and then sets its depth.
 * PlaceOnThreeDSamplePoint is the template-driven path: it sends groups and ball-stick assemblies
 * to a group routine and single shapes to a per-shape routine, and both rotate from a seed
 * direction to the sample normal. RestoreStackBounds puts saved position, size and bottom depth
 * back afterwards. Zero-length directions fall back to +Z throughout.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Shape3D.Mesh;

namespace EVNERIA.Services.Shape3D
{
    internal static class SphereDistributionPlacement
    {
        /// <summary>
        /// The anchor is locked before and again after the orientation and depth steps, so the
        /// shape ends pinned at centerX+localX, centerY+localY once both have run. For example,
        /// center (400,300) with local (50,-20,10) pins the shape at (450,280) and gives it depth
        /// 10.
        /// </summary>
        internal static void PlaceOnSphereSurface(
            Shape shape,
            float centerX,
            float centerY,
            float localX,
            float localY,
            float localZ,
            SphereDistributionAxis axis,
            bool autoRotate,
            float tangentSpinDeg = 0f,
            float? unitSizePt = null,
            bool ensureOneClickScene = false,
            MeshVector3? explicitNormal = null,
            bool lockSceneCenter = false)
        {
            if (shape == null)
            {
                return;
            }

            var anchorX = centerX + localX;
            var anchorY = centerY + localY;
            var depth = localZ;

            // A given unit size takes precedence. ensureOneClickScene and autoRotate only trigger
            // the size-derived scene when no unit size is passed.
            if (unitSizePt.HasValue)
            {
                ShapeThreeDFormatHelper.ApplyStitchUnitOneClickScene(shape, unitSizePt.Value);
            }
            else if (ensureOneClickScene || autoRotate)
            {
                EnsureDistributionOneClickScene(shape);
            }

            LockAnchor(shape, anchorX, anchorY, lockSceneCenter);

            if (autoRotate)
            {
                // An explicit normal wins. Otherwise the direction of the local offset from the
                // sphere center is used.
                ResolveNormal(localX, localY, localZ, explicitNormal, out var nx, out var ny, out var nz);
                ApplyAxisOrientation(shape, nx, ny, nz, axis, tangentSpinDeg, anchorX, anchorY, lockSceneCenter);
            }

            // Depth is the raw local Z with no scaling, so the sphere's Z offset maps directly to
            // absolute Z.
            Shape3DArrayPlacement.TrySetAbsoluteZ(shape, depth);
            LockAnchor(shape, anchorX, anchorY, lockSceneCenter);
        }

        /// <summary>
        /// 绑球三维：刺突绕 SolidShape 局部轴旋转（与 UI 绑定法线一致），非离散朝向表。
        /// </summary>
        internal static void PlaceOnThreeDSamplePoint(
            Shape shape,
            Shape orientationTemplate,
            float pivotX,
            float pivotY,
            MeshVector3 sample,
            SphereDistributionOptions options,
            SphereDistributionAxis radialAxis,
            SphereDistributionOrientationContext orientationContext)
        {
            if (shape == null || options == null)
            {
                return;
            }

            // Without a separate template, the shape serves as its own orientation and depth
            // reference.
            var orientRef = orientationTemplate ?? shape;
            var templateZ = ResolveTemplateBottomZ(orientationContext, orientRef);
            // With auto-rotate off, no rotation is applied. Groups get assembly preparation, other
            // shapes are only made 3-D visible, and both are moved to the template's bottom Z.
            if (!options.AutoRotate)
            {
                if (Shape3DSelectionHelper.TryIsGroupShape(shape))
                {
                    Shape3DGroupRotationHelper.PrepareAssemblyForThreeD(shape);
                }
                else
                {
                    Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                }
                Shape3DArrayPlacement.TrySetEffectiveAbsoluteZ(shape, templateZ);
                return;
            }

            // The normal comes only from the sample's position relative to the center; no explicit
            // normal is passed on this path.
            ResolveNormal(sample.X, sample.Y, sample.Z, null, out var nx, out var ny, out var nz);

            // Groups and ball-stick assemblies take the group routine, which resets leaf rotations
            // and rotates the root.
            if (Shape3DSelectionHelper.TryIsGroupShape(shape) || ShapeThreeDFormatHelper.TryIsBallStickAssembly(shape))
            {
                TryApplyGroupThreeDRadialOrient(shape, orientRef, orientationContext, templateZ, nx, ny, nz);
                return;
            }

            TryPlaceThreeDRadialOrient(shape, orientRef, orientationContext, templateZ, nx, ny, nz);
        }

        internal static void RestoreStackBounds(
            Shape shape,
            float left,
            float top,
            float width,
            float height,
            float? bottomZ = null)
        {
            if (shape == null)
            {
                return;
            }

            // Position is written outside the try, so a failed size write still leaves the shape
            // at the saved left and top. Size failures are swallowed, and the bottom Z is still
            // applied afterwards.
            shape.Left = left;
            shape.Top = top;
            try
            {
                shape.Width = width;
                shape.Height = height;
            }
            catch
            {
            }

            if (bottomZ.HasValue)
            {
                Shape3DArrayPlacement.TryForceAbsoluteBottomZRecursive(shape, bottomZ.Value);
            }
        }

        private static float ResolveTemplateBottomZ(SphereDistributionOrientationContext context, Shape orientTemplate)
        {
            // The context value is used only when above 0.01. A stored 0 or a negative value falls
            // back to reading the template's effective bottom Z.
            if (context != null && context.TemplateBottomZ > 0.01f)
            {
                return context.TemplateBottomZ;
            }

            return Shape3DArrayPlacement.ReadEffectiveBottomZ(orientTemplate);
        }

        internal static SphereDistributionAxis DetectThreeDRadialAxis(Shape template)
        {
            if (template == null)
            {
                return SphereDistributionAxis.Z;
            }

            if (Shape3DSelectionHelper.TryIsGroupShape(template))
            {
                return SphereDistributionAxis.Z;
            }

            if (Shape3DRodRotationHelper.IsLineFormatRod(template))
            {
                return SphereDistributionAxis.X;
            }

            // A rod is laid along X only when it is clearly wider than tall. Width 108.1 with
            // height 100 exceeds 108 and gives X; a 100×100 rod stays on Z. Sphere-like templates
            // are excluded even when rod-like.
            if (Shape3DRodRotationHelper.IsRodLike(template) && !ShouldPreserveSphereTemplate(template))
            {
                var longWide = template.Width > template.Height * 1.08f;
                if (longWide)
                {
                    return SphereDistributionAxis.X;
                }
            }

            return SphereDistributionAxis.Z;
        }

        /// <summary>
        /// 组合/球棍：PowerPoint 组合 shapeIdMatrix / lvl 只在组合根节点，叶子不可写。
        /// 分布约定：方位用 SeedTilt 锚定后的 group format pane；成员再继承组合 baseline（不写 lvl）。
        /// </summary>
        private static void TryApplyGroupThreeDRadialOrient(Shape group, Shape orientationBaseline, SphereDistributionOrientationContext orientationContext, float templateZ, float nx, float ny, float nz)
        {
            if (group == null) return;
            // When the baseline is a different shape, its 3-D format is copied onto the group.
            // When the group is its own baseline, it is prepared in place instead. In both cases
            // leaf rotations are reset before the root rotation is written.
            var baseline = orientationBaseline ?? group;
            if (!ReferenceEquals(baseline, group))
            {
                ShapeThreeDFormatHelper.TrySyncOneClickRodThreeDFromTemplate(baseline, group);
            }
            else
            {
                Shape3DGroupRotationHelper.PrepareAssemblyForThreeD(group);
            }

            Shape3DGroupRotationHelper.TryResetLeafThreeDRotations(group);
            TryApplyStackedFormatPaneRotation(group, orientationContext, templateZ, nx, ny, nz);
        }

        private static void TryApplyStackedFormatPaneRotation(Shape shape, SphereDistributionOrientationContext orientationContext, float templateZ, float targetNx, float targetNy, float targetNz)
        {
            if (shape == null) return;
            // The rotation turns the normalized seed direction onto the target normal at the
            // template depth. The helper's success flag is discarded, so a failed rotation leaves
            // the shape as synced.
            ResolveSeedNormal(orientationContext, out var sdx, out var sdy, out var sdz);
            _ = Shape3DLocalRotationHelper.TryApplyFormatPaneThreeDRotationFromDirectionInPlace(
                shape, sdx, sdy, sdz, targetNx, targetNy, targetNz, templateZ);
        }

        private static void ResolveSeedNormal(SphereDistributionOrientationContext context, out float seedNx, out float seedNy, out float seedNz)
        {
            // Defaults to +Z when the context is missing or its seed is near zero length.
            // Otherwise the seed is normalized, so (0,3,4) becomes (0,0.6,0.8).
            seedNx = 0f;
            seedNy = 0f;
            seedNz = 1f;
            if (context == null)
            {
                return;
            }

            var sl = (float)Math.Sqrt(context.SeedNx * context.SeedNx + context.SeedNy * context.SeedNy + context.SeedNz * context.SeedNz);
            if (sl < 0.0001f)
            {
                return;
            }

            seedNx = context.SeedNx / sl;
            seedNy = context.SeedNy / sl;
            seedNz = context.SeedNz / sl;
        }

        private static void TryPlaceThreeDRadialOrient(Shape shape, Shape orientationTemplate, SphereDistributionOrientationContext orientationContext, float templateZ, float nx, float ny, float nz)
        {
            if (shape == null)
            {
                return;
            }

            var orientRef = orientationTemplate ?? shape;
            // A separate template has its 3-D format copied onto the shape. A self-referencing
            // shape is only made visible.
            if (!ReferenceEquals(orientRef, shape))
            {
                ShapeThreeDFormatHelper.TrySyncOneClickRodThreeDFromTemplate(orientRef, shape);
            }
            else
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
            }

            // Depth is set before rotation so that the rotation step works at the template's
            // bottom Z.
            Shape3DArrayPlacement.TrySetEffectiveAbsoluteZ(shape, templateZ);
            TryApplyStackedFormatPaneRotation(shape, orientationContext, templateZ, nx, ny, nz);
        }

        private static bool ShouldUseRodLayout(Shape template)
        {
            if (template == null)
            {
                return false;
            }

            return Shape3DRodRotationHelper.IsLineFormatRod(template)
                || (Shape3DRodRotationHelper.IsRodLike(template) && !ShouldPreserveSphereTemplate(template));
        }

        internal static void PlaceOnSamplePoint(
            Shape shape,
            float centerX,
            float centerY,
            MeshVector3 sample,
            SphereDistributionOptions options,
            float tangentSpinDeg = 0f,
            float? unitSizePt = null,
            bool? ensureOneClickScene = null)
        {
            if (shape == null || options == null)
            {
                return;
            }

            // When the caller does not decide, the size-derived scene is ensured only for
            // auto-rotate without a unit size. No explicit normal or scene-center lock is passed,
            // so the visual-center anchor is used.
            var useScene = ensureOneClickScene ?? (options.AutoRotate && !unitSizePt.HasValue);
            PlaceOnSphereSurface(
                shape,
                centerX,
                centerY,
                sample.X,
                sample.Y,
                sample.Z,
                options.Axis,
                options.AutoRotate,
                tangentSpinDeg,
                unitSizePt,
                useScene);
        }

        internal static void PrepareTemplateForDistribution(Shape template)
        {
            EnsureDistributionOneClickScene(template);
        }

        private static void EnsureDistributionOneClickScene(Shape shape)
        {
            if (shape == null)
            {
                return;
            }

            // Sphere-like shapes keep their existing 3-D format and are only made visible, because
            // a new scene would overwrite their bevel.
            if (ShouldPreserveSphereTemplate(shape))
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                return;
            }

            try
            {
                // The scene size is the larger side with a floor of 12 pt: an 8×5 shape uses 12, a
                // 40×60 shape uses 60. Failures are swallowed, leaving the shape's format
                // unchanged.
                var span = Math.Max(12f, Math.Max(shape.Width, shape.Height));
                ShapeThreeDFormatHelper.ApplyStitchUnitOneClickScene(shape, span);
            }
            catch
            {
            }
        }

        private static bool ShouldPreserveSphereTemplate(Shape shape)
        {
            if (ShapeThreeDFormatHelper.TryIsSphereLike(shape))
            {
                return true;
            }

            var bevel = Shape3DArrayPlacement.TryReadSphereBevelRadius(shape);
            var span = Math.Max(shape.Width, shape.Height);
            // Besides the helper's sphere check, a bevel radius above 35% of the larger side
            // counts as sphere-like. With a 100 pt side, bevel 36 gives true and bevel 35 gives
            // false.
            return bevel > span * 0.35f;
        }

        private static void LockAnchor(Shape shape, float anchorX, float anchorY, bool sceneCenter)
        {
            // Scene-center locking pins the 3-D scene center at the anchor; otherwise the visual
            // center is pinned.
            if (sceneCenter)
            {
                Shape3DCenterAlignService.LockSlideSceneCenter(shape, anchorX, anchorY);
                return;
            }

            Shape3DVisualCenterHelper.LockSlideVisualCenter(shape, anchorX, anchorY);
        }

        private static void ResolveNormal(float localX, float localY, float localZ, MeshVector3? explicitNormal, out float nx, out float ny, out float nz)
        {
            if (explicitNormal.HasValue)
            {
                var n = explicitNormal.Value.Normalized();
                nx = n.X;
                ny = n.Y;
                nz = n.Z;
                return;
            }

            // Offsets shorter than 1e-5 have no usable direction and get +Z instead of a division
            // by near zero.
            var len = (float)Math.Sqrt(localX * localX + localY * localY + localZ * localZ);
            if (len < 1e-5f)
            {
                nx = 0f;
                ny = 0f;
                nz = 1f;
                return;
            }

            nx = localX / len;
            ny = localY / len;
            nz = localZ / len;
        }

        private static void ApplyAxisOrientation(
            Shape shape,
            float nx,
            float ny,
            float nz,
            SphereDistributionAxis axis,
            float tangentSpinDeg,
            float anchorX,
            float anchorY,
            bool lockSceneCenter)
        {
            // X uses the rod routine with no spin. Y uses the extrusion routine with the spin
            // shifted by 90°, so spin 30 becomes 120. Z and any other value use the extrusion
            // routine with the spin unchanged.
            switch (axis)
            {
                case SphereDistributionAxis.X:
                    Shape3DLocalRotationHelper.TryApplyOneClickRodDirection(shape, nx, ny, nz, anchorX, anchorY, lockSceneCenter);
                    break;

                case SphereDistributionAxis.Y:
                    Shape3DLocalRotationHelper.TryApplyOneClickExtrusionDirection(
                        shape, nx, ny, nz, tangentSpinDeg + 90f, anchorX, anchorY, lockSceneCenter);
                    break;

                default:
                    Shape3DLocalRotationHelper.TryApplyOneClickExtrusionDirection(
                        shape, nx, ny, nz, tangentSpinDeg, anchorX, anchorY, lockSceneCenter);
                    break;
            }
        }
    }
}
