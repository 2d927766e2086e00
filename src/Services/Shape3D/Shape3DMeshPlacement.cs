/*
 * Positions a target PowerPoint shape, built from a template, on the surface of a reference body.
 * The reference is either a sphere descriptor with a local offset, or a general geometry with a
 * sampled point and normal. Both paths turn the local point into a world offset and add its X/Y to
 * the reference center to get the slide center. They then copy the reference's 3D scene, or the
 * template's 3D format when there is no source shape, and set scene Z relative to the reference.
 * Only after that do they lock the visual center. The geometry path can also push the point out
 * along the normal, restore the template's rotation, or turn the target toward the normal, locking
 * the center again after each rotation step.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 将多面体模板放置到 OneClick 参考体表面：球面径向 / 几何实例外法线。
    /// </summary>
    internal static class Shape3DMeshPlacement
    {
        /// <summary>
        /// Returns silently if any shape or the reference is null. localOffset is expressed in the
        /// reference's own axes and is rotated by the reference's angles before use.
        /// </summary>
        internal static void PlaceOnSphere(
            Microsoft.Office.Interop.PowerPoint.Shape template,
            Microsoft.Office.Interop.PowerPoint.Shape target,
            Mesh.OneClickSphereDescriptor reference,
            Mesh.MeshVector3 localOffset)
        {
            if (template == null || target == null || reference == null)
            {
                return;
            }

            // Example: reference center (100, 200) and world offset (10, -5, 30) give slide center
            // (110, 195), and 30 is passed on as the scene Z relative to the reference.
            Mesh.MeshVector3 worldOffset = TransformLocalOffset(reference, localOffset);
            float slideCenterX = reference.CenterX + worldOffset.X;
            float slideCenterY = reference.CenterY + worldOffset.Y;
            // With a source shape, both the 3D scene and the 2D rotation come from the reference,
            // because keepTemplateOrientation is false here.
            if (reference.SourceShape != null)
            {
                SyncReferenceSceneForPlacement(
                    template,
                    target,
                    reference.SourceShape,
                    keepTemplateOrientation: false);
            }
            else
            {
                Shape3DArrayPlacement.TryCopyThreeDFormat(template, target, 0f);
            }

            Shape3DArrayPlacement.TrySetSceneCenterZRelativeToReference(
                target,
                reference.SourceShape,
                worldOffset.Z);
            // 须在 ThreeD 替换「之后」再落槽位中心。
            LockSceneCenterSlide(target, slideCenterX, slideCenterY);
        }

        /// <summary>将形状的可视中心锁定到给定的幻灯片坐标（连续执行两次）。</summary>
        private static void LockSceneCenterSlide(
            Microsoft.Office.Interop.PowerPoint.Shape target,
            float slideCenterX,
            float slideCenterY)
        {
            // The same lock is applied twice in a row, so the second call starts from the position
            // the first one produced.
            Shape3DVisualCenterHelper.LockSlideVisualCenter(target, slideCenterX, slideCenterY);
            Shape3DVisualCenterHelper.LockSlideVisualCenter(target, slideCenterX, slideCenterY);
        }

        /// <summary>
        /// Returns the shape that ends up placed. This can be a different object when rod alignment
        /// returns one. On null input, target is returned untouched.
        /// </summary>
        internal static Microsoft.Office.Interop.PowerPoint.Shape PlaceOnGeometry(
            Microsoft.Office.Interop.PowerPoint.Shape template,
            Microsoft.Office.Interop.PowerPoint.Shape target,
            Mesh.ReferenceGeometryDescriptor geometry,
            Mesh.MeshDistributionSamplePoint sample,
            Mesh.MeshPlacementOptions options)
        {
            if (template == null || target == null || geometry == null || sample == null)
            {
                return target;
            }

            // The pose is refreshed before any transform, so the center and rotations used below
            // match the current source shape.
            geometry.RefreshPoseFromSource();

            Mesh.MeshVector3 local = sample.LocalPosition;
            Mesh.MeshVector3 localNormal = sample.LocalNormal;
            // A sample normal shorter than 1e-5 counts as missing and is replaced by the
            // geometry's normal at the same local point.
            if (localNormal.Length() < 1e-5f)
            {
                localNormal = geometry.GetNormal(local);
            }

            // The offset is applied in local space, before the transform, and only when both flags
            // are set.
            if (options.SurfaceOffset && options.IsSurfaceLike)
            {
                local = ApplySurfaceOffset(local, localNormal, options);
            }

            Mesh.MeshVector3 worldOffset = geometry.TransformLocal(local);
            // The normal goes through the same TransformLocal as the point and is then normalized,
            // so the yaw/pitch math gets a unit vector.
            Mesh.MeshVector3 worldNormal = geometry.TransformLocal(localNormal).Normalized();
            float slideCenterX = geometry.CenterX + worldOffset.X;
            float slideCenterY = geometry.CenterY + worldOffset.Y;

            bool keepTemplateOrientation = options.Alignment == Mesh.MeshTemplateAlignmentMode.KeepTemplate;
            float templateRotX = 0f;
            float templateRotY = 0f;
            float templateRotZ = 0f;
            float templateRotation = 0f;
            // Template angles are captured up front so they can be put back on the target after
            // the scene sync and center lock have overwritten its rotation.
            if (keepTemplateOrientation)
            {
                Shape3DArrayPlacement.TryReadThreeDRotation(template, out templateRotX, out templateRotY, out templateRotZ);
                templateRotation = template.Rotation;
            }

            if (geometry.SourceShape != null)
            {
                SyncReferenceSceneForPlacement(
                    template,
                    target,
                    geometry.SourceShape,
                    keepTemplateOrientation);
            }
            else if (options.Alignment == Mesh.MeshTemplateAlignmentMode.RodRadial && options.IsRodTemplate)
            {
                // For a rod in RodRadial mode with no source shape, the template's 3D format is
                // copied only when the helper asks for a rebuild. Otherwise the target keeps its
                // current format.
                if (Shape3DRodRotationHelper.ShouldRebuildAsOrientedLineRod(target))
                {
                    Shape3DArrayPlacement.TryCopyThreeDFormat(template, target, 0f);
                }
            }
            else
            {
                Shape3DArrayPlacement.TryCopyThreeDFormat(template, target, 0f);
            }

            Shape3DArrayPlacement.TrySetSceneCenterZRelativeToReference(
                target,
                geometry.SourceShape,
                worldOffset.Z);
            LockSceneCenterSlide(target, slideCenterX, slideCenterY);

            // For non-rod templates on a Sphere or Ellipsoid, the target keeps the orientation it
            // got from the scene sync. In every other case, the template's 3D and 2D rotations are
            // reapplied and the center is locked again.
            if (keepTemplateOrientation)
            {
                if (options.IsRodTemplate ||
                    geometry.Kind != Mesh.ReferenceGeometryKind.Sphere &&
                    geometry.Kind != Mesh.ReferenceGeometryKind.Ellipsoid)
                {
                    Shape3DArrayPlacement.TryApplyThreeDRotationOnly(target, templateRotX, templateRotY, templateRotZ);
                    try { target.Rotation = templateRotation; } catch { }
                    LockSceneCenterSlide(target, slideCenterX, slideCenterY);
                }
                return target;
            }

            // Alignment may return a new shape, so the final center lock goes on whatever shape
            // comes back.
            Microsoft.Office.Interop.PowerPoint.Shape aligned = ApplyAlignment(
                template, target, geometry, worldNormal, options);
            LockSceneCenterSlide(aligned, slideCenterX, slideCenterY);
            return aligned;
        }

        /// <summary>
        /// 将参考体形状的三维场景属性同步到目标形状；
        /// 不保留模板朝向时，同时沿用参考体的二维旋转角。
        /// </summary>
        private static void SyncReferenceSceneForPlacement(
            Microsoft.Office.Interop.PowerPoint.Shape template,
            Microsoft.Office.Interop.PowerPoint.Shape target,
            Microsoft.Office.Interop.PowerPoint.Shape referenceShape,
            bool keepTemplateOrientation)
        {
            if (referenceShape == null || target == null)
            {
                return;
            }

            // The reference's 3D scene is copied even when the template orientation is kept; only
            // the 2D rotation below depends on the flag.
            Shape3DArrayPlacement.TryCopyReferenceThreeDScene(referenceShape, target);

            if (keepTemplateOrientation)
            {
                return;
            }

            // A failure to set Rotation is swallowed, leaving the target's current 2D rotation.
            try { target.Rotation = referenceShape.Rotation; } catch { }
        }

        /// <summary>
        /// Moves the point along the normal by the resolved distance. Example: local (0, 0, 50),
        /// normal (0, 0, 1) and radius 8 give (0, 0, 58). Distances under 0.01 leave the point
        /// unchanged.
        /// </summary>
        private static Mesh.MeshVector3 ApplySurfaceOffset(
            Mesh.MeshVector3 local,
            Mesh.MeshVector3 normal,
            Mesh.MeshPlacementOptions options)
        {
            float offset = ResolveSurfaceOffsetDistance(options);
            if (offset < 0.01f)
            {
                return local;
            }
            return new Mesh.MeshVector3(
                local.X + normal.X * offset,
                local.Y + normal.Y * offset,
                local.Z + normal.Z * offset);
        }

        /// <summary>
        /// Rods in RodRadial mode are pushed out by half their length, and all other templates by
        /// their radius. Negative values clamp to 0.
        /// </summary>
        private static float ResolveSurfaceOffsetDistance(Mesh.MeshPlacementOptions options)
        {
            if (options.Alignment == Mesh.MeshTemplateAlignmentMode.RodRadial && options.IsRodTemplate)
            {
                return Math.Max(0f, options.TemplateHalfLengthPt);
            }

            return Math.Max(0f, options.TemplateRadiusPt);
        }

        private static Microsoft.Office.Interop.PowerPoint.Shape ApplyAlignment(
            Microsoft.Office.Interop.PowerPoint.Shape template,
            Microsoft.Office.Interop.PowerPoint.Shape target,
            Mesh.ReferenceGeometryDescriptor geometry,
            Mesh.MeshVector3 worldNormal,
            Mesh.MeshPlacementOptions options)
        {
            // Alignment modes other than FaceNormal and RodRadial leave the target's rotation as
            // it is.
            switch (options.Alignment)
            {
                case Mesh.MeshTemplateAlignmentMode.FaceNormal:
                    TryAlignFaceToNormal(target, geometry, worldNormal);
                    break;
                case Mesh.MeshTemplateAlignmentMode.RodRadial:
                    if (options.IsRodTemplate)
                    {
                        return Mesh.RodRadialAlignmentHelper.TryAlignLongAxis(
                            target,
                            template,
                            worldNormal,
                            options);
                    }
                    // In RodRadial mode, a non-rod template falls back to facing the normal.
                    TryAlignFaceToNormal(target, geometry, worldNormal);
                    break;
            }

            return target;
        }

        private static void TryAlignFaceToNormal(
            Microsoft.Office.Interop.PowerPoint.Shape target,
            Mesh.ReferenceGeometryDescriptor geometry,
            Mesh.MeshVector3 worldNormal)
        {
            try
            {
                dynamic td = target.ThreeD;
                // Does nothing when the shape has no ThreeD object or its 3D is not visible. Any
                // COM error in this block is ignored.
                if (td == null || (int)td.Visible == 0)
                {
                    return;
                }

                float nx = worldNormal.X;
                float ny = worldNormal.Y;
                float nz = worldNormal.Z;
                // Yaw is atan2(nx, nz) and pitch is -asin(ny), both in degrees. Example: normal
                // (1, 0, 0) gives yaw 90 and pitch 0, while (0, 1, 0) gives yaw 0 and pitch -90.
                float yaw = (float)(Math.Atan2(nx, nz) * 180.0 / Math.PI);
                // Clamping keeps asin within its domain when rounding pushes ny just past ±1;
                // otherwise it would return NaN.
                float pitch = (float)(-Math.Asin(Clamp(ny, -1f, 1f)) * 180.0 / Math.PI);

                // Adds 15% of the geometry's own rotation on top of the normal-derived angles.
                // Example: a geometry RotationY of 20 adds 3 degrees to the yaw.
                td.RotationX = pitch + geometry.RotationX * 0.15f;
                td.RotationY = yaw + geometry.RotationY * 0.15f;
            }
            catch
            {
            }
        }

        private static float Clamp(float v, float min, float max)
        {
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }

        private static Mesh.MeshVector3 TransformLocalOffset(
            Mesh.OneClickSphereDescriptor reference,
            Mesh.MeshVector3 local)
        {
            // Builds axes from the reference's three PowerPoint rotation angles, then rotates the
            // local offset by them into a world offset.
            Shape3DLocalAxisMath.TransformOffsetXYZ(
                Shape3DLocalAxisMath.FromPptAngles(
                    reference.RotationX,
                    reference.RotationY,
                    reference.RotationZ),
                local.X,
                local.Y,
                local.Z,
                out float x,
                out float y,
                out float z);
            return new Mesh.MeshVector3(x, y, z);
        }
    }
}
