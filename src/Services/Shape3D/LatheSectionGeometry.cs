/*
 * Computes clockwise angles and outline points for annular ring sectors around a vertical rotation
 * axis. ResolveRingSectionMode decides whether a layer is a full ring or a sector.
 * IsProfileMaterialOnPositiveX decides which side of the axis the material lies on.
 * BuildAnnularSectorPoints clamps the radii and returns one closed polygon: the outer arc forward,
 * then the inner arc back. Angle normalization and polar-to-point conversion are delegated to
 * SummaryDiagramGeometry.
 */
using System;
using System.Collections.Generic;
using PptShape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services.Shape3D;

/// <summary>转台环扇区角度判定（顺时针角，0=正前 +Top）。</summary>
internal static class LatheSectionGeometry
{
    /// <summary>整圈扇区：完整圆环或整圆饼。</summary>
    public static bool IsFullCircleSpan(float startDegCw, float endDegCw)
    {
        // Equal start and end angles give a span of 360 through the wrap below, so they count as a
        // full circle.
        return ComputeClockwiseSpanDeg(startDegCw, endDegCw) >= 359.5f;
    }

    public static float ComputeClockwiseSpanDeg(float startDegCw, float endDegCw)
    {
        var a = SummaryDiagramGeometry.NormalizeDeg(startDegCw);
        var b = SummaryDiagramGeometry.NormalizeDeg(endDegCw);
        var span = b - a;
        // Spans at or below 0.05 degrees wrap by a full turn. For example, normalized start 300
        // and end 60 give -240 + 360 = 120.
        if (span <= 0.05f)
        {
            span += 360f;
        }

        return span;
    }

    /// <summary>材料是否在旋转轴右侧（+X）；左侧须镜像扇区角度。</summary>
    public static bool IsProfileMaterialOnPositiveX(PptShape profile, float axisX)
    {
        // With no profile, material is assumed to be on the +X side.
        if (profile == null)
        {
            return true;
        }

        try
        {
            var left = profile.Left;
            var width = profile.Width;
            var right = left + width;

            // When the axis lies on a flat vertical edge, the edge it touches decides. An axis
            // within 0.75 pt of the left edge means the material extends to the right; within 0.75
            // pt of the right edge means it extends to the left.
            if (LatheProfileShapeSlicer.IsAxisOnProfileVerticalFlatEdge(axisX, left, width))
            {
                if (Math.Abs(axisX - left) <= 0.75f)
                {
                    return true;
                }

                if (Math.Abs(axisX - right) <= 0.75f)
                {
                    return false;
                }
            }

            // Otherwise the reach on each side of the axis is compared. For example, left 100,
            // width 80 and axis 120 give a right reach of 60 against a left reach of 20, so the
            // result is +X. Reaches within 0.5 pt of each other fall through to the bounding-box
            // center test.
            var rightReach = Math.Max(0f, right - axisX);
            var leftReach = Math.Max(0f, axisX - left);
            if (Math.Abs(rightReach - leftReach) > 0.5f)
            {
                return rightReach > leftReach;
            }

            return left + width * 0.5f > axisX;
        }
        catch
        {
            return true;
        }
    }

    public static List<(float X, float Y)> BuildAnnularSectorPoints(
        float axisX,
        float centerY,
        float innerRadiusPt,
        float outerRadiusPt,
        float startDegCw,
        float endDegCw,
        bool materialOnPositiveX)
    {
        // The outer radius is at least 0.8 pt, and the inner radius stays non-negative and at
        // least 0.25 pt below the outer. For example, inner 10 and outer 10 become inner 9.75.
        outerRadiusPt = Math.Max(0.8f, outerRadiusPt);
        innerRadiusPt = Math.Max(0f, Math.Min(innerRadiusPt, outerRadiusPt - 0.25f));

        return BuildCenteredAnnularSectorPoints(
            axisX, centerY, innerRadiusPt, outerRadiusPt,
            startDegCw, endDegCw, materialOnPositiveX);
    }

    /// <summary>是否为界面上默认扇区（左 180° → 右 0°）。</summary>
    public static bool IsThreeDDefaultSection(float startDegCw, float endDegCw)
    {
        var start = SummaryDiagramGeometry.NormalizeDeg(startDegCw);
        var end = SummaryDiagramGeometry.NormalizeDeg(endDegCw);

        // Both angle tolerances are 1.5 degrees, and an end near 0 or near 360 counts as the right
        // side.
        var startLeft = Math.Abs(start - 180f) <= 1.5f;
        var endRight = Math.Abs(end) <= 1.5f || Math.Abs(end - 360f) <= 1.5f;
        return startLeft && endRight;
    }

    /// <summary>孔洞圆弧扇区相对块体向内缩减量（pt），细长孔略大以免弧边外露。</summary>
    internal static float ComputeBlockArcThicknessAdjustment(float innerRadiusPt, float outerRadiusPt)
    {
        // A zero outer radius, or an inner radius below 0.55 pt (no hole), returns a fixed 0.25.
        // Otherwise the result grows linearly with the inner/outer ratio and is clamped to 0.2 to
        // 0.4. For example, inner 5 and outer 10 give 0.22 + 0.5 * 0.16 = 0.30.
        if (outerRadiusPt <= 0.01f)
        {
            return 0.25f;
        }

        if (innerRadiusPt < 0.55f)
        {
            return 0.25f;
        }

        var ratio = innerRadiusPt / outerRadiusPt;
        return Math.Max(0.2f, Math.Min(0.4f, 0.22f + ratio * 0.16f));
    }

    /// <summary>
    /// 环层扇区解析：选项已启用扇区时采用选项；旋转轴落在截面竖直平边上时用默认 3D 扇区 [180°…0°]；
    /// 其余形状整圈。
    /// </summary>
    internal static void ResolveRingSectionMode(
        PptShape profile,
        float axisX,
        LatheRevolveOptions options,
        out bool enableSection,
        out float startDegCw,
        out float endDegCw,
        out bool materialOnPositiveX)
    {
        // The option flag and angles are copied first, so every early return reports them. The
        // material side is computed whether or not a sector ends up enabled.
        options ??= LatheRevolveOptions.CreateDefault();
        materialOnPositiveX = profile == null || IsProfileMaterialOnPositiveX(profile, axisX);
        enableSection = options.EnableSection;
        startDegCw = options.SectionStartAngleDeg;
        endDegCw = options.SectionEndAngleDeg;

        // A sector already enabled in the options is kept as is. Without a profile, no default
        // sector is forced.
        if (enableSection || profile == null)
        {
            return;
        }

        try
        {
            // Only an axis on a vertical flat edge of the profile forces the default 180-to-0
            // sector. A failure reading the bounds leaves the option values unchanged.
            if (!LatheProfileShapeSlicer.IsAxisOnProfileVerticalFlatEdge(axisX, profile.Left, profile.Width))
            {
                return;
            }
        }
        catch
        {
            return;
        }

        enableSection = true;
        startDegCw = 180f;
        endDegCw = 0f;
    }

    private static List<(float X, float Y)> BuildCenteredAnnularSectorPoints(
        float axisX,
        float centerY,
        float innerRadiusPt,
        float outerRadiusPt,
        float startDegCw,
        float endDegCw,
        bool materialOnPositiveX)
    {
        var a0 = SummaryDiagramGeometry.NormalizeDeg(startDegCw);
        var a1 = SummaryDiagramGeometry.NormalizeDeg(endDegCw);

        // The walk direction depends on angle order and material side. With a0 180 and a1 0,
        // material on +X reverses and walks 180 down to 0 (span 180), while material on -X walks
        // 180 up to 360 (span 0 - 180 + 360 = 180). With a0 0 and a1 90, material on -X reverses
        // with a span of -90 + 360 = 270.
        bool reverse;
        float span;
        if (a1 > a0 + 0.05f)
        {
            reverse = !materialOnPositiveX;
            span = reverse ? a0 - a1 : a1 - a0;
            if (span <= 0.05f)
            {
                span += 360f;
            }
        }
        else
        {
            reverse = materialOnPositiveX;
            span = reverse ? a0 - a1 : a1 - a0 + 360f;
            if (span <= 0.05f)
            {
                span += 360f;
            }
        }

        // One step is taken per 6 degrees, with a minimum of 6. For example, span 180 gives 30
        // steps, 31 points per arc and 62 in total, which matches the reserved capacity.
        var steps = Math.Max(6, (int)Math.Ceiling(span / 6f));
        var points = new List<(float X, float Y)>(steps * 2 + 2);

        for (var i = 0; i <= steps; i++)
        {
            var u = i / (float)steps;
            var ang = reverse ? a0 - span * u : a0 + span * u;
            SummaryDiagramGeometry.PolarFromClockwiseTop(
                axisX, centerY, outerRadiusPt, ang, out var ox, out var oy);
            points.Add((ox, oy));
        }

        // The inner arc is walked backward so the outer and inner arcs join into a single loop. An
        // inner radius of 0 puts every inner point on the center.
        for (var i = steps; i >= 0; i--)
        {
            var u = i / (float)steps;
            var ang = reverse ? a0 - span * u : a0 + span * u;
            SummaryDiagramGeometry.PolarFromClockwiseTop(
                axisX, centerY, innerRadiusPt, ang, out var ix, out var iy);
            points.Add((ix, iy));
        }

        return points;
    }
}
