/*
 * Enlarges a sphere-like shape by a factor above 0.01 and at most 50 while keeping its center.
 * There are two ways to do it. The proportional way scales size, depth and bevel, then rebuilds Z
 * from the old gap between Z and the top bevel. The geometry way resets depth and rebuilds the
 * bevel as half the new side. Each captures a 3D format snapshot before the change and reapplies
 * its view afterwards. Any exception returns false.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.Services
{
    internal static partial class ShapeThreeDFormatHelper
    {
        /// <summary>
        /// 球体「超大」：按比例缩放尺寸、Depth、Bevel 与 Z，保持画布中心，
        /// 最后回灌缩放前捕获的视图快照。
        /// </summary>
        internal static bool TrySuperScaleSphereProportional(Shape shape, float factor)
        {
            // Rejects a null shape or a factor outside (0.01, 50] before any snapshot is taken or
            // anything is changed.
            if ((object)shape == null || factor <= 0.01f || factor > 50f) return false;
            EVNERIA.Services.Shape3D.Shape3DFormatSnapshot pre =
                EVNERIA.Services.Shape3D.Shape3DFormatSnapshot.TryCapture(shape);
            try
            {
                dynamic td = shape.ThreeD;
                float oldZ = (float)td.Z;
                // Floored at 0.75, the same floor as the new bevel, so both sides of the Z formula
                // measure the same thing.
                float oldBevelTop = Math.Max(0.75f, (float)td.BevelTopDepth);
                float oldShapeSide = Math.Max(shape.Width, shape.Height);

                float oldLeft = shape.Left;
                float oldTop = shape.Top;
                float oldW = shape.Width;
                float oldH = shape.Height;
                // The center is taken before resizing. For example, a 100x60 shape at (0,0) with
                // factor 2 has center (50,30), a 200 side, and ends at Left -50, Top -70.
                float oldCx = oldLeft + oldW * 0.5f;
                float oldCy = oldTop + oldH * 0.5f;

                float newSide = ClampSuperScaleShapeSize(oldShapeSide * factor);

                TrySetSquareSize(shape, newSide);
                shape.Left = oldCx - newSide * 0.5f;
                shape.Top = oldCy - newSide * 0.5f;

                td.Depth = Math.Max(0f, (float)td.Depth * factor);

                ScaleBevelInPlace(td, factor);

                // Clamping runs before the bevel is re-read, so Z is built from the clamped bevel.
                TryClampThreeDBevelAndZ(shape);

                float bevel = Math.Max(0.75f, (float)td.BevelTopDepth);
                // For example, Z 20 and bevel 5 give a geomTop of 15; with factor 2 and a new
                // bevel of 10, Z becomes 10+30=40 before clamping.
                float geomTop = oldZ - oldBevelTop;

                td.Z = ClampSuperScaleZ(bevel + geomTop * factor);

                TryApplyViewSnapshotSafe(pre, shape);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 球体几何重建：按比例缩放尺寸并保持中心，Depth 归零后以 ApplyCircleBevel
        /// 重建圆角（bevel = 新边长的一半），清除轮廓，Z 按比例抬回，最后回灌视图快照。
        /// </summary>
        internal static bool TrySuperScaleSphereGeometry(Shape shape, float factor)
        {
            if ((object)shape == null || factor <= 0.01f || factor > 50f) return false;
            Shape3DFormatSnapshot pre = Shape3DFormatSnapshot.TryCapture(shape);
            try
            {
                dynamic td = shape.ThreeD;
                float oldZ = (float)td.Z;
                float oldBevelTop = Math.Max(0.75f, (float)td.BevelTopDepth);
                float oldWhole = Math.Max(shape.Width, shape.Height);
                // A near-zero size would give a degenerate bevel, so the shape is left unchanged.
                if (oldWhole < 0.01f) return false;
                float nw = oldWhole * factor;
                float oldLeft = shape.Left;
                float oldTop = shape.Top;
                float oldW = shape.Width;
                float oldH = shape.Height;
                float cx = oldLeft + oldW * 0.5f;
                float cy = oldTop + oldH * 0.5f;
                TrySetSquareSize(shape, nw);
                // Recenters using the width and height actually applied after resizing.
                shape.Left = cx - shape.Width * 0.5f;
                shape.Top = cy - shape.Height * 0.5f;
                TryEnsureOvalAutoShape(shape);

                // For example, a new side of 200 gives a bevel of 100.
                float newBevel = Math.Max(0.75f, nw * 0.5f);

                td.Depth = 0f;
                ApplyCircleBevel(td, newBevel);
                TryZeroContour(td);

                float newGeomTop = oldZ - oldBevelTop;
                td.Z = newBevel + (newGeomTop * factor);

                // The view is restored only when capture produced a snapshot.
                pre?.TryApplyViewTo(shape);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 按比例放大球体后锁定其在幻灯片上的视觉中心。
        /// </summary>
        internal static bool TrySuperScaleSphere(Shape shape, float factor)
        {
            if (!TrySuperScaleSphereProportional(shape, factor)) return false;
            try
            {
                float cx, cy;
                // The visual center is read after scaling and then pinned.
                EVNERIA.Services.Shape3D.Shape3DVisualCenterHelper.GetSlideVisualCenter(shape, out cx, out cy);
                EVNERIA.Services.Shape3D.Shape3DVisualCenterHelper.LockSlideVisualCenter(shape, cx, cy);
                return true;
            }
            catch { return false; }
        }
    }
}
