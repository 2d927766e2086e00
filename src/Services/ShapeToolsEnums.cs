/*
 * Enumerations for the shape tools: smart-selection criteria, group-inner selection, layer
 * reordering, ring-arrow tips, edge alignment and visibility.
 */
using System;

namespace EVNERIA.Services
{
    /// <summary>智能选择的匹配条件（可组合）。</summary>
    [Flags]
    internal enum SmartSelectionCriterion
    {
        /// <summary>
        /// Each criterion is its own power of two, so criteria combine with | and are tested by
        /// mask; None (0) selects no criterion.
        /// </summary>
        None = 0,
        ShapeType = 1,
        Size = 2,
        Width = 4,
        Height = 8,
        SolidFill = 16,
        FillType = 32,
        Transparency = 64,
        Gradient = 128,
        LineColor = 256,
        LineWeight = 512,
        LineTransparency = 1024,
        TextColor = 2048,
        BottomHeight = 4096,
        ThreeDDepth = 8192
    }

    /// <summary>组合内联选的依据。</summary>
    internal enum GroupInnerSelectMode
    {
        FillColor,
        LineColor,
        Size,
        Width,
        Height,
        BottomZ,
        Depth
    }

    /// <summary>智能重排图层的排序方式。</summary>
    internal enum LayerReorderSmartMode
    {
        PositionLeftToRight,
        PositionTopToBottom,
        SizeSmallToLarge,
        SizeLargeToSmall
    }

    /// <summary>环形箭头头部样式（数值按设置文件保存）；Pointed 即尖角。</summary>
    internal enum RingArrowTipStyle
    {
        Sharp = 0,
        Flat = 1,
        Rounded = 2,
        SemiCircle = 3,
        /// <summary>
        /// Shares the value 0 with Sharp, so a stored 0 and either name compare as the same style.
        /// </summary>
        Pointed = Sharp
    }

    /// <summary>边缘对齐 / 紧贴 / 中心分布。</summary>
    internal enum ShapeEdgeAlignMode
    {
        PackLeft,
        PackRight,
        PackTop,
        PackBottom,
        MiddleHorizontal,
        MiddleVertical,
        DistributeCenterHorizontal,
        DistributeCenterVertical
    }

    /// <summary>隐藏 / 显示的方式。</summary>
    internal enum ShapeVisibilityMode
    {
        HideSelection,
        HideOthers,
        ShowAllHidden
    }
}
