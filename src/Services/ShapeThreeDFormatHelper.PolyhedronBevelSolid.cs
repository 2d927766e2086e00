/*
 * Decides whether PowerPoint shapes count as spheres by reading their properties late-bound, and
 * gives polyhedron solids a fixed 3-D look. TryIsBallStickSphereLeaf accepts anything
 * TryIsOneClickSphereLeaf accepts, plus any oval auto shape. ApplyPolyhedronBevelSolidThreeD sets
 * a front orthographic view, zero perspective, lighting and a plastic material, then clears every
 * rotation.
 */
using System;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.Services
{
    internal static partial class ShapeThreeDFormatHelper
    {
        /// <summary>一键球体，或任意椭圆自动形状。</summary>
        internal static bool TryIsBallStickSphereLeaf(Shape shape)
        {
            if (TryIsOneClickSphereLeaf(shape))
                return true;
            try
            {
                dynamic s = shape;
                // The values are cast to int so the enums can be compared through dynamic. A shape
                // that lacks these properties throws, and the catch turns that into false.
                if ((int)s.Type != (int)MsoShapeType.msoAutoShape)
                    return false;
                if ((int)s.AutoShapeType != (int)MsoAutoShapeType.msoShapeOval)
                    return false;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 椭圆自动形状，三维可见、深度小于 1 且斜角深度大于 0.35 时视为一键球体。
        /// </summary>
        internal static bool TryIsOneClickSphereLeaf(Shape shape)
        {
            try
            {
                dynamic s = shape;
                if ((int)s.Type != (int)MsoShapeType.msoAutoShape)
                    return false;
                if ((int)s.AutoShapeType != (int)MsoAutoShapeType.msoShapeOval)
                    return false;
                dynamic t = s.ThreeD;
                if ((int)t.Visible == 0)
                    return false;
                // For example, Depth 0.5 with BevelTopDepth 0.4 passes because 0.4 > 0.35. Depth 1
                // fails whatever the bevel.
                return (float)t.Depth < 1.0f &&
                    Math.Max((float)t.BevelTopDepth, (float)t.BevelBottomDepth) > 0.35f;
            }
            catch
            {
                return false;
            }
        }

        internal static void ApplyPolyhedronBevelSolidThreeD(Shape shape)
        {
            if (shape == null)
                return;
            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                dynamic fmt = shape.ThreeD;
                fmt.Visible = MsoTriState.msoTrue;
                ShapeThreeDFormatHelper.TrySetPresetCamera(fmt, CameraOrthographicFront);
                ShapeThreeDFormatHelper.TrySetPerspective(fmt, 0f);
                ShapeThreeDFormatHelper.TryPresetLighting(fmt);
                fmt.PresetMaterial = MsoPresetMaterial.msoMaterialPlastic;
                ShapeThreeDFormatHelper.ResetThreeDRotations(fmt);
                // The flat rotation is cleared as well as the 3-D rotations, so the solid faces
                // the front camera square.
                shape.Rotation = 0f;
            }
            catch { }
        }

        internal static void ApplyOctahedronSlantBevel(Shape shape, float sidePt)
        {
            // Both values scale with the side length; for example, sidePt 20 passes 10 and 16.4.
            ApplyDualSlantBevel(shape, sidePt * 0.50f, sidePt * 0.82f);
        }
    }
}
