/*
 * Helpers that make a PowerPoint shape look like a sphere: a solid fill with no outline, a bevel
 * sized from the shape's longer side, and a 3D setup that zeroes depth, applies the bevel, picks
 * one of two lighting scenes, clears the contour and sets a plastic material. Each helper swallows
 * every exception, so a failing COM call skips only the remaining steps of that helper.
 */
using Microsoft.Office.Interop.PowerPoint;
using System;

namespace EVNERIA.Services
{
    /// <summary>
    /// PowerPoint【设置图片格式】→【三维格式】等三维标记的辅助方法
    /// </summary>
    internal static partial class ShapeThreeDFormatHelper
    {
        /// <summary>
        /// 以实色填充形状并隐藏轮廓线
        /// </summary>
        private static void ApplyRodFill(Shape shape, int fillRgb)
        {
            // 仍只做实色，不碰 gradient
            try
            {
                // Going through dynamic makes these late-bound COM calls; -1 and 0 are the Office
                // tri-state true and false values.
                dynamic target = shape;
                target.Fill.Visible = -1; // msoTrue
                target.Fill.Solid();
                target.Fill.ForeColor.RGB = fillRgb;
                target.Line.Visible = 0; // msoFalse
            }
            catch { }
        }


        /// <summary>
        /// 按形状长边的一半计算球体棱台尺寸（pt），最小 0.75pt
        /// </summary>
        private static float ComputeSphereBevelPt(Shape shape)
        {
            // Example: a 40×30 pt shape gives d = 40 and a 20 pt bevel, while a 1×1 shape gives
            // 0.5 and is raised to 0.75 pt.
            float d = Math.Max(shape.Width, shape.Height);
            return Math.Max(0.75f, d * 0.5f);
        }


        /// <summary>
        /// 对圆形设置球体三维格式：打开 ThreeD、深度归零、设置棱台、
        /// 按是否等轴侧场景应用光照场景、清除轮廓并设置材料。
        /// </summary>
        private static void ApplySphereThreeD(
            Shape shape,
            float bevelPt,
            double lightAzimuthDeg,
            double lightElevationDeg,
            double ambientLight,
            bool isometricScene)
        {
            try
            {
                dynamic threeD = shape.ThreeD;

                // 本体 ThreeD.Visible = msoTrue
                threeD.Visible = -1;

                // With zero depth there is no extrusion, so the rounded look comes only from the
                // bevel.
                threeD.Depth = 0f;

                ApplyCircleBevel(threeD, bevelPt);

                // Only the non-isometric path also gets the Z-axis centering at the end.
                if (isometricScene)
                    ApplySceneDefaults(threeD, lightAzimuthDeg, lightElevationDeg, ambientLight);
                else
                    ApplyOneClickSphereScene(threeD, lightAzimuthDeg, lightElevationDeg, ambientLight);

                TryZeroContour(threeD);

                // ── 材料：塑料
                threeD.PresetMaterial = 2; // msoMaterialPlastic

                // ── 仅在不走等轴侧场景时再做绕 Z 轴居中的兜底
                if (!isometricScene)
                    ApplyOneClickCenterPivotZ(shape);
            }
            catch { }
        }
    }
}
