/*
 * Holds the mutable state of a step-by-step lathe revolve. The slide, profile, sampled path and
 * axis are captured first. Per-layer thicknesses are then walked by LayerIndex while the last
 * measured ring and all created rings are recorded, and the assembled group is set at the end.
 * SuggestNextStepNumber reads this state to pick where to resume, so callers must keep LayerIndex,
 * LastRing and CreatedRings consistent as they advance.
 */
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;
using PptShape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services.Shape3D;

/// <summary>回转体逐步构建会话（截面 → 逐层环 → 汇总）。</summary>
internal sealed class LatheRevolveStepSession
{
    public Slide Slide { get; set; }
    public PptShape Profile { get; set; }
    public IReadOnlyList<(float X, float Y)> Path { get; set; }
    public float AxisX { get; set; }
    public float MinY { get; set; }
    public float MaxY { get; set; }
    public int FillRgb { get; set; }
    public LatheRevolveOptions Options { get; set; }
    public IList<float> LayerThicknessesPt { get; set; }
    public int LayerIndex { get; set; }
    public float StackBottom { get; set; }
    public float RingCenterY { get; set; }
    public float LastInnerRadiusPt { get; set; }
    public float LastOuterRadiusPt { get; set; }
    public float LastBandHeightPt { get; set; }
    public float LastY0 { get; set; }
    public float LastY1 { get; set; }
    public string LastMeasureMethod { get; set; }
    public PptShape LastRing { get; set; }
    /// <summary>
    /// A non-empty list, with no layers left and LastRing cleared, makes SuggestNextStepNumber jump
    /// straight to step 7.
    /// </summary>
    public IList<PptShape> CreatedRings { get; } = new List<PptShape>();
    public IList<float> RingDepthsPt { get; } = new List<float>();
    public IList<PptShape> MeasureDebugArtifacts { get; } = new List<PptShape>();
    public PptShape AssembledGroup { get; set; }
    public PptShape AxisLineShape { get; set; }
    /// <summary>下一步建议：2 复核 ② 测量，5=下一层，7=汇总。</summary>
    public int NextSuggestedStep { get; set; } = 2;
    /// <summary>开启后环层来自模板缩放，不再走 FreeForm 多边形 + Merge。</summary>
    public bool UseTemplateRing { get; set; }
    public LatheTemplateRingCapture RingTemplateCapture { get; set; }

    /// <summary>
    /// If any of slide, profile or thicknesses is missing, SuggestNextStepNumber goes back to step
    /// 1.
    /// </summary>
    public bool IsInitialized => Slide != null && Profile != null && LayerThicknessesPt != null;

    public bool IsComplete => AssembledGroup != null;

    /// <summary>
    /// LayerIndex is a zero-based index into LayerThicknessesPt; with 3 thicknesses, indexes 0 to 2
    /// still have a layer and 3 does not.
    /// </summary>
    public bool HasMoreLayers => IsInitialized && LayerIndex >= 0 && LayerIndex < LayerThicknessesPt.Count;

    /// <summary>
    /// Clears only the radii, method and ring; LastBandHeightPt, LastY0 and LastY1 keep their
    /// values.
    /// </summary>
    public void ResetLayerMeasure()
    {
        LastInnerRadiusPt = 0f;
        LastOuterRadiusPt = 0f;
        LastMeasureMethod = null;
        LastRing = null;
    }

    /// <summary>接续执行时推荐的下一步（不必固定 ②）。</summary>
    public int SuggestNextStepNumber()
    {
        if (!IsInitialized)
        {
            return 1;
        }

        if (IsComplete)
        {
            return 0;
        }

        // Checked before NextSuggestedStep. For example, two created rings, LayerIndex equal to
        // the thickness count and LastRing null yield 7 even if NextSuggestedStep still holds 5.
        if (CreatedRings.Count > 0 && !HasMoreLayers && LastRing == null)
        {
            return 7;
        }

        var suggested = NextSuggestedStep;
        // A stored value outside 1 to 7 is replaced by step 2.
        if (suggested < 1 || suggested > 7)
        {
            return 2;
        }

        return suggested;
    }
}
