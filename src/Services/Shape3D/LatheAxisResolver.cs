/*
 * Chooses the slide x coordinate, in points, of a vertical rotation axis by priority. The order
 * is: a single hand-drawn vertical line in the selection, then an axis inferred from the profile
 * (a wedge center or the bounding edge nearer the page center), then half the slide width, and
 * finally 200. DescribeAxisSource reruns the same checks to label which source matches a given
 * axisX within 0.75 pt.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;
using PowerPointApp = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 车削旋转轴线统一决策：手画竖线 → 截面直边推断 → 幻灯片竖直中线 → 默认 X。
    /// </summary>
    internal static class LatheAxisResolver
    {
        /// <summary>
        /// The first check that succeeds decides, so a manual line always overrides any inference.
        /// </summary>
        internal static float ResolveAxisX(
            Slide slide,
            IList<Shape> selected,
            Shape profile)
        {
            if (TryReadManualAxisX(selected, out float manual))
                return manual;
            if (TryInferProfileFlatEdgeAxisX(slide, profile, out float flatEdge))
                return flatEdge;
            if (TryReadSlideVerticalCenterX(slide, out float slideCenter))
                return slideCenter;
            // This is reached only when neither the profile nor the slide width gives a usable
            // value.
            return 200f;
        }

        internal static string DescribeAxisSource(Slide slide, IList<Shape> selected, Shape profile, float axisX)
        {
            // A manual line takes the label regardless of axisX.
            if (TryReadManualAxisX(selected, out float manual))
                return "手动竖直线";
            // Labels need a match within 0.75 pt: a flat edge at 150 matches an axisX of 150.4 but
            // not 151.
            if (TryInferProfileFlatEdgeAxisX(slide, profile, out float flat) && Math.Abs(flat - axisX) < 0.75f)
            {
                if (TryInferWedgeCenterVerticalAxisX(profile, out _))
                    return "扇形圆心（竖直直径）";
                return "截面直边（竖直直径）";
            }
            if (TryReadSlideVerticalCenterX(slide, out float slideCenter) && Math.Abs(slideCenter - axisX) < 0.75f)
                return "幻灯片竖直中线";
            return "推断/默认";
        }

        /// <summary>扇形类截面取圆心竖线；否则取截面外接框中较靠近页面中线的竖直边。</summary>
        internal static bool TryInferProfileFlatEdgeAxisX(
            Slide slide,
            Shape profile,
            out float axisX)
        {
            axisX = 0f;
            if (profile == null)
                return false;

            try
            {
                float l = profile.Left;
                float w = profile.Width;
                float h = profile.Height;
                // Profiles under 4 pt in either dimension are not inferred from.
                if (w < 4f || h < 4f)
                    return false;

                if (TryInferWedgeCenterVerticalAxisX(profile, out axisX))
                    return true;

                // Without a page width, the profile's own center is used. Both edges are then
                // equally far from it, and the tie picks the left edge.
                if (!TryReadSlideVerticalCenterX(slide, out float pageCenter))
                    pageCenter = l + w * 0.5f;

                float left = l;
                float right = l + w;
                float dLeft = Math.Abs(left - pageCenter);
                float dRight = Math.Abs(right - pageCenter);
                // For a profile with Left 100 and Width 50 on a page centered at 480, dLeft is 380
                // and dRight is 330, so the axis is 150.
                axisX = dLeft <= dRight ? left : right;
                return true;
            }
            catch { return false; }
        }

        private static bool TryInferWedgeCenterVerticalAxisX(
            Shape profile,
            out float axisX)
        {
            axisX = 0f;
            if (profile == null)
                return false;

            try
            {
                const int msoAutoShape = 1;
                dynamic comShape = profile;
                // The shape is read through dynamic so Type and AutoShapeType come from the COM
                // object. Only auto shapes continue past this check.
                if ((int)comShape.Type != msoAutoShape)
                    return false;

                float w = profile.Width;
                float h = profile.Height;
                float shortSide = Math.Min(w, h);
                float longSide = Math.Max(w, h);
                // The bounding box must be nearly square. 100×120 gives a ratio of 1.2 and is
                // accepted, while 100×130 gives 1.3 and is rejected.
                if (shortSide < 4f || longSide / shortSide > 1.22f)
                    return false;
                if (!IsLatheWedgeAutoShape((int)comShape.AutoShapeType))
                    return false;

                // The axis is the horizontal center of the bounding box.
                axisX = profile.Left + w * 0.5f;
                return true;
            }
            catch { return false; }
        }

        private static bool IsLatheWedgeAutoShape(int autoShapeType)
        {
            // Only these four AutoShapeType values count as wedge profiles.
            return autoShapeType == 20
                   || autoShapeType == 43
                   || autoShapeType == 106
                   || autoShapeType == 107;
        }

        internal static bool TryReadSlideVerticalCenterX(Slide slide, out float axisX)
        {
            axisX = 0f;
            if (slide == null)
                return false;

            try
            {
                var presentation = slide.Parent as Presentation;
                if (presentation != null)
                {
                    // A slide width of 960 gives 480. If the presentation is found but the width
                    // is not positive, this returns false without trying the master.
                    axisX = (float)presentation.PageSetup.SlideWidth * 0.5f;
                    return axisX > 0f;
                }
            }
            catch
            {
            }

            try
            {
                // This fallback is used when the parent is not a Presentation or reading the page
                // setup throws.
                axisX = slide.Master.Width / 2f;
                return axisX > 0f;
            }
            catch
            {
                return false;
            }
        }

        private static bool TryReadManualAxisX(IList<Shape> selected, out float axisX)
        {
            axisX = 0f;
            var candidates = ShapeCurvePathSampler.CollectVerticalAxisLineCandidates(selected);
            // Zero candidates, or more than one, mean there is no manual axis.
            if (candidates.Count != 1)
                return false;
            return ShapeCurvePathSampler.TryReadVerticalAxisSlideX(candidates[0], out axisX);
        }
    }
}
