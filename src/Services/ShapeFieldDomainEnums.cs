/*
 * Enumerations for spatial domains: how a primary and a secondary domain combine, the falloff
 * curve, and the direction of linear gradients.
 */
namespace EVNERIA.Services
{
    /// <summary>主域与副域的合成方式（顺序同空间域面板的下拉项）。</summary>
    internal enum DomainBlendMode
    {
        None,
        Max,
        Min,
        Multiply,
        Add
    }

    /// <summary>域强度的衰减曲线。</summary>
    internal enum DomainFalloffCurve
    {
        Linear,
        Smooth,
        Step,
        Squared,
        Sqrt
    }

    /// <summary>线性域的渐变方向。</summary>
    internal enum DomainLinearAxis
    {
        LeftToRight,
        RightToLeft,
        TopToBottom,
        BottomToTop
    }
}
