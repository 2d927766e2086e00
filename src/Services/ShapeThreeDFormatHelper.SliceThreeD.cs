/*
 * Gives PowerPoint shapes a flat, very thin pseudo-3D slab look. The recursive entry point walks
 * through groups and formats each non-group shape. The slice format passes straight to the ring
 * routine. That routine clamps the depth, clears the bevels, zeroes rotation and contour, sets the
 * material, camera, perspective and lighting, and finally calls TryEnsureLatheRingDepth. A
 * separate helper reports whether a shape is a block-arc autoshape.
 */
using System;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.Services
{
    /// <summary>
    /// 特殊形状的 <see cref="Microsoft.Office.Interop.PowerPoint.ThreeDFormat"/> 预设与深度（钻孔/曲面/扫描轮廓保留自建顶面等）。
    /// </summary>
    internal static partial class ShapeThreeDFormatHelper
    {
        /// <summary>
        /// True only for an autoshape whose AutoShapeType equals MsoAutoShapeBlockArc; a null shape
        /// or any COM exception gives false.
        /// </summary>
        private static bool TryIsBlockArcAutoShape(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            if (shape == null)
            {
                return false;
            }

            try
            {
                int t = (int)shape.Type;
                if (t != (int)Microsoft.Office.Core.MsoShapeType.msoAutoShape)
                {
                    return false;
                }

                return (int)shape.AutoShapeType == MsoAutoShapeBlockArc;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 扫描路径：伪三维默认极薄板（深度不低于 0.35pt）。
        /// </summary>
        internal static void ApplySweepProfileSliceThreeD(
            Microsoft.Office.Interop.PowerPoint.Shape shape,
            float depthPt)
        {
            ApplyLatheAnnulusRingThreeD(shape, depthPt);
        }

        internal static void ApplySweepProfileSliceThreeDRecursive(
            Microsoft.Office.Interop.PowerPoint.Shape shape,
            float depthPt)
        {
            if (shape == null)
            {
                return;
            }

            try
            {
                // A group is never formatted itself; each child is handled recursively. If reading
                // Type or iterating throws, the catch falls through and the shape is formatted as
                // a whole.
                if ((int)shape.Type == (int)Microsoft.Office.Core.MsoShapeType.msoGroup)
                {
                    foreach (object child in shape.GroupItems)
                    {
                        var ch = (Microsoft.Office.Interop.PowerPoint.Shape)child;
                        ApplySweepProfileSliceThreeDRecursive(ch, depthPt);
                    }

                    return;
                }
            }
            catch
            {
            }

            ApplySweepProfileSliceThreeD(shape, depthPt);
        }

        internal static void ApplyLatheAnnulusRingThreeD(
            Microsoft.Office.Interop.PowerPoint.Shape shape,
            float depthPt)
        {
            if (shape == null)
            {
                return;
            }

            // 伪三维块一律“极薄板”，而非 0：深度钳制为不低于 0.35pt。
            depthPt = Math.Max(0.35f, depthPt);

            try
            {
                EVNERIA.Services.Shape3D.Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                dynamic tf = shape.ThreeD;
                // -1 is msoTrue in the Office tri-state convention.
                tf.Visible = -1;

                // Called with both flag values so that no bevel setting is left behind.
                ClearBevel(tf, true);
                ClearBevel(tf, false);

                tf.Depth = depthPt;
                tf.RotationX = 0f;
                tf.RotationY = 0f;
                tf.RotationZ = 0f;

                TryZeroContour(tf);

                tf.PresetMaterial = 2;
                TrySetPresetCamera(tf, CameraOrthographicFront);

                TrySetPerspective(tf, 0f);
                TryPresetLighting(tf);
            }
            catch
            {
            }

            // Runs outside the try, so it still happens if a property set above threw. It gets the
            // clamped depth, so an input of 0.1 arrives as 0.35.
            TryEnsureLatheRingDepth(shape, depthPt);
        }
    }
}
