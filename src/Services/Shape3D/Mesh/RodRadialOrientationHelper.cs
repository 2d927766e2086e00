/*
 * Turns a rod-shaped PowerPoint shape so that its length runs along a given normal, for placement
 * on a 3D sphere or for duplicates aligned to world normals. Both entry points normalize the
 * normal and place the shape at a slide center and depth. Unless the rod uses line format, they
 * lay out a flat projection of it, and then they pass the direction to the local rotation helper
 * for the 3D orientation. In each path the flat layout is written first and the 3D direction last.
 */
using Microsoft.Office.Interop.PowerPoint;
using System;
using System.Linq;
using System.Windows;

namespace EVNERIA.Services.Shape3D.Mesh
{
    /// <summary>
    /// 一键3D：沿 3D 球采样点法线（规范化）布置长条，长度沿法线。
    /// </summary>
    internal static class RodRadialOrientationHelper
    {
        /// <summary>
        /// 3D 球采样布置：沿球心→球面法线的径向伸出。
        /// </summary>
        internal static bool TryAlignThreeDSphereSample(
            Shape shape,
            Shape orientationTemplate,
            float centerX,
            float centerY,
            float centerZ,
            MeshVector3 outwardNormal,
            bool preserveSphereGeometry)
        {
            // Rejects a missing shape, or a normal shorter than 1e-5, before the code below
            // divides by the normal's length.
            if (shape == null || outwardNormal.Length() < 1e-5f)
                return false;

            // With no separate template, the shape serves as its own template and the sync step is
            // skipped.
            var template = orientationTemplate ?? shape;
            float outLen = outwardNormal.Length();
            float nx = outwardNormal.X / outLen;
            float ny = outwardNormal.Y / outLen;
            float nz = outwardNormal.Z / outLen;

            if (template != shape)
                ShapeThreeDFormatHelper.TrySyncOneClickRodThreeDFromTemplate(template, shape);

            // In sphere-preserving mode the rod sizing is skipped, and the normal is applied as an
            // extrusion direction.
            if (preserveSphereGeometry)
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                Shape3DArrayPlacement.TrySetAbsoluteZ(shape, centerZ);
                Shape3DCenterAlignService.LockSlideSceneCenter(shape, centerX, centerY);
                return Shape3DLocalRotationHelper.TryApplyOneClickExtrusionDirection(
                    shape, nx, ny, nz, 0f, centerX, centerY, lockSceneCenter: true);
            }

            Shape3DSelectionHelper.EnsureThreeDVisible(shape);
            Shape3DArrayPlacement.TrySetAbsoluteZ(shape, centerZ);
            Shape3DCenterAlignService.LockSlideSceneCenter(shape, centerX, centerY);
            // Length and diameter are read from the template, so the rod is sized like its source.
            Shape3DRodRotationHelper.GetRodLengthAndDiameter(template, out float lenPt, out float diaPt, false);

            if (Shape3DRodRotationHelper.IsLineFormatRod(shape))
                Shape3DRodRotationHelper.TryNormalizeLineRodLayout(shape, centerX, centerY);
            else
                TryLayoutRodPlanarProjection(shape, centerX, centerY, nx, ny, nz, lenPt, diaPt);

            ShapeThreeDFormatHelper.TryEnsureOneClickPlanarRodScene(template, shape, lenPt, diaPt);

            // The scene center is locked here, whereas TryAlignDuplicateToWorldNormal passes false
            // and sets the depth afterwards.
            return Shape3DLocalRotationHelper.TryApplyOneClickRodDirection(
                shape, nx, ny, nz, centerX, centerY, lockSceneCenter: true);
        }

        /// <summary>一键3D：把克隆体长轴对准世界法线方向。</summary>
        internal static bool TryAlignDuplicateToWorldNormal(
            Shape duplicate,
            Shape template,
            float centerX,
            float centerY,
            float centerZ,
            MeshVector3 worldNormal,
            float lengthPt,
            float diameterPt)
        {
            // Lengths under 0.35 pt are rejected; 0.35 pt is also the shortest drawn length in
            // TryLayoutRodPlanarProjection.
            if (duplicate == null || template == null || worldNormal.Length() < 1e-5f || lengthPt < 0.35f)
                return false;

            float outLen = worldNormal.Length();
            float nx = worldNormal.X / outLen;
            float ny = worldNormal.Y / outLen;
            float nz = worldNormal.Z / outLen;

            Shape3DRodRotationHelper.GetRodLengthAndDiameter(template, out float templateLen, out float templateDia, false);
            // Requested sizes are raised to at least the template's, so a duplicate never comes
            // out smaller than its source; for example, asking for 10 pt with a 24 pt template
            // gives 24 pt.
            lengthPt = Math.Max(lengthPt, templateLen);
            diameterPt = Math.Max(diameterPt, templateDia);

            if (Shape3DRodRotationHelper.IsLineFormatRod(duplicate))
                Shape3DRodRotationHelper.TryNormalizeLineRodLayout(duplicate, centerX, centerY);
            else
                TryLayoutRodPlanarProjection(duplicate, centerX, centerY, nx, ny, nz, lengthPt, diameterPt);

            ShapeThreeDFormatHelper.TryEnsureOneClickPlanarRodScene(template, duplicate, lengthPt, diameterPt);

            bool ok = Shape3DLocalRotationHelper.TryApplyOneClickRodDirection(
                duplicate, nx, ny, nz, centerX, centerY, lockSceneCenter: false);
            // Depth is set after the direction is applied, and the method returns the result of
            // the rotation step.
            Shape3DArrayPlacement.TrySetAbsoluteZ(duplicate, centerZ);
            return ok;
        }

        /// <summary>长条矩形按方向在幻灯片平面上的投影布置。</summary>
        private static void TryLayoutRodPlanarProjection(
            Shape shape,
            float centerX,
            float centerY,
            float dirX,
            float dirY,
            float dirZ,
            float lengthPt,
            float diameterPt)
        {
            if (shape == null || lengthPt < 0.35f)
                return;

            float diaPt = Math.Max(diameterPt, 1.2f);
            float planarLen = (float)Math.Sqrt(dirX * dirX + dirY * dirY);
            if (planarLen > 1e-4f)
            {
                // The projected length is kept at 0.35 pt or more, so a steep direction that is
                // not fully perpendicular still gives a visible bar.
                float drawLen = Math.Max(0.35f, lengthPt * planarLen);
                float imgAngle = (float)(Math.Atan2(dirY, dirX) * 180.0 / Math.PI);
                shape.Width = drawLen;
                shape.Height = diaPt;
                shape.Left = centerX - drawLen * 0.5f;
                shape.Top = centerY - diaPt * 0.5f;
                shape.Rotation = imgAngle;
                return;
            }

            // 法线几乎垂直于幻灯片：细条沿屏幕水平近似
            shape.Width = lengthPt;
            shape.Height = diaPt;
            shape.Left = centerX - lengthPt * 0.5f;
            shape.Top = centerY - diaPt * 0.5f;
            shape.Rotation = 0f;
        }
    }
}
