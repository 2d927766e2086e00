/*
 * Creates or reorients rod shapes at sample points on a reference 3D model so that each rod's
 * length follows the surface normal. CreateFromSample resolves a normal and a half-length, finds
 * the rod's center in the model's local space, and maps the normal to world space. It then calls
 * CreateOrientedRodFromTemplate, which turns the center into absolute slide coordinates and builds
 * a line or capsule rod in the template's color. That method also copies the template's look and
 * sets the rod's direction, depth and visual center. TryOrientRodDuplicateAt instead passes an
 * existing duplicate on to RodRadialOrientationHelper.
 */
using Microsoft.Office.Interop.PowerPoint;
using System;
using System.Linq;
using System.Windows;

namespace EVNERIA.Services.Shape3D.Mesh
{
    internal static class RodRadialPlacementHelper
    {
        /// <summary>一键3D：采样点 + 模型表面法线，长度沿法线外伸。</summary>
        internal static Shape CreateFromSample(
            Slide slide,
            Shape template,
            ReferenceGeometryDescriptor geometry,
            MeshDistributionSamplePoint sample,
            MeshPlacementOptions options)
        {
            // A missing input, or a normal or length that cannot be resolved, returns null instead
            // of a shape.
            if (template == null || geometry == null || sample == null || options == null)
                return null;

            if (!TryResolveRodGeometry(template, geometry, sample, options, out var normal, out float halfLen))
                return null;

            // With surface offset on for a surface-like model, the rod's inner end sits on the
            // surface; otherwise its middle sits on the sample point.
            ResolveRodEndpoints(
                sample.LocalPosition,
                normal,
                halfLen,
                options.SurfaceOffset && options.IsSurfaceLike,
                out _,
                out var outerLocal,
                out var centerLocal);

            // The local normal is transformed to world space and then renormalized, in case the
            // transform changes its length.
            var worldDir = geometry.TransformLocal(normal);
            var worldNormal = worldDir.Normalized();

            return CreateOrientedRodFromTemplate(slide, template, geometry, worldNormal, centerLocal, halfLen);
        }

        /// <summary>
        /// 按模板创建长条，长度沿表面法线方向。
        /// </summary>
        internal static Shape CreateOrientedRodFromTemplate(
            Slide slide,
            Shape template,
            ReferenceGeometryDescriptor geometry,
            MeshVector3 worldNormal,
            MeshVector3 centerLocal,
            float halfLen)
        {
            // A half-length under 0.01 pt or a near-zero normal returns null.
            if (slide == null || template == null || geometry == null || halfLen < 0.01f || worldNormal.Length() < 1e-5f)
                return null;

            float outLen = worldNormal.Length();
            float nx = worldNormal.X / outLen;
            float ny = worldNormal.Y / outLen;
            float nz = worldNormal.Z / outLen;

            // TransformLocal's result is treated as an offset from the reference's center and
            // added to CenterX, CenterY and CenterZ to get absolute slide coordinates.
            var centerWorld = geometry.TransformLocal(centerLocal);
            float absCx = geometry.CenterX + centerWorld.X;
            float absCy = geometry.CenterY + centerWorld.Y;
            float absCz = geometry.CenterZ + centerWorld.Z;

            Shape3DRodRotationHelper.GetRodLengthAndDiameter(template, out float templateLen, out float templateDia, false);
            // The drawn length is the full rod (twice halfLen) but never shorter than the
            // template; for example, halfLen 8 with a 20 pt template draws 20 pt.
            float drawLen = Math.Max(templateLen, halfLen * 2f);
            // The fill color is preferred. A fill reading of 0, which is also pure black, falls
            // back to the line color.
            int rgb = ShapeThreeDFormatHelper.TryReadFillRgb(template);
            if (rgb == 0)
                rgb = ShapeThreeDFormatHelper.TryReadLineRgb(template);

            Shape sh;
            // Line-format templates produce line rods; all others get a capsule rod built for mesh
            // distribution.
            if (Shape3DRodRotationHelper.IsLineFormatRod(template))
                sh = ShapeThreeDFormatHelper.CreateOrientedLineRod(slide, nx, ny, nz, absCx, absCy, absCz, drawLen, templateDia, rgb);
            else
                sh = ShapeThreeDFormatHelper.CreateOrientedCapsuleRod(slide, nx, ny, nz, absCx, absCy, absCz, drawLen, templateDia, rgb, forMeshDistribution: true);

            if (sh == null)
                return null;

            ShapeThreeDFormatHelper.TryCopyRodVisualFromTemplate(template, sh);
            // The direction is applied without locking the scene center. The depth is then set
            // relative to the source shape, and the slide visual center is locked at the absolute
            // X and Y.
            Shape3DLocalRotationHelper.TryApplyOneClickRodDirection(sh, nx, ny, nz, absCx, absCy, lockSceneCenter: false);
            Shape3DArrayPlacement.TrySetSceneCenterZRelativeToReference(sh, geometry.SourceShape, centerWorld.Z);
            Shape3DVisualCenterHelper.LockSlideVisualCenter(sh, absCx, absCy);
            Shape3DVisualCenterHelper.LockSlideVisualCenter(sh, absCx, absCy);
            return sh;
        }

        /// <summary>
        /// Apart from its null checks, this method leaves all validation and sizing to
        /// TryAlignDuplicateToWorldNormal.
        /// </summary>
        internal static bool TryOrientRodDuplicateAt(
            Shape dup,
            Shape template,
            float centerX,
            float centerY,
            float centerZ,
            MeshVector3 worldNormal,
            float lengthPt,
            float diameterPt)
        {
            if (dup == null || template == null)
                return false;
            return RodRadialOrientationHelper.TryAlignDuplicateToWorldNormal(
                dup, template, centerX, centerY, centerZ, worldNormal, lengthPt, diameterPt);
        }

        /// <summary>
        /// Prefers the sample's own normal and falls back to the geometry's normal at the sample
        /// position when the sample's normal is near zero. The half-length comes from the options,
        /// or, when that value is under 0.01 pt, from half the template's measured length; for
        /// example, a 40 pt template gives 20. It succeeds only if both values end up usable.
        /// </summary>
        private static bool TryResolveRodGeometry(
            Shape template,
            ReferenceGeometryDescriptor geometry,
            MeshDistributionSamplePoint sample,
            MeshPlacementOptions options,
            out MeshVector3 normal,
            out float halfLen)
        {
            normal = sample.LocalNormal;
            halfLen = 0f;
            if (sample == null || options == null || geometry == null)
                return false;
            if (normal.Length() < 1e-5f)
                normal = geometry.GetNormal(sample.LocalPosition);

            halfLen = Math.Max(0f, options.TemplateHalfLengthPt);
            if (halfLen < 0.01f)
            {
                Shape3DRodRotationHelper.GetRodLengthAndDiameter(template, out float lenPt, out _, false);
                halfLen = lenPt * 0.5f;
            }
            return halfLen >= 0.01f && normal.Length() >= 1e-5f;
        }

        /// <summary>
        /// Computes the rod's inner end, outer end and center along the normal from a surface
        /// point. With surfaceOffset, the rod starts at the surface and extends 2*halfLen outward,
        /// so its center is halfLen out; for example, surface (0,0,0), normal (0,0,1) and halfLen 5
        /// give inner (0,0,0), center (0,0,5) and outer (0,0,10). Without it, the surface point is
        /// the center and the two ends lie halfLen to either side.
        /// </summary>
        private static void ResolveRodEndpoints(
            MeshVector3 surface,
            MeshVector3 normal,
            float halfLen,
            bool surfaceOffset,
            out MeshVector3 innerLocal,
            out MeshVector3 outerLocal,
            out MeshVector3 centerLocal)
        {
            if (surfaceOffset)
            {
                centerLocal = new MeshVector3(
                    surface.X + normal.X * halfLen,
                    surface.Y + normal.Y * halfLen,
                    surface.Z + normal.Z * halfLen);
                innerLocal = surface;
                outerLocal = new MeshVector3(
                    surface.X + normal.X * halfLen * 2f,
                    surface.Y + normal.Y * halfLen * 2f,
                    surface.Z + normal.Z * halfLen * 2f);
                return;
            }

            centerLocal = surface;
            innerLocal = new MeshVector3(
                surface.X - normal.X * halfLen,
                surface.Y - normal.Y * halfLen,
                surface.Z - normal.Z * halfLen);
            outerLocal = new MeshVector3(
                surface.X + normal.X * halfLen,
                surface.Y + normal.Y * halfLen,
                surface.Z + normal.Z * halfLen);
        }
    }
}
