/*
 * Writes one bevel side of a late-bound 3D format object: ApplySlantBevelSide sets an angle bevel
 * with clamped sizes, and ClearBevel resets the type to none and the sizes to zero.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// 立体效果段：用 ThreeDFormat 设置顶部/底部倒角。
    /// 走 dynamic，COM IDispatch 后期绑定。
    /// </summary>
    internal static partial class ShapeThreeDFormatHelper
    {
        // 斜切倒角：宽度/高度至少 0.5pt
        private static void ApplySlantBevelSide(dynamic threeD, bool top, float insetPt, float heightPt)
        {
            const int Angle = 6; // MsoBevelType msoBevelAngle
            // Sizes below 0.5pt, including zero or negative ones, are raised to 0.5, so 0.2
            // becomes 0.5 and 3 stays 3.
            float inset = Math.Max(0.5f, insetPt);
            float height = Math.Max(0.5f, heightPt);
            // The flag picks either the BevelTop or the BevelBottom property set, and the other
            // side is left untouched.
            if (top)
            {
                threeD.BevelTopType = Angle;
                threeD.BevelTopInset = inset;
                threeD.BevelTopDepth = height;
            }
            else
            {
                threeD.BevelBottomType = Angle;
                threeD.BevelBottomInset = inset;
                threeD.BevelBottomDepth = height;
            }
        }

        private static void ClearBevel(dynamic threeD, bool top)
        {
            const int None = 1; // MsoBevelType msoBevelNone
            if (top)
            {
                threeD.BevelTopType = None;
                // Inset and depth are zeroed along with the type, so no earlier sizes stay on the
                // object.
                threeD.BevelTopInset = 0f;
                threeD.BevelTopDepth = 0f;
            }
            else
            {
                threeD.BevelBottomType = None;
                threeD.BevelBottomInset = 0f;
                threeD.BevelBottomDepth = 0f;
            }
        }
    }
}
