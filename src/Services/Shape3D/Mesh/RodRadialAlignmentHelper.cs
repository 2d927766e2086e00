/*
 * Turns a rod-like 3D shape so its long axis follows a given world direction while it stays at its
 * current visual centre and Z. Also measures a template rod's half-length and half-diameter. The
 * sizes used for orienting come from the placement options when both are large enough; otherwise
 * they are measured from the target itself. The orientation work is done in place on the target.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Shape3D.Mesh;

namespace EVNERIA.Services.Shape3D.Mesh
{
    /// <summary>
    /// 스핀아웃·원자 배치에서 막대(긴 변) 방향을 접선과 맞춤.
    /// </summary>
    internal static class RodRadialAlignmentHelper
    {
        /// <summary>
        /// 대상을 템플릿(기본 스핀 weld 등)과 같은 긴 변으로 두고 방향만 <paramref name="worldDirection"/>에 맞춤.
        /// </summary>
        internal static Shape TryAlignLongAxis(
            Shape target,
            Shape template,
            MeshVector3 worldDirection,
            MeshPlacementOptions options)
        {
            // The same target is returned on every path. A null target, a near-zero direction or a
            // shape that is not rod-like leaves it untouched.
            if (target == null || worldDirection.Length() < 1e-5f)
                return target;

            if (!Shape3DRodRotationHelper.IsRodLike(target))
                return target;

            // Any exception while orienting is swallowed, and the target is returned as it stands.
            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(target);
                float cz = Shape3DArrayPlacement.ReadZ(target);
                // The options carry half-sizes, which are doubled to full length and diameter. If
                // either is below 0.35, both are re-measured from the target, passing false for
                // the flag that GetTemplateExtents defaults to true.
                float targetFullLength = Math.Max(0f, options != null ? options.TemplateHalfLengthPt : 0f) * 2f;
                float targetFullDiameter = Math.Max(0f, options != null ? options.TemplateRadiusPt : 0f) * 2f;
                if (targetFullLength < 0.35f || targetFullDiameter < 0.35f)
                    Shape3DRodRotationHelper.GetRodLengthAndDiameter(
                        target,
                        out targetFullLength,
                        out targetFullDiameter,
                        false);
                float cx, cy;
                Shape3DVisualCenterHelper.GetVisualCenter(target, out cx, out cy);
                // With no template, the target serves as its own source.
                Shape src = template ?? target;
                RodRadialPlacementHelper.TryOrientRodDuplicateAt(
                    target,
                    src,
                    cx,
                    cy,
                    cz,
                    worldDirection,
                    targetFullLength,
                    targetFullDiameter);
            }
            catch
            {
            }

            return target;
        }

        /// <summary>템플릿 길이/지름(로드·측정 치수 기준).</summary>
        internal static void GetTemplateExtents(
            Shape template,
            out float halfLengthPt,
            out float halfDiameterPt,
            bool enforceOneClickMinDiameter = true)
        {
            // The outputs start at zero, so a null template yields 0 for both half-length and
            // half-diameter.
            halfLengthPt = 0f;
            halfDiameterPt = 0f;
            if (template == null)
                return;
            float fullLen;
            float fullDia;
            Shape3DRodRotationHelper.GetRodLengthAndDiameter(
                template,
                out fullLen,
                out fullDia,
                enforceOneClickMinDiameter);
            // The measured full sizes are halved.
            halfLengthPt = fullLen * 0.5f;
            halfDiameterPt = fullDia * 0.5f;
        }
    }
}
