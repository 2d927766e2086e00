/*
 * Option enums for callouts, legends, library previews, tag merging and smart arrows, each
 * numbered implicitly from 0 in declaration order.
 */
namespace EVNERIA.Services
{
    /// <summary>标注引线方向；顺序与标注窗口下拉项一致。</summary>
    internal enum SchematicCalloutDirection
    {
        /// <summary>
        /// Values follow declaration order, so reordering these members changes which dropdown item
        /// maps to which direction.
        /// </summary>
        TopRight,
        Right,
        BottomRight,
        Bottom,
        BottomLeft,
        Left,
        TopLeft,
        Top,
    }

    /// <summary>图例排布：0 水平，1 垂直。</summary>
    public enum SchematicLegendOrientation
    {
        Horizontal,
        Vertical,
    }

    /// <summary>素材库预览底色；顺序与 DisplayNames 一致。</summary>
    internal enum SchematicLibraryPreviewBackdropKind
    {
        Dark,
        Light,
        Checker,
    }

    /// <summary>导入素材包时标签冲突的处理方式。</summary>
    public enum SchematicTagMergeStrategy
    {
        Merge,
        Overwrite,
        Skip,
    }

    public enum SmartArrowPathKind
    {
        Straight,
        Arc,
        SCurve,
        Elbow,
        StadiumHalf,
        StadiumCycle,
        FromSelection,
        Polyline,
        CubicBezier,
        RingArc,
        RingCycle,
    }

    public enum SmartArrowHeadKind
    {
        None,
        Triangle,
        Chevron,
        Barbed,
        Diamond,
    }

    public enum SmartArrowTailKind
    {
        Flat,
        Notch,
        Round,
        Flare,
        /// <summary>
        /// None is last here and has value 4, while the head enum's None is 0.
        /// </summary>
        None,
    }

    public enum SmartArrowGradientKind
    {
        LinearAngle,
        AlongPath,
    }
}
