/*
 * Adds and adjusts the elliptical slices and group 3D settings for lathe-style shapes in
 * PowerPoint, reaching ThreeD properties through dynamic late binding. Each slice is centred on an
 * axis X and a Y centre line and filled. Integral slices then have 3D switched off, while
 * disc-ring slices get the disc-ring 3D format. The grouped rotation prepares the children and the
 * assembly before setting camera, lighting, material and rotation on the group. Every method
 * swallows exceptions, so a failure yields null or leaves whatever was already set.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// 도형·그룹 공용 3D 후처리.
    /// </summary>
    internal static partial class ShapeThreeDFormatHelper
    {
        /// <summary>조합 그룹 3D 회전 — X 0 / Y 90 / Z 0, 정투상 정면 카메라.</summary>
        internal static void ApplyLatheGroupedRevolveYRotation(Shape group)
        {
            // A null group is ignored, and any exception inside the try stops the remaining steps
            // silently, so the group may end up only partly configured.
            if (group == null) return;
            try
            {
                // Children and the assembly are prepared before the group's own ThreeD is touched,
                // so the group-level settings below are applied last.
                PrepareLatheGroupChildrenForGroupedRevolveY(group);

                Shape3D.Shape3DGroupRotationHelper.PrepareAssemblyForThreeD(group);
                Shape3D.Shape3DSelectionHelper.EnsureThreeDVisible(group);

                dynamic tf = group.ThreeD;
                // -1 is the Office true value and forces 3D on even if the preceding helpers did
                // not.
                tf.Visible = -1;
                TrySetPresetCamera(tf, CameraOrthographicFront);
                TrySetPerspective(tf, 0f);
                TryPresetLighting(tf);
                tf.PresetMaterial = 2;

                // 그룹으로 묶인 도형 레벨의 3D 속성만 설정
                tf.RotationX = 0f;
                tf.RotationY = LatheRevolveRotationYDeg;
                tf.RotationZ = 0f;

                // Resets the 2D rotation so that only the 3D Y rotation shapes the result.
                group.Rotation = 0f;
            }
            catch { }
        }

        /// <summary>
        /// Forwards to the grouped revolve rotation with no extra steps.
        /// </summary>
        internal static void ApplyLatheGroupedY270Rotation(Shape group)
            => ApplyLatheGroupedRevolveYRotation(group);


        /// <summary>링 Shape의 Z(바닥에서의 높이, 0 이상)를 지정합니다.</summary>
        internal static void TrySetLatheRingHeightFromBottom(Shape shape, float heightFromBottomPt)
        {
            if (shape == null) return;
            try
            {
                dynamic tf = shape.ThreeD;
                // Negative heights are clamped: -5 becomes 0, while 12 stays 12.
                tf.Z = Math.Max(0f, heightFromBottomPt);
            }
            catch { }
        }

        /// <summary>타원 슬라이스 1개를 추가하고 채우기를 적용한 뒤 3D를 끈다(Depth 0).</summary>
        internal static Shape InsertLatheIntegralSlice(
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            float axisX,
            float y,
            float radius,
            float sliceHeightPt,
            int fillRgb)
        {
            // Returns null without adding anything when the slide is missing or the radius is
            // below the minimum ring width.
            if (slide == null || radius < MinLatheDonutRingWidthPt) return null;

            // Sets a height floor of 1.5 pt, so a requested 1 pt becomes 1.5.
            sliceHeightPt = Math.Max(1.5f, sliceHeightPt);
            try
            {
                dynamic dynSlide = slide;
                // The box is centred on the axis and y. For example, axisX 200, radius 30, y 100
                // and height 10 give left 170, top 95, width 60 and height 10.
                float left = axisX - radius;
                float top = y - sliceHeightPt * 0.5f;
                Shape donutShape = (Shape)dynSlide.Shapes.AddShape(
                    9,
                    left, top,
                    radius * 2f, sliceHeightPt);
                ApplyRodFill(donutShape, fillRgb);
                ClearShapeThreeDForIntegralSlice(donutShape);
                return donutShape;
            }
            catch { }
            return null;
        }

        /// <summary>3D Z 위치를 0으로 되돌린다.</summary>
        internal static void TryResetLatheRingSceneZ(Shape shape)
        {
            if (shape == null) return;
            try
            {
                dynamic tf = shape.ThreeD;
                tf.Z = 0f;
            }
            catch { }

        }

        private static void ClearShapeThreeDForIntegralSlice(Shape shape)
        {
            if (shape == null) return;
            try
            {
                dynamic tf = shape.ThreeD;
                // 0 switches 3D off and zero depth keeps the slice flat.
                tf.Visible = 0;
                tf.Depth = 0f;
            }
            catch { }
        }

        /// <summary>타원 슬라이스 1개를 추가하고 채우기와 디스크 링 3D 형식을 적용한다.</summary>
        internal static Shape InsertLatheDiscRingSlice(
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            float axisX,
            float y,
            float radius,
            float sliceHeightPt,
            int fillRgb)
        {
            if (slide == null || radius < MinLatheDonutRingWidthPt) return null;
            // Uses a larger floor of 18 pt, so a requested 10 pt becomes 18 and top = y - 9.
            sliceHeightPt = Math.Max(18f, sliceHeightPt);
            try
            {
                dynamic dynSlide = slide;
                float left = axisX - radius;
                float top = y - sliceHeightPt * 0.5f;
                Shape donutShape = (Shape)dynSlide.Shapes.AddShape(
                    9,
                    left, top,
                    radius * 2f, sliceHeightPt);
                ApplyRodFill(donutShape, fillRgb);
                // Applies the disc-ring 3D format instead of clearing 3D, which is the one
                // difference from the integral slice after the fill.
                ApplyLatheDiscRingThreeD(donutShape, 0f);
                return donutShape;
            }
            catch { }
            return null;
        }
    }
}
