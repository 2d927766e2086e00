/*
 * Holds the parameters for a shape trail effect, with defaults set on each property. Normalize
 * wraps the direction into [0, 360), clamps each numeric value to its range and resets an
 * out-of-range style. Clone copies every property into a new instance. Setters accept any value,
 * so only Normalize enforces the ranges.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Models;

namespace EVNERIA.Services;

/// <summary>真·残影拖尾参数。</summary>
internal sealed class ShapeTrailOptions {
    /// <summary>拖尾方向（°）。</summary>
    public float MotionDeg {
        get;
        set;
    }

    /// <summary>拖尾总长度（厘米）。</summary>
    public float LengthCm {
        get;
        set;
    } = 1.2f;

    /// <summary>残影副本数（含原件）。2-100。</summary>
    public int GhostCount {
        get;
        set;
    } = 5;

    /// <summary>尾端缩小比例 0-0.7（最终一个副本的缩放 = 1-此值）。</summary>
    public float TailScaleDown {
        get;
        set;
    } = 0.35f;

    /// <summary>尾端透明度 0.4-0.95（最终一个副本的透明度）。</summary>
    public float TailTransparency {
        get;
        set;
    } = 0.85f;

    /// <summary>尾部边缘柔化 pt 0-30。</summary>
    public float SoftEdgePt {
        get;
        set;
    } = 6f;

    /// <summary>拖尾样式。</summary>
    public ShapeTrailStyle Style {
        get;
        set;
    }

    /// <summary>残影与原件成组。</summary>
    public bool GroupWithOriginal {
        get;
        set;
    } = true;

    /// <summary>归一化参数（截断不合法值）。</summary>
    public void Normalize() {
        // Anything outside 0-1 resets to GhostCopies.
        if ((int)Style < 0 || (int)Style > 1) {
            Style = ShapeTrailStyle.GhostCopies;
        }

        // Repeated addition wraps negative angles, e.g. -30 becomes 330.
        while (MotionDeg < 0f) {
            MotionDeg += 360f;
        }

        // Exactly 360 becomes 0, which keeps the range half-open; 725 becomes 5.
        while (MotionDeg >= 360f) {
            MotionDeg -= 360f;
        }

        // Min then Max clamps the value, e.g. a length of 10 cm becomes 8 and 0.1 becomes 0.2.
        LengthCm = Math.Max(0.2f, Math.Min(8f, LengthCm));
        // The count includes the original, so at least one copy beyond it remains.
        GhostCount = Math.Max(2, Math.Min(100, GhostCount));
        TailScaleDown = Math.Max(0f, Math.Min(0.7f, TailScaleDown));
        TailTransparency = Math.Max(0.4f, Math.Min(0.95f, TailTransparency));
        SoftEdgePt = Math.Max(0f, Math.Min(30f, SoftEdgePt));
    }

    /// <summary>深拷贝。</summary>
    public ShapeTrailOptions Clone() {
        // Every property is a value type, so copying members is enough for the clone to be
        // independent of this instance.
        return new ShapeTrailOptions {
            Style = Style,
            MotionDeg = MotionDeg,
            LengthCm = LengthCm,
            GhostCount = GhostCount,
            TailScaleDown = TailScaleDown,
            TailTransparency = TailTransparency,
            SoftEdgePt = SoftEdgePt,
            GroupWithOriginal = GroupWithOriginal,
        };
    }
}
