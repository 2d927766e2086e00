/*
 * Wraps PowerPoint COM shape calls so that failures become fallback results (0, -1, false or null)
 * or silent no-ops instead of exceptions. The helpers read and apply line colour and weight, turn
 * a thin rotated autoshape into a centerline segment with a thickness, delete or select a shape,
 * walk a shape to a target z-order position, and add a rotated rounded-rectangle rod. Several
 * calls go through dynamic, so members are resolved at run time against the COM object. The
 * helpers keep no shared state and can be called in any order.
 */
using System;
using PowerPointShape = Microsoft.Office.Interop.PowerPoint.Shape;
using PowerPointSlide = Microsoft.Office.Interop.PowerPoint.Slide;

namespace EVNERIA.Services
{
    /// <summary>形状三维格式相关的辅助方法。</summary>
    internal static partial class ShapeThreeDFormatHelper
    {
        /// <summary>读取形状线条的 OLE 颜色，失败时返回 0。</summary>
        internal static int TryReadLineRgb(PowerPointShape shape)
        {
            try
            {
                // Any COM failure returns 0, which is also the OLE value for black, so callers see
                // black and failure alike.
                return (int)((dynamic)shape).Line.ForeColor.RGB;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>线条可见时同时读取线色与粗细；有颜色或粗细时返回 true。</summary>
        internal static bool TryReadVisibleLineStyle(PowerPointShape shape, out int oleRgb, out float weightPt)
        {
            oleRgb = 0;
            weightPt = 0f;
            if (shape == null)
            {
                return false;
            }

            try
            {
                dynamic comShape = shape;
                // Line.Visible is a tri-state value where 0 means hidden; a hidden line returns
                // false with both outputs still zero.
                if ((int)comShape.Line.Visible == 0)
                {
                    return false;
                }

                oleRgb = (int)comShape.Line.ForeColor.RGB;
                weightPt = Math.Max(0f, (float)comShape.Line.Weight);
                // A black line of weight 0 returns false, while a black 1 pt line returns true
                // because of its weight.
                return oleRgb != 0 || weightPt > 0.01f;
            }
            catch
            {
                return false;
            }
        }

        private static void TryApplyLineRgb(PowerPointShape line, int rgb)
        {
            // An rgb of 0 is treated as no colour, so a black colour is never written here.
            if (line == null || rgb == 0)
            {
                return;
            }

            try
            {
                dynamic comLine = line;
                comLine.Line.ForeColor.RGB = rgb;
            }
            catch
            {
            }
        }

        /// <summary>
        /// 读取细长形状的中心线（按旋转角度计算）。成功时返回两端点坐标（pt）与厚度（短边，pt）。
        /// 只有短边与长边之比不大于 0.35 的形状才视为线条。
        /// </summary>
        internal static bool TryGetAutoShapeCenterline(
            PowerPointShape shape,
            out float x1,
            out float y1,
            out float x2,
            out float y2,
            out float thickness)
        {
            x1 = y1 = x2 = y2 = 0f;
            thickness = 1.5f;
            // On a degenerate size, thickness keeps its default of 1.5 and the method returns
            // false.
            if (shape == null || shape.Width <= 0.01f || shape.Height <= 0.01f)
            {
                return false;
            }

            float w = shape.Width;
            float h = shape.Height;
            float length = Math.Max(w, h);
            float narrow = Math.Min(w, h);

            // A 100 × 30 shape has a ratio of 0.3 and counts as a line; a 100 × 40 shape has a
            // ratio of 0.4 and is rejected.
            if (narrow / length > 0.35f)
            {
                return false;
            }

            thickness = narrow;

            float half = length * 0.5f;
            // The center is taken from the unrotated box, and Rotation turns the shape about that
            // center.
            float cx = shape.Left + w * 0.5f;
            float cy = shape.Top + h * 0.5f;
            double angleRad = shape.Rotation * Math.PI / 180.0;
            // A shape taller than wide has its long axis vertical, so 90° is added to the
            // rotation.
            double axisAngle = w >= h ? angleRad : angleRad + Math.PI / 2.0;

            // For example, Left 0, Top 0, 100 × 10 and rotation 0 give cx 50, cy 5 and half 50, so
            // the ends are (0, 5) and (100, 5) with thickness 10.
            x1 = (float)(cx - half * Math.Cos(axisAngle));
            y1 = (float)(cy - half * Math.Sin(axisAngle));
            x2 = (float)(cx + half * Math.Cos(axisAngle));
            y2 = (float)(cy + half * Math.Sin(axisAngle));
            // The endpoints are set even when the half length is under 0.35 pt and the result is
            // false.
            return half >= 0.35f;
        }

        internal static void TryDeleteShape(PowerPointShape shape)
        {
            try
            {
                shape.Delete();
            }
            catch
            {
            }
        }

        /// <summary>读取形状在 ZOrder 中的位置（1 为最背面）。</summary>
        internal static int TryReadZOrderPosition(PowerPointShape shape)
        {
            try
            {
                return shape.ZOrderPosition;
            }
            catch
            {
                // -1 marks a failed read; TryMatchZOrder ignores any target of 0 or below.
                return -1;
            }
        }

        /// <summary>将形状逐步前移或后移，直至其 ZOrder 序号等于目标序号。</summary>
        internal static void TryMatchZOrder(PowerPointShape shape, int zOrderPosition)
        {
            if (shape == null || zOrderPosition <= 0)
            {
                return;
            }

            try
            {
                dynamic comShape = shape;
                // Each call moves the shape one step, so the loops walk it to the target; a target
                // above the shape count stops once the shape no longer moves.
                while (shape.ZOrderPosition > zOrderPosition)
                {
                    comShape.ZOrder(3); // MsoZOrderCmd.msoSendBackward
                }

                while (shape.ZOrderPosition < zOrderPosition)
                {
                    // The position is recorded so that a step which leaves it unchanged ends the
                    // loop.
                    int before = shape.ZOrderPosition;
                    comShape.ZOrder(2); // MsoZOrderCmd.msoBringForward
                    if (shape.ZOrderPosition == before)
                    {
                        break;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>选中形状，失败时忽略。</summary>
        internal static void TrySelectShape(PowerPointShape shape)
        {
            try
            {
                if (shape != null)
                {
                    ((dynamic)shape).Select();
                }
            }
            catch
            {
            }
        }

        private static PowerPointShape TryAddCapsuleRod(
            PowerPointSlide slide,
            float cx,
            float cy,
            float length,
            float diameter,
            float angleDeg)
        {
            // Left and top center the unrotated rectangle on (cx, cy) with its length horizontal,
            // so rotating it about its center keeps that center.
            float left = cx - length * 0.5f;
            float top = cy - diameter * 0.5f;
            try
            {
                dynamic comSlide = slide;
                PowerPointShape s = (PowerPointShape)comSlide.Shapes.AddShape(
                    5, // MsoAutoShapeType.msoShapeRoundedRectangle
                    left,
                    top,
                    length,
                    diameter);
                TrySetFullRoundCapsule(s);
                // Rotation is applied after the rounding step, on the already sized shape.
                s.Rotation = angleDeg;
                return s;
            }
            catch
            {
                return null;
            }
        }
    }
}
