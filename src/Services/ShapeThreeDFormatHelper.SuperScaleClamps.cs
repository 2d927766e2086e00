/*
 * Scales a shape's 3D bevel depths, insets and contour width by a factor, and clamps shape size
 * and Z position to fixed limits.
 */
using System;

namespace EVNERIA.Services
{
    /// <summary>
    /// FormatShapes 三维效果尺寸变换（超标系数）
    /// </summary>
    internal static partial class ShapeThreeDFormatHelper
    {
        private static void ScaleBevelInPlace(dynamic threeD, float factor)
        {
            // A failure on any property abandons the remaining writes, but values already written
            // stay scaled.
            try
            {
                threeD.BevelTopDepth = Math.Max(0f, (float)threeD.BevelTopDepth * factor);
                threeD.BevelBottomDepth = Math.Max(0f, (float)threeD.BevelBottomDepth * factor);
                threeD.BevelTopInset = Math.Max(0f, (float)threeD.BevelTopInset * factor);
                threeD.BevelBottomInset = Math.Max(0f, (float)threeD.BevelBottomInset * factor);
                TryWriteContourWidth(threeD, Math.Max(0f, TryReadContourWidth(threeD) * factor));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Keeps size between 0.75 pt and SuperScaleMaxShapePt, so 0.2 becomes 0.75.
        /// </summary>
        internal static float ClampSuperScaleShapeSize(float sizePt) =>
            Math.Max(0.75f, Math.Min(SuperScaleMaxShapePt, sizePt));

        /// <summary>
        /// Symmetric range around zero.
        /// </summary>
        internal static float ClampSuperScaleZ(float zPt) =>
            Math.Max(-SuperScaleMaxZPt, Math.Min(SuperScaleMaxZPt, zPt));
    }
}
