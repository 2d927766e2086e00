/*
 * Applies and removes PowerPoint 3-D formatting for the shapes of a lathe-style drawing. A single
 * disc ring gets a circular bevel, depth, camera, lighting, rotation and material, while a group
 * has its own 3-D hidden and its direct children flattened. All access goes through the late-bound
 * ThreeD object, and each method swallows exceptions, so a rejected property silently skips the
 * remaining steps. Null shapes are ignored.
 */
using System;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services {
    /// <summary>
    /// 为回转体等分段形状写入 PowerPoint 「形状效果 → 3 维格式」（凹凸 + 摄像机 + 光 + 材质）。
    /// </summary>
    internal static partial class ShapeThreeDFormatHelper {
        internal static void ApplyLatheDiscRingThreeD(Shape shape, float ringRadiusPt = 0f) {
            if (shape == null) {
                return;
            }

            try {
                dynamic threeD = shape.ThreeD;
                // -1 is msoTrue, which switches 3-D on before the other properties are set.
                threeD.Visible = -1;

                // A radius below MinLatheDonutRingWidthPt falls back to half the shape width, with
                // a minimum of 1 pt.
                if (ringRadiusPt < MinLatheDonutRingWidthPt) {
                    ringRadiusPt = Math.Max(1f, shape.Width * 0.5f);
                }

                // For example, radius 50 and height 20 give w = max(4, min(8, max(10, 12.4))) = 8,
                // and a depth of 3.84.
                float h = Math.Max(1.5f, shape.Height);
                // 画布上常见：太厚/太宽的凸台会把一根环糊成浑圆粗环；略减小带宽，并保留内衬 Bevel。
                float w = Math.Max(4f, Math.Min(ringRadiusPt * 0.16f, Math.Max(10f, h * 0.62f)));

                threeD.Depth = Math.Max(2.5f, w * 0.48f);

                ApplyCircleBevel(threeD, w);

                TrySetPresetCamera(threeD, 25);

                TrySetPerspective(threeD, 0f);

                TryPresetLighting(threeD);

                threeD.RotationX = 58f;
                threeD.RotationY = 0f;
                threeD.RotationZ = 315f;

                TryZeroContour(threeD);

                threeD.PresetMaterial = 2;
            } catch {
            }
        }


        internal static void TryBringShapeToFront(Shape shape) {
            if (shape == null) {
                return;
            }

            try {
                dynamic s = shape;
                s.ZOrder(2);
            } catch {
            }
        }


        /// <summary>隐藏分组本体的 3D 格式。</summary>
        internal static void ApplyLatheGroupedContainer(Shape group) {
            if (group == null) {
                return;
            }

            try {
                dynamic tiedWrapper = group.ThreeD;
                // 0 is msoFalse, which turns off the group's own 3-D effect.
                tiedWrapper.Visible = 0;
            } catch {
            }
        }


        /// <summary>清除分组直接子项的 3D 格式。</summary>
        internal static void EnsureLatheGroupChildrenFlat(Shape group) {
            if (group == null) {
                return;
            }

            try {
                // Type 6 is msoGroup; any other shape has no GroupItems and is left unchanged.
                if ((int)((dynamic)group).Type != 6) {
                    return;
                }

                // Only direct children are visited, and nested groups are passed whole to
                // ClearShapeThreeDForIntegralSlice.
                foreach (Shape child in group.GroupItems) {
                    ClearShapeThreeDForIntegralSlice(child);
                }
            } catch {
            }
        }
    }
}
