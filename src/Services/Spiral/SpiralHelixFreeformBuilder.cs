using Microsoft.Office.Interop.PowerPoint;
using System;
using System.Collections.Generic;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.Services.Spiral
{
    /// <summary>
    /// <para>2D 평면: 아르키메데스 나선 좌표를 계산해 PowerPoint 자유형 곡선 Shape로 생성하고,
    /// 선 굵기와 색을 지정합니다.</para>
    /// 
    /// <para>3D 모드: 정면에서 본 코일 좌표를 꺾은선 자유형으로 만들고, 선 굵기 기반 3D 서식을 적용해
    /// 둥근 원통형 코일처럼 보이게 합니다.</para>
    /// </summary>
    internal static class SpiralHelixFreeformBuilder
    {
        private const float TwoPi = (float)(Math.PI * 2.0);

        /// <summary>MsoTriState.msoTrue 에 해당하는 Int32 값입니다.</summary>
        private const int MsoTriStateTrue = -1;
        /// <summary>MsoTriState.msoFalse 에 해당하는 Int32 값입니다.</summary>
        private const int MsoTriStateFalse = 0;

        /// <summary>MsoEditingType.msoEditingAuto</summary>
        private const int MsoEditingAuto = 0;
        /// <summary>MsoEditingType.msoEditingSmooth</summary>
        private const int MsoEditingSmooth = 2;

        /// <summary>MsoSegmentType.msoSegmentCurve</summary>
        private const int MsoSegmentCurve = 1;
        /// <summary>MsoSegmentType.msoSegmentLine</summary>
        private const int MsoSegmentLine = 0;

        /// <summary>
        /// 지정 슬라이드와 반지름 설정을 토대로 나선 곡선 Shape를 생성해 반환합니다.
        /// </summary>
        /// <param name="slide">대상 슬라이드입니다.</param>
        /// <param name="centerX">중심 좌표 X (pt)입니다.</param>
        /// <param name="centerY">중심 좌표 Y (pt)입니다.</param>
        /// <param name="opt">생성 옵션 설정입니다.</param>
        /// <param name="rgb">선 색상 OLE BGR 포맷 값입니다.</param>
        /// <returns>생성된 Shape 개체입니다. 실패 시 null입니다.</returns>
        internal static Shape TryCreate(Slide slide, float centerX, float centerY, SpiralToolOptions opt, int rgb)
        {
            if (slide == null || opt == null) return null;
            // Normalize runs before any geometry is built, so segment counts and radii read the
            // adjusted option values.
            opt.Normalize();

            List<(float x, float y)> pts = opt.Is2DPlane 
                ? BuildPlanarArchimedean(centerX, centerY, opt) 
                : BuildFrontElevationHelix(centerX, centerY, opt);
            
            // A freeform needs at least two nodes.
            if (pts.Count < 2) return null;

            // 2D 평면은 부드러운 곡선 자유형을, 3D 코일은 꺾은선 자유형을 사용합니다.
            Shape sh = opt.Is2DPlane
                ? TryCreateSmoothCurveFreeform(slide, pts)
                : ShapeCurvePathSampler.TryCreateOpenPolylineFreeform(slide, pts);

            if (sh == null) return null;

            float lineWidthPt = ResolveDiameterPt(opt);
            float helixPathLen = ShapeCurvePathSampler.ComputePolylineLength(pts);

            // 선 색상 설정 (OLE BGR)
            try { sh.Line.ForeColor.RGB = rgb; } catch { }

            if (opt.Is2DPlane)
            {
                // 1) 2D 평면형 곡선: 선 굵기를 지정하고 3D 서식은 끕니다.
                try
                {
                    sh.Line.Weight = lineWidthPt;
                    // ThreeD is reached through dynamic and wrapped in its own try, so a failure
                    // here leaves the weight that was already set.
                    try { ((dynamic)sh).ThreeD.Visible = MsoTriStateFalse; } catch { }
                }
                catch { }
            }
            else
            {
                // 2) 3D 원통 코일: 선 기반 3D 서식을 적용하고, 실패하면 선 굵기만 지정합니다.
                if (!ShapeThreeDFormatHelper.ApplyLineRod(sh, lineWidthPt, Math.Max(helixPathLen, lineWidthPt * 4f), 0, 45, 0.45, true, true))
                {
                    try { sh.Line.Weight = lineWidthPt; } catch { }
                }
            }

            // SuperScale 사용 시 시작 크기 비율로 도형 크기를 조절합니다.
            if (opt.UseSuperScale)
            {
                // StartSizePercent is floored at 5%. A scale within 0.001 of 1 is skipped, so no
                // resize call is made.
                float startScale = Math.Max(0.05f, opt.StartSizePercent / 100f);
                if (Math.Abs(startScale - 1.0f) > 0.001f)
                {
                    Shape3DTransformService.ScaleShape(sh, startScale);
                }
            }

            return sh;
        }

        private static List<(float x, float y)> BuildFrontElevationHelix(float cx, float cy, SpiralToolOptions opt)
        {
            var list = new List<(float x, float y)>();
            int segments = ResolveFreeformSegments(opt);

            // Negating the angle reverses the sweep. Slide y grows downward, so the negative sign
            // is what reads as clockwise on screen.
            float direction = opt.Clockwise ? -1f : 1f;
            float totalHeight = Math.Max(0f, opt.Turns * opt.PitchPerTurnPt);

            for (int i = 0; i <= segments; i++)
            {
                // segments is always at least 120, so this never divides by zero. t runs from 0 to
                // 1 inclusive, giving segments + 1 points.
                float t = (float)i / segments;
                float angle = direction * t * opt.Turns * TwoPi;
                float radius = ResolveRadius(opt, t);
                float x = cx + radius * (float)Math.Cos(angle);
                // Only the cosine is used for x, so the coil is seen side-on. y climbs evenly from
                // half the height above the center to half below it. Negative turns or pitch clamp
                // the height to zero.
                float y = cy - totalHeight * 0.5f + t * totalHeight; // 코일 감긴 높이(pitch)를 세로 방향에 반영
                list.Add((x, y));
            }
            return list;
        }

        private static List<(float x, float y)> BuildPlanarArchimedean(float cx, float cy, SpiralToolOptions opt)
        {
            var list = new List<(float x, float y)>();
            int segments = ResolveFreeformSegments(opt);
            float direction = opt.Clockwise ? 1f : -1f;

            for (int i = 0; i <= segments; i++)
            {
                float t = (float)i / segments;
                float angle = direction * t * opt.Turns * TwoPi;
                float radius = ResolveRadius(opt, t);
                float x = cx + radius * (float)Math.Cos(angle);
                float y = cy + radius * (float)Math.Sin(angle);
                list.Add((x, y));
            }
            return list;
        }

        private static int ResolveFreeformSegments(SpiralToolOptions opt)
        {
            // 회전 수와 밀도에 비례하는 점 개수를 최소값과 상한(2400) 사이로 제한합니다.
            float defaultPerTurn = opt.Is2DPlane ? 128f : 80f;
            int minSegments = opt.Is2DPlane ? 220 : 120;
            float densityFactor = Math.Max(opt.Is2DPlane ? 0.75f : 0.45f, opt.Density);

            // Example: 3 turns in 2D at density 1 gives 3 * 128 * 1 = 384 points. Zero turns gives
            // 0, which the minimum lifts to 220 in 2D or 120 in 3D.
            int n = (int)Math.Round(opt.Turns * defaultPerTurn * densityFactor);
            return Math.Max(minSegments, Math.Min(2400, n));
        }

        /// <summary>
        /// 부드러운 곡선 노드로 열린 Freeform을 생성합니다.
        /// 실패하면 꺾은선 Freeform, 그다음 부드러운 열린 Freeform 순으로 대체 생성합니다.
        /// </summary>
        private static Shape TryCreateSmoothCurveFreeform(Slide slide, IReadOnlyList<(float x, float y)> points)
        {
            if (slide == null || points == null || points.Count < 2) return null;

            try
            {
                dynamic shapes = slide.Shapes;
                dynamic freeform = shapes.BuildFreeform(MsoEditingAuto, points[0].x, points[0].y);

                for (int i = 1; i < points.Count; i++)
                {
                    freeform.AddNodes(MsoSegmentCurve, MsoEditingSmooth, points[i].x, points[i].y);
                }

                Shape shape = (Shape)freeform.ConvertToShape();
                dynamic dShape = shape;

                dShape.Fill.Visible = MsoTriStateFalse; // 채우기 없음
                dShape.Line.Visible = MsoTriStateTrue; // 테두리(변)만 유지

                // 모든 노드를 msoEditingSmooth로 지정해 곡선을 매끄럽게 만듭니다.
                try
                {
                    // Freeform nodes are indexed from 1, so the loop runs to Count inclusive.
                    for (int i = 1; i <= (int)dShape.Nodes.Count; i++)
                    {
                        dShape.Nodes[i].EditingType = MsoEditingSmooth;
                    }
                }
                catch { }

                return shape;
            }
            catch
            {
                // 버전에 따른 폴백 루트
                Shape sh = ShapeCurvePathSampler.TryCreateOpenPolylineFreeform(slide, points);
                return sh ?? ShapeCurvePathSampler.TryCreateSmoothOpenFreeform(slide, points);
            }
        }

        /// <summary>반지름 산출 함수</summary>
        private static float ResolveRadius(SpiralToolOptions opt, float t)
        {
            // 3D 원기둥 코일에서는 진행에 따라 변하지 않는 일정한 반지름을 사용합니다.
            if (opt.CylindricalHelix && !opt.Is2DPlane)
            {
                // A start radius at or below 0.01pt counts as unset, and the end radius is used in
                // its place.
                return opt.StartRadiusPt > 0.01f ? opt.StartRadiusPt : opt.EndRadiusPt;
            }

            // 그 외에는 시작 반지름에서 끝 반지름까지 선형으로 변화합니다.
            return opt.StartRadiusPt + (opt.EndRadiusPt - opt.StartRadiusPt) * t;
        }

        private static float ResolveDiameterPt(SpiralToolOptions opt)
        {
            // Average of the start and end size percents as a fraction: 100% and 60% give (160) *
            // 0.005 = 0.8. The result is floored at 0.05, so zero or negative percents still give
            // a visible width.
            float averageScale = (opt.StartSizePercent + opt.EndSizePercent) * 0.005f;
            float scale = Math.Max(0.05f, averageScale);
            float guideWidth = Math.Max(1.2f, opt.RodDiameterPt);
            // Rod diameter and result are both floored at 1.2pt: a 2pt rod at 0.8 gives 1.6pt,
            // while a 1pt rod at 0.5 gives 1.2pt.
            return Math.Max(1.2f, guideWidth * scale);
        }
    }
}
